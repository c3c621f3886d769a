/*
 * Watches WMI process-creation events, reads each new process's name, id and command line, and
 * matches the command line against a fixed set of regular expressions for script-driven and
 * in-memory execution. Every match becomes a detection: it is counted, added to a bounded queue of
 * recent items, raised through DetectionMade and logged. Start, Stop and the unexpected-stop
 * handler share one lock that guards the current watcher, the running flag and the last runtime
 * error. A watcher that stops by itself is retired and its reason kept, so callers can read health
 * through one snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// Data for one detection. CommandLine is cut to 400 characters plus "...", and DetectedAt is
    /// local time.
    /// </summary>
    public class FilelessDetectionEventArgs : EventArgs
    {
        public int Pid { get; set; }
        public string ProcessName { get; set; }
        public string CommandLine { get; set; }
        public FilelessPattern Pattern { get; set; }
        public string Evidence { get; set; }
        public Quarivio.Models.ThreatSeverity Severity { get; set; }
        public DateTime DetectedAt { get; set; }
    }

    /// <summary>
    /// Holds both values read under one lock, so the running state and the error always come from
    /// the same moment.
    /// </summary>
    public sealed class FilelessRuntimeSnapshot
    {
        internal FilelessRuntimeSnapshot(bool isRunning, string lastRuntimeError)
        {
            IsRunning = isRunning;
            LastRuntimeError = lastRuntimeError;
        }

        public bool IsRunning { get; }
        public string LastRuntimeError { get; }
    }

    /// <summary>
    /// Catches fileless malware execution chains: classic LOLBins that drive
    /// in-memory / WMI / .NET-reflective payloads.
    ///
    /// We watch Win32_Process creation events and pattern-match the command
    /// lines against known fileless signatures.
    ///
    /// Detected patterns:
    ///   1. PowerShell -EncodedCommand / -enc + base64 blobs
    ///   2. PowerShell DownloadString / Invoke-WebRequest + IEX
    ///   3. [Reflection.Assembly]::Load(FromBase64String(...))
    ///   4. WMI persistence (ActiveScriptEventConsumer / CommandLineEventConsumer)
    ///   5. bitsadmin.exe /transfer (BITS LOLBin)
    ///   6. certutil -urlcache / -decode (certutil LOLBin)
    ///   7. regsvr32 /s /n /u /i:http (Squiblydoo)
    ///   8. mshta.exe javascript: / http-based commands
    ///   9. rundll32 with non-Windows DLLs in unusual paths
    /// </summary>
    public class FilelessAttackDetector : IDisposable
    {
        public event EventHandler<FilelessDetectionEventArgs> DetectionMade;

        /// <summary>
        /// Null whenever no watcher is installed; it is replaced or cleared only while _lock is
        /// held.
        /// </summary>
        private ManagementEventWatcher _watcher;
        // Guard flag checked/set in Start()/Stop() to prevent double-start
        // (two active WMI watchers against the same EventHandler).
        private bool _running;
        /// <summary>
        /// Set by Dispose; after that, Start throws.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// The factory, starter and disposer are injected; the public constructor supplies the real
        /// WMI ones.
        /// </summary>
        private readonly Func<ManagementEventWatcher> _watcherFactory;
        private readonly Action<ManagementEventWatcher> _watcherStarter;
        private readonly Action<ManagementEventWatcher> _watcherDisposer;
        private readonly object _lock = new object();

        // Recent detections are capped to keep memory bounded during heavy activity.
        private readonly ConcurrentQueue<FilelessDetectionEventArgs> _recent = new ConcurrentQueue<FilelessDetectionEventArgs>();
        private const int MaxRecent = 500;
        /// <summary>
        /// Counts every emitted detection, and one command line can add several, so it can exceed
        /// the number of processes seen.
        /// </summary>
        private long _totalDetections;
        /// <summary>
        /// Cleared at each Start, set when a start fails or a watcher stops unexpectedly, and left
        /// as is by Stop.
        /// </summary>
        private string _lastRuntimeError;

        // Detection signatures
        private static readonly Regex PsEncoded = new Regex(
            @"\-(enc|encodedcommand|ec)\s+[A-Za-z0-9+/=]{40,}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A single token is enough here, so "DownloadFile" alone matches without any IEX.
        /// </summary>
        private static readonly Regex PsDownload = new Regex(
            @"(DownloadString|DownloadFile|Invoke\-WebRequest|IEX\s*\(\s*New-Object|\[System\.Net\.WebClient\])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// "FromBase64String(" alone is enough, so any command line that decodes base64 this way is
        /// rated Critical.
        /// </summary>
        private static readonly Regex ReflectiveLoad = new Regex(
            @"(\[Reflection\.Assembly\]::Load|\[System\.Reflection\.Assembly\]::Load|FromBase64String\()",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex WmiPersist = new Regex(
            @"(__EventFilter|CommandLineEventConsumer|ActiveScriptEventConsumer|Set-WmiInstance\s+\-Class)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The keyword may appear anywhere after the executable name, and "transfer" needs no
        /// leading slash.
        /// </summary>
        private static readonly Regex BitsAdmin = new Regex(
            @"bitsadmin(\.exe)?\s+.*(transfer|/addfile|/create)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex CertutilDecode = new Regex(
            @"certutil(\.exe)?\s+.*(-urlcache|-decode|-decodehex|-encode|-verifyctl)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The scheme must follow the whitespace directly, so nothing may stand between mshta and
        /// "javascript:", "vbscript:" or "http".
        /// </summary>
        private static readonly Regex MshtaJs = new Regex(
            @"mshta(\.exe)?\s+(javascript:|vbscript:|http)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Regsvr = new Regex(
            @"regsvr32(\.exe)?\s+.*(/i:http|scrobj\.dll|/s\s+/u\s+/i)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches any ".dll," before the first comma, which covers ordinary rundll32 calls;
        /// IsKnownRundllUsage narrows this before anything is reported.
        /// </summary>
        private static readonly Regex RundllSide = new Regex(
            @"rundll32(\.exe)?\s+[^,]*\.dll,",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// True only when the running flag is set and a watcher is present.
        /// </summary>
        public bool IsRunning => CaptureRuntimeHealth().IsRunning;
        public long TotalDetections => Interlocked.Read(ref _totalDetections);

        public string LastRuntimeError
        {
            get
            {
                lock (_lock) return this._lastRuntimeError;
            }
        }

        /// <summary>
        /// Takes the lock, so the running flag and the error cannot change between the two reads.
        /// </summary>
        public FilelessRuntimeSnapshot CaptureRuntimeHealth()
        {
            lock (_lock)
            {
                return new FilelessRuntimeSnapshot(this._running && this._watcher != null, this._lastRuntimeError);
            }
        }

        /// <summary>
        /// Uses the real WMI query, a plain Start call and a stop-then-dispose retirement.
        /// </summary>
        public FilelessAttackDetector()
            : this(CreateWatcher, watcher => watcher.Start(), StopAndDisposeWatcher)
        {
        }

        /// <summary>
        /// Rejects null delegates at construction so later calls never have to check them.
        /// </summary>
        internal FilelessAttackDetector(
            Func<ManagementEventWatcher> watcherFactory,
            Action<ManagementEventWatcher> watcherStarter,
            Action<ManagementEventWatcher> watcherDisposer)
        {
            this._watcherFactory = watcherFactory ?? throw new ArgumentNullException(nameof(watcherFactory));
            this._watcherStarter = watcherStarter ?? throw new ArgumentNullException(nameof(watcherStarter));
            this._watcherDisposer = watcherDisposer ?? throw new ArgumentNullException(nameof(watcherDisposer));
        }

        // Start() is idempotent: a second call while running installs no second watcher.
        //
        // EventArrived runs on a WMI dispatch thread without a SynchronizationContext,
        // so DetectionMade is raised on that thread; subscribers that update UI
        // must marshal themselves.
        public void Start()
        {
            lock (_lock)
            {
                // Checked before _disposed, so a second Start while running returns quietly;
                // Dispose clears _running, so a Start after disposal reaches the throw.
                if (_running) return;
                if (_disposed) throw new ObjectDisposedException(nameof(FilelessAttackDetector));
                // Removes any watcher left over from an earlier failed start before a new one is
                // made.
                CleanupWatcherLocked();
                _lastRuntimeError = null;
                try
                {
                    _watcher = _watcherFactory();
                    if (_watcher == null)
                        throw new InvalidOperationException("The WMI process watcher factory returned no watcher.");
                    // The flag is set before the starter runs because HandleUnexpectedWatcherStop
                    // ignores stops while not running. The lock is reentrant, so a Stopped
                    // callback on this same thread during start is handled at once.
                    _running = true;
                    _watcher.EventArrived += OnProcessCreated;
                    _watcher.Stopped += OnWatcherStopped;
                    // Kept so the watcher can be compared afterward; a stop handled during start
                    // sets _watcher to null and _running to false.
                    var startingWatcher = _watcher;
                    _watcherStarter(startingWatcher);
                    // Turns a stop seen during startup into a failure, using the recorded
                    // diagnostic as the message when one exists.
                    if (!_running || !ReferenceEquals(_watcher, startingWatcher))
                        throw new InvalidOperationException(
                            string.IsNullOrWhiteSpace(_lastRuntimeError)
                            ? "The WMI process watcher stopped during startup."
                            : _lastRuntimeError);
                    try { EventLogger.Instance.Info("FilelessDetector", "Started"); } catch { }
                }
                catch (Exception ex)
                {
                    // Start never rethrows. Callers learn of the failure through IsRunning and
                    // LastRuntimeError, and a more specific stop diagnostic already recorded is
                    // kept.
                    try { EventLogger.Instance.Warning("FilelessDetector", $"Start failed: {ex.Message}"); } catch { }
                    _running = false;
                    if (string.IsNullOrWhiteSpace(_lastRuntimeError))
                        _lastRuntimeError = ex.GetBaseException().Message;
                    CleanupWatcherLocked();
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                // A watcher left behind without the running flag also counts, so it is cleaned up
                // and "Stopped" is logged.
                bool wasRunning = _running || _watcher != null;
                _running = false;
                CleanupWatcherLocked();
                if (wasRunning) { try { EventLogger.Instance.Info("FilelessDetector", "Stopped"); } catch { } }
            }
        }

        /// <summary>
        /// WITHIN 1 sets a one-second polling interval for new Win32_Process instances.
        /// </summary>
        private static ManagementEventWatcher CreateWatcher()
        {
            var query = new WqlEventQuery(
                "SELECT * FROM __InstanceCreationEvent WITHIN 1 " +
                "WHERE TargetInstance ISA 'Win32_Process'");
            return new ManagementEventWatcher(query);
        }

        /// <summary>
        /// Each step swallows its own exception, so Dispose still runs when Stop throws.
        /// </summary>
        private static void StopAndDisposeWatcher(ManagementEventWatcher watcher)
        {
            if (watcher == null) return;
            try { watcher.Stop(); } catch { }
            try { watcher.Dispose(); } catch { }
        }

        /// <summary>
        /// Must run under _lock. _watcher is cleared and the handlers are detached before the
        /// disposer runs, so a Stopped notification raised while stopping neither reaches nor
        /// matches the current watcher.
        /// </summary>
        private void CleanupWatcherLocked()
        {
            var watcher = _watcher;
            _watcher = null;
            if (watcher == null) return;
            try { watcher.EventArrived -= OnProcessCreated; } catch { }
            try { watcher.Stopped -= OnWatcherStopped; } catch { }
            try { _watcherDisposer(watcher); } catch { }
        }

        /// <summary>
        /// Falls back to "unknown status" when the event args are null or Status cannot be read.
        /// </summary>
        private void OnWatcherStopped(object sender, StoppedEventArgs e)
        {
            string status = "unknown status";
            try { if (e != null) status = e.Status.ToString(); } catch { }
            HandleUnexpectedWatcherStop(
                sender as ManagementEventWatcher,
                "The WMI process watcher stopped unexpectedly (" + status + ").");
        }

        /// <summary>
        /// Acts only for the current watcher while running, so stops from retired watchers are
        /// ignored. State is cleared under the lock, while the disposer and logging run after it is
        /// released.
        /// </summary>
        private void HandleUnexpectedWatcherStop(ManagementEventWatcher stoppedWatcher, string diagnostic)
        {
            ManagementEventWatcher watcherToRetire;
            string normalizedDiagnostic = NormalizeRuntimeError(diagnostic);
            lock (_lock)
            {
                if (!this._running || stoppedWatcher == null || !ReferenceEquals(_watcher, stoppedWatcher))
                    return;
                this._running = false;
                this._lastRuntimeError = normalizedDiagnostic;
                watcherToRetire = _watcher;
                this._watcher = null;
                try { watcherToRetire.EventArrived -= OnProcessCreated; } catch { }
                try { watcherToRetire.Stopped -= OnWatcherStopped; } catch { }
            }
            try { _watcherDisposer(watcherToRetire); }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("FilelessDetector", "Failed to retire stopped WMI watcher: " + ex.GetBaseException().Message); } catch { }
            }
            try { EventLogger.Instance.Warning("FilelessDetector", normalizedDiagnostic); } catch { }
        }

        /// <summary>
        /// Lets tests simulate an unexpected stop without a real WMI watcher.
        /// </summary>
        internal void ReportWatcherStoppedForTest(ManagementEventWatcher stoppedWatcher, string diagnostic)
            => HandleUnexpectedWatcherStop(stoppedWatcher, diagnostic);

        /// <summary>
        /// Caps the message at 512 characters. For example, a 600-character diagnostic becomes its
        /// first 509 characters plus "...".
        /// </summary>
        private static string NormalizeRuntimeError(string diagnostic)
        {
            string normalized = string.IsNullOrWhiteSpace(diagnostic)
                ? "The WMI process watcher stopped unexpectedly."
                : diagnostic.Trim();
            return normalized.Length <= 512 ? normalized : normalized.Substring(0, 509) + "...";
        }

        /// <summary>
        /// Every failure is swallowed so the WMI thread never sees an exception. A missing or
        /// unconvertible ProcessId leaves the pid at 0, and a null command line becomes empty and
        /// is skipped by AnalyzeCommand.
        /// </summary>
        private void OnProcessCreated(object sender, EventArrivedEventArgs e)
        {
            try
            {
                var targetInstance = e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject;
                if (targetInstance == null) return;

                var procName = targetInstance.Properties["Name"].Value?.ToString() ?? string.Empty;
                var cmdLine = targetInstance.Properties["CommandLine"].Value?.ToString() ?? string.Empty;
                var procId = 0;
                try { procId = Convert.ToInt32(targetInstance.Properties["ProcessId"].Value); } catch { }

                AnalyzeCommand(procId, procName, cmdLine);
            }
            catch { }
        }

        /// <summary>
        /// Pattern-match a command line. Public so other engines (e.g. ETW) can reuse.
        /// </summary>
        // Our own executables are excluded.
        public void AnalyzeCommand(int pid, string processName, string commandLine)
        {
            // Empty or whitespace command lines produce nothing.
            if (string.IsNullOrWhiteSpace(commandLine)) return;
            if (SelfTrust.IsSelfProcess(pid) || SelfTrust.IsSelfCommandLine(commandLine)) return;

            // The lowercase copy is used only for the rundll32 allow-list; the regexes already
            // ignore case.
            string lower = commandLine.ToLowerInvariant();

            // Every check runs independently, so one command line can raise several detections.
            // For example, "powershell IEX (New-Object Net.WebClient).DownloadString(...)" matches
            // PsDownload once, and its evidence shows "IEX (New-Object" because the leftmost match
            // wins.
            TryEmit(pid, processName, commandLine, PsEncoded,
                FilelessPattern.PowerShellEncoded, Quarivio.Models.ThreatSeverity.High,
                "PowerShell -EncodedCommand with base64");

            TryEmit(pid, processName, commandLine, PsDownload,
                FilelessPattern.PowerShellDownloadString, Quarivio.Models.ThreatSeverity.High,
                "PowerShell in-memory download");

            TryEmit(pid, processName, commandLine, ReflectiveLoad,
                FilelessPattern.DotNetReflectiveLoad, Quarivio.Models.ThreatSeverity.Critical,
                ".NET reflective assembly load");

            TryEmit(pid, processName, commandLine, WmiPersist,
                FilelessPattern.WmiPersistence, Quarivio.Models.ThreatSeverity.Critical,
                "WMI persistence construct");

            TryEmit(pid, processName, commandLine, BitsAdmin,
                FilelessPattern.BitsAdminTransfer, Quarivio.Models.ThreatSeverity.High,
                "bitsadmin transfer");

            TryEmit(pid, processName, commandLine, CertutilDecode,
                FilelessPattern.CertutilDecode, Quarivio.Models.ThreatSeverity.High,
                "certutil decode/download LOLBin");

            TryEmit(pid, processName, commandLine, MshtaJs,
                FilelessPattern.MshtaJavascript, Quarivio.Models.ThreatSeverity.High,
                "mshta script from URL/inline");

            TryEmit(pid, processName, commandLine, Regsvr,
                FilelessPattern.RegsvrScriptlet, Quarivio.Models.ThreatSeverity.High,
                "regsvr32 scriptlet (squiblydoo)");

            // rundll32 with unusual DLL path → flag
            if (RundllSide.IsMatch(commandLine) && !IsKnownRundllUsage(lower))
            {
                // Reported without matched text. "rundll32.exe shell32.dll,Control_RunDLL
                // desk.cpl" lowers to contain "shell32.dll,control_rundll", so it is skipped.
                Emit(pid, processName, commandLine,
                    FilelessPattern.RundllSideload, Quarivio.Models.ThreatSeverity.Medium,
                    "rundll32 with non-standard DLL");
            }
        }

        /// <summary>
        /// Only the first match counts, and at most 80 characters of it go into the evidence; a
        /// 120-character match contributes its first 80.
        /// </summary>
        private void TryEmit(int pid, string processName, string cmd,
                             Regex rx, FilelessPattern pattern, Quarivio.Models.ThreatSeverity severity, string desc)
        {
            var m = rx.Match(cmd);
            if (!m.Success) return;
            Emit(pid, processName, cmd, pattern, severity, desc + " [" + m.Value.Substring(0, Math.Min(80, m.Value.Length)) + "]");
        }

        /// <summary>
        /// Runs on the caller's thread, which is a WMI dispatch thread for watched processes, and
        /// takes no lock. Subscriber and logger exceptions are swallowed so one failure does not
        /// stop the remaining checks.
        /// </summary>
        private void Emit(int pid, string processName, string cmd,
                          FilelessPattern pattern, Quarivio.Models.ThreatSeverity severity, string evidence)
        {
            Interlocked.Increment(ref _totalDetections);
            var ev = new FilelessDetectionEventArgs
            {
                Pid = pid,
                ProcessName = processName,
                CommandLine = Truncate(cmd, 400),
                Pattern = pattern,
                Evidence = evidence,
                Severity = severity,
                DetectedAt = DateTime.Now
            };
            // Enqueue and trim are not atomic, so concurrent emitters can briefly push the count
            // over MaxRecent before the loop trims it back.
            _recent.Enqueue(ev);
            // Drop the oldest entries to enforce the MaxRecent cap.
            while (_recent.Count > MaxRecent && _recent.TryDequeue(out _)) { }

            // A handler's exception also stops later subscribers in the invocation list.
            try { DetectionMade?.Invoke(this, ev); } catch { }
            try
            {
                EventLogger.Instance.Warning(
                    "FilelessDetector",
                    $"{pattern} in {processName} pid={pid}: {evidence}");
            }
            catch { }
        }

        /// <summary>
        /// Null or empty input is returned unchanged. A 401-character string becomes 400 characters
        /// plus "...".
        /// </summary>
        private static string Truncate(string s, int max)
            => string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max) + "...";

        /// <summary>
        /// These are substring checks on the whole lowercase command line, so a listed token
        /// anywhere in it exempts the call.
        /// </summary>
        private static bool IsKnownRundllUsage(string lower)
        {
            return lower.Contains("shell32.dll,control_rundll") ||
                   lower.Contains("printui.dll") ||
                   lower.Contains("shell32.dll,openas_rundll") ||
                   lower.Contains("user32.dll,lockworkstation") ||
                   lower.Contains("advpack.dll");
        }

        /// <summary>
        /// Returns a copy ordered oldest first, so later detections do not change a list already
        /// returned.
        /// </summary>
        public List<FilelessDetectionEventArgs> GetRecentDetections()
            => _recent.ToArray().ToList();

        /// <summary>
        /// A second call returns at once. The flag is set without the lock, and Stop then retires
        /// any watcher.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
