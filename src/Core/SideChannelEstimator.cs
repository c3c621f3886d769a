using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    public class SideChannelAnomaly
    {
        public string Channel { get; set; }
        public int Pid { get; set; }
        public string ProcessName { get; set; }
        public double Value { get; set; }
        public double ExpectedMean { get; set; }
        public double ZScore { get; set; }
        public DateTime DetectedAt { get; set; }
        public string Reason { get; set; }
    }

    public class SideChannelEstimator : IDisposable
    {
        private readonly ConcurrentDictionary<int, ChannelStats> _procStats = new ConcurrentDictionary<int, ChannelStats>();
        private readonly ConcurrentQueue<SideChannelAnomaly> _recent = new ConcurrentQueue<SideChannelAnomaly>();
        private Timer _timer;
        private bool _running;
        private readonly object _lock = new object();
        private bool _disposed;
        private long _totalAnomalies;
        private const int MaxRecent = 300;
        private const int MinSamples = 20;

        public double AnomalyThreshold { get; set; } = 3.5;
        public TimeSpan SampleInterval { get; set; } = TimeSpan.FromSeconds(6);

        public event EventHandler<SideChannelAnomaly> AnomalyDetected;

        public bool IsRunning => _running;
        public long TotalAnomalies => Interlocked.Read(ref _totalAnomalies);
        public int TrackedProcesses => _procStats.Count;

        public void Start()
        {
            lock (_lock)
            {
                if (_running) return;
                _running = true;
                _timer = new Timer(OnTick, null, SampleInterval, SampleInterval);
                try { EventLogger.Instance.Info("SideChannel", "Started"); } catch { }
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
                try { EventLogger.Instance.Info("SideChannel", "Stopped"); } catch { }
            }
        }

        /// <summary>
        /// Enumerating processes is slow, so sampling runs off the timer's
        /// callback thread.
        /// </summary>
        private void OnTick(object state)
        {
            // Overlapping ticks can run Sample concurrently against the same ChannelStats entries.
            Task.Run(() => { try { Sample(); } catch { } });
        }

        private void Sample()
        {
            Process[] all;
            try { all = Process.GetProcesses(); } catch { return; }
            var seen = new HashSet<int>();
            // A single timestamp is shared by every process in the pass, so inter-arrival reflects
            // the time between passes, not per-process timing.
            var now = DateTime.UtcNow;

            foreach (var p in all)
            {
                seen.Add(p.Id);
                if (SelfTrust.IsSelfProcess(p.Id)) { try { p.Dispose(); } catch { } continue; }
                try
                {
                    if (p.HasExited) continue;
                    double cpuMs = 0;
                    try { cpuMs = p.TotalProcessorTime.TotalMilliseconds; } catch { }
                    int handles = 0;
                    try { handles = p.HandleCount; } catch { }

                    // A new entry seeds its baselines from current readings, so its first pass
                    // yields an inter-arrival of 0, a CPU delta of 0 and a handle delta of 0.
                    var s = _procStats.GetOrAdd(p.Id, _ => new ChannelStats
                    {
                        Pid = p.Id,
                        Name = SafeName(p),
                        LastCpuMs = cpuMs,
                        LastHandleCount = handles,
                        LastSample = now,
                    });

                    double interArrivalMs = (now - s.LastSample).TotalMilliseconds;
                    // CPU time is cumulative, so a negative delta is clamped to zero. A failed
                    // read also yields 0, which clamps rather than going negative.
                    double cpuDeltaMs = Math.Max(0, cpuMs - s.LastCpuMs);
                    // The handle delta is signed, so closing many handles can score as an anomaly
                    // just as opening them can.
                    double handleDelta = handles - s.LastHandleCount;

                    AnalyzeStream(s, "process-interarrival-ms", interArrivalMs, ref s.MeanInterArrivalMs, ref s.VarInterArrivalMs);
                    AnalyzeStream(s, "cpu-delta-ms", cpuDeltaMs, ref s.MeanCpuDeltaMs, ref s.VarCpuDeltaMs);
                    AnalyzeStream(s, "handle-delta", handleDelta, ref s.MeanHandleDelta, ref s.VarHandleDelta);

                    s.LastCpuMs = cpuMs;
                    s.LastHandleCount = handles;
                    s.LastSample = now;
                    s.Samples++;
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }

            // Stats for pids that were absent from this enumeration are evicted.
            foreach (var k in _procStats.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                _procStats.TryRemove(k, out _);
            }
        }

        private void AnalyzeStream(ChannelStats s, string channel, double value, ref double mean, ref double variance)
        {
            if (s.Samples >= MinSamples)
            {
                double std = Math.Sqrt(Math.Max(variance, 1e-6));
                double z = (value - mean) / std;
                // Unlike the network stream, both directions alert here. The std > 0.01 test
                // replaces the variance floor, so alerts need variance above 1e-4.
                if (Math.Abs(z) >= AnomalyThreshold && std > 0.01)
                {
                    var anom = new SideChannelAnomaly
                    {
                        Channel = channel,
                        Pid = s.Pid,
                        ProcessName = s.Name,
                        Value = value,
                        ExpectedMean = mean,
                        ZScore = z,
                        DetectedAt = DateTime.Now,
                        Reason = $"{s.Name} pid {s.Pid} {channel}: {value:F2} vs mean {mean:F2} z={z:F2}",
                    };
                    _recent.Enqueue(anom);
                    while (_recent.Count > MaxRecent && _recent.TryDequeue(out _)) { }
                    Interlocked.Increment(ref _totalAnomalies);
                    // No log entry is written here; anomalies reach only the queue, the counter
                    // and subscribers.
                    try { AnomalyDetected?.Invoke(this, anom); } catch { }
                }
            }

            // The fixed alpha of 0.12 adapts more slowly than the network stream's 0.3. Example:
            // mean 10, value 20 gives a new mean of 11.2.
            double alpha = 0.12;
            double diff = value - mean;
            mean = mean + alpha * diff;
            variance = (1 - alpha) * (variance + alpha * diff * diff);
        }

        private static string SafeName(Process p)
        {
            try { return p.ProcessName; } catch { return "unknown"; }
        }

        public List<SideChannelAnomaly> GetRecent() => _recent.ToArray().ToList();

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        private class ChannelStats
        {
            public int Pid;
            public string Name;

            public double LastCpuMs;
            public DateTime LastSample;

            public double MeanInterArrivalMs;
            public double VarInterArrivalMs;
            public double MeanCpuDeltaMs;
            public double VarCpuDeltaMs;
            /// <summary>
            /// This is a double so the handle delta is computed in floating point.
            /// </summary>
            public double LastHandleCount;
            public double MeanHandleDelta;
            public double VarHandleDelta;
            public int Samples;
        }
    }
}
