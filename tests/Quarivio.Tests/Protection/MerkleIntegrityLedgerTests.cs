/*
 * Builds small hash-linked ledgers and checks that MerkleIntegrityLedger.VerifyEntries reports the
 * first broken rule by its failure message. Chain links each record to the one before it, starting
 * from Anchor. The tests then break the chain step by step, first one entry, then a link, then the
 * root, then the expected next sequence. Each step leaves only one check failing. VerifyEntries
 * takes the entries, the anchor, a stored Merkle root and the expected next sequence number.
 */
using System;
using System.Collections.Generic;
using Quarivio.Core.KernelProtection;
using Xunit;

namespace Quarivio.Tests.Protection
{
    public class MerkleIntegrityLedgerTests
    {
        /// <summary>
        /// Expected predecessor of the first entry. It is passed to Chain and to every
        /// VerifyEntries call, so the two must agree.
        /// </summary>
        private static readonly string Anchor = new string('0', 64);

        // Links each record to the one before it, as Append does.
        private static List<LedgerEntry> Chain(int count)
        {
            var entries = new List<LedgerEntry>();
            // Sequence numbers start at 1, so a chain of count entries expects count + 1 as its
            // next sequence. For three entries the tests pass 4.
            string previous = Anchor;
            for (int i = 1; i <= count; i++)
            {
                var entry = new LedgerEntry
                {
                    Sequence = i,
                    Timestamp = DateTime.UtcNow,
                    EventType = "engine",
                    Subject = "subject " + i,
                    Details = "details " + i,
                    PreviousHash = previous,
                };
                entry.Hash = MerkleIntegrityLedger.ComputeEntryHash(entry);
                previous = entry.Hash;
                entries.Add(entry);
            }
            return entries;
        }

        [Fact]
        public void ChainVerifiesAndAnAlteredEntryIsFound()
        {
            List<LedgerEntry> entries = Chain(3);
            string root = MerkleIntegrityLedger.ComputeMerkleRoot(entries);
            // The failure text is passed as the assertion message, so a failed verification shows
            // why it failed.
            Assert.True(MerkleIntegrityLedger.VerifyEntries(entries, Anchor, root, 4, out string failure), failure);

            // Details changes while Hash stays stale. The expected message shows that the
            // per-entry hash check is reported before the root comparison, which would also fail
            // here.
            entries[1].Details = "details altered";
            Assert.False(MerkleIntegrityLedger.VerifyEntries(entries, Anchor, root, 4, out failure));
            Assert.Equal("Integrity ledger entry hash is invalid.", failure);
        }

        [Fact]
        public void RehashingAnAlteredEntryBreaksTheNextLinkAndRechainingBreaksTheRoot()
        {
            List<LedgerEntry> entries = Chain(3);
            string root = MerkleIntegrityLedger.ComputeMerkleRoot(entries);

            entries[1].Details = "details altered";
            // Rehashing makes entry 1 consistent with itself again. The break moves to entry 2,
            // whose PreviousHash still holds the old hash.
            entries[1].Hash = MerkleIntegrityLedger.ComputeEntryHash(entries[1]);
            Assert.False(MerkleIntegrityLedger.VerifyEntries(entries, Anchor, root, 4, out string failure));
            Assert.Equal("Integrity ledger predecessor hash is invalid.", failure);

            // Relinking entry 2 leaves every hash and link consistent. Only the root computed from
            // the untouched chain still differs.
            entries[2].PreviousHash = entries[1].Hash;
            entries[2].Hash = MerkleIntegrityLedger.ComputeEntryHash(entries[2]);
            Assert.False(MerkleIntegrityLedger.VerifyEntries(entries, Anchor, root, 4, out failure));
            Assert.Equal("Integrity ledger Merkle root is invalid.", failure);

            // With a freshly computed root every other check passes, so asking for next sequence 5
            // instead of 4 tests the sequence check alone.
            Assert.False(MerkleIntegrityLedger.VerifyEntries(entries, Anchor, MerkleIntegrityLedger.ComputeMerkleRoot(entries), 5, out failure));
            Assert.Equal("Integrity ledger next sequence is invalid.", failure);
        }
    }
}
