/*
 * Code-behind for a WPF settings page. It loads persisted settings into toggles, combo boxes and
 * lists, and turns each user edit into a commit that is checked against a settings generation and
 * read back before success is shown. The real-time, firewall and LAN toggles go through a
 * transition coordinator: the runtime change is applied first, the setting is committed only if
 * the runtime verified, and any failure re-applies the runtime to the value that is actually
 * saved. The _isLoading flag silences change handlers while code sets controls, and settings and
 * health events are marshalled to the dispatcher and held back while a protection transition runs.
 * Account actions (license refresh, key upgrade, sign-out, seat deletion) share busy flags and end
 * by shutting the engine down and calling the exit callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Core.Analysis;
using Quarivio.Core.Alerts;
using Quarivio.Core.Fleet;
using Quarivio.Core.Logging;
using Quarivio.Models;
namespace Quarivio.Views {
    public partial class SettingsView : UserControl {
        /// <summary>
        /// Raised while code, not the user, assigns control values. Every change handler returns at
        /// once while it is true, so programmatic updates never trigger commits. The helpers that
        /// raise it save and restore the previous value, so a nested guard leaves the outer guard
        /// intact.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// True for the whole of one real-time, firewall or LAN toggle transaction. It makes a
        /// second protection click revert immediately, and it makes queued authoritative refreshes
        /// wait instead of overwriting control state in mid-transition.
        /// </summary>
        private bool _protectionTransitionInProgress;
        /// <summary>
        /// Records that a settings or health change arrived during a protection transition. The
        /// transaction's finally block clears it and queues one refresh, so any number of held-back
        /// events collapse into a single refresh.
        /// </summary>
        private bool _pendingAuthoritativeToggleRefresh;
        /// <summary>
        /// Held for the entire permanent seat-deletion flow. The license, upgrade, cancel and
        /// sign-out handlers check it together with _licenseRefreshInProgress, so account
        /// operations never overlap.
        /// </summary>
        private bool _seatOperationInProgress;
        /// <summary>
        /// Mirrors SetLicenseActionBusy. It is true while a license refresh, upgrade activation or
        /// upgrade cancellation awaits the server, and the seat handlers refuse to start while it
        /// is set.
        /// </summary>
        private bool _licenseRefreshInProgress;
        /// <summary>
        /// Opened in the default browser by ManagePlan_Click. If launching fails, the address is
        /// shown in the status text instead.
        /// </summary>
        internal const string PlanDashboardUrl = "https://vendor.example/dashboard#upgrade-plan";
        /// <summary>
        /// Username from the signed-in session. It is compared ordinally with the last server-bound
        /// username to decide whether the account shows as verified, and it is passed to every
        /// license and seat call. It is never null after construction.
        /// </summary>
        private readonly string _authenticatedUsername;
        /// <summary>
        /// Hardware binding captured at sign-in. It is passed to upgrade activation and
        /// cancellation and to both seat-deletion scope checks, the reauthentication dialog and
        /// local cleanup.
        /// </summary>
        private readonly string _authenticatedBoundHwid;
        /// <summary>
        /// Callback that closes the page's host for an account transition. Its argument is true
        /// when the transition finished cleanly and false when local cleanup could not be verified.
        /// It is null with the parameterless constructor: key activation is then refused, and the
        /// other exits skip the call.
        /// </summary>
        private readonly Action<bool> _exitForAccountTransition;
        /// <summary>
        /// Parameterless constructor for XAML and designer use. It gives an empty identity and no
        /// exit callback, so account actions cannot complete a transition.
        /// </summary>
        public SettingsView() : this(string.Empty, string.Empty, null) { }

        internal SettingsView(
            string authenticatedUsername,
            string authenticatedBoundHwid,
            Action<bool> exitForAccountTransition)
        {
            // Null inputs become empty strings, so the later IsNullOrWhiteSpace checks and ordinal
            // comparisons never see null.
            _authenticatedUsername = authenticatedUsername ?? string.Empty;
            _authenticatedBoundHwid = authenticatedBoundHwid ?? string.Empty;
            _exitForAccountTransition = exitForAccountTransition;
            // InitializeComponent can raise Checked and SelectionChanged while XAML defaults are
            // applied. The flag keeps those events from reaching the commit handlers.
            _isLoading = true;
            InitializeComponent();
            _isLoading = false;
            // When the app domain carries the layout-audit value set to boolean true, the page
            // loads only static data. It never subscribes to settings events and never reads
            // license state. Equals(null, true) is false, so a missing value selects the normal
            // load.
            if (Equals(AppDomain.CurrentDomain.GetData("Quarivio.LayoutAudit"), true))
                Loaded += SettingsView_LayoutAuditLoaded;
            else
                Loaded += SettingsView_Loaded;
            // Unloaded is attached in both modes. Its unsubscriptions have no effect when the
            // layout-audit load never subscribed.
            Unloaded += SettingsView_Unloaded;
        }
        /// <summary>
        /// Binds the two lists and fills the LAN sync, fleet sync and version texts, so the page
        /// can render without loading settings, refreshing statuses or contacting the license
        /// service.
        /// </summary>
        private void SettingsView_LayoutAuditLoaded(object sender, RoutedEventArgs e)
        {
            ExclusionsList.ItemsSource = _exclusions;
            HardeningResultsList.ItemsSource = _hardeningResults;
            UpdateLanSyncStatus();
            UpdateFleetSyncStatus();
            if (AboutVersionText != null) AboutVersionText.Text = UpdateService.CurrentVersion;
        }

        /// <summary>
        /// Static loading only. The update service already owns the startup,
        /// periodic, and explicit checks; page focus must not create duplicate
        /// network requests or repeated identical status text.
        /// </summary>
        private void RefreshUpdateStatus()
        {
            // Picks one of four states in priority order. A required full installer beats a
            // pending update, which beats a confirmed current build; otherwise the last check
            // result chooses the text. For example, RequiresFullInstaller true with an empty
            // RequiredMinimumVersion ends the sentence with a plain period and shows only the
            // download button.
            try
            {
                var updates = QuarivioEngine.Updates;
                // Returns before any text or visibility is touched when the status text element
                // does not exist.
                if (UpdatesStatusText == null) return;
                if (updates != null && updates.RequiresFullInstaller)
                {
                    UpdatesStatusText.Text = "This release must be installed with the full signed installer" +
                        (string.IsNullOrEmpty(updates.RequiredMinimumVersion) ? "." : " (v" + updates.RequiredMinimumVersion + " or newer).");
                    if (InstallUpdateBtn != null) InstallUpdateBtn.Visibility = Visibility.Collapsed;
                    if (DownloadInstallerBtn != null) DownloadInstallerBtn.Visibility = Visibility.Visible;
                }
                else if (updates != null && updates.HasPendingUpdate)
                {
                    // Size is shown in whole kilobytes by integer division: 1,536,000 bytes shows
                    // as 1500 KB, and anything under 1024 bytes shows as 0 KB. A null version
                    // shows as "?".
                    UpdatesStatusText.Text = "Update available: v" + (updates.PendingVersion ?? "?") +
                        " (" + (updates.PendingSizeBytes / 1024) + " KB)";
                    if (InstallUpdateBtn != null) InstallUpdateBtn.Visibility = Visibility.Visible;
                    if (DownloadInstallerBtn != null) DownloadInstallerBtn.Visibility = Visibility.Collapsed;
                }
                else if (updates != null && updates.CanReportCurrentVersion)
                {
                    UpdatesStatusText.Text = "Current build is up to date.";
                    if (InstallUpdateBtn != null) InstallUpdateBtn.Visibility = Visibility.Collapsed;
                    if (DownloadInstallerBtn != null) DownloadInstallerBtn.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Unavailable and Checking results each get their own text. Any other result,
                    // or no update service at all, falls back to "not verified yet". Both buttons
                    // are hidden in all three sub-cases.
                    UpdatesStatusText.Text = updates != null &&
                        updates.LastUpdateCheckResult == UpdateCheckResult.Unavailable
                        ? "Update status is unavailable. Run a new check when the service is reachable."
                        : updates != null &&
                          updates.LastUpdateCheckResult == UpdateCheckResult.Checking
                            ? "Checking with the update service..."
                            : "Update status has not been verified yet.";
                    if (InstallUpdateBtn != null) InstallUpdateBtn.Visibility = Visibility.Collapsed;
                    if (DownloadInstallerBtn != null) DownloadInstallerBtn.Visibility = Visibility.Collapsed;
                }
            }
            catch { /* UI refresh must never disturb navigation */ }
        }

        /// <summary>
        /// async void event handler. Nothing awaits it, so every exception has to be caught here.
        /// </summary>
        private async void CheckUpdatesBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var updates = QuarivioEngine.Updates;
                // With no service, the button is never disabled and no check starts.
                if (updates == null)
                {
                    UpdatesStatusText.Text = "Update service not running.";
                    return;
                }
                // Disabled during the network check so repeated clicks cannot start parallel
                // checks. The finally block re-enables it on every path, failures included.
                CheckUpdatesBtn.IsEnabled = false;
                UpdatesStatusText.Text = "Checking with server...";
                await updates.CheckOnceAsync();
                // The check only updates the service's own state. The static renderer then reads
                // that state; the awaited call returns nothing that is used.
                RefreshUpdateStatus();
            }
            catch (Exception)
            {
                UpdatesStatusText.Text = "The update check could not be completed securely. Try again later.";
            }
            finally
            {
                // Wrapped on its own so an exception while re-enabling, for example during
                // teardown, cannot escape the async void method.
                try { CheckUpdatesBtn.IsEnabled = true; } catch { }
            }
        }

        private void DownloadInstallerBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Full installers are a verified manual download from the
                // official site, not an unattended payload the running app
                // downloads and launches.
                var page = UpdateService.GetOfficialInstallerDownloadPage();
                // UseShellExecute hands the URI to the shell, which opens the default browser.
                // Without it, Process.Start would try to run the address as an executable file.
                Process.Start(new ProcessStartInfo
                {
                    FileName = page.AbsoluteUri,
                    UseShellExecute = true
                });
                UpdatesStatusText.Text =
                    "Opened the official SymeLix download page. Quarivio will not download or run an installer automatically.";
            }
            catch
            {
                // If launching fails, the address is shown in an information dialog so the user
                // can open it by hand.
                UpdatesStatusText.Text = "The official installer page could not be opened.";
                MessageBox.Show(
                    "Open this verified address in your browser:\n\n" +
                    "https://vendor.example/download",
                    "Quarivio - Full installer", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Builds the event arguments from the service's pending-update fields and shows the modal
        /// prompt, owned by this page's window. The status is refreshed after the dialog closes,
        /// whichever choice the user made.
        /// </summary>
        private void InstallUpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var updates = QuarivioEngine.Updates;
                // Does nothing when no update is pending, for example when the button is still
                // visible from an earlier render.
                if (updates == null || !updates.HasPendingUpdate) return;

                var args = new UpdateAvailableEventArgs
                {
                    Version = updates.PendingVersion,
                    Sha256 = updates.PendingSha256,
                    SizeBytes = updates.PendingSizeBytes,
                    Notes = updates.PendingNotes,
                    Mandatory = updates.PendingMandatory
                };
                var win = new UpdatePromptWindow(updates, args)
                {
                    Owner = Window.GetWindow(this)
                };
                // ShowDialog blocks this handler until the prompt is closed, so the refresh that
                // follows sees the outcome.
                win.ShowDialog();
                RefreshUpdateStatus();
            }
            catch (Exception ex)
            {
                UpdatesStatusText.Text = "Install error: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs for each theme radio button. The checked button decides the mode, and Dark is
        /// chosen when neither Light nor System is checked. The setting is saved before the theme
        /// is applied, and a failure to apply does not undo the save.
        /// </summary>
        private void Theme_Checked(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            var mode = ThemeLight.IsChecked == true ? DxThemeMode.Light :
                       ThemeSystem.IsChecked == true ? DxThemeMode.System :
                       DxThemeMode.Dark;
            QuarivioSettings.Update(s => s.ThemeMode = mode);
            try { DxTheme.Apply(mode); } catch { }
        }

        /// <summary>
        /// Bound as ExclusionsList.ItemsSource. RefreshTrustedFiles rebuilds it from the
        /// allowlist's file-path entries.
        /// </summary>
        private readonly ObservableCollection<TrustedFileRow> _exclusions = new ObservableCollection<TrustedFileRow>();
        /// <summary>
        /// Filled by RunHardening_Click and cleared at the start of each run.
        /// </summary>
        private readonly ObservableCollection<HardeningRecommendation> _hardeningResults =
            new ObservableCollection<HardeningRecommendation>();
        /// <summary>
        /// Rows behind the alert destination list. RefreshAlertDestinations binds the list to it
        /// and rebuilds it from the stored destinations.
        /// </summary>
        private readonly ObservableCollection<AlertDestRow> _alertRows = new ObservableCollection<AlertDestRow>();
        /// <summary>
        /// Sidebar section picker. Each sidebar item carries a Tag that
        /// names the TextBlock section header to scroll into view.
        /// We use BringIntoView because every section lives inside
        /// one ScrollViewer.
        /// </summary>
        private void NavSection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns quietly when the sender is not a FrameworkElement, when its Tag is not a
                // non-empty string, or when no element with that name exists on the page.
                if (!(sender is FrameworkElement src)) return;
                string target = src.Tag as string;
                if (string.IsNullOrEmpty(target)) return;

                // Find the control by name on the page.
                var headerObj = FindName(target) as FrameworkElement;
                if (headerObj == null) return;
                headerObj.BringIntoView();
            }
            catch { }
        }

        /// <summary>
        /// Mirror the right pane's scroll position back into the
        /// sidebar so the highlighted section always tracks what the
        /// user is looking at — including native scrollbar drag.
        /// </summary>
        private void SettingsScroll_ScrollChanged(
            object sender, ScrollChangedEventArgs e)
        {
            try
            {
                // Ignores scroll events before loading completes, when the section headers may not
                // yet have positions.
                if (SettingsScroll == null || !IsLoaded) return;
                // Order matches the visual order of headers top-down
                // so "the section currently in view" resolves to the
                // last one whose top is at or above the fold.
                var headers = new[]
                {
                    Sec_Appearance, Sec_Detection, Sec_Threat,
                    Sec_Advanced, Sec_AutoScan, Sec_LanPolicy,
                    Sec_RealTime, Sec_Firewall,
                    Sec_Lan, Sec_Dns, Sec_Hardening, Sec_Alerts,
                    Sec_Account, Sec_About
                };
                // Must stay index-aligned with headers, because the chosen header index checks the
                // sidebar button at the same index. A new section has to be added to both arrays
                // at the same position.
                var sidebar = new RadioButton[]
                {
                    NavSec_Appearance, NavSec_Detection, NavSec_Threat,
                    NavSec_Advanced, NavSec_AutoScan, NavSec_LanPolicy,
                    NavSec_RealTime, NavSec_Firewall,
                    NavSec_Lan, NavSec_Dns, NavSec_Hardening, NavSec_Alerts,
                    NavSec_Account, NavSec_About
                };
                // No scroll range means every section header is already
                // visible; do not select the last section merely because its
                // header is the only above-fold item in a page that fits.
                int pick = 0;
                // If the scroll bar is at the bottom, always highlight
                // the last section so the indicator can reach it.
                if (SettingsScroll.ScrollableHeight > 0 &&
                    SettingsScroll.VerticalOffset >= SettingsScroll.ScrollableHeight - 2.0)
                {
                    // Bottom detection allows a 2-unit tolerance for fractional offsets. With
                    // ScrollableHeight 500, any offset from 498 up selects the last section. When
                    // ScrollableHeight is 0 the page fits, and the walk below runs instead.
                    pick = headers.Length - 1;
                }
                else
                {
                    // Walks the headers top-down and keeps the last one whose top, relative to the
                    // scroll viewer, is at or above 104; it stops at the first header below that.
                    // For example, headers at -300, 40 and 260 select index 1. A null header is
                    // skipped without ending the walk.
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var h = headers[i];
                        if (h == null) continue;
                        var pos = h.TranslatePoint(new Point(0, 0), SettingsScroll);
                        // Use 104 px as the "fold" — headers above
                        // it count as entered.
                        if (pos.Y <= 104)
                            pick = i;
                        else
                            break;
                    }
                }
                // Checking a radio button in a group unchecks the others, so one assignment moves
                // the highlight.
                if (pick >= 0 && pick < sidebar.Length && sidebar[pick] != null)
                    sidebar[pick].IsChecked = true;
            }
            catch { }
        }

        /// <summary>
        /// Removing each handler before adding it means repeated Loaded events on the same instance
        /// leave exactly one handler on each static event. The lists are then bound, and settings,
        /// alert destinations, protection statuses and seat status are loaded in that order.
        /// </summary>
        private void SettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            QuarivioSettings.Changed -= OnAuthoritativeSettingsChanged;
            QuarivioSettings.Changed += OnAuthoritativeSettingsChanged;
            ProtectionHealth.Changed -= OnProtectionHealthChanged;
            ProtectionHealth.Changed += OnProtectionHealthChanged;
            ExclusionsList.ItemsSource = _exclusions;
            HardeningResultsList.ItemsSource = _hardeningResults;
            LoadCurrentSettings();
            RefreshAlertDestinations();
            RefreshProtectionStatuses();
            RefreshSeatStatus();
        }

        /// <summary>
        /// Detaching from the static events stops callbacks into a page that is no longer shown.
        /// Each removal is guarded separately, so a failure in the first still runs the second.
        /// </summary>
        private void SettingsView_Unloaded(object sender, RoutedEventArgs e)
        {
            try { QuarivioSettings.Changed -= OnAuthoritativeSettingsChanged; }
            catch { }

            try { ProtectionHealth.Changed -= OnProtectionHealthChanged; }
            catch { }
        }

        /// <summary>
        /// Settings and health events may come from any thread. Both are forwarded to the
        /// dispatcher queue with a full runtime-status refresh.
        /// </summary>
        private void OnAuthoritativeSettingsChanged(object sender, EventArgs e)
        {
            QueueAuthoritativeToggleRefresh(refreshRuntimeStatus: true);
        }

        private void OnProtectionHealthChanged(object sender, EventArgs e)
        {
            QueueAuthoritativeToggleRefresh(refreshRuntimeStatus: true);
        }

        /// <summary>
        /// Posts the refresh to the dispatcher at DataBind priority instead of running it inline.
        /// The closure rechecks IsLoaded because the page may unload before it runs. During a
        /// protection transition it only sets the pending flag, and ApplyProtectionToggleAsync
        /// replays the refresh once in its finally block.
        /// </summary>
        private void QueueAuthoritativeToggleRefresh(bool refreshRuntimeStatus)
        {
            try
            {
                // BeginInvoke returns at once, so the refresh always runs later on the UI thread
                // and never inside the code that raised the event.
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        if (!IsLoaded) return;
                        if (_protectionTransitionInProgress)
                        {
                            _pendingAuthoritativeToggleRefresh = true;
                            return;
                        }
                        SyncToggleControlsFromAuthoritativeSettings();
                        RefreshSeatStatus();
                        if (refreshRuntimeStatus)
                        {
                            RefreshProtectionStatuses();
                            if (QuarivioEngine.Dns != null) RefreshDnsStatus(QuarivioEngine.Dns);
                            RefreshAutoScanStatus();
                        }
                    }),
                    DispatcherPriority.DataBind);
            }
            catch { /* UI teardown is not an authoritative failure. */ }
        }

        /// <summary>
        /// Reconcile visible half-set toggles from the durable settings object.
        /// No protected-setting write, engine start/stop, or network request is
        /// issued here: this is a one-way, reentrancy-guarded display sync.
        /// </summary>
        private void SyncToggleControlsFromAuthoritativeSettings()
        {
            // One snapshot feeds every toggle, so all controls show a single consistent settings
            // state.
            QuarivioSettings settings = QuarivioSettings.SnapshotCurrent(out _);
            // Saves the previous flag rather than clearing it afterwards. A call from
            // LoadCurrentSettings, which already set it, therefore leaves it true on return.
            bool previousLoading = _isLoading;
            _isLoading = true;
            try
            {
                SilentAutoToggle.IsChecked = settings.SilentAutoQuarantine;
                AutoBlockToggle.IsChecked = settings.AutoBlockCritical;
                ShowToastToggle.IsChecked = settings.ShowToastForNonCritical;
                AnytimeGateToggle.IsChecked = settings.AnytimeValidEscalationEnabled;
                GraduatedContainmentToggle.IsChecked = settings.GraduatedContainmentEnabled;
                DeceptionRespondersToggle.IsChecked = settings.DeceptionRespondersEnabled;
                AutoScanEnabledToggle.IsChecked = settings.AutoScanEnabled;
                AutoScanProtectedOnlyToggle.IsChecked = settings.AutoScanOnlyWhenProtected;
                AutoScanQuietHoursToggle.IsChecked = settings.AutoScanRespectQuietHours;
                SmartScheduleToggle.IsChecked = settings.SmartScheduleEnabled;
                SmartScheduleBatteryToggle.IsChecked = settings.SmartScheduleSkipOnBattery;
                SmartScheduleFullscreenToggle.IsChecked = settings.SmartScheduleSkipFullscreen;
                RealTimeToggle.IsChecked = settings.RealTimeEnabled;
                FirewallToggle.IsChecked = settings.FirewallEnabled;
                LanToggle.IsChecked = settings.LanProtectionEnabled;
                DnsToggle.IsChecked = settings.DnsProtectionEnabled;

                // Protection toggles stay disabled while a transition runs. Otherwise each is
                // enabled only when its engine component exists.
                SetProtectionControlsEnabled(!_protectionTransitionInProgress);
                DnsToggle.IsEnabled = QuarivioEngine.Dns != null &&
                    !_protectionTransitionInProgress;
                // With no DNS runtime, the status comes from the saved value alone: saved on is
                // shown in the danger colour, saved off in the neutral colour.
                if (QuarivioEngine.Dns == null)
                {
                    SetStatus(DnsStatusText,
                        settings.DnsProtectionEnabled
                            ? "Unavailable - DNS protection is saved on, but its runtime component did not initialize."
                            : "Off - DNS protection is saved off; its runtime component is unavailable.",
                        settings.DnsProtectionEnabled ? (bool?)false : null);
                }
            }
            finally
            {
                _isLoading = previousLoading;
            }
        }

        /// <summary>
        /// Seat status shown above the Account section. The username comes
        /// from the verified login session; the hardware binding is a local
        /// fail-closed fact from protected settings, not an account claim.
        /// </summary>
        private void RefreshSeatStatus()
        {
            // Skips the whole update when either account text element is absent.
            if (SeatAccountText == null || SeatBindingText == null) return;

            var settings = QuarivioSettings.SnapshotCurrent(out _);
            // The account counts as verified only when the session username is non-blank and
            // equals the last server-bound username exactly, case included. For example, "Alice"
            // against "alice" is not verified.
            bool hasVerifiedAccount = !string.IsNullOrWhiteSpace(_authenticatedUsername) &&
                                      string.Equals(settings.LastServerBoundUsername,
                                                    _authenticatedUsername,
                                                    StringComparison.Ordinal);
            SeatAccountText.Text = hasVerifiedAccount
                ? "Signed in as " + _authenticatedUsername
                : "Signed-in account verification required";
            // The binding sentence needs both a locally activated seat and a verified account. If
            // either is missing, the "no binding" text is shown.
            SeatBindingText.Text = LicenseClient.HasLocalActivatedSeat(settings) &&
                                   hasVerifiedAccount
                ? "This license seat is durably locked to this protected device."
                : "No verified local seat binding is available.";

            if (CurrentPlanText != null)
            {
                // The stored tier number is cast to the enum to get its friendly name. Only a seat
                // count of exactly 1 uses "device", so 0 shows as "0 devices".
                CurrentPlanText.Text = LicenseTier.FriendlyName(
                        (LicenseTierLevel)settings.LicenseTier) + " · " +
                    settings.LicenseSeats + (settings.LicenseSeats == 1 ? " device" : " devices");
            }
        }

        private void ManagePlan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = PlanDashboardUrl,
                    UseShellExecute = true
                });
                LicensePlanStatusText.Text =
                    "Opened your website dashboard. Sign in there to manage the plan linked to your license.";
            }
            catch
            {
                LicensePlanStatusText.Text =
                    "Open " + PlanDashboardUrl + " in your browser to manage your plan.";
            }
        }

        private async void RefreshLicense_Click(object sender, RoutedEventArgs e)
        {
            // Ignores the click while any license or seat operation is running.
            if (_licenseRefreshInProgress || _seatOperationInProgress) return;
            SetLicenseActionBusy(true);
            LicensePlanStatusText.Text = "Verifying this device's license with the server...";
            try
            {
                var identity = QuarivioEngine.FleetIdentity;
                // A missing fleet identity sends an empty device id rather than failing here.
                string deviceId = identity?.DeviceId ?? string.Empty;
                bool refreshed = await new LicenseClient().RefreshEntitlementsAsync(
                    _authenticatedUsername, deviceId);
                // Seat status is re-read from settings after the refresh, which may have changed
                // the tier and seat count. This happens whether or not the refresh reported
                // success.
                RefreshSeatStatus();
                LicensePlanStatusText.Text = refreshed
                    ? "License refreshed. Included protection controls now reflect the verified plan; saved choices are unchanged."
                    : "The plan could not be refreshed securely. Retry after payment confirmation. A separately issued key can be activated below.";
            }
            catch
            {
                LicensePlanStatusText.Text =
                    "License refresh is temporarily unavailable. Try again shortly.";
            }
            finally
            {
                SetLicenseActionBusy(false);
            }
        }

        /// <summary>
        /// Sets the busy flag and disables every account control together, so all license and seat
        /// buttons share one busy state. Sign-out and delete are included even though they also use
        /// _seatOperationInProgress.
        /// </summary>
        private void SetLicenseActionBusy(bool busy)
        {
            _licenseRefreshInProgress = busy;
            RefreshLicenseButton.IsEnabled = !busy;
            ActivateUpgradeButton.IsEnabled = !busy;
            CancelUpgradeButton.IsEnabled = !busy;
            UpgradeLicenseKeyInput.IsEnabled = !busy;
            SignOutButton.IsEnabled = !busy;
            DeleteSeatButton.IsEnabled = !busy;
        }

        private async void ActivateUpgrade_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseRefreshInProgress || _seatOperationInProgress) return;
            // Without an exit callback the required restart could not happen, so activation is
            // refused before the key is even read.
            if (_exitForAccountTransition == null)
            {
                LicensePlanStatusText.Text = "Reopen Settings from a signed-in session before activating a new key.";
                return;
            }
            // The key is read and the password box cleared before the request, so the key does not
            // stay on screen during or after the await.
            string licenseKey = UpgradeLicenseKeyInput.Password;
            UpgradeLicenseKeyInput.Clear();
            SetLicenseActionBusy(true);
            LicensePlanStatusText.Text =
                "Verifying and activating the purchased key. Keep Quarivio open...";
            bool restartRequired = false;
            try
            {
                // In the returned tuple, Item2 says whether a restart is required and Item3 is the
                // message shown in the status text and the dialog.
                var result = await new LicenseClient().ActivateUpgradeLicenseAsync(
                    licenseKey, _authenticatedUsername, _authenticatedBoundHwid);
                restartRequired = result.Item2;
                LicensePlanStatusText.Text = result.Item3;
                if (restartRequired)
                {
                    // Clears the fleet session and shuts the engine down before the dialog, so
                    // nothing keeps running on the old session while the app restarts.
                    QuiesceAuthenticatedRuntime();
                    MessageBox.Show(result.Item3 + "\n\n" +
                        "Quarivio will restart to verify the saved license and establish " +
                        "a fresh session.",
                        "License activation", MessageBoxButton.OK, MessageBoxImage.Information);
                    _exitForAccountTransition(true);
                }
            }
            catch
            {
                LicensePlanStatusText.Text =
                    "Activation could not finish. Retry with the same purchased key; protected recovery data is retained.";
                // If the exception came after the server had reported that a restart was needed,
                // the app still shuts down and exits rather than keeping the old session alive.
                if (restartRequired)
                {
                    QuiesceAuthenticatedRuntime();
                    _exitForAccountTransition?.Invoke(true);
                }
            }
            finally
            {
                // Drops the local reference to the key. When a restart was required, the controls
                // stay disabled because the page is closing.
                licenseKey = null;
                if (!restartRequired) SetLicenseActionBusy(false);
            }
        }

        /// <summary>
        /// Same guard and busy handling as the refresh. The server's message in Item2 is shown as
        /// it is, whether or not cancellation succeeded.
        /// </summary>
        private async void CancelUpgrade_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseRefreshInProgress || _seatOperationInProgress) return;
            SetLicenseActionBusy(true);
            try
            {
                var result = await new LicenseClient().CancelUpgradeActivationAsync(
                    _authenticatedUsername, _authenticatedBoundHwid);
                LicensePlanStatusText.Text = result.Item2;
            }
            catch
            {
                LicensePlanStatusText.Text =
                    "Cancellation could not finish. Recovery data was retained.";
            }
            finally
            {
                SetLicenseActionBusy(false);
            }
        }

        /// <summary>
        /// Confirms the session, then clears the remembered password so the
        /// next launch sits at the login form. Used when you want to hand the
        /// workstation to someone else without permanently unbinding it —
        /// the seat and the hardware binding stay exactly as they are.
        /// </summary>
        private void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // Blocks sign-out while license or seat work is running.
            if (_seatOperationInProgress || _licenseRefreshInProgress) return;

            var choice = MessageBox.Show(
                "Sign out of Quarivio on this Windows session?\n\n" +
                "Your license seat and protected device binding will remain intact. " +
                "Your remembered password will be cleared, and you will sign in again next time.",
                "Sign out of Quarivio",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (choice != MessageBoxResult.Yes)
                return;

            string error;
            // Only the remembered sign-in is cleared. On failure the engine keeps running, the
            // page stays open, and the error is shown cut to 360 characters.
            if (!LocalAuthReset.ClearRememberedSignInOnly(out error))
            {
                SetSeatActionStatus(
                    "Sign-out did not complete. " + BoundedUiMessage(error, 360),
                    false);
                return;
            }

            // The engine is quiesced only after the local clear succeeded. The exit callback then
            // gets true because the seat and binding were left as they are.
            QuiesceAuthenticatedRuntime();
            MessageBox.Show(
                "You are signed out. This device keeps its licensed seat and hardware binding.",
                "Signed out",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            _exitForAccountTransition?.Invoke(true);
        }

        /// <summary>
        /// Permanently destroys this exact workstation's license seat on the
        /// server, then removes every local trace of the activation so a
        /// reinstall (or a different user) stops showing as the already
        /// activated device. Irreversible and server-confirmed: nothing is
        /// cleared locally unless the server affirmatively reports the seat
        /// gone.
        /// </summary>
        private async void DeleteSeat_Click(object sender, RoutedEventArgs e)
        {
            // The seat deletion runs in this order: scope check, first confirmation,
            // reauthentication, final confirmation, grant consumption, a second scope check,
            // identity check, server call, local cleanup only after server confirmation, then
            // quiesce and exit. Every return before the server call leaves all state untouched.
            if (_seatOperationInProgress || _licenseRefreshInProgress) return;
            var authStore = QuarivioEngine.Users;
            string definitiveScopeError;
            // The first scope check runs before any dialog, so an ineligible seat never reaches a
            // confirmation prompt.
            if (!LocalAuthReset.CanPermanentlyDeleteCurrentSeat(
                    authStore, _authenticatedUsername, _authenticatedBoundHwid,
                    false, out definitiveScopeError))
            {
                SetSeatActionStatus(
                    "Permanent deletion is unavailable. " + BoundedUiMessage(definitiveScopeError, 360),
                    false);
                return;
            }
            var firstChoice = MessageBox.Show(
                "Permanently delete this device seat?\n\n" +
                "This destroys the license seat for this exact device, removes its local Quarivio sign-in, and logs you out. This cannot be undone.",
                "Permanent device-seat deletion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (firstChoice != MessageBoxResult.Yes) return;

            // The flag and the two disabled buttons are restored in finally on every exit path,
            // including the early returns inside the try.
            _seatOperationInProgress = true;
            if (DeleteSeatButton != null) DeleteSeatButton.IsEnabled = false;
            if (SignOutButton != null) SignOutButton.IsEnabled = false;
            SetSeatActionStatus("Verify the exact signed-in account before permanent deletion.", true);
            // Declared outside the try so the catch can tell whether the server had already
            // confirmed deletion when the exception happened.
            SeatDeletionResult serverResult = null;
            bool localResetVerified = false;
            try
            {
                CurrentAccountActionGrant accountActionGrant;
                string accountActionError;
                // Reauthentication produces a grant object. If it fails, the flow stops and shows
                // the dialog's error.
                if (!SeatDeletionReauthenticationDialog
                        .TryAuthorizeForPermanentSeatDeletion(Window.GetWindow(this), authStore,
                            _authenticatedUsername, _authenticatedBoundHwid,
                            out accountActionGrant, out accountActionError))
                {
                    SetSeatActionStatus(
                        "Permanent deletion stopped. " + BoundedUiMessage(accountActionError, 360),
                        false);
                    return;
                }
                // The using disposes the grant on every exit from the block, including early
                // returns and exceptions.
                using (accountActionGrant)
                {
                    var finalChoice = MessageBox.Show(
                        "FINAL CONFIRMATION\n\n" +
                        "Select Yes only if you intend to permanently destroy this device seat. There is no restore, undo, or administrator reversal.",
                        "This action is irreversible",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Stop);
                    if (finalChoice != MessageBoxResult.Yes)
                    {
                        SetSeatActionStatus("Permanent deletion cancelled. No request was sent.", false);
                        return;
                    }
                    string accountActionMaterialError;
                    // The grant is consumed only after the final Yes. Cancelling at the final
                    // prompt leaves it unconsumed, and the using still disposes it.
                    if (!CurrentAccountReauthentication.Current.TryConsumePermanentSeatDeletionGrant(
                            accountActionGrant, authStore,
                            _authenticatedUsername, _authenticatedBoundHwid,
                            out accountActionMaterialError))
                    {
                        SetSeatActionStatus(
                            "Permanent deletion stopped. " +
                            BoundedUiMessage(accountActionMaterialError, 360) +
                            " No request was sent.", false);
                        return;
                    }
                    string previouslyObservedScopeError;
                    // The scope is checked again after the dialogs because the binding could
                    // change while they were open. A change stops the flow before any request is
                    // sent.
                    if (!LocalAuthReset.CanPermanentlyDeleteCurrentSeat(
                            authStore, _authenticatedUsername, _authenticatedBoundHwid,
                            false, out previouslyObservedScopeError))
                    {
                        SetSeatActionStatus(
                            "Permanent deletion stopped because the exact seat binding changed. " +
                            BoundedUiMessage(previouslyObservedScopeError, 320) +
                            " No request was sent.", false);
                        return;
                    }

                    SetSeatActionStatus(
                        "Confirming the exact device seat with the licensing server...", true);

                    var identity = QuarivioEngine.FleetIdentity;
                    string deviceId = identity?.DeviceId ?? string.Empty;
                    string connectionId = identity?.ConnectionId ?? string.Empty;
                    // The device id and the connection id must both be non-blank. The server call
                    // is never made with an empty identity.
                    if (string.IsNullOrWhiteSpace(deviceId) ||
                        string.IsNullOrWhiteSpace(connectionId))
                    {
                        SetSeatActionStatus(
                            "The protected device identity is unavailable. Nothing was deleted.", false);
                        return;
                    }

                    var client = new LicenseClient();
                    // ConfigureAwait(true) resumes on the UI thread, which the status updates and
                    // dialogs that follow need.
                    serverResult =
                        await client.DeleteCurrentDeviceSeatAsync(
                            _authenticatedUsername, deviceId, connectionId)
                        .ConfigureAwait(true);
                    // Anything short of explicit server confirmation leaves local state as it was.
                    // The server's reason is shown, cut to 320 characters.
                    if (!serverResult.ServerConfirmed)
                    {
                        SetSeatActionStatus(
                            "The server did not confirm permanent deletion. Nothing was cleared locally. " +
                            BoundedUiMessage(serverResult.Reason, 320),
                            false);
                        return;
                    }

                    // The server has confirmed the deletion; only now is the
                    // local activation and sign-in state cleared.
                    string localResetError;
                    // Local cleanup receives the server result. If it cannot be verified, the
                    // interruption handler closes the page and the exit callback gets false.
                    localResetVerified = LocalAuthReset.ClearForPermanentSeatDeletion(
                        serverResult, authStore, _authenticatedBoundHwid, out localResetError);
                    if (!localResetVerified)
                    {
                        HandleServerConfirmedSeatDeletionInterruption(
                            localResetVerified: false,
                            cleanupError: localResetError);
                        return;
                    }
                    QuiesceAuthenticatedRuntime();

                    // AlreadyDeleted gets its own wording. Both outcomes have already cleared
                    // local state and exit with true.
                    MessageBox.Show(
                        serverResult.Status == SeatDeletionStatus.AlreadyDeleted
                            ? "This seat was already permanently deleted. Local activation and sign-in state are now cleared."
                            : "This device seat was permanently deleted. Local activation and sign-in state are now cleared.",
                        "Device seat permanently deleted",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    _exitForAccountTransition?.Invoke(true);
                    return;
                }
            }
            catch
            {
                // An exception after server confirmation cannot be reported as "nothing happened".
                // The interruption handler runs with whatever localResetVerified had reached.
                // Before confirmation, the message says nothing was cleared locally.
                if (serverResult != null && serverResult.ServerConfirmed)
                {
                    HandleServerConfirmedSeatDeletionInterruption(
                        localResetVerified, cleanupError: null);
                    return;
                }
                SetSeatActionStatus(
                    "Permanent deletion could not be confirmed. Nothing was cleared locally.",
                    false);
                return;
            }
            finally
            {
                _seatOperationInProgress = false;
                if (DeleteSeatButton != null) DeleteSeatButton.IsEnabled = true;
                if (SignOutButton != null) SignOutButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Called when the server confirmed the seat deletion but the local
        /// cleanup or the following account transition did not complete.
        /// Stops the authenticated runtime, reports what happened and exits
        /// for the account transition.
        /// </summary>
        private void HandleServerConfirmedSeatDeletionInterruption(bool localResetVerified, string cleanupError)
        {
            // The runtime is stopped first. The status update, the dialog and the exit callback
            // each have their own try, so a failure in one does not stop the next.
            QuiesceAuthenticatedRuntime();

            // localResetVerified picks the message, the dialog title, the icon (warning or error)
            // and the value passed to the exit callback.
            string primaryMessage = localResetVerified
                ? "The server permanently deleted this seat and protected local state is cleared, but the final account transition was interrupted. Quarivio will close and return to sign-in."
                : "The server permanently deleted this seat, but protected local cleanup could not be verified. Quarivio will close fail-closed. Run the uninstall seat-removal step again or Repair to reconcile the local state.";
            // A null cleanup error becomes an empty string through BoundedUiMessage. The dialog
            // then shows only the primary message.
            string sanitizedCleanupError = BoundedUiMessage(cleanupError, 360);

            try
            {
                SetSeatActionStatus(primaryMessage, false);
            }
            catch { }

            try
            {
                MessageBox.Show(
                    string.IsNullOrEmpty(sanitizedCleanupError)
                        ? primaryMessage
                        : primaryMessage + "\n\n" + sanitizedCleanupError,
                    localResetVerified ? "Seat deleted; sign-in transition required" : "Seat deleted; local cleanup required",
                    MessageBoxButton.OK,
                    localResetVerified ? MessageBoxImage.Warning : MessageBoxImage.Error);
            }
            catch { }

            try
            {
                _exitForAccountTransition?.Invoke(localResetVerified);
            }
            catch { }
        }

        /// <summary>Clears the authenticated fleet session and shuts the engine
        /// down before exit; failures are ignored.</summary>
        private static void QuiesceAuthenticatedRuntime()
        {
            // The fleet session is cleared before shutdown. Each call is isolated, so a failure in
            // the first still runs the second.
            try { FleetManagementAuthorization.Current.ClearAuthenticatedSession(); } catch { }
            try { QuarivioEngine.Shutdown(); } catch { }
        }

        /// <summary>
        /// positive picks the muted brush and otherwise the danger brush. Theme resources are
        /// preferred, with fixed brushes used when a resource is missing.
        /// </summary>
        private void SetSeatActionStatus(string message, bool positive)
        {
            if (SeatActionStatusText == null) return;
            SeatActionStatusText.Text = message ?? string.Empty;
            SeatActionStatusText.Foreground = TryFindResource(
                positive ? "DxTextMuted" : "DxDanger") as Brush ?? (positive ? Brushes.Gray : Brushes.Firebrick);
        }

        /// <summary>
        /// Binding the same collection again has no further effect; the rows are cleared and
        /// rebuilt from the stored list. A destination with no name shows its kind, and severity is
        /// shown upper-case with a "+" suffix, so High becomes "HIGH+".
        /// </summary>
        private void RefreshAlertDestinations()
        {
            try
            {
                AlertDestList.ItemsSource = _alertRows;
                _alertRows.Clear();
                foreach (var d in AlertHookService.Instance.LoadDestinations())
                {
                    _alertRows.Add(new AlertDestRow
                    {
                        Id = d.Id,
                        Name = string.IsNullOrEmpty(d.Name) ? d.Kind.ToString() : d.Name,
                        Detail = d.Kind.ToString() + "   -   " + TruncateUrl(d.Url),
                        SeverityLabel = d.MinSeverity.ToString().ToUpperInvariant() + "+"
                    });
                }
                // The empty-state text shows only when no rows were added.
                AlertDestEmpty.Visibility = _alertRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// URLs longer than 80 characters keep their first 80 followed by "...", so a 100-character
        /// URL shows 83 characters. Null or empty shows "(no url)".
        /// </summary>
        private static string TruncateUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "(no url)";
            return url.Length <= 80 ? url : (url.Substring(0, 80) + "...");
        }

        private void OnAlertAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string name = (AlertNewName.Text ?? "").Trim();
                string url = (AlertNewUrl.Text ?? "").Trim();
                Uri endpointUri;
                string endpointError;
                // The URL is validated before anything is saved. The rejection reason comes from
                // the validator.
                if (!AlertHookService.TryValidateDestinationUri(url, out endpointUri, out endpointError))
                {
                    AlertStatusText.Text = "Webhook rejected: " + endpointError + ".";
                    return;
                }

                AlertDestinationKind kind = AlertDestinationKind.Generic;
                // The kind comes from the selected item's Tag. No selection, or a tag that does
                // not parse, gives Generic.
                if (!Enum.TryParse((AlertNewKind.SelectedItem as ComboBoxItem)?.Tag as string ?? "Generic", out kind))
                    kind = AlertDestinationKind.Generic;
                ThreatSeverity sev = ThreatSeverity.High;
                // With no selection, the tag defaults to "High".
                Enum.TryParse((AlertNewSev.SelectedItem as ComboBoxItem)?.Tag as string ?? "High", out sev);

                // The whole destination list is loaded, appended to and saved back. The trimmed
                // URL string is what gets stored.
                var list = new List<AlertDestination>(AlertHookService.Instance.LoadDestinations());
                list.Add(new AlertDestination
                {
                    Name = string.IsNullOrEmpty(name) ? kind.ToString() : name,
                    Kind = kind,
                    Url = url,
                    MinSeverity = sev,
                    Enabled = true
                });
                AlertHookService.Instance.SaveDestinations(list);
                // Inputs are cleared only after a successful save, so a failed add keeps what the
                // user typed.
                AlertNewName.Clear();
                AlertNewUrl.Clear();
                AlertStatusText.Text = "Destination added.";
                RefreshAlertDestinations();
            }
            catch (Exception ex)
            {
                AlertStatusText.Text = "Add failed: " + ex.Message;
            }
        }

        private void OnAlertRemove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The row's button Tag carries the destination Id.
                string id = (sender as Button)?.Tag as string;
                if (string.IsNullOrEmpty(id)) return;
                var list = new List<AlertDestination>(AlertHookService.Instance.LoadDestinations());
                // The Id match ignores case, and every matching destination is removed.
                list.RemoveAll(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
                AlertHookService.Instance.SaveDestinations(list);
                RefreshAlertDestinations();
                AlertStatusText.Text = "Destination removed.";
            }
            catch (Exception ex)
            {
                AlertStatusText.Text = "Remove failed: " + BoundedUiMessage(ex.Message, 320);
                // The list is rebuilt in the catch as well, so the view shows what is actually
                // stored.
                RefreshAlertDestinations();
            }
        }

        private async void OnAlertTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string id = (sender as Button)?.Tag as string;
                if (string.IsNullOrEmpty(id)) return;
                // Looks up the currently stored destination by Id rather than using the displayed
                // row, so the test uses the saved URL and kind. An unknown Id does nothing.
                var list = AlertHookService.Instance.LoadDestinations();
                AlertDestination target = null;
                foreach (var d in list)
                    if (string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)) { target = d; break; }
                if (target == null) return;
                AlertStatusText.Text = "Sending test...";
                var result = await AlertHookService.Instance.TestAsync(target);
                // Item1 is the success flag and Item2 the detail text from the test.
                AlertStatusText.Text = result.Item1 ? "Test OK - " + result.Item2 : "Test failed - " + result.Item2;
            }
            catch (Exception ex)
            {
                AlertStatusText.Text = "Test error: " + ex.Message;
            }
        }
        /// <summary>
        /// Fills every section from QuarivioSettings.Current with handlers suppressed.
        /// SyncToggleControlsFromAuthoritativeSettings then re-applies the toggles from a fresh
        /// snapshot. It runs on load and as the rollback after a failed sensitivity or
        /// prompt-threshold save.
        /// </summary>
        private void LoadCurrentSettings()
        {
            // Set before the first assignment because setting IsChecked raises Checked on the
            // radio buttons and toggles.
            _isLoading = true;
            var s = QuarivioSettings.Current;

            // Theme
            switch (s.ThemeMode)
            {
                // Theme values other than Light and System show as Dark. Sensitivities other than
                // Conservative and Aggressive show as Balanced.
                case DxThemeMode.Light: ThemeLight.IsChecked = true; break;
                case DxThemeMode.System: ThemeSystem.IsChecked = true; break;
                default: ThemeDark.IsChecked = true; break;
            }

            // Detection
            switch (s.DetectionSensitivity)
            {
                case DetectionSensitivity.Conservative: SensitivityConservative.IsChecked = true; break;
                case DetectionSensitivity.Aggressive: SensitivityAggressive.IsChecked = true; break;
                default: SensitivityBalanced.IsChecked = true; break;
            }

            // Response
            PromptSeverityCombo.SelectedIndex = (int)s.PromptMinSeverity - 1;
            SilentAutoToggle.IsChecked = s.SilentAutoQuarantine;
            AutoBlockToggle.IsChecked = s.AutoBlockCritical;
            ShowToastToggle.IsChecked = s.ShowToastForNonCritical;
            AnytimeGateToggle.IsChecked = s.AnytimeValidEscalationEnabled;
            GraduatedContainmentToggle.IsChecked = s.GraduatedContainmentEnabled;
            DeceptionRespondersToggle.IsChecked = s.DeceptionRespondersEnabled;
            // The LAN sync and fleet sync texts are read here and in the layout-audit load only;
            // settings events do not refresh them.
            UpdateLanSyncStatus();
            UpdateFleetSyncStatus();

            // Auto-scan
            LoadAutoScanUi(s);

            // Protection
            RealTimeToggle.IsChecked = s.RealTimeEnabled;
            // The trusted-file list is reloaded together with the protection block.
            RefreshTrustedFiles();

            FirewallToggle.IsChecked = s.FirewallEnabled;
            LanToggle.IsChecked = s.LanProtectionEnabled;

            // Both branches show the saved DNS value. Without a DNS runtime the toggle is also
            // disabled, and its status comes from the saved value alone.
            if (QuarivioEngine.Dns != null)
            {
                DnsToggle.IsChecked = s.DnsProtectionEnabled;
                RefreshDnsStatus(QuarivioEngine.Dns);
            }
            else
            {
                DnsToggle.IsChecked = s.DnsProtectionEnabled;
                DnsToggle.IsEnabled = false;
                SetStatus(DnsStatusText,
                    s.DnsProtectionEnabled
                        ? "Unavailable - DNS protection is saved on, but its runtime component did not initialize."
                        : "Off - DNS protection is saved off; its runtime component is unavailable.",
                    s.DnsProtectionEnabled ? (bool?)false : null);
            }

            // About
            if (QuarivioEngine.Signatures != null)
                AboutSignatureCount.Text = QuarivioEngine.Signatures.SignatureCount.ToString("N0");
            // Version and update status are guarded on their own, so an update-service error does
            // not stop the rest of the load.
            try
            {
                if (AboutVersionText != null) AboutVersionText.Text = UpdateService.CurrentVersion;
                RefreshUpdateStatus();
            }
            catch { }

            // Engine components
            var components = new List<string>
            {
                "Signature Database", "Scan Engine", "Heuristic Analyzer",
                "PE Analyzer", "Entropy Analyzer", "YARA Engine", "Bayesian Classifier",
                "Real-Time Protection", "Quarantine Manager",
                "Firewall Engine", "ARP Scanner", "LAN Protection",
                "Network Monitor", "DNS Sinkhole", "Process Monitor",
                "Memory Scanner", "Rootkit Detector", "System Hardening"
            };
            // A fixed list of component names; it is not derived from engine state.
            EngineComponentsList.ItemsSource = components;

            // Runs while the loading flag is still raised. The call saves and restores the flag
            // itself, so the flag stays true until the next line.
            SyncToggleControlsFromAuthoritativeSettings();
            _isLoading = false;
        }
        /// <summary>
        /// The three protection toggles differ only in their setting accessors and runtime
        /// appliers; the shared method does all the work. The real-time and firewall appliers are
        /// synchronous and are wrapped with Task.FromResult.
        /// </summary>
        private async void RealTimeToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            await ApplyProtectionToggleAsync(
                RealTimeToggle,
                RealTimeStatusText,
                "RealTime",
                "Real-time protection",
                s => s.RealTimeEnabled,
                (s, value) => s.RealTimeEnabled = value,
                requested => Task.FromResult(ApplyRealTimeRuntime(requested)));
        }
        private async void FirewallToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            await ApplyProtectionToggleAsync(
                FirewallToggle,
                FirewallStatusText,
                "Firewall",
                "Firewall protection",
                s => s.FirewallEnabled,
                (s, value) => s.FirewallEnabled = value,
                requested => Task.FromResult(ApplyFirewallRuntime(requested)));
        }

        /// <summary>
        /// LAN passes its asynchronous applier directly, because starting the listener is awaited.
        /// </summary>
        private async void LanToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            await ApplyProtectionToggleAsync(
                LanToggle,
                LanStatusText,
                "LAN",
                "LAN protection",
                s => s.LanProtectionEnabled,
                (s, value) => s.LanProtectionEnabled = value,
                ApplyLanRuntimeAsync);
        }

        /// <summary>
        /// Drives one protection toggle from click to verified state. A click during another
        /// transition is reverted at once, and turning protection off needs confirmation. Controls
        /// are disabled, the transaction runs, and the checkbox takes the requested value only on
        /// success; on failure it shows the authoritative value. The finally block re-enables
        /// controls, re-syncs all toggles and statuses, and replays any refresh that was held back.
        /// </summary>
        private async Task ApplyProtectionToggleAsync(
            CheckBox toggle,
            TextBlock status,
            string engineId,
            string displayName,
            Func<QuarivioSettings, bool> readSetting,
            Action<QuarivioSettings, bool> writeSetting,
            Func<bool, Task<string>> applyRuntimeAsync)
        {
            // Any missing argument makes the call a no-op, and the checkbox stays as the user
            // clicked it.
            if (toggle == null || status == null || readSetting == null ||
                writeSetting == null || applyRuntimeAsync == null)
            {
                return;
            }

            if (_protectionTransitionInProgress)
            {
                // The click has already flipped the checkbox. This puts it back to the saved value
                // without re-entering the handler.
                SetToggleWithoutHandler(toggle, readSetting(QuarivioSettings.Current));
                return;
            }

            // saved is the fallback authority if the transaction throws before returning a result.
            var initial = QuarivioSettings.SnapshotCurrent(out _);
            bool saved = readSetting(initial);
            bool requested = toggle.IsChecked == true;

            // Only turning off asks for confirmation; turning on goes ahead directly. Declining
            // restores the saved value.
            if (!requested && !ConfirmProtectionDisable(displayName))
            {
                SetToggleWithoutHandler(toggle, saved);
                return;
            }

            // Set before the await so settings and health events arriving during the transition
            // are held back, and disabled controls stop a second toggle.
            _protectionTransitionInProgress = true;
            SetProtectionControlsEnabled(false);
            // A null good value gives the neutral colour while the transition is pending.
            SetStatus(status, "Applying and verifying the requested state...", null);

            try
            {
                var result = await ExecuteProtectionToggleTransactionAsync(
                    requested, readSetting, writeSetting, applyRuntimeAsync);
                if (!result.Succeeded)
                {
                    PresentProtectionToggleFailure(
                        toggle, status, displayName, engineId, result.Authoritative, result.Error);
                    return;
                }

                // The UI changes only after both the runtime transition and
                // the settings commit/verification passed.
                SetToggleWithoutHandler(toggle, requested);
                SetStatus(status, requested
                    ? "Active - runtime and protected setting were verified."
                    : "Off - runtime and protected setting were verified.",
                    true);
                ShowSettingsFeedback(displayName + " was saved and verified.", true);
            }
            catch (Exception ex)
            {
                // An exception escaping the coordinator is reported with the value saved before
                // the transition. The re-sync in finally then sets the checkbox from current
                // settings.
                PresentProtectionToggleFailure(
                    toggle, status, displayName, engineId, saved,
                    "The transition failed before a verified settings commit. " +
                    ex.GetBaseException().Message);
            }
            finally
            {
                _protectionTransitionInProgress = false;
                SetProtectionControlsEnabled(true);
                // Re-reads settings after every outcome, so each toggle ends on the saved value
                // even if a step above threw.
                SyncToggleControlsFromAuthoritativeSettings();
                RefreshProtectionStatuses();
                // One queued refresh covers any number of events held back during the transition.
                if (_pendingAuthoritativeToggleRefresh)
                {
                    _pendingAuthoritativeToggleRefresh = false;
                    QueueAuthoritativeToggleRefresh(refreshRuntimeStatus: true);
                }
            }
        }

        /// <summary>
        /// Runs its body through ProtectionTransitionCoordinator.RunAsync. It snapshots the
        /// settings with their generation, applies the runtime, then commits only if the generation
        /// is unchanged, then reads back. Applying the runtime first means a setting is never saved
        /// for a state the runtime refused. For example, firewall on succeeds at runtime, but
        /// another save moved the generation: the commit fails, readback shows off, and the
        /// firewall runtime is applied off again.
        /// </summary>
        private static Task<SettingsProtectionTransactionResult> ExecuteProtectionToggleTransactionAsync(
            bool requested,
            Func<QuarivioSettings, bool> readSetting,
            Action<QuarivioSettings, bool> writeSetting,
            Func<bool, Task<string>> applyRuntimeAsync)
        {
            return ProtectionTransitionCoordinator.RunAsync(async () =>
            {
                long settingsGeneration;
                // The commit must still match the generation captured here. A save made in between
                // makes the commit fail instead of overwriting it.
                var snapshot = QuarivioSettings.SnapshotCurrent(out settingsGeneration);
                bool original = readSetting(snapshot);

                string runtimeError;
                try
                {
                    // ConfigureAwait(false): this body touches no UI controls, so its
                    // continuations do not need the UI thread.
                    runtimeError = await applyRuntimeAsync(requested).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Thrown exceptions are turned into the same error-string form that the
                    // appliers return.
                    runtimeError = ex.GetBaseException().Message;
                }

                // A null or whitespace string means the runtime succeeded. Anything else triggers
                // restoration, with the pre-transition value as the fallback.
                if (!string.IsNullOrWhiteSpace(runtimeError))
                {
                    return await RestoreProtectionStateCoreAsync(
                        original,
                        readSetting,
                        applyRuntimeAsync,
                        runtimeError).ConfigureAwait(false);
                }

                try
                {
                    string commitError;
                    // Commit and readback are checked separately. The commit must report success,
                    // and the value read afterwards must equal the request.
                    bool committed = QuarivioSettings.TryUpdateAndCommitIfGeneration(
                        settingsGeneration, s => writeSetting(s, requested), out commitError);
                    var current = QuarivioSettings.SnapshotCurrent(out _);
                    bool authoritative = readSetting(current);
                    if (committed && authoritative == requested)
                    {
                        return new SettingsProtectionTransactionResult
                        {
                            Succeeded = true,
                            Authoritative = requested
                        };
                    }

                    // The fallback here is the value just read back rather than the original,
                    // since the commit step may have changed what is saved.
                    return await RestoreProtectionStateCoreAsync(
                        authoritative,
                        readSetting,
                        applyRuntimeAsync,
                        "The protected setting could not be saved and verified. " +
                        (commitError ?? "Protected settings readback failed.")).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    return await RestoreProtectionStateCoreAsync(
                        original,
                        readSetting,
                        applyRuntimeAsync,
                        "The protected settings transaction failed: " +
                        ex.GetBaseException().Message).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Re-reads the current saved value, falling back to the given value if that read throws.
        /// It applies the runtime to that value and returns a failed result carrying it. A restore
        /// failure is appended to the message, as "... Runtime restoration needs attention:
        /// &lt;error&gt;". Succeeded is always false.
        /// </summary>
        private static async Task<SettingsProtectionTransactionResult> RestoreProtectionStateCoreAsync(
            bool fallback,
            Func<QuarivioSettings, bool> readSetting,
            Func<bool, Task<string>> applyRuntimeAsync,
            string transitionError)
        {
            bool authoritative = fallback;
            try
            {
                QuarivioSettings current = QuarivioSettings.SnapshotCurrent(out _);
                if (readSetting != null) authoritative = readSetting(current);
            }
            catch { /* Use the caller's last decodable authority snapshot. */ }

            string runtimeRestoreError = null;
            try
            {
                runtimeRestoreError = await applyRuntimeAsync(authoritative).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                runtimeRestoreError = ex.GetBaseException().Message;
            }

            // A blank transition error is replaced with a generic sentence.
            string errorMessage = string.IsNullOrWhiteSpace(transitionError)
                ? "The requested state could not be verified."
                : transitionError;
            if (!string.IsNullOrWhiteSpace(runtimeRestoreError))
                errorMessage += " Runtime restoration needs attention: " + runtimeRestoreError;

            return new SettingsProtectionTransactionResult
            {
                Succeeded = false,
                Authoritative = authoritative,
                Error = errorMessage
            };
        }

        /// <summary>
        /// Shows one failure in five places: checkbox, status line, feedback banner, event log and
        /// a modal warning. The error is cut to 640 characters first.
        /// </summary>
        private void PresentProtectionToggleFailure(
            CheckBox toggle,
            TextBlock status,
            string displayName,
            string engineId,
            bool authoritative,
            string error)
        {
            // Only this restored checkbox value is presented as saved state.
            SetToggleWithoutHandler(toggle, authoritative);
            // One sanitized string is reused everywhere. SetStatus cuts again at 700 characters,
            // which leaves the "Not changed - " prefix plus 640 characters whole.
            string sanitizedError = BoundedUiMessage(error, 640);
            SetStatus(status, "Not changed - " + sanitizedError, false);
            ShowSettingsFeedback(
                displayName + " was not changed. " + sanitizedError,
                false);
            try
            {
                EventLogger.Instance.Warning(
                    "Settings",
                    engineId + ": " + sanitizedError);
            }
            catch { /* Diagnostic writing must not mask the visible failure. */ }
            MessageBox.Show(
                "The requested change was not applied.\n\n" + sanitizedError +
                "\n\nThe control now shows the last verified saved state.",
                displayName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns true only for Yes; closing the dialog counts as No.
        /// </summary>
        private static bool ConfirmProtectionDisable(string displayName)
        {
            return MessageBox.Show(
                       "Turn off " + displayName + "?\n\n" +
                       "This reduces active protection until you turn it on again.",
                       "Quarivio - Confirm change",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// A toggle is enabled only when the caller allows it and its engine component exists. A
        /// missing component keeps its toggle disabled even after a transition ends.
        /// </summary>
        private void SetProtectionControlsEnabled(bool enabled)
        {
            if (RealTimeToggle != null)
                RealTimeToggle.IsEnabled = enabled && QuarivioEngine.RealTime != null;
            if (FirewallToggle != null)
                FirewallToggle.IsEnabled = enabled && QuarivioEngine.Firewall != null;
            if (LanToggle != null)
                LanToggle.IsEnabled = enabled && QuarivioEngine.Lan != null;
        }

        /// <summary>
        /// Sets IsChecked with the loading flag raised, so the Checked and Unchecked handlers
        /// return at once. The previous flag value is restored in finally.
        /// </summary>
        private void SetToggleWithoutHandler(CheckBox toggle, bool enabled)
        {
            if (toggle == null) return;
            bool previousLoading = _isLoading;
            try
            {
                _isLoading = true;
                toggle.IsChecked = enabled;
            }
            finally
            {
                _isLoading = previousLoading;
            }
        }

        /// <summary>
        /// Returns null on success and an error string otherwise. Success needs EngineControl to
        /// accept the state and the component's IsRunning to match the request afterwards.
        /// </summary>
        private static string ApplyRealTimeRuntime(bool requested)
        {
            var realTime = QuarivioEngine.RealTime;
            if (realTime == null)
                return "The real-time protection component is unavailable.";

            var result = EngineControl.ApplyOne("RealTime", requested);
            if (!result.Succeeded)
            {
                return !string.IsNullOrWhiteSpace(result.Message)
                    ? result.Message
                    : "The real-time protection runtime rejected the requested state.";
            }
            if (realTime.IsRunning != requested)
            {
                return requested
                    ? "The real-time protection runtime did not start."
                    : "The real-time protection runtime did not stop.";
            }
            return null;
        }

        /// <summary>
        /// Same contract as the real-time applier. Stopping is checked only through the monitor
        /// state. Starting is also checked by a health capture that must be neither Faulted nor
        /// Unavailable, so Degraded, Starting and similar states are accepted.
        /// </summary>
        private static string ApplyFirewallRuntime(bool requested)
        {
            var firewall = QuarivioEngine.Firewall;
            if (firewall == null)
                return "The firewall component is unavailable.";

            var result = EngineControl.ApplyOne("Firewall", requested);
            if (!result.Succeeded)
            {
                return !string.IsNullOrWhiteSpace(result.Message)
                    ? result.Message
                    : "The firewall runtime rejected the requested state.";
            }

            // The firewall counts as active only when it is both enabled and monitoring; either
            // being false counts as off.
            if ((firewall.IsEnabled && firewall.IsMonitoring) != requested)
            {
                return requested
                    ? "The firewall connection monitor did not start."
                    : "The firewall connection monitor did not stop.";
            }

            // Enforcement readiness is a stronger invariant than "the monitor
            // thread is active". Fail the protected transition if the health
            // check reports the firewall faulted or unavailable.
            if (requested)
            {
                // Uses the same capture arguments as the status display in
                // RefreshProtectionStatuses, so both judge firewall health the same way.
                var firewallHealth = ProtectionHealth.CaptureEngine(
                    "Firewall",
                    "Firewall",
                    true,
                    true,
                    true,
                    ProtectionCapabilityKind.Preventive,
                    null);
                if (firewallHealth.State == EngineRuntimeState.Faulted ||
                    firewallHealth.State == EngineRuntimeState.Unavailable)
                {
                    return "Active firewall enforcement could not be verified. " +
                           (firewallHealth.Detail ?? "No health detail was provided.");
                }
            }

            return null;
        }

        /// <summary>
        /// Switches the coordinator lifecycle first. When turning on, it then starts the listener
        /// explicitly; when turning off, it relies on EngineControl alone and checks IsRunning.
        /// Exceptions become an error string instead of propagating.
        /// </summary>
        private static async Task<string> ApplyLanRuntimeAsync(bool requested)
        {
            var lan = QuarivioEngine.Lan;
            if (lan == null)
                return "The LAN protection component is unavailable.";

            try
            {
                // Gate and transition the coordinator-owned lifecycle before
                // starting or stopping the listener.
                var result = EngineControl.ApplyOne("LAN", requested);
                if (!result.Succeeded)
                {
                    return string.IsNullOrWhiteSpace(result.Message)
                        ? "The LAN protection runtime rejected the requested state."
                        : result.Message;
                }

                if (requested)
                {
                    await lan.StartAsync().ConfigureAwait(true);
                    // After StartAsync, IsRunning must be true. False is reported as a probable
                    // port conflict.
                    if (!lan.IsRunning)
                    {
                        return "The LAN listener could not start. Another application may be using its network port.";
                    }
                }

                // The final agreement check covers both directions, so a listener still running
                // after a stop request is also reported.
                return lan.IsRunning == requested
                    ? null
                    : requested
                        ? "The LAN runtime did not report an active listener."
                        : "The LAN runtime did not stop completely.";
            }
            catch (Exception ex)
            {
                return "LAN runtime transition failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Compares the saved setting with the observed runtime for real-time and LAN. Agreement
        /// with protection on is green, agreement with protection off is neutral, and any
        /// disagreement is red. For the firewall, only the monitor matters when it is saved off;
        /// when it is saved on, the health state decides.
        /// </summary>
        private void RefreshProtectionStatuses()
        {
            var settings = QuarivioSettings.Current;
            bool realTimeSaved = settings.RealTimeEnabled;
            bool realTimeActive = QuarivioEngine.RealTime != null &&
                                  QuarivioEngine.RealTime.IsRunning;
            // For example, saved on with the runtime stopped gives the "Unavailable" text in red,
            // and saved off with the runtime stopped gives the "Off" text in the neutral colour.
            SetStatus(RealTimeStatusText,
                      ProtectionStatusText(realTimeSaved, realTimeActive),
                      realTimeSaved != realTimeActive ? (bool?)false :
                      (realTimeSaved ? (bool?)true : null));

            bool firewallSaved = settings.FirewallEnabled;
            bool firewallActive = QuarivioEngine.Firewall != null &&
                                  QuarivioEngine.Firewall.IsEnabled &&
                                  QuarivioEngine.Firewall.IsMonitoring;
            if (!firewallSaved)
            {
                SetStatus(FirewallStatusText,
                          firewallActive
                              ? "Attention required - the runtime monitor is active while the saved setting is off."
                              : "Off - the saved setting and runtime agree.",
                          firewallActive ? (bool?)false : null);
            }
            else
            {
                // Firewall runtime readiness is stronger than the monitor
                // thread alone, so the health check decides the status.
                var firewallHealth = ProtectionHealth.CaptureEngine(
                    "Firewall",
                    "Firewall",
                    true,
                    true,
                    true,
                    ProtectionCapabilityKind.Preventive,
                    null);
                string firewallText;
                bool? firewallGood;
                // Starting and Configured share "Verification pending". Every state not listed,
                // including Faulted and Unavailable, falls to "Unavailable" in red.
                switch (firewallHealth.State)
                {
                    case EngineRuntimeState.Healthy:
                        firewallText = "Active - verified enforcement";
                        firewallGood = true;
                        break;
                    case EngineRuntimeState.Degraded:
                        firewallText = "Reduced coverage";
                        firewallGood = null;
                        break;
                    case EngineRuntimeState.Starting:
                    case EngineRuntimeState.Configured:
                        firewallText = "Verification pending";
                        firewallGood = null;
                        break;
                    case EngineRuntimeState.NotIncluded:
                        firewallText = "Not included in this plan";
                        firewallGood = false;
                        break;
                    default:
                        firewallText = "Unavailable";
                        firewallGood = false;
                        break;
                }
                SetStatus(FirewallStatusText,
                    firewallText + " - " + (firewallHealth.Detail ?? "No health detail was provided."),
                    firewallGood);
            }

            bool lanSaved = settings.LanProtectionEnabled;
            bool lanActive = QuarivioEngine.Lan != null && QuarivioEngine.Lan.IsRunning;
            SetStatus(LanStatusText,
                      ProtectionStatusText(lanSaved, lanActive),
                      lanSaved != lanActive ? (bool?)false :
                      (lanSaved ? (bool?)true : null));
        }
        /// <summary>
        /// Maps the four saved/active combinations to four texts. The final return covers saved on
        /// with the runtime inactive.
        /// </summary>
        private static string ProtectionStatusText(bool saved, bool active)
        {
            if (saved && active)
                return "Active - saved and active states agree.";
            if (!saved && !active)
                return "Off - saved and active states agree.";
            if (!saved)
                return "Attention required - runtime is active while the saved setting is off.";
            return "Unavailable - protection is saved on, but its runtime is not active.";
        }
        /// <summary>
        /// good true gives the success brush, false the danger brush and null the dim brush. The
        /// text is cut to 700 characters and also set as the tooltip.
        /// </summary>
        private void SetStatus(TextBlock status, string text, bool? good)
        {
            if (status == null) return;
            string sanitized = BoundedUiMessage(text, 700);
            status.Text = sanitized;
            status.ToolTip = sanitized;
            status.Foreground = TryFindResource(good == true ? "DxSuccess"
                                         : good == false ? "DxDanger" : "DxTextDim") as Brush
                                    ?? (good == true ? Brushes.ForestGreen
                                        : good == false ? Brushes.Firebrick : Brushes.Gray);
        }

        /// <summary>
        /// Banner text is cut to 700 characters, coloured by good, and the panel is made visible.
        /// </summary>
        private void ShowSettingsFeedback(string text, bool good)
        {
            if (SettingsFeedbackPanel == null || SettingsFeedbackText == null) return;
            SettingsFeedbackText.Text = BoundedUiMessage(text, 700);
            SettingsFeedbackText.Foreground = TryFindResource(
                good ? "DxSuccess" : "DxDanger") as Brush ?? (good ? Brushes.ForestGreen : Brushes.Firebrick);
            SettingsFeedbackPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// DNS follows its own flow without the transition coordinator: LAN must be on to enable
        /// it, turning it off needs confirmation, and the runtime is applied first. Then comes a
        /// generation-checked commit with readback, and the runtime returns to the saved value on
        /// any failure.
        /// </summary>
        private void DnsToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            // Without a DNS runtime, the click is reverted to the saved value.
            if (QuarivioEngine.Dns == null)
            {
                SetDnsToggleWithoutHandler(QuarivioSettings.Current.DnsProtectionEnabled);
                ShowSettingsFeedback(
                    "DNS protection was not changed because its runtime component is unavailable.",
                    false);
                return;
            }
            var dns = QuarivioEngine.Dns;
            bool requested = DnsToggle.IsChecked == true;

            long initialGeneration;
            var initial = QuarivioSettings.SnapshotCurrent(out initialGeneration);
            bool savedDns = initial.DnsProtectionEnabled;

            // Enabling DNS needs LAN saved on. Turning DNS off is always allowed.
            if (requested && !initial.LanProtectionEnabled)
            {
                SetDnsToggleWithoutHandler(savedDns);
                RefreshDnsStatus(dns, "Turn on LAN protection before enabling DNS protection.");
                ShowSettingsFeedback(
                    "DNS protection was not changed. Turn on LAN protection first.", false);
                return;
            }

            if (!requested &&
                MessageBox.Show(
                    "Turn off DNS protection?\n\n" +
                    "Domains on your configured local block list will no longer be blocked by Quarivio hosts-file rules.",
                    "Quarivio - Disable Protection",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                SetDnsToggleWithoutHandler(savedDns);
                return;
            }

            // The runtime is applied before the setting is saved. If that fails, the runtime is
            // re-applied to the saved value and the checkbox reverts.
            var result = EngineControl.ApplyDns(requested);
            if (!result.Succeeded)
            {
                EngineControl.ApplyDns(savedDns);
                SetDnsToggleWithoutHandler(savedDns);
                RefreshDnsStatus(dns, result.Message);
                ShowSettingsFeedback(
                    "DNS protection was not changed. " + BoundedUiMessage(result.Message, 420),
                    false);
                return;
            }

            string commitError;
            // The commit uses the generation captured before the confirmation dialog, so a
            // settings change made during the dialog makes it fail.
            bool savedNow = QuarivioSettings.TryUpdateAndCommitIfGeneration(
                initialGeneration,
                settings => settings.DnsProtectionEnabled = requested,
                out commitError);
            if (!savedNow || QuarivioSettings.Current.DnsProtectionEnabled != requested)
            {
                // On a failed save, the current saved value wins: the runtime and checkbox are
                // moved to it, and a restore failure is appended to the message.
                bool restored = QuarivioSettings.Current.DnsProtectionEnabled;
                var restoreResult = EngineControl.ApplyDns(restored);
                SetDnsToggleWithoutHandler(restored);
                string message = commitError ?? "Protected readback failed.";
                if (!restoreResult.Succeeded) message += " Runtime restoration failed: " + restoreResult.Message;
                RefreshDnsStatus(dns, message);
                ShowSettingsFeedback(
                    "DNS protection was not saved. " + BoundedUiMessage(message, 420),
                    false);
                return;
            }

            SetDnsToggleWithoutHandler(requested);
            RefreshDnsStatus(dns);
            ShowSettingsFeedback(
                "DNS protection was saved and runtime enforcement was verified.",
                true);
        }

        /// <summary>
        /// Same suppression pattern as SetToggleWithoutHandler, fixed to DnsToggle.
        /// </summary>
        private void SetDnsToggleWithoutHandler(bool enabled)
        {
            bool previousLoading = _isLoading;
            try
            {
                _isLoading = true;
                DnsToggle.IsChecked = enabled;
            }
            finally
            {
                _isLoading = previousLoading;
            }
        }
        /// <summary>
        /// Enforcement needs five things: saved on, LAN saved on, runtime enabled, healthy
        /// enforcement and no error. An explicit error takes the place of the runtime's LastError.
        /// Text precedence is enforced, error, paused (saved on, LAN off), disagreement, off.
        /// Example: saved on, LAN on, runtime off, no error gives pendingLanResume true, so "Needs
        /// attention" in the danger colour.
        /// </summary>
        private void RefreshDnsStatus(DnsSinkhole dns, string explicitError = null)
        {
            if (DnsStatusText == null || dns == null) return;
            string error = string.IsNullOrWhiteSpace(explicitError)
                ? dns.LastError
                : explicitError;
            var settings = QuarivioSettings.Current;
            bool saved = settings.DnsProtectionEnabled;
            bool lanSaved = settings.LanProtectionEnabled;
            bool enforced = saved && lanSaved && dns.IsEnabled &&
                            dns.EnforcementHealthy && string.IsNullOrWhiteSpace(error);
            bool pendingLanResume = saved != dns.IsEnabled && lanSaved;
            string text = enforced
                ? "Active - configured hosts-file rules were committed and verified."
                : !string.IsNullOrWhiteSpace(error)
                    ? "Not active - " + BoundedUiMessage(error, 320)
                    : saved && !lanSaved
                        ? "Paused - DNS protection is saved on and will resume with LAN protection."
                        : pendingLanResume
                            ? "Needs attention - saved DNS preference and runtime enforcement do not agree."
                            : "Off - no Quarivio hosts-file block-list rules are being enforced.";
            DnsStatusText.Text = text;
            DnsStatusText.ToolTip = text;
            // Saved on but paused, with no error or disagreement, uses the warning colour. Saved
            // off uses the dim colour.
            DnsStatusText.Foreground = TryFindResource(
                enforced ? "DxSuccess" : (!string.IsNullOrWhiteSpace(error) || pendingLanResume)
                    ? "DxDanger" : saved ? "DxWarning" : "DxTextDim") as Brush;
        }

        /// <summary>
        /// Line breaks become spaces and the result is trimmed. Longer text keeps max minus 3
        /// characters followed by "...": with max 10, a 15-character string becomes 7 characters
        /// plus "...". Null gives an empty string.
        /// </summary>
        private static string BoundedUiMessage(string value, int max)
        {
            var normalized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length <= max ? normalized : normalized.Substring(0, Math.Max(0, max - 3)) + "...";
        }
        /// <summary>
        /// Stage an existing regular file for exact-SHA-256 trusted-file matching.
        /// Folder allowlisting is intentionally unavailable in this direct client.
        /// </summary>
        private void AddExclusion_Click(object sender, RoutedEventArgs e)
        {
            // Blank input is ignored without any feedback.
            string path = ExclusionPathBox.Text?.Trim();
            if (string.IsNullOrEmpty(path)) return;

            var allowList = QuarivioEngine.AllowList;
            // With no allowlist, or unhealthy persistence, nothing is added and the persistence
            // error is shown.
            if (allowList == null || !allowList.PersistenceHealthy)
            {
                ShowSettingsFeedback(
                    "Trusted-file storage is unavailable and remains fail closed. " +
                    (allowList?.LastPersistenceError ?? "The protected allowlist was not initialized."),
                    false);
                return;
            }
            // File.Exists returns false for directories, so a folder path is rejected here. The
            // attribute check below then catches reparse points.
            if (!System.IO.File.Exists(path))
            {
                ShowSettingsFeedback(
                    "Choose one existing file. Folders and missing paths cannot be trusted.",
                    false);
                return;
            }

            try
            {
                // The full path is what gets stored and compared, so relative and absolute
                // spellings of the same file match.
                string fullPath = System.IO.Path.GetFullPath(path);
                var attributes = System.IO.File.GetAttributes(fullPath);
                if ((attributes & System.IO.FileAttributes.Directory) != 0 ||
                    (attributes & System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    throw new System.IO.InvalidDataException(
                        "Folders and reparse-point files cannot be trusted.");
                }

                // The duplicate check compares full paths ignoring case, and only against
                // file-path entries.
                if (allowList.GetAllEntries().Any(entry =>
                        entry.MatchType == AllowMatchType.FilePath &&
                        string.Equals(entry.MatchValue, fullPath, StringComparison.OrdinalIgnoreCase)))
                {
                    ShowSettingsFeedback("This exact file already has a protected trusted-file entry.", false);
                    return;
                }

                allowList.AddFilePath(fullPath, "Added from consumer settings");
                RefreshTrustedFiles();
                ExclusionPathBox.Clear();
                ShowSettingsFeedback(
                    "Trusted file saved. Its exact path and current SHA-256 are protected and verified.",
                    true);
            }
            catch (Exception exception)
            {
                ShowSettingsFeedback(
                    "Trusted file was not added. " + BoundedUiMessage(exception.Message, 420),
                    false);
            }
        }

        private void BrowseExclusion_Click(object sender, RoutedEventArgs e)
        {
            // DereferenceLinks false returns a shortcut file itself rather than its target. The
            // attribute check in AddExclusion_Click still applies to the chosen path.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose one file to trust",
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false,
                DereferenceLinks = false,
                Filter = "All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true) ExclusionPathBox.Text = dialog.FileName;
        }

        private void RemoveExclusion_Click(object sender, RoutedEventArgs e)
        {
            // The Tag carries the entry Id. RemoveEntry returning false is treated as an error, so
            // the message reports it and the list is still refreshed.
            var id = (sender as Button)?.Tag as string;
            var allowList = QuarivioEngine.AllowList;
            if (string.IsNullOrEmpty(id) || allowList == null) return;
            try
            {
                if (!allowList.RemoveEntry(id)) throw new InvalidOperationException(
                    "The trusted-file entry no longer exists.");
                RefreshTrustedFiles();
                ShowSettingsFeedback("Trusted-file entry removed and protected storage verified.", true);
            }
            catch (Exception exception)
            {
                RefreshTrustedFiles();
                ShowSettingsFeedback(
                    "Trusted file was not removed. " + BoundedUiMessage(exception.Message, 420),
                    false);
            }
        }
        /// <summary>
        /// The list is cleared first, so an unavailable or unhealthy allowlist leaves it empty.
        /// Rows are file-path entries only, sorted by path ignoring case.
        /// </summary>
        private void RefreshTrustedFiles()
        {
            _exclusions.Clear();
            var allowList = QuarivioEngine.AllowList;
            if (allowList == null || !allowList.PersistenceHealthy) return;
            foreach (var entry in allowList.GetAllEntries()
                         .Where(candidate => candidate.MatchType == AllowMatchType.FilePath)
                         .OrderBy(candidate => candidate.MatchValue, StringComparer.OrdinalIgnoreCase))
            {
                // A missing hash, or one shorter than 12 characters, shows "SHA-256 unavailable".
                // Otherwise its first 12 characters are shown.
                var hash = entry.PinnedSha256 ?? string.Empty;
                _exclusions.Add(new TrustedFileRow
                {
                    Id = entry.Id,
                    Path = entry.MatchValue,
                    // Expose a compact fingerprint prefix for support diagnostics
                    // without implying that a display path has authority.
                    HashSummary = hash.Length >= 12 ? "SHA-256 " + hash.Substring(0, 12) + "..." : "SHA-256 unavailable"
                });
            }
        }

        /// <summary>
        /// Shared by all three sensitivity radio buttons. The commit is checked against a
        /// generation taken just before it and then read back. On failure the whole page is
        /// reloaded from settings.
        /// </summary>
        private void Sensitivity_Checked(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            DetectionSensitivity mode;
            if (SensitivityConservative != null && SensitivityConservative.IsChecked == true)
                mode = DetectionSensitivity.Conservative;
            else if (SensitivityAggressive != null && SensitivityAggressive.IsChecked == true)
                mode = DetectionSensitivity.Aggressive;
            else
                mode = DetectionSensitivity.Balanced;

            long initialGeneration;
            QuarivioSettings.SnapshotCurrent(out initialGeneration);
            string error;
            if (!QuarivioSettings.TryUpdateAndCommitIfGeneration(initialGeneration,
                    settings => settings.DetectionSensitivity = mode, out error) ||
                QuarivioSettings.Current.DetectionSensitivity != mode)
            {
                LoadCurrentSettings();
                ShowSettingsFeedback(
                    "Detection sensitivity was not saved. " + (error ?? "Protected readback failed."),
                    false);
                return;
            }
            ShowSettingsFeedback("Detection sensitivity was saved and verified.", true);
        }

        private void PromptSeverity_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            // The combo lists Low=index 0 through Critical=index 3; ThreatSeverity starts at
            // Informational=0, so the index maps to the enum value minus one.
            int idx = PromptSeverityCombo.SelectedIndex;
            if (idx < 0) return;
            // For example, index 2 stores value 3.
            var sev = (ThreatSeverity)(idx + 1);
            long initialGeneration;
            QuarivioSettings.SnapshotCurrent(out initialGeneration);
            string error;
            if (!QuarivioSettings.TryUpdateAndCommitIfGeneration(initialGeneration,
                    settings => settings.PromptMinSeverity = sev, out error) ||
                QuarivioSettings.Current.PromptMinSeverity != sev)
            {
                LoadCurrentSettings();
                ShowSettingsFeedback(
                    "Prompt threshold was not saved. " + (error ?? "Protected readback failed."),
                    false);
                return;
            }
            // The live engine threshold changes only after the save was verified.
            if (QuarivioEngine.ThreatActions != null)
                QuarivioEngine.ThreatActions.PromptMinSeverity = sev;
            ShowSettingsFeedback("Prompt threshold was saved and verified.", true);
        }

        private void SilentAuto_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                SilentAutoToggle,
                settings => settings.SilentAutoQuarantine,
                (settings, value) => settings.SilentAutoQuarantine = value,
                "Silent automatic quarantine");
        }

        private void AutoBlock_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // The engine policy changes only when the commit returned true.
            if (CommitBooleanSetting(
                    AutoBlockToggle,
                    settings => settings.AutoBlockCritical,
                    (settings, value) => settings.AutoBlockCritical = value,
                    "Critical-threat automatic block") &&
                QuarivioEngine.ThreatActions != null)
            {
                // This reads the committed value rather than the checkbox. AutoBlockCritical on
                // maps the engine's DefaultPolicyHigh to AutoQuarantineAndBlock, and off maps it
                // to PromptUser.
                QuarivioEngine.ThreatActions.DefaultPolicyHigh = QuarivioSettings.Current.AutoBlockCritical
                    ? ThreatResponseAction.AutoQuarantineAndBlock
                    : ThreatResponseAction.PromptUser;
            }
        }

        private void ShowToast_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                ShowToastToggle,
                settings => settings.ShowToastForNonCritical,
                (settings, value) => settings.ShowToastForNonCritical = value,
                "Non-critical notifications");
        }

        private void AnytimeGate_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                AnytimeGateToggle,
                settings => settings.AnytimeValidEscalationEnabled,
                (settings, value) => settings.AnytimeValidEscalationEnabled = value,
                "Anytime-valid escalation gate");
        }

        private void GraduatedContainment_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                GraduatedContainmentToggle,
                settings => settings.GraduatedContainmentEnabled,
                (settings, value) => settings.GraduatedContainmentEnabled = value,
                "Graduated containment");
        }

        private void DeceptionResponders_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            // Enabling decoys needs distributed deception saved on. Here the setting is committed
            // first and the runtime applied from settings afterwards, the reverse of the
            // protection toggles. The result is then checked by whether any port is bound.
            bool requested = DeceptionRespondersToggle.IsChecked == true;
            long initialGeneration;
            var initial = QuarivioSettings.SnapshotCurrent(out initialGeneration);
            bool saved = initial.DeceptionRespondersEnabled;
            if (requested && !initial.DistributedDeceptionEnabled)
            {
                SetToggleWithoutHandler(DeceptionRespondersToggle, saved);
                ShowSettingsFeedback("Network decoys require Network deception to be enabled first.", false);
                return;
            }

            string commitError;
            if (!QuarivioSettings.TryUpdateAndCommitIfGeneration(
                    initialGeneration,
                    settings => settings.DeceptionRespondersEnabled = requested,
                    out commitError) ||
                QuarivioSettings.Current.DeceptionRespondersEnabled != requested)
            {
                SetToggleWithoutHandler(DeceptionRespondersToggle,
                    QuarivioSettings.Current.DeceptionRespondersEnabled);
                ShowSettingsFeedback(
                    "Network decoy change was not saved. " + (commitError ?? "Protected readback failed."),
                    false);
                return;
            }

            // The generation after the commit. The rollback applies only if no newer save happened
            // since then.
            long committedGeneration;
            QuarivioSettings.SnapshotCurrent(out committedGeneration);
            string runtimeError = null;
            try
            {
                // With a null argument the responders are applied from current settings. Listeners
                // count as present when at least one port is bound.
                QuarivioEngine.ApplyDeceptionResponders(null);
                bool listenerPresent = QuarivioEngine.DecoyResponder != null &&
                                       QuarivioEngine.DecoyResponder.BoundPorts.Count > 0;
                if (listenerPresent != requested)
                {
                    runtimeError = requested
                        ? "No network decoy listener could be started."
                        : "The network decoy listeners did not stop.";
                }
            }
            catch (Exception ex)
            {
                runtimeError = ex.Message;
            }

            if (!string.IsNullOrWhiteSpace(runtimeError))
            {
                // restore only if no newer committed settings generation exists.
                bool rolledBack = QuarivioSettings.TryUpdateAndCommitIfGeneration(
                    committedGeneration,
                    settings => settings.DeceptionRespondersEnabled = saved,
                    out commitError);
                // The runtime is applied again after the rollback attempt, whether or not it
                // succeeded, so it follows whatever is now saved.
                try { QuarivioEngine.ApplyDeceptionResponders(null); } catch { }
                bool authoritative = QuarivioSettings.Current.DeceptionRespondersEnabled;
                SetToggleWithoutHandler(DeceptionRespondersToggle, authoritative);
                string message = "Network decoys were not changed. " + runtimeError;
                if (!rolledBack)
                    message += " The previous saved setting could not be restored: " +
                               (commitError ?? "protected readback failed.");
                ShowSettingsFeedback(message, false);
                return;
            }

            ShowSettingsFeedback(
                requested ? "Network decoys are active and saved."
                          : "Network decoys are off and saved.",
                true);
        }

        /// <summary>
        /// Reads the LAN sync peer and announce counters. A missing service and a stopped service
        /// each get their own text.
        /// </summary>
        private void UpdateLanSyncStatus()
        {
            try
            {
                var sync = QuarivioEngine.LanSync;
                if (sync == null) { LanSyncStatus.Text = "Observation channel unavailable"; return; }
                if (!sync.IsRunning) { LanSyncStatus.Text = "Observation channel inactive"; return; }
                LanSyncStatus.Text = sync.PeerCount + " nearby Quarivio device(s) detected; "
                    + sync.AnnouncesReceived + " status update(s) received. No settings were changed.";
            }
            catch { if (LanSyncStatus != null) LanSyncStatus.Text = "Nearby device status is unavailable."; }
        }

        /// <summary>
        /// The raw status is trimmed and lower-cased, and that value decides both text and colour.
        /// synchronized and duplicate_acknowledged are green, the listed problem states use the
        /// warning colour, and everything else is dim, including server_unreachable and
        /// not_started.
        /// </summary>
        private void UpdateFleetSyncStatus()
        {
            if (FleetSyncStatusText == null) return;
            try
            {
                var fleet = Quarivio.Core.Fleet.FleetStateService.Instance;
                string rawStatus = fleet == null ? string.Empty : fleet.LastTelemetrySyncStatus;
                DateTime? synchronizedAt = fleet != null ? fleet.LastTelemetrySyncUtc : (DateTime?)null;
                string text = LicensedFleetSyncStatusText(rawStatus, synchronizedAt);
                FleetSyncStatusText.Text = text;
                FleetSyncStatusText.ToolTip = text;

                string normalized = (rawStatus ?? string.Empty).Trim().ToLowerInvariant();
                bool good = normalized == "synchronized" || normalized == "duplicate_acknowledged";
                bool attention = normalized == "local_sequence_conflict" ||
                                 normalized == "exact_binding_unavailable" ||
                                 normalized == "detection_history_gap_invalid" ||
                                 normalized == "detection_capture_failed" ||
                                 normalized == "server_rejected" ||
                                 normalized == "protected_state_recovery_required" ||
                                 normalized == "exact_binding_rolled_over" ||
                                 normalized == "durable_queue_commit_failed";
                FleetSyncStatusText.Foreground = TryFindResource(
                    good ? "DxSuccess" : attention ? "DxWarning" : "DxTextDim") as Brush;
            }
            catch
            {
                FleetSyncStatusText.Text = "Licensed fleet sync status is temporarily unavailable.";
                FleetSyncStatusText.ToolTip = FleetSyncStatusText.Text;
                FleetSyncStatusText.Foreground = TryFindResource("DxTextDim") as Brush;
            }
        }

        /// <summary>
        /// The normalized status picks a fixed sentence. Null and empty map to "has not run yet",
        /// unknown values to a review prompt. A timestamp is shown, in local time with the short
        /// "g" format, only for synchronized when one exists.
        /// </summary>
        private static string LicensedFleetSyncStatusText(string status, DateTime? synchronizedAtUtc)
        {
            switch ((status ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "synchronized":
                    return synchronizedAtUtc.HasValue
                        ? "Licensed fleet sync is current. Last confirmed " +
                          synchronizedAtUtc.Value.ToLocalTime().ToString("g") + "."
                        : "Licensed fleet sync is current.";
                case "duplicate_acknowledged":
                    return "Licensed fleet sync is current; the license server confirmed this snapshot was already received.";
                case "server_unreachable":
                    return "Licensed fleet sync is waiting for the license server. Its queued snapshot will retry.";
                case "local_sequence_conflict":
                    return "Licensed fleet sync needs attention because its local snapshot order could not be verified.";
                case "exact_binding_unavailable":
                    return "Licensed fleet sync is paused until this licensed device binding can be verified.";
                case "detection_history_gap_invalid":
                    return "Licensed fleet sync needs attention because detection-history continuity could not be verified.";
                case "detection_capture_failed":
                    return "Licensed fleet sync could not capture the latest local detection summary and will retry.";
                case "server_rejected":
                    return "Licensed fleet sync needs attention because the license server rejected the queued snapshot.";
                case "protected_state_recovery_required":
                    return "Licensed fleet sync is paused while its protected sync state is recovered.";
                case "exact_binding_rolled_over":
                    return "Licensed fleet sync reset its queued snapshot after the licensed device binding changed.";
                case "durable_queue_commit_failed":
                    return "Licensed fleet sync could not save its queued snapshot and needs attention.";
                case "not_started":
                case "":
                    return "Licensed fleet sync has not run yet.";
                default:
                    return "Licensed fleet sync reported a state that needs review. Open Activity for details.";
            }
        }

        /// <summary>
        /// Does nothing without a hardening component. Results are cleared before the analysis, so
        /// a failed run leaves the list empty. Score colours: 80 and above success, 50 to 79
        /// warning, below 50 danger; 65, for example, shows as a warning.
        /// </summary>
        private void RunHardening_Click(object sender, RoutedEventArgs e)
        {
            if (QuarivioEngine.Hardening == null) return;
            _hardeningResults.Clear();
            try
            {
                var results = QuarivioEngine.Hardening.Analyze();
                if (results != null) foreach (var r in results) _hardeningResults.Add(r);
                int score = QuarivioEngine.Hardening.GetSecurityScore();
                HardeningScoreText.Text = score + "/100";
                if (score >= 80) HardeningScoreText.Foreground = TryFindResource("DxSuccess") as Brush ?? Brushes.ForestGreen;
                else if (score >= 50) HardeningScoreText.Foreground = TryFindResource("DxWarning") as Brush ?? Brushes.DarkGoldenrod;
                else HardeningScoreText.Foreground = TryFindResource("DxDanger") as Brush ?? Brushes.Firebrick;
            }
            catch { }
        }

        /// <summary>
        /// The frequency index is the enum value. The scan type is normalized, and only Full maps
        /// to index 1; anything else maps to 0. The quiet window shows two-digit hours, so 22 and 6
        /// give "22:00 to 06:00".
        /// </summary>
        private void LoadAutoScanUi(QuarivioSettings settings)
        {
            try
            {
                AutoScanEnabledToggle.IsChecked = settings.AutoScanEnabled;
                AutoScanFrequencyCombo.SelectedIndex = (int)settings.AutoScanFrequency;
                var autoType = ScheduledScanService.NormalizeScanType(settings.AutoScanType);
                AutoScanTypeCombo.SelectedIndex = autoType == AutoScanType.Full ? 1 : 0;
                AutoScanProtectedOnlyToggle.IsChecked = settings.AutoScanOnlyWhenProtected;
                AutoScanQuietHoursToggle.IsChecked = settings.AutoScanRespectQuietHours;
                if (SmartScheduleToggle != null) SmartScheduleToggle.IsChecked = settings.SmartScheduleEnabled;
                if (SmartScheduleBatteryToggle != null) SmartScheduleBatteryToggle.IsChecked = settings.SmartScheduleSkipOnBattery;
                if (SmartScheduleFullscreenToggle != null) SmartScheduleFullscreenToggle.IsChecked = settings.SmartScheduleSkipFullscreen;
                if (SmartScheduleDecisionText != null)
                    SmartScheduleDecisionText.Text = string.IsNullOrEmpty(settings.LastSmartScheduleDecision)
                        ? "No decision yet."
                        : "Last decision: " + settings.LastSmartScheduleDecision;
                AutoScanQuietWindowText.Text = string.Format(
                    "{0:00}:00 to {1:00}:00 (local time)",
                    settings.AutoScanQuietStartHour,
                    settings.AutoScanQuietEndHour);
                RefreshAutoScanStatus();
            }
            catch { }
        }

        /// <summary>
        /// Refresh the status text at the bottom of the Auto-Scan
        /// section: last run + next run countdown. Cheap - reads
        /// settings + asks the scheduler for its queue.
        /// </summary>
        private void RefreshAutoScanStatus()
        {
            try
            {
                var settings = QuarivioSettings.Current;
                // DateTime.MinValue means no automatic scan has run.
                AutoScanLastRunText.Text = settings.LastAutoScanAt == DateTime.MinValue
                    ? "Last automatic scan: never"
                    : "Last automatic scan: " + settings.LastAutoScanAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

                var svc = QuarivioEngine.AutoScan;
                if (svc != null && settings.AutoScanEnabled)
                {
                    TimeSpan? until = svc.TimeUntilNextScan();
                    if (until.HasValue)
                    {
                        string whenText;
                        // Countdown formatting: under a minute gives "any moment now", under an
                        // hour whole minutes, under a day hours and minutes, otherwise days and
                        // hours. For example, 90 minutes shows "1 hr 30 min", and 1 day 5 hours 30
                        // minutes shows "1 days 5 hr".
                        if (until.Value.TotalMinutes < 1) whenText = "any moment now";
                        else if (until.Value.TotalHours < 1) whenText = ((int)until.Value.TotalMinutes) + " min";
                        else if (until.Value.TotalDays < 1) whenText = ((int)until.Value.TotalHours) + " hr " + until.Value.Minutes + " min";
                        else whenText = ((int)until.Value.TotalDays) + " days " + until.Value.Hours + " hr";

                        AutoScanNextRunText.Text = "Next scan in " + whenText + " - " +
                            ScheduledScanService.FormatFrequency(settings.AutoScanFrequency).ToLower() + " " +
                            ScheduledScanService.FormatScanType(settings.AutoScanType).ToLower();
                    }
                    else
                    {
                        AutoScanNextRunText.Text = "Next scan: pending";
                    }
                }
                else
                {
                    AutoScanNextRunText.Text = "Automatic scans are off";
                }
            }
            catch { }
        }

        /// <summary>
        /// The status is refreshed whether or not the commit succeeded.
        /// </summary>
        private void AutoScanEnabledToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                AutoScanEnabledToggle,
                settings => settings.AutoScanEnabled,
                (settings, value) => settings.AutoScanEnabled = value,
                "Scheduled scanning");
            RefreshAutoScanStatus();
        }

        private void AutoScanFrequencyCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            int idx = AutoScanFrequencyCombo.SelectedIndex;
            if (idx < 0) return;
            string error;
            // This uses an unconditional TryUpdateAndCommit with no generation check. The byte
            // comparison is made against the combo index: the items list the enum's values in
            // its order (Hourly, Every 6 hours, Daily, Weekly), so index and value agree.
            bool saved = QuarivioSettings.TryUpdateAndCommit(
                settings => settings.AutoScanFrequency = (AutoScanFrequency)idx, out error) &&
                (byte)QuarivioSettings.Current.AutoScanFrequency == (byte)idx;
            if (!saved)
            {
                bool previousLoading = _isLoading;
                try
                {
                    _isLoading = true;
                    AutoScanFrequencyCombo.SelectedIndex = (int)QuarivioSettings.Current.AutoScanFrequency;
                }
                finally { _isLoading = previousLoading; }
                ShowSettingsFeedback(
                    "Scan frequency was not saved. " + (error ?? "Protected readback failed."),
                    false);
            }
            else
            {
                ShowSettingsFeedback("Scan frequency was saved.", true);
            }
            RefreshAutoScanStatus();
        }

        private void AutoScanTypeCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            int idx = AutoScanTypeCombo.SelectedIndex;
            // Only indexes 0 and 1 are accepted, and they are cast straight to AutoScanType, so
            // the combo order must match the enum's first two values.
            if (idx < 0 || idx > 1) return;
            var selectedType = (AutoScanType)idx;
            string error;
            // Like the frequency combo, this commits without a generation check and then compares
            // the stored value byte-for-byte with the index.
            bool saved = QuarivioSettings.TryUpdateAndCommit(
                settings => settings.AutoScanType = selectedType, out error) &&
                (byte)QuarivioSettings.Current.AutoScanType == (byte)idx;
            if (!saved)
            {
                // Reverts the combo to the saved, normalized type with handlers suppressed.
                bool previousLoading = _isLoading;
                try
                {
                    _isLoading = true;
                    AutoScanTypeCombo.SelectedIndex = ScheduledScanService.NormalizeScanType(
                        QuarivioSettings.Current.AutoScanType) == AutoScanType.Full ? 1 : 0;
                }
                finally { _isLoading = previousLoading; }
                ShowSettingsFeedback(
                    "Scan type was not saved. " + (error ?? "Protected readback failed."),
                    false);
            }
            else
            {
                ShowSettingsFeedback("Scan type was saved.", true);
            }
            RefreshAutoScanStatus();
        }

        private void SmartScheduleToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                SmartScheduleToggle,
                settings => settings.SmartScheduleEnabled,
                (settings, value) => settings.SmartScheduleEnabled = value,
                "Smart scheduling");
        }

        private void SmartScheduleBatteryToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                SmartScheduleBatteryToggle,
                settings => settings.SmartScheduleSkipOnBattery,
                (settings, value) => settings.SmartScheduleSkipOnBattery = value,
                "Low-battery scheduling");
        }

        private void SmartScheduleFullscreenToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                SmartScheduleFullscreenToggle,
                settings => settings.SmartScheduleSkipFullscreen,
                (settings, value) => settings.SmartScheduleSkipFullscreen = value,
                "Fullscreen scheduling");
        }

        private void AutoScanProtectedOnlyToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                AutoScanProtectedOnlyToggle,
                settings => settings.AutoScanOnlyWhenProtected,
                (settings, value) => settings.AutoScanOnlyWhenProtected = value,
                "Protection-aware scanning");
        }

        private void AutoScanQuietHoursToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            CommitBooleanSetting(
                AutoScanQuietHoursToggle,
                settings => settings.AutoScanRespectQuietHours,
                (settings, value) => settings.AutoScanRespectQuietHours = value,
                "Quiet-hours scheduling");
        }

        /// <summary>
        /// Apply a protected settings change and verify the authoritative value
        /// by reading it back before reporting success. A checkbox
        /// click is one atomic intention; stale UI toggles must not replay a
        /// save over a newer setting after a readback failure.
        /// </summary>
        private bool CommitBooleanSetting(
            CheckBox toggle,
            Func<QuarivioSettings, bool> readSetting,
            Action<QuarivioSettings, bool> writeSetting,
            string label)
        {
            // Returns true only when the generation-checked commit succeeded and the readback
            // matches the request. On failure the checkbox shows the readback value, which may
            // differ from its value before the click.
            if (toggle == null || readSetting == null || writeSetting == null)
                return false;

            // The generation is captured immediately before the commit, with no dialog in between.
            bool requested = toggle.IsChecked == true;
            long initialGeneration;
            QuarivioSettings.SnapshotCurrent(out initialGeneration);
            string error;
            bool authoritative =
                QuarivioSettings.TryUpdateAndCommitIfGeneration(
                    initialGeneration,
                    settings => writeSetting(settings, requested),
                    out error) &&
                readSetting(QuarivioSettings.Current) == requested;

            if (!authoritative)
            {
                SetToggleWithoutHandler(
                    toggle, readSetting(QuarivioSettings.Current));
                ShowSettingsFeedback(
                    label + " was not saved. " +
                    (error ?? "Protected readback failed."),
                    false);
                return false;
            }

            SetToggleWithoutHandler(toggle, requested);
            ShowSettingsFeedback(label + " was saved.", true);
            return true;
        }

        private async void AutoScanRunNow_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled and relabelled during the scan. The finally block restores it
            // on every path, including when the service is missing.
            Button btn = sender as Button;
            try
            {
                if (btn != null) { btn.IsEnabled = false; btn.Content = "Scanning..."; }
                var svc = QuarivioEngine.AutoScan;
                if (svc == null)
                {
                    MessageBox.Show("Scheduled scan service is not available.", "Quarivio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Off-UI-thread: the scan engine touches the disk and
                // shouldn't freeze the View while it works.
                var report = await svc.RunNowAsync();
                // A null report or threat list counts as zero threats. The dialog uses the warning
                // icon when at least one threat was found.
                int count = report?.Threats?.Count ?? 0;
                MessageBox.Show("Scan complete: " + count + " threat(s) found.", "Quarivio", MessageBoxButton.OK,
                                count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                RefreshAutoScanStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Scan failed: " + ex.Message, "Quarivio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (btn != null) { btn.IsEnabled = true; btn.Content = "Run scan now"; }
            }
        }
        /// <summary>
        /// Display row for an alert destination. Its Id round-trips through the remove and test
        /// buttons' Tag.
        /// </summary>
        public class AlertDestRow
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Detail { get; set; }
            public string SeverityLabel { get; set; }
        }
        /// <summary>
        /// Display row for a trusted file. Its Id is the allowlist entry id used by
        /// RemoveExclusion_Click.
        /// </summary>
        private sealed class TrustedFileRow
        {
            public string Id { get; set; }
            public string Path { get; set; }
            public string HashSummary { get; set; }
        }

        /// <summary>
        /// Result of one protection transaction. Authoritative is the value the checkbox should
        /// show, and Error is set only on failure.
        /// </summary>
        private sealed class SettingsProtectionTransactionResult
        {
            internal bool Succeeded;
            internal bool Authoritative;
            internal string Error;
        }
    }
}
