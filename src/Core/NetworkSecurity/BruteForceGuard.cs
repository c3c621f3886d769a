/*
 * Detects logon brute force by subscribing to failed-logon records (event 4625) in the Windows
 * Security log and reading the source IP from each record's XML. Each IP's failures are counted in
 * a sliding time window. When the count reaches the threshold, the IP is either blocked through
 * the firewall or, if it is not blockable, logged and recorded. Start, Stop and Dispose are
 * serialized by one lock, while failure counting uses a separate lock. The internal constructor
 * takes the watcher's create, start and dispose steps as delegates, so tests can drive it without
 * a real event log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net;
using System.Threading;
using Quarivio.Core.Logging;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// Detection top-layer: watches the Windows Security log (event 4625 = failed logon) and
    /// identifies attempted brute force attacks. Blocks the originating IP if it fails too many
    /// times in a short window. Extremely efficient: no polling, events pushed by the EventLogWatcher.
    /// </summary>
    public class BruteForceGuard : IDisposable
    {
        /// <summary>
        /// Per-IP failure timestamps. Each List is read and changed only under _lock, because the
        /// concurrent dictionary does not make the lists themselves thread-safe.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<DateTime>> _failures =
            new ConcurrentDictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        /// <summary>Configurable threshold: N failures within the window = attack.</summary>
        public int FailureThreshold { get; set; } = 5;
        public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(2);

        public class BruteForceEvent : EventArgs
        {
            public string Ip;
            public int Failures;
            public TimeSpan Window;
            public bool AutoBlocked;
            /// <summary>
            /// Set when the event object is built, not when the failures occurred.
            /// </summary>
            public DateTime TimestampUtc = DateTime.UtcNow;
        }
        public event EventHandler<BruteForceEvent> BruteForceDetected;

        /// <summary>
        /// Guards only the watcher lifecycle fields. Event handling never takes this lock, so a
        /// slow Start or Stop does not stall failure counting.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        private readonly Func<EventLogWatcher> _watcherFactory;
        private readonly Action<EventLogWatcher> _watcherStarter;
        private readonly Action<EventLogWatcher> _watcherDisposer;
        private EventLogWatcher _watcher;
        private bool _disposed;
        private string _lastRuntimeError;
        private long _eventsSeen;
        private long _detections;

        public bool IsWatcherActive { get; private set; }

        public string LastRuntimeError
        {
            get { lock (_lifecycleLock) return _lastRuntimeError; }
        }

        public long EventsSeen => Interlocked.Read(ref _eventsSeen);
        public long Detections => Interlocked.Read(ref _detections);

        /// <summary>
        /// Production wiring: the watcher is created over the Security log, setting Enabled starts
        /// delivery, and teardown disables the watcher before disposing it.
        /// </summary>
        public BruteForceGuard()
            : this(CreateWatcher,
                   watcher => watcher.Enabled = true,
                   DisableAndDisposeWatcher)
        {
        }

        internal BruteForceGuard(
            Func<EventLogWatcher> watcherFactory,
            Action<EventLogWatcher> watcherStarter,
            Action<EventLogWatcher> watcherDisposer)
        {
            _watcherFactory = watcherFactory ?? throw new ArgumentNullException(nameof(watcherFactory));
            _watcherStarter = watcherStarter ?? throw new ArgumentNullException(nameof(watcherStarter));
            _watcherDisposer = watcherDisposer ?? throw new ArgumentNullException(nameof(watcherDisposer));
        }

        /// <summary>
        /// Does nothing while already active and throws once disposed. A failure to create or start
        /// the watcher is not rethrown: its message is stored in LastRuntimeError and a warning
        /// suggesting elevation is logged.
        /// </summary>
        public void Start()
        {
            lock (_lifecycleLock)
            {
                if (IsWatcherActive)
                    return;
                if (_disposed)
                    throw new ObjectDisposedException(nameof(BruteForceGuard));

                // Clears any watcher left over from an earlier failed start, so none leaks and the
                // handler is never attached twice.
                CleanupWatcherLocked();
                _lastRuntimeError = null;

                try
                {
                    _watcher = _watcherFactory();
                    if (_watcher == null)
                        throw new InvalidOperationException("The Security event-log watcher factory returned no watcher.");

                    // The handler is attached before the watcher is started, so no record arrives
                    // before someone is listening.
                    _watcher.EventRecordWritten += OnSecurityEvent;
                    _watcherStarter(_watcher);
                    IsWatcherActive = true;
                }
                catch (Exception ex)
                {
                    IsWatcherActive = false;
                    // GetBaseException reports the innermost cause instead of a wrapper's message.
                    _lastRuntimeError = ex.GetBaseException().Message;
                    CleanupWatcherLocked();
                    try { EventLogger.Instance.Warning("BruteForceGuard", "cannot watch the Security log (" + _lastRuntimeError + ") - run elevated for logon brute-force blocking"); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Unlike Dispose, this leaves the guard able to Start again.
        /// </summary>
        public void Stop()
        {
            lock (_lifecycleLock)
            {
                IsWatcherActive = false;
                CleanupWatcherLocked();
            }
        }

        public void Dispose()
        {
            lock (_lifecycleLock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                IsWatcherActive = false;
                CleanupWatcherLocked();
            }
        }

        private static EventLogWatcher CreateWatcher()
        {
            // The XPath filter lets only event ID 4625 reach the handler.
            var query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=4625)]]");
            return new EventLogWatcher(query);
        }

        private static void DisableAndDisposeWatcher(EventLogWatcher watcher)
        {
            if (watcher == null)
                return;

            try { watcher.Enabled = false; }
            catch { }
            try { watcher.Dispose(); }
            catch { }
        }

        /// <summary>
        /// The caller must hold _lifecycleLock. The field is cleared first, so a second call does
        /// nothing. Unsubscribing before disposal stops records from reaching the handler during
        /// teardown.
        /// </summary>
        private void CleanupWatcherLocked()
        {
            var watcher = _watcher;
            _watcher = null;
            if (watcher == null)
                return;

            try { watcher.EventRecordWritten -= OnSecurityEvent; }
            catch { }
            try { _watcherDisposer(watcher); }
            catch { }
        }

        /// <summary>
        /// Runs on the watcher's callback thread. Every exception is swallowed so that one bad
        /// record does not reach the watcher, and the record is disposed after use.
        /// </summary>
        private void OnSecurityEvent(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                using (EventRecord record = e.EventRecord)
                {
                    if (record == null)
                        return;

                    Interlocked.Increment(ref _eventsSeen);

                    string ip = ExtractIpFromEventXml(record.ToXml());
                    if (ip == null)
                        return;

                    if (RegisterFailedLogon(ip, DateTime.UtcNow))
                        React(ip);
                }
            }
            catch { }
        }

        /// <summary>Registers a failed-login attempt for an IP; returns true if a brute-force is detected.</summary>
        public bool RegisterFailedLogon(string ip, DateTime utcNow)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            lock (_lock)
            {
                if (!_failures.TryGetValue(ip, out var list))
                    _failures[ip] = list = new List<DateTime>();
                list.Add(utcNow);
                list.RemoveAll(t => t < utcNow - Window);
                if (list.Count >= FailureThreshold)
                {
                    // Resetting means the next detection needs a fresh threshold's worth of
                    // failures, rather than firing on every later failure.
                    list.Clear();
                    Interlocked.Increment(ref _detections);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// When Firewall is null, this also takes the else branch: the warning is logged and the
        /// null-conditional call skips recording.
        /// </summary>
        private void React(string ip)
        {
            // Only IPs that pass the public-routable guard (FirewallEngine.IsBlockableRemote) are
            // auto-blocked. A brute force from a LAN address is logged and recorded instead, so a
            // private host is never locked out by a blanket block rule.
            bool blocked = false;
            var fw = QuarivioEngine.Firewall;
            try
            {
                if (fw != null && FirewallEngine.IsBlockableRemote(ip))
                {
                    // BlockThreatIp's return value becomes AutoBlocked in the raised event.
                    blocked = fw.BlockThreatIp(ip, "logon brute force (" + FailureThreshold + " failures/" + (int)Window.TotalMinutes + "min)");
                }
                else
                {
                    try { EventLogger.Instance.Warning("BruteForceGuard", "logon brute force from LAN address " + ip + " - not auto-blocked (private range), investigate"); }
                    catch { }
                    // Still record the detection in the firewall's own block log/listing so the UI
                    // reflects what was seen, matching how a real block would.
                    try
                    {
                        fw?.RecordBlock(new BlockedConnection
                        {
                            TimeLocal = DateTime.Now,
                            RemoteIp = ip,
                            RemotePort = 0,
                            RuleName = "BruteForceGuard",
                            Reason = "logon brute force (LAN, not blocked)"
                        });
                    }
                    catch { }
                }
            }
            catch { }
            // Raised whether or not a block happened. Failures reports the configured threshold,
            // not a live count.
            try { BruteForceDetected?.Invoke(this, new BruteForceEvent { Ip = ip, Failures = FailureThreshold, Window = Window, AutoBlocked = blocked }); }
            catch { }
        }

        /// <summary>
        /// Extracts the originating IP from a 4625 event's XML (EventData "IpAddress" field),
        /// matching the attribute name case-insensitively and with either quote style.
        /// Returns null for "-" (anonymous/no-network logon noise) and for values that are not IPs.
        /// Null-safe and never throws.
        /// </summary>
        public static string ExtractIpFromEventXml(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            int nameIdx = xml.IndexOf("Name=\"IpAddress\"", StringComparison.OrdinalIgnoreCase);
            if (nameIdx < 0) nameIdx = xml.IndexOf("Name='IpAddress'", StringComparison.OrdinalIgnoreCase);
            if (nameIdx < 0) return null;
            int valStart = xml.IndexOf('>', nameIdx);
            if (valStart < 0) return null;
            int valEnd = xml.IndexOf('<', valStart);
            if (valEnd < 0) return null;
            string ip = xml.Substring(valStart + 1, valEnd - valStart - 1).Trim();
            if (ip.Length == 0 || ip == "-") return null;
            if (!IPAddress.TryParse(ip, out var parsed)) return null;
            // Returns the parsed address's own string form, so equal addresses written differently
            // map to one dictionary key.
            return parsed.ToString();
        }

        /// <summary>
        /// Counts in-window entries without pruning, and uses the real clock rather than a caller's
        /// time. Right after a detection it returns 0, because the list was cleared.
        /// </summary>
        public int FailureCount(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return 0;
            lock (_lock)
            {
                if (!_failures.TryGetValue(ip, out var list)) return 0;
                var cutoff = DateTime.UtcNow - Window;
                return list.Count(t => t >= cutoff);
            }
        }
    }
}
