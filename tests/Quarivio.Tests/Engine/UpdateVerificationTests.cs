/*
 * Checks the update path's signature and policy gates. Verify takes a base64url manifest, a
 * base64url signature, a key id, trusted RSA public parameters and the current Unix time, and
 * returns the parsed SignedUpdateManifest. ParsePendingEnvelope checks the server's envelope,
 * ValidateArtifactFile checks the downloaded file, and BuildArtifactRequest builds the download
 * request. Manifest assembles the JSON text field by field so each test can vary one field, and
 * Sign produces a PKCS#1 v1.5 SHA-256 signature over its exact UTF-8 bytes. A bad signature or key
 * id throws CryptographicException, while a correctly signed manifest with fields outside policy
 * throws InvalidDataException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Engine
{
    public class UpdateVerificationTests
    {
        private const string KeyId = "test-rs256-primary";
        /// <summary>
        /// Sixty-four hex characters, the length of a SHA-256 digest written in hex.
        /// </summary>
        private static readonly string ArtifactSha = new string('a', 64);
        /// <summary>
        /// Read once per test run and shared, so the times inside the manifests and the time passed
        /// to Verify agree.
        /// </summary>
        private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // RSA-3072 keys are slow to make, so the tests share one trusted and one foreign key.
        private static readonly RSA Key = RSA.Create(3072);
        /// <summary>
        /// Never passed to Verify as the trusted key, so signatures made with it must fail.
        /// </summary>
        private static readonly RSA Foreign = RSA.Create(3072);

        /// <summary>
        /// urlSha defaults to sha, which defaults to ArtifactSha, so unless a test overrides one,
        /// the URL path and the sha256 field carry the same digest.
        /// </summary>
        private static string Manifest(string version = "2.1.0", string? sha = null, string? urlSha = null,
            long? expires = null, string notes = "fixes")
        {
            sha ??= ArtifactSha;
            urlSha ??= sha;
            // Built by string concatenation, so the signed bytes are exactly the bytes the
            // verifier receives. Publication is 60 s before Now and expiry is one hour after,
            // unless a test overrides it.
            return "{\"v\":1,\"key_id\":\"" + KeyId + "\",\"release_id\":\"" + new string('1', 32) + "\"," +
                "\"sequence\":7,\"channel\":\"app\",\"version\":\"" + version + "\",\"minimum_version\":\"2.0.0\"," +
                "\"published_unix\":" + (Now - 60).ToString(CultureInfo.InvariantCulture) + "," +
                "\"expires_unix\":" + (expires ?? Now + 3600).ToString(CultureInfo.InvariantCulture) + "," +
                "\"artifact_url\":\"https://downloads.quarivio.example/quarivio/releases/" + version + "/" + urlSha + "/Quarivio.exe\"," +
                "\"sha256\":\"" + sha + "\",\"size_bytes\":4096,\"mandatory\":false,\"notes\":\"" + notes + "\"}";
        }

        /// <summary>
        /// Base64url without padding: bytes FB FF become "+/8=" in standard Base64, then "-_8".
        /// </summary>
        private static string B64(byte[] value) =>
            Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// The signature covers the UTF-8 bytes of the same string that each test base64url-encodes
        /// for Verify, so any edit to the text breaks it.
        /// </summary>
        private static string Sign(RSA key, string document) =>
            B64(key.SignData(Encoding.UTF8.GetBytes(document), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        [Fact]
        public void ASignedManifestIsAcceptedAndAnAlteredOrForeignOneIsRefused()
        {
            RSA key = Key;
            // Only the public half is exported, as the verifier would hold it.
            RSAParameters trusted = key.ExportParameters(false);
            string document = Manifest();

            SignedUpdateManifest accepted = UpdateManifestVerifier.Verify(
                B64(Encoding.UTF8.GetBytes(document)), Sign(key, document), KeyId, trusted, Now);
            Assert.Equal("2.1.0", accepted.Version);
            Assert.Equal(ArtifactSha, accepted.Sha256);
            Assert.Equal(4096, accepted.SizeBytes);
            // ManifestSha256 must be the lower-case hex SHA-256 of the raw manifest bytes that
            // were signed.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document))).ToLowerInvariant(),
                accepted.ManifestSha256);

            // The body changed after signing: the signed hash no longer matches.
            string altered = Manifest(notes: "fixes!");
            // The altered body is sent with the signature made over the original body.
            Assert.Throws<CryptographicException>(() => UpdateManifestVerifier.Verify(
                B64(Encoding.UTF8.GetBytes(altered)), Sign(key, document), KeyId, trusted, Now));
            // Signed by a key this build does not trust.
            Assert.Throws<CryptographicException>(() => UpdateManifestVerifier.Verify(
                B64(Encoding.UTF8.GetBytes(document)), Sign(Foreign, document), KeyId, trusted, Now));
            // Signed by the trusted key but naming another key id.
            Assert.Throws<CryptographicException>(() => UpdateManifestVerifier.Verify(
                B64(Encoding.UTF8.GetBytes(document)), Sign(key, document), "other-key", trusted, Now));
        }

        [Fact]
        public void TheArtifactOfAVerifiedManifestIsRequestedFromItsSignedAddress()
        {
            string document = Manifest();
            SignedUpdateManifest accepted = UpdateManifestVerifier.Verify(
                B64(Encoding.UTF8.GetBytes(document)), Sign(Key, document), KeyId, Key.ExportParameters(false), Now);

            using HttpRequestMessage request = UpdateService.BuildArtifactRequest(new Uri(accepted.ArtifactUrl));
            // The request must target exactly the signed artifact URL, with no rewriting.
            Assert.Equal(accepted.ArtifactUrl, request.RequestUri!.AbsoluteUri);
        }

        [Theory]
        [InlineData("url-hash")]
        [InlineData("expired")]
        [InlineData("upper-case-hash")]
        public void ASignedManifestWithFieldsOutsideThePolicyIsRefused(string fault)
        {
            RSA key = Key;
            // Each case is validly signed but breaks one rule. "url-hash" puts a different digest
            // in the URL path than in the sha256 field, "expired" sets expiry one second before
            // Now, and the last case writes the digest in upper-case hex.
            string document = fault switch
            {
                "url-hash" => Manifest(urlSha: new string('b', 64)),
                "expired" => Manifest(expires: Now - 1),
                _ => Manifest(sha: new string('A', 64)),
            };

            Assert.Throws<InvalidDataException>(() => UpdateManifestVerifier.Verify(
                B64(Encoding.UTF8.GetBytes(document)), Sign(key, document), KeyId, key.ExportParameters(false), Now));
        }

        [Fact]
        public void TheAuthorityEnvelopeIsRefusedWhenItsClockOrLeaseIsOutOfBounds()
        {
            // Builds an envelope with a chosen lease expiry and server clock; the manifest and
            // signature values are placeholders that are not checked here.
            string Envelope(long lease, long server) =>
                "{\"v\":1,\"ok\":true,\"action\":\"update\",\"manifest\":\"bQ\",\"signature\":\"cw\"," +
                "\"authorization_expires_unix\":" + lease.ToString(CultureInfo.InvariantCulture) +
                ",\"server_unix\":" + server.ToString(CultureInfo.InvariantCulture) + "}";

            // A lease 120 s ahead with the server clock equal to Now is accepted.
            PendingUpdateEnvelope envelope = UpdateManifestVerifier.ParsePendingEnvelope(Envelope(Now + 120, Now), Now);
            Assert.True(envelope.HasUpdate);
            Assert.Equal("bQ", envelope.ManifestBase64Url);

            // A server clock 301 s behind Now must be refused.
            Assert.Throws<InvalidDataException>(() =>
                UpdateManifestVerifier.ParsePendingEnvelope(Envelope(Now + 120, Now - 301), Now));
            // A lease expiring exactly at Now counts as already over.
            Assert.Throws<InvalidDataException>(() =>
                UpdateManifestVerifier.ParsePendingEnvelope(Envelope(Now, Now), Now));
            // Adding one space before "ok" must be refused, so the parser rejects text that
            // differs from the compact form even when the JSON means the same.
            Assert.Throws<InvalidDataException>(() =>
                UpdateManifestVerifier.ParsePendingEnvelope(Envelope(Now + 120, Now).Replace(",\"ok\"", ", \"ok\""), Now));
        }

        [Fact]
        public void ADownloadedArtifactIsAcceptedOnlyWithTheSignedSizeAndHash()
        {
            string path = Path.Combine(Path.GetTempPath(), "quarivio-artifact-" + Guid.NewGuid().ToString("N"));
            try
            {
                byte[] content = Encoding.ASCII.GetBytes("signed update artifact bytes");
                File.WriteAllBytes(path, content);
                string sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

                // The exact size and the lower-case hex digest pass without throwing.
                UpdatePipelineGuard.ValidateArtifactFile(path, content.Length, sha);

                // A size one byte larger than the file must be refused.
                Assert.Throws<InvalidDataException>(() =>
                    UpdatePipelineGuard.ValidateArtifactFile(path, content.Length + 1, sha));
                // Flipping the lowest bit of the first byte keeps the size but changes the hash.
                content[0] ^= 0x01;
                File.WriteAllBytes(path, content);
                Assert.Throws<InvalidDataException>(() =>
                    UpdatePipelineGuard.ValidateArtifactFile(path, content.Length, sha));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
