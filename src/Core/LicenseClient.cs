/*
 * Activates this device's license against a licensing authority that it first discovers. The
 * activation is a two-step exchange: a single-use bootstrap secret, persisted in protected
 * settings before it is sent, is traded for a pending token, and that token is then sent alone to
 * be finalized. Every settings write goes through QuarivioSettings.TryUpdateAndCommit, whose
 * delegate re-checks the stored state and throws to refuse the update. A fresh snapshot then reads
 * the result back, so nothing returns success from in-memory values alone. Special rejections
 * drive two side paths: re-minting a privileged bootstrap, or clearing a spent Owner enrollment
 * proof. A separate preflight asks the official authority whether a staged migration token is
 * ready.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Fleet;

namespace Quarivio.Core
{
    public partial class LicenseClient
    {
        private const int ConsumerProtocolVersion = 4;
        private const int SelfServiceUserProtocolVersion = 4;
        private const int ConsumerMaxResponseBytes = 64 * 1024;
        internal const int MaximumPublishedArtifactBytes = 64 * 1024 * 1024;
        internal const int MaximumPublishMetadataBytes = 12 * 1024;
        internal const int MaximumSealedPublishMetadataBytes = 16 * 1024;
        internal const int MaximumEncodedPublishMetadataCharacters = 24 * 1024;
        private const int MaximumPublishDeviceIds = 64;
        private const int FleetUserPageSize = 24;
        private const int MaximumFleetUsers = 4096;
        /// <summary>
        /// 4096 users at 24 per page need 4096 / 24 = 170.67, rounded up to 171 pages.
        /// </summary>
        private const int MaximumFleetUserPages = 171;
        private const int MaximumFleetCursorCharacters = 342;
        private const int FleetDirectoryGenerationCharacters = 32;
        private const int MaximumFleetDirectoryRestarts = 3;
        /// <summary>
        /// Apart from fleet notes, the activation checks below also use this value as the
        /// hardware-id length cap, so an HWID may have at most 512 characters.
        /// </summary>
        private const int MaximumFleetUserNoteUtf8Bytes = 512;
        private const long ConsumerClockSkewSeconds = 5L * 60L;
        private const string ProtectedTokenPrefix = "dpapi-v1:";
        private const string ProtectedBootstrapPrefix = "bootstrap-dpapi-v1:";
        /// <summary>
        /// The server's reason must equal this text exactly (ordinal), after trimming in
        /// ContactAsync, before a privileged re-bootstrap is attempted.
        /// </summary>
        internal const string PrivilegedActivationRecoveryFreshBootstrapReason =
            "privileged activation recovery requires fresh bootstrap";
        internal const string OwnerEnrollmentProofRejectedReason =
            "owner enrollment proof invalid or expired";
        internal const string OwnerEnrollmentCodeMalformedReason =
            "Owner enrollment code must be canonical 32-byte base64url.";
        /// <summary>
        /// Returned when an Owner enrollment code is supplied while a bootstrap with a different
        /// secret is already stored.
        /// </summary>
        internal const string OwnerEnrollmentPendingConflictReason =
            "A different protected activation proof is already pending on this device.";
        internal const string OwnerEnrollmentOfficialAuthorityRequiredReason =
            "Owner enrollment requires the canonical SymeLix HTTPS authority.";
        private const string OfficialMigrationVerifierDomain = "Quarivio.OfficialAuthorityMigration.LegacyToken.v1|";
        internal const string CanonicalProductionTokenProvenance = "symelix-production-v1";
        /// <summary>
        /// This is the same value as the production provenance, so the offline-grace check and the
        /// Production verified check expect the same stored string.
        /// </summary>
        internal const string OfficialMigrationTokenProvenance = CanonicalProductionTokenProvenance;
        private const int OfficialAuthorityDiscoveryMaximumBytes = 16 * 1024;
        private const string OfficialAuthorityDiscoveryUrl =
            "https://licensing.example/.well-known/quarivio-license-authority";

        /// <summary>
        /// Null, empty or whitespace-only reasons never match. Otherwise the trimmed reason is
        /// compared, ignoring case, against each entry of FreedSeatTokenRejectionReasons, and the
        /// first equal entry returns true.
        /// </summary>
        internal static bool IsFreedSeatTokenRejectionReason(string reason)
        {
            if (String.IsNullOrWhiteSpace(reason))
            {
                return false;
            }
            foreach (String exact in FreedSeatTokenRejectionReasons)
            {
                if (String.Equals(reason.Trim(), exact, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Builds the shared HTTP client: the hardened handler, an 8-second timeout per request,
        /// and a User-Agent carrying the running application version.
        /// </summary>
        private static HttpClient CreateClient()
        {
            try
            {
                // ServicePointManager is process-wide, so this assignment limits every connection
                // in the process to TLS 1.2. Platforms that refuse the setting throw, and the
                // empty catch lets client creation continue.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }
            var http = new HttpClient(CreateHardenedHttpHandler()) { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Quarivio/" + UpdateService.CurrentVersion);
            return http;
        }

        // Redirects are denied and certificate revocation is checked.
        internal static HttpClientHandler CreateHardenedHttpHandler()
        {
            // Cookies are off so that no server-set state rides along between license requests.
            // Gzip and deflate replies are decompressed before callers parse them.
            return new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                    | System.Net.DecompressionMethods.Deflate,
                AllowAutoRedirect = false,
                UseCookies = false,
                CheckCertificateRevocationList = true
            };
        }

        /// <summary>
        /// The public entry point passes no Owner enrollment code. An ordinary activation therefore
        /// either reuses a matching pending bootstrap or mints a random secret.
        /// </summary>
        public Task<LicenseResult> ContactAsync(string username, string deviceId, string connectionId,
            IProgress<string>? progress, CancellationToken ct = default)
        {
            return ContactAsync(username, deviceId, connectionId, progress, null, ct);
        }

        // Owner enrollment supplies its code only to a newly minted activation
        // bootstrap, never to an already-pending bootstrap or a device token.
        internal async Task<LicenseResult> ContactAsync(string username, string deviceId, string connectionId,
            IProgress<string>? progress, string? initialOwnerEnrollmentCode, CancellationToken ct = default)
        {
            // The key comes from configuration, not from a parameter, and is trimmed and
            // upper-cased. For example, " ab-12 " becomes "AB-12", matching the normalisation in
            // TryCreateActivationContext.
            var key = (LicenseConfig.ConfiguredKey ?? "").Trim().ToUpperInvariant();
            deviceId = (deviceId ?? "").Trim();
            // The caller's connectionId is replaced by the value derived from the device id. The
            // consistency check in TryCreateActivationContext therefore compares the derived value
            // with itself.
            connectionId = FleetIdentity.DeriveConnectionId(deviceId);
            // Empty when unreadable. TryCreateActivationContext reads the HWID again itself and
            // fails on empty, so an unreadable machine stops at the next step.
            var hwid = TryGetLocalHwid() ?? "";
            // Invalid identity fields end here as a Rejected recovery result, before any network
            // traffic.
            if (!TryCreateActivationContext(key, username, deviceId, connectionId, out var context, out var contextReason))
            {
                return ActivationRecoveryRequired(contextReason
                    ?? "A normalized license key, username, device, and HWID are required before validation.");
            }

            progress?.Report(Strings.Strings.Get("phase.license.discover_authority", "Discovering licensing authority…"));
            // Discovery runs before any key, device or username leaves the machine. A
            // non-authoritative answer returns ServerUnreachable with the discovery reason.
            var discovery = await DiscoverAndActivateLicenseAuthorityAsync(ct).ConfigureAwait(false);
            if (!discovery.IsAuthoritative)
            {
                return new LicenseResult
                {
                    Status = LicenseStatus.ServerUnreachable,
                    Reason = discovery.Reason ?? "Production authority discovery failed; identity traffic suppressed."
                };
            }
            var discoveredLicenseAuthorityUrl = discovery.Authority.Url;
            string authorityDeploymentEnvironment;
            string authorityGeneration;
            // The environment and generation captured here are compared again after each exchange.
            // An authority switch during the request then fails the persistence confirmation
            // instead of binding the token to the wrong authority.
            if (!TryCaptureActiveAuthorityBinding(
                    discoveredLicenseAuthorityUrl,
                    out authorityDeploymentEnvironment,
                    out authorityGeneration))
            {
                return new LicenseResult
                {
                    Status = LicenseStatus.ServerUnreachable,
                    Reason = "Active licensing authority identity could not be captured; identity traffic suppressed."
                };
            }

            // Prepare or resume the activation bootstrap before the request.
            string bootstrapSecret;
            string bootstrapSelectionReason;
            // A stored bootstrap is reused only when its identity tuple, freshness and secret all
            // check out. Otherwise a new one is persisted before use, so the secret sent is always
            // one that survives a crash.
            if (!TryGetOrCreateActivationBootstrap(
                    context,
                    initialOwnerEnrollmentCode,
                    out bootstrapSecret,
                    out bootstrapSelectionReason))
            {
                return ActivationRecoveryRequired(bootstrapSelectionReason);
            }
            progress?.Report(Strings.Strings.Get("phase.license.send_to_raven",
                "Sending license request to SymeLix…"));

            // The first request carries the bootstrap and no token. PostAsync swaps these itself
            // for the finalization step.
            var req = CreateActivationRequest(context, null, bootstrapSecret);

            progress?.Report(Strings.Strings.Get("phase.license.await_response",
                "Awaiting response from SymeLix…"));

            LicenseResult result;
            try
            {
                // A transport exception leaves the persisted bootstrap, and any pending token
                // PostAsync already stored, in place for the next attempt.
                result = await PostAsync(req, discoveredLicenseAuthorityUrl, key, deviceId, hwid, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A transport failure never deletes the retry capability.
                return new LicenseResult { Status = LicenseStatus.ServerUnreachable, Reason = ex.Message };
            }

            // Even a successful status is trusted only after the committed settings are read back
            // and match the authority binding captured above.
            if (result.Status == LicenseStatus.Verified ||
                result.Status == LicenseStatus.OfflineGrace)
            {
                string reason;
                if (!TryConfirmPersistedAuthorisation(
                        context,
                        result.Status,
                        req.UnixSeconds,
                        discoveredLicenseAuthorityUrl,
                        authorityDeploymentEnvironment,
                        authorityGeneration,
                        out reason))
                {
                    return new LicenseResult
                    {
                        Status = LicenseStatus.ServerUnreachable,
                        Reason = reason ?? "Cache/persistence readback confirmation failed."
                    };
                }
                // Post-activation owner/device sync is best-effort and never blocks the activation.
                try { await PushOwnerOnSuccessAsync(username, ct); } catch { }
                try { await PushCommandListenerOnSuccessAsync(deviceId, discoveredLicenseAuthorityUrl, authorityDeploymentEnvironment, authorityGeneration); } catch { }
            }
            else if (result.Status == LicenseStatus.Rejected &&
                     IsPrivilegedActivationRecoveryResult(result, req.DeviceId, req.ConnectionId))
            {
                string bootstrapPreparationReason;
                // req.Token is whatever PostAsync left on the request. After a refused
                // finalization it is the pending token that was sent. The preparation rejects
                // anything that is not a shape-valid token equal to the stored one.
                if (!TryPreparePrivilegedActivationBootstrap(
                        context,
                        req.Token!,
                        result.Reason!.Trim(),
                        out bootstrapSecret,
                        out bootstrapPreparationReason))
                {
                    // Preparation failure is reported as Rejected, so the caller sees that
                    // recovery is needed rather than a transient outage.
                    result = ActivationRecoveryRequired(bootstrapPreparationReason);
                }
                else
                {
                    // The recovery request is built from the same context, with the freshly
                    // persisted secret, and with a new nonce and timestamp.
                    var recoveryReq = CreateActivationRequest(context, null, bootstrapSecret);
                    try
                    {
                        // The request's own key, device and HWID serve as the expected values,
                        // because they were just copied from the validated context.
                        result = await PostAsync(
                            recoveryReq,
                            discoveredLicenseAuthorityUrl,
                            recoveryReq.Key!,
                            recoveryReq.DeviceId!,
                            recoveryReq.Hwid!,
                            ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A transport failure during recovery becomes ServerUnreachable. The fresh
                        // bootstrap stays persisted and can be resumed on the next contact.
                        result = PendingActivationUnavailable(ex.Message);
                    }

                    if (result.Status == LicenseStatus.Verified ||
                        result.Status == LicenseStatus.OfflineGrace)
                    {
                        string reason;
                        // This uses the same readback rule as the first attempt, but with the
                        // recovery request's timestamp as the lower bound for the validation time.
                        if (TryConfirmPersistedAuthorisation(
                                context,
                                result.Status,
                                recoveryReq.UnixSeconds,
                                discoveredLicenseAuthorityUrl,
                                authorityDeploymentEnvironment,
                                authorityGeneration,
                                out reason))
                        {
                            try { await PushOwnerOnSuccessAsync(username, ct); } catch { }
                            try { await PushCommandListenerOnSuccessAsync(deviceId, discoveredLicenseAuthorityUrl, authorityDeploymentEnvironment, authorityGeneration); } catch { }
                        }
                        else
                        {
                            // The server granted the recovered activation, yet settings do not
                            // prove it, so the result is downgraded to ServerUnreachable.
                            result = new LicenseResult
                            {
                                Status = LicenseStatus.ServerUnreachable,
                                Reason = reason ?? "Recovered activation persistence confirmation failed."
                            };
                        }
                    }
                }
            }
            else if (IsActivationOrBootstrapClearingResult(result))
            {
                // The stored bootstrap must still match this context and this exact secret, and no
                // token may be present. Otherwise clearing is refused and the result becomes a
                // recovery requirement.
                if (!TryClearRejectedOwnerEnrollmentBootstrap(context, bootstrapSecret, out var clearError))
                {
                    return ActivationRecoveryRequired(clearError);
                }
                bootstrapSecret = null!;
            }

            return result;
        }

        /// <summary>
        /// Posts the bootstrap activation request and completes the two-step activation: the
        /// first reply must carry a pending token, which is persisted beside the staged bootstrap
        /// before the token alone is sent to be finalized; the finalized token is then committed
        /// with the authority binding captured here. Transport failures throw, so the caller keeps
        /// the bootstrap for a retry. On a refused finalization the request keeps the pending
        /// token it sent.
        /// </summary>
        private async Task<LicenseResult> PostAsync(
            RequestPayload request,
            string authorityUrl,
            string key,
            string deviceId,
            string hwid,
            CancellationToken ct)
        {
            // The null-conditional operator keeps a null request from throwing here; the check
            // below turns it into a recovery result.
            string bootstrapSecret = request?.Bootstrap;
            // The request must carry exactly the key, device and HWID the caller expects (ordinal
            // comparison) and a shape-valid bootstrap. A mismatch returns before anything is sent.
            if (request == null ||
                !String.Equals(request.Key, key, StringComparison.Ordinal) ||
                !String.Equals(request.DeviceId, deviceId, StringComparison.Ordinal) ||
                !String.Equals(request.Hwid, hwid, StringComparison.Ordinal) ||
                !IsValidActivationBootstrapSecret(bootstrapSecret))
            {
                return ActivationRecoveryRequired("The activation request does not match this device.");
            }
            string environment, generation;
            // The binding is captured before the first post, so the commit after finalization can
            // require that the same environment and generation are still active.
            if (!TryCaptureActiveAuthorityBinding(authorityUrl, out environment, out generation))
            {
                return PendingActivationUnavailable("The licensing authority changed before activation.");
            }

            // A null parse result means the reply could not be read. It becomes ServerUnreachable,
            // which leaves the bootstrap for a retry.
            ResponsePayload pending = ParseResponse(await PostConsumerJsonAsync(
                authorityUrl, "/v1/license/verify", request, ct).ConfigureAwait(false));
            if (pending == null)
            {
                return PendingActivationUnavailable("Malformed activation response");
            }
            // For example, an Owner proof rejection with BootstrapPendingKnown false is rewritten
            // into a recovery result with a different reason.
            // IsActivationOrBootstrapClearingResult then does not match, and the proof is kept.
            if (!pending.Granted)
            {
                // An Owner proof rejection may clear the proof only when the server proves nothing
                // is left pending.
                if (IsOwnerEnrollmentProofRejectionReason(pending.Reason) &&
                    !(pending.BootstrapPendingKnown && !pending.BootstrapPending))
                {
                    return ActivationRecoveryRequired(
                        "Owner enrollment rejection did not prove that no activation is pending.");
                }
                return RejectedResult(pending.Reason);
            }
            // A grant must carry a shape-valid token and state explicitly that a bootstrap is
            // still pending. Known-false or unknown both count as an unusable reply.
            if (!IsValidConsumerToken(pending.Token) ||
                !(pending.BootstrapPendingKnown && pending.BootstrapPending))
            {
                return ActivationRecoveryRequired("Server did not return a pending activation token.");
            }

            // One timestamp is captured so that the issue, validation and bootstrap-last-used
            // times are written identically.
            DateTime issuedAt = DateTime.UtcNow;
            // The token is protected outside the update delegate, so the delegate only compares
            // and assigns.
            string pendingProtectedToken = ProtectConsumerToken(pending.Token!);
            string persistError;
            // The delegate refuses the write when the stored bootstrap tuple or secret no longer
            // equals what was just sent. A concurrent re-bootstrap therefore cannot end up paired
            // with this pending token.
            if (!QuarivioSettings.TryUpdateAndCommit(s =>
            {
                // The staged proof must still be the one just sent for this key and device.
                if (!String.Equals(s.LicenseBootstrapKey, key, StringComparison.Ordinal) ||
                    !String.Equals(s.LicenseBootstrapDeviceId, deviceId, StringComparison.Ordinal) ||
                    !String.Equals(s.LicenseBootstrapHwid, hwid, StringComparison.Ordinal) ||
                    !ConstantTimeStringEquals(
                        UnprotectActivationBootstrapSecret(s.LicenseBootstrapSecret), bootstrapSecret))
                {
                    throw new InvalidOperationException("Activation bootstrap state changed; recovery is required.");
                }
                // The bootstrap fields are left in place. Until finalization commits, the stored
                // state holds both the pending token and the proof that produced it.
                s.LicenseToken = pendingProtectedToken;
                s.LicenseTokenIssuedAt = issuedAt;
                s.LicenseLastValidatedAt = issuedAt;
                s.LicenseBootstrapLastUsedAt = issuedAt;
            }, out persistError))
            {
                return ActivationRecoveryRequired("Pending activation token could not be persisted: " + persistError);
            }

            // The same request object is reused for finalization: the token replaces the
            // bootstrap, and a new nonce and timestamp keep the second post distinct from the
            // first.
            request.Token = pending.Token;
            request.Bootstrap = null;
            request.Nonce = NewConsumerNonce();
            request.UnixSeconds = UnixNow();
            ResponsePayload finalized = ParseResponse(await PostConsumerJsonAsync(
                authorityUrl, "/v1/license/verify", request, ct).ConfigureAwait(false));
            // A malformed finalization reply is ServerUnreachable. The pending token already
            // stored stays in place.
            if (finalized == null)
            {
                return PendingActivationUnavailable("Malformed token finalization response");
            }
            if (!finalized.Granted)
            {
                return RejectedResult(finalized.Reason);
            }
            // The finalized token must be identical to the pending one, and the server must state
            // that no bootstrap remains pending.
            if (!IsValidConsumerToken(finalized.Token) ||
                !ConstantTimeStringEquals(finalized.Token, pending.Token) ||
                !(finalized.BootstrapPendingKnown && !finalized.BootstrapPending))
            {
                return ActivationRecoveryRequired("Server did not finalize the issued activation token.");
            }
            // If the active authority's URL, environment or generation changed during the
            // exchange, nothing is committed and recovery is required.
            if (!AuthorityBindingMatches(authorityUrl, environment, generation))
            {
                return ActivationRecoveryRequired(
                    "The protected licensing authority changed before activation finalization could be committed.");
            }

            DateTime finalizedAt = DateTime.UtcNow;
            string finalizedProtectedToken = ProtectConsumerToken(finalized.Token!);
            // This second commit runs only if the stored token still decodes to the pending token.
            // It then stores the key, the finalized token and the authority binding, and removes
            // every bootstrap field in one write.
            if (!QuarivioSettings.TryUpdateAndCommit(s =>
            {
                if (!ConstantTimeStringEquals(UnprotectConsumerToken(s.LicenseToken), pending.Token))
                {
                    throw new InvalidOperationException("Pending license token changed before finalization.");
                }
                s.LicenseKey = key;
                s.LicenseToken = finalizedProtectedToken;
                s.LicenseLastValidatedAt = finalizedAt;
                ApplyVerifiedTokenAuthorityBinding(s, environment, generation);
                ClearActivationBootstrapSettings(s);
            }, out persistError))
            {
                return ActivationRecoveryRequired("Finalized activation could not be persisted: " + persistError);
            }

            try { Logging.EventLogger.Instance.Info("License", "device activation finalized"); } catch { }
            return new LicenseResult
            {
                Status = LicenseStatus.Verified,
                Token = finalized.Token,
                LicensedTo = finalized.LicensedTo ?? pending.LicensedTo,
                Reason = finalized.Reason ?? "OK",
                ExpiresAtUtc = finalized.ExpiresAtUtc ?? pending.ExpiresAtUtc
            };
        }

        /// <summary>
        /// Reads the committed settings back after a successful contact: a readable token for
        /// this key, validated no earlier than the request, bound to exactly the authority,
        /// environment and generation captured before the request, with no bootstrap left (for
        /// Verified); or the exact offline-grace binding (for OfflineGrace).
        /// </summary>
        private static bool TryConfirmPersistedAuthorisation(
            ActivationContext context,
            LicenseStatus status,
            long requestUnixSeconds,
            string authorityUrl,
            string deploymentEnvironment,
            string generation,
            out string reason)
        {
            reason = null;
            // The readback uses a fresh snapshot, not the settings object that was written, so
            // only committed state is judged.
            QuarivioSettings committed = QuarivioSettings.SnapshotCurrent(out _);
            // These checks apply to both statuses: a decodable protected token, and the authority
            // binding captured before the request still active.
            if (committed == null || context == null ||
                !HasValidProtectedConsumerToken(committed.LicenseToken) ||
                !AuthorityBindingMatches(authorityUrl, deploymentEnvironment, generation))
            {
                reason = "The persisted device token or licensing authority could not be confirmed.";
                return false;
            }
            // Offline grace needs only the stored provenance and generation to match. It skips the
            // key, timestamp and bootstrap checks that Verified requires.
            if (status == LicenseStatus.OfflineGrace)
            {
                if (!HasExactOfflineGraceAuthorityBinding(committed, generation))
                {
                    reason = "The offline grace authority binding could not be confirmed.";
                    return false;
                }
                return true;
            }
            // A Local or Unspecified time is converted to UTC before comparison; Unspecified is
            // treated as local time by ToUniversalTime.
            DateTime validated = committed.LicenseLastValidatedAt.Kind == DateTimeKind.Utc
                ? committed.LicenseLastValidatedAt
                : committed.LicenseLastValidatedAt.ToUniversalTime();
            // The stored validation time must not precede the request time. For example, a request
            // stamped Unix 1000 with a stored validation of 999 fails, because the value predates
            // this contact.
            if (status != LicenseStatus.Verified ||
                !String.Equals(committed.LicenseKey, context.LicenseKey, StringComparison.Ordinal) ||
                committed.LicenseLastValidatedAt == DateTime.MinValue ||
                validated < DateTimeOffset.FromUnixTimeSeconds(requestUnixSeconds).UtcDateTime ||
                !HasExpectedVerifiedTokenAuthorityBinding(committed, deploymentEnvironment, generation) ||
                HasAnyActivationBootstrapState(committed))
            {
                reason = "The verified activation could not be confirmed from protected settings.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// After activation, binds the signed-in account to this device on the authority and
        /// records it as the server-bound account, but only while the activated key and token are
        /// still the ones in settings.
        /// </summary>
        private async Task PushOwnerOnSuccessAsync(string username, CancellationToken ct)
        {
            QuarivioSettings settings = QuarivioSettings.SnapshotCurrent(out _);
            // The device id comes from the engine's fleet identity, not from the activation
            // arguments. A missing identity skips the push.
            string deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? String.Empty;
            if (settings == null || String.IsNullOrEmpty(settings.LicenseKey) || String.IsNullOrEmpty(deviceId))
            {
                return;
            }
            string key = settings.LicenseKey;
            string protectedToken = settings.LicenseToken;
            // The account is bound on the authority first. Only after a successful binding and a
            // valid normalised username is the local record written.
            var binding = await EnsureCurrentDeviceFleetBindingAsync(key, deviceId, username, ct).ConfigureAwait(false);
            if (!binding.ok ||
                !Quarivio.Identity.UsernameIdentity.TryNormalize(username, out string canonical, out _))
            {
                return;
            }
            // The protected token is compared as stored, not decoded, so any rewrite of the token
            // since the snapshot refuses the write. The commit result is ignored.
            QuarivioSettings.TryUpdateAndCommit(s =>
            {
                if (!String.Equals(s.LicenseKey, key, StringComparison.Ordinal) ||
                    !String.Equals(s.LicenseToken, protectedToken, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The activation changed before the account binding was recorded.");
                }
                s.LastServerBoundUsername = canonical;
            }, out _);
        }

        /// <summary>
        /// After activation, re-announces this device's running remote-support listener so it
        /// carries the new token, while the same authority is still active.
        /// </summary>
        private static async Task PushCommandListenerOnSuccessAsync(
            string deviceId,
            string authorityUrl,
            string deploymentEnvironment,
            string generation)
        {
            // Each guard returns quietly: authority switched, engine identity missing or for
            // another device, or no running rendezvous to announce.
            if (!AuthorityBindingMatches(authorityUrl, deploymentEnvironment, generation)) return;
            var identity = QuarivioEngine.FleetIdentity;
            if (identity == null || !String.Equals(identity.DeviceId, deviceId, StringComparison.Ordinal)) return;
            var rendezvous = QuarivioEngine.ExistingRendezvous;
            if (rendezvous == null || !rendezvous.IsRunning) return;
            await rendezvous.AnnounceAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// A rejection that asks for a fresh privileged bootstrap, for a request made from this
        /// exact device.
        /// </summary>
        private static bool IsPrivilegedActivationRecoveryResult(
            LicenseResult result, string deviceId, string connectionId)
        {
            // The reason is trimmed and then compared ordinally. The device id must pass the ASCII
            // identity rule, up to 128 characters, and derive exactly the supplied connection id.
            return result != null &&
                   result.Status == LicenseStatus.Rejected &&
                   String.Equals(result.Reason?.Trim(), PrivilegedActivationRecoveryFreshBootstrapReason,
                       StringComparison.Ordinal) &&
                   IsValidAsciiIdentityField(deviceId, 128) &&
                   String.Equals(FleetIdentity.DeriveConnectionId(deviceId), connectionId, StringComparison.Ordinal);
        }

        /// <summary>
        /// A rejection of the Owner enrollment proof that the authority proved left nothing
        /// pending, so the spent proof is cleared.
        /// </summary>
        private static bool IsActivationOrBootstrapClearingResult(LicenseResult result)
        {
            // Only status and reason are inspected. The requirement that nothing is pending is
            // enforced earlier, in PostAsync, by rewriting unproven rejections to a different
            // reason.
            return result != null &&
                   result.Status == LicenseStatus.Rejected &&
                   IsOwnerEnrollmentProofRejectionReason(result.Reason);
        }

        /// <summary>
        /// This device holds a completed activation: setup finished, a key, a readable device
        /// token with its issue time, a server-bound account and no pending bootstrap.
        /// </summary>
        internal static bool HasLocalActivatedSeat(QuarivioSettings settings)
        {
            // Every condition must hold. A leftover bootstrap field, a zero issue time or an empty
            // bound username means the seat is not complete.
            return settings != null &&
                   settings.SetupCompleted &&
                   !String.IsNullOrWhiteSpace(settings.LicenseKey) &&
                   HasValidProtectedConsumerToken(settings.LicenseToken) &&
                   settings.LicenseTokenIssuedAt != DateTime.MinValue &&
                   !String.IsNullOrEmpty(settings.LastServerBoundUsername) &&
                   !HasAnyActivationBootstrapState(settings);
        }

        /// <summary>This device's current hardware id, or null when it cannot be read.</summary>
        private static string? TryGetLocalHwid()
        {
            // Any exception while reading the hardware identity becomes null, and so does a blank
            // id.
            try
            {
                string id = new AdminAuthenticator().GetLocalHardwareIdentity()?.HardwareId;
                return String.IsNullOrWhiteSpace(id) ? null : id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A readiness reply is a boolean ok with an exact status and never a grant: ok with
        /// "ready" is Accepted, not ok with "not_ready" is Rejected, anything else Unavailable.
        /// </summary>
        private static OfficialAuthorityLicensePreflightResult InterpretMigrationReadinessResponse(string response)
        {
            // A reply that carries a top-level token or granted property is Unavailable even when
            // ok is true. For example, ok true, status "ready" and granted true is not Accepted.
            if (String.IsNullOrWhiteSpace(response) ||
                !TryReadBool(response, "ok", out bool ok) ||
                TryFindTopLevelJsonProperty(response, "token", out _, out _) ||
                TryFindTopLevelJsonProperty(response, "granted", out _, out _))
            {
                return OfficialAuthorityLicensePreflightResult.Unavailable;
            }
            // Status is compared ordinally, so "Ready" with ok true falls through to Unavailable.
            string status = ReadString(response, "status");
            if (ok && String.Equals(status, "ready", StringComparison.Ordinal))
                return OfficialAuthorityLicensePreflightResult.Accepted;
            if (!ok && String.Equals(status, "not_ready", StringComparison.Ordinal))
                return OfficialAuthorityLicensePreflightResult.Rejected;
            return OfficialAuthorityLicensePreflightResult.Unavailable;
        }

        // ---------- Activation proof and explicit recovery contract ----------

        internal static bool HasMatchingPendingActivationBootstrapContext(
            string? licenseKey,
            string? deviceId,
            string? username)
        {
            // A device that finished setup, or that has no bootstrap field set, never reports a
            // pending context.
            QuarivioSettings settings = QuarivioSettings.SnapshotCurrent(out _);
            if (settings.SetupCompleted || !HasAnyActivationBootstrapState(settings))
            {
                return false;
            }

            string currentDeviceId = (deviceId ?? String.Empty).Trim();
            // The connection id is derived from the trimmed device id and passed as the supplied
            // value, so the consistency check in TryCreateActivationContext passes for any valid
            // device.
            string currentConnectionId = FleetIdentity.DeriveConnectionId(currentDeviceId);
            ActivationContext? context;
            string contextReason;
            if (!TryCreateActivationContext(
                    licenseKey,
                    username,
                    deviceId,
                    currentConnectionId,
                    out context,
                    out contextReason))
            {
                return false;
            }

            string bootstrapSecret;
            string bootstrapReason;
            // This is read-only. A stale, mismatched or unreadable bootstrap yields false without
            // changing settings.
            return TryReadExistingActivationBootstrap(
                settings,
                context!,
                out bootstrapSecret,
                out bootstrapReason);
        }

        private static bool TryCreateActivationContext(
            string? licenseKey,
            string? username,
            string? deviceId,
            string? suppliedConnectionId,
            out ActivationContext? context,
            out string? reason)
        {
            context = null;
            reason = null;

            // The key is trimmed and upper-cased, as in ContactAsync, so the context compares
            // equal to the normalised configured key.
            string normalisedLicenseKey = (licenseKey ?? String.Empty).Trim().ToUpperInvariant();
            string normalisedDeviceId = (deviceId ?? String.Empty).Trim();
            // The HWID always comes from this machine, never from the caller.
            string normalisedHardwareId = TryGetLocalHwid() ?? String.Empty;
            string normalisedUsername;
            string usernameError;
            // The key may have at most 128 characters, no control characters, and may not be the
            // literal "(pending)" in any letter case.
            if (!IsValidActivationContextField(normalisedLicenseKey, 128))
            {
                reason = "A normalized license key is required for activation recovery.";
                return false;
            }
            if (!IsValidAsciiIdentityField(normalisedDeviceId, 128))
            {
                reason = "A valid device identity is required for activation recovery.";
                return false;
            }
            // The normalised username, not the raw input, is stored in the context. Bootstrap and
            // migration comparisons are therefore made against that canonical form.
            if (!Quarivio.Identity.UsernameIdentity.TryNormalize(
                    username,
                    out normalisedUsername,
                    out usernameError))
            {
                reason = "A valid username is required for activation recovery.";
                return false;
            }
            // The HWID must use only the ASCII identity characters and have at most 512
            // characters.
            if (!IsValidAsciiIdentityField(normalisedHardwareId, MaximumFleetUserNoteUtf8Bytes))
            {
                reason = "A full hardware identity is required for activation recovery.";
                return false;
            }

            // The derived id must have exactly nine characters from the allowed set and must not
            // be nine zeros.
            string connectionId = FleetIdentity.DeriveConnectionId(normalisedDeviceId);
            if (String.Equals(connectionId, "000000000", StringComparison.Ordinal) ||
                connectionId.Length != 9 ||
                !IsValidAsciiIdentityField(connectionId, 256))
            {
                reason = "The device connection identity could not be derived.";
                return false;
            }

            // A supplied connection value is only a consistency check, never a
            // replacement for the device-bound identity.
            if (!String.IsNullOrWhiteSpace(suppliedConnectionId) &&
                !String.Equals(
                    FleetIdentity.NormalizeConnectionId(suppliedConnectionId),
                    connectionId,
                    StringComparison.Ordinal))
            {
                reason = "The supplied connection identity does not match this device.";
                return false;
            }

            context = new ActivationContext
            {
                LicenseKey = normalisedLicenseKey,
                DeviceId = normalisedDeviceId,
                ConnectionId = connectionId,
                Hwid = normalisedHardwareId,
                Username = normalisedUsername!
            };
            return true;
        }

        private static bool IsValidActivationContextField(string? value, int maximumLength)
        {
            // Blank input, more than the given length, the "(pending)" literal, or any control
            // character such as a tab rejects the value.
            if (String.IsNullOrWhiteSpace(value) ||
                value!.Length > maximumLength ||
                String.Equals(
                    value,
                    "(pending)",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                if (Char.IsControl(value[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsValidAsciiIdentityField(string? value, int maximumLength)
        {
            // Only ASCII letters, digits and the characters . _ : - are accepted. For example,
            // "dev-01:a.b_c" passes and "dev 01" fails on the space. Empty input fails.
            if (String.IsNullOrEmpty(value) || value!.Length > maximumLength)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!((c >= 'A' && c <= 'Z') ||
                      (c >= 'a' && c <= 'z') ||
                      (c >= '0' && c <= '9') ||
                      c == '.' || c == '_' || c == ':' || c == '-'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The limit counts UTF-8 bytes, not characters: "éa" is 3 bytes and fails with a limit of
        /// 2. A null value or a negative limit fails.
        /// </summary>
        private static bool IsValidUtf8Field(string? value, int maximumBytes)
        {
            if (value == null || maximumBytes < 0)
            {
                return false;
            }

            try
            {
                return StrictUtf8.GetByteCount(value) <= maximumBytes;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
        }

        private static RequestPayload CreateActivationRequest(
            ActivationContext context,
            string? token,
            string bootstrapSecret,
            int expectedRole = -1)
        {
            // Each call gets its own nonce and timestamp. Two requests built from one context are
            // distinct, and the timestamp later serves as the lower bound in
            // TryConfirmPersistedAuthorisation.
            return new RequestPayload
            {
                Version = ConsumerProtocolVersion,
                Operation = "/v1/license/verify",
                Username = context.Username,
                DeviceId = context.DeviceId,
                ConnectionId = context.ConnectionId,
                MachineName = Environment.MachineName ?? String.Empty,
                OsVersion = Environment.OSVersion?.VersionString ?? String.Empty,
                AppVersion = UpdateService.CurrentVersion,
                Nonce = NewConsumerNonce(),
                UnixSeconds = UnixNow(),
                Key = context.LicenseKey,
                Hwid = context.Hwid,
                Token = token,
                Bootstrap = bootstrapSecret,
                ExpectedRole = expectedRole
            };
        }

        // The response challenge is only an error reason. Before spending
        // single-use bootstrap material, require explicit authority, a shape-valid
        // exact rejected device token, and a bootstrap which has not yet committed.
        private static bool TryPreparePrivilegedActivationBootstrap(
            ActivationContext context,
            string rejectedToken,
            string? serverReason,
            out string? bootstrapSecret,
            out string? reason)
        {
            // The out values stay null on every failure path, so a caller can never send a secret
            // that was not confirmed.
            bootstrapSecret = null;
            reason = null;
            if (context == null)
            {
                reason = "Privileged activation recovery context is unavailable.";
                return false;
            }
            // This comparison does not trim, which is why ContactAsync passes the trimmed server
            // reason.
            if (!String.Equals(
                    serverReason,
                    PrivilegedActivationRecoveryFreshBootstrapReason,
                    StringComparison.Ordinal))
            {
                reason = "The licensing server did not authorize privileged activation recovery.";
                return false;
            }
            if (!IsValidConsumerToken(rejectedToken))
            {
                reason = "The challenged device token is invalid.";
                return false;
            }

            // The secret is minted and protected before the update. Only the protected form enters
            // the delegate, and the plain form is kept for the readback comparison.
            string replacementSecret = GenerateActivationBootstrapSecret();
            string protectedSecret = ProtectActivationBootstrapSecret(replacementSecret);
            DateTime createdAt = DateTime.UtcNow;
            string? transitionError = null;
            string persistenceResult;
            // All rules live in TryApplyPrivilegedActivationRecoveryChallenge. A refusal there is
            // rethrown so the update is not committed, and its text is returned in
            // persistenceResult.
            bool persisted = QuarivioSettings.TryUpdateAndCommit(candidate =>
            {
                if (!TryApplyPrivilegedActivationRecoveryChallenge(
                        candidate,
                        rejectedToken,
                        serverReason,
                        context.LicenseKey,
                        context.DeviceId,
                        context.ConnectionId,
                        context.Hwid,
                        context.Username,
                        protectedSecret,
                        createdAt,
                        out transitionError))
                {
                    throw new InvalidOperationException(transitionError);
                }
            }, out persistenceResult);
            if (!persisted)
            {
                reason = "Privileged activation recovery could not be durably prepared: " + persistenceResult;
                return false;
            }

            // The readback must show all token fields cleared and a bootstrap that decodes to
            // exactly the secret minted here. A concurrent writer's bootstrap therefore fails the
            // check.
            QuarivioSettings committed = QuarivioSettings.SnapshotCurrent(out _);
            string confirmedSecret = null!;
            string readbackError = null!;
            bool confirmed = TryReadExistingActivationBootstrap(
                committed,
                context,
                out confirmedSecret,
                out readbackError);
            if (!String.IsNullOrEmpty(committed.LicenseToken) ||
                committed.LicenseTokenIssuedAt != DateTime.MinValue ||
                committed.LicenseLastValidatedAt != DateTime.MinValue ||
                !confirmed ||
                !ConstantTimeStringEquals(confirmedSecret, replacementSecret))
            {
                reason = String.IsNullOrWhiteSpace(readbackError)
                    ? "Privileged activation recovery persistence could not be confirmed."
                    : "Privileged activation recovery persistence could not be confirmed: " + readbackError;
                return false;
            }

            bootstrapSecret = replacementSecret;
            return true;
        }

        // Pure policy seam for privileged activation recovery. The caller
        // supplies both the shape-valid rejected device token that was just
        // tried and the fresh protected bootstrap. Only the bootstrap fields and
        // the stored token state are replaced; the license key is not mutated.
        internal static bool TryApplyPrivilegedActivationRecoveryChallenge(
            QuarivioSettings? settings,
            string? rejectedToken,
            string? serverReason,
            string? licenseKey,
            string? deviceId,
            string? connectionId,
            string? hwid,
            string? username,
            string? protectedBootstrapSecret,
            DateTime createdAt,
            out string? reason)
        {
            // The settings object is changed only after every check below passes, so a refusal
            // leaves it as it was.
            reason = null;
            if (!String.Equals(
                    serverReason,
                    PrivilegedActivationRecoveryFreshBootstrapReason,
                    StringComparison.Ordinal))
            {
                reason = "The licensing server did not authorize privileged activation recovery.";
                return false;
            }
            if (settings == null)
            {
                reason = "Protected settings are unavailable.";
                return false;
            }
            if (!IsValidConsumerToken(rejectedToken))
            {
                reason = "The challenged device token is invalid.";
                return false;
            }

            // Callers must supply already-canonical fields; any alias,
            // whitespace-only value, control character, or oversized field is
            // malformed rather than silently rewritten during mutation.
            string normalisedKey = (licenseKey ?? String.Empty).Trim().ToUpperInvariant();
            string normalisedDevice = (deviceId ?? String.Empty).Trim();
            string normalisedUsername;
            string usernameError;
            if (!IsValidActivationContextField(normalisedKey, 128) ||
                !String.Equals(normalisedKey, licenseKey, StringComparison.Ordinal) ||
                !IsValidAsciiIdentityField(normalisedDevice, 128) ||
                !String.Equals(normalisedDevice, deviceId, StringComparison.Ordinal) ||
                !IsValidAsciiIdentityField(connectionId, 256) ||
                !String.Equals(
                    FleetIdentity.DeriveConnectionId(normalisedDevice),
                    connectionId,
                    StringComparison.Ordinal) ||
                !IsValidAsciiIdentityField(hwid, MaximumFleetUserNoteUtf8Bytes) ||
                !Quarivio.Identity.UsernameIdentity.TryNormalize(
                    username,
                    out normalisedUsername,
                    out usernameError) ||
                !String.Equals(normalisedUsername, username, StringComparison.Ordinal))
            {
                reason = "The privileged activation recovery tuple is invalid.";
                return false;
            }

            // This exact rejected token is the proof that the backend challenged
            // the same current key and device context.
            string settingsKey = (settings.LicenseKey ?? String.Empty).Trim().ToUpperInvariant();
            if (!String.Equals(settingsKey, normalisedKey, StringComparison.Ordinal))
            {
                reason = "The protected license key changed during privileged activation recovery.";
                return false;
            }
            // The stored token must decode to a shape-valid token equal to the rejected one. A
            // token replaced since the request refuses the challenge.
            string configuredToken = UnprotectConsumerToken(settings.LicenseToken);
            if (!IsValidConsumerToken(configuredToken) ||
                !ConstantTimeStringEquals(configuredToken, rejectedToken))
            {
                reason = "The protected device token changed during privileged activation recovery.";
                return false;
            }

            // A server-fresh bootstrap must not overwrite or race with another
            // pending bootstrap.
            if (HasAnyActivationBootstrapState(settings))
            {
                reason = "Conflicting activation bootstrap state requires explicit recovery.";
                return false;
            }

            // The protected secret is unwrapped here only to validate its shape. The protected
            // form is what gets stored.
            string replacementSecret = UnprotectActivationBootstrapSecret(protectedBootstrapSecret);
            if (!IsValidActivationBootstrapSecret(replacementSecret) ||
                !IsActivationBootstrapFresh(createdAt))
            {
                reason = "The fresh activation bootstrap proof is invalid.";
                return false;
            }

            // The bootstrap is marked as not an Owner enrollment. The token, its issue and
            // validation times, its authority binding and the bound username are cleared, while
            // LicenseKey keeps its stored value.
            settings.LicenseBootstrapSecret = protectedBootstrapSecret;
            settings.LicenseBootstrapKey = normalisedKey;
            settings.LicenseBootstrapDeviceId = normalisedDevice;
            settings.LicenseBootstrapConnectionId = connectionId!;
            settings.LicenseBootstrapHwid = hwid!;
            settings.LicenseBootstrapUsername = normalisedUsername;
            settings.LicenseBootstrapCreatedAt = createdAt;
            settings.LicenseBootstrapIsOwnerEnrollment = false;
            settings.LicenseToken = String.Empty;
            settings.LicenseTokenIssuedAt = DateTime.MinValue;
            settings.LicenseLastValidatedAt = DateTime.MinValue;
            ClearVerifiedTokenAuthorityBinding(settings);

            settings.LastServerBoundUsername = String.Empty;
            return true;
        }

        // A grant may only extend a proof owned by this device-bound identity.
        // Missing or corrupt protected state is reported and never replaced.
        private static bool TryGetOrCreateActivationBootstrap(
            ActivationContext context,
            string? suppliedOwnerEnrollmentCode,
            out string bootstrapSecret,
            out string reason)
        {
            // Out values start as null, so an early false return hands back no secret.
            bootstrapSecret = null!;
            reason = null!;

            QuarivioSettings current = QuarivioSettings.SnapshotCurrent(out _);
            // Existing bootstrap state of any kind is either resumed exactly or reported; this
            // branch never overwrites it.
            if (HasAnyActivationBootstrapState(current))
            {
                if (!TryReadExistingActivationBootstrap(current, context, out bootstrapSecret, out reason))
                {
                    return false;
                }
                // For example, an Owner code supplied while a random member bootstrap is pending
                // does not match, so the pending proof is kept and the conflict reason is
                // returned.
                if (!String.IsNullOrEmpty(suppliedOwnerEnrollmentCode) &&
                    !ConstantTimeStringEquals(bootstrapSecret, suppliedOwnerEnrollmentCode))
                {
                    bootstrapSecret = null;
                    reason = OwnerEnrollmentPendingConflictReason;
                    return false;
                }
                return true;
            }

            // The owner enrollment path supplies its own 32-byte proof instead
            // of minting a fresh random secret. Malformed codes are rejected
            // before anything is persisted.
            string? newSecret;
            bool newBootstrapIsOwnerEnrollment;
            // An empty code mints a random secret; a supplied code must be canonical and becomes
            // the secret itself.
            if (!TrySelectInitialActivationBootstrapSecret(
                    suppliedOwnerEnrollmentCode,
                    out newSecret,
                    out newBootstrapIsOwnerEnrollment,
                    out reason))
            {
                return false;
            }
            string protectedSecret = ProtectActivationBootstrapSecret(newSecret);
            DateTime createdAt = DateTime.UtcNow;

            string persistenceResult;
            bool persisted = QuarivioSettings.TryUpdateAndCommit(s =>
            {
                // Re-check inside the protected update. A concurrent token grant
                // or bootstrap change must fail this attempt rather than being
                // clobbered by an activation proof minted from a stale snapshot.
                if (HasAnyActivationBootstrapState(s))
                {
                    throw new InvalidOperationException(
                        "Activation bootstrap state changed concurrently.");
                }
                // A stored valid device token refuses the mint. The readback below then finds no
                // matching bootstrap and reports the failure.
                if (IsValidConsumerToken(UnprotectConsumerToken(s.LicenseToken)))
                {
                    throw new InvalidOperationException(
                        "A device token appeared before activation bootstrap commit.");
                }

                s.LicenseBootstrapSecret = protectedSecret;
                s.LicenseBootstrapKey = context.LicenseKey;
                s.LicenseBootstrapDeviceId = context.DeviceId;
                s.LicenseBootstrapConnectionId = context.ConnectionId;
                s.LicenseBootstrapHwid = context.Hwid;
                s.LicenseBootstrapUsername = context.Username;
                s.LicenseBootstrapCreatedAt = createdAt;
                s.LicenseBootstrapIsOwnerEnrollment = newBootstrapIsOwnerEnrollment;
                // A leftover token cannot authorise the newly selected exact
                // identity.
                s.LicenseToken = String.Empty;
                s.LicenseTokenIssuedAt = DateTime.MinValue;
                s.LicenseLastValidatedAt = DateTime.MinValue;
                ClearVerifiedTokenAuthorityBinding(s);
                s.LastServerBoundUsername = String.Empty;
            }, out persistenceResult);

            // Never return an in-memory proof that readback could not confirm.
            QuarivioSettings committed = QuarivioSettings.SnapshotCurrent(out _);
            // Success requires a committed write and a readback that decodes to the secret minted
            // here.
            if (persisted &&
                TryReadExistingActivationBootstrap(committed, context, out var committedSecret, out reason) &&
                ConstantTimeStringEquals(committedSecret, newSecret))
            {
                bootstrapSecret = newSecret;
                return true;
            }

            // A concurrent identical attempt deliberately wins; otherwise fail closed.
            if (TryReadExistingActivationBootstrap(committed, context, out bootstrapSecret!, out var winnerError))
            {
                if (!String.IsNullOrEmpty(suppliedOwnerEnrollmentCode) &&
                    !ConstantTimeStringEquals(bootstrapSecret!, suppliedOwnerEnrollmentCode))
                {
                    bootstrapSecret = null!;
                    reason = OwnerEnrollmentPendingConflictReason;
                    return false;
                }
                return true;
            }
            // The readback's own error is preferred, and the commit's persistence message is the
            // fallback.
            reason = !String.IsNullOrWhiteSpace(winnerError)
                ? winnerError
                : "Activation proof could not be durably committed: " + persistenceResult;
            return false;
        }

        internal static bool TrySelectInitialActivationBootstrapSecret(
            string? suppliedOwnerEnrollmentCode,
            out string? bootstrapSecret,
            out bool usedOwnerEnrollmentCode,
            out string? reason)
        {
            bootstrapSecret = null;
            usedOwnerEnrollmentCode = false;
            reason = null;

            // Empty means an ordinary member signup, not a pending owner claim.
            if (String.IsNullOrEmpty(suppliedOwnerEnrollmentCode))
            {
                bootstrapSecret = GenerateActivationBootstrapSecret();
                return true;
            }

            // A malformed code is refused here, before ProtectActivationBootstrapSecret or any
            // settings write sees it.
            if (!IsCanonicalOwnerEnrollmentCode(suppliedOwnerEnrollmentCode))
            {
                reason = OwnerEnrollmentCodeMalformedReason;
                return false;
            }

            // Claim is a bearer secret; do not emit its value or persist it in
            // any diagnostic identity field.
            bootstrapSecret = suppliedOwnerEnrollmentCode;
            usedOwnerEnrollmentCode = true;
            return true;
        }

        private static bool TryClearRejectedOwnerEnrollmentBootstrap(
            ActivationContext context,
            string expectedSecret,
            out string reason)
        {
            // The update refuses unless the stored bootstrap matches this context and secret and
            // is still fresh, and the raw token field is empty.
            reason = null!;
            string persistenceResult;
            if (!QuarivioSettings.TryUpdateAndCommit(s =>
                {
                    RequireMatchingActivationBootstrap(s, context, expectedSecret);
                    if (!String.IsNullOrEmpty(s.LicenseToken))
                    {
                        throw new InvalidOperationException(
                            "A device token appeared while clearing a rejected Owner enrollment proof.");
                    }
                    ClearActivationBootstrapSettings(s);
                }, out persistenceResult))
            {
                reason = "Rejected Owner enrollment state could not be cleared safely: "
                    + persistenceResult;
                return false;
            }

            // Clearing counts only when the readback shows no bootstrap field set and no token.
            QuarivioSettings committed = QuarivioSettings.SnapshotCurrent(out _);
            if (HasAnyActivationBootstrapState(committed) ||
                !String.IsNullOrEmpty(committed.LicenseToken))
            {
                reason = "Rejected Owner enrollment state could not be confirmed as cleared.";
                return false;
            }
            return true;
        }

        // Returns only the unwrapped secret from an exactly matching fresh
        // pair. No branch mutates state, so stale or corrupt material
        // cannot accidentally invalidate a pending owner-enrollment proof.
        private static bool TryReadExistingActivationBootstrap(
            QuarivioSettings settings,
            ActivationContext context,
            out string bootstrapSecret,
            out string reason)
        {
            // The checks run in order: identity tuple, then freshness, then unwrapping. The secret
            // is returned only when all three pass.
            bootstrapSecret = null!;
            reason = null!;
            if (!ActivationBootstrapContextMatches(settings, context))
            {
                reason = "Stored activation context does not match this request; recovery is required.";
                return false;
            }
            if (!IsActivationBootstrapFresh(settings.LicenseBootstrapCreatedAt))
            {
                reason = "Stored activation proof expired; recovery is required.";
                return false;
            }

            string unwrapped = UnprotectActivationBootstrapSecret(settings.LicenseBootstrapSecret);
            if (!IsValidActivationBootstrapSecret(unwrapped))
            {
                reason = "Stored activation proof cannot be unprotected; recovery is required.";
                return false;
            }

            bootstrapSecret = unwrapped;
            return true;
        }

        private static bool ActivationBootstrapContextMatches(
            QuarivioSettings settings,
            ActivationContext context)
        {
            // The five identity fields are compared ordinally. Secret, creation time and the Owner
            // flag are not part of this comparison.
            return settings != null &&
                   context != null &&
                   String.Equals(settings.LicenseBootstrapKey, context.LicenseKey, StringComparison.Ordinal) &&
                   String.Equals(settings.LicenseBootstrapDeviceId, context.DeviceId, StringComparison.Ordinal) &&
                   String.Equals(settings.LicenseBootstrapConnectionId, context.ConnectionId, StringComparison.Ordinal) &&
                   String.Equals(settings.LicenseBootstrapHwid, context.Hwid, StringComparison.Ordinal) &&
                   String.Equals(settings.LicenseBootstrapUsername, context.Username, StringComparison.Ordinal);
        }

        private static bool HasAnyActivationBootstrapState(QuarivioSettings? settings)
        {
            // Any single non-empty field counts. A partly cleared bootstrap therefore still blocks
            // minting and still counts against a completed seat.
            return settings != null &&
                   (!String.IsNullOrEmpty(settings.LicenseBootstrapSecret) ||
                    !String.IsNullOrEmpty(settings.LicenseBootstrapKey) ||
                    !String.IsNullOrEmpty(settings.LicenseBootstrapDeviceId) ||
                    !String.IsNullOrEmpty(settings.LicenseBootstrapConnectionId) ||
                    !String.IsNullOrEmpty(settings.LicenseBootstrapHwid) ||
                    !String.IsNullOrEmpty(settings.LicenseBootstrapUsername) ||
                    settings.LicenseBootstrapCreatedAt != DateTime.MinValue ||
                    settings.LicenseBootstrapIsOwnerEnrollment);
        }

        // Inclusive bounds cover clock steps while clearly rejecting unknown
        // or implausibly old persisted recovery material.
        private static bool IsActivationBootstrapFresh(DateTime createdAt)
        {
            // MinValue means the bootstrap has no creation time, so it is never fresh.
            if (createdAt == DateTime.MinValue)
            {
                return false;
            }
            DateTime createdUtc = createdAt.Kind == DateTimeKind.Utc
                ? createdAt
                : createdAt.ToUniversalTime();
            // A creation time in the future gives a negative age and fails. Both ends of the
            // window are inclusive, so an age of exactly ActivationBootstrapLifetime still passes.
            TimeSpan age = DateTime.UtcNow - createdUtc;
            return age >= TimeSpan.Zero && age <= ActivationBootstrapLifetime;
        }

        private static void RequireMatchingActivationBootstrap(
            QuarivioSettings settings,
            ActivationContext context,
            string expectedSecret)
        {
            // It throws instead of returning false, so it can be used directly inside a settings
            // update delegate to refuse the write.
            if (!ActivationBootstrapContextMatches(settings, context) ||
                !IsActivationBootstrapFresh(settings.LicenseBootstrapCreatedAt) ||
                !ConstantTimeStringEquals(
                    UnprotectActivationBootstrapSecret(settings.LicenseBootstrapSecret),
                    expectedSecret))
            {
                throw new InvalidOperationException("Activation bootstrap state changed; recovery is required.");
            }
        }

        /// <summary>
        /// Resets exactly the fields HasAnyActivationBootstrapState inspects, so afterwards that
        /// check reports no bootstrap.
        /// </summary>
        private static void ClearActivationBootstrapSettings(QuarivioSettings settings)
        {
            settings.LicenseBootstrapSecret = String.Empty;
            settings.LicenseBootstrapKey = String.Empty;
            settings.LicenseBootstrapDeviceId = String.Empty;
            settings.LicenseBootstrapConnectionId = String.Empty;
            settings.LicenseBootstrapHwid = String.Empty;
            settings.LicenseBootstrapUsername = String.Empty;
            settings.LicenseBootstrapCreatedAt = DateTime.MinValue;
            settings.LicenseBootstrapIsOwnerEnrollment = false;
        }

        private static bool TryCaptureActiveAuthorityBinding(
            string expectedAuthorityUrl,
            out string deploymentEnvironment,
            out string generation)
        {
            // The out values take whatever the active binding reports even when the URL differs.
            // Callers must act only on a true result.
            deploymentEnvironment = null!;
            generation = null!;
            string activeUrl;
            bool bindingCaptured = LicenseConfig.TryGetActiveLicenseAuthorityBinding(
                out activeUrl,
                out deploymentEnvironment,
                out generation);
            // The active authority URL must equal the expected one exactly, including letter case.
            return bindingCaptured &&
                String.Equals(activeUrl, expectedAuthorityUrl, StringComparison.Ordinal);
        }

        private static bool AuthorityBindingMatches(
            string expectedAuthorityUrl,
            string expectedDeploymentEnvironment,
            string expectedGeneration)
        {
            // The URL, environment and generation must all still be the ones captured earlier.
            string currentEnvironment, currentGeneration;
            return TryCaptureActiveAuthorityBinding(
                       expectedAuthorityUrl,
                       out currentEnvironment,
                       out currentGeneration) &&
                   String.Equals(currentEnvironment, expectedDeploymentEnvironment, StringComparison.Ordinal) &&
                   String.Equals(currentGeneration, expectedGeneration, StringComparison.Ordinal);
        }

        private static void ApplyVerifiedTokenAuthorityBinding(
            QuarivioSettings settings,
            string deploymentEnvironment,
            string generation)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            // The binding is recorded only for the Production environment. Any other environment
            // clears it.
            if (String.Equals(
                    deploymentEnvironment,
                    "Production",
                    StringComparison.Ordinal))
            {
                Guid parsedGeneration;
                // The generation must be a non-empty GUID in the lower-case "D" form. An
                // upper-case GUID parses but fails the round-trip comparison and throws, which
                // aborts the surrounding update.
                if (!Guid.TryParseExact(generation, "D", out parsedGeneration) ||
                    parsedGeneration == Guid.Empty ||
                    !String.Equals(parsedGeneration.ToString("D"), generation, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The protected licensing authority generation is invalid.");
                }
                // The canonical authority is self-attested, so one exact
                // constant provenance satisfies the protected-state contract.
                settings.LicenseTokenAuthorityProvenance = CanonicalProductionTokenProvenance;
                settings.LicenseTokenAuthorityGeneration = generation;
            }
            else
            {
                ClearVerifiedTokenAuthorityBinding(settings);
            }
        }

        private static bool HasExpectedVerifiedTokenAuthorityBinding(
            QuarivioSettings settings,
            string deploymentEnvironment,
            string generation)
        {
            if (settings == null)
            {
                return false;
            }
            // Production expects the canonical provenance, the captured generation and a shape
            // check. Other environments expect both fields empty.
            if (String.Equals(
                deploymentEnvironment,
                "Production",
                StringComparison.Ordinal))
            {
                return String.Equals(
                        settings.LicenseTokenAuthorityProvenance,
                        CanonicalProductionTokenProvenance,
                        StringComparison.Ordinal) &&
                       String.Equals(
                        settings.LicenseTokenAuthorityGeneration,
                        generation,
                        StringComparison.Ordinal) &&
                       QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(settings);
            }
            return String.IsNullOrEmpty(settings.LicenseTokenAuthorityProvenance) &&
                   String.IsNullOrEmpty(settings.LicenseTokenAuthorityGeneration);
        }

        internal static bool HasExactOfflineGraceAuthorityBinding(
            QuarivioSettings settings,
            string activeAuthorityGeneration)
        {
            // Unlike the verified check, the deployment environment is not consulted; only
            // provenance, generation and the shape check matter.
            return settings != null &&
                   String.Equals(
                       settings.LicenseTokenAuthorityProvenance,
                       OfficialMigrationTokenProvenance,
                       StringComparison.Ordinal) &&
                   String.Equals(
                       settings.LicenseTokenAuthorityGeneration,
                       activeAuthorityGeneration,
                       StringComparison.Ordinal) &&
                   QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(settings);
        }

        private static void ClearVerifiedTokenAuthorityBinding(QuarivioSettings settings)
        {
            // A null settings object is ignored. Otherwise both binding fields become empty, which
            // is what the non-Production checks expect.
            if (settings == null)
            {
                return;
            }
            settings.LicenseTokenAuthorityProvenance = String.Empty;
            settings.LicenseTokenAuthorityGeneration = String.Empty;
        }

        // Clears the token, its authority binding and any pending bootstrap
        // when the licensing authority changes.
        internal static bool TryInvalidateAuthorityBoundActivationForAuthoritySwitch()
        {
            // The update has no precondition, and LicenseKey is kept. Token state, binding, bound
            // username and bootstrap are all reset in one commit.
            string persistenceResult;
            if (!QuarivioSettings.TryUpdateAndCommit(settings =>
            {
                settings.LicenseToken = String.Empty;
                ClearVerifiedTokenAuthorityBinding(settings);
                settings.LicenseTokenIssuedAt = DateTime.MinValue;
                settings.LicenseLastValidatedAt = DateTime.MinValue;
                settings.LastServerBoundUsername = String.Empty;
                // A bootstrap secret minted under another authority cannot be reused.
                ClearActivationBootstrapSettings(settings);
            }, out persistenceResult))
            {
                return false;
            }

            // Success is reported only when every cleared field reads back as empty or MinValue.
            QuarivioSettings committed = QuarivioSettings.SnapshotCurrent(out _);
            return committed != null &&
                   String.IsNullOrEmpty(committed.LicenseToken) &&
                   String.IsNullOrEmpty(committed.LicenseTokenAuthorityProvenance) &&
                   String.IsNullOrEmpty(committed.LicenseTokenAuthorityGeneration) &&
                   committed.LicenseTokenIssuedAt == DateTime.MinValue &&
                   committed.LicenseLastValidatedAt == DateTime.MinValue &&
                   String.IsNullOrEmpty(committed.LastServerBoundUsername) &&
                   !HasAnyActivationBootstrapState(committed);
        }

        private static LicenseResult ActivationRecoveryRequired(string reason)
        {
            // Produces a Rejected status, which signals that recovery is needed rather than a
            // retry. A blank reason gets the generic text.
            return new LicenseResult
            {
                Status = LicenseStatus.Rejected,
                Reason = String.IsNullOrWhiteSpace(reason)
                    ? "Activation recovery is required."
                    : reason
            };
        }

        private static LicenseResult PendingActivationUnavailable(string? reason)
        {
            // Produces ServerUnreachable, which leaves persisted bootstrap or pending state in
            // place for a later retry.
            return new LicenseResult
            {
                Status = LicenseStatus.ServerUnreachable,
                Reason = String.IsNullOrWhiteSpace(reason)
                    ? "Pending activation could not be completed."
                    : reason
            };
        }

        private static LicenseResult RejectedResult(string reason)
        {
            // A logging failure is swallowed so the rejection is still returned.
            try
            {
                Logging.EventLogger.Instance.Warning("License", $"rejected: {reason ?? "(no reason)"}");
            }
            catch { }
            return new LicenseResult { Status = LicenseStatus.Rejected, Reason = reason ?? "License rejected" };
        }

        // Asks the official authority whether the staged migration token is
        // ready. Any local inconsistency rejects without network traffic; any
        // failure while asking reports the authority as unavailable.
        internal async Task<OfficialAuthorityLicensePreflightResult> PreflightOfficialAuthorityMigrationReadinessAsync(
            string licenseKey,
            string deviceId,
            string hardwareId,
            CancellationToken ct = default)
        {
            // Declared outside the try block so the finally clause can drop the reference on every
            // path.
            string? migrationToken = null;
            try
            {
                QuarivioSettings settings;
                RetiredLocalAuthorityMigrationState migrationState;
                ProtectedSettingsReadStatus readStatus = QuarivioSettings.ReadProtectedStateStrict(out settings);
                ActivationContext? context;
                string? contextReason;
                string invariantReason;
                string invariantDetail;
                string invariantSource;
                // The conditions run in order, so the context is built only after key, settings,
                // migration state, identity fields and token presence all pass. A true result from
                // TryCreateActivationContext guarantees the context is set before its HWID is
                // compared.
                if (!LicenseConfig.IsProvisionedLicenseKeyShapeValid(licenseKey) ||
                    readStatus != ProtectedSettingsReadStatus.Valid ||
                    !LicenseConfig.TryReadRetiredLocalAuthorityMigrationState(out migrationState) ||
                    migrationState.Kind == RetiredLocalAuthorityMigrationStateKind.Complete ||
                    !String.Equals(migrationState.LicenseKey, licenseKey, StringComparison.Ordinal) ||
                    !IsValidAsciiIdentityField(deviceId, 128) ||
                    !IsValidAsciiIdentityField(hardwareId, MaximumFleetUserNoteUtf8Bytes) ||
                    settings == null ||
                    !HasLocalActivatedSeat(settings) ||
                    !HasValidProtectedConsumerToken(settings.OfficialMigrationToken) ||
                    !TryCreateActivationContext(
                        settings.OfficialMigrationKey,
                        settings.OfficialMigrationUsername,
                        deviceId,
                        settings.OfficialMigrationConnectionId,
                        out context,
                        out contextReason) ||
                    !String.Equals(context!.Hwid, hardwareId, StringComparison.Ordinal) ||
                    !OfficialMigrationContextMatches(
                        settings,
                        context,
                        migrationState.SourceGeneration,
                        ExpectedStagedSourceFingerprint(migrationState),
                        settings.OfficialMigrationLegacyTokenVerifier) ||
                    !HasFinalizedOfficialMigrationToken(settings) ||
                    settings.OfficialMigrationExpectedRole < 0 ||
                    settings.OfficialMigrationExpectedRole > 3 ||
                    !TryValidateLegacyMigrationSourceInvariant(
                        settings,
                        context,
                        settings.OfficialMigrationLegacyTokenVerifier,
                        out invariantReason,
                        out invariantDetail,
                        out invariantSource))
                {
                    return OfficialAuthorityLicensePreflightResult.Rejected;
                }

                // The token is decoded only after every local check passes. A value that decodes
                // to an invalid shape also rejects without traffic.
                migrationToken = UnprotectConsumerToken(settings.OfficialMigrationToken);
                if (!IsValidConsumerToken(migrationToken))
                {
                    return OfficialAuthorityLicensePreflightResult.Rejected;
                }

                // The readiness request carries the migration token and expected role, but no
                // bootstrap and no connection id.
                var req = new RequestPayload
                {
                    Version = ConsumerProtocolVersion,
                    Operation = "/v1/license/migration/readiness",
                    DeviceId = deviceId,
                    Nonce = NewConsumerNonce(),
                    UnixSeconds = UnixNow(),
                    Key = licenseKey,
                    Hwid = hardwareId,
                    Username = settings.OfficialMigrationUsername,
                    ExpectedRole = settings.OfficialMigrationExpectedRole,
                    Token = migrationToken
                };
                // This goes to a fixed authority address rather than the discovered one used by
                // activation.
                var response = await PostConsumerJsonAsync(
                    "https://licensing.example",
                    "/v1/license/migration/readiness",
                    req,
                    ct).ConfigureAwait(false);
                return InterpretMigrationReadinessResponse(response);
            }
            catch
            {
                return OfficialAuthorityLicensePreflightResult.Unavailable;
            }
            finally
            {
                migrationToken = null;
            }
        }
    }
}
