/*
 * Samples every running process on a timer, keeps a running mean and variance per process for CPU,
 * memory, handle and thread counts, and raises anomalies when a reading moves sharply away from
 * that baseline. Start installs a Timer whose callback, OnTick, passes each tick to a background
 * task that runs SampleAll and then records success or failure under _lock. A run generation
 * counter lets callbacks left over from an earlier Start, or from before a Stop, discard
 * themselves. Readiness comes from the sweep evidence (success count, failure streak, age of the
 * last success), and WaitForInitialSweep blocks on the same monitor that sweep recording pulses.
 * Each anomaly passes through BehaviorTelemetryGate, which suppresses repeats of the same
 * PID/start-time/metric signal within a cooldown and caps warning log lines per minute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Core.Protection;
using Quarivio.Core.Reliability;

namespace Quarivio.Core
{
    /// <summary>
    /// Call Start before relying on readiness. Stop and Dispose can be called from any thread, and
    /// Dispose ends sampling permanently because Start then throws.
    /// </summary>
    public class BehaviorProfiler : IDisposable
    {
        /// <summary>
        /// Supplies the process snapshot for each sweep. SampleAll disposes every Process it
        /// returns, and a null return fails the sweep.
        /// </summary>
        private readonly System.Func<Process[]> _processProvider;
        /// <summary>
        /// Clock used only for readiness and sweep evidence; anomaly timestamps and CPU sample
        /// times read DateTime.UtcNow directly. It is always read through GetUtcNow, which falls
        /// back to the system clock if it throws.
        /// </summary>
        private readonly System.Func<System.DateTime> _utcNow;
        private System.Threading.Timer _scanTimer;
        private volatile bool _running;
        /// <summary>
        /// Set once by Dispose, after which Start throws ObjectDisposedException.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Holds 1 from the moment OnTick claims the slot until the sweep task's finally block
        /// clears it, so at most one sweep runs at a time.
        /// </summary>
        private int _sampling;                       // reentrancy guard for SampleAll
        /// <summary>
        /// Incremented by every Start and every Stop. Timer callbacks carry the value current when
        /// their timer was created, and every state update compares against it, so work from a
        /// superseded run is dropped.
        /// </summary>
        private long _runGeneration;
        private long _successfulSweepCount;
        /// <summary>
        /// A tick value of 0 means no such sweep yet, and FromUtcTicks reports it as null.
        /// </summary>
        private long _lastSuccessfulSweepUtcTicks;
        private long _lastSweepAttemptUtcTicks;
        /// <summary>
        /// Reset to 0 by each successful sweep; any nonzero value makes the profiler not ready.
        /// </summary>
        private int _consecutiveSweepFailures;
        private string _lastRuntimeError;
        /// <summary>
        /// Lower bound of the readiness freshness window. The active window is the larger of this
        /// and three sample intervals.
        /// </summary>
        private static readonly TimeSpan MinimumFreshnessWindow = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Largest timeout WaitForInitialSweep accepts.
        /// </summary>
        private static readonly TimeSpan MaximumInitialSweepWait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Profiles keyed by PID. An entry is replaced when the PID reports a different start time,
        /// and removed once a completed sweep no longer lists the PID.
        /// </summary>
        private readonly ConcurrentDictionary<int, ProcessProfile> _profiles = new ConcurrentDictionary<int, ProcessProfile>();
        private readonly ConcurrentQueue<BehaviorAnomaly> _recentAnomalies = new ConcurrentQueue<BehaviorAnomaly>();
        /// <summary>
        /// Guards the timer, the running flag and the sweep evidence, and is also the monitor that
        /// WaitForInitialSweep waits on.
        /// </summary>
        private readonly object _lock = new object();
        private readonly BehaviorTelemetryGate _telemetryGate = new BehaviorTelemetryGate();
        /// <summary>
        /// Cap on the recent-anomaly queue; the oldest entries are trimmed after each enqueue.
        /// </summary>
        private const int MaxAnomalies = 500;
        /// <summary>
        /// MaxValue until Start sets it, so before the first Start no process counts as having
        /// started after the profiler.
        /// </summary>
        private System.DateTime _profilerStartedAt = System.DateTime.MaxValue;
        /// <summary>
        /// Set by ResetRuntimeEvidenceLocked; the maximum age the last successful sweep may have
        /// while the profiler still counts as ready.
        /// </summary>
        private TimeSpan _activeFreshnessWindow = MinimumFreshnessWindow;

        /// <summary>
        /// Z-score thresholds per metric. A reading must also exceed the absolute minimum change in
        /// IsMaterialDeviation to count as an anomaly.
        /// </summary>
        public double CpuAnomalyThreshold { get; set; } = 3.0;
        public double MemoryAnomalyThreshold { get; set; } = 3.5;
        public double HandleAnomalyThreshold { get; set; } = 4.0;
        /// <summary>
        /// Read once by Start, so a change takes effect on the next Start.
        /// </summary>
        public TimeSpan SampleInterval { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Number of readings a metric's baseline must hold before it can raise anomalies; earlier
        /// readings only train the baseline.
        /// </summary>
        private const int MinimumSamplesForZScore = 20;

        /// <summary>
        /// Raised synchronously on the sweep's worker thread, and any exception from a handler is
        /// swallowed.
        /// </summary>
        public event EventHandler<BehaviorAnomaly> AnomalyDetected;

        public bool IsRunning => _running;
        internal bool SamplingTimerActive
        {
            get
            {
                lock (_lock)
                {
                    return _scanTimer != null;
                }
            }
        }
        /// <summary>
        /// Evaluated against the clock at the moment of the read.
        /// </summary>
        public bool RuntimeReady => CaptureRuntimeHealth().RuntimeReady;
        public long SuccessfulSweepCount
        {
            get
            {
                lock (_lock)
                {
                    return _successfulSweepCount;
                }
            }
        }
        public DateTime? LastSuccessfulSweepUtc
        {
            get
            {
                lock (_lock)
                {
                    return FromUtcTicks(_lastSuccessfulSweepUtcTicks);
                }
            }
        }
        public DateTime? LastSweepAttemptUtc
        {
            get
            {
                lock (_lock)
                {
                    return FromUtcTicks(_lastSweepAttemptUtcTicks);
                }
            }
        }
        public int ConsecutiveSweepFailures
        {
            get
            {
                lock (_lock)
                {
                    return _consecutiveSweepFailures;
                }
            }
        }
        public string LastRuntimeError
        {
            get
            {
                lock (_lock)
                {
                    return _lastRuntimeError;
                }
            }
        }

        public BehaviorProfiler()
            : this(() => Process.GetProcesses(), () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// A null clock falls back to the system UTC clock, while a null process provider is
        /// rejected.
        /// </summary>
        internal BehaviorProfiler(System.Func<Process[]> processProvider, System.Func<System.DateTime> utcNow)
        {
            _processProvider = processProvider ?? throw new System.ArgumentNullException(nameof(processProvider));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Copies every field under one lock so the snapshot is consistent, and judges readiness
        /// against a clock value read just before taking the lock.
        /// </summary>
        public BehaviorProfilerRuntimeSnapshot CaptureRuntimeHealth()
        {
            DateTime evaluatedAt = GetUtcNow();
            lock (_lock)
            {
                return new BehaviorProfilerRuntimeSnapshot(
                    _running,
                    _scanTimer != null,
                    _successfulSweepCount,
                    FromUtcTicks(_lastSuccessfulSweepUtcTicks),
                    FromUtcTicks(_lastSweepAttemptUtcTicks),
                    _consecutiveSweepFailures,
                    _lastRuntimeError,
                    IsRuntimeReadyLocked(evaluatedAt));
            }
        }

        /// <summary>
        /// Returns true once the current run has a fresh successful sweep. Returns false when the
        /// run stops or restarts, when a first attempt is recorded without success, or when the
        /// timeout runs out. Waiting depends on RecordSweepSuccess, RecordSweepFailure,
        /// RecordStartupFailureLocked and Stop pulsing _lock. Example: with a 5 s timeout and a
        /// first sweep that fails after 1 s, the pulse wakes the wait and it returns false at once.
        /// </summary>
        public bool WaitForInitialSweep(TimeSpan timeout)
        {
            // Timeouts above ten seconds throw instead of blocking the caller for long.
            if (timeout < TimeSpan.Zero || timeout > MaximumInitialSweepWait)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            // Measures the wait with a monotonic stopwatch, independent of the injected clock.
            Stopwatch infrastructureWait = Stopwatch.StartNew();
            lock (_lock)
            {
                if (!_running || _scanTimer == null)
                {
                    return false;
                }

                // Captures the run being waited for. A Stop or a restart during the wait changes
                // the counter, and the wait then returns false.
                long generation = Interlocked.Read(ref _runGeneration);
                while (true)
                {
                    if (!_running || _scanTimer == null || generation != Interlocked.Read(ref _runGeneration))
                    {
                        return false;
                    }

                    if (IsRuntimeReadyLocked(GetUtcNow()))
                    {
                        return true;
                    }

                    // Once a sweep attempt has been recorded without readiness, waiting
                    // longer cannot change the outcome of the first sweep.
                    if (_lastSweepAttemptUtcTicks > 0)
                    {
                        return false;
                    }

                    // Recomputed on each pass because Monitor.Wait wakes on any pulse, not only
                    // when the timeout expires.
                    TimeSpan remaining = timeout - infrastructureWait.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        return false;
                    }

                    // Releases _lock while waiting, so sweep recording can acquire it and pulse.
                    Monitor.Wait(_lock, remaining);
                }
            }
        }

        /// <summary>
        /// Does nothing if already running. Throws if disposed, or if SampleInterval is not
        /// positive or is longer than the largest period Timer accepts (4294967294 ms).
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running && _scanTimer != null) return;
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(BehaviorProfiler));
                }
                var interval = SampleInterval;
                if (interval <= TimeSpan.Zero || double.IsNaN(interval.TotalMilliseconds) || interval.TotalMilliseconds > 4294967294.0)
                {
                    throw new ArgumentOutOfRangeException(nameof(SampleInterval));
                }
                // Clears a half-set state, where only one of the timer and the running flag was
                // set, before a new timer is created.
                var staleTimer = _scanTimer;
                _scanTimer = null;
                _running = false;
                try
                {
                    staleTimer?.Dispose();
                }
                catch
                {
                    // The generation advances below, so any callback already
                    // dequeued by an old timer is ignored.
                }
                // Local wall-clock time. It is compared later with Process.StartTime, which is
                // also local, to pick out processes that started after this Start.
                _profilerStartedAt = System.DateTime.Now;
                // Every callback of the new timer carries this generation as its state.
                long generation = Interlocked.Increment(ref _runGeneration);
                // Clears evidence from any earlier run so readiness must be earned again, and
                // sizes the freshness window from this interval.
                ResetRuntimeEvidenceLocked(interval);
                Timer timer = null;
                try
                {
                    // Created disabled so that _scanTimer and _running are set before any callback
                    // can run. Change then fires the first tick immediately and repeats every
                    // interval.
                    timer = new Timer(OnTick, generation, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    _scanTimer = timer;
                    _running = true;
                    timer.Change(TimeSpan.Zero, interval);
                    try
                    {
                        EventLogger.Instance.Info("BehaviorProfiler", "Started");
                    }
                    catch
                    {
                        // The sampling timer and readiness contract have already been installed.
                        // Preserve them if startup-event forwarding is unavailable.
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Leaves the profiler stopped, records the failure as one consecutive failure,
                    // and then rethrows.
                    _scanTimer = null;
                    _running = false;
                    RecordStartupFailureLocked(ex);
                    try
                    {
                        timer?.Dispose();
                    }
                    catch
                    {
                        // Startup failure is retained as observable runtime degradation; calling
                        // Start again recreates the timer and creates a new readiness generation.
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Advances the generation and wakes waiters under the lock, then disposes the timer
        /// outside the lock. Does nothing when already stopped.
        /// </summary>
        public void Stop()
        {
            Timer timer;
            lock (_lock)
            {
                if (!_running && _scanTimer == null) return;
                _running = false;
                Interlocked.Increment(ref _runGeneration);
                timer = _scanTimer;
                _scanTimer = null;
                Monitor.PulseAll(_lock);
                try { EventLogger.Instance.Info("BehaviorProfiler", "Stopped"); } catch { }
            }
            try
            {
                timer?.Dispose();
            }
            catch
            {
                // Stop has already shut down the generation; a racing timer callback observes
                // the generation change and exits before touching new profiler state.
            }
        }

        /// <summary>
        /// Drops ticks from old generations and ticks that arrive while a sweep is still running.
        /// Any other tick queues one sweep on the thread pool, so process enumeration does not hold
        /// the timer thread.
        /// </summary>
        private void OnTick(object state)
        {
            if (!(state is long generation) || !IsCurrentGeneration(generation))
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _sampling, 1, 0) != 0) return; // previous tick still sampling
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        SampleAll(generation);
                        RecordSweepSuccess(generation);
                    }
                    catch (Exception ex)
                    {
                        RecordSweepFailure(generation, ex);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _sampling, 0);
                        // Ticks of a newer generation that arrived while this sweep held the
                        // sampling slot were dropped; run the current generation immediately.
                        long currentGeneration = Interlocked.Read(ref _runGeneration);
                        // Example: generation 3 is still sweeping when Stop and Start move the
                        // counter to 5. Generation 5's immediate tick finds the slot taken and is
                        // dropped, so when sweep 3 finishes it calls OnTick(5) directly.
                        if (_running && currentGeneration != generation)
                        {
                            OnTick(currentGeneration);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Task.Run could not queue the work, so the slot is released for later ticks and
                // the failure is recorded.
                Interlocked.Exchange(ref _sampling, 0);
                RecordSweepFailure(generation, ex);
            }
        }

        /// <summary>
        /// Runs one sweep for the given generation. It reads every process, creates or replaces its
        /// profile, passes each reading to AnalyzeMetric, and then drops profiles whose PIDs were
        /// not listed. Throws when the provider returns null, or when eligible processes existed
        /// but no metric could be read; OnTick records either case as a sweep failure.
        /// </summary>
        private void SampleAll(long generation)
        {
            if (!IsCurrentGeneration(generation))
            {
                return;
            }

            Process[] procs = _processProvider();
            if (procs == null)
            {
                throw new InvalidOperationException("The process telemetry provider returned no collection.");
            }

            // A failure in the zero-trust sweep hook is ignored, so it cannot fail process
            // sampling.
            try { ZeroTrustObserver.BeginSweep(); } catch { }
            // Collects PIDs before the self and exit checks, so the profile of an exited but still
            // listed PID survives until a later sweep no longer lists it.
            var seen = new HashSet<int>();
            bool staleSnapshotRejected = false;
            // Counts processes that passed the self and exit checks; compared with
            // successfulMetricReadings to detect a sweep that read nothing.
            int eligibleProcesses = 0;
            int successfulMetricReadings = 0;
            foreach (Process p in procs)
            {
                if (p is null)
                {
                    continue;
                }

                // Once the run changes mid-enumeration, the rest of the snapshot is only disposed.
                // The flag then skips both the failure check and the profile cleanup.
                if (!IsCurrentGeneration(generation))
                {
                    staleSnapshotRejected = true;
                    try { p.Dispose(); } catch { }
                    continue;
                }

                try
                {
                    int pid = p.Id;
                    seen.Add(pid);

                    // Skip our own processes before a profile is ever created for them.
                    if (SelfTrust.IsSelfProcess(pid))
                    {
                        continue;
                    }

                    // HasExited can throw for transient state. A process that cannot
                    // expose stable timing is skipped, because reusing an existing
                    // profile would recreate the pid/start reuse race.
                    bool exited;
                    try { exited = p.HasExited; } catch { continue; }
                    if (exited)
                    {
                        continue;
                    }
                    eligibleProcesses++;

                    bool firstSighting = false;
                    // MinValue when the start time cannot be read; such a profile is never
                    // replaced on a start-time mismatch.
                    DateTime observedStart = SafeStartTime(p);
                    // firstSighting becomes true only when the factory runs to add a new profile
                    // for this PID.
                    var profile = _profiles.GetOrAdd(pid, _ =>
                    {
                        firstSighting = true;
                        return new ProcessProfile
                        {
                            Pid = pid,
                            Name = TryGetName(p),
                            Started = observedStart
                        };
                    });
                    if (!firstSighting &&
                        observedStart != DateTime.MinValue &&
                        profile.Started != DateTime.MinValue &&
                        profile.Started != observedStart)
                    {
                        // Windows immediately reuses process ids. If an established pid now has a
                        // different creation time, its old Welford history and versioned telemetry
                        // identity describe a different process. Atomically replace that exact
                        // profile instance before sampling; TryUpdate prevents concurrent
                        // creation/removal races from overwriting a newer replacement.
                        var replacement = new ProcessProfile
                        {
                            Pid = pid,
                            Name = TryGetName(p),
                            Started = observedStart
                        };
                        if (_profiles.TryUpdate(pid, replacement, profile))
                        {
                            profile = replacement;
                            firstSighting = true;
                        }
                    }
                    if (firstSighting)
                    {
                        // Baseline processes must never trigger the zero-trust execution layer.
                        // _profilerStartedAt is only set by Start(); seeding it from
                        // the first profiled process would make every baseline PID
                        // look "pre-armed".
                        bool isPostStartProcess = profile.Started > _profilerStartedAt;
                        if (isPostStartProcess)
                        {
                            string exePath = null;
                            // MainModule can throw for protected or exiting processes, and without
                            // a path the process is not reported.
                            try { exePath = p.MainModule?.FileName; } catch { }
                            if (!string.IsNullOrEmpty(exePath))
                            {
                                EngineBreaker.Run(
                                    "SOTA.ZeroTrust.ObserveExec",
                                    () => ZeroTrustObserver.OnNewProcess(exePath, pid));
                            }
                        }
                    }

                    // Wall-clock time paired with the CPU total read on the next line, forming the
                    // sample used for the next CPU delta.
                    DateTime sampledAt = DateTime.UtcNow;
                    try
                    {
                        double cpu = p.TotalProcessorTime.TotalMilliseconds;
                        successfulMetricReadings++;
                        // The first readable CPU total only seeds the baseline, because a
                        // percentage needs a previous total. Example: 1,000 ms of CPU time over
                        // 5,000 ms elapsed on 4 processors gives 1000 / 5000 / 4 × 100 = 5%.
                        if (profile.HasCpuTotal &&
                            TryCalculateCpuPercent(
                                profile.LastCpuTotalMilliseconds,
                                profile.LastCpuSampleUtc,
                                cpu,
                                sampledAt,
                                Environment.ProcessorCount,
                                out double cpuPercent))
                        {
                            AnalyzeMetric(profile, "cpu", cpuPercent, profile.Cpu, CpuAnomalyThreshold);
                        }
                        profile.HasCpuTotal = true;
                        profile.LastCpuTotalMilliseconds = cpu;
                        profile.LastCpuSampleUtc = sampledAt;
                    }
                    catch
                    {
                        // An error reading CPU time (such as lack of permissions for a system process)
                        // must not be treated as "zero", which would poison the statistical baseline.
                        // The CPU baseline restarts after an unreadable reading because continuity
                        // across that unknown interval cannot be proven.
                        profile.HasCpuTotal = false;
                    }

                    // Counts every sighting of an eligible process, whether or not any metric
                    // could be read.
                    profile.Samples++;
                    if (!string.IsNullOrEmpty(profile.Name))
                    {
                        // Record a normal sighting for the predictive propagation
                        // analyzer's legitimate-execution baseline.
                        EngineBreaker.Run(
                            "SOTA.PredictProp.RecordNormal",
                            () => global::Quarivio.Core.Protection.PredictivePropagation.RecordNormalBehavior(
                                "proc:" + profile.Name));
                    }
                    try
                    {
                        // Working set converted from bytes to MiB.
                        double mem = p.WorkingSet64 / 1024.0 / 1024.0;
                        AnalyzeMetric(profile, "memory", mem, profile.Memory, MemoryAnomalyThreshold);
                        successfulMetricReadings++;
                    }
                    catch { }

                    try
                    {
                        int h = p.HandleCount;
                        AnalyzeMetric(profile, "handles", h, profile.Handles, HandleAnomalyThreshold);
                        successfulMetricReadings++;
                    } catch { }

                    try
                    {
                        // A null thread collection reads as zero threads.
                        int th = p.Threads != null ? p.Threads.Count : 0;
                        AnalyzeMetric(profile, "threads", th, profile.Threads, HandleAnomalyThreshold);
                        successfulMetricReadings++;
                    } catch { }
                }
                catch
                {
                    // A transient process race invalidates only that process. Never reuse
                    // a previously persisted profile for a pid whose start identity is unknown.
                    continue;
                }
                finally
                {
                    // Single-PID operations can spend hundreds of milliseconds. A generation
                    // change must therefore release this native process handle immediately
                    // instead of discarding the entire enumeration and leaking it.
                    try { p.Dispose(); } catch { }
                }
            }
            // A run change during the sweep returns without the failure check or pruning, so a
            // superseded sweep cannot remove profiles. RecordSweepSuccess then ignores it because
            // the generation no longer matches.
            if (staleSnapshotRejected || !IsCurrentGeneration(generation))
            {
                return;
            }
            // Example: 120 eligible processes whose reads all throw make a failed sweep, while a
            // sweep with zero eligible processes still succeeds.
            if (eligibleProcesses > 0 && successfulMetricReadings == 0)
            {
                throw new InvalidOperationException(
                    "The process provider enumerated " + eligibleProcesses.ToString() +
                    " eligible process(es), but no CPU, memory, handle, or thread telemetry could be read.");
            }

            // cleanup exited
            foreach (int k in _profiles.Keys.Where(k => !seen.Contains(k)).ToList())
                _profiles.TryRemove(k, out _);
        }

        /// <summary>
        /// Counts the sweep only if its run is still current. It then clears the failure streak and
        /// the error, sets both timestamps to the completion time, and wakes WaitForInitialSweep.
        /// </summary>
        private void RecordSweepSuccess(long generation)
        {
            DateTime completedAt = GetUtcNow();
            lock (_lock)
            {
                if (!_running || _scanTimer == null || generation != Interlocked.Read(ref _runGeneration))
                {
                    return;
                }
                // Saturates at long.MaxValue instead of wrapping to a negative value, which would
                // read as no sweeps.
                if (_successfulSweepCount < long.MaxValue)
                {
                    _successfulSweepCount++;
                }
                _lastSuccessfulSweepUtcTicks = completedAt.Ticks;
                _lastSweepAttemptUtcTicks = completedAt.Ticks;
                _consecutiveSweepFailures = 0;
                _lastRuntimeError = null;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Records a failed sweep for the current run: it extends the streak, saturating at
        /// int.MaxValue, stores the formatted error and wakes waiters. Logging happens afterwards,
        /// outside the lock.
        /// </summary>
        private void RecordSweepFailure(long generation, Exception exception)
        {
            DateTime failedAt = GetUtcNow();
            int failureCount;
            lock (_lock)
            {
                if (!_running || _scanTimer == null || generation != Interlocked.Read(ref _runGeneration))
                {
                    return;
                }
                if (_consecutiveSweepFailures < int.MaxValue)
                {
                    _consecutiveSweepFailures++;
                }
                failureCount = _consecutiveSweepFailures;
                _lastSweepAttemptUtcTicks = failedAt.Ticks;
                _lastRuntimeError = FormatRuntimeError(exception);
                Monitor.PulseAll(_lock);
            }

            // Retain evidence of the first and every power-of-two failure streak end-to-end.
            // A watchdog heartbeat is not a substitute for telemetry freshness, but neither is
            // a swallowed sweep exception the only trace of an impairment.
            if (failureCount == 1 || (failureCount & (failureCount - 1)) == 0)
            {
                // Logged streak lengths are 1, 2, 4, 8, 16 and so on; failures 3, 5, 6 and 7 are
                // recorded but not logged.
                try
                {
                    EventLogger.Instance.Warning(
                        "BehaviorProfiler",
                        "Process telemetry sweep failed " + failureCount.ToString() +
                        " consecutive time(s): " + FormatRuntimeError(exception));
                }
                catch
                {
                    // Failure evidence must never crash the sampling engine.
                }
            }
        }

        /// <summary>
        /// Called under _lock from Start's failure path. It marks an attempt with one failure, so
        /// readiness stays false and WaitForInitialSweep returns false.
        /// </summary>
        private void RecordStartupFailureLocked(Exception exception)
        {
            DateTime failedAt = GetUtcNow();
            _lastSweepAttemptUtcTicks = failedAt.Ticks;
            _consecutiveSweepFailures = 1;
            _lastRuntimeError = "Sampling timer startup failed: " + FormatRuntimeError(exception);
            Monitor.PulseAll(_lock);
        }

        /// <summary>
        /// Example: a 5 s interval gives max(15 s, 15 s) = 15 s, and a 10 s interval gives 30 s.
        /// Either window tolerates about two missed ticks before the last success goes stale.
        /// </summary>
        private void ResetRuntimeEvidenceLocked(TimeSpan interval)
        {
            _successfulSweepCount = 0;
            _lastSuccessfulSweepUtcTicks = 0;
            _lastSweepAttemptUtcTicks = 0;
            _consecutiveSweepFailures = 0;
            _lastRuntimeError = null;
            long windowTicks = Math.Max(MinimumFreshnessWindow.Ticks, interval.Ticks * 3L);
            _activeFreshnessWindow = TimeSpan.FromTicks(windowTicks);
        }

        /// <summary>
        /// Ready means the timer is installed, at least one sweep has succeeded, the latest attempt
        /// did not fail, and the last success falls within the freshness window. A last success
        /// stamped in the future counts as age zero.
        /// </summary>
        private bool IsRuntimeReadyLocked(DateTime now)
        {
            if (!_running ||
                _scanTimer == null ||
                _successfulSweepCount <= 0 ||
                _consecutiveSweepFailures != 0 ||
                _lastSuccessfulSweepUtcTicks <= 0)
            {
                return false;
            }
            DateTime lastSuccess = new DateTime(_lastSuccessfulSweepUtcTicks, DateTimeKind.Utc);
            TimeSpan age = now - lastSuccess;
            if (age < TimeSpan.Zero)
            {
                age = TimeSpan.Zero;
            }
            return age <= _activeFreshnessWindow;
        }

        /// <summary>
        /// Fails for any older generation after a Stop or restart, and for every generation while
        /// stopped.
        /// </summary>
        private bool IsCurrentGeneration(long generation)
        {
            return _running && generation == Interlocked.Read(ref _runGeneration);
        }

        /// <summary>
        /// Normalizes the injected clock to UTC: Local values are converted, and Unspecified values
        /// are relabelled as UTC without shifting.
        /// </summary>
        private DateTime GetUtcNow()
        {
            System.DateTime now;
            try
            {
                now = _utcNow();
            }
            catch
            {
                now = DateTime.UtcNow;
            }
            if (now.Kind == DateTimeKind.Local)
            {
                return now.ToUniversalTime();
            }
            if (now.Kind == DateTimeKind.Unspecified)
            {
                return DateTime.SpecifyKind(now, DateTimeKind.Utc);
            }
            return now;
        }

        private static System.DateTime? FromUtcTicks(long ticks)
        {
            if (ticks <= 0)
            {
                return null;
            }
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Builds "Type: message", appends the innermost exception when it differs, flattens the
        /// text to one line and cuts it to 512 characters.
        /// </summary>
        private static string FormatRuntimeError(Exception exception)
        {
            if (exception == null)
            {
                return "Unknown telemetry sampling error";
            }
            string value = exception.GetType().Name + ": " + exception.Message;
            Exception baseException = exception.GetBaseException();
            if (!object.ReferenceEquals(baseException, exception))
            {
                value += " (" + baseException.GetType().Name + ": " + baseException.Message + ")";
            }

            // Keep operator diagnostics bounded and single-line even when provider
            // exception text is unusually large.
            value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            const int maximumLength = 512;
            return value.Length <= maximumLength ? value : value.Substring(0, maximumLength);
        }

        /// <summary>
        /// Scores the reading against the baseline before adding it, so a spike is judged against
        /// history that excludes it. An anomaly needs MinimumSamplesForZScore prior readings, a
        /// material deviation and a pass through the telemetry gate; accepted anomalies are queued,
        /// raised as an event and logged within the per-minute cap. Negative, NaN and infinite
        /// readings are skipped and never added to the baseline.
        /// </summary>
        private void AnalyzeMetric(ProcessProfile profile, string name, double value, WelfordStat stat, double threshold)
        {
            if (profile == null || stat == null || string.IsNullOrEmpty(name) ||
                double.IsNaN(value) || double.IsInfinity(value) || value < 0)
            {
                return;
            }
            if (stat.Count >= MinimumSamplesForZScore)
            {
                double z = stat.ZScore(value);
                double absoluteDelta = Math.Abs(value - stat.Mean);
                DateTime observedAt = DateTime.UtcNow;
                // Including the start-time ticks keeps this signal separate from a later process
                // that reuses the same PID.
                string signalKey = profile.Pid.ToString() + ":" + profile.Started.Ticks.ToString() + ":" + name;
                if (IsMaterialDeviation(name, value, stat.Mean, z, threshold) &&
                    _telemetryGate.ShouldPublish(signalKey, Math.Abs(z), absoluteDelta, observedAt))
                {
                    var anomaly = new BehaviorAnomaly
                    {
                        Pid = profile.Pid,
                        ProcessName = profile.Name,
                        Metric = name,
                        Value = value,
                        Mean = stat.Mean,
                        StdDev = stat.StdDev,
                        ZScore = z,
                        DetectedAt = observedAt,
                        Description = $"{profile.Name} pid {profile.Pid}: {name} z-score {z:F2}"
                    };
                    _recentAnomalies.Enqueue(anomaly);
                    // Drops the oldest entries until at most MaxAnomalies remain.
                    while (_recentAnomalies.Count > MaxAnomalies && _recentAnomalies.TryDequeue(out _))
                    { }

                    try { AnomalyDetected?.Invoke(this, anomaly); } catch { }
                    // The queue and the event always receive the anomaly; only the log line is
                    // rate-limited, and the suppressed count the gate reports is appended to it.
                    if (_telemetryGate.TryReserveWarning(observedAt, out int suppressedWarnings))
                    {
                        try
                        {
                            string suppressionSummary = suppressedWarnings > 0
                                ? "; suppressed " + suppressedWarnings.ToString() +
                                  " additional warning log entries in the preceding rolling minute"
                                : string.Empty;
                            EventLogger.Instance.Warning("BehaviorProfiler", anomaly.Description + suppressionSummary);
                        }
                        catch
                        {
                            // Warning forwarding must never break behavioural sampling.
                        }
                    }
                }
            }
            // Runs for every valid reading, early or anomalous alike, so anomalous values also
            // move the baseline.
            stat.Update(value);
        }

        /// <summary>
        /// Turns two cumulative CPU-time readings into the average percentage of total machine
        /// capacity over the interval, capped at 100. Returns false when there is no previous
        /// sample, when the counter went backwards, or when the clock did not advance. Example:
        /// totals of 2,000 ms and 4,000 ms taken 1,000 ms apart on 2 processors give 2000 / 1000 /
        /// 2 × 100 = 100%.
        /// </summary>
        internal static bool TryCalculateCpuPercent(
            double previousTotalMilliseconds,
            DateTime previousSampleUtc,
            double currentTotalMilliseconds,
            DateTime currentSampleUtc,
            int processorCount,
            out double cpuPercent)
        {
            cpuPercent = 0;
            if (processorCount <= 0 || previousTotalMilliseconds < 0 ||
                currentTotalMilliseconds < previousTotalMilliseconds ||
                previousSampleUtc == DateTime.MinValue ||
                currentSampleUtc <= previousSampleUtc)
            {
                return false;
            }
            double elapsedMilliseconds = (currentSampleUtc - previousSampleUtc).TotalMilliseconds;
            if (elapsedMilliseconds <= 0)
            {
                return false;
            }
            double rawPercent = ((currentTotalMilliseconds - previousTotalMilliseconds) /
                elapsedMilliseconds / processorCount) * 100.0;
            if (double.IsNaN(rawPercent) || double.IsInfinity(rawPercent) || rawPercent < 0)
            {
                return false;
            }
            cpuPercent = Math.Min(100.0, rawPercent);
            return true;
        }

        /// <summary>
        /// Requires both a z-score at or above the threshold and an absolute change large enough
        /// for the metric, so a near-flat baseline cannot flag a trivial change. Only increases
        /// pass, because a negative z-score is below any positive threshold.
        /// </summary>
        internal static bool IsMaterialDeviation(
            string metric, double value, double mean, double zScore, double zThreshold)
        {
            if (string.IsNullOrEmpty(metric) || double.IsNaN(value) || double.IsInfinity(value) ||
                double.IsNaN(mean) || double.IsInfinity(mean) ||
                double.IsNaN(zScore) || double.IsInfinity(zScore) ||
                double.IsNaN(zThreshold) || double.IsInfinity(zThreshold) ||
                zThreshold <= 0 || value < 0 || zScore < zThreshold)
            {
                return false;
            }
            double absoluteDelta = Math.Abs(value - mean);
            double minimumDelta;
            switch (metric)
            {
                case "cpu":
                    // Ten CPU points is material on a desktop and avoids treating tiny
                    // sub-1% baseline noise as an operator-worthy 100% deviation.
                    minimumDelta = 10.0;
                    break;
                case "memory":
                    // Example: a 400 MiB mean needs a change of at least 80 MiB, while a 50 MiB
                    // mean needs the 32 MiB floor.
                    minimumDelta = Math.Max(32.0, Math.Abs(mean) * 0.20);
                    break;
                case "handles":
                    // Example: a mean of 1,000 handles needs a change of at least 250.
                    minimumDelta = Math.Max(32.0, Math.Abs(mean) * 0.25);
                    break;
                case "threads":
                    // Example: a 20-thread mean needs a change of 5, since 25% of 20 exceeds the
                    // floor of 4.
                    minimumDelta = Math.Max(4.0, Math.Abs(mean) * 0.25);
                    break;
                default:
                    // Applies to any metric name other than the four above.
                    minimumDelta = Math.Max(1.0, Math.Abs(mean) * 0.10);
                    break;
            }
            return absoluteDelta >= minimumDelta;
        }

        /// <summary>
        /// Returns "unknown" when the name cannot be read.
        /// </summary>
        private static string TryGetName(Process p)
        {
            try { return p.ProcessName; } catch { return "unknown"; }
        }

        /// <summary>
        /// MinValue marks an unreadable start time. That turns off PID-reuse detection for the
        /// process and never counts as starting after Start.
        /// </summary>
        private static DateTime SafeStartTime(Process p)
        {
            try { return p.StartTime; } catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// State for one PID/start-time pair, changed only by sweeps.
        /// </summary>
        private class ProcessProfile
        {
            public int Pid;
            public string Name;
            public DateTime Started;
            public int Samples;
            /// <summary>
            /// False until a readable CPU total is stored, and reset after an unreadable one so the
            /// next reading only re-seeds the baseline.
            /// </summary>
            public bool HasCpuTotal;
            public double LastCpuTotalMilliseconds;
            public DateTime LastCpuSampleUtc;
            public WelfordStat Cpu = new WelfordStat();
            public WelfordStat Memory = new WelfordStat();
            public WelfordStat Handles = new WelfordStat();
            public WelfordStat Threads = new WelfordStat();
        }

        /// <summary>
        /// Welford's online algorithm for single-pass mean and variance computation.
        /// </summary>
        private class WelfordStat
        {
            public long Count;
            public double Mean;
            /// <summary>
            /// Sum of squared deviations from the running mean, updated incrementally; Variance
            /// divides it by Count - 1.
            /// </summary>
            public double M2;
            /// <summary>
            /// Most recent value passed to Update.
            /// </summary>
            public double Last;

            /// <summary>
            /// Example: Update(10) then Update(20) moves Mean from 10 to 15; M2 grows by (20 - 10)
            /// × (20 - 15) = 50, so Variance is 50 and StdDev is about 7.07.
            /// </summary>
            public void Update(double x)
            {
                Count++;
                Last = x;
                double delta = x - Mean;
                Mean += delta / Count;
                double delta2 = x - Mean;
                M2 += delta * delta2;
            }

            /// <summary>
            /// Sample variance; zero until two values have been added.
            /// </summary>
            public double Variance => Count < 2 ? 0 : M2 / (Count - 1);
            public double StdDev => Math.Sqrt(Variance);

            /// <summary>
            /// Returns 0 for a near-constant baseline (standard deviation at most 0.0001), which
            /// can never reach a positive threshold.
            /// </summary>
            public double ZScore(double x)
            {
                if (StdDev <= 0.0001) return 0;
                return (x - Mean) / StdDev;
            }
        }

        /// <summary>
        /// Copies the queue into a new list, oldest anomaly first.
        /// </summary>
        public List<BehaviorAnomaly> GetRecentAnomalies() => _recentAnomalies.ToArray().ToList();

        /// <summary>
        /// Includes profiles of PIDs that exited but were still listed in the last sweep.
        /// </summary>
        public int ProfileCount => _profiles.Count;
        /// <summary>Number of materially identical anomaly observations suppressed by
        /// the PID/start-time/metric cooldown.</summary>
        public long SuppressedDuplicateAnomalies => _telemetryGate.SuppressedDuplicateCount;
        /// <summary>Number of anomaly warning log entries skipped by the rolling minute cap.</summary>
        public long SuppressedAnomalyWarningLogs => _telemetryGate.SuppressedWarningCount;

        /// <summary>
        /// Calls after the first do nothing, and any later Start throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Stop();
        }
    }

    /// <summary>
    /// Decides which anomaly signals get published. A repeat of the same key within
    /// DuplicateCooldown is suppressed unless it escalates, and warning log lines pass a sliding
    /// one-minute admission gate.
    /// </summary>
    internal sealed class BehaviorTelemetryGate
    {
        // The gate is deliberately finite: PID/start-time/metric signatures never become
        // an unbounded telemetry ledger. When full, the least recently seen entries are pruned.
        internal const int MaximumTrackedSignals = 2048;
        internal const int MaximumWarningsPerMinute = 20;
        /// <summary>
        /// A repeat arriving this long after the last publish of its key is published again,
        /// whatever its size.
        /// </summary>
        internal static readonly TimeSpan DuplicateCooldown = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Magnitudes and time of the last publish for one key, plus the time it was last seen,
        /// which pruning uses.
        /// </summary>
        private sealed class SignalState
        {
            internal DateTime LastEmittedUtc;
            internal DateTime LastSeenUtc;
            internal double AbsoluteZ;
            internal double AbsoluteDelta;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, SignalState> _signals =
            new Dictionary<string, SignalState>(StringComparer.Ordinal);
        private readonly SlidingWindowAdmissionGate _warningGate =
            new SlidingWindowAdmissionGate(MaximumWarningsPerMinute, TimeSpan.FromMinutes(1));
        private long _suppressedDuplicates;

        /// <summary>
        /// Returns true for a new key, or for a known key that is out of cooldown or has materially
        /// escalated, and stores the published magnitudes as the new reference. Invalid input and
        /// keys over 512 characters return false without being tracked. Example: after a publish at
        /// |z| 4 with delta 50, a repeat 30 s later at |z| 5 and delta 60 is suppressed, while |z|
        /// 6 or delta 100 would be published.
        /// </summary>
        internal bool ShouldPublish(string signalKey, double absoluteZ, double absoluteDelta, DateTime observedAtUtc)
        {
            if (string.IsNullOrEmpty(signalKey) ||
                signalKey.Length > 512 || double.IsNaN(absoluteZ) || double.IsInfinity(absoluteZ) ||
                absoluteZ < 0 || double.IsNaN(absoluteDelta) || double.IsInfinity(absoluteDelta) ||
                absoluteDelta < 0 || observedAtUtc == DateTime.MinValue)
            {
                return false;
            }
            // ToUniversalTime treats an Unspecified kind as local time when converting.
            observedAtUtc = observedAtUtc.ToUniversalTime();
            lock (_lock)
            {
                if (_signals.TryGetValue(signalKey, out SignalState state))
                {
                    // If the clock moves backward, clamp to the last seen time so the
                    // previously accepted state keeps governing the cooldown.
                    if (observedAtUtc < state.LastSeenUtc)
                    {
                        observedAtUtc = state.LastSeenUtc;
                    }
                    bool onCooldown = observedAtUtc >= state.LastEmittedUtc &&
                        observedAtUtc - state.LastEmittedUtc < DuplicateCooldown;
                    // When the stored delta is zero, only the z-score test can escalate, since
                    // doubling zero would let any delta pass.
                    bool materiallyEscalated = absoluteZ >= state.AbsoluteZ + 2.0 ||
                        (state.AbsoluteDelta > 0 && absoluteDelta >= state.AbsoluteDelta * 2.0);
                    // Updated even for suppressed repeats, so a repeating signal stays out of the
                    // least-recently-seen pruning.
                    state.LastSeenUtc = observedAtUtc;
                    if (onCooldown && !materiallyEscalated)
                    {
                        _suppressedDuplicates++;
                        return false;
                    }
                    state.LastEmittedUtc = observedAtUtc;
                    state.AbsoluteZ = absoluteZ;
                    state.AbsoluteDelta = absoluteDelta;
                    return true;
                }

                // Pruning happens only when a new key arrives and the ledger is full. Example: at
                // 2,048 keys, the 512 least recently seen are removed before the new key is added.
                if (_signals.Count >= MaximumTrackedSignals)
                {
                    // Remove the oldest 25% of tracked signals to keep the ledger bounded.
                    int removalCount = Math.Max(1, MaximumTrackedSignals / 4);
                    foreach (string key in _signals.OrderBy(pair => pair.Value.LastSeenUtc).Take(removalCount).Select(pair => pair.Key).ToList())
                    {
                        _signals.Remove(key);
                    }
                }
                _signals[signalKey] = new SignalState
                {
                    LastEmittedUtc = observedAtUtc,
                    LastSeenUtc = observedAtUtc,
                    AbsoluteZ = absoluteZ,
                    AbsoluteDelta = absoluteDelta
                };
                return true;
            }
        }

        /// <summary>
        /// Delegates to the sliding-window gate built with MaximumWarningsPerMinute over one
        /// minute.
        /// </summary>
        internal bool TryReserveWarning(DateTime observedAtUtc, out int priorSuppressed)
        {
            return _warningGate.TryReserve(observedAtUtc, out priorSuppressed);
        }

        internal long SuppressedDuplicateCount
        {
            get { lock (_lock) { return _suppressedDuplicates; } }
        }

        internal long SuppressedWarningCount
        {
            get { return _warningGate.SuppressedCount; }
        }

        /// <summary>
        /// Never exceeds MaximumTrackedSignals, because a full ledger is pruned before a key is
        /// added.
        /// </summary>
        internal int TrackedSignalCount
        {
            get { lock (_lock) { return _signals.Count; } }
        }
    }
}
