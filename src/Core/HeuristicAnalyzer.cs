/*
 * Scores a file for signs of malware by adding fixed weights from independent checks into a 0–100
 * score, with one readable indicator per hit. Analyze reads the file through FileAnalysisPathGuard
 * and passes the bytes to AnalyzeBytes. If the read fails, Analyze returns a maximal-score result
 * instead of throwing. AnalyzeBytes checks whole-file entropy, then the PE headers and imports
 * parsed by PeAnalyzer, then the path and file attributes, then ASCII text and byte patterns. It
 * finally caps the score for files that SystemSafelist accepts. DetermineThreatType picks a
 * category from imports and text, separately from the score.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Quarivio.Models;

namespace Quarivio.Core
{
    public class HeuristicAnalyzer
    {
        private readonly PeAnalyzer _peAnalyzer;
        private readonly EntropyAnalyzer _entropyAnalyzer;

        /// <summary>
        /// Matched against PE imports in step 1 of AnalyzeBytes; the comparer makes the lookup
        /// case-insensitive, and each match adds 5 points.
        /// </summary>
        private static readonly HashSet<string> SuspiciousImportNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CreateRemoteThread", "VirtualAllocEx", "WriteProcessMemory",
            "NtCreateThreadEx", "QueueUserAPC", "SetWindowsHookEx", "SetWindowsHookExA", "SetWindowsHookExW",
            "GetAsyncKeyState"
        };

        /// <summary>
        /// Compared case-insensitively with every section name; the first match adds 15 points
        /// once, however many sections match.
        /// </summary>
        private static readonly HashSet<string> SuspiciousSectionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".upx", "UPX0", "UPX1", ".vmp", ".vmp0", ".vmp1", ".aspack", ".themida", ".enigma", ".petite"
        };

        /// <summary>
        /// Searched case-insensitively in the ASCII-decoded file; each string counts once, however
        /// often it appears.
        /// </summary>
        private static readonly string[] SuspiciousStrings = new[]
        {
            "powershell", "cmd.exe /c", "regsvr32", "certutil", "bitsadmin",
            "mshta", "wscript", "cscript", "rundll32"
        };

        /// <summary>
        /// Used only by DetermineThreatType; an exact case-insensitive match on any import makes
        /// the file Spyware, unless the ransomware rule matched first.
        /// </summary>
        private static readonly string[] KeyloggingApis = new[]
        {
            "GetAsyncKeyState", "SetWindowsHookEx", "SetWindowsHookExA", "SetWindowsHookExW",
            "GetKeyState", "GetKeyboardState"
        };

        /// <summary>
        /// Matched as substrings of import names, so "CryptAcquireContext" also matches the A and W
        /// names that PeAnalyzer reports.
        /// </summary>
        private static readonly string[] CryptoApis = new[]
        {
            "CryptEncrypt", "CryptDecrypt", "CryptGenKey", "CryptAcquireContext"
        };

        /// <summary>
        /// Exact-match list for DetermineThreatType; on its own it gives Exploit, and together with
        /// NetworkApis it gives Trojan.
        /// </summary>
        private static readonly string[] InjectionApis = new[]
        {
            "CreateRemoteThread", "VirtualAllocEx", "WriteProcessMemory",
            "NtCreateThreadEx", "QueueUserAPC"
        };

        // --- Advanced evasion detection heuristics (MITRE ATT&CK) --- //
        private static readonly string[] ProcessHollowingApis = new[]
        {
            "NtUnmapViewOfSection", "ZwUnmapViewOfSection",
            "NtWriteVirtualMemory", "ZwWriteVirtualMemory"
        };

        /// <summary>
        /// Counted against imports; the byte scan for syscall stubs only runs when at least two
        /// distinct entries match.
        /// </summary>
        private static readonly string[] SyscallStubApis = new[]
        {
            "NtAllocateVirtualMemory", "NtProtectVirtualMemory", "NtWriteVirtualMemory", "NtCreateThreadEx", "NtQueueApcThread"
        };

        /// <summary>
        /// This list and the four text lists after it are searched in the ASCII text with ordinal,
        /// case-sensitive comparison, unlike SuspiciousStrings; each list needs at least two
        /// distinct hits to score.
        /// </summary>
        private static readonly string[] AMSIBypassStrings = new[]
        {
            "AmsiScanBuffer", "amsi.dll", "AmsiInitialize", "AmsiOpenSession", "amsiInitFailed", "AmsiUtils"
        };

        private static readonly string[] ETWBypassStrings = new[]
        {
            "EtwEventWrite", "ntdll!EtwEventWrite", "NtTraceEvent", "EtwNotificationRegister"
        };

        /// <summary>
        /// Holds a path and plain names as well as API names, so hits here can come from any string
        /// data, not only from imports.
        /// </summary>
        private static readonly string[] DLLUnhookingStrings = new[]
        {
            "NtProtectVirtualMemory", "NtWriteVirtualMemory", "\\KnownDlls\\ntdll.dll", "RefreshPE", "perunsflaw"
        };

        private static readonly string[] PPIDSpoofingStrings = new[]
        {
            "PROC_THREAD_ATTRIBUTE_PARENT_PROCESS", "UpdateProcThreadAttribute", "InitializeProcThreadAttributeList", "STARTUPINFOEX", "EXTENDED_STARTUPINFO_PRESENT"
        };

        /// <summary>
        /// Counted against imports; two or more distinct matches add 10 points.
        /// </summary>
        private static readonly string[] TokenManipulationApis = new[]
        {
            "ImpersonateLoggedOnUser", "DuplicateTokenEx", "SetThreadToken", "CreateProcessWithTokenW", "CreateProcessAsUserA", "CreateProcessAsUserW"
        };

        /// <summary>
        /// Searched as text, not as imports; two hits add 10 points.
        /// </summary>
        private static readonly string[] SleepObfuscationStrings = new[]
        {
            "NtDelayExecution", "SleepEx", "WaitForSingleObjectEx", "Ekko", "Foliage", "DeathSleep"
        };

        /// <summary>
        /// Used only by DetermineThreatType, by exact case-insensitive match.
        /// </summary>
        private static readonly string[] NetworkApis = new[]
        {
            "InternetOpenA", "InternetOpenW", "InternetOpenUrlA", "InternetOpenUrlW", 
            "HttpOpenRequestA", "HttpSendRequestA", "URLDownloadToFileA", "URLDownloadToFileW"
        };

        public HeuristicAnalyzer(PeAnalyzer peAnalyzer, EntropyAnalyzer entropyAnalyzer)
        {
            _peAnalyzer = peAnalyzer;
            _entropyAnalyzer = entropyAnalyzer;
        }

        public HeuristicResult Analyze(string filePath)
        {
            try
            {
                // The byte count passed with the path limits what is read; a FileAnalysisException
                // from the guard is caught below and its Reason is reported.
                byte[] data = FileAnalysisPathGuard.ReadStableRegularFile(
                    filePath, 16777216);
                return AnalyzeBytes(data, filePath);
            }
            catch (FileAnalysisException exception)
            {
                // A blocked or unreadable path becomes a suspicious result with score 100 instead
                // of an exception, so Analyze always returns a HeuristicResult.
                return CreateAnalysisBoundaryResult("Path analysis blocked: " + exception.Reason);
            }
            catch (Exception exception)
            {
                // Only the exception's type name goes into the indicator, not its message.
                return CreateAnalysisBoundaryResult("Path analysis failed: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// IsSuspicious is set directly here; with a single indicator, the two-indicator rule in
        /// AnalyzeBytes would not have flagged this result.
        /// </summary>
        private static HeuristicResult CreateAnalysisBoundaryResult(string indicator)
        {
            return new HeuristicResult
            {
                Score = 100,
                Indicators = new List<string>(1) { indicator },
                IsSuspicious = true,
                SuggestedType = ThreatType.Generic
            };
        }

        /// <summary>
        /// Can be called directly with bytes already in memory, or through Analyze. If filePath is
        /// null or empty, the path, attribute and safelist checks are skipped and only the content
        /// decides. The score adds up as a double and is clamped only at the end, so running totals
        /// can exceed 100.
        /// </summary>
        public HeuristicResult AnalyzeBytes(byte[] data, string filePath)
        {
            var result = new HeuristicResult();
            double score = 0;
            var indicators = new List<string>();

            // 1. File Entropy
            double fileEntropy = _entropyAnalyzer.CalculateEntropy(data);
            // Entropy above 7.0 adds 25 points, and the same value feeds the small-PE check in
            // step 5.
            if (fileEntropy > 7.0)
            {
                score += 25;
                indicators.Add("High file entropy: " + fileEntropy.ToString("F2"));
            }

            PeInfo peInfo = null;
            // IsPeFile only tests the two-byte MZ prefix, so Parse can still return IsValid false;
            // every PE check below is gated on IsValid.
            bool isPe = _peAnalyzer.IsPeFile(data);
            if (isPe)
            {
                peInfo = _peAnalyzer.Parse(data);
                if (peInfo.IsValid)
                {
                    // 1. Suspicious imports
                    int suspiciousImportsCount = 0;
                    // Imports holds both DLL names and function names as collected by
                    // PeAnalyzer.Parse; the set contains only function names, so DLL entries never
                    // count.
                    foreach (var imp in peInfo.Imports)
                    {
                        if (SuspiciousImportNames.Contains(imp))
                            suspiciousImportsCount++;
                    }
                    // Five points per match, capped at 25: seven matching imports give min(35, 25)
                    // = 25.
                    double impWeight = Math.Min(suspiciousImportsCount * 5, 25);
                    if (impWeight > 0)
                    {
                        score += impWeight;
                        indicators.Add("Suspicious PE imports detected: " + suspiciousImportsCount);
                    }

                    // 2. Unsigned PE
                    if (!peInfo.IsSigned)
                    {
                        // IsSigned only reflects a non-empty security data directory in the
                        // header; no signature is verified here.
                        score += 10;
                        indicators.Add("PE file is not digitally signed");
                    }

                    // 3. Suspicious section names
                    foreach (var sec in peInfo.Sections)
                    {
                        if (SuspiciousSectionNames.Contains(sec))
                        {
                            score += 15;
                            indicators.Add("Suspicious section name: " + sec);
                            break; // count once
                        }
                    }

                    // 4. Packed or encrypted code section
                    if (peInfo.SectionEntropies.ContainsKey(".text") && peInfo.SectionEntropies[".text"] > 7.2)
                    {
                        // High .text entropy adds 20; the else branch is tried only when .text is
                        // absent or at most 7.2, so this step scores at most once.
                        score += 20;
                        indicators.Add("Packed/encrypted code section detected");
                    }
                    else
                    {
                        foreach (var kvp in peInfo.SectionEntropies)
                        {
                            // Only the first section in header order qualifies. For sections
                            // [UPX0, UPX1] with UPX0 at 7.8, this adds 20 and names UPX0, on top
                            // of the 15 from the section-name check.
                            if (kvp.Value > 7.2 && peInfo.Sections.Count > 0 && kvp.Key == peInfo.Sections[0])
                            {
                                score += 20;
                                // Later code searches for the "Packed/encrypted" prefix of these
                                // two indicators to avoid counting high-entropy sections twice, so
                                // rewording them changes that check.
                                indicators.Add("Packed/encrypted primary section: " + kvp.Key);
                                break;
                            }
                        }
                    }

                    // 5. No debug/version info + small size
                    if (data.Length < 100 * 1024 && fileEntropy > 6.5)
                    {
                        // Uses whole-file entropy and a size under 102,400 bytes; it can score
                        // together with the 25 from step 1 when entropy is above 7.0.
                        score += 15;
                        indicators.Add("Small PE with high entropy");
                    }

                    // HasDebugInfo comes from the debug data directory being non-empty.
                    if (!peInfo.HasDebugInfo)
                    {
                        score += 5;
                        indicators.Add("No version/debug info in PE");
                    }

                    // 6. Entry point outside standard section
                    if (peInfo.Sections.Count > 0)
                    {
                        // The first section in the table is the one tested, and the entry point
                        // value only excludes zero. For example, a first section ".rdata" with
                        // EntryPoint 0x1000 adds 10, while ".text" or "CODE" never does.
                        var epSection = peInfo.Sections[0];
                        bool isEpStandard = false;
                        if (epSection == ".text" || epSection == "CODE")
                            isEpStandard = true;
                        if (!isEpStandard && peInfo.EntryPoint != 0)
                        {
                            score += 10;
                            indicators.Add("Entry point in non-standard section");
                        }
                    }
                }
            }

            // 2. File Path / Extension Checks
            if (!string.IsNullOrEmpty(filePath))
            {
                // GetFileName drops the directories, so only the last path component is checked
                // for extensions.
                string fileName = Path.GetFileName(filePath);
                string fileNoExt = Path.GetFileNameWithoutExtension(fileName);
                // A dot left after the last extension is removed means at least two extensions:
                // "invoice.pdf.exe" gives fileNoExt "invoice.pdf".
                if (fileNoExt.Contains("."))
                {
                    string innerExt = Path.GetExtension(fileNoExt).ToLowerInvariant();
                    string outerExt = Path.GetExtension(fileName).ToLowerInvariant();
                    
                    // For "invoice.pdf.exe", innerExt ".pdf" differs from outerExt ".exe" and
                    // ".exe" is listed, so 20 points. "report.exe.pdf" scores nothing, because
                    // only the outer extension is tested against the list.
                    if (!string.IsNullOrEmpty(innerExt) && !string.IsNullOrEmpty(outerExt) && innerExt != outerExt)
                    {
                        string[] executableExts = { ".exe", ".scr", ".bat", ".cmd", ".com", ".pif", ".vbs", ".js" };
                        if (Array.Exists(executableExts, e => e == outerExt))
                        {
                            score += 20;
                            indicators.Add("Double file extension detected: " + fileName);
                        }
                    }
                }

                // File Attributes & Age
                try
                {
                    // FileInfo reads the live file system, so these checks reflect the file on
                    // disk, not the bytes passed in; any error is swallowed and adds nothing.
                    var fileInfo = new FileInfo(filePath);
                    if (fileInfo.Exists && (fileInfo.Attributes & FileAttributes.Hidden) != 0)
                    {
                        score += 10;
                        indicators.Add("Hidden file attribute set");
                    }
                    if (fileInfo.Exists)
                    {
                        // DateTime.Now is compared with the local CreationTime; a file created 3
                        // hours ago gives TotalHours 3 and adds 5.
                        var age = DateTime.Now - fileInfo.CreationTime;
                        if (age.TotalHours < 24)
                        {
                            score += 5;
                            indicators.Add("Recently created file (< 24 hours)");
                        }
                    }
                }
                catch {
                    // Skip file stats if permissions fail
                }

                // Suspicious Directory location (Temp, AppData, LocalLow)
                string lowerPath = filePath.ToLowerInvariant();
                // Lower-casing makes the match case-insensitive; the patterns use backslash
                // separators or a literal "%temp%", and a path matching several still adds 10 only
                // once.
                if (lowerPath.Contains("\\temp\\") || lowerPath.Contains("\\tmp\\") || 
                    lowerPath.Contains("\\appdata\\") || lowerPath.Contains("%temp%") || 
                    lowerPath.Contains("\\local\\temp"))
                {
                    score += 10;
                    indicators.Add("Located in temp/appdata directory");
                }
            }

            // 3. Embedded Strings
            int suspiciousStrCount = 0;
            string asciiStrings = null;
            try
            {
                // Encoding.ASCII replaces every byte above 127 with '?', so only ASCII text can
                // match. The original-case text is kept for the case-sensitive evasion checks
                // below, and the lower-cased copy is used here.
                string ascii = Encoding.ASCII.GetString(data);
                string asciiLower = ascii.ToLowerInvariant();
                // Set only after decoding succeeds; if decoding throws, asciiStrings stays null
                // and every text-based evasion check below is skipped.
                asciiStrings = ascii;

                foreach (string str in SuspiciousStrings)
                {
                    if (asciiLower.Contains(str.ToLowerInvariant()))
                    {
                        suspiciousStrCount++;
                    }
                }
                // Five points per distinct string, capped at 15: four matches give min(20, 15) =
                // 15.
                double strWeight = Math.Min(suspiciousStrCount * 5, 15);
                if (strWeight > 0)
                {
                    score += strWeight;
                    indicators.Add("Suspicious embedded strings found: " + suspiciousStrCount);
                }
            }
            catch {
                // Skip string extraction on buffer anomalies
            }

            // 5. Extended Advanced Evasion & Bypass Detection
            if (isPe && peInfo != null && peInfo.IsValid)
            {
                // Process Hollowing
                bool hasUnmap = peInfo.Imports.Any(i => ProcessHollowingApis.Any(p => p.Equals(i, StringComparison.OrdinalIgnoreCase)));
                // Both flags must be true to score; hasWrite also accepts WriteProcessMemory
                // besides the native names.
                bool hasWrite = peInfo.Imports.Any(i => i.Equals("NtWriteVirtualMemory", StringComparison.OrdinalIgnoreCase) || 
                                                    i.Equals("ZwWriteVirtualMemory", StringComparison.OrdinalIgnoreCase) || 
                                                    i.Equals("WriteProcessMemory", StringComparison.OrdinalIgnoreCase));
                if (hasUnmap && hasWrite)
                {
                    score += 15;
                    indicators.Add("Process hollowing API sequence detected (NtUnmapViewOfSection + NtWriteVirtualMemory)");
                }

                // Direct Syscall Stubs (mov eax, syscall_number; syscall)
                int syscallStubApisCount = 0;
                foreach (var api in SyscallStubApis)
                {
                    if (peInfo.Imports.Any(i => i.Equals(api, StringComparison.OrdinalIgnoreCase)))
                        syscallStubApisCount++;
                }
                // The byte scan runs only with at least two of these imports, for example
                // NtAllocateVirtualMemory plus NtProtectVirtualMemory.
                if (syscallStubApisCount >= 2)
                {
                    bool hasMovEaxSyscallStub = false;
                    // Bytes i+4 to i+7 are not compared; the loop bound keeps i+10 inside the
                    // array, and the first match ends the scan.
                    for (int i = 0; i <= data.Length - 11; i++)
                    {
                        // mov r10, rcx (4C 8B D1) B8 (mov eax, syscall number) 0F 05 (syscall) C3 (ret)
                        if (data[i] == 0x4C && data[i+1] == 0x8B && data[i+2] == 0xD1 && data[i+3] == 0xB8 && 
                            data[i+8] == 0x0F && data[i+9] == 0x05 && data[i+10] == 0xC3)
                        {
                            hasMovEaxSyscallStub = true;
                            break;
                        }
                    }
                    if (hasMovEaxSyscallStub)
                    {
                        score += 20;
                        indicators.Add("Direct syscall stubs detected (mov eax, syscall_number; syscall; ret)");
                    }
                }

                // Token Manipulation & Privilege Escalation syscalls
                int tokenApisCount = 0;
                foreach (var api in TokenManipulationApis)
                {
                    if (peInfo.Imports.Any(i => i.Equals(api, StringComparison.OrdinalIgnoreCase)))
                        tokenApisCount++;
                }
                // Two or more distinct token APIs, such as DuplicateTokenEx and SetThreadToken,
                // add 10.
                if (tokenApisCount >= 2)
                {
                    score += 10;
                    indicators.Add("Token manipulation imports detected: " + tokenApisCount);
                }

                // High Entropy payload resource sections
                if (peInfo.SectionEntropies.ContainsKey(".rsrc") && peInfo.SectionEntropies[".rsrc"] > 7.0)
                {
                    // .rsrc entropy above 7.0, lower than the 7.2 used elsewhere, adds 15; the
                    // scan of other sections is tried only when this does not score.
                    score += 15;
                    indicators.Add("Resource section with high entropy (possible encrypted payload)");
                }
                else
                {
                    foreach (var kvp in peInfo.SectionEntropies)
                    {
                        // Sections other than .text, .data and .rdata above 7.2 qualify, and the
                        // first one adds 15 and ends the loop. If a "Packed/encrypted" indicator
                        // from step 4 exists, no section scores here.
                        if (kvp.Key != ".text" && kvp.Key != ".data" && kvp.Key != ".rdata" && kvp.Value > 7.2)
                        {
                            bool alreadyFlagged = false;
                            foreach (var ind in indicators)
                            {
                                if (ind.Contains("Packed/encrypted"))
                                {
                                    alreadyFlagged = true;
                                    break;
                                }
                            }
                            if (!alreadyFlagged)
                            {
                                score += 15;
                                indicators.Add("High entropy non-standard section: " + kvp.Key + " (" + kvp.Value.ToString("F2") + ")");
                                break;
                            }
                        }
                    }
                }
            }

            // Heaven's Gate Detection (far jump to segment 0x33 / x64 mode switch)
            bool heavensGateDetected = false;
            // Checks every offset for two byte patterns; the first hit of either ends the loop and
            // adds 20 once. This runs on any input, PE or not.
            for (int i = 0; i <= data.Length - 12; i++)
            {
                // push 33h; call next; add dword ptr [esp], 5; retf
                if (data[i] == 0x6A && data[i+1] == 0x33 && 
                    data[i+2] == 0xE8 && data[i+3] == 0x00 && data[i+4] == 0x00 && data[i+5] == 0x00 && data[i+6] == 0x00 && 
                    data[i+7] == 0x83 && data[i+8] == 0x04 && data[i+9] == 0x24 && data[i+10] == 0x05 && data[i+11] == 0xCB)
                {
                    heavensGateDetected = true;
                    break;
                }
                // Direct far jump: 0xEA ... 0x33 0x00
                if (i <= data.Length - 7 && data[i] == 0xEA && data[i+5] == 0x33 && data[i+6] == 0x00)
                {
                    heavensGateDetected = true;
                    break;
                }
            }
            if (heavensGateDetected)
            {
                score += 20;
                indicators.Add("Heaven's Gate pattern detected (far jump to 64-bit segment 0x33)");
            }

            // AMSI Bypass
            if (asciiStrings != null)
            {
                int amsiStrCount = 0;
                foreach (string str in AMSIBypassStrings)
                {
                    // Ordinal and case-sensitive: "amsi.dll" counts but "AMSI.DLL" does not.
                    if (asciiStrings.IndexOf(str, StringComparison.Ordinal) >= 0)
                        amsiStrCount++;
                }
                // At least two of the six strings must appear, for example "AmsiScanBuffer" and
                // "amsi.dll".
                if (amsiStrCount >= 2)
                {
                    score += 15;
                    indicators.Add("AMSI bypass indicators detected");
                }

                // ETW Bypass
                int etwStrCount = 0;
                foreach (string str in ETWBypassStrings)
                {
                    if (asciiStrings.IndexOf(str, StringComparison.Ordinal) >= 0)
                        etwStrCount++;
                }
                if (etwStrCount >= 2)
                {
                    score += 15;
                    indicators.Add("ETW bypass indicators detected (ntdll!EtwEventWrite patching)");
                }

                // DLL Unhooking
                int unhookCount = 0;
                foreach (string str in DLLUnhookingStrings)
                {
                    if (asciiStrings.IndexOf(str, StringComparison.Ordinal) >= 0)
                        unhookCount++;
                }
                // NtProtectVirtualMemory and NtWriteVirtualMemory are in this list, so a file that
                // names both as text meets the threshold on that alone.
                if (unhookCount >= 2)
                {
                    score += 15;
                    indicators.Add("DLL unhooking pattern detected (NtProtectVirtualMemory + NtWriteVirtualMemory on ntdll)");
                }

                // Parent PID Spoofing
                int ppidCount = 0;
                foreach (string str in PPIDSpoofingStrings)
                {
                    if (asciiStrings.IndexOf(str, StringComparison.Ordinal) >= 0)
                        ppidCount++;
                }
                if (ppidCount >= 2)
                {
                    score += 15;
                    indicators.Add("Parent PID spoofing indicators detected (PROC_THREAD_ATTRIBUTE_PARENT_PROCESS)");
                }

                // Sleep Obfuscation
                int sleepObfCount = 0;
                foreach (string str in SleepObfuscationStrings)
                {
                    if (asciiStrings.IndexOf(str, StringComparison.Ordinal) >= 0)
                        sleepObfCount++;
                }
                if (sleepObfCount >= 2)
                {
                    score += 10;
                    indicators.Add("Sleep obfuscation pattern detected (NtDelayExecution with encrypted sleep)");
                }
            }

            // Anti-FP caps for trusted publishers and dev tools.
            bool trustedSigned = false;
            string trustedSubject = null;
            // SystemSafelist is consulted only for a non-empty path; the call fills
            // trustedSubject, but nothing here reads it.
            if (!string.IsNullOrEmpty(filePath) &&
                SystemSafelist.IsSignedByTrustedPublisher(filePath, out trustedSubject))
            {
                trustedSigned = true;
            }
            bool knownDevTool = !string.IsNullOrEmpty(filePath) && SystemSafelist.IsKnownDeveloperTool(filePath);

            if (trustedSigned || knownDevTool)
            {
                // Capping at 40 keeps a safelisted file below the 50 that IsSuspicious needs,
                // whatever it scored: 95 becomes 40.
                score = Math.Min(score, 40);
                // The cap markers are added as indicators, so they appear in the list and count
                // toward indicators.Count, though they add no score.
                if (trustedSigned) indicators.Add("[trusted-publisher cap applied]");
                if (knownDevTool) indicators.Add("[developer-tool cap applied]");
            }

            // The final clamp applies to every file: 25+25+10+15+20+15 = 110 becomes 100.
            score = Math.Min(score, 100);
            result.Score = score;
            result.Indicators = indicators;
            // A file needs both a score of at least 50 and two indicators to be flagged.
            // SuggestedType is computed either way, so an unflagged file can still get a type
            // other than Generic.
            result.IsSuspicious = score >= 50 && indicators.Count >= 2;
            // peInfo is null for data without the MZ prefix, which makes DetermineThreatType
            // return Generic.
            result.SuggestedType = DetermineThreatType(peInfo, indicators, data);

            return result;
        }
        

        /// <summary>
        /// Rules are tried in a fixed priority order and the first one that holds wins. So a file
        /// with crypto and keylogging imports plus ransom keywords is Ransomware, not Spyware.
        /// Anything that is not a valid PE is Generic.
        /// </summary>
        private ThreatType DetermineThreatType(PeInfo peInfo, List<string> indicators, byte[] data)
        {
            if (peInfo != null && peInfo.IsValid)
            {
                bool hasKeyloggingApis = peInfo.Imports.Any(i => KeyloggingApis.Any(k => k.Equals(i, StringComparison.OrdinalIgnoreCase)));
                // Substring matching here, unlike the exact matches on the other three lines.
                bool hasCryptoApis = peInfo.Imports.Any(i => CryptoApis.Any(k => i.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
                bool hasInjectionApis = peInfo.Imports.Any(i => InjectionApis.Any(k => k.Equals(i, StringComparison.OrdinalIgnoreCase)));
                bool hasNetworkApis = peInfo.Imports.Any(i => NetworkApis.Any(k => k.Equals(i, StringComparison.OrdinalIgnoreCase)));
                
                string asciiStringsLower = "";
                // The bytes are decoded again instead of reusing the text from AnalyzeBytes; if
                // decoding fails, the empty string makes every keyword test false.
                try { asciiStringsLower = Encoding.ASCII.GetString(data).ToLowerInvariant(); } catch {}
                // Needs "encrypt" plus one of "bitcoin", "decrypt" or ".onion", tested on
                // lower-cased text so case does not matter.
                bool hasRansomwareKeywords = asciiStringsLower.Contains("encrypt") && (asciiStringsLower.Contains("bitcoin") || asciiStringsLower.Contains("decrypt") || asciiStringsLower.Contains(".onion"));
                
                // Substring matching also catches FindFirstFileA, FindFirstFileExW and similar
                // names.
                bool hasFileSearchApis = peInfo.Imports.Any(i => i.IndexOf("FindFirstFile", StringComparison.OrdinalIgnoreCase) >= 0 || i.IndexOf("FindNextFile", StringComparison.OrdinalIgnoreCase) >= 0);

                // Crypto imports alone are not enough; they must come with ransom keywords or
                // file-enumeration imports.
                if (hasCryptoApis && (hasRansomwareKeywords || hasFileSearchApis))
                {
                    return ThreatType.Ransomware;
                }
                
                if (hasKeyloggingApis)
                {
                    return ThreatType.Spyware;
                }
                
                // Network plus injection gives Trojan, and injection alone, tested next, gives
                // Exploit, so these two checks must stay in this order.
                if (hasNetworkApis && hasInjectionApis)
                {
                    return ThreatType.Trojan;
                }
                
                if (hasInjectionApis)
                {
                    return ThreatType.Exploit;
                }
                
                // A file with network imports but no injection imports becomes Trojan only if its
                // text contains "beacon".
                if (hasNetworkApis && asciiStringsLower.Contains("beacon"))
                {
                    return ThreatType.Trojan;
                }

                // Substring tests on lower-cased text: these fragments select Worm wherever they
                // occur, even inside longer words.
                if (asciiStringsLower.Contains("worm") || asciiStringsLower.Contains("propagat") || asciiStringsLower.Contains("spread"))
                {
                    return ThreatType.Worm;
                }
            }
            return ThreatType.Generic;
        }
    }
}
