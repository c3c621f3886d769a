using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Parses PE headers, the section table and the import table from an in-memory image. It never
    /// throws from Parse; failures come back as IsValid = false.
    /// </summary>
    public class PeAnalyzer
    {
        private readonly EntropyAnalyzer _entropyAnalyzer;

        /// <summary>
        /// Matched case-insensitively against the Imports list. Note that Imports holds both DLL
        /// names and function names.
        /// </summary>
        private static readonly HashSet<string> SuspiciousApis = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Process injection
            "CreateRemoteThread", "VirtualAllocEx", "WriteProcessMemory", "ReadProcessMemory",
            "NtCreateThreadEx", "RtlCreateUserThread", "QueueUserAPC", "NtQueueApcThread",
            // Keylogging / hooks
            "SetWindowsHookExA", "SetWindowsHookExW", "GetAsyncKeyState", "GetKeyState",
            "GetKeyboardState", "SetWindowsHookEx",
            // Memory manipulation
            "NtWriteVirtualMemory", "NtMapViewOfSection", "NtUnmapViewOfSection",
            "ZwCreateSection", "ZwMapViewOfSection", "VirtualProtectEx", "NtAllocateVirtualMemory",
            // Execution
            "CreateProcessA", "CreateProcessW", "WinExec", "ShellExecuteA", "ShellExecuteW",
            "ShellExecuteExA", "ShellExecuteExW",
            // Network downloads
            "URLDownloadToFileA", "URLDownloadToFileW", "InternetOpenA", "InternetOpenW",
            "InternetOpenUrlA", "InternetOpenUrlW", "HttpOpenRequestA", "HttpOpenRequestW",
            "HttpSendRequestA", "HttpSendRequestW",
            // Anti-debug / evasion
            "IsDebuggerPresent", "CheckRemoteDebuggerPresent", "NtQueryInformationProcess",
            "AdjustTokenPrivileges", "OpenProcessToken", "LookupPrivilegeValueA", "LookupPrivilegeValueW",
            // Registry
            "RegSetValueExA", "RegSetValueExW",
            // Crypto/Encrypt primitives (ransomware indicators)
            "CryptEncrypt", "CryptDecrypt", "CryptGenKey", "CryptAcquireContextA", "CryptAcquireContextW"
        };

        public PeAnalyzer(EntropyAnalyzer entropyAnalyzer)
        {
            _entropyAnalyzer = entropyAnalyzer;
        }

        public bool IsPeFile(string filePath)
        {
            // Reads only the first 2 bytes. 268435456 (256 MiB) is the largest file size this read
            // accepts.
            byte[] signatureProbe = FileAnalysisPathGuard.ReadStableRegularFilePrefix(
                filePath, 268435456L, 2);
            return IsPeFile(signatureProbe);
        }

        public bool IsPeFile(byte[] data)
        {
            // Only the MZ magic is checked here. Parse does the full validation.
            if (data == null || data.Length < 2) return false;
            // Check MZ magic bytes
            return data[0] == 'M' && data[1] == 'Z';
        }

        public PeInfo Parse(string filePath)
        {
            byte[] data = FileAnalysisPathGuard.ReadStableRegularFile(
                filePath, 16777216);
            return Parse(data);
        }

        public PeInfo Parse(byte[] data)
        {
            var peInfo = new PeInfo();
            try
            {
                // 64 bytes is the DOS header size, so reading e_lfanew at offset 60 stays in
                // range.
                if (data == null || data.Length < 64)
                {
                    peInfo.IsValid = false;
                    return peInfo;
                }

                // DOS header: check MZ magic
                if (data[0] != (byte)'M' || data[1] != (byte)'Z')
                {
                    peInfo.IsValid = false;
                    return peInfo;
                }

                // e_lfanew at offset 60 (4 bytes) - points to PE signature
                uint peOffset = BitConverter.ToUInt32(data, 60);
                // Makes sure the 4-byte PE signature at peOffset can be read.
                if (peOffset + 4 > (uint)data.Length)
                {
                    peInfo.IsValid = false;
                    return peInfo;
                }

                // PE signature: "PE\0\0" = 0x00004550
                uint peSignature = BitConverter.ToUInt32(data, (int)peOffset);
                if (peSignature != 0x00004550u)
                {
                    peInfo.IsValid = false;
                    return peInfo;
                }

                // IsValid is set here, before the COFF bounds check. Later early returns keep it
                // true with only some fields filled in.
                peInfo.IsValid = true;

                // COFF header starts right after PE signature (offset + 4)
                int coffStart = (int)peOffset + 4;
                if (coffStart + 20 > data.Length)
                {
                    peInfo.IsValid = false;
                    return peInfo;
                }

                // COFF header fields
                // offset 0: Machine (2 bytes)
                // offset 2: NumberOfSections (2 bytes)
                // offset 4: TimeDateStamp (4 bytes)
                // offset 16: SizeOfOptionalHeader (2 bytes)
                // offset 18: Characteristics (2 bytes)

                ushort machine = BitConverter.ToUInt16(data, coffStart);
                ushort numberOfSections = BitConverter.ToUInt16(data, coffStart + 2);
                uint timeDateStamp = BitConverter.ToUInt32(data, coffStart + 4);
                ushort sizeOfOptionalHeader = BitConverter.ToUInt16(data, coffStart + 16);
                ushort characteristics = BitConverter.ToUInt16(data, coffStart + 18);

                // IMAGE_FILE_MACHINE_AMD64 = 0x8664
                peInfo.Is64Bit = machine == 0x8664;

                // IMAGE_FILE_DLL = 0x2000
                peInfo.IsDll = (characteristics & 0x2000) != 0;

                // TimeDateStamp -> CompileTime (seconds since Unix epoch)
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                try
                {
                    // A uint second count added to 1970 always fits in DateTime. The catch only
                    // keeps MinValue as a fallback.
                    peInfo.CompileTime = epoch.AddSeconds(timeDateStamp);
                }
                catch
                {
                    peInfo.CompileTime = DateTime.MinValue;
                }

                // Optional header starts right after COFF header (coffStart + 20)
                int optionalHeaderStart = coffStart + 20;
                // Returning here, or at the checks below, leaves a valid result with no entry
                // point, sections or imports.
                if (optionalHeaderStart + 2 > data.Length)
                {
                    return peInfo;
                }

                ushort magic = BitConverter.ToUInt16(data, optionalHeaderStart);
                // PE32+ magic = 0x020B (523)
                bool isPe32Plus = (magic == 0x020B);

                // AddressOfEntryPoint is at fixed offset 16 in optional header for PE32 & PE32+
                if (optionalHeaderStart + 24 > data.Length)
                {
                    return peInfo;
                }
                
                if (isPe32Plus)
                {
                    if (optionalHeaderStart + 24 > data.Length)
                    {
                        return peInfo;
                    }
                    peInfo.EntryPoint = BitConverter.ToUInt32(data, optionalHeaderStart + 16);
                }
                else
                {
                    if (optionalHeaderStart + 20 > data.Length)
                    {
                        return peInfo;
                    }
                    peInfo.EntryPoint = BitConverter.ToUInt32(data, optionalHeaderStart + 16);
                }

                // Data Directories start after the optional header standard fields
                // For PE32+ (magic 523): NumberOfRvaAndSizes is at offset 108
                // For PE32 (magic 267): NumberOfRvaAndSizes is at offset 92
                int dataDirectoryStart;
                if (isPe32Plus)
                {
                    // 112 and 96 are the sizes of the PE32+ and PE32 optional-header fields before
                    // the data directory array. The difference comes from PE32+ using 8-byte
                    // ImageBase and stack/heap fields.
                    dataDirectoryStart = optionalHeaderStart + 112;
                }
                else
                {
                    dataDirectoryStart = optionalHeaderStart + 96;
                }

                // Standard data directories (16 entries, 8 bytes each)
                // Index 1: Import Table
                // Index 4: Security
                // Index 6: Debug
                // Index 14: CLR Descriptor
                if (dataDirectoryStart + 128 <= data.Length)
                {
                    // Debug directory: index 6 (offset 48)
                    uint debugRva = BitConverter.ToUInt32(data, dataDirectoryStart + 48);
                    uint debugSize = BitConverter.ToUInt32(data, dataDirectoryStart + 48 + 4);
                    peInfo.HasDebugInfo = (debugRva != 0 && debugSize != 0);

                    // Security directory: index 4 (offset 32)
                    uint securityRva = BitConverter.ToUInt32(data, dataDirectoryStart + 32); // Actually security uses file offset, not RVA, but we just check if non-zero
                    uint securitySize = BitConverter.ToUInt32(data, dataDirectoryStart + 32 + 4);
                    // Only tests that the security directory is non-empty. The signature itself is
                    // not checked here.
                    peInfo.IsSigned = (securityRva != 0 && securitySize != 0);

                    // CLR Directory (mscoree.dll usage): index 14 (offset 112)
                    uint clrRva = BitConverter.ToUInt32(data, dataDirectoryStart + 112);
                    uint clrSize = BitConverter.ToUInt32(data, dataDirectoryStart + 112 + 4);
                    peInfo.IsManaged = (clrRva != 0 && clrSize != 0);
                }

                // Section headers start right after the optional header, whose size comes from the COFF header
                int sectionTableOffset = coffStart + 20 + sizeOfOptionalHeader;

                for (int i = 0; i < numberOfSections; i++)
                {
                    int sectionOffset = sectionTableOffset + (i * 40);
                    if (sectionOffset + 40 > data.Length)
                    {
                        break;
                    }

                    // Name: 8 bytes, at offset 0 of section header
                    string sectionName = Encoding.ASCII.GetString(data, sectionOffset, 8).TrimEnd('\0');

                    // VirtualSize: 4 bytes at offset 8
                    // VirtualAddress (RVA): 4 bytes at offset 12
                    // SizeOfRawData: 4 bytes at offset 16
                    // PointerToRawData: 4 bytes at offset 20
                    uint pointerToRawData = BitConverter.ToUInt32(data, sectionOffset + 20);
                    uint sizeOfRawData = BitConverter.ToUInt32(data, sectionOffset + 16);

                    // Every section in range is listed, even those with no raw data. Sections
                    // keeps header order, which the first-section checks rely on.
                    peInfo.Sections.Add(sectionName);

                    // Compute entropy for this section
                    if (pointerToRawData > 0 && sizeOfRawData > 0 && ((long)pointerToRawData + sizeOfRawData) <= data.Length)
                    {
                        double entropy = _entropyAnalyzer.CalculateChunkEntropy(
                            data, (int)pointerToRawData, (int)sizeOfRawData);
                        peInfo.SectionEntropies[sectionName] = entropy;
                    }
                }

                // Parse import directory (index 1): Import Address Table / Import Name Table
                // Import Directory: index 1, offset 8 in data directory array
                int importDirOffset = dataDirectoryStart + (1 * 8);
                if (importDirOffset + 8 <= data.Length)
                {
                    uint importRva = BitConverter.ToUInt32(data, importDirOffset);
                    uint importSize = BitConverter.ToUInt32(data, importDirOffset + 4);

                    if (importRva != 0 && importSize != 0)
                    {
                        // Convert RVA to file offset using section table
                        int importFileOffset = RvaToFileOffset(data, importRva, 
                            sectionTableOffset, numberOfSections);

                        // Both -1 (not mapped) and 0 are rejected, so an import table at file
                        // offset 0 is ignored.
                        if (importFileOffset > 0)
                        {
                            ParseImportDirectory(data, importFileOffset, 
                                sectionTableOffset, numberOfSections, isPe32Plus, peInfo);
                        }
                    }
                }

                // Check imports against suspicious APIs
                foreach (var import in peInfo.Imports)
                {
                    if (SuspiciousApis.Contains(import))
                    {
                        peInfo.SuspiciousImports.Add(import);
                    }
                }
            }
            catch
            {
                peInfo.IsValid = false;
            }

            return peInfo;
        }

        /// <summary>
        /// Maps an RVA to a file offset using each section's VirtualAddress and VirtualSize.
        /// Returns -1 when no section contains it. Section headers are 40 bytes each.
        /// </summary>
        private int RvaToFileOffset(byte[] data, uint rva, int sectionTableOffset, int numberOfSections)
        {
            for (int i = 0; i < numberOfSections; i++)
            {
                int sectionOffset = sectionTableOffset + (i * 40);
                if (sectionOffset + 40 > data.Length)
                    break;

                uint virtualAddress = BitConverter.ToUInt32(data, sectionOffset + 12);
                uint virtualSize = BitConverter.ToUInt32(data, sectionOffset + 8);
                uint pointerToRawData = BitConverter.ToUInt32(data, sectionOffset + 20);

                if (rva >= virtualAddress && rva < virtualAddress + virtualSize)
                {
                    // Example: rva 0x2010 in a section at VA 0x2000 with raw pointer 0x400 maps to
                    // offset 0x410.
                    return (int)(rva - virtualAddress + pointerToRawData);
                }
            }
            return -1;
        }

        private void ParseImportDirectory(byte[] data, int importFileOffset,
            int sectionTableOffset, int numberOfSections, bool isPe32Plus, PeInfo peInfo)
        {
            // IMAGE_IMPORT_DESCRIPTOR is 20 bytes
            // Walk until we hit a NULL descriptor or hit data boundary
            int entrySize = 20;
            // The limits bound the work on tables that are never terminated: 256 descriptors and
            // 1024 thunks each.
            int maxEntries = 256; // safety limit

            for (int importIndex = 0; importIndex < maxEntries; importIndex++)
            {
                int descOffset = importFileOffset + (importIndex * entrySize);
                if (descOffset + entrySize > data.Length)
                    break;

                // IMAGE_IMPORT_DESCRIPTOR fields:
                // offset 0: OriginalFirstThunk (RVA to ILT)
                // offset 4: TimeDateStamp
                // offset 8: ForwarderChain
                // offset 12: Name (RVA to DLL name)
                // offset 16: FirstThunk (RVA to IAT)

                uint originalFirstThunk = BitConverter.ToUInt32(data, descOffset);
                uint nameRva = BitConverter.ToUInt32(data, descOffset + 12);
                uint firstThunk = BitConverter.ToUInt32(data, descOffset + 16);

                // Null terminator: all zeros
                if (nameRva == 0 && firstThunk == 0)
                    break;

                // Read DLL name
                if (nameRva != 0)
                {
                    int nameOffset = RvaToFileOffset(data, nameRva, sectionTableOffset, numberOfSections);
                    if (nameOffset > 0 && nameOffset < data.Length)
                    {
                        string dllName = ReadNullTerminatedString(data, nameOffset, 256);
                        if (!string.IsNullOrEmpty(dllName))
                        {
                            // DLL names go into the same Imports list as function names.
                            peInfo.Imports.Add(dllName);
                        }
                    }
                }

                // Parse thunk chain (ILT preferred, fallback to IAT)
                uint thunkRva = originalFirstThunk != 0 ? originalFirstThunk : firstThunk;
                if (thunkRva != 0)
                {
                    int thunkOffset = RvaToFileOffset(data, thunkRva, sectionTableOffset, numberOfSections);
                    if (thunkOffset > 0)
                    {
                        // Each thunk: 8 bytes for PE32+ (or 4 for PE32)
                        int thunkSize = isPe32Plus ? 8 : 4;
                        int maxThunks = 1024; // safety limit

                        for (int thunkIndex = 0; thunkIndex < maxThunks; thunkIndex++)
                        {
                            int currentThunkOffset = thunkOffset + (thunkIndex * thunkSize);
                            if (currentThunkOffset + thunkSize > data.Length)
                                break;

                            ulong thunkData;
                            if (isPe32Plus)
                            {
                                thunkData = BitConverter.ToUInt64(data, currentThunkOffset);
                            }
                            else
                            {
                                thunkData = BitConverter.ToUInt32(data, currentThunkOffset);
                            }

                            // NULL thunk = end of list
                            if (thunkData == 0)
                                break;

                            // IMAGE_ORDINAL_FLAG64 = 0x8000000000000000 (bit 63)
                            // IMAGE_ORDINAL_FLAG32 = 0x80000000 (bit 31)
                            bool isOrdinal;
                            if (isPe32Plus)
                            {
                                isOrdinal = (thunkData & 0x8000000000000000UL) != 0;
                            }
                            else
                            {
                                isOrdinal = (thunkData & 0x80000000UL) != 0;
                            }

                            // Imports by ordinal have no name and are skipped, so they never
                            // appear in Imports.
                            if (!isOrdinal)
                            {
                                // Not ordinal: thunk data points to Hint/Name pair
                                // Mask to get the RVA (bits 0-30)
                                uint hintNameRva = (uint)(thunkData & 0x7FFFFFFFUL);

                                int hintOffset = RvaToFileOffset(data, hintNameRva, sectionTableOffset, numberOfSections);
                                if (hintOffset > 0)
                                {
                                    // Hint is 2 bytes at hintOffset, followed by function name
                                    if (hintOffset + 2 < data.Length)
                                    {
                                        // Skips the 2-byte hint so that only the function name is
                                        // read.
                                        string funcName = ReadNullTerminatedString(data, hintOffset + 2, 256);
                                        if (!string.IsNullOrEmpty(funcName))
                                        {
                                            peInfo.Imports.Add(funcName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the run of printable ASCII (32 to 126) before a NUL, a non-printable byte,
        /// maxLength or the end of data. Returns null when that run is empty or the offset is out
        /// of range.
        /// </summary>
        private string ReadNullTerminatedString(byte[] data, int offset, int maxLength)
        {
            if (offset < 0 || offset >= data.Length)
                return null;

            int end = Math.Min(offset + maxLength, data.Length);
            int len = 0;
            for (int i = offset; i < end; i++)
            {
                if (data[i] == 0)
                    break;
                // Stop at non-printable characters (likely not a valid name)
                if (data[i] < 32 || data[i] > 126)
                    break;
                len++;
            }

            if (len == 0)
                return null;

            return Encoding.ASCII.GetString(data, offset, len);
        }
    }
}
