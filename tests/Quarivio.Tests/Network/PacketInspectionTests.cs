/*
 * Checks that DeepPacketInspector reassembles TCP segments before matching, and that
 * IntrusionDetector picks its port-scan rules from the TCP flags. TcpFrame hand-builds a raw frame
 * with a chosen sequence number, flags and payload, while the detector test builds NetworkPacket
 * objects directly.
 */
using System;
using System.Linq;
using System.Text;
using Quarivio.Core.NetworkSecurity;
using Xunit;

namespace Quarivio.Tests.Network
{
    public class PacketInspectionTests
    {
        // Ethernet + IPv4 (20 bytes) + TCP (20 bytes) frame from 10.0.0.5:49152 to 10.0.0.9:4444.
        private static byte[] TcpFrame(uint sequence, byte flags, byte[] payload)
        {
            var frame = new byte[54 + payload.Length];
            // EtherType 0x0800 (IPv4) sits at bytes 12 and 13; byte 13 stays zero.
            frame[12] = 0x08;
            // Version 4 with a header length of 5 words, so TCP starts at byte 14 + 20 = 34.
            frame[14] = 0x45;
            // The IP protocol field is at 14 + 9 = 23; 6 is TCP.
            frame[23] = 6;
            new byte[] { 10, 0, 0, 5, 10, 0, 0, 9 }.CopyTo(frame, 26);
            // Ports are big-endian: 0xC000 = 49152 and 0x115C = 4444.
            new byte[] { 0xC0, 0x00, 0x11, 0x5C }.CopyTo(frame, 34);
            frame[38] = (byte)(sequence >> 24); frame[39] = (byte)(sequence >> 16); frame[40] = (byte)(sequence >> 8); frame[41] = (byte)sequence;
            // A data offset of 5 words puts the payload at 34 + 20 = 54.
            frame[46] = 0x50;
            frame[47] = flags;
            payload.CopyTo(frame, 54);
            return frame;
        }

        [Fact]
        public void ByteSignatureSplitAcrossTwoSegmentsIsFoundInTheReassembledStream()
        {
            var inspector = new DeepPacketInspector();
            Assert.DoesNotContain(inspector.InspectPacket(TcpFrame(1000, 0x18, Encoding.ASCII.GetBytes("GET /x me"))), a => a.RuleId == "DPI-003");

            // The first payload is 9 bytes, so sequence 1000 + 9 = 1009 makes this segment follow
            // directly, and the joined stream reads "GET /x metsvc HTTP/1.1"; DPI-003 must not
            // fire on the first segment alone.
            var alerts = inspector.InspectPacket(TcpFrame(1009, 0x18, Encoding.ASCII.GetBytes("tsvc HTTP/1.1")));

            Assert.Contains(alerts, a => a.RuleId == "DPI-003" && a.Description.EndsWith("(reassembled stream)", StringComparison.Ordinal));
        }

        [Fact]
        public void PortScanRulesReadTheTcpFlagsAndNotThePayload()
        {
            var detector = new IntrusionDetector();
            string[] scanRules = { "IDS-065", "IDS-066", "IDS-067", "IDS-068" };
            NetworkPacket Tcp(byte flags, byte[] payload) => new NetworkPacket
            {
                Protocol = "TCP", SourceIp = "10.0.0.5", DestIp = "10.0.0.9", SourcePort = 49152, DestPort = 8080,
                TcpFlags = flags, Payload = payload, PayloadLength = payload.Length
            };

            // Flags 0x18 (PSH and ACK) with payload bytes equal to the scan flag values; no scan
            // rule may fire.
            var data = detector.CheckPacket(Tcp(0x18, new byte[] { 0x00, 0x01, 0x02, 0x29, 0x41 }));
            Assert.DoesNotContain(data, a => scanRules.Contains(a.RuleId));

            // SYN (0x02), FIN (0x01), FIN+PSH+URG (0x29) and no flags (0x00) must each raise
            // exactly one of the four scan rules, IDS-065 to IDS-068 in turn.
            Assert.Equal(new[] { "IDS-065" }, detector.CheckPacket(Tcp(0x02, new byte[0])).Select(a => a.RuleId).Where(scanRules.Contains));
            Assert.Equal(new[] { "IDS-066" }, detector.CheckPacket(Tcp(0x01, new byte[0])).Select(a => a.RuleId).Where(scanRules.Contains));
            Assert.Equal(new[] { "IDS-067" }, detector.CheckPacket(Tcp(0x29, new byte[0])).Select(a => a.RuleId).Where(scanRules.Contains));
            Assert.Equal(new[] { "IDS-068" }, detector.CheckPacket(Tcp(0x00, new byte[0])).Select(a => a.RuleId).Where(scanRules.Contains));
        }
    }
}
