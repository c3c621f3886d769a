using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// Watches the claimed default gateway's ARP entry and raises an alert when its MAC
    /// changes (rogue DHCP, ARP-spoof by another device on the LAN, or a silent router
    /// swap). Runs as a background loop while this device holds the LAN master lease.
    /// </summary>
    public sealed class RouterGuard : IDisposable
    {
        // Check every 30s. Any faster just produces ARP noise, any slower misses the
        // window on a short-lived spoof.
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Guards the pending alert, which the check loop writes and the heartbeat path drains from
        /// another thread.
        /// </summary>
        private readonly object _alertLock = new object();
        private CancellationTokenSource _cts;
        private Task _loop;
        private int _started;
        /// <summary>
        /// Holds only the latest reason; a newer change overwrites an alert that has not yet been
        /// consumed.
        /// </summary>
        private string _pendingAlert;

        public event EventHandler<RouterAlertEventArgs> AlertRaised;

        public string GatewayIp        { get; }
        public string OriginalRouterMac { get; }
        public string SubnetPrefix     { get; }
        public string LastSeenMac      { get; private set; }
        public int CheckCount          { get; private set; }
        public int FlapCount           { get; private set; }

        public RouterGuard(string gatewayIp, string routerMac, string subnetPrefix)
        {
            GatewayIp = gatewayIp ?? string.Empty;
            // Normalizing here keeps comparisons against ResolveMac output consistent, since
            // dashes become colons and case is lowered.
            OriginalRouterMac = NormalizeMac(routerMac);
            LastSeenMac = OriginalRouterMac;
            SubnetPrefix = subnetPrefix ?? string.Empty;
        }

        public void Start()
        {
            if (Interlocked.CompareExchange(ref _started, 1, 0) == 1) return;
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => RunLoopAsync(_cts.Token));
            try { EventLogger.Instance.Info("RouterGuard", "Started watching gateway " + GatewayIp + " (mac=" + OriginalRouterMac + ", subnet=" + SubnetPrefix + ")"); } catch { }
        }

        public void Stop()
        {
            // Only the token is cancelled; the loop exits on its next delay, and a stopped guard
            // cannot be started again because the started flag is not reused.
            if (Interlocked.Exchange(ref _started, 0) == 0) return;
            try { _cts?.Cancel(); } catch { }
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// Drain the pending alert (if any) so the heartbeat loop can ship it once.
        /// Returns null when nothing is pending.
        /// </summary>
        public string ConsumeLastAlert()
        {
            lock (_alertLock)
            {
                string a = _pendingAlert;
                _pendingAlert = null;
                return a;
            }
        }

        private async Task RunLoopAsync(CancellationToken ct)
        {
            // Small initial delay before the first check.
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); } catch { return; }
            while (!ct.IsCancellationRequested)
            {
                try { CheckOnce(); } catch (Exception ex) { try { EventLogger.Instance.Warning("RouterGuard", "check error: " + ex.Message); } catch { } }
                try { await Task.Delay(CheckInterval, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }

        private void CheckOnce()
        {
            CheckCount++;

            IPAddress gw;
            // An unparsable gateway string makes every check a no-op apart from the counter.
            if (!IPAddress.TryParse(GatewayIp, out gw)) return;

            string mac = LanMasterService.ResolveMac(gw);
            // A failed ARP lookup is treated as "no observation", not as a change, so it never
            // raises an alert.
            if (string.IsNullOrEmpty(mac)) return;

            mac = NormalizeMac(mac);
            // With no address captured at claim time, there is no baseline to compare against, so
            // no change is ever reported.
            if (string.IsNullOrEmpty(OriginalRouterMac) || OriginalRouterMac == "00:00:00:00:00:00")
            {
                // No MAC was captured at claim time; just track the latest observation.
                LastSeenMac = mac;
                return;
            }

            // Only a change relative to the last observation counts; staying on a new address
            // alerts once, not every 30 seconds.
            if (string.Equals(mac, LastSeenMac, StringComparison.OrdinalIgnoreCase))
                return;

            FlapCount++;
            // A change away from the claimed address is reported as a change; a return to it is
            // reported as a flap back.
            bool fromClaimed = !string.Equals(mac, OriginalRouterMac, StringComparison.OrdinalIgnoreCase);
            string reason = fromClaimed
                ? $"Gateway MAC changed: claimed={OriginalRouterMac} observed={mac} on {SubnetPrefix}"
                : $"Gateway MAC flapped back to original ({mac}) from {LastSeenMac}";

            LastSeenMac = mac;
            lock (_alertLock) { _pendingAlert = reason; }

            try { EventLogger.Instance.Warning("RouterGuard", reason); } catch { }
            try { AlertRaised?.Invoke(this, new RouterAlertEventArgs { Reason = reason, ObservedMac = mac, OriginalMac = OriginalRouterMac, GatewayIp = GatewayIp }); } catch { }
        }

        private static string NormalizeMac(string mac)
        {
            if (string.IsNullOrEmpty(mac)) return string.Empty;
            return mac.Replace("-", ":").ToLowerInvariant().Trim();
        }
    }

    public class RouterAlertEventArgs : EventArgs
    {
        public string Reason;
        public string ObservedMac;
        public string OriginalMac;
        public string GatewayIp;
    }
}
