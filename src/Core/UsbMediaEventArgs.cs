using System;
using System.Management;

namespace Quarivio.Core
{
    /// <summary>
    /// Event args for a USB drive detection event.
    /// </summary>
    public class UsbMediaEventArgs : EventArgs
    {
        /// <summary>
        /// Names the drive that was detected.
        /// </summary>
        public string DriveLetter { get; set; }
        public string VolumeName { get; set; }
        public long FreeBytes { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// Records when the drive was detected.
        /// </summary>
        public DateTime InsertedAt { get; set; }
    }
}
