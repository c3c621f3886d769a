using System;
using System.Collections.Generic;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Bounded in-memory store of recent kernel events. Sources publish into it; readers such as
    /// <see cref="KernelEventCorrelator"/> only query it. Past the capacity the oldest event is
    /// dropped for each new one.
    /// </summary>
    public class KernelEventBus
    {
        private const int Capacity = 50000;

        private readonly object _lock = new object();
        private readonly KernelEvent[] _ring = new KernelEvent[Capacity];
        private int _next;
        private int _count;

        /// <summary>
        /// Adds one event. A null event is ignored.
        /// </summary>
        public void Publish(KernelEvent e)
        {
            if (e == null) return;
            lock (_lock)
            {
                _ring[_next] = e;
                _next = (_next + 1) % _ring.Length;
                if (_count < _ring.Length) _count++;
            }
        }

        /// <summary>
        /// Returns the newest events that satisfy the predicate, at most max of them, oldest
        /// first.
        /// </summary>
        public KernelEvent[] Query(Func<KernelEvent, bool> predicate, int max)
        {
            if (max <= 0) return Array.Empty<KernelEvent>();
            var found = new List<KernelEvent>(Math.Min(max, 1024));
            lock (_lock)
            {
                // Walks from the newest event backwards, so the cap keeps the most recent ones.
                for (int i = 0; i < _count && found.Count < max; i++)
                {
                    int index = (_next - 1 - i + _ring.Length) % _ring.Length;
                    KernelEvent e = _ring[index];
                    if (e != null && (predicate == null || predicate(e)))
                        found.Add(e);
                }
            }
            found.Reverse();
            return found.ToArray();
        }
    }
}
