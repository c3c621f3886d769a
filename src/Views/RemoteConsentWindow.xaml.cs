/*
 * Runs a WPF consent dialog for a pending support session request: it shows the requester's
 * identity details, lets the user pick permissions and a duration, and never grants more
 * permissions or time than the request asked for. The constructor stores the request, and OnLoaded
 * fills the text, checks the identity and requested permissions, and starts a one-second
 * countdown. Accept is enabled only when the identity is valid, the request is acceptable, the
 * identity-verified box is checked and View is checked; OnAccept_Click checks all of these again
 * before collecting the grant. Deny, Escape and the countdown reaching zero all leave Accepted
 * false and close the window, so a caller reads Accepted, GrantedPermissions and GrantedDuration
 * after it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Core.Fleet;
using Quarivio.Themes;

namespace Quarivio.Views
{
    /// <summary>
    /// Support session consent dialog.
    /// Shown when the operator initiates a support session.
    /// Grants time-limited View/Control permissions.
    /// </summary>
    public partial class RemoteConsentWindow : System.Windows.Window
    {
        /// <summary>
        /// Created in OnLoaded, so it is null until the window has loaded; the Closed and Escape
        /// paths use a null-conditional stop for that reason.
        /// </summary>
        private DispatcherTimer _timer;
        private readonly PendingSessionRequest _request;
        /// <summary>
        /// Decremented once per tick; the sixtieth tick brings it to zero and auto-denies, while
        /// earlier ticks show 59, 58 and so on.
        /// </summary>
        private int _secondsLeft = 60;
        /// <summary>
        /// Both flags start false and are set only in OnLoaded, so if loading fails before they are
        /// set, Accept can never be enabled.
        /// </summary>
        private bool _validIdentity;
        private bool _validRequestedPermissions;

        /// <summary>
        /// Set true only by OnAccept_Click, and only when the collected grant includes View and a
        /// positive duration.
        /// </summary>
        public bool Accepted { get; private set; }

        public RemotePermissions GrantedPermissions { get; private set; }

        /// <summary>
        /// Time the user granted the session for. Zero until Accepted.
        /// </summary>
        public TimeSpan GrantedDuration { get; private set; }

        public RemoteConsentWindow(PendingSessionRequest request)
        {
            _request = request;
            InitializeComponent();
            WindowBounds.Attach(this);
            // Lets the borderless dialog be dragged from any spot pressed with the left button.
            MouseLeftButtonDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
            Loaded += OnLoaded;
            // Stops the countdown so no Tick fires after the window has closed; failures are
            // ignored.
            Closed += (s, e) => { try { _timer?.Stop(); } catch { } };

            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The label is shown shortened by SafeDisplay, while the tooltip on the next line
                // carries the full raw value.
                AdminLabelText.Text = "Request label (not identity): " + SafeDisplay(_request?.AdminLabel ?? "unavailable", 256);
                AdminLabelText.ToolTip = _request?.AdminLabel ?? "unavailable";

                string nickname = SafeDisplay(_request?.AdminDeviceName ?? "unavailable", 256);
                // Formats the connection id only when it is non-blank; otherwise the placeholder
                // text is shown.
                string connectionCode = string.IsNullOrWhiteSpace(_request?.AdminConnectionId)
                    ? "unavailable"
                    : FleetIdentity.FormatConnectionId(_request.AdminConnectionId);
                string fingerprint = (_request?.AdminFingerprint ?? string.Empty).Trim();
                // Identity counts as valid only when the trimmed fingerprint passes the
                // full-fingerprint check and the device id, device name and connection id are all
                // non-blank.
                _validIdentity = FleetSupport.IsFullPublicKeyFingerprint(fingerprint) &&
                                 !string.IsNullOrWhiteSpace(_request?.AdminDeviceId) &&
                                 !string.IsNullOrWhiteSpace(_request?.AdminDeviceName) &&
                                 !string.IsNullOrWhiteSpace(_request?.AdminConnectionId);

                AdminDeviceNameText.Text = nickname;
                AdminDeviceNameText.ToolTip = nickname;
                AdminConnectionCodeText.Text = connectionCode;
                AdminConnectionCodeText.ToolTip = connectionCode + " - routing convenience only; not an authenticator";
                // With an invalid identity, the fingerprint field shows a deny instruction instead
                // of a partial value.
                AdminFingerprintText.Text = _validIdentity ? fingerprint : "Unavailable - deny this request";
                AdminFingerprintText.ToolTip = AdminFingerprintText.Text;

                bool enrolled = _request?.IsManagementIdentityEnrolled ?? false;
                bool managementEnabled = _request?.IsFleetManagementEnabled ?? false;
                // Three badge states: not enrolled, enrolled with management on, and enrolled with
                // management off.
                EnrollmentBadgeText.Text = !enrolled
                    ? "FIRST CONTACT"
                    : managementEnabled ? "ENROLLED / READ-ONLY MANAGEMENT ON" : "ENROLLED / MANAGEMENT OFF";
                EnrollmentBadge.ToolTip = !enrolled
                    ? "This full fingerprint is not enrolled. Verify it out of band before accepting."
                    : managementEnabled
                        ? "This full fingerprint is enrolled for read-only management. Destructive management remains unavailable; support consent is still required."
                        : "This full fingerprint is enrolled, but management requests are currently rejected. Support consent is still required.";

                // A missing request counts as requesting nothing, so every box is collapsed and
                // the request is judged unacceptable.
                var requested = _request?.RequestedPermissions ?? RemotePermissions.None;
                // Only View starts checked; every other requested permission must be opted into by
                // the user.
                ConfigurePermissionBox(ViewBox, RemotePermissions.View, requested, true);
                ConfigurePermissionBox(ControlBox, RemotePermissions.Control, requested, false);
                ConfigurePermissionBox(ChatBox, RemotePermissions.Chat, requested, false);
                ConfigurePermissionBox(SystemInfoBox, RemotePermissions.SystemInfo, requested, false);
                ConfigurePermissionBox(MonitorPickBox, RemotePermissions.MonitorPick, requested, false);
                ConfigurePermissionBox(AnnotateBox, RemotePermissions.Annotate, requested, false);
                ConfigurePermissionBox(ClipboardBox, RemotePermissions.Clipboard, requested, false);
                ConfigurePermissionBox(FileTransferBox, RemotePermissions.FileTransfer, requested, false);
                ConfigurePermissionBox(RecordBox, RemotePermissions.Record, requested, false);
                ConfigurePermissionBox(ShellBox, RemotePermissions.Shell, requested, false);
                ConfigurePermissionBox(ProcessControlBox, RemotePermissions.ProcessControl, requested, false);
                ConfigureDurationChoices();
                _validRequestedPermissions = IsConsentRequestAcceptable(requested);
                UpdateAcceptEnabled();

                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += OnTick;
                _timer.Start();
                Activate();
                Focus();
                // Initial keyboard focus goes to Deny rather than Accept.
                DenyBtn.Focus();
            }
            catch
            {
                // Any failure while loading leaves Accept disabled; if it happened before the
                // timer started, there is no countdown, and the window waits for Deny or Escape.
                AcceptBtn.IsEnabled = false;
            }
        }

        private void IdentityVerification_Changed(object sender, RoutedEventArgs e)
        {
            UpdateAcceptEnabled();
        }

        private void PermissionSelection_Changed(object sender, RoutedEventArgs e)
        {
            UpdateAcceptEnabled();
        }

        private void UpdateAcceptEnabled()
        {
            // Guards against a call that arrives before the named controls exist.
            if (AcceptBtn == null) return;
            AcceptBtn.IsEnabled = _validIdentity && _validRequestedPermissions
                                  && IdentityVerifiedBox?.IsChecked == true
                                  && ViewBox?.IsChecked == true;
        }

        internal static bool IsConsentRequestAcceptable(RemotePermissions requested)
        {
            // A request must pass the known-set check and include View; a request without View
            // cannot be accepted at all.
            return SupportSessionManager.IsKnownPermissionSet(requested, false)
                   && (requested & RemotePermissions.View) == RemotePermissions.View;
        }

        private void CopyAdminFingerprint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string fingerprint = _request?.AdminFingerprint ?? string.Empty;
                // Copies only a value that passes the full-fingerprint check; otherwise the
                // clipboard is left unchanged.
                if (FleetSupport.IsFullPublicKeyFingerprint(fingerprint))
                    Clipboard.SetText(fingerprint);
            }
            catch { }
        }

        private static string SafeDisplay(string value, int max)
        {
            // Line breaks become spaces before trimming, so a value cannot span several lines in
            // the label; with max 256, a 300-character value becomes its first 253 characters plus
            // "...".
            string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length > max) return text.Substring(0, Math.Max(0, max - 3)) + "...";
            return text;
        }

        private static void ConfigurePermissionBox(CheckBox box, RemotePermissions permission, RemotePermissions requested, bool checkedByDefault)
        {
            // A box is shown, enabled and checkable only when its bit is in the request; for
            // example, a request of View and Chat collapses and unchecks ControlBox.
            bool visible = (requested & permission) == permission;
            box.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            box.IsEnabled = visible;
            box.IsChecked = visible && checkedByDefault;
        }

        private void ConfigureDurationChoices()
        {
            const int minMinutes = 1;
            int maxMinutes = (int)SupportSessionManager.MaximumSessionDuration.TotalMinutes;
            // Floors the requested minutes and clamps them to between 1 and the manager's maximum;
            // for example, 45.9 minutes becomes 45, and a missing or zero duration becomes 1.
            int requestedMinutes = Math.Max(minMinutes, Math.Min(maxMinutes, (int)Math.Floor((_request?.RequestedDuration ?? TimeSpan.Zero).TotalMinutes)));
            ComboBoxItem selectable = null;
            foreach (object item in DurationCombo.Items)
            {
                var combo = item as ComboBoxItem;
                if (combo == null || !int.TryParse(combo.Tag as string, out int minutes)) continue;
                // Presets longer than the requested minutes are hidden and disabled; items without
                // a numeric Tag are skipped and left as they are.
                bool allowed = minutes <= requestedMinutes;
                combo.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
                combo.IsEnabled = allowed;
                // The selection ends up as the last allowed preset in the combo's item order.
                if (allowed) selectable = combo;
            }
            if (selectable == null)
            {
                // When no preset fits, such as a 1-minute request, an item for exactly the
                // requested minutes is added at the top and selected.
                selectable = new ComboBoxItem { Content = requestedMinutes + " minutes", Tag = requestedMinutes.ToString() };
                DurationCombo.Items.Insert(0, selectable);
            }
            DurationCombo.SelectedItem = selectable;
        }

        private void OnTick(object sender, EventArgs e)
        {
            _secondsLeft--;
            if (_secondsLeft <= 0)
            {
                try { _timer.Stop(); } catch { }
                Accepted = false;
                try { Close(); } catch { }
                return;
            }
            CountdownText.Text = "Auto-deny in " + _secondsLeft + "s";
        }

        /// <summary>
        /// Returns None for any request that fails the known-set check; otherwise it returns the
        /// intersection of the selection, the request and the supported mask, so View|Control
        /// selected against a View|Chat request yields View.
        /// </summary>
        internal static RemotePermissions LimitGrantToRequest(RemotePermissions selected, RemotePermissions requested)
        {
            if (!SupportSessionManager.IsKnownPermissionSet(requested, false))
                return RemotePermissions.None;

            RemotePermissions supported = RemotePermissions.View | RemotePermissions.Control |
                                          RemotePermissions.Clipboard | RemotePermissions.FileTransfer |
                                          RemotePermissions.Chat | RemotePermissions.SystemInfo |
                                          RemotePermissions.MonitorPick | RemotePermissions.Annotate |
                                          RemotePermissions.Record |
                                          RemotePermissions.Shell | RemotePermissions.ProcessControl;
            return selected & requested & supported;
        }

        private RemotePermissions CollectPermissions()
        {
            var p = RemotePermissions.None;
            if (ViewBox.IsChecked == true)             p |= RemotePermissions.View;
            if (ControlBox.IsChecked == true)          p |= RemotePermissions.Control;
            if (ChatBox.IsChecked == true)             p |= RemotePermissions.Chat;
            if (SystemInfoBox.IsChecked == true)       p |= RemotePermissions.SystemInfo;
            if (MonitorPickBox.IsChecked == true)      p |= RemotePermissions.MonitorPick;
            if (AnnotateBox.IsChecked == true)         p |= RemotePermissions.Annotate;
            if (ClipboardBox.IsChecked == true)        p |= RemotePermissions.Clipboard;
            if (FileTransferBox.IsChecked == true)     p |= RemotePermissions.FileTransfer;
            if (RecordBox.IsChecked == true)           p |= RemotePermissions.Record;
            if (ShellBox.IsChecked == true)            p |= RemotePermissions.Shell;
            if (ProcessControlBox.IsChecked == true)   p |= RemotePermissions.ProcessControl;
            // Intersecting again with the request means a checked box can never widen the grant
            // beyond what was asked.
            return LimitGrantToRequest(p, _request?.RequestedPermissions ?? RemotePermissions.None);
        }

        internal static TimeSpan ClampDurationToRequest(TimeSpan selected, TimeSpan requested)
        {
            // Returns zero when either value is zero or negative; otherwise it returns the
            // smallest of the selection, the request and the manager's maximum, so 60 minutes
            // against a 45-minute request yields 45.
            if (selected <= TimeSpan.Zero || requested <= TimeSpan.Zero) return TimeSpan.Zero;
            TimeSpan maximum = requested < SupportSessionManager.MaximumSessionDuration
                ? requested
                : SupportSessionManager.MaximumSessionDuration;
            return selected > maximum ? maximum : selected;
        }

        private TimeSpan CollectDuration()
        {
            try
            {
                var item = DurationCombo.SelectedItem as ComboBoxItem;
                // Falls back to 30 minutes when nothing is selected or the Tag does not parse,
                // then clamps the value to between 1 and 240 before the request clamp is applied.
                int minutes = 30;
                if (item != null && int.TryParse(item.Tag as string, out int parsed))
                    minutes = parsed;
                if (minutes < 1) minutes = 1;
                if (minutes > 240) minutes = 240;
                return ClampDurationToRequest(TimeSpan.FromMinutes(minutes), _request?.RequestedDuration ?? TimeSpan.Zero);
            }
            catch
            {
                // Any failure falls back to the same 30-minute default, still clamped to the
                // request.
                return ClampDurationToRequest(TimeSpan.FromMinutes(30), _request?.RequestedDuration ?? TimeSpan.Zero);
            }
        }

        private void OnAccept_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the enablement checks, because a click can arrive while the button state is
            // stale; a failed check refreshes the button and returns focus to Deny.
            if (!_validIdentity || !_validRequestedPermissions || IdentityVerifiedBox?.IsChecked != true || ViewBox?.IsChecked != true)
            {
                UpdateAcceptEnabled();
                DenyBtn.Focus();
                return;
            }
            try { _timer.Stop(); } catch { }
            GrantedPermissions = CollectPermissions();
            GrantedDuration = CollectDuration();
            // Even after passing the checks, Accepted stays false if View was dropped by the
            // request limit or the duration clamps to zero.
            Accepted = (GrantedPermissions & RemotePermissions.View) == RemotePermissions.View
                       && GrantedDuration > TimeSpan.Zero;
            try { Close(); } catch { }
        }

        private void OnDeny_Click(object sender, RoutedEventArgs e)
        {
            try { _timer.Stop(); } catch { }
            Accepted = false;
            try { Close(); } catch { }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape acts like Deny and is marked handled so it does not go on to other handlers;
            // other keys go to the base handler.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                try { _timer?.Stop(); } catch { }
                Accepted = false;
                try { Close(); } catch { }
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
