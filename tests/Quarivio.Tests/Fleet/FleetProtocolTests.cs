/*
 * Tests FleetProtocol's sealed peer packets and discovery datagrams, using PortableKeys as the
 * IFleetPacketKeys implementation. Seal takes the sender's keys, the recipient's static public
 * blob, a message kind, the payload and a 32-byte phrase key. Open returns an OpenedFleetPacket,
 * or null on any mismatch, so refusals are checked as nulls rather than exceptions.
 * TryAcceptReplay accepts a packet's nonce once and refuses a repeat or a nonce that is too old.
 * Discovery datagrams are opened with the phrase and a signature-check callback instead of a
 * recipient key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Quarivio.Core.Fleet;
using Xunit;

namespace Quarivio.Tests.Fleet
{
    public class FleetProtocolTests
    {
        /// <summary>
        /// A P-256 identity in FleetIdentity's key format (72-byte ECK1 blob, P1363 signatures,
        /// SHA-256 of the ECDH secret) built on the portable key classes, because FleetIdentity
        /// itself needs CNG and DPAPI.
        /// </summary>
        private sealed class PortableKeys : IFleetPacketKeys
        {
            /// <summary>
            /// A single P-256 key pair serves both key agreement and signing: the constructor
            /// builds the ECDsa from this key's private parameters, so one public blob stands for
            /// both.
            /// </summary>
            private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            private readonly ECDsa _ecdsa;

            public PortableKeys()
            {
                _ecdsa = ECDsa.Create(_ecdh.ExportParameters(true));
                StaticPublicBlob = ToBlob(_ecdh.ExportParameters(false));
            }

            public byte[] StaticPublicBlob { get; }
            /// <summary>
            /// Derived from the public blob, so it must match the SenderDeviceId that Open reports.
            /// </summary>
            public string DeviceId => FleetIdentity.ComputeDeviceIdForPublicKey(StaticPublicBlob);

            /// <summary>
            /// ECDsa.SignData returns the IEEE P1363 form (r followed by s) by default, 64 bytes
            /// for P-256.
            /// </summary>
            public byte[] Sign(byte[] data) => _ecdsa.SignData(data, HashAlgorithmName.SHA256);

            public byte[] DeriveSharedSecret(byte[] peerPublicBlob)
            {
                using var peer = ECDiffieHellman.Create(FromBlob(peerPublicBlob));
                // DeriveKeyFromHash returns the SHA-256 of the raw shared secret, matching the
                // format given in the class summary.
                return _ecdh.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
            }

            /// <summary>
            /// A new key pair is made on every call, and its public blob goes back to the caller so
            /// the recipient can derive the same secret with its static key.
            /// </summary>
            public byte[] DeriveSharedSecretEphemeral(out byte[] ephemeralPublicBlob, byte[] peerPublicBlob)
            {
                using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                using var peer = ECDiffieHellman.Create(FromBlob(peerPublicBlob));
                ephemeralPublicBlob = ToBlob(eph.ExportParameters(false));
                return eph.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
            }

            public bool VerifySignature(byte[] publicBlob, byte[] data, byte[] signature)
            {
                using var key = ECDsa.Create(FromBlob(publicBlob));
                return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
            }

            private static byte[] ToBlob(ECParameters p)
            {
                // Layout: bytes 0 to 3 hold "ECK1", byte 4 holds the coordinate length 32, bytes 5
                // to 7 stay zero, X fills bytes 8 to 39 and Y fills bytes 40 to 71, for 8 + 32 +
                // 32 = 72 bytes.
                var blob = new byte[72];
                blob[0] = (byte)'E'; blob[1] = (byte)'C'; blob[2] = (byte)'K'; blob[3] = (byte)'1'; blob[4] = 32;
                Buffer.BlockCopy(p.Q.X, 0, blob, 8, 32);
                Buffer.BlockCopy(p.Q.Y, 0, blob, 40, 32);
                return blob;
            }

            /// <summary>
            /// Only the X and Y ranges are read; the header bytes are not checked.
            /// </summary>
            private static ECParameters FromBlob(byte[] blob) => new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = blob[8..40], Y = blob[40..72] },
            };
        }

        /// <summary>
        /// The phrase key is the 32-byte SHA-256 of a fixed test phrase.
        /// </summary>
        private static readonly byte[] Phrase = SHA256.HashData(Encoding.UTF8.GetBytes("quarivio-fleet-phrase|test secret"));

        [Fact]
        public void PacketSealedForAPeerOpensForItAndNoOtherIdentity()
        {
            var alice = new PortableKeys();
            var bob = new PortableKeys();
            var carol = new PortableKeys();
            byte[] payload = Encoding.UTF8.GetBytes("diagnostics please");

            byte[] packet = FleetProtocol.Seal(alice, bob.StaticPublicBlob, FleetMessageKind.DiagnosticRequest, payload, Phrase);

            OpenedFleetPacket opened = FleetProtocol.Open(bob, packet, Phrase);
            Assert.NotNull(opened);
            Assert.Equal(FleetMessageKind.DiagnosticRequest, opened.Kind);
            Assert.Equal(alice.DeviceId, opened.SenderDeviceId);
            Assert.Equal(payload, opened.Plaintext);

            // Carol is not the addressed recipient, so Open must return null for her.
            Assert.Null(FleetProtocol.Open(carol, packet, Phrase));
            // The right recipient with another LAN phrase cannot open it either.
            Assert.Null(FleetProtocol.Open(bob, packet, SHA256.HashData(Encoding.UTF8.GetBytes("other"))));
        }

        [Theory]
        [InlineData(3)]     // message kind
        [InlineData(10)]    // sender key
        [InlineData(200)]   // sealed body
        [InlineData(-1)]    // signature
        public void AlteredPacketIsRefused(int offset)
        {
            var alice = new PortableKeys();
            var bob = new PortableKeys();
            byte[] packet = FleetProtocol.Seal(alice, bob.StaticPublicBlob, FleetMessageKind.CommandRequest, new byte[64], Phrase);

            // A negative offset counts from the end, so -1 flips the last byte. Each single-bit
            // flip must make Open return null.
            packet[offset < 0 ? packet.Length + offset : offset] ^= 0x01;

            Assert.Null(FleetProtocol.Open(bob, packet, Phrase));
        }

        [Fact]
        public void ReplayedOrStalePacketIsRefused()
        {
            var alice = new PortableKeys();
            var bob = new PortableKeys();
            byte[] packet = FleetProtocol.Seal(alice, bob.StaticPublicBlob, FleetMessageKind.PropagationSignal, new byte[] { 1 }, Phrase);

            // The first open of the packet is accepted; the identical packet, with the same nonce,
            // is refused the second time.
            Assert.True(FleetProtocol.TryAcceptReplay(FleetProtocol.Open(bob, packet, Phrase), false));
            Assert.False(FleetProtocol.TryAcceptReplay(FleetProtocol.Open(bob, packet, Phrase), false));

            // The nonce carries Unix milliseconds shifted left 16 bits, so the time sits in the
            // high bits; a value from three minutes ago must count as stale.
            long threeMinutesAgo = DateTimeOffset.UtcNow.AddMinutes(-3).ToUnixTimeMilliseconds() << 16;
            // Only the sender and the nonce are set, since the replay check is the only thing
            // under test here.
            var stale = new OpenedFleetPacket { SenderDeviceId = alice.DeviceId, Nonce = threeMinutesAgo };
            Assert.False(FleetProtocol.TryAcceptReplay(stale, false));
        }

        [Fact]
        public void DiscoveryAnnouncementRoundTripsForHoldersOfThePhrase()
        {
            var alice = new PortableKeys();
            byte[] probe;
            // Probe payload, written with BinaryWriter (strings length-prefixed): version 2,
            // device id, host name, app version, blob length and blob, fingerprint, then a 32-byte
            // random challenge that validation returns.
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(2);
                w.Write(alice.DeviceId);
                w.Write("PC-ALICE");
                w.Write("1.0.0");
                w.Write(alice.StaticPublicBlob.Length);
                w.Write(alice.StaticPublicBlob);
                w.Write(FleetIdentity.ComputeFingerprintForPublicKey(alice.StaticPublicBlob));
                w.Write(RandomNumberGenerator.GetBytes(32));
                probe = ms.ToArray();
            }

            byte[] datagram = FleetProtocol.SealDiscovery(alice, FleetMessageKind.DiscoveryProbe, probe, Phrase);
            // The first two bytes, read little-endian, must be the fixed value 0xDF13, so
            // datagram[0] is 0x13 and datagram[1] is 0xDF.
            Assert.Equal(0xDF13, datagram[0] | datagram[1] << 8);

            // Any PortableKeys instance can serve as the callback, because VerifySignature uses
            // only the blob it is given.
            OpenedFleetPacket opened = FleetProtocol.OpenDiscovery(datagram, Phrase, new PortableKeys().VerifySignature);
            Assert.NotNull(opened);
            Assert.Equal(FleetMessageKind.DiscoveryProbe, opened.Kind);
            Assert.Equal(probe, opened.Plaintext);
            Assert.True(FleetDiscovery.TryValidateProbePayload(opened, out byte[] challenge));
            Assert.Equal(32, challenge.Length);
            Assert.True(FleetProtocol.TryAcceptReplay(opened, true));

            // A different phrase key must make the discovery datagram unreadable.
            Assert.Null(FleetProtocol.OpenDiscovery(datagram, SHA256.HashData(new byte[1]), new PortableKeys().VerifySignature));
        }
    }
}
