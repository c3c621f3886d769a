using System;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// AES-256-GCM sealing for media datagrams. Each direction has its own key, derived with
    /// HKDF-SHA256 from the shared session secret and the session salt, so host and admin never
    /// encrypt under the same key. A packet is kind (1) | sequence (8, big-endian) | ciphertext |
    /// tag (16); the nonce is the sequence number and the kind and sequence are authenticated.
    /// </summary>
    public sealed class SessionCrypto : IDisposable
    {
        public const int HeaderSize = 9;
        public const int TagSize = 16;
        public const int Overhead = HeaderSize + TagSize;

        private static readonly byte[] HostToAdminInfo = Encoding.ASCII.GetBytes("Quarivio.Remote.Media.HostToAdmin.v1");
        private static readonly byte[] AdminToHostInfo = Encoding.ASCII.GetBytes("Quarivio.Remote.Media.AdminToHost.v1");

        private readonly AesGcm _sealer;
        private readonly AesGcm _opener;
        private readonly object _sealLock = new object();
        private readonly object _openLock = new object();
        private long _sendSeq;
        private volatile bool _disposed;

        public SessionCrypto(byte[] key, byte[] salt, bool isHost)
        {
            if (key == null || key.Length == 0) throw new ArgumentException("A session secret is required.", nameof(key));
            byte[] h2a = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, salt ?? Array.Empty<byte>(), HostToAdminInfo);
            byte[] a2h = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, salt ?? Array.Empty<byte>(), AdminToHostInfo);
            try
            {
                _sealer = new AesGcm(isHost ? h2a : a2h, TagSize);
                _opener = new AesGcm(isHost ? a2h : h2a, TagSize);
            }
            finally
            {
                Array.Clear(h2a, 0, h2a.Length);
                Array.Clear(a2h, 0, a2h.Length);
            }
        }

        /// <summary>Returns a new packet holding <paramref name="count"/> bytes of
        /// <paramref name="buf"/> from <paramref name="offset"/>, sealed under the next sequence
        /// number.</summary>
        public byte[] Seal(byte kind, byte[] buf, int offset, int count)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SessionCrypto));
            byte[] packet = new byte[HeaderSize + count + TagSize];
            packet[0] = kind;
            long seq = System.Threading.Interlocked.Increment(ref _sendSeq);
            MediaWire.WriteI64(packet, 1, seq);
            Span<byte> nonce = stackalloc byte[12];
            packet.AsSpan(1, 8).CopyTo(nonce.Slice(4));
            lock (_sealLock)
            {
                _sealer.Encrypt(nonce, buf.AsSpan(offset, count), packet.AsSpan(HeaderSize, count),
                    packet.AsSpan(HeaderSize + count, TagSize), packet.AsSpan(0, HeaderSize));
            }
            return packet;
        }

        /// <summary>False for anything too short or failing authentication; otherwise the kind
        /// and a fresh plaintext array.</summary>
        public bool Open(byte[] buf, int count, out byte kind, out byte[] plaintext)
        {
            kind = 0;
            plaintext = null;
            if (_disposed || buf == null || count < Overhead || count > buf.Length) return false;
            int len = count - Overhead;
            byte[] plain = new byte[len];
            Span<byte> nonce = stackalloc byte[12];
            buf.AsSpan(1, 8).CopyTo(nonce.Slice(4));
            try
            {
                lock (_openLock)
                {
                    _opener.Decrypt(nonce, buf.AsSpan(HeaderSize, len), buf.AsSpan(HeaderSize + len, TagSize),
                        plain, buf.AsSpan(0, HeaderSize));
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
            kind = buf[0];
            plaintext = plain;
            return true;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            lock (_sealLock) _sealer.Dispose();
            lock (_openLock) _opener.Dispose();
        }
    }
}
