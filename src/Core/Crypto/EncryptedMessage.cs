/*
 * Holds one encrypted message and converts it to and from a flat byte layout: version, then
 * length-prefixed nonce, ciphertext and tag, then timestamp and sequence number. Serialize and
 * Deserialize must keep this same field order. Every integer goes through BitConverter, so it is
 * written in the machine's byte order. RandomPadding is not part of the layout.
 */
using System;

namespace Quarivio.Core.Crypto
{
    public class EncryptedMessage
    {
        public byte[] Ciphertext { get; set; }
        public byte[] Nonce { get; set; }
        public byte[] Tag { get; set; }
        public byte[] RandomPadding { get; set; }
        public int Version { get; set; }
        public long Timestamp { get; set; }
        public int SequenceNumber { get; set; }

        public EncryptedMessage()
        {
            Version = 1;
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public byte[] Serialize()
        {
            // The fixed parts come to 28 bytes: 4 for the version, three 4-byte length prefixes, 8
            // for the timestamp and 4 for the sequence number. For example, a 32-byte nonce,
            // 48-byte ciphertext and 32-byte tag give 28 + 112 = 140 bytes. Nonce, Ciphertext and
            // Tag must be set before this is called.
            int totalSize = 4 + 4 + Nonce.Length + 4 + Ciphertext.Length + 4 + Tag.Length + 8 + 4;
            byte[] output = new byte[totalSize];

            int offset = 0;
            Buffer.BlockCopy(BitConverter.GetBytes(Version), 0, output, offset, 4);
            offset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(Nonce.Length), 0, output, offset, 4);
            offset += 4;
            Buffer.BlockCopy(Nonce, 0, output, offset, Nonce.Length);
            offset += Nonce.Length;
            Buffer.BlockCopy(BitConverter.GetBytes(Ciphertext.Length), 0, output, offset, 4);
            offset += 4;
            Buffer.BlockCopy(Ciphertext, 0, output, offset, Ciphertext.Length);
            offset += Ciphertext.Length;
            Buffer.BlockCopy(BitConverter.GetBytes(Tag.Length), 0, output, offset, 4);
            offset += 4;
            Buffer.BlockCopy(Tag, 0, output, offset, Tag.Length);
            offset += Tag.Length;
            Buffer.BlockCopy(BitConverter.GetBytes(Timestamp), 0, output, offset, 8);
            offset += 8;
            Buffer.BlockCopy(BitConverter.GetBytes(SequenceNumber), 0, output, offset, 4);

            return output;
        }

        public static EncryptedMessage Deserialize(byte[] data)
        {
            // The constructor stamps the current time here, but the stored timestamp read below
            // overwrites it.
            var msg = new EncryptedMessage();
            int offset = 0;

            msg.Version = BitConverter.ToInt32(data, offset);
            offset += 4;
            int nonceLen = BitConverter.ToInt32(data, offset);
            offset += 4;
            // Each declared length is checked against the bytes that remain before anything is
            // allocated, so a negative or oversized length throws ArgumentException.
            EnsureAvailable(data, offset, nonceLen);
            msg.Nonce = new byte[nonceLen];
            Buffer.BlockCopy(data, offset, msg.Nonce, 0, nonceLen);
            offset += nonceLen;
            int ctLen = BitConverter.ToInt32(data, offset);
            offset += 4;
            EnsureAvailable(data, offset, ctLen);
            msg.Ciphertext = new byte[ctLen];
            Buffer.BlockCopy(data, offset, msg.Ciphertext, 0, ctLen);
            offset += ctLen;
            int tagLen = BitConverter.ToInt32(data, offset);
            offset += 4;
            EnsureAvailable(data, offset, tagLen);
            msg.Tag = new byte[tagLen];
            Buffer.BlockCopy(data, offset, msg.Tag, 0, tagLen);
            offset += tagLen;
            msg.Timestamp = BitConverter.ToInt64(data, offset);
            offset += 8;
            msg.SequenceNumber = BitConverter.ToInt32(data, offset);

            return msg;
        }

        private static void EnsureAvailable(byte[] data, int offset, int length)
        {
            // The check is written as a subtraction rather than offset + length, so a very large
            // length cannot overflow the sum. The earlier ToInt32 read guarantees that offset is
            // within data.
            if (length < 0 || length > data.Length - offset)
                throw new ArgumentException("Malformed message: field length exceeds available data", nameof(data));
        }
    }
}
