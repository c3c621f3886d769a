/*
 * Scores DNS query names for signs of tunnelling by combining measures of the name itself
 * (character entropy, label count, length) with history kept per base domain (queries in the last
 * minute, record types seen, average response size). AnalyzeQuery normalizes the name and skips
 * whitelisted names. It files the query under its last two labels in a shared dictionary of
 * DomainStats, then turns four measures into Gaussian likelihood ratios and blends them with the
 * configured weights. An alert is returned when one of three threshold rules fires or the blended
 * score exceeds 0.7; otherwise the result is null. RecordResponseSize only updates domains that
 * AnalyzeQuery has already created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// Advanced, zero-dependency DNS tunneling detection engine.
    /// Uses 6-factor heuristic analysis with Gaussian-based anomaly detection.
    /// </summary>
    public class DnsTunnelDetector
    {
        /// <summary>
        /// Keyed by base domain, the last two labels of the lowercased name with any trailing dot
        /// removed. Entries are created lazily by AnalyzeQuery and dropped by PurgeOldEntries or
        /// Reset.
        /// </summary>
        private readonly ConcurrentDictionary<string, DomainStats> _domainStats;
        /// <summary>
        /// Uses a case-insensitive comparer. AddToWhitelist, RemoveFromWhitelist and IsWhitelisted
        /// lock on the set itself, separately from _lock.
        /// </summary>
        private readonly HashSet<string> _whitelist;
        /// <summary>
        /// Serializes calls into DomainStats, whose List, Dictionary and HashSet members have no
        /// locking of their own.
        /// </summary>
        private readonly object _lock = new object();

        // Threshold configuration
        private double _entropyThreshold;
        /// <summary>
        /// Each threshold is used twice: as a hard cutoff in the alert rules and as the anchor for
        /// the malicious Gaussian mean in AnalyzeQuery.
        /// </summary>
        private int _depthThreshold;
        private int _lengthThreshold;
        private int _frequencyThreshold;

        // Weight configuration
        private double _entropyWeight;
        /// <summary>
        /// Each weight multiplies one factor clamped to [0,1]. The weights sum to 1.0 here, and
        /// SetWeights keeps them that way, so the blended score is a weighted mean.
        /// </summary>
        private double _depthWeight;
        private double _lengthWeight;
        private double _frequencyWeight;
        private double _recordTypeWeight;
        private double _responseSizeWeight;

        // Statistics
        private long _totalQueriesAnalyzed;
        private long _totalAlertsRaised;

        public long TotalQueriesAnalyzed { get { return _totalQueriesAnalyzed; } }
        public long TotalAlertsRaised { get { return _totalAlertsRaised; } }

        /// <summary>
        /// Initializes DNS tunnel detector with default thresholds.
        /// </summary>
        public DnsTunnelDetector()
        {
            _domainStats = new ConcurrentDictionary<string, DomainStats>();
            _whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Default thresholds
            _entropyThreshold = 3.5;
            _depthThreshold = 4;
            _lengthThreshold = 50;
            _frequencyThreshold = 10;

            // Default weights (sum = 1.0)
            _entropyWeight = 0.30;
            _depthWeight = 0.15;
            _lengthWeight = 0.15;
            _frequencyWeight = 0.20;
            _recordTypeWeight = 0.10;
            _responseSizeWeight = 0.10;

            // Load default whitelist
            LoadDefaultWhitelist();
        }

        /// <summary>
        /// Initializes with custom thresholds.
        /// </summary>
        public DnsTunnelDetector(double entropyThreshold, int depthThreshold, int lengthThreshold, int frequencyThreshold)
        {
            _domainStats = new ConcurrentDictionary<string, DomainStats>();
            _whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only the thresholds are custom; the weights are the same defaults as the
            // parameterless constructor.
            _entropyThreshold = entropyThreshold;
            _depthThreshold = depthThreshold;
            _lengthThreshold = lengthThreshold;
            _frequencyThreshold = frequencyThreshold;

            _entropyWeight = 0.30;
            _depthWeight = 0.15;
            _lengthWeight = 0.15;
            _frequencyWeight = 0.20;
            _recordTypeWeight = 0.10;
            _responseSizeWeight = 0.10;

            LoadDefaultWhitelist();
        }

        // ─── Whitelist Management ───

        private void LoadDefaultWhitelist()
        {
            // Each entry also matches any name ending in "." plus the entry, so one base domain
            // covers all of its subdomains.
            var defaults = new[]
            {
                "cloudfront.net", "akamaiedge.net", "akamai.net", "akadns.net", "cloudflare.com",
                "cloudflare-dns.com", "fastly.net", "fastly.com", "amazonaws.com", "azure.com",
                "azurefd.net", "azureedge.net", "googleusercontent.com", "googleapis.com", "google.com",
                "gstatic.com", "cdninstagram.com", "fbcdn.net", "facebook.com", "aaplimg.com",
                "apple.com", "icloud.com", "mzstatic.com", "microsoft.com", "msedge.net",
                "msftconnecttest.com", "windows.net", "windowsupdate.com", "office.com", "office365.com",
                "edgecastcdn.net", "stackpathdns.com", "limelight.com", "cdn77.org", "keycdn.com",
                "maxcdn.com", "bootstrapcdn.com", "jquery.com", "jsdelivr.net", "unpkg.com",
                "cdnjs.cloudflare.com", "github.com", "github.io", "githubusercontent.com", "twimg.com",
                "twitter.com", "t.co", "linkedin.com", "licdn.com", "youtube.com", "ytimg.com",
                "googlevideo.com", "spotify.com", "scdn.co", "netflix.com", "nflxvideo.net",
                "whatsapp.net", "whatsapp.com", "signal.org", "telegram.org", "zoom.us", "zoomgov.com",
                "teams.microsoft.com", "skype.com", "outlook.com", "live.com", "hotmail.com",
                "yahoo.com", "yimg.com", "bing.com", "duckduckgo.com", "wikipedia.org", "wikimedia.org",
                "reddit.com", "redditmedia.com", "redditstatic.com", "amazon.com", "ssl-images-amazon.com",
                "ebay.com", "paypal.com", "stripe.com", "docker.com", "docker.io", "npmjs.org",
                "npmjs.com", "pypi.org", "pythonhosted.org", "nuget.org", "rubygems.org"
            };

            foreach (var d in defaults) _whitelist.Add(d);
        }

        public void AddToWhitelist(string domain)
        {
            // Null or empty input is ignored silently; stored entries are lowercased.
            if (!string.IsNullOrEmpty(domain))
                lock (_whitelist) _whitelist.Add(domain.ToLowerInvariant());
        }

        public void RemoveFromWhitelist(string domain)
        {
            if (!string.IsNullOrEmpty(domain))
                lock (_whitelist) _whitelist.Remove(domain.ToLowerInvariant());
        }

        public bool IsWhitelisted(string queryName)
        {
            if (string.IsNullOrEmpty(queryName)) return false;
            // Normalizes the same way as AnalyzeQuery, so a trailing root dot does not prevent a
            // match.
            string q = queryName.ToLowerInvariant().TrimEnd('.');

            lock (_whitelist) foreach (var whitelisted in _whitelist)
            {
                if (q.Equals(whitelisted, StringComparison.OrdinalIgnoreCase))
                    return true;
                // The leading dot makes this a label match: "a.b.github.com" matches "github.com",
                // but "notgithub.com" does not. Every entry is scanned linearly.
                if (q.EndsWith("." + whitelisted, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ─── Core Analysis ───

        /// <summary>
        /// Analyzes a DNS query for tunnel indicators.
        /// </summary>
        public DnsTunnelAlert AnalyzeQuery(string queryName, string recordType)
        {
            // Null or empty names return null before the counter is incremented.
            if (string.IsNullOrEmpty(queryName)) return null;
            _totalQueriesAnalyzed++;

            // "Foo.Example.COM." and "foo.example.com" normalize to the same string and therefore
            // share statistics.
            string normalized = queryName.ToLowerInvariant().TrimEnd('.');

            if (IsWhitelisted(normalized)) return null;

            string baseDomain = ExtractBaseDomain(normalized);

            // GetOrAdd creates the DomainStats on the first query for a base domain; later queries
            // for any subdomain reuse it.
            var stats = _domainStats.GetOrAdd(baseDomain, k => new DomainStats(k));

            lock (_lock)
            {
                // Recording happens before the rate is read, so the current query counts in its
                // own per-minute frequency and its record type counts toward the distinct-type
                // bonus.
                stats.RecordQuery(normalized, recordType);
            }

            double entropy = CalculateLabelEntropy(normalized);
            int depth = CalculateSubdomainDepth(normalized);
            int length = normalized.Length;
            int frequency;
            lock (_lock) frequency = stats.GetQueriesPerMinute();
            double typeScore = CalculateRecordTypeScore(recordType, stats);
            // Linear up to 512 bytes. An average of 256 gives 0.5, and anything above 512 gives
            // 1.0. A domain with no recorded responses has an average of 0 and scores 0.
            double sizeScore = stats.AverageResponseSize > 512 ? 1.0 : (stats.AverageResponseSize / 512);

            // Gaussian anomaly scoring per factor
            double entropyAnomaly = GaussianLikelihoodRatio(entropy, 2.0, 0.8, _entropyThreshold + 0.5, 0.3);
            // Each factor compares a benign bell curve with a malicious one centred just past the
            // threshold. For entropy 3.5 with the default threshold, the benign density (mean 2.0,
            // sd 0.8) is about 0.086 and the malicious density (mean 4.0, sd 0.3) is about 0.332,
            // giving 0.332/(0.332+0.086) ≈ 0.79.
            double depthAnomaly = GaussianLikelihoodRatio(depth, 2.0, 1.0, _depthThreshold + 2.0, 1.0);
            double lengthAnomaly = GaussianLikelihoodRatio(length, 20, 10, _lengthThreshold + 15, 8);
            double frequencyAnomaly = GaussianLikelihoodRatio(frequency, 3.0, 2.0, _frequencyThreshold + 5, 3);

            // The record-type and response-size scores enter directly, without the Gaussian step.
            double combinedScore = (_entropyWeight * Clamp01(entropyAnomaly)) +
                                   (_depthWeight * Clamp01(depthAnomaly)) +
                                   (_lengthWeight * Clamp01(lengthAnomaly)) +
                                   (_frequencyWeight * Clamp01(frequencyAnomaly)) +
                                   (_recordTypeWeight * Clamp01(typeScore)) +
                                   (_responseSizeWeight * Clamp01(sizeScore));

            combinedScore = Clamp01(combinedScore);

            // Determine if this is an alert
            bool isAlert = false;
            string reason = "";

            // The rules are tried in order, and only the first match supplies the reason. With the
            // default thresholds, an entropy of 3.8 on a name with five dots (depth 5 > 4) fires
            // the first rule.
            if (entropy > _entropyThreshold && depth > _depthThreshold)
            {
                isAlert = true;
                reason = $"High entropy ({entropy:F2}) with deep subdomains ({depth})";
            }
            else if (length > _lengthThreshold && entropy > _entropyThreshold)
            {
                isAlert = true;
                reason = $"Long query ({length}) with high entropy ({entropy:F2})";
            }
            else if (frequency > _frequencyThreshold && entropy > 3.0)
            {
                isAlert = true;
                reason = $"High frequency ({frequency}/min) with elevated entropy ({entropy:F2})";
            }
            else if (combinedScore > 0.7)
            {
                isAlert = true;
                reason = $"Combined score {combinedScore:F3} exceeds threshold";
            }

            if (!isAlert) return null;

            _totalAlertsRaised++;

            // Domain is the base domain, not the full query. QueryCount is the cumulative total
            // for that base domain, not the one-minute count. A null record type is reported as
            // "A".
            return new DnsTunnelAlert
            {
                Domain = baseDomain,
                Entropy = entropy,
                SubdomainDepth = depth,
                QueryLength = length,
                QueryCount = stats.TotalQueries,
                Score = combinedScore,
                DetectedAt = DateTime.UtcNow,
                RecordType = recordType ?? "A",
                EntropyThreshold = _entropyThreshold,
                Reason = reason
            };
        }

        /// <summary>
        /// Records response size for a query (affects scoring).
        /// </summary>
        public void RecordResponseSize(string queryName, int responseSize)
        {
            if (string.IsNullOrEmpty(queryName)) return;
            // Uses the same normalization and base-domain extraction as AnalyzeQuery so the key
            // matches. Domains never analyzed are ignored rather than created.
            string baseDomain = ExtractBaseDomain(queryName.ToLowerInvariant().TrimEnd('.'));

            DomainStats stats;
            if (_domainStats.TryGetValue(baseDomain, out stats))
            {
                lock (_lock)
                {
                    stats.RecordResponseSize(responseSize);
                }
            }
        }

        // ─── Heuristic Calculations ───

        /// <summary>
        /// Shannon entropy of all characters in the query name (excluding dots).
        /// </summary>
        public double CalculateLabelEntropy(string queryName)
        {
            if (string.IsNullOrEmpty(queryName)) return 0;

            // Dots are removed and the base-domain labels are included, so the result is bits per
            // character over the whole name. For example, "aab" gives -(2/3·log2(2/3) +
            // 1/3·log2(1/3)) ≈ 0.918.
            string cleaned = queryName.Replace(".", "");
            if (cleaned.Length == 0) return 0;

            var charCounts = new Dictionary<char, int>();
            foreach (char c in cleaned)
            {
                if (charCounts.ContainsKey(c)) charCounts[c]++;
                else charCounts[c] = 1;
            }

            double entropy = 0;
            int total = cleaned.Length;

            foreach (var kvp in charCounts)
            {
                double prob = (double)kvp.Value / total;
                if (prob > 0)
                    entropy -= prob * Math.Log(prob, 2);
            }

            return entropy;
        }

        /// <summary>
        /// Number of dot-separated labels minus the final label (base domain).
        /// </summary>
        public int CalculateSubdomainDepth(string queryName)
        {
            if (string.IsNullOrEmpty(queryName)) return 0;
            // Depth counts the base domain's own first label too: "example.com" gives 1 and
            // "a.b.example.com" gives 3.
            var labels = queryName.Split('.');
            if (labels.Length == 0) return 0;
            return labels.Length - 1;
        }

        private double CalculateRecordTypeScore(string recordType, DomainStats stats)
        {
            // A null or empty type adds nothing to the record-type factor.
            if (string.IsNullOrEmpty(recordType)) return 0;

            string rt = recordType.ToUpperInvariant();
            double baseScore = 0;

            // Types not listed here score 0.5.
            if (rt == "TXT") baseScore = 0.8;
            else if (rt == "NULL") baseScore = 0.9;
            else if (rt == "CNAME") baseScore = 0.5;
            else if (rt == "MX") baseScore = 0.6;
            else if (rt == "SRV") baseScore = 0.4;
            else if (rt == "AAAA") baseScore = 0.2;
            else if (rt == "A") baseScore = 0.1;
            else if (rt == "NS") baseScore = 0.3;
            else if (rt == "ANY") baseScore = 0.7;
            else baseScore = 0.5;

            // Bonus: many different record types to same domain = suspicious
            if (stats.GetUniqueRecordTypes() > 3)
                baseScore += 0.2;

            return Clamp01(baseScore);
        }

        /// <summary>
        /// Gaussian likelihood ratio: returns value in [0,1] where
        /// 1.0 = definitely anomalous, 0.0 = definitely normal.
        /// </summary>
        private double GaussianLikelihoodRatio(double value,
            double benignMean, double benignStdDev,
            double maliciousMean, double maliciousStdDev)
        {
            // This is the posterior probability of the malicious curve with equal priors. When the
            // value lies far from both means, both densities hit the floor and the result is 0.5.
            double benignProb = GaussianPdf(value, benignMean, benignStdDev);
            double maliciousProb = GaussianPdf(value, maliciousMean, maliciousStdDev);

            // Floor probabilities to avoid division by zero
            const double epsilon = 1e-30;
            if (benignProb < epsilon) benignProb = epsilon;
            if (maliciousProb < epsilon) maliciousProb = epsilon;

            return maliciousProb / (maliciousProb + benignProb);
        }

        private double GaussianPdf(double x, double mean, double stdDev)
        {
            // A non-positive standard deviation yields density 0, which the caller's floor then
            // lifts to epsilon.
            if (stdDev <= 0) return 0;
            double exponent = -0.5 * Math.Pow((x - mean) / stdDev, 2);
            // Normal density: exp(-z²/2) / (σ·√(2π)), with z = (x - mean)/σ.
            return (1.0 / (stdDev * Math.Sqrt(2 * Math.PI))) * Math.Exp(exponent);
        }

        private double Clamp01(double value)
        {
            if (value < 0) return 0;
            if (value > 1) return 1;
            return value;
        }

        private string ExtractBaseDomain(string queryName)
        {
            if (string.IsNullOrEmpty(queryName)) return queryName;

            var labels = queryName.Split('.');
            // Names with one or two labels, such as "localhost" or "example.com", are returned
            // unchanged. Otherwise only the last two labels are kept: "x.y.example.com" becomes
            // "example.com", and "a.example.co.uk" becomes "co.uk".
            if (labels.Length <= 2) return queryName; // Already a simple domain

            // Base domain = last 2 labels (e.g., example.com)
            return labels[labels.Length - 2] + "." + labels[labels.Length - 1];
        }

        /// <summary>
        /// Gets statistics for a specific domain.
        /// </summary>
        public DomainStats GetDomainStats(string domain)
        {
            DomainStats stats;
            // The key must be in the stored form (lowercased base domain). Returns null when the
            // domain is not tracked.
            _domainStats.TryGetValue(domain, out stats);
            return stats;
        }

        /// <summary>
        /// Gets all tracked domain statistics.
        /// </summary>
        public List<DomainStats> GetAllTrackedDomains()
        {
            // The list is a snapshot, but the DomainStats objects in it are the live shared
            // instances.
            return _domainStats.Values.ToList();
        }

        /// <summary>
        /// Gets domains with scores above a threshold.
        /// </summary>
        public List<DomainStats> GetSuspiciousDomains(double minScore)
        {
            var result = new List<DomainStats>();
            foreach (var kvp in _domainStats)
            {
                var stats = kvp.Value;
                // The entropy here is of the stored base domain string, not of any queried
                // subdomain.
                double entropy = CalculateLabelEntropy(stats.Domain);
                int depth = stats.MaxSubdomainDepth;
                int freq = stats.GetQueriesPerMinute();

                // Quick score
                double quickScore = 0;
                // The increments sum to at most 1.0. For example, exceeding only the depth and
                // frequency thresholds gives 0.5, which passes a minScore of 0.5.
                if (entropy > _entropyThreshold) quickScore += 0.3;
                if (depth > _depthThreshold) quickScore += 0.2;
                if (freq > _frequencyThreshold) quickScore += 0.3;
                if (stats.MaxQueryLength > _lengthThreshold) quickScore += 0.2;

                if (quickScore >= minScore)
                    result.Add(stats);
            }
            return result;
        }

        /// <summary>
        /// Updates weight configuration for scoring.
        /// </summary>
        public void SetWeights(double entropy, double depth, double length,
                                double frequency, double recordType, double responseSize)
        {
            // The weights are rescaled to sum to 1. For example, 3,1,1,2,1,2 (total 10) becomes
            // 0.3,0.1,0.1,0.2,0.1,0.2. A non-positive total leaves the previous weights in place.
            double total = entropy + depth + length + frequency + recordType + responseSize;
            if (total <= 0) return;

            _entropyWeight = entropy / total;
            _depthWeight = depth / total;
            _lengthWeight = length / total;
            _frequencyWeight = frequency / total;
            _recordTypeWeight = recordType / total;
            _responseSizeWeight = responseSize / total;
        }

        /// <summary>
        /// Updates threshold configuration.
        /// </summary>
        public void SetThresholds(double entropyThreshold, int depthThreshold,
                                   int lengthThreshold, int frequencyThreshold)
        {
            // No validation is applied. The new values shift both the hard alert rules and the
            // malicious Gaussian means from the next AnalyzeQuery call on.
            _entropyThreshold = entropyThreshold;
            _depthThreshold = depthThreshold;
            _lengthThreshold = lengthThreshold;
            _frequencyThreshold = frequencyThreshold;
        }

        /// <summary>
        /// Removes domains that haven't been queried for a specified period.
        /// </summary>
        public void PurgeOldEntries(TimeSpan maxAge)
        {
            var cutoff = DateTime.UtcNow - maxAge;
            var keysToRemove = new List<string>();

            foreach (var kvp in _domainStats)
            {
                // Staleness is judged by LastQueryTime. A removed domain starts from fresh
                // statistics on its next query.
                if (kvp.Value.LastQueryTime < cutoff)
                    keysToRemove.Add(kvp.Key);
            }

            foreach (var key in keysToRemove)
            {
                DomainStats removed;
                _domainStats.TryRemove(key, out removed);
            }
        }

        /// <summary>
        /// Resets all statistics.
        /// </summary>
        public void Reset()
        {
            // The whitelist, thresholds and weights are kept.
            _domainStats.Clear();
            _totalQueriesAnalyzed = 0;
            _totalAlertsRaised = 0;
        }
    }

    /// <summary>
    /// Tracks statistics for a single domain over a time window.
    /// </summary>
    public class DomainStats
    {
        public string Domain { get; private set; }
        /// <summary>
        /// Cumulative since creation, unlike the timestamp list, which keeps only recent entries.
        /// </summary>
        public int TotalQueries { get; private set; }
        public int MaxQueryLength { get; private set; }
        public int MaxSubdomainDepth { get; private set; }
        public DateTime FirstQueryTime { get; private set; }
        public DateTime LastQueryTime { get; private set; }
        public double AverageResponseSize { get; private set; }

        /// <summary>
        /// Appended in call order, oldest first. GetQueriesPerMinute and PruneOldTimestamps both
        /// depend on this ordering.
        /// </summary>
        private readonly List<DateTime> _queryTimestamps;
        private readonly Dictionary<string, int> _recordTypeCounts;
        /// <summary>
        /// Holds full normalized query names; only their count is exposed.
        /// </summary>
        private readonly HashSet<string> _uniqueSubdomains;
        private long _totalResponseSize;
        private int _responseCount;

        public DomainStats(string domain)
        {
            Domain = domain;
            _queryTimestamps = new List<DateTime>();
            _recordTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _uniqueSubdomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Set at construction, which happens on the first AnalyzeQuery for the domain.
            FirstQueryTime = DateTime.UtcNow;
            LastQueryTime = DateTime.UtcNow;
        }

        public void RecordQuery(string fullQuery, string recordType)
        {
            var now = DateTime.UtcNow;
            TotalQueries++;
            LastQueryTime = now;

            _queryTimestamps.Add(now);
            if (fullQuery != null && fullQuery.Length > MaxQueryLength)
                MaxQueryLength = fullQuery.Length;

            if (fullQuery != null)
            {
                var labels = fullQuery.Split('.');
                // Same depth rule as CalculateSubdomainDepth.
                int depth = labels.Length - 1;
                if (depth > MaxSubdomainDepth)
                    MaxSubdomainDepth = depth;

                _uniqueSubdomains.Add(fullQuery);
            }

            if (!string.IsNullOrEmpty(recordType))
            {
                // Record types are uppercased, so "txt" and "TXT" count as one type.
                var rt = recordType.ToUpperInvariant();
                if (_recordTypeCounts.ContainsKey(rt))
                    _recordTypeCounts[rt]++;
                else
                    _recordTypeCounts[rt] = 1;
            }

            // Pruning happens on each recorded query and keeps five minutes of timestamps.
            PruneOldTimestamps(now);
        }

        public void RecordResponseSize(int size)
        {
            _totalResponseSize += size;
            _responseCount++;
            // Running mean over every recorded response; sizes 100 and 300 give 200. The sum is
            // held in a long.
            AverageResponseSize = (double)_totalResponseSize / _responseCount;
        }

        public int GetQueriesPerMinute()
        {
            var now = DateTime.UtcNow;
            var windowStart = now.AddMinutes(-1);
            int count = 0;
            // Scans from the newest entry and stops at the first timestamp older than one minute,
            // relying on the chronological order.
            for (int i = _queryTimestamps.Count - 1; i >= 0; i--)
            {
                if (_queryTimestamps[i] >= windowStart) count++;
                else break;
            }
            return count;
        }

        public int GetUniqueRecordTypes()
        {
            return _recordTypeCounts.Count;
        }

        public int GetUniqueSubdomainCount()
        {
            return _uniqueSubdomains.Count;
        }

        public Dictionary<string, int> GetRecordTypeCounts()
        {
            // Returns a copy so that callers cannot change the internal counts.
            return new Dictionary<string, int>(_recordTypeCounts);
        }

        private void PruneOldTimestamps(DateTime now)
        {
            var cutoff = now.AddMinutes(-5); // Keep 5 minutes of history
            // Removes from the front until the oldest remaining timestamp is within the cutoff.
            while (_queryTimestamps.Count > 0 && _queryTimestamps[0] < cutoff)
            {
                _queryTimestamps.RemoveAt(0);
            }
        }
    }
}
