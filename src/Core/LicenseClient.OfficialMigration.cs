/*
 * Manages a staged official license activation kept in the protected QuarivioSettings fields named
 * OfficialMigration*. It can stage the activation, finalize it with a portal token, promote it
 * into the main license fields, abort it at the official authority, or read the device's server
 * binding. Each path re-reads protected settings strictly, checks the retired-authority source
 * state and the legacy seat, and repeats those checks inside TryUpdateAndCommit. It then reads the
 * settings again to confirm the write. Empty strings, role -1 and DateTime.MinValue timestamps
 * mean nothing is staged. Promotion needs a Complete migration and a finalized token; abort works
 * only while nothing is finalized.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace Quarivio.Core
{
    public partial class LicenseClient
    {
        /// <summary>
        /// Asks the official authority to drop a pending activation that was never finalized, then
        /// clears the local stage. Local mismatches give StateRejected, network or reply problems
        /// give Unavailable, and a "recovery_denied" reply gives Denied. Only "aborted" or "absent"
        /// lead to AbortedOrAbsent. Every exception thrown inside the try is turned into one of
        /// these results, so callers branch on Status rather than catching.
        /// </summary>
        internal async Task<OfficialMigrationPendingAbortResult> AbortOfficialMigrationPendingActivationAsync(
            RetiredLocalAuthorityMigrationState source,
            CancellationToken ct = default(CancellationToken))
        {
            // These two locals are declared outside the try so the finally block can drop both
            // references on every exit path.
            string bootstrapSecret = null;
            string legacyTokenVerifier;
            LicenseClient.ActivationContext activation;
            int expectedRole;
            string legacyToken = null;
            try
            {
                // The caller's source snapshot must be well formed and still equal the state
                // LicenseConfig reads now. Any change in kind, a generation, fleet-secret presence
                // or snapshot fingerprint stops recovery before anything is sent.
                if (!IsRetiredMigrationSourceStructurallyValid(source) || !RetiredMigrationSourceStillMatches(source))
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.StateRejected,
                        "The protected authority source changed before pending activation recovery.");
                }
                QuarivioSettings settings;
                // Some staged state must exist and FinalizedAt must still be MinValue, because a
                // finalized stage is not abortable. The role must be 0..3, which also rejects the
                // cleared sentinel -1.
                if (QuarivioSettings.ReadProtectedStateStrict(out settings) !=
                        ProtectedSettingsReadStatus.Valid ||
                    settings == null || !HasAnyOfficialMigrationActivationState(settings) ||
                    settings.OfficialMigrationFinalizedAt != DateTime.MinValue ||
                    settings.OfficialMigrationExpectedRole < 0 ||
                    settings.OfficialMigrationExpectedRole > 3)
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.StateRejected,
                        "The protected pending activation state is incomplete or already finalized.");
                }
                string activationReason;
                // Rebuilds the activation tuple from the stored key, username, device id and
                // connection id. The Hwid it derives is later compared with the stored
                // OfficialMigrationHwid by OfficialMigrationContextMatches.
                if (!TryCreateActivationContext(
                        settings.OfficialMigrationKey,
                        settings.OfficialMigrationUsername,
                        settings.OfficialMigrationDeviceId,
                        settings.OfficialMigrationConnectionId,
                        out activation,
                        out activationReason))
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.StateRejected,
                        activationReason ?? "The protected pending activation tuple is invalid.");
                }
                // Captured once because the commit delegate below must compare against the same
                // verifier that was checked here.
                legacyTokenVerifier = settings.OfficialMigrationLegacyTokenVerifier;
                string invariantReason = null;
                // There are three gates: the staged tuple must match this context and source, the
                // legacy token must still hash to the stored verifier, and any portal token
                // already present must be a valid protected token. The fingerprint is compared
                // only for ExactSource sources. invariantReason is set only by the middle check,
                // so the first and third failures fall back to the generic message.
                if (!OfficialMigrationContextMatches(
                        settings,
                        activation,
                        source.SourceGeneration,
                        ExpectedStagedSourceFingerprint(source),
                        legacyTokenVerifier) ||
                    !TryValidateLegacyMigrationSourceInvariant(
                        settings,
                        activation,
                        legacyTokenVerifier,
                        out legacyToken,
                        out string recomputedVerifier,
                        out invariantReason) ||
                    (!string.IsNullOrEmpty(settings.OfficialMigrationToken) &&
                     !HasValidProtectedConsumerToken(settings.OfficialMigrationToken)))
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.StateRejected,
                        invariantReason ?? "The pending activation no longer matches the protected legacy seat.");
                }
                // The bootstrap secret is the proof sent to the authority. It is stored protected
                // and is only unprotected here, then checked for shape before use.
                bootstrapSecret = UnprotectActivationBootstrapSecret(
                    settings.OfficialMigrationBootstrapSecret);
                if (!IsValidActivationBootstrapSecret(bootstrapSecret))
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.StateRejected,
                        "The protected pending activation proof is unavailable.");
                }
                expectedRole = settings.OfficialMigrationExpectedRole;
                // The Operation field repeats the path posted to below. A new nonce and the
                // current Unix time are generated on each call, so a retry never reuses either.
                var payload = new RequestPayload
                {
                    Version = 4,
                    Operation = "/v1/license/migration/pending/abort",
                    Key = activation.LicenseKey,
                    DeviceId = activation.DeviceId,
                    ConnectionId = activation.ConnectionId,
                    Hwid = activation.Hwid,
                    Username = activation.Username,
                    ExpectedRole = expectedRole,
                    Bootstrap = bootstrapSecret,
                    Nonce = NewConsumerNonce(),
                    UnixSeconds = UnixNow()
                };
                // Always posts to the canonical production authority URL, whatever authority is
                // configured elsewhere. Transport failures and timeouts surface as the exceptions
                // handled at the bottom.
                string responseJson = await PostConsumerJsonAsync(
                    LicenseConfig.CanonicalProductionLicenseAuthorityUrl, "/v1/license/migration/pending/abort", payload, ct).ConfigureAwait(false);
                // An acceptable reply needs a readable boolean "ok" and a non-empty "status". A
                // reply that carries a top-level "token", "granted" or "bootstrap_pending"
                // property is treated as invalid, whatever its status.
                bool hasOk = TryReadBool(responseJson, "ok", out bool ok);
                string status = ReadString(responseJson, "status");
                string reason = ReadString(responseJson, "reason");
                bool protectedFieldPresent = TryFindTopLevelJsonProperty(
                        responseJson, "token", out _, out _) ||
                    TryFindTopLevelJsonProperty(responseJson, "granted", out _, out _) ||
                    TryFindTopLevelJsonProperty(
                        responseJson, "bootstrap_pending", out _, out _);
                if (!hasOk || string.IsNullOrEmpty(status) || protectedFieldPresent)
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.Unavailable,
                        "The official authority returned an invalid pending-abort attestation.");
                }
                // When ok is false, only status "recovery_denied" maps to Denied, and it passes on
                // the server's reason or a default. Any other status with ok false counts as
                // Unavailable, not Denied.
                if (!ok)
                {
                    if (string.Equals(
                            status, "recovery_denied", StringComparison.Ordinal))
                    {
                        return OfficialMigrationAbortResult(
                            OfficialMigrationPendingAbortStatus.Denied,
                            reason ?? "The official authority denied pending activation recovery.");
                    }
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.Unavailable,
                        "The official authority returned an inconsistent pending-abort disposition.");
                }
                // When ok is true, the status must be exactly "aborted" or "absent" (ordinal,
                // case-sensitive). For example, "Aborted" falls through to Unavailable.
                if (!string.Equals(status, "aborted", StringComparison.Ordinal) &&
                    !string.Equals(status, "absent", StringComparison.Ordinal))
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.Unavailable,
                        "The official authority did not attest pending activation removal.");
                }
                // The source is checked again after the network await, because the registry state
                // may have changed while the request was in flight.
                if (!RetiredMigrationSourceStillMatches(source))
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.StateRejected,
                        "The protected authority source changed during pending activation recovery.");
                }
                // Inside the commit, the role and the unfinalized phase are checked again.
                // RequireOfficialMigrationStage then requires the same tuple, legacy seat and
                // bootstrap secret that were sent; a null portal token argument skips the token
                // comparison. A throw here ends in StateRejected, through either this failed
                // commit or the catch-all below. At that point the server has already removed its
                // side, which is why the message asks for a local retry.
                if (!QuarivioSettings.TryUpdateAndCommit(
                        candidate =>
                        {
                            // expectedRole comes from the first read, so a stage that was replaced
                            // or finalized between that read and this commit is refused rather
                            // than cleared.
                            if (candidate.OfficialMigrationExpectedRole != expectedRole ||
                                candidate.OfficialMigrationFinalizedAt != DateTime.MinValue)
                            {
                                throw new InvalidOperationException(
                                    "The pending activation role or phase changed before local recovery.");
                            }
                            RequireOfficialMigrationStage(
                                candidate,
                                activation,
                                source,
                                legacyTokenVerifier,
                                bootstrapSecret,
                                null);
                            // Resets every staged field to its sentinel, which is exactly what
                            // HasAnyOfficialMigrationActivationState tests.
                            ClearOfficialMigrationActivationState(candidate);
                        },
                        out string updateError))
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.StateRejected,
                        "The server removed the pending activation, but protected local cleanup " +
                        "must be retried. " + (updateError ?? string.Empty));
                }
                QuarivioSettings confirmed;
                string confirmedAbortReason;
                string confirmedRecomputedVerifier;
                string confirmedLegacyToken;
                // Confirms on a fresh strict read that no staged field survived and the source is
                // unchanged. It also confirms the legacy seat still hashes to the same verifier,
                // so the abort must leave the legacy activation untouched.
                if (QuarivioSettings.ReadProtectedStateStrict(out confirmed) !=
                        ProtectedSettingsReadStatus.Valid ||
                    confirmed == null ||
                    HasAnyOfficialMigrationActivationState(confirmed) ||
                    !RetiredMigrationSourceStillMatches(source) ||
                    !TryValidateLegacyMigrationSourceInvariant(
                        confirmed,
                        activation,
                        legacyTokenVerifier,
                        out confirmedLegacyToken,
                        out confirmedRecomputedVerifier,
                        out confirmedAbortReason))
                {
                    return OfficialMigrationAbortResult(
                        OfficialMigrationPendingAbortStatus.StateRejected,
                        "Pending activation cleanup could not be confirmed.");
                }
                // Both server outcomes give the same status; only the reason text tells "absent"
                // from "aborted".
                return OfficialMigrationAbortResult(
                    OfficialMigrationPendingAbortStatus.AbortedOrAbsent,
                    string.Equals(status, "absent", StringComparison.Ordinal)
                        ? "The official authority confirmed that no pending activation exists."
                        : "The official authority removed the pending activation.");
            }
            catch (TaskCanceledException)
            {
                // This covers HttpClient timeouts, and also caller cancellation when it surfaces
                // as TaskCanceledException. Both are reported as Unavailable instead of
                // propagating.
                return OfficialMigrationAbortResult(
                    OfficialMigrationPendingAbortStatus.Unavailable,
                    "The official authority timed out during pending activation recovery.");
            }
            catch (HttpRequestException)
            {
                // Transport-level failures are reported as Unavailable, so the caller may retry
                // later.
                return OfficialMigrationAbortResult(
                    OfficialMigrationPendingAbortStatus.Unavailable,
                    "The official authority is unavailable during pending activation recovery.");
            }
            catch (InvalidDataException)
            {
                // An InvalidDataException raised during the exchange is reported as a bad
                // authority response, not as a local state problem.
                return OfficialMigrationAbortResult(
                    OfficialMigrationPendingAbortStatus.Unavailable,
                    "The official authority returned an invalid pending-abort response.");
            }
            catch
            {
                // Anything else, including a throw from the commit delegate or a settings access
                // failure, counts as a local state problem that needs a manual retry.
                return OfficialMigrationAbortResult(
                    OfficialMigrationPendingAbortStatus.StateRejected,
                    "Pending activation recovery requires manual retry.");
            }
            finally
            {
                bootstrapSecret = null;
                legacyToken = null;
            }
        }

        /// <summary>
        /// Queries the authority's self-binding endpoint with the finalized portal token, which
        /// reports which user and role the given device is bound to. The deviceId argument replaces
        /// the stored one in the context, but OfficialMigrationContextMatches still requires it to
        /// equal the stored device id. Failures return Recovery results with short codes. Only
        /// cancellation of ct propagates.
        /// </summary>
        internal async Task<CurrentDeviceBindingResult> ReadOfficialMigrationSelfBindingAsync(
            RetiredLocalAuthorityMigrationState source,
            string deviceId,
            CancellationToken ct = default(CancellationToken))
        {
            string token = null;
            try
            {
                // If the source state differs from the caller's snapshot, no request is made.
                if (!IsRetiredMigrationSourceStructurallyValid(source) ||
                    !RetiredMigrationSourceStillMatches(source))
                {
                    return CurrentDeviceBindingResult.Recovery("migration_source_changed");
                }
                QuarivioSettings settings;
                LicenseClient.ActivationContext context;
                string reason;
                // The stage must be finalized (HasFinalizedOfficialMigrationToken) and must match
                // this device, the source and the stored verifier. The legacy seat must also still
                // satisfy its invariant.
                if (QuarivioSettings.ReadProtectedStateStrict(out settings) != ProtectedSettingsReadStatus.Valid ||
                    settings == null ||
                    !TryCreateActivationContext(
                        settings.OfficialMigrationKey,
                        settings.OfficialMigrationUsername,
                        deviceId,
                        settings.OfficialMigrationConnectionId,
                        out context,
                        out reason) ||
                    !OfficialMigrationContextMatches(
                        settings,
                        context,
                        source.SourceGeneration,
                        ExpectedStagedSourceFingerprint(source),
                        settings.OfficialMigrationLegacyTokenVerifier) ||
                    !HasFinalizedOfficialMigrationToken(settings) ||
                    !TryValidateLegacyMigrationSourceInvariant(
                        settings,
                        context,
                        settings.OfficialMigrationLegacyTokenVerifier,
                        out reason,
                        out reason,
                        out reason))
                {
                    return CurrentDeviceBindingResult.Recovery("official_binding_state_invalid");
                }
                // The stored token is unprotected only here; the finally block drops the
                // reference.
                token = UnprotectConsumerToken(settings.OfficialMigrationToken);
                if (!IsValidConsumerToken(token))
                {
                    return CurrentDeviceBindingResult.Recovery("official_binding_token_invalid");
                }
                // The body carries the source license key, the device id and the portal token. Its
                // nonce is read back so the parser can be given this request's nonce together with
                // the current time.
                string body = BuildCurrentDeviceBindingBody(source.LicenseKey, deviceId, token);
                string requestNonce = ReadString(body, "nonce");
                Uri endpoint = BuildLicenseAuthorityEndpoint(LicenseConfig.CanonicalProductionLicenseAuthorityUrl, "/v1/users/self-binding");
                // The request is built by hand rather than through PostConsumerJsonAsync.
                // ConsumerMaxResponseBytes bounds both the send helper and the body read below.
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content })
                using (var response = await SendBoundedLicenseResponseAsync(
                        _http, request, ConsumerMaxResponseBytes, ct)
                    .ConfigureAwait(false))
                {
                    // A non-success status or a media type other than application/json
                    // (case-insensitive, ignoring a charset parameter) fails without parsing the
                    // body.
                    if (!response.IsSuccessStatusCode ||
                        !string.Equals(response.Content.Headers.ContentType?.MediaType,
                            "application/json", StringComparison.OrdinalIgnoreCase))
                    {
                        return CurrentDeviceBindingResult.Recovery("official_binding_lookup_failed");
                    }
                    byte[] responseBytes = await ReadBoundedResponseBodyAsync(
                            response.Content, ConsumerMaxResponseBytes, ct)
                        .ConfigureAwait(false);
                    string json = StrictUtf8.GetString(responseBytes);
                    return ParseCurrentDeviceBindingResponse(json, requestNonce, UnixNow());
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                return CurrentDeviceBindingResult.Recovery("official_binding_lookup_failed");
            }
            finally
            {
                token = null;
            }
        }

        /// <summary>
        /// True only for a Bound result whose username is a canonical display name and equals the
        /// expected one ordinally, and whose role is identical. For example, a binding for "Sam"
        /// does not satisfy an expected "sam", and any null binding gives false.
        /// </summary>
        internal static bool HasExactOfficialMigrationRoleContinuity(
            CurrentDeviceBindingResult binding, string expectedUsername, UserRole expectedRole)
        {
            return binding != null &&
                binding.Status == CurrentDeviceBindingStatus.Bound &&
                Identity.UsernameIdentity.IsCanonicalDisplayName(expectedUsername) &&
                string.Equals(binding.Username, expectedUsername, StringComparison.Ordinal) &&
                binding.Role == expectedRole;
        }

        /// <summary>
        /// Writes a new pending activation into the given settings object without committing it, so
        /// the caller must persist it. It refuses if any staged field is already set, so it never
        /// overwrites an existing stage. The Hwid derived from the tuple must equal hardwareId.
        /// Both hash values must be lowercase hex. The creation time must be fresh, and the
        /// protected bootstrap secret must unprotect to a valid secret. The legacy seat must also
        /// hash to legacyTokenVerifier.
        /// </summary>
        internal static bool TryInitializeOfficialMigrationActivation(
            QuarivioSettings settings,
            string licenseKey,
            string deviceId,
            string connectionId,
            string hardwareId,
            string username,
            UserRole expectedRole,
            string sourceGeneration,
            string sourceFingerprint,
            string legacyTokenVerifier,
            string protectedBootstrapSecret,
            DateTime createdAt,
            out string reason)
        {
            reason = null;
            LicenseClient.ActivationContext context;
            if (settings == null ||
                !TryCreateActivationContext(
                    licenseKey, username, deviceId, connectionId, out context, out reason) ||
                !string.Equals(context.Hwid, hardwareId, StringComparison.Ordinal) ||
                (byte)expectedRole < 0 ||
                (byte)expectedRole > 3 ||
                !IsCanonicalGeneration(sourceGeneration) ||
                !IsLowerHexSha256(sourceFingerprint) ||
                !IsLowerHexSha256(legacyTokenVerifier) ||
                !IsActivationBootstrapFresh(createdAt) ||
                !IsValidActivationBootstrapSecret(
                    UnprotectActivationBootstrapSecret(protectedBootstrapSecret)) ||
                HasAnyOfficialMigrationActivationState(settings))
            {
                // TryCreateActivationContext may already have set a specific reason; the generic
                // text is used only when none was given.
                if (string.IsNullOrWhiteSpace(reason))
                    reason = "The official migration activation tuple is invalid.";
                return false;
            }
            string legacyToken;
            string recomputedVerifier;
            // legacyTokenVerifier has already passed IsLowerHexSha256, so it is non-empty here and
            // the constant-time verifier comparison always runs.
            if (!TryValidateLegacyMigrationSourceInvariant(
                    settings,
                    context,
                    legacyTokenVerifier,
                    out legacyToken,
                    out recomputedVerifier,
                    out reason))
            {
                return false;
            }
            // An empty portal token and FinalizedAt of MinValue mark the stage as pending. The
            // bootstrap secret is stored in the protected form it arrived in.
            settings.OfficialMigrationToken = string.Empty;
            settings.OfficialMigrationBootstrapSecret = protectedBootstrapSecret;
            settings.OfficialMigrationKey = context.LicenseKey;
            settings.OfficialMigrationDeviceId = context.DeviceId;
            settings.OfficialMigrationConnectionId = context.ConnectionId;
            settings.OfficialMigrationHwid = context.Hwid;
            settings.OfficialMigrationUsername = context.Username;
            // The role is stored as its byte value; the sentinel -1 is only ever written by
            // ClearOfficialMigrationActivationState.
            settings.OfficialMigrationExpectedRole = (byte)expectedRole;
            settings.OfficialMigrationSourceGeneration = sourceGeneration;
            settings.OfficialMigrationSourceFingerprint = sourceFingerprint;
            settings.OfficialMigrationLegacyTokenVerifier = legacyTokenVerifier;
            settings.OfficialMigrationCreatedAt = createdAt;
            settings.OfficialMigrationFinalizedAt = DateTime.MinValue;
            return true;
        }

        /// <summary>
        /// Runs once the retired-authority migration reports Complete. It copies the finalized
        /// portal token into the main LicenseToken fields, stamps the token's provenance with the
        /// completed target generation, and clears the bootstrap and staged state in one commit. It
        /// then re-reads the settings to confirm the result.
        /// </summary>
        internal bool TryPromoteOfficialMigrationActivation(
            string deviceId,
            string hardwareId,
            out string error)
        {
            error = null;
            // Only a Complete state is accepted here. The staged-source checks elsewhere in this
            // file require a state that is not Complete.
            if (!LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(out RetiredLocalAuthorityMigrationState completed) ||
                completed.Kind != RetiredLocalAuthorityMigrationStateKind.Complete)
            {
                error = "The protected authority migration has not completed.";
                return false;
            }
            QuarivioSettings settings;
            LicenseClient.ActivationContext context;
            string token;
            string expectedLegacyVerifier;
            string expectedSourceFingerprint;
            DateTime finalizedAt;
            string protectedPortalToken;
            string expectedUsername;
            // A null fingerprint is passed because a Complete state is not ExactSource. Only the
            // stored fingerprint's shape is checked here; its exact value is captured below and
            // required inside the commit.
            if (QuarivioSettings.ReadProtectedStateStrict(out settings) != ProtectedSettingsReadStatus.Valid ||
                settings == null ||
                !TryCreateActivationContext(
                    settings.OfficialMigrationKey,
                    settings.OfficialMigrationUsername,
                    deviceId,
                    settings.OfficialMigrationConnectionId,
                    out context,
                    out error) ||
                !string.Equals(context.Hwid, hardwareId, StringComparison.Ordinal) ||
                !OfficialMigrationContextMatches(
                    settings,
                    context,
                    completed.SourceGeneration,
                    null,
                    settings.OfficialMigrationLegacyTokenVerifier) ||
                !HasFinalizedOfficialMigrationToken(settings))
            {
                if (string.IsNullOrWhiteSpace(error))
                    error = "The finalized official activation is missing or does not match this device.";
                return false;
            }
            // The plain token is kept only to confirm the promoted value afterwards.
            // protectedPortalToken is the stored protected string, copied into LicenseToken as is.
            token = UnprotectConsumerToken(settings.OfficialMigrationToken);
            expectedLegacyVerifier = settings.OfficialMigrationLegacyTokenVerifier;
            expectedSourceFingerprint = settings.OfficialMigrationSourceFingerprint;
            finalizedAt = settings.OfficialMigrationFinalizedAt;
            protectedPortalToken = settings.OfficialMigrationToken;
            expectedUsername = settings.OfficialMigrationUsername;
            if (!IsValidConsumerToken(token) || !IsLowerHexSha256(expectedSourceFingerprint))
            {
                error = "The finalized official activation token is invalid.";
                return false;
            }
            // The delegate checks the stage again against the values captured above, including an
            // ordinal match on the protected token string. The legacy invariant is validated
            // before LicenseToken is overwritten, because afterwards the legacy token no longer
            // exists.
            if (!QuarivioSettings.TryUpdateAndCommit(candidate =>
            {
                if (!OfficialMigrationContextMatches(
                        candidate,
                        context,
                        completed.SourceGeneration,
                        expectedSourceFingerprint,
                        expectedLegacyVerifier) ||
                        !HasFinalizedOfficialMigrationToken(candidate) ||
                        !string.Equals(
                            candidate.OfficialMigrationToken,
                            protectedPortalToken,
                            StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The finalized official activation changed before promotion.");
                }
                string candidateError;
                string candidateRecomputedVerifier;
                string candidateToken;
                if (!TryValidateLegacyMigrationSourceInvariant(
                        candidate,
                        context,
                        expectedLegacyVerifier,
                        out candidateToken,
                        out candidateRecomputedVerifier,
                        out candidateError))
                {
                    throw new InvalidOperationException(candidateError);
                }
                candidate.LicenseToken = protectedPortalToken;
                // Issue time and last-validated time both take the finalization time, so the
                // promoted token's age counts from finalization.
                candidate.LicenseTokenIssuedAt = finalizedAt;
                candidate.LicenseLastValidatedAt = finalizedAt;
                candidate.LastServerBoundUsername = expectedUsername;
                candidate.LicenseTokenAuthorityProvenance =
                    OfficialMigrationTokenProvenance;
                candidate.LicenseTokenAuthorityGeneration =
                    completed.TargetGeneration;
                // Both kinds of activation state are cleared, so the confirmation below can
                // require that neither is left.
                ClearActivationBootstrapSettings(candidate);
                ClearOfficialMigrationActivationState(candidate);
            }, out string updateError))
            {
                error = "The official activation could not be promoted after registry migration. " +
                    (updateError ?? string.Empty);
                return false;
            }
            // The token is compared in constant time after unprotecting it. The username, both
            // timestamps and the provenance must match exactly, and no staged or bootstrap state
            // may remain.
            QuarivioSettings confirmed = QuarivioSettings.SnapshotCurrent(out _);
            if (!ConstantTimeStringEquals(
                    UnprotectConsumerToken(confirmed.LicenseToken), token) ||
                    confirmed.LicenseTokenIssuedAt != finalizedAt ||
                    confirmed.LicenseLastValidatedAt != finalizedAt ||
                    !string.Equals(
                        confirmed.LastServerBoundUsername, expectedUsername, StringComparison.Ordinal) ||
                    !HasExactCompletedAuthorityTokenProvenance(confirmed, completed) ||
                    HasAnyOfficialMigrationActivationState(confirmed) ||
                    HasAnyActivationBootstrapState(confirmed))
            {
                error = "The promoted official activation could not be confirmed.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires a Complete state with a canonical target generation, provenance equal to
        /// OfficialMigrationTokenProvenance, a generation equal to that target, a valid protected
        /// license token, and a provenance shape the settings class accepts. A null argument gives
        /// false.
        /// </summary>
        internal static bool HasExactCompletedAuthorityTokenProvenance(
            QuarivioSettings settings,
            RetiredLocalAuthorityMigrationState completed)
        {
            return settings != null && completed != null &&
                completed.Kind == RetiredLocalAuthorityMigrationStateKind.Complete &&
                IsCanonicalGeneration(completed.TargetGeneration) &&
                string.Equals(settings.LicenseTokenAuthorityProvenance,
                    OfficialMigrationTokenProvenance, StringComparison.Ordinal) &&
                string.Equals(settings.LicenseTokenAuthorityGeneration,
                    completed.TargetGeneration, StringComparison.Ordinal) &&
                HasValidProtectedConsumerToken(settings.LicenseToken) &&
                QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(settings);
        }

        /// <summary>
        /// True as soon as any single field differs from its cleared sentinel. For example, a
        /// settings object with every string empty but OfficialMigrationExpectedRole of 0 counts as
        /// staged. New staged fields must be added here and to
        /// ClearOfficialMigrationActivationState together.
        /// </summary>
        internal static bool HasAnyOfficialMigrationActivationState(QuarivioSettings settings)
        {
            return settings != null &&
                   (!string.IsNullOrEmpty(settings.OfficialMigrationToken) ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationBootstrapSecret) ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationKey) ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationDeviceId) ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationConnectionId) ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationHwid) ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationUsername) ||
                    settings.OfficialMigrationExpectedRole != -1 ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationSourceGeneration) ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationSourceFingerprint) ||
                    !string.IsNullOrEmpty(settings.OfficialMigrationLegacyTokenVerifier) ||
                    settings.OfficialMigrationCreatedAt != DateTime.MinValue ||
                    settings.OfficialMigrationFinalizedAt != DateTime.MinValue);
        }

        /// <summary>
        /// Writes the exact sentinels tested by HasAnyOfficialMigrationActivationState, so the two
        /// stay inverse. It does nothing for null.
        /// </summary>
        internal static void ClearOfficialMigrationActivationState(QuarivioSettings settings)
        {
            if (settings == null)
                return;
            settings.OfficialMigrationToken = string.Empty;
            settings.OfficialMigrationBootstrapSecret = string.Empty;
            settings.OfficialMigrationKey = string.Empty;
            settings.OfficialMigrationDeviceId = string.Empty;
            settings.OfficialMigrationConnectionId = string.Empty;
            settings.OfficialMigrationHwid = string.Empty;
            settings.OfficialMigrationUsername = string.Empty;
            settings.OfficialMigrationExpectedRole = -1;
            settings.OfficialMigrationSourceGeneration = string.Empty;
            settings.OfficialMigrationSourceFingerprint = string.Empty;
            settings.OfficialMigrationLegacyTokenVerifier = string.Empty;
            settings.OfficialMigrationCreatedAt = DateTime.MinValue;
            settings.OfficialMigrationFinalizedAt = DateTime.MinValue;
        }

        /// <summary>
        /// Returns a lowercase hex SHA-256 of OfficialMigrationVerifierDomain followed by the
        /// token. An invalid token yields an empty string, which IsLowerHexSha256 rejects, so a bad
        /// legacy token can never match a stored verifier.
        /// </summary>
        internal static string ComputeOfficialMigrationLegacyTokenVerifier(string token)
        {
            if (!IsValidConsumerToken(token))
                return string.Empty;
            byte[] bytes = null;
            byte[] hash = null;
            try
            {
                // The domain prefix is hashed together with the token, so the verifier differs
                // from a plain SHA-256 of the token.
                bytes = StrictUtf8.GetBytes(OfficialMigrationVerifierDomain + token);
                using (var sha = SHA256.Create())
                    hash = sha.ComputeHash(bytes);
                var builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    // Each byte becomes two lowercase invariant-culture digits; for example 0x0A
                    // becomes "0a". The 32-byte digest therefore gives 64 characters.
                    builder.Append(hash[i].ToString(
                        "x2", System.Globalization.CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
            finally
            {
                // Both byte buffers are zeroed even when encoding or hashing throws.
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
                if (hash != null) Array.Clear(hash, 0, hash.Length);
            }
        }

        /// <summary>
        /// Checks that the main license fields still describe the legacy seat this stage was built
        /// from. The seat must be activated with no bootstrap state in progress, and its key and
        /// last bound username must equal the context's. The main LicenseToken must still hash to
        /// the expected verifier. An empty expected verifier skips the equality test and leaves
        /// only the shape check. On failure legacyToken is returned as null.
        /// </summary>
        private static bool TryValidateLegacyMigrationSourceInvariant(
            QuarivioSettings settings,
            LicenseClient.ActivationContext context,
            string expectedLegacyTokenVerifier,
            out string legacyToken,
            out string actualLegacyTokenVerifier,
            out string reason)
        {
            legacyToken = null;
            actualLegacyTokenVerifier = null;
            reason = null;
            if (settings == null ||
                context == null ||
                !HasLocalActivatedSeat(settings) ||
                HasAnyActivationBootstrapState(settings) ||
                !string.Equals(settings.LicenseKey, context.LicenseKey, StringComparison.Ordinal) ||
                !string.Equals(
                    settings.LastServerBoundUsername,
                    context.Username,
                    StringComparison.Ordinal))
            {
                reason = "The protected legacy activation is incomplete or belongs to another account.";
                return false;
            }
            // The verifier is recomputed from the current token on every call, so a token replaced
            // after staging no longer matches the stored verifier.
            legacyToken = UnprotectConsumerToken(settings.LicenseToken);
            actualLegacyTokenVerifier = ComputeOfficialMigrationLegacyTokenVerifier(
                legacyToken);
            if (!IsValidConsumerToken(legacyToken) ||
                !IsLowerHexSha256(actualLegacyTokenVerifier) ||
                (!string.IsNullOrEmpty(expectedLegacyTokenVerifier) &&
                 !ConstantTimeStringEquals(
                     actualLegacyTokenVerifier, expectedLegacyTokenVerifier)))
            {
                legacyToken = null;
                reason = "The protected legacy device token changed during migration.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ordinal equality of the five tuple fields and the source generation. The fingerprint is
        /// compared only when sourceFingerprint is non-null, but the stored fingerprint must always
        /// be lowercase hex. For example, Promote passes null and so accepts any well-formed stored
        /// fingerprint. The verifier must match the stored one and be lowercase hex, and a
        /// non-canonical generation fails even when equal.
        /// </summary>
        private static bool OfficialMigrationContextMatches(
            QuarivioSettings settings,
            LicenseClient.ActivationContext context,
            string sourceGeneration,
            string sourceFingerprint,
            string legacyTokenVerifier)
        {
            return settings != null && context != null &&
                   string.Equals(settings.OfficialMigrationKey, context.LicenseKey, StringComparison.Ordinal) &&
                   string.Equals(settings.OfficialMigrationDeviceId, context.DeviceId, StringComparison.Ordinal) &&
                   string.Equals(settings.OfficialMigrationConnectionId, context.ConnectionId, StringComparison.Ordinal) &&
                   string.Equals(settings.OfficialMigrationHwid, context.Hwid, StringComparison.Ordinal) &&
                   string.Equals(settings.OfficialMigrationUsername, context.Username, StringComparison.Ordinal) &&
                   string.Equals(settings.OfficialMigrationSourceGeneration, sourceGeneration, StringComparison.Ordinal) &&
                   (sourceFingerprint == null ||
                    string.Equals(
                        settings.OfficialMigrationSourceFingerprint,
                        sourceFingerprint,
                        StringComparison.Ordinal)) &&
                   string.Equals(settings.OfficialMigrationLegacyTokenVerifier, legacyTokenVerifier, StringComparison.Ordinal) &&
                   IsCanonicalGeneration(sourceGeneration) &&
                   IsLowerHexSha256(settings.OfficialMigrationSourceFingerprint) &&
                   IsLowerHexSha256(legacyTokenVerifier);
        }

        /// <summary>
        /// Finalized means a valid protected portal token, an emptied bootstrap secret, and a set
        /// FinalizedAt between CreatedAt and five minutes past now. A stage with a token whose
        /// bootstrap secret is still stored is therefore not finalized.
        /// </summary>
        private static bool HasFinalizedOfficialMigrationToken(QuarivioSettings settings)
        {
            return settings != null &&
                   HasValidProtectedConsumerToken(settings.OfficialMigrationToken) &&
                   string.IsNullOrEmpty(settings.OfficialMigrationBootstrapSecret) &&
                   settings.OfficialMigrationFinalizedAt != DateTime.MinValue &&
                   IsSaneUtcTimestamp(settings.OfficialMigrationFinalizedAt, settings.OfficialMigrationCreatedAt);
        }

        /// <summary>
        /// Throws instead of returning false so it can run inside TryUpdateAndCommit delegates. The
        /// stored bootstrap secret is unprotected and compared in constant time with
        /// expectedBootstrap. A null expectedPortalToken skips the token comparison.
        /// </summary>
        private static void RequireOfficialMigrationStage(
            QuarivioSettings settings,
            LicenseClient.ActivationContext context,
            RetiredLocalAuthorityMigrationState source,
            string legacyTokenVerifier,
            string expectedBootstrap,
            string expectedPortalToken)
        {
            string legacyToken;
            string legacyTokenError;
            string recomputedVerifier;
            if (!OfficialMigrationContextMatches(
                    settings,
                    context,
                    source.SourceGeneration,
                    ExpectedStagedSourceFingerprint(source),
                    legacyTokenVerifier) ||
                    !TryValidateLegacyMigrationSourceInvariant(
                        settings,
                        context,
                        legacyTokenVerifier,
                        out legacyToken,
                        out recomputedVerifier,
                        out legacyTokenError) ||
                !ConstantTimeStringEquals(
                    UnprotectActivationBootstrapSecret(settings.OfficialMigrationBootstrapSecret),
                    expectedBootstrap) ||
                (expectedPortalToken != null &&
                 !ConstantTimeStringEquals(
                     UnprotectConsumerToken(settings.OfficialMigrationToken),
                     expectedPortalToken)))
            {
                throw new InvalidOperationException(
                    "The protected official activation changed; recovery is required.");
            }
        }

        /// <summary>
        /// Finalizes a pending stage: it stores the protected portal token, empties the bootstrap
        /// secret and sets FinalizedAt. A retry with the same token passes, because an existing
        /// token is accepted when it equals portalToken, and an already-empty bootstrap secret is
        /// allowed. A different existing token throws. The result is then confirmed from a fresh
        /// snapshot.
        /// </summary>
        private static bool TryCommitOfficialMigrationFinalization(
            LicenseClient.ActivationContext context,
            RetiredLocalAuthorityMigrationState source,
            string legacyTokenVerifier,
            string portalToken,
            DateTime finalizedAt,
            out string error)
        {
            // The token is protected once, outside the update, so the delegate only assigns a
            // precomputed value.
            string protectedPortalToken = ProtectConsumerToken(portalToken);
            if (!QuarivioSettings.TryUpdateAndCommit(candidate =>
            {
                string candidateBootstrap = UnprotectActivationBootstrapSecret(
                    candidate.OfficialMigrationBootstrapSecret);
                string candidateError = null;
                string candidateLegacyToken;
                string candidateRecomputedVerifier;
                if (!OfficialMigrationContextMatches(
                        candidate,
                        context,
                        source.SourceGeneration,
                        ExpectedStagedSourceFingerprint(source),
                        legacyTokenVerifier) ||
                    !TryValidateLegacyMigrationSourceInvariant(
                        candidate,
                        context,
                        legacyTokenVerifier,
                        out candidateLegacyToken,
                        out candidateRecomputedVerifier,
                        out candidateError))
                {
                    throw new InvalidOperationException(
                        candidateError ?? "The protected official activation changed.");
                }
                string existingPortal = UnprotectConsumerToken(
                    candidate.OfficialMigrationToken);
                if (!string.IsNullOrEmpty(candidate.OfficialMigrationToken) &&
                    !ConstantTimeStringEquals(existingPortal, portalToken))
                {
                    throw new InvalidOperationException("The pending official device token changed.");
                }
                if (!string.IsNullOrEmpty(candidate.OfficialMigrationBootstrapSecret) &&
                    !IsValidActivationBootstrapSecret(candidateBootstrap))
                {
                    throw new InvalidOperationException("The official activation proof is invalid.");
                }
                candidate.OfficialMigrationToken = protectedPortalToken;
                candidate.OfficialMigrationBootstrapSecret = string.Empty;
                candidate.OfficialMigrationFinalizedAt = finalizedAt;
            }, out error))
            {
                return false;
            }
            // The confirmation also applies HasFinalizedOfficialMigrationToken's time window. A
            // finalizedAt earlier than CreatedAt, or more than five minutes ahead, is written but
            // then reported as unconfirmed.
            QuarivioSettings confirmed = QuarivioSettings.SnapshotCurrent(out _);
            if (!OfficialMigrationContextMatches(
                    confirmed,
                    context,
                    source.SourceGeneration,
                    ExpectedStagedSourceFingerprint(source),
                    legacyTokenVerifier) ||
                !HasFinalizedOfficialMigrationToken(confirmed) ||
                !ConstantTimeStringEquals(
                    UnprotectConsumerToken(confirmed.OfficialMigrationToken),
                    portalToken) ||
                confirmed.OfficialMigrationFinalizedAt != finalizedAt)
            {
                error = "The finalized official activation could not be confirmed.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears a stage the authority rejected, but only while it still matches the given tuple,
        /// source, verifier and bootstrap secret and has no portal token. Any mismatch throws
        /// inside the delegate, and the commit outcome is not passed back to the caller.
        /// </summary>
        private static void TryClearRejectedOfficialMigrationActivation(
            LicenseClient.ActivationContext context,
            RetiredLocalAuthorityMigrationState source,
            string legacyTokenVerifier,
            string bootstrapSecret)
        {
            QuarivioSettings.TryUpdateAndCommit(candidate =>
            {
                RequireOfficialMigrationStage(
                    candidate,
                    context,
                    source,
                    legacyTokenVerifier,
                    bootstrapSecret,
                    null);
                if (!string.IsNullOrEmpty(candidate.OfficialMigrationToken))
                {
                    throw new InvalidOperationException(
                        "A portal token appeared while clearing rejected activation.");
                }
                ClearOfficialMigrationActivationState(candidate);
            }, out _);
        }

        /// <summary>
        /// Reads the current migration state and compares every identity field with the expected
        /// snapshot. If the read fails or expected is null, the result is false.
        /// </summary>
        private static bool RetiredMigrationSourceStillMatches(
            RetiredLocalAuthorityMigrationState expected)
        {
            return expected != null &&
                   LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(out RetiredLocalAuthorityMigrationState actual) &&
                   actual.Kind == expected.Kind &&
                   string.Equals(actual.LicenseKey, expected.LicenseKey, StringComparison.Ordinal) &&
                   string.Equals(actual.SourceGeneration, expected.SourceGeneration, StringComparison.Ordinal) &&
                   string.Equals(actual.TargetGeneration, expected.TargetGeneration, StringComparison.Ordinal) &&
                   string.Equals(actual.ConfigGeneration, expected.ConfigGeneration, StringComparison.Ordinal) &&
                   string.Equals(actual.SecretGeneration, expected.SecretGeneration, StringComparison.Ordinal) &&
                   actual.FleetSecretPresent == expected.FleetSecretPresent &&
                   string.Equals(
                       actual.ProtectedSnapshotFingerprint,
                       expected.ProtectedSnapshotFingerprint,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Only an ExactSource state that passes the structural checks can have a new activation
        /// staged.
        /// </summary>
        private static bool IsStageableRetiredMigrationSource(RetiredLocalAuthorityMigrationState source)
        {
            return IsRetiredMigrationSourceStructurallyValid(source) &&
                   source.Kind == RetiredLocalAuthorityMigrationStateKind.ExactSource;
        }

        /// <summary>
        /// Only ExactSource states supply a fingerprint to match. Every other kind yields null,
        /// which makes OfficialMigrationContextMatches skip the fingerprint equality.
        /// </summary>
        private static string ExpectedStagedSourceFingerprint(
            RetiredLocalAuthorityMigrationState source)
        {
            return source != null &&
                source.Kind == RetiredLocalAuthorityMigrationStateKind.ExactSource
                    ? source.ProtectedSnapshotFingerprint
                    : null;
        }

        /// <summary>
        /// A Complete state is rejected, as is any kind value outside the enum. The target
        /// generation may be empty; every other generation must be canonical, and the snapshot
        /// fingerprint must be lowercase hex.
        /// </summary>
        private static bool IsRetiredMigrationSourceStructurallyValid(RetiredLocalAuthorityMigrationState source)
        {
            return source != null &&
                   source.Kind != RetiredLocalAuthorityMigrationStateKind.Complete &&
                   Enum.IsDefined(typeof(RetiredLocalAuthorityMigrationStateKind), source.Kind) &&
                   LicenseConfig.IsProvisionedLicenseKeyShapeValid(source.LicenseKey) &&
                   IsCanonicalGeneration(source.SourceGeneration) &&
                   (string.IsNullOrEmpty(source.TargetGeneration) || IsCanonicalGeneration(source.TargetGeneration)) &&
                   IsCanonicalGeneration(source.ConfigGeneration) &&
                   IsCanonicalGeneration(source.SecretGeneration) &&
                   IsLowerHexSha256(source.ProtectedSnapshotFingerprint);
        }

        /// <summary>
        /// The value must parse in "D" form, must not be the all-zero Guid, and must round-trip
        /// unchanged through ToString("D"). This makes uppercase input fail:
        /// "3F2504E0-4F89-11D3-9A0C-0305E82C3301" parses, but it formats back in lowercase and so
        /// is rejected.
        /// </summary>
        private static bool IsCanonicalGeneration(string value)
        {
            return Guid.TryParseExact(value, "D", out Guid parsed) &&
                   parsed != Guid.Empty &&
                   string.Equals(
                       parsed.ToString("D"),
                       value,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// The length must equal MaximumPublishDeviceIds and every character must be 0-9 or a-f.
        /// Uppercase hex or any other character returns false.
        /// </summary>
        private static bool IsLowerHexSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != MaximumPublishDeviceIds)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Neither value may be MinValue. Values whose Kind is not Utc are converted with
        /// ToUniversalTime before comparing. The value may not precede notBefore or lie more than
        /// five minutes ahead of this machine's clock. For example, now plus four minutes passes
        /// and now plus six fails.
        /// </summary>
        private static bool IsSaneUtcTimestamp(DateTime value, DateTime notBefore)
        {
            if (value == DateTime.MinValue || notBefore == DateTime.MinValue)
                return false;
            DateTime utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            DateTime lower = notBefore.Kind == DateTimeKind.Utc ? notBefore : notBefore.ToUniversalTime();
            DateTime now = DateTime.UtcNow;
            return utc >= lower && utc <= now.AddMinutes(5);
        }

        /// <summary>
        /// A blank or null reason is replaced with a default text, so every result carries a
        /// readable Reason.
        /// </summary>
        private static OfficialMigrationPendingAbortResult OfficialMigrationAbortResult(
            OfficialMigrationPendingAbortStatus status,
            string reason)
        {
            return new OfficialMigrationPendingAbortResult
            {
                Status = status,
                Reason = string.IsNullOrWhiteSpace(reason)
                    ? "Pending official activation recovery did not complete."
                    : reason
            };
        }
    }
}
