using System;

namespace Quarivio.Core.Optimization
{
    /// <summary>
    /// A registry problem found by RegistryCleaner: where it is, what it holds and whether it was fixed.
    /// </summary>
    public sealed class RegistryIssue
    {
        public string KeyPath { get; set; } = string.Empty;
        public string ValueName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public RegistryIssueType Type { get; set; }
        public string CurrentValue { get; set; } = string.Empty;
        public DateTime DetectedAt { get; set; }
        public bool IsFixed { get; set; }
    }
}
