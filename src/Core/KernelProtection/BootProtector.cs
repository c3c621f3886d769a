/*
 * Reads the first sector of a physical disk through raw Win32 handles, labels it GPT, MBR or
 * Unknown, and hashes it with SHA-256 so it can be compared with an enrolled copy kept in a
 * ProtectedDecisionStateStore. Every constructor leads to the private one, which reads the store
 * once and sets the availability, enrollment and error flags that SaveBootSectorHash and
 * VerifyIntegrity then check and update. Enrollment serializes a fresh reading into a versioned
 * binary record. Verification reads that record back, checks its marker, version, timestamp,
 * lengths and embedded digest, and compares digests with a new reading, reporting the sector as
 * modified on any failure. Partition parsing, firmware queries and two plain data classes sit
 * alongside and do not touch the baseline flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Boot Protector - Protects MBR/GPT and Boot Code
    /// </summary>
    public class BootProtector
    {
        // Boot-sector structure constants
        private const int MbrSize = 512;
        /// <summary>
        /// Offsets follow the classic MBR layout: four 16-byte entries start at byte 446 and end
        /// just before the two signature bytes at 510 and 511 (446 + 4 × 16 = 510).
        /// </summary>
        private const int PartitionTableOffset = 446;
        private const int PartitionEntrySize = 16;
        private const int PartitionEntryCount = 4;
        /// <summary>
        /// Compared against bytes 510 and 511 read little-endian, so on-disk 0x55 followed by 0xAA
        /// gives this value.
        /// </summary>
        private const ushort MbrSignature = 0xAA55;
        private const ulong GptSignature = 0x5452415020494645UL; // "EFI PART"
        /// <summary>
        /// Win32 CreateFile returns INVALID_HANDLE_VALUE, which is -1, on failure rather than zero,
        /// so the open result is compared against this.
        /// </summary>
        private static readonly nint InvalidHandleValue = new IntPtr(-1);
        private const uint GenericRead = 0x80000000;
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint OpenExisting = 3;
        private const uint FileBegin = 0U;
        /// <summary>
        /// Upper bound for a serialized baseline. SerializeBaseline and DeserializeBaseline both
        /// enforce it, and it is also passed to the store along with MaximumStoredBytes.
        /// </summary>
        private const int MaximumBaselineBytes = 2048;
        private const int MaximumStoredBytes = 8192;
        /// <summary>
        /// Leading marker of every serialized baseline; DeserializeBaseline rejects any payload
        /// whose first four bytes differ.
        /// </summary>
        private static readonly byte[] BaselineMagic = Encoding.ASCII.GetBytes("BSP2");
        private readonly ProtectedDecisionStateStore _baselineStore;
        /// <summary>
        /// Becomes false on any store read, decode or write failure and is set true only in
        /// InitializeBaselineHealth, which runs from the constructor, so once lost it stays lost
        /// for the life of the instance.
        /// </summary>
        private bool _baselineAvailable;
        private bool _hasBaseline;
        /// <summary>
        /// Null when the last operation that sets it succeeded; otherwise it holds a readable
        /// reason.
        /// </summary>
        private string _lastBaselineError;
        
        // P/Invoke declarations for physical drive access
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(
            string lpFileName, uint dwDesiredAccess, uint dwShareMode, 
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, 
            uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(
            IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, 
            out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Whether the protected boot-sector baseline store is trustworthy.
        /// </summary>
        public bool BaselineAvailable => _baselineAvailable;

        /// <summary>
        /// Whether a protected baseline has been enrolled.
        /// </summary>
        public bool HasBaseline => _hasBaseline;

        /// <summary>
        /// Latest baseline initialization or verification failure.
        /// </summary>
        public string LastBaselineError => _lastBaselineError;

        internal string BaselinePath => _baselineStore.StatePath;

        /// <summary>
        /// Initialize Boot Protector
        /// </summary>
        public BootProtector() : this(ProtectedDecisionStateStore.CreateProduction(
            "boot-sector.state", "DBSP", MaximumBaselineBytes, MaximumStoredBytes, null))
        {
        }

        /// <summary>
        /// Initialize Boot Protector with custom baseline path for testing
        /// </summary>
        public BootProtector(string baselinePath) : this(CreateTestStore(baselinePath))
        {
        }

        /// <summary>
        /// Builds a test store rooted at scratchRoot, with the same file name, marker and size
        /// limits as production.
        /// </summary>
        internal BootProtector(string scratchRoot, bool testProfile) : this(
            ProtectedDecisionStateStore.CreateTest(scratchRoot, "boot-sector.state", "DBSP",
                MaximumBaselineBytes, MaximumStoredBytes, null))
        {
        }

        private BootProtector(ProtectedDecisionStateStore store)
        {
            // The store is required, and InitializeBaselineHealth must run after this assignment
            // because it reads from the store.
            _baselineStore = store ?? throw new ArgumentNullException(nameof(store));
            InitializeBaselineHealth();
        }

        /// <summary>
        /// Splits a scratch file path into directory and file name for the test store. A relative
        /// "bs.state" is first made absolute against the current directory, while a root such as
        /// "C:\" has no parent and is rejected.
        /// </summary>
        private static ProtectedDecisionStateStore CreateTestStore(string baselinePath)
        {
            if (string.IsNullOrWhiteSpace(baselinePath))
                throw new ArgumentException(
                    "A dedicated scratch baseline path is required.", nameof(baselinePath));
            string fullPath = Path.GetFullPath(baselinePath);
            string root = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(root))
                throw new ArgumentException(
                    "The scratch baseline path has no parent directory.", nameof(baselinePath));
            return ProtectedDecisionStateStore.CreateTest(
                root, Path.GetFileName(fullPath), "DBSP",
                MaximumBaselineBytes, MaximumStoredBytes, null);
        }
        
        /// <summary>
        /// Read the actual boot sector from physical disk
        /// </summary>
        public BootSectorInfo ReadBootSector(int driveNumber)
        {
            // Every exit returns this object rather than null, so callers can always set fields
            // such as IsModified on the result.
            var info = new BootSectorInfo();
            
            // Open physical drive for reading
            string drivePath = $"\\\\.\\PhysicalDrive{driveNumber}";
            IntPtr handle = CreateFile(
                drivePath, GenericRead, FileShareRead | FileShareWrite,
                IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            
            if (handle == InvalidHandleValue)
            {
                info.IsValid = false;
                return info;
            }
            
            try
            {
                // Read the boot sector (first 512 bytes)
                byte[] mbrData = new byte[MbrSize];
                uint bytesRead;
                
                // Reads from offset zero of the newly opened handle, so this is sector 0; a short
                // read is treated the same as a failed one.
                if (!ReadFile(handle, mbrData, MbrSize, out bytesRead, IntPtr.Zero))
                {
                    info.IsValid = false;
                    return info;
                }
                
                if (bytesRead < MbrSize)
                {
                    info.IsValid = false;
                    return info;
                }
                
                // Data and Hash are filled even when the signature check below fails, so callers
                // can inspect an invalid sector, but IsUsableObservation still rejects it.
                info.Data = mbrData;
                info.LastVerified = DateTime.UtcNow;
                
                // Check for valid MBR signature (0xAA55 at end)
                ushort signature = (ushort)((mbrData[510]) | (mbrData[511] << 8));
                // Example: bytes 510 and 511 holding 0x55 and 0xAA combine to 0x55 | 0xAA00 =
                // 0xAA55, which marks the sector valid.
                info.IsValid = (signature == MbrSignature);
                
                // Determine if GPT or MBR
                if (IsGptDisk(handle))
                {
                    // GPT detection runs regardless of the MBR signature and takes precedence, so
                    // a disk with a GPT header is labelled GPT even when IsValid is false. It
                    // moves the file pointer, which is harmless here because mbrData has already
                    // been read.
                    info.Type = "GPT";
                }
                else if (info.IsValid)
                {
                    info.Type = "MBR";
                }
                else
                {
                    info.Type = "Unknown";
                }
                
                // Compute hash of boot sector
                using (var sha256 = SHA256.Create())
                {
                    // The digest covers all 512 bytes, including the partition table and
                    // signature, so a change to any byte alters it.
                    info.Hash = sha256.ComputeHash(mbrData);
                }
                
                return info;
            }
            finally
            {
                // Runs on every path after a successful open, including the early returns for
                // failed or short reads.
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Read boot sector from first drive (system boot drive)
        /// </summary>
        public BootSectorInfo ReadBootSector()
        {
            return ReadBootSector(0);
        }

        /// <summary>
        /// Check if disk uses GPT partitioning
        /// </summary>
        private bool IsGptDisk(IntPtr handle)
        {
            try
            {
                // Read GPT header at LBA 1 (sector 1)
                long originalPos;
                // Seeks to byte 512, the start of LBA 1 on a 512-byte-sector disk, where a GPT
                // header begins with its eight-byte signature.
                if (!SetFilePointerEx(handle, 512, out originalPos, FileBegin))
                    return false;
                
                byte[] gptHeader = new byte[512];
                uint bytesRead;
                
                if (!ReadFile(handle, gptHeader, 512, out bytesRead, IntPtr.Zero))
                    return false;
                
                if (bytesRead < 512)
                    return false;
                
                // Check for GPT signature "EFI PART" (0x5452415020494645)
                ulong signature = BitConverter.ToUInt64(gptHeader, 0);
                // The signature is taken little-endian from the first eight bytes of the header.
                bool isGpt = (signature == GptSignature);
                
                // Restore file position
                SetFilePointerEx(handle, 0, out originalPos, FileBegin);
                
                return isGpt;
            }
            catch (Exception)
            {
                // Failures here mean "not GPT" rather than errors, so ReadBootSector falls back to
                // MBR or Unknown.
                return false;
            }
        }
        
        /// <summary>
        /// Parse partition table from boot sector
        /// </summary>
        public List<PartitionInfo> ParsePartitionTable(byte[] mbrData)
        {
            var partitions = new List<PartitionInfo>();
            
            // Null or short input yields an empty list instead of throwing. Otherwise exactly four
            // entries are returned, empty slots included.
            if (mbrData == null || mbrData.Length < MbrSize)
                return partitions;
            
            for (int i = 0; i < PartitionEntryCount; i++)
            {
                // Example: entry 2 starts at 446 + 2 × 16 = 478. Its status is at 478, start CHS
                // at 479–481, type at 482, end CHS at 483–485, start LBA at 486 and sector count
                // at 490.
                int offset = PartitionTableOffset + (i * PartitionEntrySize);
                
                var part = new PartitionInfo
                {
                    Index = i,
                    Status = mbrData[offset],
                    PartitionType = mbrData[offset + 4],
                    StartLba = BitConverter.ToUInt32(mbrData, offset + 8),
                    SectorCount = BitConverter.ToUInt32(mbrData, offset + 12)
                };
                
                // 0x80 in the status byte is the MBR bootable flag.
                part.IsActive = (part.Status == 0x80);
                part.IsEmpty = (part.PartitionType == 0x00);
                part.TypeDescription = GetPartitionTypeDescription(part.PartitionType);
                // The count is widened to long before multiplying so that large uint counts do not
                // wrap. The calculation assumes 512-byte sectors, so 2048 sectors gives 1,048,576
                // bytes.
                part.SizeBytes = (long)part.SectorCount * 512;
                // Fresh arrays replace the constructor defaults so that each entry holds its own
                // copy of the three CHS bytes.
                part.StartChs = new byte[3];
                Array.Copy(mbrData, offset + 1, part.StartChs, 0, 3);
                part.EndChs = new byte[3];
                Array.Copy(mbrData, offset + 5, part.EndChs, 0, 3);
                
                partitions.Add(part);
            }
            
            return partitions;
        }
        
        /// <summary>
        /// Get human-readable partition type description
        /// </summary>
        private string GetPartitionTypeDescription(byte type)
        {
            // Codes not listed fall to the default and are shown in hex; for example, 0x99 becomes
            // "Unknown (0x99)".
            switch (type)
            {
                case 0x00: return "Empty";
                case 0x01: return "FAT12";
                case 0x04: return "FAT16 (<32MB)";
                case 0x05: return "Extended";
                case 0x06: return "FAT16 (>32MB)";
                case 0x07: return "NTFS/exFAT/HPFS";
                case 0x0B: return "FAT32 (CHS)";
                case 0x0C: return "FAT32 (LBA)";
                case 0x0E: return "FAT16 (LBA)";
                case 0x0F: return "Extended (LBA)";
                case 0x11: return "Hidden FAT12";
                case 0x14: return "Hidden FAT16 (<32MB)";
                case 0x16: return "Hidden FAT16 (>32MB)";
                case 0x17: return "Hidden NTFS";
                case 0x1B: return "Hidden FAT32 (CHS)";
                case 0x1C: return "Hidden FAT32 (LBA)";
                case 0x27: return "Windows Recovery";
                case 0x42: return "Dynamic Disk";
                case 0x82: return "Linux Swap";
                case 0x83: return "Linux";
                case 0x85: return "Linux Extended";
                case 0x8E: return "Linux LVM";
                case 0xEE: return "GPT Protective MBR";
                case 0xEF: return "EFI System Partition";
                case 0xFD: return "Linux RAID";
                default: return $"Unknown (0x{type:X2})";
            }
        }
        
        /// <summary>
        /// Store protected boot sector hash for integrity checking
        /// </summary>
        public bool SaveBootSectorHash()
        {
            // Declared outside the try so the finally block can always pass the buffer, possibly
            // still null, to Clear.
            byte[] serialized = null;
            try
            {
                // The sector is read before the store check, so a physical read happens even when
                // the store is already unavailable.
                var info = ReadBootSector();
                if (!IsUsableObservation(info))
                {
                    _lastBaselineError = "Physical boot-sector observation is unavailable.";
                    return false;
                }
                // When the store was marked unavailable earlier, enrollment fails without a new
                // message and keeps the earlier error text.
                if (!_baselineAvailable)
                    return false;
                serialized = SerializeBaseline(info);
                // _hasBaseline is set only after Write returns, so a throwing write leaves the
                // enrolled flag unchanged while the catch marks the store unavailable.
                _baselineStore.Write(serialized);
                _hasBaseline = true;
                _lastBaselineError = null;
                return true;
            }
            catch (Exception ex)
            {
                // A failed write disables the store for this instance, so later verifications
                // report modified until a new BootProtector is created.
                _baselineAvailable = false;
                _lastBaselineError =
                    "Protected boot-sector baseline commit failed: " + ex.GetBaseException().Message;
                return false;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(serialized);
            }
        }
        
        /// <summary>
        /// Verify boot sector integrity against baseline
        /// </summary>
        public BootSectorInfo VerifyIntegrity()
        {
            // Every failure path below sets IsModified to true, so an unreadable disk, a missing
            // or damaged baseline or a disabled store is never reported as unmodified.
            var currentInfo = ReadBootSector();
            if (!IsUsableObservation(currentInfo))
            {
                currentInfo.IsModified = true;
                _lastBaselineError = "Physical boot-sector observation is unavailable.";
                return currentInfo;
            }
            // _lastBaselineError is not overwritten here, so it keeps the reason the store was
            // disabled.
            if (!_baselineAvailable)
            {
                currentInfo.IsModified = true;
                return currentInfo;
            }
            byte[] serialized = null;
            try
            {
                var read = _baselineStore.Read();
                // A missing baseline is a normal state, not a store failure: the store stays
                // available and SaveBootSectorHash can still enroll one.
                if (read.Status == ProtectedStateReadStatus.Absent)
                {
                    _hasBaseline = false;
                    currentInfo.IsModified = true;
                    _lastBaselineError = "No protected boot-sector baseline is enrolled.";
                    return currentInfo;
                }
                // Any other status goes through the catch block, so it disables the store just as
                // a decode failure does.
                if (read.Status != ProtectedStateReadStatus.Loaded)
                {
                    throw new InvalidDataException(
                        read.Error ?? "Protected boot-sector baseline is unavailable.");
                }
                serialized = read.Plaintext;
                // Deserialization also re-hashes the stored image against the stored digest, so a
                // record whose image and digest disagree is rejected before any comparison.
                var savedInfo = DeserializeBaseline(serialized);
                _hasBaseline = true;
                // Only digests are compared. The current Hash is known to be 32 bytes from
                // IsUsableObservation, and the saved one from DeserializeBaseline.
                currentInfo.IsModified = !currentInfo.Hash.SequenceEqual(savedInfo.Hash);
                _lastBaselineError = currentInfo.IsModified
                    ? "Physical boot sector differs from the protected baseline."
                    : null;
                return currentInfo;
            }
            catch (Exception ex)
            {
                _baselineAvailable = false;
                _hasBaseline = false;
                _lastBaselineError =
                    "Protected boot-sector baseline rejected: " + ex.GetBaseException().Message;
                currentInfo.IsModified = true;
                return currentInfo;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(serialized);
            }
        }

        /// <summary>
        /// Called once from the constructor to decide whether the store is usable before any
        /// enrollment or verification. An absent record counts as healthy but unenrolled, a loaded
        /// record must decode fully, and any other outcome disables the store with the reason
        /// recorded.
        /// </summary>
        private void InitializeBaselineHealth()
        {
            byte[] serialized = null;
            try
            {
                var read = _baselineStore.Read();
                if (read.Status == ProtectedStateReadStatus.Absent)
                {
                    _baselineAvailable = true;
                    _hasBaseline = false;
                    return;
                }
                if (read.Status != ProtectedStateReadStatus.Loaded)
                {
                    throw new InvalidDataException(
                        read.Error ?? "Protected boot-sector baseline is unavailable.");
                }
                serialized = read.Plaintext;
                // The decoded result is discarded; the call is made only for its validation, which
                // throws on any malformed record.
                DeserializeBaseline(serialized);
                _baselineAvailable = true;
                _hasBaseline = true;
            }
            catch (Exception ex)
            {
                _baselineAvailable = false;
                _hasBaseline = false;
                _lastBaselineError =
                    "Protected boot-sector baseline rejected: " + ex.GetBaseException().Message;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(serialized);
            }
        }

        /// <summary>
        /// Writes the marker, version byte 1, creation ticks and a length-prefixed type string,
        /// then the digest and the sector image, each preceded by an Int32 length. With type "MBR"
        /// this is 4 + 1 + 8 + 4 + 4 + 32 + 4 + 512 = 569 bytes, well under MaximumBaselineBytes.
        /// Callers must pass a usable reading, since Hash and Data are dereferenced without checks.
        /// </summary>
        private static byte[] SerializeBaseline(BootSectorInfo info)
        {
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output, new UTF8Encoding(false, true)))
            {
                writer.Write(BaselineMagic);
                writer.Write((byte)1);
                writer.Write(DateTime.UtcNow.Ticks);
                // BinaryWriter prefixes the string with its encoded length as a 7-bit
                // variable-length integer, which BinaryReader.ReadString expects when reading it
                // back.
                writer.Write(info.Type ?? "Unknown");
                writer.Write(info.Hash.Length);
                writer.Write(info.Hash);
                writer.Write(info.Data.Length);
                writer.Write(info.Data);
                writer.Flush();
                if (output.Length <= 0 || output.Length > MaximumBaselineBytes)
                    throw new InvalidDataException(
                        "Boot-sector baseline exceeds its payload budget.");
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reverses SerializeBaseline field by field and throws on the first mismatch, so a
        /// returned value always holds a 32-byte digest that matches a 512-byte image.
        /// </summary>
        private static BootSectorInfo DeserializeBaseline(byte[] payload)
        {
            // Bounds are checked before parsing so oversized input is rejected without being read;
            // the lower bound rejects payloads of 16 bytes or fewer.
            if (payload == null || payload.Length <= PartitionEntrySize
                || payload.Length > MaximumBaselineBytes)
                throw new InvalidDataException(
                    "Boot-sector baseline payload length is invalid.");
            using (var input = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(input, new UTF8Encoding(false, true)))
            {
                byte[] magic = reader.ReadBytes(BaselineMagic.Length);
                // The length check covers the case where fewer than four bytes were available
                // before the comparison runs.
                if (magic.Length != BaselineMagic.Length
                    || !ProtectedMachineStateStorage.ConstantEquals(magic, BaselineMagic))
                    throw new InvalidDataException(
                        "Boot-sector baseline marker is invalid.");
                if (reader.ReadByte() != 1)
                    throw new InvalidDataException(
                        "Boot-sector baseline version is unsupported.");
                long created = reader.ReadInt64();
                // Rejects zero or negative ticks and creation times more than five minutes ahead
                // of the current UTC clock.
                if (created <= 0 || created > DateTime.UtcNow.AddMinutes(5).Ticks)
                    throw new InvalidDataException(
                        "Boot-sector baseline timestamp is invalid.");
                string type = reader.ReadString();
                // Type is limited to 16 characters; the values ReadBootSector assigns are at most
                // seven.
                if (string.IsNullOrWhiteSpace(type) || type.Length > 16)
                    throw new InvalidDataException(
                        "Boot-sector baseline type is invalid.");
                int hashLength = reader.ReadInt32();
                // 32 is the SHA-256 digest size, matching what ReadBootSector stores.
                if (hashLength != 32)
                    throw new InvalidDataException(
                        "Boot-sector baseline digest length is invalid.");
                byte[] digest = reader.ReadBytes(hashLength);
                if (digest.Length != hashLength)
                    throw new EndOfStreamException(
                        "Boot-sector baseline digest is truncated.");
                int imageLength = reader.ReadInt32();
                if (imageLength != MbrSize)
                    throw new InvalidDataException(
                        "Boot-sector baseline image length is invalid.");
                byte[] image = reader.ReadBytes(imageLength);
                // Requiring the stream to end exactly here rejects records that have extra bytes
                // after the image.
                if (image.Length != imageLength || input.Position != input.Length)
                    throw new InvalidDataException(
                        "Boot-sector baseline image is truncated or has trailing data.");
                using (var sha = SHA256.Create())
                {
                    if (!sha.ComputeHash(image).SequenceEqual(digest))
                        throw new InvalidDataException(
                            "Boot-sector baseline image does not match its digest.");
                }
                // Only the fields needed for comparison are filled from the record; LastVerified
                // and IsModified are not read from it.
                return new BootSectorInfo
                {
                    IsValid = true,
                    Type = type,
                    Hash = digest,
                    Data = image
                };
            }
        }

        /// <summary>
        /// A reading counts only when the signature was valid and both the 32-byte digest and the
        /// full 512-byte image are present. A failed open or read returns before Hash and Data are
        /// assigned and so fails here.
        /// </summary>
        private static bool IsUsableObservation(BootSectorInfo info)
        {
            return info != null && info.IsValid
                && info.Hash != null && info.Hash.Length == 32
                && info.Data != null && info.Data.Length == MbrSize;
        }
        
        /// <summary>
        /// Check if UEFI boot is being used
        /// </summary>
        public bool IsUefiBoot()
        {
            // Tries several indicators in turn and returns true at the first match; any exception,
            // such as a denied registry read, ends the search and yields false.
            try
            {
                // Check if system is booted in UEFI mode (PEFirmwareType is 1 for BIOS, 2 for UEFI)
                using var fwKey = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control");
                
                // GetValue returns REG_DWORD values as a boxed int, which the pattern match
                // requires.
                if (fwKey?.GetValue("PEFirmwareType") is int firmware && firmware == 2)
                    return true;

                // Check via environment variable firmware (available on modern Windows)
                var firmwareType = Environment.GetEnvironmentVariable("firmware_type");
                if (!string.IsNullOrEmpty(firmwareType) && 
                    firmwareType.Equals("UEFI", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Fallback: check BCD for UEFI indicator
                var bcdPath = @"C:\Windows\System32\config\systemprofile\AppData\Local\Microsoft\Windows\EFI";
                // A directory at this fixed path is taken as a UEFI indicator.
                if (Directory.Exists(bcdPath))
                    return true;

                // Check disk for GPT (indication of UEFI)
                var boot = ReadBootSector();
                // This does a raw disk read of drive 0, and a GPT label there is taken as evidence
                // of UEFI.
                if (boot.Type == "GPT")
                    return true;

                // Check for Secure Boot key presence (UEFI requirement, Windows 10+)
                using var sbKey = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
                if (sbKey != null)
                {
                    // Here the mere presence of the value is enough, whatever it holds;
                    // IsSecureBootEnabled instead requires it to equal 1.
                    var uefiState = sbKey.GetValue("UEFISecureBootEnabled");
                    if (uefiState != null)
                        return true;
                }
            }
            catch (Exception) { }
            
            return false;
        }
        
        /// <summary>
        /// Check if Secure Boot is enabled
        /// </summary>
        public bool IsSecureBootEnabled()
        {
            try
            {
                // Secure Boot state should be accessible via registry on Windows 10+
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                {
                    if (key != null)
                    {
                        var sbState = key.GetValue("UEFISecureBootEnabled");
                        if (sbState != null)
                        {
                            // Convert.ToInt32 accepts the boxed value; a value that cannot be
                            // converted throws and falls through to false.
                            return Convert.ToInt32(sbState) == 1;
                        }
                    }
                }
            }
            catch (Exception) { }
            
            // A missing key or value, or any exception, reports false, the same result as a
            // disabled state.
            return false;
        }
        
        /// <summary>
        /// Get current boot sector hash as hex string
        /// </summary>
        public string GetBootHashHex()
        {
            // Reads drive 0 afresh on each call.
            var info = ReadBootSector();
            // Hash is set whenever the 512-byte read succeeds, even with an invalid signature, so
            // an empty string means the read itself failed.
            if (info.Hash == null || info.Hash.Length == 0)
                return string.Empty;
            // Example: digest bytes 0xAB, 0x01 format as "AB-01" and then become "ab01"; a full
            // digest gives 64 lowercase hex characters.
            return BitConverter.ToString(info.Hash).Replace("-", "").ToLowerInvariant();
        }

    }
    
    /// <summary>
    /// Partition information
    /// </summary>
    public class PartitionInfo
    {
        public int Index { get; set; }
        public byte Status { get; set; }
        public bool IsActive { get; set; }
        public bool IsEmpty { get; set; }
        public byte PartitionType { get; set; }
        public string TypeDescription { get; set; }
        public uint StartLba { get; set; }
        public uint SectorCount { get; set; }
        public long SizeBytes { get; set; }
        public byte[] StartChs { get; set; }
        public byte[] EndChs { get; set; }
        
        /// <summary>
        /// Defaults keep TypeDescription and both CHS arrays non-null for instances that
        /// ParsePartitionTable has not filled.
        /// </summary>
        public PartitionInfo()
        {
            TypeDescription = string.Empty;
            StartChs = new byte[3];
            EndChs = new byte[3];
        }
    }

    /// <summary>
    /// ELAM (Early Launch Anti-Malware) boot record
    /// </summary>
    public class ElamBootRecord
    {
        public DateTime BootTime { get; set; }
        public List<string> VerifiedDrivers { get; set; }
        public List<string> BlockedDrivers { get; set; }
        public bool BootChainValid { get; set; }
        public byte[] BootHash { get; set; }
        public Dictionary<string, string> DriverHashes { get; set; }
        public TimeSpan ScanDuration { get; set; }
        public int TotalDriversScanned { get; set; }
        public string MachineName { get; set; }
        public string OsVersion { get; set; }
        
        /// <summary>
        /// Collections start empty rather than null, DriverHashes keys compare case-insensitively,
        /// and BootTime, machine name and OS version are captured at construction time.
        /// </summary>
        public ElamBootRecord()
        {
            BootTime = DateTime.UtcNow;
            VerifiedDrivers = new List<string>();
            BlockedDrivers = new List<string>();
            BootHash = Array.Empty<byte>();
            DriverHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MachineName = Environment.MachineName ?? string.Empty;
            OsVersion = Environment.OSVersion.VersionString ?? string.Empty;
        }
    }
}
