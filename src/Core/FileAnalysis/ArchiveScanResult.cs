/*
 * Data holders for an archive scan. ArchiveMember describes one entry: its name, path, compressed
 * and uncompressed sizes, encryption and executable flags, and nesting depth. ArchiveScanResult
 * collects the members with the total and executable counts, the deepest nesting seen, a zip-bomb
 * flag, threat strings and the reason a scan stopped early. Both constructors set strings to empty
 * and lists to new instances, so a fresh object has no null strings or lists.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Quarivio.Core.FileAnalysis
{
    public class ArchiveMember
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public long CompressedSize { get; set; }
        public long UncompressedSize { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsExecutable { get; set; }
        public int NestingLevel { get; set; }

        public ArchiveMember()
        {
            Name = string.Empty;
            Path = string.Empty;
        }
    }

    public class ArchiveScanResult
    {
        public List<ArchiveMember> Members { get; set; }
        public int TotalFiles { get; set; }
        public int ExecutableCount { get; set; }
        public int MaxNestingLevel { get; set; }
        public bool HasZipBomb { get; set; }
        public bool ScanIncomplete { get; set; }
        public string IncompleteReason { get; set; }
        public List<string> Threats { get; set; }

        public ArchiveScanResult()
        {
            Members = new List<ArchiveMember>();
            Threats = new List<string>();
            IncompleteReason = string.Empty;
        }
    }
}
