/*
 * Keeps private keys on disk, encrypted under a master key derived from properties of the local
 * machine and user, and keeps an in-memory cache of their records. StoreKey encrypts a key and
 * writes its record. RetrieveKey loads a record from the cache or disk, checks that it is active
 * and unexpired, and decrypts it. Rotation, bundle export and import, and deletion build on these
 * two. One lock guards the cache and the shared encryptor, and RotateKey relies on it being
 * re-entrant. Dispose wipes the master key and cached records and sets the master key to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core.Crypto
{
    public class KeyManager : IDisposable
    {
        private readonly string _keyStorePath;
        private readonly EllipticCurve _curve;
        private readonly HashChain _hasher;
        private readonly KeyDerivation _kdf;
        private readonly MessageEncryptor _encryptor;
        /// <summary>
        /// Derived once in the constructor; Dispose clears it and sets it to null.
        /// </summary>
        private byte[] _masterKey;
        /// <summary>
        /// Maps id to record. StoreKey and RetrieveKey's disk loads fill it; DeleteKey removes
        /// entries and Dispose empties it.
        /// </summary>
        private readonly Dictionary<string, KeyRecord> _keyCache;
        /// <summary>
        /// Guards _keyCache and the shared _encryptor, whose sequence counter StoreKey resets.
        /// </summary>
        private readonly object _lock;
        private bool _disposed;

        /// <summary>
        /// The default store lives under the user's application-data folder. The directory is
        /// created if missing, and the master key is derived before the constructor returns.
        /// </summary>
        public KeyManager()
        {
            _keyStorePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Quarivio",
                "keys"
            );
            _curve = new EllipticCurve();
            _hasher = new HashChain(new byte[32]);
            _kdf = new KeyDerivation();
            _encryptor = new MessageEncryptor();
            _keyCache = new Dictionary<string, KeyRecord>();
            _lock = new object();
            _disposed = false;

            EnsureKeyStoreExists();
            DeriveMasterKey();
        }

        /// <summary>
        /// Same as the default constructor but with a caller-chosen directory;
        /// Directory.CreateDirectory throws for a null or invalid path.
        /// </summary>
        public KeyManager(string keyStorePath)
        {
            _keyStorePath = keyStorePath;
            _curve = new EllipticCurve();
            _hasher = new HashChain(new byte[32]);
            _kdf = new KeyDerivation();
            _encryptor = new MessageEncryptor();
            _keyCache = new Dictionary<string, KeyRecord>();
            _lock = new object();
            _disposed = false;

            EnsureKeyStoreExists();
            DeriveMasterKey();
        }

        private void EnsureKeyStoreExists()
        {
            if (!Directory.Exists(_keyStorePath))
            {
                Directory.CreateDirectory(_keyStorePath);
            }
        }

        /// <summary>
        /// Stretches the 128-byte machine identity with 10000 iterations into a 32-byte key, using
        /// the hash of a fixed label as salt. A different machine name, user name, OS version or
        /// any other identity input gives a different identity buffer.
        /// </summary>
        private void DeriveMasterKey()
        {
            byte[] machineIdentity = GetMachineIdentity();

            byte[] salt = _hasher.Hash(Encoding.UTF8.GetBytes("quarivio-master-key-salt-v1"));

            _masterKey = _kdf.DeriveKey(machineIdentity, salt, iterations: 10000, outputLength: 32);

            Array.Clear(machineIdentity, 0, machineIdentity.Length);
        }

        /// <summary>
        /// Fills four 32-byte slots, at offsets 0, 32, 64 and 96. They hold hashes of the machine
        /// name, the user name, the OS version string, and a string made of processor count, domain
        /// name and system directory. BlockCopy throws if _hasher.Hash returns fewer than 32 bytes.
        /// </summary>
        private byte[] GetMachineIdentity()
        {
            byte[] identifier = new byte[128];
            int offset = 0;

            string machineName = Environment.MachineName ?? "unknown";
            Buffer.BlockCopy(_hasher.Hash(Encoding.UTF8.GetBytes(machineName)), 0, identifier, offset, 32);
            offset += 32;

            string userName = Environment.UserName ?? "unknown";
            Buffer.BlockCopy(_hasher.Hash(Encoding.UTF8.GetBytes(userName)), 0, identifier, offset, 32);
            offset += 32;

            string osVersion = Environment.OSVersion.ToString();
            Buffer.BlockCopy(_hasher.Hash(Encoding.UTF8.GetBytes(osVersion)), 0, identifier, offset, 32);
            offset += 32;

            int cpuCount = Environment.ProcessorCount;
            // With 8 processors the string starts "8|", followed by the domain name, another '|'
            // and the system directory path.
            string processorInfo = cpuCount.ToString() + "|" +
                                   (Environment.UserDomainName ?? "unknown") + "|" +
                                   Environment.SystemDirectory;
            Buffer.BlockCopy(_hasher.Hash(Encoding.UTF8.GetBytes(processorInfo)), 0, identifier, offset, 32);

            return identifier;
        }

        /// <summary>
        /// Generates a pair and sets its fingerprint with the hasher. It then stores only the
        /// private key, under that fingerprint, with purpose "identity".
        /// </summary>
        public CryptoKeyPair GenerateIdentityKeyPair()
        {
            CryptoKeyPair keyPair = _curve.GenerateKeyPair();

            keyPair.ComputeFingerprint(data => _hasher.Hash(data));

            StoreKey(keyPair.Fingerprint, keyPair.PrivateKey, "identity");

            return keyPair;
        }

        /// <summary>
        /// Encrypts the key under the master key and replaces any cached or on-disk record with the
        /// same id. Every new record starts active, with rotation count 0 and an expiry 365 days
        /// ahead.
        /// </summary>
        public void StoreKey(string id, byte[] key, string purpose)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Key ID must not be empty");
            }
            if (key == null || key.Length == 0)
            {
                throw new ArgumentException("Key must not be empty");
            }

            lock (_lock)
            {
                // RetrieveKey rebuilds the tagged fields from sequence 0 and CreatedAt, so both match the encryption
                _encryptor.ResetSequenceCounter();
                EncryptedMessage encryptedKey = _encryptor.Encrypt(key, _masterKey);

                // The encryption timestamp, read as Unix milliseconds, becomes CreatedAt in UTC.
                // RetrieveKey's DateTimeOffset conversion turns it back into the same number.
                KeyRecord record = new KeyRecord
                {
                    Id = id,
                    EncryptedKeyData = encryptedKey.Ciphertext,
                    KeyNonce = encryptedKey.Nonce,
                    KeyTag = encryptedKey.Tag,
                    Purpose = purpose,
                    Algorithm = "quarivio-256-ctr",
                    CreatedAt = DateTimeOffset.FromUnixTimeMilliseconds(encryptedKey.Timestamp).UtcDateTime,
                    ExpiresAt = DateTime.UtcNow.AddDays(365),
                    RotationCount = 0,
                    IsActive = true
                };

                // The cache and the file are updated together under the lock; GetKeyFilePath
                // derives the file name from the id.
                _keyCache[id] = record;
                SaveKeyRecord(record);
            }
        }

        /// <summary>
        /// Looks in the cache first and falls back to the file, caching whatever it loads. Inactive
        /// or expired records throw before any decryption is tried.
        /// </summary>
        public byte[] RetrieveKey(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Key ID must not be empty");
            }

            lock (_lock)
            {
                KeyRecord record;
                if (!_keyCache.TryGetValue(id, out record))
                {
                    record = LoadKeyRecord(id);
                    if (record == null)
                    {
                        throw new KeyNotFoundException("Key not found: " + id);
                    }
                    _keyCache[id] = record;
                }

                if (!record.IsActive)
                {
                    throw new InvalidOperationException("Key is not active: " + id);
                }

                // A record without ExpiresAt never expires; one written by StoreKey expires 365
                // days after it was stored.
                if (record.ExpiresAt.HasValue)
                {
                    if (record.ExpiresAt.Value < DateTime.UtcNow)
                    {
                        throw new InvalidOperationException("Key has expired: " + id);
                    }
                }

                EncryptedMessage encryptedKey = new EncryptedMessage
                {
                    Ciphertext = record.EncryptedKeyData,
                    Nonce = record.KeyNonce,
                    Tag = record.KeyTag,
                    Version = 1,
                    Timestamp = new DateTimeOffset(record.CreatedAt).ToUnixTimeMilliseconds(),
                    SequenceNumber = 0
                };

                return _encryptor.Decrypt(encryptedKey, _masterKey);
            }
        }

        /// <summary>
        /// Generates a new pair and marks the old record inactive on disk. It stores the new
        /// private key under the id plus "_v" and the next rotation number, so rotating "k" with
        /// RotationCount 0 stores "k_v1". The old id then stays as an inactive record, and
        /// RetrieveKey on it throws.
        /// </summary>
        public CryptoKeyPair RotateKey(string id)
        {
            lock (_lock)
            {
                // Besides fetching the old key, this proves it is active and unexpired and leaves
                // its record in the cache. The nested locks in RetrieveKey and StoreKey do not
                // block because Monitor locks are re-entrant.
                byte[] oldKey = RetrieveKey(id);

                CryptoKeyPair newKeyPair = _curve.GenerateKeyPair();
                newKeyPair.ComputeFingerprint(data => _hasher.Hash(data));

                KeyRecord existing;
                if (_keyCache.TryGetValue(id, out existing))
                {
                    existing.IsActive = false;
                    SaveKeyRecord(existing);
                }

                StoreKey(id + "_v" + (existing != null ? existing.RotationCount + 1 : 1).ToString(),
                         newKeyPair.PrivateKey,
                         existing != null ? existing.Purpose : "rotated");

                // Overwrites the decrypted old key with random bytes and then zeros.
                SecureDelete(oldKey);

                return newKeyPair;
            }
        }

        /// <summary>
        /// Derives an export key from the password with 50000 iterations and a fixed-label salt. It
        /// writes version 1, the key count, and for each id its id, purpose, algorithm, length and
        /// plaintext key. It then encrypts the whole buffer and serializes it. Any missing,
        /// inactive or expired id makes RetrieveKey throw and stops the export.
        /// </summary>
        public byte[] ExportKeyBundle(string[] keyIds, byte[] exportPassword)
        {
            if (keyIds == null || keyIds.Length == 0)
            {
                throw new ArgumentException("Key IDs must not be empty");
            }
            if (exportPassword == null || exportPassword.Length == 0)
            {
                throw new ArgumentException("Export password must not be empty");
            }

            byte[] exportDerivedKey = _kdf.DeriveKey(
                exportPassword,
                _hasher.Hash(Encoding.UTF8.GetBytes("quarivio-export-salt")),
                iterations: 50000,
                outputLength: 32
            );

            using (MemoryStream bundleStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(bundleStream))
                {
                    writer.Write(1); // Bundle version
                    writer.Write(keyIds.Length);

                    for (int i = 0; i < keyIds.Length; i++)
                    {
                        byte[] keyData = RetrieveKey(keyIds[i]);
                        KeyRecord record;
                        // RetrieveKey has just cached the record, so purpose and algorithm come
                        // from it; the "unknown" fallbacks apply only if it is absent.
                        _keyCache.TryGetValue(keyIds[i], out record);

                        writer.Write(keyIds[i]);
                        writer.Write(record != null ? record.Purpose : "unknown");
                        writer.Write(record != null ? record.Algorithm : "unknown");
                        writer.Write(keyData.Length);
                        writer.Write(keyData);

                        Array.Clear(keyData, 0, keyData.Length);
                    }

                    // BinaryWriter length-prefixes each string, and ImportKeyBundle's ReadString
                    // calls expect that layout in the same field order.
                    byte[] bundleData = bundleStream.ToArray();
                    EncryptedMessage encryptedBundle = _encryptor.Encrypt(bundleData, exportDerivedKey);

                    byte[] serializedBundle = encryptedBundle.Serialize();

                    Array.Clear(bundleData, 0, bundleData.Length);
                    Array.Clear(exportDerivedKey, 0, exportDerivedKey.Length);

                    return serializedBundle;
                }
            }
        }

        /// <summary>
        /// Reverses ExportKeyBundle with the same password derivation and salt, then reads the
        /// fields in the order they were written. Each key goes back through StoreKey, so it gets a
        /// fresh record under this machine's master key: active, rotation count 0, new expiry.
        /// </summary>
        public void ImportKeyBundle(byte[] bundleData, byte[] importPassword)
        {
            if (bundleData == null || bundleData.Length == 0)
            {
                throw new ArgumentException("Bundle data must not be empty");
            }
            if (importPassword == null || importPassword.Length == 0)
            {
                throw new ArgumentException("Import password must not be empty");
            }

            byte[] importDerivedKey = _kdf.DeriveKey(
                importPassword,
                _hasher.Hash(Encoding.UTF8.GetBytes("quarivio-export-salt")),
                iterations: 50000,
                outputLength: 32
            );

            EncryptedMessage encryptedBundle = EncryptedMessage.Deserialize(bundleData);
            byte[] decryptedBundle = _encryptor.Decrypt(encryptedBundle, importDerivedKey);

            using (MemoryStream bundleStream = new MemoryStream(decryptedBundle))
            using (BinaryReader reader = new BinaryReader(bundleStream))
            {
                // Only version 1 is accepted; any other value throws before a single key is
                // stored.
                int version = reader.ReadInt32();
                if (version != 1)
                {
                    throw new InvalidDataException("Unsupported bundle version");
                }

                int keyCount = reader.ReadInt32();
                // Each key is saved as soon as it is read, so entries before a failing one stay
                // stored when a later read throws.
                for (int i = 0; i < keyCount; i++)
                {
                    string id = reader.ReadString();
                    string purpose = reader.ReadString();
                    string algorithm = reader.ReadString();
                    int keyLength = reader.ReadInt32();
                    byte[] keyData = reader.ReadBytes(keyLength);

                    StoreKey(id, keyData, purpose);
                    Array.Clear(keyData, 0, keyData.Length);
                }
            }

            Array.Clear(decryptedBundle, 0, decryptedBundle.Length);
            Array.Clear(importDerivedKey, 0, importDerivedKey.Length);
        }

        /// <summary>
        /// Wipes the cached record's ciphertext, nonce and tag and removes it from the cache, then
        /// overwrites and deletes the file if present. An id with no cache entry and no file is
        /// ignored.
        /// </summary>
        public void DeleteKey(string id)
        {
            lock (_lock)
            {
                if (_keyCache.ContainsKey(id))
                {
                    KeyRecord record = _keyCache[id];
                    if (record.EncryptedKeyData != null)
                    {
                        Array.Clear(record.EncryptedKeyData, 0, record.EncryptedKeyData.Length);
                    }
                    if (record.KeyNonce != null)
                    {
                        Array.Clear(record.KeyNonce, 0, record.KeyNonce.Length);
                    }
                    if (record.KeyTag != null)
                    {
                        Array.Clear(record.KeyTag, 0, record.KeyTag.Length);
                    }
                    _keyCache.Remove(id);
                }

                string keyFilePath = GetKeyFilePath(id);
                if (File.Exists(keyFilePath))
                {
                    SecureDeleteFile(keyFilePath);
                }
            }
        }

        /// <summary>
        /// True if the id is cached or its hashed-name file exists; it does not check whether the
        /// key is active or unexpired.
        /// </summary>
        public bool KeyExists(string id)
        {
            lock (_lock)
            {
                if (_keyCache.ContainsKey(id))
                {
                    return true;
                }

                return File.Exists(GetKeyFilePath(id));
            }
        }

        /// <summary>
        /// Merges cached ids with the ids stored as the first field of every .dkey file, skipping
        /// duplicates. File names are hashes, so each file has to be opened to recover its id.
        /// </summary>
        public string[] ListKeys()
        {
            lock (_lock)
            {
                List<string> keyIds = new List<string>();

                foreach (string id in _keyCache.Keys)
                {
                    keyIds.Add(id);
                }

                string[] keyFiles = Directory.GetFiles(_keyStorePath, "*.dkey");
                for (int i = 0; i < keyFiles.Length; i++)
                {
                    string fileName;
                    using (BinaryReader reader = new BinaryReader(File.OpenRead(keyFiles[i])))
                    {
                        fileName = reader.ReadString();
                    }
                    if (!keyIds.Contains(fileName))
                    {
                        keyIds.Add(fileName);
                    }
                }

                return keyIds.ToArray();
            }
        }

        /// <summary>
        /// Writes fields in a fixed order that LoadKeyRecord reads back the same way: id, then
        /// length-prefixed ciphertext, nonce and tag. Purpose and algorithm follow, then CreatedAt,
        /// an expiry flag with an optional value, the rotation count and the active flag. Null byte
        /// arrays throw here, while null strings are written as empty.
        /// </summary>
        private void SaveKeyRecord(KeyRecord record)
        {
            string filePath = GetKeyFilePath(record.Id);

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(record.Id);
                writer.Write(record.EncryptedKeyData.Length);
                writer.Write(record.EncryptedKeyData);
                writer.Write(record.KeyNonce.Length);
                writer.Write(record.KeyNonce);
                writer.Write(record.KeyTag.Length);
                writer.Write(record.KeyTag);
                writer.Write(record.Purpose ?? "");
                writer.Write(record.Algorithm ?? "");
                // ToBinary keeps the DateTime Kind, so a UTC CreatedAt comes back as UTC and
                // RetrieveKey reproduces the same Unix timestamp.
                writer.Write(record.CreatedAt.ToBinary());
                writer.Write(record.ExpiresAt.HasValue);
                if (record.ExpiresAt.HasValue)
                {
                    writer.Write(record.ExpiresAt.Value.ToBinary());
                }
                writer.Write(record.RotationCount);
                writer.Write(record.IsActive);

                // One WriteAllBytes call replaces any earlier file for the same id.
                File.WriteAllBytes(filePath, ms.ToArray());
            }
        }

        /// <summary>
        /// Returns null when no file exists; a truncated or malformed file makes the reader throw.
        /// </summary>
        private KeyRecord LoadKeyRecord(string id)
        {
            string filePath = GetKeyFilePath(id);
            if (!File.Exists(filePath))
            {
                return null;
            }

            using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(filePath)))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                KeyRecord record = new KeyRecord();
                record.Id = reader.ReadString();
                int encryptedDataLen = reader.ReadInt32();
                record.EncryptedKeyData = reader.ReadBytes(encryptedDataLen);
                int nonceLen = reader.ReadInt32();
                record.KeyNonce = reader.ReadBytes(nonceLen);
                int tagLen = reader.ReadInt32();
                record.KeyTag = reader.ReadBytes(tagLen);
                record.Purpose = reader.ReadString();
                record.Algorithm = reader.ReadString();
                record.CreatedAt = DateTime.FromBinary(reader.ReadInt64());
                if (reader.ReadBoolean())
                {
                    record.ExpiresAt = DateTime.FromBinary(reader.ReadInt64());
                }
                record.RotationCount = reader.ReadInt32();
                record.IsActive = reader.ReadBoolean();

                return record;
            }
        }

        /// <summary>
        /// Hashes the id and Base64-encodes the hash, mapping '/' to '_', '+' to '-' and dropping
        /// '='. For a 32-byte hash, Base64 gives 44 characters ending in one '=', leaving 43
        /// characters plus ".dkey".
        /// </summary>
        private string GetKeyFilePath(string id)
        {
            string safeName = Convert.ToBase64String(_hasher.Hash(Encoding.UTF8.GetBytes(id)))
                .Replace("/", "_")
                .Replace("+", "-")
                .Replace("=", "");
            return Path.Combine(_keyStorePath, safeName + ".dkey");
        }

        /// <summary>
        /// Overwrites the array with random bytes and then zeros; a null array is ignored.
        /// </summary>
        private void SecureDelete(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(data);
            }
            Array.Clear(data, 0, data.Length);
        }

        /// <summary>
        /// Overwrites the file with zeros, then random bytes, then zeros again, each as a full-size
        /// write, and then deletes it. Both buffers match the file length, so a 300-byte record
        /// uses two 300-byte arrays.
        /// </summary>
        private void SecureDeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                long fileSize = new FileInfo(filePath).Length;

                byte[] zeros = new byte[fileSize];
                File.WriteAllBytes(filePath, zeros);

                byte[] randomData = new byte[fileSize];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(randomData);
                }
                File.WriteAllBytes(filePath, randomData);

                File.WriteAllBytes(filePath, zeros);

                File.Delete(filePath);

                Array.Clear(zeros, 0, zeros.Length);
                Array.Clear(randomData, 0, randomData.Length);
            }
        }

        /// <summary>
        /// Runs once: clears the master key, then wipes and empties the cache under the lock, then
        /// disposes the encryptor, derivation and hasher objects. Later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_masterKey != null)
                {
                    Array.Clear(_masterKey, 0, _masterKey.Length);
                    _masterKey = null;
                }

                lock (_lock)
                {
                    foreach (KeyRecord record in _keyCache.Values)
                    {
                        if (record.EncryptedKeyData != null)
                        {
                            Array.Clear(record.EncryptedKeyData, 0, record.EncryptedKeyData.Length);
                        }
                        if (record.KeyNonce != null)
                        {
                            Array.Clear(record.KeyNonce, 0, record.KeyNonce.Length);
                        }
                        if (record.KeyTag != null)
                        {
                            Array.Clear(record.KeyTag, 0, record.KeyTag.Length);
                        }
                    }
                    _keyCache.Clear();
                }

                _encryptor.Dispose();
                _kdf.Dispose();
                _hasher.Dispose();

                _disposed = true;
            }
        }
    }
}
