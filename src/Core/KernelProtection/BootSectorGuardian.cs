/*
 * Detects changes to the boot code on the first physical disk and to the EFI boot loaders by
 * comparing SHA-256 digests against a baseline held in a ProtectedDecisionStateStore. The
 * constructor loads that baseline. Start then runs Verify on a timer through the thread pool.
 * Verify hashes the first 512 bytes of PhysicalDrive0 and the *.efi files on a small FAT32 volume,
 * and hands both digests to VerifyObservation. The first good observation becomes the stored
 * baseline. Later mismatches raise BootTampered and are logged. A baseline that cannot be read or
 * written disables monitoring for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Quarivio.Core.KernelProtection
{
    public sealed class BootSectorGuardian : IDisposable
    {
        /// <summary>
        /// The payload starts with these four marker bytes and a version byte of 1, followed by the
        /// two length-prefixed digest strings.
        /// </summary>
        private static readonly byte[] PayloadMagic = Encoding.ASCII.GetBytes("BSG2");
        /// <summary>
        /// The serialized baseline must fit this limit: 4 marker bytes + 1 version byte + two
        /// 65-byte strings is 135 bytes, or 71 when the EFI digest is empty.
        /// </summary>
        private const int MaximumBaselineBytes = 256;
        private const int MaximumStoredBytes = 4096;
        /// <summary>
        /// The EFI limits cap how many directories and files are walked and how many bytes are
        /// read. A tree that exceeds any of them fails verification rather than being hashed
        /// partially.
        /// </summary>
        private const int MaximumEfiFiles = 4096;
        private const int MaximumEfiDirectories = 4096;
        private const long MaximumEfiFileBytes = 64L * 1024 * 1024;
        private const long MaximumEfiAggregateBytes = 512L * 1024 * 1024;

        private readonly ProtectedDecisionStateStore _baselineStore;
        private readonly object _lock = new object();
        private Timer _timer;
        private bool _running;
        private bool _disposed;
        /// <summary>
        /// False once the stored baseline is corrupt, unreadable or failed to commit. Start and
        /// Verify both refuse to run while it is false.
        /// </summary>
        private bool _baselineHealthy;
        /// <summary>
        /// False with a healthy store means no baseline exists yet, so the next valid observation
        /// is adopted as the baseline instead of being compared.
        /// </summary>
        private bool _hasBaseline;
        private string _lastError;
        private string _knownMbrHash;
        private string _knownEfiHash;

        public event EventHandler<BootSectorEvent> BootTampered;

        /// <summary>
        /// Read only when Start creates the timer, so changing it while running has no effect until
        /// the guardian is stopped and started again.
        /// </summary>
        public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(3);
        public bool IsRunning => _running;
        public bool BaselineAvailable
        {
            get { lock (_lock) return _baselineHealthy; }
        }
        public bool HasBaseline
        {
            get { lock (_lock) return _hasBaseline; }
        }
        public string LastVerificationError
        {
            get { lock (_lock) return _lastError; }
        }
        public string CurrentMbrHash
        {
            get { lock (_lock) return _knownMbrHash; }
        }
        public string CurrentEfiHash
        {
            get { lock (_lock) return _knownEfiHash; }
        }
        internal string BaselinePath => _baselineStore.StatePath;

        /// <summary>
        /// Uses the production state location and limits the stored payload to the baseline budget.
        /// </summary>
        public BootSectorGuardian()
            : this(ProtectedDecisionStateStore.CreateProduction(
                "boot-guardian.state",
                "DBSG",
                MaximumBaselineBytes,
                MaximumStoredBytes))
        {
        }

        /// <summary>
        /// Puts the state file under scratchRoot, with the same name, marker and budgets as
        /// production.
        /// </summary>
        internal BootSectorGuardian(string scratchRoot)
            : this(ProtectedDecisionStateStore.CreateTest(
                scratchRoot,
                "boot-guardian.state",
                "DBSG",
                MaximumBaselineBytes,
                MaximumStoredBytes))
        {
        }

        private BootSectorGuardian(ProtectedDecisionStateStore store)
        {
            _baselineStore = store ?? throw new ArgumentNullException(nameof(store));
            // LoadBaseline catches its own failures, so construction succeeds even with a bad
            // store and reports the problem through BaselineAvailable and LastVerificationError.
            LoadBaseline();
        }

        /// <summary>
        /// Does nothing if already running. If the baseline is unhealthy it logs the stored error
        /// and returns without starting. The first check fires 15 seconds after a successful start.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running) return;
                if (!_baselineHealthy)
                {
                    try { Logging.EventLogger.Instance.Error("BootGuard", $"Start rejected: {_lastError}"); } catch { }
                    return;
                }
                _running = true;
                _timer = new Timer(OnTick, null, TimeSpan.FromSeconds(15), CheckInterval);
                try { Logging.EventLogger.Instance.Info("BootGuard", "Started"); } catch { }
            }
        }

        /// <summary>
        /// Disposing the timer stops future ticks, but a Verify already queued by OnTick still runs
        /// to completion.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_running) return;
                _running = false;
                try { _timer?.Dispose(); } catch { }
                _timer = null;
                try { Logging.EventLogger.Instance.Info("BootGuard", "Stopped"); } catch { }
            }
        }

        private void OnTick(object state)
        {
            // Moves the disk and file I/O onto a pool thread. The returned bool is discarded;
            // results surface only through events, logs and LastVerificationError.
            _ = Task.Run(() => Verify());
        }

        /// <summary>
        /// The health check and the digest comparison each take the lock, but raw disk and EFI
        /// hashing run outside it, so slow I/O does not block the property getters.
        /// </summary>
        public bool Verify()
        {
            lock (_lock)
            {
                if (!_baselineHealthy) return false;
            }

            var mbr = HashPhysicalDriveSector("\\\\.\\PhysicalDrive0", 0, 512);
            // HashPhysicalDriveSector returns an empty string on any failure, and the non-empty
            // shape check turns that into a Fail.
            if (!IsSha256(mbr, false))
                return Fail("PhysicalDrive0 boot-sector observation is unavailable.");

            // A missing EFI partition still succeeds with an empty digest. Only an exception
            // during the scan makes this fail.
            if (!TryHashEfiPartition(out var efi, out var efiFailure))
                return Fail(efiFailure ?? "EFI observation is unavailable.");

            return VerifyObservation(mbr, efi);
        }

        /// <summary>
        /// Expects lowercase or uppercase 64-digit hex for mbr and either such hex or empty for
        /// efi. Health is rechecked under the lock because it may have changed since Verify's first
        /// check.
        /// </summary>
        internal bool VerifyObservation(string mbr, string efi)
        {
            if (!IsSha256(mbr, false) || !IsSha256(efi, true))
                return Fail("Boot observation has an invalid digest shape.");

            lock (_lock)
            {
                if (!_baselineHealthy) return false;

                // Trust-on-first-use: when no baseline exists, the current observation is
                // committed as the baseline and counts as healthy.
                if (!_hasBaseline)
                {
                    var payload = SerializeBaseline(mbr, efi);
                    try
                    {
                        // The in-memory fields are updated only after the write succeeds, so a
                        // failed commit leaves no half-adopted baseline.
                        _baselineStore.Write(payload);
                        _knownMbrHash = mbr;
                        _knownEfiHash = efi;
                        _hasBaseline = true;
                        _lastError = null;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // A failed commit permanently disables this instance: _hasBaseline stays
                        // false and every later Verify returns false.
                        _baselineHealthy = false;
                        _lastError = "Protected boot baseline commit failed: " +
                            ex.GetBaseException().Message;
                        try { Logging.EventLogger.Instance.Error("BootGuard", _lastError); } catch { }
                        return false;
                    }
                    finally
                    {
                        // Wipes the plaintext payload on every path, whether the commit succeeded
                        // or threw.
                        ProtectedDecisionStateStore.Clear(payload);
                    }
                }

                // Both digests are compared before returning, so a change to the MBR and the EFI
                // files in the same pass raises two separate events.
                var healthy = true;
                if (!string.Equals(mbr, _knownMbrHash, StringComparison.OrdinalIgnoreCase))
                {
                    EmitChange("PhysicalDrive0", _knownMbrHash, mbr, "MBR sector changed");
                    healthy = false;
                }
                // Both sides are mapped from null to empty, so "no EFI partition" in the baseline
                // matches a run where none is found again.
                if (!string.Equals(efi ?? string.Empty, _knownEfiHash ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
                {
                    EmitChange("EFI", _knownEfiHash, efi, "EFI boot files changed");
                    healthy = false;
                }
                // The stored baseline is not updated on a mismatch, so the same change keeps being
                // reported on every tick until the baseline is replaced.
                _lastError = healthy ? null : "Boot observation differs from the protected baseline.";
                return healthy;
            }
        }

        /// <summary>
        /// Called while VerifyObservation holds _lock, so subscribers run under the lock.
        /// Exceptions from handlers and from the logger are swallowed so one bad subscriber cannot
        /// stop the other comparison.
        /// </summary>
        private void EmitChange(string disk, string previous, string current, string reason)
        {
            var evt = new BootSectorEvent
            {
                Disk = disk,
                PreviousHash = previous,
                CurrentHash = current,
                DetectedAt = DateTime.Now,
                Reason = reason
            };
            try { BootTampered?.Invoke(this, evt); } catch { }
            try { Logging.EventLogger.Instance.Error("BootGuard", reason); } catch { }
        }

        /// <summary>
        /// Records a transient observation failure. It leaves _baselineHealthy untouched, so the
        /// next tick tries again.
        /// </summary>
        private bool Fail(string error)
        {
            lock (_lock)
                _lastError = error;
            try { Logging.EventLogger.Instance.Warning("BootGuard", error); } catch { }
            return false;
        }

        /// <summary>
        /// Runs once, from the constructor. An absent state file is a healthy start with no
        /// baseline. Any other non-Loaded status, or a payload that fails parsing, marks the
        /// baseline unhealthy with the reason in _lastError.
        /// </summary>
        private void LoadBaseline()
        {
            byte[] secret = null;
            try
            {
                var read = _baselineStore.Read();
                if (read.Status == ProtectedStateReadStatus.Absent)
                {
                    _baselineHealthy = true;
                    _hasBaseline = false;
                    return;
                }
                if (read.Status != ProtectedStateReadStatus.Loaded)
                    throw new InvalidDataException(
                        read.Error ?? "Protected boot baseline is unavailable.");

                secret = read.Plaintext;
                // The out parameters write straight into the fields, but _hasBaseline becomes true
                // only if parsing succeeds.
                DeserializeBaseline(secret, out _knownMbrHash, out _knownEfiHash);
                _hasBaseline = true;
                _baselineHealthy = true;
            }
            catch (Exception ex)
            {
                _baselineHealthy = false;
                _hasBaseline = false;
                _lastError = "Protected boot baseline rejected: " +
                    ex.GetBaseException().Message;
                try { Logging.EventLogger.Instance.Error("BootGuard", _lastError); } catch { }
            }
            finally
            {
                // The decrypted plaintext is cleared even when parsing throws.
                ProtectedDecisionStateStore.Clear(secret);
            }
        }

        /// <summary>
        /// BinaryWriter writes each string as a 7-bit-encoded length followed by strict UTF-8
        /// bytes. For a 64-character hex digest that is one length byte plus 64 bytes.
        /// </summary>
        private static byte[] SerializeBaseline(string mbr, string efi)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true)))
            {
                writer.Write(PayloadMagic);
                writer.Write((byte)1);
                writer.Write(mbr);
                writer.Write(efi ?? string.Empty);
                writer.Flush();
                // Checked before ToArray so an oversized payload never reaches the store.
                if (stream.Length <= 0 || stream.Length > MaximumBaselineBytes)
                    throw new InvalidDataException("Boot baseline payload exceeds its budget.");
                return stream.ToArray();
            }
        }

        private static void DeserializeBaseline(byte[] payload, out string mbr, out string efi)
        {
            // At least 6 bytes are required, because the marker and version alone take 5.
            if (payload == null || payload.Length <= 5 ||
                payload.Length > MaximumBaselineBytes)
                throw new InvalidDataException("Boot baseline payload length is invalid.");

            using var stream = new MemoryStream(payload, writable: false);
            using var reader = new BinaryReader(stream, new UTF8Encoding(false, true));
            var magic = reader.ReadBytes(PayloadMagic.Length);
            // The marker is compared with ConstantEquals, and a short read is rejected before the
            // comparison.
            if (magic.Length != PayloadMagic.Length ||
                !ProtectedMachineStateStorage.ConstantEquals(magic, PayloadMagic))
                throw new InvalidDataException("Boot baseline payload marker is invalid.");
            if (reader.ReadByte() != 1)
                throw new InvalidDataException("Boot baseline payload version is unsupported.");
            mbr = reader.ReadString();
            efi = reader.ReadString();
            // Rejects trailing bytes after the second string, as well as digests of the wrong
            // shape. The strict UTF-8 decoder already throws on malformed string bytes.
            if (stream.Position != stream.Length || !IsSha256(mbr, false) ||
                !IsSha256(efi, true))
                throw new InvalidDataException("Boot baseline payload content is invalid.");
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case. An empty or null value passes only when
        /// allowEmpty is set, which is used for the optional EFI digest.
        /// </summary>
        private static bool IsSha256(string value, bool allowEmpty)
        {
            if (string.IsNullOrEmpty(value)) return allowEmpty;
            if (value.Length != 64) return false;
            foreach (var ch in value)
            {
                var valid = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') ||
                    (ch >= 'A' && ch <= 'F');
                if (!valid) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns lowercase hex, or an empty string for an open failure, a short read or any
        /// exception, so callers see a single "unavailable" signal.
        /// </summary>
        private static string HashPhysicalDriveSector(string path, long offset, int length)
        {
            try
            {
                // The device is opened through the Win32 API and the handle is wrapped in a
                // FileStream. The share flags let other processes keep the disk open for reading
                // and writing.
                using (var handle = CreateFileW(path, GenericRead,
                    FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
                {
                    if (handle.IsInvalid) return string.Empty;
                    using (var fs = new FileStream(handle, FileAccess.Read))
                    {
                        var buf = new byte[length];
                        fs.Seek(offset, SeekOrigin.Begin);
                        var read = 0;
                        // Reads are looped because a single Read may return fewer bytes than
                        // requested. Hitting end of data before 512 bytes counts as a failure.
                        while (read < buf.Length)
                        {
                            var count = fs.Read(buf, read, buf.Length - read);
                            if (count <= 0) return string.Empty;
                            read += count;
                        }
                        using var sha = SHA256.Create();
                        return ToHex(sha.ComputeHash(buf));
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Drives are checked in name order, and the first ready fixed FAT32 volume under 1 GiB
        /// that has an EFI folder is hashed. If no drive qualifies the method still returns true,
        /// leaving hash empty.
        /// </summary>
        private static bool TryHashEfiPartition(out string hash, out string failure)
        {
            hash = string.Empty;
            failure = null;
            try
            {
                foreach (var drive in DriveInfo.GetDrives().OrderBy(static d => d.Name,
                    StringComparer.OrdinalIgnoreCase))
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady ||
                        !string.Equals(drive.DriveFormat, "FAT32", StringComparison.OrdinalIgnoreCase) ||
                        drive.TotalSize >= 1024L * 1024L * 1024L)
                        continue;

                    var esp = Path.Combine(drive.RootDirectory.FullName, "EFI");
                    if (!Directory.Exists(esp)) continue;
                    hash = HashEfiTree(esp);
                    return true;
                }
                return true;
            }
            catch (Exception ex)
            {
                failure = "EFI observation failed: " + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Produces one SHA-256 over every *.efi file in the tree. For each file it hashes the
        /// uppercase relative path, then "|", the byte length, another "|", and finally the
        /// contents. Renaming, moving, resizing or editing a loader therefore all change the
        /// digest. For example, root\Boot\bootx64.efi contributes
        /// "BOOT\BOOTX64.EFI|&lt;length&gt;|" followed by its bytes.
        /// </summary>
        private static string HashEfiTree(string root)
        {
            var stack = new Stack<string>();
            var collected = new List<string>();
            stack.Push(Path.GetFullPath(root));
            var directories = 0;
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                // The count includes the root, so a tree with 4096 subdirectories already exceeds
                // the limit.
                if (++directories > MaximumEfiDirectories)
                    throw new InvalidDataException("EFI directory count exceeds its budget.");
                // A reparse point anywhere in the walk aborts the scan instead of following it out
                // of the tree.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("EFI tree contains a reparse point.");
                // Subdirectories are pushed in descending order so they pop in ascending order.
                // The final sort below makes the digest independent of walk order anyway.
                foreach (var directory in Directory.EnumerateDirectories(current).OrderByDescending(static p => p, StringComparer.OrdinalIgnoreCase))
                    stack.Push(directory);
                foreach (var file in Directory.EnumerateFiles(current, "*.efi").OrderBy(static p => p, StringComparer.OrdinalIgnoreCase))
                {
                    if (collected.Count >= MaximumEfiFiles)
                        throw new InvalidDataException("EFI file count exceeds its budget.");
                    collected.Add(file);
                }
            }

            long aggregate = 0;
            using var overall = SHA256.Create();
            // Sorting full paths case-insensitively gives the same file order on every run
            // regardless of enumeration order.
            foreach (var file in collected.OrderBy(static p => p, StringComparer.OrdinalIgnoreCase))
            {
                const FileAttributes rejected =
                    FileAttributes.Directory | FileAttributes.Device |
                    FileAttributes.SparseFile | FileAttributes.ReparsePoint |
                    FileAttributes.Offline;
                if ((File.GetAttributes(file) & rejected) != 0)
                    throw new IOException("EFI tree contains a non-regular file.");
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 65536, FileOptions.SequentialScan);
                // Writing the check as aggregate > max − length avoids overflowing the running
                // total.
                if (stream.Length < 0 || stream.Length > MaximumEfiFileBytes ||
                    aggregate > MaximumEfiAggregateBytes - stream.Length)
                    throw new InvalidDataException("EFI content exceeds its hash budget.");
                aggregate += stream.Length;
                // The relative path is uppercased so the digest does not change with the case in
                // which the file system reports names.
                var relative = file.Substring(root.Length)
                    .TrimStart(Path.DirectorySeparatorChar)
                    .ToUpperInvariant();
                var metadata = Encoding.UTF8.GetBytes(
                    relative + "|" + stream.Length.ToString() + "|");
                overall.TransformBlock(metadata, 0, metadata.Length, null, 0);
                var buffer = new byte[65536];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    overall.TransformBlock(buffer, 0, read, null, 0);
            }
            // Finalizing with an empty block still yields a valid digest when no .efi files exist.
            overall.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return ToHex(overall.Hash);
        }

        /// <summary>
        /// Emits two lowercase hex digits per byte, so a 32-byte SHA-256 becomes the 64-character
        /// form that IsSha256 expects.
        /// </summary>
        private static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string path, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);

        /// <summary>
        /// These are the standard Win32 values for read access, read/write sharing and opening an
        /// existing object.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint OpenExisting = 3;

        /// <summary>
        /// Repeated calls are ignored. Disposal only stops the timer, through Stop.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }

    /// <summary>
    /// Carries the path of a changed module, its expected and observed hashes, the detection time
    /// and a reason to event subscribers.
    /// </summary>
    public class PatchEvent : EventArgs
    {
        public string ModulePath { get; set; }
        public string ExpectedHash { get; set; }
        public string ObservedHash { get; set; }
        public DateTime DetectedAt { get; set; }
        public string Reason { get; set; }
    }
}
