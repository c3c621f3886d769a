/*
 * Runs both ends of a remote-support session, the host that streams its screen and takes input and
 * the admin that watches and controls it. On the host, a background capture thread encodes changed
 * screen tiles and hands each frame to SendFrame, which tries a direct UDP media session first and
 * falls back to the fleet channel with at most one frame in flight. The media session's secret is
 * an HMAC keyed by the 32-byte session token over a pairwise secret, so host and admin derive the
 * same key. Every other remote message is a version byte followed by a fixed binary layout, which
 * TryRead accepts only when the layout consumes it exactly. _activeAdminPeer and _pipeline are set
 * by StartActiveSessionStreams and cleared by StopActiveSessionStreams under _streamLock, while
 * the senders and handlers read them without that lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Remote;

namespace Quarivio.Core.Fleet
{
    #region FleetSupport
    public partial class FleetSupport : IDisposable
    {
        static readonly byte[] AuthDomain = Encoding.ASCII.GetBytes("Quarivio.Remote.Auth.v2\0");
        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

        static readonly object _sendClientLock = new object();     // per-socket send mutex
        static readonly byte[] SessionPacketDomain = Encoding.ASCII.GetBytes("Quarivio.Remote.Session.Packet.v1\0");
        static readonly byte[] SessionPacketKeyDomain = Encoding.ASCII.GetBytes("Quarivio.Remote.Session.Packet.Key.v1\0");
        static readonly byte[] PairwiseSupportDomain = Encoding.ASCII.GetBytes("Quarivio.Remote.Pairwise.Support.v1\0");

        /// <summary>
        /// Event payload for one received tile frame, raised both for fleet-channel frames and for
        /// datagrams from the direct media link.
        /// </summary>
        public class RemoteTilesReceived {
            public ParsedTileFrame Frame;       // typed tile view: full-frame Payload + per-tile rects/CRCs
            public byte[] Raw;                  // original opened cleartext
            /// <summary>
            /// Round-trip time of the media link in milliseconds when the frame came over UDP, and
            /// 0 when it came over the fleet channel, which measures no RTT.
            /// </summary>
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

        /// <summary>
        /// Tracks one outstanding request to a specific peer, keeping the device id the answer must
        /// come from together with the duration and permissions that were asked for.
        /// </summary>
        internal sealed class PendingPeerRequest<T> {
            internal PendingPeerRequest(string expectedSenderDeviceId) {
                ExpectedSenderDeviceId = expectedSenderDeviceId;
                // RunContinuationsAsynchronously keeps awaiting code from running inline on
                // whichever thread completes the request, such as a packet handler.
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

        /// <summary>
        /// Decoded answer to a session request; when HasMedia is set, the trailing fields carry the
        /// host's UDP port, 16-byte salt and candidate list for the direct media link.
        /// </summary>
        internal sealed class SessionResponseFrame {
            internal long CorrelationId;
            internal bool Granted;
            internal int DurationMinutes;
            internal RemotePermissions GrantedPermissions;
            internal string Detail;
            internal byte[] Token;
            // media-plane offer
            internal bool HasMedia;
            /// <summary>
            /// Zero means no port was advertised, and then no direct-address candidate is built
            /// from it.
            /// </summary>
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

        /// <summary>
        /// Host half of the media handshake, producing the port, salt and candidates to advertise
        /// to the admin. It needs an admin with a static public key, a grant that includes View and
        /// a live session token, and it returns false with all outputs cleared or partly set
        /// whenever any step fails or throws.
        /// </summary>
        private bool TryOpenHostMediaSession(FleetPeer adminPeer, out ushort mediaPort, out byte[] salt,
            out List<IceCandidate> candidates) {
            mediaPort = 0; salt = null; candidates = null;
            try {
                // Without View there is nothing to stream, so no UDP endpoint is opened.
                if (adminPeer?.StaticPublicBlob == null ||
                    (SupportSessionManager.Instance.Permissions & RemotePermissions.View) == 0) return false;
                // Only a host with an active session token advertises a media endpoint.
                byte[] sessionToken = SupportSessionManager.Instance.SessionToken;
                if (sessionToken == null) return false;
                byte[] secret = null;
                try {
                    // Both sides must derive this same secret; a null result means the peer
                    // identity or token failed validation.
                    secret = DeriveTokenBoundMediaSecret(adminPeer, sessionToken);
                    if (secret == null) return false;
                    // A fresh random salt for each session, sent to the admin so that its Open
                    // call uses the same salt alongside the shared secret.
                    salt = new byte[16];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                    // Opened in the Host role and keyed by the admin's device id, which is how
                    // HandleMediaOffer and TrySendFrameViaMedia later find it.
                    var session = MediaSessionManager.Instance.Open(MediaRole.Host,
                                                                     adminPeer.DeviceId, secret, salt);
                    if (session == null) return false;
                    // The admin can ask for a keyframe over the media link, and the capture thread
                    // then sends a full frame on its next pass.
                    session.KeyframeRequested += () => { try { _pipeline?.ForceKeyframe(); } catch { } };
                    // When the direct link goes down, the bandwidth controller is told to stop
                    // following media-link congestion targets; reconnecting does not undo this
                    // here.
                    session.ConnectivityChanged += alive => {
                        try { if (!alive) _pipeline?.Controller.ReleaseMediaControl(); } catch { }
                    };
                    // Handlers are attached before Start so that no early keyframe request or
                    // connectivity change is missed.
                    session.Start();
                    mediaPort = (ushort)session.LocalPort;
                    // Local candidates use the session's bound port, plus a server-reflexive
                    // candidate when one can be discovered.
                    candidates = IceCandidate.GatherLocal(mediaPort);
                    AddReflexiveCandidate(session, candidates);
                    RemoteDiag.Info("Media", "host media session open on UDP " + mediaPort);
                    return true;
                } finally {
                    // Clear both token-derived copies deterministically.
                    Array.Clear(sessionToken, 0, sessionToken.Length);
                    // The token copy returned by the manager is wiped as well, on both success and
                    // failure paths.
                    if (secret != null) Array.Clear(secret, 0, secret.Length);
                }
            } catch (Exception ex) { RemoteDiag.Warn("Media", "host media open failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Host side of the admin's media offer, adding the admin's addresses to the open host
        /// media session so the UDP link can connect in both directions. Any mismatch or parse
        /// failure drops the offer silently, apart from a diagnostic on exceptions.
        /// </summary>
        void HandleMediaOffer(OpenedFleetPacket packet) {
            try {
                byte[] body = packet.Plaintext;
                // Bodies under 16 bytes cannot hold the offer layout and are rejected before
                // parsing.
                if (body == null || body.Length < 16) return;
                // An offer counts only while a session is active and only from the admin that owns
                // it.
                if (!SupportSessionManager.Instance.IsActive) return;             // host has no session
                if (!string.Equals(SupportSessionManager.Instance.AdminDeviceId, packet.SenderDeviceId,
                                   StringComparison.Ordinal)) return;             // not our admin
                // The offer completes a session opened earlier by TryOpenHostMediaSession; without
                // one there is nothing to add candidates to.
                var session = MediaSessionManager.Instance.Get(packet.SenderDeviceId);
                if (session == null) return;                                      // no media session open
                using (var ms = new MemoryStream(body))
                using (var rd = new BinaryReader(ms, Encoding.UTF8)) {
                    // The layout mirrors SendMediaOfferAsync: int32 version 1, an int64 that is
                    // written as 0 and skipped here, a byte flag that must be 1, then the port and
                    // the candidate list.
                    if (rd.ReadInt32() != 1) return;
                    rd.ReadInt64();
                    if (rd.ReadByte() != 1) return;
                    ushort adminPort = rd.ReadUInt16();                            // admin's media port
                    // The candidate list must parse strictly and end exactly at the end of the
                    // body; trailing bytes reject the whole offer.
                    if (!TryReadCandidateListStrict(rd, out var candidates) || ms.Position != ms.Length) return;
                    var senderPeer = SenderPeerFromPacket(packet);
                    // The admin's address as discovery sees it, paired with the advertised port,
                    // is added as one more Type 1 candidate, provided both are known.
                    if (senderPeer?.IpAddress != null && adminPort != 0)
                        candidates.Add(new IceCandidate {
                            Type = 1, Ip = senderPeer.IpAddress,
                            Port = adminPort
                        });
                    // Receiving these remote candidates lets the host side try the admin's
                    // addresses directly.
                    session.AddRemoteCandidates(candidates);
                    RemoteDiag.Info("Media", "media offer accepted: " + candidates.Count + " admin candidates");
                }
            } catch (Exception ex) { RemoteDiag.Warn("Media", "media offer: " + ex.Message); }
        }

        /// <summary>
        /// Hands one encoded frame to the direct media link if it is connected; false tells
        /// SendFrame to use the fleet channel instead. Any exception also returns false.
        /// </summary>
        bool TrySendFrameViaMedia(List<byte[]> datagrams) {
            try {
                var adminPeer = _activeAdminPeer;
                if (adminPeer == null) return false;
                var session = MediaSessionManager.Instance.Get(adminPeer.DeviceId);
                if (session == null || !session.IsConnected) return false;
                // The keyframe flag is taken from the low bit of the byte at offset 5 of the first
                // datagram; shorter or missing datagrams count as non-keyframes.
                bool keyframe = datagrams.Count > 0 && datagrams[0] != null && datagrams[0].Length > 5
                    && (datagrams[0][5] & 0x01) != 0;
                // The keyframe hint lets the media session treat full frames differently from
                // deltas.
                session.SendTileDatagrams(datagrams, keyframe);
                int target = 0, ceiling = 0; double cost = 0;
                // After each send the congestion state is ticked; only when it yields new targets
                // does the capture pipeline's bandwidth controller get the target, ceiling and
                // cost.
                if (session.Congestion.TickTargets(out target, out ceiling, out cost)) {
                    _pipeline?.Controller.ApplyTargetBitrate(target, ceiling, cost);
                }
                // Returning true means the frame was handed off, not that it arrived.
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Admin half of the media handshake, run when a grant arrives with a media offer. It opens
        /// the Admin-role session with the same token-bound secret and the host's salt, routes
        /// incoming tile datagrams to RemoteTilesArrived, publishes RTT every second and schedules
        /// its own candidate offer back to the host.
        /// </summary>
        void OpenAdminMediaSession(FleetPeer hostPeer, ushort hostMediaPort, byte[] salt,
            List<IceCandidate> hostCandidates, byte[] sessionToken, RemotePermissions grantedPermissions) {
            try {
                // The salt must be exactly 16 bytes and the token exactly 32, matching what the
                // host generated and what DeriveTokenBoundMediaSecret accepts; a grant without
                // View opens nothing.
                if (hostPeer?.StaticPublicBlob == null || salt == null || salt.Length != 16 ||
                    sessionToken == null || sessionToken.Length != 32 ||
                    (grantedPermissions & RemotePermissions.View) == 0) return;
                // Only the matching token and this pair of identities reproduce the host's secret,
                // so a mismatched token gives a session that cannot talk to the host.
                byte[] secret = DeriveTokenBoundMediaSecret(hostPeer, sessionToken);
                if (secret == null) return;
                var session = MediaSessionManager.Instance.Open(MediaRole.Admin, hostPeer.DeviceId, secret, salt);
                // The secret is wiped as soon as Open has it, even if Open returned null.
                Array.Clear(secret, 0, secret.Length);
                if (session == null) return;
                // A missing list becomes an empty one, so the direct host address below can still
                // be tried.
                if (hostCandidates == null) hostCandidates = new List<IceCandidate>();
                // The host's discovery address paired with its advertised UDP port becomes an
                // extra Type 1 candidate.
                if (hostPeer.IpAddress != null && hostMediaPort != 0)
                    hostCandidates.Add(new IceCandidate {
                        Type = 1, Ip = hostPeer.IpAddress, Port = hostMediaPort
                    });
                session.AddRemoteCandidates(hostCandidates);
                // Each datagram is raised with the current congestion RTT as its latency, unlike
                // fleet-channel frames which report 0.
                session.TileDatagramReady += (bytes, kf) => DeliverTileDatagram(bytes, session.Congestion.RttMs);
                // The UI learns whether the stream is on the direct link or has fallen back to
                // relay.
                session.ConnectivityChanged += alive => {
                    try { RemoteTransportModeChanged?.Invoke(this, alive ? "Direct media link" : "Relay mode - limited quality"); } catch { }
                };
                session.Start();
                // Publish the live RTT once a second.
                try { _adminMediaRttTimer?.Dispose(); } catch { }
                // Any earlier timer is disposed first, so at most one RTT publisher runs; it first
                // fires after 1000 ms and repeats every 1000 ms, and stays silent until the link
                // is connected and has an RTT sample.
                _adminMediaRttTimer = new Timer(_ => {
                    try {
                        var m = MediaSessionManager.Instance.Get(hostPeer.DeviceId);
                        if (m != null && m.IsConnected && m.Congestion.HasRtt)
                            RemoteMediaRttChanged?.Invoke(this, m.Congestion.RttMs);
                    } catch { }
                }, null, 1000, 1000);
                // Offer our own candidates back so the host can answer directly.
                var myCandidates = IceCandidate.GatherLocal((ushort)session.LocalPort);
                // The reflexive candidate is appended to the same list that the deferred offer
                // sends.
                AddReflexiveCandidate(session, myCandidates);
                // The offer travels in the active-session envelope, which exists only once AdminView
                // has begun the admin side of this grant (manager.Begin, after this response). It is
                // sent on the first state change that finds a session active, if that session is
                // with this host and this media session is still open. Not awaited; the offer's
                // failure is swallowed inside SendMediaOfferAsync.
                ushort offerPort = (ushort)session.LocalPort;
                // Declared before assignment so the lambda can unsubscribe itself by reference.
                EventHandler sendOffer = null;
                // Runs on every manager state change until the first one where a session is
                // active, and does nothing before then.
                sendOffer = (s, e) => {
                    var manager = SupportSessionManager.Instance;
                    if (!manager.IsActive) return;
                    // It removes itself on that first active state, so the offer is attempted once
                    // at most, even when the checks below then decline to send.
                    manager.StateChanged -= sendOffer;
                    // ReferenceEquals ensures the offer belongs to the session opened here and not
                    // to one that replaced it for the same host.
                    if (manager.IsAuthorizedSender(hostPeer.DeviceId) &&
                        ReferenceEquals(MediaSessionManager.Instance.Get(hostPeer.DeviceId), session))
                        _ = SendMediaOfferAsync(hostPeer, offerPort, myCandidates);
                };
                // Subscribing after every other step means a failure above leaves no pending
                // handler behind.
                SupportSessionManager.Instance.StateChanged += sendOffer;
                RemoteDiag.Info("Media", "admin media session open on UDP " + session.LocalPort +
                                         " -> host " + hostPeer.DeviceId);
            } catch (Exception ex) { RemoteDiag.Warn("Media", "admin media open failed: " + ex.Message); }
        }

        /// <summary>
        /// Derives the 32-byte media secret from the pairwise secret with this peer, keyed by the
        /// session token. Returns null when the peer fails identity validation or the token is
        /// missing, the wrong size or all zeros.
        /// </summary>
        byte[] DeriveTokenBoundMediaSecret(FleetPeer peer, byte[] sessionToken) {
            if (peer == null || !FleetDiscovery.ValidatePeerIdentity(peer) ||
                sessionToken == null || sessionToken.Length != 32 || IsAllZero(sessionToken)) return null;
            byte[] pairwise = null, info = null, combined = null;
            try {
                pairwise = _identity.DeriveSharedSecret(peer.StaticPublicBlob);
                // The two device ids are ordered ordinally so that both ends build the same info
                // string whichever role they hold; for ids "A1" and "B2", each side computes low
                // "A1" and high "B2".
                string low = string.CompareOrdinal(_identity.DeviceId, peer.DeviceId) < 0
                    ? _identity.DeviceId : peer.DeviceId;
                string high = string.Equals(low, _identity.DeviceId, StringComparison.Ordinal)
                    ? peer.DeviceId : _identity.DeviceId;
                // The info is the domain label, a NUL, the lower id, a NUL and the higher id,
                // which binds the secret to this exact pair of devices.
                info = Encoding.UTF8.GetBytes("Quarivio.Remote.Media.TokenBound.v1\0" + low + "\0" + high);
                combined = new byte[info.Length + pairwise.Length];
                Buffer.BlockCopy(info, 0, combined, 0, info.Length);
                Buffer.BlockCopy(pairwise, 0, combined, info.Length, pairwise.Length);
                // HMAC-SHA256 keyed by the session token over info followed by the pairwise
                // secret, so the result changes whenever the token changes even for the same two
                // devices.
                using (var hmac = new HMACSHA256(sessionToken)) return hmac.ComputeHash(combined);
            } finally {
                // Every intermediate buffer is wiped; the returned hash belongs to the caller, who
                // clears it after use.
                if (combined != null) Array.Clear(combined, 0, combined.Length);
                if (info != null) Array.Clear(info, 0, info.Length);
                if (pairwise != null) Array.Clear(pairwise, 0, pairwise.Length);
            }
        }

        /// <summary>
        /// Sends the admin's media offer to the host over the inner fleet channel in the layout
        /// HandleMediaOffer parses. Errors are swallowed, so the caller fires it and forgets it.
        /// </summary>
        async Task SendMediaOfferAsync(FleetPeer peer, ushort adminPort, List<IceCandidate> candidates) {
            try {
                byte[] payload;
                using (var ms = new MemoryStream()) {
                    using (var wr = new BinaryWriter(ms, Encoding.UTF8)) {
                        // Version 1, then an int64 placeholder of zero, then flag byte 1; the host
                        // checks the version and flag and skips the placeholder.
                        wr.Write(1);
                        wr.Write(0L);
                        wr.Write((byte)1);
                        wr.Write(adminPort);
                        // A null list is replaced by freshly gathered local candidates on the
                        // admin's port.
                        WriteCandidateListStrict(wr, candidates ?? IceCandidate.GatherLocal(adminPort));
                        payload = ms.ToArray();
                    }
                }
                // Sent as a MediaOffer kind, which the host routes to HandleMediaOffer.
                await SendInnerAsync(peer, FleetMessageKind.MediaOffer, payload).ConfigureAwait(false);
            } catch { }
        }

        /// <summary>
        /// Adds a server-reflexive candidate for this session when a reflect server endpoint
        /// resolves; any failure leaves the list unchanged.
        /// </summary>
        void AddReflexiveCandidate(MediaSession session, List<IceCandidate> candidates) {
            try {
                var reflect = ResolveReflectEndpoint();
                if (reflect == null || session == null || candidates == null) return;
                // The candidate key is the first 16 bytes of SHA-256 over the owner's device id.
                var key = new byte[16];
                try {
                    using (var sha = SHA256.Create())
                        Buffer.BlockCopy(sha.ComputeHash(Encoding.UTF8.GetBytes(_identity?.DeviceId ?? "quarivio")), 0, key, 0, 16);
                } catch { }
                // The result is appended only if discovery returned a candidate.
                var reflexive = session.DiscoverReflexive(reflect, key, 600);
                if (reflexive != null) { candidates.Add(reflexive); RemoteDiag.Info("Media", "reflexive candidate: " + reflexive); }
            } catch { }
        }

        // "host:port" or "ip:port" -> endpoint.
        static IPEndPoint ResolveReflectEndpoint() {
            // Parses a "host:port" setting into an endpoint, returning null for anything that does
            // not parse or resolve.
            try {
                string hostPort = "";
                if (string.IsNullOrEmpty(hostPort)) return null;
                // The last colon separates the port, so everything before it is the host part.
                int colon = hostPort.LastIndexOf(':');
                // A colon at the start leaves no host and one at the end leaves no port; both are
                // rejected.
                if (colon <= 0 || colon == hostPort.Length - 1) return null;
                string host = hostPort.Substring(0, colon);
                // The port must be a number from 1 to 65535.
                if (!int.TryParse(hostPort.Substring(colon + 1), out int port) || port <= 0 || port > 65535) return null;
                // An IP literal is used directly without a DNS lookup.
                if (IPAddress.TryParse(host, out var ip)) return new IPEndPoint(ip, port);
                // Names are resolved by DNS and the first IPv4 address is taken; a name with only
                // IPv6 addresses yields null.
                var addrs = Dns.GetHostAddresses(host);
                foreach (var a in addrs) if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return new IPEndPoint(a, port);
            } catch { }
            return null;
        }

        /// <summary>
        /// Stops the admin's RTT timer before closing every media session, so the timer cannot fire
        /// against a closed session.
        /// </summary>
        void CloseAllMediaSessions() {
            try { _adminMediaRttTimer?.Dispose(); } catch { }
            _adminMediaRttTimer = null;
            try { MediaSessionManager.Instance.CloseAll(); } catch { }
        }

        // ---- Remote session: events, host streams and the message handlers ----

        public event EventHandler<RemoteTilesReceived> RemoteTilesArrived;
        /// <summary>
        /// Raised on the admin when the host publishes a cursor position or shape.
        /// </summary>
        public event EventHandler<RemoteCursorReceived> RemoteCursorArrived;
        public event EventHandler<string> RemoteChatReceived;
        public event EventHandler<MonitorListEventArgs> RemoteMonitorListReceived;
        public event EventHandler<int> RemotePongReceived;
        public event EventHandler<RemoteResumeAckEventArgs> RemoteSessionResumeAckReceived;
        public event EventHandler<RemoteFileAckEventArgs> RemoteFileAckReceived;
        public event EventHandler<int> RemoteMediaRttChanged;
        public event EventHandler<string> RemoteTransportModeChanged;

        /// <summary>
        /// First byte of every remote message built by Build; TryRead rejects any other value.
        /// </summary>
        private const byte RemoteWireVersion = 1;
        /// <summary>
        /// Caps monitor indexes at 0 to 15 in both config directions and bounds the monitor list on
        /// both sides.
        /// </summary>
        private const int MaxMonitors = 16;

        /// <summary>The admin this host streams to while a session is active.</summary>
        private volatile FleetPeer _activeAdminPeer;
        /// <summary>
        /// Admin-side timer that publishes media-link RTT; replaced on each admin media open and
        /// disposed by CloseAllMediaSessions.
        /// </summary>
        private Timer _adminMediaRttTimer;
        /// <summary>One frame in flight on the fleet lane; a frame that finds it taken is dropped.</summary>
        private readonly SemaphoreSlim _frameSendSlot = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Environment.TickCount of the last complete tile frame, on either side; written with
        /// Interlocked because sends and receives run on other threads.
        /// </summary>
        private long _lastFrameAtMs;
        private HostStreamPipeline _pipeline;
        /// <summary>
        /// Guards the swap of _pipeline, _activeAdminPeer and the clipboard subscription between
        /// start and stop.
        /// </summary>
        private readonly object _streamLock = new object();
        /// <summary>
        /// While set, the host drops every injected input except ReleaseAll; set by the admin's
        /// session config and cleared on start and stop.
        /// </summary>
        private volatile bool _hostViewOnly;
        /// <summary>
        /// Tracks the BlockInput state so that the call is made only on a change and can be undone
        /// on stop.
        /// </summary>
        private volatile bool _hostInputBlocked;
        private volatile bool _hostBlanked;
        private bool _hostClipSync;

        /// <summary>The packet's sender as discovery knows it, or null.</summary>
        private FleetPeer SenderPeerFromPacket(OpenedFleetPacket packet)
        {
            // Packets whose sender id is not a valid device id are rejected before discovery is
            // consulted.
            if (packet == null || !SupportSessionManager.IsValidDeviceId(packet.SenderDeviceId)) return null;
            try { return _discovery.GetPeerById(packet.SenderDeviceId); }
            catch { return null; }
        }

        /// <summary>
        /// Host side of an accepted session: streams the screen (and cursor) to the admin while
        /// the grant includes View.
        /// </summary>
        private void StartActiveSessionStreams(FleetPeer adminPeer)
        {
            // Called when a session starts and again on resume, so it must cope with streams that
            // are already running.
            if (adminPeer == null) return;
            // Held across the whole setup so that a concurrent stop cannot interleave with it.
            lock (_streamLock)
            {
                _activeAdminPeer = adminPeer;
                _hostViewOnly = false;
                // A clipboard grant syncs both ways: the host's own clipboard changes go to the admin.
                if (!_hostClipSync && (SupportSessionManager.Instance.Permissions & RemotePermissions.Clipboard) != 0)
                {
                    _hostClipSync = true;
                    ClipboardSyncService.OutgoingText += SendHostClipboard;
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(ClipboardSyncService.Start));
                }
                // This check comes after the clipboard setup, so a grant with Clipboard but not
                // View still syncs the clipboard without streaming the screen.
                if ((SupportSessionManager.Instance.Permissions & RemotePermissions.View) == 0) return;
                // On resume the existing pipeline is kept and only forced to send a full frame,
                // since the admin's picture is stale.
                if (_pipeline != null) { _pipeline.ForceKeyframe(); return; }
                // The remote-only flag feeds the bandwidth controller; SendFrame and SendCursor
                // are the callbacks the capture thread uses for every frame and cursor update.
                var pipeline = new HostStreamPipeline(adminPeer.IsRemoteOnly, SendFrame, SendCursor);
                _pipeline = pipeline;
                pipeline.Start();
                RemoteDiag.Info("RemoteSupport", "host streams started for " + adminPeer.DeviceId);
            }
        }

        private void StopActiveSessionStreams()
        {
            HostStreamPipeline pipeline;
            lock (_streamLock)
            {
                // The pipeline is detached under the lock but disposed outside it, because Dispose
                // can wait up to two seconds for the capture thread.
                pipeline = _pipeline;
                _pipeline = null;
                _activeAdminPeer = null;
                if (_hostClipSync)
                {
                    _hostClipSync = false;
                    ClipboardSyncService.OutgoingText -= SendHostClipboard;
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(ClipboardSyncService.Stop));
                }
            }
            // Without a pipeline, for example a clipboard-only session, there is nothing to
            // dispose.
            if (pipeline != null)
            {
                try { pipeline.Dispose(); } catch { }
                RemoteDiag.Info("RemoteSupport", "host streams stopped");
            }
            // Input blocking and display blanking are undone so that the host is never left locked
            // out after a session ends.
            if (_hostInputBlocked) { _hostInputBlocked = false; HostInput.SetInputBlocked(false); }
            if (_hostBlanked) { _hostBlanked = false; HostInput.SetDisplayBlanked(false); }
            _hostViewOnly = false;
            AnnotationOverlay.Close();
            CloseAllMediaSessions();
        }

        private bool SendFrame(List<byte[]> datagrams)
        {
            // An empty frame counts as sent, so the bandwidth controller sees no failure.
            if (datagrams == null || datagrams.Count == 0) return true;
            // The direct media link is preferred; only when it is missing or disconnected does the
            // frame go over the fleet channel.
            if (TrySendFrameViaMedia(datagrams)) return true;
            FleetPeer peer = _activeAdminPeer;
            // Wait(0) never blocks: if the previous fleet-lane frame is still sending, this frame
            // is dropped and false reports the drop to the controller through NoteSendOutcome.
            if (peer == null || !_frameSendSlot.Wait(0)) return false;
            // Fire and forget; SendFrameLaneAsync releases the slot in its finally block whatever
            // happens.
            _ = SendFrameLaneAsync(peer, datagrams, CancellationToken.None);
            return true;
        }

        private void SendCursor(byte[] message)
        {
            // The admin peer is read once into a local, because a concurrent stop can null the
            // field.
            FleetPeer peer = _activeAdminPeer;
            // Cursor updates go over the inner channel directly rather than the session-bound path
            // used for clipboard and acks.
            if (peer != null && message != null) _ = SendInnerAsync(peer, FleetMessageKind.RemoteCursorUpdate, message);
        }

        private void SendHostClipboard(object? sender, string text)
        {
            // Host clipboard text is sent only while an admin is active; a throw while encoding or
            // starting the send is logged with throttling.
            FleetPeer peer = _activeAdminPeer;
            try { if (peer != null) _ = SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteClipboardSync, ClipboardSyncService.EncodeOutgoing(text)); }
            catch (Exception ex) { RemoteDiag.WarnThrottled("RemoteSupport", "clipsend", "clipboard send failed: " + ex.Message); }
        }

        /// <summary>Admin side: a tile datagram from the direct media link.</summary>
        private void DeliverTileDatagram(byte[] bytes, int rttMs)
        {
            // A datagram that does not parse as a tile frame is dropped.
            ParsedTileFrame frame = TileFrameParser.Parse(bytes);
            if (frame == null) return;
            // A throwing subscriber is swallowed so that it cannot break the media receive path.
            try { RemoteTilesArrived?.Invoke(this, new RemoteTilesReceived { Frame = frame, Raw = bytes, LatencyMs = rttMs }); }
            catch { }
        }

        // ---- admin -> host senders ----

        public Task<bool> SendRemoteInputAsync(FleetPeer peer, RemoteInputEvent ev, CancellationToken cancellationToken)
        {
            // Cancellation is checked once up front; after that the send is not cancellable.
            if (ev == null || cancellationToken.IsCancellationRequested) return Task.FromResult(false);
            // After the version byte the host reads exactly 27 bytes: kind 1, X 8, Y 8, button 1,
            // wheel 4, virtual key 2, scan code 2 and extended flag 1.
            return SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteInputEvent, Build(w =>
            {
                w.Write((byte)ev.Kind);
                w.Write(ev.XNorm);
                w.Write(ev.YNorm);
                w.Write((byte)ev.Button);
                w.Write(ev.WheelDelta);
                w.Write(ev.VirtualKey);
                w.Write(ev.ScanCode);
                w.Write(ev.Extended);
            }));
        }

        public Task<bool> SendRemoteSessionConfigAsync(FleetPeer peer, RemoteQualityPreset preset, int monitorIndex, bool viewOnly)
        {
            // The admin rejects an out-of-range monitor locally; the host applies the same 0 to 15
            // bound.
            if (monitorIndex < 0 || monitorIndex >= MaxMonitors) return Task.FromResult(false);
            return SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteSessionConfig, Build(w =>
            {
                w.Write((byte)preset);
                w.Write(monitorIndex);
                w.Write(viewOnly);
            }));
        }

        /// <summary>
        /// Three booleans in a fixed order: paused, input blocked, blanked, as
        /// HandleRemoteSessionState reads them.
        /// </summary>
        public Task SendRemoteSessionStateAsync(FleetPeer peer, bool paused, bool inputBlocked, bool blanked)
            => SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteSessionState, Build(w =>
            {
                w.Write(paused);
                w.Write(inputBlocked);
                w.Write(blanked);
            }));

        public Task SendRemoteAnnotationAsync(FleetPeer peer, AnnotationEvent annotation)
        {
            if (annotation == null) return Task.CompletedTask;
            return SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteAnnotation, AnnotationService.Encode(annotation));
        }

        public Task SendRemoteClickPulseAsync(FleetPeer peer, double xNorm, double yNorm)
            => SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteClickPulse, Build(w =>
            {
                // Points are clamped to 0..1 before sending, and the host clamps them again on
                // receipt.
                w.Write(Clamp01(xNorm));
                w.Write(Clamp01(yNorm));
            }));

        public Task SendRemoteKeyframeRequestAsync(FleetPeer peer)
        {
            // A connected media link carries the request directly as well.
            try { if (peer != null) MediaSessionManager.Instance.Get(peer.DeviceId)?.RequestKeyframe(); } catch { }
            // The fleet-channel request is still sent, so a host without a connected media link
            // also gets it; the payload is just the version byte.
            return SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteKeyframeRequest, Build(w => { }));
        }

        public Task SendRemoteLockWorkstationAsync(FleetPeer peer)
            => SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteLockWorkstation, Build(w => { }));

        /// <summary>Pings the peer; the pong's round trip is raised through RemotePongReceived.</summary>
        public Task SendRemotePingAsync(FleetPeer peer)
            => SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemotePingRequest,
                Build(w => w.Write(Stopwatch.GetTimestamp())));

        public Task RequestRemoteMonitorListAsync(FleetPeer peer)
            => SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteMonitorListRequest, Build(w => { }));

        /// <summary>
        /// Builds a remote message as the version byte followed by whatever the body writes;
        /// strings use BinaryWriter's UTF-8 length-prefixed form.
        /// </summary>
        private static byte[] Build(Action<BinaryWriter> body)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Writing the version first is what TryRead checks before parsing anything.
                w.Write(RemoteWireVersion);
                body(w);
                return ms.ToArray();
            }
        }

        /// <summary>Reads a version-1 remote message; <paramref name="body"/> must consume it exactly.</summary>
        private static bool TryRead(OpenedFleetPacket packet, Action<BinaryReader> body)
        {
            // A null packet or plaintext counts as malformed.
            byte[] data = packet?.Plaintext;
            // An empty payload or one with another version byte is rejected without calling the
            // body.
            if (data == null || data.Length < 1 || data[0] != RemoteWireVersion) return false;
            try
            {
                // The reader starts after the version byte and sees only the body.
                using (var r = new BinaryReader(new MemoryStream(data, 1, data.Length - 1, false), Encoding.UTF8))
                {
                    body(r);
                    // A short read throws and is caught as false; an exact read returns true;
                    // leftover bytes also return false. An empty-body message is therefore exactly
                    // one byte long.
                    return r.BaseStream.Position == r.BaseStream.Length;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// NaN becomes 0 and anything outside the range clamps, so infinity becomes 1 and -0.5
        /// becomes 0.
        /// </summary>
        private static double Clamp01(double v) => double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(1, v));

        // ---- host-side handlers ----

        private void HandleRemoteInputEvent(OpenedFleetPacket packet)
        {
            // All fields are filled by the reader lambda; an incomplete or overlong message leaves
            // the event unused.
            var ev = new RemoteInputEvent();
            if (!TryRead(packet, r =>
            {
                ev.Kind = (RemoteInputKind)r.ReadByte();
                ev.XNorm = Clamp01(r.ReadDouble());
                ev.YNorm = Clamp01(r.ReadDouble());
                ev.Button = (RemoteMouseButton)r.ReadByte();
                ev.WheelDelta = r.ReadInt32();
                ev.VirtualKey = r.ReadUInt16();
                ev.ScanCode = r.ReadUInt16();
                ev.Extended = r.ReadBoolean();
            })) return;
            // View-only drops everything except the release that lifts held keys and buttons.
            if (_hostViewOnly && ev.Kind != RemoteInputKind.ReleaseAll) return;
            // With no pipeline the bounds are empty, and the mouse mapping then falls back to the
            // primary screen.
            Rectangle bounds = _pipeline?.MonitorBounds ?? Rectangle.Empty;
            try { HostInput.Inject(ev, bounds); }
            catch (Exception ex) { RemoteDiag.WarnThrottled("RemoteSupport", "input", "input injection failed: " + ex.Message); }
        }

        private void HandleRemoteClipboardSync(OpenedFleetPacket packet)
        {
            // Incoming clipboard text is applied only when it decodes.
            if (ClipboardSyncService.TryDecode(packet.Plaintext, out string text))
                ClipboardSyncService.ApplyIncoming(text);
        }

        private void HandleRemoteFileChunk(OpenedFleetPacket packet)
        {
            // Undecodable chunks are dropped without any acknowledgement.
            if (!FileTransferService.TryDecodeChunk(packet.Plaintext, out FileChunk chunk)) return;
            byte status = FileTransferService.ReceiveChunk(chunk, out long received);
            // Progress is acknowledged on every 16th chunk; the end of a file always is.
            bool report = status != FileTransferService.StatusProgress ||
                          (chunk.Offset / FileTransferService.ChunkBytes) % 16 == 0;
            // The ack goes back to whoever sent the chunk, provided discovery knows that peer.
            FleetPeer peer = SenderPeerFromPacket(packet);
            if (!report || peer == null) return;
            // The ack layout of file id, name, bytes received, total bytes and status matches what
            // HandleRemoteFileAck reads; for every 16th chunk, chunk indexes 0, 16, 32 and so on,
            // progress is reported.
            _ = SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteFileAck, Build(w =>
            {
                w.Write(chunk.FileId ?? string.Empty);
                w.Write(chunk.FileName ?? string.Empty);
                w.Write(received);
                w.Write(chunk.TotalBytes);
                w.Write(status);
            }));
        }

        private void HandleRemoteChatMessage(OpenedFleetPacket packet)
        {
            // Chat is appended to the local log and then raised to subscribers, each step isolated
            // so that one failure does not stop the other.
            if (!ChatService.TryDecode(packet.Plaintext, out string from, out string text)) return;
            try { ChatService.AppendLocal(from, text); } catch { }
            try { RemoteChatReceived?.Invoke(this, text); } catch { }
        }

        private void HandleRemoteMonitorListRequest(OpenedFleetPacket packet, IPEndPoint source)
        {
            // The request must come from a known peer and carry an empty body, that is exactly the
            // version byte.
            FleetPeer peer = SenderPeerFromPacket(packet);
            if (peer == null || !TryRead(packet, r => { })) return;
            System.Windows.Forms.Screen[] screens;
            // At most 16 screens are listed, matching the reader's bound and the valid monitor
            // indexes.
            try { screens = System.Windows.Forms.Screen.AllScreens.Take(MaxMonitors).ToArray(); }
            catch { return; }
            _ = SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteMonitorListResponse, Build(w =>
            {
                // Count, then per screen: index, X, Y, width, height, primary flag and name passed
                // through Bounded with a limit of 64.
                w.Write(screens.Length);
                for (int i = 0; i < screens.Length; i++)
                {
                    var b = screens[i].Bounds;
                    w.Write(i);
                    w.Write(b.X); w.Write(b.Y); w.Write(b.Width); w.Write(b.Height);
                    w.Write(screens[i].Primary);
                    w.Write(Bounded(screens[i].DeviceName, 64));
                }
            }));
        }

        private void HandleRemoteSessionState(OpenedFleetPacket packet)
        {
            // The three flags arrive in the order the admin's SendRemoteSessionStateAsync writes
            // them.
            bool paused = false, blocked = false, blanked = false;
            if (!TryRead(packet, r => { paused = r.ReadBoolean(); blocked = r.ReadBoolean(); blanked = r.ReadBoolean(); })) return;
            // The pipeline is read once into a local, since a stop can clear the field
            // concurrently.
            var pipeline = _pipeline;
            if (pipeline != null) pipeline.Paused = paused;
            // Blocking and blanking call Windows only when the state changes, and the new state is
            // remembered so that stop can undo it.
            if (blocked != _hostInputBlocked) { _hostInputBlocked = blocked; HostInput.SetInputBlocked(blocked); }
            if (blanked != _hostBlanked) { _hostBlanked = blanked; HostInput.SetDisplayBlanked(blanked); }
        }

        private void HandleRemoteAnnotation(OpenedFleetPacket packet)
        {
            // Undecodable annotations are dropped.
            if (!AnnotationService.TryDecode(packet.Plaintext, out AnnotationEvent annotation)) return;
            // Annotations are drawn over the monitor being streamed; empty bounds make the overlay
            // fall back to the primary screen.
            Rectangle bounds = _pipeline?.MonitorBounds ?? Rectangle.Empty;
            AnnotationOverlay.Show(annotation, bounds);
        }

        private void HandleRemoteClickPulse(OpenedFleetPacket packet)
        {
            double x = 0, y = 0;
            // The pulse position is clamped to 0..1 on arrival.
            if (!TryRead(packet, r => { x = Clamp01(r.ReadDouble()); y = Clamp01(r.ReadDouble()); })) return;
            ClickPulseService.ShowPulse(x, y);
        }

        private void HandleRemoteKeyframeRequest(OpenedFleetPacket packet)
        {
            // The request body must be empty; the capture thread then sends a full frame on its
            // next pass.
            if (!TryRead(packet, r => { })) return;
            _pipeline?.ForceKeyframe();
        }

        private void HandleRemoteLockWorkstation(OpenedFleetPacket packet)
        {
            if (!TryRead(packet, r => { })) return;
            // A failed lock is logged and nothing is sent back to the admin.
            if (!HostInput.LockWorkstation())
                RemoteDiag.Warn("RemoteSupport", "workstation lock failed");
        }

        private void HandleRemoteSessionConfig(OpenedFleetPacket packet)
        {
            // Preset byte, monitor int32 and view-only flag, in the order
            // SendRemoteSessionConfigAsync writes them.
            byte preset = 0; int monitor = 0; bool viewOnly = false;
            if (!TryRead(packet, r => { preset = r.ReadByte(); monitor = r.ReadInt32(); viewOnly = r.ReadBoolean(); })) return;
            // An unknown preset or a monitor outside 0 to 15 rejects the whole config, including
            // its view-only flag.
            if (preset > (byte)RemoteQualityPreset.Auto || monitor < 0 || monitor >= MaxMonitors) return;
            _hostViewOnly = viewOnly;
            // Switching to view-only first releases anything the admin is still holding, so no key
            // or button stays pressed on the host.
            if (viewOnly) { try { HostInput.Inject(new RemoteInputEvent { Kind = RemoteInputKind.ReleaseAll }, Rectangle.Empty); } catch { } }
            _pipeline?.Configure((RemoteQualityPreset)preset, monitor);
        }

        private void HandleRemotePingRequest(OpenedFleetPacket packet)
        {
            // The stamp is echoed back unchanged; only the admin's clock gives it meaning.
            long stamp = 0;
            if (!TryRead(packet, r => stamp = r.ReadInt64())) return;
            FleetPeer peer = SenderPeerFromPacket(packet);
            // The pong is sent only to a sender that discovery knows.
            if (peer != null)
                _ = SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemotePingResponse, Build(w => w.Write(stamp)));
        }

        private void HandleRemoteSessionResumeRequest(OpenedFleetPacket packet)
        {
            byte[] token = null;
            try
            {
                // The whole plaintext is the raw token, with no version byte.
                token = packet.Plaintext;
                // A token of any other length is ignored without an answer.
                if (token == null || token.Length != SupportSessionManager.SessionTokenSize) return;
                FleetPeer peer = SenderPeerFromPacket(packet);
                if (peer == null) return;
                SupportSessionManager manager = SupportSessionManager.Instance;
                // Resuming needs both a valid token and a sender the manager authorizes; either
                // one alone is refused.
                bool granted = manager.ValidateToken(token) && manager.IsAuthorizedSender(peer.DeviceId);
                if (granted)
                {
                    StartActiveSessionStreams(peer);
                    _pipeline?.ForceKeyframe();
                }
                // Remaining time is rounded up to whole minutes, so 4.2 minutes left is reported
                // as 5; a denial reports 0 and no permissions.
                int remaining = granted ? (int)Math.Ceiling(manager.TimeRemaining.TotalMinutes) : 0;
                RemotePermissions permissions = granted ? manager.Permissions : RemotePermissions.None;
                _ = SendSessionBoundPayloadAsync(peer, FleetMessageKind.RemoteSessionResumeAck, Build(w =>
                {
                    w.Write(granted);
                    w.Write(remaining);
                    w.Write((int)permissions);
                }));
            }
            finally
            {
                // The token buffer is passed to ClearSecret on every path, including the early
                // returns.
                ClearSecret(token);
            }
        }

        // ---- admin-side handlers ----

        private void HandleRemoteTileFrame(OpenedFleetPacket packet)
        {
            // Malformed frames are dropped before the arrival time is recorded.
            ParsedTileFrame frame = TileFrameParser.Parse(packet.Plaintext);
            if (frame == null) return;
            // Recording the arrival time lets the admin tell how recently a frame came over the
            // fleet channel.
            Interlocked.Exchange(ref _lastFrameAtMs, Environment.TickCount);
            // Latency is 0 because the fleet channel carries no RTT measurement.
            try { RemoteTilesArrived?.Invoke(this, new RemoteTilesReceived { Frame = frame, Raw = packet.Plaintext, LatencyMs = 0 }); }
            catch { }
        }

        private void HandleRemoteCursorUpdate(OpenedFleetPacket packet)
        {
            // The codec returns null for anything it cannot parse, and such updates are dropped.
            CursorUpdateCodec.ParsedCursorUpdate update = CursorUpdateCodec.Parse(packet.Plaintext);
            if (update == null) return;
            try { RemoteCursorArrived?.Invoke(this, new RemoteCursorReceived { Update = update }); } catch { }
        }

        private void HandleRemoteFileAck(OpenedFleetPacket packet)
        {
            var ack = new RemoteFileAckEventArgs();
            // The ack is raised only if its fields consume the message exactly.
            if (!TryRead(packet, r =>
            {
                ack.FileId = r.ReadString();
                ack.FileName = r.ReadString();
                ack.BytesReceived = r.ReadInt64();
                ack.TotalBytes = r.ReadInt64();
                ack.Status = r.ReadByte();
            })) return;
            try { RemoteFileAckReceived?.Invoke(this, ack); } catch { }
        }

        private void HandleRemoteMonitorListResponse(OpenedFleetPacket packet)
        {
            // The list starts empty so that subscribers never see a null Monitors.
            var list = new MonitorListEventArgs { Monitors = new List<RemoteMonitorInfo>() };
            if (!TryRead(packet, r =>
            {
                int count = r.ReadInt32();
                // Throwing here turns a negative or oversized count into a TryRead failure, before
                // any allocation based on the count.
                if (count < 0 || count > MaxMonitors) throw new InvalidDataException();
                list.Count = count;
                for (int i = 0; i < count; i++)
                {
                    list.Monitors.Add(new RemoteMonitorInfo
                    {
                        Index = r.ReadInt32(),
                        X = r.ReadInt32(), Y = r.ReadInt32(), Width = r.ReadInt32(), Height = r.ReadInt32(),
                        Primary = r.ReadBoolean(),
                        Name = r.ReadString(),
                    });
                }
            })) return;
            try { RemoteMonitorListReceived?.Invoke(this, list); } catch { }
        }

        private void HandleRemotePingResponse(OpenedFleetPacket packet)
        {
            long stamp = 0;
            if (!TryRead(packet, r => stamp = r.ReadInt64())) return;
            // The stamp was taken on this device by SendRemotePingAsync, so the difference is a
            // round trip on one Stopwatch.
            long elapsed = Stopwatch.GetTimestamp() - stamp;
            // Zero, negative or future stamps are discarded.
            if (stamp <= 0 || elapsed < 0) return;
            // Ticks are converted with Stopwatch.Frequency; with a frequency of 10,000,000, an
            // elapsed 250,000 ticks gives 25 ms, and very large values cap at int.MaxValue.
            int rttMs = (int)Math.Min(int.MaxValue, elapsed * 1000 / Stopwatch.Frequency);
            try { RemotePongReceived?.Invoke(this, rttMs); } catch { }
        }

        private void HandleRemoteSessionResumeAck(OpenedFleetPacket packet)
        {
            var ack = new RemoteResumeAckEventArgs();
            if (!TryRead(packet, r =>
            {
                ack.Granted = r.ReadBoolean();
                ack.RemainingMinutes = r.ReadInt32();
                ack.GrantedPermissions = (RemotePermissions)r.ReadInt32();
            })) return;
            try { RemoteSessionResumeAckReceived?.Invoke(this, ack); } catch { }
        }

        private void HandleRemoteSessionDeny(OpenedFleetPacket packet)
        {
            // A deny is handled by the session response path with the granted flag forced to
            // false.
            HandleSessionResponse(packet, false);
        }

        // ---- kinds this build neither sends nor serves ----

        // No part of the program sends system statistics, shell commands or process-control
        // requests, so these arrive only from another build; they are logged and dropped.
        private void HandleRemoteSystemStats(OpenedFleetPacket packet) => NoteUnservedKind(packet);
        private void HandleRemoteShellExec(OpenedFleetPacket packet, IPEndPoint source) => NoteUnservedKind(packet);
        private void HandleRemoteShellOutput(OpenedFleetPacket packet) => NoteUnservedKind(packet);
        private void HandleRemoteProcessList(OpenedFleetPacket packet) => NoteUnservedKind(packet);
        private void HandleRemoteProcessKill(OpenedFleetPacket packet) => NoteUnservedKind(packet);

        /// <summary>
        /// The throttle key includes the packet kind, so each unserved kind is rate-limited on its
        /// own.
        /// </summary>
        private static void NoteUnservedKind(OpenedFleetPacket packet)
            => RemoteDiag.WarnThrottled("RemoteSupport", "unserved:" + packet?.Kind, (packet?.Kind + " is not served by this device"));

        /// <summary>
        /// Host capture loop: captures the selected monitor, encodes changed tiles at the
        /// bandwidth controller's current rung and hands each frame to the send callback; the
        /// cursor travels separately when the capturer reports it.
        /// </summary>
        private sealed class HostStreamPipeline : IDisposable
        {
            /// <summary>
            /// Owns the quality rung used for each frame and receives send outcomes, send durations
            /// and media congestion targets.
            /// </summary>
            internal BandwidthController Controller { get; }
            private readonly Func<List<byte[]>, bool> _sendFrame;
            private readonly Action<byte[]> _sendCursor;
            /// <summary>
            /// Cancelled by Dispose; the capture loop waits on its handle, so sleeps end at once on
            /// stop.
            /// </summary>
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            private Thread _thread;
            /// <summary>
            /// Starts true so that the first frame after start is a keyframe.
            /// </summary>
            private volatile bool _forceKeyframe = true;
            private volatile int _monitorIndex;
            private volatile bool _paused;
            private Rectangle _bounds;
            private readonly object _boundsLock = new object();

            internal HostStreamPipeline(bool remoteOnly, Func<List<byte[]>, bool> sendFrame, Action<byte[]> sendCursor)
            {
                Controller = new BandwidthController(RemoteQualityPreset.Auto, remoteOnly);
                _sendFrame = sendFrame;
                _sendCursor = sendCursor;
            }

            internal Rectangle MonitorBounds { get { lock (_boundsLock) return _bounds; } }
            /// <summary>
            /// Unpausing forces a keyframe, because the admin missed every change made while
            /// paused.
            /// </summary>
            internal bool Paused { get => _paused; set { _paused = value; if (!value) _forceKeyframe = true; } }

            internal void ForceKeyframe() => _forceKeyframe = true;

            /// <summary>
            /// Changing the monitor index makes the capture loop rebuild its capturer on the next
            /// pass, and a keyframe is forced either way.
            /// </summary>
            internal void Configure(RemoteQualityPreset preset, int monitorIndex)
            {
                Controller.Configure(preset);
                _monitorIndex = monitorIndex;
                _forceKeyframe = true;
            }

            /// <summary>
            /// The thread is a background thread, so it cannot keep the process alive if Dispose is
            /// never called.
            /// </summary>
            internal void Start()
            {
                _thread = new Thread(() => Run(_cts.Token)) { IsBackground = true, Name = "Quarivio host stream" };
                _thread.Start();
            }

            /// <summary>
            /// Capture loop: it (re)creates the capturer when needed, captures at the controller's
            /// frame interval, encodes tiles and sends them, then sleeps for whatever remains of
            /// the interval. Any unhandled exception ends the loop with a diagnostic, and the
            /// capturer and encoder are always disposed.
            /// </summary>
            private void Run(CancellationToken ct)
            {
                IScreenCapturer capturer = null;
                int capturerMonitor = -1;
                int seq = 0;
                var encoder = new TileEncoder();
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        // While paused nothing is captured or sent, and the loop rechecks every
                        // 100 ms.
                        if (_paused) { ct.WaitHandle.WaitOne(100); continue; }
                        int wanted = _monitorIndex;
                        // A monitor change or a missing capturer rebuilds it and resets the
                        // encoder, because tile history from another surface is useless.
                        if (capturer == null || capturerMonitor != wanted)
                        {
                            try { capturer?.Dispose(); } catch { }
                            capturer = CreateCapturer(wanted);
                            // When no capture method is available, the loop retries after 1 s.
                            if (capturer == null) { ct.WaitHandle.WaitOne(1000); continue; }
                            capturerMonitor = wanted;
                            lock (_boundsLock) _bounds = capturer.MonitorBounds;
                            encoder.Reset();
                            // A new capturer has no previous frame to diff against, so the next
                            // frame must be full.
                            _forceKeyframe = true;
                        }

                        // Quality and frame interval are read afresh on every pass, so controller
                        // changes take effect on the next frame.
                        EncodeParams ep = Controller.Current();
                        long started = Environment.TickCount64;
                        bool keyframe = _forceKeyframe;
                        // The frame interval is passed as the capture timeout; the keyframe
                        // request is taken before capture.
                        CaptureOutcome outcome = capturer.TryCapture(ep.FrameIntervalMs, keyframe, out CapturedFrame frame);
                        // The capturer asked to be rebuilt, so it is dropped and the next pass
                        // creates a new one.
                        if (outcome == CaptureOutcome.Reinitialize)
                        {
                            try { capturer.Dispose(); } catch { }
                            capturer = null;
                            continue;
                        }
                        // Transient errors back off for 50 ms and retry with the same capturer.
                        if (outcome == CaptureOutcome.TransientError) { ct.WaitHandle.WaitOne(50); continue; }

                        if (outcome == CaptureOutcome.Frame && frame?.Frame != null)
                        {
                            // The flag is cleared only once a frame is actually captured, so a
                            // timed-out capture keeps the keyframe request pending.
                            _forceKeyframe = false;
                            // Keyframes pass null dirty rects so that the whole frame is encoded;
                            // the sequence number starts at 1 and grows once per encoded frame.
                            List<byte[]> datagrams = encoder.Encode(frame.Frame, keyframe ? null : frame.DirtyRects, ep, ++seq, keyframe);
                            if (datagrams.Count > 0) Controller.NoteSendOutcome(_sendFrame(datagrams));
                        }
                        // Cursor updates are sent even on passes with no new frame, so pointer
                        // movement does not wait for screen changes.
                        if (capturer.ProvidesCursor) SendCursorUpdate(capturer.GetPendingCursorUpdate(), encoder);

                        // Pacing: with a 33 ms interval and 20 ms spent, the loop waits 13 ms; a
                        // pass that overruns the interval does not wait at all.
                        int wait = ep.FrameIntervalMs - (int)(Environment.TickCount64 - started);
                        if (wait > 0) ct.WaitHandle.WaitOne(wait);
                    }
                }
                catch (Exception ex) { RemoteDiag.Warn("RemoteSupport", "host stream stopped: " + ex.Message); }
                finally
                {
                    try { capturer?.Dispose(); } catch { }
                    try { encoder.Dispose(); } catch { }
                }
            }

            /// <summary>
            /// Prefers the DXGI capturer when it reports support and is not cooling down, and falls
            /// back to GDI.
            /// </summary>
            private static IScreenCapturer CreateCapturer(int monitorIndex)
            {
                string reason;
                // A failed DXGI initialization is reported through NoteInitFailure, which feeds
                // its cooldown.
                if (Quarivio.Core.Remote.Dxgi.DxgiCapturer.IsLikelySupported && !Quarivio.Core.Remote.Dxgi.DxgiCapturer.IsCoolingDown)
                {
                    var dxgi = new Quarivio.Core.Remote.Dxgi.DxgiCapturer();
                    if (dxgi.Initialize(monitorIndex, out reason)) return dxgi;
                    dxgi.Dispose();
                    Quarivio.Core.Remote.Dxgi.DxgiCapturer.NoteInitFailure(reason);
                }
                // GDI is told not to draw the cursor into the frame pixels.
                var gdi = new GdiCapturer { DrawCursor = false };
                if (gdi.Initialize(monitorIndex, out reason)) return gdi;
                gdi.Dispose();
                // Returns null when neither capturer initializes; the warning is throttled because
                // the loop retries every second.
                RemoteDiag.WarnThrottled("RemoteSupport", "capture", "screen capture unavailable: " + reason);
                return null;
            }

            /// <summary>Cursor positions go out in the encoded frame's pixel space.</summary>
            private void SendCursorUpdate(CursorUpdate update, TileEncoder encoder)
            {
                // Positions are scaled from monitor pixels to the encoder's scaled size; for a
                // 1920-wide monitor encoded at 1280 wide, sx is about 0.667 and x 960 becomes 640.
                if (update == null) return;
                Rectangle bounds = MonitorBounds;
                // A zero width on either side leaves the scale at 1 rather than dividing by zero.
                double sx = bounds.Width > 0 && encoder.ScaledWidth > 0 ? (double)encoder.ScaledWidth / bounds.Width : 1;
                double sy = bounds.Height > 0 && encoder.ScaledHeight > 0 ? (double)encoder.ScaledHeight / bounds.Height : 1;
                int x = (int)Math.Round(update.X * sx), y = (int)Math.Round(update.Y * sy);
                byte[] message;
                // Pixels go out only for a shape change that the codec cannot name by id; known
                // shapes send just the id with the position.
                if (update.ShapeChanged && update.ShapeId == CursorUpdateCodec.ShapeUnknown &&
                    update.ShapeBgra != null && update.ShapeWidth > 0 && update.ShapeHeight > 0)
                {
                    // The hotspot and shape size are scaled by the same factors as the position,
                    // so the pointer lines up on the admin's scaled picture.
                    byte[] png = BgraToPng(update.ShapeBgra, update.ShapeWidth, update.ShapeHeight);
                    message = CursorUpdateCodec.EncodeShape(x, y, update.Visible,
                        (int)Math.Round(update.HotX * sx), (int)Math.Round(update.HotY * sy),
                        (int)Math.Round(update.ShapeWidth * sx), (int)Math.Round(update.ShapeHeight * sy), png);
                }
                else
                {
                    message = CursorUpdateCodec.EncodePosition(x, y, update.Visible, update.ShapeId);
                }
                _sendCursor(message);
            }

            /// <summary>
            /// Converts a top-down BGRA pixel buffer to PNG bytes, returning null if the buffer
            /// holds fewer than width times height times 4 bytes.
            /// </summary>
            private static byte[] BgraToPng(byte[] bgra, int width, int height)
            {
                // For a 32 by 32 cursor that is 4096 bytes.
                if (bgra.Length < width * height * 4) return null;
                using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // The copy goes row by row because the bitmap stride can exceed width
                        // times 4; Format32bppArgb stores each pixel in memory as B, G, R, A, so
                        // the bytes copy unchanged.
                        for (int row = 0; row < height; row++)
                            Marshal.Copy(bgra, row * width * 4, data.Scan0 + row * data.Stride, width * 4);
                    }
                    finally { bmp.UnlockBits(data); }
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }

            /// <summary>
            /// Stops the capture loop, waits up to 2 s for it to end and releases the cancellation
            /// source.
            /// </summary>
            public void Dispose()
            {
                try { _cts.Cancel(); } catch { }
                // The join is skipped on the pipeline's own thread, where it would wait for
                // itself.
                try { if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(2000); } catch { }
                try { _cts.Dispose(); } catch { }
            }
        }

        /// <summary>Windows input injection and the session's lock/blank controls (user32).</summary>
        private static class HostInput
        {
            /// <summary>
            /// Win32 SendInput input types and flag values, with the system command for monitor
            /// power.
            /// </summary>
            private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
            private const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004,
                MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010, MOUSEEVENTF_MIDDLEDOWN = 0x0020,
                MOUSEEVENTF_MIDDLEUP = 0x0040, MOUSEEVENTF_XDOWN = 0x0080, MOUSEEVENTF_XUP = 0x0100,
                MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_VIRTUALDESK = 0x4000, MOUSEEVENTF_ABSOLUTE = 0x8000;
            private const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;
            private const int XBUTTON1 = 1, XBUTTON2 = 2;
            private const int WM_SYSCOMMAND = 0x0112, SC_MONITORPOWER = 0xF170;
            private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

            /// <summary>
            /// Serializes injection so that the held-key and held-button tracking matches what was
            /// sent.
            /// </summary>
            private static readonly object _lock = new object();
            /// <summary>
            /// Virtual keys currently pressed by the admin, so that ReleaseAll can lift them; keys
            /// are tracked by virtual key only.
            /// </summary>
            private static readonly HashSet<ushort> _heldKeys = new HashSet<ushort>();
            /// <summary>
            /// Bit flags of the mouse buttons currently held down by injected input.
            /// </summary>
            private static RemoteMouseButton _heldButtons;

            [StructLayout(LayoutKind.Sequential)]
            private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
            [StructLayout(LayoutKind.Sequential)]
            private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
            /// <summary>
            /// The mouse and keyboard structs overlap at offset 0, as in the Win32 INPUT union, so
            /// Marshal.SizeOf gives the size SendInput expects.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            private struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
            [StructLayout(LayoutKind.Sequential)]
            private struct INPUT { public uint type; public INPUTUNION u; }

            /// <summary>
            /// Returns the number of events inserted; Send does not check it.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
            [DllImport("user32.dll", EntryPoint = "LockWorkStation", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool LockWorkStationApi();
            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool BlockInput([MarshalAs(UnmanagedType.Bool)] bool fBlockIt);
            [DllImport("user32.dll")]
            private static extern IntPtr PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            internal static bool LockWorkstation() => LockWorkStationApi();

            internal static void SetInputBlocked(bool blocked)
            {
                // BlockInput(false) only works from the thread that blocked, so both run on the UI dispatcher.
                try { System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => BlockInput(blocked))); } catch { }
            }

            /// <summary>Turns the displays off (2) or back on (-1).</summary>
            internal static void SetDisplayBlanked(bool blanked)
            {
                // Broadcast to all top-level windows, so whichever window handles the system
                // command switches monitor power.
                try { PostMessage(HWND_BROADCAST, WM_SYSCOMMAND, new IntPtr(SC_MONITORPOWER), new IntPtr(blanked ? 2 : -1)); } catch { }
            }

            /// <summary>
            /// Replays one admin input event on the host, mapping mouse positions through the
            /// streamed monitor's bounds and keeping track of what is held down.
            /// </summary>
            internal static void Inject(RemoteInputEvent ev, Rectangle monitor)
            {
                lock (_lock)
                {
                    switch (ev.Kind)
                    {
                        case RemoteInputKind.MouseMove:
                            Send(Mouse(ev, monitor, MOUSEEVENTF_MOVE, 0));
                            break;
                        case RemoteInputKind.MouseDown:
                        case RemoteInputKind.MouseUp:
                        {
                            // Down and up share one path and differ only in the flags.
                            bool down = ev.Kind == RemoteInputKind.MouseDown;
                            uint flags = ButtonFlags(ev.Button, down, out uint data);
                            // An unknown button maps to no flags and is ignored, leaving the held
                            // set untouched.
                            if (flags == 0) return;
                            // MOVE is combined with the button flag so that the press happens at
                            // the admin's pointer position.
                            Send(Mouse(ev, monitor, MOUSEEVENTF_MOVE | flags, data));
                            if (down) _heldButtons |= ev.Button; else _heldButtons &= ~ev.Button;
                            break;
                        }
                        case RemoteInputKind.MouseWheel:
                            // The signed delta is cast unchecked so that negative wheel values
                            // keep their bits; -120 becomes 0xFFFFFF88, which Windows reads back
                            // as -120.
                            Send(Mouse(ev, monitor, MOUSEEVENTF_MOVE | MOUSEEVENTF_WHEEL, unchecked((uint)ev.WheelDelta)));
                            break;
                        case RemoteInputKind.KeyDown:
                        case RemoteInputKind.KeyUp:
                        {
                            // An event with neither a virtual key nor a scan code is ignored.
                            if (ev.VirtualKey == 0 && ev.ScanCode == 0) return;
                            bool down = ev.Kind == RemoteInputKind.KeyDown;
                            Send(Key(ev.VirtualKey, ev.ScanCode, ev.Extended, !down));
                            // Recording after sending means ReleaseAll lifts exactly the keys
                            // pressed and not yet released.
                            if (down) _heldKeys.Add(ev.VirtualKey); else _heldKeys.Remove(ev.VirtualKey);
                            break;
                        }
                        case RemoteInputKind.ReleaseAll:
                        {
                            // Lifts every held key and button in one SendInput batch, then forgets
                            // them all.
                            var inputs = new List<INPUT>();
                            // Key-ups use the recorded virtual key with scan code 0 and no
                            // extended flag.
                            foreach (ushort vk in _heldKeys) inputs.Add(Key(vk, 0, false, true));
                            foreach (RemoteMouseButton b in new[] { RemoteMouseButton.Left, RemoteMouseButton.Right, RemoteMouseButton.Middle, RemoteMouseButton.X1, RemoteMouseButton.X2 })
                            {
                                if ((_heldButtons & b) == 0) continue;
                                uint flags = ButtonFlags(b, false, out uint data);
                                // Button releases carry no MOVE or ABSOLUTE flag, so the pointer
                                // is not moved.
                                inputs.Add(new INPUT { type = INPUT_MOUSE, u = new INPUTUNION { mi = new MOUSEINPUT { dwFlags = flags, mouseData = data } } });
                            }
                            // Tracking is cleared even if nothing was held.
                            _heldKeys.Clear();
                            _heldButtons = RemoteMouseButton.None;
                            if (inputs.Count > 0) Send(inputs.ToArray());
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Maps a button to its down or up flag; X buttons also set mouseData to 1 or 2 to say
            /// which one, and any other value returns 0.
            /// </summary>
            private static uint ButtonFlags(RemoteMouseButton button, bool down, out uint data)
            {
                data = 0;
                switch (button)
                {
                    case RemoteMouseButton.Left: return down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP;
                    case RemoteMouseButton.Right: return down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP;
                    case RemoteMouseButton.Middle: return down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP;
                    case RemoteMouseButton.X1: data = XBUTTON1; return down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP;
                    case RemoteMouseButton.X2: data = XBUTTON2; return down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP;
                    default: return 0;
                }
            }

            /// <summary>Maps a normalized point on the streamed monitor to absolute virtual-desktop units.</summary>
            private static INPUT[] Mouse(RemoteInputEvent ev, Rectangle monitor, uint flags, uint data)
            {
                // Absolute coordinates are relative to the whole virtual desktop, since
                // VIRTUALDESK is set below.
                Rectangle desk = System.Windows.Forms.SystemInformation.VirtualScreen;
                // Empty monitor bounds fall back to the primary screen, or to the whole desktop if
                // there is none.
                if (monitor.Width <= 0 || monitor.Height <= 0) monitor = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? desk;
                // Normalized 0..1 positions cover pixel 0 to width minus 1, so 1.0 lands on the
                // last pixel rather than one past it.
                double px = monitor.X + ev.XNorm * Math.Max(0, monitor.Width - 1);
                double py = monitor.Y + ev.YNorm * Math.Max(0, monitor.Height - 1);
                // Pixels map linearly onto 0..65535 across the desktop; for a 3840-wide desktop
                // from 0 with the monitor at X 1920 and width 1920, x 0.5 gives 2879.5 pixels and
                // about 49155 units.
                int ax = desk.Width > 1 ? (int)Math.Round((px - desk.X) * 65535.0 / (desk.Width - 1)) : 0;
                int ay = desk.Height > 1 ? (int)Math.Round((py - desk.Y) * 65535.0 / (desk.Height - 1)) : 0;
                return new[]
                {
                    new INPUT
                    {
                        type = INPUT_MOUSE,
                        u = new INPUTUNION { mi = new MOUSEINPUT { dx = ax, dy = ay, mouseData = data, dwFlags = flags | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK } }
                    }
                };
            }

            private static INPUT Key(ushort vk, ushort scan, bool extended, bool up)
            {
                // Key-down sends no KEYUP flag; the extended flag is passed through for keys that
                // need it.
                uint flags = (extended ? KEYEVENTF_EXTENDEDKEY : 0) | (up ? KEYEVENTF_KEYUP : 0);
                return new INPUT { type = INPUT_KEYBOARD, u = new INPUTUNION { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } };
            }

            private static void Send(params INPUT[] inputs)
            {
                // An empty batch is not sent at all.
                if (inputs.Length == 0) return;
                // cbSize must be the marshalled size of one INPUT, or SendInput rejects the batch.
                SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
            }
        }

        /// <summary>
        /// Draws the admin's annotations over the streamed monitor in a transparent,
        /// click-through window; Clear removes them.
        /// </summary>
        private static class AnnotationOverlay
        {
            private const int GWL_EXSTYLE = -20;
            private const int WS_EX_TRANSPARENT = 0x00000020, WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;

            [DllImport("user32.dll")]
            private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
            [DllImport("user32.dll")]
            private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

            /// <summary>
            /// The overlay window, its canvas and the laser dot are touched only inside dispatcher
            /// callbacks, so all access happens on the UI thread.
            /// </summary>
            private static System.Windows.Window _window;
            private static System.Windows.Controls.Canvas _canvas;
            private static System.Windows.Shapes.Ellipse _laserDot;

            /// <summary>
            /// Closes the overlay on the UI thread; without a WPF application nothing happens.
            /// </summary>
            internal static void Close()
            {
                var app = System.Windows.Application.Current;
                if (app == null) return;
                // The laser dot is not reset here; Show checks whether it belongs to the current
                // canvas and recreates it when it does not.
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { _window?.Close(); } catch { }
                    _window = null;
                    _canvas = null;
                }));
            }

            /// <summary>
            /// Draws one annotation on the UI thread, creating or moving the overlay window first;
            /// errors inside the callback are swallowed.
            /// </summary>
            internal static void Show(AnnotationEvent annotation, Rectangle monitor)
            {
                var app = System.Windows.Application.Current;
                if (app == null || annotation == null) return;
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Clear empties the canvas but keeps the window; when no window exists yet
                        // it does nothing.
                        if (annotation.Kind == AnnotationKind.Clear)
                        {
                            _canvas?.Children.Clear();
                            return;
                        }
                        // The overlay is created on the first annotation and moved to the current
                        // monitor on each later one.
                        EnsureWindow(monitor);
                        double w = _window.Width, h = _window.Height;
                        var brush = ParseBrush(annotation.Color);
                        // Points are pairs of normalized X and Y scaled to the window size; Zip
                        // stops at the shorter list, so extra coordinates are ignored.
                        var points = annotation.XNorms.Zip(annotation.YNorms, (x, y) => new System.Windows.Point(Clamp01(x) * w, Clamp01(y) * h)).ToList();
                        if (points.Count == 0) return;
                        // The laser pointer is a one-point Arrow: one dot that moves.
                        if (annotation.Kind == AnnotationKind.Arrow && points.Count == 1)
                        {
                            // The dot is reused while it sits on the current canvas; it is
                            // recreated after a Close or on first use.
                            if (_laserDot?.Parent != _canvas)
                                _canvas.Children.Add(_laserDot = new System.Windows.Shapes.Ellipse { Width = 12, Height = 12, IsHitTestVisible = false });
                            _laserDot.Fill = brush;
                            System.Windows.Controls.Canvas.SetLeft(_laserDot, points[0].X - 6);
                            System.Windows.Controls.Canvas.SetTop(_laserDot, points[0].Y - 6);
                            return;
                        }
                        System.Windows.Shapes.Shape shape;
                        // A rectangle spans the first and last points; with only one point it
                        // falls through to the polyline.
                        if (annotation.Kind == AnnotationKind.Rect && points.Count >= 2)
                        {
                            var a = points[0]; var b = points[points.Count - 1];
                            // Width, height and origin use absolute values and minimums, so a drag
                            // up or to the left still draws correctly.
                            shape = new System.Windows.Shapes.Rectangle { Width = Math.Abs(b.X - a.X), Height = Math.Abs(b.Y - a.Y) };
                            System.Windows.Controls.Canvas.SetLeft(shape, Math.Min(a.X, b.X));
                            System.Windows.Controls.Canvas.SetTop(shape, Math.Min(a.Y, b.Y));
                        }
                        else
                        {
                            // Any other kind, including Arrow with two or more points, is drawn as
                            // a polyline through every point.
                            var line = new System.Windows.Shapes.Polyline();
                            foreach (var p in points) line.Points.Add(p);
                            shape = line;
                        }
                        shape.Stroke = brush;
                        shape.StrokeThickness = 4;
                        shape.IsHitTestVisible = false;
                        _canvas.Children.Add(shape);
                    }
                    catch { }
                }));
            }

            /// <summary>
            /// A missing color uses the default string, and a string that fails to parse gives
            /// cyan.
            /// </summary>
            private static System.Windows.Media.Brush ParseBrush(string color)
            {
                try { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color ?? "#4DD0E1")); }
                catch { return System.Windows.Media.Brushes.Cyan; }
            }

            private static void EnsureWindow(Rectangle monitor)
            {
                // Empty monitor bounds fall back to the primary screen, or to 1280 by 720 at the
                // origin.
                if (monitor.Width <= 0 || monitor.Height <= 0)
                    monitor = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1280, 720);
                // An existing window is only repositioned, which keeps its drawings when the
                // streamed monitor changes.
                if (_window != null)
                {
                    _window.Left = monitor.X; _window.Top = monitor.Y;
                    _window.Width = monitor.Width; _window.Height = monitor.Height;
                    return;
                }
                // The canvas is created with the window so that the two always belong together.
                _canvas = new System.Windows.Controls.Canvas { IsHitTestVisible = false };
                _window = new System.Windows.Window
                {
                    WindowStyle = System.Windows.WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ShowInTaskbar = false,
                    Topmost = true,
                    ShowActivated = false,
                    IsHitTestVisible = false,
                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    Left = monitor.X, Top = monitor.Y, Width = monitor.Width, Height = monitor.Height,
                    Content = _canvas,
                };
                // Clicks pass through to the desktop below, as with the click pulse.
                _window.SourceInitialized += (sender, e) =>
                {
                    try
                    {
                        // The window handle exists only from SourceInitialized on, which is why
                        // the extended styles are set here.
                        var hwnd = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
                        // Transparent makes it click-through, toolwindow keeps it out of the task
                        // switcher and no-activate stops it from taking focus.
                        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
                    }
                    catch { }
                };
                _window.Show();
            }
        }

        /// <summary>Sends one frame's tile datagrams over the fleet channel, records the send duration
        /// and releases the frame send slot.</summary>
        async Task SendFrameLaneAsync(FleetPeer peer, List<byte[]> datagrams, CancellationToken ct) {
            // The pipeline is captured at the start so that the duration below goes to the
            // controller that produced this frame, even if streams stop mid-send.
            var pipeline = _pipeline;
            var timer = Stopwatch.StartNew();
            try {
                // Datagrams go out one at a time, each awaited, which keeps their order on the
                // channel.
                foreach (var bytes in datagrams) {
                    if (ct.IsCancellationRequested) break;
                    if (bytes == null || bytes.Length == 0) continue;
                    // Each datagram is sent as its own RemoteTileFrame message over the inner
                    // channel.
                    await SendInnerAsync(peer, FleetMessageKind.RemoteTileFrame, bytes).ConfigureAwait(false);
                }
                // The time is recorded only when the loop finishes without an exception, though a
                // cancellation that breaks early also reaches it.
                Interlocked.Exchange(ref _lastFrameAtMs, Environment.TickCount);
            } catch (Exception ex) { RemoteDiag.WarnThrottled("RemoteSupport", "tilesend", "tile send failed: " + ex.Message, minIntervalSeconds: 5); }
            finally {
                // The duration is reported against the current frame interval so that the
                // controller can tell when the fleet lane cannot keep up.
                try { pipeline?.Controller.NoteFrameSendDuration((int)timer.ElapsedMilliseconds, pipeline.Controller.Current().FrameIntervalMs); } catch { }
                // Releasing in finally reopens the single slot that SendFrame waits on, whether
                // the send succeeded, failed or was cancelled.
                try { _frameSendSlot.Release(); } catch { }
            }
        }

    }
    #endregion
}
