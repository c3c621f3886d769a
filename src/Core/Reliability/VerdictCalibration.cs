/*
 * Keeps two per-kind counters: confirmed false positives, and escalations the kind took part in.
 * From them it derives the discount multiplier that Discount returns and the drift flag shown in
 * the audit export. Every read and update runs under one lock. Updates build copies of both maps,
 * commit those copies, and only then swap them in. With persistence enabled, state is read lazily,
 * once, from a protected store. Any read or parse failure empties the counters and marks
 * persistence unhealthy, which blocks updates until a reload succeeds. The stored payload uses a
 * small versioned binary format that is bounds-checked both when written and when read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;

namespace Quarivio.Core.Reliability
{
    public static class VerdictCalibration
    {
        /// <summary>
        /// The discount is PriorStrength / (PriorStrength + fp), so one false positive gives 0.8
        /// and four give 0.5.
        /// </summary>
        private const double PriorStrength = 4.0;
        /// <summary>
        /// The discount never falls below this value; from twelve false positives on it stays at
        /// 0.25.
        /// </summary>
        private const double Floor = 0.25;
        /// <summary>
        /// A kind counts as drifting once it joined at least 5 escalations and more than 30% of
        /// them were false positives. Example: 4 of 10 drifts, but 3 of 10 does not.
        /// </summary>
        private const double DriftFpShare = 0.30;
        private const int DriftMinEscalations = 5;
        /// <summary>
        /// The first byte of every payload; any other value is rejected on load.
        /// </summary>
        private const byte PayloadVersion = 1;
        /// <summary>
        /// These limits on distinct kinds, kind characters and kind UTF-8 bytes are enforced both
        /// when writing and when reading.
        /// </summary>
        private const int MaximumKinds = 4096;
        private const int MaximumKindCharacters = 128;
        private const int MaximumKindBytes = 512;
        /// <summary>
        /// Both the serializer and the parser check the plaintext limit, and both limits are also
        /// handed to the store.
        /// </summary>
        internal const int MaximumPlaintextBytes = 2 * 1024 * 1024;
        internal const int MaximumStoredBytes = 3 * 1024 * 1024;

        private static readonly object _lock = new object();
        /// <summary>
        /// Writes no BOM and throws on invalid sequences such as lone surrogates, so a malformed
        /// kind is rejected rather than silently replaced.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Always replaced as a whole and never mutated in place, so a failed commit leaves the
        /// previous maps active.
        /// </summary>
        private static Dictionary<string, int> _fpCounts = NewCounterMap();
        private static Dictionary<string, int> _escalationCounts = NewCounterMap();
        private static bool _persistenceEnabled;
        /// <summary>
        /// _storeLoaded means a read was attempted since the last reset, whether or not it
        /// succeeded; _persistenceHealthy records the outcome of that read.
        /// </summary>
        private static bool _storeLoaded;
        private static bool _persistenceHealthy = true;
        private static string _lastPersistenceError;
        private static ProtectedDecisionStateStore _store = CreateProductionStore();

        /// <summary>
        /// Protected persistence is opt-in. When enabled, only a successfully loaded or absent
        /// protected state can activate. An unreadable or untrusted existing state fails closed
        /// to the built-in factory weights.
        /// </summary>
        public static bool PersistenceEnabled
        {
            get { lock (_lock) return _persistenceEnabled; }
            set
            {
                lock (_lock)
                {
                    // Toggling forces a fresh read on next use but keeps the current counters
                    // until then; assigning the same value changes nothing.
                    if (_persistenceEnabled == value) return;
                    _persistenceEnabled = value;
                    _storeLoaded = false;
                    _persistenceHealthy = true;
                    _lastPersistenceError = null;
                }
            }
        }

        public static bool PersistenceHealthy
        {
            // Reports healthy whenever persistence is off, since nothing is then loaded or
            // written.
            get { lock (_lock) return !_persistenceEnabled || _persistenceHealthy; }
        }

        public static string LastPersistenceError
        {
            get { lock (_lock) return _lastPersistenceError; }
        }

        internal static string StoragePath
        {
            get { lock (_lock) return _store.StatePath; }
        }

        /// <summary>
        /// Points the store at a scratch directory, clears the counters and enables persistence, so
        /// the next access reads from the test store.
        /// </summary>
        internal static void ConfigurePersistenceForTest(
            string scratchRoot,
            Action<string> checkpoint = null)
        {
            if (string.IsNullOrWhiteSpace(scratchRoot))
                throw new ArgumentException("A calibration test root is required.", nameof(scratchRoot));
            lock (_lock)
            {
                _store = ProtectedDecisionStateStore.CreateTest(
                    scratchRoot,
                    "verdict-calibration.v2.state",
                    "DFVC",
                    MaximumPlaintextBytes,
                    MaximumStoredBytes,
                    checkpoint);
                _fpCounts = NewCounterMap();
                _escalationCounts = NewCounterMap();
                _persistenceEnabled = true;
                _storeLoaded = false;
                _persistenceHealthy = true;
                _lastPersistenceError = null;
            }
        }

        /// <summary>
        /// Returns to the production store with persistence off and empty counters.
        /// </summary>
        internal static void RestoreProductionPersistenceAfterTest()
        {
            lock (_lock)
            {
                _store = CreateProductionStore();
                _fpCounts = NewCounterMap();
                _escalationCounts = NewCounterMap();
                _persistenceEnabled = false;
                _storeLoaded = false;
                _persistenceHealthy = true;
                _lastPersistenceError = null;
            }
        }

        private static ProtectedDecisionStateStore CreateProductionStore() =>
            ProtectedDecisionStateStore.CreateProduction(
                "verdict-calibration.v2.state",
                "DFVC",
                MaximumPlaintextBytes,
                MaximumStoredBytes,
                null);

        private static Dictionary<string, int> NewCounterMap() =>
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static double Discount(string kind)
        {
            // An invalid kind is never discounted. The load result below is ignored, because after
            // a failed load the counters are empty and every kind gets 1.0.
            if (!IsValidKind(kind)) return 1.0;
            lock (_lock)
            {
                EnsureLoadedLocked();
                return DiscountLocked(kind);
            }
        }

        public static void RecordFalsePositive(string kind)
        {
            if (!IsValidKind(kind)) return;

            bool recorded;
            bool drifting = false;
            double discount = 1.0;
            lock (_lock)
            {
                // Do not guess through an unreadable state. Losing feedback is acceptable; silently
                // overwriting an authentication/rollback failure with a plaintext baseline is not.
                if (!EnsureLoadedLocked()) return;
                // Working on copies lets the commit fail without touching the live maps.
                var fp = new Dictionary<string, int>(_fpCounts, StringComparer.OrdinalIgnoreCase);
                var escalations = new Dictionary<string, int>(_escalationCounts, StringComparer.OrdinalIgnoreCase);
                fp.TryGetValue(kind, out int current);
                // The count saturates at int.MaxValue instead of wrapping to a negative value,
                // which the serializer would reject.
                if (current == int.MaxValue) return;
                fp[kind] = current + 1;
                recorded = CommitBeforeActivationLocked(fp, escalations);
                if (recorded)
                {
                    // Drift and discount are read after activation so the log reflects the new
                    // count; the logging itself runs outside the lock.
                    drifting = IsDriftingLocked(kind);
                    discount = DiscountLocked(kind);
                }
            }
            if (!recorded) return;

            try
            {
                Logging.EventLogger.Instance.Info("VerdictCalibration",
                    "Confirmed FP recorded for kind " + kind + "; discount now " + discount.ToString("0.###"));
            }
            catch { /* logging must not disturb self-protection or tests */ }

            if (drifting)
            {
                try
                {
                    Logging.EventLogger.Instance.Warning("VerdictCalibration",
                        "Calibration drift: kind '" + kind + "' was exonerated in >" +
                        (DriftFpShare * 100).ToString("0") + "% of the escalations it joined. Its factory LR overstates this fleet; the bounded discount is compensating.");
                }
                catch { }
            }
        }

        public static void RecordEscalationParticipation(string kind)
        {
            if (!IsValidKind(kind)) return;
            lock (_lock)
            {
                if (!EnsureLoadedLocked()) return;
                var fp = new Dictionary<string, int>(_fpCounts, StringComparer.OrdinalIgnoreCase);
                var escalations = new Dictionary<string, int>(_escalationCounts, StringComparer.OrdinalIgnoreCase);
                escalations.TryGetValue(kind, out int current);
                if (current == int.MaxValue) return;
                escalations[kind] = current + 1;
                // The result is ignored, so a failed write simply drops this participation.
                CommitBeforeActivationLocked(fp, escalations);
            }
        }

        /// <summary>A row in the calibration-audit export.</summary>
        public sealed class CalibrationAuditRow
        {
            public string Kind { get; set; }
            public int EscalationsParticipated { get; set; }
            public int ConfirmedFalsePositives { get; set; }
            public double ObservedFpShare { get; set; }
            public double Discount { get; set; }
            public bool DriftSuspected { get; set; }
        }

        /// <summary>The audit rows backing the calibration-audit export.</summary>
        public static IReadOnlyList<CalibrationAuditRow> AuditSnapshot()
        {
            var rows = new List<CalibrationAuditRow>();
            lock (_lock)
            {
                EnsureLoadedLocked();
                // Rows cover the union of kinds from both maps. ObservedFpShare is 0 for a kind
                // that joined no escalations.
                var kinds = new HashSet<string>(_fpCounts.Keys, StringComparer.OrdinalIgnoreCase);
                foreach (var kind in _escalationCounts.Keys) kinds.Add(kind);
                foreach (var kind in kinds)
                {
                    _fpCounts.TryGetValue(kind, out int fp);
                    _escalationCounts.TryGetValue(kind, out int joined);
                    rows.Add(new CalibrationAuditRow
                    {
                        Kind = kind,
                        EscalationsParticipated = joined,
                        ConfirmedFalsePositives = fp,
                        ObservedFpShare = joined > 0 ? (double)fp / joined : 0,
                        Discount = DiscountLocked(kind),
                        DriftSuspected = IsDriftingLocked(kind),
                    });
                }
            }
            // Sorted outside the lock, with the highest false-positive share first.
            rows.Sort((a, b) => b.ObservedFpShare.CompareTo(a.ObservedFpShare));
            return rows;
        }

        private static bool IsDriftingLocked(string kind)
        {
            _fpCounts.TryGetValue(kind, out int fp);
            _escalationCounts.TryGetValue(kind, out int joined);
            // The threshold is compared as a double. Example: with 5 escalations joined, fp must
            // exceed 1.5, so at least 2 false positives are needed.
            return joined >= DriftMinEscalations && fp > DriftFpShare * joined;
        }

        private static double DiscountLocked(string kind)
        {
            // A kind with no false-positive entry, including one that only joined escalations,
            // gets 1.0. Example: fp = 2 gives 4 / 6 ≈ 0.667.
            if (!_fpCounts.TryGetValue(kind, out int fp))
                return 1.0;
            double discount = PriorStrength / (PriorStrength + fp);
            return discount < Floor ? Floor : discount;
        }

        public static IReadOnlyDictionary<string, int> SnapshotFalsePositives()
        {
            lock (_lock)
            {
                EnsureLoadedLocked();
                // Returns a copy so callers neither mutate nor race with the live map.
                return new Dictionary<string, int>(_fpCounts, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Forces a fresh protected-state read now.
        /// </summary>
        public static void Load()
        {
            lock (_lock)
            {
                // Does nothing when persistence is off, since there is nothing to read.
                if (!_persistenceEnabled) return;
                _storeLoaded = false;
                EnsureLoadedLocked();
            }
        }

        private static bool EnsureLoadedLocked()
        {
            // Without persistence the in-memory counters are authoritative and always usable.
            if (!_persistenceEnabled) return true;
            // A load is attempted only once. After a failure this keeps returning false until
            // Load, ResetAll or a change of PersistenceEnabled clears _storeLoaded.
            if (_storeLoaded) return _persistenceHealthy;

            ProtectedStateReadResult read = _store.Read();
            // Set before parsing, so a payload that throws is not read again on every call.
            _storeLoaded = true;
            try
            {
                // Having no stored state yet is a valid empty start, not a failure.
                if (read.Status == ProtectedStateReadStatus.Absent)
                {
                    _fpCounts = NewCounterMap();
                    _escalationCounts = NewCounterMap();
                    MarkPersistenceHealthyLocked();
                    return true;
                }
                if (read.Status != ProtectedStateReadStatus.Loaded)
                {
                    FailClosedLocked(read.Error ?? "Protected calibration state could not be trusted.");
                    return false;
                }

                // Parsed into fresh maps, so a payload that fails partway leaves nothing
                // half-applied; FailClosedLocked then empties the counters.
                ParsePayload(read.Plaintext,
                    out Dictionary<string, int> loadedFp,
                    out Dictionary<string, int> loadedEscalations);
                _fpCounts = loadedFp;
                _escalationCounts = loadedEscalations;
                MarkPersistenceHealthyLocked();
                return true;
            }
            catch (Exception ex)
            {
                FailClosedLocked(ex.GetBaseException().Message);
                return false;
            }
            finally
            {
                // Clear runs on the plaintext buffer whatever the outcome.
                ProtectedDecisionStateStore.Clear(read.Plaintext);
            }
        }

        /// <summary>
        /// Persist the candidate before assigning it. If the protected write fails, the current
        /// authenticated or factory-weight state remains unchanged.
        /// </summary>
        private static bool CommitBeforeActivationLocked(
            Dictionary<string, int> fpCandidate,
            Dictionary<string, int> escalationCandidate)
        {
            // Without persistence the candidates become active at once, and the update always
            // succeeds.
            if (!_persistenceEnabled)
            {
                _fpCounts = fpCandidate;
                _escalationCounts = escalationCandidate;
                return true;
            }
            // An unhealthy state, whether from a rejected load or an earlier failed write, refuses
            // every update until a reload succeeds.
            if (!_persistenceHealthy)
                return false;

            byte[] payload = null;
            try
            {
                payload = SerializePayload(fpCandidate, escalationCandidate);
                // The write must succeed before the swap; if it throws, the old maps stay active.
                _store.Write(payload);
                _fpCounts = fpCandidate;
                _escalationCounts = escalationCandidate;
                MarkPersistenceHealthyLocked();
                return true;
            }
            catch (Exception ex)
            {
                // A failed write also blocks later commits until a reload succeeds.
                _persistenceHealthy = false;
                _lastPersistenceError = ex.GetBaseException().Message;
                try
                {
                    Logging.EventLogger.Instance.Error("VerdictCalibration",
                        "Calibration update was not activated because protected persistence failed: " + _lastPersistenceError);
                }
                catch { }
                return false;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(payload);
            }
        }

        private static byte[] SerializePayload(
            Dictionary<string, int> fp,
            Dictionary<string, int> escalations)
        {
            var kinds = new HashSet<string>(fp.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (string kind in escalations.Keys)
                kinds.Add(kind);
            // Checked before any bytes are written. The loop below also rejects invalid kinds,
            // negative counts and entries where both counts are zero, matching what ParsePayload
            // refuses.
            if (kinds.Count > MaximumKinds)
                throw new InvalidDataException("Calibration kind count exceeds its limit.");
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                // Layout: a version byte and an Int32 kind count, then for each kind an Int32 byte
                // length, the UTF-8 bytes, the false-positive count and the escalation count.
                // BinaryWriter writes each Int32 little-endian.
                writer.Write(PayloadVersion);
                writer.Write(kinds.Count);
                // Sorted case-insensitively so that the same counters always serialize to the same
                // bytes.
                foreach (string kind in kinds.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                {
                    if (!IsValidKind(kind)) throw new InvalidDataException("Calibration kind is invalid.");
                    fp.TryGetValue(kind, out int fpCount);
                    escalations.TryGetValue(kind, out int escalationCount);
                    if (fpCount < 0 || escalationCount < 0 || (fpCount == 0 && escalationCount == 0))
                        throw new InvalidDataException("Calibration counters are invalid.");
                    WriteUtf8(writer, kind, MaximumKindBytes);
                    writer.Write(fpCount);
                    writer.Write(escalationCount);
                }
                writer.Flush();
                // The version and count alone take 5 bytes, so a payload with no kinds is refused
                // here and again in ParsePayload.
                if (buffer.Length <= 5 || buffer.Length > MaximumPlaintextBytes)
                    throw new InvalidDataException("Calibration payload exceeds its size budget.");
                return buffer.ToArray();
            }
        }

        private static void ParsePayload(
            byte[] payload,
            out Dictionary<string, int> fp,
            out Dictionary<string, int> escalations)
        {
            if (payload == null || payload.Length <= 5 || payload.Length > MaximumPlaintextBytes)
                throw new InvalidDataException("Calibration payload length is invalid.");
            fp = NewCounterMap();
            escalations = NewCounterMap();
            using (var stream = new MemoryStream(payload, writable: false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (ReadByte(reader) != PayloadVersion)
                    throw new InvalidDataException("Calibration payload version is unsupported.");
                int count = ReadInt32(reader);
                if (count < 0 || count > MaximumKinds)
                    throw new InvalidDataException("Calibration kind count is invalid.");
                for (int index = 0; index < count; index++)
                {
                    string kind = ReadUtf8(reader, MaximumKindBytes);
                    // Because the maps ignore case, kinds that differ only in letter case count as
                    // duplicates.
                    if (!IsValidKind(kind) || fp.ContainsKey(kind) || escalations.ContainsKey(kind))
                        throw new InvalidDataException("Calibration kind is invalid or duplicated.");
                    int fpCount = ReadInt32(reader);
                    int escalationCount = ReadInt32(reader);
                    if (fpCount < 0 || escalationCount < 0 || (fpCount == 0 && escalationCount == 0))
                        throw new InvalidDataException("Calibration counters are invalid.");
                    // Only non-zero counts are stored, mirroring serialization, so a kind with no
                    // false positives still gets a discount of 1.0.
                    if (fpCount > 0) fp.Add(kind, fpCount);
                    if (escalationCount > 0) escalations.Add(kind, escalationCount);
                }
                // Any bytes after the last entry cause the whole payload to be rejected.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Calibration payload contains trailing data.");
            }
        }

        private static bool IsValidKind(string kind)
        {
            // A kind must be non-blank, at most 128 characters, free of control characters and
            // encodable in strict UTF-8. 128 UTF-16 characters encode to at most 384 bytes, so the
            // byte check fails in practice only when the encoder throws on a lone surrogate, which
            // lands in the catch.
            if (string.IsNullOrWhiteSpace(kind) || kind.Length > MaximumKindCharacters)
                return false;
            foreach (char c in kind)
                if (char.IsControl(c))
                    return false;
            try
            {
                return StrictUtf8.GetByteCount(kind) <= MaximumKindBytes;
            }
            catch
            {
                return false;
            }
        }

        private static void WriteUtf8(BinaryWriter writer, string value, int maximumBytes)
        {
            // The encoded bytes go to Clear after writing, whether or not the length check passes.
            byte[] bytes = StrictUtf8.GetBytes(value);
            try
            {
                if (bytes.Length == 0 || bytes.Length > maximumBytes)
                    throw new InvalidDataException("Calibration string length is invalid.");
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            finally { ProtectedDecisionStateStore.Clear(bytes); }
        }

        private static string ReadUtf8(BinaryReader reader, int maximumBytes)
        {
            int length = ReadInt32(reader);
            // The length is checked against the bytes remaining in the stream before reading, so a
            // corrupt length cannot cause an oversized allocation or a short read.
            if (length <= 0 || length > maximumBytes ||
                reader.BaseStream.Length - reader.BaseStream.Position < length)
                throw new InvalidDataException("Calibration string length is invalid.");
            byte[] bytes = reader.ReadBytes(length);
            try
            {
                if (bytes.Length != length)
                    throw new EndOfStreamException("Calibration string ended early.");
                return StrictUtf8.GetString(bytes);
            }
            finally { ProtectedDecisionStateStore.Clear(bytes); }
        }

        /// <summary>
        /// These explicit bounds checks turn a truncated payload into an EndOfStreamException with
        /// a calibration message, which EnsureLoadedLocked handles like any other parse failure.
        /// </summary>
        private static byte ReadByte(BinaryReader reader)
        {
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
                throw new EndOfStreamException("Calibration payload ended early.");
            return reader.ReadByte();
        }

        private static int ReadInt32(BinaryReader reader)
        {
            if (reader.BaseStream.Length - reader.BaseStream.Position < 4)
                throw new EndOfStreamException("Calibration payload ended early.");
            return reader.ReadInt32();
        }

        private static void MarkPersistenceHealthyLocked()
        {
            _persistenceHealthy = true;
            _lastPersistenceError = null;
        }

        /// <summary>
        /// Falls back to empty counters, so Discount returns 1.0 for every kind and updates are
        /// refused until a reload.
        /// </summary>
        private static void FailClosedLocked(string error)
        {
            _fpCounts = NewCounterMap();
            _escalationCounts = NewCounterMap();
            _persistenceHealthy = false;
            _lastPersistenceError = string.IsNullOrWhiteSpace(error)
                ? "Protected calibration state is unavailable."
                : error;
            try
            {
                Logging.EventLogger.Instance.Error("VerdictCalibration",
                    "Protected calibration state was rejected; factory weights remain active: " +
                    _lastPersistenceError);
            }
            catch { }
        }

        /// <summary>
        /// Clears the counters and forces a reload. With persistence on, the next access reads the
        /// store again and the stored counts return.
        /// </summary>
        public static void ResetAll()
        {
            lock (_lock)
            {
                _fpCounts = NewCounterMap();
                _escalationCounts = NewCounterMap();
                _storeLoaded = false;
                _persistenceHealthy = true;
                _lastPersistenceError = null;
            }
            // Intentionally does not delete the protected store.
        }
    }
}
