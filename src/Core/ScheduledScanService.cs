/*
 * Runs the configured quick or full scan on a schedule, and on demand. A one-minute timer calls
 * CheckScheduleAsync, which compares the last scan time with the frequency interval and checks the
 * deferral conditions before calling RunScanAsync. A one-slot semaphore keeps only one scan
 * running at a time. A tick that finds the slot taken skips, while RunNowAsync waits for it. Every
 * scan shares one shutdown token that Dispose cancels. A scan that finishes without being
 * cancelled stamps LastAutoScanAt, which starts the next interval.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Runs the configured quick or full scan at the configured frequency. A due scan waits while
    /// quiet hours are on, while protection is not active (when the scan is limited to protected
    /// time) and, with smart scheduling, while on battery or while a fullscreen application is in
    /// front. Detections go to the verified threat response, as real-time detections do.
    /// </summary>
    public sealed class ScheduledScanService : IDisposable
    {
        /// <summary>
        /// Ticks only check whether a scan is due, so a due scan can start up to about a minute
        /// late.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Held for the whole of each scan. Scheduled and on-demand scans both take it, so they
        /// never overlap.
        /// </summary>
        private readonly SemaphoreSlim _scanSlot = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Passed to every scan and threat-handling call, so Dispose can stop work that is in
        /// flight.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        private Timer _timer;
        private bool _disposed;

        // QUERY_USER_NOTIFICATION_STATE values that mean a fullscreen application is in front.
        private const int QunsBusy = 2;
        private const int QunsRunningD3DFullScreen = 3;
        private const int QunsPresentationMode = 4;

        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out int state);

        public void Start()
        {
            // Calling Start again replaces the old timer, so a service never runs two tick timers.
            if (_disposed) throw new ObjectDisposedException(nameof(ScheduledScanService));
            _timer?.Dispose();
            // The callback discards the task it starts, so ticks do not wait for each other. An
            // overlapping tick is turned away by the semaphore check in CheckScheduleAsync.
            _timer = new Timer(_ => _ = CheckScheduleAsync(), null, CheckInterval, CheckInterval);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
            // Cancels in-flight scans and makes a pending RunNowAsync wait throw
            // OperationCanceledException.
            try { _shutdown.Cancel(); } catch { }
        }

        /// <summary>
        /// Time left until the next scan is due; zero or less means due now. Null while automatic
        /// scans are off.
        /// </summary>
        public TimeSpan? TimeUntilNextScan()
        {
            var settings = QuarivioSettings.Current;
            if (settings == null || !settings.AutoScanEnabled) return null;
            // A scan that has never run is due at once.
            if (settings.LastAutoScanAt == DateTime.MinValue) return TimeSpan.Zero;
            // A local time is converted to UTC. Any other kind is treated as already UTC, which
            // matches the DateTime.UtcNow stamp in RunScanAsync.
            DateTime last = settings.LastAutoScanAt.Kind == DateTimeKind.Local
                ? settings.LastAutoScanAt.ToUniversalTime()
                : settings.LastAutoScanAt;
            // For example, with Daily frequency, a last scan at 08:00 UTC and the time now at
            // 20:00 UTC, this returns 12 hours.
            return last + Interval(settings.AutoScanFrequency) - DateTime.UtcNow;
        }

        /// <summary>
        /// Runs the configured scan at once, whatever the schedule says, and returns its result.
        /// </summary>
        public async Task<ScanResult> RunNowAsync()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ScheduledScanService));
            // Unlike a tick, this waits for a running scan to finish instead of skipping.
            await _scanSlot.WaitAsync(_shutdown.Token).ConfigureAwait(false);
            try
            {
                return await RunScanAsync().ConfigureAwait(false);
            }
            finally
            {
                _scanSlot.Release();
            }
        }

        public static string FormatFrequency(AutoScanFrequency frequency)
        {
            switch (frequency)
            {
                case AutoScanFrequency.Hourly: return "Hourly";
                case AutoScanFrequency.Every6Hours: return "Every 6 hours";
                case AutoScanFrequency.Weekly: return "Weekly";
                // Unknown values show as Daily, which matches the one-day default in Interval.
                default: return "Daily";
            }
        }

        public static string FormatScanType(AutoScanType type)
        {
            return NormalizeScanType(type) == AutoScanType.Full ? "Full scan" : "Quick scan";
        }

        /// <summary>
        /// The scheduler runs quick or full scans; Deep maps to Full, the deepest scan it runs, and
        /// any other value to Quick.
        /// </summary>
        public static AutoScanType NormalizeScanType(AutoScanType type)
        {
            return type == AutoScanType.Full || type == AutoScanType.Deep ? AutoScanType.Full : AutoScanType.Quick;
        }

        private static TimeSpan Interval(AutoScanFrequency frequency)
        {
            switch (frequency)
            {
                case AutoScanFrequency.Hourly: return TimeSpan.FromHours(1);
                case AutoScanFrequency.Every6Hours: return TimeSpan.FromHours(6);
                case AutoScanFrequency.Weekly: return TimeSpan.FromDays(7);
                default: return TimeSpan.FromDays(1);
            }
        }

        /// <summary>
        /// The early returns inside the try still release the slot through finally. The check
        /// before the try returns without taking it.
        /// </summary>
        private async Task CheckScheduleAsync()
        {
            if (_disposed) return;
            // A tick that finds a scan already running does nothing.
            if (!await _scanSlot.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                var settings = QuarivioSettings.Current;
                if (settings == null || !settings.AutoScanEnabled) return;
                TimeSpan? until = TimeUntilNextScan();
                // Quiet hours use local clock hours, while due time is computed in UTC.
                if (!until.HasValue || until.Value > TimeSpan.Zero) return;

                if (settings.AutoScanRespectQuietHours &&
                    InQuietHours(DateTime.Now.Hour, settings.AutoScanQuietStartHour, settings.AutoScanQuietEndHour))
                    return;
                // The quiet-hours and protection deferrals are not written to
                // LastSmartScheduleDecision. Only the smart-schedule outcomes are recorded.
                if (settings.AutoScanOnlyWhenProtected && !ProtectionActive())
                    return;
                if (settings.SmartScheduleEnabled)
                {
                    if (settings.SmartScheduleSkipOnBattery && OnBattery())
                    {
                        RecordDecision("Deferred - running on battery");
                        return;
                    }
                    if (settings.SmartScheduleSkipFullscreen && FullscreenApplicationActive())
                    {
                        RecordDecision("Deferred - a fullscreen application is in use");
                        return;
                    }
                    RecordDecision("Ran - no deferral condition applied");
                }

                // Exceptions from the scan, including cancellation at shutdown, land in the catch
                // below rather than escaping the timer task.
                await RunScanAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "Scheduled scan failed: " + ex.GetBaseException().Message);
            }
            finally
            {
                _scanSlot.Release();
            }
        }

        private async Task<ScanResult> RunScanAsync()
        {
            var scanner = QuarivioEngine.Scanner ?? throw new InvalidOperationException("The scan engine is not initialized.");
            AutoScanType type = NormalizeScanType(QuarivioSettings.Current.AutoScanType);
            ScanResult result = type == AutoScanType.Full
                ? await scanner.FullScanAsync(null, _shutdown.Token).ConfigureAwait(false)
                : await scanner.QuickScanAsync(null, _shutdown.Token).ConfigureAwait(false);

            // On-demand scans from RunNowAsync are also labelled "Scheduled" here.
            scanner.RecordScanSummary("Scheduled " + FormatScanType(type), result);
            // A completed on-demand scan also resets the schedule. A cancelled scan leaves the
            // scan due, so the next tick after a restart retries it.
            if (!result.WasCancelled)
                QuarivioSettings.Update(s => s.LastAutoScanAt = DateTime.UtcNow);

            var actions = QuarivioEngine.ThreatActions;
            if (actions != null)
                await actions.HandleScanThreatsAsync(result, "ScheduledScan", "Scheduled scan", _shutdown.Token).ConfigureAwait(false);
            // The log entry is raised to Warning whenever any threat was found.
            Log(result.ThreatsFound > 0 ? LogLevel.Warning : LogLevel.Info,
                "Scheduled " + FormatScanType(type).ToLowerInvariant() + ": " + result.TotalFilesScanned + " scanned, " +
                result.ThreatsFound + " threat(s), " + result.IncompleteFiles + " bounded, " + result.FailedFiles + " failed" +
                (result.WasCancelled ? ", cancelled" : string.Empty));
            return result;
        }

        /// <summary>
        /// Equal start and end hours mean no quiet window; a window may wrap past midnight, as
        /// 22 to 6 does.
        /// </summary>
        private static bool InQuietHours(int hour, int start, int end)
        {
            if (start == end) return false;
            // For example, with a window of 22 to 6, hour 23 is quiet and hour 6 is not, because
            // the end hour is exclusive. With 9 to 17, hour 17 is outside the window.
            return start < end ? hour >= start && hour < end : hour >= start || hour < end;
        }

        private static bool ProtectionActive()
        {
            var settings = QuarivioSettings.Current;
            var realTime = QuarivioEngine.RealTime;
            // Protection counts as active only when real-time protection is enabled, its runtime
            // is ready and it is not paused. A missing pause service counts as not paused.
            return settings.RealTimeEnabled && realTime != null && realTime.RuntimeReady &&
                   QuarivioEngine.PauseProtection?.IsPaused != true;
        }

        private static bool OnBattery()
        {
            try
            {
                // Only an Offline power line counts as battery, so Unknown or any exception lets
                // the scan run.
                return System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;
            }
            catch
            {
                return false;
            }
        }

        private static bool FullscreenApplicationActive()
        {
            try
            {
                // A failed call or any exception counts as no fullscreen application, so the scan
                // goes ahead.
                if (SHQueryUserNotificationState(out int state) != 0) return false;
                return state == QunsBusy || state == QunsRunningD3DFullScreen || state == QunsPresentationMode;
            }
            catch
            {
                return false;
            }
        }

        private static void RecordDecision(string decision)
        {
            // The stamp uses local time to the minute.
            string stamped = DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " - " + decision;
            // A failure to save the decision is ignored, so it never stops or fails the tick.
            try { QuarivioSettings.Update(s => s.LastSmartScheduleDecision = stamped); } catch { }
        }

        private static void Log(LogLevel level, string message)
        {
            // Logger failures are swallowed so that logging cannot turn a finished scan into an
            // error.
            try { EventLogger.Instance.Log(level, "ScheduledScan", message); } catch { }
        }
    }
}
