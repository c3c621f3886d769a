/*
 * Keeps quarantined files as AES-GCM encrypted copies in a vault folder, each described by a
 * record in an XML index that a ProtectedDecisionStateStore writes and reads back. Quarantine,
 * restore and delete run on worker tasks under one lock that LoadEntries also takes. Every index
 * change builds a cloned candidate list, persists it, and only then replaces _records and rebuilds
 * Entries. Quarantine writes the encrypted copy, reads it back to check it, and commits its record
 * before it deletes the source. Restore writes a staging file beside the original path, moves it
 * into place without overwriting, and records the placed file's identity before the record is
 * cleared. An index that fails to load leaves the vault read-only until LoadEntries succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Quarivio.Core.Logging;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// What one quarantine call achieved. RecoveryCopyCommitted can be true while SourceRemoved is
    /// false: the verified copy is in the vault but the original is still in place.
    /// </summary>
    public sealed class QuarantineCommitState
    {
        /// <summary>
        /// True only when the copy was committed and the source is confirmed gone.
        /// </summary>
        public bool Success { get; internal set; }
        /// <summary>
        /// Set as soon as the new record is persisted, before the source is touched, so a later
        /// failure still leaves a recoverable copy.
        /// </summary>
        public bool RecoveryCopyCommitted { get; internal set; }
        public bool SourceRemoved { get; internal set; }
        /// <summary>
        /// Filled in together with RecoveryCopyCommitted, so callers can find the vault entry even
        /// when the source removal fails.
        /// </summary>
        public string EntryId { get; internal set; }
        public string RecoveryPath { get; internal set; }
        /// <summary>
        /// SHA-256 of the exact bytes placed in the vault.
        /// </summary>
        public string FileHash { get; internal set; }
        /// <summary>
        /// Holds the message of the most recent Fail call and is reset to null on success.
        /// </summary>
        public string Failure { get; internal set; }
    }

    /// <summary>
    /// Recovery-first quarantine vault. A file leaves its place only after an encrypted copy has
    /// been written, read back, authenticated and hashed, and its record committed to the
    /// protected index. A restore never overwrites an existing file and is tracked as a durable
    /// transaction (Prepared, then PlaintextPublished) until its bookkeeping completes.
    /// </summary>
    public class QuarantineManager
    {
        /// <summary>
        /// Size limit for the protected index file on disk. The production store is given this and
        /// MaximumPlaintextBytes.
        /// </summary>
        private const int MaximumStoreBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Budget for the serialized XML index. TryPersist refuses a larger index, and Parse uses
        /// the same number as its character limit.
        /// </summary>
        private const int MaximumPlaintextBytes = 3 * 1024 * 1024;
        /// <summary>
        /// Record cap. It is checked before quarantining, before persisting and while parsing, so
        /// the index cannot grow past it on any path.
        /// </summary>
        private const int MaximumRecords = 4096;
        /// <summary>
        /// 200 MiB. This also keeps ReadExact's checked int cast from overflowing.
        /// </summary>
        internal const long MaximumFileBytes = 200L * 1024 * 1024;
        private const string PayloadExtension = ".qvx";
        /// <summary>
        /// Four-byte header that TryReadVerifiedPayload checks before it tries to decrypt anything.
        /// </summary>
        private static readonly byte[] PayloadMagic = Encoding.ASCII.GetBytes("QVP1");
        /// <summary>
        /// Each record gets its own 256-bit key, stored inside the protected index rather than in
        /// the payload file.
        /// </summary>
        private const int KeyBytes = 32;
        /// <summary>
        /// AES-GCM sizes: a 12-byte nonce and a 16-byte tag. These fix the 32-byte payload header
        /// together with the magic.
        /// </summary>
        private const int NonceBytes = 12;
        private const int TagBytes = 16;

        /// <summary>
        /// Null only for the transient instance, where persistence becomes a validation-only step.
        /// </summary>
        private readonly ProtectedDecisionStateStore _store;
        private readonly string _vaultDirectory;
        private readonly object _sync = new object();
        /// <summary>
        /// Never edited in place after a commit: it is replaced by a fresh candidate list only
        /// after that list has been persisted.
        /// </summary>
        private List<VaultRecord> _records = new List<VaultRecord>();
        /// <summary>
        /// False until the index has been read, and after any failed read, so a write can never
        /// replace an index that could not be verified.
        /// </summary>
        private bool _stateWritable;

        /// <summary>
        /// UI-facing copy of _records. It is rebuilt from scratch by RefreshEntries after every
        /// change.
        /// </summary>
        public ObservableCollection<QuarantineEntry> Entries { get; } = new ObservableCollection<QuarantineEntry>();

        /// <summary>
        /// Cleared on successful operations and set by SetError on each failure, so it reflects the
        /// latest outcome.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Production wiring: the index goes to a protected store named quarantine.state, and the
        /// payloads go to a Quarantine folder under the common application data directory.
        /// </summary>
        public QuarantineManager()
            : this(ProtectedDecisionStateStore.CreateProduction("quarantine.state", "QVX1", MaximumPlaintextBytes, MaximumStoreBytes),
                  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quarivio", "Quarantine"))
        {
        }

        /// <summary>
        /// Used only for the transient instance: with no backing store, index changes validate but
        /// never reach disk. The encrypted copies are still written to the vault folder.
        /// </summary>
        private QuarantineManager(string vaultDirectory, bool transient)
        {
            // The folder is made absolute once, so PayloadPath always yields full paths.
            _vaultDirectory = Path.GetFullPath(vaultDirectory);
            // There is no stored index to protect here, so writes are allowed from the start.
            _stateWritable = true;
        }

        internal static QuarantineManager CreateTransientForTests(string vaultDirectory)
        {
            // The second argument only selects this overload; its value is not read.
            return new QuarantineManager(vaultDirectory, transient: true);
        }

        /// <summary>
        /// Construction never throws: an index that cannot be read leaves the vault empty and
        /// read-only, with the reason in LastError, until LoadEntries succeeds.
        /// </summary>
        private QuarantineManager(ProtectedDecisionStateStore store, string vaultDirectory)
        {
            // LoadEntries is called next, so a missing store would fail at once rather than on
            // first use.
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _vaultDirectory = Path.GetFullPath(vaultDirectory);
            try
            {
                // If this throws, _stateWritable stays false, so every later quarantine, restore
                // or delete is refused until a reload works.
                LoadEntries();
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, but the vault stays empty and read-only.
                SetError("Quarantine vault could not be loaded: " + ex.GetBaseException().Message);
            }
        }

        // ---------------- public API -----------------

        /// <summary>
        /// Re-reads the protected index and rebuilds Entries from it. Throws when the index cannot
        /// be read or verified; the vault then stays read-only.
        /// </summary>
        public void LoadEntries()
        {
            // This is the same lock the async operations take, so a reload cannot interleave with
            // a quarantine or restore.
            lock (_sync)
            {
                // The transient instance has nothing on disk, so it only republishes what is
                // already in memory.
                if (_store == null)
                {
                    RefreshEntries();
                    return;
                }
                // Cleared before reading, so an exception at any later step leaves the vault
                // read-only.
                _stateWritable = false;
                // The read result may carry decrypted plaintext; the finally block wipes it
                // whatever happens.
                ProtectedStateReadResult read = _store.Read();
                byte[] plaintext = read.Plaintext;
                try
                {
                    List<VaultRecord> loaded;
                    // No stored index yet means an empty, writable vault, not an error.
                    if (read.Status == ProtectedStateReadStatus.Absent)
                    {
                        loaded = new List<VaultRecord>();
                    }
                    else if (read.Status != ProtectedStateReadStatus.Loaded)
                    {
                        // Any other status, for example a failed integrity check, is turned into
                        // an exception so that the catch below handles every failure the same way.
                        throw new InvalidDataException(read.Error ?? "The protected quarantine index is unavailable.");
                    }
                    else
                    {
                        // Parse throws on the first malformed record, so one bad record rejects
                        // the whole index.
                        loaded = Parse(plaintext);
                    }
                    // The vault becomes writable only after the full index has parsed and
                    // validated.
                    _records = loaded;
                    _stateWritable = true;
                    LastError = null;
                }
                catch (Exception ex)
                {
                    // Stale in-memory records are dropped on failure, so the UI never shows
                    // entries that the unread index may contradict.
                    _records = new List<VaultRecord>();
                    RefreshEntries();
                    SetError("Quarantine index read failed: " + ex.GetBaseException().Message);
                    // The failure is rethrown for callers; the constructor catches it, while a
                    // direct caller sees it.
                    throw new InvalidDataException(LastError, ex);
                }
                finally
                {
                    // The decrypted index bytes hold the per-record keys, so they are zeroed even
                    // on the exception path.
                    ProtectedDecisionStateStore.Clear(plaintext);
                }
                // Runs only on success, outside the try, because the catch already refreshed and
                // rethrew.
                RefreshEntries();
            }
        }

        /// <summary>
        /// The optional commit object lets a caller see partial progress, such as a committed copy
        /// with the source still present, even when the task returns false.
        /// </summary>
        public Task<bool> QuarantineFileAsync(string path, ThreatInfo threat, RemediationFileIdentity identity, QuarantineCommitState commit = null)
        {
            var state = commit ?? new QuarantineCommitState();
            // The work runs on a thread-pool task, and the lock serializes it with every other
            // vault operation.
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    try
                    {
                        return QuarantineCore(path, threat, identity, state);
                    }
                    catch (Exception ex)
                    {
                        // Unexpected exceptions become a false result with Failure set; the task
                        // itself does not fault.
                        return Fail(state, "Quarantine failed: " + ex.GetBaseException().Message);
                    }
                }
            });
        }

        /// <summary>
        /// The task result is true only when the record was cleared. On false, the reason is in
        /// LastError.
        /// </summary>
        public Task<bool> RestoreFileAsync(string entryId)
        {
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    try
                    {
                        return RestoreCore(entryId);
                    }
                    catch (Exception ex)
                    {
                        SetError("Restore failed: " + ex.GetBaseException().Message);
                        return false;
                    }
                }
            });
        }

        /// <summary>
        /// Deletes both the record and its encrypted copy. The file at the original path is not
        /// touched.
        /// </summary>
        public Task<bool> DeleteQuarantinedAsync(string entryId)
        {
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    try
                    {
                        return DeleteCore(entryId);
                    }
                    catch (Exception ex)
                    {
                        SetError("Delete failed: " + ex.GetBaseException().Message);
                        return false;
                    }
                }
            });
        }

        // ---------------- quarantine -----------------

        private bool QuarantineCore(string path, ThreatInfo threat, RemediationFileIdentity identity, QuarantineCommitState commit)
        {
            // Refuses to start while the index is unverified; otherwise the commit below would
            // overwrite a stored index that could not be read.
            if (!_stateWritable)
                return Fail(commit, "The quarantine vault index is unavailable; nothing was changed.");
            if (identity == null)
                return Fail(commit, "No verified file identity was supplied; the file was not touched.");
            // The identity must describe the same path that was asked for, compared through
            // RemediationSafety.SamePath.
            if (string.IsNullOrWhiteSpace(path) || !RemediationSafety.SamePath(identity.FullPath, path))
                return Fail(commit, "The verified identity does not name the requested path.");
            // Checked up front so no payload is written for a record that could never be
            // committed.
            if (_records.Count >= MaximumRecords)
                return Fail(commit, "The quarantine vault is full; delete or restore items before quarantining more.");

            string fullPath = Path.GetFullPath(path);
            byte[] content = null;
            // The finally below zeroes the plaintext copy of the file whichever way this block
            // exits.
            try
            {
                // Writers are kept out while the content is read, and delete sharing lets the
                // verified object be removed while this handle still pins it.
                using (var source = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    // The open handle is compared with the verified identity before reading, so a
                    // swapped file is not copied.
                    if (!RemediationSafety.MatchesOpenFile(source, identity, out string mismatch))
                        return Fail(commit, "The file no longer matches the verified identity: " + mismatch);
                    if (source.Length > MaximumFileBytes)
                        return Fail(commit, "The file exceeds the " + MaximumFileBytes + " byte quarantine limit.");

                    // The whole file is read into memory; the 200 MiB limit just above bounds
                    // this.
                    content = ReadExact(source);
                    // A second identity check after reading catches a change made between opening
                    // and reading.
                    if (!RemediationSafety.MatchesOpenFile(source, identity, out mismatch))
                        return Fail(commit, "The file changed while it was read: " + mismatch);

                    string hash = Sha256Hex(content);
                    // Checked only when the detection supplied a well-formed SHA-256. A missing or
                    // malformed hash skips the comparison.
                    if (threat != null && RemediationSafety.IsSha256(threat.Hash) &&
                        !string.Equals(threat.Hash, hash, StringComparison.OrdinalIgnoreCase))
                        return Fail(commit, "The file content no longer matches the detected SHA-256.");

                    // Each record gets a fresh GUID in "N" format (32 hex digits), the same format
                    // Parse demands.
                    var record = new VaultRecord
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        OriginalPath = fullPath,
                        ThreatName = Bound(threat?.ThreatName, 512, "Unknown threat"),
                        Severity = threat?.Severity ?? ThreatSeverity.Medium,
                        QuarantinedAtUtc = DateTime.UtcNow,
                        FileSize = content.LongLength,
                        FileHash = hash,
                        Key = RandomNumberGenerator.GetBytes(KeyBytes),
                        RestoreState = QuarantineRestoreState.None
                    };

                    string payloadPath = PayloadPath(record.Id);
                    // The payload is written and read back before any index change, so a record
                    // never points at an unverified copy.
                    if (!TryWriteVerifiedPayload(record, content, payloadPath, out string payloadFailure))
                        return Fail(commit, "The recovery copy could not be verified: " + payloadFailure);

                    // The existing records are cloned into a candidate list, so a failed persist
                    // leaves _records untouched.
                    var candidate = _records.Select(r => r.Clone()).ToList();
                    candidate.Add(record.Clone());
                    if (!TryPersist(candidate, out string persistFailure))
                    {
                        // The orphan payload is removed when its record could not be committed,
                        // keeping vault files and records in step.
                        TryDeleteFile(payloadPath);
                        return Fail(commit, "The quarantine record could not be committed: " + persistFailure);
                    }
                    _records = candidate;
                    RefreshEntries();

                    // From here on the copy is recoverable, and every later failure keeps these
                    // fields set.
                    commit.RecoveryCopyCommitted = true;
                    commit.EntryId = record.Id;
                    commit.RecoveryPath = payloadPath;
                    commit.FileHash = hash;

                    // The path is captured once more just before removal, so only the verified
                    // object is deleted and never a file that replaced it.
                    if (!RemediationSafety.TryCaptureFile(fullPath, out RemediationFileIdentity current, out string captureFailure) ||
                        !RemediationSafety.SameFile(identity, current))
                    {
                        return Fail(commit, "Recovery copy committed, but the source no longer matched the verified identity and was left in place" +
                            (string.IsNullOrWhiteSpace(captureFailure) ? "." : ": " + captureFailure));
                    }
                    // Reached only when the fresh capture still matches the verified identity.
                    try
                    {
                        // The read handle opened with FileShare.Delete is still open at this
                        // point, which lets the delete go ahead.
                        File.Delete(fullPath);
                    }
                    catch (Exception ex)
                    {
                        return Fail(commit, "Recovery copy committed, but the source could not be removed: " + ex.GetBaseException().Message);
                    }
                }

                // Checked after the read handle is disposed, because a delete requested while a
                // handle was open may not take effect until it closes.
                if (File.Exists(fullPath))
                    return Fail(commit, "Recovery copy committed, but the source is still present.");

                commit.SourceRemoved = true;
                commit.Success = true;
                commit.Failure = null;
                LastError = null;
                try { EventLogger.Instance.Info("Quarantine", "Quarantined " + fullPath + " as " + commit.EntryId); } catch { }
                return true;
            }
            finally
            {
                // Wipes the in-memory plaintext even when the method returned early through Fail.
                if (content != null) Array.Clear(content, 0, content.Length);
            }
        }

        // ---------------- restore -----------------

        private bool RestoreCore(string entryId)
        {
            // A restore changes the index twice, so it also needs a verified, writable index.
            if (!_stateWritable)
                return Error("The quarantine vault index is unavailable; nothing was restored.");
            VaultRecord record = Find(entryId);
            if (record == null)
                return Error("The quarantine record no longer exists.");

            string target = record.OriginalPath;

            // A restore that already placed its file and recorded that file's identity only needs
            // its bookkeeping finished.
            if (record.RestoreState == QuarantineRestoreState.PlaintextPublished)
                return ResolvePublished(record);

            // A file already at the original path is never overwritten. If it holds exactly the
            // quarantined bytes the item is already back in place and only the record is cleared.
            if (File.Exists(target))
            {
                // A null expected hash means the capture only reports the present file's hash; the
                // comparison follows on the next line.
                if (!RemediationSafety.TryCaptureFileAndHash(target, null, out RemediationFileIdentity present, out string presentHash, out string presentFailure))
                    return Error("A file exists at the original location and could not be verified: " + presentFailure);
                if (!string.Equals(presentHash, record.FileHash, StringComparison.OrdinalIgnoreCase))
                    return Error("A different file already exists at the original location; it was not overwritten.");
                // A file with identical bytes is treated as the restored file: its identity is
                // recorded and the vault copy is dropped.
                return PublishAndFinalize(record, present);
            }

            byte[] plaintext = null;
            // The staging name sits beside the original, for example C:\a\b.exe becomes
            // C:\a\b.exe.<id>.restore, so the final move stays within one directory.
            string staging = StagingPath(record);
            try
            {
                // The payload is decrypted and hash-checked before anything is written on disk.
                if (!TryReadVerifiedPayload(record, out plaintext, out string payloadFailure))
                    return Error("The encrypted recovery copy failed validation: " + payloadFailure);

                // The intent is durable before anything is written beside the original path, so
                // an interrupted restore can be found and resolved later.
                if (!TryUpdateRecord(record.Id, r => r.RestoreState = QuarantineRestoreState.Prepared, out string persistFailure))
                    return Error("The restore transaction could not be recorded: " + persistFailure);

                // Parent folders that have gone missing are recreated. A path with no directory
                // part skips this.
                string directory = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                // A staging file left by an earlier interrupted attempt is removed so CreateNew
                // can succeed.
                TryDeleteFile(staging);
                using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
                {
                    output.Write(plaintext, 0, plaintext.Length);
                    // Flush(true) pushes the bytes to disk before the move makes the file visible
                    // under its real name.
                    output.Flush(true);
                }
                try
                {
                    // With overwrite off, a file that appears at the target after the existence
                    // check makes this throw instead of being replaced.
                    File.Move(staging, target, overwrite: false);
                }
                catch (Exception ex)
                {
                    TryDeleteFile(staging);
                    // The record goes back to None so the item can be restored or deleted again. A
                    // failure to persist this is ignored, and the record then stays Prepared.
                    TryUpdateRecord(record.Id, r => r.RestoreState = QuarantineRestoreState.None, out _);
                    return Error("The file could not be published at its original location: " + ex.GetBaseException().Message);
                }

                // The file is checked again at its final path against the recorded hash, in case
                // something changed between the move and now.
                if (!RemediationSafety.TryCaptureFileAndHash(target, record.FileHash, out RemediationFileIdentity published, out _, out string publishFailure))
                    return Error("The restored file could not be verified: " + publishFailure);
                return PublishAndFinalize(record, published);
            }
            finally
            {
                // Wipes the decrypted bytes on every exit path.
                if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length);
            }
        }

        /// <summary>
        /// Records the identity of the file now at the original path, then removes the recovery
        /// copy and the record.
        /// </summary>
        private bool PublishAndFinalize(VaultRecord record, RemediationFileIdentity published)
        {
            // Zero means the link count could not be read. ResolvePublished then skips the link
            // check.
            uint links = ReadLinkCount(published.FullPath);
            // The placed file's volume, index, length, write time and link count are persisted
            // with PlaintextPublished, so an interrupted finish can later prove it is the same
            // file.
            if (!TryUpdateRecord(record.Id, r =>
                {
                    r.RestoreState = QuarantineRestoreState.PlaintextPublished;
                    r.RestoreVolumeSerialNumber = published.VolumeSerialNumber;
                    r.RestoreFileIndex = published.FileIndex;
                    r.RestoreNumberOfLinks = links;
                    r.RestoreLength = published.Length;
                    r.RestoreLastWriteFileTimeUtc = published.LastWriteFileTimeUtc;
                }, out string persistFailure))
                return Error("The file is back in place, but the vault record could not be updated: " + persistFailure);
            // Looked up again because TryUpdateRecord replaced _records with clones, making the
            // passed object stale.
            return Finalize(Find(record.Id));
        }

        private bool ResolvePublished(VaultRecord record)
        {
            // The file must still hash to the quarantined SHA-256 before the stored identity is
            // even compared.
            if (!RemediationSafety.TryCaptureFileAndHash(record.OriginalPath, record.FileHash, out RemediationFileIdentity present, out _, out string failure))
                return Error("The restored file could not be verified: " + failure);
            var expected = new RemediationFileIdentity
            {
                FullPath = record.OriginalPath,
                VolumeSerialNumber = record.RestoreVolumeSerialNumber,
                FileIndex = record.RestoreFileIndex,
                Length = record.RestoreLength,
                LastWriteFileTimeUtc = record.RestoreLastWriteFileTimeUtc
            };
            // Both the stored file identity and, when one was recorded, the link count must match;
            // otherwise the record stays and the vault copy is kept.
            if (!RemediationSafety.SameFile(expected, present) ||
                (record.RestoreNumberOfLinks != 0 && ReadLinkCount(record.OriginalPath) != record.RestoreNumberOfLinks))
                return Error("The file at the original location is not the exact file this restore published; it was not trusted.");
            // Finalize is reached here only for a file proven to be the one this restore placed.
            return Finalize(record);
        }

        private bool Finalize(VaultRecord record)
        {
            // The record is removed from a cloned list. The vault copy is deleted only after this
            // list is persisted.
            var candidate = _records.Where(r => r.Id != record.Id).Select(r => r.Clone()).ToList();
            if (!TryPersist(candidate, out string persistFailure))
                return Error("The file is back in place, but the vault record could not be cleared: " + persistFailure);
            _records = candidate;
            RefreshEntries();
            // Cleanup errors are ignored here: the record is already gone, so a leftover payload
            // or staging file does not block success.
            TryDeleteFile(PayloadPath(record.Id));
            TryDeleteFile(StagingPath(record));
            LastError = null;
            try { EventLogger.Instance.Info("Quarantine", "Restored " + record.OriginalPath); } catch { }
            return true;
        }

        // ---------------- delete -----------------

        private bool DeleteCore(string entryId)
        {
            // The index is rewritten below, so an unverified index blocks deletion.
            if (!_stateWritable)
                return Error("The quarantine vault index is unavailable; nothing was deleted.");
            VaultRecord record = Find(entryId);
            if (record == null)
                return Error("The quarantine record no longer exists.");
            // Prepared and PlaintextPublished records are tied to a file near the original path,
            // so deleting their only copy is refused until a restore resolves them.
            if (record.RestoreState != QuarantineRestoreState.None)
                return Error("An interrupted restore must be resolved before this item can be deleted.");

            // The record is committed as gone first. If the payload delete then fails, an
            // unreferenced file stays rather than a record that points at nothing.
            var candidate = _records.Where(r => r.Id != record.Id).Select(r => r.Clone()).ToList();
            if (!TryPersist(candidate, out string persistFailure))
                return Error("The quarantine record could not be removed: " + persistFailure);
            _records = candidate;
            RefreshEntries();

            string payload = PayloadPath(record.Id);
            try
            {
                // A payload that is already missing still counts as deleted.
                if (File.Exists(payload))
                    File.Delete(payload);
            }
            catch (Exception ex)
            {
                // The record is already removed, so the method returns false even though the entry
                // has left the vault list.
                return Error("The record was removed, but the encrypted copy could not be deleted: " + ex.GetBaseException().Message);
            }
            LastError = null;
            try { EventLogger.Instance.Info("Quarantine", "Deleted quarantined copy of " + record.OriginalPath); } catch { }
            return true;
        }

        // ---------------- payload -----------------

        private string PayloadPath(string id) => Path.Combine(_vaultDirectory, id + PayloadExtension);

        /// <summary>
        /// Derived from both the original path and the record id, so two restores to the same path
        /// get different staging names.
        /// </summary>
        private static string StagingPath(VaultRecord record) => record.OriginalPath + "." + record.Id + ".restore";

        /// <summary>
        /// Layout: magic, nonce, tag, ciphertext. The record id is the associated data, so a
        /// payload cannot be swapped in under another record.
        /// </summary>
        private bool TryWriteVerifiedPayload(VaultRecord record, byte[] content, string payloadPath, out string failure)
        {
            // On success failure stays null; callers only read it when false is returned.
            failure = null;
            // The payload is staged under a .tmp name, so the real payload name appears only once
            // the file is complete.
            string staging = payloadPath + ".tmp";
            try
            {
                // The vault folder is created on first use.
                Directory.CreateDirectory(_vaultDirectory);
                // A fresh nonce per payload. Since each record also has its own key, a nonce is
                // never reused with the same key.
                byte[] nonce = RandomNumberGenerator.GetBytes(NonceBytes);
                byte[] tag = new byte[TagBytes];
                byte[] cipher = new byte[content.Length];
                // GCM ciphertext is the same length as the plaintext, and the tag is kept
                // separately. The id's ASCII bytes are bound in as associated data.
                using (var aes = new AesGcm(record.Key, TagBytes))
                    aes.Encrypt(nonce, content, cipher, tag, Encoding.ASCII.GetBytes(record.Id));

                TryDeleteFile(staging);
                using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
                {
                    // The writes here produce the layout TryReadVerifiedPayload expects: 4-byte
                    // magic, 12-byte nonce, 16-byte tag, then the ciphertext.
                    output.Write(PayloadMagic, 0, PayloadMagic.Length);
                    output.Write(nonce, 0, nonce.Length);
                    output.Write(tag, 0, tag.Length);
                    output.Write(cipher, 0, cipher.Length);
                    output.Flush(true);
                }
                // With overwrite off, an existing payload under this id makes the move throw
                // instead of replacing it.
                File.Move(staging, payloadPath, overwrite: false);

                // The copy only counts once it has been read back, authenticated and hashed.
                if (!TryReadVerifiedPayload(record, out byte[] roundTrip, out failure))
                {
                    // A payload that fails the read-back is removed; no record refers to it yet.
                    TryDeleteFile(payloadPath);
                    return false;
                }
                // The read-back plaintext is only needed for the check, so it is wiped at once.
                Array.Clear(roundTrip, 0, roundTrip.Length);
                return true;
            }
            catch (Exception ex)
            {
                // Both the staging and final names are cleaned up, since the failure could happen
                // before or after the move.
                TryDeleteFile(staging);
                TryDeleteFile(payloadPath);
                failure = ex.GetBaseException().Message;
                return false;
            }
        }

        private bool TryReadVerifiedPayload(VaultRecord record, out byte[] plaintext, out string failure)
        {
            plaintext = null;
            failure = null;
            try
            {
                // The entire payload is loaded into memory. It is at most the 32-byte header plus
                // the file size.
                byte[] payload = File.ReadAllBytes(PayloadPath(record.Id));
                // 4 + 12 + 16 = 32 bytes. A 100-byte file gives a 132-byte payload, and anything
                // under 32 bytes is rejected.
                int header = PayloadMagic.Length + NonceBytes + TagBytes;
                if (payload.Length < header || !payload.AsSpan(0, PayloadMagic.Length).SequenceEqual(PayloadMagic))
                {
                    failure = "the recovery copy is not a vault payload";
                    return false;
                }
                // The three spans are views over the loaded buffer, so slicing copies nothing.
                var nonce = payload.AsSpan(PayloadMagic.Length, NonceBytes);
                var tag = payload.AsSpan(PayloadMagic.Length + NonceBytes, TagBytes);
                var cipher = payload.AsSpan(header);
                var result = new byte[cipher.Length];
                using (var aes = new AesGcm(record.Key, TagBytes))
                    aes.Decrypt(nonce, cipher, tag, result, Encoding.ASCII.GetBytes(record.Id));
                // Successful authentication is not enough: the length and the SHA-256 must also
                // match what was recorded when the file was quarantined.
                if (result.LongLength != record.FileSize ||
                    !string.Equals(Sha256Hex(result), record.FileHash, StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatching plaintext is wiped before it is dropped.
                    Array.Clear(result, 0, result.Length);
                    failure = "the recovery copy does not hash to the recorded SHA-256";
                    return false;
                }
                // Ownership passes to the caller, who is expected to clear the buffer after use.
                plaintext = result;
                return true;
            }
            catch (AuthenticationTagMismatchException)
            {
                failure = "the recovery copy failed authentication";
                return false;
            }
            catch (Exception ex)
            {
                failure = ex.GetBaseException().Message;
                return false;
            }
        }

        // ---------------- index -----------------

        private VaultRecord Find(string id)
        {
            // Blank ids never match, so callers receive null and report the record as missing.
            if (string.IsNullOrWhiteSpace(id)) return null;
            // Ids are compared ordinally and case-sensitively, matching the lowercase "N" GUIDs
            // this class creates.
            return _records.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
        }

        private bool TryUpdateRecord(string id, Action<VaultRecord> change, out string failure)
        {
            // The change is applied to a clone, so _records stays as it was if persisting fails.
            var candidate = _records.Select(r => r.Clone()).ToList();
            var target = candidate.FirstOrDefault(r => r.Id == id);
            if (target == null)
            {
                failure = "the record no longer exists";
                return false;
            }
            change(target);
            // On a persist failure, TryPersist has already filled failure and LastError.
            if (!TryPersist(candidate, out failure))
                return false;
            // Memory and the UI are updated only after the stored index holds the change.
            _records = candidate;
            RefreshEntries();
            return true;
        }

        private bool TryPersist(List<VaultRecord> records, out string failure)
        {
            failure = null;
            byte[] plaintext = null;
            try
            {
                // Checked again here so no caller can write over an index that failed to load.
                if (!_stateWritable)
                    throw new InvalidOperationException("The quarantine index is unavailable; the stored state was preserved.");
                if (records.Count > MaximumRecords)
                    throw new InvalidDataException("The quarantine index exceeds its record limit.");
                // The XML is serialized without indentation to keep it within the size budget.
                plaintext = Encoding.UTF8.GetBytes(Serialize(records).ToString(SaveOptions.DisableFormatting));
                // 3 MiB of UTF-8. A larger index is refused as a whole, so the stored copy stays
                // at its last good state.
                if (plaintext.Length > MaximumPlaintextBytes)
                    throw new InvalidDataException("The quarantine index exceeds its size budget.");
                // Null for the transient instance, so the checks above still run but nothing is
                // written.
                _store?.Write(plaintext);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.GetBaseException().Message;
                SetError("Quarantine index commit failed: " + failure);
                return false;
            }
            finally
            {
                // The serialized index contains every record key, so it is zeroed after the write.
                ProtectedDecisionStateStore.Clear(plaintext);
            }
        }

        /// <summary>
        /// Entries is bound by the views, so when a change happens off the UI thread the new list
        /// is posted to it, as the alert list does.
        /// </summary>
        private void RefreshEntries()
        {
            // The snapshot is taken under the caller's lock, so work posted to the UI thread never
            // reads _records later.
            var snapshot = _records.Select(ToEntry).ToList();
            // When posting is impossible or not needed, the collection is updated on the current
            // thread.
            if (!TryPostToUi(() => ReplaceEntries(snapshot)))
                ReplaceEntries(snapshot);
        }

        private void ReplaceEntries(List<QuarantineEntry> entries)
        {
            // The collection is cleared and refilled, so bound views receive a reset followed by
            // one add per entry.
            Entries.Clear();
            foreach (var entry in entries)
                Entries.Add(entry);
        }

        private QuarantineEntry ToEntry(VaultRecord record)
        {
            // Everything except the key is copied, so Entries never exposes the key.
            return new QuarantineEntry
            {
                Id = record.Id,
                OriginalPath = record.OriginalPath,
                QuarantinePath = PayloadPath(record.Id),
                ThreatName = record.ThreatName,
                Severity = record.Severity,
                QuarantinedAt = record.QuarantinedAtUtc.ToLocalTime(),
                FileSize = record.FileSize,
                FileHash = record.FileHash,
                RestoreState = record.RestoreState,
                RestoreVolumeSerialNumber = record.RestoreVolumeSerialNumber,
                RestoreFileIndex = record.RestoreFileIndex,
                RestoreNumberOfLinks = record.RestoreNumberOfLinks,
                RestoreLength = record.RestoreLength,
                RestoreLastWriteFileTimeUtc = record.RestoreLastWriteFileTimeUtc
            };
        }

        /// <summary>
        /// False when there is no UI thread or this already is it; the caller then applies the
        /// change itself.
        /// </summary>
        private static bool TryPostToUi(Action work)
        {
            // Any exception from the dispatcher lookup or from PostToUi counts as not posted.
            try { return PostToUi(work); } catch { return false; }
        }

        /// <summary>
        /// As a separate, non-inlined method, any failure to resolve the WPF types when it is
        /// compiled surfaces at the call inside TryPostToUi and is caught there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool PostToUi(Action work)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // No running application, or already on the UI thread: false tells the caller to apply
            // the change directly.
            if (dispatcher == null || dispatcher.CheckAccess()) return false;
            // BeginInvoke queues the update and returns without waiting, so the caller does not
            // block on the UI thread while holding the lock.
            dispatcher.BeginInvoke(work);
            return true;
        }

        private static XDocument Serialize(IEnumerable<VaultRecord> records)
        {
            // Enums are stored as integers and the time in round-trip "O" format. Parse reads each
            // element back and rejects values it cannot check.
            return new XDocument(new XElement("QuarantineVault",
                new XAttribute("version", "1"),
                records.Select(r => new XElement("Record",
                    new XAttribute("id", r.Id),
                    new XElement("OriginalPath", r.OriginalPath),
                    new XElement("ThreatName", r.ThreatName),
                    new XElement("Severity", (int)r.Severity),
                    new XElement("QuarantinedAtUtc", r.QuarantinedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)),
                    new XElement("FileSize", r.FileSize),
                    new XElement("FileHash", r.FileHash),
                    new XElement("Key", Convert.ToBase64String(r.Key)),
                    new XElement("RestoreState", (int)r.RestoreState),
                    new XElement("RestoreVolumeSerialNumber", r.RestoreVolumeSerialNumber),
                    new XElement("RestoreFileIndex", r.RestoreFileIndex),
                    new XElement("RestoreNumberOfLinks", r.RestoreNumberOfLinks),
                    new XElement("RestoreLength", r.RestoreLength),
                    new XElement("RestoreLastWriteFileTimeUtc", r.RestoreLastWriteFileTimeUtc)))));
        }

        private static List<VaultRecord> Parse(byte[] plaintext)
        {
            // DTDs are prohibited and no resolver is used, so the index cannot pull in external
            // content. The character cap bounds parsing.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumPlaintextBytes
            };
            XDocument document;
            using (var stream = new MemoryStream(plaintext, false))
            using (var reader = XmlReader.Create(stream, settings))
                document = XDocument.Load(reader, LoadOptions.None);

            XElement root = document.Root;
            // Anything other than a version-1 QuarantineVault root fails the load.
            if (root == null || root.Name != "QuarantineVault" || (string)root.Attribute("version") != "1")
                throw new InvalidDataException("The quarantine index version is invalid.");
            var elements = root.Elements("Record").ToList();
            // The record count is checked before any record is parsed.
            if (elements.Count > MaximumRecords)
                throw new InvalidDataException("The quarantine index holds too many records.");
            // Duplicate ids make the index invalid; otherwise Find would silently return only the
            // first of them.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var records = new List<VaultRecord>(elements.Count);
            foreach (var element in elements)
            {
                // Malformed numbers, dates or base64 throw here, and LoadEntries treats that like
                // any other invalid index.
                var record = new VaultRecord
                {
                    Id = (string)element.Attribute("id"),
                    OriginalPath = Value(element, "OriginalPath"),
                    ThreatName = Value(element, "ThreatName"),
                    Severity = (ThreatSeverity)int.Parse(Value(element, "Severity"), CultureInfo.InvariantCulture),
                    QuarantinedAtUtc = DateTime.Parse(Value(element, "QuarantinedAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                    FileSize = long.Parse(Value(element, "FileSize"), CultureInfo.InvariantCulture),
                    FileHash = Value(element, "FileHash"),
                    Key = Convert.FromBase64String(Value(element, "Key")),
                    RestoreState = (QuarantineRestoreState)int.Parse(Value(element, "RestoreState"), CultureInfo.InvariantCulture),
                    RestoreVolumeSerialNumber = uint.Parse(Value(element, "RestoreVolumeSerialNumber"), CultureInfo.InvariantCulture),
                    RestoreFileIndex = ulong.Parse(Value(element, "RestoreFileIndex"), CultureInfo.InvariantCulture),
                    RestoreNumberOfLinks = uint.Parse(Value(element, "RestoreNumberOfLinks"), CultureInfo.InvariantCulture),
                    RestoreLength = long.Parse(Value(element, "RestoreLength"), CultureInfo.InvariantCulture),
                    RestoreLastWriteFileTimeUtc = long.Parse(Value(element, "RestoreLastWriteFileTimeUtc"), CultureInfo.InvariantCulture)
                };
                // Each record needs a canonical GUID id, an absolute path, a well-formed hash, a
                // non-negative size, a 32-byte key and defined enum values.
                if (!Guid.TryParseExact(record.Id, "N", out _) || !ids.Add(record.Id)
                    || string.IsNullOrWhiteSpace(record.OriginalPath) || !Path.IsPathRooted(record.OriginalPath)
                    || !RemediationSafety.IsSha256(record.FileHash) || record.FileSize < 0
                    || record.Key.Length != KeyBytes
                    || !Enum.IsDefined(typeof(ThreatSeverity), record.Severity)
                    || !Enum.IsDefined(typeof(QuarantineRestoreState), record.RestoreState))
                    throw new InvalidDataException("The quarantine index holds an invalid record.");
                records.Add(record);
            }
            return records;
        }

        private static string Value(XElement parent, string name)
        {
            // An element that is missing throws, while an element that is present but empty
            // returns "" and is left to the checks in Parse.
            XElement element = parent.Element(name);
            if (element == null)
                throw new InvalidDataException("A quarantine record is missing " + name + ".");
            return element.Value;
        }

        // ---------------- helpers -----------------

        private static byte[] ReadExact(FileStream stream)
        {
            // The stream is rewound, so the whole file is read whatever its position was after the
            // identity check.
            stream.Position = 0;
            // checked turns an oversize length into an OverflowException instead of a negative
            // array size.
            var buffer = new byte[checked((int)stream.Length)];
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                // A zero-byte read means the file ended early, which is caught by the length check
                // below.
                if (read <= 0) break;
                total += read;
            }
            if (total != buffer.Length)
                throw new EndOfStreamException("The file length changed while it was read.");
            return buffer;
        }

        private static string Sha256Hex(byte[] data)
        {
            // 64 lowercase hex characters. Comparisons elsewhere ignore case anyway.
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }

        private static uint ReadLinkCount(string path)
        {
            // Zero stands for "could not read", and ResolvePublished treats a stored zero as "do
            // not check".
            return RemediationSafety.TryReadLinkCount(path, out uint links) ? links : 0;
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                // This is best-effort cleanup: every error is swallowed.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        private static string Bound(string value, int maximum, string fallback)
        {
            // For example, a null or blank name becomes "Unknown threat", and a 600-character name
            // keeps its first 512 characters.
            string text = string.IsNullOrWhiteSpace(value) ? fallback : value;
            return text.Length <= maximum ? text : text.Substring(0, maximum);
        }

        private bool Fail(QuarantineCommitState commit, string failure)
        {
            // The failure goes both into the caller's commit object and into LastError and the
            // event log.
            commit.Success = false;
            commit.Failure = failure;
            SetError(failure);
            return false;
        }

        private bool Error(string failure)
        {
            SetError(failure);
            return false;
        }

        private void SetError(string error)
        {
            // LastError is set before logging, so a logger failure cannot leave it stale.
            LastError = error;
            try { EventLogger.Instance.Error("Quarantine", error); } catch { }
        }

        /// <summary>
        /// The in-memory and stored form of one vault item. The Restore fields stay at their
        /// defaults until a restore places a file.
        /// </summary>
        private sealed class VaultRecord
        {
            internal string Id;
            internal string OriginalPath;
            internal string ThreatName;
            internal ThreatSeverity Severity;
            internal DateTime QuarantinedAtUtc;
            internal long FileSize;
            internal string FileHash;
            /// <summary>
            /// The per-record AES-GCM key. It appears only in the protected index and in this
            /// object.
            /// </summary>
            internal byte[] Key;
            /// <summary>
            /// None, then Prepared once a restore begins, then PlaintextPublished once the file is
            /// placed and its identity recorded.
            /// </summary>
            internal QuarantineRestoreState RestoreState;
            internal uint RestoreVolumeSerialNumber;
            internal ulong RestoreFileIndex;
            internal uint RestoreNumberOfLinks;
            internal long RestoreLength;
            internal long RestoreLastWriteFileTimeUtc;

            internal VaultRecord Clone()
            {
                // MemberwiseClone is shallow, so the key array is copied separately to stop
                // candidate lists from sharing one buffer.
                var copy = (VaultRecord)MemberwiseClone();
                copy.Key = (byte[])Key.Clone();
                return copy;
            }
        }
    }
}
