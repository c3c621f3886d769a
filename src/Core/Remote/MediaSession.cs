/*
 * Runs one encrypted UDP media path to a peer device. A timer sweeps the assembler, feeds its loss
 * ratio to Congestion, and pings every remote candidate until an authenticated ping or pong pins
 * an address. It then keeps that path alive and demotes it after 3 s without a pong. Outgoing tile
 * messages are fragmented, sealed, sent and cached so NACKs can be answered with the same packets.
 * Incoming reflector replies are matched by magic before decryption; sealed packets are dispatched
 * by kind. MediaSessionManager keeps at most one session per peer id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Quarivio.Core.Remote
{
    public sealed class MediaSession : IDisposable
    {
        private const int PingIntervalMs = 500;
        /// <summary>
        /// Timer period, and therefore also how often each candidate is probed while no path is
        /// pinned.
        /// </summary>
        private const int PunchProbeIntervalMs = 200;   // probe interval while punching
        private const int PunchTimeoutMs = 4000;        // probing gives up after this — keepalive continues
        private const int PathSilenceMs = 3000;         // no pong for this long = path down, fall back + repunch
        /// <summary>
        /// The retransmit cache keeps the newest 96 messages and trims oldest-first once sealed
        /// packets exceed 2 MB.
        /// </summary>
        private const int RetransmitCacheMessages = 96;
        private const long RetransmitCacheBytes = 2L << 20;

        /// <summary>
        /// Fragment plaintext is a 14-byte header followed by up to 1166 data bytes. FragPayload
        /// must match the stride FragmentAssembler uses.
        /// </summary>
        private const int FragHeaderSize = 14;
        private const int FragPayload = 1166;
        private const byte WireVersion = 1;
        private const byte KindFrag = 160;
        private const byte KindNack = 161;
        private const byte KindKeyReq = 162;
        private const byte KindPing = 163;
        private const byte KindPong = 164;

        public MediaRole Role { get; }
        public string PeerDeviceId { get; }

        private readonly SessionCrypto _crypto;
        private readonly MediaSocket _socket;
        private readonly FragmentAssembler _assembler = new FragmentAssembler();
        public CongestionController Congestion { get; } = new CongestionController();

        /// <summary>
        /// Deduplicated by IP and port, and copied to a snapshot on each punching tick, so
        /// candidates can be added before or after Start.
        /// </summary>
        private readonly List<IceCandidate> _remoteCandidates = new List<IceCandidate>();
        private readonly object _candidateLock = new object();

        private System.Threading.Timer _tickTimer;
        /// <summary>
        /// Int millisecond stamps from Environment.TickCount, always compared by subtraction.
        /// </summary>
        private int _punchStartedMs;
        private int _lastPongAtMs;
        private int _lastPingSentMs;
        /// <summary>
        /// True between pinning and silence demotion. It gates ConnectivityChanged so each
        /// transition is reported once.
        /// </summary>
        private bool _wasConnected;

        // retransmit cache: msgId → complete ciphertext fragment set, bounded by message count and bytes
        private readonly object _cacheLock = new object();
        private readonly Queue<uint> _cacheOrder = new Queue<uint>();
        private readonly Dictionary<uint, byte[][]> _fragCache = new Dictionary<uint, byte[][]>();
        private long _cacheBytes;
        /// <summary>
        /// Incremented atomically for each outgoing message, so the first message id is 1.
        /// </summary>
        private int _sendMsgId;
        private volatile bool _disposed;

        public event Action<byte[], bool> TileDatagramReady;
        public event Action KeyframeRequested;
        public event Action<bool> ConnectivityChanged;

        /// <summary>
        /// Needs both a pinned peer and a pong within the last 3 s. PinPath stamps the pong time,
        /// so a freshly pinned path counts as connected at once.
        /// </summary>
        public bool IsConnected { get { return _socket.PinnedPeer != null && (Environment.TickCount - Volatile.Read(ref _lastPongAtMs)) < PathSilenceMs; } }

        public MediaSession(MediaRole role, string peerDeviceId, byte[] ecdhSecret, byte[] sessionSalt)
        {
            Role = role; PeerDeviceId = peerDeviceId;
            _crypto = new SessionCrypto(ecdhSecret, sessionSalt, role == MediaRole.Host);
            _socket = new MediaSocket();
            // Both handlers run on the socket's receive thread. OnMessageComplete is reached
            // through the assembler's Accept call.
            _socket.DatagramReceived += OnDatagram;
            _assembler.MessageComplete += OnMessageComplete;
        }

        public void AddRemoteCandidates(IEnumerable<IceCandidate> candidates)
        {
            if (candidates == null) return;
            lock (_candidateLock)
            {
                foreach (IceCandidate c in candidates)
                {
                    bool dup = false;
                    foreach (IceCandidate ex in _remoteCandidates)
                        if (ex.Ip.Equals(c.Ip) && ex.Port == c.Port) { dup = true; break; }
                    if (!dup) _remoteCandidates.Add(c);
                }
            }
        }

        public int LocalPort { get { return _socket.LocalPort; } }

        public void Start()
        {
            if (_disposed) return;
            _socket.Start();
            _punchStartedMs = Environment.TickCount;
            // Backdating the last ping by one interval makes the first tick after pinning send a
            // keepalive immediately. unchecked keeps the subtraction from throwing near the
            // counter's limit.
            _lastPingSentMs = unchecked(_punchStartedMs - PingIntervalMs);
            // The first tick comes after 50 ms, then every 200 ms. Keepalives still wait for 500
            // ms to pass, so with 200 ms ticks they go out about 600 ms apart.
            _tickTimer = new System.Threading.Timer(OnTick, null, 50, PunchProbeIntervalMs);
        }

        private void OnTick(object state)
        {
            if (_disposed) return;
            try
            {
                int now = Environment.TickCount;
                // Timed-out partials are dropped and tallied before the loss ratio is copied into
                // Congestion on each tick.
                _assembler.Sweep();
                Congestion.NoteLoss(_assembler.RecentLossPct);

                IPEndPoint pinned = _socket.PinnedPeer;
                if (pinned == null)
                {
                    // Punching: probe all remote candidates while the punch window is open;
                    // the host keeps probing after it has expired.
                    if ((now - _punchStartedMs) <= PunchTimeoutMs || Role == MediaRole.Host)
                    {
                        IceCandidate[] snapshot;
                        lock (_candidateLock) snapshot = _remoteCandidates.ToArray();
                        // Every candidate gets a ping on each tick. The first authenticated ping
                        // or pong from any of them pins the path in OnDatagram.
                        foreach (IceCandidate c in snapshot) SendPing(c.ToEndPoint());
                    }
                    // Unpinned ticks stop here, so no keepalive, silence check or NACK runs until
                    // a path is pinned.
                    return;
                }

                // We have a pinned path. Keep it alive and react to silence.
                if (now - _lastPingSentMs >= PingIntervalMs)
                {
                    _lastPingSentMs = now;
                    SendPing(pinned);
                }
                if ((now - Volatile.Read(ref _lastPongAtMs)) > PathSilenceMs && _wasConnected)
                {
                    // The test is repeated with a fresh clock reading and a fresh read of the pong
                    // stamp, which the receive thread may have just updated, before the path is
                    // dropped.
                    if ((Environment.TickCount - Volatile.Read(ref _lastPongAtMs)) > PathSilenceMs)
                    {
                        // Pinned path has gone silent → demote back to punching
                        _wasConnected = false;
                        // Unpinning makes IsConnected false, turns sends into no-ops and sends the
                        // next tick back to probing. Resetting the punch start reopens the 4 s
                        // probe window for the admin side.
                        _socket.SetPeer(null);
                        _punchStartedMs = now;      // restart the punch window
                        try { ConnectivityChanged?.Invoke(false); } catch { }
                        RemoteDiag.Warn("Media", "media path silent; falling back and re-punching");
                    }
                }
                // NACK pass (admin receives): request missing fragments when recoverable.
                if (Role == MediaRole.Admin && IsConnected)
                {
                    // MissingForNack(2) yields at most two holes, from partials missing one or two
                    // fragments. ShouldNack also needs a measured RTT with twice the RTT under
                    // 3000 ms, plus 30 ms since the last NACK. Example: RTT 40 ms gives 80 < 3000,
                    // so a NACK is sent.
                    List<KeyValuePair<uint, ushort>> missing = _assembler.MissingForNack(2);
                    if (missing.Count > 0 && Congestion.ShouldNack(missing.Count, PathSilenceMs))
                    {
                        Congestion.NoteNackSent();
                        SendNack(missing);
                    }
                }
            }
            catch (Exception ex) { RemoteDiag.WarnThrottled("Media", "tick", "media tick failed: " + ex.Message, 5); }
        }

        /// <summary>
        /// Returns without sending while unpinned, so tiles passed in before pinning or after a
        /// silence demotion are dropped, not queued.
        /// </summary>
        public void SendTileDatagrams(List<byte[]> datagrams, bool keyframe)
        {
            if (_disposed || datagrams == null) return;
            IPEndPoint peer = _socket.PinnedPeer;
            if (peer == null) return;
            foreach (byte[] dg in datagrams)
            {
                if (dg == null || dg.Length == 0) continue;
                // unchecked lets the id wrap to uint when the int counter overflows.
                uint msgId = unchecked((uint)System.Threading.Interlocked.Increment(ref _sendMsgId));
                int total = dg.Length;
                // Ceiling division. Example: 3000 bytes gives (3000 + 1165) / 1166 = 3 fragments
                // of 1166, 1166 and 668 bytes.
                int fragCount = (total + FragPayload - 1) / FragPayload;
                if (fragCount > ushort.MaxValue) continue; // fragIndex is u16; a message above ~76MB is skipped
                byte[][] cacheSlice = new byte[fragCount][];
                // One plaintext buffer is rewritten for every fragment of this message. The sealed
                // packets, not this buffer, are what go into the cache.
                byte[] plaintext = new byte[FragHeaderSize + FragPayload];

                for (int i = 0; i < fragCount; i++)
                {
                    int offset = i * FragPayload;
                    int chunk = Math.Min(FragPayload, total - offset);
                    MediaWire.FragHeader fh = new MediaWire.FragHeader
                    {
                        StreamId = 0,
                        MessageId = msgId,
                        FragIndex = (ushort)i, FragCount = (ushort)fragCount,
                        Flags = (byte)(keyframe ? 1 : 0),
                        TotalLen = (uint)total
                    };
                    MediaWire.WriteFragHeader(plaintext, 0, ref fh);
                    Buffer.BlockCopy(dg, offset, plaintext, FragHeaderSize, chunk);
                    // Only the header plus this chunk is sealed, so the last fragment is shorter
                    // on the wire.
                    byte[] packet = _crypto.Seal(KindFrag, plaintext, 0, FragHeaderSize + chunk);
                    cacheSlice[i] = packet;
                    _socket.SendTo(packet, packet.Length, peer);
                }
                // The cache entry is added only after every fragment has been sent, so a NACK for
                // this message that arrives mid-send finds no entry.
                CacheFragments(msgId, cacheSlice);
            }
        }

        public void RequestKeyframe()
        {
            IPEndPoint peer = _socket.PinnedPeer;
            if (peer == null || _disposed) return;
            // The payload is only the version byte, and the receiver's KindKeyReq case does not
            // read it.
            byte[] payload = new byte[] { WireVersion };
            byte[] packet = _crypto.Seal(KindKeyReq, payload, 0, payload.Length);
            _socket.SendTo(packet, packet.Length, peer);
        }

        private void SendPing(IPEndPoint ep)
        {
            if (_disposed || ep == null) return;
            byte[] plain = new byte[1 + 8];
            plain[0] = WireVersion;
            // The sender's tick count travels in the ping and comes back unchanged in the pong,
            // where OnDatagram subtracts it to get the RTT.
            MediaWire.WriteI64(plain, 1, Environment.TickCount);
            byte[] packet = _crypto.Seal(KindPing, plain, 0, plain.Length);
            _socket.SendTo(packet, packet.Length, ep);
        }

        private void SendNack(List<KeyValuePair<uint, ushort>> missing)
        {
            IPEndPoint peer = _socket.PinnedPeer;
            if (peer == null) return;
            // Layout: version byte, u16 count, then 6 bytes per entry (u32 message id, u16
            // fragment index). Two entries make 15 bytes. HandleNack parses the same layout.
            byte[] plain = new byte[3 + missing.Count * 6];
            plain[0] = WireVersion;
            MediaWire.WriteU16(plain, 1, (ushort)missing.Count);
            for (int i = 0; i < missing.Count; i++)
            {
                MediaWire.WriteU32(plain, 3 + i * 6, missing[i].Key);
                MediaWire.WriteU16(plain, 7 + i * 6, missing[i].Value);
            }
            byte[] packet = _crypto.Seal(KindNack, plain, 0, plain.Length);
            _socket.SendTo(packet, packet.Length, peer);
        }

        private void CacheFragments(uint msgId, byte[][] frags)
        {
            // The size is summed from the sealed packets before the lock is taken.
            long bytes = 0; if (frags != null) foreach (byte[] f in frags) if (f != null) bytes += f.Length;
            lock (_cacheLock)
            {
                _fragCache[msgId] = frags;
                _cacheOrder.Enqueue(msgId);
                _cacheBytes += bytes;
                // Evicts oldest-first while there are more than 96 messages, or more than 2 MB as
                // long as more than one entry remains. So the newest message stays cached even if
                // it alone exceeds the byte limit.
                while (_cacheOrder.Count > RetransmitCacheMessages || (_cacheBytes > RetransmitCacheBytes && _cacheOrder.Count > 1))
                {
                    uint old = _cacheOrder.Dequeue();
                    byte[][] removed;
                    if (_fragCache.TryGetValue(old, out removed))
                    {
                        if (removed != null) foreach (byte[] f in removed) if (f != null) _cacheBytes -= f.Length;
                        _fragCache.Remove(old);
                    }
                }
            }
        }

        private void OnDatagram(byte[] buf, int len, IPEndPoint from)
        {
            if (_disposed) return;
            // Reflector replies are recognized by their leading magic before any decryption. 20
            // bytes is the smallest reply HandleReflectResponse reads (an IPv4 address).
            if (len >= 20 && MediaWire.ReadU32(buf, 0) == ReflectMagic)
            {
                HandleReflectResponse(buf, len);
                return;
            }
            byte kind; byte[] plain;
            if (!_crypto.Open(buf, len, out kind, out plain)) return;   // auth fail = drop silently
            switch (kind)
            {
                case KindFrag:
                    MediaWire.FragHeader fh;
                    if (!MediaWire.TryReadFragHeader(plain, plain.Length, out fh)) break;
                    // borrow the decrypted plaintext: [FragHeader(14)][data...] — read in place, no per-fragment copy
                    _assembler.Accept(ref fh, plain, FragHeaderSize, plain.Length - FragHeaderSize);
                    break;
                case KindPing:
                    // an authenticated ping pins the path if none is pinned yet
                    if (plain.Length >= 1 + 8)
                    {
                        // PinPath does nothing once a path is pinned, so pings from other
                        // addresses are still answered but do not move the path.
                        PinPath(from);
                        // echo back: cheap path that doubles as RTT measurement
                        byte[] pong = _crypto.Seal(KindPong, plain, 0, plain.Length);
                        // The pong goes back to the ping's source address whether or not it is
                        // pinned, so every probing candidate gets an answer.
                        _socket.SendTo(pong, pong.Length, from);
                    }
                    break;
                case KindPong:
                    if (plain.Length >= 1 + 8)
                    {
                        long sentMs = MediaWire.ReadI64(plain, 1);
                        // Negative differences are clamped to 0 before the sample reaches
                        // NotePong.
                        int rtt = (int)Math.Max(0, Environment.TickCount - sentMs);
                        Congestion.NotePong(rtt);
                        // This stamp feeds both IsConnected and the tick's silence check.
                        Interlocked.Exchange(ref _lastPongAtMs, Environment.TickCount);
                        PinPath(from);
                    }
                    break;
                case KindKeyReq:
                    // Exceptions from the handler stop here and never reach the socket's receive
                    // loop.
                    try { Action h = KeyframeRequested; if (h != null) h(); } catch { }
                    break;
                case KindNack:
                    HandleNack(plain);
                    break;
            }
        }

        private void PinPath(IPEndPoint from)
        {
            if (_socket.PinnedPeer == null)
            {
                // The first authenticated ping or pong pins the path.
                _socket.SetPeer(from);
                // Stamping a pong time here stops the tick's silence check from demoting the new
                // path before its first pong arrives.
                Interlocked.Exchange(ref _lastPongAtMs, Environment.TickCount);
                if (!_wasConnected)
                {
                    _wasConnected = true;
                    RemoteDiag.Info("Media", "media path pinned: " + (from != null ? from.ToString() : null) + " (" + Role.ToString() + ")");
                    try { ConnectivityChanged?.Invoke(true); } catch { }
                }
            }
        }

        private void HandleNack(byte[] plain)
        {
            // Entries are capped at 16, and the length is checked against 3 + count × 6 before any
            // read. Example: count 2 needs at least 15 bytes.
            if (plain.Length < 3 || plain[0] != WireVersion) return;
            int count = MediaWire.ReadU16(plain, 1);
            if (count <= 0 || count > 16 || plain.Length < 3 + count * 6) return;
            IPEndPoint peer = _socket.PinnedPeer; if (peer == null) return;
            lock (_cacheLock)
            {
                for (int i = 0; i < count; i++)
                {
                    uint msgId = MediaWire.ReadU32(plain, 3 + i * 6);
                    int fragIndex = MediaWire.ReadU16(plain, 7 + i * 6);
                    byte[][] cached;
                    // Resends the originally sealed packet unchanged. Ids no longer cached and
                    // out-of-range indices are skipped silently.
                    if (_fragCache.TryGetValue(msgId, out cached) && fragIndex < cached.Length && cached[fragIndex] != null)
                        _socket.SendTo(cached[fragIndex], cached[fragIndex].Length, peer);
                }
            }
        }

        /// <summary>
        /// Called by the assembler from inside Accept, on the receive thread.
        /// </summary>
        private void OnMessageComplete(byte[] message, bool keyframe)
        {
            try { Action<byte[], bool> h = TileDatagramReady; if (h != null) h(message, keyframe); } catch { }
        }

        /// <summary>Reflexive-address discovery: sends a reflect request to the
        /// <paramref name="server"/> and blocks up to <paramref name="timeoutMs"/> for the response.
        /// The response is matched by an 8-byte nonce so a stale reply can't be accepted.
        /// Returns the srflx candidate on success; null on timeout or server error.</summary>
        public IceCandidate DiscoverReflexive(IPEndPoint server, byte[] token16, int timeoutMs)
        {
            // Only one discovery can be waited on at a time, because the nonce, wait handle and
            // result are single fields shared with HandleReflectResponse.
            if (server == null || _disposed) return null;
            System.Threading.ManualResetEventSlim wait = null;
            try
            {
                // Starts the receive thread if Start has not run yet; MediaSocket.Start returns
                // early when already running. The reply arrives through OnDatagram.
                _socket.Start();
                byte[] nonce = new byte[8];
                using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                { rng.GetBytes(nonce); }
                wait = new System.Threading.ManualResetEventSlim(false);
                // The result is cleared and the nonce and wait handle are published before the
                // request is sent, so a fast reply finds them in place.
                _reflectResult = null;
                _reflectNonce = nonce;
                _reflectWait = wait;

                // Request layout: 4-byte magic, type byte 1, 8-byte nonce, then a 16-byte token
                // left zero wherever token16 is null or shorter.
                byte[] req = new byte[4 + 1 + 8 + 16];
                MediaWire.WriteU32(req, 0, ReflectMagic);
                req[4] = 1;
                Buffer.BlockCopy(nonce, 0, req, 5, 8);
                if (token16 != null) Buffer.BlockCopy(token16, 0, req, 13, Math.Min(16, token16.Length));
                _socket.SendTo(req, req.Length, server);

                // Blocks the calling thread. On timeout the result cleared earlier makes the
                // return value null.
                wait.Wait(timeoutMs);
                return _reflectResult;
            }
            catch { return null; }
            finally { _reflectNonce = null; _reflectWait = null; try { wait?.Dispose(); } catch { } }
        }

        // Reflector replies start with this magic and are handled before AEAD opening.
        private const uint ReflectMagic = 57108u;
        private volatile byte[] _reflectNonce;
        private volatile IceCandidate _reflectResult;
        private System.Threading.ManualResetEventSlim _reflectWait;

        private void HandleReflectResponse(byte[] buf, int len)
        {
            try
            {
                // Both fields are read once into locals. They are null outside a DiscoverReflexive
                // call, so unrequested replies are ignored.
                byte[] waitingNonce = _reflectNonce; var w = _reflectWait;
                if (waitingNonce == null || w == null) return;
                if (buf[4] != 1) return;
                bool nonceMatch = true;
                for (int i = 0; i < 8; i++) if (buf[5 + i] != waitingNonce[i]) { nonceMatch = false; break; }
                if (!nonceMatch) return;
                // Reply layout: magic, type byte 1 at offset 4, echoed nonce at 5 to 12, address
                // length at 13, the address, then a u16 port.
                int addrLen = buf[13];
                if (addrLen != 4 && addrLen != 16) return;     // IPv4 or IPv6 only
                // An IPv4 reply needs 20 bytes and an IPv6 reply needs 32.
                if (len < 14 + addrLen + 2) return;
                byte[] addrBytes = new byte[addrLen];
                Buffer.BlockCopy(buf, 14, addrBytes, 0, addrLen);
                ushort port = MediaWire.ReadU16(buf, 14 + addrLen);
                if (port == 0) return;     // reflector couldn't see us — drop, doesn't complete the wait
                _reflectResult = new IceCandidate { Type = CandidateType.ServerReflexive, Ip = new IPAddress(addrBytes), Port = port };
                // Set releases the waiting DiscoverReflexive call, which returns the candidate
                // just stored.
                w.Set();
            }
            catch { }
        }

        public void Dispose()
        {
            // Repeated calls do nothing. _disposed also makes OnTick, OnDatagram and the send
            // paths return early.
            if (_disposed) return;
            _disposed = true;
            try { _tickTimer?.Dispose(); } catch { }
            _tickTimer = null;
            try { _socket.Dispose(); } catch { }
            try { _crypto.Dispose(); } catch { }
            // Cleared under the cache lock so it cannot interleave with CacheFragments or
            // HandleNack.
            lock (_cacheLock) { _fragCache.Clear(); _cacheOrder.Clear(); _cacheBytes = 0; }
        }
    }

    public sealed class MediaSessionManager
    {
        /// <summary>
        /// Process-wide instance, created on first use.
        /// </summary>
        private static readonly Lazy<MediaSessionManager> _instance = new Lazy<MediaSessionManager>(() => new MediaSessionManager());
        public static MediaSessionManager Instance { get { return _instance.Value; } }

        /// <summary>
        /// Peer ids are compared case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, MediaSession> _sessions = new ConcurrentDictionary<string, MediaSession>(StringComparer.OrdinalIgnoreCase);

        public MediaSession Open(MediaRole role, string peerDeviceId, byte[] ecdhSecret, byte[] sessionSalt)
        {
            if (string.IsNullOrEmpty(peerDeviceId)) return null;
            // Any existing session for this id is removed and disposed first. The new session is
            // not started, so the caller must call Start.
            Close(peerDeviceId);   // one active media session per peer
            try
            {
                MediaSession s = new MediaSession(role, peerDeviceId, ecdhSecret, sessionSalt);
                _sessions[peerDeviceId] = s;
                return s;
            }
            catch (Exception ex) { RemoteDiag.Warn("Media", "media session open failed: " + ex.Message); return null; }
        }

        public MediaSession Get(string peerDeviceId)
        {
            if (string.IsNullOrEmpty(peerDeviceId)) return null;
            MediaSession s;
            return _sessions.TryGetValue(peerDeviceId, out s) ? s : null;
        }

        public void Close(string peerDeviceId)
        {
            if (string.IsNullOrEmpty(peerDeviceId)) return;
            MediaSession s;
            // The session is removed before it is disposed, so later Get calls no longer return a
            // session being torn down.
            if (_sessions.TryRemove(peerDeviceId, out s)) { try { s.Dispose(); } catch { } }
        }

        /// <summary>
        /// Keys on a ConcurrentDictionary is a snapshot, so removals made by Close during the loop
        /// do not disturb it.
        /// </summary>
        public void CloseAll() { foreach (string k in _sessions.Keys) Close(k); }
    }
}
