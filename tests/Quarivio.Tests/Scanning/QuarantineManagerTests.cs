/*
 * Tests the quarantine vault's round trips: quarantine then restore, quarantine then delete. It
 * also checks two refusals: quarantining a file whose content changed after its identity was
 * captured, and restoring over a file that now differs. Each quarantine call takes the path, a
 * ThreatInfo, a RemediationFileIdentity captured beforehand and a QuarantineCommitState. That
 * state records what was committed, the vault copy's path and the new entry id. The vault is
 * transient and lives under the fixture's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quarivio.Core;
using Quarivio.Models;
using Xunit;

namespace Quarivio.Tests.Scanning
{
    public class QuarantineManagerTests
    {
        /// <summary>
        /// With null as the expected hash, capture takes no prior expectation and returns the hash
        /// it found, which the tests then use as the threat's hash.
        /// </summary>
        private static RemediationFileIdentity Capture(string path, out string hash)
        {
            Assert.True(RemediationSafety.TryCaptureFileAndHash(path, null, out var identity, out hash, out string error), error);
            return identity;
        }

        private static ThreatInfo Threat(string path, string hash) => new ThreatInfo
        {
            FilePath = path,
            Hash = hash,
            ThreatName = "EICAR-Test-File",
            Severity = ThreatSeverity.Low
        };

        [Fact]
        public async Task QuarantinedFileLeavesListsRestoresExactlyAndIsGoneAfterDelete()
        {
            using var fx = new ScanningFixture();
            string path = fx.Write(fx.Folder("work"), "sample.com", ScanningFixture.Eicar);
            var vault = QuarantineManager.CreateTransientForTests(Path.Combine(fx.Root, "vault"));

            var state = new QuarantineCommitState();
            Assert.True(await vault.QuarantineFileAsync(path, Threat(path, ScanningFixture.EicarSha256), Capture(path, out _), state), vault.LastError);
            // Success here means the recovery copy was committed and the source removed, and the
            // state records the file hash it saw.
            Assert.True(state.Success && state.RecoveryCopyCommitted && state.SourceRemoved);
            Assert.Equal(ScanningFixture.EicarSha256, state.FileHash);
            Assert.False(File.Exists(path));
            QuarantineEntry entry = Assert.Single(vault.Entries);
            Assert.Equal(path, entry.OriginalPath);
            Assert.True(File.Exists(state.RecoveryPath));
            // The vault copy is encrypted, not the plain bytes.
            Assert.False(File.ReadAllBytes(state.RecoveryPath).AsSpan().IndexOf(ScanningFixture.Eicar) >= 0);

            // Restore writes the original bytes back to the path and drops the entry.
            Assert.True(await vault.RestoreFileAsync(entry.Id), vault.LastError);
            Assert.Equal(ScanningFixture.Eicar, File.ReadAllBytes(path));
            Assert.Empty(vault.Entries);

            var second = new QuarantineCommitState();
            // Quarantining the restored file again yields a new entry, and its id from the state
            // object drives the delete.
            Assert.True(await vault.QuarantineFileAsync(path, Threat(path, ScanningFixture.EicarSha256), Capture(path, out _), second), vault.LastError);
            Assert.True(await vault.DeleteQuarantinedAsync(second.EntryId), vault.LastError);
            Assert.Empty(vault.Entries);
            // Delete removes the vault copy and does not bring the source back.
            Assert.False(File.Exists(second.RecoveryPath));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task FileChangedAfterVerificationIsLeftInPlace()
        {
            using var fx = new ScanningFixture();
            string path = fx.Write(fx.Folder("work"), "report.txt", ScanningFixture.Text("original"));
            // Identity and hash are taken from the original bytes before the file is rewritten.
            // The quarantine call therefore meets a different file from the one that was verified.
            RemediationFileIdentity identity = Capture(path, out string hash);
            File.WriteAllBytes(path, ScanningFixture.Text("replaced with other content"));
            var vault = QuarantineManager.CreateTransientForTests(Path.Combine(fx.Root, "vault"));

            var state = new QuarantineCommitState();
            Assert.False(await vault.QuarantineFileAsync(path, Threat(path, hash), identity, state));

            // No recovery copy, a failure text, the source left in place and no vault entry: a
            // refused move leaves nothing behind.
            Assert.False(state.RecoveryCopyCommitted);
            Assert.False(string.IsNullOrEmpty(state.Failure));
            Assert.True(File.Exists(path));
            Assert.Empty(vault.Entries);
        }

        [Fact]
        public async Task RestoreNeverOverwritesADifferentFileButClearsTheSameOne()
        {
            using var fx = new ScanningFixture();
            string path = fx.Write(fx.Folder("work"), "sample.com", ScanningFixture.Eicar);
            var vault = QuarantineManager.CreateTransientForTests(Path.Combine(fx.Root, "vault"));
            var state = new QuarantineCommitState();
            Assert.True(await vault.QuarantineFileAsync(path, Threat(path, ScanningFixture.EicarSha256), Capture(path, out _), state), vault.LastError);

            byte[] other = ScanningFixture.Text("a newer file took this name");
            // A different file now holds the name, so restore must fail rather than overwrite it,
            // and the entry stays in the vault.
            File.WriteAllBytes(path, other);
            Assert.False(await vault.RestoreFileAsync(state.EntryId));
            Assert.Equal(other, File.ReadAllBytes(path));
            Assert.Single(vault.Entries);

            // The same bytes back at the path count as already restored.
            File.WriteAllBytes(path, ScanningFixture.Eicar);
            Assert.True(await vault.RestoreFileAsync(state.EntryId), vault.LastError);
            Assert.Empty(vault.Entries);
        }
    }
}
