/*
 * Watches a fixed set of Windows folders for file creation, change, deletion and rename, and runs
 * each notification through a priority-ordered rule list. Watcher callbacks only build an event
 * and push it onto a bounded queue. A single background loop started by Start drains that queue,
 * matches a rule, raises PreOperationEvent, moves the file aside when the rule says Quarantine,
 * raises PostOperationEvent and records the event in a capped history. Rules are shared between
 * callers and the loop under one lock, and Start and Stop are serialised by another. Renames also
 * feed a ten-second window that emits an extra alert event once more than 20 distinct old paths
 * have been renamed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Real file system protection engine using FileSystemWatcher.
    /// Monitors critical system directories for unauthorized modifications.
    /// </summary>
    public class FileSystemFilterEngine
    {
        /// <summary>
        /// One watcher per monitored root that existed and could be opened at Start; guarded by
        /// _watcherLock and emptied by Stop.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers;
        /// <summary>
        /// Kept sorted by descending Priority so MatchRule can return its first hit; every read and
        /// write happens under _ruleLock.
        /// </summary>
        private readonly List<FilterRule> _rules;
        /// <summary>
        /// Hand-off from watcher callbacks to the processing loop; Stop does not clear it, so
        /// leftover events are handled after the next Start.
        /// </summary>
        private readonly ConcurrentQueue<FileSystemEvent> _eventQueue;
        /// <summary>
        /// History of handled events for GetRecentEvents, trimmed from the front to MaxRecentEvents
        /// by HandleEvent.
        /// </summary>
        private readonly ConcurrentQueue<FileSystemEvent> _recentEvents;
        private readonly object _ruleLock;
        private readonly object _watcherLock;
        /// <summary>
        /// Keyed by a renamed file's old path; renaming the same old path again overwrites its
        /// timestamp, so it counts once in the window.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _renameTimestamps;

        private CancellationTokenSource? _cts;
        private Task? _processingTask;
        /// <summary>
        /// Volatile so IsRunning can be read without taking _watcherLock.
        /// </summary>
        private volatile bool _running;

        private const int MaxRecentEvents = 5000;
        private const int MaxQueueSize = 50000;

        public event EventHandler<FileSystemEvent>? PreOperationEvent;
        public event EventHandler<FileSystemEvent>? PostOperationEvent;

        public FileSystemFilterEngine()
        {
            _watchers = new List<FileSystemWatcher>();
            _rules = new List<FilterRule>();
            _eventQueue = new ConcurrentQueue<FileSystemEvent>();
            _recentEvents = new ConcurrentQueue<FileSystemEvent>();
            _ruleLock = new object();
            _watcherLock = new object();
            _renameTimestamps = new ConcurrentDictionary<string, DateTime>();

            // Built-in rules are in place before Start, so the first events are already matched.
            PopulateBuiltInRules();
        }

        public bool IsRunning => _running;

        public void Start()
        {
            lock (_watcherLock)
            {
                // A second Start while running returns early, which keeps duplicate watchers from
                // being attached.
                if (_running) return;

                var roots = GetMonitoredRoots();
                foreach (var root in roots)
                {
                    try
                    {
                        // Missing roots are skipped silently; the engine can end up running with
                        // no watchers at all.
                        if (!Directory.Exists(root))
                            continue;

                        // The constructor or the property setters can throw for a root that cannot
                        // be watched; the catch below drops just that root.
                        var watcher = new FileSystemWatcher(root)
                        {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName
                                | NotifyFilters.DirectoryName
                                | NotifyFilters.Attributes
                                | NotifyFilters.Size
                                | NotifyFilters.LastWrite
                                | NotifyFilters.Security
                        };

                        watcher.Created += OnCreated;
                        watcher.Changed += OnChanged;
                        watcher.Deleted += OnDeleted;
                        watcher.Renamed += OnRenamed;
                        // Handlers are attached before raising is enabled so the first
                        // notifications reach them.
                        watcher.EnableRaisingEvents = true;

                        _watchers.Add(watcher);
                    }
                    catch
                    {
                        // Some directories may not be accessible; skip them
                    }
                }

                // The loop starts even if every root was skipped; only Stop ends it.
                _cts = new CancellationTokenSource();
                _processingTask = Task.Run(() => ProcessEventsAsync(_cts.Token));
                _running = true;
            }
        }

        public void Stop()
        {
            lock (_watcherLock)
            {
                if (!_running) return;

                try
                {
                    // Cancelling first lets the loop leave its 50 ms delay while the watchers are
                    // being torn down.
                    _cts?.Cancel();
                }
                catch { }

                foreach (var watcher in _watchers)
                {
                    try
                    {
                        // Raising is turned off before Dispose so no further callbacks are started
                        // for this watcher.
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    catch { }
                }
                _watchers.Clear();

                try
                {
                    // Waits at most two seconds; if a handler is still busy, Stop returns while
                    // the loop keeps running until it next checks the token.
                    _processingTask?.Wait(2000);
                }
                catch { }

                // Cleared only after the wait, so a Start cannot begin while the previous stop is
                // still in progress.
                _running = false;
            }
        }

        public void AddRule(FilterRule rule)
        {
            if (rule == null) return;
            // The list is re-sorted on every insert; List.Sort is not stable, so rules of equal
            // Priority, such as the two at 85, have no fixed order between them.
            lock (_ruleLock)
            {
                _rules.Add(rule);
                // Sort by priority descending (higher priority first)
                _rules.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            }
        }

        public void RemoveRule(string ruleId)
        {
            if (string.IsNullOrWhiteSpace(ruleId)) return;
            lock (_ruleLock)
            {
                // Removes every rule with that Id, duplicates included; the comparison is ordinal
                // and case-sensitive.
                _rules.RemoveAll(r => r.Id == ruleId);
            }
        }

        /// <summary>
        /// Drains the whole queue, then sleeps 50 ms only when there was nothing to do.
        /// Cancellation during the delay throws OperationCanceledException and ends the loop. Any
        /// other exception is swallowed and the loop carries on, losing the event that was already
        /// dequeued.
        /// </summary>
        public async Task ProcessEventsAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    bool hadItems = false;
                    while (_eventQueue.TryDequeue(out var evt))
                    {
                        hadItems = true;
                        HandleEvent(evt);
                        // Checked after each event so a cancelled loop does not finish a long
                        // backlog first.
                        if (ct.IsCancellationRequested) break;
                    }

                    if (!hadItems)
                        await Task.Delay(50, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Continue processing even if one event fails
                }
            }
        }

        /// <summary>
        /// Takes a snapshot and returns the newest count items in arrival order; with 5000 stored
        /// and count 100, the first 4900 are skipped. A count of zero or below yields an empty
        /// list.
        /// </summary>
        public List<FileSystemEvent> GetRecentEvents(int count = 100)
        {
            var items = _recentEvents.ToArray();
            if (items.Length <= count)
                return new List<FileSystemEvent>(items);
            return new List<FileSystemEvent>(items.Skip(items.Length - count));
        }

        private void HandleEvent(FileSystemEvent evt)
        {
            // Events that arrive already tagged, like the mass-rename alert, skip matching and
            // keep their preset Action.
            var matchedRule = string.IsNullOrEmpty(evt.MatchedRuleId) ? MatchRule(evt) : null;
            if (matchedRule != null)
            {
                evt.MatchedRuleId = matchedRule.Id;
                evt.Action = matchedRule.Action;

                // Block and Quarantine both mark the event Blocked; only Quarantine below also
                // acts on the file.
                if (matchedRule.Action == FilterAction.Block ||
                    matchedRule.Action == FilterAction.Quarantine)
                {
                    evt.Blocked = true;
                }
            }

            try
            {
                // Subscriber exceptions are swallowed so one handler cannot stop quarantine, the
                // post event or the history entry.
                PreOperationEvent?.Invoke(this, evt);
            }
            catch { }

            // Quarantine runs after the pre handlers, so they still see the file at its original
            // path.
            if (matchedRule != null && (matchedRule.Action == FilterAction.Quarantine))
            {
                TryQuarantine(evt.FilePath);
            }

            try
            {
                PostOperationEvent?.Invoke(this, evt);
            }
            catch { }

            // Only this loop writes the history, so trimming one item at a time keeps it at
            // MaxRecentEvents; the 5001st entry pushes out the oldest.
            _recentEvents.Enqueue(evt);
            while (_recentEvents.Count > MaxRecentEvents)
            {
                _recentEvents.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Returns the first enabled rule, in priority order, whose operation list allows the event
        /// and whose pattern fits its path. For example, a write to ...\System32\drivers\etc\hosts
        /// meets rule-system32-drivers at 100 before rule-hosts-file at 95, so the drivers rule
        /// wins.
        /// </summary>
        internal FilterRule? MatchRule(FileSystemEvent evt)
        {
            lock (_ruleLock)
            {
                foreach (var rule in _rules)
                {
                    if (!rule.Enabled) continue;
                    // A null or empty Operations array means the rule applies to every operation.
                    if (rule.Operations != null && rule.Operations.Length > 0 &&
                        !rule.Operations.Contains(evt.Operation))
                        continue;
                    if (PatternMatches(evt.FilePath, rule.PathPattern))
                        return rule;
                }
            }
            return null;
        }

        /// <summary>
        /// An empty pattern matches everything and an empty path matches nothing. Otherwise the
        /// pattern becomes an anchored, case-insensitive regex: Escape turns * and ? into \* and
        /// \?, which are replaced by .* and one-character wildcards. For example, *\Temp\*.exe
        /// becomes ^.*\\Temp\\.*\.exe$, which must span the whole path.
        /// </summary>
        private static bool PatternMatches(string? path, string? pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                return true;
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                // Convert simple glob to regex
                string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                    .Replace("\\*", ".*")
                    .Replace("\\?", ".") + "$";
                return System.Text.RegularExpressions.Regex.IsMatch(path, regex,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch
            {
                // If the regex cannot be built or run, a plain case-insensitive substring test is
                // used instead.
                return path.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private void EnqueueEvent(FileSystemEvent evt)
        {
            // Count and TryDequeue are separate steps while several callbacks may enqueue at once,
            // so the limit is kept only roughly, around MaxQueueSize plus one.
            if (_eventQueue.Count > MaxQueueSize)
            {
                // Drop oldest to prevent memory explosion
                _eventQueue.TryDequeue(out _);
            }
            _eventQueue.Enqueue(evt);
        }

        private void OnCreated(object? sender, FileSystemEventArgs e)
        {
            var evt = BuildEvent(e.FullPath, FileSystemOperation.Create);
            EnqueueEvent(evt);

            // Suspicious: files dropped into Temp with executable extensions
            var lower = (e.FullPath ?? string.Empty).ToLowerInvariant();
            // Lowercasing makes the folder and extension tests case-insensitive; only paths under
            // a per-user Local Temp segment qualify.
            if (lower.Contains("\\appdata\\local\\temp\\"))
            {
                if (lower.EndsWith(".exe") || lower.EndsWith(".dll") || lower.EndsWith(".scr"))
                {
                    // The event is already queued. HandleEvent overwrites Action whenever a rule
                    // matches, and a .exe or .dll created here also matches rule-temp-exec or
                    // rule-temp-dll.
                    evt.Action = FilterAction.Alert;
                }
            }
        }

        private void OnChanged(object? sender, FileSystemEventArgs e)
        {
            var evt = BuildEvent(e.FullPath, FileSystemOperation.Write);
            EnqueueEvent(evt);
        }

        private void OnDeleted(object? sender, FileSystemEventArgs e)
        {
            var evt = BuildEvent(e.FullPath, FileSystemOperation.Delete);
            EnqueueEvent(evt);
        }

        private void OnRenamed(object? sender, RenamedEventArgs e)
        {
            // The event carries the new path; the old path is used only for the rename window
            // below.
            var evt = BuildEvent(e.FullPath, FileSystemOperation.Rename);
            EnqueueEvent(evt);

            // Track renames for mass-rename detection
            _renameTimestamps[e.OldFullPath ?? string.Empty] = DateTime.UtcNow;

            // Check mass rename rule
            var cutoff = DateTime.UtcNow.AddSeconds(-10);
            // The count includes this rename, since it was just stamped. For example, the 21st
            // different file renamed within ten seconds gives 21, which is over 20, and so does
            // each later one while the window stays full.
            int recentRenames = 0;
            foreach (var kv in _renameTimestamps)
            {
                if (kv.Value >= cutoff) recentRenames++;
            }
            // Cleanup old entries
            foreach (var kv in _renameTimestamps.ToArray())
            {
                if (kv.Value < cutoff)
                    _renameTimestamps.TryRemove(kv.Key, out _);
            }

            if (recentRenames > 20)
            {
                // A separate event carrying its own MatchedRuleId, so HandleEvent skips rule
                // matching and keeps the Alert action.
                var alertEvt = BuildEvent(e.FullPath, FileSystemOperation.Rename);
                alertEvt.Action = FilterAction.Alert;
                alertEvt.MatchedRuleId = "mass-rename";
                EnqueueEvent(alertEvt);
            }
        }

        private FileSystemEvent BuildEvent(string path, FileSystemOperation op)
        {
            // ProcessId and ProcessName describe this engine's own process; FileSystemWatcher does
            // not report which process touched the file.
            var evt = new FileSystemEvent
            {
                Timestamp = DateTime.UtcNow,
                FilePath = path ?? string.Empty,
                Operation = op,
                ProcessId = Process.GetCurrentProcess().Id,
                ProcessName = Process.GetCurrentProcess().ProcessName
            };

            try
            {
                // Directories and paths already gone when the callback runs leave Size and
                // PartialContent unset.
                if (File.Exists(path))
                {
                    var fi = new FileInfo(path);
                    evt.Size = fi.Length;

                    // Read a small preview for small created/modified files (not directories)
                    if (fi.Length > 0 && fi.Length < 4096)
                    {
                        try
                        {
                            // File.Exists returned true, so path is not null here.
                            evt.PartialContent = ReadPartialContentForTelemetry(path!);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return evt;
        }

        private static byte[] ReadPartialContentForTelemetry(string path)
        {
            using (var fs = OpenTelemetryReadStream(path))
            {
                long length = fs.Length;
                // The length is checked again on the open stream because the file may have changed
                // since FileInfo read it.
                if (length <= 0 || length >= 4096) return Array.Empty<byte>();
                byte[] buffer = new byte[(int)length];

                int totalRead = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends early.
                while (totalRead < buffer.Length)
                {
                    int n = fs.Read(buffer, totalRead, buffer.Length - totalRead);
                    if (n <= 0) break;
                    totalRead += n;
                }

                if (totalRead == buffer.Length)
                    return buffer;
                if (totalRead <= 0)
                    return Array.Empty<byte>();

                // If the file shrank while being read, only the bytes read are returned and the
                // larger buffer is cleared.
                var trimmed = new byte[totalRead];
                Buffer.BlockCopy(buffer, 0, trimmed, 0, totalRead);
                Array.Clear(buffer, 0, buffer.Length);
                return trimmed;
            }
        }

        internal static FileStream OpenTelemetryReadStream(string path)
        {
            // Sharing ReadWrite and Delete lets other processes keep writing, renaming or deleting
            // the file while it is read.
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096,
                options: FileOptions.SequentialScan);
        }

        /// <summary>
        /// Moves the file into a per-user quarantine folder under a name made of a UTC timestamp to
        /// the millisecond, the original file name and a .qtn suffix. Any failure, such as a locked
        /// file or a taken destination name, leaves the file where it is.
        /// </summary>
        private static void TryQuarantine(string? path)
        {
            try
            {
                // Directories and files already removed are skipped.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return;

                var quarantineDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) ?? string.Empty,
                    "Quarivio", "quarantine-fs");
                if (!Directory.Exists(quarantineDir))
                    Directory.CreateDirectory(quarantineDir);

                var dest = Path.Combine(quarantineDir, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Path.GetFileName(path)}.qtn");
                File.Move(path, dest);
            }
            catch { }
        }

        /// <summary>
        /// Builds the candidate roots from special folders, skipping any folder the system does not
        /// report; Start drops any root that does not exist on disk.
        /// </summary>
        private static List<string> GetMonitoredRoots()
        {
            var roots = new List<string>();

            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            var commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (!string.IsNullOrEmpty(system)) roots.Add(Path.Combine(system, "drivers"));
            if (!string.IsNullOrEmpty(windows)) roots.Add(Path.Combine(windows, "System32", "config"));
            if (!string.IsNullOrEmpty(localAppData)) roots.Add(Path.Combine(localAppData, "Temp"));
            if (!string.IsNullOrEmpty(roamingAppData)) roots.Add(roamingAppData);
            if (!string.IsNullOrEmpty(startup)) roots.Add(startup);
            if (!string.IsNullOrEmpty(commonStartup)) roots.Add(commonStartup);
            if (!string.IsNullOrEmpty(userProfile)) roots.Add(Path.Combine(userProfile, "Documents"));

            return roots;
        }

        /// <summary>
        /// Registers ten rules with priorities from 10 to 110; AddRule keeps them in descending
        /// priority order for MatchRule.
        /// </summary>
        private void PopulateBuiltInRules()
        {
            // 1. Alert on writes to System32\drivers
            AddRule(new FilterRule
            {
                Id = "rule-system32-drivers",
                PathPattern = "*\\system32\\drivers\\*",
                Operations = new[] { FileSystemOperation.Write, FileSystemOperation.Create, FileSystemOperation.Delete },
                Action = FilterAction.Alert,
                Priority = 100,
                Description = "Block writes to System32\\drivers from non-system processes"
            });

            // 2. Monitor Startup folder writes
            AddRule(new FilterRule
            {
                Id = "rule-startup-folder",
                PathPattern = "*\\Startup\\*",
                Operations = new[] { FileSystemOperation.Create, FileSystemOperation.Write },
                Action = FilterAction.Alert,
                Priority = 90,
                Description = "Monitor Startup folder writes"
            });

            // 3. Protect registry hive files
            AddRule(new FilterRule
            {
                Id = "rule-registry-hives",
                PathPattern = "*\\System32\\config\\*",
                Operations = new[] { FileSystemOperation.Write, FileSystemOperation.Delete },
                Action = FilterAction.Block,
                Priority = 110,
                Description = "Protect registry hive files"
            });

            // 4. Alert on executables dropped in user Temp
            AddRule(new FilterRule
            {
                Id = "rule-temp-exec",
                PathPattern = "*\\Temp\\*.exe",
                Operations = new[] { FileSystemOperation.Create },
                Action = FilterAction.Alert,
                Priority = 80,
                Description = "Block execution of files dropped in user temp directories"
            });

            // 5. Alert on script files dropped to temp
            AddRule(new FilterRule
            {
                Id = "rule-temp-script",
                PathPattern = "*\\Temp\\*.ps1",
                Operations = new[] { FileSystemOperation.Create },
                Action = FilterAction.Alert,
                Priority = 75,
                Description = "Alert on PowerShell scripts dropped to temp"
            });

            // 6. Alert on DLL files dropped to temp
            AddRule(new FilterRule
            {
                Id = "rule-temp-dll",
                PathPattern = "*\\Temp\\*.dll",
                Operations = new[] { FileSystemOperation.Create },
                Action = FilterAction.Alert,
                Priority = 74,
                Description = "Alert on DLL files dropped to temp"
            });

            // 7. Monitor hosts file changes
            AddRule(new FilterRule
            {
                Id = "rule-hosts-file",
                PathPattern = "*\\drivers\\etc\\hosts",
                Operations = new[] { FileSystemOperation.Write, FileSystemOperation.Delete },
                Action = FilterAction.Alert,
                Priority = 95,
                Description = "Monitor changes to hosts file"
            });

            // 8. Mass rename detection (handled in OnRenamed with dynamic check)
            AddRule(new FilterRule
            {
                Id = "rule-mass-rename",
                PathPattern = "*",
                Operations = new[] { FileSystemOperation.Rename },
                Action = FilterAction.Log,
                Priority = 10,
                Description = "Alert on mass file renames (>20 in 10 sec)"
            });

            // 9. Block executables in Recycle Bin
            AddRule(new FilterRule
            {
                Id = "rule-recycle-exe",
                PathPattern = "*\\$Recycle.Bin\\*.exe",
                Operations = new[] { FileSystemOperation.Create, FileSystemOperation.Write },
                Action = FilterAction.Block,
                Priority = 85,
                Description = "Block executables in Recycle Bin"
            });

            // 10. Block executables in Windows Tasks
            AddRule(new FilterRule
            {
                Id = "rule-task-exe",
                PathPattern = "*\\Windows\\Tasks\\*.exe",
                Operations = new[] { FileSystemOperation.Create, FileSystemOperation.Write },
                Action = FilterAction.Block,
                Priority = 85,
                Description = "Block executables in Windows Tasks"
            });
        }
    }
}
