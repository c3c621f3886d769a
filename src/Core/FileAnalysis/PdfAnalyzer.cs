/*
 * Inspects PDF bytes for scripts, automatic actions, embedded executables and exploit markers, and
 * returns a PdfAnalysisResult with findings and a risk score from 0 to 1. Analyze(path) checks the
 * path, refuses reparse points, directories, devices and oversize files, reads the whole file and
 * turns validation and I/O errors into incomplete reasons. Analyze(bytes) goes straight to the
 * size check. AnalyzeCore then runs object parsing, page counting, and the JavaScript, action,
 * embedded-file, encryption and exploit scans in that order. All of these steps share one
 * AnalysisBudget, which caps derived bytes, retained stream bytes, regex matches and recorded
 * reasons for the run. When a budget limit is reached, a reason is recorded on the result and the
 * step continues or stops with partial data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Quarivio.Core.FileAnalysis {
    public class PdfAnalyzer {
        internal const int DefaultMaxInputBytes = 32 * 1024 * 1024;
        internal const int MaximumConfiguredMegabytes = 256;
        internal const int DefaultMaxObjects = 4096;
        internal const int MaximumObjects = 10000;
        /// <summary>
        /// Object text is sliced to at most this many characters; a longer object is cut and
        /// reported.
        /// </summary>
        internal const int MaxObjectCharacters = 1024 * 1024;
        internal const int MaxPropertiesPerObject = 256;
        /// <summary>
        /// Encoded streams above this size are not decoded; only a raw prefix is retained.
        /// </summary>
        internal const int MaxEncodedStreamBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Upper bound on one decoder's output, further lowered by the remaining derived budget.
        /// </summary>
        internal const int MaxDecodedStreamBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Per-stream cap on bytes kept in PdfObject.Stream.
        /// </summary>
        internal const int MaxRetainedStreamBytes = 512 * 1024;
        /// <summary>
        /// Run-wide cap on retained stream bytes across all objects.
        /// </summary>
        internal const int MaxTotalRetainedStreamBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Run-wide cap on derived work, counting object text, decoded stream bytes and analysed
        /// script characters together.
        /// </summary>
        internal const int MaxTotalDerivedBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Run-wide count of regex matches across every GetMatches call.
        /// </summary>
        internal const int MaxRegexMatches = 8192;
        internal const int MaxFindings = 256;
        internal const int MaxInlineScriptCharacters = 256 * 1024;
        /// <summary>
        /// Number of reasons the budget records before writing a single omitted-reasons note.
        /// FindMatchingClose also uses it as its nesting limit.
        /// </summary>
        internal const int MaxIncompleteReasons = 64;
        internal const int MaxIncompleteReasonCharacters = 8192;

        private static readonly byte[] PdfHeader = Encoding.ASCII.GetBytes("%PDF");
        /// <summary>
        /// Per-match timeout given to every Regex built in GetMatches. A timeout marks the result
        /// incomplete and keeps the matches found so far.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
        private readonly int _maxFileSize;
        private readonly int _maxObjects;

        /// <summary>
        /// Matched case-insensitively, and each one present in a script adds its own finding.
        /// </summary>
        private static readonly string[] SuspiciousJsPatterns = new[] {
            "eval(", "unescape(", "String.fromCharCode(", "document.write(",
            "app.doc", "util.printf", "spell.customDictionaryOpen",
            "media.newPlayer", "Collab.collectEmailInfo", "Collab.getIcon",
            "util.printd", "app.setTimeOut", "getAnnots", "getIcon",
            "this.exportDataObject", "app.launchURL"
        };

        /// <summary>
        /// The heap-spray finding needs at least three of these in one script; a single one adds
        /// nothing.
        /// </summary>
        private static readonly string[] HeapSprayIndicators = new[] {
            "0x0c0c0c0c", "0x0d0d0d0d", "0x0a0a0a0a", "while", "substr",
            "spray", "nop", "shellcode", "unescape(\"%u", "block", "chunk"
        };

        /// <summary>
        /// Searched case-insensitively across the whole document text, not only in scripts.
        /// </summary>
        private static readonly string[] ExploitKeywords = new[] {
            "CVE-", "exploit", "payload", "shellcode", "nopsled",
            "heap_spray", "jmp esp"
        };

        /// <summary>
        /// Mutable counters shared by every step of one AnalyzeCore run and tied to that run's
        /// result, so a limit hit anywhere appears in its incomplete reasons. A new instance is
        /// created per run, so the analyzer keeps no state between calls apart from its limits.
        /// </summary>
        private sealed class AnalysisBudget {
            private readonly PdfAnalysisResult _result;
            internal int DerivedBytes;
            internal int RetainedBytes;
            internal int RegexMatches;
            internal int IncompleteReasons;

            internal AnalysisBudget(PdfAnalysisResult result) {
                _result = result;
            }

            /// <summary>
            /// DerivedBytes and RetainedBytes only grow through checks against these remainders, so
            /// neither remainder goes below zero.
            /// </summary>
            internal int RemainingDerivedBytes => MaxTotalDerivedBytes - DerivedBytes;
            internal int RemainingRetainedBytes => MaxTotalRetainedStreamBytes - RetainedBytes;

            /// <summary>
            /// All-or-nothing: a negative request, or one larger than what is left, consumes
            /// nothing and records the derived-work reason. Callers clamp the length first when
            /// they want partial progress.
            /// </summary>
            internal bool ConsumeDerived(int count) {
                if (count < 0 || count > RemainingDerivedBytes) {
                    Incomplete("total PDF derived-work budget reached");
                    return false;
                }
                DerivedBytes += count;
                return true;
            }

            /// <summary>
            /// Records the first 64 reasons. The 65th call adds one omitted-reasons note and pushes
            /// the counter past the limit, so all later calls return without recording.
            /// </summary>
            internal void Incomplete(string reason) {
                if (IncompleteReasons >= MaxIncompleteReasons) {
                    if (IncompleteReasons == MaxIncompleteReasons) {
                        IncompleteReasons++;
                        MarkIncomplete(_result, "additional PDF incomplete reasons omitted at strict budget");
                    }
                    return;
                }
                IncompleteReasons++;
                MarkIncomplete(_result, reason);
            }
        }

        /// <summary>
        /// Complete is true only when a decoder finished with its terminator and checks intact.
        /// Otherwise Data holds whatever prefix was produced, with a null prefix stored as empty,
        /// and Reason says why.
        /// </summary>
        private sealed class DecodeOutcome {
            internal byte[] Data;
            internal bool Complete;
            internal string Reason;

            internal static DecodeOutcome CompleteData(byte[] data) {
                return new DecodeOutcome { Data = data, Complete = true, Reason = string.Empty };
            }

            internal static DecodeOutcome Incomplete(byte[] data, string reason) {
                return new DecodeOutcome {
                    Data = data ?? new byte[0],
                    Complete = false,
                    Reason = reason ?? "stream decoding incomplete"
                };
            }
        }

        public PdfAnalyzer() : this(DefaultMaxInputBytes / 1024 / 1024, DefaultMaxObjects) {
        }

        /// <summary>
        /// maxFileSizeMb must be 1 to 256 and maxObjects 1 to 10,000, otherwise
        /// ArgumentOutOfRangeException is thrown. At 256 the byte limit is 268,435,456, which fits
        /// in int.
        /// </summary>
        public PdfAnalyzer(int maxFileSizeMb, int maxObjects) {
            if (maxFileSizeMb <= 0 || maxFileSizeMb > MaximumConfiguredMegabytes) {
                throw new ArgumentOutOfRangeException(nameof(maxFileSizeMb));
            }
            if (maxObjects <= 0 || maxObjects > MaximumObjects) {
                throw new ArgumentOutOfRangeException(nameof(maxObjects));
            }
            _maxFileSize = checked(maxFileSizeMb * 1024 * 1024);
            _maxObjects = maxObjects;
        }

        public PdfAnalysisResult Analyze(string filePath) {
            var result = new PdfAnalysisResult();
            if (string.IsNullOrWhiteSpace(filePath)) {
                // Every early exit returns through MarkIncomplete, so the caller receives a result
                // with IsIncomplete set and a matching "Analysis incomplete" finding.
                return MarkIncomplete(result, "PDF path is required");
            }
            // The handlers below convert validation, truncation, I/O, permission and path errors
            // into incomplete reasons. EndOfStreamException derives from IOException, so the
            // language requires it to be caught before the IOException handler.
            try {
                var fullPath = Path.GetFullPath(filePath);
                if (!File.Exists(fullPath)) {
                    return MarkIncomplete(result, "PDF file does not exist");
                }
                // Throws InvalidDataException for a reparse point in any component, which the
                // matching handler reports. The attribute test then refuses directories and
                // devices.
                RejectReparsePoints(fullPath);
                var attributes = File.GetAttributes(fullPath);
                if ((attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0) {
                    return MarkIncomplete(result, "PDF path is not a regular physical file");
                }
                byte[] data;
                using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, FileOptions.SequentialScan)) {
                    var length = stream.Length;
                    // Recorded before the size test, so an oversize result still reports the real
                    // length.
                    result.InputBytes = length;
                    if (length > _maxFileSize) {
                        return MarkIncomplete(result, "PDF exceeds the configured input limit");
                    }
                    if (length < PdfHeader.Length) {
                        return MarkIncomplete(result, "PDF is truncated");
                    }
                    // The size test above keeps this cast in range.
                    data = new byte[(int)length];
                    ReadExactly(stream, data, 0, data.Length);
                    // A file that grew during the read is reported rather than analysed; one that
                    // shrank fails in ReadExactly.
                    if (stream.Length != length) {
                        return MarkIncomplete(result, "PDF length changed during analysis");
                    }
                }
                return AnalyzeCore(data, result);
            } catch (InvalidDataException exception) {
                return MarkIncomplete(result, exception.Message);
            } catch (EndOfStreamException exception) {
                return MarkIncomplete(result, exception.Message);
            } catch (IOException exception) {
                return MarkIncomplete(result, "PDF I/O failed: " + exception.Message);
            } catch (UnauthorizedAccessException exception) {
                return MarkIncomplete(result, "PDF access failed: " + exception.Message);
            } catch (ArgumentException exception) {
                return MarkIncomplete(result, "invalid PDF path: " + exception.Message);
            }
        }

        /// <summary>
        /// Same size limit as the path overload but without file checks; a null array becomes an
        /// incomplete result.
        /// </summary>
        public PdfAnalysisResult Analyze(byte[] data) {
            var result = new PdfAnalysisResult();
            if (data == null) {
                return MarkIncomplete(result, "PDF input is null");
            }
            result.InputBytes = data.Length;
            if (data.Length > _maxFileSize) {
                return MarkIncomplete(result, "PDF exceeds the configured input limit");
            }
            return AnalyzeCore(data, result);
        }

        private PdfAnalysisResult AnalyzeCore(byte[] data, PdfAnalysisResult result) {
            if (data.Length < PdfHeader.Length) {
                return MarkIncomplete(result, "PDF is truncated");
            }
            if (!HasPdfHeader(data)) {
                return MarkIncomplete(result, "PDF header is missing from the first 1024 bytes");
            }

            // ASCII decoding maps each byte to exactly one char, with bytes above 0x7F becoming
            // '?'. Character indices in content therefore equal byte offsets in data, and
            // ExtractStream relies on this to copy stream bytes.
            var content = Encoding.ASCII.GetString(data);
            var budget = new AnalysisBudget(result);
            // Order matters. Objects must exist before the JavaScript and exploit scans read their
            // streams, and the risk score comes last because it reads flags and findings set by
            // every step.
            result.Objects = ParseObjects(data, content, budget);
            result.PageCount = CountPages(content, budget);
            AnalyzeJavaScript(result, content, budget);
            AnalyzeActions(result, content, budget);
            AnalyzeEmbeddedFiles(result, content, budget);
            AnalyzeEncryption(result, content);
            AnalyzeExploits(result, content);
            result.DerivedBytesAnalyzed = budget.DerivedBytes;
            result.RiskScore = CalculateRiskScore(result);
            return result;
        }

        private bool HasPdfHeader(byte[] data) {
            // Some PDFs legitimately prepend a small ASCII preamble.
            var searchLength = Math.Min(1024, data.Length - PdfHeader.Length);
            // Tries start offsets 0 through min(1024, length - 4) inclusive. Example: a 10-byte
            // input tries offsets 0 to 6, the last comparing bytes 6 to 9.
            for (int offset = 0; offset <= searchLength; offset++) {
                bool matched = true;
                for (int index = 0; index < PdfHeader.Length; index++) {
                    matched &= data[offset + index] == PdfHeader[index];
                }
                if (matched) {
                    return true;
                }
            }
            return false;
        }

        private List<PdfObject> ParseObjects(byte[] data, string content, AnalysisBudget budget) {
            var objects = new List<PdfObject>();
            // Requests one more match than the object cap so the loop can notice and report that
            // the cap was exceeded.
            var matches = GetMatches(
                content,
                @"(\d+)\s+(\d+)\s+obj",
                RegexOptions.CultureInvariant,
                _maxObjects + 1,
                budget);
            foreach (Match match in matches) {
                if (objects.Count >= _maxObjects) {
                    budget.Incomplete("PDF object-count limit reached");
                    break;
                }
                // An object number too large for int is skipped without a reason.
                if (!int.TryParse(match.Groups[1].Value, out int objectNumber)) {
                    continue;
                }

                var start = match.Index;
                var end = content.IndexOf("endobj", start, StringComparison.Ordinal);
                // Without an endobj after it, the object is skipped and reported, and parsing
                // continues with the next header.
                if (end < 0) {
                    budget.Incomplete("PDF object " + objectNumber + " has no endobj marker");
                    continue;
                }
                // The object runs from its header to the first endobj after it; adding 6 keeps the
                // endobj keyword in the slice.
                var length = end - start + 6;
                // Length is clamped first to the per-object cap and then to the remaining derived
                // budget, with each clamp reported. Example: a 1.5 MiB object becomes 1,048,576
                // characters, or 500,000 if only that much derived budget is left.
                if (length > MaxObjectCharacters) {
                    length = MaxObjectCharacters;
                    budget.Incomplete("PDF object " + objectNumber + " exceeds the object-size budget");
                }
                if (length > budget.RemainingDerivedBytes) {
                    length = budget.RemainingDerivedBytes;
                    budget.Incomplete("PDF cumulative object-character budget reached");
                }
                // Zero means the derived budget is spent, so parsing stops here.
                if (length <= 0) {
                    break;
                }
                // Charges the object text to the derived budget; after the clamps above, the
                // request fits the remainder.
                if (!budget.ConsumeDerived(length)) {
                    break;
                }
                var objectContent = content.Substring(start, length);
                var item = new PdfObject {
                    ObjectNumber = objectNumber,
                    Properties = ParseDictionary(objectContent, budget),
                    HasJavaScript = ContainsJavaScript(objectContent),
                    HasAction = ContainsAction(objectContent)
                };
                item.Type = DetermineObjectType(item.Properties);
                // Runs after Properties is set because ExtractStream reads the Filter entry from
                // it.
                item.Stream = ExtractStream(data, start, objectContent, item, budget);
                objects.Add(item);
            }
            return objects;
        }

        private Dictionary<string, string> ParseDictionary(string content, AnalysisBudget budget) {
            var properties = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only the first "<<" in the object text is used. Names inside nested dictionaries
            // fall within its text and also become keys of this map.
            var open = content.IndexOf("<<", StringComparison.Ordinal);
            if (open < 0) {
                return properties;
            }
            var close = FindMatchingClose(content, open);
            // An unterminated dictionary is parsed up to the end of the object text.
            if (close < 0) {
                budget.Incomplete("PDF dictionary is unterminated");
                close = content.Length - 1;
            }
            var dictionaryLength = Math.Max(0, close - open - 1);
            var dictionary = content.Substring(open + 2, Math.Min(dictionaryLength, content.Length - open - 2));
            // One extra match is requested so that exceeding the property cap can be reported
            // after the loop.
            var names = GetMatches(
                dictionary,
                @"/([A-Za-z0-9_]+)\s*",
                RegexOptions.CultureInvariant,
                MaxPropertiesPerObject + 1,
                budget);
            for (int index = 0; index < names.Count && index < MaxPropertiesPerObject; index++) {
                var key = names[index].Groups[1].Value;
                var start = names[index].Index + names[index].Length;
                var end = index + 1 < names.Count ? names[index + 1].Index : dictionary.Length;
                // A key's raw value is the text between the end of its name match (trailing
                // whitespace included) and the start of the next name. Example: "/Type /Page
                // /Parent 3 0 R /Count 1" gives Type = Page and Parent = 3 0 R.
                var value = dictionary.Substring(start, Math.Max(0, end - start)).Trim();
                // A name directly following a key is that key's value, not a key of its own.
                if (value.Length == 0 && index + 1 < names.Count) {
                    value = names[++index].Groups[1].Value;
                }
                // A value that still begins with '/' keeps only the first whitespace-delimited
                // token after the slash.
                if (value.StartsWith("/", StringComparison.Ordinal)) {
                    value = value.Substring(1).Split(new[] { ' ', '\r', '\n', '\t' },
                        StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
                }
                // When a key repeats, the first value is kept.
                if (!properties.ContainsKey(key)) {
                    properties.Add(key, value);
                }
            }
            if (names.Count > MaxPropertiesPerObject) {
                budget.Incomplete("PDF dictionary property-count limit reached");
            }
            return properties;
        }

        /// <summary>
        /// Counts "&lt;&lt;" and "&gt;&gt;" pairs from open and returns the index of the second
        /// '&gt;' of the pair that brings depth back to zero. Returns -1 when the text ends first,
        /// when a "&gt;&gt;" appears before any opener, or when nesting exceeds 64 levels. Both
        /// characters of a pair are skipped together.
        /// </summary>
        private static int FindMatchingClose(string content, int open) {
            int depth = 0;
            for (int index = open; index + 1 < content.Length; index++) {
                if (content[index] == '<' && content[index + 1] == '<') {
                    depth++;
                    if (depth > MaxIncompleteReasons) {
                        return -1;
                    }
                    index++;
                } else if (content[index] == '>' && content[index + 1] == '>') {
                    depth--;
                    if (depth == 0) {
                        return index + 1;
                    }
                    if (depth < 0) {
                        return -1;
                    }
                    index++;
                }
            }
            return -1;
        }

        private byte[] ExtractStream(byte[] data, int objectStart, string objectContent,
            PdfObject pdfObject, AnalysisBudget budget) {
            // The first "stream" in the object text is taken as the keyword; an object without it
            // has no stream.
            var streamMarker = objectContent.IndexOf("stream", StringComparison.Ordinal);
            if (streamMarker < 0) {
                return new byte[0];
            }
            var start = streamMarker + 6;
            // One CR, then one LF, are skipped, so data starts after a CRLF, LF or CR line end.
            if (start < objectContent.Length && objectContent[start] == '\r') {
                start++;
            }
            if (start < objectContent.Length && objectContent[start] == '\n') {
                start++;
            }
            var end = objectContent.IndexOf("endstream", start, StringComparison.Ordinal);
            // Also reached when the object text was cut to its size budget before endstream.
            if (end < 0) {
                IncompleteObject(pdfObject, budget, "stream is missing endstream");
                return new byte[0];
            }
            // Because content has one char per input byte, the object's start plus this offset is
            // the stream's byte offset in data.
            var absoluteStart = checked(objectStart + start);
            var encodedLength = end - start;
            // Rejects a span reaching outside data before any bytes are copied.
            if (absoluteStart < 0 || encodedLength < 0 || absoluteStart > data.Length - encodedLength) {
                IncompleteObject(pdfObject, budget, "stream exceeds object bounds");
                return new byte[0];
            }
            // Oversized encoded streams are never decoded; a raw prefix is retained and the object
            // is marked.
            if (encodedLength > MaxEncodedStreamBytes) {
                IncompleteObject(pdfObject, budget, "encoded stream exceeds per-object budget");
                return RetainPrefix(data, absoluteStart, encodedLength, pdfObject, budget);
            }

            var encoded = new byte[encodedLength];
            Buffer.BlockCopy(data, absoluteStart, encoded, 0, encodedLength);
            string filter;
            // The parsed Filter property is used first; when it is missing or empty, the
            // dictionary text is rescanned directly.
            pdfObject.Properties.TryGetValue("Filter", out filter);
            if (string.IsNullOrEmpty(filter)) {
                filter = ExtractDirectFilter(objectContent, budget);
            }
            // Without a filter the raw bytes are the content, retained under the prefix caps.
            if (string.IsNullOrEmpty(filter)) {
                return RetainBytes(encoded, pdfObject, budget);
            }
            var decoded = DecodeStream(encoded, filter, budget);
            // A partial decode still keeps its data. The object is marked, and the decoded prefix,
            // or the raw bytes for a refused filter, is retained.
            if (!decoded.Complete) {
                IncompleteObject(pdfObject, budget, decoded.Reason);
            }
            return RetainBytes(decoded.Data, pdfObject, budget);
        }

        private static string ExtractDirectFilter(string objectContent, AnalysisBudget budget) {
            const int maximumFilterValueCharacters = 128;
            const int maximumFilterNameCharacters = 64;
            var openDictionary = objectContent.IndexOf("<<", StringComparison.Ordinal);
            if (openDictionary < 0) {
                return string.Empty;
            }
            var closeDictionary = FindMatchingClose(objectContent, openDictionary);
            if (closeDictionary < 0) {
                return string.Empty;
            }

            var filterKey = objectContent.IndexOf("/Filter", openDictionary, StringComparison.Ordinal);
            if (filterKey < 0 || filterKey >= closeDictionary) {
                return string.Empty;
            }

            var valueStart = filterKey + "/Filter".Length;
            // The character after "/Filter" must be whitespace, '/' or '[', so a longer key such
            // as "/FilterX" is not read as Filter.
            if (valueStart < closeDictionary
                && !char.IsWhiteSpace(objectContent[valueStart])
                && objectContent[valueStart] != '/'
                && objectContent[valueStart] != '[') {
                return string.Empty;
            }
            while (valueStart < closeDictionary && char.IsWhiteSpace(objectContent[valueStart])) {
                valueStart++;
            }
            // The "[unsupported]" sentinel matches no known filter name and contains '[', so
            // DecodeStream refuses it and the raw bytes are kept.
            if (valueStart >= closeDictionary) {
                budget.Incomplete("PDF Filter value is missing");
                return "[unsupported]";
            }

            var decodeParms = objectContent.IndexOf(
                "/DecodeParms",
                openDictionary,
                StringComparison.Ordinal);
            // DecodeParms is only reported; decoding proceeds without applying it.
            if (decodeParms >= 0 && decodeParms < closeDictionary) {
                budget.Incomplete("PDF DecodeParms transformations are unsupported");
            }

            // An array value is returned raw, up to 128 characters, so DecodeStream sees the '['
            // and refuses the chain.
            if (objectContent[valueStart] == '[') {
                var length = Math.Min(maximumFilterValueCharacters, closeDictionary - valueStart);
                return objectContent.Substring(valueStart, length);
            }
            if (objectContent[valueStart] != '/') {
                budget.Incomplete("PDF Filter is indirect or malformed");
                return "[unsupported]";
            }

            var nameStart = valueStart + 1;
            var nameEnd = nameStart;
            // A name ends at whitespace, '/', '>', '[', ']' or the dictionary end. Empty names and
            // names over 64 characters are refused.
            while (nameEnd < closeDictionary
                && !char.IsWhiteSpace(objectContent[nameEnd])
                && objectContent[nameEnd] != '/'
                && objectContent[nameEnd] != '>'
                && objectContent[nameEnd] != '['
                && objectContent[nameEnd] != ']') {
                nameEnd++;
            }
            if (nameEnd == nameStart || nameEnd - nameStart > maximumFilterNameCharacters) {
                budget.Incomplete("PDF Filter name is invalid or too long");
                return "[unsupported]";
            }
            return objectContent.Substring(nameStart, nameEnd - nameStart);
        }

        private DecodeOutcome DecodeStream(byte[] encoded, string filter, AnalysisBudget budget) {
            // Each known filter name counts at most once, by case-insensitive substring, so
            // exactly one distinct name must appear. Example: "FlateDecode" is decoded, while
            // "[/FlateDecode /ASCII85Decode]" fails both tests and stays raw.
            var filterCount = CountFilter(filter, "FlateDecode")
                + CountFilter(filter, "ASCIIHexDecode")
                + CountFilter(filter, "ASCII85Decode");
            if (filterCount != 1 || filter.IndexOf('[') >= 0) {
                return DecodeOutcome.Incomplete(encoded, "filter chain is unsupported or ambiguous");
            }

            // The decoder's output cap is the smaller of 2 MiB and the remaining derived budget.
            var remaining = Math.Min(MaxDecodedStreamBytes, budget.RemainingDerivedBytes);
            if (remaining <= 0) {
                return DecodeOutcome.Incomplete(new byte[0], "total PDF derived-work budget reached");
            }
            DecodeOutcome decoded;
            if (filter.IndexOf("FlateDecode", StringComparison.OrdinalIgnoreCase) >= 0) {
                decoded = DecodeFlate(encoded, remaining);
            } else if (filter.IndexOf("ASCIIHexDecode", StringComparison.OrdinalIgnoreCase) >= 0) {
                decoded = DecodeAsciiHex(encoded, remaining);
            } else {
                decoded = DecodeAscii85(encoded, remaining);
            }
            // Decoded bytes are charged after decoding; if the charge is refused, they are
            // discarded and an empty result is returned.
            if (!budget.ConsumeDerived(decoded.Data.Length)) {
                return DecodeOutcome.Incomplete(new byte[0], "total PDF derived-work budget reached");
            }
            return decoded;
        }

        private static int CountFilter(string filter, string name) {
            return filter.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
        }

        private static DecodeOutcome DecodeFlate(byte[] encoded, int cap) {
            // At least the 2-byte zlib header and the 4-byte checksum trailer are required.
            if (encoded.Length < 6) {
                return DecodeOutcome.Incomplete(new byte[0], "Flate stream is truncated");
            }

            var compressionMethod = encoded[0];
            var flags = encoded[1];
            // zlib header checks: compression method 8, window field at most 7, the two-byte
            // header value divisible by 31, and no preset-dictionary flag.
            if ((compressionMethod & 0x0F) != 8
                || compressionMethod >> 4 > 7
                || (((compressionMethod << 8) + flags) % 31) != 0
                || (flags & 0x20) != 0) {
                return DecodeOutcome.Incomplete(new byte[0], "Flate zlib header is invalid");
            }
            var expectedAdler32 = ReadUInt32BigEndian(encoded, encoded.Length - 4);
            // The trailer may be followed by the end-of-line that precedes endstream.
            int trailerEnd = encoded.Length;
            if (trailerEnd > 6 && encoded[trailerEnd - 1] == (byte)'\n') {
                trailerEnd--;
            }
            if (trailerEnd > 6 && encoded[trailerEnd - 1] == (byte)'\r') {
                trailerEnd--;
            }
            // Both the last four bytes and the four bytes before that end-of-line are kept as
            // candidate checksums; the result passes if it matches either.
            var expectedBeforeEol = ReadUInt32BigEndian(encoded, trailerEnd - 4);
            var output = new byte[cap];
            int count = 0;
            try {
                // Inflates everything between the header and the last four bytes into a buffer of
                // exactly cap bytes.
                using (var input = new MemoryStream(encoded, 2, encoded.Length - 6, false)) {
                    using (var deflate = new DeflateStream(input, CompressionMode.Decompress, false)) {
                        while (count < cap) {
                            int read = deflate.Read(output, count, cap - count);
                            if (read == 0) {
                                break;
                            }
                            count += read;
                        }
                        // When the buffer fills exactly, one more byte is read. A stream that fits
                        // exactly then reads -1 and goes on to the checksum test; anything more is
                        // reported as over budget.
                        if (count == cap && deflate.ReadByte() != -1) {
                            return DecodeOutcome.Incomplete(
                                CopyPrefix(output, count),
                                "Flate decoded-output budget reached");
                        }
                    }
                }
            } catch (InvalidDataException exception) {
                // Corrupt deflate data keeps whatever was inflated before the error.
                return DecodeOutcome.Incomplete(
                    CopyPrefix(output, count),
                    "Flate stream is invalid: " + exception.Message);
            }
            var decoded = CopyPrefix(output, count);
            var actualAdler32 = ComputeAdler32(decoded);
            // A checksum mismatch keeps the decoded data but marks the outcome incomplete.
            if (actualAdler32 != expectedAdler32 && actualAdler32 != expectedBeforeEol) {
                return DecodeOutcome.Incomplete(decoded, "Flate zlib trailer checksum failed");
            }
            return DecodeOutcome.CompleteData(decoded);
        }

        private static DecodeOutcome DecodeAsciiHex(byte[] encoded, int cap) {
            var output = new byte[cap];
            int count = 0;
            int high = -1;
            bool terminated = false;
            // Whitespace is skipped, '>' ends the data, and any other non-hex byte stops decoding
            // with the prefix so far. Two digits form one byte, and an odd last digit is padded
            // with 0. Example: "4A 3>" yields 0x4A, 0x30.
            for (int index = 0; index < encoded.Length; index++) {
                var value = encoded[index];
                if (value == (byte)'>') {
                    terminated = true;
                    break;
                }
                if (IsPdfWhitespace(value)) {
                    continue;
                }
                int nibble = HexValue(value);
                if (nibble < 0) {
                    return DecodeOutcome.Incomplete(CopyPrefix(output, count),
                        "ASCIIHex stream contains an invalid character");
                }
                if (high < 0) {
                    high = nibble;
                    continue;
                }
                if (count >= cap) {
                    return DecodeOutcome.Incomplete(CopyPrefix(output, count),
                        "ASCIIHex decoded-output budget reached");
                }
                output[count++] = (byte)((high << 4) | nibble);
                high = -1;
            }
            if (high >= 0) {
                if (count >= cap) {
                    return DecodeOutcome.Incomplete(CopyPrefix(output, count),
                        "ASCIIHex decoded-output budget reached");
                }
                output[count++] = (byte)(high << 4);
            }
            var result = CopyPrefix(output, count);
            // Without a '>', the bytes are still returned, but the outcome is incomplete.
            return terminated
                ? DecodeOutcome.CompleteData(result)
                : DecodeOutcome.Incomplete(result, "ASCIIHex end marker is missing");
        }

        private static DecodeOutcome DecodeAscii85(byte[] encoded, int cap) {
            var output = new byte[cap];
            var group = new byte[5];
            int groupCount = 0;
            int outputCount = 0;
            bool terminated = false;
            for (int index = 0; index < encoded.Length; index++) {
                var value = encoded[index];
                if (IsPdfWhitespace(value)) {
                    continue;
                }
                // A "<~" opener is skipped wherever it appears, and "~>" ends decoding.
                if (value == (byte)'<' && index + 1 < encoded.Length && encoded[index + 1] == (byte)'~') {
                    index++;
                    continue;
                }
                if (value == (byte)'~' && index + 1 < encoded.Length && encoded[index + 1] == (byte)'>') {
                    terminated = true;
                    break;
                }
                // 'z' means four zero bytes and is only accepted between groups. The output array
                // starts zeroed, so advancing the count writes them.
                if (value == (byte)'z') {
                    if (groupCount != 0) {
                        return DecodeOutcome.Incomplete(CopyPrefix(output, outputCount),
                            "ASCII85 z abbreviation appears inside a group");
                    }
                    if (outputCount > cap - 4) {
                        return DecodeOutcome.Incomplete(CopyPrefix(output, outputCount),
                            "ASCII85 decoded-output budget reached");
                    }
                    outputCount += 4;
                    continue;
                }
                // Valid digits run from '!' to 'u', which is 85 values.
                if (value < (byte)'!' || value > (byte)'u') {
                    return DecodeOutcome.Incomplete(CopyPrefix(output, outputCount),
                        "ASCII85 stream contains an invalid character");
                }

                group[groupCount++] = value;
                if (groupCount == 5) {
                    if (!WriteAscii85Group(group, 5, output, ref outputCount)) {
                        return DecodeOutcome.Incomplete(CopyPrefix(output, outputCount),
                            "ASCII85 decoded-output budget reached");
                    }
                    groupCount = 0;
                }
            }
            // A trailing group of 2 to 4 digits yields one byte fewer than its digit count; for
            // example, 3 digits give 2 bytes. A single leftover digit cannot form a byte and is
            // rejected.
            if (groupCount == 1) {
                return DecodeOutcome.Incomplete(CopyPrefix(output, outputCount),
                    "ASCII85 final group is invalid");
            }
            if (groupCount > 1 && !WriteAscii85Group(group, groupCount, output, ref outputCount)) {
                return DecodeOutcome.Incomplete(CopyPrefix(output, outputCount),
                    "ASCII85 decoded-output budget reached");
            }
            var result = CopyPrefix(output, outputCount);
            return terminated
                ? DecodeOutcome.CompleteData(result)
                : DecodeOutcome.Incomplete(result, "ASCII85 end marker is missing");
        }

        /// <summary>
        /// Builds the base-85 value of the group, padding missing digits with 84. 85^5 fits in
        /// ulong, so the checked arithmetic cannot overflow. Returns false when the value exceeds
        /// 32 bits or output lacks room for count - 1 bytes; otherwise it writes the bytes most
        /// significant first.
        /// </summary>
        private static bool WriteAscii85Group(byte[] group, int count, byte[] output,
            ref int outputCount) {
            ulong value = 0;
            for (int index = 0; index < 5; index++) {
                int digit = index < count ? group[index] - (byte)'!' : 84;
                value = checked(value * 85UL + (uint)digit);
            }
            if (value > uint.MaxValue) {
                return false;
            }
            int bytesToWrite = count - 1;
            if (outputCount > output.Length - bytesToWrite) {
                return false;
            }
            uint encoded = (uint)value;
            for (int index = 0; index < bytesToWrite; index++) {
                output[outputCount++] = (byte)(encoded >> (24 - index * 8));
            }
            return true;
        }

        /// <summary>
        /// Keeps the smallest of the length, 512 KiB and the remaining run-wide retained budget,
        /// charging only RetainedBytes and not derived work. Example: a 1 MiB decoded stream with
        /// ample budget keeps 524,288 bytes and marks the object.
        /// </summary>
        private byte[] RetainPrefix(byte[] data, int offset, int length, PdfObject pdfObject,
            AnalysisBudget budget) {
            int retain = Math.Min(length, Math.Min(MaxRetainedStreamBytes, budget.RemainingRetainedBytes));
            if (retain <= 0) {
                IncompleteObject(pdfObject, budget, "total retained-stream budget reached");
                return new byte[0];
            }
            var prefix = new byte[retain];
            Buffer.BlockCopy(data, offset, prefix, 0, retain);
            budget.RetainedBytes += retain;
            if (retain < length) {
                IncompleteObject(pdfObject, budget, "stream retained-prefix limit reached");
            }
            return prefix;
        }

        private byte[] RetainBytes(byte[] data, PdfObject pdfObject, AnalysisBudget budget) {
            return RetainPrefix(data, 0, data.Length, pdfObject, budget);
        }

        /// <summary>
        /// Marks the object, merges the reason into its own IncompleteReason, and records the
        /// reason run-wide prefixed with the object number.
        /// </summary>
        private static void IncompleteObject(PdfObject pdfObject, AnalysisBudget budget,
            string reason) {
            pdfObject.StreamIsTruncated = true;
            pdfObject.IncompleteReason = AppendReason(pdfObject.IncompleteReason, reason);
            budget.Incomplete("object " + pdfObject.ObjectNumber + ": " + reason);
        }

        private int CountPages(string content, AnalysisBudget budget) {
            // The negative lookahead excludes "/Type /Pages", so only individual page entries are
            // counted.
            var matches = GetMatches(content, @"/Type\s*/Page(?!\s*s)",
                RegexOptions.CultureInvariant, _maxObjects + 1, budget);
            // More matches than the object cap reports the cap itself as the count.
            if (matches.Count > _maxObjects) {
                budget.Incomplete("PDF page-count budget reached");
                return _maxObjects;
            }
            if (matches.Count > 0) {
                return matches.Count;
            }
            // With no page entries, the first "/Count n" is used if it parses and lies between 0
            // and the object cap; otherwise the count is 0.
            var countMatches = GetMatches(content, @"/Count\s+(\d+)",
                RegexOptions.CultureInvariant, 1, budget);
            var count = 0;
            return countMatches.Count == 1
                && int.TryParse(countMatches[0].Groups[1].Value, out count)
                && count >= 0
                && count <= _maxObjects
                    ? count
                    : 0;
        }

        private void AnalyzeJavaScript(PdfAnalysisResult result, string content, AnalysisBudget budget) {
            // A document-wide, case-insensitive token test that also decides HasJavaScript below.
            bool hasJavaScript = ContainsIgnoreCase(content, "/JS")
                || ContainsIgnoreCase(content, "/JavaScript");
            if (hasJavaScript) {
                AddFinding(result, budget, "Contains JavaScript");
            }
            // Only objects whose own text carries a JS token have their retained stream scanned as
            // script.
            foreach (var pdfObject in result.Objects) {
                if (pdfObject.Stream != null && pdfObject.HasJavaScript) {
                    AnalyzeJsContent(result, Encoding.ASCII.GetString(pdfObject.Stream), budget);
                }
            }
            if (hasJavaScript) {
                // Literal scripts are taken from "/JS (" up to the first ')', so a script
                // containing parentheses is cut there. At most 128 matches are used.
                foreach (Match match in GetMatches(content, @"/JS\s*\(([^)]*)\)", RegexOptions.Singleline, 128, budget)) {
                    AnalyzeJsContent(result, match.Groups[1].Value, budget);
                }
                foreach (Match match in GetMatches(content, @"/JS\s*<([0-9A-Fa-f\s]*)>", RegexOptions.Singleline, 128, budget)) {
                    // A '>' is appended so the hex decoder sees its terminator; decoded output is
                    // capped at 256 Ki bytes.
                    var decoded = DecodeAsciiHex(Encoding.ASCII.GetBytes(match.Groups[1].Value + ">"), MaxInlineScriptCharacters);
                    if (!decoded.Complete) {
                        budget.Incomplete("inline PDF JavaScript hex string is incomplete");
                    }
                    AnalyzeJsContent(result, Encoding.ASCII.GetString(decoded.Data), budget);
                }
            }
            result.HasJavaScript = hasJavaScript;
        }

        private void AnalyzeJsContent(PdfAnalysisResult result, string script, AnalysisBudget budget) {
            if (string.IsNullOrEmpty(script)) {
                return;
            }
            // Each script is analysed up to the smaller of 256 Ki characters and the remaining
            // derived budget, and that many characters are charged.
            var remaining = Math.Min(MaxInlineScriptCharacters, budget.RemainingDerivedBytes);
            if (remaining <= 0) {
                budget.Incomplete("JavaScript analysis reached the total derived-work budget");
                return;
            }
            if (script.Length > remaining) {
                script = script.Substring(0, remaining);
                budget.Incomplete("JavaScript analysis prefix or derived-work limit reached");
            }
            if (!budget.ConsumeDerived(script.Length)) {
                return;
            }
            foreach (var pattern in SuspiciousJsPatterns) {
                if (ContainsIgnoreCase(script, pattern)) {
                    AddFinding(result, budget, "JavaScript uses: " + pattern);
                }
            }
            // Three or more indicators give the heap-spray finding. Only otherwise is a
            // double-quoted literal of at least 1000 characters looked for, so a script gets at
            // most one of these two findings.
            if (HeapSprayIndicators.Count(indicator => ContainsIgnoreCase(script, indicator)) >= 3) {
                AddFinding(result, budget, "Potential heap spray detected in JavaScript");
            } else if (GetMatches(script, @"""[^""]{1000,}""", RegexOptions.CultureInvariant, 1, budget).Count > 0) {
                AddFinding(result, budget, "Very long string literal in JavaScript (possible shellcode)");
            }
            // Up to 128 URLs per script, each cut to 2048 characters. Identical URLs collapse into
            // one finding through AddFinding.
            foreach (Match url in GetMatches(script, @"https?://[^\s""'<>]+", RegexOptions.IgnoreCase, 128, budget)) {
                AddFinding(result, budget, "URL in JavaScript: " + (url.Value.Length > 2048 ? url.Value.Substring(0, 2048) : url.Value));
            }
        }

        private void AnalyzeActions(PdfAnalysisResult result, string content, AnalysisBudget budget) {
            // OpenAction is a case-insensitive substring test. The AA test below is a
            // case-sensitive regex that needs "/AA" followed by "<<".
            if (ContainsIgnoreCase(content, "/OpenAction")) {
                result.HasAutoAction = true;
                AddFinding(result, budget, "Document has OpenAction (auto-executes on open)");
            }
            if (GetMatches(content, @"/AA\s*<<", RegexOptions.CultureInvariant, 1, budget).Count > 0) {
                result.HasAutoAction = true;
                AddFinding(result, budget, "Document has Additional Actions (AA)");
            }
            // Each remaining token adds its fixed finding once when it appears anywhere in the
            // text, ignoring case.
            AddIfPresent(result, budget, content, "/Launch", "Launch action detected (can execute external programs)");
            AddIfPresent(result, budget, content, "/SubmitForm", "SubmitForm action detected (can send data externally)");
            AddIfPresent(result, budget, content, "/ImportData", "ImportData action detected");
            AddIfPresent(result, budget, content, "/GoToR", "GoToR action detected (references external PDF)");
            AddIfPresent(result, budget, content, "/RichMedia", "RichMedia annotation detected (can contain Flash)");
            AddIfPresent(result, budget, content, "/Rendition", "Rendition action detected (can trigger multimedia)");
            AddIfPresent(result, budget, content, "/XFA", "XFA form detected (complex form scripting)");
        }

        private void AnalyzeEmbeddedFiles(PdfAnalysisResult result, string content, AnalysisBudget budget) {
            if (ContainsIgnoreCase(content, "/EmbeddedFiles") || ContainsIgnoreCase(content, "/EmbeddedFile")) {
                result.HasEmbeddedFile = true;
                AddFinding(result, budget, "Document contains embedded files");
            }
            if (ContainsIgnoreCase(content, "/FileAttachment")) {
                result.HasEmbeddedFile = true;
                AddFinding(result, budget, "Document contains file attachments");
            }
            string[] executableExtensions = new[] { ".exe", ".dll", ".scr", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".hta", ".com", ".pif" };
            // Literal /F file specifications of 1 to 2048 characters are tested for the listed
            // extensions, ignoring case, with up to MaxFindings matches examined.
            foreach (Match match in GetMatches(content, @"/F\s*\(([^)]{1,2048})\)", RegexOptions.IgnoreCase, MaxFindings, budget)) {
                var filename = match.Groups[1].Value;
                if (executableExtensions.Any(extension => filename.EndsWith(extension, StringComparison.OrdinalIgnoreCase))) {
                    AddFinding(result, budget, "Embedded executable file: " + filename);
                }
            }
        }

        /// <summary>
        /// Only the case-sensitive /Encrypt token is checked, and the finding is added at most
        /// once, without going through the budget.
        /// </summary>
        private static void AnalyzeEncryption(PdfAnalysisResult result, string content) {
            if (content.IndexOf("/Encrypt", StringComparison.Ordinal) >= 0
                && !result.SuspiciousElements.Contains("Document is encrypted")) {
                result.SuspiciousElements.Add("Document is encrypted");
            }
        }

        private void AnalyzeExploits(PdfAnalysisResult result, string content) {
            // Each keyword found anywhere in the text adds one finding while the finding count is
            // under the cap.
            foreach (var keyword in ExploitKeywords) {
                if (ContainsIgnoreCase(content, keyword)
                    && result.SuspiciousElements.Count < MaxFindings) {
                    result.SuspiciousElements.Add("Exploit-related keyword found: " + keyword);
                }
            }
            foreach (var pdfObject in result.Objects) {
                var stream = pdfObject.Stream;
                if (stream == null) {
                    continue;
                }
                int nopSledCount = 0;
                int shellcodePatterns = 0;
                // Counts 0x90 bytes, and 0xFF bytes followed by 0xE4 or 0xD4, in each retained
                // stream. More than 100 of the former, or any of the latter, adds a finding naming
                // the object.
                for (int index = 0; index < stream.Length; index++) {
                    if (stream[index] == 0x90) {
                        nopSledCount++;
                    }
                    if (index + 1 < stream.Length && stream[index] == 0xFF && (stream[index + 1] == 0xE4 || stream[index + 1] == 0xD4)) {
                        shellcodePatterns++;
                    }
                }
                if (nopSledCount > 100 && result.SuspiciousElements.Count < MaxFindings) {
                    result.SuspiciousElements.Add("NOP sled detected in object " + pdfObject.ObjectNumber + " (" + nopSledCount + " NOPs)");
                }
                if (shellcodePatterns > 0 && result.SuspiciousElements.Count < MaxFindings) {
                    result.SuspiciousElements.Add("Potential shellcode JMP/CALL instructions in object " + pdfObject.ObjectNumber);
                }
            }
        }

        /// <summary>
        /// Adds 0.25 for JavaScript, 0.2 for auto actions, 0.15 for embedded files and 0.05 per
        /// finding up to 0.4. Then, per finding, it adds 0.15 each for "heap spray" and "shellcode"
        /// and 0.1 each for "NOP sled", "Launch action" and "executable file", capping the total at
        /// 1.0. Incomplete-analysis messages are findings too. Example: JavaScript plus OpenAction
        /// with three findings and no bonus words gives 0.25 + 0.2 + 0.15 = 0.6.
        /// </summary>
        private static double CalculateRiskScore(PdfAnalysisResult result) {
            double score = 0.0;
            if (result.HasJavaScript) {
                score += 0.25;
            }
            if (result.HasAutoAction) {
                score += 0.2;
            }
            if (result.HasEmbeddedFile) {
                score += 0.15;
            }
            score += Math.Min(result.SuspiciousElements.Count * 0.05, 0.4);
            foreach (var finding in result.SuspiciousElements) {
                if (finding.IndexOf("heap spray", StringComparison.OrdinalIgnoreCase) >= 0) {
                    score += 0.15;
                }
                if (finding.IndexOf("shellcode", StringComparison.OrdinalIgnoreCase) >= 0) {
                    score += 0.15;
                }
                if (finding.IndexOf("NOP sled", StringComparison.OrdinalIgnoreCase) >= 0) {
                    score += 0.1;
                }
                if (finding.IndexOf("Launch action", StringComparison.OrdinalIgnoreCase) >= 0) {
                    score += 0.1;
                }
                if (finding.IndexOf("executable file", StringComparison.OrdinalIgnoreCase) >= 0) {
                    score += 0.1;
                }
            }
            return Math.Min(score, 1.0);
        }

        private List<Match> GetMatches(string input, string pattern, RegexOptions options,
            int requestedMaximum, AnalysisBudget budget) {
            var matches = new List<Match>();
            // Each call may collect the smaller of its own limit and what remains of the run-wide
            // 8192. At zero it returns nothing and records the budget reason.
            var maximum = Math.Min(requestedMaximum, MaxRegexMatches - budget.RegexMatches);
            if (maximum <= 0) {
                budget.Incomplete("PDF regex match budget reached");
                return matches;
            }
            try {
                // A new Regex carrying the 250 ms per-match timeout is built on every call.
                var regex = new Regex(pattern, options, RegexTimeout);
                var match = regex.Match(input);
                while (match.Success && matches.Count < maximum) {
                    matches.Add(match);
                    budget.RegexMatches++;
                    match = match.NextMatch();
                }
                // A pending further match means the list was cut short, which is recorded as the
                // match-budget reason.
                if (match.Success) {
                    budget.Incomplete("PDF regex match budget reached");
                }
            } catch (RegexMatchTimeoutException) {
                // Matches collected before the timeout are kept and returned.
                budget.Incomplete("PDF regex time budget reached");
            }
            return matches;
        }

        private static void AddIfPresent(PdfAnalysisResult result, AnalysisBudget budget, string content,
            string token, string finding) {
            if (ContainsIgnoreCase(content, token)) {
                AddFinding(result, budget, finding);
            }
        }

        /// <summary>
        /// Exact duplicates are ignored. Once 256 findings exist, new ones are dropped and the
        /// budget reason is recorded.
        /// </summary>
        private static void AddFinding(PdfAnalysisResult result, AnalysisBudget budget, string finding) {
            if (result.SuspiciousElements.Contains(finding)) {
                return;
            }
            if (result.SuspiciousElements.Count >= MaxFindings) {
                budget.Incomplete("PDF finding-count budget reached");
                return;
            }
            result.SuspiciousElements.Add(finding);
        }

        /// <summary>
        /// Sets the flag and merges the reason, then adds "Analysis incomplete: " plus the reason
        /// as a finding if there is room and it is new. Returns the result so callers can return it
        /// directly.
        /// </summary>
        private static PdfAnalysisResult MarkIncomplete(PdfAnalysisResult result, string reason) {
            result.IsIncomplete = true;
            result.IncompleteReason = AppendReason(result.IncompleteReason, reason);
            if (result.SuspiciousElements.Count < MaxFindings) {
                var message = "Analysis incomplete: " + reason;
                if (!result.SuspiciousElements.Contains(message)) {
                    result.SuspiciousElements.Add(message);
                }
            }
            return result;
        }

        /// <summary>
        /// Skips reasons already contained as substrings, and stops growing once the text reaches
        /// 8192 characters, cutting any longer joined string to that length.
        /// </summary>
        private static string AppendReason(string current, string reason) {
            if (string.IsNullOrEmpty(reason)) {
                return current ?? string.Empty;
            }
            current = current ?? string.Empty;
            if (current.IndexOf(reason, StringComparison.Ordinal) >= 0
                || current.Length >= MaxIncompleteReasonCharacters) {
                return current;
            }
            var combined = string.IsNullOrEmpty(current) ? reason : current + "; " + reason;
            return combined.Length <= MaxIncompleteReasonCharacters
                ? combined
                : combined.Substring(0, MaxIncompleteReasonCharacters);
        }

        private static bool ContainsIgnoreCase(string text, string value) {
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ContainsJavaScript(string content) {
            return ContainsIgnoreCase(content, "/JS") || ContainsIgnoreCase(content, "/JavaScript");
        }

        /// <summary>
        /// These are case-insensitive substring tests, so "/AA" also matches longer names that
        /// begin with it.
        /// </summary>
        private static bool ContainsAction(string content) {
            var actions = new[] { "/OpenAction", "/AA", "/Launch", "/SubmitForm", "/ImportData", "/GoToR", "/URI", "/Named" };
            return actions.Any(action => ContainsIgnoreCase(content, action));
        }

        /// <summary>
        /// Prefers Type, then Subtype; an object with only S is labelled "Action:" plus that value,
        /// and anything else is "Unknown".
        /// </summary>
        private static string DetermineObjectType(Dictionary<string, string> properties) {
            string type;
            if (properties.TryGetValue("Type", out type)) {
                return type;
            }
            if (properties.TryGetValue("Subtype", out type)) {
                return type;
            }
            return properties.TryGetValue("S", out type) ? "Action:" + type : "Unknown";
        }

        private static int HexValue(byte value) {
            if (value >= (byte)'0' && value <= (byte)'9') {
                return value - (byte)'0';
            }
            if (value >= (byte)'a' && value <= (byte)'f') {
                return value - (byte)'a' + 10;
            }
            if (value >= (byte)'A' && value <= (byte)'F') {
                return value - (byte)'A' + 10;
            }
            return -1;
        }

        /// <summary>
        /// The six PDF whitespace bytes: NUL, tab, LF, form feed, CR and space.
        /// </summary>
        private static bool IsPdfWhitespace(byte value) {
            return value == 0 || value == 9 || value == 10 || value == 12 || value == 13 || value == 32;
        }

        private static byte[] CopyPrefix(byte[] source, int count) {
            var destination = new byte[count];
            if (count > 0) {
                Buffer.BlockCopy(source, 0, destination, 0, count);
            }
            return destination;
        }

        private static uint ReadUInt32BigEndian(byte[] data, int offset) {
            return ((uint)data[offset] << 24)
                | ((uint)data[offset + 1] << 16)
                | ((uint)data[offset + 2] << 8)
                | data[offset + 3];
        }

        /// <summary>
        /// Adler-32 with both sums reduced every 5552 bytes, a block small enough that the uint
        /// sums cannot overflow before reduction. Empty input gives 1.
        /// </summary>
        private static uint ComputeAdler32(byte[] data) {
            const uint modAdler = 65521;
            uint a = 1;
            uint b = 0;
            int offset = 0;
            while (offset < data.Length) {
                int chunk = Math.Min(5552, data.Length - offset);
                for (int index = 0; index < chunk; index++) {
                    a += data[offset++];
                    b += a;
                }
                a %= modAdler;
                b %= modAdler;
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. A zero-length read
        /// throws EndOfStreamException, which Analyze reports as incomplete.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count) {
            int total = 0;
            while (total < count) {
                int read = stream.Read(buffer, offset + total, count - total);
                if (read == 0) {
                    throw new EndOfStreamException("bounded PDF read ended early");
                }
                total += read;
            }
        }

        /// <summary>
        /// A path without a root is refused outright. Otherwise every existing component from the
        /// root is checked, and InvalidDataException is thrown at the first reparse point.
        /// </summary>
        private static void RejectReparsePoints(string path) {
            var fullPath = Path.GetFullPath(path);
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root)) {
                throw new InvalidDataException("PDF path has no filesystem root");
            }
            var current = root;
            foreach (var part in fullPath.Substring(root.Length).Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries)) {
                current = Path.Combine(current, part);
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("reparse-point PDF paths are not accepted");
                }
            }
        }
    }
}
