/*
 * Big-endian read and write helpers for fixed-width integers, plus the fragment header built from
 * them; the annotation, chat, clipboard and file-transfer layouts also use them. Each writes the
 * most significant byte first at the offset the caller gives, with no bounds checks, so callers
 * size and check their buffers.
 */
using System;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Big-endian framing helpers for the UDP media plane. Every sealed fragment's plaintext
    /// starts with a 14-byte <see cref="FragHeader"/>: stream id (1), message id (4), fragment
    /// index (2), fragment count (2), flags (1, bit0 = keyframe) and total message length (4).
    /// </summary>
    public static class MediaWire
    {
        /// <summary>
        /// 1 + 4 + 2 + 2 + 1 + 4 bytes.
        /// </summary>
        public const int FragHeaderSize = 14;

        public struct FragHeader
        {
            public byte StreamId;
            public uint MessageId;
            public ushort FragIndex;
            public ushort FragCount;
            public byte Flags;
            public uint TotalLen;
        }

        /// <summary>
        /// Fields sit at offset +0, +1..+4, +5..+6, +7..+8, +9 and +10..+13.
        /// </summary>
        public static void WriteFragHeader(byte[] buf, int offset, ref FragHeader h)
        {
            buf[offset] = h.StreamId;
            WriteU32(buf, offset + 1, h.MessageId);
            WriteU16(buf, offset + 5, h.FragIndex);
            WriteU16(buf, offset + 7, h.FragCount);
            buf[offset + 9] = h.Flags;
            WriteU32(buf, offset + 10, h.TotalLen);
        }

        /// <summary>False when fewer than 14 bytes are available.</summary>
        public static bool TryReadFragHeader(byte[] buf, int count, out FragHeader h)
        {
            // Reads from the start of buf, with count as the number of valid bytes there.
            h = default(FragHeader);
            if (buf == null || count < FragHeaderSize || buf.Length < FragHeaderSize) return false;
            h.StreamId = buf[0];
            h.MessageId = ReadU32(buf, 1);
            h.FragIndex = ReadU16(buf, 5);
            h.FragCount = ReadU16(buf, 7);
            h.Flags = buf[9];
            h.TotalLen = ReadU32(buf, 10);
            return true;
        }

        public static void WriteU16(byte[] buf, int offset, ushort v)
        {
            // 0x1234 is written as 0x12 then 0x34.
            buf[offset] = (byte)(v >> 8);
            buf[offset + 1] = (byte)v;
        }

        public static ushort ReadU16(byte[] buf, int offset)
        {
            return (ushort)((buf[offset] << 8) | buf[offset + 1]);
        }

        public static void WriteU32(byte[] buf, int offset, uint v)
        {
            buf[offset] = (byte)(v >> 24);
            buf[offset + 1] = (byte)(v >> 16);
            buf[offset + 2] = (byte)(v >> 8);
            buf[offset + 3] = (byte)v;
        }

        public static uint ReadU32(byte[] buf, int offset)
        {
            // Each byte is cast to uint before shifting, so a top byte of 0x80 or more stays
            // unsigned.
            return ((uint)buf[offset] << 24) | ((uint)buf[offset + 1] << 16) | ((uint)buf[offset + 2] << 8) | buf[offset + 3];
        }

        public static void WriteI64(byte[] buf, int offset, long v)
        {
            // The cast to ulong makes the shift logical: -1 is written as eight 0xFF bytes.
            WriteU32(buf, offset, (uint)((ulong)v >> 32));
            WriteU32(buf, offset + 4, (uint)v);
        }

        public static long ReadI64(byte[] buf, int offset)
        {
            // The cast back to long restores negative values written by WriteI64.
            return (long)(((ulong)ReadU32(buf, offset) << 32) | ReadU32(buf, offset + 4));
        }
    }
}
