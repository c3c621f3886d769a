/*
 * Inspects an archive held fully in memory and reports its members, threat messages, a bomb flag
 * and whether inspection stopped early. ScanArchive checks the path and size and reads the bytes
 * once. ScanArchiveData then picks a handler by the leading magic bytes. ZIP and GZIP data are
 * decompressed with bounded output, and nested archives are sent back through ScanArchiveData one
 * level deeper. RAR and 7z data only have their headers read. One ArchiveBudget is passed through
 * every recursive call, so all nesting levels draw on the same entry count and output byte pool.
 * Problems go to MarkIncomplete or the Threats list rather than being thrown, and
 * ExtractSingleFile reuses the same ZIP parsing for a one-off read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Quarivio.Core.FileAnalysis
{
    /// <summary>
    /// Scans archive files (ZIP, RAR, 7z, GZIP) for malware and nested threats.
    /// Detects zip bombs, nested executables, encrypted archives, and malicious payloads.
    /// </summary>
    public class ArchiveScanner
    {
        // ZIP signatures
        private const uint EOCD_SIGNATURE = 0x06054b50; // End of Central Directory
        private const uint CENTRAL_DIR_SIGNATURE = 0x02014b50; // Central Directory File Header
        private const uint LOCAL_FILE_SIGNATURE = 0x04034b50; // Local File Header

        /// <summary>
        /// Hard caps for in-memory work: the whole archive file (64 MiB), any single decompressed
        /// member (32 MiB), all decompressed output across every nesting level (128 MiB), and the
        /// number of entries parsed across every level; the last two seed ArchiveBudget.
        /// </summary>
        internal const long MaximumArchiveInputBytes = 64L * 1024 * 1024;
        internal const long MaximumEntryOutputBytes = 32L * 1024 * 1024;
        internal const long MaximumCumulativeOutputBytes = 128L * 1024 * 1024;
        internal const int MaximumEntries = 4096;

        // Thresholds
        private const long MAX_UNCOMPRESSED_SIZE = 256 * 1024 * 1024; // 256MB total
        /// <summary>
        /// Declared uncompressed total divided by compressed total; above 100 the archive is
        /// flagged and not expanded, e.g. 30 MiB declared from 200 KiB compressed gives 153.6.
        /// </summary>
        private const double MAX_COMPRESSION_RATIO = 100.0; // 100:1 ratio = possible zip bomb
        /// <summary>
        /// Default nesting depth and also its upper bound: ScanArchive clamps any caller value into
        /// 0..5.
        /// </summary>
        private const int DEFAULT_MAX_DEPTH = 5;

        private readonly FileTypeIdentifier _typeIdentifier;
        private readonly string _tempDirectory;

        public ArchiveScanner()
        {
            _typeIdentifier = new FileTypeIdentifier();
            _tempDirectory = Path.Combine(Path.GetTempPath(), "Quarivio_ArchiveScan");
        }

        /// <summary>
        /// Scans an archive file and all nested contents recursively
        /// </summary>
        public ArchiveScanResult ScanArchive(string filePath, int maxDepth = DEFAULT_MAX_DEPTH)
        {
            // Failures are reported on this result rather than thrown to the caller; each early
            // exit below sets ScanIncomplete with a reason.
            var result = new ArchiveScanResult();
            
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    MarkIncomplete(result, "Archive path is empty.");
                    return result;
                }

                var fileInformation = new FileInfo(filePath);
                if (!fileInformation.Exists)
                {
                    MarkIncomplete(result, "Archive does not exist.");
                    return result;
                }
                if (fileInformation.Length <= 0)
                {
                    MarkIncomplete(result, "Archive is empty.");
                    return result;
                }
                // The length is checked here and again inside ReadFileBounded on the open handle,
                // because the file can change between the two checks.
                if (fileInformation.Length > MaximumArchiveInputBytes)
                {
                    MarkIncomplete(result, "Archive exceeds the 64 MiB in-memory inspection limit.");
                    return result;
                }

                var data = ReadFileBounded(filePath, MaximumArchiveInputBytes);
                var budget = new ArchiveBudget();
                // maxDepth is clamped to 0..5, e.g. 9 becomes 5 and -2 becomes 0; the top-level
                // archive is scanned at depth 0.
                ScanArchiveData(data, filePath, 0, Math.Max(0, Math.Min(maxDepth, DEFAULT_MAX_DEPTH)), result, budget);
            }
            catch (Exception ex)
            {
                // Any exception, including one from ReadFileBounded when the file changes during
                // the read, ends the scan with the members already collected and an incomplete
                // reason that carries the exception message.
                MarkIncomplete(result, "Archive could not be read safely: " + ex.Message);
            }

            // Summary counts are derived from Members after the scan, on the failure paths too, so
            // they reflect only members recorded before a stop.
            result.TotalFiles = result.Members.Count;
            result.ExecutableCount = result.Members.Count(m => m.IsExecutable);
            result.MaxNestingLevel = result.Members.Count > 0 ? result.Members.Max(m => m.NestingLevel) : 0;

            return result;
        }

        /// <summary>
        /// Extracts a single member from a ZIP archive without extracting the entire archive.
        /// </summary>
        public byte[] ExtractSingleFile(string archivePath, string entryName)
        {
            // Every failure returns null rather than throwing: blank arguments, missing or
            // oversized files, no matching entry, encrypted or unsupported entries, or output over
            // 32 MiB.
            if (string.IsNullOrWhiteSpace(archivePath) || string.IsNullOrWhiteSpace(entryName))
            {
                return null;
            }

            try
            {
                var fileInformation = new FileInfo(archivePath);
                if (!fileInformation.Exists || fileInformation.Length <= 0 ||
                    fileInformation.Length > MaximumArchiveInputBytes)
                {
                    return null;
                }

                var data = ReadFileBounded(archivePath, MaximumArchiveInputBytes);
                // The central directory is read up to the global entry cap, and the first entry
                // whose full stored path equals entryName, ignoring case, is extracted; later
                // duplicates are never reached. No ArchiveBudget is used here, so only the
                // per-entry output cap applies.
                foreach (var entry in ParseCentralDirectory(data, MaximumEntries, out _))
                {
                    if (string.Equals(entry.Name, entryName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The over-limit flag is not passed on; the caller sees only null.
                        bool outputLimitExceeded;
                        return ExtractEntry(data, entry, MaximumEntryOutputBytes,
                            out outputLimitExceeded);
                    }
                }
            }
            catch
            {
                // Extraction failures must not produce partial scanner output.
            }

            return null;
        }

        private void ScanArchiveData(byte[] data, string sourcePath, int currentDepth, int maxDepth, ArchiveScanResult result, ArchiveBudget budget)
        {
            // An empty member ends here with an incomplete mark, and nothing is added to Members.
            if (data == null || data.Length == 0)
            {
                MarkIncomplete(result, "Archive member is empty.");
                return;
            }

            // A depth beyond the clamped maximum is treated as a bomb indicator, not only as an
            // incomplete scan.
            if (currentDepth > maxDepth)
            {
                result.Threats.Add($"Maximum nesting depth exceeded at level {currentDepth}");
                result.HasZipBomb = true; // Deep nesting is suspicious
                return;
            }

            // Once either shared budget is spent, no further archive is parsed at any level.
            if (budget.EntriesRemaining <= 0 || budget.OutputBytesRemaining <= 0)
            {
                MarkIncomplete(result, "Archive inspection budget was exhausted.");
                return;
            }

            // Check file type
            if (StartsWithBytes(data, ZIP_MAGIC))
            {
                // ZIP_MAGIC holds the bytes of the local file header signature in file order, so
                // only data that begins with a local header reaches the ZIP parser.
                ScanZipArchive(data, sourcePath, currentDepth, maxDepth, result, budget);
            }
            else if (StartsWithBytes(data, GZIP_MAGIC))
            {
                ScanGzipArchive(data, sourcePath, currentDepth, maxDepth, result, budget);
            }
            else if (StartsWithBytes(data, RAR_MAGIC))
            {
                // The RAR and 7z handlers only read headers, so they take no budget and never
                // recurse. Data that matches none of the four signatures is skipped without a
                // member or an incomplete mark.
                ScanRarArchiveBasic(data, sourcePath, currentDepth, result);
            }
            else if (StartsWithBytes(data, SEVENZ_MAGIC))
            {
                ScanSevenZArchiveBasic(data, sourcePath, currentDepth, result);
            }
        }

        /// <summary>
        /// Scans a ZIP archive by parsing the Central Directory
        /// </summary>
        private void ScanZipArchive(byte[] data, string sourcePath, int currentDepth, int maxDepth, ArchiveScanResult result, ArchiveBudget budget)
        {
            bool entryLimitExceeded;
            // Parsing is capped by both the per-archive maximum and what is left of the shared
            // budget. For example, with 100 entries remaining, a 500-entry archive parses 100 and
            // sets entryLimitExceeded.
            var allowedEntries = Math.Max(0, Math.Min(MaximumEntries, budget.EntriesRemaining));
            var entries = ParseCentralDirectory(data, allowedEntries, out entryLimitExceeded);
            bool limitExceeded = entryLimitExceeded;

            // A declared count above the cap is reported as a bomb, but the entries that were
            // parsed are still recorded below; only extraction is skipped later, through
            // limitExceeded.
            if (entryLimitExceeded)
            {
                result.HasZipBomb = true;
                result.Threats.Add("Potential zip bomb: archive entry count exceeds the inspection budget");
                MarkIncomplete(result, "Archive entry count exceeded the global 4,096-entry limit.");
            }

            // An empty list covers a missing end record, a bad directory offset, or a first record
            // with the wrong signature; the budget is left untouched.
            if (entries.Count == 0)
            {
                result.Threats.Add("Unable to parse central directory of ZIP archive");
                return;
            }

            // The budget is charged for the entries actually parsed, not for the count the archive
            // declares.
            budget.EntriesRemaining -= entries.Count;

            // Calculate total uncompressed size for bomb detection
            long totalUncompressed = 0;
            long totalCompressed = 0;

            // Sizes are the values declared in the central directory, so the totals below reflect
            // what the archive claims before any byte is decompressed.
            foreach (var entry in entries)
            {
                totalUncompressed += entry.UncompressedSize;
                totalCompressed += entry.CompressedSize;

                // Name keeps only the last path segment, while Path keeps the full stored path,
                // which is used later to find this member again.
                var member = new ArchiveMember
                {
                    Name = Path.GetFileName(entry.Name),
                    Path = entry.Path,
                    CompressedSize = entry.CompressedSize,
                    UncompressedSize = entry.UncompressedSize,
                    IsEncrypted = entry.IsEncrypted,
                    NestingLevel = currentDepth,
                    IsExecutable = IsExecutableEntry(entry.Name)
                };

                // Every parsed entry becomes a member at this depth, including directories and
                // encrypted entries.
                result.Members.Add(member);

                // Check for executables
                if (member.IsExecutable)
                {
                    result.Threats.Add($"Executable found in archive: {entry.Name}");
                }

                // Check for encrypted entries
                if (member.IsEncrypted)
                {
                    result.Threats.Add($"Password-protected entry: {entry.Name}");
                }
            }

            // Zip bomb detection
            if (totalUncompressed > MAX_UNCOMPRESSED_SIZE)
            {
                // Either bomb check sets limitExceeded, which stops the extraction pass below for
                // this archive; the members listed above stay in the result.
                limitExceeded = true;
                result.HasZipBomb = true;
                result.Threats.Add($"Potential zip bomb: total uncompressed size is {FormatSize(totalUncompressed)}");
            }

            if (totalCompressed > 0)
            {
                // The guard above keeps an archive whose compressed sizes are all zero from
                // producing infinity or NaN here; a ratio of exactly 100 is not flagged.
                double ratio = (double)totalUncompressed / totalCompressed;
                if (ratio > MAX_COMPRESSION_RATIO)
                {
                    limitExceeded = true;
                    result.HasZipBomb = true;
                    result.Threats.Add($"Potential zip bomb: compression ratio {ratio:F1}:1");
                }
            }

            if (limitExceeded)
            {
                // Do not expand an archive whose declared entry count, output
                // size, or compression ratio indicates a likely archive bomb.
                return;
            }

            // Attempt bounded extraction and recursive scanning after safety checks.
            if (currentDepth >= maxDepth)
            {
                // At the deepest allowed level, entries are listed but never extracted, so the
                // recursive call below can only reach depth maxDepth.
                return;
            }

            foreach (var entry in entries)
            {
                // Encrypted entries cannot be decompressed here, so they are skipped without an
                // incomplete mark; they were already reported as threats above.
                if (entry.IsEncrypted)
                {
                    continue;
                }

                // Each entry may use at most the smaller of 32 MiB and the remaining shared
                // output. An entry whose declared size is larger is skipped before any work, e.g.
                // with 10 MiB left, a member declaring 12 MiB is skipped.
                long maximumForEntry =
                    Math.Min(MaximumEntryOutputBytes, budget.OutputBytesRemaining);
                if (maximumForEntry <= 0 || entry.UncompressedSize > maximumForEntry)
                {
                    MarkIncomplete(result,
                        "One or more archive members exceeded the extraction budget.");
                    continue;
                }

                // Check if entry is itself an archive (nested archive)
                string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                // Nesting is decided by extension alone; ScanArchiveData then adds nothing for
                // such an entry unless its bytes start with one of the four known signatures.
                bool isNestedArchive = ext == ".zip" || ext == ".rar" || ext == ".7z" ||
                                       ext == ".gz" || ext == ".tar";

                try
                {
                    bool memberExpanded;
                    var memberData = ExtractEntry(data, entry, maximumForEntry,
                        out memberExpanded);
                    // memberExpanded means the declared or actual output passed the cap; this
                    // counts as a bomb, and the partly read data is discarded.
                    if (memberExpanded)
                    {
                        result.HasZipBomb = true;
                        result.Threats.Add("Potential archive bomb: member output exceeded its declared safety budget");
                        MarkIncomplete(result,
                            "Archive member expansion exceeded the extraction limit.");
                        continue;
                    }
                    // Null covers unsupported compression methods, a bad local header and deflate
                    // errors; such entries are skipped without a mark.
                    if (memberData == null || memberData.Length == 0)
                    {
                        continue;
                    }

                    // Only successfully extracted bytes are charged to the shared output budget,
                    // and the charge comes before recursion, so nested archives see the reduced
                    // pool.
                    budget.OutputBytesRemaining -= memberData.Length;

                    if (isNestedArchive)
                    {
                        // Recursively scan nested archive
                        ScanArchiveData(memberData, entry.Name, currentDepth + 1, maxDepth, result, budget);
                    }
                    else
                    {
                        // Check if extracted file is executable by magic bytes
                        if (memberData.Length >= 4)
                        {
                            // Only the two-byte MZ prefix is checked here, whereas
                            // CheckMagicBytesExecutable also knows the ELF and Java class headers.
                            byte[] header = memberData.Take(4).ToArray();
                            // Check for PE executable (MZ header)
                            if (header[0] == 0x4D && header[1] == 0x5A) // MZ
                            {
                                // The member is found by its stored path, so if two entries share
                                // a path the first one is updated. A member already flagged by its
                                // extension is not reported a second time.
                                var extractedMember = result.Members.FirstOrDefault(m => m.Path == entry.Path);
                                if (extractedMember != null && !extractedMember.IsExecutable)
                                {
                                    extractedMember.IsExecutable = true;
                                    result.Threats.Add($"Hidden executable detected by magic bytes: {entry.Name}");
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Exceptions from extraction or from the recursive scan of a nested archive
                    // land here; the scan is marked incomplete and the loop goes on to the next
                    // entry.
                    MarkIncomplete(result,
                        "One or more archive members could not be inspected.");
                }
            }
        }

        /// <summary>
        /// Scans a GZIP compressed archive
        /// </summary>
        private void ScanGzipArchive(byte[] data, string sourcePath, int currentDepth, int maxDepth, ArchiveScanResult result, ArchiveBudget budget)
        {
            // A gzip stream counts as one entry against the shared budget.
            if (budget.EntriesRemaining <= 0)
            {
                MarkIncomplete(result, "Archive entry budget was exhausted.");
                return;
            }
            budget.EntriesRemaining--;

            long maximumForEntry = Math.Min(MaximumEntryOutputBytes, budget.OutputBytesRemaining);
            if (maximumForEntry <= 0)
            {
                MarkIncomplete(result, "Archive extraction budget was exhausted.");
                return;
            }

            try
            {
                // Output is read in 8 KiB chunks, and the running total is checked before each
                // write, so the output stream never holds more than maximumForEntry bytes.
                using (var ms = new MemoryStream(data))
                using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                using (var decompressed = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    int read;
                    long total = 0;
                    while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        // On overflow no member is recorded and the output budget is not charged.
                        if (total > maximumForEntry)
                        {
                            result.HasZipBomb = true;
                            result.Threats.Add("Potential gzip bomb: decompressed output exceeds the safety budget");
                            MarkIncomplete(result,
                                "Gzip output exceeded the extraction limit.");
                            return;
                        }
                        decompressed.Write(buffer, 0, read);
                    }

                    var decompressedData = decompressed.ToArray();
                    budget.OutputBytesRemaining -= decompressedData.Length;
                    // The ratio is output length over the whole gzip input, e.g. 100 KiB of input
                    // expanding to 20 MiB gives 204.8.
                    double ratio = data.Length > 0
                        ? (double)decompressedData.Length / data.Length
                        : 0;
                    // A high ratio still records the member but blocks recursion into its output.
                    bool bomb = ratio > MAX_COMPRESSION_RATIO;
                    if (bomb)
                    {
                        result.HasZipBomb = true;
                        result.Threats.Add($"Potential gzip bomb: compression ratio {ratio:F1}:1");
                    }

                    // The member is named after the source path without its last extension, e.g.
                    // logs.tar.gz gives logs.tar; nested ZIP members pass their entry name as
                    // sourcePath. Executable status comes from content magic bytes, not from a
                    // name.
                    var member = new ArchiveMember
                    {
                        Name = Path.GetFileNameWithoutExtension(sourcePath),
                        Path = sourcePath,
                        CompressedSize = data.Length,
                        UncompressedSize = decompressedData.Length,
                        NestingLevel = currentDepth,
                        IsExecutable = CheckMagicBytesExecutable(decompressedData)
                    };

                    result.Members.Add(member);

                    // Recursion needs more than 4 bytes of output and one of the four signatures;
                    // any other decompressed content is only classified, not parsed.
                    if (!bomb && currentDepth < maxDepth && decompressedData.Length > 4)
                    {
                        if (StartsWithBytes(decompressedData, ZIP_MAGIC) ||
                            StartsWithBytes(decompressedData, RAR_MAGIC) ||
                            StartsWithBytes(decompressedData, SEVENZ_MAGIC) ||
                            StartsWithBytes(decompressedData, GZIP_MAGIC))
                        {
                            ScanArchiveData(
                                decompressedData, member.Name, currentDepth + 1,
                                maxDepth, result, budget);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Corrupt gzip data surfaces as an exception from GZipStream and becomes an
                // incomplete reason, with no member recorded.
                MarkIncomplete(result, $"Gzip member could not be inspected: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans a RAR archive (basic header parsing)
        /// </summary>
        private void ScanRarArchiveBasic(byte[] data, string sourcePath, int currentDepth, ArchiveScanResult result)
        {
            // RAR is complex - do basic scanning for known patterns
            try
            {
                int offset = 7; // Skip RAR signature
                if (data.Length > 7 && data[6] == 0x00)
                {
                    offset = 7;
                }

                // Each block starts with a 7-byte header holding CRC, type, flags and total header
                // size, read with BitConverter; the loop condition keeps those 7 bytes in range.
                while (offset < data.Length - 7)
                {
                    ushort crc = BitConverter.ToUInt16(data, offset);
                    byte type = data[offset + 2];
                    ushort flags = BitConverter.ToUInt16(data, offset + 3);
                    ushort size = BitConverter.ToUInt16(data, offset + 5);

                    // A size below 7 would fail to advance offset and loop forever, and a size
                    // past the buffer means a truncated block, so either one ends the walk.
                    if (size < 7 || offset + size > data.Length)
                        break;

                    // Only file header blocks (type 0x74) yield members. Their packed size,
                    // unpacked size, name length and name are read at fixed offsets after the
                    // common header, so 32 bytes must be present.
                    if (type == 0x74) // File header
                    {
                        if (offset + 32 > data.Length)
                            break;

                        uint compressedSize = BitConverter.ToUInt32(data, offset + 7);
                        uint uncompressedSize = BitConverter.ToUInt32(data, offset + 11);
                        ushort nameSize = BitConverter.ToUInt16(data, offset + 26);

                        string fileName = "";
                        // A name that runs past the buffer leaves the member with an empty name
                        // rather than stopping the walk.
                        if (offset + 32 + nameSize <= data.Length)
                        {
                            fileName = Encoding.ASCII.GetString(data, offset + 32, nameSize);
                        }

                        // Flag bit 0x0004 marks the entry as encrypted.
                        bool isEncrypted = (flags & 0x0004) != 0;

                        var member = new ArchiveMember
                        {
                            Name = Path.GetFileName(fileName),
                            Path = fileName,
                            CompressedSize = compressedSize,
                            UncompressedSize = uncompressedSize,
                            IsEncrypted = isEncrypted,
                            NestingLevel = currentDepth,
                            IsExecutable = IsExecutableEntry(fileName)
                        };

                        result.Members.Add(member);

                        if (member.IsExecutable)
                        {
                            result.Threats.Add($"Executable found in RAR archive: {fileName}");
                        }

                        if (isEncrypted)
                        {
                            result.Threats.Add($"Password-protected RAR entry: {fileName}");
                        }

                        // The packed data after the header must fit in the buffer, or the walk
                        // stops after recording this member. Otherwise offset skips both the
                        // header and the packed data to reach the next block.
                        if (compressedSize > (uint)(data.Length - offset - size))
                            break;

                        offset += size + (int)compressedSize;
                    }
                    else
                    {
                        offset += size;
                    }
                }
            }
            catch
            {
                // Any exception during the walk is reported as a threat, not as an incomplete
                // scan; members found before it stay in the result.
                result.Threats.Add("Error parsing RAR archive structure");
            }
        }

        /// <summary>
        /// Scans a 7z archive (basic scanning)
        /// </summary>
        private void ScanSevenZArchiveBasic(byte[] data, string sourcePath, int currentDepth, ArchiveScanResult result)
        {
            try
            {
                // 7z signature is at offset 0-5
                // Start header info at bytes 12-31
                if (data.Length < 32)
                    return;

                // The next header's offset and size are read from bytes 12 and 20; they are used
                // only for the plausibility check below.
                long startHeaderOffset = BitConverter.ToInt64(data, 12);
                long startHeaderSize = BitConverter.ToInt64(data, 20);

                // Basic detection - add as potential archive
                var member = new ArchiveMember
                {
                    Name = Path.GetFileName(sourcePath),
                    Path = sourcePath,
                    CompressedSize = data.Length,
                    UncompressedSize = 0, // Would need full parsing
                    NestingLevel = currentDepth,
                    IsExecutable = false
                };

                result.Members.Add(member);

                // Check for suspicious patterns
                if (startHeaderOffset + startHeaderSize > data.Length * 10)
                {
                    result.Threats.Add("Suspicious 7z header: potential bomb (claimed size far exceeds file)");
                    result.HasZipBomb = true;
                }
            }
            catch
            {
                result.Threats.Add("Error parsing 7z archive structure");
            }
        }

        /// <summary>
        /// Parses the ZIP Central Directory to extract file information
        /// </summary>
        private List<ZipCentralEntry> ParseCentralDirectory(
            byte[] data, int maximumEntries, out bool entryLimitExceeded)
        {
            var entries = new List<ZipCentralEntry>();
            entryLimitExceeded = false;

            // 22 bytes is the fixed size of the end of central directory record, so anything
            // shorter has no directory to read.
            if (data == null || data.Length < 22)
                return entries;

            // Find End of Central Directory (search from end)
            int eocdOffset = FindEocd(data);
            if (eocdOffset < 0 || eocdOffset + 22 > data.Length)
                return entries;

            // The end record gives the total entry count at offset 10 and the start of the
            // directory at offset 16.
            ushort entryCount = BitConverter.ToUInt16(data, eocdOffset + 10);
            uint centralDirOffset = BitConverter.ToUInt32(data, eocdOffset + 16);

            if (centralDirOffset >= data.Length)
                return entries;

            // A negative cap becomes zero, which parses nothing and reports the limit as exceeded
            // whenever any entries are declared.
            maximumEntries = Math.Max(0, maximumEntries);
            int limit = Math.Min(entryCount, maximumEntries);
            entryLimitExceeded = entryCount > limit;
            int offset = (int)centralDirOffset;

            // Each record has a 46-byte fixed part. The loop stops at the cap, at a record that
            // would not fit, or at a wrong signature, so a damaged directory yields only the
            // entries before the damage.
            for (int i = 0; i < limit && offset <= data.Length - 46; i++)
            {
                // Check signature
                uint sig = BitConverter.ToUInt32(data, offset);
                if (sig != CENTRAL_DIR_SIGNATURE)
                    break;

                ushort gpFlags = BitConverter.ToUInt16(data, offset + 8);
                ushort compMethod = BitConverter.ToUInt16(data, offset + 10);
                uint compSize = BitConverter.ToUInt32(data, offset + 20);
                uint uncompSize = BitConverter.ToUInt32(data, offset + 24);
                ushort fileNameLength = BitConverter.ToUInt16(data, offset + 28);
                ushort extraLength = BitConverter.ToUInt16(data, offset + 30);
                ushort commentLength = BitConverter.ToUInt16(data, offset + 32);
                uint localHeaderOffset = BitConverter.ToUInt32(data, offset + 42);

                // The end of the name, extra field and comment is computed as a long so that large
                // lengths cannot overflow int. A record running past the buffer ends parsing, and
                // otherwise the next record begins at this end.
                long fileNameEnd = (long)offset + 46 + fileNameLength +
                                   extraLength + commentLength;
                if (fileNameEnd > data.Length)
                    break;

                string fileName = Encoding.UTF8.GetString(data, offset + 46, fileNameLength);

                // Bit 0 of the general-purpose flags marks encryption; the name is decoded as
                // UTF-8 and used for both Name and Path.
                entries.Add(new ZipCentralEntry
                {
                    Name = fileName,
                    Path = fileName,
                    CompressedSize = compSize,
                    UncompressedSize = uncompSize,
                    CompressionMethod = compMethod,
                    IsEncrypted = (gpFlags & 0x0001) != 0,
                    LocalHeaderOffset = localHeaderOffset
                });

                offset = checked((int)fileNameEnd);
            }

            return entries;
        }

        private int FindEocd(byte[] data)
        {
            // EOCD is at least 22 bytes, search backwards for signature
            // EOCD can have a comment up to 65535 bytes, so search last 65557 bytes
            int minOffset = Math.Max(0, data.Length - 65557);
            
            // Scanning starts at the last position where a 22-byte record could begin and stops
            // 65,557 bytes (22 plus the largest comment) from the end. The match nearest the end
            // wins, e.g. a 100-byte file is scanned from offset 78 down to 0.
            for (int i = data.Length - 22; i >= minOffset; i--)
            {
                if (BitConverter.ToUInt32(data, i) == EOCD_SIGNATURE)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Extracts a file from a ZIP archive by local header offset
        /// </summary>
        private byte[] ExtractEntry(byte[] archiveData, ZipCentralEntry entry,
            long maximumOutputBytes, out bool outputLimitExceeded)
        {
            outputLimitExceeded = false;

            // Encrypted entries, a null entry and a non-positive cap return null without setting
            // outputLimitExceeded.
            if (archiveData == null || entry == null || entry.IsEncrypted ||
                maximumOutputBytes <= 0)
            {
                return null;
            }
            if (entry.LocalHeaderOffset > int.MaxValue ||
                entry.CompressedSize > int.MaxValue)
            {
                return null;
            }
            // The declared size is checked first, so an entry that declares itself too large is
            // refused before any data is read.
            if (entry.UncompressedSize > maximumOutputBytes)
            {
                outputLimitExceeded = true;
                return null;
            }

            int offset = (int)entry.LocalHeaderOffset;
            // The 30-byte fixed local header must fit. Its own name and extra lengths, at offsets
            // 26 and 28, decide where the data begins, and they may differ from those in the
            // central directory.
            if (offset < 0 || offset > archiveData.Length - 30)
            {
                return null;
            }
            uint localSignature = BitConverter.ToUInt32(archiveData, offset);
            if (localSignature != LOCAL_FILE_SIGNATURE)
                return null;

            ushort fileNameLength = BitConverter.ToUInt16(archiveData, offset + 26);
            ushort extraFieldLength = BitConverter.ToUInt16(archiveData, offset + 28);
            long dataOffset =
                (long)offset + 30 + fileNameLength + extraFieldLength;
            long dataEnd = dataOffset + entry.CompressedSize;
            // The compressed data, measured by the central directory's compressed size, must lie
            // wholly inside the buffer.
            if (dataOffset < 0 || dataEnd > archiveData.Length)
            {
                return null;
            }

            int dataStart = checked((int)dataOffset);

            // Stored data is copied as is; its compressed size is also its output size, so that
            // size is checked against the cap.
            if (entry.CompressionMethod == 0) // Stored
            {
                if (entry.CompressedSize > maximumOutputBytes)
                {
                    outputLimitExceeded = true;
                    return null;
                }
                var compressedData = new byte[(int)entry.CompressedSize];
                Array.Copy(archiveData, dataStart, compressedData, 0,
                    compressedData.Length);
                return compressedData;
            }
            else if (entry.CompressionMethod == 8) // Deflate
            {
                try
                {
                    // Method 8 is raw deflate, read with DeflateStream over a window of the
                    // archive array. Reading stops once the running total passes the cap, whatever
                    // size was declared.
                    using (var ms = new MemoryStream(archiveData, dataStart, (int)entry.CompressedSize))
                    using (var deflate = new DeflateStream(ms, CompressionMode.Decompress))
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[8192];
                        int read;
                        long total = 0;
                        while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += read;
                            if (total > maximumOutputBytes)
                            {
                                outputLimitExceeded = true;
                                return null;
                            }
                            output.Write(buffer, 0, read);
                        }
                        return output.ToArray();
                    }
                }
                catch
                {
                    // Corrupt deflate data returns null here, so callers treat it as an unreadable
                    // member rather than an error.
                    return null;
                }
            }

            // Unsupported compression method (bzip2, lzma, etc.)
            return null;
        }

        private static byte[] ReadFileBounded(string path, long maximumBytes)
        {
            // FileShare.Read lets other readers open the file but makes attempts to open it for
            // writing fail while it is being read.
            using (var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                // The length is checked again on the open stream, because it may differ from the
                // earlier FileInfo check.
                if (stream.Length <= 0 || stream.Length > maximumBytes ||
                    stream.Length > int.MaxValue)
                {
                    throw new IOException("Archive length is outside the bounded inspection range.");
                }
                var bytes = new byte[(int)stream.Length];
                int offset = 0;
                // Read may return fewer bytes than requested, so it loops until the buffer is
                // full; a zero-byte read means the file shrank.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException("Archive changed while being read.");
                    }
                    offset += read;
                }
                // A position short of the length after the buffer is full means the file grew
                // while it was open.
                if (stream.Position != stream.Length)
                {
                    throw new EndOfStreamException("Archive length changed while being read.");
                }
                return bytes;
            }
        }

        private static void MarkIncomplete(ArchiveScanResult result, string reason)
        {
            if (result == null)
            {
                return;
            }

            // ScanIncomplete is set even when no reason is given.
            result.ScanIncomplete = true;
            if (string.IsNullOrWhiteSpace(reason))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(result.IncompleteReason))
            {
                result.IncompleteReason = reason;
                return;
            }

            // A reason already present as a substring is not appended again, so a message raised
            // by many members appears once; two calls with the same budget message leave a single
            // copy.
            if (result.IncompleteReason.IndexOf(reason, StringComparison.Ordinal) < 0)
            {
                result.IncompleteReason = result.IncompleteReason + " " + reason;
            }
        }

        private bool IsExecutableEntry(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            // Only the last extension counts and case is ignored, e.g. SETUP.EXE matches .exe but
            // tool.exe.txt does not.
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            return EXECUTABLE_EXTENSIONS.Contains(ext);
        }

        private bool CheckMagicBytesExecutable(byte[] data)
        {
            if (data == null || data.Length < 2)
                return false;

            // Returns true when the data starts with any listed signature; the per-signature
            // length check still lets two-byte data match MZ.
            foreach (var magic in EXECUTABLE_MAGIC_BYTES)
            {
                if (data.Length >= magic.Length)
                {
                    bool match = true;
                    for (int i = 0; i < magic.Length; i++)
                    {
                        if (data[i] != magic[i])
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                        return true;
                }
            }

            return false;
        }

        private bool StartsWithBytes(byte[] data, byte[] prefix)
        {
            // Used for format dispatch; data shorter than the prefix never matches.
            if (data == null || data.Length < prefix.Length)
                return false;

            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i])
                    return false;
            }

            return true;
        }

        private string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            // Divides by 1024 until the value is under 1024 or reaches TB, e.g. 314,572,800 bytes
            // gives 300.0 MB.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:F1} {sizes[order]}";
        }

        /// <summary>
        /// Compared against the lower-cased output of Path.GetExtension, so names are matched by
        /// their final extension only.
        /// </summary>
        private static readonly string[] EXECUTABLE_EXTENSIONS =
        {
            ".exe", ".dll", ".scr", ".com", ".pif", ".bat", ".cmd", ".ps1", ".vbs", ".vbe",
            ".js", ".jse", ".wsf", ".wsh", ".msi", ".msp", ".mst", ".hta", ".cpl",
            ".inf", ".reg", ".rgs", ".lnk", ".url", ".application", ".appref-ms",
            ".gadget", ".jar", ".class"
        };

        /// <summary>
        /// Prefixes checked on gzip output; ZIP members are checked for MZ separately in
        /// ScanZipArchive.
        /// </summary>
        private static readonly byte[][] EXECUTABLE_MAGIC_BYTES =
        {
            new byte[] { 0x4D, 0x5A }, // PE (MZ)
            new byte[] { 0x7F, 0x45, 0x4C, 0x46 }, // ELF
            new byte[] { 0xCA, 0xFE, 0xBA, 0xBE }  // Java Class
        };

        /// <summary>
        /// Leading-byte signatures that ScanArchiveData and ScanGzipArchive use to choose a
        /// handler.
        /// </summary>
        private static readonly byte[] ZIP_MAGIC = { 0x50, 0x4B, 0x03, 0x04 };
        private static readonly byte[] RAR_MAGIC = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07 };
        private static readonly byte[] SEVENZ_MAGIC = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };
        private static readonly byte[] GZIP_MAGIC = { 0x1F, 0x8B };

        /// <summary>
        /// One instance is created per ScanArchive call and shared by every nested handler. Both
        /// counters only go down, and when either reaches zero, ScanArchiveData stops dispatching.
        /// </summary>
        private sealed class ArchiveBudget
        {
            public long OutputBytesRemaining = MaximumCumulativeOutputBytes;
            public int EntriesRemaining = MaximumEntries;
        }

        /// <summary>
        /// Values as declared in one central directory record. Sizes are widened from 32-bit
        /// fields, and LocalHeaderOffset points to the entry's local header in the same byte array.
        /// </summary>
        private class ZipCentralEntry
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public long CompressedSize { get; set; }
            public long UncompressedSize { get; set; }
            public ushort CompressionMethod { get; set; }
            public bool IsEncrypted { get; set; }
            public uint LocalHeaderOffset { get; set; }
        }
    }
}
