/*
 * Keeps a fixed-size Bloom filter. ObjectToBytes turns each item into stable bytes, which are
 * hashed once per hash function with the function index as the hash's second argument. Each hash
 * modulo the bit count picks a bit: Add sets it and Contains tests it. The constructor sizes the
 * bit array and the hash count from the expected element count and the target false-positive rate.
 * Deserialize rebuilds a filter only when its stored header reproduces that same sizing. One
 * ReaderWriterLockSlim guards the bits: Add and Clear take the write lock, while Contains,
 * FillRatio and Serialize share read access.
 */
using System;
using System.IO;
using System.Threading;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Bloom filter for fast probabilistic membership testing.
    /// Thread-safe implementation for concurrent access during scanning.
    /// </summary>
    public partial class BloomFilter<T>
    {
        /// <summary>
        /// One bool per filter bit rather than a packed bit set, so memory and serialized size are
        /// both one byte per bit.
        /// </summary>
        private readonly bool[] _bitArray;
        private readonly int _bitArraySize;
        private readonly int _hashFunctionCount;
        private readonly int _expectedElements;
        private readonly double _desiredFalsePositiveRate;
        /// <summary>
        /// Counts Add calls, not distinct items: adding the same item twice counts 2 even though no
        /// bit changes. Clear resets it and Deserialize restores it from the header.
        /// </summary>
        private int _insertedCount;
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public int BitArraySize { get { return _bitArraySize; } }
        public int HashFunctionCount { get { return _hashFunctionCount; } }
        public int InsertedCount { get { return _insertedCount; } }

        /// <summary>Calculate filter fill ratio.</summary>
        public double FillRatio
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    int setBits = 0;
                    // Scans every bit under the read lock, so each call costs time in proportion
                    // to the bit array size.
                    for (int i = 0; i < _bitArraySize; i++) if (_bitArray[i]) setBits++;
                    return (double)setBits / _bitArraySize;
                }
                finally { _lock.ExitReadLock(); }
            }
        }

        /// <summary>Estimate number of distinct items in filter.</summary>
        public double EstimatedCount
        {
            get
            {
                double fr = FillRatio;
                // A full array would make Log(1 - fr) infinite, so the bit count is returned as
                // the ceiling instead.
                if (fr >= 1.0) return _bitArraySize;
                // Inverts the expected fill, n ≈ -(m/k)·ln(1 - fill): with m = 9586, k = 7 and
                // half the bits set, -(9586/7)·ln 0.5 ≈ 949 items.
                return -((double)_bitArraySize / _hashFunctionCount) * Math.Log(1.0 - fr);
            }
        }

        /// <summary>False positive probability at current fill level.</summary>
        public double FalsePositiveRate
        {
            get
            {
                // Chance that all k probed bits of an absent item are already set, treating bits
                // as independent: fill 0.5 with k = 7 gives 0.5^7 ≈ 0.0078.
                return Math.Pow(FillRatio, _hashFunctionCount);
            }
        }

        public BloomFilter(int expectedElements, double desiredFalsePositiveRate)
        {
            _expectedElements = expectedElements;
            _desiredFalsePositiveRate = desiredFalsePositiveRate;
            double ln2 = Math.Log(2);
            double ln2Sq = ln2 * ln2;
            // Bit count m = ceil(-n·ln p / (ln 2)²); for n = 1000 and p = 0.01 this is
            // ceil(4605.17 / 0.48045) = 9586 bits.
            _bitArraySize = (int)Math.Ceiling(-expectedElements * Math.Log(desiredFalsePositiveRate) / ln2Sq);
            // Hash count k = ceil(m/n · ln 2); the example above gives ceil(9.586 · 0.6931) =
            // ceil(6.64) = 7.
            _hashFunctionCount = (int)Math.Ceiling((double)_bitArraySize / expectedElements * ln2);
            // Clamped after k is computed, so k comes from the unclamped size; Deserialize applies
            // the same clamp when it checks a stored size.
            if (_bitArraySize < 1) _bitArraySize = 1;
            if (_hashFunctionCount < 1) _hashFunctionCount = 1;
            _bitArray = new bool[_bitArraySize];
            _insertedCount = 0;
        }

        public void Add(T item)
        {
            _lock.EnterWriteLock();
            try
            {
                byte[] itemBytes = ObjectToBytes(item);
                for (int i = 0; i < _hashFunctionCount; i++)
                {
                    // The function index i gives k positions from one byte form; the uint
                    // remainder keeps the index in 0..m-1 even when the hash has its high bit set.
                    int index = (int)(MurmurHash3.Hash32(itemBytes, (uint)i) % (uint)_bitArraySize);
                    _bitArray[index] = true;
                }
                Interlocked.Increment(ref _insertedCount);
            }
            finally { _lock.ExitWriteLock(); }
        }

        public bool Contains(T item)
        {
            _lock.EnterReadLock();
            try
            {
                byte[] itemBytes = ObjectToBytes(item);
                for (int i = 0; i < _hashFunctionCount; i++)
                {
                    int index = (int)(MurmurHash3.Hash32(itemBytes, (uint)i) % (uint)_bitArraySize);
                    // Stops at the first clear bit: a false answer is certain, while a true answer
                    // may be a false positive.
                    if (!_bitArray[index]) return false;
                }
                return true;
            }
            finally { _lock.ExitReadLock(); }
        }

        public void Clear()
        {
            _lock.EnterWriteLock();
            // Zeroes every bit and the insert counter; size and hash count stay, so later Adds map
            // items to the same positions.
            try { Array.Clear(_bitArray, 0, _bitArraySize); _insertedCount = 0; }
            finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Stable byte form of an item for hashing. It must not depend on the process (no
        /// GetHashCode), because serialized filters are loaded again by later runs: strings are
        /// UTF-8, byte arrays are used as they are, primitives use their fixed-width bytes and any
        /// other value its invariant-culture text.
        /// </summary>
        internal static byte[] ObjectToBytes(T item)
        {
            switch (item)
            {
                // Null has no byte form and throws; Add and Contains release their lock in finally
                // before it propagates.
                case null: throw new ArgumentNullException(nameof(item));
                case string text: return System.Text.Encoding.UTF8.GetBytes(text);
                // The caller's array is returned as is and hashed directly.
                case byte[] bytes: return bytes;
                case bool value: return BitConverter.GetBytes(value);
                case char value: return BitConverter.GetBytes(value);
                case short value: return BitConverter.GetBytes(value);
                case ushort value: return BitConverter.GetBytes(value);
                case int value: return BitConverter.GetBytes(value);
                case uint value: return BitConverter.GetBytes(value);
                case long value: return BitConverter.GetBytes(value);
                case ulong value: return BitConverter.GetBytes(value);
                case float value: return BitConverter.GetBytes(value);
                case double value: return BitConverter.GetBytes(value);
                case Guid value: return value.ToByteArray();
                // Reached only after the fixed-width cases, so types such as decimal or DateTime
                // hash their invariant-culture text.
                case IFormattable formattable:
                    return System.Text.Encoding.UTF8.GetBytes(formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture));
                // A null ToString result becomes an empty byte array.
                default: return System.Text.Encoding.UTF8.GetBytes(item.ToString() ?? string.Empty);
            }
        }

        /// <summary>Serialize bloom filter for persistence.</summary>
        public byte[] Serialize()
        {
            _lock.EnterReadLock();
            try
            {
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    // Layout: bit count, hash count, expected elements, target rate, inserted
                    // count (24 header bytes), then one byte per bit, since BinaryWriter writes a
                    // bool as one byte.
                    writer.Write(_bitArraySize);
                    writer.Write(_hashFunctionCount);
                    writer.Write(_expectedElements);
                    writer.Write(_desiredFalsePositiveRate);
                    writer.Write(_insertedCount);
                    for (int i = 0; i < _bitArraySize; i++) writer.Write(_bitArray[i]);
                    return ms.ToArray();
                }
            }
            finally { _lock.ExitReadLock(); }
        }

        /// <summary>Deserialize bloom filter from byte array.</summary>
        public static BloomFilter<T> Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                int bitSize = reader.ReadInt32();
                int hashCount = reader.ReadInt32();
                int expected = reader.ReadInt32();
                double fpr = reader.ReadDouble();
                int inserted = reader.ReadInt32();

                // Each remaining byte holds one bit, so a bit count larger than the bytes left
                // means the data is truncated; this runs before any allocation.
                if (bitSize < 1 || bitSize > ms.Length - ms.Position)
                    throw new InvalidDataException("Serialized bloom filter bit array size is invalid.");
                double ln2 = Math.Log(2);
                // Recomputes the constructor's size formula from the stored parameters; a NaN
                // result, as from a negative rate, or a size above the stored one is rejected.
                double requiredBits = Math.Ceiling(-expected * Math.Log(fpr) / (ln2 * ln2));
                if (double.IsNaN(requiredBits) || requiredBits > bitSize)
                    throw new InvalidDataException("Serialized bloom filter parameters do not match its bit array size.");
                // Applies the constructor's clamp to 1 so stored and recomputed sizes compare
                // equal for very small filters.
                int computedBits = requiredBits < 1 ? 1 : (int)requiredBits;
                if (computedBits != bitSize)
                    throw new InvalidDataException("Serialized bloom filter parameters do not match its bit array size.");

                var filter = new BloomFilter<T>(expected, fpr);
                // Building a filter from the stored parameters also checks the hash count, so data
                // is accepted only if the constructor would size it identically.
                if (filter._bitArraySize != bitSize || filter._hashFunctionCount != hashCount)
                    throw new InvalidDataException("Serialized bloom filter parameters do not match its bit array size.");
                for (int i = 0; i < bitSize; i++)
                    filter._bitArray[i] = reader.ReadBoolean();
                // The inserted count is taken from the header as stored.
                filter._insertedCount = inserted;
                return filter;
            }
        }
    }
}
