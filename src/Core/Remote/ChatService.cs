using System;
using System.Text;

namespace Quarivio.Core.Remote
{
    /// <summary>One line of in-session chat as shown in the history.</summary>
    public sealed class ChatMessage
    {
        public string FromLabel;
        public string Text;
        public DateTime TimeLocal;
    }

    /// <summary>
    /// In-session chat: the wire form of a message and the local history feed. A message is
    /// version (1) | sender length (1) | sender UTF-8 | text length (2, big-endian) | text UTF-8.
    /// Every appended line raises MessageAdded, in the order it was appended.
    /// </summary>
    public static class ChatService
    {
        public const byte WireVersion = 1;
        public const int MaxFromBytes = 64;
        public const int MaxTextBytes = 4096;

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly object _appendLock = new object();

        public static event EventHandler<ChatMessage> MessageAdded;

        public static byte[] Encode(string from, string text)
        {
            byte[] f = StrictUtf8.GetBytes(from ?? string.Empty);
            byte[] t = StrictUtf8.GetBytes(text ?? string.Empty);
            if (f.Length > MaxFromBytes) throw new ArgumentException("The sender label is too long.", nameof(from));
            if (t.Length == 0) throw new ArgumentException("The message is empty.", nameof(text));
            if (t.Length > MaxTextBytes) throw new ArgumentException("The message is too long (at most " + MaxTextBytes + " bytes).", nameof(text));
            byte[] buf = new byte[1 + 1 + f.Length + 2 + t.Length];
            buf[0] = WireVersion;
            buf[1] = (byte)f.Length;
            Buffer.BlockCopy(f, 0, buf, 2, f.Length);
            MediaWire.WriteU16(buf, 2 + f.Length, (ushort)t.Length);
            Buffer.BlockCopy(t, 0, buf, 4 + f.Length, t.Length);
            return buf;
        }

        /// <summary>Reads a message made by <see cref="Encode"/>; false for any other version,
        /// a length that does not match the payload exactly, or invalid UTF-8.</summary>
        public static bool TryDecode(byte[] payload, out string from, out string text)
        {
            from = null;
            text = null;
            if (payload == null || payload.Length < 4 || payload[0] != WireVersion) return false;
            int fromLen = payload[1];
            if (fromLen > MaxFromBytes || payload.Length < 4 + fromLen) return false;
            int textLen = MediaWire.ReadU16(payload, 2 + fromLen);
            if (textLen == 0 || textLen > MaxTextBytes || payload.Length != 4 + fromLen + textLen) return false;
            try
            {
                from = StrictUtf8.GetString(payload, 2, fromLen);
                text = StrictUtf8.GetString(payload, 4 + fromLen, textLen);
                return true;
            }
            catch (ArgumentException)
            {
                from = null;
                text = null;
                return false;
            }
        }

        /// <summary>Adds a line to the local history and raises MessageAdded.</summary>
        public static void AppendLocal(string from, string text)
        {
            lock (_appendLock)
            {
                var m = new ChatMessage { FromLabel = from ?? string.Empty, Text = text ?? string.Empty, TimeLocal = DateTime.Now };
                MessageAdded?.Invoke(null, m);
            }
        }
    }
}
