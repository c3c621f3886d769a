/*
 * Keeps a per-machine P-256 key pair, stores it in a DPAPI-protected file, and uses it to seal,
 * sign, open and replay-check fleet datagrams. On construction, FleetIdentity either loads the
 * stored envelope and cross-checks it or generates a new key and writes it. Afterwards it offers
 * signing, static and ephemeral ECDH, and public-key helpers that accept a 72-byte CNG blob or a
 * 91-byte SPKI. FleetProtocol reaches the private-key operations through IFleetPacketKeys, derives
 * AEAD keys with HKDF from the shared phrase (plus an ECDH secret for addressed packets), and
 * signs header plus ciphertext. On receipt, the signature is checked before any key derivation or
 * decryption; replay checking is a separate step backed by process-wide static tables.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Quarivio.Core.Crypto;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// Per-agent ECDH P-256 identity, DPAPI-LocalMachine-protected at rest.
    ///
    /// The private CNG key blob is exported from ECDiffieHellman.Key, protected with
    /// DPAPI LocalMachine + fixed application entropy, and stored in a length-prefixed
    /// DXFID2 envelope. The SPKI exposed by StaticPublicSpki is only a wire/UI encoding of
    /// the existing P-256 public key and remains stable across loads.
    ///
    /// Device ID = first 12 bytes of SHA-256(public CNG blob) as lower-case hex (24 chars).
    /// Connection ID = SHA-256("quarivio-connection-id|" + DeviceId) reduced to 9 digits.
    /// </summary>
    public class FleetIdentity : IDisposable, IFleetPacketKeys
    {
        /// <summary>
        /// An 8-byte header (four-character magic plus a 32-bit key length of 32) followed by X and
        /// Y (64 bytes) gives 72; the private blob appends the 32-byte scalar, giving 104.
        /// </summary>
        internal const int CngPublicBlobBytes = 72;
        internal const int CngPrivateBlobBytes = 104;
        /// <summary>
        /// The 27-byte SpkiP256Prefix plus the same 64 coordinate bytes gives 91.
        /// </summary>
        internal const int SpkiPublicBlobBytes = 91;
        /// <summary>
        /// Raw R and S, 32 bytes each; Sign rejects its own output and VerifySignature rejects
        /// input of any other length.
        /// </summary>
        internal const int SignatureBytes = 64;
        /// <summary>
        /// Caps both the trusted file read and the envelope that BuildEnvelope and
        /// TryExtractEnvelope accept.
        /// </summary>
        internal const int MaximumStoredIdentityBytes = 65536;
        /// <summary>
        /// Caps the decrypted payload; the real layout is only 196 bytes, so anything larger is
        /// refused before parsing.
        /// </summary>
        internal const int MaximumPlainIdentityBytes = 4096;
        /// <summary>
        /// Longest string accepted by DeriveConnectionId and NormalizeConnectionId; longer input
        /// yields the sentinel or an empty string.
        /// </summary>
        internal const int MaximumConnectionInputCharacters = 64;

        /// <summary>
        /// First eight bytes of the stored file; TryExtractEnvelope compares them byte for byte
        /// before trusting the length field.
        /// </summary>
        private static readonly byte[] EnvelopeMagic = {
            (byte)'D', (byte)'X', (byte)'F', (byte)'I', (byte)'D', (byte)'2', 0xC7, 0x39
        };

        /// <summary>
        /// First eight bytes of the DPAPI plaintext, checked after Unprotect so a payload of
        /// another shape is refused.
        /// </summary>
        private static readonly byte[] PlainMagic = {
            (byte)'D', (byte)'X', (byte)'F', (byte)'P', (byte)'R', (byte)'2', 0x95, 0x62
        };

        /// <summary>
        /// Passed to both Protect and Unprotect; a blob protected with other entropy fails to
        /// unprotect, and TryLoad turns that failure into false.
        /// </summary>
        private static readonly byte[] IdentityEntropy = Encoding.UTF8.GetBytes(
            "Quarivio.FleetIdentity.v2.machine.dpapi");

        /// <summary>
        /// Fixed leading bytes that every accepted SPKI must match exactly; only the 64 coordinate
        /// bytes after them may vary.
        /// </summary>
        private static readonly byte[] SpkiP256Prefix =
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D,
            0x02, 0x01, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01,
            0x07, 0x03, 0x42, 0x00, 0x04
        };

        /// <summary>
        /// Written after PlainMagic and required to match exactly on parse; any other value makes
        /// TryParsePlaintext return false.
        /// </summary>
        private const int CurrentFormatVersion = 2;

        /// <summary>
        /// Guards every key and public-value field below; key use, export and field swaps happen
        /// under it, while peer-key imports happen outside it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _productRoot;
        private readonly string _storageDirectory;
        private readonly string _identityFile;
        private readonly bool _useCurrentUserAcl;

        /// <summary>
        /// The live static key: null before a load or create and after ResetIdentity, which is why
        /// every private-key operation checks it.
        /// </summary>
        private ECDiffieHellmanCng _ecdh;
        /// <summary>
        /// Kept so the imported CngKey behind _ecdh is disposed together with it; it stays null for
        /// a freshly created key.
        /// </summary>
        private CngKey _importedIdentityKey;
        /// <summary>
        /// All four public values below are set together under _lock from one blob, so they always
        /// describe the same key.
        /// </summary>
        private byte[] _staticPublicBlob;
        private byte[] _staticPublicSpki;
        private string _fingerprint;
        private string _deviceId;
        private bool _disposed;

        /// <summary>
        /// Getters hand out copies, so callers cannot alter the stored blob; after Dispose they
        /// return null.
        /// </summary>
        public byte[] StaticPublicBlob { get { lock (_lock) { return CloneBytes(_staticPublicBlob); } } }
        public byte[] StaticPublicSpki { get { lock (_lock) { return CloneBytes(_staticPublicSpki); } } }
        public string Fingerprint { get { lock (_lock) { return _fingerprint; } } }
        public string DeviceId { get { lock (_lock) { return _deviceId; } } }
        public string DeviceName { get { return Environment.MachineName; } }
        /// <summary>
        /// Recomputed on each read from DeviceId; it yields the nine-zero sentinel when DeviceId is
        /// null.
        /// </summary>
        public string ConnectionId { get { return DeriveConnectionId(DeviceId); } }
        public string ConnectionIdFormatted
        {
            get
            {
                var raw = ConnectionId;
                // Only nine-character values are grouped; the nine-zero sentinel is nine
                // characters too and is grouped as "000 000 000".
                if (string.IsNullOrEmpty(raw) || raw.Length != 9) return raw;
                return raw.Substring(0, 3) + " " + raw.Substring(3, 3) + " " + raw.Substring(6, 3);
            }
        }

        /// <summary>
        /// Machine-wide store under CommonApplicationData with the ACL flag false; the overload
        /// that takes a root passes true.
        /// </summary>
        public FleetIdentity() : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quarivio"),
            false)
        {
        }

        internal FleetIdentity(string productRoot) : this(productRoot, true)
        {
        }

        private FleetIdentity(string productRoot, bool useCurrentUserAcl) : this(productRoot, useCurrentUserAcl, true)
        {
        }

        /// <summary>
        /// The only constructor that does work; with loadOrCreate false the instance stays empty,
        /// so TryOpenExistingReadOnly can load it without ever creating a key.
        /// </summary>
        private FleetIdentity(string productRoot, bool useCurrentUserAcl, bool loadOrCreate)
        {
            if (string.IsNullOrWhiteSpace(productRoot))
                throw new ArgumentException("Fleet identity product root is required.", "productRoot");

            _useCurrentUserAcl = useCurrentUserAcl;
            // Resolved to a full path once, so the later attribute, ACL and file operations all
            // act on the same absolute locations.
            _productRoot = Path.GetFullPath(productRoot);
            _storageDirectory = Path.Combine(_productRoot, "SecureState");
            _identityFile = Path.Combine(_storageDirectory, "fleet.identity.v2.dpapi");
            if (loadOrCreate) LoadOrCreate();
        }

        internal string StoragePath { get { return _identityFile; } }
        internal string StorageDirectory { get { return _storageDirectory; } }

        /// <summary>
        /// Returns false without touching disk when the common application data folder cannot be
        /// resolved.
        /// </summary>
        internal static bool TryOpenExistingReadOnly(out FleetIdentity identity)
        {
            identity = null;
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrWhiteSpace(common)) return false;
            return TryOpenExistingReadOnly(Path.Combine(common, "Quarivio"), false, out identity);
        }

        internal static bool TryOpenExistingReadOnly(string productRoot, out FleetIdentity identity)
        {
            return TryOpenExistingReadOnly(productRoot, true, out identity);
        }

        /// <summary>
        /// Loads only; it never creates or writes. The layout is checked before TryLoad and again
        /// after it, so a layout that changes during the load also yields false. Setting opened to
        /// null hands ownership to the caller; on every failure path the finally block disposes the
        /// partial instance.
        /// </summary>
        private static bool TryOpenExistingReadOnly(string productRoot, bool useCurrentUserAcl, out FleetIdentity identity)
        {
            identity = null;
            FleetIdentity opened = null;
            try
            {
                opened = new FleetIdentity(productRoot, useCurrentUserAcl, false);
                if (!opened.HasTrustedExistingLayoutReadOnly() || !opened.TryLoad()
                    || !opened.HasTrustedExistingLayoutReadOnly())
                    return false;
                identity = opened;
                opened = null;
                return true;
            }
            catch (Exception ex)
            {
                // Expected I/O, permission, crypto, argument and security failures become false;
                // any other exception propagates unchanged.
                if (ex is IOException || ex is UnauthorizedAccessException
                    || ex is CryptographicException || ex is ArgumentException
                    || ex is NotSupportedException || ex is System.Security.SecurityException)
                    return false;
                throw;
            }
            finally
            {
                if (opened != null) opened.Dispose();
            }
        }

        // Manual-entry identifier: nine decimal digits derived from the canonical
        // device identity. The first eight bytes of
        // SHA-256("quarivio-connection-id|" + deviceId), read as a little-endian UInt64,
        // are reduced modulo 1,000,000,000; values below 100,000,000 are lifted by
        // 100,000,000 so the result always starts with 1..9.
        //
        // This is a manual-entry convenience identifier, not a cryptographic commitment;
        // that role belongs to the full SHA-256 fingerprint / deviceId.
        public static string DeriveConnectionId(string deviceId)
        {
            // Null, empty or overlong input returns the all-zero sentinel, which the derivation
            // below cannot produce.
            if (string.IsNullOrEmpty(deviceId)) return "000000000";
            if (deviceId.Length > MaximumConnectionInputCharacters) return "000000000";

            byte[] domain = null;
            byte[] hash = null;
            try
            {
                domain = Encoding.UTF8.GetBytes("quarivio-connection-id|" + deviceId);
                using (var sha = SHA256.Create())
                {
                    hash = sha.ComputeHash(domain);
                }

                // Example: if the first eight hash bytes read as 12,345,678,901, the remainder is
                // 345,678,901 and is used as is, while a remainder of 42,000,000 is lifted to
                // 142,000,000.
                ulong n = BitConverter.ToUInt64(hash, 0) % 1000000000UL;

                // Output starts with 1..9 (never equals the "000000000" sentinel).
                if (n < 100000000UL) n += 100000000UL;

                // D9 pads to nine digits, though after the lift the value already has exactly
                // nine.
                return n.ToString("D9");
            }
            finally
            {
                // Zeroes the hash and the encoded input; the returned string does not depend on
                // these buffers.
                ProtectedMachineStateStorage.Clear(hash);
                ProtectedMachineStateStorage.Clear(domain);
            }
        }

        // Display-friendly: "123 456 789" — groups of 3 for ease of reading aloud.
        public static string FormatConnectionId(string nineDigit)
        {
            // Input is normalized first, so "123-456-789" and "123 456 789" both format as "123
            // 456 789"; a value that is not nine digits comes back normalized but ungrouped.
            var raw = NormalizeConnectionId(nineDigit);
            if (raw.Length != 9) return raw;
            return raw.Substring(0, 3) + " " + raw.Substring(3, 3) + " " + raw.Substring(6, 3);
        }

        // Keep only the decimal digits of the input.
        // Returns empty string if input is null, empty, too long, or has no digits.
        public static string NormalizeConnectionId(string anyFormat)
        {
            // Length is checked before scanning, so overlong input never allocates the character
            // buffer.
            if (string.IsNullOrEmpty(anyFormat) || anyFormat.Length > MaximumConnectionInputCharacters)
                return string.Empty;
            var chars = new char[anyFormat.Length];
            var count = 0;
            var scan = anyFormat;
            for (int i = 0; i < scan.Length; i++)
            {
                char c = scan[i];
                // Only ASCII 0 to 9 survive; spaces, dashes and any other characters are dropped.
                if (c >= '0' && c <= '9') chars[count++] = c;
            }
            if (count == 0) return string.Empty;
            return new string(chars, 0, count);
        }

        // Derive 32-byte shared secret with the remote party using our static private key and their static public.
        public byte[] DeriveSharedSecret(byte[] peerPublicBlob)
        {
            // Accepts a 72-byte CNG blob or a 91-byte SPKI; any other length throws
            // ArgumentException before any key work, and the normalized copy is zeroed in finally.
            var normalizedPeer = NormalizeToCngBlob(peerPublicBlob);
            try
            {
                // The peer key is imported outside the lock; only the use of our own key needs it.
                using (var peerKey = ECDiffieHellmanCngImport(normalizedPeer))
                {
                    lock (_lock)
                    {
                        ThrowIfDisposed();
                        if (_ecdh == null) throw new InvalidOperationException("Identity not initialized.");
                        // _ecdh is built with the SHA-256 hash KDF, so the result is the SHA-256
                        // of the raw ECDH secret, 32 bytes.
                        return _ecdh.DeriveKeyMaterial(peerKey);
                    }
                }
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(normalizedPeer);
            }
        }

        /// <summary>
        /// The private blob is exported under the lock, then copied, re-tagged and imported into a
        /// short-lived ECDsaCng outside it. Both private buffers are zeroed in finally, even when
        /// import or signing throws.
        /// </summary>
        internal byte[] Sign(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            byte[] exported = null;
            byte[] ecdsaPrivate = null;
            try
            {
                lock (_lock)
                {
                    ThrowIfDisposed();
                    if (_ecdh == null) throw new InvalidOperationException("Identity not initialized.");
                    // Export the existing ECDH private CNG blob and re-tag only
                    // the blob header in memory for the ECDSA import API. This
                    // keeps transport signing on the same P-256 scalar as the
                    // fingerprint, DeviceId, and SPKI.
                    exported = _ecdh.Key.Export(CngKeyBlobFormat.EccPrivateBlob);
                }

                // Confirms the exported header is still the ECDH P-256 private form before
                // SetEcdsaMagic overwrites its first four bytes.
                ValidateCngPrivateBlob(exported);
                ecdsaPrivate = CloneBytes(exported);
                SetEcdsaMagic(ecdsaPrivate, true);
                using (var key = CngKey.Import(ecdsaPrivate, CngKeyBlobFormat.EccPrivateBlob))
                using (var ecdsa = new ECDsaCng(key))
                {
                    var signature = ecdsa.SignData(data, HashAlgorithmName.SHA256);
                    // Anything other than a 64-byte R||S result is zeroed and rejected rather than
                    // returned for framing.
                    if (signature == null || signature.Length != SignatureBytes)
                    {
                        ProtectedMachineStateStorage.Clear(signature);
                        throw new CryptographicException("Fleet identity produced an invalid signature.");
                    }
                    return signature;
                }
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(ecdsaPrivate);
                ProtectedMachineStateStorage.Clear(exported);
            }
        }

        /// <summary>
        /// Never throws for bad input. Null data, or a null or wrongly sized signature, returns
        /// false up front; a null or malformed key raises ArgumentException (ArgumentNullException
        /// included), which is caught like CNG failures. The key may be a CNG blob or an SPKI.
        /// </summary>
        internal static bool VerifySignature(byte[] publicBlob, byte[] data, byte[] signature)
        {
            if (data == null || signature == null || signature.Length != SignatureBytes) return false;
            byte[] normalized = null;
            byte[] ecdsaPublic = null;
            try
            {
                // Consume the exact CNG blob already used for key agreement and
                // identity derivation. The duplicate is only re-tagged in memory
                // to satisfy the distinct ECDSA P-256 import magic.
                normalized = NormalizeToCngBlob(publicBlob);
                ecdsaPublic = CloneBytes(normalized);
                SetEcdsaMagic(ecdsaPublic, false);
                using (var key = CngKey.Import(ecdsaPublic, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key))
                {
                    return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(ecdsaPublic);
                ProtectedMachineStateStorage.Clear(normalized);
            }
        }

        /// <summary>
        /// Normalizing first means the CNG and SPKI forms of one key give the same fingerprint; a
        /// malformed key throws.
        /// </summary>
        internal static string ComputeFingerprintForPublicKey(byte[] publicBlob)
        {
            var blob = NormalizeToCngBlob(publicBlob);
            try { return ComputeFingerprint(blob); }
            finally { ProtectedMachineStateStorage.Clear(blob); }
        }

        /// <summary>
        /// As above, both encodings of one key yield the same 24-character id.
        /// </summary>
        internal static string ComputeDeviceIdForPublicKey(byte[] publicBlob)
        {
            var blob = NormalizeToCngBlob(publicBlob);
            try { return ComputeDeviceId(blob); }
            finally { ProtectedMachineStateStorage.Clear(blob); }
        }

        /// <summary>
        /// Compares keys after normalizing, so a CNG blob and the SPKI of the same key are equal;
        /// null or malformed input on either side returns false.
        /// </summary>
        internal static bool PublicKeysEqual(byte[] left, byte[] right)
        {
            byte[] decodedLeft = null;
            byte[] decodedRight = null;
            try
            {
                decodedLeft = NormalizeToCngBlob(left);
                decodedRight = NormalizeToCngBlob(right);
                return ProtectedMachineStateStorage.ConstantEquals(decodedLeft, decodedRight);
            }
            catch (ArgumentException)
            {
                return false;
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(decodedRight);
                ProtectedMachineStateStorage.Clear(decodedLeft);
            }
        }

        /// <summary>
        /// Rewrites only the four magic bytes into the ECDSA public or private magic; the length
        /// field and coordinates stay. Callers pass a copy, so their ECDH blob is left as it was.
        /// </summary>
        private static void SetEcdsaMagic(byte[] blob, bool privateKey)
        {
            var expectedLength = privateKey ? CngPrivateBlobBytes : CngPublicBlobBytes;
            if (blob == null || blob.Length != expectedLength)
                throw new ArgumentException("Fleet identity key length is invalid.", "blob");
            blob[0] = (byte)'E';
            blob[1] = (byte)'C';
            blob[2] = (byte)'S';
            blob[3] = privateKey ? (byte)'2' : (byte)'1';
        }

        /// <summary>
        /// Makes a new P-256 key pair on each call; its public blob goes out through
        /// ephemeralPublicBlob and its private half is disposed with eph. The receiver rederives
        /// the same hashed secret from this blob and its own static key through DeriveSharedSecret.
        /// </summary>
        public static byte[] DeriveSharedSecretEphemeral(out byte[] ephemeralPublicBlob, byte[] peerPublicBlob)
        {
            var normalizedPeer = NormalizeToCngBlob(peerPublicBlob);
            try
            {
                using (var eph = new ECDiffieHellmanCng(256)
                {
                    KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash,
                    HashAlgorithm = CngAlgorithm.Sha256
                })
                {
                    var ephPub = eph.PublicKey.ToByteArray();
                    // Validated before it is handed out, so Seal never frames an ephemeral blob of
                    // an unexpected form.
                    ValidateCngPublicBlob(ephPub);
                    ephemeralPublicBlob = ephPub;

                    using (var peerKey = ECDiffieHellmanCngImport(normalizedPeer))
                    {
                        return eph.DeriveKeyMaterial(peerKey);
                    }
                }
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(normalizedPeer);
            }
        }

        /// <summary>
        /// Validation runs before import, so anything other than the ECDH P-256 public magic with
        /// key length 32 throws ArgumentException.
        /// </summary>
        private static CngKey ECDiffieHellmanCngImport(byte[] blob)
        {
            ValidateCngPublicBlob(blob);
            return CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob);
        }

        /// <summary>
        /// Always returns a new 72-byte array that the caller may clear; the input array is never
        /// modified.
        /// </summary>
        private static byte[] NormalizeToCngBlob(byte[] anyPublic)
        {
            if (anyPublic == null) throw new ArgumentNullException("anyPublic");
            if (anyPublic.Length == CngPublicBlobBytes)
            {
                ValidateCngPublicBlob(anyPublic);
                return CloneBytes(anyPublic);
            }
            // Accept both the 72-byte CNG blob and the 91-byte SubjectPublicKeyInfo form,
            // but always normalize to the 72-byte CNG blob before import or storage.
            if (anyPublic.Length == SpkiPublicBlobBytes) return SpkiToCngBlobP256(anyPublic);
            throw new ArgumentException("Peer public key length or format is invalid.", "anyPublic");
        }

        /// <summary>
        /// Copies X and Y (bytes 8 to 71 of the CNG blob) after the fixed prefix; this is the exact
        /// inverse of SpkiToCngBlobP256.
        /// </summary>
        public static byte[] CngBlobToSpkiP256(byte[] cngBlob)
        {
            ValidateCngPublicBlob(cngBlob);
            var spki = new byte[SpkiPublicBlobBytes];
            Buffer.BlockCopy(SpkiP256Prefix, 0, spki, 0, SpkiP256Prefix.Length);
            Buffer.BlockCopy(cngBlob, 8, spki, SpkiP256Prefix.Length, 64);
            return spki;
        }

        /// <summary>
        /// Only the exact canonical prefix is accepted, so any other encoding of a key is refused
        /// rather than parsed.
        /// </summary>
        public static byte[] SpkiToCngBlobP256(byte[] spki)
        {
            if (spki == null || spki.Length != SpkiPublicBlobBytes)
                throw new ArgumentException("SPKI must be an exact P-256 public key.", "spki");
            for (int i = 0; i < SpkiP256Prefix.Length; i++)
                if (spki[i] != SpkiP256Prefix[i])
                    throw new ArgumentException("SPKI prefix is not canonical P-256.", "spki");
            var cng = new byte[CngPublicBlobBytes];
            cng[0] = (byte)'E'; cng[1] = (byte)'C'; cng[2] = (byte)'K'; cng[3] = (byte)'1';
            // Key length 32, little-endian; bytes 5 to 7 stay zero from allocation, as
            // ValidateCngPublicBlob requires.
            cng[4] = 32;
            Buffer.BlockCopy(spki, SpkiP256Prefix.Length, cng, 8, 64);
            ValidateCngPublicBlob(cng);
            return cng;
        }

        /// <summary>
        /// Requires the product root, the storage directory and a regular file at the identity
        /// path; a directory with that name fails. Neither directory may be a reparse point or a
        /// device, and both must pass the storage ACL check for the chosen mode.
        /// </summary>
        private bool HasTrustedExistingLayoutReadOnly()
        {
            if (!Directory.Exists(_productRoot) || !Directory.Exists(_storageDirectory)
                || !File.Exists(_identityFile) || Directory.Exists(_identityFile))
                return false;
            if ((File.GetAttributes(_productRoot) & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0
                || (File.GetAttributes(_storageDirectory) & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
                return false;
            return ProtectedMachineStateStorage.IsTrustedDirectoryAcl(_productRoot, _useCurrentUserAcl)
                && ProtectedMachineStateStorage.IsTrustedDirectoryAcl(_storageDirectory, _useCurrentUserAcl);
        }

        /// <summary>
        /// When Prepare returns true, the stored identity must load or construction fails;
        /// otherwise a new key is generated and written with replaceUntrustedExisting set to true.
        /// </summary>
        private void LoadOrCreate()
        {
            if (ProtectedMachineStateStorage.Prepare(_productRoot, _storageDirectory, _identityFile, _useCurrentUserAcl))
            {
                if (TryLoad()) return;
                // Never regenerate over an untrusted, foreign, replayed, or cryptographically invalid
                // file.  Regeneration would silently change this node's identity and could bypass TOFU.
                throw new CryptographicException("Stored fleet identity failed authenticated validation; explicit re-enrollment is required.");
            }

            // Starts from empty fields, so every value CreateNew sets belongs to the new key.
            ResetIdentity();
            CreateNew();
            // If the write fails, the key that never reached disk is disposed before the exception
            // leaves the constructor.
            try { Save(true); }
            catch { ResetIdentity(); throw; }
        }

        /// <summary>
        /// Returns false rather than throwing for format, DPAPI, parse or key-mismatch failures,
        /// and sets fields only after every check passes. The steps run in this order: trusted
        /// read, envelope, Unprotect, plaintext parse, header checks, private import, then
        /// comparison of the derived public key with the stored one. Every intermediate buffer is
        /// zeroed, and any key not moved into the fields is disposed, in finally.
        /// </summary>
        private bool TryLoad()
        {
            byte[] envelope = null;
            byte[] protectedPayload = null;
            byte[] plaintext = null;
            byte[] privateBlob = null;
            byte[] publicBlob = null;
            byte[] derivedPublic = null;
            byte[] canonicalSpki = null;
            CngKey importedKey = null;
            ECDiffieHellmanCng importedIdentity = null;
            try
            {
                envelope = ProtectedMachineStateStorage.ReadExactTrusted(
                    _identityFile, MaximumStoredIdentityBytes, _useCurrentUserAcl);
                if (!TryExtractEnvelope(envelope, out protectedPayload)) return false;

                // LocalMachine scope ties the payload to this machine; a copy taken elsewhere
                // fails here with CryptographicException, which becomes false.
                plaintext = ProtectedData.Unprotect(
                    protectedPayload, IdentityEntropy, DataProtectionScope.LocalMachine);
                if (!TryParsePlaintext(plaintext, out privateBlob, out publicBlob)) return false;
                ValidateCngPrivateBlob(privateBlob);
                ValidateCngPublicBlob(publicBlob);

                // Reconstruct the exported private CNG key into the same concrete ECDH
                // implementation used by key agreement and Sign(). The stored public
                // half is redundant plaintext; require it to match the imported private
                // scalar so a mixed-up envelope cannot advertise one key and sign with
                // another. The raw private blob lives only in these temporary buffers;
                // FleetIdentity has no long-lived raw private-key field.
                importedKey = CngKey.Import(privateBlob, CngKeyBlobFormat.EccPrivateBlob);
                importedIdentity = new ECDiffieHellmanCng(importedKey)
                {
                    KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash,
                    HashAlgorithm = CngAlgorithm.Sha256
                };
                derivedPublic = importedIdentity.PublicKey.ToByteArray();
                ValidateCngPublicBlob(derivedPublic);
                if (!ProtectedMachineStateStorage.ConstantEquals(derivedPublic, publicBlob)) return false;
                canonicalSpki = CngBlobToSpkiP256(derivedPublic);

                // Ownership moves into the fields and the locals are nulled, so the finally block
                // does not dispose the live key.
                lock (_lock)
                {
                    _ecdh = importedIdentity;
                    importedIdentity = null;
                    _importedIdentityKey = importedKey;
                    importedKey = null;
                    _staticPublicBlob = CloneBytes(derivedPublic);
                    _staticPublicSpki = CloneBytes(canonicalSpki);
                    _fingerprint = ComputeFingerprint(derivedPublic);
                    _deviceId = ComputeDeviceId(derivedPublic);
                }
                return true;
            }
            catch (CryptographicException) { return false; }
            catch (InvalidDataException) { return false; }
            catch (EndOfStreamException) { return false; }
            catch (ArgumentException) { return false; }
            finally
            {
                if (importedIdentity != null) importedIdentity.Dispose();
                if (importedKey != null) importedKey.Dispose();
                ProtectedMachineStateStorage.Clear(canonicalSpki);
                ProtectedMachineStateStorage.Clear(derivedPublic);
                ProtectedMachineStateStorage.Clear(publicBlob);
                ProtectedMachineStateStorage.Clear(privateBlob);
                ProtectedMachineStateStorage.Clear(plaintext);
                ProtectedMachineStateStorage.Clear(protectedPayload);
                ProtectedMachineStateStorage.Clear(envelope);
            }
        }

        /// <summary>
        /// The SHA-256 hash KDF set here matches TryLoad, so DeriveSharedSecret returns the same
        /// kind of output for a new key and a loaded one.
        /// </summary>
        private void CreateNew()
        {
            var ecdh = new ECDiffieHellmanCng(256)
            {
                KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash,
                HashAlgorithm = CngAlgorithm.Sha256
            };
            byte[] blob = null;
            byte[] spki = null;
            try
            {
                blob = ecdh.PublicKey.ToByteArray();
                ValidateCngPublicBlob(blob);
                spki = CngBlobToSpkiP256(blob);
                lock (_lock)
                {
                    // Nulling the local means finally disposes the key only when a step before
                    // this point threw.
                    _ecdh = ecdh;
                    ecdh = null;
                    _staticPublicBlob = CloneBytes(blob);
                    _staticPublicSpki = CloneBytes(spki);
                    _fingerprint = ComputeFingerprint(blob);
                    _deviceId = ComputeDeviceId(blob);
                }
            }
            finally
            {
                if (ecdh != null) ecdh.Dispose();
                ProtectedMachineStateStorage.Clear(spki);
                ProtectedMachineStateStorage.Clear(blob);
            }
        }

        /// <summary>
        /// Exports the private key under the lock, wraps it in plaintext, DPAPI and envelope
        /// layers, and writes the result. Every layer's buffer is zeroed in finally, including on
        /// failure.
        /// </summary>
        private void Save(bool replaceUntrustedExisting)
        {
            byte[] privateBlob = null;
            byte[] publicBlob = null;
            byte[] plaintext = null;
            byte[] protectedPayload = null;
            byte[] envelope = null;
            try
            {
                lock (_lock)
                {
                    ThrowIfDisposed();
                    if (_ecdh == null || _staticPublicBlob == null)
                        throw new InvalidOperationException("Fleet identity is not initialized.");
                    privateBlob = _ecdh.Key.Export(CngKeyBlobFormat.EccPrivateBlob);
                    publicBlob = CloneBytes(_staticPublicBlob);
                }
                ValidateCngPrivateBlob(privateBlob);
                ValidateCngPublicBlob(publicBlob);
                plaintext = BuildPlaintext(privateBlob, publicBlob);
                protectedPayload = ProtectedData.Protect(
                    plaintext, IdentityEntropy, DataProtectionScope.LocalMachine);
                // The payload must fit the file budget after the 8-byte magic and 4-byte length,
                // which is the same bound TryExtractEnvelope enforces on load.
                if (protectedPayload == null || protectedPayload.Length == 0
                    || protectedPayload.Length > MaximumStoredIdentityBytes - EnvelopeMagic.Length - 4)
                    throw new CryptographicException("DPAPI returned an invalid fleet identity payload.");
                envelope = BuildEnvelope(protectedPayload);
                ProtectedMachineStateStorage.WriteAtomic(
                    _identityFile, envelope, MaximumStoredIdentityBytes, replaceUntrustedExisting, _useCurrentUserAcl);
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(envelope);
                ProtectedMachineStateStorage.Clear(protectedPayload);
                ProtectedMachineStateStorage.Clear(plaintext);
                ProtectedMachineStateStorage.Clear(publicBlob);
                ProtectedMachineStateStorage.Clear(privateBlob);
            }
        }

        /// <summary>
        /// Layout: 8-byte magic, Int32 version, Int32 length 104, private blob, Int32 length 72,
        /// public blob, 196 bytes in all. BinaryWriter writes the Int32 fields little-endian and
        /// the arrays without a prefix of their own.
        /// </summary>
        private static byte[] BuildPlaintext(byte[] privateBlob, byte[] publicBlob)
        {
            ValidateCngPrivateBlob(privateBlob);
            ValidateCngPublicBlob(publicBlob);
            using (var ms = new MemoryStream(MaximumPlainIdentityBytes))
            using (var bw = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                bw.Write(PlainMagic);
                bw.Write(CurrentFormatVersion);
                bw.Write(privateBlob.Length);
                bw.Write(privateBlob);
                bw.Write(publicBlob.Length);
                bw.Write(publicBlob);
                bw.Flush();
                if (ms.Length <= 0 || ms.Length > MaximumPlainIdentityBytes)
                    throw new InvalidDataException("Fleet identity plaintext exceeds its budget.");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Parses exactly the BuildPlaintext layout. Each field is checked against the remaining
        /// bytes before it is read, the lengths must equal the fixed blob sizes, and any byte after
        /// the public blob makes the result false.
        /// </summary>
        private static bool TryParsePlaintext(byte[] plaintext, out byte[] privateBlob, out byte[] publicBlob)
        {
            privateBlob = null; publicBlob = null;
            if (plaintext == null || plaintext.Length == 0 || plaintext.Length > MaximumPlainIdentityBytes)
                return false;
            try
            {
                using (var ms = new MemoryStream(plaintext, false))
                using (var br = new BinaryReader(ms, Encoding.UTF8, true))
                {
                    if (ms.Length - ms.Position < PlainMagic.Length) return false;
                    var magic = br.ReadBytes(PlainMagic.Length);
                    try { if (!ProtectedMachineStateStorage.ConstantEquals(magic, PlainMagic)) return false; }
                    finally { ProtectedMachineStateStorage.Clear(magic); }
                    if (ms.Length - ms.Position < 4 || br.ReadInt32() != CurrentFormatVersion) return false;

                    if (ms.Length - ms.Position < 4) return false;
                    var privateLength = br.ReadInt32();
                    if (privateLength != CngPrivateBlobBytes || ms.Length - ms.Position < privateLength) return false;
                    privateBlob = br.ReadBytes(privateLength);
                    if (privateBlob.Length != privateLength || ms.Length - ms.Position < 4) return false;

                    var publicLength = br.ReadInt32();
                    if (publicLength != CngPublicBlobBytes || ms.Length - ms.Position < publicLength) return false;
                    publicBlob = br.ReadBytes(publicLength);
                    return publicBlob.Length == publicLength && ms.Position == ms.Length;
                }
            }
            catch (Exception ex)
            {
                // On a failed read, partial blobs are zeroed before the out values are nulled;
                // other exception types propagate.
                if (ex is IOException || ex is ArgumentException)
                {
                    ProtectedMachineStateStorage.Clear(privateBlob);
                    ProtectedMachineStateStorage.Clear(publicBlob);
                    privateBlob = null; publicBlob = null;
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Layout: magic, the payload length as a 4-byte BitConverter Int32, then the payload;
        /// checked turns an overflowing sum into an exception before the budget test.
        /// </summary>
        private static byte[] BuildEnvelope(byte[] protectedPayload)
        {
            var total = checked(EnvelopeMagic.Length + 4 + protectedPayload.Length);
            if (total > MaximumStoredIdentityBytes)
                throw new InvalidDataException("Fleet identity envelope exceeds its budget.");
            var envelope = new byte[total];
            Buffer.BlockCopy(EnvelopeMagic, 0, envelope, 0, EnvelopeMagic.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(protectedPayload.Length), 0, envelope, EnvelopeMagic.Length, 4);
            Buffer.BlockCopy(protectedPayload, 0, envelope, EnvelopeMagic.Length + 4, protectedPayload.Length);
            return envelope;
        }

        /// <summary>
        /// Accepts only an envelope of at least one payload byte whose length field equals the
        /// remaining bytes exactly; for example, a 1,000-byte file must declare 988.
        /// </summary>
        private static bool TryExtractEnvelope(byte[] envelope, out byte[] protectedPayload)
        {
            protectedPayload = null;
            if (envelope == null || envelope.Length < EnvelopeMagic.Length + 5
                || envelope.Length > MaximumStoredIdentityBytes) return false;
            for (int i = 0; i < EnvelopeMagic.Length; i++)
                if (envelope[i] != EnvelopeMagic[i]) return false;
            var payloadLength = BitConverter.ToInt32(envelope, EnvelopeMagic.Length);
            if (payloadLength <= 0 || payloadLength > MaximumStoredIdentityBytes - EnvelopeMagic.Length - 4
                || payloadLength != envelope.Length - EnvelopeMagic.Length - 4) return false;
            protectedPayload = new byte[payloadLength];
            Buffer.BlockCopy(envelope, EnvelopeMagic.Length + 4, protectedPayload, 0, payloadLength);
            return true;
        }

        /// <summary>
        /// Requires the ECDH public P-256 magic and a key length of exactly 32 in bytes 4 to 7; an
        /// ECDSA-tagged blob or a blob of another size throws ArgumentException.
        /// </summary>
        private static void ValidateCngPublicBlob(byte[] blob)
        {
            if (blob == null || blob.Length != CngPublicBlobBytes
                || blob[0] != (byte)'E' || blob[1] != (byte)'C' || blob[2] != (byte)'K' || blob[3] != (byte)'1'
                || blob[4] != 32 || blob[5] != 0 || blob[6] != 0 || blob[7] != 0)
                throw new ArgumentException("CNG public key is not canonical ECDH P-256.", "blob");
        }

        /// <summary>
        /// The private counterpart: the ECDH private magic, key length 32 and exactly 104 bytes,
        /// otherwise ArgumentException.
        /// </summary>
        private static void ValidateCngPrivateBlob(byte[] blob)
        {
            if (blob == null || blob.Length != CngPrivateBlobBytes
                || blob[0] != (byte)'E' || blob[1] != (byte)'C' || blob[2] != (byte)'K' || blob[3] != (byte)'2'
                || blob[4] != 32 || blob[5] != 0 || blob[6] != 0 || blob[7] != 0)
                throw new ArgumentException("CNG private key is not canonical ECDH P-256.", "blob");
        }

        /// <summary>
        /// Lower-case hex of the full SHA-256 with a colon after every two bytes: 16 groups of four
        /// hex characters and 15 colons, 79 characters.
        /// </summary>
        private static string ComputeFingerprint(byte[] publicBlob)
        {
            byte[] hash = null;
            try
            {
                using (var sha = SHA256.Create()) hash = sha.ComputeHash(publicBlob);
                var sb = new StringBuilder(79);
                for (int i = 0; i < hash.Length; i++)
                {
                    if (i > 0 && (i % 2) == 0) sb.Append(':');
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
            finally { ProtectedMachineStateStorage.Clear(hash); }
        }

        /// <summary>
        /// The first 12 of the 32 hash bytes as lower-case hex, 24 characters; the fingerprint of
        /// the same blob starts with the same hex digits, split by colons.
        /// </summary>
        private static string ComputeDeviceId(byte[] publicBlob)
        {
            byte[] hash = null;
            try
            {
                using (var sha = SHA256.Create()) hash = sha.ComputeHash(publicBlob);
                var sb = new StringBuilder(24);
                for (int i = 0; i < 12; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
            finally { ProtectedMachineStateStorage.Clear(hash); }
        }

        private static byte[] CloneBytes(byte[] value)
        {
            if (value == null) return null;
            var copy = new byte[value.Length];
            Buffer.BlockCopy(value, 0, copy, 0, value.Length);
            return copy;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("FleetIdentity");
        }

        /// <summary>
        /// Dispose errors are swallowed so the remaining fields are still cleared; the public
        /// arrays are zeroed before they are dropped.
        /// </summary>
        private void ResetIdentity()
        {
            lock (_lock)
            {
                try { if (_ecdh != null) _ecdh.Dispose(); } catch { }
                try { if (_importedIdentityKey != null) _importedIdentityKey.Dispose(); } catch { }
                _ecdh = null;
                _importedIdentityKey = null;
                ProtectedMachineStateStorage.Clear(_staticPublicBlob);
                ProtectedMachineStateStorage.Clear(_staticPublicSpki);
                _staticPublicBlob = null;
                _staticPublicSpki = null;
                _fingerprint = null;
                _deviceId = null;
            }
        }

        // FleetProtocol's view of this identity: the private-key operations above and the
        // public-key statics.
        byte[] IFleetPacketKeys.Sign(byte[] data) => Sign(data);

        /// <summary>
        /// Explicit forms are needed because Sign is internal and the other two are static, and
        /// neither kind can implement an interface member implicitly; StaticPublicBlob and
        /// DeriveSharedSecret are matched by the public instance members.
        /// </summary>
        byte[] IFleetPacketKeys.DeriveSharedSecretEphemeral(out byte[] ephemeralPublicBlob, byte[] peerPublicBlob)
            => DeriveSharedSecretEphemeral(out ephemeralPublicBlob, peerPublicBlob);

        bool IFleetPacketKeys.VerifySignature(byte[] publicBlob, byte[] data, byte[] signature)
            => VerifySignature(publicBlob, data, signature);

        /// <summary>
        /// The flag is set under the lock, so only the first call reaches ResetIdentity; afterwards
        /// Sign, Save and DeriveSharedSecret throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            ResetIdentity();
        }
    }

    /// <summary>One encrypted orchestration packet.</summary>
    public class SealedFleetPacket
    {
        public FleetMessageKind Kind { get; set; }
        public string SenderDeviceId { get; set; }
        public byte[] SenderStaticPublicBlob { get; set; }   // 72-byte P-256 CNG blob as exported from ECDiffieHellmanCng.PublicKey.ToByteArray()
        public byte[] EphemeralPublicBlob { get; set; }
        public long Nonce { get; set; }
        public byte[] Iv { get; set; }
        public byte[] Ciphertext { get; set; }
        public byte[] Mac { get; set; }
        public byte[] Signature { get; set; }                // 64-byte raw R||S signature
    }

    /// <summary>Received orchestration packet after decrypt + verify.</summary>
    public class OpenedFleetPacket
    {
        public FleetMessageKind Kind { get; set; }
        public string SenderDeviceId { get; set; }
        /// <summary>
        /// Taken from the signed frame itself; the sender id and fingerprint below are both derived
        /// from it.
        /// </summary>
        public byte[] SenderStaticPublicBlob { get; set; }
        public string SenderFingerprint { get; set; }
        /// <summary>
        /// The sender's nonce as framed; TryAcceptReplay reads its upper bits as the send time.
        /// </summary>
        public long Nonce { get; set; }
        public DateTime ReceivedAt { get; set; }
        public byte[] Plaintext { get; set; }
    }

    /// <summary>
    /// The key operations FleetProtocol needs from a device identity. FleetIdentity provides
    /// them with its CNG P-256 key; the public-key operations match FleetIdentity's statics.
    /// </summary>
    internal interface IFleetPacketKeys
    {
        /// <summary>72-byte CNG public blob of the static key.</summary>
        byte[] StaticPublicBlob { get; }
        /// <summary>64-byte P1363 ECDSA-SHA256 signature with the static key.</summary>
        byte[] Sign(byte[] data);
        /// <summary>SHA-256 of the ECDH secret between the static key and <paramref name="peerPublicBlob"/>.</summary>
        byte[] DeriveSharedSecret(byte[] peerPublicBlob);
        /// <summary>SHA-256 of the ECDH secret between a fresh key pair and <paramref name="peerPublicBlob"/>.</summary>
        byte[] DeriveSharedSecretEphemeral(out byte[] ephemeralPublicBlob, byte[] peerPublicBlob);
        /// <summary>
        /// FleetIdentity's version returns false instead of throwing on malformed keys or
        /// signatures, and Open drops the datagram on false.
        /// </summary>
        bool VerifySignature(byte[] publicBlob, byte[] data, byte[] signature);
    }

    /// <summary>
    /// Wire format of fleet datagrams.
    ///
    /// Discovery (opened with the LAN phrase alone, so any fleet member can read it):
    ///   magic 0xDF13 (LE) | version 2 | kind | sender static blob (72) | nonce (8)
    ///   | AEAD(IV 16 | CT | TAG 32) | signature (64)
    /// keyed by HKDF(phrase) and signed by the sender's static key.
    ///
    /// Addressed packets (readable only by the recipient):
    ///   magic 0xF1EE (LE) | version 2 | kind | sender static blob (72) | ephemeral blob (72)
    ///   | nonce (8) | AEAD(IV 16 | CT | TAG 32) | signature (64)
    /// keyed by HKDF(ECDH(ephemeral, recipient static), salt = phrase) with the recipient's
    /// static key bound into the AEAD associated data, and signed by the sender's static key.
    ///
    /// The nonce carries the sender's clock: its upper bits are Unix milliseconds (shifted left
    /// 16) and it grows strictly per sending process. TryAcceptReplay refuses a nonce outside the
    /// freshness window or one already accepted from the same sender.
    /// </summary>
    public static class FleetProtocol
    {
        /// <summary>
        /// Distinct magics let Open and OpenDiscovery reject each other's datagrams from the first
        /// two bytes alone.
        /// </summary>
        internal const ushort DiscoveryMagic = 0xDF13;
        internal const ushort PacketMagic = 0xF1EE;
        internal const byte Version = 2;
        internal const int BlobBytes = FleetIdentity.CngPublicBlobBytes;
        internal const int SignatureBytes = FleetIdentity.SignatureBytes;
        /// <summary>
        /// Upper bound applied both to frames built by SignAndFrame and to datagrams accepted by
        /// Open and OpenDiscovery.
        /// </summary>
        internal const int MaxDatagramBytes = 65507;
        internal static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Cap on each replay table, checked after a sweep.
        /// </summary>
        internal const int MaxReplayEntries = 65536;

        /// <summary>
        /// 84 bytes: magic 2, version 1, kind 1, sender blob 72, nonce 8.
        /// </summary>
        private const int DiscoveryHeaderBytes = 2 + 1 + 1 + BlobBytes + 8;
        /// <summary>
        /// 156 bytes; it adds the 72-byte ephemeral blob before the nonce.
        /// </summary>
        private const int PacketHeaderBytes = 2 + 1 + 1 + BlobBytes + BlobBytes + 8;
        /// <summary>
        /// Smallest possible AEAD body (IV, 16 ciphertext bytes and tag); a shorter datagram is
        /// refused before any crypto.
        /// </summary>
        private const int MinAeadBytes = AeadCbcHmac.IvBytes + 16 + AeadCbcHmac.TagBytes;

        /// <summary>
        /// HKDF salt and info values; changing any of them changes every derived key, so senders
        /// and receivers must share them.
        /// </summary>
        private static readonly byte[] DiscoverySalt = Encoding.ASCII.GetBytes("quarivio-fleet-discovery-v2");
        private const string DiscoveryInfo = "quarivio-fleet-discovery-key";
        private const string PacketInfo = "quarivio-fleet-packet-key";

        /// <summary>
        /// Last nonce handed out in this process, shared by Seal and SealDiscovery.
        /// </summary>
        private static long _lastNonce;
        /// <summary>
        /// Counts calls to TryAcceptReplay to pace the periodic sweeps.
        /// </summary>
        private static long _replayChecks;
        /// <summary>
        /// Keyed by "sender:nonce"; the value is the expiry in Unix milliseconds.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> _seenDiscovery = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, long> _seenPackets = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        // ------------------------------------------------------------------ public API

        /// <summary>Seals <paramref name="payload"/> for the peer whose static key is <paramref name="peerStaticPublic"/>.</summary>
        public static byte[] Seal(FleetIdentity identity, byte[] peerStaticPublic, FleetMessageKind kind,
            byte[] payload, byte[] sharedPhrase)
            => Seal((IFleetPacketKeys)identity, peerStaticPublic, kind, payload, sharedPhrase);

        /// <summary>Opens a packet addressed to <paramref name="identity"/>; null when it is not one, or fails any check.</summary>
        public static OpenedFleetPacket Open(FleetIdentity identity, byte[] datagram, byte[] sharedPhrase)
            => Open((IFleetPacketKeys)identity, datagram, sharedPhrase);

        /// <summary>Seals a discovery datagram that any holder of the phrase can open.</summary>
        public static byte[] SealDiscovery(FleetIdentity identity, FleetMessageKind kind, byte[] payload, byte[] sharedPhrase)
            => SealDiscovery((IFleetPacketKeys)identity, kind, payload, sharedPhrase);

        /// <summary>Opens a discovery datagram; null when it is malformed, forged or keyed by another phrase.</summary>
        public static OpenedFleetPacket OpenDiscovery(byte[] datagram, byte[] sharedPhrase)
            => OpenDiscovery(datagram, sharedPhrase, FleetIdentity.VerifySignature);

        /// <summary>
        /// Accepts each (sender, nonce) once while its timestamp lies within the freshness window.
        /// Discovery and addressed packets keep separate tables.
        /// </summary>
        public static bool TryAcceptReplay(OpenedFleetPacket packet, bool discovery)
        {
            // Null packets, missing sender ids and non-positive nonces are refused outright.
            if (packet == null || string.IsNullOrEmpty(packet.SenderDeviceId) || packet.Nonce <= 0) return false;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Undoes the << 16 in NextNonce; for example, nonce 65,536,005 gives 1,000 ms.
            long sentMs = packet.Nonce >> 16;
            long windowMs = (long)ReplayWindow.TotalMilliseconds;
            // The window is 120,000 ms on either side: at now = 1,000,000, sentMs from 880,000
            // through 1,120,000 passes.
            if (sentMs < nowMs - windowMs || sentMs > nowMs + windowMs) return false;

            var seen = discovery ? _seenDiscovery : _seenPackets;
            // Expired entries are swept every 1024 checks and whenever the table is full.
            if ((Interlocked.Increment(ref _replayChecks) & 1023) == 0 || seen.Count >= MaxReplayEntries) Purge(seen, nowMs);
            // A table still full after a sweep refuses new packets rather than evicting live
            // entries.
            if (seen.Count >= MaxReplayEntries) return false;
            // Entries live as long as the nonce could still pass the window check above.
            return seen.TryAdd(packet.SenderDeviceId + ":" + packet.Nonce.ToString(System.Globalization.CultureInfo.InvariantCulture),
                               sentMs + windowMs);
        }

        // ------------------------------------------------------------------ core

        internal static byte[] Seal(IFleetPacketKeys keys, byte[] peerStaticPublic, FleetMessageKind kind,
            byte[] payload, byte[] sharedPhrase)
        {
            // Order: check keys, run ephemeral ECDH against the recipient, build the header with a
            // fresh nonce, derive the key, encrypt with header plus recipient blob as associated
            // data, then sign header and body. The recipient blob is bound but not sent; Open
            // supplies its own StaticPublicBlob, so a packet opened by another identity meets a
            // different secret and different associated data.
            if (keys == null) throw new ArgumentNullException(nameof(keys));
            byte[] senderBlob = RequireBlob(keys.StaticPublicBlob, "sender");
            // A 91-byte SPKI is converted; any length other than 72 after that throws
            // ArgumentException.
            byte[] recipientBlob = RequireBlob(NormalizePeer(peerStaticPublic), "recipient");
            byte[] ephemeral = null;
            byte[] secret = null;
            byte[] key = null;
            try
            {
                secret = keys.DeriveSharedSecretEphemeral(out ephemeral, recipientBlob);
                // Checked so the copy into the header below always takes exactly 72 bytes.
                RequireBlob(ephemeral, "ephemeral");
                long nonce = NextNonce();
                byte[] header = new byte[PacketHeaderBytes];
                WriteHeaderStart(header, PacketMagic, kind);
                Buffer.BlockCopy(senderBlob, 0, header, 4, BlobBytes);
                Buffer.BlockCopy(ephemeral, 0, header, 4 + BlobBytes, BlobBytes);
                // The nonce sits at offset 148, after magic, version, kind and both blobs.
                WriteInt64(header, 4 + 2 * BlobBytes, nonce);

                key = PacketKey(secret, sharedPhrase);
                // A null payload seals as empty.
                byte[] sealedBody = AeadCbcHmac.Encrypt(key, payload ?? Array.Empty<byte>(), Concat(header, recipientBlob));
                return SignAndFrame(keys, header, sealedBody);
            }
            finally
            {
                // The secret and the derived key are zeroed even when encryption or signing
                // throws.
                Clear(secret);
                Clear(key);
            }
        }

        internal static OpenedFleetPacket Open(IFleetPacketKeys keys, byte[] datagram, byte[] sharedPhrase)
        {
            // Cheap checks run first (size bounds, magic and version) before any crypto; any
            // failure returns null.
            if (keys == null || datagram == null || datagram.Length > MaxDatagramBytes ||
                datagram.Length < PacketHeaderBytes + MinAeadBytes + SignatureBytes ||
                ReadUInt16(datagram, 0) != PacketMagic || datagram[2] != Version)
                return null;

            byte[] secret = null;
            byte[] key = null;
            try
            {
                byte[] senderBlob = Slice(datagram, 4, BlobBytes);
                byte[] ephemeral = Slice(datagram, 4 + BlobBytes, BlobBytes);
                // The signature covers everything before the last 64 bytes and is checked before
                // ECDH, so a forged frame costs no key agreement or decryption.
                if (!VerifyFrame(keys.VerifySignature, senderBlob, datagram)) return null;

                byte[] recipientBlob = keys.StaticPublicBlob;
                if (recipientBlob == null) return null;
                // Our static key with the sender's ephemeral key gives the same hashed secret the
                // sender got from its ephemeral key with our static key.
                secret = keys.DeriveSharedSecret(ephemeral);
                key = PacketKey(secret, sharedPhrase);
                byte[] header = Slice(datagram, 0, PacketHeaderBytes);
                // The body is everything between the 156-byte header and the trailing signature.
                byte[] body = Slice(datagram, PacketHeaderBytes, datagram.Length - PacketHeaderBytes - SignatureBytes);
                byte[] plaintext = AeadCbcHmac.Decrypt(key, body, Concat(header, recipientBlob));
                return BuildOpened((FleetMessageKind)datagram[3], senderBlob, ReadInt64(datagram, 4 + 2 * BlobBytes), plaintext);
            }
            catch (CryptographicException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            finally
            {
                Clear(secret);
                Clear(key);
            }
        }

        /// <summary>
        /// Same framing as Seal without the ephemeral blob. The key depends only on the phrase, so
        /// any holder of it can open the datagram; the signature is what ties it to the sender.
        /// </summary>
        internal static byte[] SealDiscovery(IFleetPacketKeys keys, FleetMessageKind kind, byte[] payload, byte[] sharedPhrase)
        {
            if (keys == null) throw new ArgumentNullException(nameof(keys));
            byte[] senderBlob = RequireBlob(keys.StaticPublicBlob, "sender");
            byte[] key = null;
            try
            {
                byte[] header = new byte[DiscoveryHeaderBytes];
                WriteHeaderStart(header, DiscoveryMagic, kind);
                Buffer.BlockCopy(senderBlob, 0, header, 4, BlobBytes);
                // The nonce sits at offset 76, right after the sender blob.
                WriteInt64(header, 4 + BlobBytes, NextNonce());
                key = DiscoveryKey(sharedPhrase);
                // Only the header is associated data, since there is no recipient to bind.
                byte[] sealedBody = AeadCbcHmac.Encrypt(key, payload ?? Array.Empty<byte>(), header);
                return SignAndFrame(keys, header, sealedBody);
            }
            finally
            {
                Clear(key);
            }
        }

        /// <summary>
        /// The verifier is a parameter; the public overload passes FleetIdentity.VerifySignature.
        /// </summary>
        internal static OpenedFleetPacket OpenDiscovery(byte[] datagram, byte[] sharedPhrase,
            Func<byte[], byte[], byte[], bool> verifySignature)
        {
            if (verifySignature == null || datagram == null || datagram.Length > MaxDatagramBytes ||
                datagram.Length < DiscoveryHeaderBytes + MinAeadBytes + SignatureBytes ||
                ReadUInt16(datagram, 0) != DiscoveryMagic || datagram[2] != Version)
                return null;

            byte[] key = null;
            try
            {
                byte[] senderBlob = Slice(datagram, 4, BlobBytes);
                if (!VerifyFrame(verifySignature, senderBlob, datagram)) return null;
                key = DiscoveryKey(sharedPhrase);
                byte[] header = Slice(datagram, 0, DiscoveryHeaderBytes);
                // The body is everything between the 84-byte header and the trailing signature.
                byte[] body = Slice(datagram, DiscoveryHeaderBytes, datagram.Length - DiscoveryHeaderBytes - SignatureBytes);
                byte[] plaintext = AeadCbcHmac.Decrypt(key, body, header);
                return BuildOpened((FleetMessageKind)datagram[3], senderBlob, ReadInt64(datagram, 4 + BlobBytes), plaintext);
            }
            catch (CryptographicException) { return null; }
            catch (ArgumentException) { return null; }
            finally
            {
                Clear(key);
            }
        }

        // ------------------------------------------------------------------ helpers

        private static OpenedFleetPacket BuildOpened(FleetMessageKind kind, byte[] senderBlob, long nonce, byte[] plaintext)
        {
            // The identity is computed from the key that signed the datagram, never taken from
            // the payload.
            return new OpenedFleetPacket
            {
                Kind = kind,
                SenderStaticPublicBlob = senderBlob,
                SenderDeviceId = FleetIdentity.ComputeDeviceIdForPublicKey(senderBlob),
                SenderFingerprint = FleetIdentity.ComputeFingerprintForPublicKey(senderBlob),
                Nonce = nonce,
                ReceivedAt = DateTime.UtcNow,
                Plaintext = plaintext,
            };
        }

        /// <summary>
        /// Signs header||body, appends the 64-byte signature, and enforces the datagram limit on
        /// the finished frame.
        /// </summary>
        private static byte[] SignAndFrame(IFleetPacketKeys keys, byte[] header, byte[] sealedBody)
        {
            byte[] signed = Concat(header, sealedBody);
            byte[] signature = keys.Sign(signed);
            if (signature == null || signature.Length != SignatureBytes)
                throw new CryptographicException("Fleet identity produced an invalid signature.");
            byte[] frame = Concat(signed, signature);
            if (frame.Length > MaxDatagramBytes)
                throw new InvalidDataException("Fleet packet exceeds the datagram limit.");
            return frame;
        }

        /// <summary>
        /// Splits off the last 64 bytes as the signature; callers have already checked that the
        /// datagram is long enough.
        /// </summary>
        private static bool VerifyFrame(Func<byte[], byte[], byte[], bool> verify, byte[] senderBlob, byte[] datagram)
        {
            byte[] signed = Slice(datagram, 0, datagram.Length - SignatureBytes);
            byte[] signature = Slice(datagram, datagram.Length - SignatureBytes, SignatureBytes);
            return verify(senderBlob, signed, signature);
        }

        /// <summary>
        /// A null phrase is treated as empty; with the fixed salt, the key is a function of the
        /// phrase alone.
        /// </summary>
        private static byte[] DiscoveryKey(byte[] sharedPhrase)
            => AeadCbcHmac.Hkdf(sharedPhrase ?? Array.Empty<byte>(), DiscoverySalt, DiscoveryInfo, AeadCbcHmac.KeyBytes);

        /// <summary>
        /// Here the phrase is the HKDF salt, so both the ECDH secret and the phrase must match for
        /// the keys to match.
        /// </summary>
        private static byte[] PacketKey(byte[] ecdhSecret, byte[] sharedPhrase)
        {
            if (ecdhSecret == null || ecdhSecret.Length == 0) throw new CryptographicException("Key agreement failed.");
            return AeadCbcHmac.Hkdf(ecdhSecret, sharedPhrase ?? Array.Empty<byte>(), PacketInfo, AeadCbcHmac.KeyBytes);
        }

        /// <summary>
        /// The upper bits are the clock in milliseconds and the low 16 bits a counter; the
        /// compare-exchange loop keeps values strictly increasing across threads. Example: at 1,000
        /// ms the floor is 65,536,000, a second call in that millisecond returns 65,536,001, and if
        /// the clock steps back, last + 1 is used.
        /// </summary>
        private static long NextNonce()
        {
            long floor = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() << 16;
            while (true)
            {
                long last = Interlocked.Read(ref _lastNonce);
                long next = Math.Max(last + 1, floor);
                if (Interlocked.CompareExchange(ref _lastNonce, next, last) == last) return next;
            }
        }

        /// <summary>
        /// Iterates a snapshot copy, so concurrent adds do not disturb the loop; entries whose
        /// expiry has passed are removed.
        /// </summary>
        private static void Purge(ConcurrentDictionary<string, long> seen, long nowMs)
        {
            foreach (var entry in seen.ToArray())
                if (entry.Value < nowMs)
                    seen.TryRemove(entry.Key, out _);
        }

        /// <summary>
        /// Only the 91-byte SPKI form is converted; everything else passes through for RequireBlob
        /// to judge.
        /// </summary>
        private static byte[] NormalizePeer(byte[] peerStaticPublic)
        {
            if (peerStaticPublic != null && peerStaticPublic.Length == FleetIdentity.SpkiPublicBlobBytes)
                return FleetIdentity.SpkiToCngBlobP256(peerStaticPublic);
            return peerStaticPublic;
        }

        /// <summary>
        /// Checks the length only; header bytes are validated later, where the blob is imported.
        /// </summary>
        private static byte[] RequireBlob(byte[] blob, string what)
        {
            if (blob == null || blob.Length != BlobBytes)
                throw new ArgumentException("Fleet " + what + " key is not a 72-byte P-256 blob.");
            return blob;
        }

        private static void WriteHeaderStart(byte[] header, ushort magic, FleetMessageKind kind)
        {
            // Magic is written least significant byte first, which is what ReadUInt16 expects.
            header[0] = (byte)magic;
            header[1] = (byte)(magic >> 8);
            header[2] = Version;
            header[3] = (byte)kind;
        }

        /// <summary>
        /// The shift binds before |, so this reads little-endian, the inverse of WriteHeaderStart.
        /// </summary>
        private static ushort ReadUInt16(byte[] b, int offset) => (ushort)(b[offset] | b[offset + 1] << 8);

        private static void WriteInt64(byte[] b, int offset, long value)
        {
            // Little-endian, least significant byte first.
            for (int i = 0; i < 8; i++) b[offset + i] = (byte)(value >> (8 * i));
        }

        private static long ReadInt64(byte[] b, int offset)
        {
            long v = 0;
            // Walks from the top byte down, so the first byte ends up least significant, matching
            // WriteInt64.
            for (int i = 7; i >= 0; i--) v = (v << 8) | b[offset + i];
            return v;
        }

        /// <summary>
        /// Returns a new copy, so packet fields do not share memory with the datagram; an
        /// out-of-range slice throws ArgumentException, which the open methods turn into null.
        /// </summary>
        private static byte[] Slice(byte[] source, int offset, int count)
        {
            var copy = new byte[count];
            Buffer.BlockCopy(source, offset, copy, 0, count);
            return copy;
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            // Builds a new array; neither input is changed.
            var joined = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, joined, 0, a.Length);
            Buffer.BlockCopy(b, 0, joined, a.Length, b.Length);
            return joined;
        }

        private static void Clear(byte[] value)
        {
            if (value != null) Array.Clear(value, 0, value.Length);
        }
    }
}
