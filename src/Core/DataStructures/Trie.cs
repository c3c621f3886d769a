using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Node in the Trie (Prefix Tree) data structure.
    /// Each node contains children nodes keyed by character and metadata for efficient lookup.
    /// </summary>
    /// <typeparam name="T">Type of value stored at terminal nodes</typeparam>
    public class TrieNode<T>
    {
        /// <summary>Dictionary of child nodes keyed by character</summary>
        public Dictionary<char, TrieNode<T>> Children { get; set; }
        
        /// <summary>Whether this node marks the end of a complete word</summary>
        public bool IsEndOfWord { get; set; }
        
        /// <summary>Value stored at this node (if IsEndOfWord is true)</summary>
        public T Value { get; set; }
        
        /// <summary>Depth of this node in the trie (0 = root)</summary>
        public int Depth { get; set; }
        
        /// <summary>Number of descendant nodes that are complete words</summary>
        public int DescendantCount { get; set; }
        
        /// <summary>Edge label used by the compressed trie</summary>
        public string EdgeLabel { get; set; }

        /// <summary>
        /// The root is built with depth 0; every other node gets its distance in characters from
        /// the root.
        /// </summary>
        public TrieNode(int depth = 0)
        {
            Children = new Dictionary<char, TrieNode<T>>();
            IsEndOfWord = false;
            Value = default(T);
            Depth = depth;
            DescendantCount = 0;
            EdgeLabel = null;
        }
    }

    /// <summary>
    /// Standard Trie (Prefix Tree) data structure for efficient string/prefix operations.
    /// Provides O(k) operations where k is key length.
    /// </summary>
    /// <typeparam name="T">Type of value stored at terminal nodes</typeparam>
    public class Trie<T>
    {
        /// <summary>
        /// The root never marks a word, because Insert ignores null and empty keys. So a lookup
        /// that resolves to the root, such as an empty suffix, always misses.
        /// </summary>
        private readonly TrieNode<T> _root;
        private int _count;
        /// <summary>
        /// One monitor guards the whole tree, and every public member takes it. Private helpers
        /// assume the caller already holds it.
        /// </summary>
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

        public Trie()
        {
            _root = new TrieNode<T>(depth: 0);
            _count = 0;
        }

        /// <summary>Inserts a key-value pair into the trie. O(k) where k = key length.</summary>
        public void Insert(string key, T value)
        {
            // Null and empty keys are dropped silently, so the count is unchanged.
            if (string.IsNullOrEmpty(key))
                return;

            lock (_lock)
            {
                var current = _root;
                
                for (int i = 0; i < key.Length; i++)
                {
                    char c = key[i];
                    
                    if (!current.Children.ContainsKey(c))
                    {
                        current.Children[c] = new TrieNode<T>(depth: i + 1);
                    }
                    
                    current.DescendantCount++;
                    current = current.Children[c];
                }
                
                // Inserting a key that already exists overwrites its value without raising _count.
                if (!current.IsEndOfWord)
                {
                    _count++;
                }
                
                current.IsEndOfWord = true;
                current.Value = value;
            }
        }

        /// <summary>Searches for a key and returns its value. O(k).</summary>
        public T Search(string key)
        {
            // Returns default(T) both for a missing key and for a key stored with default(T); use
            // TrySearch to tell them apart.
            if (string.IsNullOrEmpty(key))
                return default(T);

            lock (_lock)
            {
                var node = FindNode(key);
                return (node != null && node.IsEndOfWord) ? node.Value : default(T);
            }
        }

        /// <summary>Attempts to retrieve the value associated with a key. O(k).</summary>
        public bool TrySearch(string key, out T value)
        {
            value = default(T);
            
            if (string.IsNullOrEmpty(key))
                return false;

            lock (_lock)
            {
                var node = FindNode(key);
                if (node != null && node.IsEndOfWord)
                {
                    value = node.Value;
                    return true;
                }
                return false;
            }
        }

        /// <summary>Returns all key-value pairs where key starts with prefix. O(p + m) where p = prefix length, m = results.</summary>
        public List<KeyValuePair<string, T>> StartsWith(string prefix)
        {
            var results = new List<KeyValuePair<string, T>>();
            
            if (string.IsNullOrEmpty(prefix))
                return results;

            lock (_lock)
            {
                // Resolves the prefix node once, then walks only that subtree.
                var node = FindNode(prefix);
                if (node == null)
                    return results;

                // Keys are rebuilt by string concatenation during the walk, and the order follows
                // dictionary enumeration, not sorted order.
                CollectAll(node, prefix, results);
            }

            return results;
        }

        /// <summary>Deletes a key from the trie. O(k).</summary>
        public bool Delete(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            lock (_lock)
            {
                int countBefore = _count;
                DeleteRecursive(_root, key, 0);
                return _count < countBefore;
            }
        }

        /// <summary>Searches for keys matching a wildcard pattern (* and ?).</summary>
        public List<KeyValuePair<string, T>> WildcardSearch(string pattern)
        {
            var results = new List<KeyValuePair<string, T>>();
            
            if (string.IsNullOrEmpty(pattern))
                return results;

            lock (_lock)
            {
                WildcardSearchRecursive(_root, pattern, 0, "", results);
            }

            return results;
        }

        /// <summary>Checks whether the whole text, or any part of it following a '.', is a key in the trie.</summary>
        public bool ContainsSuffix(string text)
        {
            // Example: keys {"com"} and text "a.b.com" tests "a.b.com", "b.com" and "com", so the
            // result is true. It matches only whole labels after a dot, never a part like "om".
            if (string.IsNullOrEmpty(text))
                return false;

            lock (_lock)
            {
                // For the start of the text and each position after a '.', check if the rest matches a key
                for (int start = 0; start < text.Length; start++)
                {
                    if (text[start] == '.' || start == 0)
                    {
                        // For a dot at index start, the candidate begins after it. A trailing dot
                        // gives "", which resolves to the root and never matches.
                        string suffix = text.Substring(start == 0 ? 0 : start + 1);
                        var node = FindNode(suffix);
                        if (node != null && node.IsEndOfWord)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>Finds the longest prefix match in the trie. O(k) where k = text length.</summary>
        public string LongestPrefixMatch(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            lock (_lock)
            {
                var current = _root;
                string longestMatch = null;
                
                // Stops at the first character with no child. Only nodes that end a word update
                // the match, so the last one seen is the longest.
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    
                    if (!current.Children.ContainsKey(c))
                        break;
                        
                    current = current.Children[c];
                    
                    if (current.IsEndOfWord)
                    {
                        // Example: keys "ab" and "abcd" with text "abcx" gives "ab", because
                        // "abcd" is never completed.
                        longestMatch = text.Substring(0, i + 1);
                    }
                }
                
                return longestMatch;
            }
        }

        /// <summary>Returns up to topN keys matching a prefix.</summary>
        public List<KeyValuePair<string, T>> AutoComplete(string prefix, int topN)
        {
            // StartsWith collects every match before Take applies, so cost grows with the full
            // subtree, not with topN. A non-positive topN yields an empty list.
            return StartsWith(prefix).Take(topN).ToList();
        }

        /// <summary>
        /// Dropping the root's children frees the whole tree; the root itself is kept and reused.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _root.Children.Clear();
                _root.DescendantCount = 0;
                _count = 0;
            }
        }

        /// <summary>Gets all keys in the trie. O(n).</summary>
        public List<string> GetAllKeys()
        {
            var keys = new List<string>();
            lock (_lock)
            {
                CollectKeys(_root, "", keys);
            }
            return keys;
        }

        /// <summary>Gets all values in the trie. O(n).</summary>
        public List<T> GetAllValues()
        {
            var values = new List<T>();
            lock (_lock)
            {
                CollectValues(_root, values);
            }
            return values;
        }

        /// <summary>
        /// Caller must hold _lock. Returns the node for key even if it does not end a word, so
        /// callers must check IsEndOfWord. An empty key returns the root.
        /// </summary>
        private TrieNode<T> FindNode(string key)
        {
            var current = _root;
            
            foreach (char c in key)
            {
                if (!current.Children.ContainsKey(c))
                    return null;
                current = current.Children[c];
            }
            
            return current;
        }

        private void CollectAll(TrieNode<T> node, string prefix, List<KeyValuePair<string, T>> results)
        {
            if (node.IsEndOfWord)
            {
                results.Add(new KeyValuePair<string, T>(prefix, node.Value));
            }

            foreach (var child in node.Children)
            {
                CollectAll(child.Value, prefix + child.Key, results);
            }
        }

        private void CollectKeys(TrieNode<T> node, string prefix, List<string> keys)
        {
            if (node.IsEndOfWord)
            {
                keys.Add(prefix);
            }

            foreach (var child in node.Children)
            {
                CollectKeys(child.Value, prefix + child.Key, keys);
            }
        }

        private void CollectValues(TrieNode<T> node, List<T> values)
        {
            if (node.IsEndOfWord)
            {
                values.Add(node.Value);
            }

            foreach (var child in node.Children)
            {
                CollectValues(child.Value, values);
            }
        }

        /// <summary>
        /// Returns true when the node below may be pruned, meaning it no longer ends a word and has
        /// no children. Pruning then bubbles up only through nodes that are not words themselves.
        /// </summary>
        private bool DeleteRecursive(TrieNode<T> node, string key, int depth)
        {
            if (depth == key.Length)
            {
                if (!node.IsEndOfWord)
                    return false;

                node.IsEndOfWord = false;
                node.Value = default(T);
                _count--;

                // Keeps nodes that still carry longer keys: deleting "ab" while "abc" exists
                // clears the flag but keeps the node.
                return node.Children.Count == 0;
            }

            char c = key[depth];
            if (!node.Children.ContainsKey(c))
                return false;

            bool shouldDeleteChild = DeleteRecursive(node.Children[c], key, depth + 1);
            
            if (shouldDeleteChild)
            {
                node.Children.Remove(c);
                node.DescendantCount--;
                // A parent that is itself a word, or still has other children, stops the pruning.
                return !node.IsEndOfWord && node.Children.Count == 0;
            }

            node.DescendantCount--;
            return false;
        }

        /// <summary>
        /// '*' and '?' in the pattern always act as wildcards, so keys containing those literal
        /// characters cannot be matched exactly.
        /// </summary>
        private void WildcardSearchRecursive(TrieNode<T> node, string pattern, int patternIndex, string currentKey, List<KeyValuePair<string, T>> results)
        {
            if (patternIndex == pattern.Length)
            {
                if (node.IsEndOfWord)
                {
                    results.Add(new KeyValuePair<string, T>(currentKey, node.Value));
                }
                return;
            }

            char patternChar = pattern[patternIndex];

            // '*' either consumes nothing and moves on in the pattern, or eats one child character
            // and stays on the '*'. Example: "a*c" matches "ac", "abc" and "abbc".
            if (patternChar == '*')
            {
                // Match zero or more characters
                // Option 1: Skip the wildcard (match zero chars)
                WildcardSearchRecursive(node, pattern, patternIndex + 1, currentKey, results);
                
                // Option 2: Match one or more characters
                foreach (var child in node.Children)
                {
                    // A key reachable by more than one split of the '*' can be added to results
                    // more than once, for example with "**" or "*a*".
                    WildcardSearchRecursive(child.Value, pattern, patternIndex, currentKey + child.Key, results);
                }
            }
            else if (patternChar == '?')
            {
                // Match exactly one character (any character)
                foreach (var child in node.Children)
                {
                    // '?' needs exactly one character, so "a?c" matches "abc" but not "ac".
                    WildcardSearchRecursive(child.Value, pattern, patternIndex + 1, currentKey + child.Key, results);
                }
            }
            else
            {
                // Match exact character
                if (node.Children.ContainsKey(patternChar))
                {
                    WildcardSearchRecursive(node.Children[patternChar], pattern, patternIndex + 1, currentKey + patternChar, results);
                }
            }
        }
    }
}
