/*
 * Plain data holders for the rows of the fleet, user, policy and update lists. Each class carries
 * preformatted strings and WPF brushes, so the code that fills a row does all the formatting and a
 * bound view only displays the values. There are no methods and no shared state, and nothing here
 * checks that the fields agree with each other.
 */
using System;
using System.Windows.Media;
using Quarivio.Core;
using Quarivio.Core.Fleet;

namespace Quarivio.Views
{
    /// <summary>
    /// Keeps the raw values (online flag, last-seen time, the FleetPeer itself) next to their
    /// formatted text, so a row can be traced back to its peer.
    /// </summary>
    public class DeviceRow
    {
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public string StatusText { get; set; }
        public Brush StatusBrush { get; set; }
        public string SecondaryText { get; set; }
        public bool IsOnline { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public FleetPeer Peer { get; set; }
    }

    public class FleetAuditRow
    {
        public string HeaderText { get; set; }
        public string DetailText { get; set; }
        public string TimeText { get; set; }
        public Brush StatusBrush { get; set; }
    }

    /// <summary>
    /// Role holds the enum, while HeaderText, DetailText and StatusText are free text that nothing
    /// here derives from it.
    /// </summary>
    public class UserRow
    {
        public string Username { get; set; }
        public UserRole Role { get; set; }
        public string HeaderText { get; set; }
        public string DetailText { get; set; }
        public string StatusText { get; set; }
        public Brush StatusBrush { get; set; }
        /// <summary>
        /// The three flags are independent; no code here keeps them in step with StatusText or
        /// StatusBrush.
        /// </summary>
        public bool IsLocked { get; set; }
        public bool IsClaimed { get; set; }
        public bool IsRemote { get; set; }
    }

    /// <summary>
    /// The counters are stored as text, so any ordering over them compares strings: "10" sorts
    /// before "9".
    /// </summary>
    public class FleetTelemetryRow
    {
        public string DeviceId { get; set; }
        public string HeaderText { get; set; }
        public string SubText { get; set; }
        public Brush OnlineBrush { get; set; }
        public string ThreatsToday { get; set; }
        public string FilesToday { get; set; }
        public string Quarantine { get; set; }
        public string Uptime { get; set; }
        public string LastSeen { get; set; }
    }

    public class PolicyFieldRow
    {
        public string Label { get; set; }
        public string FieldName { get; set; }
        /// <summary>
        /// Mode is an unchecked string; any value is accepted.
        /// </summary>
        public string Mode { get; set; }
    }

    public class PolicyHistoryRow
    {
        public string VersionText { get; set; }
        public string TimeText { get; set; }
        public string ActorText { get; set; }
        public string TooltipText { get; set; }
    }

    public class UpdateDeploymentRow
    {
        public string HeaderText { get; set; }
        public string SubText { get; set; }
        public string ProgressText { get; set; }
        public string StateText { get; set; }
        public Brush StatusBrush { get; set; }
    }
}
