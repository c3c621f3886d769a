/*
 * Fetches and strictly checks an official discovery JSON document, then uses its schema version to
 * decide whether identity traffic may go to the licensing authority and whether a staged migration
 * activation may begin. The hand-written parser moves one shared `ref int cursor` through the
 * text. Each object must have an exact set of property names, with no duplicates, no unknown keys,
 * no empty object and no trailing comma, and every value must equal a fixed literal. Schema 1 or 2
 * is accepted only when it matches the endpoint set found. The migration activation method stores
 * a bootstrap secret, then a token, then a finalization time in settings. Each stored value is
 * read back and confirmed before the next network step. An expired or still-pending activation is
 * aborted and restaged at most once, through a recursive call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using Quarivio.Core.Fleet;
using System.Net.Http;
using System.Runtime.Serialization.Json;

namespace Quarivio.Core
{
    public partial class LicenseClient
    {
        /// <summary>
        /// Starts at `cursor`, where leading whitespace is allowed. Stops with `cursor` just past
        /// the root's closing brace and returns 1 or 2. It does not check what follows the brace;
        /// FetchOfficialDiscoverySchemaAsync refuses trailing content after this returns.
        /// </summary>
        private static int ParseExactOfficialDiscoveryRoot(
            string json,
            ref int cursor)
        {
            BeginExactOfficialDiscoveryObject(json, ref cursor);
            // One ordinal set does two jobs. It rejects repeated names as they are read, and at
            // the end its count proves that every required name appeared. Comparison is
            // case-sensitive, so "Service" and "service" are different names.
            var properties = new HashSet<string>(StringComparer.Ordinal);
            // These stay 0 only if their properties are absent. The seven-property check below
            // rejects that case before the versions are compared.
            int schemaVersion = 0;
            int endpointSetVersion = 0;

            // A do-while loop fits because BeginExactOfficialDiscoveryObject has already rejected
            // "{}", so at least one property follows.
            do
            {
                string property = ReadExactOfficialDiscoveryProperty(json, ref cursor);
                // The duplicate check runs before the value is parsed. A repeated key is refused
                // even when both of its values would be valid.
                if (!properties.Add(property))
                {
                    throw new InvalidDataException(
                        "Official discovery contains a duplicate property.");
                }

                switch (property)
                {
                    case "schema_version":
                        long schema = ReadExactSeatDeletionInteger(
                            json,
                            ref cursor);
                        // Only 1 and 2 get through. A document with schema_version 0 or 3 fails
                        // here, before the endpoint set is compared.
                        if (schema != 1 && schema != 2)
                        {
                            throw new InvalidDataException(
                                "Official discovery schema mismatch.");
                        }

                        // The cast cannot lose information because only 1 or 2 reach this line.
                        schemaVersion = (int)schema;
                        break;
                    case "service":
                        // The value is compared ordinally with a fixed literal. A difference in
                        // case, spacing or wording rejects the whole document.
                        RequireExactOfficialDiscoveryString(
                            json,
                            ref cursor,
                            "Quarivio License Authority");
                        break;
                    // The document must name exactly
                    // LicenseConfig.CanonicalProductionLicenseAuthorityUrl. Any other origin, even
                    // one that differs only by a trailing slash, is refused.
                    case "authority_origin":
                        RequireExactOfficialDiscoveryString(
                            json,
                            ref cursor,
                            LicenseConfig.CanonicalProductionLicenseAuthorityUrl);
                        break;
                    case "protocol_version":
                        // The root protocol must be exactly 4. Any other integer throws.
                        if (ReadExactSeatDeletionInteger(json, ref cursor) != 4)
                        {
                            throw new InvalidDataException(
                                "Official discovery protocol mismatch.");
                        }

                        break;
                    case "transport":
                        // The transport, updates and endpoints values are nested objects. Each is
                        // parsed by its own method, which moves `cursor` past that object's
                        // closing brace.
                        ParseExactOfficialDiscoveryTransport(json, ref cursor);
                        break;
                    case "updates":
                        ParseExactOfficialDiscoveryUpdates(json, ref cursor);
                        break;
                    case "endpoints":
                        endpointSetVersion = ParseExactOfficialDiscoveryEndpoints(
                            json,
                            ref cursor);
                        break;
                    // Unknown properties are rejected, not skipped. A new field in the document
                    // therefore needs a new case here before the client will accept it.
                    default:
                        throw new InvalidDataException(
                            "Official discovery contains an unknown property.");
                }
            } while (MoveToNextExactOfficialDiscoveryProperty(json, ref cursor));

            // Unknown names and duplicates have already thrown. A count of 7 therefore means each
            // of the seven cases above appeared exactly once, in any order.
            if (properties.Count != 7)
            {
                throw new InvalidDataException(
                    "Official discovery property set is incomplete.");
            }
            // Both versions must agree. Schema 1 needs the twelve-endpoint set, and schema 2 needs
            // the thirteen-endpoint set that includes migration_readiness. For example,
            // schema_version 2 with no migration_readiness gives endpointSetVersion 1 and is
            // refused.
            if (!(schemaVersion == 1 && endpointSetVersion == 1) &&
                !(schemaVersion == 2 && endpointSetVersion == 2))
            {
                throw new InvalidDataException(
                    "Official discovery schema and endpoint set mismatch.");
            }

            // IsOfficialMigrationReadinessAdvertisedAsync treats only the value 2 as advertising
            // migration readiness.
            return schemaVersion;
        }

        /// <summary>
        /// Requires a transport object with exactly three properties: https_required, minimum_tls
        /// and local_authority_exposure, each with a fixed value. The method has the same structure
        /// as the root parser.
        /// </summary>
        private static void ParseExactOfficialDiscoveryTransport(
            string json,
            ref int cursor)
        {
            BeginExactOfficialDiscoveryObject(json, ref cursor);
            var properties = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                string property = ReadExactOfficialDiscoveryProperty(json, ref cursor);
                if (!properties.Add(property))
                {
                    throw new InvalidDataException(
                        "Official discovery transport contains a duplicate property.");
                }

                switch (property)
                {
                    case "https_required":
                        // The value must read as true. A false value throws, so a document that
                        // does not require HTTPS is refused.
                        if (!ReadExactSeatDeletionBoolean(json, ref cursor))
                        {
                            throw new InvalidDataException(
                                "Official discovery requires HTTPS.");
                        }

                        break;
                    case "minimum_tls":
                        // The minimum TLS value must be the JSON string "1.2", not the number 1.2.
                        // The number fails the string parse and throws.
                        RequireExactOfficialDiscoveryString(json, ref cursor, "1.2");
                        break;
                    case "local_authority_exposure":
                        RequireExactOfficialDiscoveryString(
                            json,
                            ref cursor,
                            "loopback-only");
                        break;
                    default:
                        throw new InvalidDataException(
                            "Official discovery transport contains an unknown property.");
                }
            } while (MoveToNextExactOfficialDiscoveryProperty(json, ref cursor));

            // Three distinct known names were read, so all three required settings were present
            // exactly once.
            if (properties.Count != 3)
            {
                throw new InvalidDataException(
                    "Official discovery transport is incomplete.");
            }
        }

        /// <summary>
        /// Requires an updates object with exactly three properties, each fixed: protocol_version
        /// 1, the offline signed artifact delivery mode, and publication turned off by default.
        /// </summary>
        private static void ParseExactOfficialDiscoveryUpdates(
            string json,
            ref int cursor)
        {
            BeginExactOfficialDiscoveryObject(json, ref cursor);
            var properties = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                string property = ReadExactOfficialDiscoveryProperty(json, ref cursor);
                if (!properties.Add(property))
                {
                    throw new InvalidDataException(
                        "Official discovery updates contains a duplicate property.");
                }

                switch (property)
                {
                    case "protocol_version":
                        // This protocol_version is separate from the root's value of 4. The nested
                        // object has its own property set, so using the same name at both levels
                        // is not a duplicate.
                        if (ReadExactSeatDeletionInteger(json, ref cursor) != 1)
                        {
                            throw new InvalidDataException(
                                "Official discovery update protocol mismatch.");
                        }

                        break;
                    case "delivery":
                        RequireExactOfficialDiscoveryString(
                            json,
                            ref cursor,
                            "offline-signed-immutable-artifact");
                        break;
                    case "publication_default":
                        RequireExactOfficialDiscoveryString(
                            json,
                            ref cursor,
                            "disabled");
                        break;
                    default:
                        throw new InvalidDataException(
                            "Official discovery updates contains an unknown property.");
                }
            } while (MoveToNextExactOfficialDiscoveryProperty(json, ref cursor));

            if (properties.Count != 3)
            {
                throw new InvalidDataException(
                    "Official discovery updates is incomplete.");
            }
        }

        /// <summary>
        /// Reads the endpoints object and returns 1 for the twelve-endpoint set or 2 for the
        /// thirteen-endpoint set. The root parser ties this result to schema_version.
        /// </summary>
        private static int ParseExactOfficialDiscoveryEndpoints(
            string json,
            ref int cursor)
        {
            BeginExactOfficialDiscoveryObject(json, ref cursor);
            var properties = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                string property = ReadExactOfficialDiscoveryProperty(json, ref cursor);
                if (!properties.Add(property))
                {
                    throw new InvalidDataException(
                        "Official discovery endpoints contains a duplicate property.");
                }

                // The endpoint table also serves as the whitelist. A null result marks the name as
                // unknown, so the document is rejected before its value is read.
                string expected = ExpectedOfficialDiscoveryEndpoint(property);
                if (expected == null)
                {
                    throw new InvalidDataException(
                        "Official discovery endpoints contains an unknown property.");
                }

                // Each endpoint value must equal its fixed path exactly. A differing path or
                // prefix, or a non-string value, throws.
                RequireExactOfficialDiscoveryString(json, ref cursor, expected);
            } while (MoveToNextExactOfficialDiscoveryProperty(json, ref cursor));

            // These are the twelve endpoints that both schemas require. Only migration_readiness
            // is not in this list.
            var schemaVersionOneEndpoints = new[]
            {
                "verify", "info", "heartbeat", "status", "seat_delete",
                "self_binding", "self_enroll", "fleet_discovery",
                "update_pending", "update_status", "customer_dashboard",
                "administrator_console"
            };
            // The parse loop checked the names against the whitelist. This loop checks
            // completeness: every required endpoint must be present.
            for (int index = 0; index < schemaVersionOneEndpoints.Length; index++)
            {
                if (!properties.Contains(schemaVersionOneEndpoints[index]))
                {
                    throw new InvalidDataException(
                        "Official discovery endpoints is incomplete.");
                }
            }

            // All twelve required names are present and only whitelisted names were accepted. A
            // count of 12 without migration_readiness is schema 1, and 13 with it is schema 2.
            if (properties.Count == schemaVersionOneEndpoints.Length &&
                !properties.Contains("migration_readiness"))
            {
                return 1;
            }
            if (properties.Count == schemaVersionOneEndpoints.Length + 1 &&
                properties.Contains("migration_readiness"))
            {
                return 2;
            }

            throw new InvalidDataException(
                "Official discovery endpoints does not match a supported schema.");
        }

        /// <summary>
        /// Maps each of the thirteen accepted endpoint names to the only path it may have, and
        /// returns null for anything else. ParseExactOfficialDiscoveryEndpoints relies on that null
        /// to reject unknown names.
        /// </summary>
        private static string ExpectedOfficialDiscoveryEndpoint(string property)
        {
            switch (property)
            {
                case "verify": return "/v1/license/verify";
                case "info": return "/v1/license/info";
                case "migration_readiness":
                    return "/v1/license/migration/readiness";
                case "heartbeat": return "/v1/license/heartbeat";
                case "status": return "/v1/license/status";
                case "seat_delete": return "/v1/license/seat/delete";
                case "self_binding": return "/v1/users/self-binding";
                case "self_enroll": return "/v1/users/self-enroll";
                case "fleet_discovery": return "/v1/services/discover";
                case "update_pending": return "/v1/updates/pending";
                case "update_status": return "/v1/updates/status";
                case "customer_dashboard": return "/dashboard";
                case "administrator_console": return "/admin/licenses";
                default: return null;
            }
        }

        /// <summary>
        /// Skips whitespace and consumes '{'. It then leaves `cursor` on the first non-whitespace
        /// character inside the object without consuming it. End of input, a missing brace, or an
        /// immediate '}' all throw.
        /// </summary>
        private static void BeginExactOfficialDiscoveryObject(
            string json,
            ref int cursor)
        {
            SkipExactJsonWhitespace(json, ref cursor);
            if (cursor >= json.Length || json[cursor++] != '{')
            {
                throw new InvalidDataException(
                    "Official discovery object is invalid.");
            }

            SkipExactJsonWhitespace(json, ref cursor);
            // This only peeks at the character. On success `cursor` points at the opening quote of
            // the first property name.
            if (cursor >= json.Length || json[cursor] == '}')
            {
                throw new InvalidDataException(
                    "Official discovery object is empty.");
            }
        }

        /// <summary>
        /// Reads one property name and its ':' separator, and returns the name with `cursor` on the
        /// first character of the value. No whitespace is skipped before the name. Its callers,
        /// BeginExactOfficialDiscoveryObject and MoveToNextExactOfficialDiscoveryProperty, both
        /// leave `cursor` on non-whitespace first.
        /// </summary>
        private static string ReadExactOfficialDiscoveryProperty(
            string json,
            ref int cursor)
        {
            string property;
            if (!TryParseJsonString(json, ref cursor, out property))
            {
                throw new InvalidDataException(
                    "Official discovery property name is invalid.");
            }

            // Whitespace is allowed on both sides of the colon, so `"a" : ` is read the same as
            // `"a":`.
            SkipExactJsonWhitespace(json, ref cursor);
            if (cursor >= json.Length || json[cursor++] != ':')
            {
                throw new InvalidDataException(
                    "Official discovery property separator is invalid.");
            }

            SkipExactJsonWhitespace(json, ref cursor);
            return property;
        }

        /// <summary>
        /// Reads the value at `cursor` with TryParseJsonString and requires an ordinal match with
        /// `expected`. A parse failure, such as a number, boolean or object in that position,
        /// throws the same mismatch error.
        /// </summary>
        private static void RequireExactOfficialDiscoveryString(
            string json,
            ref int cursor,
            string expected)
        {
            string value;
            if (!TryParseJsonString(json, ref cursor, out value) ||
                !string.Equals(value, expected, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Official discovery string value mismatch.");
            }
        }

        /// <summary>
        /// Ends one property. After a ',' it returns true with `cursor` on the next name. After a
        /// '}' it consumes the brace and returns false. For `"a":1 , }` the comma is followed by
        /// '}', so it throws for the trailing comma.
        /// </summary>
        private static bool MoveToNextExactOfficialDiscoveryProperty(
            string json,
            ref int cursor)
        {
            SkipExactJsonWhitespace(json, ref cursor);
            if (cursor >= json.Length)
            {
                // Input that ends before a separator or closing brace is a truncated document, not
                // an empty tail.
                throw new InvalidDataException(
                    "Official discovery object is truncated.");
            }

            if (json[cursor] == ',')
            {
                cursor++;
                SkipExactJsonWhitespace(json, ref cursor);
                if (cursor >= json.Length || json[cursor] == '}')
                {
                    throw new InvalidDataException(
                        "Official discovery has a trailing comma.");
                }

                return true;
            }

            // Anything other than ',' or '}' here fails. An example is a second value with no
            // comma between, as in `"a":"x" "b":"y"`.
            if (json[cursor++] != '}')
            {
                throw new InvalidDataException(
                    "Official discovery object separator is invalid.");
            }
            return false;
        }

        /// <summary>Result of authority discovery; Authority is set only when IsAuthoritative.</summary>
        private sealed class LicenseAuthorityDiscovery
        {
            public bool IsAuthoritative;
            /// <summary>
            /// Only the two refusing paths in DiscoverAndActivateLicenseAuthorityAsync fill this.
            /// The authoritative result leaves it null.
            /// </summary>
            public string Reason;
            public DiscoveredLicenseAuthority Authority;
        }

        /// <summary>
        /// Holds the authority URL that passed the canonical check, together with the discovery
        /// schema version seen when that check was made.
        /// </summary>
        private sealed class DiscoveredLicenseAuthority
        {
            public string Url;
            /// <summary>
            /// Holds 1 or 2, as returned by ParseExactOfficialDiscoveryRoot.
            /// </summary>
            public int SchemaVersion;
        }

        /// <summary>
        /// Fetches the official discovery document and checks it against the exact whitelist.
        /// The active licensing authority is used for identity traffic only when the document is
        /// exact and the configured authority is the canonical production authority it names;
        /// any other outcome suppresses identity traffic with a reason.
        /// </summary>
        private async Task<LicenseAuthorityDiscovery> DiscoverAndActivateLicenseAuthorityAsync(CancellationToken ct)
        {
            // The document is fetched first. The configured URL is checked only when the document
            // parsed exactly.
            int schemaVersion;
            try
            {
                schemaVersion = await FetchOfficialDiscoverySchemaAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation requested through `ct` reaches the caller. An
                // OperationCanceledException raised without `ct` being cancelled, such as an HTTP
                // timeout, goes to the general catch below and becomes a refusal.
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure counts as not authoritative, and the exception message is
                // appended to the reason. For a 503 response the reason ends with "Discovery
                // returned HTTP 503.".
                return new LicenseAuthorityDiscovery
                {
                    IsAuthoritative = false,
                    Reason = "Production authority discovery failed; identity traffic suppressed. " + ex.Message
                };
            }

            // The parser already required the document's authority_origin to equal
            // LicenseConfig.CanonicalProductionLicenseAuthorityUrl. This step checks the
            // separately configured active URL. A valid document alone does not make a
            // non-canonical configuration authoritative.
            string active = LicenseConfig.GetActiveLicenseServerUrl();
            if (string.IsNullOrEmpty(active) ||
                !LicenseConfig.IsCanonicalProductionLicenseAuthorityUrl(active))
            {
                return new LicenseAuthorityDiscovery
                {
                    IsAuthoritative = false,
                    Reason = "The configured licensing authority is not the discovered production authority; identity traffic suppressed."
                };
            }
            // This is the only path that sets Authority, which pairs the active URL with the
            // schema version just fetched.
            return new LicenseAuthorityDiscovery
            {
                IsAuthoritative = true,
                Authority = new DiscoveredLicenseAuthority { Url = active, SchemaVersion = schemaVersion }
            };
        }

        /// <summary>
        /// True only when the exact discovery document is schema 2, the one that advertises the
        /// migration-readiness endpoint. Any failure reads as not advertised.
        /// </summary>
        private async Task<bool> IsOfficialMigrationReadinessAdvertisedAsync(CancellationToken ct)
        {
            // Each call makes its own request through FetchOfficialDiscoverySchemaAsync. The
            // answer reflects the document as it is now, not an earlier discovery.
            try
            {
                return await FetchOfficialDiscoverySchemaAsync(ct).ConfigureAwait(false) == 2;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation still propagates. Timeouts, HTTP errors and parse failures
                // all return false, and StageOfficialAuthorityActivationForMigrationAsync then
                // returns Deferred when no stage exists yet.
                throw;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// GETs the discovery document (2xx, application/json, at most
        /// OfficialAuthorityDiscoveryMaximumBytes, strict UTF-8), parses it exactly and returns
        /// its schema version. Anything after the root object other than whitespace is refused.
        /// </summary>
        private static async Task<int> FetchOfficialDiscoverySchemaAsync(CancellationToken ct)
        {
            // The request and the response are both disposed by using blocks, including when a
            // check below throws.
            using (var request = new HttpRequestMessage(HttpMethod.Get, OfficialAuthorityDiscoveryUrl))
            {
                // Asks the server for JSON. The response's Content-Type is still checked
                // separately below.
                request.Headers.Accept.ParseAdd("application/json");
                // The same byte limit is passed here and to the body read below, so both the send
                // and the body read are bounded by OfficialAuthorityDiscoveryMaximumBytes.
                using (var response = await SendBoundedLicenseResponseAsync(
                    OfficialAuthorityDiscoveryHttp, request, OfficialAuthorityDiscoveryMaximumBytes, ct)
                    .ConfigureAwait(false))
                {
                    // A non-2xx status throws HttpRequestException carrying the numeric code,
                    // before the content type or body is looked at.
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException("Discovery returned HTTP " + (int)response.StatusCode + ".");
                    // MediaType excludes parameters, so "application/json; charset=utf-8" passes,
                    // and the comparison ignores case. Missing content or a missing Content-Type
                    // header gives null and is refused.
                    if (!string.Equals(response.Content?.Headers.ContentType?.MediaType, "application/json",
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Discovery returned an unexpected content type.");
                    byte[] body = await ReadBoundedResponseBodyAsync(
                        response.Content, OfficialAuthorityDiscoveryMaximumBytes, ct).ConfigureAwait(false);
                    string json = StrictUtf8.GetString(body);
                    int cursor = 0;
                    // Parsing starts at offset 0. The root parser skips any leading whitespace
                    // itself.
                    int schema = ParseExactOfficialDiscoveryRoot(json, ref cursor);
                    // After the root object only whitespace may remain. A second object or a stray
                    // character leaves `cursor` short of the end and is refused.
                    SkipExactJsonWhitespace(json, ref cursor);
                    if (cursor != json.Length)
                        throw new InvalidDataException("Official discovery has trailing content.");
                    return schema;
                }
            }
        }

        /// <summary>
        /// Test hook that builds the payload with Version 4 and the pending-abort operation already
        /// set, so the serializer's fixed-field checks pass. It then runs the same validation and
        /// encoding as production calls.
        /// </summary>
        internal static string SerializeOfficialMigrationPendingAbortRequestForTesting(
            string key,
            string deviceId,
            string connectionId,
            string hardwareId,
            string username,
            UserRole expectedRole,
            string bootstrap,
            string nonce,
            long unixSeconds)
        {
            // The enum is cast to byte here. The serializer's 0 to 3 range check then applies to
            // the numeric role value.
            return SerializeOfficialMigrationPendingAbortRequest(
                new RequestPayload
                {
                    Version = 4,
                    Operation = "/v1/license/migration/pending/abort",
                    Key = key,
                    DeviceId = deviceId,
                    ConnectionId = connectionId,
                    Hwid = hardwareId,
                    Username = username,
                    ExpectedRole = (byte)expectedRole,
                    Bootstrap = bootstrap,
                    Nonce = nonce,
                    UnixSeconds = unixSeconds
                });
        }

        /// <summary>
        /// Validates every field first and throws InvalidDataException if any check fails. It then
        /// writes the JSON by hand with fixed key order and no extra fields.
        /// </summary>
        private static string SerializeOfficialMigrationPendingAbortRequest(
            RequestPayload request)
        {
            // This is declared outside the try so that the finally block can clear the decoded
            // nonce bytes even when validation throws after decoding.
            byte[] nonceBytes = null;
            try
            {
                // The connection id must be exactly nine characters and must equal
                // FleetIdentity.DeriveConnectionId(DeviceId). Token, MachineName, OsVersion and
                // AppVersion must all be empty. The role must be 0 to 3 and the timestamp
                // positive. The checks short-circuit, so nonceBytes.Length is read only after
                // TryDecodeBase64Url has succeeded.
                if (request == null ||
                    request.Version != 4 ||
                    !string.Equals(
                        request.Operation,
                        "/v1/license/migration/pending/abort",
                        StringComparison.Ordinal) ||
                    !LicenseConfig.IsProvisionedLicenseKeyShapeValid(request.Key) ||
                    !IsValidAsciiIdentityField(request.DeviceId, 128) ||
                    !IsValidAsciiIdentityField(request.ConnectionId, 9) ||
                    request.ConnectionId.Length != 9 ||
                    !string.Equals(
                        FleetIdentity.DeriveConnectionId(request.DeviceId),
                        request.ConnectionId,
                        StringComparison.Ordinal) ||
                    !IsValidAsciiIdentityField(
                        request.Hwid,
                        MaximumFleetUserNoteUtf8Bytes) ||
                    !Identity.UsernameIdentity.IsCanonicalDisplayName(
                        request.Username) ||
                    request.ExpectedRole < 0 ||
                    request.ExpectedRole > 3 ||
                    !IsValidActivationBootstrapSecret(request.Bootstrap) ||
                    !string.IsNullOrEmpty(request.Token) ||
                    !string.IsNullOrEmpty(request.MachineName) ||
                    !string.IsNullOrEmpty(request.OsVersion) ||
                    !string.IsNullOrEmpty(request.AppVersion) ||
                    !TryDecodeBase64Url(request.Nonce, out nonceBytes) ||
                    nonceBytes.Length != FleetDirectoryGenerationCharacters ||
                    request.UnixSeconds <= 0)
                {
                    throw new InvalidDataException(
                        "Official migration pending-abort request is incomplete.");
                }

                // Keys are written in a fixed order: v, op, key, device, conn, hwid, user, role,
                // bootstrap, nonce, ts. String values go through JsonString, while numbers are
                // appended as bare decimal text.
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"v\":").Append(request.Version).Append(',');
                // The operation is written as a literal, not from request.Operation. The
                // validation above has already required the two to be equal.
                sb.Append("\"op\":\"/v1/license/migration/pending/abort\",");
                sb.Append("\"key\":").Append(JsonString(request.Key)).Append(',');
                sb.Append("\"device\":").Append(JsonString(request.DeviceId)).Append(',');
                sb.Append("\"conn\":").Append(JsonString(request.ConnectionId)).Append(',');
                sb.Append("\"hwid\":").Append(JsonString(request.Hwid)).Append(',');
                sb.Append("\"user\":").Append(JsonString(request.Username)).Append(',');
                // ExpectedRole is a number here, not a string, so a role of 2 is written as
                // `"role":2`.
                sb.Append("\"role\":").Append(request.ExpectedRole).Append(',');
                sb.Append("\"bootstrap\":").Append(JsonString(request.Bootstrap)).Append(',');
                // The nonce is sent as the original base64url text. The decoded bytes were used
                // only to check its length.
                sb.Append("\"nonce\":").Append(JsonString(request.Nonce)).Append(',');
                // ts is the last member, so it has no trailing comma before the closing brace.
                sb.Append("\"ts\":").Append(request.UnixSeconds);
                sb.Append('}');
                return sb.ToString();
            }
            finally
            {
                if (nonceBytes != null)
                {
                    // This clears only the decoded byte copy. The validation needed it and nothing
                    // else uses it.
                    Array.Clear(nonceBytes, 0, nonceBytes.Length);
                }
            }
        }

        /// <summary>
        /// Moves one migration through the stages none, bootstrap staged, token staged and
        /// finalized, storing each stage in settings before the next network call. A later call
        /// with the same tuple resumes from the stored stage. Failures are mapped to status values
        /// rather than thrown. Caller cancellation surfaces as a TaskCanceledException and maps to
        /// Unavailable.
        /// </summary>
        internal async Task<OfficialMigrationActivationResult>
            StageOfficialAuthorityActivationForMigrationAsync(
                string username,
                string deviceId,
                string connectionId,
                RetiredLocalAuthorityMigrationState source,
                UserRole expectedRole,
                IProgress<string> progress = null,
                string initialOwnerEnrollmentCode = null,
                CancellationToken ct = default(CancellationToken),
                bool allowPendingAbortRecovery = true)
        {
            // These hold plaintext secrets and the source user for the whole run. The finally
            // block drops these references on every exit path.
            string bootstrapSecret = null;
            string portalToken = null;
            string legacyTokenVerifier = null;
            string canonicalSourceUser = null;
            try
            {
                string validationError = null;
                ActivationContext activation = null;
                // The structure of the source and the shape of the identity are checked before any
                // settings or network access. TryCreateActivationContext builds the context that
                // every later request and comparison uses.
                if (!IsRetiredMigrationSourceStructurallyValid(source) ||
                    (byte)expectedRole < 0 ||
                    (byte)expectedRole > 3 ||
                    !TryCreateActivationContext(
                        source.LicenseKey,
                        username,
                        deviceId,
                        connectionId,
                        out activation,
                        out validationError))
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.StateRejected,
                        validationError ?? "The protected migration source is not eligible.");
                }

                // An empty string counts as no code. Only a non-empty code must pass the canonical
                // format check.
                bool ownerEnrollmentCodeSupplied =
                    !string.IsNullOrEmpty(initialOwnerEnrollmentCode);
                if (ownerEnrollmentCodeSupplied &&
                    !IsCanonicalOwnerEnrollmentCode(initialOwnerEnrollmentCode))
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.Rejected,
                        OwnerEnrollmentCodeMalformedReason);
                }

                // The retired source is checked again here and before each later settings commit.
                // If the registry changes while the run is in progress, it stops instead of
                // writing to a different source.
                if (!RetiredMigrationSourceStillMatches(source))
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.StateRejected,
                        "The protected authority source changed before official activation.");
                }

                long settingsGeneration;
                QuarivioSettings snapshot = QuarivioSettings.SnapshotCurrent(
                    out settingsGeneration);
                // Besides checking the legacy source, this produces legacyTokenVerifier. Every
                // later stage comparison and commit includes that verifier.
                if (!TryValidateLegacyMigrationSourceInvariant(
                        snapshot,
                        activation,
                        null,
                        out canonicalSourceUser,
                        out legacyTokenVerifier,
                        out validationError))
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.StateRejected,
                        validationError);
                }

                // With a stage already stored, the run resumes and does not need the readiness
                // endpoint again. The short-circuit means discovery is fetched only when starting
                // fresh.
                bool hasStage = HasAnyOfficialMigrationActivationState(snapshot);
                if (!hasStage && !(await IsOfficialMigrationReadinessAdvertisedAsync(ct).ConfigureAwait(false)))
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.Deferred,
                        "SymeLix has not yet advertised the immutable migration-readiness contract. " +
                        "The verified legacy session remains active and migration will retry later.");
                }

                // Only a new activation requires a source that can still be staged. An existing
                // stage may be resumed after the source becomes invalidated.
                if (!hasStage && !IsStageableRetiredMigrationSource(source))
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.StateRejected,
                        "A new official activation cannot start after the registry source was invalidated.");
                }

                if (hasStage)
                {
                    // A stored stage is resumed only for the same role, context, source
                    // generation, fingerprint and verifier. Any mismatch returns RecoveryRequired
                    // rather than reusing or overwriting it.
                    if (snapshot.OfficialMigrationExpectedRole != (byte)expectedRole ||
                        !OfficialMigrationContextMatches(
                            snapshot,
                            activation,
                            source.SourceGeneration,
                            ExpectedStagedSourceFingerprint(source),
                            legacyTokenVerifier))
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.RecoveryRequired,
                            "The protected official activation belongs to a different migration tuple.");
                    }

                    bootstrapSecret = UnprotectActivationBootstrapSecret(
                        snapshot.OfficialMigrationBootstrapSecret);
                    portalToken = UnprotectConsumerToken(snapshot.OfficialMigrationToken);
                    bool hasBootstrap = IsValidActivationBootstrapSecret(bootstrapSecret);
                    bool hasToken = IsValidConsumerToken(portalToken);
                    // A finalized stage must hold a valid token, must no longer hold a bootstrap
                    // secret, and must have a sane finalization time. It is then confirmed again
                    // with the authority and committed again.
                    if (snapshot.OfficialMigrationFinalizedAt != DateTime.MinValue)
                    {
                        if (hasBootstrap || !hasToken ||
                            !IsSaneUtcTimestamp(
                                snapshot.OfficialMigrationFinalizedAt,
                                snapshot.OfficialMigrationCreatedAt))
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.RecoveryRequired,
                                "The protected official activation finalization state is inconsistent.");
                        }

                        try
                        {
                            // Progress-callback exceptions are swallowed, so a faulty reporter
                            // cannot turn a valid activation into RecoveryRequired.
                            progress?.Report("Confirming SymeLix activation");
                        }
                        catch
                        {
                        }
                        // This request carries only the stored token and no bootstrap secret, so
                        // the authority is asked to confirm an activation that already exists.
                        RequestPayload finalizedVerify = CreateActivationRequest(
                            activation,
                            portalToken,
                            null,
                            (byte)expectedRole);
                        ResponsePayload finalizedReceipt = ParseResponse(
                            await PostConsumerJsonAsync(
                                LicenseConfig.CanonicalProductionLicenseAuthorityUrl,
                                "/license/verify",
                                finalizedVerify,
                                ct).ConfigureAwait(false));
                        if (finalizedReceipt == null)
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.Unavailable,
                                "The official authority returned an invalid activation response.");
                        }
                        if (!finalizedReceipt.Granted)
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.Rejected,
                                finalizedReceipt.Reason ??
                                "The official activation was rejected.");
                        }
                        // Confirmation requires the same token, compared in constant time, and an
                        // explicit bootstrap-pending value of false. Unknown or true pending state
                        // is not accepted.
                        if (!IsValidConsumerToken(finalizedReceipt.Token) ||
                            !ConstantTimeStringEquals(finalizedReceipt.Token, portalToken) ||
                            !finalizedReceipt.BootstrapPendingKnown ||
                            finalizedReceipt.BootstrapPending)
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.RecoveryRequired,
                                "The official authority did not confirm the finalized activation.");
                        }

                        // The commit receives the current UTC time, not the stored
                        // OfficialMigrationFinalizedAt.
                        DateTime recoveredFinalizedAt = DateTime.UtcNow;
                        string finalizedReverifyError = null;
                        if (!RetiredMigrationSourceStillMatches(source) ||
                            !TryCommitOfficialMigrationFinalization(
                                activation,
                                source,
                                legacyTokenVerifier,
                                portalToken,
                                recoveredFinalizedAt,
                                out finalizedReverifyError))
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.RecoveryRequired,
                                finalizedReverifyError ??
                                "The reverified official activation could not be persisted.");
                        }

                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.Finalized,
                            finalizedReceipt.Reason ?? "Official activation finalized.");
                    }

                    // An unfinalized stage must still have a valid bootstrap secret. A token is
                    // optional at this stage, but a stored token that does not unprotect to a
                    // valid value is refused.
                    if (!hasBootstrap ||
                        (!string.IsNullOrEmpty(snapshot.OfficialMigrationToken) && !hasToken))
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.RecoveryRequired,
                            "The protected official activation is incomplete.");
                    }

                    // A stale bootstrap is not reused. The authority's pending activation is
                    // aborted and staging starts again.
                    if (!IsActivationBootstrapFresh(snapshot.OfficialMigrationCreatedAt))
                    {
                        // The recursive calls below pass false. A second expiry or pending reply
                        // therefore ends with RecoveryRequired after one retry, instead of
                        // recursing again.
                        if (!allowPendingAbortRecovery)
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.RecoveryRequired,
                                "The pending official activation expired again during its bounded recovery attempt.");
                        }

                        OfficialMigrationPendingAbortResult abortResult =
                            await AbortOfficialMigrationPendingActivationAsync(
                                    source,
                                    ct)
                                .ConfigureAwait(false);
                        // Abort unavailability is kept as Unavailable, so the caller can retry
                        // later. Any other unsuccessful abort needs recovery.
                        if (abortResult.Status ==
                            OfficialMigrationPendingAbortStatus.Unavailable)
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.Unavailable,
                                abortResult.Reason);
                        }
                        if (!abortResult.Succeeded)
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.RecoveryRequired,
                                abortResult.Reason);
                        }

                        // An Owner stage cannot restart by itself, because the recursive call
                        // passes no enrollment code. A fresh one-time code must come from the
                        // caller.
                        if (expectedRole == UserRole.Owner)
                        {
                            return OfficialMigrationResult(
                                OfficialMigrationActivationStatus.RecoveryRequired,
                                "The expired Owner activation was safely removed. " +
                                "Request a new one-time Owner enrollment code to continue.");
                        }

                        // Restarts once, with no enrollment code and with pending-abort recovery
                        // turned off. Its result is returned unchanged.
                        return await StageOfficialAuthorityActivationForMigrationAsync(
                                username,
                                deviceId,
                                connectionId,
                                source,
                                expectedRole,
                                progress,
                                null,
                                ct,
                                false)
                            .ConfigureAwait(false);
                    }

                    // When a code is supplied while a stage exists, it must match the staged
                    // secret. A different code conflicts with the pending Owner enrollment.
                    if (ownerEnrollmentCodeSupplied &&
                        !ConstantTimeStringEquals(bootstrapSecret, initialOwnerEnrollmentCode))
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.RecoveryRequired,
                            OwnerEnrollmentPendingConflictReason);
                    }
                }
                else
                {
                    // Fresh staging: choose the bootstrap secret, write it with the migration
                    // tuple, then read it back before contacting the authority.
                    string stagedBootstrapSecret;
                    bool generatedBootstrapSecret;
                    string bootstrapError;
                    // Uses the caller's Owner code when one was supplied, or generates a secret
                    // otherwise. A failure here is Rejected, not RecoveryRequired.
                    if (!TrySelectInitialActivationBootstrapSecret(
                            initialOwnerEnrollmentCode,
                            out stagedBootstrapSecret,
                            out generatedBootstrapSecret,
                            out bootstrapError))
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.Rejected,
                            bootstrapError);
                    }

                    string protectedBootstrap = ProtectActivationBootstrapSecret(
                        stagedBootstrapSecret);
                    // The freshness check on later runs uses this creation time, which decides
                    // when the abort path applies.
                    DateTime createdAt = DateTime.UtcNow;
                    string initializeError = null;
                    // Inside the commit, the delegate throws with the initializer's message so
                    // that the update is rejected. Whatever TryUpdateAndCommit reports in
                    // initializeError is appended to the returned reason.
                    if (!RetiredMigrationSourceStillMatches(source) ||
                        !QuarivioSettings.TryUpdateAndCommit(delegate(
                                QuarivioSettings candidate)
                            {
                                string update;
                                if (!TryInitializeOfficialMigrationActivation(
                                        candidate,
                                        activation.LicenseKey,
                                        activation.DeviceId,
                                        activation.ConnectionId,
                                        activation.Hwid,
                                        activation.Username,
                                        expectedRole,
                                        source.SourceGeneration,
                                        source.ProtectedSnapshotFingerprint,
                                        legacyTokenVerifier,
                                        protectedBootstrap,
                                        createdAt,
                                        out update))
                                {
                                    throw new InvalidOperationException(update);
                                }
                            },
                            out initializeError))
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.RecoveryRequired,
                            "The official activation proof could not be durably staged. " +
                            (initializeError ?? string.Empty));
                    }

                    // The committed settings are read back and every staged field is compared,
                    // including that no token or finalization time is present yet. The network
                    // request is made only after the stage is confirmed durable.
                    QuarivioSettings committed =
                        QuarivioSettings.SnapshotCurrent(out settingsGeneration);
                    if (committed.OfficialMigrationExpectedRole != (byte)expectedRole ||
                        !OfficialMigrationContextMatches(
                            committed,
                            activation,
                            source.SourceGeneration,
                            ExpectedStagedSourceFingerprint(source),
                            legacyTokenVerifier) ||
                        !ConstantTimeStringEquals(
                            UnprotectActivationBootstrapSecret(
                                committed.OfficialMigrationBootstrapSecret),
                            stagedBootstrapSecret) ||
                        !string.IsNullOrEmpty(committed.OfficialMigrationToken) ||
                        committed.OfficialMigrationFinalizedAt != DateTime.MinValue)
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.RecoveryRequired,
                            "The protected official activation proof could not be confirmed.");
                    }

                    // The plaintext secret is adopted for the request only after the read-back
                    // matched it.
                    bootstrapSecret = stagedBootstrapSecret;
                }

                // A resumed stage that already holds a valid token skips the bootstrap exchange
                // and goes straight to finalization.
                if (!IsValidConsumerToken(portalToken))
                {
                    try
                    {
                        progress?.Report("Creating SymeLix activation");
                    }
                    catch
                    {
                    }
                    // The bootstrap exchange sends the secret and no token. The authority is
                    // expected to reply with a token that is still pending.
                    RequestPayload bootstrapRequest = CreateActivationRequest(
                        activation,
                        null,
                        bootstrapSecret,
                        (byte)expectedRole);
                    ResponsePayload bootstrapReceipt = ParseResponse(
                        await PostConsumerJsonAsync(
                            LicenseConfig.CanonicalProductionLicenseAuthorityUrl,
                            "/license/verify",
                            bootstrapRequest,
                            ct).ConfigureAwait(false));
                    if (bootstrapReceipt == null)
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.Unavailable,
                            "The official authority returned an invalid activation response.");
                    }
                    // When the request is refused, pending known and true aborts and restages
                    // once. Pending known and false clears the local stage and returns Rejected.
                    // Pending unknown returns Rejected and keeps the stage.
                    if (!bootstrapReceipt.Granted)
                    {
                        if (bootstrapReceipt.BootstrapPendingKnown &&
                            bootstrapReceipt.BootstrapPending)
                        {
                            if (!allowPendingAbortRecovery)
                            {
                                return OfficialMigrationResult(
                                    OfficialMigrationActivationStatus.RecoveryRequired,
                                    "The official activation remained pending after its bounded recovery attempt.");
                            }

                            OfficialMigrationPendingAbortResult pendingAbortResult =
                                await AbortOfficialMigrationPendingActivationAsync(
                                        source,
                                        ct)
                                    .ConfigureAwait(false);
                            if (pendingAbortResult.Status ==
                                OfficialMigrationPendingAbortStatus.Unavailable)
                            {
                                return OfficialMigrationResult(
                                    OfficialMigrationActivationStatus.Unavailable,
                                    pendingAbortResult.Reason);
                            }
                            if (!pendingAbortResult.Succeeded)
                            {
                                return OfficialMigrationResult(
                                    OfficialMigrationActivationStatus.RecoveryRequired,
                                    pendingAbortResult.Reason);
                            }

                            if (expectedRole == UserRole.Owner)
                            {
                                return OfficialMigrationResult(
                                    OfficialMigrationActivationStatus.RecoveryRequired,
                                    "The pending Owner activation was safely removed. " +
                                    "Request a new one-time Owner enrollment code to continue.");
                            }

                            return await StageOfficialAuthorityActivationForMigrationAsync(
                                    username,
                                    deviceId,
                                    connectionId,
                                    source,
                                    expectedRole,
                                    progress,
                                    null,
                                    ct,
                                    false)
                                .ConfigureAwait(false);
                        }
                        if (bootstrapReceipt.BootstrapPendingKnown &&
                            !bootstrapReceipt.BootstrapPending)
                        {
                            // The clearing result is not checked. The outcome is Rejected either
                            // way.
                            TryClearRejectedOfficialMigrationActivation(
                                activation,
                                source,
                                legacyTokenVerifier,
                                bootstrapSecret);
                        }
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.Rejected,
                            bootstrapReceipt.Reason ??
                            "The official authority rejected activation.");
                    }
                    // A granted exchange must still be pending and must carry a valid token. A
                    // token that is already final at this step is not accepted.
                    if (!IsValidConsumerToken(bootstrapReceipt.Token) ||
                        !bootstrapReceipt.BootstrapPendingKnown ||
                        !bootstrapReceipt.BootstrapPending)
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.RecoveryRequired,
                            "The official authority did not return a pending activation token.");
                    }

                    // The token is stored before the finalizing request. If the run is interrupted
                    // after the commit, a later call resumes through the token path rather than
                    // bootstrapping again.
                    portalToken = bootstrapReceipt.Token;
                    string protectedPortalToken = ProtectConsumerToken(portalToken);
                    string stageTokenError = null;
                    if (!RetiredMigrationSourceStillMatches(source) ||
                        !QuarivioSettings.TryUpdateAndCommit(delegate(
                                QuarivioSettings candidate)
                            {
                                // The stage is checked on the candidate inside the commit before
                                // the token is assigned, so the settings checked are the ones
                                // being written.
                                RequireOfficialMigrationStage(
                                    candidate,
                                    activation,
                                    source,
                                    legacyTokenVerifier,
                                    bootstrapSecret,
                                    null);
                                candidate.OfficialMigrationToken = protectedPortalToken;
                            },
                            out stageTokenError))
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.RecoveryRequired,
                            "The pending official activation token could not be durably staged. " +
                            (stageTokenError ?? string.Empty));
                    }

                    // Both the stored token and the stored bootstrap secret must unprotect to the
                    // values in memory, or the finalizing request is not sent.
                    QuarivioSettings committedToken =
                        QuarivioSettings.SnapshotCurrent(out settingsGeneration);
                    if (!OfficialMigrationContextMatches(
                            committedToken,
                            activation,
                            source.SourceGeneration,
                            ExpectedStagedSourceFingerprint(source),
                            legacyTokenVerifier) ||
                        !ConstantTimeStringEquals(
                            UnprotectConsumerToken(committedToken.OfficialMigrationToken),
                            portalToken) ||
                        !ConstantTimeStringEquals(
                            UnprotectActivationBootstrapSecret(
                                committedToken.OfficialMigrationBootstrapSecret),
                            bootstrapSecret))
                    {
                        return OfficialMigrationResult(
                            OfficialMigrationActivationStatus.RecoveryRequired,
                            "The pending official activation token could not be confirmed.");
                    }
                }

                try
                {
                    // Reporting failures are ignored here too, so finalization is never abandoned
                    // because of the progress callback.
                    progress?.Report("Finalizing SymeLix activation");
                }
                catch
                {
                }
                // Finalization sends the token with no bootstrap secret, like the finalized-stage
                // reverification above.
                RequestPayload finalVerify = CreateActivationRequest(
                    activation,
                    portalToken,
                    null,
                    (byte)expectedRole);
                ResponsePayload receipt = ParseResponse(
                    await PostConsumerJsonAsync(
                        LicenseConfig.CanonicalProductionLicenseAuthorityUrl,
                        "/license/verify",
                        finalVerify,
                        ct).ConfigureAwait(false));
                if (receipt == null)
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.Unavailable,
                        "The official authority returned an invalid finalization response.");
                }
                if (!receipt.Granted)
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.Rejected,
                        receipt.Reason ?? "The official authority rejected token finalization.");
                }
                // Success means the same token is returned, in constant-time comparison, with
                // pending known and false. Any other combination leaves the stored stage for
                // recovery.
                if (!IsValidConsumerToken(receipt.Token) ||
                    !ConstantTimeStringEquals(receipt.Token, portalToken) ||
                    !receipt.BootstrapPendingKnown ||
                    receipt.BootstrapPending)
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.RecoveryRequired,
                        "The official authority did not finalize the issued token.");
                }

                DateTime finalizedAt = DateTime.UtcNow;
                string commitError = null;
                // A source change found just before the final commit also returns
                // RecoveryRequired, even though the authority has already finalized the
                // activation.
                if (!RetiredMigrationSourceStillMatches(source) ||
                    !TryCommitOfficialMigrationFinalization(
                            activation,
                            source,
                            legacyTokenVerifier,
                            portalToken,
                            finalizedAt,
                            out commitError))
                {
                    return OfficialMigrationResult(
                        OfficialMigrationActivationStatus.RecoveryRequired,
                        commitError ?? "The finalized official activation could not be persisted.");
                }

                return OfficialMigrationResult(
                    OfficialMigrationActivationStatus.Finalized,
                    receipt.Reason ?? "Official activation finalized.");
            }
            catch (TaskCanceledException)
            {
                // HttpClient timeouts and cancellation of `ct` usually surface as
                // TaskCanceledException, so both are reported as Unavailable, which the caller can
                // retry.
                return OfficialMigrationResult(
                    OfficialMigrationActivationStatus.Unavailable,
                    "The official authority timed out.");
            }
            catch (HttpRequestException)
            {
                // Transport failures, including the HttpRequestException thrown for a non-2xx
                // discovery status, are reported as Unavailable rather than as a rejection.
                return OfficialMigrationResult(
                    OfficialMigrationActivationStatus.Unavailable,
                    "The official authority is unavailable.");
            }
            catch
            {
                // Any other exception maps to RecoveryRequired. This includes exceptions from
                // unprotecting stored secrets, from commit delegates and from request validation.
                return OfficialMigrationResult(
                    OfficialMigrationActivationStatus.RecoveryRequired,
                    "Official activation requires recovery.");
            }
            finally
            {
                // The references are dropped on every exit path, including the recursive returns
                // and the exception mappings above.
                bootstrapSecret = null;
                portalToken = null;
                canonicalSourceUser = null;
                initialOwnerEnrollmentCode = null;
            }
        }
    }
}
