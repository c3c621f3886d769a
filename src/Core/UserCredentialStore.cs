using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.Json;
using Quarivio.Identity;

namespace Quarivio.Core
{
    /// <summary>
    /// The local account store ("protected credential vault"): one record per account holding a
    /// PBKDF2 verifier (never the password), the role, the hardware id the account is bound to
    /// and the lockout state. The vault is one file under the machine's program data, rewritten
    /// whole through a temporary file and an atomic rename. Every operation re-reads the file, so
    /// a change made by another process is seen at once; a file that cannot be read or parsed
    /// makes the store unavailable rather than empty, so a damaged vault never looks like a fresh
    /// device. Accounts are bound to the device's hardware id at their first successful sign-in.
    /// </summary>
    public class UserCredentialStore
    {
        /// <summary>Wrong passwords in a row that lock an account until an account manager unlocks it.</summary>
        internal const int MaximumFailedAttempts = 5;
        private const int VaultVersion = 1;
        private const string VaultFileName = "credentials.vault";
        /// <summary>The vault never holds more than this, so a damaged or hostile file cannot grow reads.</summary>
        private const int MaximumVaultBytes = 4 * 1024 * 1024;

        private readonly object _lock = new object();
        private readonly string _vaultPath;
        private readonly Func<string> _currentHwid;
        private readonly AdminAuthenticator _hasher = new AdminAuthenticator();
        private bool _lastWriteFailed;

        public UserCredentialStore()
            : this(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Quarivio"),
                ReadLocalHardwareId)
        {
        }

        internal UserCredentialStore(string directory, Func<string> currentHwid)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A vault directory is required.", nameof(directory));
            _vaultPath = Path.Combine(directory, VaultFileName);
            _currentHwid = currentHwid ?? throw new ArgumentNullException(nameof(currentHwid));
        }

        /// <summary>
        /// True when the vault can be read (an absent vault counts as readable and empty) and the
        /// last write did not fail.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                lock (_lock)
                {
                    return !_lastWriteFailed && TryLoadLocked(out _);
                }
            }
        }

        /// <summary>
        /// What the owner-provisioning preflight reports about this vault: unconfigured, holding
        /// accounts, left mid-write (its temporary file remains), or unreadable.
        /// </summary>
        internal CredentialVaultProbeState ProbeVaultState()
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records)) return CredentialVaultProbeState.CorruptOrUntrusted;
                if (File.Exists(_vaultPath + ".tmp")) return CredentialVaultProbeState.RecoveryRequired;
                return records.Count == 0 ? CredentialVaultProbeState.Empty : CredentialVaultProbeState.HasAccounts;
            }
        }

        // ------------------------------------------------------------ account records

        public bool UserExists(string username)
        {
            lock (_lock)
            {
                return TryLoadLocked(out var records) && FindLocked(records, username) != null;
            }
        }

        /// <summary>Returns a copy of the account, or null; the caller wipes it with ClearAccountSnapshot.</summary>
        public UserAccount GetUser(string username)
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records)) return null;
                var record = FindLocked(records, username);
                return record == null ? null : ToAccount(record);
            }
        }

        public IEnumerable<UserAccount> ListUsers()
        {
            var result = new List<UserAccount>();
            lock (_lock)
            {
                if (!TryLoadLocked(out var records)) return result;
                foreach (var record in records) result.Add(ToAccount(record));
            }
            return result;
        }

        /// <summary>
        /// Creates a new, still unbound account. Fails when the name is not a valid username, is
        /// already taken, the password is outside the accepted length, or the vault cannot be
        /// written.
        /// </summary>
        public bool CreateUser(string username, string password, UserRole role)
        {
            lock (_lock)
            {
                if (!UsernameIdentity.TryNormalize(username, out var displayName, out _)) return false;
                if (!TryLoadLocked(out var records) || FindLocked(records, displayName) != null) return false;
                if (!TryCreateRecord(displayName, password, role, false, out var record)) return false;
                records.Add(record);
                return TrySaveLocked(records);
            }
        }

        /// <summary>
        /// Writes a fresh account under this name, replacing any existing one (its binding and
        /// lockout state go with it). sharedCredential marks a device service account that is not
        /// one person's sign-in.
        /// </summary>
        public bool AddOrReplaceUser(string username, string password, UserRole role, bool sharedCredential)
        {
            lock (_lock)
            {
                if (!UsernameIdentity.TryNormalize(username, out var displayName, out _)) return false;
                if (!TryLoadLocked(out var records)) return false;
                if (!TryCreateRecord(displayName, password, role, sharedCredential, out var record)) return false;
                var existing = FindLocked(records, displayName);
                if (existing != null) records.Remove(existing);
                records.Add(record);
                return TrySaveLocked(records);
            }
        }

        /// <summary>
        /// Puts back the account exactly as a GetUser copy recorded it, or removes the account when
        /// there was none before (previous is null).
        /// </summary>
        public void RestoreAccountSnapshot(string username, UserAccount previous)
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records))
                    throw new CredentialStoreUnavailableException("The protected credential vault is unavailable.");
                var existing = FindLocked(records, username);
                if (existing != null) records.Remove(existing);
                if (previous != null) records.Add(FromAccount(previous));
                if (!TrySaveLocked(records))
                    throw new CredentialStoreUnavailableException("The protected credential vault could not be saved.");
            }
        }

        public bool RemoveUser(string username)
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records)) return false;
                var existing = FindLocked(records, username);
                if (existing == null) return false;
                records.Remove(existing);
                return TrySaveLocked(records);
            }
        }

        /// <summary>
        /// Removes an ordinary account only: the stored name must match exactly, the stored role
        /// must still be the one the caller saw, and that role must not be Manager or Owner.
        /// </summary>
        public bool TryRemoveNonPrivilegedUser(string username, UserRole expectedRole, out string error)
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records))
                {
                    error = "The protected credential vault is unavailable.";
                    return false;
                }
                var existing = FindLocked(records, username);
                if (existing == null || !string.Equals(existing.Username, username, StringComparison.Ordinal))
                {
                    error = "The local account was not found.";
                    return false;
                }
                if (existing.Role != expectedRole)
                {
                    error = "The local account's role changed.";
                    return false;
                }
                if (IsPrivileged(existing.Role))
                {
                    error = "Manager and Owner accounts cannot be removed here.";
                    return false;
                }
                records.Remove(existing);
                if (!TrySaveLocked(records))
                {
                    error = "The protected credential vault could not be saved.";
                    return false;
                }
                error = null;
                return true;
            }
        }

        /// <summary>Clears the account's device binding so its next sign-in binds it again.</summary>
        public bool ResetHwidBinding(string username)
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records)) return false;
                var existing = FindLocked(records, username);
                if (existing == null) return false;
                existing.BoundHwid = string.Empty;
                existing.ClaimedAt = DateTime.MinValue;
                return TrySaveLocked(records);
            }
        }

        public bool UnlockUser(string username)
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records)) return false;
                var existing = FindLocked(records, username);
                if (existing == null) return false;
                existing.IsLocked = false;
                existing.FailedAttempts = 0;
                return TrySaveLocked(records);
            }
        }

        /// <summary>
        /// Commits the role the licensing authority reports for this exact, non-shared account
        /// bound to boundHwid. committed is a copy of the account as stored afterwards.
        /// </summary>
        internal bool TryApplyServerAuthoritativeRole(
            string username, string boundHwid, UserRole serverRole,
            out UserAccount committed, out string error)
        {
            committed = null;
            lock (_lock)
            {
                if (!Enum.IsDefined(typeof(UserRole), serverRole))
                {
                    error = "The server role is outside the supported range.";
                    return false;
                }
                if (!TryLoadLocked(out var records))
                {
                    error = "The protected credential vault is unavailable.";
                    return false;
                }
                var existing = FindLocked(records, username);
                if (existing == null ||
                    !string.Equals(existing.Username, username, StringComparison.Ordinal) ||
                    existing.SharedCredential ||
                    string.IsNullOrWhiteSpace(existing.BoundHwid) ||
                    !string.Equals(existing.BoundHwid, boundHwid, StringComparison.OrdinalIgnoreCase))
                {
                    error = "The protected local account no longer matches the server-bound session.";
                    return false;
                }
                existing.Role = serverRole;
                if (!TrySaveLocked(records))
                {
                    error = "The protected credential vault could not be saved.";
                    return false;
                }
                if (!TryLoadLocked(out var reloaded) ||
                    !(FindLocked(reloaded, username) is UserAccount stored) ||
                    stored.Role != serverRole)
                {
                    error = "The committed server role could not be confirmed.";
                    return false;
                }
                committed = ToAccount(stored);
                error = null;
                return true;
            }
        }

        /// <summary>Wipes the secret-bearing arrays of an account copy.</summary>
        public static void ClearAccountSnapshot(UserAccount account)
        {
            if (account == null) return;
            if (account.Salt != null) Array.Clear(account.Salt, 0, account.Salt.Length);
            if (account.Hash != null) Array.Clear(account.Hash, 0, account.Hash.Length);
            account.Salt = null;
            account.Hash = null;
        }

        // ------------------------------------------------------------ sign-in

        /// <summary>
        /// Interactive sign-in. A locked account is refused before its password is checked; each
        /// wrong password counts toward the lockout. A correct password for an account bound to
        /// another device is refused; an unbound account is bound to this device.
        /// </summary>
        public LoginAttempt VerifyDetailed(string username, string password)
        {
            return Verify(username, password, countFailure: true);
        }

        /// <summary>
        /// Sign-in with a remembered password. An untrusted remembered entry (one not saved on this
        /// device) is refused without a check, and a stale remembered password does not count
        /// toward the lockout; otherwise the rules of VerifyDetailed apply.
        /// </summary>
        public LoginAttempt VerifyRemembered(string username, string password, bool isTrusted)
        {
            if (!isTrusted)
            {
                return new LoginAttempt
                {
                    Result = LoginVerifyResult.InvalidCredentials,
                    Detail = "The remembered sign-in was not saved on this device."
                };
            }
            return Verify(username, password, countFailure: false);
        }

        private LoginAttempt Verify(string username, string password, bool countFailure)
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records))
                    return Attempt(LoginVerifyResult.StoreUnavailable, "The protected credential vault is unavailable.");
                var record = FindLocked(records, username);
                if (record == null)
                    return Attempt(LoginVerifyResult.InvalidCredentials, "Invalid credentials.");
                if (record.IsLocked)
                    return Attempt(LoginVerifyResult.AccountLocked, "The account is locked.");

                if (!_hasher.VerifyCredential(ToBlob(record), password))
                {
                    if (countFailure)
                    {
                        record.FailedAttempts++;
                        if (record.FailedAttempts >= MaximumFailedAttempts) record.IsLocked = true;
                        if (!TrySaveLocked(records))
                            return Attempt(LoginVerifyResult.StoreUnavailable, "The failed attempt could not be recorded.");
                    }
                    return Attempt(LoginVerifyResult.InvalidCredentials, "Invalid credentials.");
                }

                string localHwid = SafeCurrentHardwareId();
                if (localHwid.Length == 0)
                    return Attempt(LoginVerifyResult.HwidMismatch, "This device's hardware identity is unavailable.");
                bool claimed = false;
                if (string.IsNullOrEmpty(record.BoundHwid))
                {
                    record.BoundHwid = localHwid;
                    record.ClaimedAt = DateTime.UtcNow;
                    claimed = true;
                }
                else if (!string.Equals(record.BoundHwid, localHwid, StringComparison.OrdinalIgnoreCase))
                {
                    return Attempt(LoginVerifyResult.HwidMismatch, "The account is bound to another device.");
                }

                record.FailedAttempts = 0;
                record.LastLoginAt = DateTime.UtcNow;
                if (!TrySaveLocked(records))
                    return Attempt(LoginVerifyResult.StoreUnavailable, "The sign-in could not be committed to the vault.");
                return new LoginAttempt
                {
                    Result = LoginVerifyResult.Success,
                    User = ToAccount(record),
                    ClaimedThisLogin = claimed
                };
            }
        }

        private static LoginAttempt Attempt(LoginVerifyResult result, string detail)
        {
            return new LoginAttempt { Result = result, Detail = detail };
        }

        // ------------------------------------------------------------ re-authentication

        /// <summary>
        /// Checks, without a password, that the signed-in account may still use fleet management:
        /// a non-shared Manager or Owner, not locked, bound to expectedBoundHwid, on that device.
        /// </summary>
        internal ElevationVerification ValidateElevationIdentity(
            string username, string expectedBoundHwid, string currentHwid)
        {
            return CheckIdentity(username, null, expectedBoundHwid, currentHwid, requirePrivilege: true);
        }

        internal ElevationVerification VerifyForElevation(
            string username, SecureString password, string expectedBoundHwid, string currentHwid)
        {
            return CheckIdentity(username, password, expectedBoundHwid, currentHwid, requirePrivilege: true);
        }

        /// <summary>
        /// The same identity check for an action on the signed-in account itself, open to any role.
        /// </summary>
        internal ElevationVerification ValidateCurrentAccountActionIdentity(
            string username, string expectedBoundHwid, string currentHwid)
        {
            return CheckIdentity(username, null, expectedBoundHwid, currentHwid, requirePrivilege: false);
        }

        internal ElevationVerification VerifyForCurrentAccountAction(
            string username, SecureString password, string expectedBoundHwid, string currentHwid)
        {
            return CheckIdentity(username, password, expectedBoundHwid, currentHwid, requirePrivilege: false);
        }

        /// <summary>
        /// A null password checks identity only. The password is checked last, so an account that
        /// is no longer eligible is refused without a password check.
        /// </summary>
        private ElevationVerification CheckIdentity(
            string username, SecureString password, string expectedBoundHwid, string currentHwid,
            bool requirePrivilege)
        {
            lock (_lock)
            {
                if (!TryLoadLocked(out var records))
                    return Elevation(ElevationVerifyResult.StoreUnavailable, "The protected credential vault is unavailable.");
                var record = FindLocked(records, username);
                if (record == null || !string.Equals(record.Username, username, StringComparison.Ordinal))
                    return Elevation(ElevationVerifyResult.IdentityChanged, "The signed-in account no longer exists. Sign in again.");
                if (requirePrivilege && (!IsPrivileged(record.Role) || record.SharedCredential))
                    return Elevation(ElevationVerifyResult.NotEligible, "A non-shared Manager or Owner account is required.");
                if (record.IsLocked)
                    return Elevation(ElevationVerifyResult.AccountLocked, "The account is locked.");
                if (string.IsNullOrWhiteSpace(record.BoundHwid) ||
                    !string.Equals(record.BoundHwid, expectedBoundHwid, StringComparison.OrdinalIgnoreCase))
                    return Elevation(ElevationVerifyResult.IdentityChanged, "The account's device binding changed. Sign in again.");
                if (string.IsNullOrWhiteSpace(currentHwid) ||
                    !string.Equals(record.BoundHwid, currentHwid, StringComparison.OrdinalIgnoreCase))
                    return Elevation(ElevationVerifyResult.HwidMismatch, "The account is bound to another device.");
                if (password != null && !VerifySecurePassword(record, password))
                    return Elevation(ElevationVerifyResult.InvalidCredentials, "The password was not accepted.");
                return new ElevationVerification
                {
                    Result = ElevationVerifyResult.Success,
                    Username = record.Username,
                    Role = record.Role,
                    BoundHwid = record.BoundHwid
                };
            }
        }

        private static ElevationVerification Elevation(ElevationVerifyResult result, string detail)
        {
            return new ElevationVerification { Result = result, Detail = detail };
        }

        private bool VerifySecurePassword(UserAccount record, SecureString password)
        {
            IntPtr buffer = IntPtr.Zero;
            char[] chars = null;
            try
            {
                buffer = Marshal.SecureStringToGlobalAllocUnicode(password);
                chars = new char[password.Length];
                Marshal.Copy(buffer, chars, 0, chars.Length);
                return _hasher.VerifyCredential(ToBlob(record), new string(chars));
            }
            finally
            {
                if (chars != null) Array.Clear(chars, 0, chars.Length);
                if (buffer != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(buffer);
            }
        }

        private static bool IsPrivileged(UserRole role)
        {
            return role == UserRole.Manager || role == UserRole.Owner;
        }

        // ------------------------------------------------------------ vault file

        private bool TryCreateRecord(string displayName, string password, UserRole role, bool sharedCredential,
            out UserAccount record)
        {
            record = null;
            if (!Enum.IsDefined(typeof(UserRole), role)) return false;
            AdminCredentialBlob blob;
            try { blob = _hasher.CreateCredential(password); }
            catch (ArgumentException) { return false; }
            record = new UserAccount
            {
                Username = displayName,
                Salt = (byte[])blob.Salt.Clone(),
                Hash = (byte[])blob.Hash.Clone(),
                Iterations = blob.Iterations,
                Role = role,
                CreatedAt = DateTime.UtcNow,
                LastLoginAt = DateTime.MinValue,
                BoundHwid = string.Empty,
                ClaimedAt = DateTime.MinValue,
                SharedCredential = sharedCredential
            };
            Array.Clear(blob.Hash, 0, blob.Hash.Length);
            return true;
        }

        private static UserAccount FindLocked(List<UserAccount> records, string username)
        {
            if (!UsernameIdentity.TryNormalize(username, out _, out var key)) return null;
            foreach (var record in records)
            {
                if (UsernameIdentity.TryNormalize(record.Username, out _, out var recordKey) &&
                    string.Equals(recordKey, key, StringComparison.Ordinal))
                {
                    return record;
                }
            }
            return null;
        }

        private bool TryLoadLocked(out List<UserAccount> records)
        {
            records = null;
            try
            {
                if (!File.Exists(_vaultPath))
                {
                    records = new List<UserAccount>();
                    return true;
                }
                var info = new FileInfo(_vaultPath);
                if (info.Length <= 0 || info.Length > MaximumVaultBytes) return false;
                var document = JsonSerializer.Deserialize<VaultDocument>(File.ReadAllBytes(_vaultPath));
                if (document == null || document.Version != VaultVersion || document.Users == null) return false;
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var record in document.Users)
                {
                    // A record that is not well formed, or a second record for one name, means the
                    // vault was damaged; none of it is trusted.
                    if (record == null ||
                        !UsernameIdentity.TryNormalize(record.Username, out var displayName, out var key) ||
                        !string.Equals(displayName, record.Username, StringComparison.Ordinal) ||
                        !keys.Add(key) ||
                        !Enum.IsDefined(typeof(UserRole), record.Role) ||
                        record.Salt?.Length != AdminAuthenticator.SaltLen ||
                        record.Hash?.Length != AdminAuthenticator.HashLen ||
                        record.FailedAttempts < 0)
                    {
                        return false;
                    }
                    record.BoundHwid ??= string.Empty;
                }
                records = document.Users;
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (JsonException) { return false; }
            catch (NotSupportedException) { return false; }
        }

        private bool TrySaveLocked(List<UserAccount> records)
        {
            string temporary = _vaultPath + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_vaultPath));
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new VaultDocument
                {
                    Version = VaultVersion,
                    Users = records
                });
                if (bytes.Length > MaximumVaultBytes) throw new IOException("The credential vault exceeds its size limit.");
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                File.Move(temporary, _vaultPath, true);
                _lastWriteFailed = false;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
            {
                _lastWriteFailed = true;
                try { File.Delete(temporary); } catch { }
                return false;
            }
        }

        private static AdminCredentialBlob ToBlob(UserAccount record)
        {
            return new AdminCredentialBlob
            {
                Salt = (byte[])record.Salt.Clone(),
                Hash = (byte[])record.Hash.Clone(),
                Iterations = record.Iterations
            };
        }

        /// <summary>
        /// The store hands out and takes in copies with their own secret arrays, since callers
        /// wipe theirs (ClearAccountSnapshot).
        /// </summary>
        private static UserAccount ToAccount(UserAccount record)
        {
            return new UserAccount
            {
                Username = record.Username,
                Salt = (byte[])record.Salt.Clone(),
                Hash = (byte[])record.Hash.Clone(),
                Iterations = record.Iterations,
                Role = record.Role,
                CreatedAt = record.CreatedAt,
                LastLoginAt = record.LastLoginAt,
                FailedAttempts = record.FailedAttempts,
                IsLocked = record.IsLocked,
                BoundHwid = record.BoundHwid ?? string.Empty,
                ClaimedAt = record.ClaimedAt,
                SharedCredential = record.SharedCredential
            };
        }

        private static UserAccount FromAccount(UserAccount account)
        {
            if (account.Salt == null || account.Hash == null)
                throw new ArgumentException("The account copy was already wiped.", nameof(account));
            return ToAccount(account);
        }

        private string SafeCurrentHardwareId()
        {
            try { return (_currentHwid() ?? string.Empty).Trim(); }
            catch { return string.Empty; }
        }

        private static string ReadLocalHardwareId()
        {
            return new AdminAuthenticator().GetLocalHardwareIdentity()?.HardwareId ?? string.Empty;
        }

        private sealed class VaultDocument
        {
            public int Version { get; set; }
            public List<UserAccount> Users { get; set; }
        }
    }
}
