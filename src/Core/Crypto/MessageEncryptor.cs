/*
 * Wraps plaintext in an envelope of a length byte, 32 to 128 random padding bytes, an 8-byte
 * timestamp and a 4-byte sequence number, then CBC-encrypts it through BclSymmetricCipher under an
 * IV derived from a fresh 32-byte nonce. An HMAC covers the nonce, ciphertext, version, timestamp
 * and sequence, and Decrypt checks that tag before it decrypts and strips the envelope. The
 * compact, re-encrypt and multi-layer methods all run through Encrypt and Decrypt, linked by
 * EncryptedMessage serialization. A single sequence counter numbers messages from 0 and is shared
 * by all encrypt paths.
 */
using System;
using System.Security.Cryptography;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Message encryption with random padding, authentication tags,
    /// timestamps and sequence numbers
    /// </summary>
    public class MessageEncryptor : IDisposable
    {
        /// <summary>
        /// The nonce is 32 bytes, and DeriveIvFromNonce turns it into the CBC IV, so a fresh nonce
        /// per message also gives a fresh IV.
        /// </summary>
        private const int NONCE_SIZE = 32;
        private const int TAG_SIZE = 32;
        private const int TIMESTAMP_SIZE = 8;
        private const int SEQUENCE_SIZE = 4;
        /// <summary>
        /// Decrypt accepts a length byte from 32 to 128 inclusive. The upper bound of 128 still
        /// fits in the single length byte.
        /// </summary>
        private const int MIN_PADDING = 32;
        private const int MAX_PADDING = 128;
        /// <summary>
        /// Goes into the HMAC input as a 4-byte int, so a message whose Version field has been
        /// altered fails the tag check.
        /// </summary>
        private const int CURRENT_VERSION = 1;
        
        /// <summary>
        /// Supplies nonces, padding lengths and padding bytes. Dispose disposes this pool.
        /// </summary>
        private readonly EntropyPool _entropy;
        private readonly HashChain _hasher;
        /// <summary>
        /// Every encrypt path post-increments this counter, so the first message carries sequence
        /// 0. Only ResetSequenceCounter sets it back.
        /// </summary>
        private int _sequenceCounter;
        private bool _disposed;

        /// <summary>
        /// Creates a new message encryptor with internal entropy pool
        /// </summary>
        public MessageEncryptor()
        {
            _entropy = new EntropyPool();
            _hasher = new HashChain(new byte[32]); // Dummy master secret for HMAC operations
            _sequenceCounter = 0;
            _disposed = false;
        }

        /// <summary>
        /// Creates a new message encryptor with external entropy pool
        /// </summary>
        public MessageEncryptor(EntropyPool entropy)
        {
            // A null pool falls back to a private one. Either way the encryptor disposes whichever
            // pool it holds.
            _entropy = entropy ?? new EntropyPool();
            _hasher = new HashChain(new byte[32]); // Dummy master secret for HMAC operations
            _sequenceCounter = 0;
            _disposed = false;
        }

        /// <summary>
        /// Encrypts a message with AES-256-CBC, random padding, and authentication
        /// </summary>
        /// <param name="plaintext">Data to encrypt</param>
        /// <param name="key">32-byte encryption key</param>
        /// <returns>Encrypted message container</returns>
        public EncryptedMessage Encrypt(byte[] plaintext, byte[] key)
        {
            if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));
            // A null key and a key of the wrong length both raise ArgumentException rather than
            // ArgumentNullException.
            if (key == null || key.Length != 32)
                throw new ArgumentException("Key must be 32 bytes");

            // Generate nonce
            byte[] nonce = _entropy.GetBytes(NONCE_SIZE);

            // Generate timestamp (current time in milliseconds)
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Increment sequence counter
            int sequence = _sequenceCounter++;

            // Generate random padding
            int paddingLength = _entropy.GetInt(MIN_PADDING, MAX_PADDING + 1);
            // The upper argument is MAX_PADDING + 1, so the random length lands in the 32 to 128
            // range that Decrypt accepts.
            byte[] padding = _entropy.GetBytes(paddingLength);

            // Prepend padding length to padding
            byte[] paddingWithLength = new byte[1];
            // The cast loses nothing, because paddingLength is at most 128. Decrypt reads this
            // byte back to find where the plaintext starts.
            paddingWithLength[0] = (byte)paddingLength;

            // Build complete plaintext with padding, timestamp, and sequence
            byte[] timestampBytes = BitConverter.GetBytes(timestamp);
            // BitConverter writes in the machine's byte order, and both ends must share that order
            // for the tag input to match.
            byte[] sequenceBytes = BitConverter.GetBytes(sequence);

            // Envelope layout is [padLen:1][padding][timestamp:8][sequence:4][plaintext]. For
            // example, padLen 40 and a 10-byte plaintext give 1+40+8+4+10 = 63 bytes.
            byte[] fullPlaintext = new byte[1 + paddingLength + TIMESTAMP_SIZE + SEQUENCE_SIZE + plaintext.Length];
            int offset = 0;
            
            Buffer.BlockCopy(paddingWithLength, 0, fullPlaintext, offset, 1);
            offset += 1;
            Buffer.BlockCopy(padding, 0, fullPlaintext, offset, paddingLength);
            offset += paddingLength;
            Buffer.BlockCopy(timestampBytes, 0, fullPlaintext, offset, TIMESTAMP_SIZE);
            offset += TIMESTAMP_SIZE;
            Buffer.BlockCopy(sequenceBytes, 0, fullPlaintext, offset, SEQUENCE_SIZE);
            offset += SEQUENCE_SIZE;
            Buffer.BlockCopy(plaintext, 0, fullPlaintext, offset, plaintext.Length);

            // Encrypt with AES-256-CBC
            byte[] ciphertext = BclSymmetricCipher.EncryptCbc(
                fullPlaintext, key, BclSymmetricCipher.DeriveIvFromNonce(nonce));

            // Generate authentication tag using HMAC
            byte[] tagInput = CombineBytes(nonce, ciphertext, BitConverter.GetBytes(CURRENT_VERSION),
                timestampBytes, sequenceBytes);
            // The key that encrypts also keys the HMAC. The tag input is a plain concatenation of
            // nonce, ciphertext, version, timestamp and sequence, so Decrypt must rebuild it in
            // the same order.
            byte[] tag = _hasher.HMAC(key, tagInput);

            // Create encrypted message
            var encryptedMessage = new EncryptedMessage
            {
                Ciphertext = ciphertext,
                Nonce = nonce,
                Tag = tag,
                RandomPadding = padding,
                Version = CURRENT_VERSION,
                Timestamp = timestamp,
                SequenceNumber = sequence
            };

            // Clear sensitive data
            Array.Clear(fullPlaintext, 0, fullPlaintext.Length);

            // The returned message also carries the padding bytes and the timestamp and sequence
            // fields, which Decrypt feeds back into the tag check.
            return encryptedMessage;
        }

        /// <summary>
        /// Decrypts an encrypted message
        /// </summary>
        /// <param name="msg">Encrypted message container</param>
        /// <param name="key">32-byte decryption key</param>
        /// <returns>Decrypted plaintext</returns>
        /// <exception cref="CryptographicException">If authentication fails or tampered</exception>
        public byte[] Decrypt(EncryptedMessage msg, byte[] key)
        {
            if (msg == null) throw new ArgumentNullException(nameof(msg));
            if (key == null || key.Length != 32)
                throw new ArgumentException("Key must be 32 bytes");
            // These three fields are needed to rebuild the tag input and the IV. Without this
            // check, CombineBytes would throw on a null element.
            if (msg.Ciphertext == null || msg.Nonce == null || msg.Tag == null)
                throw new ArgumentException("Invalid encrypted message");

            // Verify HMAC tag first (fail-fast)
            byte[] tagInput = CombineBytes(msg.Nonce, msg.Ciphertext, 
                BitConverter.GetBytes(msg.Version), 
                BitConverter.GetBytes(msg.Timestamp),
                BitConverter.GetBytes(msg.SequenceNumber));
            // The message's own Version, Timestamp and SequenceNumber are recomputed into the tag,
            // so altering any of them changes expectedTag.
            byte[] expectedTag = _hasher.HMAC(key, tagInput);

            // A tag of the wrong length or a null tag fails here as well. Decryption only runs
            // once the tag matches.
            if (!ConstantTimeEquals(msg.Tag, expectedTag))
            {
                throw new CryptographicException("Authentication tag mismatch - message tampered or wrong key");
            }

            // Decrypt the message (no explicit IV, derive from nonce)
            byte[] fullPlaintext = BclSymmetricCipher.DecryptCbc(
                msg.Ciphertext, key, BclSymmetricCipher.DeriveIvFromNonce(msg.Nonce));

            // Parse padding length
            if (fullPlaintext.Length < 1 + MIN_PADDING + TIMESTAMP_SIZE + SEQUENCE_SIZE)
                throw new CryptographicException("Decrypted envelope too short");

            // The first byte of the decrypted envelope is the padding length that Encrypt wrote,
            // read as 0 to 255 before the range check.
            int paddingLength = fullPlaintext[0];
            
            // Validate padding length
            if (paddingLength < MIN_PADDING || paddingLength > MAX_PADDING)
                throw new CryptographicException("Invalid padding length");

            // Skip past padding (1 byte) + padding + timestamp + sequence
            int headerLength = 1 + paddingLength + TIMESTAMP_SIZE + SEQUENCE_SIZE;
            
            // Example: padLen 128 needs a 141-byte header, so a 100-byte envelope is rejected here
            // before BlockCopy would run past the end.
            if (headerLength > fullPlaintext.Length)
                throw new CryptographicException("Invalid envelope structure");
            
            // Extract actual plaintext
            int actualPlaintextLength = fullPlaintext.Length - headerLength;
            // When the envelope holds exactly the header, this yields an empty plaintext rather
            // than an error.
            byte[] plaintext = new byte[actualPlaintextLength];
            Buffer.BlockCopy(fullPlaintext, headerLength, plaintext, 0, actualPlaintextLength);

            // Clear sensitive intermediate data
            Array.Clear(fullPlaintext, 0, fullPlaintext.Length);

            return plaintext;
        }

        /// <summary>
        /// Encrypts and serializes message for transmission
        /// </summary>
        public byte[] EncryptCompact(byte[] plaintext, byte[] key)
        {
            EncryptedMessage msg = Encrypt(plaintext, key);
            // The output can only be read by DecryptCompact or by EncryptedMessage.Deserialize
            // followed by Decrypt.
            return msg.Serialize();
        }

        /// <summary>
        /// Deserializes and decrypts message from compact format
        /// </summary>
        public byte[] DecryptCompact(byte[] data, byte[] key)
        {
            // Rebuilds the message from its serialized bytes. Any parse failure surfaces before
            // the tag check.
            EncryptedMessage msg = EncryptedMessage.Deserialize(data);
            return Decrypt(msg, key);
        }

        /// <summary>
        /// Builds an encrypted envelope with associated data authentication
        /// </summary>
        public EncryptedMessage EncryptWithAssociatedData(byte[] plaintext, byte[] key, byte[] associatedData)
        {
            if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));
            if (key == null || key.Length != 32)
                throw new ArgumentException("Key must be 32 bytes");

            byte[] nonce = _entropy.GetBytes(NONCE_SIZE);
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // This draws from the same counter as Encrypt, so mixed calls share one numbering.
            int sequence = _sequenceCounter++;

            int paddingLength = _entropy.GetInt(MIN_PADDING, MAX_PADDING + 1);
            byte[] padding = _entropy.GetBytes(paddingLength);

            byte[] fullPlaintext = new byte[1 + paddingLength + TIMESTAMP_SIZE + SEQUENCE_SIZE + plaintext.Length];
            int offset = 0;
            
            // The envelope layout matches Encrypt's, so Decrypt-style parsing applies to it.
            fullPlaintext[0] = (byte)paddingLength;
            offset = 1;
            
            Buffer.BlockCopy(padding, 0, fullPlaintext, offset, paddingLength);
            offset += paddingLength;
            Buffer.BlockCopy(BitConverter.GetBytes(timestamp), 0, fullPlaintext, offset, TIMESTAMP_SIZE);
            offset += TIMESTAMP_SIZE;
            Buffer.BlockCopy(BitConverter.GetBytes(sequence), 0, fullPlaintext, offset, SEQUENCE_SIZE);
            offset += SEQUENCE_SIZE;
            Buffer.BlockCopy(plaintext, 0, fullPlaintext, offset, plaintext.Length);

            byte[] ciphertext = BclSymmetricCipher.EncryptCbc(
                fullPlaintext, key, BclSymmetricCipher.DeriveIvFromNonce(nonce));

            // Include associated data in authentication
            byte[] tagInput = CombineBytes(nonce, ciphertext, 
                BitConverter.GetBytes(CURRENT_VERSION),
                BitConverter.GetBytes(timestamp), 
                BitConverter.GetBytes(sequence),
                associatedData ?? new byte[0],
                BitConverter.GetBytes(associatedData?.Length ?? 0));
            // The associated data and then its 4-byte length are appended after the sequence. A
            // null and an empty array give the same input (no bytes, then length 0). Because of
            // those extra 4 bytes, plain Decrypt rejects these messages.
            byte[] tag = _hasher.HMAC(key, tagInput);

            Array.Clear(fullPlaintext, 0, fullPlaintext.Length);

            return new EncryptedMessage
            {
                Ciphertext = ciphertext,
                Nonce = nonce,
                Tag = tag,
                RandomPadding = padding,
                Version = CURRENT_VERSION,
                Timestamp = timestamp,
                SequenceNumber = sequence
            };
        }

        /// <summary>
        /// Decrypts with associated data verification
        /// </summary>
        public byte[] DecryptWithAssociatedData(EncryptedMessage msg, byte[] key, byte[] associatedData)
        {
            if (msg == null) throw new ArgumentNullException(nameof(msg));
            if (key == null || key.Length != 32)
                throw new ArgumentException("Key must be 32 bytes");

            // Verify HMAC including associated data
            byte[] tagInput = CombineBytes(msg.Nonce, msg.Ciphertext, 
                BitConverter.GetBytes(msg.Version), 
                BitConverter.GetBytes(msg.Timestamp),
                BitConverter.GetBytes(msg.SequenceNumber),
                associatedData ?? new byte[0],
                BitConverter.GetBytes(associatedData?.Length ?? 0));
            // The caller must pass the same associated data as at encryption. A 5-byte array, for
            // instance, adds its 5 bytes plus the int 5 to the input.
            byte[] expectedTag = _hasher.HMAC(key, tagInput);

            if (!ConstantTimeEquals(msg.Tag, expectedTag))
            {
                throw new CryptographicException("Authentication tag mismatch");
            }

            byte[] fullPlaintext = BclSymmetricCipher.DecryptCbc(
                msg.Ciphertext, key, BclSymmetricCipher.DeriveIvFromNonce(msg.Nonce));

            // The envelope is parsed as in Decrypt, but without the length and padding range
            // checks.
            int paddingLength = fullPlaintext[0];
            int headerLength = 1 + paddingLength + TIMESTAMP_SIZE + SEQUENCE_SIZE;
            byte[] plaintext = new byte[fullPlaintext.Length - headerLength];
            Buffer.BlockCopy(fullPlaintext, headerLength, plaintext, 0, plaintext.Length);

            Array.Clear(fullPlaintext, 0, fullPlaintext.Length);
            return plaintext;
        }

        /// <summary>
        /// Re-encrypts a message with fresh nonce
        /// </summary>
        public EncryptedMessage ReEncrypt(EncryptedMessage original, byte[] key)
        {
            // A failed tag check throws here before anything is re-encrypted.
            byte[] plaintext = Decrypt(original, key);
            // Re-encryption draws a new nonce, padding and timestamp and uses up one sequence
            // number.
            EncryptedMessage reEncrypted = Encrypt(plaintext, key);
            
            // Clear plaintext
            Array.Clear(plaintext, 0, plaintext.Length);
            
            return reEncrypted;
        }

        /// <summary>
        /// Encrypts with layered encryption (multiple keys)
        /// </summary>
        public EncryptedMessage EncryptMultiLayer(byte[] plaintext, byte[][] keys)
        {
            if (keys == null || keys.Length == 0)
                throw new ArgumentException("At least one key required");

            // The caller's array is copied, so clearing current after the first layer leaves the
            // input untouched.
            byte[] current = new byte[plaintext.Length];
            Buffer.BlockCopy(plaintext, 0, current, 0, plaintext.Length);

            EncryptedMessage result = null;
            for (int i = 0; i < keys.Length; i++)
            {
                // Each layer encrypts the serialized previous layer, so the message grows with
                // every key. Keys are applied in array order, and each layer uses one sequence
                // number.
                result = Encrypt(current, keys[i]);
                Array.Clear(current, 0, current.Length);
                // After the first pass, current holds the serialized intermediate layer, which is
                // cleared before the next one replaces it.
                current = result.Serialize();
            }

            // The result is the outermost layer, made with the last key.
            return result;
        }

        /// <summary>
        /// Decrypts layered encryption
        /// </summary>
        public byte[] DecryptMultiLayer(EncryptedMessage msg, byte[][] keys)
        {
            if (keys == null || keys.Length == 0)
                throw new ArgumentException("At least one key required");

            // The message is serialized so that the loop can treat every layer alike by
            // deserializing it.
            byte[] current = msg.Serialize();
            
            // Layers are peeled in reverse key order. For keys [k0, k1], k1 opens the outer layer,
            // and k0 opens the serialized message inside it.
            for (int i = keys.Length - 1; i >= 0; i--)
            {
                EncryptedMessage layerMsg = EncryptedMessage.Deserialize(current);
                current = Decrypt(layerMsg, keys[i]);
            }

            return current;
        }

        /// <summary>
        /// Gets current sequence counter
        /// </summary>
        public int GetSequenceCounter() { return _sequenceCounter; }

        /// <summary>
        /// Resets sequence counter
        /// </summary>
        public void ResetSequenceCounter() { _sequenceCounter = 0; }

        // Private helper methods

        /// <summary>
        /// Constant-time comparison to prevent timing attacks
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            // A null or differently sized array counts as unequal before any bytes are compared.
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            
            // The XOR of every byte pair is ORed into result, so the loop always runs the full
            // length instead of stopping at the first differing byte.
            int result = 0;
            for (int i = 0; i < a.Length; i++)
                result |= a[i] ^ b[i];
            return result == 0;
        }

        /// <summary>
        /// Combines multiple byte arrays into one
        /// </summary>
        private byte[] CombineBytes(params byte[][] arrays)
        {
            // This is a plain concatenation with no separators or length prefixes. Every element
            // must be non-null.
            int totalLength = 0;
            for (int i = 0; i < arrays.Length; i++)
                totalLength += arrays[i].Length;
                
            byte[] combined = new byte[totalLength];
            int offset = 0;
            
            for (int i = 0; i < arrays.Length; i++)
            {
                Buffer.BlockCopy(arrays[i], 0, combined, offset, arrays[i].Length);
                offset += arrays[i].Length;
            }
            return combined;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // This disposes the pool even when it was passed in by the caller. A second
                // Dispose does nothing.
                _entropy.Dispose();
                _disposed = true;
            }
        }
    }
}
