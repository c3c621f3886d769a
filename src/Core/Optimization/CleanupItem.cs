using System;

namespace Quarivio.Core.Optimization
{
    /// <summary>
    /// One cleanable file (or the Recycle Bin of a drive) found by DiskCleaner.Scan. Size and
    /// LastModified are taken at scan time; only items with IsSelected set are deleted by Clean, which marks
    /// an item it could not delete as IsLocked with an ErrorMessage.
    /// </summary>
    public sealed class CleanupItem
    {
        public string Path { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public long Size { get; set; }
        public bool IsSelected { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsLocked { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
