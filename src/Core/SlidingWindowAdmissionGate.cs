/*
 * Admits at most a fixed number of events within a sliding time window, keeping the timestamps of
 * admitted events in a first-in-first-out queue that each call prunes. TryReserve either admits
 * the event or counts it as suppressed. The number suppressed since the last admission is handed
 * back with the next successful reservation. Every field that changes is read and written under
 * one lock.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core
{
    internal sealed class SlidingWindowAdmissionGate
    {
        private readonly int _maximumAdmissions;
        private readonly TimeSpan _window;
        private readonly object _lock = new();
        private readonly Queue<DateTime> _admittedUtc = new();
        private DateTime _lastObservedUtc = DateTime.MinValue;
        private int _suppressedPendingReport;
        private long _suppressed;

        internal SlidingWindowAdmissionGate(int maximumAdmissions, TimeSpan window)
        {
            if (maximumAdmissions < 1)
                throw new ArgumentOutOfRangeException(nameof(maximumAdmissions));
            if (window <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(window));

            _maximumAdmissions = maximumAdmissions;
            _window = window;
        }

        internal bool TryReserve(DateTime observedAtUtc, out int priorSuppressed)
        {
            priorSuppressed = 0;
            // DateTime.MinValue is rejected outright and does not count toward either suppression
            // counter.
            if (observedAtUtc == DateTime.MinValue)
                return false;

            observedAtUtc = observedAtUtc.ToUniversalTime();
            lock (_lock)
            {
                // A timestamp earlier than the latest one seen is raised to that latest value.
                // This keeps the queue in nondecreasing order, so pruning only from its head stays
                // correct.
                if (_lastObservedUtc != DateTime.MinValue && observedAtUtc < _lastObservedUtc)
                    observedAtUtc = _lastObservedUtc;
                else
                    _lastObservedUtc = observedAtUtc;

                // Example: with a maximum of 3 and a 10 s window, admissions at 0, 2 and 4 s and a
                // call at 10 s, the entry at 0 s is removed because 10 − 0 ≥ 10. That leaves two
                // entries, so the call is admitted.
                while (_admittedUtc.Count > 0 && observedAtUtc - _admittedUtc.Peek() >= _window)
                    _admittedUtc.Dequeue();

                if (_admittedUtc.Count < _maximumAdmissions)
                {
                    _admittedUtc.Enqueue(observedAtUtc);
                    priorSuppressed = _suppressedPendingReport;
                    _suppressedPendingReport = 0;
                    return true;
                }

                // The pending-report count stops at int.MaxValue. The long total is never reset.
                if (_suppressedPendingReport < int.MaxValue)
                    _suppressedPendingReport++;
                _suppressed++;
                return false;
            }
        }

        internal long SuppressedCount
        {
            get { lock (_lock) return _suppressed; }
        }

        internal int CurrentAdmissionCount
        {
            get { lock (_lock) return _admittedUtc.Count; }
        }
    }
}
