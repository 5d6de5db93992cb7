/*
 * Hosts the RDP ActiveX control in a WinForms window and turns its COM events into one managed
 * event that carries a text message. When AxHost creates the sink, an RdpEventSink is connected to
 * the control's event connection point, and DetachSink disconnects it before the base teardown
 * runs.
 */
using System;
using System.Windows.Forms;

namespace RdpScreenWall
{
    internal sealed class RdpActiveXHost : AxHost
    {
        private ConnectionPointCookie cookie;
        private RdpEventSink eventSink;

        public RdpActiveXHost(string clsid)
            : base(clsid)
        {
        }

        public object Ocx
        {
            get { return GetOcx(); }
        }

        public event EventHandler<string> RdpEvent;

        protected override void CreateSink()
        {
            base.CreateSink();
            eventSink = new RdpEventSink(this);
            // Subscribes the sink to the control's IMsTscAxEvents connection point. The cookie is
            // kept so that DetachSink can undo the subscription.
            cookie = new ConnectionPointCookie(GetOcx(), eventSink, typeof(IMsTscAxEvents));
        }

        protected override void DetachSink()
        {
            if (cookie != null)
            {
                cookie.Disconnect();
                cookie = null;
            }
            eventSink = null;
            base.DetachSink();
        }

        internal void RaiseRdpEvent(string message)
        {
            // Subscribers receive each event as a plain string, such as "OnDisconnected reason=2".
            if (RdpEvent != null)
            {
                RdpEvent(this, message);
            }
        }
    }
}
