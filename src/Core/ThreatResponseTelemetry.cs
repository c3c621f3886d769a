/*
 * Plain data holders for the outcome of a threat response and for a page of such outcomes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Records the requested action next to the action taken and which containment steps took
    /// effect. Timestamp starts at local time and Message as empty, while FailureCode and the
    /// identifiers start null.
    /// </summary>
    public class ThreatResponse
    {
        public ThreatResponse()
        {
            Timestamp = DateTime.Now;
            Message = string.Empty;
        }

        public ThreatResponseAction RequestedAction { get; set; }
        public ThreatResponseAction ActionTaken { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public string FailureCode { get; set; }
        public DateTime Timestamp { get; set; }
        public ThreatInfo Threat { get; set; }

        public bool RecoveryCopyCommitted { get; set; }
        public bool SourceRemoved { get; set; }
        public bool ExecutionBlocked { get; set; }
        public string QuarantineEntryId { get; set; }
        public string RecoveryPath { get; set; }
        public string CapturedFileHash { get; set; }
        internal long TelemetrySequence { get; set; }
    }

    /// <summary>
    /// Groups a list of responses with a generation string, a first and last sequence number and a
    /// gap flag; it holds no logic.
    /// </summary>
    internal sealed class ThreatTelemetryPage
    {
        public ThreatTelemetryPage() { }

        internal string Generation { get; set; }
        internal long FirstAvailableSequence { get; set; }
        internal long LastAvailableSequence { get; set; }
        internal bool HasGap { get; set; }
        internal IReadOnlyList<ThreatResponse> Items { get; set; }
    }
}
