/*
 * Samples machine-wide network byte counters on a timer, turns the change between consecutive
 * samples into upload and download rates, and reports sampling health. Start arms a
 * System.Threading.Timer whose callbacks carry the lifecycle generation that created them; each
 * commit, failure record and event checks that generation under _lifecycleLock, so ticks from a
 * stopped or restarted timer are dropped. A cycle calls the sample provider under _sampleLock,
 * commits counters and health fields under _lifecycleLock, then, outside both locks, raises
 * TrafficUpdated and runs the successful-sample observer. The default observer reads the IPv4 TCP
 * table through GetExtendedTcpTable and passes each established remote endpoint, with its owning
 * process name, to NetworkGraphAnomaly. Readers poll the locked properties or
 * CaptureSamplingHealth, and WaitForInitialSample blocks on the same lock until an attempt is
 * recorded.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Quarivio.Core.Logging;
using Quarivio.Core.Protection;
using Quarivio.Core.Reliability;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Immutable pair of cumulative byte counters from one sampling pass; construction refuses
    /// negative values, so later deltas start from a non-negative baseline.
    /// </summary>
    internal struct NetworkCounterSample
    {
        public NetworkCounterSample(long bytesSent, long bytesReceived)
        {
            if (bytesSent < 0)
                throw new ArgumentOutOfRangeException(nameof(bytesSent));
            if (bytesReceived < 0)
                throw new ArgumentOutOfRangeException(nameof(bytesReceived));

            BytesSent = bytesSent;
            BytesReceived = bytesReceived;
        }

        public long BytesSent { get; }
        public long BytesReceived { get; }
    }

    /// <summary>
    /// Read-only copy of the monitor's health fields, built by CaptureSamplingHealth inside one
    /// lock so all values, including IsReady evaluated at capture time, describe the same moment.
    /// </summary>
    public sealed class NetworkSamplingHealthSnapshot
    {
        internal NetworkSamplingHealthSnapshot(
            bool isRunning,
            bool timerActive,
            long successfulSampleCount,
            DateTime? lastSuccessfulSampleUtc,
            DateTime? lastSampleAttemptUtc,
            int consecutiveSampleFailures,
            string lastSamplingError,
            bool isReady)
        {
            IsRunning = isRunning;
            TimerActive = timerActive;
            SuccessfulSampleCount = successfulSampleCount;
            LastSuccessfulSampleUtc = lastSuccessfulSampleUtc;
            LastSampleAttemptUtc = lastSampleAttemptUtc;
            ConsecutiveSampleFailures = consecutiveSampleFailures;
            LastSamplingError = lastSamplingError;
            IsReady = isReady;
        }

        public bool IsRunning { get; }
        public bool TimerActive { get; }
        public long SuccessfulSampleCount { get; }
        public DateTime? LastSuccessfulSampleUtc { get; }
        public DateTime? LastSampleAttemptUtc { get; }
        public int ConsecutiveSampleFailures { get; }
        public string LastSamplingError { get; }
        public bool HasSuccessfulSample => SuccessfulSampleCount > 0;
        public bool IsReady { get; }
    }

    public class NetworkMonitor
    {
        /// <summary>
        /// Default tick period; with it the speed divisor is 5 seconds.
        /// </summary>
        private const int DefaultSamplePeriodMilliseconds = 5000;
        /// <summary>
        /// A last success older than this makes readiness false; with the default period a success
        /// up to four periods old still counts as fresh.
        /// </summary>
        private static readonly TimeSpan DefaultSampleFreshnessWindow = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Upper bound on the timeout WaitForInitialSample accepts.
        /// </summary>
        private static readonly TimeSpan MaximumInitialSampleWait = TimeSpan.FromSeconds(10);

        private Timer _timer;
        /// <summary>
        /// True until the first successful sample of a lifecycle, which only sets the baseline for
        /// deltas.
        /// </summary>
        private bool _isFirstTick = true;
        private long _previousBytesSent;
        private long _previousBytesReceived;
        /// <summary>
        /// _sampleLock serializes provider calls so overlapping timer callbacks sample one at a
        /// time; _lifecycleLock guards the other mutable fields and is the monitor
        /// WaitForInitialSample waits on. Where both are held, _sampleLock is taken first.
        /// </summary>
        private readonly object _sampleLock = new object();
        private readonly object _lifecycleLock = new object();
        private readonly Func<NetworkCounterSample> _sampleProvider;
        private readonly Func<DateTime> _utcNow;
        private readonly int _initialDueTimeMilliseconds;
        private readonly int _samplePeriodMilliseconds;
        private readonly TimeSpan _sampleFreshnessWindow;
        private readonly Action _successfulSampleObserver;
        /// <summary>
        /// Volatile so IsRunning can be read without taking _lifecycleLock.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Incremented by each Start and Stop; a timer callback carries the value current when its
        /// timer was made, and work tagged with an older value is discarded.
        /// </summary>
        private int _lifecycleGeneration;
        private long _successfulSampleCount;
        /// <summary>
        /// Timestamps are held as UTC ticks, with 0 meaning none recorded yet; FromUtcTicks maps 0
        /// back to null.
        /// </summary>
        private long _lastSuccessfulSampleUtcTicks;
        private long _lastSampleAttemptUtcTicks;
        private int _consecutiveSampleFailures;
        private string _lastSamplingError;

        /// <summary>
        /// Latest absolute counter sums as returned by the provider, not amounts accumulated since
        /// Start.
        /// </summary>
        private long _totalBytesSent;
        private long _totalBytesReceived;
        /// <summary>
        /// Bytes per second from the last two successful samples; zeroed by Stop and by the first
        /// sample of a lifecycle.
        /// </summary>
        private double _currentUploadSpeed;
        private double _currentDownloadSpeed;

        /// <summary>
        /// Managed layout of one row of the owner-PID TCP table: six 32-bit fields, 24 bytes, read
        /// one after another from the native buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint state, localAddr, localPort, remoteAddr, remotePort, owningPid;
        }

        [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, int tblClass, uint reserved);

        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_CONNECTIONS = 4;
        private const uint TCP_STATE_ESTAB = 5;

        /// <summary>
        /// Process-wide map from PID to process name shared by all instances, guarded by locking
        /// the dictionary itself and emptied as a whole once it is older than PidCacheTtlTicks.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> s_pidToNameCache = new System.Collections.Generic.Dictionary<int, string>();
        private static long s_pidCacheStampTicks;
        /// <summary>
        /// 30,000,000 × 100 = 3,000,000,000 ticks of 100 ns, which is 300 seconds.
        /// </summary>
        private const long PidCacheTtlTicks = 30_000_000L * 100;

        /// <summary>
        /// Production setup: reads real interface counters, fires the first tick at once and then
        /// every 5 seconds.
        /// </summary>
        public NetworkMonitor()
            : this(
                ReadNetworkCounters,
                initialDueTimeMilliseconds: 0,
                samplePeriodMilliseconds: DefaultSamplePeriodMilliseconds)
        {
        }

        /// <summary>
        /// Injectable constructor: the provider, clock and observer can be replaced, and the
        /// observer defaults to the TCP-connection check. Both timer values must be at least
        /// Timeout.Infinite (-1), and a supplied freshness window must be positive.
        /// </summary>
        internal NetworkMonitor(
            Func<NetworkCounterSample> sampleProvider,
            int initialDueTimeMilliseconds,
            int samplePeriodMilliseconds,
            Func<DateTime> utcNow = null,
            TimeSpan? sampleFreshnessWindow = null,
            Action successfulSampleObserver = null)
        {
            if (sampleProvider == null)
                throw new ArgumentNullException(nameof(sampleProvider));
            ValidateTimerInterval(initialDueTimeMilliseconds, nameof(initialDueTimeMilliseconds));
            ValidateTimerInterval(samplePeriodMilliseconds, nameof(samplePeriodMilliseconds));

            TimeSpan resolvedFreshnessWindow = sampleFreshnessWindow ?? DefaultSampleFreshnessWindow;
            if (resolvedFreshnessWindow <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(sampleFreshnessWindow));

            _sampleProvider = sampleProvider;
            _initialDueTimeMilliseconds = initialDueTimeMilliseconds;
            _samplePeriodMilliseconds = samplePeriodMilliseconds;
            // A null clock falls back to DateTime.UtcNow; GetUtcNow also uses that fallback if the
            // supplied clock throws.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _sampleFreshnessWindow = resolvedFreshnessWindow;
            _successfulSampleObserver = successfulSampleObserver
                ?? ObserveTcpConnectionsForGraphAnomaly;
        }

        /// <summary>
        /// Each getter takes _lifecycleLock so 64-bit and double values are not read mid-update;
        /// provider calls run under _sampleLock, so these reads do not wait for a slow sample.
        /// </summary>
        public long TotalBytesSent { get { lock (_lifecycleLock) { return _totalBytesSent; } } }
        public long TotalBytesReceived { get { lock (_lifecycleLock) { return _totalBytesReceived; } } }
        public double CurrentUploadSpeed { get { lock (_lifecycleLock) { return _currentUploadSpeed; } } }
        public double CurrentDownloadSpeed { get { lock (_lifecycleLock) { return _currentDownloadSpeed; } } }

        public bool IsRunning => _isRunning;
        public long SuccessfulSampleCount { get { lock (_lifecycleLock) { return _successfulSampleCount; } } }
        public DateTime? LastSuccessfulSampleUtc { get { lock (_lifecycleLock) { return FromUtcTicks(_lastSuccessfulSampleUtcTicks); } } }
        public DateTime? LastSampleAttemptUtc { get { lock (_lifecycleLock) { return FromUtcTicks(_lastSampleAttemptUtcTicks); } } }
        public int ConsecutiveSampleFailures { get { lock (_lifecycleLock) { return _consecutiveSampleFailures; } } }
        public string LastSamplingError { get { lock (_lifecycleLock) { return _lastSamplingError; } } }
        public bool HasSuccessfulSample { get { lock (_lifecycleLock) { return _successfulSampleCount > 0; } } }
        /// <summary>
        /// Evaluates readiness against the clock at the time of reading, so the value can turn
        /// false with no new tick once the last success ages past the freshness window.
        /// </summary>
        public bool IsSamplingReady
        {
            get
            {
                DateTime now = GetUtcNow();
                lock (_lifecycleLock)
                {
                    return IsSamplingReadyLocked(now);
                }
            }
        }
        internal bool SamplingTimerActive { get { lock (_lifecycleLock) { return _timer != null; } } }
        /// <summary>
        /// Counts active TCP connections from IPGlobalProperties on every read, independent of the
        /// timer; any failure reports 0, which cannot be told apart from no connections.
        /// </summary>
        public int ConnectionCount
        {
            get
            {
                try
                {
                    IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
                    return ipGlobal.GetActiveTcpConnections().Length;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Raised after each successful sample except the first of a lifecycle, outside all locks,
        /// on the thread running the cycle.
        /// </summary>
        public event EventHandler<NetworkTrafficEventArgs> TrafficUpdated;

        /// <summary>
        /// Reads the clock before taking the lock, then copies every health field in one critical
        /// section.
        /// </summary>
        public NetworkSamplingHealthSnapshot CaptureSamplingHealth()
        {
            DateTime now = GetUtcNow();
            lock (_lifecycleLock)
            {
                return new NetworkSamplingHealthSnapshot(
                    _isRunning,
                    _timer != null,
                    _successfulSampleCount,
                    FromUtcTicks(_lastSuccessfulSampleUtcTicks),
                    FromUtcTicks(_lastSampleAttemptUtcTicks),
                    _consecutiveSampleFailures,
                    _lastSamplingError,
                    IsSamplingReadyLocked(now));
            }
        }

        /// <summary>
        /// Returns true only when the current lifecycle is ready. Returns false at once if not
        /// running, once an attempt has finished without readiness, when Stop or a restart changes
        /// the generation, or when the timeout runs out. The timeout must be 0 to 10 seconds.
        /// </summary>
        public bool WaitForInitialSample(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero || timeout > MaximumInitialSampleWait)
                throw new ArgumentOutOfRangeException(nameof(timeout));

            Stopwatch stopwatch = Stopwatch.StartNew();
            lock (_lifecycleLock)
            {
                if (!_isRunning || _timer == null)
                    return false;

                int generation = _lifecycleGeneration;
                while (true)
                {
                    if (!IsCurrentLifecycleLocked(generation))
                        return false;

                    if (IsSamplingReadyLocked(GetUtcNow()))
                        return true;

                    // Reaching here with an attempt recorded means an attempt finished without
                    // making the monitor ready, such as a failed first sample; the wait ends with
                    // false rather than waiting for later ticks.
                    if (_lastSampleAttemptUtcTicks > 0)
                        return false;

                    TimeSpan remaining = timeout - stopwatch.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                        return false;

                    // Releases _lifecycleLock while waiting; commits, failure records, startup
                    // failures and Stop call PulseAll on it, and each wakeup goes back through all
                    // the checks with the remaining time recomputed.
                    Monitor.Wait(_lifecycleLock, remaining);
                }
            }
        }

        /// <summary>
        /// Starting an already running monitor does nothing. Otherwise any previous timer is
        /// detached and disposed, the generation advances so its pending callbacks are ignored, and
        /// all counters and health fields are cleared before a new timer is made.
        /// </summary>
        public void Start()
        {
            lock (_lifecycleLock)
            {
                if (_isRunning && _timer != null)
                    return;

                Timer oldTimer = _timer;
                _timer = null;
                _isRunning = false;
                _lifecycleGeneration++;
                DisposeTimer(oldTimer);
                ResetLifecycleStateLocked();

                int generation = _lifecycleGeneration;
                Timer newTimer = null;
                try
                {
                    // The timer is created disarmed and carries its generation as callback state;
                    // it is armed only after _timer and _isRunning are set, so the first callback
                    // finds its own lifecycle current.
                    newTimer = new Timer(OnTick, generation, Timeout.Infinite, Timeout.Infinite);
                    _timer = newTimer;
                    _isRunning = true;
                    newTimer.Change(_initialDueTimeMilliseconds, _samplePeriodMilliseconds);
                }
                catch (Exception exception)
                {
                    _timer = null;
                    _isRunning = false;
                    RecordStartupFailureLocked(exception);
                    DisposeTimer(newTimer);
                    throw;
                }
            }
        }

        /// <summary>
        /// Marks the monitor stopped, advances the generation so a callback still running cannot
        /// commit, and zeroes the speeds while keeping totals and health history. It also wakes any
        /// WaitForInitialSample caller, which then returns false. The timer is disposed after the
        /// lock is released.
        /// </summary>
        public void Stop()
        {
            Timer oldTimer;
            lock (_lifecycleLock)
            {
                _isRunning = false;
                _lifecycleGeneration++;
                oldTimer = _timer;
                _timer = null;
                _currentUploadSpeed = 0;
                _currentDownloadSpeed = 0;
                Monitor.PulseAll(_lifecycleLock);
            }

            DisposeTimer(oldTimer);
        }

        private void OnTick(object state)
        {
            // Callback state is the generation boxed as an int by Start; anything else is ignored.
            if (!(state is int generation))
                return;

            RunSamplingCycle(generation);
        }

        /// <summary>
        /// Runs one cycle synchronously with the current generation, doing nothing when the monitor
        /// is not running.
        /// </summary>
        internal void RunSamplingCycleForTest()
        {
            int generation;
            lock (_lifecycleLock)
            {
                if (!_isRunning || _timer == null)
                    return;
                generation = _lifecycleGeneration;
            }

            RunSamplingCycle(generation);
        }

        /// <summary>
        /// Checks the generation before and after taking _sampleLock, so a cycle queued behind a
        /// slow provider call that spans a Stop or restart exits without sampling. Exceptions from
        /// the provider or the commit become failure records rather than escaping to the timer.
        /// </summary>
        private void RunSamplingCycle(int generation)
        {
            if (!IsCurrentLifecycle(generation))
                return;

            NetworkTrafficEventArgs trafficEvent = null;
            bool commitSucceeded = false;

            lock (_sampleLock)
            {
                if (!IsCurrentLifecycle(generation))
                    return;

                try
                {
                    NetworkCounterSample sample = _sampleProvider();
                    commitSucceeded = TryCommitSuccessfulSample(generation, sample, out trafficEvent);
                }
                catch (Exception exception)
                {
                    RecordSampleFailure(generation, exception);
                }
            }

            // A failed or stale sample raises no event and does not run the observer.
            if (!commitSucceeded)
                return;

            // trafficEvent is null after the first sample of a lifecycle, so the first successful
            // tick only runs the observer.
            if (trafficEvent != null && IsCurrentLifecycle(generation))
            {
                try
                {
                    TrafficUpdated?.Invoke(this, trafficEvent);
                }
                catch (Exception exception)
                {
                    // A subscriber exception is logged but not counted as a sampling failure, so
                    // health stays ready.
                    LogSamplingWarning(
                        "A network traffic subscriber rejected an otherwise successful sample.",
                        exception);
                }
            }

            if (IsCurrentLifecycle(generation))
            {
                // The observer runs after every successful commit of the current lifecycle,
                // wrapped by EngineBreaker.Run under the given name.
                EngineBreaker.Run("SOTA.NetGraph.ObserveTick", _successfulSampleObserver);
            }
        }

        /// <summary>
        /// Commits a sample only if its generation is still current. The clock is read before the
        /// lock, so the recorded time is when the commit began.
        /// </summary>
        private bool TryCommitSuccessfulSample(
            int generation,
            NetworkCounterSample sample,
            out NetworkTrafficEventArgs traffic)
        {
            traffic = null;
            DateTime occurredAtUtc = GetUtcNow();

            lock (_lifecycleLock)
            {
                if (!IsCurrentLifecycleLocked(generation))
                    return false;

                _totalBytesSent = sample.BytesSent;
                _totalBytesReceived = sample.BytesReceived;

                // The first sample only sets the baseline; with no earlier value there is no
                // delta, so speeds are 0 and no event is built.
                if (_isFirstTick)
                {
                    _previousBytesSent = sample.BytesSent;
                    _previousBytesReceived = sample.BytesReceived;
                    _isFirstTick = false;

                    _currentUploadSpeed = 0;
                    _currentDownloadSpeed = 0;
                }
                else
                {
                    long deltaSent = sample.BytesSent - _previousBytesSent;
                    long deltaReceived = sample.BytesReceived - _previousBytesReceived;

                    // A counter that went down gives a delta of 0 instead of a negative rate, and
                    // the baseline still moves to the lower value: sent totals of 1,000, then 400,
                    // then 900 give deltas of 0 and then 500 bytes.
                    if (deltaSent < 0)
                        deltaSent = 0;
                    if (deltaReceived < 0)
                        deltaReceived = 0;

                    // The value is the byte delta between two consecutive samples divided by the
                    // sample period, in bytes per second. With the default 5000 ms period, 10,000
                    // bytes sent between ticks is stored as 2,000.
                    _currentUploadSpeed = deltaSent / (_samplePeriodMilliseconds / 1000.0);
                    _currentDownloadSpeed = deltaReceived / (_samplePeriodMilliseconds / 1000.0);

                    _previousBytesSent = sample.BytesSent;
                    _previousBytesReceived = sample.BytesReceived;

                    traffic = new NetworkTrafficEventArgs
                    {
                        BytesSent = _totalBytesSent,
                        BytesReceived = _totalBytesReceived,
                        UploadSpeed = _currentUploadSpeed,
                        DownloadSpeed = _currentDownloadSpeed
                    };
                }

                // Saturates at long.MaxValue instead of wrapping to a negative count that would
                // make HasSuccessfulSample false.
                if (_successfulSampleCount < long.MaxValue)
                    _successfulSampleCount++;
                _lastSuccessfulSampleUtcTicks = occurredAtUtc.Ticks;
                // A success also counts as the latest attempt, and it clears the failure streak,
                // which readiness requires to be zero.
                _lastSampleAttemptUtcTicks = occurredAtUtc.Ticks;
                _consecutiveSampleFailures = 0;
                _lastSamplingError = null;
                // Wakes WaitForInitialSample callers.
                Monitor.PulseAll(_lifecycleLock);
                return true;
            }
        }

        /// <summary>
        /// Records a failure only for the current lifecycle; failures from a stopped or replaced
        /// timer are dropped. The count saturates at int.MaxValue. The last success time is left as
        /// is, but readiness is false while the streak is non-zero.
        /// </summary>
        private void RecordSampleFailure(int generation, Exception exception)
        {
            DateTime occurredAtUtc = GetUtcNow();
            int failureCount;
            lock (_lifecycleLock)
            {
                if (!IsCurrentLifecycleLocked(generation))
                    return;

                if (_consecutiveSampleFailures < int.MaxValue)
                    _consecutiveSampleFailures++;
                failureCount = _consecutiveSampleFailures;
                _lastSampleAttemptUtcTicks = occurredAtUtc.Ticks;
                _lastSamplingError = FormatSamplingError(exception);
                Monitor.PulseAll(_lifecycleLock);
            }

            // Logs only when the streak length is a power of two, so failures 1, 2, 4, 8 and 16
            // are logged and 3, 5, 6 and 7 are not. Logging happens after the lock is released.
            if (failureCount == 1 || (failureCount & (failureCount - 1)) == 0)
            {
                LogSamplingWarning(
                    "Network counter sampling failed " + failureCount + " consecutive time(s).",
                    exception);
            }
        }

        /// <summary>
        /// Called with _lifecycleLock held by Start; sets the streak to exactly 1 and prefixes the
        /// message so the health data shows that the timer, not the provider, failed.
        /// </summary>
        private void RecordStartupFailureLocked(Exception exception)
        {
            DateTime occurredAtUtc = GetUtcNow();
            _lastSampleAttemptUtcTicks = occurredAtUtc.Ticks;
            _consecutiveSampleFailures = 1;
            _lastSamplingError = "Timer startup failed: " + FormatSamplingError(exception);
            Monitor.PulseAll(_lifecycleLock);
        }

        private bool IsCurrentLifecycle(int generation)
        {
            lock (_lifecycleLock)
            {
                return IsCurrentLifecycleLocked(generation);
            }
        }

        /// <summary>
        /// A generation is current only while running with a timer and no Start or Stop has
        /// happened since it was captured.
        /// </summary>
        private bool IsCurrentLifecycleLocked(int generation)
        {
            return _isRunning
                && _timer != null
                && generation == _lifecycleGeneration;
        }

        /// <summary>
        /// Ready means running, at least one success, no failure since it, and the last success no
        /// older than the freshness window. A success time later than now, from a clock that moved
        /// back, counts as age zero. With the default 20 s window, a success 21 s old is not ready.
        /// </summary>
        private bool IsSamplingReadyLocked(DateTime now)
        {
            if (!_isRunning
                || _timer == null
                || _successfulSampleCount <= 0
                || _consecutiveSampleFailures != 0
                || _lastSuccessfulSampleUtcTicks <= 0)
            {
                return false;
            }

            DateTime lastSuccess = new DateTime(_lastSuccessfulSampleUtcTicks, DateTimeKind.Utc);
            TimeSpan sampleAge = now - lastSuccess;
            if (sampleAge < TimeSpan.Zero)
                sampleAge = TimeSpan.Zero;

            return sampleAge <= _sampleFreshnessWindow;
        }

        /// <summary>
        /// Called only from Start under _lifecycleLock; it does not touch the generation, which
        /// Start has already advanced.
        /// </summary>
        private void ResetLifecycleStateLocked()
        {
            _isFirstTick = true;
            _previousBytesSent = 0;
            _previousBytesReceived = 0;
            _totalBytesSent = 0;
            _totalBytesReceived = 0;
            _currentUploadSpeed = 0;
            _currentDownloadSpeed = 0;
            _successfulSampleCount = 0;
            _lastSuccessfulSampleUtcTicks = 0;
            _lastSampleAttemptUtcTicks = 0;
            _consecutiveSampleFailures = 0;
            _lastSamplingError = null;
        }

        /// <summary>
        /// Sums IPv4 statistics over interfaces that are up and are neither loopback nor tunnel.
        /// The sums are checked, so an overflow is caught like any per-interface failure. With no
        /// eligible interface the result is 0 and 0.
        /// </summary>
        private static NetworkCounterSample ReadNetworkCounters()
        {
            long bytesSent = 0;
            long bytesReceived = 0;
            int eligibleInterfaces = 0;
            int failedInterfaces = 0;
            Exception firstFailure = null;

            NetworkInterface[] interfaces =
                NetworkInterface.GetAllNetworkInterfaces()
                ?? Array.Empty<NetworkInterface>();

            foreach (NetworkInterface networkInterface in interfaces)
            {
                if (networkInterface == null
                    || networkInterface.OperationalStatus != OperationalStatus.Up
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                eligibleInterfaces++;
                try
                {
                    IPv4InterfaceStatistics stats = networkInterface.GetIPv4Statistics();
                    checked
                    {
                        bytesSent += stats.BytesSent;
                        bytesReceived += stats.BytesReceived;
                    }
                }
                catch (Exception exception)
                {
                    failedInterfaces++;
                    if (firstFailure == null)
                        firstFailure = exception;
                }
            }

            // A sum missing some interfaces would read as a counter drop on this tick and a jump
            // on the next, so any per-interface failure discards the sample and reports how many
            // of the eligible interfaces failed.
            if (firstFailure != null)
            {
                throw new InvalidOperationException(
                    "Could not read byte counters for " +
                    failedInterfaces + " of " + eligibleInterfaces +
                    " eligible network interface(s); the partial sample was discarded.",
                    firstFailure);
            }

            return new NetworkCounterSample(bytesSent, bytesReceived);
        }

        /// <summary>
        /// Calls the configured clock, falling back to DateTime.UtcNow if it throws, and normalises
        /// the Kind: Local values are converted to UTC, while Unspecified values are relabelled as
        /// UTC without shifting.
        /// </summary>
        private DateTime GetUtcNow()
        {
            DateTime value;
            try
            {
                value = _utcNow();
            }
            catch
            {
                value = DateTime.UtcNow;
            }

            if (value.Kind == DateTimeKind.Local)
                return value.ToUniversalTime();
            if (value.Kind == DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return value;
        }

        /// <summary>
        /// Ticks of 0 or less mean never and map to null.
        /// </summary>
        private static DateTime? FromUtcTicks(long ticks)
        {
            return ticks <= 0
                ? (DateTime?)null
                : new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Builds a single-line message of at most 512 characters: type name and message, then the
        /// innermost exception in parentheses if it differs, as in "InvalidOperationException: …
        /// (OverflowException: …)". Carriage returns and line feeds become spaces.
        /// </summary>
        private static string FormatSamplingError(Exception exception)
        {
            if (exception == null)
                return "Unknown sampling error";

            string formatted = exception.GetType().Name + ": " + exception.Message;
            Exception baseException = exception.GetBaseException();
            if (!ReferenceEquals(baseException, exception))
            {
                formatted += " (" +
                    baseException.GetType().Name + ": " +
                    baseException.Message + ")";
            }
            if (string.IsNullOrWhiteSpace(formatted))
                formatted = "Unknown sampling error";

            formatted = formatted.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return formatted.Length <= 512
                ? formatted
                : formatted.Substring(0, 512);
        }

        /// <summary>
        /// Accepts Timeout.Infinite (-1) and any non-negative value.
        /// </summary>
        private static void ValidateTimerInterval(int value, string parameterName)
        {
            if (value < Timeout.Infinite)
                throw new ArgumentOutOfRangeException(parameterName);
        }

        /// <summary>
        /// Disposal failures are logged rather than thrown, so Start and Stop finish their state
        /// changes.
        /// </summary>
        private static void DisposeTimer(Timer timer)
        {
            if (timer == null)
                return;

            try
            {
                timer.Dispose();
            }
            catch (Exception exception)
            {
                LogSamplingWarning("Network sampling timer disposal failed.", exception);
            }
        }

        /// <summary>
        /// Swallows any logger failure, so logging never throws into its caller.
        /// </summary>
        private static void LogSamplingWarning(string message, Exception exception)
        {
            try
            {
                EventLogger.Instance.Warning(nameof(NetworkMonitor), message, exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the setting on every call, so turning the feature on or off applies from the next
        /// tick. Each established IPv4 connection with a reportable remote address goes to
        /// NetworkGraphAnomaly with its owning process name, or "unknown" when that cannot be
        /// resolved; a connection is reported again on every tick it stays open.
        /// </summary>
        private void ObserveTcpConnectionsForGraphAnomaly()
        {
            if (!QuarivioSettings.Current.NetworkGraphAnomalyEnabled)
                return;

            System.Collections.Generic.List<TcpRow> rows = QueryEstablishedTcpRows();
            if (rows == null || rows.Count == 0)
                return;

            foreach (TcpRow row in rows)
            {
                string remote = row.RemoteAddress?.ToString();
                if (string.IsNullOrEmpty(remote) || IsIgnorableDestination(row.RemoteAddress))
                    continue;

                string process = ResolvePidToProcessName(row.OwningPid) ?? "unknown";
                NetworkGraphAnomaly.ObserveConnection(process, sourceProcessHash: null, destHost: remote, destPort: row.RemotePort);
            }
        }

        private static bool IsIgnorableDestination(System.Net.IPAddress addr)
        {
            if (addr == null) return true;
            if (System.Net.IPAddress.IsLoopback(addr)) return true;
            byte[] b = addr.GetAddressBytes();
            if (System.Linq.Enumerable.All(b, x => x == 0)) return true;
            if (System.Linq.Enumerable.All(b, x => x == 255)) return true;
            if (b.Length == 4 && b[0] == 169 && b[1] == 254) return true;
            return false;
        }

        private static string ResolvePidToProcessName(int pid)
        {
            if (pid <= 0)
                return null;

            long nowTicks = DateTime.UtcNow.Ticks;
            long stamp = System.Threading.Interlocked.Read(ref s_pidCacheStampTicks);
            // The whole cache is emptied once the stamp is more than 300 s old, so a PID reused by
            // a new process can show the old name until then.
            if (nowTicks - stamp > PidCacheTtlTicks)
            {
                lock (s_pidToNameCache)
                {
                    s_pidToNameCache.Clear();
                }

                System.Threading.Interlocked.Exchange(ref s_pidCacheStampTicks, nowTicks);
            }

            lock (s_pidToNameCache)
            {
                string cached;
                if (s_pidToNameCache.TryGetValue(pid, out cached))
                    return cached;

                string name = null;
                try
                {
                    // A failed lookup, such as for a process that already exited, stores null, and
                    // the caller shows it as "unknown" until the next clear.
                    name = Process.GetProcessById(pid).ProcessName;
                }
                catch { }

                s_pidToNameCache[pid] = name;
                return name;
            }
        }

        /// <summary>
        /// Calls GetExtendedTcpTable twice: first with no buffer to learn the size, then to fill an
        /// unmanaged buffer that is freed in every case. Only IPv4 rows in the established state
        /// are returned, and any error returns an empty list.
        /// </summary>
        private static System.Collections.Generic.List<TcpRow> QueryEstablishedTcpRows()
        {
            int bufferSize = 0;
            var result = new System.Collections.Generic.List<TcpRow>();

            uint sizeRet = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, AF_INET, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
            // The sizing call accepts 122 or 0 as results; any other code returns an empty list.
            if (sizeRet != 122 && sizeRet != 0)
            {
                return result;
            }

            IntPtr buf = Marshal.AllocHGlobal(bufferSize);
            try
            {
                uint r = GetExtendedTcpTable(buf, ref bufferSize, false, AF_INET, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
                // Any non-zero result, including one from a table that grew since the sizing call,
                // returns an empty list; the observer asks again on the next successful tick.
                if (r != 0)
                {
                    return result;
                }

                // The buffer starts with a 32-bit row count, followed by rows of rowSize (24)
                // bytes each.
                int num = Marshal.ReadInt32(buf);
                IntPtr p = new IntPtr(buf.ToInt64() + 4);
                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                for (int i = 0; i < num; i++)
                {
                    var row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(p, typeof(MIB_TCPROW_OWNER_PID));
                    if (row.state == TCP_STATE_ESTAB)
                    {
                        // BitConverter uses host byte order; on a little-endian host this yields
                        // the four address bytes in the order they were stored in the table.
                        byte[] raddr = BitConverter.GetBytes(row.remoteAddr);
                        // Swaps the two low bytes of the port field, so a raw value of 0x5000
                        // becomes 0x0050, port 80.
                        int rport = (((int)row.remotePort & 0xFF) << 8) | (((int)row.remotePort >> 8) & 0xFF);
                        result.Add(new TcpRow
                        {
                            RemoteAddress = new System.Net.IPAddress(raddr),
                            RemotePort = rport,
                            OwningPid = (int)row.owningPid
                        });
                    }

                    p = new IntPtr(p.ToInt64() + rowSize);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }

            return result;
        }

        /// <summary>
        /// One established connection taken from the table.
        /// </summary>
        private struct TcpRow
        {
            public System.Net.IPAddress RemoteAddress;
            public int RemotePort;
            public int OwningPid;
        }

        /// <summary>
        /// Scales by powers of 1024 with one decimal: 1536 gives "1.5 KB/s" and 3,145,728 gives
        /// "3.0 MB/s", while values under 1024 stay in B/s.
        /// </summary>
        public static string FormatSpeed(double bytesPerSec)
        {
            if (bytesPerSec < 1024)
                return $"{bytesPerSec:F1} B/s";
            if (bytesPerSec < 1024 * 1024)
                return $"{bytesPerSec / 1024:F1} KB/s";
            if (bytesPerSec < 1024 * 1024 * 1024)
                return $"{bytesPerSec / (1024 * 1024):F1} MB/s";
            return $"{bytesPerSec / (1024.0 * 1024 * 1024):F1} GB/s";
        }
    }
}
