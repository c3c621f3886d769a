using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Elliptic curve arithmetic, ECDSA signing and point encoding
    /// over a 256-bit prime field curve
    /// </summary>
    public class EllipticCurve
    {
        private readonly CurveParams _params;
        private readonly HashChain _hasher;

        public CurveParams Parameters => _params;

        public EllipticCurve()
        {
            // Default 256-bit curve parameters
            _params = GetQuarivioCurve256();
            _hasher = new HashChain(new byte[32]);
        }

        public EllipticCurve(CurveParams curveParams)
        {
            _params = curveParams;
            // Both constructors build the hasher identically, so the default and a custom curve
            // hash the same way.
            _hasher = new HashChain(new byte[32]);
        }

        // 256-bit elliptic curve parameters
        public static CurveParams GetQuarivioCurve256()
        {
            // Field prime P - 256-bit prime
            BigInteger p = BigInteger.Parse("115792089210356248762697446949407573530086143415290314195533631308867097853951");
            
            // Curve coefficient a
            BigInteger a = BigInteger.Parse("115792089210356248762697446949407573530086143415290314195533631308867097853948");
            
            // Curve coefficient b
            BigInteger b = BigInteger.Parse("41058363725152142129326129780047268409114441015993725554835256314039467401291");
            
            // Order of the base point
            BigInteger n = BigInteger.Parse("115792089210356248762697446949407573529996955224135760342422259061068512044369");
            
            // Base point G x-coordinate
            BigInteger gx = BigInteger.Parse("48439561293906451759052585252797914202762949526041747995844080717082404635286");
            
            // Base point G y-coordinate
            BigInteger gy = BigInteger.Parse("36134250956749795798585127919587881956611106672985015071877198253568414405109");

            // A cofactor of one makes the ScalarMult in HashToPoint return the point itself.
            return new CurveParams
            {
                P = p,
                A = a,
                B = b,
                N = n,
                G = new CurvePoint(gx, gy),
                BitSize = 256,
                Name = "quarivio-curve-256",
                Cofactor = BigInteger.One
            };
        }

        /// <summary>
        /// Point addition on elliptic curve using affine coordinates
        /// Formula for y² = x³ + ax + b over prime field Fp
        /// </summary>
        public CurvePoint Add(CurvePoint p1, CurvePoint p2)
        {
            // Handle identity element (point at infinity)
            if (p1 == null || p1.IsInfinity) return p2;
            if (p2 == null || p2.IsInfinity) return p1;

            // Check if points are inverses
            if (p1.X == p2.X)
            {
                // Same x with different y means, for on-curve points, y2 = -y1, so their sum is
                // the identity.
                if (p1.Y != p2.Y)
                {
                    return CurvePoint.Infinity; // P + (-P) = O
                }
                // Point doubling
                return Double(p1);
            }

            // Calculate slope: m = (y2 - y1) / (x2 - x1)
            BigInteger dx = Mod(p2.X - p1.X, _params.P);
            BigInteger dy = Mod(p2.Y - p1.Y, _params.P);
            // dx is nonzero here because the x values differ. With reduced coordinates ModInverse
            // therefore finds an inverse.
            BigInteger slope = Mod(dy * ModInverse(dx, _params.P), _params.P);

            // Calculate new x coordinate: x3 = m² - x1 - x2
            BigInteger x3 = Mod(slope * slope - p1.X - p2.X, _params.P);

            // Calculate new y coordinate: y3 = m(x1 - x3) - y1
            BigInteger y3 = Mod(slope * (p1.X - x3) - p1.Y, _params.P);

            return new CurvePoint(x3, y3);
        }

        /// <summary>
        /// Point doubling on elliptic curve
        /// Formula: 2P = (x3, y3) where
        /// x3 = m² - 2x1
        /// y3 = m(x1 - x3) - y1
        /// m = (3x1² + a) / (2y1)
        /// </summary>
        public CurvePoint Double(CurvePoint p)
        {
            if (p == null || p.IsInfinity) return CurvePoint.Infinity;
            
            // If y-coordinate is zero, the tangent is vertical
            if (p.Y == BigInteger.Zero)
                return CurvePoint.Infinity;

            // Calculate slope: m = (3x1² + a) / (2y1)
            BigInteger numerator = Mod(new BigInteger(3) * p.X * p.X + _params.A, _params.P);
            BigInteger denominator = Mod(new BigInteger(2) * p.Y, _params.P);
            BigInteger slope = Mod(numerator * ModInverse(denominator, _params.P), _params.P);

            // Calculate new x coordinate: x3 = m² - 2x1
            BigInteger x3 = Mod(slope * slope - new BigInteger(2) * p.X, _params.P);

            // Calculate new y coordinate: y3 = m(x1 - x3) - y1
            BigInteger y3 = Mod(slope * (p.X - x3) - p.Y, _params.P);

            return new CurvePoint(x3, y3);
        }

        /// <summary>
        /// Negation of a point: -(x,y) = (x,-y mod p)
        /// </summary>
        public CurvePoint Negate(CurvePoint p)
        {
            if (p == null || p.IsInfinity) return CurvePoint.Infinity;
            return new CurvePoint(p.X, Mod(-p.Y, _params.P));
        }

        /// <summary>
        /// Scalar multiplication using a Montgomery ladder
        /// Computes k * P where k is the scalar
        /// </summary>
        public CurvePoint ScalarMult(BigInteger k, CurvePoint p)
        {
            if (p == null || p.IsInfinity) return CurvePoint.Infinity;
            // This check runs before reduction. A nonzero multiple of N reduces to 0,
            // GetBitLength(0) is 0, the loop body never runs, and Infinity is returned too.
            if (k == BigInteger.Zero) return CurvePoint.Infinity;

            // Reduce scalar modulo order N
            k = Mod(k, _params.N);
            if (k < BigInteger.Zero) k += _params.N;

            // Result
            CurvePoint result = CurvePoint.Infinity;
            
            // Temporary base point
            CurvePoint temp = new CurvePoint(p.X, p.Y);
            
            // Ladder over the bits of k
            for (int i = GetBitLength(k) - 1; i >= 0; i--)
            {
                if (GetBit(k, i))
                {
                    result = Add(result, temp);
                    temp = Double(temp);
                }
                else
                {
                    temp = Add(result, temp);
                    result = Double(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Check if a point is on the curve
        /// </summary>
        public bool IsOnCurve(CurvePoint point)
        {
            // Infinity counts as on the curve. Verify and RecoverPublicKey reject it separately.
            if (point == null || point.IsInfinity) return true;
            
            // Left side: y² mod p
            BigInteger left = Mod(point.Y * point.Y, _params.P);
            
            // Right side: (x³ + ax + b) mod p
            BigInteger right = Mod(
                point.X * point.X * point.X + _params.A * point.X + _params.B,
                _params.P
            );
            
            return left == right;
        }

        /// <summary>
        /// Validate if point is a valid point on curve
        /// </summary>
        public bool ValidatePoint(CurvePoint point)
        {
            if (point == null) return false;
            if (point.IsInfinity) return true;
            // IsOnCurve reduces mod P, so x + P would also pass it. These range checks keep
            // coordinates canonical.
            if (point.X < BigInteger.Zero || point.X >= _params.P) return false;
            if (point.Y < BigInteger.Zero || point.Y >= _params.P) return false;
            if (!IsOnCurve(point)) return false;
            
            // Check if point has correct order
            CurvePoint orderCheck = ScalarMult(_params.N, point);
            if (!orderCheck.IsInfinity) return false;
            
            return true;
        }

        /// <summary>
        /// Modular exponentiation: baseVal^exponent mod modulus
        /// Handles modulus = 1 case
        /// </summary>
        public static BigInteger ModPow(BigInteger baseVal, BigInteger exponent, BigInteger modulus)
        {
            // Every value is congruent to 0 modulo 1.
            if (modulus == BigInteger.One) return BigInteger.Zero;
            return BigInteger.ModPow(baseVal, exponent, modulus);
        }

        /// <summary>
        /// Extended Euclidean Algorithm to find modular inverse
        /// Finds x such that (a * x) mod m = 1
        /// Throws if inverse does not exist (i.e., a is not invertible mod m)
        /// </summary>
        public static BigInteger ModInverse(BigInteger a, BigInteger m)
        {
            a = Mod(a, m);
            if (a < BigInteger.Zero) a += m;

            // Invariant: t * a ≡ r (mod m) for both pairs. For a = 3, m = 7: the loop ends with r
            // = 1 and t = -2, which becomes 5, and 3 * 5 = 15 ≡ 1.
            BigInteger t = BigInteger.Zero, r = m;
            BigInteger newT = BigInteger.One, newR = a;

            while (newR != BigInteger.Zero)
            {
                BigInteger quotient = r / newR;
                BigInteger temp = t - quotient * newT;
                t = newT;
                newT = temp;
                temp = r - quotient * newR;
                r = newR;
                newR = temp;
            }

            // Check if inverse exists (gcd must be 1)
            if (r > BigInteger.One)
                throw new ArithmeticException("Modular inverse does not exist");

            if (t < BigInteger.Zero) t += m;
            return t;
        }

        /// <summary>
        /// Square root modulo p (Tonelli-Shanks algorithm)
        /// Used for point decompression from x-coordinate
        /// </summary>
        public static BigInteger ModSqrt(BigInteger n, BigInteger p)
        {
            n = Mod(n, p);
            
            // Handle n = 0
            if (n == BigInteger.Zero) return BigInteger.Zero;
            
            // Check if n is a quadratic residue using Legendre symbol
            if (BigInteger.ModPow(n, (p - 1) / 2, p) != BigInteger.One)
                throw new ArithmeticException("No square root exists");

            // If p = 3 (mod 4), use simple formula
            if (Mod(p, new BigInteger(4)) == new BigInteger(3))
            {
                // For p = 7 and n = 2: 2^2 = 4, and 4^2 = 16 ≡ 2.
                return BigInteger.ModPow(n, (p + 1) / 4, p);
            }

            // Tonelli-Shanks algorithm
            BigInteger q = p - 1;
            int s = 0;
            
            // Factor out powers of 2 from p-1
            while (Mod(q, new BigInteger(2)) == BigInteger.Zero)
            {
                q /= 2;
                s++;
            }

            // Find a non-residue z
            BigInteger z = 2;
            // Needs p prime. A non-residue z gives z^((p-1)/2) = p - 1.
            while (BigInteger.ModPow(z, (p - 1) / 2, p) != (p - 1))
                z++;

            // Initialize
            BigInteger mVal = new BigInteger(s);
            BigInteger c = BigInteger.ModPow(z, q, p);
            BigInteger t = BigInteger.ModPow(n, q, p);
            BigInteger r = BigInteger.ModPow(n, (q + 1) / 2, p);

            // Main loop
            while (true)
            {
                // t = n^q is nonzero here because n = 0 already returned.
                if (t == BigInteger.Zero) return BigInteger.Zero;
                if (t == BigInteger.One) return r;

                // Find least i such that t^(2^i) = 1 (mod p)
                BigInteger i = BigInteger.One;
                BigInteger temp = Mod(t * t, p);
                
                while (temp != BigInteger.One)
                {
                    temp = Mod(temp * temp, p);
                    i++;
                    // Safety check to prevent infinite loop
                    if (i == mVal)
                        throw new ArithmeticException("No square root found");
                }

                // Calculate b = c^(2^(m-i-1)) mod p
                BigInteger b = c;
                // This performs m - i - 1 squarings, so b = c^(2^(m-i-1)).
                for (BigInteger j = BigInteger.Zero; j < mVal - i - BigInteger.One; j++)
                {
                    b = Mod(b * b, p);
                }

                // Update variables
                mVal = i;
                c = Mod(b * b, p);
                t = Mod(t * c, p);
                r = Mod(r * b, p);
            }
        }

        /// <summary>
        /// Compress an elliptic curve point to 33-byte compressed format
        /// </summary>
        public byte[] CompressPoint(CurvePoint point)
        {
            if (point == null || point.IsInfinity)
                return new byte[1]; // Just the prefix for infinity point
            
            // ToByteArray is little-endian, so x is stored least significant byte first. Values
            // below 2^256 fit in 32 bytes. A 33rd byte appears only as a zero sign byte, and Min
            // drops it. Shorter arrays leave zero high-order bytes at the end.
            byte[] x = point.X.ToByteArray();
            byte[] result = new byte[33]; // 1 byte prefix + 32 bytes for x

            // Set y-coordinate parity: 2 for even, 3 for odd
            result[0] = point.Y.IsEven ? (byte)0x02 : (byte)0x03;
            
            // Copy x coordinate to result buffer (padded to 32 bytes)
            int xLength = Math.Min(x.Length, 32);
            Buffer.BlockCopy(x, 0, result, 1, xLength);
            
            return result;
        }

        /// <summary>
        /// Decompress a 33-byte compressed point back to full coordinates
        /// </summary>
        public CurvePoint DecompressPoint(byte[] compressed)
        {
            if (compressed == null || compressed.Length == 0)
                throw new ArgumentException("Invalid compressed point");

            // Point at infinity
            if (compressed[0] == 0x00)
                return CurvePoint.Infinity;

            if (compressed.Length != 33)
                throw new ArgumentException("Compressed point must be 33 bytes");

            // Any prefix other than 0x02 (and 0x00, handled above) selects the odd root.
            bool isEven = compressed[0] == 0x02;
            
            // Extract x coordinate (remove prefix byte, keep a zero sign byte)
            byte[] xBytes = new byte[compressed.Length];
            Buffer.BlockCopy(compressed, 1, xBytes, 0, compressed.Length - 1);
            
            BigInteger x = new BigInteger(xBytes);
            if (x < BigInteger.Zero) x += _params.P;

            // Calculate y² = x³ + ax + b mod p
            BigInteger y2 = Mod(x * x * x + _params.A * x + _params.B, _params.P);
            
            // Calculate y = sqrt(y²) using Tonelli-Shanks
            BigInteger y = ModSqrt(y2, _params.P);
            
            // Adjust for correct parity
            if (y.IsEven != isEven)
                y = _params.P - y;

            var point = new CurvePoint(x, y);
            
            // Validate the point is on the curve
            if (!IsOnCurve(point))
                throw new CryptographicException("Decompressed point is not on curve");

            return point;
        }

        /// <summary>
        /// Serialize point to 65-byte binary format (prefix + 2 × 32 bytes for x,y coordinates)
        /// </summary>
        public byte[] SerializePoint(CurvePoint point)
        {
            if (point == null || point.IsInfinity)
                return new byte[] { 0x04, 0x00 }; // Infinity marker

            byte[] xBytes = point.X.ToByteArray();
            byte[] yBytes = point.Y.ToByteArray();
            
            byte[] result = new byte[65]; // 1 prefix + 32 x + 32 y
            result[0] = 0x04; // Uncompressed point marker
            
            // Copy x bytes (little-endian, pad to 32)
            int xLength = Math.Min(xBytes.Length, 32);
            Buffer.BlockCopy(xBytes, 0, result, 1, xLength);
            
            // Copy y bytes (little-endian, pad to 32)  
            int yLength = Math.Min(yBytes.Length, 32);
            Buffer.BlockCopy(yBytes, 0, result, 33, yLength);
            
            return result;
        }

        /// <summary>
        /// Deserialize point from 65-byte binary format or compressed format
        /// </summary>
        public CurvePoint DeserializePoint(byte[] data)
        {
            if (data == null || data.Length < 2)
                throw new ArgumentException("Invalid point data");

            // Point at infinity
            if (data[0] == 0x04 && data[1] == 0x00 && data.Length == 2)
                return CurvePoint.Infinity;

            // Compressed point
            if ((data[0] == 0x02 || data[0] == 0x03))
                return DecompressPoint(data);

            // Uncompressed point
            if (data[0] == 0x04 && data.Length == 65)
            {
                // The 33rd byte stays zero so each coordinate is read as a non-negative
                // little-endian value.
                byte[] xBytes = new byte[33];
                byte[] yBytes = new byte[33];
                
                Buffer.BlockCopy(data, 1, xBytes, 0, 32);
                Buffer.BlockCopy(data, 33, yBytes, 0, 32);

                BigInteger x = new BigInteger(xBytes);
                BigInteger y = new BigInteger(yBytes);

                if (x < BigInteger.Zero) x += _params.P;
                if (y < BigInteger.Zero) y += _params.P;

                var point = new CurvePoint(x, y);
                
                if (!IsOnCurve(point))
                    throw new CryptographicException("Deserialized point not on curve");

                return point;
            }

            throw new ArgumentException("Unknown point format");
        }

        /// <summary>
        /// Generate a secure key pair using cryptographically random private key
        /// </summary>
        public CryptoKeyPair GenerateKeyPair()
        {
            BigInteger privateKey;
            byte[] privateBytes = new byte[32];
            
            // Generate cryptographically random private key
            using (var rng = new RNGCryptoServiceProvider())
            {
                do
                {
                    rng.GetBytes(privateBytes);
                    // Clear the high bit so the value stays positive
                    privateBytes[31] &= 0x7F;
                    
                    privateKey = new BigInteger(privateBytes);
                } 
                while (privateKey <= BigInteger.One || privateKey >= _params.N - BigInteger.One);
            }

            // Calculate public key: P = privateKey * G
            CurvePoint publicPoint = ScalarMult(privateKey, _params.G);
            
            // Serialize public key using the uncompressed format
            byte[] publicKey = SerializePoint(publicPoint);

            // Generate the key pair
            var keyPair = new CryptoKeyPair
            {
                PrivateKey = privateBytes,
                PublicKey = publicKey,
                Algorithm = _params.Name,
                CreatedAt = DateTime.UtcNow
            };

            // Compute fingerprint using the hash chain
            keyPair.ComputeFingerprint(data => _hasher.Hash(data));

            return keyPair;
        }

        /// <summary>
        /// Sign a message using ECDSA with a random nonce
        /// </summary>
        public byte[] Sign(byte[] message, byte[] privateKey)
        {
            if (message == null || privateKey == null)
                throw new ArgumentNullException();

            // Convert private key to BigInteger
            BigInteger d = new BigInteger(privateKey);
            if (d < BigInteger.Zero) d += _params.N;

            // Hash the message using Hash Chain
            byte[] hash = _hasher.Hash(message);
            BigInteger e = new BigInteger(hash);
            // The hash is read little-endian as two's complement, and e ends up in [0, N).
            if (e < BigInteger.Zero) e += _params.N;
            e = Mod(e, _params.N);

            // Generate secure random nonce (k) for ECDSA
            BigInteger k = BigInteger.Zero;
            BigInteger r = BigInteger.Zero;
            BigInteger s = BigInteger.Zero;

            do
            {
                // Generate cryptographically random nonce
                byte[] nonceBytes = new byte[32];
                using (var rng = new RNGCryptoServiceProvider())
                {
                    do
                    {
                        rng.GetBytes(nonceBytes);
                        k = new BigInteger(nonceBytes);
                        // A negative two's complement read is shifted by 2^256, so k equals the 32
                        // bytes taken as an unsigned little-endian number.
                        if (k < BigInteger.Zero) k += BigInteger.Pow(2, 256);
                    } 
                    while (k <= BigInteger.One || k >= _params.N - BigInteger.One);
                }

                // Compute r = (k * G).x mod n
                CurvePoint kG = ScalarMult(k, _params.G);
                r = Mod(kG.X, _params.N);

                // Loop passes only run while s is zero, so continue always leads to another pass
                // with a fresh nonce.
                if (r == BigInteger.Zero) continue; // Avoid division by zero

                // Compute s = k^-1 * (e + r * d) mod n
                s = Mod(ModInverse(k, _params.N) * (e + r * d), _params.N);

                // Clear nonce from memory for security
                Array.Clear(nonceBytes, 0, nonceBytes.Length);
            } while (s == BigInteger.Zero);

            // Serialize signature to 64-byte format (32 bytes r + 32 bytes s)
            byte[] rBytes = r.ToByteArray();
            byte[] sBytes = s.ToByteArray();
            
            byte[] signature = new byte[64];
            int rLength = Math.Min(rBytes.Length, 32);
            int sLength = Math.Min(sBytes.Length, 32);
            
            // r and s are written little-endian into fixed 32-byte halves, which is the layout
            // Verify and RecoverPublicKey read back.
            Buffer.BlockCopy(rBytes, 0, signature, 0, rLength);
            Buffer.BlockCopy(sBytes, 0, signature, 32, sLength);
            
            return signature;
        }

        /// <summary>
        /// Verify ECDSA signature on a message using the public key
        /// </summary>
        public bool Verify(byte[] message, byte[] signature, CurvePoint publicKey)
        {
            if (message == null || signature == null || publicKey == null)
                return false;

            if (signature.Length != 64) return false;

            // Validate public key
            if (publicKey.IsInfinity || !IsOnCurve(publicKey)) return false;

            // Parse r and s from signature (64 bytes total)
            byte[] rBytes = new byte[33];
            byte[] sBytes = new byte[33];
            
            Buffer.BlockCopy(signature, 0, rBytes, 0, 32);
            Buffer.BlockCopy(signature, 32, sBytes, 0, 32);

            BigInteger r = new BigInteger(rBytes);
            BigInteger s = new BigInteger(sBytes);
            
            if (r < BigInteger.Zero) r += _params.N;
            if (s < BigInteger.Zero) s += _params.N;

            // Verify r and s are in valid range
            if (r <= BigInteger.Zero || r >= _params.N) return false;
            if (s <= BigInteger.Zero || s >= _params.N) return false;

            // Hash the message
            byte[] hash = _hasher.Hash(message);
            BigInteger e = new BigInteger(hash);
            if (e < BigInteger.Zero) e += _params.N;
            e = Mod(e, _params.N);

            // Compute u1 = e * s^-1 mod n and u2 = r * s^-1 mod n
            BigInteger sInv = ModInverse(s, _params.N);
            BigInteger u1 = Mod(e * sInv, _params.N);
            BigInteger u2 = Mod(r * sInv, _params.N);

            // Compute point = u1 * G + u2 * Q
            CurvePoint point1 = ScalarMult(u1, _params.G);
            CurvePoint point2 = ScalarMult(u2, publicKey);
            CurvePoint result = Add(point1, point2);

            // Check if result is at infinity (shouldn't happen with valid signature)
            if (result.IsInfinity) return false;

            // Verify r == (result.x mod n)
            BigInteger v = Mod(result.X, _params.N);
            return v == r;
        }

        /// <summary>
        /// Deterministic ECDSA signing for reproducible results
        /// </summary>
        public byte[] SignDeterministic(byte[] message, byte[] privateKey)
        {
            // Convert private key to BigInteger
            BigInteger d = new BigInteger(privateKey);
            if (d < BigInteger.Zero) d += _params.N;

            // Hash the message
            byte[] hash = _hasher.Hash(message);
            BigInteger e = new BigInteger(hash);
            if (e < BigInteger.Zero) e += _params.N;
            e = Mod(e, _params.N);

            // Generate deterministic nonce by hashing the private key and message hash
            byte[] combined = new byte[privateKey.Length + hash.Length];
            Buffer.BlockCopy(privateKey, 0, combined, 0, privateKey.Length);
            Buffer.BlockCopy(hash, 0, combined, privateKey.Length, hash.Length);
            byte[] nonceHash = _hasher.Hash(combined);

            BigInteger k = new BigInteger(nonceHash);
            if (k < BigInteger.Zero) k += _params.N;
            // Mod by N-2 gives [0, N-3], and adding one gives [1, N-2]. For example k = N-2 maps
            // to 1, and k = N-3 maps to N-2.
            k = Mod(k, _params.N - 2) + 1; // Ensure k is in [1, N-2]

            // Compute r = (k * G).x mod n
            CurvePoint kG = ScalarMult(k, _params.G);
            BigInteger r = Mod(kG.X, _params.N);

            // Compute s = k^-1 * (e + r * d) mod n
            BigInteger sInv = ModInverse(k, _params.N);
            BigInteger s = Mod(sInv * (e + r * d), _params.N);

            // Serialize signature
            byte[] rBytes = r.ToByteArray();
            byte[] sBytes = s.ToByteArray();
            
            byte[] signature = new byte[64];
            int rLength = Math.Min(rBytes.Length, 32);
            int sLength = Math.Min(sBytes.Length, 32);
            
            Buffer.BlockCopy(rBytes, 0, signature, 0, rLength);
            Buffer.BlockCopy(sBytes, 0, signature, 32, sLength);

            // Clear sensitive temporary data
            Array.Clear(combined, 0, combined.Length);
            Array.Clear(nonceHash, 0, nonceHash.Length);

            return signature;
        }

        /// <summary>
        /// Recover public key from signature and message (like Bitcoin's recoverable signatures)
        /// Uses the recovery ID to determine which of the possible points to use
        /// </summary>
        public CurvePoint RecoverPublicKey(byte[] message, byte[] signature, int recoveryId)
        {
            // Malformed input yields null rather than an exception.
            if (signature.Length != 64) return null;

            // Parse r and s from signature (64 bytes total)
            byte[] rBytes = new byte[33];
            byte[] sBytes = new byte[33];
            
            Buffer.BlockCopy(signature, 0, rBytes, 0, 32);
            Buffer.BlockCopy(signature, 32, sBytes, 0, 32);

            BigInteger r = new BigInteger(rBytes);
            BigInteger s = new BigInteger(sBytes);
            
            if (r < BigInteger.Zero) r += _params.N;
            if (s < BigInteger.Zero) s += _params.N;

            // Calculate R' as r, or r + n when recoveryId >= 2
            BigInteger rPrime = r;
            // Bit 1 of recoveryId chooses whether R's x is r or r + n.
            if (recoveryId >= 2)
                rPrime += _params.N;

            // The x coordinate of R' must be within the field
            if (rPrime >= _params.P) return null;

            // Calculate y coordinate of R'
            BigInteger ySquared = Mod(rPrime * rPrime * rPrime + _params.A * rPrime + _params.B, _params.P);
            BigInteger y;
            
            // Safely attempt square root, handle failure gracefully
            try
            {
                y = ModSqrt(ySquared, _params.P);
            }
            catch
            {
                // ModSqrt throws when ySquared is a non-residue, meaning no point has this x.
                return null; // Invalid R' if square root doesn't exist
            }

            // Adjust parity based on recovery ID
            if (y.IsEven == ((recoveryId & 1) == 1))
                y = _params.P - y;

            CurvePoint R = new CurvePoint(rPrime, y);
            if (!IsOnCurve(R)) return null;

            // Hash the message
            byte[] hash = _hasher.Hash(message);
            BigInteger e = new BigInteger(hash);
            if (e < BigInteger.Zero) e += _params.N;
            e = Mod(e, _params.N);

            // Recover the public key using the formula:
            // Q = r⁻¹ * (s*R - e*G)
            BigInteger rInv = ModInverse(r, _params.N);
            // Q = r⁻¹(sR - eG) is computed as u1*G + u2*R with u1 = -e/r and u2 = s/r mod n.
            BigInteger u1 = Mod(-e * rInv, _params.N);
            if (u1 < BigInteger.Zero) u1 += _params.N;
            BigInteger u2 = Mod(s * rInv, _params.N);

            CurvePoint recoveredPoint = Add(ScalarMult(u1, _params.G), ScalarMult(u2, R));
            if (recoveredPoint.IsInfinity) return null;

            // Verify the recovered point is on the curve
            if (!IsOnCurve(recoveredPoint)) return null;

            return recoveredPoint;
        }

        // Helper methods for modular arithmetic
        private static BigInteger Mod(BigInteger a, BigInteger m)
        {
            // C# % keeps the sign of the dividend (-3 % 7 is -3), so m is added back. For a
            // positive m the result is always in [0, m).
            BigInteger result = a % m;
            if (result < BigInteger.Zero) result += m;
            return result;
        }
        
        /// <summary>
        /// ToByteArray is little-endian two's complement, so the last byte is the most significant
        /// and may be a zero sign byte. For 255 the bytes are {0xFF, 0x00}, giving 8 + 0 = 8 bits;
        /// for 256 they are {0x00, 0x01}, giving 8 + 1 = 9. Zero gives 0.
        /// </summary>
        private static int GetBitLength(BigInteger value)
        {
            byte[] bytes = value.ToByteArray();
            int bitLength = (bytes.Length - 1) * 8;
            byte lastByte = bytes[bytes.Length - 1];
            
            while (lastByte > 0)
            {
                bitLength++;
                lastByte >>= 1;
            }
            
            return bitLength;
        }
        
        private static bool GetBit(BigInteger value, int index)
        {
            // Shift binds tighter than &, so this reads as (value >> index) & 1.
            return (value >> index & BigInteger.One) == BigInteger.One;
        }

        /// <summary>
        /// Compute the sum of several scalar multiplications (multiscalar multiplication)
        /// </summary>
        public CurvePoint MultiScalarMult(BigInteger[] scalars, CurvePoint[] points)
        {
            // Empty arrays return Infinity.
            if (scalars.Length != points.Length)
                throw new ArgumentException("Scalars and points must have same length");

            CurvePoint result = CurvePoint.Infinity;
            
            for (int i = 0; i < scalars.Length; i++)
            {
                CurvePoint term = ScalarMult(scalars[i], points[i]);
                result = Add(result, term);
            }

            return result;
        }

        /// <summary>
        /// Hash a message to a scalar (for use in signatures and VRF)
        /// </summary>
        public BigInteger HashToScalar(byte[] data)
        {
            byte[] hash = _hasher.Hash(data);
            BigInteger result = new BigInteger(hash);
            if (result < BigInteger.Zero) result += _params.N;
            return Mod(result, _params.N);
        }

        /// <summary>
        /// Hash arbitrary data to a curve point (for VRF)
        /// </summary>
        public CurvePoint HashToPoint(byte[] data)
        {
            // Simple try-and-increment method
            for (int i = 0; i < 1000; i++)
            {
                byte[] tryData = new byte[data.Length + 4];
                Buffer.BlockCopy(data, 0, tryData, 0, data.Length);
                // The counter is appended in machine byte order, so each attempt hashes a distinct
                // input.
                Buffer.BlockCopy(BitConverter.GetBytes(i), 0, tryData, data.Length, 4);

                byte[] hash = _hasher.Hash(tryData);
                BigInteger x = new BigInteger(hash);
                if (x < BigInteger.Zero) x += _params.P;
                x = Mod(x, _params.P);

                // Calculate y = sqrt(x³ + ax + b) mod p
                BigInteger y2 = Mod(x * x * x + _params.A * x + _params.B, _params.P);
                
                // Non-residues are skipped before ModSqrt, which would throw. y2 = 0 also fails
                // this test, since 0 raised to any positive power is 0.
                if (BigInteger.ModPow(y2, (_params.P - 1) / 2, _params.P) == BigInteger.One)
                {
                    BigInteger y = ModSqrt(y2, _params.P);
                    
                    var point = new CurvePoint(x, y);

                    // Clear cofactor to get point in the correct subgroup
                    CurvePoint cleared = ScalarMult(_params.Cofactor, point);
                    
                    if (!cleared.IsInfinity)
                        return cleared;
                }
            }

            // Thrown only after all 1000 counters fail.
            throw new CryptographicException("Failed to hash to curve point");
        }
    }
}
