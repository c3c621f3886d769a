/*
 * Record of one named stream belonging to a file: its size, creation time, first bytes and a
 * suspicion flag. The constructor starts both name strings empty rather than null.
 */
using System;

namespace Quarivio.Core.FileAnalysis
{
    public class AdsEntry
    {
        public string FileName { get; set; }
        public string StreamName { get; set; }
        public long Size { get; set; }
        public DateTime CreatedAt { get; set; }
        public byte[] FirstBytes { get; set; }
        public bool IsSuspicious { get; set; }

        public AdsEntry()
        {
            FileName = string.Empty;
            StreamName = string.Empty;
        }
    }
}
