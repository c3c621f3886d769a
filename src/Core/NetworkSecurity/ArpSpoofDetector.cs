using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// Detects ARP spoofing and ARP poisoning attacks by analyzing ARP traffic.
    /// Maintains a trusted ARP table, detects IP/MAC conflicts, gratuitous ARP floods,
    /// and alerts when known devices change their MAC addresses unexpectedly.
    /// </summary>
    public class ArpSpoofDetector
    {
        /// <summary>
        /// Represents an alert triggered by the ARP spoof detector.
        /// </summary>
        public class ArpAlert : EventArgs
        {
            /// <summary>Classification of the ARP alert.</summary>
            public ArpAlertType AlertType { get; set; }

            /// <summary>IP address involved in the alert.</summary>
            public string Ip { get; set; }

            /// <summary>MAC address from which the ARP packet originated.</summary>
            public string OldMac { get; set; }

            /// <summary>New MAC address (for change detection).</summary>
            public string NewMac { get; set; }

            /// <summary>Human-readable description of the alert.</summary>
            public string Description { get; set; }

            /// <summary>Severity level of the alert.</summary>
            public IdsRuleSeverity Severity { get; set; }

            /// <summary>Timestamp of the alert.</summary>
            public DateTime Timestamp { get; set; }

            public ArpAlert()
            {
                Ip = string.Empty;
                OldMac = string.Empty;
                NewMac = string.Empty;
                Description = string.Empty;
                Timestamp = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Classification of ARP alerts.
        /// </summary>
        public enum ArpAlertType
        {
            MacChange,
            Spoofing,
            UnsolicitedReply,
            GratuitousFlood,
            GatewayMacChange,
            StaticBindingViolation,
            RapidMacFlapping
        }

        // Known trusted ARP bindings: IP -> MAC
        private readonly ConcurrentDictionary<string, string> _trustedTable;
        // Known static bindings (admin-configured, never expire)
        private readonly ConcurrentDictionary<string, string> _staticBindings;
        // ARP reply history for detecting rapid MAC changes
        private readonly ConcurrentDictionary<string, ArpHistoryEntry> _arpHistory;
        // Gratuitous ARP tracking
        private readonly ConcurrentDictionary<string, List<DateTime>> _arpReplyTracker;
        // Recent ARP requests (to correlate with replies)
        private readonly ConcurrentDictionary<string, DateTime> _arpRequestTracker;
        // Alert history
        private readonly List<ArpAlert> _alerts;
        private readonly object _alertLock = new object();
        // Gateway identification
        private string _gatewayIp;
        private string _gatewayMac;
        // Gratuitous ARP threshold (replies per window before alert)
        private int _gratuitousArpThreshold;
        // Window for gratuitous ARP detection
        private TimeSpan _gratuitousArpWindow;
        // Statistics
        private long _totalArpPackets;
        private long _totalAlerts;

        /// <summary>Gets the trusted ARP table (IP -> MAC).</summary>
        public ConcurrentDictionary<string, string> TrustedTable => _trustedTable;

        /// <summary>Gets the total number of ARP packets analyzed.</summary>
        public long TotalArpPackets => _totalArpPackets;

        /// <summary>Gets total alerts raised.</summary>
        public long TotalAlerts => _totalAlerts;

        /// <summary>Gets or sets the configured gateway IP address.</summary>
        public string GatewayIp
        {
            get => _gatewayIp;
            set => _gatewayIp = value;
        }

        /// <summary>Gets or sets the configured gateway MAC address.</summary>
        public string GatewayMac
        {
            get => _gatewayMac;
            set => _gatewayMac = value;
        }

        /// <summary>Fires when an ARP alert is triggered.</summary>
        public event EventHandler<ArpAlert> AlertRaised;

        public ArpSpoofDetector()
        {
            _trustedTable = new ConcurrentDictionary<string, string>();
            _staticBindings = new ConcurrentDictionary<string, string>();
            _arpHistory = new ConcurrentDictionary<string, ArpHistoryEntry>();
            _arpReplyTracker = new ConcurrentDictionary<string, List<DateTime>>();
            _arpRequestTracker = new ConcurrentDictionary<string, DateTime>();
            _alerts = new List<ArpAlert>();
            _gatewayIp = string.Empty;
            _gatewayMac = string.Empty;
            // Counted as replies per sender IP, not per MAC, within the window below.
            _gratuitousArpThreshold = 10; // Max ARP replies per window from same source
            _gratuitousArpWindow = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Sets the gateway IP and MAC address for special protection.
        /// Gateway MAC changes are always flagged as critical.
        /// </summary>
        /// <param name="ip">Gateway IP address.</param>
        /// <param name="mac">Gateway MAC address.</param>
        public void SetGateway(string ip, string mac)
        {
            _gatewayIp = ip;
            _gatewayMac = mac;
            // Also add to static bindings so gateway is immutable
            AddStaticBinding(ip, mac);
        }

        /// <summary>
        /// Adds a static ARP binding that will never expire and cannot be changed.
        /// </summary>
        /// <param name="ip">IP address.</param>
        /// <param name="mac">MAC address.</param>
        public void AddStaticBinding(string ip, string mac)
        {
            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(mac)) return;
            // Stored upper-case so that values match FormatMac's X2 output. The comparisons
            // elsewhere are case-insensitive in any case.
            _staticBindings[ip] = mac.ToUpperInvariant();
            _trustedTable[ip] = mac.ToUpperInvariant();
        }

        /// <summary>
        /// Removes a static ARP binding.
        /// </summary>
        /// <param name="ip">IP address to remove.</param>
        public void RemoveStaticBinding(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return;
            // Only the static pin is dropped. The trusted entry stays, so the IP becomes an
            // ordinary binding that a later MAC change may overwrite.
            _staticBindings.TryRemove(ip, out _);
        }

        /// <summary>
        /// Sets the gratuitous ARP detection threshold.
        /// </summary>
        /// <param name="threshold">Max ARP replies per window.</param>
        /// <param name="window">Time window for the threshold.</param>
        public void SetGratuitousArpThreshold(int threshold, TimeSpan window)
        {
            _gratuitousArpThreshold = threshold;
            _gratuitousArpWindow = window;
        }

        /// <summary>
        /// Processes an ARP packet and checks for spoofing/anomalies.
        /// Expects raw ARP packet bytes (Ethernet payload starting at 0x0806 EtherType).
        /// </summary>
        /// <param name="arpData">Raw ARP packet data.</param>
        /// <returns>List of alerts triggered by this packet (empty if clean).</returns>
        public List<ArpAlert> ProcessArpPacket(byte[] arpData)
        {
            var alerts = new List<ArpAlert>();
            // A standard Ethernet/IPv4 ARP body is 28 bytes: an 8-byte header, a 6-byte sender
            // MAC, a 4-byte sender IP, a 6-byte target MAC and a 4-byte target IP. Shorter input
            // returns an empty list and is not counted as a packet.
            if (arpData == null || arpData.Length < 28) return alerts;

            _totalArpPackets++;

            // Parse ARP header
            ushort hardwareType = (ushort)((arpData[0] << 8) | arpData[1]);
            ushort protocolType = (ushort)((arpData[2] << 8) | arpData[3]);
            byte hardwareLen = arpData[4];
            byte protocolLen = arpData[5];
            ushort operation = (ushort)((arpData[6] << 8) | arpData[7]);

            // Only process Ethernet/IPv4 ARP
            if (hardwareType != 0x0001 || protocolType != 0x0800) return alerts;
            if (hardwareLen != 6 || protocolLen != 4) return alerts;

            // These offsets assume the 6/4 address lengths checked above. Sender MAC is at 8,
            // sender IP at 8+6=14, target MAC at 14+4=18, and target IP at 18+6=24, ending exactly
            // at byte 28.
            string senderMac = FormatMac(arpData, 8);
            string senderIp = FormatIp(arpData, 14);
            string targetMac = FormatMac(arpData, 18);
            string targetIp = FormatIp(arpData, 24);

            // Track ARP request (op=1) to correlate with replies
            if (operation == 1)
            {
                // Requests are keyed by the requested target IP and are never removed. Once an IP
                // has been asked for, every later reply from that IP counts as solicited, or as
                // late if it arrives more than 30s after the last request for that IP.
                _arpRequestTracker[targetIp] = DateTime.UtcNow;

                // Requests also teach bindings, so a request with a changed sender MAC raises a
                // MacChange or StaticBindingViolation alert just as a reply does.
                UpdateTrustedTable(senderIp, senderMac, alerts);
            }
            else if (operation == 2) // ARP reply
            {
                // Check for unsolicited/gratuitous ARP reply
                CheckForUnsolicitedReply(senderIp, alerts);

                // Check for gratuitous ARP flood
                CheckForGratuitousArpFlood(senderIp, senderMac, alerts);

                // Check for IP/MAC conflict (spoofing)
                CheckForSpoofing(senderIp, senderMac, alerts);

                // Check gateway MAC change
                CheckGatewayMacChange(senderIp, senderMac, alerts);

                // Check for duplicate IP from different MAC
                CheckDuplicateIp(senderIp, senderMac, alerts);

                // Update trusted table
                UpdateTrustedTable(senderIp, senderMac, alerts);

                // Track reply timestamps
                _arpReplyTracker.AddOrUpdate(senderIp,
                    new List<DateTime> { DateTime.UtcNow },
                    (k, existing) =>
                    {
                        lock (existing)
                        {
                            existing.Add(DateTime.UtcNow);
                            // Trim old entries
                            var cutoff = DateTime.UtcNow - _gratuitousArpWindow;
                            existing.RemoveAll(t => t < cutoff);
                        }
                        return existing;
                    });
            }

            // Update ARP history
            UpdateArpHistory(senderIp, senderMac, operation);

            // Raise all alerts
            foreach (var alert in alerts)
            {
                // Alerts are recorded only after all checks finish, so handlers never observe a
                // half-processed packet.
                RecordAlert(alert);
            }

            return alerts;
        }

        /// <summary>
        /// Gets all alerts triggered in the current session.
        /// </summary>
        /// <returns>List of alerts.</returns>
        public List<ArpAlert> GetAlerts()
        {
            lock (_alertLock)
            {
                return new List<ArpAlert>(_alerts);
            }
        }

        /// <summary>
        /// Gets alerts filtered by time window.
        /// </summary>
        /// <param name="window">Time window.</param>
        /// <returns>Filtered alerts.</returns>
        public List<ArpAlert> GetRecentAlerts(TimeSpan window)
        {
            var cutoff = DateTime.UtcNow - window;
            lock (_alertLock)
            {
                return _alerts.Where(a => a.Timestamp >= cutoff).ToList();
            }
        }

        /// <summary>
        /// Clears all stored alerts.
        /// </summary>
        public void ClearAlerts()
        {
            lock (_alertLock)
            {
                _alerts.Clear();
            }
            // The running total is reset together with the stored list, so TotalAlerts again
            // matches the number of alerts recorded since the clear.
            _totalAlerts = 0;
        }

        /// <summary>
        /// Gets the current ARP table as a dictionary.
        /// </summary>
        /// <returns>Dictionary of IP -> MAC bindings.</returns>
        public Dictionary<string, string> GetArpTable()
        {
            return new Dictionary<string, string>(_trustedTable);
        }

        /// <summary>
        /// Gets all static bindings.
        /// </summary>
        /// <returns>Dictionary of static IP -> MAC bindings.</returns>
        public Dictionary<string, string> GetStaticBindings()
        {
            return new Dictionary<string, string>(_staticBindings);
        }

        /// <summary>
        /// Cleans up stale ARP history entries.
        /// </summary>
        /// <param name="maxAge">Maximum age before removal.</param>
        public void CleanupStaleEntries(TimeSpan maxAge)
        {
            var cutoff = DateTime.UtcNow - maxAge;
            var keysToRemove = _arpHistory.Where(kvp => kvp.Value.LastSeen < cutoff)
                .Select(kvp => kvp.Key).ToList();
            foreach (var key in keysToRemove)
            {
                // Don't remove static bindings
                if (!_staticBindings.ContainsKey(key))
                {
                    _trustedTable.TryRemove(key, out _);
                    _arpHistory.TryRemove(key, out _);
                }
            }
        }

        // --- Private helpers ---

        private class ArpHistoryEntry
        {
            public string Ip { get; set; }
            public string CurrentMac { get; set; }
            public string PreviousMac { get; set; }
            public DateTime FirstSeen { get; set; }
            public DateTime LastSeen { get; set; }
            public long PacketCount { get; set; }
            public int MacChanges { get; set; }
            public bool IsReply { get; set; }

            public ArpHistoryEntry()
            {
                Ip = string.Empty;
                CurrentMac = string.Empty;
                PreviousMac = string.Empty;
            }
        }

        private void UpdateTrustedTable(string ip, string mac, List<ArpAlert> alerts)
        {
            if (_trustedTable.TryGetValue(ip, out var existingMac))
            {
                if (!existingMac.Equals(mac, StringComparison.OrdinalIgnoreCase))
                {
                    // MAC changed for this IP
                    if (_staticBindings.TryGetValue(ip, out var staticMac) && !staticMac.Equals(mac, StringComparison.OrdinalIgnoreCase))
                    {
                        alerts.Add(new ArpAlert
                        {
                            AlertType = ArpAlertType.StaticBindingViolation,
                            Ip = ip,
                            OldMac = staticMac,
                            NewMac = mac,
                            Description = $"Static ARP binding violation for {ip}: expected {staticMac}, got {mac}",
                            Severity = IdsRuleSeverity.Critical,
                            Timestamp = DateTime.UtcNow
                        });
                        // Returning here leaves the trusted entry at its previous value and skips
                        // the generic MacChange alert, so one violation yields one alert.
                        return; // Don't update, keep static
                    }

                    alerts.Add(new ArpAlert
                    {
                        AlertType = ArpAlertType.MacChange,
                        Ip = ip,
                        OldMac = existingMac,
                        NewMac = mac,
                        Description = $"MAC address changed for {ip}: {existingMac} -> {mac}",
                        Severity = IdsRuleSeverity.High,
                        Timestamp = DateTime.UtcNow
                    });

                    // Update unless it's a static binding
                    if (!_staticBindings.ContainsKey(ip))
                    {
                        _trustedTable[ip] = mac;
                    }
                }
            }
            else
            {
                // First time seeing this IP
                _trustedTable[ip] = mac;
            }
        }

        private void CheckForSpoofing(string senderIp, string senderMac, List<ArpAlert> alerts)
        {
            // Check if this IP is already mapped to a different MAC by a different sender
            if (_trustedTable.TryGetValue(senderIp, out var existingMac))
            {
                if (!existingMac.Equals(senderMac, StringComparison.OrdinalIgnoreCase))
                {
                    // Sender is claiming an IP that's already in the table with different MAC
                    var otherIps = _trustedTable.Where(kvp => kvp.Value.Equals(senderMac, StringComparison.OrdinalIgnoreCase))
                        .Select(kvp => kvp.Key).ToList();
                    if (otherIps.Count > 0 && !otherIps.Contains(senderIp))
                    {
                        alerts.Add(new ArpAlert
                        {
                            AlertType = ArpAlertType.Spoofing,
                            Ip = senderIp,
                            OldMac = existingMac,
                            NewMac = senderMac,
                            Description = $"Possible ARP spoofing: {senderMac} claims IP {senderIp}, but MAC {senderMac} is already mapped to {string.Join(", ", otherIps)}",
                            Severity = IdsRuleSeverity.Critical,
                            Timestamp = DateTime.UtcNow
                        });
                    }
                }
            }
        }

        private void CheckForUnsolicitedReply(string senderIp, List<ArpAlert> alerts)
        {
            if (!_arpRequestTracker.TryGetValue(senderIp, out DateTime requestTime))
            {
                // ARP reply without a prior request — potential gratuitous/unsolicited
                alerts.Add(new ArpAlert
                {
                    AlertType = ArpAlertType.UnsolicitedReply,
                    Ip = senderIp,
                    Description = $"Unsolicited ARP reply received from {senderIp} without prior request",
                    Severity = IdsRuleSeverity.Medium,
                    Timestamp = DateTime.UtcNow
                });
            }
            else
            {
                // Check if reply is too late after the request
                var delta = DateTime.UtcNow - requestTime;
                // Thirty seconds is fixed here and is independent of the configurable flood
                // window.
                if (delta.TotalSeconds > 30) // More than 30s late
                {
                    alerts.Add(new ArpAlert
                    {
                        AlertType = ArpAlertType.UnsolicitedReply,
                        Ip = senderIp,
                        Description = $"Late ARP reply from {senderIp} ({delta.TotalSeconds:F1}s after request)",
                        Severity = IdsRuleSeverity.Low,
                        Timestamp = DateTime.UtcNow
                    });
                }
            }
        }

        private void CheckForGratuitousArpFlood(string senderIp, string senderMac, List<ArpAlert> alerts)
        {
            if (_arpReplyTracker.TryGetValue(senderIp, out var replyTimes))
            {
                int recentCount;
                lock (replyTimes)
                {
                    var cutoff = DateTime.UtcNow - _gratuitousArpWindow;
                    // The count is re-filtered against the cutoff because the list is trimmed only
                    // when a new reply is added, and may still hold timestamps older than the
                    // window.
                    recentCount = replyTimes.Count(t => t >= cutoff);
                }

                if (recentCount >= _gratuitousArpThreshold)
                {
                    alerts.Add(new ArpAlert
                    {
                        AlertType = ArpAlertType.GratuitousFlood,
                        Ip = senderIp,
                        NewMac = senderMac,
                        Description = $"Gratuitous ARP flood from {senderIp} ({senderMac}): {recentCount} replies in {_gratuitousArpWindow.TotalSeconds}s",
                        Severity = IdsRuleSeverity.High,
                        Timestamp = DateTime.UtcNow
                    });
                }
            }
        }

        private void CheckGatewayMacChange(string senderIp, string senderMac, List<ArpAlert> alerts)
        {
            // Both values must be set, since comparing against an empty gateway MAC would flag
            // every reply from the gateway IP.
            if (string.IsNullOrEmpty(_gatewayIp) || string.IsNullOrEmpty(_gatewayMac)) return;
            if (senderIp == _gatewayIp && !senderMac.Equals(_gatewayMac, StringComparison.OrdinalIgnoreCase))
            {
                alerts.Add(new ArpAlert
                {
                    AlertType = ArpAlertType.GatewayMacChange,
                    Ip = senderIp,
                    OldMac = _gatewayMac,
                    NewMac = senderMac,
                    Description = $"Gateway MAC address change detected: {senderIp} changed from {_gatewayMac} to {senderMac}",
                    Severity = IdsRuleSeverity.Critical,
                    Timestamp = DateTime.UtcNow
                });
            }
        }

        private void CheckDuplicateIp(string senderIp, string senderMac, List<ArpAlert> alerts)
        {
            // Check if another MAC previously claimed this same IP
            var conflictingMacs = _trustedTable
                .Where(kvp => kvp.Key == senderIp && !kvp.Value.Equals(senderMac, StringComparison.OrdinalIgnoreCase))
                .Select(kvp => kvp.Value).ToList();

            if (conflictingMacs.Count > 0)
            {
                // Check how often the MAC for this IP has changed
                if (_arpHistory.TryGetValue(senderIp, out var history) && history.MacChanges > 3)
                {
                    alerts.Add(new ArpAlert
                    {
                        AlertType = ArpAlertType.RapidMacFlapping,
                        Ip = senderIp,
                        NewMac = senderMac,
                        Description = $"Rapid MAC flapping for {senderIp}: {history.MacChanges} changes detected",
                        Severity = IdsRuleSeverity.High,
                        Timestamp = DateTime.UtcNow
                    });
                }
            }
        }

        private void UpdateArpHistory(string ip, string mac, ushort operation)
        {
            _arpHistory.AddOrUpdate(ip,
                new ArpHistoryEntry
                {
                    Ip = ip,
                    CurrentMac = mac,
                    FirstSeen = DateTime.UtcNow,
                    LastSeen = DateTime.UtcNow,
                    PacketCount = 1,
                    MacChanges = 0,
                    IsReply = operation == 2
                },
                (k, existing) =>
                {
                    existing.LastSeen = DateTime.UtcNow;
                    existing.PacketCount++;
                    if (!existing.CurrentMac.Equals(mac, StringComparison.OrdinalIgnoreCase))
                    {
                        existing.PreviousMac = existing.CurrentMac;
                        existing.CurrentMac = mac;
                        // MacChanges counts every switch, including a switch back to an earlier
                        // MAC, so A to B to A counts as 2.
                        existing.MacChanges++;
                    }
                    return existing;
                });
        }

        private void RecordAlert(ArpAlert alert)
        {
            _totalAlerts++;
            lock (_alertLock)
            {
                _alerts.Add(alert);
                // The history is bounded at 5000 entries by dropping the oldest one. TotalAlerts
                // keeps counting past that limit, so it can exceed GetAlerts().Count.
                if (_alerts.Count > 5000)
                {
                    _alerts.RemoveAt(0);
                }
            }
            // Invoked outside the lock, on the thread that called ProcessArpPacket, after the
            // alert has been stored, so handlers can call GetAlerts without holding _alertLock.
            AlertRaised?.Invoke(this, alert);
        }

        private string FormatMac(byte[] data, int offset)
        {
            // Always produces 17 upper-case hex characters separated by colons, e.g. bytes
            // 0x0a..0x0f give "0A:0B:0C:0D:0E:0F".
            return $"{data[offset]:X2}:{data[offset + 1]:X2}:{data[offset + 2]:X2}:{data[offset + 3]:X2}:{data[offset + 4]:X2}:{data[offset + 5]:X2}";
        }

        private string FormatIp(byte[] data, int offset)
        {
            return $"{data[offset]}.{data[offset + 1]}.{data[offset + 2]}.{data[offset + 3]}";
        }
    }
}
