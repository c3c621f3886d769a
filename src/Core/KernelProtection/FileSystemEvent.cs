using System;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// One file-system operation seen by <see cref="FileSystemFilterEngine"/>, with the rule that
    /// matched it and the action that rule asked for.
    /// </summary>
    public sealed class FileSystemEvent
    {
        public DateTime Timestamp { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public FileSystemOperation Operation { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public long Size { get; set; }
        /// <summary>
        /// The content of a small file (under 4 KB) read for telemetry, or null.
        /// </summary>
        public byte[] PartialContent { get; set; }
        public FilterAction Action { get; set; } = FilterAction.Allow;
        public string MatchedRuleId { get; set; }
        public bool Blocked { get; set; }
    }
}
