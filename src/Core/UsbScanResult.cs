/*
 * Gathers the counters, flags, threats and failure details of one USB scan. HasCoverageGaps
 * combines readiness, cancellation and the skip, failure, incomplete, enumeration and
 * response-failure counts into one verdict. AddFailureDetail records each failure, and the message
 * first passes through the same length and line-break bounding as the other text fields.
 */
using System;
using System.Collections.Generic;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Represents the complete result of a USB media scan.
    /// </summary>
    public class UsbScanResult
    {
        /// <summary>
        /// Caps FailureDetails, so a scan with many failures keeps only the first 32 entries.
        /// </summary>
        private const int MaxRetainedFailureDetails = 32;

        public string DriveLetter { get; set; }
        public int EligibleFiles { get; set; }
        public int FilesExamined { get; set; }
        public int FilesScanned { get; set; }
        public int FilesSkipped { get; set; }
        public int FailedFiles { get; set; }
        public int IncompleteFiles { get; set; }
        public int EnumerationFailures { get; set; }
        public int ThreatsFound { get; set; }
        public int ThreatResponsesSucceeded { get; set; }
        public int ThreatResponseFailures { get; set; }
        public int OmittedThreatDetails { get; set; }
        public bool AutorunInfFound { get; set; }
        public bool PipelineReady { get; set; }
        public bool WasCancelled { get; set; }
        public string? LastError { get; set; }
        public TimeSpan Duration { get; set; }

        /// <summary>True when the scan finished without completing every required inspection.</summary>
        public bool HasCoverageGaps =>
            !PipelineReady || WasCancelled || FilesSkipped > 0 || FailedFiles > 0 ||
            IncompleteFiles > 0 || EnumerationFailures > 0 || ThreatResponseFailures > 0;

        internal void AddFailureDetail(string filePath, string stage, string code, string message)
        {
            // LastError is set before the cap check, so the latest message stays visible even
            // after the list is full.
            LastError = Bound(message, 512, "Unknown USB scan failure");
            if (FailureDetails.Count >= MaxRetainedFailureDetails) return;

            // Message reuses the already bounded LastError instead of bounding the raw message
            // again.
            FailureDetails.Add(new ScanFailureDetail
            {
                FilePath = Bound(filePath, 1024, string.Empty),
                Stage = Bound(stage, 64, "USB"),
                Code = Bound(code, 96, "UnknownFailure"),
                Message = LastError,
                OccurredAtUtc = DateTime.UtcNow
            });
        }

        private static string Bound(string? value, int maximum, string fallback)
        {
            // Null or whitespace input yields the fallback. Otherwise CR and LF each become a
            // space and the text is trimmed, so "a\r\nb" becomes "a  b". Text longer than maximum
            // is cut, so a 600-character message with a 512 limit keeps its first 512 characters.
            var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.Length <= maximum ? text : text.Substring(0, maximum);
        }
        public List<ThreatInfo> Threats { get; set; } = [];
        public List<ScanFailureDetail> FailureDetails { get; set; } = [];
    }
}
