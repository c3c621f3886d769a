/*
 * Discovers peers on the local network in two ways: it sends sealed UDP probes to broadcast and
 * unicast addresses on a fixed port, and it sweeps an ARP neighbour table. It keeps what it finds
 * in two concurrent maps, one keyed by device id and one by IP text. Start binds one socket,
 * starts a receive loop and a timer that runs SweepNowAsync, and Stop tears these down. Each probe
 * carries a fresh random challenge kept in a pending table, and a response is accepted only if it
 * echoes an outstanding challenge once per sender and its key matches its id. UpsertPeer merges
 * accepted records, and callers only ever get clones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Core.Protection;
using Quarivio.Models;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// Finds other Quarivio installs on the LAN and tracks their identity + fingerprint.
    ///
    /// Two mechanisms run in parallel:
    /// <list type="bullet">
    /// <item><description>
    /// UDP/50844 encrypted discovery — peers chat on a known port. The seal
    /// uses the LAN secret phrase, so non-Quarivio listeners on the subnet
    /// can't read it.
    /// </description></item>
    /// <item><description>
    /// ARP table sweep (via <see cref="ArpScanner"/>) — when a peer doesn't
    /// answer the UDP probe (older version, separate phrase, crashed), we
    /// still know it exists and can mark it as "not protected" so operators
    /// see the gap.
    /// </description></item>
    /// </list>
    /// </summary>
    public class FleetDiscovery : IDisposable
    {
        /// <summary>
        /// Both the bound listening socket and every probe destination use this port, so every peer
        /// must use the same value to see the others.
        /// </summary>
        public const int FleetPort = 50844;
        /// <summary>
        /// Supplies this device's id, name, key blob and fingerprint for every outgoing packet, and
        /// its id is used to filter the local device out of GetPeers and GetPeerById.
        /// </summary>
        private readonly FleetIdentity _identity;
        /// <summary>
        /// Optional. When null, SweepNowAsync treats the ARP result as an empty list and only the
        /// UDP broadcast part of a sweep runs.
        /// </summary>
        private readonly ArpScanner _arp;

        /// <summary>
        /// Guards the lifecycle fields (_cts, _arpTimer, _listener, _running) so Start and Stop
        /// cannot interleave their setup and teardown.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Serializes UpsertPeer's read, compare and write, so two concurrent upserts for one
        /// device id cannot both pass the key comparison against the same old record.
        /// </summary>
        private readonly object _peerIdentityLock = new object();
        /// <summary>
        /// Keyed by DeviceId, ignoring case. ARP placeholders use the key "ip:" plus the address
        /// text, so they never collide with a real device id from a response.
        /// </summary>
        private readonly ConcurrentDictionary<string, FleetPeer> _peers = new ConcurrentDictionary<string, FleetPeer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by IPAddress.ToString() text. UpsertPeer stores the same published instance here
        /// and in _peers. Entries are removed on challenge-bound endpoint rotation and by
        /// ExpireStalePeers.
        /// </summary>
        private readonly ConcurrentDictionary<string, FleetPeer> _byIp = new ConcurrentDictionary<string, FleetPeer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps the base64 text of each challenge this device sent to the UTC time at which that
        /// challenge stops being accepted.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _pendingProbeChallenges =
            new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Keys are "challengeBase64:senderDeviceId" and values are the expiry of that challenge.
        /// One entry means that sender has already answered that challenge, so a repeat is refused.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _seenDiscoveryResponses =
            new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Guards both challenge tables together, because evicting a challenge must also delete all
        /// of its response entries in the same step.
        /// </summary>
        private readonly object _challengeLock = new object();
        /// <summary>
        /// A response echoing a challenge older than this is refused, and the next purge drops the
        /// challenge and its response entries.
        /// </summary>
        private static readonly TimeSpan DiscoveryChallengeLifetime = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Length of the random challenge written into each probe. Both TryValidateProbePayload and
        /// HandleResponse require exactly this many bytes.
        /// </summary>
        private const int DiscoveryChallengeSize = 32;
        /// <summary>
        /// Creating a challenge while 64 are pending evicts the oldest first, so at most this many
        /// responses can be awaited at once.
        /// </summary>
        internal const int MaxPendingDiscoveryChallenges = 64;
        /// <summary>
        /// Limits how many distinct senders may answer one challenge. A broadcast probe can draw
        /// many replies, and this bounds the table growth from a single probe.
        /// </summary>
        internal const int MaxDiscoveryResponsesPerChallenge = 256;
        /// <summary>
        /// Overall cap on recorded responses. When it is reached, the entries with the earliest
        /// expiry are evicted before a new one is added.
        /// </summary>
        internal const int MaxSeenDiscoveryResponses = 4096;
        /// <summary>
        /// HandleDatagram compares the first two datagram bytes, read little-endian, with this
        /// value to choose the discovery opener over the pinned-sender opener.
        /// </summary>
        private const ushort DiscoveryV2Magic = 0xDF13;

        /// <summary>
        /// A single socket serves receiving, the replies to probes and all outgoing probes. Start
        /// replaces it and Stop nulls it, so code that runs later captures it first.
        /// </summary>
        private UdpClient _listener;
        private CancellationTokenSource _cts;
        private Timer _arpTimer;
        /// <summary>
        /// Volatile because the timer callback and pool tasks read it without taking _lock.
        /// </summary>
        private volatile bool _running;
        private bool _disposed;

        /// <summary>
        /// Start reads this once. A change made while running has no effect until Stop and a new
        /// Start. Start rejects values that are not positive or exceed the Timer's period limit.
        /// </summary>
        public TimeSpan SweepInterval { get; set; } = TimeSpan.FromMinutes(5);

        public bool IsRunning => _running;
        /// <summary>
        /// Holds the base exception message from a failed Start and is cleared by a successful one.
        /// Stop does not change it.
        /// </summary>
        public string LastRuntimeError { get; private set; }

        /// <summary>
        /// Raised by UpsertPeer after every accepted upsert, outside the lock and often on pool
        /// threads. Handlers get a clone, and any exception they throw is swallowed.
        /// </summary>
        public event EventHandler<FleetDiscoveryEvent> PeerSeen;

        // Telemetry
        private long _probesSent;
        /// <summary>
        /// The counters are changed only through Interlocked and read through Interlocked.Read, so
        /// 64-bit reads stay atomic even in a 32-bit process.
        /// </summary>
        private long _probesReceived;
        private long _responsesReceived;

        /// <summary>
        /// Counts only records that HandleResponse authenticated and that have not yet expired.
        /// Self, Unreachable and ARP placeholder records are excluded; the placeholders are what
        /// UnprotectedCount counts.
        /// </summary>
        public int FleetSize => _peers.Values.Count(p => p.Status == FleetPeerStatus.HasQuarivio);
        public int UnprotectedCount => _peers.Values.Count(p => p.Status == FleetPeerStatus.NotProtected);
        public long ProbesSent => Interlocked.Read(ref _probesSent);
        public long ProbesReceived => Interlocked.Read(ref _probesReceived);
        public long ResponsesReceived => Interlocked.Read(ref _responsesReceived);

        public FleetDiscovery(FleetIdentity identity, ArpScanner arp)
        {
            // The identity is required because every packet builder dereferences it. The ARP
            // scanner may be null.
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _arp = arp;
        }

        // -----------------------------------------------------------------
        // Lifecycle
        // -----------------------------------------------------------------

        public void Start()
        {
            CancellationToken runToken;
            UdpClient runListener;
            // All setup runs under _lock. A second Start while running returns silently, and Start
            // after Dispose throws. A setup failure is recorded rather than thrown.
            lock (_lock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(FleetDiscovery));
                }
                if (_running)
                {
                    return;
                }

                // Snapshotting the property means the value that is validated is the same value
                // passed to the Timer, even if another thread sets it meanwhile.
                var sweepInterval = SweepInterval;
                _cts = new CancellationTokenSource();
                try
                {
                    // System.Threading.Timer rejects periods above 4294967294 ms. For example, 60
                    // days is 5,184,000,000 ms, so it throws here; the catch below then records
                    // the message and Start returns without running.
                    if (sweepInterval <= TimeSpan.Zero ||
                        double.IsNaN(sweepInterval.TotalMilliseconds) ||
                        sweepInterval.TotalMilliseconds > uint.MaxValue - 1)
                    {
                        throw new ArgumentOutOfRangeException(nameof(SweepInterval));
                    }

                    // ReuseAddress must be set before Bind to take effect. EnableBroadcast is
                    // needed or sends to broadcast addresses fail. Binding to IPAddress.Any
                    // receives on every interface.
                    _listener = new UdpClient();
                    _listener.Client.SetSocketOption(SocketOptionLevel.Socket,
                        SocketOptionName.ReuseAddress, true);
                    _listener.EnableBroadcast = true;
                    _listener.Client.Bind(new IPEndPoint(IPAddress.Any, FleetPort));

                    // The first sweep runs 8 seconds after Start and then once per interval.
                    // Passing the run's token as state lets OnSweepTick ignore ticks from a run
                    // that has been stopped.
                    _arpTimer = new Timer(OnSweepTick, _cts.Token,
                        dueTime: TimeSpan.FromSeconds(8), period: sweepInterval);
                }
                catch (Exception ex)
                {
                    // Undoes the partial setup in reverse, guarding each step, and leaves the
                    // fields null. Stop's early exit and a later Start then both see a clean,
                    // not-running state.
                    LastRuntimeError = ex.GetBaseException().Message;
                    try { _listener?.Close(); } catch { }
                    _listener = null;
                    try { _arpTimer?.Dispose(); } catch { }
                    _arpTimer = null;
                    try { _cts?.Cancel(); } catch { }
                    try { _cts?.Dispose(); } catch { }
                    _cts = null;
                    try
                    {
                        EventLogger.Instance.Warning("Fleet", "Discovery startup failed: " + ex.Message);
                    }
                    catch { }
                    return;
                }

                // The token is captured under the lock because Stop sets _cts to null, and the
                // tasks below must not read that field later.
                runToken = _cts.Token;
                // IsRunning is part of the public fleet state; publish it only
                // after the socket and the ARP timer are in place.
                _running = true;
                LastRuntimeError = null;

                // ReceiveLoop reads _listener when the task actually starts. If Stop wins the
                // race, it sees null and exits at once.
                _ = Task.Run(() => ReceiveLoop(runToken));
                try
                {
                    EventLogger.Instance.Info("Fleet", "Discovery started on UDP " + FleetPort);
                }
                catch { }
                // Best-effort proactive probe of the subnet. The receive loop
                // above is already started, so replies from already-running
                // peers are picked up.
                runListener = _listener;
                // Uses the socket captured under the lock, so a later Stop/Start pair cannot
                // redirect this probe to a different socket. Any failure is swallowed.
                _ = Task.Run(async () =>
                {
                    try { await BroadcastProbeAsync(runListener, runToken).ConfigureAwait(false); }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Send a broadcast probe immediately. Useful right after install to
        /// announce ourselves without waiting for the periodic tick.
        /// </summary>
        public Task BroadcastProbeAsync()
        {
            // Reads _listener at call time. Before Start or after Stop it is null, and the call
            // completes without sending. This overload cannot be cancelled.
            return BroadcastProbeAsync(_listener, CancellationToken.None);
        }

        // Lifecycle code and the UDP receive loop pass their captured socket.
        // External callers retain a null-listener no-op before Start(), but a
        // started sweep is never canceled merely because Stop() clears
        // _listener before the timer callback gets scheduled.
        private async Task BroadcastProbeAsync(UdpClient client, CancellationToken token)
        {
            // A null socket or a cancelled token makes this a no-op. No challenge is created in
            // that case, because the probe is built only after this check.
            if (client == null || token.IsCancellationRequested)
            {
                return;
            }

            // Each call creates and registers one new pending challenge. The same sealed bytes
            // then go to every target, so all replies to this call share that challenge.
            byte[] probe = BuildProbePacket();

            // Enumerate every up, non-loopback IPv4 interface's subnet
            // broadcast address. Routers on multi-NIC boxes (Wi-Fi + VPN +
            // wired) drop the limited broadcast (255.255.255.255) from all
            // but the primary route, so probing per-subnet is what actually
            // reaches peers on the secondary adapters.
            List<IPEndPoint> targets = new List<IPEndPoint>
            {
                // Limited broadcast first — covers any peer reachable on
                // the primary adapter.
                new IPEndPoint(IPAddress.Broadcast, FleetPort),
            };
            // A failure while listing interfaces is swallowed, leaving only the limited broadcast
            // target.
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    // Interfaces that are down and loopback interfaces are skipped. Targets are
                    // not deduplicated, so two addresses on one subnet produce two sends to the
                    // same broadcast address.
                    if (nic.OperationalStatus != OperationalStatus.Up ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    IPInterfaceProperties props = nic.GetIPProperties();
                    if (props == null)
                    {
                        continue;
                    }
                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }
                        // An address without an IPv4 mask makes ComputeBroadcast return null, and
                        // that address adds no target.
                        IPAddress bcast = ComputeBroadcast(ua.Address, ua.IPv4Mask);
                        if (bcast != null)
                        {
                            targets.Add(new IPEndPoint(bcast, FleetPort));
                        }
                    }
                }
            }
            catch { }

            // Each target is tried independently, and a failed send does not stop the rest.
            // _probesSent counts only sends that completed.
            foreach (var dest in targets)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                try
                {
                    await client.SendAsync(probe, probe.Length, dest).ConfigureAwait(false);
                    Interlocked.Increment(ref _probesSent);
                }
                catch { }
            }
        }

        private static IPAddress ComputeBroadcast(IPAddress ip, IPAddress mask)
        {
            if (ip == null || mask == null)
            {
                return null;
            }
            byte[] ipBytes = ip.GetAddressBytes();
            byte[] mBytes = mask.GetAddressBytes();
            // An IPv4 address paired with a mask of another length cannot be combined, so null is
            // returned instead of a wrong address.
            if (ipBytes.Length != mBytes.Length)
            {
                return null;
            }
            var outBytes = new byte[ipBytes.Length];
            for (int i = 0; i < ipBytes.Length; i++)
            {
                // The ~ operator promotes the byte to int, which sets the high bits. Masking with
                // 0xFF keeps only the low eight bits before the cast back to byte.
                outBytes[i] = (byte)(ipBytes[i] | (~mBytes[i] & 0xFF));
            }
            return new IPAddress(outBytes);
        }

        public void Stop()
        {
            CancellationTokenSource cts;
            Timer arpTimer;
            UdpClient listener;
            // The resources are swapped out under the lock and released outside it. Calling Stop
            // when nothing is running or left over returns at once, so repeated calls are
            // harmless.
            lock (_lock)
            {
                if (!_running && _cts == null && _arpTimer == null && _listener == null)
                {
                    return;
                }
                _running = false;
                cts = _cts;
                arpTimer = _arpTimer;
                listener = _listener;
                _cts = null;
                _arpTimer = null;
                _listener = null;
            }

            // Cancel comes first so the loops see the token. Disposing the timer stops new ticks.
            // Closing the socket makes the pending ReceiveAsync throw, which ends ReceiveLoop. The
            // source is disposed last.
            try { cts?.Cancel(); } catch { }
            try { arpTimer?.Dispose(); } catch { }
            try { listener?.Close(); } catch { }
            try { cts?.Dispose(); } catch { }
            try
            {
                EventLogger.Instance.Info("Fleet", "Discovery stopped");
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // Peer queries
        // -----------------------------------------------------------------

        public IReadOnlyCollection<FleetPeer> GetPeers()
        {
            // Records whose DeviceId equals this device's id, ignoring case, are filtered out. If
            // the identity has no id, nothing is filtered. The result is a snapshot list of
            // clones.
            string selfId = _identity?.DeviceId;
            // Clone before publishing. Callers (GUI, API, command broadcast)
            // must never observe or mutate _peers/_byIp records directly, else
            // endpoint refresh or broadcast delivery tracking races discovery.
            return _peers.Values
                .Where(p => string.IsNullOrEmpty(selfId)
                            || !string.Equals(p?.DeviceId, selfId, StringComparison.OrdinalIgnoreCase))
                .Select(ClonePeer)
                .ToList();
        }

        /// <summary>
        /// Register a peer the fleet API identified as reachable through an
        /// explicit relay. The record is marked remote-only and must still
        /// carry a public key that matches its DeviceId and fingerprint.
        /// </summary>
        public bool RegisterRemotePeer(FleetPeer peer)
        {
            // Refuses a null record, an empty id and this device's own id. The caller's object is
            // changed in place (remote flag, LastSeen, FirstSeen, Status) before UpsertPeer stores
            // a clone of it.
            if (peer == null || string.IsNullOrEmpty(peer.DeviceId))
            {
                return false;
            }
            string selfId = _identity?.DeviceId;
            if (!string.IsNullOrEmpty(selfId) &&
                string.Equals(selfId, peer.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            peer.IsRemoteOnly = true;
            peer.LastSeen = DateTime.UtcNow;
            if (peer.FirstSeen == default(DateTime))
            {
                peer.FirstSeen = DateTime.UtcNow;
            }
            // Only Unknown is promoted. An explicit status from the caller, such as NotProtected,
            // is kept.
            if (peer.Status == FleetPeerStatus.Unknown)
            {
                peer.Status = FleetPeerStatus.HasQuarivio;
            }
            // The identity must authenticate, but endpoint rotation is not allowed. A stored peer
            // that is not Unreachable and has a different address therefore makes this return
            // false.
            return UpsertPeer(peer, true, false);
        }

        /// <summary>
        /// Accepts a packet only from a sender already stored with the same id, fingerprint and
        /// key. It then upserts a refreshed record and returns that upsert's result.
        /// </summary>
        internal bool ValidatePinnedSender(
            OpenedFleetPacket packet,
            IPAddress sourceAddress,
            bool remoteOnly)
        {
            if (packet == null || packet.SenderStaticPublicBlob == null ||
                string.IsNullOrWhiteSpace(packet.SenderDeviceId) ||
                string.IsNullOrWhiteSpace(packet.SenderFingerprint))
            {
                return false;
            }
            // The dictionary lookup ignores case, but the stored id is then compared ordinally, so
            // a sender id that differs from the stored one only in case is refused.
            if (!_peers.TryGetValue(packet.SenderDeviceId, out FleetPeer existing) ||
                existing == null ||
                !string.Equals(existing.DeviceId, packet.SenderDeviceId, StringComparison.Ordinal) ||
                !string.Equals(existing.Fingerprint, packet.SenderFingerprint,
                               StringComparison.OrdinalIgnoreCase) ||
                !FleetIdentity.PublicKeysEqual(existing.StaticPublicBlob,
                                               packet.SenderStaticPublicBlob))
            {
                return false;
            }

            // Proof of possession is established inside the channel-specific
            // open routine, before the actual datagram endpoint is known. A
            // pinned peer may legitimately reconnect from a new DHCP lease, so
            // the verified source endpoint is allowed to refresh the mutable
            // address. Its DeviceId, key blob, and fingerprint still have to
            // match the stored peer exactly.
            var candidate = new FleetPeer
            {
                DeviceId = packet.SenderDeviceId,
                DeviceName = existing.DeviceName,
                StaticPublicBlob = packet.SenderStaticPublicBlob,
                Fingerprint = packet.SenderFingerprint,
                IpAddress = sourceAddress ?? existing.IpAddress,
                MacAddress = existing.MacAddress,
                Version = existing.Version,
                Status = existing.Status,
                FirstSeen = existing.FirstSeen,
                LastSeen = DateTime.UtcNow,
                ProtectionEnginesActive = existing.ProtectionEnginesActive,
                AllowsPolicyPush = existing.AllowsPolicyPush,
                IsRemoteOnly = remoteOnly ? existing.IsRemoteOnly : false,
            };
            return UpsertPeer(candidate, true, false);
        }

        public FleetPeer GetPeerById(string id)
        {
            // A lookup for this device's own id returns null, even though the self record from an
            // ARP sweep is stored under that id.
            string selfId = _identity?.DeviceId;
            if (!string.IsNullOrEmpty(selfId) &&
                !string.IsNullOrEmpty(id) &&
                string.Equals(selfId, id, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return _peers.TryGetValue(id, out var p) ? ClonePeer(p) : null;
        }

        public FleetPeer GetPeerByIp(string ip)
        {
            return _byIp.TryGetValue(ip, out var p) ? ClonePeer(p) : null;
        }

        // -----------------------------------------------------------------
        // ARP sweep
        // -----------------------------------------------------------------

        /// <summary>
        /// Run an immediate ARP sweep and refresh the peer list. Used by the
        /// fleet UI when the operator explicitly presses "scan" -- the
        /// periodic background tick covers the steady-state case.
        /// </summary>
        public Task SweepNowAsync()
        {
            return SweepNowAsync(CancellationToken.None);
        }

        /// <summary>
        /// Runs in order: a broadcast probe, an ARP scan, a unicast probe and record for each
        /// neighbour, then expiry. Cancellation is checked between steps. Errors are logged as
        /// warnings, never thrown.
        /// </summary>
        private async Task SweepNowAsync(CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Also do a quick UDP discovery probe to any peers that didn't
                // answer earlier. Peers on a different subnet get missed by
                // broadcast but still show up via ARP (which works across the
                // default route for IP neighbours we can route to).
                UdpClient client = _listener;
                try { await BroadcastProbeAsync(client, token).ConfigureAwait(false); }
                catch { }

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Sweep the local ARP/neighbour table.
                List<NetworkDevice> devices = null;
                if (_arp != null)
                {
                    // A failed scan counts as finding no devices, so expiry still runs and can age
                    // out records.
                    try { devices = await _arp.ScanNetworkAsync().ConfigureAwait(false); }
                    catch { }
                }
                if (devices == null)
                {
                    devices = new List<NetworkDevice>();
                }
                if (token.IsCancellationRequested)
                {
                    return;
                }

                foreach (var device in devices)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    // Entries whose IP text is missing or cannot be parsed are skipped without any
                    // probe.
                    if (string.IsNullOrEmpty(device.IpAddress) ||
                        !IPAddress.TryParse(device.IpAddress, out var ip))
                    {
                        continue;
                    }

                    // Rebuilt on every sweep without authentication and with Status Self.
                    // UpsertPeer keeps the earliest FirstSeen, and ExpireStalePeers never removes
                    // Self records.
                    if (IsLocal(ip))
                    {
                        // Self entry is always present in our own peer list.
                        var self = new FleetPeer
                        {
                            DeviceId = _identity.DeviceId,
                            DeviceName = _identity.DeviceName,
                            IpAddress = ip,
                            MacAddress = device.MacAddress,
                            Status = FleetPeerStatus.Self,
                            FirstSeen = DateTime.UtcNow,
                            LastSeen = DateTime.UtcNow,
                            Fingerprint = _identity.Fingerprint,
                            StaticPublicBlob = _identity.StaticPublicBlob,
                            Version = UpdateService.CurrentVersion,
                        };
                        UpsertPeer(self);
                        continue;
                    }

                    // Create a placeholder peer for everything we see in the
                    // ARP table that isn't us. The peer reply path below will
                    // promote it to "HasQuarivio" if its UDP probe answers
                    // (covers peers on a different subnet that ARP sees but
                    // the LAN broadcast doesn't reach).
                    FleetPeer existing = _byIp.TryGetValue(ip.ToString(), out var p) ? p : null;
                    // Each neighbour gets its own probe, and each probe adds a pending challenge.
                    // With 100 neighbours and an empty table, 101 challenges are made and the
                    // oldest 37 are evicted, so replies to those are refused.
                    byte[] probe = BuildProbePacket();
                    try
                    {
                        // Sent through the current _listener field rather than a captured socket.
                        await _listener.SendAsync(probe, probe.Length, new IPEndPoint(ip, FleetPort))
                            .ConfigureAwait(false);
                        Interlocked.Increment(ref _probesSent);
                    }
                    catch { }

                    // A placeholder is created only when no record is stored at this IP. An
                    // authenticated record at the address is left as it is, and its LastSeen is
                    // not refreshed by ARP.
                    if (existing == null)
                    {
                        var unknown = new FleetPeer
                        {
                            IpAddress = ip,
                            MacAddress = device.MacAddress,
                            DeviceName = device.Hostname,
                            Status = FleetPeerStatus.NotProtected,
                            FirstSeen = DateTime.UtcNow,
                            LastSeen = DateTime.UtcNow,
                            DeviceId = "ip:" + (ip?.ToString()),
                        };
                        UpsertPeer(unknown);
                    }
                    else if (existing.Status == FleetPeerStatus.NotProtected)
                    {
                        var refreshed = ClonePeer(existing);
                        refreshed.LastSeen = DateTime.UtcNow;
                        UpsertPeer(refreshed);
                    }
                }

                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Expiry runs only at the end of a sweep that was not cancelled, whether from the
                // timer or SweepNowAsync, so records age only as sweeps run.
                ExpireStalePeers();
            }
            catch (Exception ex)
            {
                try
                {
                    EventLogger.Instance.Warning("Fleet", "Sweep error: " + ex.Message);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs on a timer thread. The token passed as state identifies the run. The async sweep is
        /// moved to a task, and the token and _running are checked again there because Stop may run
        /// in between. Ticks do not wait for a previous sweep to finish.
        /// </summary>
        private void OnSweepTick(object state)
        {
            if (!(state is CancellationToken token) || token.IsCancellationRequested || !_running)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                if (token.IsCancellationRequested || !_running)
                {
                    return;
                }
                try { await SweepNowAsync(token).ConfigureAwait(false); }
                catch { }
            });
        }

        // -----------------------------------------------------------------
        // UDP loop
        // -----------------------------------------------------------------

        private async Task ReceiveLoop(CancellationToken ct)
        {
            // Captured so a socket closed by Stop(), or replaced by a fast
            // restart, falls through its ObjectDisposedException/faulted-receive
            // path instead of reading the mutable _listener concurrently.
            UdpClient client = _listener;
            // Stop may have nulled the field before this task started. In that case there is
            // nothing to read from.
            if (client == null)
            {
                return;
            }
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The receive has no token. Cancellation takes effect when Stop closes the
                    // socket, or at the check after the next datagram arrives.
                    var result = await client.ReceiveAsync().ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    HandleDatagram(result.Buffer, result.RemoteEndPoint);
                }
                catch (ObjectDisposedException)
                {
                    // Thrown once Stop closes the captured socket, which is the normal way this
                    // loop ends.
                    return;
                }
                catch (SocketException sex) when (sex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // On Windows, an ICMP port-unreachable answering an earlier send shows up as
                    // ConnectionReset on the next receive. The socket is still usable, so the loop
                    // keeps listening.
                    continue;
                }
                catch (SocketException)
                {
                    // Any other socket error ends the loop for this run.
                    return;
                }
                catch (Exception ex)
                {
                    try { EventLogger.Instance.Warning("Fleet", "Recv error: " + ex.Message); }
                    catch { }
                    // The pause stops a fault that keeps repeating from spinning the loop and
                    // flooding the log.
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
        }

        private void HandleDatagram(byte[] datagram, IPEndPoint source)
        {
            // Datagrams shorter than 16 bytes are dropped before any guard call or decryption.
            if (datagram == null || datagram.Length < 16)
            {
                return;
            }

            // Packet-flood gate: run the source through the LAN guard
            // *before* we spend a decrypt on the datagram.
            try
            {
                var hardener = QuarivioEngine.LanGuard;
                if (hardener != null && source != null)
                {
                    // Discovery datagrams are not counted as broadcast traffic.
                    var pressure = hardener.Inspect(source.Address,
                                                    datagram.Length, isBroadcast: false);
                    // A refusal from the guard drops the datagram before decryption. If the guard
                    // throws, the datagram continues to the parser.
                    if (!pressure.Allowed)
                    {
                        return;
                    }
                }
            }
            catch { /* hardener failure -> fail OPEN, parser still guards */ }

            // The shared bytes are recomputed for every datagram, so a change to the shared phrase
            // setting applies from the next packet.
            byte[] shared = SharedPhraseBytes();
            // Reads the first two bytes little-endian. A datagram starting 0x13, 0xDF yields
            // 0xDF13 and takes the discovery path.
            if ((ushort)(datagram[0] | datagram[1] << 8) == DiscoveryV2Magic)
            {
                OpenedFleetPacket v2 =
                    FleetProtocol.OpenDiscovery(datagram, shared);
                // Discovery packets skip the pinned-sender check, so unknown peers can announce
                // themselves. Only probe and response kinds are handled here; any other kind on
                // this path is dropped.
                if (v2 == null || !FleetProtocol.TryAcceptReplay(v2, true))
                {
                    return;
                }
                if (v2.Kind == FleetMessageKind.DiscoveryProbe)
                {
                    Interlocked.Increment(ref _probesReceived);
                    HandleProbe(v2, source);
                }
                else if (v2.Kind == FleetMessageKind.DiscoveryResponse)
                {
                    Interlocked.Increment(ref _responsesReceived);
                    HandleResponse(v2, source);
                }
                return;
            }

            // Any other datagram is opened against this device's identity and must come from a
            // sender already stored in _peers.
            var pkt = FleetProtocol.Open(_identity, datagram, shared);
            if (pkt == null)
            {
                return;
            }
            // ValidatePinnedSender also refreshes the stored record, and it runs before the replay
            // check, so a packet refreshes the stored record before the replay check can reject
            // it.
            if (!ValidatePinnedSender(pkt, source?.Address, remoteOnly: false) ||
                !FleetProtocol.TryAcceptReplay(pkt, false))
            {
                return;
            }
            switch (pkt.Kind)
            {
                case FleetMessageKind.DiscoveryProbe:
                    Interlocked.Increment(ref _probesReceived);
                    HandleProbe(pkt, source);
                    break;
                case FleetMessageKind.DiscoveryResponse:
                    Interlocked.Increment(ref _responsesReceived);
                    HandleResponse(pkt, source);
                    break;
                case FleetMessageKind.PolicyPush:
                    QuarivioEngine.FleetCommander?.HandleIncoming(pkt, source);
                    break;
                case FleetMessageKind.HealthCheck:
                    QuarivioEngine.FleetCommander?.HandleIncoming(pkt, source);
                    break;
                default:
                    // Kinds not handled above and not listed in RoutesToFleetSupport are dropped
                    // silently, as are listed kinds when no support handler exists.
                    if (RoutesToFleetSupport(pkt.Kind))
                    {
                        FleetSupport support = QuarivioEngine.FleetSupport;
                        if (support == null)
                        {
                            return; // no handler available
                        }
                        support.HandleIncoming(pkt, source);
                    }
                    break;
            }
        }

        /// <summary>
        /// Lists every kind handed to the support handler. A new kind is routed from HandleDatagram
        /// only after it is added here.
        /// </summary>
        internal static bool RoutesToFleetSupport(FleetMessageKind kind)
        {
            switch (kind)
            {
                case FleetMessageKind.DiagnosticRequest:
                case FleetMessageKind.DiagnosticReport:
                case FleetMessageKind.CommandRequest:
                case FleetMessageKind.CommandAck:
                case FleetMessageKind.LogTailRequest:
                case FleetMessageKind.LogTailReport:
                case FleetMessageKind.UpdateBundlePush:
                case FleetMessageKind.UpdateBundleAck:
                case FleetMessageKind.LoginEventReport:
                case FleetMessageKind.UserCredentialQuery:
                case FleetMessageKind.UserCredentialReport:
                case FleetMessageKind.ResetUserHwidRequest:
                case FleetMessageKind.ResetUserHwidAck:
                case FleetMessageKind.SupportSessionRequest:
                case FleetMessageKind.SupportSessionAck:
                case FleetMessageKind.SupportSessionEnd:
                case FleetMessageKind.ScreenshotRequest:
                case FleetMessageKind.ScreenshotResponse:
                case FleetMessageKind.RemoteSessionDeny:
                case FleetMessageKind.RemoteInputEvent:
                case FleetMessageKind.RemoteClipboardSync:
                case FleetMessageKind.RemoteFileChunk:
                case FleetMessageKind.RemoteFileAck:
                case FleetMessageKind.RemoteChatMessage:
                case FleetMessageKind.RemoteMonitorListRequest:
                case FleetMessageKind.RemoteMonitorListResponse:
                case FleetMessageKind.RemoteSystemStats:
                case FleetMessageKind.RemoteSessionState:
                case FleetMessageKind.RemoteAnnotation:
                case FleetMessageKind.RemoteShellExec:
                case FleetMessageKind.RemoteShellOutput:
                case FleetMessageKind.RemoteProcessList:
                case FleetMessageKind.RemoteProcessKill:
                case FleetMessageKind.RemoteSessionConfig:
                case FleetMessageKind.RemoteClickPulse:
                case FleetMessageKind.RemoteTileFrame:
                case FleetMessageKind.RemoteKeyframeRequest:
                case FleetMessageKind.RemoteCursorUpdate:
                case FleetMessageKind.RemoteLockWorkstation:
                case FleetMessageKind.RemotePingRequest:
                case FleetMessageKind.RemotePingResponse:
                case FleetMessageKind.RemoteSessionResumeRequest:
                case FleetMessageKind.RemoteSessionResumeAck:
                case FleetMessageKind.MediaOffer:
                case FleetMessageKind.PropagationSignal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// PolicyPush plus every support kind. HealthCheck and the two discovery kinds return
        /// false.
        /// </summary>
        internal static bool IsRoutedSessionKind(FleetMessageKind kind)
        {
            return kind == FleetMessageKind.PolicyPush || RoutesToFleetSupport(kind);
        }

        private void HandleProbe(OpenedFleetPacket pkt, IPEndPoint source)
        {
            // BuildResponsePacket returns null unless the probe payload is well formed and matches
            // its sender, and in that case nothing is sent.
            byte[] response = BuildResponsePacket(pkt);
            if (response == null)
            {
                return;
            }
            try
            {
                // The reply goes by unicast to the probe's source endpoint through the current
                // socket. After Stop the field is null and no reply is sent.
                var send = _listener?.SendAsync(response, response.Length, source);
                // Fire-and-forget the UDP send; observe a faulted task's
                // exception so it is not left unobserved.
                if (send != null)
                {
                    // Reading Exception marks the fault as observed, so a failed send raises no
                    // unobserved-task exception.
                    _ = send.ContinueWith(
                        faulted => { _ = faulted.Exception; },
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted
                            | TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
            }
            catch { }
        }

        private void HandleResponse(OpenedFleetPacket pkt, IPEndPoint source)
        {
            // Any read past the end or other parse fault is caught by the outer catch, and the
            // response is dropped without logging.
            try
            {
                if (pkt == null || pkt.SenderStaticPublicBlob == null ||
                    string.IsNullOrWhiteSpace(pkt.SenderDeviceId) ||
                    string.IsNullOrWhiteSpace(pkt.SenderFingerprint))
                {
                    return;
                }

                using (var r = new BinaryReader(
                    new MemoryStream(pkt.Plaintext, writable: false), Encoding.UTF8))
                {
                    // Fields are read in exactly the order BuildResponsePacket writes them, and
                    // only schema 3 is accepted.
                    int schemaVersion = r.ReadInt32();
                    if (schemaVersion != 3)
                    {
                        return;
                    }
                    // The response must name this device as requester and echo an outstanding
                    // challenge. IsOutstandingDiscoveryChallenge records the pair, so a second
                    // response from the same sender to that challenge is refused, even if later
                    // checks below fail.
                    string requesterDeviceId = r.ReadString();
                    byte[] challenge = r.ReadBytes(DiscoveryChallengeSize);
                    if (challenge.Length != DiscoveryChallengeSize ||
                        !string.Equals(requesterDeviceId, _identity.DeviceId, StringComparison.Ordinal) ||
                        !IsOutstandingDiscoveryChallenge(challenge, pkt.SenderDeviceId))
                    {
                        return;
                    }

                    string embeddedDeviceId = r.ReadString();
                    string name = r.ReadString();
                    string version = r.ReadString();
                    int blobLen = r.ReadInt32();
                    // The blob must be exactly 72 bytes and must fit in what remains of the
                    // payload.
                    if (blobLen != 72 || blobLen > r.BaseStream.Length - r.BaseStream.Position)
                    {
                        return;
                    }
                    byte[] blob = r.ReadBytes(blobLen);
                    string fp = r.ReadString();
                    int activeEngines = r.ReadInt32();
                    bool policyPush = r.ReadBoolean();

                    // The responder's self-reported WAN endpoint.
                    string reverseEndpoint = r.ReadString();
                    // Trailing bytes are refused, and the embedded id, fingerprint and key must
                    // equal the authenticated sender values from the opened packet.
                    if (r.BaseStream.Position != r.BaseStream.Length ||
                        !string.Equals(embeddedDeviceId, pkt.SenderDeviceId, StringComparison.Ordinal) ||
                        !string.Equals(fp, pkt.SenderFingerprint, StringComparison.OrdinalIgnoreCase) ||
                        !FleetIdentity.PublicKeysEqual(blob, pkt.SenderStaticPublicBlob))
                    {
                        return;
                    }

                    // The MAC address is borrowed from any record already stored at the source IP,
                    // usually the ARP placeholder, because the response does not carry one.
                    var peer = new FleetPeer
                    {
                        DeviceId = pkt.SenderDeviceId,
                        DeviceName = name,
                        Version = version,
                        StaticPublicBlob = pkt.SenderStaticPublicBlob,
                        Fingerprint = pkt.SenderFingerprint,
                        IpAddress = source?.Address,
                        MacAddress = _byIp.TryGetValue(source?.Address?.ToString() ?? "",
                            out var p0) ? p0.MacAddress : null,
                        ProtectionEnginesActive = activeEngines,
                        AllowsPolicyPush = policyPush,
                        Status = FleetPeerStatus.HasQuarivio,
                        FirstSeen = DateTime.UtcNow,
                        LastSeen = DateTime.UtcNow,
                    };
                    // Endpoint rotation is allowed because the reply answers a challenge this
                    // device issued. A failed upsert, such as a key change, stops processing
                    // before the placeholder is removed or a sighting is recorded.
                    if (!UpsertPeer(peer, true, true))
                    {
                        return;
                    }
                    // The ARP placeholder for this address is replaced by the authenticated peer.
                    if (source?.Address != null)
                    {
                        // Only the _peers key is removed. UpsertPeer has already overwritten the
                        // _byIp entry for this address with the authenticated record.
                        _peers.TryRemove("ip:" + source.Address.ToString(), out _);
                    }

                    try
                    {
                        var registry = QuarivioEngine.Registry;
                        if (registry != null)
                        {
                            // The sighting includes the WAN endpoint the peer reported about
                            // itself. A registry fault is swallowed and does not undo the upsert.
                            registry.RecordSighting(
                                peer.DeviceId, peer.DeviceName, peer.Fingerprint,
                                source?.Address?.ToString(), reverseEndpoint,
                                peer.Version, true);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // Packet builders
        // -----------------------------------------------------------------

        private byte[] BuildProbePacket()
        {
            // Schema 2 layout: int 2, id, name, version, blob length, blob, fingerprint and a
            // 32-byte challenge. BinaryWriter strings are length-prefixed UTF-8, and
            // TryValidateProbePayload must read the same order.
            byte[] shared = SharedPhraseBytes();
            byte[] json = null;
            byte[] challenge = CreateDiscoveryChallenge();
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                w.Write(2); // probe schema version
                w.Write(_identity.DeviceId);
                w.Write(_identity.DeviceName);
                w.Write(UpdateService.CurrentVersion);
                w.Write(_identity.StaticPublicBlob.Length);
                w.Write(_identity.StaticPublicBlob);
                w.Write(_identity.Fingerprint);
                w.Write(challenge);
                json = ms.ToArray();
            }

            try
            {
                return FleetProtocol.SealDiscovery(
                    _identity, FleetMessageKind.DiscoveryProbe, json, shared);
            }
            finally
            {
                // Only the local challenge array is wiped. The pending table still holds its
                // base64 text, which is what the response check matches against.
                Array.Clear(challenge, 0, challenge.Length);
            }
        }

        /// <summary>
        /// A response is built only for a probe whose payload validates, and it echoes the probe's
        /// challenge together with the probe sender's id.
        /// </summary>
        private byte[] BuildResponsePacket(OpenedFleetPacket probePacket)
        {
            // The request is encrypted, but undecrypted material is never
            // echoed back before confirming that it is a well-formed probe
            // from its claimed sender.
            if (!TryValidateProbePayload(probePacket, out byte[] challenge))
            {
                return null;
            }

            byte[] shared = SharedPhraseBytes();
            byte[] json = null;

            string endpoint = null;
            // A missing or failing WAN lookup writes an empty string, so the field is always
            // present for HandleResponse to read.
            try { endpoint = QuarivioEngine.WanIp?.Current ?? string.Empty; }
            catch { endpoint = string.Empty; }

            try
            {
                using (var ms = new MemoryStream())
                using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
                {
                    // response schema version
                    w.Write(3);
                    w.Write(probePacket.SenderDeviceId);
                    w.Write(challenge);
                    w.Write(_identity.DeviceId);
                    w.Write(_identity.DeviceName);
                    w.Write(UpdateService.CurrentVersion);
                    w.Write(_identity.StaticPublicBlob.Length);
                    w.Write(_identity.StaticPublicBlob);
                    w.Write(_identity.Fingerprint);
                    int activeEngines = CountActiveEngines();
                    w.Write(activeEngines);
                    // The policy-push flag is always false here, so peers that learn about this
                    // device through discovery record AllowsPolicyPush as false.
                    w.Write(false); // PolicyPush disabled by default — admin opt-in
                    // Our WAN address, as far as we know it.
                    w.Write(endpoint ?? string.Empty);
                    json = ms.ToArray();
                }

                return FleetProtocol.SealDiscovery(
                    _identity, FleetMessageKind.DiscoveryResponse, json, shared);
            }
            finally
            {
                // The echoed challenge came from TryValidateProbePayload, which hands ownership to
                // this method, so it is wiped once the response is sealed.
                Array.Clear(challenge, 0, challenge.Length);
            }
        }

        /// <summary>
        /// Purges expired entries, evicts the oldest until fewer than 64 are pending, then records
        /// a new random 32-byte challenge with its expiry. The optional override replaces the
        /// two-minute lifetime.
        /// </summary>
        internal byte[] CreateDiscoveryChallenge(TimeSpan? lifetimeOverride = null)
        {
            DateTime now = DateTime.UtcNow;
            var challenge = new byte[DiscoveryChallengeSize];
            lock (_challengeLock)
            {
                PurgeExpiredChallengesLocked(now);
                while (_pendingProbeChallenges.Count >= MaxPendingDiscoveryChallenges)
                {
                    KeyValuePair<string, DateTime> oldest = _pendingProbeChallenges
                        .OrderBy(entry => entry.Value)
                        .FirstOrDefault();
                    // An empty table yields a default pair with a null key, so the loop stops
                    // instead of spinning.
                    if (string.IsNullOrEmpty(oldest.Key))
                    {
                        break;
                    }
                    RemoveChallengeLocked(oldest.Key);
                }
                using (var random = RandomNumberGenerator.Create())
                {
                    string key;
                    do
                    {
                        random.GetBytes(challenge);
                        key = Convert.ToBase64String(challenge);
                    }
                    // Regenerates if the bytes are all zero, which every receiver refuses, or if
                    // they collide with a pending key.
                    while (challenge.All(value => value == 0) ||
                           _pendingProbeChallenges.ContainsKey(key));
                    _pendingProbeChallenges[key] = now +
                        (lifetimeOverride ?? DiscoveryChallengeLifetime);
                }
            }
            return challenge;
        }

        /// <summary>
        /// Parses a schema 2 probe. Name and version are read only to skip them. On success the
        /// caller owns the returned challenge and must wipe it; on every failure it is wiped here
        /// and set to null.
        /// </summary>
        internal static bool TryValidateProbePayload(OpenedFleetPacket packet, out byte[] challenge)
        {
            challenge = null;
            try
            {
                if (packet == null || packet.Kind != FleetMessageKind.DiscoveryProbe ||
                    packet.SenderStaticPublicBlob == null || packet.Plaintext == null)
                {
                    return false;
                }

                using (var reader = new BinaryReader(
                    new MemoryStream(packet.Plaintext, writable: false), Encoding.UTF8))
                {
                    int schemaVersion = reader.ReadInt32();
                    if (schemaVersion != 2)
                    {
                        return false;
                    }
                    string announcedDeviceId = reader.ReadString();
                    reader.ReadString();
                    reader.ReadString();
                    int blobLength = reader.ReadInt32();
                    // The blob must be exactly 72 bytes and must fit in the remaining payload.
                    if (blobLength != 72 || blobLength > reader.BaseStream.Length - reader.BaseStream.Position)
                    {
                        return false;
                    }
                    byte[] announcedBlob = reader.ReadBytes(blobLength);
                    string announcedFingerprint = reader.ReadString();
                    // ReadBytes returns fewer bytes if the stream ends, so the length check below
                    // catches a short challenge.
                    challenge = reader.ReadBytes(DiscoveryChallengeSize);

                    bool nonZero = challenge.Length == DiscoveryChallengeSize &&
                                   !challenge.All(value => value == 0);
                    // Refuses an all-zero challenge, trailing bytes, and an announced id,
                    // fingerprint or key that differs from the sealed sender fields.
                    if (!nonZero ||
                        reader.BaseStream.Position != reader.BaseStream.Length ||
                        !string.Equals(announcedDeviceId, packet.SenderDeviceId, StringComparison.Ordinal) ||
                        !string.Equals(announcedFingerprint, packet.SenderFingerprint, StringComparison.OrdinalIgnoreCase) ||
                        !FleetIdentity.PublicKeysEqual(announcedBlob, packet.SenderStaticPublicBlob))
                    {
                        Array.Clear(challenge, 0, challenge.Length);
                        challenge = null;
                        return false;
                    }
                    return true;
                }
            }
            catch
            {
                if (challenge != null)
                {
                    Array.Clear(challenge, 0, challenge.Length);
                }
                challenge = null;
                return false;
            }
        }

        /// <summary>
        /// Succeeds only once per sender and challenge: the challenge must be pending and
        /// unexpired, the sender must not have answered yet, and fewer than 256 senders may have
        /// answered. The pair is recorded on success.
        /// </summary>
        internal bool IsOutstandingDiscoveryChallenge(byte[] challenge, string senderDeviceId)
        {
            if (challenge == null || challenge.Length != DiscoveryChallengeSize ||
                string.IsNullOrWhiteSpace(senderDeviceId))
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            string key = Convert.ToBase64String(challenge);
            lock (_challengeLock)
            {
                PurgeExpiredChallengesLocked(now);
                if (!_pendingProbeChallenges.TryGetValue(key, out DateTime expiresAt) || expiresAt <= now)
                {
                    return false;
                }

                string responsePrefix = key + ":";
                string replayKey = responsePrefix + senderDeviceId;
                if (_seenDiscoveryResponses.ContainsKey(replayKey))
                {
                    return false;
                }
                // A linear scan over all response keys. If 256 distinct senders have already
                // answered a challenge, the 257th is refused.
                if (_seenDiscoveryResponses.Keys.Count(entry => entry.StartsWith(responsePrefix, StringComparison.Ordinal)) >=
                    MaxDiscoveryResponsesPerChallenge)
                {
                    return false;
                }
                // Each entry stores its challenge's expiry, so eviction removes responses to the
                // oldest challenges first. If a removal fails, the new response is refused.
                while (_seenDiscoveryResponses.Count >= MaxSeenDiscoveryResponses)
                {
                    KeyValuePair<string, DateTime> oldest = _seenDiscoveryResponses
                        .OrderBy(entry => entry.Value)
                        .FirstOrDefault();
                    if (string.IsNullOrEmpty(oldest.Key) ||
                        !_seenDiscoveryResponses.TryRemove(oldest.Key, out DateTime ignored))
                    {
                        return false;
                    }
                }
                // Storing the challenge's expiry means the purge drops these response entries at
                // the same time as their challenge.
                return _seenDiscoveryResponses.TryAdd(replayKey, expiresAt);
            }
        }

        /// <summary>
        /// Internal views of the two table sizes.
        /// </summary>
        internal int PendingDiscoveryChallengeCount => _pendingProbeChallenges.Count;
        internal int SeenDiscoveryResponseCount => _seenDiscoveryResponses.Count;

        /// <summary>
        /// ConcurrentDictionary allows removal while it is being enumerated, so both tables are
        /// pruned in place under _challengeLock.
        /// </summary>
        private void PurgeExpiredChallengesLocked(DateTime now)
        {
            foreach (KeyValuePair<string, DateTime> entry in _pendingProbeChallenges)
            {
                if (entry.Value <= now)
                {
                    RemoveChallengeLocked(entry.Key);
                }
            }
            foreach (KeyValuePair<string, DateTime> entry in _seenDiscoveryResponses)
            {
                if (entry.Value <= now)
                {
                    _seenDiscoveryResponses.TryRemove(entry.Key, out DateTime ignored);
                }
            }
        }

        private void RemoveChallengeLocked(string challengeKey)
        {
            // Base64 text of 32 bytes never contains ':', so the prefix matches only this
            // challenge's own response entries.
            _pendingProbeChallenges.TryRemove(challengeKey, out DateTime ignoredChallenge);
            string challengePrefix = challengeKey + ":";
            foreach (KeyValuePair<string, DateTime> entry in _seenDiscoveryResponses)
            {
                if (entry.Key.StartsWith(challengePrefix, StringComparison.Ordinal))
                {
                    _seenDiscoveryResponses.TryRemove(entry.Key, out DateTime ignoredResponse);
                }
            }
        }

        private static int CountActiveEngines()
        {
            // Each of the twelve components is checked on its own, and one that throws counts as
            // not running, so the result is between 0 and 12.
            int n = 0;
            try { if (QuarivioEngine.RealTime?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.Firewall?.IsEnabled == true) n++; } catch { }
            try { if (QuarivioEngine.Lan?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.Honeypot?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.Behavior?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.Execution?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.UsbScanner?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.FilelessDetector?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.BootGuard?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.PatchGuard?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.SelfHealing?.IsRunning == true) n++; } catch { }
            try { if (QuarivioEngine.Shield?.IsRunning == true) n++; } catch { }
            return n;
        }

        /// <summary>
        /// Insert or refresh a peer record. When
        /// <paramref name="requireAuthenticatedIdentity"/> is true the
        /// candidate must carry a static public key whose hash matches its
        /// DeviceId and Fingerprint; an existing peer's key/fingerprint/
        /// device-id never change in place. Otherwise an attacker could
        /// spoof a valid sender, learn a target's DeviceId from a probe
        /// response, then send an authenticated-looking response with a
        /// different static key to hijack the target's tunnel state.
        /// Returns false when the record was rejected.
        /// </summary>
        private bool UpsertPeer(
            FleetPeer peer,
            bool requireAuthenticatedIdentity = false,
            bool allowChallengeBoundEndpointRotation = false)
        {
            if (peer == null || string.IsNullOrEmpty(peer.DeviceId))
            {
                return false;
            }
            // Working on a clone keeps the caller's later edits out of the stored record, and
            // keeps the stored record out of the caller's hands.
            peer = ClonePeer(peer);
            // The identity is checked before taking the lock, because the check only computes
            // values from the candidate's own key.
            if (requireAuthenticatedIdentity && !ValidatePeerIdentity(peer))
            {
                return false;
            }

            bool isNew;
            string oldEndpointKey = null;
            FleetPeer published;
            lock (_peerIdentityLock)
            {
                isNew = !_peers.TryGetValue(peer.DeviceId, out var existing);
                if (!isNew && existing != null)
                {
                    // Reject any attempt to change an existing peer's key.
                    // Fields missing from the candidate fall back to the
                    // existing record's values below.
                    if (existing.StaticPublicBlob != null && peer.StaticPublicBlob != null &&
                        !FleetIdentity.PublicKeysEqual(existing.StaticPublicBlob,
                            peer.StaticPublicBlob))
                    {
                        try
                        {
                            EventLogger.Instance.Warning(
                                "Fleet",
                                "Rejected unauthorized key change for " + peer.DeviceId);
                        }
                        catch { }
                        return false;
                    }

                    // Endpoint source IPs may change during DHCP renewal,
                    // Wi-Fi roaming, VPN reconnect, or container/NAT rebinding.
                    // Only a challenge-bound, authenticated sender endpoint is
                    // allowed to rotate; the key stays immutable above.
                    if (requireAuthenticatedIdentity &&
                        existing.Status != FleetPeerStatus.Unreachable &&
                        existing.IpAddress != null && peer.IpAddress != null &&
                        !existing.IpAddress.Equals(peer.IpAddress))
                    {
                        if (!allowChallengeBoundEndpointRotation)
                        {
                            try
                            {
                                EventLogger.Instance.Warning(
                                    "Fleet",
                                    "Rejected unauthorized endpoint change for " + peer.DeviceId);
                            }
                            catch { }
                            return false;
                        }
                        oldEndpointKey = existing.IpAddress.ToString();
                    }

                    // Keeps the earlier FirstSeen: a default candidate value, or a later one, is
                    // replaced by the stored time.
                    if (peer.FirstSeen == default || (existing.FirstSeen != default &&
                        existing.FirstSeen < peer.FirstSeen))
                    {
                        peer.FirstSeen = existing.FirstSeen;
                    }
                    // Blank fields in the candidate fall back to the stored values, so a partial
                    // update such as an ARP refresh does not erase the name, version or MAC
                    // address.
                    if (string.IsNullOrWhiteSpace(peer.DeviceName))
                    {
                        peer.DeviceName = existing.DeviceName;
                    }
                    if (string.IsNullOrWhiteSpace(peer.Version))
                    {
                        peer.Version = existing.Version;
                    }
                    if (peer.IpAddress == null)
                    {
                        peer.IpAddress = existing.IpAddress;
                    }
                    if (string.IsNullOrWhiteSpace(peer.MacAddress))
                    {
                        peer.MacAddress = existing.MacAddress;
                    }
                    if (peer.StaticPublicBlob == null)
                    {
                        peer.StaticPublicBlob = existing.StaticPublicBlob;
                    }
                    if (string.IsNullOrWhiteSpace(peer.Fingerprint))
                    {
                        peer.Fingerprint = existing.Fingerprint;
                    }
                }
                // A single instance is published to both maps, so lookup by id and lookup by IP
                // return the same record.
                published = ClonePeer(peer);

                _peers[published.DeviceId] = published;
                if (!string.IsNullOrEmpty(oldEndpointKey))
                {
                    _byIp.TryRemove(oldEndpointKey, out FleetPeer ignoredOldPeer);
                }
                if (published.IpAddress != null)
                {
                    _byIp[published.IpAddress.ToString()] = published;
                }
                // Continue below with the exact record made visible to list,
                // lookup, API, and UI callers.
                peer = published;
            }

            // Detector registration and the event run outside the lock, so slow handlers do not
            // block other upserts.
            RegisterPeerWithGraphAnomaly(peer);

            try
            {
                PeerSeen?.Invoke(this, new FleetDiscoveryEvent { Peer = ClonePeer(peer), IsNew = isNew });
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The key blob is copied into a new array, so a caller cannot change stored key bytes. The
        /// IPAddress and string references are shared.
        /// </summary>
        private static FleetPeer ClonePeer(FleetPeer peer)
        {
            if (peer == null)
            {
                return null;
            }
            byte[] blob = null;
            if (peer.StaticPublicBlob != null)
            {
                blob = new byte[peer.StaticPublicBlob.Length];
                Buffer.BlockCopy(peer.StaticPublicBlob, 0, blob, 0, blob.Length);
            }
            return new FleetPeer
            {
                DeviceId = peer.DeviceId,
                DeviceName = peer.DeviceName,
                IpAddress = peer.IpAddress,
                MacAddress = peer.MacAddress,
                StaticPublicBlob = blob,
                Fingerprint = peer.Fingerprint,
                Version = peer.Version,
                Status = peer.Status,
                LastSeen = peer.LastSeen,
                FirstSeen = peer.FirstSeen,
                ProtectionEnginesActive = peer.ProtectionEnginesActive,
                AllowsPolicyPush = peer.AllowsPolicyPush,
                IsRemoteOnly = peer.IsRemoteOnly,
            };
        }

        /// <summary>
        /// Recomputes the device id and fingerprint from the key blob and requires both to match:
        /// the id exactly, the fingerprint ignoring case. Any computation fault counts as a
        /// mismatch.
        /// </summary>
        internal static bool ValidatePeerIdentity(FleetPeer peer)
        {
            if (peer == null || peer.StaticPublicBlob == null ||
                string.IsNullOrWhiteSpace(peer.DeviceId) ||
                string.IsNullOrWhiteSpace(peer.Fingerprint))
            {
                return false;
            }
            try
            {
                string expectedDeviceId = FleetIdentity.ComputeDeviceIdForPublicKey(peer.StaticPublicBlob);
                string expectedFingerprint = FleetIdentity.ComputeFingerprintForPublicKey(peer.StaticPublicBlob);
                return string.Equals(peer.DeviceId, expectedDeviceId, StringComparison.Ordinal) &&
                       string.Equals(peer.Fingerprint, expectedFingerprint, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // Register a fleet peer with the graph-based network-share anomaly
        // detector under both addressing forms (device name and IP), so an
        // access event matches regardless of how the peer was reached.
        // Detector faults are swallowed; the fleet control plane must never
        // fail because of the detector layer.
        private static void RegisterPeerWithGraphAnomaly(FleetPeer peer)
        {
            // Registers the peer under its name and its IP text, when present, so a share-access
            // event matches whichever form was used.
            if (peer == null)
            {
                return;
            }
            try
            {
                if (!string.IsNullOrEmpty(peer.DeviceName))
                {
                    NetworkGraphAnomaly.RegisterFleetPeer(peer.DeviceName);
                }
                if (peer.IpAddress != null)
                {
                    NetworkGraphAnomaly.RegisterFleetPeer(peer.IpAddress.ToString());
                }
            }
            catch { /* detector layer is optional; never let it break fleet control */ }
        }

        // Companion remove-hook: keeps both the device name and the IP entry
        // in sync so no departed peer stays registered with the detector.
        private static void UnregisterPeerFromGraphAnomaly(FleetPeer peer)
        {
            // Uses the same two forms as registration, so expiring a peer removes both entries.
            if (peer == null)
            {
                return;
            }
            try
            {
                if (!string.IsNullOrEmpty(peer.DeviceName))
                {
                    NetworkGraphAnomaly.UnregisterFleetPeer(peer.DeviceName);
                }
                if (peer.IpAddress != null)
                {
                    NetworkGraphAnomaly.UnregisterFleetPeer(peer.IpAddress.ToString());
                }
            }
            catch { /* detector layer is optional; never let it break fleet control */ }
        }

        /// <summary>
        /// Records not seen for 15 minutes, other than Self, go stale. An authenticated record
        /// becomes Unreachable in place on one pass; on a later pass it is still stale and is no
        /// longer authenticated, so it is removed.
        /// </summary>
        private void ExpireStalePeers()
        {
            DateTime cutoff = DateTime.UtcNow - TimeSpan.FromMinutes(15);
            // The loop runs over a snapshot array, so entries can be removed during it, and
            // records upserted meanwhile are judged on the next pass.
            foreach (var kv in _peers.ToArray())
            {
                if (kv.Value.LastSeen < cutoff && kv.Value.Status != FleetPeerStatus.Self)
                {
                    // HasQuarivio peers are kept as Unreachable. Unreachable peers may then move to
                    // a new IP, since UpsertPeer does not pin their endpoint.
                    if (kv.Value.Status == FleetPeerStatus.HasQuarivio)
                    {
                        // Drop to Unreachable instead of erasing the record so
                        // the UI can show "was online, no contact".
                        kv.Value.Status = FleetPeerStatus.Unreachable;
                    }
                    else
                    {
                        // Drop peers that haven't been seen for 15 min. The
                        // next sweep will re-add anything that comes back.
                        _peers.TryRemove(kv.Key, out _);
                        // Only the _byIp key of this record's current address is removed, and only
                        // after the _peers entry is gone.
                        if (kv.Value.IpAddress != null)
                        {
                            _byIp.TryRemove(kv.Value.IpAddress.ToString(), out _);
                        }
                        // Keep the graph-anomaly detector in sync with the live peer set.
                        UnregisterPeerFromGraphAnomaly(kv.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Matches any unicast address on any interface, whether it is up or down and of any
        /// address family. A fault while listing interfaces counts as not local.
        /// </summary>
        private static bool IsLocal(IPAddress ip)
        {
            if (ip == null)
            {
                return false;
            }
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties props = nic.GetIPProperties();
                    if (props == null)
                    {
                        continue;
                    }
                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.Equals(ip))
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        // -----------------------------------------------------------------
        // Shared-secret plumbing
        // -----------------------------------------------------------------

        internal static byte[] SharedPhraseBytes()
        {
            // Discovery and content channels share one phrase
            // (QuarivioSettings.LanSharedSecret). The same string on every
            // peer gives the same shared bytes via a fixed domain prefix.
            string phrase = QuarivioSettings.Current.LanSharedSecret ?? string.Empty;
            // SHA-256 over the fixed prefix and the phrase yields 32 bytes. Equal phrases give
            // equal bytes on every peer, and different phrases give different bytes.
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "quarivio-fleet-phrase|" + phrase));
            }
        }

        /// <summary>
        /// Sets the flag before calling Stop, so a later Start throws ObjectDisposedException. A
        /// repeated Dispose returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Stop();
        }
    }
}
