using System;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// One record of the <see cref="MerkleIntegrityLedger"/>. Hash covers every other field,
    /// PreviousHash included, which chains each record to the one before it.
    /// </summary>
    public sealed class LedgerEntry
    {
        public long Sequence { get; set; }
        public DateTime Timestamp { get; set; }
        public string EventType { get; set; }
        public string Subject { get; set; }
        public string Details { get; set; }
        public string Hash { get; set; }
        public string PreviousHash { get; set; }
    }
}
