using System;
using System.Collections.Generic;

namespace Quarivio.Core
{
    /// <summary>
    /// One process that's been observed tampering with the deception decoy manifest.
    /// </summary>
    public class RansomSuspect
    {
        public int Pid { get; set; }
        public string ProcessName { get; set; }
        public string ProcessPath { get; set; }
        /// <summary>
        /// TamperCount and TamperedDecoys are separate values; nothing here keeps the count equal
        /// to the list length.
        /// </summary>
        public int TamperCount { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public double Confidence { get; set; }
        public List<string> TamperedDecoys { get; set; } = new List<string>();
    }
}
