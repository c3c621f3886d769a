/*
 * Walks a detection through pending review. A folder scan finds two EICAR copies, and the threat
 * engine queues both instead of removing them. The test then carries out an Allow decision and a
 * Quarantine decision and resolves each queue item. A second test checks the queue's own rules: a
 * detection without a hash is refused, and a repeat detection of the same file merges into the
 * existing item. The allow list, vault and review stores are transient instances, and those that
 * take a path are rooted under the fixture's temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core;
using Quarivio.Desktop;
using Quarivio.Models;
using Xunit;

namespace Quarivio.Tests.Scanning
{
    public class PendingReviewTests
    {
        /// <summary>
        /// A scan detection handed to the threat response is held for review, because taking a
        /// file away is always a human decision; then each decision is carried out and resolved as
        /// the Pending Review page does it.
        /// </summary>
        [Fact]
        public async Task PendingVerdictResolvedAsAllowOrQuarantineDoesWhatItSays()
        {
            using var fx = new ScanningFixture();
            string folder = fx.Folder("downloads");
            string keep = fx.Write(folder, "keep.com", ScanningFixture.Eicar);
            // The second copy sits in a subfolder, so the directory scan must recurse to find
            // both.
            string remove = fx.Write(fx.Folder(Path.Combine("downloads", "other")), "remove.com", ScanningFixture.Eicar);

            var allowList = AllowListManager.CreateTransientForTests();
            var vault = QuarantineManager.CreateTransientForTests(Path.Combine(fx.Root, "vault"));
            var queue = new PendingReviewQueue(
                PendingFileReviewStore.CreateTransientForProcessQueueTests(),
                new PendingProcessRemediationStore(Path.Combine(fx.Root, "review")));
            // The engine gets the same vault, allow list and queue that the test inspects
            // afterwards.
            var actions = new ThreatActionEngine(vault, allowList, queue);
            var scanner = ScanningFixture.NewScanner();
            // The scanner shares this allow list, so the later rescan sees the newly trusted hash.
            scanner.AllowList = allowList;

            ScanResult scan = await scanner.ScanDirectoryAsync(folder, null, CancellationToken.None);
            Assert.Equal(2, scan.Threats.Count);
            foreach (ThreatInfo threat in scan.Threats)
            {
                // Each detection is handled successfully while SourceRemoved stays false, so the
                // file is held rather than removed.
                ThreatResponse response = await actions.HandleThreatAsync(threat);
                Assert.True(response.Success, response.Message);
                Assert.False(response.SourceRemoved);
            }
            Assert.Equal(2, queue.Items.Count);
            Assert.True(File.Exists(keep) && File.Exists(remove));

            // Allow: the hash is trusted, the item leaves the queue and the file stays.
            PendingReviewItem allowItem = queue.Items.Single(item => item.FilePath == keep);
            // A non-empty result from AddEntry is taken as success.
            Assert.False(string.IsNullOrEmpty(allowList.AddEntry(new AllowListEntry
            {
                MatchType = AllowMatchType.Hash,
                MatchValue = allowItem.Hash,
                Reason = "known test file"
            })));
            // Trust comes from the allow-list entry added just before. Resolve records the
            // decision, and the item then leaves the queue.
            queue.Resolve(allowItem.Id, PendingReviewDecision.Allow, "known test file", "tester");
            Assert.DoesNotContain(queue.Items, item => item.Id == allowItem.Id);
            Assert.True(File.Exists(keep));
            Assert.Empty((await scanner.ScanFileAsync(keep, CancellationToken.None)).Threats);

            // Quarantine: the exact file goes to the vault and the item leaves the queue.
            PendingReviewItem quarantineItem = Assert.Single(queue.Items);
            // The queue item's hash is passed as the expected hash, which ties the captured
            // identity to the file that was reviewed.
            Assert.True(RemediationSafety.TryCaptureFileAndHash(quarantineItem.FilePath, quarantineItem.Hash, out var identity, out _, out string error), error);
            var state = new QuarantineCommitState();
            // The file is moved into the vault first, and Resolve is called only after that
            // succeeds.
            Assert.True(await vault.QuarantineFileAsync(quarantineItem.FilePath, new ThreatInfo { FilePath = remove, Hash = quarantineItem.Hash }, identity, state), vault.LastError);
            queue.Resolve(quarantineItem.Id, PendingReviewDecision.Quarantine, "confirmed by tester", "tester");
            Assert.Empty(queue.Items);
            Assert.False(File.Exists(remove));
            // OriginalPath comes from the ThreatInfo passed to QuarantineFileAsync, here the
            // remove path.
            Assert.Equal(remove, Assert.Single(vault.Entries).OriginalPath);
        }

        [Fact]
        public void DetectionWithoutHashIsRefusedAndRepeatDetectionsMerge()
        {
            using var fx = new ScanningFixture();
            var queue = new PendingReviewQueue(
                PendingFileReviewStore.CreateTransientForProcessQueueTests(),
                new PendingProcessRemediationStore(Path.Combine(fx.Root, "review")));
            int added = 0;
            queue.ItemAdded += (s, item) => added++;
            string path = Path.Combine(fx.Root, "sample.com");

            // Without a hash, Add returns null.
            Assert.Null(queue.Add(new ThreatInfo { FilePath = path, ThreatName = "No hash" }));
            PendingReviewItem first = queue.Add(new ThreatInfo { FilePath = path, Hash = ScanningFixture.EicarSha256, ThreatName = "EICAR-Test-File", Confidence = 0.5 });
            // The same path and hash a second time returns the existing item, whose confidence
            // becomes that of the later detection, 0.9.
            PendingReviewItem again = queue.Add(new ThreatInfo { FilePath = path, Hash = ScanningFixture.EicarSha256, ThreatName = "EICAR-Test-File", Confidence = 0.9 });

            Assert.Equal(first.Id, again.Id);
            Assert.Equal(0.9, Assert.Single(queue.Items).Confidence);
            // ItemAdded fired only for the first Add, since the repeat was merged.
            Assert.Equal(1, added);
        }
    }
}
