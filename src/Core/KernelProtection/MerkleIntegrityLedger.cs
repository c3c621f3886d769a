/*
 * Keeps a hash-chained event log in memory and mirrors it into a protected state store, with a
 * binary Merkle root over the retained entries. Each entry's SHA-256 covers its own fields and its
 * predecessor's hash; past 4096 entries the oldest are dropped, and the last dropped hash becomes
 * the anchor that the first retained entry must link to. Append builds a full candidate copy,
 * serializes it and writes it to the store, and only then swaps it into memory. The constructor
 * restores and re-verifies the stored payload. Any failure leaves an empty ledger marked
 * unavailable. Every public member takes the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Crash-safe, protected-state binary Merkle integrity ledger.
    /// </summary>
    public sealed class MerkleIntegrityLedger
    {
        /// <summary>
        /// Initial value of the anchor, tip and root, and the root ComputeMerkleRoot returns for an
        /// empty list; being 64 hex digits, it passes IsSha256 and HexToBytes like any real digest.
        /// </summary>
        private static readonly string ZeroHash = new string('0', 64);
        /// <summary>
        /// Lower bound for entry timestamps, enforced both in ValidateEntry and while
        /// deserializing.
        /// </summary>
        private static readonly DateTime UnixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly byte[] PayloadMagic = Encoding.ASCII.GetBytes("MLG2");
        /// <summary>
        /// No byte-order mark, and throwOnInvalidBytes is true, so GetByteCount, GetBytes and
        /// GetString throw on text that cannot round-trip (such as a lone surrogate) instead of
        /// substituting replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private const string PayloadContractId = "DMLG";
        /// <summary>
        /// Retention window: Append trims the oldest entries beyond this, and VerifyEntries and
        /// Deserialize reject longer lists.
        /// </summary>
        private const int MaximumEntries = 4096;
        private const int MaximumEventTypeBytes = 128;
        private const int MaximumSubjectBytes = 2048;
        private const int MaximumDetailsBytes = 8 * 1024;
        /// <summary>
        /// Worked bound: the largest record is 8 + 8 + (4 + 128) + (4 + 2048) + (4 + 8192) + 32 +
        /// 32 = 10,460 bytes, so 4096 records plus the 81-byte header come to 42,844,241 bytes,
        /// under this 50,331,648-byte cap.
        /// </summary>
        private const int MaximumPayloadBytes = 48 * 1024 * 1024;
        private const int MaximumStoredBytes = 52 * 1024 * 1024;

        private readonly List<LedgerEntry> _entries = new List<LedgerEntry>();
        private readonly object _lock = new object();
        private readonly ProtectedDecisionStateStore _stateStore;
        /// <summary>
        /// Sequence given to the next appended entry; VerifyEntries requires it to equal the last
        /// entry's sequence plus one, or 1 for an empty list.
        /// </summary>
        private long _nextSequence = 1;
        /// <summary>
        /// True only after Restore succeeds or finds no state; a failed commit sets it false. Only
        /// Restore sets it true, and only the constructor calls Restore, so one failed write
        /// disables Append and Verify for the rest of this instance's life.
        /// </summary>
        private bool _persistenceHealthy;
        private string _lastPersistenceError;
        /// <summary>
        /// Value the first retained entry's PreviousHash must equal; once trimming starts it is the
        /// hash of the last dropped entry.
        /// </summary>
        private string _anchorHash = ZeroHash;
        /// <summary>
        /// Hash of the newest entry, or the anchor when empty; Append copies it into the next
        /// entry's PreviousHash.
        /// </summary>
        private string _lastHash = ZeroHash;
        private string _rootHash = ZeroHash;

        public int EntryCount { get { lock (_lock) return _entries.Count; } }
        public string RootHash { get { lock (_lock) return _rootHash; } }
        public string TipHash { get { lock (_lock) return _lastHash; } }
        public string AnchorHash { get { lock (_lock) return _anchorHash; } }
        public bool PersistenceHealthy { get { lock (_lock) return _persistenceHealthy; } }
        /// <summary>
        /// Same value as PersistenceHealthy: the in-memory ledger is only treated as authoritative
        /// while it matches what the store last accepted.
        /// </summary>
        public bool IsAuthoritative { get { return PersistenceHealthy; } }
        public string LastPersistenceError { get { lock (_lock) return _lastPersistenceError; } }
        internal string StoragePath { get { return _stateStore.StatePath; } }

        public MerkleIntegrityLedger()
            : this(ProtectedDecisionStateStore.CreateProduction(
                "integrity-ledger.state",
                PayloadContractId,
                MaximumPayloadBytes,
                MaximumStoredBytes,
                null))
        {
        }

        /// <summary>
        /// Same as the public constructor, but the store comes from CreateTest under the given
        /// scratch root; both go through the private constructor and therefore through Restore.
        /// </summary>
        internal MerkleIntegrityLedger(string scratchRoot)
            : this(ProtectedDecisionStateStore.CreateTest(
                scratchRoot,
                "integrity-ledger.state",
                PayloadContractId,
                MaximumPayloadBytes,
                MaximumStoredBytes,
                null))
        {
        }

        private MerkleIntegrityLedger(ProtectedDecisionStateStore store)
        {
            _stateStore = store ?? throw new ArgumentNullException("store");
            // Restore catches its own failures, so bad stored state does not make construction
            // throw; callers learn of it through PersistenceHealthy and LastPersistenceError.
            Restore();
        }

        public LedgerEntry Append(string eventType, string subject, string details)
        {
            // Text is checked before taking the lock. A null becomes an empty string. A NUL
            // character or a byte count over budget throws InvalidDataException, and text invalid
            // in strict UTF-8 makes the encoder throw.
            ValidateText(eventType ?? string.Empty, MaximumEventTypeBytes, "event type");
            ValidateText(subject ?? string.Empty, MaximumSubjectBytes, "subject");
            ValidateText(details ?? string.Empty, MaximumDetailsBytes, "details");
            lock (_lock)
            {
                if (!_persistenceHealthy)
                {
                    throw new InvalidOperationException(
                        _lastPersistenceError ?? "Protected integrity ledger is unavailable.");
                }
                // Refusing long.MaxValue here guarantees that the checked increment below cannot
                // overflow.
                if (_nextSequence <= 0L || _nextSequence == long.MaxValue)
                    throw new InvalidOperationException("Integrity ledger sequence space is exhausted.");
                var entry = new LedgerEntry
                {
                    Sequence = _nextSequence,
                    Timestamp = DateTime.UtcNow,
                    EventType = eventType ?? string.Empty,
                    Subject = subject ?? string.Empty,
                    Details = details ?? string.Empty,
                    PreviousHash = _lastHash
                };
                // PreviousHash already holds the current tip when the hash is computed, which is
                // what chains this entry to its predecessor.
                entry.Hash = ComputeEntryHash(entry);

                // Work on a copy so the live list, anchor and root stay untouched unless the store
                // write succeeds.
                var candidate = _entries.Select(CloneEntry).ToList();
                candidate.Add(entry);
                string candidateAnchor = _anchorHash;
                if (candidate.Count > MaximumEntries)
                {
                    int removeCount = candidate.Count - MaximumEntries;
                    // Example: with 4096 entries held, adding one gives 4097, removeCount is 1,
                    // and the anchor becomes candidate[0].Hash, the dropped entry's hash, which is
                    // exactly the PreviousHash of the new first entry.
                    candidateAnchor = candidate[removeCount - 1].Hash;
                    candidate.RemoveRange(0, removeCount);
                }
                string candidateRoot = ComputeMerkleRoot(candidate);
                long candidateNext = checked(_nextSequence + 1);
                byte[] payload = Serialize(candidate, candidateAnchor, candidateRoot, candidateNext);
                try
                {
                    // Commit point. If the write throws, the in-memory list and hashes stay as
                    // they were, the ledger is marked unavailable, and later Appends fail with
                    // this same message.
                    _stateStore.Write(payload);
                }
                catch (Exception ex)
                {
                    _persistenceHealthy = false;
                    _lastPersistenceError =
                        "Protected integrity ledger commit failed: " + ex.GetBaseException().Message;
                    throw new InvalidOperationException(_lastPersistenceError, ex);
                }
                finally
                {
                    // Runs on both the success and failure paths, handing the plaintext payload
                    // buffer to the store's Clear.
                    ProtectedDecisionStateStore.Clear(payload);
                }

                // Publish the candidate only after the write returned; a clone is returned so the
                // caller cannot edit the stored entry.
                _entries.Clear();
                _entries.AddRange(candidate);
                _anchorHash = candidateAnchor;
                _lastHash = entry.Hash;
                _rootHash = candidateRoot;
                _nextSequence = candidateNext;
                _lastPersistenceError = null;
                return CloneEntry(entry);
            }
        }

        /// <summary>
        /// Re-runs the full chain, root and sequence checks on the in-memory list; while
        /// persistence is unhealthy it returns false without checking anything.
        /// </summary>
        public bool Verify()
        {
            lock (_lock)
            {
                if (!_persistenceHealthy)
                    return false;
                string failure;
                return VerifyEntries(_entries, _anchorHash, _rootHash, _nextSequence, out failure);
            }
        }

        public List<LedgerEntry> GetEntries(int limit = 100)
        {
            lock (_lock)
            {
                if (limit <= 0)
                    return new List<LedgerEntry>();
                limit = Math.Min(limit, 1000);
                // Limits above 1000 are cut to 1000. Example: 1500 entries with limit 100 give
                // start 1400, so the newest 100 come back, oldest first, as clones.
                int start = Math.Max(0, _entries.Count - limit);
                return _entries.Skip(start).Select(CloneEntry).ToList();
            }
        }

        private void Restore()
        {
            byte[] payload = null;
            lock (_lock)
            {
                try
                {
                    var read = _stateStore.Read();
                    // No stored state yet: the ledger starts healthy and empty, with sequence 1
                    // and the initial anchor, tip and root.
                    if (read.Status == ProtectedStateReadStatus.Absent)
                    {
                        _persistenceHealthy = true;
                        return;
                    }
                    // Any other status is handled like corrupt data and ends in the catch block
                    // below.
                    if (read.Status != ProtectedStateReadStatus.Loaded)
                    {
                        throw new InvalidDataException(
                            read.Error ?? "Protected integrity ledger state is unavailable.");
                    }
                    payload = read.Plaintext;
                    Deserialize(
                        payload,
                        out List<LedgerEntry> entries,
                        out string anchor,
                        out string root,
                        out long nextSequence);
                    string failure;
                    // The stored anchor, root and next sequence are not taken as read; they must
                    // match what the recomputed chain produces.
                    if (!VerifyEntries(entries, anchor, root, nextSequence, out failure))
                    {
                        throw new InvalidDataException(
                            failure ?? "Protected integrity ledger verification failed.");
                    }
                    _entries.Clear();
                    _entries.AddRange(entries);
                    _anchorHash = anchor;
                    _rootHash = root;
                    // The tip is the last entry's hash, or the anchor for an empty stored list, so
                    // the next Append links correctly in both cases.
                    _lastHash = entries.Count == 0 ? anchor : entries[entries.Count - 1].Hash;
                    _nextSequence = nextSequence;
                    _persistenceHealthy = true;
                    _lastPersistenceError = null;
                }
                catch (Exception ex)
                {
                    // Any failure in reading, parsing or verifying resets to the same empty state
                    // that an absent store gives, but marked unavailable so Append refuses to
                    // write over the rejected state.
                    _entries.Clear();
                    _anchorHash = ZeroHash;
                    _lastHash = ZeroHash;
                    _rootHash = ZeroHash;
                    _nextSequence = 1L;
                    _persistenceHealthy = false;
                    _lastPersistenceError =
                        "Protected integrity ledger rejected: " + ex.GetBaseException().Message;
                }
                finally
                {
                    ProtectedDecisionStateStore.Clear(payload);
                }
            }
        }

        /// <summary>
        /// Walks the entries in order, checking each record's shape, sequence continuity,
        /// predecessor link and recomputed hash; then checks the Merkle root and the next sequence.
        /// The first failure is reported through failure, and the method returns false.
        /// </summary>
        internal static bool VerifyEntries(
            IReadOnlyList<LedgerEntry> entries,
            string anchor,
            string expectedRoot,
            long nextSequence,
            out string failure)
        {
            failure = null;
            if (entries == null || entries.Count > MaximumEntries ||
                !IsSha256(anchor) || !IsSha256(expectedRoot))
            {
                failure = "Integrity ledger bounds or anchor are invalid.";
                return false;
            }
            string previous = anchor;
            long previousSequence = 0L;
            foreach (var entry in entries)
            {
                // ValidateEntry signals a bad record by throwing; its message becomes the failure
                // text.
                try { ValidateEntry(entry); }
                catch (Exception ex) { failure = ex.Message; return false; }
                // The first entry may carry any positive sequence, because a trimmed ledger starts
                // above 1; every later entry must be exactly one more than the one before it.
                if (previousSequence != 0L && entry.Sequence != previousSequence + 1L)
                {
                    failure = "Integrity ledger sequence is not contiguous.";
                    return false;
                }
                // Ordinal comparison of hex text; hashes from ToHex and ReadHash are lowercase, so
                // equal digests give equal strings.
                if (!string.Equals(entry.PreviousHash, previous, StringComparison.Ordinal))
                {
                    failure = "Integrity ledger predecessor hash is invalid.";
                    return false;
                }
                string computed = ComputeEntryHash(entry);
                // Recomputing from the fields catches any change to sequence, timestamp, text or
                // predecessor made after the hash was stored.
                if (!FixedEqualsHex(entry.Hash, computed))
                {
                    failure = "Integrity ledger entry hash is invalid.";
                    return false;
                }
                previous = entry.Hash;
                previousSequence = entry.Sequence;
            }
            string computedRoot = ComputeMerkleRoot(entries);
            if (!FixedEqualsHex(computedRoot, expectedRoot))
            {
                failure = "Integrity ledger Merkle root is invalid.";
                return false;
            }
            // Rejected before expectedNext is computed, so the + 1 below cannot overflow.
            if (entries.Count > 0 && entries[entries.Count - 1].Sequence == long.MaxValue)
            {
                failure = "Integrity ledger sequence space is exhausted.";
                return false;
            }
            // Example: entries ending at sequence 42 require nextSequence 43; an empty list
            // requires 1.
            long expectedNext = entries.Count == 0 ? 1L : entries[entries.Count - 1].Sequence + 1L;
            if (nextSequence != expectedNext)
            {
                failure = "Integrity ledger next sequence is invalid.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes a fixed binary layout: the little-endian sequence, UTC ticks, three
        /// length-prefixed UTF-8 strings and the 32 raw predecessor bytes. The entry's own Hash is
        /// not an input. The length prefixes keep field boundaries unambiguous, so subject "ab"
        /// with details "c" hashes differently from subject "a" with details "bc".
        /// </summary>
        internal static string ComputeEntryHash(LedgerEntry entry)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, StrictUtf8))
            {
                writer.Write(entry.Sequence);
                // ToUniversalTime leaves a Utc-kind value unchanged, so an entry restored with
                // DateTimeKind.Utc hashes the same ticks it was written with.
                writer.Write(entry.Timestamp.ToUniversalTime().Ticks);
                WriteString(writer, entry.EventType, MaximumEventTypeBytes);
                WriteString(writer, entry.Subject, MaximumSubjectBytes);
                WriteString(writer, entry.Details, MaximumDetailsBytes);
                writer.Write(HexToBytes(entry.PreviousHash));
                writer.Flush();
                stream.Position = 0L;
                using (SHA256 sha = SHA256.Create())
                    return ToHex(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Builds the tree bottom-up from the entry hashes. Example with three hashes h1, h2 and
        /// h3: the first level is [SHA256(h1‖h2), SHA256(h3‖h3)], and the root is the SHA-256 of
        /// those two joined. A single entry's root is its own hash.
        /// </summary>
        internal static string ComputeMerkleRoot(IReadOnlyList<LedgerEntry> entries)
        {
            if (entries == null || entries.Count == 0)
                return ZeroHash;
            List<string> level = entries.Select(entry => entry.Hash).ToList();
            while (level.Count > 1)
            {
                var next = new List<string>((level.Count + 1) / 2);
                for (int i = 0; i < level.Count; i += 2)
                {
                    string left = level[i];
                    // An odd node at the end of a level is paired with itself.
                    string right = i + 1 < level.Count ? level[i + 1] : left;
                    // Joining the two 64-character hex strings and decoding them yields the 64 raw
                    // bytes of left followed by right.
                    byte[] material = HexToBytes(left + right);
                    using (SHA256 sha = SHA256.Create())
                        next.Add(ToHex(sha.ComputeHash(material)));
                }
                level = next;
            }
            return level[0];
        }

        /// <summary>
        /// Layout, which Deserialize must read in the same order: marker, version byte 1, 32-byte
        /// anchor, 32-byte root, Int64 next sequence and Int32 count. Each record then holds
        /// sequence, ticks, the three length-prefixed strings, Hash and PreviousHash.
        /// </summary>
        private static byte[] Serialize(
            IReadOnlyList<LedgerEntry> entries,
            string anchor,
            string root,
            long nextSequence)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, StrictUtf8))
            {
                writer.Write(PayloadMagic);
                writer.Write((byte)1);
                writer.Write(HexToBytes(anchor));
                writer.Write(HexToBytes(root));
                writer.Write(nextSequence);
                writer.Write(entries.Count);
                foreach (var entry in entries)
                {
                    // Every retained entry is revalidated on every write, so one that no longer
                    // passes (for example, a timestamp now more than five minutes ahead of the
                    // clock) makes Append throw before anything is written.
                    ValidateEntry(entry);
                    writer.Write(entry.Sequence);
                    writer.Write(entry.Timestamp.ToUniversalTime().Ticks);
                    WriteString(writer, entry.EventType, MaximumEventTypeBytes);
                    WriteString(writer, entry.Subject, MaximumSubjectBytes);
                    WriteString(writer, entry.Details, MaximumDetailsBytes);
                    writer.Write(HexToBytes(entry.Hash));
                    writer.Write(HexToBytes(entry.PreviousHash));
                }
                writer.Flush();
                // An oversized payload throws here, before the store is ever called.
                if (stream.Length <= 0L || stream.Length > MaximumPayloadBytes)
                    throw new InvalidDataException("Integrity ledger payload exceeds its byte budget.");
                return stream.ToArray();
            }
        }

        private static void Deserialize(
            byte[] payload,
            out List<LedgerEntry> entries,
            out string anchor,
            out string root,
            out long nextSequence)
        {
            // 81 bytes is the fixed header (4 marker + 1 version + 32 anchor + 32 root + 8 next
            // sequence + 4 count); an empty ledger serializes to exactly this length.
            if (payload == null || payload.Length < 4 + 1 + 32 + 32 + 8 + 4 ||
                payload.Length > MaximumPayloadBytes)
            {
                throw new InvalidDataException("Integrity ledger payload length is invalid.");
            }
            entries = new List<LedgerEntry>();
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream, StrictUtf8))
            {
                byte[] magic = reader.ReadBytes(PayloadMagic.Length);
                // A short read returns fewer bytes, so the length check comes before the content
                // comparison.
                if (magic.Length != PayloadMagic.Length ||
                    !ProtectedMachineStateStorage.ConstantEquals(magic, PayloadMagic))
                {
                    throw new InvalidDataException("Integrity ledger payload marker is invalid.");
                }
                if (reader.ReadByte() != 1)
                    throw new InvalidDataException("Integrity ledger payload version is unsupported.");
                anchor = ReadHash(reader);
                root = ReadHash(reader);
                nextSequence = reader.ReadInt64();
                int count = reader.ReadInt32();
                // Negative or oversized counts are rejected before any record is read.
                if (count < 0 || count > MaximumEntries)
                    throw new InvalidDataException("Integrity ledger record count is invalid.");
                for (int i = 0; i < count; i++)
                {
                    long sequence = reader.ReadInt64();
                    long ticks = reader.ReadInt64();
                    // The upper bound uses the current clock at restore time, so records stamped
                    // more than five minutes ahead of it are rejected.
                    if (ticks < UnixEpochUtc.Ticks || ticks > DateTime.UtcNow.AddMinutes(5.0).Ticks)
                        throw new InvalidDataException("Integrity ledger timestamp is invalid.");
                    var entry = new LedgerEntry
                    {
                        Sequence = sequence,
                        Timestamp = new DateTime(ticks, DateTimeKind.Utc),
                        EventType = ReadString(reader, MaximumEventTypeBytes),
                        Subject = ReadString(reader, MaximumSubjectBytes),
                        Details = ReadString(reader, MaximumDetailsBytes),
                        Hash = ReadHash(reader),
                        PreviousHash = ReadHash(reader)
                    };
                    entries.Add(entry);
                }
                // Bytes left over after the declared records make the whole payload invalid.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Integrity ledger payload has trailing data.");
            }
        }

        /// <summary>
        /// Shape rules for a record: a positive sequence, a UTC-kind timestamp between the epoch
        /// and five minutes from now, and a well-formed hex Hash and PreviousHash. The three
        /// strings must also fit their byte budgets.
        /// </summary>
        private static void ValidateEntry(LedgerEntry entry)
        {
            if (entry == null || entry.Sequence <= 0L ||
                entry.Timestamp.Kind != DateTimeKind.Utc ||
                entry.Timestamp.Ticks < UnixEpochUtc.Ticks ||
                entry.Timestamp > DateTime.UtcNow.AddMinutes(5.0) ||
                !IsSha256(entry.Hash) || !IsSha256(entry.PreviousHash))
            {
                throw new InvalidDataException("Integrity ledger record shape is invalid.");
            }
            ValidateText(entry.EventType, MaximumEventTypeBytes, "event type");
            ValidateText(entry.Subject, MaximumSubjectBytes, "subject");
            ValidateText(entry.Details, MaximumDetailsBytes, "details");
        }

        private static void ValidateText(string value, int maximumBytes, string label)
        {
            // The budget counts UTF-8 bytes, not characters. For example, the 128-byte event type
            // holds 128 ASCII characters but only 42 three-byte characters.
            if (value == null || value.IndexOf('\0') >= 0 ||
                StrictUtf8.GetByteCount(value) > maximumBytes)
            {
                throw new InvalidDataException(
                    "Integrity ledger " + label + " exceeds its budget.");
            }
        }

        private static void WriteString(BinaryWriter writer, string value, int maximumBytes)
        {
            ValidateText(value, maximumBytes, "text");
            byte[] bytes = StrictUtf8.GetBytes(value);
            // The Int32 byte-length prefix lets ReadString know where each field ends.
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader, int maximumBytes)
        {
            int length = reader.ReadInt32();
            // The length is bounded before anything is allocated; ReadBytes returns fewer bytes at
            // the end of the stream, which the next check reports as truncation.
            if (length < 0 || length > maximumBytes)
                throw new InvalidDataException("Integrity ledger string length is invalid.");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException("Integrity ledger string is truncated.");
            return StrictUtf8.GetString(bytes);
        }

        private static string ReadHash(BinaryReader reader)
        {
            byte[] bytes = reader.ReadBytes(32);
            if (bytes.Length != 32)
                throw new EndOfStreamException("Integrity ledger digest is truncated.");
            // Always produces lowercase hex, matching what ComputeEntryHash and ComputeMerkleRoot
            // return.
            return ToHex(bytes);
        }

        /// <summary>
        /// Accepts either letter case; callers that compare digests either lowercase them first or
        /// rely on both sides coming from ToHex.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64)
                return false;
            foreach (char c in value)
            {
                bool hex = (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F');
                if (!hex)
                    return false;
            }
            return true;
        }

        private static bool FixedEqualsHex(string left, string right)
        {
            if (!IsSha256(left) || !IsSha256(right))
                return false;
            // Both sides are lowercased, so "AB…" and "ab…" compare equal; the ASCII copies are
            // cleared in the finally block after ProtectedMachineStateStorage.ConstantEquals runs.
            byte[] leftBytes = Encoding.ASCII.GetBytes(left.ToLowerInvariant());
            byte[] rightBytes = Encoding.ASCII.GetBytes(right.ToLowerInvariant());
            try
            {
                return ProtectedMachineStateStorage.ConstantEquals(leftBytes, rightBytes);
            }
            finally
            {
                Array.Clear(leftBytes, 0, leftBytes.Length);
                Array.Clear(rightBytes, 0, rightBytes.Length);
            }
        }

        private static byte[] HexToBytes(string value)
        {
            if (value == null || value.Length == 0 || (value.Length & 1) != 0)
                throw new InvalidDataException("Integrity ledger digest encoding is invalid.");
            byte[] output = new byte[value.Length / 2];
            for (int i = 0; i < output.Length; i++)
                output[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            return output;
        }

        private static string ToHex(byte[] value)
        {
            var builder = new StringBuilder(value.Length * 2);
            foreach (byte b in value)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }

        /// <summary>
        /// Copies the fields into a new object; strings are immutable and DateTime is a value, so
        /// the copy shares no state the caller could alter.
        /// </summary>
        private static LedgerEntry CloneEntry(LedgerEntry source)
        {
            return new LedgerEntry
            {
                Sequence = source.Sequence,
                Timestamp = source.Timestamp,
                EventType = source.EventType,
                Subject = source.Subject,
                Details = source.Details,
                Hash = source.Hash,
                PreviousHash = source.PreviousHash
            };
        }
    }
}
