/*
 * Moves this device from its current license key to a new one through a recoverable journal, and
 * also holds the related licensing-authority calls (key lookup, device binding, fleet user paging,
 * seat deletion) and the payload types they exchange. ActivateUpgradeLicenseAsync and
 * CancelUpgradeActivationAsync each suspend the heartbeat and then take LicenseUpgradeGate before
 * reading or writing LicenseUpgradeJournal. Activation saves the source credentials and a
 * bootstrap secret, then the candidate token, then a finalization time, each with TryWrite(old,
 * new), so a retry with the same key picks up from the last saved step. UpgradeSourceMatches and
 * UpgradeTargetIsActive compare current settings with the journal to tell whether the old or the
 * new license is in force. Malformed server replies become null or exceptions, and the callers
 * turn these into failure results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core
{
    public partial class LicenseClient
    {
        /// <summary>
        /// Wraps a status and reason into an OfficialMigrationActivationResult. A null, empty or
        /// whitespace reason is replaced by a generic sentence, so the result always carries text
        /// that can be shown.
        /// </summary>
        private static OfficialMigrationActivationResult OfficialMigrationResult(
            OfficialMigrationActivationStatus status,
            string reason)
        {
            return new OfficialMigrationActivationResult
            {
                Status = status,
                Reason = string.IsNullOrWhiteSpace(reason)
                    ? "Official activation did not complete."
                    : reason
            };
        }

        /// <summary>
        /// Switches the active license to candidateKey for a signed-in, locally bound end-user
        /// account. Success is true only when the new key is confirmed in settings. RestartRequired
        /// becomes true once settings may already hold the new license, and it stays true on later
        /// failures. Every refusal before the settings swap leaves the current license in place. A
        /// journal left behind by a failed run is resumed when the same key, user, device and
        /// authority are supplied again.
        /// </summary>
        public async Task<(bool Success, bool RestartRequired, string Reason)> ActivateUpgradeLicenseAsync(
            string candidateKey,
            string username,
            string boundHwid,
            CancellationToken ct = default)
        {
            // These three locals are read by the finally block. It must dispose only a lease that
            // was obtained, stop the heartbeat only after a possible swap, and release the gate
            // only if it was acquired.
            IDisposable? heartbeatLease = null;
            var restartRequired = false;
            var gateHeld = false;
            try
            {
                // The heartbeat is suspended before the gate is taken, so no background license
                // check runs while the journal and settings change. The lease is disposed in
                // finally on every path.
                heartbeatLease = await LicenseHeartbeatService
                    .SuspendForLicenseTransitionAsync(ct)
                    .ConfigureAwait(false);
                // gateHeld is set only after WaitAsync returns. If the wait is cancelled, finally
                // then skips Release and the semaphore count stays correct.
                await LicenseUpgradeGate.WaitAsync(ct).ConfigureAwait(false);
                gateHeld = true;

                // With no fleet identity the device id is passed on as an empty string, not null.
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? string.Empty;
                // Both checks must pass: the account must be a locally bound end user, and the
                // key, user, device and connection must form a valid activation context.
                // protocolError is not shown to the user; one generic message covers both
                // failures.
                if (!IsUpgradeEndUser(username, boundHwid)
                    || !TryCreateActivationContext(
                        candidateKey,
                        username,
                        deviceId,
                        QuarivioEngine.FleetIdentity?.ConnectionId,
                        out var context,
                        out var protocolError))
                {
                    return (false, restartRequired, "A verified device sign-in and a valid new license key are required.");
                }

                // Only the canonical production authority is accepted. Its environment and
                // generation captured here are stored in a new journal, compared with any existing
                // one, and checked again just before the swap.
                var authority = LicenseConfig.GetActiveLicenseServerUrl();
                if (!LicenseConfig.IsCanonicalProductionLicenseAuthorityUrl(authority)
                    || !TryCaptureActiveAuthorityBinding(authority, out var environment, out var generation))
                {
                    return (false, restartRequired, "The official licensing authority could not be verified.");
                }

                // Invalid recovery data stops the activation outright. A Valid entry is either
                // resumed or blocks this request. For any other status the code continues with
                // whatever journal TryRead produced, and a null journal leads to creating one
                // below.
                var readResult = LicenseUpgradeJournal.TryRead(out var journal, out protocolError);
                if (readResult == LicenseUpgradeJournalReadStatus.Invalid)
                {
                    return (false, restartRequired, "Protected upgrade recovery data needs repair. Your active license was retained.");
                }
                if (readResult == LicenseUpgradeJournalReadStatus.Valid)
                {
                    // Only one pending activation can exist. An entry for a different key,
                    // account, device, connection, hardware id or authority must be resumed or
                    // cancelled first.
                    if (!UpgradeJournalContextMatches(journal, context, authority, environment, generation))
                    {
                        return (false, restartRequired, "Another protected license activation is pending. Resume or cancel that activation first.");
                    }

                    // Settings already holding the journal's finalized target means an earlier run
                    // committed the swap but never cleared the journal. This run only confirms the
                    // new license with a heartbeat and then retires the journal.
                    var recoverySettings = QuarivioSettings.SnapshotCurrent(out _);
                    if (UpgradeTargetIsActive(recoverySettings, journal))
                    {
                        // Set before the heartbeat because the new license is already in settings.
                        // Even a failed confirmation therefore reports that a restart is needed,
                        // and finally stops the heartbeat service.
                        restartRequired = true;
                        var heartbeatResult = await SendHeartbeatDetailedAsync(deviceId, ct).ConfigureAwait(false);
                        if (heartbeatResult != HeartbeatResult.Ok)
                        {
                            return (false, restartRequired, "The new license is saved. Reconnect to confirm it before retiring recovery data.");
                        }
                        // The result of clearing is ignored. The swap is already confirmed, so
                        // success is reported even if the journal entry remains.
                        LicenseUpgradeJournal.TryClearIfMatching(journal, out _);
                        return (true, true, "The new license was confirmed. Restart Quarivio to use its plan.");
                    }
                }

                // Before any source credential is persisted for an activation, prove ordinary
                // verification still grants its known device and non-admin account on this PC.
                if (await SendHeartbeatDetailedAsync(deviceId, ct).ConfigureAwait(false) != HeartbeatResult.Ok)
                {
                    return (false, restartRequired, "Your current device license could not be verified. Nothing was switched.");
                }

                // A new snapshot is taken after the heartbeat. The running session must still be
                // eligible for this username, and the stored token's authority binding must equal
                // the environment and generation captured above.
                var settings = QuarivioSettings.SnapshotCurrent(out _);
                if (!App.IsVerifiedRunningSessionEligible(settings, username, DateTime.UtcNow)
                    || !HasExpectedVerifiedTokenAuthorityBinding(settings, environment, generation))
                {
                    return (false, restartRequired, "Your current protected account binding could not be verified.");
                }
                // Ordinal comparison: the candidate must differ from the active key, or there
                // would be nothing to switch.
                if (string.Equals(settings.LicenseKey, context.LicenseKey, StringComparison.Ordinal))
                {
                    return (false, restartRequired, "This key is already active. Use Refresh license to check its current plan.");
                }

                // Only a fresh activation checks the key shape and the key's binding state. A
                // resumed journal skips this block and reuses its saved secret and token.
                if (journal is null)
                {
                    if (!LicenseConfig.IsProvisionedLicenseKeyShapeValid(context.LicenseKey))
                    {
                        return (false, restartRequired, "Enter the complete license key shown in your website dashboard.");
                    }
                    // The target key must be granted, with its device and chassis binding states
                    // both reported, and bound to neither. A reply that leaves a binding state
                    // unknown is refused rather than treated as free.
                    var targetInfo = await LookupKeyAsync(context.LicenseKey, deviceId, ct).ConfigureAwait(false);
                    if (targetInfo is null || !targetInfo.Granted || !targetInfo.DeviceBindingKnown
                        || !targetInfo.ChassisBindingKnown || targetInfo.DeviceBound || targetInfo.ChassisBound)
                    {
                        return (false, restartRequired, "The new key is unavailable or already has a device binding. Your current license was retained.");
                    }

                    // Records the source credentials exactly as stored, with the token still
                    // protected, so UpgradeSourceMatches can later compare them ordinally. It also
                    // stores a newly generated, protected bootstrap secret. An empty candidate
                    // token and FinalizedAtUtc of DateTime.MinValue mark an entry that has neither
                    // a token nor a finalization yet.
                    journal = new LicenseUpgradeJournalEntry
                    {
                        Id = Guid.NewGuid().ToString("D"),
                        SourceLicenseKey = settings.LicenseKey,
                        SourceProtectedToken = settings.LicenseToken,
                        SourceTokenIssuedAtUtc = settings.LicenseTokenIssuedAt,
                        SourceAuthorityProvenance = settings.LicenseTokenAuthorityProvenance,
                        SourceAuthorityGeneration = settings.LicenseTokenAuthorityGeneration,
                        AuthorityUrl = authority,
                        AuthorityEnvironment = environment,
                        AuthorityGeneration = generation,
                        Username = context.Username,
                        DeviceId = context.DeviceId,
                        ConnectionId = context.ConnectionId,
                        HardwareId = context.Hwid,
                        CandidateLicenseKey = context.LicenseKey,
                        ProtectedBootstrapSecret = ProtectActivationBootstrapSecret(GenerateActivationBootstrapSecret()),
                        ProtectedCandidateToken = string.Empty,
                        CreatedAtUtc = DateTime.UtcNow,
                        FinalizedAtUtc = DateTime.MinValue
                    };
                    // Passing null as the expected prior entry makes this a create-only write.
                    // Nothing has been sent to the authority yet, so a failure here leaves no
                    // trace.
                    if (!LicenseUpgradeJournal.TryWrite(null, journal, out _))
                    {
                        return (false, restartRequired, "Protected activation recovery could not be saved. Nothing was switched.");
                    }
                }

                // Checked for both new and resumed entries. If settings moved away from the
                // recorded source, for example a different key or token, the journal is kept and
                // nothing is sent to the authority.
                if (!UpgradeSourceMatches(settings, journal))
                {
                    return (false, restartRequired, "The active license changed. Recovery data was retained for review.");
                }

                // A fresh entry has an empty protected token, so candidateToken is not a valid
                // token here. The bootstrap secret must decode to a valid one on both the fresh
                // and the resumed path.
                var candidateToken = UnprotectConsumerToken(journal.ProtectedCandidateToken);
                var bootstrapSecret = UnprotectActivationBootstrapSecret(journal.ProtectedBootstrapSecret);
                if (!IsValidActivationBootstrapSecret(bootstrapSecret))
                {
                    return (false, restartRequired, "Protected activation recovery needs repair.");
                }

                // The first verify call sends exactly one proof. A resumed entry that already
                // holds a candidate token sends that token. Otherwise the bootstrap secret is
                // sent.
                var hadCandidateToken = IsValidConsumerToken(candidateToken);
                var response = ParseResponse(await PostConsumerJsonAsync(
                    authority,
                    "/license/verify",
                    CreateActivationRequest(
                        context,
                        hadCandidateToken ? candidateToken : null,
                        hadCandidateToken ? null : bootstrapSecret),
                    ct).ConfigureAwait(false));
                // Acceptance depends on which proof was sent. When a saved token was sent, the
                // server must echo that same token, compared in constant time. When the bootstrap
                // secret was sent, the server must report bootstrap_pending true. In every case
                // the reply must be granted, state bootstrap_pending explicitly, and carry a valid
                // token.
                if (response is null || !response.Granted
                    || !response.BootstrapPendingKnown
                    || !IsValidConsumerToken(response.Token)
                    || (hadCandidateToken && !ConstantTimeStringEquals(candidateToken, response.Token))
                    || (!hadCandidateToken && !response.BootstrapPending))
                {
                    return (false, restartRequired, "The new activation was not confirmed. Your current license and recovery data were retained; retry or cancel the pending activation.");
                }

                // The newly issued token is saved to the journal before any further request. A
                // crash after this point resumes with the token instead of the bootstrap secret.
                // journal is then replaced so the next TryWrite expects the stored entry.
                if (!hadCandidateToken)
                {
                    var tokenJournal = CopyUpgradeJournal(journal);
                    tokenJournal.ProtectedCandidateToken = ProtectConsumerToken(response.Token);
                    if (!LicenseUpgradeJournal.TryWrite(journal, tokenJournal, out _))
                    {
                        return (false, restartRequired, "The candidate token could not be durably saved. Retry to recover it; your current license remains active.");
                    }
                    journal = tokenJournal;
                    candidateToken = response.Token;
                }

                // While the server still reports bootstrap pending, a second verify call with only
                // the token must clear the pending state and echo the same token. This can also
                // happen on a resumed run that sent a saved token.
                if (response.BootstrapPending)
                {
                    response = ParseResponse(await PostConsumerJsonAsync(
                        authority,
                        "/license/verify",
                        CreateActivationRequest(context, candidateToken, null),
                        ct).ConfigureAwait(false));
                    if (response is null || !response.Granted || !response.BootstrapPendingKnown
                        || response.BootstrapPending || !ConstantTimeStringEquals(candidateToken, response.Token))
                    {
                        return (false, restartRequired, "Activation confirmation is pending. Retry with the same new key; the prior license remains active.");
                    }
                }

                // The finalization time is written once; a resumed finalized entry keeps its time.
                // ApplyUpgradeTarget later uses it as the new token's issue time, and
                // CancelUpgradeActivationAsync refuses to cancel an entry that has one.
                if (journal.FinalizedAtUtc == DateTime.MinValue)
                {
                    var finalized = CopyUpgradeJournal(journal);
                    finalized.FinalizedAtUtc = DateTime.UtcNow;
                    if (!LicenseUpgradeJournal.TryWrite(journal, finalized, out _))
                    {
                        return (false, restartRequired, "The finalized activation needs recovery. Retry with the same new key; its token has been retained.");
                    }
                    journal = finalized;
                }

                // Durable finalization precedes exact account binding. A later restart can retry this
                // same key; once binding is accepted, recovery trusts only that exact candidate token.
                var enrollBody = BuildSelfEnrollmentBody(context.LicenseKey, deviceId, candidateToken, username);
                // The enrollment reply is checked against the nonce taken from the request body
                // and the current Unix time. Item1 is the success flag.
                var enrollResult = ParseSelfEnrollmentResponse(
                    await PostUpgradeBindingJsonAsync("/v1/users/self-enroll", enrollBody, ct).ConfigureAwait(false),
                    ReadString(enrollBody, "nonce"),
                    UnixNow());
                if (!enrollResult.Item1)
                {
                    return (false, restartRequired, "The new license account binding is pending. Retry with the same key; your current license remains active.");
                }

                var bindingBody = BuildCurrentDeviceBindingBody(context.LicenseKey, deviceId, candidateToken);
                // After enrollment, the binding query must report this device as Bound to an
                // EndUser whose username matches the caller's exactly under ordinal comparison.
                var binding = ParseCurrentDeviceBindingResponse(
                    await PostUpgradeBindingJsonAsync("/v1/users/self-binding", bindingBody, ct).ConfigureAwait(false),
                    ReadString(bindingBody, "nonce"),
                    UnixNow());
                if (binding.Status != CurrentDeviceBindingStatus.Bound || binding.Role != UserRole.EndUser
                    || !string.Equals(binding.Username, username, StringComparison.Ordinal))
                {
                    return (false, restartRequired, "The new license did not confirm this exact non-admin account. Recovery data was retained.");
                }

                // The plan is read after binding. IsUpgradeInfoValid therefore requires the key to
                // be bound now, the opposite of the unbound state demanded before the journal was
                // created.
                var candidateInfo = await LookupKeyAsync(context.LicenseKey, deviceId, ct).ConfigureAwait(false);
                if (!IsUpgradeInfoValid(candidateInfo, DateTime.UtcNow))
                {
                    return (false, restartRequired, "The new plan could not be verified. Retry with the same key after reconnecting.");
                }
                // From here the settings swap may happen. Any later failure, including an
                // exception, reports that a restart is required, and finally stops the heartbeat
                // service.
                restartRequired = true;

                // Inside the coordinator, the authority binding and the local account are checked
                // again. The commit callback then checks the source credentials against the
                // settings it is about to change and throws instead of updating. Whether that
                // surfaces as false or reaches the outer catch, the caller gets a failure with the
                // journal kept.
                var applied = ProtectionTransitionCoordinator.Run(() =>
                {
                    if (!AuthorityBindingMatches(authority, environment, generation)
                        || !IsUpgradeEndUser(username, boundHwid))
                    {
                        return false;
                    }
                    return QuarivioSettings.TryUpdateAndCommit(current =>
                    {
                        if (!UpgradeSourceMatches(current, journal)
                            || !AuthorityBindingMatches(authority, environment, generation)
                            || !App.IsVerifiedRunningSessionEligible(current, username, DateTime.UtcNow))
                        {
                            throw new InvalidOperationException("The source license changed before upgrade activation.");
                        }
                        ApplyUpgradeTarget(current, journal, candidateInfo, DateTime.UtcNow);
                    }, out _);
                });
                // Success is confirmed by reading settings back, not only by the commit result.
                // The journal is cleared only after the target is seen as active.
                if (!applied
                    || !UpgradeTargetIsActive(QuarivioSettings.SnapshotCurrent(out _), journal))
                {
                    return (false, restartRequired, "The protected license swap could not be confirmed. Recovery data was retained; retry with the same key.");
                }
                LicenseUpgradeJournal.TryClearIfMatching(journal, out _);
                return (true, true, "Your new license is active. Restart Quarivio to load the new plan; your previous free license was not deleted.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through ct is rethrown. Other
                // OperationCanceledException instances, such as HTTP timeouts, fall through to the
                // general catch and become a failure result.
                throw;
            }
            catch
            {
                // The message depends on whether the swap may already have happened. After that
                // point, the user is told to restart and verify the saved license.
                return (
                    false,
                    restartRequired,
                    restartRequired
                        ? "Activation needs recovery after a protected save. Restart to verify the saved license, then resume using the same new key if needed."
                        : "Activation is temporarily unavailable. Your prior license and protected recovery data were retained; retry with the same new key.");
            }
            finally
            {
                // Once settings may hold the new license, the heartbeat service is stopped, not
                // just released from suspension by disposing the lease.
                if (restartRequired)
                {
                    LicenseHeartbeatService.Instance?.Stop();
                }
                heartbeatLease?.Dispose();
                if (gateHeld)
                {
                    LicenseUpgradeGate.Release();
                }
            }
        }

        /// <summary>
        /// Posts a binding request for activation to the authority URL that is active when the call
        /// is made. Only the self-enroll and self-binding endpoints are allowed. The reply must be
        /// a successful application/json response. Its body is read under ConsumerMaxResponseBytes,
        /// decoded as strict UTF-8, and the raw bytes are zeroed afterwards.
        /// </summary>
        private async Task<string> PostUpgradeBindingJsonAsync(string endpoint, string body, CancellationToken ct)
        {
            if (endpoint != "/v1/users/self-enroll" && endpoint != "/v1/users/self-binding")
            {
                // An unexpected endpoint throws. In ActivateUpgradeLicenseAsync this reaches the
                // general catch and becomes a failure result.
                throw new InvalidDataException("Unexpected upgrade binding endpoint.");
            }
            var authority = LicenseConfig.GetActiveLicenseServerUrl();
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, BuildLicenseAuthorityEndpoint(authority, endpoint))
            {
                Content = content
            };
            using var response = await SendBoundedLicenseResponseAsync(
                _http,
                request,
                ConsumerMaxResponseBytes,
                ct).ConfigureAwait(false);
            // A non-success status, missing content, or any media type other than application/json
            // throws instead of returning a body, so the response parsers never see an error page.
            if (!response.IsSuccessStatusCode || response.Content is null
                || !string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Upgrade binding proof unavailable.");
            }
            var raw = await ReadBoundedResponseBodyAsync(response.Content, ConsumerMaxResponseBytes, ct)
                .ConfigureAwait(false);
            // StrictUtf8 throws on invalid byte sequences. The finally block still clears the
            // buffer in that case.
            try { return StrictUtf8.GetString(raw); }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        /// <summary>
        /// Abandons a pending activation that is not yet finalized, after the authority confirms
        /// the abort. It takes the same heartbeat lease and gate as activation, so the two never
        /// run at once. Success is also reported when no journal exists.
        /// </summary>
        public async Task<(bool Success, string Reason)> CancelUpgradeActivationAsync(
            string username,
            string boundHwid,
            CancellationToken ct = default)
        {
            IDisposable? lease = null;
            var gateHeld = false;
            try
            {
                lease = await LicenseHeartbeatService.SuspendForLicenseTransitionAsync(ct).ConfigureAwait(false);
                await LicenseUpgradeGate.WaitAsync(ct).ConfigureAwait(false);
                gateHeld = true;
                if (!IsUpgradeEndUser(username, boundHwid))
                {
                    return (false, "Sign in to the device account before cancelling activation.");
                }
                var readResult = LicenseUpgradeJournal.TryRead(out var journal, out _);
                // No journal means nothing to cancel, and that counts as success.
                if (readResult == LicenseUpgradeJournalReadStatus.Absent)
                {
                    return (true, "No new activation is pending.");
                }
                // Cancellation is refused unless the entry is valid and not finalized, settings
                // still hold its source credentials, and its context, authority URL and authority
                // binding still match this session. The context is rebuilt from the journal's own
                // key, device and connection, so in practice this compares the caller's username
                // and the current authority with the entry.
                if (readResult != LicenseUpgradeJournalReadStatus.Valid
                    || journal.FinalizedAtUtc != DateTime.MinValue
                    || !UpgradeSourceMatches(QuarivioSettings.SnapshotCurrent(out _), journal)
                    || !TryCreateActivationContext(journal.CandidateLicenseKey, username, journal.DeviceId,
                        journal.ConnectionId, out var context, out _)
                    || !UpgradeJournalContextMatches(journal, context, LicenseConfig.GetActiveLicenseServerUrl(),
                        journal.AuthorityEnvironment, journal.AuthorityGeneration)
                    || !AuthorityBindingMatches(journal.AuthorityUrl, journal.AuthorityEnvironment, journal.AuthorityGeneration))
                {
                    return (false, "This activation must be resumed with the same key. Confirmed activation tokens cannot be discarded.");
                }

                // The abort request is authenticated with the journal's bootstrap secret. No token
                // is sent.
                var bootstrapSecret = UnprotectActivationBootstrapSecret(journal.ProtectedBootstrapSecret);
                if (!IsValidActivationBootstrapSecret(bootstrapSecret))
                {
                    return (false, "Protected activation recovery needs repair.");
                }
                // Uses protocol version 4 and the fixed abort operation. ExpectedRole is set to
                // EndUser here; elsewhere RequestPayload defaults it to -1.
                var request = new RequestPayload
                {
                    Version = 4,
                    Operation = "/v1/license/migration/pending/abort",
                    Key = context.LicenseKey,
                    DeviceId = context.DeviceId,
                    ConnectionId = context.ConnectionId,
                    Hwid = context.Hwid,
                    Username = context.Username,
                    ExpectedRole = (int)UserRole.EndUser,
                    Bootstrap = bootstrapSecret,
                    Nonce = NewConsumerNonce(),
                    UnixSeconds = UnixNow()
                };
                // Sent to the authority URL stored in the journal, which the check above has
                // already matched against the active one.
                var json = await PostConsumerJsonAsync(
                    journal.AuthorityUrl,
                    request.Operation,
                    request,
                    ct).ConfigureAwait(false);
                // The reply must have ok true and a status of aborted or absent, with no top-level
                // token or granted property. Source and authority are checked again after the
                // network call. The journal is cleared only if it still matches this entry, and a
                // failed clear makes the whole cancel fail.
                var status = ReadString(json, "status");
                if (!TryReadBool(json, "ok", out var ok) || !ok
                    || (status != "aborted" && status != "absent")
                    || TryFindTopLevelJsonProperty(json, "token", out _, out _)
                    || TryFindTopLevelJsonProperty(json, "granted", out _, out _)
                    || !UpgradeSourceMatches(QuarivioSettings.SnapshotCurrent(out _), journal)
                    || !AuthorityBindingMatches(journal.AuthorityUrl, journal.AuthorityEnvironment,
                        journal.AuthorityGeneration)
                    || !LicenseUpgradeJournal.TryClearIfMatching(journal, out _))
                {
                    return (false, "The pending activation could not be safely cancelled. Retry or resume with the same key.");
                }
                return (true, "The server confirmed cancellation. Your current license was retained.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                return (false, "Cancellation is temporarily unavailable. Recovery data was retained; retry after reconnecting.");
            }
            finally
            {
                lease?.Dispose();
                if (gateHeld)
                {
                    LicenseUpgradeGate.Release();
                }
            }
        }

        /// <summary>
        /// Looks up the account by name and requires the EndUser role, an ordinal username match
        /// and a local binding to boundHwid. If Users is null, the account is null and the check
        /// fails.
        /// </summary>
        private static bool IsUpgradeEndUser(string? username, string boundHwid)
        {
            var account = QuarivioEngine.Users?.GetUser(username!);
            try
            {
                return account is not null
                    && account.Role == UserRole.EndUser
                    && string.Equals(account.Username, username, StringComparison.Ordinal)
                    && App.IsLocallyBoundAuthenticatedUser(account, boundHwid);
            }
            finally
            {
                // Clears the account snapshot on every path, after the checks above have read it.
                UserCredentialStore.ClearAccountSnapshot(account);
            }
        }

        /// <summary>
        /// True only when settings still hold exactly the source credentials captured in the
        /// journal. Setup must be complete, no bootstrap state may be pending, and key, protected
        /// token, token issue time, bound username and authority provenance and generation must all
        /// be equal, with ordinal comparison for strings. For example, a different
        /// LicenseTokenIssuedAt alone is enough to return false.
        /// </summary>
        internal static bool UpgradeSourceMatches(QuarivioSettings? settings, LicenseUpgradeJournalEntry? entry)
        {
            return settings is not null
                && entry is not null
                && settings.SetupCompleted
                && !HasAnyActivationBootstrapState(settings)
                && string.Equals(settings.LicenseKey, entry.SourceLicenseKey, StringComparison.Ordinal)
                && string.Equals(settings.LicenseToken, entry.SourceProtectedToken, StringComparison.Ordinal)
                && settings.LicenseTokenIssuedAt == entry.SourceTokenIssuedAtUtc
                && string.Equals(settings.LastServerBoundUsername, entry.Username, StringComparison.Ordinal)
                && string.Equals(settings.LicenseTokenAuthorityProvenance, entry.SourceAuthorityProvenance, StringComparison.Ordinal)
                && string.Equals(settings.LicenseTokenAuthorityGeneration, entry.SourceAuthorityGeneration, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when settings hold the journal's finalized target: the candidate key, the same
        /// protected token string that ApplyUpgradeTarget copies in, the recorded username, and a
        /// verified authority binding for the journal's environment and generation. Unlike
        /// UpgradeSourceMatches, it does not compare the token's issue time.
        /// </summary>
        internal static bool UpgradeTargetIsActive(QuarivioSettings? settings, LicenseUpgradeJournalEntry? entry)
        {
            return settings is not null
                && entry is not null
                && entry.FinalizedAtUtc != DateTime.MinValue
                && settings.SetupCompleted
                && !HasAnyActivationBootstrapState(settings)
                && string.Equals(settings.LicenseKey, entry.CandidateLicenseKey, StringComparison.Ordinal)
                && string.Equals(settings.LicenseToken, entry.ProtectedCandidateToken, StringComparison.Ordinal)
                && string.Equals(settings.LastServerBoundUsername, entry.Username, StringComparison.Ordinal)
                && HasExpectedVerifiedTokenAuthorityBinding(
                    settings,
                    entry.AuthorityEnvironment,
                    entry.AuthorityGeneration);
        }

        /// <summary>
        /// Compares all eight identity fields with string ==, which is ordinal. A different
        /// connection id alone is enough to make a pending entry belong to another activation.
        /// </summary>
        private static bool UpgradeJournalContextMatches(
            LicenseUpgradeJournalEntry entry,
            ActivationContext context,
            string authority,
            string environment,
            string generation)
        {
            return entry.AuthorityUrl == authority
                && entry.AuthorityEnvironment == environment
                && entry.AuthorityGeneration == generation
                && entry.CandidateLicenseKey == context.LicenseKey
                && entry.Username == context.Username
                && entry.DeviceId == context.DeviceId
                && entry.ConnectionId == context.ConnectionId
                && entry.HardwareId == context.Hwid;
        }

        /// <summary>
        /// Expiry must be strictly after now, and both the device and chassis must be reported
        /// bound. The plan must be non-blank, already trimmed, free of CR, LF and NUL, and no
        /// longer in UTF-8 bytes than MaximumPublishDeviceIds. Seats of 0, which ParseLicenseInfo
        /// gives for out-of-range values, fail here.
        /// </summary>
        private static bool IsUpgradeInfoValid(LicenseInfo? info, DateTime now)
        {
            // Every field must be present and consistent with the tier. For example, Seats must be
            // between 1 and 100000, and IsBusiness must be true exactly when the tier is
            // BusinessBasic or higher.
            return info is not null
                && info.Granted
                && info.ExpiresAtUtc.HasValue
                && info.ExpiresAtUtc.Value > now
                && info.DeviceBindingKnown
                && info.DeviceBound
                && info.ChassisBindingKnown
                && info.ChassisBound
                && info.Tier != LicenseTierLevel.Unknown
                && Enum.IsDefined(typeof(LicenseTierLevel), info.Tier)
                && info.Seats >= 1 && info.Seats <= 100_000
                && !string.IsNullOrWhiteSpace(info.Plan)
                && info.Plan == info.Plan.Trim()
                && Encoding.UTF8.GetByteCount(info.Plan) <= MaximumPublishDeviceIds
                && info.Plan.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0
                && info.IsBusiness == (info.Tier >= LicenseTierLevel.BusinessBasic)
                && info.IsPersonal == (info.Tier < LicenseTierLevel.BusinessBasic);
        }

        /// <summary>
        /// Writes the journal's target into settings. The protected candidate token is copied as
        /// stored, the token issue time becomes the journal's finalization time, the last
        /// validation becomes now, and SetupMode becomes Business or Personal from the verified
        /// plan. It is called inside the TryUpdateAndCommit callback after the source checks.
        /// </summary>
        internal static void ApplyUpgradeTarget(
            QuarivioSettings settings,
            LicenseUpgradeJournalEntry entry,
            LicenseInfo info,
            DateTime now)
        {
            settings.LicenseKey = entry.CandidateLicenseKey;
            settings.LicenseToken = entry.ProtectedCandidateToken;
            settings.LicenseTokenIssuedAt = entry.FinalizedAtUtc;
            settings.LicenseLastValidatedAt = now;
            settings.LastServerBoundUsername = entry.Username;
            settings.LicensePlan = info.Plan;
            settings.LicenseTier = (int)info.Tier;
            settings.LicenseSeats = info.Seats;
            settings.SetupMode = info.IsBusiness ? "Business" : "Personal";
            ApplyVerifiedTokenAuthorityBinding(settings, entry.AuthorityEnvironment, entry.AuthorityGeneration);
        }

        /// <summary>
        /// Makes a field-by-field copy so the original entry stays unchanged as the expected value
        /// for TryWrite(old, new). Any field added to LicenseUpgradeJournalEntry must also be
        /// copied here, or each step of the activation would drop it.
        /// </summary>
        private static LicenseUpgradeJournalEntry CopyUpgradeJournal(LicenseUpgradeJournalEntry entry)
        {
            return new LicenseUpgradeJournalEntry
            {
                Id = entry.Id,
                SourceLicenseKey = entry.SourceLicenseKey,
                SourceProtectedToken = entry.SourceProtectedToken,
                SourceTokenIssuedAtUtc = entry.SourceTokenIssuedAtUtc,
                SourceAuthorityProvenance = entry.SourceAuthorityProvenance,
                SourceAuthorityGeneration = entry.SourceAuthorityGeneration,
                AuthorityUrl = entry.AuthorityUrl,
                AuthorityEnvironment = entry.AuthorityEnvironment,
                AuthorityGeneration = entry.AuthorityGeneration,
                Username = entry.Username,
                DeviceId = entry.DeviceId,
                ConnectionId = entry.ConnectionId,
                HardwareId = entry.HardwareId,
                CandidateLicenseKey = entry.CandidateLicenseKey,
                ProtectedBootstrapSecret = entry.ProtectedBootstrapSecret,
                ProtectedCandidateToken = entry.ProtectedCandidateToken,
                CreatedAtUtc = entry.CreatedAtUtc,
                FinalizedAtUtc = entry.FinalizedAtUtc
            };
        }

        /// <summary>
        /// Reads a verify reply whose protocol metadata PostConsumerJsonAsync already checked.
        /// granted must be a boolean; token, reason and licensed_to, when present, must be strings;
        /// bootstrap_pending, when present, must be a boolean, and only then is it known. Any other
        /// shape returns null, which callers treat as a malformed reply.
        /// </summary>
        private static ResponsePayload ParseResponse(string json)
        {
            // A reply without a readable boolean granted is malformed and gives null.
            if (string.IsNullOrWhiteSpace(json) || !TryReadBool(json, "granted", out bool granted))
                return null;
            var response = new ResponsePayload { Granted = granted };
            // Each optional string may be absent or JSON null. A duplicate key or a non-string
            // value makes the whole reply null.
            if (!TryReadOptionalJsonString(json, "token", out response.Token) ||
                !TryReadOptionalJsonString(json, "reason", out response.Reason) ||
                !TryReadOptionalJsonString(json, "licensed_to", out response.LicensedTo))
                return null;
            // When expires_unix is present it must be between 1 and 253402300799, the largest
            // value DateTimeOffset.FromUnixTimeSeconds accepts. Otherwise the reply is rejected
            // rather than the field being ignored.
            if (TryFindTopLevelJsonProperty(json, "expires_unix", out _, out _))
            {
                long? expires = ReadLong(json, "expires_unix");
                if (!expires.HasValue || expires.Value <= 0 || expires.Value > 253402300799L) return null;
                response.ExpiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(expires.Value).UtcDateTime;
            }
            // BootstrapPendingKnown is set only for an explicit boolean. Activation requires it to
            // be known, so an absent field leads to refusal.
            if (TryFindTopLevelJsonProperty(json, "bootstrap_pending", out _, out _))
            {
                if (!TryReadBool(json, "bootstrap_pending", out bool pending)) return null;
                response.BootstrapPending = pending;
                response.BootstrapPendingKnown = true;
            }
            return response;
        }

        /// <summary>
        /// An absent property gives null and succeeds; a present one must be a single string or
        /// the JSON literal null.
        /// </summary>
        private static bool TryReadOptionalJsonString(string json, string key, out string value)
        {
            value = null;
            // count is how many times the key appears at the top level. Zero means absent and
            // succeeds with null; two or more means a duplicate and fails.
            if (!TryScanTopLevelJsonProperty(json, key, out int start, out int end, out int count)) return false;
            if (count == 0) return true;
            if (count != 1) return false;
            // The span from start to end is compared against the literal null. The value null
            // succeeds and leaves value null.
            if (end - start == 4 && string.CompareOrdinal(json, start, "null", 0, 4) == 0) return true;
            // Any other value must read as a string. A number or an object gives null from
            // ReadString and fails.
            value = ReadString(json, key);
            return value != null;
        }

        /// <summary>
        /// Asks the active licensing authority what it knows about a key for this device. Returns
        /// null when the authority cannot be reached or its reply is malformed; a refused key comes
        /// back with Granted false and the server's reason. Binding flags are Known only when the
        /// reply states them.
        /// </summary>
        public async Task<LicenseInfo> LookupKeyAsync(string key, string deviceId, CancellationToken ct = default)
        {
            try
            {
                // The key is trimmed and upper-cased with the invariant culture. The device id is
                // only trimmed, so its case is kept.
                string normalisedKey = (key ?? string.Empty).Trim().ToUpperInvariant();
                string normalisedDevice = (deviceId ?? string.Empty).Trim();
                // Both fields are limited to 128 characters of their allowed form. An invalid one
                // returns null without contacting the server.
                if (!IsValidActivationContextField(normalisedKey, 128) ||
                    !IsValidAsciiIdentityField(normalisedDevice, 128))
                    return null;
                // The connection id is derived from the normalised device id, not taken from the
                // fleet identity. A missing local hardware id is sent as an empty string.
                var request = new RequestPayload
                {
                    Version = ConsumerProtocolVersion,
                    Operation = "/v1/license/info",
                    Key = normalisedKey,
                    DeviceId = normalisedDevice,
                    ConnectionId = Fleet.FleetIdentity.DeriveConnectionId(normalisedDevice),
                    Hwid = TryGetLocalHwid() ?? string.Empty,
                    MachineName = Environment.MachineName ?? string.Empty,
                    OsVersion = Environment.OSVersion?.VersionString ?? string.Empty,
                    AppVersion = UpdateService.CurrentVersion,
                    Nonce = NewConsumerNonce(),
                    UnixSeconds = UnixNow()
                };
                string json = await PostConsumerJsonAsync(
                    LicenseConfig.GetActiveLicenseServerUrl(),
                    "/v1/license/info",
                    request,
                    ct).ConfigureAwait(false);
                return ParseLicenseInfo(json);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through ct escapes. Any other failure, including a
                // malformed reply that makes a helper throw, is logged and returns null.
                throw;
            }
            catch (Exception ex)
            {
                // Logging errors are swallowed, so the method still returns null.
                try { Logging.EventLogger.Instance.Warning("License", "key lookup failed: " + ex.Message); }
                catch { }
                return null;
            }
        }

        private static LicenseInfo ParseLicenseInfo(string json)
        {
            // A reply without a boolean granted, or with a bad reason, licensed_to or plan field,
            // gives null. A refused key returns after these three strings, with every other field
            // left at its default.
            if (string.IsNullOrWhiteSpace(json) || !TryReadBool(json, "granted", out bool granted))
                return null;
            var info = new LicenseInfo { Granted = granted };
            if (!TryReadOptionalJsonString(json, "reason", out string reason) ||
                !TryReadOptionalJsonString(json, "licensed_to", out string licensedTo) ||
                !TryReadOptionalJsonString(json, "plan", out string plan))
                return null;
            info.Reason = reason;
            info.LicensedTo = licensedTo;
            info.Plan = plan;
            if (!granted) return info;

            // tier must be 1 to int.MaxValue and a defined LicenseTierLevel, or it becomes
            // Unknown. For example, a tier of 0 gives Unknown, and Unknown is never counted as
            // either business or personal.
            long? tier = ReadLong(json, "tier");
            info.Tier = tier.HasValue && tier.Value > 0 && tier.Value <= int.MaxValue &&
                        Enum.IsDefined(typeof(LicenseTierLevel), (int)tier.Value)
                ? (LicenseTierLevel)(int)tier.Value
                : LicenseTierLevel.Unknown;
            info.IsBusiness = info.Tier != LicenseTierLevel.Unknown && LicenseTier.IsBusiness(info.Tier);
            info.IsPersonal = info.Tier != LicenseTierLevel.Unknown && LicenseTier.IsPersonal(info.Tier);
            long? seats = ReadLong(json, "seats");
            // Seats outside 1 to int.MaxValue become 0. That is rejected later by
            // IsUpgradeInfoValid.
            info.Seats = seats.HasValue && seats.Value > 0 && seats.Value <= int.MaxValue ? (int)seats.Value : 0;
            // Unlike ParseResponse, an out-of-range expires_unix here does not reject the reply;
            // ExpiresAtUtc is just left unset.
            long? expires = ReadLong(json, "expires_unix");
            if (expires.HasValue && expires.Value > 0 && expires.Value <= 253402300799L)
                info.ExpiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(expires.Value).UtcDateTime;
            // A binding is Known only when its field is a readable boolean. A Bound flag is never
            // true while its state is unknown.
            info.DeviceBindingKnown = TryReadBool(json, "device_bound", out bool deviceBound);
            info.DeviceBound = info.DeviceBindingKnown && deviceBound;
            info.ChassisBindingKnown = TryReadBool(json, "chassis_bound", out bool chassisBound);
            info.ChassisBound = info.ChassisBindingKnown && chassisBound;
            return info;
        }

        /// <summary>
        /// The client that fetches the authority discovery document: the same hardened handler
        /// and timeout as the licensing client, kept separate so discovery never shares its
        /// connection pool.
        /// </summary>
        private static HttpClient CreateOfficialAuthorityDiscoveryClient()
        {
            // Uses a new hardened handler with an 8-second timeout and the app's version as
            // User-Agent, separate from _http.
            var http = new HttpClient(CreateHardenedHttpHandler()) { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Quarivio/" + UpdateService.CurrentVersion);
            return http;
        }

        /// <summary>
        /// Reads the account the authority binds to this device, for the setup wizard. Any failure
        /// is a Recovery result, never Unbound.
        /// </summary>
        public async Task<CurrentDeviceBindingResult> FindClaimedFleetUsernameForCurrentDeviceAsync(
            string licenseKey, string deviceId, CancellationToken ct = default)
        {
            // A blank key or an invalid device id gives a Recovery result without a request. The
            // key is trimmed and upper-cased with the invariant culture before the lookup.
            if (string.IsNullOrWhiteSpace(licenseKey) || !IsValidAsciiIdentityField(deviceId, 128))
                return CurrentDeviceBindingResult.Recovery("binding_identity_missing");
            // A null result from the binding operation is also turned into Recovery, so the caller
            // never sees null.
            return await CurrentDeviceBindingOpAsync(
                licenseKey.Trim().ToUpperInvariant(), deviceId, ct).ConfigureAwait(false) ??
                CurrentDeviceBindingResult.Recovery("binding_lookup_failed");
        }

        /// <summary>
        /// One verified page of the fleet account directory, read for the signed-in administrator
        /// under a fresh management lease. When the server reports that the directory changed
        /// under a continuation, the traversal restarts from the first page, at most
        /// MaximumFleetDirectoryRestarts times. Null on any failure.
        /// </summary>
        public async Task<FleetUserPageResult> ListFleetUsersPageAsync(
            string licenseKey, string deviceId, string directoryGeneration, string cursor,
            CancellationToken ct = default)
        {
            // Without a resolvable acting administrator no request is made and null is returned.
            if (!TryResolveFleetManagementActor(out string actingUsername, out _)) return null;
            string generation = directoryGeneration ?? string.Empty;
            string pageCursor = cursor ?? string.Empty;
            int restarts = 0;
            while (true)
            {
                string json;
                try
                {
                    json = await UserOpAsync("/v1/users/list", licenseKey, deviceId, null,
                        (int)UserRole.EndUser, null, null, actingUsername, ct,
                        FleetUserPageSize, generation, pageCursor).ConfigureAwait(false);
                }
                catch (InvalidDataException)
                {
                    // Only InvalidDataException is turned into null here. Any other exception from
                    // UserOpAsync reaches the caller.
                    return null;
                }
                // A page that fails parsing against the requested size, generation and cursor
                // gives null.
                if (string.IsNullOrEmpty(json) ||
                    !TryParseFleetUserPage(json, FleetUserPageSize, generation, pageCursor,
                        out FleetUserPageResult page, out bool directoryChanged))
                    return null;
                // A stable page is returned with how many restarts came before it.
                if (!directoryChanged)
                {
                    page.WasRestarted = restarts > 0;
                    page.RestartCount = restarts;
                    return page;
                }
                // restarts is incremented before the check. With a limit of 2, the first and
                // second directory changes restart, and the third returns null.
                if (++restarts > MaximumFleetDirectoryRestarts) return null;
                // A restart drops the generation and cursor, so the next request reads the first
                // page of the new directory state.
                generation = string.Empty;
                pageCursor = string.Empty;
            }
        }

        /// <summary>
        /// Asks the authority to permanently delete this device's seat. Only the signed-in account
        /// the seat is bound to may ask, with this device's token. ServerConfirmed is set only for
        /// an exact, well-formed reply that grants the deletion.
        /// </summary>
        public async Task<SeatDeletionResult> DeleteCurrentDeviceSeatAsync(
            string username, string deviceId, string connectionId, CancellationToken ct = default)
        {
            QuarivioSettings settings = QuarivioSettings.SnapshotCurrent(out _);
            // Without an activated local seat, no request is sent and the result is not
            // server-confirmed.
            if (!HasLocalActivatedSeat(settings))
                return SeatDeletion(SeatDeletionStatus.NoLocalSeat, false, "This device has no activated license seat.");
            // The username must be canonical and equal the last server-bound username. The device
            // id must be valid, and the connection id must equal the one derived from that device
            // id.
            if (!Identity.UsernameIdentity.IsCanonicalDisplayName(username) ||
                !string.Equals(settings.LastServerBoundUsername, username, StringComparison.Ordinal) ||
                !IsValidAsciiIdentityField(deviceId, 128) ||
                !string.Equals(Fleet.FleetIdentity.DeriveConnectionId(deviceId), connectionId, StringComparison.Ordinal))
                return SeatDeletion(SeatDeletionStatus.InvalidLocalBinding, false,
                    "The signed-in account or device identity does not match this seat.");
            string token = UnprotectConsumerToken(settings.LicenseToken);
            string hwid = TryGetLocalHwid();
            // The stored token must decode to a valid consumer token, and the local hardware id
            // must pass the identity-field check with MaximumFleetUserNoteUtf8Bytes as its limit.
            if (!IsValidConsumerToken(token) || !IsValidAsciiIdentityField(hwid, MaximumFleetUserNoteUtf8Bytes))
                return SeatDeletion(SeatDeletionStatus.InvalidLocalBinding, false,
                    "The device token or hardware identity is unavailable.");
            var request = new RequestPayload
            {
                Version = ConsumerProtocolVersion,
                Operation = "/v1/license/seat/delete",
                Key = settings.LicenseKey,
                DeviceId = deviceId,
                ConnectionId = connectionId,
                Hwid = hwid,
                Username = username,
                Token = token,
                Nonce = NewConsumerNonce(),
                UnixSeconds = UnixNow()
            };
            try
            {
                string json = await PostConsumerJsonAsync(
                    LicenseConfig.GetActiveLicenseServerUrl(),
                    "/v1/license/seat/delete",
                    request,
                    ct).ConfigureAwait(false);
                // Any deviation in the reply throws. The general catch below turns that into
                // Unavailable with ServerConfirmed false.
                ExactSeatDeletionResponse response = ParseExactSeatDeletionResponse(json);
                // A refusal keeps the server's reason, or a default when the reason is null.
                if (!response.Granted)
                    return SeatDeletion(SeatDeletionStatus.Denied, false,
                        response.Reason ?? "The licensing server refused to delete this seat.");
                // A granted reply with the exact reason already_deleted is reported as
                // AlreadyDeleted. Every other granted reply counts as Deleted, and both are
                // server-confirmed.
                return string.Equals(response.Reason, "already_deleted", StringComparison.Ordinal)
                    ? SeatDeletion(SeatDeletionStatus.AlreadyDeleted, true, "The seat was already deleted.")
                    : SeatDeletion(SeatDeletionStatus.Deleted, true, response.Reason ?? "The seat was deleted.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return SeatDeletion(SeatDeletionStatus.Unavailable, false,
                    "The licensing server could not confirm the deletion: " + ex.Message);
            }
            finally
            {
                token = null;
            }
        }

        private static SeatDeletionResult SeatDeletion(SeatDeletionStatus status, bool confirmed, string reason)
        {
            return new SeatDeletionResult { Status = status, ServerConfirmed = confirmed, Reason = reason };
        }

        /// <summary>
        /// The seat-deletion reply must hold exactly these seven keys, once each, and nothing
        /// else; reason may be null. Anything else throws InvalidDataException.
        /// </summary>
        private static ExactSeatDeletionResponse ParseExactSeatDeletionResponse(string json)
        {
            // An empty or whitespace reply throws before parsing starts.
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("Seat deletion reply is empty.");
            var response = new ExactSeatDeletionResponse();
            // Names seen so far, used to reject a key that appears twice.
            var properties = new HashSet<string>(StringComparer.Ordinal);
            int cursor = 0;
            // The cursor is moved past the opening brace. Each loop pass reads one property name
            // and its value and then moves past a comma.
            BeginExactOfficialDiscoveryObject(json, ref cursor);
            do
            {
                string property = ReadExactOfficialDiscoveryProperty(json, ref cursor);
                if (!properties.Add(property)) throw new InvalidDataException("Seat deletion reply repeats a property.");
                switch (property)
                {
                    case "v": response.Version = ReadExactSeatDeletionInteger(json, ref cursor); break;
                    case "op": response.Operation = ReadExactSeatDeletionString(json, ref cursor, false); break;
                    case "granted": response.Granted = ReadExactSeatDeletionBoolean(json, ref cursor); break;
                    case "reason": response.Reason = ReadExactSeatDeletionString(json, ref cursor, true); break;
                    case "request_nonce": response.RequestNonce = ReadExactSeatDeletionString(json, ref cursor, false); break;
                    case "server_nonce": response.ServerNonce = ReadExactSeatDeletionString(json, ref cursor, false); break;
                    case "server_time": response.ServerTime = ReadExactSeatDeletionInteger(json, ref cursor); break;
                    // Any property outside the seven known names makes the whole reply invalid.
                    default: throw new InvalidDataException("Seat deletion reply holds an unknown property.");
                }
            } while (MoveToNextExactOfficialDiscoveryProperty(json, ref cursor));
            // After the closing brace only whitespace may follow. Any other trailing text leaves
            // the cursor short of the end and throws below.
            SkipExactJsonWhitespace(json, ref cursor);
            // All seven properties must have been seen. The version must equal
            // ConsumerProtocolVersion and the operation must be the seat-delete path.
            if (cursor != json.Length || properties.Count != 7 ||
                response.Version != ConsumerProtocolVersion ||
                !string.Equals(response.Operation, "/v1/license/seat/delete", StringComparison.Ordinal))
                throw new InvalidDataException("Seat deletion reply is incomplete.");
            return response;
        }

        private static string ReadExactSeatDeletionString(string json, ref int cursor, bool allowNull)
        {
            // When allowNull is set, a literal null at the cursor is consumed and gives null.
            // Otherwise a JSON string must follow, or the method throws.
            if (allowNull && string.CompareOrdinal(json, cursor, "null", 0, 4) == 0)
            {
                cursor += 4;
                return null;
            }
            if (!TryParseJsonString(json, ref cursor, out string value))
                throw new InvalidDataException("Seat deletion reply holds an invalid string.");
            return value;
        }

        private static readonly TimeSpan ConsumerResponseTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Exact reason texts grouped under this name. Any comparison against them matches only if
        /// the server's wording is identical character for character.
        /// </summary>
        internal static readonly string[] FreedSeatTokenRejectionReasons =
        {
            "device token does not match an existing device",
            "valid activation bootstrap proof required"
        };
        private static readonly TimeSpan ActivationBootstrapLifetime = TimeSpan.FromHours(24);
        /// <summary>
        /// No byte-order mark, and invalid byte sequences throw instead of being replaced.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly byte[] ConsumerTokenEntropy =
            Encoding.UTF8.GetBytes("Quarivio.ConsumerLicenseToken.v2");
        private static readonly byte[] ConsumerBootstrapEntropy =
            Encoding.UTF8.GetBytes("Quarivio.ConsumerActivationBootstrap.v1");
        private static readonly HttpClient _http = CreateClient();
        private static readonly HttpClient OfficialAuthorityDiscoveryHttp = CreateOfficialAuthorityDiscoveryClient();
        // Serializes protected source/journal handoff.
        private static readonly SemaphoreSlim LicenseUpgradeGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The five identity values of one activation. UpgradeJournalContextMatches compares them
        /// with the journal's fields.
        /// </summary>
        private sealed class ActivationContext
        {
            public string LicenseKey;
            public string DeviceId;
            public string ConnectionId;
            public string Hwid;
            public string Username;
        }

        /// <summary>
        /// Lightweight row for the accounts grid: one account on this PC's license.
        /// </summary>
        public class FleetUserSummary
        {
            public string Username { get; set; }

            public int Role { get; set; }

            public string BoundDevice { get; set; }

            public string BoundHwidPrefix { get; set; }

            public long CreatedUnix { get; set; }

            public long ClaimedUnix { get; set; }

            public string Note { get; set; }

            /// <summary>True if this account carries a bound hardware ID prefix (claimed).</summary>
            public bool Claimed => !string.IsNullOrEmpty(BoundHwidPrefix);
        }

        /// <summary>
        /// Filled by ParseExactSeatDeletionResponse, with each field set at most once. Reason may
        /// remain null.
        /// </summary>
        private sealed class ExactSeatDeletionResponse
        {
            internal long Version;
            internal string Operation;
            internal bool Granted;
            internal string Reason;
            internal string RequestNonce;
            internal string ServerNonce;
            internal long ServerTime;
        }

        /// <summary>
        /// One page of fleet user results plus pagination metadata.
        /// </summary>
        public sealed class FleetUserPageResult
        {
            public List<LicenseClient.FleetUserSummary> Users { get; internal set; }
            public string DirectoryGeneration { get; internal set; }
            public bool HasMore { get; internal set; }
            public string NextCursor { get; internal set; }
            /// <summary>
            /// Set by ListFleetUsersPageAsync: WasRestarted is true when RestartCount is above
            /// zero.
            /// </summary>
            public bool WasRestarted { get; internal set; }
            public int RestartCount { get; internal set; }
        }

        /// <summary>
        /// Lightweight device detail for the Devices tab.
        /// </summary>
        public class FleetDeviceSummary
        {
            public string DeviceId;
            public string Username;
            public string Machine;
            public string AppVersion;
            public long LastPushUnix;
            public long UptimeSeconds;
            public int ThreatsBlockedToday;
            public int FilesScannedToday;
            public int PendingReviewCount;
            public int QuarantinedCount;
            public long LastDetectionUnix;
            public string SettingsHash;
        }

        /// <summary>
        /// One row of the audit feed. <see cref="Extra"/> holds the row's extra
        /// payload as string-to-string pairs.
        /// </summary>
        public class AuditEntrySummary
        {
            public string EventId;
            public long At;
            public string DeviceId;
            public string Username;
            public string Kind;
            public string Message;
            public Dictionary<string, string> Extra;
        }

        /// <summary>
        /// Page wrapper around <c>AuditEntrySummary</c> rows.
        /// </summary>
        public class AuditPage
        {
            public List<LicenseClient.AuditEntrySummary> Entries = new List<LicenseClient.AuditEntrySummary>();
            public bool HasMore;
            public string NextCursor = string.Empty;
        }

        /// <summary>
        /// Result of one update publish attempt.
        /// </summary>
        public class UpdatePublishResult
        {
            public bool Ok;
            public string Reason;
            public string DeploymentId;
            public string Sha256;
            public int FanOut;
        }

        /// <summary>
        /// Per-device slot inside a deployment's detail payload.
        /// </summary>
        public class DeploymentDeviceStatus
        {
            public string Device;
            public string Status;
            public string Detail;
            public long UpdatedUnix;
        }

        /// <summary>
        /// One row in the deployment history.
        /// </summary>
        public class DeploymentSummary
        {
            public string DeploymentId;
            public string Channel;
            public string Version;
            public string TargetMode;
            public long SizeBytes;
            public long PublishedUnix;
            public bool Mandatory;
            public bool Active;
            public List<LicenseClient.DeploymentDeviceStatus> Statuses = new List<LicenseClient.DeploymentDeviceStatus>();
        }

        /// <summary>
        /// The LAN master slot for the requesting device's subnet.
        /// </summary>
        public class LanMasterInfo
        {
            public bool Granted;
            public bool IsRefresh;
            public bool HasMaster;
            public string Reason;
            public string SubnetId;
            public string LicenseKey;
            public string MasterDeviceId;
            public string MasterMachine;
            public string RouterMac;
            public string GatewayIp;
            public string SubnetPrefix;
            public long ClaimedAtUnix;
            public long LastSeenUnix;
        }

        /// <summary>
        /// One request body for the consumer endpoints. Fields a caller does not set keep their
        /// defaults. ExpectedRole stays -1 unless set, as the cancel path does with EndUser.
        /// </summary>
        private class RequestPayload
        {
            public int Version;
            public string Operation;
            public string Username;
            public string DeviceId;
            public string ConnectionId;
            public string MachineName;
            public string OsVersion;
            public string AppVersion;
            public string Nonce;
            public long UnixSeconds;
            public string Key;
            public string Hwid;
            public string Token;
            /// <summary>
            /// Carries the bootstrap secret for the cancel path. Left null when a request does not
            /// use one.
            /// </summary>
            public string? Bootstrap;
            public int ExpectedRole = -1;
        }

        private class ResponsePayload
        {
            public bool Granted;
            public string? Token;
            public string? Reason;
            public string? LicensedTo;
            public DateTime? ExpiresAtUtc;
            /// <summary>
            /// BootstrapPending holds the server's value only when BootstrapPendingKnown is true;
            /// otherwise it is just the default false.
            /// </summary>
            public bool BootstrapPending;
            public bool BootstrapPendingKnown;
        }
    }
}
