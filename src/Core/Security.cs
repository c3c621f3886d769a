/*
 * Keeps at most one license-upgrade journal entry in a single DPAPI-protected file, and the whole
 * program holds that one file behind a global named mutex. Every public operation takes the mutex
 * lease and checks that the path has no reparse points or devices and that ACLs pass
 * ProtectedMachineStateStorage. It then works on canonical bytes, so writes and clears act only
 * when the stored bytes still equal what the caller expects. Entries use a fixed binary layout,
 * and a stored file is accepted only if it re-serializes byte for byte. The two classes at the end
 * are plain update property bags.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Quarivio.Core
{
    /// <summary>
    /// Stores one entry at a time. Test instances use CurrentUser protection and invoke a
    /// checkpoint callback at named steps.
    /// </summary>
    internal sealed class LicenseUpgradeJournalStore
    {
        internal const int MaximumPlaintextBytes = 262144;
        /// <summary>
        /// Cap on the protected file, 4096 bytes above MaximumPlaintextBytes (262144 + 4096 =
        /// 266240).
        /// </summary>
        internal const int MaximumStoredBytes = 266240;

        private const int MaximumStringBytes = 4096;
        /// <summary>
        /// Caps the three token and secret fields; every other field gets MaximumStringBytes. Three
        /// fields at 65536 plus thirteen at 4096, plus 64 prefix bytes, 8 magic bytes and 24 tick
        /// bytes, totals 249952, so any valid entry fits MaximumPlaintextBytes.
        /// </summary>
        private const int MaximumSecretBytes = 65536;
        /// <summary>
        /// Written as 8 raw bytes with no length prefix, and compared on read to reject other
        /// layouts.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DXLUJ001");
        /// <summary>
        /// Passed to both Protect and Unprotect, so changing these bytes leaves existing journal
        /// files unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quarivio.LicenseUpgradeJournal.v1");
        /// <summary>
        /// Writes no BOM and throws on invalid UTF-8, so malformed field bytes fail instead of
        /// being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private readonly string _productRoot;
        private readonly string _directory;
        private readonly bool _useCurrentUserAcl;
        private readonly string _mutexName;
        private readonly Action<string> _checkpoint;

        private LicenseUpgradeJournalStore(string productRoot, bool useCurrentUserAcl, Action<string> checkpoint)
        {
            if (string.IsNullOrWhiteSpace(productRoot))
                throw new ArgumentException("A protected license-upgrade root is required.", nameof(productRoot));

            // The full path drives both the checks and the mutex name, so relative spellings of
            // one root end up the same.
            _productRoot = Path.GetFullPath(productRoot);
            // Rejects UNC paths and any colon after the drive letter. For example, "C:\data\x:s"
            // is rejected, while "C:\data" passes because its only colon is at index 1.
            if (_productRoot.StartsWith(@"\\", StringComparison.Ordinal) || _productRoot.IndexOf(':', 2) >= 0)
                throw new IOException("The protected license-upgrade journal requires a local filesystem path.");

            _directory = Path.Combine(_productRoot, "LicenseUpgrade");
            StatePath = Path.Combine(_directory, "candidate.bin");
            _useCurrentUserAcl = useCurrentUserAcl;
            _checkpoint = checkpoint;
            using (var sha = SHA256.Create())
            {
                // Hashing the upper-cased path makes case variants share one lock. "c:\data" and
                // "C:\DATA" both give the same 64-hex-character SHA-256 name. The Global prefix
                // puts the mutex in the namespace shared across sessions.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(StatePath.ToUpperInvariant()));
                _mutexName = @"Global\Quarivio.LicenseUpgradeJournal.v1." + BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        internal string StatePath { get; }

        /// <summary>
        /// Production store under CommonApplicationData\Quarivio. It uses LocalMachine protection
        /// and an Administrators-owned mutex, with no checkpoints.
        /// </summary>
        internal static LicenseUpgradeJournalStore CreateProduction()
        {
            var machine = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrWhiteSpace(machine))
                throw new DirectoryNotFoundException("The machine application-data directory is unavailable.");
            return new LicenseUpgradeJournalStore(Path.Combine(machine, "Quarivio"), false, null);
        }

        /// <summary>
        /// Uses the given root with CurrentUser protection and a mutex owned by the current user.
        /// The optional callback receives each checkpoint name.
        /// </summary>
        internal static LicenseUpgradeJournalStore CreateTest(string scratchRoot, Action<string> checkpoint = null)
        {
            return new LicenseUpgradeJournalStore(scratchRoot, true, checkpoint);
        }

        /// <summary>
        /// Returns Absent when no file exists and Valid with a decoded entry otherwise. Any
        /// exception becomes Invalid with its base message, including a lock timeout, a failed ACL
        /// check or a non-canonical file.
        /// </summary>
        internal LicenseUpgradeJournalReadStatus TryRead(
            out LicenseUpgradeJournalEntry entry,
            out string error
        )
        {
            entry = null;
            error = null;
            byte[] canonical = null;
            try
            {
                using (AcquireLease())
                {
                    ReadCore(out entry, out canonical);
                    return entry == null
                        ? LicenseUpgradeJournalReadStatus.Absent
                        : LicenseUpgradeJournalReadStatus.Valid;
                }
            }
            catch (Exception ex)
            {
                entry = null;
                error = ex.GetBaseException().Message;
                return LicenseUpgradeJournalReadStatus.Invalid;
            }
            finally
            {
                // The canonical bytes are never returned, so they are always wiped here.
                Clear(canonical);
            }
        }

        /// <summary>
        /// Compare-and-swap write. A null expectedEntryOrNull asks for the file to be absent;
        /// otherwise the stored bytes must equal the expected entry's canonical bytes. A false
        /// result raised after the commit step can leave the new file already in place.
        /// </summary>
        internal bool TryWrite(
            LicenseUpgradeJournalEntry expectedEntryOrNull,
            LicenseUpgradeJournalEntry replacement,
            out string error
        )
        {
            error = null;
            byte[] expected = null;
            byte[] canonical = null;
            byte[] current = null;
            byte[] protectedPayload = null;
            byte[] readback = null;
            try
            {
                // Serializing before taking the lock means invalid entries are rejected without
                // touching storage.
                canonical = SerializeCanonical(replacement);
                if (expectedEntryOrNull != null)
                    expected = SerializeCanonical(expectedEntryOrNull);

                using (AcquireLease())
                {
                    LicenseUpgradeJournalEntry existing;
                    // Re-reading under the lease catches changes made since the caller last read
                    // the entry.
                    ReadCore(out existing, out current);
                    RequireMatch(expected, current);
                    // With create set, this may prepare the directories and file before the
                    // protected payload is written.
                    RequireSafeStorage(create: true);
                    Checkpoint("write.before-protect");
                    protectedPayload = ProtectedData.Protect(
                        canonical,
                        Entropy,
                        _useCurrentUserAcl ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine
                    );
                    if (protectedPayload == null || protectedPayload.Length == 0 || protectedPayload.Length > MaximumStoredBytes)
                        throw new InvalidDataException("Protected license-upgrade payload exceeds its size budget.");
                    Checkpoint("write.before-commit");
                    // The bound limits what the storage layer accepts. replaceUntrustedExisting is
                    // false, so a file that fails the storage layer's checks is not overwritten.
                    ProtectedMachineStateStorage.WriteAtomic(
                        StatePath,
                        protectedPayload,
                        MaximumStoredBytes,
                        replaceUntrustedExisting: false,
                        useCurrentUserAcl: _useCurrentUserAcl
                    );
                    Checkpoint("write.after-commit");
                    LicenseUpgradeJournalEntry committed;
                    // Reads the committed file back through the full decode path. The readback
                    // must equal the plaintext that was protected, or the write reports failure.
                    ReadCore(out committed, out readback);
                    if (!ProtectedMachineStateStorage.ConstantEquals(canonical, readback))
                        throw new IOException("Protected license-upgrade journal readback did not match.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                return false;
            }
            finally
            {
                Clear(readback);
                Clear(protectedPayload);
                Clear(current);
                Clear(canonical);
                Clear(expected);
            }
        }

        /// <summary>
        /// Deletes the file only if its canonical bytes still equal expectedEntry. A null
        /// expectedEntry fails in SerializeCanonical before the lock is taken.
        /// </summary>
        internal bool TryClearIfMatching(
            LicenseUpgradeJournalEntry expectedEntry,
            out string error
        )
        {
            error = null;
            byte[] expected = null;
            byte[] current = null;
            try
            {
                expected = SerializeCanonical(expectedEntry);
                using (AcquireLease())
                {
                    LicenseUpgradeJournalEntry existing;
                    ReadCore(out existing, out current);
                    RequireMatch(expected, current);
                    Checkpoint("clear.before-delete");
                    // Checks run again right before the delete, after the checkpoint callback has
                    // had a chance to run.
                    RequireSafeStorage(create: false);
                    File.Delete(StatePath);
                    // After the delete, the path is checked again for reparse points, and then the
                    // file must be gone.
                    RejectReparsePath(StatePath);
                    if (Exists(StatePath))
                        throw new IOException("The protected license-upgrade journal could not be cleared.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                return false;
            }
            finally
            {
                Clear(current);
                Clear(expected);
            }
        }

        /// <summary>
        /// Shared decode path, always called with the lease held. On success the caller owns
        /// canonical and must Clear it. If no file exists, both outputs stay null.
        /// </summary>
        private void ReadCore(out LicenseUpgradeJournalEntry entry, out byte[] canonical)
        {
            entry = null;
            canonical = null;
            byte[] stored = null;
            byte[] plaintext = null;
            byte[] roundTrip = null;
            try
            {
                // The checks run before the existence test, so a reparse point in the path fails
                // instead of reading as absent.
                RequireSafeStorage(create: false);
                if (!Exists(StatePath))
                    return;
                Checkpoint("read.before-open");
                stored = ProtectedMachineStateStorage.ReadExactTrusted(
                    StatePath,
                    MaximumStoredBytes,
                    _useCurrentUserAcl
                );
                // Checked again after the read so that a change to the directories or file during
                // the read is detected.
                RequireSafeStorage(create: false);
                plaintext = ProtectedData.Unprotect(
                    stored,
                    Entropy,
                    _useCurrentUserAcl ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine
                );
                entry = DeserializeCanonical(plaintext);
                roundTrip = SerializeCanonical(entry);
                // Re-serializing and comparing rejects any file whose bytes differ from what
                // SerializeCanonical would produce for the same entry.
                if (!ProtectedMachineStateStorage.ConstantEquals(plaintext, roundTrip))
                    throw new InvalidDataException("The license-upgrade journal encoding is not canonical.");
                // Ownership of the plaintext moves to the caller. Nulling the local stops the
                // finally block from wiping the returned buffer.
                canonical = plaintext;
                plaintext = null;
            }
            finally
            {
                Clear(roundTrip);
                Clear(plaintext);
                Clear(stored);
            }
        }

        /// <summary>
        /// Both null means "expected absent and is absent". Any other pairing is decided by
        /// ConstantEquals, and a mismatch throws an exception asking the caller to reload.
        /// </summary>
        private static void RequireMatch(byte[] expected, byte[] current)
        {
            if (expected == null && current == null)
                return;
            if (!ProtectedMachineStateStorage.ConstantEquals(expected, current))
                throw new IOException("The license-upgrade journal changed. Reload it before continuing.");
        }

        /// <summary>
        /// Layout: Magic, then the 16 strings from Fields, each as an Int32 byte length followed by
        /// UTF-8 bytes, then three Int64 tick counts. BinaryWriter writes these little-endian. The
        /// entry is validated first, so invalid entries never produce bytes.
        /// </summary>
        internal static byte[] SerializeCanonical(LicenseUpgradeJournalEntry entry)
        {
            ValidateEntry(entry);
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output, StrictUtf8, leaveOpen: true))
            {
                writer.Write(Magic);
                foreach (string value in Fields(entry))
                {
                    var bytes = StrictUtf8.GetBytes(value);
                    // Each field's temporary UTF-8 buffer is wiped even if writing it throws.
                    try { writer.Write(bytes.Length); writer.Write(bytes); }
                    finally { Clear(bytes); }
                }
                writer.Write(entry.SourceTokenIssuedAtUtc.Ticks);
                writer.Write(entry.CreatedAtUtc.Ticks);
                // An unfinalized entry stores DateTime.MinValue, whose Ticks are 0. The decoder
                // maps 0 back to MinValue.
                writer.Write(entry.FinalizedAtUtc.Ticks);
                writer.Flush();
                if (output.Length > MaximumPlaintextBytes)
                    throw new InvalidDataException("The license-upgrade journal is oversized.");
                return output.ToArray();
            }
        }

        /// <summary>
        /// Decodes the SerializeCanonical layout strictly. It rejects a wrong magic, bad lengths,
        /// invalid UTF-8, a non-empty reserved field and trailing bytes, then applies
        /// ValidateEntry.
        /// </summary>
        internal static LicenseUpgradeJournalEntry DeserializeCanonical(byte[] bytes)
        {
            // 32 bytes is magic plus the three longs. Input that passes this check but lacks the
            // 16 length prefixes fails later, when the reader runs out of data.
            if (bytes == null || bytes.Length < Magic.Length + 24 || bytes.Length > MaximumPlaintextBytes)
                throw new InvalidDataException("The license-upgrade journal size is invalid.");
            using (var input = new MemoryStream(bytes, writable: false))
            using (var reader = new BinaryReader(input, StrictUtf8, leaveOpen: true))
            {
                if (!ProtectedMachineStateStorage.ConstantEquals(reader.ReadBytes(Magic.Length), Magic))
                    throw new InvalidDataException("The license-upgrade journal version is invalid.");
                var fields = new string[16];
                for (int index = 0; index < fields.Length; index++)
                {
                    int length = reader.ReadInt32();
                    // Every field is capped at MaximumSecretBytes here; the tighter per-field caps
                    // come from ValidateEntry at the end. The remaining-bytes test ensures
                    // ReadBytes returns exactly length bytes.
                    if (length < 0 || length > MaximumSecretBytes || length > input.Length - input.Position)
                        throw new InvalidDataException("The license-upgrade journal field size is invalid.");
                    var value = reader.ReadBytes(length);
                    try { fields[index] = StrictUtf8.GetString(value); }
                    finally { Clear(value); }
                }
                var entry = new LicenseUpgradeJournalEntry
                {
                    Id = fields[0],
                    SourceLicenseKey = fields[1],
                    SourceProtectedToken = fields[2],
                    SourceAuthorityProvenance = fields[3],
                    SourceAuthorityGeneration = fields[4],
                    AuthorityUrl = fields[5],
                    AuthorityEnvironment = fields[6],
                    AuthorityGeneration = fields[7],
                    Username = fields[8],
                    DeviceId = fields[9],
                    ConnectionId = fields[10],
                    HardwareId = fields[11],
                    CandidateLicenseKey = fields[12],
                    ProtectedBootstrapSecret = fields[13],
                    ProtectedCandidateToken = fields[14],
                };
                // Index 15 is reserved and must be empty, so files with content there are refused.
                if (fields[15] != string.Empty)
                    throw new InvalidDataException("Unknown license-upgrade journal extension.");
                entry.SourceTokenIssuedAtUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                entry.CreatedAtUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                long finalized = reader.ReadInt64();
                // Tick 0 decodes to DateTime.MinValue, whose Kind is Unspecified. That keeps the
                // round trip identical to the encoder's output.
                entry.FinalizedAtUtc = finalized == 0
                    ? DateTime.MinValue
                    : new DateTime(finalized, DateTimeKind.Utc);
                if (input.Position != input.Length)
                    throw new InvalidDataException("Trailing license-upgrade journal data.");
                ValidateEntry(entry);
                return entry;
            }
        }

        /// <summary>
        /// The order of this array is the on-disk field order; reordering it changes the file
        /// format. The final empty string is the reserved slot checked at index 15.
        /// </summary>
        private static string[] Fields(LicenseUpgradeJournalEntry entry)
        {
            return new[]
            {
                entry.Id,
                entry.SourceLicenseKey,
                entry.SourceProtectedToken,
                entry.SourceAuthorityProvenance,
                entry.SourceAuthorityGeneration,
                entry.AuthorityUrl,
                entry.AuthorityEnvironment,
                entry.AuthorityGeneration,
                entry.Username,
                entry.DeviceId,
                entry.ConnectionId,
                entry.HardwareId,
                entry.CandidateLicenseKey,
                entry.ProtectedBootstrapSecret,
                entry.ProtectedCandidateToken,
                string.Empty,
            };
        }

        /// <summary>
        /// Throws InvalidDataException on any rule break. Both the encoder and the decoder call
        /// this, so the same rules hold on write and on read.
        /// </summary>
        private static void ValidateEntry(LicenseUpgradeJournalEntry entry)
        {
            Guid id;
            // The Id must be a non-empty GUID in the exact lowercase "D" form that ToString
            // produces; an uppercase spelling fails the round-trip comparison. The times must be
            // UTC, with SourceTokenIssuedAtUtc positive and CreatedAtUtc no earlier than it.
            if (entry == null || !Guid.TryParseExact(entry.Id, "D", out id)
                || id == Guid.Empty || id.ToString("D") != entry.Id
                || entry.SourceTokenIssuedAtUtc.Kind != DateTimeKind.Utc
                || entry.CreatedAtUtc.Kind != DateTimeKind.Utc
                || entry.SourceTokenIssuedAtUtc.Ticks <= 0
                || entry.CreatedAtUtc < entry.SourceTokenIssuedAtUtc
                || entry.FinalizedAtUtc != DateTime.MinValue
                    && (entry.FinalizedAtUtc.Kind != DateTimeKind.Utc
                        || entry.FinalizedAtUtc < entry.CreatedAtUtc
                        || string.IsNullOrEmpty(entry.ProtectedCandidateToken)))
            {
                throw new InvalidDataException("The license-upgrade journal identity or phase is invalid.");
            }

            var fields = Fields(entry);
            for (int index = 0; index < fields.Length; index++)
            {
                // Fields flagged required here (indexes 3, 4, 14 and reserved 15) may be empty;
                // every other field must be non-blank. No field may have leading or trailing
                // whitespace.
                bool required = index == 3 || index == 4 || index == 14 || index == 15;
                // Indexes 2, 13 and 14 are SourceProtectedToken, ProtectedBootstrapSecret and
                // ProtectedCandidateToken.
                int maximum = (index == 2 || index == 13 || index == 14) ? MaximumSecretBytes : MaximumStringBytes;
                string value = fields[index];
                if (value == null || (!required && string.IsNullOrWhiteSpace(value)) || value != value.Trim() || StrictUtf8.GetByteCount(value) > maximum)
                    throw new InvalidDataException("The license-upgrade journal field is invalid.");
                foreach (char ch in value)
                {
                    if (char.IsControl(ch))
                        throw new InvalidDataException("The license-upgrade journal contains control characters.");
                }
            }

            Uri parsed;
            // The candidate key must differ from the source key. AuthorityUrl must be an absolute
            // https URI with no user info, query or fragment.
            if (entry.SourceLicenseKey == entry.CandidateLicenseKey
                || !Uri.TryCreate(entry.AuthorityUrl, UriKind.Absolute, out parsed)
                || parsed.Scheme != Uri.UriSchemeHttps
                || parsed.UserInfo.Length != 0
                || parsed.Query.Length != 0
                || parsed.Fragment.Length != 0)
            {
                throw new InvalidDataException("The license-upgrade journal authority or candidate is invalid.");
            }
        }

        /// <summary>
        /// Opens or creates the named mutex and waits up to 15 seconds for it. The caller must
        /// dispose the returned lease on the acquiring thread, because ReleaseMutex requires the
        /// owning thread.
        /// </summary>
        private IDisposable AcquireLease()
        {
            var security = new MutexSecurity();
            // The mutex ACL has inheritance disabled and grants full control only to LocalSystem
            // and to the owner chosen below.
            security.SetAccessRuleProtection(true, preserveInheritance: false);
            security.AddAccessRule(new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow));
            var owner = _useCurrentUserAcl
                ? WindowsIdentity.GetCurrent().User
                : new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            security.AddAccessRule(new MutexAccessRule(owner, MutexRights.FullControl, AccessControlType.Allow));
            bool created;
            // If the named mutex already exists, the existing object is opened and this security
            // descriptor is not applied to it.
            var mutex = MutexAcl.Create(false, _mutexName, out created, security);
            bool acquired = false;
            try
            {
                try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                    throw new TimeoutException("The protected license-upgrade journal is busy.");
                return new JournalLease(mutex);
            }
            catch
            {
                // If the lease is not returned, the mutex is released if it was acquired and then
                // disposed, so a failed acquire leaves no handle behind.
                if (acquired)
                    mutex.ReleaseMutex();
                mutex.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The directories and the existing file are checked before anything else. With create set,
        /// ProtectedMachineStateStorage.Prepare runs and the path checks are repeated on what it
        /// produced.
        /// </summary>
        private void RequireSafeStorage(bool create)
        {
            RejectReparsePath(StatePath);
            RequireTrustedExistingDirectory(_productRoot);
            RequireTrustedExistingDirectory(_directory);
            // A missing file passes. If it exists, it must be a regular file and pass the file-ACL
            // check.
            if (Exists(StatePath))
            {
                UpdatePipelineGuard.RequireRegularFile(StatePath, "license-upgrade journal");
                if (!ProtectedMachineStateStorage.IsTrustedFileAcl(StatePath, _useCurrentUserAcl))
                    throw new UnauthorizedAccessException("The license-upgrade journal ACL is not trusted.");
            }
            if (!create)
                return;
            ProtectedMachineStateStorage.Prepare(_productRoot, _directory, StatePath, _useCurrentUserAcl);
            RejectReparsePath(StatePath);
            RequireTrustedExistingDirectory(_productRoot);
            RequireTrustedExistingDirectory(_directory);
        }

        /// <summary>
        /// A missing directory passes. An existing one must be a directory, not a reparse point or
        /// device, and must pass the directory-ACL check.
        /// </summary>
        private void RequireTrustedExistingDirectory(string path)
        {
            if (!Exists(path))
                return;
            var attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.Directory) == 0
                || (attrs & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0
                || !ProtectedMachineStateStorage.IsTrustedDirectoryAcl(path, _useCurrentUserAcl))
            {
                throw new UnauthorizedAccessException("The protected license-upgrade directory is not trusted.");
            }
        }

        private static bool Exists(string path)
        {
            // Uses GetAttributes so the test covers both files and directories. Any error other
            // than not-found, such as access denied, propagates to the caller.
            try { File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        /// <summary>
        /// Walks the path from its root one component at a time. For
        /// "C:\ProgramData\Quarivio\LicenseUpgrade\candidate.bin" it checks "C:\ProgramData" first,
        /// then each deeper prefix, and stops at the first missing one.
        /// </summary>
        private static void RejectReparsePath(string path)
        {
            UpdatePipelineGuard.RejectReparseComponents(path);
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root))
                throw new IOException("The journal path has no filesystem root.");
            var current = root;
            var parts = path.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                current = Path.Combine(current, part);
                if (!Exists(current))
                    break;
                var attrs = File.GetAttributes(current);
                if ((attrs & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
                    throw new IOException("The license-upgrade path contains a reparse point or device.");
            }
        }

        /// <summary>
        /// Copied to a local before the null check.
        /// </summary>
        private void Checkpoint(string name)
        {
            var callback = _checkpoint;
            if (callback != null)
                callback(name);
        }

        private static void Clear(byte[] value)
        {
            ProtectedMachineStateStorage.Clear(value);
        }

        /// <summary>
        /// Holds the acquired mutex. Interlocked.Exchange makes Dispose run once, so later calls
        /// return without releasing again.
        /// </summary>
        private sealed class JournalLease : IDisposable
        {
            private Mutex _mutex;
            internal JournalLease(Mutex mutex) { _mutex = mutex; }
            public void Dispose()
            {
                var mutex = Interlocked.Exchange(ref _mutex, null);
                if (mutex == null)
                    return;
                try { mutex.ReleaseMutex(); }
                finally { mutex.Dispose(); }
            }
        }
    }

    /// <summary>
    /// Property bag for update-manifest fields, with no validation or signature logic in this
    /// class.
    /// </summary>
    internal sealed class SignedUpdateManifest
    {
        internal string KeyId { get; set; }
        internal string ReleaseId { get; set; }
        internal long Sequence { get; set; }
        internal string Channel { get; set; }
        internal string Version { get; set; }
        internal string MinimumVersion { get; set; }
        internal long PublishedUnix { get; set; }
        internal long ExpiresUnix { get; set; }
        internal string ArtifactUrl { get; set; }
        internal string Sha256 { get; set; }
        internal long SizeBytes { get; set; }
        internal bool Mandatory { get; set; }
        internal string Notes { get; set; }
        internal string ManifestSha256 { get; set; }
    }

    /// <summary>
    /// Property bag carrying the manifest and signature as base64url strings, alongside update
    /// flags and two timestamps. It holds no logic.
    /// </summary>
    internal sealed class PendingUpdateEnvelope
    {
        internal bool HasUpdate { get; set; }
        internal bool RequiresFullInstaller { get; set; }
        internal string ManifestBase64Url { get; set; }
        internal string SignatureBase64Url { get; set; }
        internal long AuthorizationExpiresUnix { get; set; }
        internal long ServerUnix { get; set; }
    }
}
