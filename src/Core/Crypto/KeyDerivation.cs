/*
 * Derives keys from passwords or key material using SHA-256, and the class keeps no state other
 * than a disposed flag. Extract and Expand form an extract-then-expand pair built on a
 * hand-written HMAC over SHA-256. DeriveKey XORs chains of iterated HMAC outputs, and
 * DeriveKeyMemoryHard seeds from Extract, fills and mixes an array of 1 KB blocks, folds it and
 * hands the digest to Expand. DeriveKeyFromParams chooses between these two by memory cost. Every
 * public method except Dispose calls ThrowIfDisposed first, so after Dispose they throw
 * ObjectDisposedException.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Quarivio.Core.Crypto
{
    public class KeyDerivation : IDisposable
    {
        private const int HASH_SIZE = 32;
        private const int BLOCK_SIZE = 32;
        private const int DEFAULT_ITERATIONS = 100000;
        private const int DEFAULT_MEMORY_KB = 65536;
        /// <summary>
        /// Each memory block is 32 digest-sized slices, which CompressMemoryBlock walks in order.
        /// </summary>
        private const int MEMORY_BLOCK_SIZE = 1024;
        private bool _disposed;

        public KeyDerivation()
        {
            _disposed = false;
        }

        /// <summary>
        /// A key of exactly 32 bytes is used as is; any other key is truncated or zero-extended to
        /// 32 bytes, so keys longer than 32 bytes are truncated rather than hashed before
        /// HMACSHA256 sees them. Null data is treated as empty.
        /// </summary>
        public byte[] PRF(byte[] key, byte[] data)
        {
            ThrowIfDisposed();

            byte[] paddedKey = key;
            if (paddedKey == null || paddedKey.Length != HASH_SIZE)
            {
                paddedKey = new byte[HASH_SIZE];
                if (key != null)
                {
                    Buffer.BlockCopy(key, 0, paddedKey, 0, Math.Min(key.Length, HASH_SIZE));
                }
            }

            using (HMACSHA256 hmac = new HMACSHA256(paddedKey))
            {
                return hmac.ComputeHash(data ?? new byte[0]);
            }
        }

        /// <summary>
        /// Uses the salt as an HMAC-SHA-256 key over the input key material and returns 32 bytes. A
        /// null or empty salt becomes a fresh 32-byte array, and a salt over 32 bytes is first
        /// reduced to 32 through PRF. All intermediate buffers are cleared.
        /// </summary>
        public byte[] Extract(byte[] salt, byte[] inputKeyMaterial)
        {
            ThrowIfDisposed();

            if (inputKeyMaterial == null || inputKeyMaterial.Length == 0)
            {
                throw new ArgumentException("Input key material must not be empty");
            }

            byte[] key = salt;
            if (key == null || key.Length == 0)
            {
                key = new byte[HASH_SIZE];
            }

            byte[] paddedKey = new byte[HASH_SIZE];
            if (key.Length > HASH_SIZE)
            {
                Buffer.BlockCopy(PRF(new byte[HASH_SIZE], key), 0, paddedKey, 0, HASH_SIZE);
            }
            else
            {
                Buffer.BlockCopy(key, 0, paddedKey, 0, Math.Min(key.Length, HASH_SIZE));
            }

            byte[] innerKey = new byte[HASH_SIZE];
            byte[] outerKey = new byte[HASH_SIZE];

            for (int i = 0; i < HASH_SIZE; i++)
            {
                innerKey[i] = (byte)(paddedKey[i] ^ 0x36);
                outerKey[i] = (byte)(paddedKey[i] ^ 0x5C);
            }

            byte[] innerData = CombineBytes(innerKey, inputKeyMaterial);
            byte[] innerHash = HashBytes(innerData);

            byte[] outerData = CombineBytes(outerKey, innerHash);
            byte[] result = HashBytes(outerData);

            Array.Clear(innerKey, 0, innerKey.Length);
            Array.Clear(outerKey, 0, outerKey.Length);
            Array.Clear(innerData, 0, innerData.Length);
            Array.Clear(innerHash, 0, innerHash.Length);
            Array.Clear(outerData, 0, outerData.Length);

            return result;
        }

        /// <summary>
        /// Block i is HMAC of the previous block, then info, then the single byte i, starting from
        /// an empty previous block; blocks are concatenated and cut to length. The counter is one
        /// byte, so at most 255 blocks (8160 bytes) are allowed. A length of 40 gives 2 blocks,
        /// taking 32 bytes from the first and 8 from the second.
        /// </summary>
        public byte[] Expand(byte[] prk, byte[] info, int length)
        {
            ThrowIfDisposed();

            if (prk == null || prk.Length < HASH_SIZE)
            {
                throw new ArgumentException("PRK must be at least 32 bytes");
            }

            if (length <= 0)
            {
                throw new ArgumentException("Output length must be positive");
            }

            int numBlocks = (length + HASH_SIZE - 1) / HASH_SIZE;
            if (numBlocks > 255)
            {
                throw new ArgumentException("Output length too large");
            }

            byte[] okm = new byte[length];
            byte[] previousBlock = new byte[0];
            int offset = 0;

            for (int i = 1; i <= numBlocks; i++)
            {
                byte[] input = CombineBytes(previousBlock, info ?? new byte[0], new byte[] { (byte)i });
                previousBlock = HMAC(prk, input);

                int remaining = length - offset;
                int toCopy = Math.Min(HASH_SIZE, remaining);
                Buffer.BlockCopy(previousBlock, 0, okm, offset, toCopy);
                offset += toCopy;
            }

            return okm;
        }

        /// <summary>
        /// For each 32-byte output block i, the first value is HMAC(password, salt followed by i as
        /// 4 BitConverter bytes), and each later value is HMAC(password, previous). The block is
        /// the XOR of all values, so iterations = 1 gives just the first. An outputLength of 0
        /// returns an empty array, and a negative length makes the array allocation throw.
        /// </summary>
        public byte[] DeriveKey(byte[] password, byte[] salt, int iterations, int outputLength)
        {
            ThrowIfDisposed();

            if (password == null || password.Length == 0)
            {
                throw new ArgumentException("Password must not be empty");
            }

            if (iterations < 1)
            {
                throw new ArgumentException("Iterations must be positive");
            }

            byte[] actualSalt = salt ?? new byte[HASH_SIZE];
            int numBlocks = (outputLength + HASH_SIZE - 1) / HASH_SIZE;
            byte[] output = new byte[outputLength];
            int offset = 0;

            for (int i = 1; i <= numBlocks; i++)
            {
                byte[] saltBlock = CombineBytes(actualSalt, BitConverter.GetBytes(i));
                byte[] u = HMAC(password, saltBlock);
                byte[] t = new byte[HASH_SIZE];
                Buffer.BlockCopy(u, 0, t, 0, HASH_SIZE);

                for (int j = 1; j < iterations; j++)
                {
                    u = HMAC(password, u);
                    for (int k = 0; k < HASH_SIZE; k++)
                    {
                        t[k] ^= u[k];
                    }
                }

                int toCopy = Math.Min(HASH_SIZE, outputLength - offset);
                Buffer.BlockCopy(t, 0, output, offset, toCopy);
                offset += toCopy;

                Array.Clear(t, 0, t.Length);
                Array.Clear(u, 0, u.Length);
            }

            return output;
        }

        public byte[] DeriveKeyMemoryHard(byte[] password, byte[] salt, int iterations,
            int memoryCostKB, int outputLength)
        {
            ThrowIfDisposed();

            if (password == null || password.Length == 0)
            {
                throw new ArgumentException("Password must not be empty");
            }

            // Extract yields a 32-byte seed that depends on both salt and password.
            byte[] actualSalt = salt ?? new byte[HASH_SIZE];
            byte[] hashedPassword = Extract(actualSalt, password);

            // With 1024-byte blocks, this is one block per KB, so 64 KB gives 64 blocks, with a
            // floor of 4.
            int numMemoryBlocks = memoryCostKB * 1024 / MEMORY_BLOCK_SIZE;
            if (numMemoryBlocks < 4)
            {
                numMemoryBlocks = 4;
            }

            byte[][] memoryBlocks = new byte[numMemoryBlocks][];
            byte[] seed = hashedPassword;

            // Each block is filled from a running seed that is then rehashed with that block, so
            // every block depends on all earlier ones.
            for (int i = 0; i < numMemoryBlocks; i++)
            {
                memoryBlocks[i] = new byte[MEMORY_BLOCK_SIZE];
                FillMemoryBlock(memoryBlocks[i], seed, i);
                seed = HashBytes(CombineBytes(seed, memoryBlocks[i]));
            }

            // In each pass, every block is XORed with a block chosen from its own first 4 bytes,
            // compressed and written back in place, so later blocks in a pass see updated earlier
            // ones. An iterations value of 0 or less skips this mixing.
            for (int iter = 0; iter < iterations; iter++)
            {
                for (int i = 0; i < numMemoryBlocks; i++)
                {
                    int refIndex = GetRefIndex(memoryBlocks[i], numMemoryBlocks, i);
                    byte[] xorBlock = new byte[MEMORY_BLOCK_SIZE];
                    for (int j = 0; j < MEMORY_BLOCK_SIZE; j++)
                    {
                        xorBlock[j] = (byte)(memoryBlocks[i][j] ^ memoryBlocks[refIndex][j]);
                    }
                    CompressMemoryBlock(xorBlock);
                    Buffer.BlockCopy(xorBlock, 0, memoryBlocks[i], 0, MEMORY_BLOCK_SIZE);
                }
            }

            // The XOR of all blocks feeds one SHA-256 digest, whose 32 bytes satisfy Expand's
            // minimum key length.
            byte[] finalState = new byte[MEMORY_BLOCK_SIZE];
            for (int i = 0; i < numMemoryBlocks; i++)
            {
                for (int j = 0; j < MEMORY_BLOCK_SIZE; j++)
                {
                    finalState[j] ^= memoryBlocks[i][j];
                }
            }

            byte[] finalHash = HashBytes(finalState);
            byte[] info = Encoding.UTF8.GetBytes("quarivio-argon-output");

            byte[] result = Expand(finalHash, info, outputLength);

            for (int i = 0; i < numMemoryBlocks; i++)
            {
                Array.Clear(memoryBlocks[i], 0, MEMORY_BLOCK_SIZE);
            }
            Array.Clear(finalState, 0, finalState.Length);
            Array.Clear(hashedPassword, 0, hashedPassword.Length);
            Array.Clear(finalHash, 0, finalHash.Length);

            return result;
        }

        /// <summary>
        /// Fills the block with 32 chained digests, each hashing the previous digest, the block
        /// index and a running counter.
        /// </summary>
        private void FillMemoryBlock(byte[] block, byte[] seed, int index)
        {
            byte[] indexBytes = BitConverter.GetBytes(index);
            byte[] current = new byte[HASH_SIZE];
            Buffer.BlockCopy(seed, 0, current, 0, Math.Min(seed.Length, HASH_SIZE));

            int offset = 0;
            int counter = 0;
            while (offset < MEMORY_BLOCK_SIZE)
            {
                byte[] input = CombineBytes(current, indexBytes, BitConverter.GetBytes(counter));
                current = HashBytes(input);

                int toCopy = Math.Min(HASH_SIZE, MEMORY_BLOCK_SIZE - offset);
                Buffer.BlockCopy(current, 0, block, offset, toCopy);
                offset += toCopy;
                counter++;
            }
        }

        /// <summary>
        /// Takes the first 4 bytes as an int, makes it non-negative and reduces it modulo the block
        /// count. If that hits the current block, it moves to the next one. With 64 blocks, a
        /// candidate of 70 gives 6, or 7 when the current block is 6.
        /// </summary>
        private int GetRefIndex(byte[] currentBlock, int numBlocks, int currentIndex)
        {
            int refCandidate = BitConverter.ToInt32(currentBlock, 0);
            if (refCandidate < 0)
            {
                refCandidate = -refCandidate;
            }
            int refIndex = refCandidate % numBlocks;
            if (refIndex == currentIndex)
            {
                refIndex = (refIndex + 1) % numBlocks;
            }
            return refIndex;
        }

        /// <summary>
        /// Slice i becomes SHA-256 of slices i and i+1. Slice i+1 is not rewritten until the next
        /// step, so each new slice uses original neighbours, and the last slice stays unchanged.
        /// </summary>
        private void CompressMemoryBlock(byte[] block)
        {
            for (int i = 0; i < 31; i++)
            {
                byte[] left = new byte[HASH_SIZE];
                byte[] right = new byte[HASH_SIZE];
                Buffer.BlockCopy(block, i * HASH_SIZE, left, 0, HASH_SIZE);
                Buffer.BlockCopy(block, (i + 1) * HASH_SIZE, right, 0, HASH_SIZE);
                byte[] combined = CombineBytes(left, right);
                byte[] resultHash = HashBytes(combined);
                Buffer.BlockCopy(resultHash, 0, block, i * HASH_SIZE, HASH_SIZE);
            }
        }

        /// <summary>
        /// Key and data must be non-null. Keys over 32 bytes are hashed to 32 and shorter keys
        /// zero-padded, then the inner and outer passes use the 0x36 and 0x5C masks.
        /// </summary>
        public byte[] HMAC(byte[] key, byte[] data)
        {
            ThrowIfDisposed();

            byte[] paddedKey = new byte[HASH_SIZE];
            if (key.Length > HASH_SIZE)
            {
                Buffer.BlockCopy(HashBytes(key), 0, paddedKey, 0, HASH_SIZE);
            }
            else
            {
                Buffer.BlockCopy(key, 0, paddedKey, 0, key.Length);
            }

            byte[] innerKey = new byte[HASH_SIZE];
            byte[] outerKey = new byte[HASH_SIZE];

            for (int i = 0; i < HASH_SIZE; i++)
            {
                innerKey[i] = (byte)(paddedKey[i] ^ 0x36);
                outerKey[i] = (byte)(paddedKey[i] ^ 0x5C);
            }

            byte[] innerData = CombineBytes(innerKey, data);
            byte[] innerHash = HashBytes(innerData);
            byte[] outerData = CombineBytes(outerKey, innerHash);
            byte[] result = HashBytes(outerData);

            Array.Clear(paddedKey, 0, paddedKey.Length);
            Array.Clear(innerKey, 0, innerKey.Length);
            Array.Clear(outerKey, 0, outerKey.Length);

            return result;
        }

        /// <summary>
        /// Creates a fresh SHA256 for each call and treats null as empty.
        /// </summary>
        private byte[] HashBytes(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data ?? new byte[0]);
            }
        }

        private byte[] CompressFunction(byte[] chainingValue, byte[] messageBlock)
        {
            byte[] state = new byte[HASH_SIZE];
            for (int i = 0; i < HASH_SIZE; i++)
            {
                state[i] = (byte)(chainingValue[i] ^ messageBlock[i]);
            }

            for (int round = 0; round < 8; round++)
            {
                for (int i = 0; i < HASH_SIZE; i++)
                {
                    byte s = state[i];
                    byte b = state[(i + 7) % HASH_SIZE];
                    byte c = state[(i + 13) % HASH_SIZE];
                    byte d = state[(i + 19) % HASH_SIZE];

                    byte temp = (byte)(s ^ ((b & c) | (~b & d)));
                    temp = (byte)((temp << 3) | (temp >> 5));
                    temp = (byte)(temp + (byte)(round * 17 + i * 31));
                    state[i] = temp;
                }
            }

            byte[] result = new byte[HASH_SIZE];
            for (int i = 0; i < HASH_SIZE; i++)
            {
                result[i] = (byte)(state[i] ^ chainingValue[i]);
            }

            return result;
        }

        private byte[] PadMessage(byte[] data)
        {
            int len = data != null ? data.Length : 0;
            int paddedLen = ((len + 8 + BLOCK_SIZE) / BLOCK_SIZE) * BLOCK_SIZE;

            if (paddedLen == len)
            {
                paddedLen += BLOCK_SIZE;
            }

            byte[] padded = new byte[paddedLen];
            if (data != null)
            {
                Buffer.BlockCopy(data, 0, padded, 0, len);
            }

            padded[len] = 0x80;
            Buffer.BlockCopy(BitConverter.GetBytes((long)len * 8), 0, padded, paddedLen - 8, 8);

            return padded;
        }

        /// <summary>
        /// A memory cost of 64 KB or more selects the memory-hard path; anything lower, such as 32,
        /// falls back to iterated HMAC.
        /// </summary>
        public byte[] DeriveKeyFromParams(KeyDerivationParams kdfParams, byte[] password)
        {
            ThrowIfDisposed();

            if (kdfParams.MemoryCostKB > 0 && kdfParams.MemoryCostKB >= 64)
            {
                return DeriveKeyMemoryHard(password, kdfParams.Salt, kdfParams.Iterations,
                    kdfParams.MemoryCostKB, kdfParams.OutputLength);
            }

            return DeriveKey(password, kdfParams.Salt, kdfParams.Iterations, kdfParams.OutputLength);
        }

        /// <summary>
        /// Concatenates the arrays in argument order; every element must be non-null.
        /// </summary>
        private byte[] CombineBytes(params byte[][] arrays)
        {
            int totalLength = 0;
            for (int i = 0; i < arrays.Length; i++)
            {
                totalLength += arrays[i].Length;
            }

            byte[] result = new byte[totalLength];
            int offset = 0;
            for (int i = 0; i < arrays.Length; i++)
            {
                Buffer.BlockCopy(arrays[i], 0, result, offset, arrays[i].Length);
                offset += arrays[i].Length;
            }

            return result;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("KeyDerivation");
            }
        }

        /// <summary>
        /// Only sets the flag, since no key material is kept in fields.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
