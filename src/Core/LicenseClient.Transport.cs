/*
 * Carries licensing traffic two ways. Consumer requests are serialized to JSON and posted to an
 * endpoint whose URL is checked first. The reply is read under a size ceiling and a deadline, and
 * is accepted only after its protocol metadata matches the request. Fleet traffic instead goes
 * through an AES-GCM envelope keyed from a shared secret, and any failure there returns null
 * rather than throwing. A strict scanner that demands exactly one well formed top-level JSON
 * object backs the response readers, while two lenient substring readers serve fleet JSON. Tokens
 * and one-time activation secrets are stored under Windows DPAPI for the current user, and helpers
 * holding raw key, token or secret bytes wipe them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// License authority client for the v1 activation/verification surface.
    /// The server remains authoritative, while the client preflights the canonical
    /// endpoint and validates the response contract before any result
    /// can change local entitlement state.
    /// </summary>
    public partial class LicenseClient
    {
        /// <summary>Parses the flat string array stored under the given key of fleet JSON.</summary>
        public static List<string> ReadStringArrayPublic(string json, string key)
        {
            // Every failure path (null or empty input, key not found, no '[' after it, unbalanced
            // brackets) returns the empty list rather than throwing, so callers cannot tell a
            // missing key from an empty array.
            var result = new List<string>();
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return result;
            // The quoted key is looked up as plain text over the whole document, so its first
            // occurrence wins wherever it sits, and the array taken is the first '[' found after
            // it.
            int keyIndex = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyIndex < 0) return result;
            int open = json.IndexOf('[', keyIndex);
            if (open < 0) return result;
            // MatchBracket counts every '[' and ']' from the opening bracket on and returns the
            // index of the bracket that brings the depth back to zero, or -1.
            int close = MatchBracket(json, open);
            if (close < 0) return result;

            int i = open + 1;
            while (i < close)
            {
                // Commas and whitespace between elements are skipped together, so separators are
                // not checked for position.
                while (i < close && (json[i] == ' ' || json[i] == ',' || json[i] == '\t'
                    || json[i] == '\n' || json[i] == '\r')) i++;
                // Only string elements are read. The first element that does not start with a
                // quote ends the loop and keeps the strings read before it, so ["a", 3, "b"]
                // yields just "a".
                if (i >= close || json[i] != '"') break;
                var item = new StringBuilder();
                int j = i + 1;
                while (j < close)
                {
                    char c = json[j];
                    // An escape keeps only the character after the backslash, so \" inside an
                    // element yields a plain quote; a backslash right before the closing bracket
                    // is copied as is.
                    if (c == '\\' && j + 1 < close) { item.Append(json[j + 1]); j += 2; }
                    else if (c == '"') break;
                    else { item.Append(c); j++; }
                }
                result.Add(item.ToString());
                // Moves past the closing quote; if the string ran into the bracket without one, j
                // equals close and the outer loop ends.
                i = j + 1;
            }
            return result;
        }

        /// <summary>Parses the flat string map stored under the given key of fleet JSON.</summary>
        public static Dictionary<string, string> ReadStringDictionaryPublic(string json, string key)
        {
            // As with the array reader, any failure returns an empty dictionary, and the map taken
            // is the next '{' after the first textual occurrence of the quoted key.
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return result;
            int keyIndex = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyIndex < 0) return result;
            int open = json.IndexOf('{', keyIndex);
            if (open < 0) return result;
            // MatchBrace, unlike MatchBracket, skips over string literals, so braces inside quoted
            // keys or values do not change the depth.
            int close = MatchBrace(json, open);
            if (close < 0) return result;

            int i = open + 1;
            while (i < close)
            {
                while (i < close && (json[i] == ' ' || json[i] == ',' || json[i] == '\t'
                    || json[i] == '\n' || json[i] == '\r')) i++;
                // A member that does not start with a quoted key ends parsing, keeping the entries
                // already read.
                if (i >= close || json[i] != '"') break;

                var entryKey = new StringBuilder();
                int j = i + 1;
                while (j < close)
                {
                    char c = json[j];
                    if (c == '\\' && j + 1 < close) { entryKey.Append(json[j + 1]); j += 2; }
                    else if (c == '"') break;
                    else { entryKey.Append(c); j++; }
                }
                // Anything up to the next ':' is skipped; with no colon left before the closing
                // brace the loop stops and this key is dropped.
                i = j + 1;
                while (i < close && json[i] != ':') i++;
                if (i >= close) break;
                i++;
                while (i < close && (json[i] == ' ' || json[i] == '\t')) i++;

                // String values are unescaped the same way as keys. Any other value is taken as
                // raw text up to the next ',' or '}' and trimmed, so "count": 3 stores "3" and
                // "flag": true stores "true".
                if (i < close && json[i] == '"')
                {
                    i++;
                    var value = new StringBuilder();
                    while (i < close)
                    {
                        char c = json[i];
                        if (c == '\\' && i + 1 < close) { value.Append(json[i + 1]); i += 2; }
                        else if (c == '"') break;
                        else { value.Append(c); i++; }
                    }
                    // The indexer overwrites, so a repeated key keeps its last value.
                    result[entryKey.ToString()] = value.ToString();
                    // Steps over the closing quote of the value before looking for the next
                    // member.
                    i++;
                }
                else
                {
                    int start = i;
                    while (i < close && json[i] != ',' && json[i] != '}') i++;
                    result[entryKey.ToString()] = json.Substring(start, i - start).Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// Seals a JSON body, posts it to the fleet service endpoint and returns the
        /// opened response envelope. Returns null when no fleet service is configured
        /// or the request fails.
        /// </summary>
        public async Task<string> PostSealedJsonAsync(string endpoint, string jsonBody,
            CancellationToken ct = default)
        {

            // Fleet URL and secret are read from configuration on every call, so a change takes
            // effect on the next post.
            var baseUrl = LicenseConfig.GetActiveFleetServiceUrl();
            var secret = LicenseConfig.GetActiveFleetSharedSecret() ?? string.Empty;
            // With no fleet URL the call returns null before any network work. An empty secret
            // gets past this check and makes SealEnvelope throw, which the general catch below
            // turns into a logged null.
            if (string.IsNullOrEmpty(baseUrl)) return null;

            try
            {
                // BuildConsumerEndpoint enforces HTTPS, drops any path in the base URL and appends
                // endpoint, throwing on a bad base or path; those exceptions also end in the
                // general catch.
                var endpointUri = BuildConsumerEndpoint(baseUrl, endpoint);
                var envelope = SealEnvelope(jsonBody, secret);
                using (var content = new ByteArrayContent(envelope))
                using (var request = new HttpRequestMessage(HttpMethod.Post, endpointUri))
                {
                    content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    request.Content = content;
                    // The shared helper applies the response deadline and size ceiling and hands
                    // back a response whose body is already a bounded in-memory copy.
                    using (var resp = await SendBoundedLicenseResponseAsync(
                        _http, request, ConsumerMaxResponseBytes, ct).ConfigureAwait(false))
                    {
                        // A non-success status is reported as null, like any other failure,
                        // without reading the body.
                        if (!resp.IsSuccessStatusCode) return null;
                        // This second bounded read runs over the buffered copy rather than the
                        // network. OpenEnvelope then yields null if the reply was not sealed under
                        // the same secret.
                        var body = await ReadBoundedResponseBodyAsync(
                            resp.Content, ConsumerMaxResponseBytes, ct).ConfigureAwait(false);
                        return OpenEnvelope(body, secret);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested by the caller propagates. A deadline timeout arrives
                // as TaskCanceledException while ct is not cancelled, so it falls to the general
                // catch and becomes null.
                throw;
            }
            catch (System.Exception ex)
            {
                // Fail loud, but soft: a backend outage must never crash the app.
                try { EventLogger.Instance.Warning("License", $"{endpoint} error: {ex.Message}"); }
                catch { /* ignore */ }
                // Callers see null as the single failure signal: missing URL, HTTP errors,
                // timeouts, transport faults and envelope failures all end in a null return.
                return null;
            }
        }

        // ---------------- strict JSON readers for licensing replies ----------------

        // Nesting deeper than this is treated as malformed rather than followed.
        private const int MaximumJsonDepth = 64;

        /// <summary>
        /// Reads the string value of a top-level property. Null when the document is not one well
        /// formed JSON object, the property is absent or repeated, or its value is not a string.
        /// </summary>
        private static string ReadString(string json, string key)
        {
            // TryFindSingleTopLevelJsonProperty has already validated the whole document, so
            // parsing again from the span start only converts the value; a value of any other type
            // fails TryParseJsonString at its first character.
            if (!TryFindSingleTopLevelJsonProperty(json, key, out int start, out _)) return null;
            int cursor = start;
            return TryParseJsonString(json, ref cursor, out string value) ? value : null;
        }

        /// <summary>
        /// Reads a top-level integer property. Null when it is absent, repeated, not an integer
        /// (a fraction or exponent counts as not an integer) or outside the range of long.
        /// </summary>
        private static long? ReadLong(string json, string key)
        {
            // end is the exclusive end of the value span, used below to confirm that the integer
            // parser consumed exactly the whole value.
            if (!TryFindSingleTopLevelJsonProperty(json, key, out int start, out int end)) return null;
            int cursor = start;
            try
            {
                // For a non-number value SkipExactJsonNumber throws at the first character, and
                // for 1.5 or 1e3 the integer reader rejects the fraction or exponent; both paths
                // give null.
                long value = ReadExactSeatDeletionInteger(json, ref cursor);
                return cursor == end ? value : (long?)null;
            }
            catch (InvalidDataException)
            {
                // Overflow lands here too: 9223372036854775808 passes the number grammar but fails
                // long.TryParse.
                return null;
            }
        }

        /// <summary>True only for a single top-level property whose value is the literal true.</summary>
        private static bool ReadBool(string json, string key)
        {
            // A missing, repeated or non-boolean property reads as false here; callers that must
            // tell absence from false use TryReadBool.
            return TryReadBool(json, key, out bool value) && value;
        }

        /// <summary>
        /// Succeeds only for a single top-level property whose value is a JSON boolean; a missing
        /// property is kept apart from false.
        /// </summary>
        private static bool TryReadBool(string json, string key, out bool value)
        {
            // value is set to false first, and the catch path resets it, so every false return
            // leaves it false.
            value = false;
            if (!TryFindSingleTopLevelJsonProperty(json, key, out int start, out int end)) return false;
            int cursor = start;
            try
            {
                value = ReadExactSeatDeletionBoolean(json, ref cursor);
                // cursor == end confirms the literal is the whole value span.
                return cursor == end;
            }
            catch (InvalidDataException)
            {
                value = false;
                return false;
            }
        }

        /// <summary>
        /// Finds the first top-level property with this exact name and returns the span of its
        /// value (start inclusive, end exclusive). False when the document is not one well formed
        /// JSON object or the property is absent.
        /// </summary>
        private static bool TryFindTopLevelJsonProperty(
            string json, string key, out int valueStart, out int valueEndExclusive)
        {
            // First-occurrence semantics: with a repeated name the scan still succeeds and the
            // span of the first copy is returned.
            return TryScanTopLevelJsonProperty(json, key, out valueStart, out valueEndExclusive, out int count)
                && count >= 1;
        }

        /// <summary>
        /// Requires the name exactly once. {"v":4,"v":4} scans fine but counts 2, so every reader
        /// built on this method returns its failure value.
        /// </summary>
        private static bool TryFindSingleTopLevelJsonProperty(
            string json, string key, out int valueStart, out int valueEndExclusive)
        {
            return TryScanTopLevelJsonProperty(json, key, out valueStart, out valueEndExclusive, out int count)
                && count == 1;
        }

        /// <summary>
        /// Walks the entire text as one JSON object, counting members with the requested name and
        /// recording the value span of the first. Success means the text is exactly one well formed
        /// object with only JSON whitespace around it. The count then tells absent (0), unique (1)
        /// or repeated. Nested values are checked by SkipExactJsonValue, which throws
        /// InvalidDataException on malformed input.
        /// </summary>
        private static bool TryScanTopLevelJsonProperty(
            string json, string key, out int valueStart, out int valueEndExclusive, out int count)
        {
            valueStart = -1;
            valueEndExclusive = -1;
            count = 0;
            if (string.IsNullOrEmpty(json) || key == null) return false;
            try
            {
                int cursor = 0;
                SkipExactJsonWhitespace(json, ref cursor);
                // Leading whitespace is allowed, but the first significant character must open an
                // object, so a top-level array or scalar is rejected.
                if (cursor >= json.Length || json[cursor] != '{') return false;
                cursor++;
                SkipExactJsonWhitespace(json, ref cursor);
                // An empty object succeeds with count 0, which the Find helpers treat as absent.
                if (cursor < json.Length && json[cursor] == '}')
                {
                    cursor++;
                }
                else
                {
                    while (true)
                    {
                        // Member names go through the same strict string parser as values, so a
                        // name with a raw control character or a bad escape fails the scan.
                        if (!TryParseJsonString(json, ref cursor, out string name)) return false;
                        SkipExactJsonWhitespace(json, ref cursor);
                        if (cursor >= json.Length || json[cursor] != ':') return false;
                        cursor++;
                        SkipExactJsonWhitespace(json, ref cursor);
                        int start = cursor;
                        // The value is skipped even when it is the wanted one, so its full extent
                        // is validated and start up to cursor is its exact span.
                        SkipExactJsonValue(json, ref cursor, 1);
                        if (string.Equals(name, key, StringComparison.Ordinal))
                        {
                            // Only the first occurrence's span is kept; later ones just raise the
                            // count.
                            if (count == 0)
                            {
                                valueStart = start;
                                valueEndExclusive = cursor;
                            }
                            count++;
                        }
                        SkipExactJsonWhitespace(json, ref cursor);
                        // Running out of text after a value means the object was never closed.
                        if (cursor >= json.Length) return false;
                        if (json[cursor] == ',')
                        {
                            cursor++;
                            SkipExactJsonWhitespace(json, ref cursor);
                            continue;
                        }
                        if (json[cursor] != '}') return false;
                        cursor++;
                        break;
                    }
                }
                // Only whitespace may follow the object.
                SkipExactJsonWhitespace(json, ref cursor);
                // Trailing content, even a second object, fails the scan and clears count, so no
                // caller sees a partial result.
                if (cursor != json.Length)
                {
                    count = 0;
                    return false;
                }
                return true;
            }
            catch (InvalidDataException)
            {
                // A malformed nested value thrown from the skip helpers ends here with the same
                // result as an outright syntax error.
                count = 0;
                return false;
            }
        }

        /// <summary>Skips one JSON value of any kind, throwing InvalidDataException when it is malformed.</summary>
        private static void SkipExactJsonValue(string json, ref int cursor, int depth)
        {
            // Top-level member values enter at depth 1 and each nested container adds one, so a
            // member value may hold up to 64 levels of arrays or objects; the 65th throws before
            // recursing further.
            if (depth > MaximumJsonDepth) throw new InvalidDataException("JSON nesting is too deep.");
            if (cursor >= json.Length) throw new InvalidDataException("JSON value is missing.");
            char c = json[cursor];
            if (c == '"')
            {
                if (!TryParseJsonString(json, ref cursor, out _)) throw new InvalidDataException("JSON string is invalid.");
                return;
            }
            if (c == '{' || c == '[')
            {
                // Arrays and objects share one loop; only objects read a name and a colon before
                // each value.
                char close = c == '{' ? '}' : ']';
                cursor++;
                SkipExactJsonWhitespace(json, ref cursor);
                // Empty containers close at once. Otherwise a value is required after every comma,
                // so [1,] fails when the skip meets ']'.
                if (cursor < json.Length && json[cursor] == close) { cursor++; return; }
                while (true)
                {
                    if (c == '{')
                    {
                        if (!TryParseJsonString(json, ref cursor, out _)) throw new InvalidDataException("JSON property name is invalid.");
                        SkipExactJsonWhitespace(json, ref cursor);
                        if (cursor >= json.Length || json[cursor] != ':') throw new InvalidDataException("JSON property separator is invalid.");
                        cursor++;
                        SkipExactJsonWhitespace(json, ref cursor);
                    }
                    SkipExactJsonValue(json, ref cursor, depth + 1);
                    SkipExactJsonWhitespace(json, ref cursor);
                    if (cursor >= json.Length) throw new InvalidDataException("JSON is truncated.");
                    if (json[cursor] == ',')
                    {
                        cursor++;
                        SkipExactJsonWhitespace(json, ref cursor);
                        continue;
                    }
                    if (json[cursor] != close) throw new InvalidDataException("JSON separator is invalid.");
                    cursor++;
                    return;
                }
            }
            // Literal checks are exact and case-sensitive, so True or FALSE fail.
            if (c == 't' || c == 'f')
            {
                ReadExactSeatDeletionBoolean(json, ref cursor);
                return;
            }
            if (c == 'n')
            {
                if (string.CompareOrdinal(json, cursor, "null", 0, 4) != 0) throw new InvalidDataException("JSON literal is invalid.");
                cursor += 4;
                return;
            }
            // Anything else must be a number; SkipExactJsonNumber throws for stray characters such
            // as a closing bracket or a plus sign.
            SkipExactJsonNumber(json, ref cursor);
        }

        /// <summary>
        /// Follows the JSON number grammar: optional minus, integer part, optional fraction with at
        /// least one digit, optional exponent with optional sign and at least one digit. It only
        /// advances the cursor; turning the text into a value is left to callers such as
        /// ReadExactSeatDeletionInteger.
        /// </summary>
        private static void SkipExactJsonNumber(string json, ref int cursor)
        {
            int start = cursor;
            if (cursor < json.Length && json[cursor] == '-') cursor++;
            if (cursor >= json.Length || !IsAsciiDigit(json[cursor])) throw new InvalidDataException("JSON number is invalid.");
            // A leading zero may not be followed by more digits.
            if (json[cursor] == '0') cursor++;
            else while (cursor < json.Length && IsAsciiDigit(json[cursor])) cursor++;
            // With 01 the cursor stops after the 0; the enclosing scan then meets 1 where a comma
            // or closing bracket must be and fails.
            if (cursor < json.Length && json[cursor] == '.')
            {
                cursor++;
                // A fraction needs at least one digit, so 1. and 1.e5 fail here.
                if (cursor >= json.Length || !IsAsciiDigit(json[cursor])) throw new InvalidDataException("JSON number is invalid.");
                while (cursor < json.Length && IsAsciiDigit(json[cursor])) cursor++;
            }
            if (cursor < json.Length && (json[cursor] == 'e' || json[cursor] == 'E'))
            {
                cursor++;
                // 1e and 1e+ fail at the next check, while 1E-7 passes.
                if (cursor < json.Length && (json[cursor] == '+' || json[cursor] == '-')) cursor++;
                if (cursor >= json.Length || !IsAsciiDigit(json[cursor])) throw new InvalidDataException("JSON number is invalid.");
                while (cursor < json.Length && IsAsciiDigit(json[cursor])) cursor++;
            }
            if (cursor == start) throw new InvalidDataException("JSON number is invalid.");
        }

        /// <summary>
        /// Only 0 through 9 count; digits from other scripts that char.IsDigit would accept are
        /// rejected.
        /// </summary>
        private static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';

        /// <summary>Skips the four JSON whitespace characters and nothing else.</summary>
        private static void SkipExactJsonWhitespace(string json, ref int cursor)
        {
            // Any other character, including vertical tab, form feed or a non-breaking space,
            // stops the skip and is then rejected by the caller as unexpected.
            while (cursor < json.Length &&
                   (json[cursor] == ' ' || json[cursor] == '\t' || json[cursor] == '\n' || json[cursor] == '\r'))
            {
                cursor++;
            }
        }

        /// <summary>
        /// Parses the JSON string starting at the cursor and moves the cursor past its closing
        /// quote. Raw control characters, unknown escapes and unpaired surrogates fail.
        /// </summary>
        private static bool TryParseJsonString(string json, ref int cursor, out string value)
        {
            value = null;
            // The cursor must sit on the opening quote. It is written only on success, so a failed
            // parse leaves it where it was.
            if (json == null || cursor < 0 || cursor >= json.Length || json[cursor] != '"') return false;
            var builder = new StringBuilder();
            int i = cursor + 1;
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"')
                {
                    string text = builder.ToString();
                    if (!IsWellFormedUtf16(text)) return false;
                    value = text;
                    cursor = i + 1;
                    return true;
                }
                // Raw characters below U+0020 must be escaped in JSON, so one appearing literally
                // fails the whole string.
                if (c < 0x20) return false;
                if (c != '\\')
                {
                    builder.Append(c);
                    i++;
                    continue;
                }
                // A backslash as the last character cannot start an escape.
                if (i + 1 >= json.Length) return false;
                char escape = json[i + 1];
                switch (escape)
                {
                    case '"': builder.Append('"'); i += 2; break;
                    case '\\': builder.Append('\\'); i += 2; break;
                    case '/': builder.Append('/'); i += 2; break;
                    case 'b': builder.Append('\b'); i += 2; break;
                    case 'f': builder.Append('\f'); i += 2; break;
                    case 'n': builder.Append('\n'); i += 2; break;
                    case 'r': builder.Append('\r'); i += 2; break;
                    case 't': builder.Append('\t'); i += 2; break;
                    case 'u':
                        if (i + 6 > json.Length) return false;
                        int code = 0;
                        for (int k = i + 2; k < i + 6; k++)
                        {
                            int digit = HexValue(json[k]);
                            if (digit < 0) return false;
                            code = (code << 4) | digit;
                        }
                        builder.Append((char)code);
                        i += 6;
                        break;
                    default:
                        return false;
                }
            }
            // Reaching the end of the text without a closing quote fails.
            return false;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// A high surrogate must be followed directly by a low one, and the pair is consumed
        /// together; a low surrogate met on its own is always unpaired.
        /// </summary>
        private static bool IsWellFormedUtf16(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsHighSurrogate(text[i]))
                {
                    if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) return false;
                    i++;
                }
                else if (char.IsLowSurrogate(text[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads a JSON integer at the cursor: an optional minus and digits, with no fraction,
        /// exponent or leading zero, within the range of long. Throws InvalidDataException
        /// otherwise.
        /// </summary>
        private static long ReadExactSeatDeletionInteger(string json, ref int cursor)
        {
            // Reuses the number grammar so the span is the one the scanner accepted, then narrows
            // it to integers.
            int start = cursor;
            SkipExactJsonNumber(json, ref cursor);
            string text = json.Substring(start, cursor - start);
            // After the grammar check only a sign, digits, '.', 'e' or 'E' can remain. This test
            // therefore rejects fractions and exponents, and long.TryParse with AllowLeadingSign
            // rejects values beyond the range of long.
            if (text.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ||
                !long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out long value))
            {
                // The cursor is rewound, so a caught failure leaves it at the value start.
                cursor = start;
                throw new InvalidDataException("JSON integer is invalid.");
            }
            return value;
        }

        /// <summary>Reads the literal true or false at the cursor; anything else throws InvalidDataException.</summary>
        private static bool ReadExactSeatDeletionBoolean(string json, ref int cursor)
        {
            // Compares the exact lowercase literal at the cursor and advances past it. Text after
            // the literal is not checked here; TryReadBool does that by comparing the cursor
            // against the value span end.
            if (json != null && cursor >= 0 && string.CompareOrdinal(json, cursor, "true", 0, 4) == 0)
            {
                cursor += 4;
                return true;
            }
            if (json != null && cursor >= 0 && string.CompareOrdinal(json, cursor, "false", 0, 5) == 0)
            {
                cursor += 5;
                return false;
            }
            throw new InvalidDataException("JSON boolean is invalid.");
        }

        /// <summary>
        /// Writes a JSON string literal, quotes included. Quotes, backslashes, control characters
        /// and unpaired surrogates are escaped; null is written as the empty string.
        /// </summary>
        private static string JsonString(string value)
        {
            // Capacity assumes the common case of no escaping: the value plus two quotes.
            var builder = new StringBuilder((value?.Length ?? 0) + 2);
            builder.Append('"');
            if (value != null)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    switch (c)
                    {
                        case '"': builder.Append("\\\""); break;
                        case '\\': builder.Append("\\\\"); break;
                        case '\n': builder.Append("\\n"); break;
                        case '\r': builder.Append("\\r"); break;
                        case '\t': builder.Append("\\t"); break;
                        case '\b': builder.Append("\\b"); break;
                        case '\f': builder.Append("\\f"); break;
                        default:
                            // A high surrogate is unpaired without a following low one; a low
                            // surrogate is unpaired without a preceding high one.
                            bool unpaired =
                                (char.IsHighSurrogate(c) && (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))) ||
                                (char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(value[i - 1])));
                            if (c < 0x20 || c == 0x7F || unpaired)
                                builder.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                            else
                                builder.Append(c);
                            break;
                    }
                }
            }
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Serializes a consumer request with the wire names the authority expects. Optional text
        /// fields are left out when empty and role only when one is expected; the pending-abort
        /// request goes through its own exact serializer.
        /// </summary>
        private static string SerializeRequest(RequestPayload request)
        {
            // The pending-abort operation is handed off before the version, nonce and role checks
            // below, which apply only to the other operations.
            if (request == null) throw new InvalidDataException("Licensing request is missing.");
            if (string.Equals(request.Operation, "/v1/license/migration/pending/abort", StringComparison.Ordinal))
                return SerializeOfficialMigrationPendingAbortRequest(request);
            // Decoded nonce bytes are needed only for the length check and are cleared in the
            // finally block.
            byte[] nonceBytes = null;
            try
            {
                // Rejects a wrong protocol version or a missing operation. It also rejects a nonce
                // that is not unpadded base64url of exactly FleetDirectoryGenerationCharacters
                // bytes (the size NewConsumerNonce generates), a non-positive timestamp, or a role
                // outside -1 through UserRole.Owner.
                if (request.Version != ConsumerProtocolVersion ||
                    string.IsNullOrEmpty(request.Operation) ||
                    !TryDecodeBase64Url(request.Nonce, out nonceBytes) ||
                    nonceBytes.Length != FleetDirectoryGenerationCharacters ||
                    request.UnixSeconds <= 0 ||
                    request.ExpectedRole < -1 ||
                    request.ExpectedRole > (int)UserRole.Owner)
                {
                    throw new InvalidDataException("Licensing request is incomplete.");
                }
                // Fields are written in a fixed order, each followed by a comma; nonce and ts
                // always come last, so the object never ends with a stray comma. A verify request
                // with only a key and no role gives
                // {"v":…,"op":"/v1/license/verify","key":"…","nonce":"…","ts":…}.
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"v\":").Append(request.Version).Append(',');
                sb.Append("\"op\":").Append(JsonString(request.Operation)).Append(',');
                AppendOptionalJsonField(sb, "key", request.Key);
                AppendOptionalJsonField(sb, "device", request.DeviceId);
                AppendOptionalJsonField(sb, "conn", request.ConnectionId);
                AppendOptionalJsonField(sb, "hwid", request.Hwid);
                AppendOptionalJsonField(sb, "user", request.Username);
                // -1 means no role is expected and omits the field; 0 and above are written as a
                // bare number.
                if (request.ExpectedRole >= 0)
                    sb.Append("\"role\":").Append(request.ExpectedRole).Append(',');
                AppendOptionalJsonField(sb, "bootstrap", request.Bootstrap);
                AppendOptionalJsonField(sb, "token", request.Token);
                AppendOptionalJsonField(sb, "machine", request.MachineName);
                AppendOptionalJsonField(sb, "os_version", request.OsVersion);
                AppendOptionalJsonField(sb, "app_version", request.AppVersion);
                sb.Append("\"nonce\":").Append(JsonString(request.Nonce)).Append(',');
                sb.Append("\"ts\":").Append(request.UnixSeconds);
                sb.Append('}');
                return sb.ToString();
            }
            finally
            {
                if (nonceBytes != null) Array.Clear(nonceBytes, 0, nonceBytes.Length);
            }
        }

        /// <summary>
        /// Null and empty values both omit the field. Names are written without escaping, and every
        /// caller here passes a fixed lowercase literal; values go through JsonString.
        /// </summary>
        private static void AppendOptionalJsonField(StringBuilder sb, string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            sb.Append('"').Append(name).Append("\":").Append(JsonString(value)).Append(',');
        }

        // ---------------- fleet service envelope ----------------

        private static readonly byte[] EnvelopeMagic = Encoding.ASCII.GetBytes("QVE1");
        /// <summary>
        /// HKDF info label for the envelope key. Changing it changes every derived key, so
        /// envelopes sealed under the old label no longer open.
        /// </summary>
        private static readonly byte[] EnvelopeKeyLabel = Encoding.UTF8.GetBytes("Quarivio.FleetEnvelope.v1");
        /// <summary>
        /// 12-byte nonce and 16-byte tag, the standard AES-GCM sizes; sealing and opening must
        /// agree on them for the layout offsets to line up.
        /// </summary>
        private const int EnvelopeNonceBytes = 12;
        private const int EnvelopeTagBytes = 16;

        /// <summary>
        /// Seals a JSON body for the fleet service: AES-256-GCM under a key derived (HKDF-SHA256)
        /// from the fleet shared secret, laid out as magic, nonce, ciphertext and tag. The magic
        /// is authenticated too. An empty secret is refused.
        /// </summary>
        public static byte[] SealEnvelope(string json, string secret)
        {
            // Null JSON throws, but an empty string seals to an envelope with no ciphertext bytes.
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (string.IsNullOrEmpty(secret)) throw new InvalidOperationException("The fleet shared secret is not configured.");
            byte[] key = DeriveEnvelopeKey(secret);
            byte[] plain = StrictUtf8.GetBytes(json);
            try
            {
                // Layout: magic, nonce, ciphertext (the same length as the plaintext under GCM),
                // tag. With the four-byte ASCII magic, a 100-byte body seals to 4 + 12 + 100 + 16
                // = 132 bytes.
                var sealedBytes = new byte[EnvelopeMagic.Length + EnvelopeNonceBytes + plain.Length + EnvelopeTagBytes];
                Buffer.BlockCopy(EnvelopeMagic, 0, sealedBytes, 0, EnvelopeMagic.Length);
                var nonce = new Span<byte>(sealedBytes, EnvelopeMagic.Length, EnvelopeNonceBytes);
                // Each call draws a fresh random nonce, because the key is identical for every
                // call with the same secret and GCM must never reuse a nonce under one key.
                RandomNumberGenerator.Fill(nonce);
                using (var aes = new AesGcm(key, EnvelopeTagBytes))
                {
                    // Ciphertext and tag are written straight into their slices of the output, and
                    // the magic is passed as associated data, so a changed header fails
                    // authentication on open.
                    aes.Encrypt(
                        nonce,
                        plain,
                        new Span<byte>(sealedBytes, EnvelopeMagic.Length + EnvelopeNonceBytes, plain.Length),
                        new Span<byte>(sealedBytes, sealedBytes.Length - EnvelopeTagBytes, EnvelopeTagBytes),
                        EnvelopeMagic);
                }
                return sealedBytes;
            }
            finally
            {
                // The derived key and the plaintext copy are wiped whether or not encryption
                // succeeds.
                Array.Clear(key, 0, key.Length);
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>
        /// Opens an envelope made by SealEnvelope. Returns null for an empty secret, a wrong magic,
        /// a failed authentication or a body that is not strict UTF-8.
        /// </summary>
        public static string OpenEnvelope(byte[] sealedBytes, string secret)
        {
            // Anything shorter than magic plus nonce plus tag cannot be an envelope; exactly that
            // length is a valid envelope around an empty body.
            if (sealedBytes == null || string.IsNullOrEmpty(secret) ||
                sealedBytes.Length < EnvelopeMagic.Length + EnvelopeNonceBytes + EnvelopeTagBytes)
                return null;
            // The magic is compared before any key derivation, so foreign data is turned away
            // without crypto work.
            for (int i = 0; i < EnvelopeMagic.Length; i++)
                if (sealedBytes[i] != EnvelopeMagic[i]) return null;
            byte[] key = DeriveEnvelopeKey(secret);
            // The ciphertext is whatever lies between the nonce and the trailing tag.
            int cipherLength = sealedBytes.Length - EnvelopeMagic.Length - EnvelopeNonceBytes - EnvelopeTagBytes;
            var plain = new byte[cipherLength];
            try
            {
                using (var aes = new AesGcm(key, EnvelopeTagBytes))
                {
                    aes.Decrypt(
                        new ReadOnlySpan<byte>(sealedBytes, EnvelopeMagic.Length, EnvelopeNonceBytes),
                        new ReadOnlySpan<byte>(sealedBytes, EnvelopeMagic.Length + EnvelopeNonceBytes, cipherLength),
                        new ReadOnlySpan<byte>(sealedBytes, sealedBytes.Length - EnvelopeTagBytes, EnvelopeTagBytes),
                        plain,
                        EnvelopeMagic);
                }
                // Decrypt fills plain only after the tag verifies; the bytes are then decoded
                // strictly, and a decode failure is caught below as null.
                return StrictUtf8.GetString(plain);
            }
            catch (CryptographicException) { return null; }
            catch (DecoderFallbackException) { return null; }
            finally
            {
                // plain holds the decrypted body, so it is cleared even after the string has been
                // built from it.
                Array.Clear(key, 0, key.Length);
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>
        /// Derives the 32-byte AES-256 key with HKDF-SHA256: the secret's UTF-8 bytes as input key
        /// material, no salt, and the fixed label as info. The same secret always gives the same
        /// key, which lets SealEnvelope and OpenEnvelope pair up across processes.
        /// </summary>
        private static byte[] DeriveEnvelopeKey(string secret)
        {
            byte[] ikm = StrictUtf8.GetBytes(secret);
            try
            {
                return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, null, EnvelopeKeyLabel);
            }
            finally
            {
                Array.Clear(ikm, 0, ikm.Length);
            }
        }

        // ---------------- minimal bracket/brace matching helpers ----------------
        private static int MatchBracket(string s, int open)
        {
            // Depth starts at zero and the first character is the opening bracket, so the match is
            // the bracket that brings the depth back to zero; -1 means the text ended first.
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '[') depth++;
                else if (c == ']') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }
        /// <summary>
        /// Brace matcher that also tracks string literals. Inside a string a backslash skips the
        /// following character, so an escaped quote does not end the string, and braces within
        /// strings are ignored.
        /// </summary>
        private static int MatchBrace(string s, int open)
        {
            int depth = 0; bool inStr = false;
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                if (inStr)
                {
                    if (c == '\\') { i++; continue; }
                    if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// Sends a heartbeat for this device and reports whether it was accepted.
        /// </summary>
        public async Task<bool> SendHeartbeatAsync(string deviceId, CancellationToken ct = default)
        {
            // Any HeartbeatResult other than Ok reports false, whatever its cause; callers that
            // need the reason use SendHeartbeatDetailedAsync.
            return await SendHeartbeatDetailedAsync(deviceId, ct).ConfigureAwait(false)
                == HeartbeatResult.Ok;
        }

        /// <summary>
        /// Validates the configured base URL and joins it with an absolute path, keeping only the
        /// scheme and authority of the base. A base whose path is /api joined with
        /// /v1/license/verify yields the base's scheme and host followed by /v1/license/verify.
        /// </summary>
        internal static Uri BuildConsumerEndpoint(string baseUrl, string path)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException("Licensing server URL is not configured.");

            Uri root;
            // A trailing slash is forced so the base parses as a directory; relative or
            // unparseable input throws.
            if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out root))
                throw new InvalidOperationException("Licensing server URL is invalid.");

            // A production MSI must not carry a developer loopback target. The
            // exact disposable harness URL is honored only by the staging
            // gate, so ordinary release construction refuses it.
            var loopbackDevelopment = string.Equals(
                    baseUrl, "http://127.0.0.1:8843", StringComparison.Ordinal)
                && string.Equals(root.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal)
                && string.Equals(root.Host, "127.0.0.1", StringComparison.Ordinal)
                && root.Port == 8843
                && root.AbsolutePath == "/"
                && LicenseConfig.IsStagingProvisioning();
            // The scheme comparison ignores case, and plain HTTP is refused apart from the single
            // staging harness case above. That case compares the raw configured string, so even a
            // trailing-slash variant of it is refused.
            if (!string.Equals(root.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !loopbackDevelopment)
                throw new InvalidOperationException("Licensing server must use HTTPS.");
            // Credentials, query and fragment on the base are refused rather than being silently
            // dropped by the join below.
            if (!string.IsNullOrEmpty(root.UserInfo) || !string.IsNullOrEmpty(root.Query)
                || !string.IsNullOrEmpty(root.Fragment))
                throw new InvalidOperationException(
                    "Licensing server URL must not contain credentials, query text, or a fragment.");
            // The path must start with '/' so it can be appended directly to the authority.
            if (string.IsNullOrEmpty(path) || path[0] != '/')
                throw new ArgumentException("Consumer endpoint path must be absolute.", nameof(path));

            // GetLeftPart(UriPartial.Authority) yields the scheme, host and any explicit port with
            // no trailing slash, so the joined string has exactly one slash before the path.
            var endpoint = new Uri(root.GetLeftPart(UriPartial.Authority) + path,
                UriKind.Absolute);
            // Re-checks the host after parsing the joined string, so a path that would be read as
            // a different authority is refused.
            if (!string.Equals(endpoint.Host, root.Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Licensing endpoint host changed unexpectedly.");
            return endpoint;
        }

        /// <summary>Canonical official activation, heartbeat, status, and verify endpoint.</summary>
        internal static Uri BuildLicenseAuthorityEndpoint(string baseUrl, string path)
        {
            // The canonical production URL, as LicenseConfig decides it, goes straight to the
            // normal endpoint checks.
            if (LicenseConfig.IsCanonicalProductionLicenseAuthorityUrl(baseUrl))
                return BuildConsumerEndpoint(baseUrl, path);

            // Only the configured license server URL of a staging build is
            // accepted as an alternative to the canonical production authority.
            var official = LicenseConfig.IsStagingProvisioning()
                ? LicenseConfig.GetActiveLicenseServerUrl()
                : string.Empty;
            // An exact ordinal match is required. Outside staging, official is empty, so every
            // non-canonical URL ends at the throw below.
            if (!string.IsNullOrEmpty(official) && string.Equals(baseUrl, official, StringComparison.Ordinal))
                return BuildConsumerEndpoint(baseUrl, path);

            throw new InvalidOperationException(
                "The production licensing authority failed its integrity preflight.");
        }

        private static async Task<string> PostConsumerJsonAsync(
            string baseUrl, string path, RequestPayload request, CancellationToken ct)
        {
            // Maps the path to its v1 operation name and throws for unknown paths; unversioned
            // paths map to the same v1 names.
            string expectedOperation = GetConsumerOperation(path);
            // The serialized op must match the endpoint's operation, so a request built for one
            // call cannot be sent to another.
            if (request == null || !string.Equals(
                    request.Operation, expectedOperation, StringComparison.Ordinal))
                throw new InvalidDataException("Licensing request operation does not match the endpoint.");

            // Both the endpoint and the request are validated before anything goes on the wire;
            // unlike PostSealedJsonAsync, every failure here throws.
            var endpoint = BuildLicenseAuthorityEndpoint(baseUrl, path);
            string json = SerializeRequest(request);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var message = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                message.Content = content;
                message.Headers.Accept.ParseAdd("application/json");
                using (var resp = await SendBoundedLicenseResponseAsync(
                    _http, message, ConsumerMaxResponseBytes, ct).ConfigureAwait(false))
                {
                    // Failures throw: a non-success status, a content type other than
                    // application/json, an empty body, invalid UTF-8, or failed metadata
                    // validation. Parameters such as charset are allowed because MediaType
                    // excludes them.
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException(
                            "Licensing server returned HTTP " + ((int)resp.StatusCode) + ".");
                    string mediaType = resp.Content.Headers.ContentType?.MediaType ?? string.Empty;
                    if (!string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Licensing server returned an unexpected content type.");
                    byte[] body = await ReadBoundedResponseBodyAsync(
                        resp.Content, ConsumerMaxResponseBytes, ct).ConfigureAwait(false);
                    if (body == null || body.Length == 0)
                        throw new InvalidDataException("Licensing response size is invalid.");
                    // The raw JSON is returned only after validation, so the caller can read its
                    // own fields with the strict readers.
                    string response = StrictUtf8.GetString(body);
                    // The response must echo this request's operation and nonce and carry a server
                    // time close to the local clock.
                    ValidateConsumerResponse(response, expectedOperation, request.Nonce, UnixNow());
                    return response;
                }
            }
        }

        /// <summary>
        /// Sends a request while preserving both cancellation sources. Some
        /// handlers ignore cancellation, so the deadline is awaited directly and
        /// a late response is disposed by a continuation while the caller
        /// returns deterministically.
        /// </summary>
        internal static async Task<HttpResponseMessage> SendBoundedLicenseResponseAsync(
            HttpClient client, HttpRequestMessage request, int maximumBytes, CancellationToken ct,
            TimeSpan? timeout = null)
        {
            // Guards: a non-null client and request, a positive body ceiling, and a timeout above
            // zero and at most int.MaxValue milliseconds. The timeout defaults to
            // ConsumerResponseTimeout.
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            TimeSpan responseTimeout = timeout ?? ConsumerResponseTimeout;
            if (responseTimeout <= TimeSpan.Zero || responseTimeout.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(timeout));
            // One linked token source carries both the caller's token and the deadline, and it is
            // disposed on every exit path.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                deadline.CancelAfter(responseTimeout);
                HttpResponseMessage response = null;
                try
                {
                    // An already cancelled caller or an expired deadline stops before the request
                    // is sent.
                    deadline.Token.ThrowIfCancellationRequested();
                    // ResponseHeadersRead returns once headers arrive, leaving the body to the
                    // bounded read below. The waiter returns as soon as the deadline fires even if
                    // SendAsync does not, and it disposes any response that arrives later.
                    response = await AwaitLicenseTransportAsync(
                            client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                                deadline.Token), deadline.Token, null,
                            lateResponse => lateResponse?.Dispose())
                        .ConfigureAwait(false);
                    // The network body is replaced by an in-memory copy read under the ceiling and
                    // deadline, so callers can read it again without further network waits.
                    if (response.Content != null)
                    {
                        var original = response.Content;
                        var buffered = new ByteArrayContent(await ReadBoundedResponseBodyAsync(
                            original, maximumBytes, deadline.Token).ConfigureAwait(false));
                        foreach (var header in original.Headers)
                        {
                            // ByteArrayContent supplies its own exact Content-Length
                            // for the bounded copy. Every other header is retained.
                            if (!string.Equals(header.Key, "Content-Length",
                                    StringComparison.OrdinalIgnoreCase))
                                buffered.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                        response.Content = buffered;
                        // The original content is disposed once copied, releasing the network
                        // stream.
                        original.Dispose();
                    }
                    // A deadline that fires just as the copy finishes still fails the call,
                    // instead of returning a response that arrived late.
                    deadline.Token.ThrowIfCancellationRequested();
                    return response;
                }
                catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
                {
                    // Caller cancellation is tested first because cancelling ct also cancels the
                    // linked deadline token; the order of these filters decides which exception
                    // the caller sees.
                    response?.Dispose();
                    throw new OperationCanceledException("The licensing request was cancelled.", ex, ct);
                }
                catch (OperationCanceledException ex) when (deadline.IsCancellationRequested)
                {
                    response?.Dispose();
                    // A deadline expiry with ct not cancelled becomes TaskCanceledException, which
                    // PostSealedJsonAsync does not treat as caller cancellation.
                    throw new TaskCanceledException("The licensing response deadline elapsed.", ex);
                }
                catch
                {
                    // Any other failure disposes the partial response and rethrows unchanged.
                    response?.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Races a transport task against cancellation, so a task that ignores its token cannot
        /// hold the caller. If the operation finishes first, its result or exception is returned as
        /// is. Otherwise the optional cancel action runs, a continuation deals with the late
        /// result, and OperationCanceledException is thrown at once.
        /// </summary>
        private static async Task<T> AwaitLicenseTransportAsync<T>(
            Task<T> operation, CancellationToken ct, Action cancel, Action<T> releaseLateResult)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that fires the registration callback.
            var cancelled = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // If ct is already cancelled, Register runs the callback at once, so the race is
            // decided immediately.
            using (ct.Register(() => cancelled.TrySetResult(true)))
            {
                // Awaiting the winning operation again rethrows its own exception rather than an
                // AggregateException.
                if (await Task.WhenAny(operation, cancelled.Task).ConfigureAwait(false) == operation)
                    return await operation.ConfigureAwait(false);
                // The cancel action, such as content.Dispose, can interrupt the pending work; its
                // exceptions are swallowed because the outcome is already cancellation.
                try { cancel?.Invoke(); } catch { }
                // A result that arrives later is handed to releaseLateResult so responses and
                // streams get disposed, and a late fault is read so it is not reported as an
                // unobserved task exception.
                operation.ContinueWith(completed =>
                {
                    if (completed.Status == TaskStatus.RanToCompletion)
                    {
                        try { releaseLateResult?.Invoke(completed.Result); } catch { }
                    }
                    else if (completed.IsFaulted)
                    {
                        // The caller has already received its terminal result;
                        // observe the unavoidable late fault without blocking.
                        var observed = completed.Exception;
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                throw new OperationCanceledException(ct);
            }
        }

        /// <summary>
        /// Reads an HTTP body without trusting an omitted, stale, or deliberately
        /// small Content-Length. The explicit ceiling is enforced while reading
        /// to prevent a misleading transport metadata value from becoming memory
        /// exhaustion.
        /// </summary>
        internal static async Task<byte[]> ReadBoundedResponseBodyAsync(
            HttpContent content, int maximumBytes, CancellationToken ct)
        {
            // A missing body is treated as malformed data, while a non-positive ceiling is a
            // programming error and throws ArgumentOutOfRangeException.
            if (content == null) throw new InvalidDataException("Response body is missing.");
            if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            ct.ThrowIfCancellationRequested();
            // A declared Content-Length above the ceiling fails before any read. A missing or
            // smaller length is not trusted, and the loop below enforces the limit on the bytes
            // actually read.
            if (content.Headers.ContentLength.HasValue
                && content.Headers.ContentLength.Value > maximumBytes)
                throw new InvalidDataException("Response body exceeds the allowed size.");

            // ReadAsStreamAsync is bounded by content.Dispose(). A peer may
            // withhold even the first stream byte; without this transport
            // waiter that appears as a permanent hang.
            using (var stream = await AwaitLicenseTransportAsync(
                        content.ReadAsStreamAsync(), ct, content.Dispose,
                        lateStream => lateStream?.Dispose())
                    .ConfigureAwait(false))
            using (var output = new MemoryStream())
            {
                // The buffer is never larger than the ceiling, so a single read never returns more
                // bytes than the limit allows.
                var buffer = new byte[Math.Min(8192, maximumBytes)];
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each read is raced against ct with content.Dispose as the cancel action, so
                    // a stalled peer cannot block past the deadline.
                    int read = await AwaitLicenseTransportAsync(
                        stream.ReadAsync(buffer, 0, buffer.Length, ct),
                        ct, content.Dispose, null).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    // A read of zero marks the end of the body.
                    if (read <= 0) break;
                    // Written as a subtraction to avoid overflowing output.Length + read. With a
                    // ceiling of 100 and 96 bytes held, a read of 4 fills it exactly and is
                    // allowed, while a read of 8 throws because 96 > 92.
                    if (output.Length > maximumBytes - read)
                        throw new InvalidDataException("Response body exceeds the allowed size.");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>Protect the opaque token before settings persistence.</summary>
        internal static string ProtectConsumerToken(string token)
        {
            // Only tokens that pass IsValidConsumerToken are stored, so an unprotected value that
            // fails the check later means the stored data is damaged.
            if (!IsValidConsumerToken(token))
                throw new InvalidDataException("License token is invalid.");
            byte[] raw = null, protectedBytes = null;
            try
            {
                raw = StrictUtf8.GetBytes(token);
                // DPAPI with CurrentUser scope and ConsumerTokenEntropy ties the ciphertext to
                // this Windows user; the same entropy must be supplied to unprotect it.
                protectedBytes = ProtectedData.Protect(raw, ConsumerTokenEntropy,
                    DataProtectionScope.CurrentUser);
                // The prefix marks the value as protected, which is how UnprotectConsumerToken
                // tells it from an unprefixed value.
                return ProtectedTokenPrefix + Convert.ToBase64String(protectedBytes);
            }
            finally
            {
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (raw != null) Array.Clear(raw, 0, raw.Length);
            }
        }

        /// <summary>
        /// Unprotect the current envelope. Returns empty on damage or when the
        /// ciphertext is bound to another account or device profile.
        /// </summary>
        internal static string UnprotectConsumerToken(string stored)
        {
            // Blank input reads as no token.
            if (string.IsNullOrWhiteSpace(stored)) return string.Empty;
            // An unprefixed value is returned exactly as stored, without decryption or validation;
            // RequireCurrentDeviceToken and HasValidProtectedConsumerToken apply their own checks
            // afterwards.
            if (!stored.StartsWith(ProtectedTokenPrefix, StringComparison.Ordinal)) return stored;
            byte[] protectedBytes = null, raw = null;
            try
            {
                // Bad base64, a failed decrypt under another user or different entropy, and
                // invalid UTF-8 each return empty through the catch clauses; a decrypted value
                // that is not a valid token also returns empty.
                protectedBytes = Convert.FromBase64String(
                    stored.Substring(ProtectedTokenPrefix.Length));
                raw = ProtectedData.Unprotect(protectedBytes, ConsumerTokenEntropy,
                    DataProtectionScope.CurrentUser);
                string token = StrictUtf8.GetString(raw);
                return IsValidConsumerToken(token) ? token : string.Empty;
            }
            catch (CryptographicException) { return string.Empty; }
            catch (FormatException) { return string.Empty; }
            catch (DecoderFallbackException) { return string.Empty; }
            finally
            {
                if (raw != null) Array.Clear(raw, 0, raw.Length);
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
        }

        /// <summary>
        /// Requires the protected prefix, so an unprefixed token never counts even if its text
        /// would pass IsValidConsumerToken.
        /// </summary>
        internal static bool HasValidProtectedConsumerToken(string stored)
        {
            return !string.IsNullOrWhiteSpace(stored)
                && stored.StartsWith(ProtectedTokenPrefix, StringComparison.Ordinal)
                && IsValidConsumerToken(UnprotectConsumerToken(stored));
        }

        /// <summary>Protect the one-time activation proof without storing its raw value.</summary>
        internal static string ProtectActivationBootstrapSecret(string bootstrapSecret)
        {
            // Same scheme as the token, but with ConsumerBootstrapEntropy and its own prefix, so a
            // stored token cannot be unprotected as a bootstrap secret or the reverse.
            if (!IsValidActivationBootstrapSecret(bootstrapSecret))
                throw new InvalidDataException("Activation bootstrap proof is invalid.");
            byte[] raw = null, protectedBytes = null;
            try
            {
                raw = StrictUtf8.GetBytes(bootstrapSecret);
                protectedBytes = ProtectedData.Protect(raw, ConsumerBootstrapEntropy,
                    DataProtectionScope.CurrentUser);
                return ProtectedBootstrapPrefix + Convert.ToBase64String(protectedBytes);
            }
            finally
            {
                if (raw != null) Array.Clear(raw, 0, raw.Length);
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
        }

        internal static string UnprotectActivationBootstrapSecret(string stored)
        {
            // Unlike UnprotectConsumerToken, an unprefixed value reads as empty here, so a raw
            // bootstrap secret is never accepted from storage.
            if (string.IsNullOrWhiteSpace(stored)
                || !stored.StartsWith(ProtectedBootstrapPrefix, StringComparison.Ordinal))
                return string.Empty;
            byte[] protectedBytes = null, raw = null;
            try
            {
                protectedBytes = Convert.FromBase64String(
                    stored.Substring(ProtectedBootstrapPrefix.Length));
                raw = ProtectedData.Unprotect(protectedBytes, ConsumerBootstrapEntropy,
                    DataProtectionScope.CurrentUser);
                string secret = StrictUtf8.GetString(raw);
                return IsValidActivationBootstrapSecret(secret) ? secret : string.Empty;
            }
            catch (CryptographicException) { return string.Empty; }
            catch (FormatException) { return string.Empty; }
            catch (DecoderFallbackException) { return string.Empty; }
            finally
            {
                if (raw != null) Array.Clear(raw, 0, raw.Length);
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
        }

        /// <summary>
        /// Random bytes as unpadded base64url with '-' and '_', the same form that
        /// IsValidActivationBootstrapSecret accepts and NewConsumerNonce produces.
        /// </summary>
        private static string GenerateActivationBootstrapSecret()
        {
            var bytes = new byte[FleetDirectoryGenerationCharacters];
            try
            {
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Owner enrollment codes share the exact format of activation bootstrap secrets.
        /// </summary>
        internal static bool IsCanonicalOwnerEnrollmentCode(string value)
        {
            return IsValidActivationBootstrapSecret(value);
        }

        /// <summary>
        /// An owner enrollment code, whether supplied now or pending in settings,
        /// requires the official licensing authority.
        /// </summary>
        internal static bool RequiresOfficialOwnerEnrollmentAuthority(
            QuarivioSettings settings, string suppliedOwnerEnrollmentCode)
        {
            // True when a code is supplied now, or when settings record a pending owner-enrollment
            // bootstrap; null settings with no supplied code give false.
            return !string.IsNullOrEmpty(suppliedOwnerEnrollmentCode)
                || (settings != null && settings.LicenseBootstrapIsOwnerEnrollment);
        }

        internal static bool IsOwnerEnrollmentProofRejectionReason(string reason)
        {
            // Exact, case-sensitive comparison against OwnerEnrollmentProofRejectedReason.
            return string.Equals(reason, OwnerEnrollmentProofRejectedReason, StringComparison.Ordinal);
        }

        private static bool IsValidActivationBootstrapSecret(string value)
        {
            // 43 unpadded base64url characters carry 258 bits; TryDecodeBase64Url pads them to 44
            // and decodes 32 bytes, which must also equal FleetDirectoryGenerationCharacters.
            if (value == null || value.Length != 43) return false;
            byte[] bytes;
            if (!TryDecodeBase64Url(value, out bytes)) return false;
            try
            {
                if (bytes.Length != FleetDirectoryGenerationCharacters) return false;
                // Re-encoding the bytes and comparing with the input accepts only the one
                // canonical spelling of those bytes, so two different strings cannot pass as the
                // same secret.
                string canonical = Convert.ToBase64String(bytes).TrimEnd('=')
                    .Replace('+', '-').Replace('/', '_');
                return ConstantTimeStringEquals(value, canonical);
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        internal static string RequireCurrentDeviceToken()
        {
            // Missing settings or a missing token read as empty and fail the check. An unprefixed
            // stored token passes through UnprotectConsumerToken unchanged and is accepted only if
            // it is itself valid.
            var token = UnprotectConsumerToken(QuarivioSettings.Current?.LicenseToken ?? string.Empty);
            if (!IsValidConsumerToken(token))
                throw new InvalidDataException("The authenticated device token is unavailable or cannot be unprotected.");
            return token;
        }

        private static string GetConsumerOperation(string path)
        {
            // Unversioned and /v1 spellings of verify, info, heartbeat and status map to one
            // operation each, while migration and seat deletion exist only under /v1. For example,
            // /license/status gives /v1/license/status, and any other path throws.
            switch (path)
            {
                case "/license/verify":
                case "/v1/license/verify":
                    return "/v1/license/verify";
                case "/license/info":
                case "/v1/license/info":
                    return "/v1/license/info";
                case "/v1/license/migration/readiness":
                    return "/v1/license/migration/readiness";
                case "/v1/license/migration/pending/abort":
                    return "/v1/license/migration/pending/abort";
                case "/license/heartbeat":
                case "/v1/license/heartbeat":
                    return "/v1/license/heartbeat";
                case "/license/status":
                case "/v1/license/status":
                    return "/v1/license/status";
                case "/v1/license/seat/delete":
                    return "/v1/license/seat/delete";
                default:
                    throw new InvalidDataException("Unknown licensing request operation.");
            }
        }

        /// <summary>
        /// Checks a consumer response's protocol metadata: version exactly 4, the operation and
        /// request nonce echoed from the request, a server nonce and a server time. Each field uses
        /// the single-occurrence strict readers, so a repeated or mistyped field counts as missing.
        /// </summary>
        internal static void ValidateConsumerResponse(string json, string expectedOperation,
            string expectedRequestNonce, long nowUnix)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException("Licensing response is empty.");
            var version = ReadLong(json, "v"); var operation = ReadString(json, "op");
            var requestNonce = ReadString(json, "request_nonce");
            var serverNonce = ReadString(json, "server_nonce"); var serverTimeValue = ReadLong(json, "server_time");
            byte[] decoded = null;
            if (version != 4 || string.IsNullOrEmpty(operation) || string.IsNullOrEmpty(requestNonce)
                || string.IsNullOrEmpty(serverNonce) || !serverTimeValue.HasValue)
                throw new InvalidDataException("Licensing response is missing protocol metadata.");
            // Operation and request nonce tie the reply to this exact request, so a reply
            // belonging to another call is rejected.
            if (!string.Equals(operation, expectedOperation, StringComparison.Ordinal))
                throw new InvalidDataException("Licensing response operation does not match the request.");
            // ConstantTimeStringEquals also returns false when the expected nonce is null.
            if (!ConstantTimeStringEquals(requestNonce, expectedRequestNonce))
                throw new InvalidDataException("Licensing response nonce does not match the request.");
            try
            {
                // The server nonce must be unpadded base64url of 16 to MaximumPublishDeviceIds
                // bytes; its decoded copy is cleared in the finally block.
                if (!TryDecodeBase64Url(serverNonce, out decoded) || decoded.Length < 16
                    || decoded.Length > MaximumPublishDeviceIds)
                    throw new InvalidDataException("Licensing response nonce is invalid.");
                // The window is symmetric and inclusive: with a skew of S seconds, server times
                // from nowUnix - S through nowUnix + S pass, and one second beyond either end
                // fails.
                if (Math.Abs(nowUnix - serverTimeValue.Value) > ConsumerClockSkewSeconds)
                    throw new InvalidDataException("Licensing response timestamp is outside the allowed window.");
            }
            finally { if (decoded != null) Array.Clear(decoded, 0, decoded.Length); }
        }

        internal static bool IsValidConsumerToken(string token)
        {
            byte[] decoded = null;
            // An opaque server-issued token must decode from unpadded base64url
            // to a bounded number of bytes; padding and URL-unsafe characters
            // are rejected.
            try
            {
                // The length bounds apply to the decoded bytes, from
                // FleetDirectoryGenerationCharacters to MaximumPublishDeviceIds inclusive; the
                // decoded bytes are cleared after the check.
                return !string.IsNullOrEmpty(token) && TryDecodeBase64Url(token, out decoded)
                    && decoded.Length >= FleetDirectoryGenerationCharacters
                    && decoded.Length <= MaximumPublishDeviceIds;
            }
            finally { if (decoded != null) Array.Clear(decoded, 0, decoded.Length); }
        }

        private static bool TryDecodeBase64Url(string value, out byte[] bytes)
        {
            bytes = null;
            // Standard base64 characters and padding are refused, so each value has only its
            // URL-safe spelling; '-' and '_' are then mapped back for the standard decoder.
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { '+', '/', '=' }) >= 0)
                return false;
            string base64 = value.Replace('-', '+').Replace('_', '/');
            // Unpadded base64 leaves a length remainder of 0, 2 or 3, and padding is restored to
            // match; a remainder of 1 cannot encode whole bytes. For example, "abc" becomes "abc="
            // and decodes to 2 bytes.
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
                case 0: break;
                default: return false;
            }
            // Any other character outside the alphabet makes Convert.FromBase64String throw
            // FormatException, which reads as false.
            try { bytes = Convert.FromBase64String(base64); return true; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Compares UTF-8 bytes in time that depends on the longer length, not on where the first
        /// difference sits. The length XOR seeds the difference, so "ab" against "abc" fails on the
        /// lengths alone even though the shorter side is padded with zero bytes. Null on either
        /// side gives false.
        /// </summary>
        private static bool ConstantTimeStringEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            byte[] left = null, right = null;
            try
            {
                left = Encoding.UTF8.GetBytes(a);
                right = Encoding.UTF8.GetBytes(b);
                int difference = left.Length ^ right.Length;
                int max = Math.Max(left.Length, right.Length);
                for (int i = 0; i < max; i++)
                {
                    byte x = i < left.Length ? left[i] : (byte)0;
                    byte y = i < right.Length ? right[i] : (byte)0;
                    difference |= x ^ y;
                }
                return difference == 0;
            }
            finally
            {
                if (right != null) Array.Clear(right, 0, right.Length);
                if (left != null) Array.Clear(left, 0, left.Length);
            }
        }

        /// <summary>
        /// Fresh random nonce for each request, in unpadded base64url. Its decoded length is
        /// exactly what SerializeRequest requires, and ValidateConsumerResponse later expects it
        /// echoed back.
        /// </summary>
        private static string NewConsumerNonce()
        {
            var bytes = new byte[FleetDirectoryGenerationCharacters];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static long UnixNow()
        {
            // Whole seconds since the Unix epoch in UTC, with the fraction dropped by the cast;
            // ValidateConsumerResponse compares it with server_time.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
