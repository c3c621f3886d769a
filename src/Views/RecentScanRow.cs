/*
 * A plain bag of preformatted text properties plus one WPF brush, with no logic and no change
 * notifications.
 */
namespace Quarivio.Views
{
    public class RecentScanRow
    {
        public string TypeLabel { get; set; }
        public string StartedText { get; set; }
        public string FilesText { get; set; }
        public string ThreatsText { get; set; }
        public string ThreatsToolTip { get; set; }
        /// <summary>
        /// The only property that is not a string.
        /// </summary>
        public System.Windows.Media.Brush ThreatsBrush { get; set; }
        public string DurationText { get; set; }
    }
}
