using System;

namespace Quarivio.Core.Optimization
{
    /// <summary>
    /// One cleanable file (or the Recycle Bin of a drive) found by DiskCleaner.Scan. Size and
    /// LastModified are taken at scan time; only items with IsSelected set are deleted by Clean.
    /// </summary>
    public sealed class CleanupItem
    {
        public string Path { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public long Size { get; set; }
        public bool IsSelected { get; set; }
        public DateTime LastModified { get; set; }
    }
}
