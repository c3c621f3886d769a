/*
 * Parses raw Ethernet frames carrying IPv4 and checks their TCP, UDP or ICMP payloads against a
 * fixed list of signatures, returning intrusion alerts. InspectPacket drives each call:
 * ParsePacket decodes the headers, UpdateConnectionState and AddToReassemblyBuffer record TCP
 * state and payload segments, and three passes over the signature list then produce alerts. The
 * passes test TCP flags, the single payload, and the buffered stream. A connection table and a
 * reassembly buffer persist between calls and are shared by the query and cleanup methods. The
 * constructor loads every signature before any packet is inspected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// Deep packet inspection engine for network traffic analysis.
    /// </summary>
    public class DeepPacketInspector
    {
        /// <summary>
        /// Keyed by "srcIp:srcPort-dstIp:dstPort-TCP" in the direction of the packet that opened
        /// the connection; lookups try that key and then the reversed one.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConnectionRecord> _connectionTable;
        /// <summary>
        /// Keyed by packet.ConnectionKey; each list holds at most 1000 segments ordered by sequence
        /// number and is locked on itself whenever it is read or changed.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<TcpSegment>> _reassemblyBuffer;
        /// <summary>
        /// Filled once by LoadBuiltInSignatures; each pass in InspectPacket walks it in insertion
        /// order, so alerts come out in that order.
        /// </summary>
        private readonly List<DpiSignature> _signatures;
        private readonly object _lock = new object();
        /// <summary>
        /// Bumped with plain ++ inside InspectPacket; packets that fail parsing are never counted.
        /// </summary>
        private long _totalPacketsInspected;
        private long _totalAlertsGenerated;
        private long _totalBytesInspected;

        /// <summary>
        /// Read-only views of the running totals; nothing resets them.
        /// </summary>
        public long TotalPacketsInspected => _totalPacketsInspected;
        public long TotalAlertsGenerated => _totalAlertsGenerated;
        public long TotalBytesInspected => _totalBytesInspected;

        /// <summary>
        /// Both dictionaries start empty; the signature list must be populated here because
        /// InspectPacket never loads it.
        /// </summary>
        public DeepPacketInspector()
        {
            _connectionTable = new ConcurrentDictionary<string, ConnectionRecord>();
            _reassemblyBuffer = new ConcurrentDictionary<string, List<TcpSegment>>();
            _signatures = new List<DpiSignature>();
            LoadBuiltInSignatures();
        }

        /// <summary>
        /// Parses raw packet bytes into a NetworkPacket object.
        /// </summary>
        /// <param name="rawData">Raw packet data</param>
        /// <returns>Parsed NetworkPacket or null if parsing fails</returns>
        public NetworkPacket ParsePacket(byte[] rawData)
        {
            // Returning null is reserved for input shorter than an Ethernet header; every longer
            // frame yields a packet, even if only the MAC fields get filled.
            if (rawData == null || rawData.Length < 14) return null; // Ethernet header size

            // The parsed packet keeps a reference to the caller's buffer and is stamped with the
            // parse time, not a capture time.
            var packet = new NetworkPacket();
            packet.RawData = rawData;
            packet.Timestamp = DateTime.UtcNow;

            // Ethernet header parsing (14 bytes: 6 dst MAC, 6 src MAC, 2 EtherType)
            packet.DestMac = FormatMac(rawData, 0);
            packet.SourceMac = FormatMac(rawData, 6);
            // EtherType is big-endian in bytes 12-13; any value other than 0x0800 returns the
            // packet with only MACs and timestamp set.
            ushort etherType = (ushort)((rawData[12] << 8) | rawData[13]);

            // Only process IPv4 (0x0800)
            if (etherType != 0x0800)
                return packet;

            // IP header parsing
            if (rawData.Length < 34) return packet; // Min Ethernet + IP header

            // Reaching here means the frame has at least 34 bytes, so the fixed 20-byte IPv4
            // fields at offsets 14 to 33 can be indexed.
            int ipStart = 14;
            // IHL is the low nibble counted in 32-bit words, so a first byte of 0x45 gives 5 * 4 =
            // 20 bytes and a transport header starting at offset 34.
            int ipHeaderLength = (rawData[ipStart] & 0x0F) * 4;
            packet.IpHeaderLength = ipHeaderLength;

            // Options announced by IHL but missing from the buffer stop parsing, leaving Protocol
            // and the ports unset.
            if (rawData.Length < ipStart + ipHeaderLength) return packet;

            // TotalLength is stored but payload sizes below are taken from the buffer length, not
            // from this field.
            packet.TotalLength = (rawData[ipStart + 2] << 8) | rawData[ipStart + 3];
            packet.TimeToLive = rawData[ipStart + 8];

            // The protocol number picks the switch branch; the addresses are rendered as dotted
            // decimal from bytes 12-19 of the IP header.
            byte protocol = rawData[ipStart + 9];
            packet.SourceIp = $"{rawData[ipStart + 12]}.{rawData[ipStart + 13]}.{rawData[ipStart + 14]}.{rawData[ipStart + 15]}";
            packet.DestIp = $"{rawData[ipStart + 16]}.{rawData[ipStart + 17]}.{rawData[ipStart + 18]}.{rawData[ipStart + 19]}";

            // Every transport parse below starts after the IP options, not at a fixed offset 34.
            int transportStart = ipStart + ipHeaderLength;

            switch (protocol)
            {
                case 6: // TCP
                    packet.Protocol = "TCP";
                    // The fixed 20-byte TCP header must be present, otherwise Protocol is "TCP"
                    // but ports, sequence numbers and payload stay unset.
                    if (rawData.Length >= transportStart + 20)
                    {
                        packet.SourcePort = (rawData[transportStart] << 8) | rawData[transportStart + 1];
                        packet.DestPort = (rawData[transportStart + 2] << 8) | rawData[transportStart + 3];
                        // Sequence and acknowledgment numbers are assembled big-endian into uint
                        // so values above 2^31 stay positive for the sorting done in the
                        // reassembly buffer.
                        packet.SequenceNumber = (uint)((rawData[transportStart + 4] << 24) |
                            (rawData[transportStart + 5] << 16) | (rawData[transportStart + 6] << 8) | rawData[transportStart + 7]);
                        packet.AcknowledgmentNumber = (uint)((rawData[transportStart + 8] << 24) |
                            (rawData[transportStart + 9] << 16) | (rawData[transportStart + 10] << 8) | rawData[transportStart + 11]);

                        // Data offset is the high nibble times 4; a byte of 0x80 gives a 32-byte
                        // header, i.e. 12 bytes of options skipped before the payload.
                        int tcpHeaderLength = ((rawData[transportStart + 12] >> 4) & 0x0F) * 4;
                        // The whole flags byte is kept, and the flag signatures in InspectPacket
                        // compare it for exact equality.
                        packet.TcpFlags = rawData[transportStart + 13];
                        packet.WindowSize = (ushort)((rawData[transportStart + 14] << 8) | rawData[transportStart + 15]);

                        // Payload
                        int payloadStart = transportStart + tcpHeaderLength;
                        // When the header covers the whole buffer, Payload stays null, which later
                        // skips the payload and reassembly passes.
                        if (payloadStart < rawData.Length)
                        {
                            // Payload runs to the end of the buffer, so any trailing bytes after
                            // the IP datagram are included.
                            int payloadLength = rawData.Length - payloadStart;
                            packet.Payload = new byte[payloadLength];
                            Array.Copy(rawData, payloadStart, packet.Payload, 0, payloadLength);
                            packet.PayloadLength = payloadLength;
                        }
                    }
                    break;

                case 17: // UDP
                    packet.Protocol = "UDP";
                    // UDP needs only its 8-byte header to be present before ports and length are
                    // read.
                    if (rawData.Length >= transportStart + 8)
                    {
                        packet.SourcePort = (rawData[transportStart] << 8) | rawData[transportStart + 1];
                        packet.DestPort = (rawData[transportStart + 2] << 8) | rawData[transportStart + 3];
                        // The UDP length field counts the 8-byte header plus data and is used to
                        // clip the payload.
                        int udpLength = (rawData[transportStart + 4] << 8) | rawData[transportStart + 5];

                        int payloadStart = transportStart + 8;
                        if (payloadStart < rawData.Length)
                        {
                            // The payload is the smaller of the bytes left in the buffer and
                            // udpLength - 8; for example 30 bytes left with udpLength 20 gives 12
                            // bytes.
                            int payloadLength = Math.Min(rawData.Length - payloadStart, udpLength - 8);
                            // A UDP length field below 9 makes the computed length zero or
                            // negative, and then no payload is set.
                            if (payloadLength > 0)
                            {
                                packet.Payload = new byte[payloadLength];
                                Array.Copy(rawData, payloadStart, packet.Payload, 0, payloadLength);
                                packet.PayloadLength = payloadLength;
                            }
                        }
                    }
                    break;

                case 1: // ICMP
                    packet.Protocol = "ICMP";
                    // No ICMP header is parsed; the payload starts at the ICMP type byte, so
                    // signatures see the ICMP header bytes too.
                    int icmpStart = transportStart;
                    if (icmpStart < rawData.Length)
                    {
                        int payloadLength = rawData.Length - icmpStart;
                        packet.Payload = new byte[payloadLength];
                        Array.Copy(rawData, icmpStart, packet.Payload, 0, payloadLength);
                        packet.PayloadLength = payloadLength;
                    }
                    break;

                default:
                    // Unhandled protocols get a label like "PROTO_47" and no ports or payload, so
                    // only the "any" payload signatures could apply and they are skipped for lack
                    // of payload.
                    packet.Protocol = $"PROTO_{protocol}";
                    break;
            }

            return packet;
        }

        /// <summary>
        /// Inspects a network packet against DPI signatures and returns any triggered alerts.
        /// </summary>
        /// <param name="rawData">Raw packet data to inspect</param>
        /// <returns>List of intrusion alerts generated</returns>
        public List<IntrusionAlert> InspectPacket(byte[] rawData)
        {
            // An empty list, never null, is returned for unparseable input so callers can iterate
            // without checks.
            var alerts = new List<IntrusionAlert>();
            var packet = ParsePacket(rawData);

            if (packet == null)
                return alerts;

            // Counters cover every parsed frame, including non-IPv4 ones that carry no IP fields.
            _totalPacketsInspected++;
            _totalBytesInspected += rawData.Length;

            // Update connection state
            if (packet.Protocol == "TCP")
            {
                // State must be updated and the segment buffered before the reassembly pass below,
                // because that pass reads back the buffer including this packet.
                UpdateConnectionState(packet);
                AddToReassemblyBuffer(packet);
            }

            // Inspect TCP header flag signatures
            if (packet.Protocol == "TCP")
            {
                // Only signatures with TcpFlagsMatch set take part here; their content fields are
                // empty, so the payload pass below cannot match them a second time.
                foreach (var sig in _signatures)
                {
                    if (!sig.IsEnabled || !sig.TcpFlagsMatch.HasValue) continue;
                    // Exact byte equality means a probe with any extra flag bit set does not match
                    // a single-flag pattern.
                    if (packet.TcpFlags == sig.TcpFlagsMatch.Value)
                    {
                        alerts.Add(new IntrusionAlert
                        {
                            RuleId = sig.Id,
                            RuleName = sig.Name,
                            Description = sig.Description,
                            Timestamp = DateTime.UtcNow,
                            SourceIp = packet.SourceIp,
                            DestIp = packet.DestIp,
                            SourcePort = packet.SourcePort,
                            DestPort = packet.DestPort,
                            Protocol = packet.Protocol,
                            Severity = sig.Severity,
                            MatchedData = packet.Payload,
                            Category = sig.Category
                        });
                        _totalAlertsGenerated++;
                    }
                }
            }

            // Inspect against DPI signatures
            if (packet.Payload != null && packet.Payload.Length > 0)
            {
                // This pass applies to any protocol with a non-empty payload; the signature's
                // Protocol filters it, with "any" matching every packet.
                foreach (var sig in _signatures)
                {
                    if (!sig.IsEnabled) continue;
                    // Protocol names are compared case-insensitively against "TCP", "UDP", "ICMP"
                    // or "PROTO_n" as set by ParsePacket.
                    if (sig.Protocol != "any" && !sig.Protocol.Equals(packet.Protocol, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each signature is tested by exactly one method: ContentBytes wins over
                    // ContentString, which wins over RegexPattern.
                    bool matched = false;

                    // Check content bytes
                    if (sig.ContentBytes != null && sig.ContentBytes.Length > 0)
                    {
                        // Only the first occurrence is found, so Depth and Offset are applied to
                        // that one index and later occurrences are not tried.
                        int idx = BoyerMooreHorspoolSearch(packet.Payload, sig.ContentBytes);
                        // The first match index must be no greater than Depth and no less than
                        // Offset when those are set; with Depth 64 a match at index 64 passes and
                        // one at 65 skips the signature.
                        if (idx >= 0)
                        {
                            // Check depth
                            if (sig.Depth > 0 && idx > sig.Depth) continue;
                            // Check offset
                            if (sig.Offset > 0 && idx < sig.Offset) continue;
                            matched = true;
                        }
                    }
                    // Check content string
                    else if (!string.IsNullOrEmpty(sig.ContentString))
                    {
                        // Encoding.ASCII turns every byte above 0x7F into '?', so string
                        // signatures only see 7-bit text faithfully; Depth and Offset are not
                        // applied on this path.
                        string payloadStr = Encoding.ASCII.GetString(packet.Payload);
                        // Case-insensitive matching lowercases both sides with invariant culture
                        // rather than using a comparison option.
                        if (sig.Nocase)
                            matched = payloadStr.ToLowerInvariant().Contains(sig.ContentString.ToLowerInvariant());
                        else
                            matched = payloadStr.Contains(sig.ContentString);
                    }
                    // Check regex
                    else if (!string.IsNullOrEmpty(sig.RegexPattern))
                    {
                        // The regex runs on the same ASCII-decoded text as the string path.
                        string payloadStr = Encoding.ASCII.GetString(packet.Payload);
                        // Any exception while building or running the regex is swallowed, leaving
                        // matched false for that signature.
                        try
                        {
                            // A new Regex object is built for every signature on every packet that
                            // reaches this line.
                            var regex = new Regex(sig.RegexPattern, RegexOptions.Compiled | (sig.Nocase ? RegexOptions.IgnoreCase : RegexOptions.None));
                            matched = regex.IsMatch(payloadStr);
                        }
                        catch { }
                    }

                    // Alerts carry the whole payload as MatchedData, not only the matched bytes.
                    if (matched)
                    {
                        var alert = new IntrusionAlert
                        {
                            RuleId = sig.Id,
                            RuleName = sig.Name,
                            Description = sig.Description,
                            Timestamp = DateTime.UtcNow,
                            SourceIp = packet.SourceIp,
                            DestIp = packet.DestIp,
                            SourcePort = packet.SourcePort,
                            DestPort = packet.DestPort,
                            Protocol = packet.Protocol,
                            Severity = sig.Severity,
                            MatchedData = packet.Payload,
                            Category = sig.Category
                        };
                        alerts.Add(alert);
                        _totalAlertsGenerated++;
                    }
                }
            }

            // Check reassembled stream
            var reassembled = GetReassembledPayload(packet);
            // The stream is only checked when it holds more than this packet's own payload, i.e.
            // at least one earlier segment contributes.
            if (reassembled != null && reassembled.Length > packet.PayloadLength)
            {
                foreach (var sig in _signatures)
                {
                    // Only signatures flagged RequiresReassembly run on the stream, and only
                    // through ContentBytes; Protocol, Depth and Offset are not checked here.
                    if (!sig.IsEnabled || !sig.RequiresReassembly) continue;
                    if (sig.ContentBytes != null && sig.ContentBytes.Length > 0)
                    {
                        // A pattern split across segments can match here even when no single
                        // payload contained it; a pattern inside one payload can alert in both
                        // passes.
                        int idx = BoyerMooreHorspoolSearch(reassembled, sig.ContentBytes);
                        if (idx >= 0)
                        {
                            var alert = new IntrusionAlert
                            {
                                RuleId = sig.Id,
                                RuleName = sig.Name,
                                Description = sig.Description + " (reassembled stream)",
                                Timestamp = DateTime.UtcNow,
                                SourceIp = packet.SourceIp,
                                DestIp = packet.DestIp,
                                SourcePort = packet.SourcePort,
                                DestPort = packet.DestPort,
                                Protocol = packet.Protocol,
                                Severity = sig.Severity,
                                MatchedData = reassembled,
                                Category = sig.Category
                            };
                            alerts.Add(alert);
                            _totalAlertsGenerated++;
                        }
                    }
                }
            }

            // The list may hold several alerts for one packet, one per matching signature per
            // pass.
            return alerts;
        }

        /// <summary>
        /// Gets the connection record for a specific connection.
        /// </summary>
        public ConnectionRecord GetConnection(string srcIp, int srcPort, string dstIp, int dstPort)
        {
            // Keys are built the same way as in UpdateConnectionState, so either endpoint order
            // finds the record.
            var key = $"{srcIp}:{srcPort}-{dstIp}:{dstPort}-TCP";
            var reverseKey = $"{dstIp}:{dstPort}-{srcIp}:{srcPort}-TCP";

            // The forward key is tried first, so a caller passing the responder as source still
            // gets the record through the reverse key.
            if (_connectionTable.TryGetValue(key, out var record))
                return record;
            if (_connectionTable.TryGetValue(reverseKey, out record))
                return record;
            return null;
        }

        /// <summary>
        /// Gets all active connections.
        /// </summary>
        public IReadOnlyDictionary<string, ConnectionRecord> GetAllConnections()
        {
            // Copies the table into a new dictionary so later additions or removals do not show
            // through the returned view.
            return new Dictionary<string, ConnectionRecord>(_connectionTable);
        }

        /// <summary>
        /// Cleans up stale connections older than the specified timeout.
        /// </summary>
        public void CleanupStaleConnections(TimeSpan timeout)
        {
            // A record is stale when its LastActivity is earlier than now minus timeout; with a
            // 5-minute timeout, anything idle longer than 5 minutes goes.
            var cutoff = DateTime.UtcNow - timeout;
            // Keys are collected into a list first so removal does not happen while the concurrent
            // dictionary is being enumerated.
            var staleKeys = _connectionTable
                .Where(kvp => kvp.Value.LastActivity < cutoff)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in staleKeys)
            {
                // The same key is removed from both dictionaries; buffer entries stored under a
                // different key are left in place.
                _connectionTable.TryRemove(key, out _);
                _reassemblyBuffer.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Tracks a simple TCP lifecycle from packet flags; the first matching branch wins, so a
        /// packet whose IsAck is true never reaches the FIN or RST branches.
        /// </summary>
        private void UpdateConnectionState(NetworkPacket packet)
        {
            // Forward key is this packet's direction; reverse key is the opposite direction, used
            // to find records opened by the other side.
            var key = $"{packet.SourceIp}:{packet.SourcePort}-{packet.DestIp}:{packet.DestPort}-TCP";
            var reverseKey = $"{packet.DestIp}:{packet.DestPort}-{packet.SourceIp}:{packet.SourcePort}-TCP";

            // A plain SYN creates a record under the forward key, replacing any existing record
            // for the same four-tuple.
            if (packet.IsSyn && !packet.IsSynAck)
            {
                // New connection initiation
                var conn = new ConnectionRecord
                {
                    SourceIp = packet.SourceIp,
                    DestIp = packet.DestIp,
                    SourcePort = packet.SourcePort,
                    DestPort = packet.DestPort,
                    Protocol = "TCP",
                    StartTime = DateTime.UtcNow,
                    LastActivity = DateTime.UtcNow,
                    State = ConnectionState.New,
                    LastSequenceSent = packet.SequenceNumber
                };
                // The update delegate returns the new record, so a repeated SYN resets counters
                // and state.
                _connectionTable.AddOrUpdate(key, conn, (k, v) => conn);
            }
            else if (packet.IsSynAck)
            {
                // A SYN-ACK comes from the responder, so its record sits under the reversed key;
                // without a prior SYN nothing is created.
                if (_connectionTable.TryGetValue(reverseKey, out var conn))
                {
                    // The state stays New until an ACK arrives; the responder's initial sequence
                    // number is stored as received.
                    conn.State = ConnectionState.New;
                    conn.LastSequenceReceived = packet.SequenceNumber;
                    conn.LastAckReceived = packet.AcknowledgmentNumber;
                    conn.LastActivity = DateTime.UtcNow;
                    conn.PacketCount++;
                }
            }
            else if (packet.IsAck)
            {
                // ACK of established connection
                if (_connectionTable.TryGetValue(key, out var conn))
                {
                    // The first ACK in either direction moves New to Established; bytes are
                    // counted as sent or received depending on which key matched.
                    if (conn.State == ConnectionState.New)
                        conn.State = ConnectionState.Established;
                    conn.LastAckSent = packet.AcknowledgmentNumber;
                    conn.LastActivity = DateTime.UtcNow;
                    conn.PacketCount++;
                    conn.BytesSent += packet.PayloadLength;
                }
                else if (_connectionTable.TryGetValue(reverseKey, out conn))
                {
                    // Matching the reverse key means the packet flows from responder to initiator,
                    // so its payload counts as received.
                    if (conn.State == ConnectionState.New)
                        conn.State = ConnectionState.Established;
                    conn.LastAckReceived = packet.AcknowledgmentNumber;
                    conn.LastActivity = DateTime.UtcNow;
                    conn.PacketCount++;
                    conn.BytesReceived += packet.PayloadLength;
                }
            }
            else if (packet.IsFin)
            {
                // A FIN from the initiator side sets Closing without checking the prior state.
                if (_connectionTable.TryGetValue(key, out var conn))
                {
                    conn.State = ConnectionState.Closing;
                    conn.LastActivity = DateTime.UtcNow;
                    conn.PacketCount++;
                }
                else if (_connectionTable.TryGetValue(reverseKey, out conn))
                {
                    // A FIN from the responder closes the record only if the other side already
                    // sent one; otherwise it marks Closing.
                    if (conn.State == ConnectionState.Closing)
                        conn.State = ConnectionState.Closed;
                    else
                        conn.State = ConnectionState.Closing;
                    conn.LastActivity = DateTime.UtcNow;
                    conn.PacketCount++;
                }
            }
            else if (packet.IsRst)
            {
                // RST closes from either direction immediately and, unlike the other branches,
                // does not bump PacketCount.
                if (_connectionTable.TryGetValue(key, out var conn))
                {
                    conn.State = ConnectionState.Closed;
                    conn.LastActivity = DateTime.UtcNow;
                }
                else if (_connectionTable.TryGetValue(reverseKey, out conn))
                {
                    conn.State = ConnectionState.Closed;
                    conn.LastActivity = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Stores TCP payloads per connection so GetReassembledPayload can rebuild a stream across
        /// packets.
        /// </summary>
        private void AddToReassemblyBuffer(NetworkPacket packet)
        {
            // Packets without payload, such as bare SYNs and ACKs, are never buffered.
            if (packet.Payload == null || packet.Payload.Length == 0) return;

            var key = packet.ConnectionKey;
            var segment = new TcpSegment
            {
                SequenceNumber = packet.SequenceNumber,
                Data = packet.Payload,
                Timestamp = packet.Timestamp
            };

            // The add branch creates a one-element list; the update branch merges into the
            // existing list under its lock.
            _reassemblyBuffer.AddOrUpdate(key,
                new List<TcpSegment> { segment },
                (k, existing) =>
                {
                    // A segment whose sequence number is already present is dropped, so a
                    // retransmission with different bytes keeps the first copy. The list is
                    // re-sorted after each insert, and past 1000 entries the lowest sequence
                    // numbers are cut, e.g. 1001 entries lose index 0.
                    lock (existing)
                    {
                        // Avoid duplicate sequence numbers
                        if (!existing.Any(s => s.SequenceNumber == segment.SequenceNumber))
                        {
                            existing.Add(segment);
                            existing.Sort((a, b) => a.SequenceNumber.CompareTo(b.SequenceNumber));
                        }
                        // Keep only last 1000 segments per connection
                        if (existing.Count > 1000)
                            existing.RemoveRange(0, existing.Count - 1000);
                    }
                    // The same list instance is returned, so readers that locked it keep a
                    // consistent object.
                    return existing;
                });
        }

        /// <summary>
        /// Concatenates the buffered segments of this packet's connection in sequence order, capped
        /// at 64 KB; returns null when there is no buffer or fewer than two segments.
        /// </summary>
        private byte[] GetReassembledPayload(NetworkPacket packet)
        {
            var key = packet.ConnectionKey;
            if (!_reassemblyBuffer.TryGetValue(key, out var segments))
                return null;

            // Locking the list matches the lock taken in AddToReassemblyBuffer, so a concurrent
            // insert or trim cannot change it mid-copy.
            lock (segments)
            {
                if (segments.Count <= 1) return null;

                // Segments are placed end to end in sequence order; sequence numbers decide order
                // only, so gaps or overlaps between segments are not reflected in the output.
                var sorted = segments.OrderBy(s => s.SequenceNumber).ToList();
                int totalLen = sorted.Sum(s => s.Data.Length);
                // Example: three 30000-byte segments total 90000, capped to 65536, so the copy
                // takes 30000, 30000 and then 5536 bytes.
                if (totalLen > 65536) totalLen = 65536; // Cap at 64KB

                byte[] result = new byte[totalLen];
                int offset = 0;
                foreach (var seg in sorted)
                {
                    int copyLen = Math.Min(seg.Data.Length, totalLen - offset);
                    // Once the cap is filled the remaining segments are skipped.
                    if (copyLen <= 0) break;
                    Array.Copy(seg.Data, 0, result, offset, copyLen);
                    offset += copyLen;
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the index of the first occurrence of needle in haystack, or -1, using the
        /// Horspool shift table.
        /// </summary>
        private int BoyerMooreHorspoolSearch(byte[] haystack, byte[] needle)
        {
            // Empty needles and needles longer than the haystack return -1 before the table is
            // built.
            if (needle.Length == 0 || haystack.Length < needle.Length)
                return -1;

            // Build bad character table
            int[] badChar = new int[256];
            // Bytes absent from the needle allow a shift of the full needle length.
            for (int i = 0; i < 256; i++)
                badChar[i] = needle.Length;

            // The last needle byte is excluded so a shift is never zero; for needle "abcd" the
            // table gives a=3, b=2, c=1 and 4 for every other byte, including d.
            for (int i = 0; i < needle.Length - 1; i++)
                badChar[needle[i]] = needle.Length - 1 - i;

            int pos = 0;
            // pos ranges over every alignment where the needle fits entirely in the haystack.
            while (pos <= haystack.Length - needle.Length)
            {
                int j = needle.Length - 1;

                // Comparison runs right to left from the needle's last byte.
                while (j >= 0 && haystack[pos + j] == needle[j])
                    j--;

                // j below zero means all bytes matched at this alignment.
                if (j < 0)
                    return pos; // Match found

                // Shift
                pos += badChar[haystack[pos + needle.Length - 1]];
            }

            // The shift always uses the haystack byte under the needle's last position, regardless
            // of where the mismatch happened.
            return -1; // No match
        }

        /// <summary>
        /// Renders six bytes as uppercase two-digit hex joined by colons, e.g. "00:1A:2B:3C:4D:5E";
        /// the caller must ensure offset + 6 fits in the array.
        /// </summary>
        private string FormatMac(byte[] data, int offset)
        {
            return $"{data[offset]:X2}:{data[offset + 1]:X2}:{data[offset + 2]:X2}:{data[offset + 3]:X2}:{data[offset + 4]:X2}:{data[offset + 5]:X2}";
        }

        /// <summary>
        /// Adds 54 signatures, all enabled by the DpiSignature constructor; each uses one of flags,
        /// ContentBytes, ContentString or RegexPattern, and the order added is the order alerts are
        /// produced.
        /// </summary>
        private void LoadBuiltInSignatures()
        {
            // C2 and exploit signatures (DPI-001 through DPI-010)
            _signatures.Add(new DpiSignature("DPI-001", "Malware C2 Beacon - Generic HTTP",
                "Detects generic HTTP-based C2 beacon patterns",
                "any", IdsRuleSeverity.High, "C2")
            { ContentString = "Mozilla/4.0 (compatible; MSIE 6.0;", Nocase = true });

            // RequiresReassembly makes this byte pattern also run against the buffered stream, so
            // it can match when split over TCP segments.
            _signatures.Add(new DpiSignature("DPI-002", "Cobalt Strike Beacon",
                "Detects Cobalt Strike HTTP beacon",
                "TCP", IdsRuleSeverity.Critical, "C2")
            { ContentBytes = new byte[] { 0x00, 0x00, 0xBE, 0xEF }, RequiresReassembly = true });

            // Byte patterns are matched with BoyerMooreHorspoolSearch, both per packet and, with
            // RequiresReassembly, on the stream.
            _signatures.Add(new DpiSignature("DPI-003", "Meterpreter Reverse Shell",
                "Detects Meterpreter reverse TCP shell",
                "TCP", IdsRuleSeverity.Critical, "C2")
            { ContentBytes = new byte[] { 0x6D, 0x65, 0x74, 0x73, 0x76, 0x63 }, RequiresReassembly = true });

            _signatures.Add(new DpiSignature("DPI-004", "Empire PowerShell Agent",
                "Detects PowerShell Empire agent communication",
                "TCP", IdsRuleSeverity.Critical, "C2")
            { ContentString = "session_key=", Nocase = true });

            // Sixteen repeated bytes; this signature's "any" protocol lets it run on UDP and ICMP
            // payloads as well as TCP.
            _signatures.Add(new DpiSignature("DPI-005", "NOP Sled Indicator",
                "Detects NOP sled in network traffic",
                "any", IdsRuleSeverity.High, "Exploit")
            { ContentBytes = new byte[] { 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90 }, RequiresReassembly = true });

            _signatures.Add(new DpiSignature("DPI-006", "Shellcode Egg Hunter",
                "Detects egg hunter shellcode pattern",
                "TCP", IdsRuleSeverity.High, "Exploit")
            { ContentBytes = new byte[] { 0x66, 0x81, 0xCA, 0xFF, 0x0F, 0x42, 0x52, 0x6A, 0x02 }, RequiresReassembly = true });

            // Depth 64 limits this pattern to a first occurrence starting no later than payload
            // index 64.
            _signatures.Add(new DpiSignature("DPI-007", "EternalBlue Exploit",
                "Detects EternalBlue SMB exploit",
                "TCP", IdsRuleSeverity.Critical, "Exploit")
            { ContentBytes = new byte[] { 0xFF, 0x53, 0x4D, 0x42, 0x72, 0x00, 0x00, 0x00, 0x00 }, Depth = 64 });

            _signatures.Add(new DpiSignature("DPI-008", "BlueKeep RDP Exploit",
                "Detects BlueKeep RDP vulnerability exploit",
                "TCP", IdsRuleSeverity.Critical, "Exploit")
            { ContentString = "MS_T120", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-009", "Log4Shell JNDI Injection",
                "Detects Log4Shell JNDI lookup attack",
                "TCP", IdsRuleSeverity.Critical, "Exploit")
            { ContentString = "${jndi:", Nocase = true });

            // String signatures are substring tests; with Nocase both sides are lowercased before
            // comparing.
            _signatures.Add(new DpiSignature("DPI-010", "Log4Shell Obfuscated JNDI",
                "Detects obfuscated Log4Shell patterns",
                "TCP", IdsRuleSeverity.Critical, "Exploit")
            { ContentString = "${${lower:j}ndi:", Nocase = true });

            // Exfiltration signatures (DPI-011 through DPI-014)
            _signatures.Add(new DpiSignature("DPI-011", "Data Exfiltration - Large Base64",
                "Detects large base64 encoded data transfer",
                "TCP", IdsRuleSeverity.High, "Exfiltration")
            { RegexPattern = @"[A-Za-z0-9+/]{500,}={0,2}" });

            // Regex signatures run on ASCII-decoded payload; this one needs at least 100
            // consecutive hex pairs, i.e. 200 hex characters.
            _signatures.Add(new DpiSignature("DPI-012", "Data Exfiltration - Hex Encoded",
                "Detects large hex encoded data transfer",
                "TCP", IdsRuleSeverity.Medium, "Exfiltration")
            { RegexPattern = @"(?:[0-9a-fA-F]{2}){100,}" });

            // Nocase stays false, so this pattern only matches lowercase labels of 30 or more
            // characters.
            _signatures.Add(new DpiSignature("DPI-013", "DNS Tunneling Indicator",
                "Detects suspicious DNS query patterns",
                "UDP", IdsRuleSeverity.Medium, "Exfiltration")
            { RegexPattern = @"[a-z0-9]{30,}\.[a-z]{2,}" });

            // '.' does not match a newline, so the payload needs 100 consecutive non-newline
            // characters to match.
            _signatures.Add(new DpiSignature("DPI-014", "ICMP Tunnel Data",
                "Detects data hidden in ICMP packets",
                "ICMP", IdsRuleSeverity.Medium, "Exfiltration")
            { RegexPattern = @".{100,}" });

            // Reconnaissance and brute force signatures (DPI-015 through DPI-019)
            _signatures.Add(new DpiSignature("DPI-015", "Port Scan - SYN Probe",
                "Detects SYN-based port scanning",
                "TCP", IdsRuleSeverity.Low, "Reconnaissance")
            { TcpFlagsMatch = 0x02 });

            // Any payload containing this prefix alerts; there is no counting of repeated
            // attempts.
            _signatures.Add(new DpiSignature("DPI-016", "Brute Force SSH",
                "Detects SSH brute force patterns",
                "TCP", IdsRuleSeverity.High, "BruteForce")
            { ContentString = "SSH-2.0-", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-017", "Brute Force FTP",
                "Detects FTP brute force login attempts",
                "TCP", IdsRuleSeverity.High, "BruteForce")
            { ContentString = "530 Login incorrect", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-018", "Brute Force RDP",
                "Detects RDP brute force attempts",
                "TCP", IdsRuleSeverity.High, "BruteForce")
            { ContentBytes = new byte[] { 0x03, 0x00, 0x00, 0x13, 0x0E, 0xE0 }, RequiresReassembly = true });

            // Matched case-sensitively against the ASCII view of the payload.
            _signatures.Add(new DpiSignature("DPI-019", "SMB Null Session",
                "Detects SMB null session access",
                "TCP", IdsRuleSeverity.Medium, "Reconnaissance")
            { ContentString = "IPC$", Nocase = false });

            // Web attack and command execution signatures (DPI-020 through DPI-031)
            _signatures.Add(new DpiSignature("DPI-020", "HTTP SQL Injection",
                "Detects SQL injection in HTTP traffic",
                "TCP", IdsRuleSeverity.High, "WebAttack")
            { ContentString = "UNION SELECT", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-021", "HTTP XSS Attack",
                "Detects cross-site scripting in HTTP",
                "TCP", IdsRuleSeverity.High, "WebAttack")
            { ContentString = "<script>", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-022", "HTTP Directory Traversal",
                "Detects directory traversal in HTTP",
                "TCP", IdsRuleSeverity.High, "WebAttack")
            { ContentString = "/../../../", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-023", "HTTP Command Injection",
                "Detects command injection via HTTP",
                "TCP", IdsRuleSeverity.Critical, "WebAttack")
            { ContentString = ";/bin/sh", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-024", "PHP Remote Code Execution",
                "Detects PHP code execution attempt",
                "TCP", IdsRuleSeverity.Critical, "WebAttack")
            { ContentString = "<?php eval(", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-025", "Webshell Upload",
                "Detects web shell upload attempt",
                "TCP", IdsRuleSeverity.Critical, "WebAttack")
            { ContentString = "<?php system(", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-026", "Reverse Shell Bash",
                "Detects bash reverse shell",
                "TCP", IdsRuleSeverity.Critical, "C2")
            { ContentString = "/dev/tcp/", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-027", "Netcat Shell",
                "Detects netcat reverse shell",
                "TCP", IdsRuleSeverity.Critical, "C2")
            { ContentString = "nc -e /bin/", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-028", "PowerShell Download Cradle",
                "Detects PowerShell download execution",
                "TCP", IdsRuleSeverity.High, "C2")
            { ContentString = "IEX(New-Object Net.WebClient)", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-029", "PowerShell Encoded Command",
                "Detects encoded PowerShell commands",
                "TCP", IdsRuleSeverity.High, "C2")
            { ContentString = "-enc ", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-030", "Certutil Download",
                "Detects certutil used for download",
                "TCP", IdsRuleSeverity.High, "C2")
            { ContentString = "certutil -urlcache", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-031", "BITSAdmin Transfer",
                "Detects BITSAdmin file transfer",
                "TCP", IdsRuleSeverity.Medium, "C2")
            { ContentString = "bitsadmin /transfer", Nocase = true });

            // Advanced signatures (DPI-032 through DPI-054)
            _signatures.Add(new DpiSignature("DPI-032", "Mimikatz Indicator",
                "Detects Mimikatz in network traffic",
                "TCP", IdsRuleSeverity.Critical, "Malware")
            { ContentString = "sekurlsa::logonpasswords", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-033", "WMI Remote Exec",
                "Detects WMI remote execution",
                "TCP", IdsRuleSeverity.High, "LateralMovement")
            { ContentString = "Win32_Process Create", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-034", "PsExec Service Install",
                "Detects PsExec remote execution",
                "TCP", IdsRuleSeverity.High, "LateralMovement")
            { ContentString = "PSEXESVC", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-035", "Ransomware Extension Pattern",
                "Detects ransomware file extension changes",
                "TCP", IdsRuleSeverity.Critical, "Malware")
            { RegexPattern = @"\.(encrypted|locked|crypto|crypt|locky|cerber|wannacry)" });

            _signatures.Add(new DpiSignature("DPI-036", "Tor Exit Node Traffic",
                "Detects Tor network exit node usage",
                "TCP", IdsRuleSeverity.Medium, "Anonymization")
            { ContentString = "BEGIN RSA PUBLIC KEY", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-037", "Bitcoin Mining Protocol",
                "Detects cryptocurrency mining traffic",
                "TCP", IdsRuleSeverity.Medium, "CryptoMining")
            { ContentString = "mining.subscribe", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-038", "Stratum Mining Protocol",
                "Detects Stratum mining pool communication",
                "TCP", IdsRuleSeverity.Medium, "CryptoMining")
            { ContentString = "mining.authorize", Nocase = true });

            // Depth is set here, but InspectPacket applies Depth only to ContentBytes signatures,
            // so this string is matched anywhere in the payload.
            _signatures.Add(new DpiSignature("DPI-039", "HTTP PUT Upload",
                "Detects HTTP PUT method for file upload",
                "TCP", IdsRuleSeverity.Low, "WebAttack")
            { ContentString = "PUT /", Nocase = false, Depth = 5 });

            _signatures.Add(new DpiSignature("DPI-040", "LDAP Injection",
                "Detects LDAP injection attempts",
                "TCP", IdsRuleSeverity.High, "WebAttack")
            { ContentString = ")(|(objectClass=*", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-041", "XML External Entity",
                "Detects XXE injection attempts",
                "TCP", IdsRuleSeverity.High, "WebAttack")
            { ContentString = "<!ENTITY", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-042", "SSRF Indicator",
                "Detects server-side request forgery",
                "TCP", IdsRuleSeverity.High, "WebAttack")
            { ContentString = "http://169.254.169.254", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-043", "AWS Metadata Access",
                "Detects AWS metadata endpoint access",
                "TCP", IdsRuleSeverity.High, "CloudAttack")
            { ContentString = "/latest/meta-data/", Nocase = false });

            // Offset 2 requires the first occurrence of these two bytes to start at index 2 or
            // later; an earlier first occurrence skips the signature.
            _signatures.Add(new DpiSignature("DPI-044", "DNS Zone Transfer",
                "Detects DNS zone transfer attempt",
                "TCP", IdsRuleSeverity.Medium, "Reconnaissance")
            { ContentBytes = new byte[] { 0x00, 0xFC }, Offset = 2 });

            // This signature runs only on UDP payloads and matches case-sensitively.
            _signatures.Add(new DpiSignature("DPI-045", "SNMP Community String",
                "Detects SNMP community string in clear text",
                "UDP", IdsRuleSeverity.Medium, "Reconnaissance")
            { ContentString = "public", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-046", "Telnet Clear Text Auth",
                "Detects telnet clear text authentication",
                "TCP", IdsRuleSeverity.Medium, "ClearText")
            { ContentString = "Password:", Nocase = true });

            // As with DPI-039, the Depth value has no effect on a ContentString match.
            _signatures.Add(new DpiSignature("DPI-047", "FTP Clear Text Auth",
                "Detects FTP clear text authentication",
                "TCP", IdsRuleSeverity.Medium, "ClearText")
            { ContentString = "PASS ", Nocase = false, Depth = 5 });

            _signatures.Add(new DpiSignature("DPI-048", "IRC Botnet Command",
                "Detects IRC-based botnet commands",
                "TCP", IdsRuleSeverity.High, "C2")
            { ContentString = "PRIVMSG #", Nocase = false });

            _signatures.Add(new DpiSignature("DPI-049", "Suspicious User-Agent",
                "Detects suspicious or known malware user agents",
                "TCP", IdsRuleSeverity.Medium, "Malware")
            { ContentString = "User-Agent: Mozilla/4.0 (compatible;)", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-050", "HTTP Response Splitting",
                "Detects HTTP response splitting attack",
                "TCP", IdsRuleSeverity.High, "WebAttack")
            { ContentString = "%0d%0aSet-Cookie:", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-051", "Spring4Shell Exploit",
                "Detects Spring4Shell RCE exploit",
                "TCP", IdsRuleSeverity.Critical, "Exploit")
            { ContentString = "class.module.classLoader", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-052", "ProxyShell Exchange Exploit",
                "Detects ProxyShell Exchange attack",
                "TCP", IdsRuleSeverity.Critical, "Exploit")
            { ContentString = "/autodiscover/autodiscover.json", Nocase = true });

            _signatures.Add(new DpiSignature("DPI-053", "PrintNightmare Exploit",
                "Detects PrintNightmare vulnerability exploit",
                "TCP", IdsRuleSeverity.Critical, "Exploit")
            { ContentString = "\\\\pipe\\spoolss", Nocase = true });

            // Sixteen identical bytes whose first occurrence must begin at index 24 or earlier.
            _signatures.Add(new DpiSignature("DPI-054", "ZeroLogon Exploit",
                "Detects ZeroLogon Netlogon exploit",
                "TCP", IdsRuleSeverity.Critical, "Exploit")
            { ContentBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, Depth = 24 });
        }

        /// <summary>
        /// Represents a DPI signature rule.
        /// </summary>
        private class DpiSignature
        {
            /// <summary>
            /// Plain settable properties; InspectPacket reads them on every packet, so changing
            /// them after construction changes matching immediately.
            /// </summary>
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Protocol { get; set; }
            public IdsRuleSeverity Severity { get; set; }
            public string Category { get; set; }
            public string ContentString { get; set; }
            public byte[] ContentBytes { get; set; }
            public string RegexPattern { get; set; }
            public bool Nocase { get; set; }
            public int Depth { get; set; }
            public int Offset { get; set; }
            public bool IsEnabled { get; set; }
            public bool RequiresReassembly { get; set; }
            public byte? TcpFlagsMatch { get; set; }

            /// <summary>
            /// Only identity, protocol, severity and category are required; matching fields are set
            /// through object initializers in LoadBuiltInSignatures.
            /// </summary>
            public DpiSignature(string id, string name, string description, string protocol,
                IdsRuleSeverity severity, string category)
            {
                Id = id;
                Name = name;
                Description = description;
                Protocol = protocol;
                Severity = severity;
                Category = category;
                // Every signature starts enabled; InspectPacket skips any whose IsEnabled is
                // false.
                IsEnabled = true;
                // Empty strings rather than null let InspectPacket's IsNullOrEmpty checks fall
                // through to the next matching method.
                ContentString = string.Empty;
                ContentBytes = null;
                RegexPattern = string.Empty;
            }
        }

        /// <summary>
        /// Represents a TCP segment for stream reassembly.
        /// </summary>
        private class TcpSegment
        {
            /// <summary>
            /// Sequence number orders segments in the buffer and is the duplicate test; Data is the
            /// packet's payload array itself.
            /// </summary>
            public uint SequenceNumber { get; set; }
            public byte[] Data { get; set; }
            public DateTime Timestamp { get; set; }
        }
    }
}
