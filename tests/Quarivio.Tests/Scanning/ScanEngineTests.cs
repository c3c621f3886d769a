/*
 * Runs the scanner as the fixture composes it over temporary folders. The tests check four things:
 * the EICAR file is the only detection and the counts are exact; cancelling from the first
 * progress report stops the scan and marks it cancelled with gaps; a hash on the allow list is not
 * reported; and progress is first reported from a thread other than the caller's. Both progress
 * sinks are small IProgress implementations defined at the end of the class. CancelOnFirstFile
 * holds the token source it cancels.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core;
using Quarivio.Models;
using Xunit;

namespace Quarivio.Tests.Scanning
{
    public class ScanEngineTests
    {
        [Fact]
        public async Task FolderScanReportsTheEicarFileAndNoOther()
        {
            using var fx = new ScanningFixture();
            string folder = fx.Folder("docs");
            // EICAR sits one level down, so the scan must recurse. The other three files include
            // an empty one.
            string eicar = fx.Write(fx.Folder(Path.Combine("docs", "nested")), "sample.com", ScanningFixture.Eicar);
            fx.Write(folder, "notes.txt", ScanningFixture.Text("Meeting notes: bring the quarterly figures."));
            fx.Write(folder, "data.csv", ScanningFixture.Text("id,name\n1,alpha\n2,beta\n"));
            fx.Write(folder, "empty.bin", Array.Empty<byte>());

            ScanResult result = await ScanningFixture.NewScanner().ScanDirectoryAsync(folder, null, CancellationToken.None);

            ThreatInfo threat = Assert.Single(result.Threats);
            Assert.Equal(eicar, threat.FilePath);
            Assert.Equal(ScanningFixture.EicarSha256, threat.Hash);
            Assert.Equal("EICAR-Test-File", threat.ThreatName);
            // The detection must carry the identity of the file as scanned, not only its path and
            // hash.
            Assert.NotNull(threat.DetectedFileIdentity);
            Assert.Equal(1, result.ThreatsFound);
            // All four files are counted, the empty one included, and none failed.
            Assert.Equal(4, result.TotalFilesScanned);
            Assert.Equal(0, result.FailedFiles);
            Assert.False(result.WasCancelled);
        }

        [Fact]
        public async Task CancelledScanStopsAndSaysSo()
        {
            using var fx = new ScanningFixture();
            string folder = fx.Folder("many");
            for (int i = 0; i < 200; i++)
                fx.Write(folder, "file" + i + ".txt", ScanningFixture.Text("plain text file number " + i));

            using var cts = new CancellationTokenSource();
            // Cancels on the first progress report that names a file.
            var progress = new CancelOnFirstFile(cts);
            ScanResult result = await ScanningFixture.NewScanner().ScanDirectoryAsync(folder, progress, cts.Token);

            Assert.True(result.WasCancelled);
            Assert.True(result.HasCoverageGaps);
            // Some of the 200 files were neither scanned nor counted as incomplete, so the scan
            // stopped early.
            Assert.True(result.TotalFilesScanned + result.IncompleteFiles < 200);
        }

        [Fact]
        public async Task TrustedFileIsNotReported()
        {
            using var fx = new ScanningFixture();
            string folder = fx.Folder("trusted");
            fx.Write(folder, "sample.com", ScanningFixture.Eicar);
            var allowList = AllowListManager.CreateTransientForTests();
            // A non-empty result from AddHash is taken as success.
            Assert.False(string.IsNullOrEmpty(allowList.AddHash(ScanningFixture.EicarSha256, "test file")));

            var scanner = ScanningFixture.NewScanner();
            scanner.AllowList = allowList;
            ScanResult result = await scanner.ScanDirectoryAsync(folder, null, CancellationToken.None);

            Assert.Empty(result.Threats);
            Assert.Equal(0, result.ThreatsFound);
        }

        [Fact]
        public async Task TheFileListingRunsOffTheCallersThread()
        {
            using var fx = new ScanningFixture();
            string folder = fx.Folder("listed");
            fx.Write(folder, "notes.txt", ScanningFixture.Text("plain text"));
            // Thread id of the test body before the await, to be compared with the thread of the
            // first progress report.
            int caller = Environment.CurrentManagedThreadId;
            var progress = new FirstReportThread();

            await ScanningFixture.NewScanner().ScanDirectoryAsync(folder, progress, CancellationToken.None);

            Assert.NotEqual(caller, progress.ThreadId);
        }

        private sealed class FirstReportThread : IProgress<ScanProgress>
        {
            /// <summary>
            /// 0 means not yet set, since managed thread ids are positive.
            /// </summary>
            internal int ThreadId;

            public void Report(ScanProgress value)
            {
                // Only the first report's thread is kept. Later reports leave it unchanged.
                if (ThreadId == 0) ThreadId = Environment.CurrentManagedThreadId;
            }
        }

        private sealed class CancelOnFirstFile : IProgress<ScanProgress>
        {
            private readonly CancellationTokenSource _cts;

            internal CancelOnFirstFile(CancellationTokenSource cts) => _cts = cts;

            public void Report(ScanProgress value)
            {
                // Reports with no current file do not cancel.
                if (value.CurrentFile != null) _cts.Cancel();
            }
        }
    }
}
