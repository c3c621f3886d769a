/*
 * Rebuilds tile messages from fragments that MediaSession has already decrypted. Accept copies
 * each fragment's bytes into a per-message buffer keyed by message id. Once every fragment index
 * has arrived, it removes the partial and raises MessageComplete outside the lock. Partials are
 * capped by count and by total bytes, evicted oldest-arrival first, and dropped by Sweep after 350
 * ms. Each delivery or drop is tallied into a two-second window whose ratio becomes RecentLossPct,
 * a fraction from 0 to 1. MissingForNack lists the holes in nearly complete partials, and one lock
 * guards all of this state.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Reassembles fragmented tile messages off the media socket and tracks a
    /// recent-loss signal the congestion controller and NACK logic read. All
    /// buffers are allocated once per message lifetime; there is no per-fragment
    /// allocation (payloads are copied out of the shared receive buffer).
    /// </summary>
    public sealed class FragmentAssembler
    {
        /// <summary>
        /// Before a partial is created, old ones are evicted until fewer than 8 remain and the new
        /// buffer fits within the 8 MB total.
        /// </summary>
        private const int MaxConcurrentMessages = 8;
        private const long MaxReassemblyBytes = 8L << 20; // 8 MB bounded across all partials
        private const int PartialTimeoutMs = 350;
        /// <summary>
        /// Fragment stride: fragment i is written at offset i × 1166, so this must equal
        /// MediaSession's FragPayload used when splitting.
        /// </summary>
        private const int FragPayload = 1166;

        /// <summary>
        /// Reassembly state for one message id. Have marks the indices received and HaveCount
        /// counts them, so the message is complete when HaveCount equals FragCount.
        /// </summary>
        private sealed class Partial
        {
            public uint MessageId;
            public ushort FragCount;
            public uint TotalLen;
            public bool Keyframe;
            public byte[] Buffer;
            public bool[] Have;
            public int HaveCount;
            public long FirstSeenMs;
            public long ArrivalSeq; // monotonic arrival counter for deterministic LRU eviction
        }

        private readonly object _lock = new object();
        private readonly Dictionary<uint, Partial> _partials = new Dictionary<uint, Partial>();
        /// <summary>
        /// Sum of TotalLen over all live partials. It rises when a partial is created and falls on
        /// completion, sweep and eviction.
        /// </summary>
        private long _bufferedBytes;
        private long _arrivalCounter;

        // loss accounting: drops vs deliveries in a rolling 2 s epoch
        private int _windowDelivered;
        private int _windowDropped;
        private double _recentLossPct;
        private long _lossWindowStartMs;

        /// <summary>
        /// Raised with the reassembled bytes and the keyframe flag (bit 0 of the header flags), on
        /// the thread that called Accept.
        /// </summary>
        public event Action<byte[], bool> MessageComplete;

        public double RecentLossPct
        {
            get { lock (_lock) return _recentLossPct; }
        }

        /// <summary>Copies one authenticated fragment in. payload is the reused receive buffer;
        /// dataOff/dataLen address this fragment's bytes inside it.</summary>
        public void Accept(ref MediaWire.FragHeader h, byte[] payload, int dataOff, int dataLen)
        {
            if (payload == null || dataLen <= 0) return;
            byte[] outBuf = null;
            bool keyframe = false;
            lock (_lock)
            {
                Partial p;
                if (!_partials.TryGetValue(h.MessageId, out p))
                {
                    // Reached only when no partial exists for this id: a one-fragment message
                    // whose length equals TotalLen is copied out and delivered without creating a
                    // partial.
                    if (h.FragCount == 1 && dataLen == h.TotalLen)
                    {
                        // Single-fragment fast path: no partial round-trip,
                        // one copy, deliver directly.
                        outBuf = new byte[dataLen];
                        Buffer.BlockCopy(payload, dataOff, outBuf, 0, dataLen);
                        keyframe = (h.Flags & 1) != 0;
                        NoteOutcomeLocked(true);
                    }
                    else
                    {
                        // Eviction runs before the new partial is added, so the new one can never
                        // be chosen as the victim.
                        EnsureCapacityLocked((int)h.TotalLen);
                        p = new Partial
                        {
                            MessageId = h.MessageId,
                            FragCount = h.FragCount,
                            TotalLen = h.TotalLen,
                            Keyframe = (h.Flags & 1) != 0,
                            Buffer = new byte[h.TotalLen],
                            Have = new bool[h.FragCount],
                            FirstSeenMs = Environment.TickCount64,
                            ArrivalSeq = _arrivalCounter++
                        };
                        _partials[h.MessageId] = p;
                        _bufferedBytes += h.TotalLen;
                    }
                }

                // Fragments whose count or total length disagree with the partial, out-of-range
                // indices and duplicates are all ignored, so a repeated fragment never inflates
                // HaveCount.
                if (p != null && h.FragCount == p.FragCount && h.TotalLen == p.TotalLen
                    && h.FragIndex < p.FragCount && !p.Have[h.FragIndex])
                {
                    long offset = h.FragIndex * (long)FragPayload;
                    // Keeps the write inside the message buffer. Example: with TotalLen 3000,
                    // index 2 starts at offset 2332, so at most 668 bytes fit.
                    if (offset + dataLen <= p.TotalLen)
                    {
                        Buffer.BlockCopy(payload, dataOff, p.Buffer, (int)offset, dataLen);
                        p.Have[h.FragIndex] = true;
                        p.HaveCount++;
                        if (p.HaveCount == p.FragCount)
                        {
                            _partials.Remove(p.MessageId);
                            _bufferedBytes -= p.TotalLen;
                            outBuf = p.Buffer;
                            keyframe = p.Keyframe;
                            NoteOutcomeLocked(true);
                        }
                    }
                }
            }

            // The handler runs after the lock is released, so its work never holds up other
            // fragments or Sweep. Its exceptions are logged and not passed back to the caller.
            if (outBuf != null)
            {
                Action<byte[], bool> h2 = MessageComplete;
                if (h2 != null)
                {
                    try { h2(outBuf, keyframe); }
                    catch (Exception ex) { RemoteDiag.WarnThrottled("Media", "complete", "message handler failed: " + ex.Message, 5); }
                }
            }
        }

        /// <summary>
        /// Returns up to maxMissing (message id, fragment index) pairs, drawn only from partials
        /// with between 1 and maxMissing holes. With maxMissing 2, a partial missing 3 fragments is
        /// skipped entirely.
        /// </summary>
        public List<KeyValuePair<uint, ushort>> MissingForNack(int maxMissing)
        {
            List<KeyValuePair<uint, ushort>> list = new List<KeyValuePair<uint, ushort>>();
            lock (_lock)
            {
                foreach (Partial p in _partials.Values)
                {
                    int missing = p.FragCount - p.HaveCount;
                    if (missing <= 0 || missing > maxMissing) continue;
                    for (ushort i = 0; i < p.FragCount && list.Count < maxMissing; i++)
                    {
                        if (!p.Have[i]) list.Add(new KeyValuePair<uint, ushort>(p.MessageId, i));
                    }
                }
            }
            return list;
        }

        /// <summary>Drops partials that have sat too long without completing (their outcome
        /// feeds the recent-loss signal).</summary>
        public void Sweep()
        {
            // Each timed-out partial counts as one drop. Ids are collected first because the
            // dictionary cannot be modified while it is being enumerated.
            lock (_lock)
            {
                long now = Environment.TickCount64;
                List<uint> stale = null;
                foreach (KeyValuePair<uint, Partial> kv in _partials)
                {
                    if (now - kv.Value.FirstSeenMs > PartialTimeoutMs)
                    {
                        if (stale == null) stale = new List<uint>();
                        stale.Add(kv.Key);
                    }
                }
                if (stale != null)
                {
                    foreach (uint id in stale)
                    {
                        _bufferedBytes -= _partials[id].TotalLen;
                        _partials.Remove(id);
                        NoteOutcomeLocked(false);
                    }
                }
            }
        }

        // Evict the partial with the lowest arrival sequence (LRU).
        // Arrival sequence gives a deterministic oldest-first order, so the most
        // recent partials survive a burst of new tile messages.
        private void EnsureCapacityLocked(int incomingBytes)
        {
            // Loops because a single eviction may not free enough bytes. Example: with 7 partials
            // the count limit passes, but eviction continues while the bytes would still exceed 8
            // MB.
            while (_partials.Count >= MaxConcurrentMessages || _bufferedBytes + incomingBytes > MaxReassemblyBytes)
            {
                uint oldestId = 0;
                long oldestSeq = long.MaxValue;
                bool found = false;
                foreach (KeyValuePair<uint, Partial> kv in _partials)
                {
                    if (kv.Value.ArrivalSeq < oldestSeq) { oldestSeq = kv.Value.ArrivalSeq; oldestId = kv.Key; found = true; }
                }
                // When nothing is left to evict the loop stops, so a message larger than 8 MB
                // still gets its partial.
                if (!found) break;
                _bufferedBytes -= _partials[oldestId].TotalLen;
                _partials.Remove(oldestId);
                // Evictions are counted as drops, the same as timeouts.
                NoteOutcomeLocked(false);
            }
        }

        private void NoteOutcomeLocked(bool delivered)
        {
            long now = Environment.TickCount64;
            // The window closes lazily, on the first outcome after 2 s. The closed window's ratio
            // becomes RecentLossPct before this outcome starts the new window. Example: 45
            // delivered and 5 dropped gives 5 / 50 = 0.1. On the first call the start time is 0,
            // so an empty window closes and the ratio is 0.
            if (now - _lossWindowStartMs >= 2000)
            {
                int total = _windowDelivered + _windowDropped;
                _recentLossPct = total > 0 ? (double)_windowDropped / total : 0;
                _windowDelivered = 0;
                _windowDropped = 0;
                _lossWindowStartMs = now;
            }
            if (delivered) _windowDelivered++; else _windowDropped++;
        }
    }
}
