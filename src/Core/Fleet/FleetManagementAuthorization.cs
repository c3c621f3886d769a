/*
 * Gates fleet-management changes behind a signed-in, non-shared Manager or Owner account that is
 * bound to a hardware id, plus a short password-confirmed lease. BindAuthenticatedSession records
 * the session. TryBeginLease re-validates it, checks the per-user and global failure lockouts,
 * verifies the password through the credential store and, on success, opens a five-minute lease.
 * TryGetFreshLease then re-checks both the session and the lease before a change. All state sits
 * behind one lock, and every helper ending in Locked expects the caller to hold it. Expiry and
 * lockouts run on a monotonic tick counter, while the UTC expiry is only carried on the returned
 * actor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core.Fleet
{
    internal sealed class FleetManagementAuthorization
    {
        /// <summary>
        /// Failed password attempts per user; reaching this count locks that user's bucket for
        /// FailedAttemptLockout.
        /// </summary>
        internal const int MaximumFailedAttempts = 5;
        /// <summary>
        /// Failures counted across all users; reaching this count locks every user out, whichever
        /// account failed.
        /// </summary>
        internal const int MaximumGlobalFailedAttempts = 10;
        /// <summary>
        /// Expiry is enforced on the monotonic counter; the UTC clock only stamps ExpiresAtUtc on
        /// the actor.
        /// </summary>
        internal static readonly TimeSpan LeaseLifetime = TimeSpan.FromMinutes(5);
        internal static readonly TimeSpan FailedAttemptLockout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Process-wide instance wired to the real UTC clock, the Stopwatch tick counter and the
        /// local hardware id; the constructor parameters let other code supply its own clocks and
        /// hardware id source.
        /// </summary>
        private static readonly FleetManagementAuthorization Shared =
            new FleetManagementAuthorization(() => DateTime.UtcNow,
                Stopwatch.GetTimestamp, Stopwatch.Frequency,
                ReadCurrentHardwareId);
        internal static FleetManagementAuthorization Current { get { return Shared; } }

        private readonly object _lock = new object();
        private readonly Func<DateTime> _utcNow;
        private readonly Func<long> _monotonicTimestamp;
        private readonly long _monotonicFrequency;
        private readonly Func<string> _currentHwid;
        /// <summary>
        /// Keyed by NormalizeBucketKey output, and the case-insensitive comparer folds case a
        /// second time. GetOrCreateUserBucketLocked keeps it near 256 entries.
        /// </summary>
        private readonly Dictionary<string, FailedAttemptBucket> _failedAttemptsByUser = new Dictionary<string, FailedAttemptBucket>(StringComparer.OrdinalIgnoreCase);
        private readonly FailedAttemptBucket _globalFailedAttempts = new FailedAttemptBucket();
        /// <summary>
        /// Session fields are set by BindAuthenticatedSession and cleared together by
        /// ClearAuthenticatedSessionLocked; a null store or empty username means no one is signed
        /// in.
        /// </summary>
        private UserCredentialStore _store;
        private string _sessionUsername;
        private UserRole _sessionRole;
        private string _sessionBoundHwid;
        private bool _sessionSharedCredential;
        /// <summary>
        /// Lease fields only count while _leaseNonce is non-null and _leaseExpiresAtMonotonic is
        /// still ahead of the counter.
        /// </summary>
        private string _leaseUsername;
        private UserRole _leaseRole;
        private string _leaseBoundHwid;
        private DateTime _leaseExpiresAtUtc = DateTime.MinValue;
        private long _leaseExpiresAtMonotonic;
        /// <summary>
        /// Holds 32 random bytes per lease. Within this class it is only checked for presence and
        /// length, and it is zeroed when the lease is cleared.
        /// </summary>
        private byte[] _leaseNonce;

        internal FleetManagementAuthorization(
            Func<DateTime> utcNow,
            Func<long> monotonicTimestamp,
            long monotonicFrequency,
            Func<string> currentHwid)
        {
            _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
            _monotonicTimestamp = monotonicTimestamp ?? throw new ArgumentNullException(nameof(monotonicTimestamp));
            // The frequency divides tick counts in TimeRemaining and in the lockout seconds, so
            // zero or a negative value would break every conversion.
            if (monotonicFrequency <= 0) throw new ArgumentOutOfRangeException(nameof(monotonicFrequency));
            _monotonicFrequency = monotonicFrequency;
            _currentHwid = currentHwid ?? throw new ArgumentNullException(nameof(currentHwid));
        }

        internal void BindAuthenticatedSession(UserAccount authenticatedUser, UserCredentialStore store)
        {
            lock (_lock)
            {
                // The previous session and its lease are dropped first, so a null user or store
                // leaves the object fully signed out rather than keeping the old identity.
                ClearAuthenticatedSessionLocked();
                if (authenticatedUser == null || store == null) return;
                _store = store;
                _sessionUsername = authenticatedUser.Username ?? string.Empty;
                _sessionRole = authenticatedUser.Role;
                _sessionBoundHwid = authenticatedUser.BoundHwid ?? string.Empty;
                _sessionSharedCredential = authenticatedUser.SharedCredential;
            }
        }

        internal void ClearAuthenticatedSession()
        {
            lock (_lock) { ClearAuthenticatedSessionLocked(); }
        }

        /// <summary>
        /// Returns the signed-in identity without requiring a password lease; ExpiresAtUtc is
        /// DateTime.MinValue to show that no lease backs it.
        /// </summary>
        internal bool TryGetBoundActor(out FleetManagementLeaseActor actor, out string error)
        {
            lock (_lock)
            {
                actor = null;
                ElevationVerification identity;
                if (!TryValidateSignedInActorLocked(out identity, out error)) return false;
                actor = BuildActor(identity, DateTime.MinValue);
                return true;
            }
        }

        internal bool TryBeginLease(
            SecureString password,
            out FleetManagementLeaseActor actor,
            out string error)
        {
            lock (_lock)
            {
                actor = null;
                ElevationVerification identity;
                if (!TryValidateSignedInActorLocked(out identity, out error)) return false;
                // One tick reading is reused for the lockout checks, the failure records and the
                // lease expiry, so all of them agree on the same instant.
                long monotonicNow = _monotonicTimestamp();
                string userKey = NormalizeBucketKey(_sessionUsername);
                FailedAttemptBucket userBucket = GetOrCreateUserBucketLocked(userKey, monotonicNow);
                int userRemaining;
                // Both buckets are checked even when the user bucket is locked, because an expired
                // lockout is reset as a side effect; the longer of the two waits is reported.
                bool userLocked = TryGetLockoutRemainingSecondsLocked(userBucket, monotonicNow, out userRemaining);
                int globalRemaining;
                bool globalLocked = TryGetLockoutRemainingSecondsLocked(_globalFailedAttempts, monotonicNow, out globalRemaining);
                if (userLocked || globalLocked)
                {
                    int remaining = Math.Max(userRemaining, globalRemaining);
                    error = "Too many unsuccessful attempts. Try again in " + remaining.ToString() + " seconds.";
                    return false;
                }

                // Only reached when neither bucket is locked, so a locked-out user gets no
                // password check at all.
                ElevationVerification verified = _store.VerifyForElevation(_sessionUsername, password, _sessionBoundHwid,
                    SafeCurrentHardwareId());
                if (verified.Result != ElevationVerifyResult.Success)
                {
                    // Only a rejected password counts toward throttling. Both buckets advance
                    // together, and reaching either threshold triggers the lockout.
                    if (verified.Result == ElevationVerifyResult.InvalidCredentials)
                    {
                        bool userLockNow = RecordFailureLocked(userBucket, MaximumFailedAttempts, monotonicNow);
                        bool globalLockNow = RecordFailureLocked(_globalFailedAttempts,
                            MaximumGlobalFailedAttempts, monotonicNow);
                        if (userLockNow || globalLockNow)
                        {
                            error = "Too many unsuccessful attempts. Try again in five minutes.";
                        }
                        else
                        {
                            // Reports the nearer of the two limits. Example: 1 user failure and 8
                            // global failures give min(5 - 1, 10 - 8) = 2 remaining.
                            int remaining = Math.Min(MaximumFailedAttempts - userBucket.Failures,
                                MaximumGlobalFailedAttempts - _globalFailedAttempts.Failures);
                            error = (verified.Detail ?? "The password was not accepted.") + " " +
                                remaining.ToString() + " attempt" + (remaining == 1 ? " remains." : "s remain.");
                        }
                    }
                    else
                    {
                        // Do not count account/hardware eligibility failures as
                        // password throttling attempts, but still close the now
                        // invalid authenticated session.
                        error = verified.Detail ?? "The signed-in account is no longer eligible.";
                        ClearAuthenticatedSessionLocked();
                    }
                    return false;
                }
                // The store's answer must match both the identity validated at the start and the
                // current session fields. A mismatch means the account changed between the two
                // checks, so the whole session is dropped.
                if (!SameIdentity(identity, verified) ||
                    !string.Equals(_sessionUsername, verified.Username, StringComparison.Ordinal) ||
                    _sessionRole != verified.Role ||
                    !string.Equals(_sessionBoundHwid, verified.BoundHwid, StringComparison.OrdinalIgnoreCase))
                {
                    error = "The signed-in identity changed during verification. Sign in again.";
                    ClearAuthenticatedSessionLocked();
                    return false;
                }

                // Any earlier lease is zeroed before the new one replaces it.
                ClearLeaseLocked();
                _leaseUsername = verified.Username;
                _leaseRole = verified.Role;
                _leaseBoundHwid = verified.BoundHwid;
                _leaseExpiresAtUtc = _utcNow().Add(LeaseLifetime);
                // With a counter of 10,000,000 ticks per second, five minutes adds 3,000,000,000
                // ticks to monotonicNow.
                _leaseExpiresAtMonotonic = AddMonotonicDuration(monotonicNow, LeaseLifetime);
                _leaseNonce = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(_leaseNonce);
                // A correct password clears both this user's count and the global count, which
                // restores the full allowance for every account.
                ResetFailureBucketLocked(userBucket);
                ResetFailureBucketLocked(_globalFailedAttempts);
                actor = BuildActor(verified, _leaseExpiresAtUtc);
                error = null;
                return true;
            }
        }

        /// <summary>
        /// The session is re-validated against the store on every call. The lease must exist, must
        /// not have expired on the monotonic clock, and must carry the same username, role and
        /// hardware id.
        /// </summary>
        internal bool TryGetFreshLease(out FleetManagementLeaseActor actor, out string error)
        {
            lock (_lock)
            {
                actor = null;
                ElevationVerification identity;
                if (!TryValidateSignedInActorLocked(out identity, out error)) return false;
                long monotonicNow = _monotonicTimestamp();
                // An absent or expired lease is cleared here, so later calls and TimeRemaining see
                // no lease.
                if (_leaseNonce == null || _leaseNonce.Length != 32 || _leaseExpiresAtMonotonic <= monotonicNow)
                {
                    ClearLeaseLocked();
                    error = "Password verification is required for this fleet-management change.";
                    return false;
                }
                if (!string.Equals(_leaseUsername, identity.Username, StringComparison.Ordinal) ||
                    _leaseRole != identity.Role ||
                    !string.Equals(_leaseBoundHwid, identity.BoundHwid, StringComparison.OrdinalIgnoreCase))
                {
                    error = "The signed-in identity changed. Sign in again.";
                    ClearAuthenticatedSessionLocked();
                    return false;
                }
                actor = BuildActor(identity, _leaseExpiresAtUtc);
                error = null;
                return true;
            }
        }

        /// <summary>
        /// Computed from the monotonic counter, so wall-clock changes neither extend nor shorten
        /// it; it is zero when there is no lease or the lease has expired.
        /// </summary>
        internal TimeSpan TimeRemaining
        {
            get
            {
                lock (_lock)
                {
                    if (_leaseNonce == null) return TimeSpan.Zero;
                    long remaining = _leaseExpiresAtMonotonic - _monotonicTimestamp();
                    if (remaining <= 0) return TimeSpan.Zero;
                    return TimeSpan.FromSeconds((double)remaining / _monotonicFrequency);
                }
            }
        }

        /// <summary>
        /// Failures are cleaned up at three levels. With no session, everything is cleared. A role,
        /// shared-credential or missing-binding problem drops only the lease and keeps the session.
        /// A store rejection or mismatch drops the whole session.
        /// </summary>
        private bool TryValidateSignedInActorLocked(
            out ElevationVerification identity, out string error)
        {
            identity = null;
            if (_store == null || string.IsNullOrEmpty(_sessionUsername))
            {
                error = "No signed-in account is available. Sign in again.";
                ClearAuthenticatedSessionLocked();
                return false;
            }
            if ((_sessionRole != UserRole.Manager && _sessionRole != UserRole.Owner) ||
                _sessionSharedCredential || string.IsNullOrEmpty(_sessionBoundHwid))
            {
                error = "A non-shared Manager or Owner account bound to this device is required.";
                ClearLeaseLocked();
                return false;
            }
            string currentHwid = SafeCurrentHardwareId();
            // The store is asked on every call, so an account that changed after sign-in is caught
            // at the next check.
            identity = _store.ValidateElevationIdentity(_sessionUsername, _sessionBoundHwid, currentHwid);
            if (identity.Result != ElevationVerifyResult.Success ||
                !string.Equals(identity.Username, _sessionUsername, StringComparison.Ordinal) ||
                identity.Role != _sessionRole ||
                !string.Equals(identity.BoundHwid, _sessionBoundHwid, StringComparison.OrdinalIgnoreCase))
            {
                error = identity.Detail ?? "The signed-in account is no longer eligible.";
                ClearAuthenticatedSessionLocked();
                identity = null;
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Usernames compare ordinally and hardware ids case-insensitively, matching the other
        /// identity checks in this class.
        /// </summary>
        private static bool SameIdentity(ElevationVerification first, ElevationVerification second)
        {
            return first != null && second != null &&
                string.Equals(first.Username, second.Username, StringComparison.Ordinal) &&
                first.Role == second.Role &&
                string.Equals(first.BoundHwid, second.BoundHwid, StringComparison.OrdinalIgnoreCase);
        }

        private static FleetManagementLeaseActor BuildActor(
            ElevationVerification identity, DateTime expiresAtUtc)
        {
            return new FleetManagementLeaseActor
            {
                Username = identity.Username,
                Role = identity.Role,
                BoundHwid = identity.BoundHwid,
                ExpiresAtUtc = expiresAtUtc
            };
        }

        /// <summary>
        /// Once 256 users are tracked, the unlocked bucket with the oldest LastAttempt is evicted.
        /// Locked buckets are skipped, so if every bucket is locked none is removed and the new
        /// bucket is still added.
        /// </summary>
        private FailedAttemptBucket GetOrCreateUserBucketLocked(string key, long now)
        {
            FailedAttemptBucket bucket;
            if (!_failedAttemptsByUser.TryGetValue(key, out bucket))
            {
                if (_failedAttemptsByUser.Count >= 256)
                {
                    string oldestKey = null;
                    long oldestAttempt = long.MaxValue;
                    foreach (KeyValuePair<string, FailedAttemptBucket> entry in _failedAttemptsByUser)
                    {
                        if (entry.Value.LockoutUntil > now) continue;
                        if (entry.Value.LastAttempt < oldestAttempt)
                        {
                            oldestAttempt = entry.Value.LastAttempt;
                            oldestKey = entry.Key;
                        }
                    }
                    if (oldestKey != null) _failedAttemptsByUser.Remove(oldestKey);
                }
                bucket = new FailedAttemptBucket();
                _failedAttemptsByUser[key] = bucket;
            }
            return bucket;
        }

        /// <summary>
        /// Returns true with a whole-second wait, rounded up and at least 1. Example: 15,000,000
        /// remaining ticks at 10,000,000 per second gives ceil(1.5) = 2. An expired lockout resets
        /// the bucket and returns false.
        /// </summary>
        private bool TryGetLockoutRemainingSecondsLocked(
            FailedAttemptBucket bucket, long now, out int seconds)
        {
            seconds = 0;
            if (bucket == null || bucket.LockoutUntil <= 0) return false;
            long remainingTicks = bucket.LockoutUntil - now;
            if (remainingTicks <= 0)
            {
                ResetFailureBucketLocked(bucket);
                return false;
            }
            seconds = Math.Max(1, (int)Math.Ceiling((double)remainingTicks / _monotonicFrequency));
            return true;
        }

        /// <summary>
        /// Counts one failure and returns true when the threshold is reached. Example with
        /// threshold 5: the fifth failure sets Failures back to 0 and starts a five-minute lockout,
        /// so counting starts fresh after it ends.
        /// </summary>
        private bool RecordFailureLocked(FailedAttemptBucket bucket, int threshold, long now)
        {
            bucket.LastAttempt = now;
            if (bucket.Failures < threshold) bucket.Failures++;
            if (bucket.Failures < threshold) return false;
            bucket.Failures = 0;
            bucket.LockoutUntil = AddMonotonicDuration(now, FailedAttemptLockout);
            return true;
        }

        private static void ResetFailureBucketLocked(FailedAttemptBucket bucket)
        {
            if (bucket == null) return;
            bucket.Failures = 0;
            bucket.LockoutUntil = 0;
        }

        /// <summary>
        /// Converts the duration into counter ticks and adds them. The result saturates at
        /// long.MaxValue on overflow, and a non-positive duration also yields long.MaxValue.
        /// </summary>
        private long AddMonotonicDuration(long timestamp, TimeSpan duration)
        {
            double durationTicks = duration.TotalSeconds * _monotonicFrequency;
            if (durationTicks <= 0 || durationTicks > long.MaxValue) return long.MaxValue;
            long ticks = (long)Math.Ceiling(durationTicks);
            if (timestamp > long.MaxValue - ticks) return long.MaxValue;
            return timestamp + ticks;
        }

        private static string NormalizeBucketKey(string username)
        {
            // Compatibility normalization followed by invariant upper-casing makes equivalent
            // forms of a username share one failure bucket.
            return (username ?? string.Empty).Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        }

        /// <summary>
        /// Any exception or null from the hardware-id source becomes an empty string, and that is
        /// what the store receives as the current hardware id.
        /// </summary>
        private string SafeCurrentHardwareId()
        {
            try { return _currentHwid() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string ReadCurrentHardwareId()
        {
            try
            {
                AdminAuthenticator authenticator = QuarivioEngine.AdminAuth;
                // Falls back to a new AdminAuthenticator when the engine has none.
                if (authenticator == null) authenticator = new AdminAuthenticator();
                HardwareIdentity identity = authenticator.GetLocalHardwareIdentity();
                return identity == null ? string.Empty : identity.HardwareId ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The lease is cleared too, so a lease never outlives its session. The role resets to
        /// EndUser, which TryValidateSignedInActorLocked rejects.
        /// </summary>
        private void ClearAuthenticatedSessionLocked()
        {
            ClearLeaseLocked();
            _store = null;
            _sessionUsername = null;
            _sessionRole = UserRole.EndUser;
            _sessionBoundHwid = null;
            _sessionSharedCredential = false;
        }

        private void ClearLeaseLocked()
        {
            // Zeroes the nonce bytes before the reference is dropped.
            if (_leaseNonce != null) Array.Clear(_leaseNonce, 0, _leaseNonce.Length);
            _leaseNonce = null;
            _leaseUsername = null;
            _leaseRole = UserRole.EndUser;
            _leaseBoundHwid = null;
            _leaseExpiresAtUtc = DateTime.MinValue;
            _leaseExpiresAtMonotonic = 0;
        }

        /// <summary>
        /// LockoutUntil and LastAttempt are monotonic tick values. LockoutUntil is 0 when there is
        /// no lockout, and LastAttempt marks the last recorded failure, which sets eviction order.
        /// </summary>
        private sealed class FailedAttemptBucket
        {
            public int Failures;
            public long LockoutUntil;
            public long LastAttempt;
        }
    }
}
