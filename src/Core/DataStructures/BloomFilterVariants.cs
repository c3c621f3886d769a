using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Counting Bloom filter that supports element removal by incrementing/decrementing counters
    /// instead of setting/clearing bits. Counters saturate at 15.
    /// </summary>
    /// <typeparam name="T">The type of elements stored in the filter.</typeparam>
    public partial class CountingBloomFilter<T>
    {
        /// <summary>
        /// One counter per slot, each in 0..15; a counter that reached 15 is never moved again by
        /// Add or Remove.
        /// </summary>
        private readonly byte[] _counters;
        private readonly int _filterSize;
        private readonly int _hashFunctionCount;
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Counts successful Add and Remove calls, not distinct items, so adding the same item
        /// twice counts as two.
        /// </summary>
        private int _insertedCount;

        public int FilterSize => _filterSize;
        public int HashFunctionCount => _hashFunctionCount;
        public int InsertedCount => _insertedCount;

        /// <summary>
        /// Share of slots with a non-zero counter, taken under the read lock, so each call is a
        /// full O(filterSize) scan.
        /// </summary>
        public double FillRatio
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    int nonZeroCount = 0;
                    for (int i = 0; i < _filterSize; i++)
                    {
                        if (_counters[i] > 0)
                            nonZeroCount++;
                    }
                    return (double)nonZeroCount / _filterSize;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        public CountingBloomFilter(int expectedElements, double desiredFalsePositiveRate)
        {
            double ln2 = Math.Log(2.0);
            double ln2Squared = ln2 * ln2;

            // Standard size m = -n·ln(p)/(ln 2)². For n = 1000 and p = 0.01, m = ceil(4605.2 /
            // 0.4805) = 9586 slots.
            _filterSize = (int)Math.Ceiling(-expectedElements * Math.Log(desiredFalsePositiveRate) / ln2Squared);
            // Hash count k = (m/n)·ln 2, rounded up. For m = 9586 and n = 1000, k = ceil(6.644) =
            // 7.
            _hashFunctionCount = (int)Math.Ceiling((double)_filterSize / expectedElements * ln2);

            // Guards against tiny inputs (for example p ≥ 1 gives m ≤ 0), so the modulo below
            // never divides by zero and at least one hash runs.
            if (_filterSize < 1) _filterSize = 1;
            if (_hashFunctionCount < 1) _hashFunctionCount = 1;

            _counters = new byte[_filterSize];
            _insertedCount = 0;
        }

        /// <summary>
        /// Adds an item to the counting Bloom filter by incrementing the counters at computed hash positions.
        /// Thread-safe - acquires a write lock during the operation.
        /// </summary>
        public void Add(T item)
        {
            _lock.EnterWriteLock();
            try
            {
                byte[] data = ObjectToBytes(item);
                for (int i = 0; i < _hashFunctionCount; i++)
                {
                    // The loop index is the MurmurHash3 seed, giving k independent positions from
                    // one byte encoding; Add, Remove and Contains must all derive positions this
                    // same way.
                    uint hash = MurmurHash3.Hash32(data, (uint)i);
                    // The hash is reduced as unsigned before the cast, so the index always lies in
                    // 0..filterSize-1 and is never negative.
                    int index = (int)(hash % (uint)_filterSize);
                    // Counters saturate at 15
                    if (_counters[index] < 15)
                        _counters[index]++;
                }
                _insertedCount++;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes an item from the counting Bloom filter by decrementing counters at computed hash positions.
        /// Returns false if the item appears to not be in the filter based on counter values.
        /// Thread-safe - acquires a write lock during the operation.
        /// </summary>
        public bool Remove(T item)
        {
            _lock.EnterWriteLock();
            try
            {
                byte[] data = ObjectToBytes(item);
                // Positions are computed once and kept so that nothing is decremented unless every
                // position was checked first; a partial removal would leave the counters
                // inconsistent.
                int[] indices = new int[_hashFunctionCount];

                // First check if the item would cause a negative counter
                for (int i = 0; i < _hashFunctionCount; i++)
                {
                    uint hash = MurmurHash3.Hash32(data, (uint)i);
                    indices[i] = (int)(hash % (uint)_filterSize);
                    if (_counters[indices[i]] == 0)
                        return false; // Item was never added (or was already fully removed)
                }

                // Now safe to decrement
                for (int i = 0; i < _hashFunctionCount; i++)
                {
                    // Saturated counters at 15 are left alone because their true count is unknown;
                    // decrementing one could later produce a false negative for another item.
                    if (_counters[indices[i]] > 0 && _counters[indices[i]] < 15)
                        _counters[indices[i]]--;
                }
                _insertedCount--;
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Tests whether an item might be in the counting Bloom filter.
        /// Returns false if the item is definitely not in the filter.
        /// Returns true if the item might be in the filter (with a false positive probability).
        /// Thread-safe - acquires a read lock during the operation.
        /// </summary>
        public bool Contains(T item)
        {
            _lock.EnterReadLock();
            try
            {
                byte[] data = ObjectToBytes(item);
                for (int i = 0; i < _hashFunctionCount; i++)
                {
                    uint hash = MurmurHash3.Hash32(data, (uint)i);
                    int index = (int)(hash % (uint)_filterSize);
                    // One zero counter proves the item is absent; true only means possibly
                    // present.
                    if (_counters[index] == 0)
                        return false;
                }
                return true;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Same byte form as BloomFilter, so both filters place an item at the same positions.
        /// </summary>
        private static byte[] ObjectToBytes(T item) => BloomFilter<T>.ObjectToBytes(item);

        /// <summary>
        /// Clears all elements from the counting Bloom filter.
        /// Thread-safe - acquires a write lock during the operation.
        /// </summary>
        public void Clear()
        {
            _lock.EnterWriteLock();
            try
            {
                Array.Clear(_counters, 0, _filterSize);
                _insertedCount = 0;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }

    /// <summary>
    /// Scalable Bloom filter that automatically adds slices when the filter gets too full,
    /// allowing it to scale to handle more elements while maintaining the target false positive rate.
    /// </summary>
    /// <typeparam name="T">The type of elements stored in the filter.</typeparam>
    public class ScalableBloomFilter<T>
    {
        /// <summary>
        /// Slices are only appended, never removed except by Clear; the last one in the list is the
        /// one that receives new items.
        /// </summary>
        private readonly List<BloomFilter<T>> _filters;
        private readonly double _desiredFalsePositiveRate;
        private readonly int _initialCapacity;
        private readonly double _fillRatioThreshold;
        private readonly double _tighteningRatio;
        private readonly object _lock = new object();

        public int FilterCount => _filters.Count;
        /// <summary>
        /// Sums counts per slice with no lock, so the total can be out of date while another thread
        /// is adding.
        /// </summary>
        public int TotalInserted => _filters.Sum(f => f.InsertedCount);

        public ScalableBloomFilter(int initialCapacity, double desiredFalsePositiveRate,
            double fillRatioThreshold = 0.5, double tighteningRatio = 0.9)
        {
            _initialCapacity = initialCapacity;
            _desiredFalsePositiveRate = desiredFalsePositiveRate;
            _fillRatioThreshold = fillRatioThreshold;
            _tighteningRatio = tighteningRatio;
            _filters = new List<BloomFilter<T>>();

            // Create the initial filter
            _filters.Add(new BloomFilter<T>(initialCapacity, desiredFalsePositiveRate));
        }

        /// <summary>
        /// Adds an item to the scalable Bloom filter. If the current filter exceeds the fill ratio
        /// threshold, a new filter slice is added with tighter false positive rate.
        /// </summary>
        public void Add(T item)
        {
            lock (_lock)
            {
                var currentFilter = _filters[_filters.Count - 1];

                // Check if we need to add a new slice
                if (currentFilter.FillRatio >= _fillRatioThreshold)
                {
                    // Slice i (0-based) gets initialCapacity·2^i. For initial 1000, the second
                    // slice holds 2000 and the third 4000; the int product can overflow after many
                    // slices.
                    int newCapacity = _initialCapacity * (int)Math.Pow(2, _filters.Count);
                    // Each new slice gets a tighter target: for p = 0.01 and ratio 0.9, the second
                    // slice uses 0.009 and the third 0.0081, which keeps the combined
                    // false-positive rate bounded.
                    double newFpRate = _desiredFalsePositiveRate * Math.Pow(_tighteningRatio, _filters.Count);
                    var newFilter = new BloomFilter<T>(newCapacity, newFpRate);
                    _filters.Add(newFilter);
                    currentFilter = newFilter;
                }

                currentFilter.Add(item);
            }
        }

        /// <summary>
        /// Tests whether an item might be in any of the filter slices.
        /// Returns false if the item is definitely not in any slice.
        /// Returns true if the item might be in one of the slices (with a false positive probability).
        /// </summary>
        public bool Contains(T item)
        {
            lock (_lock)
            {
                // Check from newest to oldest
                for (int i = _filters.Count - 1; i >= 0; i--)
                {
                    // An item lives in exactly one slice, so a hit in any slice counts;
                    // newest-first only changes how soon it returns.
                    if (_filters[i].Contains(item))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Clears all filter slices, reverting to a single initial filter.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _filters.Clear();
                _filters.Add(new BloomFilter<T>(_initialCapacity, _desiredFalsePositiveRate));
            }
        }
    }

    /// <summary>
    /// Provides MurmurHash3 (32-bit and 128-bit) implementations for hashing byte data.
    /// </summary>
    internal static class MurmurHash3
    {
        /// <summary>
        /// Computes a 32-bit MurmurHash3 hash of the input byte array.
        /// </summary>
        public static uint Hash32(byte[] data, uint seed)
        {
            uint h1 = seed;
            const uint c1 = 0xcc9e2d51;
            const uint c2 = 0x1b873593;
            int length = data.Length;
            int nblocks = length / 4;

            for (int i = 0; i < nblocks; i++)
            {
                // Blocks are read in machine byte order, so the output matches little-endian
                // reference MurmurHash3 only on little-endian hosts.
                uint k1 = BitConverter.ToUInt32(data, i * 4);

                k1 *= c1;
                k1 = RotateLeft32(k1, 15);
                k1 *= c2;

                h1 ^= k1;
                h1 = RotateLeft32(h1, 13);
                h1 = h1 * 5 + 0xe6546b64;
            }

            int tailIndex = nblocks * 4;
            uint k = 0;

            // Up to 3 trailing bytes are folded in little-endian order. Each case repeats the
            // whole mix step instead of falling through, because C# has no switch fall-through.
            switch (length & 3)
            {
                case 3: // remaining 3 bytes
                    k ^= (uint)data[tailIndex + 2] << 16;
                    k ^= (uint)data[tailIndex + 1] << 8;
                    k ^= data[tailIndex];
                    k *= c1;
                    k = RotateLeft32(k, 15);
                    k *= c2;
                    h1 ^= k;
                    break;

                case 2: // remaining 2 bytes
                    k ^= (uint)data[tailIndex + 1] << 8;
                    k ^= data[tailIndex];
                    k *= c1;
                    k = RotateLeft32(k, 15);
                    k *= c2;
                    h1 ^= k;
                    break;

                case 1: // remaining 1 byte
                    k ^= data[tailIndex];
                    k *= c1;
                    k = RotateLeft32(k, 15);
                    k *= c2;
                    h1 ^= k;
                    break;
            }

            // Mixing in the length makes inputs that differ only by trailing zero bytes hash
            // differently.
            h1 ^= (uint)length;
            h1 = FMix32(h1);
            return h1;
        }

        /// <summary>
        /// Computes a 128-bit MurmurHash3 hash of the input byte array (x64 variant).
        /// </summary>
        public static ulong[] Hash128(byte[] data, uint seed)
        {
            ulong h1 = seed;
            ulong h2 = seed;
            const ulong c1 = 0x87c37b91114253d5;
            const ulong c2 = 0x4cf5ad432745937f;
            int length = data.Length;
            int nblocks = length / 16;

            for (int i = 0; i < nblocks; i++)
            {
                ulong k1 = BitConverter.ToUInt64(data, i * 16);
                ulong k2 = BitConverter.ToUInt64(data, i * 16 + 8);

                k1 *= c1;
                k1 = RotateLeft64(k1, 31);
                k1 *= c2;
                h1 ^= k1;

                h1 = RotateLeft64(h1, 27);
                h1 += h2;
                h1 = h1 * 5 + 0x52dce729;

                k2 *= c2;
                k2 = RotateLeft64(k2, 33);
                k2 *= c1;
                h2 ^= k2;

                h2 = RotateLeft64(h2, 31);
                h2 += h1;
                h2 = h2 * 5 + 0x38495ab5;
            }

            int tailIndex = nblocks * 16;
            ulong k1_2 = 0;
            ulong k2_2 = 0;
            // Tail of 0..15 bytes: bytes 8..15 go into k2 and bytes 0..7 into k1, each read
            // little-endian, matching the x64 128-bit tail layout.
            int tailLength = length - tailIndex;

            if (tailLength > 8)
            {
                for (int i = tailLength - 1; i >= 8; i--)
                {
                    k2_2 ^= (ulong)data[tailIndex + i] << ((i - 8) * 8);
                }
                k2_2 *= c2;
                k2_2 = RotateLeft64(k2_2, 33);
                k2_2 *= c1;
                h2 ^= k2_2;
            }

            if (tailLength > 0)
            {
                for (int i = (tailLength > 8 ? 8 : tailLength) - 1; i >= 0; i--)
                {
                    k1_2 ^= (ulong)data[tailIndex + i] << (i * 8);
                }
                k1_2 *= c1;
                k1_2 = RotateLeft64(k1_2, 31);
                k1_2 *= c2;
                h1 ^= k1_2;
            }

            h1 ^= (ulong)length;
            h2 ^= (ulong)length;
            h1 += h2;
            h2 += h1;

            h1 = FMix64(h1);
            h2 = FMix64(h2);

            h1 += h2;
            h2 += h1;

            return new ulong[] { h1, h2 };
        }

        /// <summary>
        /// r must be in 1..31. The shift counts used here are all in that range, and C# masks shift
        /// counts, so r = 0 would not rotate correctly.
        /// </summary>
        private static uint RotateLeft32(uint x, int r)
        {
            return (x << r) | (x >> (32 - r));
        }

        private static ulong RotateLeft64(ulong x, int r)
        {
            return (x << r) | (x >> (64 - r));
        }

        private static uint FMix32(uint h)
        {
            h ^= h >> 16;
            h *= 0x85ebca6b;
            h ^= h >> 13;
            h *= 0xc2b2ae35;
            h ^= h >> 16;
            return h;
        }

        private static ulong FMix64(ulong h)
        {
            h ^= h >> 33;
            h *= 0xff51afd7ed558ccdL;
            h ^= h >> 33;
            h *= 0xc4ceb9fe1a85ec53L;
            h ^= h >> 33;
            return h;
        }
    }
}
