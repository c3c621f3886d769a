/*
 * Watches the machine's logical drive roots on a timer. For each root that newly appears, it waits
 * for the volume to become ready, raises an insertion event and, when AutoScan is on, walks the
 * volume so each admitted file goes through an injected analysis delegate and each reported threat
 * through an injected response delegate. A generation number, incremented by every Start and Stop,
 * fences each asynchronous step, so work captured under an older generation stops publishing and
 * stops calling dependencies. Analysis and response calls share a one-slot semaphore, and a call
 * that overruns its deadline keeps that slot until it really finishes. Insertion and stage tasks
 * are tracked so that Stop can drain them within a bounded window and Start can refuse to restart
 * while any are still incomplete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// An instance built with the parameterless constructor has neither delegate. Its Start records
    /// an error and returns, and its scans report PipelineUnavailable without touching the drive.
    /// </summary>
    public class UsbMediaScanner : IDisposable
    {
        /// <summary>
        /// Caps the ThreatInfo objects kept in one drive result. Detections past the cap are still
        /// counted and still sent to response, but they only increment OmittedThreatDetails.
        /// </summary>
        private const int MaxRetainedThreatDetails = 256;
        /// <summary>
        /// Outcome of one readiness probe. Ready returns the event args, Retry waits and probes
        /// again, and Ignore drops the root at once without publishing anything.
        /// </summary>
        private enum VolumeProbeState
        {
            Ready,
            Retry,
            Ignore
        }

        /// <summary>
        /// Created by Start with a one-second first delay and a two-second period. Stop disposes it
        /// and sets it to null, and RuntimeReady requires it to be non-null.
        /// </summary>
        private System.Threading.Timer? _drivePoller;
        /// <summary>
        /// UTC time at which each root was last handed to an insertion task. A root reported as
        /// added again within five seconds of that time is not inspected a second time. Lookups use
        /// the dictionary's default case-sensitive comparer.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _recentDrives = new();
        /// <summary>
        /// Roots seen by the previous poll, compared case-insensitively. The set is replaced whole
        /// on each poll under _lock. Start seeds it, so drives already present at start are never
        /// treated as insertions.
        /// </summary>
        private HashSet<string> _knownDrives = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One source per running generation. Its token goes to every insertion task; Stop cancels
        /// it, detaches it, and disposes it once the captured run tasks have finished.
        /// </summary>
        private CancellationTokenSource? _runCancellation;
        /// <summary>
        /// Per-file analysis dependency. It is null only for the parameterless constructor, and
        /// HasRequiredPipeline reports that case.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<Models.ScanResult>>? _scanFileAsync;
        private readonly Func<Models.ThreatInfo, CancellationToken, Task<ThreatResponse>>? _respondToThreatAsync;
        /// <summary>
        /// Stage tasks keyed by id. A concurrent map is used because deferred cleanup continuations
        /// remove entries without holding _lock.
        /// </summary>
        private readonly ConcurrentDictionary<long, Task> _activeStageTasks = new();
        /// <summary>
        /// Insertion tasks keyed by id, guarded by _lock. A continuation attached in
        /// StartTrackedInsertion removes each entry when its task completes.
        /// </summary>
        private readonly Dictionary<long, Task> _activeRunTasks = new();
        /// <summary>
        /// Held for the whole life of one analysis or response call. It is released either in
        /// ExecuteBoundedStageAsync's finally block or, after an overrun, by DeferStageCleanup once
        /// the call finally completes.
        /// </summary>
        private readonly SemaphoreSlim _stageLease = new(1, 1);
        private UsbScanResult? _lastScanResult;
        /// <summary>
        /// Volatile because timer callbacks and async continuations read it without taking _lock.
        /// </summary>
        private volatile bool _running;
        private volatile bool _disposed;
        /// <summary>
        /// Set to 1 while a poll is in progress. The Interlocked exchange makes an overlapping
        /// timer tick return immediately instead of polling twice.
        /// </summary>
        private int _polling;
        /// <summary>
        /// Incremented by both Start and Stop. Every async path captures the value on entry and
        /// compares it later, so any Start or Stop supersedes all earlier work.
        /// </summary>
        private int _generation;
        /// <summary>
        /// One id source shared by both task maps. Interlocked.Increment yields unique non-zero
        /// ids, so zero in ExecuteBoundedStageAsync means the work was never registered.
        /// </summary>
        private long _nextTaskId;
        /// <summary>
        /// Guards the lifecycle fields: _running, _drivePoller, _runCancellation, _knownDrives,
        /// _activeRunTasks and LastRuntimeError writes.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Serializes event raising with _lastScanResult writes, so Stop can pass through it once
        /// to know that no publish from before its generation bump is still running.
        /// </summary>
        private readonly object _publishGate = new();

        public bool AutoScan { get; set; } = true;
        /// <summary>
        /// Counts files that pass admission. The first eligible file beyond this count ends
        /// enumeration with FileLimitReached.
        /// </summary>
        public int MaxFilesPerScan { get; set; } = 2000;
        /// <summary>
        /// Counts every file looked at, including files that admission rejects or that are reparse
        /// points. Values below one are raised to one.
        /// </summary>
        public int MaxFilesExaminedPerScan { get; set; } = 10000;
        public int MaxDirectoriesPerScan { get; set; } = 4096;
        /// <summary>
        /// The limit is 50 * 1024 * 1024 = 52,428,800 bytes. A larger file is counted as skipped,
        /// not as failed.
        /// </summary>
        public long MaxFileSizeBytes { get; set; } = 50 * 1024 * 1024;
        /// <summary>
        /// NormalizeStageTimeout clamps this to between 1 ms and 10 minutes. The same budget also
        /// covers waiting for the stage lease: with 2 minutes and a lease granted after 30 s, the
        /// call itself gets the remaining 90 s.
        /// </summary>
        public TimeSpan PerFileAnalysisTimeout { get; set; } = TimeSpan.FromMinutes(2);
        public TimeSpan ThreatResponseTimeout { get; set; } = ThreatResponseTiming.DefaultUsbOuterDeadline;
        /// <summary>
        /// Wait before the first readiness probe. If the run token is cancelled during this wait,
        /// the insertion ends without logging.
        /// </summary>
        internal TimeSpan InsertionSettleDelay { get; set; } = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Clamped to between 1 and 20 attempts in WaitForReadyVolumeAsync.
        /// </summary>
        internal int VolumeReadyAttempts { get; set; } = 5;
        /// <summary>
        /// Clamped to between zero and 5 s. It is applied only between attempts, never after the
        /// last one.
        /// </summary>
        internal TimeSpan VolumeReadyRetryDelay { get; set; } = TimeSpan.FromMilliseconds(750);
        /// <summary>
        /// Clamped to between 1 ms and 2 s. Stop applies it separately to the publish barrier and
        /// to the task wait, so Stop can block for up to about twice this value.
        /// </summary>
        internal TimeSpan StopDrainTimeout { get; set; } = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// When set, this replaces ProbeVolume. A null return means retry and a thrown exception
        /// means retry with its message as the failure; this path never yields Ignore.
        /// </summary>
        internal Func<string, int, UsbMediaEventArgs?>? VolumeProbeForTests { get; set; }
        internal Func<string[]>? DriveRootsProviderForTests { get; set; }
        internal Func<Task>? StageAdmissionForTestsAsync { get; set; }
        /// <summary>
        /// Counts incomplete run tasks under _lock and incomplete stage tasks from the concurrent
        /// map. Finished tasks whose removal continuation has not yet run are excluded.
        /// </summary>
        internal int ActiveWorkCount
        {
            get
            {
                int runCount;
                lock (_lock)
                {
                    runCount = _activeRunTasks.Values.Count(task => !task.IsCompleted);
                }
                return runCount + _activeStageTasks.Values.Count(task => !task.IsCompleted);
            }
        }

        public event EventHandler<UsbMediaEventArgs>? DriveInserted;
        public event EventHandler<UsbScanResult>? ScanCompleted;
        public bool IsRunning => _running;
        /// <summary>
        /// True only when both delegates are non-null. The public dependency constructor guarantees
        /// this; the internal constructor does not null-check its arguments.
        /// </summary>
        public bool HasRequiredPipeline => _scanFileAsync is not null && _respondToThreatAsync is not null;
        /// <summary>True only after composition supplied a real ScanEngine/response sink and the bounded poller start succeeded.</summary>
        public bool RuntimeReady
        {
            get
            {
                lock (_lock)
                {
                    // A successful poll clears LastRuntimeError, so a transient polling failure
                    // lowers readiness only until the next clean tick.
                    return _running && _drivePoller is not null && AutoScan && HasRequiredPipeline &&
                        string.IsNullOrWhiteSpace(LastRuntimeError);
                }
            }
        }
        /// <summary>Most recently committed whole-drive outcome; snapshot globally, never one scanned file.</summary>
        public UsbScanResult? LastScanResult
        {
            get
            {
                // A reader taking this lock waits until any in-progress publish, including its
                // event handlers, has finished.
                lock (_publishGate)
                {
                    return _lastScanResult;
                }
            }
        }
        /// <summary>Summary of the most recent start, stop or polling failure.</summary>
        public string? LastRuntimeError { get; private set; }

        public UsbMediaScanner()
        {
        }

        /// <summary>
        /// Uses the engine's ScanFileAsync directly. The response sink is wrapped so that only
        /// threats carrying DetectedFileIdentity reach HandleVerifiedThreatAsync; any other threat
        /// gets an unsuccessful Log response, which the scan counts as a response failure.
        /// </summary>
        public UsbMediaScanner(ScanEngine scanner, ThreatActionEngine responseSink)
        {
            if (scanner is null) throw new ArgumentNullException(nameof(scanner));
            if (responseSink is null) throw new ArgumentNullException(nameof(responseSink));
            _scanFileAsync = scanner.ScanFileAsync;
            _respondToThreatAsync = (threat, token) =>
            {
                if (threat is null) throw new ArgumentNullException(nameof(threat));
                var detected = threat.DetectedFileIdentity;
                if (detected is null)
                {
                    return Task.FromResult(new ThreatResponse
                    {
                        Threat = threat,
                        Success = false,
                        ActionTaken = ThreatResponseAction.Log,
                        FailureCode = "missing_verified_identity",
                        Message = "Verified response refused because ScanEngine did not supply the detected file identity."
                    });
                }
                return responseSink.HandleVerifiedThreatAsync(threat, detected, null, token);
            };
        }

        /// <summary>
        /// Neither delegate is validated here. Passing null leaves HasRequiredPipeline false, and
        /// Start then refuses to run.
        /// </summary>
        internal UsbMediaScanner(
            Func<string, CancellationToken, Task<Models.ScanResult>> scanFileAsync,
            Func<Models.ThreatInfo, CancellationToken, Task<ThreatResponse>> respondToThreatAsync)
        {
            _scanFileAsync = scanFileAsync;
            _respondToThreatAsync = respondToThreatAsync;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(UsbMediaScanner));
                // Calling Start again while running is a no-op that keeps the current generation,
                // timer and known-drive baseline.
                if (_running) return;
                // Incomplete run or stage tasks from an earlier bounded Stop block a restart.
                // Start then returns without throwing and leaves only LastRuntimeError, so callers
                // must check IsRunning or RuntimeReady.
                if (HasUnfinishedWork())
                {
                    LastRuntimeError = "USB protection cannot restart while a prior bounded scan or response operation is still completing.";
                    return;
                }
                if (!HasRequiredPipeline)
                {
                    LastRuntimeError = "USB protection cannot start because the ScanEngine analysis path or verified ThreatActionEngine response sink is unavailable.";
                    _running = false;
                    return;
                }
                try
                {
                    // The baseline is taken before the timer exists, so the first tick reports
                    // only roots that appeared after Start.
                    _knownDrives = CaptureDriveRoots();
                    // The timer closure captures this value. Ticks from an earlier timer that
                    // still fire compare an older generation and return at once.
                    var generation = ++_generation;
                    _runCancellation = new CancellationTokenSource();
                    // The first tick comes after 1 s and then every 2 s on the thread pool.
                    // Callbacks may overlap, which _polling absorbs.
                    _drivePoller = new System.Threading.Timer(
                        _ => PollDriveRoots(generation),
                        null,
                        TimeSpan.FromSeconds(1),
                        TimeSpan.FromSeconds(2));
                    LastRuntimeError = null;
                    _running = true;
                    try { EventLogger.Instance.Info("UsbScanner", "Started with bounded logical-volume polling, ScanEngine analysis, and verified threat response"); }
                    catch { }
                }
                catch (Exception ex)
                {
                    // The generation stays incremented after a failure. Because _running stays
                    // false, nothing captured under it passes IsCurrentRun.
                    LastRuntimeError = ex.GetBaseException().Message;
                    try { EventLogger.Instance.Warning("UsbScanner", $"Start failed: {ex.Message}"); } catch { }
                    _running = false;
                    try { _runCancellation?.Cancel(); } catch { }
                    try { _runCancellation?.Dispose(); } catch { }
                    _runCancellation = null;
                }
            }
        }

        public void Stop()
        {
            CancellationTokenSource? cancellation;
            Task[] runTasks;
            int target;

            lock (_lock)
            {
                // Incrementing the generation first invalidates every captured value. In-flight
                // tasks therefore stop publishing even before they observe cancellation.
                _generation++;
                target = _generation;
                var hadWork = _activeRunTasks.Values.Any(task => !task.IsCompleted) || _activeStageTasks.Values.Any(task => !task.IsCompleted);
                // A repeated Stop with nothing left returns early, but the generation has already
                // moved. A manual ScanDriveAsync that captured the old value will therefore not
                // commit its result.
                if (!_running && _drivePoller is null && _runCancellation is null && !hadWork) return;
                _running = false;
                cancellation = _runCancellation;
                _runCancellation = null;
                try { _drivePoller?.Dispose(); } catch { }
                _drivePoller = null;
                _knownDrives.Clear();
                // Only insertion tasks are waited on here. Stage tasks finish through their own
                // deferred cleanup and are only checked afterwards.
                runTasks = _activeRunTasks.Values.ToArray();
            }

            // Cancelling outside _lock means token callbacks cannot run while the lifecycle lock
            // is held.
            try { cancellation?.Cancel(); } catch { }
            // Entering and leaving _publishGate once ensures that any publish begun before the
            // generation increment has completed; later publishes fail their check inside the
            // gate. The call returns false if the gate stays held past the drain timeout.
            var publishQuiesced = CrossPublishBarrier(StopDrainTimeout);
            // With the default 500 ms, Stop waits up to 500 ms for the publish gate and then up to
            // another 500 ms for the captured run tasks.
            var drained = WaitForTasksBounded(runTasks, StopDrainTimeout);
            if (cancellation is not null)
            {
                // The source is disposed now only if every captured task finished. Otherwise
                // disposal waits until all of them complete, so none of them touches a disposed
                // token.
                if (drained) try { cancellation.Dispose(); } catch { }
                else DisposeCancellationWhenComplete(cancellation, runTasks);
            }

            var stageWorkRemains = _activeStageTasks.Values.Any(task => !task.IsCompleted);
            if (!publishQuiesced || !drained || stageWorkRemains)
            {
                lock (_lock)
                {
                    // The message is written only if no Start ran in the meantime and this Stop
                    // produced the latest generation, so it cannot overwrite the state of a newer
                    // run.
                    if (!_running && target == _generation)
                        LastRuntimeError = "USB protection stopped within its bounded drain window; late operation completion is fenced and restart remains blocked until it exits.";
                }
            }
            try { EventLogger.Instance.Info("UsbScanner", "Stopped"); } catch { }
        }

        /// <summary>
        /// Trims whitespace and drops blank entries, and a null from the test provider counts as no
        /// drives. The case-insensitive set treats differently cased spellings of one root as a
        /// single drive.
        /// </summary>
        private HashSet<string> CaptureDriveRoots()
        {
            var provider = DriveRootsProviderForTests;
            var roots = provider is not null
                ? provider() ?? Array.Empty<string>()
                : Environment.GetLogicalDrives();
            return new HashSet<string>(
                roots.Where(root => !string.IsNullOrWhiteSpace(root)).Select(root => root.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the current logical volumes with the last known set and
        /// starts one tracked, cancellable inspection for each newly added root.
        /// Overlapping timer ticks and superseded generations are ignored.
        /// </summary>
        private void PollDriveRoots(int generation)
        {
            // These lock-free checks are only a cheap early exit. They are repeated under _lock
            // below because Stop can run in between.
            if (!_running || generation != Volatile.Read(ref _generation)) return;
            // Whichever tick finds _polling at 0 does the work; any concurrent tick returns
            // without polling.
            if (Interlocked.Exchange(ref _polling, 1) != 0) return;
            try
            {
                HashSet<string> current;
                List<string> added;
                try
                {
                    current = CaptureDriveRoots();
                    lock (_lock)
                    {
                        // This return still passes through the outer finally, which resets
                        // _polling.
                        if (!_running || generation != _generation) return;
                        // Removed roots simply drop out of the new set. A volume removed and
                        // inserted again on a later poll is therefore reported as added again.
                        added = current.Except(_knownDrives, StringComparer.OrdinalIgnoreCase).ToList();
                        _knownDrives = current;
                        LastRuntimeError = null;
                    }

                    // One timestamp covers the whole batch of added roots from this poll.
                    var now = DateTime.UtcNow;
                    foreach (var drive in added)
                    {
                        CancellationToken token;
                        lock (_lock)
                        {
                            var currentCancellation = _runCancellation;
                            // Re-checked for each drive because Stop can run while earlier drives
                            // in this batch are being handed off. A cancelled source skips the
                            // remaining drives.
                            if (!_running || generation != _generation || currentCancellation is null || currentCancellation.IsCancellationRequested) continue;
                            // For example, a root handed off at 10:00:00 and reported as added
                            // again at 10:00:03 is skipped because 3 s is less than 5 s. At
                            // 10:00:06 it would be inspected.
                            if (_recentDrives.TryGetValue(drive, out var lastSeen) && now - lastSeen < TimeSpan.FromSeconds(5)) continue;
                            _recentDrives[drive] = now;
                            token = currentCancellation.Token;
                        }
                        // Started outside _lock. StartTrackedInsertion checks the generation again
                        // under the lock before tracking the task.
                        StartTrackedInsertion(drive, generation, token);
                    }
                }
                catch (Exception ex)
                {
                    // Only a failure belonging to the current generation is recorded and logged.
                    // Errors from a superseded tick are dropped.
                    var message = ex.GetBaseException().Message;
                    bool isCurrent;
                    lock (_lock)
                    {
                        isCurrent = _running && generation == _generation;
                        if (isCurrent) LastRuntimeError = message;
                    }
                    if (isCurrent)
                    {
                        try { EventLogger.Instance.Warning("UsbScanner", $"Drive polling failed: {message}"); } catch { }
                    }
                }
            }
            finally
            {
                // Reset in finally, so an exception or the early return inside the lock cannot
                // leave polling permanently disabled.
                Volatile.Write(ref _polling, 0);
            }
        }

        internal Task PollDriveRootsNowForTestsAsync()
        {
            var generation = Volatile.Read(ref _generation);
            return Task.Run(() => PollDriveRoots(generation));
        }

        private async Task HandleInsertedAsync(string drive, int generation, CancellationToken token)
        {
            try
            {
                // Task.Delay throws OperationCanceledException on cancellation, which the first
                // catch below swallows.
                await Task.Delay(InsertionSettleDelay, token).ConfigureAwait(false);
                if (!IsCurrentRun(generation, token)) return;

                // A removable volume can appear before Windows exposes its identity,
                // size, serial number, or readable capacity. Retry for a fixed,
                // cancellable interval (up to five attempts by default) instead of
                // scanning a transiently unavailable or unsupported root.
                var eventArgs = await WaitForReadyVolumeAsync(drive, generation, token).ConfigureAwait(false);
                if (eventArgs is null || !IsCurrentRun(generation, token)) return;

                // Raises DriveInserted only if the run is still current inside the publish gate. A
                // false result ends this insertion without scanning.
                if (!PublishDriveIfCurrent(generation, token, eventArgs)) return;

                try { EventLogger.Instance.Info("UsbScanner", $"Removable drive detected: {drive} ({eventArgs.VolumeName})"); }
                catch { }

                // AutoScan is read at this point, so changing it affects only insertions that have
                // not reached this line.
                if (!AutoScan || !IsCurrentRun(generation, token)) return;

                // ScanDriveCoreAsync already applies configured admission, file,
                // directory, per-file ScanEngine, and response limits, and returns
                // sanitized aggregate outcomes. Do not add an undeclared scan-level
                // deadline or rewrite that result here.
                var result = await ScanDriveCoreAsync(drive, token, generation).ConfigureAwait(false);
                // A result from a superseded run is quietly discarded here. ScanDriveCoreAsync has
                // already logged its summary.
                PublishScanIfCurrent(generation, token, result);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Stop/Dispose superseded this insertion.
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("UsbScanner", $"Inspect failed: {ex.Message}"); } catch { }
            }
        }

        internal Task HandleInsertedNowForTestsAsync(string drive)
        {
            var cancellation = _runCancellation;
            if (!_running || cancellation is null) return Task.CompletedTask;
            return StartTrackedInsertion(drive, Volatile.Read(ref _generation), cancellation.Token);
        }

        /// <summary>
        /// The worker first awaits a gate. This means HandleInsertedAsync cannot run, and the task
        /// cannot complete, before the task is registered and its removal continuation is attached.
        /// </summary>
        private Task StartTrackedInsertion(string drive, int generation, CancellationToken token)
        {
            var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = Task.Run(async () =>
            {
                await gate.Task.ConfigureAwait(false);
                await HandleInsertedAsync(drive, generation, token).ConfigureAwait(false);
            });
            var id = Interlocked.Increment(ref _nextTaskId);
            bool current;
            lock (_lock)
            {
                // If the run was superseded after the poll decided to start this task, the task is
                // still released but not tracked. It exits after the settle delay, or sooner when
                // the run token is already cancelled.
                current = _running && generation == _generation;
                if (current) _activeRunTasks[id] = task;
            }
            if (current)
            {
                // ExecuteSynchronously removes the entry on the completing thread. ObserveTask
                // marks any fault as observed.
                _ = task.ContinueWith(completed =>
                {
                    ObserveTask(completed);
                    lock (_lock) _activeRunTasks.Remove(id);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            // The gate is opened last, after registration. RunContinuationsAsynchronously keeps
            // the worker's continuation off this thread.
            gate.TrySetResult(true);
            return task;
        }

        /// <summary>
        /// Waits for a newly observed logical volume to reach the point where
        /// free-space and identity probes are meaningful. Attempts and delay are
        /// explicitly normalized/bounded by the caller-configurable properties.
        /// </summary>
        private async Task<UsbMediaEventArgs?> WaitForReadyVolumeAsync(string drive, int generation, CancellationToken token)
        {
            // For example, a configured value of 0 becomes 1 attempt and 50 becomes 20 attempts.
            var attempts = Math.Max(1, Math.Min(20, VolumeReadyAttempts));
            // With the defaults of 5 attempts and 750 ms, there are four delays, about 3 s of
            // waiting on top of the probe time.
            var retryDelay = NormalizeRetryDelay(VolumeReadyRetryDelay);
            var elapsed = Stopwatch.StartNew();
            var lastFailure = "The volume did not report ready.";
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                // Cancellation here propagates to HandleInsertedAsync, which ignores it silently.
                token.ThrowIfCancellationRequested();
                if (!IsCurrentRun(generation, token)) return null;
                UsbMediaEventArgs? eventArgs;
                VolumeProbeState state;
                if (VolumeProbeForTests is { } probe)
                {
                    try
                    {
                        eventArgs = probe(drive, attempt);
                        state = eventArgs is null ? VolumeProbeState.Retry : VolumeProbeState.Ready;
                    }
                    catch (Exception ex)
                    {
                        eventArgs = null;
                        state = VolumeProbeState.Retry;
                        lastFailure = ex.GetBaseException().Message;
                    }
                }
                else
                {
                    // The out parameter overwrites lastFailure on every real probe. Only a Retry
                    // outcome leaves a meaningful message, and that is the only case in which the
                    // loop continues.
                    state = ProbeVolume(drive, out eventArgs, out lastFailure);
                }

                if (state == VolumeProbeState.Ready) return eventArgs;
                if (state == VolumeProbeState.Ignore) return null;
                if (attempt < attempts) await Task.Delay(retryDelay, token).ConfigureAwait(false);
            }

            // Exhausting all attempts produces a synthetic drive result with one enumeration
            // failure. It is published like a scan result only when AutoScan is on, and
            // DriveInserted is never raised for this drive.
            var result = new UsbScanResult
            {
                DriveLetter = drive,
                PipelineReady = HasRequiredPipeline,
                EnumerationFailures = 1,
                Duration = elapsed.Elapsed
            };
            result.AddFailureDetail(drive, "Drive", "VolumeReadinessTimeout",
                $"The volume did not become ready after {attempts} bounded probe attempt(s): {lastFailure}");
            if (AutoScan && PublishScanIfCurrent(generation, token, result))
                try { EventLogger.Instance.Warning("UsbScanner", result.LastError!); } catch { }
            return null;
        }

        /// <summary>
        /// Only Removable and Fixed drive types go on; every other type is ignored without
        /// retrying. Any exception, including one raised while reading properties after IsReady,
        /// leads to a retry.
        /// </summary>
        private static VolumeProbeState ProbeVolume(string drive, out UsbMediaEventArgs? args, out string failure)
        {
            args = null;
            failure = "";
            try
            {
                var info = new DriveInfo(drive);
                if (info.DriveType is not (DriveType.Removable or DriveType.Fixed))
                    return VolumeProbeState.Ignore;
                if (!info.IsReady)
                {
                    failure = "Windows reports that the volume is not ready.";
                    return VolumeProbeState.Retry;
                }
                args = new UsbMediaEventArgs
                {
                    DriveLetter = drive,
                    VolumeName = info.VolumeLabel,
                    FreeBytes = info.AvailableFreeSpace,
                    TotalBytes = info.TotalSize,
                    InsertedAt = DateTime.Now
                };
                return VolumeProbeState.Ready;
            }
            catch (Exception ex)
            {
                failure = ex.GetBaseException().Message;
                return VolumeProbeState.Retry;
            }
        }

        /// <summary>
        /// Manual scan without a cancellation token. It does not need the scanner to be running,
        /// because IsScanLifecycleCurrent ignores _running, but any later Start, Stop or Dispose
        /// cancels it.
        /// </summary>
        public async Task<UsbScanResult> ScanDriveAsync(string drive)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UsbMediaScanner));
            var generation = Volatile.Read(ref _generation);
            var result = await ScanDriveCoreAsync(drive, CancellationToken.None, generation).ConfigureAwait(false);
            // The result never raises ScanCompleted. It replaces LastScanResult only if the
            // generation is unchanged.
            CommitManualResult(result, generation);
            return result;
        }

        internal async Task<UsbScanResult> ScanDriveAsync(string drive, CancellationToken token)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UsbMediaScanner));
            var generation = Volatile.Read(ref _generation);
            var result = await ScanDriveCoreAsync(drive, token, generation).ConfigureAwait(false);
            CommitManualResult(result, generation);
            return result;
        }

        private async Task<UsbScanResult> ScanDriveCoreAsync(string drive, CancellationToken token, int generation)
        {
            // PipelineReady is recorded on every result, including early-returned ones.
            var result = new UsbScanResult { DriveLetter = drive, PipelineReady = HasRequiredPipeline };
            var sw = Stopwatch.StartNew();
            try
            {
                // A lifecycle that was already superseded returns an empty result marked
                // cancelled, before any file system access.
                if (!IsScanLifecycleCurrent(generation, token))
                {
                    result.WasCancelled = true;
                    return result;
                }
                if (!HasRequiredPipeline)
                {
                    result.AddFailureDetail(
                        drive,
                        "Composition",
                        "PipelineUnavailable",
                        "USB scanning is unavailable because the ScanEngine analysis path or verified ThreatActionEngine response sink is missing.");
                    return result;
                }

                token.ThrowIfCancellationRequested();

                // The flag is only recorded and logged; it does not change which files are
                // scanned.
                var autorunPath = Path.Combine(drive, "autorun.inf");
                if (File.Exists(autorunPath))
                {
                    result.AutorunInfFound = true;
                    try { EventLogger.Instance.Warning("UsbScanner", $"autorun.inf present on {drive}"); } catch { }
                }

                var files = new List<string>();
                // The whole bounded file list is collected before any analysis starts. Enumeration
                // problems are recorded on the result rather than thrown, except for cancellation.
                EnumerateSafely(drive, files, result, MaxFilesPerScan,
                    MaxFilesExaminedPerScan, MaxDirectoriesPerScan, token);
                if (!IsScanLifecycleCurrent(generation, token))
                {
                    result.WasCancelled = true;
                    return result;
                }

                foreach (var file in files)
                {
                    if (!IsScanLifecycleCurrent(generation, token))
                    {
                        result.WasCancelled = true;
                        break;
                    }

                    // A fresh FileInfo is used because files may vanish or change between
                    // enumeration and analysis.
                    var fileInfo = new FileInfo(file);
                    if (!fileInfo.Exists)
                    {
                        result.FilesSkipped++;
                        result.AddFailureDetail(file, "Admission", "FileUnavailable", "The enumerated file was no longer available for USB analysis.");
                        continue;
                    }
                    // With the default limit, a 60 MB file is counted as skipped with
                    // FileSizeLimitExceeded and never reaches the engine.
                    if (fileInfo.Length < 0 || fileInfo.Length > MaxFileSizeBytes)
                    {
                        result.FilesSkipped++;
                        result.AddFailureDetail(file, "Admission", "FileSizeLimitExceeded", $"The file exceeded the bounded {MaxFileSizeBytes} byte USB analysis limit and was not scanned.");
                        continue;
                    }
                    // Counts every file handed to analysis, including files that later fail, time
                    // out or come back incomplete.
                    result.EligibleFiles++;

                    Models.ScanResult scan;
                    try
                    {
                        scan = await ExecuteBoundedStageAsync(
                            stageToken => _scanFileAsync!(file, stageToken),
                            PerFileAnalysisTimeout,
                            "ScanEngine analysis",
                            token,
                            generation).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!IsScanLifecycleCurrent(generation, token))
                    {
                        result.WasCancelled = true;
                        break;
                    }
                    catch (TimeoutException ex)
                    {
                        result.FailedFiles++;
                        result.AddFailureDetail(file, "Analysis", "AnalysisTimeout", ex.Message);
                        break;
                    }
                    catch (Exception ex)
                    {
                        result.FailedFiles++;
                        result.AddFailureDetail(file, "Analysis", ex.GetType().Name, ex.GetBaseException().Message);
                        continue;
                    }

                    if (!IsScanLifecycleCurrent(generation, token))
                    {
                        result.WasCancelled = true;
                        break;
                    }
                    // If the engine itself reports cancellation, the rest of the drive is
                    // abandoned as well.
                    if (token.IsCancellationRequested || scan is not null && scan.WasCancelled)
                    {
                        result.WasCancelled = true;
                        break;
                    }
                    if (scan is null)
                    {
                        result.FailedFiles++;
                        result.AddFailureDetail(file, "Analysis", "NullScanResult", "ScanEngine returned no outcome; the file was not counted as scanned.");
                        continue;
                    }
                    // For example, Total 1 / Failed 0 / Incomplete 0 counts as scanned. Total 1 /
                    // Failed 0 / Incomplete 1 counts only as incomplete. Total 0 / Failed 0 /
                    // Incomplete 0 counts as failed. Failed 1 / Incomplete 1 counts as both failed
                    // and incomplete, with one detail.
                    if (scan.TotalFilesScanned > 0 && scan.FailedFiles == 0 && scan.IncompleteFiles == 0)
                    {
                        result.FilesScanned++;
                    }
                    else if (scan.FailedFiles > 0 || scan.TotalFilesScanned <= 0 && scan.IncompleteFiles <= 0)
                    {
                        result.FailedFiles++;
                        // Copies only the engine's first failure detail, or a generic fallback
                        // when it has none.
                        CopyScanFailure(result, file, scan);
                    }
                    if (scan.IncompleteFiles > 0)
                    {
                        result.IncompleteFiles++;
                        // A top-level failure already owns the user-facing file
                        // diagnostic; only add the incomplete-coverage detail when
                        // no failure was reported for this file.
                        if (scan.FailedFiles == 0)
                            result.AddFailureDetail(file, "Analysis", "CoverageIncomplete", "ScanEngine reported incomplete analysis; the file was not counted as a completed scan.");
                    }

                    if (!IsScanLifecycleCurrent(generation, token))
                    {
                        result.WasCancelled = true;
                        break;
                    }
                    // Threats are routed even for files that failed or were incomplete. A false
                    // return stops the remaining files of this drive.
                    if (!await RouteThreatsOnceAsync(result, file, scan, token, generation).ConfigureAwait(false)) break;
                }
            }
            catch (OperationCanceledException) when (!IsScanLifecycleCurrent(generation, token))
            {
                result.WasCancelled = true;
            }
            catch (Exception ex)
            {
                // Any other escaping exception counts as one drive-level failure. Counts gathered
                // before it stay on the returned result.
                result.EnumerationFailures++;
                result.AddFailureDetail(drive, "Drive", ex.GetType().Name, ex.GetBaseException().Message);
                try { EventLogger.Instance.Warning("UsbScanner", $"Scan error: {ex.Message}"); } catch { }
            }
            finally
            {
                // Set in finally, so cancelled and failed scans also report how long they ran.
                result.Duration = sw.Elapsed;
            }

            // The early returns above leave through the finally block and skip this summary. Only
            // scans that reach the end of the try block, or that stop through a caught exception,
            // log it.
            try
            {
                EventLogger.Instance.Info("UsbScanner",
                    $"Scan complete {drive}: {result.FilesScanned} completed, {result.FilesSkipped} skipped, " +
                    $"{result.FailedFiles} failed, {result.IncompleteFiles} incomplete, {result.ThreatsFound} threat(s), " +
                    $"{result.ThreatResponsesSucceeded} response(s), {result.ThreatResponseFailures} response failure(s)");
            }
            catch { }
            return result;
        }

        private async Task<bool> RouteThreatsOnceAsync(UsbScanResult result, string filePath, Models.ScanResult scan, CancellationToken token, int generation)
        {
            // A null threat list is treated as empty, so routing then depends only on
            // ThreatsFound.
            var threats = scan.Threats ?? new List<Models.ThreatInfo>();
            // ScanResult.Threats and ScanResult.ThreatsFound are two views of the
            // same detections. Do not sum both fields.
            var detectionCount = Math.Max(scan.ThreatsFound, threats.Count);
            result.ThreatsFound += detectionCount;
            var missingDetails = Math.Max(0, detectionCount - threats.Count);
            if (missingDetails > 0)
            {
                result.OmittedThreatDetails += missingDetails;
                // Each detection without detail also counts as a response failure, because nothing
                // could be passed to the response dependency.
                result.ThreatResponseFailures += missingDetails;
                result.AddFailureDetail(filePath, "Response", "ThreatDetailsMissing", $"{missingDetails} detection(s) had no retained threat identity and could not enter verified response.");
            }

            foreach (var threat in threats)
            {
                if (!IsScanLifecycleCurrent(generation, token))
                {
                    result.WasCancelled = true;
                    return false;
                }
                // A null entry is counted as a response failure but not as an omitted detail.
                if (threat is null)
                {
                    result.ThreatResponseFailures++;
                    result.AddFailureDetail(filePath, "Response", "NullThreatDetail", "ScanEngine returned a null threat detail; no response action was attempted.");
                    continue;
                }
                // Retention is capped independently of response. The 257th and later threats are
                // still responded to, but only increment OmittedThreatDetails.
                if (result.Threats.Count < MaxRetainedThreatDetails)
                    result.Threats.Add(threat);
                else
                    result.OmittedThreatDetails++;

                try
                {
                    var response = await ExecuteBoundedStageAsync(
                        stageToken => _respondToThreatAsync!(threat, stageToken),
                        ThreatResponseTimeout,
                        "ThreatActionEngine response",
                        token,
                        generation).ConfigureAwait(false);
                    // Checked after the response call so that an outcome from a superseded
                    // lifecycle is not counted.
                    if (!IsScanLifecycleCurrent(generation, token))
                    {
                        result.WasCancelled = true;
                        return false;
                    }
                    // A null response or Success == false counts as a failure. The failure code
                    // and message fall back to generic text when missing.
                    if (response is not null && response.Success)
                    {
                        result.ThreatResponsesSucceeded++;
                    }
                    else
                    {
                        result.ThreatResponseFailures++;
                        result.AddFailureDetail(filePath, "Response", response?.FailureCode ?? "ResponseRejected", response?.Message ?? "ThreatActionEngine returned no response outcome.");
                    }
                }
                catch (OperationCanceledException) when (!IsScanLifecycleCurrent(generation, token))
                {
                    result.WasCancelled = true;
                    return false;
                }
                catch (TimeoutException ex)
                {
                    result.ThreatResponseFailures++;
                    result.AddFailureDetail(filePath, "Response", "ResponseTimeout", ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    result.ThreatResponseFailures++;
                    result.AddFailureDetail(filePath, "Response", ex.GetType().Name, ex.GetBaseException().Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Runs one dependency under the single-slot stage lease and a bounded
        /// deadline. A timed-out operation keeps the lease until it completes, so
        /// no further stage starts beside it.
        /// </summary>
        private async Task<T> ExecuteBoundedStageAsync<T>(Func<CancellationToken, Task<T>> operation, TimeSpan configuredTimeout, string stageName, CancellationToken runToken, int generation)
        {
            // A superseded lifecycle turns into OperationCanceledException before any wait, which
            // callers map to WasCancelled.
            if (!IsScanLifecycleCurrent(generation, runToken)) throw new OperationCanceledException();
            var stageTimeout = NormalizeStageTimeout(configuredTimeout);
            var overall = Stopwatch.StartNew();
            // WaitAsync throws OperationCanceledException if runToken is cancelled while waiting.
            // It returns false when the full stage budget passes without the lease.
            var leaseAcquired = await _stageLease.WaitAsync(stageTimeout, runToken).ConfigureAwait(false);
            if (!leaseAcquired)
            {
                if (!IsScanLifecycleCurrent(generation, runToken)) throw new OperationCanceledException();
                throw new TimeoutException(stageName + " could not enter the bounded pipeline within " + stageTimeout + ".");
            }

            CancellationTokenSource? stageCancellation = null;
            Task<T>? work = null;
            TaskCompletionSource<bool>? callerRegistered = null;
            var workId = 0L;
            var cleanupDeferred = false;
            try
            {
                if (!IsScanLifecycleCurrent(generation, runToken)) throw new OperationCanceledException();
                // The time spent waiting for the lease comes out of the same budget. If nothing is
                // left, the call times out without starting the operation.
                var operationRemaining = stageTimeout - overall.Elapsed;
                if (operationRemaining <= TimeSpan.Zero)
                    throw new TimeoutException(stageName + " exceeded its bounded timeout of " + stageTimeout + ".");
                // A linked source lets a timeout cancel just this operation while the run token
                // stays untouched.
                stageCancellation = CancellationTokenSource.CreateLinkedTokenSource(runToken);
                var stageToken = stageCancellation.Token;
                // Keeps the work from starting before it is registered in _activeStageTasks. The
                // finally block also completes it, so the work never waits forever if something
                // throws before registration.
                var registration = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                callerRegistered = registration;
                // If stageToken is already cancelled, StartNew yields a cancelled task without
                // running the delegate. Unwrap exposes the inner Task<T>, including its faults.
                work = Task.Factory.StartNew(async () =>
                {
                    await registration.Task.ConfigureAwait(false);
                    if (StageAdmissionForTestsAsync is { } stageAdmission)
                        await stageAdmission().ConfigureAwait(false);
                    if (!IsScanLifecycleCurrent(generation, stageToken)) throw new OperationCanceledException();
                    return await operation(stageToken).ConfigureAwait(false);
                }, stageToken, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap();

                workId = Interlocked.Increment(ref _nextTaskId);
                // Registered before release, so ActiveWorkCount and HasUnfinishedWork see the work
                // for its whole life.
                _activeStageTasks[workId] = work;
                registration.TrySetResult(true);
                // Linked to runToken, so Stop ends the wait early. WhenAny then returns the
                // cancelled delay, and the timeout path below turns it into
                // OperationCanceledException through the lifecycle check.
                var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(runToken);
                try
                {
                    var delay = Task.Delay(operationRemaining, delayCancellation.Token);
                    if (await Task.WhenAny(work, delay).ConfigureAwait(false) == work)
                    {
                        // Cancelling the delay frees its timer. Exceptions from the operation
                        // surface through the await on the next line.
                        try { delayCancellation.Cancel(); } catch { /* cleanup timer is non-critical */ }
                        var value = await work.ConfigureAwait(false);
                        if (!IsScanLifecycleCurrent(generation, runToken)) throw new OperationCanceledException();
                        return value;
                    }
                }
                finally { delayCancellation.Dispose(); }

                // Timeout path. The operation is asked to stop cooperatively, and the lease
                // release, token disposal and untracking are handed to a continuation on the
                // still-running work. Clearing leaseAcquired and stageCancellation keeps the
                // finally block from doing any of that now.
                try { stageCancellation.Cancel(); } catch { }
                DeferStageCleanup(workId, work, stageCancellation);
                cleanupDeferred = true;
                stageCancellation = null;
                leaseAcquired = false;
                if (!IsScanLifecycleCurrent(generation, runToken)) throw new OperationCanceledException();
                throw new TimeoutException($"{stageName} exceeded its bounded timeout of {stageTimeout}.");
            }
            finally
            {
                // Completed even on exceptional exits, so a registered worker is never left
                // blocked.
                callerRegistered?.TrySetResult(true);
                if (!cleanupDeferred)
                {
                    // Any exit that leaves the work running defers cleanup exactly as the timeout
                    // path does, so the lease stays held until the work ends.
                    if (work is not null && !work.IsCompleted)
                    {
                        DeferStageCleanup(workId, work, stageCancellation);
                        leaseAcquired = false;
                    }
                    else
                    {
                        ObserveTask(work);
                        if (workId != 0) _activeStageTasks.TryRemove(workId, out _);
                        try { stageCancellation?.Dispose(); } catch { /* Already disposed. */ }
                    }
                }
                // The lease is released here only when this call still owns it. Deferred paths
                // release it from the continuation instead.
                if (leaseAcquired) _stageLease.Release();
            }
        }

        /// <summary>
        /// The continuation runs however the task ends: completed, faulted or cancelled. It
        /// releases the lease exactly once for the deferred call, so the next stage can start.
        /// </summary>
        private void DeferStageCleanup(long id, Task task, CancellationTokenSource? cancellation)
        {
            _ = task.ContinueWith(completed =>
            {
                ObserveTask(completed);
                try { cancellation?.Dispose(); } catch { }
                try { _stageLease.Release(); } catch { }
                _activeStageTasks.TryRemove(id, out _);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Used by scans and stages. It ignores _running, so manual scans work while stopped, and
        /// it stops them on cancellation, disposal or any generation change.
        /// </summary>
        private bool IsScanLifecycleCurrent(int generation, CancellationToken token) =>
            !token.IsCancellationRequested && !_disposed && generation == Volatile.Read(ref _generation);

        /// <summary>
        /// Used by insertion and publish paths, which also require the scanner to be running.
        /// </summary>
        private bool IsCurrentRun(int generation, CancellationToken token) =>
            !token.IsCancellationRequested && _running && generation == Volatile.Read(ref _generation);

        /// <summary>
        /// Event handlers run while the gate is held, so slow handlers delay Stop's barrier, up to
        /// the drain timeout, and LastScanResult readers. Exceptions from handlers are swallowed.
        /// </summary>
        private bool PublishDriveIfCurrent(int generation, CancellationToken token, UsbMediaEventArgs args)
        {
            lock (_publishGate)
            {
                if (!IsCurrentRun(generation, token)) return false;
                try { DriveInserted?.Invoke(this, args); } catch { }
                return true;
            }
        }

        private bool PublishScanIfCurrent(int generation, CancellationToken token, UsbScanResult result)
        {
            lock (_publishGate)
            {
                if (!IsCurrentRun(generation, token)) return false;
                // Assigned before raising the event, so handlers that read LastScanResult already
                // see this result.
                _lastScanResult = result;
                try { ScanCompleted?.Invoke(this, result); } catch { }
                return true;
            }
        }

        /// <summary>
        /// Manual results only update LastScanResult and raise no event. Disposal or any Start or
        /// Stop since the scan began prevents the commit.
        /// </summary>
        private void CommitManualResult(UsbScanResult result, int generation)
        {
            lock (_publishGate)
            {
                if (!_disposed && generation == Volatile.Read(ref _generation))
                    _lastScanResult = result;
            }
        }

        /// <summary>
        /// Called by Start under _lock. Stage tasks are read from the concurrent map without
        /// needing that lock.
        /// </summary>
        private bool HasUnfinishedWork()
        {
            return _activeRunTasks.Values.Any(task => !task.IsCompleted) ||
                _activeStageTasks.Values.Any(task => !task.IsCompleted);
        }

        /// <summary>
        /// Monitor.TryEnter waits up to the normalized timeout. Releasing immediately after
        /// entering makes this a pure barrier that leaves no lock held.
        /// </summary>
        private bool CrossPublishBarrier(TimeSpan configuredTimeout)
        {
            var timeout = NormalizeDrainTimeout(configuredTimeout);
            var acquired = false;
            try
            {
                acquired = Monitor.TryEnter(_publishGate, timeout);
                return acquired;
            }
            finally
            {
                if (acquired) Monitor.Exit(_publishGate);
            }
        }

        /// <summary>
        /// If a task faults or is cancelled, WaitAll throws AggregateException once everything has
        /// finished. The catch then reports true, since only completion matters for draining.
        /// </summary>
        private static bool WaitForTasksBounded(Task[] tasks, TimeSpan configuredTimeout)
        {
            var pending = (tasks ?? Array.Empty<Task>()).Where(task => task is not null && !task.IsCompleted).ToArray();
            if (pending.Length == 0) return true;
            try { return Task.WaitAll(pending, NormalizeDrainTimeout(configuredTimeout)); }
            catch (AggregateException) { return pending.All(task => task.IsCompleted); }
            catch { return false; }
        }

        /// <summary>
        /// The continuation fires after every captured task has ended, including faulted ones.
        /// ObserveTask keeps the failure from going unobserved.
        /// </summary>
        private static void DisposeCancellationWhenComplete(CancellationTokenSource cancellation, Task[] tasks)
        {
            _ = Task.WhenAll(tasks ?? Array.Empty<Task>()).ContinueWith(completed =>
            {
                ObserveTask(completed);
                try { cancellation.Dispose(); } catch { }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Reading Exception marks a faulted task as observed, so
        /// TaskScheduler.UnobservedTaskException is not raised for it.
        /// </summary>
        private static void ObserveTask(Task? task)
        {
            if (task is null || !task.IsFaulted) return;
            try { _ = task.Exception; } catch { }
        }

        /// <summary>
        /// For example, zero or a negative value becomes 1 ms, and 15 minutes becomes 10 minutes.
        /// </summary>
        private static TimeSpan NormalizeStageTimeout(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero) return TimeSpan.FromMilliseconds(1);
            return timeout > TimeSpan.FromMinutes(10) ? TimeSpan.FromMinutes(10) : timeout;
        }

        /// <summary>
        /// Zero or a negative value means no delay between attempts. Anything over 5 s is capped at
        /// 5 s.
        /// </summary>
        private static TimeSpan NormalizeRetryDelay(TimeSpan delay)
        {
            if (delay <= TimeSpan.Zero) return TimeSpan.Zero;
            return delay > TimeSpan.FromSeconds(5) ? TimeSpan.FromSeconds(5) : delay;
        }

        /// <summary>
        /// For example, 0 becomes 1 ms and 3 s becomes 2 s, which bounds how long Stop can block
        /// per wait.
        /// </summary>
        private static TimeSpan NormalizeDrainTimeout(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero) return TimeSpan.FromMilliseconds(1);
            return timeout > TimeSpan.FromSeconds(2) ? TimeSpan.FromSeconds(2) : timeout;
        }

        /// <summary>
        /// Only the engine's first failure detail is copied, with each missing field replaced by a
        /// generic fallback.
        /// </summary>
        private static void CopyScanFailure(UsbScanResult target, string filePath, Models.ScanResult source)
        {
            var first = source.FailureDetails?.FirstOrDefault();
            target.AddFailureDetail(
                first?.FilePath ?? filePath,
                first?.Stage ?? "Analysis",
                first?.Code ?? "CoverageIncomplete",
                first?.Message ?? "ScanEngine did not complete analysis; the file was not counted as scanned.");
        }

        /// <summary>
        /// Depth-first walk, since the variable named queue is a Stack. Every limit ends the walk
        /// with one recorded failure, and partial results already collected stay in collector.
        /// </summary>
        private static void EnumerateSafely(string root, List<string> collector, UsbScanResult result, int fileLimit, int fileProbeLimit, int directoryLimit, CancellationToken token)
        {
            // A file limit of zero is allowed, so the first eligible file is reported as
            // FileLimitReached. The other two limits are at least one.
            fileLimit = Math.Max(0, fileLimit);
            fileProbeLimit = Math.Max(1, fileProbeLimit);
            directoryLimit = Math.Max(1, directoryLimit);
            var queue = new Stack<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            queue.Push(root);
            var directoryLimitReported = false;
            while (queue.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var dir = queue.Pop();
                // Paths are compared case-insensitively, so a directory reached twice is visited
                // once.
                if (!visited.Add(dir)) continue;
                // Checked when a directory is popped. With a limit of 2, popping a third distinct
                // directory records DirectoryLimitReached and stops the walk.
                if (visited.Count > directoryLimit)
                {
                    result.EnumerationFailures++;
                    result.AddFailureDetail(dir, "Enumeration", "DirectoryLimitReached",
                        $"USB directory traversal reached the bounded {directoryLimit} directory limit.");
                    break;
                }
                try
                {
                    foreach (var candidatePath in Directory.EnumerateFiles(dir))
                    {
                        token.ThrowIfCancellationRequested();
                        // FilesExamined lives on the result, so this count spans every directory
                        // of the walk. Reaching the limit ends the whole enumeration, not just
                        // this directory.
                        if (result.FilesExamined >= fileProbeLimit)
                        {
                            result.EnumerationFailures++;
                            result.AddFailureDetail(candidatePath, "Enumeration", "FileProbeLimitReached",
                                $"USB file discovery reached the bounded {fileProbeLimit} examined-file limit; additional candidates were not inspected.");
                            return;
                        }
                        result.FilesExamined++;
                        FileAttributes attributes;
                        try
                        {
                            attributes = File.GetAttributes(candidatePath);
                            // Reparse-point files are recorded as enumeration failures and never
                            // admitted.
                            if ((attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                result.EnumerationFailures++;
                                result.AddFailureDetail(candidatePath, "Enumeration", "ReparsePointSkipped", "A reparse-point file was not followed during removable-media scanning.");
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            result.EnumerationFailures++;
                            result.AddFailureDetail(candidatePath, "Enumeration", "AttributeReadFailed", ex.GetBaseException().Message);
                            continue;
                        }

                        // Files rejected here are dropped without any failure detail, but they
                        // still count toward FilesExamined.
                        var admission = BoundedFileAdmission.Inspect(candidatePath);
                        if (!admission.ShouldScan) continue;

                        // Checked before adding, so collector never holds more than fileLimit
                        // paths.
                        if (collector.Count >= fileLimit)
                        {
                            result.EnumerationFailures++;
                            result.AddFailureDetail(candidatePath, "Enumeration", "FileLimitReached",
                                $"USB file traversal exceeded the bounded {fileLimit} eligible-file limit; additional files were not scanned.");
                            return;
                        }
                        collector.Add(candidatePath);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result.EnumerationFailures++;
                    result.AddFailureDetail(dir, "Enumeration", ex.GetType().Name, ex.GetBaseException().Message);
                }
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // Reparse-point directories are never pushed, so the walk does not
                            // follow them to another location.
                            if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                            {
                                result.EnumerationFailures++;
                                result.AddFailureDetail(sub, "Enumeration", "ReparsePointSkipped", "A reparse-point directory was not followed during removable-media scanning.");
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            result.EnumerationFailures++;
                            result.AddFailureDetail(sub, "Enumeration", ex.GetType().Name, ex.GetBaseException().Message);
                            continue;
                        }
                        // Visited and pending directories share one budget. With a limit of 4096,
                        // 10 visited and 4086 pending, every further subdirectory is dropped, and
                        // this is reported only once per walk.
                        if (visited.Count + queue.Count >= directoryLimit)
                        {
                            if (!directoryLimitReported)
                            {
                                directoryLimitReported = true;
                                result.EnumerationFailures++;
                                result.AddFailureDetail(sub, "Enumeration", "DirectoryLimitReached",
                                    $"USB directory discovery reached the bounded {directoryLimit} scheduled-directory limit; additional branches were not scanned.");
                            }
                            continue;
                        }
                        queue.Push(sub);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result.EnumerationFailures++;
                    result.AddFailureDetail(dir, "Enumeration", ex.GetType().Name, ex.GetBaseException().Message);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // A second Dispose returns here without stopping again.
                if (_disposed) return;
                // Set before Stop so that IsScanLifecycleCurrent fails at once and manual scans
                // end too. Start then throws ObjectDisposedException.
                _disposed = true;
            }

            Stop();
        }

    }
}
