/*
 * Talks to the licensing authority over HTTP to keep this device's license usable. It sends
 * heartbeats, refreshes plan entitlements, decides offline grace, and verifies an existing token
 * or activates the device. All state is shared through QuarivioSettings: each method reads a
 * snapshot, writes through TryUpdateAndCommit closures that re-check the stored values first, and
 * then re-reads the snapshot to confirm what was written. Activation runs in a fixed order: verify
 * any stored token, and if there is none or it was abandoned, stage a bootstrap, obtain a pending
 * token, persist it, then finalize that same token and clear the bootstrap. Network failures fall
 * back to ApplyOfflineGrace only while a usable stored token is in play.
 */
namespace Quarivio.Core;

using System.Net.Sockets;
using Microsoft.Win32;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Net.Http;
using System;
using System.Management;
using Quarivio.Core.Logging;

public partial class LicenseClient
{
    /// <summary>
    /// Unreachable covers a reply that does not parse and any exception other than a cancellation
    /// requested by the caller. Denied is returned before any network call when local settings,
    /// token, key or device id fail validation.
    /// </summary>
    public enum HeartbeatResult { Ok, Unreachable, Denied }

    /// <summary>How long a device that holds a verified token may run without reaching the authority.</summary>
    internal static readonly TimeSpan OfflineGraceLifetime = TimeSpan.FromHours(72);

    /// <summary>
    /// Sends this device's stored token to the authority. Ok when the authority grants it,
    /// Denied when it refuses it or no usable token is stored, Unreachable when no well-formed
    /// reply arrives. Only a cancellation requested through ct propagates.
    /// </summary>
    public async Task<HeartbeatResult> SendHeartbeatDetailedAsync(string deviceId, CancellationToken ct = default)
    {
        // The token is declared outside the try so the finally block can drop the reference on
        // every exit path, including exceptions.
        string token = null;
        try
        {
            // The snapshot may be null. That case is folded into the validation below and returns
            // Denied rather than throwing.
            var settings = QuarivioSettings.SnapshotCurrent(out _);
            // The stored value is protected. The unprotected form is checked with
            // IsValidConsumerToken before it is used in the request.
            token = UnprotectConsumerToken(settings?.LicenseToken);
            // A null device id becomes an empty string, which then fails
            // IsValidAsciiIdentityField. An id such as "  dev-1 " is sent as "dev-1".
            string normalisedDevice = (deviceId ?? string.Empty).Trim();
            // The key is limited to 128 characters under the activation-context rules and the
            // device id to 128 ASCII identity characters. Any failure short-circuits to Denied
            // with no request sent.
            if (settings == null || !IsValidConsumerToken(token) ||
                !IsValidActivationContextField(settings.LicenseKey, 128) ||
                !IsValidAsciiIdentityField(normalisedDevice, 128))
            {
                return HeartbeatResult.Denied;
            }
            // ConnectionId is derived from the normalised device id, so the same trimmed id always
            // yields the same connection id. Hwid falls back to empty when TryGetLocalHwid returns
            // null. Nonce and UnixSeconds are generated fresh for every heartbeat.
            var request = new RequestPayload
            {
                Version = ConsumerProtocolVersion,
                Operation = "/v1/license/heartbeat",
                Key = settings.LicenseKey,
                DeviceId = normalisedDevice,
                ConnectionId = Quarivio.Core.Fleet.FleetIdentity.DeriveConnectionId(normalisedDevice),
                Hwid = TryGetLocalHwid() ?? string.Empty,
                Username = settings.LastServerBoundUsername,
                Token = token,
                AppVersion = UpdateService.CurrentVersion,
                Nonce = NewConsumerNonce(),
                UnixSeconds = UnixNow()
            };
            // The caller's token is passed to the post, so a requested cancellation surfaces as
            // OperationCanceledException and is rethrown below.
            var raw = await PostConsumerJsonAsync(
                LicenseConfig.GetActiveLicenseServerUrl(),
                "/v1/license/heartbeat",
                request,
                ct).ConfigureAwait(false);
            // ParseResponse returning null means the reply was not well formed. It is treated like
            // no reply at all.
            var response = ParseResponse(raw);
            if (response == null) return HeartbeatResult.Unreachable;
            // A grant that names a different token does not vouch for the stored one.
            if (response.Granted &&
                (string.IsNullOrEmpty(response.Token) || ConstantTimeStringEquals(response.Token, token)))
            {
                // Example: Granted with an empty Token gives Ok. Granted with a token that differs
                // from the stored one gives Denied. Not granted always gives Denied.
                return HeartbeatResult.Ok;
            }
            return HeartbeatResult.Denied;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from the caller's token escapes. An OperationCanceledException
            // from any other source, such as an HTTP timeout, falls through to the general catch
            // and yields Unreachable.
            throw;
        }
        catch (Exception ex)
        {
            // Logging sits in its own try so a failing logger cannot replace the Unreachable
            // result with a new exception.
            try { Quarivio.Core.Logging.EventLogger.Instance.Warning("License", $"heartbeat error: {ex.Message}"); } catch { }
            return HeartbeatResult.Unreachable;
        }
        finally
        {
            // Runs after both return and exception paths.
            token = null;
        }
    }

    /// <summary>
    /// Re-reads the plan of this device's key and commits plan, tier, seats and mode when the
    /// authority reports a complete grant bound to this device. Only the server-bound account of
    /// an activated seat may refresh. False when nothing verified could be applied.
    /// </summary>
    public async Task<bool> RefreshEntitlementsAsync(string username, string deviceId, CancellationToken ct = default)
    {
        // The guard compares usernames with ordinal, case-sensitive equality. "Alice" and "alice"
        // do not match, and nothing is refreshed.
        var settings = QuarivioSettings.SnapshotCurrent(out _);
        if (!HasLocalActivatedSeat(settings) ||
            string.IsNullOrEmpty(username) ||
            !string.Equals(settings.LastServerBoundUsername, username, StringComparison.Ordinal))
        {
            return false;
        }
        // The key is captured here so the commit closure can detect that the stored key changed
        // while the lookup was awaited.
        string key = settings.LicenseKey;
        // This method has no catch, so an exception from LookupKeyAsync reaches the caller instead
        // of becoming false.
        var info = await LookupKeyAsync(key, deviceId, ct).ConfigureAwait(false);
        // Validity of the looked-up info is judged against the current UTC time. Invalid info
        // returns false before settings are touched.
        if (!IsUpgradeInfoValid(info, DateTime.UtcNow)) return false;
        // The closure re-checks both the key and the bound username against the live settings. The
        // thrown exception is how the update is abandoned.
        bool committed = QuarivioSettings.TryUpdateAndCommit(s =>
        {
            // The key must still be the one that was looked up; a swap in between wins.
            if (!string.Equals(s.LicenseKey, key, StringComparison.Ordinal) ||
                !string.Equals(s.LastServerBoundUsername, username, StringComparison.Ordinal))
                throw new InvalidOperationException("The license changed during entitlement refresh.");
            s.LicensePlan = info.Plan;
            // Tier is stored as the integer value of info.Tier, and the confirmation below
            // compares against that same cast.
            s.LicenseTier = (int)info.Tier;
            s.LicenseSeats = info.Seats;
            // SetupMode is derived only from IsBusiness: true gives "Business", anything else
            // gives "Personal".
            s.SetupMode = info.IsBusiness ? "Business" : "Personal";
        }, out _);
        if (!committed) return false;
        // Re-reads the committed state and reports success only when tier, seats and plan
        // (ordinal) all match what was written. SetupMode is not part of this check.
        var confirmed = QuarivioSettings.SnapshotCurrent(out _);
        return confirmed.LicenseTier == (int)info.Tier &&
               confirmed.LicenseSeats == info.Seats &&
               string.Equals(confirmed.LicensePlan, info.Plan, StringComparison.Ordinal);
    }

    /// <summary>
    /// The verdict when the authority could not be asked. Offline grace holds only for a stored,
    /// readable device token bound to the exact active authority generation and last verified
    /// within OfflineGraceLifetime (and not in the future); otherwise the offline window has
    /// ended and the result is Expired.
    /// </summary>
    private static LicenseResult ApplyOfflineGrace(QuarivioSettings settings, string reason)
    {
        DateTime now = DateTime.UtcNow;
        // A null settings object gives MinValue, which can never be eligible. Local or Unspecified
        // timestamps are converted with ToUniversalTime, so Unspecified values are read as local
        // time.
        DateTime lastValidated = settings == null
            ? DateTime.MinValue
            : (settings.LicenseLastValidatedAt.Kind == DateTimeKind.Utc
                ? settings.LicenseLastValidatedAt
                : settings.LicenseLastValidatedAt.ToUniversalTime());
        // Every condition must hold. The MinValue test uses the raw stored value. The future check
        // allows ConsumerClockSkewSeconds of clock skew. Example: last validated 71 hours ago is
        // eligible; 73 hours ago is not. A timestamp more than the skew ahead of now is rejected
        // as well.
        bool eligible = settings != null &&
            HasValidProtectedConsumerToken(settings.LicenseToken) &&
            LicenseConfig.TryGetActiveLicenseAuthorityBinding(out _, out _, out string activeGeneration) &&
            HasExactOfflineGraceAuthorityBinding(settings, activeGeneration) &&
            settings.LicenseLastValidatedAt != DateTime.MinValue &&
            lastValidated <= now.AddSeconds(ConsumerClockSkewSeconds) &&
            now - lastValidated <= OfflineGraceLifetime;
        if (!eligible)
        {
            // A null reason is replaced with the default text before the suffix is appended.
            return new LicenseResult
            {
                Status = LicenseStatus.Expired,
                Reason = (reason ?? "Licensing authority unavailable") +
                         "; the offline verification window does not apply."
            };
        }
        // A warning is logged only when grace is granted.
        try { Quarivio.Core.Logging.EventLogger.Instance.Warning("License", $"offline grace: {reason}"); } catch { }
        // Expiry counts from the last validation, not from now. Example: validated Monday 10:00
        // UTC gives an expiry of Thursday 10:00 UTC, however often this runs in between.
        return new LicenseResult
        {
            Status = LicenseStatus.OfflineGrace,
            Reason = reason ?? "Licensing authority unavailable",
            ExpiresAtUtc = lastValidated + OfflineGraceLifetime
        };
    }

    /// <summary>
    /// Runs inside the pending-token commit. The bootstrap already staged for this activation is
    /// kept as it is; when none is staged (it was cleared meanwhile) the exact context and the
    /// protected secret are staged again so a later run can prove the same activation. A
    /// bootstrap for another context or secret aborts the commit.
    /// </summary>
    private static void ApplyActivationBootstrapContext(
        QuarivioSettings settings,
        ActivationContext activation,
        string bootstrapSecret,
        DateTime stagedAt)
    {
        // Existing bootstrap state is never overwritten here. RequireMatchingActivationBootstrap
        // is left to abort the commit when the state belongs to another context or secret.
        if (HasAnyActivationBootstrapState(settings))
        {
            RequireMatchingActivationBootstrap(settings, activation, bootstrapSecret);
            return;
        }
        // Only the protected form of the secret is stored. The context fields are copied one by
        // one from the activation, and stagedAt is the same instant the caller uses for the
        // token's issue time.
        settings.LicenseBootstrapSecret = ProtectActivationBootstrapSecret(bootstrapSecret);
        settings.LicenseBootstrapKey = activation.LicenseKey;
        settings.LicenseBootstrapDeviceId = activation.DeviceId;
        settings.LicenseBootstrapConnectionId = activation.ConnectionId;
        settings.LicenseBootstrapHwid = activation.Hwid;
        settings.LicenseBootstrapUsername = activation.Username;
        settings.LicenseBootstrapCreatedAt = stagedAt;
    }

    /// <summary>
    /// Runs guard checks in order: enrollment code format, official-authority requirement,
    /// migration provenance, authority presence, authority binding capture and endpoint preflight.
    /// It then verifies the stored token, and bootstraps a new activation if needed. Every state
    /// change is committed and then confirmed by a re-read. Only cancellation through ct
    /// propagates; other failures become a LicenseResult.
    /// </summary>
    public async Task<LicenseResult> ValidateExistingOrBootstrapAsync(
        IProgress<string>? progress,
        CancellationToken ct,
        string? initialOwnerEnrollmentCode,
        string? username,
        string? deviceId,
        string? connectionId)
    {
        // Both values are filled by TryCaptureActiveAuthorityBinding. They are then compared again
        // before each commit and written into the verified-token binding.
        string authorityEnvironment = "", authorityGeneration = "";
        // This snapshot is replaced after a stored token is abandoned, so later steps and catch
        // handlers see the cleared state.
        var settings = QuarivioSettings.SnapshotCurrent(out _);
        // The URL is read once and reused for every request and every binding check in this run.
        var authorityUrl = LicenseConfig.GetActiveLicenseServerUrl();

        try { progress?.Report("Contacting licensing server"); } catch { }

        // Only a non-empty code counts as explicit enrollment material. An empty string is treated
        // like null.
        bool explicitOwnerEnrollmentMaterial =
            !string.IsNullOrEmpty(initialOwnerEnrollmentCode);
        // The claim also holds when an earlier run staged an owner-enrollment bootstrap. It
        // selects 3 rather than -1 for every activation request built below.
        bool bootstrapClaimsOwnerEnrollment =
            explicitOwnerEnrollmentMaterial ||
            settings?.LicenseBootstrapIsOwnerEnrollment == true;
        // A malformed code is rejected before any network call or settings change.
        if (explicitOwnerEnrollmentMaterial &&
            !IsCanonicalOwnerEnrollmentCode(initialOwnerEnrollmentCode))
        {
            return RejectedResult(OwnerEnrollmentCodeMalformedReason);
        }

        if (RequiresOfficialOwnerEnrollmentAuthority(
                settings,
                initialOwnerEnrollmentCode) &&
            !LicenseConfig.IsOfficialOwnerEnrollmentAuthorityUrl(authorityUrl))
        {
            return RejectedResult(
                OwnerEnrollmentOfficialAuthorityRequiredReason);
        }

        // Returns early only when migration state is readable, marked Complete, and the stored
        // token lacks exact provenance for it. Any other migration state lets validation continue.
        if (LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(
                out RetiredLocalAuthorityMigrationState? migrationState) &&
            migrationState.Kind ==
                RetiredLocalAuthorityMigrationStateKind.Complete &&
            !HasExactCompletedAuthorityTokenProvenance(
                settings,
                migrationState))
        {
            return ActivationRecoveryRequired(
                "The protected licensing registry is complete, but the active " +
                "device token does not carry the exact official " +
                "authority-generation provenance.");
        }

        // Covers a missing authority and a URL beginning with that host prefix, matched
        // case-insensitively. None of the three outcomes below contacts a server.
        if (string.IsNullOrEmpty(authorityUrl) ||
            authorityUrl.StartsWith("https://license.quarivio.example",
                StringComparison.OrdinalIgnoreCase))
        {
            // Local-only mode stamps the validation time and reports Verified without a token. If
            // the stamp cannot be persisted, the result is ServerUnreachable rather than Verified.
            if (LicenseConfig.AllowLocalOnlyMode)
            {
                var validatedAt = DateTime.UtcNow;
                if (!QuarivioSettings.TryUpdateAndCommit(
                        s => s.LicenseLastValidatedAt = validatedAt,
                        out var persistError))
                    return new LicenseResult
                    {
                        Status = LicenseStatus.ServerUnreachable,
                        Reason = $"Local license validation could not be persisted: {persistError}"
                    };
                try { Quarivio.Core.Logging.EventLogger.Instance.Info("License", "local-only mode (no server configured)"); } catch { }
                var localResult = new LicenseResult
                {
                    Status = LicenseStatus.Verified,
                    Reason = "Local-only mode",
                    LicensedTo = username
                };
                return localResult;
            }

            // The prior authority-bound token is retired before rejecting. The reason text reports
            // whether that invalidation succeeded.
            if (LicenseConfig.HasTrustedNoncanonicalProductionAuthority())
            {
                bool invalidated = TryInvalidateAuthorityBoundActivationForAuthoritySwitch();
                return new LicenseResult
                {
                    Status = LicenseStatus.Rejected,
                    Reason = invalidated
                        ? "Production licensing authority integrity failed; the prior authority-bound token was retired."
                        : "Production licensing authority integrity failed and prior activation invalidation requires recovery."
                };
            }

            // ApplyOfflineGrace is deliberately not consulted here, so even a recently verified
            // token gets no grace.
            return new LicenseResult
            {
                Status = LicenseStatus.ServerUnreachable,
                Reason = "Licensing authority provisioning is unavailable; offline grace is not permitted."
            };
        }

        // Failure means the authority changed between reading the URL and capturing its binding,
        // and the run is rejected.
        if (!TryCaptureActiveAuthorityBinding(
                authorityUrl,
                out authorityEnvironment,
                out authorityGeneration))
        {
            return new LicenseResult
            {
                Status = LicenseStatus.Rejected,
                Reason =
                    "The licensing authority changed during integrity preflight."
            };
        }

        try
        {
            // The built endpoint is discarded. Only whether construction throws matters, and any
            // exception becomes a Rejected result.
            BuildLicenseAuthorityEndpoint(
                authorityUrl,
                "/license/verify");
        }
        catch
        {
            return new LicenseResult
            {
                Status = LicenseStatus.Rejected,
                Reason =
                    "The production licensing authority failed its integrity preflight."
            };
        }

        // This flag decides what the catch handlers return: true falls back to offline grace,
        // false to pending-unavailable or recovery. It is cleared whenever the stored token is
        // abandoned.
        bool hasConsumerTokenState = false;

        try
        {
            // The context combines the stored key with the caller's username, device id and
            // connection id. Its error text is passed straight into the recovery result.
            if (!TryCreateActivationContext(
                    settings!.LicenseKey,
                    username,
                    deviceId,
                    connectionId,
                    out ActivationContext? activation,
                    out string contextError))
            {
                return ActivationRecoveryRequired(contextError);
            }

            // Stays null unless the privileged-recovery branch prepares a secret, in which case
            // bootstrap creation below is skipped.
            string? bootstrapSecret = null;
            string? existingToken = UnprotectConsumerToken(settings?.LicenseToken);
            hasConsumerTokenState = IsValidConsumerToken(existingToken);
            // With a valid stored token, the existing-token path runs first. Granted ends the
            // method; the two recoverable refusals fall through to the bootstrap path.
            if (hasConsumerTokenState)
            {
                // An explicit code together with a stored token must match the code already staged
                // for this activation, compared with ConstantTimeStringEquals. A mismatch or
                // missing staging needs recovery.
                if (explicitOwnerEnrollmentMaterial)
                {
                    if (!TryReadExistingActivationBootstrap(
                            settings!,
                            activation,
                            out string pendingCode,
                            out _) ||
                        !ConstantTimeStringEquals(
                            pendingCode,
                            initialOwnerEnrollmentCode))
                    {
                        return ActivationRecoveryRequired(
                            OwnerEnrollmentPendingConflictReason);
                    }

                    // The caller code is an optional pending-activation proof.
                    // Once the already staged context proves the same code,
                    // do not reject a valid existing token.
                    initialOwnerEnrollmentCode = null;
                }

                // The verify request carries the token and no bootstrap secret.
                var existingRequest = CreateActivationRequest(
                    activation,
                    existingToken,
                    null,
                    bootstrapClaimsOwnerEnrollment ? 3 : -1);
                var tokenRaw = await PostConsumerJsonAsync(
                    authorityUrl,
                    "/license/verify",
                    existingRequest,
                    ct).ConfigureAwait(false);
                var tokenResponse = ParseResponse(tokenRaw);
                // A stored token exists at this point, so an unparsable reply goes to offline
                // grace rather than failing outright.
                if (tokenResponse == null)
                {
                    return ApplyOfflineGrace(settings!, "Malformed response");
                }

                if (!tokenResponse.Granted)
                {
                    // This reason is matched ordinally. Preparing the bootstrap supplies the
                    // secret used below, and the stored token is no longer relied on afterward.
                    if (string.Equals(
                            tokenResponse.Reason,
                            PrivilegedActivationRecoveryFreshBootstrapReason,
                            StringComparison.Ordinal))
                    {
                        if (!TryPreparePrivilegedActivationBootstrap(
                                activation,
                                existingToken,
                                tokenResponse.Reason,
                                out bootstrapSecret,
                                out string prepareError))
                        {
                            return ActivationRecoveryRequired(prepareError);
                        }

                        // Clearing the flag means later failures no longer fall back to offline
                        // grace. The fresh snapshot reflects what preparation wrote.
                        hasConsumerTokenState = false;
                        settings = QuarivioSettings.SnapshotCurrent(out _);
                        try { Quarivio.Core.Logging.EventLogger.Instance.Info("License", "bounded privileged activation recovery prepared"); } catch { }
                    }
                    else if (IsFreedSeatTokenRejectionReason(tokenResponse.Reason))
                    {
                        // Server confirmed the seat is gone. The token is now
                        // meaningless: clear it and let the bootstrap path
                        // re-activate so the device reclaims a seat.
                        if (!QuarivioSettings.TryUpdateAndCommit(
                                s =>
                                {
                                    // Token, issue time and bootstrap settings are cleared in one
                                    // commit, so the bootstrap path below starts from an empty
                                    // state.
                                    s.LicenseToken = null;
                                    s.LicenseTokenIssuedAt = DateTime.MinValue;
                                    ClearActivationBootstrapSettings(s);
                                },
                                out var clearError))
                        {
                            return ActivationRecoveryRequired(
                                $"Stale seat token could not be cleared for re-activation: {clearError}");
                        }

                        hasConsumerTokenState = false;
                        settings = QuarivioSettings.SnapshotCurrent(out _);
                        try { Quarivio.Core.Logging.EventLogger.Instance.Info("License", "seat freed server-side; re-activating via bootstrap to reclaim a seat"); } catch { }
                    }
                    else
                    {
                        // Any other refusal ends the run with the server's reason. The stored
                        // token is left untouched.
                        return RejectedResult(tokenResponse.Reason);
                    }
                }
                else
                {
                    // A grant only counts when it returns a valid token and states positively that
                    // no bootstrap is pending (known and false). An unknown pending flag falls
                    // back to offline grace.
                    if (!IsValidConsumerToken(tokenResponse.Token) ||
                        !(tokenResponse.BootstrapPendingKnown
                            && !tokenResponse.BootstrapPending))
                        return ApplyOfflineGrace(
                            settings!,
                            "Server did not finalize the existing device token");

                    // One timestamp is used for the commit and for the equality check in the
                    // confirmation below.
                    var validatedAt = DateTime.UtcNow;
                    // The token is protected before the commit so the closure only assigns values.
                    var protectedToken = ProtectConsumerToken(
                        tokenResponse.Token!);
                    // The binding is checked again just before committing, because the awaited
                    // request gave the authority time to change.
                    if (!AuthorityBindingMatches(
                            authorityUrl,
                            authorityEnvironment,
                            authorityGeneration))
                    {
                        return ActivationRecoveryRequired(
                            "The protected licensing authority changed before " +
                            "token verification could be committed.");
                    }
                    if (!QuarivioSettings.TryUpdateAndCommit(s =>
                    {
                        // The stored token must still be the one that was sent. A token replaced
                        // meanwhile aborts this commit.
                        if (!ConstantTimeStringEquals(
                                UnprotectConsumerToken(s.LicenseToken),
                                existingToken))
                            throw new InvalidOperationException(
                                "License token changed during " +
                                "verification.");

                        s.LicenseToken = protectedToken;
                        // The issue time is reset only when the server returned a different token
                        // or none was recorded. Re-verifying the same token keeps its original
                        // issue time.
                        if (!ConstantTimeStringEquals(
                                existingToken,
                                tokenResponse.Token!)
                            || s.LicenseTokenIssuedAt ==
                                DateTime.MinValue)
                        {
                            s.LicenseTokenIssuedAt = validatedAt;
                        }
                        s.LicenseLastValidatedAt = validatedAt;
                        // The token is bound to the environment and generation captured at
                        // preflight, which ApplyOfflineGrace later requires to match exactly.
                        ApplyVerifiedTokenAuthorityBinding(
                            s,
                            authorityEnvironment,
                            authorityGeneration);
                        // Bootstrap state is cleared, so a verified token never coexists with
                        // staged bootstrap data; the confirmation below tests this.
                        ClearActivationBootstrapSettings(s);
                    }, out var tokenPersistError))
                    {
                        return ActivationRecoveryRequired(
                            $"Verified token could not be persisted: " +
                            $"{tokenPersistError}");
                    }

                    // The re-read must show the new token, the exact timestamp, the expected
                    // binding, an unchanged authority and no bootstrap state. Any difference
                    // counts as unconfirmed.
                    var committed = QuarivioSettings.SnapshotCurrent(out _);
                    if (!ConstantTimeStringEquals(
                            UnprotectConsumerToken(committed.LicenseToken),
                            tokenResponse.Token!)
                        || committed.LicenseLastValidatedAt != validatedAt
                        || !HasExpectedVerifiedTokenAuthorityBinding(
                            committed,
                            authorityEnvironment,
                            authorityGeneration)
                        || !AuthorityBindingMatches(
                            authorityUrl,
                            authorityEnvironment,
                            authorityGeneration)
                        || HasAnyActivationBootstrapState(committed))
                    {
                        // On unconfirmed persistence, the authority-bound activation is
                        // invalidated before asking for recovery.
                        TryInvalidateAuthorityBoundActivationForAuthoritySwitch();
                        return ActivationRecoveryRequired(
                            "Verified token persistence could not be " +
                            "confirmed.");
                    }

                    try { Quarivio.Core.Logging.EventLogger.Instance.Info("License", "existing device token verified"); } catch { }
                    // Reason defaults to "OK" when the server sends none.
                    return new LicenseResult
                    {
                        Status = LicenseStatus.Verified,
                        Token = tokenResponse.Token,
                        LicensedTo = tokenResponse.LicensedTo,
                        Reason = tokenResponse.Reason ?? "OK",
                        ExpiresAtUtc = tokenResponse.ExpiresAtUtc
                    };
                }
            }

            // Reached with no usable token or after one was abandoned. An existing staged
            // bootstrap is reused or a new one created, unless privileged recovery already
            // supplied the secret.
            if (string.IsNullOrEmpty(bootstrapSecret) &&
                !TryGetOrCreateActivationBootstrap(
                    activation,
                    initialOwnerEnrollmentCode,
                    out bootstrapSecret,
                    out string bootstrapError))
            {
                return ActivationRecoveryRequired(bootstrapError);
            }

            // The bootstrap request carries the secret and no token, the reverse of the verify and
            // finalize requests.
            var bootstrapRequest = CreateActivationRequest(
                activation,
                null,
                bootstrapSecret,
                bootstrapClaimsOwnerEnrollment ? 3 : -1);
            var bootstrapRaw = await PostConsumerJsonAsync(
                authorityUrl,
                "/license/verify",
                bootstrapRequest,
                ct).ConfigureAwait(false);
            var bootstrapResponse = ParseResponse(bootstrapRaw);
            // No usable token exists on this path, so failures report pending-unavailable instead
            // of offline grace.
            if (bootstrapResponse == null)
            {
                return PendingActivationUnavailable(
                    "Malformed activation response");
            }

            if (!bootstrapResponse.Granted)
            {
                // Staged owner-enrollment bootstrap is cleared only when the server states
                // positively that nothing is pending. Otherwise recovery is required and the
                // staging is kept.
                if (IsOwnerEnrollmentProofRejectionReason(
                        bootstrapResponse.Reason))
                {
                    if (!bootstrapResponse.BootstrapPendingKnown ||
                        bootstrapResponse.BootstrapPending)
                    {
                        return ActivationRecoveryRequired(
                            "Owner enrollment rejection did not prove that " +
                            "no activation is pending.");
                    }

                    if (!TryClearRejectedOwnerEnrollmentBootstrap(
                            activation,
                            bootstrapSecret,
                            out string clearError))
                    {
                        return ActivationRecoveryRequired(clearError);
                    }
                }

                // Every refusal, including an owner-enrollment rejection whose staging was
                // cleared, ends as Rejected with the server's reason.
                return RejectedResult(bootstrapResponse.Reason);
            }

            // Bootstrap must return a valid token and report pending as known and true.
            // Finalization below requires the opposite flag.
            if (!IsValidConsumerToken(bootstrapResponse.Token) ||
                !(bootstrapResponse.BootstrapPendingKnown
                    && bootstrapResponse.BootstrapPending))
            {
                return ActivationRecoveryRequired(
                    "Server did not return a pending activation token.");
            }

            // One instant stamps issue, validation, bootstrap last-use and the bootstrap staging
            // time.
            var issuedAt = DateTime.UtcNow;
            var pendingProtectedToken =
                ProtectConsumerToken(bootstrapResponse.Token!);
            // The pending token and bootstrap context are written together before finalization is
            // requested. If finalization fails afterwards, both remain stored for a later run.
            if (!QuarivioSettings.TryUpdateAndCommit(s =>
            {
                s.LicenseToken = pendingProtectedToken;
                s.LicenseTokenIssuedAt = issuedAt;
                s.LicenseLastValidatedAt = issuedAt;
                s.LicenseBootstrapLastUsedAt = issuedAt;
                ApplyActivationBootstrapContext(
                    s,
                    activation,
                    bootstrapSecret,
                    issuedAt);
            }, out var pendingPersistError))
            {
                return ActivationRecoveryRequired(
                    $"Pending activation token could not be persisted: " +
                    $"{pendingPersistError}");
            }

            // Confirms the stored token, the staged context and the unprotected secret all match
            // what was just committed.
            var pending = QuarivioSettings.SnapshotCurrent(out _);
            if (!ConstantTimeStringEquals(
                    UnprotectConsumerToken(pending.LicenseToken),
                    bootstrapResponse.Token)
                || !ActivationBootstrapContextMatches(
                    pending,
                    activation)
                || !ConstantTimeStringEquals(
                    UnprotectActivationBootstrapSecret(
                        pending.LicenseBootstrapSecret),
                    bootstrapSecret))
            {
                return ActivationRecoveryRequired(
                    "Pending activation persistence could not be confirmed.");
            }

            // The finalize request sends the pending token back with no secret.
            var finalizeRequest = CreateActivationRequest(
                activation,
                bootstrapResponse.Token,
                null,
                bootstrapClaimsOwnerEnrollment ? 3 : -1);
            var finalizeRaw = await PostConsumerJsonAsync(
                authorityUrl,
                "/license/verify",
                finalizeRequest,
                ct).ConfigureAwait(false);
            var finalizeResponse = ParseResponse(finalizeRaw);
            if (finalizeResponse == null)
            {
                return PendingActivationUnavailable(
                    "Malformed token finalization response");
            }

            // On refusal, the pending token and staged bootstrap from the earlier commit are left
            // in place.
            if (!finalizeResponse.Granted)
            {
                return RejectedResult(finalizeResponse.Reason);
            }

            // Finalization must echo the same token, compared with ConstantTimeStringEquals, and
            // report pending as known and false.
            if (!IsValidConsumerToken(finalizeResponse.Token) ||
                !ConstantTimeStringEquals(
                    finalizeResponse.Token,
                    bootstrapResponse.Token)
                || !(finalizeResponse.BootstrapPendingKnown
                    && !finalizeResponse.BootstrapPending))
            {
                return ActivationRecoveryRequired(
                    "Server did not finalize the issued activation token.");
            }

            var finalizedAt = DateTime.UtcNow;
            var finalizedProtectedToken =
                ProtectConsumerToken(finalizeResponse.Token!);
            // The authority binding is rechecked after the awaited request and before the commit,
            // as on the existing-token path.
            if (!AuthorityBindingMatches(
                    authorityUrl,
                    authorityEnvironment,
                    authorityGeneration))
            {
                return ActivationRecoveryRequired(
                    "The protected licensing authority changed before " +
                    "activation finalization could be committed.");
            }
            if (!QuarivioSettings.TryUpdateAndCommit(s =>
            {
                // The stored token must still be the pending token that was just finalized.
                if (!ConstantTimeStringEquals(
                        UnprotectConsumerToken(s.LicenseToken),
                        finalizeResponse.Token))
                    throw new InvalidOperationException(
                        "Pending license token changed before " +
                        "finalization.");

                // Bootstrap state that is present must belong to this activation and secret.
                // Absent state is accepted, since clearing comes next anyway.
                if (HasAnyActivationBootstrapState(s))
                {
                    RequireMatchingActivationBootstrap(
                        s,
                        activation,
                        bootstrapSecret);
                }

                // LicenseTokenIssuedAt keeps the value set when the pending token was stored.
                s.LicenseToken = finalizedProtectedToken;
                s.LicenseLastValidatedAt = finalizedAt;
                ApplyVerifiedTokenAuthorityBinding(
                    s,
                    authorityEnvironment,
                    authorityGeneration);
                ClearActivationBootstrapSettings(s);
            }, out var finalizePersistError))
            {
                return ActivationRecoveryRequired(
                    $"Finalized activation could not be persisted: " +
                    $"{finalizePersistError}");
            }

            // Same five confirmation checks as on the existing-token path, applied to the
            // finalized token and timestamp.
            var finalized = QuarivioSettings.SnapshotCurrent(out _);
            if (!ConstantTimeStringEquals(
                    UnprotectConsumerToken(finalized.LicenseToken),
                    finalizeResponse.Token)
                || finalized.LicenseLastValidatedAt != finalizedAt
                || !HasExpectedVerifiedTokenAuthorityBinding(
                    finalized,
                    authorityEnvironment,
                    authorityGeneration)
                || !AuthorityBindingMatches(
                    authorityUrl,
                    authorityEnvironment,
                    authorityGeneration)
                || HasAnyActivationBootstrapState(finalized))
            {
                TryInvalidateAuthorityBoundActivationForAuthoritySwitch();
                return ActivationRecoveryRequired(
                    "Finalized activation persistence could not be " +
                    "confirmed.");
            }

            try { Quarivio.Core.Logging.EventLogger.Instance.Info("License", "new device activation finalized"); } catch { }
            // LicensedTo and ExpiresAtUtc fall back to the bootstrap response when the finalize
            // response omits them.
            return new LicenseResult
            {
                Status = LicenseStatus.Verified,
                Token = finalizeResponse.Token,
                LicensedTo = finalizeResponse.LicensedTo
                    ?? bootstrapResponse.LicensedTo,
                Reason = finalizeResponse.Reason ?? "OK",
                ExpiresAtUtc = finalizeResponse.ExpiresAtUtc
                    ?? bootstrapResponse.ExpiresAtUtc
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // user-initiated cancel — never flag the server as unreachable
        }
        catch (TaskCanceledException)
        {
            // A TaskCanceledException not requested through ct, such as an HTTP timeout, gives
            // offline grace only while a stored token is still relied on.
            return hasConsumerTokenState
                ? ApplyOfflineGrace(settings!, "Server timeout")
                : PendingActivationUnavailable("Server timeout");
        }
        catch (HttpRequestException hex)
        {
            // Transport failures follow the same split between offline grace and
            // pending-unavailable.
            try { Quarivio.Core.Logging.EventLogger.Instance.Warning("License", $"http error: {hex.Message}"); } catch { }
            return hasConsumerTokenState
                ? ApplyOfflineGrace(settings!, "Server unreachable")
                : PendingActivationUnavailable("Server unreachable");
        }
        catch (Exception ex)
        {
            try { Quarivio.Core.Logging.EventLogger.Instance.Warning("License", $"error: {ex.Message}"); } catch { }
            // Any other exception gives offline grace while a stored token is relied on, and
            // otherwise requires recovery, carrying the exception message as the reason.
            return hasConsumerTokenState
                ? ApplyOfflineGrace(settings!, ex.Message)
                : ActivationRecoveryRequired(ex.Message);
        }
    }
}
