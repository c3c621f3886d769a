/*
 * Carves embedded files out of a byte buffer by testing every offset after the first against a
 * table of leading signatures, estimating each hit's length from its format, and copying a bounded
 * prefix of each hit. CarveFromFile validates the path, rejects reparse points and inputs over 64
 * MiB, reads the whole file and hands the buffer to CarveFromMemory. For each signature match,
 * EstimateFileSize sends the hit to a per-format estimator, which reads declared sizes from
 * headers or searches for an end marker within 16 MiB. The estimator returns a SizeEstimate that
 * also records why a size may be incomplete. CarveFromMemory stops at 128 results or 8 MiB of
 * copied bytes and tags the last result with the reason.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Quarivio.Core.FileAnalysis
{
    public class EmbeddedFileExtractor
    {
        /// <summary>
        /// Inputs shorter than this produce no results, and any hit whose estimated size falls
        /// below it is dropped.
        /// </summary>
        internal const int MinEmbeddedSize = 64;
        /// <summary>
        /// Upper bound on input length for both entry points; it also keeps the int cast of the
        /// file length in range.
        /// </summary>
        internal const int MaxInputBytes = 64 * 1024 * 1024;
        internal const int MaxResults = 128;
        /// <summary>
        /// Run-wide total of bytes copied into all results' Data arrays.
        /// </summary>
        internal const int MaxTotalRetainedBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Per-result copy cap, so a large estimated size still retains at most 256 KiB.
        /// </summary>
        internal const int MaxRetainedPrefixBytes = 256 * 1024;
        /// <summary>
        /// Caps how far end-marker and end-record searches look, and the size given to items whose
        /// end is unknown.
        /// </summary>
        internal const int MaxBoundarySearchBytes = 16 * 1024 * 1024;

        /// <summary>
        /// Type labels here are the strings reported in results and tested by EstimateFileSize and
        /// the IsSuspicious rule. Signatures that share a first byte are tried in this order at
        /// each offset.
        /// </summary>
        private static readonly MagicSignature[] Signatures = new[]
        {
            new MagicSignature("PE/EXE", new byte[] { 0x4D, 0x5A }),
            new MagicSignature("ZIP/PK", new byte[] { 0x50, 0x4B, 0x03, 0x04 }),
            new MagicSignature("PDF", new byte[] { 0x25, 0x50, 0x44, 0x46 }),
            new MagicSignature("JPEG", new byte[] { 0xFF, 0xD8, 0xFF }),
            new MagicSignature("PNG", new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
            new MagicSignature("OLE/CFB", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }),
            new MagicSignature("GIF87a", new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 }),
            new MagicSignature("GIF89a", new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }),
            new MagicSignature("RAR", new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07 }),
            new MagicSignature("7Z", new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }),
            new MagicSignature("GZIP", new byte[] { 0x1F, 0x8B, 0x08 }),
            new MagicSignature("BMP", new byte[] { 0x42, 0x4D }),
            new MagicSignature("ELF", new byte[] { 0x7F, 0x45, 0x4C, 0x46 }),
            new MagicSignature("CAB", new byte[] { 0x4D, 0x53, 0x43, 0x46 }),
            new MagicSignature("RIFF", new byte[] { 0x52, 0x49, 0x46, 0x46 })
        };
        /// <summary>
        /// Declared after Signatures because static initializers run in textual order, so
        /// BuildSignatureIndex sees the filled table. Each slot lists the signatures starting with
        /// that byte value; slots for unused bytes stay null and are skipped by the scan loop.
        /// </summary>
        private static readonly List<MagicSignature>[] SignaturesByFirstByte = BuildSignatureIndex();

        private sealed class MagicSignature
        {
            internal readonly string Type;
            internal readonly byte[] Magic;

            internal MagicSignature(string type, byte[] magic)
            {
                Type = type;
                Magic = magic;
            }
        }

        /// <summary>
        /// Size is counted from the match offset. IsComplete is true only when the format's end was
        /// actually located inside the input. A null reason is stored as empty.
        /// </summary>
        private sealed class SizeEstimate
        {
            internal readonly long Size;
            internal readonly bool IsComplete;
            internal readonly string IncompleteReason;

            internal SizeEstimate(long size, bool isComplete, string incompleteReason)
            {
                Size = size;
                IsComplete = isComplete;
                IncompleteReason = incompleteReason ?? string.Empty;
            }
        }

        public List<EmbeddedFileInfo> CarveFromFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Input file path is required.", "path");

            string fullPath = Path.GetFullPath(path);
            // A missing file yields an empty list, whereas an empty or whitespace path throws
            // ArgumentException.
            if (!File.Exists(fullPath))
                return new List<EmbeddedFileInfo>();
            // Runs before the file is opened, so every existing component of the path is refused
            // if it is a reparse point, not just the final file.
            RejectReparsePoints(fullPath);

            using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            {
                long length = stream.Length;
                // Checked before allocating, so the cast to int below cannot overflow.
                if (length > MaxInputBytes)
                    throw new InvalidDataException("Input exceeds the embedded-file analysis limit.");

                byte[] data = new byte[(int)length];
                ReadExactly(stream, data, 0, data.Length);
                // Compares against the length captured before reading, so a file that grew during
                // the read throws. A file that shrank fails earlier in ReadExactly.
                if (stream.Length != length)
                    throw new IOException("Input length changed during analysis.");

                return CarveFromMemory(data);
            }
        }

        public List<EmbeddedFileInfo> CarveFromMemory(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (data.Length > MaxInputBytes)
                throw new InvalidDataException("Input exceeds the embedded-file analysis limit.");

            List<EmbeddedFileInfo> results = new List<EmbeddedFileInfo>();
            // Input this small cannot contain a result of the minimum size, so an empty list is
            // returned.
            if (data.Length < MinEmbeddedSize)
                return results;

            int retainedBytes = 0;
            // Offset 0 is never tested, so the input's own leading signature is not reported.
            // Every later offset is tested independently, so a signature inside an already carved
            // item is reported as its own result.
            for (int i = 1; i < data.Length; i++)
            {
                List<MagicSignature> candidates = SignaturesByFirstByte[data[i]];
                if (candidates == null)
                    continue;

                foreach (MagicSignature signature in candidates)
                {
                    if (!MatchesAt(data, i, signature.Magic))
                        continue;

                    // Failed header checks return size 0, so together with tiny estimates they are
                    // dropped here before any result or byte budget is used.
                    SizeEstimate estimate = EstimateFileSize(data, i, signature.Type);
                    if (estimate.Size < MinEmbeddedSize)
                        continue;
                    // The count limit is checked only when another usable hit turns up. The 128th
                    // result is therefore marked incomplete only if a 129th existed.
                    if (results.Count >= MaxResults)
                    {
                        MarkLastIncomplete(results, "global result limit reached");
                        return results;
                    }

                    int remainingGlobalBytes = MaxTotalRetainedBytes - retainedBytes;
                    if (remainingGlobalBytes <= 0)
                    {
                        MarkLastIncomplete(results, "total retained-byte budget reached");
                        return results;
                    }

                    // Smallest of the estimate, the 256 KiB per-result cap and what is left of the
                    // 8 MiB total. Example: an estimate of 1,000,000 with the full budget left
                    // keeps 262,144 bytes. With only 100,000 left, it keeps 100,000.
                    int retainedLength = (int)Math.Min(Math.Min(estimate.Size, MaxRetainedPrefixBytes), remainingGlobalBytes);
                    if (retainedLength <= 0)
                    {
                        MarkLastIncomplete(results, "total retained-byte budget reached");
                        return results;
                    }

                    // Entropy is measured over the retained prefix only, not over the full
                    // estimated size.
                    double entropy = CalculateEntropy(data, i, retainedLength);
                    byte[] fileData = new byte[retainedLength];
                    Buffer.BlockCopy(data, i, fileData, 0, retainedLength);
                    // retainedLength never exceeds the remaining budget, so this sum stays at or
                    // below MaxTotalRetainedBytes.
                    retainedBytes = checked(retainedBytes + retainedLength);

                    // A result is truncated when its format end was not confirmed, or when the
                    // copy is shorter than the estimate.
                    bool truncated = !estimate.IsComplete || retainedLength < estimate.Size;
                    string reason = estimate.IncompleteReason;
                    // When the global remainder and the per-result cap give the same length, the
                    // equality test picks the global-budget reason.
                    if (retainedLength < estimate.Size)
                        reason = AppendReason(reason, retainedLength == remainingGlobalBytes ? "total retained-byte budget reached" : "per-result retained-prefix limit reached");

                    // IsSuspicious is set for the PE/EXE and OLE/CFB labels, or when the prefix
                    // entropy exceeds 7.5 bits per byte (8 is the maximum).
                    results.Add(new EmbeddedFileInfo
                    {
                        Type = signature.Type,
                        Offset = i,
                        Size = estimate.Size,
                        Data = fileData,
                        Entropy = entropy,
                        IsSuspicious = signature.Type == "PE/EXE" || signature.Type == "OLE/CFB" || entropy > 7.5,
                        IsTruncated = truncated,
                        IncompleteReason = reason
                    });
                    // Returns as soon as the budget is exactly used up, marking the result just
                    // added rather than waiting for another hit.
                    if (retainedBytes >= MaxTotalRetainedBytes)
                    {
                        MarkLastIncomplete(results, "total retained-byte budget reached");
                        return results;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// remaining counts bytes from the match to the end of the input, and every estimator
        /// treats it as the upper bound. RAR, 7Z, GZIP and CAB reach the default branch and always
        /// get the capped fallback size, flagged incomplete. For marker-terminated formats, the
        /// contribution argument equals the marker length, so the marker is included in the size.
        /// </summary>
        private static SizeEstimate EstimateFileSize(byte[] data, int offset, string type)
        {
            int remaining = data.Length - offset;
            switch (type)
            {
                case "PE/EXE":
                    return EstimatePe(data, offset, remaining);
                case "ZIP/PK":
                    return EstimateZip(data, offset, remaining);
                case "PDF":
                    return FindTerminated(data, offset, remaining, new byte[] { 0x25, 0x25, 0x45, 0x4F, 0x46 }, 5, "PDF end marker not found within boundary budget");
                case "JPEG":
                    return FindTerminated(data, offset, remaining, new byte[] { 0xFF, 0xD9 }, 2, "JPEG end marker not found within boundary budget");
                case "PNG":
                    return FindTerminated(data, offset, remaining, new byte[] { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 }, 8, "PNG end marker not found within boundary budget");
                case "GIF87a":
                case "GIF89a":
                    return FindTerminated(data, offset, remaining, new byte[] { 0x3B }, 1, "GIF trailer not found within boundary budget");
                case "OLE/CFB":
                    return EstimateOle(data, offset, remaining);
                case "BMP":
                    return EstimateDeclared32(data, offset, remaining, 2, "BMP");
                case "RIFF":
                    return EstimateRiff(data, offset, remaining);
                case "ELF":
                    return EstimateElf(data, offset, remaining);
                default:
                    return IncompleteFallback(remaining, "format has no bounded end marker");
            }
        }

        private static SizeEstimate EstimatePe(byte[] data, int offset, int remaining)
        {
            // At least 64 bytes are needed before the 32-bit field at offset 0x3C (bytes 60 to 63)
            // is read. Otherwise size 0 is returned and the caller drops the hit.
            if (remaining < MinEmbeddedSize)
                return new SizeEstimate(0, false, "truncated DOS header");

            // This value is taken as the PE header's offset from the match. It must be positive
            // and leave 24 header bytes inside the remaining input.
            int peOffset = BitConverter.ToInt32(data, offset + 0x3C);
            if (peOffset <= 0 || peOffset + 24L > remaining)
                return IncompleteFallback(remaining, "invalid or unavailable PE header");

            int pe = offset + peOffset;
            // A mismatch returns size 0, so a stray occurrence of the two leading bytes is
            // discarded rather than carved.
            if (BitConverter.ToUInt32(data, pe) != 0x00004550)
                return new SizeEstimate(0, false, "invalid PE signature");

            // Section count and optional-header size are read from offsets 6 and 20 past the PE
            // header. A count of 0 or above 96 falls back to the capped incomplete size.
            int sectionCount = BitConverter.ToUInt16(data, pe + 6);
            int optionalHeaderSize = BitConverter.ToUInt16(data, pe + 20);
            if (sectionCount <= 0 || sectionCount > 96)
                return IncompleteFallback(remaining, "invalid PE section count");

            // Section entries are 40 bytes each and start right after the 24-byte header and the
            // optional header.
            long sectionTable = pe + 24L + optionalHeaderSize;
            long declaredEnd = 0;
            for (int i = 0; i < sectionCount; i++)
            {
                long section = sectionTable + i * 40L;
                // Checked against the whole buffer, so a table running past the end falls back
                // instead of reading out of range.
                if (section + 40L > data.Length)
                    return IncompleteFallback(remaining, "truncated PE section table");
                // Each entry's values at +16 and +20 are used as size and raw offset, and the end
                // is the largest offset plus size. Example: entries at offset 0x400 with size
                // 0x200, and at offset 0x600 with size 0x1000, give an end 0x1600 bytes from the
                // match.
                uint size = BitConverter.ToUInt32(data, (int)section + 16);
                uint rawOffset = BitConverter.ToUInt32(data, (int)section + 20);
                declaredEnd = Math.Max(declaredEnd, rawOffset + (long)size);
            }

            return BoundedDeclared(declaredEnd, remaining, "PE declared size exceeds available input");
        }

        private static SizeEstimate EstimateZip(byte[] data, int offset, int remaining)
        {
            // Scans backward from 22 bytes before the window end so that the last end record is
            // tried first. The first record whose 22 bytes plus comment fit in the remaining input
            // wins. Example: a record 1000 bytes after the match with a comment length of 10 gives
            // 1000 + 22 + 10 = 1032.
            int length = Math.Min(remaining, MaxBoundarySearchBytes);
            int min = offset + 4;
            int max = offset + length - 22;
            for (int i = max; i >= min; i--)
            {
                if (data[i] != 0x50 || data[i + 1] != 0x4B || data[i + 2] != 0x05 || data[i + 3] != 0x06)
                    continue;

                int commentLength = BitConverter.ToUInt16(data, i + 20);
                long end = i + 22L + commentLength - offset;
                if (end <= remaining)
                    return new SizeEstimate(end, true, string.Empty);
            }

            return IncompleteFallback(remaining, "ZIP end record not found within boundary budget");
        }

        private static SizeEstimate EstimateOle(byte[] data, int offset, int remaining)
        {
            // 512 bytes are required before any header field is read; with fewer, size 0 is
            // returned.
            if (remaining < 512)
                return new SizeEstimate(0, false, "truncated OLE header");
            int sectorShift = BitConverter.ToUInt16(data, offset + 30);
            // The 16-bit shift at +30 must be 7 to 16, giving sector sizes from 128 bytes to 64
            // KiB.
            if (sectorShift < 7 || sectorShift > 16)
                return IncompleteFallback(remaining, "invalid OLE sector size");

            long fatSectors = BitConverter.ToInt32(data, offset + 44);
            if (fatSectors <= 0 || fatSectors > 10000000)
                return IncompleteFallback(remaining, "invalid OLE FAT sector count");
            long sectorSize = 1L << sectorShift;
            // Estimate = FAT sector count × (sector size / 4) × sector size, plus one sector.
            // Example: shift 9 (512-byte sectors) and 1 FAT sector give 1 × 128 × 512 + 512 =
            // 66,048. At the caps checked above, the product stays well inside long range.
            long estimate = checked(fatSectors * (sectorSize / 4L) * sectorSize + sectorSize);
            return BoundedDeclared(estimate, remaining, "OLE estimate exceeds available input");
        }

        private static SizeEstimate EstimateDeclared32(byte[] data, int offset, int remaining, int fieldOffset, string type)
        {
            if (remaining < fieldOffset + 4)
                return new SizeEstimate(0, false, "truncated " + type + " header");
            // The 32-bit value at fieldOffset is the size; BMP passes offset 2.
            return BoundedDeclared(BitConverter.ToUInt32(data, offset + fieldOffset), remaining, type + " declared size exceeds available input");
        }

        private static SizeEstimate EstimateRiff(byte[] data, int offset, int remaining)
        {
            if (remaining < 12)
                return new SizeEstimate(0, false, "truncated RIFF header");
            // Adds 8 to the 32-bit value at +4, so a field of 1000 gives a size of 1008.
            return BoundedDeclared(BitConverter.ToUInt32(data, offset + 4) + 8L, remaining, "RIFF declared size exceeds available input");
        }

        private static SizeEstimate EstimateElf(byte[] data, int offset, int remaining)
        {
            if (remaining < 52)
                return new SizeEstimate(0, false, "truncated ELF header");
            // The byte at +4 selects the layout. Value 1 reads a 32-bit table offset at +32, with
            // entry size and count at +46 and +48. Value 2 needs 64 bytes and reads a 64-bit
            // offset at +40, with size and count at +58 and +60. Anything else falls back.
            byte elfClass = data[offset + 4];
            long sectionHeaderOffset;
            int entrySize;
            int entryCount;
            if (elfClass == 1)
            {
                sectionHeaderOffset = BitConverter.ToUInt32(data, offset + 32);
                entrySize = BitConverter.ToUInt16(data, offset + 46);
                entryCount = BitConverter.ToUInt16(data, offset + 48);
            }
            else if (elfClass == 2 && remaining >= 64)
            {
                sectionHeaderOffset = BitConverter.ToInt64(data, offset + 40);
                entrySize = BitConverter.ToUInt16(data, offset + 58);
                entryCount = BitConverter.ToUInt16(data, offset + 60);
            }
            else
            {
                return IncompleteFallback(remaining, "invalid or truncated ELF class");
            }
            if (sectionHeaderOffset < 0 || entrySize <= 0 || entryCount <= 0)
                return IncompleteFallback(remaining, "invalid ELF section table");
            long tableSize = (long)entrySize * entryCount;
            // End is the table offset plus entries × entry size, saturating at long.MaxValue
            // instead of overflowing. BoundedDeclared then clamps it to the input.
            long declaredEnd = sectionHeaderOffset > long.MaxValue - tableSize ? long.MaxValue : sectionHeaderOffset + tableSize;
            return BoundedDeclared(declaredEnd, remaining, "ELF section table exceeds available input");
        }

        /// <summary>
        /// Searches forward from one byte past the match for the first marker lying fully inside
        /// the 16 MiB window. It returns the distance to that marker plus markerContribution.
        /// Example: a JPEG end marker starting 5000 bytes in gives 5002. The first occurrence wins,
        /// even if those bytes also appear inside the content.
        /// </summary>
        private static SizeEstimate FindTerminated(byte[] data, int offset, int remaining, byte[] marker, int markerContribution, string missingReason)
        {
            int limit = Math.Min(remaining, MaxBoundarySearchBytes);
            int last = offset + limit - marker.Length;
            for (int i = offset + 1; i <= last; i++)
            {
                if (MatchesAt(data, i, marker))
                    return new SizeEstimate((long)i - offset + markerContribution, true, string.Empty);
            }
            return IncompleteFallback(remaining, missingReason);
        }

        /// <summary>
        /// Below 64 gives size 0, which the caller drops. Beyond the input gives the whole
        /// remaining length, marked incomplete and not capped at 16 MiB. Otherwise the declared
        /// size is returned as complete.
        /// </summary>
        private static SizeEstimate BoundedDeclared(long declared, int remaining, string overflowReason)
        {
            if (declared < MinEmbeddedSize)
                return new SizeEstimate(0, false, "declared size is below the embedded-file minimum");
            if (declared > remaining)
                return new SizeEstimate(remaining, false, overflowReason);
            return new SizeEstimate(declared, true, string.Empty);
        }

        /// <summary>
        /// Used when no end can be determined: the size is the rest of the input up to 16 MiB,
        /// always flagged incomplete.
        /// </summary>
        private static SizeEstimate IncompleteFallback(int remaining, string reason)
        {
            return new SizeEstimate(Math.Min(remaining, MaxBoundarySearchBytes), false, reason);
        }

        /// <summary>
        /// Shannon entropy in bits per byte, from 0 to 8. Identical bytes give 0, and 256 bytes
        /// containing each value once give 8. A zero count returns 0 rather than dividing by zero.
        /// </summary>
        private static double CalculateEntropy(byte[] data, int offset, int count)
        {
            if (count <= 0)
                return 0;

            int[] frequencies = new int[256];
            for (int i = 0; i < count; i++)
                frequencies[data[offset + i]]++;

            double entropy = 0;
            for (int i = 0; i < frequencies.Length; i++)
            {
                if (frequencies[i] == 0)
                    continue;
                double p = (double)frequencies[i] / count;
                entropy -= p * (Math.Log(p) / Math.Log(2));
            }
            return entropy;
        }

        /// <summary>
        /// A negative offset, or a pattern that would run past the end, returns false instead of
        /// throwing, so callers can probe near the end of the buffer.
        /// </summary>
        private static bool MatchesAt(byte[] data, int offset, byte[] pattern)
        {
            if (offset < 0 || offset > data.Length - pattern.Length)
                return false;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (data[offset + j] != pattern[j])
                    return false;
            }
            return true;
        }

        private static List<MagicSignature>[] BuildSignatureIndex()
        {
            List<MagicSignature>[] result = new List<MagicSignature>[256];
            foreach (MagicSignature signature in Signatures)
            {
                int first = signature.Magic[0];
                if (result[first] == null)
                    result[first] = new List<MagicSignature>();
                result[first].Add(signature);
            }
            return result;
        }

        /// <summary>
        /// Records a stop reason on the most recent result, since the caller returns without any
        /// other signal. With no results, the call does nothing.
        /// </summary>
        private static void MarkLastIncomplete(List<EmbeddedFileInfo> results, string reason)
        {
            if (results.Count == 0)
                return;
            EmbeddedFileInfo last = results[results.Count - 1];
            last.IsTruncated = true;
            last.IncompleteReason = AppendReason(last.IncompleteReason, reason);
        }

        /// <summary>
        /// Joins reasons with "; ", skipping empty reasons and any already contained as a
        /// substring, so a repeated stop reason appears once.
        /// </summary>
        private static string AppendReason(string current, string reason)
        {
            if (string.IsNullOrEmpty(reason))
                return current ?? string.Empty;
            if (string.IsNullOrEmpty(current))
                return reason;
            if (current.IndexOf(reason, StringComparison.Ordinal) >= 0)
                return current;
            return current + "; " + reason;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. A zero-length read
        /// before count bytes arrive throws EndOfStreamException.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int bytesRead = stream.Read(buffer, offset + totalRead, count - totalRead);
                if (bytesRead == 0)
                    throw new EndOfStreamException("Input ended before its declared length.");
                totalRead += bytesRead;
            }
        }

        /// <summary>
        /// Walks the path from its root one component at a time and throws InvalidDataException at
        /// the first existing component marked as a reparse point. Components that do not exist are
        /// passed over.
        /// </summary>
        private static void RejectReparsePoints(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            string current = root;
            string[] parts = fullPath.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                current = Path.Combine(current, part);
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Reparse-point inputs are not accepted.");
            }
        }
    }
}
