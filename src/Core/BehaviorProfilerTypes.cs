/*
 * Carries values out of the behavior profiler: an immutable readiness snapshot taken under the
 * profiler's lock, and an anomaly record built when a reading departs from its baseline.
 */
using System;
using System.Collections.Concurrent;

namespace Quarivio.Core
{
    /// <summary>
    /// Values are fixed at construction, so several properties read from one snapshot always agree
    /// with each other.
    /// </summary>
    public sealed class BehaviorProfilerRuntimeSnapshot
    {
        internal BehaviorProfilerRuntimeSnapshot(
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
        /// True after any success in the current run, whereas RuntimeReady also needs no current
        /// failures and a recent success.
        /// </summary>
        public bool HasSuccessfulSweep => SuccessfulSweepCount > 0;
        public bool RuntimeReady { get; }
    }

    public class BehaviorAnomaly
    {
        public int Pid { get; set; }
        public string ProcessName { get; set; }
        public string Metric { get; set; }
        public double Value { get; set; }
        /// <summary>
        /// Mean and StdDev describe the baseline before this reading was added, and ZScore is
        /// (Value - Mean) / StdDev.
        /// </summary>
        public double Mean { get; set; }
        public double StdDev { get; set; }
        public double ZScore { get; set; }
        /// <summary>
        /// UTC time at which the anomaly was detected.
        /// </summary>
        public DateTime DetectedAt { get; set; }
        public string Description { get; set; }
    }
}
