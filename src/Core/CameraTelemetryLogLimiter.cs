using System;
using System.Collections.Generic;

namespace Quarivio.Core
{
    /// <summary>
    /// Rate limit for camera-observation log lines: at most MaximumPerMinute lines in any rolling
    /// 60 seconds. Observations refused in that window are counted, and the next line let
    /// through reports how many were held back during the preceding minute.
    /// </summary>
    internal sealed class CameraTelemetryLogLimiter
    {
        internal const int MaximumPerMinute = 10;
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

        private readonly object _lock = new object();
        private readonly Queue<DateTime> _admitted = new Queue<DateTime>();
        /// <summary>
        /// Refused observations grouped by the second they arrived in, oldest first, so a flood
        /// costs at most one entry per second of the window.
        /// </summary>
        private readonly LinkedList<KeyValuePair<DateTime, int>> _suppressed = new LinkedList<KeyValuePair<DateTime, int>>();

        internal bool TryReserve(DateTime nowUtc, out int suppressed)
        {
            lock (_lock)
            {
                DateTime cutoff = nowUtc - Window;
                while (_admitted.Count > 0 && _admitted.Peek() <= cutoff) _admitted.Dequeue();
                while (_suppressed.First != null && _suppressed.First.Value.Key <= cutoff) _suppressed.RemoveFirst();

                if (_admitted.Count < MaximumPerMinute)
                {
                    _admitted.Enqueue(nowUtc);
                    int held = 0;
                    foreach (var bucket in _suppressed) held += bucket.Value;
                    _suppressed.Clear();
                    suppressed = held;
                    return true;
                }

                DateTime second = new DateTime(nowUtc.Ticks - nowUtc.Ticks % TimeSpan.TicksPerSecond, nowUtc.Kind);
                var last = _suppressed.Last;
                if (last != null && last.Value.Key == second)
                    last.Value = new KeyValuePair<DateTime, int>(second, last.Value.Value + 1);
                else
                    _suppressed.AddLast(new KeyValuePair<DateTime, int>(second, 1));
                suppressed = 0;
                return false;
            }
        }
    }
}
