/*
 * Carries one boot-sector change: disk, previous and current hash, detection time and reason.
 */
using System;

namespace Quarivio.Core.KernelProtection
{
    public class BootSectorEvent : EventArgs
    {
        public string Disk { get; set; }
        public string PreviousHash { get; set; }
        public string CurrentHash { get; set; }
        public DateTime DetectedAt { get; set; }
        public string Reason { get; set; }
    }
}
