using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// Ransomware incident as CryptoRansomCorrelator reports it to the peer mesh.
    /// </summary>
    public sealed class RansomIncidentContext : IncidentContext
    {
        public string DeviceId { get; set; }
        public string ProcessName { get; set; }
        /// <summary>Names of the honeypot decoys the process changed.</summary>
        public string[] TamperedDecoys { get; set; }

        public string[] BuildAttackerVector()
        {
            var vector = new List<string> { "ransomware" };
            if (!string.IsNullOrWhiteSpace(ProcessName)) vector.Add("proc:" + ProcessName.Trim());
            if (TamperedDecoys != null)
            {
                foreach (string decoy in TamperedDecoys)
                    if (!string.IsNullOrWhiteSpace(decoy)) vector.Add("decoy:" + decoy.Trim());
            }
            return vector.ToArray();
        }
    }

    /// <summary>Raised when a peer's incident looks like something this device also runs.</summary>
    public sealed class PropagationEventArgs : EventArgs
    {
        public string OriginDeviceId { get; set; }
        /// <summary>Cosine similarity of the peer's and this device's behaviour fingerprints, 0..1.</summary>
        public double Similarity { get; set; }
        public string[] AttackerVector { get; set; }
    }

    /// <summary>
    /// Predictive propagation: every device keeps a tally of the behaviour it sees as normal
    /// (for example "proc:name" from the behaviour profiler). A confirmed local incident is
    /// sent to the peers with that fingerprint; a peer's incident whose fingerprint resembles
    /// ours means the same attack would find the same ground here, so it is reported as
    /// evidence and the hardener is asked to tighten for a while.
    /// </summary>
    public static class PredictivePropagation
    {
        /// <summary>Fingerprint size limits shared with the wire format (FleetPeerMesh).</summary>
        internal const int MaxBuckets = 64;
        internal const int MaxTally = 1000000;
        internal const int MaxTrackedLabels = 4096;
        internal const double SimilarityThreshold = 0.6;
        internal const int HardenedModeSeconds = 900;
        private const int MaxLabelChars = 200;
        internal const int MaxVectorEntries = 32;
        private const int MaxWireBytes = 256;

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, int> _normal = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static event EventHandler<PropagationEventArgs> Propagated;

        /// <summary>Counts one sighting of normal behaviour under <paramref name="label"/>.</summary>
        public static void RecordNormalBehavior(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return;
            label = label.Trim();
            if (label.Length > MaxLabelChars) label = label.Substring(0, MaxLabelChars);
            lock (_lock)
            {
                if (_normal.TryGetValue(label, out int n))
                {
                    if (n < MaxTally) _normal[label] = n + 1;
                }
                else if (_normal.Count < MaxTrackedLabels)
                {
                    _normal[label] = 1;
                }
            }
        }

        /// <summary>The most frequent normal labels (at most 64), as sent to peers.</summary>
        public static Fingerprint CurrentFingerprint()
        {
            var fp = new Fingerprint();
            lock (_lock)
            {
                foreach (var kv in _normal.Where(kv => IsWireLabel(kv.Key))
                                          .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                                          .Take(MaxBuckets))
                {
                    fp.Buckets[kv.Key] = kv.Value;
                    fp.Total += kv.Value;
                }
            }
            return fp;
        }

        /// <summary>Shares a confirmed local incident with the peers through <paramref name="mesh"/>.</summary>
        public static void OnConfirmedIncident(IncidentContext context, IPeerMesh mesh)
        {
            if (context == null || mesh == null || !Enabled()) return;
            string[] vector;
            try { vector = context.BuildAttackerVector() ?? Array.Empty<string>(); }
            catch { vector = Array.Empty<string>(); }
            // Labels the wire format would refuse are left out rather than losing the signal.
            vector = vector.Where(IsWireLabel).Take(MaxVectorEntries).ToArray();
            var signal = new PropagationSignal
            {
                OriginDeviceId = context.DeviceId,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                AttackerVector = vector,
                LocalFingerprint = CurrentFingerprint(),
            };
            try { mesh.BroadcastIncident(signal); }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("Propagation", "incident broadcast failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Weighs a peer's incident against this device's fingerprint. A similar one raises
        /// Propagated and asks <paramref name="hardener"/> to harden for a while.
        /// </summary>
        public static void OnPeerSignal(PropagationSignal signal, IHardener hardener)
        {
            if (signal == null || !Enabled()) return;
            double similarity = Similarity(signal.LocalFingerprint, CurrentFingerprint());
            if (similarity < SimilarityThreshold) return;

            try
            {
                Propagated?.Invoke(null, new PropagationEventArgs
                {
                    OriginDeviceId = signal.OriginDeviceId,
                    Similarity = similarity,
                    AttackerVector = signal.AttackerVector,
                });
            }
            catch { }
            try { hardener?.EnterHardenedMode(signal.AttackerVector ?? Array.Empty<string>(), HardenedModeSeconds); }
            catch { }
        }

        /// <summary>Cosine similarity of two tally vectors; 0 when either is empty.</summary>
        internal static double Similarity(Fingerprint a, Fingerprint b)
        {
            if (a?.Buckets == null || b?.Buckets == null || a.Buckets.Count == 0 || b.Buckets.Count == 0) return 0;
            double dot = 0, na = 0, nb = 0;
            foreach (var kv in a.Buckets)
            {
                na += (double)kv.Value * kv.Value;
                if (b.Buckets.TryGetValue(kv.Key, out int other)) dot += (double)kv.Value * other;
            }
            foreach (var kv in b.Buckets) nb += (double)kv.Value * kv.Value;
            if (na <= 0 || nb <= 0) return 0;
            return dot / (Math.Sqrt(na) * Math.Sqrt(nb));
        }

        private static bool IsWireLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value != value.Trim() || value.Any(char.IsControl)) return false;
            try { return System.Text.Encoding.UTF8.GetByteCount(value) <= MaxWireBytes; }
            catch { return false; }
        }

        private static bool Enabled()
        {
            try { return QuarivioSettings.Current.PredictivePropagationEnabled; }
            catch { return false; }
        }
    }
}
