/*
 * Checks whether exported functions of a few system DLLs have been patched in a running process by
 * comparing their first bytes in memory with the same bytes in the DLL file on disk. ScanModule
 * reads the file, walks its PE headers and export table to find each watched function's RVA, and
 * maps that RVA to a file offset to get the original bytes. It adds the same RVA to the module's
 * base address in the target process to read the live bytes. Any difference is classified by its
 * leading opcode, and for some patterns the jump or call destination is decoded. ScanSystemDlls,
 * ScanCurrentProcess and ScanAllProcesses only widen the set of modules or processes fed into
 * ScanModule; the class keeps no state beyond the static table of watched names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

namespace Quarivio.Core.Behavioral
{
    public class ApiHookDetector
    {
        // Process access rights
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint PROCESS_VM_READ = 0x0010;
        /// <summary>
        /// Number of leading bytes compared per function. DetectHookType reads pattern bytes up to
        /// index 12 and ResolveHookTarget up to index 9, so both stay inside this window.
        /// </summary>
        private const int PROLOGUE_SIZE = 16;

        // Functions to monitor by module
        private static readonly Dictionary<string, string[]> MonitoredFunctions =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            // ntdll.dll - Core NT APIs
            {
                "ntdll.dll", new[] {
                    "NtAllocateVirtualMemory", "NtWriteVirtualMemory", "NtProtectVirtualMemory",
                    "NtCreateThreadEx", "NtMapViewOfSection", "NtUnmapViewOfSection",
                    "NtQueueApcThread", "NtSetContextThread", "NtResumeThread",
                    "NtOpenProcess", "NtReadVirtualMemory", "NtCreateSection",
                    "NtCreateFile", "NtWriteFile", "NtClose",
                    "NtQueryInformationProcess", "NtSetInformationThread",
                    "NtSuspendThread", "NtDeviceIoControlFile",
                    "NtQuerySystemInformation", "RtlInitUnicodeString",
                    "LdrLoadDll", "LdrGetProcedureAddress"
                }
            },
            // kernel32.dll - Win32 process/thread/file APIs
            {
                "kernel32.dll", new[] {
                    "CreateProcessW", "CreateProcessA", "CreateRemoteThread", "CreateRemoteThreadEx",
                    "VirtualAllocEx", "VirtualProtectEx", "WriteProcessMemory", "ReadProcessMemory",
                    "OpenProcess", "CreateFileW", "CreateFileA", "WriteFile", "ReadFile",
                    "LoadLibraryA", "LoadLibraryW", "LoadLibraryExA", "LoadLibraryExW",
                    "GetProcAddress", "SetThreadContext", "GetThreadContext", "QueueUserAPC",
                    "IsDebuggerPresent", "CheckRemoteDebuggerPresent"
                }
            },
            // kernelbase.dll - APIs that kernel32 forwards to
            {
                "kernelbase.dll", new[] {
                    "CreateProcessW", "CreateProcessA", "VirtualAllocEx", "VirtualProtectEx",
                    "WriteProcessMemory", "ReadProcessMemory", "CreateFileW", "CreateFileA",
                    "WriteFile", "ReadFile", "SetThreadContext", "GetThreadContext",
                    "IsDebuggerPresent"
                }
            }
        };

        /// <summary>
        /// Module enumeration and ReadProcessMemory below both need the handle that ScanModule
        /// opens with query and VM-read rights.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LoadLibraryA(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, int dwSize, out int lpNumberOfBytesRead);

        /// <summary>
        /// lpcbNeeded reports the byte size the full module list would need, which can be larger
        /// than the buffer passed in; FindModuleBase clamps its loop to allow for that.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumProcessModulesEx(IntPtr hProcess, [Out] IntPtr[] lphModule, int cb, out int lpcbNeeded, uint dwFilterFlag);

        [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetModuleFileNameExW(IntPtr hProcess, IntPtr hModule, [Out] char[] lpFilename, int nSize);

        [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetModuleBaseNameW(IntPtr hProcess, IntPtr hModule, [Out] char[] lpBaseName, int nSize);

        /// <summary>
        /// Compares the prologues of monitored exports of a module in a target process with the disk copy.
        /// </summary>
        /// <param name="moduleName">Name of the module e.g. "ntdll.dll"</param>
        /// <param name="pid">Target process ID</param>
        /// <returns>List of hooked functions</returns>
        public List<HookedFunction> ScanModule(string moduleName, int pid)
        {
            // Every early exit returns this empty list rather than null, so ScanSystemDlls can
            // AddRange without checks; an empty result therefore covers both "no hooks" and "could
            // not scan".
            var results = new List<HookedFunction>();

            // Get base path on disk (System32)
            var diskData = LoadModuleFromDisk(moduleName);
            if (diskData == null || diskData.Length == 0)
                return results;

            // Open process target
            IntPtr hProcess = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
            if (hProcess == IntPtr.Zero)
                return results;

            // The try starts only once the handle is known to be non-zero, so the finally closes
            // exactly the handle OpenProcess returned, including on the early return when the
            // module is not loaded in the target.
            try
            {
                // Find base address of module in process
                IntPtr moduleBase = FindModuleBase(hProcess, moduleName);
                if (moduleBase == IntPtr.Zero)
                    return results;

                // Parse PE headers of disk copy
                if (BitConverter.ToInt32(diskData, 60) is int e_lfanew && e_lfanew >= 0 && e_lfanew + 24 < diskData.Length)
                {
                    // Offset 60 of the DOS header holds e_lfanew, the file offset of the NT
                    // headers. The pattern match in the condition above only binds that value, and
                    // the range check keeps the signature and optional-header magic reads inside
                    // the buffer.
                    int signature = BitConverter.ToInt32(diskData, e_lfanew);
                    if (signature != 0x00004550) return results; // "PE\0\0"

                    int optionalHeaderOff = e_lfanew + 24;
                    // The optional header's magic is 0x020B for PE32+ images; anything else is
                    // treated as 32-bit, which places the data directories 16 bytes earlier (96
                    // instead of 112).
                    bool is64 = BitConverter.ToUInt16(diskData, optionalHeaderOff) == 0x020B;
                    int fileHeaderOff = e_lfanew + 4;
                    // The file header follows the 4-byte signature; NumberOfSections sits 2 bytes
                    // into it and SizeOfOptionalHeader 16 bytes into it, hence e_lfanew + 20.
                    ushort numSections = BitConverter.ToUInt16(diskData, fileHeaderOff + 2);
                    ushort sizeOfOptionalHeader = BitConverter.ToUInt16(diskData, e_lfanew + 20);
                    // Section headers follow the optional header directly: 24 bytes (signature
                    // plus 20-byte file header) past e_lfanew, plus the optional header's declared
                    // size.
                    int firstSectionOff = e_lfanew + 24 + sizeOfOptionalHeader;

                    // Export directory rva
                    int exportDirRVA = 0;
                    int exportDirSize = 0;

                    // The export directory is the first data directory entry, a 4-byte RVA
                    // followed by a 4-byte size. If the entry lies past the buffer, both stay 0
                    // and FindExportRva returns -1 for every function.
                    int dataDirOff = optionalHeaderOff + (is64 ? 112 : 96);
                    if (dataDirOff + 8 <= diskData.Length)
                    {
                        exportDirRVA = BitConverter.ToInt32(diskData, dataDirOff);
                        exportDirSize = BitConverter.ToInt32(diskData, dataDirOff + 4);
                    }

                    // The lookup ignores case because the table was built with OrdinalIgnoreCase.
                    // A module name not in the table yields an empty list even though the file was
                    // read and the process opened.
                    if (!MonitoredFunctions.TryGetValue(moduleName, out string[] functionsToMonitor))
                        return results;

                    foreach (var funcName in functionsToMonitor)
                    {
                        // Resolve RVA of functionName in disk copy export table
                        int rva = FindExportRva(diskData, e_lfanew, funcName, exportDirRVA, exportDirSize, is64);
                        // A name that is not exported, or whose ordinal is out of range, comes
                        // back as -1 and is skipped; an RVA of 0 is skipped as well.
                        if (rva <= 0) continue;

                        // Convert RVA to disk file offset
                        int diskOffset = RvaToFileOffset(diskData, firstSectionOff, numSections, rva);
                        // The whole 16-byte window must lie inside the file image, or the
                        // Array.Copy below would throw.
                        if (diskOffset < 0 || diskOffset + PROLOGUE_SIZE > diskData.Length)
                            continue;

                        // Read original prologue bytes
                        byte[] originalPrologue = new byte[PROLOGUE_SIZE];
                        Array.Copy(diskData, diskOffset, originalPrologue, 0, PROLOGUE_SIZE);

                        // Read current loaded bytes from target memory
                        IntPtr currentFunctionAddr = new IntPtr(moduleBase.ToInt64() + rva);
                        byte[] currentPrologue = new byte[PROLOGUE_SIZE];
                        int bytesRead;
                        // A failed or short read, for instance from an unreadable page, skips the
                        // function silently instead of reporting it.
                        if (ReadProcessMemory(hProcess, currentFunctionAddr, currentPrologue, PROLOGUE_SIZE, out bytesRead) && bytesRead >= PROLOGUE_SIZE)
                        {
                            string hookType = DetectHookType(originalPrologue, currentPrologue);
                            if (hookType != null)
                            {
                                IntPtr hookTarget = ResolveHookTarget(currentPrologue, currentFunctionAddr);

                                // OriginalAddress receives the function's live address in the
                                // target process, not an address taken from the disk copy.
                                results.Add(new HookedFunction
                                {
                                    ModuleName = moduleName,
                                    FunctionName = funcName,
                                    OriginalAddress = currentFunctionAddr,
                                    HookTarget = hookTarget,
                                    HookType = hookType,
                                    OriginalBytes = originalPrologue,
                                    CurrentBytes = currentPrologue
                                });
                            }
                        }
                    }
                }
            }
            finally
            {
                CloseHandle(hProcess);
            }

            return results;
        }

        /// <summary>
        /// Scans all common DLLs within a process for hooks.
        /// </summary>
        public List<HookedFunction> ScanSystemDlls(int pid)
        {
            var allHooks = new List<HookedFunction>();
            // Each table key is scanned in turn, and the process is opened and closed once per
            // module. kernel32.dll and kernelbase.dll list several of the same names, so one
            // function name may be reported under both modules.
            foreach (var module in MonitoredFunctions)
            {
                var hooks = ScanModule(module.Key, pid);
                allHooks.AddRange(hooks);
            }
            return allHooks;
        }

        /// <summary>
        /// Reads module file from disk safely.
        /// </summary>
        private byte[] LoadModuleFromDisk(string moduleName)
        {
            // The system directory is tried first. If the file is missing there, the Windows
            // directory path is used without a second existence check, and any failure is left to
            // the read below.
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var path = Path.Combine(dir, moduleName);

            if (!File.Exists(path))
            {
                dir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                path = Path.Combine(dir, moduleName);
            }

            try
            {
                // The read goes through FileAnalysisPathGuard with a 64 MiB size argument. A
                // FileAnalysisException is logged with its Reason and turned into null, which
                // ScanModule treats as nothing to scan; other exception types are not caught here.
                return FileAnalysisPathGuard.ReadStableRegularFile(path, 64 * 1024 * 1024);
            }
            catch (FileAnalysisException e)
            {
                System.Diagnostics.Trace.TraceWarning("ApiHookDetector could not capture {0}: {1}", moduleName, e.Reason);
                return null;
            }
        }

        /// <summary>
        /// Finds base address of a module in a target process.
        /// </summary>
        private IntPtr FindModuleBase(IntPtr hProcess, string moduleName)
        {
            // Room for 2048 handles. If the process has more, bytesNeeded exceeds the buffer and
            // the loop bound below stops at the array length, so later modules are never examined.
            IntPtr[] modules = new IntPtr[2048];
            int bytesNeeded;
            if (!EnumProcessModulesEx(hProcess, modules, modules.Length * IntPtr.Size, out bytesNeeded, 0x03)) // LIST_MODULES_ALL
                return IntPtr.Zero;

            // The handle count comes from the byte size reported; for example, 1600 bytes in a
            // 64-bit process is 200 handles.
            int moduleCount = bytesNeeded / IntPtr.Size;
            char[] baseNameBuffer = new char[512];
            char[] pathBuffer = new char[1024];
            string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            for (int i = 0; i < moduleCount && i < modules.Length; i++)
            {
                IntPtr hMod = modules[i];
                if (hMod == IntPtr.Zero) continue;

                // Buffer lengths are passed in characters, matching the Unicode imports. A return
                // of 0 means the name could not be read, and that module is passed over.
                int written = GetModuleBaseNameW(hProcess, hMod, baseNameBuffer, baseNameBuffer.Length);
                if (written > 0)
                {
                    string currentName = new string(baseNameBuffer, 0, written);
                    if (string.Equals(currentName, moduleName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only a copy loaded from the directory the disk image is read from is
                        // used, so a WOW64 copy of the same name is not compared against it.
                        int pathLen = GetModuleFileNameExW(hProcess, hMod, pathBuffer, pathBuffer.Length);
                        if (pathLen <= 0) continue;
                        string moduleDir = Path.GetDirectoryName(new string(pathBuffer, 0, pathLen));
                        if (string.Equals(moduleDir, systemDir, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(moduleDir, windowsDir, StringComparison.OrdinalIgnoreCase))
                        {
                            // A module handle is the module's load address, which ScanModule uses
                            // as the base for export RVAs.
                            return hMod;
                        }
                    }
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Resolves RVA of an exported function name from an in-memory PE image buffer.
        /// </summary>
        private int FindExportRva(byte[] peData, int ntHeaderOffset, string functionName, int exportDirRva, int exportDirSize, bool is64)
        {
            // A module without an export directory has RVA or size 0. -1 is the shared "not found"
            // value, which ScanModule tests with rva <= 0.
            if (exportDirRva == 0 || exportDirSize == 0)
                return -1;

            // The section-header location is recomputed from the NT headers here in the same way
            // as in ScanModule.
            int fileHeaderOff = ntHeaderOffset + 4;
            ushort numSections = BitConverter.ToUInt16(peData, fileHeaderOff + 2);
            ushort sizeOfOptionalHeader = BitConverter.ToUInt16(peData, ntHeaderOffset + 20);
            int firstSectionOff = ntHeaderOffset + 24 + sizeOfOptionalHeader;

            // Get file offset of export directory
            int exportDirOffset = RvaToFileOffset(peData, firstSectionOff, numSections, exportDirRva);
            // The export directory is 40 bytes. The fields used are NumberOfFunctions at 20,
            // NumberOfNames at 24, and the RVAs of the function, name and name-ordinal arrays at
            // 28, 32 and 36.
            if (exportDirOffset < 0 || exportDirOffset + 40 > peData.Length)
                return -1;

            int numberOfFunctions = BitConverter.ToInt32(peData, exportDirOffset + 20);
            int numberOfNames = BitConverter.ToInt32(peData, exportDirOffset + 24);
            int addressOfFunctionsRVA = BitConverter.ToInt32(peData, exportDirOffset + 28);
            int addressOfNamesRVA = BitConverter.ToInt32(peData, exportDirOffset + 32);
            int addressOfNameOrdinalsRVA = BitConverter.ToInt32(peData, exportDirOffset + 36);

            int namesOffset = RvaToFileOffset(peData, firstSectionOff, numSections, addressOfNamesRVA);
            int ordinalsOffset = RvaToFileOffset(peData, firstSectionOff, numSections, addressOfNameOrdinalsRVA);
            int functionsOffset = RvaToFileOffset(peData, firstSectionOff, numSections, addressOfFunctionsRVA);

            if (namesOffset < 0 || ordinalsOffset < 0 || functionsOffset < 0)
                return -1;

            // Names are walked in order and compared case-sensitively. The i-th name pairs with
            // the i-th 16-bit ordinal, which indexes the 4-byte function RVA array; for example,
            // ordinal 12 reads the RVA at functionsOffset + 48.
            for (int i = 0; i < numberOfNames; i++)
            {
                int funcNameRVA = BitConverter.ToInt32(peData, namesOffset + (i * 4));
                int funcNameOffset = RvaToFileOffset(peData, firstSectionOff, numSections, funcNameRVA);

                // A name whose RVA lies outside every section maps to -1 and is skipped rather
                // than ending the search.
                if (funcNameOffset >= 0 && funcNameOffset < peData.Length)
                {
                    string currentName = ReadNullTerminatedString(peData, funcNameOffset);
                    if (string.Equals(currentName, functionName, StringComparison.Ordinal))
                    {
                        ushort ordinal = BitConverter.ToUInt16(peData, ordinalsOffset + (i * 2));
                        if (ordinal >= numberOfFunctions)
                            return -1; // malformed export directory: refuse to read past the function table
                        int functionRVA = BitConverter.ToInt32(peData, functionsOffset + (ordinal * 4));
                        return functionRVA;
                    }
                }
            }

            return -1;
        }

        private string ReadNullTerminatedString(byte[] data, int offset)
        {
            // Scans to the first zero byte or the end of the buffer, so an unterminated name at
            // the end is returned up to the last byte instead of throwing.
            int end = offset;
            while (end < data.Length && data[end] != 0)
                end++;
            return Encoding.ASCII.GetString(data, offset, end - offset);
        }

        private int RvaToFileOffset(byte[] peData, int firstSectionOffset, int numberOfSections, int rva)
        {
            // Each section header is 40 bytes. VirtualAddress is read from offset 12 and
            // PointerToRawData from 20, and the span tested is the larger of the size fields at
            // offsets 8 and 16.
            for (int i = 0; i < numberOfSections; i++)
            {
                int secOffset = firstSectionOffset + (i * 40);
                if (secOffset + 40 > peData.Length) return -1;

                int virtualAddress = BitConverter.ToInt32(peData, secOffset + 12);
                int virtualSize = BitConverter.ToInt32(peData, secOffset + 16);
                int rawPointer = BitConverter.ToInt32(peData, secOffset + 20);
                int rawSize = Math.Max(BitConverter.ToInt32(peData, secOffset + 8), virtualSize);

                // Example: VirtualAddress 0x1000, raw pointer 0x400 and span 0x2000 map RVA 0x1234
                // to offset 0x634. An RVA outside every section, or a header running past the
                // buffer, gives -1.
                if (rva >= virtualAddress && rva < (virtualAddress + rawSize))
                {
                    return rawPointer + (rva - virtualAddress);
                }
            }
            return -1;
        }

        private string DetectHookType(byte[] original, byte[] current)
        {
            // Identical prologues return null, which ScanModule reads as not hooked; only once a
            // difference is found is the first byte classified.
            bool isDifferent = false;
            for (int i = 0; i < PROLOGUE_SIZE; i++)
            {
                if (original[i] != current[i])
                {
                    isDifferent = true;
                    break;
                }
            }

            if (!isDifferent) return null;

            // Common hook patterns
            if (current[0] == 0xE9) return "JMP_REL32";
            if (current[0] == 0xEB) return "JMP_SHORT";
            if (current[0] == 0xFF && current[1] == 0x25) return "JMP_ABS_INDIRECT";
            if (current[0] == 0x68 && current[5] == 0xC3) return "PUSH_RET";
            if (current[0] == 0xE8) return "CALL_REL32";
            if (current[0] == 0x48 && current[1] == 0xB8 && current[10] == 0xFF && current[11] == 0xE0) return "MOV_RAX_JMP";
            if (current[0] == 0x49 && current[1] == 0xBB && current[10] == 0x41 && current[11] == 0xFF && current[12] == 0xE3) return "MOV_R11_JMP";
            // A leading 0x90 counts whenever the window differs anywhere, while a leading 0xCC
            // counts only if the disk copy did not already start with 0xCC.
            if (current[0] == 0x90 || (current[0] == 0xCC && original[0] != 0xCC)) return "NOP_OR_INT3_PATCH";

            return "UNKNOWN_MODIFICATION";
        }

        private IntPtr ResolveHookTarget(byte[] prologue, IntPtr functionAddress)
        {
            // Relative forms are measured from the end of the 5-byte instruction: a function at
            // 0x1000 with displacement 0x100 resolves to 0x1000 + 5 + 0x100 = 0x1105, and a
            // negative displacement points backwards.
            if (prologue[0] == 0xE9) // JMP REL32
            {
                int relJump = BitConverter.ToInt32(prologue, 1);
                return new IntPtr(functionAddress.ToInt64() + 5 + relJump);
            }
            if (prologue[0] == 0xE8) // CALL REL32
            {
                int relJump = BitConverter.ToInt32(prologue, 1);
                return new IntPtr(functionAddress.ToInt64() + 5 + relJump);
            }
            if (prologue[0] == 0x48 && prologue[1] == 0xB8) // MOV RAX, absolute JMP RAX
            {
                // The 8-byte immediate after the two opcode bytes is taken as the absolute
                // destination.
                long absAddr = BitConverter.ToInt64(prologue, 2);
                return new IntPtr(absAddr);
            }
            if (prologue[0] == 0x68) // PUSH absolute (32-bit mode legacy hooks)
            {
                // Only the 4-byte immediate after the push opcode is taken as the destination.
                int absAddr = BitConverter.ToInt32(prologue, 1);
                return new IntPtr(absAddr);
            }
            // Other patterns, including JMP_SHORT and JMP_ABS_INDIRECT, yield IntPtr.Zero as the
            // HookTarget.
            return IntPtr.Zero;
        }

        public List<HookedFunction> ScanCurrentProcess()
        {
            // The host's own modules are scanned by process ID, through OpenProcess like any other
            // target.
            return ScanSystemDlls(Process.GetCurrentProcess().Id);
        }

        public List<HookedFunction> ScanAllProcesses()
        {
            var allHooks = new List<HookedFunction>();
            int selfPid = Process.GetCurrentProcess().Id;
            // Each Process object is disposed in the finally whether it was scanned, skipped or
            // threw. An exception from one process is swallowed, so the sweep goes on to the next.
            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    // Skip System (0/4) and self.
                    if (proc.Id == 0 || proc.Id == 4 || proc.Id == selfPid)
                        continue;

                    var hooks = ScanSystemDlls(proc.Id);
                    allHooks.AddRange(hooks);
                }
                catch { }
                finally
                {
                    proc.Dispose();
                }
            }
            return allHooks;
        }
    }
}
