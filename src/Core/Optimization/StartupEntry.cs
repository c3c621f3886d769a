using System;

namespace Quarivio.Core.Optimization
{
    /// <summary>
    /// A program that starts with Windows (Run key, startup folder, scheduled task or service),
    /// with the file details and risk notes StartupManager adds to it.
    /// </summary>
    public sealed class StartupEntry
    {
        public string Name { get; set; } = string.Empty;
        public string CommandLine { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string OriginalLocation { get; set; } = string.Empty;
        public string RegistryValueName { get; set; } = string.Empty;
        public StartupType Type { get; set; }
        public bool IsEnabled { get; set; }
        public string Publisher { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public DateTime Modified { get; set; }
        public bool IsSystemComponent { get; set; }
        public double BootImpactScore { get; set; }
        public bool IsSuspicious { get; set; }
        public string SuspiciousReason { get; set; } = string.Empty;
    }
}
