// AEAD construction: AES-256-CBC + HMAC-SHA-256 (Encrypt-then-MAC).
//
// Layout per message:
//   [IV (16)] [CIPHERTEXT (variable)] [TAG (32)]
//
//   • IV is 16 random bytes per message.
//   • Tag is HMAC-SHA-256(mac_key, version || len(AD) || AD || IV || CT),
//     all 32 bytes kept.
//   • mac_key and enc_key are SEPARATE keys derived via HKDF-Expand from
//     the supplied key.

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Gives HKDF and PBKDF2 helpers plus an Encrypt/Decrypt pair. Both halves derive separate AES
    /// and HMAC keys from one 32-byte key through HkdfExpand, and both call ComputeTag, so they
    /// hash identical bytes in the same order.
    /// </summary>
    internal static class AeadCbcHmac
    {
        public const int KeyBytes = 32;
        public const int IvBytes = 16;
        /// <summary>
        /// This is the full HMAC-SHA-256 output, not truncated. Decrypt takes exactly this many
        /// bytes from the end of the blob.
        /// </summary>
        public const int TagBytes = 32;   // HMAC-SHA-256

        // Version byte bound into the MAC.
        private const byte AeadVersion = 1;

        // ---- HKDF (RFC 5869) -------------------------------------------------

        public static byte[] HkdfExtract(byte[] salt, byte[] ikm)
        {
            // A null or empty salt is replaced by 32 zero bytes, so the two cases give the same
            // result.
            if (salt == null || salt.Length == 0) salt = new byte[KeyBytes];
            using (var hmac = new HMACSHA256(salt))
            {
                // Null input keying material is hashed as empty input, so the result is still 32
                // bytes.
                return hmac.ComputeHash(ikm ?? new byte[0]);
            }
        }

        public static byte[] HkdfExpand(byte[] prk, byte[] info, int length)
        {
            if (prk == null || prk.Length == 0)
                throw new ArgumentException("prk required");
            // The counter is a single byte running from 1 to 255, and each round yields 32 bytes,
            // so 8160 bytes is the most this can produce.
            if (length <= 0 || length > 255 * 32)
                throw new ArgumentException("bad length");
            var output = new byte[length];
            var t = new byte[0];
            int written = 0;
            byte counter = 1;
            using (var hmac = new HMACSHA256(prk))
            {
                while (written < length)
                {
                    hmac.Initialize();
                    // Each round hashes T(i-1) || info || counter, with T(0) empty. For example,
                    // length 40 runs two rounds: T(1) from info||0x01 supplies 32 bytes, then T(2)
                    // from T(1)||info||0x02 supplies the last 8.
                    var block = new byte[t.Length + (info ?? new byte[0]).Length + 1];
                    Buffer.BlockCopy(t, 0, block, 0, t.Length);
                    if (info != null)
                        Buffer.BlockCopy(info, 0, block, t.Length, info.Length);
                    block[block.Length - 1] = counter;
                    t = hmac.ComputeHash(block);
                    int take = Math.Min(t.Length, length - written);
                    Buffer.BlockCopy(t, 0, output, written, take);
                    written += take;
                    counter++;
                }
            }
            return output;
        }

        /// <summary>One-shot HKDF: extract then expand and return length bytes.</summary>
        public static byte[] Hkdf(byte[] ikm, byte[] salt, string info, int length)
        {
            var prk = HkdfExtract(salt, ikm);
            try
            {
                var ikmInfo = Encoding.UTF8.GetBytes(info ?? "");
                return HkdfExpand(prk, ikmInfo, length);
            }
            finally
            {
                // The pseudorandom key is wiped even when expansion throws, for instance on a bad
                // length.
                Array.Clear(prk, 0, prk.Length);
            }
        }

        // ---- PBKDF2-SHA-256 (NIST SP 800-132) ---------------------------------

        /// <summary>
        /// Password -> key derivation.
        /// Use this for user-entered passwords; for known high-entropy keys
        /// use HKDF directly.
        /// </summary>
        public static byte[] Pbkdf2Sha256(byte[] password, byte[] salt, int iterations, int outputLength)
        {
            if (password == null) password = new byte[0];
            if (salt == null) salt = new byte[0];
            // A count below 1 is raised to 1, which gives one HMAC per block.
            if (iterations < 1) iterations = 1;
            // This is ceiling division: outputLength 40 gives (40 + 31) / 32 = 2 blocks, the
            // second contributing only 8 bytes. An outputLength of 0 gives no blocks and an empty
            // array.
            int blocks = (outputLength + KeyBytes - 1) / KeyBytes;
            var output = new byte[outputLength];
            int offset = 0;
            using (var hmac = new HMACSHA256(password))
            {
                for (int i = 1; i <= blocks; i++)
                {
                    var saltBlock = new byte[salt.Length + 4];
                    Buffer.BlockCopy(salt, 0, saltBlock, 0, salt.Length);
                    // The block index is appended big-endian, so block 1 hashes salt || 00 00 00
                    // 01.
                    saltBlock[salt.Length] = (byte)(i >> 24);
                    saltBlock[salt.Length + 1] = (byte)(i >> 16);
                    saltBlock[salt.Length + 2] = (byte)(i >> 8);
                    saltBlock[salt.Length + 3] = (byte)i;
                    var u = hmac.ComputeHash(saltBlock);
                    var t = (byte[])u.Clone();
                    for (int j = 1; j < iterations; j++)
                    {
                        u = hmac.ComputeHash(u);
                        // Each further HMAC output is XORed into t, so t ends as U1 ^ U2 ^ ... ^
                        // Uc.
                        for (int k = 0; k < t.Length; k++) t[k] ^= u[k];
                    }
                    int take = Math.Min(KeyBytes, outputLength - offset);
                    Buffer.BlockCopy(t, 0, output, offset, take);
                    offset += take;
                }
            }
            return output;
        }

        // ---- AEAD (AES-256-CBC + HMAC-SHA-256, Encrypt-then-MAC) -------------

        /// <summary>
        /// AEAD encrypt. AD is authenticated but not encrypted.
        /// Format: [IV (16)] [CT (var)] [TAG (32)]
        /// </summary>
        public static byte[] Encrypt(byte[] key, byte[] plaintext, byte[] associatedData)
        {
            if (key == null || key.Length != KeyBytes)
                throw new ArgumentException("key must be 32 bytes");
            if (plaintext == null) plaintext = new byte[0];
            // The caller's key serves directly as the HKDF pseudorandom key, with no extract step.
            // The two labels give different AES and HMAC keys, so Decrypt must use these same
            // labels.
            var encKey = HkdfExpand(key, Encoding.UTF8.GetBytes("aead-enc"), KeyBytes);
            var macKey = HkdfExpand(key, Encoding.UTF8.GetBytes("aead-mac"), KeyBytes);
            try
            {
                // A fresh random IV on each call means the same plaintext encrypts to different
                // output every time.
                var iv = new byte[IvBytes];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(iv);

                byte[] ct;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encKey;
                    aes.IV = iv;
                    using (var enc = aes.CreateEncryptor())
                    using (var ms = new MemoryStream())
                    using (var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                    {
                        cs.Write(plaintext, 0, plaintext.Length);
                        // FlushFinalBlock appends the PKCS#7 padding, so the ciphertext length
                        // rounds up to the next multiple of 16. For example, 20 bytes become 32,
                        // and an empty plaintext becomes one full 16-byte block.
                        cs.FlushFinalBlock();
                        ct = ms.ToArray();
                    }
                }

                // Tag = HMAC-SHA-256(macKey, version || len(AD) || AD || IV || CT)
                var tag = ComputeTag(macKey, associatedData, iv, ct);

                // The output is 16 + ciphertext + 32 bytes. With a 20-byte plaintext that is 16 +
                // 32 + 32 = 80.
                var result = new byte[IvBytes + ct.Length + TagBytes];
                Buffer.BlockCopy(iv, 0, result, 0, IvBytes);
                Buffer.BlockCopy(ct, 0, result, IvBytes, ct.Length);
                Buffer.BlockCopy(tag, 0, result, IvBytes + ct.Length, TagBytes);
                return result;
            }
            finally
            {
                // The derived keys are cleared on every exit, including when AES or ComputeTag
                // throws.
                Array.Clear(encKey, 0, encKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }
        }

        /// <summary>
        /// AEAD decrypt + verify. Throws CryptographicException on auth or
        /// integrity failure — NEVER returns partial plaintext.
        /// </summary>
        public static byte[] Decrypt(byte[] key, byte[] blob, byte[] associatedData)
        {
            if (key == null || key.Length != KeyBytes)
                throw new ArgumentException("key must be 32 bytes");
            // 48 bytes is just the IV plus the tag with no ciphertext; anything shorter cannot be
            // split into those parts.
            if (blob == null || blob.Length < IvBytes + TagBytes)
                throw new CryptographicException("ciphertext too short");

            var encKey = HkdfExpand(key, Encoding.UTF8.GetBytes("aead-enc"), KeyBytes);
            var macKey = HkdfExpand(key, Encoding.UTF8.GetBytes("aead-mac"), KeyBytes);
            try
            {
                // The ciphertext is whatever lies between the leading IV and the trailing tag.
                int ctLen = blob.Length - IvBytes - TagBytes;
                var iv = new byte[IvBytes];
                var ct = new byte[ctLen];
                var tagReceived = new byte[TagBytes];
                Buffer.BlockCopy(blob, 0, iv, 0, IvBytes);
                Buffer.BlockCopy(blob, IvBytes, ct, 0, ctLen);
                Buffer.BlockCopy(blob, IvBytes + ctLen, tagReceived, 0, TagBytes);

                // The tag is checked before any decryption, so altered input or input under the
                // wrong key is rejected before CBC unpadding runs.
                var tagComputed = ComputeTag(macKey, associatedData, iv, ct);
                if (!ConstantTimeEquals(tagReceived, tagComputed))
                    throw new CryptographicException("authentication failed - message tampered or wrong key");

                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encKey;
                    aes.IV = iv;
                    using (var dec = aes.CreateDecryptor())
                    using (var ms = new MemoryStream(ct))
                    using (var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                    using (var outMs = new MemoryStream())
                    {
                        cs.CopyTo(outMs);
                        return outMs.ToArray();
                    }
                }
            }
            finally
            {
                Array.Clear(encKey, 0, encKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }
        }

        /// <summary>
        /// Encrypt and Decrypt both call this, so the tag always covers the same byte sequence.
        /// </summary>
        private static byte[] ComputeTag(byte[] macKey, byte[] ad, byte[] iv, byte[] ct)
        {
            using (var hmac = new HMACSHA256(macKey))
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(AeadVersion);                       // version
                // The AD length is a 4-byte int in the machine's byte order and fixes where the AD
                // ends and the IV begins. A null AD and an empty AD both encode as length 0 and so
                // produce the same tag.
                var lenBytes = BitConverter.GetBytes(ad?.Length ?? 0);
                ms.Write(lenBytes, 0, lenBytes.Length);          // len(AD)
                if (ad != null && ad.Length > 0) ms.Write(ad, 0, ad.Length);
                ms.Write(iv, 0, iv.Length);
                ms.Write(ct, 0, ct.Length);
                // The stream must be rewound because ComputeHash reads from the current position;
                // without this the hash would cover no data.
                ms.Position = 0;
                return hmac.ComputeHash(ms);
            }
        }

        /// <summary>
        /// For equal-length inputs every byte is visited before answering. Only a null input or a
        /// length mismatch returns early.
        /// </summary>
        public static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// A negative n fails at the array allocation.
        /// </summary>
        public static byte[] RandomBytes(int n)
        {
            var buf = new byte[n];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(buf);
            return buf;
        }
    }
}
