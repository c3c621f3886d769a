using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Quarivio.Core.Logging;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// ARP spoofing / MAC-flapping detector. Windows already keeps a live ARP table in kernel
    /// memory (GetIpNetTable from iphlpapi) - this class polls it every few
    /// seconds, compares it against a per-IP history, and reacts to the two network-layer attack
    /// patterns the other detectors cannot see:
    /// <list type="bullet">
    ///   <item><description><b>Gateway MAC change.</b> The default gateway's L2 address changed
    ///   since the last poll. A real router replaces its interface MAC only at a reinstall,
    ///   so the overwhelmingly common cause here is a LAN host announcing itself as the
    ///   gateway with a forged gratuitous ARP - one side of every classic MITM. The alert is
    ///   logged and handed to the engine's LAN guard.</description></item>
    ///   <item><description><b>MAC flap / gateway impersonation.</b> One host changing its MAC
    ///   repeatedly within a short window, or a gateway IP and another IP reporting the same
    ///   MAC in one snapshot.</description></item>
    /// </list>
    /// Same-host MAC changes that look like normal churn (adapter MAC randomization, VPN tunnels,
    /// DHCP renewals onto a different physical adapter) are gated on a sliding count+window so
    /// one-off changes are not noise while rapid flapping still escalates.
    /// </summary>
    public class ArpWatch
    {
        /// <summary>
        /// Payload of AlertRaised. OldMac is left null for GatewayImpersonation, which comes from a
        /// single snapshot, so readers must allow for a missing old address.
        /// </summary>
        public class ArpWatchAlert : EventArgs
        {
            public ArpWatchAlertKind Kind;
            public string Ip;
            public string OldMac;
            public string NewMac;
            public bool IsGateway;
            public string Description;
            public DateTime TimestampUtc;
        }

        public enum ArpWatchAlertKind
        {
            GatewayMacChange,
            MacFlapping,
            GatewayImpersonation,
            MacChange
        }

        /// <summary>
        /// Per-IP state. CurrentMac is null only until the first watchable sighting, and that first
        /// sighting never raises an alert.
        /// </summary>
        private sealed class HostHistory
        {
            public string CurrentMac;
            /// <summary>
            /// Holds only MAC changes, never sightings. Entries older than FlapWindow are pruned at
            /// each change, so the count measures changes inside the window.
            /// </summary>
            public readonly List<DateTime> ChangeTimesUtc = new List<DateTime>();
        }

        public event EventHandler<ArpWatchAlert> AlertRaised;

        public bool IsRunning => _timer != null;
        public long SnapshotsProcessed => Interlocked.Read(ref _snapshotsProcessed);
        public long AlertsRaised => Interlocked.Read(ref _alertsRaised);

        /// <summary>How many distinct MAC changes for one host escalate a normal change to MacFlapping.</summary>
        public int FlapThreshold { get; set; } = 3;
        /// <summary>Sliding window used to count host MAC changes.</summary>
        public TimeSpan FlapWindow { get; set; } = TimeSpan.FromMinutes(10);
        /// <summary>ARP-table poll cadence.</summary>
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// dwType value for an invalid row. These rows are skipped so stale or half-filled entries
        /// are never compared.
        /// </summary>
        private const int ArpTypeInvalid = 2;

        private readonly ConcurrentDictionary<string, HostHistory> _hosts =
            new ConcurrentDictionary<string, HostHistory>();
        private readonly List<ArpWatchAlert> _recentAlerts = new List<ArpWatchAlert>();
        private readonly object _alertLock = new object();

        private Timer _timer;
        private HashSet<string> _gatewayIps = new HashSet<string>(StringComparer.Ordinal);
        private DateTime _gatewaysRefreshedUtc = DateTime.MinValue;
        private long _snapshotsProcessed;
        private long _alertsRaised;

        /// <summary>
        /// Field order and the fixed 8-byte address array must match the native row layout, because
        /// rows are read by stepping SizeOf(MIB_IPNETROW) bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            public int dwIndex;
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] bPhysAddr;
            public int dwAddr;
            public int dwType;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Calling Start again while running does nothing. Gateways are loaded before the first
        /// poll, which fires after 3 seconds, so even the first snapshot can tell a gateway from a
        /// plain host. PollInterval is read only here, so changing it later has no effect until
        /// Stop and Start.
        /// </summary>
        public void Start()
        {
            if (_timer != null) return;
            RefreshGateways();
            _timer = new Timer(_ =>
            {
                // Exceptions are swallowed so that one failed poll cannot end the timer callback
                // chain. The next tick simply tries again.
                try { PollOnce(); }
                catch { }
            }, null, TimeSpan.FromSeconds(3), PollInterval);
        }

        public void Stop()
        {
            try { _timer?.Dispose(); }
            catch { }
            _timer = null;
        }

        public IReadOnlyList<ArpWatchAlert> RecentAlerts
        {
            get { lock (_alertLock) return _recentAlerts.ToArray(); }
        }

        /// <summary>Test hook: seeds the gateway-IP set without touching real network interfaces.</summary>
        public void SetGatewaysForTest(params string[] ips)
        {
            // A null ips array yields an empty gateway set. The refresh time is set to now so
            // PollOnce does not replace the seeded set for about 5 minutes.
            _gatewayIps = new HashSet<string>(ips ?? new string[0], StringComparer.Ordinal);
            _gatewaysRefreshedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Builds a fresh set and swaps the whole reference in one step, so ProcessSnapshot never
        /// sees a half-built set. If anything fails, the previous set and refresh time are kept.
        /// Only IPv4 gateways are kept, because the ARP table holds IPv4 only.
        /// </summary>
        private void RefreshGateways()
        {
            try
            {
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var gwInfo in ni.GetIPProperties().GatewayAddresses)
                    {
                        if (gwInfo?.Address != null && gwInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                            set.Add(gwInfo.Address.ToString());
                    }
                }
                _gatewayIps = set;
                _gatewaysRefreshedUtc = DateTime.UtcNow;
            }
            catch { }
        }

        private void PollOnce()
        {
            // Gateways can change (Wi-Fi reconnect, DHCP renewal) - refresh every ~5 min.
            if ((DateTime.UtcNow - _gatewaysRefreshedUtc).TotalMinutes > 5)
                RefreshGateways();

            var entries = ReadOsArpTable();
            // An empty table also comes back when the read fails. Returning early keeps such a
            // poll from counting as a processed snapshot.
            if (entries.Count == 0) return;

            var alerts = ProcessSnapshot(entries, DateTime.UtcNow);
            foreach (var alert in alerts)
                React(alert);
        }

        /// <summary>
        /// Core logic, exposed for tests: compares this snapshot against each host's recorded
        /// history and returns the alerts it produced. The <see cref="ArpWatchAlert.TimestampUtc"/>
        /// uses <paramref name="nowUtc"/> - supplied by the caller - so unit tests can construct
        /// a timeline across a simulated clock without sleeping.
        /// </summary>
        public List<ArpWatchAlert> ProcessSnapshot(IReadOnlyList<ArpSnapshotEntry> entries, DateTime nowUtc)
        {
            var alerts = new List<ArpWatchAlert>();
            if (entries == null) return alerts;
            Interlocked.Increment(ref _snapshotsProcessed);

            // MAC -> set of IPs seen in THIS snapshot, for simultaneous-impersonation detection.
            var macToIps = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                if (!IsWatchableEntry(entry.Ip, entry.Mac)) continue;
                var mac = entry.Mac.ToUpperInvariant();

                List<string> ipsForMac;
                if (!macToIps.TryGetValue(mac, out ipsForMac))
                    macToIps[mac] = ipsForMac = new List<string>();
                ipsForMac.Add(entry.Ip);

                // Only IPs that pass IsWatchableEntry are tracked. Entries are never removed, so
                // the dictionary grows with every distinct IP ever seen.
                var history = _hosts.GetOrAdd(entry.Ip, _ => new HostHistory());
                if (history.CurrentMac == null)
                {
                    history.CurrentMac = mac;
                    continue;
                }
                // An unchanged MAC adds nothing to the history, so a stable host never moves
                // toward FlapThreshold.
                if (string.Equals(history.CurrentMac, mac, StringComparison.OrdinalIgnoreCase))
                    continue;

                var oldMac = history.CurrentMac;
                history.CurrentMac = mac;
                history.ChangeTimesUtc.Add(nowUtc);

                // Drop changes that have aged out of the window.
                history.ChangeTimesUtc.RemoveAll(t => t < nowUtc - FlapWindow);

                // Gateway IPs are checked first, so a gateway change is always GatewayMacChange,
                // never MacFlapping. The gateway's ChangeTimesUtc still grows, but for gateways it
                // is never used to pick the alert kind.
                if (_gatewayIps.Contains(entry.Ip))
                {
                    alerts.Add(new ArpWatchAlert
                    {
                        Kind = ArpWatchAlertKind.GatewayMacChange,
                        Ip = entry.Ip,
                        OldMac = oldMac,
                        NewMac = mac,
                        IsGateway = true,
                        TimestampUtc = nowUtc,
                        Description = "Gateway " + entry.Ip + " changed MAC " + oldMac + " -> " + mac +
                                      " (classic ARP-poisoning MITM footprint)"
                    });
                }
                else if (history.ChangeTimesUtc.Count >= FlapThreshold)
                {
                    alerts.Add(new ArpWatchAlert
                    {
                        Kind = ArpWatchAlertKind.MacFlapping,
                        Ip = entry.Ip,
                        OldMac = oldMac,
                        NewMac = mac,
                        TimestampUtc = nowUtc,
                        Description = "Host " + entry.Ip + " changed MAC " + history.ChangeTimesUtc.Count +
                                      " times in " + (int)FlapWindow.TotalMinutes + " min (" + oldMac + " -> " + mac + ")"
                    });
                }
                else
                {
                    alerts.Add(new ArpWatchAlert
                    {
                        Kind = ArpWatchAlertKind.MacChange,
                        Ip = entry.Ip,
                        OldMac = oldMac,
                        NewMac = mac,
                        TimestampUtc = nowUtc,
                        Description = "Host " + entry.Ip + " changed MAC " + oldMac + " -> " + mac
                    });
                }
            }

            // A gateway IP and at least one non-gateway IP reporting the exact same MAC
            // in this snapshot: another host is answering for the gateway.
            foreach (var kvp in macToIps)
            {
                // Needs at least two IPs sharing one MAC. A MAC held by gateways only, such as one
                // router serving several gateway IPs, never raises this alert.
                if (kvp.Value.Count < 2) continue;
                var gatewaysHere = kvp.Value.Where(ip => _gatewayIps.Contains(ip)).ToList();
                if (gatewaysHere.Count == 0) continue;
                if (gatewaysHere.Count != kvp.Value.Count)
                {
                    alerts.Add(new ArpWatchAlert
                    {
                        Kind = ArpWatchAlertKind.GatewayImpersonation,
                        Ip = kvp.Value.First(ip => !_gatewayIps.Contains(ip)),
                        NewMac = kvp.Key,
                        IsGateway = true,
                        TimestampUtc = nowUtc,
                        Description = "MAC " + kvp.Key + " claims the gateway (" + string.Join(", ", gatewaysHere) +
                                      ") and " + string.Join(", ", kvp.Value.Where(ip => !_gatewayIps.Contains(ip))) +
                                      " at the same time - ARP MITM in progress"
                    });
                }
            }

            // Alerts are kept in the recent list even when the caller is a test that never calls
            // React.
            foreach (var a in alerts) RecordAlert(a);
            return alerts;
        }

        /// <summary>
        /// Rejects the ARP-table entries that produce nothing but noise: multicast/broadcast
        /// addresses, link-local, loopback, all-zero/broadcast MACs, multicast MACs (01:00:5E:...).
        /// </summary>
        public static bool IsWatchableEntry(string ip, string mac)
        {
            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(mac)) return false;
            IPAddress addr;
            if (!IPAddress.TryParse(ip, out addr)) return false;
            if (addr.AddressFamily != AddressFamily.InterNetwork) return false;
            var bytes = addr.GetAddressBytes();
            if (bytes[0] >= 224) return false;                      // multicast / reserved
            if (bytes[0] == 169 && bytes[1] == 254) return false;   // link-local (APIPA)
            if (bytes[0] == 127) return false;                      // loopback
            if (bytes[0] == 255 || bytes[0] == 0) return false;

            // Accepts both "-" and ":" separators. ReadOsArpTable already produces ":", and
            // ProcessSnapshot upper-cases the MAC separately from this check.
            var normalized = mac.Replace("-", ":").ToUpperInvariant();
            if (normalized == "00:00:00:00:00:00" || normalized == "FF:FF:FF:FF:FF:FF") return false;
            // Prefix 01:00:5E is the IPv4 multicast MAC range.
            if (normalized.StartsWith("01:00:5E")) return false;     // IPv4 multicast MAC range
            return true;
        }

        private void React(ArpWatchAlert alert)
        {
            Interlocked.Increment(ref _alertsRaised);
            try
            {
                // Only these three kinds are logged as warnings. A plain MacChange is logged as
                // info and is not passed to the LAN guard.
                if (alert.Kind == ArpWatchAlertKind.GatewayMacChange ||
                    alert.Kind == ArpWatchAlertKind.GatewayImpersonation ||
                    alert.Kind == ArpWatchAlertKind.MacFlapping)
                {
                    try { EventLogger.Instance.Warning("ArpWatch", alert.Description); } catch { }
                    if (alert.IsGateway)
                    {
                        // Only alerts with IsGateway reach the LAN guard. MacFlapping never sets
                        // it, so flapping is only logged. "?" stands in for a null OldMac, which
                        // is always the case for GatewayImpersonation.
                        try { QuarivioEngine.LanGuard?.NoteArpSpoofAlert(alert.Ip, alert.OldMac ?? "?", alert.NewMac ?? "?"); } catch { }
                    }
                }
                else
                {
                    try { EventLogger.Instance.Info("ArpWatch", alert.Description); } catch { }
                }
            }
            catch { }
            // Raised even when logging fails, and subscriber exceptions are swallowed so that one
            // handler cannot stop the rest of this poll's alerts.
            try { AlertRaised?.Invoke(this, alert); }
            catch { }
        }

        private void RecordAlert(ArpWatchAlert alert)
        {
            lock (_alertLock)
            {
                _recentAlerts.Add(alert);
                // Caps the list at 500 by dropping the oldest entry. Each add removes at most one,
                // so the cap holds because it is checked on every add.
                if (_recentAlerts.Count > 500) _recentAlerts.RemoveAt(0);
            }
        }

        public struct ArpSnapshotEntry
        {
            public string Ip;
            public string Mac;
        }

        private static List<ArpSnapshotEntry> ReadOsArpTable()
        {
            var list = new List<ArpSnapshotEntry>();
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int size = 0;
                // The first call with a null buffer only reports the size needed. Its return code
                // is ignored, and the size alone decides whether to go on.
                GetIpNetTable(IntPtr.Zero, ref size, true);
                if (size <= 0) return list;

                buffer = Marshal.AllocHGlobal(size);
                if (GetIpNetTable(buffer, ref size, true) != 0)
                    return list;

                // The table starts with a 4-byte row count, and the rows follow directly after it.
                int count = Marshal.ReadInt32(buffer);
                IntPtr rowPtr = IntPtr.Add(buffer, 4);
                int rowSize = Marshal.SizeOf(typeof(MIB_IPNETROW));

                for (int i = 0; i < count; i++)
                {
                    var row = (MIB_IPNETROW)Marshal.PtrToStructure(
                        IntPtr.Add(rowPtr, i * rowSize), typeof(MIB_IPNETROW));
                    if (row.dwType == ArpTypeInvalid || row.dwPhysAddrLen != 6) continue;

                    var ipBytes = BitConverter.GetBytes(row.dwAddr);
                    string ip = $"{ipBytes[0]}.{ipBytes[1]}.{ipBytes[2]}.{ipBytes[3]}";
                    string mac = $"{row.bPhysAddr[0]:X2}:{row.bPhysAddr[1]:X2}:{row.bPhysAddr[2]:X2}:" +
                                 $"{row.bPhysAddr[3]:X2}:{row.bPhysAddr[4]:X2}:{row.bPhysAddr[5]:X2}";
                    list.Add(new ArpSnapshotEntry { Ip = ip, Mac = mac });
                }
            }
            catch { }
            finally
            {
                // Runs on every exit path, including an early return or a swallowed exception, so
                // the native buffer is always freed.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
            return list;
        }
    }
}
