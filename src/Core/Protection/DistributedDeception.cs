/*
 * Keeps a rotating roster of decoys, one per kind, advertised through an IDecoyAdvertiser and
 * guarded by a single lock. ReconcileRuntime starts or stops the roster. Starting runs one
 * rotation at once and then a timer that rotates every RotationInterval. Stopping ends the timer
 * and retracts the roster. Each rotation retracts every active decoy before advertising three
 * fresh ones with random ids and names drawn from fixed pools. OnDecoyHit looks up a touched id in
 * the roster, logs it, raises DecoyTriggered and hands the incident to PredictivePropagation
 * through a peer mesh, using log-only implementations when no advertiser or mesh is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Protection
{
    /// <summary>A touch of one of the roster's decoys.</summary>
    public sealed class DecoyTriggeredEventArgs : EventArgs
    {
        public string DecoyId { get; set; }
        public string SourceProcess { get; set; }
        public uint SourcePid { get; set; }
        public string SourceHost { get; set; }
        public string CommandLine { get; set; }
        public DateTime AtUtc { get; set; }
    }

    /// <summary>
    /// Distributed deception roster: one decoy of each kind (share, HTTP endpoint, directory
    /// entry) is advertised and replaced with fresh names on a bounded timer, so an intruder
    /// mapping the network keeps finding assets that nothing legitimate uses. A touch of a
    /// decoy raises DecoyTriggered and is shared with the peers as an incident.
    /// </summary>
    public static class DistributedDeception
    {
        /// <summary>
        /// Used as both the timer's first delay and its period, so the first timed rotation comes
        /// one interval after the immediate one in ReconcileRuntime.
        /// </summary>
        internal static readonly TimeSpan RotationInterval = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Each rotation draws names from these pools independently, so a name can come back in a
        /// later round.
        /// </summary>
        private static readonly string[] ShareNames = { "FINANCE$", "HR-ARCHIVE", "BACKUP$", "PAYROLL", "LEGAL-SCANS", "IT-ADMIN$" };
        private static readonly string[] HttpNames = { "intranet-old", "nas-admin", "printer-mgmt", "cam-portal", "vpn-legacy", "wiki-stage" };
        private static readonly string[] LdapNames = { "svc_backup", "adm_helpdesk", "svc_sqlreport", "adm_legacy", "svc_scan", "adm_remote" };

        private static readonly object _lock = new object();
        /// <summary>
        /// Holds only the decoys whose advertisement succeeded in the latest rotation; it is read
        /// and written only under _lock.
        /// </summary>
        private static readonly List<Decoy> _active = new List<Decoy>();
        private static IDecoyAdvertiser _advertiser;
        private static Timer _rotationTimer;
        private static bool _running;
        private static DateTime _lastSuccessfulRotationUtc;
        private static string _lastRuntimeError;

        public static event EventHandler<DecoyTriggeredEventArgs> DecoyTriggered;

        public static bool IsRunning { get { lock (_lock) return _running; } }
        public static bool RotationTimerActive { get { lock (_lock) return _rotationTimer != null; } }
        public static DateTime LastSuccessfulRotationUtc { get { lock (_lock) return _lastSuccessfulRotationUtc; } }
        /// <summary>Null after a clean rotation; otherwise why the last round fell short.</summary>
        public static string LastRuntimeError { get { lock (_lock) return _lastRuntimeError; } }
        public static int ActiveDecoyCount { get { lock (_lock) return _active.Count; } }
        /// <summary>
        /// Returns a copy taken under the lock, so a caller can enumerate it while a rotation runs.
        /// </summary>
        public static IEnumerable<Decoy> ActiveDecoys { get { lock (_lock) return _active.ToList(); } }

        /// <summary>
        /// Brings the roster to the requested state: on starts it with a first rotation and the
        /// timer; off stops the timer and retracts every decoy.
        /// </summary>
        public static void ReconcileRuntime(bool enabled, IDecoyAdvertiser advertiser)
        {
            lock (_lock)
            {
                if (enabled)
                {
                    // A repeated enable while the timer runs returns here and keeps the current
                    // advertiser and roster, even if a different advertiser is passed.
                    if (_running && _rotationTimer != null) return;
                    _advertiser = advertiser ?? LogOnlyDecoyAdvertiser.Instance;
                    _running = true;
                    RotateLocked();
                    // Created after the first rotation and inside the lock; each timer callback
                    // goes through Rotate, which waits for this lock.
                    _rotationTimer = new Timer(_ => Rotate(), null, RotationInterval, RotationInterval);
                    return;
                }

                try { _rotationTimer?.Dispose(); } catch { }
                _rotationTimer = null;
                _running = false;
                foreach (Decoy decoy in _active)
                {
                    // Retracts with the advertiser the roster was advertised through, or the one
                    // passed in if none is stored. Failures are ignored, so every decoy is still
                    // attempted and the roster is cleared.
                    try { (_advertiser ?? advertiser)?.RetractDecoy(decoy); } catch { }
                }
                _active.Clear();
                _lastRuntimeError = null;
            }
        }

        private static void Rotate()
        {
            lock (_lock)
            {
                // A callback that was already waiting when the roster was switched off gets the
                // lock after shutdown and does nothing.
                if (!_running) return;
                RotateLocked();
            }
        }

        /// <summary>
        /// Caller must hold _lock. Example: if only the HTTP advertisement throws "port busy", two
        /// decoys stay active, LastSuccessfulRotationUtc moves to now and LastRuntimeError reads
        /// "decoy advertisement failed (HttpEndpoint: port busy)". If all three fail, the roster is
        /// empty and the success time keeps its old value.
        /// </summary>
        private static void RotateLocked()
        {
            IDecoyAdvertiser advertiser = _advertiser ?? LogOnlyDecoyAdvertiser.Instance;
            foreach (Decoy old in _active)
            {
                try { advertiser.RetractDecoy(old); } catch { }
            }
            _active.Clear();

            var failures = new List<string>();
            foreach (DecoyKind kind in new[] { DecoyKind.SmbShare, DecoyKind.HttpEndpoint, DecoyKind.LdapEntry })
            {
                // Id is "decoy-" plus 16 lowercase hex digits from 8 random bytes.
                var decoy = new Decoy
                {
                    Id = "decoy-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                    Kind = kind,
                    Name = PickName(kind),
                    CreatedUtc = DateTime.UtcNow,
                };
                try
                {
                    advertiser.AdvertiseDecoy(decoy);
                    // Added only after AdvertiseDecoy returns, so a kind whose advertisement
                    // throws gets no roster entry this round.
                    _active.Add(decoy);
                }
                catch (Exception ex)
                {
                    failures.Add(kind + ": " + ex.Message);
                }
            }

            if (_active.Count > 0) _lastSuccessfulRotationUtc = DateTime.UtcNow;
            _lastRuntimeError = failures.Count == 0 ? null : "decoy advertisement failed (" + string.Join("; ", failures) + ")";
            try { EventLogger.Instance.Info("Deception", "roster rotated: " + _active.Count + " active decoys"); } catch { }
        }

        private static string PickName(DecoyKind kind)
        {
            // Any kind other than SmbShare and HttpEndpoint draws from the LDAP pool.
            string[] pool = kind == DecoyKind.SmbShare ? ShareNames : kind == DecoyKind.HttpEndpoint ? HttpNames : LdapNames;
            return pool[RandomNumberGenerator.GetInt32(pool.Length)];
        }

        /// <summary>
        /// Records a touch of a decoy (a roster id, or "port:N" from a listener whose decoy is
        /// gone), raises DecoyTriggered and shares the incident through <paramref name="mesh"/>.
        /// </summary>
        public static void OnDecoyHit(string decoyId, string processName, uint pid, string sourceHost,
            string commandLine, IPeerMesh mesh)
        {
            if (string.IsNullOrWhiteSpace(decoyId)) return;
            Decoy decoy;
            // An id that is not in the current roster, such as "port:N" or an id retired by an
            // earlier rotation, leaves decoy null. The hit is still logged, raised and propagated.
            lock (_lock) decoy = _active.FirstOrDefault(d => string.Equals(d.Id, decoyId, StringComparison.Ordinal));

            var args = new DecoyTriggeredEventArgs
            {
                DecoyId = decoyId,
                SourceProcess = processName,
                SourcePid = pid,
                SourceHost = sourceHost,
                CommandLine = commandLine,
                AtUtc = DateTime.UtcNow,
            };
            try
            {
                EventLogger.Instance.Warning("Deception", "decoy " + decoyId + " touched from " +
                    (string.IsNullOrEmpty(sourceHost) ? "local host" : sourceHost) +
                    (string.IsNullOrEmpty(processName) ? string.Empty : " by " + processName + " (pid " + pid + ")"));
            }
            catch { }
            // Logging and handler exceptions are swallowed, so the incident below is always handed
            // to PredictivePropagation.
            try { DecoyTriggered?.Invoke(null, args); } catch { }

            // Carries the raw id along with the roster entry, so an id that is not in the roster
            // still yields an attacker vector.
            var incident = new DecoyIncidentContext(decoy, decoyId, processName, sourceHost);
            PredictivePropagation.OnConfirmedIncident(incident, mesh ?? (IPeerMesh)LogOnlyPeerMesh.Instance);
        }

        private sealed class DecoyIncidentContext : IncidentContext
        {
            private readonly Decoy _decoy;
            private readonly string _decoyId;
            private readonly string _process;
            private readonly string _host;

            internal DecoyIncidentContext(Decoy decoy, string decoyId, string process, string host)
            {
                _decoy = decoy; _decoyId = decoyId; _process = process; _host = host;
            }

            public string DeviceId => Environment.MachineName;

            /// <summary>
            /// Example: a hit on a roster SmbShare with host " ws01 " and process "cmd.exe" gives
            /// ["decoy:SmbShare", "host:ws01", "proc:cmd.exe"]. An unknown id "port:445" with no
            /// host or process gives only ["decoy:port:445"].
            /// </summary>
            public string[] BuildAttackerVector()
            {
                var vector = new List<string> { "decoy:" + (_decoy != null ? _decoy.Kind.ToString() : _decoyId) };
                if (!string.IsNullOrWhiteSpace(_host)) vector.Add("host:" + _host.Trim());
                if (!string.IsNullOrWhiteSpace(_process)) vector.Add("proc:" + _process.Trim());
                return vector.ToArray();
            }
        }
    }
}
