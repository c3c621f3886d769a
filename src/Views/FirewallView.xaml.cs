/*
 * Drives the firewall page: status tiles, the blocked-address and managed-rule lists, recent block
 * events and live traffic figures. It also lets the user turn the firewall on or off, block and
 * unblock addresses, pick an export label and export a JSON snapshot. On Loaded it reads the saved
 * settings and subscribes to engine and settings events. Their handlers queue work on the
 * dispatcher, which clears and refills the three observable collections bound in the constructor;
 * Unloaded detaches them again. Changes that touch both the runtime and the saved setting follow
 * one order: apply the runtime first, commit the setting only if its generation is unchanged, and
 * on failure push the runtime back to the saved intent.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net;
using System.Net.NetworkInformation;
using Quarivio.Core;
using Quarivio.Models;

namespace Quarivio.Views
{
    public partial class FirewallView : UserControl
    {
        /// <summary>
        /// Non-null only while running: StopTrafficTimer sets it back to null, and
        /// StartTrafficTimerIfVisible treats null as "not running".
        /// </summary>
        private DispatcherTimer _trafficTimer;
        /// <summary>
        /// Created on first use by SetBlockStatus and restarted on every message, so the newest
        /// status message always gets the full five seconds.
        /// </summary>
        private DispatcherTimer _statusClearTimer;
        /// <summary>
        /// True while code itself sets FirewallToggle.IsChecked, so OnToggle_Changed returns early
        /// instead of treating the change as a user click.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// The three handlers are kept in fields so OnUnloaded can remove the same delegate
        /// instances that OnLoaded added; a freshly built lambda would not match and would stay
        /// attached.
        /// </summary>
        private EventHandler _onBlocksChanged;
        private EventHandler _onPortScan;
        private NotifyCollectionChangedEventHandler _onRulesChanged;

        /// <summary>
        /// Bound once in the constructor; every refresh clears and refills these collections rather
        /// than replacing them, so the list bindings stay valid.
        /// </summary>
        private readonly ObservableCollection<BlockedRow> _blocked = new ObservableCollection<BlockedRow>();
        private readonly ObservableCollection<BlockEventRow> _recentBlocksUi = new ObservableCollection<BlockEventRow>();
        private readonly ObservableCollection<WinFwRuleRow> _winFwUi = new ObservableCollection<WinFwRuleRow>();

        /// <summary>
        /// After OnLoaded this is one of Home, Public or Domain. It selects the highlighted profile
        /// button and is written as "profile" in the export.
        /// </summary>
        private string _profile = "Home";
        /// <summary>
        /// Either "blocked" or "winfw"; it survives an unload, so the next Loaded reopens the last
        /// tab.
        /// </summary>
        private string _activeTab = "blocked";

        public FirewallView()
        {
            try
            {
                // A failure here is logged and then rethrown, so a broken layout still fails
                // construction instead of leaving a half-built control.
                InitializeComponent();
                BlockedIpsList.ItemsSource = _blocked;
                RecentBlocksList.ItemsSource = _recentBlocksUi;
                WinFwList.ItemsSource = _winFwUi;
            }
            catch (Exception ex) { Log("ctor: " + ex.Message); throw; }

            // Subscriptions happen in Loaded rather than here because a control can load and
            // unload more than once; each OnLoaded is paired with an OnUnloaded that detaches.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibleChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Held true for the whole load so that syncing the toggle cannot fire a user-style
                // toggle change; the finally block clears it even when a step throws.
                _suppress = true;
                // Only exact, case-sensitive matches are kept. For example, a stored " public "
                // trims to "public", matches none of the three names and becomes Home.
                _profile = (Core.QuarivioSettings.Current?.FirewallProfile ?? "Home").Trim();
                if (_profile != "Home" && _profile != "Public" && _profile != "Domain") _profile = "Home";
                ApplyProfileButtons();
                SyncFirewallUiFromAuthoritativeState();

                RefreshAll();
                SwitchTab(_activeTab);

                if (QuarivioEngine.Network != null)
                    QuarivioEngine.Network.TrafficUpdated += OnTrafficUpdated;

                if (QuarivioEngine.Firewall != null)
                {
                    // Each engine handler hops onto the dispatcher with BeginInvoke, so the
                    // collections and controls are touched only on the UI thread, whichever thread
                    // raises the event.
                    _onBlocksChanged = (s, e2) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            RefreshRecentBlocks();
                            RefreshKpiTiles();
                        }));
                    };
                    _onPortScan = (s, e2) => Dispatcher.BeginInvoke(new Action(() => RefreshKpiTiles()));
                    // A rule change affects both rule-based lists and the rule-count tile, so all
                    // three refresh together.
                    _onRulesChanged = (s, e2) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            RefreshBlocked();
                            RefreshWinFw();
                            RefreshKpiTiles();
                        }));
                    };
                    QuarivioEngine.Firewall.RecentBlocksChanged += _onBlocksChanged;
                    QuarivioEngine.Firewall.PortScanDetected += _onPortScan;
                    QuarivioEngine.Firewall.Rules.CollectionChanged += _onRulesChanged;
                }
                // Removing before adding means a repeated Loaded cannot attach a second copy of
                // the same handler.
                Core.QuarivioSettings.Changed -= OnAuthoritativeSettingsChanged;
                Core.QuarivioSettings.Changed += OnAuthoritativeSettingsChanged;
                Core.ProtectionHealth.Changed -= OnProtectionHealthChanged;
                Core.ProtectionHealth.Changed += OnProtectionHealthChanged;

                // The timer starts only when the page is visible; RefreshTraffic fills the figures
                // at once instead of waiting for the first one-second tick.
                StartTrafficTimerIfVisible();
                RefreshTraffic();
            }
            catch (Exception ex) { Log("Loaded: " + ex.Message); }
            finally { _suppress = false; }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Reverses OnLoaded. Each detach sits in its own try, so one failure cannot leave the
            // others attached. The status timer is dropped so the next SetBlockStatus builds a
            // fresh one.
            StopTrafficTimer();
            try { Core.QuarivioSettings.Changed -= OnAuthoritativeSettingsChanged; } catch { }
            try { Core.ProtectionHealth.Changed -= OnProtectionHealthChanged; } catch { }
            try { _statusClearTimer?.Stop(); } catch { }
            _statusClearTimer = null;
            try
            {
                if (QuarivioEngine.Network != null)
                    QuarivioEngine.Network.TrafficUpdated -= OnTrafficUpdated;
                if (QuarivioEngine.Firewall != null)
                {
                    if (_onBlocksChanged != null) QuarivioEngine.Firewall.RecentBlocksChanged -= _onBlocksChanged;
                    if (_onPortScan != null) QuarivioEngine.Firewall.PortScanDetected -= _onPortScan;
                    if (_onRulesChanged != null) QuarivioEngine.Firewall.Rules.CollectionChanged -= _onRulesChanged;
                }
            }
            catch { }
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Polling stops while the page is hidden; the TrafficUpdated subscription stays until
            // Unloaded.
            if (IsVisible) { StartTrafficTimerIfVisible(); }
            else { StopTrafficTimer(); }
        }

        private void StartTrafficTimerIfVisible()
        {
            if (!IsVisible) return;
            // Loaded and IsVisibleChanged can both call this method; the null check prevents a
            // second timer from ticking alongside the first.
            if (_trafficTimer != null) return;
            _trafficTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _trafficTimer.Tick += (s, _) => { RefreshTraffic(); RefreshKpiTiles(); };
            _trafficTimer.Start();
        }

        private void StopTrafficTimer()
        {
            try { _trafficTimer?.Stop(); } catch { }
            _trafficTimer = null;
        }

        private void RefreshAll()
        {
            // The lists refresh first because UpdateRulesSubtitle, called at the end of each list
            // refresh, counts the freshly filled collections.
            RefreshBlocked();
            RefreshRecentBlocks();
            RefreshWinFw();
            RefreshKpiTiles();
        }

        private void RefreshKpiTiles()
        {
            try
            {
                var f = QuarivioEngine.Firewall;
                // The saved setting (the intent) and the engine's live flags (the runtime) are
                // read separately so a mismatch between them can be shown.
                var configuredOn = Core.QuarivioSettings.Current?.FirewallEnabled ?? false;
                var runtimeOn = f != null && f.IsEnabled && f.IsMonitoring;
                var runtimeWithoutIntent = runtimeOn && !configuredOn;
                // Health for the firewall engine comes from ProtectionHealth, which is given the
                // saved intent, not the runtime flags.
                var firewallHealth = Core.ProtectionHealth.CaptureEngine("Firewall", "Firewall", configuredOn, recommended: true,
                    critical: true, capabilityKind: Core.ProtectionCapabilityKind.Preventive);
                // If the runtime is on while the setting is off, the state is forced to Faulted.
                // No case below handles Faulted, so it lands in default and shows "Needs
                // attention" in the danger colour.
                var firewallState = runtimeWithoutIntent ? Core.EngineRuntimeState.Faulted : firewallHealth.State;
                switch (firewallState)
                {
                    case Core.EngineRuntimeState.Healthy:
                        HeroStatusText.Text = "Active";
                        HeroStatusText.Foreground = (Brush)FindResource("DxSuccessSoft");
                        break;
                    case Core.EngineRuntimeState.Degraded:
                        HeroStatusText.Text = "Reduced coverage";
                        HeroStatusText.Foreground = (Brush)FindResource("DxWarningSoft");
                        break;
                    case Core.EngineRuntimeState.Starting:
                        HeroStatusText.Text = "Verifying";
                        HeroStatusText.Foreground = (Brush)FindResource("DxAccent");
                        break;
                    case Core.EngineRuntimeState.Off:
                        HeroStatusText.Text = "Disabled";
                        HeroStatusText.Foreground = (Brush)FindResource("DxText");
                        break;
                    case Core.EngineRuntimeState.NotIncluded:
                        HeroStatusText.Text = "Not included";
                        HeroStatusText.Foreground = (Brush)FindResource("DxTextDim");
                        break;
                    case Core.EngineRuntimeState.Unavailable:
                        HeroStatusText.Text = "Unavailable";
                        HeroStatusText.Foreground = (Brush)FindResource("DxDanger");
                        break;
                    default:
                        HeroStatusText.Text = "Needs attention";
                        HeroStatusText.Foreground = (Brush)FindResource("DxDanger");
                        break;
                }
                // Bounded to at most 420 characters with line breaks flattened; the tooltip
                // repeats the same bounded text.
                HeroStatusCaption.Text = BoundedStatus(runtimeWithoutIntent ? "The runtime monitor is active while the protected setting is off." : firewallHealth.Detail);
                HeroStatusCaption.ToolTip = HeroStatusCaption.Text;

                // A rule count is shown only when the inventory is loaded and healthy. Before
                // loading the tile reads "Checking Windows rule inventory"; after a failed load
                // the engine's error text goes into the tooltip.
                if (f == null || !f.RuleInventoryLoaded || !f.RuleInventoryHealthy)
                {
                    HeroRulesNumber.Text = "-";
                    HeroRulesCaption.Text = f == null
                        ? "Rule inventory unavailable"
                        : (!f.RuleInventoryLoaded ? "Checking Windows rule inventory" : "Rule inventory unavailable");
                    HeroRulesCaption.ToolTip = f?.RuleInventoryError;
                }
                else
                {
                    var rules = f.Rules.Count;
                    HeroRulesNumber.Text = rules.ToString();
                    HeroRulesCaption.Text = rules == 1
                        ? "1 verified Quarivio-managed rule"
                        : rules + " verified Quarivio-managed rules";
                    HeroRulesCaption.ToolTip = null;
                }

                // Counts only events whose local date is today. An event stamped 23:59 yesterday
                // is not counted, even if it happened one minute ago.
                int today = 0;
                if (f != null)
                {
                    var td = DateTime.Now.Date;
                    today = f.RecentBlocks.Count(b => b.TimeLocal.Date == td);
                }
                HeroBlocksNumber.Text = today.ToString();
                // For example: 0 gives "none today", 1 gives "1 event today", 4 gives "4 events
                // today".
                HeroBlocksCaption.Text = today == 1 ? "1 event today" : (today == 0 ? "none today" : today + " events today");

                bool elevated = f?.IsElevated ?? false;
                // The elevation warning appears only while the runtime is actually monitoring;
                // with the firewall off, missing elevation is not flagged.
                ElevationWarning.Visibility = (runtimeOn && !elevated) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { Log("kpi: " + ex.Message); }
        }

        // ---------- handlers ----------

        private void OnToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Programmatic changes made under _suppress are ignored here; only real user clicks go
            // on to change the runtime and the setting.
            if (_suppress) return;
            // runtimeChanged is set just before the runtime is touched, so the catch block knows
            // whether it must restore. originalRuntime is captured before any change.
            bool runtimeChanged = false;
            bool originalRuntime = false;
            try
            {
                // The generation captured here is passed to the later commit, which saves only if
                // no other writer has changed the settings since this point.
                var snapshot = Core.QuarivioSettings.SnapshotCurrent(out long original);
                bool wantOn = FirewallToggle.IsChecked == true;
                var fw = QuarivioEngine.Firewall;
                // With no engine, nothing is changed and the toggle is reset to the saved value,
                // because IsChecked has already flipped.
                if (fw == null)
                {
                    SyncFirewallUiFromAuthoritativeState();
                    MessageBox.Show(
                        "The firewall engine is unavailable, so this setting was not changed. Restart Quarivio and review the firewall status before trying again.",
                        "Firewall engine unavailable",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                originalRuntime = fw.IsEnabled;
                // Only turning the firewall off asks for confirmation. On Cancel the toggle is
                // resynced, since the click has already changed IsChecked.
                if (!wantOn)
                {
                    var confirm = MessageBox.Show(
                        "Disable the firewall safety net?\n\nWindows Firewall rules Quarivio added stay in place, but new rule pushes pause until you turn it back on.",
                        "Quarivio Firewall",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Question);
                    if (confirm != MessageBoxResult.OK)
                    {
                        SyncFirewallUiFromAuthoritativeState();
                        return;
                    }
                }

                // Set before ApplyOne, so an exception thrown from inside ApplyOne still triggers
                // the restore in the catch block.
                runtimeChanged = true;
                // The runtime moves first and the setting second; if the runtime refuses, nothing
                // is saved.
                var runtime = EngineControl.ApplyOne("Firewall", wantOn);
                if (!runtime.Succeeded)
                {
                    // The dialog mentions the restore only when the restore itself failed.
                    var restore = RestoreFirewallRuntimeToAuthoritative(originalRuntime);
                    SyncFirewallUiFromAuthoritativeState();
                    MessageBox.Show(
                        "The firewall runtime could not confirm this change, so no setting was saved.\n\nReason: " + OneLine(runtime.Message) + (restore.Succeeded ? "" : "\n\nThe saved firewall state could not be confirmed: " + OneLine(restore.Message)),
                        "Firewall change unavailable",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The commit succeeds only if the generation still equals the one captured at the
                // start. On failure the runtime is pushed back to match whatever is saved.
                if (!Core.QuarivioSettings.TryUpdateAndCommitIfGeneration(
                    original,
                    c => c.FirewallEnabled = wantOn,
                    out string commitError))
                {
                    var restore = RestoreFirewallRuntimeToAuthoritative(originalRuntime);
                    SyncFirewallUiFromAuthoritativeState();
                    MessageBox.Show(
                        "The firewall runtime changed, but Quarivio could not save the setting. "
                        + (restore.Succeeded ? "The running firewall was returned to the saved configuration." : "The saved firewall state could not be confirmed; review the status shown on this page.")
                        + (string.IsNullOrWhiteSpace(commitError) ? "" : "\n\nReason: " + OneLine(commitError)),
                        "Firewall change was not saved",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // On success the toggle and tiles are reread from the saved settings, so the UI
                // shows the committed value rather than the click.
                SyncFirewallUiFromAuthoritativeState();
            }
            catch (Exception ex)
            {
                EngineApplyResult restore = null;
                // Restore runs only if the runtime may already have moved; an exception before
                // that point needs only the UI resync.
                if (runtimeChanged)
                    restore = RestoreFirewallRuntimeToAuthoritative(originalRuntime);
                SyncFirewallUiFromAuthoritativeState();
                Log("toggle: " + ex.Message);
                // Showing the dialog is wrapped so a failure to display it cannot escape the catch
                // block.
                try
                {
                    MessageBox.Show(
                        "The firewall change could not be completed. The current firewall status has been reloaded."
                        + ((restore != null && !restore.Succeeded) ? "\n\nThe saved firewall state could not be confirmed: " + OneLine(restore.Message) : ""),
                        "Firewall change incomplete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch { }
            }
        }

        private void OnAuthoritativeSettingsChanged(object sender, EventArgs e)
        {
            // Both the settings event and the health event funnel into the same queued toggle
            // resync.
            QueueAuthoritativeToggleRefresh();
        }

        private void OnProtectionHealthChanged(object sender, EventArgs e)
        {
            QueueAuthoritativeToggleRefresh();
        }

        private void QueueAuthoritativeToggleRefresh()
        {
            try
            {
                // Queued at DataBind priority. The IsLoaded check skips the work if the page was
                // unloaded before the callback ran.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsLoaded) return;
                    SyncFirewallUiFromAuthoritativeState();
                }), DispatcherPriority.DataBind);
            }
            catch { }
        }

        private void SyncFirewallUiFromAuthoritativeState()
        {
            var fw = QuarivioEngine.Firewall;
            long generation;
            // The toggle mirrors the saved intent, not the engine's runtime flags; a mismatch
            // between the two appears in the tiles instead.
            bool configuredOn = Core.QuarivioSettings.SnapshotCurrent(out generation).FirewallEnabled;
            // The previous _suppress value is saved and restored rather than set to false, so a
            // call made during OnLoaded, where it is already true, does not clear it early.
            bool wasSuppressed = _suppress;
            _suppress = true;
            try
            {
                FirewallToggle.IsChecked = configuredOn;
                // Without an engine the toggle is disabled, so a user cannot start a change that
                // OnToggle_Changed would reject anyway.
                FirewallToggle.IsEnabled = fw != null;
                FirewallToggle.ToolTip = fw == null
                    ? "The firewall engine is unavailable. Restart Quarivio to retry initialization."
                    : "Turn Quarivio firewall monitoring on or off.";
            }
            finally { _suppress = wasSuppressed; }
            RefreshKpiTiles();
        }

        // Profile export label is saved only; no netsh / Set-NetFirewallProfile / Set-NetFirewallRule invoked from this view.
        private void OnProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The profile name comes from the clicked button's Tag; a button without a Tag
                // does nothing.
                var tag = (sender as Button)?.Tag as string;
                if (string.IsNullOrEmpty(tag)) return;
                var snapshot = Core.QuarivioSettings.SnapshotCurrent(out long original);
                // Success needs both a generation-checked commit and a readback that matches the
                // tag exactly. Otherwise _profile reverts to the stored value, then to the
                // snapshot value, then to Home.
                if (!Core.QuarivioSettings.TryUpdateAndCommitIfGeneration(
                    original,
                    settings => settings.FirewallProfile = tag,
                    out string commitError)
                    || !string.Equals(Core.QuarivioSettings.Current.FirewallProfile, tag, StringComparison.Ordinal))
                {
                    _profile = Core.QuarivioSettings.Current.FirewallProfile ?? snapshot.FirewallProfile ?? "Home";
                    ApplyProfileButtons();
                    // A null commitError becomes OneLine's default "No runtime detail was
                    // provided." text.
                    SetBlockStatus("Export label was not saved: " + OneLine(commitError), false);
                    return;
                }

                _profile = tag;
                ApplyProfileButtons();
                RefreshKpiTiles();
                SetBlockStatus("Export context label saved. Windows Firewall profile settings were not changed.", true);
            }
            catch (Exception ex) { Log("profile: " + ex.Message); }
        }

        private void ApplyProfileButtons()
        {
            // Exactly one button is highlighted when _profile holds a known name; none is
            // highlighted for any other value.
            HighlightProfileButton(ProfileHomeBtn, _profile == "Home");
            HighlightProfileButton(ProfilePublicBtn, _profile == "Public");
            HighlightProfileButton(ProfileDomainBtn, _profile == "Domain");
        }

        private void HighlightProfileButton(Button btn, bool active)
        {
            try
            {
                // FindResource throws when a brush key is missing; the catch leaves the button's
                // look unchanged instead of failing the caller.
                if (btn == null) return;
                btn.Foreground = active ? (Brush)FindResource("DxAccent") : (Brush)FindResource("DxTextDim");
                btn.FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
            }
            catch { }
        }

        private void OnTab_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var tag = (sender as Button)?.Tag as string;
                if (string.IsNullOrEmpty(tag)) return;
                // Any non-empty Tag is passed through; SwitchTab decides which pane it shows.
                SwitchTab(tag);
            }
            catch (Exception ex) { Log("tab: " + ex.Message); }
        }

        private void SwitchTab(string tab)
        {
            // An unrecognised tab such as "xyz" collapses both panes, highlights no button and
            // leaves the subtitle text unchanged, because the subtitle switch has no matching
            // case.
            _activeTab = tab;
            PaneBlocked.Visibility = tab == "blocked" ? Visibility.Visible : Visibility.Collapsed;
            PaneWinFw.Visibility = tab == "winfw" ? Visibility.Visible : Visibility.Collapsed;
            HighlightTabButton(TabBlocked, tab == "blocked");
            HighlightTabButton(TabWinFw, tab == "winfw");
            UpdateRulesSubtitle();
        }

        private void HighlightTabButton(Button btn, bool active)
        {
            try
            {
                if (btn == null) return;
                btn.Foreground = active ? (Brush)FindResource("DxAccent") : (Brush)FindResource("DxTextDim");
                btn.FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
            }
            catch { }
        }

        /// <summary>
        /// Shows the inventory state instead of a count when the inventory is unavailable.
        /// Otherwise it counts the UI collections, so it must run after they are refilled; each
        /// list refresh calls it last.
        /// </summary>
        private void UpdateRulesSubtitle()
        {
            try
            {
                var f = QuarivioEngine.Firewall;
                if (f == null || !f.RuleInventoryLoaded || !f.RuleInventoryHealthy)
                {
                    RulesSubtitle.Text = f == null ? "Rule inventory unavailable" : (!f.RuleInventoryLoaded ? "Checking Windows Firewall" : "Rule inventory unavailable");
                    RulesSubtitle.ToolTip = f?.RuleInventoryError;
                    return;
                }
                RulesSubtitle.ToolTip = null;
                switch (_activeTab)
                {
                    case "blocked":
                        // For example, 1 gives "1 blocked address" and 3 gives "3 blocked
                        // addresses".
                        RulesSubtitle.Text = _blocked.Count + (_blocked.Count == 1 ? " blocked address" : " blocked addresses");
                        break;
                    case "winfw":
                        RulesSubtitle.Text = _winFwUi.Count + (_winFwUi.Count == 1 ? " Quarivio-managed rule" : " Quarivio-managed rules");
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Validates the input, makes sure the firewall is running and saved as on, asks the engine
        /// to block, and then checks that the result is actually in force.
        /// </summary>
        private void OnBlockIp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (QuarivioEngine.Firewall == null) { SetBlockStatus("Firewall engine not initialized.", false); return; }
                var ip = (BlockIpBox.Text ?? "").Trim();
                if (string.IsNullOrEmpty(ip)) { SetBlockStatus("Enter an IP address.", false); return; }
                if (!IsValidIp(ip)) { SetBlockStatus("Not a valid IPv4/IPv6 address.", false); return; }
                // The duplicate check uses the displayed list and compares the text
                // case-insensitively, so it matches addresses that differ only in the case of
                // their hex digits.
                if (_blocked.Any(b => string.Equals(b.Address, ip, StringComparison.OrdinalIgnoreCase)))
                { SetBlockStatus(ip + " is already blocked.", false); return; }

                string enforcementError;
                // This may switch the runtime on and save the intent as on before any rule is
                // added; on failure, that helper has already rolled the runtime back.
                if (!EnsureFirewallEnabledForManualRule(out enforcementError))
                {
                    SetBlockStatus("Address was not blocked: " + enforcementError, false);
                    return;
                }

                bool added = QuarivioEngine.Firewall.BlockIp(ip);
                string ruleError;
                bool ruleVerified = TryVerifyFirewallRuleEnforcement(QuarivioEngine.Firewall, out ruleError);
                // Success needs three things: BlockIp reporting success, a Block rule with
                // Direction Both whose RemoteAddress equals this text, and a passing elevation and
                // Windows Firewall check.
                bool complete = added && QuarivioEngine.Firewall.Rules.Any(r =>
                    r.Action == FirewallAction.Block && r.Direction == FirewallDirection.Both &&
                    string.Equals(r.RemoteAddress, ip, StringComparison.OrdinalIgnoreCase)) && ruleVerified;
                if (!complete)
                {
                    // Lists are refreshed even when the block is incomplete, so any rule that was
                    // partly created still shows up.
                    RefreshBlocked();
                    RefreshKpiTiles();
                    SetBlockStatus(ip + " was not verified as actively blocked. " + (ruleError ?? "Windows Firewall did not verify both directions."), false);
                    return;
                }

                // Stamp the address into the recent blocks log so the user sees instant feedback.
                QuarivioEngine.Firewall.RecordBlock(new BlockedConnection
                {
                    TimeLocal = DateTime.Now,
                    RemoteIp = ip,
                    RemotePort = 0,
                    RuleName = "Manual",
                    Reason = "user-block"
                });

                // The input is cleared only on full success, so a rejected address stays in the
                // box for editing.
                BlockIpBox.Clear();
                SetBlockStatus(ip + " added as Windows Firewall deny inbound + outbound.", true);
                RefreshBlocked();
                RefreshKpiTiles();
            }
            catch (Exception ex) { SetBlockStatus("Block failed: " + ex.Message, false); }
        }

        /// <summary>
        /// Fast path: if the runtime is on, monitoring, and saved as on, only the rule enforcement
        /// check runs. Otherwise the runtime is switched on and checked, then the intent is saved
        /// as on if it was off. Each failure returns false with error set, after rolling the
        /// runtime back and resyncing the toggle.
        /// </summary>
        private bool EnsureFirewallEnabledForManualRule(out string error)
        {
            error = null;
            var firewall = QuarivioEngine.Firewall;
            if (firewall == null)
            {
                error = "Firewall engine is unavailable.";
                return false;
            }

            long original;
            // The generation captured here guards the later save, exactly as in OnToggle_Changed.
            bool originalIntent = Core.QuarivioSettings.SnapshotCurrent(out original).FirewallEnabled;
            bool runtimeWasOn = firewall.IsEnabled;
            if (firewall.IsEnabled && firewall.IsMonitoring && originalIntent)
                return TryVerifyFirewallRuleEnforcement(firewall, out error);

            var result = EngineControl.ApplyOne("Firewall", true);
            // ApplyOne reporting success is not enough; the engine must also report both IsEnabled
            // and IsMonitoring afterwards.
            if (!result.Succeeded || !firewall.IsEnabled || !firewall.IsMonitoring)
            {
                // The runtime goes back to what it was before this call, not to the saved intent.
                EngineControl.ApplyOne("Firewall", runtimeWasOn);
                SyncFirewallUiFromAuthoritativeState();
                error = result.Succeeded
                    ? "Firewall monitoring did not report an active verified runtime."
                    : OneLine(result.Message);
                return false;
            }

            if (!TryVerifyFirewallRuleEnforcement(firewall, out error))
            {
                EngineControl.ApplyOne("Firewall", runtimeWasOn);
                SyncFirewallUiFromAuthoritativeState();
                return false;
            }

            // The intent is saved only when it was off. If only the runtime was off while the
            // intent was on, there is nothing to commit.
            if (!originalIntent)
            {
                // The readback of Current.FirewallEnabled must also show true; a commit that
                // reports success but reads back false counts as a failure.
                if (!Core.QuarivioSettings.TryUpdateAndCommitIfGeneration(
                        original,
                        settings => settings.FirewallEnabled = true,
                        out string saveError)
                    || !Core.QuarivioSettings.Current.FirewallEnabled)
                {
                    // This restore targets whatever is saved now, not runtimeWasOn, so the runtime
                    // ends up matching the settings even if another writer changed them.
                    bool restoreIntent = Core.QuarivioSettings.Current.FirewallEnabled;
                    var restore = EngineControl.ApplyOne("Firewall", restoreIntent);
                    SyncFirewallUiFromAuthoritativeState();
                    // A null saveError, which happens when the commit succeeded but the readback
                    // failed, gives the text "Protected readback failed."
                    error = "Firewall enablement was not saved and verified. "
                        + (saveError ?? "Protected readback failed.")
                        + (restore.Succeeded ? "" : " Runtime restoration failed: " + OneLine(restore.Message));
                    return false;
                }
            }

            SyncFirewallUiFromAuthoritativeState();
            return true;
        }

        /// <summary>
        /// Passes only when the process is elevated and the Windows Firewall check reports it
        /// enabled. The engine's own IsEnabled flag is not consulted here.
        /// </summary>
        private static bool TryVerifyFirewallRuleEnforcement(FirewallEngine firewall, out string error)
        {
            error = null;
            if (firewall == null)
            {
                error = "The Quarivio firewall component is unavailable.";
                return false;
            }

            if (!firewall.IsElevated)
            {
                error = "Administrator elevation is required to apply and verify Windows Firewall rules.";
                return false;
            }

            bool firewallEnabled = false;
            // When QuarivioEngine.Hardening is null, a new SystemHardening is used instead. An
            // exception from the check counts as disabled.
            try { firewallEnabled = (QuarivioEngine.Hardening ?? new SystemHardening()).IsFirewallEnabled(); }
            catch { }

            if (!firewallEnabled)
            {
                error = "Windows Firewall is disabled on at least one profile, or its all-profile state could not be verified.";
                return false;
            }

            return true;
        }

        private static EngineApplyResult RestoreFirewallRuntimeToAuthoritative(bool originalRuntime)
        {
            // The setting only moves after the runtime does; keep an orderly
            // recovery path if a later disk write changes the authoritative intent.
            var restore = EngineControl.ApplyOne("Firewall", originalRuntime);
            // Falls back to originalRuntime when the settings object is unavailable. For example,
            // with originalRuntime false but true saved, the runtime is set off and then back on;
            // the method returns the last ApplyOne result.
            bool persisted = Core.QuarivioSettings.Current?.FirewallEnabled ?? originalRuntime;
            if (!restore.Succeeded || persisted != originalRuntime)
                restore = EngineControl.ApplyOne("Firewall", persisted);
            return restore;
        }

        private static string OneLine(string value)
        { return string.IsNullOrWhiteSpace(value) ? "No runtime detail was provided." : value.Replace('\r', ' ').Replace('\n', ' ').Trim(); }

        private void OnUnblockIp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The address comes from the row button's Tag, not from the input box.
                var ip = (sender as Button)?.Tag as string;
                if (string.IsNullOrEmpty(ip)) { SetBlockStatus("The blocked address is unavailable.", false); return; }
                if (QuarivioEngine.Firewall == null) { SetBlockStatus("Firewall engine not initialized.", false); return; }
                // Removal counts as verified only when UnblockIp succeeds and no Block rule for
                // this address remains in any direction.
                bool removed = QuarivioEngine.Firewall.UnblockIp(ip) && !QuarivioEngine.Firewall.Rules.Any(r =>
                    r.Action == FirewallAction.Block &&
                    string.Equals(r.RemoteAddress, ip, StringComparison.OrdinalIgnoreCase));
                RefreshBlocked();
                RefreshKpiTiles();
                // The message colour follows removed, so a partial removal shows as a warning.
                SetBlockStatus(removed ? ip + " was removed from Windows Firewall." : ip + " remains blocked because Windows Firewall did not verify complete removal.", removed);
            }
            catch (Exception ex)
            {
                SetBlockStatus("Unblock failed: " + BoundedStatus(ex.Message), false);
                // Refreshing again inside its own try keeps a second failure from hiding the
                // original error, which is still logged.
                try { RefreshBlocked(); RefreshKpiTiles(); } catch { }
                Log("unblock: " + ex.Message);
            }
        }

        private void OnClearBlocks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no engine this is skipped, but the list and tiles still refresh.
                QuarivioEngine.Firewall?.ClearRecentBlocks();
                RefreshRecentBlocks();
                RefreshKpiTiles();
            }
            catch (Exception ex) { Log("clear blocks: " + ex.Message); }
        }

        private void OnBlockedRow_Click(object sender, MouseButtonEventArgs e)
        {
            // Left click copies the row's text to the clipboard.
            try
            {
                // The row's Tag supplies the text to copy; a row without text does nothing, and
                // clipboard errors are ignored.
                var fe = sender as FrameworkElement;
                var text = fe?.Tag as string;
                if (string.IsNullOrEmpty(text)) return;
                System.Windows.Clipboard.SetText(text);
                SetBlockStatus("Event copied to clipboard.", true);
            }
            catch { }
        }

        private void OnBlockedRow_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter or Space on a focused row acts like a click. Marking the key handled stops
            // further processing, and null args are passed because the click handler never reads
            // them.
            if (e.Key != Key.Return && e.Key != Key.Space) return;
            e.Handled = true;
            OnBlockedRow_Click(sender, null);
        }

        /// <summary>
        /// Writes a JSON snapshot by hand: strings go through LicenseClient.JsonStringPublic, while
        /// numbers and booleans are appended raw. Nothing is written if the engine is missing or
        /// the dialog is cancelled.
        /// </summary>
        private void OnExportRules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (QuarivioEngine.Firewall == null) return;
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export firewall rules",
                    FileName = "quarivio-firewall-rules-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".json",
                    Filter = "JSON file (*.json)|*.json|All files (*.*)|*.*"
                };
                if (dlg.ShowDialog() != true) return;

                var sb = new StringBuilder();
                sb.Append('{');
                // The export time is written in UTC using the round-trip "o" format.
                sb.Append("\"exported_at_utc\":").Append(LicenseClient.JsonStringPublic(DateTime.UtcNow.ToString("o"))).Append(',');
                sb.Append("\"profile\":").Append(LicenseClient.JsonStringPublic(_profile ?? "Home")).Append(',');
                sb.Append("\"firewall_enabled\":").Append(QuarivioEngine.Firewall.IsEnabled ? "true" : "false").Append(',');
                sb.Append("\"port_scans_last_hour\":").Append(QuarivioEngine.Firewall.PortScansLastHour).Append(',');
                sb.Append("\"ip_rules\":[");
                var ips = QuarivioEngine.Firewall.Rules
                    .Where(r => r.Action == FirewallAction.Block && !string.IsNullOrEmpty(r.RemoteAddress))
                    .GroupBy(r => r.RemoteAddress, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new { Address = g.Key, Count = g.Count(), CreatedAt = g.Min(r => r.CreatedAt) })
                    .ToList();
                for (int i = 0; i < ips.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('{');
                    sb.Append("\"address\":").Append(LicenseClient.JsonStringPublic(ips[i].Address)).Append(',');
                    sb.Append("\"rule_count\":").Append(ips[i].Count).Append(',');
                    sb.Append("\"created_at_utc\":").Append(LicenseClient.JsonStringPublic(ips[i].CreatedAt.ToUniversalTime().ToString("o")));
                    sb.Append('}');
                }
                sb.Append("],\"recent_blocks\":[");
                // The recent blocks are copied to a list first, so the loop works on a fixed
                // snapshot.
                var blocks = QuarivioEngine.Firewall.RecentBlocks.ToList();
                for (int i = 0; i < blocks.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    var b = blocks[i];
                    sb.Append('{');
                    // The event time keeps its local value with no UTC conversion, unlike
                    // created_at_utc above.
                    sb.Append("\"time_local\":").Append(LicenseClient.JsonStringPublic(b.TimeLocal.ToString("o"))).Append(',');
                    sb.Append("\"process\":").Append(LicenseClient.JsonStringPublic(b.ProcessName ?? "")).Append(',');
                    sb.Append("\"remote_ip\":").Append(LicenseClient.JsonStringPublic(b.RemoteIp ?? "")).Append(',');
                    sb.Append("\"remote_port\":").Append(b.RemotePort).Append(',');
                    sb.Append("\"rule_name\":").Append(LicenseClient.JsonStringPublic(b.RuleName ?? "")).Append(',');
                    sb.Append("\"reason\":").Append(LicenseClient.JsonStringPublic(b.Reason ?? ""));
                    sb.Append('}');
                }
                sb.Append("]}");
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                SetBlockStatus("Exported firewall snapshot to " + dlg.FileName, true);
            }
            catch (Exception ex)
            {
                SetBlockStatus("Export failed: " + ex.Message, false);
            }
        }

        // ---------- refresh ----------

        private void RefreshBlocked()
        {
            try
            {
                // Cleared first, so when the inventory is unavailable the list shows empty with an
                // explanation instead of stale entries.
                _blocked.Clear();
                var fw = QuarivioEngine.Firewall;
                if (fw == null || !fw.RuleInventoryLoaded || !fw.RuleInventoryHealthy)
                {
                    BlockedEmpty.Text = fw == null
                        ? "Windows Firewall rule inventory is unavailable."
                        : (!fw.RuleInventoryLoaded
                            ? "Checking Windows Firewall rule inventory..."
                            : "Windows Firewall rule inventory is unavailable. " + BoundedStatus(fw.RuleInventoryError));
                    BlockedEmpty.Visibility = Visibility.Visible;
                    UpdateRulesSubtitle();
                    return;
                }

                // Quarivio-scoped blocked IPs: build from rules where Action == Block and RemoteAddress is set.
                var blockedRules = fw.Rules
                    .Where(r => r.Action == FirewallAction.Block && !string.IsNullOrEmpty(r.RemoteAddress))
                    .GroupBy(r => r.RemoteAddress, StringComparer.OrdinalIgnoreCase);
                foreach (var grp in blockedRules)
                {
                    // CreatedAt values of DateTime.MinValue are ignored when finding the earliest
                    // time. For example, two rules, one unstamped and one added at 09:30, give "2
                    // rules  -  added ... 09:30"; if all are unstamped, the row reads "imported
                    // from Windows Firewall".
                    var times = grp.Select(r => r.CreatedAt).Where(t => t != DateTime.MinValue).ToList();
                    var firstAt = times.Count > 0 ? times.Min() : DateTime.MinValue;
                    _blocked.Add(new BlockedRow
                    {
                        Address = grp.Key,
                        Detail = grp.Count() + (grp.Count() == 1 ? " rule" : " rules")
                            + (firstAt == DateTime.MinValue ? "  -  imported from Windows Firewall" : "  -  added " + firstAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
                    });
                }
                // Resets the empty-state text, which a previous failed refresh may have replaced
                // with an error message.
                BlockedEmpty.Text = "No addresses blocked. Add one using the Controls panel above.";
                BlockedEmpty.Visibility = _blocked.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateRulesSubtitle();
            }
            catch (Exception ex) { Log("refresh blocked: " + ex.Message); }
        }

        private void RefreshRecentBlocks()
        {
            try
            {
                _recentBlocksUi.Clear();
                if (QuarivioEngine.Firewall == null) { RecentBlocksEmpty.Visibility = Visibility.Visible; return; }
                // Newest events come first. The headline is "process -> ip:port"; the process part
                // is dropped when it is empty, and the port when it is 0, as with manual blocks.
                var list = QuarivioEngine.Firewall.RecentBlocks.OrderByDescending(b => b.TimeLocal).ToList();
                foreach (var b in list)
                {
                    var headline = string.IsNullOrEmpty(b.ProcessName) ? b.RemoteIp : b.ProcessName + " -> " + b.RemoteIp;
                    if (b.RemotePort > 0) headline += ":" + b.RemotePort;
                    var detail = "Rule " + (b.RuleName ?? "?") + "  -  " + b.Reason;
                    // ClipboardText joins the headline, the detail and the full date and time into
                    // one line, while TimeText keeps only the time of day.
                    var cb = headline + "   " + detail + "   @ " + b.TimeLocal.ToString("yyyy-MM-dd HH:mm:ss");
                    _recentBlocksUi.Add(new BlockEventRow
                    {
                        TimeText = b.TimeLocal.ToString("HH:mm:ss"),
                        HeadlineText = headline,
                        DetailText = detail,
                        ReasonText = (b.Reason ?? "block").ToUpperInvariant(),
                        ClipboardText = cb
                    });
                }
                RecentBlocksSubtitle.Text = _recentBlocksUi.Count + (_recentBlocksUi.Count == 1 ? " event" : " events");
                RecentBlocksEmpty.Visibility = _recentBlocksUi.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { Log("refresh blocks: " + ex.Message); }
        }

        private void RefreshWinFw()
        {
            try
            {
                _winFwUi.Clear();
                var fw = QuarivioEngine.Firewall;
                if (fw == null || !fw.RuleInventoryLoaded || !fw.RuleInventoryHealthy)
                {
                    WinFwEmpty.Text = fw == null
                        ? "Windows Firewall rule inventory is unavailable."
                        : (!fw.RuleInventoryLoaded
                            ? "Checking Windows Firewall rule inventory..."
                            : "Windows Firewall rule inventory is unavailable. " + BoundedStatus(fw.RuleInventoryError));
                    WinFwEmpty.Visibility = Visibility.Visible;
                    UpdateRulesSubtitle();
                    return;
                }
                // Lists every managed rule, not just blocks, newest first; rules with no timestamp
                // sort last and are labelled as imported.
                foreach (var r in fw.Rules.OrderByDescending(x => x.CreatedAt))
                {
                    if (r == null) continue;
                    var isBlock = r.Action == FirewallAction.Block;
                    var detail = r.Direction.ToString().ToLowerInvariant() + "  -  " + r.Protocol.ToString();
                    if (!string.IsNullOrEmpty(r.RemoteAddress)) detail += "  -  " + r.RemoteAddress;
                    if (!string.IsNullOrEmpty(r.LocalPort)) detail += "  -  port " + r.LocalPort;
                    _winFwUi.Add(new WinFwRuleRow
                    {
                        Name = string.IsNullOrEmpty(r.Name) ? "Quarivio_" + r.Id : r.Name,
                        Detail = detail + (r.CreatedAt == DateTime.MinValue ? "  -  imported from Windows Firewall" : "  -  added " + r.CreatedAt.ToString("yyyy-MM-dd HH:mm")),
                        ActionLabel = isBlock ? "BLOCK" : "ALLOW",
                        ActionBrush = isBlock ? (Brush)FindResource("DxDangerSoft") : (Brush)FindResource("DxSuccessSoft")
                    });
                }
                WinFwEmpty.Text = "No Quarivio-managed Windows Firewall rules. Block an IP address to populate this list.";
                WinFwEmpty.Visibility = _winFwUi.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateRulesSubtitle();
            }
            catch (Exception ex) { Log("refresh winfw: " + ex.Message); }
        }

        private void OnTrafficUpdated(object sender, NetworkTrafficEventArgs args)
        {
            try
            {
                // The figures arrive in the event args and are written on the UI thread. The
                // one-second timer writes the same text boxes from the engine's current
                // properties.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UploadSpeedText.Text = FormatSpeed(args.UploadSpeed);
                    DownloadSpeedText.Text = FormatSpeed(args.DownloadSpeed);
                    TotalSentText.Text = "(" + FormatBytes(args.BytesSent) + ")";
                    TotalReceivedText.Text = "(" + FormatBytes(args.BytesReceived) + ")";
                }));
            }
            catch { }
        }

        private void RefreshTraffic()
        {
            try
            {
                // Pull-style counterpart of OnTrafficUpdated: it reads the engine's current totals
                // directly. It runs at load and on each timer tick.
                if (QuarivioEngine.Network == null) return;
                UploadSpeedText.Text = FormatSpeed(QuarivioEngine.Network.CurrentUploadSpeed);
                DownloadSpeedText.Text = FormatSpeed(QuarivioEngine.Network.CurrentDownloadSpeed);
                TotalSentText.Text = "(" + FormatBytes(QuarivioEngine.Network.TotalBytesSent) + ")";
                TotalReceivedText.Text = "(" + FormatBytes(QuarivioEngine.Network.TotalBytesReceived) + ")";
            }
            catch { }
        }

        private void SetBlockStatus(string text, bool good)
        {
            // The text is capped at 420 characters and coloured green for success or amber for a
            // warning. After five seconds only the text clears; the colour stays until the next
            // message.
            BlockStatus.Text = BoundedStatus(text);
            BlockStatus.ToolTip = BlockStatus.Text;
            BlockStatus.Foreground = good ? (Brush)FindResource("DxSuccessSoft") : (Brush)FindResource("DxWarningSoft");
            try
            {
                if (_statusClearTimer == null)
                {
                    _statusClearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                    _statusClearTimer.Tick += (s, _) => { try { BlockStatus.Text = ""; _statusClearTimer.Stop(); } catch { } };
                }
                // Stopping before starting restarts the countdown. For example, two messages three
                // seconds apart leave the second one visible for the full five seconds.
                _statusClearTimer.Stop(); _statusClearTimer.Start();
            }
            catch { }
        }

        private static string BoundedStatus(string value)
        {
            // Null becomes a default sentence; line breaks become spaces.
            var text = (value ?? "No additional detail was provided.")
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();
            // Text longer than 420 characters is cut to 417 plus "...", so a 500-character message
            // ends up exactly 420 characters long.
            return text.Length <= 420 ? text : text.Substring(0, 417) + "...";
        }

        private static bool IsValidIp(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            System.Net.IPAddress a;
            // Any string that IPAddress.TryParse accepts as IPv4 or IPv6 passes; blank strings are
            // rejected before parsing.
            return System.Net.IPAddress.TryParse(s, out a);
        }

        private static string FormatSpeed(double bps)
        {
            // Divides by 1,048,576 and shows two decimals; for example, 524288 gives "0.50 MB/s".
            return (bps / 1048576.0).ToString("F2") + " MB/s";
        }

        private static string FormatBytes(long bytes)
        {
            string[] s = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 until the value drops below 1024 or the unit reaches TB. For
            // example, 1536 gives "1.5 KB" and 500 gives "500.0 B".
            while (v >= 1024 && i < s.Length - 1) { v /= 1024; i++; }
            return v.ToString("F1") + " " + s[i];
        }

        private static void Log(string msg)
        {
            // Failures from the logger are swallowed, so logging can never throw out of a UI
            // handler.
            try { Quarivio.Core.Logging.EventLogger.Instance.Warning("FirewallView", msg); } catch { }
        }
    }
}
