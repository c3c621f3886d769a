/*
 * Arms tamper recovery for the executables, drivers, libraries and config files that sit directly
 * in the install directory by enrolling each one in an AntiTamperVault and then starting the
 * vault's watcher. Start first checks the directory: it must exist, have no reparse point on its
 * path, and be on a ready fixed volume. It then scans the top-level files in sorted order, checks
 * each eligible file and enrolls it. Any failure records the innermost exception message and stops
 * the vault. Vault tamper events are re-raised as FileTamperEvent. One lock serialises Start,
 * Stop, Dispose and the error field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Protects Quarivio files in the install directory from tampering.
    /// </summary>
    public sealed class InstallDirectoryGuard : IDisposable
    {
        /// <summary>
        /// Every scanned top-level file counts toward this budget, whatever its extension, so a
        /// directory holding 4097 files of any type fails Start.
        /// </summary>
        private const int MaximumProtectedFiles = 4096;
        /// <summary>
        /// This is 268,435,456 bytes; a file of exactly this length is accepted, and one byte more
        /// is rejected.
        /// </summary>
        private const long MaximumProtectedFileBytes = 256L * 1024 * 1024;
        /// <summary>
        /// Matching ignores case, so ".DLL" qualifies. Path.GetExtension returns only the last
        /// extension, so "app.exe.bak" yields ".bak" and is skipped.
        /// </summary>
        private static readonly HashSet<string> ProtectedExtensions = new HashSet<string>(
            new[] { ".exe", ".sys", ".dll", ".config" }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Acts as a set of full paths, and the byte value is never read. It backs
        /// GetProtectedFiles and the check that at least one file was enrolled.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _enrolled = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly string _installDir;
        private readonly AntiTamperVault _vault;
        private readonly object _sync = new object();
        private bool _disposed;
        private string _lastError;

        public event EventHandler<FileTamperEvent> FileTampered;
        public bool IsRunning => _vault.IsRunning;
        /// <summary>
        /// Because LastError falls back to the vault's message, an error from either the guard or
        /// the vault makes this false.
        /// </summary>
        public bool IsHealthy => _vault.StorageReady && String.IsNullOrEmpty(LastError);
        /// <summary>
        /// A guard-level error takes precedence, and the vault's own error is reported only when
        /// the guard has none.
        /// </summary>
        public string LastError { get { lock (_sync) { return _lastError ?? _vault.LastError; } } }
        public long RestorationsPerformed => _vault.Restorations;
        public int ProtectedFileCount => _vault.ProtectedCount;
        /// <summary>The recovery vault this guard enrolls the installed files in.</summary>
        internal AntiTamperVault Vault => _vault;

        public InstallDirectoryGuard()
            : this(ResolveInstallDirectory(), null)
        {
        }

        internal InstallDirectoryGuard(string installDirectory, string testVaultRoot)
        {
            if (String.IsNullOrWhiteSpace(installDirectory))
                throw new ArgumentException("An install directory is required.", nameof(installDirectory));
            // The path is resolved against the current directory once, at construction, not later
            // in Start.
            _installDir = Path.GetFullPath(installDirectory);
            _vault = String.IsNullOrWhiteSpace(testVaultRoot) ? new AntiTamperVault() : new AntiTamperVault(testVaultRoot);
            // Unsubscribed in Dispose.
            _vault.TamperDetected += OnVaultTamper;
        }

        public void Start()
        {
            lock (_sync)
            {
                // Returns without action after Dispose or while the vault is already running, so
                // repeated calls do not enroll the files again.
                if (_disposed || _vault.IsRunning) return;
                try
                {
                    ValidateInstallDirectory(_installDir);
                    int scanned = 0;
                    // Files in subfolders are never scanned. Sorting makes the enrollment order
                    // deterministic.
                    foreach (string path in Directory.EnumerateFiles(_installDir, "*", SearchOption.TopDirectoryOnly)
                                                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    {
                        // The increment comes first, so the 4097th entry throws.
                        if (++scanned > MaximumProtectedFiles)
                            throw new InvalidDataException("Install directory exceeds the protection file budget.");
                        string extension = Path.GetExtension(path);
                        if (!ProtectedExtensions.Contains(extension)) continue;
                        // An unsuitable file with a protected extension aborts the whole start
                        // instead of being skipped.
                        ValidateCandidate(path);
                        // Files are registered with the vault by file name alone, which is unique
                        // here because only one directory level is scanned.
                        if (!_vault.TryProtect(path, Path.GetFileName(path)))
                            throw new IOException(_vault.LastError ?? "A protected install file could not be enrolled.");
                        _enrolled[Path.GetFullPath(path)] = 0;
                    }
                    if (_enrolled.IsEmpty)
                        throw new InvalidOperationException("No eligible installed files were enrolled.");
                    _vault.Start();
                    // This check turns a vault that failed to arm without throwing into an error
                    // here.
                    if (!_vault.IsRunning)
                        throw new InvalidOperationException(_vault.LastError ?? "The exact-object recovery watcher could not be armed.");
                    _lastError = null;
                    // Logging failures are swallowed so they cannot turn a successful arm into a
                    // failure.
                    try { Logging.EventLogger.Instance.Info("DirGuard", $"Armed exact-object recovery for {_enrolled.Count} installed files"); } catch { }
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps to the innermost exception, so LastError shows the
                    // root cause.
                    _lastError = ex.GetBaseException().Message;
                    // Stopping here means a failure raised after _vault.Start does not leave the
                    // watcher armed.
                    _vault.Stop();
                    try { Logging.EventLogger.Instance.Warning("DirGuard", $"Start failed: {_lastError}"); } catch { }
                }
            }
        }

        /// <summary>Stop the vault monitor.</summary>
        public void Stop()
        { lock (_sync) { _vault.Stop(); try { Logging.EventLogger.Instance.Info("DirGuard", "Disarmed"); } catch { } } }

        /// <summary>List of currently tracked (protected) files. File paths only.</summary>
        public List<string> GetProtectedFiles()
        {
            // Returns a sorted copy, so callers cannot change the enrolled set.
            return _enrolled.Keys.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void OnVaultTamper(object sender, TamperEvent e)
        {
            // Expected and observed hashes are always null here, so subscribers cannot use them.
            var converted = new FileTamperEvent
            {
                Path = e.Path,
                ExpectedHash = null,
                ObservedHash = null,
                At = e.At,
                Restored = e.Restored,
                Reason = e.Reason
            };
            // Subscriber exceptions are swallowed so they do not propagate into the vault code
            // that raised the event.
            try { FileTampered?.Invoke(this, converted); } catch { }
        }

        private static string ResolveInstallDirectory()
        {
            try
            {
                // MainModule access can throw; any exception, or an empty directory name, falls
                // back to the app domain base directory.
                string processDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                if (!String.IsNullOrWhiteSpace(processDir)) return processDir;
            }
            catch { }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private static void ValidateInstallDirectory(string directory)
        {
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Install directory is missing.");
            RejectReparseComponents(directory);
            // Network, removable and optical volumes fail this check, as does a drive that is not
            // ready.
            var root = new DriveInfo(Path.GetPathRoot(directory));
            if (root.DriveType != DriveType.Fixed || !root.IsReady)
                throw new IOException("Install directory must reside on a ready fixed local volume.");
        }

        private static void ValidateCandidate(string path)
        {
            FileAttributes attributes = File.GetAttributes(path);
            const FileAttributes rejected = FileAttributes.Directory | FileAttributes.Device |
                                            FileAttributes.SparseFile | FileAttributes.ReparsePoint | FileAttributes.Offline;
            if ((attributes & rejected) != 0)
                throw new IOException("Install protection rejected a non-regular file: " + Path.GetFileName(path));
            long length = new FileInfo(path).Length;
            // The upper bound is inclusive.
            if (length < 0 || length > MaximumProtectedFileBytes)
                throw new InvalidDataException("Install protection rejected an oversized file: " + Path.GetFileName(path));
        }

        private static void RejectReparseComponents(string path)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            string current = root;
            // Checks each ancestor from the root down. For C:\A\B it checks C:\A and then C:\A\B,
            // so a link anywhere on the path is rejected. Empty parts from doubled or trailing
            // separators are skipped, and the root itself is not checked.
            foreach (string part in full.Substring(root.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                if (part.Length == 0) continue;
                current = Path.Combine(current, part);
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Install protection path contains a reparse point.");
            }
        }

        /// <summary>
        /// A second Dispose call does nothing. After Dispose, Start returns immediately.
        /// </summary>
        public void Dispose()
        { lock (_sync) { if (_disposed) return; _disposed = true; _vault.TamperDetected -= OnVaultTamper; _vault.Dispose(); } }
    }
}
