/*
 * Summary of a finished or cancelled scan, with per-file failure details.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Models
{
    public class ScanResult
    {
        #region Properties

        public int TotalFilesScanned { get; set; }
        public int ThreatsFound { get; set; }
        /// <summary>
        /// Derived from the Threats list and is 0 when Threats is null. ThreatsFound and
        /// OmittedThreatDetails are set separately and are not tied to it here.
        /// </summary>
        public int RetainedThreatDetails => Threats?.Count ?? 0;
        public int OmittedThreatDetails { get; set; }
        public bool ThreatDetailsTruncated { get; set; }
        public int IncompleteFiles { get; set; }
        public int FailedFiles { get; set; }
        public List<ScanFailureDetail> FailureDetails { get; set; } = new List<ScanFailureDetail>();
        /// <summary>
        /// A cancelled scan counts as having gaps even with 0 incomplete and 0 failed files.
        /// </summary>
        public bool HasCoverageGaps => WasCancelled || IncompleteFiles > 0 || FailedFiles > 0;
        public string VerifiedCleanSha256 { get; set; }
        internal Core.RemediationFileIdentity VerifiedCleanFileIdentity { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool WasCancelled { get; set; }
        public List<ThreatInfo> Threats { get; set; } = new List<ThreatInfo>();

        #endregion
    }

    /// <summary>
    /// One file that could not be fully scanned: its path, the stage and code of the failure, a
    /// message and the UTC time.
    /// </summary>
    public sealed class ScanFailureDetail
    {
        public string FilePath { get; set; }
        public string Stage { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public DateTime OccurredAtUtc { get; set; }
    }
}
