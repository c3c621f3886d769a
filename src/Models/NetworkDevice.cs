/*
 * Describes one LAN device as a bindable object whose risk marker, a brush and a tooltip, is
 * derived from HasQuarivio and LastSeen. Changing either input recomputes the marker only when
 * SetField returns true. The marker is also built lazily on first read, so readers never get null.
 * Setting DeviceClass keeps the cached IsDesktop flag in step. The age test reads the clock only
 * at recompute time, so a marker does not turn from red to orange by itself as time passes.
 */
using System;
using System.Windows.Media;

namespace Quarivio.Models
{
    /// <summary>
    /// Observable LAN device whose risk marker follows LastSeen and HasQuarivio.
    /// </summary>
    public class NetworkDevice : ObservableObject
    {
        #region Backing Fields

        /// <summary>
        /// Address fields start null despite their non-nullable types.
        /// </summary>
        private string _ipAddress;
        private string _macAddress;
        private string? _hostname;
        private string? _manufacturer;
        private DeviceProtectionStatus _status;
        /// <summary>
        /// Defaults to DateTime.MinValue, so an unenrolled device never given LastSeen counts as
        /// unseen for over ten minutes and shows orange.
        /// </summary>
        private DateTime _lastSeen;
        private bool _hasQuarivio;
        private string? _quarivioVersion;
        private DeviceClass _deviceClass;
        /// <summary>
        /// Cached from _deviceClass and written only by the DeviceClass setter.
        /// </summary>
        private bool _isDesktop;
        private Brush? _riskBrush;
        private string? _riskTooltip;

        #endregion

        public string IpAddress { get => _ipAddress; set => SetField(ref _ipAddress, value); }
        public string MacAddress { get => _macAddress; set => SetField(ref _macAddress, value); }
        public string? Hostname { get => _hostname; set => SetField(ref _hostname, value); }
        public string? Manufacturer { get => _manufacturer; set => SetField(ref _manufacturer, value); }
        public DeviceProtectionStatus Status { get => _status; set => SetField(ref _status, value); }
        public DateTime LastSeen
        {
            get => _lastSeen;
            set { if (SetField(ref _lastSeen, value)) RecomputeRisk(); }
        }
        public bool HasQuarivio
        {
            get => _hasQuarivio;
            set { if (SetField(ref _hasQuarivio, value)) RecomputeRisk(); }
        }
        public string? QuarivioVersion { get => _quarivioVersion; set => SetField(ref _quarivioVersion, value); }

        public DeviceClass DeviceClass
        {
            get => _deviceClass;
            set
            {
                // Desktop and Server both set the flag; it is recalculated only when the class
                // actually changes.
                if (SetField(ref _deviceClass, value))
                {
                    _isDesktop = value == DeviceClass.Desktop || value == DeviceClass.Server;
                    OnPropertyChanged(nameof(IsDesktop));
                }
            }
        }

        /// <summary>True only for desktop or server devices.</summary>
        public bool IsDesktop => _isDesktop;

        /// <summary>
        /// Risk marker for the device: green when enrolled, orange when not enrolled and
        /// not seen for more than ten minutes, red when not enrolled and seen recently.
        /// Recomputed as LastSeen/HasQuarivio change.
        /// </summary>
        public Brush RiskBrush
        {
            get
            {
                // Computed lazily on first read, so a device never given LastSeen or HasQuarivio
                // still gets a marker.
                if (_riskBrush == null) RecomputeRisk();
                // The null-forgiving read holds because RecomputeRisk assigns both fields in every
                // branch.
                return _riskBrush!;
            }
        }

        public string RiskTooltip
        {
            get
            {
                if (_riskTooltip == null) RecomputeRisk();
                return _riskTooltip!;
            }
        }

        /// <summary>
        /// Enrolment wins over age. For an unenrolled device, LastSeen 15 minutes ago gives 15 &gt;
        /// 10 and orange, while 5 minutes ago gives red. Exactly 10 minutes is not greater than 10,
        /// so that case is also red.
        /// </summary>
        public void RecomputeRisk()
        {
            if (_hasQuarivio)
            {
                _riskBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76));
                _riskTooltip = "Quarivio-enrolled. Low risk.";
            }
            else if ((DateTime.Now - _lastSeen).TotalMinutes > 10)
            {
                _riskBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xAB, 0x40));
                _riskTooltip = "Known device, not enrolled. Review and enroll when possible.";
            }
            else
            {
                _riskBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x52, 0x52));
                _riskTooltip = "Recently appeared on the LAN without Quarivio - investigate.";
            }
            // Both notices are raised even when the call comes from a getter's lazy first build.
            OnPropertyChanged(nameof(RiskBrush));
            OnPropertyChanged(nameof(RiskTooltip));
        }
    }
}
