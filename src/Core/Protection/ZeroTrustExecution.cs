/*
 * Decides whether an executable, identified by its SHA-256, may run. CheckBinary consults a
 * per-hash verdict cache, then the signal's trusted-publisher check, then the signal's local model
 * score. FinalizeBehavioral later turns a behavioral preflight result into a verdict. Only Allow
 * and Block are cached, each for one day, so a hash that stays undecided is evaluated again on
 * every check. A separate fleet-trust hash set is filled by RecordFleetTrust and RecordLocalTrust
 * and read by IsTrustedHash. Block and undecided outcomes are raised on VerdictReported and
 * logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Quarivio.Core.Logging;

namespace Quarivio.Core.Protection
{
    public static class ZeroTrustExecution
    {
        /// <summary>
        /// NeedsBehavioralPreflight means neither the cache nor a signal settled the case, so the
        /// decision passes to the caller, whose behavioral result FinalizeBehavioral accepts.
        /// </summary>
        public enum Verdict { Allow, Block, NeedsBehavioralPreflight }

        /// <summary>
        /// When a write pushes the cache past this count, EvictOldest drops a quarter of the
        /// entries.
        /// </summary>
        private const int CacheCapacity = 50_000;
        /// <summary>
        /// One day, fixed when the entry is written; cache hits never extend it.
        /// </summary>
        private const int CacheTtlSeconds = 86_400;

        private sealed class CachedVerdict
        {
            public Verdict Verdict;
            public long ExpiresUnix;
            /// <summary>
            /// Uses strict greater-than, so an entry is still valid during the second in which it
            /// expires.
            /// </summary>
            public bool Expired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() > ExpiresUnix;
        }
        /// <summary>
        /// Keys are lowercase hashes, and the ignore-case comparer would also match a mixed-case
        /// key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedVerdict> _cache = new ConcurrentDictionary<string, CachedVerdict>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guarded by _fleetLock because a plain HashSet is not thread-safe, unlike the concurrent
        /// cache.
        /// </summary>
        private static readonly HashSet<string> _fleetTrusted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _fleetLock = new object();

        /// <summary>
        /// Counts every call made while enabled, including cache hits and calls with a malformed
        /// hash.
        /// </summary>
        private static long _totalCheckedCount;
        public static long TotalCheckedCount => System.Threading.Interlocked.Read(ref _totalCheckedCount);

        // Diagnostic counters: verdicts cached as allow or block, cache hits, and fleet-trusted
        // hashes seen during a check.
        private static long _allowCount;
        public static long AllowCount => System.Threading.Interlocked.Read(ref _allowCount);
        private static long _blockCount;
        public static long BlockCount => System.Threading.Interlocked.Read(ref _blockCount);
        private static long _cacheHitCount;
        public static long CacheHitCount => System.Threading.Interlocked.Read(ref _cacheHitCount);
        private static long _fleetTrustCount;
        public static long FleetTrustCount => System.Threading.Interlocked.Read(ref _fleetTrustCount);

        /// <summary>
        /// Raised with a null sender, and only for Block and NeedsBehavioralPreflight outcomes;
        /// allow decisions are never reported.
        /// </summary>
        public static event EventHandler<ExecutionVerdictEvent> VerdictReported;

        public static bool IsEnabled
        {
            // A failure while reading settings counts as disabled, and CheckBinary then allows the
            // binary without counting it.
            get { try { return QuarivioSettings.Current.ZeroTrustExecutionEnabled; } catch { return false; } }
        }

        /// <summary>
        /// Decide whether to allow an executable to finish resolving. Order matters:
        /// cache &gt; signed-and-trusted &gt; local model score. Only a high model score
        /// hard-blocks; everything else produces NeedsBehavioralPreflight and lets the caller decide.
        /// </summary>
        public static Verdict CheckBinary(string filePath, string sha256, byte[] first4KB, IExecutionSignal signal)
        {
            if (!IsEnabled) return Verdict.Allow;

            System.Threading.Interlocked.Increment(ref _totalCheckedCount);
            // A malformed hash cannot key the cache, so it goes straight to preflight without
            // consulting any signal.
            if (!IsValidSha256(sha256))
                return Verdict.NeedsBehavioralPreflight;
            // Normalized so that cache keys and reported hashes are lowercase whatever casing the
            // caller used.
            sha256 = sha256.ToLowerInvariant();

            // An expired entry is not removed here; the next Cache call overwrites it or eviction
            // drops it.
            if (_cache.TryGetValue(sha256, out var cached) && !cached.Expired)
            {
                System.Threading.Interlocked.Increment(ref _cacheHitCount);
                return cached.Verdict;
            }

            // Signed by a trusted publisher → trust.
            if (signal != null && signal.IsSignedByTrustedPublisher(filePath))
                return Cache(sha256, Verdict.Allow);

            // Fleet trust only feeds FleetTrustCount here; the verdict below still depends on the
            // model score.
            bool fleetTrusted;
            lock (_fleetLock) fleetTrusted = _fleetTrusted.Contains(sha256);
            if (fleetTrusted)
                System.Threading.Interlocked.Increment(ref _fleetTrustCount);

            // With no signal the score is 0.5, which falls in the grey band. Example: 0.9 blocks
            // and is cached, while 0.1 is reported as clean-unverified but still needs preflight
            // and is not cached.
            double score = signal != null ? signal.ScoreLocalModel(first4KB) : 0.5;
            if (score >= 0.85)
            {
                Report(filePath, sha256, "local-model", score, Verdict.Block);
                return Cache(sha256, Verdict.Block);
            }
            string reason = score <= 0.15 ? "local-model-clean-unverified"
                            : "local-model-grey";
            Report(filePath, sha256, reason, score, Verdict.NeedsBehavioralPreflight);
            return Verdict.NeedsBehavioralPreflight;
        }

        public static Verdict FinalizeBehavioral(string filePath, string sha256, BehavioralPreflightResult r)
        {
            if (!IsValidSha256(sha256) || r == null)
                return Verdict.NeedsBehavioralPreflight;
            sha256 = sha256.ToLowerInvariant();
            // Non-finite scores, scores outside [0, 1], a run that observed no syscalls and a null
            // indicator list all leave the hash undecided.
            if (double.IsNaN(r.SuspicionScore)
                || double.IsInfinity(r.SuspicionScore)
                || r.SuspicionScore < 0.0
                || r.SuspicionScore > 1.0
                || r.SyscallsObserved <= 0
                || r.TriggeredIndicators == null)
                return Verdict.NeedsBehavioralPreflight;

            // A behavioral block is reported and cached; the allow case below is cached without a
            // report.
            if (r.SuspicionScore >= 0.75)
            {
                Report(filePath, sha256, "behavioral", r.SuspicionScore, Verdict.Block);
                return Cache(sha256, Verdict.Block);
            }
            // Example: 0.1 with no indicators caches Allow, but 0.1 with one indicator, or 0.5
            // with none, stays undecided and nothing is cached.
            bool clean = r.TriggeredIndicators.Length == 0;
            if (r.SuspicionScore <= 0.2 && clean)
                return Cache(sha256, Verdict.Allow);

            // Remains unknown: do not grant local or fleet trust on weak behavior alone.
            return Verdict.NeedsBehavioralPreflight;
        }

        public static void RecordFleetTrust(string sha256)
        {
            if (!IsValidSha256(sha256))
                return;
            // Stored lowercase to match the lowercase lookups in CheckBinary.
            lock (_fleetLock) _fleetTrusted.Add(sha256.ToLowerInvariant());
        }

        public static bool IsTrustedHash(string sha256)
        {
            if (!IsValidSha256(sha256))
                return false;
            lock (_fleetLock) return _fleetTrusted.Contains(sha256);
        }

        public static void RecordLocalTrust(string sha256)
        {
            // Local trust shares the fleet set; there is no separate local store.
            RecordFleetTrust(sha256);
        }

        private static bool IsValidSha256(string value)
        {
            // Accepts exactly 64 hexadecimal digits in either case; null and empty strings fail
            // the length test.
            if (string.IsNullOrEmpty(value) || value.Length != 64)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool hex = (c >= '0' && c <= '9') ||
                           (c >= 'a' && c <= 'f') ||
                           (c >= 'A' && c <= 'F');
                if (!hex)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Counts the decision and writes a fresh entry, replacing any expired one. It returns the
        /// verdict unchanged so callers can return it directly.
        /// </summary>
        private static Verdict Cache(string sha256, Verdict v)
        {
            if (v == Verdict.Allow) System.Threading.Interlocked.Increment(ref _allowCount);
            else if (v == Verdict.Block) System.Threading.Interlocked.Increment(ref _blockCount);
            _cache[sha256] = new CachedVerdict
            {
                Verdict = v,
                ExpiresUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + CacheTtlSeconds,
            };
            if (_cache.Count > CacheCapacity) EvictOldest();
            return v;
        }

        private static void EvictOldest()
        {
            // Works on a snapshot copy. Because the TTL is constant, the earliest expiry means the
            // earliest write. Example: at 50,001 entries, 50,001 / 4 = 12,500 are removed.
            var pairs = new List<KeyValuePair<string, CachedVerdict>>(_cache);
            pairs.Sort((a, b) => a.Value.ExpiresUnix.CompareTo(b.Value.ExpiresUnix));
            int toRemove = pairs.Count / 4;
            for (int i = 0; i < toRemove; i++)
                _cache.TryRemove(pairs[i].Key, out _);
        }

        private static void Report(string path, string sha256, string reason, double score, Verdict v)
        {
            try
            {
                VerdictReported?.Invoke(null, new ExecutionVerdictEvent
                {
                    Path = path, Sha256 = sha256, Reason = reason, Score = score, Verdict = v,
                    Timestamp = DateTimeOffset.UtcNow,
                });
                // The log line carries only the file name and the first 12 hash characters; the
                // event carries the full values.
                EventLogger.Instance.Info("ZeroTrust",
                    $"{v} {reason}={score:F2} {System.IO.Path.GetFileName(path)} {sha256.Substring(0, Math.Min(12, sha256.Length))}");
            }
            catch { /* reporting must never throw into the caller */ }
        }

    }

    /// <summary>
    /// Input to FinalizeBehavioral; the default empty indicator array counts as clean.
    /// </summary>
    public sealed class BehavioralPreflightResult
    {
        public double SuspicionScore { get; set; }
        public string[] TriggeredIndicators { get; set; } = Array.Empty<string>();
        public int SyscallsObserved { get; set; }
    }

    /// <summary>
    /// Payload of VerdictReported. Score is the model probability or the behavioral suspicion score
    /// that produced the verdict.
    /// </summary>
    public sealed class ExecutionVerdictEvent
    {
        public string Path { get; set; }
        public string Sha256 { get; set; }
        public string Reason { get; set; }
        public double Score { get; set; }
        public ZeroTrustExecution.Verdict Verdict { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}
