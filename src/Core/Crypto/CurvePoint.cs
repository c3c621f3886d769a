/*
 * Models a point with BigInteger X and Y, or the point at infinity, which is marked only by a
 * flag. Equality, hashing, compression and ToString all check that flag first, so any two infinity
 * points compare equal whatever their coordinates hold.
 */
using System;
using System.Numerics;

namespace Quarivio.Core.Crypto
{
    public class CurvePoint
    {
        public BigInteger X { get; set; }
        public BigInteger Y { get; set; }
        public bool IsInfinity { get; set; }

        /// <summary>
        /// The parameterless constructor yields the infinity point, and the Infinity property
        /// depends on that.
        /// </summary>
        public CurvePoint()
        {
            IsInfinity = true;
            X = BigInteger.Zero;
            Y = BigInteger.Zero;
        }

        public CurvePoint(BigInteger x, BigInteger y)
        {
            X = x;
            Y = y;
            IsInfinity = false;
        }

        public static CurvePoint Infinity => new CurvePoint { IsInfinity = true };

        public static bool operator ==(CurvePoint a, CurvePoint b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            if (a.IsInfinity && b.IsInfinity) return true;
            if (a.IsInfinity || b.IsInfinity) return false;
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(CurvePoint a, CurvePoint b) => !(a == b);

        public override bool Equals(object obj)
        {
            return obj is CurvePoint p && this == p;
        }

        public override int GetHashCode()
        {
            // Infinity hashes to 0. This matches ==, which treats every infinity point as equal
            // regardless of X and Y.
            if (IsInfinity) return 0;
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        public byte[] Compress()
        {
            // Infinity encodes as the single byte 0. Any other point gives 33 bytes: prefix 0x02
            // when Y is even or 0x03 when Y is odd, then X.
            if (IsInfinity) return new byte[] { 0 };
            // ToByteArray is little-endian and two's-complement, and it may add a sign byte, so X
            // is copied left-aligned in little-endian order and only its first 32 bytes are kept.
            var xBytes = X.ToByteArray();
            var result = new byte[33];
            result[0] = (byte)(Y.IsEven ? 0x02 : 0x03);
            Buffer.BlockCopy(xBytes, 0, result, 1, Math.Min(xBytes.Length, 32));
            return result;
        }

        public override string ToString()
        {
            if (IsInfinity) return "Point(Infinity)";
            return $"Point(X={X}, Y={Y})";
        }
    }
}
