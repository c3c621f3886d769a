using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Quarivio.Core.FileAnalysis
{
    /// <summary>
    /// Scans for NTFS Alternate Data Streams using the Win32 API.
    /// Uses kernel32.dll FindFirstStreamW/FindNextStreamW to enumerate all named streams.
    /// </summary>
    public class AlternateDataStreamScanner
    {
        // Executable extensions that indicate a suspicious stream
        private static readonly HashSet<string> ExecutableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".bat", ".cmd", ".com", ".scr", ".pif",
            ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".ps1", ".psm1", ".psd1",
            ".msi", ".msp", ".mst", ".cpl", ".hta", ".inf", ".ins", ".isp", ".reg",
            ".rgs", ".sct", ".shb", ".shs"
        };

        // Magic bytes for known executable and container formats
        private static readonly byte[][] ExecutableMagicBytes = new byte[][]
        {
            new byte[] { 0x4D, 0x5A },                    // MZ (PE/DOS)
            new byte[] { 0x50, 0x4B, 0x03, 0x04 },        // PK (ZIP/JAR/APK)
            new byte[] { 0x25, 0x50, 0x44, 0x46 },        // %PDF
            new byte[] { 0x7F, 0x45, 0x4C, 0x46 },        // ELF
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0 },        // Compound File (MSI, Office older)
        };

        // Win32 structure for FindFirstStreamW
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_STREAM_DATA
        {
            /// <summary>
            /// This layout matches WIN32_FIND_STREAM_DATA: a LARGE_INTEGER size followed by a fixed
            /// WCHAR buffer of MAX_PATH + 36 = 296 characters.
            /// </summary>
            public long StreamSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
            public string StreamName;
        }

        [DllImport("kernel32.dll", EntryPoint = "FindFirstStreamW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstStreamW(
            string lpFileName,
            int InfoLevel,
            out WIN32_FIND_STREAM_DATA lpFindStreamData,
            uint dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "FindNextStreamW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextStreamW(
            IntPtr hFindStream,
            out WIN32_FIND_STREAM_DATA lpFindStreamData);

        [DllImport("kernel32.dll", EntryPoint = "FindClose")]
        private static extern bool FindClose(IntPtr hFindFile);

        private const int ERROR_HANDLE_EOF = 38;
        /// <summary>
        /// FindFirstStreamW signals failure with INVALID_HANDLE_VALUE, not zero.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Enumerates all Alternate Data Streams for a single file using the Win32 API.
        /// </summary>
        /// <param name="filePath">The file to scan.</param>
        /// <returns>List of AdsEntry representing each discovered stream.</returns>
        public List<AdsEntry> ScanFile(string filePath)
        {
            List<AdsEntry> streams = new List<AdsEntry>();

            // Directories are accepted too, because directories can carry named streams.
            if (!File.Exists(filePath) && !Directory.Exists(filePath))
                return streams;

            // InfoLevel 0 is FindStreamInfoStandard. dwFlags must be 0.
            IntPtr findHandle = FindFirstStreamW(filePath, 0, out WIN32_FIND_STREAM_DATA findData, 0);

            // This return also covers files with no streams at all, so the result is then empty,
            // not an error.
            if (findHandle == (IntPtr)INVALID_HANDLE_VALUE)
                return streams;

            try
            {
                // do/while is needed because FindFirstStreamW has already filled findData with the
                // first stream.
                do
                {
                    AdsEntry entry = ProcessStreamData(filePath, findData);
                    if (entry != null)
                        streams.Add(entry);
                }
                while (FindNextStreamW(findHandle, out findData));
            }
            finally
            {
                // The find handle is released even if ProcessStreamData throws partway through.
                FindClose(findHandle);
            }

            return streams;
        }

        /// <summary>
        /// Walks an entire directory scanning each file for ADS using the Win32 stream enumeration API.
        /// </summary>
        /// <param name="directoryPath">The root directory to scan.</param>
        /// <returns>All discovered streams across all files in the directory tree.</returns>
        public List<AdsEntry> ScanDirectory(string directoryPath)
        {
            return ScanDirectory(directoryPath, true);
        }

        /// <param name="directoryPath">The directory to scan.</param>
        /// <param name="recursive">Whether to scan subdirectories recursively.</param>
        public List<AdsEntry> ScanDirectory(string directoryPath, bool recursive)
        {
            List<AdsEntry> streams = new List<AdsEntry>();

            if (!Directory.Exists(directoryPath))
                return streams;

            // Scan the directory itself via ScanFile
            try
            {
                List<AdsEntry> dirStreams = ScanFile(directoryPath);
                streams.AddRange(dirStreams);
            }
            catch
            {
                // Skip
            }

            try
            {
                // With AllDirectories, the file list already covers the whole tree.
                SearchOption searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

                string[] files;
                try
                {
                    files = Directory.GetFiles(directoryPath, "*", searchOption);
                }
                catch
                {
                    // If the recursive listing fails, for example on one denied folder, the scan
                    // falls back to the top level only, and every nested file is dropped.
                    files = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                }

                foreach (string file in files)
                {
                    try
                    {
                        List<AdsEntry> fileStreams = ScanFile(file);
                        streams.AddRange(fileStreams);
                    }
                    catch
                    {
                        // Skip files that cannot be scanned (e.g., system files, locked files)
                    }
                }

                // Also scan subdirectories
                if (recursive)
                {
                    string[] subDirs;
                    try
                    {
                        // The directories themselves are scanned here, because GetFiles returns
                        // files only.
                        subDirs = Directory.GetDirectories(directoryPath, "*", SearchOption.AllDirectories);
                    }
                    catch
                    {
                        subDirs = Array.Empty<string>();
                    }

                    foreach (string subDir in subDirs)
                    {
                        try
                        {
                            List<AdsEntry> subDirStreams = ScanFile(subDir);
                            streams.AddRange(subDirStreams);
                        }
                        catch
                        {
                            // Skip directories that cannot be scanned
                        }
                    }
                }
            }
            catch
            {
                // Fall through to return whatever streams were collected
            }

            return streams;
        }

        /// <summary>
        /// Converts raw Win32 stream data into an AdsEntry, determining suspicion flags.
        /// </summary>
        private AdsEntry ProcessStreamData(string filePath, WIN32_FIND_STREAM_DATA findData)
        {
            // The raw name looks like ":name:$DATA". The unnamed main stream shows up as
            // "::$DATA".
            string rawStreamName = findData.StreamName;

            // Skip the default data stream
            if (string.IsNullOrEmpty(rawStreamName))
                return null;

            // The format is ":StreamName:$DATA"
            if (string.Equals(rawStreamName, "::$DATA", StringComparison.OrdinalIgnoreCase))
                return null;

            // Strip leading colon and trailing :$DATA suffix
            string streamName = rawStreamName;
            if (streamName.StartsWith(":"))
                streamName = streamName.Substring(1);
            // 6 is the length of ":$DATA". Other stream types keep their suffix.
            if (streamName.EndsWith(":$DATA"))
                streamName = streamName.Substring(0, streamName.Length - 6);

            if (string.IsNullOrEmpty(streamName))
                return null;

            AdsEntry entry = new AdsEntry
            {
                FileName = filePath,
                StreamName = streamName,
                Size = findData.StreamSize,
                IsSuspicious = false
            };

            // Get creation time if available
            try
            {
                FileInfo fi = new FileInfo(filePath);
                // This is the host file's creation time, not a time for the stream itself.
                entry.CreatedAt = fi.CreationTimeUtc;
            }
            catch
            {
                entry.CreatedAt = DateTime.UtcNow;
            }

            // Read first bytes and analyze
            if (findData.StreamSize > 0 && findData.StreamSize <= 10 * 1024 * 1024) // cap at 10MB
            {
                try
                {
                    string streamPath = filePath + ":" + streamName;
                    // At most 1024 bytes are read for the checks, whatever the stream size.
                    byte[] content = ReadStreamContent(streamPath, (int)Math.Min(findData.StreamSize, 1024));
                    if (content != null && content.Length > 0)
                    {
                        entry.FirstBytes = content;
                        entry.IsSuspicious = AnalyzeStreamContent(streamName, content, findData.StreamSize);
                    }
                }
                catch
                {
                    // Cannot read stream content; leave defaults
                }
            }
            else if (findData.StreamSize > 10 * 1024 * 1024)
            {
                // Extremely large streams are inherently suspicious for data hiding
                entry.IsSuspicious = true;
            }

            // Also flag named streams containing executable extensions
            if (HasExecutableExtension(streamName))
            {
                // An executable extension overrides a clean content result.
                entry.IsSuspicious = true;
            }

            // Known benign streams that should not be flagged
            if (string.Equals(streamName, "Zone.Identifier", StringComparison.OrdinalIgnoreCase))
            {
                // Zone.Identifier is a well-known legitimate ADS
                entry.IsSuspicious = false;
            }

            return entry;
        }

        /// <summary>
        /// Reads up to <paramref name="maxBytes"/> from an ADS path.
        /// </summary>
        private byte[] ReadStreamContent(string streamPath, int maxBytes)
        {
            try
            {
                using (FileStream fs = new FileStream(streamPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The read is capped by the real length, which can be smaller than the size
                    // the enumeration reported.
                    int toRead = (int)Math.Min(fs.Length, maxBytes);
                    byte[] buffer = new byte[toRead];
                    int bytesRead = fs.Read(buffer, 0, toRead);
                    // A short read returns a trimmed copy, so callers can rely on Length for the
                    // bytes actually read.
                    if (bytesRead < toRead)
                    {
                        byte[] trimmed = new byte[bytesRead];
                        Array.Copy(buffer, trimmed, bytesRead);
                        return trimmed;
                    }
                    return buffer;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Analyzes the first bytes of stream content for suspicious patterns:
        /// executable magic bytes, script content, or large payloads.
        /// </summary>
        private bool AnalyzeStreamContent(string streamName, byte[] content, long totalSize)
        {
            // Check for executable magic bytes
            foreach (byte[] magic in ExecutableMagicBytes)
            {
                // Content shorter than a signature cannot match it. A 1-byte read skips every
                // signature.
                if (content.Length >= magic.Length)
                {
                    bool match = true;
                    for (int i = 0; i < magic.Length; i++)
                    {
                        if (content[i] != magic[i])
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                        return true;
                }
            }

            // Check text content for script keywords
            if (content.Length >= 10)
            {
                string textSnippet;
                try
                {
                    textSnippet = Encoding.UTF8.GetString(content);
                }
                catch
                {
                    textSnippet = string.Empty;
                }

                // Script content heuristic
                string lower = textSnippet.ToLowerInvariant();
                // Matching is by substring on lowercased text, so these words anywhere in the
                // first 1024 bytes flag the stream.
                if (lower.Contains("powershell") ||
                    lower.Contains("cmd /c") ||
                    lower.Contains("wscript") ||
                    lower.Contains("cscript") ||
                    lower.Contains("invoke-expression") ||
                    lower.Contains("downloadstring") ||
                    lower.Contains("<script") ||
                    lower.Contains("createobject"))
                {
                    return true;
                }
            }

            // Large binary blobs (>1MB) in a stream are suspicious
            if (totalSize > 1 * 1024 * 1024)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether a stream name has an executable file extension.
        /// </summary>
        private bool HasExecutableExtension(string name)
        {
            // Only the last extension counts, so "a.exe.txt" is not flagged.
            string ext = Path.GetExtension(name);
            if (string.IsNullOrEmpty(ext))
                return false;
            return ExecutableExtensions.Contains(ext);
        }

        /// <summary>
        /// Scans a directory tree and returns only suspicious streams.
        /// </summary>
        public List<AdsEntry> FindSuspiciousStreams(string directoryPath)
        {
            List<AdsEntry> all = ScanDirectory(directoryPath, true);
            List<AdsEntry> suspicious = new List<AdsEntry>();
            foreach (AdsEntry entry in all)
            {
                if (entry.IsSuspicious)
                    suspicious.Add(entry);
            }
            return suspicious;
        }

        /// <summary>
        /// Quick check whether a single file has any Alternate Data Streams.
        /// </summary>
        public bool HasAlternateDataStreams(string filePath)
        {
            List<AdsEntry> streams = ScanFile(filePath);
            return streams.Count > 0;
        }

        /// <summary>
        /// Returns the total size in bytes of all ADS for a given file.
        /// </summary>
        public long GetTotalAdsSize(string filePath)
        {
            List<AdsEntry> streams = ScanFile(filePath);
            long total = 0;
            foreach (AdsEntry entry in streams)
            {
                // The sum uses the sizes from enumeration and includes streams of every size.
                total += entry.Size;
            }
            return total;
        }
    }
}
