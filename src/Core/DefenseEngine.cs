using System;
using System.Collections.Generic;
using System.Threading;
using Quarivio.Core.Reliability;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// One detector observation attached to a node; Kind values feed the distinct kinds listed on
    /// an escalation.
    /// </summary>
    public sealed class DefenseSignal
    {
        public string Kind { get; set; }
        public string Detector { get; set; }
        public string Detail { get; set; }
        public ThreatSeverity Severity { get; set; }
        public string MitreTechniqueId { get; set; }
        public DateTime At { get; set; }
    }

    /// <summary>
    /// A single parent edge. ParentKey is a graph key or null; Relation
    /// describes why the edge was recorded.
    /// </summary>
    public sealed class LineageLink
    {
        public string? ParentKey { get; set; }
        public string Relation { get; set; }
        public DateTime At { get; set; }
    }

    public sealed class DefenseNode
    {
        /// <summary>
        /// Doubles are stored as 64-bit patterns so Interlocked can read and write them atomically,
        /// as a plain double field gives no such guarantee.
        /// </summary>
        private long _directEvidenceBits;
        /// <summary>
        /// Ticks are kept without their kind; the getter always rebuilds the value as UTC, so a
        /// local time set here reads back relabelled as UTC.
        /// </summary>
        private long _directEvidenceAtTicks;

        public string Key { get; set; }
        public string Subject { get; set; }
        public int ProcessId { get; set; }
        public string? Hash { get; set; }
        public string? RemoteIp { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        /// <summary>
        /// Plain lists give no synchronization, unlike the interlocked direct-evidence fields.
        /// </summary>
        public List<DefenseSignal> Signals { get; } = new();

        /// <summary>
        /// Parent lineage edges.
        /// </summary>
        public List<LineageLink> Parents { get; } = new();

        public bool Escalated { get; set; }
        public bool AdvisoryRaised { get; set; }

        /// <summary>
        /// Set once exculpation has been attempted for this node.
        /// </summary>
        public bool ExculpationProbed { get; set; }

        /// <summary>
        /// The node's own direct evidence log-likelihood ratio, stored as
        /// atomically exchanged bits. Kept distinct from <see cref="LogOdds"/>.
        /// </summary>
        public double DirectEvidenceLnLr
        {
            // A read never sees half of one write and half of another; the default zero bits read
            // back as 0.0.
            get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _directEvidenceBits));
            set => Interlocked.Exchange(ref _directEvidenceBits, BitConverter.DoubleToInt64Bits(value));
        }

        /// <summary>
        /// UTC timestamp of the direct-evidence observation that last supplied this
        /// node's direct evidence.
        /// </summary>
        public DateTime DirectEvidenceAtUtc
        {
            // A node never assigned reads back as DateTime.MinValue in UTC.
            get => new(Interlocked.Read(ref _directEvidenceAtTicks), DateTimeKind.Utc);
            set => Interlocked.Exchange(ref _directEvidenceAtTicks, value.Ticks);
        }

        public double LogOdds { get; set; }
        public double Posterior { get; set; }

        /// <summary>
        /// LogOdds before the most recent pre-taint recomputation touched this node.
        /// </summary>
        public double PreTaintLogOdds { get; set; }

        /// <summary>
        /// The node's anytime-valid sequential certificate.
        /// </summary>
        public AnytimeValidCertificate Sequential { get; } = new();

        /// <summary>
        /// Canonical sequential e-process value.
        /// </summary>
        public double SequentialEValue { get; set; } = 1.0;

        /// <summary>
        /// Anytime false-alarm (FPR) upper bound.
        /// </summary>
        public double AnytimeFalseAlarmBound { get; set; } = 1.0;
    }

    public sealed class DefenseEscalation
    {
        public DefenseNode Node { get; set; }
        public IReadOnlyList<string> DistinctKinds { get; set; }
        public ThreatSeverity Severity { get; set; }
        /// <summary>
        /// Copied values, so they hold what was recorded when the escalation was built even if Node
        /// is later updated.
        /// </summary>
        public double Posterior { get; set; }
        public double LogOdds { get; set; }
        public ResponseAction RecommendedAction { get; set; }

        /// <summary>
        /// Canonical sequential e-process value.
        /// </summary>
        public double SequentialEValue { get; set; }

        /// <summary>
        /// Anytime FPR upper bound.
        /// </summary>
        public double AnytimeFalseAlarmBound { get; set; }
    }
}
