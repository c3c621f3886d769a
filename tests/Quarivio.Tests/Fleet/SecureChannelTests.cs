/*
 * Tests that KeyExchange and HandshakeProtocol leave two ChannelState objects mirrored, with one
 * side's send key equal to the other's receive key. Establish derives both ends from one random
 * 32-byte secret, and AssertPaired checks the mirroring after setup, after a symmetric ratchet and
 * after a DH ratchet step. X3DH is checked for an equal result on both sides, and a full handshake
 * for keys that pair only with the responder the initiator expects.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using Quarivio.Core.Crypto;
using Xunit;

namespace Quarivio.Tests.Fleet
{
    public class SecureChannelTests
    {
        private readonly KeyExchange _kx = new KeyExchange();

        private (ChannelState Initiator, ChannelState Responder) Establish()
        {
            byte[] secret = RandomNumberGenerator.GetBytes(32);
            // Both calls get the same secret and byte arrays; only the final flag differs,
            // choosing the initiator or responder role.
            return (_kx.EstablishChannel(secret, new byte[] { 1 }, new byte[] { 2 }, true),
                _kx.EstablishChannel(secret, new byte[] { 1 }, new byte[] { 2 }, false));
        }

        private static void AssertPaired(ChannelState initiator, ChannelState responder)
        {
            Assert.Equal(initiator.SendKey, responder.ReceiveKey);
            Assert.Equal(initiator.ReceiveKey, responder.SendKey);
            // Without this check, keys that were all equal would also pass the two checks above.
            Assert.NotEqual(initiator.SendKey, initiator.ReceiveKey);
        }

        [Fact]
        public void BothSidesKeepPairedKeysThroughRatchets()
        {
            var (initiator, responder) = Establish();
            AssertPaired(initiator, responder);

            _kx.RatchetChannelKeys(initiator, true);
            _kx.RatchetChannelKeys(responder, false);
            AssertPaired(initiator, responder);

            var i = _kx.GenerateEphemeral();
            var r = _kx.GenerateEphemeral();
            // Each side passes its own scalar (Item2) and the other side's point (Item1), together
            // with its role flag.
            _kx.PerformDHRatchetStep(initiator, i.Item2, r.Item1, true);
            _kx.PerformDHRatchetStep(responder, r.Item2, i.Item1, false);
            AssertPaired(initiator, responder);
        }

        [Fact]
        public void X3DHGivesBothSidesTheSameSecret()
        {
            var iIdentity = _kx.GenerateEphemeral();
            var iSignedPreKey = _kx.GenerateEphemeral();
            var iEphemeral = _kx.GenerateEphemeral();
            var rIdentity = _kx.GenerateEphemeral();
            var rSignedPreKey = _kx.GenerateEphemeral();
            var rEphemeral = _kx.GenerateEphemeral();

            byte[] initiator = _kx.X3DH(iIdentity.Item2, iSignedPreKey.Item2, BigInteger.Zero, iEphemeral.Item2,
                rIdentity.Item1, rEphemeral.Item1, rSignedPreKey.Item1, true);
            // The responder passes null where the initiator passed the responder's signed pre-key
            // point, and both pass BigInteger.Zero third.
            byte[] responder = _kx.X3DH(rIdentity.Item2, rSignedPreKey.Item2, BigInteger.Zero, rEphemeral.Item2,
                iIdentity.Item1, iEphemeral.Item1, null, false);

            Assert.Equal(initiator, responder);
        }

        [Fact]
        public void OnlyTheExpectedResponderSharesTheInitiatorsSessionKeys()
        {
            var iIdentity = _kx.GenerateEphemeral();
            var rIdentity = _kx.GenerateEphemeral();

            (ChannelState, ChannelState) Handshake(Tuple<CurvePoint, BigInteger> answering)
            {
                var initiator = new HandshakeProtocol(iIdentity.Item2, iIdentity.Item1, HandshakeRole.Initiator);
                // Only the initiator is told which identity point to expect; the responder is
                // built from whatever key pair is passed in.
                initiator.SetPeerIdentity(rIdentity.Item1);
                var responder = new HandshakeProtocol(answering.Item2, answering.Item1, HandshakeRole.Responder);
                var challenge = responder.ProcessHelloAndCreateChallenge(initiator.CreateInitiatorHello());
                Assert.True(responder.VerifyResponse(initiator.ProcessChallenge(challenge)));
                return (initiator.CompleteHandshake(), responder.CompleteHandshake());
            }

            var (initiator, responder) = Handshake(rIdentity);
            AssertPaired(initiator, responder);

            // A fresh key pair answers in place of the expected responder, and VerifyResponse
            // still passes inside Handshake, so only the differing keys show the mismatch.
            var (fooled, impostor) = Handshake(_kx.GenerateEphemeral());
            Assert.NotEqual(fooled.SendKey, impostor.ReceiveKey);
        }
    }
}
