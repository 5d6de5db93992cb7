/*
 * Runs one remote desktop session inside a group box and tries a fixed list of security profiles
 * in turn until one logs in. Connect stores the target and size, creates the ActiveX host once
 * from the first registered control class that works, and starts the first try. StartTry pushes
 * the server, the credentials and the current profile into the control and then calls its Connect.
 * Every event the host reports comes back through OnRdpEvent. That method rewrites the caption and
 * records a login. On a disconnect or fatal error before login, it schedules the next profile's
 * try, or after the last profile it raises ConnectionFailed once. The shared active and loggedIn
 * flags decide whether a disconnect counts as a failed try.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace RdpScreenWall
{
    /// <summary>
    /// One cell of the wall: hosts the RDP control and shows its latest event in the caption.
    /// </summary>
    sealed class RdpTile : GroupBox
    {
        /// <summary>
        /// Tried in this order; a try that ends before OnLoginComplete moves on to the next.
        /// </summary>
        static readonly SecurityProfile[] Profiles =
        {
            new SecurityProfile("NLA", true, true, 0),
            new SecurityProfile("TLS", false, true, 0),
            new SecurityProfile("RDP", false, false, 0)
        };

        readonly string title;
        RdpActiveXHost host;
        ConnectionInfo info;
        int width;
        int height;
        int profileIndex;
        /// <summary>
        /// True from the start of a try until Disconnect or the final event; only while it is true
        /// and loggedIn is false does a disconnect count as a failed try.
        /// </summary>
        bool active;
        bool loggedIn;
        public event EventHandler<ConnectionFailedEventArgs> ConnectionFailed;

        public RdpTile(int index)
        {
            // Every later caption starts with this prefix, for example 窗口 3 for index 3.
            title = "窗口 " + index;
            Text = title;
            Dock = DockStyle.Fill;
        }

        public void Connect(ConnectionInfo info, int width, int height)
        {
            // Kept so that each retry with a later profile reuses the same target and size; every
            // Connect restarts the walk at the first profile.
            this.info = info;
            this.width = width;
            this.height = height;
            profileIndex = 0;
            // The host is created once and reused by later connects.
            if (host == null && !CreateHost())
            {
                Fail("未注册 RDP 控件");
                return;
            }
            StartTry();
        }

        public void Disconnect()
        {
            if (!active) return;
            // Cleared before the control's Disconnect, so the OnDisconnected that follows is not
            // taken for a failed try: no next profile is tried and ConnectionFailed is not raised.
            active = false;
            ((dynamic)host.Ocx).Disconnect();
        }

        /// <summary>
        /// Takes the first class found in the registry whose control can be created.
        /// </summary>
        bool CreateHost()
        {
            foreach (RdpClassInfo rdpClass in RdpClsidFinder.GetPreferredClasses().Concat(RdpClsidFinder.GetAvailableClasses()))
            {
                RdpActiveXHost candidate = null;
                try
                {
                    candidate = new RdpActiveXHost(rdpClass.Clsid) { Dock = DockStyle.Fill };
                    Controls.Add(candidate);
                    candidate.CreateControl();
                    if (candidate.Ocx != null)
                    {
                        host = candidate;
                        host.RdpEvent += OnRdpEvent;
                        return true;
                    }
                }
                catch (Exception)
                {
                    // This class is not registered or cannot be created; the next one is tried.
                }
                // Disposing a failed candidate also removes it from Controls, so only the chosen
                // host stays in the tile.
                if (candidate != null) candidate.Dispose();
            }
            return false;
        }

        void StartTry()
        {
            SecurityProfile profile = Profiles[profileIndex];
            dynamic ocx = host.Ocx;
            ocx.Server = info.Server;
            ocx.UserName = info.UserName;
            ocx.DesktopWidth = width;
            ocx.DesktopHeight = height;
            ocx.AdvancedSettings9.RDPPort = info.Port;
            ocx.AdvancedSettings9.AuthenticationLevel = profile.AuthenticationLevel;
            IMsRdpClientNonScriptable5Lite settings = (IMsRdpClientNonScriptable5Lite)host.Ocx;
            settings.ClearTextPassword = info.Password;
            settings.PromptForCredentials = false;
            settings.PromptForCredsOnClient = false;
            settings.AllowPromptingForCredentials = false;
            settings.EnableCredSspSupport = profile.EnableCredSspSupport;
            settings.NegotiateSecurityLayer = profile.NegotiateSecurityLayer;
            // Set before Connect so that every event of this try is judged against fresh flags.
            active = true;
            loggedIn = false;
            ocx.Connect();
        }

        void OnRdpEvent(object sender, string message)
        {
            // Messages can carry a suffix such as "OnDisconnected reason=516", which is why the
            // checks below use StartsWith.
            Text = title + " " + Profiles[profileIndex].Name + ": " + message;
            if (message == "OnLoginComplete")
            {
                loggedIn = true;
            }
            else if (message.StartsWith("OnDisconnected") || message.StartsWith("OnFatalError"))
            {
                // With every connect refused, the NLA and TLS tries each end before login and move
                // the index on; the RDP try has no successor, so Fail runs once. After a login, a
                // later disconnect only clears active.
                bool failedTry = active && !loggedIn;
                if (failedTry && profileIndex + 1 < Profiles.Length)
                {
                    profileIndex++;
                    // The next try starts after the control has finished raising this event,
                    // unless the tile was disconnected in between.
                    BeginInvoke((MethodInvoker)delegate { if (active) StartTry(); });
                    return;
                }
                active = false;
                if (failedTry) Fail(message);
            }
        }

        void Fail(string message)
        {
            Text = title + " 连接失败: " + message;
            if (ConnectionFailed != null) ConnectionFailed(this, new ConnectionFailedEventArgs(info, message));
        }
    }
}
