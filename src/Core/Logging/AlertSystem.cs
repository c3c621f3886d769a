/*
 * Keeps alerts raised across the application, dropping repeats and bursts before recording them.
 * CreateAlert checks a lower-cased source-plus-description key against a five-minute window and a
 * per-source sliding minute, then adds the alert to a bounded history list and to an observable
 * collection for UI binding, going through the WPF dispatcher when an application exists. A timer
 * every 30 seconds prunes the dedupe cache, raises old unacknowledged warnings to Critical, and
 * auto-acknowledges alerts older than a day. Queries and statistics read the history, guarded by
 * _alertLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Quarivio.Core.Logging
{
    public sealed class AlertSystem : IDisposable
    {
        /// <summary>
        /// Lazy builds the shared instance, and starts its timer, on first access; the public
        /// constructor still allows separate instances with their own timers.
        /// </summary>
        private static readonly Lazy<AlertSystem> _instance = new(() => new AlertSystem());
        public static AlertSystem Instance => _instance.Value;

        /// <summary>
        /// A repeat of the same source and description within this many seconds is suppressed;
        /// cleanup keeps keys for twice this, 600 seconds.
        /// </summary>
        private const int DeduplicationWindowSeconds = 300;
        /// <summary>
        /// Checked only on each 30-second tick, so promotion can lag the threshold by up to one
        /// tick.
        /// </summary>
        private const int EscalationThresholdMinutes = 10;
        /// <summary>
        /// Limit over any trailing 60 seconds: the eleventh alert from one source in that span is
        /// suppressed.
        /// </summary>
        private const int RateLimitPerSourcePerMinute = 10;
        private const int AutoExpireHours = 24;
        /// <summary>
        /// Soft cap; trimming removes acknowledged entries first, then the oldest ones.
        /// </summary>
        private const int HistoryCapacity = 500;

        private readonly ObservableCollection<AlertEntry> _activeAlerts;
        /// <summary>
        /// Holds the time of the last accepted alert per key; suppressed repeats don't refresh it,
        /// so the window runs from the accepted alert.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _deduplicationCache;
        /// <summary>
        /// Each per-source queue is locked on itself, not on _alertLock.
        /// </summary>
        private readonly ConcurrentDictionary<string, Queue<DateTime>> _rateLimitTracker;
        private readonly List<AlertEntry> _alertHistory;
        private Timer? _maintenanceTimer;
        private volatile bool _disposed;

        /// <summary>
        /// Updated with Interlocked so producers and the timer thread can count without holding
        /// _alertLock.
        /// </summary>
        private long _totalCreated;
        private long _totalSuppressed;
        private long _totalEscalated;
        private long _totalExpired;

        public event EventHandler<AlertEntry>? AlertCreated;
        public event EventHandler<AlertEntry>? AlertAcknowledged;
        public event EventHandler<AlertEntry>? AlertEscalated;
        public event EventHandler<AlertEntry>? AlertExpired;

        public ObservableCollection<AlertEntry> ActiveAlerts => _activeAlerts;
        public long TotalCreated => Interlocked.Read(ref _totalCreated);
        public long TotalSuppressed => Interlocked.Read(ref _totalSuppressed);
        public long TotalEscalated => Interlocked.Read(ref _totalEscalated);
        public long TotalExpired => Interlocked.Read(ref _totalExpired);

        public AlertSystem()
        {
            _activeAlerts = new ObservableCollection<AlertEntry>();
            _deduplicationCache = new ConcurrentDictionary<string, DateTime>();
            _rateLimitTracker = new ConcurrentDictionary<string, Queue<DateTime>>();
            _alertHistory = new List<AlertEntry>();

            // First maintenance run after 30 s, then every 30 s on a thread-pool thread.
            _maintenanceTimer = new Timer(MaintenanceTick, null, 30000, 30000);
        }

        public AlertEntry? CreateAlert(string title, string description, string source, AlertSeverity severity)
        {
            return CreateAlert(title, description, source, severity, null);
        }

        /// <summary>
        /// Returns null when disposed, duplicate or rate limited; properties are copied key by key
        /// into the new entry.
        /// </summary>
        public AlertEntry? CreateAlert(string title, string description, string source, AlertSeverity severity, Dictionary<string, string>? properties)
        {
            if (_disposed) return null;

            // Title and severity aren't part of the key, so the same text with a different title
            // still counts as a duplicate.
            var dedupeKey = BuildDedupeKey(source, description);

            if (IsDuplicate(dedupeKey))
            {
                Interlocked.Increment(ref _totalSuppressed);
                return null;
            }

            // Example: with 10 accepted "Disk" alerts in the last minute the queue count meets the
            // limit, so this one is dropped.
            if (IsRateLimited(source))
            {
                Interlocked.Increment(ref _totalSuppressed);
                return null;
            }

            var alert = new AlertEntry
            {
                Title = title ?? string.Empty,
                Description = description ?? string.Empty,
                Source = source ?? string.Empty,
                Severity = severity,
                CreatedAt = DateTime.UtcNow
            };

            if (properties != null)
            {
                foreach (var kvp in properties)
                {
                    alert.Properties[kvp.Key] = kvp.Value;
                }
            }

            // Recorded only after both checks pass, so suppressed attempts neither extend the
            // dedupe window nor use rate budget.
            _deduplicationCache[dedupeKey] = DateTime.UtcNow;
            RecordRateLimit(source);

            lock (_alertLock)
            {
                _alertHistory.Add(alert);
                // Example: at 501 entries toRemove is 1; the scan drops the first acknowledged
                // entry, and if none exists the while loop drops index 0.
                if (_alertHistory.Count > HistoryCapacity)
                {
                    var toRemove = _alertHistory.Count - HistoryCapacity;
                    // i advances only when nothing was removed, because RemoveAt shifts the next
                    // entry into index i.
                    for (int i = 0; i < _alertHistory.Count && toRemove > 0;)
                    {
                        if (_alertHistory[i].IsAcknowledged)
                        {
                            _alertHistory.RemoveAt(i);
                            toRemove--;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    while (_alertHistory.Count > HistoryCapacity)
                        _alertHistory.RemoveAt(0);
                }
            }

            try
            {
                // Invoke blocks until the UI thread runs the add; without an application, or if
                // Invoke throws, the add runs directly under the lock.
                if (Application.Current != null)
                    Application.Current.Dispatcher.Invoke(() => { _activeAlerts.Add(alert); });
                else
                    lock (_alertLock) _activeAlerts.Add(alert);
            }
            catch (Exception)
            {
                lock (_alertLock) _activeAlerts.Add(alert);
            }

            Interlocked.Increment(ref _totalCreated);
            // Handlers run on the caller's thread, after the alert is in both collections.
            AlertCreated?.Invoke(this, alert);

            return alert;
        }

        /// <summary>
        /// Instance field initializers run before the constructor body, so the lock exists before
        /// any method runs.
        /// </summary>
        private readonly object _alertLock = new();

        /// <summary>
        /// Returns true for an already acknowledged alert too, raising AlertAcknowledged again.
        /// </summary>
        public bool AcknowledgeAlert(string alertId)
        {
            if (string.IsNullOrEmpty(alertId)) return false;

            AlertEntry? found = null;
            lock (_alertLock)
            {
                found = _alertHistory.FirstOrDefault(a => string.Equals(a.Id, alertId, StringComparison.OrdinalIgnoreCase));
            }

            if (found == null) return false;

            // This flag alone decides "active" for queries and statistics, which read the history
            // rather than the observable collection.
            found.IsAcknowledged = true;

            try
            {
                if (Application.Current != null)
                    Application.Current.Dispatcher.Invoke(() => { _activeAlerts.Remove(found); });
                else
                    lock (_alertLock) _activeAlerts.Remove(found);
            }
            catch (Exception)
            {
                lock (_alertLock) _activeAlerts.Remove(found);
            }

            AlertAcknowledged?.Invoke(this, found);
            return true;
        }

        /// <summary>
        /// Flags and events run outside the lock on a snapshot; the UI collection is then cleared
        /// in one step.
        /// </summary>
        public void AcknowledgeAll()
        {
            List<AlertEntry> unacknowledged;
            lock (_alertLock)
            {
                unacknowledged = _alertHistory.Where(a => !a.IsAcknowledged).ToList();
            }

            foreach (var alert in unacknowledged)
            {
                alert.IsAcknowledged = true;
                AlertAcknowledged?.Invoke(this, alert);
            }

            try
            {
                if (Application.Current != null)
                    Application.Current.Dispatcher.Invoke(() => { _activeAlerts.Clear(); });
                else
                    lock (_alertLock) _activeAlerts.Clear();
            }
            catch (Exception)
            {
                lock (_alertLock) _activeAlerts.Clear();
            }
        }

        /// <summary>
        /// Can differ from ActiveAlerts, since trimming the history doesn't touch the observable
        /// collection.
        /// </summary>
        public List<AlertEntry> GetActiveAlerts()
        {
            lock (_alertLock)
            {
                return _alertHistory.Where(a => !a.IsAcknowledged).ToList();
            }
        }

        /// <summary>
        /// Compares underlying enum values, so every severity at or above minimumSeverity is
        /// included.
        /// </summary>
        public List<AlertEntry> GetActiveAlerts(AlertSeverity minimumSeverity)
        {
            lock (_alertLock)
            {
                return _alertHistory.Where(a => !a.IsAcknowledged && a.Severity >= minimumSeverity).ToList();
            }
        }

        /// <summary>
        /// Newest first; a zero or negative maxEntries yields an empty list.
        /// </summary>
        public List<AlertEntry> GetAlertHistory(int maxEntries)
        {
            lock (_alertLock)
            {
                return _alertHistory.OrderByDescending(a => a.CreatedAt).Take(maxEntries).ToList();
            }
        }

        public List<AlertEntry> GetAlertsBySource(string source)
        {
            lock (_alertLock)
            {
                // Stored sources are never null, so a null argument matches nothing.
                return _alertHistory.Where(a => string.Equals(a.Source, source, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        public Dictionary<string, int> GetStatistics()
        {
            lock (_alertLock)
            {
                // Counters are narrowed from long to int; extra keys follow per severity and per
                // source present.
                var stats = new Dictionary<string, int>
                {
                    { "TotalCreated", (int)Interlocked.Read(ref _totalCreated) },
                    { "TotalSuppressed", (int)Interlocked.Read(ref _totalSuppressed) },
                    { "TotalEscalated", (int)Interlocked.Read(ref _totalEscalated) },
                    { "TotalExpired", (int)Interlocked.Read(ref _totalExpired) },
                    { "ActiveCount", _alertHistory.Count(a => !a.IsAcknowledged) },
                    { "AcknowledgedCount", _alertHistory.Count(a => a.IsAcknowledged) },
                    { "CriticalActive", _alertHistory.Count(a => !a.IsAcknowledged && a.Severity >= AlertSeverity.Critical) },
                    { "EmergencyActive", _alertHistory.Count(a => !a.IsAcknowledged && a.Severity == AlertSeverity.Emergency) }
                };

                foreach (var group in _alertHistory.GroupBy(a => a.Severity))
                {
                    stats[$"Severity_{group.Key}"] = group.Count();
                }

                foreach (var group in _alertHistory.GroupBy(a => a.Source))
                {
                    stats[$"Source_{group.Key}"] = group.Count();
                }

                return stats;
            }
        }

        private string BuildDedupeKey(string source, string description)
        {
            // Invariant lower-casing lets "Disk" and "DISK" share a key; null parts become empty.
            return $"{(source ?? string.Empty).ToLowerInvariant()}|{(description ?? string.Empty).ToLowerInvariant()}";
        }

        private bool IsDuplicate(string dedupeKey)
        {
            if (_deduplicationCache.TryGetValue(dedupeKey, out var lastSeen))
            {
                // Strict less-than: a repeat exactly 300 seconds later is accepted.
                if ((DateTime.UtcNow - lastSeen).TotalSeconds < DeduplicationWindowSeconds)
                    return true;
            }
            return false;
        }

        private bool IsRateLimited(string source)
        {
            // Null or empty sources skip rate limiting; RecordRateLimit skips them the same way.
            if (string.IsNullOrEmpty(source)) return false;
            var queue = _rateLimitTracker.GetOrAdd(source, _ => new Queue<DateTime>());

            lock (queue)
            {
                var cutoff = DateTime.UtcNow.AddMinutes(-1);
                // Timestamps older than one minute are dropped before counting, freeing budget one
                // slot at a time.
                while (queue.Count > 0 && queue.Peek() < cutoff)
                    queue.Dequeue();

                return queue.Count >= RateLimitPerSourcePerMinute;
            }
        }

        private void RecordRateLimit(string source)
        {
            if (string.IsNullOrEmpty(source)) return;
            // Queues are added per distinct source and not removed from the tracker.
            var queue = _rateLimitTracker.GetOrAdd(source, _ => new Queue<DateTime>());
            lock (queue)
            {
                queue.Enqueue(DateTime.UtcNow);
            }
        }

        private void MaintenanceTick(object? state)
        {
            if (_disposed) return;

            CleanDeduplicationCache();
            // Escalation runs before expiry, so a warning over 24 hours old is raised to Critical
            // and then expired in the same tick.
            EscalateWarnings();
            ExpireOldAlerts();
        }

        private void CleanDeduplicationCache()
        {
            var expired = new List<string>();
            foreach (var kvp in _deduplicationCache)
            {
                // Keys between 300 and 600 s old stay but no longer suppress anything, since
                // IsDuplicate compares against 300.
                if ((DateTime.UtcNow - kvp.Value).TotalSeconds > DeduplicationWindowSeconds * 2)
                    expired.Add(kvp.Key);
            }
            foreach (var key in expired)
            {
                _deduplicationCache.TryRemove(key, out _);
            }
        }

        private void EscalateWarnings()
        {
            List<AlertEntry> warnings;
            lock (_alertLock)
            {
                warnings = _alertHistory.Where(a =>
                    !a.IsAcknowledged &&
                    a.Severity == AlertSeverity.Warning &&
                    (DateTime.UtcNow - a.CreatedAt).TotalMinutes > EscalationThresholdMinutes).ToList();
            }

            // Escalated entries are no longer Warning, so each alert escalates at most once.
            foreach (var warning in warnings)
            {
                warning.Severity = AlertSeverity.Critical;
                warning.Properties["EscalatedAt"] = DateTime.UtcNow.ToString("o");
                warning.Properties["EscalationReason"] = "Warning persisted beyond threshold";
                Interlocked.Increment(ref _totalEscalated);
                AlertEscalated?.Invoke(this, warning);
            }
        }

        private void ExpireOldAlerts()
        {
            List<AlertEntry> expired;
            lock (_alertLock)
            {
                expired = _alertHistory.Where(a =>
                    !a.IsAcknowledged &&
                    (DateTime.UtcNow - a.CreatedAt).TotalHours > AutoExpireHours).ToList();
            }

            foreach (var alert in expired)
            {
                // Expiry acknowledges rather than deletes, so entries stay in history;
                // AlertExpired fires but AlertAcknowledged does not.
                alert.IsAcknowledged = true;
                alert.Properties["ExpiredAt"] = DateTime.UtcNow.ToString("o");
                Interlocked.Increment(ref _totalExpired);

                try
                {
                    if (Application.Current != null)
                        Application.Current.Dispatcher.Invoke(() => { _activeAlerts.Remove(alert); });
                    else
                        lock (_alertLock) _activeAlerts.Remove(alert);
                }
                catch (Exception)
                {
                    lock (_alertLock) _activeAlerts.Remove(alert);
                }

                AlertExpired?.Invoke(this, alert);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // A tick already running can finish; afterwards CreateAlert returns null while queries
            // and acknowledgement keep working.
            _disposed = true;

            if (_maintenanceTimer != null)
            {
                _maintenanceTimer.Dispose();
                _maintenanceTimer = null;
            }
        }
    }
}
