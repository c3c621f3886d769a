using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// Detects port scanning activity by tracking connection attempt patterns
    /// across (source IP, destination IP, port) tuples over sliding time windows.
    /// Identifies vertical scans (single host, many ports), horizontal scans
    /// (many hosts, same port), block scans, SYN scans, and stealth scan variants
    /// (FIN, Xmas, Null).
    /// </summary>
    public class PortScanDetector
    {
        private readonly ConcurrentDictionary<string, SourceScanRecord> _sourceRecords;
        private readonly TimeSpan _windowDuration;
        private int _uniquePortThreshold;
        private int _uniqueHostThreshold;
        private long _totalAttempts;
        private long _totalScansDetected;
        private readonly object _lock = new object();

        /// <summary>Total connection attempts recorded since construction.</summary>
        public long TotalAttempts => _totalAttempts;

        /// <summary>Total port scan events detected since construction.</summary>
        public long TotalScansDetected => _totalScansDetected;

        /// <summary>Current port threshold that triggers scan detection.</summary>
        public int UniquePortThreshold
        {
            get => _uniquePortThreshold;
            // The thresholds can be changed at any time, and the derived block and stealth
            // thresholds follow on the next check.
            set => _uniquePortThreshold = value;
        }

        /// <summary>Current host threshold that triggers horizontal-scan detection.</summary>
        public int UniqueHostThreshold
        {
            get => _uniqueHostThreshold;
            set => _uniqueHostThreshold = value;
        }

        /// <summary>
        /// Creates a new port scan detector with default thresholds.
        /// </summary>
        public PortScanDetector()
        {
            _sourceRecords = new ConcurrentDictionary<string, SourceScanRecord>();
            // The defaults are a 60-second window, 20 ports and 15 hosts. Block and stealth
            // detection derive their thresholds from these values.
            _windowDuration = TimeSpan.FromSeconds(60);
            _uniquePortThreshold = 20;
            _uniqueHostThreshold = 15;
        }

        /// <summary>
        /// Creates a new port scan detector with explicit thresholds.
        /// </summary>
        /// <param name="portThreshold">Unique ports per source before vertical scan is flagged.</param>
        /// <param name="hostThreshold">Unique hosts per source (for same port) before horizontal scan is flagged.</param>
        /// <param name="windowSeconds">Sliding window size in seconds.</param>
        public PortScanDetector(int portThreshold, int hostThreshold, int windowSeconds)
        {
            _sourceRecords = new ConcurrentDictionary<string, SourceScanRecord>();
            // windowSeconds is not validated. A value of 0 or less puts the cutoff at now or
            // later, so pruning discards almost every attempt.
            _windowDuration = TimeSpan.FromSeconds(windowSeconds);
            _uniquePortThreshold = portThreshold;
            _uniqueHostThreshold = hostThreshold;
        }

        /// <summary>
        /// Records a single connection attempt for a given source IP.
        /// Prunes expired entries on each call to keep memory bounded.
        /// </summary>
        /// <param name="srcIp">Source IP address of the connecting host.</param>
        /// <param name="dstIp">Destination IP address the source is connecting to.</param>
        /// <param name="dstPort">Destination port on the target.</param>
        /// <param name="tcpFlags">TCP flag bits (for stealth-scan detection).</param>
        public void RecordAttempt(string srcIp, string dstIp, int dstPort, byte tcpFlags)
        {
            // An attempt with no source address is dropped before the counter is incremented, so
            // it is not counted in TotalAttempts.
            if (string.IsNullOrEmpty(srcIp)) return;

            _totalAttempts++;

            // GetOrAdd runs outside the lock, so the record can be created concurrently. Only its
            // attempt list is changed under _lock.
            var record = _sourceRecords.GetOrAdd(srcIp, key => new SourceScanRecord(key));

            // A single lock is shared by every source, so all AddAttempt and prune calls are
            // serialised across sources.
            lock (_lock)
            {
                // Add the new attempt and prune in one atomic step
                record.AddAttempt(dstIp, dstPort, tcpFlags, DateTime.UtcNow, _windowDuration);
            }
        }

        /// <summary>
        /// Checks for active port scan activity across all tracked sources.
        /// Returns the detected scan events which can then be forwarded to
        /// the alert manager or active-defense module.
        /// </summary>
        /// <returns>List of detected port scan events.</returns>
        public List<PortScanEvent> CheckForScans()
        {
            var events = new List<PortScanEvent>();
            var now = DateTime.UtcNow;

            foreach (var kvp in _sourceRecords)
            {
                var record = kvp.Value;

                // Pruning and DetectScansForSource both run under the lock, since the latter
                // enumerates record.Attempts.
                List<PortScanEvent> scanEventsForSource;
                lock (_lock)
                {
                    // Drop attempts that fell out of the window before analysis
                    record.PruneOldEntries(now, _windowDuration);

                    // Detect different scan patterns
                    scanEventsForSource = DetectScansForSource(record, now);
                }

                events.AddRange(scanEventsForSource);
            }

            // Every call adds its events to the total. Calling this repeatedly while a scan stays
            // inside the window counts the same scan again on each call.
            _totalScansDetected += events.Count;
            return events;
        }

        /// <summary>
        /// Checks for port scan activity from a specific source IP only.
        /// </summary>
        /// <param name="srcIp">Source IP to evaluate.</param>
        /// <returns>List of detected port scan events for the source.</returns>
        public List<PortScanEvent> CheckForScans(string srcIp)
        {
            // ConcurrentDictionary rejects a null key with ArgumentNullException, so a null srcIp
            // throws here instead of returning an empty list.
            if (!_sourceRecords.TryGetValue(srcIp, out var record))
                return new List<PortScanEvent>();

            var now = DateTime.UtcNow;

            List<PortScanEvent> events;
            lock (_lock)
            {
                // Drop attempts that fell out of the window before analysis
                record.PruneOldEntries(now, _windowDuration);
                events = DetectScansForSource(record, now);
            }

            _totalScansDetected += events.Count;
            return events;
        }

        /// <summary>
        /// Analyzes a single source's connection history and returns any
        /// detected port scan patterns (vertical, horizontal, block, SYN,
        /// stealth variants).
        /// </summary>
        private List<PortScanEvent> DetectScansForSource(SourceScanRecord record, DateTime now)
        {
            // The detectors run independently, so one burst of traffic can produce several events
            // for the same source. For example, a SYN sweep of 20 ports on one host gives both a
            // vertical event and a SYN-scan event.
            var events = new List<PortScanEvent>();

            // Vertical scan: many ports against few hosts
            var verticalScan = DetectVerticalScan(record, now);
            if (verticalScan != null) events.Add(verticalScan);

            // Horizontal scan: few ports against many hosts
            var horizontalScan = DetectHorizontalScan(record, now);
            if (horizontalScan != null) events.Add(horizontalScan);

            // Block scan: many ports against many hosts
            var blockScan = DetectBlockScan(record, now);
            if (blockScan != null) events.Add(blockScan);

            // SYN scan: many SYN packets without ACK/response
            var synScan = DetectSynScan(record, now);
            if (synScan != null) events.Add(synScan);

            // Stealth scan variants: FIN, Xmas, Null
            var stealthScans = DetectStealthScans(record, now);
            if (stealthScans != null) events.Add(stealthScans);

            return events;
        }

        /// <summary>
        /// Detects vertical port scans: a single source connecting to one
        /// destination IP across many unique destination ports.
        /// </summary>
        private PortScanEvent DetectVerticalScan(SourceScanRecord record, DateTime now)
        {
            // Group attempts by destination IP
            var byDest = new Dictionary<string, HashSet<int>>();

            foreach (var attempt in record.Attempts)
            {
                if (!byDest.ContainsKey(attempt.DestIp))
                    byDest[attempt.DestIp] = new HashSet<int>();
                byDest[attempt.DestIp].Add(attempt.DestPort);
            }

            foreach (var kvp in byDest)
            {
                // This returns on the first destination that reaches the threshold, so at most one
                // vertical event is produced per source. When several hosts qualify, which one is
                // reported depends on dictionary enumeration order.
                if (kvp.Value.Count >= _uniquePortThreshold)
                {
                    return new PortScanEvent
                    {
                        SourceIp = record.SourceIp,
                        TargetIp = kvp.Key,
                        ScannedPorts = kvp.Value.ToList(),
                        PortCount = kvp.Value.Count,
                        StartTime = record.WindowStart,
                        EndTime = now,
                        Type = ScanType.ConnectScan
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Detects horizontal port scans: a single source probing the same port
        /// on many different destination hosts.
        /// </summary>
        private PortScanEvent DetectHorizontalScan(SourceScanRecord record, DateTime now)
        {
            // Group attempts by destination port
            var byPort = new Dictionary<int, HashSet<string>>();

            foreach (var attempt in record.Attempts)
            {
                if (!byPort.ContainsKey(attempt.DestPort))
                    byPort[attempt.DestPort] = new HashSet<string>();
                byPort[attempt.DestPort].Add(attempt.DestIp);
            }

            foreach (var kvp in byPort)
            {
                // Only the first qualifying port is reported, so a source sweeping several ports
                // across many hosts still yields a single horizontal event.
                if (kvp.Value.Count >= _uniqueHostThreshold)
                {
                    return new PortScanEvent
                    {
                        SourceIp = record.SourceIp,
                        TargetIps = kvp.Value.ToList(),
                        ScannedPorts = new List<int> { kvp.Key },
                        PortCount = 1,
                        StartTime = record.WindowStart,
                        EndTime = now,
                        Type = ScanType.ConnectScan
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Detects block scans: a source probing many ports on many hosts in
        /// a coordinated fashion. Triggered when both a reduced host threshold
        /// and a reduced port threshold are simultaneously reached.
        /// </summary>
        private PortScanEvent DetectBlockScan(SourceScanRecord record, DateTime now)
        {
            var uniqueHosts = new HashSet<string>();
            var uniquePorts = new HashSet<int>();

            foreach (var attempt in record.Attempts)
            {
                uniqueHosts.Add(attempt.DestIp);
                uniquePorts.Add(attempt.DestPort);
            }

            // Block scan requires both high host count AND high port count
            var hostThreshold = _uniqueHostThreshold / 2;
            var portThreshold = _uniquePortThreshold / 2;

            // These floors keep very low configured thresholds from flagging tiny traffic. A
            // threshold of 4 would halve to 2, but is raised to 3 hosts or 5 ports.
            if (hostThreshold < 3) hostThreshold = 3;
            if (portThreshold < 5) portThreshold = 5;

            if (uniqueHosts.Count >= hostThreshold && uniquePorts.Count >= portThreshold)
            {
                return new PortScanEvent
                {
                    SourceIp = record.SourceIp,
                    TargetIps = uniqueHosts.ToList(),
                    ScannedPorts = uniquePorts.ToList(),
                    PortCount = uniquePorts.Count,
                    StartTime = record.WindowStart,
                    EndTime = now,
                    Type = ScanType.ConnectScan
                };
            }
            return null;
        }

        /// <summary>
        /// Detects SYN scans: many SYN packets without ACK, with few
        /// ACK-only packets alongside (the hallmark of half-open
        /// reconnaissance connections).
        /// </summary>
        private PortScanEvent DetectSynScan(SourceScanRecord record, DateTime now)
        {
            int synCount = 0;
            var ports = new HashSet<int>();
            var hosts = new HashSet<string>();

            foreach (var attempt in record.Attempts)
            {
                // SYN flag is bit 1 (0x02) in TCP flags
                if ((attempt.TcpFlags & 0x02) != 0 && (attempt.TcpFlags & 0x10) == 0)
                {
                    // SYN flag set, ACK not set
                    synCount++;
                    ports.Add(attempt.DestPort);
                    hosts.Add(attempt.DestIp);
                }
            }

            // Count ACK-only packets (ACK set, SYN not set)
            int halfOpenCount = 0;
            foreach (var attempt in record.Attempts)
            {
                // ACK-only packets stand for completed handshakes. Many of them next to the SYNs
                // point to normal traffic, so they suppress the SYN-scan event.
                if ((attempt.TcpFlags & 0x10) != 0 && (attempt.TcpFlags & 0x02) == 0)
                {
                    halfOpenCount++;
                }
            }

            // synCount counts SYN attempts, not unique ports, yet it is compared with the port
            // threshold. The ACK-only limit uses integer division. Example: with 20 SYNs the limit
            // is 20 / 4 = 5, so at most 4 ACK-only packets are allowed. With fewer than 4 SYNs the
            // limit is 0 and the test can never pass.
            if (synCount >= _uniquePortThreshold && halfOpenCount < synCount / 4)
            {
                return new PortScanEvent
                {
                    SourceIp = record.SourceIp,
                    TargetIps = hosts.ToList(),
                    ScannedPorts = ports.ToList(),
                    PortCount = ports.Count,
                    StartTime = record.WindowStart,
                    EndTime = now,
                    Type = ScanType.SynScan
                };
            }
            return null;
        }

        /// <summary>
        /// Detects stealth scan variants: FIN scan, Xmas scan, and Null scan.
        /// These evade firewalls that only block TCP SYN packets by using
        /// unusual TCP flag combinations.
        /// </summary>
        private PortScanEvent DetectStealthScans(SourceScanRecord record, DateTime now)
        {
            int finCount = 0;
            int xmasCount = 0;
            int nullCount = 0;
            var ports = new HashSet<int>();
            var hosts = new HashSet<string>();

            foreach (var attempt in record.Attempts)
            {
                // FIN flag = bit 0 (0x01), RST = bit 2 (0x04), SYN = bit 1 (0x02)
                bool finSet = (attempt.TcpFlags & 0x01) != 0;
                bool synSet = (attempt.TcpFlags & 0x02) != 0;
                bool rstSet = (attempt.TcpFlags & 0x04) != 0;
                bool ackSet = (attempt.TcpFlags & 0x10) != 0;
                bool pssSet = (attempt.TcpFlags & 0x08) != 0;
                bool urgSet = (attempt.TcpFlags & 0x20) != 0;

                // FIN scan: only FIN flag set
                if (finSet && !synSet && !ackSet && !pssSet && !urgSet && !rstSet)
                {
                    finCount++;
                    ports.Add(attempt.DestPort);
                    hosts.Add(attempt.DestIp);
                }
                // Xmas scan: FIN + PSH + URG flags (the "lights on Christmas tree" pattern)
                else if (finSet && pssSet && urgSet && !synSet && !ackSet && !rstSet)
                {
                    xmasCount++;
                    ports.Add(attempt.DestPort);
                    hosts.Add(attempt.DestIp);
                }
                // Null scan: no flags set
                else if (!finSet && !synSet && !rstSet && !pssSet && !ackSet && !urgSet)
                {
                    nullCount++;
                    ports.Add(attempt.DestPort);
                    hosts.Add(attempt.DestIp);
                }
            }

            // This uses the same halving and floor of 5 as the block scan. With the default 20 the
            // threshold is 10, and with 8 it is raised to 5.
            var threshold = _uniquePortThreshold / 2;
            if (threshold < 5) threshold = 5;

            var type = ScanType.Unknown;
            // FIN takes priority over Xmas, and Xmas over Null, so a source produces at most one
            // stealth event. Its ports and hosts still include attempts of all three kinds, not
            // only the reported type.
            if (finCount >= threshold) type = ScanType.FinScan;
            else if (xmasCount >= threshold) type = ScanType.XmasScan;
            else if (nullCount >= threshold) type = ScanType.NullScan;

            if (type != ScanType.Unknown)
            {
                return new PortScanEvent
                {
                    SourceIp = record.SourceIp,
                    TargetIps = hosts.ToList(),
                    ScannedPorts = ports.ToList(),
                    PortCount = ports.Count,
                    StartTime = record.WindowStart,
                    EndTime = now,
                    Type = type
                };
            }
            return null;
        }

        /// <summary>
        /// Purges stale source records older than the specified duration
        /// from tracking to prevent unbounded memory growth.
        /// </summary>
        /// <param name="maxAge">Maximum age before record is considered stale.</param>
        public void PurgeStaleRecords(TimeSpan maxAge)
        {
            var cutoff = DateTime.UtcNow - maxAge;
            var toRemove = new List<string>();

            foreach (var kvp in _sourceRecords)
            {
                // LastActivity changes only in AddAttempt. For a source that stopped sending, it
                // stays at its last attempt time no matter how often CheckForScans prunes it.
                if (kvp.Value.LastActivity < cutoff)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (var ip in toRemove)
            {
                // TryRemove tolerates a key that has already been removed, for example by Reset in
                // between.
                _sourceRecords.TryRemove(ip, out _);
            }
        }

        /// <summary>Number of unique source IPs currently tracked.</summary>
        public int TrackedSourceCount => _sourceRecords.Count;

        /// <summary>
        /// Resets all tracked state and counters to a clean slate.
        /// </summary>
        public void Reset()
        {
            // Only tracked sources and counters are cleared. The thresholds and window keep their
            // values.
            _sourceRecords.Clear();
            _totalAttempts = 0;
            _totalScansDetected = 0;
        }
    }

    /// <summary>
    /// Tracks connection attempt history for a single source IP across
    /// the sliding time window.
    /// </summary>
    internal class SourceScanRecord
    {
        public string SourceIp { get; private set; }
        public List<ConnectionAttempt> Attempts { get; private set; }
        public DateTime WindowStart { get; private set; }
        public DateTime LastActivity { get; private set; }

        public SourceScanRecord(string sourceIp)
        {
            SourceIp = sourceIp;
            Attempts = new List<ConnectionAttempt>();
            // The record starts its window at creation time. The first prune then moves
            // WindowStart to the oldest remaining attempt.
            WindowStart = DateTime.UtcNow;
            LastActivity = DateTime.UtcNow;
        }

        /// <summary>
        /// Adds a new attempt and prunes anything outside the sliding window.
        /// </summary>
        public void AddAttempt(string destIp, int destPort, byte tcpFlags,
            DateTime timestamp, TimeSpan window)
        {
            Attempts.Add(new ConnectionAttempt
            {
                DestIp = destIp,
                DestPort = destPort,
                TcpFlags = tcpFlags,
                Timestamp = timestamp
            });
            // Purging relies on this timestamp to decide when a source is stale.
            LastActivity = timestamp;

            // Prune old entries inline to keep the record size bounded
            PruneOldEntries(timestamp, window);
        }

        /// <summary>
        /// Removes entries older than the cutoff and resets WindowStart
        /// to the earliest remaining timestamp (or current time if empty).
        /// </summary>
        public void PruneOldEntries(DateTime now, TimeSpan window)
        {
            var cutoff = now - window;
            // The cutoff is exclusive. An attempt exactly one window old is kept.
            Attempts.RemoveAll(a => a.Timestamp < cutoff);
            if (Attempts.Count > 0)
                WindowStart = Attempts[0].Timestamp;
            else
                WindowStart = now;
        }
    }

    /// <summary>
    /// A single connection attempt entry, storing destination, port,
    /// TCP flags, and timestamp for scan analysis.
    /// </summary>
    internal class ConnectionAttempt
    {
        public string DestIp { get; set; }
        public int DestPort { get; set; }
        public byte TcpFlags { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
