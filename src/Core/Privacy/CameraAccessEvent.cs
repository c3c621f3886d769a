/*
 * Carries one camera-access observation: which process, when, and what kind of evidence, with
 * strings starting empty.
 */
using System;
using Microsoft.Win32;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Represents a camera access event by a process.
    /// </summary>
    public class CameraAccessEvent
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public string ProcessPath { get; set; }
        public DateTime AccessTime { get; set; }
        public bool IsWhitelisted { get; set; }
        public string DeviceType { get; set; }
        public string EvidenceKind { get; set; }

        public CameraAccessEvent()
        {
            ProcessName = string.Empty;
            ProcessPath = string.Empty;
            DeviceType = string.Empty;
            EvidenceKind = string.Empty;
            // Defaults to the UTC creation time of the object, so callers should set it when the
            // access time is known.
            AccessTime = DateTime.UtcNow;
        }
    }
}
