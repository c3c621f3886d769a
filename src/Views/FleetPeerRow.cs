using System.Windows.Media;

namespace Quarivio.Views
{
    /// <summary>
    /// View model for one row in the fleet list.
    /// </summary>
    public class FleetPeerRow
    {
        /// <summary>
        /// Plain auto-properties raise no change notification, so bindings see only the values
        /// present when bound.
        /// </summary>
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public string Subtitle { get; set; }
        public Brush StatusBrush { get; set; }

        /// <summary>
        /// Badge values are separate from the status brush, so a row can carry a badge whose
        /// colours differ from its status.
        /// </summary>
        public string BadgeText { get; set; }
        public Brush BadgeForeground { get; set; }
        public Brush BadgeBackground { get; set; }
    }
}
