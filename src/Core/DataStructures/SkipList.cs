using System;
using System.Collections;
using System.Collections.Generic;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Ordered map kept as an indexable skip list: every forward link records how many bottom-level
    /// nodes it spans, so rank lookups cost O(log n) like searches. Keys are unique; inserting an
    /// existing key replaces its value. Not thread-safe; ConcurrentSkipList adds the locking.
    /// </summary>
    public class SkipList<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : IComparable<TKey>
    {
        private const int MaxLevel = 32;
        private const double Promotion = 0.5;

        private sealed class Node
        {
            internal readonly TKey Key;
            internal TValue Value;
            internal readonly Node[] Next;
            /// <summary>Width[i] is the number of bottom-level steps Next[i] jumps.</summary>
            internal readonly int[] Width;

            internal Node(TKey key, TValue value, int level)
            {
                Key = key;
                Value = value;
                Next = new Node[level];
                Width = new int[level];
            }
        }

        private readonly Node _head = new Node(default!, default!, MaxLevel);
        private readonly Random _random = new Random();
        private int _level = 1;
        private int _count;

        public int Count => _count;

        /// <summary>Number of levels currently in use (1 for an empty list).</summary>
        public int Level => _level;

        public SkipList()
        {
            for (int i = 0; i < MaxLevel; i++) _head.Width[i] = 1;
        }

        public void Insert(TKey key, TValue value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            var update = new Node[MaxLevel];
            var rank = new int[MaxLevel];
            Node x = _head;
            int position = 0;
            for (int i = _level - 1; i >= 0; i--)
            {
                while (x.Next[i] != null && x.Next[i].Key.CompareTo(key) < 0)
                {
                    position += x.Width[i];
                    x = x.Next[i];
                }
                update[i] = x;
                rank[i] = position;
            }

            Node existing = x.Next[0];
            if (existing != null && existing.Key.CompareTo(key) == 0)
            {
                existing.Value = value;
                return;
            }

            int level = RandomLevel();
            if (level > _level)
            {
                for (int i = _level; i < level; i++)
                {
                    update[i] = _head;
                    rank[i] = 0;
                    _head.Width[i] = _count + 1;
                }
                _level = level;
            }

            var node = new Node(key, value, level);
            // The new node sits at bottom-level position rank[0] + 1. Each predecessor's span is
            // split between itself and the new node.
            for (int i = 0; i < level; i++)
            {
                node.Next[i] = update[i].Next[i];
                update[i].Next[i] = node;
                int stepsBefore = rank[0] - rank[i];
                node.Width[i] = update[i].Width[i] - stepsBefore;
                update[i].Width[i] = stepsBefore + 1;
            }
            for (int i = level; i < _level; i++)
                update[i].Width[i]++;
            _count++;
        }

        /// <summary>Returns the value stored under key; throws KeyNotFoundException when absent.</summary>
        public TValue Search(TKey key)
        {
            if (TrySearch(key, out TValue value)) return value;
            throw new KeyNotFoundException("The key is not in the skip list.");
        }

        public bool TrySearch(TKey key, out TValue value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            Node candidate = FindGreaterOrEqual(key, out _, out _);
            if (candidate != null && candidate.Key.CompareTo(key) == 0)
            {
                value = candidate.Value;
                return true;
            }
            value = default!;
            return false;
        }

        public bool Delete(TKey key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            var update = new Node[MaxLevel];
            Node x = _head;
            for (int i = _level - 1; i >= 0; i--)
            {
                while (x.Next[i] != null && x.Next[i].Key.CompareTo(key) < 0)
                    x = x.Next[i];
                update[i] = x;
            }

            Node target = x.Next[0];
            if (target == null || target.Key.CompareTo(key) != 0) return false;

            for (int i = 0; i < _level; i++)
            {
                if (update[i].Next[i] == target)
                {
                    update[i].Width[i] += target.Width[i] - 1;
                    update[i].Next[i] = target.Next[i];
                }
                else
                {
                    update[i].Width[i]--;
                }
            }
            while (_level > 1 && _head.Next[_level - 1] == null)
            {
                _level--;
            }
            _count--;
            // Unused head levels keep spanning the whole list, so a later promotion starts right.
            for (int i = _level; i < MaxLevel; i++) _head.Width[i] = _count + 1;
            return true;
        }

        /// <summary>Entries with from &lt;= key &lt;= to, in ascending key order.</summary>
        public List<KeyValuePair<TKey, TValue>> Range(TKey from, TKey to)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            var result = new List<KeyValuePair<TKey, TValue>>();
            if (from.CompareTo(to) > 0) return result;
            for (Node x = FindGreaterOrEqual(from, out _, out _); x != null && x.Key.CompareTo(to) <= 0; x = x.Next[0])
                result.Add(new KeyValuePair<TKey, TValue>(x.Key, x.Value));
            return result;
        }

        /// <summary>The entry with the greatest key &lt;= key, or null.</summary>
        public KeyValuePair<TKey, TValue>? Floor(TKey key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            Node candidate = FindGreaterOrEqual(key, out Node predecessor, out _);
            if (candidate != null && candidate.Key.CompareTo(key) == 0) return Pair(candidate);
            return predecessor == _head ? null : Pair(predecessor);
        }

        /// <summary>The entry with the smallest key &gt;= key, or null.</summary>
        public KeyValuePair<TKey, TValue>? Ceiling(TKey key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            Node candidate = FindGreaterOrEqual(key, out _, out _);
            return candidate == null ? null : Pair(candidate);
        }

        public KeyValuePair<TKey, TValue>? Min()
        {
            Node first = _head.Next[0];
            return first == null ? null : Pair(first);
        }

        public KeyValuePair<TKey, TValue>? Max()
        {
            Node x = _head;
            for (int i = _level - 1; i >= 0; i--)
            {
                while (x.Next[i] != null) x = x.Next[i];
            }
            return x == _head ? null : Pair(x);
        }

        /// <summary>Zero-based position of key in ascending order, or -1 when the key is absent.</summary>
        public int Rank(TKey key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            Node candidate = FindGreaterOrEqual(key, out _, out int before);
            return candidate != null && candidate.Key.CompareTo(key) == 0 ? before : -1;
        }

        /// <summary>The entry at zero-based position rank, or null when rank is out of range.</summary>
        public KeyValuePair<TKey, TValue>? GetByRank(int rank)
        {
            if (rank < 0 || rank >= _count) return null;
            int target = rank + 1;
            int position = 0;
            Node x = _head;
            for (int i = _level - 1; i >= 0; i--)
            {
                while (x.Next[i] != null && position + x.Width[i] <= target)
                {
                    position += x.Width[i];
                    x = x.Next[i];
                }
                if (position == target) return Pair(x);
            }
            return null;
        }

        public void Clear()
        {
            for (int i = 0; i < MaxLevel; i++)
            {
                _head.Next[i] = null;
                _head.Width[i] = 1;
            }
            _level = 1;
            _count = 0;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            for (Node x = _head.Next[0]; x != null; x = x.Next[0])
                yield return Pair(x);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// First node whose key is &gt;= key (or null), its predecessor, and how many entries come
        /// before it.
        /// </summary>
        private Node FindGreaterOrEqual(TKey key, out Node predecessor, out int before)
        {
            Node x = _head;
            int position = 0;
            for (int i = _level - 1; i >= 0; i--)
            {
                while (x.Next[i] != null && x.Next[i].Key.CompareTo(key) < 0)
                {
                    position += x.Width[i];
                    x = x.Next[i];
                }
            }
            predecessor = x;
            before = position;
            return x.Next[0];
        }

        private int RandomLevel()
        {
            int level = 1;
            while (level < MaxLevel && _random.NextDouble() < Promotion) level++;
            return level;
        }

        private static KeyValuePair<TKey, TValue> Pair(Node node) =>
            new KeyValuePair<TKey, TValue>(node.Key, node.Value);
    }
}
