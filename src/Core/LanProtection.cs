/*
 * Finds devices on the local network, classifies them, and pairs with peers that prove they hold
 * the shared fleet key. It also broadcasts, and collects, signed summaries of which local
 * protections are running. LanProtection runs a TCP listener and a scan loop that repeats once a
 * minute. Scanned desktops are dialed with a newline-terminated HELLO and answered with an ACK,
 * each HMAC-checked by its receiver; the TCP stream is then upgraded to a FleetSecureSession and
 * read for SYNC and BYE frames. Client and session objects are kept per IP in two dictionaries
 * that the accept path, the dial path, the monitor and the public connect/disconnect methods all
 * update, and device entries are looked up or created through FindOrCreateDevice on the shared
 * Devices collection. LanPolicySync is separate: after Start it sends a UDP broadcast every 30
 * seconds, and a receive loop checks the appended HMAC, decodes the fields and tracks distinct
 * senders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Core.Crypto;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// LAN Protection: Automatically detects and protects other PCs on the same network.
    /// Uses ARP scanning + TCP peer discovery to find and protect devices.
    /// </summary>
    public class LanProtection
    {
        /// <summary>
        /// First field of every text frame; the handshake rejects frames whose first field differs,
        /// and the monitor ignores them.
        /// </summary>
        private const string ProtocolPrefix = "QUARIVIO";
        private const string Version = "2.0";
        /// <summary>
        /// ReadMessageAsync holds at most this many bytes before the newline; a longer line makes
        /// it return null, so the handshake fails.
        /// </summary>
        private const int MaxHandshakeFrameBytes = 1024;
        /// <summary>
        /// Serves as both the listen backlog and the semaphore size: once 32 incoming connections
        /// are still in handshake, the next one is closed at once.
        /// </summary>
        private const int MaxPendingHandshakes = 32;
        /// <summary>
        /// Expired nonces are only trimmed once the replay set holds at least this many, so small
        /// sets are never scanned.
        /// </summary>
        private const int HelloNonceTrimThreshold = 512;
        /// <summary>
        /// If the replay set still holds this many nonces after trimming, new HELLOs are refused
        /// even when their MAC is valid.
        /// </summary>
        private const int MaxSeenHelloNonces = 4096;
        /// <summary>
        /// A nonce may be removed from the replay set only after it is older than this. Until it is
        /// removed, a HELLO that repeats it is refused.
        /// </summary>
        private static readonly TimeSpan HelloReplayWindow = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Bounds the wait for the incoming HELLO line, and ConfigureClient also uses it as the
        /// socket send and receive timeout.
        /// </summary>
        private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// throwOnInvalidBytes makes GetString throw on malformed bytes; ReadMessageAsync's catch
        /// turns that into null, so a handshake line that is not valid UTF-8 rejects the
        /// connection.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 =
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        /// <summary>
        /// Probed in this order by ClassifyDeviceAsync; the loop stops at the first port that
        /// accepts a connection.
        /// </summary>
        static readonly int[] DesktopProbePorts = new[] { 445, 3389, 5985, 139 };

        /// <summary>
        /// The listener, the token source and the two background tasks are created together in
        /// StartAsync and taken out together under _lock in Stop; RuntimeReady checks all four.
        /// </summary>
        TcpListener _listener;
        CancellationTokenSource _cts;
        Task _listenerTask;
        Task _scanTask;
        /// <summary>
        /// Keyed by the peer IP string. TryProtectDeviceAsync counts a peer as connected only when
        /// both this map and _peerSessions hold its IP.
        /// </summary>
        readonly ConcurrentDictionary<string, TcpClient> _connectedPeers = new ConcurrentDictionary<string, TcpClient>();
        /// <summary>
        /// ClosePeerState and Stop remove entries by key alone; a monitor's finally removes an
        /// entry only when the stored session is its own.
        /// </summary>
        readonly ConcurrentDictionary<string, FleetSecureSession> _peerSessions = new ConcurrentDictionary<string, FleetSecureSession>();
        /// <summary>
        /// Maps each accepted HELLO nonce to its UTC arrival time. The ordinal comparer keeps
        /// nonces that differ only in case distinct.
        /// </summary>
        readonly ConcurrentDictionary<string, DateTime> _seenHelloNonces =
            new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Guards the start/stop fields and the lookup-then-add in FindOrCreateDevice.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// The accept loop takes a slot before the handshake starts. HandleIncomingConnectionAsync
        /// gives it back once the secure session exists, or in its finally on any earlier exit.
        /// </summary>
        readonly SemaphoreSlim _incomingHandshakeSlots = new SemaphoreSlim(MaxPendingHandshakes, MaxPendingHandshakes);

        /// <summary>
        /// This class only adds entries, through FindOrCreateDevice; properties of existing entries
        /// are then set from several background tasks outside the lock.
        /// </summary>
        public ObservableCollection<NetworkDevice> Devices { get; } = new ObservableCollection<NetworkDevice>();
        /// <summary>
        /// Used both for the local listener and as the remote port when dialing, so every peer must
        /// listen on the same port.
        /// </summary>
        public int ListenPort { get; }

        public LanProtection() : this(17580) { }

        public LanProtection(int listenPort)
        {
            // Accepts 0 through 65535.
            if (listenPort < 0 || listenPort > 65535)
                throw new ArgumentOutOfRangeException(nameof(listenPort));
            ListenPort = listenPort;
        }

        public bool IsRunning { get; private set; }
        /// <summary>
        /// Holds the base exception message from a failed StartAsync; the next start clears it.
        /// </summary>
        public string LastRuntimeError { get; private set; }
        public bool RuntimeReady
        {
            get
            {
                // False when either background loop has ended, for example after a socket error,
                // even though IsRunning can still be true.
                lock (_lock)
                    return IsRunning && _listener != null &&
                           _listenerTask != null && !_listenerTask.IsCompleted &&
                           _scanTask != null && !_scanTask.IsCompleted;
            }
        }
        public event EventHandler<NetworkDevice> DeviceConnected;
        public event EventHandler<NetworkDevice> DeviceDisconnected;

        /// <summary>
        /// Does nothing while already running. On failure it returns without throwing and leaves
        /// the reason in LastRuntimeError; on success the caller's await also covers one full
        /// discovery pass.
        /// </summary>
        public async Task StartAsync()
        {
            lock (_lock)
            {
                if (IsRunning) return;
                LastRuntimeError = null;
                // Created before the try so the catch can dispose it if the listener fails to
                // start.
                _cts = new CancellationTokenSource();
                try
                {
                    _listener = new TcpListener(IPAddress.Any, ListenPort);
                    _listener.Start(MaxPendingHandshakes);
                    IsRunning = true;
                    // The accept loop and the scan loop run on the thread pool and both stop on
                    // this token.
                    _listenerTask = Task.Run(() => AcceptConnectionsAsync(_cts.Token), _cts.Token);
                    _scanTask = Task.Run(() => PeriodicScanAsync(_cts.Token), _cts.Token);
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps nested exceptions so the stored text names the
                    // underlying socket error.
                    LastRuntimeError = ex.GetBaseException().Message;
                    IsRunning = false;
                    try { _listener?.Stop(); } catch { }
                    _listener = null;
                    try { _cts?.Dispose(); } catch { }
                    _cts = null;
                    return;
                }
            }

            // await is not allowed inside a lock statement, so the first discovery pass runs after
            // the lock is released.
            await DiscoverPeersAsync();
        }

        /// <summary>
        /// Takes a snapshot of the fields and clears them under the lock, then tears down outside
        /// it. The loops take _lock through FindOrCreateDevice, so waiting while holding the lock
        /// could stall them for the whole timeout.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource cts;
            TcpListener listener;
            Task listenerTask;
            Task scanTask;
            lock (_lock)
            {
                // Returns early only when there is nothing to tear down; a failed start leaves all
                // three values cleared, so a second Stop is a no-op.
                if (!IsRunning && _cts == null && _listener == null)
                    return;
                IsRunning = false;
                cts = _cts;
                listener = _listener;
                listenerTask = _listenerTask;
                scanTask = _scanTask;
                _cts = null;
                _listener = null;
                _listenerTask = null;
                _scanTask = null;
            }
            // Cancels before stopping the listener so the loops see cancellation; stopping the
            // listener then makes a pending AcceptTcpClientAsync throw, which ends the accept
            // loop.
            try { cts?.Cancel(); } catch { }
            try { listener?.Stop(); } catch { }
            // Disposing sessions and closing clients ends the monitors. Their finally blocks find
            // the maps already cleared, and because no session remains for the IP they raise
            // DeviceDisconnected.
            foreach (var s in _peerSessions) { try { s.Value.Dispose(); } catch { } }
            _peerSessions.Clear();
            foreach (var kvp in _connectedPeers) { try { kvp.Value.Close(); } catch { } }
            _connectedPeers.Clear();
            // Each wait is capped at three seconds. Exceptions from canceled or faulted tasks are
            // swallowed so Stop always reaches the token disposal.
            try { listenerTask?.Wait(TimeSpan.FromSeconds(3)); } catch { }
            try { scanTask?.Wait(TimeSpan.FromSeconds(3)); } catch { }
            try { cts?.Dispose(); } catch { }
        }

        /// <summary>
        /// Ends when the listener is stopped or disposed (SocketException or
        /// ObjectDisposedException); any other error is ignored and the loop accepts again.
        /// </summary>
        async Task AcceptConnectionsAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    // Wait(0) never blocks: with all handshake slots taken, the new connection is
                    // closed at once rather than queued.
                    if (!_incomingHandshakeSlots.Wait(0))
                    {
                        try { client.Close(); } catch { }
                        continue;
                    }
                    // Fire-and-forget; from here the handler owns the slot and must release it.
                    _ = Task.Run(() => HandleIncomingConnectionAsync(client, ct));
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Responder side of the handshake. It filters the address, reads the HELLO within
        /// HandshakeTimeout, checks the MAC, then the nonce, sends an ACK, builds the secure
        /// session, registers the peer and then stays in the monitor. Every rejection closes the
        /// client.
        /// </summary>
        async Task HandleIncomingConnectionAsync(TcpClient client, CancellationToken ct)
        {
            bool handshakeSlotHeld = true;
            try
            {
                // Connections from non-IP endpoints or from addresses outside IsLanPeerAddress are
                // dropped before any byte is read.
                if (!(client.Client.RemoteEndPoint is IPEndPoint remoteEndPoint) ||
                    !IsLanPeerAddress(remoteEndPoint.Address))
                {
                    try { client.Close(); } catch { }
                    return;
                }

                var ip = remoteEndPoint.Address.ToString();
                ConfigureClient(client);
                string msg;
                // The linked source ends the read on either a global stop or the five-second
                // timeout, whichever comes first.
                using (var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    handshakeCts.CancelAfter(HandshakeTimeout);
                    msg = await ReadMessageAsync(client, handshakeCts.Token).ConfigureAwait(false);
                }
                if (string.IsNullOrEmpty(msg)) { client.Close(); return; }

                // A valid frame splits into exactly six fields, e.g.
                // QUARIVIO|HELLO|2.0|<hash>|<nonce>|<mac>. A '|' inside any field adds fields and
                // gets the frame rejected.
                var parts = msg.TrimEnd('\n').Split('|');
                if (parts.Length != 6 || parts[0] != ProtocolPrefix || parts[1] != "HELLO")
                { client.Close(); return; }

                var peerVersion = parts[2];
                var peerSettingsHash = parts[3];
                var peerNonce = parts[4];
                var peerHmac = parts[5];

                // The MAC is checked before the nonce is stored, so frames that fail
                // authentication never fill the replay set.
                if (!VerifyPeerHandshake(peerVersion, peerSettingsHash, peerNonce, peerHmac))
                {
                    try { EventLogger.Instance.Warning("LAN", $"rejected peer at {ip}: HMAC mismatch (unknown license)"); } catch { }
                    client.Close(); return;
                }

                // The same valid HELLO sent twice passes the MAC check both times; only this step
                // refuses the second copy.
                if (!TryRememberHelloNonce(peerNonce))
                {
                    try { EventLogger.Instance.Warning("LAN", $"rejected replayed HELLO at {ip}"); } catch { }
                    client.Close(); return;
                }

                // The ACK MAC covers this side's fresh nonce and the HELLO's nonce. The initiator
                // checks it with VerifyAckHmac, passing its own HELLO nonce as the second nonce,
                // so an ACK only matches the HELLO it answers.
                var myNonce = NewNonceB64();
                var myHmac = ComputeHandshakeHmac(Version, GetSettingsHash(), myNonce, peerNonce);
                // GetSettingsHash is called once for the MAC and once for the frame; the two calls
                // must return the same string or the ACK fails verification.
                var reply = $"{ProtocolPrefix}|ACK|{Version}|{GetSettingsHash()}|{myNonce}|{myHmac}\n";
                // SendMessage swallows write errors, so a failed ACK only shows up as a failed
                // session handshake on the next line.
                SendMessage(client, reply);

                // Gets the service token, not the five-second handshake token;
                // EstablishSessionAsync applies its own eight-second limit.
                var session = await EstablishSessionAsync(client, ip, initiator: false, ct: ct).ConfigureAwait(false);
                if (session == null) { try { client.Close(); } catch { } return; }
                // Released once the session exists, so long-lived monitored peers do not take up
                // the handshake slots.
                _incomingHandshakeSlots.Release();
                handshakeSlotHeld = false;

                // A reconnect from the same IP overwrites the earlier entry without closing it.
                // The earlier monitor's finally then closes only its own session and client.
                _connectedPeers[ip] = client;
                _peerSessions[ip] = session;
                var _peerDev = FindOrCreateDevice(ip);
                _peerDev.HasQuarivio = true;
                _peerDev.QuarivioVersion = peerVersion;
                _peerDev.Status = DeviceProtectionStatus.Protected;
                _peerDev.LastSeen = DateTime.Now;
                // Raised on the handler's thread-pool thread, not on the thread that started the
                // service.
                DeviceConnected?.Invoke(this, _peerDev);

                // Awaited, so this handler task lasts as long as the peer's session.
                await MonitorPeerAsync(session, client, ip, ct);
            }
            catch { try { client.Close(); } catch { } }
            finally
            {
                // Covers every exit before the release above, including exceptions, so a slot is
                // released at most once per accepted connection.
                if (handshakeSlotHeld)
                    _incomingHandshakeSlots.Release();
            }
        }

        /// <summary>
        /// Reads the current fleet key for each session and caps the handshake at eight seconds.
        /// Any failure, including timeout, is logged and gives null; the caller then closes the
        /// client.
        /// </summary>
        async Task<FleetSecureSession> EstablishSessionAsync(TcpClient client, string ip, bool initiator, CancellationToken ct)
        {
            try
            {
                byte[] key = FleetKeyRing.CurrentOuterKey();
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    linked.CancelAfter(TimeSpan.FromSeconds(8));
                    var session = await FleetSecureSession.HandshakeAsync(
                        client.GetStream(), initiator, key, linked.Token).ConfigureAwait(false);
                    return session;
                }
            }
            catch (Exception sessionEx)
            {
                try { EventLogger.Instance.Warning("LAN", $"secure session with {ip} failed ({sessionEx.Message}); dropping peer"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Reads decrypted frames until the session returns null, a BYE arrives, the token is
        /// canceled or a read throws. Only SYNC frames with at least three fields are acted on.
        /// </summary>
        async Task MonitorPeerAsync(FleetSecureSession session, TcpClient client, string ip, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var pt = await session.ReceiveAsync(ct).ConfigureAwait(false);
                    if (pt == null) break;
                    // Encoding.UTF8 replaces invalid bytes rather than throwing, unlike the strict
                    // decoder used for the handshake.
                    var text = System.Text.Encoding.UTF8.GetString(pt).TrimEnd('\n');
                    var parts = text.Split('|');
                    // Frames without the QUARIVIO prefix, or with unknown verbs, are ignored
                    // instead of ending the session.
                    if (parts.Length >= 2 && parts[0] == ProtocolPrefix)
                    {
                        if (parts[1] == "BYE") break;
                        if (parts[1] == "SYNC" && parts.Length >= 3)
                            HandleSettingsSync(parts[2]);
                    }
                }
            }
            catch { }
            finally
            {
                // Removal matches both IP and this monitor's own session and client, so a newer
                // session that replaced this one for the same address stays registered.
                ((ICollection<KeyValuePair<string, FleetSecureSession>>)_peerSessions).Remove(
                    new KeyValuePair<string, FleetSecureSession>(ip, session));
                // The monitor always disposes its own session and closes its own client, even when
                // the map entry was already removed or replaced.
                try { session.Dispose(); } catch { }
                ((ICollection<KeyValuePair<string, TcpClient>>)_connectedPeers).Remove(
                    new KeyValuePair<string, TcpClient>(ip, client));
                try { client.Close(); } catch { }
                // Status is set to Disconnected, not Unprotected: HasQuarivio stays true because
                // the peer did prove the key earlier. A newer session for the address keeps the
                // device status as it is.
                if (!_peerSessions.ContainsKey(ip))
                {
                    // Reached when no session for this IP remains, including after Stop or
                    // ClosePeerState cleared the maps.
                    var prev = FindOrCreateDevice(ip);
                    prev.Status = DeviceProtectionStatus.Disconnected;
                    DeviceDisconnected?.Invoke(this, prev);
                }
            }
        }

        /// <summary>
        /// One discovery pass: an ARP scan, then merging and classification, then a dial to each
        /// device classified as desktop, one after another. Any error ends the pass silently; the
        /// next pass comes from PeriodicScanAsync.
        /// </summary>
        async Task DiscoverPeersAsync()
        {
            try
            {
                // Step 1: ARP scan to find LAN devices.
                var arpDevices = await QuarivioEngine.Arp.ScanNetworkAsync();
                // Awaited so every device's classification is finished before the dial loop reads
                // IsDesktop.
                await MergeScannedDevicesAsync(arpDevices).ConfigureAwait(false);
                foreach (var dev in arpDevices)
                {
                    var mergeTarget = FindOrCreateDevice(dev.IpAddress);
                    if (!mergeTarget.IsDesktop) continue;
                    // Dials run one at a time, and each can take several seconds (three for
                    // connect, three for the ACK, eight for the session), so a large network
                    // lengthens each pass.
                    await TryConnectToPeerAsync(dev.IpAddress);
                }
            }
            catch { }
        }

        // Merge ARP info into Devices and classify in parallel. The Network page's own scans
        // come here too.
        public async Task MergeScannedDevicesAsync(List<NetworkDevice> arpDevices)
        {
            var classifyTasks = new List<Task>(arpDevices.Count());
            foreach (var dev in arpDevices)
            {
                var mergeTarget = FindOrCreateDevice(dev.IpAddress);
                mergeTarget.MacAddress = dev.MacAddress;
                mergeTarget.Hostname = dev.Hostname;
                mergeTarget.Manufacturer = dev.Manufacturer;
                mergeTarget.LastSeen = DateTime.Now;
                // Only Unknown devices are probed, so a classified device is not probed again. A
                // device whose classification threw is reset to Unknown and is retried on the next
                // merge.
                if (mergeTarget.DeviceClass == DeviceClass.Unknown)
                    classifyTasks.Add(ClassifyDeviceAsync(mergeTarget));
            }
            // Classification errors are ignored: a device that failed stays Unknown, is not
            // IsDesktop, and is skipped by the peer pass.
            try { await Task.WhenAll(classifyTasks).ConfigureAwait(false); } catch { }
        }

        /// <summary>
        /// Checks in a fixed order and the first match wins: the loopback string, network-vendor
        /// text, phone-vendor text, hostname pattern, open desktop ports, and otherwise IoT. A
        /// phone-vendor device named DESKTOP-X therefore becomes Phone.
        /// </summary>
        async Task ClassifyDeviceAsync(NetworkDevice dev)
        {
            try
            {
                if (dev == null || string.IsNullOrEmpty(dev.IpAddress)) return;

                // Only this exact string counts; other loopback forms go through the normal
                // checks.
                if (string.Equals(dev.IpAddress, "127.0.0.1", StringComparison.Ordinal))
                {
                    dev.DeviceClass = DeviceClass.Desktop;
                    return;
                }
                if (NetworkOuiHint(dev.MacAddress, dev.Manufacturer))
                {
                    dev.DeviceClass = DeviceClass.Network;
                    return;
                }
                if (PhoneOuiHint(dev.MacAddress, dev.Manufacturer))
                {
                    dev.DeviceClass = DeviceClass.Phone;
                    return;
                }
                if (DesktopHostnameHint(dev.Hostname))
                {
                    dev.DeviceClass = DeviceClass.Desktop;
                    return;
                }
                // With the early break, probing stops at the first open port. A host that answers
                // none costs up to four probes of 600 ms each, about 2.4 seconds, though different
                // devices are probed in parallel.
                int hits = 0;
                foreach (var port in DesktopProbePorts)
                {
                    if (await TryTcpProbeAsync(dev.IpAddress, port, 600).ConfigureAwait(false))
                        hits++;
                    if (hits >= 1) break;
                }
                if (hits >= 1)
                {
                    dev.DeviceClass = DeviceClass.Desktop;
                    return;
                }
                // Also the result for hosts that are down, since a host that answers no probe is
                // classed IoT.
                dev.DeviceClass = DeviceClass.IoT;
            }
            catch
            {
                dev.DeviceClass = DeviceClass.Unknown;
            }
        }

        /// <summary>
        /// Case-insensitive by upper-casing first. Contains tests match anywhere, so OFFICE-PC2 and
        /// WIN-ABC both count as desktops.
        /// </summary>
        static bool DesktopHostnameHint(string hostname)
        {
            if (string.IsNullOrEmpty(hostname)) return false;
            var h = hostname.ToUpperInvariant();
            return h.StartsWith("DESKTOP-") || h.StartsWith("PC-") ||
                   h.StartsWith("WORKSTATION") || h.StartsWith("LAPTOP-") ||
                   h.Contains("-PC") || h.Contains("WIN-");
        }

        /// <summary>
        /// Races the connect against a delay. On timeout the client is closed and the pending
        /// connect's later fault is observed. On completion the connect is awaited so a refused
        /// connection gives false, and Connected is read before closing.
        /// </summary>
        static async Task<bool> TryTcpProbeAsync(string ip, int port, int timeoutMs)
        {
            var client = new TcpClient();
            var connectTask = client.ConnectAsync(ip, port);
            var completed = await Task.WhenAny(connectTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (!ReferenceEquals(completed, connectTask))
            {
                ObserveFault(connectTask);
                try { client.Close(); } catch { }
                return false;
            }
            try { await connectTask.ConfigureAwait(false); }
            catch
            {
                try { client.Close(); } catch { }
                return false;
            }
            var connected = client.Connected;
            try { client.Close(); } catch { }
            return connected;
        }

        static bool DesktopOuiHint(string mac, string manufacturer)
        {
            var m = (manufacturer ?? "").ToLowerInvariant();
            if (m.Contains("dell") || m.Contains("hewlett") || m.Contains("lenovo")
                || m.Contains("asus") || m.Contains("acer") || m.Contains("gigabyte")
                || m.Contains("msi") || m.Contains("intel corporate")
                || m.Contains("microsoft corporation") || m.Contains("realtek")
                || m.Contains("supermicro") || m.Contains("apple, inc"))
                return true;
            return false;
        }

        /// <summary>
        /// Matches lower-case substrings of the manufacturer text; a null manufacturer becomes an
        /// empty string and matches nothing.
        /// </summary>
        static bool PhoneOuiHint(string mac, string manufacturer)
        {
            var m = (manufacturer ?? "").ToLowerInvariant();
            return m.Contains("samsung") || m.Contains("huawei")
                || m.Contains("xiaomi")  || m.Contains("oneplus")
                || m.Contains("oppo");
        }

        /// <summary>
        /// Same substring rule as the phone check; ClassifyDeviceAsync runs this check first, so a
        /// name matching both lists classes as Network.
        /// </summary>
        static bool NetworkOuiHint(string mac, string manufacturer)
        {
            var m = (manufacturer ?? "").ToLowerInvariant();
            return m.Contains("cisco") || m.Contains("netgear") || m.Contains("tp-link")
                || m.Contains("ubiquiti") || m.Contains("aruba") || m.Contains("ruckus")
                || m.Contains("d-link") || m.Contains("juniper");
        }

        /// <summary>
        /// Reconnects a device that earlier proved the key. It returns true at once if both maps
        /// already hold its IP; otherwise it clears any leftover state, dials again and sets
        /// Protected or Error from the result.
        /// </summary>
        public async Task<bool> TryProtectDeviceAsync(NetworkDevice device)
        {
            IPAddress peerAddress;
            // Only devices already marked HasQuarivio and on a LAN address may be reconnected. The
            // same address filter is used for incoming connections.
            if (!IsRunning || device == null || !device.HasQuarivio ||
                string.IsNullOrWhiteSpace(device.IpAddress) ||
                !IPAddress.TryParse(device.IpAddress, out peerAddress) ||
                !IsLanPeerAddress(peerAddress))
            {
                return false;
            }

            string ip = device.IpAddress;

            // Both maps must hold the IP. A leftover entry in only one is cleared next, because
            // TryConnectToPeerAsync returns without dialing while _connectedPeers holds the IP.
            if (_peerSessions.ContainsKey(ip) && _connectedPeers.ContainsKey(ip))
            {
                device.Status = DeviceProtectionStatus.Protected;
                return true;
            }

            ClosePeerState(ip);
            await TryConnectToPeerAsync(ip);
            // TryConnectToPeerAsync returns nothing, so success is read back from the two maps.
            bool connected = _peerSessions.ContainsKey(ip) && _connectedPeers.ContainsKey(ip);
            device.Status = connected ? DeviceProtectionStatus.Protected : DeviceProtectionStatus.Error;
            return connected;
        }

        /// <summary>
        /// Always sets Disconnected; the return value only says whether any session or client was
        /// actually removed.
        /// </summary>
        public bool DisconnectDevice(NetworkDevice device)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.IpAddress))
                return false;

            bool removed = ClosePeerState(device.IpAddress);
            device.Status = DeviceProtectionStatus.Disconnected;
            return removed;
        }

        /// <summary>
        /// Removes by key whatever is stored, unlike the monitor's finally, which only removes its
        /// own pair; the return value is true if either map had an entry.
        /// </summary>
        bool ClosePeerState(string ip)
        {
            bool removed = false;
            FleetSecureSession session;
            if (_peerSessions.TryRemove(ip, out session))
            {
                removed = true;
                try { session.Dispose(); } catch { }
            }

            TcpClient client;
            if (_connectedPeers.TryRemove(ip, out client))
            {
                removed = true;
                try { client.Close(); } catch { }
            }

            return removed;
        }

        /// <summary>
        /// Initiator side of the handshake. It connects within 3 s, sends the HELLO, waits 3 s for
        /// the ACK, verifies it, builds the secure session, registers the peer and starts the
        /// monitor. Every failure except a session failure marks the device HasQuarivio false and
        /// Unprotected.
        /// </summary>
        async Task TryConnectToPeerAsync(string ip)
        {
            if (_connectedPeers.ContainsKey(ip)) return;
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                var connectTask = client.ConnectAsync(ip, ListenPort);
                // The three-second delay is not tied to the service token, so Stop does not cut
                // short a pending dial.
                var completed = await Task.WhenAny(connectTask, Task.Delay(3000));
                if (!ReferenceEquals(completed, connectTask))
                {
                    ObserveFault(connectTask);
                    try { client.Close(); } catch { }
                    var d = FindOrCreateDevice(ip);
                    d.HasQuarivio = false;
                    d.Status = DeviceProtectionStatus.Unprotected;
                    return;
                }
                // Awaiting the finished task rethrows a refused connection into the outer catch.
                await connectTask;
                ConfigureClient(client);

                var nonce = NewNonceB64();
                // The HELLO MAC uses an empty second nonce, which is what VerifyPeerHandshake
                // recomputes on the other side.
                var hmac = ComputeHandshakeHmac(Version, GetSettingsHash(), nonce, peerNonce: "");
                var hello = $"{ProtocolPrefix}|HELLO|{Version}|{GetSettingsHash()}|{nonce}|{hmac}\n";
                SendMessage(client, hello);

                // A standalone three-second source, not linked to the service token.
                using (var handshakeCts = new CancellationTokenSource(3000))
                {
                    var response = await ReadMessageAsync(client, handshakeCts.Token);
                    if (!string.IsNullOrEmpty(response))
                    {
                        var parts = response.TrimEnd('\n').Split('|');
                        if (parts.Length == 6 && parts[0] == ProtocolPrefix && parts[1] == "ACK")
                        {
                            string peerNonce = parts[4];
                            string peerHmac = parts[5];
                            // The ACK's own version and hash fields are MAC inputs, so a change to
                            // either in transit fails verification.
                            if (!VerifyAckHmac(parts[2], parts[3], peerNonce, nonce, peerHmac))
                            {
                                try { EventLogger.Instance.Warning("LAN", $"rejected ACK at {ip}: HMAC mismatch"); } catch { }
                                client.Close();
                                var dr = FindOrCreateDevice(ip);
                                dr.HasQuarivio = false;
                                dr.Status = DeviceProtectionStatus.Unprotected;
                                return;
                            }
                            // Handshake complete — upgrade this TCP connection
                            // into an encrypted session.
                            var session = await EstablishSessionAsync(client, ip, initiator: true, ct: _cts.Token)
                                                  .ConfigureAwait(false);
                            if (session == null) {
                                try { client.Close(); } catch { }
                                var ds = FindOrCreateDevice(ip);
                                // A session failure after a verified ACK keeps HasQuarivio true
                                // and reports Disconnected, because the peer already proved the
                                // key.
                                ds.HasQuarivio = true;
                                ds.Status = DeviceProtectionStatus.Disconnected;
                                return;
                            }
                            // These assignments replace any entries an incoming handshake stored
                            // for the same IP; the replaced monitor later removes only its own
                            // pair.
                            _connectedPeers[ip] = client;
                            _peerSessions[ip] = session;
                            var device = FindOrCreateDevice(ip);
                            device.HasQuarivio = true;
                            device.QuarivioVersion = parts[2];
                            device.Status = DeviceProtectionStatus.Protected;
                            device.LastSeen = DateTime.Now;
                            DeviceConnected?.Invoke(this, device);
                            // Runs detached, whereas the incoming side awaits its monitor.
                            _ = Task.Run(() => MonitorPeerAsync(session, client, ip, _cts.Token));
                            return;
                        }
                    }
                }

                // Reached when the ACK line is missing, malformed or has the wrong verb.
                client.Close();
                // Could not reach a verified peer, so keep protection fail-closed.
                var unknownDev = FindOrCreateDevice(ip);
                unknownDev.HasQuarivio = false;
                unknownDev.Status = DeviceProtectionStatus.Unprotected;
            }
            catch
            {
                try { client?.Close(); } catch { }
                var d = FindOrCreateDevice(ip);
                d.HasQuarivio = false;
                d.Status = DeviceProtectionStatus.Unprotected;
            }
        }

        /// <summary>
        /// The delay comes first, so periodic passes begin one minute after start; StartAsync
        /// already ran the first pass. A stop during the delay ends the loop.
        /// </summary>
        async Task PeriodicScanAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(60000, ct);
                    await DiscoverPeersAsync();
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Builds one plaintext frame, e.g. QUARIVIO|SYNC|&lt;settings&gt; with no trailing
        /// newline, and sends it to each current session on its own task. Send failures are
        /// ignored, and the order of delivery across peers is not fixed.
        /// </summary>
        public void SyncSettings(string serializedSettings)
        {
            byte[] payload = System.Text.Encoding.UTF8.GetBytes($"{ProtocolPrefix}|SYNC|{serializedSettings}");
            foreach (var kvp in _peerSessions)
            {
                var session = kvp.Value;
                Task.Run(async () =>
                {
                    // The token is read when each send runs; after Stop it falls back to
                    // CancellationToken.None.
                    try { await session.SendAsync(payload, _cts?.Token ?? CancellationToken.None).ConfigureAwait(false); }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Linear search by exact string under the lock. A new entry starts with status Unknown, so
        /// every caller gets the same object for the same IP text.
        /// </summary>
        NetworkDevice FindOrCreateDevice(string ip)
        {
            lock (_lock)
            {
                var existing = Devices.FirstOrDefault(d => d.IpAddress == ip);
                if (existing != null) return existing;
                var dev = new NetworkDevice { IpAddress = ip, Status = DeviceProtectionStatus.Unknown, LastSeen = DateTime.Now };
                Devices.Add(dev);
                return dev;
            }
        }

        /// <summary>
        /// Turns off Nagle so short frames go out at once. The five-second timeouts apply to
        /// synchronous calls such as SendMessage's Write, not to the ReadAsync reads.
        /// </summary>
        static void ConfigureClient(TcpClient client)
        {
            if (client == null)
                return;
            client.NoDelay = true;
            client.ReceiveTimeout = (int)HandshakeTimeout.TotalMilliseconds;
            client.SendTimeout = (int)HandshakeTimeout.TotalMilliseconds;
            try
            {
                // Keep half-open peers from occupying scarce LAN slots forever.
                client.Client.SetSocketOption(
                    SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
            catch { }
        }

        static bool IsLanPeerAddress(IPAddress address)
        {
            if (address == null)
                return false;
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            if (IPAddress.IsLoopback(address))
                return true;

            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                // RFC 1918 private, RFC 6598 CGNAT and RFC 3927 link-local
                // are the only addresses LAN peer discovery should answer.
                if (b[0] == 10 ||
                    (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                    (b[0] == 192 && b[1] == 168) ||
                    (b[0] == 169 && b[1] == 254) ||
                    (b[0] == 100 && b[1] >= 64 && b[1] <= 127))
                {
                    return true;
                }

                // Also accept peers in the host's actual directly connected
                // subnets (for other private/enterprise allocations).
                try
                {
                    // Interfaces are enumerated on every call; enumeration errors fall through to
                    // rejection.
                    foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                            continue;
                        foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (ua.Address.AddressFamily != AddressFamily.InterNetwork ||
                                ua.IPv4Mask == null)
                                continue;
                            if (IsSameSubnet(b, ua.Address.GetAddressBytes(),
                                             ua.IPv4Mask.GetAddressBytes()))
                                return true;
                        }
                    }
                }
                catch { }
                return false;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Masking with 0xFE and comparing to 0xFC accepts a first byte of 0xFC or 0xFD,
                // the unique-local block.
                return address.IsIPv6LinkLocal ||
                       address.IsIPv6SiteLocal ||
                       (b.Length == 16 && (b[0] & 0xFE) == 0xFC);
            }

            // Address families other than IPv4 and IPv6 are rejected.
            return false;
        }

        static bool IsSameSubnet(byte[] remote, byte[] local, byte[] mask)
        {
            if (remote == null || local == null || mask == null ||
                remote.Length != 4 || local.Length != 4 || mask.Length != 4)
                return false;
            for (int i = 0; i < 4; i++)
            {
                if ((remote[i] & mask[i]) != (local[i] & mask[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Synchronous write and flush, with errors swallowed; callers find out about a dead
        /// connection only from the next read.
        /// </summary>
        void SendMessage(TcpClient client, string message)
        {
            try
            {
                var stream = client.GetStream();
                var data = System.Text.Encoding.UTF8.GetBytes(message);
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
            catch { }
        }

        /// <summary>
        /// Reads one byte at a time up to a newline and returns the text without it. Reading single
        /// bytes leaves everything after the newline in the stream for FleetSecureSession. It
        /// returns null on cancellation, end of stream, an empty line, any CR, 1024 bytes without a
        /// newline, invalid UTF-8 or any other exception.
        /// </summary>
        async Task<string> ReadMessageAsync(TcpClient client, CancellationToken ct)
        {
            try
            {
                var stream = client.GetStream();
                var frame = new byte[MaxHandshakeFrameBytes];
                var oneByte = new byte[1];
                int count = 0;
                // ReadAsync gets no token here, so this never-ending delay, which completes only
                // on cancellation, is raced against each read.
                var cancellationTask = Task.Delay(Timeout.Infinite, ct);

                while (count < frame.Length)
                {
                    var readTask = stream.ReadAsync(oneByte, 0, 1);
                    var completed = await Task.WhenAny(readTask, cancellationTask).ConfigureAwait(false);
                    if (!ReferenceEquals(completed, readTask))
                    {
                        // The abandoned read may still fault later; observing it keeps that fault
                        // from going unobserved.
                        ObserveFault(readTask);
                        return null;
                    }

                    int read = await readTask.ConfigureAwait(false);
                    if (read == 0) return null;

                    byte current = oneByte[0];
                    if (current == 10)
                    {
                        // A bare newline counts as a failed read, not an empty message.
                        if (count == 0) return null;
                        return StrictUtf8.GetString(frame, 0, count);
                    }
                    // A CR anywhere fails the frame, so CRLF line endings are rejected.
                    if (current == 13) return null;

                    frame[count++] = current;
                }
                return null; // An 1 KB frame with no newline is a protocol breach.
            }
            catch { return null; }
        }

        /// <summary>
        /// Attaches a continuation that runs only when the task faults and reads its Exception,
        /// which marks the exception as observed so it does not reach
        /// TaskScheduler.UnobservedTaskException.
        /// </summary>
        static void ObserveFault(Task task)
        {
            if (task == null)
                return;
            task.ContinueWith(faulted =>
            {
                var _ = faulted.Exception;
            }, CancellationToken.None,
               TaskContinuationOptions.NotOnRanToCompletion |
               TaskContinuationOptions.NotOnCanceled |
               TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
        }

        /// <summary>
        /// The result is sent as the settings-hash field and covered by the MAC, so it must never
        /// contain '|' or a newline.
        /// </summary>
        string GetSettingsHash()
        {
            return "0";
        }

        void HandleSettingsSync(string serializedSettings)
        {
        }

        // ─── LAN peer handshake (HMAC authenticated) ────────────────────
        //
        // Protocol:
        //   QUARIVIO|HELLO|<version>|<settingsHash>|<nonce_b64>|<mac_b64>\n
        //   QUARIVIO|ACK|<version>|<settingsHash>|<nonce_b64>|<mac_b64>\n
        //
        //   HELLO carries the sender's nonce. The ACK carries the
        //   responder's nonce *and* an HMAC over both nonces, so the
        //   initiator verifies the ACK was addressed to the same HELLO
        //   it sent (per-handshake unique nonces → no replay).
        //   MAC: HMAC-SHA256(fleetKey, "HELLO|v|sh|myNonce|peerNonce")
        //   Peers holding a different key fail the MAC → treated as
        //   unknown peers (no Quarivio pairing).

        static byte[] DeriveHandshakeKey()
        {
            // Returns the same fleet outer key that EstablishSessionAsync uses for the secure
            // session.
            return FleetKeyRing.CurrentOuterKey();
        }

        static string NewNonceB64()
        {
            // 12 is a multiple of 3, so the base64 has no '=' padding to trim.
            var bytes = new byte[12]; // 96 bits — fits base64 in 16 chars
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // The replacements give the URL-safe alphabet, which has no '|' or newline, so the
            // nonce cannot break frame splitting.
            return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        /// <summary>
        /// Both HELLO and ACK use the HELLO label, and the nonce positions tell the two apart: a
        /// HELLO MAC covers its nonce and an empty string, an ACK covers its own nonce then the
        /// HELLO's. A 32-byte hash encodes to 44 characters with one '=', so the result has 43.
        /// </summary>
        static string ComputeHandshakeHmac(string version, string settingsHash, string myNonce, string peerNonce)
        {
            var key = DeriveHandshakeKey();
            var message = $"HELLO|{version}|{settingsHash}|{myNonce}|{peerNonce}";
            using (var hmac = new System.Security.Cryptography.HMACSHA256(key))
            {
                var hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(message));
                return Convert.ToBase64String(hash).Replace("+", "-").Replace("/", "_").TrimEnd('=');
            }
        }

        // Constant-time string equality for MACs.
        static bool ConstantStrEq(string a, string b)
        {
            // An empty or null value never matches, even against another empty one.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            if (a.Length != b.Length) return false;
            int diff = 0;
            // The loop always runs over the full length and ORs the XOR of each pair, so the time
            // taken does not depend on where the first difference lies.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Refuses empty nonces, nonces already stored, and any nonce once the set is full. TryAdd
        /// also settles a race in which two handlers see the same new nonce: only one of them gets
        /// true.
        /// </summary>
        bool TryRememberHelloNonce(string nonce)
        {
            if (string.IsNullOrEmpty(nonce) || _seenHelloNonces.ContainsKey(nonce))
                return false;

            TrimHelloNonces();
            // Because trimming removes only entries older than five minutes, a full set refuses
            // HELLOs until enough entries have aged out.
            if (_seenHelloNonces.Count >= MaxSeenHelloNonces)
                return false;
            return _seenHelloNonces.TryAdd(nonce, DateTime.UtcNow);
        }

        /// <summary>
        /// Works on a snapshot so removal during iteration is allowed. For example, with 600 stored
        /// and 100 older than five minutes, 500 remain; with 400 stored, nothing is scanned.
        /// </summary>
        void TrimHelloNonces()
        {
            if (_seenHelloNonces.Count < HelloNonceTrimThreshold)
                return;

            var cutoff = DateTime.UtcNow - HelloReplayWindow;
            foreach (var kvp in _seenHelloNonces.ToArray())
            {
                if (kvp.Value < cutoff)
                    _seenHelloNonces.TryRemove(kvp.Key, out _);
            }
        }

        static bool VerifyPeerHandshake(string peerVersion, string peerSettingsHash, string peerNonce, string peerHmac)
        {
            // Empty license = no handshake can succeed, which is what we want
            // (the app needs a license to be paired with anything).
            if (string.IsNullOrEmpty(QuarivioSettings.Current?.LicenseKey)) return false;
            // The MAC is recomputed from the peer's own version and hash fields, so these are
            // authenticated but not compared with this side's values.
            if (string.IsNullOrEmpty(peerNonce) || string.IsNullOrEmpty(peerHmac)) return false;
            // The HELLO's MAC covers an empty peer nonce; the responder
            // binds the HELLO nonce into its ACK afterwards.
            var expected = ComputeHandshakeHmac(peerVersion, peerSettingsHash, peerNonce, peerNonce: "");
            return ConstantStrEq(expected, peerHmac);
        }

        static bool VerifyAckHmac(string ackVersion, string ackSettingsHash, string ackNonce, string myNonce, string ackHmac)
        {
            // ACK MAC covers the peer's nonce AND our nonce (so the ACK
            // is bound to this specific HELLO and impossible to replay
            // against a different one).
            if (string.IsNullOrEmpty(QuarivioSettings.Current?.LicenseKey)) return false;
            // Argument order matters: the ACK's nonce goes first and the initiator's HELLO nonce
            // second, matching how the responder built the MAC.
            if (string.IsNullOrEmpty(ackNonce) || string.IsNullOrEmpty(ackHmac)) return false;
            var expected = ComputeHandshakeHmac(ackVersion, ackSettingsHash, ackNonce, myNonce);
            return ConstantStrEq(expected, ackHmac);
        }
    }

    /// <summary>
    /// LAN policy observation channel: every 30 s this device broadcasts which protections it
    /// runs (a LanPolicyAnnouncement) on UDP 17581, and it listens for the announcements of
    /// nearby Quarivio devices. Announcements are authenticated with the fleet admission key
    /// (FleetKeyRing) and only counted and reported; they never change local settings.
    /// </summary>
    public sealed class LanPolicySync : IDisposable
    {
        /// <summary>
        /// Used both as the bind port and as the broadcast target, so all devices must use the same
        /// port.
        /// </summary>
        public const int AnnouncePort = 17581;
        /// <summary>
        /// The timer first fires two seconds after Start, then at this interval.
        /// </summary>
        private static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// PeerCount only counts peers heard within this span, and entries older than it are
        /// evicted when the table is full.
        /// </summary>
        private static readonly TimeSpan PeerLifetime = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Announcements whose timestamp is more than five minutes off this machine's UTC clock in
        /// either direction are dropped, so a device with a badly wrong clock is never heard.
        /// </summary>
        private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Four-byte header at the start of each body, checked only after the MAC passes.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'Q', (byte)'L', (byte)'P', (byte)'A' };
        private const byte WireVersion = 1;
        /// <summary>
        /// Length of an HMAC-SHA256 value, which is appended after the body.
        /// </summary>
        private const int MacBytes = 32;
        /// <summary>
        /// Larger datagrams are rejected before any hashing.
        /// </summary>
        private const int MaxDatagramBytes = 2048;
        /// <summary>
        /// Cap on distinct DeviceIds kept in _peers.
        /// </summary>
        private const int MaxTrackedPeers = 1024;

        private readonly object _lock = new object();
        /// <summary>
        /// Maps each sender's DeviceId to its last UTC receive time; entries are only removed when
        /// the table is full.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _peers = new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        private UdpClient _socket;
        private CancellationTokenSource _cts;
        private Timer _announceTimer;
        /// <summary>
        /// Set in Start and cleared to zeros in StopLocked. Encode and Decode read the field once
        /// into a local and give null once it is null.
        /// </summary>
        private byte[] _key;
        /// <summary>
        /// Updated with Interlocked because the receive loop writes it while other threads read it.
        /// </summary>
        private long _announcesReceived;
        private bool _disposed;

        /// <summary>An authenticated announcement from another device.</summary>
        public event EventHandler<LanPolicyEventArgs> AnnouncementReceived;

        public bool IsRunning { get; private set; }
        public string LastRuntimeError { get; private set; }
        public long AnnouncesReceived => Interlocked.Read(ref _announcesReceived);

        /// <summary>Devices heard from within the last five minutes.</summary>
        public int PeerCount
        {
            get
            {
                // Stale entries stay in the dictionary but are not counted.
                DateTime cutoff = DateTime.UtcNow - PeerLifetime;
                return _peers.Count(p => p.Value >= cutoff);
            }
        }

        /// <summary>
        /// Throws after Dispose and does nothing while running. On failure StopLocked cleans up
        /// whatever was built, and the error is recorded and logged rather than thrown.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(LanPolicySync));
                if (IsRunning) return;
                try
                {
                    _key = FleetKeyRing.CurrentOuterKey();
                    _socket = new UdpClient();
                    // ReuseAddress has to be set before Bind to take effect.
                    _socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    _socket.EnableBroadcast = true;
                    _socket.Client.Bind(new IPEndPoint(IPAddress.Any, AnnouncePort));
                    _cts = new CancellationTokenSource();
                    var token = _cts.Token;
                    // The receive loop and the timer capture this socket and token, so a later
                    // Stop/Start does not swap them under running callbacks.
                    var socket = _socket;
                    _ = Task.Run(() => ReceiveLoopAsync(socket, token));
                    _announceTimer = new Timer(_ => Announce(socket, token), null, TimeSpan.FromSeconds(2), AnnounceInterval);
                    IsRunning = true;
                    LastRuntimeError = null;
                }
                catch (Exception ex)
                {
                    // Uses the outer exception message, unlike LanProtection, which stores the
                    // base exception.
                    LastRuntimeError = ex.Message;
                    StopLocked();
                    try { EventLogger.Instance.Warning("LanPolicySync", "start failed: " + ex.Message); } catch { }
                }
            }
        }

        public void Stop()
        {
            lock (_lock) StopLocked();
        }

        /// <summary>
        /// Can be called repeatedly and on half-built state. Cancelling first and then closing the
        /// socket ends a pending ReceiveAsync, and the key is zeroed last. _peers and the receive
        /// counter survive a restart.
        /// </summary>
        private void StopLocked()
        {
            IsRunning = false;
            try { _cts?.Cancel(); } catch { }
            try { _announceTimer?.Dispose(); } catch { }
            try { _socket?.Close(); } catch { }
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            _announceTimer = null;
            _socket = null;
            if (_key != null) Array.Clear(_key, 0, _key.Length);
            _key = null;
        }

        /// <summary>
        /// Runs once; afterwards Start throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                StopLocked();
            }
        }

        /// <summary>
        /// Runs on a timer thread. Encode gives null after Stop has cleared the key, so late ticks
        /// send nothing. The target is the limited broadcast address, which does not cross routers.
        /// </summary>
        private void Announce(UdpClient socket, CancellationToken token)
        {
            if (token.IsCancellationRequested) return;
            try
            {
                byte[] datagram = Encode(BuildLocalAnnouncement());
                if (datagram == null) return;
                socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Broadcast, AnnouncePort));
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Each status probe is wrapped so a subsystem that is null or throws reports false.
        /// ProtectionCount counts the true flags among twelve, so it stays within the 0–12 range
        /// Decode accepts; with only RealTime and Firewall on it is 2.
        /// </summary>
        private static LanPolicyAnnouncement BuildLocalAnnouncement()
        {
            bool On(Func<bool> probe) { try { return probe(); } catch { return false; } }
            var a = new LanPolicyAnnouncement
            {
                DeviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? Environment.MachineName,
                DeviceName = Environment.MachineName,
                Timestamp = DateTime.UtcNow,
                RealTime = On(() => QuarivioEngine.RealTime?.IsRunning == true),
                Firewall = On(() => QuarivioEngine.Firewall?.IsEnabled == true),
                Lan = On(() => QuarivioEngine.Lan?.IsRunning == true),
                Honeypot = On(() => QuarivioEngine.Honeypot?.IsRunning == true),
                Behavior = On(() => QuarivioEngine.Behavior?.IsRunning == true),
                Execution = On(() => QuarivioEngine.Execution?.IsRunning == true),
                Usb = On(() => QuarivioEngine.UsbScanner?.IsRunning == true),
                Fileless = On(() => QuarivioEngine.FilelessDetector?.IsRunning == true),
                BootGuard = On(() => QuarivioEngine.BootGuard?.IsRunning == true),
                PatchGuard = On(() => QuarivioEngine.PatchGuard?.IsRunning == true),
                SelfHealing = On(() => QuarivioEngine.SelfHealing?.IsRunning == true),
                RansomCorrelator = On(() => QuarivioEngine.RansomCorrelator?.IsRunning == true),
            };
            a.ProtectionCount = new[] { a.RealTime, a.Firewall, a.Lan, a.Honeypot, a.Behavior, a.Execution,
                a.Usb, a.Fileless, a.BootGuard, a.PatchGuard, a.SelfHealing, a.RansomCorrelator }.Count(b => b);
            return a;
        }

        private async Task ReceiveLoopAsync(UdpClient socket, CancellationToken token)
        {
            string selfId = null;
            // Computed once for the whole loop. Own broadcasts that come back on this socket are
            // skipped by matching this DeviceId.
            try { selfId = QuarivioEngine.FleetIdentity?.DeviceId ?? Environment.MachineName; } catch { }
            while (!token.IsCancellationRequested)
            {
                UdpReceiveResult result;
                // Cancellation, socket disposal or a socket error each end the loop for good; only
                // Start creates a new one.
                try { result = await socket.ReceiveAsync(token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }

                LanPolicyAnnouncement announcement = Decode(result.Buffer);
                if (announcement == null ||
                    string.Equals(announcement.DeviceId, selfId, StringComparison.Ordinal))
                    continue;
                // Known senders always refresh. A new sender arriving at a full table triggers
                // eviction of stale entries; if the table is still full, the announcement is
                // dropped without counting or raising the event.
                if (_peers.Count >= MaxTrackedPeers && !_peers.ContainsKey(announcement.DeviceId))
                {
                    DateTime cutoff = DateTime.UtcNow - PeerLifetime;
                    foreach (var stale in _peers.Where(p => p.Value < cutoff).ToList()) _peers.TryRemove(stale.Key, out _);
                    if (_peers.Count >= MaxTrackedPeers) continue;
                }
                // The counter counts every accepted announcement, so one device broadcasting every
                // 30 seconds adds two per minute.
                _peers[announcement.DeviceId] = DateTime.UtcNow;
                Interlocked.Increment(ref _announcesReceived);
                // Handler exceptions are swallowed so one subscriber cannot end the loop; the
                // event is raised on the receive loop's thread.
                try { AnnouncementReceived?.Invoke(this, new LanPolicyEventArgs { Source = result.RemoteEndPoint?.Address, Announcement = announcement }); }
                catch { }
            }
        }

        /// <summary>
        /// Body layout: magic (4 bytes), version (1), DeviceId and DeviceName as BinaryWriter
        /// length-prefixed UTF-8 strings, timestamp as Int64, twelve flag bytes, count as Int32,
        /// then a 32-byte HMAC over the body. With one-character id and name the body is
        /// 4+1+2+2+8+12+4=33 bytes, 65 in all.
        /// </summary>
        private byte[] Encode(LanPolicyAnnouncement a)
        {
            byte[] key = _key;
            if (key == null) return null;
            using (var ms = new System.IO.MemoryStream())
            using (var w = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8))
            {
                w.Write(Magic);
                w.Write(WireVersion);
                w.Write(a.DeviceId ?? string.Empty);
                w.Write(a.DeviceName ?? string.Empty);
                // ToBinary keeps the DateTimeKind, and Decode converts to UTC before the skew
                // check.
                w.Write(a.Timestamp.ToBinary());
                // Flags sets the write order, which must match the read order in Decode.
                foreach (bool flag in Flags(a)) w.Write(flag);
                w.Write(a.ProtectionCount);
                byte[] body = ms.ToArray();
                using (var hmac = new System.Security.Cryptography.HMACSHA256(key))
                {
                    byte[] mac = hmac.ComputeHash(body);
                    byte[] datagram = new byte[body.Length + MacBytes];
                    Buffer.BlockCopy(body, 0, datagram, 0, body.Length);
                    Buffer.BlockCopy(mac, 0, datagram, body.Length, MacBytes);
                    return datagram;
                }
            }
        }

        /// <summary>
        /// Checks the size first; 37 bytes is the minimum (magic, version and MAC). It then checks
        /// the MAC and only parses on a match, then requires exact consumption, a non-blank id of
        /// at most 128 characters, a name of at most 256, a count of 0–12 and a timestamp within
        /// the skew. Any failure gives null.
        /// </summary>
        private LanPolicyAnnouncement Decode(byte[] datagram)
        {
            byte[] key = _key;
            if (key == null || datagram == null || datagram.Length < Magic.Length + 1 + MacBytes || datagram.Length > MaxDatagramBytes)
                return null;
            int bodyLength = datagram.Length - MacBytes;
            byte[] expected;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(key))
                expected = hmac.ComputeHash(datagram, 0, bodyLength);
            int diff = 0;
            // Compares all 32 bytes regardless of where they first differ.
            for (int i = 0; i < MacBytes; i++) diff |= expected[i] ^ datagram[bodyLength + i];
            if (diff != 0) return null;
            try
            {
                using (var r = new System.IO.BinaryReader(new System.IO.MemoryStream(datagram, 0, bodyLength, false), System.Text.Encoding.UTF8))
                {
                    // Checked after the MAC, so a key holder sending another wire version is
                    // dropped here.
                    if (!r.ReadBytes(Magic.Length).SequenceEqual(Magic) || r.ReadByte() != WireVersion) return null;
                    var a = new LanPolicyAnnouncement
                    {
                        DeviceId = r.ReadString(),
                        DeviceName = r.ReadString(),
                        Timestamp = DateTime.FromBinary(r.ReadInt64()),
                        RealTime = r.ReadBoolean(), Firewall = r.ReadBoolean(), Lan = r.ReadBoolean(),
                        Honeypot = r.ReadBoolean(), Behavior = r.ReadBoolean(), Execution = r.ReadBoolean(),
                        Usb = r.ReadBoolean(), Fileless = r.ReadBoolean(), BootGuard = r.ReadBoolean(),
                        PatchGuard = r.ReadBoolean(), SelfHealing = r.ReadBoolean(), RansomCorrelator = r.ReadBoolean(),
                        ProtectionCount = r.ReadInt32(),
                    };
                    DateTime now = DateTime.UtcNow;
                    // Requiring the stream end rejects trailing bytes, so sender and receiver
                    // layouts must match exactly.
                    if (r.BaseStream.Position != r.BaseStream.Length ||
                        string.IsNullOrWhiteSpace(a.DeviceId) || a.DeviceId.Length > 128 ||
                        (a.DeviceName?.Length ?? 0) > 256 ||
                        a.ProtectionCount < 0 || a.ProtectionCount > 12 ||
                        a.Timestamp.ToUniversalTime() < now - ClockSkew || a.Timestamp.ToUniversalTime() > now + ClockSkew)
                        return null;
                    return a;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ArgumentException || ex is FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the wire order of the twelve flags. Encode writes in this order and Decode's
        /// initializer reads in the same order; adding a flag means changing all three and the
        /// upper count bound of 12.
        /// </summary>
        private static IEnumerable<bool> Flags(LanPolicyAnnouncement a)
        {
            yield return a.RealTime; yield return a.Firewall; yield return a.Lan;
            yield return a.Honeypot; yield return a.Behavior; yield return a.Execution;
            yield return a.Usb; yield return a.Fileless; yield return a.BootGuard;
            yield return a.PatchGuard; yield return a.SelfHealing; yield return a.RansomCorrelator;
        }
    }
}
