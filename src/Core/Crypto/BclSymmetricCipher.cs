// BclSymmetricCipher — primitive backend over System.Security.Cryptography.
//
// Primitives provided:
//   • AES-256 in CBC mode for confidentiality
//   • HMAC-SHA-256 for message authentication
//   • RandomNumberGenerator for nonces / IVs / random tokens

using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Thin wrapper around System.Security.Cryptography for block-cipher
    /// operations.
    /// </summary>
    internal static class BclSymmetricCipher
    {
        public const int KeyBytes = 32;   // AES-256
        public const int IvBytes = 16;    // AES block size
        public const int MacBytes = 32;   // HMAC-SHA-256 output

        /// <summary>
        /// AES-256-CBC encrypt with PKCS#7 padding. The IV is supplied by
        /// the caller and MUST be a unique nonce per (key, plaintext) pair.
        /// </summary>
        public static byte[] EncryptCbc(byte[] plaintext, byte[] key, byte[] iv)
        {
            // Rejects a null input, a key that is not 32 bytes and an IV that is not 16 bytes
            // before any cipher object is built.
            if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));
            if (key == null || key.Length != KeyBytes)
                throw new ArgumentException("Key must be 32 bytes");
            if (iv == null || iv.Length != IvBytes)
                throw new ArgumentException("IV must be 16 bytes");
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;
                using (var enc = aes.CreateEncryptor())
                using (var ms = new MemoryStream())
                using (var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                {
                    cs.Write(plaintext, 0, plaintext.Length);
                    // Writes the final PKCS#7 block, so the output is always a whole number of
                    // 16-byte blocks, and at least 16 bytes even for empty input.
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// AES-256-CBC decrypt with PKCS#7 unpadding. Throws
        /// CryptographicException if the padding/structure is wrong.
        /// </summary>
        public static byte[] DecryptCbc(byte[] ciphertext, byte[] key, byte[] iv)
        {
            if (ciphertext == null) throw new ArgumentNullException(nameof(ciphertext));
            if (key == null || key.Length != KeyBytes)
                throw new ArgumentException("Key must be 32 bytes");
            if (iv == null || iv.Length != IvBytes)
                throw new ArgumentException("IV must be 16 bytes");
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                using (var ms = new MemoryStream(ciphertext))
                using (var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                using (var outMs = new MemoryStream())
                {
                    // Unpadding happens on the last read, so a bad key or corrupted data shows up
                    // here as a CryptographicException.
                    cs.CopyTo(outMs);
                    return outMs.ToArray();
                }
            }
        }

        /// <summary>HMAC-SHA-256 MAC. Compare tags with ConstantTimeEquals.</summary>
        public static byte[] Hmac(byte[] key, byte[] data)
        {
            // A null input is hashed as empty data.
            if (data == null) data = new byte[0];
            // A null key is rejected.
            if (key == null) throw new ArgumentNullException(nameof(key));
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        /// <summary>
        /// Fill with CSPRNG output via System.Security.Cryptography.RandomNumberGenerator.
        /// </summary>
        public static byte[] RandomBytes(int count)
        {
            // A count of zero is allowed and returns an empty array.
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            var buf = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buf);
            }
            return buf;
        }

        /// <summary>
        /// Constant-time byte-compare (no early exit on the first mismatch).
        /// </summary>
        public static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            // A null on either side never compares equal, not even two nulls. A length mismatch
            // returns at once, so only the length can leak through timing.
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Derive a CBC IV from a nonce: the IV is nonce[0..16], zero-padded
        /// when the nonce is shorter.
        /// </summary>
        public static byte[] DeriveIvFromNonce(byte[] nonce)
        {
            if (nonce == null) throw new ArgumentNullException(nameof(nonce));
            var iv = new byte[IvBytes];
            // A nonce longer than 16 bytes is cut to its first 16; a shorter one leaves the
            // trailing IV bytes zero.
            int copy = Math.Min(IvBytes, nonce.Length);
            Buffer.BlockCopy(nonce, 0, iv, 0, copy);
            return iv;
        }
    }
}
