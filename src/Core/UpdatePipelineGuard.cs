using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core
{
    /// <summary>
    /// A verified update ready for the update host: the staged artifact, the executable it
    /// replaces, the signed size, hash and version, and the process the host waits for.
    /// </summary>
    internal sealed class PreparedUpdate
    {
        internal PreparedUpdate(string stagedPath, string targetPath, long sizeBytes, string sha256,
            string version, int parentProcessId)
        {
            StagedPath = stagedPath;
            TargetPath = targetPath;
            SizeBytes = sizeBytes;
            Sha256 = sha256;
            Version = version;
            ParentProcessId = parentProcessId;
        }

        internal string StagedPath { get; }
        internal string TargetPath { get; }
        internal long SizeBytes { get; }
        internal string Sha256 { get; }
        internal string Version { get; }
        internal int ParentProcessId { get; }
    }

    /// <summary>
    /// The checks every step of the update pipeline shares (versions, hashes, sizes, HTTPS
    /// endpoints, regular files without reparse points, the executable's version and publisher),
    /// and the update host that swaps the executable once the running program has exited.
    /// </summary>
    internal static class UpdatePipelineGuard
    {
        /// <summary>Same bound as an artifact an administrator may publish.</summary>
        internal const long MaximumArtifactBytes = 64L * 1024 * 1024;

        internal const string UpdateHostArgument = "--quarivio-update-host";

        // Exit codes of the update host; 60 to 64 do not overlap the other exit-code sets.
        internal const int HostSucceeded = 0;
        internal const int HostInvalidArguments = 60;
        internal const int HostParentStillRunning = 61;
        internal const int HostArtifactRejected = 62;
        internal const int HostSwapFailed = 63;
        internal const int HostRelaunchFailed = 64;

        private static readonly TimeSpan ParentExitWait = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Two to four dot-separated decimal parts, each 1 to 9 ASCII digits without a leading
        /// zero (a lone "0" is allowed), so every part parses as an Int32.
        /// </summary>
        internal static bool IsStrictVersion(string version)
        {
            if (string.IsNullOrEmpty(version) || version.Length > 39) return false;
            string[] parts = version.Split('.');
            if (parts.Length < 2 || parts.Length > 4) return false;
            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 9) return false;
                if (part.Length > 1 && part[0] == '0') return false;
                foreach (char c in part)
                {
                    if (c < '0' || c > '9') return false;
                }
            }
            return true;
        }

        /// <summary>Lower-case form of a 64-digit hexadecimal SHA-256; anything else throws.</summary>
        internal static string NormalizeSha256(string sha256)
        {
            string normalized = (sha256 ?? string.Empty).ToLowerInvariant();
            if (!IsLowerSha256(normalized))
                throw new InvalidDataException("update SHA-256 is invalid");
            return normalized;
        }

        internal static void ValidateMetadata(string version, string sha256, long sizeBytes)
        {
            if (!IsStrictVersion(version))
                throw new InvalidDataException("update version is invalid");
            ValidateHashAndSize(sha256, sizeBytes);
        }

        /// <summary>A missing Content-Length is allowed; a declared one must equal the signed size.</summary>
        internal static void ValidateContentLength(long? contentLength, long expectedSize)
        {
            if (contentLength.HasValue && contentLength.Value != expectedSize)
                throw new InvalidDataException("update artifact length does not match signed manifest");
        }

        internal static void ValidateComputedSha256(byte[] hash, string expectedSha256)
        {
            if (hash == null || hash.Length != 32 || !IsLowerSha256(expectedSha256))
                throw new InvalidDataException("update artifact SHA-256 is invalid");
            if (!FixedEquals(Hex(hash), expectedSha256))
                throw new InvalidDataException("update artifact SHA-256 does not match signed manifest");
        }

        /// <summary>The file at path must be a regular file of exactly the signed size and hash.</summary>
        internal static void ValidateArtifactFile(string path, long expectedSize, string expectedSha256)
        {
            ValidateHashAndSize(expectedSha256, expectedSize);
            string full = RequireRegularFile(path, "update artifact");
            using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read,
                65536, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                if (stream.Length != expectedSize)
                    throw new InvalidDataException("update artifact size does not match signed manifest");
                byte[] digest = sha.ComputeHash(stream);
                try
                {
                    // A file that grew while it was hashed no longer has the signed size.
                    if (stream.Length != expectedSize)
                        throw new InvalidDataException("update artifact changed while it was verified");
                    ValidateComputedSha256(digest, expectedSha256);
                }
                finally
                {
                    Array.Clear(digest, 0, digest.Length);
                }
            }
        }

        /// <summary>
        /// The artifact has the signed size and hash, carries exactly the declared version, is
        /// newer than the running program, and is signed by the same trusted publisher.
        /// </summary>
        internal static void ValidateExecutableArtifact(string path, long expectedSize, string expectedSha256,
            string runningExecutablePath, string expectedVersion)
        {
            ValidateMetadata(expectedVersion, expectedSha256, expectedSize);
            ValidateArtifactFile(path, expectedSize, expectedSha256);
            string artifactVersion = ReadExecutableVersion(path);
            if (!string.Equals(artifactVersion, expectedVersion, StringComparison.Ordinal))
                throw new InvalidDataException("update executable version does not match the signed version");
            string runningVersion = ReadExecutableVersion(runningExecutablePath);
            if (CompareVersions(artifactVersion, runningVersion) <= 0)
                throw new InvalidDataException("update executable is not newer than the running version");
            string artifactPublisher;
            string runningPublisher;
            if (!SystemSafelist.IsSignedByTrustedPublisher(RequireRegularFile(path, "update artifact"), out artifactPublisher))
                throw new InvalidDataException("update executable is not signed by a trusted publisher");
            if (!SystemSafelist.IsSignedByTrustedPublisher(RequireRegularFile(runningExecutablePath, "running executable"), out runningPublisher)
                || !string.Equals(artifactPublisher, runningPublisher, StringComparison.Ordinal))
            {
                throw new InvalidDataException("update executable publisher differs from the running program");
            }
        }

        /// <summary>The file version as major.minor.build, the form CurrentVersion uses.</summary>
        internal static string ReadExecutableVersion(string path)
        {
            string full = RequireRegularFile(path, "executable");
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(full);
            if (info.FileMajorPart < 0 || info.FileMinorPart < 0 || info.FileBuildPart < 0
                || (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0))
            {
                throw new InvalidDataException("executable version is unavailable");
            }
            string version = string.Join(".",
                info.FileMajorPart.ToString(CultureInfo.InvariantCulture),
                info.FileMinorPart.ToString(CultureInfo.InvariantCulture),
                info.FileBuildPart.ToString(CultureInfo.InvariantCulture));
            if (!IsStrictVersion(version))
                throw new InvalidDataException("executable version is invalid");
            return version;
        }

        /// <summary>An absolute https URI with a host; purpose names it in the error.</summary>
        internal static Uri RequireHttpsUri(string value, string purpose)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value)
                || !Uri.TryCreate(value, UriKind.Absolute, out uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
                || string.IsNullOrEmpty(uri.Host))
            {
                throw new InvalidDataException(purpose + " must be an absolute HTTPS URI");
            }
            return uri;
        }

        /// <summary>
        /// The authority joined with an absolute API path such as "/v1/updates/pending". The path
        /// may not carry a query, fragment, dot segment or empty segment.
        /// </summary>
        internal static Uri BuildHttpsEndpoint(string authority, string relativePath)
        {
            Uri root = RequireHttpsUri(authority, "update authority");
            if (string.IsNullOrEmpty(relativePath) || relativePath[0] != '/' || relativePath.Length == 1
                || relativePath.IndexOfAny(new[] { '?', '#', '\\', '%' }) >= 0)
            {
                throw new InvalidDataException("update endpoint path is invalid");
            }
            foreach (string segment in relativePath.Substring(1).Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == "..")
                    throw new InvalidDataException("update endpoint path is invalid");
            }
            Uri endpoint = RequireHttpsUri(root.AbsoluteUri.TrimEnd('/') + relativePath, "update endpoint");
            if (!string.Equals(endpoint.Host, root.Host, StringComparison.OrdinalIgnoreCase) || endpoint.Port != root.Port)
                throw new InvalidDataException("update endpoint left the update authority");
            return endpoint;
        }

        /// <summary>
        /// Throws when the path, or any existing folder above it, is a reparse point (symbolic
        /// link, junction or mount point). The walk stops at the first part that does not exist.
        /// </summary>
        internal static void RejectReparseComponents(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("path is missing");
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root))
                throw new IOException("path has no filesystem root");
            string current = root;
            string[] parts = full.Substring(root.Length).Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                current = Path.Combine(current, part);
                FileAttributes attributes;
                try { attributes = File.GetAttributes(current); }
                catch (FileNotFoundException) { return; }
                catch (DirectoryNotFoundException) { return; }
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("path contains a reparse point: " + current);
            }
        }

        /// <summary>Full path of an existing regular file with no reparse point on its way.</summary>
        internal static string RequireRegularFile(string path, string purpose)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException(purpose + " path is missing");
            string full = Path.GetFullPath(path);
            RejectReparseComponents(full);
            if (Directory.Exists(full))
                throw new InvalidDataException(purpose + " must be a regular file");
            if (!File.Exists(full))
                throw new FileNotFoundException(purpose + " does not exist", full);
            if ((File.GetAttributes(full) & (FileAttributes.Directory | FileAttributes.Device
                | FileAttributes.ReparsePoint)) != 0)
            {
                throw new InvalidDataException(purpose + " must be a regular file");
            }
            return full;
        }

        /// <summary>Checks the staged artifact once more and records what the host must do.</summary>
        internal static PreparedUpdate PrepareUpdate(string stagedPath, string targetExecutablePath,
            long sizeBytes, string sha256, string version)
        {
            ValidateMetadata(version, sha256, sizeBytes);
            string staged = RequireRegularFile(stagedPath, "staged update");
            string target = RequireRegularFile(targetExecutablePath, "running executable");
            if (string.Equals(staged, target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("staged update and running executable are the same file");
            ValidateArtifactFile(staged, sizeBytes, sha256);
            return new PreparedUpdate(staged, target, sizeBytes, sha256, version, Environment.ProcessId);
        }

        /// <summary>
        /// Starts this program's executable in update-host mode; the host waits for this process
        /// to exit and then swaps the executable. True when the host process started.
        /// </summary>
        internal static bool LaunchPreparedUpdate(PreparedUpdate plan)
        {
            if (plan == null) return false;
            ValidateArtifactFile(plan.StagedPath, plan.SizeBytes, plan.Sha256);
            string host = RequireRegularFile(Environment.ProcessPath, "update host");
            var startInfo = new ProcessStartInfo(host)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(plan.TargetPath),
            };
            startInfo.ArgumentList.Add(UpdateHostArgument);
            startInfo.ArgumentList.Add(plan.ParentProcessId.ToString(CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(plan.StagedPath);
            startInfo.ArgumentList.Add(plan.TargetPath);
            startInfo.ArgumentList.Add(plan.SizeBytes.ToString(CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(plan.Sha256);
            startInfo.ArgumentList.Add(plan.Version);
            using (Process process = Process.Start(startInfo))
            {
                return process != null;
            }
        }

        /// <summary>
        /// Runs the update host when the first argument asks for it, and returns false otherwise.
        /// The host waits for the program to exit, checks the staged artifact again, renames the
        /// executable to its ".old.exe" name, copies the artifact in its place, checks the copy,
        /// and starts it. Any failure after the rename puts the previous executable back.
        /// </summary>
        internal static bool TryRunUpdateHost(string[] args, out int exitCode)
        {
            exitCode = HostSucceeded;
            if (args == null || args.Length == 0
                || !string.Equals(args[0], UpdateHostArgument, StringComparison.Ordinal))
            {
                return false;
            }

            int parentId;
            long size;
            if (args.Length != 7
                || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out parentId)
                || !long.TryParse(args[4], NumberStyles.None, CultureInfo.InvariantCulture, out size))
            {
                exitCode = HostInvalidArguments;
                return true;
            }
            string staged = args[2];
            string target = args[3];
            string sha256 = args[5];
            string version = args[6];

            if (!WaitForExit(parentId))
            {
                exitCode = HostParentStillRunning;
                return true;
            }

            string backup;
            try
            {
                ValidateMetadata(version, sha256, size);
                staged = RequireRegularFile(staged, "staged update");
                target = RequireRegularFile(target, "running executable");
                ValidateArtifactFile(staged, size, sha256);
                backup = OldExecutablePath(target);
                if (File.Exists(backup))
                {
                    RejectReparseComponents(backup);
                    File.Delete(backup);
                }
            }
            catch
            {
                exitCode = HostArtifactRejected;
                return true;
            }

            try
            {
                File.Move(target, backup);
                try
                {
                    File.Copy(staged, target, false);
                    ValidateArtifactFile(target, size, sha256);
                }
                catch
                {
                    try { if (File.Exists(target)) File.Delete(target); } catch { }
                    File.Move(backup, target);
                    throw;
                }
            }
            catch
            {
                exitCode = HostSwapFailed;
                return true;
            }

            try
            {
                var startInfo = new ProcessStartInfo(target)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(target),
                };
                using (Process started = Process.Start(startInfo))
                {
                    exitCode = started != null ? HostSucceeded : HostRelaunchFailed;
                }
            }
            catch
            {
                exitCode = HostRelaunchFailed;
            }
            return true;
        }

        /// <summary>Deletes the ".old.exe" a completed update left beside the executable.</summary>
        internal static void SweepStaleFiles(string executablePath)
        {
            string old = OldExecutablePath(RequireRegularFile(executablePath, "running executable"));
            if (!File.Exists(old)) return;
            RejectReparseComponents(old);
            if ((File.GetAttributes(old) & (FileAttributes.Directory | FileAttributes.Device
                | FileAttributes.ReparsePoint)) != 0)
            {
                return;
            }
            File.Delete(old);
        }

        private static string OldExecutablePath(string executablePath)
        {
            return Path.Combine(Path.GetDirectoryName(executablePath),
                Path.GetFileNameWithoutExtension(executablePath) + ".old.exe");
        }

        private static bool WaitForExit(int processId)
        {
            if (processId <= 0 || processId == Environment.ProcessId) return false;
            Process parent;
            try { parent = Process.GetProcessById(processId); }
            catch (ArgumentException) { return true; }
            using (parent)
            {
                try { return parent.WaitForExit((int)ParentExitWait.TotalMilliseconds); }
                catch (InvalidOperationException) { return true; }
            }
        }

        private static void ValidateHashAndSize(string sha256, long sizeBytes)
        {
            if (!IsLowerSha256(sha256))
                throw new InvalidDataException("update SHA-256 is invalid");
            if (sizeBytes < 1 || sizeBytes > MaximumArtifactBytes)
                throw new InvalidDataException("update size is invalid");
        }

        private static int CompareVersions(string left, string right)
        {
            string[] a = left.Split('.');
            string[] b = right.Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? int.Parse(a[i], CultureInfo.InvariantCulture) : 0;
                int y = i < b.Length ? int.Parse(b[i], CultureInfo.InvariantCulture) : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        private static bool FixedEquals(string left, string right)
        {
            if (!IsLowerSha256(left) || !IsLowerSha256(right)) return false;
            int difference = 0;
            for (int i = 0; i < left.Length; i++)
                difference |= left[i] ^ right[i];
            return difference == 0;
        }

        private static string Hex(byte[] value)
        {
            var builder = new StringBuilder(value.Length * 2);
            foreach (byte b in value) builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
    }
}
