/*
 * Checks ConcurrentSkipList against SortedDictionary as a reference after inserts in random order,
 * one replacement and a set of deletes. It then compares order, Count, rank in both directions,
 * and the Floor, Ceiling, Range, Min and Max lookups. The second test empties a list and checks
 * that it resets and can be used again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Core.DataStructures;
using Xunit;

namespace Quarivio.Tests.Infra
{
    public class SkipListTests
    {
        [Fact]
        public void KeepsKeyOrderAndRanksThroughInsertsAndRemoves()
        {
            var list = new ConcurrentSkipList<int, string>();
            // A fixed seed of 7 makes the shuffled insert order the same on every run.
            var random = new Random(7);
            var expected = new SortedDictionary<int, string>();
            foreach (int key in Enumerable.Range(0, 300).OrderBy(_ => random.Next()))
            {
                list.Insert(key, "v" + key);
                expected[key] = "v" + key;
            }
            // Inserting an existing key replaces its value without adding an entry.
            list.Insert(43, "replaced");
            expected[43] = "replaced";
            // Deletes every multiple of 3 from 0 to 297, which is 100 keys, leaving 200.
            for (int key = 0; key < 300; key += 3)
            {
                Assert.True(list.Delete(key));
                expected.Remove(key);
            }
            // Key 3 was already deleted, so a second delete returns false.
            Assert.False(list.Delete(3));

            Assert.Equal(expected.ToList(), list.ToList());
            Assert.Equal(expected.Count, list.Count);
            var keys = expected.Keys.ToList();
            for (int rank = 0; rank < keys.Count; rank++)
            {
                // Ranks are zero-based; GetByRank and Rank must invert each other for every
                // remaining key.
                Assert.Equal(keys[rank], list.GetByRank(rank)!.Value.Key);
                Assert.Equal(rank, list.Rank(keys[rank]));
            }
            // A rank equal to Count returns null, and Rank returns -1 for a missing key.
            Assert.Null(list.GetByRank(keys.Count));
            Assert.Equal(-1, list.Rank(3));
            Assert.Equal("replaced", list.Search(43));
            Assert.False(list.TrySearch(3, out _));

            // With 3 removed, Floor is 2 and Ceiling is 4. Range(3, 8) includes both ends, but 3
            // and 6 are gone, leaving 4, 5, 7, 8. Min is 1 because 0 was deleted, and Max is 299,
            // which is not a multiple of 3.
            Assert.Equal(2, list.Floor(3)!.Value.Key);
            Assert.Equal(4, list.Ceiling(3)!.Value.Key);
            Assert.Equal(new[] { 4, 5, 7, 8 }, list.Range(3, 8).Select(p => p.Key));
            Assert.Equal(1, list.Min()!.Value.Key);
            Assert.Equal(299, list.Max()!.Value.Key);
            Assert.Null(list.Floor(0));
            Assert.Null(list.Ceiling(300));
        }

        [Fact]
        public void EmptiedListStartsOverCleanly()
        {
            var list = new ConcurrentSkipList<string, int>();
            // The two-digit padding keeps string order equal to numeric order, so "k02" sorts
            // before "k10".
            for (int i = 0; i < 50; i++) list.Insert("k" + i.ToString("D2"), i);
            for (int i = 0; i < 50; i++) Assert.True(list.Delete("k" + i.ToString("D2")));
            Assert.Equal(0, list.Count);
            // After the last delete the level falls back to 1.
            Assert.Equal(1, list.Level);
            Assert.Null(list.Min());

            list.Insert("b", 2);
            list.Insert("a", 1);
            Assert.Equal(new[] { "a", "b" }, list.Select(p => p.Key));
            Assert.Equal("b", list.GetByRank(1)!.Value.Key);
            // Search throws KeyNotFoundException for a missing key, whereas TrySearch returns
            // false.
            Assert.Throws<KeyNotFoundException>(() => list.Search("c"));
        }
    }
}
