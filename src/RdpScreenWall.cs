using System;
using System.Drawing;
using Microsoft.Win32;
using System.Windows.Forms;

namespace RdpScreenWall
{
    sealed class FullscreenHost : Form
    {
        public FullscreenHost()
        {
            FormBorderStyle = FormBorderStyle.None;
            // Manual positioning lets the caller place the borderless window over a chosen screen;
            // WindowState stays Normal so that placement is not overridden.
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            TopMost = true;
            BackColor = Color.Black;
            KeyPreview = true;
            ShowInTaskbar = false;
        }

        public bool AllowClose { get; set; }
        public event EventHandler RestoreRequested;

        /// <summary>
        /// Escape only raises RestoreRequested; hiding or closing the form is left to the handler.
        /// KeyPreview makes the form see the key before a focused child does.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                if (RestoreRequested != null) RestoreRequested(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closing is cancelled unless AllowClose is set, so the user's close request becomes a
        /// restore and the host form survives to be reused; the owner must set AllowClose before
        /// disposing it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!AllowClose)
            {
                e.Cancel = true;
                if (RestoreRequested != null) RestoreRequested(this, EventArgs.Empty);
                return;
            }
            base.OnFormClosing(e);
        }
    }

    sealed class ConnectionEditor : GroupBox
    {
        public readonly TextBox ServerTextBox = new TextBox();
        public readonly TextBox PortTextBox = new TextBox();
        public readonly TextBox UserTextBox = new TextBox();
        public readonly TextBox PasswordTextBox = new TextBox();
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
                // Any edit in any of the four boxes is reported as one ValueChanged event from the
                // editor.
                tb.TextChanged += delegate { if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); };
            }
        }

        /// <summary>
        /// A port that is blank, non-numeric, zero or negative falls back to 3389, so the result
        /// always carries a positive port. Server and user are trimmed; the password is kept
        /// exactly as typed.
        /// </summary>
        public ConnectionInfo GetInfo()
        {
            int port;
            if (!int.TryParse(PortTextBox.Text.Trim(), out port)) port = 3389;
            if (port <= 0) port = 3389;
            return new ConnectionInfo
            {
                Server = ServerTextBox.Text.Trim(),
                Port = port,
                UserName = UserTextBox.Text.Trim(),
                Password = PasswordTextBox.Text
            };
        }

        /// <summary>
        /// Null strings are shown as empty. Setting the text raises TextChanged, so ValueChanged
        /// fires once for each field.
        /// </summary>
        public void SetInfo(ConnectionInfo info)
        {
            ServerTextBox.Text = info.Server ?? String.Empty;
            PortTextBox.Text = info.Port.ToString();
            UserTextBox.Text = info.UserName ?? String.Empty;
            PasswordTextBox.Text = info.Password ?? String.Empty;
        }

        /// <summary>
        /// The tinted background shows the locked state, since ReadOnly alone barely changes how a
        /// text box looks.
        /// </summary>
        public void SetReadOnly(bool readOnly)
        {
            ServerTextBox.ReadOnly = readOnly;
            PortTextBox.ReadOnly = readOnly;
            UserTextBox.ReadOnly = readOnly;
            PasswordTextBox.ReadOnly = readOnly;
            BackColor = readOnly ? Color.FromArgb(235, 238, 242) : SystemColors.Control;
        }

        /// <summary>
        /// Each field takes two grid cells: the label in column col and the box in col + 1.
        /// </summary>
        static void AddField(TableLayoutPanel grid, string label, TextBox textBox, int col, int row)
        {
            grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, col, row);
            textBox.Dock = DockStyle.Fill;
            textBox.Margin = new Padding(3, 5, 8, 3);
            grid.Controls.Add(textBox, col + 1, row);
        }
    }

    /// <summary>
    /// Holds a tile, its connection and the size to connect at, captured together so they can be
    /// applied later.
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
}
