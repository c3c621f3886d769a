using System;
using System.Collections.Generic;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Known tracker domain and its blocking state.
    /// </summary>
    public class TrackerInfo
    {
        public string Domain { get; set; }
        public TrackerCategory Category { get; set; }
        public bool IsBlocked { get; set; }
        public string Description { get; set; }
        public DateTime BlockedAt { get; set; }

        /// <summary>
        /// BlockedAt is left at DateTime.MinValue until set, and it is not UTC-stamped like the
        /// other event types.
        /// </summary>
        public TrackerInfo()
        {
            Domain = string.Empty;
            Description = string.Empty;
        }

        /// <summary>
        /// Trackers created this way start unblocked.
        /// </summary>
        public TrackerInfo(string domain, TrackerCategory category, string description)
        {
            Domain = domain;
            Category = category;
            Description = description;
            IsBlocked = false;
        }
    }

    /// <summary>
    /// Aggregate blocking counts. Both dictionaries start empty, so read missing categories with
    /// TryGetValue rather than the indexer.
    /// </summary>
    public class TrackerStats
    {
        public int TotalTrackers { get; set; }
        public int BlockedTrackers { get; set; }
        public Dictionary<TrackerCategory, int> ByCategory { get; set; }
        public Dictionary<TrackerCategory, int> BlockedByCategory { get; set; }

        public TrackerStats()
        {
            ByCategory = new Dictionary<TrackerCategory, int>();
            BlockedByCategory = new Dictionary<TrackerCategory, int>();
        }
    }
}

namespace Quarivio.Core.Privacy
{
// Placeholder declaration; the part's issue writes it.
public sealed class TrackerBlocker { }
}
