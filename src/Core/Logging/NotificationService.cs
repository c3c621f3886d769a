/*
 * Queues user notifications, drops repeats and feeds them to the UI at a bounded rate through an
 * observable collection and events. Show builds a case-insensitive key from type, title and
 * message and rejects a key already accepted within the last 30 seconds; accepted items wait in a
 * concurrent queue. A 500 ms timer displays queued items while fewer than three are visible: each
 * goes into a bounded history and the recent collection, raises NotificationRequested and starts a
 * 5-second timer that dismisses it and frees its slot. A second timer prunes old keys every 10
 * seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Quarivio.Core.Logging
{
    /// <summary>
    /// Service for managing and displaying notifications.
    /// Supports queuing, deduplication, auto-dismiss, and history tracking.
    /// </summary>
    public sealed class NotificationService : IDisposable
    {
        /// <summary>
        /// Limits slots, not what the UI draws: a slot stays taken for AutoDismissMs after display,
        /// whatever MarkAsRead does.
        /// </summary>
        private const int MaxVisibleNotifications = 3;
        private const int AutoDismissMs = 5000;
        private const int HistoryCapacity = 100;
        /// <summary>
        /// Measured from when a key was accepted, and suppressed repeats do not extend it: accepted
        /// at 0 s, a repeat at 20 s is dropped and one at 31 s is accepted and restarts the window.
        /// </summary>
        private const int DuplicateSuppressionSeconds = 30;

        private static readonly Lazy<NotificationService> _instance =
            new Lazy<NotificationService>(() => new NotificationService());
        public static NotificationService Instance => _instance.Value;

        private readonly ObservableCollection<NotificationInfo> _recentNotifications;
        private readonly ConcurrentQueue<NotificationInfo> _pendingQueue;
        /// <summary>
        /// Maps each duplicate key to the time it was last accepted.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _recentHashes;
        private readonly List<NotificationInfo> _history;
        private readonly object _historyLock = new object();
        private readonly object _visibleLock = new object();
        /// <summary>
        /// Raised on display and lowered on auto-dismiss.
        /// </summary>
        private int _visibleCount;
        private Timer _processTimer;
        private Timer _cleanupTimer;
        private volatile bool _disposed;
        private long _totalShown;
        private long _totalSuppressed;
        /// <summary>
        /// Both events are raised on timer thread-pool threads, not on the UI thread.
        /// </summary>
        public event EventHandler<NotificationInfo> NotificationRequested;
        public event EventHandler<NotificationInfo> NotificationDismissed;

        public ObservableCollection<NotificationInfo> RecentNotifications => _recentNotifications;

        public int PendingCount => _pendingQueue.Count;

        public long TotalShown => Interlocked.Read(ref _totalShown);

        public long TotalSuppressed => Interlocked.Read(ref _totalSuppressed);

        /// <summary>
        /// Both timers start here, so the shared instance begins processing as soon as Instance is
        /// first read.
        /// </summary>
        public NotificationService()
        {
            _recentNotifications = new ObservableCollection<NotificationInfo>();
            _pendingQueue = new ConcurrentQueue<NotificationInfo>();
            _recentHashes = new ConcurrentDictionary<string, DateTime>();
            _history = new List<NotificationInfo>();
            _visibleCount = 0;

            // Timer to process queued notifications
            _processTimer = new Timer(ProcessPendingNotifications, null, 500, 500);

            // Timer to clean up expired duplicate hashes
            _cleanupTimer = new Timer(CleanupExpiredHashes, null, 10000, 10000);
        }

        public void Show(string title, string message, NotificationType type)
        {
            if (_disposed) return;

            var notification = new NotificationInfo(title, message, type);
            EnqueueNotification(notification);
        }

        public void ShowInfo(string title, string message) => Show(title, message, NotificationType.Info);

        public void ShowSuccess(string title, string message) => Show(title, message, NotificationType.Success);

        public void ShowWarning(string title, string message) => Show(title, message, NotificationType.Warning);

        public void ShowError(string title, string message) => Show(title, message, NotificationType.Danger);

        public void Show(NotificationInfo notification)
        {
            if (_disposed) return;
            if (notification == null) return;
            EnqueueNotification(notification);
        }

        /// <summary>
        /// Suppressed notifications only bump the counter; they never reach the queue or the
        /// history.
        /// </summary>
        private void EnqueueNotification(NotificationInfo notification)
        {
            // Dedup: compute a hash from title + message + type
            var hash = ComputeHash(notification);

            if (IsDuplicate(hash))
            {
                Interlocked.Increment(ref _totalSuppressed);
                return;
            }

            // The acceptance time is recorded before queuing, so a repeat arriving while this one
            // still waits in the queue is already suppressed.
            _recentHashes[hash] = DateTime.UtcNow;
            _pendingQueue.Enqueue(notification);
        }

        /// <summary>
        /// Example: with two visible and five queued, one is displayed this tick; the rest wait
        /// until dismiss timers free slots.
        /// </summary>
        private void ProcessPendingNotifications(object state)
        {
            if (_disposed) return;

            // Process items in the queue while we have visible slots available
            while (_visibleCount < MaxVisibleNotifications && _pendingQueue.TryDequeue(out var notification))
            {
                DisplayNotification(notification);
            }
        }

        private void DisplayNotification(NotificationInfo notification)
        {
            // Counted before the UI work so the loop in ProcessPendingNotifications sees the slot
            // as taken.
            Interlocked.Increment(ref _visibleCount);
            Interlocked.Increment(ref _totalShown);

            AddToHistory(notification);

            // Add to observable collection on UI thread if possible
            try
            {
                if (Application.Current != null)
                {
                    // Invoke blocks the timer thread until the UI thread has inserted the item, so
                    // collection-change notifications reach bound controls on their own thread;
                    // the newest sits at index 0.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _recentNotifications.Insert(0, notification);
                        TrimRecentNotifications();
                    });
                }
                else
                {
                    // Without a WPF application the collection is changed on the timer thread.
                    _recentNotifications.Insert(0, notification);
                    TrimRecentNotifications();
                }
            }
            catch (Exception)
            {
                // If the dispatcher call throws, the insert is done directly on the current
                // thread.
                _recentNotifications.Insert(0, notification);
                TrimRecentNotifications();
            }

            NotificationRequested?.Invoke(this, notification);

            // Schedule auto-dismiss
            Timer dismissTimer = null;
            // One-shot: the period is Infinite and the callback disposes its own timer;
            // dismissTimer is assigned long before the 5000 ms callback can run.
            dismissTimer = new Timer(_ =>
            {
                DismissNotification(notification);
                dismissTimer?.Dispose();
            }, null, AutoDismissMs, Timeout.Infinite);
        }

        private void DismissNotification(NotificationInfo notification)
        {
            // Auto-dismissed notifications are marked read, so they drop out of UnreadCount and
            // GetUnreadHistory.
            notification.IsRead = true;
            Interlocked.Decrement(ref _visibleCount);
            // Keeps the slot count from staying below zero.
            if (_visibleCount < 0) Interlocked.Exchange(ref _visibleCount, 0);

            NotificationDismissed?.Invoke(this, notification);
        }

        /// <summary>
        /// Only sets the flag: it frees no visible slot and raises no NotificationDismissed.
        /// </summary>
        public void MarkAsRead(NotificationInfo notification)
        {
            if (notification == null) return;
            notification.IsRead = true;
        }

        /// <summary>
        /// History and the recent collection mostly hold the same instances, so both are walked to
        /// cover items present in only one.
        /// </summary>
        public void MarkAllAsRead()
        {
            lock (_historyLock)
            {
                foreach (var n in _history)
                    n.IsRead = true;
            }

            try
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (var n in _recentNotifications)
                            n.IsRead = true;
                    });
                }
                else
                {
                    foreach (var n in _recentNotifications)
                        n.IsRead = true;
                }
            }
            catch (Exception)
            {
                // UI dispatcher may not be available
            }
        }

        /// <summary>
        /// A copy in display order, oldest first; the items themselves are shared, so IsRead
        /// changes still show.
        /// </summary>
        public List<NotificationInfo> GetHistory()
        {
            lock (_historyLock)
            {
                return new List<NotificationInfo>(_history);
            }
        }

        /// <summary>
        /// Newest first by CreatedAt, which is construction time, not display time; a count of zero
        /// or less gives an empty list.
        /// </summary>
        public List<NotificationInfo> GetHistory(int count)
        {
            lock (_historyLock)
            {
                return _history
                    .OrderByDescending(n => n.CreatedAt)
                    .Take(count)
                    .ToList();
            }
        }

        public List<NotificationInfo> GetUnreadHistory()
        {
            lock (_historyLock)
            {
                return _history
                    .Where(n => !n.IsRead)
                    .OrderByDescending(n => n.CreatedAt)
                    .ToList();
            }
        }

        public int UnreadCount
        {
            get
            {
                lock (_historyLock)
                {
                    return _history.Count(n => !n.IsRead);
                }
            }
        }

        /// <summary>
        /// The pending queue and duplicate keys are kept, so a notification that was just cleared
        /// is still suppressed for the rest of its window.
        /// </summary>
        public void ClearHistory()
        {
            lock (_historyLock)
            {
                _history.Clear();
            }

            try
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _recentNotifications.Clear();
                    });
                }
                else
                {
                    _recentNotifications.Clear();
                }
            }
            catch (Exception)
            {
                _recentNotifications.Clear();
            }
        }

        private void AddToHistory(NotificationInfo notification)
        {
            lock (_historyLock)
            {
                _history.Add(notification);
                // Evicts from the front, so the 101st display drops the oldest entry.
                while (_history.Count > HistoryCapacity)
                    _history.RemoveAt(0);
            }
        }

        private void TrimRecentNotifications()
        {
            // The collection is newest first, so trimming removes from the end.
            while (_recentNotifications.Count > HistoryCapacity)
                _recentNotifications.RemoveAt(_recentNotifications.Count - 1);
        }

        /// <summary>
        /// Example: Warning, "Disk", "Low" gives "warning|disk|low", so differently cased repeats
        /// count as duplicates.
        /// </summary>
        private string ComputeHash(NotificationInfo notification)
        {
            return (notification.Type + "|" + (notification.Title ?? string.Empty)
                + "|" + (notification.Message ?? string.Empty)).ToLowerInvariant();
        }

        private bool IsDuplicate(string hash)
        {
            if (_recentHashes.TryGetValue(hash, out var lastTime))
            {
                // Accepted at 12 s and asked again at 40 s is 28 s apart, under 30, so it counts
                // as a duplicate.
                if ((DateTime.UtcNow - lastTime).TotalSeconds < DuplicateSuppressionSeconds)
                    return true;
            }
            return false;
        }

        private void CleanupExpiredHashes(object state)
        {
            var expired = new List<string>();
            foreach (var kvp in _recentHashes)
            {
                // Keys older than 60 s are removed; keys between 30 and 60 s old stay but no
                // longer suppress, because IsDuplicate checks 30 s.
                if ((DateTime.UtcNow - kvp.Value).TotalSeconds > DuplicateSuppressionSeconds * 2)
                    expired.Add(kvp.Key);
            }
            foreach (var key in expired)
                _recentHashes.TryRemove(key, out _);
        }

        /// <summary>
        /// Only the two service timers stop: queued notifications are never displayed, dismiss
        /// timers already scheduled still fire, and later Show calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_processTimer != null)
            {
                _processTimer.Dispose();
                _processTimer = null;
            }

            if (_cleanupTimer != null)
            {
                _cleanupTimer.Dispose();
                _cleanupTimer = null;
            }
        }
    }
}
