using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Authenticated ephemeral ECDH (NIST P-384) with an outer admission key.
    ///
    /// Handshake (both LAN and cloud use the same function so the protocols agree):
    ///   1. Each peer generates a fresh ECDH keypair and exchanges raw P-384 public points
    ///      inside a small framed message that also carries an HMAC-SHA256 over
    ///      (role, pub_x, pub_y) keyed by the OUTER (license) admission key.
    ///   2. Each peer verifies the peer's HMAC with the outer key. A stranger without the
    ///      fleet secret cannot forge this HMAC -> the connection is dropped before any
    ///      payload is exchanged.
    ///   3. Both peers compute the ECDH shared secret and feed it through HKDF-Extract with
    ///      a salt derived from the two public points (ordered by role), then HKDF-Expand to
    ///      derive a 32-byte INNER session key. Inner key forward secrecy comes from the unique
    ///      per-connection ECDH.
    ///   4. The session returned to callers wraps every payload in the LAYERED FleetCipher
    ///      (outer = fleet/license key, inner = session key).
    ///
    /// A single FleetSecureSession is never reused across multiple streams.
    /// </summary>
    public sealed class FleetSecureSession : IDisposable
    {
        private const int MaxFrame = 8 * 1024 * 1024;
        /// <summary>
        /// Coordinates are padded to a fixed 48 bytes so the public block is always 96 bytes and
        /// the HMAC input stays the same on both sides.
        /// </summary>
        private const int FieldSize = 48;                 // P-384 coordinate size
        private const int PubBlock = FieldSize * 2;       // 96
        /// <summary>
        /// A key-exchange message is the 96-byte public block followed by a 32-byte HMAC, 128 bytes
        /// in all.
        /// </summary>
        private const int KexMsgSize = PubBlock + 32;     // 128

        private readonly Stream _stream;
        private readonly FleetCipher _cipher;
        public bool IsInitiator { get; }

        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly SemaphoreSlim _recvLock = new(1, 1);
        private bool _disposed;

        private FleetSecureSession(Stream stream, FleetCipher cipher, bool initiator)
        {
            _stream = stream;
            _cipher = cipher;
            IsInitiator = initiator;
        }

        /// <summary>Perform the authenticated ECDH handshake over an already-connected stream.</summary>
        public static async Task<FleetSecureSession> HandshakeAsync(Stream stream, bool initiator, byte[] outerKey, CancellationToken ct)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // The outer key must be 32 bytes; it is both the handshake HMAC key and the
            // FleetCipher outer key.
            if (outerKey == null || outerKey.Length != 32) throw new ArgumentException("outerKey must be 32 bytes");

            using var local = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384);
            var localParams = local.ExportParameters(false);
            var x = FixedField(localParams.Q.X!);
            var y = FixedField(localParams.Q.Y!);
            var myBlock = Concat(x, y);                                    // 96 bytes
            var myMsg = Concat(myBlock, KexHmac(outerKey, initiator, myBlock));

            // Exchange: initiator sends first, responder reads first (deterministic order).
            byte[] peerMsg;
            // A fixed send and receive order prevents both peers from waiting on a read at the
            // same time.
            if (initiator)
            {
                await WriteFrameAsync(stream, myMsg, ct).ConfigureAwait(false);
                peerMsg = (await ReadFrameAsync(stream, ct).ConfigureAwait(false))!;
            }
            else
            {
                peerMsg = (await ReadFrameAsync(stream, ct).ConfigureAwait(false))!;
                await WriteFrameAsync(stream, myMsg, ct).ConfigureAwait(false);
            }

            // A clean EOF yields null, and any length other than 128 is rejected before the HMAC
            // check.
            if (peerMsg == null || peerMsg.Length != KexMsgSize) throw new CryptographicException("malformed key-exchange message");
            var peerBlock = new byte[PubBlock]; Buffer.BlockCopy(peerMsg, 0, peerBlock, 0, PubBlock);
            var peerHmac  = new byte[32];       Buffer.BlockCopy(peerMsg, PubBlock, peerHmac, 0, 32);
            // The peer's HMAC is checked under the opposite role, so a peer's own message
            // reflected back fails.
            var expected  = KexHmac(outerKey, !initiator, peerBlock);
            if (!AeadCbcHmac.ConstantTimeEquals(peerHmac, expected))
                throw new CryptographicException("peer key-exchange authentication failed (not a fleet member or MITM)");

            // Validate the peer point, then ECDH.
            var pqx = new byte[FieldSize]; Buffer.BlockCopy(peerBlock, 0, pqx, 0, FieldSize);
            var pqy = new byte[FieldSize]; Buffer.BlockCopy(peerBlock, FieldSize, pqy, 0, FieldSize);
            var peerParams = new ECParameters { Curve = ECCurve.NamedCurves.nistP384, Q = new ECPoint { X = pqx, Y = pqy } };
            // Validate rejects malformed point parameters before they reach key agreement.
            peerParams.Validate();

            using var remote = ECDiffieHellman.Create();
            remote.ImportParameters(peerParams);
            // The ECDH secret is hashed with SHA-256 and then used as HKDF input.
            var shared = local.DeriveKeyFromHash(remote.PublicKey, HashAlgorithmName.SHA256); // raw ECDH

            // Salt = H(initiatorPubBlock || responderPubBlock) so both peers must agree on direction.
            var initBlock = initiator ? myBlock : peerBlock;
            var respBlock = initiator ? peerBlock : myBlock;
            byte[] salt;
            using (var sha = SHA256.Create())
                salt = sha.ComputeHash(Concat(initBlock, respBlock));

            // INNER (per-connection, forward-secret) as the operational key; the layered
            // FleetCipher also wraps a fleet-wide OUTER key = outerKey (admission):
            // outer = license; inner = session.
            var prk = AeadCbcHmac.HkdfExtract(salt, shared);
            var sessionKey = AeadCbcHmac.HkdfExpand(prk, Encoding.UTF8.GetBytes("quarivio-fleet-inner-session-v2"), 32);

            // The shared secret and session key are zeroed once FleetCipher has taken its own
            // copies.
            Array.Clear(shared, 0, shared.Length);
            var cipher = new FleetCipher(outerKey, sessionKey);
            Array.Clear(sessionKey, 0, sessionKey.Length);

            return new FleetSecureSession(stream, cipher, initiator);
        }

        /// <summary>Encrypt+frame+send a payload (serialized against concurrent senders).</summary>
        public async Task SendAsync(byte[] payload, CancellationToken ct)
        {
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Protect adds no length prefix; WriteFrameAsync below frames the envelope.
                var framed = _cipher.Protect(payload ?? Array.Empty<byte>());
                await WriteFrameAsync(_stream, framed, ct).ConfigureAwait(false);
            }
            finally { _sendLock.Release(); }
        }

        /// <summary>Read one frame and decrypt it (serialized). Returns null on clean EOF.</summary>
        public async Task<byte[]?> ReceiveAsync(CancellationToken ct)
        {
            await _recvLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var framed = await ReadFrameAsync(_stream, ct).ConfigureAwait(false);
                // A null result means the peer closed at a frame boundary; closing mid-frame
                // throws instead.
                if (framed == null) return null;             // clean EOF
                return _cipher.Unprotect(framed);
            }
            finally { _recvLock.Release(); }
        }

        // ---------------------------------------------------------------------
        // Framing + KEX primitives
        // ---------------------------------------------------------------------

        private static async Task WriteFrameAsync(Stream s, byte[] body, CancellationToken ct)
        {
            var hdr = new byte[4];
            hdr[0]=(byte)(body.Length>>24); hdr[1]=(byte)(body.Length>>16); hdr[2]=(byte)(body.Length>>8); hdr[3]=(byte)body.Length;
            await s.WriteAsync(hdr, 0, 4, ct).ConfigureAwait(false);
            await s.WriteAsync(body, 0, body.Length, ct).ConfigureAwait(false);
            // Flushing after each frame makes the peer receive the message without waiting for
            // more writes.
            await s.FlushAsync(ct).ConfigureAwait(false);
        }

        private static async Task<byte[]?> ReadFrameAsync(Stream s, CancellationToken ct)
        {
            var lenHdr = await ReadExactAsync(s, 4, ct).ConfigureAwait(false);
            if (lenHdr == null) return null;                 // clean EOF at frame boundary
            int len = (lenHdr[0]<<24)|(lenHdr[1]<<16)|(lenHdr[2]<<8)|lenHdr[3];
            // Lengths above 8 MiB, or negative ones from a set top bit, are rejected before any
            // buffer is allocated.
            if (len < 0 || len > MaxFrame) throw new CryptographicException("frame length out of range: " + len);
            return await ReadExactAsync(s, len, ct).ConfigureAwait(false);
        }

        private static async Task<byte[]?> ReadExactAsync(Stream s, int count, CancellationToken ct)
        {
            if (count == 0) return Array.Empty<byte>();
            var buf = new byte[count]; int off = 0;
            while (off < count)
            {
                int n = await s.ReadAsync(buf, off, count - off, ct).ConfigureAwait(false);
                // A zero read before any byte is a clean EOF; after some bytes it means a
                // truncated frame.
                if (n == 0) { if (off == 0) return null; throw new EndOfStreamException("stream closed mid-frame"); }
                off += n;
            }
            return buf;
        }

        /// <summary>HMAC-SHA256(outerKey, label || role || pubBlock) — proves fleet membership.</summary>
        private static byte[] KexHmac(byte[] outerKey, bool initiatorRole, byte[] pubBlock)
        {
            using var h = new HMACSHA256(outerKey);
            using var ms = new MemoryStream();
            ms.Write(KexLabel, 0, KexLabel.Length);
            // The role byte binds each message to its sender's side of the exchange.
            ms.WriteByte(initiatorRole ? (byte)1 : (byte)0);
            ms.Write(pubBlock, 0, pubBlock.Length);
            ms.Position = 0;
            return h.ComputeHash(ms);
        }

        private static byte[] FixedField(byte[] coord)
        {
            // A coordinate that is already 48 bytes is returned as is; shorter ones are
            // left-padded with zeros.
            if (coord != null && coord.Length == FieldSize) return coord;
            var f = new byte[FieldSize];
            if (coord != null)
            {
                int len = Math.Min(coord.Length, FieldSize);
                Buffer.BlockCopy(coord, coord.Length - len, f, FieldSize - len, len);
            }
            return f;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            int total = 0; foreach (var p in parts) total += p.Length;
            var r = new byte[total]; int o = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, r, o, p.Length); o += p.Length; }
            return r;
        }

        public void Dispose()
        {
            // Repeat calls do nothing; each release is guarded so one failure does not skip the
            // rest.
            if (_disposed) return;
            _disposed = true;
            try { _cipher.Dispose(); } catch { }
            try { _sendLock.Dispose(); } catch { }
            try { _recvLock.Dispose(); } catch { }
        }

        private static readonly byte[] KexLabel = Encoding.ASCII.GetBytes("DFX-KEX-1");
    }
}
