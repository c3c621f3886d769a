/*
 * Tests the remote media plane in four parts. First, a host and admin session pair pins a loopback
 * path and delivers one fragmented tile message. Second, the fragment assembler is tested on its
 * own. Third, per-direction packet sealing is checked, and fourth, the cursor update codec. Both
 * sessions and both crypto objects are built from the same Secret and Salt, which is what lets one
 * side open what the other sealed. Fragment and Feed build wire fragments by hand through
 * MediaWire, so the assembler can be fed out of order, with duplicates and with gaps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Quarivio.Core.Remote;
using Xunit;

namespace Quarivio.Tests.Remote
{
    public class MediaPlaneTests
    {
        /// <summary>
        /// Payload bytes per fragment as these tests split messages. Message sizes are built as
        /// multiples of it plus a remainder, so the last fragment is short.
        /// </summary>
        private const int FragPayload = 1166;

        /// <summary>
        /// Fixed key material. Every session and crypto object here uses these same bytes unless a
        /// test swaps one out.
        /// </summary>
        private static byte[] Secret() => Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        private static byte[] Salt() => Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();

        [Fact]
        public void TileMessageSentOverLoopbackArrivesWhole()
        {
            using var host = new MediaSession(MediaRole.Host, "admin", Secret(), Salt());
            using var admin = new MediaSession(MediaRole.Admin, "host", Secret(), Salt());
            // Each side is given only the other's loopback port as a candidate, so the path can
            // only pin on loopback.
            host.AddRemoteCandidates(new[] { new IceCandidate { Ip = IPAddress.Loopback, Port = (ushort)admin.LocalPort } });
            admin.AddRemoteCandidates(new[] { new IceCandidate { Ip = IPAddress.Loopback, Port = (ushort)host.LocalPort } });
            byte[]? got = null; bool gotKey = false;
            using var arrived = new ManualResetEventSlim();
            admin.TileDatagramReady += (m, k) => { got = m; gotKey = k; arrived.Set(); };
            host.Start();
            admin.Start();

            var sw = Stopwatch.StartNew();
            while (!(host.IsConnected && admin.IsConnected) && sw.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            Assert.True(host.IsConnected && admin.IsConnected, "loopback media path did not pin");

            // The message is 1166 * 7 + 321 = 8483 bytes. Split at FragPayload bytes, that makes
            // seven full fragments and a 321-byte tail. A fixed Random seed keeps the content
            // reproducible.
            var message = new byte[FragPayload * 7 + 321];
            new Random(7).NextBytes(message);
            host.SendTileDatagrams(new List<byte[]> { message }, keyframe: true);

            Assert.True(arrived.Wait(5000), "message was not delivered");
            // Both the exact bytes and the keyframe flag must survive the trip.
            Assert.Equal(message, got);
            Assert.True(gotKey);
        }

        private static byte[] Fragment(uint msgId, int index, int count, byte[] message)
        {
            // Slice for one fragment. For the 1166 * 3 + 10 = 3508-byte message, index 3 starts at
            // byte 3498 and carries 10 bytes.
            int off = index * FragPayload;
            int len = Math.Min(FragPayload, message.Length - off);
            var h = new MediaWire.FragHeader
            {
                MessageId = msgId, FragIndex = (ushort)index, FragCount = (ushort)count, TotalLen = (uint)message.Length
            };
            // The header comes first and the slice follows it. Feed reads the header back and
            // passes everything after FragHeaderSize as payload.
            var buf = new byte[MediaWire.FragHeaderSize + len];
            MediaWire.WriteFragHeader(buf, 0, ref h);
            Buffer.BlockCopy(message, off, buf, MediaWire.FragHeaderSize, len);
            return buf;
        }

        private static void Feed(FragmentAssembler asm, byte[] frag)
        {
            // Parsing the header back also checks that WriteFragHeader and TryReadFragHeader agree
            // on the layout.
            Assert.True(MediaWire.TryReadFragHeader(frag, frag.Length, out var h));
            asm.Accept(ref h, frag, MediaWire.FragHeaderSize, frag.Length - MediaWire.FragHeaderSize);
        }

        [Fact]
        public void MessageWithAMissingFragmentIsNotDeliveredUntilItArrives()
        {
            var asm = new FragmentAssembler();
            var delivered = new List<byte[]>();
            asm.MessageComplete += (m, k) => delivered.Add(m);
            var message = new byte[FragPayload * 3 + 10];
            new Random(3).NextBytes(message);

            // Out of order, one duplicate, fragment 2 missing.
            Feed(asm, Fragment(9, 3, 4, message));
            Feed(asm, Fragment(9, 0, 4, message));
            Feed(asm, Fragment(9, 0, 4, message));
            Feed(asm, Fragment(9, 1, 4, message));
            // Three of the four distinct fragments have arrived, so nothing may be delivered yet.
            Assert.Empty(delivered);
            // Exactly one (message id, fragment index) pair is reported: fragment 2 of message 9.
            var nack = asm.MissingForNack(2);
            Assert.Equal(new KeyValuePair<uint, ushort>(9, 2), Assert.Single(nack));

            // The last missing fragment completes the message, which is then delivered once and
            // whole.
            Feed(asm, Fragment(9, 2, 4, message));
            Assert.Equal(message, Assert.Single(delivered));
        }

        [Fact]
        public void SessionCryptoOpensWhatThePeerSealedAndRefusesAlteredPackets()
        {
            using var host = new SessionCrypto(Secret(), Salt(), isHost: true);
            using var admin = new SessionCrypto(Secret(), Salt(), isHost: false);
            byte[] body = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

            // Seals body bytes 2 through 7 under kind 163. Offset and count choose the slice, and
            // the opening side gets exactly that slice back as plain.
            byte[] packet = host.Seal(163, body, 2, 6);
            Assert.True(admin.Open(packet, packet.Length, out byte kind, out byte[] plain));
            Assert.Equal(163, kind);
            Assert.Equal(body.Skip(2).Take(6), plain);

            // Each direction has its own key: the sender can't open its own packet.
            Assert.False(host.Open(packet, packet.Length, out _, out _));
            // A changed kind, sequence, ciphertext or tag byte fails authentication.
            foreach (int i in new[] { 0, 4, SessionCrypto.HeaderSize + 1, packet.Length - 1 })
            {
                byte[] altered = (byte[])packet.Clone();
                altered[i] ^= 0x40;
                Assert.False(admin.Open(altered, altered.Length, out _, out _));
            }
            // A length one byte short of the packet must also fail to open.
            Assert.False(admin.Open(packet, packet.Length - 1, out _, out _));
            // Same secret with a different salt gives a receiver that refuses the packet.
            using var otherSalt = new SessionCrypto(Secret(), new byte[16], isHost: false);
            Assert.False(otherSalt.Open(packet, packet.Length, out _, out _));
        }

        [Fact]
        public void CursorUpdateRoundTripsThroughItsCodec()
        {
            // The position round trip keeps a negative Y and the shape id, and carries no PNG
            // shape.
            var pos = CursorUpdateCodec.Parse(CursorUpdateCodec.EncodePosition(640, -12, true, CursorUpdateCodec.ShapeIBeam));
            Assert.True(pos.Visible);
            Assert.Equal((640, -12), (pos.X, pos.Y));
            Assert.True(pos.HasShapeId);
            Assert.Equal(CursorUpdateCodec.ShapeIBeam, pos.ShapeId);
            Assert.False(pos.HasPngShape);

            // 40000 does not fit a short. It comes back as short.MaxValue, not as a wrapped
            // negative value. An invisible cursor with ShapeUnknown reports no shape id.
            var unknown = CursorUpdateCodec.Parse(CursorUpdateCodec.EncodePosition(40000, 5, false, CursorUpdateCodec.ShapeUnknown));
            Assert.False(unknown.Visible || unknown.HasShapeId);
            Assert.Equal(short.MaxValue, unknown.X);

            // A short payload that opens with the PNG signature bytes. Parse has to return it
            // unchanged, together with the hotspot and draw size.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            byte[] shapeBytes = CursorUpdateCodec.EncodeShape(10, 20, true, 3, 4, 32, 32, png);
            var shape = CursorUpdateCodec.Parse(shapeBytes);
            Assert.True(shape.HasPngShape);
            Assert.Equal((3, 4, 32, 32), (shape.HotX, shape.HotY, shape.DrawW, shape.DrawH));
            Assert.Equal(png, shape.Png);
            // A shape message one byte short parses to null rather than to a partial update.
            Assert.Null(CursorUpdateCodec.Parse(shapeBytes.Take(shapeBytes.Length - 1).ToArray()));
        }
    }
}
