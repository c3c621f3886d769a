using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// A thread-safe LRU (Least Recently Used) cache with configurable capacity
    /// and optional TTL (Time-To-Live) for entries.
    /// </summary>
    /// <typeparam name="TKey">The type of keys in the cache.</typeparam>
    /// <typeparam name="TValue">The type of values in the cache.</typeparam>
    public class LruCache<TKey, TValue>
    {
        private readonly int _capacity;
        /// <summary>
        /// The map and list always hold the same nodes; every add or remove must update both or
        /// lookups and eviction disagree.
        /// </summary>
        private readonly Dictionary<TKey, CacheLinkedListNode<TKey, TValue>> _map;
        /// <summary>
        /// The head is the most recently used entry and the tail is the next to evict.
        /// </summary>
        private readonly CacheDoublyLinkedList<TKey, TValue> _list;
        /// <summary>
        /// Gets take the upgradeable read lock and upgrade it because moving a node mutates the
        /// list; only one upgradeable holder is allowed at a time, so reads run one after another.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private readonly TimeSpan? _ttl;
        private long _hits;
        private long _misses;
        private long _evictions;

        /// <summary>
        /// Callback invoked when a cache entry is evicted due to capacity pressure.
        /// </summary>
        public Action<TKey, TValue> OnEvict { get; set; }

        /// <summary>Gets the maximum number of items the cache can hold.</summary>
        public int Capacity => _capacity;

        /// <summary>Gets the current number of items in the cache.</summary>
        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _map.Count;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        /// <summary>Gets the total number of cache hits.</summary>
        public long Hits => Interlocked.Read(ref _hits);

        /// <summary>Gets the total number of cache misses.</summary>
        public long Misses => Interlocked.Read(ref _misses);

        /// <summary>Gets the total number of evictions.</summary>
        public long Evictions => Interlocked.Read(ref _evictions);

        /// <summary>
        /// Gets the cache hit rate as a double between 0.0 and 1.0.
        /// </summary>
        public double HitRate
        {
            get
            {
                long totalHits = Hits;
                long totalMisses = Misses;
                long total = totalHits + totalMisses;
                return total == 0 ? 0.0 : (double)totalHits / total;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LruCache{TKey, TValue}"/> class.
        /// </summary>
        /// <param name="capacity">The maximum number of items to cache.</param>
        /// <param name="ttl">Optional time-to-live duration. If null, entries never expire based on age.</param>
        public LruCache(int capacity, TimeSpan? ttl = null)
        {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            _capacity = capacity;
            _ttl = ttl;
            _map = new Dictionary<TKey, CacheLinkedListNode<TKey, TValue>>(capacity);
            _list = new CacheDoublyLinkedList<TKey, TValue>();
            _hits = 0;
            _misses = 0;
            _evictions = 0;
        }

        /// <summary>
        /// Gets the value associated with the specified key, or default if not found.
        /// Performs O(1) lookup and moves the accessed element to the front (most recently used).
        /// </summary>
        public TValue Get(TKey key)
        {
            _lock.EnterUpgradeableReadLock();
            try
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // Check TTL expiration
                    if (_ttl.HasValue && (DateTime.UtcNow - node.CreatedAt) > _ttl.Value)
                    {
                        _lock.EnterWriteLock();
                        try
                        {
                            RemoveNode(node);
                            Interlocked.Increment(ref _misses);
                            return default(TValue);
                        }
                        finally
                        {
                            _lock.ExitWriteLock();
                        }
                    }

                    _lock.EnterWriteLock();
                    try
                    {
                        _list.MoveToFirst(node);
                        Interlocked.Increment(ref _hits);
                        return node.Value;
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                }
                else
                {
                    Interlocked.Increment(ref _misses);
                    return default(TValue);
                }
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Tries to get the value associated with the specified key.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            _lock.EnterUpgradeableReadLock();
            try
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // Check TTL expiration
                    if (_ttl.HasValue && (DateTime.UtcNow - node.CreatedAt) > _ttl.Value)
                    {
                        _lock.EnterWriteLock();
                        try
                        {
                            RemoveNode(node);
                        }
                        finally
                        {
                            _lock.ExitWriteLock();
                        }
                        Interlocked.Increment(ref _misses);
                        value = default(TValue);
                        return false;
                    }

                    _lock.EnterWriteLock();
                    try
                    {
                        _list.MoveToFirst(node);
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                    Interlocked.Increment(ref _hits);
                    value = node.Value;
                    return true;
                }
                else
                {
                    Interlocked.Increment(ref _misses);
                    value = default(TValue);
                    return false;
                }
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Adds or updates a key-value pair in the cache.
        /// If the key exists, updates the value and moves to front.
        /// If the key is new and cache is at capacity, evicts the least recently used entry.
        /// </summary>
        public void Put(TKey key, TValue value)
        {
            _lock.EnterWriteLock();
            try
            {
                if (_map.TryGetValue(key, out var existingNode))
                {
                    // Update existing
                    existingNode.Value = value;
                    // Overwriting restarts the TTL, because age is measured from the last Put and
                    // not from the first insertion.
                    existingNode.CreatedAt = DateTime.UtcNow;
                    _list.MoveToFirst(existingNode);
                }
                else
                {
                    // Evict if at capacity
                    if (_map.Count >= _capacity)
                    {
                        EvictLru();
                    }

                    var newNode = new CacheLinkedListNode<TKey, TValue>(key, value);
                    _list.AddFirst(newNode);
                    _map[key] = newNode;
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes the item with the specified key from the cache.
        /// </summary>
        public bool Remove(TKey key)
        {
            _lock.EnterWriteLock();
            try
            {
                if (_map.TryGetValue(key, out var node))
                {
                    RemoveNode(node);
                    return true;
                }
                return false;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Determines whether the cache contains the specified key.
        /// Does not update access order. Expired TTL entries are reported as absent.
        /// </summary>
        public bool Contains(TKey key)
        {
            _lock.EnterReadLock();
            try
            {
                if (!_map.TryGetValue(key, out var node))
                    return false;

                // Expired entries are only reported as absent here, not removed, because this path
                // holds just a read lock.
                if (_ttl.HasValue && (DateTime.UtcNow - node.CreatedAt) > _ttl.Value)
                    return false;

                return true;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Clears all entries from the cache.
        /// </summary>
        public void Clear()
        {
            _lock.EnterWriteLock();
            try
            {
                _list.Clear();
                _map.Clear();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Puts multiple items into the cache efficiently using a single write lock acquisition.
        /// </summary>
        public void PutAll(IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            _lock.EnterWriteLock();
            try
            {
                // If enumerating items throws part way through, the entries already written stay,
                // since there is no rollback.
                foreach (var item in items)
                {
                    if (_map.TryGetValue(item.Key, out var existingNode))
                    {
                        existingNode.Value = item.Value;
                        existingNode.CreatedAt = DateTime.UtcNow;
                        _list.MoveToFirst(existingNode);
                    }
                    else
                    {
                        if (_map.Count >= _capacity)
                        {
                            EvictLru();
                        }

                        var newNode = new CacheLinkedListNode<TKey, TValue>(item.Key, item.Value);
                        _list.AddFirst(newNode);
                        _map[item.Key] = newNode;
                    }
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Retrieves multiple items from the cache using a single upgradeable read lock acquisition.
        /// </summary>
        public Dictionary<TKey, TValue> GetAll(IEnumerable<TKey> keys)
        {
            var result = new Dictionary<TKey, TValue>();

            _lock.EnterUpgradeableReadLock();
            try
            {
                foreach (var key in keys)
                {
                    if (_map.TryGetValue(key, out var node))
                    {
                        // Check TTL
                        if (_ttl.HasValue && (DateTime.UtcNow - node.CreatedAt) > _ttl.Value)
                        {
                            _lock.EnterWriteLock();
                            try
                            {
                                RemoveNode(node);
                            }
                            finally
                            {
                                _lock.ExitWriteLock();
                            }
                            continue;
                        }

                        _lock.EnterWriteLock();
                        try
                        {
                            _list.MoveToFirst(node);
                        }
                        finally
                        {
                            _lock.ExitWriteLock();
                        }

                        result[key] = node.Value;
                        Interlocked.Increment(ref _hits);
                    }
                    else
                    {
                        Interlocked.Increment(ref _misses);
                    }
                }
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }

            return result;
        }

        /// <summary>
        /// Returns all key-value pairs currently in the cache (ordered from most recently used to least).
        /// </summary>
        public List<KeyValuePair<TKey, TValue>> GetEntries()
        {
            var entries = new List<KeyValuePair<TKey, TValue>>();

            _lock.EnterReadLock();
            try
            {
                var node = _list.First;
                while (node != null)
                {
                    entries.Add(new KeyValuePair<TKey, TValue>(node.Key, node.Value));
                    node = node.Next;
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }

            return entries;
        }

        /// <summary>
        /// Resets all statistics (hits, misses, evictions) to zero.
        /// </summary>
        public void ResetStatistics()
        {
            // Each counter is reset on its own, so a concurrent reader can see a mix of old and
            // new values.
            Interlocked.Exchange(ref _hits, 0);
            Interlocked.Exchange(ref _misses, 0);
            Interlocked.Exchange(ref _evictions, 0);
        }

        private void EvictLru()
        {
            var node = _list.Last;
            if (node != null)
            {
                // The callback runs before the entry leaves the map; if it throws, no eviction
                // happens and the Put that triggered it fails.
                OnEvict?.Invoke(node.Key, node.Value);
                _map.Remove(node.Key);
                _list.RemoveLast();
                Interlocked.Increment(ref _evictions);
            }
        }

        private void RemoveNode(CacheLinkedListNode<TKey, TValue> node)
        {
            _list.Remove(node);
            _map.Remove(node.Key);
        }
    }

    internal class CacheLinkedListNode<TKey, TValue>
    {
        public TKey Key { get; set; }
        public TValue Value { get; set; }
        /// <summary>
        /// The time of insertion or the last overwrite, in UTC, and the only timestamp the TTL
        /// uses; reads do not refresh it.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public CacheLinkedListNode<TKey, TValue> Prev { get; set; }
        public CacheLinkedListNode<TKey, TValue> Next { get; set; }

        public CacheLinkedListNode(TKey key, TValue value)
        {
            Key = key;
            Value = value;
            CreatedAt = DateTime.UtcNow;
            Prev = null;
            Next = null;
        }
    }

    /// <summary>
    /// Not synchronized on its own; LruCache calls it only while holding its write lock. Every
    /// method assumes the node passed in belongs to this list.
    /// </summary>
    internal class CacheDoublyLinkedList<TKey, TValue>
    {
        private CacheLinkedListNode<TKey, TValue> _head;
        private CacheLinkedListNode<TKey, TValue> _tail;
        private int _count;

        public CacheLinkedListNode<TKey, TValue> First => _head;
        public CacheLinkedListNode<TKey, TValue> Last => _tail;
        public int Count => _count;

        public CacheDoublyLinkedList()
        {
            _head = null;
            _tail = null;
            _count = 0;
        }

        public void AddFirst(CacheLinkedListNode<TKey, TValue> node)
        {
            node.Prev = null;
            node.Next = _head;

            if (_head != null)
                _head.Prev = node;

            _head = node;

            if (_tail == null)
                _tail = node;

            _count++;
        }

        public void Remove(CacheLinkedListNode<TKey, TValue> node)
        {
            if (node == null)
                return;

            if (node.Prev != null)
                node.Prev.Next = node.Next;
            else
                _head = node.Next;

            if (node.Next != null)
                node.Next.Prev = node.Prev;
            else
                _tail = node.Prev;

            node.Prev = null;
            node.Next = null;
            _count--;
        }

        public void RemoveLast()
        {
            if (_tail == null)
                return;

            Remove(_tail);
        }

        public void MoveToFirst(CacheLinkedListNode<TKey, TValue> node)
        {
            // Skipping the head is more than a speed-up: removing and re-adding it would give the
            // same result, but this keeps the head path cheap.
            if (ReferenceEquals(node, _head))
                return;

            Remove(node);
            AddFirst(node);
        }

        /// <summary>
        /// Only the ends are dropped, so nodes keep their Prev and Next links; the cache releases
        /// its map entries along with them.
        /// </summary>
        public void Clear()
        {
            _head = null;
            _tail = null;
            _count = 0;
        }
    }
}
