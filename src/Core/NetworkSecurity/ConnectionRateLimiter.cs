using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// Rate limiter for incoming connections using a token bucket algorithm.
    /// Buckets are kept in a ConcurrentDictionary. Supports whitelist/blacklist and per-IP
    /// rate overrides. Automatically cleans up stale entries to prevent memory leaks.
    /// </summary>
    public class ConnectionRateLimiter
    {
        // Per-IP token buckets
        private readonly ConcurrentDictionary<string, TokenBucket> _buckets;

        // Per-IP rate overrides
        private readonly ConcurrentDictionary<string, BucketConfig> _perIpOverrides;

        // Lists
        private readonly HashSet<string> _whitelist;
        private readonly HashSet<string> _blacklist;

        // Configuration
        private int _defaultCapacity;
        private double _defaultRefillRate;
        private TimeSpan _staleEntryTimeout;
        private long _totalAllowed;
        private long _totalDenied;
        private long _totalChecks;
        private DateTime _lastCleanup;

        public long TotalAllowed => _totalAllowed;
        public long TotalDenied => _totalDenied;
        public long TotalChecks => _totalChecks;
        public int ActiveBuckets => _buckets.Count;

        public int DefaultCapacity
        {
            get => _defaultCapacity;
            set => _defaultCapacity = value;
        }

        public double DefaultRefillRate
        {
            get => _defaultRefillRate;
            set => _defaultRefillRate = value;
        }

        private readonly object _lock = new object();

        public ConnectionRateLimiter()
        {
            _buckets = new ConcurrentDictionary<string, TokenBucket>();
            _perIpOverrides = new ConcurrentDictionary<string, BucketConfig>();
            _whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _defaultCapacity = 100;
            _defaultRefillRate = 100.0 / 60.0; // 100 per minute
            _staleEntryTimeout = TimeSpan.FromMinutes(10);
            _lastCleanup = DateTime.UtcNow;
        }

        public ConnectionRateLimiter(int capacity, double refillPerSecond)
        {
            _buckets = new ConcurrentDictionary<string, TokenBucket>();
            _perIpOverrides = new ConcurrentDictionary<string, BucketConfig>();
            _whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _defaultCapacity = capacity;
            _defaultRefillRate = refillPerSecond;
            _staleEntryTimeout = TimeSpan.FromMinutes(10);
            _lastCleanup = DateTime.UtcNow;
        }

        /// <summary>
        /// Check if a connection from the given source IP is allowed.
        /// Returns true if the connection is allowed (and consumes a token), false if rate-limited.
        /// </summary>
        public bool CheckConnection(string sourceIp)
        {
            // Null or empty input is denied without touching any counter, so TotalChecks does not
            // include it.
            if (string.IsNullOrEmpty(sourceIp))
                return false;

            _totalChecks++;

            // Blacklist always denies
            if (IsBlacklisted(sourceIp))
            {
                _totalDenied++;
                return false;
            }

            // Whitelist always allows
            if (IsWhitelisted(sourceIp))
            {
                _totalAllowed++;
                return true;
            }

            // Get or create bucket for this IP
            var bucket = GetOrCreateBucket(sourceIp);

            // Try to consume one token
            bool allowed = bucket.TryConsume(1);

            if (allowed)
                _totalAllowed++;
            else
                _totalDenied++;

            // Periodic cleanup
            PeriodicCleanup();

            return allowed;
        }

        /// <summary>
        /// Check if a connection with a specific token cost is allowed.
        /// </summary>
        public bool CheckConnection(string sourceIp, int tokenCost)
        {
            if (string.IsNullOrEmpty(sourceIp))
                return false;

            // A zero or negative cost is treated as 1, so every allowed check consumes at least
            // one token.
            if (tokenCost <= 0)
                tokenCost = 1;

            _totalChecks++;

            if (IsBlacklisted(sourceIp))
            {
                _totalDenied++;
                return false;
            }

            if (IsWhitelisted(sourceIp))
            {
                _totalAllowed++;
                return true;
            }

            var bucket = GetOrCreateBucket(sourceIp);
            bool allowed = bucket.TryConsume(tokenCost);

            if (allowed)
                _totalAllowed++;
            else
                _totalDenied++;

            PeriodicCleanup();

            return allowed;
        }

        /// <summary>
        /// Get available tokens for an IP (without consuming).
        /// Triggers a refill first.
        /// </summary>
        public double GetAvailableTokens(string sourceIp)
        {
            // Reading tokens may refill the bucket and move its _lastRefill forward, but it does
            // not change LastAccessTime or the counters.
            if (_buckets.TryGetValue(sourceIp, out var bucket))
            {
                bucket.Refill();
                return bucket.AvailableTokens;
            }

            // An untracked source reports the default capacity, because a new bucket without an
            // override starts full; this ignores any override for that source.
            return _defaultCapacity;
        }

        private TokenBucket GetOrCreateBucket(string sourceIp)
        {
            // GetOrAdd may run the factory more than once under contention, but only one bucket is
            // stored per source.
            return _buckets.GetOrAdd(sourceIp, ip =>
            {
                // Check for per-IP override
                if (_perIpOverrides.TryGetValue(ip, out var config))
                {
                    return new TokenBucket(config.Capacity, config.RefillRate);
                }

                return new TokenBucket(_defaultCapacity, _defaultRefillRate);
            });
        }

        // ==================== Per-IP Rate Overrides ====================

        /// <summary>
        /// Set a per-IP rate override (custom bucket size and refill rate for a specific source IP).
        /// </summary>
        public void SetIpOverride(string sourceIp, int capacity, double refillPerSecond)
        {
            if (string.IsNullOrEmpty(sourceIp))
                return;

            _perIpOverrides[sourceIp] = new BucketConfig
            {
                Capacity = capacity,
                RefillRate = refillPerSecond
            };

            // Also update existing bucket if present
            if (_buckets.TryRemove(sourceIp, out _))
            {
                _buckets[sourceIp] = new TokenBucket(capacity, refillPerSecond);
            }
        }

        /// <summary>
        /// Remove a per-IP rate override.
        /// </summary>
        public void RemoveIpOverride(string sourceIp)
        {
            // Only the stored config is removed; an existing bucket keeps the override limits
            // until it is dropped as stale or by Reset, and only then does the default apply.
            _perIpOverrides.TryRemove(sourceIp, out _);
        }

        // ==================== Whitelist / Blacklist ====================

        /// <summary>Add an IP to the whitelist (unlimited connections).</summary>
        public void AddToWhitelist(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return;
            // The lists are HashSets guarded by _lock; IsWhitelisted, IsBlacklisted
            // and CheckConnection read them under the lock.
            lock (_lock) { _whitelist.Add(ip); }
        }

        /// <summary>Remove an IP from the whitelist.</summary>
        public void RemoveFromWhitelist(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return;
            lock (_lock) { _whitelist.Remove(ip); }
        }

        /// <summary>Add an IP to the blacklist (always blocked).</summary>
        public void AddToBlacklist(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return;
            lock (_lock) { _blacklist.Add(ip); }
        }

        /// <summary>Remove an IP from the blacklist.</summary>
        public void RemoveFromBlacklist(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return;
            lock (_lock) { _blacklist.Remove(ip); }
        }

        /// <summary>Check if an IP is whitelisted.</summary>
        public bool IsWhitelisted(string ip) { lock (_lock) { return _whitelist.Contains(ip); } }

        /// <summary>Check if an IP is blacklisted.</summary>
        public bool IsBlacklisted(string ip) { lock (_lock) { return _blacklist.Contains(ip); } }

        // ==================== Statistics & Query ====================

        /// <summary>
        /// Get statistics for a specific source IP.
        /// Returns null if no bucket exists for this IP.
        /// </summary>
        public RateLimitEntry GetStats(string sourceIp)
        {
            if (!_buckets.TryGetValue(sourceIp, out var bucket))
                return null;

            // Refill first so IsThrottled reflects the tokens at the time of the call. A source
            // counts as throttled when less than one token is left.
            bucket.Refill();

            return new RateLimitEntry
            {
                SourceIp = sourceIp,
                ConnectionCount = bucket.TotalConsumed,
                WindowStart = bucket.CreatedAt,
                IsThrottled = bucket.AvailableTokens < 1,
                DroppedConnections = bucket.TotalDenied,
                AllowedConnections = bucket.TotalAllowed,
                LastSeen = bucket.LastAccessTime
            };
        }

        /// <summary>
        /// Get all tracked IPs with their statistics.
        /// </summary>
        public List<RateLimitEntry> GetAllStats()
        {
            var result = new List<RateLimitEntry>();

            foreach (var kvp in _buckets)
            {
                var bucket = kvp.Value;
                bucket.Refill();

                result.Add(new RateLimitEntry
                {
                    SourceIp = kvp.Key,
                    ConnectionCount = bucket.TotalConsumed,
                    WindowStart = bucket.CreatedAt,
                    IsThrottled = bucket.AvailableTokens < 1,
                    DroppedConnections = bucket.TotalDenied,
                    AllowedConnections = bucket.TotalAllowed,
                    LastSeen = bucket.LastAccessTime
                });
            }

            return result;
        }

        /// <summary>
        /// Get all IPs that are currently throttled.
        /// </summary>
        public List<RateLimitEntry> GetThrottledSources()
        {
            var result = new List<RateLimitEntry>();

            // Enumerating a ConcurrentDictionary does not throw when buckets are added or removed
            // at the same time, but the result may miss or include concurrent changes.
            foreach (var kvp in _buckets)
            {
                kvp.Value.Refill();
                if (kvp.Value.AvailableTokens < 1)
                {
                    var bucket = kvp.Value;
                    result.Add(new RateLimitEntry
                    {
                        SourceIp = kvp.Key,
                        ConnectionCount = bucket.TotalConsumed,
                        WindowStart = bucket.CreatedAt,
                        IsThrottled = true,
                        DroppedConnections = bucket.TotalDenied,
                        AllowedConnections = bucket.TotalAllowed,
                        LastSeen = bucket.LastAccessTime
                    });
                }
            }

            return result;
        }

        // ==================== Cleanup ====================

        private void PeriodicCleanup()
        {
            var now = DateTime.UtcNow;

            // Only run cleanup every 60 seconds to avoid overhead on every check
            if ((now - _lastCleanup).TotalMinutes < 1)
                return;

            _lastCleanup = now;
            CleanupStaleEntries();
        }

        /// <summary>
        /// Manually trigger cleanup of stale IP entries.
        /// </summary>
        public void CleanupStaleEntries()
        {
            var now = DateTime.UtcNow;
            // With the 10 minute default, a bucket not used by TryConsume for more than 10 minutes
            // is removed, and a later check from that source starts with a full bucket.
            var staleThreshold = now - _staleEntryTimeout;

            var staleIps = new List<string>();

            // Stale keys are collected first and then removed.
            foreach (var kvp in _buckets)
            {
                if (kvp.Value.LastAccessTime < staleThreshold)
                {
                    staleIps.Add(kvp.Key);
                }
            }

            foreach (var ip in staleIps)
            {
                _buckets.TryRemove(ip, out _);
            }
        }

        /// <summary>
        /// Set the stale entry timeout.
        /// </summary>
        public void SetStaleTimeout(TimeSpan timeout)
        {
            // The new timeout takes effect on the next cleanup; a shorter timeout drops more
            // buckets at that point.
            _staleEntryTimeout = timeout;
        }

        /// <summary>
        /// Reset all state (clears buckets, preserves whitelist/blacklist and overrides).
        /// </summary>
        public void Reset()
        {
            // The whitelist, blacklist, overrides and _lastCleanup are kept, so sources come back
            // with fresh full buckets under their overrides.
            _buckets.Clear();
            _totalAllowed = 0;
            _totalDenied = 0;
            _totalChecks = 0;
        }
    }

    /// <summary>
    /// Token bucket for rate limiting a single source IP.
    /// Tokens refill continuously at the configured rate.
    /// </summary>
    public class TokenBucket
    {
        private double _tokens;
        private readonly int _capacity;
        private readonly double _refillRate;
        private DateTime _lastRefill;
        private int _totalConsumed;
        private int _totalAllowed;
        private int _totalDenied;
        private readonly object _sync = new object();

        public double AvailableTokens
        {
            get
            {
                // Reading this property refills first, so the value includes time elapsed since
                // the last call.
                Refill();
                return _tokens;
            }
        }

        public int Capacity => _capacity;
        public double RefillRate => _refillRate;
        public DateTime CreatedAt { get; private set; }
        public DateTime LastAccessTime { get; private set; }
        public int TotalConsumed => _totalConsumed;
        public int TotalAllowed => _totalAllowed;
        public int TotalDenied => _totalDenied;

        public TokenBucket(int capacity, double refillPerSecond)
        {
            _capacity = capacity;
            _refillRate = refillPerSecond;
            _tokens = capacity;
            _lastRefill = DateTime.UtcNow;
            CreatedAt = DateTime.UtcNow;
            LastAccessTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Refill tokens based on elapsed time since last refill.
        /// </summary>
        public void Refill()
        {
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                var elapsed = (now - _lastRefill).TotalSeconds;

                // A clock that moved backwards gives a negative elapsed time; returning early keeps
                // tokens from draining and leaves _lastRefill unchanged, so refill resumes once the
                // clock passes it again.
                if (elapsed <= 0)
                    return;

                _tokens += elapsed * _refillRate;

                // Tokens cap at capacity, so an idle source can burst at most capacity connections.
                // With the defaults, 100 tokens refill at about 1.667 per second, so an empty bucket
                // is full again after 60 seconds.
                if (_tokens > _capacity)
                    _tokens = _capacity;

                // _lastRefill only advances when time has passed, so each elapsed interval is credited
                // exactly once however often Refill runs.
                _lastRefill = now;
            }
        }

        /// <summary>
        /// Try to consume the specified number of tokens.
        /// Returns true if tokens were available and consumed, false otherwise.
        /// </summary>
        public bool TryConsume(int count)
        {
            lock (_sync)
            {
                Refill();
                // A denied attempt also refreshes LastAccessTime, so a source that keeps getting
                // denied stays tracked and is not dropped as stale.
                LastAccessTime = DateTime.UtcNow;

                // The cost is only deducted when the whole amount is present; a denied request takes
                // nothing, so a cost above capacity is always denied.
                if (_tokens >= count)
                {
                    _tokens -= count;
                    // TotalConsumed counts tokens, not connections, so it differs from TotalAllowed
                    // when costs above 1 are used.
                    _totalConsumed += count;
                    _totalAllowed++;
                    return true;
                }

                _totalDenied++;
                return false;
            }
        }
    }

    /// <summary>
    /// Configuration for a per-IP rate bucket override.
    /// </summary>
    internal class BucketConfig
    {
        public int Capacity { get; set; }
        public double RefillRate { get; set; }
    }
}
