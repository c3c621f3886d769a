/*
 * Keeps encrypted copies of registered files and writes a file's baseline content back when a
 * change to it is detected. TryProtect reads the file through a captured identity and commits an
 * encrypted, content-addressed blob via BackupNow. Only then does it register the entry and a
 * watcher for the file's directory, and Start arms those watchers. Watcher events pass each path
 * to VerifyAndRestore on the thread pool, which rehashes the file and, on a mismatch, calls
 * RestoreFromVault to write the blob back through a handle whose identity is checked.
 * RefreshHashFromCurrent moves a file's baseline to its current content. _lock guards the watcher
 * map, running state and last error, while each entry's SyncRoot serializes work on one file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Quarivio.Core.Logging;

namespace Quarivio.Core.KernelProtection
{
    public class AntiTamperVault : IDisposable
    {
        /// <summary>
        /// Extra entropy passed to every ProtectedData call: a blob decrypts only with these same
        /// bytes, and LocalMachine scope ties it to this machine rather than to one user.
        /// </summary>
        private static readonly byte[] VaultEntropy = Encoding.UTF8.GetBytes("Quarivio.AntiTamperVault.v3.machine");
        private readonly string _productRoot;
        private readonly string _vaultRoot;
        /// <summary>
        /// True only when a vault root was passed to the constructor; it is forwarded unchanged to
        /// every ProtectedMachineStateStorage call.
        /// </summary>
        private readonly bool _useCurrentUserAcl;
        /// <summary>
        /// Set once in the constructor; while false, TryProtect, BackupNow and RestoreFromVault all
        /// refuse to work, so no file can be enrolled or restored.
        /// </summary>
        private readonly bool _storageReady;
        /// <summary>
        /// 256 MiB (268,435,456 bytes) caps enrolled files, verification reads and decrypted blobs
        /// alike.
        /// </summary>
        private const int MaxProtectedFileBytes = 256 * 1024 * 1024;
        /// <summary>
        /// The blob limit adds 16 KiB (268,451,840 bytes in all) because the encrypted form of a
        /// file is larger than its plaintext.
        /// </summary>
        private const int MaxVaultBlobBytes = MaxProtectedFileBytes + 16 * 1024;
        /// <summary>
        /// Keyed by full live path, ignoring case, so two spellings of a path that differ only in
        /// case map to one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, ProtectedFileEntry> _entries =
            new ConcurrentDictionary<string, ProtectedFileEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one watcher per directory that contains a protected file; read and changed only
        /// under _lock.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _watchers =
            new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private bool _running;
        private bool _disposed;
        /// <summary>
        /// Both counters are bumped with Interlocked from thread-pool verification tasks and read
        /// the same way by the public properties.
        /// </summary>
        private long _restorations;
        private long _detections;
        private string _lastError;

        public event EventHandler<TamperEvent> TamperDetected;

        public bool IsRunning => _running;
        public bool StorageReady => _storageReady;
        public string LastError
        {
            get { lock (_lock) return _lastError; }
        }
        public long Restorations => System.Threading.Interlocked.Read(ref _restorations);
        public long Detections => System.Threading.Interlocked.Read(ref _detections);
        public int ProtectedCount => _entries.Count;

        /// <summary>
        /// Uses the machine-wide default vault location under the common application data folder.
        /// </summary>
        public AntiTamperVault()
            : this(null)
        {
        }

        /// <summary>
        /// With a non-blank vaultRoot, the vault lives there and its parent directory becomes the
        /// product root; otherwise both sit under the common application data folder. A storage
        /// failure does not throw, but leaves StorageReady false and records LastError; only
        /// Path.GetFullPath, outside the try, can make construction throw.
        /// </summary>
        internal AntiTamperVault(string vaultRoot)
        {
            _useCurrentUserAcl = !string.IsNullOrWhiteSpace(vaultRoot);
            if (_useCurrentUserAcl)
            {
                _vaultRoot = Path.GetFullPath(vaultRoot);
                _productRoot = Path.GetDirectoryName(_vaultRoot);
            }
            else
            {
                _productRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Quarivio");
                _vaultRoot = Path.Combine(_productRoot, "AntiTamperVault");
            }
            try
            {
                // Example: a vaultRoot that is a drive root such as C:\ has no parent directory,
                // so _productRoot is null and this throw ends as StorageReady false.
                if (string.IsNullOrWhiteSpace(_productRoot))
                    throw new InvalidOperationException(
                        "Anti-tamper vault has no protected product root.");
                ProtectedMachineStateStorage.Prepare(
                    _productRoot,
                    _vaultRoot,
                    Path.Combine(_vaultRoot, ".vault-state"),
                    _useCurrentUserAcl);
                _storageReady = true;
            }
            catch (Exception ex)
            {
                _storageReady = false;
                _lastError = "Protected vault initialization failed: "
                    + ex.GetBaseException().Message;
                try { EventLogger.Instance.Error("AntiTamper", _lastError); } catch { }
            }
        }

        /// <summary>
        /// Refuses to arm with no entries. _running is set before watchers are attached, so
        /// AttachWatcher creates any new ones already enabled, and its own lock on _lock is simply
        /// re-entered on this thread. Watchers created earlier while stopped are enabled in the
        /// loop below. If no directory at all could be watched, _running is rolled back.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running) return;
                if (_entries.IsEmpty)
                {
                    try { EventLogger.Instance.Warning("AntiTamper",
                        "Vault start rejected: no protected files registered"); } catch { }
                    return;
                }
                _running = true;
                foreach (ProtectedFileEntry entry in _entries.Values)
                    AttachWatcher(Path.GetDirectoryName(entry.LivePath));
                foreach (FileSystemWatcher w in _watchers.Values)
                {
                    try { w.EnableRaisingEvents = true; } catch { }
                }
                if (_watchers.Count == 0)
                {
                    _running = false;
                    try { EventLogger.Instance.Warning("AntiTamper",
                        "Vault start rejected: no file watcher could be armed"); } catch { }
                    return;
                }
                try { EventLogger.Instance.Info("AntiTamper", "Vault armed"); } catch { }
            }
        }

        /// <summary>
        /// Disposes every watcher and empties the map, so a later Start rebuilds them from the
        /// registered entries; the entries themselves stay registered.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                bool wasRunning = _running;
                _running = false;
                foreach (FileSystemWatcher w in _watchers.Values)
                {
                    try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                }
                _watchers.Clear();
                if (wasRunning) { try { EventLogger.Instance.Info("AntiTamper", "Vault disarmed"); } catch { } }
            }
        }

        /// <summary>
        /// Discards the outcome; callers that need it use TryProtect or read LastError.
        /// </summary>
        public void Protect(string path, string logicalName)
        {
            TryProtect(path, logicalName);
        }

        /// <summary>
        /// A null or empty path returns false without touching LastError. Other failures set
        /// LastError and return false: storage not ready, missing file, identity not captured,
        /// failed read, or a backup that cannot be committed.
        /// </summary>
        internal bool TryProtect(string path, string logicalName)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (!_storageReady)
            {
                SetLastError("Protect rejected: recovery vault is unavailable");
                try { EventLogger.Instance.Warning("AntiTamper", LastError); } catch { }
                return false;
            }
            try
            {
                if (!File.Exists(path))
                {
                    SetLastError("Protect rejected: live file is missing");
                    return false;
                }
                // Relative paths resolve against the current directory; this full form is the
                // dictionary key and the input to the blob name.
                string full = Path.GetFullPath(path);
                RemediationFileIdentity identity;
                string failure;
                if (!RemediationSafety.TryCaptureFileObject(full, out identity, out failure))
                {
                    SetLastError("Protect rejected: " + failure);
                    try { EventLogger.Instance.Warning("AntiTamper", LastError); } catch { }
                    return false;
                }
                byte[] plain;
                string hash;
                // The read is checked against the captured identity via
                // RemediationSafety.MatchesOpenFileObject before any bytes are taken.
                if (!TryReadExactFile(identity, out plain, out hash, out failure))
                {
                    SetLastError("Protect read rejected: " + failure);
                    try { EventLogger.Instance.Warning("AntiTamper", LastError); } catch { }
                    return false;
                }
                var entry = new ProtectedFileEntry
                {
                    LogicalName = logicalName ?? Path.GetFileName(path),
                    LivePath = full,
                    LastKnownHash = hash,
                    FileIdentity = identity
                };
                // The blob is committed before the entry is registered, so a failed backup leaves
                // no entry behind; the plaintext buffer is zeroed either way.
                try
                {
                    if (!BackupNow(entry, plain)) return false;
                }
                finally { Array.Clear(plain, 0, plain.Length); }
                // Replaces any earlier entry for the same path; the new watcher raises events at
                // once only if the vault is already running.
                _entries[entry.LivePath] = entry;
                AttachWatcher(Path.GetDirectoryName(entry.LivePath));
                SetLastError(null);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError("Protect failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true for unregistered paths, which covers watcher events for other files in a
        /// watched directory, and for a matching hash. Work on one entry is serialized by its
        /// SyncRoot, so overlapping events for one file run one after another.
        /// </summary>
        public bool VerifyAndRestore(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string full;
            // A path that cannot be normalized returns false, unlike an unregistered path, which
            // returns true.
            try { full = Path.GetFullPath(path); } catch { return false; }
            ProtectedFileEntry entry;
            if (!_entries.TryGetValue(full, out entry)) return true;

            lock (entry.SyncRoot)
            {
            // A missing file is reported but not recreated, because RestoreFromVault opens the
            // live path with FileMode.Open and has nothing to write into.
            if (!File.Exists(full))
            {
                System.Threading.Interlocked.Increment(ref _detections);
                EmitTamper(entry, "missing; exact-object recovery unavailable", false);
                return false;
            }
            string currentHash;
            string verificationFailure;
            // If the open file fails the stored identity check or cannot be hashed, the change is
            // reported and no restore is attempted.
            if (!TryHashExactFile(entry.FileIdentity, out currentHash, out verificationFailure))
            {
                System.Threading.Interlocked.Increment(ref _detections);
                EmitTamper(entry, "verification failed: " + verificationFailure, false);
                return false;
            }
            // Hex case is ignored, although both hashes come from ToHex, which emits lowercase.
            if (string.Equals(currentHash, entry.LastKnownHash, StringComparison.OrdinalIgnoreCase))
                return true;
            // Every mismatch counts as a detection; restorations count only writes that passed the
            // post-write hash check.
            System.Threading.Interlocked.Increment(ref _detections);
            if (RestoreFromVault(entry))
            {
                System.Threading.Interlocked.Increment(ref _restorations);
                EmitTamper(entry, "hash mismatch (restored exact file object)", true);
                return true;
            }
            EmitTamper(entry, "hash mismatch (recovery rejected)", false);
            return false;
            }
        }

        /// <summary>
        /// A new identity is captured and the file read, then a blob for the new content is
        /// committed before identity and hash are replaced. Any failure returns quietly and keeps
        /// the old baseline, though BackupNow may still set LastError. Unregistered or missing
        /// paths are ignored.
        /// </summary>
        public void RefreshHashFromCurrent(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string full = Path.GetFullPath(path);
                ProtectedFileEntry entry;
                if (_entries.TryGetValue(full, out entry) && File.Exists(full))
                {
                    RemediationFileIdentity identity;
                    byte[] plain = null;
                    string hash;
                    string failure;
                    if (!RemediationSafety.TryCaptureFileObject(full, out identity, out failure))
                        return;
                    if (!TryReadExactFile(identity, out plain, out hash, out failure))
                        return;
                    try
                    {
                        // The read happens outside the entry lock; only the commit and the
                        // baseline update are serialized with VerifyAndRestore.
                        lock (entry.SyncRoot)
                        {
                            if (!BackupNow(entry, plain)) return;
                            entry.FileIdentity = identity;
                            entry.LastKnownHash = hash;
                        }
                    }
                    finally { Array.Clear(plain, 0, plain.Length); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores the encrypted plaintext at a path built from the live path and the content hash,
        /// so each distinct content of a file gets its own blob. Example: OpaqueName yields 20 hex
        /// characters and the SHA-256 hash 64, giving an 89-character name of the form &lt;20
        /// hex&gt;.&lt;64 hex&gt;.vlt. Returns false on any failure, setting LastError for thrown
        /// errors, and sets entry.VaultPath only on success.
        /// </summary>
        private bool BackupNow(ProtectedFileEntry entry, byte[] plain)
        {
            byte[] encrypted = null;
            byte[] existingBlob = null;
            byte[] existingPlain = null;
            try
            {
                // Null or oversized input returns false without setting LastError.
                if (!_storageReady || entry == null || plain == null
                    || plain.Length > MaxProtectedFileBytes)
                    return false;
                string plainHash = HashBytes(plain);
                if (string.IsNullOrEmpty(plainHash))
                    throw new CryptographicException(
                        "Protected recovery content hash could not be produced.");
                string vaultPath = Path.Combine(_vaultRoot,
                    OpaqueName(entry.LivePath) + "." + plainHash + ".vlt");
                // An existing blob for this path and content is not rewritten; it is decrypted and
                // compared byte for byte, and any difference throws and fails the commit rather
                // than accepting the blob by its name.
                if (File.Exists(vaultPath))
                {
                    ValidateVaultFileAttributes(vaultPath);
                    existingBlob = ProtectedMachineStateStorage.ReadExactTrusted(
                        vaultPath, MaxVaultBlobBytes, _useCurrentUserAcl);
                    existingPlain = WrapDecrypt(existingBlob);
                    if (existingPlain == null || existingPlain.Length > MaxProtectedFileBytes)
                        throw new InvalidDataException(
                            "Existing protected recovery blob could not be authenticated.");
                    if (!ProtectedMachineStateStorage.ConstantEquals(existingPlain, plain))
                        throw new InvalidDataException(
                            "Content-addressed recovery blob does not match its baseline identity.");
                    entry.VaultPath = vaultPath;
                }
                else
                {
                    // WrapEncrypt throws on failure, and the catch below turns that into a false
                    // result.
                    encrypted = WrapEncrypt(plain);
                    ProtectedMachineStateStorage.WriteAtomic(
                        vaultPath, encrypted, MaxVaultBlobBytes, false, _useCurrentUserAcl);
                    ValidateVaultFileAttributes(vaultPath);
                    // Hiding the blob is best effort; a failure here does not undo the commit.
                    try { File.SetAttributes(vaultPath, FileAttributes.Hidden | FileAttributes.System); } catch { }
                    // BackupNow points the entry at the new blob and leaves the previous
                    // baseline's blob on disk.
                    entry.VaultPath = vaultPath;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetLastError("Protected recovery commit failed: "
                    + ex.GetBaseException().Message);
                try { EventLogger.Instance.Error("AntiTamper", LastError); } catch { }
                return false;
            }
            finally
            {
                // Decrypted, read and encrypted buffers are all cleared whatever the outcome.
                ProtectedMachineStateStorage.Clear(existingPlain);
                ProtectedMachineStateStorage.Clear(existingBlob);
                ProtectedMachineStateStorage.Clear(encrypted);
            }
        }

        /// <summary>
        /// Writes the baseline back only if the blob decrypts to content whose hash equals
        /// LastKnownHash, so a blob holding any other content is refused. Returns false whenever a
        /// check fails; thrown errors also set LastError.
        /// </summary>
        private bool RestoreFromVault(ProtectedFileEntry entry)
        {
            byte[] blob = null;
            byte[] plain = null;
            try
            {
                // A deleted or never-set blob path makes recovery impossible and returns false
                // without setting LastError.
                if (!_storageReady || entry == null
                    || string.IsNullOrEmpty(entry.VaultPath) || !File.Exists(entry.VaultPath))
                    return false;
                ValidateVaultFileAttributes(entry.VaultPath);
                blob = ProtectedMachineStateStorage.ReadExactTrusted(
                    entry.VaultPath, MaxVaultBlobBytes, _useCurrentUserAcl);
                plain = WrapDecrypt(blob);
                if (plain == null || plain.Length > MaxProtectedFileBytes)
                    return false;
                string restoredHash = HashBytes(plain);
                if (string.IsNullOrEmpty(restoredHash)
                    || !string.Equals(restoredHash,
                        entry.LastKnownHash,
                        StringComparison.OrdinalIgnoreCase))
                {
                    SetLastError("Protected recovery blob does not match the enrolled baseline hash.");
                    return false;
                }
                // FileShare.Read keeps other writers out while the file is rewritten, and
                // WriteThrough with Flush(true) pushes the bytes to disk before the rehash.
                using (var stream = new FileStream(entry.LivePath, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    string identityFailure;
                    // The open handle must still match the enrolled file identity; otherwise
                    // nothing is written and no LastError is set.
                    if (!RemediationSafety.MatchesOpenFileObject(
                        stream, entry.FileIdentity, out identityFailure))
                        return false;
                    // Truncating first makes a file that grew since enrolment end exactly at the
                    // baseline length.
                    stream.SetLength(0);
                    stream.Write(plain, 0, plain.Length);
                    stream.Flush(true);
                    // The verification proof must be bound to this exact handle,
                    // never by reopening the path after restoration.
                    stream.Position = 0;
                    string openedHash = HashOpenStream(stream);
                    if (string.IsNullOrEmpty(openedHash)
                        || !string.Equals(openedHash, restoredHash,
                            StringComparison.OrdinalIgnoreCase))
                        return false;
                    // The value does not change here, because restoredHash already equalled
                    // LastKnownHash above.
                    entry.LastKnownHash = restoredHash;
                    SetLastError(null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                SetLastError("Protected recovery rejected: "
                    + ex.GetBaseException().Message);
                try { EventLogger.Instance.Error("AntiTamper", LastError); } catch { }
                return false;
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(plain);
                ProtectedMachineStateStorage.Clear(blob);
            }
        }

        /// <summary>
        /// Creates at most one watcher per directory, raising events only while the vault is
        /// running. Construction failures, such as a missing directory, are swallowed and leave
        /// that directory unwatched; Start treats a map with no watchers as failure.
        /// </summary>
        private void AttachWatcher(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            lock (_lock)
            {
                if (_watchers.ContainsKey(dir)) return;
                try
                {
                    // Only file name, attribute, size and last-write changes in this one directory
                    // are reported, and the 64 KiB buffer holds more queued notifications than the
                    // default.
                    var fsw = new FileSystemWatcher(dir)
                    {
                        IncludeSubdirectories = false,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite,
                        InternalBufferSize = 65536,
                        EnableRaisingEvents = _running
                    };
                    fsw.Changed += OnChange;
                    fsw.Deleted += OnChange;
                    fsw.Renamed += OnRename;
                    _watchers[dir] = fsw;
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs on the watcher's thread, so verification is handed to the thread pool and the
        /// callback returns at once; events for any file in the directory arrive here, and
        /// unregistered paths end as no-ops.
        /// </summary>
        private void OnChange(object sender, FileSystemEventArgs e)
        {
            if (!_running) return;
            System.Threading.Tasks.Task.Run(() => VerifyAndRestore(e.FullPath));
        }

        private void OnRename(object sender, RenamedEventArgs e)
        {
            if (!_running) return;
            // The old name is checked because a rename away from the protected path leaves it
            // missing, and the new name because a rename onto it replaces the protected file.
            System.Threading.Tasks.Task.Run(() => VerifyAndRestore(e.OldFullPath));
            System.Threading.Tasks.Task.Run(() => VerifyAndRestore(e.FullPath));
        }

        /// <summary>
        /// Subscribers run on whichever thread called VerifyAndRestore while the entry's SyncRoot
        /// is held, and At is local time. Exceptions from handlers or the logger are swallowed, so
        /// verification still returns its result.
        /// </summary>
        private void EmitTamper(ProtectedFileEntry entry, string reason, bool restored)
        {
            var evt = new TamperEvent
            {
                Name = entry.LogicalName,
                Path = entry.LivePath,
                Reason = reason,
                At = DateTime.Now,
                Restored = restored
            };
            try { TamperDetected?.Invoke(this, evt); } catch { }
            try { EventLogger.Instance.Error("AntiTamper",
                $"{entry.LogicalName}: {reason}; restored={restored}"); } catch { }
        }

        /// <summary>
        /// Reads the whole file into memory through a handle checked against identity, then hashes
        /// the bytes. An empty file yields an empty array and the hash of no bytes, so it can still
        /// be enrolled. A short read or an exception zeroes and drops the partial buffer.
        /// </summary>
        private static bool TryReadExactFile(
            RemediationFileIdentity identity,
            out byte[] data,
            out string hash,
            out string failure)
        {
            data = null;
            hash = null;
            failure = null;
            try
            {
                using (var stream = new FileStream(
                    identity.FullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    4096,
                    FileOptions.RandomAccess))
                {
                    if (!RemediationSafety.MatchesOpenFileObject(stream, identity, out failure))
                        return false;
                    if (stream.Length < 0 || stream.Length > MaxProtectedFileBytes)
                    {
                        failure = "protected file exceeds recovery limit";
                        return false;
                    }
                    // The size check above keeps this cast within int range.
                    data = new byte[(int)stream.Length];
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0)
                        {
                            failure = "protected file ended before its captured length";
                            Array.Clear(data, 0, data.Length);
                            data = null;
                            return false;
                        }
                        offset += read;
                    }
                    hash = HashBytes(data);
                    return !string.IsNullOrEmpty(hash);
                }
            }
            catch (Exception ex)
            {
                if (data != null) { Array.Clear(data, 0, data.Length); data = null; }
                failure = "protected file read failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Hashes straight from the stream instead of buffering, so verification does not hold the
        /// file in memory; the identity check and size cap match TryReadExactFile.
        /// </summary>
        private static bool TryHashExactFile(
            RemediationFileIdentity identity,
            out string hash,
            out string failure)
        {
            hash = null;
            failure = null;
            try
            {
                using (var stream = new FileStream(
                    identity.FullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    4096,
                    FileOptions.SequentialScan))
                {
                    if (!RemediationSafety.MatchesOpenFileObject(stream, identity, out failure))
                        return false;
                    if (stream.Length < 0 || stream.Length > MaxProtectedFileBytes)
                    {
                        failure = "protected file exceeds verification limit";
                        return false;
                    }
                    hash = HashOpenStream(stream);
                    if (string.IsNullOrEmpty(hash))
                    {
                        failure = "protected file hash could not be read";
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                failure = "protected file hash failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Rewinds before hashing, so a stream at any position can be passed; any error yields
        /// null, which every caller treats as failure.
        /// </summary>
        private static string HashOpenStream(Stream stream)
        {
            try
            {
                stream.Position = 0;
                using (var sha = SHA256.Create())
                    return ToHex(sha.ComputeHash(stream));
            }
            catch { return null; }
        }

        /// <summary>
        /// A null array is hashed as zero bytes.
        /// </summary>
        private static string HashBytes(byte[] data)
        {
            using (var sha = SHA256.Create()) return ToHex(sha.ComputeHash(data ?? new byte[0]));
        }

        /// <summary>
        /// Lowercase, two digits per byte: a 32-byte SHA-256 digest becomes 64 characters.
        /// </summary>
        private static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static byte[] ReadBoundedFile(string path, int limit)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (fs.Length <= 0 || fs.Length > limit) return null;
                    byte[] data = new byte[(int)fs.Length];
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        int read = fs.Read(data, offset, data.Length - offset);
                        if (read <= 0) return null;
                        offset += read;
                    }
                    return data;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps the first 10 bytes of the SHA-256 of the path as 20 hex characters, so blob names
        /// do not contain the protected path.
        /// </summary>
        private static string OpaqueName(string seed)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                var sb = new StringBuilder(20);
                for (int i = 0; i < 10; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static string DerivedSubdir()
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Environment.MachineName + "|" + Environment.UserName + "|vault-dir"));
                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Throws rather than returning, so each caller's catch turns a directory, device, sparse
        /// file, reparse point or offline file at the blob path into a failed commit or restore.
        /// </summary>
        private static void ValidateVaultFileAttributes(string path)
        {
            FileAttributes attrs = File.GetAttributes(path);
            const FileAttributes forbidden = FileAttributes.Directory
                | FileAttributes.Device
                | FileAttributes.SparseFile
                | FileAttributes.ReparsePoint
                | FileAttributes.Offline;
            if ((attrs & forbidden) != 0)
                throw new IOException("Anti-tamper recovery blob is not a local regular file.");
        }

        /// <summary>
        /// Passing null clears the last error after a success.
        /// </summary>
        private void SetLastError(string error)
        {
            lock (_lock) _lastError = error;
        }

        private byte[] WrapEncrypt(byte[] plain)
        {
            return ProtectedData.Protect(plain, VaultEntropy, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Returns null for a null, empty or oversized blob and for any decryption failure, such as
        /// a blob protected with other entropy or on another machine.
        /// </summary>
        private byte[] WrapDecrypt(byte[] blob)
        {
            try
            {
                if (blob == null || blob.Length == 0 || blob.Length > MaxVaultBlobBytes)
                    return null;
                return ProtectedData.Unprotect(blob, VaultEntropy, DataProtectionScope.LocalMachine);
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs once and only stops the watchers; entries and counters stay in place.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        /// <summary>
        /// One registered file: the baseline hash, the captured identity the live file must match,
        /// and the blob holding the baseline. SyncRoot serializes verification, restore and
        /// re-baselining for that file.
        /// </summary>
        private class ProtectedFileEntry
        {
            public string LogicalName { get; set; }
            public string LivePath { get; set; }
            public string VaultPath { get; set; }
            public string LastKnownHash { get; set; }
            public RemediationFileIdentity FileIdentity { get; set; }
            public readonly object SyncRoot = new object();
        }
    }
}
