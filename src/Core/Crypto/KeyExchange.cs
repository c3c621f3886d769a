/*
 * Performs elliptic-curve key agreement and turns its results into channel keys. GenerateEphemeral
 * makes a scalar and its public point, and ComputeSharedSecret multiplies a private scalar by a
 * peer point and hashes the x-coordinate. TripleDH, X3DH and PerformDHRatchetStep build on
 * ComputeSharedSecret and pass the combined secrets to the key-derivation object. EstablishChannel
 * runs a shared secret through DeriveSessionKeys and further expansions to fill a ChannelState.
 * RatchetChannelKeys and PerformDHRatchetStep later replace that state's keys in place. The curve,
 * hasher and derivation objects are built once per instance and shared by every method.
 */
using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core.Crypto
{
    public class KeyExchange
    {
        private readonly EllipticCurve _curve;
        /// <summary>
        /// Shared by ComputeSharedSecret, which hashes each x-coordinate, and RatchetChannelKeys,
        /// which runs the HMAC steps.
        /// </summary>
        private readonly HashChain _hasher;
        private readonly KeyDerivation _kdf;

        public KeyExchange()
        {
            _curve = new EllipticCurve();
            _hasher = new HashChain(new byte[32]);
            _kdf = new KeyDerivation();
        }

        /// <summary>
        /// Lets the caller supply the curve, while the hasher and derivation objects are built as
        /// in the default constructor. A null curve is stored as given and only fails, with a
        /// NullReferenceException, when a method first uses it.
        /// </summary>
        public KeyExchange(EllipticCurve curve)
        {
            _curve = curve;
            _hasher = new HashChain(new byte[32]);
            _kdf = new KeyDerivation();
        }

        /// <summary>
        /// Draws 32 random bytes until they form an acceptable scalar k, then returns the public
        /// point k·G together with k.
        /// </summary>
        public Tuple<CurvePoint, BigInteger> GenerateEphemeral()
        {
            BigInteger privateKey;
            byte[] rndBytes = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                // Rejection sampling: any candidate that is 1 or less, or N-1 or more, is
                // discarded and redrawn, so the kept scalar lies in 2 .. N-2.
                do
                {
                    rng.GetBytes(rndBytes);
                    // BigInteger reads the bytes as little-endian two's complement. Clearing the
                    // top bit of the last byte keeps the value non-negative, in 0 .. 2^255-1.
                    rndBytes[31] &= 0x7F;
                    privateKey = new BigInteger(rndBytes);
                } while (privateKey <= BigInteger.One || privateKey >= _curve.Parameters.N - 1);
            }
            CurvePoint publicKey = _curve.ScalarMult(privateKey, _curve.Parameters.G);
            // Only the byte buffer is cleared here; the scalar itself is handed back inside the
            // returned tuple.
            Array.Clear(rndBytes, 0, rndBytes.Length);

            return Tuple.Create(publicKey, privateKey);
        }

        /// <summary>
        /// Validates the peer point, multiplies it by our scalar and returns a hash of the result's
        /// x-coordinate. TripleDH, X3DH and PerformDHRatchetStep get every pairwise secret through
        /// this method, so they inherit its exceptions.
        /// </summary>
        public byte[] ComputeSharedSecret(BigInteger myPrivate, CurvePoint theirPublic)
        {
            if (!_curve.IsOnCurve(theirPublic))
            {
                throw new CryptographicException("Invalid public key point");
            }

            // This runs after IsOnCurve, so the infinity point is rejected whatever IsOnCurve
            // returns for it.
            if (theirPublic.IsInfinity)
            {
                throw new CryptographicException("Public key is point at infinity");
            }

            var sharedPoint = _curve.ScalarMult(myPrivate, theirPublic);

            // The infinity point has no x-coordinate to take, so it is refused instead of hashed.
            if (sharedPoint.IsInfinity)
            {
                throw new CryptographicException("Shared secret is point at infinity");
            }

            // Shared secret is the x-coordinate of the shared point, hashed
            byte[] sharedBytes = sharedPoint.X.ToByteArray();
            // x goes into a fixed 32-byte buffer. A shorter array is zero-padded at the high end,
            // and a longer one keeps only its first 32 bytes. ToByteArray is little-endian and
            // adds a zero sign byte when the top bit is set, so such a 32-byte x yields 33 bytes
            // and the copy keeps bytes 0-31.
            byte[] output = new byte[32];
            int len = Math.Min(sharedBytes.Length, 32);
            Buffer.BlockCopy(sharedBytes, 0, output, 0, len);

            // Callers get the hash of the padded buffer, not the raw x; both temporary buffers are
            // wiped right after.
            byte[] hashed = _hasher.Hash(output);
            Array.Clear(output, 0, output.Length);
            Array.Clear(sharedBytes, 0, sharedBytes.Length);

            return hashed;
        }

        /// <summary>
        /// Extracts a pseudo-random key from the secret, with the context as salt. It then expands
        /// that key three times, each with its own label before the context, giving an encryption
        /// key, a MAC key and an IV of 32 bytes each. A null secret or one under 32 bytes throws,
        /// and a null context counts as empty.
        /// </summary>
        public Tuple<byte[], byte[], byte[]> DeriveSessionKeys(byte[] sharedSecret, byte[] context)
        {
            if (sharedSecret == null || sharedSecret.Length < 32)
            {
                throw new ArgumentException("Shared secret must be at least 32 bytes");
            }

            byte[] prk = _kdf.Extract(context ?? new byte[0], sharedSecret);

            // The distinct label prefixes keep the three expansions apart even though they share
            // prk and context.
            byte[] encInfo = CombineBytes(
                Encoding.UTF8.GetBytes("quarivio-enc-key"),
                context ?? new byte[0]
            );
            byte[] encryptionKey = _kdf.Expand(prk, encInfo, 32);

            byte[] macInfo = CombineBytes(
                Encoding.UTF8.GetBytes("quarivio-mac-key"),
                context ?? new byte[0]
            );
            byte[] macKey = _kdf.Expand(prk, macInfo, 32);

            byte[] ivInfo = CombineBytes(
                Encoding.UTF8.GetBytes("quarivio-iv"),
                context ?? new byte[0]
            );
            byte[] iv = _kdf.Expand(prk, ivInfo, 32);

            // Only prk is wiped; the three returned arrays belong to the caller.
            Array.Clear(prk, 0, prk.Length);

            return Tuple.Create(encryptionKey, macKey, iv);
        }

        /// <summary>
        /// Validates both peer points and computes three secrets: our identity with their
        /// ephemeral, our ephemeral with their identity, and ephemeral with ephemeral. It orders
        /// the first two, concatenates all three and extracts one key under a fixed label.
        /// </summary>
        public byte[] TripleDH(
            BigInteger myIdentityPriv,
            BigInteger myEphemeralPriv,
            CurvePoint theirIdentityPub,
            CurvePoint theirEphemeralPub)
        {
            // ComputeSharedSecret would also reject these points; checking here first makes the
            // message say which of the two keys failed.
            if (!_curve.IsOnCurve(theirIdentityPub))
            {
                throw new CryptographicException("Invalid identity public key");
            }
            if (!_curve.IsOnCurve(theirEphemeralPub))
            {
                throw new CryptographicException("Invalid ephemeral public key");
            }

            byte[] dh1 = ComputeSharedSecret(myIdentityPriv, theirEphemeralPub);
            byte[] dh2 = ComputeSharedSecret(myEphemeralPriv, theirIdentityPub);
            byte[] dh3 = ComputeSharedSecret(myEphemeralPriv, theirEphemeralPub);

            // Order the identity/ephemeral secrets by identity public key so both peers agree
            if (_curve.SerializePoint(_curve.ScalarMult(myIdentityPriv, _curve.Parameters.G)).AsSpan()
                    .SequenceCompareTo(_curve.SerializePoint(theirIdentityPub)) > 0)
            {
                // Each peer's dh1 equals the other's dh2, for example idA·ephB on one side and
                // ephB·idA on the other. Only the peer whose recomputed identity serializes higher
                // swaps, so both end with the same dh1 and dh2.
                byte[] tmp = dh1;
                dh1 = dh2;
                dh2 = tmp;
            }

            // Layout is dh1 || dh2 || dh3; the buffer and all three parts are wiped after
            // extraction.
            byte[] combined = new byte[dh1.Length + dh2.Length + dh3.Length];
            Buffer.BlockCopy(dh1, 0, combined, 0, dh1.Length);
            Buffer.BlockCopy(dh2, 0, combined, dh1.Length, dh2.Length);
            Buffer.BlockCopy(dh3, 0, combined, dh1.Length + dh2.Length, dh3.Length);

            byte[] result = _kdf.Extract(
                Encoding.UTF8.GetBytes("quarivio-3dh-v1"),
                combined
            );

            Array.Clear(dh1, 0, dh1.Length);
            Array.Clear(dh2, 0, dh2.Length);
            Array.Clear(dh3, 0, dh3.Length);
            Array.Clear(combined, 0, combined.Length);

            return result;
        }

        /// <summary>
        /// Picks four pairwise secrets by role, places a 32-byte block of 0xFF in front of them,
        /// concatenates everything and extracts with a new 32-byte array as salt.
        /// </summary>
        public byte[] X3DH(
            BigInteger myIdentityPriv,
            BigInteger mySignedPreKeyPriv,
            BigInteger myOneTimePreKeyPriv,
            BigInteger myEphemeralPriv,
            CurvePoint theirIdentityPub,
            CurvePoint theirEphemeralPub,
            CurvePoint theirSignedPreKeyPub,
            bool isInitiator)
        {
            byte[] dh1, dh2, dh3, dh4;

            if (isInitiator)
            {
                dh1 = ComputeSharedSecret(myIdentityPriv, theirEphemeralPub);
                dh2 = ComputeSharedSecret(myEphemeralPriv, theirIdentityPub);
                dh3 = ComputeSharedSecret(myEphemeralPriv, theirEphemeralPub);
                dh4 = ComputeSharedSecret(myEphemeralPriv, theirSignedPreKeyPub);
            }
            else
            {
                dh1 = ComputeSharedSecret(myEphemeralPriv, theirIdentityPub);
                dh2 = ComputeSharedSecret(myIdentityPriv, theirEphemeralPub);
                dh3 = ComputeSharedSecret(myEphemeralPriv, theirEphemeralPub);
                dh4 = ComputeSharedSecret(mySignedPreKeyPriv, theirEphemeralPub);
            }

            // F takes the first 32 bytes of the input key material, ahead of all four DH outputs.
            byte[] F = new byte[32];
            for (int i = 0; i < 32; i++)
            {
                F[i] = 0xFF;
            }

            // Total length is 32 plus the four outputs. offset advances by each part's own length,
            // so the parts pack without gaps even if their lengths differ.
            byte[] inputKeyMaterial = new byte[F.Length + dh1.Length + dh2.Length + dh3.Length + dh4.Length];
            Buffer.BlockCopy(F, 0, inputKeyMaterial, 0, F.Length);
            int offset = F.Length;
            Buffer.BlockCopy(dh1, 0, inputKeyMaterial, offset, dh1.Length);
            offset += dh1.Length;
            Buffer.BlockCopy(dh2, 0, inputKeyMaterial, offset, dh2.Length);
            offset += dh2.Length;
            Buffer.BlockCopy(dh3, 0, inputKeyMaterial, offset, dh3.Length);
            offset += dh3.Length;
            Buffer.BlockCopy(dh4, 0, inputKeyMaterial, offset, dh4.Length);

            byte[] salt = new byte[32];
            byte[] result = _kdf.Extract(salt, inputKeyMaterial);

            // All four secrets and the concatenated material are wiped; only the extracted result
            // leaves the method.
            Array.Clear(dh1, 0, dh1.Length);
            Array.Clear(dh2, 0, dh2.Length);
            Array.Clear(dh3, 0, dh3.Length);
            Array.Clear(dh4, 0, dh4.Length);
            Array.Clear(inputKeyMaterial, 0, inputKeyMaterial.Length);

            return result;
        }

        /// <summary>
        /// Builds a context from a fixed label and both identities, then derives the session keys,
        /// a chain key and 64 bytes of nonce material from the shared secret. The initiator sends
        /// with the encryption key and the first nonce half. The responder sends with the MAC key
        /// and the second half, so each side's send pair is the other's receive pair.
        /// </summary>
        public ChannelState EstablishChannel(
            byte[] sharedSecret,
            byte[] initiatorIdentity,
            byte[] responderIdentity,
            bool isInitiator)
        {
            // Null identities become empty arrays; the label and identities are joined in the
            // order label, initiator, responder.
            byte[] context = CombineBytes(
                Encoding.UTF8.GetBytes("quarivio-channel-v1"),
                initiatorIdentity ?? new byte[0],
                responderIdentity ?? new byte[0]
            );

            var keys = DeriveSessionKeys(sharedSecret, context);

            byte[] chainKeyInfo = CombineBytes(
                Encoding.UTF8.GetBytes("quarivio-chain-key"),
                context
            );
            // Chain key: Extract with an empty salt, then Expand with the chain label plus the
            // context to 32 bytes.
            byte[] chainKey = _kdf.Expand(_kdf.Extract(new byte[0], sharedSecret), chainKeyInfo, 32);

            // Derive separate, non-overlapping nonce bases for the initiator's and the responder's sends
            byte[] nonceMaterial = _kdf.Expand(
                _kdf.Extract(new byte[0], sharedSecret),
                Encoding.UTF8.GetBytes("quarivio-nonce-base"),
                64
            );
            // Bytes 0-31 become the initiator-send nonce and bytes 32-63 the responder-send nonce.
            byte[] sendNonce = new byte[32];
            byte[] receiveNonce = new byte[32];
            Buffer.BlockCopy(nonceMaterial, 0, sendNonce, 0, 32);
            Buffer.BlockCopy(nonceMaterial, 32, receiveNonce, 0, 32);

            // Both counters start at 0 and both timestamps take the current UTC time.
            ChannelState state = new ChannelState
            {
                SendKey = isInitiator ? keys.Item1 : keys.Item2,
                ReceiveKey = isInitiator ? keys.Item2 : keys.Item1,
                SendNonce = isInitiator ? sendNonce : receiveNonce,
                ReceiveNonce = isInitiator ? receiveNonce : sendNonce,
                SendCounter = 0,
                ReceiveCounter = 0,
                IsEstablished = true,
                EstablishedAt = DateTime.UtcNow,
                LastRotation = DateTime.UtcNow,
                ChainKey = chainKey
            };

            // context was only needed for derivation, so it is wiped along with the nonce
            // material. The two nonce halves live on in the state.
            Array.Clear(nonceMaterial, 0, nonceMaterial.Length);
            Array.Clear(context, 0, context.Length);

            return state;
        }

        /// <summary>
        /// Advances the chain key by an HMAC with a fixed label. It then derives new send and
        /// receive keys from it, each bound to a direction label chosen by role and to the current
        /// counter. The counters are read but not changed here. An unestablished or null channel
        /// throws before anything changes.
        /// </summary>
        public void RatchetChannelKeys(ChannelState channel, bool isInitiator)
        {
            if (channel == null || !channel.IsEstablished)
            {
                throw new InvalidOperationException("Channel not established");
            }

            byte[] currentChainKey = channel.ChainKey;

            byte[] newChainKey = _hasher.HMAC(
                currentChainKey,
                Encoding.UTF8.GetBytes("quarivio-ratchet-chain")
            );

            // The initiator derives its send key from the send label and the responder derives its
            // receive key from the same label. When their counters agree, one side's send key
            // equals the other's receive key. BitConverter output follows the counter's type and
            // the machine byte order.
            byte[] newSendKey = _hasher.HMAC(newChainKey,
                CombineBytes(
                    Encoding.UTF8.GetBytes(isInitiator ? "quarivio-ratchet-send" : "quarivio-ratchet-recv"),
                    BitConverter.GetBytes(channel.SendCounter)
                )
            );

            byte[] newReceiveKey = _hasher.HMAC(newChainKey,
                CombineBytes(
                    Encoding.UTF8.GetBytes(isInitiator ? "quarivio-ratchet-recv" : "quarivio-ratchet-send"),
                    BitConverter.GetBytes(channel.ReceiveCounter)
                )
            );

            byte[] oldSendKey = channel.SendKey;
            byte[] oldReceiveKey = channel.ReceiveKey;
            byte[] oldChainKey = currentChainKey;

            channel.SendKey = newSendKey;
            channel.ReceiveKey = newReceiveKey;
            channel.ChainKey = newChainKey;
            channel.LastRotation = DateTime.UtcNow;

            // The old arrays are cleared only after the state points at the new ones, and
            // currentChainKey has already fed the new chain key. The null checks cover a state
            // whose keys were never set.
            if (oldSendKey != null)
            {
                Array.Clear(oldSendKey, 0, oldSendKey.Length);
            }
            if (oldReceiveKey != null)
            {
                Array.Clear(oldReceiveKey, 0, oldReceiveKey.Length);
            }
            if (oldChainKey != null)
            {
                Array.Clear(oldChainKey, 0, oldChainKey.Length);
            }
        }

        /// <summary>
        /// Performs a DH ratchet step with the peer's new ephemeral public key,
        /// replaces the channel keys and resets the counters.
        /// </summary>
        public byte[] PerformDHRatchetStep(
            ChannelState channel,
            BigInteger myNewPrivate,
            CurvePoint theirNewPublic,
            bool isInitiator)
        {
            // ComputeSharedSecret validates the peer point and throws before any channel field is
            // touched.
            byte[] dhOutput = ComputeSharedSecret(myNewPrivate, theirNewPublic);

            // CombineBytes copies the old chain key into rootInput, so the new root depends on
            // both the previous chain and the fresh exchange.
            byte[] rootInput = CombineBytes(
                channel.ChainKey,
                dhOutput
            );

            byte[] rootKey = _kdf.Extract(
                Encoding.UTF8.GetBytes("quarivio-dh-ratchet"),
                rootInput
            );

            // Send and receive labels swap by role, so the initiator's send key matches the
            // responder's receive key.
            byte[] newSendKey = _kdf.Expand(rootKey,
                Encoding.UTF8.GetBytes(isInitiator ? "quarivio-dh-send" : "quarivio-dh-recv"), 32);
            byte[] newReceiveKey = _kdf.Expand(rootKey,
                Encoding.UTF8.GetBytes(isInitiator ? "quarivio-dh-recv" : "quarivio-dh-send"), 32);

            // rootKey was already computed from the copy in rootInput, so wiping the old chain key
            // here does not affect the new keys.
            if (channel.SendKey != null)
            {
                Array.Clear(channel.SendKey, 0, channel.SendKey.Length);
            }
            if (channel.ReceiveKey != null)
            {
                Array.Clear(channel.ReceiveKey, 0, channel.ReceiveKey.Length);
            }
            if (channel.ChainKey != null)
            {
                Array.Clear(channel.ChainKey, 0, channel.ChainKey.Length);
            }

            channel.SendKey = newSendKey;
            channel.ReceiveKey = newReceiveKey;
            // rootKey becomes the next chain key, so later RatchetChannelKeys or DH steps build on
            // it.
            channel.ChainKey = rootKey;
            channel.SendCounter = 0;
            channel.ReceiveCounter = 0;
            channel.LastRotation = DateTime.UtcNow;

            Array.Clear(dhOutput, 0, dhOutput.Length);
            Array.Clear(rootInput, 0, rootInput.Length);

            // Return our new ephemeral public key to send to the peer
            var myEphemeralPub = _curve.ScalarMult(myNewPrivate, _curve.Parameters.G);
            // The public point is recomputed from myNewPrivate and serialized for the peer.
            return _curve.SerializePoint(myEphemeralPub);
        }

        /// <summary>
        /// Concatenates the arrays in argument order into one new array; a null element throws when
        /// its Length is read. For example, "quarivio-enc-key" (16 bytes) plus a 3-byte context
        /// gives 19 bytes, with the context starting at offset 16.
        /// </summary>
        private byte[] CombineBytes(params byte[][] arrays)
        {
            int totalLength = 0;
            for (int i = 0; i < arrays.Length; i++)
            {
                totalLength += arrays[i].Length;
            }
            byte[] combined = new byte[totalLength];
            int offset = 0;
            for (int i = 0; i < arrays.Length; i++)
            {
                Buffer.BlockCopy(arrays[i], 0, combined, offset, arrays[i].Length);
                offset += arrays[i].Length;
            }
            return combined;
        }
    }
}
