/*
 * Reads a BMP or PNG file into memory up to a configured size and decodes it into a flat, top-down
 * array of 8-bit channel bytes. It then scores that array for signs of least-significant-bit
 * embedding. Analyze drives the flow: path and file checks, a bounded read, and signature dispatch
 * to ParseBmp or ParsePng. Four statistics then run over at most the first 4 MiB of channel bytes
 * and combine into a confidence and a detected flag. Parsers return a ParseResult instead of
 * throwing for expected malformations. Analyze routes parse failures and the exceptions it catches
 * through Incomplete, so they become a result marked incomplete. The decoders check dimensions and
 * size budgets before allocating output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Quarivio.Core.FileAnalysis
{
    /// <summary>
    /// Steganography detection in images using LSB analysis and statistical methods.
    /// </summary>
    public class SteganographyDetector
    {
        internal const int DefaultMaxInputBytes = 32 * 1024 * 1024;
        internal const int MaximumConfiguredMegabytes = 256;
        internal const int MaxDimension = 16384;
        /// <summary>
        /// Budget for decoded channel bytes in either format; 16384 × 16384 passes MaxDimension but
        /// far exceeds this, so large images are limited here.
        /// </summary>
        internal const int MaxDecodedPixelBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Covers decoded PNG rows plus one filter byte per row.
        /// </summary>
        internal const int MaxPngInflatedBytes = 40 * 1024 * 1024;
        internal const int MaxPngChunks = 4096;
        internal const int MaxPngCompressedBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Statistics read only this many leading channel bytes, so large images are sampled from
        /// their top rows.
        /// </summary>
        internal const int MaxStatisticalBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Cap on four-pixel groups scored by RsAnalysis.
        /// </summary>
        internal const int MaxRsGroups = 200000;
        private const double ChiSquareThreshold = 0.05;
        private const double RsThreshold = 0.1;
        private static readonly byte[] PngSignature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Built once at type initialization for ComputeCrc.
        /// </summary>
        private static readonly uint[] CrcTable = BuildCrcTable();
        private readonly int _maxFileSize;

        /// <summary>
        /// 32 MB, equal to DefaultMaxInputBytes.
        /// </summary>
        public SteganographyDetector() : this(32) { }

        public SteganographyDetector(int maxFileSizeMb)
        {
            // Range is 1..256 MB; 256 MB is 268,435,456 bytes, so the checked product fits in an
            // int.
            if (maxFileSizeMb <= 0 || maxFileSizeMb > MaximumConfiguredMegabytes)
                throw new ArgumentOutOfRangeException("maxFileSizeMb");
            _maxFileSize = checked(maxFileSizeMb * 1024 * 1024);
        }

        public SteganographyResult Analyze(string imagePath)
        {
            var result = new SteganographyResult();
            // Early exits go through Incomplete, so these input problems come back as a result
            // rather than an exception.
            if (string.IsNullOrWhiteSpace(imagePath)) return Incomplete(result, "image path is required");

            // Exceptions from checked arithmetic, parsing and file access are caught below and
            // reported as incomplete; EndOfStreamException derives from IOException, so its clause
            // must stay above the IOException one and keeps its message without the I/O prefix.
            try
            {
                string fullPath = Path.GetFullPath(imagePath);
                if (!File.Exists(fullPath)) return Incomplete(result, "image file does not exist");
                // Throws InvalidDataException for any existing reparse point along the path; the
                // catch reports its message as the reason.
                RejectReparsePoints(fullPath);
                FileAttributes attributes = File.GetAttributes(fullPath);
                // Rechecks the final file itself for link, directory or device attributes.
                if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory | FileAttributes.Device)) != 0)
                    return Incomplete(result, "image path is not a regular physical file");

                byte[] fileData;
                // FileShare.Read lets other readers open the file but not writers while the stream
                // is open.
                using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 64 * 1024, options: FileOptions.SequentialScan))
                {
                    long length = stream.Length;
                    result.InputBytes = length;
                    // Checked before allocating, so the int cast below is in range because the
                    // limit is at most 256 MB.
                    if (length > _maxFileSize) return Incomplete(result, "image exceeds the configured input limit");
                    // 20 bytes is below either format's header (54 for BMP, 33 for PNG); each
                    // parser rechecks its own minimum.
                    if (length < 20) return Incomplete(result, "image is truncated");
                    fileData = new byte[(int)length];
                    ReadExactly(stream, fileData, 0, fileData.Length);
                    // The length is compared again after reading, and a change is reported rather
                    // than analysed.
                    if (stream.Length != length) return Incomplete(result, "image length changed during analysis");
                }

                ParseResult parsed;
                // Only the PNG signature and the two-byte "BM" tag are accepted; anything else is
                // reported as unsupported.
                if (MatchesAt(fileData, 0, PngSignature)) parsed = ParsePng(fileData);
                else if (fileData.Length >= 2 && fileData[0] == (byte)'B' && fileData[1] == (byte)'M') parsed = ParseBmp(fileData);
                else return Incomplete(result, "unsupported or malformed image signature");
                if (!parsed.Success) return Incomplete(result, parsed.Reason);
                if (parsed.Pixels.Length < 64) return Incomplete(result, "insufficient pixel data for statistical analysis");

                // Statistics use a prefix of the decoded bytes, while width, height and the
                // payload estimate describe the whole image.
                int analyzedBytes = Math.Min(parsed.Pixels.Length, MaxStatisticalBytes);
                result.ImageWidth = parsed.Width;
                result.ImageHeight = parsed.Height;
                result.AnalyzedPixelBytes = analyzedBytes;
                double chi = ChiSquareTest(parsed.Pixels, analyzedBytes);
                double bias = CalculateLsbBias(parsed.Pixels, analyzedBytes);
                double rsScore = RsAnalysis(parsed.Pixels, analyzedBytes, parsed.BytesPerPixel);
                double pairsScore = SequentialPairsAnalysis(parsed.Pixels, analyzedBytes);

                result.ChiSquareValue = chi;
                result.LsbBias = bias;
                double confidence = 0.0; int indicators = 0;
                // A p-value above 0.95 means even/odd counts are unusually equal and counts as an
                // indicator; one below 0.05 adds 0.1 without counting.
                if (chi > 0.95) { confidence += 0.3; indicators++; } else if (chi < ChiSquareThreshold) { confidence += RsThreshold; }
                if (Math.Abs(bias - 0.5) < 0.005) { confidence += 0.25; indicators++; }
                if (rsScore > RsThreshold) { confidence += 0.25; indicators++; }
                if (Math.Abs(pairsScore) > 0.02) { confidence += 0.2; indicators++; }

                result.Confidence = Math.Min(confidence, 1.0);
                // The four indicator weights sum to 1.0, and any two indicators give at least 0.2
                // + 0.25 = 0.45: bias near 0.5 with a pairs score of 0.03 yields 0.45 and Detected
                // = true.
                result.Detected = indicators >= 2 && confidence > 0.4;
                // One hidden bit per channel byte over the full decoded image: 1,000,000 channel
                // bytes give 125,000 bytes.
                result.EstimatedPayloadSize = parsed.Pixels.Length / 8L;
                if (result.Detected)
                {
                    // Method is only set on detection and is picked in order: RS with bias first,
                    // then the chi-square anomaly, otherwise a generic label.
                    if (rsScore > RsThreshold && Math.Abs(bias - 0.5) < 0.005) result.Method = "LSB Replacement";
                    else if (chi > 0.95) result.Method = "LSB Embedding (Chi-Square Anomaly)";
                    else result.Method = "Unknown LSB Technique";
                }
                return result;
            }
            catch (OverflowException) { return Incomplete(result, "image dimensions or offsets caused checked arithmetic overflow"); }
            catch (InvalidDataException ex) { return Incomplete(result, ex.Message); }
            catch (EndOfStreamException ex) { return Incomplete(result, ex.Message); }
            catch (IOException ex) { return Incomplete(result, "image I/O failed: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { return Incomplete(result, "image access failed: " + ex.Message); }
            catch (ArgumentException ex) { return Incomplete(result, "invalid image path: " + ex.Message); }
        }

        /// <summary>
        /// Accepts only uncompressed single-plane 24- or 32-bit BMPs with a DIB header of at least
        /// 40 bytes, and copies their pixels into a padding-free top-down array in the stored
        /// channel order.
        /// </summary>
        private static ParseResult ParseBmp(byte[] data)
        {
            if (data.Length < 54 || data[0] != (byte)'B' || data[1] != (byte)'M') return ParseResult.Fail("BMP header is truncated or invalid");
            // File header fields: total size at 2, pixel data offset at 10, DIB header size at 14.
            uint fileSize = BitConverter.ToUInt32(data, 2);
            uint pixelOffset = BitConverter.ToUInt32(data, 10);
            uint dibSize = BitConverter.ToUInt32(data, 14);
            if (dibSize < 40 || 14UL + dibSize > (uint)data.Length) return ParseResult.Fail("BMP DIB header is invalid");
            if (pixelOffset < 14UL + dibSize || pixelOffset > (uint)data.Length) return ParseResult.Fail("BMP pixel offset is outside the file");
            // A declared file size of zero is allowed and skips both file-size bounds.
            if (fileSize != 0 && fileSize > (uint)data.Length) return ParseResult.Fail("BMP declared file size exceeds available input");
            // A positive height means rows are stored bottom-up, a negative one top-down; height
            // keeps the magnitude.
            int width = BitConverter.ToInt32(data, 18), rawHeight = BitConverter.ToInt32(data, 22), height = rawHeight > 0 ? rawHeight : -rawHeight;
            ushort planes = BitConverter.ToUInt16(data, 26), bits = BitConverter.ToUInt16(data, 28);
            uint compression = BitConverter.ToUInt32(data, 30);
            // int.MinValue is rejected separately because negating it wraps back to a negative
            // value that the other bounds would let through.
            if (width <= 0 || height == 0 || rawHeight == int.MinValue || width > MaxDimension || height > MaxDimension) return ParseResult.Fail("BMP dimensions exceed the analysis limit");
            if (planes != 1 || compression != 0 || (bits != 24 && bits != 32)) return ParseResult.Fail("BMP encoding is unsupported or malformed");
            int bytesPerPixel = bits / 8;
            // Rows are padded to a multiple of 4 bytes: width 3 at 24 bits gives (72 + 31) / 32 ×
            // 4 = 12 bytes, 9 for pixels and 3 for padding.
            long rowStride = checked(((long)bits * width + 31) / 32 * 4);
            long pixelArrayLength = checked(rowStride * height);
            long decodedLength = checked((long)width * height * bytesPerPixel);
            long pixelArrayEnd = checked((long)pixelOffset + pixelArrayLength);
            // The whole padded pixel array must fit the buffer and any declared file size before
            // copying, so the row loop cannot read past the end.
            if (pixelArrayEnd > data.Length || (fileSize != 0 && pixelArrayEnd > (long)fileSize)) return ParseResult.Fail("BMP pixel array is truncated");
            if (decodedLength > MaxDecodedPixelBytes || decodedLength > int.MaxValue) return ParseResult.Fail("BMP decoded pixel budget exceeded");
            byte[] output = new byte[(int)decodedLength]; bool bottomUp = rawHeight > 0; int outputOffset = 0;
            for (int iteratedRow = 0; iteratedRow < height; iteratedRow++)
            {
                // Bottom-up files are read from their last stored row first, so output row 0 is
                // the top of the image in both layouts.
                int sourceRow = bottomUp ? height - 1 - iteratedRow : iteratedRow;
                long rowOffset = checked((long)pixelOffset + (long)sourceRow * rowStride);
                for (int x = 0; x < width; x++)
                {
                    int source = checked((int)(rowOffset + (long)x * bytesPerPixel));
                    Buffer.BlockCopy(data, source, output, outputOffset, bytesPerPixel);
                    outputOffset += bytesPerPixel;
                }
            }
            return ParseResult.Ok(output, width, height, bytesPerPixel);
        }

        /// <summary>
        /// Validates the chunk structure of an 8-bit, non-interlaced RGB or RGBA PNG, joins its
        /// IDAT data, inflates it to exactly the expected size and undoes the per-row filters.
        /// </summary>
        private static ParseResult ParsePng(byte[] data)
        {
            if (data.Length < 33 || !MatchesAt(data, 0, PngSignature)) return ParseResult.Fail("PNG signature or header is truncated");
            int position = 8, chunkCount = 0;
            bool sawIhdr = false, sawIdat = false, sawAfterIdat = false, sawIend = false;
            int width = 0, height = 0, bytesPerPixel = 0;
            var compressedSegments = new List<Segment>(); long totalCompressed = 0;
            while (position < data.Length)
            {
                if (++chunkCount > MaxPngChunks) return ParseResult.Fail("PNG chunk-count budget exceeded");
                // A chunk is 4 length bytes, 4 type bytes, its data and a 4-byte CRC, so fewer
                // than 12 bytes cannot hold one.
                if (data.Length - position < 12) return ParseResult.Fail("PNG chunk header is truncated");
                uint length = ReadUInt32BigEndian(data, position);
                // Offsets are computed as long so a length near uint.MaxValue cannot wrap before
                // the bounds check.
                long dataOffset = position + 8L, crcOffset = dataOffset + length, nextPosition = crcOffset + 4L;
                if (length > int.MaxValue || nextPosition > data.Length) return ParseResult.Fail("PNG chunk length exceeds available input");
                string type = Encoding.ASCII.GetString(data, position + 4, 4);
                // The CRC covers the type and data fields, length + 4 bytes starting at the type.
                uint expectedCrc = ReadUInt32BigEndian(data, (int)crcOffset), actualCrc = ComputeCrc(data, position + 4, (int)length + 4);
                if (expectedCrc != actualCrc) return ParseResult.Fail("PNG chunk CRC validation failed");
                if (!sawIhdr)
                {
                    // IHDR holds width and height (4 bytes each), then bit depth, color type,
                    // compression, filter and interlace bytes.
                    if (type != "IHDR" || length != 13) return ParseResult.Fail("PNG IHDR must be the first 13-byte chunk");
                    uint rawWidth = ReadUInt32BigEndian(data, (int)dataOffset), rawHeight = ReadUInt32BigEndian(data, (int)dataOffset + 4);
                    byte depth = data[(int)dataOffset + 8], color = data[(int)dataOffset + 9], compression = data[(int)dataOffset + 10], filter = data[(int)dataOffset + 11], interlace = data[(int)dataOffset + 12];
                    if (rawWidth == 0 || rawHeight == 0 || rawWidth > MaxDimension || rawHeight > MaxDimension) return ParseResult.Fail("PNG dimensions exceed the analysis limit");
                    if (depth != 8 || compression != 0 || filter != 0 || interlace != 0) return ParseResult.Fail("PNG encoding methods are unsupported or invalid");
                    // Color type 2 is RGB and 6 is RGBA; grey, palette and 16-bit images are
                    // rejected.
                    if (color == 2) bytesPerPixel = 3;
                    else if (color == 6) bytesPerPixel = 4;
                    else return ParseResult.Fail("PNG color type is unsupported");
                    width = (int)rawWidth; height = (int)rawHeight; sawIhdr = true;
                }
                else
                {
                    if (type == "IHDR") return ParseResult.Fail("PNG contains multiple IHDR chunks");
                    if (type == "IDAT")
                    {
                        // Once another chunk follows an IDAT, a later IDAT is rejected, so the
                        // compressed data is one contiguous run of chunks.
                        if (sawAfterIdat) return ParseResult.Fail("PNG IDAT chunks are not contiguous");
                        sawIdat = true; totalCompressed = checked(totalCompressed + length);
                        if (totalCompressed > MaxPngCompressedBytes) return ParseResult.Fail("PNG compressed-data budget exceeded");
                        compressedSegments.Add(new Segment((int)dataOffset, (int)length));
                    }
                    else { if (sawIdat) sawAfterIdat = true; if (type == "IEND") { if (length != 0) return ParseResult.Fail("PNG IEND chunk must be empty"); sawIend = true; } }
                }
                // Parsing stops right after IEND; bytes left after it fail the trailing-data
                // check.
                position = (int)nextPosition; if (sawIend) break;
            }
            if (!sawIhdr || !sawIdat || !sawIend) return ParseResult.Fail("PNG is missing required IHDR, IDAT, or IEND chunks");
            if (position != data.Length) return ParseResult.Fail("PNG has trailing data after IEND");
            // Each inflated scanline starts with a filter byte: width 2 RGB gives rowBytes 6, 7
            // inflated bytes per row, and 12 decoded bytes for two rows.
            long rowBytes = checked((long)width * bytesPerPixel), decodedLength = checked(rowBytes * height), expectedInflatedLength = checked((rowBytes + 1L) * height);
            if (decodedLength > MaxDecodedPixelBytes || expectedInflatedLength > MaxPngInflatedBytes || decodedLength > int.MaxValue || expectedInflatedLength > int.MaxValue) return ParseResult.Fail("PNG decoded-output budget exceeded");
            // IDAT payloads are concatenated in file order into one zlib stream.
            var compressedStream = new byte[(int)totalCompressed]; int copyOffset = 0;
            foreach (var segment in compressedSegments) { Buffer.BlockCopy(data, segment.Offset, compressedStream, copyOffset, segment.Length); copyOffset += segment.Length; }
            byte[] inflated; string inflateError;
            if (!TryInflateZlibExact(compressedStream, (int)expectedInflatedLength, out inflated, out inflateError)) return ParseResult.Fail(inflateError);
            byte[] decoded = new byte[(int)decodedLength]; int source = 0, destination = 0, rowLength = (int)rowBytes;
            for (int y = 0; y < height; y++)
            {
                // The filter byte applies to the row that follows; 0 to 4 are None, Sub, Up,
                // Average and Paeth.
                byte filter = inflated[source++]; if (filter > 4) return ParseResult.Fail("PNG scanline uses an invalid filter type");
                for (int x = 0; x < rowLength; x++)
                {
                    byte raw = inflated[source++];
                    // Predictors read already-decoded bytes: left is the same channel one pixel
                    // back, up is the same byte one row above, and both are 0 outside the image.
                    byte left = x >= bytesPerPixel ? decoded[destination + x - bytesPerPixel] : (byte)0;
                    byte up = y > 0 ? decoded[destination + x - rowLength] : (byte)0;
                    byte upLeft = y > 0 && x >= bytesPerPixel ? decoded[destination + x - rowLength - bytesPerPixel] : (byte)0;
                    int predictor;
                    // Average takes the floor of (left + up) / 2; the byte cast adds modulo 256,
                    // so raw 200 with predictor 100 gives 44.
                    switch (filter) { case 0: predictor = 0; break; case 1: predictor = left; break; case 2: predictor = up; break; case 3: predictor = (left + up) / 2; break; default: predictor = PaethPredictor(left, up, upLeft); break; }
                    decoded[destination + x] = (byte)(raw + predictor);
                }
                destination += rowLength;
            }
            return ParseResult.Ok(decoded, width, height, bytesPerPixel);
        }

        /// <summary>
        /// Checks the two-byte zlib header, inflates the deflate body between it and the 4-byte
        /// Adler-32 trailer, and succeeds only if exactly expectedLength bytes come out with a
        /// matching checksum.
        /// </summary>
        private static bool TryInflateZlibExact(byte[] compressed, int expectedLength, out byte[] inflated, out string reason)
        {
            inflated = null; reason = string.Empty;
            // Six bytes are the header plus the trailer with no body.
            if (compressed.Length < 6) { reason = "PNG zlib stream is truncated"; return false; }
            int cmf = compressed[0], flg = compressed[1];
            // Requires method 8 (deflate), a window field of at most 7, a 16-bit header divisible
            // by 31, and a clear preset-dictionary flag.
            if ((cmf & 0x0F) != 8 || (cmf >> 4) > 7 || (((cmf << 8) + flg) % 31) != 0 || (flg & 0x20) != 0) { reason = "PNG zlib header is invalid or uses a preset dictionary"; return false; }
            uint expectedAdler = ReadUInt32BigEndian(compressed, compressed.Length - 4); byte[] output = new byte[expectedLength];
            try
            {
                using (var compressedStream = new MemoryStream(compressed, 2, compressed.Length - 6, writable: false))
                using (var inflater = new DeflateStream(compressedStream, CompressionMode.Decompress, leaveOpen: false))
                {
                    // Too little output makes ReadExactly throw EndOfStreamException, and one
                    // extra readable byte fails the next check, so both shorter and longer streams
                    // are rejected.
                    ReadExactly(inflater, output, 0, output.Length);
                    if (inflater.ReadByte() >= 0) { reason = "PNG decompressed data exceeds the exact image-size budget"; return false; }
                }
            }
            catch (InvalidDataException ex) { reason = "PNG deflate stream is invalid: " + ex.Message; return false; }
            catch (EndOfStreamException) { reason = "PNG decompressed data is truncated"; return false; }
            if (ComputeAdler32(output) != expectedAdler) { reason = "PNG zlib trailer checksum validation failed"; return false; }
            inflated = output; return true;
        }

        /// <summary>
        /// Marks the result incomplete and appends the reason after "; " unless the same text is
        /// already present; metrics set before the failure stay in the result.
        /// </summary>
        private static SteganographyResult Incomplete(SteganographyResult result, string reason)
        {
            result.IsIncomplete = true;
            if (string.IsNullOrEmpty(result.IncompleteReason)) result.IncompleteReason = reason ?? "analysis incomplete";
            else if (!string.IsNullOrEmpty(reason) && result.IncompleteReason.IndexOf(reason, StringComparison.Ordinal) < 0) result.IncompleteReason += "; " + reason;
            // A result returned through here reports no detection and an empty method.
            result.Detected = false; result.Method = string.Empty;
            return result;
        }

        /// <summary>
        /// Walks from the root through each component and throws if any existing one is a reparse
        /// point, which covers linked folders as well as a linked file; the root itself is not
        /// tested.
        /// </summary>
        private static void RejectReparsePoints(string path)
        {
            string fullPath = Path.GetFullPath(path), root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root)) throw new InvalidDataException("image path has no filesystem root");
            string current = root;
            string[] parts = fullPath.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                current = Path.Combine(current, part);
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("reparse-point image paths are not accepted");
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a zero read before count is
        /// reached throws EndOfStreamException.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = stream.Read(buffer, offset + total, count - total);
                if (n == 0) throw new EndOfStreamException("bounded image read ended early");
                total += n;
            }
        }

        private static bool MatchesAt(byte[] data, int offset, byte[] pattern)
        {
            // Out-of-range offsets return false instead of throwing, so short inputs fail to
            // match.
            if (offset < 0 || offset > data.Length - pattern.Length) return false;
            for (int i = 0; i < pattern.Length; i++) if (data[offset + i] != pattern[i]) return false;
            return true;
        }

        private static uint ReadUInt32BigEndian(byte[] data, int offset)
        {
            // Overruns throw InvalidDataException, which Analyze reports as the incomplete reason.
            if (offset < 0 || offset > data.Length - 4) throw new InvalidDataException("big-endian field exceeds input bounds");
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// Returns whichever of left, up and upper-left is nearest to left + up - upperLeft, ties
        /// going to left and then up: a = 10, b = 20, c = 15 gives p = 15 and returns c.
        /// </summary>
        private static int PaethPredictor(byte a, byte b, byte c)
        {
            int p = a + b - c; int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a; return pb <= pc ? b : c;
        }

        /// <summary>
        /// Table for the reflected CRC-32 that PNG uses; each entry is the CRC of one byte value.
        /// </summary>
        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < table.Length; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        private static uint ComputeCrc(byte[] data, int offset, int count)
        {
            // The CRC starts from all ones and is inverted at the end.
            uint crc = 0xFFFFFFFFU;
            for (int i = 0; i < count; i++) crc = CrcTable[(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFU;
        }

        private static uint ComputeAdler32(byte[] data)
        {
            uint a = 1, b = 0; int index = 0;
            // The modulo 65521 is deferred over blocks of at most 5552 bytes so b cannot overflow
            // a uint before reduction; b goes in the high 16 bits and a in the low 16 bits.
            while (index < data.Length) { int block = Math.Min(5552, data.Length - index); for (int i = 0; i < block; i++) { a += data[index++]; b += a; } a %= 65521; b %= 65521; }
            return (b << 16) | a;
        }

        // --- Chi-square test for LSB anomaly detection ---
        private static double ChiSquareTest(byte[] pixels, int count)
        {
            // Histograms byte values and compares each even/odd pair (0,1), (2,3)… with their
            // mean; equal counts within each pair drive the statistic toward 0.
            var histogram = new int[256];
            for (int i = 0; i < count; i++) histogram[pixels[i]]++;
            double chiSquare = 0.0;
            for (int i = 0; i < 128; i++)
            {
                int even = histogram[i * 2], odd = histogram[i * 2 + 1];
                double expected = (even + odd) / 2.0;
                // Pairs with fewer than 2 bytes in total are skipped.
                if (expected < 1.0) continue;
                double dEven = even - expected, dOdd = odd - expected;
                chiSquare += (dEven * dEven) / expected + (dOdd * dOdd) / expected;
            }
            // Treats the 128 pairs as 127 degrees of freedom, hence a = 63.5, and returns the
            // upper-tail probability: identical pair counts give chi 0 and a result of 1.0.
            return 1.0 - RegularizedGammaP(63.5, chiSquare / 2.0);
        }

        /// <summary>
        /// Lower regularized incomplete gamma uses a power series when x &lt; a + 1 and otherwise 1
        /// minus the upper continued fraction; each stops after 300 terms or at a relative change
        /// below 1e-14.
        /// </summary>
        private static double RegularizedGammaP(double a, double x)
        {
            if (x <= 0) return 0;
            if (x < a + 1.0)
            {
                double sum = 1.0 / a, term = sum;
                for (int i = 1; i < 300; i++) { term *= x / (a + i); sum += term; if (Math.Abs(term) < Math.Abs(sum) * 1e-14) break; }
                return sum * Math.Exp(-x + a * Math.Log(x) - LogGamma(a));
            }
            return 1.0 - RegularizedGammaQ(a, x);
        }

        private static double RegularizedGammaQ(double a, double x)
        {
            // The continued fraction uses the modified Lentz method, with fpmin keeping divisors
            // away from zero.
            const double fpmin = 1e-30; double c = 1.0 / fpmin, d = 1.0 / (x + 1.0 - a), h = d;
            for (int i = 1; i < 300; i++)
            {
                double an = -i * (i - a), b = x + 2.0 * i + 1.0 - a;
                d = b + an * d; if (Math.Abs(d) < fpmin) d = fpmin;
                c = b + an / c; if (Math.Abs(c) < fpmin) c = fpmin; d = 1.0 / d;
                double delta = c * d; h *= delta; if (Math.Abs(delta - 1.0) < 1e-14) break;
            }
            return h * Math.Exp(-x + a * Math.Log(x) - LogGamma(a));
        }

        /// <summary>
        /// Lanczos approximation of ln Γ(x) for positive x.
        /// </summary>
        private static double LogGamma(double x)
        {
            double[] c = { 76.18009172947146, -86.50532032941678, 24.01409824083091, -1.231739572450155, 0.001208650973866179, -0.000005395239384953 };
            double y = x, tmp = x + 5.5; tmp -= (x + 0.5) * Math.Log(tmp);
            double ser = 1.000000000190015;
            for (int i = 0; i < c.Length; i++) { y += 1.0; ser += c[i] / y; }
            return -tmp + Math.Log(2.5066282746310007 * ser / x);
        }

        // --- LSB bias analysis ---
        private static double CalculateLsbBias(byte[] pixels, int count)
        {
            // Gives the fraction of bytes whose low bit is 1; count is at least 64 here, so the
            // division is defined.
            long lsbOnes = 0;
            for (int i = 0; i < count; i++) lsbOnes += pixels[i] & 1;
            return (double)lsbOnes / count;
        }

        // --- R/S analysis ---
        private static double RsAnalysis(byte[] pixels, int count, int bpp)
        {
            // A group is four consecutive pixels, 4 × bpp bytes: RGB over 4 MiB gives 349,525
            // groups of 12 bytes.
            int groupSize = 4 * bpp, numGroups = count / groupSize;
            if (numGroups < 10) return 0.0;
            // Stride uses integer division, so 349,525 groups against a cap of 200,000 give stride
            // 1 and only the first 200,000 groups are scored.
            int sampledGroups = Math.Min(numGroups, MaxRsGroups); int stride = Math.Max(1, numGroups / sampledGroups);
            int rm = 0, sm = 0, r_m = 0, s_m = 0, n = 0;
            // Only the middle two pixels of each group are flipped.
            int[] maskPattern = { 0, 1, 1, 0 }, maskPatternNeg = { 0, -1, -1, 0 };
            for (int g = 0; g < numGroups && n < sampledGroups; g += stride)
            {
                int start = g * groupSize;
                double sm0 = GroupDiscrimination(pixels, start, bpp, null);
                double smP = GroupDiscrimination(pixels, start, bpp, maskPattern);
                double smN = GroupDiscrimination(pixels, start, bpp, maskPatternNeg);
                // A flip that raises the discrimination counts as regular and one that lowers it
                // as singular; equal values count as neither.
                if (smP > sm0) rm++; else if (smP < sm0) r_m++;
                if (smN > sm0) sm++; else if (smN < sm0) s_m++;
                n++;
            }
            if (n == 0) return 0.0;
            double rs = (double)(rm - r_m) / n, ss = (double)(sm - s_m) / n;
            if (Math.Abs(rs) < 1e-10) return 0.0;
            // Compares the regular-minus-singular balance under positive and negative flipping; a
            // near-zero rs returns 0, and 1e-10 keeps the denominator from being zero.
            return Math.Abs(rs - ss) / Math.Abs(rs + ss + 1e-10);
        }

        private static double GroupDiscrimination(byte[] data, int start, int bpp, int[] mask)
        {
            // Sums absolute differences between the same channel of neighbouring masked pixels,
            // three neighbour pairs per channel.
            double disc = 0;
            for (int i = 1; i < 4; i++)
            {
                for (int b = 0; b < bpp; b++)
                {
                    byte prev = GetMasked(data[start + (i - 1) * bpp + b], mask == null ? 0 : mask[i - 1]);
                    byte curr = GetMasked(data[start + i * bpp + b], mask == null ? 0 : mask[i]);
                    disc += Math.Abs(curr - prev);
                }
            }
            return disc;
        }

        private static byte GetMasked(byte value, int mask)
        {
            // Mask 1 flips the low bit, so 4 and 5 swap.
            if (mask == 1) return (byte)(value ^ 1);
            if (mask == -1)
            {
                // Mask -1 shifts the other way, with even v becoming v - 1 and odd v becoming v +
                // 1; 0 becomes 1, and 255 wraps to 0 through the byte cast.
                if ((value & 1) == 0) return value > 0 ? (byte)(value - 1) : (byte)1;
                return (byte)(value + 1);
            }
            return value;
        }

        // --- Sequential pairs analysis (LSB runs test) ---
        private static double SequentialPairsAnalysis(byte[] pixels, int count)
        {
            // Compares low bits of non-overlapping byte pairs (0,1), (2,3)…, and an odd count
            // leaves the last byte out; the result lies in -0.5..0.5 and is 0 when half the pairs
            // match.
            long same = 0, diff = 0;
            for (int i = 0; i < count - 1; i += 2)
            {
                if ((pixels[i] & 1) == (pixels[i + 1] & 1)) same++; else diff++;
            }
            long total = same + diff;
            return total > 0 ? (double)same / total - 0.5 : 0.0;
        }

        private sealed class ParseResult
        {
            internal bool Success;
            internal byte[] Pixels;
            internal int Width, Height, BytesPerPixel;
            internal string Reason;
            internal static ParseResult Ok(byte[] pixels, int width, int height, int bytesPerPixel) { return new ParseResult { Success = true, Pixels = pixels, Width = width, Height = height, BytesPerPixel = bytesPerPixel, Reason = string.Empty }; }
            /// <summary>
            /// Fail sets an empty pixel array, so reading Pixels.Length on a failed result does not
            /// throw.
            /// </summary>
            internal static ParseResult Fail(string reason) { return new ParseResult { Pixels = new byte[0], Reason = reason ?? "image parsing failed" }; }
        }

        /// <summary>
        /// Position and length of one IDAT payload inside the file buffer.
        /// </summary>
        private sealed class Segment
        {
            internal readonly int Offset, Length;
            internal Segment(int offset, int length) { Offset = offset; Length = length; }
        }
    }
}
