/*
 * Builds, parses and authenticates the short text frames two processes exchange over a named pipe,
 * and moves them across a stream with a little-endian length prefix and a deadline. Both ends hold
 * a 32-byte shared secret, and every message carries an HMAC-SHA256 tag over a newline-joined
 * canonical form of its fields. A session runs HELLO with a client nonce, then WELCOME echoing
 * that nonce and adding a server nonce, then HEARTBEAT frames answered by ALIVE or CLEAN, each
 * bound to both nonces and a positive sequence number. Builders throw on bad input, while
 * validators return false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Quarivio.Core.KernelProtection
{
    internal static class WatchdogIpcProtocol
    {
        /// <summary>
        /// Protocol version carried in the second field of every frame; FixedHeader checks it,
        /// though the wire builders write the literal "2".
        /// </summary>
        internal const string Version = "2";
        /// <summary>
        /// Byte length of the shared secret, and also the length VerifyMac requires of a decoded
        /// tag, which matches an HMAC-SHA256 digest.
        /// </summary>
        internal const int SecretSize = 32;
        internal const int NonceSize = 16;
        /// <summary>
        /// Random bytes in a pipe name's suffix; 24 bytes encode to exactly 32 base64url characters
        /// with no padding.
        /// </summary>
        internal const int PipeTokenSize = 24;
        /// <summary>
        /// Limit on the UTF-8 payload of one frame, excluding the 4-byte length prefix; SplitExact
        /// applies the same number to character count.
        /// </summary>
        internal const int MaxFrameBytes = 512;
        internal const string PipeNamePrefix = "QuarivioSentinel_";
        /// <summary>
        /// No byte order mark, and throws on invalid bytes instead of substituting, so malformed
        /// input surfaces as an exception rather than replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal static byte[] CreateSecret()
        {
            return RandomBytes(SecretSize);
        }

        /// <summary>
        /// Uses standard base64 with padding, not the URL-safe form used for nonces and tags;
        /// TryDecodeSecret is its inverse.
        /// </summary>
        internal static string EncodeSecret(byte[] secret)
        {
            if (!IsValidSecret(secret))
            {
                throw new ArgumentException("Invalid watchdog secret.", nameof(secret));
            }

            return Convert.ToBase64String(secret);
        }

        /// <summary>
        /// Returns false rather than throwing for empty, whitespace, malformed or wrong-length
        /// input, and on any decoding exception.
        /// </summary>
        internal static bool TryDecodeSecret(string encoded, out byte[] secret)
        {
            secret = null;
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return false;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(encoded);
                if (!IsValidSecret(bytes))
                {
                    // Wipes a wrongly sized decoded buffer before discarding it, since it may
                    // still hold key material.
                    ZeroSecret(bytes);
                    return false;
                }

                secret = bytes;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Produces the fixed prefix, the parent id in invariant digits, an underscore and 32 fresh
        /// base64url characters, so each call yields a new name for the same parent.
        /// </summary>
        internal static string CreatePipeName(int parentPid)
        {
            if (parentPid <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(parentPid));
            }

            return PipeNamePrefix + parentPid.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   "_" + ToBase64Url(RandomBytes(PipeTokenSize));
        }

        /// <summary>
        /// Checks structure only: the prefix must carry this exact parent id, and the remainder
        /// must be canonical base64url decoding to 24 bytes; the 180-character cap rejects
        /// oversized names before any decoding.
        /// </summary>
        internal static bool IsValidPipeName(string pipeName, int parentPid)
        {
            if (parentPid <= 0 || string.IsNullOrEmpty(pipeName) || pipeName.Length > 180)
            {
                return false;
            }

            string prefix = PipeNamePrefix + parentPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_";
            if (!pipeName.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            byte[] token;
            if (!TryFromBase64Url(pipeName.Substring(prefix.Length), out token) || token.Length != PipeTokenSize)
            {
                // ZeroSecret ignores null, so this is safe when decoding failed and token was
                // never assigned.
                ZeroSecret(token);
                return false;
            }

            ZeroSecret(token);
            return true;
        }

        internal static string CreateNonce()
        {
            // 16 random bytes give a 22-character base64url nonce, since the two padding
            // characters are trimmed.
            return ToBase64Url(RandomBytes(NonceSize));
        }

        /// <summary>
        /// Throws through ValidateEndpointInputs for a wrong-length secret, a non-positive id or a
        /// malformed nonce. The tag covers an empty server nonce and sequence 0, the fixed values
        /// HELLO has in the canonical form.
        /// </summary>
        internal static string CreateHello(byte[] secret, int parentPid, int childPid, string clientNonce)
        {
            ValidateEndpointInputs(secret, parentPid, childPid, clientNonce);
            string canonical = Canonical("HELLO", parentPid, childPid, clientNonce, null, 0L);
            return "HELLO|2|" + parentPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                   childPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + clientNonce + "|" +
                   ComputeMac(secret, canonical);
        }

        /// <summary>
        /// Requires exactly six fields and rejects the frame unless both ids match the expected
        /// ones, the nonce is well formed and the tag verifies; only then is the client nonce
        /// handed out.
        /// </summary>
        internal static bool TryValidateHello(
            string frame,
            byte[] secret,
            int expectedParentPid,
            int expectedChildPid,
            out string clientNonce)
        {
            clientNonce = null;
            string[] parts = SplitExact(frame, 6);
            if (parts == null || !FixedHeader(parts, "HELLO"))
            {
                return false;
            }

            int parentPid;
            if (!TryParsePositiveInt(parts[2], out parentPid) || parentPid != expectedParentPid)
            {
                return false;
            }

            int childPid;
            if (!TryParsePositiveInt(parts[3], out childPid) || childPid != expectedChildPid)
            {
                return false;
            }

            if (!IsValidNonce(parts[4]))
            {
                return false;
            }

            string canonical = Canonical("HELLO", parentPid, childPid, parts[4], null, 0L);
            if (!VerifyMac(secret, canonical, parts[5]))
            {
                return false;
            }

            clientNonce = parts[4];
            return true;
        }

        /// <summary>
        /// Same canonical form as HELLO but with the server nonce filled in, so the tag binds the
        /// reply to the nonce the peer chose.
        /// </summary>
        internal static string CreateWelcome(
            byte[] secret,
            int parentPid,
            int childPid,
            string clientNonce,
            string serverNonce)
        {
            ValidateSessionInputs(secret, parentPid, childPid, clientNonce, serverNonce);
            string canonical = Canonical("WELCOME", parentPid, childPid, clientNonce, serverNonce, 0L);
            return "WELCOME|2|" + parentPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                   childPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + clientNonce +
                   "|" + serverNonce + "|" + ComputeMac(secret, canonical);
        }

        /// <summary>
        /// The echoed client nonce must equal the one this side sent, which ties the reply to this
        /// HELLO and no earlier one; the server nonce is returned only after the tag verifies.
        /// </summary>
        internal static bool TryValidateWelcome(
            string frame,
            byte[] secret,
            int expectedParentPid,
            int expectedChildPid,
            string expectedClientNonce,
            out string serverNonce)
        {
            serverNonce = null;
            string[] parts = SplitExact(frame, 7);
            if (parts == null || !FixedHeader(parts, "WELCOME"))
            {
                return false;
            }

            int parentPid;
            if (!TryParsePositiveInt(parts[2], out parentPid) || parentPid != expectedParentPid)
            {
                return false;
            }

            int childPid;
            if (!TryParsePositiveInt(parts[3], out childPid) || childPid != expectedChildPid)
            {
                return false;
            }

            if (!FixedEquals(parts[4], expectedClientNonce) || !IsValidNonce(parts[4]) || !IsValidNonce(parts[5]))
            {
                return false;
            }

            string canonical = Canonical("WELCOME", parentPid, childPid, parts[4], parts[5], 0L);
            if (!VerifyMac(secret, canonical, parts[6]))
            {
                return false;
            }

            serverNonce = parts[5];
            return true;
        }

        /// <summary>
        /// Sequence must be positive because the canonical form reserves 0 for handshake frames and
        /// TryParsePositiveLong rejects 0 when reading.
        /// </summary>
        internal static string CreateHeartbeat(
            byte[] secret,
            int parentPid,
            int childPid,
            string clientNonce,
            string serverNonce,
            long sequence)
        {
            ValidateSessionInputs(secret, parentPid, childPid, clientNonce, serverNonce);
            if (sequence <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            string canonical = Canonical("HEARTBEAT", parentPid, childPid, clientNonce, serverNonce, sequence);
            return SessionWire("HEARTBEAT", parentPid, childPid, clientNonce, serverNonce, sequence,
                ComputeMac(secret, canonical));
        }

        /// <summary>
        /// Accepts only the exact expected sequence, so a replayed or reordered heartbeat fails
        /// even with a valid tag.
        /// </summary>
        internal static bool TryValidateHeartbeat(
            string frame,
            byte[] secret,
            int expectedParentPid,
            int expectedChildPid,
            string expectedClientNonce,
            string expectedServerNonce,
            long expectedSequence)
        {
            string[] parts = SplitExact(frame, 8);
            return parts != null && TryValidateSessionParts(parts, "HEARTBEAT", secret,
                expectedParentPid, expectedChildPid, expectedClientNonce, expectedServerNonce, expectedSequence);
        }

        /// <summary>
        /// The kind string is part of the signed canonical form, so an ALIVE frame cannot be
        /// relabelled as CLEAN without breaking the tag.
        /// </summary>
        internal static string CreateResponse(
            bool clean,
            byte[] secret,
            int parentPid,
            int childPid,
            string clientNonce,
            string serverNonce,
            long sequence)
        {
            ValidateSessionInputs(secret, parentPid, childPid, clientNonce, serverNonce);
            if (sequence <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            string kind = clean ? "CLEAN" : "ALIVE";
            string canonical = Canonical(kind, parentPid, childPid, clientNonce, serverNonce, sequence);
            return SessionWire(kind, parentPid, childPid, clientNonce, serverNonce, sequence,
                ComputeMac(secret, canonical));
        }

        internal static bool TryValidateResponse(
            string frame,
            byte[] secret,
            int expectedParentPid,
            int expectedChildPid,
            string expectedClientNonce,
            string expectedServerNonce,
            long expectedSequence,
            out bool clean)
        {
            clean = false;
            string[] parts = SplitExact(frame, 8);
            // Restricts the kind before passing the frame's own first field as the expected kind,
            // so only these two labels reach tag verification.
            if (parts == null || (parts[0] != "ALIVE" && parts[0] != "CLEAN"))
            {
                return false;
            }

            if (!TryValidateSessionParts(parts, parts[0], secret, expectedParentPid, expectedChildPid,
                    expectedClientNonce, expectedServerNonce, expectedSequence))
            {
                return false;
            }

            clean = parts[0] == "CLEAN";
            return true;
        }

        /// <summary>
        /// One stopwatch spans both the header and payload reads, so the timeout bounds the whole
        /// frame, not each read. Throws InvalidDataException for a bad length, invalid UTF-8 or a
        /// character outside printable ASCII, EndOfStreamException if the pipe closes mid-frame,
        /// and TimeoutException on deadline.
        /// </summary>
        internal static async Task<string> ReadFrameAsync(
            Stream stream,
            TimeSpan timeout,
            System.Threading.CancellationToken cancellationToken)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            int timeoutMilliseconds = NormalizeTimeout(timeout);
            Stopwatch elapsed = Stopwatch.StartNew();
            byte[] header = new byte[4];
            await ReadExactAsync(stream, header, 0, header.Length, timeoutMilliseconds, elapsed, cancellationToken)
                .ConfigureAwait(false);
            // Little-endian decode: header bytes 0x2C, 0x01, 0, 0 give 44 + 256 = 300 bytes.
            int length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
            // A high fourth byte makes the value negative, which the non-positive check rejects
            // along with zero and anything over 512.
            if (length <= 0 || length > MaxFrameBytes)
            {
                throw new InvalidDataException("Watchdog frame length is invalid.");
            }

            byte[] payload = new byte[length];
            await ReadExactAsync(stream, payload, 0, payload.Length, timeoutMilliseconds, elapsed, cancellationToken)
                .ConfigureAwait(false);
            string frame;
            try
            {
                frame = StrictUtf8.GetString(payload);
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("Watchdog frame is not valid UTF-8.", exception);
            }

            // Only characters 0x20 through 0x7E pass, which excludes control characters and all
            // non-ASCII text.
            for (int i = 0; i < frame.Length; i++)
            {
                if (frame[i] < 0x20 || frame[i] > 0x7E)
                {
                    throw new InvalidDataException("Watchdog frame contains invalid characters.");
                }
            }

            return frame;
        }

        /// <summary>
        /// The length prefix is written in the same little-endian order ReadFrameAsync expects.
        /// Frames from the Create methods are printable ASCII, so they pass the reader's character
        /// check.
        /// </summary>
        internal static async Task WriteFrameAsync(
            Stream stream,
            string frame,
            TimeSpan timeout,
            System.Threading.CancellationToken cancellationToken)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (string.IsNullOrEmpty(frame))
            {
                throw new InvalidDataException("Watchdog frame is empty.");
            }

            // StrictUtf8 throws here if the string holds an unpaired surrogate.
            byte[] body = StrictUtf8.GetBytes(frame);
            if (body.Length > MaxFrameBytes)
            {
                throw new InvalidDataException("Watchdog frame exceeds the maximum size.");
            }

            byte[] packet = new byte[body.Length + 4];
            packet[0] = (byte)body.Length;
            packet[1] = (byte)(body.Length >> 8);
            packet[2] = (byte)(body.Length >> 16);
            packet[3] = (byte)(body.Length >> 24);
            Buffer.BlockCopy(body, 0, packet, 4, body.Length);

            int timeoutMilliseconds = NormalizeTimeout(timeout);
            Stopwatch elapsed = Stopwatch.StartNew();
            // Write and flush share one stopwatch, so the flush gets only what the write left of
            // the timeout.
            await AwaitWithDeadlineAsync(stream.WriteAsync(packet, 0, packet.Length, cancellationToken),
                timeoutMilliseconds, elapsed, cancellationToken).ConfigureAwait(false);
            await AwaitWithDeadlineAsync(stream.FlushAsync(cancellationToken),
                timeoutMilliseconds, elapsed, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Loops because a stream read may return fewer bytes than requested; each iteration
        /// rechecks the shared deadline.
        /// </summary>
        private static async Task ReadExactAsync(
            Stream stream,
            byte[] buffer,
            int offset,
            int count,
            int timeoutMilliseconds,
            Stopwatch stopwatch,
            System.Threading.CancellationToken cancellationToken)
        {
            int total = 0;
            while (total < count)
            {
                int read = await AwaitWithDeadlineAsync(
                    stream.ReadAsync(buffer, offset + total, count - total, cancellationToken),
                    timeoutMilliseconds, stopwatch, cancellationToken).ConfigureAwait(false);
                // A zero-byte read means the peer closed the stream, which would otherwise loop
                // forever.
                if (read == 0)
                {
                    throw new EndOfStreamException("Watchdog pipe closed mid-frame.");
                }

                total += read;
            }
        }

        /// <summary>
        /// Races the operation against a delay for the time left on the shared stopwatch. If the
        /// delay wins, cancellation is reported as OperationCanceledException and anything else as
        /// TimeoutException; the losing operation is not awaited further.
        /// </summary>
        private static async Task AwaitWithDeadlineAsync(
            Task operation,
            int timeoutMilliseconds,
            Stopwatch stopwatch,
            System.Threading.CancellationToken cancellationToken)
        {
            // Elapsed time is clamped to int range before subtraction so a very long run cannot
            // overflow the cast.
            int remaining = timeoutMilliseconds - (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
            if (remaining <= 0)
            {
                throw new TimeoutException("Watchdog pipe operation timed out.");
            }

            // Passing the token lets cancellation end the wait at once, since a cancelled delay
            // completes and wins WhenAny.
            Task delay = Task.Delay(remaining, cancellationToken);
            Task completed = await Task.WhenAny(operation, delay).ConfigureAwait(false);
            if (!ReferenceEquals(completed, operation))
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Watchdog pipe operation timed out.");
            }

            // Awaiting the finished operation rethrows any exception it faulted with.
            await operation.ConfigureAwait(false);
        }

        /// <summary>
        /// Generic copy of the method above for operations that return a value, such as the byte
        /// count from ReadAsync.
        /// </summary>
        private static async Task<T> AwaitWithDeadlineAsync<T>(
            Task<T> operation,
            int timeoutMilliseconds,
            Stopwatch stopwatch,
            System.Threading.CancellationToken cancellationToken)
        {
            int remaining = timeoutMilliseconds - (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
            if (remaining <= 0)
            {
                throw new TimeoutException("Watchdog pipe operation timed out.");
            }

            Task delay = Task.Delay(remaining, cancellationToken);
            Task completed = await Task.WhenAny(operation, delay).ConfigureAwait(false);
            if (!ReferenceEquals(completed, operation))
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Watchdog pipe operation timed out.");
            }

            return await operation.ConfigureAwait(false);
        }

        /// <summary>
        /// Shared by heartbeat and response validation; every field must match its expected value
        /// before the tag is checked. The nonce format checks follow the equality checks, so a
        /// wrong nonce is rejected without decoding.
        /// </summary>
        private static bool TryValidateSessionParts(
            string[] parts,
            string expectedKind,
            byte[] secret,
            int expectedParentPid,
            int expectedChildPid,
            string expectedClientNonce,
            string expectedServerNonce,
            long expectedSequence)
        {
            if (!FixedHeader(parts, expectedKind))
            {
                return false;
            }

            int parentPid;
            if (!TryParsePositiveInt(parts[2], out parentPid) || parentPid != expectedParentPid)
            {
                return false;
            }

            int childPid;
            if (!TryParsePositiveInt(parts[3], out childPid) || childPid != expectedChildPid)
            {
                return false;
            }

            if (!FixedEquals(parts[4], expectedClientNonce) || !IsValidNonce(parts[4]))
            {
                return false;
            }

            if (!FixedEquals(parts[5], expectedServerNonce) || !IsValidNonce(parts[5]))
            {
                return false;
            }

            long sequence;
            if (!TryParsePositiveLong(parts[6], out sequence) || sequence != expectedSequence)
            {
                return false;
            }

            // Rebuilds the canonical form from parsed values rather than reusing the wire text, so
            // the signed bytes are always newline-joined.
            string canonical = Canonical(expectedKind, parentPid, childPid, parts[4], parts[5], sequence);
            return VerifyMac(secret, canonical, parts[7]);
        }

        private static string SessionWire(
            string kind,
            int parentPid,
            int childPid,
            string clientNonce,
            string serverNonce,
            long sequence,
            string mac)
        {
            return kind + "|2|" + parentPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                   childPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + clientNonce +
                   "|" + serverNonce + "|" + sequence.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   "|" + mac;
        }

        /// <summary>
        /// Newline separators never occur in ids, base64url nonces or kinds, so field boundaries
        /// cannot shift. A null server nonce becomes empty, giving HELLO a form such as
        /// "HELLO\n2\n100\n200\n&lt;nonce&gt;\n\n0".
        /// </summary>
        private static string Canonical(
            string kind,
            int parentPid,
            int childPid,
            string clientNonce,
            string serverNonce,
            long sequence)
        {
            return kind + "\n2\n" +
                   parentPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                   childPid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                   clientNonce + "\n" + (serverNonce ?? string.Empty) + "\n" +
                   sequence.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Throws on a bad secret, unlike VerifyMac, because it serves the builders, whose inputs
        /// are caller errors.
        /// </summary>
        private static string ComputeMac(byte[] secret, string payload)
        {
            if (!IsValidSecret(secret))
            {
                throw new ArgumentException("Invalid watchdog secret.", nameof(secret));
            }

            using (var hmac = new System.Security.Cryptography.HMACSHA256(secret))
            {
                return ToBase64Url(hmac.ComputeHash(StrictUtf8.GetBytes(payload)));
            }
        }

        /// <summary>
        /// Decodes the supplied tag, requires 32 bytes, recomputes the HMAC and compares with a
        /// loop whose running time depends only on length. Both buffers are wiped afterwards.
        /// </summary>
        private static bool VerifyMac(byte[] secret, string payload, string encodedMac)
        {
            if (!IsValidSecret(secret))
            {
                return false;
            }

            byte[] supplied;
            if (!TryFromBase64Url(encodedMac, out supplied))
            {
                return false;
            }

            if (supplied.Length != SecretSize)
            {
                ZeroSecret(supplied);
                return false;
            }

            byte[] computed;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(secret))
            {
                computed = hmac.ComputeHash(StrictUtf8.GetBytes(payload));
            }

            bool valid = FixedTimeEquals(computed, supplied);
            ZeroSecret(computed);
            ZeroSecret(supplied);
            return valid;
        }

        private static bool FixedHeader(string[] parts, string expectedKind)
        {
            return parts != null && parts.Length >= 2 &&
                   FixedEquals(parts[0], expectedKind) && FixedEquals(parts[1], Version);
        }

        /// <summary>
        /// Visits every position up to the longer length and folds differences into one value, so
        /// running time depends on lengths rather than where the first mismatch sits. Null on
        /// either side is unequal.
        /// </summary>
        private static bool FixedEquals(string left, string right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            int difference = left.Length ^ right.Length;
            int max = Math.Max(left.Length, right.Length);
            for (int i = 0; i < max; i++)
            {
                // The shorter string is padded with zero characters; the length XOR above already
                // makes unequal lengths fail.
                char a = i < left.Length ? left[i] : '\0';
                char b = i < right.Length ? right[i] : '\0';
                difference |= a ^ b;
            }

            return difference == 0;
        }

        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            int difference = left.Length ^ right.Length;
            int max = Math.Max(left.Length, right.Length);
            for (int i = 0; i < max; i++)
            {
                byte a = i < left.Length ? left[i] : (byte)0;
                byte b = i < right.Length ? right[i] : (byte)0;
                difference |= a ^ b;
            }

            return difference == 0;
        }

        /// <summary>
        /// StringSplitOptions.None keeps empty fields, so "HELLO||..." still yields the right count
        /// and the empty field then fails parsing. Returns null for empty, oversized or wrongly
        /// counted input.
        /// </summary>
        private static string[] SplitExact(string frame, int expectedCount)
        {
            if (string.IsNullOrEmpty(frame) || frame.Length > MaxFrameBytes)
            {
                return null;
            }

            string[] parts = frame.Split(new[] { '|' }, StringSplitOptions.None);
            if (parts.Length != expectedCount)
            {
                return null;
            }

            return parts;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so "+5", " 5" and "-5" fail; overflow and zero
        /// also fail.
        /// </summary>
        private static bool TryParsePositiveInt(string value, out int parsed)
        {
            return int.TryParse(value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out parsed) && parsed > 0;
        }

        private static bool TryParsePositiveLong(string value, out long parsed)
        {
            return long.TryParse(value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out parsed) && parsed > 0;
        }

        private static void ValidateEndpointInputs(byte[] secret, int parentPid, int childPid, string clientNonce)
        {
            if (!IsValidSecret(secret))
            {
                throw new ArgumentException("Invalid watchdog secret.", nameof(secret));
            }

            if (parentPid <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(parentPid));
            }

            if (childPid <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(childPid));
            }

            if (!IsValidNonce(clientNonce))
            {
                throw new ArgumentException("Invalid client nonce.", nameof(clientNonce));
            }
        }

        private static void ValidateSessionInputs(
            byte[] secret,
            int parentPid,
            int childPid,
            string clientNonce,
            string serverNonce)
        {
            ValidateEndpointInputs(secret, parentPid, childPid, clientNonce);
            if (!IsValidNonce(serverNonce))
            {
                throw new ArgumentException("Invalid server nonce.", nameof(serverNonce));
            }
        }

        private static bool IsValidSecret(byte[] secret)
        {
            return secret != null && secret.Length == SecretSize;
        }

        /// <summary>
        /// Requires canonical base64url that decodes to exactly 16 bytes, which in practice means
        /// 22 characters.
        /// </summary>
        private static bool IsValidNonce(string encoded)
        {
            byte[] decoded;
            if (!TryFromBase64Url(encoded, out decoded))
            {
                return false;
            }

            bool valid = decoded.Length == NonceSize;
            ZeroSecret(decoded);
            return valid;
        }

        private static byte[] RandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            // Uses the cryptographic random generator, not System.Random, since these bytes become
            // keys, nonces and pipe tokens.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return bytes;
        }

        /// <summary>
        /// Standard base64 made URL-safe: padding is trimmed and '+' and '/' become '-' and '_', so
        /// the text never contains '|'.
        /// </summary>
        private static string ToBase64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Accepts only the URL-safe alphabet without padding, restores the padding, decodes, then
        /// re-encodes and compares so each byte string has exactly one accepted spelling.
        /// </summary>
        private static bool TryFromBase64Url(string encoded, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrEmpty(encoded))
            {
                return false;
            }

            for (int i = 0; i < encoded.Length; i++)
            {
                char c = encoded[i];
                bool alphabet = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                                c == '-' || c == '_';
                if (!alphabet)
                {
                    return false;
                }
            }

            string normalized = encoded.Replace('-', '+').Replace('_', '/');
            // A 43-character tag has remainder 3 and gets one '='; a 22-character nonce has
            // remainder 2 and gets two. Remainder 1 can never come from whole bytes.
            int remainder = normalized.Length % 4;
            if (remainder == 1)
            {
                return false;
            }
            if (remainder == 2)
            {
                normalized += "==";
            }
            else if (remainder == 3)
            {
                normalized += "=";
            }

            try
            {
                bytes = Convert.FromBase64String(normalized);
                // Rejects non-canonical text whose unused trailing bits are set: "AB" decodes to
                // one zero byte, which re-encodes as "AA", so "AB" fails.
                if (!FixedEquals(ToBase64Url(bytes), encoded))
                {
                    ZeroSecret(bytes);
                    bytes = null;
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Caps waits at 300000 ms and rounds up, so 0.2 ms becomes 1 ms rather than 0, which
        /// AwaitWithDeadlineAsync would treat as already expired.
        /// </summary>
        private static int NormalizeTimeout(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            double milliseconds = timeout.TotalMilliseconds;
            if (milliseconds > 300000.0)
            {
                milliseconds = 300000.0;
            }

            return Math.Max(1, (int)Math.Ceiling(milliseconds));
        }

        /// <summary>
        /// Internal so callers can wipe secrets they hold; null is ignored.
        /// </summary>
        internal static void ZeroSecret(byte[] value)
        {
            if (value == null)
            {
                return;
            }

            for (int i = 0; i < value.Length; i++)
            {
                value[i] = 0;
            }
        }
    }
}
