/*
 * Parses the update authority's JSON response, checks the signed update manifest it carries, and
 * records the highest accepted manifest so that older ones are refused later. ParsePendingEnvelope
 * reads the response and returns the manifest and signature as base64url text without checking
 * them. VerifyProduction and Verify decode both, check an RSA SHA-256 signature over the raw
 * manifest bytes, and only then parse and validate the manifest and stamp it with the hash of
 * those bytes. UpdateRollbackStateStore.Accept takes such a manifest. It needs the ManifestSha256
 * that Verify fills in, and it stores the committed sequence in a file protected with the
 * platform's ProtectedData API.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core
{
    /// <summary>
    /// Verifies signed application-update manifests and parses the update
    /// authority's response envelope.
    /// </summary>
    static class UpdateManifestVerifier
    {
        /// <summary>
        /// The key_id that a verified manifest must match exactly, using an ordinal comparison,
        /// when it is checked through VerifyProduction.
        /// </summary>
        internal const string ProductionKeyId = "phs-rs256-2026-05-23-primary";
        // RSA-3072 public material.
        internal const string ProductionModulusBase64 = "v0P+vzKzNmTbLbm/jv4BnuPSGT/aJtzQiErfeHkuLBCepo9N6EpcB+OXummgfJ/Z1cUfSv+U4QdmR7qdlF1uVZZTnLZVrQxFfVGriO3eFu0MIwrNa0U3pKTpUW1FG+RQ8f4IUa7xsxby2mvfU02ns8txPD2vATX5kTsciYI4+pDXc0sN0NbRqkoHFLbhCql409W0qQ3P9lY9v3/mUil6tV52HbNnxg7h3Kk9tKV7MT9hcxqHe0YOqQGJrFFahoPIvdRzaGvRYE1b/47P+trKKvtaa6rlZdyGC75ZGFK1ATe2j7ZKeMXFGb+/uNgVEuAP1oY99CbRzXy8rxLJwSWcSC56sJr5lGLu9qs1CfuH2FuZUB04OwR6XKaaoncmdf7Qp6vz/cW+mbssy+JRZ/LYb2Oec0BqADuiIJqE2td8zzFkuN1GwfLtzKcjQ/LTCGkpXQWvpBiYmuZDao2NSNwhjiyclfOScjL2vGvymsrU9/WdoFcr+6UpWlLBzeMu9esu";
        /// <summary>
        /// Verify accepts only the three-byte big-endian exponent 0x01 0x00 0x01, so this must
        /// decode to exactly those bytes.
        /// </summary>
        internal const string ProductionExponentBase64 = "AQAB"; // 65537
        // The one host signed artifacts are published on and downloaded from.
        internal const string ArtifactHost = "downloads.quarivio.example";

        /// <summary>
        /// Upper bound on the decoded manifest. DecodeCanonicalBase64Url also rejects any text
        /// longer than twice this, which is 32768 characters, before it decodes anything.
        /// </summary>
        const int MaximumManifestBytes = 16 * 1024;
        /// <summary>
        /// Measured in UTF-8 bytes, not characters. For example, 1024 characters that each take two
        /// bytes already reach the limit.
        /// </summary>
        const int MaximumNotesUtf8Bytes = 2048;
        /// <summary>
        /// 31 days, which is 2,678,400 seconds: the largest allowed gap between published_unix and
        /// expires_unix.
        /// </summary>
        const long MaximumManifestLifetimeSeconds = 31L * 24L * 60L * 60L;
        /// <summary>
        /// A 300-second tolerance. It is used for the gap between the server clock and the local
        /// clock, for a publish time slightly in the future, and for how far past server time a
        /// lease may run.
        /// </summary>
        const long ClockSkewSeconds = 5L * 60L;

        /// <summary>
        /// True when both the key id and the modulus constants are non-empty, the same test that
        /// makes VerifyProduction throw. It does not check whether the modulus decodes.
        /// </summary>
        internal static bool HasProductionTrustAnchor
        {
            get
            {
                return !String.IsNullOrEmpty(ProductionKeyId) && !String.IsNullOrEmpty(ProductionModulusBase64);
            }
        }


        /// <summary>
        /// Reads the response in one fixed field order. For "none" the fields are v, ok, action and
        /// server_unix. For "full_installer_required", manifest and signature come between action
        /// and server_unix. For "update", authorization_expires_unix follows them. Whitespace,
        /// reordering, extra fields or a field that doesn't fit the action all fail. Signatures are
        /// not checked here.
        /// </summary>
        internal static PendingUpdateEnvelope ParsePendingEnvelope(string json, long nowUnix)
        {
            // The reader skips no whitespace, so a space or newline anywhere makes the next Expect
            // or Property call throw.
            var reader = new CanonicalJsonReader(json);
            reader.Expect('{');
            reader.Property("v");
            if(reader.Integer() != 1)
            {
                throw new InvalidDataException("update response protocol version is invalid");
            }

            reader.Expect(',');
            reader.Property("ok");
            // A false "ok" throws before "action" is read, so a rejected request never produces an
            // envelope.
            if(!reader.Boolean())
            {
                throw new InvalidDataException("update authority rejected the request");
            }

            reader.Expect(',');
            reader.Property("action");
            string action = reader.String();
            // The string == operator compares ordinally, so only these exact lowercase values are
            // recognised.
            bool hasUpdate = action == "update";
            bool requiresFullInstaller = action == "full_installer_required";
            if(!hasUpdate && !requiresFullInstaller && action != "none")
            {
                throw new InvalidDataException("update authority action is invalid");
            }

            string manifest = null;
            string signature = null;
            long lease = 0;
            if(hasUpdate || requiresFullInstaller)
            {
                reader.Expect(',');
                reader.Property("manifest");
                manifest = reader.String();
                reader.Expect(',');
                reader.Property("signature");
                signature = reader.String();
                // Only "update" carries a lease. A full-installer response leaves it at 0.
                if(hasUpdate)
                {
                    reader.Expect(',');
                    reader.Property("authorization_expires_unix");
                    lease = reader.Integer();
                }
            }

            reader.Expect(',');
            reader.Property("server_unix");
            long serverUnix = reader.Integer();
            reader.Expect('}');
            // Rejects any characters after the closing brace.
            reader.End();

            // Example: with nowUnix 1000, a serverUnix of 1300 passes and 1301 throws, because the
            // difference of 301 exceeds 300. A serverUnix of 0 is also rejected.
            if(serverUnix <= 0 || Math.Abs(nowUnix - serverUnix) > ClockSkewSeconds)
            {
                throw new InvalidDataException("update authority clock is outside the accepted window");
            }

            if(hasUpdate || requiresFullInstaller)
            {
                // Only empty values are caught here. The base64url decoding and the size checks
                // happen later in Verify.
                if(String.IsNullOrEmpty(manifest) || String.IsNullOrEmpty(signature))
                {
                    throw new InvalidDataException("signed update response is incomplete");
                }
            }

            // The lease must be strictly after local time and at most 300 s past server time. For
            // example, with nowUnix and serverUnix both 1000, only leases from 1001 to 1300 pass.
            if(hasUpdate && (lease <= nowUnix || lease > serverUnix + ClockSkewSeconds))
            {
                throw new InvalidDataException("signed update authorization lease is invalid");
            }

            // For "none", ManifestBase64Url and SignatureBase64Url are null and
            // AuthorizationExpiresUnix is 0.
            return new PendingUpdateEnvelope
            {
                HasUpdate = hasUpdate,
                RequiresFullInstaller = requiresFullInstaller,
                ManifestBase64Url = manifest,
                SignatureBase64Url = signature,
                AuthorizationExpiresUnix = lease,
                ServerUnix = serverUnix
            };
        }

        /// <summary>
        /// Decodes the embedded public key and delegates to Verify with ProductionKeyId. The
        /// decoded arrays are zeroed on every exit, including when Verify throws.
        /// </summary>
        internal static SignedUpdateManifest VerifyProduction(
            string manifestBase64Url, string signatureBase64Url, long nowUnix)
        {
            // Same test as HasProductionTrustAnchor. The exponent constant is not checked here,
            // but Verify enforces its value.
            if(String.IsNullOrEmpty(ProductionKeyId)
                || String.IsNullOrEmpty(ProductionModulusBase64))
            {
                throw new InvalidDataException(
                    "the production update-signing trust anchor is not provisioned");
            }

            byte[] modulus;
            byte[] exponent;
            try
            {
                modulus = Convert.FromBase64String(ProductionModulusBase64);
                exponent = Convert.FromBase64String(ProductionExponentBase64);
            }
            catch(FormatException error)
            {
                // A malformed constant surfaces as InvalidDataException, the same exception type
                // used for a rejected manifest.
                throw new InvalidDataException(
                    "the production update-signing trust anchor is invalid", error);
            }

            try
            {
                // RSAParameters stores references to the two arrays, so the finally block zeroes
                // the very buffers used for the import.
                var key = new RSAParameters { Modulus = modulus, Exponent = exponent };
                return Verify(manifestBase64Url, signatureBase64Url, ProductionKeyId, key, nowUnix);
            }
            finally
            {
                Clear(modulus);
                Clear(exponent);
            }
        }

        /// <summary>
        /// Works in a fixed order. It decodes the manifest, checks the key against the size and
        /// exponent policy, decodes a signature exactly as long as the modulus, and verifies it
        /// over the raw manifest bytes. Only after that does it decode UTF-8, parse and validate
        /// the fields, compare key_id, and hash the bytes. As a result, no unsigned content reaches
        /// the JSON parser.
        /// </summary>
        internal static SignedUpdateManifest Verify(
            string manifestBase64Url,
            string signatureBase64Url,
            string expectedKeyId,
            RSAParameters publicKey,
            long nowUnix)
        {
            byte[] manifestBytes = null;
            byte[] signature = null;
            try
            {
                // The decoded manifest must be between 2 and 16384 bytes.
                manifestBytes = DecodeCanonicalBase64Url(
                    manifestBase64Url, 2, MaximumManifestBytes, "update manifest");
                // The modulus must be at least 384 bytes, which is 3072 bits. The exponent must be
                // exactly 01 00 01, so an equal value written with a leading zero, such as 00 01
                // 00 01, is still rejected.
                if(publicKey.Modulus == null || publicKey.Modulus.Length < 384
                    || publicKey.Exponent == null || publicKey.Exponent.Length != 3
                    || publicKey.Exponent[0] != 0x01 || publicKey.Exponent[1] != 0x00
                    || publicKey.Exponent[2] != 0x01)
                {
                    throw new InvalidDataException(
                        "update signing key does not meet the RSA-3072 policy");
                }

                // For a 384-byte modulus the signature must decode to exactly 384 bytes, which is
                // 512 base64url characters with no padding.
                int signatureBytes = publicKey.Modulus.Length;
                signature = DecodeCanonicalBase64Url(
                    signatureBase64Url, signatureBytes, signatureBytes, "update signature");
                bool trusted;
                using(var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being saved into a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(publicKey);
                    // With RSACryptoServiceProvider this checks a PKCS#1 v1.5 signature over the
                    // SHA-256 digest of the manifest bytes exactly as they were decoded.
                    trusted = rsa.VerifyData(
                        manifestBytes, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
                if(!trusted)
                {
                    throw new CryptographicException("update manifest signature is invalid");
                }

                string json;
                try
                {
                    // StrictUtf8 throws on invalid byte sequences instead of inserting replacement
                    // characters, so malformed bytes cannot turn into different text.
                    json = StrictUtf8.GetString(manifestBytes);
                }
                catch(DecoderFallbackException error)
                {
                    throw new InvalidDataException("update manifest UTF-8 is invalid", error);
                }

                SignedUpdateManifest manifest = ParseManifest(json, nowUnix);
                // key_id lives inside the signed document, so it can only be compared after
                // parsing. An empty expectedKeyId rejects every manifest.
                if(String.IsNullOrEmpty(expectedKeyId)
                    || !String.Equals(manifest.KeyId, expectedKeyId, StringComparison.Ordinal))
                {
                    throw new CryptographicException("update manifest key identifier is not trusted");
                }
                using(SHA256 sha256 = SHA256.Create())
                {
                    // A 64-character lowercase hex digest of the exact signed bytes.
                    // UpdateRollbackStateStore compares and stores this value.
                    manifest.ManifestSha256 = Hex(sha256.ComputeHash(manifestBytes));
                }
                return manifest;
            }
            finally
            {
                // Runs on success and on every exception, zeroing both decoded buffers.
                Clear(manifestBytes);
                Clear(signature);
            }
        }

        /// <summary>
        /// The first argument omits a byte-order mark and the second makes decoding throw on
        /// invalid input.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private static SignedUpdateManifest ParseManifest(string document, long nowUnix)
        {
            var reader = new CanonicalJsonReader(document);
            reader.Expect('{');
            reader.Property("v");
            if(reader.Integer() != 1)
            {
                throw new InvalidDataException("update manifest version is invalid");
            }
            reader.Expect(',');
            reader.Property("key_id");
            string keyId = reader.String();
            reader.Expect(',');
            reader.Property("release_id");
            string releaseId = reader.String();
            reader.Expect(',');
            reader.Property("sequence");
            long sequence = reader.Integer();
            reader.Expect(',');
            reader.Property("channel");
            string channel = reader.String();
            reader.Expect(',');
            reader.Property("version");
            string version = reader.String();
            reader.Expect(',');
            reader.Property("minimum_version");
            string minimumVersion = reader.String();
            reader.Expect(',');
            reader.Property("published_unix");
            long publishedUnix = reader.Integer();
            reader.Expect(',');
            reader.Property("expires_unix");
            long expiresUnix = reader.Integer();
            reader.Expect(',');
            reader.Property("artifact_url");
            string artifactUrl = reader.String();
            reader.Expect(',');
            reader.Property("sha256");
            string sha256 = reader.String();
            reader.Expect(',');
            reader.Property("size_bytes");
            long sizeBytes = reader.Integer();
            reader.Expect(',');
            reader.Property("mandatory");
            bool mandatory = reader.Boolean();
            reader.Expect(',');
            reader.Property("notes");
            string notes = reader.String();
            reader.Expect('}');
            reader.End();

            var manifest = new SignedUpdateManifest
            {
                KeyId = keyId,
                ReleaseId = releaseId,
                Sequence = sequence,
                Channel = channel,
                Version = version,
                MinimumVersion = minimumVersion,
                PublishedUnix = publishedUnix,
                ExpiresUnix = expiresUnix,
                ArtifactUrl = artifactUrl,
                Sha256 = UpdatePipelineGuard.NormalizeSha256(sha256),
                SizeBytes = sizeBytes,
                Mandatory = mandatory,
                Notes = notes
            };
            if(!String.Equals(document, Canonical(manifest), StringComparison.Ordinal))
            {
                throw new InvalidDataException("update manifest is not canonical JSON");
            }
            // Field validation runs only after the text has proven canonical.
            Validate(manifest, nowUnix);
            return manifest;
        }

        /// <summary>
        /// Throws InvalidDataException when any field is out of policy, or when the artifact URL is
        /// not the single immutable path derived from the version and hash.
        /// </summary>
        private static void Validate(SignedUpdateManifest manifest, long nowUnix)
        {
            // key_id must be a lowercase identifier of at most 64 characters, release_id 32
            // lowercase hex digits, and sequence at least 1. Version checks run before
            // CompareVersions, so that method only sees strict versions. Example with now
            // 1,000,000: published_unix may be up to 1,000,300, and expires_unix must be greater
            // than both now and published_unix and no more than 2,678,400 past published_unix.
            if(!IsStableIdentifier(manifest.KeyId, 64, false)
                || !IsLowerHex(manifest.ReleaseId, 32)
                || manifest.Sequence < 1
                || !String.Equals(manifest.Channel, "app", StringComparison.Ordinal)
                || !UpdatePipelineGuard.IsStrictVersion(manifest.Version)
                || !UpdatePipelineGuard.IsStrictVersion(manifest.MinimumVersion)
                || CompareVersions(manifest.MinimumVersion, manifest.Version) > 0
                || manifest.PublishedUnix <= 0
                || manifest.PublishedUnix > nowUnix + ClockSkewSeconds
                || manifest.ExpiresUnix <= nowUnix
                || manifest.ExpiresUnix <= manifest.PublishedUnix
                || manifest.ExpiresUnix - manifest.PublishedUnix > MaximumManifestLifetimeSeconds
                || manifest.Notes == null
                || StrictUtf8.GetByteCount(manifest.Notes) > MaximumNotesUtf8Bytes
                || ContainsControl(manifest.Notes))
            {
                throw new InvalidDataException("update manifest fields are invalid or expired");
            }
            // Version, hash and size are also passed through UpdatePipelineGuard.ValidateMetadata,
            // which throws to reject them.
            UpdatePipelineGuard.ValidateMetadata(
                manifest.Version, manifest.Sha256, manifest.SizeBytes);
            Uri artifact = UpdatePipelineGuard.RequireHttpsUri(
                manifest.ArtifactUrl, "signed update artifact");
            // The only accepted form is the artifact host followed by a path built from the
            // version and the normalized hash. For example, version 1.2.3 gives
            // ".../releases/1.2.3/<sha256>/<exe name>".
            string immutablePath = "https://" + ArtifactHost + "/quarivio/releases/"
                + manifest.Version + "/" + manifest.Sha256 + "/Quarivio.exe";
            // The URI must use the default port, the exact host, and no query string. Its
            // AbsoluteUri, which also includes any fragment, must equal the built path exactly.
            if(!artifact.IsDefaultPort
                || !String.Equals(artifact.Host, ArtifactHost, StringComparison.Ordinal)
                || !String.IsNullOrEmpty(artifact.Query)
                || !String.Equals(artifact.AbsoluteUri, immutablePath, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "update artifact is outside the immutable first-party release namespace");
            }
        }

        /// <summary>
        /// Produces the only text that ParseManifest accepts: no whitespace, the same field order,
        /// integers in invariant culture, literal true or false, and strings escaped by Json.
        /// </summary>
        private static string Canonical(SignedUpdateManifest manifest)
        {
            var b = new StringBuilder(1024);
            b.Append('{');
            Append(b, "v", "1", false);
            Append(b, "key_id", Json(manifest.KeyId), true);
            Append(b, "release_id", Json(manifest.ReleaseId), true);
            Append(b, "sequence", manifest.Sequence.ToString(CultureInfo.InvariantCulture), true);
            Append(b, "channel", Json(manifest.Channel), true);
            Append(b, "version", Json(manifest.Version), true);
            Append(b, "minimum_version", Json(manifest.MinimumVersion), true);
            Append(b, "published_unix", manifest.PublishedUnix.ToString(CultureInfo.InvariantCulture), true);
            Append(b, "expires_unix", manifest.ExpiresUnix.ToString(CultureInfo.InvariantCulture), true);
            Append(b, "artifact_url", Json(manifest.ArtifactUrl), true);
            Append(b, "sha256", Json(manifest.Sha256), true);
            Append(b, "size_bytes", manifest.SizeBytes.ToString(CultureInfo.InvariantCulture), true);
            Append(b, "mandatory", manifest.Mandatory ? "true" : "false", true);
            Append(b, "notes", Json(manifest.Notes), true);
            b.Append('}');
            return b.ToString();
        }

        private static void Append(StringBuilder output, string name, string value, bool comma)
        {
            // Each field except the first is preceded by a comma, giving "name":value pairs with
            // no spaces.
            if(comma) output.Append(',');
            output.Append('"').Append(name).Append("\":").Append(value);
        }

        private static string Json(string value)
        {
            var result = new StringBuilder((value ?? String.Empty).Length + 2);
            result.Append('"');
            foreach(char c in value ?? String.Empty)
            {
                switch(c)
                {
                    case '"': result.Append("\\\""); break;
                    case '\\': result.Append("\\\\"); break;
                    case '\b': result.Append("\\b"); break;
                    case '\f': result.Append("\\f"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\t': result.Append("\\t"); break;
                    default:
                        if(c < 0x20)
                        {
                            result.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            result.Append(c);
                        }
                        break;
                }
            }
            return result.Append('"').ToString();
        }

        /// <summary>
        /// Accepts only unpadded base64url made of letters, digits, '-' and '_'. A length of 1 mod
        /// 4 is rejected, because no byte count encodes to that. The length limit of twice the
        /// maximum is checked cheaply before decoding.
        /// </summary>
        private static byte[] DecodeCanonicalBase64Url(
            string value, int minimumBytes, int maximumBytes, string purpose)
        {
            if(String.IsNullOrEmpty(value)
                || value.Length % 4 == 1
                || value.Length > maximumBytes * 2)
            {
                throw new InvalidDataException(purpose + " encoding is invalid");
            }
            for(int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if(!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z')
                    && !(c >= '0' && c <= '9') && c != '-' && c != '_')
                {
                    throw new InvalidDataException(purpose + " encoding is invalid");
                }
            }
            string standard = value.Replace('-', '+').Replace('_', '/');
            // Restores padding. A length of 6 gets (4 - 2) % 4 = 2 '=' characters, and a length of
            // 8 gets none.
            standard += new string('=', (4 - standard.Length % 4) % 4);
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(standard);
            }
            catch(FormatException error)
            {
                throw new InvalidDataException(purpose + " encoding is invalid", error);
            }
            // Re-encoding and comparing rejects text whose unused trailing bits are set. For
            // example, "QR" and "QQ" both decode to the single byte 0x41, but only "QQ"
            // round-trips. The decoded buffer is zeroed before the throw.
            if(decoded.Length < minimumBytes || decoded.Length > maximumBytes
                || !String.Equals(Base64Url(decoded), value, StringComparison.Ordinal))
            {
                Clear(decoded);
                throw new InvalidDataException(purpose + " encoding is invalid");
            }
            return decoded;
        }

        private static string Base64Url(byte[] value)
        {
            // Standard base64 with the padding removed and '+' and '/' mapped to '-' and '_'.
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Compares dot-separated numeric segments, treating a missing segment as 0. So "1.2"
        /// equals "1.2.0", and "1.10" is greater than "1.9". Int32.Parse throws on segments that
        /// are not numbers.
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            string[] a = left.Split('.');
            string[] b = right.Split('.');
            for(int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? Int32.Parse(a[i], CultureInfo.InvariantCulture) : 0;
                int y = i < b.Length ? Int32.Parse(b[i], CultureInfo.InvariantCulture) : 0;
                if(x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// The first character must be a letter or digit in the chosen case. '.', '_' and '-' are
        /// allowed only after it. For example, "a-1" passes and "-a" fails. With upper false,
        /// uppercase letters are rejected.
        /// </summary>
        private static bool IsStableIdentifier(string value, int maximum, bool upper)
        {
            if(String.IsNullOrEmpty(value) || value.Length > maximum) return false;
            for(int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool identifier = upper
                    ? (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    : (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                if(!identifier && !(i > 0 && (c == '.' || c == '_' || c == '-'))) return false;
            }
            return true;
        }

        /// <summary>
        /// Requires exactly length characters, all digits or a to f. Uppercase hex fails.
        /// </summary>
        private static bool IsLowerHex(string value, int length)
        {
            if(String.IsNullOrEmpty(value) || value.Length != length) return false;
            for(int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if(!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Flags C0 control characters and DEL. Null is treated as containing none.
        /// </summary>
        private static bool ContainsControl(string value)
        {
            foreach(char c in value ?? String.Empty)
            {
                if(c < 0x20 || c == 0x7f) return true;
            }
            return false;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte digest becomes 64 characters.
        /// </summary>
        private static string Hex(byte[] value)
        {
            var result = new StringBuilder(value.Length * 2);
            foreach(byte b in value) result.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return result.ToString();
        }

        private static void Clear(byte[] value)
        {
            if(value != null) Array.Clear(value, 0, value.Length);
        }

        /// <summary>
        /// A forward-only cursor over the text. Each call consumes one exact token at _offset and
        /// throws on any mismatch, so callers must request tokens in document order.
        /// </summary>
        private sealed class CanonicalJsonReader
        {
            private readonly string _value;
            private int _offset;

            internal CanonicalJsonReader(string value)
            {
                // A null document is rejected here rather than on the first read.
                _value = value ?? throw new InvalidDataException("update JSON is missing");
            }

            /// <summary>
            /// Reads a quoted key and the colon after it. The key must match the expected name
            /// ordinally.
            /// </summary>
            internal void Property(string expected)
            {
                if(!string.Equals(String(), expected, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("update JSON field order or name is invalid");
                }
                Expect(':');
            }

            internal void Expect(char expected)
            {
                // _offset advances even on a mismatch, but the throw ends the parse.
                if(_offset >= _value.Length || _value[_offset++] != expected)
                {
                    throw new InvalidDataException("update JSON is not canonical");
                }
            }

            internal string String()
            {
                Expect('"');
                var b = new StringBuilder();
                while(_offset < _value.Length)
                {
                    char c = _value[_offset++];
                    if(c == '"') return b.ToString();
                    if(c < 0x20) throw new InvalidDataException("update JSON string contains a control character");
                    if(c != '\\')
                    {
                        b.Append(c);
                        continue;
                    }
                    if(_offset >= _value.Length)
                    {
                        throw new InvalidDataException("update JSON escape is incomplete");
                    }
                    switch(_value[_offset++])
                    {
                        case '"': b.Append('"'); break;
                        case '\\': b.Append('\\'); break;
                        case '/': b.Append('/'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        case 't': b.Append('\t'); break;
                        case 'u': b.Append(ReadUnicode()); break;
                        default: throw new InvalidDataException("update JSON escape is invalid");
                    }
                }
                throw new InvalidDataException("update JSON string is incomplete");
            }

            /// <summary>
            /// Reads exactly four hex digits in either case and returns one UTF-16 unit. For
            /// example, "00e9" gives 0xE9. Surrogate halves come back one at a time, unpaired.
            /// </summary>
            private char ReadUnicode()
            {
                // Written as a subtraction from the length, so the bounds check cannot overflow.
                if(_offset > _value.Length - 4)
                {
                    throw new InvalidDataException("update JSON Unicode escape is incomplete");
                }
                int result = 0;
                for(int i = 0; i < 4; i++)
                {
                    char c = _value[_offset++];
                    int digit = c >= '0' && c <= '9' ? c - '0'
                        : c >= 'a' && c <= 'f' ? c - 'a' + 10
                        : c >= 'A' && c <= 'F' ? c - 'A' + 10
                        : -1;
                    if(digit < 0) throw new InvalidDataException("update JSON Unicode escape is invalid");
                    result = (result << 4) | digit;
                }
                return (char)result;
            }

            /// <summary>
            /// Accepts only unsigned decimal digits, with no sign, fraction or exponent, and no
            /// leading zero except a lone "0". So "007" fails and "0" passes. Anything above
            /// long.MaxValue, such as 9223372036854775808, fails TryParse.
            /// </summary>
            internal long Integer()
            {
                int start = _offset;
                if(_offset >= _value.Length || _value[_offset] < '0' || _value[_offset] > '9')
                {
                    throw new InvalidDataException("update JSON integer is invalid");
                }
                if(_value[_offset] == '0' && _offset + 1 < _value.Length
                    && _value[_offset + 1] >= '0' && _value[_offset + 1] <= '9')
                {
                    throw new InvalidDataException("update JSON integer has a leading zero");
                }
                while(_offset < _value.Length && _value[_offset] >= '0' && _value[_offset] <= '9')
                {
                    _offset++;
                }
                long result;
                if(!Int64.TryParse(_value.Substring(start, _offset - start),
                    NumberStyles.None, CultureInfo.InvariantCulture, out result))
                {
                    throw new InvalidDataException("update JSON integer is outside the supported range");
                }
                return result;
            }

            /// <summary>
            /// Only the exact lowercase literals are accepted.
            /// </summary>
            internal bool Boolean()
            {
                if(Take("true")) return true;
                if(Take("false")) return false;
                throw new InvalidDataException("update JSON Boolean is invalid");
            }

            private bool Take(string value)
            {
                // On a failed match the cursor is left unchanged, which lets Boolean try "false"
                // after "true".
                if(_offset > _value.Length - value.Length
                    || !string.Equals(_value.Substring(_offset, value.Length), value, StringComparison.Ordinal))
                {
                    return false;
                }
                _offset += value.Length;
                return true;
            }

            internal void End()
            {
                // Every call sequence ends here, so any characters left over fail the parse.
                if(_offset != _value.Length)
                {
                    throw new InvalidDataException("update JSON contains trailing data");
                }
            }
        }
    }

    /// <summary>
    /// Persists the highest committed sequence of signed application-update
    /// manifests and rejects manifests that would roll it back.
    /// </summary>
    sealed class UpdateRollbackStateStore
    {
        /// <summary>
        /// Stored inside DirectoryPath, the SecureUpdates folder under the product root.
        /// </summary>
        private const string StateFileName = "ManifestRollbackFloor.bin";
        /// <summary>
        /// Size cap on the protected file passed to both the write and the read.
        /// </summary>
        private const int MaximumStateBytes = 8 * 1024;
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// The SHA-256 of a fixed label, giving 32 bytes used as extra entropy for Protect and
        /// Unprotect. A file protected with different entropy fails to unprotect, and Read reports
        /// that as InvalidDataException.
        /// </summary>
        private static readonly byte[] Entropy = CreateEntropy();

        private static byte[] CreateEntropy()
        {
            byte[] seed = Encoding.UTF8.GetBytes("Quarivio.UpdateRollbackFloor.v1");
            try
            {
                using(SHA256 hash = SHA256.Create())
                {
                    return hash.ComputeHash(seed);
                }
            }
            finally
            {
                Array.Clear(seed, 0, seed.Length);
            }
        }

        /// <summary>
        /// The committed floor: the values a later manifest is compared against.
        /// </summary>
        private sealed class Floor
        {
            internal string KeyId { get; set; }
            internal long Sequence { get; set; }
            internal string Version { get; set; }
            internal string ManifestSha256 { get; set; }
        }

        /// <summary>
        /// This flag selects both the ProtectedData scope and the ACL mode passed to
        /// ProtectedMachineStateStorage, so the two always agree.
        /// </summary>
        private readonly bool _useCurrentUserAcl;
        private readonly DataProtectionScope _scope;
        private readonly string _statePath;

        /// <summary>
        /// The product root comes from the override, or else from the machine application-data
        /// folder. It is made absolute, and the three paths are handed to
        /// ProtectedMachineStateStorage.Prepare before any read or write.
        /// </summary>
        internal UpdateRollbackStateStore(string productRootOverride, bool useCurrentUserAcl)
        {
            _useCurrentUserAcl = useCurrentUserAcl;
            _scope = useCurrentUserAcl
                ? DataProtectionScope.CurrentUser
                : DataProtectionScope.LocalMachine;
            string productRoot = productRootOverride;
            if(String.IsNullOrWhiteSpace(productRoot))
            {
                string commonAppData = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                if(String.IsNullOrWhiteSpace(commonAppData))
                {
                    throw new DirectoryNotFoundException(
                        "The machine application-data directory is unavailable.");
                }
                productRoot = Path.Combine(commonAppData, "Quarivio");
            }
            // GetFullPath resolves a relative override against the current directory.
            ProductRoot = Path.GetFullPath(productRoot);
            DirectoryPath = Path.Combine(ProductRoot, "SecureUpdates");
            _statePath = Path.Combine(DirectoryPath, StateFileName);
            ProtectedMachineStateStorage.Prepare(
                ProductRoot, DirectoryPath, _statePath, _useCurrentUserAcl);
        }

        internal string ProductRoot { get; }
        internal string DirectoryPath { get; }
        internal string StatePath { get { return _statePath; } }

        /// <summary>
        /// Returns true when the manifest should become the new floor. It returns false when the
        /// same sequence is already committed with an identical key id, version and hash, and
        /// throws on malformed input, a rollback or a conflict. Example with a committed sequence
        /// of 5: sequence 4 throws, an identical 5 returns false, and 6 returns true, even if 6 has
        /// a different key id.
        /// </summary>
        internal static bool ValidateTransition(
            long existingSequence, string existingKeyId,
            string existingVersion, string existingManifestSha256,
            SignedUpdateManifest manifest)
        {
            if(manifest == null
                || String.IsNullOrEmpty(manifest.KeyId)
                || manifest.Sequence < 1
                || !UpdatePipelineGuard.IsStrictVersion(manifest.Version)
                || !IsLowerHex(manifest.ManifestSha256))
            {
                throw new InvalidDataException(
                    "signed update rollback state is incomplete");
            }
            // A sequence of 0 means no floor exists. The other three values must then all be null.
            if(existingSequence == 0)
            {
                if(existingKeyId != null || existingVersion != null
                    || existingManifestSha256 != null)
                {
                    throw new InvalidDataException(
                        "signed update rollback floor is internally inconsistent");
                }
                return true;
            }
            if(existingSequence < 1 || String.IsNullOrEmpty(existingKeyId)
                || !UpdatePipelineGuard.IsStrictVersion(existingVersion)
                || !IsLowerHex(existingManifestSha256))
            {
                throw new InvalidDataException("signed update rollback floor is invalid");
            }
            // A lower sequence is always refused, whatever its version or key.
            if(manifest.Sequence < existingSequence)
            {
                throw new InvalidDataException(
                    "signed update manifest was rolled back below the committed sequence");
            }
            if(manifest.Sequence == existingSequence)
            {
                if(!String.Equals(manifest.KeyId, existingKeyId, StringComparison.Ordinal)
                    || !String.Equals(manifest.Version, existingVersion, StringComparison.Ordinal)
                    || !FixedHexEquals(manifest.ManifestSha256, existingManifestSha256))
                {
                    throw new InvalidDataException(
                        "signed update sequence conflicts with the committed manifest");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the current floor if the file exists and checks the transition. It writes only
        /// when ValidateTransition returns true, then reads the file back and compares field by
        /// field. A mismatch throws IOException.
        /// </summary>
        internal void Accept(SignedUpdateManifest manifest)
        {
            // A missing file counts as no floor. A file that exists but cannot be read or
            // authenticated throws from Read instead.
            Floor existing = File.Exists(_statePath) ? Read() : null;
            if(!ValidateTransition(existing?.Sequence ?? 0,
                existing?.KeyId, existing?.Version,
                existing?.ManifestSha256, manifest))
            {
                return;
            }
            var updated = new Floor
            {
                KeyId = manifest.KeyId,
                Sequence = manifest.Sequence,
                Version = manifest.Version,
                ManifestSha256 = manifest.ManifestSha256
            };
            // Uses the newline format that Parse expects. The key id is not character-checked
            // here, but Read applies Parse's key-id rules when it reads the file back.
            byte[] plaintext = StrictUtf8.GetBytes(Serialize(updated));
            byte[] protectedState = null;
            try
            {
                // Encrypts the data with the fixed entropy under the scope chosen in the
                // constructor.
                protectedState = ProtectedData.Protect(plaintext, Entropy, _scope);
                ProtectedMachineStateStorage.WriteAtomic(
                    _statePath, protectedState, MaximumStateBytes, false, _useCurrentUserAcl);
                // Confirms that the stored bytes decrypt and parse to the values just committed.
                Floor persisted = Read();
                if(persisted.Sequence != updated.Sequence
                    || !String.Equals(persisted.KeyId, updated.KeyId, StringComparison.Ordinal)
                    || !String.Equals(persisted.Version, updated.Version, StringComparison.Ordinal)
                    || !FixedHexEquals(persisted.ManifestSha256, updated.ManifestSha256))
                {
                    throw new IOException("signed update rollback floor commit could not be verified");
                }
            }
            finally
            {
                // Both the plaintext and the ciphertext are zeroed whether or not the write
                // succeeded.
                Clear(plaintext);
                Clear(protectedState);
            }
        }

        /// <summary>
        /// Reads the protected file within the size cap, unprotects it, and requires 1 to 1024
        /// plaintext bytes of valid UTF-8 before parsing. A CryptographicException is rethrown as
        /// InvalidDataException, so a tampered file or one from the other scope fails the same way
        /// as a malformed one.
        /// </summary>
        private Floor Read()
        {
            byte[] protectedState = null;
            byte[] plaintext = null;
            try
            {
                protectedState = ProtectedMachineStateStorage.ReadExactTrusted(
                    _statePath, MaximumStateBytes, _useCurrentUserAcl);
                plaintext = ProtectedData.Unprotect(protectedState, Entropy, _scope);
                if(plaintext == null || plaintext.Length < 1 || plaintext.Length > 1024)
                {
                    throw new InvalidDataException("signed update rollback state size is invalid");
                }
                string text;
                try
                {
                    text = StrictUtf8.GetString(plaintext);
                }
                catch(DecoderFallbackException error)
                {
                    throw new InvalidDataException(
                        "signed update rollback state UTF-8 is invalid", error);
                }
                return Parse(text);
            }
            catch(CryptographicException error)
            {
                throw new InvalidDataException(
                    "signed update rollback state authentication failed", error);
            }
            finally
            {
                Clear(protectedState);
                Clear(plaintext);
            }
        }

        /// <summary>
        /// Writes five newline-terminated lines: a format marker "1", the key id, the sequence, the
        /// version and the hash. For example, "1\nk1\n7\n1.2.3\n&lt;64 hex&gt;\n". The trailing
        /// newline makes Split return six parts.
        /// </summary>
        private static string Serialize(Floor floor)
        {
            return "1\n"
                + floor.KeyId + "\n"
                + floor.Sequence.ToString(CultureInfo.InvariantCulture) + "\n"
                + floor.Version + "\n"
                + floor.ManifestSha256 + "\n";
        }

        /// <summary>
        /// Requires exactly six parts: marker "1", a key id of 1 to 64 characters, a positive
        /// unsigned sequence, a strict version, 64 lowercase hex characters, and an empty final
        /// part.
        /// </summary>
        private static Floor Parse(string value)
        {
            string[] fields = (value ?? String.Empty).Split('\n');
            long sequence;
            if(fields.Length != 6 || fields[0] != "1" || String.IsNullOrEmpty(fields[1])
                || fields[1].Length > 64
                || !Int64.TryParse(fields[2], NumberStyles.None,
                    CultureInfo.InvariantCulture, out sequence)
                || sequence < 1
                || !UpdatePipelineGuard.IsStrictVersion(fields[3])
                || !IsLowerHex(fields[4]) || fields[5].Length != 0)
            {
                throw new InvalidDataException("signed update rollback state is invalid");
            }
            // Applies the same rule as the manifest's lowercase identifier check: a lowercase
            // letter or digit first, with '.', '_' and '-' allowed after it.
            for(int i = 0; i < fields[1].Length; i++)
            {
                char c = fields[1][i];
                bool identifier = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                if(!identifier && !(i > 0 && (c == '.' || c == '_' || c == '-')))
                {
                    throw new InvalidDataException(
                        "signed update rollback key identifier is invalid");
                }
            }
            return new Floor
            {
                KeyId = fields[1],
                Sequence = sequence,
                Version = fields[3],
                ManifestSha256 = fields[4]
            };
        }

        /// <summary>
        /// Only a 64-character lowercase hex string, the form Verify produces, passes this check.
        /// </summary>
        private static bool IsLowerHex(string value)
        {
            if(value == null || value.Length != 64)
            {
                return false;
            }
            for(int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// ORs together the XOR of all 64 character pairs with no early exit. If either value is
        /// not 64 lowercase hex characters, it returns false, which callers treat as a mismatch.
        /// </summary>
        private static bool FixedHexEquals(string left, string right)
        {
            if(!IsLowerHex(left) || !IsLowerHex(right))
            {
                return false;
            }
            int difference = 0;
            for(int i = 0; i < left.Length; i++)
            {
                difference |= left[i] ^ right[i];
            }
            return difference == 0;
        }

        private static void Clear(byte[] value)
        {
            // A null buffer is ignored, since a read or write may fail before a buffer is
            // assigned.
            if(value != null)
            {
                Array.Clear(value, 0, value.Length);
            }
        }
    }
}
