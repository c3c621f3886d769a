namespace Quarivio.Core.Vulnerability
{
    /// <summary>
    /// One IPv4 TCP or UDP endpoint from the system port tables, with its owning process and the
    /// service and risk labels PortAnalyzer gives it.
    /// </summary>
    public sealed class PortInfo
    {
        public int Port { get; set; }
        public string Protocol { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public int ProcessId { get; set; }
        public string Process { get; set; } = string.Empty;
        public string Service { get; set; } = string.Empty;
        public bool IsKnownService { get; set; }
        public bool IsSuspicious { get; set; }
        public string Description { get; set; } = string.Empty;
    }
}
