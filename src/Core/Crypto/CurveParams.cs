/*
 * Holds a curve's parameters as settable properties. The constructor sets only Cofactor, to one,
 * so the other BigInteger values start at zero and G starts null.
 */
using System.Numerics;
using Quarivio.Core.Crypto;

namespace Quarivio.Core.Crypto
{
    public class CurveParams
    {
        public BigInteger P { get; set; }
        public BigInteger A { get; set; }
        public BigInteger B { get; set; }
        public BigInteger N { get; set; }
        public CurvePoint G { get; set; }
        public int BitSize { get; set; }
        public string Name { get; set; }
        public BigInteger Cofactor { get; set; }

        public CurveParams()
        {
            Cofactor = BigInteger.One;
        }
    }
}
