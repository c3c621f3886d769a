/*
 * Keeps one device per local network in the master role by polling a license server on a
 * background loop, and mirrors the outcome into local settings. Each tick, DetectLanIdentity picks
 * an active IPv4 interface with a gateway, resolves the gateway MAC through ResolveMac, and hashes
 * that MAC with the subnet prefix into a subnet id. TickOnceAsync then queries the server. If
 * another device holds the slot, this device stands down; otherwise it claims or renews the slot
 * and sends a heartbeat carrying any alert drained from the RouterGuard. Role changes go through
 * TransitionToMasterAsync and TransitionToSlaveAsync, which update IsMaster and settings, start or
 * stop the guard, and raise MasterStateChanged.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// Runs the LAN-master election protocol on a background loop.
    ///
    /// Lifecycle:
    ///   1. Every <see cref="ReclaimInterval"/>, detect the active LAN identity
    ///      (gateway IP + router MAC + subnet) and ask the license server who owns the
    ///      master slot.
    ///   2. If no other device holds the slot, call the server's claim endpoint.
    ///      Otherwise stand down and become a slave.
    ///   3. While master, send a heartbeat that piggybacks any fresh router-MAC alert from
    ///      <see cref="RouterGuard"/>, and let the guard run with this service's
    ///      subnet/gateway/router identity.
    ///
    /// Election state lives server-side; the local role is mirrored into QuarivioSettings.
    /// </summary>
    public sealed class LanMasterService : IDisposable
    {
        /// <summary>
        /// Delay between ticks once the loop is running.
        /// </summary>
        private static readonly TimeSpan ReclaimInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Wait before the very first tick, so the first check happens about 20 seconds after Start
        /// rather than immediately.
        /// </summary>
        private static readonly TimeSpan FirstTick = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Created anew by each Start; cancelling it makes either delay in RunLoopAsync throw,
        /// which ends the loop.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _loop;
        /// <summary>
        /// Guard owned by this service while master; Stop and TransitionToSlaveAsync stop it and
        /// clear the reference.
        /// </summary>
        private RouterGuard _router;
        /// <summary>
        /// 0 when stopped, 1 when started; swapped atomically so repeated Start or Stop calls do
        /// nothing.
        /// </summary>
        private int _running;
        /// <summary>
        /// Static so the SendARP failure warning is logged at most once per process, across every
        /// ResolveMac caller including RouterGuard.
        /// </summary>
        private static int _sendArpWarned;

        /// <summary>
        /// Set by EnsureStarted and cleared by Stop only when the object being stopped is the
        /// current instance.
        /// </summary>
        public static LanMasterService Instance { get; private set; }

        /// <summary>
        /// Raised after both kinds of role change; exceptions thrown by subscribers are swallowed.
        /// </summary>
        public event EventHandler MasterStateChanged;

        // Cached identity from the most recent tick (not necessarily trusted - these get
        // overwritten on every loop).
        public string CurrentSubnetId { get; private set; } = string.Empty;
        public string CurrentSubnetPrefix { get; private set; } = string.Empty;
        public string CurrentGatewayIp { get; private set; } = string.Empty;
        public string CurrentRouterMac { get; private set; } = string.Empty;
        /// <summary>
        /// Holds either the device id the server reported or this device's own id after a granted
        /// claim; it is left untouched when no LAN is found.
        /// </summary>
        public string CurrentMasterDeviceId { get; private set; } = string.Empty;
        public string CurrentMasterMachine { get; private set; } = string.Empty;
        public bool IsMaster { get; private set; }
        /// <summary>
        /// Stamped at the start of every TickOnceAsync call, even when the tick then returns early
        /// for lack of a key, a LAN or a server answer.
        /// </summary>
        public DateTime LastTickAt { get; private set; } = DateTime.MinValue;

        public static void EnsureStarted()
        {
            // After Stop clears Instance, the next call builds and starts a fresh service.
            if (Instance != null) return;
            Instance = new LanMasterService();
            Instance.Start();
        }

        public void Start()
        {
            // CompareExchange returns the previous value, so only the call that moves _running
            // from 0 to 1 creates the token source and loop.
            if (Interlocked.CompareExchange(ref _running, 1, 0) == 1) return;
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => RunLoopAsync(_cts.Token));
            try { EventLogger.Instance.Info("LanMaster", "service started"); } catch { }
        }

        public void Stop()
        {
            // Only the call that moves _running from 1 to 0 goes on to cancel the loop and stop
            // the guard.
            if (Interlocked.Exchange(ref _running, 0) == 0) return;
            try { _cts?.Cancel(); } catch { }
            try { _router?.Stop(); } catch { }
            _router = null;
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        public void Dispose() => Stop();

        private async Task RunLoopAsync(CancellationToken ct)
        {
            // A cancelled delay throws and the catch returns, so stopping during the first 20
            // seconds ends the loop without any tick.
            try { await Task.Delay(FirstTick, ct).ConfigureAwait(false); } catch { return; }
            while (!ct.IsCancellationRequested)
            {
                // A failed tick is logged and the loop carries on; only cancellation of the
                // following delay breaks out.
                try { await TickOnceAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) { try { EventLogger.Instance.Warning("LanMaster", "tick error: " + ex.Message); } catch { } }
                try { await Task.Delay(ReclaimInterval, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }

        public async Task TickOnceAsync(CancellationToken ct = default(CancellationToken))
        {
            LastTickAt = DateTime.UtcNow;

            string key = QuarivioSettings.Current?.LicenseKey ?? "";
            string deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
            // Without both a license key and a fleet device id nothing can be asked of the server,
            // so the tick changes no state.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(deviceId)) return;

            var net = DetectLanIdentity();
            if (net == null || string.IsNullOrEmpty(net.SubnetId))
            {
                // No usable LAN right now (Wi-Fi off, VPN only, etc). Make sure we're slave.
                if (IsMaster) await TransitionToSlaveAsync("no usable gateway").ConfigureAwait(false);
                return;
            }

            // The cached identity is updated before any server call, so it reflects the current
            // LAN even if the server is unreachable later in this tick.
            CurrentSubnetId = net.SubnetId;
            CurrentSubnetPrefix = net.SubnetPrefix;
            CurrentGatewayIp = net.GatewayIp;
            CurrentRouterMac = net.RouterMac;

            var client = new LicenseClient();
            // When the lookup fails, an empty hardware id is still sent.
            string hwid = TryGetHwid();
            string machine = Environment.MachineName ?? "";

            // 1. Ask who's master for this subnet.
            LicenseClient.LanMasterInfo existing = await client.LanMasterQueryAsync(
                key, deviceId, net.SubnetId, hwid, ct).ConfigureAwait(false);
            if (existing == null) return; // network issue, keep last known state

            // 2. Who holds the slot? If someone else is master of this subnet, stay slave.
            if (existing.HasMaster && !string.IsNullOrEmpty(existing.MasterDeviceId) &&
                !string.Equals(existing.MasterDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                // Device ids compare case-insensitively. When the server names this device as
                // master, control falls through to the claim step, which then acts as a renewal.
                CurrentMasterDeviceId = existing.MasterDeviceId;
                CurrentMasterMachine = existing.MasterMachine ?? "";
                if (IsMaster) await TransitionToSlaveAsync("another device holds master").ConfigureAwait(false);
                return;
            }

            // 3. Attempt claim/renewal. If server says we can't have it, fold back to slave and
            //    stop asserting anything local.
            var claim = await client.LanMasterClaimAsync(key, deviceId, hwid, net.SubnetId,
                net.SubnetPrefix, net.RouterMac, net.GatewayIp, machine, ct).ConfigureAwait(false);
            // A missing reply and a denial are both treated as losing the slot; the server's named
            // master is recorded only when the reply carries one.
            if (claim == null || !claim.Granted)
            {
                if (claim != null && !string.IsNullOrEmpty(claim.MasterDeviceId))
                {
                    CurrentMasterDeviceId = claim.MasterDeviceId;
                    CurrentMasterMachine = claim.MasterMachine ?? "";
                }
                // The logged stand-down reason is the server's reason, or a fixed text when there
                // was no reply.
                if (IsMaster) await TransitionToSlaveAsync(claim?.Reason ?? "claim denied").ConfigureAwait(false);
                return;
            }

            CurrentMasterDeviceId = deviceId;
            CurrentMasterMachine = machine;

            // 4. We hold the lease. Start or keep the RouterGuard.
            if (!IsMaster)
                await TransitionToMasterAsync(net).ConfigureAwait(false);

            // 5. Heartbeat, passing any pending RouterGuard alert upstream.
            string alertToShip = _router?.ConsumeLastAlert();
            // ConsumeLastAlert on the line above empties the guard's pending alert, so the next
            // tick will not resend it; with no guard running, null is sent.
            await client.LanMasterHeartbeatAsync(key, deviceId, net.SubnetId, net.RouterMac,
                alertToShip, ct).ConfigureAwait(false);
        }

        private async Task TransitionToMasterAsync(LanIdentity net)
        {
            IsMaster = true;
            // The claimed subnet and the gateway MAC seen at claim time are saved together with
            // the role flag.
            QuarivioSettings.Update(s =>
            {
                s.IsLanMaster = true;
                s.LanSubnetId = net.SubnetId;
                s.LanSubnetPrefix = net.SubnetPrefix;
                s.LanGatewayIp = net.GatewayIp;
                s.LanGatewayMacAtClaim = net.RouterMac;
                // Seconds since the Unix epoch, with the fraction dropped by the cast to long.
                s.LanMasterClaimedAtUnix = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            });

            try { EventLogger.Instance.Info("LanMaster", $"Became LAN master for subnet {net.SubnetPrefix} gw={net.GatewayIp} mac={net.RouterMac}"); } catch { }

            try
            {
                // Any earlier guard is stopped before being replaced, so its loop is cancelled
                // before a new one begins.
                _router?.Stop();
                // With the setting off, the master role is still taken but no gateway watching
                // runs.
                if (QuarivioSettings.Current.RouterGuardEnabled)
                {
                    _router = new RouterGuard(net.GatewayIp, net.RouterMac, net.SubnetPrefix);
                    _router.Start();
                }
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("LanMaster", "RouterGuard start failed: " + ex.Message); } catch { }
            }

            try { MasterStateChanged?.Invoke(this, EventArgs.Empty); } catch { }
            // Neither transition does real asynchronous work; this await only completes the async
            // method.
            await Task.CompletedTask;
        }

        private async Task TransitionToSlaveAsync(string reason)
        {
            // Only the role flag is cleared in settings; the subnet and gateway values saved at
            // claim time stay as they were.
            IsMaster = false;
            QuarivioSettings.Update(s =>
            {
                s.IsLanMaster = false;
            });

            try { EventLogger.Instance.Info("LanMaster", "Stood down from master role: " + reason); } catch { }

            try { _router?.Stop(); } catch { }
            _router = null;

            try { MasterStateChanged?.Invoke(this, EventArgs.Empty); } catch { }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Result of one detection pass; SubnetId is the subnet key TickOnceAsync sends in the
        /// query, claim and heartbeat calls.
        /// </summary>
        public class LanIdentity
        {
            public string GatewayIp;
            public string RouterMac;
            public string SubnetPrefix; // "a.b.c.d/NN"
            public string SubnetId;     // sha256 hex, 24 chars
        }

        /// <summary>
        /// Discover the active default route's gateway IP and the interface's subnet, then
        /// resolve the gateway's MAC via ARP. Returns null when no default route is up.
        /// </summary>
        public static LanIdentity DetectLanIdentity()
        {
            try
            {
                NetworkInterface activeNic = null;
                IPAddress gw = null;
                IPAddress localIp = null;
                IPAddress mask = null;

                // The first interface that passes every filter is used and the rest are never
                // inspected, so when several qualify, enumeration order decides.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    IPInterfaceProperties props = nic.GetIPProperties();
                    if (props == null) continue;

                    var gateway = props.GatewayAddresses?.FirstOrDefault(
                        g => g != null && g.Address != null
                             && g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                             && !g.Address.Equals(IPAddress.Any));
                    if (gateway == null) continue;

                    // The interface also needs an IPv4 address with a non-zero mask, because the
                    // network address and prefix length are derived from it.
                    var unicast = props.UnicastAddresses?.FirstOrDefault(
                        u => u != null && u.Address != null
                             && u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                             && u.IPv4Mask != null && !u.IPv4Mask.Equals(IPAddress.Any));
                    if (unicast == null) continue;

                    activeNic = nic;
                    gw = gateway.Address;
                    localIp = unicast.Address;
                    mask = unicast.IPv4Mask;
                    break;
                }

                if (activeNic == null || gw == null || localIp == null || mask == null)
                    return null;

                string gatewayIp = gw.ToString();
                // When ARP fails, an all-zero placeholder MAC lets a SubnetId still be built;
                // RouterGuard treats that value as no MAC captured.
                string mac = ResolveMac(gw);
                if (string.IsNullOrEmpty(mac))
                    mac = "00:00:00:00:00:00";

                // Network address derived from the actual interface mask.
                byte[] ipBytes = localIp.GetAddressBytes();
                byte[] maskBytes = mask.GetAddressBytes();
                var netBytes = new byte[4];
                for (int i = 0; i < 4; i++) netBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);

                // Prefix length from the mask bits.
                int prefixLen = 0;
                foreach (byte b in maskBytes)
                    for (int i = 7; i >= 0; i--)
                        if ((b >> i & 1) != 0) prefixLen++;
                string netPrefix = string.Join(".", netBytes.Select(b => b.ToString())) + "/" + prefixLen;

                // subnet_id = sha256("DXLAN|" + normalized_router_mac + "|" + subnet_prefix)[:24]
                string normMac = (mac ?? "").Replace(":", "").Replace("-", "").ToUpperInvariant();
                using (var sha = SHA256.Create())
                {
                    byte[] b = Encoding.UTF8.GetBytes("DXLAN|" + normMac + "|" + netPrefix);
                    // Only the first 12 hash bytes are kept, giving 24 lower-case hex characters.
                    string hex = BitConverter.ToString(sha.ComputeHash(b), 0, 12).Replace("-", "").ToLowerInvariant();
                    return new LanIdentity
                    {
                        GatewayIp = gatewayIp,
                        RouterMac = string.IsNullOrEmpty(mac) ? "" : mac.ToLowerInvariant(),
                        SubnetPrefix = netPrefix,
                        SubnetId = hex,
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception during detection is logged and yields null, which TickOnceAsync
                // treats as no usable LAN.
                try { EventLogger.Instance.Warning("LanMaster", "DetectLanIdentity error: " + ex.Message); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Resolve an IPv4 address to a MAC via SendARP (iphlpapi.dll). Returns null on
        /// failure; the first failure is logged once.
        /// </summary>
        public static string ResolveMac(IPAddress ip)
        {
            try
            {
                // Null or non-IPv4 input returns null without calling SendARP or logging.
                if (ip == null || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    return null;

                byte[] bytes = ip.GetAddressBytes();
                int destAsInt = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);

                byte[] mac = new byte[6];
                uint macLen = 6;
                // A nonzero return code, or fewer than six bytes written, counts as failure.
                int rc = SendARP((uint)destAsInt, 0, mac, ref macLen);
                if (rc != 0 || macLen < 6)
                {
                    if (Interlocked.Exchange(ref _sendArpWarned, 1) == 0)
                    {
                        try
                        {
                            EventLogger.Instance.Warning("RouterGuard", "SendARP failed for " + ip?.ToString() + " (rc=" + rc + " len=" + macLen
                                + "). Gateway-MAC monitoring is degraded - run Quarivio as administrator for full router protection.");
                        }
                        catch { }
                    }
                    return null;
                }

                // Six two-digit lower-case hex pairs joined by colons, such as aa:bb:cc:dd:ee:ff.
                return string.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}",
                    mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
            }
            catch (Exception ex)
            {
                // Shares the once-only flag with the failure branch above, so only the first
                // failure of either kind is logged.
                if (Interlocked.Exchange(ref _sendArpWarned, 1) == 0)
                {
                    try { EventLogger.Instance.Warning("RouterGuard", "SendARP threw " + ex.GetType().Name + ": " + ex.Message + " - gateway-MAC monitoring degraded."); } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Native IP helper call from the Windows iphlpapi library, used only by ResolveMac.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint physicalAddrLen);

        private static string TryGetHwid()
        {
            // Any failure yields an empty string instead of aborting the tick.
            try { return new AdminAuthenticator().GetLocalHardwareIdentity()?.HardwareId ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
