using System;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// A file-system filter rule: a glob over the full path (* and ?, case-insensitive), the
    /// operations it covers (none means all) and the action taken on a match. Higher Priority
    /// rules are tried first.
    /// </summary>
    public sealed class FilterRule
    {
        public string Id { get; set; } = string.Empty;
        public string PathPattern { get; set; } = string.Empty;
        public FileSystemOperation[] Operations { get; set; } = Array.Empty<FileSystemOperation>();
        public FilterAction Action { get; set; } = FilterAction.Log;
        public int Priority { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
    }
}
