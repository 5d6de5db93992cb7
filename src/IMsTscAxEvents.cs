/*
 * Describes the outgoing event interface of the RDP control. RdpActiveXHost connects an
 * RdpEventSink to it, and each dispatch ID here must match the event that the control fires.
 */
using System.Runtime.InteropServices;

namespace RdpScreenWall
{
    [ComImport]
    [Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IMsTscAxEvents
    {
        [DispId(1)]
        void OnConnecting();

        [DispId(2)]
        void OnConnected();

        [DispId(3)]
        void OnLoginComplete();

        [DispId(4)]
        void OnDisconnected(int discReason);

        [DispId(10)]
        void OnFatalError(int errorCode);

        [DispId(11)]
        void OnWarning(int warningCode);

        [DispId(12)]
        void OnRemoteDesktopSizeChange(int width, int height);
    }
}
