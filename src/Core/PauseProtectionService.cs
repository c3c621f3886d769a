using System;
using System.Collections.Generic;
using System.Threading;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// Operator pause of protection for a set time. Every engine switched on in settings is
    /// stopped without changing the settings, and started again on Resume or when the time runs
    /// out. Health reports the stopped engines as paused, not as failed to start.
    /// </summary>
    public sealed class PauseProtectionService
    {
        private static readonly object _sync = new object();
        private static string[] _pausedRuntimeIds = Array.Empty<string>();
        private Timer _resumeTimer;

        /// <summary>
        /// Raised after every pause or resume, possibly off the UI thread.
        /// </summary>
        public event EventHandler StateChanged;

        public bool IsPaused { get; private set; }

        /// <summary>
        /// When the pause ends by itself; meaningful only while IsPaused.
        /// </summary>
        public DateTime ResumeAtUtc { get; private set; }

        /// <summary>
        /// Engines stopped by the current pause; empty when nothing is paused.
        /// </summary>
        public static IReadOnlyCollection<string> PausedRuntimeIds
        {
            get
            {
                lock (_sync)
                    return (string[])_pausedRuntimeIds.Clone();
            }
        }

        /// <summary>
        /// Pausing again while paused keeps the engines already stopped and moves the resume time
        /// to the new end.
        /// </summary>
        public void PauseFor(TimeSpan duration)
        {
            if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
            lock (_sync)
            {
                var settings = QuarivioSettings.Current;
                var paused = new List<string>(_pausedRuntimeIds);
                foreach (string id in EngineControl.AllIds)
                {
                    if (paused.Contains(id) || !EngineControl.IsEnabled(settings, id))
                        continue;
                    EngineApplyResult result = EngineControl.ApplyOne(id, false);
                    paused.Add(id);
                    if (!result.Succeeded)
                        Log(LogLevel.Warning, "Pause did not stop " + id + ": " + result.Message);
                }
                _pausedRuntimeIds = paused.ToArray();
                IsPaused = true;
                ResumeAtUtc = DateTime.UtcNow.Add(duration);
                _resumeTimer?.Dispose();
                _resumeTimer = new Timer(_ => Resume(), null, duration, Timeout.InfiniteTimeSpan);
            }
            Log(LogLevel.Warning, "Protection paused until " + ResumeAtUtc.ToString("O"));
            RaiseStateChanged();
        }

        /// <summary>
        /// Starts again every paused engine that is still switched on in settings.
        /// </summary>
        public void Resume()
        {
            string[] paused;
            lock (_sync)
            {
                if (!IsPaused) return;
                _resumeTimer?.Dispose();
                _resumeTimer = null;
                paused = _pausedRuntimeIds;
                _pausedRuntimeIds = Array.Empty<string>();
                IsPaused = false;
                ResumeAtUtc = default(DateTime);
            }
            var settings = QuarivioSettings.Current;
            foreach (string id in paused)
            {
                if (!EngineControl.IsEnabled(settings, id))
                    continue;
                EngineApplyResult result = EngineControl.ApplyOne(id, true);
                if (!result.Succeeded)
                    Log(LogLevel.Error, "Resume did not start " + id + ": " + result.Message);
            }
            Log(LogLevel.Info, "Protection resumed");
            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            try { StateChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        private static void Log(LogLevel level, string message)
        {
            try { EventLogger.Instance.Log(level, "PauseProtection", message); } catch { }
        }
    }
}
