/*
 * Keeps an allowlist of exact SHA-256 entries and of file-path entries pinned to a content hash,
 * and persists it through a protected state store as a versioned binary blob. Every change copies
 * the current entries, edits the copy, then serializes and writes it through Commit. Only after
 * the write succeeds is the copy swapped into the in-memory dictionary, so a failed write leaves
 * memory unchanged. _operationLock serializes loads and changes, while _entriesLock guards the
 * dictionary for readers and IsAllowed. When a load fails, the list is emptied and marked
 * unwritable: reads return nothing and changes throw until a later load succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Quarivio.Core
{
    public class AllowListManager
    {
        /// <summary>
        /// Keyed by entry id with ordinal comparison; the values are private copies, because
        /// inserts and public reads go through Clone.
        /// </summary>
        private readonly Dictionary<string, AllowListEntry> _entries = new Dictionary<string, AllowListEntry>(System.StringComparer.Ordinal);
        /// <summary>
        /// Guards _entries only and is held briefly; changes take it inside _operationLock and
        /// never the other way round.
        /// </summary>
        private readonly object _entriesLock = new object();
        /// <summary>
        /// Serializes loads and every list-changing operation, so snapshot, write and swap run as
        /// one unit.
        /// </summary>
        private readonly object _operationLock = new object();
        private readonly ProtectedDecisionStateStore _store;
        /// <summary>
        /// _loadCompleted becomes true after the first load attempt, whether it worked or not,
        /// while _stateWritable is true only when the last load found valid state or no state. Both
        /// must be true for reads to return data and for changes to go ahead.
        /// </summary>
        private bool _loadCompleted;
        private bool _stateWritable;
        /// <summary>
        /// Count of successful IsAllowed calls, updated with Interlocked outside any lock; it is
        /// never serialized.
        /// </summary>
        private long _timesMatchedGlobal;

        /// <summary>
        /// Throws on invalid byte sequences instead of substituting them, so corrupted stored
        /// strings fail DeserializeStrict; it emits no byte-order mark.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal const int MaxStoredBytes = 4 * 1024 * 1024;
        internal const int MaxPlaintextBytes = 3 * 1024 * 1024;
        /// <summary>
        /// Checked when adding a new id, when serializing and when deserializing.
        /// </summary>
        internal const int MaxEntries = 4096;
        /// <summary>
        /// Written as the first int32 of the plaintext; DeserializeStrict rejects any other value.
        /// </summary>
        private const int FormatVersion = 3;
        /// <summary>
        /// Ids must be a GUID in "N" format, which is exactly 32 hex digits.
        /// </summary>
        private const int MaxIdChars = 32;
        private const int MaxPathChars = 4096;
        private const int MaxDescriptionChars = 2048;
        private const int MaxAddedByChars = 256;
        private const int MaxReasonChars = 2048;

        /// <summary>
        /// Both events fire only after the change has been committed and swapped in, outside the
        /// locks, with a clone of the entry.
        /// </summary>
        public event EventHandler<AllowListEntry> EntryAdded;
        public event EventHandler<AllowListEntry> EntryRemoved;

        /// <summary>
        /// Uses the production store with the same state name, tag and size limits as the test
        /// path.
        /// </summary>
        public AllowListManager()
            : this(ProtectedDecisionStateStore.CreateProduction("allowlist.state", "DUA3", MaxPlaintextBytes, MaxStoredBytes, null))
        {
        }

        /// <summary>
        /// The store scope is derived from the given path, and checkpoint is passed to the store.
        /// </summary>
        internal AllowListManager(string storagePath, Action<string> checkpoint = null)
            : this(CreateTestStore(storagePath, checkpoint))
        {
        }

        /// <summary>
        /// Loads under _operationLock; a store status other than Absent or Loaded, or plaintext
        /// that fails strict parsing, leaves the instance empty and unwritable instead of throwing.
        /// </summary>
        private AllowListManager(ProtectedDecisionStateStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            lock (_operationLock)
            {
                LoadCore();
            }
        }

        /// <summary>
        /// Used only for the transient instance: with no backing store, changes validate but never
        /// reach disk, and the list starts empty and writable.
        /// </summary>
        private AllowListManager(bool transient)
        {
            // _store stays null, so Commit's null-conditional write does nothing and LoadCore
            // returns at once.
            _loadCompleted = true;
            _stateWritable = true;
        }

        internal static AllowListManager CreateTransientForTests()
        {
            return new AllowListManager(transient: true);
        }

        private static ProtectedDecisionStateStore CreateTestStore(string storagePath, Action<string> checkpoint)
        {
            if (string.IsNullOrWhiteSpace(storagePath))
                throw new ArgumentException("Allowlist test storage path is required.", nameof(storagePath));
            // Resolved to an absolute path so the derived scope path does not depend on the
            // current directory.
            string fullStoragePath = Path.GetFullPath(storagePath);
            return ProtectedDecisionStateStore.CreateTest(
                fullStoragePath + ".scope",
                "allowlist.state",
                "DUA3",
                MaxPlaintextBytes,
                MaxStoredBytes,
                checkpoint);
        }

        /// <summary>
        /// Null for the transient instance.
        /// </summary>
        internal string StoragePath => _store?.StatePath;
        public string LastPersistenceError { get; private set; }
        /// <summary>
        /// A failed commit sets LastPersistenceError, and it stays set until a later successful
        /// write or load clears it.
        /// </summary>
        public bool PersistenceHealthy => _loadCompleted && _stateWritable && string.IsNullOrEmpty(LastPersistenceError);

        public int ActiveEntryCount
        {
            get
            {
                // Reports zero instead of stale data while state is unavailable.
                if (!_loadCompleted || !_stateWritable) return 0;
                lock (_entriesLock)
                    return System.Linq.Enumerable.Count(_entries.Values, e => e.IsActive && !e.IsExpired);
            }
        }

        public int TotalEntryCount
        {
            get
            {
                if (!_loadCompleted || !_stateWritable) return 0;
                lock (_entriesLock) return _entries.Count;
            }
        }

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms.
        /// </summary>
        public long TotalMatches => System.Threading.Interlocked.Read(ref _timesMatchedGlobal);

        /// <summary>
        /// Normalization runs before any lock because it may hash the file of a path entry. A known
        /// id is replaced in place instead of being rejected, so re-adding an id updates it and
        /// does not count against MaxEntries. EntryAdded fires for both an insert and a replace.
        /// </summary>
        public string AddEntry(AllowListEntry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            AllowListEntry normalized = NormalizeAndValidate(entry, capturePathHash: true);
            lock (_operationLock)
            {
                EnsureWritable();
                var replacement = SnapshotEntries();
                int existing = replacement.FindIndex(candidate => candidate.Id == normalized.Id);
                if (existing < 0)
                {
                    // Applies only to new ids: with 4096 entries, replacing an existing id still
                    // works but a new id throws.
                    if (replacement.Count >= MaxEntries)
                        throw new InvalidOperationException("Allowlist entry limit reached.");
                    replacement.Add(normalized.Clone());
                }
                else
                {
                    replacement[existing] = normalized.Clone();
                }
                // Write first, then swap: if Commit throws, ReplaceEntries never runs and readers
                // keep the previous entries.
                Commit(replacement);
                ReplaceEntries(replacement);
            }
            RaiseEntryAdded(normalized);
            return normalized.Id;
        }

        /// <summary>
        /// A ttl must be positive, and expiry is counted from now in UTC. The hash is normalized
        /// here so a bad value fails before AddEntry, which normalizes it again.
        /// </summary>
        public string AddHash(string sha256, string description = null, TimeSpan? ttl = null)
        {
            if (ttl.HasValue && ttl.Value <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ttl));
            var entry = new AllowListEntry
            {
                MatchType = AllowMatchType.Hash,
                MatchValue = NormalizeSha256(sha256),
                Description = description ?? string.Empty,
                ExpiresAt = ttl.HasValue ? DateTime.UtcNow.Add(ttl.Value) : null as DateTime?
            };
            return AddEntry(entry);
        }

        /// <summary>
        /// The path must name an existing regular, non-reparse file, because AddEntry pins its
        /// current SHA-256; once the content changes, the entry no longer matches.
        /// </summary>
        public string AddFilePath(string path, string description = null, TimeSpan? ttl = null)
        {
            if (ttl.HasValue && ttl.Value <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ttl));
            var entry = new AllowListEntry
            {
                MatchType = AllowMatchType.FilePath,
                MatchValue = NormalizePathStrict(path),
                Description = description ?? string.Empty,
                ExpiresAt = ttl.HasValue ? DateTime.UtcNow.Add(ttl.Value) : null as DateTime?
            };
            return AddEntry(entry);
        }

        /// <summary>
        /// Always throws, so every entry stays bound to file content.
        /// </summary>
        public string AddPublisher(string publisher, string description = null)
        {
            throw new NotSupportedException("Publisher-only allow entries are not bound to file content. Add an exact SHA-256 or a content-pinned file path.");
        }

        /// <summary>
        /// A blank id returns false without checking state. Any other id first passes
        /// EnsureWritable, so unavailable state throws even when the id is unknown.
        /// </summary>
        public bool RemoveEntry(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            AllowListEntry removed;
            lock (_operationLock)
            {
                EnsureWritable();
                var replacement = SnapshotEntries();
                int index = replacement.FindIndex(candidate => candidate.Id == id);
                if (index < 0) return false;
                removed = replacement[index];
                replacement.RemoveAt(index);
                Commit(replacement);
                ReplaceEntries(replacement);
            }
            RaiseEntryRemoved(removed);
            return true;
        }

        /// <summary>
        /// Keeps the entry but marks it inactive, so it stops matching but still appears in
        /// GetAllEntries; no event is raised.
        /// </summary>
        public bool DeactivateEntry(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            lock (_operationLock)
            {
                EnsureWritable();
                var replacement = SnapshotEntries();
                int index = replacement.FindIndex(candidate => candidate.Id == id);
                if (index < 0) return false;
                AllowListEntry updated = replacement[index].Clone();
                updated.IsActive = false;
                replacement[index] = updated;
                Commit(replacement);
                ReplaceEntries(replacement);
                return true;
            }
        }

        /// <summary>
        /// Matching runs on cloned candidates without holding _entriesLock. The entry is therefore
        /// looked up again under the lock and rejected if it was removed, deactivated or expired in
        /// the meantime, or if state became unwritable. Only then is its counter raised, stopping
        /// at int.MaxValue. Counter changes stay in memory until the next commit writes them.
        /// </summary>
        public bool IsAllowed(string filePath, string hash = null, string publisher = null)
        {
            AllowListEntry match = FindMatchInternal(filePath, hash);
            if (match == null) return false;

            lock (_entriesLock)
            {
                if (!_stateWritable || !_entries.TryGetValue(match.Id, out var current) || !current.IsActive || current.IsExpired)
                    return false;
                if (current.TimesMatched < int.MaxValue) current.TimesMatched++;
            }
            System.Threading.Interlocked.Increment(ref _timesMatchedGlobal);
            return true;
        }

        /// <summary>
        /// Returns a copy of the first match without counting it.
        /// </summary>
        public AllowListEntry FindMatch(string filePath, string hash = null, string publisher = null)
        {
            return FindMatchInternal(filePath, hash)?.Clone();
        }

        public AllowListEntry GetEntry(string id)
        {
            // Returns null for blank ids and while state is unavailable.
            if (string.IsNullOrWhiteSpace(id) || !_loadCompleted || !_stateWritable) return null;
            lock (_entriesLock) return _entries.TryGetValue(id, out var e) ? e.Clone() : null;
        }

        public List<AllowListEntry> GetAllEntries()
        {
            if (!_loadCompleted || !_stateWritable) return new List<AllowListEntry>();
            lock (_entriesLock) return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_entries.Values, e => e.Clone()));
        }

        public List<AllowListEntry> GetActiveEntries()
        {
            if (!_loadCompleted || !_stateWritable) return new List<AllowListEntry>();
            lock (_entriesLock)
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(_entries.Values, e => e.IsActive && !e.IsExpired),
                    e => e.Clone()));
        }

        /// <summary>
        /// Returns 0 without committing when nothing has expired. Otherwise it removes every
        /// expired entry, inactive ones included, in one commit and raises EntryRemoved for each
        /// after releasing the lock.
        /// </summary>
        public int PurgeExpired()
        {
            List<AllowListEntry> removed;
            lock (_operationLock)
            {
                EnsureWritable();
                var replacement = SnapshotEntries();
                removed = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(replacement, entry => entry.IsExpired),
                    entry => entry.Clone()));
                if (removed.Count == 0) return 0;
                var removedIds = new HashSet<string>(System.Linq.Enumerable.Select(removed, entry => entry.Id), System.StringComparer.Ordinal);
                replacement.RemoveAll(entry => removedIds.Contains(entry.Id));
                Commit(replacement);
                ReplaceEntries(replacement);
            }
            foreach (var entry in removed) RaiseEntryRemoved(entry);
            return removed.Count;
        }

        /// <summary>
        /// With no entries, returns without writing; otherwise commits an empty list and raises
        /// EntryRemoved for each former entry.
        /// </summary>
        public void Clear()
        {
            List<AllowListEntry> removed;
            lock (_operationLock)
            {
                EnsureWritable();
                removed = SnapshotEntries();
                if (removed.Count == 0) return;
                Commit(new List<AllowListEntry>());
                ReplaceEntries(new List<AllowListEntry>());
            }
            foreach (var entry in removed) RaiseEntryRemoved(entry);
        }

        /// <summary>
        /// Both run synchronously and return a finished task. LoadAsync re-reads the store and
        /// turns the instance unwritable if that read now fails; SaveAsync rewrites the current
        /// entries, which also persists the in-memory match counters.
        /// </summary>
        public Task LoadAsync() { lock (_operationLock) LoadCore(); return Task.FromResult(0); }
        public Task SaveAsync() { lock (_operationLock) { EnsureWritable(); Commit(SnapshotEntries()); } return Task.FromResult(0); }

        /// <summary>
        /// Scans a cloned snapshot of active, unexpired entries in enumeration order and returns
        /// the first hit. A hash entry matches the supplied hash case-insensitively. A path entry
        /// matches only when the resolved path equals its stored path and the file's current
        /// SHA-256 equals the pinned hash. The file is hashed at most once per call, and only when
        /// a path entry's path matches, so a call with only a hash does no file I/O.
        /// </summary>
        private AllowListEntry FindMatchInternal(string filePath, string hash)
        {
            // Blank or malformed inputs become null and match nothing instead of throwing.
            string normalizedHash = TryNormalizeSha256(hash);
            string normalizedPath = TryNormalizePath(filePath);
            List<AllowListEntry> candidates;
            lock (_entriesLock) candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(_entries.Values, e => e.IsActive && !e.IsExpired), e => e.Clone()));

            string fileHash = null;
            bool fileHashComputed = false;
            foreach (var entry in candidates)
            {
                switch (entry.MatchType)
                {
                    case AllowMatchType.Hash:
                        if (normalizedHash != null && string.Equals(entry.MatchValue, normalizedHash, StringComparison.OrdinalIgnoreCase))
                            return entry;
                        break;

                    case AllowMatchType.FilePath:
                        if (!string.IsNullOrEmpty(normalizedPath)
                            && string.Equals(entry.MatchValue, normalizedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!fileHashComputed)
                            {
                                // Null when the file is missing, unreadable, a directory or a
                                // reparse point, and then no path entry matches.
                                fileHash = ComputeFileSha256(normalizedPath);
                                fileHashComputed = true;
                            }
                            if (!string.IsNullOrEmpty(fileHash)
                                && string.Equals(entry.PinnedSha256, fileHash, StringComparison.OrdinalIgnoreCase))
                                return entry;
                        }
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// Clears writability before reading, so readers and IsAllowed treat the list as
        /// unavailable during a reload. Absent state counts as a valid empty list. Any other
        /// non-Loaded status, or a parse failure, empties the list, keeps it unwritable and records
        /// the innermost exception message.
        /// </summary>
        private void LoadCore()
        {
            // The transient instance has no store and keeps its initial state.
            if (_store == null) return;
            _stateWritable = false;
            ProtectedStateReadResult result = _store.Read();
            byte[] plaintext = result.Plaintext;
            try
            {
                if (result.Status == ProtectedStateReadStatus.Absent)
                {
                    ReplaceEntries(new List<AllowListEntry>());
                    _stateWritable = true;
                    _loadCompleted = true;
                    LastPersistenceError = null;
                    return;
                }
                if (result.Status != ProtectedStateReadStatus.Loaded)
                    throw new InvalidDataException(result.Error ?? "Protected allowlist state is unavailable.");
                var loaded = DeserializeStrict(plaintext);
                ReplaceEntries(loaded);
                _stateWritable = true;
                _loadCompleted = true;
                LastPersistenceError = null;
            }
            catch (Exception ex)
            {
                ReplaceEntries(new List<AllowListEntry>());
                _stateWritable = false;
                _loadCompleted = true;
                LastPersistenceError = ex.GetBaseException().Message;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(plaintext);
            }
        }

        /// <summary>
        /// Serializing re-validates every entry before the write. Any failure, validation included,
        /// records LastPersistenceError and is rethrown as InvalidOperationException wrapping the
        /// original. Callers rely on that throw to skip ReplaceEntries.
        /// </summary>
        private void Commit(IReadOnlyCollection<AllowListEntry> entries)
        {
            EnsureWritable();
            byte[] plaintext = null;
            try
            {
                plaintext = Serialize(entries);
                _store?.Write(plaintext);
                LastPersistenceError = null;
            }
            catch (Exception ex)
            {
                LastPersistenceError = ex.GetBaseException().Message;
                throw new InvalidOperationException("Allowlist change was not activated because its protected state commit failed.", ex);
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(plaintext);
            }
        }

        private void EnsureWritable()
        {
            if (!_loadCompleted || !_stateWritable)
                throw new InvalidOperationException("Allowlist protected state is unavailable. Existing trusted state was preserved; repair access before changing trust decisions.");
        }

        /// <summary>
        /// Returns clones, so a change can edit the list freely while the dictionary stays
        /// untouched until ReplaceEntries.
        /// </summary>
        private List<AllowListEntry> SnapshotEntries()
        {
            lock (_entriesLock)
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_entries.Values, entry => entry.Clone()));
        }

        private void ReplaceEntries(IReadOnlyCollection<AllowListEntry> entries)
        {
            lock (_entriesLock)
            {
                _entries.Clear();
                // Dictionary.Add throws on a duplicate id.
                foreach (var entry in entries) _entries.Add(entry.Id, entry.Clone());
            }
        }

        /// <summary>
        /// Works on a clone and returns it, leaving source unchanged. A blank id gets a fresh GUID,
        /// and any given id must be 32 hex digits after trimming. Text fields become trimmed
        /// non-null strings within their limits, times become UTC and negative counts become 0.
        /// With capturePathHash the file must exist and its current hash is pinned. Without it, as
        /// when loading or saving, path and pin are checked only for form, so a deleted file does
        /// not make the list unloadable.
        /// </summary>
        private static AllowListEntry NormalizeAndValidate(AllowListEntry source, bool capturePathHash)
        {
            if (source == null) throw new InvalidDataException("Allowlist entry is null.");
            var entry = source.Clone();
            entry.Id = string.IsNullOrWhiteSpace(entry.Id) ? Guid.NewGuid().ToString("N") : entry.Id.Trim();
            Guid parsedId;
            if (!Guid.TryParseExact(entry.Id, "N", out parsedId))
                throw new InvalidDataException("Allowlist entry id is invalid.");
            entry.Description = (entry.Description ?? string.Empty).Trim();
            entry.AddedBy = (entry.AddedBy ?? string.Empty).Trim();
            entry.Reason = (entry.Reason ?? string.Empty).Trim();
            if (entry.Description.Length > MaxDescriptionChars || entry.AddedBy.Length > MaxAddedByChars || entry.Reason.Length > MaxReasonChars)
                throw new InvalidDataException("Allowlist entry text exceeds its maximum length.");
            // A default AddedAt means unset and is replaced with the current time.
            entry.AddedAt = NormalizeUtc(entry.AddedAt == default(DateTime) ? DateTime.UtcNow : entry.AddedAt);
            if (entry.ExpiresAt.HasValue)
                entry.ExpiresAt = NormalizeUtc(entry.ExpiresAt.Value);
            if (entry.TimesMatched < 0) entry.TimesMatched = 0;

            switch (entry.MatchType)
            {
                case AllowMatchType.Hash:
                    entry.MatchValue = NormalizeSha256(entry.MatchValue);
                    // Hash entries never carry a pin.
                    entry.PinnedSha256 = null;
                    break;
                case AllowMatchType.FilePath:
                    entry.MatchValue = capturePathHash ? NormalizePathStrict(entry.MatchValue) : NormalizeStoredPath(entry.MatchValue);
                    if (capturePathHash)
                        entry.PinnedSha256 = ComputeFileSha256(entry.MatchValue);
                    // Requires a 64-hex pin in both modes; if the file could not be hashed while
                    // adding, ComputeFileSha256 returned null and this throws.
                    entry.PinnedSha256 = NormalizeSha256(entry.PinnedSha256);
                    break;
                default:
                    throw new InvalidDataException("Only exact SHA-256 and content-pinned file-path allow entries are supported.");
            }
            return entry;
        }

        /// <summary>
        /// Local times are converted, while Unspecified times are taken as already UTC and only
        /// relabelled, so 12:00 Unspecified stays 12:00 UTC.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc) return value;
            if (value.Kind == DateTimeKind.Local) return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        private static string NormalizeSha256(string value)
        {
            string normalized = TryNormalizeSha256(value);
            if (normalized == null) throw new InvalidDataException("Allowlist SHA-256 must contain exactly 64 hexadecimal characters.");
            return normalized;
        }

        /// <summary>
        /// Trims and upper-cases, then requires exactly 64 characters from 0-9 or A-F; 63 or 65
        /// digits, or a "0x" prefix, give null.
        /// </summary>
        private static string TryNormalizeSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string normalized = value.Trim().ToUpperInvariant();
            if (normalized.Length != 64) return null;
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return null;
            }
            return normalized;
        }

        /// <summary>
        /// Used when adding: rejects wildcards, resolves a full path and requires an existing file
        /// that is neither a directory nor a reparse point.
        /// </summary>
        private static string NormalizePathStrict(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("Allowlist file path is empty.");
            if (path.IndexOf('*') >= 0 || path.IndexOf('?') >= 0)
                throw new InvalidDataException("Allowlist file paths cannot contain wildcards.");
            // Trailing separators are trimmed, as TryNormalizePath also does, so a path with and
            // without a trailing slash compares equal.
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            if (!Path.IsPathRooted(full))
                throw new InvalidDataException("Allowlist file path must be absolute.");
            if (!File.Exists(full))
                throw new FileNotFoundException("Allowlist file path does not exist.", full);
            if ((File.GetAttributes(full) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException("Allowlist file path must be a regular non-reparse file.");
            return full;
        }

        /// <summary>
        /// Same form checks as the strict version plus the 4096-character cap, but it does not
        /// check that the file exists.
        /// </summary>
        private static string NormalizeStoredPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("Allowlist file path is empty.");
            if (path.IndexOf('*') >= 0 || path.IndexOf('?') >= 0)
                throw new InvalidDataException("Allowlist file paths cannot contain wildcards.");
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            if (!Path.IsPathRooted(full) || full.Length > MaxPathChars)
                throw new InvalidDataException("Allowlist file path is invalid.");
            return full;
        }

        /// <summary>
        /// Uses the same resolution as stored paths, so lookups compare like with like; a path that
        /// GetFullPath rejects yields null.
        /// </summary>
        private static string TryNormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch { return null; }
        }

        /// <summary>
        /// Produces upper-case hex with hyphens removed (bytes 0x1F 0xA0 give "1FA0"), the same
        /// form that normalized hashes use, so comparisons agree; any failure yields null.
        /// </summary>
        private static string ComputeFileSha256(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    return null;
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Layout: version and count, then for each entry: id, match type as int32, match value,
        /// pin (empty for hash entries), description, AddedAt as an int64 from ToBinary, a flag and
        /// the optional ExpiresAt, added-by, reason, match count and active flag. Each string is an
        /// int32 UTF-8 byte length followed by the bytes. The size cap is checked after each entry
        /// so an oversized list fails early.
        /// </summary>
        private static byte[] Serialize(IReadOnlyCollection<AllowListEntry> entries)
        {
            if (entries == null || entries.Count > MaxEntries)
                throw new InvalidDataException("Allowlist entry count is invalid.");
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, StrictUtf8, true))
            {
                writer.Write(FormatVersion);
                writer.Write(entries.Count);
                foreach (var sourceEntry in entries)
                {
                    var entry = NormalizeAndValidate(sourceEntry, capturePathHash: false);
                    WriteString(writer, entry.Id, MaxIdChars);
                    writer.Write((int)entry.MatchType);
                    WriteString(writer, entry.MatchValue, MaxPathChars);
                    WriteString(writer, entry.PinnedSha256 ?? string.Empty, 64);
                    WriteString(writer, entry.Description, MaxDescriptionChars);
                    writer.Write(entry.AddedAt.ToBinary());
                    writer.Write(entry.ExpiresAt.HasValue);
                    if (entry.ExpiresAt.HasValue)
                        writer.Write(entry.ExpiresAt.Value.ToBinary());
                    WriteString(writer, entry.AddedBy, MaxAddedByChars);
                    WriteString(writer, entry.Reason, MaxReasonChars);
                    writer.Write(entry.TimesMatched);
                    writer.Write(entry.IsActive);
                    if (memory.Length > MaxPlaintextBytes) throw new InvalidDataException("Allowlist plaintext exceeds its maximum size.");
                }
                writer.Flush();
                if (memory.Length <= 0 || memory.Length > MaxPlaintextBytes)
                    throw new InvalidDataException("Allowlist plaintext exceeds its maximum size.");
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Accepts only the exact layout Serialize writes and rejects a wrong version, a count
        /// outside 0 to 4096, bad string lengths or UTF-8, invalid entries, duplicate ids and
        /// leftover bytes. Short input makes BinaryReader throw, and LoadCore catches that like the
        /// other errors.
        /// </summary>
        private static List<AllowListEntry> DeserializeStrict(byte[] plaintext)
        {
            var result = new List<AllowListEntry>();
            using (var memory = new MemoryStream(plaintext, false))
            using (var reader = new BinaryReader(memory, StrictUtf8, true))
            {
                if (reader.ReadInt32() != FormatVersion)
                    throw new InvalidDataException("Allowlist plaintext version is unsupported.");
                int count = reader.ReadInt32();
                if (count < 0 || count > MaxEntries)
                    throw new InvalidDataException("Allowlist entry count is invalid.");
                var ids = new HashSet<string>(System.StringComparer.Ordinal);
                for (int i = 0; i < count; i++)
                {
                    // The match type cast accepts any int; NormalizeAndValidate's default case
                    // rejects unknown values.
                    AllowListEntry entry = new AllowListEntry
                    {
                        Id = ReadString(reader, MaxIdChars),
                        MatchType = (AllowMatchType)reader.ReadInt32(),
                        MatchValue = ReadString(reader, MaxPathChars),
                        PinnedSha256 = ReadString(reader, 64),
                        Description = ReadString(reader, MaxDescriptionChars),
                        AddedAt = DateTime.FromBinary(reader.ReadInt64())
                    };
                    if (reader.ReadBoolean())
                        entry.ExpiresAt = DateTime.FromBinary(reader.ReadInt64());
                    entry.AddedBy = ReadString(reader, MaxAddedByChars);
                    entry.Reason = ReadString(reader, MaxReasonChars);
                    entry.TimesMatched = reader.ReadInt32();
                    entry.IsActive = reader.ReadBoolean();
                    // Validates without rehashing, so the pin recorded when the entry was added is
                    // kept.
                    entry = NormalizeAndValidate(entry, capturePathHash: false);
                    if (!ids.Add(entry.Id))
                        throw new InvalidDataException("Allowlist contains a duplicate entry id.");
                    result.Add(entry);
                }
                if (memory.Position != memory.Length)
                    throw new InvalidDataException("Allowlist plaintext has trailing data.");
            }
            return result;
        }

        /// <summary>
        /// The limit counts UTF-16 characters, not bytes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value, int maximumCharacters)
        {
            string safeValue = value ?? string.Empty;
            if (safeValue.Length > maximumCharacters)
                throw new InvalidDataException("Allowlist string exceeds its maximum length.");
            byte[] bytes = StrictUtf8.GetBytes(safeValue);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Bounds the declared byte count before reading it: at most 4 bytes per allowed character
        /// and no more than remain in the stream, so a 32-character id allows up to 128 bytes. The
        /// decoded string is then checked against the character limit itself.
        /// </summary>
        private static string ReadString(BinaryReader reader, int maximumCharacters)
        {
            int byteCount = reader.ReadInt32();
            long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            int maximumBytes = checked(maximumCharacters * 4);
            if (byteCount < 0 || byteCount > maximumBytes || byteCount > remaining)
                throw new InvalidDataException("Allowlist string length is invalid.");
            byte[] bytes = reader.ReadBytes(byteCount);
            if (bytes.Length != byteCount)
                throw new EndOfStreamException("Allowlist string is truncated.");
            string value = StrictUtf8.GetString(bytes);
            if (value.Length > maximumCharacters)
                throw new InvalidDataException("Allowlist string exceeds its maximum length.");
            return value;
        }

        /// <summary>
        /// Handler exceptions are swallowed, so a failing subscriber cannot make an already
        /// committed change look like a failure to the caller.
        /// </summary>
        private void RaiseEntryAdded(AllowListEntry entry)
        {
            try { EntryAdded?.Invoke(this, entry.Clone()); }
            catch { }
        }

        private void RaiseEntryRemoved(AllowListEntry entry)
        {
            try { EntryRemoved?.Invoke(this, entry.Clone()); }
            catch { }
        }
    }
}
