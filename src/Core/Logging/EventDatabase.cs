/*
 * Stores log entries in an append-only data file of length-prefixed binary records, with a
 * separate index file of timestamp and offset pairs that is loaded into memory at startup. Appends
 * go into a buffer that is written out once it holds 100 entries, when a five-second timer fires,
 * or when a query, compaction or dispose forces a flush. Each flush syncs the data file and
 * republishes the whole index. Range queries binary-search the in-memory index and read records by
 * offset through the one shared data stream. Compaction rewrites both files without entries older
 * than 90 days, guarded by an on-disk transaction marker that startup and failed compactions use
 * to roll back or finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Quarivio.Core.Reliability;

namespace Quarivio.Core.Logging;

/// <summary>
/// Lightweight binary database for log entries.
/// Append-only data file with an in-memory index rebuilt from disk on startup.
/// Optimized for high-performance writes and range queries.
/// </summary>
public sealed class EventDatabase : IDisposable
{
    /// <summary>
    /// Append and AppendRange flush on the caller's thread once the buffer reaches this many
    /// entries; smaller batches wait for the timer or an explicit flush.
    /// </summary>
    private const int FlushThreshold = 100;
    /// <summary>
    /// Used as both the initial delay and the period of the background flush timer.
    /// </summary>
    private const int FlushIntervalMs = 5000;
    /// <summary>
    /// Compact drops records whose index timestamp is older than DateTime.UtcNow minus this many
    /// days.
    /// </summary>
    private const int RetentionDays = 90;
    /// <summary>
    /// First byte of every index file. LoadIndex quietly ignores a file with another value, while
    /// ReloadIndexAuthoritatively rejects it.
    /// </summary>
    private const byte FormatVersion = 1;
    /// <summary>
    /// Marker states. PENDING means live files may be partly replaced, so recovery restores the
    /// backups. COMMITTED means both compacted files are in place, so recovery only cleans up.
    /// </summary>
    private const string PendingTransactionState = "PENDING";
    private const string CommittedTransactionState = "COMMITTED";
    private readonly string _dataDirectory;
    private readonly string _dataFilePath;
    private readonly string _indexFilePath;
    /// <summary>
    /// While this file exists a compaction transaction is open. Its two lines give the state and
    /// the transaction id, and every related temp, backup and rollback path is built from that id.
    /// </summary>
    private readonly string _transactionMarkerPath;
    /// <summary>
    /// Guards _writeBuffer, and every caller of FlushBuffer holds it. When both locks are needed
    /// this one is taken first, as in Compact and Clear.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Guards _indexCache and the position of _dataStream, which reads and appends share, so a seek
    /// and the reads that follow it must stay inside this lock. Monitor locks are reentrant, so
    /// ReadRecordAt can take it again while a query already holds it.
    /// </summary>
    private readonly object _indexLock = new();
    private readonly List<LogEntry> _writeBuffer;
    /// <summary>
    /// In-memory copy of the index, kept in append order. The range searches treat it as sorted
    /// ascending by Timestamp.
    /// </summary>
    private readonly List<IndexEntry> _indexCache;
    private Timer? _flushTimer;
    private volatile bool _disposed;
    private long _totalRecords;
    /// <summary>
    /// Single handle used for both appends and reads. It is null when opening failed or while
    /// Compact has it closed, and flushes and reads then do nothing.
    /// </summary>
    private FileStream? _dataStream;

    /// <summary>
    /// Gets the total number of records in the database.
    /// </summary>
    public long TotalRecords => Interlocked.Read(ref _totalRecords);

    /// <summary>
    /// Gets the path to the data directory.
    /// </summary>
    public string DataDirectory => _dataDirectory;

    /// <summary>
    /// Creates a new EventDatabase using the default data directory.
    /// </summary>
    public EventDatabase() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Quarivio", "eventdb"))
    {
    }

    /// <summary>
    /// Creates a new EventDatabase at the specified directory.
    /// </summary>
    /// <param name="dataDirectory">Directory path for data storage.</param>
    public EventDatabase(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
        _dataFilePath = Path.Combine(_dataDirectory, "events.dat");
        _indexFilePath = Path.Combine(_dataDirectory, "events.idx");
        _transactionMarkerPath = Path.Combine(_dataDirectory, "events.compact.txn");
        _writeBuffer = new List<LogEntry>();
        _indexCache = new List<IndexEntry>();

        // Recovery runs before LoadIndex so the index read into memory belongs to whichever file
        // generation recovery keeps. Exceptions from recovery propagate out of the constructor,
        // while directory, index and data-file failures are swallowed.
        EnsureDirectory();
        RecoverInterruptedCompaction();
        LoadIndex();
        OpenDataFile();

        // The timer is created last, so its first callback, after 5000 ms, runs against fully
        // loaded state.
        _flushTimer = new Timer(FlushTimerCallback, null, FlushIntervalMs, FlushIntervalMs);
    }

    /// <summary>
    /// A failure to create the directory is swallowed. Later opens then fail too and leave
    /// _dataStream null.
    /// </summary>
    private void EnsureDirectory()
    {
        try
        {
            if (!Directory.Exists(_dataDirectory))
            {
                Directory.CreateDirectory(_dataDirectory);
            }
        }
        catch (Exception)
        {
        }
    }

    private void OpenDataFile()
    {
        try
        {
            // FileShare.Read lets others read the file while this handle writes. Seeking to the
            // end makes the first flush append after existing records, and any failure leaves
            // _dataStream null.
            _dataStream = new FileStream(_dataFilePath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.Read, 8192);
            _dataStream.Seek(0, SeekOrigin.End);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Best-effort load with no check of offsets against the data file. A missing file, another
    /// version byte or a read error leaves the cache empty. On success the record count is taken
    /// from the header.
    /// </summary>
    private void LoadIndex()
    {
        lock (_indexLock)
        {
            _indexCache.Clear();
            try
            {
                if (!File.Exists(_indexFilePath))
                {
                    return;
                }

                using var fs = new FileStream(_indexFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fs);

                var version = reader.ReadByte();
                if (version != FormatVersion) return;

                var count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var entry = new IndexEntry
                    {
                        Timestamp = reader.ReadInt64(),
                        Offset = reader.ReadInt64()
                    };
                    _indexCache.Add(entry);
                }

                _totalRecords = count;
            }
            catch (Exception)
            {
                // Entries read before the error are discarded, so a truncated file yields an empty
                // index rather than a partial one. _totalRecords is only assigned after the loop,
                // so it keeps its previous value.
                _indexCache.Clear();
            }
        }
    }

    /// <summary>
    /// Republishes the whole in-memory index. A complete candidate file is written first, then
    /// handed to AtomicFilePublisher together with a validation callback: it replaces the existing
    /// index using a backup path, or is moved into place when no index exists yet.
    /// </summary>
    private void SaveIndex()
    {
        lock (_indexLock)
        {
            // A fresh id per call keeps the candidate and backup names unique. WriteIndexCandidate
            // opens with CreateNew, which would fail on a leftover file of the same name.
            string publicationId = Guid.NewGuid().ToString("N");
            string candidatePath = _indexFilePath + ".publish." + publicationId + ".tmp";
            string backupPath = _indexFilePath + ".publish." + publicationId + ".bak";
            bool removeRollbackBackup = false;
            try
            {
                WriteIndexCandidate(candidatePath, _indexCache);
                if (File.Exists(_indexFilePath))
                {
                    AtomicFilePublisher.ReplaceExistingWithBackup(
                        candidatePath,
                        _indexFilePath,
                        backupPath,
                        () => ValidateReplacementFiles(
                            candidatePath,
                            _indexFilePath,
                            backupPath,
                            "event index"));
                }
                else
                {
                    AtomicFilePublisher.MoveNew(
                        candidatePath,
                        _indexFilePath,
                        () => ValidateNewPublication(
                            candidatePath,
                            _indexFilePath,
                            "event index"));
                }
                // Set only after publication succeeds. The candidate is always deleted, but on
                // failure any backup file is left where it is.
                removeRollbackBackup = true;
            }
            finally
            {
                TryDeleteArtifact(candidatePath);
                if (removeRollbackBackup)
                {
                    TryDeleteArtifact(backupPath);
                }
            }
        }
    }

    /// <summary>
    /// Index layout is one version byte, an Int32 count, then Int64 timestamp ticks and an Int64
    /// offset per entry. Three entries make 1 + 4 + 3 × 16 = 53 bytes. Flush(true) pushes the bytes
    /// to disk before the file is published.
    /// </summary>
    private static void WriteIndexCandidate(string path, IList<IndexEntry> entries)
    {
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new BinaryWriter(fs);

        writer.Write(FormatVersion);

        writer.Write(entries.Count);
        foreach (var entry in entries)
        {
            writer.Write(entry.Timestamp);
            writer.Write(entry.Offset);
        }
        writer.Flush();
        fs.Flush(true);
    }

    /// <summary>
    /// Appends a log entry to the database through the write buffer.
    /// </summary>
    public void Append(LogEntry entry)
    {
        // Entries arriving after Dispose, and null entries, are dropped silently.
        if (_disposed) return;
        if (entry == null) return;

        lock (_writeLock)
        {
            _writeBuffer.Add(entry);
            // The flush runs while _writeLock is held, so other appenders wait for the disk write
            // and the index publication.
            if (_writeBuffer.Count >= FlushThreshold)
            {
                FlushBuffer();
            }
        }
    }

    /// <summary>
    /// Appends multiple log entries at once.
    /// </summary>
    public void AppendRange(IEnumerable<LogEntry> entries)
    {
        if (_disposed) return;
        if (entries == null) return;

        lock (_writeLock)
        {
            // All entries are buffered before a single threshold check, so a large range is
            // written in one flush rather than in chunks of 100.
            foreach (var entry in entries)
            {
                if (entry != null)
                {
                    _writeBuffer.Add(entry);
                }
            }

            if (_writeBuffer.Count >= FlushThreshold)
            {
                FlushBuffer();
            }
        }
    }

    /// <summary>
    /// The caller must hold _writeLock. A snapshot of the buffer is written, the data file synced
    /// and the index republished. Entries leave the buffer only after all of that succeeds, so a
    /// failed flush keeps them for the next attempt. With no open stream nothing is written and the
    /// entries stay buffered.
    /// </summary>
    private void FlushBuffer()
    {
        if (_writeBuffer.Count == 0) return;
        if (_dataStream == null) return;

        // Snapshot, so the buffer itself changes only after the whole write has succeeded.
        var toWrite = new List<LogEntry>(_writeBuffer);
        // -1 means the pre-write state was not captured yet, which tells the rollback below
        // whether trimming and truncating are valid.
        int indexCountBefore = -1;
        long dataLengthBefore = -1;
        long recordsBefore = Interlocked.Read(ref _totalRecords);

        try
        {
            lock (_indexLock)
            {
                indexCountBefore = _indexCache.Count;
                // The index count and data length before writing are the rollback point for a
                // failure anywhere in the loop or in SaveIndex.
                dataLengthBefore = _dataStream.Length;
                // Reads move the shared stream position, so it is returned to the end before
                // appending.
                _dataStream.Seek(0, SeekOrigin.End);
                foreach (var entry in toWrite)
                {
                    // The offset points at the 4-byte length prefix, which ReadRecordAt and
                    // Compact read first.
                    var offset = _dataStream.Position;
                    var data = SerializeRecord(entry);

                    // Written in BitConverter's native byte order, matching the
                    // BitConverter.ToInt32 calls that read it back.
                    var lengthPrefix = BitConverter.GetBytes(data.Length);
                    _dataStream.Write(lengthPrefix, 0, 4);
                    _dataStream.Write(data, 0, data.Length);

                    _indexCache.Add(new IndexEntry
                    {
                        Timestamp = entry.Timestamp.Ticks,
                        Offset = offset
                    });

                    Interlocked.Increment(ref _totalRecords);
                }
                // The data is synced before the index that points into it is published. A stop
                // between the two steps leaves unreferenced bytes at the end of the data file, not
                // index entries that point past its end.
                _dataStream.Flush(true);
                SaveIndex();
            }
            // Only the snapshot's count is removed. The buffer only grows under _writeLock, which
            // the caller holds, so its contents still match the snapshot.
            _writeBuffer.RemoveRange(0, toWrite.Count);
        }
        catch (Exception)
        {
            // Rollback drops the index entries added by this attempt, restores the counter and
            // truncates the data file to its old length. Errors during truncation are swallowed,
            // and the entries remain in the buffer.
            lock (_indexLock)
            {
                if (indexCountBefore >= 0 && _indexCache.Count > indexCountBefore)
                {
                    _indexCache.RemoveRange(indexCountBefore, _indexCache.Count - indexCountBefore);
                }
                Interlocked.Exchange(ref _totalRecords, recordsBefore);
                if (_dataStream != null && dataLengthBefore >= 0)
                {
                    try
                    {
                        _dataStream.SetLength(dataLengthBefore);
                        _dataStream.Seek(0, SeekOrigin.End);
                        _dataStream.Flush(true);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// The payload is written in this field order: timestamp ticks, level as one byte, source,
    /// message, category and sequence number. Then come the property count and its key/value pairs,
    /// and finally an exception flag followed by the type name, message and stack trace.
    /// BinaryWriter prefixes each string with its UTF-8 byte length. Null strings, null keys and
    /// null values are stored as empty strings.
    /// </summary>
    private byte[] SerializeRecord(LogEntry entry)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms, Encoding.UTF8);

        writer.Write(entry.Timestamp.Ticks);
        writer.Write((byte)entry.Level);
        writer.Write(entry.Source ?? string.Empty);
        writer.Write(entry.Message ?? string.Empty);
        writer.Write(entry.Category ?? string.Empty);
        writer.Write(entry.SequenceNumber);

        var propCount = entry.Properties != null ? entry.Properties.Count : 0;
        writer.Write(propCount);
        if (entry.Properties != null)
        {
            foreach (var prop in entry.Properties)
            {
                writer.Write(prop.Key ?? string.Empty);
                writer.Write(prop.Value ?? string.Empty);
            }
        }

        var hasException = entry.Exception != null;
        writer.Write(hasException);
        if (hasException)
        {
            writer.Write(entry.Exception!.GetType().FullName ?? string.Empty);
            writer.Write(entry.Exception.Message ?? string.Empty);
            writer.Write(entry.Exception.StackTrace ?? string.Empty);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Reads fields in the order SerializeRecord writes them. The timestamp is always marked Utc,
    /// whatever Kind was written, and a repeated property key keeps its last value. The three
    /// exception strings are read only to move past them and are not set on the returned entry.
    /// </summary>
    private LogEntry? DeserializeRecord(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms, Encoding.UTF8);

        var entry = new LogEntry();
        entry.Timestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        entry.Level = (LogLevel)reader.ReadByte();
        entry.Source = reader.ReadString();
        entry.Message = reader.ReadString();
        entry.Category = reader.ReadString();
        entry.SequenceNumber = reader.ReadInt64();

        var propCount = reader.ReadInt32();
        entry.Properties = new Dictionary<string, string>(propCount);
        for (int i = 0; i < propCount; i++)
        {
            var key = reader.ReadString();
            var value = reader.ReadString();
            entry.Properties[key] = value;
        }

        var hasException = reader.ReadBoolean();
        if (hasException)
        {
            reader.ReadString();
            reader.ReadString();
            reader.ReadString();
        }

        return entry;
    }

    /// <summary>
    /// Reads the record whose length prefix starts at offset. It returns null for a short read, a
    /// length outside 1 to 10485760 bytes or any exception, so callers simply skip unreadable
    /// records. Leaving the shared stream away from its end does no harm, because FlushBuffer seeks
    /// to the end before writing.
    /// </summary>
    private LogEntry? ReadRecordAt(long offset)
    {
        try
        {
            lock (_indexLock)
            {
                if (_dataStream == null) return null;

                _dataStream.Seek(offset, SeekOrigin.Begin);

                var lengthBytes = new byte[4];
                if (_dataStream.Read(lengthBytes, 0, 4) < 4) return null;

                var dataLength = BitConverter.ToInt32(lengthBytes, 0);
                if (dataLength <= 0 || dataLength > 10485760) return null;

                var data = new byte[dataLength];
                if (_dataStream.Read(data, 0, dataLength) < dataLength) return null;

                return DeserializeRecord(data);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Retrieves log entries within a date range.
    /// </summary>
    public List<LogEntry> GetByDateRange(DateTime start, DateTime end)
    {
        // Flushing first makes buffered entries visible to the search. Both bounds are inclusive
        // and are compared as raw ticks, so DateTimeKind is ignored.
        Flush();

        lock (_indexLock)
        {
            var startTicks = start.Ticks;
            var endTicks = end.Ticks;

            // Example: with index timestamps 10, 20, 20, 30, a start of 15 and an end of 20, the
            // lower bound is 1 and the upper bound is 2, so entries 1 and 2 are read. When nothing
            // matches, startIdx ends up past endIdx and the loop does not run.
            var startIdx = BinarySearchLowerBound(startTicks);
            var endIdx = BinarySearchUpperBound(endTicks);

            var results = new List<LogEntry>();
            // The Count check covers a lower bound equal to Count, which happens when no timestamp
            // reaches the start.
            for (int i = startIdx; i <= endIdx && i < _indexCache.Count; i++)
            {
                var rec = ReadRecordAt(_indexCache[i].Offset);
                if (rec != null)
                {
                    results.Add(rec);
                }
            }

            return results;
        }
    }

    /// <summary>
    /// Returns the first position whose timestamp is at least targetTicks, or Count when there is
    /// none. The result is only correct while the index is in ascending timestamp order.
    /// </summary>
    private int BinarySearchLowerBound(long targetTicks)
    {
        int lo = 0, hi = _indexCache.Count - 1, result = _indexCache.Count;
        while (lo <= hi)
        {
            // Computing the midpoint as lo + (hi - lo) / 2 avoids the int overflow that lo + hi
            // could produce.
            var mid = lo + (hi - lo) / 2;
            if (_indexCache[mid].Timestamp >= targetTicks)
            {
                result = mid;
                hi = mid - 1;
            }
            else
            {
                lo = mid + 1;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the last position whose timestamp is at most targetTicks, or -1 when there is none.
    /// </summary>
    private int BinarySearchUpperBound(long targetTicks)
    {
        int lo = 0, hi = _indexCache.Count - 1, result = -1;
        while (lo <= hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (_indexCache[mid].Timestamp <= targetTicks)
            {
                result = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return result;
    }

    /// <summary>
    /// Queries log entries with optional filtering.
    /// </summary>
    public List<LogEntry> Query(EventFilter? filter)
    {
        // A null filter reads the whole range with no result cap. A filter without MaxResults is
        // capped at 10000 matches.
        if (filter == null) return GetByDateRange(DateTime.MinValue, DateTime.MaxValue);
        return Query(filter, filter.MaxResults ?? 10000);
    }

    private List<LogEntry> Query(EventFilter filter, int maxResults)
    {
        // The date bounds narrow the scan through the index. filter.Matches then decides on each
        // record read, and the scan stops once maxResults matches are collected.
        Flush();

        var start = filter.StartDate ?? DateTime.MinValue;
        var end = filter.EndDate ?? DateTime.MaxValue;

        lock (_indexLock)
        {
            var startTicks = start.Ticks;
            var endTicks = end.Ticks;
            var startIdx = BinarySearchLowerBound(startTicks);
            var endIdx = BinarySearchUpperBound(endTicks);

            var results = new List<LogEntry>();
            // Records that fail Matches still cost a disk read, so a selective filter over a wide
            // date range reads every record in that range.
            for (int i = startIdx; i <= endIdx && i < _indexCache.Count && results.Count < maxResults; i++)
            {
                var rec = ReadRecordAt(_indexCache[i].Offset);
                if (rec != null && filter.Matches(rec))
                {
                    results.Add(rec);
                }
            }

            return results;
        }
    }

    /// <summary>
    /// Gets the total count of records.
    /// </summary>
    public int Count()
    {
        // Entries still in the write buffer are not counted, because _totalRecords only grows in
        // FlushBuffer.
        return (int)Interlocked.Read(ref _totalRecords);
    }

    /// <summary>
    /// Gets the count of records matching a filter.
    /// </summary>
    public int Count(EventFilter? filter)
    {
        if (filter == null) return Count();
        // Unlike Query, no default cap applies when MaxResults is not set.
        return Query(filter, filter.MaxResults ?? int.MaxValue).Count;
    }

    /// <summary>
    /// Removes records older than the retention policy (90 days) and rebuilds the data file.
    /// </summary>
    public void Compact()
    {
        Flush();

        // Example: run at noon UTC, the cutoff is noon 90 days earlier. An entry exactly at the
        // cutoff is kept, because the test below is >=.
        var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);

        lock (_writeLock)
        {
            lock (_indexLock)
            {
                // Compaction is skipped if entries are still buffered after the flush, whether
                // because it failed or because appends arrived before the locks were taken. It is
                // also skipped for an empty index.
                if (_writeBuffer.Count > 0 || _indexCache.Count == 0) return;

                // Cleared only when recovery itself fails, so the finally block does not reopen a
                // data file whose state is unknown.
                var restoreDataStream = true;
                // One budget serves the whole call. The index replacement and both marker writes,
                // across both passes, share nine delays from 15 to 3840 ms, 7665 ms in total.
                var retryBudget = new FreshPublicationRetryBudget();
                try
                {
                    // A second pass runs only when the first failed in a way classed as ambiguous
                    // and recovery left no marker behind.
                    for (var pass = 0; pass < 2; pass++)
                    {
                        // Each pass gets a new transaction id, so its temp, backup and marker
                        // paths never collide with leftovers from the previous pass.
                        var transactionId = Guid.NewGuid().ToString("N");
                        var tempDataPath = CompactDataTempPath(transactionId);
                        var tempIndexPath = CompactIndexTempPath(transactionId);
                        var dataBackupPath = CompactDataBackupPath(transactionId);
                        var indexBackupPath = CompactIndexBackupPath(transactionId);
                        var retryRollback = false;
                        try
                        {
                            var validEntries = new List<IndexEntry>();
                            if (_dataStream != null)
                            {
                                // The append stream is closed so the data file can be replaced.
                                // Both locks are held, so no flush or read can reach the null
                                // stream meanwhile.
                                _dataStream.Close();
                                _dataStream = null;
                            }
                            // Any older transaction is finished or rolled back first. If its
                            // marker still exists afterwards, the pass fails rather than open a
                            // second transaction on top of it.
                            RecoverInterruptedCompaction();
                            if (File.Exists(_transactionMarkerPath))
                            {
                                throw new IOException("A prior event database compaction transaction could not be finalized.");
                            }
                            ValidateRegularFile(_dataFilePath, "event data");
                            ValidateRegularFile(_indexFilePath, "event index");

                            using (var oldFs = new FileStream(_dataFilePath, FileMode.Open,
                                FileAccess.Read, FileShare.Read))
                            using (var newFs = new FileStream(tempDataPath, FileMode.CreateNew,
                                FileAccess.Write, FileShare.None))
                            {
                                // Retained records are copied byte for byte in index order and
                                // given fresh offsets. Records that cannot be read in full, or
                                // whose length is out of range, are dropped without error.
                                foreach (var idx in _indexCache)
                                {
                                    if (idx.Timestamp >= cutoff.Ticks)
                                    {
                                        oldFs.Seek(idx.Offset, SeekOrigin.Begin);
                                        var lenBuf = new byte[4];
                                        if (oldFs.Read(lenBuf, 0, 4) < 4) continue;
                                        var dataLen = BitConverter.ToInt32(lenBuf, 0);
                                        if (dataLen <= 0 || dataLen > 10485760) continue;

                                        var data = new byte[dataLen];
                                        if (oldFs.Read(data, 0, dataLen) < dataLen) continue;

                                        var newOffset = newFs.Position;
                                        newFs.Write(lenBuf, 0, 4);
                                        newFs.Write(data, 0, dataLen);

                                        validEntries.Add(new IndexEntry
                                        {
                                            Timestamp = idx.Timestamp,
                                            Offset = newOffset
                                        });
                                    }
                                }
                                newFs.Flush(true);
                            }

                            // Both new files are complete and synced before the PENDING marker is
                            // written, and that marker is in place before either live file is
                            // touched. A stop from here on therefore leaves a marker that names
                            // this transaction's backups.
                            WriteIndexCandidate(tempIndexPath, validEntries);
                            WriteCompactionMarker(
                                PendingTransactionState,
                                transactionId,
                                retryBudget);

                            // Data is replaced before the index. Recovery relies on this order and
                            // refuses an index backup that has no matching data backup.
                            AtomicFilePublisher.ReplaceExistingWithBackup(
                                tempDataPath,
                                _dataFilePath,
                                dataBackupPath,
                                () => ValidateReplacementFiles(
                                    tempDataPath,
                                    _dataFilePath,
                                    dataBackupPath,
                                    "event data"));
                            ReplaceCompactedIndexWithFreshCandidates(
                                tempIndexPath,
                                indexBackupPath,
                                validEntries,
                                retryBudget);
                            // Once the COMMITTED marker is in place, recovery keeps the compacted
                            // files and only removes leftovers.
                            WriteCompactionMarker(
                                CommittedTransactionState,
                                transactionId,
                                retryBudget);

                            // The cache and counter change only after commit. On any earlier
                            // failure they are rebuilt from disk by ReloadIndexAuthoritatively.
                            _indexCache.Clear();
                            _indexCache.AddRange(validEntries);
                            _totalRecords = validEntries.Count;
                            TryDeleteArtifact(_transactionMarkerPath);
                            TryDeleteArtifact(dataBackupPath);
                            TryDeleteArtifact(indexBackupPath);
                            return;
                        }
                        catch (Exception failure)
                        {
                            try
                            {
                                // Recovery either restores the backups (PENDING) or keeps the new
                                // files (COMMITTED), and the cache is then rebuilt strictly from
                                // whichever files are now live. With no marker present, recovery
                                // does nothing and the reload checks the untouched files.
                                RecoverInterruptedCompaction();
                                ReloadIndexAuthoritatively();
                                retryRollback = pass == 0
                                    && IsAmbiguousPublicationFailure(failure)
                                    && !File.Exists(_transactionMarkerPath);
                            }
                            catch (Exception recovery)
                            {
                                restoreDataStream = false;
                                // If recovery or the strict reload fails, both errors are reported
                                // together and the data stream stays closed.
                                throw new IOException(
                                    "Event database compaction failed and the prior generation could not be restored.",
                                    new AggregateException(failure, recovery));
                            }
                        }
                        finally
                        {
                            TryDeleteArtifact(tempDataPath);
                            TryDeleteArtifact(tempIndexPath);
                        }

                        // Without a retry, the original failure is not rethrown: after a
                        // successful rollback, Compact returns normally.
                        if (!retryRollback)
                        {
                            return;
                        }
                    }
                }
                finally
                {
                    if (restoreDataStream && _dataStream == null)
                    {
                        OpenDataFile();
                    }
                }
            }
        }
    }

    /// <summary>
    /// True only for an IOException that AtomicFilePublisher.IsUnableToRemoveReplaced recognizes.
    /// Any other failure ends Compact after one pass.
    /// </summary>
    private static bool IsAmbiguousPublicationFailure(Exception error)
    {
        return error is IOException io
            && AtomicFilePublisher.IsUnableToRemoveReplaced(io);
    }

    /// <summary>
    /// Strict counterpart of LoadIndex, used after a failed compaction. Any inconsistency throws
    /// instead of yielding an empty index, which lets Compact report that the prior generation
    /// could not be restored.
    /// </summary>
    private void ReloadIndexAuthoritatively()
    {
        ValidateRegularFile(_dataFilePath, "event data");
        ValidateRegularFile(_indexFilePath, "event index");
        var loaded = new List<IndexEntry>();
        using (var dataStream = new FileStream(
            _dataFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read))
        using (var indexStream = new FileStream(
            _indexFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read))
        using (var reader = new BinaryReader(indexStream))
        {
            if (indexStream.Length < 5 || reader.ReadByte() != FormatVersion)
            {
                throw new InvalidDataException("Event database index header is invalid.");
            }
            var count = reader.ReadInt32();
            // The file length must match the header exactly. A count of 3 needs 5 + 16 × 3 = 53
            // bytes, so any trailing or missing bytes fail.
            if (count < 0 || indexStream.Length != 5L + (16L * count))
            {
                throw new InvalidDataException("Event database index length is invalid.");
            }
            for (var i = 0; i < count; i++)
            {
                var entry = new IndexEntry
                {
                    Timestamp = reader.ReadInt64(),
                    Offset = reader.ReadInt64()
                };
                // Each offset must leave room for the 4-byte prefix, and the stated length must
                // fit in the rest of the file. At offset 90 in a 100-byte file the payload starts
                // at 94, so a length of 6 passes and 7 fails.
                if (entry.Offset < 0 || entry.Offset > dataStream.Length - 4)
                {
                    throw new InvalidDataException("Event database index offset is invalid.");
                }
                dataStream.Position = entry.Offset;
                var lengthBytes = new byte[4];
                if (dataStream.Read(lengthBytes, 0, lengthBytes.Length) != lengthBytes.Length)
                {
                    throw new InvalidDataException("Event database record length is truncated.");
                }
                var dataLength = BitConverter.ToInt32(lengthBytes, 0);
                if (dataLength <= 0 || dataLength > 10485760
                    || dataLength > dataStream.Length - dataStream.Position)
                {
                    throw new InvalidDataException("Event database record boundary is invalid.");
                }
                loaded.Add(entry);
            }
        }
        // The cache is replaced only after every entry has passed its checks.
        _indexCache.Clear();
        _indexCache.AddRange(loaded);
        Interlocked.Exchange(ref _totalRecords, loaded.Count);
    }

    /// <summary>
    /// Publishes the compacted index. When the publisher reports that it could not remove the
    /// replaced file and the shared budget still has a delay, it retries with a freshly written
    /// candidate. Every candidate written is deleted on exit, whether or not publication succeeded.
    /// </summary>
    private void ReplaceCompactedIndexWithFreshCandidates(
        string initialCandidate,
        string backup,
        IList<IndexEntry> entries,
        FreshPublicationRetryBudget retryBudget)
    {
        var candidate = initialCandidate;
        var candidates = new List<string> { initialCandidate };
        try
        {
            for (var retry = 0; ; retry++)
            {
                try
                {
                    // Copied into a local so the validation lambda sees this attempt's path, not
                    // one reassigned by a later retry.
                    var currentCandidate = candidate;
                    AtomicFilePublisher.ReplaceExistingWithBackup(
                        currentCandidate,
                        _indexFilePath,
                        backup,
                        () => ValidateReplacementFiles(
                            currentCandidate,
                            _indexFilePath,
                            backup,
                            "event index"));
                    return;
                }
                catch (IOException failure)
                when (AtomicFilePublisher.IsUnableToRemoveReplaced(failure)
                    && retryBudget.TryTakeDelay(out var delayMilliseconds))
                {
                    // A retry happens only while the files still look untouched: the candidate and
                    // the live index exist and no backup was created. Otherwise the failure is
                    // rethrown.
                    if (!File.Exists(candidate)
                        || !File.Exists(_indexFilePath)
                        || File.Exists(backup)
                        || Directory.Exists(backup))
                    {
                        throw;
                    }
                    Thread.Sleep(delayMilliseconds);
                    // Suffixes run from .retry.01 to .retry.09, one per budget delay, which is
                    // exactly the range RecoverInterruptedCompaction deletes.
                    candidate = initialCandidate + ".retry." + (retry + 1).ToString("D2");
                    WriteIndexCandidate(candidate, entries);
                    candidates.Add(candidate);
                }
            }
        }
        finally
        {
            foreach (var path in candidates)
            {
                TryDeleteArtifact(path);
            }
        }
    }

    /// <summary>
    /// Writes the state line and the id line, each ending in a newline, through a candidate file.
    /// An existing marker, as when PENDING becomes COMMITTED, is replaced with the same retry
    /// scheme as the index. With no marker present, the candidate is moved into place once, without
    /// retries.
    /// </summary>
    private void WriteCompactionMarker(
        string state,
        string transactionId,
        FreshPublicationRetryBudget retryBudget)
    {
        // State and id are checked before use because both are also embedded in file names. The id
        // must parse as a Guid in format N.
        if (!string.Equals(state, PendingTransactionState, StringComparison.Ordinal)
            && !string.Equals(state, CommittedTransactionState, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Event database transaction state is invalid.");
        }
        if (!Guid.TryParseExact(transactionId, "N", out _))
        {
            throw new InvalidDataException("Event database transaction identifier is invalid.");
        }

        var candidatePath = CompactionMarkerCandidatePath(state, transactionId);
        var candidate = candidatePath;
        var candidates = new List<string> { candidatePath };
        try
        {
            // For COMMITTED the payload is 10 + 33 = 43 bytes, under the 256-byte limit that
            // recovery enforces. File.ReadAllLines reads it back as exactly two lines.
            var payload = Encoding.UTF8.GetBytes(state + "\n" + transactionId + "\n");
            WriteMarkerCandidate(candidate, payload);

            if (File.Exists(_transactionMarkerPath))
            {
                for (var retry = 0; ; retry++)
                {
                    try
                    {
                        var currentCandidate = candidate;
                        AtomicFilePublisher.ReplaceExisting(
                            currentCandidate,
                            _transactionMarkerPath,
                            () =>
                            {
                                ValidateRegularFile(currentCandidate, "event transaction marker candidate");
                                ValidateRegularFile(_transactionMarkerPath, "event transaction marker");
                            });
                        return;
                    }
                    catch (IOException failure)
                    when (AtomicFilePublisher.IsUnableToRemoveReplaced(failure)
                        && retryBudget.TryTakeDelay(out var delayMilliseconds))
                    {
                        if (!File.Exists(candidate) || !File.Exists(_transactionMarkerPath))
                        {
                            throw;
                        }
                        Thread.Sleep(delayMilliseconds);
                        candidate = candidatePath + ".retry." + (retry + 1).ToString("D2");
                        WriteMarkerCandidate(candidate, payload);
                        candidates.Add(candidate);
                    }
                }
            }

            AtomicFilePublisher.MoveNew(
                candidate,
                _transactionMarkerPath,
                () => ValidateNewPublication(
                    candidate,
                    _transactionMarkerPath,
                    "event transaction marker"));
        }
        finally
        {
            foreach (var path in candidates)
            {
                TryDeleteArtifact(path);
            }
        }
    }

    /// <summary>
    /// CreateNew fails if the candidate already exists, and Flush(true) puts the bytes on disk
    /// before the candidate is published.
    /// </summary>
    private static void WriteMarkerCandidate(string candidate, byte[] payload)
    {
        using var output = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        output.Write(payload, 0, payload.Length);
        output.Flush(true);
    }

    private string CompactionMarkerCandidatePath(string state, string transactionId)
    {
        // The result has the shape events.compact.txn.<id>.pending.tmp or .committed.tmp, and
        // recovery deletes both forms.
        return _transactionMarkerPath + "." + transactionId + "." + state.ToLowerInvariant() + ".tmp";
    }

    /// <summary>
    /// Finishes an open compaction transaction found on disk. For PENDING it restores each backup
    /// that exists, data first; for COMMITTED it keeps the live files. Either way the live data and
    /// index must then be regular files. Every temp, retry candidate, backup and rollback file of
    /// that transaction is deleted, and the marker is removed last, so an interrupted cleanup is
    /// repeated on the next call.
    /// </summary>
    private void RecoverInterruptedCompaction()
    {
        if (!File.Exists(_transactionMarkerPath))
        {
            return;
        }

        ValidateRegularFile(_transactionMarkerPath, "event transaction marker");
        // A marker over 256 bytes, or one that is not exactly two valid lines, throws rather than
        // being guessed at. The marker then stays on disk and blocks compaction.
        if (new FileInfo(_transactionMarkerPath).Length > 256)
        {
            throw new InvalidDataException("Event database transaction marker is oversized.");
        }
        var fields = File.ReadAllLines(_transactionMarkerPath, Encoding.UTF8);
        if (fields.Length != 2)
        {
            throw new InvalidDataException("Event database transaction marker is malformed.");
        }
        var state = fields[0];
        var transactionId = fields[1];
        if ((!string.Equals(state, PendingTransactionState, StringComparison.Ordinal)
                && !string.Equals(state, CommittedTransactionState, StringComparison.Ordinal))
            || !Guid.TryParseExact(transactionId, "N", out _))
        {
            throw new InvalidDataException("Event database transaction marker is invalid.");
        }

        var dataBackup = CompactDataBackupPath(transactionId);
        var indexBackup = CompactIndexBackupPath(transactionId);
        var dataDisplaced = CompactDataDisplacedPath(transactionId);
        var indexDisplaced = CompactIndexDisplacedPath(transactionId);
        var hasDataBackup = File.Exists(dataBackup);
        var hasIndexBackup = File.Exists(indexBackup);
        if (string.Equals(state, PendingTransactionState, StringComparison.Ordinal))
        {
            // Data is replaced before the index, so an index backup without a data backup is
            // refused rather than restored.
            if (hasIndexBackup && !hasDataBackup)
            {
                throw new InvalidDataException("Event database transaction lost its data rollback generation.");
            }
            if (hasDataBackup)
            {
                RestoreCompactionBackup(dataBackup, _dataFilePath, dataDisplaced, "event data");
            }
            if (hasIndexBackup)
            {
                RestoreCompactionBackup(indexBackup, _indexFilePath, indexDisplaced, "event index");
            }
        }
        ValidateRegularFile(_dataFilePath, "event data");
        ValidateRegularFile(_indexFilePath, "event index");
        TryDeleteArtifact(CompactDataTempPath(transactionId));
        TryDeleteArtifact(CompactIndexTempPath(transactionId));
        // Retry numbers 1 to 9 mirror the .retry.NN names that
        // ReplaceCompactedIndexWithFreshCandidates and WriteCompactionMarker can create.
        for (var retry = 1; retry <= FreshPublicationRetryDelaysMilliseconds.Length; retry++)
        {
            TryDeleteArtifact(CompactIndexTempPath(transactionId) + ".retry." + retry.ToString("D2"));
        }

        foreach (var markerState in new[]
        {
            PendingTransactionState,
            CommittedTransactionState
        })
        {
            var markerCandidate = CompactionMarkerCandidatePath(markerState, transactionId);
            TryDeleteArtifact(markerCandidate);
            for (var retry = 1; retry <= FreshPublicationRetryDelaysMilliseconds.Length; retry++)
            {
                TryDeleteArtifact(markerCandidate + ".retry." + retry.ToString("D2"));
            }
        }
        TryDeleteArtifact(dataBackup);
        TryDeleteArtifact(indexBackup);
        TryDeleteArtifact(dataDisplaced);
        TryDeleteArtifact(indexDisplaced);
        TryDeleteArtifact(_transactionMarkerPath);
    }

    /// <summary>
    /// Puts the backup back at destination, moving the current file aside to the displaced path,
    /// which is cleared beforehand and deleted afterwards. If that path cannot be cleared, the
    /// restore throws rather than reuse it.
    /// </summary>
    private static void RestoreCompactionBackup(
        string backup,
        string destination,
        string displaced,
        string purpose)
    {
        TryDeleteArtifact(displaced);
        if (File.Exists(displaced)
            || Directory.Exists(displaced))
        {
            throw new IOException(
                "Event database rollback destination remains in use.");
        }

        AtomicFilePublisher.ReplaceExistingWithBackup(
            backup,
            destination,
            displaced,
            () => ValidateReplacementFiles(
                backup,
                destination,
                displaced,
                purpose));
        TryDeleteArtifact(displaced);
    }

    private string CompactDataTempPath(string transactionId)
    {
        return _dataFilePath + ".compact." + transactionId + ".tmp";
    }

    private string CompactIndexTempPath(string transactionId)
    {
        return _indexFilePath + ".compact." + transactionId + ".tmp";
    }

    private string CompactDataBackupPath(string transactionId)
    {
        return _dataFilePath + ".compact." + transactionId + ".bak";
    }

    private string CompactIndexBackupPath(string transactionId)
    {
        return _indexFilePath + ".compact." + transactionId + ".bak";
    }

    private string CompactDataDisplacedPath(string transactionId)
    {
        return _dataFilePath + ".compact." + transactionId + ".rollback";
    }

    private string CompactIndexDisplacedPath(string transactionId)
    {
        return _indexFilePath + ".compact." + transactionId + ".rollback";
    }

    /// <summary>
    /// Checks made before a move into a destination that must not exist yet: same directory, a
    /// regular candidate file, no reparse point along the destination path, and no file or
    /// directory at the destination. Reparse components are checked both before and after the
    /// existence test.
    /// </summary>
    private static void ValidateNewPublication(
        string candidate,
        string destination,
        string purpose)
    {
        ValidateSameDirectory(candidate, destination);
        ValidateRegularFile(candidate, purpose + " candidate");
        RejectReparseComponents(destination);
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            throw new IOException(
                purpose + " destination already exists.");
        }
        RejectReparseComponents(destination);
    }

    /// <summary>
    /// Checks made before a replace: all three paths share one directory, candidate and destination
    /// are regular files, and the backup, if it exists, is a regular file rather than a directory.
    /// </summary>
    private static void ValidateReplacementFiles(
        string candidate,
        string destination,
        string backup,
        string purpose)
    {
        ValidateSameDirectory(candidate, destination);
        ValidateSameDirectory(backup, destination);
        ValidateRegularFile(candidate, purpose + " candidate");
        ValidateRegularFile(destination, purpose);
        RejectReparseComponents(backup);
        if (Directory.Exists(backup))
        {
            throw new InvalidDataException(
                purpose + " backup must not be a directory.");
        }
        if (File.Exists(backup))
        {
            ValidateRegularFile(backup, purpose + " backup");
        }
        RejectReparseComponents(backup);
    }

    /// <summary>
    /// Throws unless path names an existing file with none of the Directory, Device or ReparsePoint
    /// attributes and no reparse point on any component of its path. The component walk runs both
    /// before and after the attribute check.
    /// </summary>
    private static void ValidateRegularFile(string path, string purpose)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException((purpose ?? "event database file") + " path is missing.");
        }
        var fullPath = Path.GetFullPath(path);
        RejectReparseComponents(fullPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException((purpose ?? "event database file") + " is missing.", fullPath);
        }
        var attributes = File.GetAttributes(fullPath);
        if ((attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException((purpose ?? "event database file") + " must be a regular file.");
        }
        RejectReparseComponents(fullPath);
    }

    private static void ValidateSameDirectory(string left, string right)
    {
        var leftDirectory = Path.GetDirectoryName(Path.GetFullPath(left));
        var rightDirectory = Path.GetDirectoryName(Path.GetFullPath(right));
        // Directory names are compared case-insensitively, whatever the file system's own case
        // rules.
        if (!string.Equals(leftDirectory, rightDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Event database publication files must share one directory.");
        }
    }

    /// <summary>
    /// Walks the full path from its root one component at a time and throws at the first existing
    /// component marked as a reparse point. Components that do not exist yet are skipped. For
    /// root/a/b/file it checks root/a, root/a/b and root/a/b/file.
    /// </summary>
    private static void RejectReparseComponents(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidDataException("Event database path has no filesystem root.");
        }
        var current = root;
        var separators = new[]
        {
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        };
        foreach (var component in full.Substring(root.Length)
                     .Split(separators, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            if (File.Exists(current) || Directory.Exists(current))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException(
                        "Event database path contains a reparse point.");
                }
            }
        }
    }

    /// <summary>
    /// Best-effort delete used for all cleanup. A blank path, a missing file or any delete error is
    /// ignored.
    /// </summary>
    private static void TryDeleteArtifact(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Flushes buffered entries to disk.
    /// </summary>
    public void Flush()
    {
        // Taking _writeLock serializes this with Append, AppendRange, Compact and Clear. It does
        // nothing when the buffer is empty.
        lock (_writeLock)
        {
            FlushBuffer();
        }
    }

    /// <summary>
    /// Runs on a timer thread, and exceptions are swallowed so they do not escape the callback.
    /// </summary>
    private void FlushTimerCallback(object? state)
    {
        try
        {
            Flush();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Gets the database file size in bytes.
    /// </summary>
    public long GetDatabaseSizeBytes()
    {
        // Sums the sizes of both files on disk. Unflushed buffer contents are not included, and
        // any error yields 0.
        try
        {
            long size = 0;
            if (File.Exists(_dataFilePath)) size += new FileInfo(_dataFilePath).Length;
            if (File.Exists(_indexFilePath)) size += new FileInfo(_indexFilePath).Length;
            return size;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Clears all data from the database.
    /// </summary>
    public void Clear()
    {
        // Both locks, taken in the usual order, keep flushes, reads and compaction out while the
        // stream is closed and both files are deleted. Buffered entries are discarded, not
        // written.
        lock (_writeLock)
        {
            lock (_indexLock)
            {
                _writeBuffer.Clear();
                try
                {
                    if (_dataStream != null)
                    {
                        _dataStream.Close();
                        _dataStream = null;
                    }

                    if (File.Exists(_dataFilePath)) File.Delete(_dataFilePath);
                    if (File.Exists(_indexFilePath)) File.Delete(_indexFilePath);

                    _indexCache.Clear();
                    _totalRecords = 0;

                    OpenDataFile();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        // Set before the final flush, so Append and AppendRange return early from here on and a
        // second Dispose does nothing.
        _disposed = true;

        // The timer is stopped first. Then the remaining buffered entries are flushed and the
        // stream closed, and errors in either step are swallowed.
        if (_flushTimer != null)
        {
            _flushTimer.Dispose();
            _flushTimer = null;
        }

        try
        {
            Flush();
        }
        catch (Exception)
        {
        }

        try
        {
            if (_dataStream != null)
            {
                _dataStream.Close();
                _dataStream = null;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Delays between retries of a compaction publication that could not remove the replaced file.
    /// </summary>
    private static readonly int[] FreshPublicationRetryDelaysMilliseconds =
    {
        15, 30, 60, 120, 240, 480, 960, 1920, 3840
    };

    /// <summary>
    /// Hands out the nine delays in order, one per call, and refuses once they are used up. It has
    /// no locking of its own, and Compact only uses it while holding both locks.
    /// </summary>
    private sealed class FreshPublicationRetryBudget
    {
        private int _nextDelay;

        internal bool TryTakeDelay(out int delayMilliseconds)
        {
            if (_nextDelay >= FreshPublicationRetryDelaysMilliseconds.Length)
            {
                delayMilliseconds = 0;
                return false;
            }
            delayMilliseconds = FreshPublicationRetryDelaysMilliseconds[_nextDelay++];
            return true;
        }
    }

    /// <summary>
    /// Index entry stored in the in-memory and persistent index.
    /// </summary>
    private struct IndexEntry
    {
        /// <summary>
        /// DateTime ticks of the entry's timestamp, copied from LogEntry.Timestamp at flush time.
        /// </summary>
        public long Timestamp;
        /// <summary>
        /// Byte position of the record's 4-byte length prefix in the data file.
        /// </summary>
        public long Offset;
    }
}
