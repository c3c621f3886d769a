/*
 * Builds, sends and checks the JSON requests that manage fleet user rows on the license server,
 * and parses the replies. The admin operations (list, upsert, remove) go through UserOpAsync. It
 * builds the body with BuildUserOperationBody and returns the raw JSON only when
 * ValidateUserOperationResponse accepts it; TryParseFleetUserPage then reads list pages. The
 * current-device path first asks the self-binding endpoint, self-enrolls when the device is not
 * bound, and then asks again to confirm the binding. Each request body carries a fresh nonce,
 * which is read back out of the built body and handed to the response validator. List pages are
 * chained by the directory_generation and next_cursor of the previous page.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Identity;

namespace Quarivio.Core
{
    public partial class LicenseClient
    {
        /// <summary>
        /// Parse only the top-level users array and compare its exact canonical
        /// object field set. Nested note/timestamp/role values are never allowed
        /// to create, shadow, or truncate a top-level credential row.
        /// </summary>
        internal static bool TryParseFleetUserPage(
            string json,
            int expectedLimit,
            string expectedDirectoryGeneration,
            string expectedCursor,
            out FleetUserPageResult result,
            out bool directoryChanged)
        {
            // Both outputs are set before any check, so every failing return leaves result null
            // and directoryChanged false.
            result = null;
            directoryChanged = false;
            // Null becomes empty, so a first page is described by two empty strings, which
            // IsValidFleetListContinuation accepts as "no continuation".
            expectedDirectoryGeneration = expectedDirectoryGeneration ?? string.Empty;
            expectedCursor = expectedCursor ?? string.Empty;
            // The limit must lie in 1..FleetUserPageSize. The continuation must be both-or-neither
            // and well formed. Both "ok" and "has_more" must read as booleans before anything else
            // is looked at.
            if (expectedLimit < 1 || expectedLimit > FleetUserPageSize ||
                !IsValidFleetListContinuation(expectedDirectoryGeneration, expectedCursor) ||
                string.IsNullOrEmpty(json) ||
                !TryReadBool(json, "ok", out bool ok) ||
                !TryReadBool(json, "has_more", out bool hasMore))
            {
                return false;
            }
            // A null next_cursor is rejected but an empty one is allowed, because an empty cursor
            // is what a final page and a directory-changed reply must carry.
            string directoryGeneration = ReadString(json, "directory_generation");
            string nextCursor = ReadString(json, "next_cursor");
            if (!IsValidFleetDirectoryGeneration(directoryGeneration) || nextCursor == null)
                return false;

            // The value span is end-exclusive, so its last character sits at
            // usersValueEndExclusive - 1 and must be the ']' that pairs with the opening '['.
            if (!TryFindTopLevelJsonProperty(
                    json,
                    "users",
                    out int usersValueStart,
                    out int usersValueEndExclusive) ||
                usersValueStart >= usersValueEndExclusive ||
                json[usersValueStart] != '[' ||
                json[usersValueEndExclusive - 1] != ']')
            {
                return false;
            }
            int usersCloseIndex = usersValueEndExclusive - 1;
            // The bracket opened at usersValueStart must close exactly at the span's last
            // character; otherwise the span is not one single array.
            if (MatchBracket(json, usersValueStart) != usersCloseIndex)
                return false;

            var users = new System.Collections.Generic.List<FleetUserSummary>();
            // Rows are deduplicated by canonical key with ordinal comparison, so two usernames
            // that normalize to the same key make the whole page fail.
            var normalizedNames = new System.Collections.Generic.HashSet<string>(
                StringComparer.Ordinal);
            // Scans the array one object at a time: the first object takes no comma, and every
            // later one must be preceded by a single comma, with whitespace allowed around it.
            int objectStart = usersValueStart + 1;
            while (objectStart < usersCloseIndex)
            {
                while (objectStart < usersCloseIndex && char.IsWhiteSpace(json[objectStart]))
                    objectStart++;
                // An empty array such as "[]" or "[ ]" ends here with no rows.
                if (objectStart >= usersCloseIndex)
                    break;
                if (users.Count > 0)
                {
                    // After a trailing comma the scan reaches the closing ']', and the '{' check
                    // below rejects the page.
                    if (json[objectStart++] != ',')
                        return false;
                    while (objectStart < usersCloseIndex && char.IsWhiteSpace(json[objectStart]))
                        objectStart++;
                }
                if (json[objectStart] != '{')
                    return false;
                // The matching brace must exist and fall inside the users array; a row that runs
                // past it fails the page.
                int objectEnd = MatchBrace(json, objectStart);
                if (objectEnd < 0 || objectEnd > usersCloseIndex)
                    return false;
                // Fields are read from this row's own substring, so keys in neighbouring rows or
                // elsewhere in the reply cannot fill in a missing value here.
                string rowJson = json.Substring(objectStart, objectEnd - objectStart + 1);
                string username = ReadString(rowJson, "username");
                string boundDevice = ReadString(rowJson, "bound_device") ?? string.Empty;
                string boundHwidPrefix = ReadString(rowJson, "bound_hwid_prefix") ?? string.Empty;
                string note = ReadString(rowJson, "note") ?? string.Empty;
                long? createdUnix = ReadLong(rowJson, "created_unix");
                long? claimedUnix = ReadLong(rowJson, "claimed_unix");
                long? role = ReadLong(rowJson, "role");
                // A row counts as bound when either the device or the hardware prefix is
                // non-empty.
                bool hasBinding =
                    !string.IsNullOrEmpty(boundDevice) ||
                    !string.IsNullOrEmpty(boundHwidPrefix);
                // The username must already be in normalized form and unique by key. The role must
                // be within EndUser..Owner and created_unix positive. A bound row needs valid
                // ASCII fields of at most 128 and 8 characters and a positive claimed_unix; an
                // unbound row needs claimed_unix exactly 0. For example, an unbound row with
                // claimed_unix 5 rejects the page.
                if (!UsernameIdentity.TryNormalize(username, out var normalized, out var canonicalKey) ||
                    !string.Equals(normalized, username, StringComparison.Ordinal) ||
                    !normalizedNames.Add(canonicalKey) ||
                    !role.HasValue ||
                    role.Value < (int)UserRole.EndUser ||
                    role.Value > (int)UserRole.Owner ||
                    !createdUnix.HasValue ||
                    createdUnix.Value <= 0 ||
                    !claimedUnix.HasValue ||
                    claimedUnix.Value < 0 ||
                    hasBinding &&
                    (!IsValidAsciiIdentityField(boundDevice, 128) ||
                     !IsValidAsciiIdentityField(boundHwidPrefix, 8) ||
                     claimedUnix.Value <= 0) ||
                    !hasBinding && claimedUnix.Value != 0 ||
                    !IsValidUtf8Field(note, MaximumFleetUserNoteUtf8Bytes))
                {
                    return false;
                }
                // The count is checked only after a row validates, so with expectedLimit 2 a third
                // valid row fails the whole page rather than being dropped.
                if (users.Count >= expectedLimit)
                    return false;
                users.Add(new FleetUserSummary
                {
                    Username = username,
                    Role = (int)role.Value,
                    BoundDevice = boundDevice,
                    BoundHwidPrefix = boundHwidPrefix,
                    CreatedUnix = createdUnix.Value,
                    ClaimedUnix = claimedUnix.Value,
                    Note = note
                });

                // Scanning resumes right after this row's closing brace, where whitespace, a comma
                // or the array end is expected.
                objectStart = objectEnd + 1;
            }
            // A reply with ok false is accepted only as a directory-changed notice.
            if (!ok)
            {
                // A directory-changed notice must meet all of these: it answers a continuation
                // request (an expected generation was sent), its reason is "directory_changed", it
                // carries a different generation, and it has no rows, no has_more and an empty
                // cursor. Any departure makes the reply malformed.
                bool malformedChange =
                    string.IsNullOrEmpty(expectedDirectoryGeneration) ||
                    !string.Equals(
                        ReadString(json, "reason"),
                        "directory_changed",
                        StringComparison.Ordinal) ||
                    string.Equals(
                        directoryGeneration,
                        expectedDirectoryGeneration,
                        StringComparison.Ordinal) ||
                    users.Count != 0 ||
                    hasMore ||
                    nextCursor.Length != 0;
                if (malformedChange)
                    return false;
                directoryChanged = true;
                // The result carries the new generation with an empty user list and no
                // continuation.
                result = new FleetUserPageResult
                {
                    Users = users,
                    DirectoryGeneration = directoryGeneration,
                    HasMore = false,
                    NextCursor = string.Empty
                };
                return true;
            }
            // A missing limit reads as null, which never equals an int, so it fails the
            // comparison.
            long? pageLimit = ReadLong(json, "limit");
            // On a first page any valid generation is taken. On a continuation the generation must
            // equal the one sent. A page with more to come needs at least one row and a canonical
            // cursor that differs from the cursor just sent; a repeated cursor would ask for the
            // same page again. A final page must carry an empty cursor.
            bool malformedContinuation =
                pageLimit != expectedLimit ||
                (!string.IsNullOrEmpty(expectedDirectoryGeneration) &&
                 !string.Equals(
                     directoryGeneration,
                     expectedDirectoryGeneration,
                     StringComparison.Ordinal)) ||
                (hasMore &&
                 (users.Count == 0 ||
                  !IsCanonicalFleetCursor(nextCursor) ||
                  string.Equals(nextCursor, expectedCursor, StringComparison.Ordinal))) ||
                !hasMore && nextCursor.Length != 0;
            if (malformedContinuation)
                return false;
            result = new FleetUserPageResult
            {
                Users = users,
                DirectoryGeneration = directoryGeneration,
                HasMore = hasMore,
                NextCursor = nextCursor
            };
            return true;
        }

        /// <summary>
        /// Validate the exact 128-bit generation token used by the fleet store.
        /// </summary>
        internal static bool IsValidFleetDirectoryGeneration(string value)
        {
            // The length must equal FleetDirectoryGenerationCharacters exactly.
            if (string.IsNullOrEmpty(value) ||
                value.Length != FleetDirectoryGenerationCharacters)
            {
                return false;
            }
            // Only lowercase hex digits pass, so a token with 'A'..'F' is rejected even though it
            // means the same value.
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (!((character >= '0' && character <= '9') ||
                      (character >= 'a' && character <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validate the exact opaque continuation carried by a fleet page.
        /// </summary>
        internal static bool IsCanonicalFleetCursor(string value)
        {
            // Unpadded base64 never leaves a remainder of 1 when the length is divided by 4, since
            // a single leftover character encodes less than a byte; such lengths are rejected
            // before decoding.
            if (string.IsNullOrEmpty(value) ||
                value.Length > MaximumFleetCursorCharacters ||
                value.Length % 4 == 1)
            {
                return false;
            }
            // Only the base64url alphabet is allowed, and '=' padding is not, so the cursor must
            // arrive unpadded.
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (!((character >= 'A' && character <= 'Z') ||
                      (character >= 'a' && character <= 'z') ||
                      (character >= '0' && character <= '9') ||
                      character == '-' ||
                      character == '_'))
                {
                    return false;
                }
            }
            byte[] tokenBytes = null;
            try
            {
                // Maps back to the standard alphabet and restores padding. A 6-character cursor
                // gets (4 - 2) % 4 = 2 '=' characters, and an 8-character one gets none.
                string standard = value.Replace('-', '+').Replace('_', '/');
                int padding = (4 - standard.Length % 4) % 4;
                standard += new string('=', padding);
                tokenBytes = Convert.FromBase64String(standard);
                // The decoded token must be between 1 and 256 bytes.
                if (tokenBytes.Length < 1 ||
                    tokenBytes.Length > 256)
                {
                    return false;
                }
                // Re-encoding the decoded bytes and comparing them ordinally to the input accepts
                // only one spelling for a given byte sequence.
                string canonicalBody = Convert.ToBase64String(tokenBytes)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
                if (!string.Equals(canonicalBody, value, StringComparison.Ordinal))
                    return false;
                // The bytes must be strict UTF-8 text that is a username equal to its own
                // canonical key. Bad base64 or bad UTF-8 surfaces as one of the two caught
                // exceptions and yields false.
                string username = StrictUtf8.GetString(tokenBytes);
                return UsernameIdentity.TryNormalize(
                           username,
                           out _,
                           out string canonicalKey) &&
                       string.Equals(username, canonicalKey, StringComparison.Ordinal);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            finally
            {
                // The finally block zeroes the decoded bytes on every exit path, including the
                // early returns and the caught exceptions.
                if (tokenBytes != null)
                    Array.Clear(tokenBytes, 0, tokenBytes.Length);
            }
        }

        /// <summary>
        /// A caller must supply all pagination fields together or omit all of them.
        /// A partial/mixed page would otherwise present an undefined snapshot.
        /// </summary>
        private static bool IsValidFleetListContinuation(
            string directoryGeneration,
            string cursor)
        {
            // Both empty means a first-page request and is valid. Exactly one present is invalid.
            // When both are present, each must pass its own format check.
            bool hasGeneration = !string.IsNullOrEmpty(directoryGeneration);
            bool hasCursor = !string.IsNullOrEmpty(cursor);
            return hasGeneration == hasCursor &&
                   (!hasGeneration ||
                    IsValidFleetDirectoryGeneration(directoryGeneration) &&
                    IsCanonicalFleetCursor(cursor));
        }

        /// <summary>
        /// Admin-authenticated insert/replace of one fleet row. Username must be a
        /// canonical UTF-8 credential identity; all other fields follow the
        /// endpoint's existing metadata rules.
        /// </summary>
        public async Task<(bool ok, string reason)> UpsertFleetUserAsAdminAsync(
            string licenseKey,
            string deviceId,
            string actingUsername,
            string username,
            int role,
            string note,
            CancellationToken ct = default)
        {
            // The out parameter overwrites the caller's actingUsername, so the resolved actor, not
            // the argument, is what gets sent.
            if (!TryResolveFleetManagementActor(out actingUsername, out string actorReason))
                return (false, actorReason);
            // The role is checked before any network work. BuildUserOperationBody would throw for
            // the same case, and it runs outside UserOpAsync's try block, so this check turns that
            // case into a returned reason.
            if (role < (int)UserRole.EndUser || role > (int)UserRole.Owner)
                return (false, "role is outside the supported range");
            // hwid is passed as null because the upsert contract in BuildUserOperationBody forbids
            // it. The username and note are checked there.
            string resp = await UserOpAsync("/v1/users/upsert", licenseKey, deviceId,
                username, role, note, null, actingUsername, ct).ConfigureAwait(false);
            // UserOpAsync returns null for every failure (no server URL, HTTP error, wrong media
            // type, failed validation, a caught exception), so all of them are reported with this
            // one reason.
            if (string.IsNullOrEmpty(resp))
                return (false, "server unreachable");
            // ValidateUserOperationResponse has already required "ok" to read as a boolean, so
            // both true and false replies reach this line.
            return (ReadBool(resp, "ok"), ReadString(resp, "reason"));
        }

        /// <summary>
        /// If the logged-in local username already owns this device's fleet row, ensure the
        /// local identity metadata matches it. A different bound username is a hard mismatch.
        /// Unbound devices self-enroll only their already authenticated local username.
        /// </summary>
        internal async Task<(bool ok, string reason, UserRole role)> EnsureCurrentDeviceFleetBindingAsync(
            string licenseKey,
            string deviceId,
            string username,
            CancellationToken ct = default)
        {
            // The normalized name replaces the argument, and every later comparison uses it. The
            // third out value is discarded.
            if (!UsernameIdentity.TryNormalize(username, out username, out string reason))
                return (false, "authenticated local username is unavailable", default(UserRole));

            CurrentDeviceBindingResult current =
                await CurrentDeviceBindingOpAsync(licenseKey, deviceId, ct).ConfigureAwait(false);
            // Only a Bound result returns here. A null, Unbound or Recovery result falls through
            // to self-enrollment.
            if (current != null && current.Status == CurrentDeviceBindingStatus.Bound)
            {
                // Ordinal comparison of normalized names: any difference, including case that
                // normalization keeps, is a mismatch.
                return string.Equals(current.Username, username, StringComparison.Ordinal)
                    ? (true, "OK", current.Role)
                    : (false, "device is bound to a different local identity", default(UserRole));
            }

            (bool ok, string reason) bind =
                await SelfEnrollCurrentDeviceEndUserAsync(
                    licenseKey,
                    deviceId,
                    username,
                    ct).ConfigureAwait(false);
            // An enrollment failure returns the enroll reason unchanged, with the default role.
            if (!bind.ok)
                return (false, bind.reason, default(UserRole));

            // Looks the binding up again so the returned role comes from the server's recorded
            // row, not from the enrollment reply, and so an enroll that reported success without
            // binding this username is caught.
            CurrentDeviceBindingResult reloaded =
                await CurrentDeviceBindingOpAsync(licenseKey, deviceId, ct).ConfigureAwait(false);
            if (reloaded == null ||
                reloaded.Status != CurrentDeviceBindingStatus.Bound ||
                !string.Equals(reloaded.Username, username, StringComparison.Ordinal))
            {
                // Prefers the lookup's own reason code, falling back to a fixed message when the
                // lookup returned null.
                return (false, reloaded?.Reason ?? "fleet binding verification failed", default(UserRole));
            }
            return (true, "OK", reloaded.Role);
        }

        /// <summary>
        /// Posts a self-enroll request and reduces the outcome to (ok, reason). Every failure
        /// except caller cancellation becomes false with a fixed reason, or with the reason the
        /// server gave for a rejection.
        /// </summary>
        private async Task<(bool ok, string reason)> SelfEnrollCurrentDeviceEndUserAsync(
            string licenseKey,
            string deviceId,
            string username,
            CancellationToken ct)
        {
            string baseUrl = LicenseConfig.GetActiveLicenseServerUrl();
            if (string.IsNullOrEmpty(baseUrl))
                return (false, "license server unavailable");
            try
            {
                // Building the body can throw InvalidDataException for bad inputs. Because it sits
                // inside the try, the general catch turns that into a failure result.
                string body = BuildSelfEnrollmentBody(
                    licenseKey,
                    deviceId,
                    RequireCurrentDeviceToken(),
                    username);
                // The nonce generated inside the body is read back so the response can be checked
                // for echoing it.
                string requestNonce = ReadString(body, "nonce");
                Uri endpointUri = BuildLicenseAuthorityEndpoint(baseUrl, "/v1/users/self-enroll");
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var request = new HttpRequestMessage(HttpMethod.Post, endpointUri))
                {
                    request.Content = content;
                    using (HttpResponseMessage resp =
                           await SendBoundedLicenseResponseAsync(
                               _http,
                               request,
                               ConsumerMaxResponseBytes,
                               ct).ConfigureAwait(false))
                    {
                        // A non-success status or a non-JSON media type is rejected before the
                        // body is read.
                        if (!resp.IsSuccessStatusCode)
                            return (false, "self-enrollment request failed");
                        if (!string.Equals(
                                resp.Content.Headers.ContentType?.MediaType,
                                "application/json",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return (false, "self-enrollment response was not trusted JSON");
                        }
                        // The body is read with the same byte cap used for sending, so an
                        // oversized reply fails rather than being buffered.
                        byte[] responseBytes =
                            await ReadBoundedResponseBodyAsync(
                                resp.Content,
                                ConsumerMaxResponseBytes,
                                ct).ConfigureAwait(false);
                        // StrictUtf8 decoding means invalid UTF-8 throws and ends in the general
                        // catch.
                        string json = StrictUtf8.GetString(responseBytes);
                        return ParseSelfEnrollmentResponse(json, requestNonce, UnixNow());
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from the caller's token is rethrown. Other cancellations, such
                // as a timeout, count as ordinary failures.
                throw;
            }
            catch (Exception ex)
            {
                // A logging failure is swallowed so the method still returns its fixed failure
                // reason.
                try { EventLogger.Instance.Warning("License", "Device self-enrollment error: " + ex.Message); }
                catch { }
                return (false, "device self-enrollment failed");
            }
        }

        /// <summary>
        /// Each input is checked first and throws InvalidDataException when bad. The JSON is then
        /// written by hand in a fixed field order, with every string value passed through
        /// JsonString. The nonce is new on each call and ts is the current Unix time at build time.
        /// </summary>
        internal static string BuildSelfEnrollmentBody(
            string licenseKey,
            string deviceId,
            string token,
            string username)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new InvalidDataException("License key is required.");
            if (!IsValidAsciiIdentityField(deviceId, 128))
                throw new InvalidDataException("Device identity is invalid.");
            if (!IsValidConsumerToken(token))
                throw new InvalidDataException("Device token is unavailable or invalid.");
            if (!UsernameIdentity.IsCanonicalDisplayName(username))
                throw new InvalidDataException("Authenticated username is invalid.");

            var b = new StringBuilder();
            b.Append('{');
            b.Append("\"v\":").Append(4).Append(',');
            b.Append("\"op\":\"/v1/users/self-enroll\",");
            b.Append("\"key\":").Append(JsonString(licenseKey)).Append(',');
            b.Append("\"device\":").Append(JsonString(deviceId)).Append(',');
            b.Append("\"token\":").Append(JsonString(token)).Append(',');
            b.Append("\"username\":").Append(JsonString(username)).Append(',');
            b.Append("\"nonce\":").Append(JsonString(NewConsumerNonce())).Append(',');
            b.Append("\"ts\":").Append(UnixNow());
            b.Append('}');
            return b.ToString();
        }

        /// <summary>
        /// Two outcomes are accepted: ok true with status "enrolled", and ok false with status
        /// "enrollment_rejected". Any other pairing is malformed; for example, ok true with
        /// "enrollment_rejected" is not treated as success.
        /// </summary>
        internal static (bool ok, string reason) ParseSelfEnrollmentResponse(
            string json,
            string expectedRequestNonce,
            long nowUnix)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(expectedRequestNonce))
                return (false, "malformed self-enrollment response");
            // The reply must pass the operation, nonce, time and server-nonce checks before "ok"
            // is even read.
            if (!ValidateSelfServiceUserResponseMetadata(
                    json,
                    "/v1/users/self-enroll",
                    expectedRequestNonce,
                    nowUnix) ||
                !TryReadBool(json, "ok", out bool ok))
            {
                return (false, "invalid self-enrollment proof");
            }
            string status = ReadString(json, "status");
            if (ok && string.Equals(status, "enrolled", StringComparison.Ordinal))
                return (true, "OK");
            if (!ok && string.Equals(
                    status,
                    "enrollment_rejected",
                    StringComparison.Ordinal))
            {
                // The server's reason is passed through when present; otherwise a fixed message is
                // used.
                return (false, ReadString(json, "reason") ??
                    "self-enrollment rejected");
            }
            return (false, "malformed self-enrollment response");
        }

        /// <summary>
        /// Admin-authenticated removal of one fleet row.
        /// </summary>
        public async Task<(bool ok, string reason)> RemoveFleetUserAsync(
            string licenseKey,
            string deviceId,
            string actingUsername,
            string username,
            CancellationToken ct = default)
        {
            // As with upsert, the resolved actor replaces the caller's actingUsername.
            if (!TryResolveFleetManagementActor(out actingUsername, out string actorReason))
                return (false, actorReason);
            // Role 0, a null note and a null hwid are sent. The remove contract in
            // BuildUserOperationBody requires the role to equal UserRole.EndUser and both note and
            // hwid to be null.
            string resp = await UserOpAsync("/v1/users/remove", licenseKey, deviceId,
                username, 0, null, null, actingUsername, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(resp))
                return (false, "server unreachable");
            return (ReadBool(resp, "ok"), ReadString(resp, "reason"));
        }

        /// <summary>
        /// Same request pattern as self-enrollment, but each failure becomes a Recovery result
        /// carrying a short reason code instead of a tuple.
        /// </summary>
        private async Task<CurrentDeviceBindingResult> CurrentDeviceBindingOpAsync(
            string licenseKey,
            string deviceId,
            CancellationToken ct)
        {
            string baseUrl = LicenseConfig.GetActiveLicenseServerUrl();
            if (string.IsNullOrEmpty(baseUrl))
                return CurrentDeviceBindingResult.Recovery("license_server_unavailable");
            try
            {
                string body = BuildCurrentDeviceBindingBody(
                    licenseKey,
                    deviceId,
                    RequireCurrentDeviceToken());
                string requestNonce = ReadString(body, "nonce");
                Uri endpointUri = BuildLicenseAuthorityEndpoint(baseUrl, "/v1/users/self-binding");
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var request = new HttpRequestMessage(HttpMethod.Post, endpointUri))
                {
                    request.Content = content;
                    using (HttpResponseMessage resp =
                           await SendBoundedLicenseResponseAsync(
                               _http,
                               request,
                               ConsumerMaxResponseBytes,
                               ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                            return CurrentDeviceBindingResult.Recovery("binding_lookup_failed");
                        if (!string.Equals(
                                resp.Content.Headers.ContentType?.MediaType,
                                "application/json",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return CurrentDeviceBindingResult.Recovery("untrusted_binding_response");
                        }
                        byte[] responseBytes =
                            await ReadBoundedResponseBodyAsync(
                                resp.Content,
                                ConsumerMaxResponseBytes,
                                ct).ConfigureAwait(false);
                        string json = StrictUtf8.GetString(responseBytes);
                        return ParseCurrentDeviceBindingResponse(json, requestNonce, UnixNow());
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from the caller's token escapes; any other exception is logged
                // and mapped to a Recovery code.
                throw;
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("License", "Current-device user binding error: " + ex.Message); }
                catch { }
                return CurrentDeviceBindingResult.Recovery("binding_lookup_failed");
            }
        }

        /// <summary>
        /// Checks run in layers: the response metadata, then a boolean "ok", then a status that
        /// must agree with ok and with the fields present. The first layer that fails picks the
        /// Recovery code.
        /// </summary>
        internal static CurrentDeviceBindingResult ParseCurrentDeviceBindingResponse(
            string json,
            string expectedRequestNonce,
            long nowUnix)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrWhiteSpace(expectedRequestNonce))
                return CurrentDeviceBindingResult.Recovery("malformed_binding_response");
            if (!ValidateSelfServiceUserResponseMetadata(
                    json,
                    "/v1/users/self-binding",
                    expectedRequestNonce,
                    nowUnix))
            {
                return CurrentDeviceBindingResult.Recovery("invalid_binding_proof");
            }
            if (!TryReadBool(json, "ok", out bool ok))
                return CurrentDeviceBindingResult.Recovery("malformed_binding_response");
            string status = ReadString(json, "status");
            // A not-ok reply is accepted only with status "recovery_required". Its server reason,
            // or a fixed code when none is given, becomes the Recovery reason.
            if (!ok)
            {
                if (!string.Equals(
                        status,
                        "recovery_required",
                        StringComparison.Ordinal))
                {
                    return CurrentDeviceBindingResult.Recovery("malformed_binding_response");
                }
                return CurrentDeviceBindingResult.Recovery(
                    ReadString(json, "reason") ?? "binding_lookup_failed");
            }
            if (string.Equals(status, "unbound", StringComparison.Ordinal))
            {
                // An "unbound" reply that still carries a username or a role contradicts itself
                // and is not taken as unbound.
                if (ReadString(json, "username") != null ||
                    ReadLong(json, "role").HasValue)
                {
                    return CurrentDeviceBindingResult.Recovery(
                        "contradictory_binding_response");
                }
                return CurrentDeviceBindingResult.Unbound();
            }
            // Any status other than "bound" is malformed at this point.
            if (!string.Equals(status, "bound", StringComparison.Ordinal))
                return CurrentDeviceBindingResult.Recovery("malformed_binding_response");

            string username = ReadString(json, "username");
            // The bound username must be in canonical display form, and the role must lie in
            // EndUser..Owner.
            if (!UsernameIdentity.IsCanonicalDisplayName(username))
                return CurrentDeviceBindingResult.Recovery("malformed_binding_identity");
            long? role = ReadLong(json, "role");
            if (!role.HasValue ||
                role.Value < (int)UserRole.EndUser ||
                role.Value > (int)UserRole.Owner)
            {
                return CurrentDeviceBindingResult.Recovery("malformed_binding_role");
            }
            // The role is already known to be in range, so casting through byte into UserRole
            // keeps its value.
            return CurrentDeviceBindingResult.Bound(
                username,
                (UserRole)(byte)role.Value);
        }

        /// <summary>
        /// Same validation and field order as the self-enroll body, without a username.
        /// </summary>
        internal static string BuildCurrentDeviceBindingBody(
            string licenseKey,
            string deviceId,
            string token)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new InvalidDataException("License key is required.");
            if (!IsValidAsciiIdentityField(deviceId, 128))
                throw new InvalidDataException("Device identity is invalid.");
            if (!IsValidConsumerToken(token))
                throw new InvalidDataException("Device token is unavailable or invalid.");

            var b = new StringBuilder();
            b.Append('{');
            b.Append("\"v\":").Append(4).Append(',');
            b.Append("\"op\":\"/v1/users/self-binding\",");
            b.Append("\"key\":").Append(JsonString(licenseKey)).Append(',');
            b.Append("\"device\":").Append(JsonString(deviceId)).Append(',');
            b.Append("\"token\":").Append(JsonString(token)).Append(',');
            b.Append("\"nonce\":").Append(JsonString(NewConsumerNonce())).Append(',');
            b.Append("\"ts\":").Append(UnixNow());
            b.Append('}');
            return b.ToString();
        }

        /// <summary>
        /// ValidateConsumerResponse reports failure by throwing InvalidDataException, which becomes
        /// false here. The server nonce must then decode as base64url and re-encode to exactly the
        /// same text. "ok" is not read here; the callers read it themselves.
        /// </summary>
        internal static bool ValidateSelfServiceUserResponseMetadata(
            string json,
            string expectedOperation,
            string expectedRequestNonce,
            long nowUnix)
        {
            byte[] serverNonceBytes = null;
            try
            {
                ValidateConsumerResponse(
                    json,
                    expectedOperation,
                    expectedRequestNonce,
                    nowUnix);
                string serverNonce = ReadString(json, "server_nonce");
                if (!TryDecodeBase64Url(serverNonce, out serverNonceBytes))
                    return false;
                return string.Equals(
                    Convert.ToBase64String(serverNonceBytes).TrimEnd('=')
                        .Replace('+', '-').Replace('/', '_'),
                    serverNonce,
                    StringComparison.Ordinal);
            }
            catch (InvalidDataException)
            {
                return false;
            }
            finally
            {
                // The decoded server nonce is zeroed on every exit path.
                if (serverNonceBytes != null)
                    Array.Clear(serverNonceBytes, 0, serverNonceBytes.Length);
            }
        }

        /// <summary>
        /// Returns the validated response JSON, or null for every failure except caller
        /// cancellation, which is rethrown.
        /// </summary>
        private async Task<string> UserOpAsync(
            string endpoint,
            string licenseKey,
            string deviceId,
            string username,
            int role,
            string note,
            string hwid,
            string actingUsername,
            CancellationToken ct,
            int listLimit = 0,
            string directoryGeneration = null,
            string cursor = null,
            int listOffset = 0)
        {
            string baseUrl = LicenseConfig.GetActiveLicenseServerUrl();
            // With no configured server URL, null is returned before any body or token is built.
            if (string.IsNullOrEmpty(baseUrl)) return null;
            // The body is built before the try block, so an InvalidDataException from
            // BuildUserOperationBody reaches this method's caller instead of becoming null.
            string body = BuildUserOperationBody(
                endpoint,
                licenseKey,
                deviceId,
                RequireCurrentDeviceToken(),
                username,
                role,
                note,
                hwid,
                actingUsername,
                listLimit,
                directoryGeneration,
                cursor,
                listOffset);
            string requestNonce = ReadString(body, "nonce");
            try
            {
                Uri endpointUri = BuildLicenseAuthorityEndpoint(baseUrl, endpoint);
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var request = new HttpRequestMessage(HttpMethod.Post, endpointUri))
                {
                    request.Content = content;
                    using (HttpResponseMessage resp =
                           await SendBoundedLicenseResponseAsync(
                               _http,
                               request,
                               ConsumerMaxResponseBytes,
                               ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) return null;
                        if (!string.Equals(
                                resp.Content.Headers.ContentType?.MediaType,
                                "application/json",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return null;
                        }
                        byte[] responseBytes =
                            await ReadBoundedResponseBodyAsync(
                                resp.Content,
                                ConsumerMaxResponseBytes,
                                ct).ConfigureAwait(false);
                        string json = StrictUtf8.GetString(responseBytes);
                        // The raw JSON is returned only when the operation, nonce, time,
                        // server-nonce and "ok" checks all pass.
                        return ValidateUserOperationResponse(
                            json,
                            endpoint,
                            requestNonce,
                            UnixNow()) ? json : null;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("License", "UserOp " + endpoint + " error: " + ex.Message); }
                catch { }
                return null;
            }
        }

        internal static string BuildUserOperationBody(
            string endpoint,
            string licenseKey,
            string deviceId,
            string token,
            string username,
            int role,
            string note,
            string hwid,
            string actingUsername,
            int listLimit = 0,
            string directoryGeneration = null,
            string cursor = null,
            int listOffset = 0)
        {
            // Validation throws InvalidDataException and stops before any JSON is written.
            if (string.IsNullOrWhiteSpace(licenseKey))
                throw new InvalidDataException("License key is required.");
            if (!IsValidAsciiIdentityField(deviceId, 128))
                throw new InvalidDataException("Device identity is invalid.");
            if (!IsValidConsumerToken(token))
                throw new InvalidDataException("Device token is unavailable or invalid.");
            // The role is checked for every endpoint, so list and remove must still pass an
            // in-range value.
            if (role < (int)UserRole.EndUser || role > (int)UserRole.Owner)
                throw new InvalidDataException("Fleet user role is outside the supported range.");
            // The endpoint string, compared exactly, selects which field contract applies; any
            // other endpoint throws.
            bool list = string.Equals(endpoint, "/v1/users/list", StringComparison.Ordinal);
            bool remove = string.Equals(endpoint, "/v1/users/remove", StringComparison.Ordinal);
            bool upsert = string.Equals(endpoint, "/v1/users/upsert", StringComparison.Ordinal);
            if (!list && !remove && !upsert)
            {
                throw new InvalidDataException("Fleet user operation endpoint is not supported.");
            }
            // Every supported /v1/users/* operation requires the trusted acting admin.
            if ((list || remove || upsert) &&
                !UsernameIdentity.IsCanonicalDisplayName(actingUsername))
            {
                throw new InvalidDataException(
                    "Privileged fleet user mutations require an authenticated admin username.");
            }
            // A username is optional in general. When one is given it must already be in canonical
            // display form, and the per-endpoint contract below decides whether it is required.
            if (username != null && !UsernameIdentity.IsCanonicalDisplayName(username))
                throw new InvalidDataException("Fleet username is invalid.");
            // A null note is checked as if empty, so leaving the note out always passes the size
            // check.
            if (!IsValidUtf8Field(note ?? string.Empty, MaximumFleetUserNoteUtf8Bytes))
                throw new InvalidDataException("Fleet user note is too large or invalid.");
            // Listing allows no username, note or hwid, and only the EndUser role. Upsert requires
            // a username and forbids hwid, while its note stays optional. Remove requires a
            // username and otherwise matches the list restrictions.
            if (list && (username != null || role != (int)UserRole.EndUser ||
                         note != null || hwid != null) ||
                upsert && (username == null || hwid != null) ||
                remove && (username == null || role != (int)UserRole.EndUser ||
                           note != null || hwid != null))
            {
                throw new InvalidDataException(
                    "Fleet user operation fields do not match the exact endpoint contract.");
            }

            string directoryGenerationValue = directoryGeneration ?? string.Empty;
            string cursorValue = cursor ?? string.Empty;
            if (list)
            {
                // A limit of 0 means the default FleetUserPageSize. The offset must stay 0 because
                // paging works only through the generation and cursor pair.
                if (listLimit == 0)
                    listLimit = FleetUserPageSize;
                if (listLimit < 1 ||
                    listLimit > FleetUserPageSize ||
                    listOffset != 0 ||
                    !IsValidFleetListContinuation(
                        directoryGenerationValue,
                        cursorValue))
                {
                    throw new InvalidDataException("Fleet user pagination is invalid.");
                }
            }
            else if (listLimit != 0 ||
                     listOffset != 0 ||
                     directoryGenerationValue.Length != 0 ||
                     cursorValue.Length != 0)
            {
                throw new InvalidDataException(
                    "Pagination is supported only for fleet user listing.");
            }

            var b = new StringBuilder();
            b.Append('{');
            b.Append("\"v\":").Append(4).Append(',');
            b.Append("\"op\":").Append(JsonString(endpoint)).Append(',');
            b.Append("\"key\":").Append(JsonString(licenseKey)).Append(',');
            b.Append("\"device\":").Append(JsonString(deviceId)).Append(',');
            b.Append("\"token\":").Append(JsonString(token)).Append(',');
            if (username != null)
                b.Append("\"username\":").Append(JsonString(username)).Append(',');
            // The role is always written, even for list and remove, where it equals EndUser.
            b.Append("\"role\":").Append(role).Append(',');
            if (note != null)
                b.Append("\"note\":").Append(JsonString(note)).Append(',');
            if (hwid != null)
                b.Append("\"hwid\":").Append(JsonString(hwid)).Append(',');
            // actingUsername has already passed IsCanonicalDisplayName for every accepted
            // endpoint, so this field is present in each body this method builds.
            if (actingUsername != null)
                b.Append("\"acting_username\":").Append(JsonString(actingUsername)).Append(',');
            if (list)
            {
                b.Append("\"limit\":").Append(listLimit).Append(',');
                // Generation and cursor are written together and only when continuing. A
                // first-page request carries just "limit".
                if (directoryGenerationValue.Length != 0)
                {
                    b.Append("\"directory_generation\":")
                        .Append(JsonString(directoryGenerationValue))
                        .Append(',');
                    b.Append("\"cursor\":").Append(JsonString(cursorValue)).Append(',');
                }
            }
            // The nonce and timestamp come last and are new for each built body, so building the
            // same operation twice gives two different nonces.
            b.Append("\"nonce\":").Append(JsonString(NewConsumerNonce())).Append(',');
            b.Append("\"ts\":").Append(UnixNow());
            b.Append('}');
            return b.ToString();
        }

        internal static bool ValidateUserOperationResponse(
            string json,
            string expectedOperation,
            string expectedRequestNonce,
            long nowUnix)
        {
            byte[] serverNonceBytes = null;
            // Only the three fleet user operations are accepted; any other operation name returns
            // false before the JSON is looked at.
            if (!string.Equals(expectedOperation, "/v1/users/list", StringComparison.Ordinal) &&
                !string.Equals(expectedOperation, "/v1/users/upsert", StringComparison.Ordinal) &&
                !string.Equals(expectedOperation, "/v1/users/remove", StringComparison.Ordinal))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(expectedRequestNonce))
                return false;
            try
            {
                ValidateConsumerResponse(json, expectedOperation, expectedRequestNonce, nowUnix);
                string serverNonce = ReadString(json, "server_nonce");
                if (!TryDecodeBase64Url(serverNonce, out serverNonceBytes))
                    return false;
                // The server nonce must decode to at least 16 bytes, stay within the upper bound,
                // and re-encode to exactly its original text. "ok" must read as a boolean, but its
                // value is left to the caller, so ok false replies also pass.
                return serverNonceBytes.Length >= 16 &&
                       serverNonceBytes.Length <= MaximumPublishDeviceIds &&
                       string.Equals(Convert.ToBase64String(serverNonceBytes).TrimEnd('=')
                           .Replace('+', '-').Replace('/', '_'), serverNonce, StringComparison.Ordinal) &&
                       TryReadBool(json, "ok", out _);
            }
            catch (InvalidDataException)
            {
                return false;
            }
            finally
            {
                // The decoded nonce bytes are zeroed whether validation passed, failed or threw.
                if (serverNonceBytes != null)
                    Array.Clear(serverNonceBytes, 0, serverNonceBytes.Length);
            }
        }
    }
}
