// Stand-in for System.Windows.Forms.AxHost, which Mono leaves unimplemented (there is no COM here).
// Being in the program's namespace, it is the AxHost that RdpActiveXHost derives from off Windows.
// Only the members RdpActiveXHost calls: it creates the class of this program whose [Guid] is the
// clsid when its handle is created, and fails as COM does when there is none.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RdpScreenWall
{
    internal class AxHost : Control
    {
        private readonly Guid clsid;
        private object ocx;

        public AxHost(string clsid)
        {
            this.clsid = new Guid(clsid);
        }

        protected object GetOcx()
        {
            return ocx;
        }

        protected virtual void CreateSink()
        {
        }

        protected virtual void DetachSink()
        {
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (ocx == null)
            {
                Type type = GetType().Assembly.GetTypes().FirstOrDefault(t => t.IsClass && t.GUID == clsid);
                if (type == null) throw new COMException("Class not registered", unchecked((int)0x80040154));
                ocx = Activator.CreateInstance(type);
            }
            CreateSink();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            DetachSink();
            base.OnHandleDestroyed(e);
        }

        public sealed class ConnectionPointCookie
        {
            private readonly RdpClientStandIn source;

            public ConnectionPointCookie(object source, object sink, Type eventInterface)
            {
                this.source = (RdpClientStandIn)source;
                this.source.Sink = (IMsTscAxEvents)sink;
            }

            public void Disconnect()
            {
                source.Sink = null;
            }
        }
    }
}
