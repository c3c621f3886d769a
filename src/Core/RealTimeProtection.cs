/*
 * By default, watches every ready fixed drive and a set of per-user download, desktop,
 * mail-staging, browser-cache and temp folders with FileSystemWatcher. Each reported path passes
 * self-exclusion and admission checks and then goes onto one of two bounded queues. One background
 * task drains both queues, favouring the priority queue, and hands each path to the injected scan
 * delegate; priority scripts and .eml files also get AMSI and email analysis before that scan.
 * Detections go out through ThreatDetected with each subscriber isolated, and clean verdicts feed
 * provenance and local-trust records. Start and Stop serialize on a lifecycle lock, and a run
 * generation counter stops callbacks from an earlier run from failing a later one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Quarivio.Models;
using Quarivio.Core.Behavioral;
using Quarivio.Core.Privacy;
using Quarivio.Core.Protection;

namespace Quarivio.Core
{
    /// <summary>
    /// Monitors critical directories for new or modified files and scans them using the engine.
    /// </summary>
    public partial class RealTimeProtection
    {
        /// <summary>
        /// Upper bounds on the number of paths waiting in the normal and priority queues.
        /// TryReserveQueueSlot refuses a slot once the matching depth counter reaches the bound,
        /// and the path is counted as dropped instead of queued.
        /// </summary>
        private const int ScanQueueCapacity = 4096;
        private const int PriorityQueueCapacity = 1024;
        /// <summary>
        /// ReadMotwZone returns 4 for any Zone.Identifier stream longer than this without reading
        /// it.
        /// </summary>
        internal const int MaximumMotwBytes = 4096; // Zone.Identifier data is tiny; larger murky metadata is suspicious.

        /// <summary>
        /// Both watcher lists are only read or changed under _lock, because watcher-error recovery
        /// rebuilds them from a thread-pool thread.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private readonly List<FileSystemWatcher> _priorityWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Queue sizes are tracked in the separate depth counters below. A slot is reserved in the
        /// counter before the path is enqueued, so the capacity holds even when many watcher
        /// callbacks enqueue at once.
        /// </summary>
        private readonly ConcurrentQueue<string> _scanQueue = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> _priorityQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Guards the watcher lists and the two last-error strings.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Serializes Start and Stop so two lifecycle transitions never interleave; _lock alone
        /// cannot do this, because recovery also takes it.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        /// <summary>
        /// Injected sources of root and priority folders and the per-file scan; the public
        /// constructor supplies the real ones.
        /// </summary>
        private readonly Func<IEnumerable<string>> _watcherRoots;
        private readonly Func<IEnumerable<string>> _priorityPaths;
        private readonly Func<string, CancellationToken, Task<ScanResult>> _scanFileAsync;
        /// <summary>
        /// A new token source is created per run. CleanupStoppedRuntime cancels it, disposes it and
        /// sets it back to null.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _processingTask;
        /// <summary>
        /// Bumped at each processor start and at every Stop. A failure callback carrying an older
        /// value is ignored by MarkRuntimeFailed.
        /// </summary>
        private long _runtimeGeneration = 0;
        /// <summary>
        /// Volatile because watcher callbacks, the processor task and recovery tasks all read it
        /// from other threads.
        /// </summary>
        private volatile bool _isRunning = false;
        private AmsiClient _amsi = null;
        private Quarivio.Core.Privacy.EmailAnalyzer _email = null;
        /// <summary>
        /// Reserved-slot counts for the two queues, kept by TryReserveQueueSlot and
        /// DecrementNonNegative and reset to zero by cleanup.
        /// </summary>
        private int _scanQueueDepth = 0;
        private int _priorityQueueDepth = 0;
        /// <summary>
        /// Grows by one for each path refused because its queue was full; Stop and cleanup leave it
        /// as it is.
        /// </summary>
        private long _droppedScanEvents = 0;
        private long _lastQueueOverflowUtcTicks = 0;
        /// <summary>
        /// Intercept counters, incremented with Interlocked by RecordIntercept and the email path.
        /// </summary>
        private int _downloadsBlocked = 0;
        private int _emailAttachmentsBlocked = 0;
        private int _watcherCreationFailures = 0;
        private int _watcherRecoveryFailures = 0;
        private int _totalScanFailures = 0;
        /// <summary>
        /// Reset to zero by each clean scan and by StartCore; HasRepeatedScanFailures looks at it.
        /// </summary>
        private int _consecutiveScanFailures = 0;
        private long _lastSuccessfulScanUtcTicks = 0;
        private long _lastScanFailureUtcTicks = 0;
        private string _lastRuntimeError = null;
        private string _lastScanError = null;
        /// <summary>
        /// Throttle state for subscriber-failure logging, guarded by _notificationFailureLogLock.
        /// </summary>
        private long _lastNotificationFailureLogUtcTicks = 0;
        private int _suppressedNotificationFailureLogs = 0;
        private long _threatNotificationFailures = 0;
        private readonly object _notificationFailureLogLock = new object();

        // Extensions we care about for real-time protection
        private static readonly string[] MonitoredExtensions =
        {
            ".exe", ".dll", ".scr", ".bat", ".cmd", ".ps1", ".vbs", ".js",
            ".msi", ".com"
        };

        // Scripts that the AMSI client API can scan directly.
        private static readonly HashSet<string> ScriptExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".ps1", ".vbs", ".js", ".bat", ".cmd", ".wsf", ".jse", ".vbe", ".hta"
        };

        // Extensions typical of downloaded payloads and email attachments.
        private static readonly HashSet<string> PriorityExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".scr", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".com",
            ".lnk", ".iso", ".img", ".vhd", ".vhdx", ".wsf", ".jse", ".vbe", ".hta", ".jar", ".jnlp",
            ".docm", ".xlsm", ".pptm", ".dotm", ".xlsb",
            ".zip", ".rar", ".7z", ".cab",
            ".eml", ".msg", ".one"
        };

        // Events raised when a threat is detected
        public event EventHandler<ThreatInfo> ThreatDetected;

        /// <summary>
        /// The private setter writes the volatile field, so readers on other threads see the
        /// change.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            private set => _isRunning = value;
        }

        public int DownloadsBlocked => _downloadsBlocked;
        public int EmailAttachmentsBlocked => _emailAttachmentsBlocked;
        /// <summary>
        /// The counts are read under _lock because recovery may be clearing and refilling the lists
        /// at the same moment.
        /// </summary>
        public int ActiveWatcherCount { get { lock (_lock) { return _watchers.Count + _priorityWatchers.Count; } } }
        public int RootWatcherCount { get { lock (_lock) { return _watchers.Count; } } }
        public int PriorityWatcherCount { get { lock (_lock) { return _priorityWatchers.Count; } } }
        public bool EmailAnalyzerReady => _email != null;
        /// <summary>
        /// A failure to read settings counts as AMSI disabled. The client must also exist and
        /// report itself available.
        /// </summary>
        public bool PriorityAmsiReady { get { bool e; try { e = QuarivioSettings.Current.AmsiClientEnabled; } catch { e = false; } return e && _amsi != null && _amsi.IsAvailable; } }
        public int WatcherCreationFailures => Volatile.Read(ref _watcherCreationFailures);
        public int WatcherRecoveryFailures => Volatile.Read(ref _watcherRecoveryFailures);
        public int TotalScanFailures => Volatile.Read(ref _totalScanFailures);
        public int ConsecutiveScanFailures => Volatile.Read(ref _consecutiveScanFailures);
        /// <summary>
        /// True after three or more failed scans in a row with no clean scan between them.
        /// </summary>
        public bool HasRepeatedScanFailures => ConsecutiveScanFailures >= 3;
        /// <summary>
        /// Each depth is floored at zero before the two are added.
        /// </summary>
        public int PendingScanCount => Math.Max(0, Volatile.Read(ref _scanQueueDepth)) + Math.Max(0, Volatile.Read(ref _priorityQueueDepth));
        public long DroppedScanEventCount => Interlocked.Read(ref _droppedScanEvents);
        /// <summary>
        /// Once any path has been dropped, this stays true for the life of the instance, because
        /// the drop counter is never reset.
        /// </summary>
        public bool HasQueueCoverageGap => DroppedScanEventCount > 0;
        public DateTime LastQueueOverflowUtc => ReadUtcTicks(ref _lastQueueOverflowUtcTicks);
        /// <summary>
        /// The task field is copied to a local, since cleanup can set it to null while this getter
        /// runs.
        /// </summary>
        public bool ProcessorHealthy
        {
            get
            {
                var task = _processingTask;
                return IsRunning && task != null && !task.IsCompleted && !task.IsCanceled && !task.IsFaulted;
            }
        }
        /// <summary>
        /// Running alone is not enough. At least one root watcher must exist and the processor task
        /// must still be live.
        /// </summary>
        public bool RuntimeReady => IsRunning && RootWatcherCount > 0 && ProcessorHealthy;
        public string LastRuntimeError { get { lock (_lock) { return _lastRuntimeError; } } }
        public string LastScanError { get { lock (_lock) { return _lastScanError; } } }
        public DateTime LastSuccessfulScanUtc => ReadUtcTicks(ref _lastSuccessfulScanUtcTicks);
        public DateTime LastScanFailureUtc => ReadUtcTicks(ref _lastScanFailureUtcTicks);
        public long ThreatNotificationFailureCount => Interlocked.Read(ref _threatNotificationFailures);
        public int SuppressedThreatNotificationFailureLogCount => Volatile.Read(ref _suppressedNotificationFailureLogs);

        /// <summary>
        /// Production wiring: fixed-drive roots, the built-in priority folders, and the engine's
        /// file scanner.
        /// </summary>
        public RealTimeProtection()
            : this(CollectFixedDriveRoots, CollectPriorityPaths, ScanWithEngineAsync)
        {
        }

        /// <summary>
        /// Lets tests supply their own folder sources and scan function. Any null delegate throws
        /// ArgumentNullException at construction.
        /// </summary>
        internal RealTimeProtection(
            Func<IEnumerable<string>> watcherRoots,
            Func<IEnumerable<string>> priorityPaths,
            Func<string, CancellationToken, Task<ScanResult>> scanFileAsync)
        {
            _watcherRoots = watcherRoots ?? throw new ArgumentNullException(nameof(watcherRoots));
            _priorityPaths = priorityPaths ?? throw new ArgumentNullException(nameof(priorityPaths));
            _scanFileAsync = scanFileAsync ?? throw new ArgumentNullException(nameof(scanFileAsync));
        }

        /// <summary>
        /// Start real-time monitoring
        /// </summary>
        public void Start()
        {
            // All lifecycle work runs under this lock, so Start racing Stop sees either a fully
            // started or a fully stopped instance.
            lock (_lifecycleLock)
            {
                StartCore();
            }
        }

        /// <summary>
        /// Clears the previous run's errors, makes sure the AMSI and email helpers exist, builds
        /// the watchers, and only then starts the processor task and sets IsRunning.
        /// </summary>
        private void StartCore()
        {
            // A second Start while running does nothing.
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            lock (_lock)
            {
                _lastRuntimeError = null;
                _lastScanError = null;
            }
            // A new run starts with no streak of failures, but total failure counts carry over.
            Interlocked.Exchange(ref _consecutiveScanFailures, 0);

            // The AMSI client is created once and kept across restarts until StopCore disposes it.
            // An initialization exception is swallowed, and TryScanScriptWithAmsi checks
            // IsAvailable before each use.
            if (_amsi == null)
            {
                _amsi = new AmsiClient();
                try { _amsi.Initialize("Quarivio.RealTime"); } catch { }
            }
            // If construction fails, _email stays null. EmailAnalyzerReady then reports false and
            // TryAnalyzeEml skips analysis.
            if (_email == null)
            {
                try { _email = new Quarivio.Core.Privacy.EmailAnalyzer(); } catch { }
            }

            // Only the root watcher count decides whether the run can start. Priority watchers are
            // optional extras whose failures are recorded but never block startup.
            int watcherCount = CreateWatchers();
            CreatePriorityWatchers();
            // With no root watcher the run is abandoned. Cleanup disposes any priority watchers
            // that were created and leaves IsRunning false with the error set.
            if (watcherCount <= 0)
            {
                SetRuntimeError("No fixed-drive filesystem watcher could be started.");
                CleanupStoppedRuntime();
                return;
            }

            try
            {
                var cancellationToken = _cts.Token;
                // The generation is captured before the task starts, so the fault continuation
                // below can only fail this run.
                long generation = Interlocked.Increment(ref _runtimeGeneration);
                // The same token is passed to Task.Run and to the loop. Cancelling it both stops
                // the loop and marks a not-yet-started task as cancelled.
                _processingTask = Task.Run(() => ProcessQueueAsync(cancellationToken), cancellationToken);
                IsRunning = true;
                // The continuation runs only when the processor faults. A normal stop ends the
                // loop by breaking out on cancellation, so the task completes and does not trigger
                // it. If Stop has already bumped the generation, MarkRuntimeFailed ignores the
                // late fault.
                _processingTask.ContinueWith(
                    task => MarkRuntimeFailed(generation, "The real-time scan processor stopped unexpectedly: " + (task.Exception?.GetBaseException().Message ?? "unknown processor failure")),
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                // If the task cannot even be scheduled, the run is torn down as if no watcher had
                // started.
                SetRuntimeError("The real-time scan processor could not start: " + ex.GetBaseException().Message);
                CleanupStoppedRuntime();
            }
        }

        /// <summary>
        /// Stop real-time monitoring
        /// </summary>
        public void Stop()
        {
            // Same lifecycle lock as Start, so teardown never overlaps a start.
            lock (_lifecycleLock)
            {
                StopCore();
            }
        }

        private void StopCore()
        {
            // Returns early only when there is nothing left to tear down: not running, no token
            // source, no watchers and nothing queued.
            if (!IsRunning && _cts == null && ActiveWatcherCount == 0 && PendingScanCount == 0) return;
            // Bumping the generation first turns any pending fault continuation or recovery
            // failure from this run into a no-op.
            Interlocked.Increment(ref _runtimeGeneration);
            IsRunning = false;
            // Cancelling before the watchers are disposed lets the processor loop begin winding
            // down while the watchers are released.
            _cts?.Cancel();

            lock (_lock)
            {
                foreach (var w in _watchers)
                {
                    try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                }
                _watchers.Clear();
                foreach (var w in _priorityWatchers)
                {
                    try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                }
                _priorityWatchers.Clear();
            }
            // Waits at most five seconds for the processor. A timeout or a fault is ignored and
            // teardown continues regardless.
            try { _processingTask?.Wait(TimeSpan.FromSeconds(5)); } catch { }
            // The watcher lists are already empty at this point. Cleanup still drains both queues,
            // zeroes their depths, and releases the token source and task reference.
            CleanupStoppedRuntime();
            // Only Stop disposes the AMSI client; a failed start keeps it for the next attempt.
            try { _amsi?.Dispose(); } catch { }
            _amsi = null;
        }

        /// <summary>
        /// Rebuilds the root watchers from scratch and returns how many are active. StartCore calls
        /// it, and so does the watcher-error recovery task.
        /// </summary>
        private int CreateWatchers()
        {
            int createdWatchers = 0;
            lock (_lock)
            {
                foreach (var oldWatcher in _watchers)
                {
                    try { oldWatcher.Dispose(); } catch { }
                }
                _watchers.Clear();

                IEnumerable<string> roots;
                // A null result from the roots delegate is treated as no roots, which returns 0
                // and fails the start.
                try { roots = _watcherRoots() ?? Enumerable.Empty<string>(); }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _watcherCreationFailures);
                    // Written directly rather than through SetRuntimeError because _lock is
                    // already held here.
                    _lastRuntimeError = "Filesystem watcher discovery failed: " + ex.GetBaseException().Message;
                    return 0;
                }

                // Blank entries are skipped and case-only duplicates are merged, so "C:\" and
                // "c:\" produce one watcher.
                foreach (var root in roots.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        // A failure to set Path or enable the watcher is caught per root. That
                        // root is counted as a creation failure and the remaining roots are still
                        // tried.
                        var watcher = new FileSystemWatcher
                        {
                            Path = root,
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                            InternalBufferSize = 65536
                        };

                        watcher.Created += OnFileEvent;
                        watcher.Changed += OnFileEvent;
                        watcher.Renamed += OnRenamedEvent;
                        watcher.Error += OnWatcherError;
                        // Raising is enabled only after all handlers are attached, so the first
                        // events already reach them.
                        watcher.EnableRaisingEvents = true;
                        _watchers.Add(watcher);
                        createdWatchers++;
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref _watcherCreationFailures);
                        _lastRuntimeError = "Filesystem watcher failed for " + SafePath(root) + ": " + ex.GetBaseException().Message;
                    }
                }
            }

            return createdWatchers;
        }

        /// <summary>
        /// Rebuilds the priority watchers. Failures are counted and recorded but never returned, so
        /// they cannot stop a start or a recovery.
        /// </summary>
        private void CreatePriorityWatchers()
        {
            lock (_lock)
            {
                foreach (var oldWatcher in _priorityWatchers)
                {
                    try { oldWatcher.Dispose(); } catch { }
                }
                _priorityWatchers.Clear();

                IEnumerable<string> paths;
                try { paths = _priorityPaths() ?? Enumerable.Empty<string>(); }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _watcherCreationFailures);
                    _lastRuntimeError = "Priority watcher discovery failed: " + ex.GetBaseException().Message;
                    return;
                }

                foreach (var path in paths)
                {
                    try
                    {
                        // A folder that does not exist is skipped quietly and is not counted as a
                        // failure.
                        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) continue;
                        // Compared with the root watchers, these have a buffer four times larger
                        // and also watch Size, so a download that keeps growing keeps raising
                        // Changed events.
                        var watcher = new FileSystemWatcher
                        {
                            Path = path,
                            IncludeSubdirectories = true,
                            InternalBufferSize = 262144,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                        };
                        watcher.Created += OnPriorityFileEvent;
                        watcher.Changed += OnPriorityFileEvent;
                        watcher.Renamed += OnPriorityRenamedEvent;
                        watcher.Error += OnWatcherError;
                        watcher.EnableRaisingEvents = true;
                        _priorityWatchers.Add(watcher);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref _watcherCreationFailures);
                        _lastRuntimeError = "Priority watcher failed for " + SafePath(path) + ": " + ex.GetBaseException().Message;
                    }
                }
            }
        }

        /// <summary>
        /// Roots of every ready fixed drive.
        /// </summary>
        private static IEnumerable<string> CollectFixedDriveRoots()
        {
            // ToArray runs the drive query inside the delegate call in CreateWatchers, so a
            // failure there is caught and counted as a discovery failure.
            return DriveInfo.GetDrives()
                .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select(drive => drive.RootDirectory.FullName)
                .ToArray();
        }

        /// <summary>
        /// Collects candidate folders in a case-insensitive set and yields only the ones that
        /// exist. As an iterator, its body runs when CreatePriorityWatchers enumerates it. Each
        /// step that could throw has its own catch, so one missing or unreadable folder does not
        /// hide the others.
        /// </summary>
        private static IEnumerable<string> CollectPriorityPaths()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string home = SafeFolder(Environment.SpecialFolder.UserProfile);
            string local = SafeFolder(Environment.SpecialFolder.LocalApplicationData);
            string roaming = SafeFolder(Environment.SpecialFolder.ApplicationData);

            // Download, desktop, browser cache and mail client staging folders.
            if (!string.IsNullOrEmpty(home)) { Add(Path.Combine(home, "Downloads"), seen); Add(Path.Combine(home, "Desktop"), seen); }
            // Per-user mail attachment staging folders and default-profile browser caches under
            // local application data.
            if (!string.IsNullOrEmpty(local))
            {
                // These candidates need no existence check here; entries that do not exist are
                // filtered out when the set is yielded.
                Add(Path.Combine(local, "Microsoft", "Windows", "INetCache", "Content.Outlook"), seen);
                Add(Path.Combine(local, "Microsoft", "Outlook"), seen);
                Add(Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache"), seen);
                Add(Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"), seen);
            }
            if (!string.IsNullOrEmpty(roaming))
            {
                Add(Path.Combine(roaming, "Microsoft", "Outlook"), seen);
                // Every mail profile folder contributes its Mail and ImapMail subfolders. Any
                // error while listing profiles skips this whole group.
                try
                {
                    var tbRoot = Path.Combine(roaming, "Thunderbird", "Profiles");
                    if (Directory.Exists(tbRoot))
                        foreach (var prof in Directory.GetDirectories(tbRoot))
                        { Add(Path.Combine(prof, "Mail"), seen); Add(Path.Combine(prof, "ImapMail"), seen); }
                }
                catch { }
            }
            // The temp folder is added last; an exception from GetTempPath only leaves it out.
            try { Add(Path.GetTempPath(), seen); } catch { }
            // Existence is checked at enumeration time, so a folder created later is not watched
            // until the watchers are rebuilt.
            foreach (var p in seen) if (SafeExists(p)) yield return p;
        }

        /// <summary>
        /// Null and empty strings never enter the set. Duplicates that differ only in case collapse
        /// into one entry because of the set's comparer.
        /// </summary>
        private static void Add(string p, HashSet<string> seen)
        {
            if (!string.IsNullOrEmpty(p)) seen.Add(p);
        }

        /// <summary>
        /// Both helpers turn exceptions into a neutral value: null for a folder path, false for
        /// existence.
        /// </summary>
        private static string SafeFolder(Environment.SpecialFolder f) { try { return Environment.GetFolderPath(f); } catch { return null; } }
        private static bool SafeExists(string p) { try { return Directory.Exists(p); } catch { return false; } }

        /// <summary>
        /// Root watcher events go to the normal queue.
        /// </summary>
        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            TryAdmitAndEnqueueFile(e.FullPath, false);
        }

        /// <summary>
        /// For a rename, FullPath is the new name, so a file renamed into a scannable form is
        /// judged under that name.
        /// </summary>
        private void OnRenamedEvent(object sender, RenamedEventArgs e)
        {
            TryAdmitAndEnqueueFile(e.FullPath, false);
        }

        /// <summary>
        /// Priority watcher events go to the priority queue.
        /// </summary>
        private void OnPriorityFileEvent(object sender, FileSystemEventArgs e)
        {
            TryAdmitAndEnqueueFile(e.FullPath, true);
        }

        private void OnPriorityRenamedEvent(object sender, RenamedEventArgs e)
        {
            TryAdmitAndEnqueueFile(e.FullPath, true);
        }

        /// <summary>
        /// Errors that arrive after shutdown are ignored. While running, each error is counted and
        /// recorded immediately, before any recovery is tried.
        /// </summary>
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            if (!IsRunning) return;

            Interlocked.Increment(ref _watcherRecoveryFailures);
            var errorMessage = e?.GetException()?.GetBaseException().Message ?? "unknown watcher error";
            SetRuntimeError("A filesystem watcher stopped reporting changes: " + errorMessage);

            // Recovery runs on the thread pool after a one-second pause, so the watcher's event
            // thread is not held up. It rebuilds every watcher, not only the one that failed.
            Task.Run(() =>
            {
                try
                {
                    Thread.Sleep(1000);
                    // Stop may have run during the pause; in that case there is nothing to
                    // restore.
                    if (!IsRunning) return;

                    int restoredCount = CreateWatchers();
                    CreatePriorityWatchers();
                    if (restoredCount <= 0)
                    {
                        // No root watcher could be restored, so the current run is marked failed,
                        // which cancels the processor.
                        MarkRuntimeFailed("Filesystem watcher recovery failed; no fixed-drive watcher is active.");
                        return;
                    }

                    // The error is cleared only after a successful rebuild, so a partial priority
                    // failure recorded during the rebuild is also cleared.
                    lock (_lock) { _lastRuntimeError = null; }
                }
                catch (Exception ex)
                {
                    MarkRuntimeFailed("Filesystem watcher recovery failed: " + ex.GetBaseException().Message);
                }
            });
        }

        /// <summary>
        /// Returns false for an empty path, a product path, a file the admission check rejects, or
        /// a full queue. Only the last case counts as a dropped event.
        /// </summary>
        private bool TryAdmitAndEnqueueFile(string filePath, bool priority)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            // Never scan the product's own files.
            if (SelfTrust.IsSelfPath(filePath)) return false;
            // BoundedFileAdmission.Inspect decides whether the file is worth scanning. Its
            // rejections are silent and leave no coverage gap.
            if (!BoundedFileAdmission.Inspect(filePath).ShouldScan) return false;

            return TryEnqueueBounded(filePath, priority);
        }

        // =====================================================================
        // BACKGROUND WORKER
        // =====================================================================
        private async Task ProcessQueueAsync(CancellationToken token)
        {
            // Up to 32 priority items are taken in a row; after that, one normal item goes first
            // if any is waiting. For example, with 40 priority and 5 normal paths queued, items 1
            // to 32 are priority, item 33 is normal and resets the streak to 0, and priority
            // resumes after it.
            int consecutivePriority = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    string filePath = null;
                    bool isPriority = false;
                    if (consecutivePriority < 32 && _priorityQueue.TryDequeue(out filePath))
                    {
                        DecrementNonNegative(ref _priorityQueueDepth);
                        isPriority = true;
                        consecutivePriority++;
                    }
                    else if (_scanQueue.TryDequeue(out filePath))
                    {
                        DecrementNonNegative(ref _scanQueueDepth);
                        consecutivePriority = 0;
                    }
                    else if (_priorityQueue.TryDequeue(out filePath))
                    {
                        DecrementNonNegative(ref _priorityQueueDepth);
                        isPriority = true;
                        consecutivePriority = 1;
                    }

                    // A null path means both queues were empty, and the else branch waits briefly
                    // before polling again.
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        // A file deleted between the event and the dequeue is skipped without
                        // counting as a failure. The self-path check is repeated at dequeue time.
                        if (!File.Exists(filePath)) continue;
                        if (SelfTrust.IsSelfPath(filePath)) continue;

                        try
                        {
                            // Settings are read per file, so toggling download interception takes
                            // effect without a restart.
                            bool dlIntercept = QuarivioSettings.Current.DownloadInterceptEnabled;

                            // Download-interception: path is in priority set. Scripts get AMSI here,
                            // independent of the regular signature pipeline.
                            ThreatInfo amsiThreat = null;
                            // AMSI runs only for priority script files with download interception
                            // on, and ahead of the regular engine scan.
                            if (isPriority && dlIntercept && IsScript(filePath))
                            {
                                amsiThreat = TryScanScriptWithAmsi(filePath);
                            }
                            // An AMSI detection is reported right away, but the file still goes
                            // through the engine scan below and may be reported again from that
                            // result.
                            if (amsiThreat != null)
                            {
                                RecordIntercept(filePath, isPriority);
                                RaiseThreatDetectedSafely(amsiThreat);
                            }

                            // Email content belongs to the same priority admission as the message itself.
                            ThreatInfo emailThreat = null;
                            // Email analysis depends on the email-scanning setting, not on
                            // download interception.
                            if (isPriority && IsEml(filePath) && QuarivioSettings.Current.EmailScanningEnabled)
                            {
                                emailThreat = TryAnalyzeEml(filePath);
                                if (emailThreat != null)
                                {
                                    // Email detections add to the attachment counter directly and
                                    // do not go through RecordIntercept.
                                    Interlocked.Increment(ref _emailAttachmentsBlocked);
                                    RaiseThreatDetectedSafely(emailThreat);
                                }
                            }

                            // The scan is awaited with the run token. A cancellation surfaces as
                            // OperationCanceledException, which is rethrown below and ends the
                            // loop.
                            var result = await _scanFileAsync(filePath, token);
                            // A missing result and a result with coverage gaps both count as
                            // failures; only a complete result resets the failure streak.
                            if (result == null)
                            {
                                RecordScanFailure(new InvalidOperationException("The scanner returned no outcome; no clean verdict was produced."));
                            }
                            else if (result.HasCoverageGaps)
                            {
                                RecordScanFailure(new IOException(BuildCoverageFailure(result)));
                            }
                            else
                            {
                                Interlocked.Exchange(ref _consecutiveScanFailures, 0);
                                Interlocked.Exchange(ref _lastSuccessfulScanUtcTicks, DateTime.UtcNow.Ticks);
                                lock (_lock) { _lastScanError = null; }
                            }

                            // Fail-open SOTA infrastructure must never corrupt the realtime scan loop.
                            Quarivio.Core.Reliability.EngineBreaker.Run("SOTA.Provenance.VerifiedCleanCommit", () => RecordFileProvenanceIfClean(filePath, result));
                            // Both record calls run after every scan, including failed or
                            // threatening ones. Each method rejects anything but a complete clean
                            // verdict on its own.
                            Quarivio.Core.Reliability.EngineBreaker.Run("SOTA.ZeroTrust.LocalTrust", () => RecordZeroTrustLocalTrustIfClean(filePath, result));

                            if (result != null && result.ThreatsFound > 0 && result.Threats != null)
                            {
                                bool motwBoost = false;
                                // The severity boost applies only to priority files inside
                                // Downloads whose zone reads 3 or higher and which are not signed
                                // by a trusted publisher. Unreadable zone data reads as 4, so it
                                // also qualifies. The check is done once per file, not per threat.
                                if (isPriority && dlIntercept && IsInDownloads(filePath) && ReadMotwZone(filePath) >= 3)
                                {
                                    // Signed files from a recognized release identify their publisher.
                                    // Internet flags are provenance context, not proof that they are hostile.
                                    motwBoost = !SystemSafelist.IsSignedByTrustedPublisher(filePath, out _);
                                }

                                foreach (var threat in result.Threats)
                                {
                                    // Threats that point back at the product's own path or hash
                                    // are skipped, even though the scanned file itself passed the
                                    // self-path check.
                                    if (SelfTrust.IsSelfPath(threat.FilePath) || SelfTrust.IsSelfHash(threat.Hash))
                                    {
                                        continue;
                                    }

                                    // For priority files, every reported threat increments an
                                    // intercept counter, so one file carrying three threats counts
                                    // three times.
                                    if (isPriority)
                                    {
                                        RecordIntercept(filePath, isPriority: true);
                                        // An empty description becomes "Intercepted from
                                        // Downloads" or "Intercepted from email attachment cache".
                                        // An existing description without "Intercepted" gets a
                                        // suffix such as " [Intercepted: email cache]". Any
                                        // priority path outside Downloads gets the email wording.
                                        if (string.IsNullOrEmpty(threat.Description))
                                            threat.Description = "Intercepted from " + (IsInDownloads(filePath) ? "Downloads" : "email attachment cache");
                                        else if (!threat.Description.Contains("Intercepted"))
                                            threat.Description += " [Intercepted: " + (IsInDownloads(filePath) ? "Downloads" : "email cache") + "]";
                                    }
                                    // Raises severity by one step; Critical and any other value
                                    // stay the same.
                                    if (motwBoost)
                                    {
                                        threat.Severity = EscalateSeverity(threat.Severity);
                                        threat.Description = (threat.Description ?? string.Empty) + " [MOTW boost]";
                                    }
                                    RaiseThreatDetectedSafely(threat);
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so the outer handler breaks the loop instead of recording a
                            // scan failure.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other per-file error is recorded as a failure and the loop moves
                            // on to the next path.
                            RecordScanFailure(ex);
                        }
                    }
                    else
                    {
                        // Idle.
                        await Task.Delay((_priorityQueue.IsEmpty && _scanQueue.IsEmpty) ? 80 : 0, token);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Keep watching for new files even if a queue operation fails unexpectedly.
                    SetRuntimeError("The real-time scan processor encountered an unhandled queue error: " + ex.GetBaseException().Message);
                }
            }
        }

        // ---- Internal control hooks --------------------------------------------------

        // Entire observation→admission→bounded ingress sequence (tests).
        internal bool EnqueueObservedFileForTesting(string filePath, bool priority = false)
        {
            // Runs the same admission and enqueue path that watcher events use.
            return TryAdmitAndEnqueueFile(filePath, priority);
        }

        // Bounded enqueue without admission checks (tests).
        internal bool EnqueueForTesting(string filePath, bool priority = false)
        {
            // Blank paths are refused here because admission is skipped.
            return !string.IsNullOrWhiteSpace(filePath) && TryEnqueueBounded(filePath, priority);
        }

        /// <summary>
        /// Puts a path on the priority or the normal scan queue when that queue has a free slot.
        /// A full queue drops the path and records the overflow, which the health view reports as
        /// a coverage gap.
        /// </summary>
        private bool TryEnqueueBounded(string filePath, bool priority)
        {
            // The slot is reserved before the enqueue, and the processor decrements only after a
            // dequeue. The counter can therefore briefly run ahead of the real queue length, but
            // never behind it while the run is active.
            bool reserved = priority
                ? TryReserveQueueSlot(ref _priorityQueueDepth, PriorityQueueCapacity)
                : TryReserveQueueSlot(ref _scanQueueDepth, ScanQueueCapacity);
            if (!reserved)
            {
                // A refused path is counted and its time recorded. HasQueueCoverageGap and
                // LastQueueOverflowUtc report both.
                Interlocked.Increment(ref _droppedScanEvents);
                Interlocked.Exchange(ref _lastQueueOverflowUtcTicks, DateTime.UtcNow.Ticks);
                return false;
            }

            if (priority) _priorityQueue.Enqueue(filePath);
            else _scanQueue.Enqueue(filePath);
            return true;
        }

        /// <summary>
        /// A compare-and-swap loop, so concurrent callers never push the depth past capacity. With
        /// depth 4095 and capacity 4096, two racing callers both try to set 4096; one succeeds, and
        /// the other re-reads 4096 and returns false.
        /// </summary>
        private static bool TryReserveQueueSlot(ref int depth, int capacity)
        {
            int current;
            do
            {
                current = Volatile.Read(ref depth);
                if (current >= capacity) return false;
            }
            while (Interlocked.CompareExchange(ref depth, current + 1, current) != current);
            return true;
        }

        /// <summary>
        /// A decrement when the depth is already zero, for example after cleanup reset it, is
        /// skipped, so the counter never goes negative.
        /// </summary>
        private static void DecrementNonNegative(ref int depth)
        {
            int current;
            do
            {
                current = Volatile.Read(ref depth);
                if (current <= 0) return;
            }
            while (Interlocked.CompareExchange(ref depth, current - 1, current) != current);
        }

        /// <summary>
        /// Throws before any scan starts when the engine scanner is missing. In the loop this is
        /// caught and recorded as a scan failure.
        /// </summary>
        private static Task<ScanResult> ScanWithEngineAsync(string filePath, CancellationToken cancellationToken)
        {
            if (QuarivioEngine.Scanner == null)
            {
                throw new InvalidOperationException("The file scanner is unavailable.");
            }

            return QuarivioEngine.Scanner.ScanFileAsync(filePath, cancellationToken);
        }

        /// <summary>
        /// Updates the total, the streak and the timestamp, stores the base exception message, and
        /// logs every failure without throttling. A logging error is swallowed.
        /// </summary>
        private void RecordScanFailure(Exception error)
        {
            Interlocked.Increment(ref _totalScanFailures);
            Interlocked.Increment(ref _consecutiveScanFailures);
            Interlocked.Exchange(ref _lastScanFailureUtcTicks, DateTime.UtcNow.Ticks);

            lock (_lock)
            {
                _lastScanError = error?.GetBaseException().Message ?? "unknown scan failure";
            }

            try
            {
                Quarivio.Core.Logging.EventLogger.Instance.Warning(
                    "RealTimeProtection",
                    "Scan coverage failure: " + LastScanError);
            }
            catch { }
        }

        /// <summary>
        /// The delegate is copied once and each subscriber is called on its own, so a throwing
        /// handler neither stops the rest nor escapes into the scan loop. Handlers run
        /// synchronously on the calling thread.
        /// </summary>
        private void RaiseThreatDetectedSafely(ThreatInfo threat)
        {
            var handlers = ThreatDetected;
            if (handlers == null || threat == null) return;

            foreach (EventHandler<ThreatInfo> subscriber in handlers.GetInvocationList())
            {
                try { subscriber(this, threat); }
                catch (Exception ex) { RecordThreatNotificationFailure(ex); }
            }
        }

        /// <summary>
        /// Every failure is counted. The message is cut down to one line of at most 512 characters
        /// before it can be logged.
        /// </summary>
        private void RecordThreatNotificationFailure(Exception error)
        {
            Interlocked.Increment(ref _threatNotificationFailures);
            var message = (error?.GetBaseException().Message ?? "unknown subscriber failure").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (message.Length > 512) message = message.Substring(0, 512);

            // Coalesce only the repetitive log record. Every exception is counted before this gate.
            string loggedMessage = null;
            lock (_notificationFailureLogLock)
            {
                long now = DateTime.UtcNow.Ticks;
                // The first failure, or any failure at least one second after the last logged one,
                // is written out; failures in between are only counted. Failures at 0s, 0.3s, 0.6s
                // and 1.2s log at 0s, suppress two, then log at 1.2s with "2 repetitive warning(s)
                // suppressed".
                if (_lastNotificationFailureLogUtcTicks == 0 || now - _lastNotificationFailureLogUtcTicks >= TimeSpan.TicksPerSecond)
                {
                    // Taking the suppressed count and zeroing it in one step makes each suppressed
                    // failure appear in exactly one later log line.
                    int suppressed = Interlocked.Exchange(ref _suppressedNotificationFailureLogs, 0);
                    _lastNotificationFailureLogUtcTicks = now;
                    loggedMessage = "Threat notification subscriber failed without invalidating protection: " + message +
                                    (suppressed > 0 ? "; " + suppressed + " repetitive warning(s) suppressed" : string.Empty);
                }
                else
                {
                    Interlocked.Increment(ref _suppressedNotificationFailureLogs);
                }
            }

            if (loggedMessage == null) return;
            // The log is written outside the lock, so a slow logger does not hold up other failing
            // notifications.
            try { Quarivio.Core.Logging.EventLogger.Instance.Warning("RealTimeProtection", loggedMessage); }
            catch { }
        }

        /// <summary>
        /// Builds the text for a failed or incomplete result: a fixed message for null or cancelled
        /// results, otherwise the aggregate counts plus the first failure detail, with that detail
        /// capped at 512 characters.
        /// </summary>
        private static string BuildCoverageFailure(ScanResult result)
        {
            if (result == null) return "The scanner returned no outcome.";
            if (result.WasCancelled) return "The scanner cancelled analysis before complete coverage was established.";

            var firstFailure = result.FailureDetails == null ? null : result.FailureDetails.FirstOrDefault();
            string sampled = firstFailure == null ? "No diagnostic sample was retained." :
                (firstFailure.Stage ?? "Unknown") + "/" + (firstFailure.Code ?? "UnknownFailure") + ": " + (firstFailure.Message ?? "No diagnostic was supplied.");
            // Keep the failure diagnostics runtime-friendly while preserving the aggregate count.
            if (sampled.Length > 512) sampled = sampled.Substring(0, 512);
            // For example, 2 failed and 1 incomplete with a sample "Parse/Truncated: header" gives
            // "2 failed file(s), 1 bounded/incomplete file(s); Parse/Truncated: header".
            return result.FailedFiles + " failed file(s), " + result.IncompleteFiles + " bounded/incomplete file(s); " + sampled;
        }

        private void MarkRuntimeFailed(string error)
        {
            // Uses the current generation, so the failure is always applied to whichever run is
            // current when it is called.
            MarkRuntimeFailed(Interlocked.Read(ref _runtimeGeneration), error);
        }

        private void MarkRuntimeFailed(long generation, string error)
        {
            // A mismatch means Stop or a newer start has happened since the caller captured its
            // generation, so the stale failure changes nothing.
            if (Interlocked.Read(ref _runtimeGeneration) != generation) return;
            SetRuntimeError(error);
            IsRunning = false;
            // Cancelling stops the processor loop; the watchers stay in place until Stop or a new
            // Start.
            try { _cts?.Cancel(); } catch { }
        }

        private void SetRuntimeError(string error)
        {
            lock (_lock)
            {
                // A blank error is stored as a generic message, so LastRuntimeError is never left
                // empty after a failure.
                _lastRuntimeError = string.IsNullOrWhiteSpace(error) ? "unknown runtime failure" : error;
            }
        }

        /// <summary>
        /// Shared teardown for failed starts and for Stop. It disposes the watchers, cancels and
        /// releases the token source, forgets the task, and throws away queued paths. The AMSI and
        /// email helpers are left in place.
        /// </summary>
        private void CleanupStoppedRuntime()
        {
            IsRunning = false;
            lock (_lock)
            {
                foreach (var watcher in _watchers)
                {
                    try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
                }
                _watchers.Clear();
                foreach (var watcher in _priorityWatchers)
                {
                    try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
                }
                _priorityWatchers.Clear();
            }

            try { _cts?.Cancel(); } catch { }
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            // With the task reference gone, ProcessorHealthy and RuntimeReady report false.
            _processingTask = null;

            string ignored;
            while (_priorityQueue.TryDequeue(out ignored)) { }
            while (_scanQueue.TryDequeue(out ignored)) { }
            // The depths are forced to zero after draining, so PendingScanCount starts clean for
            // the next run.
            Interlocked.Exchange(ref _priorityQueueDepth, 0);
            Interlocked.Exchange(ref _scanQueueDepth, 0);
        }

        private static DateTime ReadUtcTicks(ref long ticksField)
        {
            // A stored value of zero or less means "never happened" and is returned as
            // DateTime.MinValue.
            var ticks = Interlocked.Read(ref ticksField);
            return ticks <= 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc);
        }

        private static string SafePath(string path)
        {
            // Line breaks become spaces so a path cannot split a log line. A 200-character path
            // comes back as its first 177 characters plus "...", which makes 180.
            var safe = (path ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            return safe.Length <= 180 ? safe : safe.Substring(0, 177) + "...";
        }

        private static bool IsScript(string filePath)
        {
            // An invalid path that makes GetExtension throw counts as not a script.
            try { return ScriptExtensions.Contains(Path.GetExtension(filePath)); }
            catch { return false; }
        }

        internal static void RecordZeroTrustLocalTrustIfClean(string filePath, ScanResult result)
        {
            try
            {
                // Trust is recorded only for a complete, threat-free, uncancelled result on an
                // executable type.
                if (result == null) return;
                if (result.ThreatsFound > 0) return;
                if (result.Threats != null && result.Threats.Count > 0) return;
                if (result.HasCoverageGaps || result.WasCancelled) return;

                // Only executable types are promoted, bound to the verified clean SHA-256.
                if (!IsExecutable(filePath)) return;

                // The trust entry is keyed by the hash the scanner verified, not by the path, so
                // the entry follows those exact bytes.
                string sha = result.VerifiedCleanSha256;
                if (string.IsNullOrEmpty(sha)) return;
                ZeroTrustExecution.RecordLocalTrust(sha);
            }
            catch
            {
                // Fail-open: a checkpoint failure leaves the file subject to the normal
                // Zero Trust policy and must not throw into the scan loop.
            }
        }

        private static bool IsExecutable(string filePath)
        {
            // Covers .exe, .dll, .sys and .msi, with case ignored; scripts and other types are
            // never promoted to local trust.
            try
            {
                string ext = Path.GetExtension(filePath);
                return string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(ext, ".sys", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(ext, ".msi", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // ----- SOTA: File Provenance ----------------------------------------------------
        // A clean verdict with a verified SHA-256 and file identity is committed to the
        // provenance store. Fail-open: a record failure must never alter the realtime scan loop.
        internal static bool RecordFileProvenanceIfClean(string filePath, ScanResult result)
        {
            try
            {
                // Unlike the local-trust path, this one also needs the hash to pass the SHA-256
                // format check and needs a file identity to be present.
                if (result == null || string.IsNullOrEmpty(filePath)) return false;
                if (result.ThreatsFound > 0) return false;
                if (result.Threats != null && result.Threats.Count > 0) return false;
                if (result.HasCoverageGaps || result.WasCancelled) return false;
                if (!RemediationSafety.IsSha256(result.VerifiedCleanSha256)) return false;
                // No outcome without a file identity is ever promotable.
                if (result.VerifiedCleanFileIdentity == null) return false;

                FileProvenance.ProvenanceCheck check;
                // The result is whatever the provenance store reports; the check detail is thrown
                // away.
                return FileProvenance.ObserveAndCommitVerifiedClean(
                    filePath, result.VerifiedCleanSha256, result.VerifiedCleanFileIdentity, out check);
            }
            catch
            {
                // Fail-open: provenance failure leaves the file Unknown (the safe default).
                return false;
            }
        }

        // ----- SOTA: Email Anomaly Detection --------------------------------------------
        private static bool IsEml(string filePath)
        {
            // Case-insensitive, so ".EML" also qualifies; .msg files are not analyzed here.
            try { return string.Equals(Path.GetExtension(filePath), ".eml", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Reads exactly the stream's starting length into one array. A short read or an end of
        /// stream before it is full throws. After reading, the open handle is checked to still
        /// belong to the same file, so the bytes returned come from a single identified file.
        /// </summary>
        private static byte[] ReadExactBounded(ScannerFileReadLease lease, long maximumBytes)
        {
            if (lease == null || lease.Stream == null) throw new ArgumentNullException(nameof(lease));
            long length = lease.Stream.Length;
            // Profile mail and staged attachments need a ceiling even when Quarivio itself is the reader.
            if (length <= 0 || length > maximumBytes || length > int.MaxValue)
                throw new InvalidDataException("The analysis input is outside the bounded read limit.");
            // The range checks above guarantee the length fits in an int and is greater than zero.
            var data = new byte[(int)length];
            int offset = 0;
            while (offset < data.Length)
            {
                int count = lease.Stream.Read(data, offset, data.Length - offset);
                if (count <= 0) throw new EndOfStreamException("The analysis input changed during the bounded read.");
                offset += count;
            }
            lease.VerifyOpenHandleIdentity();
            return data;
        }

        // Hashes the exact bounded snapshot that is handed to the analyzers.
        private static string ComputeSha256Hex(byte[] data)
        {
            // Returns the hash as 64 uppercase hex characters without dashes. The raw hash bytes
            // are zeroed afterwards.
            if (data == null) throw new ArgumentNullException(nameof(data));
            byte[] hash = null;
            try
            {
                using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
            finally
            {
                if (hash != null) Array.Clear(hash, 0, hash.Length);
            }
        }

        /// <summary>
        /// Reads one bounded snapshot of the message, hashes it, decodes it, and runs the email and
        /// link analyzers on that snapshot only. A ThreatInfo comes back only for phishing, spam or
        /// a malicious link. Errors are recorded as scan failures and yield null.
        /// </summary>
        private ThreatInfo TryAnalyzeEml(string filePath)
        {
            byte[] emailSnapshot = null;
            try
            {
                if (_email == null) return null;
                string content;
                string sha;
                using (var lease = ScannerFileReadLease.Open(filePath, 65536, FileOptions.SequentialScan))
                {
                    // Empty messages and messages over 8 MiB return null without being recorded as
                    // a failure.
                    if (lease.Stream.Length == 0) return null;
                    if (lease.Stream.Length > 8 * 1024 * 1024) return null;
                    emailSnapshot = ReadExactBounded(lease, 8L * 1024 * 1024);
                    // The hash comes from the same bytes that are analyzed, and it later binds the
                    // detection identity.
                    sha = ComputeSha256Hex(emailSnapshot);
                    using (var snapshotStream = new MemoryStream(emailSnapshot, writable: false))
                    using (var reader = new StreamReader(snapshotStream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                    {
                        // Decoded as UTF-8 unless a byte order mark names another encoding.
                        content = reader.ReadToEnd();
                    }
                }

                var analysis = _email.Analyze(content);
                if (analysis == null) return null;

                int badLinks = 0;
                LinkAnalysis worstLink = null;
                if (analysis.ExtractedUrls != null && analysis.ExtractedUrls.Count > 0)
                {
                    var linkAnalyzer = new MaliciousLinkAnalyzer();
                    // At most the first 20 extracted URLs are checked. An analyzer exception on
                    // one URL skips only that URL.
                    int max = Math.Min(20, analysis.ExtractedUrls.Count);
                    for (int i = 0; i < max; i++)
                    {
                        try
                        {
                            var la = linkAnalyzer.Analyze(analysis.ExtractedUrls[i]);
                            if (la == null) continue;
                            if (la.Risk == LinkRisk.Malicious || la.Risk == LinkRisk.Suspicious)
                            {
                                badLinks++;
                                // Among malicious and suspicious links, the one with the highest
                                // score is kept as the worst link.
                                if (worstLink == null || la.Score > worstLink.Score) worstLink = la;
                            }
                        }
                        catch { }
                    }
                }
                // Only the worst link's risk decides whether the message counts as carrying a
                // malicious link.
                bool maliciousLink = worstLink != null && worstLink.Risk == LinkRisk.Malicious;
                bool hasDangerous = analysis.Attachments != null &&
                                    analysis.Attachments.Any(a => a != null && a.IsDangerous);
                // The analyzer's flags must be backed by scores: at least 4.0 for phishing and at
                // least 8.0 for spam.
                bool isPhish = analysis.IsPhishing && analysis.PhishingScore >= 4.0;
                bool isSpam = analysis.IsSpam && analysis.SpamScore >= 8.0;

                // A dangerous attachment or a suspicious link alone does not produce a detection.
                if (!isPhish && !isSpam && !maliciousLink) return null;

                string desc;
                ThreatSeverity sev;
                // Severity ladder: a dangerous attachment with phishing or a malicious link is
                // Critical, a malicious link alone or phishing is High, and spam is Medium. For
                // example, a phish score of 5.2 with no bad link and no dangerous attachment gives
                // "Phishing email (score 5.2)" at High.
                if (hasDangerous && (isPhish || maliciousLink))
                { desc = "Phishing email with dangerous attachment"; sev = ThreatSeverity.Critical; }
                else if (maliciousLink)
                { desc = "Email contains malicious URL (" + worstLink.Host + ")"; sev = ThreatSeverity.High; }
                else if (isPhish)
                { desc = "Phishing email (score " + analysis.PhishingScore.ToString("F1") + ")"; sev = ThreatSeverity.High; }
                else
                { desc = "Spam (score " + analysis.SpamScore.ToString("F1") + ")"; sev = ThreatSeverity.Medium; }

                // The exact snapshot just analyzed receives the forensic identity. A detection
                // must not be an opportunity to analyze one file and remediate a replacement.
                if (!RemediationSafety.TryCaptureFileAndHash(
                        filePath, sha,
                        out var detectionIdentity, out _, out string detectionIdentityError))
                    throw new IOException("Email detection identity could not be bound: " + detectionIdentityError);
                // The detection carries the snapshot hash and the identity captured for it. If
                // that identity cannot be bound, the code throws and no detection is returned.
                var info = new ThreatInfo
                {
                    FilePath = filePath,
                    ThreatName = desc,
                    Severity = sev,
                    Type = ThreatType.Trojan,
                    Hash = sha,
                    Description = "Sender: " + (analysis.SenderAddress ?? "(unknown)") +
                                  "; Subject: " + (analysis.Headers?.Subject ?? "(none)") +
                                  "; Attachments: " + (analysis.Attachments?.Count ?? 0) +
                                  "; BadLinks: " + badLinks +
                                  "; Phish: " + analysis.PhishingScore.ToString("F1") +
                                  "; Spam: " + analysis.SpamScore.ToString("F1"),
                    DetectedAt = DateTime.UtcNow,
                    Detector = "EmailAnalyzer",
                    DetectedFileIdentity = detectionIdentity
                };
                try
                {
                    Quarivio.Core.Logging.EventLogger.Instance.Warning(
                        "RealTimeProtection", "EmailAnalyzer flagged " + filePath + " — " + desc);
                }
                catch { }
                return info;
            }
            catch (Exception ex)
            {
                // Email analysis errors feed the same failure counters as engine scans, although a
                // later clean engine scan of the same file resets the streak.
                RecordScanFailure(ex);
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("RealTimeProtection", "EmailAnalyzer failed: " + ex.Message); }
                catch { }
                return null;
            }
            finally
            {
                // The snapshot buffer is zeroed on every exit path.
                if (emailSnapshot != null) Array.Clear(emailSnapshot, 0, emailSnapshot.Length);
            }
        }

        // ----- SOTA: AMSI script scan ---------------------------------------------------
        private ThreatInfo TryScanScriptWithAmsi(string filePath)
        {
            // Scans one bounded snapshot of the script through AMSI and returns a ThreatInfo bound
            // to that snapshot's hash. It returns null when AMSI is unavailable, the file is empty
            // or over 4 MiB, or the verdict is neither a detection nor an admin block.
            byte[] amsiSnapshot = null;
            try
            {
                if (_amsi == null) return null;
                if (!_amsi.IsAvailable) return null;

                string sha;
                using (var lease = ScannerFileReadLease.Open(filePath, 65536, FileOptions.SequentialScan))
                {
                    // The size checks come before reading, so oversized scripts are skipped
                    // without being recorded as a failure.
                    if (lease.Stream.Length == 0 || lease.Stream.Length > 4 * 1024 * 1024) return null;
                    amsiSnapshot = ReadExactBounded(lease, 4L * 1024 * 1024);
                    sha = ComputeSha256Hex(amsiSnapshot);
                }

                // AMSI sees the snapshot bytes, not the file on disk, with the file name as the
                // content name.
                var amsiResult = _amsi.ScanBuffer(amsiSnapshot, Path.GetFileName(filePath));
                if (amsiResult == null) return null;
                // Both a detection and an admin-policy block produce a threat; any other verdict
                // is treated as no finding.
                if (amsiResult.Verdict != AmsiVerdict.Detected && amsiResult.Verdict != AmsiVerdict.BlockedByAdmin) return null;

                if (!RemediationSafety.TryCaptureFileAndHash(
                        filePath, sha,
                        out var detectionIdentity, out _, out string detectionIdentityError))
                    throw new IOException("AMSI detection identity could not be bound: " + detectionIdentityError);
                // The description states which of the two verdicts fired, along with the raw AMSI
                // result value.
                var info = new ThreatInfo
                {
                    FilePath = filePath,
                    ThreatName = "AMSI-flagged script",
                    Severity = ThreatSeverity.High,
                    Type = ThreatType.Trojan,
                    Hash = sha,
                    Description = amsiResult.Verdict == AmsiVerdict.BlockedByAdmin
                        ? "AMSI policy blocked the script content (raw=" + amsiResult.RawResult + ")"
                        : "AMSI script scan detected malicious content (raw=" + amsiResult.RawResult + ")",
                    DetectedAt = DateTime.UtcNow,
                    Detector = "AMSI",
                    DetectedFileIdentity = detectionIdentity
                };
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("RealTimeProtection", "AMSI flagged " + filePath); }
                catch { }
                return info;
            }
            catch (Exception ex)
            {
                RecordScanFailure(ex);
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("RealTimeProtection", "AMSI scan failed: " + ex.Message); }
                catch { }
                return null;
            }
            finally
            {
                if (amsiSnapshot != null) Array.Clear(amsiSnapshot, 0, amsiSnapshot.Length);
            }
        }

        // ----- SOTA: Mark-of-the-Web detection ------------------------------------------
        private static bool IsInDownloads(string filePath)
        {
            // A case-insensitive prefix match against the current user's Downloads folder; an
            // error while resolving the folder yields false.
            try
            {
                string dl = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
                return filePath.StartsWith(dl, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when the file carries a Mark-of-the-Web Zone.Identifier ADS whose
        /// ZoneId is Internet (3) or Restricted (4), i.e. files that came straight off the wire.
        ///
        /// Zone bytes are bounded metadata, never trusted executable content. Oversized,
        /// malformed, denied or unreadable streams are treated as untrusted.
        /// </summary>
        public static bool HasMarkOfTheWeb(string filePath) { return ReadMotwZone(filePath) >= 3; }

        /// <summary>
        /// Returns 0 when there is no stream, it is empty, or it has no "ZoneId=". Returns 4 for
        /// oversized, unreadable, denied or malformed data, and otherwise the parsed zone from 0 to
        /// 4. For example, "ZoneId=3" gives 3, while "ZoneId=", "ZoneId=7" and "ZoneId=123" all
        /// give 4.
        /// </summary>
        public static int ReadMotwZone(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath)) return 0;
                string motw;
                // Opens the alternate data stream through an extended-length path. The sharing
                // flags allow other handles to read, write or delete at the same time.
                using (var stream = new FileStream(
                    ToExtendedPath(filePath) + ":Zone.Identifier",
                    FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    1024, FileOptions.SequentialScan))
                {
                    if (stream.Length <= 0) return 0;
                    if (stream.Length > MaximumMotwBytes) return 4;
                    // The length is already limited to MaximumMotwBytes, so the checked cast
                    // cannot overflow.
                    var data = new byte[checked((int)stream.Length)];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int count = stream.Read(data, read, data.Length - read);
                        // A stream that ends early is treated as unknown, which is untrusted.
                        if (count <= 0) return 4;
                        read += count;
                    }
                    motw = System.Text.Encoding.UTF8.GetString(data, 0, read);
                }
                int idx = motw.IndexOf("ZoneId=", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return 0;
                int digits = 0;
                int zoneValue = 0;
                // Reads consecutive digits right after "ZoneId=" and stops at the first non-digit.
                for (int i = idx + 7; i < motw.Length && char.IsDigit(motw[i]); i++)
                {
                    // More than two digits is outside every known zone.
                    if (++digits > 2) return 4;
                    zoneValue = zoneValue * 10 + (motw[i] - '0');
                }
                // No digits, or a value above 4, counts as untrusted.
                if (digits == 0 || zoneValue < 0 || zoneValue > 4) return 4;
                return zoneValue; // 3 = Internet, 4 = Restricted
            }
            catch (FileNotFoundException)
            {
                return 0; // No Zone.Identifier stream.
            }
            catch (DirectoryNotFoundException)
            {
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 4; // Denial is not proof the stream is absent.
            }
            catch (IOException)
            {
                return 4; // Share/transient/deletion-pending outcomes are unknown, not clean.
            }
            catch { return 0; }
        }

        private static string ToExtendedPath(string path)
        {
            // Examples: "C:\a\b.exe" becomes "\\?\C:\a\b.exe", "\\srv\share\f" becomes
            // "\\?\UNC\srv\share\f", and a path that already has the prefix is returned as it is.
            string full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\?\", StringComparison.Ordinal)) return full;
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\UNC\" + full.Substring(2);
            return @"\\?\" + full;
        }

        // ----- helpers ------------------------------------------------------------------
        private static ThreatSeverity EscalateSeverity(ThreatSeverity s)
        {
            // Low becomes Medium, Medium becomes High and High becomes Critical; Critical and any
            // other value are returned unchanged.
            switch (s)
            {
                case ThreatSeverity.Low:    return ThreatSeverity.Medium;
                case ThreatSeverity.Medium: return ThreatSeverity.High;
                case ThreatSeverity.High:   return ThreatSeverity.Critical;
                default: return s;
            }
        }
        /// <summary>
        /// Non-priority paths are ignored. Any priority path outside Downloads, including desktop,
        /// temp and cache folders, is counted as an email attachment.
        /// </summary>
        private void RecordIntercept(string filePath, bool isPriority)
        {
            if (!isPriority) return;
            if (IsInDownloads(filePath)) System.Threading.Interlocked.Increment(ref _downloadsBlocked);
            else System.Threading.Interlocked.Increment(ref _emailAttachmentsBlocked);
        }
    }
}
