/*
 * Validates and reports on a local SHA-256 signature catalog. SignatureDefinitionValidator checks
 * each entry in a fixed order and lowercases a well-formed hash. It rejects malformed,
 * placeholder-looking or schema-breaking entries, each with a failure category. TryNormalizeLookup
 * sends a queried hash through the same checks, so lookups and entries share one normalized form.
 * SignatureMatch carries a matched entry's fields. SignatureDatabaseHealth is a snapshot of load
 * counters and provenance flags, from which its status flags and summary strings are derived on
 * every read.
 */
using System;
using System.Collections.Generic;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Read-only local SHA-256 signature match. This deliberately does not claim to understand compromise or determine whether a file is safe.
    /// </summary>
    public sealed class SignatureMatch
    {
        public string Sha256 { get; private set; }
        public string ThreatName { get; private set; }
        public ThreatSeverity Severity { get; private set; }
        public ThreatType ThreatType { get; private set; }
        /// <summary>
        /// Fixed value: every match reports KnownMalware, whatever its other fields hold.
        /// </summary>
        public SignatureHashReputation Reputation
        {
            get { return SignatureHashReputation.KnownMalware; }
        }

        /// <summary>
        /// Stores the values as given without checking them. Being internal, it can only be called
        /// from within this assembly.
        /// </summary>
        internal SignatureMatch(string sha256, string threatName, ThreatSeverity severity, ThreatType threatType)
        {
            Sha256 = sha256;
            ThreatName = threatName;
            Severity = severity;
            ThreatType = threatType;
        }
    }

    /// <summary>
    /// The constructor takes counters and provenance fields as given and never recomputes them. The
    /// computed properties below derive from them each time they are read.
    /// </summary>
    public sealed class SignatureDatabaseHealth
    {
        public SignatureDatabaseState State { get; private set; }
        public string Source { get; private set; }
        public int SourceEntryCount { get; private set; }
        public int AcceptedEntryCount { get; private set; }
        public int RejectedMalformedHashCount { get; private set; }
        public int RejectedPlaceholderHashCount { get; private set; }
        public int RejectedSchemaCount { get; private set; }
        public int DuplicateEntryCount { get; private set; }
        public int ConflictingDuplicateCount { get; private set; }
        public string CatalogSha256 { get; private set; }
        public string CatalogVersion { get; private set; }
        public DateTime? CatalogPublishedUtc { get; private set; }
        public string ProvenanceReference { get; private set; }
        public bool HasAuthenticatedProvenance { get; private set; }
        public bool HasVerifiedFreshness { get; private set; }
        public string LastError { get; private set; }

        /// <summary>
        /// Diagnostic samples of validation issues for local review.
        /// </summary>
        public IReadOnlyList<string> ValidationIssueSamples { get; private set; }

        /// <summary>
        /// Degraded still counts as operational, so a catalog with rejected entries remains usable.
        /// Initializing and Failed do not count.
        /// </summary>
        public bool IsOperational
        {
            get
            {
                return State == SignatureDatabaseState.Healthy ||
                    State == SignatureDatabaseState.Degraded;
            }
        }

        /// <summary>
        /// Driven by the counters, not by State: a single counted duplicate makes this true even
        /// when State is Healthy.
        /// </summary>
        public bool HasValidationIssues
        {
            get
            {
                return RejectedMalformedHashCount > 0 ||
                    RejectedPlaceholderHashCount > 0 ||
                    RejectedSchemaCount > 0 ||
                    DuplicateEntryCount > 0 ||
                    ConflictingDuplicateCount > 0;
            }
        }

        /// <summary>
        /// True only when an authenticated catalog has fresh, version-attributable
        /// provenance.
        /// </summary>
        public bool IsReleaseAssured
        {
            // All six conditions must hold. For example, an authenticated and fresh catalog with
            // no CatalogVersion is not release-assured.
            get
            {
                return HasAuthenticatedProvenance &&
                    HasVerifiedFreshness &&
                    !string.IsNullOrWhiteSpace(CatalogSha256) &&
                    !string.IsNullOrWhiteSpace(CatalogVersion) &&
                    CatalogPublishedUtc.HasValue &&
                    !string.IsNullOrWhiteSpace(ProvenanceReference);
            }
        }

        public string AssuranceSummary
        {
            get
            {
                // The combined message is checked before the single-flag ones so that both gaps
                // are named together when both flags are false.
                if (IsReleaseAssured)
                {
                    return "Signature catalog provenance is authenticated and freshness is verified.";
                }
                if (!HasAuthenticatedProvenance && !HasVerifiedFreshness)
                {
                    return "Signature catalog provenance is not authenticated and freshness is not verified.";
                }
                if (!HasAuthenticatedProvenance)
                {
                    return "Signature catalog provenance is not authenticated.";
                }
                return "Signature catalog freshness is not verified.";
            }
        }

        /// <summary>
        /// Initializing and Failed are reported from State. Otherwise, the choice between the valid
        /// and the degraded wording depends only on HasValidationIssues.
        /// </summary>
        public string Summary
        {
            get
            {
                if (State == SignatureDatabaseState.Initializing)
                {
                    return "Signature database is initializing.";
                }
                if (State == SignatureDatabaseState.Failed)
                {
                    // A null LastError is shown as "unknown error".
                    return "Signature database failed: " + (LastError ?? "unknown error");
                }
                if (!HasValidationIssues)
                {
                    return "Signature database structurally valid: " +
                        AcceptedEntryCount + " SHA-256 signature records; " +
                        AssuranceSummary;
                }
                return "Signature database degraded: " + AcceptedEntryCount +
                    " accepted from " + SourceEntryCount + "; malformed=" +
                    RejectedMalformedHashCount + ", placeholders=" +
                    RejectedPlaceholderHashCount + ", schema=" +
                    RejectedSchemaCount + ", duplicates=" + DuplicateEntryCount +
                    ", conflicts=" + ConflictingDuplicateCount + ". " +
                    AssuranceSummary;
            }
        }

        internal SignatureDatabaseHealth(
            SignatureDatabaseState state,
            string source,
            int sourceEntryCount,
            int acceptedEntryCount,
            int rejectedMalformedHashCount,
            int rejectedPlaceholderHashCount,
            int rejectedSchemaCount,
            int duplicateEntryCount,
            int conflictingDuplicateCount,
            string catalogSha256,
            string catalogVersion,
            DateTime? catalogPublishedUtc,
            string provenanceReference,
            bool hasAuthenticatedProvenance,
            bool hasVerifiedFreshness,
            string lastError,
            IList<string> validationIssueSamples)
        {
            // Source falls back to "unknown". The issue samples are copied into a new list and
            // wrapped read-only, so later changes to the caller's list do not show through, and
            // null becomes an empty list.
            State = state;
            Source = source ?? "unknown";
            SourceEntryCount = sourceEntryCount;
            AcceptedEntryCount = acceptedEntryCount;
            RejectedMalformedHashCount = rejectedMalformedHashCount;
            RejectedPlaceholderHashCount = rejectedPlaceholderHashCount;
            RejectedSchemaCount = rejectedSchemaCount;
            DuplicateEntryCount = duplicateEntryCount;
            ConflictingDuplicateCount = conflictingDuplicateCount;
            CatalogSha256 = catalogSha256;
            CatalogVersion = catalogVersion;
            CatalogPublishedUtc = catalogPublishedUtc;
            ProvenanceReference = provenanceReference;
            HasAuthenticatedProvenance = hasAuthenticatedProvenance;
            HasVerifiedFreshness = hasVerifiedFreshness;
            LastError = lastError;
            ValidationIssueSamples = new List<string>(
                validationIssueSamples ?? new List<string>()).AsReadOnly();
        }

        /// <summary>
        /// The starting snapshot has zero counts, no catalog metadata and both assurance flags
        /// false, so IsOperational and IsReleaseAssured both read false.
        /// </summary>
        internal static SignatureDatabaseHealth Initializing(string source)
        {
            return new SignatureDatabaseHealth(
                SignatureDatabaseState.Initializing, source, 0, 0, 0, 0, 0, 0, 0,
                null, null, null, null, false, false, null, null);
        }
    }

    internal static class SignatureDefinitionValidator
    {
        /// <summary>
        /// The exact character count of a hex-encoded 32-byte digest.
        /// </summary>
        internal const int Sha256HexLength = 64;
        private const int MaxThreatNameLength = 160;

        /// <summary>
        /// Checks stop at the first failure, in this order: length, hex characters, placeholder
        /// pattern, threat name, then enum values. On success, normalizedHash holds the lowercase
        /// hash and failure stays None. On failure, normalizedHash is null, failure names the
        /// category and reason holds a short message.
        /// </summary>
        internal static bool TryValidate(
            string hash,
            string threatName,
            ThreatSeverity severity,
            ThreatType threatType,
            out string normalizedHash,
            out SignatureValidationFailure failure,
            out string reason)
        {
            normalizedHash = null;
            failure = SignatureValidationFailure.None;
            reason = null;

            // The length check comes first so the 64-element buffer below can never be overrun. A
            // null or 63-character hash is reported as MalformedHash.
            if (string.IsNullOrEmpty(hash) || hash.Length != Sha256HexLength)
            {
                failure = SignatureValidationFailure.MalformedHash;
                reason = "SHA-256 must contain exactly " + Sha256HexLength + " hexadecimal characters";
                return false;
            }

            char[] normalized = new char[Sha256HexLength];
            for (int i = 0; i < hash.Length; i++)
            {
                char c = hash[i];
                bool valid = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!valid)
                {
                    failure = SignatureValidationFailure.MalformedHash;
                    reason = "SHA-256 contains a non-hexadecimal character";
                    return false;
                }
                // Uppercase A-F is shifted to lowercase by code offset, so 'C' becomes 'c'. Digits
                // and lowercase letters are copied as they are, so the same digest in either case
                // normalizes to the same string.
                normalized[i] = c >= 'A' && c <= 'F' ? (char)(c - 'A' + 'a') : c;
            }
            normalizedHash = new string(normalized);

            // The placeholder test runs on the normalized form, so letter case cannot change its
            // result.
            if (IsSyntheticPlaceholder(normalizedHash))
            {
                failure = SignatureValidationFailure.PlaceholderHash;
                reason = "SHA-256 has a deterministic placeholder pattern";
                normalizedHash = null;
                return false;
            }

            // The length limit counts UTF-16 code units. A name over 160 units, or one made only
            // of whitespace, is InvalidSchema.
            if (string.IsNullOrWhiteSpace(threatName) || threatName.Length > MaxThreatNameLength)
            {
                failure = SignatureValidationFailure.InvalidSchema;
                reason = "threat name is empty or exceeds " + MaxThreatNameLength + " characters";
                normalizedHash = null;
                return false;
            }
            bool hasVisibleLetter = false;
            // A name made only of digits or punctuation, such as "1234", fails the letter
            // requirement even though it has no control characters.
            for (int i = 0; i < threatName.Length; i++)
            {
                char c = threatName[i];
                if (char.IsControl(c))
                {
                    failure = SignatureValidationFailure.InvalidSchema;
                    reason = "threat name contains a control character";
                    normalizedHash = null;
                    return false;
                }
                hasVisibleLetter = hasVisibleLetter || char.IsLetter(c);
            }
            if (!hasVisibleLetter)
            {
                failure = SignatureValidationFailure.InvalidSchema;
                reason = "threat name must contain at least one letter";
                normalizedHash = null;
                return false;
            }

            // Enum.IsDefined rejects integer values cast to either enum that match no declared
            // member.
            if (!Enum.IsDefined(typeof(ThreatSeverity), severity) ||
                !Enum.IsDefined(typeof(ThreatType), threatType))
            {
                failure = SignatureValidationFailure.InvalidSchema;
                reason = "severity or threat type is outside the supported schema";
                normalizedHash = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes a fixed name that contains letters and two declared enum members, so only the
        /// hash checks can fail. A placeholder-looking query therefore returns false, just as such
        /// an entry is rejected.
        /// </summary>
        internal static bool TryNormalizeLookup(string hash, out string normalizedHash)
        {
            SignatureValidationFailure ignored;
            string reason;
            return TryValidate(hash, "lookup", ThreatSeverity.Low, ThreatType.Generic,
                out normalizedHash, out ignored, out reason);
        }

        /// <summary>
        /// Returns true for hashes with low character variety or long repeating stretches; any
        /// other hash passes.
        /// </summary>
        private static bool IsSyntheticPlaceholder(string hash)
        {
            // Hashes built from four or fewer distinct characters are placeholders,
            // not credible file identities.
            HashSet<char> distinct = new HashSet<char>();
            for (int i = 0; i < hash.Length; i++)
            {
                distinct.Add(hash[i]);
            }
            // For example, a hash of all zeros has one distinct character, and "abab…" has two.
            if (distinct.Count <= 4)
            {
                return true;
            }

            // Long periodic runs are rejected as placeholders.
            int[] periods = new[] { 1, 2, 4 };
            for (int p = 0; p < periods.Length; p++)
            {
                int period = periods[p];
                for (int offset = 0; offset < period; offset++)
                {
                    List<char> series = new List<char>();
                    for (int i = offset; i < hash.Length; i += period)
                    {
                        series.Add(hash[i]);
                    }
                    int maximumShift = Math.Min(16, series.Count / 2);
                    for (int shift = 1; shift <= maximumShift; shift++)
                    {
                        int equal = 0;
                        for (int i = shift; i < series.Count; i++)
                        {
                            // equal is a run length that resets on each mismatch, so 12
                            // consecutive matches are needed. A hash repeating "12345" has five
                            // distinct characters and passes the first test, but with period 1 and
                            // shift 5 it reaches 12 at index 16.
                            equal = series[i] == series[i - shift] ? equal + 1 : 0;
                            if (equal >= 12)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
