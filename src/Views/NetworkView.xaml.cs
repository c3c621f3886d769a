/*
 * Code-behind for a WPF view that lists desktop LAN devices and nearby fleet peers, and lets the
 * user switch LAN protection, firewall, DNS protection and anomaly monitoring on or off. Most
 * toggle handlers apply the requested runtime state first and then commit the setting, tied to the
 * settings generation captured before the change. On any failure they roll the runtime back to the
 * saved value and reset the checkbox. Shared flags coordinate this: _isLoading stops handlers from
 * reacting when code sets IsChecked, and per-feature transition flags defer refreshes from
 * settings or health events until the transition finishes. Loaded wires events and starts a
 * 30-second rescan timer, and Unloaded stops the timer and removes the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Core.Fleet;
using Quarivio.Core.Logging;
using Quarivio.Core.Protection;
using Quarivio.Models;

namespace Quarivio.Views
{
    public partial class NetworkView : UserControl
    {
        /// <summary>
        /// Created in LoadCore. Each tick rescans ARP and merges the results into the LAN device
        /// list, but only while the LAN runtime reports it is running.
        /// </summary>
        private DispatcherTimer _refreshTimer;
        /// <summary>
        /// While true, every toggle Changed handler returns at once, so code that sets IsChecked
        /// does not start a transition. Writers save and restore the previous value instead of
        /// resetting it to false, so nested writes inside LoadCore or a sync keep the outer
        /// suppression.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// These three flags stay true from the start of a handler's runtime change until its
        /// finally block. While any of them is set, settings and health notifications are deferred
        /// through _pendingAuthoritativeToggleRefresh instead of overwriting the checkbox
        /// mid-transition.
        /// </summary>
        private bool _lanTransitionInProgress;
        private bool _firewallTransitionInProgress;
        private bool _monitoringTransitionInProgress;
        /// <summary>
        /// Set when a refresh request arrives during a transition. Consumed once by
        /// CompleteAuthoritativeToggleRefresh at the end of each LAN, firewall and monitoring
        /// handler.
        /// </summary>
        private bool _pendingAuthoritativeToggleRefresh;
        /// <summary>
        /// Blocks a second sweep while one is running. It also stops RefreshFleet from blanking the
        /// sweep status text during a sweep.
        /// </summary>
        private bool _fleetSweepInProgress;
        /// <summary>
        /// Holds the last failure text for each feature. While non-empty, the status refreshers
        /// show it instead of the computed state. LoadCore clears these, and each new transition of
        /// the matching feature clears its own.
        /// </summary>
        private string _lanTransitionError;
        private string _firewallTransitionError;
        private string _monitoringTransitionError;

        /// <summary>
        /// The constructor only wires events. All engine work runs on each Loaded, and Unloaded
        /// undoes the subscriptions.
        /// </summary>
        public NetworkView()
        {
            InitializeComponent();
            Loaded += NetworkView_Loaded;
            Unloaded += NetworkView_Unloaded;
        }

        // Runs a UI action and logs any failure instead of letting it escape.
        private void Guarded(string context, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                try
                {
                    // Logs the base exception's message, flattened and cut to 320 characters. The
                    // inner try swallows logger failures, so Guarded itself never throws.
                    EventLogger.Instance.Warning("Network", context + " failed: " + SafeDisplay(ex.GetBaseException().Message, 320));
                }
                catch { }
            }
        }

        private void NetworkView_Loaded(object sender, RoutedEventArgs e)
        {
            // Any exception from LoadCore is logged instead of reaching the dispatcher.
            Guarded("Network tab load", LoadCore);
        }

        private void LoadCore()
        {
            // Set so that the IsChecked assignments below do not run the toggle handlers and start
            // runtime transitions.
            _isLoading = true;
            _lanTransitionError = null;
            _firewallTransitionError = null;
            _monitoringTransitionError = null;

            if (QuarivioEngine.Lan != null)
            {
                // The view filters the live Lan.Devices collection and accepts only non-null
                // desktop devices. The panel binds to this view, so the same device objects are
                // shown as the collection changes.
                var desktopView = new CollectionViewSource { Source = QuarivioEngine.Lan.Devices };
                desktopView.Filter += (s, ev) =>
                {
                    var device = ev.Item as NetworkDevice;
                    ev.Accepted = device != null && device.IsDesktop;
                };
                // With live filtering, a device whose IsDesktop or DeviceClass changes is
                // re-tested without a manual refresh. This only applies when the view supports
                // live shaping.
                if (desktopView.View is ICollectionViewLiveShaping liveShaping)
                {
                    liveShaping.IsLiveFiltering = true;
                    liveShaping.LiveFilteringProperties.Add("IsDesktop");
                    liveShaping.LiveFilteringProperties.Add("DeviceClass");
                }
                DevicesPanel.ItemsSource = desktopView.View;
                // The checkbox shows the saved setting. UpdateStatusIndicator then compares it
                // with whether the LAN runtime is actually running.
                LanToggle.IsChecked = QuarivioSettings.Current.LanProtectionEnabled;
                UpdateStatusIndicator(null);
            }
            else
            {
                // With no LAN engine, the toggle still shows the saved value but is disabled. A
                // fixed error is stored so the indicator reads "Unavailable" until a new load
                // clears it.
                LanToggle.IsChecked = QuarivioSettings.Current.LanProtectionEnabled;
                LanToggle.IsEnabled = false;
                _lanTransitionError = "Unavailable - the LAN protection component did not initialize.";
                UpdateStatusIndicator(_lanTransitionError);
            }

            // Each feature block below has its own try, so a failure in one does not stop the
            // others from loading.
            try
            {
                if (FirewallRulesToggle != null && QuarivioEngine.Firewall != null)
                {
                    FirewallRulesToggle.IsChecked = QuarivioSettings.Current.FirewallEnabled;
                    RefreshFirewallToggleStatus();
                }
            }
            catch (Exception ex)
            {
                // Stored as the transition error so that later RefreshFirewallToggleStatus calls
                // keep showing this message instead of a computed state.
                _firewallTransitionError = "Unavailable - " + SafeDisplay(ex.Message, 240);
                SetToggleStatus(FirewallRulesToggle, _firewallTransitionError);
            }

            try
            {
                if (DnsProtectionToggle != null && QuarivioEngine.Dns != null)
                {
                    DnsProtectionToggle.IsChecked = QuarivioSettings.Current.DnsProtectionEnabled;
                    // DNS load failures are swallowed; the DNS status text is then refreshed by
                    // the sync at the end of LoadCore.
                    RefreshDnsProtectionStatus(QuarivioEngine.Dns, null);
                }
            }
            catch { }

            try
            {
                if (MonitoringToggle != null && QuarivioEngine.Network != null)
                {
                    // Runs before the checkbox is set, so the monitoring runtime is started or
                    // stopped to match the saved setting. Any error is recorded in
                    // _monitoringTransitionError and shown as the toggle status.
                    ReconcileMonitoringRuntimeFromSettings();
                    MonitoringToggle.IsChecked = QuarivioSettings.Current.NetworkGraphAnomalyEnabled;
                    RefreshMonitoringToggleStatus();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Stops the monitor so that a runtime that only partly started is not left
                    // running while the status reports it as unavailable.
                    QuarivioEngine.Network?.Stop();
                }
                catch { }
                SetToggleStatus(MonitoringToggle, "Unavailable - background anomaly monitoring could not start: " + SafeDisplay(ex.Message, 320));
            }

            try
            {
                if (LanMasterService.Instance != null)
                    LanMasterService.Instance.MasterStateChanged += OnMasterStateChanged;
                // When no LanMasterService instance exists yet, this shows the "starting" text.
                RefreshMasterStatus();
            }
            catch { }

            // Loading is cleared before the subscriptions and the sync; the sync sets and restores
            // its own suppression.
            _isLoading = false;

            // Removing before adding keeps exactly one subscription for this handler, even when
            // Loaded fires again without an Unloaded in between.
            QuarivioSettings.Changed -= OnAuthoritativeSettingsChanged;
            QuarivioSettings.Changed += OnAuthoritativeSettingsChanged;
            ProtectionHealth.Changed -= OnProtectionHealthChanged;
            ProtectionHealth.Changed += OnProtectionHealthChanged;

            // Reapplies all four checkboxes from one settings snapshot, sets IsEnabled from engine
            // presence, and rebuilds every status line.
            SyncProtectionTogglesFromAuthoritativeSettings();
            RefreshDeviceStats();

            // A new timer is created on each load. With the LAN runtime running, a rescan happens
            // every 30 seconds, and tick exceptions are swallowed.
            _refreshTimer = new DispatcherTimer();
            _refreshTimer.Interval = TimeSpan.FromSeconds(30);
            _refreshTimer.Tick += async (s, args) =>
            {
                if (QuarivioEngine.Lan != null && QuarivioEngine.Lan.IsRunning)
                {
                    try
                    {
                        // The inner await produces the ARP scan result and the outer await merges
                        // it. The stats are refreshed only after a merge that did not throw.
                        await QuarivioEngine.Lan.MergeScannedDevicesAsync(await QuarivioEngine.Arp.ScanNetworkAsync());
                        RefreshDeviceStats();
                    }
                    catch { }
                }
            };
            _refreshTimer.Start();

            // Remove-then-add for the same reason as the settings subscriptions above.
            DxTheme.ThemeChanged -= OnThemeChanged;
            DxTheme.ThemeChanged += OnThemeChanged;
        }

        private void NetworkView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Each unsubscription has its own try, so a failure in one does not skip the rest. The
            // timer is only stopped here; the next load creates a fresh one.
            _refreshTimer?.Stop();
            try { DxTheme.ThemeChanged -= OnThemeChanged; } catch { }
            try { QuarivioSettings.Changed -= OnAuthoritativeSettingsChanged; } catch { }
            try { ProtectionHealth.Changed -= OnProtectionHealthChanged; } catch { }
            try
            {
                if (LanMasterService.Instance != null)
                    LanMasterService.Instance.MasterStateChanged -= OnMasterStateChanged;
            }
            catch { }
        }

        /// <summary>
        /// Settings and health events may be raised off the UI thread.
        /// QueueAuthoritativeToggleRefresh marshals the work to the dispatcher before touching any
        /// controls.
        /// </summary>
        private void OnAuthoritativeSettingsChanged(object sender, EventArgs e)
        {
            QueueAuthoritativeToggleRefresh();
        }

        private void OnProtectionHealthChanged(object sender, EventArgs e)
        {
            QueueAuthoritativeToggleRefresh();
        }

        /// <summary>
        /// True while any of the LAN, firewall or monitoring transitions is running.
        /// </summary>
        private bool IsProtectionTransitionInProgress
            => _lanTransitionInProgress || _firewallTransitionInProgress || _monitoringTransitionInProgress;

        private void QueueAuthoritativeToggleRefresh()
        {
            try
            {
                // Queued at DataBind priority. By the time the work runs, the view may be
                // unloaded, in which case the request is dropped. If a transition is running, it
                // is only marked pending.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Guarded("Toggle refresh", () =>
                    {
                        if (!IsLoaded)
                            return;
                        if (IsProtectionTransitionInProgress)
                        {
                            _pendingAuthoritativeToggleRefresh = true;
                            return;
                        }
                        SyncProtectionTogglesFromAuthoritativeSettings();
                    });
                }), DispatcherPriority.DataBind);
            }
            catch { }
        }

        /// <summary>
        /// Called from each transition handler's finally after its flag is cleared. Several
        /// deferred requests collapse into one sync.
        /// </summary>
        private void CompleteAuthoritativeToggleRefresh()
        {
            if (!_pendingAuthoritativeToggleRefresh)
                return;
            _pendingAuthoritativeToggleRefresh = false;
            SyncProtectionTogglesFromAuthoritativeSettings();
        }

        private void SyncProtectionTogglesFromAuthoritativeSettings()
        {
            Guarded("Toggle sync", SyncProtectionTogglesCore);
        }

        private void SyncProtectionTogglesCore()
        {
            // Checked again here because the sync is also called directly from load and theme
            // changes, not only through the queued path.
            if (IsProtectionTransitionInProgress)
            {
                _pendingAuthoritativeToggleRefresh = true;
                return;
            }

            // One snapshot feeds all four checkboxes, so they reflect a single consistent settings
            // state. The generation number is not needed here and is discarded.
            QuarivioSettings settings = QuarivioSettings.SnapshotCurrent(out long _);
            // The previous loading state is kept so that a sync during LoadCore leaves suppression
            // on afterwards.
            bool wasLoading = _isLoading;
            _isLoading = true;
            try
            {
                LanToggle.IsChecked = settings.LanProtectionEnabled;
                FirewallRulesToggle.IsChecked = settings.FirewallEnabled;
                DnsProtectionToggle.IsChecked = settings.DnsProtectionEnabled;
                MonitoringToggle.IsChecked = settings.NetworkGraphAnomalyEnabled;
                // Enablement follows engine presence only, so this also re-enables a toggle that
                // an earlier failure had disabled, as long as its engine exists.
                LanToggle.IsEnabled = QuarivioEngine.Lan != null;
                FirewallRulesToggle.IsEnabled = QuarivioEngine.Firewall != null;
                DnsProtectionToggle.IsEnabled = QuarivioEngine.Dns != null;
                MonitoringToggle.IsEnabled = QuarivioEngine.Network != null;
            }
            finally
            {
                _isLoading = wasLoading;
            }

            // The argument is null, but UpdateStatusIndicator falls back to _lanTransitionError,
            // so a stored LAN failure stays visible.
            UpdateStatusIndicator(null);

            // Without an engine, the wording depends on the saved value. Saved on gives
            // "Unavailable - ...", and saved off gives "Off - ...".
            if (QuarivioEngine.Firewall != null)
                RefreshFirewallToggleStatus();
            else
                SetToggleStatus(FirewallRulesToggle, settings.FirewallEnabled
                    ? "Unavailable - firewall is saved on, but its runtime component did not initialize."
                    : "Off - firewall is saved off; its runtime component is unavailable.");

            if (QuarivioEngine.Dns != null)
                RefreshDnsProtectionStatus(QuarivioEngine.Dns, null);
            else
                SetToggleStatus(DnsProtectionToggle, settings.DnsProtectionEnabled
                    ? "Unavailable - DNS protection is saved on, but its runtime component did not initialize."
                    : "Off - DNS protection is saved off; its runtime component is unavailable.");

            // The early return keeps the missing-engine message below from overwriting the
            // computed monitoring status.
            if (QuarivioEngine.Network != null)
            {
                RefreshMonitoringToggleStatus();
                return;
            }
            SetToggleStatus(MonitoringToggle, settings.NetworkGraphAnomalyEnabled
                ? "Unavailable - anomaly monitoring is saved on, but its runtime component did not initialize."
                : "Off - anomaly monitoring is saved off; its runtime component is unavailable.");
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            try
            {
                // The status brushes are resolved once with TryFindResource when they are set.
                // After a theme change, the toggles and fleet rows are rebuilt so they pick up the
                // new theme's brushes.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Guarded("Theme change", () =>
                    {
                        if (!IsLoaded)
                            return;
                        SyncProtectionTogglesFromAuthoritativeSettings();
                        RefreshFleet();
                    });
                }));
            }
            catch { }
        }

        private void OnMasterStateChanged(object sender, EventArgs e)
        {
            try
            {
                // Master state events are marshalled to the UI thread before the text blocks are
                // updated.
                Dispatcher.BeginInvoke(new Action(() => Guarded("Master status", RefreshMasterStatus)));
            }
            catch { }
        }

        private void RefreshMasterStatus()
        {
            try
            {
                // There are three displayed states: this device is the coordinator, another device
                // id is the coordinator, or no coordinator is assigned. A missing service instance
                // shows the starting text and leaves the icon unchanged.
                LanMasterService master = LanMasterService.Instance;
                if (master == null)
                {
                    MasterStatusHeadline.Text = "Gateway monitoring: starting...";
                    MasterStatusDetail.Text = "Initializing LAN monitoring coordination.";
                    return;
                }

                if (master.IsMaster)
                {
                    MasterIconText.Text = "\uE72E";
                    MasterStatusHeadline.Text = "This device coordinates gateway monitoring";
                    MasterStatusDetail.Text = "Watching gateway " + master.CurrentGatewayIp + " (mac " + master.CurrentRouterMac + ") on " + master.CurrentSubnetPrefix + ". Other Quarivio installs on this LAN defer duplicate monitoring to this coordinator.";
                }
                else if (!string.IsNullOrEmpty(master.CurrentMasterDeviceId))
                {
                    MasterIconText.Text = "\uE945";
                    // Prefers the coordinator's machine name and falls back to its device id. The
                    // result is flattened and cut to 256 characters.
                    string coordinator = !string.IsNullOrEmpty(master.CurrentMasterMachine) ? master.CurrentMasterMachine : master.CurrentMasterDeviceId;
                    MasterStatusHeadline.Text = "Gateway monitoring coordinated by '" + SafeDisplay(coordinator, 256) + "'";
                    MasterStatusDetail.Text = "Another Quarivio install on " + master.CurrentSubnetPrefix + " is the active monitoring coordinator.";
                }
                else
                {
                    MasterIconText.Text = "\uE945";
                    MasterStatusHeadline.Text = "Gateway monitoring: waiting";
                    MasterStatusDetail.Text = "Waiting for the licensing server to assign a LAN monitoring coordinator.";
                }
            }
            catch { }
        }

        private async void ScanNetwork_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless both the ARP and LAN engines exist.
            if (QuarivioEngine.Arp == null || QuarivioEngine.Lan == null)
                return;

            ScanningIndicator.Visibility = Visibility.Visible;
            try
            {
                await QuarivioEngine.Lan.MergeScannedDevicesAsync(await QuarivioEngine.Arp.ScanNetworkAsync());
                RefreshDeviceStats();
            }
            catch { }
            finally
            {
                // Hidden in finally, so the indicator also disappears when the scan or merge
                // throws.
                ScanningIndicator.Visibility = Visibility.Collapsed;
            }
        }

        private async void LanToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes made by code (_isLoading) and clicks that arrive while a LAN
            // transition is still running.
            if (_isLoading || _lanTransitionInProgress)
                return;

            // Without an engine, the checkbox returns to the saved value, a failure dialog is
            // shown, and the toggle stays disabled. The recorded error keeps the indicator at
            // "Unavailable".
            if (QuarivioEngine.Lan == null)
            {
                bool saved = QuarivioSettings.Current.LanProtectionEnabled;
                HandleToggleFailure(LanToggle, saved, "LAN protection unavailable", "The LAN protection component did not initialize. Restart Quarivio before trying again.", null);
                LanToggle.IsEnabled = false;
                UpdateStatusIndicator(_lanTransitionError);
                return;
            }

            // An indeterminate (null) IsChecked counts as a request to turn protection off.
            bool requested = LanToggle.IsChecked.GetValueOrDefault();
            // The generation is captured before the runtime changes and handed to
            // TryUpdateAndCommitIfGeneration later. When that call returns false, the runtime is
            // returned to the current saved value.
            QuarivioSettings.SnapshotCurrent(out long settingsGeneration);

            // Turning protection off needs confirmation. Anything other than Yes puts the checkbox
            // back to the saved value without running this handler again.
            if (!requested && MessageBox.Show(
                    "Are you sure you want to disable LAN Protection?\n\nDevices on your network will no longer be monitored.",
                    "Quarivio - Disable Protection",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
            {
                SetToggleWithoutHandler(LanToggle, QuarivioSettings.Current.LanProtectionEnabled);
                UpdateStatusIndicator(null);
                return;
            }

            // The flag is set and the toggle disabled before the first await. Further clicks and
            // queued settings refreshes then wait until the finally block.
            _lanTransitionInProgress = true;
            _lanTransitionError = null;
            LanToggle.IsEnabled = false;
            try
            {
                bool authoritative;
                try
                {
                    // The runtime changes first and the setting is saved second. For example, if
                    // the request is true and the listener fails to start, runtimeError is
                    // non-empty. If the saved value is false, ApplyLanRuntimeAsync(false) runs,
                    // and the checkbox returns to unchecked with both messages shown.
                    string runtimeError = await ApplyLanRuntimeAsync(requested);
                    if (!string.IsNullOrWhiteSpace(runtimeError))
                    {
                        authoritative = QuarivioSettings.Current.LanProtectionEnabled;
                        string rollbackError = await ApplyLanRuntimeAsync(authoritative);
                        HandleToggleFailure(LanToggle, authoritative, "LAN protection state unchanged", runtimeError, rollbackError);
                        return;
                    }

                    // The setting is committed only after the runtime reached the requested state.
                    // If the commit fails, the runtime is driven back to whatever value is saved
                    // now.
                    if (!QuarivioSettings.TryUpdateAndCommitIfGeneration(settingsGeneration,
                            settings => settings.LanProtectionEnabled = requested,
                            out string commitError))
                    {
                        authoritative = QuarivioSettings.Current.LanProtectionEnabled;
                        string rollbackError = await ApplyLanRuntimeAsync(authoritative);
                        HandleToggleFailure(LanToggle, authoritative, "LAN protection state not saved", commitError, rollbackError);
                        return;
                    }

                    SetToggleWithoutHandler(LanToggle, requested);
                    SetToggleStatus(LanToggle, requested
                        ? "Active - LAN runtime started and the protected setting was verified."
                        : "Off - LAN runtime stopped and the protected setting was verified.");
                }
                catch (Exception ex)
                {
                    // An unexpected exception takes the same rollback path as a reported runtime
                    // error.
                    authoritative = QuarivioSettings.Current.LanProtectionEnabled;
                    string rollbackError = await ApplyLanRuntimeAsync(authoritative);
                    HandleToggleFailure(LanToggle, authoritative, "LAN protection state unchanged", ex.Message, rollbackError);
                }
            }
            finally
            {
                // Runs on every path, including the early returns. It re-enables the toggle,
                // re-shows the saved value (already equal to the request on success), refreshes
                // the indicator and stats, and then runs any deferred refresh.
                _lanTransitionInProgress = false;
                LanToggle.IsEnabled = true;
                SetToggleWithoutHandler(LanToggle, QuarivioSettings.Current.LanProtectionEnabled);
                UpdateStatusIndicator(null);
                RefreshDeviceStats();
                CompleteAuthoritativeToggleRefresh();
            }
        }

        private async void ProtectDevice_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // Each row's button carries its device in Tag. A missing button, device or LAN engine
            // makes the click a no-op.
            var device = button?.Tag as NetworkDevice;
            LanProtection lan = QuarivioEngine.Lan;
            if (button == null || device == null || lan == null)
                return;

            // Devices without a completed handshake get an explanation only; no connection is
            // attempted.
            if (!device.HasQuarivio)
            {
                MessageBox.Show(
                    "This device has not completed an authenticated Quarivio handshake. Install and enroll Quarivio on the target, then scan again.",
                    "Device is not enrolled",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                return;
            }

            // The button is disabled for the duration of the await, so the same device cannot be
            // connected twice at once.
            button.IsEnabled = false;
            try
            {
                bool connected = await lan.TryProtectDeviceAsync(device);
                RefreshDeviceStats();
                if (!connected)
                {
                    MessageBox.Show(
                        "Quarivio could not establish an authenticated encrypted session with this device. Its status remains disconnected.",
                        "Secure connection failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Secure connection failed: " + ex.Message, "Quarivio network", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally
            {
                // The button is re-enabled only for an enrolled device that is not yet protected.
                // After a successful connection the status is Protected, so it stays disabled.
                button.IsEnabled = device.HasQuarivio && device.Status != DeviceProtectionStatus.Protected;
            }
        }

        private void UnprotectDevice_Click(object sender, RoutedEventArgs e)
        {
            var device = (sender as Button)?.Tag as NetworkDevice;
            LanProtection lan = QuarivioEngine.Lan;
            if (device == null || lan == null)
                return;

            // Disconnects synchronously and then refreshes the counts.
            lan.DisconnectDevice(device);
            RefreshDeviceStats();
        }

        private async void ProtectAll_Click(object sender, RoutedEventArgs e)
        {
            LanProtection lan = QuarivioEngine.Lan;
            // Does nothing without a LAN engine or with an empty device list.
            if (lan == null || lan.Devices.Count == 0)
                return;

            var button = sender as Button;
            if (button != null)
                button.IsEnabled = false;

            int connected = 0;
            int failed = 0;
            int notEnrolled = 0;
            try
            {
                // Iterates a copy of the list, so devices merged during the awaits do not break
                // the enumeration. Devices are connected one at a time.
                foreach (NetworkDevice device in lan.Devices.ToList())
                {
                    if (!device.HasQuarivio)
                        notEnrolled++;
                    else
                    {
                        try
                        {
                            if (await lan.TryProtectDeviceAsync(device))
                                connected++;
                            else
                                failed++;
                        }
                        catch
                        {
                            failed++;
                        }
                    }
                }

                RefreshDeviceStats();
                // For example, 5 devices with 2 not enrolled and 1 of the 3 enrolled failing gives
                // "2 ... connected. 1 ... unavailable. 2 ... not enrolled." with a warning icon,
                // because failed is not zero.
                MessageBox.Show(
                    connected + " authenticated device(s) connected. " + failed + " enrolled device(s) unavailable. " + notEnrolled + " device(s) not enrolled.",
                    "Fleet connection result",
                    MessageBoxButton.OK,
                    failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            finally
            {
                // The button is re-enabled whatever happened during the loop.
                if (button != null)
                    button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Follows the same apply, commit and rollback sequence as the LAN handler, but the
        /// firewall runtime is switched synchronously on the UI thread and there is no confirmation
        /// prompt.
        /// </summary>
        private void FirewallRulesToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _firewallTransitionInProgress)
                return;

            bool requested = FirewallRulesToggle.IsChecked.GetValueOrDefault();
            QuarivioSettings.SnapshotCurrent(out long settingsGeneration);

            _firewallTransitionInProgress = true;
            _firewallTransitionError = null;
            FirewallRulesToggle.IsEnabled = false;
            try
            {
                string runtimeError = ApplyFirewallRuntime(requested);
                if (!string.IsNullOrWhiteSpace(runtimeError))
                {
                    bool saved = QuarivioSettings.Current.FirewallEnabled;
                    string rollbackError = ApplyFirewallRuntime(saved);
                    HandleToggleFailure(FirewallRulesToggle, saved, "Firewall state unchanged", runtimeError, rollbackError);
                    return;
                }

                if (!QuarivioSettings.TryUpdateAndCommitIfGeneration(settingsGeneration,
                        settings => settings.FirewallEnabled = requested,
                        out string commitError))
                {
                    bool saved = QuarivioSettings.Current.FirewallEnabled;
                    string rollbackError = ApplyFirewallRuntime(saved);
                    HandleToggleFailure(FirewallRulesToggle, saved, "Firewall state not saved", commitError, rollbackError);
                    return;
                }

                SetToggleWithoutHandler(FirewallRulesToggle, requested);
                SetToggleStatus(FirewallRulesToggle, requested
                    ? "Active - firewall runtime started and the protected setting was verified."
                    : "Off - firewall runtime stopped and the protected setting was verified.");
            }
            catch (Exception ex)
            {
                bool saved = QuarivioSettings.Current.FirewallEnabled;
                string rollbackError = ApplyFirewallRuntime(saved);
                HandleToggleFailure(FirewallRulesToggle, saved, "Firewall state unchanged", ex.Message, rollbackError);
            }
            finally
            {
                _firewallTransitionInProgress = false;
                FirewallRulesToggle.IsEnabled = true;
                // Re-shows the saved value and restarts the background status check, which prefers
                // any stored transition error.
                SetToggleWithoutHandler(FirewallRulesToggle, QuarivioSettings.Current.FirewallEnabled);
                RefreshFirewallToggleStatus();
                CompleteAuthoritativeToggleRefresh();
            }
        }

        /// <summary>
        /// This handler is guarded only by _isLoading. Errors appear in the DNS status text rather
        /// than in a dialog.
        /// </summary>
        private void DnsProtectionToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading)
                return;

            DnsSinkhole dns = QuarivioEngine.Dns;
            if (dns == null)
            {
                // With no DNS engine, the checkbox returns to the saved value and is disabled.
                SetDnsProtectionToggleWithoutHandler(QuarivioSettings.Current.DnsProtectionEnabled);
                DnsProtectionToggle.IsEnabled = false;
                return;
            }

            bool requested = DnsProtectionToggle.IsChecked.GetValueOrDefault();
            QuarivioSettings snapshot = QuarivioSettings.SnapshotCurrent(out long settingsGeneration);
            bool previous = snapshot.DnsProtectionEnabled;

            // Enabling DNS protection requires LAN protection to be saved on in the same snapshot.
            // Otherwise the checkbox reverts and the status explains why.
            if (requested && !snapshot.LanProtectionEnabled)
            {
                SetDnsProtectionToggleWithoutHandler(previous);
                RefreshDnsProtectionStatus(dns, "Turn on LAN protection before enabling DNS protection.");
                return;
            }

            // If the runtime change fails, the previous state is reapplied before the checkbox is
            // restored.
            EngineApplyResult applied = EngineControl.ApplyDns(requested);
            if (!applied.Succeeded)
            {
                EngineControl.ApplyDns(previous);
                SetDnsProtectionToggleWithoutHandler(previous);
                RefreshDnsProtectionStatus(dns, applied.Message);
                return;
            }

            // The change counts as saved only when the commit succeeds and a re-read of the
            // current setting equals the request. In any other case, the runtime is set to the
            // value saved now.
            if (!QuarivioSettings.TryUpdateAndCommitIfGeneration(settingsGeneration,
                    settings => settings.DnsProtectionEnabled = requested,
                    out string commitError)
                || QuarivioSettings.Current.DnsProtectionEnabled != requested)
            {
                bool saved = QuarivioSettings.Current.DnsProtectionEnabled;
                EngineApplyResult restored = EngineControl.ApplyDns(saved);
                SetDnsProtectionToggleWithoutHandler(saved);
                // When the commit produced no error text, as on a failed readback, the fixed
                // readback message is used. A failed restoration is appended to it.
                string error = commitError ?? "Protected readback failed.";
                if (!restored.Succeeded)
                    error = error + " Runtime restoration failed: " + restored.Message;
                RefreshDnsProtectionStatus(dns, error);
                return;
            }

            SetDnsProtectionToggleWithoutHandler(requested);
            RefreshDnsProtectionStatus(dns, null);
        }

        /// <summary>
        /// The DNS-specific version of SetToggleWithoutHandler, with the same save-and-restore
        /// handling of _isLoading.
        /// </summary>
        private void SetDnsProtectionToggleWithoutHandler(bool enabled)
        {
            bool wasLoading = _isLoading;
            try
            {
                _isLoading = true;
                DnsProtectionToggle.IsChecked = enabled;
            }
            finally
            {
                _isLoading = wasLoading;
            }
        }

        private void RefreshDnsProtectionStatus(DnsSinkhole dns, string explicitError)
        {
            if (DnsProtectionStatusText == null || dns == null)
                return;

            // A caller-supplied error takes precedence over the engine's LastError.
            string error = string.IsNullOrWhiteSpace(explicitError) ? dns.LastError : explicitError;
            bool savedOn = QuarivioSettings.Current.DnsProtectionEnabled;
            bool lanOn = QuarivioSettings.Current.LanProtectionEnabled;
            // Active requires all five conditions: saved on, LAN saved on, runtime enabled,
            // enforcement healthy, and no error.
            bool active = savedOn && lanOn && dns.IsEnabled && dns.EnforcementHealthy && string.IsNullOrWhiteSpace(error);
            // A mismatch is only reported while LAN protection is on. With LAN off, a saved-on
            // setting is reported as paused instead.
            bool mismatch = savedOn != dns.IsEnabled && lanOn;

            // Precedence is active, then error, then paused, then mismatch, then off. For example,
            // saved on with LAN off and no error gives "Paused - ...", drawn with the warning
            // brush.
            string text = active
                ? "Active - configured hosts-file rules were committed and verified."
                : !string.IsNullOrWhiteSpace(error)
                    ? "Not active - " + SafeDisplay(error, 320)
                    : savedOn && !lanOn
                        ? "Paused - saved on and will resume with LAN protection."
                        : mismatch
                            ? "Needs attention - saved preference and runtime enforcement do not agree."
                            : "Off - no Quarivio hosts-file block-list rules are being enforced.";

            DnsProtectionStatusText.Text = text;
            DnsProtectionStatusText.ToolTip = text;
            DnsProtectionStatusText.Foreground = ThemeBrush(active
                ? "DxSuccess"
                : !string.IsNullOrWhiteSpace(error) || mismatch
                    ? "DxDanger"
                    : savedOn ? "DxWarning" : "DxTextDim");
        }

        /// <summary>
        /// Follows the same sequence as the firewall handler, but drives the anomaly-monitoring
        /// runtime.
        /// </summary>
        private void MonitoringToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _monitoringTransitionInProgress)
                return;

            bool requested = MonitoringToggle.IsChecked.GetValueOrDefault();
            QuarivioSettings.SnapshotCurrent(out long settingsGeneration);

            _monitoringTransitionInProgress = true;
            _monitoringTransitionError = null;
            MonitoringToggle.IsEnabled = false;
            try
            {
                string runtimeError = ApplyMonitoringRuntime(requested);
                if (!string.IsNullOrWhiteSpace(runtimeError))
                {
                    bool saved = QuarivioSettings.Current.NetworkGraphAnomalyEnabled;
                    string rollbackError = ApplyMonitoringRuntime(saved);
                    HandleToggleFailure(MonitoringToggle, saved, "Background monitoring state unchanged", runtimeError, rollbackError);
                    return;
                }

                if (!QuarivioSettings.TryUpdateAndCommitIfGeneration(settingsGeneration,
                        settings => settings.NetworkGraphAnomalyEnabled = requested,
                        out string commitError))
                {
                    bool saved = QuarivioSettings.Current.NetworkGraphAnomalyEnabled;
                    string rollbackError = ApplyMonitoringRuntime(saved);
                    HandleToggleFailure(MonitoringToggle, saved, "Background monitoring state not saved", commitError, rollbackError);
                    return;
                }

                SetToggleWithoutHandler(MonitoringToggle, requested);
                SetToggleStatus(MonitoringToggle, requested
                    ? "Active - anomaly monitoring runtime started and the protected setting was verified."
                    : "Off - anomaly monitoring runtime stopped and the protected setting was verified.");
            }
            catch (Exception ex)
            {
                bool saved = QuarivioSettings.Current.NetworkGraphAnomalyEnabled;
                string rollbackError = ApplyMonitoringRuntime(saved);
                HandleToggleFailure(MonitoringToggle, saved, "Background monitoring state unchanged", ex.Message, rollbackError);
            }
            finally
            {
                _monitoringTransitionInProgress = false;
                MonitoringToggle.IsEnabled = true;
                SetToggleWithoutHandler(MonitoringToggle, QuarivioSettings.Current.NetworkGraphAnomalyEnabled);
                RefreshMonitoringToggleStatus();
                CompleteAuthoritativeToggleRefresh();
            }
        }

        // ---- Runtime transitions -------------------------------------------------
        // Each returns null on success, otherwise a user-facing error.

        private async Task<string> ApplyLanRuntimeAsync(bool requested)
        {
            // Returns null when the LAN runtime ends up in the requested state, and user-facing
            // text otherwise. Enabling also awaits StartAsync and checks IsRunning. Disabling
            // relies on EngineControl and then confirms IsRunning is false.
            LanProtection lan = QuarivioEngine.Lan;
            if (lan == null)
                return "The LAN protection component is unavailable.";

            try
            {
                EngineApplyResult applied = EngineControl.ApplyOne("LAN", requested);
                if (!applied.Succeeded)
                    return string.IsNullOrWhiteSpace(applied.Message) ? "The LAN protection runtime rejected the requested state." : applied.Message;

                if (requested)
                {
                    await lan.StartAsync();
                    if (!lan.IsRunning)
                        return "The LAN listener could not start. Another application may already be using the protected network port.";
                }

                bool matches = requested ? lan.IsRunning : !lan.IsRunning;
                if (matches)
                    return null;
                return requested
                    ? "The LAN runtime did not report an active listener after startup."
                    : "The LAN runtime did not stop completely.";
            }
            catch (Exception ex)
            {
                // After a failure while enabling, EngineControl is asked to turn LAN off again.
                // Errors from that attempt are ignored, and the original error is returned.
                if (requested)
                {
                    try
                    {
                        EngineControl.ApplyOne("LAN", false);
                    }
                    catch { }
                }
                return "LAN runtime transition failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The firewall counts as running only when IsEnabled and IsMonitoring are both true. For
        /// example, a request for true with IsEnabled true but IsMonitoring false returns "did not
        /// start".
        /// </summary>
        private static string ApplyFirewallRuntime(bool requested)
        {
            FirewallEngine firewall = QuarivioEngine.Firewall;
            if (firewall == null)
                return "The firewall component is unavailable.";

            EngineApplyResult applied = EngineControl.ApplyOne("Firewall", requested);
            if (!applied.Succeeded)
            {
                if (!string.IsNullOrWhiteSpace(applied.Message))
                    return applied.Message;
                return "The firewall runtime rejected the requested state.";
            }

            if ((firewall.IsEnabled && firewall.IsMonitoring) != requested)
            {
                if (!requested)
                    return "The firewall connection monitor did not stop.";
                return "The firewall connection monitor did not start.";
            }

            if (requested)
            {
                // Enabling also needs a health capture. Faulted or Unavailable fails the
                // transition, while other states, such as Degraded or Starting, are accepted.
                EngineHealthEntry health = ProtectionHealth.CaptureEngine("Firewall", "Firewall", true, true, true, ProtectionCapabilityKind.Preventive, null);
                if (health.State == EngineRuntimeState.Faulted || health.State == EngineRuntimeState.Unavailable)
                    return "Active firewall enforcement could not be verified. " + (health.Detail ?? "No health detail was provided.");
            }
            return null;
        }

        private static string ApplyMonitoringRuntime(bool requested)
        {
            NetworkMonitor monitor = QuarivioEngine.Network;
            if (monitor == null)
                return "The background network monitor is unavailable.";

            EngineApplyResult applied = EngineControl.ApplyOne("NetGraph", requested);
            if (!applied.Succeeded)
            {
                if (!string.IsNullOrWhiteSpace(applied.Message))
                    return applied.Message;
                return "The anomaly-monitoring engine rejected the requested state.";
            }

            // Running means all three are true: the monitor, the anomaly analyzer and its sweep
            // timer. Any single one that differs from the request fails the transition.
            if ((monitor.IsRunning && NetworkGraphAnomaly.IsRunning && NetworkGraphAnomaly.SweepTimerActive) != requested)
            {
                if (!requested)
                    return "The TCP collector or local relationship analyzer did not stop.";
                return "The TCP collector or local relationship analyzer did not start.";
            }
            return null;
        }

        private void ReconcileMonitoringRuntimeFromSettings()
        {
            // Called during load to drive the monitoring runtime to the saved setting. A failure
            // is logged and kept as the toggle's status text.
            string error = ApplyMonitoringRuntime(QuarivioSettings.Current.NetworkGraphAnomalyEnabled);
            if (string.IsNullOrWhiteSpace(error))
                return;

            try
            {
                EventLogger.Instance.Warning("Network", error);
            }
            catch { }
            _monitoringTransitionError = "Unavailable - " + SafeDisplay(error, 320);
            SetToggleStatus(MonitoringToggle, _monitoringTransitionError);
        }

        /// <summary>
        /// First it resets the checkbox to the saved state and builds the detail text. The status
        /// is stored only for LAN, firewall or monitoring toggles. Then it logs the full detail and
        /// shows a modal dialog. For example, with runtime error "X" and rollback error "Y", the
        /// detail is "X Runtime restoration also needs attention: Y".
        /// </summary>
        private void HandleToggleFailure(CheckBox toggle, bool savedState, string title, string transitionError, string rollbackError)
        {
            SetToggleWithoutHandler(toggle, savedState);

            string detail = string.IsNullOrWhiteSpace(transitionError) ? "The requested state could not be verified." : transitionError;
            if (!string.IsNullOrWhiteSpace(rollbackError))
                detail = detail + " Runtime restoration also needs attention: " + rollbackError;

            // The status is cut to 420 characters and the dialog text to 700, while the log line
            // receives the full detail.
            string status = "Not changed - " + SafeDisplay(detail, 420);
            if (toggle == LanToggle)
                _lanTransitionError = status;
            else if (toggle == FirewallRulesToggle)
                _firewallTransitionError = status;
            else if (toggle == MonitoringToggle)
                _monitoringTransitionError = status;

            SetToggleStatus(toggle, status);
            try
            {
                EventLogger.Instance.Warning("Network", title + ": " + detail);
            }
            catch { }

            MessageBox.Show(
                "The requested change was not applied.\n\n" + SafeDisplay(detail, 700) + "\n\nThe control now shows the last saved setting.",
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
        }

        private void SetToggleWithoutHandler(CheckBox toggle, bool enabled)
        {
            // A null toggle is ignored. Otherwise IsChecked is set with handler suppression, and
            // the previous _isLoading value is then restored.
            if (toggle == null)
                return;

            bool wasLoading = _isLoading;
            try
            {
                _isLoading = true;
                toggle.IsChecked = enabled;
            }
            finally
            {
                _isLoading = wasLoading;
            }
        }

        private static void SetToggleStatus(CheckBox toggle, string text)
        {
            if (toggle == null)
                return;

            // Empty text becomes "Status unavailable.". The status goes both to the tooltip and to
            // the UI Automation help text, so assistive technology gets the same text.
            string status = string.IsNullOrWhiteSpace(text) ? "Status unavailable." : text;
            toggle.ToolTip = status;
            AutomationProperties.SetHelpText(toggle, status);
        }

        private void RefreshFirewallToggleStatus()
        {
            if (FirewallRulesToggle == null)
                return;

            // A stored transition error wins over the live check, so a failed change stays
            // visible.
            if (!string.IsNullOrWhiteSpace(_firewallTransitionError))
            {
                SetToggleStatus(FirewallRulesToggle, _firewallTransitionError);
                return;
            }

            // The saved value is read on the UI thread before the background work. The
            // continuation judges the result against the setting as it was at call time.
            bool requested = QuarivioSettings.Current.FirewallEnabled;
            SetToggleStatus(FirewallRulesToggle, "Checking firewall enforcement...");

            // Runtime flags and the health capture are read off the UI thread. Health is captured
            // only when the firewall is saved on, and is null otherwise.
            Task.Run(() =>
            {
                FirewallEngine firewall = QuarivioEngine.Firewall;
                bool runtimeActive = firewall != null && firewall.IsEnabled && firewall.IsMonitoring;
                EngineHealthEntry health = requested
                    ? ProtectionHealth.CaptureEngine("Firewall", "Firewall", true, true, true, ProtectionCapabilityKind.Preventive, null)
                    : null;
                return new FirewallStatusSnapshot { RuntimeActive = runtimeActive, Health = health };
            }).ContinueWith(t =>
            {
                if (t.IsFaulted || FirewallRulesToggle == null)
                    return;

                // Checked again because a transition may have failed while the background check
                // ran. Its error then replaces the computed result.
                if (!string.IsNullOrWhiteSpace(_firewallTransitionError))
                {
                    SetToggleStatus(FirewallRulesToggle, _firewallTransitionError);
                    return;
                }

                FirewallStatusSnapshot snapshot = t.Result;
                // When the saved setting is off, only the runtime flag matters: an active monitor
                // is flagged, and an inactive one agrees.
                if (!requested)
                {
                    SetToggleStatus(FirewallRulesToggle, snapshot.RuntimeActive
                        ? "Attention required - the runtime monitor is active while the saved setting is off."
                        : "Off - the saved setting and runtime agree.");
                    return;
                }

                string state;
                // Health is non-null here because it was captured when requested was true. Each
                // runtime state maps to a short prefix that is followed by the health detail.
                switch (snapshot.Health.State)
                {
                    case EngineRuntimeState.Healthy:
                        state = "Active - verified enforcement";
                        break;
                    case EngineRuntimeState.Degraded:
                        state = "Reduced coverage";
                        break;
                    case EngineRuntimeState.Starting:
                    case EngineRuntimeState.Configured:
                        state = "Verification pending";
                        break;
                    case EngineRuntimeState.NotIncluded:
                        state = "Not included in this plan";
                        break;
                    default:
                        state = "Unavailable";
                        break;
                }
                SetToggleStatus(FirewallRulesToggle, state + " - " + (snapshot.Health.Detail ?? "No health detail was provided."));
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void RefreshMonitoringToggleStatus()
        {
            NetworkMonitor monitor = QuarivioEngine.Network;
            if (MonitoringToggle == null || monitor == null)
                return;

            bool savedOn = QuarivioSettings.Current.NetworkGraphAnomalyEnabled;
            // Uses the same three-part running test as ApplyMonitoringRuntime, so the status and
            // the transition check agree.
            bool runtimeOn = monitor.IsRunning && NetworkGraphAnomaly.IsRunning && NetworkGraphAnomaly.SweepTimerActive;

            if (!string.IsNullOrWhiteSpace(_monitoringTransitionError))
            {
                SetToggleStatus(MonitoringToggle, _monitoringTransitionError);
                return;
            }

            // Four outcomes: both on, both off, saved on but runtime off (Unavailable), or runtime
            // on but saved off (Attention required).
            SetToggleStatus(MonitoringToggle, savedOn == runtimeOn
                ? (runtimeOn
                    ? "Active - saved anomaly-monitoring setting and runtime agree."
                    : "Off - saved anomaly-monitoring setting and runtime agree.")
                : (savedOn
                    ? "Unavailable - anomaly monitoring is configured on, but its runtime is not active."
                    : "Attention required - anomaly-monitoring runtime is active although the saved setting is off."));
        }

        private void UpdateStatusIndicator(string explicitError = null)
        {
            // Without an explicit error, a stored LAN transition error is used, so a failure shown
            // earlier survives later refreshes.
            if (string.IsNullOrWhiteSpace(explicitError))
                explicitError = _lanTransitionError;

            bool savedOn = QuarivioSettings.Current.LanProtectionEnabled;
            bool running = QuarivioEngine.Lan != null && QuarivioEngine.Lan.IsRunning;

            string label;
            string brushKey;
            // Precedence is error, then saved on and running, then saved on only, then running
            // only, then neither. For example, saved off while the listener runs gives "State
            // mismatch" with the warning brush.
            if (!string.IsNullOrWhiteSpace(explicitError))
            {
                label = "Unavailable";
                brushKey = "DxDanger";
            }
            else if (savedOn && running)
            {
                label = "Active";
                brushKey = "DxSuccess";
            }
            else if (savedOn)
            {
                label = "Unavailable";
                brushKey = "DxDanger";
            }
            else if (running)
            {
                label = "State mismatch";
                brushKey = "DxWarning";
            }
            else
            {
                label = "Inactive";
                brushKey = "DxTextDim";
            }

            StatusIndicator.Fill = ThemeBrush(brushKey);
            StatusLabel.Text = label;
            StatusLabel.Foreground = ThemeBrush(brushKey);

            // An error and "saved on but not running" both produce the "Unavailable" label. The
            // explicit error is checked first, so the tooltip tells them apart.
            string tooltip = !string.IsNullOrWhiteSpace(explicitError)
                ? explicitError
                : label == "Active"
                    ? "LAN protection runtime is active and agrees with the saved setting."
                    : label == "Inactive"
                        ? "LAN protection is off and agrees with the saved setting."
                        : label == "Unavailable"
                            ? "LAN protection is configured on, but its runtime listener is not active."
                            : "LAN protection runtime does not agree with the saved setting.";
            StatusLabel.ToolTip = tooltip;
            SetToggleStatus(LanToggle, tooltip);
        }

        private void RefreshDeviceStats()
        {
            Guarded("Device stats", () =>
            {
                if (QuarivioEngine.Lan == null)
                    return;

                // Counts come from a copy of the device list. Null entries and statuses other than
                // Protected or Unprotected are included only in the total.
                List<NetworkDevice> devices = QuarivioEngine.Lan.Devices.ToList();
                int total = devices.Count;
                int protectedCount = devices.Count(d => d != null && d.Status == DeviceProtectionStatus.Protected);
                int unprotectedCount = devices.Count(d => d != null && d.Status == DeviceProtectionStatus.Unprotected);

                if (TotalDevicesText != null)
                    TotalDevicesText.Text = total.ToString();
                if (ProtectedCountText != null)
                    ProtectedCountText.Text = protectedCount.ToString();
                if (UnprotectedCountText != null)
                    UnprotectedCountText.Text = unprotectedCount.ToString();
            });
            // The fleet panel is refreshed alongside the device counts. It runs outside Guarded
            // because RefreshFleet handles its own exceptions.
            RefreshFleet();
        }

        private void RefreshFleet()
        {
            try
            {
                FleetDiscovery discovery = QuarivioEngine.FleetDiscovery;
                FleetIdentity identity = QuarivioEngine.FleetIdentity;
                // The fingerprint updates only when an identity exists. A null fingerprint shows
                // as "-".
                if (identity != null)
                    FleetSelfFingerprint.Text = identity.Fingerprint ?? "-";

                if (discovery == null)
                {
                    FleetPeerList.ItemsSource = null;
                    FleetHasText.Text = "-";
                    FleetUnprotectedText.Text = "-";
                    if (FleetSweepStatus != null)
                        FleetSweepStatus.Text = "Nearby device discovery is unavailable.";
                    return;
                }

                // Excludes this device and remote-only peers, so the counts and the list cover
                // only local peers.
                List<FleetPeer> peers = discovery.GetPeers()
                    .Where(p => p.Status != FleetPeerStatus.Self && !p.IsRemoteOnly)
                    .ToList();

                FleetHasText.Text = peers.Count(p => p.Status == FleetPeerStatus.HasQuarivio).ToString();
                FleetUnprotectedText.Text = peers.Count(p => p.Status == FleetPeerStatus.NotProtected).ToString();
                FleetPeerList.ItemsSource = peers
                    .OrderBy(p => p.Status)
                    .ThenBy(p => p.IpAddress?.ToString())
                    .Select(BuildFleetPeerRow)
                    .ToList();

                // The sweep text is cleared only when no sweep is running, so FleetSweep_Click's
                // progress and result messages are not wiped.
                if (!_fleetSweepInProgress && FleetSweepStatus != null)
                    FleetSweepStatus.Text = string.Empty;
            }
            catch (Exception ex)
            {
                // On failure, the list and counts are blanked and the reason is shown, cut to 240
                // characters.
                FleetPeerList.ItemsSource = null;
                FleetHasText.Text = "-";
                FleetUnprotectedText.Text = "-";
                if (FleetSweepStatus != null)
                    FleetSweepStatus.Text = "Device discovery results are unavailable - " + SafeDisplay(ex.Message, 240);
            }
        }

        private FleetPeerRow BuildFleetPeerRow(FleetPeer peer)
        {
            var row = new FleetPeerRow { DeviceId = peer.DeviceId };

            string displayName;
            // A named peer shows as "name (ip)", with "?" when the IP is missing. An unnamed peer
            // falls back to its IP, then to its device id. The result is limited to 512
            // characters.
            if (!string.IsNullOrEmpty(peer.DeviceName))
                displayName = peer.DeviceName + " (" + (peer.IpAddress?.ToString() ?? "?") + ")";
            else
                displayName = peer.IpAddress?.ToString() ?? peer.DeviceId;
            row.DisplayName = SafeDisplay(displayName, 512);

            // For example, fingerprint "ab12", MAC present and 3 active engines give "ab12   MAC
            // ...   3 engines". An engine count of zero or less adds nothing.
            row.Subtitle = (peer.Fingerprint ?? "-")
                + (peer.MacAddress != null ? "   MAC " + peer.MacAddress : string.Empty)
                + (peer.ProtectionEnginesActive > 0 ? "   " + peer.ProtectionEnginesActive + " engines" : string.Empty);

            switch (peer.Status)
            {
                case FleetPeerStatus.HasQuarivio:
                    row.StatusBrush = ThemeBrush("DxSuccess");
                    row.BadgeText = "QUARIVIO DETECTED";
                    row.BadgeForeground = ThemeBrush("DxSuccess");
                    row.BadgeBackground = ThemeBrush("DxPillSuccessBg");
                    break;
                case FleetPeerStatus.NotProtected:
                    row.StatusBrush = ThemeBrush("DxWarning");
                    row.BadgeText = "NO RECENT SIGNAL";
                    row.BadgeForeground = ThemeBrush("DxWarning");
                    row.BadgeBackground = ThemeBrush("DxPillWarningBg");
                    break;
                case FleetPeerStatus.Unreachable:
                    row.StatusBrush = ThemeBrush("DxWarning");
                    row.BadgeText = "UNREACHABLE";
                    row.BadgeForeground = ThemeBrush("DxWarning");
                    row.BadgeBackground = ThemeBrush("DxPillWarningBg");
                    break;
                default:
                    row.StatusBrush = ThemeBrush("DxTextDim");
                    // Statuses without their own case show their enum name in upper case, with
                    // dimmed colours.
                    row.BadgeText = peer.Status.ToString().ToUpperInvariant();
                    row.BadgeForeground = ThemeBrush("DxTextDim");
                    row.BadgeBackground = ThemeBrush("DxBgHover");
                    break;
            }
            return row;
        }

        private async void FleetSweep_Click(object sender, RoutedEventArgs e)
        {
            // The flag blocks a second sweep until the finally block has run.
            if (_fleetSweepInProgress)
                return;

            _fleetSweepInProgress = true;
            FleetSweepButton.IsEnabled = false;
            FleetSweepButton.Content = "Sweeping...";
            FleetSweepStatus.Text = "Checking nearby Quarivio signals...";
            try
            {
                FleetDiscovery discovery = QuarivioEngine.FleetDiscovery;
                if (discovery == null)
                    throw new InvalidOperationException("Nearby device discovery is unavailable.");
                // Discovery is started on demand. If it still reports not running, the sweep fails
                // with a message.
                if (!discovery.IsRunning)
                    discovery.Start();
                if (!discovery.IsRunning)
                    throw new InvalidOperationException("Nearby device discovery could not start.");

                await discovery.SweepNowAsync();
                // RefreshFleet runs while the flag is still set, so it keeps the status text. The
                // completion time, in local HH:mm:ss, is written afterwards.
                RefreshFleet();
                FleetSweepStatus.Text = "Sweep completed at " + DateTime.Now.ToString("HH:mm:ss") + ".";
            }
            catch (Exception ex)
            {
                FleetSweepStatus.Text = "Sweep failed - " + SafeDisplay(ex.Message, 320);
            }
            finally
            {
                _fleetSweepInProgress = false;
                FleetSweepButton.Content = "Sweep";
                FleetSweepButton.IsEnabled = true;
            }
        }

        private Brush ThemeBrush(string key)
        {
            try
            {
                // Looks the key up through the element's resource chain. A missing key, a
                // non-brush value or an exception falls back to gray.
                if (TryFindResource(key) is Brush brush)
                    return brush;
            }
            catch { }
            return Brushes.Gray;
        }

        private static string SafeDisplay(string value, int max)
        {
            // Null becomes empty text, CR and LF become spaces, and the ends are trimmed. Longer
            // text keeps max - 3 characters plus "...". For example, max 10 on "abcdefghijkl"
            // gives "abcdefg...". When max is below 3, only "..." is returned.
            string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length > max)
                return text.Substring(0, Math.Max(0, max - 3)) + "...";
            return text;
        }

        /// <summary>
        /// Carries the background firewall check to the UI continuation. Health stays null when the
        /// saved setting is off.
        /// </summary>
        private sealed class FirewallStatusSnapshot
        {
            public bool RuntimeActive;
            public EngineHealthEntry Health;
        }
    }
}
