/*
 * Turns a list of import names into an ApiCallSequence and scores it against fixed API-name
 * patterns. Analyze drops entries ending in .dll, counts each remaining name, builds adjacent
 * bigrams and trigrams, then calls MatchPatterns. MatchPatterns fills SuspiciousPatterns and
 * SuspicionScore from the SequenceMatch results and from how many names appear in SuspiciousApis.
 * The other public methods read a sequence that has already been analyzed: they compare two
 * sequences by edit distance or set overlap, count n-grams, list suspicious names and compute
 * entropy. MatchMaliciousPatterns and ComputeApiEntropy depend on the SuspicionScore and
 * Frequencies that Analyze fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Result holder for one analysis. The constructor makes every collection non-null and empty,
    /// so the sequence returned for null or empty input still has a Calls.Count of zero and a
    /// SuspicionScore of 0.
    /// </summary>
    public class ApiCallSequence
    {
        public List<string> Calls { get; set; }
        /// <summary>
        /// Counts per name with the default case-sensitive comparer, so names that differ only in
        /// case get separate entries, unlike the case-insensitive lookups in the analyzer.
        /// </summary>
        public Dictionary<string, int> Frequencies { get; set; }
        public List<string> SuspiciousPatterns { get; set; }
        /// <summary>
        /// Each bigram is a two-element array of neighbouring Calls entries; each trigram holds
        /// three.
        /// </summary>
        public List<string[]> Bigrams { get; set; }
        public List<string[]> Trigrams { get; set; }
        /// <summary>
        /// Lies between 0.0 and 1.0 once MatchPatterns has run.
        /// </summary>
        public double SuspicionScore { get; set; }

        public ApiCallSequence()
        {
            Calls = new List<string>();
            Frequencies = new Dictionary<string, int>();
            SuspiciousPatterns = new List<string>();
            Bigrams = new List<string[]>();
            Trigrams = new List<string[]>();
        }
    }

    public class ApiSequenceAnalyzer
    {
        /// <summary>
        /// Each entry pairs a label with ordered API-name steps. SequenceMatch compares steps by
        /// case-insensitive substring, so the step OpenProcess is also found inside
        /// OpenProcessToken, and ReadFile inside InternetReadFile. Labels are added to
        /// SuspiciousPatterns in list order. A single-step entry scores 1.0 as soon as its one name
        /// appears.
        /// </summary>
        private static readonly List<Tuple<string, string[]>> MaliciousPatterns = new List<Tuple<string, string[]>>
        {
            Tuple.Create("ProcessInjection_Classic", new[]
            {
                "OpenProcess", "VirtualAllocEx", "WriteProcessMemory", "CreateRemoteThread"
            }),
            Tuple.Create("ProcessInjection_NtApi", new[]
            {
                "NtOpenProcess", "NtAllocateVirtualMemory", "NtWriteVirtualMemory", "NtCreateThreadEx"
            }),
            Tuple.Create("ProcessInjection_APC", new[]
            {
                "OpenProcess", "VirtualAllocEx", "WriteProcessMemory", "QueueUserAPC"
            }),
            Tuple.Create("ProcessInjection_MapView", new[]
            {
                "ZwCreateSection", "ZwMapViewOfSection", "NtUnmapViewOfSection"
            }),
            Tuple.Create("ProcessInjection_Hollowing", new[]
            {
                "CreateProcessA", "NtUnmapViewOfSection", "VirtualAllocEx",
                "WriteProcessMemory", "SetThreadContext", "ResumeThread"
            }),
            Tuple.Create("CredentialTheft_LSASS", new[]
            {
                "OpenProcess", "ReadProcessMemory"
            }),
            Tuple.Create("CredentialTheft_TokenSteal", new[]
            {
                "OpenProcessToken", "DuplicateTokenEx", "ImpersonateLoggedOnUser"
            }),
            Tuple.Create("Persistence_RunKey", new[]
            {
                "RegOpenKeyExA", "RegSetValueExA"
            }),
            Tuple.Create("Persistence_RunKeyW", new[]
            {
                "RegOpenKeyExW", "RegSetValueExW"
            }),
            Tuple.Create("Persistence_Service", new[]
            {
                "OpenSCManagerA", "CreateServiceA", "StartServiceA"
            }),
            Tuple.Create("Persistence_ScheduledTask", new[]
            {
                "CoCreateInstance", "ITaskScheduler"
            }),
            Tuple.Create("DownloadExec_URLMon", new[]
            {
                "URLDownloadToFileA", "ShellExecuteA"
            }),
            Tuple.Create("DownloadExec_URLMonW", new[]
            {
                "URLDownloadToFileW", "ShellExecuteW"
            }),
            Tuple.Create("DownloadExec_WinInet", new[]
            {
                "InternetOpenA", "InternetOpenUrlA", "InternetReadFile", "CreateFileA", "WriteFile", "ShellExecuteA"
            }),
            Tuple.Create("DownloadExec_WinInetW", new[]
            {
                "InternetOpenW", "InternetOpenUrlW", "InternetReadFile", "CreateFileW", "WriteFile", "ShellExecuteW"
            }),
            Tuple.Create("DownloadExec_WinHttp", new[]
            {
                "WinHttpOpen", "WinHttpConnect", "WinHttpOpenRequest", "WinHttpSendRequest", "WinHttpReceiveResponse"
            }),
            Tuple.Create("Ransomware_FileEncrypt", new[]
            {
                "FindFirstFileA", "ReadFile", "CryptEncrypt", "WriteFile", "MoveFileA"
            }),
            Tuple.Create("Ransomware_FileEncryptW", new[]
            {
                "FindFirstFileW", "ReadFile", "CryptEncrypt", "WriteFile", "MoveFileW"
            }),
            Tuple.Create("Ransomware_CryptoSetup", new[]
            {
                "CryptAcquireContextA", "CryptGenKey", "CryptEncrypt"
            }),
            Tuple.Create("Ransomware_VolumeEnum", new[]
            {
                "GetLogicalDriveStringsA", "FindFirstFileA", "FindNextFileA"
            }),
            Tuple.Create("Keylogger_Hook", new[]
            {
                "SetWindowsHookExA", "GetKeyState", "GetAsyncKeyState"
            }),
            Tuple.Create("Keylogger_HookW", new[]
            {
                "SetWindowsHookExW", "GetKeyState", "GetAsyncKeyState"
            }),
            Tuple.Create("Keylogger_RawInput", new[]
            {
                "RegisterRawInputDevices", "GetRawInputData"
            }),
            Tuple.Create("Keylogger_KeyboardState", new[]
            {
                "GetKeyboardState", "GetForegroundWindow", "GetWindowTextA"
            }),
            Tuple.Create("AntiDebug_IsDebugger", new[]
            {
                "IsDebuggerPresent"
            }),
            Tuple.Create("AntiDebug_RemoteDebugger", new[]
            {
                "CheckRemoteDebuggerPresent"
            }),
            Tuple.Create("AntiDebug_NtQuery", new[]
            {
                "NtQueryInformationProcess"
            }),
            Tuple.Create("AntiDebug_Timing", new[]
            {
                "GetTickCount", "QueryPerformanceCounter"
            }),
            Tuple.Create("PrivilegeEscalation", new[]
            {
                "OpenProcessToken", "LookupPrivilegeValueA", "AdjustTokenPrivileges"
            }),
            Tuple.Create("PrivilegeEscalationW", new[]
            {
                "OpenProcessToken", "LookupPrivilegeValueW", "AdjustTokenPrivileges"
            }),
            Tuple.Create("ShadowCopyDelete", new[]
            {
                "CreateProcessA", "cmd.exe", "vssadmin", "delete", "shadows"
            }),
            Tuple.Create("ProcessCreation_Suspicious", new[]
            {
                "CreateProcessA", "WaitForSingleObject", "GetExitCodeProcess"
            }),
            Tuple.Create("FileDrop", new[]
            {
                "CreateFileA", "WriteFile", "CloseHandle", "ShellExecuteA"
            }),
            Tuple.Create("FileDropW", new[]
            {
                "CreateFileW", "WriteFile", "CloseHandle", "ShellExecuteW"
            }),
            Tuple.Create("ScreenCapture", new[]
            {
                "GetDC", "BitBlt", "CreateCompatibleBitmap", "GetDIBits"
            }),
            Tuple.Create("DllInjection", new[]
            {
                "OpenProcess", "VirtualAllocEx", "WriteProcessMemory",
                "GetProcAddress", "CreateRemoteThread"
            }),
            Tuple.Create("AtomBombing", new[]
            {
                "GlobalAddAtomA", "NtQueueApcThread", "GlobalGetAtomNameA"
            })
        };

        /// <summary>
        /// Case-insensitive set of exact names, used for the ratio and count parts of the score and
        /// by GetSuspiciousApiCalls; unlike the patterns, it does no substring matching.
        /// </summary>
        private static readonly HashSet<string> SuspiciousApis = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CreateRemoteThread", "VirtualAllocEx", "WriteProcessMemory",
            "ReadProcessMemory", "NtCreateThreadEx", "RtlCreateUserThread",
            "QueueUserAPC", "NtQueueApcThread", "SetWindowsHookExA",
            "SetWindowsHookExW", "GetAsyncKeyState", "GetKeyState",
            "GetKeyboardState", "NtWriteVirtualMemory", "NtMapViewOfSection",
            "NtUnmapViewOfSection", "ZwCreateSection", "ZwMapViewOfSection",
            "VirtualProtectEx", "NtAllocateVirtualMemory", "CreateProcessA",
            "CreateProcessW", "WinExec", "ShellExecuteA", "ShellExecuteW",
            "URLDownloadToFileA", "URLDownloadToFileW", "InternetOpenA",
            "InternetOpenW", "HttpOpenRequestA", "HttpSendRequestA",
            "IsDebuggerPresent", "CheckRemoteDebuggerPresent",
            "NtQueryInformationProcess", "AdjustTokenPrivileges",
            "OpenProcessToken", "RegSetValueExA", "RegSetValueExW",
            "CryptEncrypt", "CryptDecrypt", "CryptGenKey",
            "CryptAcquireContextA", "CryptAcquireContextW"
        };

        /// <summary>
        /// Null or empty input returns the empty default sequence without building n-grams or
        /// scoring.
        /// </summary>
        public ApiCallSequence Analyze(List<string> imports)
        {
            var seq = new ApiCallSequence();

            if (imports == null || imports.Count == 0)
                return seq;

            var cleaned = new List<string>();
            // Names ending in .dll, in any case, are dropped. The rest keep their order and
            // duplicates, so the n-grams and the edit distance see the sequence as given.
            foreach (var imp in imports)
            {
                if (!imp.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    cleaned.Add(imp);
            }

            seq.Calls = cleaned;

            foreach (var call in cleaned)
            {
                if (!seq.Frequencies.ContainsKey(call))
                    seq.Frequencies[call] = 0;
                seq.Frequencies[call]++;
            }

            // Both steps read seq.Calls, so they must run after it is set; their order relative to
            // each other does not matter.
            BuildNgrams(seq);
            MatchPatterns(seq);

            return seq;
        }

        private void BuildNgrams(ApiCallSequence seq)
        {
            // Fewer than two calls gives no bigrams or trigrams. For n calls there are n-1 bigrams
            // and n-2 trigrams; calls A, B, C give [A,B], [B,C] and [A,B,C].
            if (seq.Calls.Count < 2) return;

            for (int i = 0; i < seq.Calls.Count - 1; i++)
            {
                seq.Bigrams.Add(new[] { seq.Calls[i], seq.Calls[i + 1] });
            }

            if (seq.Calls.Count >= 3)
            {
                for (int i = 0; i < seq.Calls.Count - 2; i++)
                {
                    seq.Trigrams.Add(new[] { seq.Calls[i], seq.Calls[i + 1], seq.Calls[i + 2] });
                }
            }
        }

        /// <summary>
        /// The score has three capped parts: up to 0.5 from the mean of the pattern matches above
        /// 0.5, up to 0.3 from the share of suspicious names, and up to 0.2 from the number of
        /// suspicious names.
        /// </summary>
        private void MatchPatterns(ApiCallSequence seq)
        {
            double matchSum = 0.0;
            int matchCount = 0;

            foreach (var pattern in MaliciousPatterns)
            {
                double match = SequenceMatch(seq.Calls, pattern.Item2);
                // Only results above 0.5 count. SequenceMatch returns 1.0, 0.8 or ratio*0.7, and
                // ratio*0.7 passes only when the ratio is above about 0.714. So 3 of 4 steps
                // (0.525) pass, while 2 of 3 (about 0.467) and 1 of 2 (0.35) do not.
                if (match > 0.5)
                {
                    seq.SuspiciousPatterns.Add(pattern.Item1);
                    // matchSum is divided by matchCount below to give the mean.
                    matchSum += match;
                    matchCount++;
                }
            }

            // Counts every occurrence, so a repeated suspicious name raises both the ratio and the
            // count.
            int suspiciousApiCount = 0;
            foreach (var call in seq.Calls)
            {
                if (SuspiciousApis.Contains(call))
                    suspiciousApiCount++;
            }

            double suspiciousRatio = seq.Calls.Count > 0 ?
                (double)suspiciousApiCount / seq.Calls.Count : 0;

            // Example: 8 calls, 4 of them suspicious, with one pattern matched at 1.0, give 0.5 +
            // min(0.3, 0.5*0.6) + min(0.2, 4*0.02) = 0.88. The count part reaches its cap at 10
            // suspicious calls, and the ratio part reaches its cap when half the calls are
            // suspicious.
            seq.SuspicionScore = 0.0;
            if (matchCount > 0)
                seq.SuspicionScore += Math.Min(0.5, (matchSum / matchCount) * 0.5);
            seq.SuspicionScore += Math.Min(0.3, suspiciousRatio * 0.6);
            seq.SuspicionScore += Math.Min(0.2, suspiciousApiCount * 0.02);
            seq.SuspicionScore = Math.Min(1.0, seq.SuspicionScore);
        }

        /// <summary>
        /// For each step, finds the first call whose name contains that step's name, ignoring case,
        /// and checks that the matched steps land at strictly increasing positions. A step with no
        /// match is skipped and does not break the order.
        /// </summary>
        private double SequenceMatch(List<string> calls, string[] pattern)
        {
            if (pattern == null || pattern.Length == 0) return 0;

            int patternMatches = 0;
            int lastMatchIndex = -1;
            bool inOrder = true;

            foreach (string step in pattern)
            {
                int idx = -1;
                for (int i = 0; i < calls.Count; i++)
                {
                    if (calls[i].Equals(step, StringComparison.OrdinalIgnoreCase) ||
                        calls[i].IndexOf(step, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        idx = i;
                        break;
                    }
                }

                if (idx >= 0)
                {
                    patternMatches++;
                    // An equal index also breaks the order, so two steps satisfied by the same
                    // call count as out of order.
                    if (idx <= lastMatchIndex)
                        inOrder = false;
                    lastMatchIndex = idx;
                }
            }

            double ratio = (double)patternMatches / pattern.Length;

            // A full match in order gives 1.0. A full match out of order falls through to the
            // ratio >= 0.8 branch and gives 0.8, as does any partial match covering at least 80%
            // of the steps, for example 4 of 5.
            if (inOrder && patternMatches == pattern.Length)
                return 1.0;

            if (ratio >= 0.8)
                return 0.8;

            // Partial matches below 80% are scaled down: a ratio of 0.5 gives 0.35, and a ratio
            // under 0.5 gives ratio*0.4.
            if (ratio >= 0.5)
                return ratio * 0.7;

            return ratio * 0.4;
        }

        /// <summary>
        /// Returns the score stored by Analyze; a sequence that never went through Analyze keeps 0.
        /// Null, or empty Calls, gives 0.0.
        /// </summary>
        public double MatchMaliciousPatterns(ApiCallSequence seq)
        {
            if (seq == null || seq.Calls.Count == 0)
                return 0.0;

            return seq.SuspicionScore;
        }

        /// <summary>
        /// Edit distance over whole API names rather than characters, comparing names
        /// case-insensitively; each insertion, deletion or substitution costs 1. If one list is
        /// null or empty, the result is the other list's length, or 0 when both are missing.
        /// Example: [A,B,C] against [A,C] gives 1.
        /// </summary>
        public int LevenshteinDistance(List<string> a, List<string> b)
        {
            if (a == null || a.Count == 0)
                return b != null ? b.Count : 0;
            if (b == null || b.Count == 0)
                return a.Count;

            int n = a.Count;
            int m = b.Count;
            // dp[i,j] holds the distance between the first i names of a and the first j names of
            // b. Row zero and column zero hold the cost of inserting or deleting every name.
            int[,] dp = new int[n + 1, m + 1];

            for (int i = 0; i <= n; i++) dp[i, 0] = i;
            for (int j = 0; j <= m; j++) dp[0, j] = j;

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    int cost = a[i - 1].Equals(b[j - 1], StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                    dp[i, j] = Math.Min(
                        Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                        dp[i - 1, j - 1] + cost
                    );
                }
            }

            return dp[n, m];
        }

        /// <summary>
        /// Divides the edit distance by the longer length, giving 1.0 for identical sequences and
        /// 0.0 when every position differs; [A,B,C] against [A,C] gives 1 - 1/3 ≈ 0.667. Null, or
        /// empty Calls, on either side gives 0.0 rather than 1.0.
        /// </summary>
        public double SequenceSimilarity(ApiCallSequence a, ApiCallSequence b)
        {
            if (a == null || b == null || a.Calls.Count == 0 || b.Calls.Count == 0)
                return 0.0;

            int maxLen = Math.Max(a.Calls.Count, b.Calls.Count);
            if (maxLen == 0) return 1.0;

            int perceptual = LevenshteinDistance(a.Calls, b.Calls);
            return 1.0 - (double)perceptual / maxLen;
        }

        /// <summary>
        /// Compares the sets of distinct names, ignoring case and order, as intersection over
        /// union; {A,B,C} against {B,C,D} gives 2/4 = 0.5. Two empty sequences give 0.0.
        /// </summary>
        public double JaccardSimilarity(ApiCallSequence a, ApiCallSequence b)
        {
            if (a == null || b == null)
                return 0.0;

            var setA = new HashSet<string>(a.Calls, StringComparer.OrdinalIgnoreCase);
            var setB = new HashSet<string>(b.Calls, StringComparer.OrdinalIgnoreCase);

            int intersection = setA.Intersect(setB, StringComparer.OrdinalIgnoreCase).Count();
            int union = setA.Union(setB, StringComparer.OrdinalIgnoreCase).Count();

            if (union == 0) return 0.0;
            return (double)intersection / union;
        }

        /// <summary>
        /// Each key joins two names with " -&gt; " and repeats are counted; calls A, B, A, B give
        /// "A -&gt; B" twice and "B -&gt; A" once. Reads the stored Bigrams, so a sequence that did
        /// not go through Analyze yields an empty map.
        /// </summary>
        public Dictionary<string, int> GetBigramFrequencies(ApiCallSequence seq)
        {
            var freq = new Dictionary<string, int>();
            if (seq == null || seq.Bigrams == null) return freq;

            foreach (var bigram in seq.Bigrams)
            {
                string key = bigram[0] + " -> " + bigram[1];
                if (!freq.ContainsKey(key))
                    freq[key] = 0;
                freq[key]++;
            }

            return freq;
        }

        /// <summary>
        /// Same scheme as GetBigramFrequencies, with three names per key.
        /// </summary>
        public Dictionary<string, int> GetTrigramFrequencies(ApiCallSequence seq)
        {
            var freq = new Dictionary<string, int>();
            if (seq == null || seq.Trigrams == null) return freq;

            foreach (var trigram in seq.Trigrams)
            {
                string key = trigram[0] + " -> " + trigram[1] + " -> " + trigram[2];
                if (!freq.ContainsKey(key))
                    freq[key] = 0;
                freq[key]++;
            }

            return freq;
        }

        /// <summary>
        /// Keeps the order and duplicates of Calls, matching names exactly apart from case.
        /// </summary>
        public List<string> GetSuspiciousApiCalls(ApiCallSequence seq)
        {
            var suspicious = new List<string>();
            if (seq == null) return suspicious;

            foreach (var call in seq.Calls)
            {
                if (SuspiciousApis.Contains(call))
                    suspicious.Add(call);
            }

            return suspicious;
        }

        /// <summary>
        /// Shannon entropy, in bits, of the name distribution, taken from Frequencies divided by
        /// Calls.Count, so both must describe the same calls, as Analyze builds them. Calls A, A,
        /// B, B give 1.0; one repeated name gives 0; n distinct names, each used once, give log2 n.
        /// </summary>
        public double ComputeApiEntropy(ApiCallSequence seq)
        {
            if (seq == null || seq.Calls.Count == 0)
                return 0.0;

            double entropy = 0.0;
            int total = seq.Calls.Count;

            foreach (var kvp in seq.Frequencies)
            {
                double p = (double)kvp.Value / total;
                if (p > 0)
                    entropy -= p * Math.Log(p, 2);
            }

            return entropy;
        }
    }
}
