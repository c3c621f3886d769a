/*
 * Periodically checks each protection engine exposed by QuarivioEngine. An engine that is enabled
 * in QuarivioSettings but not running or not ready is restarted through EngineControl, and the
 * outcome is recorded. Start creates a timer tagged with the current run generation; Stop, also
 * called by Dispose, bumps that number. Ticks, and each step of a timer-driven round, compare
 * against the generation, so stale callbacks and in-flight rounds end early. A shared _healing
 * flag keeps timer rounds and manual HealRound calls from overlapping, and every recorded attempt
 * lands in a bounded history, raises HealPerformed and is logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// One recorded restart attempt. Action is always "Restart", and Details holds either the
    /// success message or "Error: " plus the exception text.
    /// </summary>
    public class HealAction
    {
        public string? Component { get; set; }
        public string? Action { get; set; }
        public bool Success { get; set; }
        public DateTime Timestamp { get; set; }
        public string? Details { get; set; }
    }

    public class SelfHealingCore : IDisposable
    {
        /// <summary>
        /// Serializes Start and Stop; the history queue uses its own lock in Record and GetHistory.
        /// </summary>
        private readonly object _lock = new();
        private System.Threading.Timer? _timer;
        private readonly Queue<HealAction> _history = new();
        private volatile bool _running;
        private volatile bool _disposed;
        /// <summary>
        /// 1 while a round is in progress and 0 otherwise. It is claimed with CompareExchange, so a
        /// tick or HealRound arriving mid-round returns at once instead of waiting.
        /// </summary>
        private int _healing;
        /// <summary>
        /// Raised by each Start and each successful Stop. A timer carries the value current at its
        /// creation as its state, so callbacks from a stopped or replaced timer no longer match and
        /// do nothing.
        /// </summary>
        private long _runGeneration;
        private const int MaxHistory = 200;
        private int _totalHeals;

        public event EventHandler<HealAction>? HealPerformed;

        /// <summary>
        /// Read only in Start, so a change takes effect at the next Stop and Start.
        /// </summary>
        public TimeSpan HealInterval { get; set; } = TimeSpan.FromSeconds(45);
        public bool IsRunning => _running;
        public int TotalHeals => Volatile.Read(ref _totalHeals);

        public void Start()
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(SelfHealingCore));
                if (_running) return;
                var interval = HealInterval;
                // The period must be positive and at most uint.MaxValue - 1 milliseconds, the
                // range System.Threading.Timer accepts. For example, the default 45 seconds is
                // 45000 ms and passes, while zero throws.
                if (interval <= TimeSpan.Zero ||
                    double.IsNaN(interval.TotalMilliseconds) ||
                    interval.TotalMilliseconds > uint.MaxValue - 1)
                    throw new ArgumentOutOfRangeException(nameof(HealInterval));

                var generation = Interlocked.Increment(ref _runGeneration);
                // The first tick comes 20 seconds after Start, whatever HealInterval is, and then
                // once per interval.
                _timer = new System.Threading.Timer(OnTick, generation,
                    TimeSpan.FromSeconds(20), interval);
                _running = true;
                try { EventLogger.Instance.Info("SelfHealing", "Started"); } catch { }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!_running) return;
                // Clearing _running and bumping the generation make queued ticks and running
                // rounds see a mismatch at their next check, since disposing the timer does not
                // wait for a callback in progress.
                _running = false;
                Interlocked.Increment(ref _runGeneration);
                try { _timer?.Dispose(); } catch { }
                _timer = null;
                try { EventLogger.Instance.Info("SelfHealing", "Stopped"); } catch { }
            }
        }

        private void OnTick(object? state)
        {
            // Timer callbacks run on thread-pool threads and can overlap; stale or concurrent ones
            // are dropped here.
            if (state is not long generation || !IsScheduledRunCurrent(generation)) return;
            if (Interlocked.CompareExchange(ref _healing, 1, 0) != 0) return;
            // The round runs on its own task so the timer callback returns at once; the finally
            // releases the flag even if the round throws.
            _ = Task.Run(async () =>
            {
                try { await HealRoundCore(generation).ConfigureAwait(false); }
                finally { Interlocked.Exchange(ref _healing, 0); }
            });
        }

        /// <summary>
        /// A manual round passes no generation, so it runs every check whether or not the timer is
        /// running, and returns silently if a round is already in progress.
        /// </summary>
        public async Task HealRound()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SelfHealingCore));
            if (Interlocked.CompareExchange(ref _healing, 1, 0) != 0) return;
            try { await HealRoundCore().ConfigureAwait(false); }
            finally { Interlocked.Exchange(ref _healing, 0); }
        }

        private bool IsScheduledRunCurrent(long generation)
        {
            return _running && !_disposed && generation == Interlocked.Read(ref _runGeneration);
        }

        private async Task HealRoundCore(long? scheduledGeneration = null)
        {
            try
            {
                // A scheduled round rechecks the generation before each component, so Stop or
                // Dispose halts it between components; manual rounds skip these checks.
                if (scheduledGeneration is long generation && !IsScheduledRunCurrent(generation)) return;
                await HealAsync("RealTime", () =>
                {
                    // Each check restarts only an engine that exists, is not ready or running, and
                    // is enabled in settings; returning null records nothing.
                    var rt = QuarivioEngine.RealTime;
                    if (rt != null && !rt.RuntimeReady && QuarivioSettings.Current.RealTimeEnabled)
                        return RestartEngine("RealTime", "Restarted real-time protection");
                    return null;
                });

                if (scheduledGeneration.HasValue && !IsScheduledRunCurrent(scheduledGeneration.Value)) return;
                await HealAsync("Honeypot", () =>
                {
                    var hp = QuarivioEngine.Honeypot;
                    if (hp != null && !hp.RuntimeReady && QuarivioSettings.Current.HoneypotEnabled)
                        return RestartEngine("Honeypot", "Restarted ransomware honeypot");
                    return null;
                });

                if (scheduledGeneration.HasValue && !IsScheduledRunCurrent(scheduledGeneration.Value)) return;
                await HealAsync("BehaviorProfiler", () =>
                {
                    var bp = QuarivioEngine.Behavior;
                    if (bp != null && !bp.IsRunning && QuarivioSettings.Current.BehaviorProfilerEnabled)
                        return RestartEngine("Behavior", "Restarted behavior profiler");
                    return null;
                });

                if (scheduledGeneration.HasValue && !IsScheduledRunCurrent(scheduledGeneration.Value)) return;
                await HealAsync("ExecutionGate", () =>
                {
                    var ex = QuarivioEngine.Execution;
                    if (ex != null && !ex.IsRunning && QuarivioSettings.Current.ExecutionGateEnabled)
                        return RestartEngine("Execution", "Restarted execution gate");
                    return null;
                });

                if (scheduledGeneration.HasValue && !IsScheduledRunCurrent(scheduledGeneration.Value)) return;
                await HealAsync("FilelessDetector", () =>
                {
                    var fd = QuarivioEngine.FilelessDetector;
                    if (fd != null && !fd.IsRunning && QuarivioSettings.Current.FilelessDetectorEnabled)
                        return RestartEngine("Fileless", "Restarted fileless detector");
                    return null;
                });

                if (scheduledGeneration.HasValue && !IsScheduledRunCurrent(scheduledGeneration.Value)) return;
                await HealAsync("UsbScanner", () =>
                {
                    var usb = QuarivioEngine.UsbScanner;
                    if (usb != null && !usb.IsRunning && QuarivioSettings.Current.UsbScannerEnabled)
                        return RestartEngine("USB", "Restarted USB scanner");
                    return null;
                });

                if (scheduledGeneration.HasValue && !IsScheduledRunCurrent(scheduledGeneration.Value)) return;
                await HealAsync("BootGuard", () =>
                {
                    var bg = QuarivioEngine.BootGuard;
                    if (bg != null && !bg.IsRunning && QuarivioSettings.Current.BootSectorGuardEnabled)
                        return RestartEngine("BootGuard", "Restarted boot sector guard");
                    return null;
                });

                if (scheduledGeneration.HasValue && !IsScheduledRunCurrent(scheduledGeneration.Value)) return;
                await HealAsync("PatchGuard", () =>
                {
                    var pg = QuarivioEngine.PatchGuard;
                    if (pg != null && !pg.IsRunning && QuarivioSettings.Current.LivePatchGuardEnabled)
                        return RestartEngine("PatchGuard", "Restarted system binary integrity monitoring");
                    return null;
                });
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("SelfHealing", $"Round error: {ex.Message}"); }
                catch { }
            }
        }

        /// <summary>
        /// Throws on failure, so HealAsync records a failed heal carrying the EngineControl
        /// message. The engine id here can differ from the recorded component name, for example
        /// "Behavior" versus "BehaviorProfiler".
        /// </summary>
        private static string RestartEngine(string engineId, string successMessage)
        {
            var result = EngineControl.ApplyOne(engineId, true);
            if (!result.Succeeded) throw new InvalidOperationException(result.Message);
            return successMessage;
        }

        private async Task HealAsync(string component, Func<string?> sync)
        {
            try
            {
                // The check runs synchronously; an exception becomes a failed entry, so one
                // engine's failure never stops the later checks.
                var result = sync();
                if (!string.IsNullOrEmpty(result))
                    Record(component, result, true);
            }
            catch (Exception ex)
            {
                Record(component, $"Error: {ex.Message}", false);
            }
            await Task.CompletedTask;
        }

        private void Record(string component, string details, bool success)
        {
            var act = new HealAction
            {
                Component = component,
                Action = "Restart",
                Success = success,
                Timestamp = DateTime.Now,
                Details = details
            };
            // Trims oldest first, keeping at most MaxHistory entries; for example, the 201st
            // record evicts the first.
            lock (_history)
            {
                _history.Enqueue(act);
                while (_history.Count > MaxHistory) _history.Dequeue();
            }
            // Only successful restarts count toward TotalHeals, while failures still appear in the
            // history.
            if (success) Interlocked.Increment(ref _totalHeals);
            // Event and logger exceptions are swallowed so recording cannot abort the round.
            try { HealPerformed?.Invoke(this, act); } catch { }
            try
            {
                if (success) EventLogger.Instance.Info("SelfHealing", $"{component}: {details}");
                else EventLogger.Instance.Warning("SelfHealing", $"{component}: {details}");
            }
            catch { }
        }

        public List<HealAction> GetHistory()
        {
            // Returns a copy so callers can enumerate it without holding the lock.
            lock (_history) return new List<HealAction>(_history);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Setting the flag before Stop makes any in-flight tick or scheduled round fail its
            // current-run check, and makes later Start or HealRound calls throw
            // ObjectDisposedException.
            _disposed = true;
            Stop();
        }
    }
}
