using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core
{
    /// <summary>
    /// One protected decision-state file (allow list, pending reviews, firewall decisions, boot
    /// baselines, calibration, ledger) under CommonApplicationData\Quarivio\DecisionState. The
    /// payload is sealed with DPAPI (LocalMachine scope; CurrentUser for a test root) under
    /// entropy bound to the store's format tag and file name, and wrapped in an envelope:
    /// the 4-character tag, a format version, the sealed length and the sealed bytes. A file
    /// that was altered, copied from another store or machine, or holds a foreign layout is never
    /// returned as Loaded.
    /// </summary>
    internal sealed class ProtectedDecisionStateStore
    {
        private const string DirectoryName = "DecisionState";
        private const byte EnvelopeVersion = 1;
        private const int HeaderBytes = 4 + 1 + 4;

        private readonly string _productRoot;
        private readonly string _directory;
        private readonly byte[] _tag;
        private readonly byte[] _entropy;
        private readonly int _maximumPlaintextBytes;
        private readonly int _maximumStoreBytes;
        private readonly bool _useCurrentUserAcl;
        private readonly DataProtectionScope _scope;
        private readonly Action<string> _checkpoint;

        private ProtectedDecisionStateStore(
            string productRoot,
            bool useCurrentUserAcl,
            string fileName,
            string formatTag,
            int maximumPlaintextBytes,
            int maximumStoreBytes,
            Action<string> checkpoint)
        {
            if (string.IsNullOrWhiteSpace(productRoot))
                throw new ArgumentException("A protected decision-state root is required.", nameof(productRoot));
            if (string.IsNullOrWhiteSpace(fileName)
                || fileName != Path.GetFileName(fileName)
                || fileName == "." || fileName == ".."
                || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("The protected decision-state file name must be a plain file name.", nameof(fileName));
            if (formatTag == null || formatTag.Length != 4)
                throw new ArgumentException("The format tag must be four characters.", nameof(formatTag));
            foreach (char c in formatTag)
            {
                if (c < 0x21 || c > 0x7E)
                    throw new ArgumentException("The format tag must be printable ASCII.", nameof(formatTag));
            }
            if (maximumPlaintextBytes <= 0)
                throw new ArgumentOutOfRangeException(nameof(maximumPlaintextBytes));
            if (maximumStoreBytes <= HeaderBytes)
                throw new ArgumentOutOfRangeException(nameof(maximumStoreBytes));

            _productRoot = Path.GetFullPath(productRoot);
            _directory = Path.Combine(_productRoot, DirectoryName);
            StatePath = Path.Combine(_directory, fileName);
            _tag = Encoding.ASCII.GetBytes(formatTag);
            _entropy = Encoding.UTF8.GetBytes("Quarivio.ProtectedDecisionState.v1/" + formatTag + "/" + fileName);
            _maximumPlaintextBytes = maximumPlaintextBytes;
            _maximumStoreBytes = maximumStoreBytes;
            _useCurrentUserAcl = useCurrentUserAcl;
            _scope = useCurrentUserAcl ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
            _checkpoint = checkpoint;
        }

        internal string StatePath { get; }

        internal static ProtectedDecisionStateStore CreateProduction(
            string fileName,
            string formatTag,
            int maximumPlaintextBytes,
            int maximumStoreBytes,
            Action<string> checkpoint = null)
        {
            string machine = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrWhiteSpace(machine))
                throw new DirectoryNotFoundException("The machine application-data directory is unavailable.");
            return new ProtectedDecisionStateStore(Path.Combine(machine, "Quarivio"), false,
                fileName, formatTag, maximumPlaintextBytes, maximumStoreBytes, checkpoint);
        }

        /// <summary>A store under a caller-chosen scratch root, with current-user ACLs and DPAPI scope.</summary>
        internal static ProtectedDecisionStateStore CreateTest(
            string scopePath,
            string fileName,
            string formatTag,
            int maximumPlaintextBytes,
            int maximumStoreBytes,
            Action<string> checkpoint = null)
        {
            return new ProtectedDecisionStateStore(scopePath, true,
                fileName, formatTag, maximumPlaintextBytes, maximumStoreBytes, checkpoint);
        }

        /// <summary>
        /// Absent when no state file exists yet. Loaded with the plaintext (which the caller owns
        /// and clears) only when the file is trusted, carries this store's envelope and opens
        /// under DPAPI with this store's entropy. Untrusted for a file or folder whose ACL is not
        /// trusted or whose sealed bytes do not authenticate, Invalid for a malformed envelope or
        /// plaintext, Unavailable when the storage cannot be read at all.
        /// </summary>
        internal ProtectedStateReadResult Read()
        {
            byte[] envelope = null;
            byte[] sealedBytes = null;
            byte[] plaintext = null;
            try
            {
                if (!ProtectedMachineStateStorage.Prepare(_productRoot, _directory, StatePath, _useCurrentUserAcl))
                    return Result(ProtectedStateReadStatus.Absent, null, null);
                if (!ProtectedMachineStateStorage.IsTrustedFileAcl(StatePath, _useCurrentUserAcl))
                    return Result(ProtectedStateReadStatus.Untrusted, null, "The protected decision-state file ACL is not trusted.");

                Checkpoint("read.before-open");
                envelope = ProtectedMachineStateStorage.ReadExactTrusted(StatePath, _maximumStoreBytes, _useCurrentUserAcl);
                sealedBytes = OpenEnvelope(envelope);
                plaintext = ProtectedData.Unprotect(sealedBytes, _entropy, _scope);
                if (plaintext == null || plaintext.Length == 0 || plaintext.Length > _maximumPlaintextBytes)
                    throw new InvalidDataException("The protected decision-state plaintext size is invalid.");

                var loaded = Result(ProtectedStateReadStatus.Loaded, plaintext, null);
                plaintext = null;
                return loaded;
            }
            catch (UnauthorizedAccessException ex)
            {
                return Result(ProtectedStateReadStatus.Untrusted, null, ex.GetBaseException().Message);
            }
            catch (CryptographicException ex)
            {
                return Result(ProtectedStateReadStatus.Untrusted, null,
                    "The protected decision state did not authenticate: " + ex.GetBaseException().Message);
            }
            catch (InvalidDataException ex)
            {
                return Result(ProtectedStateReadStatus.Invalid, null, ex.Message);
            }
            catch (Exception ex)
            {
                return Result(ProtectedStateReadStatus.Unavailable, null, ex.GetBaseException().Message);
            }
            finally
            {
                Clear(plaintext);
                Clear(sealedBytes);
                Clear(envelope);
            }
        }

        /// <summary>
        /// Seals and atomically commits plaintext, then reads the committed envelope back. Any
        /// failure throws, and the previous committed state is then still the one on disk unless
        /// the commit itself completed.
        /// </summary>
        internal void Write(byte[] plaintext)
        {
            if (plaintext == null || plaintext.Length == 0 || plaintext.Length > _maximumPlaintextBytes)
                throw new InvalidDataException("Protected decision-state plaintext is empty or exceeds its budget.");

            byte[] sealedBytes = null;
            byte[] envelope = null;
            byte[] readback = null;
            try
            {
                ProtectedMachineStateStorage.Prepare(_productRoot, _directory, StatePath, _useCurrentUserAcl);
                Checkpoint("write.before-protect");
                sealedBytes = ProtectedData.Protect(plaintext, _entropy, _scope);
                if (sealedBytes == null || sealedBytes.Length == 0 || sealedBytes.Length > _maximumStoreBytes - HeaderBytes)
                    throw new InvalidDataException("Protected decision-state payload exceeds its stored size budget.");
                envelope = BuildEnvelope(sealedBytes);
                Checkpoint("write.before-commit");
                ProtectedMachineStateStorage.WriteAtomic(StatePath, envelope, _maximumStoreBytes, false, _useCurrentUserAcl);
                Checkpoint("write.after-commit");
                readback = ProtectedMachineStateStorage.ReadExactTrusted(StatePath, _maximumStoreBytes, _useCurrentUserAcl);
                if (!ProtectedMachineStateStorage.ConstantEquals(envelope, readback))
                    throw new IOException("Protected decision-state readback did not match the committed bytes.");
            }
            finally
            {
                Clear(readback);
                Clear(envelope);
                Clear(sealedBytes);
            }
        }

        internal static void Clear(byte[] secret)
        {
            ProtectedMachineStateStorage.Clear(secret);
        }

        private byte[] BuildEnvelope(byte[] sealedBytes)
        {
            var envelope = new byte[HeaderBytes + sealedBytes.Length];
            Buffer.BlockCopy(_tag, 0, envelope, 0, 4);
            envelope[4] = EnvelopeVersion;
            int length = sealedBytes.Length;
            envelope[5] = (byte)length;
            envelope[6] = (byte)(length >> 8);
            envelope[7] = (byte)(length >> 16);
            envelope[8] = (byte)(length >> 24);
            Buffer.BlockCopy(sealedBytes, 0, envelope, HeaderBytes, length);
            return envelope;
        }

        /// <summary>The sealed bytes of an envelope whose tag, version and length are exact.</summary>
        private byte[] OpenEnvelope(byte[] envelope)
        {
            if (envelope == null || envelope.Length <= HeaderBytes)
                throw new InvalidDataException("The protected decision-state envelope is truncated.");
            for (int i = 0; i < 4; i++)
            {
                if (envelope[i] != _tag[i])
                    throw new InvalidDataException("The protected decision-state file belongs to another format.");
            }
            if (envelope[4] != EnvelopeVersion)
                throw new InvalidDataException("The protected decision-state envelope version is not supported.");
            int length = envelope[5] | (envelope[6] << 8) | (envelope[7] << 16) | (envelope[8] << 24);
            if (length <= 0 || length != envelope.Length - HeaderBytes)
                throw new InvalidDataException("The protected decision-state envelope length does not match the file.");
            var sealedBytes = new byte[length];
            Buffer.BlockCopy(envelope, HeaderBytes, sealedBytes, 0, length);
            return sealedBytes;
        }

        private void Checkpoint(string name)
        {
            _checkpoint?.Invoke(name);
        }

        private static ProtectedStateReadResult Result(ProtectedStateReadStatus status, byte[] plaintext, string error) =>
            new ProtectedStateReadResult { Status = status, Plaintext = plaintext, Error = error };
    }

    internal sealed class ProtectedStateReadResult
    {
        internal ProtectedStateReadStatus Status { get; set; }
        /// <summary>Set only for Loaded; the caller clears it when done.</summary>
        internal byte[] Plaintext { get; set; }
        internal string Error { get; set; }
    }
}
