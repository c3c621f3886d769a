/*
 * Keeps an in-memory list of threat campaigns that callers create by hand or that AutoCluster
 * builds from a batch of indicators. Each public method except the sector overload works under one
 * shared lock. Name lookups are case-insensitive and return the first match in insertion order.
 * AutoCluster sorts the indicators by time and chains those that fall close together into groups.
 * It then merges groups that share an IPv4 address or domain, and merges again by tag or actor
 * similarity. Each resulting group of two or more indicators becomes a new stored campaign, and
 * the report methods render the stored campaigns as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quarivio.Core.ThreatIntel
{
    /// <summary>
    /// Tracks threat campaigns by clustering indicators, correlating threat actors,
    /// and generating campaign intelligence reports.
    /// </summary>
    public class CampaignTracker
    {
        /// <summary>
        /// Every campaign the tracker holds, in insertion order; reads and writes go through _lock,
        /// and report ordering is applied at read time rather than kept here.
        /// </summary>
        private readonly List<CampaignInfo> _campaigns;
        /// <summary>
        /// A single monitor guards _campaigns for all public members; the private clustering
        /// helpers run only inside AutoCluster's lock and take none of their own.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Starts at 1 and is incremented on each manual creation.
        /// </summary>
        private int _nextId;

        /// <summary>
        /// Read under the lock so the count is consistent with concurrent adds from CreateCampaign
        /// or AutoCluster.
        /// </summary>
        public int CampaignCount
        {
            get { lock (_lock) return _campaigns.Count; }
        }

        public CampaignTracker()
        {
            _campaigns = new List<CampaignInfo>();
            _nextId = 1;
        }

        /// <summary>
        /// Creates a new campaign with the given name and description.
        /// </summary>
        public CampaignInfo CreateCampaign(string name, string description, string threatActor)
        {
            lock (_lock)
            {
                // Name uniqueness is not checked, so a second campaign with the same name (in any
                // casing) is stored but hidden from name lookups, which return the earlier one.
                var campaign = new CampaignInfo
                {
                    Name = name,
                    Description = description,
                    ThreatActor = threatActor,
                    StartDate = DateTime.UtcNow,
                    IsOngoing = true
                };
                _campaigns.Add(campaign);
                _nextId++;
                return campaign;
            }
        }

        /// <summary>
        /// Overload to create a campaign with target sectors.
        /// </summary>
        public CampaignInfo CreateCampaign(string name, string description, string threatActor, List<string> sectors)
        {
            // The base overload takes and releases the lock, and the sectors are assigned to the
            // returned instance afterwards; a null list becomes an empty one.
            var campaign = CreateCampaign(name, description, threatActor);
            campaign.TargetSectors = sectors ?? new List<string>();
            return campaign;
        }

        /// <summary>
        /// Adds an IOC to an existing campaign.
        /// </summary>
        public bool AddToCampaign(string campaignName, IocEntry ioc)
        {
            lock (_lock)
            {
                // Case-insensitive match, so "Op-X" and "op-x" find the same campaign.
                var campaign = _campaigns.FirstOrDefault(c => c.Name.Equals(campaignName, StringComparison.OrdinalIgnoreCase));
                if (campaign == null) return false;

                // Avoid duplicates
                if (campaign.Indicators.Any(i => i.Value == ioc.Value && i.Type == ioc.Type))
                    return false;

                // Duplicates are matched on Value with ordinal, case-sensitive equality plus Type,
                // so the same value in a different case is kept as a separate indicator.
                campaign.Indicators.Add(ioc);

                // Update campaign timestamps if this IOC is earlier
                if (ioc.AddedAt < campaign.StartDate)
                    campaign.StartDate = ioc.AddedAt;

                // The start date only moves earlier, never later, so adding an older indicator to
                // an ongoing campaign backdates it.
                return true;
            }
        }

        /// <summary>
        /// Adds a MITRE technique to a campaign.
        /// </summary>
        public bool AddTechnique(string campaignName, string techniqueId)
        {
            lock (_lock)
            {
                var campaign = _campaigns.FirstOrDefault(c => c.Name.Equals(campaignName, StringComparison.OrdinalIgnoreCase));
                if (campaign == null) return false;

                // Contains on a list is case-sensitive, so technique ids differing only in case
                // are both kept; an unknown campaign returns false, but an already-present
                // technique still returns true.
                if (!campaign.Techniques.Contains(techniqueId))
                    campaign.Techniques.Add(techniqueId);

                return true;
            }
        }

        /// <summary>
        /// Gets a campaign by name.
        /// </summary>
        public CampaignInfo GetCampaign(string name)
        {
            lock (_lock)
            {
                return _campaigns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Gets all campaigns.
        /// </summary>
        public List<CampaignInfo> GetAllCampaigns()
        {
            lock (_lock)
            {
                // Returns a new list, so adding or removing entries does not affect the tracker,
                // but the CampaignInfo objects are the same instances the tracker holds.
                return new List<CampaignInfo>(_campaigns);
            }
        }

        /// <summary>
        /// Gets active (ongoing) campaigns only.
        /// </summary>
        public List<CampaignInfo> GetActiveCampaigns()
        {
            lock (_lock)
            {
                return _campaigns.Where(c => c.IsOngoing).ToList();
            }
        }

        /// <summary>
        /// Gets campaigns attributed to a specific threat actor.
        /// </summary>
        public List<CampaignInfo> GetCampaignsByActor(string actorName)
        {
            lock (_lock)
            {
                // Compares each campaign's ThreatActor with OrdinalIgnoreCase; auto-clustered
                // campaigns without an attributed actor carry the literal "Unknown" and match that
                // name.
                return _campaigns.Where(c =>
                    c.ThreatActor.Equals(actorName, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        /// <summary>
        /// Marks a campaign as closed.
        /// </summary>
        public void CloseCampaign(string campaignName)
        {
            lock (_lock)
            {
                var campaign = _campaigns.FirstOrDefault(c => c.Name.Equals(campaignName, StringComparison.OrdinalIgnoreCase));
                if (campaign != null)
                {
                    // Closing stamps EndDate with the current time; closing an unknown name is
                    // silently ignored.
                    campaign.IsOngoing = false;
                    campaign.EndDate = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Auto-clusters a list of IOCs into campaigns based on temporal and infrastructure overlap.
        /// </summary>
        public List<CampaignInfo> AutoCluster(List<IocEntry> iocs)
        {
            lock (_lock)
            {
                // An empty or null batch yields no campaigns and leaves the stored list untouched.
                if (iocs == null || iocs.Count == 0)
                    return new List<CampaignInfo>();

                // TimeBasedClustering depends on this ascending AddedAt order to grow windows
                // forward.
                var sorted = iocs.OrderBy(i => i.AddedAt).ToList();
                var clusters = new List<List<IocEntry>>();

                // Step 1: Time-based clustering (7-day windows)
                clusters = TimeBasedClustering(sorted, TimeSpan.FromDays(7));

                // Step 2: Merge clusters with infrastructure overlap
                clusters = MergeByInfrastructureOverlap(clusters);

                // Step 3: Merge clusters with shared attributes
                clusters = MergeBySharedAttributes(clusters);

                // Convert clusters to campaigns
                var newCampaigns = new List<CampaignInfo>();
                int clusterNum = 1;
                foreach (var cluster in clusters)
                {
                    // Single-indicator clusters are dropped, so their indicators end up in no
                    // campaign.
                    if (cluster.Count < 2) continue; // Skip single-indicator clusters

                    string actor = DetermineClusterActor(cluster);
                    // The day stamp is taken per cluster, so a run that crosses midnight UTC could
                    // number later clusters under the next day.
                    string day = DateTime.UtcNow.ToString("yyyyMMdd");
                    // Skips numbers already taken; for example, if AutoCluster_<day>_1 and _2
                    // exist, the first new cluster becomes _3, and because clusterNum is
                    // incremented again after each add, the next becomes _4.
                    while (_campaigns.Any(c => c.Name.Equals($"AutoCluster_{day}_{clusterNum}", StringComparison.OrdinalIgnoreCase)))
                        clusterNum++;
                    // Dates come from the cluster itself: earliest AddedAt as start and latest
                    // LastSeen as end, and the campaign counts as ongoing if any member is still
                    // active.
                    var campaign = new CampaignInfo
                    {
                        Name = $"AutoCluster_{day}_{clusterNum}",
                        Description = $"Auto-clustered campaign with {cluster.Count} indicators",
                        ThreatActor = actor,
                        Indicators = new List<IocEntry>(cluster),
                        StartDate = cluster.Min(i => i.AddedAt),
                        EndDate = cluster.Max(i => i.LastSeen),
                        IsOngoing = cluster.Any(i => i.IsActive),
                        TargetSectors = ExtractTargetSectors(cluster),
                        Techniques = ExtractTechniques(cluster)
                    };

                    _campaigns.Add(campaign);
                    newCampaigns.Add(campaign);
                    clusterNum++;
                }

                return newCampaigns;
            }
        }

        /// <summary>
        /// Generates a campaign intelligence report.
        /// </summary>
        public string GenerateReport()
        {
            lock (_lock)
            {
                var report = new StringBuilder();
                report.AppendLine("Campaign Tracker Report");
                report.AppendLine($"Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}");
                report.AppendLine($"Total Campaigns: {_campaigns.Count}");
                // Counts ongoing campaigns from the same snapshot as the total, since both run
                // under the lock.
                report.AppendLine($"Active Campaigns: {_campaigns.Count(c => c.IsOngoing)}");
                report.AppendLine(new string('=', 80));

                // Newest start date first; campaigns backdated by AddToCampaign may therefore move
                // down the report.
                foreach (var c in _campaigns.OrderByDescending(c => c.StartDate))
                {
                    report.AppendLine();
                    report.AppendLine($"Campaign: {c.Name}");
                    report.AppendLine($"  Threat Actor: {c.ThreatActor}");
                    report.AppendLine($"  Description: {c.Description}");
                    report.AppendLine($"  Status: {(c.IsOngoing ? "ACTIVE" : "CLOSED")}");
                    report.AppendLine($"  Start Date: {c.StartDate:yyyy-MM-dd}");
                    // The end date is printed only for closed campaigns, since ongoing ones may
                    // hold an EndDate from clustering that is not final.
                    if (!c.IsOngoing)
                        report.AppendLine($"  End Date: {c.EndDate:yyyy-MM-dd}");

                    report.AppendLine($"  Indicators: {c.Indicators.Count}");
                    // Groups by indicator type, giving "Type=count" pairs such as two IPv4 entries
                    // and one Domain entry.
                    var breakdown = c.Indicators.GroupBy(i => i.Type)
                        .Select(g => $"{g.Key}={g.Count()}");
                    report.AppendLine($"    Breakdown: {string.Join(", ", breakdown)}");

                    if (c.Techniques.Count > 0)
                        report.AppendLine($"  Techniques: {string.Join(", ", c.Techniques)}");

                    if (c.TargetSectors.Count > 0)
                        report.AppendLine($"  Target Sectors: {string.Join(", ", c.TargetSectors)}");

                    report.AppendLine(new string('-', 60));
                }

                return report.ToString();
            }
        }

        /// <summary>
        /// Generates a detailed report for a specific campaign.
        /// </summary>
        public string GenerateReportForCampaign(string campaignName)
        {
            lock (_lock)
            {
                // A missing campaign returns a message string, not null, so callers cannot tell
                // failure apart by the return type.
                var campaign = _campaigns.FirstOrDefault(c =>
                    c.Name.Equals(campaignName, StringComparison.OrdinalIgnoreCase));
                if (campaign == null)
                    return $"Campaign '{campaignName}' not found.";

                var report = new StringBuilder();
                report.AppendLine($"Campaign Detail Report: {campaign.Name}");
                report.AppendLine(new string('=', 80));
                report.AppendLine($"Threat Actor: {campaign.ThreatActor}");
                report.AppendLine($"Description: {campaign.Description}");
                report.AppendLine($"Status: {(campaign.IsOngoing ? "ACTIVE" : "CLOSED")}");
                // Ongoing campaigns show "Present" instead of EndDate, even when clustering has
                // set one.
                report.AppendLine($"Period: {campaign.StartDate:yyyy-MM-dd} to " +
                    $"{(campaign.IsOngoing ? "Present" : campaign.EndDate.ToString("yyyy-MM-dd"))}");
                report.AppendLine();
                report.AppendLine("Indicators of Compromise:");
                // Sorted by Type so indicators of one kind print together; order within a type
                // follows insertion.
                foreach (var ioc in campaign.Indicators.OrderBy(i => i.Type))
                {
                    report.AppendLine($"  [{ioc.Type}] {ioc.Value} " +
                        $"(Severity: {ioc.Severity}, Confidence: {ioc.Confidence}%)");
                }
                report.AppendLine();
                report.AppendLine("MITRE ATT&CK Techniques:");
                foreach (var technique in campaign.Techniques)
                {
                    report.AppendLine($"  {technique}");
                }

                return report.ToString();
            }
        }

        #region Clustering Helpers

        /// <summary>
        /// Builds chained windows: each joined item extends the window end to its own AddedAt plus
        /// the window. With a 7-day window, items at days 0, 5, 11 and 20 give the ends 7, 12 and
        /// 18, so 0, 5 and 11 form one cluster and day 20 starts another.
        /// </summary>
        private List<List<IocEntry>> TimeBasedClustering(List<IocEntry> sorted, TimeSpan window)
        {
            var clusters = new List<List<IocEntry>>();
            if (sorted.Count == 0) return clusters;

            var current = new List<IocEntry> { sorted[0] };
            var windowEnd = sorted[0].AddedAt.Add(window);

            for (int i = 1; i < sorted.Count; i++)
            {
                // Inclusive bound, so an item exactly seven days after the current window start
                // still joins.
                if (sorted[i].AddedAt <= windowEnd)
                {
                    current.Add(sorted[i]);
                    var newEnd = sorted[i].AddedAt.Add(window);
                    // The end only grows; with sorted input newEnd is never smaller, and the check
                    // guards against unsorted input shrinking it.
                    if (newEnd > windowEnd) windowEnd = newEnd;
                }
                else
                {
                    clusters.Add(current);
                    current = new List<IocEntry> { sorted[i] };
                    windowEnd = sorted[i].AddedAt.Add(window);
                }
            }

            // The last open cluster is added after the loop, because the loop only closes a
            // cluster when a gap is found.
            clusters.Add(current);
            return clusters;
        }

        /// <summary>
        /// Merges pairwise until no pair overlaps, mutating the incoming lists in place. After each
        /// merge both loops stop and the scan restarts from the first cluster, because the enlarged
        /// cluster may now overlap ones it was already compared with.
        /// </summary>
        private List<List<IocEntry>> MergeByInfrastructureOverlap(List<List<IocEntry>> clusters)
        {
            if (clusters.Count <= 1) return clusters;

            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int a = 0; a < clusters.Count && !merged; a++)
                {
                    for (int b = a + 1; b < clusters.Count && !merged; b++)
                    {
                        if (HasInfrastructureOverlap(clusters[a], clusters[b]))
                        {
                            // Cluster b's indicators are appended to a, and b is removed so it is
                            // not compared again under a stale index.
                            clusters[a].AddRange(clusters[b]);
                            clusters.RemoveAt(b);
                            merged = true;
                        }
                    }
                }
            }

            return clusters;
        }

        /// <summary>
        /// Overlap means at least one IPv4 or Domain value appears in both clusters, compared
        /// case-insensitively; other indicator types never cause a merge.
        /// </summary>
        private bool HasInfrastructureOverlap(List<IocEntry> clusterA, List<IocEntry> clusterB)
        {
            var ipsA = new HashSet<string>(
                clusterA.Where(i => i.Type == IocType.IPv4).Select(i => i.Value),
                StringComparer.OrdinalIgnoreCase);
            var domsA = new HashSet<string>(
                clusterA.Where(i => i.Type == IocType.Domain).Select(i => i.Value),
                StringComparer.OrdinalIgnoreCase);

            foreach (var ioc in clusterB)
            {
                if (ioc.Type == IocType.IPv4 && ipsA.Contains(ioc.Value)) return true;
                if (ioc.Type == IocType.Domain && domsA.Contains(ioc.Value)) return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same restart-after-merge loop as the infrastructure pass, but merges when the
        /// similarity score is at least 0.5.
        /// </summary>
        private List<List<IocEntry>> MergeBySharedAttributes(List<List<IocEntry>> clusters)
        {
            if (clusters.Count <= 1) return clusters;

            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int a = 0; a < clusters.Count && !merged; a++)
                {
                    for (int b = a + 1; b < clusters.Count && !merged; b++)
                    {
                        // For example, tags {apt, phishing} against {phishing} give 1/2 = 0.5 and
                        // merge, while {apt, phishing} against {phishing, loader} give 1/3 and do
                        // not.
                        if (CalculateAttributeSimilarity(clusters[a], clusters[b]) >= 0.5)
                        {
                            clusters[a].AddRange(clusters[b]);
                            clusters.RemoveAt(b);
                            merged = true;
                        }
                    }
                }
            }

            return clusters;
        }

        /// <summary>
        /// Returns a Jaccard ratio, intersection size over union size, in the range 0 to 1. It is
        /// computed over tags when either cluster has tags, and over threat actor names only when
        /// neither has any.
        /// </summary>
        private double CalculateAttributeSimilarity(List<IocEntry> clusterA, List<IocEntry> clusterB)
        {
            var tagsA = new HashSet<string>(clusterA.SelectMany(i => i.Tags), StringComparer.OrdinalIgnoreCase);
            var tagsB = new HashSet<string>(clusterB.SelectMany(i => i.Tags), StringComparer.OrdinalIgnoreCase);

            // If just one side has tags, this branch is skipped and the tag ratio is 0, so the
            // actors are never compared.
            if (tagsA.Count == 0 && tagsB.Count == 0)
            {
                var actorsA = new HashSet<string>(clusterA.Where(i => !string.IsNullOrEmpty(i.ThreatActor)).Select(i => i.ThreatActor), StringComparer.OrdinalIgnoreCase);
                var actorsB = new HashSet<string>(clusterB.Where(i => !string.IsNullOrEmpty(i.ThreatActor)).Select(i => i.ThreatActor), StringComparer.OrdinalIgnoreCase);

                // A cluster with no named actors scores 0, so it never merges on this basis.
                if (actorsA.Count > 0 && actorsB.Count > 0)
                {
                    int actorUnion = actorsA.Union(actorsB, StringComparer.OrdinalIgnoreCase).Count();
                    int actorIntersect = actorsA.Intersect(actorsB, StringComparer.OrdinalIgnoreCase).Count();
                    // Actors {A, B} against {b} give 1/2 = 0.5, enough to merge in
                    // MergeBySharedAttributes.
                    return actorUnion == 0 ? 0.0 : (double)actorIntersect / actorUnion;
                }

                return 0.0;
            }

            int intersection = tagsA.Intersect(tagsB, StringComparer.OrdinalIgnoreCase).Count();
            int union = tagsA.Union(tagsB, StringComparer.OrdinalIgnoreCase).Count();
            return union == 0 ? 0.0 : (double)intersection / union;
        }

        /// <summary>
        /// Picks the actor named on the most indicators, counted case-insensitively; the first
        /// casing seen becomes the dictionary key and is the one returned.
        /// </summary>
        private string DetermineClusterActor(List<IocEntry> cluster)
        {
            var actorCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var ioc in cluster)
            {
                if (!string.IsNullOrEmpty(ioc.ThreatActor))
                {
                    if (!actorCounts.ContainsKey(ioc.ThreatActor))
                        actorCounts[ioc.ThreatActor] = 0;
                    actorCounts[ioc.ThreatActor]++;
                }
            }

            // "Unknown" is stored as a real actor name, so it is what GetCampaignsByActor matches
            // for unattributed clusters.
            if (actorCounts.Count == 0) return "Unknown";
            return actorCounts.OrderByDescending(a => a.Value).First().Key;
        }

        /// <summary>
        /// Collects the text after the "sector:" prefix on each tag, so "sector:Energy" yields
        /// "Energy". Casing variants collapse to the first one seen, and the list order follows the
        /// set's enumeration.
        /// </summary>
        private List<string> ExtractTargetSectors(List<IocEntry> cluster)
        {
            var sectors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ioc in cluster)
            {
                foreach (var tag in ioc.Tags)
                {
                    if (tag.StartsWith("sector:", StringComparison.OrdinalIgnoreCase))
                        sectors.Add(tag.Substring(7));
                }
            }
            return sectors.ToList();
        }

        /// <summary>
        /// Keeps whole tags that start with "T1" in any case and are at least five characters long,
        /// deduplicated without regard to case, so "t1234" and "T1234" count once.
        /// </summary>
        private List<string> ExtractTechniques(List<IocEntry> cluster)
        {
            var techniques = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ioc in cluster)
            {
                foreach (var tag in ioc.Tags)
                {
                    if (tag.StartsWith("T1", StringComparison.OrdinalIgnoreCase) && tag.Length >= 5)
                        techniques.Add(tag);
                }
            }
            return techniques.ToList();
        }

        #endregion
    }
}
