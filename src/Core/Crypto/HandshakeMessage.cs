/*
 * Carries one handshake step: byte-array fields for a payload, an ephemeral public key,
 * commitment, challenge, response and two proof values, plus step and sequence numbers. Only
 * Timestamp gets a value at construction, the current UTC time in Unix milliseconds.
 */
using System;

namespace Quarivio.Core.Crypto
{
    public class HandshakeMessage
    {
        public byte[] Payload { get; set; }
        public byte[] EphemeralPublicKey { get; set; }
        public byte[] Commitment { get; set; }
        public byte[] Challenge { get; set; }
        public byte[] Response { get; set; }
        public byte[] ProofS { get; set; }
        public byte[] ProofE { get; set; }
        public int Step { get; set; }
        public long Timestamp { get; set; }
        public int SequenceNumber { get; set; }

        public HandshakeMessage()
        {
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
