using System;
using System.Diagnostics;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Adaptive session quality: a rung ladder of scale, JPEG quality and
    /// FPS, bounded by a floor and ceiling taken from the session's quality
    /// preset.
    /// <para>
    /// Two signal sources drive the level. Without media telemetry, send
    /// outcomes are counted in 3 s activity windows: 4 consecutive misses
    /// drop one rung (at most once per 750 ms), and a window with at least
    /// 98 % accepted sends climbs one rung once the hold time since the last
    /// change (4 s + 1 s per level) has passed. Once a media target bitrate
    /// is applied, it owns the level until <see cref="ReleaseMediaControl"/>.
    /// </para>
    /// </summary>
    public sealed class BandwidthController
    {
        // scale%, JPEG quality, FPS and required bytes/s per rung.
        private static readonly int[] LadderScale   = { 50, 60, 70, 80, 90, 100, 100 };
        private static readonly int[] LadderQuality = { 30, 38, 45, 52, 60,  66,  72 };
        private static readonly int[] LadderFps     = { 15, 20, 30, 40,  45,  50,  60 };
        private static readonly int[] LadderBytesPerSec = { 70_000, 130_000, 280_000, 600_000, 1_200_000, 2_400_000, 4_200_000 };
        /// <summary>
        /// This is the highest index into all four ladders, so each ladder must hold LadderMax + 1
        /// entries.
        /// </summary>
        private const int LadderMax = 6;

        private readonly bool _remoteOnly;
        private readonly int _datagramBudget;
        private int _floor, _ceiling, _level;
        private int _missStreak;
        private bool _autoMode;                 // Auto preset: start below the ceiling
        private long _lastDownMs;               // downgrade rate limit
        private long _lastChangeMs;             // upgrade hold time
        private long _windowStartMs;            // activity-window start
        private int _winAccepted, _winTotal;
        /// <summary>
        /// NoteSendOutcome reads this flag outside the lock.
        /// </summary>
        private volatile bool _mediaDriven;     // target bitrate owns level
        private readonly object _lock = new object();

        public BandwidthController(RemoteQualityPreset preset, bool remoteOnly)
        {
            _remoteOnly = remoteOnly;
            // The remote-only budget of 9 000 bytes applies even though the ladder is ignored in
            // that mode.
            _datagramBudget = remoteOnly ? 9_000 : 48_000;
            Configure(preset);
        }

        public void Configure(RemoteQualityPreset preset)
        {
            lock (_lock)
            {
                _autoMode = preset == RemoteQualityPreset.Auto;
                switch (preset)
                {
                    case RemoteQualityPreset.Fast:    _ceiling = 2; _floor = 0; break;
                    case RemoteQualityPreset.Quality: _ceiling = 6; _floor = 2; break;
                    case RemoteQualityPreset.Auto:    _ceiling = 6; _floor = 1; break;
                    default /* Balanced */:           _ceiling = 4; _floor = 1; break;
                }
                // Auto starts at rung 4 (80 %, quality 52, 40 fps) and leaves rungs 5 and 6 to
                // upgrades. The other presets start at their ceiling.
                _level = _autoMode ? Math.Min(_ceiling, 4) : _ceiling;
                _missStreak = 0;
                // Zero timestamps leave the first downgrade and the first upgrade hold
                // unconstrained.
                _lastDownMs = 0;
                _lastChangeMs = 0;
                _windowStartMs = NowMs();
                _winAccepted = 0;
                _winTotal = 0;
            }
        }

        /// <summary>Current encode parameters.</summary>
        public EncodeParams Current()
        {
            lock (_lock)
            {
                // Remote-only returns fixed settings whatever the level or preset.
                if (_remoteOnly)
                {
                    return new EncodeParams
                    {
                        ScalePercent = 50,
                        JpegQuality = 32,
                        TargetFps = 12,
                        MaxDatagramBytes = _datagramBudget,
                    };
                }
                int i = Clamp(_level, 0, LadderMax);
                return new EncodeParams
                {
                    ScalePercent = LadderScale[i],
                    JpegQuality = LadderQuality[i],
                    TargetFps = LadderFps[i],
                    MaxDatagramBytes = _datagramBudget,
                };
            }
        }

        /// <summary>
        /// One per-frame send attempt just completed; <paramref name="accepted"/>
        /// tells whether it left the link. Fuel for the activity-window
        /// adaptive controller. No-op once media telemetry owns the ladder.
        /// </summary>
        public void NoteSendOutcome(bool accepted)
        {
            // This check sits outside the lock, so a call racing ApplyTargetBitrate may still
            // count one outcome.
            if (_mediaDriven) return; // target bitrate owns the level
            lock (_lock) NoteOutcomeLocked(accepted);
        }

        /// <summary>
        /// Apply a bitrate target from the media control plane: the highest
        /// rung that fits the target, one lower on high RTT or loss, clamped
        /// to the preset range. Once called, the activity-window controller
        /// stops driving (the two signals would fight).
        /// </summary>
        public void ApplyTargetBitrate(int bytesPerSec, int rttMs, double lossPct)
        {
            lock (_lock)
            {
                _mediaDriven = true;
                // A target below 70 000 B/s keeps the floor. A target of 700 000 selects rung 3,
                // or rung 2 once the congestion margin applies.
                int lvl = _floor;
                for (int i = LadderMax; i >= 0; i--)
                    if (LadderBytesPerSec[i] <= bytesPerSec) { lvl = i; break; }
                if (rttMs > 180 || lossPct > 0.06) lvl--; // congestion margin
                // Clamping runs after the decrement, so the margin never goes below the preset
                // floor.
                _level = Clamp(lvl, _floor, _ceiling);
            }
        }

        /// <summary>Media control plane went quiet: hand the ladder back to
        /// the activity-window controller.</summary>
        public void ReleaseMediaControl()
        {
            lock (_lock)
            {
                _mediaDriven = false;
                _missStreak = 0;
                // A fresh window stops counts from before media control from closing a window
                // straight away.
                _windowStartMs = NowMs();
                _winAccepted = 0;
                _winTotal = 0;
            }
        }

        /// <summary>A frame send that took longer than two frame intervals
        /// counts as a missed send for the activity-window controller.</summary>
        public void NoteFrameSendDuration(int sendMs, int frameIntervalMs)
        {
            // At a 33 ms interval, only sends over 66 ms count as misses. Faster sends record
            // nothing, not even a success.
            if (sendMs <= 2 * Math.Max(1, frameIntervalMs)) return;
            lock (_lock) NoteOutcomeLocked(false);
        }

        private void NoteOutcomeLocked(bool accepted)
        {
            const long windowMs = 3000;
            long now = NowMs();

            // Close the previous window: if at least 98 % of its sends were
            // accepted AND the hold time since the last level change expired
            // → one rung up toward the preset ceiling. The hold time grows
            // 1 s per level (4 s + 1 s * level).
            if (now - _windowStartMs >= windowMs)
            {
                // A window closes only when the next outcome arrives, and that outcome then counts
                // toward the new window. The threshold truncates: 100 sends need 98 accepted, 10
                // sends need 9. At level 4 the hold is 8 s.
                if (_winTotal > 0
                    && _winAccepted >= (int)(_winTotal * 0.98)
                    && (now - _lastChangeMs) >= 4000 + 1000 * _level
                    && _level < _ceiling)
                {
                    _level++;
                    _lastChangeMs = now;
                }
                _windowStartMs = now;
                _winAccepted = 0;
                _winTotal = 0;
            }

            // 4 consecutive misses drop one rung toward the floor, at most
            // once per 750 ms.
            _winTotal++;
            if (accepted)
            {
                _winAccepted++;
                _missStreak = 0;
                return;
            }
            // Inside the 750 ms limit the streak is kept, so the first miss after the limit
            // expires drops a rung. At the floor the streak still resets.
            if (++_missStreak >= 4 && (now - _lastDownMs) >= 750)
            {
                _missStreak = 0;
                if (_level > _floor)
                {
                    _level--;
                    _lastDownMs = now;
                    _lastChangeMs = now;
                }
            }
        }

        /// <summary>
        /// Multiplying before dividing keeps millisecond resolution from Stopwatch ticks.
        /// </summary>
        private static long NowMs() => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

        private static int Clamp(int v, int lo, int hi)
            => v < lo ? lo : (v > hi ? hi : v);
    }
}
