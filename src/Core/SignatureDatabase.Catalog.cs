/*
 * Builds an in-memory catalog of SHA-256 malware signatures on a background task and answers hash
 * lookups against it. The constructor starts a task that feeds each definition through
 * SafeDict.Add, which validates, normalizes and deduplicates entries and updates counters on the
 * owning database. When the loop ends, CompleteInitialization publishes a Healthy or Degraded
 * health snapshot that carries a digest of the accepted records. If anything throws instead,
 * FailInitialization empties the table and publishes a Failed snapshot. The public lookup methods
 * call EnsureInit first and then consult the health snapshot and the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Loads and manages malware signatures for detection.
    /// </summary>
    public partial class SignatureDatabase
    {
        /// <summary>
        /// Limits how many issue strings are kept for health reporting; the counters keep counting
        /// after this many samples are stored.
        /// </summary>
        private const int MaxValidationIssueSamples = 20;

        /// <summary>
        /// Keyed by normalized hash, case-insensitively; null until the background task creates it.
        /// </summary>
        private SafeDict _signatures;
        /// <summary>
        /// Created empty during initialization, or by FailInitialization if the load failed before
        /// that point.
        /// </summary>
        private HashSet<string> _maliciousMutexes;
        private readonly Task _initTask;
        private readonly string _source;
        /// <summary>
        /// Volatile because the background task writes it while lookup threads read it; each write
        /// replaces the whole snapshot.
        /// </summary>
        private volatile SignatureDatabaseHealth _health;

        /// <summary>
        /// Counts every entry offered, including null and rejected ones, so it is the figure
        /// checked against MaxSourceEntries and against zero in CompleteInitialization.
        /// </summary>
        private int _sourceEntryCount;
        private int _rejectedMalformedHashCount;
        private int _rejectedPlaceholderHashCount;
        private int _rejectedSchemaCount;
        /// <summary>
        /// Counts identical repeats and any later repeat of a hash already marked ambiguous;
        /// _conflictingDuplicateCount counts only the moment a hash becomes ambiguous.
        /// </summary>
        private int _duplicateEntryCount;
        private int _conflictingDuplicateCount;
        /// <summary>
        /// Lowercase hex digest of the accepted records, set only on successful completion.
        /// </summary>
        private string _catalogSha256;
        private readonly List<string> _validationIssueSamples = new List<string>();

        /// <summary>
        /// Immutable input record; its values are checked only when SafeDict.Add receives them.
        /// </summary>
        internal sealed class SignatureDefinition
        {
            internal string Sha256 { get; private set; }
            internal string ThreatName { get; private set; }
            internal ThreatSeverity Severity { get; private set; }
            internal ThreatType ThreatType { get; private set; }

            internal SignatureDefinition(string sha256, string threatName, ThreatSeverity severity, ThreatType threatType)
            {
                Sha256 = sha256;
                ThreatName = threatName;
                Severity = severity;
                ThreatType = threatType;
            }
        }

        /// <summary>
        /// Hides Add with `new`, so validation runs only when the call goes through a
        /// SafeDict-typed reference, as _signatures is; a call through a Dictionary reference would
        /// reach base.Add directly.
        /// </summary>
        private class SafeDict : Dictionary<string, (string ThreatName, ThreatSeverity Severity, ThreatType ThreatType)>
        {
            private readonly SignatureDatabase _owner;
            // Defense-in-depth: hashes whose duplicate entries conflict are permanently
            // treated as unknown. The first definition is never allowed to win ambiguity.
            private readonly HashSet<string> _ambiguousHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public SafeDict(SignatureDatabase owner, IEqualityComparer<string> comparer)
                : base(comparer)
            {
                _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            }

            new public void Add(string key, (string ThreatName, ThreatSeverity Severity, ThreatType ThreatType) value)
            {
                // Incremented before validation, so rejected entries count toward the limit too;
                // the throw aborts the whole load, and the constructor's catch turns it into a
                // Failed state.
                _owner._sourceEntryCount++;
                if (_owner._sourceEntryCount > MaxSourceEntries)
                    throw new InvalidDataException("signature source exceeds the " + MaxSourceEntries + " entry limit");

                string normalizedHash;
                SignatureValidationFailure failure;
                string reason;
                if (!SignatureDefinitionValidator.TryValidate(key, value.ThreatName, value.Severity, value.ThreatType,
                        out normalizedHash, out failure, out reason))
                {
                    _owner.RecordValidationFailure(failure, key, reason);
                    return;
                }

                // Once a hash is ambiguous, no later entry can restore it, whatever its values.
                if (_ambiguousHashes.Contains(normalizedHash))
                {
                    _owner.RecordDuplicate(normalizedHash, value.ThreatName, false, "hash already rejected as ambiguous");
                    return;
                }

                if (TryGetValue(normalizedHash, out var existing))
                {
                    bool identical = string.Equals(existing.ThreatName, value.ThreatName, StringComparison.Ordinal)
                        && existing.Severity == value.Severity
                        && existing.ThreatType == value.ThreatType;
                    if (identical)
                    {
                        _owner.RecordDuplicate(normalizedHash, value.ThreatName, false, "identical duplicate");
                        return;
                    }

                    // Worked case: hash H arrives as X/High and is stored; a second X/High only
                    // counts as a duplicate; a third X/Medium removes H, marks it ambiguous and
                    // counts one conflict; any fourth H is counted at the ambiguous check above.
                    Remove(normalizedHash);
                    _ambiguousHashes.Add(normalizedHash);
                    _owner.RecordDuplicate(normalizedHash, value.ThreatName, true,
                        "conflicts with " + existing.ThreatName + "/" + existing.Severity + "/" + existing.ThreatType);
                    return;
                }

                // Stored under the normalized hash, not the raw key; lookups normalize their input
                // through TryNormalizeLookup before querying.
                base.Add(normalizedHash, value);
            }
        }

        /// <summary>
        /// Loads the catalog that ships beside the program (Data/signatures.tsv).
        /// </summary>
        public SignatureDatabase()
            : this(ReadCatalog(CatalogPath), CatalogPath)
        {
        }

        internal static string CatalogPath
        {
            // Resolved against the application base directory, so the current working directory
            // does not matter.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "signatures.tsv"); }
        }

        /// <summary>
        /// Returns at once; _health is set to Initializing before Task.Run so a reader sees a
        /// snapshot immediately. The definitions are enumerated inside the task, so with
        /// ReadCatalog the file is opened there as well.
        /// </summary>
        internal SignatureDatabase(IEnumerable<SignatureDefinition> definitions, string source = null)
        {
            _source = source ?? "provided entries";
            _health = SignatureDatabaseHealth.Initializing(_source);
            _initTask = Task.Run(() =>
            {
                try
                {
                    if (definitions == null)
                        throw new InvalidDataException("signature source is null");

                    // Created inside the task, so an exception thrown before this point leaves
                    // both null for FailInitialization to handle.
                    _signatures = new SafeDict(this, StringComparer.OrdinalIgnoreCase);
                    _maliciousMutexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var definition in definitions)
                    {
                        if (definition == null)
                        {
                            // Null entries never reach SafeDict.Add, so the source count is
                            // incremented here to keep it in step.
                            _sourceEntryCount++;
                            RecordValidationFailure(SignatureValidationFailure.InvalidSchema, null, "entry is null");
                            continue;
                        }

                        _signatures.Add(definition.Sha256,
                            (definition.ThreatName, definition.Severity, definition.ThreatType));
                    }

                    // Reached only after enumeration finishes; its own throws for empty or
                    // all-rejected sources go to the same catch.
                    CompleteInitialization();
                }
                catch (Exception ex)
                {
                    FailInitialization(ex);
                }
            });
        }

        /// <summary>
        /// Reads the catalog lazily, so a missing or unreadable file fails inside the background
        /// load and is reported through Health. Each line holds a SHA-256, a threat name, a
        /// severity and a threat type, separated by tabs; blank lines and lines starting with '#'
        /// are skipped. A line without four fields, or with a severity or type the schema does not
        /// name, is passed on with an undefined value so the validator rejects it.
        /// </summary>
        private static IEnumerable<SignatureDefinition> ReadCatalog(string path)
        {
            foreach (string rawLine in File.ReadLines(path, Encoding.UTF8))
            {
                string line = rawLine.Trim();
                // The trim runs first, so indented comment lines are skipped too.
                if (line.Length == 0 || line[0] == '#')
                    continue;
                string[] fields = line.Split('\t');
                if (fields.Length != 4)
                {
                    // Split always yields at least one element, so a one-field line still passes
                    // its hash on for the issue sample.
                    yield return new SignatureDefinition(fields[0].Trim(), null, ThreatSeverity.Low, ThreatType.Unknown);
                    continue;
                }
                ThreatSeverity severity;
                ThreatType threatType;
                // Enum.TryParse also accepts numeric text such as "2", even for values with no
                // member, so any text that parses as an int is forced to -1 too; names must match
                // case exactly.
                if (!Enum.TryParse(fields[2].Trim(), false, out severity) || int.TryParse(fields[2].Trim(), out _))
                    severity = (ThreatSeverity)(-1);
                if (!Enum.TryParse(fields[3].Trim(), false, out threatType) || int.TryParse(fields[3].Trim(), out _))
                    threatType = (ThreatType)(-1);
                yield return new SignatureDefinition(fields[0].Trim(), fields[1].Trim(), severity, threatType);
            }
        }

        /// <summary>
        /// MalformedHash and PlaceholderHash have their own counters; every other failure kind,
        /// including null entries, falls into the schema count.
        /// </summary>
        private void RecordValidationFailure(SignatureValidationFailure failure, string hash, string reason)
        {
            switch (failure)
            {
                case SignatureValidationFailure.MalformedHash:
                    _rejectedMalformedHashCount++; break;
                case SignatureValidationFailure.PlaceholderHash:
                    _rejectedPlaceholderHashCount++; break;
                default:
                    _rejectedSchemaCount++; break;
            }

            AddValidationIssueSample(failure + " " + AbbreviateHash(hash) + ": " + reason);
        }

        private void RecordDuplicate(string hash, string name, bool conflict, string detail)
        {
            if (conflict)
                _conflictingDuplicateCount++;
            else
                _duplicateEntryCount++;

            AddValidationIssueSample((conflict ? "ConflictingDuplicate " : "Duplicate ")
                + AbbreviateHash(hash) + " (" + (name ?? "unnamed") + "): " + detail);
        }

        /// <summary>
        /// After the limit is reached, further issues are dropped silently while their counters
        /// still rise.
        /// </summary>
        private void AddValidationIssueSample(string issue)
        {
            if (_validationIssueSamples.Count < MaxValidationIssueSamples)
                _validationIssueSamples.Add(issue ?? "unknown validation issue");
        }

        /// <summary>
        /// A 64-character hash becomes its first 16 characters plus "...", 19 characters in all.
        /// </summary>
        private static string AbbreviateHash(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return "<missing>";
            return hash.Length <= 16 ? hash : hash.Substring(0, 16) + "...";
        }

        private void CompleteInitialization()
        {
            // Checked before the dictionary, so an empty source gets a different message from one
            // whose entries were all rejected.
            if (_sourceEntryCount == 0)
                throw new InvalidDataException("signature source contains no entries");

            if (_signatures == null || _signatures.Count == 0)
                throw new InvalidDataException("signature source contains no valid, unambiguous entries");

            // Computed before BuildHealth so the published snapshot includes it.
            _catalogSha256 = ComputeAcceptedRecordSetSha256(_signatures);
            // Any rejection or duplicate, even a harmless identical repeat, makes the state
            // Degraded rather than Healthy.
            bool hadRejectedEntries = _rejectedMalformedHashCount > 0
                || _rejectedPlaceholderHashCount > 0
                || _rejectedSchemaCount > 0
                || _duplicateEntryCount > 0
                || _conflictingDuplicateCount > 0;

            _health = BuildHealth(hadRejectedEntries
                ? SignatureDatabaseState.Degraded
                : SignatureDatabaseState.Healthy, null);

            // Logging runs after the health snapshot is published, so a logging failure cannot
            // change the state.
            try
            {
                if (hadRejectedEntries)
                    EventLogger.Instance.Warning("SignatureDatabase", _health.Summary);
                else
                    EventLogger.Instance.Info("SignatureDatabase", _health.Summary);
            }
            catch
            {
                // Database construction must remain usable in tests/services when the
                // logging singleton is intentionally unavailable.
            }
        }

        private void FailInitialization(Exception exception)
        {
            // Makes repeated calls harmless once a Failed snapshot exists.
            if (_health != null && _health.State == SignatureDatabaseState.Failed) return;

            // Emptying the table means lookups find nothing after a failure, even for entries
            // added before the exception.
            try { _signatures?.Clear(); } catch { /* fail closed */ }

            if (_maliciousMutexes == null)
                _maliciousMutexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string error = exception != null ? exception.Message : "unknown initialization failure";
            _health = BuildHealth(SignatureDatabaseState.Failed, error);

            try { EventLogger.Instance.Error("SignatureDatabase", _health.Summary, exception); }
            catch { /* fail closed */ }
        }

        /// <summary>
        /// Reads the counters at call time; provenance and freshness values are always passed as
        /// null or false here.
        /// </summary>
        private SignatureDatabaseHealth BuildHealth(SignatureDatabaseState state, string error)
        {
            return new SignatureDatabaseHealth(
                state,
                _source,
                _sourceEntryCount,
                _signatures != null ? _signatures.Count : 0,
                _rejectedMalformedHashCount,
                _rejectedPlaceholderHashCount,
                _rejectedSchemaCount,
                _duplicateEntryCount,
                _conflictingDuplicateCount,
                _catalogSha256,
                catalogVersion: null,
                catalogPublishedUtc: null,
                provenanceReference: null,
                hasAuthenticatedProvenance: false,
                hasVerifiedFreshness: false,
                validationIssueSamples: _validationIssueSamples,
                lastError: error);
        }

        /// <summary>
        /// Hashes the accepted set in a canonical text form: one tab-separated line per record,
        /// with the enums written as integers.
        /// </summary>
        private static string ComputeAcceptedRecordSetSha256(Dictionary<string, (string ThreatName, ThreatSeverity Severity, ThreatType ThreatType)> signatures)
        {
            if (signatures == null || signatures.Count == 0) return null;

            var keys = new List<string>(signatures.Keys);
            // Ordinal sorting gives the same digest for the same set regardless of insertion order
            // or culture.
            keys.Sort(StringComparer.Ordinal);

            // checked makes an oversized count throw OverflowException, which the init task turns
            // into a Failed state; 1000 records start with 112000 characters of capacity, and the
            // builder grows if needed.
            var builder = new StringBuilder(checked(signatures.Count * 112));
            foreach (string key in keys)
            {
                var value = signatures[key];
                builder.Append(key).Append('\t')
                    .Append(value.ThreatName).Append('\t')
                    .Append((int)value.Severity).Append('\t')
                    .Append((int)value.ThreatType).Append('\n');
            }

            // No byte-order mark, so the preimage is exactly the UTF-8 bytes of the text.
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            byte[] preimage = utf8.GetBytes(builder.ToString());
            byte[] digest = null;
            try
            {
                using (var sha = SHA256.Create())
                    digest = sha.ComputeHash(preimage);

                var hex = new StringBuilder(digest.Length * 2);
                // "x2" writes two lowercase hex digits per byte, so 32 digest bytes give 64
                // characters.
                foreach (byte value in digest)
                    hex.Append(value.ToString("x2"));
                return hex.ToString();
            }
            finally
            {
                // Runs on success and on exceptions, clearing both buffers after use.
                Array.Clear(preimage, 0, preimage.Length);
                if (digest != null) Array.Clear(digest, 0, digest.Length);
            }
        }

        /// <summary>
        /// Check if a file hash is in the database. Fail-safe: returns false.
        /// </summary>
        public bool ContainsHash(string sha256)
        {
            EnsureInit();
            // Short-circuits in order: health first, then normalization, so malformed input yields
            // false rather than an exception.
            return _health != null && _health.IsOperational
                && SignatureDefinitionValidator.TryNormalizeLookup(sha256, out string normalized)
                && _signatures != null
                && _signatures.ContainsKey(normalized);
        }

        /// <summary>
        /// Every false from ContainsHash, including a failed or initializing load, maps to Unknown.
        /// </summary>
        public SignatureHashReputation GetReputation(string sha256)
        {
            return ContainsHash(sha256)
                ? SignatureHashReputation.KnownMalware
                : SignatureHashReputation.Unknown;
        }

        public bool TryGetKnownMalware(string sha256, out SignatureMatch match)
        {
            EnsureInit();
            match = null;
            // Returns false with a null match whenever the load is not operational.
            if (_health == null || !_health.IsOperational || _signatures == null)
                return false;

            string normalized;
            if (!SignatureDefinitionValidator.TryNormalizeLookup(sha256, out normalized))
                return false;

            if (!_signatures.TryGetValue(normalized, out var result))
                return false;

            // The match carries the normalized hash, not the caller's original text.
            match = new SignatureMatch(normalized, result.ThreatName, result.Severity, result.ThreatType);
            return true;
        }

        public string GetThreatName(string sha256)
        {
            return TryGetKnownMalware(sha256, out var match) ? match.ThreatName : null;
        }

        public ThreatSeverity GetSeverity(string sha256)
        {
            // A missing hash returns Low, the same as a stored Low entry; TryGetKnownMalware tells
            // the two apart.
            return TryGetKnownMalware(sha256, out var match) ? match.Severity : ThreatSeverity.Low;
        }

        public ThreatType GetThreatType(string sha256)
        {
            // A missing hash returns Generic, the same as a stored Generic entry.
            return TryGetKnownMalware(sha256, out var match) ? match.ThreatType : ThreatType.Generic;
        }

        /// <summary>
        /// Check if a mutex name is known malicious.
        /// </summary>
        public bool IsKnownMaliciousMutex(string mutexName)
        {
            EnsureInit();
            // Case-insensitive through the set's comparer.
            return _maliciousMutexes != null && _maliciousMutexes.Contains(mutexName);
        }

        /// <summary>
        /// Get signature counts grouped by threat type.
        /// </summary>
        public Dictionary<ThreatType, int> GetSignatureCountByType()
        {
            // No health check here; after a failed load the table has been cleared, so the result
            // is empty.
            EnsureInit();
            var counts = new Dictionary<ThreatType, int>();
            if (_signatures == null) return counts;
            foreach (var sig in _signatures.Values)
            {
                if (!counts.ContainsKey(sig.ThreatType))
                    counts[sig.ThreatType] = 0;
                counts[sig.ThreatType]++;
            }
            return counts;
        }

        /// <summary>
        /// Returns the unique threat family names in the database.
        /// </summary>
        public List<string> GetThreatFamilies()
        {
            EnsureInit();
            var families = new HashSet<string>();
            if (_signatures == null) return new List<string>();
            foreach (var sig in _signatures.Values)
            {
                string name = sig.ThreatName;
                // "Trojan.Agent.X" gives family "Trojan"; a name with no dot, or with a dot at
                // index 0 such as ".Hidden", is kept whole.
                int dotIdx = name.IndexOf('.');
                if (dotIdx > 0)
                    families.Add(name.Substring(0, dotIdx));
                else
                    families.Add(name);
            }
            var list = new List<string>(families);
            // Family names are compared case-sensitively, so "Trojan" and "trojan" stay separate
            // entries.
            list.Sort();
            return list;
        }

        /// <summary>
        /// Check if a hash exists in the database.
        /// Exact match only.
        /// </summary>
        public bool ContainsFuzzyHash(string hash, int maxDistance)
        {
            // Any nonzero maxDistance, negative included, returns false without a lookup; zero
            // behaves exactly like ContainsHash.
            return maxDistance == 0 && ContainsHash(hash);
        }
    }
}
