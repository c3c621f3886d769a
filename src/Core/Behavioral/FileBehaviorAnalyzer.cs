/*
 * Watches folder trees with FileSystemWatcher and records each create, change, rename and delete
 * as a timestamped operation in one shared activity log under the key "global". A timer
 * re-examines that log every interval for ransomware-like renames, extension changes and
 * high-entropy writes, and for bursts of activity in sensitive folders, raising SuspiciousBehavior
 * alerts. Watcher callbacks add data while the timer callback reads and prunes it, so the log's
 * lists are guarded by locks. Start must run before any events or analysis happen, and Stop or
 * Dispose tears down the watchers and the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Analyzes file system behavior patterns to detect ransomware, data theft, and unauthorized encryption.
    /// Monitors file operations across all processes and identifies suspicious patterns.
    /// </summary>
    public class FileBehaviorAnalyzer : IDisposable
    {
        /// <summary>
        /// Keyed activity logs; every handler in this class uses the single key "global", so all
        /// folders and processes share one log.
        /// </summary>
        private readonly ConcurrentDictionary<string, ProcessFileActivity> _processActivities;
        private readonly List<FileSystemWatcher> _watchers;
        /// <summary>
        /// Set and cleared under _lock by Start and Stop; the timer callback reads it without the
        /// lock to skip work after Stop.
        /// </summary>
        private bool _isRunning;
        private bool _disposed;
        private Timer? _analysisTimer;
        /// <summary>
        /// Used as both the first delay and the period of the analysis timer.
        /// </summary>
        private readonly int _analysisIntervalMs;

        // Known ransom note file names
        private static readonly HashSet<string> RansomNoteNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "README.txt", "README.html",
            "DECRYPT.txt", "DECRYPT.html",
            "DECRYPT_INSTRUCTIONS.txt", "DECRYPT_INSTRUCTIONS.html",
            "HOW_TO_DECRYPT.txt", "HOW_TO_DECRYPT.html",
            "HOW_TO_RECOVER.txt", "HOW_TO_RECOVER.html",
            "RECOVERY.txt", "RECOVERY.html",
            "RESTORE_FILES.txt", "RESTORE_FILES.html",
            "YOUR_FILES.txt", "YOUR_FILES.html",
            "HELP_DECRYPT.txt", "HELP_DECRYPT.html",
            "READ_ME.txt", "READ_ME.html",
            "_readme.txt", "HELP_RECOVER_INSTRUCTIONS.txt",
            "#DECRYPT#.txt", "#DECRYPT#.html",
            "DECRYPT_YOUR_FILES.html", "!READM3!.txt"
        };

        // Sensitive directories for data theft detection
        private static readonly HashSet<string> SensitiveDirectories = new(StringComparer.OrdinalIgnoreCase)
        {
            "Documents", "Desktop", "Downloads", "Pictures",
            "Videos", "Music", "Contacts", "Favorites",
            "OneDrive", "Dropbox"
        };

        // Thresholds
        private const int RansomRenameThreshold = 50;         // files renamed in the window
        /// <summary>
        /// Each Detect method uses one of these windows, measured back from the tick's current
        /// time.
        /// </summary>
        private const int RansomRenameWindowSeconds = 10;     // time window for rename detection
        private const int BulkReadThreshold = 100;             // files read in the window
        private const int BulkReadWindowSeconds = 30;          // time window for read detection

        /// <summary>
        /// Event raised when suspicious file behavior is detected.
        /// </summary>
        public event EventHandler<FileBehaviorAlert>? SuspiciousBehavior;

        /// <summary>
        /// Gets whether the analyzer is running.
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Creates a new file behavior analyzer.
        /// </summary>
        public FileBehaviorAnalyzer() : this(5000)
        {
        }

        /// <summary>
        /// Serializes Start and Stop so the watcher list and timer are not built and torn down at
        /// the same time.
        /// </summary>
        private readonly object _lock = new();

        public FileBehaviorAnalyzer(int analysisIntervalMs)
        {
            _analysisIntervalMs = analysisIntervalMs;
            _processActivities = new ConcurrentDictionary<string, ProcessFileActivity>();
            _watchers = new List<FileSystemWatcher>();
        }

        /// <summary>
        /// Starts file behavior monitoring.
        /// </summary>
        public void Start()
        {
            // The whole user profile is watched, so every file event under it feeds the shared
            // log.
            Start(new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) });
        }

        /// <summary>
        /// Starts file behavior monitoring for specified paths.
        /// </summary>
        public void Start(string[] watchPaths)
        {
            lock (_lock)
            {
                // A second Start while running returns at once and ignores the new paths; Stop
                // followed by Start builds fresh watchers.
                if (_isRunning) return;
                _isRunning = true;

                // Each given folder is watched with its subfolders; a folder that cannot be
                // watched is skipped.
                foreach (var path in watchPaths)
                {
                    try
                    {
                        var watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true };
                        watcher.Created += OnFileCreated;
                        watcher.Changed += OnFileChanged;
                        watcher.Renamed += OnFileRenamed;
                        watcher.Deleted += OnFileDeleted;
                        watcher.EnableRaisingEvents = true;
                        _watchers.Add(watcher);
                    }
                    catch { }
                }

                // The first analysis runs one interval after Start, then repeats each interval on
                // a thread-pool thread.
                _analysisTimer = new Timer(AnalysisCallback, null, _analysisIntervalMs, _analysisIntervalMs);
            }
        }

        /// <summary>
        /// Stops file behavior monitoring.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_isRunning) return;
                _isRunning = false;

                // Halting the timer before disposal stops further ticks from being scheduled.
                _analysisTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _analysisTimer?.Dispose();
                _analysisTimer = null;

                foreach (var watcher in _watchers)
                {
                    try
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    catch { }
                }
                // Clearing the list lets a later Start add a fresh set without keeping disposed
                // watchers.
                _watchers.Clear();
            }
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            // Recording first puts the creation into the log before the file name is checked for a
            // ransom note.
            RecordOperation(e.FullPath, FileOpType.Create);

            // Check for suspicious new file creation
            CheckRansomNote(e.FullPath);
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            RecordOperation(e.FullPath, FileOpType.Write);
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            // Renames are recorded without entropy or size, unlike creates and writes.
            var op = new FileOperation
            {
                FilePath = e.FullPath,
                ProcessName = "unknown",
                Type = FileOpType.Rename,
                Timestamp = DateTime.UtcNow
            };

            // Track extension changes (ransomware signature)
            var oldExt = Path.GetExtension(e.OldFullPath).ToLowerInvariant();
            // Both extensions are lowercased, so "A.DOCX" renamed to "a.docx" is not counted as a
            // change.
            var newExt = Path.GetExtension(e.FullPath).ToLowerInvariant();

            const string key = "global";
            var activity = _processActivities.GetOrAdd(key, _ => new ProcessFileActivity(key));
            activity.AddOperation(op);

            // An extension change counts only when the extensions differ and the new one is
            // non-empty; for example report.docx to report.docx.locked gives ".docx" to ".locked"
            // and is recorded, while stripping an extension is not.
            if (!string.Equals(oldExt, newExt, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(newExt))
            {
                // The list is locked on itself, the same object PruneOldOperations and
                // DetectRansomwareBehavior lock, because watcher events and the timer can touch it
                // concurrently.
                lock (activity.ExtensionChanges)
                {
                    activity.ExtensionChanges.Add(new ExtensionChange
                    {
                        OldExtension = oldExt,
                        NewExtension = newExt,
                        Timestamp = DateTime.UtcNow
                    });
                }
            }
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            RecordOperation(e.FullPath, FileOpType.Delete);
        }

        /// <summary>
        /// Builds one operation per event and appends it to the shared log; for writes and creates
        /// it also samples the file's size and byte entropy.
        /// </summary>
        private void RecordOperation(string filePath, FileOpType opType)
        {
            // Calculate entropy for written files
            double entropy = 0;
            long bytesWritten = 0;
            if (opType == FileOpType.Write || opType == FileOpType.Create)
            {
                try
                {
                    var fileInfo = new FileInfo(filePath);
                    if (fileInfo.Exists)
                    {
                        // This is the file's whole current length, not the number of bytes the
                        // change added.
                        bytesWritten = fileInfo.Length;
                        // Entropy is measured only for non-empty files under 10 MB; larger or
                        // empty files keep entropy 0, which the average in
                        // DetectRansomwareBehavior filters out.
                        if (fileInfo.Length > 0 && fileInfo.Length < 10 * 1024 * 1024) // Skip > 10MB
                        {
                            entropy = CalculateFileEntropy(filePath);
                        }
                    }
                }
                catch { }
            }

            var op = new FileOperation
            {
                FilePath = filePath,
                ProcessName = "unknown",
                Type = opType,
                Timestamp = DateTime.UtcNow,
                BytesWritten = bytesWritten,
                NewEntropy = entropy
            };

            const string key = "global";
            var activity = _processActivities.GetOrAdd(key, _ => new ProcessFileActivity(key));
            activity.AddOperation(op);
        }

        private void CheckRansomNote(string filePath)
        {
            // Exact names match case-insensitively through the set's comparer.
            var fileName = Path.GetFileName(filePath);

            if (RansomNoteNames.Contains(fileName))
            {
                RaiseAlert("RansomNote", "Ransom note file created: " + filePath, 0.95);
            }

            // Check for common ransom note patterns
            var lower = fileName.ToLowerInvariant();
            // A name such as DECRYPT.txt passes both this check and the exact-name check, so one
            // file can raise two alerts.
            if (lower.Contains("decrypt") || lower.Contains("ransom") || 
                lower.Contains("recover") || lower.Contains("restore"))
            {
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext == ".txt" || ext == ".html" || ext == ".hta")
                {
                    RaiseAlert("PossibleRansomNote", "Suspicious file created: " + filePath, 0.7);
                }
            }
        }

        /// <summary>
        /// Computes Shannon entropy in bits per byte, from 0 for a single repeated byte to 8 when
        /// all 256 values appear equally often.
        /// </summary>
        private double CalculateFileEntropy(string filePath)
        {
            try
            {
                // Large artifacts are represented by their first bounded window.
                byte[] bytes = FileAnalysisPathGuard.ReadStableRegularFilePrefix(filePath, 256L * 1024 * 1024, 64 * 1024);
                if (bytes.Length == 0) return 0;

                var freq = new int[256];
                foreach (var b in bytes) freq[b]++;

                double entropy = 0;
                double length = bytes.Length;
                // Sum of -p log2 p over byte values present; for example bytes split evenly
                // between two values give p = 0.5 twice and an entropy of 1.0.
                for (int i = 0; i < 256; i++)
                {
                    if (freq[i] == 0) continue;
                    double p = freq[i] / length;
                    entropy -= p * Math.Log(p, 2);
                }
                return entropy;
            }
            catch (FileAnalysisException exception)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "FileBehaviorAnalyzer could not capture {0}: {1}",
                    filePath,
                    exception.Reason);

                return 8.0; // Maximum entropy for an unknown high-fidelity payload.
            }
        }

        /// <summary>
        /// Timer tick: runs all detectors on each log, then drops old entries.
        /// </summary>
        private void AnalysisCallback(object? state)
        {
            if (!_isRunning) return;

            foreach (var kvp in _processActivities)
            {
                try
                {
                    // Each log is analyzed in its own try block, so an exception in one detector
                    // pass does not stop the rest or the prune.
                    AnalyzeActivity(kvp.Value);
                }
                catch { }
            }

            // Pruning keeps five minutes of history, longer than the 10- and 30-second windows the
            // detectors read.
            PruneOldActivities();
        }

        /// <summary>
        /// The three detectors run in order and each may raise its own alerts; the same alert
        /// repeats every tick while its condition holds in the window.
        /// </summary>
        private void AnalyzeActivity(ProcessFileActivity activity)
        {
            DetectRansomwareBehavior(activity);
            DetectDataTheft(activity);
            DetectHighEntropyWrites(activity);
        }

        private void DetectRansomwareBehavior(ProcessFileActivity activity)
        {
            var now = DateTime.UtcNow;
            var windowStart = now.AddSeconds(-RansomRenameWindowSeconds);

            // Check for mass file renames
            var renames = activity.GetOperationsByType(FileOpType.Rename, windowStart);
            // For example 50 renames within the last 10 seconds raise an alert at 0.9 severity; 49
            // do not.
            if (renames.Count >= RansomRenameThreshold)
            {
                RaiseAlert("RansomwareRename",
                    "Mass file renames detected: " + renames.Count + " files in " + RansomRenameWindowSeconds + " seconds", 0.9);
            }

            // Check for extension changes (encrypted files pattern)
            List<ExtensionChange> extChanges;
            lock (activity.ExtensionChanges)
            {
                // Copying to a new list inside the lock lets the threshold checks run without
                // holding it.
                extChanges = activity.ExtensionChanges.Where(c => c.Timestamp >= windowStart).ToList();
            }
            if (extChanges.Count >= 20) // Lower threshold for extension changes
            {
                // Check if the new extensions are all the same (pattern of encryption)
                var uniqueExts = extChanges.Select(c => c.NewExtension).Distinct().ToList();
                // Twenty or more changes that land on at most three new extensions, such as all
                // renamed to ".locked", point to one encryption scheme.
                if (uniqueExts.Count <= 3)
                {
                    RaiseAlert("RansomwareExtension",
                        "Mass extension changes to: " + string.Join(", ", uniqueExts), 0.95);
                }
            }

            // Check for bulk read then bulk write pattern (encryption)
            var readWindow = now.AddSeconds(-BulkReadWindowSeconds);
            var reads = activity.GetOperationsByType(FileOpType.Read, readWindow);
            var writes = activity.GetOperationsByType(FileOpType.Write, readWindow);

            // Both counts must exceed 50 within 30 seconds; the rename threshold is reused here as
            // the count limit.
            if (reads.Count > RansomRenameThreshold && writes.Count > RansomRenameThreshold)
            {
                // Check for high entropy writes
                var avgEntropy = writes.Where(w => w.NewEntropy > 0).Select(w => w.NewEntropy).DefaultIfEmpty(0).Average();
                if (avgEntropy > 7.5)
                {
                    RaiseAlert("RansomwareEncryption",
                        "High entropy writes after mass reads (avg entropy: " + avgEntropy.ToString("F2") + ")", 0.95);
                }
            }
        }

        /// <summary>
        /// Counts every logged operation type, not just one kind, whose path sits in a sensitive
        /// folder within the last 30 seconds.
        /// </summary>
        private void DetectDataTheft(ProcessFileActivity activity)
        {
            var now = DateTime.UtcNow;

            // Detect reading many files from sensitive directories
            var window = now.AddSeconds(-BulkReadWindowSeconds);
            var sensitiveReads = activity.GetOperations(window)
                .Where(r => IsSensitivePath(r.FilePath))
                .ToList();

            if (sensitiveReads.Count >= BulkReadThreshold)
            {
                RaiseAlert("DataTheft",
                    "Bulk reads from sensitive directories: " + sensitiveReads.Count + " files", 0.8);
            }

            // Check for archive creates (potential exfiltration)
            foreach (var create in activity.GetOperationsByType(FileOpType.Create, window))
            {
                var ext = Path.GetExtension(create.FilePath).ToLowerInvariant();
                // Each archive created in the window is checked separately, so several archives
                // give several alerts in one tick.
                if (ext == ".zip" || ext == ".rar" || ext == ".7z" || ext == ".tar")
                {
                    // The archive alert needs only more than 20 sensitive-path operations, well
                    // below the 100 the bulk alert needs.
                    if (sensitiveReads.Count > 20)
                    {
                        RaiseAlert("DataExfiltration",
                            "Archive created after bulk reads from sensitive dirs: " + create.FilePath, 0.85);
                    }
                }
            }
        }

        private void DetectHighEntropyWrites(ProcessFileActivity activity)
        {
            var now = DateTime.UtcNow;
            var window = now.AddSeconds(-RansomRenameWindowSeconds);

            var highEntropyWrites = activity.GetOperationsByType(FileOpType.Write, window)
                .Where(w => w.NewEntropy > 7.8)
                .ToList();

            // For example eleven writes above 7.8 bits per byte within 10 seconds raise the alert;
            // ten do not.
            if (highEntropyWrites.Count > 10)
            {
                RaiseAlert("HighEntropyWrites",
                    "Multiple high-entropy file writes detected: " + highEntropyWrites.Count, 0.7);
            }
        }

        /// <summary>
        /// Matches only when a listed name appears as a whole folder between two backslashes, so
        /// C:\Users\a\Documents\x.txt matches while a file named Documents.txt directly in a folder
        /// does not.
        /// </summary>
        private bool IsSensitivePath(string filePath)
        {
            var lower = filePath.ToLowerInvariant();
            foreach (var dir in SensitiveDirectories)
            {
                if (lower.Contains("\\" + dir.ToLowerInvariant() + "\\"))
                {
                    return true;
                }
            }
            return false;
        }

        private void RaiseAlert(string alertType, string description, double severity)
        {
            // Handlers run synchronously on the calling thread, here the watcher or timer thread.
            SuspiciousBehavior?.Invoke(this, new FileBehaviorAlert
            {
                AlertType = alertType,
                Description = description,
                SeverityScore = severity,
                Timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Prunes both the operation list and the extension-change list of each log to the last
        /// five minutes.
        /// </summary>
        private void PruneOldActivities()
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-5);
            foreach (var kvp in _processActivities)
            {
                kvp.Value.PruneOldOperations(cutoff);
            }
        }

        public void Dispose()
        {
            // Repeated Dispose calls are ignored after the first.
            if (_disposed) return;
            _disposed = true;

            Stop();
            // Clearing the logs after Stop means no further tick reads them.
            _processActivities.Clear();
        }
    }

    /// <summary>
    /// Alert raised when suspicious file behavior is detected.
    /// </summary>
    public class FileBehaviorAlert : EventArgs
    {
        public string AlertType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// In this file alerts carry scores from 0.7 to 0.95.
        /// </summary>
        public double SeverityScore { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// One extension change from a rename, kept so the timer can count changes and their distinct
    /// new extensions in a window.
    /// </summary>
    internal class ExtensionChange
    {
        public string OldExtension { get; set; } = string.Empty;
        public string NewExtension { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Tracks file operation activity for a single process.
    /// </summary>
    internal class ProcessFileActivity
    {
        private readonly List<FileOperation> _operations;
        private readonly object _lock = new();

        /// <summary>
        /// The key this log was stored under in the analyzer's dictionary.
        /// </summary>
        public string ProcessKey { get; }
        /// <summary>
        /// Exposed directly; callers lock on this list object before reading or changing it.
        /// </summary>
        public List<ExtensionChange> ExtensionChanges { get; }

        public ProcessFileActivity(string processKey)
        {
            ProcessKey = processKey;
            _operations = new List<FileOperation>();
            ExtensionChanges = new List<ExtensionChange>();
        }

        /// <summary>
        /// Appends under the lock and caps the log at 50000 entries by dropping the oldest; at
        /// 50001 entries the first one is removed.
        /// </summary>
        public void AddOperation(FileOperation op)
        {
            lock (_lock)
            {
                _operations.Add(op);
                if (_operations.Count > 50000)
                {
                    _operations.RemoveRange(0, _operations.Count - 50000);
                }
            }
        }

        /// <summary>
        /// Returns a copied list, so callers can filter it after the lock is released.
        /// </summary>
        public List<FileOperation> GetOperations(DateTime since)
        {
            lock (_lock)
            {
                return _operations.Where(o => o.Timestamp >= since).ToList();
            }
        }

        public List<FileOperation> GetOperationsByType(FileOpType type, DateTime since)
        {
            lock (_lock)
            {
                return _operations.Where(o => o.Type == type && o.Timestamp >= since).ToList();
            }
        }

        /// <summary>
        /// Takes the operation lock and then the extension-change lock; other code takes the latter
        /// alone or after releasing the former, so the two are never acquired in the opposite
        /// order.
        /// </summary>
        public void PruneOldOperations(DateTime cutoff)
        {
            lock (_lock)
            {
                _operations.RemoveAll(o => o.Timestamp < cutoff);
                lock (ExtensionChanges)
                {
                    ExtensionChanges.RemoveAll(c => c.Timestamp < cutoff);
                }
            }
        }
    }
}
