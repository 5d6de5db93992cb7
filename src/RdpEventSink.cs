/*
 * Receives the RDP control's COM events and passes each one as a text message to its owning
 * RdpActiveXHost, which raises RdpEvent. The class is COM-visible with no generated class
 * interface, so the control reaches it only through IMsTscAxEvents.
 */
using System.Runtime.InteropServices;

namespace RdpScreenWall
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class RdpEventSink : IMsTscAxEvents
    {
        private readonly RdpActiveXHost owner;

        public RdpEventSink(RdpActiveXHost owner)
        {
            this.owner = owner;
        }

        public void OnConnecting()
        {
            owner.RaiseRdpEvent("OnConnecting");
        }

        public void OnConnected()
        {
            owner.RaiseRdpEvent("OnConnected");
        }

        public void OnLoginComplete()
        {
            owner.RaiseRdpEvent("OnLoginComplete");
        }

        public void OnDisconnected(int discReason)
        {
            // Numeric codes are appended in decimal. For example, a discReason of 3 gives
            // "OnDisconnected reason=3".
            owner.RaiseRdpEvent("OnDisconnected reason=" + discReason);
        }

        public void OnFatalError(int errorCode)
        {
            owner.RaiseRdpEvent("OnFatalError code=" + errorCode);
        }

        public void OnWarning(int warningCode)
        {
            owner.RaiseRdpEvent("OnWarning code=" + warningCode);
        }

        public void OnRemoteDesktopSizeChange(int width, int height)
        {
            // A width of 1920 and a height of 1080 give "OnRemoteDesktopSizeChange 1920x1080".
            owner.RaiseRdpEvent("OnRemoteDesktopSizeChange " + width + "x" + height);
        }
    }
}
