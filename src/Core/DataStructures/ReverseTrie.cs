using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Reverse Trie that indexes keys by their reversed strings.
    /// Optimized for suffix search operations and "ends with" queries.
    /// </summary>
    /// <typeparam name="T">Type of value stored at terminal nodes</typeparam>
    public class ReverseTrie<T>
    {
        /// <summary>
        /// Keys are stored reversed, so a suffix query becomes a prefix query on the inner trie,
        /// and that trie's lock covers every call.
        /// </summary>
        private readonly Trie<T> _innerTrie;

        public int Count
        {
            get { return _innerTrie.Count; }
        }

        public ReverseTrie()
        {
            _innerTrie = new Trie<T>();
        }

        /// <summary>Inserts a key into the reverse trie (indexed in reverse). O(k) where k = key length.</summary>
        public void Insert(string key, T value)
        {
            // Null and empty keys are ignored, as in Trie.
            if (string.IsNullOrEmpty(key))
                return;

            // Store the reversed key in the inner trie
            char[] chars = key.ToCharArray();
            Array.Reverse(chars);
            string reversedKey = new string(chars);
            _innerTrie.Insert(reversedKey, value);
        }

        /// <summary>Searches for a key (in reversed form) and returns its value. O(k).</summary>
        public T Search(string key)
        {
            if (string.IsNullOrEmpty(key))
                return default(T);

            char[] chars = key.ToCharArray();
            Array.Reverse(chars);
            string reversedKey = new string(chars);
            
            return _innerTrie.Search(reversedKey);
        }

        /// <summary>Checks whether the suffix is stored as a key with a non-default value. O(k).</summary>
        public bool ContainsSuffix(string text, string suffix)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(suffix))
                return false;

            char[] suffixChars = suffix.ToCharArray();
            Array.Reverse(suffixChars);
            string reversedSuffix = new string(suffixChars);
            
            T result = _innerTrie.Search(reversedSuffix);
            return !EqualityComparer<T>.Default.Equals(result, default(T));
        }

        /// <summary>Returns all keys that end with a given suffix.</summary>
        public List<KeyValuePair<string, T>> EndsWithSearch(string suffix)
        {
            if (string.IsNullOrEmpty(suffix))
                return new List<KeyValuePair<string, T>>();

            char[] suffixChars = suffix.ToCharArray();
            Array.Reverse(suffixChars);
            string reversedSuffix = new string(suffixChars);
            
            // The order of results follows the inner trie's walk, not alphabetical order.
            var reversedResults = _innerTrie.StartsWith(reversedSuffix);
            var results = new List<KeyValuePair<string, T>>();
            
            foreach (var kvp in reversedResults)
            {
                // Reverse back the key
                char[] reversedKeyChars = kvp.Key.ToCharArray();
                Array.Reverse(reversedKeyChars);
                results.Add(new KeyValuePair<string, T>(new string(reversedKeyChars), kvp.Value));
            }
            
            return results;
        }

        public void Clear()
        {
            _innerTrie.Clear();
        }

        /// <summary>Gets all keys in their original (unreversed) form.</summary>
        public List<string> GetAllKeys()
        {
            var reversedKeys = _innerTrie.GetAllKeys();
            var keys = new List<string>();
            
            foreach (string reversedKey in reversedKeys)
            {
                char[] chars = reversedKey.ToCharArray();
                Array.Reverse(chars);
                keys.Add(new string(chars));
            }
            
            return keys;
        }
    }
}
