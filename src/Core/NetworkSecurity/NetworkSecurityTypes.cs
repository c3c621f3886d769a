/*
 * Enumerations for network monitoring: anomalies, connection states, scan types, packet direction,
 * and IDS rule actions and severities.
 */
namespace Quarivio.Core.NetworkSecurity;

public enum AnomalyType
{
    PacketRate,
    ByteRate,
    ConnectionRate,
    ProtocolDistribution,
    PortDistribution,
    PayloadSize,
}

public enum ConnectionState
{
    New,
    Established,
    Closing,
    Closed,
    Suspicious,
}

public enum IdsAction
{
    Alert,
    Drop,
    Log,
}

/// <summary>
/// Same members in the same order as the forensics EventSeverity, so values 0 to 4 match between
/// the two.
/// </summary>
public enum IdsRuleSeverity
{
    Info,
    Low,
    Medium,
    High,
    Critical,
}

public enum PacketDirection
{
    Inbound,
    Outbound,
}

public enum ScanType
{
    SynScan,
    ConnectScan,
    FinScan,
    XmasScan,
    NullScan,
    UdpScan,
    Unknown,
}
