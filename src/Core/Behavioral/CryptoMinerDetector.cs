/*
 * Samples every running process on a timer and turns each process's growth in CPU time between
 * ticks into a percentage of the whole machine's capacity, keeping a short rolling window of
 * readings per PID. Once six or more readings average at least 70%, the process is scored on its
 * name, its command line, its CPU level and its signature, and a threat is raised when the score
 * reaches 50. Start and Stop each bump a generation counter, so work from a superseded run is
 * discarded rather than mixed into the new one. Sweep success and failure counters, guarded by
 * _lifecycleLock, feed the readiness check, and WaitForInitialSweep blocks on that same lock until
 * a sweep pulses it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using Quarivio.Core.ThreatIntel;
using Quarivio.Models;
using ThreatSeverity = Quarivio.Models.ThreatSeverity;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Cryptominer detection based on sustained CPU consumption.
    /// Detects sustained high-CPU processes that look like miners (known miner binaries,
    /// miner arguments in the command line, unsigned binaries).
    /// </summary>
    public sealed class CryptoMinerDetector : IDisposable
    {
        /// <summary>
        /// Keyed by PID. Each entry records its generation and the process start time, so a reused
        /// PID or an entry left by an earlier run is replaced rather than continued. The timer
        /// callback and Start/Stop both touch it.
        /// </summary>
        private readonly ConcurrentDictionary<int, MinerSample> _samples = new ConcurrentDictionary<int, MinerSample>();
        /// <summary>
        /// OnTick disposes every non-null Process this returns, whether or not it samples it.
        /// </summary>
        private readonly Func<Process[]> _processProvider;
        private readonly Func<DateTime> _utcNow;
        private readonly TimeSpan _tickInterval;
        /// <summary>
        /// PruneStale drops any sample not refreshed within this span, which removes processes that
        /// have exited.
        /// </summary>
        private readonly TimeSpan _windowSize = TimeSpan.FromMinutes(5);
        private readonly double _sustainedCpuThreshold = 70.0;
        /// <summary>
        /// Divisor for the CPU percentage. A process keeping one core fully busy on an 8-processor
        /// machine reads as 12.5%.
        /// </summary>
        private readonly int _processorCount = Math.Max(1, Environment.ProcessorCount);
        /// <summary>
        /// Guards the timer reference, generation changes and every sweep-health field. It is also
        /// the Monitor that WaitForInitialSweep waits on.
        /// </summary>
        private readonly object _lifecycleLock = new object();

        private Timer _timer;
        private int _running;
        /// <summary>
        /// Incremented by each Start and Stop. The timer carries its own generation as state, so a
        /// sweep whose value no longer matches abandons its results.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Holds 1 while a sweep is in progress, which makes overlapping timer callbacks return at
        /// once.
        /// </summary>
        private int _sampling;
        private bool _disposed;
        private long _successfulSweepCount;
        private long _lastSuccessfulSweepUtcTicks;
        private long _lastSweepAttemptUtcTicks;
        private int _consecutiveSweepFailures;
        private string _lastRuntimeError;
        /// <summary>
        /// Recomputed on each Start as the larger of 15 seconds and three tick intervals.
        /// </summary>
        private TimeSpan _freshnessWindow = MinimumFreshnessWindow;

        private static readonly TimeSpan MinimumFreshnessWindow = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan MaximumInitialSweepWait = TimeSpan.FromSeconds(10);

        public event EventHandler<ThreatInfo> ThreatDetected;
        public bool IsRunning
        {
            // Both conditions are needed: the flag alone can be set briefly before the timer is
            // attached, or left over after a startup failure.
            get { lock (_lifecycleLock) return Volatile.Read(ref _running) == 1 && _timer != null; }
        }

        /// <summary>
        /// Matched against the process name with ".exe" appended, ignoring case.
        /// </summary>
        private static readonly HashSet<string> KnownMinerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "xmrig.exe","xmrig-cuda.exe","xmrig-amd.exe","ccminer.exe","cgminer.exe","ethminer.exe",
            "phoenixminer.exe","claymore.exe","lolminer.exe","nbminer.exe","t-rex.exe","teamredminer.exe",
            "minerd.exe","cpuminer.exe","bfgminer.exe","nanominer.exe","gminer.exe","minexmr.exe","supportxmr.exe"
        };

        /// <summary>
        /// Each hint counts at most once, however often it appears in the command line.
        /// </summary>
        private static readonly string[] MinerArgHints = new[]
        {
            "--pool","stratum+tcp://","stratum+ssl://","xmr-stak","donate-level","--algo","--cuda","--opencl","--mining-pool"
        };

        public CryptoMinerDetector()
            : this(() => Process.GetProcesses(), () => DateTime.UtcNow, TimeSpan.FromSeconds(30))
        {
        }

        internal CryptoMinerDetector(
            Func<Process[]> processProvider,
            Func<DateTime> utcNow,
            TimeSpan tickInterval)
        {
            _processProvider = processProvider ?? throw new ArgumentNullException(nameof(processProvider));
            // A null clock falls back to the system clock. GetUtcNow also falls back to it if the
            // supplied clock throws.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            // The upper bound matches the largest period System.Threading.Timer accepts, so an
            // invalid interval fails here rather than later in Start.
            if (tickInterval <= TimeSpan.Zero
                || double.IsNaN(tickInterval.TotalMilliseconds)
                || tickInterval.TotalMilliseconds > uint.MaxValue - 1d)
            {
                throw new ArgumentOutOfRangeException(nameof(tickInterval));
            }

            _tickInterval = tickInterval;
        }

        public bool RuntimeReady => CaptureRuntimeHealth().RuntimeReady;

        public long SuccessfulSweepCount
        {
            get { lock (_lifecycleLock) return _successfulSweepCount; }
        }

        public DateTime? LastSuccessfulSweepUtc
        {
            get { lock (_lifecycleLock) return FromUtcTicks(_lastSuccessfulSweepUtcTicks); }
        }

        public DateTime? LastSweepAttemptUtc
        {
            get { lock (_lifecycleLock) return FromUtcTicks(_lastSweepAttemptUtcTicks); }
        }

        public int ConsecutiveSweepFailures
        {
            get { lock (_lifecycleLock) return _consecutiveSweepFailures; }
        }

        public string LastRuntimeError
        {
            get { lock (_lifecycleLock) return _lastRuntimeError; }
        }

        internal bool SamplingTimerActive
        {
            get { lock (_lifecycleLock) return _timer != null; }
        }

        /// <summary>
        /// The clock is read before the lock is taken. All fields are then read under a single
        /// acquisition, so the snapshot is internally consistent.
        /// </summary>
        public CryptoMinerRuntimeSnapshot CaptureRuntimeHealth()
        {
            var now = GetUtcNow();
            lock (_lifecycleLock)
            {
                return new CryptoMinerRuntimeSnapshot(
                    isRunning: Volatile.Read(ref _running) == 1,
                    timerActive: _timer != null,
                    successfulSweepCount: _successfulSweepCount,
                    lastSuccessfulSweepUtc: FromUtcTicks(_lastSuccessfulSweepUtcTicks),
                    lastSweepAttemptUtc: FromUtcTicks(_lastSweepAttemptUtcTicks),
                    consecutiveSweepFailures: _consecutiveSweepFailures,
                    lastRuntimeError: _lastRuntimeError,
                    runtimeReady: IsRuntimeReadyLocked(now));
            }
        }

        /// <summary>
        /// Returns true only after a sufficiently recent successful sweep of the same run. It
        /// returns false if the detector isn't running, is stopped or restarted during the wait,
        /// the first sweep fails, or the timeout expires. The timeout must lie between 0 and 10
        /// seconds.
        /// </summary>
        public bool WaitForInitialSweep(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero || timeout > MaximumInitialSweepWait)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            var elapsed = Stopwatch.StartNew();
            int generation;
            lock (_lifecycleLock)
            {
                if (Volatile.Read(ref _running) != 1 || _timer == null)
                {
                    return false;
                }

                generation = Volatile.Read(ref _generation);
                while (true)
                {
                    if (Volatile.Read(ref _running) != 1 || _timer == null || generation != Volatile.Read(ref _generation))
                    {
                        return false;
                    }

                    if (IsRuntimeReadyLocked(GetUtcNow()))
                    {
                        return true;
                    }

                    // An attempt was recorded but the detector still isn't ready, so the latest
                    // sweep failed or its success is stale. The call gives up instead of waiting
                    // for a later tick.
                    if (_lastSweepAttemptUtcTicks > 0)
                    {
                        return false;
                    }

                    var remaining = timeout - elapsed.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        return false;
                    }

                    // Waiting releases the lock. RecordSweepSuccess, RecordSweepFailure, Stop or a
                    // startup failure wakes it by pulsing, or the remaining time runs out. The
                    // loop re-checks every condition, because being woken does not by itself mean
                    // the detector is ready.
                    Monitor.Wait(_lifecycleLock, remaining);
                }
            }
        }

        /// <summary>
        /// Does nothing if already running. Otherwise it retires any timer still referenced, opens
        /// a new generation, clears health evidence and samples, and arms a new timer. Throws once
        /// the detector has been disposed.
        /// </summary>
        public void Start()
        {
            lock (_lifecycleLock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(CryptoMinerDetector));
                }

                if (Volatile.Read(ref _running) == 1 && _timer != null)
                {
                    return;
                }

                // Disposing any timer still referenced before a new generation begins keeps at
                // most one timer attached.
                var oldTimer = _timer;
                _timer = null;
                Volatile.Write(ref _running, 0);
                try { oldTimer?.Dispose(); } catch { }

                var generation = ++_generation;
                ResetRuntimeEvidenceLocked();
                _samples.Clear();
                Timer timer = null;
                try
                {
                    // The timer is created disarmed, and _timer and _running are published before
                    // Change arms it with a zero due time. The first callback, which may run at
                    // once on a pool thread, therefore sees a current run. Its RecordSweepSuccess
                    // still waits for this lock, so it records only after Start returns.
                    timer = new Timer(OnTick, generation, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    _timer = timer;
                    Volatile.Write(ref _running, 1);
                    timer.Change(TimeSpan.Zero, _tickInterval);
                }
                catch (Exception ex)
                {
                    _timer = null;
                    Volatile.Write(ref _running, 0);
                    // A failed start is recorded as one failure with the cause, so health queries
                    // can explain it; the exception is then rethrown.
                    RecordStartupFailureLocked(ex);
                    try { timer?.Dispose(); } catch { }
                    throw;
                }
            }

            // Logging runs outside the lock, and a logger failure cannot fail Start.
            try { Logging.EventLogger.Instance.Info("CryptoMinerDetector", "Started"); } catch { }
        }

        /// <summary>
        /// Bumping the generation invalidates any sweep already in flight, and PulseAll makes
        /// waiting callers return false. The timer is disposed outside the lock. A callback already
        /// running may finish, but the generation checks discard its work.
        /// </summary>
        public void Stop()
        {
            Timer timer;
            lock (_lifecycleLock)
            {
                Volatile.Write(ref _running, 0);
                _generation++;
                timer = _timer;
                _timer = null;
                _samples.Clear();
                Monitor.PulseAll(_lifecycleLock);
            }

            try { timer?.Dispose(); } catch { }
        }

        /// <summary>
        /// The flag is set under the lock, so a later Start throws. A second Dispose returns
        /// without calling Stop again.
        /// </summary>
        public void Dispose()
        {
            lock (_lifecycleLock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }

            Stop();
        }

        /// <summary>
        /// Lock-free check, repeated throughout a sweep so that a Stop or restart is noticed
        /// between processes.
        /// </summary>
        private bool IsRunCurrent(int generation)
        {
            return Volatile.Read(ref _running) == 1 && generation == Volatile.Read(ref _generation);
        }

        /// <summary>
        /// Runs one sweep for the generation passed as timer state: sample every process, update
        /// windows, evaluate suspects, then record success or failure.
        /// </summary>
        private void OnTick(object state)
        {
            if (!(state is int generation) || !IsRunCurrent(generation))
            {
                return;
            }

            // Skip the tick while a previous sweep is still running.
            if (Interlocked.CompareExchange(ref _sampling, 1, 0) != 0)
            {
                return;
            }

            var completed = false;
            try
            {
                var now = GetUtcNow();
                // Drops samples belonging to any other generation before sampling, so leftovers
                // from a previous run can't seed this run's deltas.
                PruneRetiredGenerationSamples(generation);
                var processes = _processProvider();
                if (processes == null)
                {
                    // A null collection counts as a failed sweep, not as an empty machine.
                    throw new InvalidOperationException("The process telemetry provider returned no collection.");
                }

                var stopped = false;
                var samplesObserved = 0;
                foreach (var p in processes)
                {
                    if (p == null)
                    {
                        continue;
                    }

                    // Once the run is no longer current, the remaining Process objects are still
                    // disposed but not read.
                    if (!IsRunCurrent(generation))
                    {
                        stopped = true;
                        try { p.Dispose(); } catch { }
                        continue;
                    }

                    int pid;
                    string name;
                    string path = string.Empty;
                    TimeSpan totalCpu;
                    DateTime processStart;
                    try
                    {
                        // All telemetry reads share one try block, so a process that exited or
                        // denies access is skipped alone. A failure reading MainModule only leaves
                        // the path empty. The outer finally disposes the Process on every path,
                        // including the continue.
                        try
                        {
                            pid = p.Id;
                            name = (p.ProcessName ?? string.Empty) + ".exe";
                            try { path = p.MainModule?.FileName ?? string.Empty; } catch { }
                            totalCpu = p.TotalProcessorTime;
                            processStart = p.StartTime;
                            // Counts processes whose identity and CPU time could be read. The
                            // check after the loop uses this count.
                            samplesObserved++;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    finally
                    {
                        try { p.Dispose(); } catch { }
                    }

                    if (pid <= 4)
                    {
                        continue;
                    }

                    // The baseline is the current CPU time, stamped with this tick's time. On
                    // first sight the wall delta is zero, so this tick only establishes the
                    // baseline.
                    var candidate = new MinerSample
                    {
                        Pid = pid,
                        Name = name,
                        Path = path,
                        FirstSeen = now,
                        ProcessStarted = processStart,
                        BaselineCpu = totalCpu,
                        LastCpu = totalCpu,
                        LastSampleAt = now,
                        Generation = generation
                    };

                    // If the stored sample belongs to another process start or another run (for
                    // example a reused PID), it is swapped for the candidate, compared against the
                    // instance just read. If another thread changed the entry in between, the
                    // stored value is used only if it matches this process; otherwise the process
                    // is skipped this tick.
                    var s = _samples.GetOrAdd(pid, candidate);
                    if (!IsSameProcessSample(s.ProcessStarted, s.Generation, processStart, generation))
                    {
                        if (_samples.TryUpdate(pid, candidate, s))
                        {
                            s = candidate;
                        }
                        else if (!_samples.TryGetValue(pid, out s) ||
                            !IsSameProcessSample(s.ProcessStarted, s.Generation, processStart, generation))
                        {
                            continue;
                        }
                    }

                    if (!IsRunCurrent(generation))
                    {
                        stopped = true;
                        continue;
                    }

                    // Example: over a 30 s interval on 4 processors, a CPU-time delta of 96 s
                    // gives 100 × 96 / (30 × 4) = 80%.
                    var cpuDelta = totalCpu - s.LastCpu;
                    var wallDelta = now - s.LastSampleAt;
                    s.LastCpu = totalCpu;
                    s.LastSampleAt = now;

                    // Skips a brand-new sample, whose wall delta is zero, and any interval too
                    // short to give a meaningful rate.
                    if (wallDelta.TotalSeconds <= 0.1)
                    {
                        continue;
                    }

                    // Per-process CPU as percentage of total capacity.
                    var percent = 100.0 * cpuDelta.TotalSeconds / (wallDelta.TotalSeconds * _processorCount);
                    // Clamping keeps each reading in the 0–100 range, so one odd counter value
                    // cannot push the average outside it.
                    if (percent < 0) percent = 0;
                    if (percent > 100) percent = 100;

                    s.RecentPercents.Enqueue(percent);
                    // Keeps the latest 11 readings, about five and a half minutes at the default
                    // 30 s tick.
                    while (s.RecentPercents.Count > 11)
                    {
                        s.RecentPercents.TryDequeue(out _);
                    }

                    // Six readings need at least seven sweeps of the same process, because the
                    // first only sets the baseline. At the default interval, that is three minutes
                    // before any evaluation.
                    if (s.RecentPercents.Count < 6)
                    {
                        continue;
                    }

                    // ToArray takes a snapshot of the queue before averaging.
                    var avg = s.RecentPercents.ToArray().Average();
                    if (avg < _sustainedCpuThreshold)
                    {
                        continue;
                    }

                    if (!IsRunCurrent(generation))
                    {
                        stopped = true;
                        continue;
                    }

                    // Confirmed: sustained 70%+ CPU. Build evidence.
                    EvaluateSuspect(s, avg, generation);
                }

                // A stopped or restarted run records neither success nor failure. The finally
                // block still removes this generation's samples.
                if (stopped || !IsRunCurrent(generation))
                {
                    return;
                }

                // A non-empty process list in which no process could be read is treated as a
                // failure, not a vacuous success.
                if (processes.Length > 0 && samplesObserved == 0)
                {
                    throw new InvalidOperationException(
                        $"The process provider returned {processes.Length} process object(s), but none yielded identity and CPU telemetry.");
                }

                // Pruning runs only after a full sweep, so every live process has just refreshed
                // its LastSampleAt.
                PruneStale(now);
                completed = true;
            }
            catch (Exception ex)
            {
                // The exception is recorded, not rethrown, so the timer keeps firing and later
                // sweeps can clear the failure streak.
                RecordSweepFailure(generation, ex);
            }
            finally
            {
                if (completed)
                {
                    RecordSweepSuccess(generation);
                }

                // If the run ended during this sweep, the samples it produced are discarded.
                if (!IsRunCurrent(generation))
                {
                    RemoveGenerationSamples(generation);
                }
                // The guard is released before checking for a newer generation, so the nested call
                // below can acquire it.
                Interlocked.Exchange(ref _sampling, 0);
                var currentGeneration = Volatile.Read(ref _generation);
                // If Start opened a new generation while this sweep held the guard, the new
                // timer's immediate first tick may have been rejected by the guard. Running it
                // here saves the new run from waiting a full interval for its first sweep.
                if (Volatile.Read(ref _running) == 1 && currentGeneration != generation)
                {
                    OnTick(currentGeneration);
                }
            }
        }

        /// <summary>
        /// Counts only for the current run with a timer attached. It sets both timestamps, clears
        /// the failure streak and wakes waiters.
        /// </summary>
        private void RecordSweepSuccess(int generation)
        {
            var now = GetUtcNow();
            lock (_lifecycleLock)
            {
                if (Volatile.Read(ref _running) != 1 || _timer == null || generation != Volatile.Read(ref _generation))
                {
                    return;
                }

                if (_successfulSweepCount < long.MaxValue)
                {
                    _successfulSweepCount++;
                }
                _lastSuccessfulSweepUtcTicks = now.Ticks;
                _lastSweepAttemptUtcTicks = now.Ticks;
                _consecutiveSweepFailures = 0;
                _lastRuntimeError = null;
                Monitor.PulseAll(_lifecycleLock);
            }
        }

        /// <summary>
        /// The failure counter saturates instead of overflowing. The last success time is left
        /// alone, but readiness stays false while the streak is non-zero.
        /// </summary>
        private void RecordSweepFailure(int generation, Exception exception)
        {
            var now = GetUtcNow();
            int failures;
            lock (_lifecycleLock)
            {
                if (Volatile.Read(ref _running) != 1 || _timer == null || generation != Volatile.Read(ref _generation))
                {
                    return;
                }

                if (_consecutiveSweepFailures < int.MaxValue)
                {
                    _consecutiveSweepFailures++;
                }
                failures = _consecutiveSweepFailures;
                _lastSweepAttemptUtcTicks = now.Ticks;
                _lastRuntimeError = FormatRuntimeError(exception);
                Monitor.PulseAll(_lifecycleLock);
            }

            // Warns on the 1st, 2nd, 4th, 8th and later power-of-two failures, so a long outage
            // logs only a logarithmic number of warnings.
            if (failures == 1 || (failures & (failures - 1)) == 0)
            {
                try
                {
                    Logging.EventLogger.Instance.Warning(
                        "CryptoMinerDetector",
                        $"Process telemetry sweep failed {failures} consecutive time(s): {FormatRuntimeError(exception)}");
                }
                catch { }
            }
        }

        /// <summary>
        /// Called from Start with the lock held. It records the failure as a single attempt so
        /// readiness stays false and waiters wake.
        /// </summary>
        private void RecordStartupFailureLocked(Exception exception)
        {
            var now = GetUtcNow();
            _lastSweepAttemptUtcTicks = now.Ticks;
            _consecutiveSweepFailures = 1;
            _lastRuntimeError = "Sampling timer startup failed: " + FormatRuntimeError(exception);
            Monitor.PulseAll(_lifecycleLock);
        }

        /// <summary>
        /// Example: a 30 s tick gives a 90 s freshness window; a 2 s tick gives the 15 s minimum.
        /// </summary>
        private void ResetRuntimeEvidenceLocked()
        {
            _successfulSweepCount = 0;
            _lastSuccessfulSweepUtcTicks = 0;
            _lastSweepAttemptUtcTicks = 0;
            _consecutiveSweepFailures = 0;
            _lastRuntimeError = null;
            _freshnessWindow = TimeSpan.FromTicks(Math.Max(
                MinimumFreshnessWindow.Ticks,
                _tickInterval.Ticks * 3));
        }

        /// <summary>
        /// Ready means: running with a timer, at least one success, no failures since, and the last
        /// success no older than the freshness window. A success stamped in the future, after the
        /// clock moved backward, counts as age zero.
        /// </summary>
        private bool IsRuntimeReadyLocked(DateTime now)
        {
            if (Volatile.Read(ref _running) != 1 || _timer == null
                || _successfulSweepCount <= 0
                || _consecutiveSweepFailures != 0
                || _lastSuccessfulSweepUtcTicks <= 0)
            {
                return false;
            }

            var lastSuccess = new DateTime(_lastSuccessfulSweepUtcTicks, DateTimeKind.Utc);
            var age = now - lastSuccess;
            if (age < TimeSpan.Zero)
            {
                age = TimeSpan.Zero;
            }
            return age <= _freshnessWindow;
        }

        /// <summary>
        /// Normalizes every reading to UTC: Local values are converted and Unspecified values are
        /// treated as already UTC. If the supplied clock throws, the system clock is used.
        /// </summary>
        private DateTime GetUtcNow()
        {
            DateTime current;
            try { current = _utcNow(); }
            catch { current = DateTime.UtcNow; }

            if (current.Kind == DateTimeKind.Local)
            {
                return current.ToUniversalTime();
            }
            if (current.Kind == DateTimeKind.Unspecified)
            {
                return DateTime.SpecifyKind(current, DateTimeKind.Utc);
            }
            return current;
        }

        /// <summary>
        /// Zero ticks means the event has never been recorded.
        /// </summary>
        private static DateTime? FromUtcTicks(long ticks)
        {
            return ticks <= 0 ? (DateTime?)null : new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Produces "Type: message", followed by "(RootType: root message)" when the base exception
        /// differs. Line breaks become spaces and the text is cut to 512 characters.
        /// </summary>
        private static string FormatRuntimeError(Exception exception)
        {
            if (exception == null)
            {
                return "Unknown process telemetry error";
            }

            var message = $"{exception.GetType().Name}: {exception.Message}";
            var root = exception.GetBaseException();
            if (!ReferenceEquals(root, exception))
            {
                message += $" ({root.GetType().Name}: {root.Message})";
            }

            // Keep the diagnostic compact and on one line.
            message = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (message.Length > 512)
            {
                message = message.Substring(0, 512);
            }
            return message;
        }

        /// <summary>
        /// The PID alone can't identify a process, because PIDs are reused. A sample continues only
        /// within the same run and the same process start time.
        /// </summary>
        internal static bool IsSameProcessSample(
            DateTime priorStart,
            int priorGeneration,
            DateTime observedStart,
            int currentGeneration)
        {
            return priorGeneration == currentGeneration && priorStart == observedStart;
        }

        private void EvaluateSuspect(MinerSample s, double avgCpu, int generation)
        {
            if (!IsRunCurrent(generation) || s.AlreadyFlagged)
            {
                return;
            }

            var confidence = 0;
            var evidence = "";

            if (KnownMinerNames.Contains(s.Name))
            {
                confidence += 60;
                evidence += "known miner binary; ";
            }

            string cmd = SafeCommandLine(s.Pid);
            if (!string.IsNullOrEmpty(cmd))
            {
                int matches = 0;
                foreach (var hint in MinerArgHints)
                {
                    if (cmd.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) matches++;
                }
                if (matches > 0)
                {
                    confidence += Math.Min(50, matches * 20);
                    evidence += $"{matches} miner CLI hints; ";
                }
            }

            if (avgCpu >= 90) { confidence += 25; evidence += $"very high sustained CPU ({(int)avgCpu}%); "; }
            else if (avgCpu >= 80) { confidence += 15; evidence += $"high sustained CPU ({(int)avgCpu}%); "; }
            else { confidence += 8; evidence += $"elevated sustained CPU ({(int)avgCpu}%); "; }

            if (IsUnsigned(s.Path))
            {
                confidence += 10;
                evidence += "unsigned binary; ";
            }

            if (confidence < 50)
            {
                return;
            }

            if (!IsRunCurrent(generation))
            {
                return;
            }

            // The flag is set before any reporting, so later ticks for this sample don't report
            // again. A restarted process gets a fresh sample and can be flagged anew.
            s.AlreadyFlagged = true;
            var td = new ThreatInfo
            {
                FilePath = string.IsNullOrEmpty(s.Path) ? s.Name : s.Path,
                ThreatName = $"Cryptocurrency miner: {s.Name}",
                Severity = confidence >= 80 ? ThreatSeverity.High : ThreatSeverity.Medium,
                Type = ThreatType.PUP,
                Description = $"Cryptominer-style activity ({evidence.TrimEnd(';', ' ')}) confidence score {confidence}",
                DetectedAt = DateTime.UtcNow,
                Detector = "CryptoMinerDetector"
            };
            MitreTagger.Tag(td, "T1496");

            DefenseGraph.AddSignal(s.Path ?? s.Name, s.Pid, null, null, new DefenseSignal
            {
                Kind = "CryptoMiner",
                Detector = "CryptoMinerDetector",
                Detail = evidence,
                Severity = td.Severity,
                MitreTechniqueId = "T1496"
            });

            if (!IsRunCurrent(generation))
            {
                return;
            }

            try { Logging.EventLogger.Instance.Warning("CryptoMinerDetector",
                $"pid={s.Pid} {s.Name} score={confidence} {evidence}"); } catch { }

            // A subscriber's exception is swallowed so it cannot abort the sweep.
            try { ThreatDetected?.Invoke(this, td); } catch { }
            if (!IsRunCurrent(generation))
            {
                return;
            }
            // Hand response actions to the async worker.
            try { QuarivioEngine.ThreatActions?.HandleThreatAsync(td); } catch { }
        }

        /// <summary>
        /// Enumerating a ConcurrentDictionary tolerates removal during iteration.
        /// </summary>
        private void PruneStale(DateTime now)
        {
            var cutoff = now - _windowSize;
            foreach (var kv in _samples)
            {
                if (kv.Value.LastSampleAt < cutoff)
                {
                    MinerSample removed;
                    _samples.TryRemove(kv.Key, out removed);
                }
            }
        }

        /// <summary>
        /// Keeps only the given generation's samples; RemoveGenerationSamples does the opposite.
        /// </summary>
        private void PruneRetiredGenerationSamples(int generation)
        {
            foreach (var kv in _samples)
            {
                if (kv.Value.Generation != generation)
                {
                    MinerSample removed;
                    _samples.TryRemove(kv.Key, out removed);
                }
            }
        }

        private void RemoveGenerationSamples(int generation)
        {
            foreach (var kv in _samples)
            {
                if (kv.Value.Generation == generation)
                {
                    MinerSample removed;
                    _samples.TryRemove(kv.Key, out removed);
                }
            }
        }

        /// <summary>
        /// Mutable per-process state. Sweeps are serialized by _sampling, so a sample's fields are
        /// updated by one sweep at a time.
        /// </summary>
        private sealed class MinerSample
        {
            public int Pid;
            public string Name;
            public string Path;
            public DateTime FirstSeen;
            public DateTime ProcessStarted;
            public TimeSpan BaselineCpu;
            public TimeSpan LastCpu;
            public DateTime LastSampleAt;
            public ConcurrentQueue<double> RecentPercents = new ConcurrentQueue<double>();
            public bool AlreadyFlagged;
            public int Generation;
        }

        /// <summary>
        /// Looks up the command line through WMI's Win32_Process class, with the PID inserted as an
        /// integer. It returns an empty string when the process is gone, the query fails or there
        /// is no command line; empty earns no hint points.
        /// </summary>
        private static string SafeCommandLine(int pid)
        {
            try
            {
                using (var mos = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        return mo["CommandLine"] as string ?? string.Empty;
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// An empty path returns false, so a process whose path couldn't be read gets no unsigned
        /// points. CreateFromSignedFile throws for a file without an Authenticode signature; that
        /// throw, like any other read failure, is counted as unsigned.
        /// </summary>
        private static bool IsUnsigned(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
                return cert == null;
            }
            catch { return true; }
        }
    }
}
