/*
 * Keeps a 1 KB byte pool that is seeded in the constructor from the system cryptographic
 * generator, process and environment readings, and stopwatch timing jitter. Each seed buffer goes
 * through MixIntoPool, which folds bytes in at a moving position and then rehashes the whole pool
 * with StirPool and QuickHash. GetBytes hashes a counter-selected 32-byte slice of the pool, XORs
 * the hash with fresh system generator bytes, and calls Reseed whenever the running byte total
 * crosses a 1 MB boundary. GetInt, GetBigInteger, GetDouble, GetNonce, GenerateKey and FillBytes
 * all draw through GetBytes, and one lock guards all pool state.
 */
using System;
using System.Security.Cryptography;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Entropy pool with periodic reseeding
    /// </summary>
    public class EntropyPool : IDisposable
    {
        private const int POOL_SIZE = 1024; // 1KB entropy pool
        /// <summary>
        /// Width of one pool slice, of every QuickHash result and of every output block; POOL_SIZE
        /// is an exact multiple of it, giving 32 slices.
        /// </summary>
        private const int HASH_SIZE = 32;
        private const long RESEED_INTERVAL_BYTES = 1024 * 1024; // Reseed every 1MB
        
        private readonly byte[] _pool;
        /// <summary>
        /// Next pool index MixIntoPool writes to; it wraps modulo POOL_SIZE and carries over
        /// between calls.
        /// </summary>
        private int _position;
        private long _bytesGenerated;
        private long _reseedCount;
        /// <summary>
        /// Selects which pool slice GetBytes hashes and is appended to every output block; it
        /// advances once per 32-byte block.
        /// </summary>
        private ulong _outputCounter;
        private readonly RNGCryptoServiceProvider _systemRng;
        /// <summary>
        /// Every method that touches the pool takes this lock, and C# locks are re-entrant, so
        /// GetBytes can call Reseed and Reseed can call MixIntoPool while already holding it.
        /// </summary>
        private readonly object _lock;
        private bool _seeded;
        private bool _disposed;
        private DateTime _lastReseed;

        public long BytesGenerated => _bytesGenerated;
        public long ReseedCount => _reseedCount;
        public bool IsSeeded => _seeded;

        public EntropyPool()
        {
            _pool = new byte[POOL_SIZE];
            _position = 0;
            _bytesGenerated = 0;
            _reseedCount = 0;
            _outputCounter = 0;
            _systemRng = new RNGCryptoServiceProvider();
            _lock = new object();
            _seeded = false;
            _disposed = false;
            _lastReseed = DateTime.MinValue;
            
            // Initialize with multiple entropy sources
            SeedFromSystem();
            SeedFromEnvironment();
            SeedFromTiming();
            // Set only after all three seeding passes have mixed into the pool.
            _seeded = true;
        }

        /// <summary>
        /// Seed from system cryptographic random number generator
        /// </summary>
        private void SeedFromSystem()
        {
            var seed = new byte[64];
            // A 64-byte draw from the system generator, mixed in and then zeroed so the raw seed
            // does not stay in memory.
            _systemRng.GetBytes(seed);
            MixIntoPool(seed);
            Array.Clear(seed, 0, seed.Length);
        }

        /// <summary>
        /// Seed from various environment factors (using only accessible APIs)
        /// </summary>
        private void SeedFromEnvironment()
        {
            // Holds 84 bytes of readings; the remaining 44 bytes stay zero but still pass through
            // the mixing steps.
            var env = new byte[128];
            int offset = 0;
            
            // Time-based entropy
            Buffer.BlockCopy(BitConverter.GetBytes(DateTime.UtcNow.Ticks), 0, env, offset, 8);
            offset += 8;
            
            // Milliseconds since system start
            Buffer.BlockCopy(BitConverter.GetBytes(Environment.TickCount), 0, env, offset, 4);
            offset += 4;
            
            // Thread ID can vary per execution
            Buffer.BlockCopy(BitConverter.GetBytes(System.Threading.Thread.CurrentThread.ManagedThreadId), 0, env, offset, 4);
            offset += 4;
            
            // GC memory info
            Buffer.BlockCopy(BitConverter.GetBytes(GC.GetTotalMemory(false)), 0, env, offset, 8);
            offset += 8;
            
            // GC collection counts
            Buffer.BlockCopy(BitConverter.GetBytes(GC.CollectionCount(0)), 0, env, offset, 4);
            offset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(GC.CollectionCount(1)), 0, env, offset, 4);
            offset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(GC.CollectionCount(2)), 0, env, offset, 4);
            offset += 4;
            
            // Process ID
            Buffer.BlockCopy(BitConverter.GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id), 0, env, offset, 4);
            offset += 4;
            
            // Working set
            long workingSet = 0;
            // Process queries that throw leave the slot at zero, so seeding still finishes.
            try { workingSet = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64; } catch { }
            Buffer.BlockCopy(BitConverter.GetBytes(workingSet), 0, env, offset, 8);
            offset += 8;
            
            // Total processor time
            long totalProcessorTime = 0;
            try { totalProcessorTime = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.Ticks; } catch { }
            Buffer.BlockCopy(BitConverter.GetBytes(totalProcessorTime), 0, env, offset, 8);
            offset += 8;
            
            // Machine name hash
            Buffer.BlockCopy(BitConverter.GetBytes((Environment.MachineName ?? "").GetHashCode()), 0, env, offset, 4);
            offset += 4;
            
            // Processor count
            Buffer.BlockCopy(BitConverter.GetBytes(Environment.ProcessorCount), 0, env, offset, 4);
            offset += 4;
            
            // Stopwatch ticks (high resolution timing)
            long stopwatchTicks = 0;
            try { stopwatchTicks = System.Diagnostics.Stopwatch.GetTimestamp(); } catch { }
            Buffer.BlockCopy(BitConverter.GetBytes(stopwatchTicks), 0, env, offset, 8);
            offset += 8;
            
            // OS version hash
            Buffer.BlockCopy(BitConverter.GetBytes(Environment.OSVersion.ToString().GetHashCode()), 0, env, offset, 4);
            offset += 4;
            
            // Stopwatch frequency (system timing characteristic)
            Buffer.BlockCopy(BitConverter.GetBytes(System.Diagnostics.Stopwatch.IsHighResolution ? System.Diagnostics.Stopwatch.Frequency : 0L), 0, env, offset, 8);
            offset += 8;
            
            MixIntoPool(env);
            Array.Clear(env, 0, env.Length);
        }

        /// <summary>
        /// Seed from high-resolution timing variations
        /// </summary>
        private void SeedFromTiming()
        {
            var timing = new byte[64];
            // Takes 64 samples, and the busy loop grows by 7 iterations each time (100 for sample
            // 0, 541 for sample 63), so the samples cover different spans.
            for (int i = 0; i < 64; i++)
            {
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                int dummy = 0;
                for (int j = 0; j < 100 + i * 7; j++)
                {
                    dummy ^= j;
                }
                long end = System.Diagnostics.Stopwatch.GetTimestamp();
                // Only the low byte of the elapsed stopwatch ticks is kept.
                timing[i] = (byte)((end - start) & 0xFF);
                // Keeps the XOR result in use so the busy loop counts as doing work.
                GC.KeepAlive(dummy);
            }
            MixIntoPool(timing);
            Array.Clear(timing, 0, timing.Length);
        }

        /// <summary>
        /// Mix entropy into pool using simple XOR and rotation
        /// </summary>
        private void MixIntoPool(byte[] entropy)
        {
            // Empty or null input returns before the lock is taken, so the pool is not stirred.
            if (entropy == null || entropy.Length == 0) return;

            lock (_lock)
            {
                for (int i = 0; i < entropy.Length; i++)
                {
                    // XOR in the input byte, then rotate left one bit, for example 0x81 becomes
                    // 0x03.
                    _pool[_position] ^= entropy[i];
                    // Rotate left by one bit
                    _pool[_position] = (byte)((_pool[_position] << 1) | (_pool[_position] >> 7));
                    // Additional mixing
                    _pool[_position] ^= _pool[(_position + 37) % POOL_SIZE];
                    _pool[_position] += _pool[(_position + 113) % POOL_SIZE];
                    // Wrapping the position lets input longer than the pool fold over earlier
                    // bytes.
                    _position = (_position + 1) % POOL_SIZE;
                }
                
                // Stir the pool
                StirPool();
            }
        }

        /// <summary>
        /// Pool stirring with rotational mixing
        /// </summary>
        private void StirPool()
        {
            // Visits all 32 slices; since 1024 divides evenly by 32, Math.Min always yields 32.
            for (int i = 0; i < POOL_SIZE; i += HASH_SIZE)
            {
                var currentHash = new byte[HASH_SIZE];
                Buffer.BlockCopy(_pool, i, currentHash, 0, Math.Min(HASH_SIZE, POOL_SIZE - i));
                // XOR with counter for uniqueness
                var counterBytes = BitConverter.GetBytes(_outputCounter);
                for (int j = 0; j < 8 && j < HASH_SIZE; j++)
                {
                    // Only the first 8 bytes of each slice take the counter, one byte per byte of
                    // the 64-bit value.
                    currentHash[j] ^= counterBytes[j];
                }
                // The slice is replaced in place by its hash, so later slices are stirred against
                // a pool whose earlier slices are already rewritten.
                var newHash = QuickHash(currentHash);
                int copyLen = Math.Min(HASH_SIZE, POOL_SIZE - i);
                Buffer.BlockCopy(newHash, 0, _pool, i, copyLen);
            }
        }
        
        /// <summary>
        /// Quick hash using simple mixing rounds
        /// </summary>
        private byte[] QuickHash(byte[] data)
        {
            var result = new byte[HASH_SIZE];
            // Initialize with fixed constants
            result[0] = 0x01; result[1] = 0x23; result[2] = 0x45; result[3] = 0x67;
            result[4] = 0x89; result[5] = 0xAB; result[6] = 0xCD; result[7] = 0xEF;
            result[8] = 0xFE; result[9] = 0xDC; result[10] = 0xBA; result[11] = 0x98;
            result[12] = 0x76; result[13] = 0x54; result[14] = 0x32; result[15] = 0x10;
            result[16] = 0xF0; result[17] = 0xE1; result[18] = 0xD2; result[19] = 0xC3;
            result[20] = 0xB4; result[21] = 0xA5; result[22] = 0x96; result[23] = 0x87;
            result[24] = 0x78; result[25] = 0x69; result[26] = 0x5A; result[27] = 0x4B;
            result[28] = 0x3C; result[29] = 0x2D; result[30] = 0x1E; result[31] = 0x0F;
            
            // Mix with input data
            for (int i = 0; i < data.Length; i++)
            {
                // Input bytes fold onto the state cyclically, so input longer than 32 bytes wraps
                // around (byte 40 lands on index 8).
                result[i % HASH_SIZE] ^= data[i];
                // Rotate
                byte temp = result[i % HASH_SIZE];
                byte next = result[(i + 13) % HASH_SIZE];
                // The expression is a bitwise choose: where temp has a 1 bit the bit comes from
                // next, otherwise from the byte 19 places on.
                result[(i + 7) % HASH_SIZE] ^= (byte)((temp & next) | (~temp & result[(i + 19) % HASH_SIZE]));
                // Rotates the folded byte left by 3 bits.
                result[i % HASH_SIZE] = (byte)((temp << 3) | (temp >> 5));
            }
            
            // Additional mixing rounds
            for (int round = 0; round < 4; round++)
            {
                for (int i = 0; i < HASH_SIZE; i++)
                {
                    byte a = result[i];
                    byte b = result[(i + 5) % HASH_SIZE];
                    byte c = result[(i + 11) % HASH_SIZE];
                    byte d = result[(i + 17) % HASH_SIZE];
                    result[i] = (byte)(a ^ ((b & c) | (~b & d)));
                    // Rotation grows with the round, 1 to 4 bits.
                    result[i] = (byte)((result[i] << (round + 1)) | (result[i] >> (8 - round - 1)));
                    // Adds a round- and position-dependent constant truncated to a byte, for
                    // example round 3, i 31 gives 123 + 217 = 340, stored as 84.
                    result[i] += (byte)(round * 0x29 + i * 7);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Generate random bytes from the pool
        /// </summary>
        public byte[] GetBytes(int count)
        {
            // Zero or negative counts throw, so FillBytes on an empty buffer throws too.
            if (count <= 0)
                throw new ArgumentException("Count must be positive");

            lock (_lock)
            {
                // Check if we need to reseed
                if (_bytesGenerated > 0 && (_bytesGenerated % RESEED_INTERVAL_BYTES) < (long)count)
                {
                    Reseed();
                }

                var result = new byte[count];
                int offset = 0;

                while (offset < count)
                {
                    // Generate output block
                    var block = new byte[HASH_SIZE + 8]; // Pool slice + counter
                    
                    // Mix pool with counter
                    int poolStart = (int)((_outputCounter * HASH_SIZE) % POOL_SIZE);
                    int copyFromPool = Math.Min(HASH_SIZE, POOL_SIZE - poolStart);
                    Buffer.BlockCopy(_pool, poolStart, block, 0, copyFromPool);
                    
                    var counterBytes = BitConverter.GetBytes(_outputCounter);
                    Buffer.BlockCopy(counterBytes, 0, block, HASH_SIZE, 8);
                    
                    // Hash block
                    var hash = QuickHash(block);
                    var systemBytes = new byte[HASH_SIZE];
                    // Each block's hash is XORed with 32 new bytes from the system generator, so
                    // output does not depend on pool state alone.
                    _systemRng.GetBytes(systemBytes);
                    for (int i = 0; i < HASH_SIZE; i++)
                    {
                        hash[i] ^= systemBytes[i];
                    }
                    Array.Clear(systemBytes, 0, systemBytes.Length);
                    
                    // Copy to result
                    int toCopy = Math.Min(HASH_SIZE, count - offset);
                    Buffer.BlockCopy(hash, 0, result, offset, toCopy);
                    offset += toCopy;
                    
                    _outputCounter++;
                }

                // The total counts requested bytes, not hashed bytes, which is what the reseed
                // check above measures.
                _bytesGenerated += count;
                return result;
            }
        }

        /// <summary>
        /// Generate a random number in range
        /// </summary>
        public int GetInt(int min, int max)
        {
            if (min >= max)
                throw new ArgumentException("Min must be less than max");

            // Computed as long so max - min cannot overflow int, for example int.MinValue to
            // int.MaxValue gives 4294967295, which still fits in uint.
            long range = (long)max - min;
            
            int bitsNeeded = 4; // Always use 4 bytes (32 bits)
            
            byte[] bytes = GetBytes(bitsNeeded);
            uint value = BitConverter.ToUInt32(bytes, 0);
            
            // max is exclusive, for example min -5 and max 5 give range 10, remainders 0 to 9 and
            // results -5 to 4.
            return (int)(min + (value % (uint)range));
        }

        /// <summary>
        /// Generate a random BigInteger
        /// </summary>
        public System.Numerics.BigInteger GetBigInteger(int bits)
        {
            if (bits <= 0)
                throw new ArgumentException("Bits must be positive");

            // Rounds bits up to whole bytes, for example 12 bits need 2 bytes.
            int byteCount = (bits + 7) / 8;
            byte[] bytes = GetBytes(byteCount + 1);
            // BigInteger reads little-endian two's complement, so zeroing the extra top byte keeps
            // the value non-negative.
            bytes[bytes.Length - 1] = 0; // Ensure positive
            
            // Mask excess bits
            int excessBits = byteCount * 8 - bits;
            if (excessBits > 0 && byteCount > 0)
            {
                // Clears the unused high bits of the top data byte, for example 12 bits give
                // excessBits 4 and a mask of 0x0F, so the result is below 2^12.
                bytes[byteCount - 1] &= (byte)(0xFF >> excessBits);
            }
            
            var result = new System.Numerics.BigInteger(bytes);
            Array.Clear(bytes, 0, bytes.Length);
            return result;
        }

        /// <summary>
        /// Add additional entropy to the pool
        /// </summary>
        public void AddEntropy(byte[] entropy)
        {
            if (entropy == null || entropy.Length == 0)
                return;

            // Goes through the same locked mix and stir as seeding, and does not change the reseed
            // counters.
            MixIntoPool(entropy);
        }

        /// <summary>
        /// Force reseed from system sources
        /// </summary>
        public void Reseed()
        {
            lock (_lock)
            {
                var seed = new byte[64];
                _systemRng.GetBytes(seed);
                // MixIntoPool stirs once after each input here, and two more stirs follow after
                // all sources are in.
                MixIntoPool(seed);
                Array.Clear(seed, 0, seed.Length);
                
                SeedFromEnvironment();
                SeedFromTiming();
                
                StirPool();
                StirPool(); // Double stir
                
                // Counted under the lock and exposed through ReseedCount.
                _reseedCount++;
                _lastReseed = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Get a nonce (number used once)
        /// </summary>
        public byte[] GetNonce(int size)
        {
            // A size of zero or less throws in GetBytes.
            var nonce = GetBytes(size);
            
            // Add timestamp to ensure uniqueness
            var timestamp = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            // XORs the current UTC ticks into at most the first 8 bytes, for example a 4-byte
            // nonce takes only the low 4 bytes of the tick count.
            for (int i = 0; i < Math.Min(8, size); i++)
            {
                nonce[i] ^= timestamp[i];
            }
            
            return nonce;
        }

        /// <summary>
        /// Generate a key of the given size
        /// </summary>
        public byte[] GenerateKey(int size)
        {
            // Sizes are in bytes, so 16 is the smallest accepted key length.
            if (size < 16)
                throw new ArgumentException("Key size must be at least 16 bytes");

            return GetBytes(size);
        }

        /// <summary>
        /// Get random double between 0 and 1
        /// </summary>
        public double GetDouble()
        {
            var bytes = GetBytes(8);
            ulong value = BitConverter.ToUInt64(bytes, 0);
            // Keeps the top 53 bits of the 64-bit value and scales by 2^-53, giving a result from
            // 0 up to but not including 1.
            return (value >> 11) * (1.0 / (1UL << 53));
        }

        /// <summary>
        /// Fill buffer with random bytes
        /// </summary>
        public void FillBytes(byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            var random = GetBytes(buffer.Length);
            // Fills a new array and copies it across, so the caller's buffer is written only after
            // GetBytes succeeds.
            Buffer.BlockCopy(random, 0, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Clean up resources
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                lock (_lock)
                {
                    // Clears the pool and counters under the lock so a generator call in progress
                    // finishes first.
                    Array.Clear(_pool, 0, POOL_SIZE);
                    _position = 0;
                    _outputCounter = 0;
                    _bytesGenerated = 0;
                }
                // Disposed once, behind the _disposed check, so a second Dispose call does
                // nothing.
                _systemRng.Dispose();
                _disposed = true;
            }
        }
    }
}
