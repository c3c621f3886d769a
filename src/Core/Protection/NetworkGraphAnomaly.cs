/*
 * Learns which process connects to which host, keeping a last-seen time per edge, and scores each
 * connection once a seven-day baseline has passed since first start. After the baseline, an edge
 * not seen before raises AnomalyDetected. It is scored as suspected lateral movement if the host
 * is a registered fleet peer, and as an unknown external edge otherwise. ReconcileRuntime starts
 * or stops a five-minute timer that removes edges unseen for 30 days. ObserveConnection returns
 * "disabled" until the component has been started. All shared state sits in static fields guarded
 * by two locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// Network Graph Anomaly. Learns a process → destination edge set over a baseline window and flags novel edges as potential lateral movement or unknown external connections.
    /// </summary>
    public static class NetworkGraphAnomaly
    {
        /// <summary>
        /// Baseline length in seconds, counted from _initializedUnix (seven days).
        /// </summary>
        private const int BaselineWindowSeconds = 7 * 24 * 3600;
        /// <summary>
        /// An edge whose last sighting is older than this many seconds (30 days) is removed by the
        /// sweep.
        /// </summary>
        private const int EdgeTtlSeconds = 30 * 24 * 3600;

        /// <summary>
        /// Maps an edge key to the Unix second it was last seen.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> _knownEdges = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _fleetMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _fleetLock = new object();
        /// <summary>
        /// Guards _initializedUnix, _sweepTimer, _isRunning and all of ObserveConnection.
        /// ObserveConnection takes _fleetLock while holding this lock, so the order is always
        /// lifecycle first, then fleet.
        /// </summary>
        private static readonly object _lifecycleLock = new object();

        /// <summary>
        /// Set only on the first start and never cleared by StopLocked, so a stop followed by a
        /// restart does not reopen the learning window.
        /// </summary>
        private static long _initializedUnix;
        private static System.Threading.Timer? _sweepTimer;
        private static bool _isRunning;

        public static event EventHandler<GraphAnomalyEvent>? AnomalyDetected;
        public static long EdgesLearnedTotal { get; private set; }
        public static long AnomaliesScoredTotal { get; private set; }
        public static long LateralMovementSuspicionsTotal { get; private set; }
        public static int KnownEdgeCount => _knownEdges.Count;
        public static int FleetMemberCount { get { lock (_fleetLock) return _fleetMembers.Count; } }
        public static bool IsRunning { get { lock (_lifecycleLock) return _isRunning; } }
        public static bool SweepTimerActive { get { lock (_lifecycleLock) return _sweepTimer != null; } }

        /// <summary>
        /// False before the first start, because _initializedUnix is still 0.
        /// </summary>
        public static bool IsLearning
        {
            get { lock (_lifecycleLock) { return _initializedUnix > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - _initializedUnix < BaselineWindowSeconds; } }
        }

        public static bool IsEnabled
        {
            get { try { return QuarivioSettings.Current.NetworkGraphAnomalyEnabled; } catch { return false; } }
        }

        /// <summary>
        /// Does nothing when the feature is disabled; otherwise starts the runtime if it is not
        /// already running.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (!IsEnabled) return;
            ReconcileRuntime(enabled: true);
        }

        /// <summary>
        /// When running with a live timer, a call to enable returns at once, so repeated calls do
        /// no harm. Otherwise it clears any leftover state, records the start time if none is set,
        /// and creates the sweep timer.
        /// </summary>
        internal static void ReconcileRuntime(bool enabled)
        {
            lock (_lifecycleLock)
            {
                if (!enabled)
                {
                    StopLocked();
                    return;
                }

                if (_isRunning && _sweepTimer != null)
                    return;

                StopLocked();
                if (_initializedUnix <= 0)
                    _initializedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                try
                {
                    // The first sweep runs five minutes after start, then every five minutes.
                    _sweepTimer = new System.Threading.Timer(SweepOnTimer, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
                    _isRunning = true;
                }
                catch
                {
                    // A failed start leaves the stopped state behind before the exception is
                    // rethrown.
                    StopLocked();
                    throw;
                }
            }
        }

        public static void Stop()
        {
            ReconcileRuntime(enabled: false);
        }

        /// <summary>
        /// Hosts are matched case-insensitively, and null or empty names are ignored.
        /// </summary>
        public static void RegisterFleetPeer(string hostname) { if (string.IsNullOrEmpty(hostname)) return; lock (_fleetLock) _fleetMembers.Add(hostname); }
        public static void UnregisterFleetPeer(string hostname) { if (string.IsNullOrEmpty(hostname)) return; lock (_fleetLock) _fleetMembers.Remove(hostname); }

        /// <summary>
        /// Empty destHost, a disabled setting or a stopped runtime all return score 0 with reason
        /// "disabled". In the learning and known-edge cases, Verdict keeps its default value.
        /// </summary>
        public static GraphAnomalyScore ObserveConnection(string? sourceProcess, string? sourceProcessHash, string? destHost, int destPort)
        {
            if (!IsEnabled || string.IsNullOrEmpty(destHost)) return new GraphAnomalyScore { Score = 0.0, Reason = "disabled" };

            lock (_lifecycleLock)
            {
                if (!_isRunning) return new GraphAnomalyScore { Score = 0.0, Reason = "disabled" };

                // Uses the process hash when there is one, otherwise the process name. The port is
                // not part of the key, so a new port to a known host is not novel.
                var key = BuildEdgeKey(sourceProcessHash ?? sourceProcess, destHost);
                var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                var existed = _knownEdges.ContainsKey(key);
                // The last-seen time is written before the learning check, so edges seen during
                // the baseline count as known later. Each sighting also renews the edge's 30-day
                // lifetime.
                _knownEdges[key] = nowUnix;
                if (!existed) EdgesLearnedTotal++;

                // still in learning window
                if (nowUnix - _initializedUnix < BaselineWindowSeconds)
                    return new GraphAnomalyScore { Score = 0.0, Reason = "learning" };

                // known edge, no signal
                if (existed)
                    return new GraphAnomalyScore { Score = 0.0, Reason = "known-edge" };

                AnomaliesScoredTotal++;

                bool isFleetPeer;
                // The host string is compared as given, against names added through
                // RegisterFleetPeer.
                lock (_fleetLock) isFleetPeer = _fleetMembers.Contains(destHost);
                if (isFleetPeer)
                {
                    LateralMovementSuspicionsTotal++;
                    var fleetEvent = new GraphAnomalyEvent
                    {
                        SourceProcess = sourceProcess,
                        DestinationHost = destHost,
                        DestinationPort = destPort,
                        Verdict = GraphAnomalyVerdict.LateralMovementSuspected,
                        Timestamp = DateTimeOffset.UtcNow
                    };
                    // Handlers run while _lifecycleLock is held, and their exceptions are
                    // swallowed.
                    try { AnomalyDetected?.Invoke(null, fleetEvent); } catch { }
                    return new GraphAnomalyScore { Score = 0.85, Reason = "never-observed-edge-to-fleet-peer", Verdict = GraphAnomalyVerdict.LateralMovementSuspected };
                }

                var externalEvent = new GraphAnomalyEvent
                {
                    SourceProcess = sourceProcess,
                    DestinationHost = destHost,
                    DestinationPort = destPort,
                    Verdict = GraphAnomalyVerdict.UnknownExternalEdge,
                    Timestamp = DateTimeOffset.UtcNow
                };
                try { AnomalyDetected?.Invoke(null, externalEvent); } catch { }
                return new GraphAnomalyScore { Score = 0.55, Reason = "never-observed-edge-to-external-host", Verdict = GraphAnomalyVerdict.UnknownExternalEdge };
            }
        }

        /// <summary>
        /// Sweeps even when the runtime is stopped.
        /// </summary>
        public static void SweepStale()
        {
            lock (_lifecycleLock)
            {
                SweepStaleLocked();
            }
        }

        /// <summary>
        /// A timer tick can still arrive after Stop disposes the timer. Checking _isRunning under
        /// the lock makes such a late tick do nothing.
        /// </summary>
        private static void SweepOnTimer(object? state)
        {
            lock (_lifecycleLock)
            {
                if (_isRunning) SweepStaleLocked();
            }
        }

        private static void SweepStaleLocked()
        {
            var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - EdgeTtlSeconds;
            // Loops over a snapshot so entries can be removed during the loop. An edge last seen
            // 31 days ago is older than the cutoff and is removed.
            foreach (var kvp in _knownEdges.ToArray())
                if (kvp.Value < cutoff) _knownEdges.TryRemove(kvp.Key, out _);
        }

        /// <summary>
        /// The fields are cleared before the timer is disposed, and disposal errors are swallowed,
        /// so the state always ends up stopped.
        /// </summary>
        private static void StopLocked()
        {
            var timer = _sweepTimer;
            _sweepTimer = null;
            _isRunning = false;
            try { timer?.Dispose(); } catch { }
        }

        /// <summary>
        /// The destination is lower-cased; the dictionary's comparer already ignores case for the
        /// whole key.
        /// </summary>
        private static string BuildEdgeKey(string? source, string dest) => source + "|" + dest.ToLowerInvariant();
    }

    /// <summary>
    /// Result of ObserveConnection: 0.85 for a new edge to a fleet peer, 0.55 for a new edge to
    /// another host, 0 otherwise.
    /// </summary>
    public sealed class GraphAnomalyScore
    {
        public double Score { get; set; }
        public string? Reason { get; set; }
        public GraphAnomalyVerdict Verdict { get; set; }
    }

    /// <summary>
    /// Sent with AnomalyDetected for each newly scored edge, carrying the port even though the port
    /// is not part of the edge key.
    /// </summary>
    public sealed class GraphAnomalyEvent
    {
        public string? SourceProcess { get; set; }
        public string? DestinationHost { get; set; }
        public int DestinationPort { get; set; }
        public GraphAnomalyVerdict Verdict { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}
