using System;
using System.Security.Cryptography;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Represents a complete cryptographic key pair containing both the public and private keys
    /// along with metadata about the key generation.
    /// </summary>
    /// <remarks>
    /// The <see cref="PrivateKey"/> must be kept secret by the key holder.
    /// </remarks>
    public class CryptoKeyPair
    {
        /// <summary>
        /// Gets or sets the public key bytes.
        /// </summary>
        public byte[] PublicKey { get; set; }

        /// <summary>
        /// Gets or sets the private key bytes.
        /// </summary>
        public byte[] PrivateKey { get; set; }

        /// <summary>
        /// Gets or sets the key generation algorithm (e.g., "quarivio-curve-256", "RSA", "ECDsa").
        /// </summary>
        public string Algorithm { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp of when the key pair was created.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets a human-readable fingerprint derived from the public key
        /// (the first 40 hex characters of a hash of the public key).
        /// </summary>
        public string Fingerprint { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CryptoKeyPair"/> class.
        /// </summary>
        public CryptoKeyPair()
        {
            CreatedAt = DateTime.UtcNow;
            Algorithm = "quarivio-curve-256";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CryptoKeyPair"/> class.
        /// </summary>
        /// <param name="publicKey">The public key bytes.</param>
        /// <param name="privateKey">The private key bytes.</param>
        /// <param name="algorithm">The key algorithm identifier.</param>
        public CryptoKeyPair(byte[] publicKey, byte[] privateKey, string algorithm)
        {
            // The arrays are stored by reference, not copied. Destroy clears the caller's buffers
            // too.
            PublicKey = publicKey;
            PrivateKey = privateKey;
            Algorithm = algorithm;
            CreatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Computes and sets the <see cref="Fingerprint"/> from the public key
        /// using the provided hash function.
        /// </summary>
        /// <param name="hashFunction">
        /// A function that computes a hash (e.g., SHA-256) of the public key bytes.
        /// </param>
        public void ComputeFingerprint(Func<byte[], byte[]> hashFunction)
        {
            // A null hashFunction throws. The hash must be at least 20 bytes (40 hex characters)
            // or Substring throws. For example, SHA-256 gives 64 hex characters, which are cut to
            // 40.
            if (PublicKey == null) return;
            byte[] hash = hashFunction(PublicKey);
            // The fingerprint is uppercase hex with the dashes from BitConverter removed.
            Fingerprint = BitConverter.ToString(hash).Replace("-", "").Substring(0, 40);
        }

        /// <summary>
        /// Zero-fills and releases the private and public keys.
        /// </summary>
        public void Destroy()
        {
            // The bytes are zeroed before the reference is dropped, so any other holder of the
            // same array sees zeros rather than the key.
            if (PrivateKey != null)
            {
                Array.Clear(PrivateKey, 0, PrivateKey.Length);
                PrivateKey = null;
            }
            if (PublicKey != null)
            {
                Array.Clear(PublicKey, 0, PublicKey.Length);
                PublicKey = null;
            }
        }
    }

    /// <summary>
    /// Represents the state of a key exchange handshake, tracking the ephemeral public key,
    /// derived shared secret, and session key.
    /// </summary>
    /// <remarks>
    /// After use, call <see cref="Reset"/> to clear the sensitive material from memory.
    /// </remarks>
    public class HandshakeState
    {
        /// <summary>
        /// Gets or sets the ephemeral public key transmitted by this peer.
        /// </summary>
        public byte[] EphemeralPublic { get; set; }

        /// <summary>
        /// Gets or sets the derived shared secret from the key exchange.
        /// </summary>
        public byte[] SharedSecret { get; set; }

        /// <summary>
        /// Gets or sets the derived session key for symmetric encryption.
        /// </summary>
        public byte[] SessionKey { get; set; }

        /// <summary>
        /// Gets or sets the peer identifier.
        /// </summary>
        public string PeerId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the handshake has completed
        /// and the session is authenticated.
        /// </summary>
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp of the handshake event.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the sequence number of the handshake.
        /// </summary>
        public int SequenceNumber { get; set; }

        /// <summary>
        /// Gets or sets the transcript hash of the handshake messages
        /// exchanged so far.
        /// </summary>
        public byte[] TranscriptHash { get; set; }

        /// <summary>
        /// Gets or sets the commitment value of the handshake.
        /// </summary>
        public byte[] Commitment { get; set; }

        /// <summary>
        /// Gets or sets the random nonce used for the commitment.
        /// </summary>
        public byte[] RandomR { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HandshakeState"/> class.
        /// </summary>
        public HandshakeState()
        {
            // Timestamp records when the object was created. Reset does not update it.
            Timestamp = DateTime.UtcNow;
            SequenceNumber = 0;
            IsAuthenticated = false;
        }

        /// <summary>
        /// Resets the handshake state by zero-filling and releasing the shared secret,
        /// session key and random nonce.
        /// </summary>
        public void Reset()
        {
            // Each buffer is cleared in place before it is set to null, so shared references hold
            // zeros afterwards.
            if (SharedSecret != null)
            {
                Array.Clear(SharedSecret, 0, SharedSecret.Length);
            }
            if (SessionKey != null)
            {
                Array.Clear(SessionKey, 0, SessionKey.Length);
            }
            if (RandomR != null)
            {
                Array.Clear(RandomR, 0, RandomR.Length);
            }

            // EphemeralPublic, TranscriptHash, Commitment, PeerId and SequenceNumber are left
            // unchanged by Reset.
            SharedSecret = null;
            SessionKey = null;
            RandomR = null;
            IsAuthenticated = false;
        }
    }
}
