/*
 * Checks that DnsSinkhole and TrackerBlocker enforce blocks by adding loopback entries to a hosts
 * file, each line tagged with its own marker comment, and that removing them leaves the user's
 * lines untouched. Each test writes a two-line hosts file into a fresh temp folder, and
 * BlockedHosts reads back the host names on lines that end with a given marker. Both classes share
 * one file, and a missing file must leave both of them not enforcing.
 */
using System;
using System.IO;
using System.Linq;
using Quarivio.Core;
using Quarivio.Core.Privacy;
using Xunit;

namespace Quarivio.Tests.Network
{
    public sealed class HostsFileBlockingTests : IDisposable
    {
        /// <summary>
        /// Two user lines that must stay, in order, at the top of the file through every start,
        /// block and removal.
        /// </summary>
        private const string UserLines = "# my hosts\n192.168.1.10 nas.home\n";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quarivio-hosts-" + Guid.NewGuid().ToString("N"));
        private readonly string _hosts;

        public HostsFileBlockingTests()
        {
            Directory.CreateDirectory(_dir);
            _hosts = Path.Combine(_dir, "hosts");
            File.WriteAllText(_hosts, UserLines);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, recursive: true); } catch { }
        }

        private string[] Lines() => File.ReadAllLines(_hosts);

        private string[] BlockedHosts(string marker) => Lines()
            .Where(l => l.EndsWith(marker, StringComparison.Ordinal))
            .Select(l => l.Split(' ')[1])
            .ToArray();

        [Fact]
        public void SinkholeWritesAndRemovesItsEntriesKeepingTheUsersLines()
        {
            var sinkhole = new DnsSinkhole(_hosts);

            Assert.True(sinkhole.Start(), sinkhole.LastError);
            Assert.True(sinkhole.IsEnabled && sinkhole.EnforcementHealthy);
            Assert.Contains("malware-c2.com", BlockedHosts("# QUARIVIO_SINKHOLE"));
            Assert.Equal(new[] { "# my hosts", "192.168.1.10 nas.home" }, Lines().Take(2));

            // The name is written lower-cased without its trailing dot, and a name containing
            // spaces is refused.
            Assert.True(sinkhole.BlockDomain("Evil.Example."));
            Assert.Contains("127.0.0.1 evil.example # QUARIVIO_SINKHOLE", Lines());
            Assert.False(sinkhole.BlockDomain("not a host"));

            // Stop must restore the file to exactly the two user lines, with no blank or marker
            // lines left over.
            Assert.True(sinkhole.Stop(), sinkhole.LastError);
            Assert.Equal(new[] { "# my hosts", "192.168.1.10 nas.home" }, Lines());
        }

        [Fact]
        public void TrackerDomainIsBlockedButItsFirstPartySiteIsNot()
        {
            var blocker = new TrackerBlocker(_hosts);

            // Only the advertising and analytics categories are enforced, so the mining domain
            // stays out and the first-party sites are never listed.
            blocker.SetCategoryProfile(new[] { TrackerCategory.Advertising, TrackerCategory.Analytics });

            string[] blocked = BlockedHosts("# QUARIVIO_TRACKER");
            Assert.Contains("www.google-analytics.com", blocked);
            Assert.Contains("ads.linkedin.com", blocked);
            Assert.DoesNotContain("www.google.com", blocked);
            Assert.DoesNotContain("www.linkedin.com", blocked);
            Assert.DoesNotContain("coinhive.com", blocked);
            Assert.True(blocker.EnforcementHealthy && blocker.IsEnforcing);
            // EnforcedDomainCount must equal the number of tracker lines actually in the file.
            Assert.Equal(blocked.Length, blocker.EnforcedDomainCount);

            // Removing all blocks returns the file to the user's lines, and the blocker stays
            // healthy while reporting zero domains and no enforcement.
            blocker.RemoveAllBlocks();
            Assert.Equal(new[] { "# my hosts", "192.168.1.10 nas.home" }, Lines());
            Assert.True(blocker.EnforcementHealthy);
            Assert.False(blocker.IsEnforcing);
            Assert.Equal(0, blocker.EnforcedDomainCount);
        }

        [Fact]
        public void TrackerAndSinkholeLeaveEachOthersLinesAlone()
        {
            var sinkhole = new DnsSinkhole(_hosts);
            var blocker = new TrackerBlocker(_hosts);
            Assert.True(sinkhole.Start(), sinkhole.LastError);
            blocker.SetCategoryProfile(new[] { TrackerCategory.CryptocurrencyMining });

            // Stopping the sinkhole removes only the lines with its own marker; the tracker lines
            // written after it started stay in place.
            Assert.True(sinkhole.Stop(), sinkhole.LastError);
            Assert.Contains("coinhive.com", BlockedHosts("# QUARIVIO_TRACKER"));
            Assert.Empty(BlockedHosts("# QUARIVIO_SINKHOLE"));
            Assert.Equal(blocker.EnforcedDomainCount, BlockedHosts("# QUARIVIO_TRACKER").Length);
        }

        [Fact]
        public void MissingHostsFileFailsWithoutEnforcing()
        {
            // With no hosts file, neither engine may create one: the blocker records an error and
            // the sinkhole fails to start.
            File.Delete(_hosts);
            var blocker = new TrackerBlocker(_hosts);
            var sinkhole = new DnsSinkhole(_hosts);

            blocker.SetCategoryProfile(new[] { TrackerCategory.Advertising });
            Assert.False(blocker.EnforcementHealthy);
            Assert.False(blocker.IsEnforcing);
            Assert.False(string.IsNullOrEmpty(blocker.LastRuntimeError));

            Assert.False(sinkhole.Start());
            Assert.False(sinkhole.IsEnabled);
            Assert.False(File.Exists(_hosts));
        }
    }
}
