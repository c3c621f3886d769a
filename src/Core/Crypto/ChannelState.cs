/*
 * Holds one channel's send and receive keys, nonces, counters, timing values and a chain key as
 * settable properties. Destroy is its only logic: it zeroes the key material and marks the channel
 * as not established.
 */
using System;

namespace Quarivio.Core.Crypto
{
    public class ChannelState
    {
        public byte[] SendKey { get; set; }
        public byte[] ReceiveKey { get; set; }
        public byte[] SendNonce { get; set; }
        public byte[] ReceiveNonce { get; set; }
        public int SendCounter { get; set; }
        public int ReceiveCounter { get; set; }
        public bool IsEstablished { get; set; }
        public DateTime EstablishedAt { get; set; }
        public DateTime LastRotation { get; set; }
        public byte[] ChainKey { get; set; }

        public ChannelState()
        {
            SendCounter = 0;
            ReceiveCounter = 0;
            IsEstablished = false;
        }

        /// <summary>
        /// Each non-null array is cleared in place before the property is nulled, so any other
        /// reference to the same array also sees zeros. Counters and timestamps keep their values.
        /// </summary>
        public void Destroy()
        {
            if (SendKey != null) Array.Clear(SendKey, 0, SendKey.Length);
            if (ReceiveKey != null) Array.Clear(ReceiveKey, 0, ReceiveKey.Length);
            if (SendNonce != null) Array.Clear(SendNonce, 0, SendNonce.Length);
            if (ReceiveNonce != null) Array.Clear(ReceiveNonce, 0, ReceiveNonce.Length);
            if (ChainKey != null) Array.Clear(ChainKey, 0, ChainKey.Length);
            SendKey = null;
            ReceiveKey = null;
            SendNonce = null;
            ReceiveNonce = null;
            ChainKey = null;
            IsEstablished = false;
        }
    }
}
