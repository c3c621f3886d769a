using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Compressed Trie (also known as Radix Tree or Patricia Trie) that merges single-child paths.
    /// Reduces memory usage while maintaining O(k) operations where k is the key length.
    /// </summary>
    /// <typeparam name="T">Type of value stored at terminal nodes</typeparam>
    public class CompressedTrie<T>
    {
        /// <summary>
        /// Every child's EdgeLabel starts with the character it is stored under in Children. Search
        /// and Insert rely on this to pick a branch by one character.
        /// </summary>
        private readonly TrieNode<T> _root;
        private int _count;
        private readonly object _lock = new object();

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _count;
                }
            }
        }

        public CompressedTrie()
        {
            _root = new TrieNode<T>(depth: 0);
            // An empty label keeps the root from adding text when keys are rebuilt.
            _root.EdgeLabel = "";
            _count = 0;
        }

        /// <summary>Inserts a key-value pair into the compressed trie. O(k) where k = key length.</summary>
        public void Insert(string key, T value)
        {
            if (string.IsNullOrEmpty(key))
                return;

            lock (_lock)
            {
                InsertRecursive(_root, key, 0, value);
            }
        }

        /// <summary>Searches for a key and returns its value. O(k).</summary>
        public T Search(string key)
        {
            if (string.IsNullOrEmpty(key))
                return default(T);

            lock (_lock)
            {
                return SearchRecursive(_root, key, 0);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _root.Children.Clear();
                _root.DescendantCount = 0;
                _count = 0;
            }
        }

        /// <summary>Gets all reconstructed keys from the compressed trie. O(n).</summary>
        public List<string> GetAllKeys()
        {
            var keys = new List<string>();
            lock (_lock)
            {
                CollectKeysCompressed(_root, "", keys);
            }
            return keys;
        }

        /// <summary>
        /// Caller must hold _lock. keyIndex is how much of key is already matched by the labels
        /// above node.
        /// </summary>
        private void InsertRecursive(TrieNode<T> node, string key, int keyIndex, T value)
        {
            if (keyIndex == key.Length)
            {
                // End of key reached
                if (!node.IsEndOfWord)
                    _count++;
                
                node.IsEndOfWord = true;
                node.Value = value;
                return;
            }

            char nextChar = key[keyIndex];
            
            if (!node.Children.ContainsKey(nextChar))
            {
                // No child with this character - create a new compressed node
                var newNode = new TrieNode<T>(depth: keyIndex + key.Length - keyIndex);
                // The whole rest of the key goes on one edge. Inserting "test" into an empty tree
                // makes a single child labelled "test".
                newNode.EdgeLabel = key.Substring(keyIndex);
                newNode.IsEndOfWord = true;
                newNode.Value = value;
                node.Children[nextChar] = newNode;
                node.DescendantCount++;
                _count++;
                return;
            }

            // Child with this character exists - need to merge/split
            var child = node.Children[nextChar];
            // Falls back to the one-character label for nodes that have no EdgeLabel.
            string childLabel = child.EdgeLabel ?? nextChar.ToString();
            
            // Find common prefix between key and child's edge label
            int commonLength = 0;
            int maxCompare = Math.Min(childLabel.Length, key.Length - keyIndex);
            
            while (commonLength < maxCompare && childLabel[commonLength] == key[keyIndex + commonLength])
            {
                commonLength++;
            }

            // The whole edge matched, so descend and go on with the rest of the key. If nothing is
            // left, the child is simply marked as a word.
            if (commonLength == childLabel.Length)
            {
                // Child's label is a prefix of remaining key - recurse to child
                InsertRecursive(child, key, keyIndex + commonLength, value);
            }
            else
            {
                // Need to split the edge
                var intermediateNode = new TrieNode<T>(depth: keyIndex + commonLength);
                intermediateNode.EdgeLabel = childLabel.Substring(0, commonLength);
                
                // Update child's edge label to the remaining part
                child.EdgeLabel = childLabel.Substring(commonLength);
                
                // Add child to intermediate node
                intermediateNode.Children[child.EdgeLabel[0]] = child;
                
                // If key ends at this point, mark intermediate as end of word
                if (keyIndex + commonLength == key.Length)
                {
                    intermediateNode.IsEndOfWord = true;
                    intermediateNode.Value = value;
                    _count++;
                }
                else
                {
                    // Create new node for remaining key
                    string remainingKey = key.Substring(keyIndex + commonLength);
                    var newLeaf = new TrieNode<T>(depth: key.Length);
                    newLeaf.EdgeLabel = remainingKey;
                    newLeaf.IsEndOfWord = true;
                    newLeaf.Value = value;
                    intermediateNode.Children[remainingKey[0]] = newLeaf;
                    _count++;
                }

                intermediateNode.DescendantCount = child.DescendantCount + (intermediateNode.IsEndOfWord ? 0 : 1) + 1;
                // Swaps in the intermediate node under the same character. The common part starts
                // with nextChar, so the branch rule still holds.
                node.Children[nextChar] = intermediateNode;
            }
        }

        private T SearchRecursive(TrieNode<T> node, string key, int keyIndex)
        {
            if (keyIndex == key.Length)
            {
                return node.IsEndOfWord ? node.Value : default(T);
            }

            char nextChar = key[keyIndex];
            
            if (!node.Children.ContainsKey(nextChar))
                return default(T);

            var child = node.Children[nextChar];
            // Uses the same fallback as Insert, so a node without a label counts as one character.
            string childLabel = child.EdgeLabel ?? nextChar.ToString();

            // Check if remaining key matches child's edge label
            if (key.Length - keyIndex < childLabel.Length)
                return default(T);

            // The whole label must match, not just the first character used to choose the branch.
            for (int i = 0; i < childLabel.Length; i++)
            {
                if (key[keyIndex + i] != childLabel[i])
                    return default(T);
            }

            return SearchRecursive(child, key, keyIndex + childLabel.Length);
        }

        private void CollectKeysCompressed(TrieNode<T> node, string prefix, List<string> keys)
        {
            if (node.IsEndOfWord)
            {
                keys.Add(prefix);
            }

            foreach (var child in node.Children)
            {
                string edgeLabel = child.Value.EdgeLabel ?? child.Key.ToString();
                CollectKeysCompressed(child.Value, prefix + edgeLabel, keys);
            }
        }
    }
}
