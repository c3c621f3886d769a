using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// A thread-safe priority queue backed by a binary min-heap.
    /// Lower priority values have higher priority and are dequeued first.
    /// </summary>
    /// <typeparam name="TPriority">The type of priority (must be comparable).</typeparam>
    /// <typeparam name="TValue">The type of the stored values.</typeparam>
    public partial class ConcurrentPriorityQueue<TPriority, TValue> where TPriority : IComparable<TPriority>
    {
        /// <summary>
        /// Implicit binary heap: the parent of i is at (i-1)/2. Every parent's priority is ≤ its
        /// children's, so index 0 always holds the minimum.
        /// </summary>
        private readonly List<PriorityQueueEntry<TPriority, TValue>> _heap;
        private readonly object _lock = new object();

        /// <summary>Gets the number of items in the queue.</summary>
        public int Count
        {
            get { lock (_lock) { return _heap.Count; } }
        }

        /// <summary>Gets a value indicating whether the queue is empty.</summary>
        public bool IsEmpty
        {
            get { lock (_lock) { return _heap.Count == 0; } }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConcurrentPriorityQueue{TPriority, TValue}"/> class.
        /// </summary>
        public ConcurrentPriorityQueue()
        {
            _heap = new List<PriorityQueueEntry<TPriority, TValue>>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConcurrentPriorityQueue{TPriority, TValue}"/> class
        /// with an initial capacity.
        /// </summary>
        /// <param name="initialCapacity">The initial capacity of the underlying list.</param>
        public ConcurrentPriorityQueue(int initialCapacity)
        {
            _heap = new List<PriorityQueueEntry<TPriority, TValue>>(initialCapacity);
        }

        /// <summary>
        /// Enqueues an item with the specified priority.
        /// Lower priority values are dequeued first.
        /// </summary>
        /// <param name="priority">The priority for the item.</param>
        /// <param name="value">The value to enqueue.</param>
        public void Enqueue(TPriority priority, TValue value)
        {
            lock (_lock)
            {
                var entry = new PriorityQueueEntry<TPriority, TValue>(priority, value);
                _heap.Add(entry);
                // The new entry is appended at the bottom and sifted up to restore heap order.
                BubbleUp(_heap.Count - 1);
            }
        }

        /// <summary>
        /// Attempts to dequeue the highest-priority (lowest value) item from the queue.
        /// </summary>
        /// <param name="priority">The priority of the dequeued item.</param>
        /// <param name="value">The dequeued value if successful.</param>
        /// <returns>True if an item was dequeued; false if the queue was empty.</returns>
        public bool TryDequeue(out TPriority priority, out TValue value)
        {
            lock (_lock)
            {
                if (_heap.Count == 0)
                {
                    priority = default(TPriority);
                    value = default(TValue);
                    return false;
                }

                var topEntry = _heap[0];
                priority = topEntry.Priority;
                value = topEntry.Value;

                // Remove top element
                int lastIndex = _heap.Count - 1;
                // The last leaf overwrites the root before the tail is removed. With a single
                // entry this copies it onto itself and then removes it, leaving an empty heap,
                // which is why BubbleDown is guarded.
                _heap[0] = _heap[lastIndex];
                _heap.RemoveAt(lastIndex);

                if (_heap.Count > 0)
                {
                    BubbleDown(0);
                }

                return true;
            }
        }

        /// <summary>
        /// Attempts to peek at the highest-priority item without removing it.
        /// </summary>
        /// <param name="priority">The priority of the top item.</param>
        /// <param name="value">The value of the top item if successful.</param>
        /// <returns>True if an item was peeked; false if the queue was empty.</returns>
        public bool TryPeek(out TPriority priority, out TValue value)
        {
            lock (_lock)
            {
                if (_heap.Count == 0)
                {
                    priority = default(TPriority);
                    value = default(TValue);
                    return false;
                }

                priority = _heap[0].Priority;
                value = _heap[0].Value;
                return true;
            }
        }

        /// <summary>
        /// Removes a specific item from the queue by value.
        /// Uses linear scan to locate the item.
        /// </summary>
        /// <param name="value">The value to remove.</param>
        /// <returns>True if the item was found and removed; false otherwise.</returns>
        public bool Remove(TValue value)
        {
            lock (_lock)
            {
                // The first matching value in array order is the one removed; with duplicate
                // values, which copy goes is not defined by priority.
                var valueComparer = EqualityComparer<TValue>.Default;
                int indexToRemove = -1;

                // Find the item
                for (int i = 0; i < _heap.Count; i++)
                {
                    if (valueComparer.Equals(_heap[i].Value, value))
                    {
                        indexToRemove = i;
                        break;
                    }
                }

                if (indexToRemove == -1)
                {
                    return false;
                }

                int lastIndex = _heap.Count - 1;

                // If it's the last element, just remove it
                if (indexToRemove == lastIndex)
                {
                    _heap.RemoveAt(lastIndex);
                    return true;
                }

                // Replace with last element
                _heap[indexToRemove] = _heap[lastIndex];
                _heap.RemoveAt(lastIndex);

                // Determine if we need to bubble up or down
                bool needsBubbleUp = false;
                // The moved-in last element can be smaller than its new parent or larger than its
                // children, but not both, so only one direction is needed. At the root it can only
                // sink.
                if (indexToRemove > 0)
                {
                    var element = _heap[indexToRemove].Priority;
                    var parent = _heap[Parent(indexToRemove)];
                    needsBubbleUp = element.CompareTo(parent.Priority) < 0;
                }

                if (needsBubbleUp)
                {
                    BubbleUp(indexToRemove);
                }
                else
                {
                    BubbleDown(indexToRemove);
                }

                return true;
            }
        }

        /// <summary>
        /// Updates the priority of an existing item and re-balances the heap as needed.
        /// </summary>
        /// <param name="value">The value whose priority to update.</param>
        /// <param name="newPriority">The new priority for the item.</param>
        /// <returns>True if the item was found and its priority was updated; false otherwise.</returns>
        public bool UpdatePriority(TValue value, TPriority newPriority)
        {
            lock (_lock)
            {
                var valueComparer = EqualityComparer<TValue>.Default;
                int index = -1;

                for (int i = 0; i < _heap.Count; i++)
                {
                    if (valueComparer.Equals(_heap[i].Value, value))
                    {
                        index = i;
                        break;
                    }
                }

                if (index == -1)
                {
                    return false;
                }

                TPriority oldPriority = _heap[index].Priority;
                // PriorityQueueEntry is immutable, so a replacement entry is written rather than
                // the priority being edited in place.
                _heap[index] = new PriorityQueueEntry<TPriority, TValue>(newPriority, value);

                // A lowered priority can only move toward the root; an equal or higher one can
                // only sink.
                if (newPriority.CompareTo(oldPriority) < 0)
                {
                    BubbleUp(index);
                }
                else
                {
                    BubbleDown(index);
                }

                return true;
            }
        }

        /// <summary>
        /// Clears all items from the queue.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _heap.Clear();
            }
        }

        /// <summary>
        /// Drains all items from the queue, returning them in priority order (lowest to highest).
        /// The queue is empty after this operation completes.
        /// </summary>
        /// <returns>All items in priority order.</returns>
        public List<PriorityQueueEntry<TPriority, TValue>> Drain()
        {
            lock (_lock)
            {
                var result = new List<PriorityQueueEntry<TPriority, TValue>>();

                // Repeated pop-min builds the result in ascending priority, O(n log n); equal
                // priorities come out in no fixed order.
                while (_heap.Count > 0)
                {
                    var topEntry = _heap[0];
                    int lastIndex = _heap.Count - 1;
                    _heap[0] = _heap[lastIndex];
                    _heap.RemoveAt(lastIndex);

                    if (_heap.Count > 0)
                    {
                        BubbleDown(0);
                    }

                    result.Add(topEntry);
                }

                return result;
            }
        }

        /// <summary>
        /// Merges another queue into this one, adding all its items.
        /// The other queue is not modified.
        /// </summary>
        /// <param name="other">The queue to merge into this one.</param>
        public void Merge(ConcurrentPriorityQueue<TPriority, TValue> other)
        {
            if (other == null) return;

            // Get a snapshot of the other queue's items
            List<PriorityQueueEntry<TPriority, TValue>> otherItems;
            // The other queue's lock and this one's are never held together, which avoids
            // lock-order deadlock when two queues merge into each other. The snapshot can be stale
            // by the time it is applied.
            lock (other._lock)
            {
                otherItems = new List<PriorityQueueEntry<TPriority, TValue>>(other._heap);
            }

            // Add items to this queue with heapification
            lock (_lock)
            {
                // Appending everything and then running a single O(n) heapify is cheaper than
                // sifting up each entry.
                foreach (var entry in otherItems)
                {
                    _heap.Add(entry);
                }

                // Rebuild the heap from scratch
                Heapify();
            }
        }

        /// <summary>
        /// Creates a snapshot of all items in the queue.
        /// </summary>
        /// <returns>A list of all entries in the queue (order is not guaranteed).</returns>
        public List<PriorityQueueEntry<TPriority, TValue>> ToList()
        {
            lock (_lock)
            {
                return new List<PriorityQueueEntry<TPriority, TValue>>(_heap);
            }
        }

        private void BubbleUp(int index)
        {
            while (index > 0)
            {
                int parentIndex = Parent(index);

                // If current has higher priority (lower value) than parent, swap
                if (_heap[index].Priority.CompareTo(_heap[parentIndex].Priority) < 0)
                {
                    Swap(index, parentIndex);
                    index = parentIndex;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sifts the entry at index down until neither child has a lower priority; the lower of the
        /// two children is the one swapped up.
        /// </summary>
        private void BubbleDown(int index)
        {
            int count = _heap.Count;
            while (true)
            {
                int smallest = index;
                int left = LeftChild(index);
                int right = RightChild(index);

                if (left < count && _heap[left].Priority.CompareTo(_heap[smallest].Priority) < 0)
                {
                    smallest = left;
                }
                if (right < count && _heap[right].Priority.CompareTo(_heap[smallest].Priority) < 0)
                {
                    smallest = right;
                }
                if (smallest == index)
                {
                    break;
                }

                Swap(index, smallest);
                index = smallest;
            }
        }

        private void Heapify()
        {
            // Bottom-up heapify for O(n) time complexity
            for (int i = _heap.Count / 2 - 1; i >= 0; i--)
            {
                BubbleDown(i);
            }
        }

        private void Swap(int i, int j)
        {
            var temp = _heap[i];
            _heap[i] = _heap[j];
            _heap[j] = temp;
        }

        /// <summary>
        /// Integer division maps both children of a node to it: indices 1 and 2 go to 0, and 3 and
        /// 4 go to 1.
        /// </summary>
        private static int Parent(int index) => (index - 1) / 2;
        private static int LeftChild(int index) => 2 * index + 1;
        private static int RightChild(int index) => 2 * index + 2;
    }

    /// <summary>
    /// Represents an entry in the priority queue with a priority and associated value.
    /// </summary>
    /// <typeparam name="TPriority">The type of priority.</typeparam>
    /// <typeparam name="TValue">The type of the value.</typeparam>
    public struct PriorityQueueEntry<TPriority, TValue>
    {
        /// <summary>Gets the priority of this entry.</summary>
        public TPriority Priority { get; }

        /// <summary>Gets the value of this entry.</summary>
        public TValue Value { get; }

        /// <summary>Initializes a new instance of the <see cref="PriorityQueueEntry{TPriority, TValue}"/> struct.</summary>
        public PriorityQueueEntry(TPriority priority, TValue value)
        {
            Priority = priority;
            Value = value;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"[{Priority}] {Value}";
        }
    }

    /// <summary>
    /// A thread-safe bounded priority queue that keeps only the best items
    /// when the capacity is exceeded.
    /// </summary>
    /// <typeparam name="TPriority">The type of priority (must be comparable).</typeparam>
    /// <typeparam name="TValue">The type of the stored values.</typeparam>
    public class BoundedPriorityQueue<TPriority, TValue> where TPriority : IComparable<TPriority>
    {
        /// <summary>
        /// The inner queue carries its own lock, but every inner call here is made under _lock, so
        /// a count update and its queue change happen together.
        /// </summary>
        private readonly ConcurrentPriorityQueue<TPriority, TValue> _innerQueue;
        private readonly int _maxCapacity;
        private readonly object _lock = new object();
        /// <summary>
        /// Tracked separately from the inner Count; every path that changes the inner queue must
        /// keep it in step. It is read without a lock by Count, IsFull and IsEmpty.
        /// </summary>
        private int _count;

        /// <summary>Gets the maximum capacity of the queue.</summary>
        public int MaxCapacity => _maxCapacity;

        /// <summary>Gets the current number of items in the queue.</summary>
        public int Count => _count;

        /// <summary>Gets a value indicating whether the queue is full.</summary>
        public bool IsFull => _count >= _maxCapacity;

        /// <summary>Gets a value indicating whether the queue is empty.</summary>
        public bool IsEmpty => _count == 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="BoundedPriorityQueue{TPriority, TValue}"/> class.
        /// </summary>
        /// <param name="maxCapacity">The maximum capacity (must be positive).</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when <paramref name="maxCapacity"/> is zero or negative.
        /// </exception>
        public BoundedPriorityQueue(int maxCapacity)
        {
            if (maxCapacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxCapacity));

            _maxCapacity = maxCapacity;
            // Preallocated to maxCapacity, since the heap briefly holds one more than that before
            // trimming.
            _innerQueue = new ConcurrentPriorityQueue<TPriority, TValue>(maxCapacity);
            _count = 0;
        }

        /// <summary>
        /// Tries to enqueue an item with the specified priority.
        /// If the queue is full, the new item will only be added if its priority is better (lower)
        /// than the worst existing item; the worst item will then be evicted.
        /// </summary>
        /// <param name="priority">The priority for the item.</param>
        /// <param name="value">The value to enqueue.</param>
        /// <returns>True if the item was added; false if the queue is full and the new item
        /// did not meet the eviction threshold.</returns>
        public bool TryEnqueue(TPriority priority, TValue value)
        {
            lock (_lock)
            {
                // With strictly-better admission, ties with the worst entry are rejected, so the
                // current contents win.
                if (_count >= _maxCapacity)
                {
                    // Queue is full, check if new item should replace worst existing item
                    if (!TryPeekWorst(out TPriority worstPriority, out _))
                    {
                        return false;
                    }

                    // Only add if new item has strictly better priority than the worst one
                    if (priority.CompareTo(worstPriority) >= 0)
                    {
                        return false; // New item does not meet eviction threshold
                    }
                }

                _innerQueue.Enqueue(priority, value);
                _count++;

                // If we exceed capacity, trim to keep only the best items
                if (_count > _maxCapacity)
                {
                    // This runs only after an admitted item on a full queue, so exactly one entry
                    // above capacity is dropped.
                    TrimToCapacity();
                }

                return true;
            }
        }

        /// <summary>
        /// Tries to dequeue the highest-priority (lowest value) item.
        /// </summary>
        /// <param name="priority">The priority of the dequeued item.</param>
        /// <param name="value">The dequeued value if successful.</param>
        /// <returns>True if an item was dequeued; false if the queue was empty.</returns>
        public bool TryDequeue(out TPriority priority, out TValue value)
        {
            lock (_lock)
            {
                bool result = _innerQueue.TryDequeue(out priority, out value);
                if (result)
                {
                    _count--;
                }
                return result;
            }
        }

        /// <summary>
        /// Tries to peek at the highest-priority item without removing it.
        /// </summary>
        public bool TryPeek(out TPriority priority, out TValue value)
        {
            lock (_lock)
            {
                return _innerQueue.TryPeek(out priority, out value);
            }
        }

        /// <summary>
        /// Clears all items from the queue.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _innerQueue.Clear();
                _count = 0;
            }
        }

        /// <summary>
        /// A min-heap gives no quick access to its maximum, so this scans a snapshot in O(n). When
        /// several entries tie for worst, the first one found is reported.
        /// </summary>
        private bool TryPeekWorst(out TPriority priority, out TValue value)
        {
            // Snapshot the queue and find the worst (highest priority value = worst)
            var entries = _innerQueue.ToList();
            if (entries.Count == 0)
            {
                priority = default(TPriority);
                value = default(TValue);
                return false;
            }

            // Find the entry with the highest priority value (worst)
            var worst = entries[0];
            foreach (var entry in entries)
            {
                if (entry.Priority.CompareTo(worst.Priority) > 0)
                {
                    worst = entry;
                }
            }

            priority = worst.Priority;
            value = worst.Value;
            return true;
        }

        /// <summary>
        /// The whole heap is rebuilt, O(n log n), to drop a single entry. The sort is unstable, so
        /// among entries tied at the cut, which one survives is not fixed.
        /// </summary>
        private void TrimToCapacity()
        {
            // Drain all items, sort by priority (lowest = best first), and re-enqueue only the best
            var allItems = _innerQueue.Drain();
            allItems.Sort((a, b) => a.Priority.CompareTo(b.Priority));
            _innerQueue.Clear();
            _count = 0;

            int toRetain = Math.Min(allItems.Count, _maxCapacity);
            for (int i = 0; i < toRetain; i++)
            {
                _innerQueue.Enqueue(allItems[i].Priority, allItems[i].Value);
                _count++;
            }
        }
    }
}
