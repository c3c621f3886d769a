using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core
{
    public class EngineMetric
    {
        public string EngineName { get; set; }
        public bool Running { get; set; }
        public long PrimaryCounter { get; set; }
        public string PrimaryLabel { get; set; }
        public long SecondaryCounter { get; set; }
        public string SecondaryLabel { get; set; }
        public string Status { get; set; }
    }

    public class TelemetrySnapshot
    {
        public DateTime Timestamp { get; set; }
        public int TotalEngines { get; set; }
        public int EnginesActive { get; set; }
        public long TotalDetections { get; set; }
        public long TotalBlocks { get; set; }
        public long TotalQuarantined { get; set; }
        public long TotalHeals { get; set; }
        public long TotalAnomalies { get; set; }
        public List<EngineMetric> Engines { get; set; } = new List<EngineMetric>();
    }

    public class ThreatTelemetryAggregator : IDisposable
    {
        private Timer _timer;
        private bool _running;
        private readonly object _lock = new object();
        private TelemetrySnapshot _latest;
        public TimeSpan SampleInterval { get; set; } = TimeSpan.FromSeconds(20);

        public event EventHandler<TelemetrySnapshot> SnapshotReady;

        public bool IsRunning => _running;
        public TelemetrySnapshot Latest { get { lock (_lock) return _latest; } }

        public void Start()
        {
            lock (_lock)
            {
                if (_running) return;
                _running = true;
                // The first snapshot comes 2 s after Start, and later snapshots follow every
                // SampleInterval as read at Start.
                _timer = new Timer(OnTick, null, TimeSpan.FromSeconds(2), SampleInterval);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!_running) return;
                _running = false;
                try { _timer?.Dispose(); } catch { }
                _timer = null;
            }
        }

        /// <summary>
        /// Off-thread so a slow engine snapshot cannot stall the timer.
        /// </summary>
        private void OnTick(object state)
        {
            Task.Run(() =>
            {
                try
                {
                    // Capture runs outside the lock; only the publish of _latest is synchronized,
                    // so readers see either the previous or the new snapshot whole.
                    var snap = Capture();
                    lock (_lock) _latest = snap;
                    // SnapshotReady is raised on a thread-pool thread, so UI handlers must marshal
                    // to the dispatcher themselves.
                    try { SnapshotReady?.Invoke(this, snap); } catch { }
                }
                catch { }
            });
        }

        /// <summary>
        /// Compose a telemetry snapshot from every live engine reference
        /// held by QuarivioEngine. Any engine whose reference is null is
        /// surfaced with Running=false so the UI can show the correct state.
        /// </summary>
        public TelemetrySnapshot Capture()
        {
            // Timestamp is local time, while engine sampling uses UTC.
            var s = new TelemetrySnapshot { Timestamp = DateTime.Now };

            try
            {
                // The entry order here is the order shown on the dashboard. If any getter throws,
                // the catch keeps the engines added so far and drops the rest.
                Add("Real-Time",    QuarivioEngine.RealTime?.IsRunning    == true, 0, "observed");
                Add("Firewall",     QuarivioEngine.Firewall?.IsEnabled    == true,
                    QuarivioEngine.Firewall?.Rules?.Count ?? 0, "rules");
                Add("LAN",          QuarivioEngine.Lan?.IsRunning         == true, 0, "devices");
                var execStats = QuarivioEngine.Execution?.GetStats();
                Add("Post-Launch Hash Containment", QuarivioEngine.Execution?.IsRunning == true,
                    execStats?.TotalBlocked ?? 0, "blocks",
                    execStats?.TotalHashesComputed ?? 0, "hashes");
                // TotalBlocks, TotalDetections and TotalHeals each come from one engine only, so
                // other engines' counters appear in their rows but not in these totals.
                s.TotalBlocks += execStats?.TotalBlocked ?? 0;
                Add("Honeypot",     QuarivioEngine.Honeypot?.IsRunning    == true,
                    QuarivioEngine.Honeypot?.TotalTampered ?? 0, "tampers",
                    QuarivioEngine.Honeypot?.DecoyCount ?? 0, "decoys");
                var behavior = QuarivioEngine.Behavior;
                Add("Behavior",     behavior?.IsRunning                    == true,
                    behavior?.GetRecentAnomalies()?.Count ?? 0, "anomalies",
                    behavior?.ProfileCount ?? 0, "profiles");
                var usb = QuarivioEngine.UsbScanner;
                Add("USB",          usb?.IsRunning                         == true, 0, "drives");
                var fl = QuarivioEngine.FilelessDetector;
                Add("Suspicious Commands", fl?.IsRunning                  == true, fl?.TotalDetections ?? 0, "detections");
                s.TotalDetections += fl?.TotalDetections ?? 0;
                Add("Boot Guard",   QuarivioEngine.BootGuard?.IsRunning   == true, 0, "checks");
                Add("Patch Guard",  QuarivioEngine.PatchGuard?.IsRunning  == true,
                    QuarivioEngine.PatchGuard?.ModulesWatched ?? 0, "modules");
                Add("Self-Heal",    QuarivioEngine.SelfHealing?.IsRunning == true,
                    QuarivioEngine.SelfHealing?.TotalHeals ?? 0, "heals");
                s.TotalHeals += QuarivioEngine.SelfHealing?.TotalHeals ?? 0;
                Add("Ransom Correlator", QuarivioEngine.RansomCorrelator?.IsRunning == true,
                    QuarivioEngine.RansomCorrelator?.SuspectCount ?? 0, "suspects");
                var sce = QuarivioEngine.SideChannel;
                Add("Side-Channel", sce?.IsRunning == true, sce?.TotalAnomalies ?? 0, "anomalies");
                s.TotalAnomalies += sce?.TotalAnomalies ?? 0;
                // TotalAnomalies mixes lifetime counters (side-channel, net) with a count of
                // behavior's recent list.
                s.TotalAnomalies += behavior?.GetRecentAnomalies()?.Count ?? 0;
                var nae = QuarivioEngine.NetAnomaly;
                Add("Net Anomaly", nae?.IsRunning == true, nae?.TotalAnomalies ?? 0, "bursts");
                s.TotalAnomalies += nae?.TotalAnomalies ?? 0;
                // Ledger has no running flag; it counts as running whenever the reference exists.
                Add("Ledger",       QuarivioEngine.Ledger                 != null, QuarivioEngine.Ledger?.EntryCount ?? 0, "entries");
                // This is assigned rather than accumulated, and it is 0 when quarantine or its
                // entries are null.
                s.TotalQuarantined = QuarivioEngine.Quarantine?.Entries?.Count ?? 0;
            }
            catch { }

            // These totals are computed even after a partial failure, so they reflect only the
            // engines actually added.
            s.TotalEngines = s.Engines.Count;
            s.EnginesActive = s.Engines.Count(e => e.Running);
            return s;

            void Add(string name, bool running, long primary, string pLabel,
                long secondary = 0, string sLabel = null, string status = null)
            {
                s.Engines.Add(new EngineMetric
                {
                    EngineName = name,
                    Running = running,
                    PrimaryCounter = primary,
                    PrimaryLabel = pLabel,
                    SecondaryCounter = secondary,
                    SecondaryLabel = sLabel,
                    Status = status ?? (running ? "Active" : "Stopped"),
                });
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        private bool _disposed;
    }
}
