/*
 * Checks that KeyManager keeps keys across instances opened on one fresh temporary directory. Two
 * keys are stored and read back in one instance, and the second is read again by a new instance.
 * That key is then deleted and restored by importing a bundle exported earlier with the byte array
 * {42} and imported with the same array. The directory is removed in finally even when an
 * assertion fails.
 */
using System;
using System.IO;
using Quarivio.Core.Crypto;
using Xunit;

namespace Quarivio.Tests.Crypto
{
    public class KeyManagerTests
    {
        [Fact]
        public void StoredKeysReadBackInThisAndALaterSessionAndThroughABundle()
        {
            string dir = Path.Combine(Path.GetTempPath(), "quarivio-keys-" + Guid.NewGuid().ToString("N"));
            try
            {
                byte[] first = { 1, 2, 3, 4 };
                byte[] second = { 5, 6, 7, 8, 9 };
                byte[] bundle;
                using (var keys = new KeyManager(dir))
                {
                    keys.StoreKey("first", first, "test");
                    keys.StoreKey("second", second, "test");
                    Assert.Equal(first, keys.RetrieveKey("first"));
                    Assert.Equal(second, keys.RetrieveKey("second"));
                    bundle = keys.ExportKeyBundle(new[] { "second" }, new byte[] { 42 });
                }
                using (var keys = new KeyManager(dir))
                {
                    Assert.Equal(second, keys.RetrieveKey("second"));
                    // Deleting first means the last read can succeed only through the imported
                    // bundle.
                    keys.DeleteKey("second");
                    keys.ImportKeyBundle(bundle, new byte[] { 42 });
                    Assert.Equal(second, keys.RetrieveKey("second"));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
