/*
 * Computes 32-byte digests with a built-in compression function over 32-byte blocks, and builds
 * keyed hashing, hash chains, incremental hashing and Merkle roots on top of it. Hash pads the
 * input and runs Compress across each block, starting from the per-instance vector in _iv; HMAC,
 * CreateChain, VerifyChainWithBlocks, ExtendChain, DoubleHash, HashConcat and MerkleRoot all reach
 * Compress through Hash. Init, Update and Finalize share the _incremental fields and must be
 * called in that order, and Finalize closes the session. For the same vector and the same total
 * bytes, the incremental path pads exactly as PadMessage does, so it yields the same digest as
 * Hash.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Quarivio.Core.Crypto
{
    public class HashChain : IDisposable
    {
        /// <summary>
        /// Digest and block sizes are equal, so one digest fills exactly one block; Compress relies
        /// on this when it copies HASH_SIZE bytes out of a message block.
        /// </summary>
        private const int HASH_SIZE = 32;
        private const int BLOCK_SIZE = 32;

        /// <summary>
        /// Starting chaining value for every Hash call, for the first link of CreateChain and for
        /// Init.
        /// </summary>
        private readonly byte[] _iv;
        /// <summary>
        /// Chaining value after every full block compressed so far in the current
        /// Init/Update/Finalize session.
        /// </summary>
        private byte[] _incrementalState;
        /// <summary>
        /// Count of pending bytes in _incrementalBuf, kept between 0 and 31 between calls because a
        /// full buffer is compressed at once.
        /// </summary>
        private int _incrementalBufPos;
        private byte[] _incrementalBuf;
        /// <summary>
        /// Total bytes passed to Update, needed by Finalize for the trailing length field.
        /// </summary>
        private long _incrementalLength;
        private bool _incrementalActive;
        private bool _disposed;

        public HashChain(byte[] initializationVector)
        {
            // Shorter vectors are zero-extended and longer ones truncated, so a 20-byte vector
            // leaves bytes 20 to 31 at zero.
            _iv = new byte[HASH_SIZE];
            if (initializationVector != null)
            {
                int len = Math.Min(initializationVector.Length, HASH_SIZE);
                Buffer.BlockCopy(initializationVector, 0, _iv, 0, len);
            }
            else
            {
                // With no vector, a fixed built-in 32-byte default is used instead.
                _iv[0] = 0x6A; _iv[1] = 0x09; _iv[2] = 0xE6; _iv[3] = 0x67;
                _iv[4] = 0xBB; _iv[5] = 0x67; _iv[6] = 0xAE; _iv[7] = 0x85;
                _iv[8] = 0x3C; _iv[9] = 0x6E; _iv[10] = 0xF3; _iv[11] = 0x72;
                _iv[12] = 0xA5; _iv[13] = 0x4F; _iv[14] = 0xF5; _iv[15] = 0x3A;
                _iv[16] = 0x51; _iv[17] = 0x0E; _iv[18] = 0x52; _iv[19] = 0x7F;
                _iv[20] = 0x9B; _iv[21] = 0x05; _iv[22] = 0x68; _iv[23] = 0x8C;
                _iv[24] = 0x1F; _iv[25] = 0x83; _iv[26] = 0xD9; _iv[27] = 0xAB;
                _iv[28] = 0x5B; _iv[29] = 0xE0; _iv[30] = 0xCD; _iv[31] = 0x19;
            }
            _incrementalActive = false;
            _disposed = false;
        }

        public HashChain() : this(null)
        {
        }

        /// <summary>
        /// Null input is hashed as empty input; padding always yields at least one block, so even
        /// empty input runs Compress once.
        /// </summary>
        public byte[] Hash(byte[] data)
        {
            if (data == null)
            {
                data = new byte[0];
            }

            byte[] state = new byte[HASH_SIZE];
            Array.Copy(_iv, state, HASH_SIZE);

            byte[] padded = PadMessage(data);
            // PadMessage returns a multiple of 32 bytes, so the division has no remainder.
            int blockCount = padded.Length / BLOCK_SIZE;

            for (int i = 0; i < blockCount; i++)
            {
                byte[] block = new byte[BLOCK_SIZE];
                Buffer.BlockCopy(padded, i * BLOCK_SIZE, block, 0, BLOCK_SIZE);
                state = Compress(state, block);
            }

            return state;
        }

        /// <summary>
        /// Runs 16 rounds; each round rewrites every state byte in place from itself, four other
        /// state bytes, one schedule byte and a round-dependent function, then mixes the schedule
        /// t. Because bytes are updated in place, later bytes in a round read neighbours that were
        /// already rewritten this round, so the loop order is part of the result. The output is
        /// XORed with the incoming chaining value.
        /// </summary>
        private byte[] Compress(byte[] chainingValue, byte[] messageBlock)
        {
            byte[] t = new byte[HASH_SIZE];
            Buffer.BlockCopy(messageBlock, 0, t, 0, HASH_SIZE);

            byte[] state = new byte[HASH_SIZE];
            Array.Copy(chainingValue, state, HASH_SIZE);

            for (int r = 0; r < 16; r++)
            {
                // Since r stays below 16, this is simply t[r]; each round consumes one schedule
                // byte.
                byte msg = t[r % HASH_SIZE];
                for (int i = 0; i < HASH_SIZE; i++)
                {
                    byte stateByte = state[i];
                    byte b = state[(i + 5) % HASH_SIZE];
                    byte c = state[(i + 11) % HASH_SIZE];
                    byte d = state[(i + 17) % HASH_SIZE];
                    byte e = state[(i + 23) % HASH_SIZE];

                    byte f;
                    // Rounds 0 to 3 pick bits of c or d by b, rounds 8 to 11 take the bitwise
                    // majority, and rounds 4 to 7 and 12 to 15 use XOR.
                    if (r < 4)
                        f = (byte)((b & c) | (~b & d));
                    else if (r < 8)
                        f = (byte)(b ^ c ^ d);
                    else if (r < 12)
                        f = (byte)((b & c) | (b & d) | (c & d));
                    else
                        f = (byte)(b ^ c ^ d);

                    // The byte cast wraps the sum modulo 256.
                    byte temp = (byte)(stateByte + f + msg + e);
                    // The rotate amount cycles through 1 to 7 and is never 0 or 8; r = 6 gives 7,
                    // r = 7 gives 1.
                    int shift = (r % 7) + 1;
                    temp = (byte)((temp << shift) | (temp >> (8 - shift)));
                    state[i] = temp;
                }

                for (int i = 0; i < HASH_SIZE; i++)
                {
                    // Indices 25 to 31 read bytes 0 to 6, which were already updated in this pass.
                    t[i] = (byte)(t[i] ^ t[(i + 7) % HASH_SIZE]);
                    t[i] = (byte)((t[i] << 1) | (t[i] >> 7));
                    // The largest added constant is 15 * 0x0D = 195, which still fits in a byte.
                    t[i] = (byte)(t[i] + (byte)(r * 0x0D));
                }
            }

            byte[] result = new byte[HASH_SIZE];
            for (int i = 0; i < HASH_SIZE; i++)
            {
                result[i] = (byte)(state[i] ^ chainingValue[i]);
            }

            return result;
        }

        /// <summary>
        /// Appends 0x80, then zeros, then the 8-byte bit length, so the total is a multiple of 32.
        /// The loop finds the smallest padding of at least one byte that makes room for the length:
        /// 23 bytes of data gives 32 in total, and 24 bytes gives 64 because the marker and length
        /// no longer fit in one block.
        /// </summary>
        private byte[] PadMessage(byte[] data)
        {
            long bitLength = (long)data.Length * 8;
            int paddingSize = 1;

            while ((data.Length + paddingSize + 8) % BLOCK_SIZE != 0)
            {
                paddingSize++;
            }

            paddingSize += 8;
            byte[] padded = new byte[data.Length + paddingSize];
            Buffer.BlockCopy(data, 0, padded, 0, data.Length);
            padded[data.Length] = 0x80;

            // The length is written in BitConverter's machine byte order into the last 8 bytes.
            Buffer.BlockCopy(BitConverter.GetBytes(bitLength), 0, padded, padded.Length - 8, 8);

            return padded;
        }

        /// <summary>
        /// Keys over 32 bytes are first reduced with Hash, and shorter keys are zero-padded to 32.
        /// The inner digest covers the key XOR 0x36 followed by data, and the outer digest covers
        /// the key XOR 0x5C followed by the inner digest. The key-derived buffers are cleared
        /// before returning.
        /// </summary>
        public byte[] HMAC(byte[] key, byte[] data)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (data == null)
                data = new byte[0];

            byte[] normalizedKey = new byte[BLOCK_SIZE];

            if (key.Length > BLOCK_SIZE)
            {
                byte[] keyHash = Hash(key);
                Buffer.BlockCopy(keyHash, 0, normalizedKey, 0, Math.Min(keyHash.Length, BLOCK_SIZE));
            }
            else
            {
                Buffer.BlockCopy(key, 0, normalizedKey, 0, key.Length);
            }

            byte[] innerKey = new byte[BLOCK_SIZE];
            byte[] outerKey = new byte[BLOCK_SIZE];

            for (int i = 0; i < BLOCK_SIZE; i++)
            {
                innerKey[i] = (byte)(normalizedKey[i] ^ 0x36);
                outerKey[i] = (byte)(normalizedKey[i] ^ 0x5C);
            }

            byte[] innerData = new byte[BLOCK_SIZE + data.Length];
            Buffer.BlockCopy(innerKey, 0, innerData, 0, BLOCK_SIZE);
            Buffer.BlockCopy(data, 0, innerData, BLOCK_SIZE, data.Length);

            byte[] innerHash = Hash(innerData);

            byte[] outerData = new byte[BLOCK_SIZE + HASH_SIZE];
            Buffer.BlockCopy(outerKey, 0, outerData, 0, BLOCK_SIZE);
            Buffer.BlockCopy(innerHash, 0, outerData, BLOCK_SIZE, HASH_SIZE);

            byte[] hmac = Hash(outerData);

            Array.Clear(normalizedKey, 0, normalizedKey.Length);
            Array.Clear(innerKey, 0, innerKey.Length);
            Array.Clear(outerKey, 0, outerKey.Length);
            Array.Clear(innerData, 0, innerData.Length);

            return hmac;
        }

        /// <summary>
        /// Link 0 is a copy of the vector, and link i+1 is Hash of link i followed by block i, so
        /// two blocks give three links. ExtendChain applied to CreateChain(b) with block x gives
        /// the same links as CreateChain over b followed by x.
        /// </summary>
        public byte[][] CreateChain(byte[][] blocks)
        {
            if (blocks == null || blocks.Length == 0)
            {
                throw new ArgumentException("Blocks must not be empty");
            }

            byte[][] chain = new byte[blocks.Length + 1][];
            chain[0] = new byte[HASH_SIZE];
            Array.Copy(_iv, chain[0], HASH_SIZE);

            for (int i = 0; i < blocks.Length; i++)
            {
                byte[] combined = new byte[chain[i].Length + blocks[i].Length];
                Buffer.BlockCopy(chain[i], 0, combined, 0, chain[i].Length);
                Buffer.BlockCopy(blocks[i], 0, combined, chain[i].Length, blocks[i].Length);
                chain[i + 1] = Hash(combined);
            }

            return chain;
        }

        /// <summary>
        /// Only checks that there are at least two links and that link 0 equals the vector; later
        /// links are not recomputed here, unlike in VerifyChainWithBlocks.
        /// </summary>
        public bool VerifyChain(byte[][] chain)
        {
            if (chain == null || chain.Length < 2)
            {
                return false;
            }

            if (!ArrayEquals(chain[0], _iv))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recomputes every link in CreateChain's way and returns false at the first mismatch. An
        /// empty block list with a chain holding only the vector returns true.
        /// </summary>
        public bool VerifyChainWithBlocks(byte[][] chain, byte[][] blocks)
        {
            if (chain == null || blocks == null)
            {
                return false;
            }

            if (chain.Length != blocks.Length + 1)
            {
                return false;
            }

            if (!ArrayEquals(chain[0], _iv))
            {
                return false;
            }

            for (int i = 0; i < blocks.Length; i++)
            {
                byte[] combined = new byte[chain[i].Length + blocks[i].Length];
                Buffer.BlockCopy(chain[i], 0, combined, 0, chain[i].Length);
                Buffer.BlockCopy(blocks[i], 0, combined, chain[i].Length, blocks[i].Length);
                byte[] computed = Hash(combined);

                if (!ArrayEquals(chain[i + 1], computed))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a copy of the last link, so changes by the caller do not reach the chain array.
        /// </summary>
        public byte[] GetChainHead(byte[][] chain)
        {
            if (chain == null || chain.Length == 0)
            {
                return null;
            }

            byte[] head = new byte[chain[chain.Length - 1].Length];
            Buffer.BlockCopy(chain[chain.Length - 1], 0, head, 0, head.Length);
            return head;
        }

        /// <summary>
        /// Deep-copies the existing links, so the input array is left unchanged, then appends Hash
        /// of the last link followed by newBlock.
        /// </summary>
        public byte[][] ExtendChain(byte[][] existingChain, byte[] newBlock)
        {
            if (existingChain == null || existingChain.Length == 0)
            {
                throw new ArgumentException("Existing chain must not be empty");
            }

            byte[][] newChain = new byte[existingChain.Length + 1][];
            for (int i = 0; i < existingChain.Length; i++)
            {
                newChain[i] = new byte[existingChain[i].Length];
                Buffer.BlockCopy(existingChain[i], 0, newChain[i], 0, existingChain[i].Length);
            }

            byte[] lastBlock = existingChain[existingChain.Length - 1];
            byte[] combined = new byte[lastBlock.Length + newBlock.Length];
            Buffer.BlockCopy(lastBlock, 0, combined, 0, lastBlock.Length);
            Buffer.BlockCopy(newBlock, 0, combined, lastBlock.Length, newBlock.Length);

            newChain[existingChain.Length] = Hash(combined);
            return newChain;
        }

        /// <summary>
        /// Calling this again mid-session discards all data given to Update since the last Init.
        /// </summary>
        public void Init()
        {
            _incrementalState = new byte[HASH_SIZE];
            Array.Copy(_iv, _incrementalState, HASH_SIZE);
            _incrementalBuf = new byte[BLOCK_SIZE];
            _incrementalBufPos = 0;
            _incrementalLength = 0;
            _incrementalActive = true;
        }

        /// <summary>
        /// Bytes are first used to top up pending buffered bytes, then whole 32-byte blocks are
        /// compressed straight from data, and any tail is stored for later. With 10 bytes pending
        /// and 50 new ones, 22 complete the buffer, no full block remains, and 28 are stored.
        /// </summary>
        public void Update(byte[] data)
        {
            if (!_incrementalActive)
            {
                throw new InvalidOperationException("Incremental hashing not initialized");
            }

            if (data == null || data.Length == 0)
            {
                return;
            }

            int offset = 0;
            // Counted before buffering, because Finalize needs the total length, not just the
            // compressed part.
            _incrementalLength += data.Length;

            if (_incrementalBufPos > 0)
            {
                int fill = Math.Min(BLOCK_SIZE - _incrementalBufPos, data.Length);
                Buffer.BlockCopy(data, 0, _incrementalBuf, _incrementalBufPos, fill);
                _incrementalBufPos += fill;
                offset += fill;

                if (_incrementalBufPos == BLOCK_SIZE)
                {
                    _incrementalState = Compress(_incrementalState, _incrementalBuf);
                    _incrementalBufPos = 0;
                }
            }

            while (offset + BLOCK_SIZE <= data.Length)
            {
                byte[] block = new byte[BLOCK_SIZE];
                Buffer.BlockCopy(data, offset, block, 0, BLOCK_SIZE);
                _incrementalState = Compress(_incrementalState, block);
                offset += BLOCK_SIZE;
            }

            // A tail is left only when the buffer was emptied or was never partly full, so it
            // always goes to the start of the buffer.
            if (offset < data.Length)
            {
                int remaining = data.Length - offset;
                Buffer.BlockCopy(data, offset, _incrementalBuf, 0, remaining);
                _incrementalBufPos = remaining;
            }
        }

        /// <summary>
        /// Adds the marker, and if fewer than 8 bytes remain for the length, it zero-fills and
        /// compresses that block and pads a fresh one. With 24 bytes pending, the marker brings the
        /// position to 25, which forces the extra block, just as Hash pads 24 bytes to 64.
        /// </summary>
        public byte[] Finalize()
        {
            if (!_incrementalActive)
            {
                throw new InvalidOperationException("Incremental hashing not initialized");
            }

            long bitLength = _incrementalLength * 8;

            _incrementalBuf[_incrementalBufPos] = 0x80;
            _incrementalBufPos++;

            if (_incrementalBufPos + 8 > BLOCK_SIZE)
            {
                while (_incrementalBufPos < BLOCK_SIZE)
                {
                    _incrementalBuf[_incrementalBufPos] = 0x00;
                    _incrementalBufPos++;
                }
                _incrementalState = Compress(_incrementalState, _incrementalBuf);
                _incrementalBuf = new byte[BLOCK_SIZE];
                _incrementalBufPos = 0;
            }

            // Bytes 24 to 31 are always overwritten by the length, so zeroing stops at 24.
            while (_incrementalBufPos < 24)
            {
                _incrementalBuf[_incrementalBufPos] = 0x00;
                _incrementalBufPos++;
            }

            Buffer.BlockCopy(BitConverter.GetBytes(bitLength), 0, _incrementalBuf, 24, 8);

            _incrementalState = Compress(_incrementalState, _incrementalBuf);

            byte[] result = new byte[HASH_SIZE];
            Array.Copy(_incrementalState, result, HASH_SIZE);

            // The session ends here; Update and Finalize throw until Init is called again.
            _incrementalActive = false;
            Array.Clear(_incrementalBuf, 0, _incrementalBuf.Length);
            Array.Clear(_incrementalState, 0, _incrementalState.Length);

            return result;
        }

        /// <summary>
        /// The inner digest is 32 bytes, so the outer Hash pads it to two blocks.
        /// </summary>
        public byte[] DoubleHash(byte[] data)
        {
            return Hash(Hash(data));
        }

        /// <summary>
        /// Hashes the bytes of a followed directly by those of b, with nothing between them.
        /// </summary>
        public byte[] HashConcat(byte[] a, byte[] b)
        {
            byte[] combined = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, combined, 0, a.Length);
            Buffer.BlockCopy(b, 0, combined, a.Length, b.Length);
            return Hash(combined);
        }

        /// <summary>
        /// Empty input hashes empty data, and a single leaf is hashed once without pairing.
        /// Otherwise the leaves are hashed, and each level hashes adjacent pairs, with an odd last
        /// node paired with itself. Three leaves become Hash(h0 h1) and Hash(h2 h2), and then one
        /// root.
        /// </summary>
        public byte[] MerkleRoot(byte[][] leaves)
        {
            if (leaves == null || leaves.Length == 0)
            {
                return Hash(new byte[0]);
            }

            if (leaves.Length == 1)
            {
                return Hash(leaves[0]);
            }

            byte[][] nodes = new byte[leaves.Length][];
            for (int i = 0; i < leaves.Length; i++)
            {
                nodes[i] = Hash(leaves[i]);
            }

            while (nodes.Length > 1)
            {
                byte[][] newNodes = new byte[(nodes.Length + 1) / 2][];
                for (int i = 0; i < nodes.Length; i += 2)
                {
                    if (i + 1 < nodes.Length)
                    {
                        newNodes[i / 2] = HashConcat(nodes[i], nodes[i + 1]);
                    }
                    else
                    {
                        newNodes[i / 2] = HashConcat(nodes[i], nodes[i]);
                    }
                }
                nodes = newNodes;
            }

            return nodes[0];
        }

        /// <summary>
        /// Returns false for a null argument or a length mismatch; otherwise it ORs the XOR of
        /// every byte pair, so the loop visits every byte whatever the position of the first
        /// difference.
        /// </summary>
        private bool ArrayEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            if (a.Length != b.Length)
            {
                return false;
            }

            int result = 0;
            for (int i = 0; i < a.Length; i++)
            {
                result |= a[i] ^ b[i];
            }

            return result == 0;
        }

        /// <summary>
        /// Zeroes the vector and any incremental buffers once; the flag makes later calls do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Array.Clear(_iv, 0, _iv.Length);
                if (_incrementalState != null)
                {
                    Array.Clear(_incrementalState, 0, _incrementalState.Length);
                }
                if (_incrementalBuf != null)
                {
                    Array.Clear(_incrementalBuf, 0, _incrementalBuf.Length);
                }
                _disposed = true;
            }
        }
    }
}
