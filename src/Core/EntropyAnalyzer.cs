/*
 * Reads a file's bytes only when the path names an ordinary disk file whose identity, size, write
 * time and attributes match before and after the read, then scores those bytes with Shannon
 * entropy and a chi-square test. FileAnalysisPathGuard first screens and normalizes the path. It
 * then opens the file through Win32 without following reparse points, checks its type, attributes
 * and size, and reads into a buffer. Finally it compares handle metadata captured before and after
 * the read. EntropyAnalyzer's path-based methods pass MaximumContentBytes to that reader, while
 * its array-based methods work on data the caller already holds.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Quarivio.Core
{
    /// <summary>
    /// Each failure surfaces as a FileAnalysisException carrying a FileAnalysisFailureReason, so
    /// callers can tell bad paths, non-regular files, oversize files and mid-read changes apart.
    /// </summary>
    internal static class FileAnalysisPathGuard
    {
        /// <summary>
        /// Byte limits callers pass as maximumBytes or maximumFileBytes; this file itself passes
        /// only MaximumContentBytes.
        /// </summary>
        internal const int MaximumContentBytes = 16 * 1024 * 1024;
        internal const long MaximumHeaderProbeFileBytes = 256L * 1024 * 1024;
        internal const int MaximumModelBytes = 64 * 1024 * 1024;
        internal const int MaximumTrustedModuleBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Win32 access, share, disposition, flag and file-type values passed to or compared
        /// against CreateFile and GetFileType, named after their Win32 counterparts.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint FileShareRead = 0x00000001;
        private const uint OpenExisting = 3;
        private const uint FileFlagOpenReparsePoint = 0x00200000;
        private const uint FileFlagSequentialScan = 0x08000000;
        private const uint FileTypeDisk = 0x0001;

        /// <summary>
        /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout; the field order and uint sizes must
        /// stay exactly as they are for GetFileInformationByHandle to fill it correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct HandleFileInformation
        {
            internal uint FileAttributes;
            internal uint CreationTimeLow;
            internal uint CreationTimeHigh;
            internal uint LastAccessTimeLow;
            internal uint LastAccessTimeHigh;
            internal uint LastWriteTimeLow;
            internal uint LastWriteTimeHigh;
            internal uint VolumeSerialNumber;
            internal uint FileSizeHigh;
            internal uint FileSizeLow;
            internal uint NumberOfLinks;
            internal uint FileIndexHigh;
            internal uint FileIndexLow;
        }

        /// <summary>
        /// SetLastError is required so Marshal.GetLastWin32Error can report the real open error
        /// code.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string fileName,
            uint desiredAccess,
            uint shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out HandleFileInformation information);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetFileType(SafeFileHandle file);

        internal static byte[] ReadStableRegularFile(string path, int maximumBytes)
        {
            if (maximumBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maximumBytes");
            }

            // The whole-file form: the size cap and the read length are the same, so any file
            // larger than maximumBytes is rejected rather than truncated.
            return ReadStableRegularFilePrefix(path, maximumBytes, maximumBytes);
        }

        /// <summary>
        /// Allows a file up to maximumFileBytes but returns only its first min(length,
        /// maximumReadBytes) bytes; for example, a 300-byte file with limits 1000 and 100 yields
        /// 100 bytes, while a 2000-byte file fails with TooLarge.
        /// </summary>
        internal static byte[] ReadStableRegularFilePrefix(string path, long maximumFileBytes, int maximumReadBytes)
        {
            if (maximumFileBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maximumFileBytes");
            }

            if (maximumReadBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maximumReadBytes");
            }

            string fullPath = NormalizePath(path);
            // Kept outside the try block so the finally clause can wipe a partly filled buffer on
            // any failure.
            byte[] buffer = null;

            try
            {
                // FileShareRead lets other handles read but not write or delete while this one is
                // open, and FileFlagOpenReparsePoint opens a link itself instead of its target, so
                // its attributes can be checked below.
                using (SafeFileHandle handle = CreateFile(
                    fullPath,
                    GenericRead,
                    FileShareRead,
                    IntPtr.Zero,
                    OpenExisting,
                    FileFlagOpenReparsePoint | FileFlagSequentialScan,
                    IntPtr.Zero))
                {
                    if (handle == null || handle.IsInvalid)
                    {
                        int openError = Marshal.GetLastWin32Error();
                        throw new FileAnalysisException(
                            FileAnalysisFailureReason.OpenFailed,
                            "File analysis open failed (Win32 " + openError + ").");
                    }

                    // Rejects pipes, character devices and other non-disk handles before any size
                    // or content logic runs.
                    if (GetFileType(handle) != FileTypeDisk)
                    {
                        throw new FileAnalysisException(
                            FileAnalysisFailureReason.NotRegularFile,
                            "File analysis accepts regular disk files only.");
                    }

                    // This snapshot is the baseline that SameIdentityAndVersion compares against
                    // after reading.
                    HandleFileInformation before;
                    if (!GetFileInformationByHandle(handle, out before))
                    {
                        int infoError = Marshal.GetLastWin32Error();
                        throw new FileAnalysisException(
                            FileAnalysisFailureReason.ReadFailed,
                            "Could not inspect the file handle (Win32 " + infoError + ").");
                    }

                    uint attributes = before.FileAttributes;
                    const uint FileAttributeDirectory = 0x00000010;
                    const uint FileAttributeReparsePoint = 0x00000400;
                    // This is checked before the directory test, so a directory that is also a
                    // reparse point is reported as ReparsePoint.
                    if ((attributes & FileAttributeReparsePoint) != 0)
                    {
                        throw new FileAnalysisException(
                            FileAnalysisFailureReason.ReparsePoint,
                            "Reparse-point analysis requires an already captured byte snapshot.");
                    }

                    if ((attributes & FileAttributeDirectory) != 0)
                    {
                        throw new FileAnalysisException(
                            FileAnalysisFailureReason.NotRegularFile,
                            "Directories are not file-analysis inputs.");
                    }

                    long fileLength = CombineHighLow(before.FileSizeHigh, before.FileSizeLow);
                    // A negative value can come only from a high size word of 2^31 or more
                    // overflowing the signed combination in CombineHighLow.
                    if (fileLength < 0 || fileLength > maximumFileBytes)
                    {
                        throw new FileAnalysisException(
                            FileAnalysisFailureReason.TooLarge,
                            "File exceeds the path-analysis limit of " + maximumFileBytes + " bytes.");
                    }

                    // The cast is safe because the minimum can never exceed maximumReadBytes,
                    // which is an int.
                    buffer = new byte[(int)Math.Min(fileLength, maximumReadBytes)];

                    // The fourth argument is isAsync; reads are synchronous with a 64 KiB buffer.
                    using (FileStream stream = new FileStream(
                        handle,
                        FileAccess.Read,
                        65536,
                        false))
                    {
                        int offset = 0;
                        while (offset < buffer.Length)
                        {
                            int read = stream.Read(buffer, offset, buffer.Length - offset);
                            // Read returns 0 at end of stream, so a file that shrank after its
                            // size was taken ends here and is not returned short.
                            if (read <= 0)
                            {
                                throw new FileAnalysisException(
                                    FileAnalysisFailureReason.ChangedDuringRead,
                                    "File ended before the stable snapshot was complete.");
                            }

                            offset += read;
                        }

                        HandleFileInformation after;
                        if (!GetFileInformationByHandle(handle, out after))
                        {
                            throw new FileAnalysisException(
                                FileAnalysisFailureReason.ReadFailed,
                                "Could not verify the file after reading.");
                        }

                        // Catches replacement, truncation, growth, rewrites and attribute changes
                        // that happened during the read.
                        if (!SameIdentityAndVersion(before, after))
                        {
                            throw new FileAnalysisException(
                                FileAnalysisFailureReason.ChangedDuringRead,
                                "File identity or metadata changed during analysis.");
                        }

                        // Clearing the local reference stops the finally block from wiping the
                        // array being returned.
                        byte[] result = buffer;
                        buffer = null;
                        return result;
                    }
                }
            }
            catch (FileAnalysisException)
            {
                // Rethrown as is, so the general handler below does not wrap it again and lose its
                // failure reason.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as an IOException from the stream, is reported as
                // ReadFailed with the original kept as the inner exception.
                throw new FileAnalysisException(
                    FileAnalysisFailureReason.ReadFailed,
                    "File analysis could not obtain a stable snapshot.",
                    ex);
            }
            finally
            {
                if (buffer != null)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Validates the raw text and then its expanded full form, so the device-prefix and stream
        /// checks apply both before and after GetFullPath rewrites the path.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new FileAnalysisException(
                    FileAnalysisFailureReason.InvalidPath,
                    "A non-empty file path is required.");
            }

            foreach (char c in path)
            {
                // char.IsControl already covers '\0'; any control character rejects the path.
                if (c == '\0' || char.IsControl(c))
                {
                    throw new FileAnalysisException(
                        FileAnalysisFailureReason.InvalidPath,
                        "Control characters are not valid in file-analysis paths.");
                }
            }

            if (path.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            {
                throw new FileAnalysisException(
                    FileAnalysisFailureReason.NotRegularFile,
                    "Device and extended namespaces are not accepted for path analysis.");
            }

            if (HasAlternateStreamSyntax(path))
            {
                throw new FileAnalysisException(
                    FileAnalysisFailureReason.AlternateDataStream,
                    "Alternate data streams require an already captured byte snapshot.");
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                throw new FileAnalysisException(
                    FileAnalysisFailureReason.InvalidPath,
                    "The file-analysis path is invalid.",
                    ex);
            }

            // Repeated on the expanded path, because the namespace checks must hold for the path
            // that is actually opened.
            if (fullPath.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            {
                throw new FileAnalysisException(
                    FileAnalysisFailureReason.NotRegularFile,
                    "Device and extended namespaces are not accepted for path analysis.");
            }

            if (HasAlternateStreamSyntax(fullPath))
            {
                throw new FileAnalysisException(
                    FileAnalysisFailureReason.AlternateDataStream,
                    "Alternate data streams require an already captured byte snapshot.");
            }

            return fullPath;
        }

        private static bool HasAlternateStreamSyntax(string path)
        {
            // Skips a leading drive colon, so "C:\a.txt" passes while "C:\a.txt:s" and "x:y"
            // (where 'x' is followed by more than a drive letter form) are flagged; "C:rel" also
            // passes.
            int start = path.Length >= 2 &&
                char.IsLetter(path[0]) &&
                path[1] == ':'
                ? 2
                : 0;

            return path.IndexOf(':', start) >= 0;
        }

        /// <summary>
        /// Leaves out last-access time and link count, so ordinary reads do not count as a change;
        /// the read itself can update the access time.
        /// </summary>
        private static bool SameIdentityAndVersion(
            HandleFileInformation first,
            HandleFileInformation second)
        {
            return first.VolumeSerialNumber == second.VolumeSerialNumber &&
                first.FileIndexHigh == second.FileIndexHigh &&
                first.FileIndexLow == second.FileIndexLow &&
                first.FileSizeHigh == second.FileSizeHigh &&
                first.FileSizeLow == second.FileSizeLow &&
                first.LastWriteTimeHigh == second.LastWriteTimeHigh &&
                first.LastWriteTimeLow == second.LastWriteTimeLow &&
                first.FileAttributes == second.FileAttributes;
        }

        private static long CombineHighLow(uint high, uint low)
        {
            // The low word is unsigned and zero-extends, so high=1 and low=5 give 4294967301.
            return ((long)high << 32) | low;
        }
    }

    /// <summary>
    /// Both path-based methods go through the guarded reader and inherit its exceptions and size
    /// limit.
    /// </summary>
    public class EntropyAnalyzer
    {
        /// <summary>
        /// Returns Shannon entropy in bits per byte, from 0 for a single repeated value up to 8
        /// when all 256 values are equally frequent; for example, {0,0,1,1} gives p=0.5 twice and
        /// an entropy of 1.
        /// </summary>
        public double CalculateEntropy(byte[] data)
        {
            // Empty or null input scores 0 rather than dividing by zero.
            if (data == null || data.Length == 0) return 0;

            var frequency = new int[256];
            foreach (byte b in data)
                frequency[b]++;

            double entropy = 0;
            double totalBytes = data.Length;

            for (int i = 0; i < 256; i++)
            {
                // Skipping zero counts avoids Log(0), which is negative infinity.
                if (frequency[i] == 0) continue;
                double p = frequency[i] / totalBytes;
                entropy -= p * Math.Log(p, 2);
            }

            return entropy;
        }

        public double CalculateFileEntropy(string filePath)
        {
            var data = FileAnalysisPathGuard.ReadStableRegularFile(
                filePath,
                FileAnalysisPathGuard.MaximumContentBytes);
            return CalculateEntropy(data);
        }

        public bool IsLikelyPacked(string filePath)
        {
            double entropy = CalculateFileEntropy(filePath);
            // The threshold is 7.0 out of a maximum of 8 bits per byte.
            return entropy > 7.0; // High entropy suggests packed/encrypted
        }

        /// <summary>
        /// Calculate entropy of a specific chunk of memory
        /// </summary>
        public double CalculateChunkEntropy(byte[] data, int offset, int length)
        {
            // Invalid arguments return 0 instead of throwing.
            if (data == null || data.Length == 0 || offset < 0 || length <= 0)
                return 0;

            // Summing as long prevents overflow when offset + length exceeds int.MaxValue; the end
            // is clipped to the array, so offset 8 and length 10 on 12 bytes covers only 4 bytes.
            int safeLength = (int)Math.Min((long)offset + length, data.Length);
            int actualLength = safeLength - offset;
            // An offset at or past the end of the array leaves nothing to count.
            if (actualLength <= 0) return 0;

            var frequency = new int[256];
            for (int i = offset; i < safeLength; i++)
                frequency[data[i]]++;

            double entropy = 0;
            double totalBytes = actualLength;

            for (int i = 0; i < 256; i++)
            {
                if (frequency[i] == 0) continue;
                double p = frequency[i] / totalBytes;
                entropy -= p * Math.Log(p, 2);
            }

            return entropy;
        }

        /// <summary>
        /// Enhanced entropy analysis that distinguishes between packed and encrypted data
        /// </summary>
        public bool IsLikelyEncrypted(byte[] data)
        {
            if (data == null || data.Length == 0) return false;

            double avgEntropy = CalculateEntropy(data);
            // Only data above 7.5 bits per byte reaches the more costly uniformity test.
            if (avgEntropy <= 7.5) return false;

            // Chi-square uniformity: mean + 3 sigma for uniform random bytes (255 degrees of freedom).
            double chi = ChiSquareUniformity(data);
            const double expectedMean = 255.0;
            // Evaluates to about 255 + 3 × 22.58 ≈ 322.75; a chi-square below this counts as
            // uniform enough.
            double chiThreshold = expectedMean + 3.0 * Math.Sqrt(2.0 * expectedMean);

            return chi < chiThreshold;
        }

        /// <summary>
        /// Chi-square test for randomness (returns the chi-square value, lower = more random)
        /// </summary>
        public double ChiSquareUniformity(byte[] data)
        {
            // MaxValue means empty input can never pass a "lower than threshold" test.
            if (data == null || data.Length == 0) return double.MaxValue;

            var frequency = new int[256];
            foreach (byte b in data)
                frequency[b]++;

            // Each byte value is expected data.Length / 256 times; for 512 bytes that is 2, so a
            // value seen 4 times adds (4-2)²/2 = 2.
            double expectedFreq = data.Length / 256.0;
            double chiSquare = 0;

            for (int i = 0; i < 256; i++)
            {
                double diff = frequency[i] - expectedFreq;
                chiSquare += (diff * diff) / expectedFreq;
            }

            return chiSquare;
        }
    }
}
