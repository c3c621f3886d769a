/*
 * Plain data holders for list rows: each class only has settable properties, with no logic or
 * validation, so every value, including null, is whatever the caller assigns.
 */
using System.Windows.Media;

namespace Quarivio.Views
{
    public class BlockedRow
    {
        public string Address { get; set; }
        public string Detail  { get; set; }
    }

    public class BlockEventRow
    {
        public string TimeText     { get; set; }
        public string HeadlineText { get; set; }
        public string DetailText   { get; set; }
        public string ReasonText   { get; set; }
        public string ClipboardText { get; set; }
    }

    public class WinFwRuleRow
    {
        public string Name        { get; set; }
        public string Detail      { get; set; }
        public string ActionLabel { get; set; }
        /// <summary>
        /// This is a WPF Brush, which is why System.Windows.Media is imported.
        /// </summary>
        public Brush  ActionBrush { get; set; }
    }
}
