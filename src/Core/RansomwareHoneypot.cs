using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core
{
    /// <summary>
    /// Ransomware-honeypot engine. Plants "bait" files with unique
    /// hidden paths, monitors them for any modification / deletion / file rename,
    /// and flags a likely ransomware event the moment a normally-ignored
    /// canary is touched.
    /// </summary>
    public class RansomwareHoneypot : IDisposable
    {
        /// <summary>
        /// Guarded by _lock together with _watchers; StartAsync sets it before planting, so
        /// StartWatchers can discard watchers created after a concurrent Stop.
        /// </summary>
        private bool _running;
        private bool _disposed;
        private readonly string _honeypotRoot;
        private readonly bool _includeUserTargets;
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Keys are lower-cased full paths, so lookups in the watcher handlers must lower-case
        /// e.FullPath the same way or they miss.
        /// </summary>
        private readonly ConcurrentDictionary<string, DecoyMeta> _decoys = new ConcurrentDictionary<string, DecoyMeta>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per tamper event; RecordTamper drops entries older than BurstWindow, so the
        /// queue only grows during a sustained burst.
        /// </summary>
        private readonly ConcurrentQueue<DateTime> _tamperTimestamps = new ConcurrentQueue<DateTime>();
        /// <summary>
        /// Maps a lower-cased decoy path to a UTC time before which Changed events on it are
        /// ignored, so rewriting a restored decoy does not count as a new tamper.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _restoreSuppressUntil = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private long _totalTampered;
        private readonly object _lock = new object();

        /// <summary>Metadata recorded for each planted decoy.</summary>
        private class DecoyMeta
        {
            public string Path { get; set; }
            public string Name { get; set; }
            public string InitialHash { get; set; }
            public long InitialSize { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        public event EventHandler<HoneypotTamperEventArgs> TamperDetected;
        public event EventHandler<HoneypotTamperEventArgs> RansomwareBurstDetected;

        /// <summary>Number of decoy tamper events inside the burst window
        /// that counts as a ransomware burst.</summary>
        public int BurstThreshold { get; set; } = 3;

        /// <summary>The rolling window used for burst detection.</summary>
        public TimeSpan BurstWindow { get; set; } = TimeSpan.FromSeconds(8);

        /// <summary>Controls whether the honeypot automatically restores a
        /// deleted decoy. On by default.</summary>
        public bool AutoRestoreDecoys { get; set; } = true;

        public bool IsRunning { get { lock (_lock) { return _running; } } }
        public int DecoyCount { get { return _decoys.Count; } }
        public int WatcherCount { get { lock (_lock) { return _watchers.Count; } } }
        /// <summary>
        /// Ready only when running with at least one decoy and one watcher; StartAsync throws and
        /// stops if either count is zero.
        /// </summary>
        public bool RuntimeReady { get { return IsRunning && DecoyCount > 0 && WatcherCount > 0; } }
        public string LastRuntimeError { get; private set; }
        public long TotalTampered { get { return Interlocked.Read(ref _totalTampered); } }

        /// <summary>
        /// Each name is both the file name planted in every target folder and the lookup key
        /// RestoreDecoy uses to find the body to write back.
        /// </summary>
        private static readonly (string Name, string Body)[] DecoySpecs = new[]
        {
            ("Financial_Records_Q4.xlsx", "PK\x03\u0004DECOY:Financial\nConfidential accounting data.\nRowA=12450.50\nRowB=8821.00"),
            ("Tax_Returns_2024.pdf", "%PDF-1.5\nDECOY:TaxReturn\n/Title(2024 Tax Records)\n%%EOF"),
            ("Passwords_Master.txt", "DECOY:Credentials\nbanking: placeholder\nemail: placeholder\nvpn: placeholder"),
            ("Backup_Keys.txt", "DECOY:BackupKeys\nRecoveryCode1=AAAA-BBBB-CCCC-DDDD\nRecoveryCode2=EEEE-FFFF-GGGG-HHHH"),
            ("Business_Plan_2025.docx", "PK\x03\u0004DECOY:BusinessPlan\nConfidential strategy document."),
            ("Customer_Database.csv", "id,name,email,phone\n1,DecoyUser,decoy@example.com,555-0000"),
            ("Contracts_Signed.pdf", "%PDF-1.5\nDECOY:Contracts\n/Title(Signed Contracts 2024)\n%%EOF"),
            ("Medical_Records.docx", "PK\x03\u0004DECOY:Medical\nConfidential patient records."),
            ("Source_Code_Private.zip", "PK\x03\u0004DECOY:SourceCode\nProprietary source archive."),
            ("Wallet_Seed_Phrase.txt", "DECOY:WalletSeed\nseed: word1 word2 word3 word4 word5 word6 word7 word8 word9 word10 word11 word12"),
        };

        public RansomwareHoneypot()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "." + StableSeed("hp-root").Substring(0, 8)), true)
        {
        }

        internal RansomwareHoneypot(string honeypotRoot, bool includeUserTargets)
        {
            if (string.IsNullOrWhiteSpace(honeypotRoot))
                throw new ArgumentException("A honeypot root is required.", nameof(honeypotRoot));

            _honeypotRoot = honeypotRoot;
            _includeUserTargets = includeUserTargets;
        }

        /// <summary>
        /// Returns the first 8 bytes of SHA-256 over "machine|user|context" as 16 lowercase hex
        /// chars; callers take a prefix of that.
        /// </summary>
        private static string StableSeed(string context)
        {
            using (var sha = SHA256.Create())
            {
                var machine = Environment.MachineName + "|" + Environment.UserName + "|" + context;
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machine));
                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Starts plants + watchers. Cheap enough to call on every
        /// protection-start; idempotent if already running.</summary>
        public async Task StartAsync()
        {
            lock (_lock)
            {
                // A second call while running returns at once without re-planting.
                if (_running) return;
                _running = true;
                LastRuntimeError = null;
                // Cleared on each start so a restart rebuilds the decoy set from what can actually
                // be planted now.
                _decoys.Clear();
            }

            try
            {
                // Plant every decoy on a background thread. We do not fail the
                // whole engine on a single decoy IO error (CFA, read-only drive,
                // etc.) as long as at least one decoy and one monitored folder
                // are ready.
                await Task.Run(() => DeployDecoys()).ConfigureAwait(false);

                // Single decoy failures are swallowed in DeployDecoys; only a total failure aborts
                // the start.
                if (_decoys.IsEmpty)
                    throw new InvalidOperationException("No ransomware decoy file could be deployed.");

                StartWatchers();

                if (WatcherCount <= 0)
                    throw new InvalidOperationException("No ransomware decoy directory could be monitored.");

                try
                {
                    Quarivio.Core.Logging.EventLogger.Instance
                        .Info("Honeypot", $"Deployed {_decoys.Count} decoy files across user directories");
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any failure leaves the engine stopped, with the innermost exception message kept
                // for status display.
                LastRuntimeError = ex.GetBaseException().Message;
                try
                {
                    Quarivio.Core.Logging.EventLogger.Instance
                        .Warning("Honeypot", "Start failed: " + ex.Message);
                }
                catch { }
                Stop();
            }
        }

        public void Stop()
        {
            List<FileSystemWatcher> watchersToDispose;
            lock (_lock)
            {
                // Also runs when not running but watchers remain, so a partially started engine
                // still releases its watchers.
                if (!_running && _watchers.Count == 0)
                    return;

                _running = false;
                watchersToDispose = _watchers.ToList();
                _watchers.Clear();
            }

            // Tear down outside the lock -- FileSystemWatcher.Dispose can block
            // waiting for a worker thread call-back, which would re-enter lock
            // and deadlock.
            foreach (var w in watchersToDispose)
            {
                try { w.EnableRaisingEvents = false; } catch { }
                try { w.Dispose(); } catch { }
            }
        }

        // ---- Deployment -----------------------------------------------------

        private void DeployDecoys()
        {
            try
            {
                if (!Directory.Exists(_honeypotRoot))
                    Directory.CreateDirectory(_honeypotRoot);
            }
            catch { }

            var dirs = new List<string> { _honeypotRoot };
            if (_includeUserTargets)
            {
                // Plant inside the user's real Documents/Desktop/Pictures in a
                // nested, per-machine sub-dir name so the folder itself blends
                // with a normal user (avoids "Quarivio Honeypot" Explorer names
                // that a targeted attacker might skip).
                var sub = "." + StableSeed("hp-subdir").Substring(0, 6);
                // A folder that cannot be resolved is skipped, so only the root is guaranteed to
                // be in the list.
                TryAdd(dirs, Environment.SpecialFolder.Personal, sub);
                TryAdd(dirs, Environment.SpecialFolder.Desktop, sub);
                TryAdd(dirs, Environment.SpecialFolder.MyPictures, sub);
            }

            foreach (var dir in dirs)
            {
                try
                {
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    foreach (var (name, body) in DecoySpecs)
                    {
                        var path = Path.Combine(dir, name);
                        try
                        {
                            // An existing file is kept as is and its current hash and size become
                            // the baseline.
                            if (!File.Exists(path))
                                File.WriteAllBytes(path, Encoding.UTF8.GetBytes(body));

                            var meta = new DecoyMeta
                            {
                                Path = path,
                                Name = name,
                                InitialHash = ComputeHash(path),
                                InitialSize = new FileInfo(path).Length,
                                CreatedAt = DateTime.UtcNow
                            };
                            // Written only after the file exists and was hashed, so a decoy whose
                            // write failed is never watched.
                            _decoys[path.ToLowerInvariant()] = meta;

                            // Hide so a casual attacker -- or Windows Explorer's
                            // thumbnails/previews -- doesn't immediately touch
                            // the decoy. The extension still reads as the real
                            // lure, which a file-extension-scanning ransomware
                            // must still consider encrypting.
                            try
                            {
                                // Hidden and System are set after hashing; attribute changes raise
                                // Changed events only while watchers are running, which start
                                // later.
                                File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System);
                            }
                            catch { }
                        }
                        catch { /* skip a failing decoy; keep deploying */ }
                    }
                }
                catch { /* this root is inaccessible -- move on */ }
            }
        }

        private static void TryAdd(List<string> list, Environment.SpecialFolder folder, string subdir)
        {
            try
            {
                var p = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(p)) return;
                var parent = Path.Combine(p, subdir);
                list.Add(parent);
            }
            catch { }
        }

        private void StartWatchers()
        {
            // One watcher per distinct folder, not per file; events for other files in the folder
            // are filtered out in the handlers by the decoy lookup.
            var dirs = _decoys.Values.Select(d => Path.GetDirectoryName(d.Path)).Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var dir in dirs)
            {
                try
                {
                    var fsw = new FileSystemWatcher(dir)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes |
                                        NotifyFilters.Size | NotifyFilters.LastWrite,
                        EnableRaisingEvents = true,
                        IncludeSubdirectories = false,
                        InternalBufferSize = 32 * 1024
                    };
                    fsw.Changed += OnChanged;
                    fsw.Renamed += OnRenamed;
                    fsw.Deleted += OnDeleted;

                    lock (_lock)
                    {
                        // Stop may have run while the watcher was being built; disposing here
                        // keeps it from outliving the engine.
                        if (!_running)
                        {
                            try { fsw.Dispose(); } catch { }
                            continue;
                        }
                        _watchers.Add(fsw);
                    }
                }
                catch { }
            }
        }

        // ---- Event handlers -------------------------------------------------

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            var key = e.FullPath.ToLowerInvariant();
            // Suppression only covers Changed events; a delete or rename during the window is
            // still recorded.
            if (_restoreSuppressUntil.TryGetValue(key, out var suppressUntil) && DateTime.UtcNow < suppressUntil)
                return;

            if (_decoys.TryGetValue(key, out var meta))
                RecordTamper(meta, "content-changed");
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            if (_decoys.TryGetValue(e.FullPath.ToLowerInvariant(), out var meta))
            {
                RecordTamper(meta, "deleted");
                // Restore runs off the watcher thread so the handler returns quickly and does not
                // stall further events.
                if (AutoRestoreDecoys)
                    Task.Run(() => RestoreDecoy(meta));
            }
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // A rename IS the telltale ransomware behavior (tamper + move
            // to a different filename) and also what a user doing intentional
            // file renaming inside the honeypot folder would do. We record it
            // either way; false-positive rates are kept low because the decoy
            // files live in a per-machine hidden sub-folder that no real
            // app or user interaction ever lands in.
            if (_decoys.TryGetValue(e.OldFullPath.ToLowerInvariant(), out var meta))
                RecordTamper(meta, $"renamed to {Path.GetFileName(e.FullPath)}");
        }

        // ---- Tamper tracking + burst logic ------------------------------

        private void RecordTamper(DecoyMeta meta, string reason)
        {
            Interlocked.Increment(ref _totalTampered);
            var now = DateTime.UtcNow;
            // Enqueued before counting, so the current event is included in the burst window.
            _tamperTimestamps.Enqueue(now);

            var args = new HoneypotTamperEventArgs
            {
                FilePath = meta.Path,
                DecoyName = meta.Name,
                TamperedCount = (int)Interlocked.Read(ref _totalTampered),
                Timestamp = now,
                Reason = reason
            };

            try { TamperDetected?.Invoke(this, args); } catch { }
            try
            {
                Quarivio.Core.Logging.EventLogger.Instance
                    .Warning("Honeypot", "Decoy tampered: " + meta.Name + " (" + reason + ")");
            }
            catch { }

            // Count the tamper events inside the burst window, then purge
            // the queued timestamps that are older than the window.
            var cut = now - BurstWindow;
            int recent = 0;
            // Counting before purging means entries newer than the cut are counted even if the
            // queue order is briefly inconsistent under concurrent enqueues.
            foreach (var t in _tamperTimestamps)
                if (t >= cut) recent++;
            while (_tamperTimestamps.TryPeek(out var oldest) && oldest < cut)
                _tamperTimestamps.TryDequeue(out _);

            // Fires on every tamper while the window holds at least BurstThreshold events; with
            // threshold 3, the third, fourth and later hits within 8 seconds each raise it.
            if (recent >= BurstThreshold)
            {
                try { RansomwareBurstDetected?.Invoke(this, args); } catch { }
                try
                {
                    Quarivio.Core.Logging.EventLogger.Instance
                        .Error("Honeypot", $"RANSOMWARE BURST: {recent} decoys tampered within {BurstWindow.TotalSeconds}s");
                }
                catch { }
            }
        }

        /// <summary>Rewrites a tampered decoy with its original content so the
        /// canary remains viable. Only decoys whose name matches a known
        /// decoy spec exactly are restored.</summary>
        private void RestoreDecoy(DecoyMeta meta)
        {
            try
            {
                // Find which decoy spec (by name) matches this path; its body
                // is the canonical content written back to disk.
                var canonicalBody = DecoySpecs.FirstOrDefault(d => d.Name == meta.Name).Body;
                if (canonicalBody != null)
                {
                    // Set before the write so the Changed events the write itself causes fall in a
                    // 3-second ignore window.
                    _restoreSuppressUntil[meta.Path.ToLowerInvariant()] = DateTime.UtcNow.AddSeconds(3);
                    File.WriteAllBytes(meta.Path, Encoding.UTF8.GetBytes(canonicalBody));
                    try
                    {
                        File.SetAttributes(meta.Path, FileAttributes.Hidden | FileAttributes.System);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string rather than throwing when the file cannot be read;
        /// FileShare.ReadWrite lets it read a file another process holds open for writing.
        /// </summary>
        private static string ComputeHash(string path)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var hash = sha.ComputeHash(stream);
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (var b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>Lets the dashboard / UI show where decoys actually sit
        /// (important for trust: the user needs to be able to verify them).</summary>
        public List<string> GetDecoyPaths()
        {
            // A snapshot copy; later changes to the decoy set do not affect the returned list.
            return _decoys.Values.Select(d => d.Path).ToList();
        }

        public void Dispose()
        {
            // Only the first call stops the engine; later calls do nothing.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
