/*
 * Sends fleet-administration and local-network master requests to the licensing service and turns
 * its JSON replies into summary objects. The admin calls (device snapshot, deployment list, audit
 * list and audit page) first need a fresh management lease from TryResolveFleetManagementActor.
 * They then build a body with BuildAdminBody that carries the current device token, a random nonce
 * and a Unix timestamp, post it through PostSealedJsonAsync, and scan the reply text with
 * MatchBracket, MatchBrace and the Read helpers. Publishing an update validates and builds
 * metadata, seals it with the shared secret, sends it base64-encoded in a header beside the raw
 * artifact bytes, and opens the sealed reply with the same secret. The LAN-master calls share
 * BuildLanMasterBody and ParseLanMaster and need no management lease.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Quarivio.Core
{
    public partial class LicenseClient
    {
        /// <summary>Enumerates all devices for a license and their live status from the agent's last push. Returns null on failure.</summary>
        public async Task<List<FleetDeviceSummary>> SnapshotFleetDevicesAsync(string licenseKey, string deviceId, CancellationToken ct = default)
        {
            // Without a fresh management lease and a canonical administrator name, this returns
            // null before any request is sent, the same result a failed request gives, so callers
            // cannot tell the two apart.
            if (!TryResolveFleetManagementActor(out string actingUsername, out _)) return null;
            // afterUnix and limit are null, so BuildAdminBody leaves both fields out of the body.
            string body = BuildAdminBody(licenseKey, deviceId, actingUsername: actingUsername, afterUnix: null, limit: null);
            string envelope = await PostSealedJsonAsync("/v1/fleet/devices/snapshot", body, ct).ConfigureAwait(false);
            // A null or empty reply and a reply whose ok flag is not true both give null, while an
            // ok reply without a usable devices array gives an empty list below.
            if (string.IsNullOrEmpty(envelope)) return null;
            if (!ReadBool(envelope, "ok")) return null;
            var list = new List<FleetDeviceSummary>();
            // The array is found by plain text search for the first occurrence of the quoted key,
            // followed by the next '[' after it, rather than by a JSON parser.
            int arrIdx = envelope.IndexOf("\"devices\"", StringComparison.Ordinal);
            if (arrIdx < 0) return list;
            int arrOpen = envelope.IndexOf('[', arrIdx);
            if (arrOpen < 0) return list;
            // A negative result means no matching ']' was found; an unbalanced array then yields
            // an empty list rather than null.
            int arrClose = MatchBracket(envelope, arrOpen);
            if (arrClose < 0) return list;
            int cursor = arrOpen + 1;
            // Each pass finds the next '{' inside the array, matches its '}' and cuts out that
            // object, so the keys are read only from that device's own text.
            while (cursor < arrClose)
            {
                int objOpen = envelope.IndexOf('{', cursor);
                // Parsing ends when no further object starts before the array's closing bracket,
                // which also covers trailing whitespace or an empty array.
                if (objOpen < 0 || objOpen >= arrClose) break;
                int objClose = MatchBrace(envelope, objOpen);
                // An object whose closing brace lies past the array end stops the loop, and the
                // devices already added are kept.
                if (objClose < 0 || objClose > arrClose) break;
                string obj = envelope.Substring(objOpen, objClose - objOpen + 1);
                // Numeric fields missing from an object default to 0, and missing string fields
                // stay as whatever ReadString returns for an absent key.
                list.Add(new FleetDeviceSummary
                {
                    DeviceId = ReadString(obj, "device"),
                    Username = ReadString(obj, "username"),
                    Machine = ReadString(obj, "machine"),
                    AppVersion = ReadString(obj, "app_version"),
                    LastPushUnix = ReadLong(obj, "last_push_unix") ?? 0,
                    UptimeSeconds = ReadLong(obj, "uptime_seconds") ?? 0,
                    ThreatsBlockedToday = (int)(ReadLong(obj, "threats_blocked_today") ?? 0),
                    FilesScannedToday = (int)(ReadLong(obj, "files_scanned_today") ?? 0),
                    PendingReviewCount = (int)(ReadLong(obj, "pending_review_count") ?? 0),
                    QuarantinedCount = (int)(ReadLong(obj, "quarantined_count") ?? 0),
                    LastDetectionUnix = ReadLong(obj, "last_detection_unix") ?? 0,
                    SettingsHash = ReadString(obj, "settings_hash"),
                });
                // Resuming after the closing brace skips any objects nested inside the current
                // device.
                cursor = objClose + 1;
            }
            return list;
        }

        /// <summary>Publishes a new application update for a license's private fleet; targetMode = "all" or "devices". Returns deployment_id on success.</summary>
        public async Task<UpdatePublishResult> PublishUpdateAsync(string licenseKey, string deviceId, string actingUsername, string channel, string version, string notes, bool mandatory, string targetMode, List<string> deviceIds, byte[] artifact, CancellationToken ct = default)
        {
            // The caller's actingUsername argument is overwritten by the lease holder's name here,
            // so the value passed in never reaches the request.
            if (!TryResolveFleetManagementActor(out actingUsername, out string authError))
                return new UpdatePublishResult { Ok = false, Reason = authError };

            // A null shared secret becomes an empty string, so SealEnvelope and OpenEnvelope
            // always get a non-null secret.
            string url = LicenseConfig.GetActiveFleetServiceUrl();
            string secret = LicenseConfig.GetActiveFleetSharedSecret() ?? string.Empty;
            // This check sits outside the try block, so a missing URL returns at once and the
            // artifact is never inspected.
            if (string.IsNullOrEmpty(url)) return new UpdatePublishResult { Ok = false, Reason = "server URL not configured" };
            // The variable is declared outside the try block so the finally block can wipe the
            // sealed bytes on every exit path.
            byte[] sealedMetadata = null;
            try
            {
                // The same size rule is checked again in CreatePublishRequest; here it fails
                // before any metadata is built or sealed.
                if (artifact == null || artifact.Length < 1 ||
                    artifact.Length > MaximumPublishedArtifactBytes)
                    throw new InvalidDataException(
                        "Update artifact must be between 1 byte and 64 MiB.");
                // BuildPublishMetadata throws InvalidDataException on the first invalid field, and
                // the general catch below turns that message into the result's Reason.
                string metadata = BuildPublishMetadata(
                    licenseKey, deviceId, RequireCurrentDeviceToken(), actingUsername, channel,
                    version, notes, mandatory, targetMode, deviceIds);
                // The same secret is used to open the reply, so the sealed request and the sealed
                // response must agree on it.
                sealedMetadata = SealEnvelope(metadata, secret);
                // These bounds repeat the range that CreatePublishRequest checks, so an
                // out-of-range envelope fails before an endpoint or HttpClient is created.
                if (sealedMetadata.Length < MaximumPublishDeviceIds ||
                    sealedMetadata.Length > 16 * 1024)
                    throw new InvalidDataException("Sealed publish metadata is outside the accepted range.");

                // CreatePublishRequest rejects the endpoint unless it is an absolute HTTPS URI, so
                // a configured http URL fails there.
                var endpoint = BuildConsumerEndpoint(url, "/v1/fleet/updates/publish");
                using HttpClient client = new HttpClient(CreateHardenedHttpHandler());
                // The client timeout and the bounded send both use ten minutes, which gives large
                // artifact uploads time to finish.
                client.Timeout = TimeSpan.FromMinutes(10);
                using HttpRequestMessage request = CreatePublishRequest(
                    endpoint, artifact, sealedMetadata);
                using HttpResponseMessage resp = await SendBoundedLicenseResponseAsync(
                    client, request, ConsumerMaxResponseBytes, ct,
                    TimeSpan.FromMinutes(10)).ConfigureAwait(false);

                // A non-success status gives a failed result that carries only the numeric code,
                // for example "HTTP 403".
                if (!resp.IsSuccessStatusCode) return new UpdatePublishResult { Ok = false, Reason = "HTTP " + (int)resp.StatusCode };
                // The reply body is read with the same ConsumerMaxResponseBytes cap as the send
                // step.
                byte[] body = await ReadBoundedResponseBodyAsync(resp.Content, ConsumerMaxResponseBytes, ct).ConfigureAwait(false);
                // A null or empty result from OpenEnvelope is reported as "bad envelope" rather
                // than thrown.
                string inner = OpenEnvelope(body, secret);
                if (string.IsNullOrEmpty(inner)) return new UpdatePublishResult { Ok = false, Reason = "bad envelope" };
                // Ok comes from the server's ok flag, so a well-formed reply can still report
                // failure with its own reason; FanOut defaults to 0 when the count is missing.
                return new UpdatePublishResult
                {
                    Ok = ReadBool(inner, "ok"),
                    Reason = ReadString(inner, "reason"),
                    DeploymentId = ReadString(inner, "deployment_id"),
                    Sha256 = ReadString(inner, "sha256"),
                    FanOut = (int)(ReadLong(inner, "fan_out_count") ?? 0),
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { return new UpdatePublishResult { Ok = false, Reason = ex.Message }; }
            finally
            {
                // This runs on every exit. Cancellation from the caller's token is rethrown. Any
                // other exception, including the HttpClient timeout's cancellation while ct is not
                // cancelled, becomes a failed result carrying the exception message.
                if (sealedMetadata != null)
                    Array.Clear(sealedMetadata, 0, sealedMetadata.Length);
            }
        }

        /// <summary>
        /// Success needs both a fresh lease from the management authorization and a lease username
        /// that passes the canonical display-name check.
        /// </summary>
        private static bool TryResolveFleetManagementActor(
            out string actingUsername, out string error)
        {
            // The out parameter is set first so it has a value when the lease check returns early.
            actingUsername = null;
            if (!Quarivio.Core.Fleet.FleetManagementAuthorization.Current
                .TryGetFreshLease(out var actor, out error))
                return false;

            actingUsername = actor.Username;
            return Quarivio.Identity.UsernameIdentity.IsCanonicalDisplayName(actingUsername);
        }

        /// <summary>
        /// Checks the fields in a fixed order, throwing InvalidDataException at the first failure.
        /// It then writes the JSON by hand, escaping every string through JsonString, and ends with
        /// a fresh nonce and timestamp so each call produces different text.
        /// </summary>
        internal static string BuildPublishMetadata(
            string licenseKey, string deviceId, string token, string actingUsername, string channel,
            string version, string notes, bool mandatory, string targetMode,
            IList<string> deviceIds)
        {
            // The license key and device identity must be non-blank, at most 256 characters, and
            // free of leading or trailing whitespace.
            RequirePublishText(licenseKey, "License key", 256);
            RequirePublishText(deviceId, "Device identity", 256);
            if (!IsValidConsumerToken(token))
                throw new InvalidDataException("Device token is unavailable or invalid.");
            if (!Quarivio.Identity.UsernameIdentity.IsCanonicalDisplayName(actingUsername))
                throw new InvalidDataException(
                    "Authenticated administrator identity is invalid.");
            // Application-update boundary: signed application installers are the trusted release channel.
            if (!string.Equals(channel, "app", StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Only application updates are supported; signatures ship inside an authenticated application release.");
            // The version must pass UpdatePipelineGuard.IsStrictVersion before it is written.
            if (!UpdatePipelineGuard.IsStrictVersion(version))
                throw new InvalidDataException("Update version is invalid.");
            // Null notes are sent as an empty string rather than rejected.
            notes ??= string.Empty;
            // The notes limit counts UTF-16 characters, not bytes; the byte size is checked at the
            // end.
            if (notes.Length > 2048)
                throw new InvalidDataException("Update notes exceed the supported length.");
            // The comparison is ordinal and case-sensitive, so "All" or "DEVICES" is rejected.
            if (!string.Equals(targetMode, "all", StringComparison.Ordinal) &&
                !string.Equals(targetMode, "devices", StringComparison.Ordinal))
                throw new InvalidDataException("Deployment target mode is invalid.");

            // A null target list counts as zero, so "all" with a null list passes.
            int count = deviceIds?.Count ?? 0;
            // The count cap is checked before the mode rules and before any id is inspected.
            if (count > MaximumPublishDeviceIds)
                throw new InvalidDataException("Deployment has too many explicit device targets.");
            // Example: "devices" with ["a","b"] passes, and "devices" with an empty or null list
            // throws.
            if (string.Equals(targetMode, "devices", StringComparison.Ordinal) && count == 0)
                throw new InvalidDataException("A device-targeted deployment requires at least one device.");
            // Example: "all" with ["a"] throws, because an all-device deployment must carry an
            // empty array.
            if (string.Equals(targetMode, "all", StringComparison.Ordinal) && count != 0)
                throw new InvalidDataException("An all-device deployment cannot contain an explicit target list.");
            // The set is ordinal, so "Dev1" and "dev1" both pass and only exact repeats count as
            // duplicates.
            var unique = new HashSet<string>(StringComparer.Ordinal);
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"v\":1,");
            sb.Append("\"key\":").Append(JsonString(licenseKey)).Append(',');
            sb.Append("\"device\":").Append(JsonString(deviceId)).Append(',');
            sb.Append("\"token\":").Append(JsonString(token)).Append(',');
            sb.Append("\"acting_username\":").Append(JsonString(actingUsername)).Append(',');
            sb.Append("\"channel\":").Append(JsonString(channel)).Append(',');
            sb.Append("\"version\":").Append(JsonString(version)).Append(',');
            sb.Append("\"notes\":").Append(JsonString(notes)).Append(',');
            sb.Append("\"mandatory\":").Append(mandatory ? "true" : "false").Append(',');
            sb.Append("\"target_mode\":").Append(JsonString(targetMode)).Append(',');
            // Each id is checked as it is appended; a failure partway through throws, and the
            // partly built text is discarded.
            sb.Append("\"device_ids\":[");
            for (int i = 0; i < count; i++)
            {
                string id = deviceIds[i];
                // Target ids are limited to 128 characters, tighter than the 256 allowed for the
                // caller's own device identity.
                RequirePublishText(id, "Target device identity", 128);
                if (!unique.Add(id)) throw new InvalidDataException("Deployment contains a duplicate target device.");
                if (i > 0) sb.Append(',');
                sb.Append(JsonString(id));
            }
            sb.Append("],");
            // The nonce is the base64 form of a new GUID's 16 bytes, which always gives 24
            // characters.
            sb.Append("\"nonce\":").Append(JsonString(Convert.ToBase64String(Guid.NewGuid().ToByteArray()))).Append(',');
            sb.Append("\"ts\":").Append(UnixNow());
            sb.Append('}');
            string value = sb.ToString();
            // The size is measured in UTF-8 bytes of the finished text, so escapes and multi-byte
            // characters count even when the notes passed the 2048-character check.
            if (StrictUtf8.GetByteCount(value) > MaximumPublishMetadataBytes)
                throw new InvalidDataException("Publish metadata exceeds the supported size.");
            return value;
        }

        /// <summary>
        /// Builds a POST whose body is the raw artifact and whose metadata travels base64-encoded
        /// in a header. The caller owns the returned request and must dispose it, as
        /// PublishUpdateAsync does with using.
        /// </summary>
        internal static HttpRequestMessage CreatePublishRequest(
            Uri endpoint, byte[] artifact, byte[] sealedMetadata)
        {
            // Only an absolute URI with the https scheme is accepted, compared without regard to
            // case; a relative or http endpoint throws.
            if (endpoint == null || !endpoint.IsAbsoluteUri ||
                !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Publish endpoint must use HTTPS.");
            if (artifact == null || artifact.Length < 1 ||
                artifact.Length > MaximumPublishedArtifactBytes)
                throw new InvalidDataException(
                    "Update artifact must be between 1 byte and 64 MiB.");
            if (sealedMetadata == null || sealedMetadata.Length < MaximumPublishDeviceIds ||
                sealedMetadata.Length > 16 * 1024)
                throw new InvalidDataException(
                    "Sealed publish metadata is outside the accepted range.");
            // Base64 grows the data by four characters for every three bytes, so 16384 sealed
            // bytes encode to 21848 characters before the limit check below.
            string encoded = Convert.ToBase64String(sealedMetadata);
            if (encoded.Length > MaximumEncodedPublishMetadataCharacters)
                throw new InvalidDataException("Encoded publish metadata exceeds the accepted range.");
            // The request is created before the try block so the catch can dispose it if setting
            // the content or the header fails.
            var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            try
            {
                request.Content = new ByteArrayContent(artifact);
                request.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue(
                        "application/octet-stream");
                // The content length is set explicitly to the artifact's byte count.
                request.Content.Headers.ContentLength = artifact.Length;
                // TryAddWithoutValidation skips header-value parsing; the base64 text contains
                // only letters, digits, '+', '/' and '='. A false return is turned into an
                // exception.
                if (!request.Headers.TryAddWithoutValidation(
                        "X-Quarivio-Publish-Metadata", encoded))
                    throw new InvalidDataException(
                        "Publish metadata header could not be created.");
                return request;
            }
            catch
            {
                // A half-built request is disposed before the exception is rethrown, so the caller
                // never receives one.
                request.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Resolves the path, rejects directories and reparse points, then reads exactly the file's
        /// length at open time and fails if the file grows or changes length during the read.
        /// </summary>
        internal static byte[] ReadPublishArtifact(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("Update artifact path is missing.");
            // A relative path is resolved against the process's current directory.
            string fullPath = Path.GetFullPath(path);
            if (Directory.Exists(fullPath))
                throw new InvalidDataException("Update artifact must be a regular file.");
            if (!File.Exists(fullPath))
                throw new FileNotFoundException("Update artifact does not exist.", fullPath);
            // The attributes are checked before the file is opened.
            ValidatePublishFileAttributes(File.GetAttributes(fullPath));
            // Sharing for reading only makes the open fail while another handle holds write
            // access, and it blocks new writers while the stream stays open.
            const FileShare Share = FileShare.Read;
            using var stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, Share);
            long declaredLength = stream.Length;
            if (declaredLength < 1 || declaredLength > MaximumPublishedArtifactBytes)
                throw new InvalidDataException(
                    "Update artifact must be between 1 byte and 64 MiB.");
            // The range check already keeps the length within int, and the checked cast would
            // throw rather than wrap if it did not.
            var artifact = new byte[checked((int)declaredLength)];
            int offset = 0;
            try
            {
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full; a zero return means the file ended early.
                while (offset < artifact.Length)
                {
                    int read = stream.Read(artifact, offset, artifact.Length - offset);
                    if (read <= 0)
                        throw new EndOfStreamException(
                            "Update artifact ended before its declared length.");
                    offset += read;
                }
                // After the buffer is full, the length is re-read and one more ReadByte must
                // report end of stream, so a file that grew is rejected.
                if (stream.Length != declaredLength || stream.ReadByte() != -1)
                    throw new InvalidDataException(
                        "Update artifact changed while it was being read.");
                return artifact;
            }
            catch
            {
                // The partly filled buffer is wiped before the exception is rethrown.
                Array.Clear(artifact, 0, artifact.Length);
                throw;
            }
        }

        /// <summary>
        /// Only the Directory and ReparsePoint flags are rejected; other attributes such as
        /// ReadOnly or Hidden are accepted.
        /// </summary>
        internal static void ValidatePublishFileAttributes(FileAttributes attributes)
        {
            if ((attributes & FileAttributes.Directory) != 0 ||
                (attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException(
                    "Update artifact must be a regular, non-reparse file.");
        }

        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters, two per byte (a byte 0x0A
        /// becomes "0a"). An empty array is hashed normally, and null throws.
        /// </summary>
        internal static string ComputeSha256Hex(byte[] value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(value);
            var builder = new StringBuilder(hash.Length * 2);
            for (int index = 0; index < hash.Length; index++)
                builder.Append(hash[index].ToString("x2"));
            return builder.ToString();
        }

        /// <summary>
        /// Rejects null, blank, over-length and padded values; for example " abc" fails because
        /// trimming changes it. A null field name falls back to "Publish field" in the message.
        /// </summary>
        private static void RequirePublishText(string value, string field, int maximumCharacters)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                value.Length > maximumCharacters || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
                throw new InvalidDataException(
                    (field ?? "Publish field") + " is missing or outside the supported range.");
        }

        /// <summary>Lists deployments for a license along with per-device apply status. Returns null on failure.</summary>
        public async Task<List<DeploymentSummary>> ListDeploymentsAsync(string licenseKey, string deviceId, CancellationToken ct = default)
        {
            // The same lease rule as the device snapshot applies: without it the method returns
            // null and sends nothing.
            if (!TryResolveFleetManagementActor(out string actingUsername, out _)) return null;
            string body = BuildAdminBody(licenseKey, deviceId, actingUsername: actingUsername, afterUnix: null, limit: null);
            string envelope = await PostSealedJsonAsync("/v1/fleet/updates/deployments", body, ct).ConfigureAwait(false);
            // Transport failure and a reply with ok not true both give null.
            if (string.IsNullOrEmpty(envelope) || !ReadBool(envelope, "ok")) return null;
            var list = new List<DeploymentSummary>();
            // The deployments array is located and walked with the same text scan as the device
            // snapshot.
            int arrIdx = envelope.IndexOf("\"deployments\"", StringComparison.Ordinal);
            if (arrIdx < 0) return list;
            int arrOpen = envelope.IndexOf('[', arrIdx);
            if (arrOpen < 0) return list;
            int arrClose = MatchBracket(envelope, arrOpen);
            if (arrClose < 0) return list;
            int cursor = arrOpen + 1;
            while (cursor < arrClose)
            {
                int objOpen = envelope.IndexOf('{', cursor);
                if (objOpen < 0 || objOpen >= arrClose) break;
                int objClose = MatchBrace(envelope, objOpen);
                if (objClose < 0 || objClose > arrClose) break;
                string obj = envelope.Substring(objOpen, objClose - objOpen + 1);
                // Mandatory and Active come out false when their keys are missing, and numeric
                // fields default to 0.
                var d = new DeploymentSummary
                {
                    DeploymentId = ReadString(obj, "deployment_id"),
                    Channel = ReadString(obj, "channel"),
                    Version = ReadString(obj, "version"),
                    SizeBytes = ReadLong(obj, "size_bytes") ?? 0,
                    PublishedUnix = ReadLong(obj, "published_unix") ?? 0,
                    Mandatory = ReadBool(obj, "mandatory"),
                    TargetMode = ReadString(obj, "target_mode"),
                    Active = ReadBool(obj, "active"),
                };
                // nested statuses array
                int stIdx = obj.IndexOf("\"statuses\"", StringComparison.Ordinal);
                // The statuses key is searched only inside this deployment's own object text, so
                // each deployment collects only its own device statuses.
                if (stIdx >= 0)
                {
                    int stOpen = obj.IndexOf('[', stIdx);
                    int stClose = stOpen >= 0 ? MatchBracket(obj, stOpen) : -1;
                    // The status list is parsed only when a matching ']' follows the '[';
                    // otherwise the deployment is kept with no statuses.
                    if (stOpen >= 0 && stClose > stOpen)
                    {
                        int stCur = stOpen + 1;
                        while (stCur < stClose)
                        {
                            int so = obj.IndexOf('{', stCur);
                            if (so < 0 || so >= stClose) break;
                            int sc = MatchBrace(obj, so);
                            // A malformed status object stops status parsing, but the deployment
                            // and any statuses already read are kept.
                            if (sc < 0 || sc > stClose) break;
                            // This local named sb holds one status object's text, not a
                            // StringBuilder.
                            string sb = obj.Substring(so, sc - so + 1);
                            d.Statuses.Add(new DeploymentDeviceStatus
                            {
                                Device = ReadString(sb, "device"),
                                Status = ReadString(sb, "status"),
                                Detail = ReadString(sb, "detail"),
                                UpdatedUnix = ReadLong(sb, "updated_unix") ?? 0,
                            });
                            stCur = sc + 1;
                        }
                    }
                }
                // The deployment is added whether or not its statuses array was present or well
                // formed.
                list.Add(d);
                cursor = objClose + 1;
            }
            return list;
        }

        /// <summary>Claims (or refreshes) local-network master for the given device. Returns null on failure.</summary>
        public async Task<LanMasterInfo> LanMasterClaimAsync(
            string licenseKey, string deviceId, string hwid,
            string subnetId, string subnetPrefix, string routerMac, string gatewayIp,
            string machine, CancellationToken ct = default)
        {
            // Claiming needs no management lease; the body carries the network identity fields,
            // and alertReason is null, so that field is left out.
            string body = BuildLanMasterBody(licenseKey, deviceId, hwid, subnetId, subnetPrefix, routerMac, gatewayIp, machine, alertReason: null);
            string envelope = await PostSealedJsonAsync("/v1/lan/master/claim", body, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(envelope)) return null;
            // ParseLanMaster returns null when the reply's ok flag is not true, or when reading
            // the reply throws.
            return ParseLanMaster(envelope, expectGranted: true);
        }

        /// <summary>Sends a master heartbeat for the subnet; Granted reflects the server's ok flag.</summary>
        public async Task<LanMasterInfo> LanMasterHeartbeatAsync(
            string licenseKey, string deviceId, string subnetId, string routerMac, string alertReason,
            CancellationToken ct = default)
        {
            // A heartbeat sends empty hwid, prefix, gateway and machine values; a null alertReason
            // leaves the alert field out of the body.
            string body = BuildLanMasterBody(licenseKey, deviceId, hwid: "", subnetId, subnetPrefix: "", routerMac, gatewayIp: "", machine: "", alertReason);
            string envelope = await PostSealedJsonAsync("/v1/lan/master/heartbeat", body, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(envelope)) return null;
            // Only the ok flag is read, so every other field of the returned info keeps its
            // default.
            return new LanMasterInfo { Granted = ReadBool(envelope, "ok") };
        }

        /// <summary>Query the current master for this subnet (non-mutating).</summary>
        public async Task<LanMasterInfo> LanMasterQueryAsync(
            string licenseKey, string deviceId, string subnetId, string hwid,
            CancellationToken ct = default)
        {
            // A query sends hwid and subnet but empty router, gateway, prefix and machine values.
            string body = BuildLanMasterBody(licenseKey, deviceId, hwid, subnetId, subnetPrefix: "", routerMac: "", gatewayIp: "", machine: "", alertReason: null);
            string envelope = await PostSealedJsonAsync("/v1/lan/master/query", body, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(envelope)) return null;
            // Granted is read from the reply's granted key here as well.
            return ParseLanMaster(envelope, expectGranted: false);
        }

        /// <summary>Releases the master claim if held by the given device.</summary>
        public async Task<bool> LanMasterReleaseAsync(
            string licenseKey, string deviceId, string subnetId,
            CancellationToken ct = default)
        {
            // The release body carries only the key, device, token and subnet, along with empty
            // network fields.
            string body = BuildLanMasterBody(licenseKey, deviceId, hwid: "", subnetId, subnetPrefix: "", routerMac: "", gatewayIp: "", machine: "", alertReason: null);
            string envelope = await PostSealedJsonAsync("/v1/lan/master/release", body, ct).ConfigureAwait(false);
            // False covers both an empty reply and a server refusal.
            return !string.IsNullOrEmpty(envelope) && ReadBool(envelope, "ok");
        }

        /// <summary>
        /// Null arguments become empty strings, except alertReason, whose field is left out
        /// entirely when it is null; the current device token is always included.
        /// </summary>
        private string BuildLanMasterBody(string licenseKey, string deviceId, string hwid,
            string subnetId, string subnetPrefix, string routerMac, string gatewayIp, string machine,
            string alertReason)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"v\":1,");
            sb.Append("\"key\":").Append(JsonString(licenseKey ?? "")).Append(',');
            sb.Append("\"device\":").Append(JsonString(deviceId ?? "")).Append(',');
            sb.Append("\"token\":").Append(JsonString(RequireCurrentDeviceToken())).Append(',');
            sb.Append("\"hwid\":").Append(JsonString(hwid ?? "")).Append(',');
            sb.Append("\"subnet_id\":").Append(JsonString(subnetId ?? "")).Append(',');
            sb.Append("\"subnet_prefix\":").Append(JsonString(subnetPrefix ?? "")).Append(',');
            sb.Append("\"router_mac\":").Append(JsonString(routerMac ?? "")).Append(',');
            sb.Append("\"gateway_ip\":").Append(JsonString(gatewayIp ?? "")).Append(',');
            sb.Append("\"machine\":").Append(JsonString(machine ?? "")).Append(',');
            if (alertReason != null) sb.Append("\"alert_reason\":").Append(JsonString(alertReason)).Append(',');
            sb.Append("\"nonce\":").Append(JsonString(Convert.ToBase64String(Guid.NewGuid().ToByteArray()))).Append(',');
            // The cast truncates fractional seconds since the Unix epoch.
            sb.Append("\"ts\":").Append((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            sb.Append('}');
            return sb.ToString();
        }

        private LanMasterInfo ParseLanMaster(string json, bool expectGranted)
        {
            // Any exception while reading the reply turns into null instead of reaching the
            // caller.
            try
            {
                if (!ReadBool(json, "ok")) return null;
                var info = new LanMasterInfo();
                info.Granted = expectGranted ? ReadBool(json, "granted") : ReadBool(json, "granted");
                info.IsRefresh = ReadBool(json, "is_refresh");
                info.HasMaster = ReadBool(json, "has_master");
                info.Reason = ReadString(json, "reason") ?? "";
                // The quoted key with its closing quote matches only a key named exactly master,
                // not master_device_id or has_master.
                int masterOpen = json.IndexOf("\"master\"", StringComparison.Ordinal);
                if (masterOpen >= 0)
                {
                    int objStart = json.IndexOf('{', masterOpen);
                    if (objStart >= 0)
                    {
                        int objEnd = MatchBrace(json, objStart);
                        // The master fields are filled only when a matching closing brace is
                        // found; otherwise they stay at their defaults while the top-level flags
                        // are kept.
                        if (objEnd > objStart)
                        {
                            string obj = json.Substring(objStart, objEnd - objStart + 1);
                            info.SubnetId        = ReadString(obj, "subnet_id");
                            info.LicenseKey      = ReadString(obj, "license_key");
                            info.MasterDeviceId  = ReadString(obj, "master_device_id");
                            info.MasterMachine   = ReadString(obj, "master_machine");
                            info.RouterMac       = ReadString(obj, "router_mac");
                            info.GatewayIp       = ReadString(obj, "gateway_ip");
                            info.SubnetPrefix    = ReadString(obj, "subnet_prefix");
                            info.ClaimedAtUnix   = ReadLong(obj, "claimed_at_unix") ?? 0;
                            info.LastSeenUnix    = ReadLong(obj, "last_seen_unix") ?? 0;
                        }
                    }
                }
                return info;
            }
            catch { return null; }
        }

        /// <summary>Query the consumer audit ledger. Returns null on any failure (caller should treat as "Audit unavailable").</summary>
        public async Task<List<AuditEntrySummary>> ListAuditAsync(
            string licenseKey, string deviceId, long afterUnix, int limit, CancellationToken ct = default)
        {
            // Audit listing needs the same management lease and returns null without it.
            if (!TryResolveFleetManagementActor(out string actingUsername, out _))
                return null;
            // Both afterUnix and limit are written to the body here, unlike in the snapshot and
            // deployment calls.
            string body = BuildAdminBody(licenseKey, deviceId, actingUsername, afterUnix, limit);
            string envelope = await PostSealedJsonAsync("/v1/audit/list", body, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(envelope)) return null;
            if (!ReadBool(envelope, "ok")) return null;

            var list = new List<AuditEntrySummary>();
            // A missing entries key or an unbalanced array gives an empty list rather than null.
            int entriesIdx = envelope.IndexOf("\"entries\"", StringComparison.Ordinal);
            if (entriesIdx < 0) return list;
            int arrOpen = envelope.IndexOf('[', entriesIdx);
            if (arrOpen < 0) return list;
            int arrClose = MatchBracket(envelope, arrOpen);
            if (arrClose < 0) return list;

            int cursor = arrOpen + 1;
            while (cursor < arrClose)
            {
                int objOpen = envelope.IndexOf('{', cursor);
                if (objOpen < 0 || objOpen >= arrClose) break;
                int objClose = MatchBrace(envelope, objOpen);
                if (objClose < 0 || objClose > arrClose) break;
                string obj = envelope.Substring(objOpen, objClose - objOpen + 1);
                // Each field tries the capitalised key first and then the lower-case or snake-case
                // key; At defaults to 0, and Extra is read only from the capitalised key.
                list.Add(new AuditEntrySummary
                {
                    EventId  = ReadString(obj, "EventId") ?? ReadString(obj, "event_id"),
                    At       = ReadLong(obj, "At") ?? ReadLong(obj, "at") ?? 0,
                    DeviceId = ReadString(obj, "DeviceId") ?? ReadString(obj, "device"),
                    Username = ReadString(obj, "Username") ?? ReadString(obj, "username"),
                    Kind     = ReadString(obj, "Kind") ?? ReadString(obj, "kind"),
                    Message  = ReadString(obj, "Message") ?? ReadString(obj, "message"),
                    Extra    = ReadStringDictionaryPublic(obj, "Extra"),
                });
                cursor = objClose + 1;
            }
            return list;
        }

        /// <summary>
        /// Fetches one cursor page of audit entries and rejects a malformed page, returning null
        /// rather than a partial list.
        /// </summary>
        public async Task<AuditPage> ListAuditPageAsync(
            string licenseKey, string deviceId, string cursor, int limit,
            CancellationToken ct = default)
        {
            if (!TryResolveFleetManagementActor(out string actingUsername, out _)) return null;
            // A null cursor is sent as an empty string, so the cursor field is always present in
            // the body.
            string body = BuildAdminBody(
                licenseKey, deviceId, actingUsername, afterUnix: null, limit: limit, nothing: null,
                cursor: cursor ?? string.Empty);
            string envelope = await PostSealedJsonAsync(
                "/v1/audit/list", body, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(envelope) || !ReadBool(envelope, "ok")) return null;
            string next = ReadString(envelope, "next_cursor");
            // A reply without next_cursor yields null for the whole page, even when entries are
            // present.
            if (next == null) return null;
            var page = new AuditPage
            {
                NextCursor = next,
                HasMore = ReadBool(envelope, "has_more")
            };

            int entriesIdx = envelope.IndexOf("\"entries\"", StringComparison.Ordinal);
            // A missing entries key still returns the page with its cursor and has_more flag but
            // no entries.
            if (entriesIdx < 0) return page;
            int arrOpen = envelope.IndexOf('[', entriesIdx);
            // Once the entries key is found, a missing or unbalanced array makes the whole page
            // null, unlike ListAuditAsync.
            if (arrOpen < 0) return null;
            int arrClose = MatchBracket(envelope, arrOpen);
            if (arrClose < 0) return null;

            int index = arrOpen + 1;
            while (index < arrClose)
            {
                int objOpen = envelope.IndexOf('{', index);
                if (objOpen < 0 || objOpen >= arrClose) break;
                int objClose = MatchBrace(envelope, objOpen);
                // An object that runs past the array end discards the entries already collected
                // and returns null.
                if (objClose < 0 || objClose > arrClose) return null;
                string obj = envelope.Substring(objOpen, objClose - objOpen + 1);
                string eventId = ReadString(obj, "EventId")
                    ?? ReadString(obj, "event_id");
                // Each event id must be exactly 64 characters long; its characters are not
                // checked.
                if (string.IsNullOrEmpty(eventId) || eventId.Length != 64) return null;
                page.Entries.Add(new AuditEntrySummary
                {
                    EventId = eventId,
                    At = ReadLong(obj, "At") ?? ReadLong(obj, "at") ?? 0,
                    DeviceId = ReadString(obj, "DeviceId") ?? ReadString(obj, "device"),
                    Username = ReadString(obj, "Username") ?? ReadString(obj, "username"),
                    Kind = ReadString(obj, "Kind") ?? ReadString(obj, "kind"),
                    Message = ReadString(obj, "Message") ?? ReadString(obj, "message"),
                    Extra = ReadStringDictionaryPublic(obj, "Extra"),
                });
                // The entry cap is the limit clamped to the range 1 to 200. For example, limit 0
                // allows one entry, so a second gives null; limit 500 allows 200, so a 201st gives
                // null.
                if (page.Entries.Count > Math.Min(Math.Max(limit, 1), 200)) return null;
                index = objClose + 1;
            }
            return page;
        }

        /// <summary>
        /// Writes the fixed fields in order; afterUnix, cursor and limit appear only when they have
        /// a value; the nonce and timestamp always come last.
        /// </summary>
        private string BuildAdminBody(string licenseKey, string deviceId,
            string actingUsername, long? afterUnix, int? limit, string nothing = null,
            string cursor = null)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"v\":1,");
            sb.Append("\"key\":").Append(JsonString(licenseKey)).Append(',');
            sb.Append("\"device\":").Append(JsonString(deviceId)).Append(',');
            sb.Append("\"token\":").Append(JsonString(RequireCurrentDeviceToken())).Append(',');
            // A null acting username is sent as an empty string.
            sb.Append("\"acting_username\":").Append(JsonString(actingUsername ?? "")).Append(',');
            if (afterUnix.HasValue) sb.Append("\"after_unix\":").Append(afterUnix.Value).Append(',');
            if (cursor != null) sb.Append("\"cursor\":").Append(JsonString(cursor)).Append(',');
            // The limit is written as given; clamping happens only when ListAuditPageAsync checks
            // the reply.
            if (limit.HasValue) sb.Append("\"limit\":").Append(limit.Value).Append(',');
            sb.Append("\"nonce\":").Append(JsonString(Convert.ToBase64String(Guid.NewGuid().ToByteArray()))).Append(',');
            sb.Append("\"ts\":").Append((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// These wrappers give other code the private JSON read and escape helpers unchanged.
        /// </summary>
        public static bool ReadBoolPublic(string json, string key) => ReadBool(json, key);
        public static long? ReadLongPublic(string json, string key) => ReadLong(json, key);
        public static string ReadStringPublic(string json, string key) => ReadString(json, key);
        public static string JsonStringPublic(string s) => JsonString(s);
    }
}
