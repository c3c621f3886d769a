/*
 * Estimates how suspicious a Windows PE file is without running it: the file is read, its headers,
 * section table and import table are parsed by hand, and the imported function names are replayed
 * in import-table order as if they were calls. Each replayed name is sorted into per-category
 * operation lists using a fixed handler table, flagged when it belongs to a set of evasion-related
 * APIs, and charged a fixed instruction cost against a budget. Any budget left over allows a
 * byte-pattern scan of the first 8 KiB of the file. ScoreTrace then turns the filled trace into a
 * score between 0 and 1 from per-API weights and combination rules. The lookup tables are built
 * once in the constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Quarivio.Models;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Sandbox emulator for dynamic analysis without actual execution.
    /// Performs API call simulation and sandbox/VM detection.
    /// </summary>
    public class SandboxEmulator
    {
        /// <summary>
        /// Maps an API name, matched case-insensitively, to its module, category and a fixed value
        /// that SimulateExecution only formats into trace text. A name absent from this table is
        /// still recorded as a call but lands in no category list.
        /// </summary>
        private readonly Dictionary<string, ApiHandler> _apiHandlers;
        /// <summary>
        /// Holds exactly the keys of _apiSuspicionWeights. ExtractImports uses it to copy matching
        /// imports into the parsed PE's SuspiciousImports list.
        /// </summary>
        private readonly HashSet<string> _suspiciousApis;
        /// <summary>
        /// Per-API weight that ScoreTrace multiplies by 0.15 for every occurrence in the call list.
        /// One CreateRemoteThread import adds 0.9 × 0.15 = 0.135.
        /// </summary>
        private readonly Dictionary<string, double> _apiSuspicionWeights;
        /// <summary>
        /// Names whose appearance in the call list sets DetectedEvasion. Only some of them also get
        /// a labelled technique entry in SimulateExecution's if-chain.
        /// </summary>
        private readonly HashSet<string> _evasionApis;
        /// <summary>
        /// Budget used by Emulate when the caller passes zero or a negative count. At 10 units per
        /// replayed import, 50000 allows 5000 imports.
        /// </summary>
        private int _defaultMaxInstructions;

        /// <summary>
        /// The three tables are filled in a fixed order. InitializeSuspiciousApis must fill the
        /// weights before it copies their keys into _suspiciousApis.
        /// </summary>
        public SandboxEmulator()
        {
            // All four collections compare names with OrdinalIgnoreCase, so an import spelled
            // createfilew still finds the CreateFileW entry.
            _apiHandlers = new Dictionary<string, ApiHandler>(StringComparer.OrdinalIgnoreCase);
            _suspiciousApis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _apiSuspicionWeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _evasionApis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _defaultMaxInstructions = 50000;

            InitializeApiHandlers();
            InitializeSuspiciousApis();
            InitializeEvasionApis();
        }

        /// <summary>
        /// Registers the APIs that get a category. The last argument is a fixed value echoed into
        /// trace strings as a handle, result or address; it is never computed from the file.
        /// Entries in the Other category are registered, but SimulateExecution's switch adds
        /// nothing for them.
        /// </summary>
        private void InitializeApiHandlers()
        {
            // File system APIs
            _apiHandlers["CreateFileA"] = new ApiHandler("kernel32.dll", "CreateFileA", ApiCategory.FileSystem, 0x100);
            _apiHandlers["CreateFileW"] = new ApiHandler("kernel32.dll", "CreateFileW", ApiCategory.FileSystem, 0x100);
            _apiHandlers["WriteFile"] = new ApiHandler("kernel32.dll", "WriteFile", ApiCategory.FileSystem, 0x01);
            _apiHandlers["ReadFile"] = new ApiHandler("kernel32.dll", "ReadFile", ApiCategory.FileSystem, 0x01);
            _apiHandlers["DeleteFileA"] = new ApiHandler("kernel32.dll", "DeleteFileA", ApiCategory.FileSystem, 0x01);
            _apiHandlers["DeleteFileW"] = new ApiHandler("kernel32.dll", "DeleteFileW", ApiCategory.FileSystem, 0x01);
            _apiHandlers["CopyFileA"] = new ApiHandler("kernel32.dll", "CopyFileA", ApiCategory.FileSystem, 0x01);
            _apiHandlers["CopyFileW"] = new ApiHandler("kernel32.dll", "CopyFileW", ApiCategory.FileSystem, 0x01);
            _apiHandlers["MoveFileA"] = new ApiHandler("kernel32.dll", "MoveFileA", ApiCategory.FileSystem, 0x01);
            _apiHandlers["MoveFileW"] = new ApiHandler("kernel32.dll", "MoveFileW", ApiCategory.FileSystem, 0x01);
            _apiHandlers["GetTempPathA"] = new ApiHandler("kernel32.dll", "GetTempPathA", ApiCategory.FileSystem, 0x104);
            _apiHandlers["GetTempPathW"] = new ApiHandler("kernel32.dll", "GetTempPathW", ApiCategory.FileSystem, 0x104);

            // Registry APIs
            _apiHandlers["RegOpenKeyExA"] = new ApiHandler("advapi32.dll", "RegOpenKeyExA", ApiCategory.Registry, 0x200);
            _apiHandlers["RegOpenKeyExW"] = new ApiHandler("advapi32.dll", "RegOpenKeyExW", ApiCategory.Registry, 0x200);
            _apiHandlers["RegSetValueExA"] = new ApiHandler("advapi32.dll", "RegSetValueExA", ApiCategory.Registry, 0x00);
            _apiHandlers["RegSetValueExW"] = new ApiHandler("advapi32.dll", "RegSetValueExW", ApiCategory.Registry, 0x00);
            _apiHandlers["RegCreateKeyExA"] = new ApiHandler("advapi32.dll", "RegCreateKeyExA", ApiCategory.Registry, 0x300);
            _apiHandlers["RegCreateKeyExW"] = new ApiHandler("advapi32.dll", "RegCreateKeyExW", ApiCategory.Registry, 0x300);
            _apiHandlers["RegDeleteKeyA"] = new ApiHandler("advapi32.dll", "RegDeleteKeyA", ApiCategory.Registry, 0x00);
            _apiHandlers["RegDeleteKeyW"] = new ApiHandler("advapi32.dll", "RegDeleteKeyW", ApiCategory.Registry, 0x00);
            _apiHandlers["RegDeleteValueA"] = new ApiHandler("advapi32.dll", "RegDeleteValueA", ApiCategory.Registry, 0x00);
            _apiHandlers["RegDeleteValueW"] = new ApiHandler("advapi32.dll", "RegDeleteValueW", ApiCategory.Registry, 0x00);

            // Network APIs
            _apiHandlers["WSAStartup"] = new ApiHandler("ws2_32.dll", "WSAStartup", ApiCategory.Network, 0x00);
            _apiHandlers["socket"] = new ApiHandler("ws2_32.dll", "socket", ApiCategory.Network, 0x400);
            _apiHandlers["connect"] = new ApiHandler("ws2_32.dll", "connect", ApiCategory.Network, 0x00);
            _apiHandlers["send"] = new ApiHandler("ws2_32.dll", "send", ApiCategory.Network, 0x00);
            _apiHandlers["recv"] = new ApiHandler("ws2_32.dll", "recv", ApiCategory.Network, 0x00);
            _apiHandlers["bind"] = new ApiHandler("ws2_32.dll", "bind", ApiCategory.Network, 0x00);
            _apiHandlers["listen"] = new ApiHandler("ws2_32.dll", "listen", ApiCategory.Network, 0x00);
            _apiHandlers["accept"] = new ApiHandler("ws2_32.dll", "accept", ApiCategory.Network, 0x500);
            _apiHandlers["InternetOpenA"] = new ApiHandler("wininet.dll", "InternetOpenA", ApiCategory.Network, 0x600);
            _apiHandlers["InternetOpenW"] = new ApiHandler("wininet.dll", "InternetOpenW", ApiCategory.Network, 0x600);
            _apiHandlers["InternetOpenUrlA"] = new ApiHandler("wininet.dll", "InternetOpenUrlA", ApiCategory.Network, 0x700);
            _apiHandlers["InternetOpenUrlW"] = new ApiHandler("wininet.dll", "InternetOpenUrlW", ApiCategory.Network, 0x700);
            _apiHandlers["HttpOpenRequestA"] = new ApiHandler("wininet.dll", "HttpOpenRequestA", ApiCategory.Network, 0x800);
            _apiHandlers["URLDownloadToFileA"] = new ApiHandler("urlmon.dll", "URLDownloadToFileA", ApiCategory.Network, 0x00);
            _apiHandlers["URLDownloadToFileW"] = new ApiHandler("urlmon.dll", "URLDownloadToFileW", ApiCategory.Network, 0x00);

            // Process/Thread APIs
            _apiHandlers["CreateProcessA"] = new ApiHandler("kernel32.dll", "CreateProcessA", ApiCategory.Process, 0x01);
            _apiHandlers["CreateProcessW"] = new ApiHandler("kernel32.dll", "CreateProcessW", ApiCategory.Process, 0x01);
            _apiHandlers["ShellExecuteA"] = new ApiHandler("shell32.dll", "ShellExecuteA", ApiCategory.Process, 0x20);
            _apiHandlers["ShellExecuteW"] = new ApiHandler("shell32.dll", "ShellExecuteW", ApiCategory.Process, 0x20);
            _apiHandlers["ShellExecuteExA"] = new ApiHandler("shell32.dll", "ShellExecuteExA", ApiCategory.Process, 0x01);
            _apiHandlers["WinExec"] = new ApiHandler("kernel32.dll", "WinExec", ApiCategory.Process, 0x00);
            _apiHandlers["CreateRemoteThread"] = new ApiHandler("kernel32.dll", "CreateRemoteThread", ApiCategory.Process, 0x900);
            _apiHandlers["OpenProcess"] = new ApiHandler("kernel32.dll", "OpenProcess", ApiCategory.Process, 0xA00);
            _apiHandlers["NtCreateThreadEx"] = new ApiHandler("ntdll.dll", "NtCreateThreadEx", ApiCategory.Process, 0xB00);
            _apiHandlers["TerminateProcess"] = new ApiHandler("kernel32.dll", "TerminateProcess", ApiCategory.Process, 0x01);

            // Memory APIs
            _apiHandlers["VirtualAlloc"] = new ApiHandler("kernel32.dll", "VirtualAlloc", ApiCategory.Memory, 0x10000);
            _apiHandlers["VirtualAllocEx"] = new ApiHandler("kernel32.dll", "VirtualAllocEx", ApiCategory.Memory, 0x10000);
            _apiHandlers["VirtualProtect"] = new ApiHandler("kernel32.dll", "VirtualProtect", ApiCategory.Memory, 0x01);
            _apiHandlers["VirtualProtectEx"] = new ApiHandler("kernel32.dll", "VirtualProtectEx", ApiCategory.Memory, 0x01);
            _apiHandlers["WriteProcessMemory"] = new ApiHandler("kernel32.dll", "WriteProcessMemory", ApiCategory.Memory, 0x01);
            _apiHandlers["ReadProcessMemory"] = new ApiHandler("kernel32.dll", "ReadProcessMemory", ApiCategory.Memory, 0x01);
            _apiHandlers["NtAllocateVirtualMemory"] = new ApiHandler("ntdll.dll", "NtAllocateVirtualMemory", ApiCategory.Memory, 0x10000);
            _apiHandlers["HeapCreate"] = new ApiHandler("kernel32.dll", "HeapCreate", ApiCategory.Memory, 0x20000);

            // Library/Module APIs
            _apiHandlers["LoadLibraryA"] = new ApiHandler("kernel32.dll", "LoadLibraryA", ApiCategory.Other, 0xC000);
            _apiHandlers["LoadLibraryW"] = new ApiHandler("kernel32.dll", "LoadLibraryW", ApiCategory.Other, 0xC000);
            _apiHandlers["GetProcAddress"] = new ApiHandler("kernel32.dll", "GetProcAddress", ApiCategory.Other, 0xD000);
            _apiHandlers["GetModuleHandleA"] = new ApiHandler("kernel32.dll", "GetModuleHandleA", ApiCategory.Other, 0xE000);
            _apiHandlers["GetModuleHandleW"] = new ApiHandler("kernel32.dll", "GetModuleHandleW", ApiCategory.Other, 0xE000);
        }

        /// <summary>
        /// Assigns per-API weights from 0.3 to 0.9 and mirrors the weighted names into
        /// _suspiciousApis. Adding a weight here therefore also makes that import count as
        /// suspicious during parsing.
        /// </summary>
        private void InitializeSuspiciousApis()
        {
            _apiSuspicionWeights["CreateRemoteThread"] = 0.9;
            _apiSuspicionWeights["WriteProcessMemory"] = 0.85;
            _apiSuspicionWeights["VirtualAllocEx"] = 0.7;
            _apiSuspicionWeights["VirtualProtectEx"] = 0.7;
            _apiSuspicionWeights["NtCreateThreadEx"] = 0.9;
            _apiSuspicionWeights["OpenProcess"] = 0.5;
            _apiSuspicionWeights["URLDownloadToFileA"] = 0.8;
            _apiSuspicionWeights["URLDownloadToFileW"] = 0.8;
            _apiSuspicionWeights["ShellExecuteA"] = 0.4;
            _apiSuspicionWeights["ShellExecuteW"] = 0.4;
            _apiSuspicionWeights["WinExec"] = 0.6;
            _apiSuspicionWeights["CreateProcessA"] = 0.4;
            _apiSuspicionWeights["CreateProcessW"] = 0.4;
            _apiSuspicionWeights["RegSetValueExA"] = 0.5;
            _apiSuspicionWeights["RegSetValueExW"] = 0.5;
            _apiSuspicionWeights["DeleteFileA"] = 0.4;
            _apiSuspicionWeights["DeleteFileW"] = 0.4;
            _apiSuspicionWeights["InternetOpenUrlA"] = 0.6;
            _apiSuspicionWeights["InternetOpenUrlW"] = 0.6;
            _apiSuspicionWeights["NtAllocateVirtualMemory"] = 0.5;
            _apiSuspicionWeights["TerminateProcess"] = 0.5;
            _apiSuspicionWeights["connect"] = 0.3;
            _apiSuspicionWeights["send"] = 0.3;
            _apiSuspicionWeights["bind"] = 0.4;
            _apiSuspicionWeights["listen"] = 0.5;
            _apiSuspicionWeights["accept"] = 0.5;

            foreach (var key in _apiSuspicionWeights.Keys)
                _suspiciousApis.Add(key);
        }

        /// <summary>
        /// Lists the names treated as evasion signals. Several of them set DetectedEvasion in
        /// SimulateExecution but match none of its labelled branches, so they add no
        /// EvasionTechniques entry. These include NtQueryInformationProcess, the OutputDebugString
        /// pair, QueryPerformanceFrequency, GetSystemTime and NtQuerySystemTime.
        /// </summary>
        private void InitializeEvasionApis()
        {
            // Anti-debugging APIs
            _evasionApis.Add("IsDebuggerPresent");
            _evasionApis.Add("CheckRemoteDebuggerPresent");
            _evasionApis.Add("NtQueryInformationProcess");
            _evasionApis.Add("OutputDebugStringA");
            _evasionApis.Add("OutputDebugStringW");

            // Timing APIs
            _evasionApis.Add("GetTickCount");
            _evasionApis.Add("GetTickCount64");
            _evasionApis.Add("QueryPerformanceCounter");
            _evasionApis.Add("QueryPerformanceFrequency");
            _evasionApis.Add("GetSystemTime");
            _evasionApis.Add("NtQuerySystemTime");
            _evasionApis.Add("Sleep");
            _evasionApis.Add("SleepEx");
            _evasionApis.Add("NtDelayExecution");

            // Environment fingerprinting
            _evasionApis.Add("GetComputerNameA");
            _evasionApis.Add("GetComputerNameW");
            _evasionApis.Add("GetUserNameA");
            _evasionApis.Add("GetUserNameW");
            _evasionApis.Add("GetSystemInfo");
            _evasionApis.Add("GlobalMemoryStatusEx");
            _evasionApis.Add("GetDiskFreeSpaceExA");
            _evasionApis.Add("GetDiskFreeSpaceExW");

            // Process enumeration
            _evasionApis.Add("CreateToolhelp32Snapshot");
            _evasionApis.Add("Process32First");
            _evasionApis.Add("Process32Next");

            // Window enumeration
            _evasionApis.Add("FindWindowA");
            _evasionApis.Add("FindWindowW");
            _evasionApis.Add("GetCursorPos");
            _evasionApis.Add("GetForegroundWindow");
        }

        /// <summary>
        /// Emulate a binary file and produce an execution trace.
        /// </summary>
        /// <param name="filePath">Path to the binary file.</param>
        /// <param name="maxInstructions">Maximum number of instructions to simulate.</param>
        /// <returns>Execution trace with simulated API calls and analysis.</returns>
        public EmulationTrace Emulate(string filePath, int maxInstructions)
        {
            var trace = new EmulationTrace();
            // Timing covers the read, parse, replay and scan. The elapsed time is stored on every
            // return path, including the early one for non-PE input.
            var sw = Stopwatch.StartNew();

            // A zero or negative budget falls back to the instance default rather than producing
            // an empty replay.
            if (maxInstructions <= 0) maxInstructions = _defaultMaxInstructions;

            try
            {
                // Reads through the shared path guard with a 16 MiB cap. A FileAnalysisException
                // raised anywhere in this block is handled by the first catch below.
                var data = FileAnalysisPathGuard.ReadStableRegularFile(filePath, 16777216);
                var pe = QuickParsePe(data);

                // Input without the MZ and PE signatures returns with no score computed and no
                // evasion flag set. Read or parse exceptions are handled differently: they are
                // marked at the analysis boundary.
                if (pe == null || !pe.IsValid)
                {
                    sw.Stop();
                    trace.ExecutionTime = sw.Elapsed;
                    return trace;
                }

                // Build API call sequence from PE imports
                var apiSequence = PredictApiCallSequence(pe);

                // Simulate execution
                SimulateExecution(trace, apiSequence, data, pe, maxInstructions);

                // Calculate suspicion score
                trace.SuspicionScore = ScoreTrace(trace);
            }
            catch (FileAnalysisException ex)
            {
                // The exception's Reason value becomes the detail text appended after the
                // "Analysis boundary: " prefix.
                MarkAnalysisBoundary(trace, ex.Reason.ToString());
            }
            catch (Exception ex)
            {
                // Any other exception is recorded by its type name only, so no message text
                // reaches the trace.
                MarkAnalysisBoundary(trace, ex.GetType().Name);
            }

            sw.Stop();
            trace.ExecutionTime = sw.Elapsed;
            return trace;
        }

        /// <summary>
        /// Treats a file that could not be analysed as maximally suspicious: it sets score 1.0 and
        /// the evasion flag, and appends the cause as a technique entry. Entries already added to
        /// the trace before the exception stay in place.
        /// </summary>
        private static void MarkAnalysisBoundary(EmulationTrace trace, string detail)
        {
            trace.SuspicionScore = 1.0;
            trace.DetectedEvasion = true;
            trace.EvasionTechniques.Add("Analysis boundary: " + detail);
        }

        /// <summary>
        /// Emulate with default max instructions.
        /// </summary>
        public EmulationTrace Emulate(string filePath)
        {
            // Delegates with the instance default budget, which is the same value the other
            // overload substitutes for non-positive counts.
            return Emulate(filePath, _defaultMaxInstructions);
        }

        /// <summary>
        /// Turns parsed imports into bare function names, in import-table order. For
        /// kernel32.dll!CreateFileW, the last-dot step gives dll!CreateFileW and the bang step then
        /// gives CreateFileW. A trailing dot or bang is left in place, because each index check
        /// requires a character after it.
        /// </summary>
        private List<string> PredictApiCallSequence(PeInfo pe)
        {
            var sequence = new List<string>();

            // A missing PE or import list yields an empty sequence, so SimulateExecution then only
            // runs the byte scan.
            if (pe == null || pe.Imports == null) return sequence;

            foreach (var imp in pe.Imports)
            {
                var api = imp;
                var dotIdx = imp.LastIndexOf('.');
                if (dotIdx >= 0 && dotIdx < imp.Length - 1)
                    api = imp.Substring(dotIdx + 1);

                var bangIdx = api.IndexOf('!');
                if (bangIdx >= 0 && bangIdx < api.Length - 1)
                    api = api.Substring(bangIdx + 1);

                sequence.Add(api);
            }

            return sequence;
        }

        /// <summary>
        /// Replays each predicted name as one call costing 10 instructions, stopping once the count
        /// reaches the budget. For a budget of 25, the loop replays three names and ends at 30. The
        /// leftover passed to AnalyzeCodePatterns is then −5, so the byte scan is skipped.
        /// </summary>
        private void SimulateExecution(EmulationTrace trace, List<string> predictedApis, byte[] fileData, PeInfo pe, int maxInstructions)
        {
            int simulatedInstructions = 0;

            foreach (var api in predictedApis)
            {
                // The check runs before the cost is charged, so the last replayed name can push
                // the count past the budget.
                if (simulatedInstructions >= maxInstructions) break;

                simulatedInstructions += 10;

                // Every name is recorded whether or not it has a handler, so ScoreTrace's weights
                // and combination rules also see names with no category.
                trace.ApiCalls.Add(api);

                // Categorize the API call
                ApiHandler handler;
                if (_apiHandlers.TryGetValue(api, out handler))
                {
                    switch (handler.Category)
                    {
                        case ApiCategory.FileSystem:
                            // Category entries keep the name with the handler's fixed value in
                            // hex, e.g. CreateFileW -> handle=0x100. ScoreTrace later counts these
                            // lists and searches the registry strings for API name fragments.
                            trace.FileOps.Add(string.Format("{0} -> handle=0x{1:X}", api, handler.ReturnValue));
                            break;
                        case ApiCategory.Registry:
                            trace.RegistryOps.Add(string.Format("{0} -> handle=0x{1:X}", api, handler.ReturnValue));
                            break;
                        case ApiCategory.Network:
                            trace.NetworkOps.Add(string.Format("{0} -> handle=0x{1:X}", api, handler.ReturnValue));
                            break;
                        case ApiCategory.Process:
                            // Process entries format the value in decimal instead, so
                            // ShellExecuteA appears as result=32.
                            trace.ProcessOps.Add(string.Format("{0} -> result={1}", api, handler.ReturnValue));
                            break;
                        case ApiCategory.Memory:
                            trace.MemoryOps.Add(string.Format("{0} -> addr=0x{1:X}", api, handler.ReturnValue));
                            break;
                        default:
                            break;
                    }
                }

                // Check for evasion techniques
                if (_evasionApis.Contains(api))
                {
                    // The flag is set for every evasion-set member. The label chain below compares
                    // with case-sensitive ==, so a differently cased import sets the flag without
                    // adding a technique.
                    trace.DetectedEvasion = true;

                    if (api == "IsDebuggerPresent" || api == "CheckRemoteDebuggerPresent")
                        trace.EvasionTechniques.Add("Anti-debugging: " + api);
                    else if (api == "GetTickCount" || api == "GetTickCount64" || api == "QueryPerformanceCounter" ||
                             api == "Sleep" || api == "SleepEx" || api == "NtDelayExecution")
                        trace.EvasionTechniques.Add("Timing check: " + api);
                    else if (api == "GetComputerNameA" || api == "GetComputerNameW" ||
                             api == "GetUserNameA" || api == "GetUserNameW" ||
                             api == "GetSystemInfo" || api == "GlobalMemoryStatusEx" ||
                             api == "GetDiskFreeSpaceExA" || api == "GetDiskFreeSpaceExW")
                        trace.EvasionTechniques.Add("Environment fingerprinting: " + api);
                    else if (api == "CreateToolhelp32Snapshot" || api == "Process32First" || api == "Process32Next")
                        trace.EvasionTechniques.Add("Process enumeration: " + api);
                    else if (api == "FindWindowA" || api == "FindWindowW")
                        trace.EvasionTechniques.Add("Sandbox window detection: " + api);
                    else if (api == "GetCursorPos" || api == "GetForegroundWindow")
                        trace.EvasionTechniques.Add("User interaction check: " + api);
                }
            }

            // Perform code pattern analysis from the file data
            AnalyzeCodePatterns(trace, fileData, pe, maxInstructions - simulatedInstructions);

            // InstructionsExecuted reports only the replay cost; the byte scan does not add to it.
            trace.InstructionsExecuted = simulatedInstructions;
        }

        /// <summary>
        /// Scans the first 8192 bytes, counted from the start of the file rather than from any
        /// section, for the fixed byte patterns the inline comments name. It only runs if the
        /// replay left budget. Each match adds its own entry with its file offset, so repeated
        /// patterns can push EvasionTechniques past the count of three that ScoreTrace rewards.
        /// </summary>
        private void AnalyzeCodePatterns(EmulationTrace trace, byte[] fileData, PeInfo pe, int remaining)
        {
            if (remaining <= 0 || fileData == null) return;

            int size = Math.Min(fileData.Length, 8192);

            // Look for CALL/POP self-location pattern (anti-debug)
            for (int i = 0; i < size - 6; i++)
            {
                // CALL $+5 instruction
                if (fileData[i] == 0xE8 && fileData[i + 1] == 0x00 && fileData[i + 2] == 0x00 &&
                    fileData[i + 3] == 0x00 && fileData[i + 4] == 0x00)
                {
                    // Check for POP immediately after (self-location)
                    byte nextOpcode = i + 5 < fileData.Length ? fileData[i + 5] : (byte)0;
                    // Bytes 0x58 through 0x5F are the eight single-byte POP register forms. A
                    // zero-displacement CALL followed by one of them is reported with the CALL's
                    // offset.
                    if (nextOpcode >= 0x58 && nextOpcode <= 0x5F) // POP instructions
                    {
                        trace.EvasionTechniques.Add("Self-location via CALL/POP at offset " + i);
                        trace.DetectedEvasion = true;
                    }
                }

                // Check for MOV EAX, FS:[0x30] (PEB access)
                if (fileData[i] == 0x64 && fileData[i + 1] == 0xA1 && fileData[i + 2] == 0x30 &&
                    fileData[i + 3] == 0x00 && fileData[i + 4] == 0x00 && fileData[i + 5] == 0x00)
                {
                    trace.EvasionTechniques.Add("PEB access via FS:[0x30] at offset " + i);
                    trace.DetectedEvasion = true;
                }

                // Check for fs:30h (PEB) access
                if (fileData[i] == 0x64 && fileData[i + 1] == 0x8B &&
                    i + 6 < fileData.Length && fileData[i + 2] == 0x15 && fileData[i + 3] == 0x30)
                {
                    trace.EvasionTechniques.Add("PEB access pattern at offset " + i);
                    trace.DetectedEvasion = true;
                }
            }

            // Detect XOR-based decryption loops
            bool hasXorLoop = false;
            // Stops at the first hit: an opcode byte in 0x30–0x37 or 0x80–0x87, where the 0xF8
            // mask clears the low three bits, followed by a 0xE2 byte within the next 19 bytes.
            // The result goes to MemoryOps, which ScoreTrace does not read, so it shows in the
            // trace but does not change the score.
            for (int i = 0; i < size - 4; i++)
            {
                // XOR or immediate-group opcode followed by a LOOP instruction
                if ((fileData[i] & 0xF8) == 0x30 || (fileData[i] & 0xF8) == 0x80)
                {
                    // The bound keeps the search to bytes i+1 through i+19 and inside the 8 KiB
                    // window.
                    for (int j = i + 1; j < Math.Min(i + 20, size); j++)
                    {
                        if (fileData[j] == 0xE2)
                        {
                            hasXorLoop = true;
                            break;
                        }
                    }
                    if (hasXorLoop) break;
                }
            }

            if (hasXorLoop)
            {
                trace.MemoryOps.Add("XOR decryption loop detected in code");
            }
        }

        /// <summary>
        /// Calculate a suspicion score from 0.0 (benign) to 1.0 (highly suspicious) based on the trace.
        /// </summary>
        public double ScoreTrace(EmulationTrace trace)
        {
            // A null trace scores 0.0 rather than throwing.
            if (trace == null) return 0.0;

            // Contributions are summed and clamped at the end. A file importing only OpenProcess,
            // VirtualAllocEx and WriteProcessMemory gets (0.5 + 0.7 + 0.85) × 0.15 = 0.3075 from
            // weights, plus 0.4 for the injection triple, for 0.7075 in total. Its single
            // ProcessOps entry stays below the more-than-two threshold.
            double score = 0.0;

            // Score for suspicious APIs
            foreach (string api in trace.ApiCalls)
            {
                double weight;
                // Duplicates count again, so the same API imported from two modules adds its
                // weight twice.
                if (_apiSuspicionWeights.TryGetValue(api, out weight))
                    score += weight * 0.15;
            }

            // Score for file operations
            if (trace.FileOps.Count > 5) score += 0.1;

            // Score for registry operations
            if (trace.RegistryOps.Count > 3) score += 0.15;

            // Score for network operations
            if (trace.NetworkOps.Count > 2) score += 0.2;

            // Score for process operations
            if (trace.ProcessOps.Count > 2) score += 0.2;

            // Score for code injection patterns
            if (trace.ApiCalls.Contains("OpenProcess") && trace.ApiCalls.Contains("VirtualAllocEx") &&
                trace.ApiCalls.Contains("WriteProcessMemory"))
            {
                score += 0.4;
            }

            // This is independent of the injection triple, so a file matching both rules gains 0.7
            // from them.
            if (trace.ApiCalls.Contains("CreateRemoteThread") || trace.ApiCalls.Contains("NtCreateThreadEx"))
                score += 0.3;

            // Score for downloader patterns
            if ((trace.ApiCalls.Contains("URLDownloadToFileA") || trace.ApiCalls.Contains("URLDownloadToFileW")) &&
                (trace.ApiCalls.Contains("CreateProcessA") || trace.ApiCalls.Contains("CreateProcessW") ||
                 trace.ApiCalls.Contains("ShellExecuteA") || trace.ApiCalls.Contains("WinExec")))
            {
                // Only the A-suffixed ShellExecute is tested here, so a download paired with
                // ShellExecuteW alone does not meet this rule.
                score += 0.35;
            }

            // Score for persistence patterns
            if ((trace.RegistryOps.Any(r => r.Contains("RegSetValue") || r.Contains("RegCreateKey"))) &&
                trace.FileOps.Count > 0)
            {
                // RegistryOps strings begin with the API name, so matching RegSetValue or
                // RegCreateKey needs that API to have a registry handler. Any single file
                // operation completes the pair.
                score += 0.15;
            }

            // Score for evasion techniques
            if (trace.DetectedEvasion) score += 0.1;
            // More than three technique entries add a further 0.15 on top of the 0.1 for the flag.
            // Boundary and byte-scan entries count toward this.
            if (trace.EvasionTechniques.Count > 3) score += 0.15;

            // Clamping keeps the result in 0.0–1.0 even when several combination rules together
            // exceed 1.
            return Math.Min(1.0, Math.Max(0.0, score));
        }

        /// <summary>
        /// Parses only what the emulator needs: signature checks, the bitness flag, section names
        /// with entropies, and imports. It always returns a PeInfo. IsValid stays false when a
        /// signature or size check fails, and the lists are only created after those checks pass.
        /// </summary>
        private PeInfo QuickParsePe(byte[] data)
        {
            var pe = new PeInfo();

            // 64 bytes is the minimum needed to read the four-byte PE header offset stored at
            // 0x3C.
            if (data == null || data.Length < 64)
                return pe;

            if (data[0] != 0x4D || data[1] != 0x5A)
                return pe;

            int peOffset = BitConverter.ToInt32(data, 0x3C);
            // The offset must leave room for the 4-byte signature and the 20-byte file header read
            // below. A negative value from a corrupted field is rejected here.
            if (peOffset < 0 || peOffset + 24 >= data.Length)
                return pe;

            if (data[peOffset] != 0x50 || data[peOffset + 1] != 0x45)
                return pe;

            pe.IsValid = true;
            ushort machine = BitConverter.ToUInt16(data, peOffset + 4);
            // The optional header magic (0x20B) marks PE32+, falling back to the AMD64 machine type
            // (0x8664) when the magic is not readable. This flag decides between the PE32+ and PE32
            // layout for the optional header and import thunks.
            pe.Is64Bit = peOffset + 26 <= data.Length
                ? BitConverter.ToUInt16(data, peOffset + 24) == 0x20B
                : (machine == 0x8664);

            pe.Imports = new List<string>();
            pe.Sections = new List<string>();
            pe.SectionEntropies = new Dictionary<string, double>();
            pe.SuspiciousImports = new List<string>();

            // Parse sections
            ushort numSections = BitConverter.ToUInt16(data, peOffset + 6);
            int optHeaderSize = BitConverter.ToUInt16(data, peOffset + 20);

            // The section table follows the optional header, whose size comes from the file header
            // rather than from the bitness. Each entry is 40 bytes, and the loop stops when an
            // entry would run past the data.
            int sectionOffset = peOffset + 24 + optHeaderSize;
            for (int i = 0; i < numSections && sectionOffset + 40 <= data.Length; i++, sectionOffset += 40)
            {
                // Names are the first 8 bytes with trailing zero padding removed. Duplicate names
                // are all listed, but a later one replaces the earlier entropy.
                string name = System.Text.Encoding.ASCII.GetString(data, sectionOffset, 8).TrimEnd('\0');
                pe.Sections.Add(name);

                int rawSize = BitConverter.ToInt32(data, sectionOffset + 16);
                int rawAddr = BitConverter.ToInt32(data, sectionOffset + 20);

                // Entropy is only computed when the raw data range lies inside the file, so a
                // section with no raw data gets a name but no entropy entry.
                if (rawAddr > 0 && rawSize > 0 && rawAddr + rawSize <= data.Length)
                {
                    double entropy = CalculateEntropy(data, rawAddr, rawSize);
                    pe.SectionEntropies[name] = entropy;
                }
            }

            // Parse imports
            ExtractImports(data, pe, peOffset);

            return pe;
        }

        /// <summary>
        /// Walks the import directory. Each 20-byte descriptor gives a DLL name and a lookup table
        /// of 4- or 8-byte thunks, and each thunk that points to a hint/name entry becomes
        /// dll!function. At most 64 descriptors and 256 thunks per descriptor are read, which
        /// bounds the work on a corrupted table.
        /// </summary>
        private void ExtractImports(byte[] data, PeInfo pe, int peOffset)
        {
            int optHeaderStart = peOffset + 24;
            bool is64Bit = pe.Is64Bit;
            // The import table is data directory 1, at optional header offset 104 in PE32 and 120
            // in PE32+, because the wider PE32+ fields push the directories 16 bytes further.
            int dataDirOffset = is64Bit ? optHeaderStart + 120 : optHeaderStart + 104;

            if (dataDirOffset + 4 > data.Length) return;

            int importRva = BitConverter.ToInt32(data, dataDirOffset);
            if (importRva == 0) return;

            int importOffset = RvaToOffset(data, peOffset, importRva);
            // An offset of 0 is treated as invalid, along with the −1 that RvaToOffset returns for
            // an unmapped RVA.
            if (importOffset <= 0 || importOffset + 20 > data.Length) return;

            int maxEntries = 64;
            for (int i = 0; i < maxEntries; i++)
            {
                int entryOffset = importOffset + i * 20;
                if (entryOffset + 20 > data.Length) break;

                int nameRva = BitConverter.ToInt32(data, entryOffset + 12);
                // A zero name RVA marks the all-zero descriptor that ends the table.
                if (nameRva == 0) break;

                int nameOffset = RvaToOffset(data, peOffset, nameRva);
                if (nameOffset <= 0 || nameOffset >= data.Length) continue;

                string dllName = ReadAsciiString(data, nameOffset, 128);
                if (string.IsNullOrEmpty(dllName)) continue;

                int lookupRva = BitConverter.ToInt32(data, entryOffset);
                // When the lookup table RVA at descriptor offset 0 is zero, the table at offset 16
                // is read instead. A descriptor with neither is skipped.
                if (lookupRva == 0) lookupRva = BitConverter.ToInt32(data, entryOffset + 16);
                if (lookupRva == 0) continue;

                int lookupOffset = RvaToOffset(data, peOffset, lookupRva);
                if (lookupOffset <= 0 || lookupOffset >= data.Length) continue;

                int thunkSize = is64Bit ? 8 : 4;
                int maxThunks = 256;
                for (int j = 0; j < maxThunks; j++)
                {
                    int thunkOffset = lookupOffset + j * thunkSize;
                    if (thunkOffset + thunkSize > data.Length) break;

                    long thunkValue = is64Bit
                        ? BitConverter.ToInt64(data, thunkOffset)
                        : (long)BitConverter.ToUInt32(data, thunkOffset);

                    // A zero thunk ends this descriptor's lookup table.
                    if (thunkValue == 0) break;

                    // The top bit of the thunk marks an import by ordinal. Those are skipped
                    // because they carry no name to match or replay.
                    bool isOrdinal = is64Bit ? (thunkValue & long.MinValue) != 0 : (thunkValue & 0x80000000L) != 0;

                    if (isOrdinal)
                        continue;

                    // For name imports, the low 31 bits are an RVA to a hint/name entry. Its first
                    // two bytes are the hint, so the name is read from two bytes further on.
                    int hintNameRva = (int)(thunkValue & 0x7FFFFFFF);
                    int hintNameOffset = RvaToOffset(data, peOffset, hintNameRva);
                    if (hintNameOffset <= 0 || hintNameOffset + 2 >= data.Length) continue;

                    string funcName = ReadAsciiString(data, hintNameOffset + 2, 128);
                    if (string.IsNullOrEmpty(funcName)) continue;

                    string fullName = dllName + "!" + funcName;
                    pe.Imports.Add(fullName);

                    // The suspicious-set lookup is case-insensitive, while fullName keeps the
                    // spelling found in the file.
                    if (_suspiciousApis.Contains(funcName))
                        pe.SuspiciousImports.Add(fullName);
                }
            }
        }

        /// <summary>
        /// Maps an RVA to a file offset through the first section whose virtual range contains it,
        /// reading the section table again on each call. With a section at RVA 0x2000, virtual size
        /// 0x1000 and raw offset 0x600, RVA 0x2010 maps to 0x610. The result is not compared with
        /// the data length, so callers do their own bounds checks.
        /// </summary>
        private int RvaToOffset(byte[] data, int peOffset, int rva)
        {
            ushort numSections = BitConverter.ToUInt16(data, peOffset + 6);
            int optHeaderSize = BitConverter.ToUInt16(data, peOffset + 20);

            int sectionOffset = peOffset + 24 + optHeaderSize;
            for (int i = 0; i < numSections && sectionOffset + 40 <= data.Length; i++, sectionOffset += 40)
            {
                int sectionRva = BitConverter.ToInt32(data, sectionOffset + 12);
                int sectionSize = BitConverter.ToInt32(data, sectionOffset + 8);
                int sectionRawOffset = BitConverter.ToInt32(data, sectionOffset + 20);

                if (rva >= sectionRva && rva < sectionRva + sectionSize)
                    return sectionRawOffset + (rva - sectionRva);
            }

            return -1;
        }

        /// <summary>
        /// Reads printable ASCII (32–126) from offset, stopping at a zero or any other byte outside
        /// that range, or after maxLen bytes. An out-of-range offset gives an empty string, which
        /// callers treat as no name.
        /// </summary>
        private string ReadAsciiString(byte[] data, int offset, int maxLen)
        {
            if (offset < 0 || offset >= data.Length) return string.Empty;

            int end = Math.Min(offset + maxLen, data.Length);
            var sb = new System.Text.StringBuilder();
            for (int i = offset; i < end; i++)
            {
                if (data[i] == 0 || data[i] < 32 || data[i] > 126) break;
                sb.Append((char)data[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Computes Shannon entropy in bits per byte, from 0.0 to 8.0. Four identical bytes give
        /// 0.0; four distinct bytes give 4 × (−0.25 × log2 0.25) = 2.0. The range is cut at the end
        /// of the data, and an empty range returns 0.0.
        /// </summary>
        private double CalculateEntropy(byte[] data, int offset, int length)
        {
            int end = Math.Min(offset + length, data.Length);
            int actualLength = end - offset;
            if (actualLength <= 0) return 0.0;

            var freq = new int[256];
            for (int i = offset; i < end; i++)
                freq[data[i]]++;

            double entropy = 0.0;
            for (int i = 0; i < 256; i++)
            {
                if (freq[i] == 0) continue;
                double p = (double)freq[i] / actualLength;
                entropy -= p * Math.Log(p, 2);
            }

            return entropy;
        }
    }

    /// <summary>
    /// Table row built only in InitializeApiHandlers. Module and Name are stored, but
    /// SimulateExecution reads just Category and ReturnValue.
    /// </summary>
    internal class ApiHandler
    {
        public string Module { get; set; }
        public string Name { get; set; }
        public ApiCategory Category { get; set; }
        public int ReturnValue { get; set; }

        public ApiHandler(string module, string name, ApiCategory category, int returnValue)
        {
            Module = module;
            Name = name;
            Category = category;
            ReturnValue = returnValue;
        }
    }
}
