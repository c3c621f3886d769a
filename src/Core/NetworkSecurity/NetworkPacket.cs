/*
 * Plain data holders for the network-security code: a decoded packet with TCP flag helpers and a
 * direction-independent connection key, plus records for IDS rules, alerts, anomalies, tracked
 * connections, GeoIP ranges, TLS certificates, port scans, DNS tunnelling and rate limiting. Every
 * constructor gives every reference-type property a non-null value (empty string, empty array or
 * empty list), so freshly built objects can be read without null checks, although the public
 * setters can still assign null later. Value-type members keep their language defaults unless a
 * constructor sets them. None of these types lock, so sharing one instance across threads needs
 * outside coordination.
 */
using System;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// One decoded packet. The Ethernet, IP and TCP header fields are plain settable values;
    /// nothing in this class parses RawData or checks that the fields agree with it.
    /// </summary>
    public class NetworkPacket
    {
        public byte[] RawData { get; set; }
        public DateTime Timestamp { get; set; }
        public string SourceIp { get; set; }
        public string DestIp { get; set; }
        public int SourcePort { get; set; }
        public int DestPort { get; set; }
        public string Protocol { get; set; }
        public byte[] Payload { get; set; }
        /// <summary>
        /// PayloadLength is set on its own; nothing here ties it to Payload.Length, so whoever
        /// fills the packet must keep the two consistent.
        /// </summary>
        public int PayloadLength { get; set; }
        public PacketDirection Direction { get; set; }

        public string SourceMac { get; set; }
        public string DestMac { get; set; }
        public int IpHeaderLength { get; set; }
        public int TotalLength { get; set; }
        /// <summary>
        /// TCP flags byte. The helpers below read bit 0x01 as FIN, 0x02 as SYN, 0x04 as RST, 0x08
        /// as PSH, 0x10 as ACK and 0x20 as URG; the two highest bits are never tested.
        /// </summary>
        public byte TcpFlags { get; set; }
        public uint SequenceNumber { get; set; }
        public uint AcknowledgmentNumber { get; set; }
        public ushort WindowSize { get; set; }
        public int TimeToLive { get; set; }

        public NetworkPacket()
        {
            RawData = new byte[0];
            Payload = new byte[0];
            // Timestamp starts as the UTC time of construction, not capture time, unless the
            // caller overwrites it.
            Timestamp = DateTime.UtcNow;
            SourceIp = string.Empty;
            DestIp = string.Empty;
            Protocol = string.Empty;
            SourceMac = string.Empty;
            DestMac = string.Empty;
        }

        /// <summary>
        /// IsSyn, IsSynAck and IsAck split on the ACK bit, so at most one of them is true for any
        /// byte. 0x12 (SYN+ACK) gives only IsSynAck, 0x02 gives only IsSyn, and 0x18 (PSH+ACK)
        /// still counts as IsAck because the other bits are ignored.
        /// </summary>
        public bool IsSyn { get { return (TcpFlags & 0x02) != 0 && (TcpFlags & 0x10) == 0; } }
        public bool IsSynAck { get { return (TcpFlags & 0x02) != 0 && (TcpFlags & 0x10) != 0; } }
        public bool IsAck { get { return (TcpFlags & 0x10) != 0 && (TcpFlags & 0x02) == 0; } }
        /// <summary>
        /// FIN, RST, PSH and URG are tested on their own bits, so they can be true alongside each
        /// other and alongside any of the three helpers above.
        /// </summary>
        public bool IsFin { get { return (TcpFlags & 0x01) != 0; } }
        public bool IsRst { get { return (TcpFlags & 0x04) != 0; } }
        public bool IsPush { get { return (TcpFlags & 0x08) != 0; } }
        public bool IsUrg { get { return (TcpFlags & 0x20) != 0; } }

        public string ConnectionKey
        {
            get
            {
                int srcPort = SourcePort;
                int dstPort = DestPort;
                string srcIp = SourceIp;
                string dstIp = DestIp;

                if (string.Compare(srcIp, dstIp, StringComparison.Ordinal) < 0)
                    return string.Format("{0}:{1}-{2}:{3}", srcIp, srcPort, dstIp, dstPort);
                else if (string.Compare(srcIp, dstIp, StringComparison.Ordinal) > 0)
                    return string.Format("{0}:{1}-{2}:{3}", dstIp, dstPort, srcIp, srcPort);
                else if (srcPort < dstPort)
                    return string.Format("{0}:{1}-{2}:{3}", srcIp, srcPort, dstIp, dstPort);
                else
                    return string.Format("{0}:{1}-{2}:{3}", dstIp, dstPort, srcIp, srcPort);
            }
        }
    }

    /// <summary>
    /// Rule definition. The constructor sets the protocol, address, port and flow-direction fields
    /// to the literal "any", sets the match fields to empty, and enables the rule. Depth and Offset
    /// start at 0 and Nocase starts false.
    /// </summary>
    public class IdsRule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Pattern { get; set; }
        public IdsAction Action { get; set; }
        public string Protocol { get; set; }
        public string SourceIp { get; set; }
        public string DestIp { get; set; }
        public string SourcePort { get; set; }
        public string DestPort { get; set; }
        public IdsRuleSeverity Severity { get; set; }
        public System.Collections.Generic.List<string> References { get; set; }
        public bool IsEnabled { get; set; }

        public string ContentMatch { get; set; }
        public string RegexMatch { get; set; }
        public byte[] ByteMatch { get; set; }
        public int Depth { get; set; }
        public int Offset { get; set; }
        public bool Nocase { get; set; }
        public string FlowDirection { get; set; }

        public IdsRule()
        {
            Id = string.Empty;
            Name = string.Empty;
            Description = string.Empty;
            Pattern = string.Empty;
            Protocol = "any";
            SourceIp = "any";
            DestIp = "any";
            SourcePort = "any";
            DestPort = "any";
            References = new System.Collections.Generic.List<string>();
            IsEnabled = true;
            ContentMatch = string.Empty;
            RegexMatch = string.Empty;
            ByteMatch = new byte[0];
            FlowDirection = "any";
        }
    }

    /// <summary>
    /// Alert raised for a rule hit. AlertCount starts at 1, so a new alert counts itself once;
    /// MatchedData starts empty and Timestamp holds the UTC construction time.
    /// </summary>
    public class IntrusionAlert
    {
        public string RuleId { get; set; }
        public string RuleName { get; set; }
        public string Description { get; set; }
        public DateTime Timestamp { get; set; }
        public string SourceIp { get; set; }
        public string DestIp { get; set; }
        public int SourcePort { get; set; }
        public int DestPort { get; set; }
        public string Protocol { get; set; }
        public IdsRuleSeverity Severity { get; set; }
        public byte[] MatchedData { get; set; }
        public string Category { get; set; }
        public int AlertCount { get; set; }

        public IntrusionAlert()
        {
            RuleId = string.Empty;
            RuleName = string.Empty;
            Description = string.Empty;
            Timestamp = DateTime.UtcNow;
            SourceIp = string.Empty;
            DestIp = string.Empty;
            Protocol = string.Empty;
            MatchedData = new byte[0];
            Category = string.Empty;
            AlertCount = 1;
        }
    }

    /// <summary>
    /// Anomaly record. The expected, actual, deviation, z-score and confidence values all start at
    /// 0, and Type holds the enum's default value until it is set.
    /// </summary>
    public class NetworkAnomaly
    {
        public string MetricName { get; set; }
        public string Description { get; set; }
        public double ExpectedValue { get; set; }
        public double ActualValue { get; set; }
        public double Deviation { get; set; }
        public DateTime Timestamp { get; set; }
        public AnomalyType Type { get; set; }
        public double ZScore { get; set; }
        public double Confidence { get; set; }

        public NetworkAnomaly()
        {
            MetricName = string.Empty;
            Description = string.Empty;
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Per-connection tracking state. It starts in State New, with StartTime and LastActivity both
    /// set to the time of construction and all byte, packet, sequence and retransmission counters
    /// at zero.
    /// </summary>
    public class ConnectionRecord
    {
        public string SourceIp { get; set; }
        public string DestIp { get; set; }
        public int SourcePort { get; set; }
        public int DestPort { get; set; }
        public string Protocol { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime LastActivity { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        public int PacketCount { get; set; }
        public ConnectionState State { get; set; }
        public uint LastSequenceSent { get; set; }
        public uint LastSequenceReceived { get; set; }
        public uint LastAckSent { get; set; }
        public uint LastAckReceived { get; set; }
        public int RetransmissionCount { get; set; }
        /// <summary>
        /// Starts as an empty list; the constructor adds no segments.
        /// </summary>
        public System.Collections.Generic.List<byte[]> ReassembledPayload { get; set; }

        public ConnectionRecord()
        {
            SourceIp = string.Empty;
            DestIp = string.Empty;
            Protocol = string.Empty;
            StartTime = DateTime.UtcNow;
            LastActivity = DateTime.UtcNow;
            State = ConnectionState.New;
            ReassembledPayload = new System.Collections.Generic.List<byte[]>();
        }

        public string Key
        {
            get
            {
                return string.Format("{0}:{1}-{2}:{3}-{4}",
                    SourceIp, SourcePort, DestIp, DestPort, Protocol);
            }
        }
    }

    /// <summary>
    /// An address range with location data. The uint bounds are separate properties, are not
    /// derived from the StartIp and EndIp strings here, and start at 0; a uint is wide enough to
    /// hold any 32-bit IPv4 address.
    /// </summary>
    public class GeoIpEntry
    {
        public string StartIp { get; set; }
        public string EndIp { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string City { get; set; }
        public uint StartIpNum { get; set; }
        public uint EndIpNum { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool IsBlocked { get; set; }

        public GeoIpEntry()
        {
            StartIp = string.Empty;
            EndIp = string.Empty;
            CountryCode = string.Empty;
            CountryName = string.Empty;
            City = string.Empty;
        }
    }

    /// <summary>
    /// Certificate summary. The validity, self-signed, expiry and revocation flags all start false,
    /// KeySize starts at 0, and NotBefore and NotAfter start at DateTime.MinValue until they are
    /// filled in.
    /// </summary>
    public class TlsCertInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string SerialNumber { get; set; }
        public string Thumbprint { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public int KeySize { get; set; }
        public bool IsValid { get; set; }
        public bool IsSelfSigned { get; set; }
        public bool IsExpired { get; set; }
        public bool IsRevoked { get; set; }
        public System.Collections.Generic.List<string> SubjectAlternativeNames { get; set; }
        public string SignatureAlgorithm { get; set; }
        public string PublicKeyAlgorithm { get; set; }
        public byte[] RawData { get; set; }

        public TlsCertInfo()
        {
            Subject = string.Empty;
            Issuer = string.Empty;
            SerialNumber = string.Empty;
            Thumbprint = string.Empty;
            SubjectAlternativeNames = new System.Collections.Generic.List<string>();
            SignatureAlgorithm = string.Empty;
            PublicKeyAlgorithm = string.Empty;
            RawData = new byte[0];
        }
    }

    /// <summary>
    /// Port-scan summary. PortCount is a separate value from ScannedPorts.Count, TargetIp and
    /// TargetIps are kept independently, Type starts as Unknown, and StartTime and EndTime are both
    /// set at construction.
    /// </summary>
    public class PortScanEvent
    {
        public string SourceIp { get; set; }
        public System.Collections.Generic.List<int> ScannedPorts { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public ScanType Type { get; set; }
        public int PortCount { get; set; }
        public string TargetIp { get; set; }
        public System.Collections.Generic.List<string> TargetIps { get; set; }

        public PortScanEvent()
        {
            SourceIp = string.Empty;
            ScannedPorts = new System.Collections.Generic.List<int>();
            StartTime = DateTime.UtcNow;
            EndTime = DateTime.UtcNow;
            Type = ScanType.Unknown;
            TargetIp = string.Empty;
            TargetIps = new System.Collections.Generic.List<string>();
        }
    }

    /// <summary>
    /// DNS tunnelling finding. Entropy, Score, EntropyThreshold and the depth, length and count
    /// fields all start at 0; DetectedAt holds the UTC construction time.
    /// </summary>
    public class DnsTunnelAlert
    {
        public string Domain { get; set; }
        public double Entropy { get; set; }
        public int SubdomainDepth { get; set; }
        public int QueryLength { get; set; }
        public int QueryCount { get; set; }
        public double Score { get; set; }
        public DateTime DetectedAt { get; set; }
        public string RecordType { get; set; }
        public double EntropyThreshold { get; set; }
        public string Reason { get; set; }

        public DnsTunnelAlert()
        {
            Domain = string.Empty;
            DetectedAt = DateTime.UtcNow;
            RecordType = string.Empty;
            Reason = string.Empty;
        }
    }

    /// <summary>
    /// Per-source rate-limit window. All counters start at 0 and IsThrottled starts false;
    /// WindowStart and LastSeen are both set at construction.
    /// </summary>
    public class RateLimitEntry
    {
        public string SourceIp { get; set; }
        public int ConnectionCount { get; set; }
        public DateTime WindowStart { get; set; }
        public bool IsThrottled { get; set; }
        public int DroppedConnections { get; set; }
        public int AllowedConnections { get; set; }
        public DateTime LastSeen { get; set; }

        public RateLimitEntry()
        {
            SourceIp = string.Empty;
            WindowStart = DateTime.UtcNow;
            LastSeen = DateTime.UtcNow;
        }
    }
}
