/*
 * Records structured log entries in memory and on disk, through a lazily created shared instance
 * or separately constructed ones. Each accepted entry gets a sequence number and goes both into a
 * fixed-size ring buffer and into a concurrent write queue. The ring buffer serves recent-entry
 * lookups and filtered queries. A background timer drains the queue every two seconds in batches
 * of up to 500, appending formatted lines to one log file that is rotated into numbered files once
 * it reaches 10 MB. _ringLock guards the ring buffer, _fileLock serializes writes, rotation and
 * clearing, and Dispose stops the timer and drains what is still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.Logging
{
    /// <summary>
    /// Thread-safe structured event logger with ring buffer, file rotation, and configurable levels.
    /// Implements IDisposable for proper cleanup and supports async flush.
    /// </summary>
    public sealed class EventLogger : IDisposable
    {
        private const long MaxFileSize = 10 * 1024 * 1024; // 10 MB
        private const int MaxFileCount = 10;
        /// <summary>
        /// Once 10000 entries have been accepted, each new entry overwrites the oldest slot, so
        /// lookups and queries only ever see the latest 10000.
        /// </summary>
        private const int RingBufferCapacity = 10000;
        private const int FlushIntervalMs = 2000;

        /// <summary>
        /// Lazy's default thread-safe mode runs the factory once, even when several threads touch
        /// Instance first at the same time.
        /// </summary>
        private static readonly Lazy<EventLogger> _instance = new Lazy<EventLogger>(() => new EventLogger());
        public static EventLogger Instance => _instance.Value;

        private readonly string _logDirectory;
        private readonly string _logFilePath;
        private readonly ConcurrentQueue<LogEntry> _writeQueue;
        private readonly LogEntry[] _ringBuffer;
        /// <summary>
        /// The slot the next entry is written into; the oldest entry sits at (_ringHead -
        /// _ringCount) modulo capacity.
        /// </summary>
        private int _ringHead;
        /// <summary>
        /// Number of filled slots, which grows to RingBufferCapacity and then stays there.
        /// </summary>
        private int _ringCount;
        private readonly object _ringLock = new object();
        private readonly object _fileLock = new object();
        /// <summary>
        /// Incremented atomically for each accepted entry, so the first entry gets 1 and the value
        /// is also the running total.
        /// </summary>
        private long _sequenceCounter;
        private Timer _flushTimer;
        /// <summary>
        /// Volatile so the timer's thread-pool threads see the flag that Dispose sets.
        /// </summary>
        private volatile bool _disposed;
        private LogLevel _minimumLevel;

        public LogLevel MinimumLevel
        {
            get => _minimumLevel;
            set => _minimumLevel = value;
        }

        /// <summary>
        /// Entries accepted by Log but not yet appended to the file.
        /// </summary>
        public int BufferedCount => _writeQueue.Count;

        public EventLogger()
        {
            _logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Quarivio",
                "logs");
            _logFilePath = Path.Combine(_logDirectory, "quarivio.log");
            _writeQueue = new ConcurrentQueue<LogEntry>();
            _ringBuffer = new LogEntry[RingBufferCapacity];
            _ringHead = 0;
            _ringCount = 0;
            _sequenceCounter = 0;
            _minimumLevel = LogLevel.Trace;

            EnsureLogDirectory();

            // First tick after 2000 ms, then every 2000 ms, on thread-pool threads.
            _flushTimer = new Timer(FlushTimerCallback, null, FlushIntervalMs, FlushIntervalMs);
        }

        /// <summary>
        /// Constructor with custom log directory.
        /// </summary>
        public EventLogger(string logDirectory) : this()
        {
            // this() has already run, so the default directory was created where possible and the
            // flush timer is running; these assignments replace the paths that the timer and all
            // later writes use.
            _logDirectory = logDirectory;
            _logFilePath = Path.Combine(_logDirectory, "quarivio.log");
            EnsureLogDirectory();
        }

        private void EnsureLogDirectory()
        {
            // Failures are swallowed, so construction never throws because of the directory.
            try
            {
                if (!Directory.Exists(_logDirectory))
                    Directory.CreateDirectory(_logDirectory);
            }
            catch (Exception)
            {
                // If we can't create the log directory at init, defer until flush
            }
        }

        /// <summary>
        /// The same object reference goes into the ring buffer and the write queue, so later
        /// changes to it show in queries and in the line not yet written. The caller's entry is
        /// changed in place: logging one instance twice renumbers it and stores it twice.
        /// </summary>
        public void Log(LogEntry entry)
        {
            // After Dispose, and for null entries or levels below MinimumLevel (by the enum's
            // numeric order), the call returns without effect.
            if (_disposed) return;
            if (entry == null) return;

            // Filter by minimum level
            if (entry.Level < _minimumLevel) return;

            // Assign sequence number
            entry.SequenceNumber = Interlocked.Increment(ref _sequenceCounter);

            // LogEntry's constructors already stamp UtcNow, so this only fills entries whose
            // Timestamp was set back to default(DateTime).
            if (entry.Timestamp == default)
                entry.Timestamp = DateTime.UtcNow;

            // Add to ring buffer
            AddToRingBuffer(entry);

            // Queue for async file write
            _writeQueue.Enqueue(entry);
        }

        public void Log(LogLevel level, string source, string message)
        {
            Log(new LogEntry(level, source, message));
        }

        public void Log(LogLevel level, string source, string message, Exception exception)
        {
            Log(new LogEntry(level, source, message, exception));
        }

        /// <summary>
        /// Properties are copied key by key into the entry's own dictionary, so later edits to the
        /// caller's dictionary do not reach the entry.
        /// </summary>
        public void Log(LogLevel level, string source, string message, Dictionary<string, string> properties)
        {
            var entry = new LogEntry(level, source, message);
            if (properties != null)
            {
                foreach (var kvp in properties)
                    entry.Properties[kvp.Key] = kvp.Value;
            }
            Log(entry);
        }

        public void Trace(string source, string message) => Log(LogLevel.Trace, source, message);
        public void Trace(string source, string message, Dictionary<string, string> properties) => Log(LogLevel.Trace, source, message, properties);

        public void Debug(string source, string message) => Log(LogLevel.Debug, source, message);
        public void Debug(string source, string message, Dictionary<string, string> properties) => Log(LogLevel.Debug, source, message, properties);

        public void Info(string source, string message) => Log(LogLevel.Info, source, message);
        public void Info(string source, string message, Dictionary<string, string> properties) => Log(LogLevel.Info, source, message, properties);

        public void Warning(string source, string message) => Log(LogLevel.Warning, source, message);
        public void Warning(string source, string message, Exception exception) => Log(LogLevel.Warning, source, message, exception);
        public void Warning(string source, string message, Dictionary<string, string> properties) => Log(LogLevel.Warning, source, message, properties);

        public void Error(string source, string message) => Log(LogLevel.Error, source, message);
        public void Error(string source, string message, Exception exception) => Log(LogLevel.Error, source, message, exception);
        public void Error(string source, string message, Dictionary<string, string> properties) => Log(LogLevel.Error, source, message, properties);

        public void Critical(string source, string message) => Log(LogLevel.Critical, source, message);
        public void Critical(string source, string message, Exception exception) => Log(LogLevel.Critical, source, message, exception);
        public void Critical(string source, string message, Dictionary<string, string> properties) => Log(LogLevel.Critical, source, message, properties);

        private void AddToRingBuffer(LogEntry entry)
        {
            lock (_ringLock)
            {
                _ringBuffer[_ringHead] = entry;
                // Wraps the index: after slot 9999 the next entry goes to slot 0.
                _ringHead = (_ringHead + 1) % RingBufferCapacity;
                if (_ringCount < RingBufferCapacity)
                    _ringCount++;
            }
        }

        /// <summary>
        /// Returns the newest min(count, _ringCount) entries, oldest first. Example: with a full
        /// buffer, _ringHead 3 and count 5, startIndex is (3 - 5 + 10000) % 10000 = 9998, and slots
        /// 9998, 9999, 0, 1, 2 are read.
        /// </summary>
        public List<LogEntry> GetRecentEntries(int count)
        {
            lock (_ringLock)
            {
                var actual = Math.Min(count, _ringCount);
                var results = new List<LogEntry>(actual);
                int startIndex = (_ringHead - actual + RingBufferCapacity) % RingBufferCapacity;

                for (int i = 0; i < actual; i++)
                {
                    int idx = (startIndex + i) % RingBufferCapacity;
                    if (_ringBuffer[idx] != null)
                        results.Add(_ringBuffer[idx]);
                }

                return results;
            }
        }

        /// <summary>
        /// Walks backward from the newest slot, keeps entries at or above minimumLevel until count
        /// are found, then reverses them to oldest first. Example: with count 2, minimum Warning
        /// and newest entries Error, Info, Warning (oldest to newest), it collects Warning then
        /// Error and returns Error, Warning.
        /// </summary>
        public List<LogEntry> GetRecentEntries(int count, LogLevel minimumLevel)
        {
            lock (_ringLock)
            {
                var results = new List<LogEntry>();
                int idx = (_ringHead - 1 + RingBufferCapacity) % RingBufferCapacity;

                for (int i = 0; i < _ringCount && results.Count < count; i++)
                {
                    var entry = _ringBuffer[idx];
                    if (entry != null && entry.Level >= minimumLevel)
                        results.Add(entry);
                    idx = (idx - 1 + RingBufferCapacity) % RingBufferCapacity;
                }

                results.Reverse();
                return results;
            }
        }

        /// <summary>
        /// With no filter, it returns the newest 100 entries. Otherwise it scans from the oldest
        /// entry forward, so when more entries match than MaxResults (default 1000), the oldest
        /// matches are returned.
        /// </summary>
        public List<LogEntry> Query(EventFilter filter)
        {
            if (filter == null)
                return GetRecentEntries(100);

            lock (_ringLock)
            {
                var results = new List<LogEntry>();
                int maxResults = filter.MaxResults ?? 1000;
                // With a full buffer this equals _ringHead; with 5 entries and _ringHead 5 it is
                // 0.
                int startIdx = (_ringHead - _ringCount + RingBufferCapacity) % RingBufferCapacity;

                for (int i = 0; i < _ringCount && results.Count < maxResults; i++)
                {
                    int idx = (startIdx + i) % RingBufferCapacity;
                    var entry = _ringBuffer[idx];
                    if (entry != null && filter.Matches(entry))
                        results.Add(entry);
                }

                return results;
            }
        }

        private void FlushTimerCallback(object state)
        {
            FlushInternal();
        }

        private void FlushInternal()
        {
            if (_disposed) return;
            // The timer path writes a single batch per tick, so at most 500 entries every 2
            // seconds, or 250 a second on average; a faster sustained rate makes the queue grow
            // until Flush or Dispose drains it.
            FlushCore(drainAll: false);
        }

        /// <summary>
        /// Core flush implementation. When drainAll is true, loops until
        /// the queue is completely empty (used by explicit Flush() calls and Dispose).
        /// </summary>
        private void FlushCore(bool drainAll)
        {
            do
            {
                if (_writeQueue.IsEmpty) return;

                var entriesToWrite = new List<LogEntry>();
                LogEntry entry;
                // Batches are capped at 500 entries so one write stays bounded; drainAll repeats
                // the cycle until the queue is empty.
                while (entriesToWrite.Count < 500 && _writeQueue.TryDequeue(out entry))
                    entriesToWrite.Add(entry);

                // Another flusher can empty the queue between the IsEmpty check and dequeuing,
                // leaving this batch empty.
                if (entriesToWrite.Count == 0) return;

                // Dequeuing happens outside this lock, so batches taken by concurrent flushes can
                // reach the file in either order; SequenceNumber keeps the true order.
                lock (_fileLock)
                {
                    try
                    {
                        // Rotation is checked before appending, so the file can exceed 10 MB by
                        // one batch before the next flush rotates it.
                        RotateIfNeeded();

                        var sb = new StringBuilder();
                        foreach (var e in entriesToWrite)
                        {
                            sb.AppendLine(e.FormatForFile());
                            // FormatForFile already puts the exception type and message on the
                            // main line; the stack trace and each nested inner exception follow on
                            // indented lines.
                            if (e.Exception != null)
                            {
                                sb.AppendLine($"  Stack Trace: {e.Exception.StackTrace}");
                                var inner = e.Exception.InnerException;
                                while (inner != null)
                                {
                                    sb.AppendLine($"  Inner: {inner.GetType().Name}: {inner.Message}");
                                    inner = inner.InnerException;
                                }
                            }
                        }

                        // One append per batch. If it throws, the whole batch is dropped by the
                        // catch and not re-queued, though its entries stay in the ring buffer.
                        File.AppendAllText(_logFilePath, sb.ToString(), Encoding.UTF8);
                    }
                    catch (Exception)
                    {
                        // Logging failures must never crash the app
                    }
                }
            } while (drainAll && !_writeQueue.IsEmpty);
        }

        /// <summary>
        /// Once the current file reaches MaxFileSize, numbered files shift up by one and the
        /// current file becomes quarivio.1.log, so history runs from .1 (newest) to .10 (oldest).
        /// </summary>
        private void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(_logFilePath)) return;

                var fileInfo = new FileInfo(_logFilePath);
                if (fileInfo.Length < MaxFileSize) return;

                // Rotate existing log files
                for (int i = MaxFileCount - 1; i >= 1; i--)
                {
                    // Counting down from 9 to 1 frees each slot before it is filled: .9 moves to
                    // .10 (after deleting the old .10), then .8 to .9, down to .1 moving to .2.
                    string src = Path.Combine(_logDirectory, $"quarivio.{i}.log");
                    string dst = Path.Combine(_logDirectory, $"quarivio.{i + 1}.log");

                    if (File.Exists(dst))
                        File.Delete(dst);

                    if (File.Exists(src))
                        File.Move(src, dst);
                }

                // After the loop .1 has normally been moved away; the delete covers the case where
                // it remains, since File.Move throws when the destination exists.
                string firstRotation = Path.Combine(_logDirectory, "quarivio.1.log");
                if (File.Exists(firstRotation))
                    File.Delete(firstRotation);

                // The next append recreates the current file empty. A failure anywhere in here can
                // leave rotation partly done, and appending then continues to whatever file is
                // current.
                File.Move(_logFilePath, firstRotation);
            }
            catch (Exception)
            {
                // Rotation failure is non-fatal; we'll keep appending to the current file
            }
        }

        /// <summary>
        /// Runs on the caller's thread, drains every batch and does not check _disposed.
        /// </summary>
        public void Flush()
        {
            FlushCore(drainAll: true);
        }

        /// <summary>
        /// Goes through FlushInternal, so it writes a single batch of at most 500 and does nothing
        /// after Dispose, unlike Flush.
        /// </summary>
        public Task FlushAsync()
        {
            return Task.Run(() => FlushInternal());
        }

        /// <summary>
        /// Counts every accepted entry, including ones overwritten in the ring buffer, and is not
        /// reset by ClearLogs.
        /// </summary>
        public long TotalEntriesLogged => Interlocked.Read(ref _sequenceCounter);

        public string LogDirectory => _logDirectory;

        public string CurrentLogFile => _logFilePath;

        public long CurrentLogFileSize
        {
            get
            {
                try
                {
                    // Reports 0 both when the file is missing and when reading its size fails.
                    return File.Exists(_logFilePath) ? new FileInfo(_logFilePath).Length : 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The pattern matches the current file and the numbered ones. The sort is a plain string
        /// sort, so quarivio.10.log comes before quarivio.2.log.
        /// </summary>
        public List<string> GetLogFiles()
        {
            var files = new List<string>();
            try
            {
                if (Directory.Exists(_logDirectory))
                {
                    files.AddRange(
                        Directory.GetFiles(_logDirectory, "quarivio*.log")
                            .OrderBy(f => f));
                }
            }
            catch (Exception)
            {
                // Directory may not exist or be inaccessible
            }
            return files;
        }

        /// <summary>
        /// Deletion runs under _fileLock so no flush writes mid-deletion, and it stops at the first
        /// delete that throws. The write queue and sequence counter are left as they are, so queued
        /// entries land in a fresh file at the next flush.
        /// </summary>
        public void ClearLogs()
        {
            lock (_fileLock)
            {
                try
                {
                    var files = GetLogFiles();
                    foreach (var f in files)
                        File.Delete(f);
                }
                catch (Exception)
                {
                    // Clearing is best-effort
                }
            }

            // Resets the ring so lookups and queries return nothing until new entries arrive.
            lock (_ringLock)
            {
                Array.Clear(_ringBuffer, 0, _ringBuffer.Length);
                _ringHead = 0;
                _ringCount = 0;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before the final drain so Log rejects new entries and timer callbacks return at
            // their check; what remains is written on the calling thread.
            _disposed = true;

            if (_flushTimer != null)
            {
                _flushTimer.Dispose();
                _flushTimer = null;
            }

            // Final flush to ensure all buffered entries are written
            FlushCore(drainAll: true);
        }
    }
}
