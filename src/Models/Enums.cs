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
        ProcessDump,
        Exploit,
        /// <summary>
        /// Generic is malware of no named family, unlike Unknown, which means no type was assigned.
        /// </summary>
        Generic,
        PUP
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
        /// No Quarivio answered on the device.
        /// </summary>
        Unprotected,
        /// <summary>
        /// The device proved Quarivio earlier, but its session is closed.
        /// </summary>
        Disconnected,
        /// <summary>
        /// A connection to the device's Quarivio was attempted and failed.
        /// </summary>
        Error,
        /// <summary>
        /// Unknown is last, so a default status is Protected, not Unknown.
        /// </summary>
        Unknown
    }
}
