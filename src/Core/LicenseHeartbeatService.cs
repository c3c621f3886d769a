using System;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Fleet;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// Background re-validation loop that keeps a fleet-bound install in
    /// lockstep with the licensing authority:
    ///
    ///   1. EVERY heartbeat tick (default 30 min):
    ///      Send a heartbeat. If the server accepts it, re-check the exact
    ///      server-bound session identity and role binding, refresh the
    ///      entitlements and reset the failure counter.
    ///
    ///   2. AFTER N consecutive heartbeat FAILURES (default 4), or at once
    ///      when the server DENIES the heartbeat: fall through to a full
    ///      license contact. The session continues only if that result
    ///      still admits it.
    ///
    ///   3. Identity check: every tick resolves the exact server-bound
    ///      username from the settings snapshot; if it is missing or no
    ///      longer valid, LicenseRevoked is raised.
    ///
    /// Failures are logged best-effort via EventLogger and never thrown at
    /// the timer thread.
    /// </summary>
    public sealed class LicenseHeartbeatService : IDisposable
    {
        public static LicenseHeartbeatService? Instance { get; private set; }

        /// <summary>
        /// Fires when the running session can no longer continue: the exact
        /// server-bound identity is missing or changed, the server role
        /// binding failed or changed, or license re-validation was blocked.
        /// </summary>
        public static event EventHandler<LicenseRevokedEventArgs>? LicenseRevoked;

        private readonly object _tickState = new();
        private readonly TimeSpan _interval;
        private readonly int _failuresBeforeRevalidate;
        private Timer? _timer;
        private int _consecutiveFailures;
        private int _running;
        private int _suspensions;
        private TaskCompletionSource<bool>? _idle;
        private bool _stopped;
        private readonly LicenseClient _client;

        public LicenseHeartbeatService(
            TimeSpan? interval = null,
            int failuresBeforeRevalidate = 4)
        {
            _interval = interval ?? TimeSpan.FromMinutes(30);
            _failuresBeforeRevalidate = failuresBeforeRevalidate;
            _client = new LicenseClient();
        }

        public void Start()
        {
            if (Instance is not null) return;
            lock (_tickState)
                _stopped = false;
            Instance = this;
            _timer = new Timer(OnTick, null,
                dueTime: TimeSpan.FromSeconds(60),  // First tick after short warm-up
                period: _interval);
            try
            {
                EventLogger.Instance.Info("License",
                    $"Heartbeat service started (first in 60s, interval {_interval})");
            }
            catch { /* logger best-effort */ }
        }

        public void Stop()
        {
            lock (_tickState)
                _stopped = true;
            try { _timer?.Dispose(); } catch { /* best-effort disposal */ }
            _timer = null;
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// Blocks new heartbeat ticks before an account or license transition
        /// and waits for a tick already in progress to finish (or for
        /// cancellation). The returned lease keeps ticks blocked until disposed.
        /// </summary>
        internal static async Task<IDisposable> SuspendForLicenseTransitionAsync(CancellationToken ct)
        {
            // With no running service there is nothing to block, so an inert lease is returned;
            // disposing it changes no count.
            if (Instance is not { } instance)
                return new Suspension(null);
            Task idle;
            lock (instance._tickState)
            {
                // The count rises before the in-flight tick is sampled, so any tick starting after
                // this lock sees a nonzero count and returns at once; only the tick already
                // running can still finish.
                instance._suspensions++;
                // A null _idle means no tick has ever started, so there is nothing to wait for.
                idle = instance._idle?.Task ?? Task.CompletedTask;
            }

            var suspension = new Suspension(instance);
            try
            {
                if (!idle.IsCompleted)
                {
                    // RunContinuationsAsynchronously keeps the awaiting continuation from running
                    // inline on the thread that cancels the token.
                    var cancelled = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    using (ct.Register(() => cancelled.TrySetCanceled()))
                        await (await Task.WhenAny(idle, cancelled.Task).ConfigureAwait(false)).ConfigureAwait(false);
                }
                // Cancellation that lands just after idle completes still fails the call, so a
                // caller never holds a lease it asked to abandon.
                ct.ThrowIfCancellationRequested();
                return suspension;
            }
            catch
            {
                // Any failure releases the count taken above, or ticks would stay blocked for
                // good.
                suspension.Dispose();
                throw;
            }
        }

        public void Dispose() => Stop();

        private void OnTick(object? _)
        {
            lock (_tickState)
            {
                // Ticks are skipped, not queued: while stopped, suspended or still running, a tick
                // does nothing, so a slow tick never overlaps the next timer callback.
                if (_stopped || _suspensions != 0 || _running != 0) return;
                _running = 1;
                // A fresh completion source per tick lets a suspension await exactly the tick it
                // saw running.
                _idle = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
            // TickAsync's own finally completes the tick; the catch covers only a synchronous
            // throw before its try is reached.
            try { _ = TickAsync(); }
            catch { CompleteTick(); }
        }

        private void CompleteTick()
        {
            lock (_tickState)
            {
                _running = 0;
                // Completed inside the lock so a suspension that reads _idle never sees _running
                // cleared while the old task is still pending.
                _idle?.TrySetResult(true);
            }
        }

        private async Task TickAsync()
        {
            try
            {
                // SNAPSHOT (v7 DAD-R): single immutable snapshot; no ordering window.
                if (!TryGetCanonicalRunningSessionUsername(QuarivioSettings.SnapshotCurrent(out _), out var usernameAtTick))
                {
                    // Checked before any network call, so a session with no exact server-bound
                    // name is revoked even when the server is unreachable.
                    RaiseRevoked("The exact server-bound session identity is missing or no longer valid.");
                    return;
                }
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? string.Empty;
                // Without a device id no heartbeat can be sent; the tick ends quietly and the
                // failure count does not move.
                if (string.IsNullOrEmpty(deviceId)) return;

                var liveResult = await _client.SendHeartbeatDetailedAsync(deviceId).ConfigureAwait(false);
                if (liveResult == LicenseClient.HeartbeatResult.Ok)
                {
                    // SNAPSHOT (v7): a single immutable revalidation snapshot. Binding equality and canonical-privilege
                    // checks all read this one immutable instance; no window remains for a torn write.
                    var snapshot = QuarivioSettings.SnapshotCurrent(out _);
                    // The session is re-checked against a fresh snapshot taken after the network
                    // call, since settings may have changed while it was awaited.
                    if (!App.IsVerifiedRunningSessionEligible(snapshot, usernameAtTick, DateTime.UtcNow))
                    {
                        RaiseRevoked("The authenticated heartbeat did not preserve the exact server-bound session identity.");
                        return;
                    }
                    var binding = await RefreshAuthoritativeRoleBindingAsync(snapshot, usernameAtTick, deviceId).ConfigureAwait(false);
                    if (!binding.Ok)
                    {
                        RaiseRevoked(binding.ErrorMessage);
                        return;
                    }
                    if (binding.RoleChanged)
                    {
                        RaiseRevoked("The server changed this account's role. Sign in again to establish a fresh session.");
                        return;
                    }
                    await _client.RefreshEntitlementsAsync(usernameAtTick, deviceId).ConfigureAwait(false);
                    // Only a fully accepted heartbeat resets the count; each revocation path above
                    // returns with it unchanged.
                    _consecutiveFailures = 0;
                    return;
                }

                // A denial skips the counter and goes straight to a full contact; any other non-Ok
                // result counts as unreachable.
                if (liveResult != LicenseClient.HeartbeatResult.Denied)
                {
                    _consecutiveFailures++;
                    try
                    {
                        EventLogger.Instance.Warning("License",
                            $"Heartbeat unreachable ({_consecutiveFailures} consecutive)");
                    }
                    catch { /* logger best-effort */ }

                    // With the default of 4, failures 1 to 3 only log, and the fourth runs the
                    // full contact. A threshold of 1 or less makes every failure run it.
                    if (_consecutiveFailures < _failuresBeforeRevalidate)
                        return;  // Wait for the next tick.
                }

                // Reset before the contact, so a blocked or throwing contact still starts the next
                // run of failures from zero.
                _consecutiveFailures = 0;

                var installationId = QuarivioEngine.FleetIdentity?.ConnectionId ?? string.Empty;
                var fallbackResult = await _client.ContactAsync(
                    usernameAtTick, deviceId, installationId, null).ConfigureAwait(false);

                var currentSettings = QuarivioSettings.SnapshotCurrent(out _);
                // A null result fails this check, so fallbackResult is non-null past this point.
                if (!ShouldContinueAfterRevalidation(fallbackResult, currentSettings, usernameAtTick, DateTime.UtcNow))
                {
                    var reason = BuildRevalidationBlockReason(fallbackResult);
                    try
                    {
                        EventLogger.Instance.Warning("License",
                            $"Re-validation BLOCKED: {fallbackResult?.Status.ToString() ?? "missing"} - {reason}");
                    }
                    catch { /* logger best-effort */ }
                    RaiseRevoked(reason);
                    return;
                }

                // SNAPSHOT (v7): accepted fallback results must still carry server-bound canonical privilege.
                if (fallbackResult.Status == LicenseStatus.Verified)
                {
                    var binding = await RefreshAuthoritativeRoleBindingAsync(
                        currentSettings, usernameAtTick, deviceId).ConfigureAwait(false);
                    if (!binding.Ok || binding.RoleChanged)
                    {
                        var bindingReason = binding.Ok
                            ? "The server changed this account's role. Sign in again to establish a fresh session."
                            : binding.ErrorMessage;
                        try { EventLogger.Instance.Warning("License", $"Re-validation binding BLOCKED: {bindingReason}"); }
                        catch { /* logger best-effort */ }
                        RaiseRevoked(bindingReason);
                        return;
                    }
                    await _client.RefreshEntitlementsAsync(usernameAtTick, deviceId).ConfigureAwait(false);
                }
                try
                {
                    EventLogger.Instance.Info("License",
                        $"Re-validation admitted after heartbeat failure: {fallbackResult.Status}");
                }
                catch { /* logger best-effort */ }
            }
            catch (Exception ex)
            {
                try
                {
                    EventLogger.Instance.Warning("License",
                        $"Heartbeat tick error: {ex.Message}");
                }
                catch { /* logger best-effort */ }
            }
            finally { CompleteTick(); }
        }

        private async Task<(bool Ok, string? ErrorMessage, bool RoleChanged)>
            RefreshAuthoritativeRoleBindingAsync(QuarivioSettings settings,
                string canonicalUsername, string deviceId)
        {
            // Any missing input clears the live authorization session before returning, so a
            // failed binding never leaves prior privilege in place.
            if (settings is null || string.IsNullOrWhiteSpace(settings.LicenseKey) ||
                string.IsNullOrWhiteSpace(deviceId) || !App.IsSaneCanonicalUsername(canonicalUsername))
            {
                FleetManagementAuthorization.Current.ClearAuthenticatedSession();
                return (false, "The exact server account binding is incomplete.", false);
            }
            var (ok, err, role) = await _client.EnsureCurrentDeviceFleetBindingAsync(
                settings.LicenseKey, deviceId, canonicalUsername).ConfigureAwait(false);
            if (!ok)
            {
                FleetManagementAuthorization.Current.ClearAuthenticatedSession();
                return (false, err ?? "The exact server account binding could not be re-verified.", false);
            }
            // Apply the canonical server role EXCLUSIVELY through UserCredentialStore's transactional API:
            // UserCredentialStore.CreateUser is a local bootstrap and must NOT be reachable from a heartbeat relogin.
            if (!TrySynchronizeAuthoritativeRole(
                    QuarivioEngine.Users, canonicalUsername, role,
                    FleetManagementAuthorization.Current,
                    out var roleChanged, out var roleError))
            {
                return (false, roleError, false);
            }
            // The identity is checked again after the role commit, because the snapshot may have
            // moved while the binding call was awaited.
            if (!App.IsVerifiedRunningSessionEligible(
                    QuarivioSettings.SnapshotCurrent(out _), canonicalUsername, DateTime.UtcNow))
            {
                FleetManagementAuthorization.Current.ClearAuthenticatedSession();
                return (false, "The exact server-bound identity changed during role re-validation.", false);
            }
            // RoleChanged is only meaningful when Ok is true; every failure path reports it as
            // false.
            return (true, "OK", roleChanged);
        }

        /// <summary>
        /// Commits a server-authoritative role to the EXISTING local account exclusively through
        /// <see cref="UserCredentialStore.TryApplyServerAuthoritativeRole"/>. It never creates a local
        /// account, and no role is committed unless the account still matches the requested identity,
        /// is not a shared credential and has a pinned HWID binding. Both snapshot clones are wiped in
        /// a single enclosing finally (UR-9); on a mismatch or a failed commit the live authorization
        /// session is cleared. A CHANGED committed role also clears the session and is reported through
        /// roleChanged. Side effects are confined to the injected credential store and authorization
        /// collaborators.
        /// </summary>
        internal static bool TrySynchronizeAuthoritativeRole(
            UserCredentialStore credentialStore, string canonicalUsername, UserRole serverRole,
            FleetManagementAuthorization authorization,
            out bool roleChanged, out string? error)
        {
            roleChanged = false;
            error = null;
            UserAccount? localAccount = null;
            UserAccount? committed = null;
            // SOLE wipe site (UR-9): the enclosing finally wipes both clones once, after the bool lands, and only on the exit path.
            try
            {
                // The null-conditional lets a null store reach the guard below, which clears the
                // session instead of throwing.
                localAccount = credentialStore?.GetUser(canonicalUsername);
                if (credentialStore is null || localAccount is null ||
                    !string.Equals(localAccount.Username, canonicalUsername, StringComparison.Ordinal) ||
                    localAccount.SharedCredential || string.IsNullOrWhiteSpace(localAccount.BoundHwid) ||
                    serverRole < UserRole.EndUser || serverRole > UserRole.Owner)
                {
                    authorization?.ClearAuthenticatedSession();
                    error = "The protected local account no longer matches the server-bound session.";
                    return false;
                }
                // Computed before the commit, from the pre-commit local copy, so the result
                // reflects what the server changed.
                roleChanged = localAccount.Role != serverRole;
                if (!credentialStore.TryApplyServerAuthoritativeRole(
                        canonicalUsername, localAccount.BoundHwid, serverRole, out committed, out error))
                {
                    authorization?.ClearAuthenticatedSession();
                    if (string.IsNullOrWhiteSpace(error))
                        error = "The authoritative server role could not be committed locally.";
                    return false;
                }
                // A changed role must not keep the prior session's privilege live.
                if (roleChanged)
                    authorization?.ClearAuthenticatedSession();
                return true;
            }
            finally
            {
                // Exactly one wipe pass per snapshot; the static helper does not assume or require a local non-null.
                UserCredentialStore.ClearAccountSnapshot(committed);
                // Both may be null here, for example when the lookup fails or the commit is never
                // reached.
                UserCredentialStore.ClearAccountSnapshot(localAccount);
            }
        }

        internal static void RequireSignInAfterEntitlementChange()
        {
            RaiseRevoked("The updated plan could not be applied to every running component. Sign in again to safely apply the new plan.");
        }

        private static void RaiseRevoked(string reason)
        {
            var revoked = new LicenseRevokedEventArgs { Reason = reason };
            // Subscribers run synchronously on the tick's thread; an exception from one also stops
            // later subscribers from running.
            try { LicenseRevoked?.Invoke(null, revoked); }
            catch { /* any UI subscriber bug should not break the heartbeat */ }
        }

        internal static string BuildRevalidationBlockReason(LicenseResult result)
        {
            // Expired gets a fixed message in place of the server's reason; a null result yields
            // the no-result message.
            return result?.Status == LicenseStatus.Expired
                ? "The offline verification window ended before the license authority could be reached."
                : result?.Reason ?? "License re-validation produced no result.";
        }

        internal static bool ShouldContinueAfterRevalidation(
            LicenseResult result, QuarivioSettings settings, string canonicalUsername, DateTime utcNow)
        {
            var verifiedStillValid = result is not null && result.Status == LicenseStatus.Verified &&
                App.IsVerifiedRunningSessionEligible(settings, canonicalUsername, utcNow);
            var graceStillValid = result is not null && result.Status == LicenseStatus.OfflineGrace &&
                                  App.IsOfflineGraceEligible(settings, canonicalUsername, utcNow);
            // Admission needs both agreement from the startup classifier and the matching
            // eligibility check; a Verified result with an eligible classification but a stale
            // session still blocks.
            var completedAction = App.ClassifyCompletedStartupOutcome(result, graceStillValid);
            return (completedAction == CompletedStartupAdmissionAction.AdmitVerified && verifiedStillValid) ||
                   (completedAction == CompletedStartupAdmissionAction.AdmitOfflineGrace && graceStillValid);
        }

        /// <summary>
        /// Exact-identity resolver used by heartbeat ticks and visible workflows. It deliberately never derives
        /// an account from Environment.UserName or its domain prefix.
        /// </summary>
        internal static bool TryGetCanonicalRunningSessionUsername(
            QuarivioSettings settings, out string? canonicalUsername)
        {
            // Only the stored server-bound name is used; a null settings object yields a null name
            // and is left to the identity check.
            canonicalUsername = settings?.LastServerBoundUsername;
            return App.HasExactServerBoundIdentity(settings, canonicalUsername);
        }

        private sealed class Suspension : IDisposable
        {
            private LicenseHeartbeatService _instance;
            internal Suspension(LicenseHeartbeatService instance) => _instance = instance;
            public void Dispose()
            {
                // Exchange makes Dispose idempotent, so a lease disposed twice decrements the
                // count only once.
                var instance = Interlocked.Exchange(ref _instance, null);
                if (instance is null) return;
                lock (instance._tickState)
                    instance._suspensions--;
            }
        }
    }
}
