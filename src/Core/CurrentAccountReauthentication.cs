/*
 * Lets the account that is already signed in authorize a permanent seat deletion by proving its
 * password again. TryAuthorizePermanentSeatDeletion first checks the request and the identity with
 * the credential store. It then applies per-user and global failed-attempt lockouts, verifies the
 * password and issues a CurrentAccountActionGrant that holds a random 32-byte nonce and lasts two
 * minutes. TryConsumePermanentSeatDeletionGrant checks that grant against a fresh identity lookup
 * and invalidates any non-null grant it is given, whether the check passes or not, so a grant can
 * succeed at most once. Both methods run under one instance lock, and each grant has its own
 * SyncRoot lock for invalidation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Quarivio.Identity;

namespace Quarivio.Core
{
    /// <summary>
    /// Short-lived, sole-use authorization minted only after the already signed-in account
    /// itself proves its password.
    /// </summary>
    internal sealed class CurrentAccountActionGrant : IDisposable
    {
        /// <summary>
        /// Guards Nonce, Consumed and ExpiresAtMonotonic; Dispose and the consume path take it
        /// before calling InvalidateLocked.
        /// </summary>
        internal readonly object SyncRoot = new object();
        /// <summary>
        /// 32 random bytes set at issue; consumption treats a null or wrong-length nonce as already
        /// spent.
        /// </summary>
        internal byte[] Nonce;
        internal bool Consumed;
        /// <summary>
        /// Deadline in the issuing instance's monotonic timestamp units, not DateTime ticks; a
        /// grant counts as expired once that instance's timestamp reaches it.
        /// </summary>
        internal long ExpiresAtMonotonic;

        /// <summary>
        /// Takes ownership of the nonce array; the issuing method drops its own reference right
        /// after this call, so only the grant clears those bytes from then on.
        /// </summary>
        internal CurrentAccountActionGrant(
            string purpose,
            string username,
            UserRole role,
            string boundHwid,
            DateTime expiresAtUtc,
            long expiresAtMonotonic,
            byte[] nonce)
        {
            Purpose = purpose;
            Username = username;
            Role = role;
            BoundHwid = boundHwid;
            ExpiresAtUtc = expiresAtUtc;
            ExpiresAtMonotonic = expiresAtMonotonic;
            Nonce = nonce;
        }

        internal string Purpose { get; }
        internal string Username { get; }
        internal UserRole Role { get; }
        internal string BoundHwid { get; }
        /// <summary>
        /// The expiry check in TryConsumePermanentSeatDeletionGrant reads ExpiresAtMonotonic, not
        /// this wall-clock value.
        /// </summary>
        internal DateTime ExpiresAtUtc { get; }

        /// <summary>
        /// Caller must hold SyncRoot. Zeroes and drops the nonce, marks the grant consumed and sets
        /// the deadline to 0, so any later consume attempt fails the first check.
        /// </summary>
        internal void InvalidateLocked()
        {
            if (Nonce != null)
                Array.Clear(Nonce, 0, Nonce.Length);
            Nonce = null;
            Consumed = true;
            ExpiresAtMonotonic = 0;
        }

        /// <summary>
        /// Lets a holder cancel an unused grant; a later consume attempt then reports it as already
        /// used or cancelled.
        /// </summary>
        public void Dispose()
        {
            lock (SyncRoot)
            {
                InvalidateLocked();
            }
        }
    }

    internal sealed class CurrentAccountReauthentication
    {
        /// <summary>
        /// Converted to monotonic ticks by AddMonotonicDuration when a grant is issued.
        /// </summary>
        internal static readonly TimeSpan GrantLifetime = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Applied once either the per-user or the global bucket reaches its threshold.
        /// </summary>
        internal static readonly TimeSpan FailedAttemptLockout = TimeSpan.FromMinutes(5);
        internal const string PermanentSeatDeletionPurpose = "permanent-seat-deletion";
        /// <summary>
        /// Per-user threshold; the global threshold below counts wrong passwords for every username
        /// together.
        /// </summary>
        internal const int MaximumFailedAttempts = 5;
        internal const int MaximumGlobalFailedAttempts = 10;
        /// <summary>
        /// Cap on per-user buckets. When it is full, the oldest unlocked bucket is evicted, and if
        /// all are locked, new users are refused.
        /// </summary>
        private const int MaximumRetainedAttemptBuckets = 256;

        /// <summary>
        /// Process-wide instance wired to the real UTC clock, the Stopwatch timestamp and the
        /// hardware ID reader; the internal constructor accepts other sources.
        /// </summary>
        private static readonly CurrentAccountReauthentication Shared = new CurrentAccountReauthentication(
            () => DateTime.UtcNow,
            Stopwatch.GetTimestamp,
            Stopwatch.Frequency,
            ReadCurrentHardwareId);

        internal static CurrentAccountReauthentication Current
        {
            get { return Shared; }
        }

        /// <summary>
        /// Serializes authorization and consumption and guards both kinds of failure bucket.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Func<DateTime> _utcNow;
        private readonly Func<long> _monotonicTimestamp;
        private readonly long _monotonicFrequency;
        private readonly Func<string> _currentHwid;
        /// <summary>
        /// Keyed by NormalizeBucketKey output and compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, FailedAttemptBucket> _failedAttemptsByUser =
            new Dictionary<string, FailedAttemptBucket>(StringComparer.OrdinalIgnoreCase);
        private readonly FailedAttemptBucket _globalFailedAttempts = new FailedAttemptBucket();

        /// <summary>
        /// monotonicFrequency is ticks per second of monotonicTimestamp. It must be positive
        /// because lockout seconds and grant durations are scaled by it.
        /// </summary>
        internal CurrentAccountReauthentication(
            Func<DateTime> utcNow,
            Func<long> monotonicTimestamp,
            long monotonicFrequency,
            Func<string> currentHwid)
        {
            _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
            _monotonicTimestamp = monotonicTimestamp ?? throw new ArgumentNullException(nameof(monotonicTimestamp));
            if (monotonicFrequency <= 0)
                throw new ArgumentOutOfRangeException(nameof(monotonicFrequency));
            _monotonicFrequency = monotonicFrequency;
            _currentHwid = currentHwid ?? throw new ArgumentNullException(nameof(currentHwid));
        }

        /// <summary>
        /// On success, grant is a fresh single-use grant and error is null; on every failure path,
        /// grant is null and error holds a user-facing message.
        /// </summary>
        internal bool TryAuthorizePermanentSeatDeletion(
            UserCredentialStore store,
            string username,
            string expectedBoundHwid,
            SecureString password,
            out CurrentAccountActionGrant grant,
            out string error)
        {
            lock (_lock)
            {
                grant = null;
                if (!TryValidateRequest(store, username, expectedBoundHwid, out error))
                    return false;

                // Read once so the preflight and the password check see the same value; a throwing
                // or null reader gives an empty string.
                string currentHwid = SafeCurrentHardwareId();
                // Runs before lockout accounting, so an account that cannot act is refused without
                // creating a bucket or counting a failure.
                var preflight = store.ValidateCurrentAccountActionIdentity(username, expectedBoundHwid, currentHwid);
                if (preflight.Result != ElevationVerifyResult.Success)
                {
                    error = preflight.Detail ??
                            "The signed-in account cannot authorize permanent seat deletion.";
                    return false;
                }

                long now = _monotonicTimestamp();
                // Null means the bucket table is full of locked users, so the request is refused
                // before any password check.
                var userBucket = GetOrCreateUserBucketLocked(
                    NormalizeBucketKey(username),
                    now);
                if (userBucket == null)
                {
                    error = "Password verification is temporarily locked. Try again later.";
                    return false;
                }

                int userSeconds;
                // Both buckets are checked so the message can show the longer wait; a lockout that
                // has expired resets its bucket here.
                bool userLocked = TryGetLockoutRemainingSecondsLocked(
                    userBucket,
                    now,
                    out userSeconds);
                int globalSeconds;
                bool globalLocked = TryGetLockoutRemainingSecondsLocked(
                    _globalFailedAttempts,
                    now,
                    out globalSeconds);
                if (userLocked || globalLocked)
                {
                    error = "Too many unsuccessful attempts. Try again in " +
                            Math.Max(userSeconds, globalSeconds) + " seconds.";
                    return false;
                }

                var verified = store.VerifyForCurrentAccountAction(
                    username,
                    password,
                    expectedBoundHwid,
                    currentHwid);
                if (verified.Result != ElevationVerifyResult.Success)
                {
                    // Only wrong passwords count toward lockout; any other failure returns the
                    // store's detail and leaves the counters alone.
                    if (verified.Result == ElevationVerifyResult.InvalidCredentials)
                    {
                        bool userJustLocked = RecordFailureLocked(
                            userBucket,
                            MaximumFailedAttempts,
                            now);
                        bool globalJustLocked = RecordFailureLocked(
                            _globalFailedAttempts,
                            MaximumGlobalFailedAttempts,
                            now);
                        if (userJustLocked || globalJustLocked)
                        {
                            error = "Too many unsuccessful attempts. Try again in five minutes.";
                        }
                        else
                        {
                            // Reports the nearer limit. Example: after the user's 1st failure and
                            // the 8th global one, remaining = min(5-1, 10-8) = 2.
                            int remaining = Math.Min(
                                MaximumFailedAttempts - userBucket.Failures,
                                MaximumGlobalFailedAttempts - _globalFailedAttempts.Failures);
                            error = (verified.Detail ?? "The password was not accepted.") +
                                    " " + remaining + " attempt" +
                                    (remaining == 1 ? " remains." : "s remain.");
                        }
                    }
                    else
                    {
                        error = verified.Detail ?? "The signed-in account can no longer authorize this action.";
                    }
                    return false;
                }

                // Both store answers must name this exact username and bound HWID and agree on
                // role, otherwise no grant is issued.
                if (!SameExactIdentity(preflight, verified, username, expectedBoundHwid))
                {
                    error = "The signed-in account changed during verification. Sign in again.";
                    return false;
                }

                // Cleared in finally unless ownership passed to the grant, which is marked by
                // setting nonce to null after construction.
                byte[] nonce = new byte[32];
                try
                {
                    using (var random = RandomNumberGenerator.Create())
                        random.GetBytes(nonce);

                    // The monotonic expiry counts from now, which was read before password
                    // verification, so the two minutes include the time verification took.
                    grant = new CurrentAccountActionGrant(
                        PermanentSeatDeletionPurpose,
                        verified.Username,
                        verified.Role,
                        verified.BoundHwid,
                        _utcNow().Add(GrantLifetime),
                        AddMonotonicDuration(now, GrantLifetime),
                        nonce);
                    nonce = null;
                }
                finally
                {
                    if (nonce != null)
                        Array.Clear(nonce, 0, nonce.Length);
                }

                // A correct password clears the user's counters and the global ones, so it also
                // lifts failures recorded for other names.
                ResetFailureBucketLocked(userBucket);
                ResetFailureBucketLocked(_globalFailedAttempts);
                error = null;
                return true;
            }
        }

        /// <summary>
        /// The caller must pass the username and bound HWID the grant was issued for. Reuse,
        /// expiry, a purpose mismatch or an identity mismatch all return false.
        /// </summary>
        internal bool TryConsumePermanentSeatDeletionGrant(
            CurrentAccountActionGrant grant,
            UserCredentialStore store,
            string username,
            string expectedBoundHwid,
            out string error)
        {
            lock (_lock)
            {
            if (grant == null)
            {
                error = "Fresh password verification is required.";
                return false;
            }

            // Lock order is _lock, then the grant's SyncRoot; Dispose takes only SyncRoot.
            lock (grant.SyncRoot)
            {
                try
                {
                // A consumed grant, a missing or wrong-length nonce and a foreign purpose are all
                // reported as spent.
                if (grant.Consumed
                    || grant.Nonce == null
                    || grant.Nonce.Length != 32
                    || !string.Equals(
                        grant.Purpose,
                        PermanentSeatDeletionPurpose,
                        StringComparison.Ordinal))
                {
                    error = "This authorization has already been used or cancelled.";
                    return false;
                }

                long now = _monotonicTimestamp();
                // A deadline equal to the current timestamp already counts as expired.
                if (grant.ExpiresAtMonotonic <= now)
                {
                    error = "Password verification expired. Verify the account again.";
                    return false;
                }

                if (!TryValidateRequest(store, username, expectedBoundHwid, out error))
                    return false;
                // The identity is looked up again at use time. A username, role or bound HWID that
                // differs from the grant rejects it; usernames are compared ordinally and HWIDs
                // ignoring case.
                var identity = store.ValidateCurrentAccountActionIdentity(
                    username,
                    expectedBoundHwid,
                    SafeCurrentHardwareId());
                if (identity.Result != ElevationVerifyResult.Success ||
                    !string.Equals(grant.Username, username, StringComparison.Ordinal) ||
                    !string.Equals(grant.Username, identity.Username, StringComparison.Ordinal) ||
                    grant.Role != identity.Role ||
                    !string.Equals(
                        grant.BoundHwid,
                        expectedBoundHwid,
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        grant.BoundHwid,
                        identity.BoundHwid,
                        StringComparison.OrdinalIgnoreCase))
                {
                    error = identity.Detail ??
                            "The signed-in account or hardware binding changed. Sign in again.";
                    return false;
                }

                error = null;
                return true;
                }
                finally
                {
                    // Runs on every exit from the try, including success and exceptions, so the
                    // first consume attempt spends the grant.
                    grant.InvalidateLocked();
                }
            }
            }
        }

        /// <summary>
        /// Shared input check for both entry points. The store must be available, the username must
        /// already be in normalized form, and the HWID must be non-blank and at most 512
        /// characters.
        /// </summary>
        private bool TryValidateRequest(
            UserCredentialStore store,
            string username,
            string expectedBoundHwid,
            out string error)
        {
            if (store == null || !store.IsAvailable)
            {
                error = "The protected credential vault is unavailable.";
                return false;
            }

            string normalized;
            string migrationKey;
            // Rejects any username that TryNormalize fails on or would change, compared ordinally,
            // so only the exact normalized form is accepted.
            if (!UsernameIdentity.TryNormalize(
                    username,
                    out normalized,
                    out migrationKey) ||
                !string.Equals(normalized, username, StringComparison.Ordinal))
            {
                error = "The signed-in account identity is invalid.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(expectedBoundHwid) || expectedBoundHwid.Length > 512)
            {
                error = "The signed-in hardware binding is unavailable.";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// True only when both answers exist, both name the given username ordinally, both match
        /// the expected HWID ignoring case, and their roles are equal.
        /// </summary>
        private static bool SameExactIdentity(
            ElevationVerification first,
            ElevationVerification second,
            string username,
            string expectedBoundHwid)
        {
            return first != null && second != null &&
                   string.Equals(first.Username, username, StringComparison.Ordinal) &&
                   string.Equals(second.Username, username, StringComparison.Ordinal) &&
                   first.Role == second.Role &&
                   string.Equals(first.BoundHwid, expectedBoundHwid, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(second.BoundHwid, expectedBoundHwid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When 256 buckets exist, evicts the one with the smallest LastAttempt among those not
        /// currently locked. Example: unlocked buckets with LastAttempt 100 and 50 lose the 50 one,
        /// and a bucket that never failed has LastAttempt 0, so it goes first.
        /// </summary>
        private FailedAttemptBucket GetOrCreateUserBucketLocked(string key, long now)
        {
            FailedAttemptBucket bucket;
            if (!_failedAttemptsByUser.TryGetValue(key, out bucket))
            {
                if (_failedAttemptsByUser.Count >= MaximumRetainedAttemptBuckets)
                {
                    string oldestKey = null;
                    long oldestAttempt = long.MaxValue;
                    foreach (var pair in _failedAttemptsByUser)
                    {
                        if (pair.Value.LockoutUntil > now || pair.Value.LastAttempt >= oldestAttempt)
                            continue;
                        oldestAttempt = pair.Value.LastAttempt;
                        oldestKey = pair.Key;
                    }
                    if (oldestKey == null)
                        return null;
                    _failedAttemptsByUser.Remove(oldestKey);
                }

                bucket = new FailedAttemptBucket();
                _failedAttemptsByUser[key] = bucket;
            }
            return bucket;
        }

        /// <summary>
        /// Returns false when the bucket is not locked and resets it when its lockout has passed.
        /// Example: frequency 10,000,000 with 25,000,000 ticks left gives ceil(2.5) = 3 seconds,
        /// and the floor of 1 keeps a short wait from showing as 0.
        /// </summary>
        private bool TryGetLockoutRemainingSecondsLocked(
            FailedAttemptBucket bucket,
            long now,
            out int seconds)
        {
            seconds = 0;
            if (bucket == null || bucket.LockoutUntil <= 0)
                return false;
            long remainingTimestamp = bucket.LockoutUntil - now;
            if (remainingTimestamp <= 0)
            {
                ResetFailureBucketLocked(bucket);
                return false;
            }
            seconds = Math.Max(1, (int)Math.Ceiling(
                remainingTimestamp / (double)_monotonicFrequency));
            return true;
        }

        /// <summary>
        /// Returns true only on the failure that reaches the threshold, such as the 5th for a user.
        /// That failure zeroes the count and starts a five-minute lockout, so counting restarts
        /// afterwards.
        /// </summary>
        private bool RecordFailureLocked(FailedAttemptBucket bucket, int threshold, long now)
        {
            bucket.LastAttempt = now;
            if (bucket.Failures < threshold)
                bucket.Failures++;
            if (bucket.Failures < threshold)
                return false;

            bucket.Failures = 0;
            bucket.LockoutUntil = AddMonotonicDuration(now, FailedAttemptLockout);
            return true;
        }

        private static void ResetFailureBucketLocked(FailedAttemptBucket bucket)
        {
            if (bucket == null)
                return;
            bucket.Failures = 0;
            bucket.LockoutUntil = 0;
        }

        /// <summary>
        /// Saturates at long.MaxValue, which a zero or negative duration also returns. Example: 2
        /// minutes at 10,000,000 ticks/s adds 1,200,000,000 ticks.
        /// </summary>
        private long AddMonotonicDuration(long timestamp, TimeSpan duration)
        {
            double rawTicks = duration.TotalSeconds * _monotonicFrequency;
            if (rawTicks <= 0 || rawTicks > long.MaxValue)
                return long.MaxValue;
            long ticks = (long)Math.Ceiling(rawTicks);
            return timestamp > long.MaxValue - ticks
                ? long.MaxValue
                : timestamp + ticks;
        }

        /// <summary>
        /// FormKC normalization plus invariant upper-casing puts compatibility-equivalent and
        /// differently cased names in one bucket; null maps to the empty key.
        /// </summary>
        private static string NormalizeBucketKey(string username)
        {
            return (username ?? string.Empty)
                .Normalize(NormalizationForm.FormKC)
                .ToUpperInvariant();
        }

        private string SafeCurrentHardwareId()
        {
            try
            {
                return _currentHwid() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Uses the static AdminAuth instance when it is non-null, otherwise a new
        /// AdminAuthenticator. A null identity, a null HardwareId or any exception yields an empty
        /// string.
        /// </summary>
        private static string ReadCurrentHardwareId()
        {
            try
            {
                return (QuarivioEngine.AdminAuth ?? new AdminAuthenticator())
                    .GetLocalHardwareIdentity()?.HardwareId ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Failures counts up to a threshold. LockoutUntil and LastAttempt are monotonic
        /// timestamps, and a LockoutUntil of 0 means not locked.
        /// </summary>
        private sealed class FailedAttemptBucket
        {
            public int Failures;
            public long LockoutUntil;
            public long LastAttempt;
        }
    }
}
