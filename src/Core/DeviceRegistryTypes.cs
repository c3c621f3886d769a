/*
 * Plain data shapes stored by DeviceRegistry: a device entry with its text fields, timestamps,
 * tag, users and recent login lines, and a per-user record. The registry copies them field by
 * field, writes Role as one byte and stores DateTimes through ToBinary.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core
{
    public class RegisteredUser
    {
        public string Username       { get; set; }
        public byte   Role           { get; set; }
        public bool   IsLocked       { get; set; }
        public DateTime LastLoginAt  { get; set; }
        public string BoundHwid      { get; set; }
    }

    public class DeviceRegistryEntry
    {
        public string         DeviceId       { get; set; }
        public string         DeviceName     { get; set; }
        public string         Fingerprint    { get; set; }
        public string             LastIpAddress  { get; set; }
        public string             WanIpAddress   { get; set; }
        public string             Version        { get; set; }
        public DateTime           FirstSeen      { get; set; }
        public DateTime           LastSeen       { get; set; }
        public bool               LastSeenOnLan  { get; set; }
        public string             Tag            { get; set; }

        /// <summary>
        /// Get-only lists that start empty; the registry fills and trims them in place.
        /// </summary>
        public List<RegisteredUser> Users       { get; } = new List<RegisteredUser>();
        public List<string>      RecentLogins { get; } = new List<string>();
    }
}
