/*
 * Lets several threads share one inner SkipList by guarding it with a single ReaderWriterLockSlim.
 * Every query takes the shared read lock, and Insert, Delete and Clear take the exclusive write
 * lock; each then forwards the call unchanged to the inner list. Each member locks on its own, so
 * a sequence such as Count followed by GetByRank is not atomic, and a writer may run between the
 * two calls. Enumeration copies the entries while holding the read lock and returns an enumerator
 * over that copy.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Thread-safe skip list using ReaderWriterLockSlim.
    /// Supports concurrent reads and exclusive writes.
    /// </summary>
    /// <typeparam name="TKey">Key type that implements IComparable</typeparam>
    /// <typeparam name="TValue">Value type</typeparam>
    public class ConcurrentSkipList<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> 
        where TKey : IComparable<TKey>
    {
        /// <summary>
        /// All state lives here, and it must only be touched while _lock is held in the matching
        /// mode.
        /// </summary>
        private readonly SkipList<TKey, TValue> _innerList;
        /// <summary>
        /// Created with the default no-recursion policy, so a thread that already holds the lock
        /// must not call back into any member of this class, or the lock throws.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        
        /// <summary>
        /// Read under the shared lock, so it never sees a half-finished Insert or Delete.
        /// </summary>
        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _innerList.Count;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        public int Level
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _innerList.Level;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        public ConcurrentSkipList()
        {
            _innerList = new SkipList<TKey, TValue>();
        }

        /// <summary>
        /// With the exclusive lock held, readers and other writers wait until the inner insertion
        /// returns.
        /// </summary>
        public void Insert(TKey key, TValue value)
        {
            _lock.EnterWriteLock();
            try
            {
                _innerList.Insert(key, value);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// What a missing key yields is decided by the inner list; TrySearch's bool result tells a
        /// stored default value apart from an absent key.
        /// </summary>
        public TValue Search(TKey key)
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.Search(key);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public bool TrySearch(TKey key, out TValue value)
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.TrySearch(key, out value);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public bool Delete(TKey key)
        {
            _lock.EnterWriteLock();
            try
            {
                return _innerList.Delete(key);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The inner list builds the result while the read lock is held, so the result reflects one
        /// consistent state even if a writer runs right after it returns.
        /// </summary>
        public List<KeyValuePair<TKey, TValue>> Range(TKey from, TKey to)
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.Range(from, to);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public KeyValuePair<TKey, TValue>? Floor(TKey key)
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.Floor(key);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public KeyValuePair<TKey, TValue>? Ceiling(TKey key)
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.Ceiling(key);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public KeyValuePair<TKey, TValue>? Min()
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.Min();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public KeyValuePair<TKey, TValue>? Max()
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.Max();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Rank and GetByRank lock separately, so a write between the two calls can shift
        /// positions. A rank obtained from Rank may then point to a different entry.
        /// </summary>
        public int Rank(TKey key)
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.Rank(key);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public KeyValuePair<TKey, TValue>? GetByRank(int rank)
        {
            _lock.EnterReadLock();
            try
            {
                return _innerList.GetByRank(rank);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public void Clear()
        {
            _lock.EnterWriteLock();
            try
            {
                _innerList.Clear();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Not an iterator method, so the whole copy is built before it returns and the read lock
        /// is released before the caller's first MoveNext. For example, with 3 entries a foreach
        /// sees exactly those 3 even if another thread inserts during the loop, and the loop body
        /// may itself call Insert or Delete on this list.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            _lock.EnterReadLock();
            try
            {
                var list = new List<KeyValuePair<TKey, TValue>>();
                foreach (var item in _innerList)
                {
                    list.Add(item);
                }
                return list.GetEnumerator();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// The non-generic path reuses the generic one, so it takes the same lock and makes the
        /// same copy.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
