using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quarivio.Core.FileAnalysis
{
    /// <summary>
    /// Multi-layer script deobfuscator that handles common malware obfuscation techniques.
    /// Supports PowerShell, JavaScript, VBScript, and encoded script payloads.
    /// </summary>
    public class ScriptDeobfuscator
    {
        /// <summary>
        /// Upper bound on rewrite passes in each of the three language loops. Each loop also exits
        /// early once a pass leaves the text unchanged. A value of zero or less returns the text
        /// untouched.
        /// </summary>
        private readonly int _maxDeobfuscationPasses;
        /// <summary>
        /// Compared against string.Length, so the limit counts UTF-16 characters rather than bytes.
        /// Longer input is returned without any rewriting.
        /// </summary>
        private readonly int _maxCodeLength;

        // Suspicious pattern databases
        private static readonly string[] SUSPICIOUS_PS_PATTERNS =
        {
            "Invoke-Expression", "IEX", "Invoke-Command", "Invoke-WebRequest", "Invoke-RestMethod",
            "New-Object Net.WebClient", "DownloadFile", "DownloadString", "DownloadData",
            "Start-Process", "Invoke-Item", "Add-Type", "Set-ItemProperty", "New-ItemProperty",
            "Set-MpPreference", "Disable-WindowsOptionalFeature",
            "Stop-Service", "Set-Service", "New-Service", "Register-ScheduledTask",
            "schtasks", "reg add", "net user", "net localgroup", "whoami",
            "Get-Process", "Stop-Process", "Remove-Item -Recurse",
            "Clear-EventLog", "Get-WmiObject", "Invoke-WmiMethod",
            "[System.Reflection.Assembly]", "[Runtime.InteropServices.Marshal]",
            "VirtualAlloc", "CreateThread", "memset", "kernel32.dll",
            "FromBase64String", "ToBase64String", "ConvertTo-SecureString", "SecureStringToBSTR"
        };

        /// <summary>
        /// As with the PowerShell list, entries are matched as case-insensitive substrings, so
        /// short ones such as "WMI" or "powershell" also hit inside longer words. A hit is recorded
        /// with the entry's own spelling.
        /// </summary>
        private static readonly string[] SUSPICIOUS_JS_PATTERNS =
        {
            "eval(", "Function(", "setTimeout(", "setInterval(",
            "document.write(", "document.createElement(",
            "WScript.Shell", "ActiveXObject(", "Scripting.FileSystemObject",
            "ADODB.Stream", "WScript.CreateObject(", "new XMLHttpRequest(",
            ".send(", "responseText", "responseBody",
            ".Run(", ".Exec(", ".ShellExecute(", ".RegWrite(", ".RegRead(",
            "WMI", "Win32_Process", "cmd.exe", "powershell", "cscript", "wscript"
        };

        private static readonly string[] SUSPICIOUS_VBS_PATTERNS =
        {
            "Execute(", "ExecuteGlobal(", "Eval(", "CreateObject(",
            "GetObject(", "WScript.Shell", "Scripting.FileSystemObject",
            "ADODB.Stream", "WinHttp.WinHttpRequest", "Shell.Application",
            "cmd /c", "powershell", "RegWrite", "Environment(", "Environ(",
            "Shell(", "AppActivate"
        };

        // URL and domain extraction patterns
        private static readonly Regex URL_REGEX = new Regex(
            @"https?://[a-zA-Z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex IP_REGEX = new Regex(
            @"\b(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b",
            RegexOptions.Compiled);

        private static readonly Regex DOMAIN_REGEX = new Regex(
            @"\b(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)+(?:[a-zA-Z]{2,})\b",
            RegexOptions.Compiled);

        private static readonly Regex FILEPATH_REGEX = new Regex(
            @"[A-Za-z]:\\[^\s""<>|*?]+",
            RegexOptions.Compiled);

        private static readonly Regex REGISTRY_KEY_REGEX = new Regex(
            @"(?:HKLM|HKCU|HKCR|HKU|HKCC|HKEY_[A-Z_]+)\\[^\s""<>|*?]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Defaults are ten passes per language loop and a limit of 10 * 1024 * 1024 = 10,485,760
        /// characters.
        /// </summary>
        public ScriptDeobfuscator()
        {
            _maxDeobfuscationPasses = 10;
            _maxCodeLength = 10 * 1024 * 1024; // 10MB max
        }

        /// <summary>
        /// maxCodeLengthMb is multiplied by 1024 * 1024 to get a character limit; for example, 5
        /// gives 5,242,880.
        /// </summary>
        public ScriptDeobfuscator(int maxPasses, int maxCodeLengthMb)
        {
            _maxDeobfuscationPasses = maxPasses;
            _maxCodeLength = maxCodeLengthMb * 1024 * 1024;
        }

        /// <summary>
        /// Deobfuscates script content. Applies generic deobfuscation if the type is not recognised.
        /// </summary>
        public ScriptAnalysisResult Deobfuscate(string code, string scriptType)
        {
            // Null or empty input and over-length input return early. Otherwise exactly one branch
            // of the switch rewrites the code, and every later step works on its output.
            // OriginalCode is normalised to an empty string so it is not null in the returned
            // result.
            var result = new ScriptAnalysisResult
            {
                OriginalCode = code ?? string.Empty
            };

            // Returns with only OriginalCode set here. Score, IOC lists and flags keep whatever
            // defaults ScriptAnalysisResult gives them.
            if (string.IsNullOrEmpty(code))
                return result;

            if (code.Length > _maxCodeLength)
            {
                result.DeobfuscatedCode = code;
                // The limit message is added to SuspiciousPatterns, so callers see it next to real
                // pattern hits. No score, IOC extraction or downloader and execution check runs
                // for such input.
                result.SuspiciousPatterns.Add("Code exceeds maximum analysis length");
                return result;
            }

            string deobfuscated = code;

            // The type name is compared case-insensitively. Null becomes empty and so falls into
            // the default branch.
            string detectedType = (scriptType ?? string.Empty).ToLowerInvariant();

            switch (detectedType)
            {
                case "powershell":
                case "ps1":
                case "ps":
                    deobfuscated = DeobfuscatePowerShell(code);
                    // Patterns are searched in the rewritten text, so keywords hidden by encoding
                    // or concatenation in the original are found once resolved.
                    DetectSuspiciousPatterns(deobfuscated, SUSPICIOUS_PS_PATTERNS, result);
                    break;
                case "javascript":
                case "js":
                case "jscript":
                    deobfuscated = DeobfuscateJavaScript(code);
                    DetectSuspiciousPatterns(deobfuscated, SUSPICIOUS_JS_PATTERNS, result);
                    break;
                case "vbs":
                case "vbe":
                case "vbscript":
                    deobfuscated = DeobfuscateVbScript(code);
                    DetectSuspiciousPatterns(deobfuscated, SUSPICIOUS_VBS_PATTERNS, result);
                    break;
                default:
                    // Try generic deobfuscation
                    deobfuscated = DeobfuscateGeneric(code);
                    // With no known type, the code is checked against both the PowerShell and
                    // JavaScript lists.
                    DetectSuspiciousPatterns(deobfuscated, SUSPICIOUS_PS_PATTERNS, result);
                    DetectSuspiciousPatterns(deobfuscated, SUSPICIOUS_JS_PATTERNS, result);
                    break;
            }

            result.DeobfuscatedCode = deobfuscated;
            // The score uses both texts, so it reflects how much rewriting happened as well as
            // properties of the raw input.
            result.ObfuscationScore = CalculateObfuscationScore(code, deobfuscated);
            // IOCs are taken from both texts: the rewritten one exposes hidden URLs, and the
            // original still holds its literal form. The duplicate checks in ExtractIocs keep each
            // value once.
            ExtractIocs(deobfuscated, result);
            ExtractIocs(code, result);
            // Both flags come from keyword checks on the rewritten text only.
            result.HasDownloader = CheckForDownloader(deobfuscated);
            result.HasExecution = CheckForExecution(deobfuscated);

            return result;
        }

        #region PowerShell Deobfuscation

        /// <summary>
        /// Deobfuscate PowerShell encoded commands, string concatenation, backtick escaping, etc.
        /// </summary>
        private string DeobfuscatePowerShell(string code)
        {
            // Runs the eight rewrites in a fixed order on each pass, and the order matters.
            // Decoding -EncodedCommand first lets the later steps work on the decoded script.
            // Concatenation runs before the [char] step, so pieces produced by [char] are joined
            // only on the next pass. Example: [char]72+[char]105 becomes 'H'+'i' in pass one and
            // 'Hi' in pass two. Pass three changes nothing, so the loop stops.
            string result = code;
            int passes = 0;

            while (passes < _maxDeobfuscationPasses)
            {
                string before = result;
                passes++;

                // Decode EncodedCommand (-enc, -encodedcommand)
                result = DecodeEncodedCommand(result);

                // Remove backtick escaping
                result = RemoveBackticks(result);

                // Resolve string concatenation: "str" + "ing" -> "string"
                result = ResolvePowerShellStringConcat(result);

                // Resolve [char] code conversions
                result = ResolvePowerShellCharCodes(result);

                // Resolve format strings: "{0}{1}" -f "a","b"
                result = ResolvePowerShellFormatStrings(result);

                // Resolve .Replace() calls
                result = ResolvePowerShellReplace(result);

                // Resolve variable substitution for simple cases
                result = ResolveVariableExpansion(result);

                // Clean up extra whitespace
                result = CleanWhitespace(result);

                if (result == before) break;
            }

            return result;
        }

        /// <summary>
        /// Decodes -EncodedCommand / -enc base64 payloads (typically UTF-16LE encoded).
        /// </summary>
        private string DecodeEncodedCommand(string code)
        {
            // Handles only the first -enc or -encodedcommand flag (any case) per call; the outer
            // loop finds further or nested ones on later passes. The flag and its base64 argument
            // are replaced by the decoded text, read as UTF-16LE (Encoding.Unicode), the encoding
            // PowerShell uses for encoded commands.
            var match = Regex.Match(code,
                @"-(?:enc(?:odedcommand)?)\s+([A-Za-z0-9+/=]+)",
                RegexOptions.IgnoreCase);

            if (!match.Success)
                return code;

            try
            {
                // Invalid base64, such as a length that is not a multiple of four, throws a
                // FormatException, and the catch returns the text as it was.
                byte[] bytes = Convert.FromBase64String(match.Groups[1].Value);
                string decoded = Encoding.Unicode.GetString(bytes);
                // Text before and after the match is kept, so other arguments on the same command
                // line stay around the decoded script.
                return code.Substring(0, match.Index) + decoded + code.Substring(match.Index + match.Length);
            }
            catch
            {
                return code;
            }
        }

        /// <summary>
        /// Removes backtick escape characters used to obfuscate PowerShell keywords.
        /// </summary>
        private string RemoveBackticks(string code)
        {
            // Walks the text once. A backtick followed by a letter or another backtick is dropped,
            // so I`E`X becomes IEX. A backtick before any other character, such as `$, is kept
            // with that character. For a doubled backtick only the first is dropped; the second is
            // then judged by what follows it. A backtick as the very last character is kept.
            StringBuilder sb = new StringBuilder(code.Length);
            bool inString = false;
            char stringChar = '\0';

            for (int i = 0; i < code.Length; i++)
            {
                // Records which quote opened the current literal so that only the same quote
                // character closes it. The backtick rule below applies both inside and outside
                // literals.
                if (!inString && (code[i] == '"' || code[i] == '\''))
                {
                    inString = true;
                    stringChar = code[i];
                    sb.Append(code[i]);
                    continue;
                }

                if (inString && code[i] == stringChar)
                {
                    inString = false;
                    sb.Append(code[i]);
                    continue;
                }

                if (code[i] == '`' && i + 1 < code.Length)
                {
                    char next = code[i + 1];
                    // Keep the backtick before non-letter characters, drop it otherwise
                    if (!char.IsLetter(next) && next != '`')
                    {
                        sb.Append(code[i]);
                    }
                    continue;
                }

                sb.Append(code[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Resolves PowerShell string concatenation patterns like "str" + "ing".
        /// </summary>
        private string ResolvePowerShellStringConcat(string code)
        {
            // Handle double-quoted strings
            var concatRegex = new Regex(@"""([^""]*)""\s*\+\s*""([^""]*)""", RegexOptions.Compiled);
            // Joins adjacent double-quoted literals, then single-quoted ones; a mixed pair such as
            // "a"+'b' is not joined. Regex.Replace merges non-overlapping pairs from left to
            // right, so "a"+"b"+"c" becomes "ab"+"c" on the first iteration and "abc" on the
            // second. Each loop stops when nothing changes or after 50 iterations.
            string result = code;

            int iterations = 0;
            while (iterations < 50)
            {
                string before = result;
                result = concatRegex.Replace(result, "\"$1$2\"");
                if (result == before) break;
                iterations++;
            }

            // Handle single-quoted strings
            concatRegex = new Regex(@"'([^']*)'\s*\+\s*'([^']*)'", RegexOptions.Compiled);
            iterations = 0;
            while (iterations < 50)
            {
                string before = result;
                result = concatRegex.Replace(result, "'$1$2'");
                if (result == before) break;
                iterations++;
            }

            return result;
        }

        /// <summary>
        /// Resolves PowerShell [char] conversions like [char]72 -> H.
        /// </summary>
        private string ResolvePowerShellCharCodes(string code)
        {
            // Each [char]N with N in 0..65535 becomes a one-character single-quoted literal; for
            // example, [char]72 becomes 'H', which the concatenation step merges on the next pass.
            // Larger values, or digit runs too long for int, leave the match as written.
            var charRegex = new Regex(@"\[char\]\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return charRegex.Replace(code, m =>
            {
                if (int.TryParse(m.Groups[1].Value, out int charCode))
                {
                    if (charCode >= 0 && charCode <= 0xFFFF)
                        return "'" + ((char)charCode) + "'";
                }
                return m.Value;
            });
        }

        /// <summary>
        /// Resolves PowerShell format strings like "{0}{1}" -f "Co","mmand".
        /// </summary>
        private string ResolvePowerShellFormatStrings(string code)
        {
            // Matches only a double-quoted format string that starts with a {n} placeholder,
            // followed by single-quoted arguments. Arguments are substituted by position with
            // plain string replacement, so "{1}{0}" -f 'll','She' gives "Shell". A placeholder
            // with no matching argument stays in the output.
            var fmtRegex = new Regex(
                @"""(\{[0-9]+\}(?:[^""]*\{[0-9]+\})*[^""]*)""\s*-f\s*('(?:[^']*)'(?:\s*,\s*'[^']*')*)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            return fmtRegex.Replace(code, m =>
            {
                try
                {
                    string format = m.Groups[1].Value;
                    string args = m.Groups[2].Value;

                    var argList = new List<string>();
                    foreach (Match argMatch in Regex.Matches(args, @"'([^']*)'"))
                    {
                        argList.Add(argMatch.Groups[1].Value);
                    }

                    string result = format;
                    for (int i = 0; i < argList.Count; i++)
                    {
                        result = result.Replace("{" + i + "}", argList[i]);
                    }

                    return "\"" + result + "\"";
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Resolves PowerShell .Replace() method calls to fully static strings.
        /// </summary>
        private string ResolvePowerShellReplace(string code)
        {
            // Folds one or more chained .Replace("old","new") calls on a double-quoted literal
            // into one literal, applying the calls left to right. For example,
            // "Wxb".Replace("x","e") gives "Web". Only double-quoted arguments are recognised.
            var replaceRegex = new Regex(
                @"""([^""]*)""\s*(?:\.\s*[Rr]eplace\s*\(\s*""([^""]*)""\s*,\s*""([^""]*)""\s*\))+",
                RegexOptions.Compiled);

            return replaceRegex.Replace(code, m =>
            {
                try
                {
                    string str = m.Groups[1].Value;
                    var seqRegex = new Regex(@"\.?\s*[Rr]eplace\s*\(\s*""([^""]*)""\s*,\s*""([^""]*)""\s*\)");
                    // Every match starts at the opening quote of the literal. Skipping
                    // Groups[1].Length + 2 characters therefore drops the literal and both its
                    // quotes, so only the .Replace calls are rescanned.
                    foreach (Match repl in seqRegex.Matches(m.Value.Substring(m.Groups[1].Length + 2)))
                    {
                        // string.Replace throws on an empty search value, as in .Replace("","x").
                        // The catch then leaves the whole matched expression unchanged.
                        str = str.Replace(repl.Groups[1].Value, repl.Groups[2].Value);
                    }
                    return "\"" + str + "\"";
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Simple variable expansion for straightforward $var = "value" patterns.
        /// </summary>
        private string ResolveVariableExpansion(string code)
        {
            // Collects $name = "value" and $name = 'value' assignments with non-empty values,
            // comparing names case-insensitively. A double-quoted assignment wins over a
            // single-quoted one for the same name. Among double-quoted ones, the last in the text
            // wins.
            var varAssignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var assignRegex = new Regex(@"\$(\w+)\s*=\s*""([^""]+)""", RegexOptions.Compiled);
            foreach (Match m in assignRegex.Matches(code))
            {
                varAssignments[m.Groups[1].Value] = m.Groups[2].Value;
            }

            var assignRegex2 = new Regex(@"\$(\w+)\s*=\s*'([^']+)'", RegexOptions.Compiled);
            foreach (Match m in assignRegex2.Matches(code))
            {
                if (!varAssignments.ContainsKey(m.Groups[1].Value))
                    varAssignments[m.Groups[1].Value] = m.Groups[2].Value;
            }

            string result = code;
            foreach (var kvp in varAssignments)
            {
                // The lookbehind skips uses preceded by = or $, and the lookahead skips the
                // assignment target itself. So $u = "a"; get $u becomes $u = "a"; get "a".
                var usageRegex = new Regex(@"(?<![=$])\$" + Regex.Escape(kvp.Key) + @"(?!\s*=)", RegexOptions.IgnoreCase);
                // Uses a MatchEvaluator rather than a replacement string, so $ characters in the
                // value are inserted literally instead of being read as group references.
                result = usageRegex.Replace(result, m => "\"" + kvp.Value + "\"");
            }

            return result;
        }

        #endregion

        #region JavaScript Deobfuscation

        /// <summary>
        /// Deobfuscate JavaScript/JScript: fromCharCode, hex escapes, eval extraction, etc.
        /// </summary>
        private string DeobfuscateJavaScript(string code)
        {
            // Uses the same loop structure as PowerShell. Character-code and escape decoding run
            // before the array-join and concatenation steps, so literals they produce are combined
            // in the same pass. eval extraction runs last and sees the most resolved text.
            string result = code;
            int passes = 0;

            while (passes < _maxDeobfuscationPasses)
            {
                string before = result;
                passes++;

                // Resolve String.fromCharCode() calls
                result = ResolveJsFromCharCode(result);

                // Resolve \x hex escapes
                result = ResolveJsHexEscapes(result);

                // Resolve \ddd octal escapes
                result = ResolveJsOctalEscapes(result);

                // Resolve \u Unicode escapes
                result = ResolveJsUnicodeEscapes(result);

                // Resolve unescape() calls
                result = ResolveJsUnescape(result);

                // Resolve decodeURIComponent
                result = ResolveJsDecodeUri(result);

                // Resolve Array join concatenation
                result = ResolveJsArrayJoin(result);

                // Resolve simple string concat
                result = ResolveJsStringConcat(result);

                // Extract eval arguments
                result = ExtractEvalArgument(result);

                if (result == before) break;
            }

            return result;
        }

        /// <summary>
        /// Resolves String.fromCharCode(72, 101, 108, 108, 111) -> "Hello".
        /// </summary>
        private string ResolveJsFromCharCode(string code)
        {
            // Accepts only argument lists made entirely of decimal or 0x-prefixed hex integers;
            // for example, String.fromCharCode(72, 0x69) becomes "Hi". A single non-numeric
            // argument, such as a variable, leaves the whole call unchanged, and a malformed hex
            // value is caught the same way. Values outside 0..65535 produce no character. The
            // argument text ends at the first ')'.
            var fromCharCodeRegex = new Regex(
                @"String\.fromCharCode\s*\(([^)]+)\)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            return fromCharCodeRegex.Replace(code, m =>
            {
                try
                {
                    string[] codeStrs = m.Groups[1].Value.Split(',');
                    StringBuilder sb = new StringBuilder();
                    foreach (string cs in codeStrs)
                    {
                        string trimmed = cs.Trim();
                        int charCode;
                        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                            charCode = Convert.ToInt32(trimmed, 16);
                        else if (!int.TryParse(trimmed, out charCode))
                            return m.Value;

                        if (charCode >= 0 && charCode <= 0xFFFF)
                            sb.Append((char)charCode);
                    }
                    return "\"" + sb.ToString() + "\"";
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Resolves \x41 hex escape sequences in strings.
        /// </summary>
        private string ResolveJsHexEscapes(string code)
        {
            // Decodes \xHH anywhere in the text, not only inside literals, into the raw character;
            // for example, \x41 becomes A.
            var hexRegex = new Regex(@"\\x([0-9a-fA-F]{2})", RegexOptions.Compiled);
            return hexRegex.Replace(code, m =>
            {
                try
                {
                    char ch = (char)Convert.ToInt32(m.Groups[1].Value, 16);
                    return ch.ToString();
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Resolves \ddd octal escape sequences in strings.
        /// </summary>
        private string ResolveJsOctalEscapes(string code)
        {
            // Matches one to three octal digits, and a three-digit form must start with 0-3. The
            // largest value is therefore \377 = 255, and \101 becomes A (65). This runs after the
            // hex step, so \x sequences are already resolved. A lone \0 becomes a NUL character.
            var octalRegex = new Regex(@"\\([0-3]?[0-7]{1,2})", RegexOptions.Compiled);
            return octalRegex.Replace(code, m =>
            {
                try
                {
                    int val = Convert.ToInt32(m.Groups[1].Value, 8);
                    if (val <= 0xFF)
                        return ((char)val).ToString();
                    return m.Value;
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Resolves \uXXXX Unicode escape sequences.
        /// </summary>
        private string ResolveJsUnicodeEscapes(string code)
        {
            var uniRegex = new Regex(@"\\u([0-9a-fA-F]{4})", RegexOptions.Compiled);
            return uniRegex.Replace(code, m =>
            {
                try
                {
                    char ch = (char)Convert.ToInt32(m.Groups[1].Value, 16);
                    return ch.ToString();
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Resolves unescape("%41%42") patterns.
        /// </summary>
        private string ResolveJsUnescape(string code)
        {
            // Decodes the double-quoted argument of unescape(). %XX takes two hex digits and
            // %uXXXX takes four. Any other character, or a % with fewer than two characters after
            // it, is copied as is. If a sequence is not valid hex, such as %zz or a %u too near
            // the end for four digits, Convert throws and the whole call stays unchanged.
            var ueRegex = new Regex(@"unescape\s*\(\s*""([^""]*)""\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return ueRegex.Replace(code, m =>
            {
                try
                {
                    string encoded = m.Groups[1].Value;
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < encoded.Length; i++)
                    {
                        if (encoded[i] == '%' && i + 2 < encoded.Length)
                        {
                            if (encoded[i + 1] == 'u' && i + 5 < encoded.Length)
                            {
                                int code2 = Convert.ToInt32(encoded.Substring(i + 2, 4), 16);
                                sb.Append((char)code2);
                                // Adds 5 to skip the u and the four digits; the loop's own i++
                                // then lands just past the six-character sequence.
                                i += 5;
                            }
                            else
                            {
                                int code2 = Convert.ToInt32(encoded.Substring(i + 1, 2), 16);
                                sb.Append((char)code2);
                                i += 2;
                            }
                        }
                        else
                        {
                            sb.Append(encoded[i]);
                        }
                    }
                    return "\"" + sb.ToString() + "\"";
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Resolves decodeURIComponent() patterns.
        /// </summary>
        private string ResolveJsDecodeUri(string code)
        {
            // Only a double-quoted literal argument is decoded. Uri.UnescapeDataString resolves
            // its percent escapes, and the result is wrapped in double quotes.
            var decRegex = new Regex(@"decodeURIComponent\s*\(\s*""([^""]*)""\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return decRegex.Replace(code, m =>
            {
                try
                {
                    string encoded = m.Groups[1].Value;
                    string decoded = Uri.UnescapeDataString(encoded);
                    return "\"" + decoded + "\"";
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Resolves JavaScript array join concatenation like ['H','e','l','l','o'].join('').
        /// </summary>
        private string ResolveJsArrayJoin(string code)
        {
            // Turns an array literal of quoted strings followed by .join(sep) into one
            // double-quoted literal. For example, ['H','i'].join('') gives "Hi" and
            // ['a','b'].join('-') gives "a-b". Elements may use either quote but cannot contain a
            // quote of either kind. Any non-string element prevents the match.
            var arrayJoinRegex = new Regex(
                @"\[([""'][^""']*[""'](?:\s*,\s*[""'][^""']*[""'])*)\]\s*\.\s*join\s*\(\s*[""']([^""']*)[""']\s*\)",
                RegexOptions.Compiled);

            return arrayJoinRegex.Replace(code, m =>
            {
                try
                {
                    string arrayContent = m.Groups[1].Value;
                    string separator = m.Groups[2].Value;

                    var elements = new List<string>();
                    var elementRegex = new Regex(@"[""']([^""']*)[""']");
                    foreach (Match el in elementRegex.Matches(arrayContent))
                    {
                        elements.Add(el.Groups[1].Value);
                    }

                    return "\"" + string.Join(separator, elements) + "\"";
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Simple JavaScript string concatenation resolution.
        /// </summary>
        private string ResolveJsStringConcat(string code)
        {
            // Joins double-quoted literals separated by +, repeating because each Replace merges
            // only non-overlapping pairs. It stops when nothing changes or after 100 iterations.
            // Single-quoted JavaScript literals are not joined by this step.
            var concatRegex = new Regex(@"""([^""]*)""\s*\+\s*""([^""]*)""", RegexOptions.Compiled);
            string result = code;
            int iterations = 0;

            while (iterations < 100)
            {
                string before = result;
                result = concatRegex.Replace(result, "\"$1$2\"");
                if (result == before) break;
                iterations++;
            }

            return result;
        }

        /// <summary>
        /// Extracts the argument of eval() and appends it as additional code.
        /// </summary>
        private string ExtractEvalArgument(string code)
        {
            // Looks only at the first eval( in the text, matched in any case. Its argument runs to
            // the first ')', is trimmed, and is used only when it is a double-quoted literal. The
            // quotes are stripped and the content is appended on a new line, so later passes and
            // the pattern checks see the evaluated code. A non-literal argument, such as a
            // variable, leaves the text unchanged.
            var evalRegex = new Regex(@"eval\s*\(\s*([^)]+)\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Match m = evalRegex.Match(code);
            if (m.Success)
            {
                string arg = m.Groups[1].Value.Trim();
                if (arg.StartsWith("\"") && arg.EndsWith("\""))
                {
                    string inner = arg.Substring(1, arg.Length - 2);
                    return code + Environment.NewLine + inner;
                }
            }
            return code;
        }

        #endregion

        #region VBScript Deobfuscation

        /// <summary>
        /// Resolves Chr codes, then joins &amp; concatenations, then appends Execute content, in
        /// the same loop structure as the other languages. Chr output is joined within the same
        /// pass. Example: Chr(72) &amp; Chr(105) becomes "H" &amp; "i" and then "Hi".
        /// </summary>
        private string DeobfuscateVbScript(string code)
        {
            string result = code;
            int passes = 0;

            while (passes < _maxDeobfuscationPasses)
            {
                string before = result;
                passes++;

                // Resolve Chr()/ChrW()/ChrB() sequences
                result = ResolveVbsChrSequences(result);

                // Resolve string concatenation
                result = ResolveVbsStringConcat(result);

                // Extract Execute() content
                result = ExtractVbsExecuteContent(result);

                if (result == before) break;
            }

            return result;
        }

        /// <summary>
        /// Chr, ChrW and ChrB (any case) with a decimal argument become a one-character
        /// double-quoted literal. Values above 65535 stay as written. Numbers too large for int
        /// make int.Parse throw, and the catch returns the match unchanged.
        /// </summary>
        private string ResolveVbsChrSequences(string code)
        {
            var chrRegex = new Regex(@"Chr[WB]?\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return chrRegex.Replace(code, m =>
            {
                try
                {
                    int charCode = int.Parse(m.Groups[1].Value);
                    if (charCode >= 0 && charCode <= 0xFFFF)
                        return "\"" + ((char)charCode) + "\"";
                    return m.Value;
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Uses the same joining rule as the JavaScript version but with &amp; as the operator, for
        /// up to 100 iterations. For example, "a" &amp; "b" &amp; "c" needs two iterations.
        /// </summary>
        private string ResolveVbsStringConcat(string code)
        {
            var concatRegex = new Regex(@"""([^""]*)""\s*&\s*""([^""]*)""", RegexOptions.Compiled);
            string result = code;
            int iterations = 0;

            while (iterations < 100)
            {
                string before = result;
                result = concatRegex.Replace(result, "\"$1$2\"");
                if (result == before) break;
                iterations++;
            }

            return result;
        }

        /// <summary>
        /// Uses only the first Execute or ExecuteGlobal call whose argument is a double-quoted
        /// literal, and appends its content on a new line. The literal cannot contain a quote, so a
        /// doubled "" escape inside it prevents the match.
        /// </summary>
        private string ExtractVbsExecuteContent(string code)
        {
            var execRegex = new Regex(
                @"(?:Execute|ExecuteGlobal)\s*\(\s*""([^""]*)""\s*\)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            Match m = execRegex.Match(code);
            if (m.Success)
            {
                string inner = m.Groups[1].Value;
                return code + Environment.NewLine + inner;
            }
            return code;
        }

        #endregion

        #region Generic Deobfuscation

        /// <summary>
        /// Runs once rather than in a loop. It finds runs of at least 40 base64 characters, plus up
        /// to two = signs, bounded by a non-base64 character or the start or end of the text, and
        /// appends readable decodings below the original. Matches are collected before anything is
        /// appended, so decoded text is not rescanned.
        /// </summary>
        private string DeobfuscateGeneric(string code)
        {
            string result = code;

            // Decode embedded base64 payloads and append them
            var base64Regex = new Regex(@"(?:^|[^A-Za-z0-9+/])([A-Za-z0-9+/]{40,}={0,2})(?:[^A-Za-z0-9+/]|$)", RegexOptions.Compiled);
            var matches = base64Regex.Matches(result);
            foreach (Match m in matches)
            {
                try
                {
                    // A run whose length or padding is not valid base64 throws, and the empty
                    // catch skips it, as it does any other failure for that run.
                    byte[] decoded = Convert.FromBase64String(m.Groups[1].Value);
                    string decodedStr = Encoding.UTF8.GetString(decoded);
                    // A UTF-8 decoding is kept only if it is longer than five characters and
                    // contains no control characters other than CR, LF and tab.
                    if (decodedStr.All(c => !char.IsControl(c) || c == '\r' || c == '\n' || c == '\t') && decodedStr.Length > 5)
                    {
                        result += Environment.NewLine + "[Base64 decoded]: " + decodedStr;
                    }

                    // Also try Unicode
                    string unicodeStr = Encoding.Unicode.GetString(decoded);
                    // The same bytes are also read as UTF-16LE. That text is added when it passes
                    // the same test and differs from the UTF-8 reading, so one run can produce
                    // both labelled lines.
                    if (unicodeStr.All(c => !char.IsControl(c) || c == '\r' || c == '\n' || c == '\t') &&
                        unicodeStr.Length > 5 && unicodeStr != decodedStr)
                    {
                        result += Environment.NewLine + "[Base64 decoded UTF-16]: " + unicodeStr;
                    }
                }
                catch { }
            }

            return result;
        }

        #endregion

        #region Pattern Detection

        /// <summary>
        /// Lowercases the code once and each pattern per check with invariant rules, which makes
        /// this a case-insensitive substring search. A pattern is stored with its list spelling and
        /// skipped if already present, so the default branch's two scans do not record an entry
        /// twice.
        /// </summary>
        private void DetectSuspiciousPatterns(string code, string[] patterns, ScriptAnalysisResult result)
        {
            if (string.IsNullOrEmpty(code))
                return;

            string lowerCode = code.ToLowerInvariant();

            foreach (string pattern in patterns)
            {
                if (lowerCode.Contains(pattern.ToLowerInvariant()))
                {
                    if (!result.SuspiciousPatterns.Contains(pattern))
                        result.SuspiciousPatterns.Add(pattern);
                }
            }
        }

        /// <summary>
        /// Adds independent weights and caps the total at 1.0. Only the length-change term compares
        /// both texts; entropy, special characters, word length and indicators are measured on the
        /// original. Example: a 1000-character original rewritten to 400 characters adds min(0.6 *
        /// 0.3, 0.2) = 0.18. Entropy above 6 bits adds 0.25 in total.
        /// </summary>
        private double CalculateObfuscationScore(string original, string deobfuscated)
        {
            if (string.IsNullOrEmpty(original))
                return 0.0;

            double score = 0.0;

            // Factor 1: Length change ratio
            if (original != deobfuscated)
            {
                double lengthChange = (double)Math.Abs(original.Length - deobfuscated.Length) / Math.Max(original.Length, 1);
                score += Math.Min(lengthChange * 0.3, 0.2);
            }

            // Factor 2: Shannon entropy of the original
            double entropy = CalculateEntropy(original);
            // Entropy is in bits per character, and k distinct characters give at most log2(k)
            // bits. Passing 5 therefore needs at least 33 distinct characters, and passing 6 needs
            // at least 65.
            if (entropy > 5.0) score += 0.15;
            if (entropy > 6.0) score += 0.1;

            // Factor 3: High ratio of special characters
            double specialCharRatio = (double)original.Count(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c)) / Math.Max(original.Length, 1);
            // Counts every character that is neither a letter, a digit nor whitespace. A share
            // above 30% of the text adds 0.15.
            if (specialCharRatio > 0.3) score += 0.15;

            // Factor 4: Average word length (encoded obfuscation tends to have longer strings)
            string[] words = original.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Split already drops empty entries. DefaultIfEmpty("") gives an average of 0 for
            // whitespace-only text, instead of letting Average throw on an empty sequence.
            double avgWordLen = words.Where(w => w.Length > 0).DefaultIfEmpty("").Average(w => w.Length);
            if (avgWordLen > 30) score += 0.1;

            // Factor 5: String obfuscation indicators
            var obfuscationIndicators = new[]
            {
                "fromBase64", "EncodedCommand", "FromCharCode", "chr(", "\\x", "\\u00",
                "unescape"
            };

            int indicatorCount = 0;
            string lowerOriginal = original.ToLowerInvariant();
            foreach (var indicator in obfuscationIndicators)
            {
                if (lowerOriginal.Contains(indicator.ToLowerInvariant()))
                    indicatorCount++;
            }
            // Each indicator counts once however often it appears, at 0.05 each. For example,
            // three distinct indicators add 0.15, and five still add only the 0.2 cap.
            score += Math.Min(indicatorCount * 0.05, 0.2);

            return Math.Min(score, 1.0);
        }

        /// <summary>
        /// Computes Shannon entropy over UTF-16 characters as the sum of -p log2 p, where p is each
        /// distinct character's share of the text. For example, "aabb" gives 1.0 and "abcd" gives
        /// 2.0. Empty text returns 0.
        /// </summary>
        private double CalculateEntropy(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0.0;

            var char_frequency = new Dictionary<char, int>();
            foreach (char c in text)
            {
                if (char_frequency.ContainsKey(c))
                    char_frequency[c]++;
                else
                    char_frequency[c] = 1;
            }

            double entropy = 0.0;
            double len = text.Length;

            foreach (int freq in char_frequency.Values)
            {
                double p = freq / len;
                if (p > 0)
                    entropy -= p * Math.Log(p, 2);
            }

            return entropy;
        }

        /// <summary>
        /// Adds URLs and IPv4 addresses to the result lists, skipping values already present. This
        /// lets it run on both the original and the rewritten text without creating duplicates.
        /// </summary>
        private void ExtractIocs(string code, ScriptAnalysisResult result)
        {
            if (string.IsNullOrEmpty(code))
                return;

            // Extract URLs
            foreach (Match m in URL_REGEX.Matches(code))
            {
                string url = m.Value.TrimEnd('.', ',', ';', ')');
                if (!result.ExtractedUrls.Contains(url))
                    result.ExtractedUrls.Add(url);
            }

            // Extract IP addresses
            foreach (Match m in IP_REGEX.Matches(code))
            {
                string ip = m.Value;
                // Drops only these three exact addresses; other private or reserved addresses are
                // kept.
                if (ip != "0.0.0.0" && ip != "127.0.0.1" && ip != "255.255.255.255")
                {
                    if (!result.ExtractedIps.Contains(ip))
                        result.ExtractedIps.Add(ip);
                }
            }
        }

        /// <summary>
        /// Returns true if any listed name occurs as a case-insensitive substring. Short entries
        /// such as wget or curl also match inside longer words.
        /// </summary>
        private bool CheckForDownloader(string code)
        {
            if (string.IsNullOrEmpty(code))
                return false;

            var downloaders = new[]
            {
                "DownloadFile", "DownloadString", "DownloadData", "URLDownloadToFile",
                "Invoke-WebRequest", "wget", "curl", "Net.WebClient", "XmlHttp",
                "WinHttp", "bitsadmin", "certutil", "Invoke-RestMethod",
                "New-Object System.Net", "WebRequest", "HttpWebRequest"
            };

            string lower = code.ToLowerInvariant();
            return downloaders.Any(d => lower.Contains(d.ToLowerInvariant()));
        }

        /// <summary>
        /// Uses the same substring test as CheckForDownloader. IEX is listed only with a following
        /// space or '(', so the three letters alone do not count unless one of those characters
        /// follows.
        /// </summary>
        private bool CheckForExecution(string code)
        {
            if (string.IsNullOrEmpty(code))
                return false;

            var executors = new[]
            {
                "Invoke-Expression", "IEX ", "IEX(", "Eval(", "Execute(", "ExecuteGlobal(",
                "WScript.Shell", "Shell.Application", "Start-Process", "cmd /c",
                "cmd.exe", "powershell.exe", ".Run(", ".Exec(", "ShellExecute",
                "CreateProcess", "WinExec", "System("
            };

            string lower = code.ToLowerInvariant();
            return executors.Any(e => lower.Contains(e.ToLowerInvariant()));
        }

        /// <summary>
        /// Splits on CRLF, CR or LF, trims trailing whitespace from each line and rejoins with
        /// Environment.NewLine; leading indentation is kept. Running this at the end of every
        /// PowerShell pass keeps line endings uniform before the before-and-after comparison.
        /// </summary>
        private string CleanWhitespace(string code)
        {
            if (string.IsNullOrEmpty(code))
                return code;

            var lines = code.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                           .Select(l => l.TrimEnd());
            return string.Join(Environment.NewLine, lines);
        }

        #endregion
    }
}
