using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Pools for the high-frequency capture/encode path: power-of-two byte
    /// buffers, a per-thread scratch <c>MemoryStream</c> for the encoder and
    /// a cached JPEG codec, so frames don't allocate these afresh.
    /// <para>
    /// The pools are deliberately NOT zeroed on return/creation: every
    /// consumer overwrites the exact byte range it reads, and the encoder
    /// reads only its own freshly-written length.
    /// </para>
    /// </summary>
    public static class BufferPools
    {
        /// <summary>
        /// Buckets cover 2^10 to 2^22 bytes. Requests above 4 MB get an unpooled exact-size array.
        /// </summary>
        private const int MinBucketPow = 10;     // 1 KB smallest bucket
        private const int MaxBucketPow = 22;     // 4 MB largest bucket
        private const int MaxPerBucket = 16;     // cap per-size retention

        /// <summary>
        /// Each thread has its own stream, so the encoder can use it without locking.
        /// </summary>
        [ThreadStatic] private static MemoryStream? _scratch;
        private static readonly ConcurrentBag<byte[]>?[] _buckets = BuildBuckets();
        private static readonly ImageCodecInfo? _jpegCodec = FindJpegCodec();

        /// <summary>Cached JPEG encoder. <c>null</c> if no JPEG encoder
        /// exists (callers treat that as "skip").</summary>
        public static ImageCodecInfo? JpegCodec => _jpegCodec;

        private static ImageCodecInfo? FindJpegCodec()
        {
            try
            {
                foreach (var c in ImageCodecInfo.GetImageEncoders())
                    if (c.MimeType == "image/jpeg") return c;
            }
            catch { /* ignored */ }
            return null;
        }

        /// <summary>Per-thread scratch <see cref="MemoryStream"/> that the
        /// encoder reuses across frames. The buffer it grows to is retained
        /// for the thread's lifetime; each use resets length+position, and
        /// callers copy the bytes out via <c>ToArray()</c> before the next
        /// use.</summary>
        public static MemoryStream ScratchStream()
        {
            var ms = _scratch;
            if (ms == null)
            {
                // The first use on a thread allocates 64 KB up front. Later uses only reset the
                // stream.
                ms = new MemoryStream(64 * 1024);
                _scratch = ms;
            }
            else
            {
                ms.Position = 0;
                ms.SetLength(0);
            }
            return ms;
        }

        /// <summary>Build single-element <see cref="EncoderParameters"/> for
        /// the requested JPEG quality. Callers MUST dispose the returned
        /// object.</summary>
        public static EncoderParameters QualityParams(long quality)
        {
            var ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            return ep;
        }

        private static ConcurrentBag<byte[]>?[] BuildBuckets()
        {
            // ConcurrentBag gives us lock-free Add/TryTake from any thread.
            // Over the cap, a returned array is just dropped (GC reclaims it).
            var arr = new ConcurrentBag<byte[]>?[MaxBucketPow + 1];
            // The array is indexed by exponent. Slots 0 to 9 stay null, so every lookup must
            // null-check.
            for (int p = MinBucketPow; p <= MaxBucketPow; p++)
                arr[p] = new ConcurrentBag<byte[]>();
            return arr;
        }

        /// <summary>Rent a buffer of at least <paramref name="minSize"/> bytes.
        /// The returned array's <see cref="Array.Length"/> is the next power
        /// of two ≥ minSize; callers MUST honour their own size semantics
        /// (the snapshot path reads/writes exactly its own <c>Size</c>).</summary>
        public static byte[] Rent(int minSize)
        {
            // Zero or negative sizes get the shared empty array, which Return drops because it is
            // under 1024 bytes.
            if (minSize <= 0) return Array.Empty<byte>();
            int p = BucketPow(minSize);
            if (p < 0)
                return new byte[minSize];   // larger than the largest bucket: not pooled
            byte[]? buf;
            if (_buckets[p] is { } bk && bk.TryTake(out buf))
                return buf;
            // A fresh buffer is rounded up to its bucket: a request for 5000 gives p = 13 and 8192
            // bytes.
            return new byte[1 << p];
        }

        /// <summary>Return a buffer previously obtained from
        /// <see cref="Rent"/>. Buffers whose length isn't one of our bucket
        /// sizes are silently dropped (external arrays are never pooled).</summary>
        public static void Return(byte[]? buf)
        {
            if (buf == null) return;
            int len = buf.Length;
            if (len < 1024) return;
            // Reject buffers that don't match a bucket exactly — returning
            // an odd-sized array would corrupt the pool.
            int exp = 31 - NumberOfLeadingZeros((uint)len);
            if (1 << exp != len) return;
            if (exp < MinBucketPow || exp > MaxBucketPow) return;
            var bag = _buckets[exp];
            // Count and Add are separate steps, so concurrent returns can push a bucket slightly
            // past 16.
            if (bag != null && bag.Count < MaxPerBucket)
                bag.Add(buf);
        }

        private static int BucketPow(int minSize)
        {
            int p = MinBucketPow;
            // A request of 4_194_305 passes p = 22 and returns -1 (not pooled).
            while ((1 << p) < minSize) { p++; if (p > MaxBucketPow) return -1; }
            return p;
        }

        private static int NumberOfLeadingZeros(uint x)
        {
            // BitOperations is not available on .NET Framework — keep hand-rolled.
            if (x == 0) return 32;
            // The search halves the remaining width each step: x = 1 adds 16 + 8 + 4 + 2 + 1 = 31.
            int n = 0;
            if ((x & 0xFFFF_0000u) == 0) { n += 16; x <<= 16; }
            if ((x & 0xFF00_0000u) == 0) { n +=  8; x <<=  8; }
            if ((x & 0xF000_0000u) == 0) { n +=  4; x <<=  4; }
            if ((x & 0xC000_0000u) == 0) { n +=  2; x <<=  2; }
            if ((x & 0x8000_0000u) == 0) n += 1;
            return n;
        }
    }
}
