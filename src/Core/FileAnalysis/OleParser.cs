/*
 * Data types for carving and compound-file results. EmbeddedFileInfo is what EmbeddedFileExtractor
 * returns for each hit: the type label, offset, estimated size, retained bytes, entropy, suspicion
 * flag and truncation reason. DirectoryEntry holds one directory record with its name, type byte,
 * start sector, size, and child and sibling ids. OleHeader holds header fields, a 109-entry Difat
 * array, sector counts, and validity and incompleteness markers.
 */
using System;

namespace Quarivio.Core.FileAnalysis
{
    public class EmbeddedFileInfo
    {
        public string Type { get; set; }
        public long Offset { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Holds only the retained prefix, so its length can be smaller than Size. IsTruncated and
        /// IncompleteReason explain the gap.
        /// </summary>
        public byte[] Data { get; set; }
        public double Entropy { get; set; }
        public bool IsSuspicious { get; set; }
        public bool IsTruncated { get; set; }
        public string IncompleteReason { get; set; }

        public EmbeddedFileInfo()
        {
            Type = string.Empty;
            Data = new byte[0];
            IncompleteReason = string.Empty;
        }
    }

    public class DirectoryEntry
    {
        public string Name { get; set; }
        public byte EntryType { get; set; }
        public int StartSector { get; set; }
        public long Size { get; set; }
        public int ChildId { get; set; }
        public int LeftSiblingId { get; set; }
        public int RightSiblingId { get; set; }

        public DirectoryEntry()
        {
            Name = string.Empty;
        }
    }

    public class OleHeader
    {
        public ushort SectorSize { get; set; }
        public ushort MiniSectorSize { get; set; }
        public int FatSectorCount { get; set; }
        public int DirectoryStartSector { get; set; }
        public int MiniFatStartSector { get; set; }
        public int MiniFatSectorCount { get; set; }
        public int DifatStartSector { get; set; }
        public int DifatSectorCount { get; set; }
        public int[] Difat { get; set; }
        public bool IsValid { get; set; }
        public ushort MajorVersion { get; set; }
        public int MiniStreamCutoff { get; set; }
        public int TotalSectors { get; set; }
        public bool IsIncomplete { get; set; }
        public string IncompleteReason { get; set; }

        public OleHeader()
        {
            Difat = new int[109];
            IncompleteReason = string.Empty;
        }
    }
}
