/*
 * A Windows Forms window that edits a grid of connection settings and shows a matching wall of
 * tiles, one per editor, with the settings kept in an XML file beside the executable. MainForm
 * builds the editor grid and the tile grid together from a rows-by-columns layout, so editor i and
 * tile i always belong to 窗口 i+1. Settings are loaded once during construction and written on
 * every connect and on closing. Connecting reads each editor, skips those with no server, and asks
 * the tile at the same index to connect at either a fixed size or the tile's own size. Fullscreen
 * moves the whole wall into a borderless topmost host form, which hands it back on Escape or on
 * any close attempt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace RdpScreenWall
{
    /// <summary>
    /// Borderless, topmost and hidden from the taskbar; KeyPreview lets the form see Escape even
    /// while a child control inside the wall has focus.
    /// </summary>
    sealed class FullscreenHost : Form
    {
        public FullscreenHost()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            TopMost = true;
            BackColor = Color.Black;
            KeyPreview = true;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// False by default, so a close attempt such as Alt+F4 is cancelled and turned into a
        /// restore request; the owner sets it to true only before disposing the host.
        /// </summary>
        public bool AllowClose { get; set; }
        public event EventHandler RestoreRequested;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The base call comes first so that KeyDown subscribers still see Escape before it is
            // marked handled.
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                if (RestoreRequested != null) RestoreRequested(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!AllowClose)
            {
                // Cancelling keeps the host alive so MainForm can reuse it for the next
                // fullscreen.
                e.Cancel = true;
                if (RestoreRequested != null) RestoreRequested(this, EventArgs.Empty);
                return;
            }
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// A group box holding four labelled text fields in a two-row, four-column grid, with labels in
    /// columns 0 and 2 and boxes in columns 1 and 3.
    /// </summary>
    sealed class ConnectionEditor : GroupBox
    {
        public readonly TextBox ServerTextBox = new TextBox();
        public readonly TextBox PortTextBox = new TextBox();
        public readonly TextBox UserTextBox = new TextBox();
        public readonly TextBox PasswordTextBox = new TextBox();
        /// <summary>
        /// Raised for any text change in any of the four boxes, including changes made by SetInfo.
        /// </summary>
        public event EventHandler ValueChanged;

        public ConnectionEditor(int index)
        {
            Text = "窗口 " + index;
            Dock = DockStyle.Fill;
            Padding = new Padding(10, 20, 10, 8);
            Margin = new Padding(4);
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            PasswordTextBox.UseSystemPasswordChar = true;
            PortTextBox.Text = "3389";
            AddField(grid, "IP", ServerTextBox, 0, 0);
            AddField(grid, "端口", PortTextBox, 2, 0);
            AddField(grid, "账户", UserTextBox, 0, 1);
            AddField(grid, "密码", PasswordTextBox, 2, 1);
            Controls.Add(grid);
            foreach (TextBox tb in new[] { ServerTextBox, PortTextBox, UserTextBox, PasswordTextBox })
            {
                // The sender passed on is the editor, not the TextBox; MainForm casts the sender
                // to ConnectionEditor.
                tb.TextChanged += delegate { if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); };
            }
        }

        public ConnectionInfo GetInfo()
        {
            int port;
            // Falls back to 3389 for text that is not an integer or is not positive: "abc", "0"
            // and "-5" all give 3389, while " 3390 " gives 3390.
            if (!int.TryParse(PortTextBox.Text.Trim(), out port)) port = 3389;
            if (port <= 0) port = 3389;
            // Server and user name are trimmed, but the password keeps any leading or trailing
            // spaces.
            return new ConnectionInfo
            {
                Server = ServerTextBox.Text.Trim(),
                Port = port,
                UserName = UserTextBox.Text.Trim(),
                Password = PasswordTextBox.Text
            };
        }

        public void SetInfo(ConnectionInfo info)
        {
            // Null fields become empty text; the port is always written back as a number.
            ServerTextBox.Text = info.Server ?? String.Empty;
            PortTextBox.Text = info.Port.ToString();
            UserTextBox.Text = info.UserName ?? String.Empty;
            PasswordTextBox.Text = info.Password ?? String.Empty;
        }

        public void SetReadOnly(bool readOnly)
        {
            ServerTextBox.ReadOnly = readOnly;
            PortTextBox.ReadOnly = readOnly;
            UserTextBox.ReadOnly = readOnly;
            PasswordTextBox.ReadOnly = readOnly;
            // The tint marks editors that are locked while connected.
            BackColor = readOnly ? Color.FromArgb(235, 238, 242) : SystemColors.Control;
        }

        static void AddField(TableLayoutPanel grid, string label, TextBox textBox, int col, int row)
        {
            // The label goes in column col and its text box in column col + 1 of the same row.
            grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, col, row);
            textBox.Dock = DockStyle.Fill;
            textBox.Margin = new Padding(3, 5, 8, 3);
            grid.Controls.Add(textBox, col + 1, row);
        }
    }

    /// <summary>
    /// Snapshot of one queued connection: the target tile, its settings and the pixel size chosen
    /// when it was queued.
    /// </summary>
    struct PendingConnection
    {
        public readonly RdpTile Tile;
        public readonly ConnectionInfo Info;
        public readonly int Width;
        public readonly int Height;
        public PendingConnection(RdpTile tile, ConnectionInfo info, int width, int height)
        {
            Tile = tile;
            Info = info;
            Width = width;
            Height = height;
        }
    }

    sealed class ConnectionFailedEventArgs : EventArgs
    {
        public readonly ConnectionInfo Info;
        public readonly string Message;
        public ConnectionFailedEventArgs(ConnectionInfo info, string message)
        {
            Info = info;
            Message = message;
        }
    }

    sealed class MainForm : Form
    {
        /// <summary>
        /// Resolved against the application's base directory, not the current working directory.
        /// </summary>
        static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RdpScreenWall.xml");
        static readonly XmlSerializer ConfigSerializer = new XmlSerializer(typeof(AppConfig));
        internal readonly ComboBox LayoutBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
        internal readonly CheckBox FixedResolutionBox = new CheckBox { Text = "固定分辨率", AutoSize = true };
        internal readonly NumericUpDown WidthBox = new NumericUpDown { Minimum = 200, Maximum = 8192, Width = 60 };
        internal readonly NumericUpDown HeightBox = new NumericUpDown { Minimum = 200, Maximum = 8192, Width = 60 };
        internal readonly CheckBox SyncWriteBox = new CheckBox { Text = "同步写入", AutoSize = true };
        internal readonly Button ConnectButton = new Button { Text = "连接" };
        internal readonly Button DisconnectButton = new Button { Text = "断开" };
        internal readonly Button FullscreenButton = new Button { Text = "全屏" };
        internal readonly Label StatusLabel = new Label { Dock = DockStyle.Bottom, Height = 22 };
        internal readonly TableLayoutPanel Wall = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Black, ForeColor = Color.White };
        /// <summary>
        /// Editors and Tiles are parallel lists; ShowLayout always rebuilds both to the same length
        /// of rows times columns.
        /// </summary>
        internal readonly List<ConnectionEditor> Editors = new List<ConnectionEditor>();
        internal readonly List<RdpTile> Tiles = new List<RdpTile>();
        readonly TableLayoutPanel editorGrid = new TableLayoutPanel { Dock = DockStyle.Fill };
        readonly SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        WallLayout wallLayout;
        FullscreenHost fullscreenHost;
        /// <summary>
        /// Set while OnEditorValueChanged copies values, so the ValueChanged events that SetInfo
        /// raises return at once.
        /// </summary>
        bool syncing;

        public MainForm()
        {
            Text = "RdpScreenWall";
            Size = new Size(1200, 800);
            LayoutBox.Items.AddRange(new object[] { "1x1", "1x2", "2x2", "2x3", "3x3", "4x4" });
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] { new Label { Text = "布局", AutoSize = true }, LayoutBox, FixedResolutionBox, WidthBox, HeightBox, SyncWriteBox, ConnectButton, DisconnectButton, FullscreenButton });
            split.Panel1.Controls.Add(editorGrid);
            split.Panel2.Controls.Add(Wall);
            Controls.Add(split);
            Controls.Add(bar);
            Controls.Add(StatusLabel);
            split.SplitterDistance = 320;
            // Runs before the SelectedIndexChanged handler is attached, so selecting the loaded
            // layout in ShowLayout does not call ApplyLayout.
            LoadConfig();
            LayoutBox.SelectedIndexChanged += delegate { ApplyLayout(); };
            ConnectButton.Click += delegate { ConnectAll(); };
            DisconnectButton.Click += delegate { DisconnectAll(); };
            FullscreenButton.Click += delegate { ShowFullscreen(); };
        }

        /// <summary>
        /// No file, or one that does not read as settings, gives the defaults.
        /// </summary>
        void LoadConfig()
        {
            AppConfig config;
            try
            {
                using (Stream stream = File.OpenRead(ConfigPath))
                {
                    config = (AppConfig)ConfigSerializer.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                config = new AppConfig();
            }
            FixedResolutionBox.Checked = config.FixedResolution;
            // Clamps the saved size into the boxes' range: 100 becomes 200 and 10000 becomes 8192.
            WidthBox.Value = Math.Max(WidthBox.Minimum, Math.Min(WidthBox.Maximum, config.ResolutionWidth));
            HeightBox.Value = Math.Max(HeightBox.Minimum, Math.Min(HeightBox.Maximum, config.ResolutionHeight));
            List<ConnectionInfo> values = new List<ConnectionInfo>();
            // A missing connection list is treated as empty, leaving every editor blank.
            foreach (ConnectionConfig connection in config.Connections ?? new List<ConnectionConfig>())
            {
                values.Add(new ConnectionInfo { Server = connection.Server, Port = connection.Port, UserName = connection.UserName, Password = connection.Password });
            }
            // Only the row and column counts are used to rebuild the layout here.
            ShowLayout(new WallLayout(config.LayoutRows, config.LayoutCols), values);
            SyncWriteBox.Checked = config.SyncWrite;
        }

        void SaveConfig()
        {
            AppConfig config = new AppConfig
            {
                Layout = LayoutBox.Text,
                LayoutRows = wallLayout.Rows,
                LayoutCols = wallLayout.Cols,
                FixedResolution = FixedResolutionBox.Checked,
                ResolutionWidth = (int)WidthBox.Value,
                ResolutionHeight = (int)HeightBox.Value,
                SyncWrite = SyncWriteBox.Checked
            };
            // Connections are saved in editor order, so loading puts them back into the same
            // windows.
            foreach (ConnectionEditor editor in Editors)
            {
                ConnectionInfo info = editor.GetInfo();
                config.Connections.Add(new ConnectionConfig { Server = info.Server, Port = info.Port, UserName = info.UserName, Password = info.Password });
            }
            // File.Create replaces any existing file; an error here is not caught.
            using (Stream stream = File.Create(ConfigPath))
            {
                ConfigSerializer.Serialize(stream, config);
            }
        }

        void ApplyLayout()
        {
            // "2x3" splits into rows 2 and columns 3.
            string[] size = LayoutBox.Text.Split('x');
            List<ConnectionInfo> values = new List<ConnectionInfo>();
            foreach (ConnectionEditor editor in Editors)
            {
                // Current values are carried over: going from 3x3 to 2x2 keeps the first four and
                // drops the rest, and growing leaves the new editors blank with port 3389.
                values.Add(editor.GetInfo());
            }
            ShowLayout(new WallLayout(int.Parse(size[0]), int.Parse(size[1])), values);
        }

        /// <summary>
        /// Rebuilds the editors and the tiles as 窗口 1..rows*cols; the values fill the editors in order.
        /// </summary>
        void ShowLayout(WallLayout layout, List<ConnectionInfo> values)
        {
            wallLayout = layout;
            string name = layout.Rows + "x" + layout.Cols;
            // A saved layout that is not a preset, such as 5x2, is added so the box can show it.
            if (!LayoutBox.Items.Contains(name)) LayoutBox.Items.Add(name);
            LayoutBox.SelectedItem = name;
            // The old editors and tiles are disposed before the lists are cleared and rebuilt.
            foreach (ConnectionEditor editor in Editors) editor.Dispose();
            foreach (RdpTile tile in Tiles) tile.Dispose();
            Editors.Clear();
            Tiles.Clear();
            foreach (TableLayoutPanel grid in new[] { editorGrid, Wall })
            {
                grid.RowStyles.Clear();
                grid.ColumnStyles.Clear();
                grid.RowCount = layout.Rows;
                grid.ColumnCount = layout.Cols;
                // Rows and columns get equal percentage shares; 3 rows get 33.3% each.
                for (int row = 0; row < layout.Rows; row++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / layout.Rows));
                for (int col = 0; col < layout.Cols; col++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / layout.Cols));
            }
            for (int i = 0; i < layout.Rows * layout.Cols; i++)
            {
                ConnectionEditor editor = new ConnectionEditor(i + 1);
                // Values are filled in before the ValueChanged handler is attached, so loading
                // them never triggers the account copy.
                if (i < values.Count) editor.SetInfo(values[i]);
                editor.ValueChanged += OnEditorValueChanged;
                RdpTile tile = new RdpTile(i + 1);
                tile.ConnectionFailed += delegate(object sender, ConnectionFailedEventArgs e)
                {
                    StatusLabel.Text = "连接失败 " + e.Info.Server + ":" + e.Info.Port + " " + e.Message;
                };
                Editors.Add(editor);
                Tiles.Add(tile);
                // Row-major placement: with 3 columns, i = 4 goes to column 1, row 1 in both
                // grids.
                editorGrid.Controls.Add(editor, i % layout.Cols, i / layout.Cols);
                Wall.Controls.Add(tile, i % layout.Cols, i / layout.Cols);
            }
        }

        /// <summary>
        /// With 同步写入 on, 账户 and 密码 of the edited editor are written into every other editor.
        /// SetInfo raises ValueChanged again, so the copy is guarded against running into itself.
        /// </summary>
        void OnEditorValueChanged(object sender, EventArgs e)
        {
            // Returns when sync is off or when this event comes from the copy below.
            if (syncing || !SyncWriteBox.Checked) return;
            syncing = true;
            ConnectionInfo source = ((ConnectionEditor)sender).GetInfo();
            foreach (ConnectionEditor editor in Editors)
            {
                // The edited editor is skipped; every other editor keeps its own server and port.
                if (editor == sender) continue;
                ConnectionInfo info = editor.GetInfo();
                info.UserName = source.UserName;
                info.Password = source.Password;
                editor.SetInfo(info);
            }
            syncing = false;
        }

        void ConnectAll()
        {
            // Settings are saved before connecting, and the editors are locked for the session.
            SaveConfig();
            SetLocked(true);
            ResolutionSettings resolution = new ResolutionSettings { FixedResolution = FixedResolutionBox.Checked, Width = (int)WidthBox.Value, Height = (int)HeightBox.Value };
            Queue<PendingConnection> pending = new Queue<PendingConnection>();
            for (int i = 0; i < Editors.Count; i++)
            {
                ConnectionInfo info = Editors[i].GetInfo();
                // An editor with a blank server is skipped and its tile is left unconnected.
                if (info.Server.Length == 0) continue;
                RdpTile tile = Tiles[i];
                pending.Enqueue(resolution.FixedResolution
                    ? new PendingConnection(tile, info, resolution.Width, resolution.Height)
                    : new PendingConnection(tile, info, tile.Width, tile.Height));
            }
            StatusLabel.Text = "正在连接 " + pending.Count + " 个窗口";
            // The queue is drained at once on the UI thread, calling Connect on each tile in
            // editor order.
            while (pending.Count > 0)
            {
                PendingConnection next = pending.Dequeue();
                next.Tile.Connect(next.Info, next.Width, next.Height);
            }
        }

        void DisconnectAll()
        {
            // Every tile is disconnected, including those that were never connected, and the
            // editors are unlocked.
            foreach (RdpTile tile in Tiles) tile.Disconnect();
            SetLocked(false);
            StatusLabel.Text = "已断开";
        }

        /// <summary>
        /// Only the editors, the layout box and the connect button change; disconnect and
        /// fullscreen stay enabled.
        /// </summary>
        void SetLocked(bool locked)
        {
            foreach (ConnectionEditor editor in Editors) editor.SetReadOnly(locked);
            LayoutBox.Enabled = !locked;
            ConnectButton.Enabled = !locked;
        }

        /// <summary>
        /// Moves the wall into the borderless host over this window's screen; the host is kept and
        /// reused, and gives the wall back when it asks to be restored.
        /// </summary>
        void ShowFullscreen()
        {
            // The host is created on first use and kept for later fullscreen calls.
            if (fullscreenHost == null)
            {
                fullscreenHost = new FullscreenHost();
                fullscreenHost.RestoreRequested += delegate
                {
                    fullscreenHost.Hide();
                    // Adding Wall back to Panel2 moves it out of the host, since a control has one
                    // parent.
                    split.Panel2.Controls.Add(Wall);
                };
            }
            // Covers the whole screen that holds most of this window.
            fullscreenHost.Bounds = Screen.FromControl(this).Bounds;
            fullscreenHost.Controls.Add(Wall);
            fullscreenHost.Show();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Tiles are disconnected and settings saved before the host is released.
            DisconnectAll();
            SaveConfig();
            if (fullscreenHost != null)
            {
                // Set before disposing so that the host's own closing is no longer cancelled.
                fullscreenHost.AllowClose = true;
                fullscreenHost.Dispose();
            }
            base.OnFormClosing(e);
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
