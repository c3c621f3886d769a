/*
 * Holds one item awaiting user review: the detected file's path, hash and detection details,
 * auto-quarantine timestamps, and, for a paused process, its id, creation time, image path and
 * image-file identity, plus the last process action and its error. Two computed properties derive
 * display values from ReviewKind and ProcessState.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Quarivio.Core.Analysis;
using Quarivio.Core;

namespace Quarivio.Desktop
{
    public class PendingReviewItem
    {
        public string Id { get; set; }
        public string FilePath { get; set; }
        public string Hash { get; set; }
        public string ThreatName { get; set; }
        public string Detector { get; set; }
        public string Reason { get; set; }
        public double Confidence { get; set; }
        public ThreatVerdict Verdict { get; set; }
        public DateTime FirstSeenUtc { get; set; }
        public bool AutoQuarantined { get; set; }
        public DateTime? AutoQuarantinedAtUtc { get; set; }
        public DateTime? RestoreUntilUtc { get; set; }
        public DateTime? ExpiredQuarantineAtUtc { get; set; }

        public PendingReviewKind ReviewKind { get; set; }
        public int ProcessId { get; set; }
        public long ProcessCreationFileTimeUtc { get; set; }
        public string ProcessImagePath { get; set; }
        public uint ImageVolumeSerialNumber { get; set; }
        public ulong ImageFileIndex { get; set; }
        public long ImageLength { get; set; }
        public long ImageLastWriteFileTimeUtc { get; set; }
        public string? ProcessState { get; set; }
        public string? ProcessActionError { get; set; }
        public DateTime? ProcessLastActionUtc { get; set; }

        /// <summary>
        /// Known ProcessState strings map to fixed user-facing text, and any other non-null value
        /// is shown unchanged. Null falls back to the paused message, so both "Suspended" and null
        /// display "Paused - action required".
        /// </summary>
        public string ProcessStateDisplay => ProcessState switch
        {
            "Suspended" => "Paused - action required",
            "ResumePending" => "Resume was interrupted - choose an action",
            "TerminatePending" => "Termination was interrupted - choose an action",
            "ActionFailed" => "Last action failed - retry or choose another",
            "StaleIdentity" => "Process identity changed - no process was touched",
            "DurabilityFailure" => "Action completed, but its audit update failed - verify again",
            var value => value ?? "Paused - action required"
        };

        /// <summary>
        /// True only when ReviewKind is SuspendedProcess. Every other kind yields false.
        /// </summary>
        public bool IsProcessRemediation => ReviewKind == PendingReviewKind.SuspendedProcess;
    }
}
