/*
 * Finds files embedded in a byte source by searching it for known header byte patterns. Each hit
 * is sized from a footer or from the format's own structure, scored, and written to its own file
 * under one output directory. The three public carve entry points check input limits, make sure
 * the output directory exists, and create a fresh per-call budget. That budget caps the result
 * count and the total bytes written, and it remembers hits already handled. Inputs that fit in
 * memory go through CarveBuffer, while larger files are scanned in overlapping chunks and each hit
 * is re-read from the stream; ValidateCarvedFile re-checks a written file afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quarivio.Core.Forensics
{
    /// <summary>
    /// Limits, output directory and signatures are fixed at construction. The only value that
    /// changes across calls is the running carved count, so separate carve calls share nothing else
    /// in memory.
    /// </summary>
    public class FileCarver
    {
        /// <summary>
        /// List order is search order, so when the result or byte budget runs out, signatures later
        /// in the list get no hits for that call.
        /// </summary>
        private readonly List<FileSignature> _signatures;
        /// <summary>
        /// Kept as a full path so that the prefix test in EnsureWithinOutputDirectory compares
        /// absolute paths.
        /// </summary>
        private readonly string _outputDirectory;
        private readonly long _maxInputBytes;
        private readonly long _maxSingleCarveBytes;
        private readonly long _maxTotalOutputBytes;
        /// <summary>
        /// Reads and increments of _carvedCount both take this lock, so the count stays consistent
        /// when one instance is used from several threads.
        /// </summary>
        private readonly object _countLock = new object();
        private int _carvedCount;

        public int CarvedCount
        {
            get { lock (_countLock) return _carvedCount; }
        }

        /// <summary>
        /// Uses a folder under the user temp path and a 100 MiB input limit.
        /// </summary>
        public FileCarver() : this(Path.Combine(Path.GetTempPath(), "Quarivio_Carved"), 100)
        {
        }

        public FileCarver(string outputDirectory) : this(outputDirectory, 100)
        {
        }

        /// <summary>
        /// maxCarveSizeMb must lie in 1..MaximumConfiguredMegabytes; anything outside that range
        /// throws before any field is set.
        /// </summary>
        public FileCarver(string outputDirectory, int maxCarveSizeMb)
        {
            if (string.IsNullOrWhiteSpace(outputDirectory))
                throw new ArgumentException("Output directory is required.", nameof(outputDirectory));
            if (maxCarveSizeMb <= 0 || maxCarveSizeMb > MaximumConfiguredMegabytes)
                throw new ArgumentOutOfRangeException(nameof(maxCarveSizeMb), "Maximum input size must be between 1 and " + MaximumConfiguredMegabytes + " MiB.");

            _outputDirectory = Path.GetFullPath(outputDirectory);
            // For example, 100 gives 104,857,600 bytes; the long literals keep the multiplication
            // in 64 bits.
            _maxInputBytes = checked(maxCarveSizeMb * 1024L * 1024L);
            // Both output caps are the input limit clipped to 64 MiB: an input limit of 10 MiB
            // caps each at 10 MiB, while 100 MiB caps each at 64 MiB.
            _maxSingleCarveBytes = Math.Min(_maxInputBytes, MaxTotalOutputBytes);
            _maxTotalOutputBytes = Math.Min(_maxInputBytes, MaxTotalOutputBytes);
            _signatures = new List<FileSignature>();
            InitializeSignatures();
        }

        /// <summary>
        /// Files of at most this many bytes are read whole and scanned in one buffer; larger ones
        /// go through CarveLargeFile.
        /// </summary>
        internal const int MemoryScanThresholdBytes = 4 * 1024 * 1024;
        internal const int LargeFileChunkPayloadBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Bytes read past each chunk's payload so that a header starting near the end of a payload
        /// is still matched in full.
        /// </summary>
        internal const int LargeFileOverlapBytes = 64;
        internal const int MaxResultsPerOperation = 256;
        internal const long MaxTotalOutputBytes = 64L * 1024L * 1024L;
        internal const int MaximumConfiguredMegabytes = 512;

        /// <summary>
        /// Created once per public carve call and threaded through every helper, so its limits and
        /// hit set apply to one operation only.
        /// </summary>
        private sealed class OperationBudget
        {
            /// <summary>
            /// Prefixes every output name written in this operation, keeping names from different
            /// calls apart in the shared directory.
            /// </summary>
            internal readonly string OperationId = Guid.NewGuid().ToString("N");
            internal readonly long MaximumBytes;
            /// <summary>
            /// Keys are the signature name, a NUL, then the absolute offset, so one type is carved
            /// at most once per offset even when overlapping chunks report it twice.
            /// </summary>
            internal readonly HashSet<string> SeenHits = new HashSet<string>(StringComparer.Ordinal);
            internal long RetainedBytes;
            /// <summary>
            /// Post-incremented for each saved file, giving 0, 1, 2 and so on within one operation.
            /// </summary>
            internal int NextFileIndex;

            internal OperationBudget(long maximumBytes)
            {
                MaximumBytes = maximumBytes;
            }

            internal long RemainingBytes => MaximumBytes - RetainedBytes;

            /// <summary>
            /// The scan stops once 256 results exist or fewer than 6 budget bytes remain.
            /// </summary>
            internal bool CanCreateResult(int resultCount)
            {
                return resultCount < MaxResultsPerOperation && RemainingBytes >= 6;
            }
        }

        private sealed class FileSignature
        {
            internal readonly string Name;
            internal readonly string Extension;
            internal readonly byte[] Header;
            internal readonly byte[] Footer;
            /// <summary>
            /// Upper bound on one carved file of this type; the per-carve and budget caps can lower
            /// it further.
            /// </summary>
            internal readonly long MaxSize;
            /// <summary>
            /// When true, the size comes from DetermineDynamicSize; otherwise it comes from the
            /// footer search, or from a fallback when there is no footer.
            /// </summary>
            internal readonly bool HasDynamicSize;

            internal FileSignature(string name, string extension, byte[] header, byte[] footer, long maxSize, bool hasDynamicSize)
            {
                Name = name;
                Extension = extension;
                Header = header;
                Footer = footer;
                MaxSize = maxSize;
                HasDynamicSize = hasDynamicSize;
            }
        }

        /// <summary>
        /// PE_EXE, ZIP, OLE and SQLite are sized from their structure; PDF, JPEG, PNG and GIF are
        /// sized by footer. The Name strings must match the cases in DetermineDynamicSize and
        /// CalculateConfidence.
        /// </summary>
        private void InitializeSignatures()
        {
            _signatures.Add(new FileSignature("PE_EXE", ".exe", new byte[] { 0x4D, 0x5A }, null, 50 * 1024 * 1024, true));
            _signatures.Add(new FileSignature("PDF", ".pdf", new byte[] { 0x25, 0x50, 0x44, 0x46 }, new byte[] { 0x25, 0x25, 0x45, 0x4F, 0x46 }, 200 * 1024 * 1024, false));
            _signatures.Add(new FileSignature("ZIP", ".zip", new byte[] { 0x50, 0x4B, 0x03, 0x04 }, null, 500 * 1024 * 1024, true));
            _signatures.Add(new FileSignature("JPEG", ".jpg", new byte[] { 0xFF, 0xD8, 0xFF }, new byte[] { 0xFF, 0xD9 }, 30 * 1024 * 1024, false));
            _signatures.Add(new FileSignature("PNG", ".png", new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new byte[] { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 }, 30 * 1024 * 1024, false));
            _signatures.Add(new FileSignature("GIF", ".gif", new byte[] { 0x47, 0x49, 0x46 }, new byte[] { 0x00, 0x3B }, 20 * 1024 * 1024, false));
            _signatures.Add(new FileSignature("OLE", ".doc", new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, null, 100 * 1024 * 1024, true));
            _signatures.Add(new FileSignature("SQLite", ".sqlite", new byte[] { 0x53, 0x51, 0x4C, 0x69, 0x74, 0x65 }, null, 500 * 1024 * 1024, true));
        }

        /// <summary>
        /// A missing file or an empty file yields an empty list. A file larger than the input limit
        /// throws instead of being partly carved.
        /// </summary>
        public List<CarvedFile> CarveFromFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Input file path is required.", nameof(filePath));

            string fullPath = Path.GetFullPath(filePath);
            if (!File.Exists(fullPath))
                return new List<CarvedFile>();

            // Checked before opening, so no component of the input path may be a reparse point.
            RejectReparsePoints(fullPath);
            using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            {
                long fileLength = stream.Length;
                if (fileLength > _maxInputBytes)
                    throw new InvalidDataException("Input exceeds the configured carving limit.");
                if (fileLength == 0)
                    return new List<CarvedFile>();

                EnsureOutputDirectory();
                OperationBudget budget = new OperationBudget(_maxTotalOutputBytes);
                // At or below 4 MiB the whole file is read into one array; above that it is
                // scanned chunk by chunk from the open stream.
                if (fileLength <= MemoryScanThresholdBytes)
                {
                    // The cast cannot overflow because fileLength is at most
                    // MemoryScanThresholdBytes in this branch.
                    byte[] data = new byte[(int)fileLength];
                    ReadExactly(stream, data, 0, data.Length);
                    return CarveBuffer(data, data.Length, 0, budget);
                }

                return CarveLargeFile(stream, fileLength, budget);
            }
        }

        /// <summary>
        /// Scans the caller's array in place with base offset 0; null throws, and an empty array
        /// returns an empty list without touching the output directory.
        /// </summary>
        public List<CarvedFile> CarveFromMemory(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length > _maxInputBytes)
                throw new InvalidDataException("Input exceeds the configured carving limit.");
            if (data.Length == 0)
                return new List<CarvedFile>();

            EnsureOutputDirectory();
            return CarveBuffer(data, data.Length, 0, new OperationBudget(_maxTotalOutputBytes));
        }

        /// <summary>
        /// maxRead must be positive and within both the input limit and int.MaxValue, because the
        /// whole read lands in one array.
        /// </summary>
        public List<CarvedFile> CarveFromStream(Stream stream, long maxRead)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            if (!stream.CanRead)
                throw new ArgumentException("Stream must be readable.", nameof(stream));
            if (maxRead <= 0 || maxRead > _maxInputBytes || maxRead > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(maxRead));

            bool canSeek = stream.CanSeek;
            int requested;
            // A seekable stream must have no more than maxRead bytes left, and exactly that many
            // are read. A non-seekable stream is read up to maxRead and then probed for one extra
            // byte.
            if (canSeek)
            {
                long remaining = stream.Length - stream.Position;
                if (remaining < 0)
                    throw new InvalidDataException("Stream position exceeds stream length.");
                if (remaining > maxRead)
                {
                    throw new InvalidDataException("Stream exceeds the caller-provided read limit.");
                }
                requested = (int)remaining;
            }
            else
            {
                requested = (int)maxRead;
            }

            byte[] buffer = new byte[requested];
            int read = ReadUpTo(stream, buffer, 0, requested);
            // For example, if Length minus Position is 500 but only 480 bytes arrive, the stream
            // broke its declared length and the call fails.
            if (canSeek && read != requested)
                throw new EndOfStreamException("Stream ended before its declared length.");
            // With maxRead 1000, a non-seekable stream of exactly 1000 bytes passes because
            // ReadByte returns -1, while a 1001-byte stream throws. The probe consumes that extra
            // byte either way.
            if (!canSeek && read == requested && stream.ReadByte() != -1)
                throw new InvalidDataException("Stream exceeds the caller-provided read limit.");

            if (read == 0)
                return new List<CarvedFile>();

            EnsureOutputDirectory();
            return CarveBuffer(buffer, read, 0, new OperationBudget(_maxTotalOutputBytes));
        }

        /// <summary>
        /// Each chunk covers LargeFileChunkPayloadBytes of new data plus an overlap tail. Hits are
        /// found in the buffer, but each extraction re-reads its own window from the stream at the
        /// hit's absolute offset.
        /// </summary>
        private List<CarvedFile> CarveLargeFile(FileStream stream, long fileLength, OperationBudget budget)
        {
            List<CarvedFile> results = new List<CarvedFile>();
            int maxHeader = _signatures.Max(s => s.Header.Length);
            // The longest header is 6 bytes, so this is max(64, 5) = 64; a header beginning in the
            // last 5 bytes of a payload is still read completely.
            int overlap = Math.Max(LargeFileOverlapBytes, maxHeader - 1);
            byte[] buffer = new byte[LargeFileChunkPayloadBytes + overlap];

            // Chunks start at 0, 4 MiB, 8 MiB and so on, and the loop also ends early once the
            // budget refuses further results.
            for (long chunkStart = 0; chunkStart < fileLength && budget.CanCreateResult(results.Count); chunkStart = checked(chunkStart + LargeFileChunkPayloadBytes))
            {
                // The last chunk is usually shorter than the buffer; validLength keeps FindPattern
                // and the extractors from seeing stale bytes left from the previous chunk.
                int validLength = (int)Math.Min(buffer.Length, fileLength - chunkStart);
                // Position must be set on every pass because ExtractFromFileAt moves the same
                // stream while extracting hits.
                stream.Position = chunkStart;
                ReadExactly(stream, buffer, 0, validLength);

                foreach (FileSignature signature in _signatures)
                {
                    int searchFrom = 0;
                    while (budget.CanCreateResult(results.Count))
                    {
                        int localHit = FindPattern(buffer, validLength, signature.Header, searchFrom);
                        if (localHit < 0)
                            break;

                        long globalHit = checked(chunkStart + localHit);
                        string hitKey = signature.Name + "\0" + globalHit.ToString();
                        // A hit inside the overlap tail of one chunk reappears at the start of the
                        // next, for example at 4 MiB + 10, and this test skips the second report.
                        if (budget.SeenHits.Add(hitKey))
                        {
                            CarvedFile carved = ExtractFromFileAt(stream, fileLength, globalHit, signature, budget);
                            if (carved != null)
                            {
                                results.Add(carved);
                                IncrementCarvedCount();
                            }
                        }

                        // Advancing by one byte lets overlapping headers of the same type be
                        // found.
                        searchFrom = localHit + 1;
                    }

                    if (!budget.CanCreateResult(results.Count))
                        break;
                }
            }

            return results;
        }

        /// <summary>
        /// Returns null when the window is too small or the extractor rejects the hit. The window
        /// is the smallest of the type's MaxSize, the per-carve cap, the bytes left in the file and
        /// the budget's remaining bytes.
        /// </summary>
        private CarvedFile ExtractFromFileAt(FileStream stream, long fileLength, long globalOffset, FileSignature signature, OperationBudget budget)
        {
            long available = fileLength - globalOffset;
            long window = Math.Min(Math.Min(signature.MaxSize, _maxSingleCarveBytes), Math.Min(available, budget.RemainingBytes));
            // A window shorter than the header plus 4 bytes cannot yield an accepted file, so
            // nothing is read for it.
            if (window < signature.Header.Length + 4 || window > int.MaxValue)
                return null;

            byte[] data = new byte[(int)window];
            stream.Position = globalOffset;
            ReadExactly(stream, data, 0, data.Length);
            // The window array starts at the hit, so the local offset is 0 while globalOffset
            // still records the position in the file.
            CarvedFile carved = ExtractFile(data, data.Length, 0, globalOffset, signature, budget);
            if (carved == null)
                return null;

            carved.RecoveredPath = SaveCarvedFile(data, 0, carved, signature, budget.OperationId, budget.NextFileIndex++);
            // Budget bytes are charged only after the file is saved; a throw in SaveCarvedFile
            // leaves the budget unchanged and propagates.
            budget.RetainedBytes = checked(budget.RetainedBytes + carved.Size);
            return carved;
        }

        /// <summary>
        /// Loops over signatures in list order and, for each, over every header match from left to
        /// right, extracting, saving and charging the budget for each accepted hit. baseOffset
        /// converts buffer positions into the absolute offsets used for keys and names.
        /// </summary>
        private List<CarvedFile> CarveBuffer(byte[] data, int validLength, long baseOffset, OperationBudget budget)
        {
            List<CarvedFile> results = new List<CarvedFile>();
            foreach (FileSignature signature in _signatures)
            {
                int search = 0;
                while (budget.CanCreateResult(results.Count))
                {
                    int offset = FindPattern(data, validLength, signature.Header, search);
                    if (offset < 0)
                        break;

                    long globalOffset = checked(baseOffset + offset);
                    string hitKey = signature.Name + "\0" + globalOffset.ToString();
                    if (budget.SeenHits.Add(hitKey))
                    {
                        CarvedFile carved = ExtractFile(data, validLength, offset, globalOffset, signature, budget);
                        if (carved != null)
                        {
                            // Saves from the shared buffer at the hit's own offset; SaveCarvedFile
                            // checks that the size fits inside the array from there.
                            carved.RecoveredPath = SaveCarvedFile(data, offset, carved, signature, budget.OperationId, budget.NextFileIndex++);
                            budget.RetainedBytes = checked(budget.RetainedBytes + carved.Size);
                            results.Add(carved);
                            IncrementCarvedCount();
                        }
                    }

                    search = offset + 1;
                }

                if (!budget.CanCreateResult(results.Count))
                    break;
            }

            return results;
        }

        /// <summary>
        /// Works out a size, clips it to every limit, marks whether the carve is believed whole,
        /// scores it, and returns null when it is too small, too large for an int, or scored below
        /// 0.2.
        /// </summary>
        private CarvedFile ExtractFile(byte[] data, int validLength, int localOffset, long globalOffset, FileSignature signature, OperationBudget budget)
        {
            long availableInChunk = validLength - localOffset;
            long detected = -1;
            bool isComplete = false;

            if (signature.HasDynamicSize)
            {
                detected = DetermineDynamicSize(data, validLength, localOffset, signature);
                // A structural size counts as complete only when the whole of it lies inside the
                // bytes available from the hit.
                isComplete = detected > 0 && detected <= availableInChunk;
            }
            else if (signature.Footer != null)
            {
                // The footer search starts just after the header, so header bytes cannot be taken
                // for a footer.
                int footerStart = FindPattern(data, validLength, signature.Footer, localOffset + signature.Header.Length);
                if (footerStart >= 0)
                {
                    // For example, a JPEG header at 100 with its footer at 600 gives 600 - 100 + 2
                    // = 502 bytes, counted through the end of the footer.
                    detected = (long)footerStart - localOffset + signature.Footer.Length;
                    isComplete = true;
                }
            }

            // With no size found, the carve takes as much as the type's MaxSize and the available
            // bytes allow, and it stays marked incomplete.
            if (detected <= 0)
                detected = Math.Min(signature.MaxSize, availableInChunk);

            long bounded = Math.Min(detected, signature.MaxSize);
            long remainingInOperation = Math.Min(Math.Min(_maxSingleCarveBytes, budget.RemainingBytes), availableInChunk);
            // fileSize is the smallest of the detected size, MaxSize, the per-carve cap, the
            // budget's remaining bytes and the bytes available from the hit.
            long fileSize = Math.Min(bounded, remainingInOperation);
            if (fileSize < signature.Header.Length + 4 || fileSize > int.MaxValue)
                return null;

            // Any clipping means the saved bytes are not the whole detected file, so completeness
            // is withdrawn.
            if (fileSize != detected || detected > signature.MaxSize)
                isComplete = false;

            double confidence = CalculateConfidence(data, validLength, localOffset, fileSize, signature, isComplete);
            if (confidence < 0.2)
                return null;

            // Keeps at most the first 16 bytes as a preview, or fewer if the carve itself is
            // shorter.
            byte[] carvedHeader = new byte[(int)Math.Min(16L, fileSize)];
            Buffer.BlockCopy(data, localOffset, carvedHeader, 0, carvedHeader.Length);

            return new CarvedFile
            {
                Type = signature.Name,
                Offset = globalOffset,
                Size = fileSize,
                Header = carvedHeader,
                IsComplete = isComplete,
                Confidence = confidence
            };
        }

        /// <summary>
        /// Dispatches on the signature name; any name without a case returns -1, which sends
        /// ExtractFile to its fallback size.
        /// </summary>
        private long DetermineDynamicSize(byte[] data, int validLength, int offset, FileSignature signature)
        {
            switch (signature.Name)
            {
                case "PE_EXE":
                    return DeterminePeSize(data, validLength, offset);
                case "ZIP":
                    return DetermineZipSize(data, validLength, offset);
                case "OLE":
                    return DetermineOleSize(data, validLength, offset);
                case "SQLite":
                    return DetermineSqliteSize(data, validLength, offset);
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Returns the largest raw-data end among the section entries, measured from the header
        /// start, or -1 when any structure lies outside the valid bytes or fails a check.
        /// </summary>
        private static long DeterminePeSize(byte[] data, int validLength, int offset)
        {
            if (offset + 64L > validLength)
                return -1;

            // Reads the 32-bit little-endian value at offset 0x3C and uses it as the distance from
            // the header to the four signature bytes checked next.
            int peOffset = BitConverter.ToInt32(data, offset + 0x3C);
            // 24 covers the four signature bytes plus the fields read at +6 and +20.
            if (peOffset <= 0 || (long)offset + peOffset + 24 > validLength)
                return -1;

            int peSignature = offset + peOffset;
            if (data[peSignature] != 0x50 || data[peSignature + 1] != 0x45 ||
                data[peSignature + 2] != 0x00 || data[peSignature + 3] != 0x00)
            {
                return -1;
            }

            int sectionCount = BitConverter.ToUInt16(data, peSignature + 6);
            int optionalSize = BitConverter.ToUInt16(data, peSignature + 20);
            // A section count of 0 or above 96 is rejected, which also bounds the table walk
            // below.
            if (sectionCount <= 0 || sectionCount > 96)
                return -1;

            // Section entries start after 24 bytes plus the length read at +20, and each entry is
            // 40 bytes long.
            long sectionTable = peSignature + 24L + optionalSize;
            if (sectionTable > validLength)
                return -1;

            long largestEnd = 0;
            for (int i = 0; i < sectionCount; i++)
            {
                long section = sectionTable + (i * 40L);
                if (section + 40 > validLength)
                    return -1;

                uint rawSize = BitConverter.ToUInt32(data, (int)section + 16);
                uint rawPointer = BitConverter.ToUInt32(data, (int)section + 20);
                // Summing in long keeps pointer plus size from wrapping, since both are read as
                // uint.
                long end = (long)rawPointer + rawSize;
                if (end > largestEnd)
                    largestEnd = end;
            }

            return largestEnd > 0 ? largestEnd : -1;
        }

        /// <summary>
        /// Scans backwards from the last position where a 22-byte record fits and returns the first
        /// marker whose record, including the trailing length read at +20, ends inside the valid
        /// bytes. The result counts from the hit offset.
        /// </summary>
        private static long DetermineZipSize(byte[] data, int validLength, int offset)
        {
            for (int i = validLength - 22; i >= offset + 4; i--)
            {
                if (data[i] == 0x50 && data[i + 1] == 0x4B && data[i + 2] == 0x05 && data[i + 3] == 0x06)
                {
                    int commentLength = BitConverter.ToUInt16(data, i + 20);
                    // For example, a marker at 900 with a trailing length of 10 ends at 900 + 22 +
                    // 10 = 932.
                    long end = i + 22L + commentLength;
                    if (end <= validLength)
                        return end - offset;
                }
            }
            return -1;
        }

        /// <summary>
        /// Needs 512 header bytes, then computes (count + 1) × 2^shift from the 16-bit shift at +30
        /// and the 32-bit count at +44.
        /// </summary>
        private static long DetermineOleSize(byte[] data, int validLength, int offset)
        {
            if (offset + 512L > validLength)
                return -1;

            int sectorShift = BitConverter.ToUInt16(data, offset + 30);
            if (sectorShift < 7 || sectorShift > 16)
                return -1;

            long fatSectors = BitConverter.ToInt32(data, offset + 44);
            if (fatSectors <= 0 || fatSectors > 10000000)
                return -1;

            // For example, shift 9 and count 1 give 2 × 512 = 1024 bytes.
            return checked((fatSectors + 1L) * (1L << sectorShift));
        }

        /// <summary>
        /// Both fields are big-endian, and the size is the page size times the page count.
        /// </summary>
        private static long DetermineSqliteSize(byte[] data, int validLength, int offset)
        {
            if (offset + 100L > validLength)
                return -1;

            // Bytes 0x10 0x00 give 4096; the stored value 1 is read as 65536, and the result must
            // be a power of two from 512 to 65536.
            int pageSize = (data[offset + 16] << 8) | data[offset + 17];
            if (pageSize == 1)
                pageSize = 65536;
            if (pageSize < 512 || pageSize > 65536 || (pageSize & (pageSize - 1)) != 0)
                return -1;

            long pageCount = ((long)data[offset + 28] << 24) | ((long)data[offset + 29] << 16) |
                             ((long)data[offset + 30] << 8) | data[offset + 31];
            if (pageCount <= 0 || pageCount > 10000000)
                return -1;

            // With page size 4096 and a page count of 3, the result is 12288 bytes.
            return checked(pageCount * pageSize);
        }

        /// <summary>
        /// Starts at 0.3, adds 0.3 for a complete carve, adds a per-type bonus and 0.1 for a
        /// mid-range size, then caps at 1.0. A complete JPEG passing its byte check and sized
        /// between 101 bytes and MaxSize scores 0.3 + 0.3 + 0.2 + 0.1 = 0.9.
        /// </summary>
        private static double CalculateConfidence(byte[] data, int validLength, int offset, long fileSize, FileSignature signature, bool isComplete)
        {
            double confidence = 0.3;
            if (isComplete)
                confidence += 0.3;

            // The same four signature bytes that DeterminePeSize checks earn the bonus, read again
            // here because PE sizing may have failed.
            if (signature.Name == "PE_EXE" && offset + 64L <= validLength)
            {
                int peOffset = BitConverter.ToInt32(data, offset + 0x3C);
                long signaturePosition = (long)offset + peOffset;
                if (peOffset > 0 && signaturePosition + 4 <= validLength &&
                    data[(int)signaturePosition] == 0x50 && data[(int)signaturePosition + 1] == 0x45 &&
                    data[(int)signaturePosition + 2] == 0x00 && data[(int)signaturePosition + 3] == 0x00)
                {
                    confidence += 0.3;
                }
            }
            else if (signature.Name == "PDF")
            {
                // PDF gets a bonus without any byte check, larger when the footer was found.
                confidence += isComplete ? 0.2 : 0.1;
            }
            else if (signature.Name == "JPEG" && offset + 4L <= validLength)
            {
                if (data[offset + 3] == 0xE0 || data[offset + 3] == 0xE1)
                    confidence += 0.2;
            }
            else if (signature.Name == "PNG" && offset + 8L <= validLength)
            {
                byte[] expected = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
                bool matches = true;
                for (int i = 0; i < expected.Length; i++)
                    matches &= data[offset + i] == expected[i];
                if (matches)
                    confidence += 0.3;
            }
            else if (signature.Name == "SQLite")
            {
                confidence += 0.2;
            }

            // The bonus needs more than 100 bytes and strictly less than MaxSize, so a carve
            // clipped exactly to MaxSize does not get it.
            if (fileSize > 100 && fileSize < signature.MaxSize)
                confidence += 0.1;

            return Math.Min(confidence, 1.0);
        }

        /// <summary>
        /// Writes carved.Size bytes from data at dataOffset to a new file and returns its full
        /// path. Any failure after the file is created removes it and rethrows.
        /// </summary>
        private string SaveCarvedFile(byte[] data, int dataOffset, CarvedFile carved, FileSignature signature, string operationId, int index)
        {
            EnsureOutputDirectory();
            // Rechecks the size against the per-carve cap and the bytes actually present in the
            // array before anything is written.
            if (carved.Size <= 0 || carved.Size > _maxSingleCarveBytes || carved.Size > data.Length - dataOffset)
                throw new InvalidDataException("Carved file exceeds its validated data boundary.");

            // For example, offset 0x1F4 and index 3 for a PNG give "<operation
            // id>_PNG_00000000000001F4_0003.png".
            string safeName = string.Format("{0}_{1}_{2:X16}_{3:D4}{4}",
                operationId, signature.Name, carved.Offset, index, signature.Extension);
            string outputPath = Path.GetFullPath(Path.Combine(_outputDirectory, safeName));
            EnsureWithinOutputDirectory(outputPath);
            // Checked before opening, and CreateNew fails anyway if a file appears in between, so
            // no existing file is replaced.
            if (File.Exists(outputPath) || Directory.Exists(outputPath))
                throw new IOException("Refusing to overwrite an existing carved file.");

            try
            {
                // WriteThrough and Flush(true) push the bytes to disk before the length check
                // below reads the file back.
                using (FileStream output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.SequentialScan))
                {
                    int remaining = checked((int)carved.Size);
                    int sourceOffset = dataOffset;
                    while (remaining > 0)
                    {
                        int count = Math.Min(remaining, 64 * 1024);
                        output.Write(data, sourceOffset, count);
                        sourceOffset += count;
                        remaining -= count;
                    }
                    output.Flush(true);
                }

                // The written path is checked again for reparse points before its length is
                // trusted.
                RejectReparsePoints(outputPath);
                long actualLength = new FileInfo(outputPath).Length;
                if (actualLength != carved.Size)
                    throw new IOException("Carved file length verification failed.");
                return outputPath;
            }
            catch
            {
                // Cleanup errors are swallowed so that the rethrow below carries the write
                // failure.
                try
                {
                    if (File.Exists(outputPath))
                        File.Delete(outputPath);
                }
                catch
                {
                    // Preserve the original carving/write exception as the primary failure.
                }
                throw;
            }
        }

        /// <summary>
        /// Called at the start of each operation and again before each save, so a directory swapped
        /// for a file or a reparse point between saves is caught.
        /// </summary>
        private void EnsureOutputDirectory()
        {
            // Checked both before and after CreateDirectory, so a reparse point is rejected
            // whether it existed beforehand or appeared during creation.
            RejectReparsePoints(_outputDirectory);
            if (File.Exists(_outputDirectory))
                throw new InvalidDataException("Output directory path resolves to a file.");
            Directory.CreateDirectory(_outputDirectory);
            RejectReparsePoints(_outputDirectory);

            FileAttributes attributes = File.GetAttributes(_outputDirectory);
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Output directory is not a trusted physical directory.");
        }

        private void EnsureWithinOutputDirectory(string path)
        {
            // The prefix ends in a separator, so a sibling such as "Quarivio_Carved2" does not
            // pass as inside "Quarivio_Carved". The comparison ignores case, as Windows paths do.
            string prefix = _outputDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Carved output escaped its configured directory.");
            // Also checks each component of the containing folder, since a string prefix alone
            // does not show where the path resolves.
            RejectReparsePoints(Path.GetDirectoryName(path));
        }

        /// <summary>
        /// Walks the full path one component at a time from the root and throws on the first
        /// existing component marked as a reparse point. Components that do not exist yet are
        /// skipped.
        /// </summary>
        private static void RejectReparsePoints(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root))
                throw new InvalidDataException("Path has no filesystem root.");

            string current = root;
            string[] parts = fullPath.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                current = Path.Combine(current, part);
                if (!File.Exists(current) && !Directory.Exists(current))
                    continue;
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Reparse points are not accepted for carving paths.");
            }
        }

        /// <summary>
        /// Returns true only when the recorded file sits inside the output directory, has the
        /// recorded size within the per-carve cap, and starts with its type's header. A complete
        /// footer-typed carve must also end with its footer; any of the four caught exception types
        /// yields false.
        /// </summary>
        public bool ValidateCarvedFile(CarvedFile carved)
        {
            if (carved == null || string.IsNullOrWhiteSpace(carved.RecoveredPath))
                return false;
            try
            {
                string fullPath = Path.GetFullPath(carved.RecoveredPath);
                EnsureWithinOutputDirectory(fullPath);
                if (!File.Exists(fullPath))
                    return false;
                RejectReparsePoints(fullPath);

                FileSignature signature = _signatures.FirstOrDefault(s => s.Name == carved.Type);
                if (signature == null)
                    return false;

                FileInfo info = new FileInfo(fullPath);
                // Rejects a file that changed size since carving or is shorter than its header.
                if (info.Length != carved.Size || info.Length > _maxSingleCarveBytes || info.Length < signature.Header.Length)
                    return false;

                using (FileStream file = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                {
                    byte[] fileHeader = new byte[signature.Header.Length];
                    ReadExactly(file, fileHeader, 0, fileHeader.Length);
                    if (!BytesEqual(fileHeader, signature.Header))
                        return false;

                    // Incomplete carves were cut before any footer, so only complete ones with a
                    // footer-based type get the trailing check.
                    if (signature.Footer != null && carved.IsComplete)
                    {
                        if (file.Length < signature.Footer.Length)
                            return false;
                        file.Position = file.Length - signature.Footer.Length;
                        byte[] fileFooter = new byte[signature.Footer.Length];
                        ReadExactly(file, fileFooter, 0, fileFooter.Length);
                        if (!BytesEqual(fileFooter, signature.Footer))
                            return false;
                    }
                }
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Combines the XOR of every byte pair with OR, so every byte is examined even after a
        /// mismatch; any difference leaves a nonzero value.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
                return false;
            int difference = 0;
            for (int i = 0; i < left.Length; i++)
                difference |= left[i] ^ right[i];
            return difference == 0;
        }

        /// <summary>
        /// Returns the first index i at or after startOffset where the pattern matches entirely
        /// within the first validLength bytes. A null or empty pattern, or a negative start,
        /// returns -1.
        /// </summary>
        private static int FindPattern(byte[] data, int validLength, byte[] pattern, int startOffset)
        {
            if (pattern == null || pattern.Length == 0 || startOffset < 0)
                return -1;

            // With validLength 10 and a 4-byte pattern, the last candidate is index 6, so a match
            // never reads past validLength.
            int limit = validLength - pattern.Length;
            for (int i = startOffset; i <= limit; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Keeps calling Read until count bytes have arrived or Read returns 0, and returns the
        /// total, which is less than count only at end of stream.
        /// </summary>
        private static int ReadUpTo(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, offset + total, count - total);
                if (read == 0)
                    break;
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Turns a short read from ReadUpTo into an exception, so callers can rely on a fully
        /// filled range.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            if (ReadUpTo(stream, buffer, offset, count) != count)
                throw new EndOfStreamException("Input ended before the requested bounded read completed.");
        }

        /// <summary>
        /// Stops at int.MaxValue instead of wrapping to a negative count.
        /// </summary>
        private void IncrementCarvedCount()
        {
            lock (_countLock)
            {
                if (_carvedCount < int.MaxValue)
                    _carvedCount++;
            }
        }
    }

    /// <summary>
    /// Log record with default UTC timestamp, empty strings and an empty property map;
    /// SequenceNumber is left at 0 unless a caller sets it.
    /// </summary>
    public class ForensicEvent
    {
        public DateTime Timestamp { get; set; }
        public string Source { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string User { get; set; }
        public Quarivio.Core.Forensics.EventSeverity Severity { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public long SequenceNumber { get; set; }

        public ForensicEvent()
        {
            Timestamp = DateTime.UtcNow;
            Source = string.Empty;
            Category = string.Empty;
            Description = string.Empty;
            User = string.Empty;
            Properties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Chains to the default constructor first, so Properties and User are initialized even
        /// though this overload does not set them.
        /// </summary>
        public ForensicEvent(DateTime timestamp, string source, string category, string description, Quarivio.Core.Forensics.EventSeverity severity)
            : this()
        {
            Timestamp = timestamp;
            Source = source;
            Category = category;
            Description = description;
            Severity = severity;
        }

        /// <summary>
        /// Prints the timestamp to the second as given, with no time-zone conversion.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0}] {1} - {2}: {3}", Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), Severity, Source, Description);
        }
    }

    /// <summary>
    /// Timeline record whose string properties default to empty; Timestamp is left at its default
    /// unless a constructor argument or the caller sets it.
    /// </summary>
    public class TimelineEntry
    {
        public DateTime Timestamp { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        public Quarivio.Core.Forensics.EventSeverity Severity { get; set; }
        public string ArtifactPath { get; set; }
        public Quarivio.Core.Forensics.TimelineCategory Category { get; set; }

        public TimelineEntry()
        {
            Source = string.Empty;
            Description = string.Empty;
            ArtifactPath = string.Empty;
        }

        public TimelineEntry(DateTime timestamp, string source, string description, Quarivio.Core.Forensics.EventSeverity severity, Quarivio.Core.Forensics.TimelineCategory category)
            : this()
        {
            Timestamp = timestamp;
            Source = source;
            Description = description;
            Severity = severity;
            Category = category;
        }

        public override string ToString()
        {
            return string.Format("[{0}] [{1}] {2}: {3}", Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), Category, Source, Description);
        }
    }

    /// <summary>
    /// Result of one carve. Offset is measured in the whole input, and RecoveredPath stays empty
    /// until the bytes are saved.
    /// </summary>
    public class CarvedFile
    {
        public string Type { get; set; }
        public long Offset { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Holds at most the first 16 bytes of the carved data.
        /// </summary>
        public byte[] Header { get; set; }
        public string RecoveredPath { get; set; }
        public bool IsComplete { get; set; }
        public double Confidence { get; set; }

        public CarvedFile()
        {
            Type = string.Empty;
            Header = new byte[0];
            RecoveredPath = string.Empty;
        }

        public override string ToString()
        {
            return string.Format("Carved {0} at offset 0x{1:X} ({2} bytes, {3})",
                Type, Offset, Size, IsComplete ? "complete" : "partial");
        }
    }

    /// <summary>
    /// Evidence record that starts with empty lists and strings and a UTC collection time; ToString
    /// reports how many paths are listed.
    /// </summary>
    public class EvidencePackage
    {
        public string CaseName { get; set; }
        public DateTime CollectedAt { get; set; }
        public List<string> CollectedFiles { get; set; }
        public string Hash { get; set; }
        public string Examiner { get; set; }
        public Dictionary<string, string> Metadata { get; set; }

        public EvidencePackage()
        {
            CaseName = string.Empty;
            CollectedAt = DateTime.UtcNow;
            CollectedFiles = new List<string>();
            Hash = string.Empty;
            Examiner = string.Empty;
            Metadata = new Dictionary<string, string>();
        }

        public override string ToString()
        {
            return string.Format("Case: {0} ({1} files, collected {2})", CaseName, CollectedFiles.Count, CollectedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }

    /// <summary>
    /// Browser record with empty strings and an empty Extra map by default.
    /// </summary>
    public class BrowserArtifact
    {
        public string Browser { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string ProfilePath { get; set; }
        public DateTime Timestamp { get; set; }
        public Quarivio.Core.Forensics.BrowserArtifactType Type { get; set; }
        public Dictionary<string, string> Extra { get; set; }

        public BrowserArtifact()
        {
            Browser = string.Empty;
            Url = string.Empty;
            Title = string.Empty;
            ProfilePath = string.Empty;
            Extra = new Dictionary<string, string>();
        }

        public override string ToString()
        {
            return string.Format("[{0}] {1} - {2}: {3}", Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), Browser, Type, Url);
        }
    }

    /// <summary>
    /// USB record whose string fields default to empty; the three date fields keep their default
    /// values unless set.
    /// </summary>
    public class UsbDeviceInfo
    {
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string VendorId { get; set; }
        public string ProductId { get; set; }
        public string FriendlyName { get; set; }
        public DateTime FirstInstalled { get; set; }
        public DateTime LastConnected { get; set; }
        public DateTime LastRemoved { get; set; }
        public string LastDriveLetter { get; set; }

        public UsbDeviceInfo()
        {
            DeviceName = string.Empty;
            SerialNumber = string.Empty;
            VendorId = string.Empty;
            ProductId = string.Empty;
            FriendlyName = string.Empty;
            LastDriveLetter = string.Empty;
        }

        public override string ToString()
        {
            return string.Format("USB: {0} (SN: {1}, Last: {2})", FriendlyName, SerialNumber, LastConnected.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }

    /// <summary>
    /// Registry value record; ToString prints DELETED or ACTIVE from IsDeleted ahead of the key,
    /// name and data.
    /// </summary>
    public class RegistryArtifact
    {
        public string HivePath { get; set; }
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public string ValueData { get; set; }
        public string ValueType { get; set; }
        public DateTime LastWriteTime { get; set; }
        public bool IsDeleted { get; set; }
        public string Significance { get; set; }

        public RegistryArtifact()
        {
            HivePath = string.Empty;
            KeyPath = string.Empty;
            ValueName = string.Empty;
            ValueData = string.Empty;
            ValueType = string.Empty;
            Significance = string.Empty;
        }

        public override string ToString()
        {
            return string.Format("[{0}] {1}\\{2} = {3}", IsDeleted ? "DELETED" : "ACTIVE", KeyPath, ValueName, ValueData);
        }
    }
}
