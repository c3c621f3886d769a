namespace Quarivio.Models
{
    /// <summary>
    /// Ordered from least to most severe, so comparisons by value rank severity.
    /// </summary>
    public enum ThreatSeverity
    {
        Informational,
        Low,
        Medium,
        High,
        Critical
    }

    public enum ThreatType
    {
        /// <summary>
        /// Unknown is the default when no type is assigned.
        /// </summary>
        Unknown,
        Virus,
        Trojan,
        Ransomware,
        Spyware,
        Adware,
        Rootkit,
        Keylogger,
        Backdoor,
        Worm,
        Script,
        ProcessDump
    }

    public enum FirewallAction
    {
        Allow,
        Block
    }

    public enum FirewallDirection
    {
        Inbound,
        Outbound,
        /// <summary>
        /// Both covers inbound and outbound in a single rule.
        /// </summary>
        Both
    }

    public enum FirewallProtocol
    {
        Any,
        TCP,
        UDP,
        ICMP
    }

    public enum DeviceProtectionStatus
    {
        Protected,
        AtRisk,
        Vulnerable,
        Offline,
        /// <summary>
        /// Unknown is last, so a default status is Protected, not Unknown.
        /// </summary>
        Unknown
    }
}
