/*
 * Tests FirewallEngine's IP blocking against a fake netsh passed as netshOverride, which records
 * every argument list in _calls and keeps rule records as text in _windowsRules. Each test creates
 * the per-instance scratch directory the engine is given, and Dispose deletes it. The tests check
 * that a block adds an inbound and an outbound block rule for the address and that malformed input
 * makes no netsh call. They also check that unblocking removes every record it added, both beside
 * 2000 unrelated rules and after the engine reloads its inventory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quarivio.Core;
using Quarivio.Models;
using Xunit;

namespace Quarivio.Tests.Network
{
    public sealed class FirewallBlockRuleTests : IDisposable
    {
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "quarivio-fw-" + Guid.NewGuid().ToString("N"));
        private readonly List<string[]> _calls = new List<string[]>();
        private readonly List<string> _windowsRules = new List<string>();

        public void Dispose()
        {
            // Deletion errors are swallowed so that cleanup cannot fail a test.
            try { Directory.Delete(_scratch, recursive: true); } catch { }
        }

        // Stands in for netsh: "add rule" records a rule (one record per direction), "delete rule"
        // drops every record under its name and fails when there is none, and "show rule" dumps
        // the records of its name (all for name=all), as Windows Firewall would for these
        // any-protocol rules. A reply past the bounded runner's 262,144 bytes fails, as it does there.
        private string FakeNetsh(IReadOnlyList<string> args)
        {
            _calls.Add(args.ToArray());
            // Returns the rest of the first argument that starts with key, or null when no
            // argument does.
            string Arg(string key) => args.FirstOrDefault(a => a.StartsWith(key, StringComparison.Ordinal))?.Substring(key.Length);
            string name = Arg("name=");
            if (args.Contains("add"))
                _windowsRules.Add("Rule Name: " + name + "\nDirection: " + (Arg("dir=") == "in" ? "In" : "Out")
                    + "\nAction: " + (Arg("action=") == "block" ? "Block" : "Allow") + "\nProtocol: Any\nRemoteIP: " + Arg("remoteip=") + "\nEnabled: Yes");
            else if (args.Contains("delete"))
                return _windowsRules.RemoveAll(r => r.StartsWith("Rule Name: " + name + "\n", StringComparison.Ordinal)) > 0 ? "Ok." : null;
            else if (args.Contains("show"))
            {
                var records = _windowsRules.Where(r => name == "all" || r.StartsWith("Rule Name: " + name + "\n", StringComparison.Ordinal)).ToList();
                string reply = records.Count == 0 ? "No rules match the specified criteria." : string.Join("\n", records);
                return reply.Length > 262_144 ? null : reply;
            }
            return "Ok.";
        }

        [Fact]
        public void BlockRuleIsFormedForTheAddressAndRefusedForAMalformedOne()
        {
            Directory.CreateDirectory(_scratch);
            var firewall = new FirewallEngine(_scratch, netshOverride: FakeNetsh) { IsEnabled = true };

            Assert.True(firewall.BlockIp("203.0.113.7"));
            // Only the add calls are examined here; any show or delete calls the engine makes are
            // left out of this check.
            var adds = _calls.Where(c => c.Contains("add")).ToList();
            // The two adds must come in this order, inbound first.
            Assert.Equal(new[] { "dir=in", "dir=out" }, adds.Select(c => c.Single(a => a.StartsWith("dir=", StringComparison.Ordinal))));
            Assert.All(adds, c =>
            {
                Assert.Contains("action=block", c);
                Assert.Contains("remoteip=203.0.113.7", c);
            });
            var rule = Assert.Single(firewall.Rules);
            Assert.Equal("203.0.113.7", rule.RemoteAddress);
            Assert.Equal(FirewallAction.Block, rule.Action);

            int before = _calls.Count;
            // An address followed by extra netsh arguments and a host name are both refused, and
            // the unchanged call count shows that no netsh command ran for either.
            Assert.False(firewall.BlockIp("203.0.113.8 dir=in action=allow"));
            Assert.False(firewall.BlockIp("evil.example"));
            Assert.Equal(before, _calls.Count);

            Assert.True(firewall.UnblockIp("203.0.113.7"));
            Assert.Empty(firewall.Rules);
            // The fake's store being empty shows that both directional records were deleted, not
            // just the engine's own list.
            Assert.Empty(_windowsRules);
        }

        [Fact]
        public void BlockAndUnblockAreVerifiedAmongALargePolicyOfOtherRules()
        {
            Directory.CreateDirectory(_scratch);
            for (int i = 0; i < 2000; i++)
                _windowsRules.Add("Rule Name: Core Networking - Rule " + i + "\nDescription: " + new string('x', 120) + "\nDirection: In\nAction: Allow\nEnabled: Yes");
            var firewall = new FirewallEngine(_scratch, netshOverride: FakeNetsh) { IsEnabled = true };

            Assert.True(firewall.BlockIp("203.0.113.7"));
            Assert.Single(firewall.Rules);
            Assert.True(firewall.UnblockIp("203.0.113.7"));
            Assert.Empty(firewall.Rules);
            // The 2000 unrelated records survive the unblock.
            Assert.Equal(2000, _windowsRules.Count);
        }

        [Fact]
        public void UnblockRemovesBothDirectionalRecordsOfTheLoadedInventory()
        {
            Directory.CreateDirectory(_scratch);
            var firewall = new FirewallEngine(_scratch, netshOverride: FakeNetsh) { IsEnabled = true };
            Assert.True(firewall.BlockIp("203.0.113.7"));
            firewall.LoadExistingRules();
            // After reloading, the two directional records of the one block appear as two entries
            // in Rules.
            Assert.Equal(2, firewall.Rules.Count);

            Assert.True(firewall.UnblockIp("203.0.113.7"));
            Assert.Empty(firewall.Rules);
            Assert.Empty(_windowsRules);
        }
    }
}
