/*
 * Holds settings with defaults: an interval of 15, Wi-Fi reconnect, DHCP renew and tray minimising
 * on, and an empty drive list. DriveItem keeps id, letter, UNC path and user name but no password.
 */
using System.Collections.Generic;

namespace LANKeeperMini
{
    public class MiniConfig
    {
        public List<DriveItem> Drives { get; set; } = new List<DriveItem>();
        public int IntervalSec { get; set; } = 15;
        public string PreferredWifi { get; set; } = "";
        public bool AutoReconnectWifi { get; set; } = true;
        public bool AutoDhcpRenew { get; set; } = true;
        public bool MinimizeToTray { get; set; } = true;
    }

    public class DriveItem
    {
        public string Id { get; set; }
        public string Letter { get; set; }
        public string UncPath { get; set; }
        public string Username { get; set; }
        public bool HasCred { get; set; }
    }
}
