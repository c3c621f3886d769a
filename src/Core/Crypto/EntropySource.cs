/*
 * Holds a byte pool, a read position and a running count of generated bytes. The default pool is
 * 1024 bytes and the other constructor takes the size. The pool starts zero-filled, and nothing
 * here writes to it.
 */
namespace Quarivio.Core.Crypto
{
    public class EntropySource
    {
        public byte[] Pool { get; set; }
        public int Position { get; set; }
        public long BytesGenerated { get; set; }

        public EntropySource()
        {
            Pool = new byte[1024];
            Position = 0;
            BytesGenerated = 0;
        }

        public EntropySource(int poolSize)
        {
            Pool = new byte[poolSize];
            Position = 0;
            BytesGenerated = 0;
        }
    }
}
