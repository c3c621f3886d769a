using System;
using System.Security.Cryptography;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Self-contained fleet record cipher: <b>layered</b> AES-CBC + HMAC-SHA256 (a practical
    /// cascade / onion). Every fleet LAN / cloud byte stream is wrapped in two independent
    /// AEAD layers under two independent keys:
    ///
    ///   OUTER layer : key derived from the FLEET secret + license — the admission token.
    ///                 Only machines that hold the fleet secret can read a single byte.
    ///   INNER layer : key derived from the per-connection ECDH + HKDF session — forward
    ///                 secrecy. Each session key is unique and zeroized, so a captured stream
    ///                 cannot be decrypted even by a fleet member once the session ends.
    ///
    /// Envelope (all offsets big-endian):
    ///   [0]      version (1B = 0x02)
    ///   [1..9)   send sequence (8B)
    ///   [9..17)  timestamp ms (8B)
    ///   [17..)   AEAD(ctOUTER = AEAD(ctINNER = AEAD(plaintext, K_inner), K_outer), AD = header)
    ///
    /// SCOPE:
    ///   * It stops plaintext disclosure by a LAN sniffer and stops a straight ciphertext
    ///     replay (freshness window + strictly increasing receive sequence).
    ///   * It does NOT defeat a compromised end-point that holds the fleet secret.
    /// </summary>
    public sealed class FleetCipher
    {
        /// <summary>Envelope version of the layered cascade.</summary>
        public const byte Version = 0x02;

        /// <summary>
        /// The header is authenticated as associated data on both layers, so any change to version,
        /// sequence or timestamp fails decryption.
        /// </summary>
        private const int HeaderSize = 1 + 8 + 8; // version + sequence + timestamp = 17

        private readonly byte[] _outerKey;   // fleet / license admission key (32B)
        private readonly byte[] _innerKey;   // per-connection session key (32B)
        private long _sendSeq;
        private readonly TimeSpan _freshness;
        /// <summary>
        /// Starts at -1 so the first accepted frame may carry sequence 0; Protect itself always
        /// starts at 1.
        /// </summary>
        private long _highestRecvSeq = -1;
        private readonly object _lock = new();

        public FleetCipher(byte[] outerKey, byte[] innerKey, TimeSpan? freshnessWindow = null)
        {
            // Both keys must be exactly 32 bytes; null or any other length throws before anything
            // is stored.
            if (outerKey == null || outerKey.Length != 32) throw new ArgumentException("outerKey must be 32 bytes");
            if (innerKey == null || innerKey.Length != 32) throw new ArgumentException("innerKey must be 32 bytes");
            // Copies are kept so Dispose can zero them without touching the caller's arrays, and
            // later changes by the caller do not alter this cipher.
            _outerKey = (byte[])outerKey.Clone();
            _innerKey = (byte[])innerKey.Clone();
            // Defaults to five minutes, so a timestamp up to 300000 ms away from local time in
            // either direction is accepted.
            _freshness = freshnessWindow ?? TimeSpan.FromMinutes(5);
        }

        /// <summary>Wrap plaintext into a layered v2 envelope: inner AEAD first, then outer AEAD over it.</summary>
        public byte[] Protect(byte[] plaintext)
        {
            // A null plaintext is sealed as an empty message rather than throwing.
            plaintext ??= Array.Empty<byte>();
            // Interlocked keeps sequences unique across concurrent Protect calls; the first
            // envelope carries 1.
            var seq = System.Threading.Interlocked.Increment(ref _sendSeq);
            var ts  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            var header = new byte[HeaderSize];
            header[0] = Version;
            // Sequence and timestamp are written big-endian at offsets 1 and 9, matching ReadInt64
            // in Unprotect.
            WriteInt64(header, 1, seq);
            WriteInt64(header, 9, ts);

            // Inner (forward-secret session) layer sealed first; the outer fleet/license layer
            // then seals the already-inner ciphertext. AD on both layers = header.
            var inner      = AeadCbcHmac.Encrypt(_innerKey, plaintext, header);
            // The outer layer wraps the inner ciphertext, so a reader needs the fleet key before
            // it can even reach the session layer.
            var ciphertext = AeadCbcHmac.Encrypt(_outerKey, inner, header);
            Array.Clear(inner, 0, inner.Length); // scrub the intermediate ciphertext promptly

            // Envelope length is 17 header bytes plus the outer ciphertext.
            var envelope = new byte[HeaderSize + ciphertext.Length];
            Buffer.BlockCopy(header, 0, envelope, 0, HeaderSize);
            Buffer.BlockCopy(ciphertext, 0, envelope, HeaderSize, ciphertext.Length);
            return envelope;
        }

        /// <summary>Unwrap layered: outer key opens the fleet layer, inner key the session layer. Throws on any forgery/replay.</summary>
        public byte[] Unprotect(byte[] body)
        {
            // The minimum is the 17-byte header plus 16 and 32 bytes of layer overhead; shorter
            // input is rejected before any parsing.
            if (body == null || body.Length < HeaderSize + 16 + 32) throw new CryptographicException("frame too short");
            // Only version 0x02 is accepted; any other first byte throws.
            if (body[0] != Version) throw new CryptographicException("unsupported fleet cipher version " + body[0]);

            var header = new byte[HeaderSize];
            Buffer.BlockCopy(body, 0, header, 0, HeaderSize);
            long seq = ReadInt64(header, 1);
            long ts  = ReadInt64(header, 9);

            // The freshness check on the timestamp runs before any decryption.
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ts) > _freshness.TotalMilliseconds)
                throw new CryptographicException("stale message (replay window exceeded)");

            var ctLen = body.Length - HeaderSize;
            var ct = new byte[ctLen];
            Buffer.BlockCopy(body, HeaderSize, ct, 0, ctLen);

            byte[] plain;
            // The outer layer must open first because its plaintext is the inner ciphertext; a
            // wrong fleet key throws here.
            var inner = AeadCbcHmac.Decrypt(_outerKey, ct, header);
            // The intermediate buffer is cleared even when the inner decryption throws.
            try             { plain = AeadCbcHmac.Decrypt(_innerKey, inner, header); }
            finally         { Array.Clear(inner, 0, inner.Length); }

            // The replay check runs after both tags verify, so a forged frame cannot move the
            // high-water mark forward.
            lock (_lock)
            {
                // Sequences must strictly increase; a duplicate or out-of-order frame is rejected
                // and its plaintext zeroed before throwing.
                if (seq <= _highestRecvSeq) { Array.Clear(plain, 0, plain.Length); throw new CryptographicException($"replay detected (sequence {seq} <= {_highestRecvSeq})"); }
                _highestRecvSeq = seq;
            }
            return plain;
        }

        /// <summary>Frame-wrap: [int32 BE length][envelope] for stream transports (TCP/WS).</summary>
        public byte[] ProtectFramed(byte[] plaintext)
        {
            // Adds a 4-byte big-endian length prefix; the result matches the framing that
            // FleetSecureSession reads.
            var env = Protect(plaintext);
            var framed = new byte[4 + env.Length];
            WriteInt32(framed, 0, env.Length);
            Buffer.BlockCopy(env, 0, framed, 4, env.Length);
            return framed;
        }

        public void Dispose()
        {
            // Zeroes the private key copies; using the cipher after this seals or opens with
            // all-zero keys.
            Array.Clear(_outerKey, 0, _outerKey.Length);
            Array.Clear(_innerKey, 0, _innerKey.Length);
        }

        private static void WriteInt32(byte[] b, int o, int v) { b[o]=(byte)(v>>24);b[o+1]=(byte)(v>>16);b[o+2]=(byte)(v>>8);b[o+3]=(byte)v; }
        private static void WriteInt64(byte[] b, int o, long v) { for(int i=0;i<8;i++) b[o+i]=(byte)(v>>(56-8*i)); }
        /// <summary>
        /// Rebuilds the value big-endian, so bytes 00..00 01 read back as 1.
        /// </summary>
        private static long ReadInt64(byte[] b, int o) { long r=0; for(int i=0;i<8;i++) r=(r<<8)|b[o+i]; return r; }
        public static int ReadInt32BE(byte[] b, int o) => (b[o]<<24)|(b[o+1]<<16)|(b[o+2]<<8)|b[o+3];

        // ---------------------------------------------------------------------
        // Offline self-test (exercised by LanCryptoSelfTest.RunAll)
        // ---------------------------------------------------------------------

        /// <summary>Round-trip + tamper + replay + wrong-key checks for the layered cascade.</summary>
        public static bool SelfTest(out string report)
        {
            var sb = new System.Text.StringBuilder();
            bool ok = true;
            // Records one PASS or FAIL line per check; any failure makes the whole test return
            // false.
            void Check(string name, bool cond) { sb.AppendLine((cond ? "  PASS  " : "  FAIL  ") + name); if (!cond) ok = false; }

            try
            {
                var outer = AeadCbcHmac.RandomBytes(32);
                var inner = AeadCbcHmac.RandomBytes(32);
                // Separate sender and receiver instances model two peers that share the same keys
                // but keep their own sequence state.
                var a = new FleetCipher(outer, inner);
                var b = new FleetCipher(outer, inner);

                var pt = System.Text.Encoding.UTF8.GetBytes("fleet-sync: {\"RealTimeEnabled\":true}");
                var env = a.Protect(pt);
                var rt = b.Unprotect(env);
                Check("layered round-trip recovers plaintext", AeadCbcHmac.ConstantTimeEquals(pt, rt));
                // Two layers + two tags + two IVs of per-layer overhead => more than one layer stacked.
                Check("ciphertext carries two AEAD layers of overhead", env.Length >= pt.Length + 48 * 2);

                var tampered = (byte[])env.Clone();
                // Offset 37 lies past the 17-byte header and inside the ciphertext, so the flip
                // must be caught by a tag check.
                tampered[37] ^= 0xFF; // flip a ciphertext bit
                bool tamperRejected = false;
                // A fresh receiver is used so this frame cannot be rejected as a replay instead of
                // a forgery.
                try { var d = new FleetCipher(outer, inner).Unprotect(tampered); }
                catch (CryptographicException) { tamperRejected = true; }
                Check("tampered ciphertext rejected", tamperRejected);

                var tamperedHeader = (byte[])env.Clone();
                // Offset 2 is a sequence byte; because the header is associated data, this must
                // fail the tag check as well.
                tamperedHeader[2] ^= 0x01; // break the (AD-bound) sequence
                bool headerRejected = false;
                try { var d = new FleetCipher(outer, inner).Unprotect(tamperedHeader); }
                catch (CryptographicException) { headerRejected = true; }
                Check("tampered header rejected", headerRejected);

                // OUTER (fleet/license) key wrong => envelope rejected.
                var wrongOuter = AeadCbcHmac.RandomBytes(32);
                bool outerRejected = false;
                try { var d = new FleetCipher(wrongOuter, inner).Unprotect(a.Protect(pt)); }
                catch (CryptographicException) { outerRejected = true; }
                Check("wrong outer (fleet) key rejected", outerRejected);

                // INNER (session) key wrong => envelope rejected.
                var wrongInner = AeadCbcHmac.RandomBytes(32);
                bool innerRejected = false;
                try { var d = new FleetCipher(outer, wrongInner).Unprotect(a.Protect(pt)); }
                catch (CryptographicException) { innerRejected = true; }
                Check("wrong inner (session) key rejected", innerRejected);

                // The first Unprotect on s1 must succeed; the same frame is then fed again so only
                // the sequence check can reject it.
                var s1 = new FleetCipher(outer, inner);
                var r1 = a.Protect(pt);
                s1.Unprotect(r1);
                bool replayRejected = false;
                try { s1.Unprotect(r1); }
                catch (CryptographicException) { replayRejected = true; }
                Check("replayed frame rejected", replayRejected);

                // PBKDF2 derivation: deterministic and per-fleet.
                var k1 = FleetKeyRing.DeriveOuterKey("secret", "LIC-123");
                var k2 = FleetKeyRing.DeriveOuterKey("secret", "LIC-123");
                var k3 = FleetKeyRing.DeriveOuterKey("secret", "LIC-999");
                Check("PBKDF2 outer key deterministic", AeadCbcHmac.ConstantTimeEquals(k1, k2));
                Check("outer key varies by license", !AeadCbcHmac.ConstantTimeEquals(k1, k3));
            }
            catch (Exception ex)
            {
                // An unexpected exception counts as a failure rather than escaping the self-test.
                sb.AppendLine("  FAIL  self-test threw: " + ex.Message);
                ok = false;
            }

            report = sb.ToString();
            return ok;
        }
    }
}
