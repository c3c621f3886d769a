/*
 * Sends a PropagationSignal from this device to discovered peers and defines the binary wire
 * format used for it. BroadcastIncident stamps the signal with this device's ID and the current
 * Unix time and encodes it once with Encode. It then hands the same payload to FleetSupport for
 * each eligible peer on a separate task, counting attempts and confirmed deliveries. Encode and
 * Decode apply the same limits: a 64 KiB payload, 32 vector strings, 64 fingerprint buckets, 256
 * UTF-8 bytes per string, and a two-minute timestamp window. Both also require that the bucket
 * tallies sum to the declared total.
 */
namespace Quarivio.Core.Fleet {

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Quarivio.Core.Logging;
    using Quarivio.Core.Protection;

    /// <summary>
    /// Peer mesh over the fleet transport: sends the PropagationSignal (fingerprint
    /// and attacker vector) from this device to every peer with Quarivio on the network.
    /// </summary>
    public sealed class FleetPeerMesh : IPeerMesh
    {
        private readonly FleetIdentity _identity;
        private readonly FleetDiscovery _discovery;
        private readonly FleetSupport _support;

        internal const int MaxPropagationPayloadBytes = 64 * 1024;
        internal const int MaxAttackerVectorEntries = 32;
        internal const int MaxFingerprintBuckets = 64;
        internal const int MaxWireTextBytes = 256;
        internal const int MaxFingerprintTally = 1000000;
        internal static readonly TimeSpan SignalFreshnessWindow = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Throws on invalid bytes or unpaired surrogates instead of substituting replacement
        /// characters; TryReadBoundedString and IsBoundedWireText turn those throws into
        /// rejections.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>
        /// Both counters change through Interlocked because the delivery tasks update them
        /// concurrently.
        /// </summary>
        private long _broadcastsAttempted;
        private long _peersReached;

        /// <summary>Broadcast payloads dispatched to peers.</summary>
        public long BroadcastsAttempted => Interlocked.Read(ref _broadcastsAttempted);

        /// <summary>Successful deliveries to individual peers.</summary>
        public long PeersReached => Interlocked.Read(ref _peersReached);

        public FleetPeerMesh(FleetIdentity identity, FleetDiscovery discovery, FleetSupport support)
        {
            _identity  = identity;
            _discovery = discovery;
            _support   = support;
        }

        public void BroadcastIncident(PropagationSignal signal)
        {
            // Returns silently unless the signal, discovery, support and a valid local device ID
            // are all present.
            if (signal == null || _identity == null
                || !SupportSessionManager.IsValidDeviceId(_identity.DeviceId)
                || _discovery == null || _support == null) return;

            // Overwrites the caller's OriginDeviceId and Timestamp, so the passed-in signal object
            // itself changes, and Encode's freshness check then passes.
            signal.OriginDeviceId = _identity.DeviceId;
            signal.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            List<FleetPeer> peers;
            byte[] payload;
            try
            {
                payload = Encode(signal);
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("FleetMesh", "encode failed: " + ex.Message); } catch { }
                return;
            }

            // Counted after a successful encode but before the peer lookup, so a broadcast that
            // finds no peers still counts as an attempt.
            Interlocked.Increment(ref _broadcastsAttempted);
            try
            {
                // Eligible peers run Quarivio, have a StaticPublicBlob and are not this device,
                // compared case-insensitively; a discovery failure counts as having no peers.
                peers = _discovery.GetPeers()
                         .Where(p => p != null && p.Status == FleetPeerStatus.HasQuarivio
                                && p.StaticPublicBlob != null
                                && !string.Equals(p.DeviceId, _identity?.DeviceId, StringComparison.OrdinalIgnoreCase))
                         .ToList();
            }
            catch
            {
                peers = new List<FleetPeer>();
            }
            if (peers.Count == 0)
            {
                try { EventLogger.Instance.Info("FleetMesh", "propagation signal from " + signal.OriginDeviceId + " — no peers online"); } catch { }
                return;
            }

            foreach (var peer in peers)
            {
                var capturedPeer = peer;
                // Each send runs on its own task and the method does not wait for them. The log
                // line below therefore reports dispatch, not delivery, and PeersReached rises
                // later as sends succeed.
                Task.Run(async () =>
                {
                    try
                    {
                        if (await _support.SendPropagationSignalAsync(capturedPeer, payload).ConfigureAwait(false))
                            Interlocked.Increment(ref _peersReached);
                    }
                    catch { }
                });
            }
            try { EventLogger.Instance.Info("FleetMesh", "propagation signal from " + signal.OriginDeviceId + " dispatched to " + peers.Count + " peer(s)"); } catch { }
        }

        // ------------------------------------------------------------ wire format

        public static byte[] Encode(PropagationSignal signal)
        {
            // These checks mirror Decode's checks, so any payload Encode emits within the
            // freshness window decodes again. A null signal fails the first check and never
            // reaches signal.Timestamp.
            if (!IsBoundedWireText(signal?.OriginDeviceId, MaxWireTextBytes) || !IsFreshTimestamp(signal.Timestamp))
                throw new InvalidDataException("Invalid propagation identity or timestamp.");
            var vector = signal.AttackerVector ?? Array.Empty<string>();
            if (vector.Length > MaxAttackerVectorEntries || vector.Any(value => !IsBoundedWireText(value, MaxWireTextBytes)))
                throw new InvalidDataException("Invalid propagation attacker vector.");
            var fingerprint = signal.LocalFingerprint ?? new Fingerprint();
            // 64000000 is MaxFingerprintBuckets times MaxFingerprintTally (64 × 1,000,000), the
            // largest sum the buckets can reach.
            if (fingerprint.Total < 0 || fingerprint.Total > 64000000
                || fingerprint.Buckets == null || fingerprint.Buckets.Count > MaxFingerprintBuckets)
                throw new InvalidDataException("Invalid propagation fingerprint.");
            long bucketTotal = 0;
            foreach (var bucket in fingerprint.Buckets)
            {
                if (!IsBoundedWireText(bucket.Key, MaxWireTextBytes) || bucket.Value <= 0 || bucket.Value > MaxFingerprintTally)
                    throw new InvalidDataException("Invalid propagation fingerprint bucket.");
                // The sum must equal Total exactly; for example, buckets of 3 and 5 require a
                // Total of 8.
                bucketTotal = checked(bucketTotal + bucket.Value);
            }
            if (bucketTotal != fingerprint.Total) throw new InvalidDataException("Propagation fingerprint total does not match its buckets.");
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Layout: int32 version 1, origin string, int64 timestamp, int32 vector count and
                // its strings, int64 total, int32 bucket count, then a key string and an int32
                // tally for each bucket. BinaryWriter prefixes each string with its UTF-8 byte
                // length as a 7-bit varint.
                bw.Write(1);
                bw.Write(signal.OriginDeviceId);
                bw.Write(signal.Timestamp);
                bw.Write(vector.Length);
                foreach (var v in vector) bw.Write(v);
                bw.Write(fingerprint.Total);
                // Writing 0 for an empty dictionary gives the same bytes as writing its Count.
                if (fingerprint.Buckets.Count == 0) bw.Write(0);
                else
                {
                    bw.Write(fingerprint.Buckets.Count);
                    foreach (var kv in fingerprint.Buckets) { bw.Write(kv.Key ?? string.Empty); bw.Write(kv.Value); }
                }
                bw.Flush();
                // Size is checked after writing, so an oversized signal throws instead of
                // producing a payload that Decode would reject.
                if (ms.Length > MaxPropagationPayloadBytes) throw new InvalidDataException("Propagation payload is too large.");
                return ms.ToArray();
            }
        }

        public static PropagationSignal Decode(byte[] payload)
        {
            // Fewer than 8 bytes cannot hold the version and a string. Any malformed input returns
            // null rather than throwing.
            if (payload == null || payload.Length < 8 || payload.Length > MaxPropagationPayloadBytes) return null;
            try
            {
                using (var ms = new MemoryStream(payload))
                using (var br = new BinaryReader(ms, Encoding.UTF8))
                {
                    // Only version 1 is understood.
                    if (br.ReadInt32() != 1) return null;
                    if (!TryReadBoundedString(br, MaxWireTextBytes, out string origin)) return null;
                    long timestamp = br.ReadInt64();
                    if (!IsFreshTimestamp(timestamp)) return null;
                    var signal = new PropagationSignal { OriginDeviceId = origin, Timestamp = timestamp };
                    int n = br.ReadInt32();
                    if (n < 0 || n > MaxAttackerVectorEntries) return null;
                    var vector = new string[n];
                    for (int i = 0; i < n; i++) if (!TryReadBoundedString(br, MaxWireTextBytes, out vector[i])) return null;
                    signal.AttackerVector = vector;
                    long total = br.ReadInt64();
                    if (total < 0 || total > 64000000) return null;
                    int m = br.ReadInt32();
                    if (m < 0 || m > MaxFingerprintBuckets) return null;
                    var fp = new Fingerprint { Total = total };
                    long bucketTotal = 0;
                    for (int i = 0; i < m; i++)
                    {
                        // Duplicate keys are rejected, since Encode writes from a dictionary and
                        // cannot produce them.
                        if (!TryReadBoundedString(br, MaxWireTextBytes, out string k) || fp.Buckets.ContainsKey(k)) return null;
                        int v = br.ReadInt32();
                        if (v <= 0 || v > MaxFingerprintTally) return null;
                        bucketTotal = checked(bucketTotal + v);
                        fp.Buckets[k] = v;
                    }
                    // Rejects bytes left after the last bucket and totals that disagree with the
                    // bucket sum.
                    if (bucketTotal != total || ms.Position != ms.Length) return null;
                    signal.LocalFingerprint = fp;
                    return signal;
                }
            }
            catch
            {
                return null;
            }
        }


        internal static bool IsFreshTimestamp(long timestamp)
        {
            // Accepts timestamps up to 120 seconds either side of now; with now at 1000, the range
            // is 880 to 1120 inclusive. Encode and Decode both apply this check, so a signal must
            // be encoded and decoded within that window of its stamp.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long window = (long)SignalFreshnessWindow.TotalSeconds;
            return timestamp >= now - window && timestamp <= now + window;
        }

        private static bool TryReadBoundedString(BinaryReader reader, int maxUtf8Bytes, out string value)
        {
            value = null;
            int length = 0;
            int shift = 0;
            // Parses BinaryWriter's 7-bit length prefix. Each byte adds its low 7 bits, least
            // significant group first, and a byte with a clear high bit ends the prefix. The fifth
            // byte may use only its low 4 bits, which keeps the value within 32 bits. Example:
            // 0xC8 0x01 gives 72 + (1 << 7) = 200.
            for (int i = 0; i < 5; i++)
            {
                int next = reader.ReadByte();
                if (i == 4 && (next & 0xF0) != 0) return false;
                length |= (next & 0x7F) << shift;
                if ((next & 0x80) == 0)
                {
                    // A zero length is rejected, matching IsBoundedWireText's refusal of empty
                    // text. A length beyond the remaining stream is refused before any bytes are
                    // read.
                    if (length <= 0 || length > maxUtf8Bytes || length > reader.BaseStream.Length - reader.BaseStream.Position) return false;
                    byte[] bytes = reader.ReadBytes(length);
                    if (bytes.Length != length) return false;
                    try { value = StrictUtf8.GetString(bytes); }
                    catch { return false; }
                    // Checks the decoded text again, so padding whitespace or control characters
                    // are rejected just as on the encode side.
                    return IsBoundedWireText(value, maxUtf8Bytes);
                }
                shift += 7;
            }
            return false;
        }

        private static bool IsBoundedWireText(string value, int maxUtf8Bytes)
        {
            // Rejects null, empty or all-whitespace text and text with leading or trailing
            // whitespace. It then rejects text over the byte limit, text that cannot be encoded,
            // and text with control characters.
            if (string.IsNullOrWhiteSpace(value) || !string.Equals(value, value.Trim(), StringComparison.Ordinal)) return false;
            try { if (StrictUtf8.GetByteCount(value) > maxUtf8Bytes) return false; }
            catch { return false; }
            foreach (char c in value)
            {
                if (char.IsControl(c)) return false;
            }
            return true;
        }
    }
}
