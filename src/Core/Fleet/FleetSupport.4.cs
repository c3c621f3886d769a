using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Remote;
using Quarivio.Core.Settings;

namespace Quarivio.Core.Fleet
{
    #region FleetSupport
    public partial class FleetSupport : IDisposable
    {
        /// <summary>
        /// The trailing NUL ends each domain label so it cannot run into the bytes that follow it.
        /// </summary>
        static readonly byte[] AuthDomain = Encoding.ASCII.GetBytes("Quarivio.Remote.Auth.v2\0");
        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

        /// <summary>
        /// A single static object, so the mutex is shared by all instances.
        /// </summary>
        static readonly object _sendClientLock = new object();     // per-socket send mutex
        static readonly byte[] SessionPacketDomain = Encoding.ASCII.GetBytes("Quarivio.Remote.Session.Packet.v1\0");
        static readonly byte[] SessionPacketKeyDomain = Encoding.ASCII.GetBytes("Quarivio.Remote.Session.Packet.Key.v1\0");
        static readonly byte[] PairwiseSupportDomain = Encoding.ASCII.GetBytes("Quarivio.Remote.Pairwise.Support.v1\0");

        public class RemoteTilesReceived {
            public ParsedTileFrame Frame;       // typed tile view: full-frame Payload + per-tile rects/CRCs
            public byte[] Raw;                  // original opened cleartext
            public int LatencyMs;
        }

        public class RemoteCursorReceived {
            public CursorUpdateCodec.ParsedCursorUpdate Update;
        }

        public class RemoteResumeAckEventArgs : EventArgs {
            public bool Granted;
            public int RemainingMinutes;
            public RemotePermissions GrantedPermissions;
        }

        public class SessionRequestResult {
            public string DeviceId { get; set; }
            public bool Granted { get; set; }
            public TimeSpan Duration { get; set; }
            public byte[] Token { get; set; }
            public RemotePermissions GrantedPermissions { get; set; }
            public string Detail { get; set; }
        }

        public class ScreenshotResult {
            public string DeviceId { get; set; }
            public byte[] JpegBytes { get; set; }   // null when denied/timed out
            public bool Captured { get; set; }
            public string Detail { get; set; }      // host's deny reason (e.g. policy off)
        }

        internal sealed class PendingPeerRequest<T> {
            internal PendingPeerRequest(string expectedSenderDeviceId) {
                ExpectedSenderDeviceId = expectedSenderDeviceId;
                // Continuations run asynchronously so whoever completes the request does not run
                // the waiter's code inline on its own thread.
                Completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            internal string ExpectedSenderDeviceId { get; }
            internal TaskCompletionSource<T> Completion { get; }
            internal int RequestedDurationMinutes { get; set; }
            internal RemotePermissions RequestedPermissions { get; set; }
        }

        internal sealed class SessionRequestFrame {
            internal long CorrelationId;
            internal int DurationMinutes;
            internal RemotePermissions RequestedPermissions;
            internal string AdminLabel;
        }

        internal sealed class SessionResponseFrame {
            internal long CorrelationId;
            internal bool Granted;
            internal int DurationMinutes;
            internal RemotePermissions GrantedPermissions;
            internal string Detail;
            internal byte[] Token;
            // media-plane offer
            internal bool HasMedia;
            internal ushort MediaPort;
            internal byte[] MediaSalt;
            internal List<IceCandidate> MediaCandidates;
        }

        public class RemoteMonitorInfo {
            public int Index;
            public int X;
            public int Y;
            public int Width;
            public int Height;
            public bool Primary;
            public string Name;
        }

        public class MonitorListEventArgs {
            public int Count { get; set; }
            public List<RemoteMonitorInfo> Monitors { get; set; }
        }

        public class RemoteSessionStateEventArgs {
            public bool Paused;
            public bool InputBlocked;
        }

        public class RemoteFileAckEventArgs {
            public string FileId;
            public string FileName;
            public long BytesReceived;
            public long TotalBytes;
            public byte Status;
        }

        private class RateBucket { public DateTime WindowStart = DateTime.UtcNow; public int Count; }

        public class RemoteClickPulseEventArgs : EventArgs {
            public double XNorm;
            public double YNorm;
        }

        internal enum SessionPacketClass {
            None = 0,
            Handshake = 1,
            ActiveSession = 2,
        }

        private bool TryOpenHostMediaSession(FleetPeer adminPeer, out ushort mediaPort, out byte[] salt,
            out List<IceCandidate> candidates) {
            mediaPort = 0; salt = null; candidates = null;
            try {
                if (adminPeer?.StaticPublicBlob == null ||
                    (SupportSessionManager.Instance.Permissions & RemotePermissions.View) == 0) return false;
                // Only a host with an active session token advertises a media endpoint.
                byte[] sessionToken = SupportSessionManager.Instance.SessionToken;
                // Without a session token there is nothing to bind the media keys to, so no
                // endpoint is advertised.
                if (sessionToken == null) return false;
                byte[] secret = null;
                try {
                    secret = DeriveTokenBoundMediaSecret(adminPeer, sessionToken);
                    if (secret == null) return false;
                    salt = new byte[16];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                    var session = MediaSessionManager.Instance.Open(MediaRole.Host,
                                                                     adminPeer.DeviceId, secret, salt);
                    if (session == null) return false;
                    // Callbacks swallow exceptions because they run on the media session's
                    // threads, where a throw would escape this class.
                    session.KeyframeRequested += () => { try { _pipeline?.ForceKeyframe(); } catch { } };
                    session.ConnectivityChanged += alive => {
                        // When the direct link drops, media control is released so frames go back
                        // through the fleet channel.
                        try { if (!alive) _pipeline?.Controller.ReleaseMediaControl(); } catch { }
                    };
                    session.Start();
                    // The OS-assigned local port is read only after Start, which is when the
                    // socket is bound.
                    mediaPort = (ushort)session.LocalPort;
                    candidates = IceCandidate.GatherLocal(mediaPort);
                    AddReflexiveCandidate(session, candidates);
                    RemoteDiag.Info("Media", "host media session open on UDP " + mediaPort);
                    return true;
                } finally {
                    // Clear both token-derived copies deterministically.
                    Array.Clear(sessionToken, 0, sessionToken.Length);
                    // The secret is cleared on every exit path, including when Open or Start
                    // throws.
                    if (secret != null) Array.Clear(secret, 0, secret.Length);
                }
            } catch (Exception ex) { RemoteDiag.Warn("Media", "host media open failed: " + ex.Message); return false; }
        }

        void HandleMediaOffer(OpenedFleetPacket packet) {
            try {
                byte[] body = packet.Plaintext;
                // The fixed header before the candidate list takes 15 bytes (4 + 8 + 1 + 2), so
                // anything shorter than 16 cannot hold a list.
                if (body == null || body.Length < 16) return;
                // Candidates are accepted only from the admin bound to the active session, and
                // only into a media session that this host already opened.
                if (!SupportSessionManager.Instance.IsActive) return;             // host has no session
                if (!string.Equals(SupportSessionManager.Instance.AdminDeviceId, packet.SenderDeviceId,
                                   StringComparison.Ordinal)) return;             // not our admin
                var session = MediaSessionManager.Instance.Get(packet.SenderDeviceId);
                if (session == null) return;                                      // no media session open
                using (var ms = new MemoryStream(body))
                using (var rd = new BinaryReader(ms, Encoding.UTF8)) {
                    // The wire layout mirrors SendMediaOfferAsync: int32 version 1, an int64 the
                    // host ignores, a flag byte of 1, the admin's UDP port, then the candidate
                    // list.
                    if (rd.ReadInt32() != 1) return;
                    rd.ReadInt64();
                    if (rd.ReadByte() != 1) return;
                    ushort adminPort = rd.ReadUInt16();                            // admin's media port
                    // The body must be consumed exactly. Trailing bytes reject the whole offer
                    // rather than being silently ignored.
                    if (!TryReadCandidateListStrict(rd, out var candidates) || ms.Position != ms.Length) return;
                    var senderPeer = SenderPeerFromPacket(packet);
                    // The admin's address as seen by the fleet channel is added alongside its
                    // advertised port. This gives a candidate even when the admin's self-gathered
                    // list misses its reachable address.
                    if (senderPeer?.IpAddress != null && adminPort != 0)
                        candidates.Add(new IceCandidate {
                            Type = 1, Ip = senderPeer.IpAddress,
                            Port = adminPort
                        });
                    session.AddRemoteCandidates(candidates);
                    RemoteDiag.Info("Media", "media offer accepted: " + candidates.Count + " admin candidates");
                }
            } catch (Exception ex) { RemoteDiag.Warn("Media", "media offer: " + ex.Message); }
        }

        bool TrySendFrameViaMedia(List<byte[]> datagrams) {
            try {
                var adminPeer = _activeAdminPeer;
                if (adminPeer == null) return false;
                var session = MediaSessionManager.Instance.Get(adminPeer.DeviceId);
                // A false return means the frame did not go over the direct link, including when
                // the session exists but is not yet connected.
                if (session == null || !session.IsConnected) return false;
                // Bit 0 of byte 5 in the first datagram marks a keyframe. Shorter or null first
                // datagrams are treated as non-keyframes.
                bool keyframe = datagrams.Count > 0 && datagrams[0] != null && datagrams[0].Length > 5
                    && (datagrams[0][5] & 0x01) != 0;
                session.SendTileDatagrams(datagrams, keyframe);
                int target = 0, ceiling = 0; double cost = 0;
                // Bitrate targets are pushed to the encoder only on ticks where the congestion
                // controller reports a change.
                if (session.Congestion.TickTargets(out target, out ceiling, out cost)) {
                    _pipeline?.Controller.ApplyTargetBitrate(target, ceiling, cost);
                }
                return true;
            } catch { return false; }
        }

        void OpenAdminMediaSession(FleetPeer hostPeer, ushort hostMediaPort, byte[] salt,
            List<IceCandidate> hostCandidates, byte[] sessionToken, RemotePermissions grantedPermissions) {
            try {
                // These checks match the host side: 16-byte salt, 32-byte token and View
                // permission. Without them the two ends could not derive matching keys.
                if (hostPeer?.StaticPublicBlob == null || salt == null || salt.Length != 16 ||
                    sessionToken == null || sessionToken.Length != 32 ||
                    (grantedPermissions & RemotePermissions.View) == 0) return;
                byte[] secret = DeriveTokenBoundMediaSecret(hostPeer, sessionToken);
                if (secret == null) return;
                var session = MediaSessionManager.Instance.Open(MediaRole.Admin, hostPeer.DeviceId, secret, salt);
                // The secret is cleared as soon as Open has it, so it is cleared whether or not a
                // session came back.
                Array.Clear(secret, 0, secret.Length);
                if (session == null) return;
                if (hostCandidates == null) hostCandidates = new List<IceCandidate>();
                // Same idea as on the host: the peer's fleet-observed IP paired with its
                // advertised media port.
                if (hostPeer.IpAddress != null && hostMediaPort != 0)
                    hostCandidates.Add(new IceCandidate {
                        Type = 1, Ip = hostPeer.IpAddress, Port = hostMediaPort
                    });
                session.AddRemoteCandidates(hostCandidates);
                session.TileDatagramReady += (bytes, kf) => DeliverTileDatagram(bytes, session.Congestion.RttMs);
                session.ConnectivityChanged += alive => {
                    try { RemoteTransportModeChanged?.Invoke(this, alive ? "Direct media link" : "Relay mode - limited quality"); } catch { }
                };
                session.Start();
                // Publish the live RTT once a second.
                try { _adminMediaRttTimer?.Dispose(); } catch { }
                _adminMediaRttTimer = new Timer(_ => {
                    try {
                        var m = MediaSessionManager.Instance.Get(hostPeer.DeviceId);
                        // RTT is published only while the link is connected and has a measurement,
                        // so listeners never see a placeholder zero.
                        if (m != null && m.IsConnected && m.Congestion.HasRtt)
                            RemoteMediaRttChanged?.Invoke(this, m.Congestion.RttMs);
                    } catch { }
                }, null, 1000, 1000);
                // Offer our own candidates back so the host can answer directly.
                var myCandidates = IceCandidate.GatherLocal((ushort)session.LocalPort);
                AddReflexiveCandidate(session, myCandidates);
                // Not awaited: the admin session is already running, and the offer's failure is
                // swallowed inside SendMediaOfferAsync.
                SendMediaOfferAsync(hostPeer, (ushort)session.LocalPort, myCandidates);
                RemoteDiag.Info("Media", "admin media session open on UDP " + session.LocalPort +
                                         " -> host " + hostPeer.DeviceId);
            } catch (Exception ex) { RemoteDiag.Warn("Media", "admin media open failed: " + ex.Message); }
        }

        byte[] DeriveTokenBoundMediaSecret(FleetPeer peer, byte[] sessionToken) {
            // A null result tells both callers to skip the media session. This happens for an
            // unvalidated peer identity or a token that is not exactly 32 non-zero bytes.
            if (peer == null || !FleetDiscovery.ValidatePeerIdentity(peer) ||
                sessionToken == null || sessionToken.Length != 32 || IsAllZero(sessionToken)) return null;
            byte[] pairwise = null, info = null, combined = null;
            try {
                pairwise = _identity.DeriveSharedSecret(peer.StaticPublicBlob);
                string low = string.CompareOrdinal(_identity.DeviceId, peer.DeviceId) < 0
                    ? _identity.DeviceId : peer.DeviceId;
                string high = string.Equals(low, _identity.DeviceId, StringComparison.Ordinal)
                    ? peer.DeviceId : _identity.DeviceId;
                // Both ends put the two device ids in ordinal order, low first, so host and admin
                // build identical info bytes and derive the same secret whichever side runs this.
                info = Encoding.UTF8.GetBytes("Quarivio.Remote.Media.TokenBound.v1\0" + low + "\0" + high);
                combined = new byte[info.Length + pairwise.Length];
                Buffer.BlockCopy(info, 0, combined, 0, info.Length);
                Buffer.BlockCopy(pairwise, 0, combined, info.Length, pairwise.Length);
                // Keying the HMAC with the session token binds the media secret to this one
                // approved session. A new token gives a different secret even though the pairwise
                // ECDH value stays the same.
                using (var hmac = new HMACSHA256(sessionToken)) return hmac.ComputeHash(combined);
            } finally {
                if (combined != null) Array.Clear(combined, 0, combined.Length);
                if (info != null) Array.Clear(info, 0, info.Length);
                if (pairwise != null) Array.Clear(pairwise, 0, pairwise.Length);
            }
        }

        async Task SendMediaOfferAsync(FleetPeer peer, ushort adminPort, List<IceCandidate> candidates) {
            try {
                byte[] payload;
                using (var ms = new MemoryStream()) {
                    using (var wr = new BinaryWriter(ms, Encoding.UTF8)) {
                        wr.Write(1);
                        // Zero here; the receiver reads and discards this field.
                        wr.Write(0L);
                        wr.Write((byte)1);
                        wr.Write(adminPort);
                        // When no list is supplied, local candidates are gathered on the spot so
                        // the offer always carries one.
                        WriteCandidateListStrict(wr, candidates ?? IceCandidate.GatherLocal(adminPort));
                        payload = ms.ToArray();
                    }
                }
                await SendInnerAsync(peer, FleetMessageKind.MediaOffer, payload).ConfigureAwait(false);
            } catch { }
        }

        void AddReflexiveCandidate(MediaSession session, List<IceCandidate> candidates) {
            try {
                var reflect = ResolveReflectEndpoint();
                if (reflect == null || session == null || candidates == null) return;
                // The candidate key is the first 16 bytes of SHA-256 over the owner's device id.
                var key = new byte[16];
                try {
                    // If hashing fails the key stays all zero and discovery still proceeds.
                    using (var sha = SHA256.Create())
                        Buffer.BlockCopy(sha.ComputeHash(Encoding.UTF8.GetBytes(_identity?.DeviceId ?? "quarivio")), 0, key, 0, 16);
                } catch { }
                var reflexive = session.DiscoverReflexive(reflect, key, 600);
                // No reflexive candidate is added when discovery returns nothing, and the local
                // candidates still stand alone.
                if (reflexive != null) { candidates.Add(reflexive); RemoteDiag.Info("Media", "reflexive candidate: " + reflexive); }
            } catch { }
        }

        // "host:port" or "ip:port" -> endpoint.
        static IPEndPoint ResolveReflectEndpoint() {
            try {
                string hostPort = "";
                if (string.IsNullOrEmpty(hostPort)) return null;
                int colon = hostPort.LastIndexOf(':');
                // A colon at position 0 or at the end leaves an empty host or port, so the input
                // is rejected. LastIndexOf keeps a host part containing colons intact.
                if (colon <= 0 || colon == hostPort.Length - 1) return null;
                string host = hostPort.Substring(0, colon);
                if (!int.TryParse(hostPort.Substring(colon + 1), out int port) || port <= 0 || port > 65535) return null;
                if (IPAddress.TryParse(host, out var ip)) return new IPEndPoint(ip, port);
                var addrs = Dns.GetHostAddresses(host);
                // Only an IPv4 address is used from DNS. If none is found, the method returns
                // null.
                foreach (var a in addrs) if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return new IPEndPoint(a, port);
            } catch { }
            return null;
        }

        void CloseAllMediaSessions() {
            try { _adminMediaRttTimer?.Dispose(); } catch { }
            // The field is nulled after Dispose so a later OpenAdminMediaSession does not dispose
            // the timer twice.
            _adminMediaRttTimer = null;
            try { MediaSessionManager.Instance.CloseAll(); } catch { }
        }

        /// <summary>Sends one frame's tile datagrams over the fleet channel, records the send duration
        /// and releases the frame send slot.</summary>
        async Task SendFrameLaneAsync(FleetPeer peer, List<byte[]> datagrams, CancellationToken ct) {
            var pipeline = _pipeline;
            var timer = Stopwatch.StartNew();
            try {
                foreach (var bytes in datagrams) {
                    // Cancellation stops partway through a frame. The finally block still releases
                    // the send slot.
                    if (ct.IsCancellationRequested) break;
                    if (bytes == null || bytes.Length == 0) continue;
                    await SendInnerAsync(peer, FleetMessageKind.RemoteTiles, bytes).ConfigureAwait(false);
                }
                // Recorded after the loop even if cancellation cut it short, but not when a send
                // throws.
                Interlocked.Exchange(ref _lastFrameAtMs, Environment.TickCount);
            } catch (Exception ex) { RemoteDiag.WarnThrottled("RemoteSupport", "tilesend", "tile send failed: " + ex.Message, minIntervalSeconds: 5); }
            finally {
                // The duration covers the whole frame and is reported against the current frame
                // interval. It is reported even on failure so the controller sees slow sends.
                try { pipeline?.Controller.NoteFrameSendDuration((int)timer.ElapsedMilliseconds, pipeline.Controller.Current().FrameIntervalMs); } catch { }
                // The slot is always released here. Skipping this would stall every later frame
                // waiting on _frameSendSlot.
                try { _frameSendSlot.Release(); } catch { }
            }
        }

    }
    #endregion
}
