/*
 * Keeps a bounded, in-memory set of SHA-256 indicators built from local detections, keyed
 * case-insensitively by hash. BroadcastLocalDetection checks the detection, builds a FleetIoc with
 * a seven-day expiry and stores it through Remember. Remember evicts the entries with the earliest
 * BroadcastAt once the cap is reached. IsKnownBad and Count read the same set. Start arms a timer
 * whose Sweep removes expired entries every 15 minutes, and Stop or Dispose tears it down. Inbound
 * peer frames are only logged and dropped.
 */
namespace Quarivio.Core.Fleet {

    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using Quarivio.Core.Logging;
    using Quarivio.Models;

    /// <summary>
    /// Model for a locally recorded indicator of compromise.
    /// </summary>
    public sealed class FleetIoc
    {
        public string Sha256         { get; set; }
        public string MitreTechniqueId { get; set; }
        public string ThreatName     { get; set; }
        public string SourceDeviceId { get; set; }
        public DateTime BroadcastAt  { get; set; }
        /// <summary>
        /// Set to BroadcastAt plus the seven-day retention; Sweep removes the record on its first
        /// run after the current UTC time passes this value.
        /// </summary>
        public DateTime ExpiresAt    { get; set; }
    }

    /// <summary>
    /// Retains recent local IOC records for display. The fleet transport is disabled.
    /// </summary>
    public sealed class FleetIocBroadcaster : IDisposable
    {
        private readonly FleetIdentity _identity;
        private readonly FleetDiscovery _discovery;

        /// <summary>
        /// OrdinalIgnoreCase lets a lower-case lookup in IsKnownBad find the upper-cased key that
        /// BroadcastLocalDetection stores.
        /// </summary>
        private readonly ConcurrentDictionary<string, FleetIoc> _hotSet
            = new ConcurrentDictionary<string, FleetIoc>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Upper bound on stored records; Remember evicts entries so the count stays at or below
        /// it.
        /// </summary>
        private const int MaxLocalIocPreviewEntries = 4096;

        private readonly TimeSpan _retention = TimeSpan.FromDays(7);

        private System.Threading.Timer _sweepTimer;
        private int _started;

        /// <summary>
        /// True only between a successful Start and the next Stop, because both the flag and the
        /// timer must be set.
        /// </summary>
        public bool IsRunning => System.Threading.Volatile.Read(ref _started) == 1 && _sweepTimer != null;

        public FleetIocBroadcaster(FleetIdentity identity, FleetDiscovery discovery)
        {
            _identity  = identity;
            _discovery = discovery;
        }

        public void Start()
        {
            // Interlocked.Exchange lets exactly one concurrent caller past; later calls return at
            // once until Stop resets the flag to 0.
            if (System.Threading.Interlocked.Exchange(ref _started, 1) == 1) return;
            try
            {
                // The first sweep runs 15 minutes after Start, then every 15 minutes. If creating
                // the timer throws, the catch below clears the flag so Start can be tried again.
                _sweepTimer = new System.Threading.Timer(_ => Sweep(), null,
                    TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));
                try { EventLogger.Instance.Info("FleetIocBroadcaster", "Local IOC preview started"); } catch { }
            }
            catch
            {
                _sweepTimer = null;
                System.Threading.Interlocked.Exchange(ref _started, 0);
                throw;
            }
        }

        public void Stop()
        {
            try { _sweepTimer?.Dispose(); } catch { }
            _sweepTimer = null;
            System.Threading.Interlocked.Exchange(ref _started, 0);
        }

        public void Dispose() => Stop();

        public FleetIoc BroadcastLocalDetection(ThreatInfo threat)
        {
            // Returns null for a null threat, a disabled sharing setting, a hash that is not 64
            // hex characters, or a storage failure; the caller gets the stored record only on
            // success.
            if (threat == null) return null;
            try
            {
                if (!QuarivioSettings.Current.FleetIocSharingEnabled) return null;
            }
            catch { }

            if (!IsSha256(threat.Hash)) return null;

            try
            {
                var ioc = new FleetIoc
                {
                    Sha256         = threat.Hash.ToUpperInvariant(),
                    MitreTechniqueId = threat.MitreTechniqueId ?? string.Empty,
                    ThreatName     = threat.ThreatName ?? string.Empty,
                    SourceDeviceId = _identity?.DeviceId ?? string.Empty,
                    BroadcastAt    = DateTime.UtcNow,
                    ExpiresAt      = DateTime.UtcNow + _retention
                };
                // Remember returns false when it cannot make room, and then nothing is stored.
                if (!Remember(ioc)) return null;

                int peers = 0;
                // The peer count is used only in the log line; a discovery failure leaves it at 0.
                try { peers = _discovery?.GetPeers().Count ?? 0; } catch { }
                try
                {
                    EventLogger.Instance.Info("FleetIocBroadcaster",
                        "Stored local IOC preview; fleet transport is disabled (visible peers="
                        + peers.ToString() + ")");
                }
                catch { }
                return ioc;
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("FleetIocBroadcaster", "Local IOC preview storage failed: " + ex.Message); }
                catch { }
                return null;
            }
        }

        /// <summary>Inbound IOC frames are dropped; the federation transport is disabled.</summary>
        public void OnPeerMessage(FleetMessageKind kind, byte[] payload)
        {
            // Every inbound frame is discarded; only non-empty IocBroadcast frames produce a
            // warning.
            if (kind != FleetMessageKind.IocBroadcast || payload == null || payload.Length == 0)
                return;
            try { EventLogger.Instance.Warning("FleetIocBroadcaster", "Dropped inbound IOC frame; federation transport is disabled"); }
            catch { }
        }

        /// <summary>
        /// The format check runs first, so a malformed string never reaches the lookup. Expiry is
        /// not checked here, so a record can still match for up to one sweep interval after its
        /// ExpiresAt.
        /// </summary>
        public bool IsKnownBad(string sha256) => IsSha256(sha256) && _hotSet.ContainsKey(sha256);
        public int  Count => _hotSet.Count;

        private bool Remember(FleetIoc ioc)
        {
            if (ioc == null || !IsSha256(ioc.Sha256)) return false;
            // Eviction runs only when the set is full and the hash is new; a repeat hash
            // overwrites its record in place. Example: with 4096 entries, a new hash removes the
            // entry with the earliest BroadcastAt, leaving 4095, and the insert brings the count
            // back to 4096. An empty set or a failed TryRemove returns false.
            while (_hotSet.Count >= MaxLocalIocPreviewEntries && !_hotSet.ContainsKey(ioc.Sha256))
            {
                var oldest = _hotSet.OrderBy(pair => pair.Value.BroadcastAt).FirstOrDefault();
                if (string.IsNullOrEmpty(oldest.Key) || !_hotSet.TryRemove(oldest.Key, out _)) return false;
            }
            _hotSet[ioc.Sha256] = ioc;
            return true;
        }

        private static bool IsSha256(string value)
        {
            // Accepts exactly 64 characters of 0-9, a-f or A-F, which is the hex length of a
            // 32-byte digest; null fails.
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
            {
                bool hex = (c >= '0' && c <= '9') ||
                           (c >= 'a' && c <= 'f') ||
                           (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        private void Sweep()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // ToArray takes a snapshot, so removals do not disturb the enumeration; exceptions
                // are swallowed on the timer thread.
                foreach (var pair in _hotSet.ToArray())
                {
                    if (pair.Value.ExpiresAt < now)
                    {
                        _hotSet.TryRemove(pair.Key, out _);
                    }
                }
            }
            catch { }
        }
    }
}
