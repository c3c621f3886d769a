/*
 * Immutable record of a sweep runner's status: counts, times and the last error are fixed when the
 * internal constructor runs and exposed through get-only properties.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace Quarivio.Core.Behavioral
{
    public sealed class CryptoMinerRuntimeSnapshot
    {
        /// <summary>
        /// Only code in the same assembly can build one; outside callers can read a snapshot but
        /// not create it.
        /// </summary>
        internal CryptoMinerRuntimeSnapshot(
            bool isRunning,
            bool timerActive,
            long successfulSweepCount,
            DateTime? lastSuccessfulSweepUtc,
            DateTime? lastSweepAttemptUtc,
            int consecutiveSweepFailures,
            string lastRuntimeError,
            bool runtimeReady)
        {
            IsRunning = isRunning;
            TimerActive = timerActive;
            SuccessfulSweepCount = successfulSweepCount;
            LastSuccessfulSweepUtc = lastSuccessfulSweepUtc;
            LastSweepAttemptUtc = lastSweepAttemptUtc;
            ConsecutiveSweepFailures = consecutiveSweepFailures;
            LastRuntimeError = lastRuntimeError;
            RuntimeReady = runtimeReady;
        }

        public bool IsRunning { get; }

        public bool TimerActive { get; }

        public long SuccessfulSweepCount { get; }

        public DateTime? LastSuccessfulSweepUtc { get; }

        public DateTime? LastSweepAttemptUtc { get; }

        public int ConsecutiveSweepFailures { get; }

        public string LastRuntimeError { get; }

        /// <summary>
        /// Derived from the count rather than stored, so it is true exactly when
        /// SuccessfulSweepCount is above zero, independent of LastSuccessfulSweepUtc.
        /// </summary>
        public bool HasSuccessfulSweep => SuccessfulSweepCount > 0;

        public bool RuntimeReady { get; }
    }
}
