/*
 * Defines the application's configuration. AppConfig holds a list of ConnectionConfig entries
 * together with the layout and resolution options. The internal ConnectionInfo and
 * ResolutionSettings structs hold one connection's details and the resolution choice as plain
 * fields.
 */
using System.Collections.Generic;

namespace RdpScreenWall
{
    public sealed class AppConfig
    {
        public List<ConnectionConfig> Connections { get; set; }
        public string Layout { get; set; }
        public int LayoutRows { get; set; }
        public int LayoutCols { get; set; }
        public bool FixedResolution { get; set; }
        public int ResolutionWidth { get; set; }
        public int ResolutionHeight { get; set; }
        public bool SyncWrite { get; set; }

        public AppConfig()
        {
            // The list starts empty rather than null, and the resolution defaults to 1920x1080.
            // LayoutRows and LayoutCols start at 0, and every bool starts as false.
            Connections = new List<ConnectionConfig>();
            ResolutionWidth = 1920;
            ResolutionHeight = 1080;
        }
    }

    public sealed class ConnectionConfig
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    internal struct ConnectionInfo
    {
        public string Server;
        public int Port;
        public string UserName;
        public string Password;
    }

    internal struct ResolutionSettings
    {
        public bool FixedResolution;
        public int Width;
        public int Height;
    }
}
