// =============================================================================
// QUARIVIO AUTO-UPDATE SERVICE — TARGETED DELIVERY ONLY
// =============================================================================
//
// New builds are delivered through a signed, targeted channel:
//
//   1. Poll POST /v1/updates/pending on the pinned first-party update authority.
//   2. Verify the server response and the embedded signed release manifest.
//   3. Verify the signed manifest has not expired and the authorization has
//      not expired, then download only the first-party immutable artifact and
//      match the signed SHA-256 and exact byte size.
//   4. Hand the verified, staged artifact to the update host, which performs
//      the executable swap.
//
// SECURITY INVARIANTS:
//
//   1. Targeted deliveries exist only as signed release-manifest envelopes
//      bound to this license and this device.
//   2. Version, artifact URL, SHA-256, and exact byte size all come from
//      that signed manifest, and the downloaded file is byte-checked
//      before it is copied into the protected staging store and verified
//      again.
//   3. Package-owned layouts never receive an executable-only update; they
//      are directed to the full signed installer instead.
// =============================================================================

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// Runs the whole targeted update lifecycle for the running executable. A check publishes a
    /// verified manifest as an immutable pending snapshot. DownloadAsync turns that snapshot into a
    /// staged file and records a downloaded snapshot. ApplyAndRestart or ScheduleOnExit then launch
    /// the update host, but only while the downloaded snapshot still matches the current pending
    /// one. _updateStateGate guards the pending, downloaded and generation fields as a group, and
    /// _checkGate lets only one poll/verify/publish pass run at a time.
    /// </summary>
    public sealed class UpdateService : IDisposable
    {
        // Metadata-only targeted update record; artifacts use a separate stream.
        private const int MaximumUpdateAuthorityResponseBytes = 32 * 1024;

        // Official product page for user-visible recovery paths.
        public const string OfficialInstallerDownloadPageUrl = @"https://symelix.com/download";

        /// <summary>
        /// One client serves the pending and status posts and the artifact download. It is built
        /// once here and disposed only by Dispose, so requests after Dispose fail.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// When non-null, the rollback store and the staging store use this product root instead of
        /// their default. Only the internal constructor sets it, and that constructor also turns on
        /// current-user ACLs.
        /// </summary>
        private readonly string _updateProductRootOverride;
        private readonly bool _useCurrentUserUpdateAcl;
        private CancellationTokenSource _cts;
        private Task _loop;
        /// <summary>
        /// Used as an int flag through Interlocked. Start runs its body only when the flag moves
        /// from 0 to 1, and Stop puts it back to 0.
        /// </summary>
        private int  _started;

        /// <summary>
        /// Taken wherever pending, downloaded and the schedule generation must be read or changed
        /// together. Lone reads outside it use Volatile so they still see the latest published
        /// reference.
        /// </summary>
        private readonly object _updateStateGate = new object();
        /// <summary>
        /// Binary semaphore around a check. CheckTargetedOnceCoreAsync does not take it itself, so
        /// each caller must hold it for the whole call.
        /// </summary>
        private readonly SemaphoreSlim _checkGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Replaced as a whole and never mutated, so one volatile read gives a consistent set of
        /// fields. Each public Pending getter below does its own read, so two getters called in a
        /// row can see different offers if a check lands between them.
        /// </summary>
        private PendingUpdateSnapshot _pending;
        /// <summary>
        /// Set only at the end of DownloadAsync, after the staged file passed every check. It is
        /// cleared together with _pending, and also when a different descriptor replaces the
        /// pending one.
        /// </summary>
        private DownloadedUpdateSnapshot _downloaded;
        /// <summary>
        /// Generation counter that invalidates exit-scheduled launches. Clearing, replacing the
        /// descriptor, a successful ApplyAndRestart launch and each new schedule all increment it.
        /// An exit handler launches only if the value still equals the one it recorded.
        /// </summary>
        private long _scheduledUpdateGeneration;
        /// <summary>
        /// Non-null while a verified envelope demands the full installer. It holds the version to
        /// show: the manifest's minimum version when the build is below it, or the manifest version
        /// when the layout is package-owned.
        /// </summary>
        private string _requiredMinimumVersion;
        /// <summary>
        /// Holds an UpdateCheckResult cast to int so it can go through Volatile.Read and
        /// Volatile.Write, which take no enum overload.
        /// </summary>
        private int _lastCheckResult;

        /// <summary>
        /// Shared by both public constructors. The public one passes no root override and default
        /// ACLs. The internal one passes an override and current-user ACLs.
        /// </summary>
        private UpdateService(string updateProductRootOverride, bool useCurrentUserUpdateAcl)
        {
            _updateProductRootOverride = updateProductRootOverride;
            _useCurrentUserUpdateAcl = useCurrentUserUpdateAcl;
            _http = new HttpClient(CreateSecureHttpHandler())
            {
                Timeout = TimeSpan.FromMinutes(2),
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("Quarivio-Updater/1.0");
        }

        /// <summary>
        /// Raised only after PublishPending has run and the result is UpdateAvailable, so a handler
        /// can query the Pending properties. Exceptions from handlers are swallowed, so they cannot
        /// turn a successful check into a failure.
        /// </summary>
        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;

        public string PendingVersion =>
            Volatile.Read(ref _pending)?.Version;
        public string PendingSha256 =>
            Volatile.Read(ref _pending)?.Sha256;
        /// <summary>
        /// Reports 0 when nothing is pending, which is also an invalid size, so callers can't
        /// mistake it for a real artifact.
        /// </summary>
        public long   PendingSizeBytes =>
            Volatile.Read(ref _pending)?.SizeBytes ?? 0L;
        public string PendingNotes =>
            Volatile.Read(ref _pending)?.Notes;
        public bool   PendingMandatory =>
            Volatile.Read(ref _pending)?.Mandatory == true;
        public bool   HasPendingUpdate =>
            Volatile.Read(ref _pending) != null;

        // Release channel of the signed targeted delivery, if any.
        public string PendingChannel =>
            Volatile.Read(ref _pending)?.Channel;

        // True when a verified envelope requires the full signed installer
        // instead of an in-app update for this build.
        public bool RequiresFullInstaller =>
            !string.IsNullOrEmpty(Volatile.Read(ref _requiredMinimumVersion));

        // The version the full installer must deliver, for display in the dialog.
        public string RequiredMinimumVersion =>
            Volatile.Read(ref _requiredMinimumVersion);

        // Result of the most recent update check.
        public UpdateCheckResult LastUpdateCheckResult =>
            (UpdateCheckResult)Volatile.Read(ref _lastCheckResult);

        // Authoritative "you are up to date" dismissal. This never reports a
        // negative result while an update or full-installer remediation is
        // pending, so on-demand and background checks cannot disagree.
        public bool CanReportCurrentVersion =>
            CanReportCurrent(
                LastUpdateCheckResult,
                HasPendingUpdate,
                RequiresFullInstaller);

        /// <summary>
        /// Checks the offered version first, so a malformed version throws rather than returning
        /// false. The answer itself comes only from inspecting the executable's layout; the version
        /// plays no further part.
        /// </summary>
        internal static bool RequiresFullInstallerForExecutableOnlyOffer(
            string executablePath,
            string offeredVersion)
        {
            if (!UpdatePipelineGuard.IsStrictVersion(offeredVersion))
                throw new InvalidDataException("offered update version is invalid");
            PackageLayoutInspection evidence = PackageLayoutEvidence.Inspect(executablePath);
            return evidence.BlocksExecutableOnlyUpdate;
        }

        /// <summary>
        /// Throwing form of the layout check. It runs at the start of DownloadAsync,
        /// ApplyAndRestart and ScheduleOnExit, and again inside the exit handler when it fires.
        /// </summary>
        internal static void DemandExecutableOnlyUpdateAllowed(string executablePath)
        {
            PackageLayoutInspection evidence = PackageLayoutEvidence.Inspect(executablePath);
            if (evidence.BlocksExecutableOnlyUpdate)
            {
                throw new InvalidOperationException(
                    "This Quarivio layout is package-owned. An executable-only update would invalidate its install ledger, manifest, SBOM, repair state, and uninstall trust. Install the next version with the full signed installer.");
            }
        }

        /// <summary>
        /// Parses the constant and accepts it only with the exact expected host, the default HTTPS
        /// port, the exact path, and no query, fragment or user info. Any drift in the constant
        /// throws here instead of handing the UI a different link.
        /// </summary>
        public static Uri GetOfficialInstallerDownloadPage()
        {
            var uri = UpdatePipelineGuard.RequireHttpsUri(
                OfficialInstallerDownloadPageUrl, "official installer download page");
            if (!uri.IsDefaultPort ||
                !string.Equals(uri.Host, "symelix.com", StringComparison.Ordinal) ||
                !string.Equals(uri.AbsolutePath, "/download", StringComparison.Ordinal) ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment) ||
                !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new InvalidDataException("official installer download page is invalid");
            }
            return uri;
        }

        /// <summary>
        /// Resolves the running path first, so an unresolvable executable throws
        /// FileNotFoundException before any layout inspection.
        /// </summary>
        private static void DemandExecutableOnlyUpdateAllowed()
        {
            DemandExecutableOnlyUpdateAllowed(ResolveExecutablePath());
        }

        public UpdateService()
            : this(null, false) { }

        internal UpdateService(string updateProductRootOverride)
            : this(updateProductRootOverride, true) { }

        /// <summary>
        /// Assigning Tls12 replaces the whole process-wide protocol set, not just this client's. A
        /// failure there is ignored and the handler is still returned. With redirects off, a 3xx is
        /// a non-success status: PostUpdateJsonAsync returns null and the download throws, instead
        /// of following the redirect to another host. MaxResponseHeadersLength is counted in
        /// kilobytes, so headers are capped at 16 KB.
        /// </summary>
        internal static HttpClientHandler CreateSecureHttpHandler()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }
            return new HttpClientHandler
            {
                AllowAutoRedirect            = false,
                UseCookies                   = false,
                CheckCertificateRevocationList = true,
                MaxResponseHeadersLength     = 16,
            };
        }

        public void Start()
        {
            // Exchange returns the old flag, so a second Start while running does nothing. The
            // token is created before Task.Run so the loop receives it.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            _cts  = new CancellationTokenSource();
            _loop = Task.Run(() => Loop(_cts.Token));
        }

        public void Stop()
        {
            // Signals cancellation but does not wait for the loop. Resetting the flag lets a later
            // Start create a fresh token and a fresh loop.
            try { _cts?.Cancel(); } catch { }
            Interlocked.Exchange(ref _started, 0);
        }

        public void Dispose()
        {
            Stop();
            // Stop runs first, so the loop's pending delay is cancelled before the client goes
            // away.
            try { _http?.Dispose(); } catch { }
        }

        // ---- Loop ----
        //
        // First check fires after 20 s. Subsequent checks fire on
        // CheckInterval.

        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

        /// <summary>
        /// Background schedule: wait 20 s, then check and wait CheckInterval repeatedly.
        /// Cancellation during either wait ends the loop. The 20 s wait returns before any check,
        /// and the interval wait breaks out. Errors from a check are only logged, so one failed
        /// check does not stop later ones.
        /// </summary>
        private async Task Loop(CancellationToken ct)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
            }
            catch { return; }

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await CheckBothAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    try { EventLogger.Instance.Warning("Update", "check error: " + ex.Message); } catch { }
                }

                try
                {
                    await Task.Delay(CheckInterval, ct).ConfigureAwait(false);
                }
                catch { break; }
            }
        }

        // ---- Versioning ----
        //
        // CurrentVersion is sent with every pending-update request. Resolved
        // from the assembly version so it stays in sync with the build.

        private static string ResolveCurrentVersion()
        {
            try
            {
                // Three-part form: major.minor.patch. The assembly version is
                // "major.minor.patch.build", but the UI and the targeted-delivery
                // version compare use the user-facing three-part form, so drop
                // the last digit here.
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null) return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch {}
            return "2.0.0";     // fallback if version can't be read
        }

        /// <summary>
        /// Computed once when the type initializes, then reused by every request and every version
        /// comparison in this class.
        /// </summary>
        public static readonly string CurrentVersion = ResolveCurrentVersion();

        // ---- Checks ----

        public Task CheckNowAsync()
        {
            // Goes through CheckBothAsync, which logs failures and swallows them. Callers learn
            // the outcome from LastUpdateCheckResult and HasPendingUpdate, not from the task. The
            // call cannot be cancelled.
            return CheckBothAsync(CancellationToken.None);
        }

        /// <summary>
        /// Unlike CheckNowAsync, exceptions propagate after the result is set to Unavailable.
        /// Returns true only when a new offer was published. If cancellation arrives during
        /// WaitAsync, it throws before the try, so the gate is not released because it was never
        /// taken.
        /// </summary>
        public async Task<bool> CheckTargetedOnceAsync(
            CancellationToken ct = default)
        {
            await _checkGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await CheckTargetedOnceCoreAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                Volatile.Write(ref _lastCheckResult, (int)UpdateCheckResult.Unavailable);
                throw;
            }
            finally
            {
                _checkGate.Release();
            }
        }

        private async Task<bool> CheckTargetedOnceCoreAsync(
            CancellationToken ct)
        {
            // Callers hold _checkGate, so the whole poll/verify/publish
            // transaction is serialized and a delayed older envelope cannot
            // replace a newer state.
            Volatile.Write(ref _lastCheckResult, (int)UpdateCheckResult.Checking);
            // A missing trust anchor throws before any state is touched. In this path the wrapper
            // records Unavailable but leaves the existing pending offer in place.
            if (!UpdateManifestVerifier.HasProductionTrustAnchor)
            {
                throw new InvalidDataException(
                    "offline update-signing trust anchor is not provisioned");
            }
            string key     = QuarivioSettings.Current?.LicenseKey ?? "";
            string device  = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
            // Without a license key or device id no request is sent. Both the offer and the
            // installer requirement are cleared, and the result becomes Unavailable rather than
            // Current.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(device))
            {
                ClearPendingUpdate();
                Volatile.Write(ref _requiredMinimumVersion, null);
                Volatile.Write(
                    ref _lastCheckResult,
                    (int)UpdateCheckResult.Unavailable);
                return false;
            }

            // Throws unless the configured license server equals the pinned authority, so the body
            // below, which carries the key and token, is built only for that host.
            Uri pendingEndpoint = RequireFirstPartyUpdateEndpoint("/v1/updates/pending");

            // The JSON is built by hand. Strings go through JsonStringPublic, and ts is an
            // unquoted number. The nonce is new for each request. The channel value "app" is the
            // same one IsTargeted requires of the resulting snapshot.
            var body = new StringBuilder();
            body.Append('{');
            body.Append("\"v\":1,");
            body.Append("\"op\":\"/v1/updates/pending\",");
            body.Append("\"key\":").Append(LicenseClient.JsonStringPublic(key)).Append(',');
            body.Append("\"device\":").Append(LicenseClient.JsonStringPublic(device)).Append(',');
            body.Append("\"token\":").Append(LicenseClient.JsonStringPublic(LicenseClient.RequireCurrentDeviceToken())).Append(',');
            body.Append("\"channel\":\"app\",");
            body.Append("\"current_version\":").Append(LicenseClient.JsonStringPublic(CurrentVersion)).Append(',');
            body.Append("\"nonce\":").Append(LicenseClient.JsonStringPublic(NewNonce())).Append(',');
            body.Append("\"ts\":").Append(UnixNow());
            body.Append('}');
            string json = body.ToString();

            // Returns null on a non-2xx status. Null goes straight into ParsePendingEnvelope, so
            // whether that rejects is up to the parser, and a throw lands in the catch below.
            string response = await PostUpdateJsonAsync(
                pendingEndpoint, json, ct).ConfigureAwait(false);

            PendingUpdateEnvelope envelope;
            SignedUpdateManifest manifest;
            PendingUpdateSnapshot targetedPending;
            try
            {
                // One timestamp feeds both envelope parsing and manifest verification, so both
                // expiry checks judge the same instant.
                long now = UnixNow();
                envelope = UpdateManifestVerifier.ParsePendingEnvelope(
                    response, now);
                // The only path that records Current, which CanReportCurrent requires. It is taken
                // before any manifest signature check, because there is no manifest to verify. It
                // also drops any staged download and any earlier installer requirement.
                if (!envelope.HasUpdate &&
                    !envelope.RequiresFullInstaller)
                {
                    ClearPendingUpdate();
                    Volatile.Write(ref _requiredMinimumVersion, null);
                    Volatile.Write(
                        ref _lastCheckResult,
                        (int)UpdateCheckResult.Current);
                    return false;
                }
                // Verification covers only the envelope's manifest and signature. Every field
                // copied into the snapshot below comes from this returned manifest, not from the
                // envelope, except the authorization expiry.
                manifest = UpdateManifestVerifier.VerifyProduction(
                    envelope.ManifestBase64Url,
                    envelope.SignatureBase64Url,
                    now);
                if (envelope.RequiresFullInstaller)
                {
                    // The requirement only applies when this build is below
                    // the signed minimum_version.
                    if (CompareVersions(CurrentVersion, manifest.MinimumVersion) >= 0)
                    {
                        throw new InvalidDataException(
                            "signed full-installer requirement does not apply to this build");
                    }
                    // The rollback store accepts the manifest before any state changes. If Accept
                    // throws, the catch below clears the pending offer and records Unavailable.
                    new UpdateRollbackStateStore(
                        _updateProductRootOverride,
                        _useCurrentUserUpdateAcl).Accept(manifest);
                    // Clearing before setting the requirement means no executable-only offer or
                    // staged file remains alongside the installer prompt.
                    ClearPendingUpdate();
                    // Record the signed minimum version so the UI can offer
                    // the full signed installer.
                    Volatile.Write(
                        ref _requiredMinimumVersion,
                        manifest.MinimumVersion);
                    Volatile.Write(
                        ref _lastCheckResult,
                        (int)UpdateCheckResult.FullInstallerRequired);
                    try
                    {
                        EventLogger.Instance.Warning("Update",
                            "this build requires the full signed installer before in-app updates can continue");
                    }
                    catch { }
                    return false;
                }
                // Example: manifest 2.3.4 against installed 2.3.4 compares to 0 and is rejected,
                // as is any lower version, so a verified manifest cannot downgrade.
                if (CompareVersions(manifest.Version, CurrentVersion) <= 0)
                {
                    throw new InvalidDataException(
                        "signed update is not newer than the installed version");
                }
                // Here the required version shown is the offered version itself, not the manifest
                // minimum. The full installer has to deliver this exact release.
                if (RequiresFullInstallerForExecutableOnlyOffer(
                        ResolveExecutablePath(),
                        manifest.Version))
                {
                    // A package-owned executable must always move as a signed
                    // full bundle. Preserve the accepted rollback sequence, but
                    // never queue or launch the executable-only updater host.
                    new UpdateRollbackStateStore(
                        _updateProductRootOverride,
                        _useCurrentUserUpdateAcl).Accept(manifest);
                    ClearPendingUpdate();
                    Volatile.Write(
                        ref _requiredMinimumVersion,
                        manifest.Version);
                    Volatile.Write(
                        ref _lastCheckResult,
                        (int)UpdateCheckResult.FullInstallerRequired);
                    try
                    {
                        EventLogger.Instance.Warning(
                            "Update",
                            "verified update requires the full signed installer because this executable is package-owned");
                    }
                    catch { }
                    return false;
                }
                // Refuse delivery to a build the release itself declares
                // too old to ingest directly: the local build must also
                // satisfy the signed minimum_version.
                if (CompareVersions(CurrentVersion, manifest.MinimumVersion) < 0)
                {
                    throw new InvalidDataException(
                        "installed version requires a full signed-installer recovery path");
                }
                // The rollback store accepts the manifest before anything is published. If Accept
                // throws, the catch clears the offer, so a manifest the store refuses is never
                // downloadable.
                new UpdateRollbackStateStore(
                    _updateProductRootOverride,
                    _useCurrentUserUpdateAcl).Accept(manifest);
                // A fully verified applicable manifest clears any older
                // full-installer gate.
                Volatile.Write(ref _requiredMinimumVersion, null);
            }
            catch (Exception ex)
            {
                // Any parse, signature, policy or store failure drops both the pending offer and a
                // staged download and bumps the generation. A file staged under an older offer
                // can't be applied after a rejected check.
                ClearPendingUpdate();
                Volatile.Write(
                    ref _lastCheckResult,
                    (int)UpdateCheckResult.Unavailable);
                try
                {
                    EventLogger.Instance.Warning(
                        "Update",
                        "rejected signed update manifest: " + ex.Message);
                }
                catch { }
                return false;
            }

            // This URI check sits outside the catch above. A failure here propagates to the
            // calling wrapper, which records Unavailable without clearing _pending.
            targetedPending = new PendingUpdateSnapshot(
                manifest.Version,
                manifest.Sha256,
                manifest.SizeBytes,
                manifest.Notes,
                manifest.Mandatory,
                manifest.Channel,
                manifest.ReleaseId,
                UpdatePipelineGuard.RequireHttpsUri(
                    manifest.ArtifactUrl, "targeted update artifact").AbsoluteUri,
                key,
                device,
                manifest.Sequence,
                manifest.KeyId,
                manifest.ManifestSha256,
                manifest.ExpiresUnix,
                envelope.AuthorizationExpiresUnix);
            // The offer is published before the result and the event, so subscribers and pollers
            // of UpdateAvailable already see the new snapshot.
            PublishPending(targetedPending);
            Volatile.Write(
                ref _lastCheckResult,
                (int)UpdateCheckResult.UpdateAvailable);
            // Kept at Info level so update activity shows up in the log.
            try
            {
                EventLogger.Instance.Info("Update",
                    $"signed update available: v{manifest.Version} (release {manifest.ReleaseId})");
            }
            catch {}

            try
            {
                // The event arguments are copied from the snapshot, not from the manifest, so they
                // match what the Pending getters return at this moment.
                UpdateAvailable?.Invoke(this,
                    new UpdateAvailableEventArgs
                    {
                        Version   = targetedPending.Version,
                        Sha256    = targetedPending.Sha256,
                        SizeBytes = targetedPending.SizeBytes,
                        Notes     = targetedPending.Notes,
                        Mandatory = targetedPending.Mandatory,
                    });
            }
            catch {}
            return true;
        }

        /// <summary>
        /// Best-effort telemetry. Every exception, including a tag that fails validation, is
        /// swallowed, so reporting never alters the update's own outcome. Non-targeted snapshots
        /// and snapshots without a key or device are skipped without any request.
        /// </summary>
        private async Task ReportTargetedStatusAsync(
            PendingUpdateSnapshot pending,
            string status, string detail)
        {
            try
            {
                if (pending == null || !pending.IsTargeted) return;
                if (string.IsNullOrEmpty(pending.LicenseKey) ||
                    string.IsNullOrEmpty(pending.DeviceId))
                {
                    return;
                }
                // Validation comes before the device token is fetched and the body is built, so an
                // invalid tag sends nothing.
                ValidateStatusTelemetry(status, detail);
                // Fixed ASCII reason tags only. This prevents a local exception string
                // or UI display blob from becoming fleet telemetry.
                var body = new StringBuilder();
                body.Append('{');
                body.Append("\"v\":1,");
                body.Append("\"op\":\"/v1/updates/status\",");
                body.Append("\"key\":").Append(LicenseClient.JsonStringPublic(pending.LicenseKey)).Append(',');
                body.Append("\"device\":").Append(LicenseClient.JsonStringPublic(pending.DeviceId)).Append(',');
                body.Append("\"token\":").Append(LicenseClient.JsonStringPublic(LicenseClient.RequireCurrentDeviceToken())).Append(',');
                // DeploymentId was filled from the signed manifest's ReleaseId, so the status
                // names the same release the check logged.
                body.Append("\"release_id\":").Append(LicenseClient.JsonStringPublic(pending.DeploymentId)).Append(',');
                body.Append("\"status\":").Append(LicenseClient.JsonStringPublic(status ?? "")).Append(',');
                body.Append("\"detail\":").Append(LicenseClient.JsonStringPublic(detail ?? "")).Append(',');
                body.Append("\"nonce\":").Append(LicenseClient.JsonStringPublic(NewNonce())).Append(',');
                body.Append("\"ts\":").Append(UnixNow());
                body.Append('}');
                string json = body.ToString();
                Uri statusEndpoint = RequireFirstPartyUpdateEndpoint("/v1/updates/status");
                // Sent without cancellation, so a download cancelled by its caller can still
                // report its failure. The response body is ignored.
                await PostUpdateJsonAsync(
                    statusEndpoint, json, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Example: Current with nothing pending and no installer requirement gives true. An
        /// UpdateAvailable or Unavailable result, a pending offer, or a requirement each gives
        /// false.
        /// </summary>
        internal static bool CanReportCurrent(
            UpdateCheckResult result,
            bool hasPendingUpdate,
            bool requiresFullInstaller)
        {
            return result == UpdateCheckResult.Current &&
                   !hasPendingUpdate &&
                   !requiresFullInstaller;
        }

        /// <summary>
        /// The status must be one of six fixed words. The detail must pass IsStableReasonTag, which
        /// also accepts an empty string.
        /// </summary>
        internal static void ValidateStatusTelemetry(string status, string detail)
        {
            if (status != "downloading" && status != "downloaded" &&
                status != "installing" && status != "applied" &&
                status != "failed" && status != "skipped")
            {
                throw new InvalidDataException("update status is invalid");
            }
            if (!IsStableReasonTag(detail))
                throw new InvalidDataException("update status reason tag is invalid");
        }

        /// <summary>
        /// Order matters because the checks go by type hierarchy. TaskCanceledException, which
        /// HttpClient also raises on timeout, is an OperationCanceledException and maps to
        /// "cancelled". FileNotFoundException is an IOException and maps to "io_error". Anything
        /// unlisted becomes "internal_error".
        /// </summary>
        internal static string FailureReasonTag(Exception failure)
        {
            if (failure is OperationCanceledException) return "cancelled";
            if (failure is System.Security.Cryptography.CryptographicException)
                return "signature_rejected";
            if (failure is HttpRequestException) return "network_error";
            if (failure is UnauthorizedAccessException) return "filesystem_denied";
            if (failure is InvalidDataException) return "integrity_rejected";
            if (failure is IOException) return "io_error";
            return "internal_error";
        }

        /// <summary>
        /// Allows up to 64 characters: lowercase letters and digits anywhere, and '.', '_', ':' or
        /// '-' after the first character. "transfer_started" passes, while "Transfer" and "_x"
        /// fail. An empty string passes because the loop never runs.
        /// </summary>
        private static bool IsStableReasonTag(string value)
        {
            if (value == null || value.Length > 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool valid = (c >= 'a' && c <= 'z') ||
                             (c >= '0' && c <= '9') ||
                             c == '.' || c == '_' || c == ':' || c == '-';
                if (!valid || (i == 0 && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9')))
                    return false;
            }
            return true;
        }

        // Auto-update check. Delegates to the targeted delivery channel.
        public async Task<bool> CheckOnceAsync(
            CancellationToken ct = default)
        {
            await _checkGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await CheckTargetedOnceCoreAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                Volatile.Write(ref _lastCheckResult, (int)UpdateCheckResult.Unavailable);
                throw;
            }
            finally
            {
                _checkGate.Release();
            }
        }

        /// <summary>
        /// Used by the loop and CheckNowAsync. It takes the gate before recording Checking, so a
        /// waiting caller does not overwrite the status of a check still in progress.
        /// </summary>
        private async Task CheckBothAsync(CancellationToken ct)
        {
            // Serialize startup and on-demand checks so a newer verified
            // metadata snapshot cannot be replaced after a slower response.
            await _checkGate.WaitAsync(ct).ConfigureAwait(false);
            Volatile.Write(
                ref _lastCheckResult,
                (int)UpdateCheckResult.Checking);
            try
            {
                try
                {
                    // Pre-flight checks for the trust anchor and the authority pin. Unlike a
                    // failure inside the core, a failure here also clears the pending offer and
                    // the staged download.
                    if (!UpdateManifestVerifier.HasProductionTrustAnchor)
                    {
                        throw new InvalidDataException(
                            "offline update-signing trust anchor is not provisioned");
                    }
                    RequireFirstPartyUpdateEndpoint("/v1/updates/pending");
                }
                catch (Exception pinEx)
                {
                    ClearPendingUpdate();
                    Volatile.Write(ref _lastCheckResult, (int)UpdateCheckResult.Unavailable);
                    try
                    {
                        EventLogger.Instance.Warning(
                            "Update",
                            "signed update checks disabled: " + pinEx.Message);
                        return;
                    }
                    catch { return; }
                }

                // Failures inside the core are logged and swallowed with Unavailable recorded. The
                // pending offer stays unless the core cleared it on its own path.
                try
                {
                    await CheckTargetedOnceCoreAsync(ct).ConfigureAwait(false);
                }
                catch (Exception t)
                {
                    Volatile.Write(ref _lastCheckResult, (int)UpdateCheckResult.Unavailable);
                    try
                    {
                        EventLogger.Instance.Warning(
                            "Update",
                            "targeted update check disabled: " + t.Message);
                        return;
                    }
                    catch { return; }
                }
            }
            finally
            {
                _checkGate.Release();
            }
        }

        // Downloads the artifact described by the verified targeted envelope
        // into a new protected staging directory, verifies SHA-256, and returns
        // the full path of the staged local artifact, to be passed to
        // ApplyAndRestart or ScheduleOnExit.
        public async Task<string> DownloadAsync(
            IProgress<long> progress = null,
            CancellationToken ct = default)
        {
            // Order: the layout check, then capture of an unexpired targeted offer, then metadata
            // and URI checks. The URI is checked again in BuildArtifactRequest against the
            // artifact host.
            DemandExecutableOnlyUpdateAllowed();
            PendingUpdateSnapshot pending = CapturePendingOrThrow();
            UpdatePipelineGuard.ValidateMetadata(
                pending.Version, pending.Sha256, pending.SizeBytes);
            Uri endpoint = UpdatePipelineGuard.RequireHttpsUri(
                pending.ArtifactUrl, "targeted update artifact");
            var staging = new ProtectedUpdateStagingStore(
                _updateProductRootOverride, _useCurrentUserUpdateAcl);
            string candidate = null;
            // 64 KB copy buffer, zeroed in the finally on every path.
            byte[] buffer = new byte[65536];
            await ReportTargetedStatusAsync(
                pending, "downloading", "transfer_started").ConfigureAwait(false);
            try
            {
                using (HttpResponseMessage response = await SendDownloadRequestAsync(
                    endpoint, ct).ConfigureAwait(false))
                {
                    // A non-2xx status throws HttpRequestException, which the catch reports as
                    // "network_error".
                    response.EnsureSuccessStatusCode();
                    var mediaType = response.Content.Headers.ContentType;
                    // The body must be declared as octet-stream with no content encoding, so the
                    // bytes hashed and counted are exactly the bytes received, with nothing
                    // decompressed in between.
                    if (mediaType == null ||
                        !string.Equals(
                            mediaType.MediaType,
                            "application/octet-stream",
                            StringComparison.OrdinalIgnoreCase) ||
                        response.Content.Headers.ContentEncoding.Count != 0)
                    {
                        throw new InvalidDataException(
                            "update artifact response media type is invalid");
                    }
                    // Rejects a declared length that conflicts with the signed size before any
                    // body bytes are read.
                    UpdatePipelineGuard.ValidateContentLength(
                        response.Content.Headers.ContentLength, pending.SizeBytes);

                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var sha = SHA256.Create())
                    using (FileStream destination = staging.OpenCandidate(out candidate))
                    {
                        long total = 0;
                        int read;
                        while ((read = await source.ReadAsync(
                            buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            // Written as a subtraction so total plus read cannot overflow.
                            // Example: signed size 100000, total 65536, read 40000 gives 65536 >
                            // 60000, so it throws before the excess is written.
                            if (total > pending.SizeBytes - read)
                                throw new InvalidDataException(
                                    "update artifact exceeded signed manifest size");
                            await destination.WriteAsync(
                                buffer, 0, read, ct).ConfigureAwait(false);
                            // Each chunk is hashed right after it is written, so the digest covers
                            // exactly the bytes in the candidate file.
                            sha.TransformBlock(buffer, 0, read, buffer, 0);
                            total += read;
                            try { progress?.Report(total); } catch { }
                        }
                        // Catches a stream that ends early. Example: a connection closed after
                        // 65536 of 100000 bytes leaves total short and throws.
                        if (total != pending.SizeBytes)
                            throw new InvalidDataException(
                                "update artifact size does not match signed manifest");
                        // An empty final block completes the digest so Hash becomes readable.
                        sha.TransformFinalBlock(buffer, 0, 0);
                        // Flush(true) also flushes operating-system buffers, so the sealed file's
                        // contents are on disk before sealing and publishing.
                        destination.Flush(true);
                        byte[] hashBytes = sha.Hash;
                        try
                        {
                            UpdatePipelineGuard.ValidateComputedSha256(
                                hashBytes, pending.Sha256);
                        }
                        finally
                        {
                            // The computed digest is zeroed even when the comparison throws.
                            if (hashBytes != null)
                                Array.Clear(hashBytes, 0, hashBytes.Length);
                        }
                    }
                }
                // Seal, validate, publish, validate again. The published copy is checked
                // independently, because it is a different file from the candidate.
                staging.SealCandidate(
                    candidate, pending.SizeBytes, pending.Sha256);

                string runningPath = ResolveExecutablePath();
                UpdatePipelineGuard.ValidateExecutableArtifact(
                    candidate, pending.SizeBytes, pending.Sha256,
                    runningPath, pending.Version);
                string published = staging.Publish(
                    candidate, pending.SizeBytes, pending.Sha256);
                // Nulling candidate once published keeps the finally from deleting the published
                // file.
                candidate = null;
                UpdatePipelineGuard.ValidateExecutableArtifact(
                    published, pending.SizeBytes, pending.Sha256,
                    runningPath, pending.Version);
                // The download may have taken minutes, so the descriptor is compared under the
                // gate. If a check replaced or withdrew the offer meanwhile, this download is not
                // recorded.
                lock (_updateStateGate)
                {
                    if (!IsSameArtifactDescriptor(
                            pending, Volatile.Read(ref _pending)))
                    {
                        throw new InvalidDataException(
                            "update descriptor changed or was withdrawn while the artifact was downloading");
                    }
                    // Expiry is checked again because a slow transfer can outlast either signed
                    // deadline. An expiry equal to now already counts as expired.
                    long now = UnixNow();
                    if (pending.ManifestExpiresUnix <= now ||
                        pending.AuthorizationExpiresUnix <= now)
                    {
                        throw new InvalidDataException(
                            "signed update authorization expired while the artifact was downloading");
                    }
                    Volatile.Write(
                        ref _downloaded,
                        new DownloadedUpdateSnapshot(pending, published));
                }
                await ReportTargetedStatusAsync(
                    pending, "downloaded", "artifact_verified").ConfigureAwait(false);
                try
                {
                    EventLogger.Instance.Info("Update",
                        $"downloaded v{pending.Version} to {published}");
                }
                catch { }
                return published;
            }
            catch (Exception ex)
            {
                // The failure is reported with a fixed tag and the original exception is rethrown
                // unchanged.
                try
                {
                    await ReportTargetedStatusAsync(
                        pending, "failed", FailureReasonTag(ex)).ConfigureAwait(false);
                }
                catch { }
                throw;
            }
            finally
            {
                // Gets a path only when the file was never published; after publishing, candidate
                // is null.
                staging.DeleteCandidate(candidate);
                Array.Clear(buffer, 0, buffer.Length);
            }
        }

        // Apply update + relaunch. Pass the path produced by DownloadAsync()
        // — never construct it by hand. Returns true if the update host was
        // launched OK.
        public bool ApplyAndRestart(string newExePath)
        {
            try
            {
                // Validation, preparation and launch all run under the gate, so no check can swap
                // the pending or downloaded state between validating the file and starting the
                // host.
                DemandExecutableOnlyUpdateAllowed();
                lock (_updateStateGate)
                {
                DownloadedUpdateSnapshot downloaded =
                    CaptureDownloadedForPath(newExePath);
                PendingUpdateSnapshot pending = downloaded.Pending;
                UpdatePipelineGuard.ValidateMetadata(
                    pending.Version, pending.Sha256, pending.SizeBytes);
                var staging = new ProtectedUpdateStagingStore(
                    _updateProductRootOverride, _useCurrentUserUpdateAcl);
                staging.ValidatePublishedArtifact(
                    downloaded.Path, pending.SizeBytes, pending.Sha256);
                PreparedUpdate plan = UpdatePipelineGuard.PrepareUpdate(
                    downloaded.Path,
                    ResolveExecutablePath(),
                    pending.SizeBytes,
                    pending.Sha256,
                    pending.Version);
                bool launched = UpdatePipelineGuard.LaunchPreparedUpdate(plan);
                // A successful launch bumps the generation, which cancels any exit handler
                // registered earlier for the same download.
                if (launched) _scheduledUpdateGeneration++;
                // Report the install phase asynchronously: the report is advisory.
                if (launched && pending.IsTargeted)
                {
                    // Not awaited: the status report runs in the background and apply returns as
                    // soon as the host has started.
                    Task.Run(() => ReportTargetedStatusAsync(
                        pending, "installing", "installer_verified"));
                }
                return launched;
                }
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Error("Update", "apply failed: " + ex); } catch { }
                // Every failure, including the layout check and a stale descriptor, is logged and
                // returns false instead of throwing.
                return false;
            }
        }

        // Schedule update to run when current process exits.
        public bool ScheduleOnExit(string newExePath)
        {
            try
            {
                DemandExecutableOnlyUpdateAllowed();
                // Capture an immutable copy of the authorized descriptor. A later
                // lookup/check can never change what this exit handler launches.
                DownloadedUpdateSnapshot downloaded =
                    CaptureDownloadedForPath(newExePath);
                PendingUpdateSnapshot pending = downloaded.Pending;
                UpdatePipelineGuard.ValidateMetadata(
                    pending.Version, pending.Sha256, pending.SizeBytes);
                var staging = new ProtectedUpdateStagingStore(
                    _updateProductRootOverride, _useCurrentUserUpdateAcl);
                staging.ValidatePublishedArtifact(
                    downloaded.Path, pending.SizeBytes, pending.Sha256);
                // Validation and preparation happen now, outside the gate. Only the cheap currency
                // check and the registration below hold it.
                PreparedUpdate plan = UpdatePipelineGuard.PrepareUpdate(
                    downloaded.Path,
                    ResolveExecutablePath(),
                    pending.SizeBytes,
                    pending.Sha256,
                    pending.Version);
                long scheduleGeneration;
                lock (_updateStateGate)
                {
                    if (!IsDownloadedSnapshotCurrent(downloaded))
                    {
                        throw new InvalidDataException(
                            "update descriptor changed or was withdrawn before exit scheduling completed");
                    }
                    // Each registration takes a new generation. Example: a first schedule records
                    // 5 and a second records 6. At exit the first handler sees 6 ≠ 5 and stands
                    // down, so only the latest registration can launch.
                    scheduleGeneration = ++_scheduledUpdateGeneration;
                    AppDomain.CurrentDomain.ProcessExit +=
                        (s, e) =>
                        {
                            try
                            {
                                DemandExecutableOnlyUpdateAllowed();
                                bool launched;
                                lock (_updateStateGate)
                                {
                                    // Re-checked at exit. A ClearPendingUpdate, a replaced
                                    // descriptor, an ApplyAndRestart launch or an expired deadline
                                    // after scheduling leaves the registered plan unused.
                                    if (scheduleGeneration !=
                                            _scheduledUpdateGeneration ||
                                        !IsDownloadedSnapshotCurrent(downloaded))
                                    {
                                        try
                                        {
                                            EventLogger.Instance.Warning(
                                                "Update",
                                                "scheduled update cancelled because its validated descriptor was replaced or withdrawn");
                                        }
                                        catch { }
                                        return;
                                    }
                                    // Invalidate any sibling handler before
                                    // starting this one.
                                    _scheduledUpdateGeneration++;
                                    launched =
                                        UpdatePipelineGuard.LaunchPreparedUpdate(plan);
                                }
                                if (!launched)
                                {
                                    try
                                    {
                                        EventLogger.Instance.Error(
                                            "Update",
                                            "scheduled update host did not start");
                                    }
                                    catch { }
                                }
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    EventLogger.Instance.Error(
                                        "Update",
                                        "scheduled update host failed: " + ex);
                                }
                                catch { }
                            }
                        };
                }
                // True means the handler was registered, not that the update host will start.
                // Nothing is launched until process exit, and then only if the checks above still
                // pass.
                return true;
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Error("Update", "could not schedule update: " + ex); } catch { }
                return false;
            }
        }


        // Called at startup before the WPF Application is constructed.
        // Returns true if the update host ran (so the caller skips WPF entirely).
        internal static bool TryRunUpdateHost(string[] args, out int exitCode)
        {
            return UpdatePipelineGuard.TryRunUpdateHost(args, out exitCode);
        }

        // Called on app startup — sweep any stale files the previous update
        // left behind. Best-effort.
        public static void SweepStaleOldExe()
        {
            try { UpdatePipelineGuard.SweepStaleFiles(ResolveExecutablePath()); }
            catch { }
        }

        /// <summary>
        /// Prefers the entry assembly's location and falls back to the executing assembly. If
        /// neither exists on disk it throws, so no caller proceeds against an unknown target. The
        /// result is a normalized full path.
        /// </summary>
        private static string ResolveExecutablePath()
        {
            // Fail closed when the running executable cannot be resolved.
            string exe = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                exe = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                throw new FileNotFoundException(
                    "running Quarivio executable could not be resolved");
            return Path.GetFullPath(exe);
        }

        // ---- helpers ----

        private PendingUpdateSnapshot CapturePendingOrThrow()
        {
            // Returns the snapshot under the gate after checking it is present, targeted and
            // unexpired. An expiry equal to now counts as expired.
            lock (_updateStateGate)
            {
                PendingUpdateSnapshot pending = Volatile.Read(ref _pending);
                if (pending == null)
                    throw new InvalidOperationException("no validated update is pending");
                if (!pending.IsTargeted)
                    throw new InvalidDataException("pending update is not bound to a license and device");
                long now = UnixNow();
                if (pending.ManifestExpiresUnix <= now ||
                    pending.AuthorizationExpiresUnix <= now)
                {
                    throw new InvalidDataException(
                        "signed update authorization has expired; check for updates again");
                }
                return pending;
            }
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath and compared without regard to case. A
        /// relative path or one written in different case still matches the published file.
        /// </summary>
        private DownloadedUpdateSnapshot CaptureDownloadedForPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException(
                    "downloaded update path is missing");
            lock (_updateStateGate)
            {
                DownloadedUpdateSnapshot downloaded =
                    Volatile.Read(ref _downloaded);
                PendingUpdateSnapshot pending = Volatile.Read(ref _pending);
                long now = UnixNow();
                // Requires a download, a current offer with the same descriptor, both deadlines
                // still in the future, and the same file. Any one failing means the caller's path
                // is not the one this service verified.
                if (downloaded == null || pending == null ||
                    pending.ManifestExpiresUnix <= now ||
                    pending.AuthorizationExpiresUnix <= now ||
                    !IsSameArtifactDescriptor(downloaded.Pending, pending) ||
                    !string.Equals(
                        downloaded.Path,
                        Path.GetFullPath(path),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "update artifact is not bound to the current validated download descriptor");
                }
                return downloaded;
            }
        }

        /// <summary>
        /// Rejects untargeted snapshots before taking the gate. A staged download survives only if
        /// its descriptor equals the new one in every compared field. A repeat check with a new
        /// authorization expiry therefore discards the staged file.
        /// </summary>
        private void PublishPending(PendingUpdateSnapshot pending)
        {
            if (pending == null) throw new ArgumentNullException(nameof(pending));
            if (!pending.IsTargeted)
                throw new InvalidDataException(
                    "update descriptor must be bound to a license and device");
            lock (_updateStateGate)
            {
                DownloadedUpdateSnapshot downloaded = Volatile.Read(ref _downloaded);
                if (downloaded != null &&
                    !IsSameArtifactDescriptor(downloaded.Pending, pending))
                {
                    // The old copy was verified against a different manifest descriptor.
                    // Replace the state before the new copy becomes observable.
                    Volatile.Write(ref _downloaded, null);
                    // Also cancels any exit handler registered for the old artifact.
                    _scheduledUpdateGeneration++;
                }
                Volatile.Write(ref _pending, pending);
            }
        }

        private void ClearPendingUpdate()
        {
            // Clears the offer and the download and bumps the generation in one locked step, so no
            // reader sees one without the other.
            lock (_updateStateGate)
            {
                Volatile.Write(ref _pending, null);
                Volatile.Write(ref _downloaded, null);
                _scheduledUpdateGeneration++;
            }
        }

        /// <summary>
        /// Reads shared fields without locking, so callers must hold _updateStateGate; both callers
        /// do. Checks the captured download's own deadlines and that it still matches both the
        /// current download record and the current offer.
        /// </summary>
        private bool IsDownloadedSnapshotCurrent(
            DownloadedUpdateSnapshot downloaded)
        {
            DownloadedUpdateSnapshot current = Volatile.Read(ref _downloaded);
            PendingUpdateSnapshot pending = Volatile.Read(ref _pending);
            long now = UnixNow();
            return downloaded != null && current != null &&
                   downloaded.Pending.ManifestExpiresUnix > now &&
                   downloaded.Pending.AuthorizationExpiresUnix > now &&
                   IsSameArtifactDescriptor(downloaded.Pending, current.Pending) &&
                   IsSameArtifactDescriptor(downloaded.Pending, pending) &&
                   string.Equals(
                        downloaded.Path,
                        current.Path,
                        StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares every snapshot field except Notes and Mandatory. A changed release note alone
        /// does not invalidate a staged download, but any change to the artifact, binding, signing
        /// or deadlines does.
        /// </summary>
        private static bool IsSameArtifactDescriptor(
            PendingUpdateSnapshot left, PendingUpdateSnapshot right)
        {
            return left != null && right != null &&
                   left.SizeBytes == right.SizeBytes &&
                   string.Equals(
                        left.Version,
                        right.Version,
                        StringComparison.Ordinal) &&
                   string.Equals(
                        left.Sha256,
                        right.Sha256,
                        StringComparison.Ordinal) &&
                   string.Equals(
                        left.Channel,
                        right.Channel,
                        StringComparison.Ordinal) &&
                   string.Equals(
                        left.DeploymentId,
                        right.DeploymentId,
                        StringComparison.Ordinal) &&
                   string.Equals(
                        left.ArtifactUrl,
                        right.ArtifactUrl,
                        StringComparison.Ordinal) &&
                   string.Equals(
                        left.LicenseKey,
                        right.LicenseKey,
                        StringComparison.Ordinal) &&
                   string.Equals(
                        left.DeviceId,
                        right.DeviceId,
                        StringComparison.Ordinal) &&
                   left.ManifestSequence == right.ManifestSequence &&
                   left.ManifestExpiresUnix == right.ManifestExpiresUnix &&
                   left.AuthorizationExpiresUnix ==
                       right.AuthorizationExpiresUnix &&
                   string.Equals(
                        left.SigningKeyId,
                        right.SigningKeyId,
                        StringComparison.Ordinal) &&
                   string.Equals(
                        left.ManifestSha256,
                        right.ManifestSha256,
                        StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns once headers arrive, so the caller streams and disposes the response. The
        /// request message is disposed as soon as SendAsync returns.
        /// </summary>
        private async Task<HttpResponseMessage> SendDownloadRequestAsync(
            Uri endpoint,
            CancellationToken cancellationToken)
        {
            using (HttpRequestMessage request = BuildArtifactRequest(endpoint))
            {
                return await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false);
            }
        }

        // Validates the exact first-party update authority before every request
        // and returns its immutable parsed URI. The configured license server
        // must equal the pinned official authority; neither the constructor nor
        // a call site can replace it with an HTTP origin or a foreign host.
        internal static Uri RequireFirstPartyUpdateEndpoint(string relativePath)
        {
            // Both URIs are compared as absolute strings with one trailing slash trimmed, so a
            // configured value differing from the canonical one only by that slash still matches.
            // Any other difference in scheme, host, port or path throws.
            var configured = UpdatePipelineGuard.RequireHttpsUri(
                LicenseConfig.GetActiveLicenseServerUrl(),
                "configured update authority");
            var official = UpdatePipelineGuard.RequireHttpsUri(
                LicenseConfig.CanonicalProductionLicenseAuthorityUrl, "official update authority");
            if (!string.Equals(
                    configured.AbsoluteUri.TrimEnd('/'),
                    official.AbsoluteUri.TrimEnd('/'),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "update delivery requires the pinned first-party authority");
            }
            return UpdatePipelineGuard.BuildHttpsEndpoint(configured.AbsoluteUri, relativePath);
        }

        /// <summary>
        /// The artifact must use HTTPS with no query, exactly the verifier's artifact host, and the
        /// default port. The path is not constrained here; it comes from the signed manifest.
        /// </summary>
        internal static HttpRequestMessage BuildArtifactRequest(Uri endpoint)
        {
            Uri validated = UpdatePipelineGuard.RequireHttpsUri(
                endpoint != null ? endpoint.AbsoluteUri : null,
                "signed update artifact");
            if (!string.IsNullOrEmpty(validated.Query) ||
                    !string.Equals(
                        validated.Host,
                        UpdateManifestVerifier.ArtifactHost,
                        StringComparison.Ordinal) ||
                    !validated.IsDefaultPort)
            {
                throw new InvalidDataException(
                    "Signed artifact URL is outside the first-party immutable namespace.");
            }
            var request = new HttpRequestMessage(
                HttpMethod.Get, validated);
            request.Headers.Accept.ParseAdd("application/octet-stream");
            return request;
        }

        /// <summary>
        /// A non-2xx status returns null instead of throwing. A successful response must be
        /// declared as application/json with no content encoding, and its body is bounded before
        /// decoding.
        /// </summary>
        private async Task<string> PostUpdateJsonAsync(
            Uri endpoint,
            string jsonBody,
            CancellationToken cancellationToken)
        {
            UpdatePipelineGuard.RequireHttpsUri(
                endpoint != null ? endpoint.AbsoluteUri : null, "update endpoint");
            using (var content = new StringContent(
                jsonBody ?? string.Empty, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _http.PostAsync(
                endpoint, content, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) return null;
                var mediaType = response.Content.Headers.ContentType;
                if (mediaType == null ||
                    !string.Equals(mediaType.MediaType,
                        "application/json",
                        StringComparison.OrdinalIgnoreCase) ||
                    response.Content.Headers.ContentEncoding.Count != 0)
                {
                    throw new InvalidDataException(
                        "update authority response media type is invalid");
                }
                // Capped at 32 KB, the limit set for the metadata record.
                byte[] bytes = await ReadBoundedContentAsync(
                    response.Content,
                    MaximumUpdateAuthorityResponseBytes,
                    cancellationToken).ConfigureAwait(false);
                try
                {
                    // The decoder is built to throw on invalid bytes, so malformed UTF-8 becomes
                    // InvalidDataException instead of replacement characters reaching the parser.
                    return new UTF8Encoding(false, true).GetString(bytes);
                }
                catch (DecoderFallbackException ex)
                {
                    throw new InvalidDataException(
                        "update response UTF-8 is invalid", ex);
                }
                finally
                {
                    // Do not leave discarded metadata readable in the heap.
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// Enforces the limit twice. The declared Content-Length rejects early, and the running
        /// count catches a missing or understated header. Example: with a 32768-byte cap and no
        /// header, a third 16 KB read pushes the total past 32768 and throws before writing.
        /// </summary>
        private static async Task<byte[]> ReadBoundedContentAsync(
            HttpContent content,
            int maximumBytes,
            CancellationToken cancellationToken)
        {
            if (content == null) throw new InvalidDataException("update response body is missing");
            if (content.Headers.ContentLength.HasValue &&
                content.Headers.ContentLength.Value > maximumBytes)
            {
                throw new InvalidDataException(
                    "update response exceeds maximum manifest size");
            }
            using (Stream input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new MemoryStream())
            {
                byte[] buffer = new byte[16 * 1024];
                int total = 0;
                int read;
                while ((read = await input.ReadAsync(
                    buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > maximumBytes)
                        throw new InvalidDataException(
                            "update response exceeds maximum manifest size");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        private static long UnixNow()
        {
            // Whole seconds since the Unix epoch, with the fraction truncated.
            return (long)(DateTime.UtcNow -
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static string NewNonce()
        {
            // A GUID's 16 bytes encode to 24 Base64 characters with two '=' of padding. Trimming
            // the padding and swapping in '-' and '_' gives a 22-character URL-safe nonce.
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Compares dot-separated parts numerically; a missing part counts as 0, and int.TryParse
        /// yields 0 for a non-numeric part. Examples: "2.10.0" beats "2.9.5", "2.1" equals "2.1.0",
        /// and "2.x" equals "2.0". An empty or null string sorts below any non-empty one.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return string.IsNullOrEmpty(b) ? 0 : -1;
            if (string.IsNullOrEmpty(b)) return 1;
            var aParts = a.Split('.');
            var bParts = b.Split('.');
            int n = Math.Max(aParts.Length, bParts.Length);
            for (int i = 0; i < n; i++)
            {
                int x = 0, y = 0;
                if (i < aParts.Length) int.TryParse(aParts[i], out x);
                if (i < bParts.Length) int.TryParse(bParts[i], out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// Immutable record of one verified offer plus the license and device it was fetched for.
        /// Identity comparisons use IsSameArtifactDescriptor, not reference equality.
        /// </summary>
        private sealed class PendingUpdateSnapshot
        {
            internal PendingUpdateSnapshot(
                string version,
                string sha256,
                long sizeBytes,
                string notes,
                bool mandatory,
                string channel,
                string deploymentId,
                string artifactUrl,
                string licenseKey,
                string deviceId,
                long manifestSequence,
                string signingKeyId,
                string manifestSha256,
                long manifestExpiresUnix,
                long authorizationExpiresUnix)
            {
                Version = version;
                Sha256 = sha256;
                SizeBytes = sizeBytes;
                Notes = notes;
                Mandatory = mandatory;
                Channel = channel;
                DeploymentId = deploymentId;
                ArtifactUrl = artifactUrl;
                LicenseKey = licenseKey;
                DeviceId = deviceId;
                ManifestSequence = manifestSequence;
                SigningKeyId = signingKeyId;
                ManifestSha256 = manifestSha256;
                ManifestExpiresUnix = manifestExpiresUnix;
                AuthorizationExpiresUnix = authorizationExpiresUnix;
            }

            internal string Version { get; }
            internal string Sha256 { get; }
            internal long SizeBytes { get; }
            internal string Notes { get; }
            internal bool Mandatory { get; }
            internal string Channel { get; }
            internal string DeploymentId { get; }
            internal string ArtifactUrl { get; }
            internal string LicenseKey { get; }
            internal string DeviceId { get; }
            internal long ManifestSequence { get; }
            internal string SigningKeyId { get; }
            internal string ManifestSha256 { get; }
            internal long ManifestExpiresUnix { get; }
            internal long AuthorizationExpiresUnix { get; }
            /// <summary>
            /// Requires the "app" channel and every binding field. The key and device come from
            /// local settings at check time; the rest come from the signed manifest and envelope. A
            /// snapshot failing any of these is refused by PublishPending and
            /// CapturePendingOrThrow.
            /// </summary>
            internal bool IsTargeted => string.Equals(Channel, "app", StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(DeploymentId) &&
                !string.IsNullOrWhiteSpace(ArtifactUrl) &&
                !string.IsNullOrWhiteSpace(LicenseKey) &&
                !string.IsNullOrWhiteSpace(DeviceId) &&
                ManifestSequence > 0 &&
                !string.IsNullOrWhiteSpace(SigningKeyId) &&
                !string.IsNullOrWhiteSpace(ManifestSha256) &&
                ManifestExpiresUnix > 0 &&
                AuthorizationExpiresUnix > 0;
        }

        private sealed class DownloadedUpdateSnapshot
        {
            internal DownloadedUpdateSnapshot(
                PendingUpdateSnapshot pending,
                string path)
            {
                Pending = pending;
                // Normalized here, so the case-insensitive path comparisons against caller input
                // compare full paths.
                Path = System.IO.Path.GetFullPath(path);
            }
            internal PendingUpdateSnapshot Pending { get; }
            internal string Path { get; }
        }
    }
}
