using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// Wires <see cref="ZeroTrustExecution"/> into the process monitor so every newly
    /// started executable other than the product's own is hashed and scored against the
    /// zero-trust cache. The observation only records a verdict; it never fails a launch.
    /// </summary>
    public static class ZeroTrustObserver
    {
        // Bound the synchronous read work. Oversized or unreadable files are skipped, which is the
        // safe direction for process launch.
        const long MaxFileSizeBytes = 32L * 1024 * 1024;   // skip scoring, never the launch
        /// <summary>
        /// The budget is decremented before reading, so at most two files are hashed between
        /// BeginSweep calls.
        /// </summary>
        const int MaxObservationsPerSweep = 2;             // per-tick cap bounds worst-case reading
        const int CacheCapacity = 4096;

        // Observation dedup keyed by (path, size, mtime); cleared when it exceeds capacity.
        static readonly ConcurrentDictionary<string, bool> _observed =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        static long _observedTotal;
        public static long ObservedTotal => System.Threading.Interlocked.Read(ref _observedTotal);

        static long _skippedTotal;   // candidates skipped for size — auditable, never hidden
        public static long SkippedTotal => System.Threading.Interlocked.Read(ref _skippedTotal);

        // Per-sweep cap so one main-loop tick cannot read many multi-MB files. Reset by
        // BeginSweep(); candidates over the budget are retried on a later sweep.
        static int _sweepBudget = MaxObservationsPerSweep;

        /// <summary>Call once per main-loop tick before enumerating processes.</summary>
        public static void BeginSweep()
        {
            System.Threading.Interlocked.Exchange(ref _sweepBudget, MaxObservationsPerSweep);
        }

        /// <summary>
        /// Hash an executable that just started and run it through
        /// <see cref="ZeroTrustExecution.CheckBinary"/>. Never throws; returns true when the
        /// executable was evaluated.
        /// </summary>
        public static bool OnNewProcess(string exePath, int pid)
        {
            try
            {
                if (!ZeroTrustExecution.IsEnabled) return false;
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;
                if (SelfTrust.IsSelfPath(exePath)) return false;

                var fi = new FileInfo(exePath);
                if (fi.Length > MaxFileSizeBytes)
                {
                    System.Threading.Interlocked.Increment(ref _skippedTotal);
                    return false;
                }

                // Dedup key includes (size, mtime) so a replaced binary at an unchanged path
                // is evaluated again.
                string key = exePath + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                if (!_observed.TryAdd(key, true)) return false;          // already evaluated
                // Clearing everything at capacity means earlier paths may be evaluated again.
                if (_observed.Count > CacheCapacity) _observed.Clear();

                if (System.Threading.Interlocked.Decrement(ref _sweepBudget) < 0)
                {
                    // The key is removed so a launch over budget is not treated as already
                    // evaluated.
                    _observed.TryRemove(key, out _);                     // retry on a later sweep
                    return false;
                }

                byte[] first4KB;
                string sha256;
                using (var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Files smaller than 4096 bytes give a shorter buffer; an empty file gives
                    // zero bytes, which scores 0.5.
                    first4KB = new byte[Math.Min(4096L, stream.Length)];
                    int read = 0;
                    while (read < first4KB.Length)
                    {
                        int count = stream.Read(first4KB, read, first4KB.Length - read);
                        if (count <= 0) break;
                        read += count;
                    }
                    // Rewind so the hash covers the whole file, not just the bytes after the first
                    // 4 KB.
                    stream.Position = 0;
                    using (var sha = SHA256.Create())
                        sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }

                // The verdict is not acted on here; only the evaluation is counted.
                ZeroTrustExecution.CheckBinary(exePath, sha256, first4KB, DefaultExecutionSignal.Instance);
                System.Threading.Interlocked.Increment(ref _observedTotal);
                return true;
            }
            catch { /* never let an observation kill the monitor */ return false; }
        }

        /// <summary>Forget dedup and per-sweep state. Test seam.</summary>
        public static void ResetForTests()
        {
            _observed.Clear();
            System.Threading.Interlocked.Exchange(ref _sweepBudget, MaxObservationsPerSweep);
        }
    }
}
