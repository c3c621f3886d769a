/*
 * Flags PE files whose import table combines keystroke-capture APIs with network or file-write
 * APIs. AnalyzeFile reads at most 16 MiB through FileAnalysisPathGuard, checks and parses the
 * bytes with the injected PeAnalyzer, and passes the result to AnalyzePeInfo. AnalyzePeInfo can
 * also be called directly with a parsed PeInfo and hash. It filters in stages: at least one
 * stealth-capture import, no trusted-publisher signature, and some network or file-write import.
 * It then scores the counts and, at 60 or more, builds a ThreatInfo, tags it with a MITRE
 * technique and records a DefenseGraph signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Core.Logging;
using Quarivio.Models;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Flag PEs whose imports include a kit of stealth keystroke-capture
    /// APIs (SetWindowsHookEx, GetAsyncKeyState with polling) combined
    /// with exfil-friendly network/file-write APIs. No single import is
    /// malicious on its own — the combo is the tell.
    /// </summary>
    public sealed class KeyloggerDetector
    {
        /// <summary>
        /// Matched case-insensitively after NormalizeImport. Every matching import entry counts, so
        /// the A and W variants of one API each add 25.
        /// </summary>
        private static readonly HashSet<string> StealthCaptureImports = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SetWindowsHookExA", "SetWindowsHookExW", "SetWindowsHookEx",
            "GetRawInputData", "RegisterRawInputDevices",
        };

        /// <summary>
        /// These add a flat 10 only when three or more appear, and they can never trigger detection
        /// on their own because stealthHits must be nonzero.
        /// </summary>
        private static readonly HashSet<string> AmbientInputImports = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GetAsyncKeyState", "GetKeyboardState", "GetForegroundWindow",
            "GetKeyState", "MapVirtualKeyA", "MapVirtualKeyW",
        };

        /// <summary>
        /// Each matching entry adds 10 to the score.
        /// </summary>
        private static readonly HashSet<string> NetworkImports = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WSASend", "WSAStartup", "send", "connect",
            "InternetOpenUrlA", "InternetOpenUrlW",
            "HttpSendRequestA", "HttpSendRequestW",
            "WinHttpSendRequest", "HttpOpenRequestA", "HttpOpenRequestW",
            "URLDownloadToFileA", "URLDownloadToFileW",
        };

        private readonly PeAnalyzer _pe;

        /// <summary>
        /// pe may be null, in which case AnalyzeFile reads the file but always returns false
        /// without parsing.
        /// </summary>
        public KeyloggerDetector(PeAnalyzer pe)
        {
            _pe = pe;
        }

        public bool AnalyzeFile(string filePath, out ThreatInfo threat)
        {
            threat = null;
            if (!QuarivioSettings.Current.KeyloggerDetectorEnabled) return false;
            try
            {
                // A FileAnalysisException from here or from parsing is rethrown unchanged. Any
                // other exception is logged and rethrown wrapped in InvalidOperationException.
                byte[] data = FileAnalysisPathGuard.ReadStableRegularFile(filePath, 16 * 1024 * 1024);
                if (_pe == null || !_pe.IsPeFile(data)) return false;
                PeInfo info = _pe.Parse(data);
                // No hash is supplied on this path, so the threat's Hash ends up empty.
                return AnalyzePeInfo(info, filePath, null, out threat);
            }
            catch (FileAnalysisException) { throw; }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("KeyloggerDetector", "Analyze failed: " + ex.Message); }
                catch { }
                throw new InvalidOperationException("Keylogger path analysis failed.", ex);
            }
        }

        internal bool AnalyzePeInfo(PeInfo info, string filePath, string sha256, out ThreatInfo threat)
        {
            threat = null;
            // Settings are checked again here because callers can reach this method without going
            // through AnalyzeFile.
            if (!QuarivioSettings.Current.KeyloggerDetectorEnabled || info == null || !info.IsValid) return false;
            try
            {
                var imports = info.Imports;
                int stealthHits   = imports.Count(i => StealthCaptureImports.Contains(NormalizeImport(i)));
                // Files without a stealth-capture import leave before the publisher signature
                // check runs. An empty filePath skips that check entirely.
                if (stealthHits == 0) return false;

                // Code-signing suppression. Microsoft IME DLLs
                // (MSUDC.DLL in System32, used for alternate input
                // personalization) import SetWindowsHookExW as a normal
                // IME mechanism.
                if (!string.IsNullOrWhiteSpace(filePath) &&
                    SystemSafelist.IsSignedByTrustedPublisher(filePath, out var pub))
                {
                    try { EventLogger.Instance.Info("KeyloggerDetector",
                        "Suppressed import-shape detection for trusted publisher " +
                        (pub ?? "(unnamed)") + ": " + filePath); }
                    catch { }
                    return false;
                }
                int networkHits   = imports.Count(i => NetworkImports.Contains(NormalizeImport(i)));
                bool writesFile   = imports.Any(i =>
                    NormalizeImport(i).Equals("CreateFileA", StringComparison.OrdinalIgnoreCase) ||
                    NormalizeImport(i).Equals("CreateFileW", StringComparison.OrdinalIgnoreCase) ||
                    NormalizeImport(i).Equals("WriteFile", StringComparison.OrdinalIgnoreCase));
                // A stealth import alone is not enough; at least one network or file-write import
                // is required.
                if (networkHits == 0 && !writesFile) return false;

                int ambientHits   = imports.Count(i => AmbientInputImports.Contains(NormalizeImport(i)));

                // Example: one SetWindowsHookExW (25), send and connect (20), WriteFile (10) and
                // three ambient imports (10) total 65 and are flagged. If info.IsSigned, the score
                // drops to 40 and is not flagged. Two stealth imports plus one network import
                // reach exactly 60.
                int score =
                    stealthHits * 25 +
                    networkHits * 10 +
                    (writesFile ? 10 : 0) +
                    (ambientHits >= 3 ? 10 : 0);
                // Author Authenticode presence reduces the score —
                // a signed binary still using a keylogger pattern is
                // worth looking at, but it's less likely to be malware.
                if (info.IsSigned) score -= 25;
                if (score < 60) return false;

                threat = new ThreatInfo
                {
                    FilePath    = filePath,
                    Hash        = sha256 ?? string.Empty,
                    ThreatName  = "Keylogger-pattern binary",
                    Severity    = ThreatSeverity.Medium,
                    Type        = ThreatType.Spyware,
                    Description = "PE imports include " + stealthHits +
                                  " stealth keystroke-capture API(s), " + networkHits +
                                  " exfil-capable network API(s)" +
                                  (writesFile ? " and local file-write APIs" : string.Empty) +
                                  ". Score " + score + ".",
                    DetectedAt  = DateTime.UtcNow,
                    Detector    = nameof(KeyloggerDetector),
                };
                ThreatIntel.MitreTagger.Tag(threat, "T1056.001");

                DefenseGraph.AddSignal(filePath, 0, null, null,
                    new DefenseSignal
                    {
                        Kind             = "Keylogger",
                        Detector         = nameof(KeyloggerDetector),
                        Detail           = "stealth=" + stealthHits + " ambient=" + ambientHits + " net=" + networkHits,
                        Severity         = threat.Severity,
                        MitreTechniqueId = "T1056.001",
                    });

                try { EventLogger.Instance.Warning("KeyloggerDetector", filePath + " score=" + score); }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("KeyloggerDetector", "Analyze failed: " + ex.Message); }
                catch { }
                // Unlike AnalyzeFile, failures here are logged and reported as no detection
                // instead of thrown.
                return false;
            }
        }

        /// <summary>
        /// Keeps the text after the first colon and before the first parenthesis, then trims.
        /// "user32.dll:SetWindowsHookExW" gives "SetWindowsHookExW", and "send (x)" gives "send".
        /// Null or empty input gives an empty string, which matches no set.
        /// </summary>
        private static string NormalizeImport(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            int colon = raw.IndexOf(':');
            string name = colon >= 0 ? raw.Substring(colon + 1) : raw;
            int paren = name.IndexOf('(');
            if (paren >= 0) name = name.Substring(0, paren);
            return name.Trim();
        }
    }
}
