using System;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Outcome of one known-malicious process the execution gate acted on: what was suspended,
    /// whether a recovery copy committed and the source left its place, and whether the exact
    /// process was terminated.
    /// </summary>
    public sealed class ExecutionBlockedEventArgs : EventArgs
    {
        public int Pid { get; set; }
        public string ProcessPath { get; set; }
        public string Hash { get; set; }
        public ThreatInfo Threat { get; set; }
        public bool Suspended { get; set; }
        public bool Terminated { get; set; }
        public bool RecoveryCopyCommitted { get; set; }
        public bool SourceRemoved { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// Null when the containment succeeded.
        /// </summary>
        public string Failure { get; set; }
    }
}
