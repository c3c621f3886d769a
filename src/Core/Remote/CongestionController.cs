using System;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Byte-budget AIMD congestion controller. Driven by pong RTT samples (EWMA)
    /// and assembler loss accounting (MD on loss above 2%, AI otherwise).
    /// </summary>
    public sealed class CongestionController
    {
        private const double RttAlpha = 0.2;                 // EWMA weight per pong
        private const int AdditiveBytesPerSec = 16 * 1024;
        private const double MultiplicativeDecrease = 0.75;
        private const double LossEventThreshold = 0.02;
        private const int MinTarget = 64 * 1024;
        private const int MaxTarget = 6 * 1024 * 1024;

        private readonly object _lock = new object();
        private double _rttMs = -1;
        private double _lossPct;
        private int _targetBytesPerSec = 1200 * 1000;        // starting target until measured
        private long _lastTickMs;
        private long _lastNackMs;

        public int RttMs { get { lock (_lock) return _rttMs < 0 ? 0 : (int)Math.Round(_rttMs); } }
        public bool HasRtt { get { lock (_lock) return _rttMs >= 0; } }
        public double LossPct { get { lock (_lock) return _lossPct; } }

        /// <summary>Current target in bytes/sec.</summary>
        public int TargetBytesPerSec { get { lock (_lock) return _targetBytesPerSec; } }

        public void NotePong(int rttSampleMs)
        {
            if (rttSampleMs < 0) return;
            lock (_lock)
            {
                // The first sample seeds the average; after that e.g. 100 then 50 gives 0.8×100 +
                // 0.2×50 = 90 ms.
                _rttMs = _rttMs < 0 ? rttSampleMs : (1 - RttAlpha) * _rttMs + RttAlpha * rttSampleMs;
            }
        }

        public void NoteLoss(double assemblerLossPct)
        {
            lock (_lock) _lossPct = Math.Max(0, Math.Min(1, assemblerLossPct));
        }

        public void NoteNackSent()
        {
            lock (_lock) _lastNackMs = Environment.TickCount64;
        }

        /// <summary>NACK only when (a) ≤2 fragments missing, (b) RTT×2 fits the
        /// recovery window, (c) at least 30 ms have passed since the last NACK.</summary>
        public bool ShouldNack(int missingFragments, int recoveryWindowMs)
        {
            lock (_lock)
            {
                if (missingFragments <= 0 || missingFragments > 2) return false;
                if (_rttMs < 0) return false;
                // The recovery window is floored at 200 ms, so for example an RTT of 100 ms or
                // more never NACKs.
                if (_rttMs * 2 >= Math.Max(200, recoveryWindowMs)) return false;
                return Environment.TickCount64 - _lastNackMs >= 30;
            }
        }

        /// <summary>Request a keyframe from the peer when loss exceeds 8%.</summary>
        public bool ShouldKeyReq()
        {
            lock (_lock) return _lossPct > 0.08;
        }

        /// <summary>AIMD evaluation. Returns true when TargetBytesPerSec was re-evaluated.</summary>
        public bool TickTargets(out int bytesPerSec, out int rttMs, out double lossPct)
        {
            lock (_lock)
            {
                bytesPerSec = _targetBytesPerSec;
                rttMs = _rttMs < 0 ? 0 : (int)Math.Round(_rttMs);
                lossPct = _lossPct;
                long now = Environment.TickCount64;
                // Rate changes at most once per second, however often it is called; the out values
                // are still filled in on early returns.
                if (now - _lastTickMs < 1000) return false;
                _lastTickMs = now;
                if (_lossPct > LossEventThreshold)
                {
                    // Example: 1,200,000 × 0.75 = 900,000 bytes/s, never below 64 KB/s; the
                    // additive step is +16,384 per second up to 6 MB/s.
                    _targetBytesPerSec = Math.Max(MinTarget, (int)(_targetBytesPerSec * MultiplicativeDecrease));
                }
                else
                {
                    _targetBytesPerSec = Math.Min(MaxTarget, _targetBytesPerSec + AdditiveBytesPerSec);
                }
                bytesPerSec = _targetBytesPerSec;
                return true;
            }
        }
    }
}
