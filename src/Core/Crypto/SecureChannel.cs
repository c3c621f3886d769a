/*
 * Frames and encrypts messages over a stream, using keys taken from an established ChannelState.
 * Each send builds a nonce from the state's send nonce and counter, CBC-encrypts with a working
 * copy of the send key, HMACs the nonce, ciphertext, counter and plaintext length, and writes
 * [length][nonce][ciphertext][tag]. Each receive reads one such frame, decrypts it, recomputes the
 * tag against the receive counter, and advances that counter. Sends and receives are each
 * serialized by their own semaphore, while one shared lock guards the state, keys and counters,
 * and sends rotate keys by message count or elapsed time.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Secure bidirectional channel over a stream
    /// Provides authenticated encryption with automatic key rotation
    /// </summary>
    public class SecureChannel : IDisposable
    {
        /// <summary>
        /// The cap is 16,777,216 bytes. It applies to plaintext on send, and receive uses it to
        /// bound the frame length.
        /// </summary>
        private const int MAX_MESSAGE_SIZE = 16 * 1024 * 1024; // 16MB max
        private const int NONCE_SIZE = 32;
        private const int TAG_SIZE = 32;
        private const int LENGTH_PREFIX_SIZE = 4;
        /// <summary>
        /// A send triggers rotation when SendCounter is a positive multiple of 1000, such as 1000
        /// or 2000.
        /// </summary>
        private const int KEY_ROTATION_MESSAGE_COUNT = 1000;
        private const int KEY_ROTATION_TIME_SECONDS = 3600; // 1 hour
        /// <summary>
        /// The packet offset where the ciphertext begins is 4 + 32 = 36.
        /// </summary>
        private const int HEADER_SIZE = LENGTH_PREFIX_SIZE + NONCE_SIZE; // length prefix + nonce = 36

        private System.IO.Stream _innerStream;
        private ChannelState _channelState;
        /// <summary>
        /// This working copy of the send key is used for encryption. The HMAC reads the key from
        /// _channelState.
        /// </summary>
        private byte[] _sendKey;
        private byte[] _receiveKey;
        private readonly HashChain _hasher;
        private readonly KeyDerivation _kdf;
        /// <summary>
        /// The two semaphores let one send and one receive run at the same time, while keeping two
        /// sends (or two receives) from interleaving their frames on the stream.
        /// </summary>
        private readonly SemaphoreSlim _sendLock;
        private readonly SemaphoreSlim _receiveLock;
        /// <summary>
        /// Every read and write of _channelState, the working keys and the counters happens under
        /// this lock, and RotateKeys relies on its callers holding it.
        /// </summary>
        private readonly object _stateLock;
        private bool _disposed;
        private long _bytesSent;
        private long _bytesReceived;

        /// <summary>
        /// Whether the channel is established and ready for communication
        /// </summary>
        public bool IsEstablished => _channelState != null && _channelState.IsEstablished;

        /// <summary>
        /// Total bytes sent through this channel
        /// </summary>
        public long BytesSent => _bytesSent;

        /// <summary>
        /// Total bytes received through this channel
        /// </summary>
        public long BytesReceived => _bytesReceived;

        /// <summary>
        /// Current send counter
        /// </summary>
        public int SendCounter => _channelState?.SendCounter ?? 0;

        /// <summary>
        /// Current receive counter
        /// </summary>
        public int ReceiveCounter => _channelState?.ReceiveCounter ?? 0;

        /// <summary>
        /// Creates a new secure channel
        /// </summary>
        public SecureChannel(System.IO.Stream innerStream)
        {
            // This constructor leaves the channel unestablished, so sends and receives throw until
            // EstablishChannel is called.
            _innerStream = innerStream ?? throw new ArgumentNullException(nameof(innerStream));
            _hasher = new HashChain(new byte[32]);
            _kdf = new KeyDerivation();
            _sendLock = new SemaphoreSlim(1, 1);
            _receiveLock = new SemaphoreSlim(1, 1);
            _stateLock = new object();
            _disposed = false;
            _bytesSent = 0;
            _bytesReceived = 0;
        }

        /// <summary>
        /// Creates a channel and establishes it with the given state
        /// </summary>
        public SecureChannel(System.IO.Stream innerStream, ChannelState channelState)
            : this(innerStream)
        {
            EstablishChannel(channelState);
        }

        /// <summary>
        /// Establishes the channel after handshake completion
        /// </summary>
        public void EstablishChannel(ChannelState channelState)
        {
            if (channelState == null) throw new ArgumentNullException(nameof(channelState));
            // The state must already be marked established and hold both keys. Otherwise this
            // throws before any field changes.
            if (!channelState.IsEstablished) throw new InvalidOperationException("Channel state not established");
            if (channelState.SendKey == null || channelState.ReceiveKey == null)
                throw new InvalidOperationException("Channel keys not set");

            lock (_stateLock)
            {
                _channelState = channelState;
                // The working keys are clones. RotateKeys later clears the state's original key
                // arrays, and those are the arrays the caller supplied.
                _sendKey = (byte[])channelState.SendKey.Clone();
                _receiveKey = (byte[])channelState.ReceiveKey.Clone();
            }
        }

        /// <summary>
        /// Sends an encrypted message
        /// </summary>
        /// <param name="plaintext">Data to send</param>
        public async Task SendAsync(byte[] plaintext)
        {
            await SendAsync(plaintext, CancellationToken.None);
        }

        /// <summary>
        /// Sends an encrypted message with cancellation support
        /// </summary>
        public async Task SendAsync(byte[] plaintext, CancellationToken cancellationToken)
        {
            if (!IsEstablished)
                throw new InvalidOperationException("Channel not established");
            if (plaintext == null)
                throw new ArgumentNullException(nameof(plaintext));
            if (plaintext.Length > MAX_MESSAGE_SIZE)
                throw new ArgumentException("Message too large");

            // The size and state checks run before the lock, so a rejected call never waits.
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                // Check if key rotation needed
                CheckKeyRotation();

                // Generate nonce
                byte[] nonce = GenerateSendNonce();

                // Encrypt
                byte[] ciphertext;
                byte[] tag;
                lock (_stateLock)
                {
                    // Encryption, tag and counter increment sit in one locked block, so a
                    // concurrent rotation cannot swap keys between them.
                    ciphertext = BclSymmetricCipher.EncryptCbc(plaintext, _sendKey, BclSymmetricCipher.DeriveIvFromNonce(nonce));
                    byte[] tagInput = CombineBytes(nonce, ciphertext, 
                        BitConverter.GetBytes(_channelState.SendCounter),
                        BitConverter.GetBytes(plaintext.Length));
                    // The tag binds the counter value from before the increment and the plaintext
                    // length. The receiver rebuilds it from its ReceiveCounter and the decrypted
                    // length.
                    tag = _hasher.HMAC(_channelState.SendKey, tagInput);
                    _channelState.SendCounter++;
                }

                // Build packet: [length:4][nonce:32][ciphertext][tag:32]
                int packetLength = NONCE_SIZE + ciphertext.Length + TAG_SIZE;
                // The prefix counts nonce, ciphertext and tag but not itself. For example, a
                // 48-byte ciphertext gives 112, in a 116-byte packet.
                byte[] lengthBytes = BitConverter.GetBytes(packetLength);

                byte[] packet = new byte[LENGTH_PREFIX_SIZE + packetLength];
                Buffer.BlockCopy(lengthBytes, 0, packet, 0, LENGTH_PREFIX_SIZE);
                Buffer.BlockCopy(nonce, 0, packet, LENGTH_PREFIX_SIZE, NONCE_SIZE);
                Buffer.BlockCopy(ciphertext, 0, packet, HEADER_SIZE, ciphertext.Length);
                Buffer.BlockCopy(tag, 0, packet, HEADER_SIZE + ciphertext.Length, TAG_SIZE);

                // Write to stream
                await _innerStream.WriteAsync(packet, 0, packet.Length, cancellationToken);
                await _innerStream.FlushAsync(cancellationToken);

                // The byte count includes the 4-byte prefix and is only added after a successful
                // flush.
                Interlocked.Add(ref _bytesSent, packet.Length);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Receives an encrypted message
        /// </summary>
        /// <returns>Decrypted plaintext</returns>
        public async Task<byte[]> ReceiveAsync()
        {
            return await ReceiveAsync(CancellationToken.None);
        }

        /// <summary>
        /// Receives an encrypted message with cancellation support
        /// </summary>
        public async Task<byte[]> ReceiveAsync(CancellationToken cancellationToken)
        {
            if (!IsEstablished)
                throw new InvalidOperationException("Channel not established");

            await _receiveLock.WaitAsync(cancellationToken);
            try
            {
                // Read length prefix
                byte[] lengthBuffer = new byte[LENGTH_PREFIX_SIZE];
                await ReadExactAsync(lengthBuffer, LENGTH_PREFIX_SIZE, cancellationToken);
                // The length is read in machine byte order, matching BitConverter on the sending
                // side.
                int totalLength = BitConverter.ToInt32(lengthBuffer, 0);

                // The length must leave at least one ciphertext byte after the 32-byte nonce and
                // 32-byte tag, and may not exceed 16 MiB plus those 64 bytes.
                if (totalLength <= NONCE_SIZE + TAG_SIZE || totalLength > MAX_MESSAGE_SIZE + NONCE_SIZE + TAG_SIZE)
                    throw new CryptographicException("Invalid message length");

                // Read packet data
                byte[] packet = new byte[totalLength];
                await ReadExactAsync(packet, totalLength, cancellationToken);

                // Parse packet
                byte[] nonce = new byte[NONCE_SIZE];
                Buffer.BlockCopy(packet, 0, nonce, 0, NONCE_SIZE);

                // Example: totalLength 112 gives 112 - 32 - 32 = 48 ciphertext bytes, with the tag
                // starting at offset 80.
                int ciphertextLength = totalLength - NONCE_SIZE - TAG_SIZE;
                byte[] ciphertext = new byte[ciphertextLength];
                Buffer.BlockCopy(packet, NONCE_SIZE, ciphertext, 0, ciphertextLength);

                byte[] tag = new byte[TAG_SIZE];
                Buffer.BlockCopy(packet, NONCE_SIZE + ciphertextLength, tag, 0, TAG_SIZE);

                // Decrypt and verify tag; a decryption failure is reported
                // the same way as a tag mismatch
                byte[] plaintext;
                lock (_stateLock)
                {
                    try
                    {
                        // This uses the working receive key. The HMAC below uses the state's
                        // receive key, which holds the same value after establishment or rotation.
                        plaintext = BclSymmetricCipher.DecryptCbc(ciphertext, _receiveKey, BclSymmetricCipher.DeriveIvFromNonce(nonce));
                    }
                    catch (CryptographicException)
                    {
                        plaintext = null;
                    }

                    // When decryption fails, the ciphertext length stands in so that a tag is
                    // still computed before the shared failure exception.
                    int lengthForTag = plaintext != null ? plaintext.Length : ciphertextLength;
                    byte[] tagInput = CombineBytes(nonce, ciphertext,
                        BitConverter.GetBytes(_channelState.ReceiveCounter),
                        BitConverter.GetBytes(lengthForTag));
                    byte[] expectedTag = _hasher.HMAC(_channelState.ReceiveKey, tagInput);
                    bool tagValid = ConstantTimeEquals(tag, expectedTag);

                    if (plaintext == null || !tagValid)
                    {
                        if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length);
                        // A decrypt failure and a tag mismatch throw the same message, and any
                        // partly recovered plaintext is zeroed first.
                        throw new CryptographicException("Message authentication failed");
                    }

                    // The counter only advances on success, so a rejected frame leaves the
                    // expected counter for the next frame unchanged.
                    _channelState.ReceiveCounter++;
                }

                // The prefix and the frame are both counted, mirroring what the sender added to
                // BytesSent.
                Interlocked.Add(ref _bytesReceived, LENGTH_PREFIX_SIZE + totalLength);
                return plaintext;
            }
            finally
            {
                _receiveLock.Release();
            }
        }

        /// <summary>
        /// Sends data synchronously
        /// </summary>
        public void Send(byte[] plaintext)
        {
            // This blocks the calling thread until the asynchronous send finishes, and it rethrows
            // the send's own exception.
            SendAsync(plaintext).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Receives data synchronously
        /// </summary>
        public byte[] Receive()
        {
            return ReceiveAsync().GetAwaiter().GetResult();
        }

        // Private methods

        private async Task ReadExactAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                // ReadAsync may return fewer bytes than requested, so the loop continues until
                // count is filled.
                int bytesRead = await _innerStream.ReadAsync(buffer, totalRead, count - totalRead, cancellationToken);
                // A zero-byte read means the stream has ended, and that mid-frame end is reported
                // as EndOfStreamException.
                if (bytesRead == 0)
                    throw new EndOfStreamException("Connection closed unexpectedly");
                totalRead += bytesRead;
            }
        }

        private byte[] GenerateSendNonce()
        {
            lock (_stateLock)
            {
                byte[] nonce = new byte[NONCE_SIZE];
                // Without a send nonce the base is all zero bytes, and only the counter varies the
                // nonce.
                if (_channelState.SendNonce != null)
                    Buffer.BlockCopy(_channelState.SendNonce, 0, nonce, 0, NONCE_SIZE);
                // Add counter to nonce for uniqueness
                byte[] counterBytes = BitConverter.GetBytes(_channelState.SendCounter);
                // The counter's BitConverter bytes are XORed into the nonce from the end
                // backwards. For example, counter 258 gives bytes {02,01,00,00}, so nonce[31] is
                // XORed with 0x02 and nonce[30] with 0x01.
                for (int i = 0; i < counterBytes.Length && i < NONCE_SIZE; i++)
                    nonce[NONCE_SIZE - 1 - i] ^= counterBytes[i];
                return nonce;
            }
        }

        private void CheckKeyRotation()
        {
            lock (_stateLock)
            {
                // The SendCounter > 0 test keeps the very first message from rotating. Because the
                // counter increments after each send, a given multiple of 1000 triggers rotation
                // only once.
                bool rotateByCount = _channelState.SendCounter > 0 && 
                                    _channelState.SendCounter % KEY_ROTATION_MESSAGE_COUNT == 0;
                // LastRotation is compared with UTC time, so the state must store it in UTC for
                // the one-hour interval to hold.
                bool rotateByTime = (DateTime.UtcNow - _channelState.LastRotation).TotalSeconds > KEY_ROTATION_TIME_SECONDS;

                if (rotateByCount || rotateByTime)
                {
                    RotateKeys();
                }
            }
        }

        private void RotateKeys()
        {
            // Derive new keys from current keys
            byte[] chainInput = CombineBytes(_channelState.ChainKey ?? _channelState.SendKey,
                BitConverter.GetBytes(_channelState.SendCounter),
                BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

            // The new chain key is an HMAC of a fixed label, keyed by the previous chain key, or
            // by the send key on the first rotation.
            byte[] newChainKey = _hasher.HMAC(_channelState.ChainKey ?? _channelState.SendKey, 
                System.Text.Encoding.UTF8.GetBytes("quarivio-rotate-chain"));
            // Both new keys are derived from the new chain key, and each also mixes in its own
            // direction's current counter.
            byte[] newSendKey = _hasher.HMAC(newChainKey, 
                CombineBytes(System.Text.Encoding.UTF8.GetBytes("quarivio-rotate-send"),
                            BitConverter.GetBytes(_channelState.SendCounter)));
            byte[] newReceiveKey = _hasher.HMAC(newChainKey,
                CombineBytes(System.Text.Encoding.UTF8.GetBytes("quarivio-rotate-recv"),
                            BitConverter.GetBytes(_channelState.ReceiveCounter)));

            // Derive new nonces
            byte[] newSendNonce = _hasher.HMAC(newChainKey,
                System.Text.Encoding.UTF8.GetBytes("quarivio-rotate-send-nonce"));
            byte[] newReceiveNonce = _hasher.HMAC(newChainKey,
                System.Text.Encoding.UTF8.GetBytes("quarivio-rotate-recv-nonce"));

            // Keep old references so they can be cleared afterwards
            byte[] oldSendKey = _channelState.SendKey;
            byte[] oldReceiveKey = _channelState.ReceiveKey;
            byte[] oldChainKey = _channelState.ChainKey;

            // Update channel state
            _channelState.SendKey = newSendKey;
            _channelState.ReceiveKey = newReceiveKey;
            _channelState.SendNonce = newSendNonce;
            _channelState.ReceiveNonce = newReceiveNonce;
            _channelState.ChainKey = newChainKey;
            _channelState.LastRotation = DateTime.UtcNow;

            // Clear old working copies
            if (_sendKey != null) Array.Clear(_sendKey, 0, _sendKey.Length);
            if (_receiveKey != null) Array.Clear(_receiveKey, 0, _receiveKey.Length);
            // The working copies are refreshed as clones, so SendAsync and ReceiveAsync encrypt
            // and decrypt with the rotated keys.
            _sendKey = (byte[])newSendKey.Clone();
            _receiveKey = (byte[])newReceiveKey.Clone();

            // Clear old references
            if (oldSendKey != null) Array.Clear(oldSendKey, 0, oldSendKey.Length);
            if (oldReceiveKey != null) Array.Clear(oldReceiveKey, 0, oldReceiveKey.Length);
            if (oldChainKey != null) Array.Clear(oldChainKey, 0, oldChainKey.Length);
            Array.Clear(chainInput, 0, chainInput.Length);
        }

        /// <summary>
        /// Forces key rotation
        /// </summary>
        public void ForceKeyRotation()
        {
            lock (_stateLock)
            {
                // Rotation runs under the same lock as SendAsync, so it cannot land between a
                // send's encryption and its counter increment.
                RotateKeys();
            }
        }

        /// <summary>
        /// Gets the channel state
        /// </summary>
        public ChannelState GetChannelState()
        {
            lock (_stateLock)
            {
                // This returns the live state object rather than a copy, and changes made through
                // it affect the channel.
                return _channelState;
            }
        }

        /// <summary>
        /// Gets session information
        /// </summary>
        public byte[] GetSessionInfo()
        {
            lock (_stateLock)
            {
                if (_channelState == null) return new byte[0];
                // Layout: send counter 4, receive counter 4, established flag 1, two DateTime
                // binaries 8 each, and two byte totals 8 each, for 41 bytes.
                return CombineBytes(
                    BitConverter.GetBytes(_channelState.SendCounter),
                    BitConverter.GetBytes(_channelState.ReceiveCounter),
                    BitConverter.GetBytes(_channelState.IsEstablished),
                    BitConverter.GetBytes(_channelState.EstablishedAt.ToBinary()),
                    BitConverter.GetBytes(_channelState.LastRotation.ToBinary()),
                    BitConverter.GetBytes(_bytesSent),
                    BitConverter.GetBytes(_bytesReceived));
            }
        }

        // Constant-time comparison
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            
            // Every byte pair is XORed and ORed in, so a mismatch is only judged after the whole
            // array has been scanned.
            int result = 0;
            for (int i = 0; i < a.Length; i++)
                result |= a[i] ^ b[i];
            return result == 0;
        }

        // Combine multiple byte arrays
        private byte[] CombineBytes(params byte[][] arrays)
        {
            // Arrays are joined with no separators, so the tag inputs depend on fixed field order
            // and lengths.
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
                if (_sendKey != null) Array.Clear(_sendKey, 0, _sendKey.Length);
                if (_receiveKey != null) Array.Clear(_receiveKey, 0, _receiveKey.Length);
                // Destroy is called on the shared state object, which the caller may still hold
                // through GetChannelState. The inner stream is not disposed here.
                if (_channelState != null) _channelState.Destroy();
                _sendLock.Dispose();
                _receiveLock.Dispose();
                _disposed = true;
            }
        }
    }
}
