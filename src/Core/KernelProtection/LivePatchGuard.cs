/*
 * Start hashes each listed System32 binary into a path-to-digest map, and a thread-pool timer then
 * calls VerifyNow after 30 seconds and every 15 minutes to rehash that same map and compare. Both
 * passes go through TryHashComplete, which enforces the per-file and per-pass byte budgets and
 * requires the bytes read to equal the file length. Start, Stop and the end of each pass
 * coordinate through _lock and _running, while _verifying lets only one pass run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Quarivio.Core.Logging;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// System binary integrity: streams a fixed set of on-disk Windows system binaries through
    /// SHA-256, keeps the digests as a baseline when started, and re-verifies the complete files on
    /// a timer. Unreadable, oversized and changed files are reported through LastError and the
    /// event log. Stopping and starting again takes a new baseline.
    /// </summary>
    public sealed class LivePatchGuard : IDisposable
    {
        /// <summary>
        /// 128 MiB; a longer file fails with an oversized message before any byte is read.
        /// </summary>
        private const long FileByteCeiling = 128L * 1024 * 1024;
        /// <summary>
        /// 512 MiB per pass; only files hashed successfully add to the running total, so a failed
        /// file uses none of the budget.
        /// </summary>
        private const long AggregateByteCeiling = 512L * 1024 * 1024;

        private static readonly TimeSpan FirstVerificationDelay = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Period of the timer; if a pass runs longer than this, the next callback returns at once
        /// through _verifying.
        /// </summary>
        private static readonly TimeSpan VerificationInterval = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Relative to the System32 folder.
        /// </summary>
        private static readonly string[] SelectedBinaries =
        {
            "ntoskrnl.exe", "hal.dll", "ci.dll", "ntdll.dll", "kernel32.dll", "kernelbase.dll",
            "user32.dll", "advapi32.dll", "sechost.dll", "bcrypt.dll", "crypt32.dll", "wintrust.dll",
            "amsi.dll", "ws2_32.dll", "lsass.exe", "winlogon.exe", "services.exe", "smss.exe",
            "csrss.exe", "wininit.exe", "svchost.exe", "cmd.exe",
            @"drivers\ntfs.sys", @"drivers\tcpip.sys", @"drivers\afd.sys", @"drivers\ksecdd.sys"
        };

        private readonly object _lock = new object();
        private readonly string _systemDirectory;
        /// <summary>
        /// Replaced as a whole by each Start and never changed in place, so VerifyNow can take the
        /// reference under the lock and enumerate it outside.
        /// </summary>
        private Dictionary<string, string> _baseline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Timer _timer;
        /// <summary>
        /// 1 while a pass is running and 0 otherwise; set and cleared with Interlocked so two timer
        /// callbacks cannot overlap.
        /// </summary>
        private int _verifying;
        private volatile bool _running;
        private bool _disposed;

        public LivePatchGuard()
        {
            // GetFolderPath gives an empty string when the folder is unavailable;
            // ResolveSelectedPaths turns that into a problem, and Start ends with no baseline.
            _systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System) ?? string.Empty;
        }

        /// <summary>
        /// Per-file ceiling; a larger file is reported as oversized and not watched.
        /// </summary>
        public long MaxFileBytes => FileByteCeiling;

        /// <summary>
        /// Ceiling on the bytes hashed in one baseline or verification pass.
        /// </summary>
        public long MaxAggregateBytes => AggregateByteCeiling;

        public bool IsRunning => _running;
        /// <summary>
        /// True only when at least one file was hashed and nothing failed; a partial baseline still
        /// runs but leaves this false.
        /// </summary>
        public bool BaselineReady { get; private set; }
        public int ModulesWatched { get; private set; }
        public string LastError { get; private set; }
        public DateTime LastSuccessfulVerificationUtc { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Takes the baseline synchronously, then arms the verification timer. A start that finds
        /// no readable binary stays stopped with the reason in LastError.
        /// </summary>
        public void Start()
        {
            // The whole baseline is hashed inside the lock, so a concurrent Stop or Dispose waits
            // until it is done.
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(LivePatchGuard));
                if (_running) return;

                var problems = new List<string>();
                var baseline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                long aggregate = 0;
                foreach (string path in ResolveSelectedPaths(problems))
                {
                    string hash;
                    string failure;
                    // aggregate is passed by reference so the 512 MiB budget spans all files of
                    // this pass, not each file.
                    if (TryHashComplete(path, ref aggregate, out hash, out failure))
                        baseline[path] = hash;
                    else
                        problems.Add(failure);
                }

                _baseline = baseline;
                ModulesWatched = baseline.Count;
                // Example: 25 files hashed and one oversized gives ModulesWatched 25,
                // BaselineReady false and LastError naming the oversized file, and the guard still
                // starts.
                BaselineReady = baseline.Count > 0 && problems.Count == 0;
                LastSuccessfulVerificationUtc = DateTime.MinValue;
                LastError = problems.Count == 0 ? null : Summarize(problems);
                // With no digest there is nothing to verify, so no timer is created and _running
                // stays false.
                if (baseline.Count == 0)
                {
                    LastError = LastError ?? "No system binary could be baselined";
                    try { EventLogger.Instance.Warning("PatchGuard", "Start failed: " + LastError); } catch { }
                    return;
                }

                // The timer is created and _running is set in the same lock hold; the 30-second
                // due time means the first VerifyNow sees _running true.
                _timer = new Timer(_ => VerifyNow(), null, FirstVerificationDelay, VerificationInterval);
                _running = true;
                try
                {
                    EventLogger.Instance.Info("PatchGuard", ModulesWatched + " system binary baseline(s) taken" +
                        (LastError == null ? string.Empty : "; " + LastError));
                }
                catch { }
            }
        }

        public void Stop()
        {
            Timer timer;
            lock (_lock)
            {
                if (!_running) return;
                _running = false;
                timer = _timer;
                _timer = null;
            }
            // Disposing the timer does not wait for a callback already in progress; that pass sees
            // _running false at its final check and drops its result.
            try { timer?.Dispose(); } catch { }
            try { EventLogger.Instance.Info("PatchGuard", "Stopped"); } catch { }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            Stop();
        }

        /// <summary>
        /// Re-hashes every baselined file in full. A pass with no unreadable, oversized or changed
        /// file clears LastError and stamps LastSuccessfulVerificationUtc. Overlapping passes are
        /// skipped.
        /// </summary>
        private void VerifyNow()
        {
            if (!_running) return;
            // Exchange returns the previous value, so a 1 means another pass still holds the flag.
            if (Interlocked.Exchange(ref _verifying, 1) == 1) return;
            try
            {
                Dictionary<string, string> baseline;
                // Only the reference is read under the lock; hashing happens outside it, so Stop
                // is not blocked.
                lock (_lock) baseline = _baseline;

                var problems = new List<string>();
                long aggregate = 0;
                foreach (var entry in baseline)
                {
                    string hash;
                    string failure;
                    if (!TryHashComplete(entry.Key, ref aggregate, out hash, out failure))
                    {
                        problems.Add(failure);
                        continue;
                    }
                    if (!string.Equals(hash, entry.Value, StringComparison.OrdinalIgnoreCase))
                        problems.Add("changed on disk: " + entry.Key);
                }

                lock (_lock)
                {
                    if (!_running) return;
                    if (problems.Count == 0)
                    {
                        LastError = null;
                        LastSuccessfulVerificationUtc = DateTime.UtcNow;
                        return;
                    }
                    LastError = Summarize(problems);
                }
                // Logged outside the lock with every problem listed, while LastError keeps only
                // the first and a count.
                try { EventLogger.Instance.Warning("PatchGuard", "System binary verification failed: " + string.Join("; ", problems)); } catch { }
            }
            catch (Exception ex)
            {
                lock (_lock) LastError = "System binary verification failed: " + ex.GetBaseException().Message;
            }
            finally
            {
                // Cleared in finally so a failed pass does not block every later one.
                Interlocked.Exchange(ref _verifying, 0);
            }
        }

        private IEnumerable<string> ResolveSelectedPaths(List<string> problems)
        {
            var paths = new List<string>();
            if (string.IsNullOrEmpty(_systemDirectory))
            {
                problems.Add("the Windows system directory is unavailable");
                return paths;
            }
            foreach (string relative in SelectedBinaries)
            {
                string path = Path.Combine(_systemDirectory, relative);
                // A listed file that does not exist is skipped without a problem entry.
                if (File.Exists(path)) paths.Add(path);
            }
            return paths;
        }

        /// <summary>
        /// Streams the whole file through SHA-256. The length is checked against the per-file and
        /// the remaining aggregate budget before reading, and the bytes read must equal it.
        /// </summary>
        private static bool TryHashComplete(string path, ref long aggregate, out string hash, out string failure)
        {
            hash = null;
            failure = null;
            try
            {
                // Sharing omits Write, so the open fails as unreadable while another handle has
                // write access, and no writer can open the file during the hash.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete, 81920, FileOptions.SequentialScan))
                {
                    long length = stream.Length;
                    // Both limits are checked from Length before reading, so an over-budget file
                    // costs no reading.
                    if (length > FileByteCeiling)
                    {
                        failure = "oversized (" + length + " bytes): " + path;
                        return false;
                    }
                    // Example: with 500 MiB already hashed, a 20 MiB file fails here even though
                    // it is under the per-file limit.
                    if (aggregate + length > AggregateByteCeiling)
                    {
                        failure = "aggregate byte ceiling reached before: " + path;
                        return false;
                    }

                    using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += read;
                            // Checked on every chunk so a growing file stops the read as soon as
                            // it passes its starting length.
                            if (total > length)
                            {
                                failure = "grew while being read: " + path;
                                return false;
                            }
                            sha.AppendData(buffer, 0, read);
                        }
                        if (total != length)
                        {
                            failure = "shorter than its length while being read: " + path;
                            return false;
                        }
                        aggregate += total;
                        hash = Convert.ToHexString(sha.GetHashAndReset());
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Access denial, sharing violations and a path removed after the existence check
                // all end here.
                failure = "unreadable (" + ex.GetBaseException().Message + "): " + path;
                return false;
            }
        }

        private static string Summarize(List<string> problems)
        {
            // Callers pass at least one problem; example: three problems give the first followed
            // by " (and 2 more)".
            string first = problems[0];
            return problems.Count == 1 ? first : first + " (and " + (problems.Count - 1) + " more)";
        }
    }
}
