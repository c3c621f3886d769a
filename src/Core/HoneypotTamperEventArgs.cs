/*
 * Carries data for a honeypot tamper notification: the affected file path, its decoy name, a
 * tamper count, a timestamp and a reason.
 */
using System;

namespace Quarivio.Core
{
    /// <summary>
    /// Event: Honeypot file tampering detected.
    /// </summary>
    public class HoneypotTamperEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public string DecoyName { get; set; }
        public int TamperedCount { get; set; }
        public DateTime Timestamp { get; set; }
        public string Reason { get; set; }
    }
}
