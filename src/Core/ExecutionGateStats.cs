/*
 * Carries a snapshot of the execution gate's counters as plain settable properties with no logic,
 * so the code that fills it decides every value.
 */
using System;

namespace Quarivio.Core
{
    /// <summary>
    /// Point-in-time copy of the execution gate's counters since its last start.
    /// </summary>
    public sealed class ExecutionGateStats
    {
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// The counters are long, so they do not wrap in any realistic run.
        /// </summary>
        public long TotalProcessesObserved { get; set; }
        public long TotalHashesComputed { get; set; }
        public long TotalBlocked { get; set; }
        public long TotalBlockFailures { get; set; }
        public long TotalAllowed { get; set; }
        public long TotalSignatureMatches { get; set; }
        public long TotalAllowListMatches { get; set; }
        public long TotalInspectionSkips { get; set; }
        public long SuppressedInspectionSkipLogs { get; set; }
    }
}
