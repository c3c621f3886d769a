using System;
using System.Diagnostics;
using System.IO;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Records a remote session into Videos\Quarivio\&lt;name&gt;.qrec: the raw tile frames as
    /// they arrived (lossless playback) and periodic JPEG snapshots of the shown frame. Each
    /// record is kind (1: snapshot, 2: tile frame) | milliseconds since start (8) | width (4) |
    /// height (4) | length (4) | bytes, integers big-endian.
    /// </summary>
    public static class SessionRecorder
    {
        private const byte KindSnapshot = 1;
        private const byte KindTileFrame = 2;
        private static readonly byte[] FileMagic = { (byte)'Q', (byte)'R', (byte)'E', (byte)'C', 1 };

        private static readonly object _lock = new object();
        private static FileStream _file;
        private static Stopwatch _clock;

        /// <summary>Opens a new recording; false when one is already running or the file
        /// cannot be created.</summary>
        public static bool Start(string name)
        {
            lock (_lock)
            {
                if (_file != null) return false;
                string safe = string.IsNullOrWhiteSpace(name) ? "remote" : name;
                foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Quarivio");
                    Directory.CreateDirectory(dir);
                    _file = new FileStream(Path.Combine(dir, safe + ".qrec"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                    _file.Write(FileMagic, 0, FileMagic.Length);
                    _clock = Stopwatch.StartNew();
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    _file?.Dispose();
                    _file = null;
                    RemoteDiag.Warn("RemoteViewer", "recording could not start: " + ex.Message);
                    return false;
                }
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (_file == null) return;
                try { _file.Dispose(); } catch (IOException) { }
                _file = null;
                _clock = null;
            }
        }

        public static void RecordFrame(byte[] jpeg, int width, int height)
        {
            Write(KindSnapshot, jpeg, width, height);
        }

        public static void RecordTileFrame(byte[] raw)
        {
            Write(KindTileFrame, raw, 0, 0);
        }

        private static void Write(byte kind, byte[] data, int width, int height)
        {
            if (data == null) return;
            lock (_lock)
            {
                if (_file == null) return;
                byte[] head = new byte[1 + 8 + 4 + 4 + 4];
                head[0] = kind;
                MediaWire.WriteI64(head, 1, _clock.ElapsedMilliseconds);
                MediaWire.WriteU32(head, 9, (uint)width);
                MediaWire.WriteU32(head, 13, (uint)height);
                MediaWire.WriteU32(head, 17, (uint)data.Length);
                try
                {
                    _file.Write(head, 0, head.Length);
                    _file.Write(data, 0, data.Length);
                }
                catch (IOException ex)
                {
                    // A full disk or lost volume ends the recording instead of failing every frame.
                    RemoteDiag.Warn("RemoteViewer", "recording stopped: " + ex.Message);
                    try { _file.Dispose(); } catch (IOException) { }
                    _file = null;
                }
            }
        }
    }
}
