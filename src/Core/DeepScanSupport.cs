/*
 * Defines plain data carriers for deep file analysis. One type holds the result for a single file:
 * the verdict, the stage that detected a threat or failed, timings and a trace log. The other
 * holds running totals across many scans. Nothing here fills these values in.
 */
using System;
using System.Collections.Generic;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Result of the deep analysis of one file.
    /// </summary>
    public class DeepScanResult
    {
        public string FilePath { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
        public bool IsMalicious { get; set; }
        public bool AnalysisComplete { get; set; }
        public bool WasCancelled { get; set; }
        public DeepScanStage DetectingStage { get; set; }
        public ThreatInfo DetectedThreat { get; set; }
        public string FailureStage { get; set; } = string.Empty;
        public string FailureDetail { get; set; } = string.Empty;

        /// <summary>
        /// The collection properties are get-only and created with the object, so callers add to
        /// them rather than replace them. Per-stage durations are keyed by string, while detection
        /// counts are keyed by the stage enum.
        /// </summary>
        public List<DeepScanStage> StagesExecuted { get; } = new List<DeepScanStage>();
        public Dictionary<string, double> StageDurationsMs { get; } = new Dictionary<string, double>();
        public TimeSpan TotalDuration { get; set; }
        public List<string> TraceLog { get; } = new List<string>();
    }

    public class DeepScanStats
    {
        public long TotalScanned { get; set; }
        public long TotalMalicious { get; set; }
        public long TotalTrustSkipped { get; set; }
        public TimeSpan AverageScanTime { get; set; }
        public Dictionary<DeepScanStage, long> DetectionsByStage { get; } = new Dictionary<DeepScanStage, long>();
    }
}
