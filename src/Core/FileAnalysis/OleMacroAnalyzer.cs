/*
 * Parses an OLE compound file held in memory, finds its VBA (or Macros) storage, decompresses each
 * VBA module's source and scores the text against fixed keyword lists. AnalyzeFile reads a file
 * exactly into a byte array, while ExtractMacros takes bytes directly; both run ExtractDetailed.
 * ExtractDetailed builds, in order, the header, FAT, directory, mini-FAT, mini stream, VBA dir
 * stream and module streams, each step needing the tables built before it. One ExtractionContext
 * per run is shared by every helper: it gathers the reasons a result is partial and charges all
 * derived bytes and characters against file-wide budgets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace Quarivio.Core.FileAnalysis
{
    /// <summary>
    /// Comprehensive OLE/VBA macro analyzer for extracting and detecting malicious macros
    /// </summary>
    public class OleMacroAnalyzer
    {
        /// <summary>
        /// CheckMagicBytes compares this array byte for byte with the start of the input, so input
        /// with any other first eight bytes is rejected before a header field is read.
        /// </summary>
        private static readonly byte[] OleMagic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        /// <summary>
        /// Ceiling for the parameterless constructor: 32 * 1024 * 1024 = 33,554,432 bytes. Both
        /// AnalyzeFile and ExtractDetailed refuse input longer than the active ceiling.
        /// </summary>
        private const int DefaultMaxInputBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Upper bound for the megabyte constructor. At 256 MB the product 256 * 1024 * 1024 =
        /// 268,435,456 still fits in an int, so the checked multiply there cannot overflow.
        /// </summary>
        private const int MaximumConfiguredMegabytes = 256;

        /// <summary>
        /// Each of these caps limits a count or byte total that a malformed file could otherwise
        /// inflate. Hitting one records an incomplete reason, and the parse keeps whatever it had
        /// already recovered instead of throwing.
        /// </summary>
        private const int MaxFatSectors = 8192;
        private const int MaxDifatSectors = 1024;
        private const int MaxDirectoryBytes = 2 * 1024 * 1024;
        private const int MaxDirectoryEntries = 16384;
        private const int MaxTreeNodes = 16384;
        private const int MaxChainSectors = 65536;
        private const int MaxStreamBytes = 4 * 1024 * 1024;
        private const int MaxMiniFatBytes = 2 * 1024 * 1024;
        private const int MaxMiniStreamBytes = 8 * 1024 * 1024;
        private const int MaxModules = 256;
        private const int MaxDirRecords = 4096;
        private const int MaxModuleDecompressedBytes = 2 * 1024 * 1024;
        private const int MaxModuleCodeCharacters = 512 * 1024;
        private const int MaxCombinedCodeCharacters = 2 * 1024 * 1024;
        /// <summary>
        /// Shared by the whole run: bytes copied out of sector chains, bytes produced by
        /// decompression and bytes turned into source text are all charged here, so one file never
        /// yields more than 16 MiB of derived data in total.
        /// </summary>
        private const int MaxTotalDerivedBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Only the first twelve distinct reasons are kept; later ones are dropped silently by
        /// ExtractionContext.Incomplete.
        /// </summary>
        private const int MaxIncompleteReasons = 12;
        /// <summary>
        /// Special FAT link values. Any other negative link is treated as invalid, and a
        /// non-negative link is the index of the next sector in a chain.
        /// </summary>
        private const int FreeSector = -1;
        private const int EndOfChain = -2;
        private const int FatSector = -3;
        private const int DifatSector = -4;

        /// <summary>
        /// Set once by a constructor. The default is DefaultMaxInputBytes; the other constructor
        /// takes 1 to 256 megabytes.
        /// </summary>
        private readonly int _maxFileSizeBytes;
        /// <summary>
        /// DetectAutoExec does a case-insensitive substring search for each name, so a name inside
        /// a longer identifier or a comment also counts as a trigger.
        /// </summary>
        private static readonly string[] AutoExecTriggers = new[]
        {
            "AutoOpen", "Auto_Open", "Document_Open", "DocumentOpen", "Workbook_Open", "WorkbookOpen",
            "Auto_Close", "Document_Close", "Workbook_Close", "AutoExec", "AutoExit", "Auto_Exec",
            "Document_New", "AutoNew", "NewDocument", "Document_BeforeClose", "Workbook_BeforeClose",
            "Workbook_Activate", "Auto_Activate", "UserForm_Initialize", "UserForm_Activate"
        };

        /// <summary>
        /// Keys are plain substrings searched case-insensitively in the module text; the value of
        /// each key found is added to the macro's pattern list. Overlapping keys can both match:
        /// text containing "PowerShell" also contains "Shell", so both descriptions are reported.
        /// </summary>
        private static readonly Dictionary<string, string> SuspiciousPatterns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Shell", "Shell command execution" },
            { "WScript.Shell", "Windows Script Host shell access" },
            { "CreateObject", "COM object creation" },
            { "GetObject", "COM object access" },
            { "Environ", "Environment variable access" },
            { "Kill", "File deletion command" },
            { "FileCopy", "File copy operation" },
            { "Open ", "File I/O operation" },
            { "Write #", "File write operation" },
            { "XMLHTTP", "HTTP request capability" },
            { "WinHttp", "HTTP request capability" },
            { "URLDownloadToFile", "File download from URL" },
            { "Net.WebClient", ".NET web client usage" },
            { "DownloadFile", "File download capability" },
            { "DownloadString", "String download capability" },
            { "PowerShell", "PowerShell invocation" },
            { "Cmd.exe", "Command prompt invocation" },
            { "RegWrite", "Registry write operation" },
            { "RegRead", "Registry read operation" },
            { "RegDelete", "Registry delete operation" },
            { "CallByName", "Dynamic function invocation" },
            { "MacScript", "Mac script execution" },
            { "Lib \"kernel32\"", "Kernel32 API access" },
            { "Lib \"user32\"", "User32 API access" },
            { "Lib \"advapi32\"", "Advapi32 API access" },
            { "VirtualAlloc", "Memory allocation API" },
            { "RtlMoveMemory", "Memory copy API" },
            { "CreateThread", "Thread creation API" },
            { "WriteProcessMemory", "Process memory write" },
            { "ShellExecute", "Shell execute API" },
            { "Application.StartupPath", "Startup path access" },
            { "Startup", "Startup folder reference" }
        };

        /// <summary>
        /// DetectSuspiciousPatterns and CalculateRiskScore both count how many distinct indicators
        /// occur at least once. The number of occurrences of each indicator does not matter, and
        /// matching is by substring.
        /// </summary>
        private static readonly string[] ObfuscationIndicators = new[]
        {
            "Chr(", "ChrW(", "ChrB(", "Asc(", "AscW(", "StrReverse", "Replace(", "Mid(",
            "Left(", "Right(", "Join(", "Split(", "CByte(", "CLng(", "Xor", "Mod", "Not"
        };

        /// <summary>
        /// Mutable state for one extraction run. It is created in ExtractDetailed and passed to
        /// every parsing helper, so each budget and incomplete reason is file-wide and not per
        /// stream.
        /// </summary>
        private sealed class ExtractionContext
        {
            private readonly List<string> _reasons = new List<string>();

            public int DerivedBytes { get; private set; }
            public int CodeCharacters { get; private set; }
            public int ModulesAnalyzed { get; set; }
            /// <summary>
            /// Incompleteness is derived from the reason list, so a run counts as complete only
            /// while no helper has recorded a reason.
            /// </summary>
            public bool IsIncomplete { get { return _reasons.Count > 0; } }
            /// <summary>
            /// Clamped at zero. Callers use it to shrink a requested length before they allocate,
            /// so their later AddDerivedBytes call normally stays within budget.
            /// </summary>
            public int RemainingDerivedBytes { get { return Math.Max(0, MaxTotalDerivedBytes - DerivedBytes); } }
            public int RemainingCodeCharacters { get { return Math.Max(0, MaxCombinedCodeCharacters - CodeCharacters); } }
            public string IncompleteReason { get { return string.Join("; ", _reasons); } }

            public void Incomplete(string reason)
            {
                // Blank reasons are ignored. Once twelve reasons are stored, new ones are dropped,
                // so the reported text lists the earliest distinct problems in the order they were
                // met.
                if (string.IsNullOrWhiteSpace(reason) || _reasons.Count >= MaxIncompleteReasons)
                {
                    return;
                }

                // The same failure can be reported many times, for example once per module, so
                // identical text is stored once under an ordinal comparison.
                if (!_reasons.Contains(reason, StringComparer.Ordinal))
                {
                    _reasons.Add(reason);
                }
            }

            public void AddDerivedBytes(int count)
            {
                if (count <= 0)
                {
                    return;
                }

                // An overflow is not added in part: the total jumps to the cap and a reason is
                // recorded. Example: with 16,000,000 bytes used, 777,216 remain; adding 1,000,000
                // sets DerivedBytes to 16,777,216 and marks the run incomplete.
                if (count > RemainingDerivedBytes)
                {
                    DerivedBytes = MaxTotalDerivedBytes;
                    Incomplete("OLE total derived-output budget was exhausted");
                    return;
                }

                // Reached only when count fits the remaining budget, so the checked add stays at
                // or below MaxTotalDerivedBytes.
                DerivedBytes = checked(DerivedBytes + count);
            }

            public void AddCodeCharacters(int count)
            {
                if (count <= 0)
                {
                    return;
                }

                // Same rule as AddDerivedBytes, applied to trimmed VBA source characters against
                // the 2 MiB combined budget for all modules.
                if (count > RemainingCodeCharacters)
                {
                    CodeCharacters = MaxCombinedCodeCharacters;
                    Incomplete("OLE combined VBA source-character budget was exhausted");
                    return;
                }

                CodeCharacters = checked(CodeCharacters + count);
            }
        }

        /// <summary>
        /// Pairs the shared context with the macros found so far. ExtractModules fills Macros, and
        /// ApplyOutcomeStatus later copies the context's status onto each macro.
        /// </summary>
        private sealed class ExtractionOutcome
        {
            public ExtractionOutcome(ExtractionContext context)
            {
                Context = context;
                Macros = new List<MacroInfo>();
            }

            public ExtractionContext Context { get; private set; }
            public List<MacroInfo> Macros { get; private set; }
        }

        private sealed class DecodeOutcome
        {
            /// <summary>
            /// Single shared instance with a zero-length Data array and IsIncomplete set.
            /// DecompressVba returns it for every early rejection.
            /// </summary>
            public static readonly DecodeOutcome Empty = new DecodeOutcome(new byte[0], isIncomplete: true);

            public DecodeOutcome(byte[] data, bool isIncomplete)
            {
                // A null array is replaced by an empty one, so callers can read Data.Length
                // without a null check.
                Data = data ?? new byte[0];
                IsIncomplete = isIncomplete;
            }

            public byte[] Data { get; private set; }
            public bool IsIncomplete { get; private set; }
        }

        /// <summary>
        /// Create a new OLE macro analyzer
        /// </summary>
        public OleMacroAnalyzer()
        {
            _maxFileSizeBytes = DefaultMaxInputBytes;
        }

        /// <summary>
        /// Creates an analyzer with an explicit caller-owned byte ceiling.
        /// The value is interpreted as megabytes and must be in the range 1..256.
        /// </summary>
        public OleMacroAnalyzer(int maxFileSizeMb)
        {
            // Values outside 1..256 throw rather than clamp, so a bad configuration surfaces when
            // the analyzer is built.
            if (maxFileSizeMb < 1 || maxFileSizeMb > MaximumConfiguredMegabytes)
            {
                throw new ArgumentOutOfRangeException("maxFileSizeMb");
            }

            // Megabytes become bytes; for example 10 gives 10 * 1024 * 1024 = 10,485,760.
            _maxFileSizeBytes = checked(maxFileSizeMb * 1024 * 1024);
        }

        /// <summary>
        /// Analyze an OLE file and extract all macros
        /// </summary>
        /// <param name="filePath">Path to the OLE file</param>
        /// <returns>MacroInfo containing extracted and analyzed macro code</returns>
        public MacroInfo AnalyzeFile(string filePath)
        {
            // Every early failure in this method returns a MacroInfo marked incomplete with zero
            // modules and bytes, not an exception, so callers always get a result object.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return CreateIncompleteMacro("OLE input path is empty", 0, 0);
            }

            try
            {
                if (!File.Exists(filePath))
                {
                    return CreateIncompleteMacro("OLE input file does not exist", 0, 0);
                }

                // Throws InvalidDataException for any reparse point on the path. The catch filter
                // below turns that into an incomplete result whose reason ends with the exception
                // type name.
                RejectReparsePoints(filePath);
                var attributes = File.GetAttributes(filePath);
                // A second check on the final path itself: directories, devices and reparse points
                // are refused before the file is opened.
                if ((attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
                {
                    return CreateIncompleteMacro("OLE input must be a regular, non-reparse file", 0, 0);
                }

                byte[] oleData;
                using (var stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    64 * 1024,
                    FileOptions.SequentialScan))
                {
                    // The length is checked before allocating, so the array can never exceed the
                    // configured ceiling and the cast to int below cannot overflow.
                    long declaredLength = stream.Length;
                    if (declaredLength < 0 || declaredLength > _maxFileSizeBytes)
                    {
                        return CreateIncompleteMacro(
                            "OLE input exceeds the configured exact-read limit of " + _maxFileSizeBytes.ToString() + " bytes",
                            0,
                            0);
                    }

                    oleData = new byte[(int)declaredLength];
                    int totalRead = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full. A zero return before that means the file shrank while it was
                    // being read.
                    while (totalRead < oleData.Length)
                    {
                        int read = stream.Read(oleData, totalRead, oleData.Length - totalRead);
                        if (read <= 0)
                        {
                            return CreateIncompleteMacro("OLE input became truncated during the exact read", 0, 0);
                        }

                        totalRead += read;
                    }

                    // One extra ReadByte must hit end of file and the length must be unchanged;
                    // otherwise the file grew or changed during the read and the bytes are not
                    // analyzed.
                    if (stream.ReadByte() != -1 || stream.Length != declaredLength)
                    {
                        return CreateIncompleteMacro("OLE input changed during the exact read", 0, 0);
                    }
                }

                // Combine merges all module results into one MacroInfo; the in-memory checks are
                // repeated inside ExtractDetailed.
                return Combine(ExtractDetailed(oleData));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is SecurityException || ex is NotSupportedException || ex is ArgumentException
                || ex is InvalidDataException)
            {
                // Only the filtered exception types are converted to an incomplete result; any
                // other exception propagates to the caller.
                return CreateIncompleteMacro("OLE input could not be read exactly: " + ex.GetType().Name, 0, 0);
            }
        }

        /// <summary>
        /// Extract all macro code from embedded OLE data
        /// </summary>
        /// <param name="oleData">OLE file binary data</param>
        /// <returns>List of extracted macros</returns>
        public List<MacroInfo> ExtractMacros(byte[] oleData)
        {
            // Unlike AnalyzeFile, this keeps one MacroInfo per module. Status is applied again
            // here, which is harmless because ApplyOutcomeStatus only copies context values.
            ExtractionOutcome outcome = ExtractDetailed(oleData);
            ApplyOutcomeStatus(outcome);
            // A placeholder carrying the reasons is added only when nothing was extracted and
            // something failed. A well-formed file with no VBA storage returns an empty list.
            if (outcome.Macros.Count == 0 && outcome.Context.IsIncomplete)
            {
                outcome.Macros.Add(CreateIncompleteMacro(
                    outcome.Context.IncompleteReason,
                    outcome.Context.ModulesAnalyzed,
                    outcome.Context.DerivedBytes));
            }

            return outcome.Macros;
        }

        /// <summary>
        /// Runs the parse pipeline over one byte array. Each stage returns early with the outcome
        /// so far once a stage it depends on has failed, and the stage has already recorded why.
        /// </summary>
        private ExtractionOutcome ExtractDetailed(byte[] oleData)
        {
            var context = new ExtractionContext();
            var outcome = new ExtractionOutcome(context);

            try
            {
                if (oleData == null)
                {
                    context.Incomplete("OLE input is null");
                    return outcome;
                }

                // Enforced here as well as in AnalyzeFile, because ExtractMacros passes
                // caller-supplied arrays straight in.
                if (oleData.Length > _maxFileSizeBytes)
                {
                    context.Incomplete("OLE input exceeds the configured exact-read limit");
                    return outcome;
                }

                // Every header field is read from the first 512 bytes, so shorter input is
                // rejected before any BitConverter call.
                if (oleData.Length < 512)
                {
                    context.Incomplete("OLE input is shorter than the 512-byte compound-file header");
                    return outcome;
                }

                if (!CheckMagicBytes(oleData))
                {
                    context.Incomplete("OLE compound-file magic is invalid");
                    return outcome;
                }

                // ParseHeader records its own reason on failure, so no extra reason is added when
                // IsValid is false.
                OleHeader header = ParseHeader(oleData, context);
                if (!header.IsValid)
                {
                    return outcome;
                }

                // The header stores shifts, not sizes: version 3 uses shift 9, giving 512-byte
                // sectors; version 4 uses 12, giving 4096. The mini shift is always 6, giving
                // 64-byte mini sectors.
                int sectorSize = 1 << header.SectorSize;
                int miniSectorSize = 1 << header.MiniSectorSize;
                // A null FAT means the FAT sector list could not be built in full; BuildFat has
                // already recorded why.
                int[] fat = BuildFat(oleData, header, sectorSize, context);
                if (fat == null)
                {
                    return outcome;
                }

                // An empty list is the only directory failure that stops the run here; partial
                // directories are still searched.
                List<DirectoryEntry> directories = ParseDirectories(oleData, header, fat, sectorSize, context);
                if (directories.Count == 0)
                {
                    context.Incomplete("OLE directory stream is empty or unreadable");
                    return outcome;
                }

                // The mini-FAT and mini stream may both come back empty; only streams below the
                // mini-stream cutoff need them, and ReadStream reports that case when it arises.
                int[] miniFat = BuildMiniFat(oleData, header, fat, sectorSize, context);
                byte[] miniStream = BuildMiniStream(oleData, directories, header, fat, sectorSize, context);

                // The first storage named VBA wins, compared case-insensitively; a storage named
                // Macros is tried only when no VBA storage exists.
                int vbaIndex = FindStorage(directories, "VBA");
                if (vbaIndex < 0)
                {
                    vbaIndex = FindStorage(directories, "Macros");
                }

                // No macro storage is a normal outcome, not a failure, so no reason is recorded
                // and the result stays complete with no macros.
                if (vbaIndex < 0)
                {
                    return outcome;
                }

                List<DirectoryEntry> vbaChildren = GetChildEntries(directories, vbaIndex, context);
                // The dir stream must be a stream entry (type 2) directly inside the macro
                // storage; nested storages are not searched.
                DirectoryEntry dirEntry = vbaChildren.FirstOrDefault(entry =>
                    entry.EntryType == 2 && string.Equals(entry.Name, "dir", StringComparison.OrdinalIgnoreCase));

                var moduleNames = new List<string>();
                // ParseDirStream fills this map with each module's source offset; names it does
                // not cover default to offset 0 in ExtractModules.
                var moduleOffsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (dirEntry != null)
                {
                    byte[] dirStream = ReadStream(
                        oleData,
                        dirEntry,
                        header,
                        fat,
                        sectorSize,
                        miniFat,
                        miniStream,
                        miniSectorSize,
                        MaxStreamBytes,
                        context,
                        "VBA dir stream");
                    // The dir stream is decompressed from offset 0; its decode status is not
                    // checked separately because failures are recorded in the context.
                    DecodeOutcome decodedDir = DecompressVba(dirStream, 0, context, "VBA dir stream");
                    moduleNames = ParseDirStream(decodedDir.Data, context, moduleOffsets);
                }

                // Runs when the dir stream is missing or yields no names, so modules can still be
                // found by stream name alone.
                if (moduleNames.Count == 0)
                {
                    AddFallbackModuleNames(vbaChildren, moduleNames, context);
                }

                ExtractModules(
                    oleData,
                    header,
                    fat,
                    sectorSize,
                    miniFat,
                    miniStream,
                    miniSectorSize,
                    vbaChildren,
                    moduleNames,
                    moduleOffsets,
                    outcome);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is ArithmeticException
                || ex is IOException || ex is InvalidOperationException)
            {
                // Catches index and overflow failures thrown by BitConverter, checked arithmetic
                // or collection calls on malformed data; what was already extracted stays in the
                // outcome.
                context.Incomplete("OLE analysis stopped on malformed data: " + ex.GetType().Name);
            }

            // Copies the final context status onto every macro, so reasons recorded after a module
            // was added still appear on it.
            ApplyOutcomeStatus(outcome);
            return outcome;
        }

        /// <summary>
        /// Turns each listed module name into a MacroInfo by reading its stream, decompressing from
        /// the recorded offset, and running detection and scoring. Results are appended to
        /// outcome.Macros in list order.
        /// </summary>
        private void ExtractModules(
            byte[] oleData,
            OleHeader header,
            int[] fat,
            int sectorSize,
            int[] miniFat,
            byte[] miniStream,
            int miniSectorSize,
            List<DirectoryEntry> vbaChildren,
            List<string> moduleNames,
            Dictionary<string, int> moduleOffsets,
            ExtractionOutcome outcome)
        {
            var seenModuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string moduleName in moduleNames)
            {
                // Names are compared case-insensitively, so a name repeated with different casing
                // is processed once.
                if (string.IsNullOrWhiteSpace(moduleName) || !seenModuleNames.Add(moduleName))
                {
                    continue;
                }

                // The budget is checked before each new module, so at most MaxModules streams are
                // read; the remaining names are skipped.
                if (outcome.Context.ModulesAnalyzed >= MaxModules)
                {
                    outcome.Context.Incomplete("OLE VBA module-count budget was exhausted");
                    return;
                }

                // Stream lookup is case-insensitive and restricted to type-2 entries under the
                // macro storage, matching how the dir stream was found.
                DirectoryEntry moduleEntry = vbaChildren.FirstOrDefault(entry =>
                    entry.EntryType == 2 && string.Equals(entry.Name, moduleName, StringComparison.OrdinalIgnoreCase));
                if (moduleEntry == null)
                {
                    outcome.Context.Incomplete("OLE VBA module directory entry is missing: " + LimitReasonText(moduleName));
                    continue;
                }

                // Counted before the stream is read, so ModulesAnalyzed includes modules whose
                // stream or code later turns out empty.
                outcome.Context.ModulesAnalyzed++;
                byte[] moduleData = ReadStream(
                    oleData,
                    moduleEntry,
                    header,
                    fat,
                    sectorSize,
                    miniFat,
                    miniStream,
                    miniSectorSize,
                    MaxStreamBytes,
                    outcome.Context,
                    "VBA module " + LimitReasonText(moduleName));
                // The dir stream's MODULEOFFSET says where the compressed source starts, after the
                // module's performance cache; a module without one is searched from the start.
                int sourceOffset;
                moduleOffsets.TryGetValue(moduleName, out sourceOffset);
                string vbaCode = ExtractVbaCode(moduleData, sourceOffset, outcome.Context, moduleName);
                if (string.IsNullOrWhiteSpace(vbaCode))
                {
                    continue;
                }

                // A module whose source trims to empty or whitespace never reaches here, so every
                // MacroInfo built has non-blank code.
                var macro = new MacroInfo
                {
                    Code = vbaCode,
                    StreamName = moduleName,
                    SuspiciousPatterns = DetectSuspiciousPatterns(vbaCode),
                    HasAutoExec = DetectAutoExec(vbaCode)
                };
                // Scoring reads SuspiciousPatterns and HasAutoExec, so it must run after the
                // object initializer has set them.
                macro.RiskScore = CalculateRiskScore(macro);
                outcome.Macros.Add(macro);
            }
        }

        /// <summary>
        /// Treats every remaining stream child as a module, skipping the dir stream, _VBA_PROJECT
        /// and any name starting with __SRP_. These modules have no recorded offset and are
        /// decompressed from offset 0.
        /// </summary>
        private static void AddFallbackModuleNames(List<DirectoryEntry> children, List<string> names, ExtractionContext context)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DirectoryEntry entry in children)
            {
                if (entry.EntryType != 2
                    || string.Equals(entry.Name, "dir", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.Name, "_VBA_PROJECT", StringComparison.OrdinalIgnoreCase)
                    || entry.Name.StartsWith("__SRP_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!seen.Add(entry.Name))
                {
                    continue;
                }
                // The count check follows de-duplication, so repeated names do not use up the
                // budget.
                if (names.Count >= MaxModules)
                {
                    context.Incomplete("OLE VBA fallback module-count budget was exhausted");
                    return;
                }

                names.Add(entry.Name);
            }
        }

        /// <summary>
        /// Returns a list position, which equals the directory ID because ParseDirectories also
        /// keeps unused entries; GetChildEntries depends on that match when it follows sibling and
        /// child IDs.
        /// </summary>
        private static int FindStorage(List<DirectoryEntry> directories, string name)
        {
            for (int index = 0; index < directories.Count; index++)
            {
                if (directories[index].EntryType == 1
                    && string.Equals(directories[index].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Walks the full path from its root one component at a time and throws if any existing
        /// component is a reparse point. For a path a/b/c.doc under a root, it checks a, then a/b,
        /// then a/b/c.doc; the root itself is not checked.
        /// </summary>
        private static void RejectReparsePoints(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root))
            {
                throw new InvalidDataException("OLE path has no filesystem root");
            }

            string current = root;
            string relative = fullPath.Substring(root.Length);
            string[] segments = relative.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                current = Path.Combine(current, segment);
                // Components that do not exist are skipped without error; the caller's File.Exists
                // check has already required the final file to exist.
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("reparse-point OLE paths are not accepted");
                }
            }
        }

        #region OLE Structure Parsing

        private static bool CheckMagicBytes(byte[] data)
        {
            if (data == null || data.Length < OleMagic.Length) return false;
            for (int i = 0; i < OleMagic.Length; i++)
            {
                if (data[i] != OleMagic[i]) return false;
            }
            return true;
        }

        private static OleHeader ParseHeader(byte[] data, ExtractionContext context)
        {
            var header = new OleHeader();
            if (data == null || data.Length < 512)
            {
                return FailHeader(header, context, "OLE header is truncated");
            }

            if (!CheckMagicBytes(data))
            {
                return FailHeader(header, context, "OLE header magic is invalid");
            }

            // Fixed header positions: 26 major version, 28 byte-order mark, 30 sector shift, 32
            // mini-sector shift.
            ushort byteOrder = BitConverter.ToUInt16(data, 28);
            ushort majorVersion = BitConverter.ToUInt16(data, 26);
            ushort sectorShift = BitConverter.ToUInt16(data, 30);
            ushort miniSectorShift = BitConverter.ToUInt16(data, 32);

            if (byteOrder != 0xFFFE)
            {
                return FailHeader(header, context, "OLE byte-order marker is invalid");
            }

            // Only two layouts pass: version 3 with shift 9 or version 4 with shift 12, each with
            // mini shift 6. Any other combination would make the sector arithmetic below wrong.
            if ((majorVersion != 3 && majorVersion != 4)
                || (majorVersion == 3 && sectorShift != 9)
                || (majorVersion == 4 && sectorShift != 12)
                || miniSectorShift != 6)
            {
                return FailHeader(header, context, "OLE sector exponents or version are invalid");
            }

            int sectorSize = 1 << sectorShift;
            // Matters for version 4, where the header occupies a whole 4096-byte sector even
            // though only its first 512 bytes are read.
            if (data.Length < sectorSize)
            {
                return FailHeader(header, context, "OLE file is shorter than its declared header sector");
            }

            // Sector N starts at byte (N + 1) * sectorSize, because the header fills sector slot
            // zero. Example: 1,536 bytes with 512-byte sectors gives 3 - 1 = 2 addressable
            // sectors, numbered 0 and 1.
            int addressableSectors = (data.Length / sectorSize) - 1;
            if (addressableSectors < 1)
            {
                return FailHeader(header, context, "OLE file declares no addressable sectors");
            }

            // A partial trailing sector is recorded but tolerated; integer division above already
            // leaves it out of addressableSectors, so it is never read.
            if (data.Length % sectorSize != 0)
            {
                context.Incomplete("OLE file has a truncated trailing sector");
            }

            // Remaining header fields: 40 directory-sector count, 44 FAT-sector count, 48 first
            // directory sector, 56 mini-stream cutoff, 60 and 64 mini-FAT start and count, 68 and
            // 72 DIFAT start and count.
            int directoryCount = BitConverter.ToInt32(data, 40);
            int fatCount = BitConverter.ToInt32(data, 44);
            int directoryStart = BitConverter.ToInt32(data, 48);
            int miniStreamCutoff = BitConverter.ToInt32(data, 56);
            int miniFatStart = BitConverter.ToInt32(data, 60);
            int miniFatCount = BitConverter.ToInt32(data, 64);
            int difatStart = BitConverter.ToInt32(data, 68);
            int difatCount = BitConverter.ToInt32(data, 72);

            // Counts are bounded both by parser budgets and by the number of sectors the file
            // really holds; at least one FAT sector is required.
            if (directoryCount < 0 || fatCount < 1 || fatCount > MaxFatSectors
                || fatCount > addressableSectors || miniFatCount < 0 || miniFatCount > addressableSectors
                || difatCount < 0 || difatCount > MaxDifatSectors || difatCount > addressableSectors)
            {
                return FailHeader(header, context, "OLE sector counts exceed strict file and parser budgets");
            }

            // Computed in long so a large count cannot overflow. With 512-byte sectors the 2 MiB
            // limit allows at most 4,096 mini-FAT sectors.
            if (((long)miniFatCount * (long)sectorSize) > MaxMiniFatBytes)
            {
                return FailHeader(header, context, "OLE mini-FAT exceeds the strict derived-output budget");
            }

            // Version 3 files must declare zero directory sectors; version 4 files may declare a
            // count but no more than the file holds.
            if ((majorVersion == 3 && directoryCount != 0)
                || (majorVersion == 4 && directoryCount > addressableSectors))
            {
                return FailHeader(header, context, "OLE directory-sector count is inconsistent with the major version");
            }

            // Mini-FAT and DIFAT start sectors are checked only when their counts say those
            // structures exist; the directory start is always checked.
            if (!IsDataSector(directoryStart, addressableSectors)
                || (miniFatCount > 0 && !IsDataSector(miniFatStart, addressableSectors))
                || (difatCount > 0 && !IsDataSector(difatStart, addressableSectors)))
            {
                return FailHeader(header, context, "OLE header contains an out-of-range start sector");
            }

            // The cutoff must be exactly 4096; ReadStream uses it to choose between the mini
            // stream and regular sectors.
            if (miniStreamCutoff != 4096)
            {
                return FailHeader(header, context, "OLE mini-stream cutoff is invalid");
            }

            header.MajorVersion = majorVersion;
            header.SectorSize = sectorShift;
            header.MiniSectorSize = miniSectorShift;
            header.FatSectorCount = fatCount;
            header.DirectoryStartSector = directoryStart;
            header.MiniFatStartSector = miniFatStart;
            header.MiniFatSectorCount = miniFatCount;
            header.DifatStartSector = difatStart;
            header.DifatSectorCount = difatCount;
            header.MiniStreamCutoff = miniStreamCutoff;
            header.TotalSectors = addressableSectors;
            // Loads the DIFAT entries stored in the header from offset 76 onward, four bytes each;
            // BuildFat reads these before it follows any DIFAT sector chain.
            for (int i = 0; i < header.Difat.Length; i++)
            {
                header.Difat[i] = BitConverter.ToInt32(data, 76 + (i * 4));
            }

            header.IsValid = true;
            // A header can be valid yet incomplete, for example with a truncated trailing sector,
            // so the context status is copied as it stands.
            header.IsIncomplete = context.IsIncomplete;
            header.IncompleteReason = context.IncompleteReason;
            return header;
        }

        /// <summary>
        /// Records the reason in the shared context and returns the header marked invalid, so
        /// ExtractDetailed stops at its IsValid check.
        /// </summary>
        private static OleHeader FailHeader(OleHeader header, ExtractionContext context, string reason)
        {
            context.Incomplete(reason);
            header.IsValid = false;
            header.IsIncomplete = true;
            header.IncompleteReason = context.IncompleteReason;
            return header;
        }

        /// <summary>
        /// Gathers the FAT sector numbers from the header DIFAT, then from the DIFAT sector chain,
        /// until FatSectorCount are found. It then concatenates those sectors into one link table
        /// of TotalSectors entries. An invalid, duplicate or missing FAT sector returns null; a bad
        /// link only downgrades that link.
        /// </summary>
        private static int[] BuildFat(byte[] data, OleHeader header, int sectorSize, ExtractionContext context)
        {
            var fatSectors = new List<int>(Math.Min(header.FatSectorCount, MaxFatSectors));
            var seen = new HashSet<int>();

            // FreeSector entries are skipped, not treated as the end, so the list keeps filling
            // from later slots and then from the DIFAT chain.
            for (int i = 0; i < header.Difat.Length && fatSectors.Count < header.FatSectorCount; i++)
            {
                int sector = header.Difat[i];
                if (sector == FreeSector)
                {
                    continue;
                }

                if (!IsDataSector(sector, header.TotalSectors))
                {
                    context.Incomplete("OLE DIFAT contains an out-of-range FAT sector");
                    return null;
                }

                if (!seen.Add(sector))
                {
                    context.Incomplete("OLE DIFAT contains a duplicate FAT sector");
                    return null;
                }

                fatSectors.Add(sector);
            }

            int difatSector = header.DifatStartSector;
            // The last four-byte slot of each DIFAT sector links to the next DIFAT sector, so a
            // 512-byte sector holds 512 / 4 - 1 = 127 FAT sector numbers.
            int entriesPerDifatSector = (sectorSize / 4) - 1;
            var visitedDifat = new HashSet<int>();
            int difatSectorsRead = 0;
            for (;
                difatSectorsRead < header.DifatSectorCount && fatSectors.Count < header.FatSectorCount;
                difatSectorsRead++)
            {
                if (!IsDataSector(difatSector, header.TotalSectors))
                {
                    context.Incomplete("OLE DIFAT chain ended before all declared sectors were read");
                    return null;
                }

                if (!visitedDifat.Add(difatSector))
                {
                    context.Incomplete("OLE DIFAT chain contains a cycle");
                    return null;
                }

                // Hit only when the declared DIFAT count exceeds MaxDifatSectors; ParseHeader
                // already enforces that limit, so this is a second guard.
                if (visitedDifat.Count > MaxDifatSectors)
                {
                    context.Incomplete("OLE DIFAT chain exceeded its sector budget");
                    return null;
                }

                int offset = SectorOffset(difatSector, sectorSize, data.Length, context, "DIFAT");
                if (offset < 0)
                {
                    return null;
                }

                for (int i = 0; i < entriesPerDifatSector && fatSectors.Count < header.FatSectorCount; i++)
                {
                    int sector = BitConverter.ToInt32(data, offset + (i * 4));
                    if (sector == FreeSector)
                    {
                        continue;
                    }

                    if (!IsDataSector(sector, header.TotalSectors) || !seen.Add(sector))
                    {
                        context.Incomplete("OLE DIFAT contains an invalid or duplicate FAT sector");
                        return null;
                    }

                    fatSectors.Add(sector);
                }

                // Read after the sector's entries; the next pass validates it as a data sector
                // before it is used.
                difatSector = BitConverter.ToInt32(data, offset + (entriesPerDifatSector * 4));
            }

            // Every declared FAT sector must be found, or some links would be missing and chains
            // could be followed through unset entries.
            if (fatSectors.Count != header.FatSectorCount)
            {
                context.Incomplete("OLE FAT sector list is shorter than its declared count");
                return null;
            }

            // A DIFAT chain that stopped early once enough FAT sectors were found is tolerated and
            // only recorded as incomplete.
            if (header.DifatSectorCount > 0 && difatSectorsRead < header.DifatSectorCount)
            {
                context.Incomplete("OLE DIFAT declared count is inconsistent with its chain");
            }

            // Sized to the addressable sectors, not to the FAT's full capacity. Entries with no
            // backing FAT entry stay FreeSector, so a chain that reaches them stops as invalid.
            var fat = new int[header.TotalSectors];
            for (int i = 0; i < fat.Length; i++)
            {
                fat[i] = FreeSector;
            }

            int fatIndex = 0;
            int entriesPerSector = sectorSize / 4;
            foreach (int fatSector in fatSectors)
            {
                int offset = SectorOffset(fatSector, sectorSize, data.Length, context, "FAT");
                if (offset < 0)
                {
                    return null;
                }

                // A 512-byte FAT sector holds 128 links; entries past TotalSectors, such as
                // padding in the last FAT sector, are ignored.
                for (int i = 0; i < entriesPerSector && fatIndex < fat.Length; i++, fatIndex++)
                {
                    int value = BitConverter.ToInt32(data, offset + (i * 4));
                    // Links must be one of the four markers or a real sector index. Anything else
                    // is replaced by EndOfChain, so a chain through it ends there instead of
                    // jumping outside the file.
                    if (value < -4 || value >= header.TotalSectors)
                    {
                        context.Incomplete("OLE FAT contains an out-of-range sector link");
                        value = EndOfChain;
                    }

                    fat[fatIndex] = value;
                }
            }

            return fat;
        }

        /// <summary>
        /// Reads the whole directory chain and decodes one 128-byte entry at a time. Every entry is
        /// kept, including unused ones, so list positions stay equal to directory IDs. Bad names,
        /// types or sizes are recorded but the entry is still added.
        /// </summary>
        private static List<DirectoryEntry> ParseDirectories(
            byte[] data,
            OleHeader header,
            int[] fat,
            int sectorSize,
            ExtractionContext context)
        {
            // A declared size of -1 means read until EndOfChain, bounded by the 2 MiB cap, since
            // the directory's length is not stored anywhere.
            byte[] directoryData = ReadSectorChain(
                data,
                header.DirectoryStartSector,
                fat,
                sectorSize,
                declaredSize: -1,
                cap: MaxDirectoryBytes,
                context,
                "OLE directory chain");
            var directories = new List<DirectoryEntry>();

            if (directoryData.Length == 0)
            {
                return directories;
            }

            // A trailing partial entry is recorded and left out by the division below.
            if (directoryData.Length % 128 != 0)
            {
                context.Incomplete("OLE directory stream ends with a partial entry");
            }

            int entryCount = directoryData.Length / 128;
            int parsedEntries = Math.Min(entryCount, MaxDirectoryEntries);
            if (entryCount > MaxDirectoryEntries)
            {
                context.Incomplete("OLE directory-entry budget was exhausted");
            }

            directories.Capacity = parsedEntries;
            for (int i = 0; i < parsedEntries; i++)
            {
                int offset = checked(i * 128);
                // Fixed entry layout: name bytes from offset 0, name length at 64, type at 66,
                // left, right and child IDs at 68, 72 and 76, start sector at 116, size at 120.
                byte entryType = directoryData[offset + 66];
                var entry = new DirectoryEntry
                {
                    EntryType = entryType,
                    LeftSiblingId = BitConverter.ToInt32(directoryData, offset + 68),
                    RightSiblingId = BitConverter.ToInt32(directoryData, offset + 72),
                    ChildId = BitConverter.ToInt32(directoryData, offset + 76),
                    StartSector = BitConverter.ToInt32(directoryData, offset + 116),
                    Size = 0
                };

                // Unused entries keep their slot so later IDs still index correctly, but their
                // links are reset so tree walks do not follow any data they might hold.
                if (entryType == 0)
                {
                    entry.LeftSiblingId = -1;
                    entry.RightSiblingId = -1;
                    entry.ChildId = -1;
                    entry.StartSector = -2;
                    directories.Add(entry);
                    continue;
                }

                // Unknown types are recorded but still added; FindStorage and the module lookups
                // only ever match types 1, 2 or 5.
                if (entryType != 1 && entryType != 2 && entryType != 5)
                {
                    context.Incomplete("OLE directory contains an unsupported entry type");
                }

                // The length is in bytes and includes a two-byte null terminator; "VBA" is stored
                // as 8, and 8 - 2 = 6 bytes decode to three UTF-16 characters.
                int nameLength = BitConverter.ToUInt16(directoryData, offset + 64);
                if (nameLength < 2 || nameLength > 64 || (nameLength & 1) != 0)
                {
                    context.Incomplete("OLE directory contains an invalid name length");
                    entry.Name = string.Empty;
                }
                else
                {
                    // A missing terminator is recorded, but the name is still decoded from the
                    // declared length.
                    if (directoryData[offset + nameLength - 2] != 0 || directoryData[offset + nameLength - 1] != 0)
                    {
                        context.Incomplete("OLE directory name lacks its UTF-16 terminator");
                    }

                    entry.Name = Encoding.Unicode.GetString(directoryData, offset, nameLength - 2);
                }

                long size = BitConverter.ToInt64(directoryData, offset + 120);
                // Version 3 stream sizes use only the low 32 bits; the high half is ignored after
                // being checked, so a size can never be read as negative here.
                if (header.MajorVersion == 3 && entryType == 2)
                {
                    if ((size >> 32) != 0)
                    {
                        context.Incomplete("OLE version-3 stream uses nonzero high size bits");
                    }

                    size = (uint)BitConverter.ToInt32(directoryData, offset + 120);
                }

                if (size < 0)
                {
                    context.Incomplete("OLE directory contains a negative stream size");
                    size = 0;
                }

                entry.Size = size;
                directories.Add(entry);
            }

            return directories;
        }

        /// <summary>
        /// Collects the entries directly inside one storage by walking the sibling tree that starts
        /// at the storage's child ID. Children of nested storages are not followed. Bad IDs and
        /// cycles are recorded and skipped, so a damaged tree still yields the nodes that can be
        /// reached.
        /// </summary>
        private static List<DirectoryEntry> GetChildEntries(List<DirectoryEntry> allEntries, int parentIndex, ExtractionContext context)
        {
            var children = new List<DirectoryEntry>();
            if (parentIndex < 0 || parentIndex >= allEntries.Count)
            {
                context.Incomplete("OLE parent directory ID is out of range");
                return children;
            }

            int rootChild = allEntries[parentIndex].ChildId;
            // A storage whose child ID is -1 has no members, and that is not an error.
            if (rootChild == -1)
            {
                return children;
            }

            var stack = new Stack<int>();
            var seen = new HashSet<int>();
            stack.Push(rootChild);
            while (stack.Count > 0)
            {
                int current = stack.Pop();
                // Sibling IDs of -1 are never pushed, so only other out-of-range IDs reach this
                // check.
                if (current < 0 || current >= allEntries.Count)
                {
                    context.Incomplete("OLE directory tree contains an out-of-range node ID");
                    continue;
                }

                if (!seen.Add(current))
                {
                    context.Incomplete("OLE directory tree contains a cycle");
                    continue;
                }

                if (seen.Count > MaxTreeNodes)
                {
                    context.Incomplete("OLE directory-tree node budget was exhausted");
                    break;
                }

                DirectoryEntry entry = allEntries[current];
                // Unused entries are walked through but not returned, so a tree that passes
                // through them still reaches their siblings.
                if (entry.EntryType != 0)
                {
                    children.Add(entry);
                }

                // Right is pushed before left so left is popped first: a node, then its left
                // subtree, then its right subtree.
                if (entry.RightSiblingId != -1) stack.Push(entry.RightSiblingId);
                if (entry.LeftSiblingId != -1) stack.Push(entry.LeftSiblingId);
            }

            return children;
        }

        /// <summary>
        /// Loads the mini-FAT, one int per 64-byte mini sector, from its regular-sector chain. A
        /// zero count gives an empty table, which ReadStream treats as missing when a small stream
        /// needs it.
        /// </summary>
        private static int[] BuildMiniFat(byte[] data, OleHeader header, int[] fat, int sectorSize, ExtractionContext context)
        {
            if (header.MiniFatSectorCount == 0)
            {
                return new int[0];
            }

            // Cannot overflow in practice: ParseHeader limited miniFatCount times sectorSize to 2
            // MiB.
            int declaredSize = checked(header.MiniFatSectorCount * sectorSize);
            byte[] miniFatData = ReadSectorChain(
                data,
                header.MiniFatStartSector,
                fat,
                sectorSize,
                declaredSize,
                MaxMiniFatBytes,
                context,
                "OLE mini-FAT chain");
            int count = miniFatData.Length / 4;
            var result = new int[count];
            for (int i = 0; i < count; i++)
            {
                int value = BitConverter.ToInt32(miniFatData, i * 4);
                // Only values below -4 are replaced. Oversized positive links are kept, and
                // ReadMiniChain rejects them when it follows one.
                if (value < -4)
                {
                    context.Incomplete("OLE mini-FAT contains an invalid marker");
                    value = EndOfChain;
                }
                result[i] = value;
            }

            return result;
        }

        /// <summary>
        /// The mini stream is the root entry's regular-sector chain, holding the data of all small
        /// streams. It is read once here and indexed by mini sector in ReadMiniChain.
        /// </summary>
        private static byte[] BuildMiniStream(
            byte[] data,
            List<DirectoryEntry> directories,
            OleHeader header,
            int[] fat,
            int sectorSize,
            ExtractionContext context)
        {
            // The first type-5 entry is taken as the root, wherever it sits in the directory.
            DirectoryEntry rootEntry = directories.FirstOrDefault(entry => entry.EntryType == 5);
            if (rootEntry == null)
            {
                if (header.MiniFatSectorCount > 0)
                {
                    context.Incomplete("OLE mini-FAT exists without a root mini stream");
                }

                return new byte[0];
            }

            if (rootEntry.Size == 0)
            {
                return new byte[0];
            }

            return ReadSectorChain(
                data,
                rootEntry.StartSector,
                fat,
                sectorSize,
                rootEntry.Size,
                MaxMiniStreamBytes,
                context,
                "OLE root mini stream");
        }

        /// <summary>
        /// Chooses where a stream's bytes live: type-2 entries below the mini-stream cutoff come
        /// from the mini stream, and all others from regular sectors. Both paths honour cap and the
        /// shared derived-byte budget.
        /// </summary>
        private static byte[] ReadStream(
            byte[] data,
            DirectoryEntry entry,
            OleHeader header,
            int[] fat,
            int sectorSize,
            int[] miniFat,
            byte[] miniStream,
            int miniSectorSize,
            int cap,
            ExtractionContext context,
            string purpose)
        {
            if (entry.Size < 0)
            {
                context.Incomplete(purpose + " has a negative declared size");
                return new byte[0];
            }

            // With the 4096 cutoff, a 3,000-byte stream is read from 64-byte mini sectors and a
            // 5,000-byte stream from regular sectors.
            if (entry.Size < header.MiniStreamCutoff && entry.EntryType == 2)
            {
                if (entry.Size == 0)
                {
                    return new byte[0];
                }

                if (miniFat == null || miniFat.Length == 0 || miniStream == null || miniStream.Length == 0)
                {
                    context.Incomplete(purpose + " requires a missing mini-stream allocation table");
                    return new byte[0];
                }

                return ReadMiniChain(
                    entry.StartSector,
                    entry.Size,
                    miniFat,
                    miniStream,
                    miniSectorSize,
                    cap,
                    context,
                    purpose);
            }

            return ReadSectorChain(data, entry.StartSector, fat, sectorSize, entry.Size, cap, context, purpose);
        }

        /// <summary>
        /// Follows a FAT chain from startSector and copies whole sectors into a buffer of the
        /// requested length. A positive declaredSize is the exact stream length; a negative one
        /// means read until EndOfChain up to cap. Stops early on invalid links, cycles, budget or
        /// bounds, records why, and returns only the bytes written.
        /// </summary>
        private static byte[] ReadSectorChain(
            byte[] data,
            int startSector,
            int[] fat,
            int sectorSize,
            long declaredSize,
            int cap,
            ExtractionContext context,
            string purpose)
        {
            if (declaredSize == 0)
            {
                return new byte[0];
            }

            if (cap < 0)
            {
                context.Incomplete(purpose + " has an invalid output cap");
                return new byte[0];
            }

            // The requested length is clamped first to cap and then to the run's remaining derived
            // budget, so the buffer is never larger than either.
            long requested = declaredSize < 0 ? cap : declaredSize;
            if (requested > cap)
            {
                context.Incomplete(purpose + " exceeds its " + cap + "-byte output cap");
                requested = cap;
            }

            int remainingDerived = context.RemainingDerivedBytes;
            if (requested > remainingDerived)
            {
                context.Incomplete(purpose + " exceeds the total derived-output budget");
                requested = remainingDerived;
            }

            int length = (int)Math.Max(0L, requested);
            if (length == 0)
            {
                return new byte[0];
            }

            // The start is checked against the FAT length, which equals the addressable sector
            // count.
            if (!IsDataSector(startSector, fat.Length))
            {
                context.Incomplete(purpose + " starts at an invalid sector");
                return new byte[0];
            }

            var buffer = new byte[length];
            var visited = new HashSet<int>();
            int current = startSector;
            int written = 0;
            // The step limit is one more than the sectors the length needs; a 1,000-byte read over
            // 512-byte sectors needs 2 sectors, giving a limit of 3.
            int maxSectors = Math.Min(MaxChainSectors, checked((length + sectorSize - 1) / sectorSize + 1));
            bool reachedEnd = false;

            while (written < length)
            {
                if (!IsDataSector(current, fat.Length))
                {
                    context.Incomplete(purpose + " is truncated before its declared output length");
                    break;
                }

                if (!visited.Add(current))
                {
                    context.Incomplete(purpose + " contains a sector-chain cycle");
                    break;
                }

                if (visited.Count > maxSectors)
                {
                    context.Incomplete(purpose + " exhausted its sector-chain budget");
                    break;
                }

                // A negative offset means the sector lies past the end of the data; SectorOffset
                // has already recorded the reason.
                int offset = SectorOffset(current, sectorSize, data.Length, context, purpose);
                if (offset < 0)
                {
                    break;
                }

                // The last sector is copied only up to the requested length, so a stream of 1,000
                // bytes takes 512 from its first sector and 488 from its second.
                int count = Math.Min(sectorSize, length - written);
                Buffer.BlockCopy(data, offset, buffer, written, count);
                written += count;

                // The link is read after copying so the end-of-chain state can be recorded when
                // the buffer fills exactly.
                int next = fat[current];
                if (written >= length)
                {
                    reachedEnd = next == EndOfChain;
                    break;
                }

                // For a read with a known size an early end is a truncation; for a read with no
                // declared size it is the normal finish.
                if (next == EndOfChain)
                {
                    reachedEnd = true;
                    if (declaredSize < 0)
                    {
                        break;
                    }

                    context.Incomplete(purpose + " ended before its declared output length");
                    break;
                }

                if (next == FreeSector || next == FatSector || next == DifatSector)
                {
                    context.Incomplete(purpose + " encountered an invalid sector-chain marker");
                    break;
                }

                current = next;
            }

            // A read with no declared size that filled its cap without meeting EndOfChain has more
            // data than was kept.
            if (declaredSize < 0 && written == length && !reachedEnd)
            {
                context.Incomplete(purpose + " exceeded its bounded chain-output budget");
            }

            // Only the bytes actually copied are charged, not the buffer's length.
            context.AddDerivedBytes(written);
            return TrimBuffer(buffer, written);
        }

        /// <summary>
        /// Same walk as ReadSectorChain, but over the mini-FAT and the mini stream in memory. Mini
        /// sector N is bytes N * 64 to N * 64 + 63 of the mini stream. A positive declared size is
        /// required here.
        /// </summary>
        private static byte[] ReadMiniChain(
            int startMiniSector,
            long declaredSize,
            int[] miniFat,
            byte[] miniStream,
            int miniSectorSize,
            int cap,
            ExtractionContext context,
            string purpose)
        {
            if (declaredSize == 0)
            {
                return new byte[0];
            }

            long requested = declaredSize;
            if (requested > cap)
            {
                context.Incomplete(purpose + " exceeds its " + cap + "-byte mini-stream cap");
                requested = cap;
            }

            if (requested > context.RemainingDerivedBytes)
            {
                context.Incomplete(purpose + " exceeds the total derived-output budget");
                requested = context.RemainingDerivedBytes;
            }

            int length = (int)Math.Max(0L, requested);
            if (length == 0)
            {
                return new byte[0];
            }

            var buffer = new byte[length];
            var visited = new HashSet<int>();
            int current = startMiniSector;
            int written = 0;
            int maxSectors = Math.Min(MaxChainSectors, checked((length + miniSectorSize - 1) / miniSectorSize + 1));

            while (written < length)
            {
                if (current < 0 || current >= miniFat.Length)
                {
                    context.Incomplete(purpose + " contains an out-of-range mini-sector link");
                    break;
                }

                if (!visited.Add(current))
                {
                    context.Incomplete(purpose + " contains a mini-sector-chain cycle");
                    break;
                }

                if (visited.Count > maxSectors)
                {
                    context.Incomplete(purpose + " exhausted its mini-sector-chain budget");
                    break;
                }

                // A link must point to a whole mini sector inside the bounded mini stream; mini
                // sector 10 needs bytes 640 to 703.
                long offset64 = checked((long)current * miniSectorSize);
                if (offset64 < 0 || offset64 + miniSectorSize > miniStream.Length)
                {
                    context.Incomplete(purpose + " points beyond the bounded root mini stream");
                    break;
                }

                int offset = (int)offset64;
                int count = Math.Min(miniSectorSize, length - written);
                Buffer.BlockCopy(miniStream, offset, buffer, written, count);
                written += count;

                // Stops as soon as the length is reached, without checking that the next link is
                // EndOfChain.
                if (written >= length)
                {
                    break;
                }

                int next = miniFat[current];
                if (next == EndOfChain)
                {
                    context.Incomplete(purpose + " mini-sector chain ended before its declared length");
                    break;
                }

                if (next < 0)
                {
                    context.Incomplete(purpose + " encountered an invalid mini-sector marker");
                    break;
                }

                current = next;
            }

            context.AddDerivedBytes(written);
            return TrimBuffer(buffer, written);
        }

        /// <summary>
        /// Maps a sector index to its byte offset, skipping the header slot: sector 3 with 512-byte
        /// sectors starts at 4 * 512 = 2048. Returns -1 and records a reason unless the whole
        /// sector lies inside the data.
        /// </summary>
        private static int SectorOffset(int sector, int sectorSize, int dataLength, ExtractionContext context, string purpose)
        {
            if (sector < 0)
            {
                context.Incomplete(purpose + " references a negative sector");
                return -1;
            }

            long offset = checked((sector + 1L) * sectorSize);
            if (offset < 0 || offset + sectorSize > dataLength || offset > int.MaxValue)
            {
                context.Incomplete(purpose + " references a truncated or out-of-range sector");
                return -1;
            }

            return (int)offset;
        }

        /// <summary>
        /// Callers pass TotalSectors or fat.Length, which are equal, so markers and indexes past
        /// the file both fail.
        /// </summary>
        private static bool IsDataSector(int sector, int totalSectors)
        {
            return sector >= 0 && sector < totalSectors;
        }

        /// <summary>
        /// Returns the same array when it is full, and a shorter copy when a read stopped early.
        /// </summary>
        private static byte[] TrimBuffer(byte[] buffer, int length)
        {
            if (length <= 0)
            {
                return new byte[0];
            }

            if (length == buffer.Length)
            {
                return buffer;
            }

            var trimmed = new byte[length];
            Buffer.BlockCopy(buffer, 0, trimmed, 0, length);
            return trimmed;
        }

        #endregion

        #region VBA Decompression

        /// <summary>
        /// Decompress VBA compressed data (MS-OVBA algorithm)
        /// </summary>
        private static DecodeOutcome DecompressVba(byte[] compressedData, int sourceOffset, ExtractionContext context, string purpose)
        {
            // Decompresses one container: locate the 0x01 signature, then decode chunks of at most
            // 4096 output bytes each. Output is limited to 2 MiB and to the remaining run budget.
            // A malformed chunk stops decoding, and the bytes produced so far are returned with
            // IsIncomplete set.
            if (compressedData == null || compressedData.Length == 0)
            {
                context.Incomplete(purpose + " is empty");
                return DecodeOutcome.Empty;
            }

            if (sourceOffset < 0 || sourceOffset >= compressedData.Length)
            {
                context.Incomplete(purpose + " has a source offset outside its stream");
                return DecodeOutcome.Empty;
            }

            // Decoding starts at the first 0x01 signature byte within MaxDirRecords bytes of the
            // source offset; any skipped prefix is recorded as an incomplete reason but decoding
            // still proceeds.
            int startOffset = -1;
            int searchLimit = Math.Min(compressedData.Length, sourceOffset + MaxDirRecords);
            for (int i = sourceOffset; i < searchLimit; i++)
            {
                if (compressedData[i] == 0x01)
                {
                    startOffset = i;
                    break;
                }
            }

            if (startOffset < 0)
            {
                context.Incomplete(purpose + " has no bounded VBA compression signature");
                return DecodeOutcome.Empty;
            }

            if (startOffset > sourceOffset)
            {
                context.Incomplete(purpose + " required bounded prefix recovery before VBA decompression");
            }

            // The output buffer is sized to the smaller of the per-module limit and the remaining
            // run budget, so decoding can never grow past either.
            int allowedOutput = Math.Min(MaxModuleDecompressedBytes, context.RemainingDerivedBytes);
            if (allowedOutput <= 0)
            {
                context.Incomplete(purpose + " could not reserve derived-output budget");
                return DecodeOutcome.Empty;
            }

            var result = new byte[allowedOutput];
            int resultWritten = 0;
            // Decoding starts right after the signature byte, at the first chunk header.
            int pos = startOffset + 1;
            bool incomplete = false;

            while (pos < compressedData.Length)
            {
                if (compressedData.Length - pos < 2)
                {
                    context.Incomplete(purpose + " ends with a truncated VBA chunk header");
                    incomplete = true;
                    break;
                }

                int chunkStart = pos;
                // Low 12 bits hold size minus 3, bits 12 to 14 must equal 3, and the top bit marks
                // compression. Example: 0xB123 is a compressed chunk of 0x123 + 3 = 294 bytes,
                // header included.
                ushort chunkHeader = BitConverter.ToUInt16(compressedData, pos);
                pos += 2;

                int chunkSize = (chunkHeader & 0x0FFF) + 3;
                bool isCompressed = (chunkHeader & 0x8000) != 0;

                if ((chunkHeader & 0x7000) != 0x3000 || chunkSize < 3 || chunkSize > 4098)
                {
                    context.Incomplete(purpose + " contains an invalid VBA chunk signature or size");
                    incomplete = true;
                    break;
                }

                long chunkEndLong = (long)chunkStart + chunkSize;
                if (chunkEndLong > compressedData.Length)
                {
                    context.Incomplete(purpose + " contains a truncated VBA chunk");
                    incomplete = true;
                    break;
                }

                int chunkEnd = (int)chunkEndLong;
                // The output position at the start of the chunk; copy tokens may only reach back
                // to this point, and the 4096-byte per-chunk limit is measured from it.
                int wroteInChunk = resultWritten;
                // An uncompressed chunk's bytes after its header are copied as they are, trimmed
                // to the space left in the output.
                if (!isCompressed)
                {
                    int uncompressedCount = chunkEnd - pos;
                    if (uncompressedCount > 4096)
                    {
                        context.Incomplete(purpose + " uncompressed VBA chunk exceeds 4096 bytes");
                        incomplete = true;
                        break;
                    }

                    if (uncompressedCount > result.Length - resultWritten)
                    {
                        uncompressedCount = result.Length - resultWritten;
                        context.Incomplete(purpose + " exceeded its VBA decompression output cap");
                        incomplete = true;
                    }
                    if (uncompressedCount > 0)
                    {
                        Buffer.BlockCopy(compressedData, pos, result, resultWritten, uncompressedCount);
                        resultWritten += uncompressedCount;
                    }
                    pos = chunkEnd;
                }
                else
                {
                    bool chunkFailed = false;
                    while (pos < chunkEnd && !chunkFailed)
                    {
                        // Each flag byte governs up to eight tokens, lowest bit first: a 0 bit is
                        // a literal byte, a 1 bit is a two-byte copy token.
                        byte tokenFlags = compressedData[pos++];

                        for (int i = 0; i < 8 && pos < chunkEnd; i++)
                        {
                            bool isCopyToken = (tokenFlags & (1 << i)) != 0;

                            if (!isCopyToken)
                            {
                                if (resultWritten >= result.Length || resultWritten - wroteInChunk >= 4096)
                                {
                                    context.Incomplete(purpose + " exceeded a VBA chunk or total output cap");
                                    incomplete = true;
                                    chunkFailed = true;
                                    break;
                                }

                                result[resultWritten++] = compressedData[pos++];
                            }
                            else
                            {
                                if (chunkEnd - pos < 2)
                                {
                                    context.Incomplete(purpose + " contains a truncated VBA copy token");
                                    incomplete = true;
                                    chunkFailed = true;
                                    break;
                                }

                                ushort copyToken = BitConverter.ToUInt16(compressedData, pos);
                                pos += 2;

                                // The split between length and offset bits depends on how much
                                // this chunk has produced. Example: after 100 bytes,
                                // GetLengthBitCount gives 9, so token 0x1234 gives length (0x1234
                                // & 0x1FF) + 3 = 55 and offset (0x1234 >> 9) + 1 = 10.
                                int decompressedData = resultWritten - wroteInChunk;
                                int bitCount = GetLengthBitCount(decompressedData);
                                int lengthMask = (1 << bitCount) - 1;
                                int offsetMask = (0xFFFF >> bitCount);
                                int length = (copyToken & lengthMask) + 3;
                                int offset = ((copyToken >> bitCount) & offsetMask) + 1;

                                // An offset may not reach before this chunk's first output byte.
                                if (offset > decompressedData)
                                {
                                    context.Incomplete(purpose + " contains a VBA copy token before chunk history");
                                    incomplete = true;
                                    chunkFailed = true;
                                    break;
                                }

                                for (int j = 0; j < length; j++)
                                {
                                    if (resultWritten >= result.Length
                                        || resultWritten - wroteInChunk >= 4096)
                                    {
                                        context.Incomplete(purpose + " exceeded a VBA chunk or total output cap");
                                        incomplete = true;
                                        chunkFailed = true;
                                        break;
                                    }

                                    // Copies one byte at a time so copies may overlap their
                                    // source: offset 1 with length 5 repeats the previous byte
                                    // five times.
                                    result[resultWritten] = result[resultWritten - offset];
                                    resultWritten++;
                                }
                                if (chunkFailed)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    pos = chunkEnd;
                }

                // Stops once the buffer is full, since no further chunk could be stored.
                if (resultWritten == result.Length)
                {
                    break;
                }
            }

            context.AddDerivedBytes(resultWritten);
            return new DecodeOutcome(TrimBuffer(result, resultWritten), incomplete);
        }

        /// <summary>
        /// Returns how many low bits of a copy token hold the length, from the output already
        /// produced in the current chunk. Up to 16 bytes gives 12, each doubling takes one bit
        /// away, and over 2048 bytes gives 4, leaving 12 offset bits to reach back up to 4096
        /// bytes.
        /// </summary>
        private static int GetLengthBitCount(int decompressedCurrent)
        {
            if (decompressedCurrent <= 16) return 12;
            if (decompressedCurrent <= 32) return 11;
            if (decompressedCurrent <= 64) return 10;
            if (decompressedCurrent <= 128) return 9;
            if (decompressedCurrent <= 256) return 8;
            if (decompressedCurrent <= 512) return 7;
            if (decompressedCurrent <= 1024) return 6;
            if (decompressedCurrent <= 2048) return 5;
            return 4;
        }

        #endregion

        #region VBA Module Parsing

        /// <summary>
        /// Walks the decompressed dir stream's records, each a 2-byte type, a 4-byte size and a
        /// payload. It collects module names in order and fills moduleOffsets from the offset
        /// record following each name. Parsing stops at a bad size, a truncated header or the
        /// record budget, and keeps what was found.
        /// </summary>
        private static List<string> ParseDirStream(byte[] dirData, ExtractionContext context, Dictionary<string, int> moduleOffsets)
        {
            var moduleNames = new List<string>();
            if (dirData == null || dirData.Length == 0)
            {
                return moduleNames;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int pos = 0;
            int recordsRead = 0;
            string currentModule = null;

            while (pos < dirData.Length)
            {
                recordsRead++;
                if (recordsRead > MaxDirRecords)
                {
                    context.Incomplete("OLE VBA dir-record budget was exhausted");
                    break;
                }

                if (dirData.Length - pos < 6)
                {
                    context.Incomplete("OLE VBA dir stream ends with a partial record header");
                    break;
                }

                ushort recordType = BitConverter.ToUInt16(dirData, pos);
                int recordSize = BitConverter.ToInt32(dirData, pos + 2);
                pos += 6;
                // PROJECTVERSION (0x0009) declares 4 bytes but carries 6: a 4-byte major and a
                // 2-byte minor version.
                if (recordType == 0x0009)
                {
                    recordSize = 6;
                }

                if (recordSize < 0 || recordSize > dirData.Length - pos)
                {
                    context.Incomplete("OLE VBA dir stream contains an invalid record size");
                    break;
                }

                // Record type 0x0019 carries a module name and 0x0031 the offset of that module's
                // source; every other record is skipped by its size.
                if (recordType == 0x0019)
                {
                    // Cleared before the name is checked, so an offset record after a rejected or
                    // duplicate name is ignored and the first occurrence's offset stands.
                    currentModule = null;
                    if (recordSize <= 0 || recordSize > 255)
                    {
                        context.Incomplete("OLE VBA module name exceeds its strict length budget");
                        pos += recordSize;
                        continue;
                    }

                    string moduleName = Encoding.ASCII.GetString(dirData, pos, recordSize).TrimEnd('\0');
                    // Duplicate names are matched case-insensitively and skipped, so each module
                    // is listed once.
                    if (!string.IsNullOrWhiteSpace(moduleName) && seen.Add(moduleName))
                    {
                        currentModule = moduleName;
                        if (moduleNames.Count >= MaxModules)
                        {
                            context.Incomplete("OLE VBA module-count budget was exhausted");
                            return moduleNames;
                        }

                        moduleNames.Add(moduleName);
                    }
                }
                else if (recordType == 0x0031 && recordSize == 4 && currentModule != null)
                {
                    // The latest offset record for a module overwrites any earlier one.
                    moduleOffsets[currentModule] = BitConverter.ToInt32(dirData, pos);
                }

                pos += recordSize;
            }

            return moduleNames;
        }

        /// <summary>
        /// Decompresses one module from its source offset and turns the bytes into ASCII text,
        /// limited by the per-module, combined and derived budgets. Returns an empty string when
        /// nothing could be decoded, leaving ExtractModules to skip the module.
        /// </summary>
        private static string ExtractVbaCode(byte[] moduleData, int sourceOffset, ExtractionContext context, string moduleName)
        {
            if (moduleData == null || moduleData.Length == 0)
            {
                context.Incomplete("OLE VBA module is empty: " + LimitReasonText(moduleName));
                return string.Empty;
            }

            DecodeOutcome decoded = DecompressVba(moduleData, sourceOffset, context, "VBA module " + LimitReasonText(moduleName));
            if (decoded.Data.Length == 0)
            {
                return string.Empty;
            }

            // DecompressVba has already charged the decoded bytes, so the text must also fit what
            // is left of the derived budget after that charge.
            int allowedCharacters = Math.Min(MaxModuleCodeCharacters, context.RemainingCodeCharacters);
            allowedCharacters = Math.Min(allowedCharacters, context.RemainingDerivedBytes);
            int length = Math.Min(decoded.Data.Length, allowedCharacters);
            if (length < decoded.Data.Length)
            {
                context.Incomplete("OLE VBA source exceeded its module, combined, or derived-text budget");
            }

            if (length <= 0)
            {
                context.Incomplete("OLE VBA source could not reserve bounded text output");
                return string.Empty;
            }

            // ASCII decoding maps each byte to one character, and bytes above 127 become '?'. Trim
            // drops surrounding whitespace, so the character count charged can be smaller than the
            // bytes taken.
            string code = Encoding.ASCII.GetString(decoded.Data, 0, length).Trim();
            context.AddCodeCharacters(code.Length);
            // The text copy is charged to the derived budget in addition to the decompressed bytes
            // charged earlier.
            context.AddDerivedBytes(length);
            return code;
        }

        #endregion

        #region Detection Methods

        private static List<string> DetectSuspiciousPatterns(string code)
        {
            var detected = new List<string>();

            if (string.IsNullOrEmpty(code))
            {
                return detected;
            }

            foreach (var pattern in SuspiciousPatterns)
            {
                if (code.IndexOf(pattern.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    detected.Add(pattern.Value);
                }
            }

            int obfuscationCount = 0;
            foreach (var indicator in ObfuscationIndicators)
            {
                if (code.IndexOf(indicator, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    obfuscationCount++;
                }
            }

            // Three or more distinct indicators produce the finding; three uses of one indicator
            // count only once.
            if (obfuscationCount >= 3)
            {
                detected.Add("High obfuscation detected (" + obfuscationCount + " indicators)");
            }

            // Counts every '&' and each '+' right after a double quote; the last character is
            // never examined, and more than 20 gives a finding.
            int stringConcatCount = 0;
            for (int i = 0; i < code.Length - 1; i++)
            {
                if (code[i] == '&' || (code[i] == '+' && i > 0 && code[i - 1] == '"'))
                {
                    stringConcatCount++;
                }
            }

            if (stringConcatCount > 20)
            {
                detected.Add("Excessive string concatenation (" + stringConcatCount + " operations)");
            }

            // Counting stops at 11, enough to decide the over-10 test, so the reported number is
            // at most 11.
            int chrCount = CountOccurrences(code, "Chr(", 11);

            if (chrCount > 10)
            {
                detected.Add("Excessive Chr() usage (" + chrCount + " calls)");
            }

            // "FROMBASE64" contains "BASE64", so the first test alone already decides this check.
            if (code.IndexOf("BASE64", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("FROMBASE64", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                detected.Add("Base64 encoding/decoding detected");
            }

            // Matched as exact phrases with a single space, so a Declare line with extra spacing
            // or a PtrSafe keyword between the words does not match.
            if (code.IndexOf("DECLARE FUNCTION", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("DECLARE SUB", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                detected.Add("Windows API declarations detected");
            }

            return detected;
        }

        /// <summary>
        /// Counts non-overlapping case-insensitive matches and stops early once stopAfter is
        /// reached, so long texts are not scanned in full.
        /// </summary>
        private static int CountOccurrences(string text, string value, int stopAfter)
        {
            int count = 0;
            int index = 0;
            while (index < text.Length && count < stopAfter)
            {
                index = text.IndexOf(value, index, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    break;
                }

                count++;
                index += value.Length;
            }

            return count;
        }

        /// <summary>
        /// True on the first trigger found anywhere in the text, including inside comments or
        /// longer words.
        /// </summary>
        private static bool DetectAutoExec(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }

            foreach (var trigger in AutoExecTriggers)
            {
                if (code.IndexOf(trigger, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static double CalculateRiskScore(MacroInfo macro)
        {
            double score = 0.0;

            if (macro.HasAutoExec)
            {
                score += 0.3;
            }

            score += Math.Min(macro.SuspiciousPatterns.Count * 0.1, 0.5);

            string code = macro.Code ?? string.Empty;

            // "SHELL" also matches inside "POWERSHELL", so text mentioning PowerShell alone
            // satisfies both conditions.
            if (code.IndexOf("SHELL", StringComparison.OrdinalIgnoreCase) >= 0
                && (code.IndexOf("POWERSHELL", StringComparison.OrdinalIgnoreCase) >= 0
                    || code.IndexOf("CMD", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                score += 0.15;
            }

            if (code.IndexOf("URLDOWNLOADTOFILE", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("DOWNLOADFILE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 0.15;
            }

            if (code.IndexOf("VIRTUALALLOC", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("RTLMOVEMEMORY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 0.2;
            }

            if (code.IndexOf("CREATETHREAD", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("WRITEPROCESSMEMORY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 0.2;
            }

            int obfuscationCount = 0;
            foreach (var indicator in ObfuscationIndicators)
            {
                if (code.IndexOf(indicator, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    obfuscationCount++;
                }
            }

            // Recounts the same indicators as DetectSuspiciousPatterns, so five or more distinct
            // indicators reach the 0.15 limit.
            score += Math.Min(obfuscationCount * 0.03, 0.15);

            return Math.Min(score, 1.0);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Merges all module results into one MacroInfo for AnalyzeFile. With no macros it returns
        /// an empty result carrying the context status, whether or not the run was complete.
        /// </summary>
        private static MacroInfo Combine(ExtractionOutcome outcome)
        {
            ApplyOutcomeStatus(outcome);
            if (outcome.Macros.Count == 0)
            {
                return new MacroInfo
                {
                    RiskScore = 0.0,
                    IsIncomplete = outcome.Context.IsIncomplete,
                    IncompleteReason = outcome.Context.IncompleteReason,
                    ModulesAnalyzed = outcome.Context.ModulesAnalyzed,
                    DerivedBytesAnalyzed = outcome.Context.DerivedBytes
                };
            }

            // Module sources are joined with a line of three dashes between them, in extraction
            // order.
            var code = string.Join(Environment.NewLine + "---" + Environment.NewLine, outcome.Macros.Select(m => m.Code));
            var patterns = outcome.Macros.SelectMany(m => m.SuspiciousPatterns).Distinct().ToList();
            bool hasAutoExec = outcome.Macros.Any(m => m.HasAutoExec);
            // The merged score is the highest single-module score, not a sum, so it stays within 0
            // to 1.
            double maxRiskScore = outcome.Macros.Max(m => m.RiskScore);
            // Only the first module's stream name is kept for the merged result.
            string streamName = outcome.Macros[0].StreamName;

            return new MacroInfo
            {
                Code = code,
                SuspiciousPatterns = patterns,
                HasAutoExec = hasAutoExec,
                RiskScore = maxRiskScore,
                StreamName = streamName,
                IsIncomplete = outcome.Context.IsIncomplete,
                IncompleteReason = outcome.Context.IncompleteReason,
                ModulesAnalyzed = outcome.Context.ModulesAnalyzed,
                DerivedBytesAnalyzed = outcome.Context.DerivedBytes
            };
        }

        /// <summary>
        /// Every macro gets the same file-wide status, so a failure in any module marks all of them
        /// incomplete.
        /// </summary>
        private static void ApplyOutcomeStatus(ExtractionOutcome outcome)
        {
            foreach (MacroInfo macro in outcome.Macros)
            {
                macro.IsIncomplete = outcome.Context.IsIncomplete;
                macro.IncompleteReason = outcome.Context.IncompleteReason;
                macro.ModulesAnalyzed = outcome.Context.ModulesAnalyzed;
                macro.DerivedBytesAnalyzed = outcome.Context.DerivedBytes;
            }
        }

        /// <summary>
        /// A null reason becomes an empty string, so IncompleteReason is never null on these
        /// results.
        /// </summary>
        private static MacroInfo CreateIncompleteMacro(string reason, int modules, int derivedBytes)
        {
            return new MacroInfo
            {
                RiskScore = 0.0,
                IsIncomplete = true,
                IncompleteReason = reason ?? string.Empty,
                ModulesAnalyzed = modules,
                DerivedBytesAnalyzed = derivedBytes
            };
        }

        /// <summary>
        /// Limits stream names copied into reasons to 80 characters; null or empty names become
        /// "unnamed".
        /// </summary>
        private static string LimitReasonText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "unnamed";
            }

            return value.Length <= 80 ? value : value.Substring(0, 80);
        }

        #endregion
    }
}
