/*
 * Exercises DefenseGraph, a static store of nodes keyed by "hash:" plus a file hash, through
 * AddSignal, Sweep, OnSubjectExonerated and Snapshot. The constructor points the settings store at
 * a fresh temporary product root, and Dispose deletes that root. The class sits in the "Settings"
 * collection, so xUnit runs it one test at a time alongside other tests that share the static
 * settings. One test checks that a late signal carrying an older timestamp does not move LastSeen
 * backwards. The other checks that exoneration clears escalation and that a single low signal does
 * not bring it back.
 */
using System;
using System.IO;
using System.Linq;
using Quarivio.Core;
using Quarivio.Models;
using Xunit;

namespace Quarivio.Tests.Engine
{
    // Reads the settings store, so it runs in the settings tests' collection.
    [Collection("Settings")]
    public class DefenseGraphTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory under
        /// the temp folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "quarivio-graph-" + Guid.NewGuid().ToString("N"));

        public DefenseGraphTests()
        {
            Directory.CreateDirectory(_root);
            QuarivioSettings.UseProductRoot(_root);
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed so that a leftover or locked file cannot fail a test
            // that has already passed.
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void LateDeliveredOlderSignalKeepsTheNodeFromTheIdleSweep()
        {
            string hash = Guid.NewGuid().ToString("N");
            var now = DateTime.UtcNow;
            DefenseGraph.AddSignal("sample.exe", 0, hash, null,
                new DefenseSignal { Kind = "Test.Fresh", Detector = "Fresh", Severity = ThreatSeverity.Medium, At = now });
            // This signal arrives second but is stamped two hours earlier than the first one.
            DefenseGraph.AddSignal("sample.exe", 0, hash, null,
                new DefenseSignal { Kind = "Test.Delayed", Detector = "Delayed", Severity = ThreatSeverity.Medium, At = now.AddHours(-2) });

            // With a one-hour idle limit, a node whose LastSeen were taken from the last delivered
            // signal (now minus 2 h) would be swept away, and Assert.Single would fail.
            DefenseGraph.Sweep(TimeSpan.FromHours(1));

            var node = Assert.Single(DefenseGraph.Snapshot(), n => n.Key == "hash:" + hash);
            // LastSeen must be exactly the newest At value, not the one delivered last.
            Assert.Equal(now, node.LastSeen);
        }

        [Fact]
        public void WithTheGateOnOneLowSignalDoesNotEscalateAnExoneratedSubjectAgain()
        {
            // The escalation gate is shared settings state, so the finally block turns it back off
            // for the rest of the collection.
            QuarivioSettings.Update(s => s.AnytimeValidEscalationEnabled = true);
            try
            {
                string hash = Guid.NewGuid().ToString("N");
                // Three distinct detectors each report Critical, which the next assert requires to
                // be enough to mark the node Escalated.
                foreach (var detector in new[] { "A", "B", "C" })
                    DefenseGraph.AddSignal("sample.exe", 0, hash, null,
                        new DefenseSignal { Kind = "Test.Critical", Detector = detector, Severity = ThreatSeverity.Critical });
                Assert.True(Assert.Single(DefenseGraph.Snapshot(), n => n.Key == "hash:" + hash).Escalated);

                // Exoneration is signalled with only the hash; the test requires it to clear
                // Escalated, and one Low signal afterwards must not set it again.
                DefenseGraph.OnSubjectExonerated(null, hash);
                DefenseGraph.AddSignal("sample.exe", 0, hash, null,
                    new DefenseSignal { Kind = "Test.Low", Detector = "Low", Severity = ThreatSeverity.Low });

                Assert.False(Assert.Single(DefenseGraph.Snapshot(), n => n.Key == "hash:" + hash).Escalated);
            }
            finally
            {
                QuarivioSettings.Update(s => s.AnytimeValidEscalationEnabled = false);
            }
        }
    }
}
