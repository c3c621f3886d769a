using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Plain-text clipboard sync for a remote session. While started, local clipboard text
    /// changes are raised through OutgoingText (the window sends them); text applied from the
    /// other side is remembered so it is not sent back. The wire form is version (1) | length
    /// (4, big-endian) | UTF-8 text.
    /// </summary>
    public static class ClipboardSyncService
    {
        public const byte WireVersion = 1;
        public const int MaxTextBytes = 8192;
        private const int PollIntervalMs = 500;

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly object _lock = new object();
        private static DispatcherTimer _timer;
        private static uint _lastSequence;
        private static string _lastText;

        public static event EventHandler<string> OutgoingText;

        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        /// <summary>Starts watching the clipboard on the calling (UI) thread's dispatcher. Text
        /// already on the clipboard is not sent; only later changes are.</summary>
        public static void Start()
        {
            lock (_lock)
            {
                if (_timer != null) return;
                _lastSequence = GetClipboardSequenceNumber();
                _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(PollIntervalMs) };
                _timer.Tick += OnPoll;
                _timer.Start();
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (_timer == null) return;
                _timer.Stop();
                _timer.Tick -= OnPoll;
                _timer = null;
            }
        }

        private static void OnPoll(object sender, EventArgs e)
        {
            string text;
            lock (_lock)
            {
                uint seq = GetClipboardSequenceNumber();
                if (seq == _lastSequence) return;
                try
                {
                    if (!Clipboard.ContainsText()) { _lastSequence = seq; return; }
                    text = Clipboard.GetText();
                }
                catch (COMException)
                {
                    // The clipboard is held by another program; try again on the next tick.
                    return;
                }
                _lastSequence = seq;
                if (string.Equals(text, _lastText, StringComparison.Ordinal)) return;
                _lastText = text;
            }
            OutgoingText?.Invoke(null, text);
        }

        public static byte[] EncodeOutgoing(string text)
        {
            byte[] t = StrictUtf8.GetBytes(text ?? string.Empty);
            if (t.Length > MaxTextBytes) throw new ArgumentException("The clipboard text is too long (at most " + MaxTextBytes + " bytes).", nameof(text));
            byte[] buf = new byte[5 + t.Length];
            buf[0] = WireVersion;
            MediaWire.WriteU32(buf, 1, (uint)t.Length);
            Buffer.BlockCopy(t, 0, buf, 5, t.Length);
            return buf;
        }

        /// <summary>Reads text made by <see cref="EncodeOutgoing"/>; false for any other
        /// version, a length that does not match exactly, or invalid UTF-8.</summary>
        public static bool TryDecode(byte[] payload, out string text)
        {
            text = null;
            if (payload == null || payload.Length < 5 || payload[0] != WireVersion) return false;
            uint len = MediaWire.ReadU32(payload, 1);
            if (len > MaxTextBytes || payload.Length != 5 + len) return false;
            try { text = StrictUtf8.GetString(payload, 5, (int)len); return true; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Puts text from the other side on the local clipboard (on the UI thread)
        /// and remembers it so the watcher does not send it back.</summary>
        public static void ApplyIncoming(string text)
        {
            if (text == null) return;
            lock (_lock) _lastText = text;
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { Clipboard.SetText(text); }
                catch (COMException ex) { RemoteDiag.WarnThrottled("RemoteSupport", "clipapply", "clipboard apply failed: " + ex.Message); }
            }));
        }
    }
}
