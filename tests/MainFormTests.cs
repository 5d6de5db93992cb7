/*
 * Drives MainForm end to end against a loopback TcpListener on a free port, which the RDP control
 * connects to. Here a login means the socket opened, and a stopped listener means every connect is
 * refused. Each test builds a form through Start, which picks a layout, points the first editor at
 * the listener and records every caption of the first tile in seen. WaitFor pumps the message loop
 * so that events the control posts to the UI thread arrive. The constructor deletes the settings
 * file first, so no test inherits values that another test's close saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RdpScreenWall.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// This is the file MainForm reads at start and writes on close, as the unreadable-settings
        /// and save/load tests rely on.
        /// </summary>
        static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RdpScreenWall.xml");
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back once the listener has
        /// started.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly int port;
        readonly List<string> seen = new List<string>();

        public MainFormTests()
        {
            File.Delete(ConfigPath);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            listener.Stop();
        }

        MainForm Start(string layout)
        {
            MainForm form = new MainForm();
            form.Show();
            form.LayoutBox.SelectedItem = layout;
            form.Editors[0].ServerTextBox.Text = "127.0.0.1";
            form.Editors[0].PortTextBox.Text = port.ToString();
            // Records every caption in order, so passing states such as the size change or another
            // profile's disconnect can be asserted after the caption has moved on.
            form.Tiles[0].TextChanged += delegate { seen.Add(form.Tiles[0].Text); };
            return form;
        }

        static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Without DoEvents the posted connection events never run on this thread; the assert
            // after the 10 second cap turns a timeout into a test failure.
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void StartWithUnreadableSettingsShowsTheDefaultLayout()
        {
            // Content that cannot be read falls back to the default layout: one editor titled 窗口 1
            // and one tile.
            File.WriteAllText(ConfigPath, "garbage");
            using (MainForm form = new MainForm())
            {
                form.Show();
                Assert.Equal("窗口 1", Assert.Single(form.Editors).Text);
                Assert.Single(form.Tiles);
            }
        }

        [Fact]
        public void LayoutRebuildsEditorsAndWallKeepingTypedValues()
        {
            using (MainForm form = Start("1x1"))
            {
                form.LayoutBox.SelectedItem = "3x3";
                Assert.Equal(9, form.Tiles.Count);
                Assert.Equal("窗口 9", form.Editors[8].Text);
                // The value typed into editor 0 survives the rebuild from 1x1 to 3x3.
                Assert.Equal("127.0.0.1", form.Editors[0].ServerTextBox.Text);
            }
        }

        [Fact]
        public void SettingsAreSavedOnCloseAndLoadedAtStart()
        {
            MainForm form = Start("2x3");
            // The surrounding spaces must come back unchanged, so the password is not trimmed on
            // save or load.
            form.Editors[0].PasswordTextBox.Text = " secret ";
            form.SyncWriteBox.Checked = true;
            form.Close();
            // The second form is never shown, so the settings are already applied when it is
            // constructed.
            using (form = new MainForm())
            {
                ConnectionInfo info = form.Editors[0].GetInfo();
                Assert.Equal(6, form.Editors.Count);
                Assert.Equal(port, info.Port);
                Assert.Equal(" secret ", info.Password);
                Assert.True(form.SyncWriteBox.Checked);
            }
        }

        [Fact]
        public void SyncWriteCopiesAccountAndPasswordButNotServer()
        {
            using (MainForm form = Start("2x2"))
            {
                form.SyncWriteBox.Checked = true;
                // Editing editor 1 with sync on fills all four editors, including editor 0, whose
                // server must stay as typed.
                form.Editors[1].UserTextBox.Text = "admin";
                form.Editors[1].PasswordTextBox.Text = "pw";
                foreach (ConnectionEditor editor in form.Editors)
                {
                    Assert.Equal("admin", editor.UserTextBox.Text);
                    Assert.Equal("pw", editor.PasswordTextBox.Text);
                }
                Assert.Equal("127.0.0.1", form.Editors[0].ServerTextBox.Text);
            }
        }

        [Fact]
        public void ConnectReachesLoginWithPortAndSizeAndDisconnectUnlocks()
        {
            using (MainForm form = Start("1x2"))
            {
                form.FixedResolutionBox.Checked = true;
                form.WidthBox.Value = 800;
                form.HeightBox.Value = 600;
                form.ConnectButton.PerformClick();
                WaitFor(() => form.Tiles[0].Text.EndsWith("OnLoginComplete"));
                // A pending connection on the listener proves the control really dialled the port.
                Assert.True(listener.Pending());
                Assert.Contains("窗口 1 NLA: OnRemoteDesktopSizeChange 800x600", seen);
                // Editor 2 was given no server, and its tile's caption stays the bare title.
                Assert.Equal("窗口 2", form.Tiles[1].Text);
                // While connected, every editor is read-only, including the unused one.
                Assert.True(form.Editors[1].ServerTextBox.ReadOnly);
                form.DisconnectButton.PerformClick();
                // No WaitFor is needed: the control raises OnDisconnected with reason 1 inside
                // Disconnect, and because active is already cleared, no retry follows.
                Assert.EndsWith("OnDisconnected reason=1", form.Tiles[0].Text);
                Assert.False(form.Editors[0].ServerTextBox.ReadOnly);
            }
        }

        [Fact]
        public void FailedTriesWalkEveryProfileThenFailOnce()
        {
            // With the listener stopped every connect is refused, so each profile ends with reason
            // 516.
            listener.Stop();
            using (MainForm form = Start("1x1"))
            {
                int failures = 0;
                form.Tiles[0].ConnectionFailed += delegate { failures++; };
                form.ConnectButton.PerformClick();
                WaitFor(() => failures > 0);
                // Gives any extra posted event or retry time to surface, so a count of one proves
                // that ConnectionFailed is raised only once.
                Thread.Sleep(200);
                Application.DoEvents();
                Assert.Equal(1, failures);
                Assert.Contains("窗口 1 TLS: OnDisconnected reason=516", seen);
                Assert.Contains("窗口 1 RDP: OnDisconnected reason=516", seen);
                Assert.Equal("连接失败 127.0.0.1:" + port + " OnDisconnected reason=516", form.StatusLabel.Text);
            }
        }

        [Fact]
        public void ConnectWithoutRegisteredControlSaysSo()
        {
            const string key = @"MsTscAx.MsTscAx.10\CLSID";
            // With this key removed, no control class can be created and Connect fails before any
            // try; the finally block restores the key for the other tests.
            object clsid = Registry.ClassesRoot.OpenSubKey(key).GetValue(null);
            Registry.ClassesRoot.DeleteSubKeyTree(key);
            try
            {
                using (MainForm form = Start("1x1"))
                {
                    form.ConnectButton.PerformClick();
                    Assert.EndsWith("未注册 RDP 控件", form.StatusLabel.Text);
                }
            }
            finally
            {
                Registry.ClassesRoot.CreateSubKey(key).SetValue(null, clsid);
            }
        }

        [Fact]
        public void FullscreenAndRestoreKeepSessionsAndReuseTheHost()
        {
            MainForm form = Start("1x1");
            // A host name instead of an address exercises name resolution before connecting.
            form.Editors[0].ServerTextBox.Text = "localhost";
            form.ConnectButton.PerformClick();
            WaitFor(() => form.Tiles[0].Text.EndsWith("OnLoginComplete"));
            // Accepting keeps a server-side socket, whose Receive returning 0 at the end proves
            // that closing the form closed the session.
            Socket server = listener.AcceptSocket();
            form.FullscreenButton.PerformClick();
            // Fullscreen moves the wall into a FullscreenHost.
            FullscreenHost host = (FullscreenHost)form.Wall.Parent;
            Assert.True(host.Visible);
            // Closing the host only hides it and hands the wall back to the form, with the session
            // still logged in.
            host.Close();
            Assert.False(host.Visible);
            Assert.Same(form, form.Wall.FindForm());
            Assert.EndsWith("OnLoginComplete", form.Tiles[0].Text);
            form.FullscreenButton.PerformClick();
            // A second fullscreen reuses the same host rather than creating a new one.
            Assert.Same(host, form.Wall.Parent);
            form.Close();
            // Closing the form disposes the hidden host as well.
            Assert.True(host.IsDisposed);
            Assert.Equal(0, server.Receive(new byte[1]));
        }
    }
}
