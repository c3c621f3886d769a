/*
 * Moves files across a remote session in fixed-size chunks. ChunkFile reads a local file into
 * pieces of at most ChunkBytes that share one random 16-byte id in hex, EncodeChunk and
 * TryDecodeChunk turn each piece into and out of bytes, and ReceiveChunk appends decoded pieces to
 * a per-id .part file under the user's Downloads\Quarivio folder. The _incoming map, guarded by
 * _lock, holds one open stream per unfinished incoming transfer. An entry leaves the map when its
 * last byte arrives, on a mismatched chunk or an IO failure, or when ResetSession drops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core.Remote
{
    /// <summary>One piece of a file on its way over the session.</summary>
    public sealed class FileChunk
    {
        /// <summary>
        /// 32 hex characters made from 16 bytes; the receiver also uses it as the _incoming key and
        /// as the .part file name.
        /// </summary>
        public string FileId;
        public string FileName;
        /// <summary>
        /// The whole file's size, repeated in every chunk; ReceiveChunk compares it with the total
        /// from the first chunk.
        /// </summary>
        public long TotalBytes;
        public long Offset;
        public byte[] Data;
    }

    /// <summary>
    /// File transfer over a remote session: the sender cuts a file into chunks, the receiver
    /// writes them in order into Downloads\Quarivio and reports how far it got. A chunk on the
    /// wire is version (1) | file id (16) | name length (1) | name UTF-8 | total (8) | offset (8)
    /// | data length (4) | data, integers big-endian.
    /// </summary>
    public static class FileTransferService
    {
        public const byte WireVersion = 1;
        /// <summary>
        /// TryDecodeChunk rejects any data longer than this, so a chunk larger than ChunkFile makes
        /// cannot be received.
        /// </summary>
        public const int ChunkBytes = 8192;
        public const long MaxFileBytes = 100L * 1024 * 1024;
        public const int MaxNameBytes = 255;

        /// <summary>
        /// Result codes of ReceiveChunk.
        /// </summary>
        public const byte StatusProgress = 0;
        public const byte StatusDelivered = 1;
        public const byte StatusFailed = 2;

        /// <summary>
        /// Throws on invalid UTF-8 instead of substituting characters, so TryDecodeChunk can reject
        /// a bad name; no byte-order mark is written.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Received is both the count of bytes written and the offset the next chunk must carry.
        /// </summary>
        private sealed class Incoming
        {
            public string Name;
            public string PartPath;
            public long Total;
            public long Received;
            public FileStream Stream;
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Incoming> _incoming = new Dictionary<string, Incoming>(StringComparer.Ordinal);

        /// <summary>The file's chunks in order, all with one new file id. Nothing is yielded for
        /// an empty file or one over <see cref="MaxFileBytes"/>.</summary>
        public static IEnumerable<FileChunk> ChunkFile(string path)
        {
            // As an iterator, none of this body runs until enumeration starts, and the file stays
            // open until the enumeration ends or its enumerator is disposed.
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= 0 || info.Length > MaxFileBytes) yield break;
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            string name = info.Name;
            long total = info.Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long offset = 0;
                while (offset < total)
                {
                    // A 20,000-byte file gives chunks at offsets 0, 8192 and 16384, of 8192, 8192
                    // and 3616 bytes.
                    int want = (int)Math.Min(ChunkBytes, total - offset);
                    byte[] data = new byte[want];
                    int got = 0;
                    // Read may return fewer bytes than asked, so it loops until the chunk is full;
                    // a 0 return means the file is now shorter than the length read at the start.
                    while (got < want)
                    {
                        int n = fs.Read(data, got, want - got);
                        if (n <= 0) throw new IOException("The file changed while it was being sent.");
                        got += n;
                    }
                    yield return new FileChunk { FileId = id, FileName = name, TotalBytes = total, Offset = offset, Data = data };
                    offset += want;
                }
            }
        }

        public static byte[] EncodeChunk(FileChunk chunk)
        {
            if (chunk?.Data == null || string.IsNullOrEmpty(chunk.FileId)) throw new ArgumentException("Incomplete file chunk.", nameof(chunk));
            // The id must be the hex of exactly 16 bytes, as ChunkFile makes it.
            byte[] id = Convert.FromHexString(chunk.FileId);
            byte[] name = StrictUtf8.GetBytes(chunk.FileName ?? string.Empty);
            if (id.Length != 16) throw new ArgumentException("Bad file id.", nameof(chunk));
            if (name.Length == 0 || name.Length > MaxNameBytes) throw new ArgumentException("The file name is empty or too long.", nameof(chunk));
            // 38 fixed bytes plus name and data: a 5-byte name with 8192 data bytes makes 8235.
            byte[] buf = new byte[1 + 16 + 1 + name.Length + 8 + 8 + 4 + chunk.Data.Length];
            int p = 0;
            buf[p++] = WireVersion;
            Buffer.BlockCopy(id, 0, buf, p, 16); p += 16;
            buf[p++] = (byte)name.Length;
            Buffer.BlockCopy(name, 0, buf, p, name.Length); p += name.Length;
            MediaWire.WriteI64(buf, p, chunk.TotalBytes); p += 8;
            MediaWire.WriteI64(buf, p, chunk.Offset); p += 8;
            MediaWire.WriteU32(buf, p, (uint)chunk.Data.Length); p += 4;
            Buffer.BlockCopy(chunk.Data, 0, buf, p, chunk.Data.Length);
            return buf;
        }

        /// <summary>Reads a chunk made by <see cref="EncodeChunk"/>; false for anything that
        /// does not match the layout exactly or lies outside the file.</summary>
        public static bool TryDecodeChunk(byte[] payload, out FileChunk chunk)
        {
            chunk = null;
            if (payload == null || payload.Length < 1 + 16 + 1 || payload[0] != WireVersion) return false;
            // The name length sits right after the version byte and the 16 id bytes.
            int nameLen = payload[17];
            int p = 18 + nameLen;
            // The 20 bytes are total (8), offset (8) and data length (4).
            if (nameLen == 0 || payload.Length < p + 20) return false;
            long total = MediaWire.ReadI64(payload, p);
            long offset = MediaWire.ReadI64(payload, p + 8);
            uint dataLen = MediaWire.ReadU32(payload, p + 16);
            p += 20;
            if (dataLen == 0 || dataLen > ChunkBytes || payload.Length != p + dataLen) return false;
            // Rejects a total outside 1..MaxFileBytes, a negative offset, and data that runs past
            // the stated total.
            if (total <= 0 || total > MaxFileBytes || offset < 0 || offset + dataLen > total) return false;
            string name;
            try { name = StrictUtf8.GetString(payload, 18, nameLen); }
            catch (ArgumentException) { return false; }
            // The data is copied out, so the chunk does not share the payload array.
            byte[] data = new byte[dataLen];
            Buffer.BlockCopy(payload, p, data, 0, (int)dataLen);
            chunk = new FileChunk
            {
                FileId = Convert.ToHexString(payload, 1, 16),
                FileName = name,
                TotalBytes = total,
                Offset = offset,
                Data = data
            };
            return true;
        }

        /// <summary>Writes a received chunk. Chunks must come in order; the file is kept under
        /// a .part name until the last byte arrives, then renamed. Returns StatusProgress,
        /// StatusDelivered or StatusFailed with the bytes received so far.</summary>
        public static byte ReceiveChunk(FileChunk chunk, out long bytesReceived)
        {
            bytesReceived = 0;
            if (chunk?.Data == null) return StatusFailed;
            lock (_lock)
            {
                Incoming inc;
                try
                {
                    if (!_incoming.TryGetValue(chunk.FileId, out inc))
                    {
                        // An unknown id is only started by its first chunk; anything else fails
                        // without creating state.
                        if (chunk.Offset != 0) return StatusFailed;
                        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Quarivio");
                        Directory.CreateDirectory(dir);
                        inc = new Incoming
                        {
                            Name = SafeFileName(chunk.FileName),
                            PartPath = Path.Combine(dir, chunk.FileId + ".part"),
                            Total = chunk.TotalBytes
                        };
                        inc.Stream = new FileStream(inc.PartPath, FileMode.Create, FileAccess.Write, FileShare.None);
                        _incoming[chunk.FileId] = inc;
                    }
                    // Set before the checks so a failure still reports how far the transfer got.
                    bytesReceived = inc.Received;
                    // A changed total, or a gap, repeat or reordering, ends the transfer: after
                    // 8192 bytes, a chunk at offset 16384 fails and the .part file is deleted.
                    if (chunk.TotalBytes != inc.Total || chunk.Offset != inc.Received)
                    {
                        DropLocked(chunk.FileId, inc);
                        return StatusFailed;
                    }
                    inc.Stream.Write(chunk.Data, 0, chunk.Data.Length);
                    inc.Received += chunk.Data.Length;
                    bytesReceived = inc.Received;
                    if (inc.Received < inc.Total) return StatusProgress;
                    // The stream holds the .part file without sharing, so it is closed before the
                    // rename.
                    inc.Stream.Dispose();
                    _incoming.Remove(chunk.FileId);
                    // The name is made unique, so an existing file is never overwritten.
                    File.Move(inc.PartPath, UniquePath(Path.GetDirectoryName(inc.PartPath), inc.Name));
                    return StatusDelivered;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Dropping the entry means a later chunk with the same id and a nonzero offset
                    // fails at the offset check.
                    if (_incoming.TryGetValue(chunk.FileId, out inc)) DropLocked(chunk.FileId, inc);
                    RemoteDiag.WarnThrottled("RemoteSupport", "filerecv", "file receive failed: " + ex.Message);
                    return StatusFailed;
                }
            }
        }

        /// <summary>Forgets every transfer of the session; unfinished incoming files are
        /// deleted.</summary>
        public static void ResetSession()
        {
            lock (_lock)
            {
                // Iterates over a copy, because DropLocked removes entries from the dictionary.
                foreach (var kv in new List<KeyValuePair<string, Incoming>>(_incoming)) DropLocked(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Caller holds _lock. The entry is removed first, and close or delete errors are
        /// swallowed.
        /// </summary>
        private static void DropLocked(string id, Incoming inc)
        {
            _incoming.Remove(id);
            try { inc.Stream?.Dispose(); } catch (IOException) { }
            try { File.Delete(inc.PartPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static string SafeFileName(string name)
        {
            // Backslashes become slashes so only the last path segment survives: "..\x\report.pdf"
            // becomes "report.pdf".
            string n = Path.GetFileName((name ?? string.Empty).Replace('\\', '/'));
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            // Names such as "..." end up empty and fall back to "file".
            n = n.Trim().TrimEnd('.');
            return n.Length == 0 ? "file" : n;
        }

        private static string UniquePath(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            // With "report.pdf" taken, it tries "report (1).pdf", then "report (2).pdf", and so
            // on.
            for (int i = 1; File.Exists(path); i++) path = Path.Combine(dir, stem + " (" + i + ")" + ext);
            return path;
        }
    }
}
