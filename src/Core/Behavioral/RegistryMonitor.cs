/*
 * Watches a set of registry keys for changes by polling on a timer. Start records a baseline
 * snapshot of each path, a map from value name to value text, keyed by the path's "HKLM\..." style
 * string. Each tick re-reads every path and diffs the fresh map against the stored one. It raises
 * RegistryChanged for each created, modified or deleted entry after tagging it with a suspicion
 * heuristic, then stores the fresh map as the new baseline. _lock serializes Start, Stop and path
 * list edits, while an Interlocked flag keeps ticks from overlapping; GetCurrentSnapshot and
 * ScanForSuspiciousEntries read the registry on demand and leave the stored baselines alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Quarivio.Core;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Monitors Windows registry autorun keys and security-sensitive registry values by polling.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        /// <summary>
        /// Baseline per monitored path, keyed by GetFullPath. Each inner map holds value texts
        /// under their value names, plus "__SUBKEY__name" markers and "subkey\value" entries for
        /// paths read one level deep. PollCallback replaces an entry after each diff that completes
        /// without error.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, string>> _snapshots;
        private readonly List<MonitoredRegistryPath> _monitoredPaths;
        private Timer _pollTimer;
        /// <summary>
        /// Set and cleared under _lock; PollCallback reads it first, so ticks that still fire after
        /// Stop return at once.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Used as both the timer's due time and its period.
        /// </summary>
        private readonly int _pollIntervalMs;
        private bool _disposed;
        /// <summary>
        /// Holds 1 while a poll runs and 0 otherwise, and is changed only through Interlocked.
        /// </summary>
        private int _pollInProgress;
        /// <summary>
        /// Guards start/stop and edits to _monitoredPaths; PollCallback takes it only to copy the
        /// list, and then iterates that copy.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Raised on the timer's thread-pool thread, once per change, while the poll is in
        /// progress.
        /// </summary>
        public event EventHandler<RegistryChange> RegistryChanged;

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Defaults to a poll every 2000 ms over the built-in path list.
        /// </summary>
        public RegistryMonitor()
            : this(pollIntervalMs: 2000, includeDefaultPaths: true)
        {
        }

        public RegistryMonitor(int pollIntervalMs)
            : this(pollIntervalMs, includeDefaultPaths: true)
        {
        }

        /// <summary>
        /// With includeDefaultPaths false the list starts empty, and only AddMonitoredPath fills
        /// it.
        /// </summary>
        internal RegistryMonitor(int pollIntervalMs, bool includeDefaultPaths)
        {
            // A zero or negative interval is rejected up front.
            if (pollIntervalMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(pollIntervalMs));

            _pollIntervalMs = pollIntervalMs;
            _snapshots = new ConcurrentDictionary<string, Dictionary<string, string>>();
            _monitoredPaths = includeDefaultPaths ? BuildMonitoredPaths() : new List<MonitoredRegistryPath>();
        }

        /// <summary>
        /// Entries with valuesOnly false, such as Services and CLSID, are read one subkey level
        /// deep, so each poll opens every immediate subkey beneath them; the rest read only the
        /// key's own values.
        /// </summary>
        private List<MonitoredRegistryPath> BuildMonitoredPaths()
        {
            return new List<MonitoredRegistryPath>
            {
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServices", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServicesOnce", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\ShellServiceObjectDelayLoad", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\AppCertDlls", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Custom", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\InstalledSDB", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa\OSConfig", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecurityProviders", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows\AppInit_DLLs", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion\Windows", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\KnownDLLs", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Classes\Exefile\Shell\Open\Command", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Classes\CLSID", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Active Setup\Installed Components", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Print\Monitors", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WinSock2\Parameters\Protocol_Catalog9\Catalog_Entries", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography\OID\EncodingType 0\CryptSIPDllVerifyIndirectData", valuesOnly: false),
                new MonitoredRegistryPath(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", valuesOnly: true),
                new MonitoredRegistryPath(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SilentProcessExit", valuesOnly: false),
            };
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_isRunning) return;
                _isRunning = true;
                // The baseline is taken before the timer exists, so the first tick diffs against
                // real data; without it every existing entry would come out as Created. These
                // registry reads run while _lock is held.
                TakeInitialSnapshots();
                // The first poll comes one interval after Start. A second Start while running has
                // already returned at the _isRunning check.
                _pollTimer = new Timer(PollCallback, null, _pollIntervalMs, _pollIntervalMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!_isRunning) return;
                _isRunning = false;
                // Stopping the timer before disposing it ends further ticks; a callback already
                // under way is not waited for and runs to its end.
                _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _pollTimer?.Dispose();
                _pollTimer = null;
            }
        }

        /// <summary>
        /// Called from Start under _lock, and overwrites any baseline left from an earlier run.
        /// </summary>
        private void TakeInitialSnapshots()
        {
            foreach (var monitored in _monitoredPaths)
            {
                var fullPath = monitored.GetFullPath();
                var snapshot = TakeSnapshot(monitored);
                _snapshots[fullPath] = snapshot;
            }
        }

        private Dictionary<string, string> TakeSnapshot(MonitoredRegistryPath monitored)
        {
            // Value names are compared case-insensitively, so names differing only in case share
            // one entry.
            var snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The 64-bit view is opened whatever the process bitness, which is why the
                // Wow6432Node path is listed on its own.
                using (var baseKey = RegistryKey.OpenBaseKey(monitored.Hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(monitored.SubKeyPath, writable: false))
                {
                    // A missing key gives an empty map, as does a key that cannot be opened,
                    // through the outer catch. A key that later appears then reports all its
                    // values as Created, and one that vanishes or becomes unreadable reports them
                    // all as Deleted.
                    if (key == null) return snapshot;

                    // Read values
                    foreach (var valueName in key.GetValueNames())
                    {
                        try
                        {
                            var val = key.GetValue(valueName);
                            // Multi-string values are joined; other non-string values become
                            // ToString text, so a binary value becomes its type name and content
                            // changes within it go unseen. A null value becomes an empty string.
                            snapshot[valueName] = ValueToString(val);
                        }
                        catch { }
                    }

                    // If not values-only, also read subkey values (1 level deep)
                    if (!monitored.ValuesOnly)
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            // Example: subkey "Foo" with value "ImagePath" under Services adds
                            // "__SUBKEY__Foo" = "present" and "Foo\ImagePath" = its text. The
                            // marker is written before the subkey is opened, so a subkey whose
                            // values cannot be read is still tracked for being added or removed.
                            snapshot[$"__SUBKEY__{subKeyName}"] = "present";
                            try
                            {
                                using (var subKey = key.OpenSubKey(subKeyName, writable: false))
                                {
                                    if (subKey == null) continue;
                                    foreach (var valueName in subKey.GetValueNames())
                                    {
                                        try
                                        {
                                            var val = subKey.GetValue(valueName);
                                            snapshot[$"{subKeyName}\\{valueName}"] = ValueToString(val);
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch
            {
                // Access denied or key not found - return empty snapshot
            }
            return snapshot;
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the timer fires.
        /// </summary>
        private void PollCallback(object state)
        {
            if (!_isRunning) return;
            // A tick that arrives while the previous poll is still running is skipped.
            if (Interlocked.CompareExchange(ref _pollInProgress, 1, 0) != 0) return;

            List<MonitoredRegistryPath> paths;
            lock (_lock)
            {
                // The list is copied under _lock so AddMonitoredPath and RemoveMonitoredPath can
                // run during a poll; the slow registry reads then happen outside the lock.
                paths = _monitoredPaths.ToList();
            }

            foreach (var monitored in paths)
            {
                try
                {
                    var fullPath = monitored.GetFullPath();
                    var newSnapshot = TakeSnapshot(monitored);

                    // With no stored baseline for the path, every entry found is reported as
                    // Created.
                    if (!_snapshots.TryGetValue(fullPath, out var oldSnapshot))
                        oldSnapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    var changes = DiffSnapshots(monitored, oldSnapshot, newSnapshot);

                    foreach (var change in changes)
                    {
                        // Each change is tagged before its event is raised, so handlers already
                        // see IsSuspicious set.
                        change.IsSuspicious = EvaluateSuspicion(change);
                        RegistryChanged?.Invoke(this, change);
                    }

                    // The baseline moves forward only after all events for the path are raised. If
                    // a handler throws, the catch skips this line and the same changes are raised
                    // again on the next tick.
                    _snapshots[fullPath] = newSnapshot;
                }
                catch
                {
                    // Ignore individual path poll errors
                }
            }

            // Each path has its own catch, so this reset is reached even when a path fails, and
            // later ticks are not blocked.
            Interlocked.Exchange(ref _pollInProgress, 0);
        }

        private static string ValueToString(object val)
        {
            // Example: a multi-string {"a", "b"} is stored as "a\nb", so reordering its parts
            // counts as a modification.
            if (val is string[] multi) return string.Join("\n", multi);
            return val?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Entries present only in the new map are Created, those in both with different text are
        /// Modified, and those only in the old map are Deleted. Names match case-insensitively
        /// through the maps' comparer, while text compares ordinally, so "C:\A" turning into "c:\a"
        /// is Modified. Example: old {A=1, B=2} and new {A=1, B=3, C=4} give B Modified and C
        /// Created, with nothing Deleted.
        /// </summary>
        private List<RegistryChange> DiffSnapshots(
            MonitoredRegistryPath monitored,
            Dictionary<string, string> oldSnap,
            Dictionary<string, string> newSnap)
        {
            var changes = new List<RegistryChange>();
            var fullPath = monitored.GetFullPath();

            // Check for new or modified values
            foreach (var kvp in newSnap)
            {
                if (!oldSnap.TryGetValue(kvp.Key, out var oldVal))
                {
                    changes.Add(new RegistryChange
                    {
                        KeyPath = fullPath,
                        ValueName = kvp.Key,
                        OldValue = string.Empty,
                        NewValue = kvp.Value,
                        Type = RegistryChangeType.Created,
                        Timestamp = DateTime.UtcNow
                    });
                }
                else if (!string.Equals(oldVal, kvp.Value, StringComparison.Ordinal))
                {
                    changes.Add(new RegistryChange
                    {
                        KeyPath = fullPath,
                        ValueName = kvp.Key,
                        OldValue = oldVal,
                        NewValue = kvp.Value,
                        Type = RegistryChangeType.Modified,
                        Timestamp = DateTime.UtcNow
                    });
                }
            }

            // Check for deleted values
            foreach (var kvp in oldSnap)
            {
                if (!newSnap.ContainsKey(kvp.Key))
                {
                    changes.Add(new RegistryChange
                    {
                        KeyPath = fullPath,
                        ValueName = kvp.Key,
                        OldValue = kvp.Value,
                        NewValue = string.Empty,
                        Type = RegistryChangeType.Deleted,
                        Timestamp = DateTime.UtcNow
                    });
                }
            }

            return changes;
        }

        /// <summary>
        /// "\run" matches Run, RunOnce, RunServices and Policies\Explorer\Run, so any Created entry
        /// under those is flagged whatever its value. "\lsa" matches both Lsa and Lsa\OSConfig,
        /// where Created and Modified entries are flagged alike.
        /// </summary>
        private bool EvaluateSuspicion(RegistryChange change)
        {
            // Rules run in order and the first match returns true; path and new value are
            // lowercased so the checks ignore case. A Deleted change has an empty NewValue, so the
            // value-text rules never fire for it.
            var path = change.KeyPath.ToLowerInvariant();
            // Example: a Modified value "powershell -nop ..." on any monitored path is flagged by
            // the executable rule. "-enc" as a substring also covers "-encodedcommand".
            var newVal = (change.NewValue ?? string.Empty).ToLowerInvariant();

            // Autorun/persistence keys
            if (path.Contains(@"\run") && change.Type == RegistryChangeType.Created)
                return true;

            // IFEO debugging backdoor
            if (path.Contains("image file execution options") && change.Type == RegistryChangeType.Created)
                return true;

            // AppInit DLLs
            if (path.Contains("appinit_dlls") || ContainsAny(change.ValueName, new[] { "AppInit_DLLs" }))
                return true;

            // Winlogon shell/userinit hijack
            if (path.Contains("winlogon") &&
                ContainsAny(change.ValueName, new[] { "Shell", "Userinit", "Notify" }))
                return true;

            // LSA authentication package manipulation
            if (path.Contains(@"\lsa") && change.Type != RegistryChangeType.Deleted)
                return true;

            // Security Providers
            if (path.Contains("securityproviders"))
                return true;

            // Boot execute
            if (path.Contains("bootexecute") || ContainsAny(change.ValueName, new[] { "BootExecute" }))
                return true;

            // Silent process exit monitoring
            if (path.Contains("silentprocessexit"))
                return true;

            // New value contains suspicious executables/scripts
            if (newVal.Contains("powershell") ||
                newVal.Contains("cmd.exe") ||
                newVal.Contains("wscript") ||
                newVal.Contains("cscript") ||
                newVal.Contains("mshta") ||
                newVal.Contains("regsvr32"))
                return true;

            // Paths in temp/user dirs
            if (newVal.Contains(@"\temp\") ||
                newVal.Contains(@"\tmp\") ||
                newVal.Contains("%temp%") ||
                newVal.Contains(@"\appdata\"))
                return true;

            // Commands with encoded content
            if (newVal.Contains("-enc") ||
                newVal.Contains("-encodedcommand") ||
                newVal.Contains("-nop") ||
                newVal.Contains("-windowstyle hidden"))
                return true;

            // Credential Provider hijacking
            if (path.Contains("credential providers") && change.Type == RegistryChangeType.Created)
                return true;

            // Print monitor hijacking
            if (path.Contains(@"print\monitors") && change.Type == RegistryChangeType.Created)
                return true;

            // Browser Helper Objects (malware persistence)
            if (path.Contains("browser helper objects") && change.Type == RegistryChangeType.Created)
                return true;

            // Active Setup (execution on user login)
            if (path.Contains("active setup") && change.Type == RegistryChangeType.Created)
                return true;

            // Service persistence (new service registrations)
            if (path.Contains("services") && change.Type == RegistryChangeType.Created)
            {
                // New values under Services pointing to binaries
                if (newVal.Contains(".exe") || newVal.Contains(".dll") || newVal.Contains(".sys"))
                    return true;
            }

            // Reached only when no rule matched. The services rule's substring also covers the
            // WinSock2 catalog path, and it flags only Created entries whose text names an .exe,
            // .dll or .sys file.
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test where a null or empty source is false; for example, a
        /// value name "ShellX" matches "Shell".
        /// </summary>
        private bool ContainsAny(string source, string[] targets)
        {
            if (string.IsNullOrEmpty(source)) return false;
            var lower = source.ToLowerInvariant();
            foreach (var t in targets)
            {
                if (lower.Contains(t.ToLowerInvariant())) return true;
            }
            return false;
        }

        /// <summary>
        /// Snapshots all monitored registry paths and returns the current registry entries
        /// as RegistryChange entries with type Created (baseline snapshot).
        /// </summary>
        public List<RegistryChange> GetCurrentSnapshot()
        {
            // Every entry is marked Created with no OldValue, so the Created-only rules fire on
            // every existing entry, such as each value under a Run key. Paths that fail to read
            // are skipped silently, and the stored baselines are not touched.
            var result = new List<RegistryChange>();

            foreach (var monitored in _monitoredPaths)
            {
                try
                {
                    var snap = TakeSnapshot(monitored);
                    var fullPath = monitored.GetFullPath();

                    foreach (var kvp in snap)
                    {
                        var change = new RegistryChange
                        {
                            KeyPath = fullPath,
                            ValueName = kvp.Key,
                            NewValue = kvp.Value,
                            Type = RegistryChangeType.Created,
                            Timestamp = DateTime.UtcNow
                        };
                        change.IsSuspicious = EvaluateSuspicion(change);
                        result.Add(change);
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Finds all suspicious autorun entries across known autorun registry locations.
        /// </summary>
        public List<RegistryChange> ScanForSuspiciousEntries()
        {
            // Build a combined snapshot of all autorun-relevant paths and flag suspicious entries
            return GetCurrentSnapshot()
                .Where(c => c.IsSuspicious)
                .ToList();
        }

        /// <summary>
        /// Add a custom registry path to monitor at runtime.
        /// </summary>
        public void AddMonitoredPath(RegistryHive hive, string subKeyPath, bool valuesOnly)
        {
            // The new path's baseline is taken at once only while running; when stopped, Start's
            // TakeInitialSnapshots covers it. The registry read happens while _lock is held.
            lock (_lock)
            {
                var path = new MonitoredRegistryPath(hive, subKeyPath, valuesOnly);
                _monitoredPaths.Add(path);

                if (_isRunning)
                {
                    // Take an initial snapshot of the newly added path
                    var fullPath = path.GetFullPath();
                    _snapshots[fullPath] = TakeSnapshot(path);
                }
            }
        }

        /// <summary>
        /// Remove a previously added monitored path.
        /// </summary>
        public void RemoveMonitoredPath(string fullPath)
        {
            lock (_lock)
            {
                // Matches the "HKLM\..." form produced by GetFullPath, ignoring case, and removes
                // every match if a path was added more than once.
                _monitoredPaths.RemoveAll(p =>
                    string.Equals(p.GetFullPath(), fullPath, StringComparison.OrdinalIgnoreCase));
                // The baseline is dropped under the exact fullPath string passed in.
                _snapshots.TryRemove(fullPath, out _);
            }
        }

        /// <summary>
        /// Returns the list of currently monitored registry paths.
        /// </summary>
        public List<string> GetMonitoredPaths()
        {
            lock (_lock)
            {
                // Returns a fresh list, so callers cannot alter the monitored set through it.
                return _monitoredPaths.Select(p => p.GetFullPath()).ToList();
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing, and Stop returns early on a monitor that is already
            // stopped.
            if (_disposed) return;
            _disposed = true;
            Stop();
            _snapshots.Clear();
        }

        // ─── Inner Classes ───

        private class MonitoredRegistryPath
        {
            public RegistryHive Hive { get; }
            public string SubKeyPath { get; }
            public bool ValuesOnly { get; }

            public MonitoredRegistryPath(RegistryHive hive, string subKeyPath, bool valuesOnly)
            {
                Hive = hive;
                SubKeyPath = subKeyPath;
                ValuesOnly = valuesOnly;
            }

            /// <summary>
            /// Example: LocalMachine with "SOFTWARE\X" gives "HKLM\SOFTWARE\X"; hives without a
            /// short name use the enum name. The string keys _snapshots, is matched by
            /// RemoveMonitoredPath, and becomes each change's KeyPath, which EvaluateSuspicion
            /// inspects.
            /// </summary>
            public string GetFullPath()
            {
                string hiveName;
                switch (Hive)
                {
                    case RegistryHive.LocalMachine:
                        hiveName = "HKLM";
                        break;
                    case RegistryHive.CurrentUser:
                        hiveName = "HKCU";
                        break;
                    case RegistryHive.ClassesRoot:
                        hiveName = "HKCR";
                        break;
                    case RegistryHive.Users:
                        hiveName = "HKU";
                        break;
                    default:
                        hiveName = Hive.ToString();
                        break;
                }
                return $@"{hiveName}\{SubKeyPath}";
            }
        }
    }
}
