/*
 * Declares the IDispatch-based COM interface for the RDP client's non-scriptable settings, so that
 * the ActiveX control's password, credential-prompting and security-layer options can be set from
 * managed code by dispatch ID.
 */
using System.Runtime.InteropServices;

namespace RdpScreenWall
{
    [ComImport]
    [Guid("4F6996D5-D7B1-412C-B0FF-063718566907")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IMsRdpClientNonScriptable5Lite
    {
        /// <summary>
        /// Each property is reached by its dispatch ID, not by its position in the interface, so
        /// these IDs must match the control's own.
        /// </summary>
        [DispId(1)]
        string ClearTextPassword { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(15)]
        bool PromptForCredentials { get; set; }

        [DispId(16)]
        bool NegotiateSecurityLayer { get; set; }

        [DispId(17)]
        bool EnableCredSspSupport { get; set; }

        [DispId(30)]
        bool PromptForCredsOnClient { get; set; }

        [DispId(41)]
        bool AllowPromptingForCredentials { get; set; }
    }
}
