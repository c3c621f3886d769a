/*
 * Backs a support settings page: on load it reads saved consents into four toggles, shows this
 * device's connection code and fingerprint, lists enrolled administrator fingerprints, and keeps a
 * once-per-second banner for any active remote session. Each toggle handler applies its change,
 * reads the stored value back, and on any mismatch or exception resets the toggle to the stored
 * value and shows the error in that toggle's status line. The _loadingState flag is shared by all
 * four toggle handlers, and code that sets IsChecked itself raises it so those handlers return
 * early. Fleet changes and trust enrollment or removal first pass a reauthentication dialog; only
 * turning telemetry off skips it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Quarivio.Core;
using Quarivio.Core.Fleet;

namespace Quarivio.Views
{
    public partial class SupportView : UserControl
    {
        /// <summary>
        /// Rows for enrolled administrator fingerprints. The constructor binds this instance once
        /// as the list's ItemsSource, so RefreshTrustedAdministrators clears and refills it rather
        /// than replacing it.
        /// </summary>
        private readonly ObservableCollection<TrustedAdminRow> _trustedAdmins = new ObservableCollection<TrustedAdminRow>();
        /// <summary>
        /// Created on the first Loaded and reused on later ones. It stays null until then, which is
        /// why the visibility handler returns early before the first load.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _bannerTimer;
        /// <summary>
        /// While true, every toggle Changed handler returns at once. LoadState and the
        /// Set...WithoutHandler helpers raise it around their own IsChecked writes, so restoring a
        /// toggle does not re-run the apply-and-verify logic.
        /// </summary>
        private bool _loadingState;
        /// <summary>
        /// Held for the whole incoming-support change, including its modal message boxes, so a
        /// second Changed event cannot start an overlapping start, stop and commit sequence.
        /// </summary>
        private bool _supportTransitionInProgress;

        public SupportView()
        {
            InitializeComponent();
            TrustedAdminList.ItemsSource = _trustedAdmins;

            // Loaded can run more than once for the same control when it is re-added to the visual
            // tree. State is re-read on every pass, but the timer is created only on the first.
            Loaded += (s, e) =>
            {
                LoadState();
                RefreshBanner();

                // Tick every second while this view is visible so the elapsed
                // timer and "time remaining" countdown update in real time.
                if (_bannerTimer == null)
                {
                    // DispatcherTimer ticks on the UI thread, so RefreshBanner can write to the
                    // banner controls directly from the tick.
                    _bannerTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1)
                    };
                    _bannerTimer.Tick += (s2, e2) => RefreshBanner();
                }

                // Loaded can occur while the view is hidden. The timer then stays off until
                // IsVisibleChanged reports the view visible.
                if (IsVisible && !_bannerTimer.IsEnabled)
                {
                    _bannerTimer.Start();
                }
            };

            // Stopping here keeps the timer from updating a view that has left the tree. A later
            // Loaded starts it again if the view is visible.
            Unloaded += (s, e) =>
            {
                try { _bannerTimer?.Stop(); } catch { }
            };

            // Pauses the tick while hidden. On becoming visible it restarts the tick and refreshes
            // at once, so the banner is not up to a second stale. Exceptions are swallowed so a
            // failure here cannot escape the event.
            IsVisibleChanged += (s, e) =>
            {
                try
                {
                    if (_bannerTimer == null) return;

                    if (IsVisible)
                    {
                        if (!_bannerTimer.IsEnabled) _bannerTimer.Start();
                        RefreshBanner();
                    }
                    else if (_bannerTimer.IsEnabled)
                    {
                        _bannerTimer.Stop();
                    }
                }
                catch { }
            };
        }

        /// <summary>
        /// Reads every stored consent into its toggle and status line, then the local identity and
        /// the trusted administrators. All IsChecked writes happen while _loadingState is true, so
        /// no handler runs. If any step throws, the catch clears the flag and shows one shared
        /// error in every status line. Toggles set before the failure keep their values.
        /// </summary>
        private void LoadState()
        {
            try
            {
                _loadingState = true;

                // Settings can become temporarily or permanently unreadable while this page
                // is mounted. Keep the rest of Support functional even if one store fails.
                bool supportEnabled = QuarivioSettings.Current.AcceptRemoteSupport;
                string supportRuntimeError = null;
                if (supportEnabled)
                {
                    // A saved consent is re-applied on each load by starting the local service. A
                    // non-blank result is the error text from ApplyIncomingSupportRuntime.
                    supportRuntimeError = ApplyIncomingSupportRuntime(true);
                    if (!string.IsNullOrWhiteSpace(supportRuntimeError))
                    {
                        // A saved consent must not silently imply a reachable rendezvous when the
                        // local service cannot start on this launch.
                        string clearError;
                        // Clears the stored consent so the saved setting matches the stopped
                        // service. The toggle is shown off whether or not this commit succeeds,
                        // and a failed commit appends its reason to the displayed error.
                        bool cleared = QuarivioSettings.TryUpdateAndCommit(settings =>
                        {
                            settings.AcceptRemoteSupport = false;
                        }, out clearError);
                        supportEnabled = false;
                        if (!cleared)
                            supportRuntimeError += " Saved consent could not be cleared: " +
                                (clearError ?? "protected readback failed.");
                    }
                }
                IncomingSupportToggle.IsChecked = supportEnabled;
                RefreshIncomingSupportStatus(supportEnabled, supportRuntimeError);

                // The three fleet toggles take their values directly from FleetSupport. Their
                // status methods read the same properties again instead of receiving the value as
                // a parameter.
                FleetManagementToggle.IsChecked = FleetSupport.IsFleetManagementEnabled;
                RefreshFleetManagementStatus();

                CloudPolicyToggle.IsChecked = FleetSupport.IsCloudManagedPolicyEnabled;
                RefreshCloudPolicyStatus();

                FleetTelemetryToggle.IsChecked = FleetSupport.IsFleetTelemetryEnabled;
                RefreshFleetTelemetryStatus();

                RefreshLocalIdentityState();
                // A successful refresh clears any earlier trust message. On failure
                // RefreshTrustedAdministrators has already written its own error, which this
                // leaves in place.
                if (RefreshTrustedAdministrators()) SetTrustStatus(string.Empty, true);
                _loadingState = false;
            }
            catch (Exception ex)
            {
                _loadingState = false;
                // The failing store is not known here, so one message is reused for every section.
                // It is at most 355 characters: the 35-character prefix plus up to 320 from the
                // exception.
                string stateError = "Support settings are unavailable - " + SafeDisplay(ex.Message, 320);
                RefreshIncomingSupportStatus(false, stateError);
                RefreshFleetManagementStatus(stateError);
                RefreshCloudPolicyStatus(stateError);
                RefreshFleetTelemetryStatus(stateError);
                SetTrustStatus(stateError, false);
                // Identity is still refreshed after a settings failure so the connection code and
                // fingerprint can still appear.
                RefreshLocalIdentityState();
            }
        }

        /// <summary>
        /// Shows or hides the active-session banner from SupportSessionManager. It is called on
        /// load, on each timer tick, when the view becomes visible, and after a session is ended.
        /// If reading the session throws, the banner is made visible with the error rather than
        /// hidden, so an unknown state is not shown as no session.
        /// </summary>
        private void RefreshBanner()
        {
            try
            {
                var session = SupportSessionManager.Instance;
                if (session.IsActive)
                {
                    ActiveSessionBanner.Visibility = Visibility.Visible;
                    TimeSpan remaining = session.TimeRemaining;
                    // Below one minute the countdown switches to seconds. The casts truncate
                    // rather than round: 45.7 s remaining gives "45 sec", and 12.9 minutes gives
                    // "12 min".
                    string remText = remaining.TotalMinutes < 1
                        ? ((int)remaining.TotalSeconds).ToString() + " sec"
                        : ((int)remaining.TotalMinutes).ToString() + " min";

                    TimeSpan elapsed = session.Elapsed;
                    // Uses total minutes, so sessions past an hour keep counting up. For example,
                    // 3725 s elapsed gives "62m 05s".
                    string elapsedText = ((int)elapsed.TotalMinutes).ToString() + "m " + elapsed.Seconds.ToString("00") + "s";

                    ActiveSessionHeadline.Text = "Remote support session active - " + elapsedText;
                    // The admin label is flattened to one line and capped at 256 characters. The
                    // tooltip repeats the same text so a label cut off by layout can still be
                    // read.
                    string safeAdminLabel = SafeDisplay(session.AdminLabel ?? "unknown", 256);
                    ActiveSessionSubtext.Text = "Admin connected from "
                        + safeAdminLabel + " - "
                        + "auto-ends in " + remText;
                    ActiveSessionSubtext.ToolTip = safeAdminLabel;
                }
                else
                {
                    ActiveSessionBanner.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                ActiveSessionBanner.Visibility = Visibility.Visible;
                ActiveSessionHeadline.Text = "Remote session status unavailable";
                ActiveSessionSubtext.Text = SafeDisplay(ex.Message, 320);
                ActiveSessionSubtext.ToolTip = SafeDisplay(ex.Message, 512);
            }
        }

        /// <summary>
        /// Steps run in order: start or stop the local service, commit the preference against the
        /// generation captured from the snapshot, then confirm that the stored value reads back as
        /// requested. A runtime failure restores the previous runtime state and toggle without
        /// touching settings. A commit or readback failure restores the stored value if it moved,
        /// re-applies the runtime to whatever is now stored, and reports both errors. Only after a
        /// committed disable are the current session ended and pending requests cleared.
        /// </summary>
        private void IncomingSupportToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingState || _supportTransitionInProgress) return;
            // wasEnabled comes from the saved settings, not from the toggle, because IsChecked
            // already holds the new value when Changed fires.
            QuarivioSettings saved = QuarivioSettings.SnapshotCurrent(out long generation);
            bool wasEnabled = saved.AcceptRemoteSupport;
            bool wantsEnabled = IncomingSupportToggle.IsChecked == true;

            _supportTransitionInProgress = true;
            // Disabling the toggle blocks further clicks until the finally re-enables it.
            IncomingSupportToggle.IsEnabled = false;
            try
            {
                // Start or stop the local service first. The protected preference is committed
                // only if that runtime change verifies, preventing a false "enabled" state after
                // Windows has denied the local rendezvous listener.
                string runtimeError = ApplyIncomingSupportRuntime(wantsEnabled);
                if (!string.IsNullOrWhiteSpace(runtimeError))
                {
                    // Rolls the service back to its state before the click. The result is ignored
                    // because the error to report is the original runtime failure.
                    ApplyIncomingSupportRuntime(wasEnabled);
                    SetSupportToggleWithoutHandler(wasEnabled);
                    RefreshIncomingSupportStatus(wasEnabled, runtimeError);
                    MessageBox.Show(
                        "Incoming support was not changed.\n\n" + SafeDisplay(runtimeError, 640),
                        "Incoming support unavailable",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The change counts as failed if the generation-checked commit fails or if current
                // settings do not hold the requested value afterwards. A commit that returned true
                // but reads back differently is therefore treated as a failure.
                if (!QuarivioSettings.TryUpdateAndCommitIfGeneration(generation,
                    settings => settings.AcceptRemoteSupport = wantsEnabled, out string commitError) ||
                    QuarivioSettings.Current.AcceptRemoteSupport != wantsEnabled)
                {
                    // The setting is rewritten only when it no longer holds the pre-click value.
                    // The runtime is then driven from what is actually stored, so service and
                    // setting end up aligned even if this restore also failed.
                    if (QuarivioSettings.Current.AcceptRemoteSupport != wasEnabled)
                        QuarivioSettings.TryUpdateAndCommit(settings => settings.AcceptRemoteSupport = wasEnabled, out _);
                    bool actualEnabled = QuarivioSettings.Current.AcceptRemoteSupport;
                    string restoreError = ApplyIncomingSupportRuntime(actualEnabled);
                    SetSupportToggleWithoutHandler(actualEnabled);
                    // commitError may be null, for example when the commit succeeded but readback
                    // disagreed. The fallback text covers that case.
                    string message = "The protected setting could not be saved and verified. " +
                        (commitError ?? "Protected readback failed.");
                    if (!string.IsNullOrWhiteSpace(restoreError))
                        message += " Runtime restoration needs attention: " + restoreError;
                    RefreshIncomingSupportStatus(actualEnabled, message);
                    MessageBox.Show(
                        "Incoming support was not changed.\n\n" + SafeDisplay(message, 640),
                        "Incoming support",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                SetSupportToggleWithoutHandler(wantsEnabled);
                RefreshIncomingSupportStatus(wantsEnabled);
                // Session teardown happens only for a committed disable. Enabling leaves any
                // session untouched.
                if (!wantsEnabled)
                {
                    SupportSessionManager.Instance.End("Incoming support disabled by user");
                    SupportSessionManager.Instance.ClearPending();
                    RefreshBanner();
                }
            }
            catch (Exception ex)
            {
                // On an unexpected exception the stored setting is taken as the truth, and both
                // runtime and toggle are realigned to it. The exception message goes to the status
                // line, which flattens and caps it.
                bool actualEnabled = QuarivioSettings.Current.AcceptRemoteSupport;
                ApplyIncomingSupportRuntime(actualEnabled);
                SetSupportToggleWithoutHandler(actualEnabled);
                RefreshIncomingSupportStatus(actualEnabled, ex.Message);
            }
            finally
            {
                _supportTransitionInProgress = false;
                IncomingSupportToggle.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns null on success or a user-facing error otherwise. Enabling succeeds only when a
        /// service instance exists and reports running. Disabling withdraws consent, then succeeds
        /// unless an existing service is still running, so a missing service counts as stopped.
        /// Every exception is caught and returned as a message, so this method does not throw to
        /// its callers.
        /// </summary>
        private static string ApplyIncomingSupportRuntime(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    RendezvousService service = QuarivioEngine.GetOrStartRendezvous();
                    return service != null && service.IsRunning
                        ? null
                        : "The secure support connection service could not start.";
                }

                QuarivioEngine.ApplyInboundSupportConsent(false);
                RendezvousService existing = QuarivioEngine.ExistingRendezvous;
                return existing != null && existing.IsRunning
                    ? "The secure support connection service did not stop."
                    : null;
            }
            catch (Exception ex)
            {
                return "The secure support connection service failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Error text takes priority over the enabled state: with an error the line reads
        /// "Unavailable - ..." in the danger brush even when enabled is true. Theme brushes are
        /// looked up by key. If a key is missing, the fallback is gray without an error and
        /// firebrick with one.
        /// </summary>
        private void RefreshIncomingSupportStatus(bool enabled, string error = null)
        {
            string status = !string.IsNullOrWhiteSpace(error)
                ? "Unavailable - " + SafeDisplay(error, 512)
                : enabled
                    ? "Requests are enabled; every session still requires on-screen approval"
                    : "Requests are blocked";
            IncomingSupportStatus.Text = status;
            IncomingSupportStatus.ToolTip = status;
            IncomingSupportStatus.Foreground = TryFindResource(!string.IsNullOrWhiteSpace(error) ? "DxDanger" : (enabled ? "DxSuccess" : "DxTextDim")) as System.Windows.Media.Brush ??
                (string.IsNullOrWhiteSpace(error) ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Firebrick);
        }

        /// <summary>
        /// Saves and restores the previous flag instead of clearing it, so the helper nests
        /// correctly if called while the flag is already set.
        /// </summary>
        private void SetSupportToggleWithoutHandler(bool enabled)
        {
            bool previous = _loadingState;
            try
            {
                _loadingState = true;
                IncomingSupportToggle.IsChecked = enabled;
            }
            finally { _loadingState = previous; }
        }

        /// <summary>
        /// Requires reauthentication in both directions, then applies the change and reads it back.
        /// Every failure path reloads the toggle from FleetSupport.IsFleetManagementEnabled, so the
        /// switch shows the stored value rather than the one just clicked.
        /// </summary>
        private void FleetManagementToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingState) return;
            bool enabled = FleetManagementToggle.IsChecked == true;
            try
            {
                if (!TryAuthorizeManagementAction(enabled
                    ? "Enable persistent peer management from enrolled administrator keys."
                    : "Disable persistent peer management.",
                    out _, out string authorizationError))
                {
                    // A cancelled or failed authorization puts the switch back to the stored value
                    // without calling the setter.
                    SetFleetManagementToggleWithoutHandler(FleetSupport.IsFleetManagementEnabled);
                    RefreshFleetManagementStatus(authorizationError);
                    return;
                }

                // A successful return is still checked against a fresh read, so a write that did
                // not persist is reported. The fallback text covers a null error on a mismatch.
                if (!FleetSupport.SetFleetManagementEnabled(enabled, out string error)
                    || FleetSupport.IsFleetManagementEnabled != enabled)
                {
                    SetFleetManagementToggleWithoutHandler(FleetSupport.IsFleetManagementEnabled);
                    RefreshFleetManagementStatus(error ?? "The protected setting did not read back correctly.");
                    return;
                }
                RefreshFleetManagementStatus();
            }
            catch (Exception ex)
            {
                SetFleetManagementToggleWithoutHandler(FleetSupport.IsFleetManagementEnabled);
                RefreshFleetManagementStatus(ex.Message);
            }
        }

        /// <summary>
        /// Same flag-preserving pattern as SetSupportToggleWithoutHandler, applied to the
        /// fleet-management switch.
        /// </summary>
        private void SetFleetManagementToggleWithoutHandler(bool enabled)
        {
            bool previous = _loadingState;
            try { _loadingState = true; FleetManagementToggle.IsChecked = enabled; }
            finally { _loadingState = previous; }
        }

        /// <summary>
        /// Follows the same apply-and-verify flow as the fleet-management handler. Authorization is
        /// required both to allow and to stop server-issued policy changes.
        /// </summary>
        private void CloudPolicyToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingState) return;
            bool enabled = CloudPolicyToggle.IsChecked == true;
            try
            {
                if (!TryAuthorizeManagementAction(enabled
                    ? "Allow future server-issued protection policy changes on this device."
                    : "Stop future server-issued protection policy changes on this device.",
                    out _, out string authorizationError))
                {
                    SetCloudPolicyToggleWithoutHandler(FleetSupport.IsCloudManagedPolicyEnabled);
                    RefreshCloudPolicyStatus(authorizationError);
                    return;
                }
                if (!FleetSupport.SetCloudManagedPolicyEnabled(enabled, out string error)
                    || FleetSupport.IsCloudManagedPolicyEnabled != enabled)
                {
                    SetCloudPolicyToggleWithoutHandler(FleetSupport.IsCloudManagedPolicyEnabled);
                    RefreshCloudPolicyStatus(error ?? "The protected setting did not read back correctly.");
                    return;
                }
                RefreshCloudPolicyStatus();
            }
            catch (Exception ex)
            {
                SetCloudPolicyToggleWithoutHandler(FleetSupport.IsCloudManagedPolicyEnabled);
                RefreshCloudPolicyStatus(ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other fleet toggles, only turning telemetry on requires reauthentication.
        /// Turning it off goes straight to FleetSupport without the reauthentication dialog.
        /// </summary>
        private void FleetTelemetryToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingState) return;
            bool enabled = FleetTelemetryToggle.IsChecked == true;
            try
            {
                if (enabled && !TryAuthorizeManagementAction(
                    "Share newly collected fleet health and detection telemetry with the configured Quarivio fleet service.",
                    out _, out string authorizationError))
                {
                    SetFleetTelemetryToggleWithoutHandler(FleetSupport.IsFleetTelemetryEnabled);
                    RefreshFleetTelemetryStatus(authorizationError);
                    return;
                }
                if (!FleetSupport.SetFleetTelemetryEnabled(enabled, out string error)
                    || FleetSupport.IsFleetTelemetryEnabled != enabled)
                {
                    SetFleetTelemetryToggleWithoutHandler(FleetSupport.IsFleetTelemetryEnabled);
                    RefreshFleetTelemetryStatus(error ?? "The protected setting did not read back correctly.");
                    return;
                }
                RefreshFleetTelemetryStatus();
            }
            catch (Exception ex)
            {
                SetFleetTelemetryToggleWithoutHandler(FleetSupport.IsFleetTelemetryEnabled);
                RefreshFleetTelemetryStatus(ex.Message);
            }
        }

        /// <summary>
        /// Flag-preserving setter for the cloud policy switch, used on every failure path of its
        /// handler.
        /// </summary>
        private void SetCloudPolicyToggleWithoutHandler(bool enabled)
        {
            bool previous = _loadingState;
            try { _loadingState = true; CloudPolicyToggle.IsChecked = enabled; }
            finally { _loadingState = previous; }
        }

        /// <summary>
        /// Flag-preserving setter for the telemetry switch, used on every failure path of its
        /// handler.
        /// </summary>
        private void SetFleetTelemetryToggleWithoutHandler(bool enabled)
        {
            bool previous = _loadingState;
            try { _loadingState = true; FleetTelemetryToggle.IsChecked = enabled; }
            finally { _loadingState = previous; }
        }

        /// <summary>
        /// Reads the stored value itself, so a refresh after a failed change describes the current
        /// setting, not the attempted one. The null check lets it return quietly when the text
        /// element is not assigned.
        /// </summary>
        private void RefreshCloudPolicyStatus(string error = null)
        {
            if (CloudPolicyStatus == null) return;
            bool enabled = FleetSupport.IsCloudManagedPolicyEnabled;
            string status = !string.IsNullOrWhiteSpace(error)
                ? "Consent change needs attention - " + SafeDisplay(error, 384)
                : enabled
                    ? "Future server-issued managed settings are allowed. Password authorization expires after five minutes."
                    : "Future server-issued managed settings are blocked. Previously applied protection values are unchanged.";
            CloudPolicyStatus.Text = status;
            CloudPolicyStatus.ToolTip = status;
            CloudPolicyStatus.Foreground =
                TryFindResource(!string.IsNullOrWhiteSpace(error) ? "DxDanger" :
                    (enabled ? "DxSuccess" : "DxTextDim")) as System.Windows.Media.Brush ??
                (string.IsNullOrWhiteSpace(error)
                    ? System.Windows.Media.Brushes.Gray
                    : System.Windows.Media.Brushes.Firebrick);
        }

        /// <summary>
        /// Same layout as the cloud policy status: error text first, up to 384 characters,
        /// otherwise a description of the stored telemetry state.
        /// </summary>
        private void RefreshFleetTelemetryStatus(string error = null)
        {
            if (FleetTelemetryStatus == null) return;
            bool enabled = FleetSupport.IsFleetTelemetryEnabled;
            string status = !string.IsNullOrWhiteSpace(error)
                ? "Consent change needs attention - " + SafeDisplay(error, 384)
                : enabled
                    ? "Sharing newly collected fleet health and detection telemetry about every 30 seconds."
                    : "Fleet telemetry sharing is off. Unsent telemetry memory is cleared and future uploads are stopped.";
            FleetTelemetryStatus.Text = status;
            FleetTelemetryStatus.ToolTip = status;
            FleetTelemetryStatus.Foreground =
                TryFindResource(!string.IsNullOrWhiteSpace(error) ? "DxDanger" :
                    (enabled ? "DxSuccess" : "DxTextDim")) as System.Windows.Media.Brush ??
                (string.IsNullOrWhiteSpace(error)
                    ? System.Windows.Media.Brushes.Gray
                    : System.Windows.Media.Brushes.Firebrick);
        }

        /// <summary>
        /// Errors here carry a "Change not saved" prefix instead of the consent prefix used by the
        /// other two fleet lines. The brush choice and fallbacks are the same.
        /// </summary>
        private void RefreshFleetManagementStatus(string error = null)
        {
            if (FleetManagementStatus == null) return;
            bool enabled = FleetSupport.IsFleetManagementEnabled;
            string status = !string.IsNullOrWhiteSpace(error)
                ? "Change not saved - " + SafeDisplay(error, 384)
                : enabled
                    ? "Management requests from enrolled full fingerprints are enabled; this build allows read-only diagnostics only."
                    : "Management requests are rejected. Enrolled full fingerprints remain stored until individually removed.";
            FleetManagementStatus.Text = status;
            FleetManagementStatus.ToolTip = status;
            FleetManagementStatus.Foreground = TryFindResource(!string.IsNullOrWhiteSpace(error) ? "DxDanger" : (enabled ? "DxSuccess" : "DxTextDim")) as System.Windows.Media.Brush ??
                (string.IsNullOrWhiteSpace(error) ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Firebrick);
        }

        /// <summary>
        /// The connection code counts as available only when an identity and FleetSupport both
        /// exist and the normalized code is nine characters and not all zeros. The fingerprint is
        /// shown only if FleetSupport accepts it as a full public-key fingerprint. The two checks
        /// are independent, so the code can show while the fingerprint reads "Not available". The
        /// bundle copy button needs both.
        /// </summary>
        private void RefreshLocalIdentityState()
        {
            FleetIdentity identity = QuarivioEngine.FleetIdentity;
            // A missing identity passes an empty string to NormalizeConnectionId. available is
            // still false in that case because identity is null.
            string connectionId = FleetIdentity.NormalizeConnectionId(identity?.ConnectionIdFormatted ?? string.Empty);
            bool available = identity != null &&
                QuarivioEngine.FleetSupport != null &&
                connectionId.Length == 9 &&
                !string.Equals(connectionId, "000000000", StringComparison.Ordinal);
            string fingerprint = identity?.Fingerprint ?? string.Empty;
            bool fingerprintFull = FleetSupport.IsFullPublicKeyFingerprint(fingerprint);

            ConnectionIdBig.Text = available ? FleetIdentity.FormatConnectionId(connectionId) : "Not available";
            ConnectionIdBig.FontSize = available ? 52 : 32;
            // SetResourceReference keeps a live reference to the theme key, so the colour follows
            // later resource changes instead of being fixed at this call.
            ConnectionIdBig.SetResourceReference(TextBlock.ForegroundProperty, available ? "DxText" : "DxWarning");
            ConnectionCodeHelpText.Text = available
                ? "Read this routing code to your administrator over the phone or chat. It is not an authenticator; verify both names and the full fingerprint below through a separate trusted channel before first consent."
                : "Secure support identity is unavailable in this session. Restart Quarivio before sharing a connection code.";
            CopyConnectionCodeButton.IsEnabled = available;
            CopyConnectionWithNameButton.IsEnabled = available;

            DeviceFingerprintText.Text = fingerprintFull ? fingerprint : "Not available";
            DeviceFingerprintText.SetResourceReference(Control.ForegroundProperty, fingerprintFull ? "DxAccent" : "DxTextDim");
            CopyFingerprintButton.IsEnabled = fingerprintFull;
            CopyIdentityBundleButton.IsEnabled = available && fingerprintFull;
        }

        /// <summary>
        /// Copies the code as read from the engine now, not the text on screen. An empty value
        /// makes CopyToClipboard show the unavailable message.
        /// </summary>
        private void CopyConnectionId_Click(object sender, RoutedEventArgs e)
        {
            string connectionId = QuarivioEngine.FleetIdentity?.ConnectionIdFormatted ?? string.Empty;
            CopyToClipboard(sender as Button, connectionId, "The connection code is unavailable.");
        }

        /// <summary>
        /// Produces "&lt;name&gt; - Quarivio connection code &lt;code&gt;", using the machine name
        /// when the identity has no device name. With no code the bundle is empty and nothing is
        /// copied.
        /// </summary>
        private void CopyConnectionWithName_Click(object sender, RoutedEventArgs e)
        {
            string connectionId = QuarivioEngine.FleetIdentity?.ConnectionIdFormatted ?? string.Empty;
            string name = QuarivioEngine.FleetIdentity?.DeviceName ?? Environment.MachineName;
            string bundle = string.IsNullOrEmpty(connectionId)
                ? string.Empty
                : name + " - Quarivio connection code " + connectionId;
            CopyToClipboard(sender as Button, bundle, "The connection code is unavailable.");
        }

        /// <summary>
        /// Anything FleetSupport does not accept as a full fingerprint is replaced by an empty
        /// string, which CopyToClipboard rejects.
        /// </summary>
        private void CopyFingerprint_Click(object sender, RoutedEventArgs e)
        {
            string fingerprint = QuarivioEngine.FleetIdentity?.Fingerprint ?? string.Empty;
            CopyToClipboard(sender as Button,
                FleetSupport.IsFullPublicKeyFingerprint(fingerprint) ? fingerprint : string.Empty,
                "The full device fingerprint is unavailable.");
        }

        /// <summary>
        /// Builds three lines joined with Environment.NewLine: device name, connection code and
        /// full fingerprint. It is copied only when the fingerprint is full and the code is
        /// non-blank; otherwise the empty result triggers the unavailable message. The name is
        /// flattened and capped at 256 characters, so it cannot add extra lines to the bundle.
        /// </summary>
        private void CopyIdentityBundle_Click(object sender, RoutedEventArgs e)
        {
            string fingerprint = QuarivioEngine.FleetIdentity?.Fingerprint ?? string.Empty;
            string connectionId = QuarivioEngine.FleetIdentity?.ConnectionIdFormatted ?? string.Empty;
            string name = SafeDisplay(QuarivioEngine.FleetIdentity?.DeviceName ?? Environment.MachineName, 256);
            string bundle = FleetSupport.IsFullPublicKeyFingerprint(fingerprint) &&
                !string.IsNullOrWhiteSpace(connectionId)
                ? "Device name: " + name + Environment.NewLine +
                  "Quarivio connection code: " + connectionId + Environment.NewLine +
                  "Full SHA-256 fingerprint: " + fingerprint
                : string.Empty;
            CopyToClipboard(sender as Button, bundle, "The complete device identity bundle is unavailable.");
        }

        /// <summary>
        /// Ends the session, refreshes the banner, then checks IsActive again. A session that is
        /// still active is turned into an exception so it reaches the same warning dialog as a
        /// failed End call.
        /// </summary>
        private void EndSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SupportSessionManager.Instance.End("Ended by user");
                RefreshBanner();
                if (SupportSessionManager.Instance.IsActive)
                    throw new InvalidOperationException("The session is still active after the end request.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "The remote session could not be confirmed as ended.\n\n" + SafeDisplay(ex.Message, 512),
                    "End session",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Rebuilds the rows from the stored management fingerprints. Each one is matched against
        /// discovered peers to get a display name and a connection code derived from the peer's
        /// device ID. It returns false after writing its own error to the trust status, so callers
        /// write a success message only when it returns true.
        /// </summary>
        private bool RefreshTrustedAdministrators()
        {
            _trustedAdmins.Clear();
            try
            {
                foreach (string fingerprint in FleetSupport.GetManagementFingerprints())
                {
                    FleetPeer discovered = FindPeerByFingerprint(fingerprint);
                    // An enrolled fingerprint that no nearby peer matches still gets a row.
                    // Discovery only adds a name and code to it.
                    string label = discovered == null
                        ? "Trusted administrator - not currently discovered"
                        : SafeDisplay(discovered.DeviceName ?? discovered.DeviceId ?? "Trusted administrator", 512);
                    string code = discovered == null || string.IsNullOrEmpty(discovered.DeviceId)
                        ? "Connection code unavailable until the matching nearby device is visible"
                        : "Connection code " + FleetIdentity.FormatConnectionId(FleetIdentity.DeriveConnectionId(discovered.DeviceId));
                    _trustedAdmins.Add(new TrustedAdminRow
                    {
                        PeerLabel = label,
                        ConnectionLabel = code,
                        Fingerprint = fingerprint
                    });
                }
            }
            catch (Exception ex)
            {
                // The empty-list hint is hidden on failure so an unreadable store is not shown as
                // having no administrators.
                TrustedAdminEmpty.Visibility = Visibility.Collapsed;
                SetTrustStatus("Trusted administrator records are unavailable - " + SafeDisplay(ex.Message, 320), false);
                return false;
            }
            // The hint appears only after a read that completed with no enrolled fingerprints.
            TrustedAdminEmpty.Visibility = _trustedAdmins.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            return true;
        }

        /// <summary>
        /// Matches the fingerprint against discovered peers, ignoring case. A missing discovery
        /// service, a null peer or any exception gives null, so callers treat discovery as
        /// optional.
        /// </summary>
        private FleetPeer FindPeerByFingerprint(string fingerprint)
        {
            try
            {
                FleetDiscovery discovery = QuarivioEngine.FleetDiscovery;
                return discovery?.GetPeers().FirstOrDefault(peer =>
                    peer != null && string.Equals(peer.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gives live feedback while typing. Input that is not a full fingerprint gets a hint; a
        /// full fingerprint is matched against nearby peers to show their name and code. Nothing is
        /// stored here; enrollment happens only in TrustAdministrator_Click.
        /// </summary>
        private void AdminFingerprintBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string supplied = AdminFingerprintBox?.Text ?? string.Empty;
            if (!FleetSupport.IsFullPublicKeyFingerprint(supplied))
            {
                AdminTrustMatchText.Text = string.IsNullOrEmpty(supplied)
                    ? "No fingerprint entered."
                    : "Paste the complete 79-character SHA-256 fingerprint exactly as verified out of band.";
                return;
            }
            FleetPeer matching = FindPeerByFingerprint(supplied);
            if (matching == null)
            {
                AdminTrustMatchText.Text = "No nearby Quarivio device matches this fingerprint. Verify the administrator name, connection code, and full fingerprint through a separate trusted channel before continuing.";
                return;
            }
            string name = SafeDisplay(matching.DeviceName ?? matching.DeviceId ?? "administrator", 256);
            // The code is derived from the peer's device ID the same way as in the
            // trusted-administrator list.
            string code = FleetIdentity.FormatConnectionId(FleetIdentity.DeriveConnectionId(matching.DeviceId));
            AdminTrustMatchText.Text = "Nearby device: " + name + " - connection code " + code +
                ". The full pasted fingerprint, not the connection code or discovery alone, is the trust proof.";
        }

        /// <summary>
        /// Enrollment steps run in order and stop at the first failure: the format check, the last
        /// four characters retyped in the confirmation box, a Yes/No summary, reauthentication,
        /// then the protected write. The input boxes are cleared only after the write succeeds, so
        /// a failed attempt keeps what was pasted.
        /// </summary>
        private void TrustAdministrator_Click(object sender, RoutedEventArgs e)
        {
            string supplied = AdminFingerprintBox?.Text ?? string.Empty;
            if (!FleetSupport.IsFullPublicKeyFingerprint(supplied))
            {
                SetTrustStatus("Paste a complete full SHA-256 public-key fingerprint.", false);
                return;
            }
            // The comparison ignores case, and only the confirmation text is trimmed. The pasted
            // fingerprint must already pass the full-fingerprint check exactly as entered.
            string checkedGroup = supplied.Substring(supplied.Length - 4, 4);
            string confirmation = (AdminFingerprintConfirmBox?.Text ?? string.Empty).Trim();
            if (!string.Equals(checkedGroup, confirmation, StringComparison.OrdinalIgnoreCase))
            {
                SetTrustStatus("The final fingerprint group does not match.", false);
                return;
            }

            // The discovery lookup only supplies the name and code shown in the dialog. Enrollment
            // still proceeds for a fingerprint that no nearby device matches.
            FleetPeer matching = FindPeerByFingerprint(supplied);
            string peerName = matching == null ? "Not currently discovered" : SafeDisplay(matching.DeviceName ?? matching.DeviceId, 256);
            string connectionCode = matching == null || string.IsNullOrEmpty(matching.DeviceId)
                ? "Unavailable" : FleetIdentity.FormatConnectionId(FleetIdentity.DeriveConnectionId(matching.DeviceId));
            MessageBoxResult result = MessageBox.Show(
                "Enroll this full fingerprint for persistent fleet management?\n\n" +
                "Peer: " + peerName + "\nConnection code: " + connectionCode + "\nFull fingerprint: " + supplied + "\n\n" +
                "Enrollment is separate from one-time support consent and remains until removed. Requests are rejected while " +
                "the management master toggle is off; this build permits read-only diagnostics only. Confirm the name, connection code, and " +
                "full fingerprint through a separate trusted channel; the connection code and discovery alone are not proof.",
                "Trust fleet administrator",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            if (!TryAuthorizeManagementAction(
                "Enroll the verified administrator key for persistent peer management.",
                out _, out string authorizationError))
            {
                SetTrustStatus(authorizationError, false);
                return;
            }
            if (!FleetSupport.EnrollManagementFingerprint(supplied, out string error))
            {
                SetTrustStatus(error ?? "The protected trust record was not committed.", false);
                return;
            }

            AdminFingerprintBox.Text = string.Empty;
            AdminFingerprintConfirmBox.Text = string.Empty;
            // Success is reported only if the list can be re-read, so the message reflects the
            // stored trust records. The text also says whether the management master toggle is on.
            if (RefreshTrustedAdministrators())
                SetTrustStatus(FleetSupport.IsFleetManagementEnabled
                    ? "Administrator trust was committed and verified. Read-only management requests are enabled."
                    : "Administrator trust was committed and verified. Management remains off until explicitly enabled.", true);
        }

        private void RemoveTrustedAdmin_Click(object sender, RoutedEventArgs e)
        {
            // The fingerprint is taken from the clicked button's Tag and must pass the
            // full-fingerprint check before any dialog appears.
            string fingerprint = (sender as Button)?.Tag as string;
            if (!FleetSupport.IsFullPublicKeyFingerprint(fingerprint))
            {
                SetTrustStatus("The selected trust record is invalid and was not changed.", false);
                return;
            }
            // The row is looked up only for the dialog text. If none matches, the peer label falls
            // back to a generic one and the missing connection label concatenates as empty.
            TrustedAdminRow selected = _trustedAdmins.FirstOrDefault(item =>
                string.Equals(item.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase));
            MessageBoxResult confirm = MessageBox.Show(
                "Remove persistent fleet-management authority?\n\nPeer: " + (selected?.PeerLabel ?? "Trusted administrator") +
                "\n" + selected?.ConnectionLabel + "\nFull fingerprint: " + fingerprint + "\n\n" +
                "Future management requests from this identity will require a new explicit enrollment.",
                "Remove administrator trust",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            if (!TryAuthorizeManagementAction(
                "Remove this administrator key from persistent peer-management trust.",
                out _, out string authorizationError))
            {
                SetTrustStatus(authorizationError, false);
                return;
            }
            // Removal runs only after confirmation and reauthentication. On failure the list is
            // not refreshed and the error is shown.
            if (!FleetSupport.RevokeManagementFingerprint(fingerprint, out string error))
            {
                SetTrustStatus(error ?? "The protected trust record was not removed.", false);
                return;
            }
            if (RefreshTrustedAdministrators()) SetTrustStatus("Administrator trust was removed and verified.", true);
        }

        /// <summary>
        /// A blank value is turned into an exception carrying unavailableMessage, so the "Nothing
        /// was copied" dialog covers both missing data and clipboard errors. On success the button
        /// is disabled and shows "Copied" for 1.25 seconds, then its original content returns. With
        /// a null button the text is still copied but no feedback is shown.
        /// </summary>
        private void CopyToClipboard(Button button, string text, string unavailableMessage)
        {
            object originalContent = button?.Content;
            try
            {
                if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException(unavailableMessage);
                System.Windows.Clipboard.SetText(text);
                if (button == null) return;
                button.IsEnabled = false;
                button.Content = "Copied";
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.25) };
                timer.Tick += (s, e) =>
                {
                    // Stopping on the first tick makes this a one-shot timer. Each copy creates
                    // its own timer, and the disabled button prevents a second copy from
                    // overlapping.
                    timer.Stop();
                    button.Content = originalContent;
                    button.IsEnabled = true;
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Nothing was copied.\n\n" + SafeDisplay(ex.Message, 512),
                    "Copy failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The message passes through SafeDisplay here, so callers may pass raw error text. The
        /// empty string sent from LoadState clears the line.
        /// </summary>
        private void SetTrustStatus(string message, bool success)
        {
            AdminTrustStatusText.Text = SafeDisplay(message, 512);
            AdminTrustStatusText.Foreground = TryFindResource(success ? "DxSuccess" : "DxDanger") as System.Windows.Media.Brush ??
                (success ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.Firebrick);
        }

        /// <summary>
        /// Shows the reauthentication dialog owned by this view's window and returns the dialog's
        /// result, actor and error text unchanged.
        /// </summary>
        private bool TryAuthorizeManagementAction(string action, out FleetManagementLeaseActor actor, out string error)
        {
            return FleetManagementReauthenticationDialog.TryAuthorizeForAction(
                Window.GetWindow(this),
                action,
                out actor,
                out error);
        }

        /// <summary>
        /// Replaces CR and LF with spaces, trims, then caps the result at max characters including
        /// a "..." suffix. For example, a 400-character message with max 320 becomes its first 317
        /// characters plus "...". Null becomes an empty string.
        /// </summary>
        private static string SafeDisplay(string value, int max)
        {
            string clean = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return clean.Length <= max ? clean : clean.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
