/*
 * Describes a suite as a name and a set of sizes. The two factory methods build a new instance on
 * every call, so a caller may change the returned object without affecting later calls.
 */
namespace Quarivio.Core.Crypto
{
    public class CipherSuite
    {
        public string Name { get; set; }
        public int KeySize { get; set; }
        public int BlockSize { get; set; }
        public int Rounds { get; set; }
        public int NonceSize { get; set; }
        public int TagSize { get; set; }

        public static CipherSuite Default()
        {
            return new CipherSuite
            {
                Name = "QUARIVIO-256-CTR-HMAC",
                KeySize = 32,
                BlockSize = 32,
                Rounds = 20,
                NonceSize = 32,
                TagSize = 32
            };
        }

        /// <summary>
        /// Differs from Default only in Name and in BlockSize, which is 64 here instead of 32.
        /// </summary>
        public static CipherSuite Stream()
        {
            return new CipherSuite
            {
                Name = "QUARIVIO-STREAM-256",
                KeySize = 32,
                BlockSize = 64,
                Rounds = 20,
                NonceSize = 32,
                TagSize = 32
            };
        }
    }
}
