using System;

namespace Quarivio.Core
{
    /// <summary>
    /// Durable record of one suspended process awaiting a resume, terminate or dismiss decision.
    /// The process is identified by its id and creation time, and its image by volume serial,
    /// file index, length and last write time.
    /// </summary>
    internal sealed class SuspendedProcessRecord
    {
        public string Id { get; set; }
        public SuspendedProcessRecordState State { get; set; }
        public string FilePath { get; set; }
        public string Hash { get; set; }
        public string ThreatName { get; set; }
        public string Detector { get; set; }
        public string Reason { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// The stored ThreatVerdict value.
        /// </summary>
        public int Verdict { get; set; }
        public DateTime FirstSeenUtc { get; set; }
        public int ProcessId { get; set; }
        public long ProcessCreationFileTimeUtc { get; set; }
        public string ProcessImagePath { get; set; }
        public uint ImageVolumeSerialNumber { get; set; }
        public ulong ImageFileIndex { get; set; }
        public long ImageLength { get; set; }
        public long ImageLastWriteFileTimeUtc { get; set; }
        public string LastError { get; set; }
        public string LastActor { get; set; }
        public string LastReason { get; set; }
        public DateTime? LastActionUtc { get; set; }
    }
}
