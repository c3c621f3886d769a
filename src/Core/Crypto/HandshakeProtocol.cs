using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Implements a zero-knowledge proof based mutual authentication handshake protocol.
    /// Prevents MITM attacks by proving knowledge of private keys without revealing them.
    /// Uses a sigma protocol (commit-challenge-response) based on discrete logarithms.
    /// </summary>
    public class HandshakeProtocol : IDisposable
    {
        private readonly EllipticCurve _curve;
        private readonly HashChain _hasher;
        private readonly KeyExchange _keyExchange;
        private readonly KeyDerivation _kdf;

        private HandshakeRole _role;
        private HandshakeStep _step;
        private BigInteger _identityPrivateKey;
        private CurvePoint _identityPublicKey;
        private BigInteger _ephemeralPrivateKey;
        private CurvePoint _ephemeralPublicKey;
        private CurvePoint _peerEphemeralPublicKey;
        private CurvePoint _peerIdentityPublicKey;
        private bool _peerIdentityPreset;
        private byte[] _commitment;
        private byte[] _randomR;
        private byte[] _challenge;
        private byte[] _transcriptHash;
        private byte[] _sharedSecret;
        private int _sequenceNumber;
        private DateTime _startTime;
        private readonly long _maxHandshakeTimeMs;
        private bool _disposed;

        /// <summary>
        /// Gets the current handshake step.
        /// </summary>
        public HandshakeStep CurrentStep => _step;

        /// <summary>
        /// Gets the handshake role.
        /// </summary>
        public HandshakeRole Role => _role;

        /// <summary>
        /// Initializes a new instance of the <see cref="HandshakeProtocol"/> class.
        /// </summary>
        /// <param name="identityPrivateKey">This peer's long-term identity private key</param>
        /// <param name="identityPublicKey">This peer's long-term identity public key</param>
        /// <param name="role">The role in the handshake (Initiator or Responder)</param>
        public HandshakeProtocol(BigInteger identityPrivateKey, CurvePoint identityPublicKey, HandshakeRole role)
        {
            _curve = new EllipticCurve();
            _hasher = new HashChain(new byte[32]);
            _keyExchange = new KeyExchange(_curve);
            _kdf = new KeyDerivation();

            _identityPrivateKey = identityPrivateKey;
            _identityPublicKey = identityPublicKey;
            _role = role;
            _step = HandshakeStep.Initial;
            _sequenceNumber = 0;
            _startTime = DateTime.UtcNow;
            _maxHandshakeTimeMs = 30000; // 30 seconds max
            _transcriptHash = new byte[32];
            _disposed = false;
        }

        /// <summary>
        /// Initializes with a crypto key pair.
        /// </summary>
        public HandshakeProtocol(CryptoKeyPair identityKeyPair, HandshakeRole role)
        {
            _curve = new EllipticCurve();
            _hasher = new HashChain(new byte[32]);
            _keyExchange = new KeyExchange(_curve);
            _kdf = new KeyDerivation();

            _identityPrivateKey = new BigInteger(identityKeyPair.PrivateKey);
            if (_identityPrivateKey < BigInteger.Zero)
            {
                _identityPrivateKey += _curve.Parameters.N;
            }
            _identityPublicKey = _curve.DeserializePoint(identityKeyPair.PublicKey);
            _role = role;
            _step = HandshakeStep.Initial;
            _sequenceNumber = 0;
            _startTime = DateTime.UtcNow;
            _maxHandshakeTimeMs = 30000;
            _transcriptHash = new byte[32];
            _disposed = false;
        }

        /// <summary>
        /// Creates the initiator's hello message (Step 1).
        /// Sends ephemeral public key and commitment to identity.
        /// </summary>
        public HandshakeMessage CreateInitiatorHello()
        {
            if (_role != HandshakeRole.Initiator)
                throw new InvalidOperationException("Only initiator can create hello");

            if (_step != HandshakeStep.Initial)
                throw new InvalidOperationException("Invalid handshake state for hello");

            CheckTimeout();

            // Generate ephemeral key pair
            var ephemeral = _keyExchange.GenerateEphemeral();
            _ephemeralPublicKey = ephemeral.Item1;
            _ephemeralPrivateKey = ephemeral.Item2;

            // Generate random value for commitment
            _randomR = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(_randomR);
            }

            // Compute commitment: H(identity_public_x || randomR)
            // The responder recomputes it from our identity public key
            byte[] identityKeyBytes = _identityPublicKey.X.ToByteArray();
            byte[] commitmentInput = CombineBytes(identityKeyBytes, _randomR);
            _commitment = _hasher.Hash(commitmentInput);

            // Create hello message
            byte[] ephemeralBytes = _curve.SerializePoint(_ephemeralPublicKey);
            byte[] identityPublicKeyBytes = _curve.SerializePoint(_identityPublicKey);

            var hello = new HandshakeMessage
            {
                Step = 1,
                EphemeralPublicKey = ephemeralBytes,
                Commitment = _commitment,
                Payload = identityPublicKeyBytes, // Send our identity public key
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SequenceNumber = _sequenceNumber++
            };

            // Update transcript
            UpdateTranscript(hello);

            // Clear sensitive data after use
            Array.Clear(identityKeyBytes, 0, identityKeyBytes.Length);
            Array.Clear(commitmentInput, 0, commitmentInput.Length);

            _step = HandshakeStep.HelloSent;
            return hello;
        }

        /// <summary>
        /// Processes the initiator's hello and creates responder's challenge (Step 2).
        /// </summary>
        public HandshakeMessage ProcessHelloAndCreateChallenge(HandshakeMessage hello)
        {
            if (_role != HandshakeRole.Responder)
                throw new InvalidOperationException("Only responder processes hello");

            if (_step != HandshakeStep.Initial)
                throw new InvalidOperationException("Invalid handshake state for processing hello");

            if (hello.Step != 1)
                throw new CryptographicException("Expected step 1 message");

            CheckTimeout();

            // Validate timestamp
            ValidateTimestamp(hello.Timestamp);

            // Deserialize peer's ephemeral public key
            _peerEphemeralPublicKey = _curve.DeserializePoint(hello.EphemeralPublicKey);
            if (!_curve.IsOnCurve(_peerEphemeralPublicKey))
                throw new CryptographicException("Peer ephemeral key not on curve");

            // Deserialize peer's identity public key
            CurvePoint helloIdentityKey = _curve.DeserializePoint(hello.Payload);
            if (!_curve.IsOnCurve(helloIdentityKey))
                throw new CryptographicException("Peer identity key not on curve");

            // If the expected peer identity was set beforehand, the hello must carry that key
            if (_peerIdentityPreset &&
                !ConstantTimeEquals(_curve.SerializePoint(_peerIdentityPublicKey), _curve.SerializePoint(helloIdentityKey)))
                throw new CryptographicException("Peer identity key does not match expected identity");

            _peerIdentityPublicKey = helloIdentityKey;

            // Store commitment from initiator
            _commitment = new byte[hello.Commitment.Length];
            Buffer.BlockCopy(hello.Commitment, 0, _commitment, 0, hello.Commitment.Length);

            // Update transcript with received hello
            UpdateTranscript(hello);

            // Generate our ephemeral key pair
            var ephemeral = _keyExchange.GenerateEphemeral();
            _ephemeralPublicKey = ephemeral.Item1;
            _ephemeralPrivateKey = ephemeral.Item2;

            // Generate challenge
            _challenge = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(_challenge);
            }

            // Create challenge message
            byte[] ephemeralBytes = _curve.SerializePoint(_ephemeralPublicKey);

            var challengeMsg = new HandshakeMessage
            {
                Step = 2,
                EphemeralPublicKey = ephemeralBytes,
                Challenge = _challenge,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SequenceNumber = _sequenceNumber++
            };

            // Update transcript with our challenge
            UpdateTranscript(challengeMsg);

            _step = HandshakeStep.ChallengeSent;
            return challengeMsg;
        }

        /// <summary>
        /// Processes the responder's challenge and creates initiator's response (Step 3).
        /// Uses Fiat-Shamir heuristic to make the protocol non-interactive.
        /// </summary>
        public HandshakeMessage ProcessChallenge(HandshakeMessage challengeMsg)
        {
            if (_role != HandshakeRole.Initiator)
                throw new InvalidOperationException("Only initiator processes challenge");

            if (_step != HandshakeStep.HelloSent)
                throw new InvalidOperationException("Invalid handshake state for processing challenge");

            if (!_peerIdentityPreset)
                throw new InvalidOperationException("Responder identity not set");

            if (challengeMsg.Step != 2)
                throw new CryptographicException("Expected step 2 message");

            CheckTimeout();

            // Validate timestamp
            ValidateTimestamp(challengeMsg.Timestamp);

            // Deserialize peer's ephemeral public key
            _peerEphemeralPublicKey = _curve.DeserializePoint(challengeMsg.EphemeralPublicKey);
            if (!_curve.IsOnCurve(_peerEphemeralPublicKey))
                throw new CryptographicException("Peer ephemeral key not on curve");

            // Store challenge
            _challenge = new byte[challengeMsg.Challenge.Length];
            Buffer.BlockCopy(challengeMsg.Challenge, 0, _challenge, 0, challengeMsg.Challenge.Length);

            // Update transcript with received challenge
            UpdateTranscript(challengeMsg);

            // Compute challenge scalar using Fiat-Shamir heuristic:
            // c = H(challenge || our_ephemeral_public || transcript) mod n
            BigInteger cScalar = HashToScalar(
                CombineBytes(_challenge, _curve.SerializePoint(_ephemeralPublicKey), _transcriptHash)
            );
            
            // Generate random scalar r in range [2, n-2]
            BigInteger r;
            byte[] rBytes = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                do
                {
                    rng.GetBytes(rBytes);
                    rBytes[31] &= 0x7F; // Clear high bit to ensure positive
                    r = new BigInteger(rBytes);
                }
                while (r <= BigInteger.One || r >= _curve.Parameters.N - 1);
            }
            
            // Compute commitment: R = g^r
            var commitmentPoint = _curve.ScalarMult(r, _curve.Parameters.G);
            
            // Compute proof response in scalar field: s = r - c*private_key (mod n)
            BigInteger s = Mod(r - cScalar * _identityPrivateKey, _curve.Parameters.N);
            if (s < BigInteger.Zero) s += _curve.Parameters.N;
            
            // Create response message
            byte[] sBytes = s.ToByteArray();
            byte[] cBytes = cScalar.ToByteArray();
            byte[] commitmentBytes = _curve.SerializePoint(commitmentPoint);

            var response = new HandshakeMessage
            {
                Step = 3,
                Response = _randomR,
                ProofS = PadToLength(sBytes, 32),
                ProofE = PadToLength(cBytes, 32),
                Payload = commitmentBytes,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SequenceNumber = _sequenceNumber++
            };

            // Update transcript with our response
            UpdateTranscript(response);

            // Compute shared secret, bound to the responder identity so that only its holder derives it
            _sharedSecret = _keyExchange.TripleDH(_identityPrivateKey, _ephemeralPrivateKey, _peerIdentityPublicKey, _peerEphemeralPublicKey);

            // Clear sensitive data after use
            Array.Clear(rBytes, 0, rBytes.Length);

            _step = HandshakeStep.ResponseSent;
            return response;
        }

        /// <summary>
        /// Verifies the initiator's response and completes the handshake (responder side Step 3 verification).
        /// Verifies that s*g + c*identity_public = commitment
        /// </summary>
        public bool VerifyResponse(HandshakeMessage response)
        {
            if (_role != HandshakeRole.Responder)
                throw new InvalidOperationException("Only responder verifies response");

            if (_step != HandshakeStep.ChallengeSent)
                throw new InvalidOperationException("Invalid handshake state for verifying response");

            if (response.Step != 3)
                throw new CryptographicException("Expected step 3 message");

            CheckTimeout();

            // Validate timestamp
            ValidateTimestamp(response.Timestamp);

            // Verify commitment: H(peer_identity_public_x || randomR) = commitment
            // We use the x-coordinate of peer's public key as identifier
            byte[] peerXBytes = _peerIdentityPublicKey.X.ToByteArray();
            byte[] commitmentInput = CombineBytes(peerXBytes, response.Response);
            byte[] expectedCommitment = _hasher.Hash(commitmentInput);
            bool commitmentValid = ConstantTimeEquals(_commitment, expectedCommitment);

            // Extract proof values
            BigInteger s = new BigInteger(CombineBytes(response.ProofS, new byte[1]));
            if (s < BigInteger.Zero) s += _curve.Parameters.N;
            BigInteger e = new BigInteger(CombineBytes(response.ProofE, new byte[1]));
            if (e < BigInteger.Zero) e += _curve.Parameters.N;

            // Deserialize the prover's commitment point R'
            // The proof is: s*g + e*peer_identity_public = R' (commitment point)
            // where s = r - e*identity_private (scalar operation mod n)
            CurvePoint RPrime = _curve.DeserializePoint(response.Payload);

            // Verify: s*g + e*peer_identity_public = R'
            // If honest: R' = r*g = (r - e*sk)*g + e*sk*g = s*g + e*pk
            CurvePoint firstPart = _curve.ScalarMult(s, _curve.Parameters.G); // s*g
            CurvePoint secondPart = _curve.ScalarMult(e, _peerIdentityPublicKey); // e*peer_identity_public
            CurvePoint combined = _curve.Add(firstPart, secondPart); // s*g + e*peer_identity_public
            
            // The verifier checks that the prover knows private key corresponding to peer_identity_public
            // by verifying that the prover's commitment equals s*g + e*peer_identity_public
            bool proofValid = (RPrime == combined);

            // Recompute the Fiat-Shamir challenge scalar and check the prover used it
            BigInteger expectedE = HashToScalar(
                CombineBytes(_challenge, _curve.SerializePoint(_peerEphemeralPublicKey), _transcriptHash)
            );
            bool challengeValid = e == expectedE;
            
            // Update transcript with response (using the received response, not our own)
            UpdateTranscript(response);
            
            if (!commitmentValid || !proofValid || !challengeValid)
            {
                _step = HandshakeStep.Failed;
                return false;
            }

            // Compute shared secret (now that we're verifying), bound to both identities as the initiator's is
            _sharedSecret = _keyExchange.TripleDH(_identityPrivateKey, _ephemeralPrivateKey, _peerIdentityPublicKey, _peerEphemeralPublicKey);

            _step = HandshakeStep.ResponseReceived;
            return true;
        }

        /// <summary>
        /// Completes the handshake and derives session keys.
        /// </summary>
        public ChannelState CompleteHandshake()
        {
            if (_step != HandshakeStep.ResponseSent && _step != HandshakeStep.ResponseReceived)
                throw new InvalidOperationException("Handshake not ready to complete");

            if (_sharedSecret == null)
                throw new InvalidOperationException("Shared secret not computed");

            // Derive session keys using HKDF with transcript binding
            byte[] sessionInput = CombineBytes(
                _sharedSecret,
                _transcriptHash,
                Encoding.UTF8.GetBytes("quarivio-handshake-v1")
            );

            byte[] prk = _kdf.Extract(Encoding.UTF8.GetBytes("quarivio-session"), sessionInput);

            // Derive separate keys for each direction
            byte[] sendKey = _kdf.Expand(prk, CombineBytes(
                Encoding.UTF8.GetBytes("send-key"),
                _transcriptHash), 32);

            byte[] receiveKey = _kdf.Expand(prk, CombineBytes(
                Encoding.UTF8.GetBytes("recv-key"),
                _transcriptHash), 32);

            byte[] sendNonce = _kdf.Expand(prk, CombineBytes(
                Encoding.UTF8.GetBytes("send-nonce"),
                _transcriptHash), 32);

            byte[] receiveNonce = _kdf.Expand(prk, CombineBytes(
                Encoding.UTF8.GetBytes("recv-nonce"),
                _transcriptHash), 32);

            byte[] chainKey = _kdf.Expand(prk, CombineBytes(
                Encoding.UTF8.GetBytes("chain-key"),
                _transcriptHash), 32);

            // Swap send/receive keys for responder
            if (_role == HandshakeRole.Responder)
            {
                byte[] temp = sendKey;
                sendKey = receiveKey;
                receiveKey = temp;

                temp = sendNonce;
                sendNonce = receiveNonce;
                receiveNonce = temp;
            }

            // Create channel state
            var channelState = new ChannelState
            {
                SendKey = sendKey,
                ReceiveKey = receiveKey,
                SendNonce = sendNonce,
                ReceiveNonce = receiveNonce,
                SendCounter = 0,
                ReceiveCounter = 0,
                IsEstablished = true,
                EstablishedAt = DateTime.UtcNow,
                LastRotation = DateTime.UtcNow,
                ChainKey = chainKey
            };

            // Clear sensitive data
            Array.Clear(prk, 0, prk.Length);
            Array.Clear(sessionInput, 0, sessionInput.Length);

            _step = HandshakeStep.Completed;
            return channelState;
        }

        /// <summary>
        /// Updates the transcript hash with a new message.
        /// </summary>
        private void UpdateTranscript(HandshakeMessage message)
        {
            // Serialize message for transcript
            byte[] messageToHash = SerializeForTranscript(message);
            
            // Update transcript hash
            byte[] combinedInput = CombineBytes(_transcriptHash, messageToHash);
            _transcriptHash = _hasher.Hash(combinedInput);
        }

        /// <summary>
        /// Serializes a message for transcript hashing.
        /// </summary>
        private byte[] SerializeForTranscript(HandshakeMessage message)
        {
            // Deterministic serialization of message fields
            int size = 4 + 8 + 4; // Step + Timestamp + SeqNum
            if (message.EphemeralPublicKey != null) size += message.EphemeralPublicKey.Length;
            if (message.Commitment != null) size += message.Commitment.Length;
            if (message.Challenge != null) size += message.Challenge.Length;
            if (message.Response != null) size += message.Response.Length;
            if (message.Payload != null) size += message.Payload.Length;
            if (message.ProofS != null) size += message.ProofS.Length;
            if (message.ProofE != null) size += message.ProofE.Length;

            byte[] result = new byte[size];
            int offset = 0;

            // Serialize fields
            Buffer.BlockCopy(BitConverter.GetBytes(message.Step), 0, result, offset, 4);
            offset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(message.Timestamp), 0, result, offset, 8);
            offset += 8;
            Buffer.BlockCopy(BitConverter.GetBytes(message.SequenceNumber), 0, result, offset, 4);
            offset += 4;

            if (message.EphemeralPublicKey != null)
            {
                Buffer.BlockCopy(message.EphemeralPublicKey, 0, result, offset, message.EphemeralPublicKey.Length);
                offset += message.EphemeralPublicKey.Length;
            }
            if (message.Commitment != null)
            {
                Buffer.BlockCopy(message.Commitment, 0, result, offset, message.Commitment.Length);
                offset += message.Commitment.Length;
            }
            if (message.Challenge != null)
            {
                Buffer.BlockCopy(message.Challenge, 0, result, offset, message.Challenge.Length);
                offset += message.Challenge.Length;
            }
            if (message.Response != null)
            {
                Buffer.BlockCopy(message.Response, 0, result, offset, message.Response.Length);
                offset += message.Response.Length;
            }
            if (message.Payload != null)
            {
                Buffer.BlockCopy(message.Payload, 0, result, offset, message.Payload.Length);
                offset += message.Payload.Length;
            }
            if (message.ProofS != null)
            {
                Buffer.BlockCopy(message.ProofS, 0, result, offset, message.ProofS.Length);
                offset += message.ProofS.Length;
            }
            if (message.ProofE != null)
            {
                Buffer.BlockCopy(message.ProofE, 0, result, offset, message.ProofE.Length);
                offset += message.ProofE.Length;
            }

            return result;
        }

        /// <summary>
        /// Checks if handshake has timed out.
        /// </summary>
        private void CheckTimeout()
        {
            var elapsed = (DateTime.UtcNow - _startTime).TotalMilliseconds;
            if (elapsed > _maxHandshakeTimeMs)
            {
                _step = HandshakeStep.Failed;
                throw new TimeoutException("Handshake timeout exceeded");
            }
        }

        /// <summary>
        /// Validates message timestamp is within acceptable range.
        /// </summary>
        private void ValidateTimestamp(long timestamp)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var diff = Math.Abs(now - timestamp);
            
            // Allow 30 seconds clock skew
            if (diff > _maxHandshakeTimeMs)
            {
                throw new CryptographicException("Handshake message timestamp out of range");
            }
        }

        /// <summary>
        /// Hashes data and reduces to scalar field.
        /// </summary>
        private BigInteger HashToScalar(byte[] data)
        {
            byte[] hash = _hasher.Hash(data);
            BigInteger hashInt = new BigInteger(hash);
            if (hashInt < BigInteger.Zero) hashInt += _curve.Parameters.N;
            return hashInt % _curve.Parameters.N;
        }

        /// <summary>
        /// Modular arithmetic that handles negative numbers correctly.
        /// </summary>
        private static BigInteger Mod(BigInteger a, BigInteger m)
        {
            BigInteger result = a % m;
            if (result < BigInteger.Zero)
                result += m;
            return result;
        }

        /// <summary>
        /// Pads byte array to specific length.
        /// </summary>
        private static byte[] PadToLength(byte[] data, int length)
        {
            byte[] result = new byte[length];
            int copyLength = Math.Min(data.Length, length);
            Buffer.BlockCopy(data, 0, result, 0, copyLength);
            return result;
        }

        /// <summary>
        /// Constant-time byte array comparison.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;

            int result = 0;
            for (int i = 0; i < a.Length; i++)
            {
                result |= a[i] ^ b[i];
            }
            return result == 0;
        }

        /// <summary>
        /// Combines multiple byte arrays.
        /// </summary>
        private byte[] CombineBytes(params byte[][] arrays)
        {
            int totalLength = 0;
            foreach (var array in arrays)
                totalLength += array.Length;

            byte[] result = new byte[totalLength];
            int offset = 0;
            foreach (var array in arrays)
            {
                Buffer.BlockCopy(array, 0, result, offset, array.Length);
                offset += array.Length;
            }
            return result;
        }

        /// <summary>
        /// Resets the protocol state for reuse.
        /// </summary>
        public void Reset()
        {
            // Clear sensitive data
            if (_sharedSecret != null) Array.Clear(_sharedSecret, 0, _sharedSecret.Length);
            if (_randomR != null) Array.Clear(_randomR, 0, _randomR.Length);
            if (_challenge != null) Array.Clear(_challenge, 0, _challenge.Length);
            if (_transcriptHash != null) Array.Clear(_transcriptHash, 0, _transcriptHash.Length);

            _sharedSecret = null;
            _randomR = null;
            _challenge = null;
            _transcriptHash = new byte[32];
            _step = HandshakeStep.Initial;
            _sequenceNumber = 0;
            _startTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the transcript hash (for verification).
        /// </summary>
        public byte[] GetTranscriptHash()
        {
            byte[] copy = new byte[_transcriptHash.Length];
            Buffer.BlockCopy(_transcriptHash, 0, copy, 0, _transcriptHash.Length);
            return copy;
        }

        /// <summary>
        /// Sets the peer's identity public key for verification. The initiator must set the
        /// responder's key before processing the challenge.
        /// </summary>
        public void SetPeerIdentity(CurvePoint peerPublicKey)
        {
            if (!_curve.IsOnCurve(peerPublicKey))
                throw new CryptographicException("Peer identity key not on curve");

            _peerIdentityPublicKey = peerPublicKey;
            _peerIdentityPreset = true;
        }

        /// <summary>
        /// Sets the peer's identity public key using byte array.
        /// </summary>
        public void SetPeerIdentity(byte[] peerPublicKeyBytes)
        {
            _peerIdentityPublicKey = _curve.DeserializePoint(peerPublicKeyBytes);
            if (!_curve.IsOnCurve(_peerIdentityPublicKey))
                throw new CryptographicException("Peer identity key not on curve");
            _peerIdentityPreset = true;
        }

        /// <summary>
        /// Disposes resources securely.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_sharedSecret != null) Array.Clear(_sharedSecret, 0, _sharedSecret.Length);
                if (_randomR != null) Array.Clear(_randomR, 0, _randomR.Length);
                if (_challenge != null) Array.Clear(_challenge, 0, _challenge.Length);
                if (_transcriptHash != null) Array.Clear(_transcriptHash, 0, _transcriptHash.Length);
                _identityPrivateKey = BigInteger.Zero;
                _ephemeralPrivateKey = BigInteger.Zero;
                _disposed = true;
            }
        }
    }
}
