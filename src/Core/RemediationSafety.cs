/*
 * Captures identities of files and processes and carries out remediation actions only after
 * proving that the object in front of them is still the verified one. File work flows from
 * TryOpenRegularFile, which rejects directories and reparse points before opening, to
 * TryCaptureOpenFileIdentity, which reads the identity through the open handle; SameObject and
 * SameFile then compare a fresh capture with a stored one. Execution deny re-matches a held handle
 * before editing the access list and reads the entry back afterwards. Process actions reopen the
 * process id and re-check creation time, image path and image file identity on the handle they
 * then act through. Every member is static and keeps no state between calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Quarivio.Core
{
    /// <summary>
    /// One running process instance: the id and creation time name the instance (ids are reused
    /// after exit), and the image path and file identity name what it was started from.
    /// </summary>
    public sealed class RemediationProcessIdentity
    {
        public int ProcessId { get; internal set; }
        /// <summary>
        /// Raw FILETIME from GetProcessTimes. TryActOnProcess compares it exactly, so a reused
        /// process id with a later start time is refused.
        /// </summary>
        public long CreationFileTimeUtc { get; internal set; }
        /// <summary>
        /// Set from the image capture's normalized full path and compared later with SamePath, so
        /// case and trailing separators do not matter on Windows.
        /// </summary>
        public string ImagePath { get; internal set; }
        /// <summary>
        /// Compared with SameFile, so the image must keep both its file object and its length and
        /// last write time.
        /// </summary>
        public RemediationFileIdentity ImageIdentity { get; internal set; }
    }

    /// <summary>
    /// Identity capture and exact-target actions for remediation. Every action first proves that
    /// the file or process in front of it is the one that was verified, and refuses otherwise.
    /// On Windows a file is named by its volume serial and file index; where the platform gives no
    /// file index, the full path takes its place.
    /// </summary>
    internal static class RemediationSafety
    {
        /// <summary>
        /// Lets other handles read, write and delete while this one is open, so capturing an
        /// identity does not block a running image or other users of the file.
        /// </summary>
        private const FileShare CaptureShare = FileShare.ReadWrite | FileShare.Delete;
        /// <summary>
        /// Leaves out write sharing, so while the hashing handle is open no other handle can be
        /// granted write access, and the open fails if a writer already holds the file.
        /// </summary>
        private const FileShare HashShare = FileShare.Read | FileShare.Delete;

        /// <summary>
        /// Attribute bits tested against the attributes returned through the handle; either one
        /// makes the capture refuse the file.
        /// </summary>
        private const uint FileAttributeDirectory = 0x10;
        private const uint FileAttributeReparsePoint = 0x400;

        /// <summary>
        /// Access rights for OpenProcess. TryActOnProcess always adds query-limited access to the
        /// action's right so TryReadProcess can run on the same handle.
        /// </summary>
        private const uint ProcessTerminate = 0x0001;
        private const uint ProcessSuspendResume = 0x0800;
        private const uint ProcessQueryLimitedInformation = 0x1000;

        /// <summary>
        /// Sequential layout must mirror the native structure field for field; each native
        /// timestamp is flattened into a low and a high uint, so the order here must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            internal uint FileAttributes;
            internal uint CreationTimeLow;
            internal uint CreationTimeHigh;
            internal uint LastAccessTimeLow;
            internal uint LastAccessTimeHigh;
            internal uint LastWriteTimeLow;
            internal uint LastWriteTimeHigh;
            internal uint VolumeSerialNumber;
            internal uint FileSizeHigh;
            internal uint FileSizeLow;
            /// <summary>
            /// Read only by TryReadLinkCount.
            /// </summary>
            internal uint NumberOfLinks;
            internal uint FileIndexHigh;
            internal uint FileIndexLow;
        }

        /// <summary>
        /// SetLastError makes Marshal.GetLastWin32Error report this call's own error in the
        /// messages built after a failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

        /// <summary>
        /// On failure the returned handle is checked for both null and invalid before any use.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(SafeProcessHandle process, out long creationTime, out long exitTime, out long kernelTime, out long userTime);

        /// <summary>
        /// Size is in and out: the buffer capacity in characters going in, and the number of
        /// characters written coming back.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder exeName, ref uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

        /// <summary>
        /// Returns an NTSTATUS instead of setting the last error; callers treat 0 as success and
        /// format any other value into the message.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtSuspendProcess(SafeProcessHandle process);

        [DllImport("ntdll.dll")]
        private static extern int NtResumeProcess(SafeProcessHandle process);

        // ---------------- file identity -----------------

        internal static RemediationFileIdentity CloneFileIdentity(RemediationFileIdentity identity)
        {
            // A null identity clones to null.
            if (identity == null) return null;
            // A fresh object, so later changes to the caller's instance through internal setters
            // do not reach the copy.
            return new RemediationFileIdentity
            {
                FullPath = identity.FullPath,
                VolumeSerialNumber = identity.VolumeSerialNumber,
                FileIndex = identity.FileIndex,
                Length = identity.Length,
                LastWriteFileTimeUtc = identity.LastWriteFileTimeUtc
            };
        }

        internal static bool IsSha256(string value)
        {
            // Exactly 64 hex digits, which is 32 bytes. Either letter case is accepted because the
            // later hash comparison ignores case.
            if (string.IsNullOrEmpty(value) || value.Length != 64) return false;
            foreach (char c in value)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// Full paths compare without regard to trailing separators, and without regard to case
        /// where the file system ignores it.
        /// </summary>
        internal static bool SamePath(string left, string right)
        {
            // A blank path on either side never matches, even when both are blank, so two unknown
            // paths are never taken as the same file.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            try
            {
                // Trimming makes a path with a trailing separator equal the same path without one;
                // both sides are trimmed the same way.
                string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(a, b, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            catch
            {
                // A path GetFullPath cannot normalize counts as a mismatch rather than an error.
                return false;
            }
        }

        /// <summary>
        /// Same file object with the same content version. Identities without a file index are
        /// matched on their path instead.
        /// </summary>
        internal static bool SameFile(RemediationFileIdentity left, RemediationFileIdentity right)
        {
            // A null on either side never matches.
            if (left == null || right == null) return false;
            return SameObject(left, right)
                && left.Length == right.Length
                && left.LastWriteFileTimeUtc == right.LastWriteFileTimeUtc;
        }

        private static bool SameObject(RemediationFileIdentity left, RemediationFileIdentity right)
        {
            // The path fallback is used only when both indexes are zero. If just one side has an
            // index, the indexes differ: left index 7 against right index 0 fails at once.
            if (left.FileIndex != 0 || right.FileIndex != 0)
            {
                return left.VolumeSerialNumber == right.VolumeSerialNumber
                    && left.FileIndex == right.FileIndex;
            }
            return SamePath(left.FullPath, right.FullPath);
        }

        internal static bool TryCaptureOpenFileIdentity(FileStream stream, string path, out RemediationFileIdentity identity, out string error)
        {
            identity = null;
            error = null;
            if (stream == null)
            {
                error = "no open file handle was supplied";
                return false;
            }
            try
            {
                // The supplied path is recorded when given, otherwise the stream's own name; on
                // Windows the identity itself comes from the handle, not the path.
                string fullPath = Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? stream.Name : path);
                if (OperatingSystem.IsWindows())
                {
                    // Queried through the handle, so the result describes the object actually
                    // opened even if the path was renamed or replaced since.
                    if (!GetFileInformationByHandle(stream.SafeFileHandle, out ByHandleFileInformation information))
                    {
                        error = "file identity query failed (Win32 error " + Marshal.GetLastWin32Error() + ")";
                        return false;
                    }
                    if ((information.FileAttributes & (FileAttributeDirectory | FileAttributeReparsePoint)) != 0)
                    {
                        error = "the handle does not refer to a regular non-reparse file";
                        return false;
                    }
                    identity = new RemediationFileIdentity
                    {
                        FullPath = fullPath,
                        VolumeSerialNumber = information.VolumeSerialNumber,
                        FileIndex = ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow,
                        Length = ((long)information.FileSizeHigh << 32) | information.FileSizeLow,
                        LastWriteFileTimeUtc = ((long)information.LastWriteTimeHigh << 32) | information.LastWriteTimeLow
                    };
                    return true;
                }

                // Without a file index, the attributes and last write time come from the path and
                // only the length from the stream. Volume serial and file index stay 0, so
                // SameObject compares paths.
                var info = new FileInfo(fullPath);
                if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    error = "the path does not refer to a regular non-reparse file";
                    return false;
                }
                identity = new RemediationFileIdentity
                {
                    FullPath = fullPath,
                    Length = stream.Length,
                    LastWriteFileTimeUtc = info.LastWriteTimeUtc.ToFileTimeUtc()
                };
                return true;
            }
            catch (Exception ex)
            {
                // Reports the innermost exception's message and leaves identity null.
                error = ex.GetBaseException().Message;
                identity = null;
                return false;
            }
        }

        internal static bool TryCaptureFile(string path, out RemediationFileIdentity identity, out string error)
        {
            identity = null;
            // Opens with the permissive capture share and passes on the normalized path, so the
            // recorded FullPath is already full.
            if (!TryOpenRegularFile(path, CaptureShare, out FileStream stream, out string fullPath, out error))
                return false;
            // The handle is closed after capture, so the identity is a snapshot that later matches
            // must re-check.
            using (stream)
                return TryCaptureOpenFileIdentity(stream, fullPath, out identity, out error);
        }

        /// <summary>
        /// Captures the file object. Its content version is recorded too, but only the object is
        /// compared by <see cref="MatchesOpenFileObject"/>.
        /// </summary>
        internal static bool TryCaptureFileObject(string path, out RemediationFileIdentity identity, out string error)
        {
            // Same capture as TryCaptureFile; the difference lies only in callers comparing it
            // with MatchesOpenFileObject.
            return TryCaptureFile(path, out identity, out error);
        }

        /// <summary>
        /// Captures the identity and the SHA-256 of one open handle, re-checks the handle after
        /// hashing, and, when an expected SHA-256 is given, requires the content to match it.
        /// </summary>
        internal static bool TryCaptureFileAndHash(string path, string? expectedSha256, out RemediationFileIdentity identity, out string sha256, out string error)
        {
            identity = null;
            sha256 = null;
            // A blank expected hash means none is required; a non-blank one is trimmed and must be
            // well formed before the file is even opened.
            if (!string.IsNullOrWhiteSpace(expectedSha256) && !IsSha256(expectedSha256.Trim()))
            {
                error = "the expected hash is not a SHA-256";
                return false;
            }
            if (!TryOpenRegularFile(path, HashShare, out FileStream stream, out string fullPath, out error))
                return false;
            using (stream)
            {
                // The identity is taken before hashing and compared again after it, on one handle,
                // so a change of object, length or last write time in between fails the call.
                if (!TryCaptureOpenFileIdentity(stream, fullPath, out RemediationFileIdentity captured, out error))
                    return false;
                string hash;
                try
                {
                    // Sha256Hex rewinds the stream, so the capture's reads do not shift what is
                    // hashed.
                    hash = Sha256Hex(stream);
                }
                catch (Exception ex)
                {
                    error = "the file could not be hashed: " + ex.GetBaseException().Message;
                    return false;
                }
                if (!MatchesOpenFile(stream, captured, out string mismatch))
                {
                    error = "the file changed while it was hashed: " + mismatch;
                    return false;
                }
                // Compared ignoring case, since Sha256Hex yields lowercase and the expected value
                // may be uppercase.
                if (!string.IsNullOrWhiteSpace(expectedSha256) &&
                    !string.Equals(hash, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "the file content no longer matches the detected SHA-256";
                    return false;
                }
                // The out values are set only here; every failure path leaves identity and hash
                // null.
                identity = captured;
                sha256 = hash;
                error = null;
                return true;
            }
        }

        internal static bool MatchesOpenFile(FileStream stream, RemediationFileIdentity expected, out string mismatch)
        {
            if (!TryMatchOpenFileObject(stream, expected, out RemediationFileIdentity actual, out mismatch))
                return false;
            // The object is checked first; then a different length or last write time counts as
            // changed content.
            if (expected.Length != actual.Length || expected.LastWriteFileTimeUtc != actual.LastWriteFileTimeUtc)
            {
                mismatch = "the file content version changed";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares only the file object, so a file whose content was changed in place still
        /// matches.
        /// </summary>
        internal static bool MatchesOpenFileObject(FileStream stream, RemediationFileIdentity expected, out string mismatch)
        {
            // The freshly captured identity is discarded; only the object comparison decides.
            return TryMatchOpenFileObject(stream, expected, out _, out mismatch);
        }

        private static bool TryMatchOpenFileObject(FileStream stream, RemediationFileIdentity expected,
            out RemediationFileIdentity actual, out string mismatch)
        {
            actual = null;
            if (expected == null)
            {
                mismatch = "no verified identity was supplied";
                return false;
            }
            // The expected path is passed rather than the stream's name, so the fresh capture
            // records the same path; where no file index exists, SameObject then compares that
            // path with itself.
            if (!TryCaptureOpenFileIdentity(stream, expected.FullPath, out actual, out mismatch))
                return false;
            if (!SameObject(expected, actual))
            {
                mismatch = "the handle refers to a different file object";
                return false;
            }
            mismatch = null;
            return true;
        }

        private static bool TryOpenRegularFile(string path, FileShare share, out FileStream stream, out string fullPath, out string error)
        {
            stream = null;
            fullPath = null;
            error = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                error = "file path was not supplied";
                return false;
            }
            try
            {
                // Normalized here and returned, so later captures and messages use the full path.
                fullPath = Path.GetFullPath(path);
                var attributes = File.GetAttributes(fullPath);
                // A link could send the open to another target, so only regular files are opened.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    error = "the path does not refer to a regular non-reparse file";
                    return false;
                }
                // Read-only, with a large buffer and sequential scan, suited to the single hashing
                // pass.
                stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, share, 81920, FileOptions.SequentialScan);
                return true;
            }
            catch (Exception ex)
            {
                stream?.Dispose();
                stream = null;
                error = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Number of names the file object has. Only Windows reports it; elsewhere the count is
        /// unknown and false is returned.
        /// </summary>
        internal static bool TryReadLinkCount(string path, out uint links)
        {
            // Links stay 0 on every failure.
            links = 0;
            if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // The path is opened as given, without the regular-file check TryOpenRegularFile
                // applies.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, CaptureShare))
                {
                    if (!GetFileInformationByHandle(stream.SafeFileHandle, out ByHandleFileInformation information))
                        return false;
                    links = information.NumberOfLinks;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        internal static string Sha256Hex(Stream stream)
        {
            // Rewinds first, so the stream must be seekable and its prior position does not
            // matter; output is 64 lowercase hex digits.
            stream.Position = 0;
            using (var sha = SHA256.Create())
                return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }

        // ---------------- execution deny -----------------

        /// <summary>
        /// Denies execution of the verified file to everyone through its access control list.
        /// </summary>
        internal static bool TryApplyExecuteDeny(RemediationFileIdentity identity, out string failure)
        {
            failure = null;
            if (identity == null || string.IsNullOrWhiteSpace(identity.FullPath))
            {
                failure = "no verified file identity was supplied";
                return false;
            }
            if (!OperatingSystem.IsWindows())
            {
                failure = "execution deny needs Windows file access control";
                return false;
            }
            try
            {
                // The held handle pins the verified object while its access list is changed.
                using (var stream = new FileStream(identity.FullPath, FileMode.Open, FileAccess.Read, CaptureShare))
                {
                    // Refuses unless the held handle is the verified object with the same length
                    // and last write time.
                    if (!MatchesOpenFile(stream, identity, out failure))
                        return false;
                    // The access list is edited by path while the matched handle is still open.
                    var info = new FileInfo(identity.FullPath);
                    var security = info.GetAccessControl();
                    security.AddAccessRule(ExecuteDenyRule());
                    info.SetAccessControl(security);
                }
                // Read back after the handle closes; only an explicit deny entry for everyone that
                // covers execution counts.
                if (!HasExecuteDeny(identity.FullPath))
                {
                    failure = "the execution deny entry did not read back";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.GetBaseException().Message;
                return false;
            }
        }

        internal static bool TryRemoveExecuteDeny(string path, out string failure)
        {
            failure = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                failure = "file path was not supplied";
                return false;
            }
            if (!OperatingSystem.IsWindows())
            {
                failure = "execution deny needs Windows file access control";
                return false;
            }
            try
            {
                // Acts on whatever is at the path now; no identity is matched before the entry is
                // removed.
                var info = new FileInfo(Path.GetFullPath(path));
                var security = info.GetAccessControl();
                // Removes only an entry that matches the deny rule exactly, leaving other entries
                // for everyone in place.
                security.RemoveAccessRuleSpecific(ExecuteDenyRule());
                info.SetAccessControl(security);
                // Fails if any explicit execute deny for everyone remains, including one that
                // RemoveAccessRuleSpecific did not match.
                if (HasExecuteDeny(info.FullName))
                {
                    failure = "the execution deny entry is still present";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.GetBaseException().Message;
                return false;
            }
        }

        private static FileSystemAccessRule ExecuteDenyRule()
        {
            // Everyone, by well-known SID, is denied only the ExecuteFile right, so reading the
            // file stays allowed.
            return new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.ExecuteFile,
                AccessControlType.Deny);
        }

        private static bool HasExecuteDeny(string path)
        {
            var world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Explicit entries only, with identities as SIDs, so an inherited deny is ignored and
            // localized account names do not affect the match.
            var rules = new FileInfo(path).GetAccessControl().GetAccessRules(true, false, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.AccessControlType == AccessControlType.Deny &&
                    world.Equals(rule.IdentityReference) &&
                    (rule.FileSystemRights & FileSystemRights.ExecuteFile) != 0)
                    return true;
            }
            return false;
        }

        // ---------------- process identity and actions -----------------

        internal static bool TryCaptureProcess(int pid, out RemediationProcessIdentity identity, out string error)
        {
            identity = null;
            error = null;
            // 0 is the idle process and 4 the system process; neither has an image to verify.
            if (pid <= 4)
            {
                // Negative ids are refused too.
                error = "process id " + pid + " is not an exact user process";
                return false;
            }
            if (!OperatingSystem.IsWindows())
            {
                error = "exact process identity needs Windows process handles";
                return false;
            }
            try
            {
                // Query-limited access is enough to read the creation time and image path.
                using (var process = OpenProcess(ProcessQueryLimitedInformation, false, pid))
                {
                    if (process == null || process.IsInvalid)
                    {
                        error = "the process could not be opened (Win32 error " + Marshal.GetLastWin32Error() + ")";
                        return false;
                    }
                    if (!TryReadProcess(process, out long creation, out string imagePath, out error))
                        return false;
                    // The image file is captured by path, with its content version, so
                    // TryActOnProcess can later require an unchanged image.
                    if (!TryCaptureFile(imagePath, out RemediationFileIdentity image, out error))
                    {
                        error = "the process image could not be captured: " + error;
                        return false;
                    }
                    // ImagePath takes the capture's normalized path, which is the form SamePath
                    // later compares.
                    identity = new RemediationProcessIdentity
                    {
                        ProcessId = pid,
                        CreationFileTimeUtc = creation,
                        ImagePath = image.FullPath,
                        ImageIdentity = image
                    };
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                return false;
            }
        }

        internal static bool TrySuspendProcess(RemediationProcessIdentity identity, out string error)
        {
            return TryActOnProcess(identity, ProcessSuspendResume, process =>
            {
                int status = NtSuspendProcess(process);
                // A nonzero status is formatted as eight hex digits in the failure message.
                return status == 0 ? null : "suspension failed (NTSTATUS 0x" + status.ToString("X8") + ")";
            }, out error);
        }

        internal static bool TryResumeProcess(RemediationProcessIdentity identity, out string error)
        {
            return TryActOnProcess(identity, ProcessSuspendResume, process =>
            {
                int status = NtResumeProcess(process);
                return status == 0 ? null : "resume failed (NTSTATUS 0x" + status.ToString("X8") + ")";
            }, out error);
        }

        internal static bool TryTerminateProcess(RemediationProcessIdentity identity, out string error)
        {
            // Ends the process with exit code 1; a failed call reports the Win32 error.
            return TryActOnProcess(identity, ProcessTerminate, process =>
                TerminateProcess(process, 1)
                    ? null
                    : "termination failed (Win32 error " + Marshal.GetLastWin32Error() + ")", out error);
        }

        /// <summary>
        /// Opens the process id again and acts only when its creation time, image path and image
        /// file identity still equal the captured identity.
        /// </summary>
        private static bool TryActOnProcess(RemediationProcessIdentity identity, uint access, Func<SafeProcessHandle, string> action, out string error)
        {
            error = null;
            if (identity == null || identity.ProcessId <= 4)
            {
                error = "no exact process identity was supplied";
                return false;
            }
            if (!OperatingSystem.IsWindows())
            {
                error = "exact process actions need Windows process handles";
                return false;
            }
            try
            {
                // The action's right is combined with query access so the checks and the action
                // use the same handle.
                using (var process = OpenProcess(access | ProcessQueryLimitedInformation, false, identity.ProcessId))
                {
                    if (process == null || process.IsInvalid)
                    {
                        error = "the process could not be opened (Win32 error " + Marshal.GetLastWin32Error() + ")";
                        return false;
                    }
                    if (!TryReadProcess(process, out long creation, out string imagePath, out error))
                        return false;
                    // Exact equality is required; any difference means the id now names another
                    // instance.
                    if (creation != identity.CreationFileTimeUtc)
                    {
                        error = "the process id now belongs to a different process instance";
                        return false;
                    }
                    if (!SamePath(imagePath, identity.ImagePath))
                    {
                        error = "the process image path changed";
                        return false;
                    }
                    // A fresh capture must equal the stored one in object, length and last write
                    // time; a capture error is appended to the message.
                    if (!TryCaptureFile(imagePath, out RemediationFileIdentity image, out error) ||
                        !SameFile(image, identity.ImageIdentity))
                    {
                        error = "the process image file no longer matches the verified identity" +
                            (string.IsNullOrWhiteSpace(error) ? string.Empty : ": " + error);
                        return false;
                    }
                    // The action runs on the handle that passed every check and returns null for
                    // success or a message on failure.
                    error = action(process);
                    return error == null;
                }
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                return false;
            }
        }

        private static bool TryReadProcess(SafeProcessHandle process, out long creation, out string imagePath, out string error)
        {
            imagePath = null;
            error = null;
            // Only the creation time is kept; exit, kernel and user times are discarded.
            if (!GetProcessTimes(process, out creation, out _, out _, out _))
            {
                error = "the process creation time could not be read (Win32 error " + Marshal.GetLastWin32Error() + ")";
                return false;
            }
            // Room for 32768 characters, the longest extended-length path.
            var buffer = new StringBuilder(32768);
            // The capacity in characters is passed in and replaced by the written length.
            uint size = (uint)buffer.Capacity;
            if (!QueryFullProcessImageNameW(process, 0, buffer, ref size))
            {
                error = "the process image path could not be read (Win32 error " + Marshal.GetLastWin32Error() + ")";
                return false;
            }
            // Uses the returned length, so only the written characters become the path.
            imagePath = buffer.ToString(0, (int)size);
            return true;
        }
    }
}
