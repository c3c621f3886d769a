/*
 * Stages one update artifact at a fixed pending path inside a protected folder. A caller opens a
 * uniquely named candidate and writes to it. SealCandidate applies the protected ACL and checks
 * the size and SHA-256, then Publish checks again, moves or replaces the candidate onto the
 * destination and verifies the result there. ValidatePublishedArtifact re-checks the destination
 * before use, and DeleteCandidate is the rollback for any failure. Each step repeats the reparse
 * and ACL checks on the directories instead of relying on earlier ones, because the disk may
 * change between calls.
 */
using System;
using System.IO;

namespace Quarivio.Core
{
    /// <summary>
    /// Stages a downloaded update under a machine-wide folder
    /// (CommonApplicationData\Quarivio\SecureUpdates unless overridden). Directory and file ACLs and
    /// reparse points are checked at each step.
    /// </summary>
    internal sealed class ProtectedUpdateStagingStore
    {
        /// <summary>
        /// This is the only name Publish writes to, so only one published artifact exists at a
        /// time.
        /// </summary>
        private const string DestinationFileName = "Quarivio.pending.exe";
        private const string CandidatePrefix = ".download-";
        /// <summary>
        /// A candidate name is this prefix, 32 GUID hex digits and this suffix: 10 + 32 + 10 = 52
        /// characters. IsCandidatePath relies on that length.
        /// </summary>
        private const string CandidateSuffix = ".candidate";
        /// <summary>
        /// Passed to every ACL preparation and trust check, so the whole store applies one ACL
        /// policy.
        /// </summary>
        private readonly bool _useCurrentUserAcl;

        internal ProtectedUpdateStagingStore(string productRootOverride, bool useCurrentUserAcl)
        {
            _useCurrentUserAcl = useCurrentUserAcl;
            string candidateRoot = productRootOverride;
            if (string.IsNullOrWhiteSpace(candidateRoot))
            {
                string machineData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (string.IsNullOrWhiteSpace(machineData))
                    throw new DirectoryNotFoundException("The machine application-data directory is unavailable.");
                candidateRoot = Path.Combine(machineData, "Quarivio");
            }
            ProductRoot = Path.GetFullPath(candidateRoot);
            DirectoryPath = Path.Combine(ProductRoot, "SecureUpdates");
            DestinationPath = Path.Combine(DirectoryPath, DestinationFileName);
            // Existing directories and the destination are checked before Prepare runs, so
            // untrusted folders are rejected rather than prepared. They are checked again after
            // Prepare to confirm the prepared result.
            RejectWeakExistingDirectory(ProductRoot);
            RejectWeakExistingDirectory(DirectoryPath);
            RejectUnsafeExistingDestination();
            ProtectedMachineStateStorage.Prepare(ProductRoot, DirectoryPath, DestinationPath, _useCurrentUserAcl);
            RequireTrustedDirectories();
            RejectUnsafeExistingDestination();
        }

        internal string ProductRoot { get; }
        internal string DirectoryPath { get; }
        internal string DestinationPath { get; }

        internal FileStream OpenCandidate(out string candidate)
        {
            RequireTrustedDirectories();
            candidate = Path.Combine(DirectoryPath, CandidatePrefix + Guid.NewGuid().ToString("N") + CandidateSuffix);
            // Occupied paths are rejected up front. FileMode.CreateNew below also fails if
            // something appears in between.
            if (File.Exists(candidate) || Directory.Exists(candidate))
                throw new IOException("Protected update candidate path is already occupied.");
            ProtectedMachineStateStorage.Prepare(ProductRoot, DirectoryPath, candidate, _useCurrentUserAcl);
            FileStream stream = null;
            try
            {
                // The caller owns the returned stream and must dispose it. While it is open,
                // FileShare.None prevents any other handle to the candidate.
                stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.Asynchronous);
                // The path and its attributes are checked again after creation, since the file
                // that was opened must itself be a regular file.
                UpdatePipelineGuard.RejectReparseComponents(candidate);
                if ((File.GetAttributes(candidate) & (FileAttributes.Directory | FileAttributes.Device |
                    FileAttributes.ReparsePoint)) != 0)
                    throw new InvalidDataException("Protected update candidate must be a regular file.");
                return stream;
            }
            catch
            {
                // An error from Dispose is ignored so that the original exception is the one
                // rethrown after the candidate is deleted.
                try { stream?.Dispose(); }
                catch { }
                DeleteCandidate(candidate);
                throw;
            }
        }

        /// <summary>
        /// The OpenCandidate stream must be closed first, because its FileShare.None prevents the
        /// candidate from being opened for verification. The ACL is applied before the trust check
        /// and the hash check.
        /// </summary>
        internal void SealCandidate(string candidate, long expectedSize, string expectedSha256)
        {
            ValidateExpectedArtifact(expectedSize, expectedSha256);
            RequireCandidatePath(candidate);
            RequireTrustedDirectories();
            UpdatePipelineGuard.RequireRegularFile(candidate, "protected update candidate");
            ProtectedMachineStateStorage.ApplyProtectedFileAcl(candidate, _useCurrentUserAcl);
            RequireTrustedFile(candidate, "protected update candidate");
            UpdatePipelineGuard.ValidateArtifactFile(candidate, expectedSize, expectedSha256);
        }

        internal string Publish(string candidate, long expectedSize, string expectedSha256)
        {
            ValidateExpectedArtifact(expectedSize, expectedSha256);
            RequireCandidatePath(candidate);
            RequireTrustedDirectories();
            RequireTrustedFile(candidate, "protected update candidate");
            // The candidate is verified again immediately before it moves, because the disk may
            // have changed since SealCandidate.
            UpdatePipelineGuard.ValidateArtifactFile(candidate, expectedSize, expectedSha256);
            RejectUnsafeExistingDestination();
            ProtectedMachineStateStorage.Prepare(ProductRoot, DirectoryPath, DestinationPath, _useCurrentUserAcl);
            RejectUnsafeExistingDestination();
            UpdatePipelineGuard.RejectReparseComponents(candidate);
            UpdatePipelineGuard.RejectReparseComponents(DestinationPath);
            // The null backup argument means no backup copy is made of the replaced artifact.
            if (File.Exists(DestinationPath))
                File.Replace(candidate, DestinationPath, null, true);
            else
                File.Move(candidate, DestinationPath);
            // The ACL is applied again and the file re-hashed at the final path. A failure here
            // throws after the new file is already in place.
            ProtectedMachineStateStorage.ApplyProtectedFileAcl(DestinationPath, _useCurrentUserAcl);
            RequireTrustedDirectories();
            RequireTrustedFile(DestinationPath, "published update artifact");
            UpdatePipelineGuard.ValidateArtifactFile(DestinationPath, expectedSize, expectedSha256);
            return DestinationPath;
        }

        internal void ValidatePublishedArtifact(string path, long expectedSize, string expectedSha256)
        {
            // Only the exact destination path is accepted, compared as a full path ignoring case.
            if (!SamePath(path, DestinationPath))
                throw new InvalidDataException("Update application path is outside the protected staging boundary.");
            ValidateExpectedArtifact(expectedSize, expectedSha256);
            RequireTrustedDirectories();
            RejectUnsafeExistingDestination();
            if (!File.Exists(DestinationPath))
                throw new FileNotFoundException("Published update artifact is missing.", DestinationPath);
            RequireTrustedFile(DestinationPath, "published update artifact");
            UpdatePipelineGuard.ValidateArtifactFile(DestinationPath, expectedSize, expectedSha256);
        }

        internal void DeleteCandidate(string candidate)
        {
            try
            {
                // Deletes nothing unless the name matches the candidate pattern inside the staging
                // directory and the entry is a regular file. Every error is swallowed.
                if (!IsCandidatePath(candidate) || !File.Exists(candidate)) return;
                RequireTrustedDirectories();
                UpdatePipelineGuard.RejectReparseComponents(candidate);
                if ((File.GetAttributes(candidate) & (FileAttributes.Directory | FileAttributes.Device |
                    FileAttributes.ReparsePoint)) != 0)
                    return;
                File.Delete(candidate);
            }
            catch { /* Bounded rollback never overrides the integrity failure. */ }
        }

        private static void ValidateExpectedArtifact(long expectedSize, string expectedSha256)
        {
            // Rejects a malformed size or hash before any file is touched.
            UpdatePipelineGuard.ValidateMetadata("1.0", expectedSha256, expectedSize);
        }

        private void RequireCandidatePath(string candidate)
        {
            if (!IsCandidatePath(candidate))
                throw new InvalidDataException("Update candidate escaped the protected staging directory.");
        }

        private bool IsCandidatePath(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            string full = Path.GetFullPath(candidate);
            string directory = Path.GetDirectoryName(full);
            string name = Path.GetFileName(full);
            // The directory must equal DirectoryPath, and the name must have the prefix, the
            // suffix and a total length of 52.
            return SamePath(directory, DirectoryPath) &&
                name.StartsWith(CandidatePrefix, StringComparison.Ordinal) &&
                name.EndsWith(CandidateSuffix, StringComparison.Ordinal) &&
                name.Length == CandidatePrefix.Length + 32 + CandidateSuffix.Length;
        }

        private void RequireTrustedDirectories()
        {
            UpdatePipelineGuard.RejectReparseComponents(ProductRoot);
            UpdatePipelineGuard.RejectReparseComponents(DirectoryPath);
            if (!ProtectedMachineStateStorage.IsTrustedDirectoryAcl(ProductRoot, _useCurrentUserAcl) ||
                !ProtectedMachineStateStorage.IsTrustedDirectoryAcl(DirectoryPath, _useCurrentUserAcl))
            {
                throw new UnauthorizedAccessException("Protected update staging directory ACL is not trusted.");
            }
        }

        private void RejectWeakExistingDirectory(string directory)
        {
            if (!Directory.Exists(directory)) return;
            UpdatePipelineGuard.RejectReparseComponents(directory);
            if (!ProtectedMachineStateStorage.IsTrustedDirectoryAcl(directory, _useCurrentUserAcl))
                throw new UnauthorizedAccessException("Existing update staging directory ACL is not trusted.");
        }

        private void RejectUnsafeExistingDestination()
        {
            if (Directory.Exists(DestinationPath))
                throw new IOException("Protected update destination is occupied by a directory.");
            // An absent destination passes. An existing one must be a regular file, with no
            // reparse components and a trusted ACL.
            if (!File.Exists(DestinationPath)) return;
            UpdatePipelineGuard.RejectReparseComponents(DestinationPath);
            if ((File.GetAttributes(DestinationPath) & (FileAttributes.Directory | FileAttributes.Device |
                FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException("Protected update destination must be a regular file.");
            if (!ProtectedMachineStateStorage.IsTrustedFileAcl(DestinationPath, _useCurrentUserAcl))
                throw new UnauthorizedAccessException("Existing update artifact ACL is not trusted.");
        }

        private void RequireTrustedFile(string path, string purpose)
        {
            UpdatePipelineGuard.RequireRegularFile(path, purpose);
            if (!ProtectedMachineStateStorage.IsTrustedFileAcl(path, _useCurrentUserAcl))
                throw new UnauthorizedAccessException(purpose + " ACL is not trusted.");
        }

        private static bool SamePath(string left, string right)
        {
            // Null or blank paths never match. Full paths are compared ignoring case after
            // trailing separators are trimmed.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            return string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
