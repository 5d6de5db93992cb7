// Stand-in for Microsoft's RDP ActiveX control (mstscax.dll), which these machines lack; register.sh
// registers it as the control is registered on Windows. Only the members RdpTile calls. Connect()
// opens a real TCP connection to Server and the port and reports what the socket does through the
// connected sink, on the UI thread; it draws no remote desktop.
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RdpScreenWall
{
    [Guid("45fe0f6b-8a9e-40e1-8d02-391928750ec2")]
    internal sealed class RdpClientStandIn : IMsRdpClientNonScriptable5Lite
    {
        public readonly AdvancedSettings AdvancedSettings9 = new AdvancedSettings();
        private readonly SynchronizationContext uiThread = new WindowsFormsSynchronizationContext();
        private TcpClient client;

        public IMsTscAxEvents Sink { get; set; }
        public string Server { get; set; }
        public string UserName { get; set; }
        public int DesktopWidth { get; set; }
        public int DesktopHeight { get; set; }
        public string ClearTextPassword { get; set; }
        public bool PromptForCredentials { get; set; }
        public bool NegotiateSecurityLayer { get; set; }
        public bool EnableCredSspSupport { get; set; }
        public bool PromptForCredsOnClient { get; set; }
        public bool AllowPromptingForCredentials { get; set; }

        public void Connect()
        {
            TcpClient connection = new TcpClient();
            string server = Server;
            int port = AdvancedSettings9.RDPPort;
            int width = DesktopWidth;
            int height = DesktopHeight;
            client = connection;
            Raise(connection, delegate(IMsTscAxEvents sink) { sink.OnConnecting(); });
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    connection.Connect(server, port);
                }
                catch (SocketException e)
                {
                    End(connection, e.SocketErrorCode == SocketError.HostNotFound ? 260 : 516);
                    return;
                }
                Raise(connection, delegate(IMsTscAxEvents sink)
                {
                    sink.OnConnected();
                    sink.OnRemoteDesktopSizeChange(width, height);
                    // The real control raises OnLoginComplete only after the remote logon; here it
                    // follows the bare TCP connect with no RDP handshake, and ClearTextPassword
                    // and the security settings are stored but never sent.
                    sink.OnLoginComplete();
                });
                try
                {
                    byte[] buffer = new byte[4096];
                    while (connection.GetStream().Read(buffer, 0, buffer.Length) > 0)
                    {
                    }
                }
                catch (Exception)
                {
                    // Disconnect() closed the socket.
                }
                End(connection, 3);
            });
        }

        public void Disconnect()
        {
            TcpClient connection = client;
            if (connection == null) return;
            client = null;
            connection.Close();
            if (Sink != null) Sink.OnDisconnected(1);
        }

        private void End(TcpClient connection, int reason)
        {
            Raise(connection, delegate(IMsTscAxEvents sink)
            {
                client = null;
                sink.OnDisconnected(reason);
            });
        }

        private void Raise(TcpClient connection, Action<IMsTscAxEvents> raise)
        {
            uiThread.Post(delegate
            {
                if (client == connection && Sink != null) raise(Sink);
            }, null);
        }

        internal sealed class AdvancedSettings
        {
            public int RDPPort { get; set; }
            public int AuthenticationLevel { get; set; }
        }
    }
}
