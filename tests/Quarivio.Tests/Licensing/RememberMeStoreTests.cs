/*
 * Exercises RememberMeStore against one file in a per-test temp folder that Dispose deletes. The
 * round trip saves a username and password with a device id callback. It expects the record to
 * load with IsTrusted only when the same id is supplied, and expects a cleared or garbled file to
 * load as null. Off Windows the save is expected to fail and leave no file at all.
 */
using System;
using System.IO;
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Licensing
{
    public sealed class RememberMeStoreTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quarivio-remember-" + Guid.NewGuid().ToString("N"));
        private string PathInDir => Path.Combine(_dir, "remembered-signin.dat");

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void RememberedCredentialsAreSavedLoadedAndCleared()
        {
            bool saved = RememberMeStore.Save(PathInDir, "alice", "correct horse battery staple", () => "v2:device-a");
            // The result of Save decides the branch, so a non-Windows host stops here once it has
            // confirmed nothing was persisted.
            if (!OperatingSystem.IsWindows())
            {
                // DPAPI protection is unavailable here, so nothing may be written at all.
                Assert.False(saved);
                Assert.False(File.Exists(PathInDir));
                Assert.Null(RememberMeStore.LoadCredentials(PathInDir, () => "v2:device-a"));
                return;
            }
            Assert.True(saved);
            var loaded = RememberMeStore.LoadCredentials(PathInDir, () => "v2:device-a");
            Assert.Equal("alice", loaded.Username);
            Assert.True(loaded.HasPassword);
            Assert.True(loaded.IsTrusted);
            // A different device id still loads the record, but with IsTrusted false.
            Assert.False(RememberMeStore.LoadCredentials(PathInDir, () => "v2:device-b").IsTrusted);
            Assert.True(RememberMeStore.Clear(PathInDir));
            Assert.Null(RememberMeStore.LoadCredentials(PathInDir, () => "v2:device-a"));
        }

        [Fact]
        public void ClearingRemovesARecordAndAnUnreadableRecordLoadsAsNothing()
        {
            Directory.CreateDirectory(_dir);
            // Four arbitrary bytes are not a valid record, so loading them must return null
            // instead of throwing.
            File.WriteAllBytes(PathInDir, new byte[] { 1, 2, 3, 4 });
            Assert.Null(RememberMeStore.LoadCredentials(PathInDir, () => "v2:device-a"));

            Assert.True(RememberMeStore.Clear(PathInDir));
            Assert.False(File.Exists(PathInDir));
            // A second Clear on a file that is already gone still reports true, so clearing can be
            // repeated.
            Assert.True(RememberMeStore.Clear(PathInDir));
        }
    }
}
