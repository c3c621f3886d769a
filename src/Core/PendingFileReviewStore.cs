/*
 * Keeps a bounded, persistent list of file-verdict review items in memory and stores a copy of it
 * in a protected state store as XML. TryAdd, TryRemove and TryMarkExpired each take the lock,
 * build a cloned candidate list, validate and persist it through TryPersist, and only then swap it
 * into _records. A failed write therefore leaves the in-memory list as it was. State is loaded
 * once by the constructor through LoadInitial; if stored state exists but cannot be used, the list
 * stays empty and later writes are refused, so the stored state is not replaced. Callers only ever
 * receive clones, and failures are kept in LastError and sent to the event logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Quarivio.Core.Analysis;
using Quarivio.Models;
using Quarivio.Desktop;

namespace Quarivio.Core
{
    /// <summary>
    /// Every access to _records after construction happens under _sync. SetError takes the same
    /// lock again, which works because C# locks are reentrant.
    /// </summary>
    internal sealed class PendingFileReviewStore
    {
        /// <summary>
        /// This caps the protected store's total size at 4 MiB (4 × 1024 × 1024 bytes), which is
        /// passed to the store factory.
        /// </summary>
        private const int MaximumStoreBytes = 4194304;
        /// <summary>
        /// This caps the serialized XML at 3 MiB. It is checked in TryPersist and also used as the
        /// reader's MaxCharactersInDocument in LoadInitial.
        /// </summary>
        private const int MaximumPlaintextBytes = 3145728;
        /// <summary>
        /// This is the upper bound for any instance's record limit; every constructor rejects a
        /// larger value.
        /// </summary>
        internal const int ProductionMaximumRecords = 512;
        /// <summary>
        /// New text is cut to this length by BoundText, and ValidateRecord rejects longer text when
        /// loading or persisting.
        /// </summary>
        private const int MaximumTextCharacters = 8192;
        /// <summary>
        /// ValidateRecord rejects longer file paths.
        /// </summary>
        private const int MaximumPathCharacters = 32767;

        /// <summary>
        /// This is null only for the transient test instance. In that case TryPersist validates and
        /// then returns without writing, and StoragePath is null.
        /// </summary>
        private readonly ProtectedDecisionStateStore _store;
        private readonly int _maximumRecords;
        private readonly object _sync = new object();
        /// <summary>
        /// This list is only replaced as a whole, through ReplaceRecords, after a successful load
        /// or persist.
        /// </summary>
        private readonly List<PendingReviewItem> _records = new List<PendingReviewItem>();
        /// <summary>
        /// This is an optional test hook, called by name at fixed points in TryPersist. It runs
        /// inside TryPersist's try block, so an exception it throws is reported as a failed commit
        /// and nothing is written.
        /// </summary>
        private readonly Action<string> _checkpoint;
        private string _lastError = string.Empty;
        /// <summary>
        /// While this is false, TryPersist refuses every write. LoadInitial sets it to false when
        /// the stored state is present but unreadable.
        /// </summary>
        private bool _stateWritable;

        /// <summary>
        /// This is the production store. State is read from the store during construction, so the
        /// instance is ready to use as soon as it exists.
        /// </summary>
        internal PendingFileReviewStore()
            : this(ProtectedDecisionStateStore.CreateProduction(
                    "pending-file-review.state",
                    "PFR2",
                    MaximumPlaintextBytes,
                    MaximumStoreBytes),
                ProductionMaximumRecords,
                null)
        {
        }

        /// <summary>
        /// This is the test store, rooted at testRoot. It allows a smaller record limit and a
        /// checkpoint hook, but uses the same file name, tag and size caps as production.
        /// </summary>
        internal PendingFileReviewStore(
            string testRoot,
            int maximumRecords = ProductionMaximumRecords,
            Action<string> checkpoint = null)
            : this(ProtectedDecisionStateStore.CreateTest(
                    testRoot,
                    "pending-file-review.state",
                    "PFR2",
                    MaximumPlaintextBytes,
                    MaximumStoreBytes),
                maximumRecords,
                checkpoint)
        {
        }

        private PendingFileReviewStore(
            ProtectedDecisionStateStore store,
            int maximumRecords,
            Action<string> checkpoint)
        {
            // The accepted range is 1 to 512 inclusive.
            if (maximumRecords <= 0 || maximumRecords > ProductionMaximumRecords)
                throw new ArgumentOutOfRangeException("maximumRecords");
            _store = store;
            _maximumRecords = maximumRecords;
            _checkpoint = checkpoint;
            // Parse and validation failures inside LoadInitial are caught and recorded in
            // LastError rather than thrown. The instance is then empty and read-only.
            LoadInitial();
        }

        /// <summary>
        /// The transient constructor skips LoadInitial entirely and starts writable with no backing
        /// store.
        /// </summary>
        private PendingFileReviewStore(int maximumRecords)
        {
            if (maximumRecords <= 0 || maximumRecords > ProductionMaximumRecords)
                throw new ArgumentOutOfRangeException("maximumRecords");
            _maximumRecords = maximumRecords;
            _stateWritable = true;
        }

        /// <summary>
        /// Mutations on this instance are validated exactly as usual, but they live only in memory.
        /// </summary>
        internal static PendingFileReviewStore CreateTransientForProcessQueueTests()
        {
            return new PendingFileReviewStore(ProductionMaximumRecords);
        }

        internal string StoragePath
        {
            get { return _store == null ? null : _store.StatePath; }
        }

        internal int Capacity
        {
            get { return _maximumRecords; }
        }

        internal string LastError
        {
            get
            {
                lock (_sync)
                {
                    return _lastError;
                }
            }
        }

        internal IReadOnlyList<PendingReviewItem> GetVisibleRecords()
        {
            lock (_sync)
            {
                // Callers get copies, so editing a returned item cannot change the stored list
                // without going through a Try method.
                return _records.Select(Clone).ToList();
            }
        }

        /// <summary>
        /// There are three outcomes. It returns false with failure set for invalid input, exhausted
        /// capacity or a failed write. It returns true with created set for a new identity. It
        /// returns true with created false for an existing identity, where changed tells whether a
        /// merge was written.
        /// </summary>
        internal bool TryAdd(
            ThreatInfo threat,
            bool autoQuarantined,
            out PendingReviewItem committed,
            out bool created,
            out bool changed,
            out string failure)
        {
            committed = null;
            created = false;
            changed = false;
            failure = null;
            PendingReviewItem requested;
            try
            {
                // CreateRecord and ValidateRecord depend only on the input, so they run outside
                // the lock. Any exception they raise, such as a null threat, an empty path or a
                // hash that is not 64 hex characters, becomes the failure string. LastError is not
                // changed in that case.
                requested = CreateRecord(threat, autoQuarantined);
                ValidateRecord(requested);
            }
            catch (Exception ex)
            {
                failure = "Pending file review is invalid: " + ex.GetBaseException().Message;
                return false;
            }

            lock (_sync)
            {
                // Identity is the hash plus the normalized path, not the id. When a duplicate
                // exists, the new id from CreateRecord is discarded and the stored record keeps
                // its own id.
                var duplicate = _records.FirstOrDefault(record => SameIdentity(record, requested));
                if (duplicate != null)
                {
                    var merged = Clone(duplicate);
                    // Either condition alone replaces all five detection fields. For example, a
                    // stored record with confidence 0.90 receiving the same verdict at 0.95 takes
                    // the new name, detector and reason. A more confident report with a lower
                    // verdict value also overwrites the verdict.
                    if ((int)requested.Verdict > (int)merged.Verdict
                        || requested.Confidence > merged.Confidence)
                    {
                        merged.ThreatName = requested.ThreatName;
                        merged.Detector = requested.Detector;
                        merged.Reason = requested.Reason;
                        merged.Verdict = requested.Verdict;
                        merged.Confidence = requested.Confidence;
                        changed = true;
                    }
                    // Quarantine can only be switched on here, never off. The new window is taken
                    // from the request's timestamps, and any earlier expiry mark is cleared.
                    if (autoQuarantined && !merged.AutoQuarantined)
                    {
                        merged.AutoQuarantined = true;
                        merged.AutoQuarantinedAtUtc = requested.AutoQuarantinedAtUtc;
                        merged.RestoreUntilUtc = requested.RestoreUntilUtc;
                        merged.ExpiredQuarantineAtUtc = null;
                        changed = true;
                    }
                    // An unchanged duplicate writes nothing. It still returns true with the stored
                    // record.
                    if (changed)
                    {
                        var updated = _records.Select(Clone).ToList();
                        // The index is looked up in the cloned list by the duplicate's id, so the
                        // merged copy replaces the same entry that was matched.
                        int index = updated.FindIndex(record => record.Id == duplicate.Id);
                        updated[index] = Clone(merged);
                        if (!TryPersist(updated, out failure))
                            return false;
                        ReplaceRecords(updated);
                    }
                    committed = Clone(merged);
                    // This clears LastError even when nothing was written.
                    _lastError = string.Empty;
                    return true;
                }

                // Capacity is checked only for new identities, so merges into existing items still
                // succeed when the store is full.
                if (_records.Count >= _maximumRecords)
                {
                    failure = "Pending file review capacity is exhausted; resolve an existing item before adding another";
                    SetError(failure);
                    return false;
                }

                // The new record is appended to a cloned list, and _records changes only if
                // persisting that list succeeds.
                var candidate = _records.Select(Clone).ToList();
                candidate.Add(Clone(requested));
                if (!TryPersist(candidate, out failure))
                    return false;
                ReplaceRecords(candidate);
                committed = Clone(requested);
                created = true;
                changed = true;
                _lastError = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// A blank id or an unknown id fails without touching LastError. The removal becomes
        /// visible only after the shortened list is written.
        /// </summary>
        internal bool TryRemove(string id, out string failure)
        {
            failure = null;
            if (string.IsNullOrWhiteSpace(id))
            {
                failure = "Pending file review id is required";
                return false;
            }
            lock (_sync)
            {
                // Ids are matched exactly with ordinal comparison, so an id differing only in
                // letter case is treated as absent.
                int index = _records.FindIndex(record => string.Equals(record.Id, id, StringComparison.Ordinal));
                if (index < 0)
                {
                    failure = "Pending file review no longer exists";
                    return false;
                }
                var updated = _records.Select(Clone).ToList();
                updated.RemoveAt(index);
                if (!TryPersist(updated, out failure))
                    return false;
                ReplaceRecords(updated);
                _lastError = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// This records when an auto-quarantine restore window was found expired. It is repeatable:
        /// if an expiry is already recorded, it returns true with the existing timestamp and
        /// ignores expiredAtUtc.
        /// </summary>
        internal bool TryMarkExpired(
            string id,
            DateTime expiredAtUtc,
            out PendingReviewItem committed,
            out string failure)
        {
            committed = null;
            failure = null;
            lock (_sync)
            {
                int index = _records.FindIndex(record => string.Equals(record.Id, id, StringComparison.Ordinal));
                if (index < 0)
                {
                    failure = "Pending file review no longer exists";
                    return false;
                }
                var current = Clone(_records[index]);
                // Only auto-quarantined records carry a restore window. ValidateRecord requires
                // both RestoreUntilUtc and AutoQuarantinedAtUtc when AutoQuarantined is set.
                if (!current.AutoQuarantined || !current.RestoreUntilUtc.HasValue)
                {
                    failure = "Pending file review has no quarantine restore window";
                    return false;
                }
                if (current.ExpiredQuarantineAtUtc.HasValue)
                {
                    committed = current;
                    return true;
                }
                // A value whose Kind is Unspecified is treated as local time by ToUniversalTime.
                current.ExpiredQuarantineAtUtc = expiredAtUtc.ToUniversalTime();
                var updated = _records.Select(Clone).ToList();
                updated[index] = Clone(current);
                if (!TryPersist(updated, out failure))
                    return false;
                ReplaceRecords(updated);
                committed = Clone(current);
                return true;
            }
        }

        /// <summary>
        /// An Absent status gives an empty, writable list. A Loaded status is parsed. Any other
        /// status, or a parse or validation failure, leaves the list empty and writable set to
        /// false.
        /// </summary>
        private void LoadInitial()
        {
            if (_store == null)
            {
                _stateWritable = true;
                return;
            }
            // The flag is set to false before reading, so it becomes true only on a path that
            // finishes successfully.
            _stateWritable = false;
            ProtectedStateReadResult snapshot = _store.Read();
            byte[] plaintext = snapshot.Plaintext;
            try
            {
                if (snapshot.Status == ProtectedStateReadStatus.Absent)
                {
                    _records.Clear();
                    _lastError = string.Empty;
                    _stateWritable = true;
                    return;
                }
                if (snapshot.Status != ProtectedStateReadStatus.Loaded)
                {
                    throw new InvalidDataException(
                        snapshot.Error ?? "Protected pending-file-review state is unavailable");
                }
                // DTDs are prohibited, no resolver is set, and document size is capped at the
                // plaintext budget when reading the decrypted XML.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaximumPlaintextBytes
                };
                List<PendingReviewItem> loaded;
                using (var stream = new MemoryStream(plaintext, false))
                using (var reader = XmlReader.Create(stream, settings))
                    loaded = Parse(XDocument.Load(reader, LoadOptions.None), _maximumRecords);
                ReplaceRecords(loaded);
                _lastError = string.Empty;
                _stateWritable = true;
            }
            catch (Exception ex)
            {
                // The list is cleared so that nothing from a partly parsed document stays visible.
                _records.Clear();
                _stateWritable = false;
                SetError("Pending file review store read failed: " + ex.GetBaseException().Message);
            }
            finally
            {
                // The decrypted bytes are handed to Clear on every path, whether or not loading
                // succeeded.
                ProtectedDecisionStateStore.Clear(plaintext);
            }
        }

        /// <summary>
        /// The whole candidate list is checked before anything is written: the writable flag, the
        /// count limit and each record. For the transient instance it returns true after validation
        /// alone.
        /// </summary>
        private bool TryPersist(List<PendingReviewItem> records, out string failure)
        {
            failure = null;
            byte[] plaintext = null;
            try
            {
                if (!_stateWritable)
                    throw new InvalidOperationException(
                        "Protected pending-file-review state is unavailable; trusted state was preserved");
                if (records == null || records.Count > _maximumRecords)
                    throw new InvalidDataException("Pending file review record count exceeds its budget");
                foreach (var record in records) ValidateRecord(record);
                if (_store == null)
                    return true;
                // Checkpoints fire in a fixed order: before-protect, before-write, before-commit.
                // A throwing checkpoint stops the commit at that point.
                RunCheckpoint("persist.before-protect");
                // Serialization uses no formatting, so the size check measures the compact UTF-8
                // form.
                plaintext = Encoding.UTF8.GetBytes(Serialize(records).ToString(SaveOptions.DisableFormatting));
                if (plaintext.Length == 0 || plaintext.Length > MaximumPlaintextBytes)
                    throw new InvalidDataException("Pending file review plaintext exceeds its size budget");
                RunCheckpoint("persist.before-write");
                RunCheckpoint("persist.before-commit");
                // Callers swap in the candidate list only after Write returns. If Write throws,
                // the failure is reported and the in-memory list keeps its previous contents.
                _store.Write(plaintext);
                _lastError = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                failure = "Durable pending file review commit failed: " + ex.GetBaseException().Message;
                SetError(failure);
                return false;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(plaintext);
            }
        }

        /// <summary>
        /// The path is made absolute, and the hash is trimmed and converted to upper case. The
        /// texts are cut to 8192 characters, with the fallbacks "Unknown", "unknown" and empty. One
        /// timestamp, now, is used for both first-seen and quarantine time, and RestoreUntilUtc is
        /// now plus PendingReviewQueue.AutoQuarantineRestoreWindow.
        /// </summary>
        private static PendingReviewItem CreateRecord(ThreatInfo threat, bool autoQuarantined)
        {
            if (threat == null) throw new ArgumentNullException("threat");
            DateTime now = DateTime.UtcNow;
            return new PendingReviewItem
            {
                Id = Guid.NewGuid().ToString("N"),
                ReviewKind = PendingReviewKind.FileVerdict,
                FilePath = Path.GetFullPath(threat.FilePath ?? string.Empty),
                Hash = (threat.Hash ?? string.Empty).Trim().ToUpperInvariant(),
                ThreatName = BoundText(threat.ThreatName, MaximumTextCharacters, "Unknown"),
                Detector = BoundText(threat.Detector, MaximumTextCharacters, "unknown"),
                Reason = BoundText(threat.Description, MaximumTextCharacters, string.Empty),
                Confidence = threat.Confidence,
                Verdict = threat.Verdict,
                FirstSeenUtc = now,
                AutoQuarantined = autoQuarantined,
                AutoQuarantinedAtUtc = autoQuarantined ? (DateTime?)now : null,
                RestoreUntilUtc = autoQuarantined
                    ? (DateTime?)now.Add(PendingReviewQueue.AutoQuarantineRestoreWindow)
                    : null
            };
        }

        /// <summary>
        /// Confidence uses the "R" round-trip format and the invariant culture, and the verdict is
        /// written as its integer value. Dates are written in the "O" format in UTC, and absent
        /// dates become empty elements. Parse reads back exactly this layout.
        /// </summary>
        private static XDocument Serialize(IEnumerable<PendingReviewItem> records)
        {
            return new XDocument(new XElement("PendingFileReviews",
                new XAttribute("version", "1"),
                records.Select(record => new XElement("Record",
                    new XAttribute("id", record.Id),
                    new XElement("FilePath", record.FilePath),
                    new XElement("Hash", record.Hash),
                    new XElement("ThreatName", record.ThreatName),
                    new XElement("Detector", record.Detector),
                    new XElement("Reason", record.Reason),
                    new XElement("Confidence", record.Confidence.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement("Verdict", (int)record.Verdict),
                    new XElement("FirstSeenUtc", record.FirstSeenUtc.ToUniversalTime().ToString("O")),
                    new XElement("AutoQuarantined", record.AutoQuarantined),
                    new XElement("AutoQuarantinedAtUtc", DateValue(record.AutoQuarantinedAtUtc)),
                    new XElement("RestoreUntilUtc", DateValue(record.RestoreUntilUtc)),
                    new XElement("ExpiredQuarantineAtUtc", DateValue(record.ExpiredQuarantineAtUtc))))));
        }

        /// <summary>
        /// Loading is all or nothing. A wrong root or version, too many records, a missing element,
        /// a duplicate id, an undefined verdict, a failed validation or a repeated hash-and-path
        /// identity rejects the whole document.
        /// </summary>
        private static List<PendingReviewItem> Parse(XDocument document, int maximumRecords)
        {
            XElement root = document.Root;
            if (root == null || root.Name != "PendingFileReviews" || (string)root.Attribute("version") != "1")
                throw new InvalidDataException("Pending file review document version is invalid");
            var elements = root.Elements("Record").ToList();
            if (elements.Count > maximumRecords)
                throw new InvalidDataException("Pending file review store contains too many records");
            var records = new List<PendingReviewItem>(elements.Count);
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (XElement element in elements)
            {
                string id = (string)element.Attribute("id");
                int verdict = ParseInt(element, "Verdict");
                // The verdict is checked as an integer before the cast, because casting an
                // undefined number to the enum would not fail.
                if (string.IsNullOrWhiteSpace(id) || !identifiers.Add(id)
                    || !Enum.IsDefined(typeof(ThreatVerdict), verdict))
                    throw new InvalidDataException("Pending file review identity or verdict is invalid");
                var record = new PendingReviewItem
                {
                    Id = id,
                    ReviewKind = PendingReviewKind.FileVerdict,
                    FilePath = Value(element, "FilePath"),
                    Hash = Value(element, "Hash"),
                    ThreatName = Value(element, "ThreatName"),
                    Detector = Value(element, "Detector"),
                    Reason = Value(element, "Reason"),
                    Confidence = ParseDouble(element, "Confidence"),
                    Verdict = (ThreatVerdict)verdict,
                    FirstSeenUtc = ParseDate(element, "FirstSeenUtc", true).Value,
                    AutoQuarantined = ParseBool(element, "AutoQuarantined"),
                    AutoQuarantinedAtUtc = ParseDate(element, "AutoQuarantinedAtUtc", false),
                    RestoreUntilUtc = ParseDate(element, "RestoreUntilUtc", false),
                    ExpiredQuarantineAtUtc = ParseDate(element, "ExpiredQuarantineAtUtc", false)
                };
                ValidateRecord(record);
                // Identity duplicates are checked against records already accepted, which matches
                // the rule TryAdd uses to merge.
                if (records.Any(existing => SameIdentity(existing, record)))
                    throw new InvalidDataException("Pending file review store contains duplicate file identities");
                records.Add(record);
            }
            return records;
        }

        /// <summary>
        /// The rules are as follows. The id must be a GUID in 32-digit "N" format. The path must be
        /// rooted, non-blank and at most 32767 characters. The hash must be 64 hex characters.
        /// Confidence must be finite and within 0 to 1. First-seen must not be the default
        /// DateTime, and each text must be at most 8192 characters.
        /// </summary>
        private static void ValidateRecord(PendingReviewItem record)
        {
            if (record == null || record.ReviewKind != PendingReviewKind.FileVerdict)
                throw new InvalidDataException("Pending file review record is invalid");
            Guid ignored;
            if (!Guid.TryParseExact(record.Id, "N", out ignored))
                throw new InvalidDataException("Pending file review id is invalid");
            if (string.IsNullOrWhiteSpace(record.FilePath)
                || !Path.IsPathRooted(record.FilePath)
                || record.FilePath.Length > MaximumPathCharacters)
                throw new InvalidDataException("Pending file review path is invalid");
            if (!IsSha256(record.Hash))
                throw new InvalidDataException("Pending file review hash is invalid");
            if (!Enum.IsDefined(typeof(ThreatVerdict), record.Verdict))
                throw new InvalidDataException("Pending file review verdict is invalid");
            // NaN fails both range comparisons, so without the explicit IsNaN check it would pass.
            if (record.Confidence < 0.0 || record.Confidence > 1.0
                || double.IsNaN(record.Confidence) || double.IsInfinity(record.Confidence))
                throw new InvalidDataException("Pending file review confidence is invalid");
            if (record.FirstSeenUtc == default(DateTime))
                throw new InvalidDataException("Pending file review first-seen time is invalid");
            ValidateText(record.ThreatName, "threat name");
            ValidateText(record.Detector, "detector");
            ValidateText(record.Reason, "reason");
            // A quarantined record needs both timestamps, with the restore deadline strictly after
            // the quarantine time; an expiry mark is optional. A record that is not quarantined
            // may carry none of the three timestamps.
            if (record.AutoQuarantined)
            {
                if (!record.AutoQuarantinedAtUtc.HasValue
                    || !record.RestoreUntilUtc.HasValue
                    || record.RestoreUntilUtc.Value <= record.AutoQuarantinedAtUtc.Value)
                    throw new InvalidDataException("Pending file review restore window is invalid");
            }
            else if (record.AutoQuarantinedAtUtc.HasValue
                || record.RestoreUntilUtc.HasValue
                || record.ExpiredQuarantineAtUtc.HasValue)
            {
                throw new InvalidDataException("Uncontained pending file review has quarantine timestamps");
            }
        }

        /// <summary>
        /// Hashes and normalized paths are both compared ignoring case. For example, the same file
        /// reported once with a lower-case hash and once with an upper-case hash counts as one
        /// identity.
        /// </summary>
        private static bool SameIdentity(PendingReviewItem left, PendingReviewItem right)
        {
            return left != null && right != null
                && string.Equals(left.Hash, right.Hash, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    NormalizePath(left.FilePath),
                    NormalizePath(right.FilePath),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A trailing separator is trimmed, so a path written with and without a final slash
        /// normalizes to the same string.
        /// </summary>
        private static string NormalizePath(string path)
        {
            return Path.GetFullPath(path ?? string.Empty)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static PendingReviewItem Clone(PendingReviewItem source)
        {
            // ReviewKind is always set to FileVerdict rather than copied, so every clone passes
            // that validation rule.
            return new PendingReviewItem
            {
                Id = source.Id,
                ReviewKind = PendingReviewKind.FileVerdict,
                FilePath = source.FilePath,
                Hash = source.Hash,
                ThreatName = source.ThreatName,
                Detector = source.Detector,
                Reason = source.Reason,
                Confidence = source.Confidence,
                Verdict = source.Verdict,
                FirstSeenUtc = source.FirstSeenUtc,
                AutoQuarantined = source.AutoQuarantined,
                AutoQuarantinedAtUtc = source.AutoQuarantinedAtUtc,
                RestoreUntilUtc = source.RestoreUntilUtc,
                ExpiredQuarantineAtUtc = source.ExpiredQuarantineAtUtc
            };
        }

        private void ReplaceRecords(IEnumerable<PendingReviewItem> records)
        {
            _records.Clear();
            // The incoming items are cloned again, so the candidate list used for persisting never
            // shares objects with _records.
            _records.AddRange(records.Select(Clone));
        }

        private void RunCheckpoint(string name)
        {
            if (_checkpoint != null) _checkpoint(name);
        }

        /// <summary>
        /// Logging happens outside the lock, and any exception from the logger is swallowed so the
        /// caller still receives its own result.
        /// </summary>
        private void SetError(string value)
        {
            lock (_sync)
            {
                _lastError = value ?? string.Empty;
            }
            try { Logging.EventLogger.Instance.Error("PendingReview", _lastError); }
            catch { /* Logging must not hide durability results. */ }
        }

        private static bool IsSha256(string value)
        {
            // A SHA-256 digest is 32 bytes, which is 64 hex characters. Both letter cases are
            // accepted, so a hash loaded from the store is valid whether or not it was written in
            // upper case.
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64) return false;
            foreach (char c in value)
            {
                bool hex = c >= '0' && c <= '9'
                    || c >= 'a' && c <= 'f'
                    || c >= 'A' && c <= 'F';
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// A null value uses the fallback, and a longer value is cut by character count. For
        /// example, 9000 characters become the first 8192.
        /// </summary>
        private static string BoundText(string value, int maximumCharacters, string fallback)
        {
            string source = value ?? fallback ?? string.Empty;
            return source.Length <= maximumCharacters
                ? source
                : source.Substring(0, maximumCharacters);
        }

        private static void ValidateText(string value, string name)
        {
            // A null value passes; only the length is limited.
            if (value != null && value.Length > MaximumTextCharacters)
                throw new InvalidDataException("Pending file review " + name + " exceeds its size budget");
        }

        private static string DateValue(DateTime? value)
        {
            // An empty string marks an absent date, and ParseDate reads it back as null for
            // optional fields.
            return value.HasValue ? value.Value.ToUniversalTime().ToString("O") : string.Empty;
        }

        private static string Value(XElement parent, string name)
        {
            // A missing element is an error, while an empty element returns an empty string.
            XElement element = parent.Element(name);
            if (element == null)
                throw new InvalidDataException("Pending file review is missing " + name);
            return element.Value;
        }

        private static int ParseInt(XElement parent, string name)
        {
            int value;
            if (!int.TryParse(
                Value(parent, name),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value))
                throw new InvalidDataException("Pending file review has invalid " + name);
            return value;
        }

        private static bool ParseBool(XElement parent, string name)
        {
            bool value;
            // Serialization writes "true" or "false", and bool.TryParse accepts them regardless of
            // letter case.
            if (!bool.TryParse(Value(parent, name), out value))
                throw new InvalidDataException("Pending file review has invalid " + name);
            return value;
        }

        private static double ParseDouble(XElement parent, string name)
        {
            double value;
            if (!double.TryParse(
                    Value(parent, name),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value)
                || double.IsNaN(value)
                || double.IsInfinity(value))
                throw new InvalidDataException("Pending file review has invalid " + name);
            return value;
        }

        private static DateTime? ParseDate(XElement parent, string name, bool required)
        {
            string raw = Value(parent, name);
            // For the required first-seen date, a blank value reaches TryParse, fails and throws.
            if (string.IsNullOrWhiteSpace(raw) && !required) return null;
            DateTime value;
            // RoundtripKind keeps the UTC kind written by the "O" format, so the ToUniversalTime
            // call below does not shift values that were stored in UTC.
            if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out value))
                throw new InvalidDataException("Pending file review has invalid " + name);
            return value.ToUniversalTime();
        }
    }
}
