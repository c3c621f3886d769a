/*
 * Learns running statistics of network traffic from packets and flags values that stray from them.
 * UpdateBaseline counts each packet into window tallies; once at least a second has passed since
 * the last roll-over, it turns them into seven per-second rates and percentages. Each of these is
 * fed to an EwmaTracker and a time-bounded sliding window, packet and byte rates are folded into a
 * per-hour average, and the tallies are reset. CheckForAnomalies returns nothing until the
 * configured packet count is reached, then runs z-score, IQR and Grubbs checks per metric plus
 * port-share and hour-of-day checks. It stores up to 10000 results for GetRecentAnomalies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.NetworkSecurity
{
    public class AnomalyDetector
    {
        /// <summary>
        /// Exponentially weighted mean and variance of one metric, plus the pair from before the
        /// latest update, so a new value can be scored against statistics it has not yet moved.
        /// </summary>
        private class EwmaTracker
        {
            private readonly double _alpha;
            private double _ewma;
            private double _ewmaVariance;
            private double _lastValue;
            private double _prevEwma;
            private double _prevVariance;
            private long _sampleCount;
            private bool _initialized;

            public double Ewma { get { return _ewma; } }
            public double LastValue { get { return _lastValue; } }
            public long SampleCount { get { return _sampleCount; } }
            /// <summary>
            /// Math.Max keeps the square root away from a negative variance, which would give NaN.
            /// </summary>
            public double StandardDeviation { get { return Math.Sqrt(Math.Max(0, _ewmaVariance)); } }
            public double PreviousEwma { get { return _prevEwma; } }
            public double PreviousStandardDeviation { get { return Math.Sqrt(Math.Max(0, _prevVariance)); } }

            public EwmaTracker(double alpha) { _alpha = alpha; _initialized = false; }

            public void Update(double value)
            {
                _lastValue = value;
                _sampleCount++;

                // The first sample seeds the mean with zero variance and leaves the previous pair
                // at zero; SampleCount still counts it.
                if (!_initialized)
                {
                    _ewma = value;
                    _ewmaVariance = 0;
                    _initialized = true;
                    return;
                }

                // Snapshot taken before the update; CheckMetricAnomaly scores LastValue against
                // these, not against the updated mean.
                _prevEwma = _ewma;
                _prevVariance = _ewmaVariance;
                double diff = value - _ewma;
                // With alpha 0.1, mean 100, variance 0 and a value of 110: diff is 10, the mean
                // becomes 101 and the variance 0.9 × (0 + 0.1 × 100) = 9, a standard deviation of
                // 3.
                _ewma += _alpha * diff;
                _ewmaVariance = (1 - _alpha) * (_ewmaVariance + _alpha * diff * diff);
            }
        }

        private class TimestampedValue
        {
            public DateTime Timestamp { get; set; }
            public double Value { get; set; }
        }

        /// <summary>
        /// Running mean of per-second packet and byte rates for one hour of the day, keyed by the
        /// UTC hour.
        /// </summary>
        private class HourlyBaseline
        {
            public int Hour { get; set; }
            public double AvgPacketRate { get; set; }
            public double AvgByteRate { get; set; }
            public long SampleCount { get; set; }
        }

        private readonly double _ewmaAlpha;
        private readonly int _baselineSampleCount;
        private readonly double _zScoreThreshold;
        private readonly TimeSpan _slidingWindowSize;
        /// <summary>
        /// Holds only the seven names added in InitializeMetrics; lookups by any other name miss.
        /// </summary>
        private readonly ConcurrentDictionary<string, EwmaTracker> _metrics;
        /// <summary>
        /// Per-metric values from the last _slidingWindowSize, each list locked while read or
        /// changed.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<TimestampedValue>> _slidingWindows;
        private readonly ConcurrentDictionary<int, HourlyBaseline> _hourlyBaselines;
        /// <summary>
        /// Capped at 10000 entries and guarded by _anomalyLock.
        /// </summary>
        private readonly List<NetworkAnomaly> _detectedAnomalies;
        private long _totalPacketsProcessed;
        /// <summary>
        /// Counts down once per packet; when it reaches zero _baselineComplete is set and stays
        /// true.
        /// </summary>
        private long _baselinePacketsRemaining;
        private bool _baselineComplete;
        private double _currentPacketRate;
        private double _currentByteRate;
        private double _currentConnectionRate;
        private double _tcpPercentage;
        private double _udpPercentage;
        private double _icmpPercentage;
        private double _avgPayloadSize;
        private DateTime _lastRateCalculation;
        /// <summary>
        /// Tallies for the current rate window, cleared at each roll-over in UpdateBaseline.
        /// </summary>
        private long _packetsInWindow;
        private long _bytesInWindow;
        private long _connectionsInWindow;
        private long _tcpCount;
        private long _udpCount;
        private long _icmpCount;
        private long _totalPayloadSize;
        private long _payloadPacketCount;
        /// <summary>
        /// Packet counts per destination port over the detector's whole life; they are not cleared
        /// at roll-over.
        /// </summary>
        private readonly ConcurrentDictionary<int, long> _portDistribution;

        public bool IsBaselineComplete { get { return _baselineComplete; } }
        public long TotalPacketsProcessed { get { return _totalPacketsProcessed; } }
        public double CurrentPacketRate { get { return _currentPacketRate; } }
        public double CurrentByteRate { get { return _currentByteRate; } }

        /// <summary>
        /// Defaults: alpha 0.1, 1000 packets before checks run, z-score threshold 3.0 and a
        /// five-minute sliding window.
        /// </summary>
        public AnomalyDetector() : this(0.1, 1000, 3.0, TimeSpan.FromMinutes(5)) { }

        private readonly object _anomalyLock = new object();

        /// <summary>
        /// A baselineSampleCount of zero or less makes the baseline complete on the first packet,
        /// because the countdown is tested only after a decrement.
        /// </summary>
        public AnomalyDetector(double ewmaAlpha, int baselineSampleCount, double zScoreThreshold, TimeSpan slidingWindowSize)
        {
            _ewmaAlpha = ewmaAlpha;
            _baselineSampleCount = baselineSampleCount;
            _zScoreThreshold = zScoreThreshold;
            _slidingWindowSize = slidingWindowSize;
            _metrics = new ConcurrentDictionary<string, EwmaTracker>();
            _slidingWindows = new ConcurrentDictionary<string, List<TimestampedValue>>();
            _hourlyBaselines = new ConcurrentDictionary<int, HourlyBaseline>();
            _detectedAnomalies = new List<NetworkAnomaly>();
            _portDistribution = new ConcurrentDictionary<int, long>();
            _baselinePacketsRemaining = baselineSampleCount;
            _lastRateCalculation = DateTime.UtcNow;

            InitializeMetrics();
        }

        /// <summary>
        /// Call once per packet. The roll-over happens only when a packet arrives, so a quiet
        /// period stretches the window and its rates are averaged over all of it.
        /// </summary>
        public void UpdateBaseline(NetworkPacket pkt)
        {
            if (pkt == null) return;
            _totalPacketsProcessed++;
            _packetsInWindow++;
            // Byte count is the full raw data length; packets without RawData add zero.
            _bytesInWindow += (pkt.RawData != null ? pkt.RawData.Length : 0);

            // Protocol matching is exact and case-sensitive; other protocols count as packets but
            // in none of the three shares.
            if (pkt.Protocol == "TCP") _tcpCount++;
            else if (pkt.Protocol == "UDP") _udpCount++;
            else if (pkt.Protocol == "ICMP") _icmpCount++;

            // Only SYN packets that are not SYN-ACKs count toward the connection rate.
            if (pkt.IsSyn && !pkt.IsSynAck) _connectionsInWindow++;

            if (pkt.Payload != null && pkt.Payload.Length > 0)
            {
                _totalPayloadSize += pkt.Payload.Length;
                _payloadPacketCount++;
            }

            _portDistribution.AddOrUpdate(pkt.DestPort, 1L, (k, v) => v + 1);

            var now = DateTime.UtcNow;
            var elapsed = now - _lastRateCalculation;

            // Example: 500 packets and 250000 bytes over 1.25 seconds give a PacketRate of 400 and
            // a ByteRate of 200000.
            if (elapsed.TotalSeconds >= 1.0)
            {
                var seconds = elapsed.TotalSeconds;
                _currentPacketRate = _packetsInWindow / seconds;
                _currentByteRate = _bytesInWindow / seconds;
                _currentConnectionRate = _connectionsInWindow / seconds;

                long totalPackets = _tcpCount + _udpCount + _icmpCount;
                // With no TCP, UDP or ICMP packets in the window the previous percentages are kept
                // and fed to the trackers again.
                if (totalPackets > 0)
                {
                    _tcpPercentage = (_tcpCount / (double)totalPackets) * 100.0;
                    _udpPercentage = (_udpCount / (double)totalPackets) * 100.0;
                    _icmpPercentage = (_icmpCount / (double)totalPackets) * 100.0;
                }

                _avgPayloadSize = _payloadPacketCount > 0 ? _totalPayloadSize / (double)_payloadPacketCount : 0;

                UpdateMetric("PacketRate", _currentPacketRate, now);
                UpdateMetric("ByteRate", _currentByteRate, now);
                UpdateMetric("ConnectionRate", _currentConnectionRate, now);
                UpdateMetric("TcpPercentage", _tcpPercentage, now);
                UpdateMetric("UdpPercentage", _udpPercentage, now);
                UpdateMetric("IcmpPercentage", _icmpPercentage, now);
                UpdateMetric("AvgPayloadSize", _avgPayloadSize, now);

                // Uses the UTC hour, the same clock CheckSeasonalAnomaly reads.
                UpdateHourlyBaseline(now.Hour, _currentPacketRate, _currentByteRate);

                _packetsInWindow = 0;
                _bytesInWindow = 0;
                _connectionsInWindow = 0;
                _tcpCount = 0;
                _udpCount = 0;
                _icmpCount = 0;
                _totalPayloadSize = 0;
                _payloadPacketCount = 0;
                _lastRateCalculation = now;
            }

            // The countdown runs per packet, not per window, so checks may start with few tracker
            // samples; CheckMetricAnomaly's ten-sample minimum covers that.
            if (!_baselineComplete)
            {
                _baselinePacketsRemaining--;
                if (_baselinePacketsRemaining <= 0)
                {
                    _baselineComplete = true;
                }
            }
        }

        /// <summary>
        /// Reads the latest rates and tracker values without computing new ones, so calling twice
        /// with no window closed in between reports and stores the same anomalies again.
        /// </summary>
        public List<NetworkAnomaly> CheckForAnomalies()
        {
            var anomalies = new List<NetworkAnomaly>();

            if (!_baselineComplete)
                return anomalies;

            anomalies.AddRange(CheckMetricAnomaly("PacketRate", AnomalyType.PacketRate));
            anomalies.AddRange(CheckMetricAnomaly("ByteRate", AnomalyType.ByteRate));
            anomalies.AddRange(CheckMetricAnomaly("ConnectionRate", AnomalyType.ConnectionRate));
            anomalies.AddRange(CheckMetricAnomaly("TcpPercentage", AnomalyType.ProtocolDistribution));
            anomalies.AddRange(CheckMetricAnomaly("UdpPercentage", AnomalyType.ProtocolDistribution));
            anomalies.AddRange(CheckMetricAnomaly("IcmpPercentage", AnomalyType.ProtocolDistribution));
            anomalies.AddRange(CheckMetricAnomaly("AvgPayloadSize", AnomalyType.PayloadSize));

            anomalies.AddRange(CheckPortDistributionAnomaly());
            anomalies.AddRange(CheckSeasonalAnomaly());

            lock (_anomalyLock)
            {
                _detectedAnomalies.AddRange(anomalies);
                // Oldest entries go first: with 10050 stored, the first 50 are removed.
                if (_detectedAnomalies.Count > 10000)
                {
                    _detectedAnomalies.RemoveRange(0, _detectedAnomalies.Count - 10000);
                }
            }

            return anomalies;
        }

        /// <summary>
        /// Filters on each anomaly's UTC detection time; the list is copied under the lock, so
        /// callers may keep it.
        /// </summary>
        public List<NetworkAnomaly> GetRecentAnomalies(TimeSpan window)
        {
            var cutoff = DateTime.UtcNow - window;
            lock (_anomalyLock)
            {
                return _detectedAnomalies.Where(a => a.Timestamp >= cutoff).ToList();
            }
        }

        /// <summary>
        /// Keys are the metric name plus _ewma, _std or _current, such as PacketRate_std; the
        /// deviation is the tracker's latest, not the earlier one used for scoring.
        /// </summary>
        public Dictionary<string, double> GetCurrentMetrics()
        {
            var metrics = new Dictionary<string, double>();
            foreach (var kvp in _metrics)
            {
                metrics[kvp.Key + "_ewma"] = kvp.Value.Ewma;
                metrics[kvp.Key + "_std"] = kvp.Value.StandardDeviation;
                metrics[kvp.Key + "_current"] = kvp.Value.LastValue;
            }
            return metrics;
        }

        /// <summary>
        /// Interpolates linearly between the two ranks around the position; unknown names and empty
        /// windows return 0. Example: values 10, 20, 30, 40 at percentile 50 give index 1.5, so 20
        /// + 0.5 × 10 = 25.
        /// </summary>
        public double GetPercentile(string metricName, double percentile)
        {
            List<TimestampedValue> window;
            if (!_slidingWindows.TryGetValue(metricName, out window))
                return 0;

            List<double> values;
            lock (window)
            {
                values = window.Select(v => v.Value).OrderBy(v => v).ToList();
            }

            if (values.Count == 0) return 0;

            double index = (percentile / 100.0) * (values.Count - 1);
            int lower = (int)Math.Floor(index);
            int upper = (int)Math.Ceiling(index);

            // A whole index makes lower equal upper, so the value is returned without
            // interpolation.
            if (lower == upper || upper >= values.Count)
                return values[lower];

            double weight = index - lower;
            return values[lower] + weight * (values[upper] - values[lower]);
        }

        /// <summary>
        /// Registers the metric names UpdateBaseline and CheckForAnomalies use; a name left out
        /// here is skipped by both UpdateMetric and CheckMetricAnomaly.
        /// </summary>
        private void InitializeMetrics()
        {
            string[] metricNames = { "PacketRate", "ByteRate", "ConnectionRate",
                "TcpPercentage", "UdpPercentage", "IcmpPercentage", "AvgPayloadSize" };

            foreach (var name in metricNames)
            {
                _metrics[name] = new EwmaTracker(_ewmaAlpha);
                _slidingWindows[name] = new List<TimestampedValue>();
            }
        }

        /// <summary>
        /// Trims entries older than the new value's timestamp minus the window size, so trimming
        /// follows sample times, not the clock at check time.
        /// </summary>
        private void UpdateMetric(string name, double value, DateTime timestamp)
        {
            EwmaTracker tracker;
            if (_metrics.TryGetValue(name, out tracker))
            {
                tracker.Update(value);
            }

            List<TimestampedValue> window;
            if (_slidingWindows.TryGetValue(name, out window))
            {
                lock (window)
                {
                    window.Add(new TimestampedValue { Timestamp = timestamp, Value = value });
                    var cutoff = timestamp - _slidingWindowSize;
                    window.RemoveAll(v => v.Timestamp < cutoff);
                }
            }
        }

        /// <summary>
        /// Incremental mean, mutating the stored object in place: an average of 100 over 4 samples
        /// plus a new rate of 150 gives count 5 and average 100 + 50 / 5 = 110.
        /// </summary>
        private void UpdateHourlyBaseline(int hour, double packetRate, double byteRate)
        {
            _hourlyBaselines.AddOrUpdate(hour,
                new HourlyBaseline { Hour = hour, AvgPacketRate = packetRate, AvgByteRate = byteRate, SampleCount = 1 },
                (key, existing) =>
                {
                    existing.SampleCount++;
                    existing.AvgPacketRate = existing.AvgPacketRate + (packetRate - existing.AvgPacketRate) / existing.SampleCount;
                    existing.AvgByteRate = existing.AvgByteRate + (byteRate - existing.AvgByteRate) / existing.SampleCount;
                    return existing;
                });
        }

        /// <summary>
        /// Tests the newest value three ways, in the order z-score, IQR, Grubbs; only the first
        /// that fires is reported, so each metric yields at most one anomaly per call.
        /// </summary>
        private List<NetworkAnomaly> CheckMetricAnomaly(string metricName, AnomalyType type)
        {
            var anomalies = new List<NetworkAnomaly>();
            EwmaTracker tracker;
            if (!_metrics.TryGetValue(metricName, out tracker))
                return anomalies;

            // Fewer than ten tracker samples means fewer than ten rate windows have closed.
            if (tracker.SampleCount < 10)
                return anomalies;

            double current = tracker.LastValue;
            // The pre-update mean and deviation, so the value is not scored against a baseline it
            // has already pulled toward itself.
            double mean = tracker.PreviousEwma;
            double stdDev = tracker.PreviousStandardDeviation;

            // A near-flat history would turn any change into an extreme score, so the metric is
            // skipped entirely, IQR and Grubbs tests included.
            if (stdDev < 0.001)
                return anomalies;

            // Example: previous mean 100, deviation 3 and current 112 give z = 4, above the
            // default threshold of 3, with confidence 0.8.
            double zScore = Math.Abs(current - mean) / stdDev;

            if (zScore > _zScoreThreshold)
            {
                anomalies.Add(new NetworkAnomaly
                {
                    MetricName = metricName,
                    Description = string.Format("{0} anomaly detected: Z-score={1:F2}, current={2:F2}, expected={3:F2}",
                        metricName, zScore, current, mean),
                    ExpectedValue = mean,
                    ActualValue = current,
                    Deviation = stdDev,
                    Timestamp = DateTime.UtcNow,
                    Type = type,
                    ZScore = zScore,
                    Confidence = CalculateConfidence(zScore)
                });
            }

            List<TimestampedValue> window;
            if (_slidingWindows.TryGetValue(metricName, out window))
            {
                List<double> values;
                lock (window)
                {
                    // The window already holds the current value, because UpdateMetric adds it
                    // before any check runs.
                    values = window.Select(v => v.Value).OrderBy(v => v).ToList();
                }

                if (values.Count >= 20)
                {
                    // Quartiles are taken by position without interpolation: with 20 sorted
                    // values, indices 5 and 15. The bounds lie 1.5 IQR beyond them, and confidence
                    // is the distance past a bound in IQR units, capped at 1.
                    double q1 = values[(int)(values.Count * 0.25)];
                    double q3 = values[(int)(values.Count * 0.75)];
                    double iqr = q3 - q1;
                    double lowerBound = q1 - 1.5 * iqr;
                    double upperBound = q3 + 1.5 * iqr;

                    if (current < lowerBound || current > upperBound)
                    {
                        if (!anomalies.Any(a => a.MetricName == metricName))
                        {
                            anomalies.Add(new NetworkAnomaly
                            {
                                MetricName = metricName,
                                Description = string.Format("{0} IQR anomaly: value={1:F2}, bounds=[{2:F2}, {3:F2}]",
                                    metricName, current, lowerBound, upperBound),
                                ExpectedValue = (q1 + q3) / 2,
                                ActualValue = current,
                                Deviation = iqr,
                                Timestamp = DateTime.UtcNow,
                                Type = type,
                                ZScore = zScore,
                                Confidence = current > upperBound
                                    ? Math.Min(1.0, (current - upperBound) / (iqr + 0.001))
                                    : Math.Min(1.0, (lowerBound - current) / (iqr + 0.001))
                            });
                        }
                    }
                }

                if (values.Count >= 8)
                {
                    // The statistic is the distance from the window mean in sample standard
                    // deviations; the threshold comes from a step table by window size.
                    double grubbsValue = GrubbsTest(values, current);
                    double criticalValue = GetGrubbsCriticalValue(values.Count);

                    if (grubbsValue > criticalValue)
                    {
                        if (!anomalies.Any(a => a.MetricName == metricName))
                        {
                            anomalies.Add(new NetworkAnomaly
                            {
                                MetricName = metricName,
                                Description = string.Format("{0} Grubbs test outlier: G={1:F2}, value={2:F2}",
                                    metricName, grubbsValue, current),
                                ExpectedValue = values.Average(),
                                ActualValue = current,
                                Deviation = stdDev,
                                Timestamp = DateTime.UtcNow,
                                Type = type,
                                ZScore = grubbsValue,
                                Confidence = Math.Min(1.0, grubbsValue / 5.0)
                            });
                        }
                    }
                }
            }

            return anomalies;
        }

        /// <summary>
        /// Needs at least five distinct destination ports and 100 counted packets. Shares sum to
        /// 100, so at most one port can exceed 50%; the expected value is an even split over the
        /// top ports, such as 100 / 20 = 5%, and a 60% share gives confidence 0.75.
        /// </summary>
        private List<NetworkAnomaly> CheckPortDistributionAnomaly()
        {
            var anomalies = new List<NetworkAnomaly>();
            var topPorts = _portDistribution
                .OrderByDescending(kvp => kvp.Value)
                .Take(20)
                .ToList();

            if (topPorts.Count < 5) return anomalies;

            long totalPackets = _portDistribution.Values.Sum();
            if (totalPackets < 100) return anomalies;

            foreach (var portEntry in topPorts)
            {
                double percentage = (portEntry.Value / (double)totalPackets) * 100;

                if (percentage > 50.0)
                {
                    anomalies.Add(new NetworkAnomaly
                    {
                        MetricName = $"Port_{portEntry.Key}_Distribution",
                        Description = $"Port {portEntry.Key} accounts for {percentage:F1}% of all connections",
                        ExpectedValue = 100.0 / topPorts.Count,
                        ActualValue = percentage,
                        Deviation = percentage - (100.0 / topPorts.Count),
                        Timestamp = DateTime.UtcNow,
                        Type = AnomalyType.PortDistribution,
                        Confidence = Math.Min(1.0, percentage / 80.0)
                    });
                }
            }

            return anomalies;
        }

        /// <summary>
        /// Compares the latest window's rates with the running average for the current UTC hour,
        /// which already includes those rates. A zero current rate is skipped, so a full stop in
        /// traffic is not reported here.
        /// </summary>
        private List<NetworkAnomaly> CheckSeasonalAnomaly()
        {
            var anomalies = new List<NetworkAnomaly>();
            int currentHour = DateTime.UtcNow.Hour;

            HourlyBaseline baseline;
            if (!_hourlyBaselines.TryGetValue(currentHour, out baseline))
                return anomalies;

            if (baseline.SampleCount < 10)
                return anomalies;

            if (_currentPacketRate > 0 && baseline.AvgPacketRate > 0)
            {
                // A rate of 400 against an average of 100 gives ratio 4 and confidence min(1, 3 /
                // 3) = 1.
                double ratio = _currentPacketRate / baseline.AvgPacketRate;
                if (ratio > 3.0 || ratio < 0.1)
                {
                    anomalies.Add(new NetworkAnomaly
                    {
                        MetricName = "SeasonalPacketRate",
                        Description = $"Packet rate deviates from hourly baseline: current={_currentPacketRate:F1}, expected={baseline.AvgPacketRate:F1} (hour {currentHour})",
                        ExpectedValue = baseline.AvgPacketRate,
                        ActualValue = _currentPacketRate,
                        Deviation = Math.Abs(_currentPacketRate - baseline.AvgPacketRate),
                        Timestamp = DateTime.UtcNow,
                        Type = AnomalyType.PacketRate,
                        Confidence = Math.Min(1.0, Math.Abs(ratio - 1.0) / 3.0)
                    });
                }
            }

            if (_currentByteRate > 0 && baseline.AvgByteRate > 0)
            {
                double ratio = _currentByteRate / baseline.AvgByteRate;
                if (ratio > 3.0 || ratio < 0.1)
                {
                    anomalies.Add(new NetworkAnomaly
                    {
                        MetricName = "SeasonalByteRate",
                        Description = $"Byte rate deviates from hourly baseline: current={_currentByteRate:F1}, expected={baseline.AvgByteRate:F1} (hour {currentHour})",
                        ExpectedValue = baseline.AvgByteRate,
                        ActualValue = _currentByteRate,
                        Deviation = Math.Abs(_currentByteRate - baseline.AvgByteRate),
                        Timestamp = DateTime.UtcNow,
                        Type = AnomalyType.ByteRate,
                        Confidence = Math.Min(1.0, Math.Abs(ratio - 1.0) / 3.0)
                    });
                }
            }

            return anomalies;
        }

        /// <summary>
        /// Uses the n − 1 sample deviation of the whole window, tested value included; returns 0
        /// below three values or for a near-flat window, and 0 never exceeds any table value.
        /// </summary>
        private double GrubbsTest(List<double> values, double testValue)
        {
            if (values.Count < 3) return 0;

            double mean = values.Average();
            double stdDev = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));

            if (stdDev < 0.001) return 0;

            return Math.Abs(testValue - mean) / stdDev;
        }

        /// <summary>
        /// Step lookup: 8 values fall in the up-to-10 band and give 2.18; more than 100 values give
        /// 3.48.
        /// </summary>
        private double GetGrubbsCriticalValue(int n)
        {
            if (n <= 3) return 1.15;
            if (n <= 5) return 1.67;
            if (n <= 7) return 1.94;
            if (n <= 10) return 2.18;
            if (n <= 15) return 2.41;
            if (n <= 20) return 2.56;
            if (n <= 25) return 2.66;
            if (n <= 30) return 2.75;
            if (n <= 50) return 2.96;
            if (n <= 100) return 3.21;
            return 3.48;
        }

        /// <summary>
        /// Steps by |z|, then rises 0.05 per unit above 4 up to 1.0; a z of 6 gives 0.9.
        /// </summary>
        private double CalculateConfidence(double zScore)
        {
            double absZ = Math.Abs(zScore);
            if (absZ <= 1.0) return 0.0;
            if (absZ <= 2.0) return 0.2;
            if (absZ <= 3.0) return 0.5;
            if (absZ <= 4.0) return 0.8;
            return Math.Min(1.0, 0.8 + (absZ - 4.0) * 0.05);
        }
    }
}
