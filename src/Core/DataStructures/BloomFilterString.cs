/*
 * Adds strings through the base filter. AddCached first computes the per-function hash values of
 * the string's UTF-8 bytes and stores them in a dictionary keyed by string.GetHashCode. That
 * dictionary has its own lock, separate from the base filter's lock.
 */
using System.Collections.Generic;
using System.Text;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Bloom filter for string signature matching.
    /// </summary>
    public class BloomFilterString : BloomFilter<string>
    {
        private readonly Dictionary<int, uint[]> _hashCache = new Dictionary<int, uint[]>();
        private readonly object _cacheLock = new object();

        public BloomFilterString(int expectedElements, double desiredFalsePositiveRate)
            : base(expectedElements, desiredFalsePositiveRate) { }

        /// <summary>Add with pre-computed hash caching.</summary>
        public void AddCached(string item)
        {
            // String hash codes can differ between processes and two strings can share one, so the
            // key is not unique per string.
            int key = item.GetHashCode();
            lock (_cacheLock)
            {
                // Only the first string seen with a given hash code fills the entry; a later
                // string with the same code keeps the earlier array.
                if (!_hashCache.ContainsKey(key))
                {
                    byte[] itemBytes = Encoding.UTF8.GetBytes(item);
                    var hashes = new uint[HashFunctionCount];
                    for (int i = 0; i < HashFunctionCount; i++)
                        hashes[i] = MurmurHash3.Hash32(itemBytes, (uint)i);
                    _hashCache[key] = hashes;
                }
            }
            // Bits are set by the base Add, which hashes the item again under the filter's write
            // lock.
            Add(item);
        }

        public void ClearCache() { lock (_cacheLock) { _hashCache.Clear(); } }
    }
}
