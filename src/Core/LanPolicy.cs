/*
 * Data shapes for LAN policy announcements: a device identity and timestamp, one flag per
 * protection feature plus a protection count, and event args pairing an announcement with its
 * source IP address.
 */
using System;
using System.Net;

namespace Quarivio.Core
{
    public class LanPolicyAnnouncement
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public DateTime Timestamp { get; set; }

        public bool RealTime { get; set; }
        public bool Firewall { get; set; }
        public bool Lan { get; set; }
        public bool Honeypot { get; set; }
        public bool Behavior { get; set; }
        public bool Execution { get; set; }
        public bool Usb { get; set; }
        public bool Fileless { get; set; }
        public bool BootGuard { get; set; }
        public bool PatchGuard { get; set; }
        public bool SelfHealing { get; set; }
        public bool RansomCorrelator { get; set; }
        /// <summary>
        /// Set independently of the flags; nothing here derives it from them.
        /// </summary>
        public int  ProtectionCount { get; set; }
    }

    public class LanPolicyEventArgs : EventArgs
    {
        public System.Net.IPAddress? Source { get; set; }
        public LanPolicyAnnouncement? Announcement { get; set; }
    }
}
