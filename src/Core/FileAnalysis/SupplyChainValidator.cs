/*
 * Decides whether an executable on disk can be trusted by combining an Authenticode probe, the
 * embedded signer certificate and an X.509 chain probe into one SupplyChainReport verdict.
 * ValidateCore drives the whole check. It tests the settings switch, file presence and size, then
 * hashes the open file, runs both probes, rehashes, and picks a verdict in a fixed order of
 * precedence. Every exit goes through Finish, which updates shared telemetry and, only when asked,
 * turns a blocking verdict into a threat through CreateThreat and RecordDetection. A process-wide
 * never-trust thumbprint set, guarded by a lock, overrides chain results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Quarivio.Models;

namespace Quarivio.Core.FileAnalysis
{
    /// <summary>
    /// Result for a supply-chain-trust check.
    ///
    /// The validator is a fail-closed trust boundary: incomplete validation is
    /// not trusted evidence.
    /// </summary>
    public sealed class SupplyChainReport
    {
        public string FilePath { get; set; }
        public SupplyChainVerdict Verdict { get; set; }
        /// <summary>
        /// Set to true only on paths that reach a definite answer. Every Indeterminate exit leaves
        /// it false, and IsBlockingFinding ignores reports where it is false.
        /// </summary>
        public bool ValidationComplete { get; set; }
        public bool IsSigned { get; set; }
        /// <summary>
        /// Uppercase hex SHA-256 of the file bytes as first read, 64 characters without dashes. It
        /// stays null when validation stops before hashing.
        /// </summary>
        public string ContentSha256 { get; set; }
        public string SignerCommonName { get; set; }
        public string Thumbprint { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string Issuer { get; set; }
        /// <summary>
        /// Copied from the chain evidence, so it stays false for unsigned files and for any exit
        /// before the chain probe returns.
        /// </summary>
        public bool RevocationChecked { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Carries what a chain probe learned about the signer certificate. ValidateCore reads the
    /// Status bits before IsValid, so a probe must report problems in Status for the revoked and
    /// expired verdicts to appear.
    /// </summary>
    internal sealed class SupplyChainChainEvidence
    {
        internal bool IsValid { get; set; }
        internal bool RevocationChecked { get; set; }
        internal X509ChainStatusFlags Status { get; set; }
        internal string Detail { get; set; }
    }

    /// <summary>
    /// Inspects Authenticode signatures on files we are about to execute.
    ///
    /// The Authenticode decision, certificate-chain and online revocation
    /// validation are delegated to Windows' cryptography and chain-building
    /// APIs. The file content is hashed before and after validation so that a
    /// file changed during the check is never reported as trusted.
    ///
    /// Failure modes (all swallowed; validation never crashes the host process):
    ///   - Authenticode validation fails or the file changes during validation.
    ///   - The certificate chain or online revocation status cannot be completed.
    /// </summary>
    public static class SupplyChainValidator
    {
        // Thumbprints that always produce a SignedKnownBadPublisher
        // verdict regardless of chain validity.
        private static readonly HashSet<string> NeverTrustThumbprints =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// HashSet has no built-in synchronization, so both registration and lookup take this lock.
        /// </summary>
        private static readonly object ThumbprintLock = new object();
        /// <summary>
        /// Only _lastDetail is read and written under this lock; the numeric telemetry fields use
        /// Interlocked and Volatile operations instead.
        /// </summary>
        private static readonly object TelemetryLock = new object();

        // Files above this cap are NOT declared clean or hostile; they are
        // reported as indeterminate.
        internal const long MaximumValidationBytes = 16L * 1024L * 1024L; // 16 MiB

        // Chain-build URL retrieval timeout.
        private const int MaximumRevocationTimeoutSeconds = 3;

        /// <summary>
        /// Telemetry written by Finish on every exit and exposed through the read-only properties
        /// below. Completion and verdict are stored as ints so Volatile can publish them.
        /// </summary>
        private static long _validationsTotal;
        private static long _scanConsumerValidationsTotal;
        /// <summary>
        /// Zero means no validation has finished yet, which LastValidationUtc maps to null.
        /// </summary>
        private static long _lastValidationUtcTicks;
        private static int _lastValidationComplete;
        private static int _lastVerdict;
        private static string _lastDetail;

        /// <summary>Production validation invocations, including monitor traffic.</summary>
        public static long ValidationsTotal => Interlocked.Read(ref _validationsTotal);

        /// <summary>
        /// Validations requested by the scanner only.
        /// </summary>
        public static long ScanConsumerValidationsTotal => Interlocked.Read(ref _scanConsumerValidationsTotal);
        public static DateTime? LastValidationUtc
        {
            get
            {
                long ticks = Interlocked.Read(ref _lastValidationUtcTicks);
                return ticks > 0L ? new DateTime(ticks, DateTimeKind.Utc) : (DateTime?)null;
            }
        }
        public static bool LastValidationComplete => Volatile.Read(ref _lastValidationComplete) == 1;
        public static SupplyChainVerdict LastVerdict => (SupplyChainVerdict)Volatile.Read(ref _lastVerdict);
        public static string LastDetail { get { lock (TelemetryLock) return _lastDetail; } }

        /// <summary>
        /// Validates a file's Authenticode content and, for embedded signatures,
        /// certificate chain.
        /// </summary>
        public static SupplyChainReport Validate(string filePath)
            => ValidateCore(filePath, null, false, WinTrust.IsEmbeddedSignatureTrusted, BuildChainEvidence);

        /// <summary>Scanner gate; caller has just bound the exact bytes to this PE.</summary>
        internal static SupplyChainReport ValidateForScan(string filePath, string expectedSha256)
        {
            // Counts scanner requests separately. Finish still adds the same call to
            // ValidationsTotal, so this count is a subset of that one.
            Interlocked.Increment(ref _scanConsumerValidationsTotal);
            return ValidateCore(filePath, expectedSha256, false, WinTrust.IsEmbeddedSignatureTrusted, BuildChainEvidence);
        }

        /// <summary>Unit-test seam; WinTrust and X509 chain authorities are injected.</summary>
        internal static SupplyChainReport ValidateForTest(string filePath,
                                                          string expectedSha256,
                                                          Func<string, bool> authenticodeProbe,
                                                          Func<X509Certificate2, SupplyChainChainEvidence> chainProbe)
            => ValidateCore(filePath, expectedSha256, false, authenticodeProbe, chainProbe);

        /// <summary>
        /// Precondition failures (disabled, missing, unsized, oversized, missing probe) exit before
        /// the file is opened; disabled is the one early exit reported complete and acceptable.
        /// After that, precedence is: hash mismatch, no signer, never-trust thumbprint, chain probe
        /// failure or no evidence, Revoked, NotTimeValid, other chain errors, failed Authenticode,
        /// then Trusted.
        /// </summary>
        private static SupplyChainReport ValidateCore(
            string filePath,
            string expectedSha256,
            bool emitThreat,
            Func<string, bool> authenticodeProbe,
            Func<X509Certificate2, SupplyChainChainEvidence> chainProbe)
        {
            var report = new SupplyChainReport { FilePath = filePath };
            if (!QuarivioSettings.Current.SupplyChainValidatorEnabled)
            {
                report.Verdict = SupplyChainVerdict.UnsignedAcceptable;
                report.ValidationComplete = true;
                report.Detail = "Supply-chain validation is disabled.";
                return Finish(report, false);
            }

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                report.Verdict = SupplyChainVerdict.Indeterminate;
                report.Detail = "The executable was unavailable for trust validation.";
                return Finish(report, false);
            }

            // Reading the length can throw for access or path errors; that becomes Indeterminate
            // instead of propagating.
            long length;
            try
            {
                length = new FileInfo(filePath).Length;
            }
            catch (Exception ex)
            {
                report.Verdict = SupplyChainVerdict.Indeterminate;
                report.Detail = "Executable size could not be bounded: " + Bound(ex.GetBaseException().Message, 384);
                return Finish(report, false);
            }
            // Zero-length files are rejected along with oversized ones. With 16 MiB = 16,777,216
            // bytes, a file of exactly that size is validated, and one byte more is Indeterminate.
            if (length <= 0L || length > MaximumValidationBytes)
            {
                report.Verdict = SupplyChainVerdict.Indeterminate;
                report.Detail = "Executable trust validation is limited to "
                    + MaximumValidationBytes.ToString() + " bytes; oversized files remain coverage-incomplete.";
                return Finish(report, false);
            }
            // The production entry points pass fixed method delegates here, so only
            // ValidateForTest can supply a null probe.
            if (authenticodeProbe == null || chainProbe == null)
            {
                report.Verdict = SupplyChainVerdict.Indeterminate;
                report.Detail = "A required trust validator is unavailable.";
                return Finish(report, false);
            }

            // Declared outside the try so the finally can dispose it on every exit, including
            // early returns inside the using block.
            X509Certificate2 signerCertificate = null;
            try
            {
                // FileShare.Read lets other processes read but refuses new write opens while this
                // stream is held. The before and after hashes compare the content around the
                // probes.
                using (var stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 64 * 1024,
                    FileOptions.SequentialScan))
                {
                    // expectedSha256 binds the check to bytes the caller already hashed. A null or
                    // blank value skips this comparison, and the comparison ignores hex case.
                    string before = ComputeSha256(stream);
                    report.ContentSha256 = before;
                    if (!string.IsNullOrWhiteSpace(expectedSha256)
                        && !string.Equals(before, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        report.Verdict = SupplyChainVerdict.Indeterminate;
                        report.Detail = "Executable identity changed before trust validation.";
                        return Finish(report, false);
                    }

                    bool authenticodeTrusted;
                    string authenticodeDetail = null;
                    try
                    {
                        // The signer is read by path rather than through the open stream, which is
                        // why the stream is hashed on both sides of this step.
                        using (var signer = X509Certificate.CreateFromSignedFile(filePath))
                        {
                            if (signer != null)
                                signerCertificate = new X509Certificate2(signer);
                        }
                    }
                    catch (CryptographicException)
                    {
                        // Unsigned PE or catalog-only signature.
                    }
                    // The Authenticode probe runs now, but its result is acted on only after the
                    // chain checks, so a chain problem outranks an Authenticode failure. A thrown
                    // probe is recorded as a detail instead of escaping.
                    try
                    {
                        authenticodeTrusted = authenticodeProbe(filePath);
                    }
                    catch (Exception ex)
                    {
                        authenticodeTrusted = false;
                        authenticodeDetail = "Windows Authenticode validation failed: "
                            + Bound(ex.GetBaseException().Message, 384);
                    }

                    // ComputeSha256 rewinds to position 0, so this rehashes the whole file rather
                    // than the empty remainder left by the first pass.
                    string after = ComputeSha256(stream);
                    // Any difference between the two reads, or from the caller's expected hash,
                    // yields Indeterminate rather than a verdict about bytes that were not the
                    // ones probed.
                    if (!string.Equals(before, after, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(expectedSha256)
                            && !string.Equals(after, expectedSha256, StringComparison.OrdinalIgnoreCase)))
                    {
                        report.Verdict = SupplyChainVerdict.Indeterminate;
                        report.Detail = "Executable identity changed during trust validation.";
                        return Finish(report, false);
                    }

                    // With no certificate, a thrown Authenticode probe leaves the answer unknown,
                    // while a probe that merely returned false is treated as a plain unsigned
                    // file.
                    if (signerCertificate == null)
                    {
                        if (!string.IsNullOrEmpty(authenticodeDetail))
                        {
                            report.Verdict = SupplyChainVerdict.Indeterminate;
                            report.Detail = authenticodeDetail;
                            return Finish(report, false);
                        }
                        // No embedded signature exists.
                        report.ValidationComplete = true;
                        report.Verdict = IsSuspiciousLocation(filePath)
                            ? SupplyChainVerdict.UnsignedSuspicious
                            : SupplyChainVerdict.UnsignedAcceptable;
                        report.Detail = "No embedded Authenticode certificate is present.";
                        return Finish(report, false);
                    }

                    report.IsSigned = true;
                    // GetNameInfo may return null; the fallback keeps the Trusted detail text and
                    // the threat description readable.
                    report.SignerCommonName = signerCertificate
                        .GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? "(unknown)";
                    // Normalised the same way as RegisterBadThumbprint input, so the lookup below
                    // compares like with like.
                    report.Thumbprint = NormalizeThumbprint(signerCertificate.Thumbprint);
                    report.NotBefore = signerCertificate.NotBefore;
                    report.NotAfter = signerCertificate.NotAfter;
                    report.Issuer = signerCertificate.Issuer;

                    lock (ThumbprintLock)
                    {
                        // A null thumbprint is looked up as an empty string, which
                        // RegisterBadThumbprint never stores, so it cannot match. This check
                        // precedes the chain probe, so a listed signer is flagged even when its
                        // chain is valid.
                        if (NeverTrustThumbprints.Contains(report.Thumbprint ?? string.Empty))
                        {
                            report.ValidationComplete = true;
                            report.Verdict = SupplyChainVerdict.SignedKnownBadPublisher;
                            report.Detail = "The exact signer thumbprint is on the local revocation list.";
                            return Finish(report, emitThreat);
                        }
                    }

                    SupplyChainChainEvidence evidence;
                    try
                    {
                        evidence = chainProbe(signerCertificate);
                    }
                    catch (Exception ex)
                    {
                        // A signed file whose chain cannot be evaluated is reported complete and
                        // SignedUntrusted. IsBlockingFinding counts this verdict, unlike the
                        // Indeterminate exits.
                        report.ValidationComplete = true;
                        report.Verdict = SupplyChainVerdict.SignedUntrusted;
                        report.Detail = "Certificate-chain validation failed closed: "
                            + Bound(ex.GetBaseException().Message, 384);
                        return Finish(report, emitThreat);
                    }
                    if (evidence == null)
                    {
                        report.ValidationComplete = true;
                        report.Verdict = SupplyChainVerdict.SignedUntrusted;
                        report.Detail = "Certificate-chain validation returned no evidence.";
                        return Finish(report, emitThreat);
                    }
                    report.RevocationChecked = evidence.RevocationChecked;

                    // Flags are tested in this order, so Status = Revoked | NotTimeValid yields
                    // SignedRevoked, not SignedExpired.
                    if ((evidence.Status & X509ChainStatusFlags.Revoked) != 0)
                    {
                        report.ValidationComplete = true;
                        report.Verdict = SupplyChainVerdict.SignedRevoked;
                        report.Detail = "The signing certificate is revoked. " + Bound(evidence.Detail, 384);
                        return Finish(report, emitThreat);
                    }
                    if ((evidence.Status & X509ChainStatusFlags.NotTimeValid) != 0)
                    {
                        report.ValidationComplete = true;
                        report.Verdict = SupplyChainVerdict.SignedExpired;
                        report.Detail = "The signing certificate is outside its validity period. "
                            + Bound(evidence.Detail, 384);
                        return Finish(report, emitThreat);
                    }
                    // Any remaining status bit fails here, including RevocationStatusUnknown and
                    // OfflineRevocation. A revocation status that could not be obtained therefore
                    // ends as SignedUntrusted rather than Trusted.
                    if (!evidence.IsValid || evidence.Status != X509ChainStatusFlags.NoError)
                    {
                        report.ValidationComplete = true;
                        report.Verdict = SupplyChainVerdict.SignedUntrusted;
                        report.Detail = "Certificate-chain or revocation status is not trusted: "
                            + Bound(evidence.Detail, 384);
                        return Finish(report, emitThreat);
                    }
                    // Reached only with a clean chain. The Authenticode result decides last,
                    // reusing any exception text captured earlier.
                    if (!authenticodeTrusted)
                    {
                        report.ValidationComplete = true;
                        report.Verdict = SupplyChainVerdict.SignedUntrusted;
                        report.Detail = string.IsNullOrEmpty(authenticodeDetail)
                            ? "The embedded signature does not validate for the executable's exact content."
                            : authenticodeDetail;
                        return Finish(report, emitThreat);
                    }

                    // Trusted requires a signer, matching hashes, an unlisted thumbprint, a built
                    // chain with no status flags and a passing Authenticode probe. Finish gets
                    // false, so this result raises no threat.
                    report.ValidationComplete = true;
                    report.Verdict = SupplyChainVerdict.Trusted;
                    report.Detail = "Exact Authenticode content and the signer chain are trusted for "
                        + report.SignerCommonName + ".";
                    return Finish(report, false);
                }
            }
            catch (Exception ex)
            {
                // Errors from opening or hashing the file land here as Indeterminate, with
                // ValidationComplete left false.
                report.Verdict = SupplyChainVerdict.Indeterminate;
                report.Detail = "Trust validation could not complete: " + Bound(ex.GetBaseException().Message, 384);
                return Finish(report, false);
            }
            finally
            {
                // Runs after every return inside the try and releases the certificate copy made
                // from the signed file.
                try { signerCertificate?.Dispose(); } catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Builds the chain with online revocation for every element except the root. It ORs all
        /// status flags into one mask and joins up to 8 distinct status texts as the detail.
        /// </summary>
        private static SupplyChainChainEvidence BuildChainEvidence(X509Certificate2 cert)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            // Caps each URL fetch during the build at MaximumRevocationTimeoutSeconds, 3 seconds.
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(MaximumRevocationTimeoutSeconds);
            // A certificate is trusted only because the normal chain policy
            // builds without status errors.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            // The result of Build is kept separately because ValidateCore requires both a true
            // result and an empty flag mask.
            bool built = chain.Build(cert);
            X509ChainStatusFlags statuses = X509ChainStatusFlags.NoError;
            var details = new List<string>();
            foreach (X509ChainStatus status in chain.ChainStatus ?? Array.Empty<X509ChainStatus>())
            {
                statuses |= status.Status;
                if (!string.IsNullOrWhiteSpace(status.StatusInformation))
                    details.Add(status.StatusInformation.Trim());
            }
            // False whenever either revocation-uncertainty flag is set. For example, Status =
            // RevocationStatusUnknown gives false here, and ValidateCore also rejects it through
            // its non-NoError test.
            bool revocationChecked = (statuses
                & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) == 0;
            return new SupplyChainChainEvidence
            {
                IsValid = built,
                RevocationChecked = revocationChecked,
                Status = statuses,
                Detail = details.Count == 0
                    ? (built ? "Chain build succeeded." : "Chain build failed without a status code.")
                    : string.Join("; ", details.Distinct(StringComparer.OrdinalIgnoreCase).Take(8))
            };
        }

        /// <summary>
        /// Adds a thumbprint to the never-trust set.
        /// </summary>
        public static void RegisterBadThumbprint(string thumbprint)
        {
            // Normalising here and in ValidateCore makes "ab cd ef" and "ABCDEF" the same entry.
            // Null or blank input is ignored.
            string normalised = NormalizeThumbprint(thumbprint);
            if (string.IsNullOrEmpty(normalised)) return;
            lock (ThumbprintLock) NeverTrustThumbprints.Add(normalised);
        }

        internal static bool IsBlockingFinding(SupplyChainReport report)
        {
            // Only complete Signed* failure verdicts block. Null, Indeterminate, unsigned and
            // Trusted reports all return false.
            if (report == null || !report.ValidationComplete) return false;
            return report.Verdict == SupplyChainVerdict.SignedRevoked
                || report.Verdict == SupplyChainVerdict.SignedExpired
                || report.Verdict == SupplyChainVerdict.SignedUntrusted
                || report.Verdict == SupplyChainVerdict.SignedKnownBadPublisher;
        }

        internal static ThreatInfo CreateThreat(
            SupplyChainReport report,
            string contentSha256,
            RemediationFileIdentity identity)
        {
            // A null result tells the caller there is nothing to act on.
            if (!IsBlockingFinding(report)) return null;
            // A known-bad publisher or a revoked signer maps to Critical; expired and untrusted
            // signers map to High.
            var threat = new ThreatInfo
            {
                FilePath = report.FilePath,
                ThreatName = "Supply chain risk: " + report.Verdict.ToString(),
                Severity = report.Verdict == SupplyChainVerdict.SignedKnownBadPublisher
                        || report.Verdict == SupplyChainVerdict.SignedRevoked
                    ? ThreatSeverity.Critical
                    : ThreatSeverity.High,
                Type = ThreatType.Generic,
                Description = report.Detail + " (Signer: " + (report.SignerCommonName ?? "unknown") + ")",
                DetectedAt = DateTime.UtcNow,
                Detector = "SupplyChainValidator",
                Hash = contentSha256,
                DetectedFileIdentity = RemediationSafety.CloneFileIdentity(identity)
            };
            // Tags the threat with MITRE ATT&CK technique T1195, Supply Chain Compromise.
            ThreatIntel.MitreTagger.Tag(threat, "T1195");
            return threat;
        }

        internal static void RecordDetection(SupplyChainReport report, ThreatInfo threat)
        {
            if (report == null || threat == null) return;
            // Adds a graph signal keyed by path and signer thumbprint, then logs a warning. A
            // logging failure is swallowed, but an exception from AddSignal is not caught here.
            DefenseGraph.AddSignal(report.FilePath, 0, report.Thumbprint, null, new DefenseSignal
            {
                Kind = "SupplyChain",
                Detector = "SupplyChainValidator",
                Detail = report.Detail,
                Severity = threat.Severity,
                MitreTechniqueId = "T1195"
            });
            try
            {
                Logging.EventLogger.Instance.Warning("SupplyChainValidator",
                    report.FilePath + " -> " + report.Verdict.ToString() + " (" + report.Detail + ")");
            }
            catch { /* logging is best effort */ }
        }

        private static SupplyChainReport Finish(SupplyChainReport report, bool emitThreat)
        {
            // Every exit of ValidateCore passes through here, so ValidationsTotal counts every
            // call whatever the outcome.
            Interlocked.Increment(ref _validationsTotal);
            Interlocked.Exchange(ref _lastValidationUtcTicks, DateTime.UtcNow.Ticks);
            Volatile.Write(ref _lastValidationComplete, report?.ValidationComplete == true ? 1 : 0);
            Volatile.Write(ref _lastVerdict, (int)(report?.Verdict ?? SupplyChainVerdict.Indeterminate));
            // Detail is capped at 512 characters here, while ValidateCore caps embedded messages
            // at 384.
            lock (TelemetryLock) _lastDetail = Bound(report?.Detail, 512);
            // Threat handling runs only when the caller asked for it and the report blocks. No
            // file identity is passed.
            if (emitThreat && IsBlockingFinding(report))
            {
                ThreatInfo threat = CreateThreat(report, report.ContentSha256, identity: null);
                RecordDetection(report, threat);
                try
                {
                    // The returned task is not awaited, so only exceptions thrown synchronously by
                    // the call reach this catch.
                    QuarivioEngine.ThreatActions?.HandleThreatAsync(
                        threat,
                        System.Threading.CancellationToken.None);
                }
                catch { /* best effort */ }
            }
            return report;
        }

        private static string ComputeSha256(Stream stream)
        {
            // Rewinding makes each call hash the whole file regardless of earlier reads.
            stream.Position = 0L;
            using var sha = SHA256.Create();
            // BitConverter yields dash-separated uppercase byte pairs; removing the dashes leaves
            // 64 uppercase hex characters.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        private static string NormalizeThumbprint(string thumbprint)
        {
            if (string.IsNullOrWhiteSpace(thumbprint)) return null;
            // Normalise to a canonical uppercase-no-spaces form so we don't
            // miss matches on formatting differences.
            return thumbprint.Replace(" ", string.Empty).Trim().ToUpperInvariant();
        }

        private static bool IsSuspiciousLocation(string filePath)
        {
            try
            {
                // The matches below are substring tests on the lowercased path with backslash
                // separators, so a path written with forward slashes is not flagged.
                string full = filePath.ToLowerInvariant();
                // Classic dropper locations.
                if (full.Contains(@"\appdata\local\temp\")) return true;
                if (full.Contains(@"\users\public\")) return true;
                if (full.Contains(@"\windows\temp\")) return true;
                if (full.Contains(@"\programdata\")) return true;
            }
            catch { /* tolerate */ }
            return false;
        }

        private static string Bound(string value, int max)
        {
            // Collapses line breaks to spaces and truncates. For example, "a\r\nb" becomes "a  b",
            // and a 500-character message with max 384 keeps its first 384 characters. Null or
            // blank input yields an empty string.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string clean = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return clean.Length <= max ? clean : clean.Substring(0, max);
        }
    }
}
