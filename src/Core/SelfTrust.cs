using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Quarivio.Core
{
    /// <summary>
    /// The program's recognition of itself. At enrollment the running process must be this
    /// program's own build started through its own executable: the entry assembly is this
    /// assembly, the process image is the executable named after it, and the main module is that
    /// image. The image (and the program assembly beside it, when separate) is then pinned by full
    /// path and SHA-256. Afterwards a path, hash, process or command line counts as self only when
    /// it names exactly those files with exactly that content. Until enrollment verifies, nothing
    /// counts as self.
    /// </summary>
    internal static class SelfTrust
    {
        private sealed class OwnFile
        {
            internal string Path;
            internal string Sha256;
        }

        private static readonly object Gate = new object();
        private static OwnFile[] _ownFiles = Array.Empty<OwnFile>();
        private static HashSet<string> _ownHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _imagePath;
        private static volatile bool _verified;
        private static string _initializationError;

        private static readonly StringComparison PathComparison =
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        internal static bool HasVerifiedOwnIdentity => _verified;

        internal static string InitializationError
        {
            get { lock (Gate) return _initializationError; }
        }

        /// <summary>Enrolls the current process once; a failed enrollment is retried on the next call.</summary>
        internal static void EnsureInitialized()
        {
            if (_verified) return;
            lock (Gate)
            {
                if (_verified) return;
                try
                {
                    Assembly program = typeof(SelfTrust).Assembly;
                    if (!ReferenceEquals(Assembly.GetEntryAssembly(), program))
                        throw new InvalidOperationException("The process was not started from the Quarivio program assembly.");

                    string image = Environment.ProcessPath;
                    if (string.IsNullOrWhiteSpace(image) || !System.IO.Path.IsPathRooted(image))
                        throw new InvalidOperationException("The current process image path is unavailable.");
                    image = System.IO.Path.GetFullPath(image);
                    if (!string.Equals(System.IO.Path.GetFileNameWithoutExtension(image), program.GetName().Name, PathComparison))
                        throw new InvalidOperationException("The current process image is not the Quarivio executable.");

                    string mainModule;
                    using (Process current = Process.GetCurrentProcess())
                        mainModule = current.MainModule?.FileName;
                    if (string.IsNullOrEmpty(mainModule) || !string.Equals(System.IO.Path.GetFullPath(mainModule), image, PathComparison))
                        throw new InvalidOperationException("The current process main module does not match its image path.");

                    var files = new List<OwnFile> { Enroll(image) };
                    string assemblyPath = program.Location;
                    if (!string.IsNullOrEmpty(assemblyPath))
                    {
                        assemblyPath = System.IO.Path.GetFullPath(assemblyPath);
                        if (!string.Equals(assemblyPath, image, PathComparison))
                            files.Add(Enroll(assemblyPath));
                    }

                    var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (OwnFile file in files) hashes.Add(file.Sha256);

                    _ownFiles = files.ToArray();
                    _ownHashes = hashes;
                    _imagePath = image;
                    _initializationError = null;
                    _verified = true;
                }
                catch (Exception ex)
                {
                    _initializationError = ex.GetBaseException().Message;
                }
            }
        }

        /// <summary>True when path is one of the enrolled files and still has its enrolled content.</summary>
        internal static bool IsSelfPath(string path)
        {
            EnsureInitialized();
            if (!_verified || string.IsNullOrWhiteSpace(path)) return false;
            string full;
            try { full = System.IO.Path.GetFullPath(path); }
            catch { return false; }
            foreach (OwnFile file in _ownFiles)
            {
                if (string.Equals(file.Path, full, PathComparison))
                    return IsIntact(file);
            }
            return false;
        }

        /// <summary>True when sha256 (hex, either case) is the hash of an enrolled file.</summary>
        internal static bool IsSelfHash(string sha256)
        {
            EnsureInitialized();
            if (!_verified || string.IsNullOrWhiteSpace(sha256)) return false;
            string candidate = sha256.Trim();
            if (candidate.Length != 64) return false;
            foreach (char c in candidate)
            {
                if (!Uri.IsHexDigit(c)) return false;
            }
            return _ownHashes.Contains(candidate);
        }

        /// <summary>
        /// True for this process, and for another process whose image is the enrolled executable
        /// with its enrolled content (another instance of the same build).
        /// </summary>
        internal static bool IsSelfProcess(int processId)
        {
            EnsureInitialized();
            if (!_verified || processId <= 0) return false;
            if (processId == Environment.ProcessId) return true;
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    string image = process.MainModule?.FileName;
                    return !string.IsNullOrEmpty(image) && IsSelfImagePath(image);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the command line's program (its first token, quoted or bare) is exactly the
        /// enrolled executable with its enrolled content.
        /// </summary>
        internal static bool IsSelfCommandLine(string commandLine)
        {
            EnsureInitialized();
            if (!_verified || string.IsNullOrWhiteSpace(commandLine)) return false;
            string text = commandLine.TrimStart();
            string program;
            if (text[0] == '"')
            {
                int close = text.IndexOf('"', 1);
                if (close < 0) return false;
                program = text.Substring(1, close - 1);
            }
            else
            {
                int end = 0;
                while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
                program = text.Substring(0, end);
            }
            if (program.Length == 0 || !System.IO.Path.IsPathRooted(program)) return false;
            return IsSelfImagePath(program);
        }

        private static bool IsSelfImagePath(string path)
        {
            string full;
            try { full = System.IO.Path.GetFullPath(path); }
            catch { return false; }
            if (!string.Equals(full, _imagePath, PathComparison)) return false;
            foreach (OwnFile file in _ownFiles)
            {
                if (string.Equals(file.Path, full, PathComparison))
                    return IsIntact(file);
            }
            return false;
        }

        private static OwnFile Enroll(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                if ((File.GetAttributes(stream.SafeFileHandle) & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
                    throw new InvalidOperationException("An own program file is not a regular file: " + path);
                return new OwnFile
                {
                    Path = path,
                    Sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                };
            }
        }

        /// <summary>The file at an enrolled path still hashes to its enrolled SHA-256.</summary>
        private static bool IsIntact(OwnFile enrolled)
        {
            try
            {
                using (var stream = new FileStream(enrolled.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    if ((File.GetAttributes(stream.SafeFileHandle) & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
                        return false;
                    string current = Convert.ToHexString(SHA256.HashData(stream));
                    return string.Equals(current, enrolled.Sha256, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
