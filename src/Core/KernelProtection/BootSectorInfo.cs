/*
 * Holds one boot sector's raw bytes, hash, type label and verification flags; the constructor
 * starts with empty arrays, "Unknown" and the current UTC time, so none of these is null.
 */
using System;

namespace Quarivio.Core.KernelProtection
{
    public class BootSectorInfo
    {
        public BootSectorInfo()
        {
            Data = new byte[0];
            Hash = new byte[0];
            Type = "Unknown";
            LastVerified = DateTime.UtcNow;
        }

        public byte[] Data { get; set; }
        public bool IsValid { get; set; }
        public string Type { get; set; }
        public byte[] Hash { get; set; }
        public DateTime LastVerified { get; set; }
        public bool IsModified { get; set; }
    }
}
