/*
 * Holds key-derivation settings. The constructor's defaults are 100000 iterations, 32 output
 * bytes, 65536 KB of memory cost and parallelism 4, while Salt and Info start null.
 */
namespace Quarivio.Core.Crypto
{
    public class KeyDerivationParams
    {
        public byte[] Salt { get; set; }
        public byte[] Info { get; set; }
        public int Iterations { get; set; }
        public int OutputLength { get; set; }
        public int MemoryCostKB { get; set; }
        public int Parallelism { get; set; }

        public KeyDerivationParams()
        {
            Iterations = 100000;
            OutputLength = 32;
            MemoryCostKB = 65536;
            Parallelism = 4;
        }
    }
}
