/*
 * Plain data rows with settable properties that hold labels, fingerprints, a device id and a
 * status brush for display, with no logic or validation.
 */
using System.Windows.Media;

namespace Quarivio.Views
{
    public class TrustedAdminRow
    {
        public string PeerLabel { get; set; }
        public string ConnectionLabel { get; set; }
        public string Fingerprint { get; set; }
    }

    public class SupportPeerRow
    {
        public string DeviceId { get; set; }
        public string Fingerprint { get; set; }
        public string DisplayName { get; set; }
        public string Subtitle { get; set; }
        public Brush StatusBrush { get; set; }
    }
}
