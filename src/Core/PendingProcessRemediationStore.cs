/*
 * Keeps a lock-guarded in-memory list of suspended-process records and mirrors every change into a
 * protected state file through ProtectedDecisionStateStore, serialized as XML. Each mutating
 * method clones the current list, edits the copy and writes it with TryPersist. Only after that
 * write succeeds does the copy replace _records, so a failed write leaves memory matching the last
 * stored state. Construction loads and validates the file once. Any load failure leaves the store
 * non-writable, so every later persist fails instead of replacing that file. Records in Resumed,
 * Terminated or Dismissed state are hidden from readers and are the only ones trimmed when the
 * record cap is exceeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Quarivio.Core
{
    /// <summary>
    /// Durable protected state for suspended process items that await a
    /// resume, terminate or dismiss decision.
    /// </summary>
    internal sealed class PendingProcessRemediationStore
    {
        /// <summary>
        /// Both size caps go to the store factory: 4 MiB (4,194,304 bytes) for the stored file and
        /// 3 MiB (3,145,728 bytes) for the XML plaintext that TryPersist produces and LoadInitial
        /// reads.
        /// </summary>
        private const int MaximumStoreBytes = 4 * 1024 * 1024;
        private const int MaximumPlaintextBytes = 3 * 1024 * 1024;
        /// <summary>
        /// Enforced in three places: by Parse when loading, by TryPersist before writing, and by
        /// TrimTerminalRecords when TryAdd grows the list.
        /// </summary>
        private const int MaximumRecords = 2048;
        private const int MaximumTextCharacters = 8 * 1024;
        private const int MaximumPathCharacters = 32767;

        private readonly ProtectedDecisionStateStore _store;
        /// <summary>
        /// Optional callback invoked with named points inside TryPersist; the production
        /// constructor passes null.
        /// </summary>
        private readonly Action<string> _checkpoint;
        private readonly object _sync = new object();
        /// <summary>
        /// Guarded by _sync and replaced wholesale only after a successful TryPersist, so it always
        /// equals the last written content.
        /// </summary>
        private readonly List<SuspendedProcessRecord> _records = new List<SuspendedProcessRecord>();
        /// <summary>
        /// False until LoadInitial sees either an absent file or a fully valid one; while false
        /// TryPersist throws, so a file that could not be read is never overwritten.
        /// </summary>
        private bool _stateWritable;
        private string _lastError = string.Empty;

        internal PendingProcessRemediationStore()
            : this(ProtectedDecisionStateStore.CreateProduction("pending-process-remediation.state", "DPR2", MaximumPlaintextBytes, MaximumStoreBytes), null)
        {
        }

        internal PendingProcessRemediationStore(string testRoot, Action<string> checkpoint = null)
            : this(ProtectedDecisionStateStore.CreateTest(testRoot, "pending-process-remediation.state", "DPR2", MaximumPlaintextBytes, MaximumStoreBytes), checkpoint)
        {
        }

        /// <summary>
        /// Exceptions from _store.Read happen outside LoadInitial's own try block and land in the
        /// catch here, so construction still completes with the store non-writable and the error
        /// recorded.
        /// </summary>
        private PendingProcessRemediationStore(ProtectedDecisionStateStore store, Action<string> checkpoint)
        {
            _store = store ?? throw new ArgumentNullException("store");
            _checkpoint = checkpoint;
            try { LoadInitial(); }
            catch (Exception ex)
            {
                _stateWritable = false;
                SetError("Pending-remediation store initialization failed: " + ex.GetBaseException().Message);
            }
        }

        internal string StoragePath { get { return _store.StatePath; } }
        internal string LastError { get { lock (_sync) return _lastError; } }
        /// <summary>
        /// Returns clones of every record that is not Resumed, Terminated or Dismissed, so callers
        /// cannot change the stored records through the result.
        /// </summary>
        internal IReadOnlyList<SuspendedProcessRecord> GetVisibleRecords()
        {
            lock (_sync)
                return _records
                    .Where(record => record.State != SuspendedProcessRecordState.Resumed
                        && record.State != SuspendedProcessRecordState.Terminated
                        && record.State != SuspendedProcessRecordState.Dismissed)
                    .Select(Clone).ToList();
        }

        /// <summary>
        /// Adds a Suspended record, or returns the live record already held for the same process.
        /// Note that requested itself is modified (Id, State, FirstSeenUtc) before persistence,
        /// even when the call then fails.
        /// </summary>
        internal bool TryAdd(SuspendedProcessRecord requested, out SuspendedProcessRecord committed, out string failure)
        {
            committed = null;
            failure = null;
            // This screen matches the identity check Parse applies on load; ValidateRecord later
            // also requires a rooted image path and a 32-hex-digit id.
            if (requested == null || requested.ProcessId <= 4 || requested.ProcessCreationFileTimeUtc <= 0 || string.IsNullOrWhiteSpace(requested.ProcessImagePath))
            {
                failure = "Suspended-process identity is incomplete";
                return false;
            }
            lock (_sync)
            {
                // A process is identified by id plus creation time, so a reused process id with a
                // different creation time counts as a new process. Matches in Resumed, Terminated
                // or Dismissed state are ignored, so a process can be added again after it has
                // been handled.
                var existing = _records.FirstOrDefault(record => record.ProcessId == requested.ProcessId
                    && record.ProcessCreationFileTimeUtc == requested.ProcessCreationFileTimeUtc
                    && record.State != SuspendedProcessRecordState.Resumed
                    && record.State != SuspendedProcessRecordState.Terminated
                    && record.State != SuspendedProcessRecordState.Dismissed);
                // Adding an already-pending process succeeds without a write and hands back a copy
                // of the existing record.
                if (existing != null) { committed = Clone(existing); return true; }
                // A blank id becomes a fresh GUID in "N" format; a caller-supplied id must also be
                // in that format, or ValidateRecord rejects it inside TryPersist.
                requested.Id = string.IsNullOrWhiteSpace(requested.Id) ? Guid.NewGuid().ToString("N") : requested.Id;
                if (_records.Any(record => record.Id == requested.Id)) { failure = "Pending process item id is already in use"; return false; }
                requested.State = SuspendedProcessRecordState.Suspended;
                // A default time becomes now. Other values are converted with ToUniversalTime,
                // which shifts Local and Unspecified kinds and leaves Utc as is.
                requested.FirstSeenUtc = requested.FirstSeenUtc == default(DateTime) ? DateTime.UtcNow : requested.FirstSeenUtc.ToUniversalTime();
                var candidate = _records.Select(Clone).ToList(); candidate.Add(Clone(requested));
                // Example: 2048 stored records plus the new one make 2049, so the single oldest
                // finished record is dropped. If no finished record exists, the throw turns into a
                // failure message.
                try { TrimTerminalRecords(candidate); }
                catch (InvalidOperationException ex) { failure = ex.Message; return false; }
                if (!TryPersist(candidate, out failure)) return false;
                // The in-memory list is swapped only after the write succeeded; _lastError is
                // cleared here as well as in TryPersist.
                _records.Clear(); _records.AddRange(candidate); committed = Clone(requested); _lastError = string.Empty; return true;
            }
        }

        /// <summary>
        /// Marks a record ResumePending or TerminatePending and writes that state before returning,
        /// so it is stored before any process action the caller takes next. The pending states are
        /// accepted as starting states, so a pending action can be repeated or switched between
        /// resume and terminate.
        /// </summary>
        internal bool TryBeginAction(string id, bool terminate, string actor, string reason, out SuspendedProcessRecord record, out string failure)
        {
            record = null; failure = null;
            lock (_sync)
            {
                int index = _records.FindIndex(candidate => candidate.Id == id);
                if (index < 0) { failure = "Pending process item no longer exists"; return false; }
                var existing = _records[index];
                if (existing.State != SuspendedProcessRecordState.Suspended
                    && existing.State != SuspendedProcessRecordState.ActionFailed
                    && existing.State != SuspendedProcessRecordState.ResumePending
                    && existing.State != SuspendedProcessRecordState.TerminatePending)
                { failure = "Process item is not actionable in state " + existing.State.ToString(); record = Clone(existing); return false; }
                var updated = Clone(existing);
                updated.State = terminate ? SuspendedProcessRecordState.TerminatePending : SuspendedProcessRecordState.ResumePending;
                updated.LastActor = actor ?? string.Empty; updated.LastReason = reason ?? string.Empty;
                updated.LastError = string.Empty; updated.LastActionUtc = DateTime.UtcNow;
                var candidate = _records.Select(Clone).ToList(); candidate[index] = updated;
                if (!TryPersist(candidate, out failure)) return false;
                _records.Clear(); _records.AddRange(candidate); record = Clone(updated); return true;
            }
        }

        /// <summary>
        /// Records the outcome state and error given by the caller on any existing record. Actor
        /// and reason from TryBeginAction are kept. The state value is only checked for being a
        /// defined enum member, by ValidateRecord during persistence.
        /// </summary>
        internal bool TryCompleteAction(string id, SuspendedProcessRecordState state, string error, out SuspendedProcessRecord record, out string failure)
        {
            record = null; failure = null;
            lock (_sync)
            {
                int index = _records.FindIndex(candidate => candidate.Id == id);
                if (index < 0) { failure = "Pending process item no longer exists"; return false; }
                var updated = Clone(_records[index]); updated.State = state; updated.LastError = error ?? string.Empty; updated.LastActionUtc = DateTime.UtcNow;
                var candidate = _records.Select(Clone).ToList(); candidate[index] = updated;
                if (!TryPersist(candidate, out failure)) return false;
                _records.Clear(); _records.AddRange(candidate); record = Clone(updated); return true;
            }
        }

        /// <summary>
        /// Moves a StaleIdentity record to Dismissed without any process action; every other state
        /// is refused.
        /// </summary>
        internal bool TryDismissStale(string id, string actor, string reason, out string failure)
        {
            failure = null;
            lock (_sync)
            {
                int index = _records.FindIndex(candidate => candidate.Id == id);
                if (index < 0) { failure = "Pending process item no longer exists"; return false; }
                if (_records[index].State != SuspendedProcessRecordState.StaleIdentity) { failure = "Only a stale-identity item can be dismissed without a process action"; return false; }
                var updated = Clone(_records[index]); updated.State = SuspendedProcessRecordState.Dismissed;
                updated.LastActor = actor ?? string.Empty; updated.LastReason = reason ?? string.Empty; updated.LastActionUtc = DateTime.UtcNow;
                var candidate = _records.Select(Clone).ToList(); candidate[index] = updated;
                if (!TryPersist(candidate, out failure)) return false;
                _records.Clear(); _records.AddRange(candidate); return true;
            }
        }

        /// <summary>
        /// An absent file gives an empty, writable store. Any status other than Loaded, and any
        /// parse or validation error, gives an empty, non-writable store with the error recorded.
        /// </summary>
        private void LoadInitial()
        {
            _stateWritable = false;
            var read = _store.Read();
            var plaintext = read.Plaintext;
            try
            {
                if (read.Status == ProtectedStateReadStatus.Absent)
                {
                    _records.Clear();
                    _lastError = string.Empty;
                    _stateWritable = true;
                    return;
                }
                if (read.Status != ProtectedStateReadStatus.Loaded)
                    throw new InvalidDataException(read.Error ?? "Protected pending-remediation state is unavailable");
                List<SuspendedProcessRecord> loaded;
                // DTDs are prohibited, no resolver is used for external resources, and the
                // character cap equals the plaintext byte cap.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaximumPlaintextBytes
                };
                using (var stream = new MemoryStream(plaintext, false))
                using (var xml = XmlReader.Create(stream, settings))
                {
                    var document = XDocument.Load(xml, LoadOptions.None);
                    // Parse throws on the first bad record, so the file loads completely or not at
                    // all.
                    loaded = Parse(document);
                }
                _records.Clear();
                _records.AddRange(loaded);
                _lastError = string.Empty;
                _stateWritable = true;
            }
            catch (Exception ex)
            {
                _records.Clear();
                _stateWritable = false;
                SetError("Pending-remediation store read failed: " + ex.GetBaseException().Message);
            }
            finally
            {
                // Runs on every path out of the try, including the Absent return and failures, so
                // the decrypted buffer is always handed to Clear.
                ProtectedDecisionStateStore.Clear(plaintext);
            }
        }

        /// <summary>
        /// Callers already hold _sync. Steps run in order: writability, record count, per-record
        /// validation, serialization, size check, write. Any exception, including one thrown by the
        /// checkpoint callback, becomes a false return with a message, which lets tests fail a
        /// commit at a named point.
        /// </summary>
        private bool TryPersist(List<SuspendedProcessRecord> records, out string failure)
        {
            failure = null;
            byte[] plaintext = null;
            try
            {
                if (!_stateWritable)
                    throw new InvalidOperationException("Protected pending-remediation state is unavailable; trusted state was preserved");
                if (records == null || records.Count > MaximumRecords)
                    throw new InvalidDataException("Pending-remediation record count exceeds its budget");
                foreach (var record in records) ValidateRecord(record);
                RunCheckpoint("persist.before-protect");
                plaintext = Encoding.UTF8.GetBytes(Serialize(records).ToString(SaveOptions.DisableFormatting));
                // A well-formed document is never empty, so in practice this check enforces the 3
                // MiB plaintext cap.
                if (plaintext.Length == 0 || plaintext.Length > MaximumPlaintextBytes)
                    throw new InvalidDataException("Pending-remediation plaintext exceeds its size budget");
                RunCheckpoint("persist.before-write");
                RunCheckpoint("persist.before-commit");
                _store.Write(plaintext);
                _lastError = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                failure = "Durable pending-remediation commit failed: " + ex.GetBaseException().Message;
                SetError(failure);
                return false;
            }
            finally { ProtectedDecisionStateStore.Clear(plaintext); }
        }

        /// <summary>
        /// Confidence uses the round-trip "R" format with invariant culture and dates use ISO 8601
        /// "O", so Parse reads them back unchanged. A null LastActionUtc becomes an empty element,
        /// which ParseDate with required false turns back into null.
        /// </summary>
        private static XDocument Serialize(IEnumerable<SuspendedProcessRecord> records)
        {
            return new XDocument(new XElement("PendingProcessRemediations", new XAttribute("version", "1"),
                records.Select(record => new XElement("Record",
                    new XAttribute("id", record.Id ?? string.Empty), new XAttribute("state", record.State.ToString()),
                    new XElement("FilePath", record.FilePath ?? string.Empty), new XElement("Hash", record.Hash ?? string.Empty),
                    new XElement("ThreatName", record.ThreatName ?? string.Empty), new XElement("Detector", record.Detector ?? string.Empty),
                    new XElement("Reason", record.Reason ?? string.Empty), new XElement("Confidence", record.Confidence.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement("Verdict", record.Verdict), new XElement("FirstSeenUtc", record.FirstSeenUtc.ToUniversalTime().ToString("O")),
                    new XElement("ProcessId", record.ProcessId), new XElement("ProcessCreationFileTimeUtc", record.ProcessCreationFileTimeUtc),
                    new XElement("ProcessImagePath", record.ProcessImagePath ?? string.Empty), new XElement("ImageVolumeSerialNumber", record.ImageVolumeSerialNumber),
                    new XElement("ImageFileIndex", record.ImageFileIndex), new XElement("ImageLength", record.ImageLength),
                    new XElement("ImageLastWriteFileTimeUtc", record.ImageLastWriteFileTimeUtc), new XElement("LastError", record.LastError ?? string.Empty),
                    new XElement("LastActor", record.LastActor ?? string.Empty), new XElement("LastReason", record.LastReason ?? string.Empty),
                    new XElement("LastActionUtc", record.LastActionUtc.HasValue ? record.LastActionUtc.Value.ToUniversalTime().ToString("O") : string.Empty)))));
        }

        /// <summary>
        /// The root must be PendingProcessRemediations with version "1". Ids must be non-blank and
        /// unique under ordinal comparison. State is parsed case-insensitively and must be a
        /// defined member, because Enum.TryParse also accepts numeric text such as "99".
        /// </summary>
        private static List<SuspendedProcessRecord> Parse(XDocument document)
        {
            var root = document.Root;
            if (root == null || root.Name != "PendingProcessRemediations" || (string)root.Attribute("version") != "1")
                throw new InvalidDataException("Store document version is invalid");
            var nodes = root.Elements("Record").ToList();
            if (nodes.Count > MaximumRecords) throw new InvalidDataException("Store contains too many records");
            var results = new List<SuspendedProcessRecord>(nodes.Count);
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in nodes)
            {
                string id = (string)node.Attribute("id");
                SuspendedProcessRecordState state;
                if (string.IsNullOrWhiteSpace(id) || !identifiers.Add(id)
                    || !Enum.TryParse((string)node.Attribute("state"), true, out state)
                    || !Enum.IsDefined(typeof(SuspendedProcessRecordState), state))
                    throw new InvalidDataException("Store record identity or state is invalid");
                // Every child element is required; Value throws when one is missing, while an
                // empty element yields an empty string.
                var record = new SuspendedProcessRecord
                {
                    Id = id, State = state,
                    FilePath = Value(node, "FilePath"), Hash = Value(node, "Hash"), ThreatName = Value(node, "ThreatName"),
                    Detector = Value(node, "Detector"), Reason = Value(node, "Reason"), Confidence = ParseDouble(node, "Confidence"),
                    Verdict = ParseInt(node, "Verdict"), FirstSeenUtc = ParseDate(node, "FirstSeenUtc", true).Value,
                    ProcessId = ParseInt(node, "ProcessId"), ProcessCreationFileTimeUtc = ParseLong(node, "ProcessCreationFileTimeUtc"),
                    ProcessImagePath = Value(node, "ProcessImagePath"), ImageVolumeSerialNumber = ParseUInt(node, "ImageVolumeSerialNumber"),
                    ImageFileIndex = ParseULong(node, "ImageFileIndex"), ImageLength = ParseLong(node, "ImageLength"),
                    ImageLastWriteFileTimeUtc = ParseLong(node, "ImageLastWriteFileTimeUtc"), LastError = Value(node, "LastError"),
                    LastActor = Value(node, "LastActor"), LastReason = Value(node, "LastReason"),
                    LastActionUtc = ParseDate(node, "LastActionUtc", false)
                };
                // Same identity screen as TryAdd; ValidateRecord then adds the id format, rooted
                // path, confidence range and text length checks.
                if (record.ProcessId <= 4 || record.ProcessCreationFileTimeUtc <= 0 || string.IsNullOrWhiteSpace(record.ProcessImagePath))
                    throw new InvalidDataException("Store record contains an incomplete process identity");
                ValidateRecord(record); results.Add(record);
            }
            return results;
        }

        private static string Value(XElement parent, string name) { var node = parent.Element(name); if (node == null) throw new InvalidDataException("Store record is missing " + name); return node.Value; }
        private static int ParseInt(XElement parent, string name) { int value; if (!int.TryParse(Value(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException("Store record has invalid " + name); return value; }
        private static long ParseLong(XElement parent, string name) { long value; if (!long.TryParse(Value(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException("Store record has invalid " + name); return value; }
        private static uint ParseUInt(XElement parent, string name) { uint value; if (!uint.TryParse(Value(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException("Store record has invalid " + name); return value; }
        private static ulong ParseULong(XElement parent, string name) { ulong value; if (!ulong.TryParse(Value(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException("Store record has invalid " + name); return value; }
        /// <summary>
        /// NaN and infinity are rejected here; the 0 to 1 range is checked later by ValidateRecord.
        /// </summary>
        private static double ParseDouble(XElement parent, string name) { double value; if (!double.TryParse(Value(parent, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException("Store record has invalid " + name); return value; }
        /// <summary>
        /// With RoundtripKind, a value ending in "Z" parses as Utc and is not shifted by
        /// ToUniversalTime. A blank required date fails TryParse and throws, while a blank optional
        /// date returns null.
        /// </summary>
        private static DateTime? ParseDate(XElement parent, string name, bool required) { string text = Value(parent, name); if (string.IsNullOrWhiteSpace(text) && !required) return null; DateTime value; if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value)) throw new InvalidDataException("Store record has invalid " + name); return value.ToUniversalTime(); }
        /// <summary>
        /// A field-by-field copy. Every field is a string, number, enum or date, so the copy shares
        /// nothing changeable with the source. Used wherever records enter candidate lists or leave
        /// the lock.
        /// </summary>
        private static SuspendedProcessRecord Clone(SuspendedProcessRecord source)
        {
            return new SuspendedProcessRecord
            {
                Id = source.Id, FilePath = source.FilePath, Hash = source.Hash, ThreatName = source.ThreatName,
                Detector = source.Detector, Reason = source.Reason, Confidence = source.Confidence, Verdict = source.Verdict,
                FirstSeenUtc = source.FirstSeenUtc, ProcessId = source.ProcessId, ProcessCreationFileTimeUtc = source.ProcessCreationFileTimeUtc,
                ProcessImagePath = source.ProcessImagePath, ImageVolumeSerialNumber = source.ImageVolumeSerialNumber,
                ImageFileIndex = source.ImageFileIndex, ImageLength = source.ImageLength, ImageLastWriteFileTimeUtc = source.ImageLastWriteFileTimeUtc,
                State = source.State, LastError = source.LastError, LastActor = source.LastActor, LastReason = source.LastReason,
                LastActionUtc = source.LastActionUtc
            };
        }

        /// <summary>
        /// When over the cap, removes just enough Resumed, Terminated or Dismissed records, oldest
        /// by LastActionUtc (or FirstSeenUtc when that is null). Example: with 2050 records, the
        /// two oldest finished ones go. If fewer finished records exist than needed, the remaining
        /// excess throws.
        /// </summary>
        private static void TrimTerminalRecords(List<SuspendedProcessRecord> records)
        {
            if (records.Count <= MaximumRecords) return;
            foreach (var record in records.Where(candidate => candidate.State == SuspendedProcessRecordState.Resumed || candidate.State == SuspendedProcessRecordState.Terminated || candidate.State == SuspendedProcessRecordState.Dismissed).OrderBy(candidate => candidate.LastActionUtc ?? candidate.FirstSeenUtc).Take(records.Count - MaximumRecords).ToList()) records.Remove(record);
            if (records.Count > MaximumRecords) throw new InvalidOperationException("Too many active pending-process records");
        }
        private void RunCheckpoint(string name) { if (_checkpoint != null) _checkpoint(name); }
        /// <summary>
        /// Takes _sync again, which works because Monitor locks are reentrant when a caller already
        /// holds it. Logging exceptions are swallowed, so recording an error cannot throw.
        /// </summary>
        private void SetError(string value) { lock (_sync) _lastError = value ?? string.Empty; try { Core.Logging.EventLogger.Instance.Error("PendingReview", _lastError); } catch {} }
        /// <summary>
        /// Applied to every record on load and before every write. The id must be exactly 32 hex
        /// digits with no hyphens ("N" format). Confidence must lie in 0 to 1, FirstSeenUtc must be
        /// set, and text fields must fit their character caps.
        /// </summary>
        private static void ValidateRecord(SuspendedProcessRecord record)
        {
            if (record == null) throw new InvalidDataException("Pending-remediation record is null");
            Guid id;
            if (!Guid.TryParseExact(record.Id, "N", out id)) throw new InvalidDataException("Pending-remediation record id is invalid");
            if (!Enum.IsDefined(typeof(SuspendedProcessRecordState), record.State)) throw new InvalidDataException("Pending-remediation record state is invalid");
            if (record.ProcessId <= 4 || record.ProcessCreationFileTimeUtc <= 0 || string.IsNullOrWhiteSpace(record.ProcessImagePath) || !Path.IsPathRooted(record.ProcessImagePath))
                throw new InvalidDataException("Pending-remediation process identity is incomplete");
            if (record.Confidence < 0 || record.Confidence > 1 || double.IsNaN(record.Confidence) || double.IsInfinity(record.Confidence)) throw new InvalidDataException("Pending-remediation confidence is invalid");
            if (record.FirstSeenUtc == default(DateTime)) throw new InvalidDataException("Pending-remediation first-seen time is invalid");
            ValidateText(record.FilePath, MaximumPathCharacters, "file path"); ValidateText(record.ProcessImagePath, MaximumPathCharacters, "process image path"); ValidateText(record.Hash, MaximumTextCharacters, "hash"); ValidateText(record.ThreatName, MaximumTextCharacters, "threat name");
            ValidateText(record.Detector, MaximumTextCharacters, "detector"); ValidateText(record.Reason, MaximumTextCharacters, "reason"); ValidateText(record.LastError, MaximumTextCharacters, "last error"); ValidateText(record.LastActor, MaximumTextCharacters, "last actor"); ValidateText(record.LastReason, MaximumTextCharacters, "last reason");
        }
        /// <summary>
        /// Null text passes; only length is limited.
        /// </summary>
        private static void ValidateText(string value, int maximumCharacters, string name) { if (value != null && value.Length > maximumCharacters) throw new InvalidDataException("Pending-remediation " + name + " exceeds its size budget"); }
        private static void Clear(byte[] value) { ProtectedDecisionStateStore.Clear(value); }
    }
}
