using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Quarivio.Core
{
    /// <summary>
    /// Operating-system and publisher rules that keep detections from acting on Windows itself and
    /// damp them for signed and developer software. Path rules work on the Windows form of a path
    /// (drive-rooted, "." and ".." resolved, case-insensitive); UNC, device and stream paths and
    /// anything that climbs out of its root match no rule.
    /// </summary>
    internal static class SystemSafelist
    {
        /// <summary>Windows subfolders that only the system and administrators can write.</summary>
        private static readonly string[] ProtectedWindowsFolders =
        {
            "System32", "SysWOW64", "SysArm32", "WinSxS", "servicing", "SystemApps", "Boot",
            "ImmersiveControlPanel",
        };

        /// <summary>Folders inside the protected ones that ordinary users can write to.</summary>
        private static readonly string[] UserWritableSystemFolders =
        {
            @"System32\Tasks", @"System32\Tasks_Migrated", @"System32\com\dmp", @"System32\FxsTmp",
            @"System32\spool\PRINTERS", @"System32\spool\SERVERS", @"System32\spool\drivers\color",
            @"System32\Microsoft\Crypto\RSA\MachineKeys",
            @"SysWOW64\Tasks", @"SysWOW64\com\dmp", @"SysWOW64\FxsTmp",
        };

        /// <summary>Images in System32 whose loss or rename stops Windows from booting or logging on.</summary>
        private static readonly HashSet<string> CriticalSystem32Images = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ntoskrnl.exe", "hal.dll", "winload.exe", "winload.efi", "winresume.exe", "winresume.efi",
            "ci.dll", "kdcom.dll", "bootvid.dll", "smss.exe", "csrss.exe", "csrsrv.dll", "basesrv.dll",
            "winsrv.dll", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe", "lsasrv.dll",
            "lsaiso.exe", "svchost.exe", "ntdll.dll", "kernel32.dll", "kernelbase.dll", "user32.dll",
            "win32u.dll", "gdi32.dll", "advapi32.dll", "sechost.dll", "rpcrt4.dll", "combase.dll",
            "msvcrt.dll", "ucrtbase.dll", "bcrypt.dll", "bcryptprimitives.dll", "crypt32.dll",
            "userinit.exe", "logonui.exe", "dwm.exe", "fontdrvhost.exe", "sihost.exe",
            "win32k.sys", "win32kbase.sys", "win32kfull.sys",
        };

        /// <summary>Boot-start drivers in System32\drivers.</summary>
        private static readonly HashSet<string> CriticalDrivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ntfs.sys", "disk.sys", "volmgr.sys", "volmgrx.sys", "partmgr.sys", "classpnp.sys",
            "storport.sys", "stornvme.sys", "storahci.sys", "acpi.sys", "pci.sys", "fltmgr.sys",
            "ksecdd.sys", "cng.sys", "clfs.sys", "tm.sys", "wdf01000.sys", "msrpc.sys", "ndis.sys",
            "tcpip.sys", "mountmgr.sys", "volsnap.sys", "fvevol.sys", "iorate.sys",
        };

        /// <summary>Top-level Windows images that the shell needs.</summary>
        private static readonly HashSet<string> CriticalWindowsImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "explorer.exe",
        };

        /// <summary>
        /// Install folders of developer toolchains under Program Files. A name ending in '*' matches
        /// any folder that starts with it (versioned Visual Studio folders).
        /// </summary>
        private static readonly string[] DeveloperToolFolders =
        {
            "Microsoft Visual Studio*", "Microsoft VS Code", "dotnet", "MSBuild", "Windows Kits",
            "Microsoft SDKs", "Git", "nodejs", "JetBrains",
        };

        private static readonly HashSet<string> ExecutableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys",
        };

        private static string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        private static IReadOnlyList<string> ProgramFilesDirectories => new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };

        /// <summary>A boot- or logon-critical Windows image at its own location.</summary>
        internal static bool IsCriticalSystemImagePath(string path) => IsCriticalSystemImagePath(path, WindowsDirectory);

        internal static bool IsCriticalSystemImagePath(string path, string windowsDirectory)
        {
            string[] relative = RelativeSegments(path, windowsDirectory);
            if (relative == null || relative.Length == 0) return false;
            if (relative.Length == 1) return CriticalWindowsImages.Contains(relative[0]);
            if (!Equal(relative[0], "System32")) return false;
            if (relative.Length == 2) return CriticalSystem32Images.Contains(relative[1]);
            return relative.Length == 3 && Equal(relative[1], "drivers") && CriticalDrivers.Contains(relative[2]);
        }

        /// <summary>
        /// A path in the parts of the Windows folder only the system can write: the system folders
        /// (less their user-writable corners) and files directly in the Windows folder.
        /// </summary>
        internal static bool IsProtectedPath(string path) => IsProtectedPath(path, WindowsDirectory);

        internal static bool IsProtectedPath(string path, string windowsDirectory)
        {
            string[] relative = RelativeSegments(path, windowsDirectory);
            if (relative == null || relative.Length == 0) return false;
            if (relative.Length == 1)
            {
                // A file directly in the Windows folder; its subfolders count only when listed.
                foreach (string folder in ProtectedWindowsFolders)
                    if (Equal(relative[0], folder)) return true;
                return Path.HasExtension(relative[0]);
            }

            bool underProtected = false;
            foreach (string folder in ProtectedWindowsFolders)
            {
                if (Equal(relative[0], folder)) { underProtected = true; break; }
            }
            if (!underProtected) return false;

            foreach (string writable in UserWritableSystemFolders)
            {
                string[] excluded = writable.Split('\\');
                if (StartsWith(relative, excluded)) return false;
            }
            return true;
        }

        /// <summary>
        /// An executable inside a developer toolchain's install folder under Program Files, which
        /// only administrators can write.
        /// </summary>
        internal static bool IsKnownDeveloperTool(string path) => IsKnownDeveloperTool(path, ProgramFilesDirectories);

        internal static bool IsKnownDeveloperTool(string path, IReadOnlyList<string> programFilesDirectories)
        {
            if (programFilesDirectories == null) return false;
            foreach (string root in programFilesDirectories)
            {
                string[] relative = RelativeSegments(path, root);
                if (relative == null || relative.Length < 2) continue;
                if (!ExecutableExtensions.Contains(Path.GetExtension(relative[relative.Length - 1]))) continue;
                foreach (string folder in DeveloperToolFolders)
                {
                    bool match = folder.EndsWith("*", StringComparison.Ordinal)
                        ? relative[0].StartsWith(folder.Substring(0, folder.Length - 1), StringComparison.OrdinalIgnoreCase)
                        : Equal(relative[0], folder);
                    if (match) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Files quarantine must not touch: critical Windows images, and signed files in the
        /// protected Windows folders.
        /// </summary>
        internal static bool ShouldProtectFromQuarantine(string path)
        {
            if (IsCriticalSystemImagePath(path)) return true;
            return IsProtectedPath(path) && IsSignedByTrustedPublisher(path, out _);
        }

        /// <summary>
        /// The file's embedded Authenticode signature verifies and chains to a root this machine
        /// trusts; publisher is the signer's name. Any failure answers false.
        /// </summary>
        internal static bool IsSignedByTrustedPublisher(string path, out string publisher)
        {
            publisher = null;
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                if (!File.Exists(path) || !WinTrust.IsEmbeddedSignatureTrusted(path)) return false;
                using (X509Certificate signer = X509Certificate.CreateFromSignedFile(path))
                using (var certificate = new X509Certificate2(signer))
                {
                    string name = certificate.GetNameInfo(X509NameType.SimpleName, false);
                    if (string.IsNullOrWhiteSpace(name)) return false;
                    publisher = name;
                    return true;
                }
            }
            catch
            {
                publisher = null;
                return false;
            }
        }

        /// <summary>
        /// The segments of path below root, both in Windows form; null when path is not under
        /// root or either cannot be read as a local drive path.
        /// </summary>
        private static string[] RelativeSegments(string path, string root)
        {
            List<string> full = WindowsSegments(path);
            List<string> baseSegments = WindowsSegments(root);
            if (full == null || baseSegments == null || full.Count < baseSegments.Count) return null;
            for (int i = 0; i < baseSegments.Count; i++)
            {
                if (!Equal(full[i], baseSegments[i])) return null;
            }
            return full.GetRange(baseSegments.Count, full.Count - baseSegments.Count).ToArray();
        }

        /// <summary>
        /// Drive letter ("C:") followed by the resolved folder and file names, or null for paths
        /// that are not plain local drive paths (UNC, device namespace, alternate streams, relative
        /// paths, or ".." above the drive root).
        /// </summary>
        private static List<string> WindowsSegments(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string text = path.Replace('/', '\\');
            if (text.StartsWith(@"\\?\", StringComparison.Ordinal) || text.StartsWith(@"\??\", StringComparison.Ordinal))
            {
                text = text.Substring(4);
                if (text.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase)) return null;
            }
            if (text.Length < 3 || !char.IsAsciiLetter(text[0]) || text[1] != ':' || text[2] != '\\') return null;

            var segments = new List<string> { char.ToUpperInvariant(text[0]) + ":" };
            foreach (string part in text.Substring(3).Split('\\'))
            {
                if (part.Length == 0 || part == ".") continue;
                if (part == "..")
                {
                    if (segments.Count == 1) return null;
                    segments.RemoveAt(segments.Count - 1);
                    continue;
                }
                if (part.IndexOf(':') >= 0 || part.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0) return null;
                segments.Add(part);
            }
            return segments;
        }

        private static bool StartsWith(string[] segments, string[] prefix)
        {
            if (segments.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (!Equal(segments[i], prefix[i])) return false;
            }
            return true;
        }

        private static bool Equal(string left, string right) =>
            string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
