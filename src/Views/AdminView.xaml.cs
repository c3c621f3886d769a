/*
 * Runs the fleet administration panel. On load it checks the signed-in role and whether the bound
 * hardware ID matches this machine, and only then shows the content. It then fills the device,
 * user, telemetry, audit, policy and deployment lists from the engine's registry, LAN discovery,
 * the rendezvous service and the license server. An eight-second dispatcher timer re-syncs
 * rendezvous and devices on every tick. While a fresh fleet read lease exists, the same timer also
 * refreshes the server-backed lists on staggered tick counts. Actions against the selected peer
 * copy _connectedPeer before awaiting and drop replies if the selection changed. Remote commands,
 * sessions, account changes, pushes and manual protected refreshes first call
 * TryAuthorizeFleetManagement, and the fleet user directory is paged with cursors and a generation
 * string that are checked before the grid is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Core.Fleet;

namespace Quarivio.Views
{
    /// <summary>
    /// Admin panel for the fleet: pick a peer from the registry + live
    /// LAN discovery, pull diagnostics, send notifications, start a
    /// remote session.
    /// </summary>
    public partial class AdminView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Timeout in seconds shared by the diagnostics, debug-log and command requests to a peer.
        /// The same constant is used in the no-response messages, so the text always matches the
        /// actual wait.
        /// </summary>
        private const int DiagnosticsTimeoutSeconds = 8;
        /// <summary>
        /// Fixed catalog of policy rows. Label is the text shown in the panel. FieldName is the key
        /// used to read the setting, to test membership in the managed-field set and to build the
        /// pushed dictionary. The array order becomes the row order in the policy list.
        /// </summary>
        private static readonly (string Label, string FieldName)[] PolicyFieldsCatalog = new[]
        {
            ("Real-Time Protection", "RealTimeEnabled"),
            ("Firewall",             "FirewallEnabled"),
            ("Behavior Profiler",    "BehaviorProfilerEnabled"),
            ("USB Scanner",          "UsbScannerEnabled"),
            ("Honeypot",             "HoneypotEnabled"),
            ("Post-Launch Known-Hash Containment", "ExecutionGateEnabled"),
            ("Suspicious Command & Script Monitor", "FilelessDetectorEnabled"),
            ("Keylogger Shield",     "KeyloggerDetectorEnabled"),
            ("HID Injection Guard",  "HidInjectionDetectorEnabled"),
            ("Cookie & Credential Vault", "CookieTheftGuardEnabled"),
            ("Browser Hijack Block", "BrowserHijackDetectorEnabled"),
            ("Crypto Miner Detector", "CryptoMinerDetectorEnabled"),
            ("AMSI Script Scanner",  "AmsiClientEnabled"),
            ("Ransomware Correlator","RansomCorrelatorEnabled"),
            ("Boot Sector Guard",    "BootSectorGuardEnabled"),
            ("System Binary Integrity", "LivePatchGuardEnabled"),
            ("Self-Healing",         "SelfHealingEnabled"),
            ("Self-Defense",         "SelfDefenseEnabled"),
            ("LAN Protection",       "LanProtectionEnabled"),
        };

        /// <summary>
        /// Peer currently selected for diagnostics, commands and sessions. Async handlers copy it
        /// into a local before awaiting and compare with ReferenceEquals afterwards. A reply that
        /// arrives after Disconnect or after a new selection is therefore dropped instead of being
        /// written into the output.
        /// </summary>
        private FleetPeer? _connectedPeer;
        /// <summary>
        /// The constructor assigns each of these collections as an ItemsSource once. Refresh
        /// methods must therefore mutate these same instances with Clear, Add or Insert; replacing
        /// them would leave the bound lists showing the old objects.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<DeviceRow> _devices
            = new System.Collections.ObjectModel.ObservableCollection<DeviceRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<FleetAuditRow> _auditEntries
            = new System.Collections.ObjectModel.ObservableCollection<FleetAuditRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<UserRow> _users
            = new System.Collections.ObjectModel.ObservableCollection<UserRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<FleetTelemetryRow> _telemetry
            = new System.Collections.ObjectModel.ObservableCollection<FleetTelemetryRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<PolicyFieldRow> _policyFields
            = new System.Collections.ObjectModel.ObservableCollection<PolicyFieldRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<PolicyHistoryRow> _policyHistory
            = new System.Collections.ObjectModel.ObservableCollection<PolicyHistoryRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<UpdateDeploymentRow> _deployments
            = new System.Collections.ObjectModel.ObservableCollection<UpdateDeploymentRow>();
        /// <summary>
        /// StartTimer creates this and StopTimer sets it back to null. A non-null value is what
        /// stops StartTimer from creating a second timer when Loaded fires again.
        /// </summary>
        private DispatcherTimer? _refreshTimer;
        /// <summary>
        /// _gated turns the tick into a no-op while the authorization gate is shown. _subscribed
        /// makes attach and detach idempotent. Each InProgress flag blocks re-entry into one kind
        /// of operation and is cleared in a finally block by its owner.
        /// </summary>
        private bool _gated, _subscribed, _connectedReadInProgress = false, _policyPushInProgress = false, _updatePushInProgress = false, _userActionInProgress = false, _fleetPageReadInProgress = false;
        /// <summary>
        /// True only after a fleet directory page has been accepted and shown. It controls pager
        /// visibility and is reset whenever local accounts are listed instead.
        /// </summary>
        private bool _showingRemoteUsers = false;
        /// <summary>
        /// Whether the server reported a page after the current one. The Next button and the pager
        /// read this together with _fleetPageIndex.
        /// </summary>
        private bool _fleetPageHasMore;
        /// <summary>
        /// Zero-based index of the fleet page currently in the grid. The Previous button is enabled
        /// only when it is above zero.
        /// </summary>
        private int _fleetPageIndex;
        /// <summary>
        /// Used only in the pager caption text. Page requests do not pass this value.
        /// </summary>
        private const int FleetUserPageSize = 24;
        /// <summary>
        /// Page indexes at or above this cap are refused, and the cursor for such a page is never
        /// recorded.
        /// </summary>
        private const int MaximumFleetUserPages = 171;
        /// <summary>
        /// Upper bound on distinct identity keys accepted across all pages visited in one
        /// traversal.
        /// </summary>
        private const int MaximumFleetUsers = 4096;
        /// <summary>
        /// Role captured at construction. IsManagerAuthorizedHere requires it to be Manager or
        /// above.
        /// </summary>
        private readonly UserRole _authenticatedRole;
        /// <summary>
        /// Signed-in username. UserActionAsync compares it case-insensitively to refuse removing
        /// the current account.
        /// </summary>
        private readonly string _authenticatedUsername;
        /// <summary>
        /// Hardware ID bound to the signed-in account. It must equal the local machine's hardware
        /// identity for the view to unlock.
        /// </summary>
        private readonly string _authenticatedBoundHwid;
        private readonly bool _authenticatedSharedCredential;
        /// <summary>
        /// Stored delegate instances, so DetachSubscribers can remove the exact objects it
        /// attached. A fresh lambda would not compare equal and would stay subscribed.
        /// </summary>
        private System.EventHandler<string>? _onNotification;
        private System.EventHandler? _onRegistryChanged;
        /// <summary>
        /// Incremented on every tick that gets past the device refresh. Taken modulo 2 and 4 to
        /// space out the heavier server reads.
        /// </summary>
        private int _tickCounter = 0;
        /// <summary>
        /// Snapshot identifier the server returned for the current traversal. Empty means no page
        /// has been accepted since the last reset, so the next accepted page may set it.
        /// </summary>
        private string _fleetDirectoryGeneration = string.Empty;
        /// <summary>
        /// Entry i is the cursor that requests page i. The list always starts with an empty cursor
        /// for page 0. A page's NextCursor is appended the first time that page is accepted with
        /// HasMore.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _fleetPageCursors = new System.Collections.Generic.List<string> { string.Empty };
        /// <summary>
        /// Identity keys recorded for each page index on its first acceptance. A later reload of
        /// the same index must return exactly this set.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<string>> _fleetPageIdentityKeys =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<string>>();
        /// <summary>
        /// Union of the keys over all accepted pages, compared ordinally. It detects an identity
        /// reappearing on a different page and enforces MaximumFleetUsers.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _fleetTraversalIdentityKeys =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // Audit-feed cursor returned by the last page that was read.
        private string _lastAuditCursor = string.Empty;

        /// <summary>
        /// A null username or hardware ID becomes an empty string. For the hardware ID,
        /// IsManagerAuthorizedHere then treats it as not authorized. A failure while loading XAML
        /// or binding lists is logged and rethrown, so construction fails as a whole.
        /// </summary>
        internal AdminView(
            UserRole authenticatedRole,
            string authenticatedUsername,
            string authenticatedBoundHwid,
            bool authenticatedSharedCredential)
        {
            _authenticatedRole = authenticatedRole;
            _authenticatedUsername = authenticatedUsername ?? string.Empty;
            _authenticatedBoundHwid = authenticatedBoundHwid ?? string.Empty;
            _authenticatedSharedCredential = authenticatedSharedCredential;

            try
            {
                // This must run first, because the named list controls are null until the XAML is
                // loaded.
                InitializeComponent();
                DevicesList.ItemsSource = _devices;
                FleetAuditList.ItemsSource = _auditEntries;
                UserList.ItemsSource = _users;
                FleetTelemetryList.ItemsSource = _telemetry;
                ManagedPolicyList.ItemsSource = _policyFields;
                PolicyHistoryList.ItemsSource = _policyHistory;
                UpdateDeploymentList.ItemsSource = _deployments;
                // Policy rows are built once here, all starting as unmanaged. LoadCurrentPolicy
                // later overwrites their Mode from settings.
                BuildPolicyFieldRows();
            }
            catch (Exception ex) { Log("Error", "ctor: " + ex.Message); throw; }

            // object.Equals against a boxed true means only a bool true stored under this key
            // selects layout-audit mode. A string or any other value falls through to the normal
            // load path.
            if (object.Equals(AppDomain.CurrentDomain.GetData("Quarivio.LayoutAudit"), true))
            {
                this.Loaded += OnLayoutAuditLoaded;
            }
            else
            {
                this.Loaded += OnLoaded;
            }
            // Unloaded is hooked in both modes, so the timer and subscriptions are released
            // whenever the view leaves the tree.
            this.Unloaded += OnUnloaded;
        }

        // Layout-audit isolation: surface Fleet Admin without any
        // rendezvous/admin-auth/manager-transport side effects.
        private void OnLayoutAuditLoaded(object sender, RoutedEventArgs e)
        {
            // This path only reveals the content and writes placeholder text. No timer,
            // subscription, authorization check or network read is started. The connect and copy
            // buttons are disabled so neither can trigger one.
            _gated = false;
            if (AdminContent != null) AdminContent.Visibility = Visibility.Visible;
            if (AuthorizationGate != null) AuthorizationGate.Visibility = Visibility.Collapsed;

            if (AdminMyIdText != null) AdminMyIdText.Text = "NOT LOADED";
            if (AdminRendezvousText != null) AdminRendezvousText.Text = "offline for layout verification";
            if (AdminRemotePeerCount != null) AdminRemotePeerCount.Text = "fleet data not loaded";
            if (ConnectByIdBtn != null) ConnectByIdBtn.IsEnabled = false;
            if (AdminCopyIdBtn != null) AdminCopyIdBtn.IsEnabled = false;
        }

        /// <summary>
        /// Authorization is checked before anything is shown or fetched. Local data loads
        /// unconditionally: identity, devices, local users and policy state. Server-backed lists
        /// load only when a fresh read lease exists. Each step runs under SafeDo, so one failing
        /// step is logged and the later steps still run.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsManagerAuthorizedHere())
            {
                ShowAuthorizationGate("Access could not be verified on this attempt. Fleet controls remain locked; retry after the hardware identity service is ready.");
                return;
            }

            _gated = false;
            if (AdminContent != null) AdminContent.Visibility = Visibility.Visible;
            if (AuthorizationGate != null) AuthorizationGate.Visibility = Visibility.Collapsed;

            SafeDo("RefreshIdentity", RefreshIdentity);
            SafeDo("RefreshDevices", RefreshDevices);
            SafeDo("PopulateLocalUsers", PopulateLocalUsers);
            SafeDo("LoadPolicy", LoadCurrentPolicy);
            // Without a fresh lease the protected lists are not requested at all. The locked
            // messages are written instead, and the user grid falls back to local accounts.
            if (HasFreshFleetReadLease())
            {
                // RefreshUsers starts an async load. If a verified fleet page arrives, it replaces
                // the local accounts just listed.
                SafeDo("RefreshUsers", RefreshUsers);
                SafeDo("RefreshFleetTelemetry", RefreshFleetTelemetry);
                SafeDo("RefreshAuditFeed", RefreshAuditFeed);
                SafeDo("RefreshPolicyHistory", RefreshPolicyHistory);
                SafeDo("RefreshDeployments", RefreshDeployments);
            }
            else
            {
                SafeDo("LockProtectedFleetReads", ShowProtectedFleetReadsLocked);
            }
            SafeDo("UpdateEmptyStates", UpdateEmptyStates);
            // Attaching subscribers and starting the timer are both idempotent. The retry button
            // can therefore call OnLoaded again without doubling handlers or timers.
            SafeDo("AttachSubscribers", AttachSubscribers);
            SafeDo("StartTimer", StartTimer);
            try
            {
                // The first rendezvous sync is not awaited. The continuation runs on the default
                // scheduler only to log a fault, since no caller observes the task.
                var rendezvousTask = SyncRendezvousAsync();
                if (rendezvousTask != null)
                    _ = rendezvousTask.ContinueWith(p =>
                    {
                        if (p.IsFaulted)
                            Log("Warn", "rendezvous bg: " + (p.Exception?.GetBaseException()?.Message ?? "?"));
                    }, System.Threading.Tasks.TaskScheduler.Default);
            }
            catch (Exception ex) { Log("Warn", "rendezvous schedule: " + ex.Message); }
        }

        /// <summary>
        /// _gated is set before the timer stops, so any tick still queued returns immediately. The
        /// content is collapsed so data loaded earlier does not stay visible behind the gate.
        /// </summary>
        private void ShowAuthorizationGate(string message)
        {
            _gated = true;
            SafeDo("StopTimer", StopTimer);
            SafeDo("DetachSubscribers", DetachSubscribers);
            if (AdminContent != null) AdminContent.Visibility = Visibility.Collapsed;
            if (AuthorizationGateMessage != null) AuthorizationGateMessage.Text = message;
            if (AuthorizationGate != null) AuthorizationGate.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs the same check as OnLoaded first, so a retry that is still unauthorized only
        /// updates the gate message. On success the full load sequence is replayed with a synthetic
        /// Loaded event.
        /// </summary>
        private void OnRetryAuthorization_Click(object sender, RoutedEventArgs e)
        {
            if (!IsManagerAuthorizedHere())
            {
                ShowAuthorizationGate("This account is not yet verified on the enrolled device. Check the signed-in identity and try again.");
                return;
            }
            OnLoaded(this, new RoutedEventArgs(LoadedEvent, this));
        }

        /// <summary>
        /// Collections are left as they are; only the timer and event subscriptions are released. A
        /// later Loaded re-attaches both.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            SafeDo("StopTimer", StopTimer);
            SafeDo("DetachSubscribers", DetachSubscribers);
        }

        /// <summary>
        /// Requires role Manager or above, a non-shared credential and a non-empty bound hardware
        /// ID. It then compares the bound ID with the local machine's hardware identity, ignoring
        /// case. An exception, a null identity or an empty local ID all return false, so errors
        /// keep the view locked.
        /// </summary>
        private bool IsManagerAuthorizedHere()
        {
            if (_authenticatedRole < UserRole.Manager || _authenticatedSharedCredential
                || string.IsNullOrEmpty(_authenticatedBoundHwid))
                return false;
            try
            {
                // When the engine has no AdminAuth instance, a new AdminAuthenticator is created
                // just for this lookup.
                var hardwareId = (QuarivioEngine.AdminAuth ?? new AdminAuthenticator()).GetLocalHardwareIdentity()?.HardwareId;
                return !string.IsNullOrEmpty(hardwareId)
                    && string.Equals(hardwareId, _authenticatedBoundHwid, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows the formatted connection ID, or a dash placeholder while the engine has none yet.
        /// </summary>
        private void RefreshIdentity()
        {
            var cid = QuarivioEngine.FleetIdentity?.ConnectionId ?? string.Empty;
            AdminMyIdText.Text = string.IsNullOrEmpty(cid) ? "---" : FleetIdentity.FormatConnectionId(cid);
        }

        /// <summary>
        /// Copies the formatted ID, not the raw digits. A one-shot 1.5 s timer restores the button
        /// label and stops itself from inside its own Tick. Clipboard errors are only logged.
        /// </summary>
        private void OnCopyId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cid = QuarivioEngine.FleetIdentity?.ConnectionId ?? string.Empty;
                if (string.IsNullOrEmpty(cid)) return;
                Clipboard.SetText(FleetIdentity.FormatConnectionId(cid));
                AdminCopyIdBtn.Content = "copied";
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                t.Tick += (s, _) => { try { AdminCopyIdBtn.Content = "copy"; } catch { } t.Stop(); };
                t.Start();
            }
            catch (Exception ex) { Log("Warn", "copy: " + ex.Message); }
        }

        private void StartTimer()
        {
            if (_refreshTimer != null) return;
            // Eight-second interval. The tick handler counts ticks so some reads run only on every
            // second or fourth tick.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _refreshTimer.Tick += OnRefreshTick;
            _refreshTimer.Start();
        }

        private void StopTimer()
        {
            // The handler is unhooked before the timer is stopped and dropped, so a stopped timer
            // cannot call back into this view.
            if (_refreshTimer == null) return;
            _refreshTimer.Tick -= OnRefreshTick;
            try { _refreshTimer.Stop(); } catch { }
            _refreshTimer = null;
        }

        private async void OnRefreshTick(object? sender, System.EventArgs e)
        {
            // Rendezvous and devices refresh on every tick regardless of the lease. Example: at
            // _tickCounter 4, telemetry, audit, policy history and deployments all run; at 3, only
            // the audit feed runs.
            if (_gated) return;
            try
            {
                await SyncRendezvousAsync();
                RefreshDevices();
                _tickCounter++;
                if (!HasFreshFleetReadLease())
                {
                    // Runs on every tick while the lease is missing. The locked messages and the
                    // local account list are rewritten each time.
                    ShowProtectedFleetReadsLocked();
                    return;
                }
                // Each read has its own try, so one failing call does not skip the reads after it.
                if (_tickCounter % 2 == 0) { try { RefreshFleetTelemetry(); } catch { } }  // 16s
                if (_tickCounter % 1 == 0) { try { RefreshAuditFeed(); } catch { } }        // 8s
                if (_tickCounter % 4 == 0) { try { RefreshPolicyHistory(); } catch { } }    // 32s
                if (_tickCounter % 2 == 0) { try { RefreshDeployments(); } catch { } }      // 16s
            }
            catch (Exception ex) { Log("Warn", "tick: " + ex.Message); }
        }

        /// <summary>
        /// Only the boolean result matters here; the lease details are discarded. Every caller
        /// reads the one authorization state held by FleetManagementAuthorization.Current.
        /// </summary>
        private static bool HasFreshFleetReadLease()
            => FleetManagementAuthorization.Current.TryGetFreshLease(out _, out _);

        private void ShowProtectedFleetReadsLocked()
        {
            // PopulateLocalUsers also resets the fleet paging state. Any fleet page in the grid is
            // therefore replaced once the lease lapses.
            PopulateLocalUsers();
            FleetTelemetrySubtitle.Text = "Locked. Select Refresh now and verify the signed-in Manager or Owner.";
            UpdateDeployStatus.Text = "Deployment history is locked. Select Refresh and verify the signed-in Manager or Owner.";
            FleetAuditStatus.Text = "Audit history is locked. Select Refresh and verify the signed-in Manager or Owner.";
            PolicyHistoryStatus.Text = "Policy history is locked until fleet audit access is verified.";
            SetUserStatus("Showing local accounts. Fleet account inventory requires a fresh Manager or Owner verification.", good: false);
        }

        private static string ProtectedReadAuthorizationMessage(string label, string? error)
        {
            // A blank error becomes the default password message. Any error containing "cancel",
            // in any case, produces the cancelled wording. Example: label "Fleet audit" with a
            // null error gives "Fleet audit remains locked. Password verification is required.";
            // with "User cancelled" it gives the cancelled sentence instead.
            var reason = string.IsNullOrWhiteSpace(error) ? "Password verification is required." : error.Trim();
            return reason.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0
                ? label + " refresh cancelled. No protected fleet data was retrieved."
                : label + " remains locked. " + reason;
        }

        private async Task SyncRendezvousAsync()
        {
            // Uses ExistingRendezvous rather than GetOrStartRendezvous. With no service, it shows
            // the offline pill and zero peers and returns.
            var rdv = QuarivioEngine.ExistingRendezvous;
            if (rdv == null)
            {
                SetRendezvousPill(online: false, text: "service not running");
                AdminRemotePeerCount.Text = "0 peers online";
                return;
            }
            var state = rdv.LastAnnounceStatus ?? "connecting...";
            // The pill shows online only when LastAnnounceStatus starts with OK, in any case.
            // Otherwise the raw status string becomes the pill text.
            var online = state.StartsWith("OK", StringComparison.OrdinalIgnoreCase);
            SetRendezvousPill(online, online ? "online" : state);

            string? snapshot = null;
            // A failed snapshot leaves snapshot null, which counts as 0 peers.
            // ConfigureAwait(true) resumes on the UI thread before the count text is written.
            try { snapshot = await rdv.SnapshotAsync(default).ConfigureAwait(true); } catch { }
            int peerCount = CountPeersInSnapshot(snapshot);
            AdminRemotePeerCount.Text = peerCount.ToString() + (peerCount == 1 ? " peer online" : " peers online");
        }

        /// <summary>
        /// Extracts the "count" value from a rendezvous snapshot JSON response
        /// without bringing in a full JSON parser for one line.
        /// </summary>
        private static int CountPeersInSnapshot(string? json)
        {
            // Finds the first quoted "count" key; the closing quote means a key such as "counter"
            // does not match. It then skips spaces and tabs after the colon and reads consecutive
            // digits. Example: {"count": 12,...} gives 12. A negative value, a quoted number or a
            // value too large for int gives 0.
            if (string.IsNullOrEmpty(json)) return 0;
            int idx = json.IndexOf("\"count\"", StringComparison.Ordinal);
            if (idx < 0) return 0;
            int colon = json.IndexOf(':', idx);
            if (colon < 0) return 0;
            int p = colon + 1;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t')) p++;
            int end = p;
            while (end < json.Length && char.IsDigit(json[end])) end++;
            if (end == p) return 0;
            return int.TryParse(json.Substring(p, end - p), out var n) ? n : 0;
        }

        private void SetRendezvousPill(bool online, string text)
        {
            // New brushes are built on each call. The online flag picks the dot and text colors
            // together.
            AdminRendezvousDot.Fill = new SolidColorBrush(online
                ? Color.FromRgb(0x00, 0xE6, 0x76)   // green
                : Color.FromRgb(0xFF, 0xAB, 0x40)); // amber
            // A null text becomes empty.
            AdminRendezvousText.Text = text ?? "";
            AdminRendezvousText.Foreground = new SolidColorBrush(online
                ? Color.FromRgb(0xAA, 0xDC, 0xC8)
                : Color.FromRgb(0xFF, 0xC8, 0x96));
        }

        // ---- connect-by-ID ----
        private void OnConnectById_Click(object sender, RoutedEventArgs e) => _ = ConnectByIdAsync();
        private async Task ConnectByIdAsync()
        {
            // Lookup order: announce ourselves, check the local discovery cache, run a probe and
            // sweep with four 500 ms re-checks, then do a rendezvous lookup with six attempts two
            // seconds apart. Each later step runs only if the earlier ones found nothing.
            var raw = ConnectByIdBox?.Text ?? string.Empty;
            // Non-digits are dropped, so spaced or dashed input works. Example: "123 456 789"
            // becomes 123456789 and passes, while "12-345-678" leaves eight digits and is refused
            // before any network call.
            var digits = new string(raw.Where(char.IsDigit).ToArray());
            if (digits.Length != 9) { SetConnectStatus("Enter the 9-digit Quarivio ID exactly.", false); return; }
            // The button stays disabled for the whole search and is restored in finally, whatever
            // the outcome.
            ConnectByIdBtn.IsEnabled = false;
            ConnectByIdBtn.Content = "Connecting...";
            try
            {
                FleetPeer? target = null;
                SetConnectStatus("Looking up " + FleetIdentity.FormatConnectionId(digits) + "...", true);

                // Announce our own rendezvous entry before searching for the
                // peer, so both sides can find each other.
                try
                {
                    // This uses GetOrStartRendezvous, unlike the periodic sync. Announce failures
                    // are ignored so the lookup still proceeds.
                    var ourRdv = QuarivioEngine.GetOrStartRendezvous();
                    if (ourRdv != null)
                        try { _ = await ourRdv.AnnounceAsync().ConfigureAwait(true); } catch { }
                }
                catch { }

                // First pass: local discovery cache. Fast path for peers we've
                // already seen (recent LAN probe replies).
                target = FindLocalPeer(digits);
                if (target == null)
                {
                    // Slow path: triggered probe + sweep, retried for ~2s, lets the
                    // target's response trickle in.
                    var discovery = QuarivioEngine.FleetDiscovery;
                    if (discovery != null)
                    {
                        // Discovery is started if it is not running. Start, probe and sweep are
                        // guarded separately, so a failed probe still allows the sweep and the
                        // polling.
                        try { if (!discovery.IsRunning) discovery.Start(); } catch { }
                        try { await discovery.BroadcastProbeAsync().ConfigureAwait(true); } catch { }
                        try { await discovery.SweepNowAsync().ConfigureAwait(true); } catch { }
                        // Polls the cache at most four times, 500 ms apart, and stops as soon as a
                        // match appears.
                        for (int i = 0; i < 4 && target == null; i++)
                        {
                            try { await System.Threading.Tasks.Task.Delay(500).ConfigureAwait(true); } catch { }
                            target = FindLocalPeer(digits);
                        }
                    }

                    // Third pass: server-side remote rendezvous. Primary path for
                    // peers on different networks. Retried ~6x over 12s so a peer
                    // that just opened the app has time to land its first announce.
                    if (target == null)
                    {
                        var rdv = QuarivioEngine.GetOrStartRendezvous();
                        if (rdv != null)
                        {
                            var remote = await rdv.LookupWithRetryAsync(
                                digits,
                                attempts:     6,
                                delayBetween: TimeSpan.FromSeconds(2)).ConfigureAwait(true);
                            // Only a result carrying a device ID becomes a peer. It is marked
                            // HasQuarivio and IsRemoteOnly. A default announce time is replaced
                            // with the current UTC time.
                            if (remote != null && !string.IsNullOrEmpty(remote.DeviceId))
                            {
                                var remotePeer = new FleetPeer
                                {
                                    DeviceId          = remote.DeviceId,
                                    DeviceName        = remote.DeviceName,
                                    Fingerprint       = remote.Fingerprint,
                                    StaticPublicBlob  = remote.StaticPublicBlob,
                                    Status            = FleetPeerStatus.HasQuarivio,
                                    IsRemoteOnly      = true,
                                    FirstSeen         = DateTime.UtcNow,
                                    LastSeen          = remote.AnnouncedAtUtc == default
                                                            ? DateTime.UtcNow
                                                            : remote.AnnouncedAtUtc,
                                };
                                target = remotePeer;
                                try
                                {
                                    // A failure to register is ignored. The peer is still used for
                                    // this connection.
                                    QuarivioEngine.FleetDiscovery?.RegisterRemotePeer(remotePeer);
                                }
                                catch { }
                            }
                        }
                    }
                }

                if (target == null)
                {
                    SetConnectStatus($"ID {FleetIdentity.FormatConnectionId(digits)} isn't announcing right now. " +
                                     "Confirm Quarivio is running on the target device and that its license is activated.", false);
                    return;
                }
                // ConnectToPeer only records the selection and updates the panel. No request is
                // sent until an action button is used.
                ConnectToPeer(target);
                SetConnectStatus($"Connected to {target.DeviceName ?? target.DeviceId}.", true);
                // The ID box is cleared only on success, so a failed lookup leaves the typed ID in
                // place for another try.
                ConnectByIdBox!.Text = string.Empty;
            }
            catch (Exception ex)
            {
                SetConnectStatus("Connect error: " + ex.Message, false);
                Log("Warn", "connect: " + ex.Message);
            }
            finally
            {
                ConnectByIdBtn.IsEnabled = true;
                ConnectByIdBtn.Content = "Connect";
            }
        }

        private FleetPeer? FindLocalPeer(string nineDigit)
        {
            // Scans the discovery peers one by one. A peer matches when the nine-digit ID derived
            // from its device ID equals the input ordinally. Any exception during the scan gives
            // null, which callers treat as not found.
            var discovery = QuarivioEngine.FleetDiscovery;
            if (discovery == null) return null;
            try
            {
                foreach (var p in discovery.GetPeers())
                {
                    if (p == null || string.IsNullOrEmpty(p.DeviceId)) continue;
                    if (p.Status != FleetPeerStatus.HasQuarivio) continue;
                    // Peers are matched by deriving the nine-digit ID from their device ID. Only
                    // peers reporting HasQuarivio are considered.
                    var d = FleetIdentity.DeriveConnectionId(p.DeviceId);
                    if (string.Equals(d, nineDigit, StringComparison.Ordinal)) return p;
                }
            }
            catch { }
            return null;
        }

        private void SetConnectStatus(string text, bool good)
        {
            // The good flag only picks the color; the text is written as given.
            ConnectByIdStatus.Text = text;
            ConnectByIdStatus.Foreground = new SolidColorBrush(good
                ? Color.FromRgb(0xA6, 0xE0, 0xC0)
                : Color.FromRgb(0xFF, 0xAB, 0x40));
        }

        // ---- selection state ----
        private void ConnectToPeer(FleetPeer peer)
        {
            // Replacing _connectedPeer makes any in-flight request for the previous peer discard
            // its reply. Name and ID pass through SafeDisplay, so line breaks from a peer cannot
            // break the title layout. Remote-only peers show a rendezvous label instead of an
            // address.
            _connectedPeer = peer;
            var displayName = SafeDisplay(peer.DeviceName ?? peer.DeviceId, 512);
            ConnectedTitle.Text = displayName;
            ConnectedTitle.ToolTip = displayName;
            System.Windows.Automation.AutomationProperties.SetHelpText(ConnectedTitle, displayName);
            var ip = peer.IsRemoteOnly
                ? "remote (rendezvous)"
                : (peer.IpAddress?.ToString() ?? "LAN");
            ConnectedSubtitle.Text = SafeDisplay(peer.DeviceId, 160) + "   -   " + SafeDisplay(ip, 160);
            ConnectedSubtitle.ToolTip = ConnectedSubtitle.Text;
            ConnectedPanel.Visibility = Visibility.Visible;
            DiagnosticsText.Text = "Click Pull diagnostics to fetch a live report.";
        }

        private void OnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection also invalidates any pending reply, because those handlers
            // compare the current peer by reference.
            _connectedPeer = null;
            ConnectedPanel.Visibility = Visibility.Collapsed;
            DiagnosticsText.Text = "";
        }

        private async void OnPullDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Begin and End bracket the pull. A second click while it runs is ignored, and the
            // finally re-enables the action panel even if the pull throws.
            if (!BeginConnectedRead()) return;
            try { await PullDiagnosticsAsync(); }
            finally { EndConnectedRead(); }
        }

        private async System.Threading.Tasks.Task PullDiagnosticsAsync()
        {
            // The peer is captured before authorization. A null report means no reply arrived
            // within the timeout. An exception is shown only if the same peer is still selected.
            var peer = _connectedPeer;
            if (peer == null) return;
            if (!TryAuthorizeFleetManagement(
                    "Pull read-only diagnostics from the selected enrolled device.",
                    out _,
                    out var authError))
            {
                DiagnosticsText.Text = authError!;
                return;
            }
            DiagnosticsText.Text = "Fetching diagnostics over end-to-end encryption...";
            try
            {
                var support = QuarivioEngine.FleetSupport;
                if (support == null) { DiagnosticsText.Text = "Fleet support unavailable on this build."; return; }
                var report = await support.RequestDiagnosticsAsync(peer, TimeSpan.FromSeconds(DiagnosticsTimeoutSeconds));
                if (!ReferenceEquals(_connectedPeer, peer))
                    return;
                if (report == null)
                {
                    DiagnosticsText.Text = "No response within " + DiagnosticsTimeoutSeconds + "s. Likely reasons:\n" +
                        "  - The authenticated fleet request was rejected\n" +
                        "  - Remote administration is disabled on the target\n" +
                        "  - The target is offline or unreachable";
                    return;
                }
                DiagnosticsText.Text = FormatDiagnostics(report);
            }
            catch (Exception ex)
            {
                if (ReferenceEquals(_connectedPeer, peer))
                    DiagnosticsText.Text = "Diagnostics error: " + ex.Message;
            }
        }

        private static string FormatDiagnostics(DiagnosticReport r)
        {
            // Engine names are sorted and padded to 20 characters so the RUNNING/stopped column
            // lines up. A longer name pushes only its own row's status further right.
            var sb = new System.Text.StringBuilder();
            sb.Append("Device: ").Append(r.DeviceName).Append("   v").AppendLine(r.Version);
            sb.Append("Captured: ").AppendLine(r.CapturedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            sb.Append("Active protections: ").Append(r.ActiveProtections).Append("   quarantined: ").Append(r.QuarantinedItems).AppendLine();
            sb.Append("Ledger: ").Append(r.LedgerEntries).Append("   tamper restorations: ").Append(r.TamperRestorations).AppendLine();
            sb.AppendLine();
            sb.AppendLine("Engines:");
            foreach (var kv in r.EngineRunning.OrderBy(k => k.Key))
                sb.Append("  ").Append(kv.Key.PadRight(20)).AppendLine(kv.Value ? "RUNNING" : "stopped");
            return sb.ToString();
        }

        private void OnSendNotification_Click(object sender, RoutedEventArgs e)
            => _ = SendCommandAsync(SupportCommandKind.SendNotification, "Send notification");
        private void OnRemoteQuickScan_Click(object sender, RoutedEventArgs e)
            => _ = SendCommandAsync(SupportCommandKind.RunQuickScan, "Run quick scan");
        private void OnRemoteRefreshSigs_Click(object sender, RoutedEventArgs e)
            => _ = SendCommandAsync(SupportCommandKind.RefreshSignatures, "Refresh signatures");
        private void OnRemoteRestartRT_Click(object sender, RoutedEventArgs e)
            => _ = SendCommandAsync(SupportCommandKind.RestartRealTime, "Restart real-time");

        private async void OnPullDebugLog_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same connected-read gate as diagnostics, so only one of the two pulls can
            // run at a time.
            if (!BeginConnectedRead()) return;
            try { await PullDebugLogAsync(); }
            finally { EndConnectedRead(); }
        }

        private async System.Threading.Tasks.Task PullDebugLogAsync()
        {
            var peer = _connectedPeer;
            if (peer == null) return;
            if (!TryAuthorizeFleetManagement(
                    "Pull the selected enrolled device's read-only debug log.",
                    out _,
                    out var authError))
            {
                DiagnosticsText.Text = authError!;
                return;
            }
            DiagnosticsText.Text = "Fetching debug log over end-to-end encryption...";
            try
            {
                var support = QuarivioEngine.FleetSupport;
                if (support == null) { DiagnosticsText.Text = "Fleet support unavailable on this build."; return; }
                // Asks for the last 250 log entries, with the shared timeout.
                var report = await support.RequestLogsAsync(peer, lastN: 250, timeout: TimeSpan.FromSeconds(DiagnosticsTimeoutSeconds));
                if (!ReferenceEquals(_connectedPeer, peer))
                    return;
                if (report == null) { DiagnosticsText.Text = "No response within " + DiagnosticsTimeoutSeconds + "s. Peer may be offline or rejecting requests."; return; }
                DiagnosticsText.Text = FormatLogTail(report);
            }
            catch (Exception ex)
            {
                if (ReferenceEquals(_connectedPeer, peer))
                    DiagnosticsText.Text = "Debug log error: " + ex.Message;
            }
        }

        private bool BeginConnectedRead()
        {
            // Returns false, changing nothing, when a read is already running. Otherwise it sets
            // the flag and disables the action panel. A true result must be paired with
            // EndConnectedRead in a finally.
            if (_connectedReadInProgress) return false;
            _connectedReadInProgress = true;
            if (ConnectedActionsPanel != null) ConnectedActionsPanel.IsEnabled = false;
            return true;
        }

        private void EndConnectedRead()
        {
            // Clears the flag and re-enables the action panel, undoing BeginConnectedRead.
            _connectedReadInProgress = false;
            if (ConnectedActionsPanel != null) ConnectedActionsPanel.IsEnabled = true;
        }

        private static string FormatLogTail(LogTailReport r)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Debug log from ").AppendLine(r.DeviceId ?? "?");
            // The Captured line uses this machine's current time, not a time taken from the
            // report.
            sb.Append("Captured: ").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            // A null or empty entry list prints a single placeholder line. A null severity shows
            // as INFO, and every severity is upper-cased.
            if (r.Entries == null || r.Entries.Count == 0) { sb.AppendLine("(no entries)"); return sb.ToString(); }
            foreach (var en in r.Entries)
                sb.Append("[").Append(en.At.ToLocalTime().ToString("HH:mm:ss"))
                  .Append("] [").Append((en.Severity ?? "INFO").ToUpperInvariant())
                  .Append("] [").Append(en.Source ?? "?").Append("] ")
                  .AppendLine(en.Message ?? "");
            return sb.ToString();
        }

        /// <summary>
        /// Re-prompts the administrator for their password before a
        /// management action runs. Returns false when the admin cancels
        /// or the verification fails.
        /// </summary>
        private bool TryAuthorizeFleetManagement(string action, out string? error)
            => TryAuthorizeFleetManagement(action, out _, out error);

        private bool TryAuthorizeFleetManagement(
            string action,
            out FleetManagementLeaseActor? actor,
            out string? error)
        {
            // The dialog is owned by this view's window. On failure, error carries the text
            // callers display.
            var authorized = FleetManagementReauthenticationDialog.TryAuthorizeForAction(
                Window.GetWindow(this), action, out actor, out error);
            // Success with a known actor is logged with its username and role. Logging errors are
            // swallowed, so they never change the returned result.
            if (authorized && actor != null)
            {
                try { Quarivio.Core.Logging.EventLogger.Instance.Info("FleetManagement", "Local management action authorized for " + actor.Username + " (" + actor.Role + ")"); }
                catch { }
            }
            return authorized;
        }

        private void OnCopyOutput_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var text = DiagnosticsText?.Text ?? "";
                // Empty output copies nothing. The button label is restored by a one-shot timer,
                // as in OnCopyId_Click.
                if (text.Length == 0) return;
                Clipboard.SetText(text);
                CopyOutputBtn.Content = "copied";
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                t.Tick += (s, _) => { try { CopyOutputBtn.Content = "copy"; } catch { } t.Stop(); };
                t.Start();
            }
            catch (Exception ex) { Log("Warn", "copy output: " + ex.Message); }
        }

        private void OnClearOutput_Click(object sender, RoutedEventArgs e)
        {
            DiagnosticsText.Text = "";
        }

        // ---- remote session ----
        internal static bool IsValidSessionGrant(
            FleetPeer peer,
            FleetSupport.SessionRequestResult result,
            RemotePermissions requestedPermissions,
            TimeSpan requestedDuration,
            byte[] token)
        {
            // A grant passes only if all of the following hold. It was granted for this exact
            // device ID, compared ordinally. Both permission sets are known, and the granted bits
            // are a subset of the requested ones. The duration is positive and no longer than the
            // request or the manager's maximum. The token is exactly 32 bytes. Example: requesting
            // View|Control and receiving View|Shell fails, because Shell is outside the request.
            if (peer == null || result == null || !result.Granted
                || !SupportSessionManager.IsValidDeviceId(peer.DeviceId)
                || !string.Equals(result.DeviceId, peer.DeviceId, StringComparison.Ordinal)
                || !SupportSessionManager.IsKnownPermissionSet(requestedPermissions, false)
                || !SupportSessionManager.IsKnownPermissionSet(result.GrantedPermissions, false)
                || (result.GrantedPermissions & ~requestedPermissions) != 0
                || result.Duration <= TimeSpan.Zero
                || result.Duration > requestedDuration
                || result.Duration > SupportSessionManager.MaximumSessionDuration
                || token == null || token.Length != 32)
                return false;
            // An all-zero token is never a real grant.
            int accumulated = 0;
            // OR-ing every byte visits the whole token instead of stopping at the first non-zero
            // byte. The result is zero only when all 32 bytes are zero.
            for (int i = 0; i < token.Length; i++)
                accumulated |= token[i];
            return accumulated != 0;
        }

        private async void OnStartSession_Click(object sender, RoutedEventArgs e)
        {
            // Refuses while a diagnostics or log pull is running. It does not set that flag
            // itself; the button is disabled instead.
            if (_connectedReadInProgress)
            {
                DiagnosticsText.Text = "Wait for the current device request to finish before starting a session.";
                return;
            }
            var peer = _connectedPeer;
            if (peer == null) return;
            var support = QuarivioEngine.FleetSupport;
            if (support == null) { DiagnosticsText.Text = "Fleet support unavailable."; return; }
            var manager = SupportSessionManager.Instance;
            // Only one session can exist at a time in the singleton manager. The message tells
            // apart a session already running with this device and one with another device.
            if (manager.IsActive)
            {
                DiagnosticsText.Text = manager.IsAuthorizedSender(peer.DeviceId)
                    ? "A session with this device is already active."
                    : "End the current remote session before starting another.";
                return;
            }
            if (!TryAuthorizeFleetManagement(
                    "Start a remote support session with the selected enrolled device.",
                    out _,
                    out var authError))
            {
                DiagnosticsText.Text = authError!;
                return;
            }
            var button = sender as Button;
            byte[]? sessionToken = null;
            FleetSupport.SessionRequestResult? result = null;
            // These bits are also the upper bound in IsValidSessionGrant: the peer may grant fewer
            // permissions but never more.
            var requestedPermissions = RemotePermissions.View | RemotePermissions.Control | RemotePermissions.Clipboard
                | RemotePermissions.FileTransfer | RemotePermissions.Chat | RemotePermissions.SystemInfo
                | RemotePermissions.MonitorPick | RemotePermissions.Annotate | RemotePermissions.Record
                | RemotePermissions.Shell | RemotePermissions.ProcessControl;
            var requestedDuration = TimeSpan.FromMinutes(60);
            try
            {
                if (button != null) button.IsEnabled = false;
                DiagnosticsText.Text = "Requesting user consent from " + (peer.DeviceName ?? peer.DeviceId) + "...";
                // The 180 s timeout leaves the remote user time to answer the consent prompt.
                // Other requests use the 8 s constant.
                result = await support.RequestSupportSessionAsync(peer, (int)requestedDuration.TotalMinutes, requestedPermissions, TimeSpan.FromSeconds(180));
                if (result == null) { DiagnosticsText.Text = "Session failed: no authenticated response."; return; }
                // Take the token off the result so it is wiped in one place.
                sessionToken = result.Token;
                result.Token = null;
                // A denial shows the peer's detail text. The token already moved to the local
                // variable is still wiped by finally.
                if (!result.Granted) { DiagnosticsText.Text = "Session denied: " + (result.Detail ?? "no response"); return; }
                if (!IsValidSessionGrant(peer, result, requestedPermissions, requestedDuration, sessionToken))
                {
                    DiagnosticsText.Text = "Session response failed security validation.";
                    return;
                }
                // The peer's device name is used as the label only if the manager accepts it;
                // otherwise the device ID is used.
                var adminLabel = SupportSessionManager.IsValidAdminLabel(peer.DeviceName) ? peer.DeviceName : peer.DeviceId;
                var begun = manager.Begin(peer.DeviceId, adminLabel, result.Duration, result.GrantedPermissions, sessionToken);
                // Begin can succeed and still leave the peer unauthorized. That case is torn down
                // both remotely and locally, so no half-active session remains.
                if (!begun || !manager.IsAuthorizedSender(peer.DeviceId))
                {
                    if (begun)
                    {
                        try { await support.SendSupportSessionEndAsync(peer); } catch { }
                        manager.End("Admin session authorization failed");
                    }
                    DiagnosticsText.Text = "Session could not be activated safely.";
                    return;
                }
                // The consent wait can take minutes, so the selection is checked again after
                // Begin. If it changed, the session is ended instead of opening a window for a
                // device no longer shown.
                if (!ReferenceEquals(_connectedPeer, peer))
                {
                    try { await support.SendSupportSessionEndAsync(peer); } catch { }
                    manager.End("Admin target changed during consent");
                    DiagnosticsText.Text = "Session request cancelled because the selected device changed.";
                    return;
                }
                try
                {
                    var sessionWindow = new RemoteSessionWindow(peer);
                    var owner = Window.GetWindow(this);
                    if (owner != null) sessionWindow.Owner = owner;
                    sessionWindow.Show();
                    // The monitor-list request is started without awaiting it.
                    support.RequestRemoteMonitorListAsync(peer);
                    DiagnosticsText.Text = "Session active with " + (peer.DeviceName ?? peer.DeviceId) + " - " + result.GrantedPermissions;
                }
                catch (Exception windowEx)
                {
                    try { await support.SendSupportSessionEndAsync(peer); } catch { }
                    manager.End("Session window failed");
                    DiagnosticsText.Text = "Session window failed: " + windowEx.Message;
                }
            }
            catch (Exception ex) { DiagnosticsText.Text = "Session error: " + ex.Message; }
            finally
            {
                // Runs on every path, including the early returns. The local token copy is zeroed,
                // and any token still attached to the result is zeroed and detached.
                if (sessionToken != null) Array.Clear(sessionToken, 0, sessionToken.Length);
                if (result?.Token != null)
                {
                    Array.Clear(result.Token, 0, result.Token.Length);
                    result.Token = null;
                }
                if (button != null) button.IsEnabled = true;
            }
        }

        private async System.Threading.Tasks.Task SendCommandAsync(SupportCommandKind kind, string label)
        {
            // There is no in-progress gate here, so commands can be sent while other requests are
            // pending. The reply text says executed only when a result arrives with Executed set,
            // and appends its detail when present.
            var peer = _connectedPeer;
            if (peer == null) return;
            var support = QuarivioEngine.FleetSupport;
            if (support == null) { DiagnosticsText.Text = "Fleet support unavailable."; return; }
            if (!TryAuthorizeFleetManagement(
                    label + " on the selected enrolled device.",
                    out var authError))
            {
                DiagnosticsText.Text = authError!;
                return;
            }
            DiagnosticsText.Text = label + ": sending...";
            try
            {
                var result = await support.SendCommandAsync(peer, kind, TimeSpan.FromSeconds(DiagnosticsTimeoutSeconds));
                if (!ReferenceEquals(_connectedPeer, peer))
                    return;
                DiagnosticsText.Text = label + " on " + (peer.DeviceName ?? peer.DeviceId) + ": " +
                    (result != null && result.Executed ? "executed" : "not executed") +
                    (result?.Detail == null ? "" : " - " + result.Detail);
            }
            catch (Exception ex)
            {
                if (ReferenceEquals(_connectedPeer, peer))
                    DiagnosticsText.Text = label + " error: " + ex.Message;
            }
        }
        // ---- device list ----
        private void OnRefreshDevices_Click(object sender, RoutedEventArgs e) => SafeDo("RefreshDevices manual", RefreshDevices);

        // Merges the device registry with live discovery results and rebuilds
        // the device collection, online devices first.
        private void RefreshDevices()
        {
            // A missing registry or discovery service contributes an empty list, so the view still
            // shows whatever the other source has.
            var registry = QuarivioEngine.Registry;
            var discovery = QuarivioEngine.FleetDiscovery;
            var known = registry?.All() ?? new List<DeviceRegistryEntry>();
            var livePeers = discovery != null
                ? discovery.GetPeers().Where(p => p != null && p.Status == FleetPeerStatus.HasQuarivio && !string.IsNullOrEmpty(p.DeviceId)).ToList()
                : new List<FleetPeer>();

            // Keys compare case-insensitively, so a registry entry and a live peer whose IDs
            // differ only in case collapse into one row. Registry entries go in first. Live peers
            // add only the IDs the registry lacks, using the current time as last seen.
            var map = new Dictionary<string, DeviceRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in known.Where(en => !string.IsNullOrEmpty(en.DeviceId)))
            {
                var lp = livePeers.FirstOrDefault(x => string.Equals(x.DeviceId, entry.DeviceId, StringComparison.OrdinalIgnoreCase));
                // A registry device counts as online only if a live HasQuarivio peer with the same
                // ID is present.
                map[entry.DeviceId] = BuildDeviceRow(entry.DeviceId, entry.DeviceName, lp, entry.LastSeen);
            }
            foreach (var p in livePeers)
                if (!map.ContainsKey(p.DeviceId))
                    map[p.DeviceId] = BuildDeviceRow(p.DeviceId, p.DeviceName, p, DateTime.UtcNow);

            _devices.Clear();
            // Online rows come first, then the most recent last-seen. For registry devices that
            // time comes from the registry; for unregistered live peers it is the moment of this
            // refresh.
            foreach (var row in map.Values.OrderByDescending(r => r.IsOnline).ThenByDescending(r => r.LastSeenUtc))
                _devices.Add(row);
            int online = _devices.Count(r => r.IsOnline);
            DevicesSubtitle.Text = _devices.Count == 0 ? "no devices yet" : $"{online} online   /   {_devices.Count} known";
            UpdateEmptyStates();
        }

        private DeviceRow BuildDeviceRow(string deviceId, string? deviceName, FleetPeer? lp, DateTime lastSeenUtc)
        {
            // A row is online exactly when lp is non-null. Online rows show the peer address, or
            // an in-fleet label, plus its version. Offline rows show the relative last-seen text.
            var name = deviceName ?? deviceId;
            bool online = lp != null;
            var statusBrush = new SolidColorBrush(online ? Color.FromRgb(0x4D, 0xD0, 0xE1) : Color.FromRgb(0x6B, 0x7A, 0x99));
            var statusText = online ? "ONLINE" : "offline";
            var secondary = (online && lp != null)
                ? $"{lp.IpAddress?.ToString() ?? "in-fleet"}   v{SafeDisplay(lp.Version, 80)}"
                : "last seen " + FormatAgo(lastSeenUtc);
            return new DeviceRow
            {
                DeviceId      = deviceId,
                DisplayName   = SafeDisplay(name, 512),
                IsOnline      = online,
                StatusText    = statusText,
                StatusBrush   = statusBrush,
                LastSeenUtc   = lastSeenUtc,
                SecondaryText = secondary,
                Peer          = lp,
            };
        }

        private static string FormatAgo(DateTime utc)
        {
            // The default value prints never. Example: 90 minutes ago gives "1h ago", and 30
            // seconds ago gives "just now". A future time also gives "just now", because the
            // difference is negative.
            if (utc == default) return "never";
            var d = DateTime.UtcNow - utc;
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalHours < 1)   return ((int)d.TotalMinutes) + "m ago";
            if (d.TotalDays   < 1)  return ((int)d.TotalHours)   + "h ago";
            return ((int)d.TotalDays) + "d ago";
        }

        private void OnDeviceConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag carries the device ID. Only rows with a live peer attached can
                // connect; others report that the device is offline.
                if (!(sender is Button b) || !(b.Tag is string deviceId)) return;
                var row = _devices.FirstOrDefault(r => string.Equals(r.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                if (row?.Peer == null) { SetConnectStatus("That device is offline right now.", false); return; }
                ConnectToPeer(row.Peer);
                SetConnectStatus("Connected to " + (row.Peer.DeviceName ?? row.Peer.DeviceId) + ".", true);
            }
            catch (Exception ex) { Log("Warn", "device connect: " + ex.Message); }
        }

        private void OnDeviceForget_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Asks for confirmation, removes the ID from the registry, disconnects if it was
                // the selected peer, then rebuilds the list. A peer with that ID that discovery
                // still reports live reappears on that rebuild.
                if (!(sender is Button b) || !(b.Tag is string deviceId)) return;
                if (System.Windows.MessageBox.Show("Remove this device from your records?", "Quarivio",
                        System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
                QuarivioEngine.Registry?.Forget(deviceId);
                // Null event args are acceptable here because OnDisconnect_Click does not read
                // them.
                if (_connectedPeer != null && string.Equals(_connectedPeer.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    OnDisconnect_Click(this, null!);
                RefreshDevices();
            }
            catch (Exception ex) { Log("Warn", "device forget: " + ex.Message); }
        }

        // ---- users ----
        private void RefreshUsers()
        {
            // Starts the async load without awaiting it, so SafeDo and the refresh button can call
            // it as a plain method.
            _ = RefreshUsersAsync();
        }

        private async Task RefreshUsersAsync()
        {
            // Does nothing but set a status message while a page load is already running.
            // Otherwise it always restarts at page 0, with local fallback allowed.
            if (_fleetPageReadInProgress)
            {
                SetUserStatus("Wait for the current directory page to finish loading.", false);
                return;
            }
            ResetFleetUserPaging();
            await LoadFleetUserPageAsync(targetPageIndex: 0, allowLocalFallback: true).ConfigureAwait(true);
        }

        private void ResetFleetUserPaging()
        {
            // Drops all traversal state and leaves a single empty cursor for page 0. The next load
            // therefore starts a new generation from scratch.
            _fleetDirectoryGeneration = string.Empty;
            _fleetPageIndex = 0;
            _fleetPageHasMore = false;
            _showingRemoteUsers = false;
            _fleetPageCursors.Clear();
            _fleetPageCursors.Add(string.Empty);
            _fleetPageIdentityKeys.Clear();
            _fleetTraversalIdentityKeys.Clear();
            UpdateFleetUserPager();
        }

        private async Task<bool> LoadFleetUserPageAsync(int targetPageIndex, bool allowLocalFallback)
        {
            // Fetches one directory page and accepts it only after every check passes. The checks
            // are: the generation matches, every entry normalizes with no duplicates, the identity
            // set equals any earlier read of this index, there is no overlap with other pages, the
            // caps hold, and the cursors are consistent. On any failure the grid keeps its
            // previous content unless the local fallback is allowed.
            if (_fleetPageReadInProgress)
            {
                SetUserStatus("Wait for the current directory page to finish loading.", false);
                return false;
            }
            // A page can be requested only if its cursor is known, which means page 0 or the page
            // after one accepted with HasMore. Example: after page 0 is accepted with a next
            // cursor the list holds two entries, so page 1 is allowed and page 2 is refused.
            if (targetPageIndex < 0 || targetPageIndex >= MaximumFleetUserPages || targetPageIndex >= _fleetPageCursors.Count)
            {
                SetUserStatus("That directory page is outside the verified traversal.", false);
                return false;
            }
            var lic = QuarivioSettings.Current?.LicenseKey ?? string.Empty;
            var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? string.Empty;
            if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(deviceId))
            {
                if (allowLocalFallback) PopulateLocalUsers();
                return false;
            }

            // Page 0 is requested without a generation, so the server can start a fresh snapshot.
            // Later pages pass the stored generation to stay on the same snapshot.
            var directoryGeneration = targetPageIndex == 0 ? string.Empty : _fleetDirectoryGeneration;
            var cursor = _fleetPageCursors[targetPageIndex];
            // Kept to detect whether a page-0 reload came back with a different generation.
            var priorGeneration = _fleetDirectoryGeneration;
            // The flag, the disabled grid and the pager state stay in place until finally,
            // blocking a second page load from starting meanwhile.
            _fleetPageReadInProgress = true;
            if (UserList != null) UserList.IsEnabled = false;
            UpdateFleetUserPager();
            SetUserStatus("Loading verified fleet identity page " + (targetPageIndex + 1) + "...", true);
            try
            {
                var lc = new LicenseClient();
                var page = await lc.ListFleetUsersPageAsync(lic, deviceId, directoryGeneration, cursor).ConfigureAwait(true);
                if (page == null)
                {
                    // A null page leaves the grid unchanged. The message depends on whether the
                    // lease is still fresh, which separates a lapsed verification from an
                    // unreachable server.
                    SetUserStatus(HasFreshFleetReadLease()
                            ? "Couldn't load a verified fleet identity page. The current page was not replaced."
                            : "Fleet account inventory is locked. Verify the signed-in Manager or Owner.",
                        good: false);
                    if (allowLocalFallback) PopulateLocalUsers();
                    return false;
                }

                // A restart is either flagged by the server or inferred when a page-0 reload
                // returns a different generation. Either way the traversal resets and this page is
                // handled as the new page 0.
                var restarted = page.WasRestarted || (targetPageIndex == 0 &&
                    !string.IsNullOrEmpty(priorGeneration) &&
                    !string.Equals(priorGeneration, page.DirectoryGeneration, StringComparison.Ordinal));
                if (restarted)
                {
                    ResetFleetUserPaging();
                    targetPageIndex = 0;
                    cursor = string.Empty;
                }
                // Every page must name the same snapshot. Traversal data from a
                // changing directory is rejected before the visible portion of
                // the grid is changed.
                if (!string.IsNullOrEmpty(_fleetDirectoryGeneration)
                    && !string.Equals(_fleetDirectoryGeneration, page.DirectoryGeneration, StringComparison.Ordinal))
                {
                    SetUserStatus("The fleet directory changed unexpectedly. No partial page was shown.", good: false);
                    return false;
                }
                // The generation is stored before the page checks run. If a later check fails, the
                // next call in this traversal still compares against this value.
                _fleetDirectoryGeneration = page.DirectoryGeneration;
                // Validate the entire page before removing its previous
                // contents. This keeps the account grid atomic: malformed data
                // or a cursor mismatch leaves the already displayed page intact.
                var pageIdentityKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                // Each username must normalize. Duplicates are detected on the normalized identity
                // key, not the display form, so two names that normalize to the same key count as
                // duplicates.
                foreach (var candidate in page.Users)
                {
                    if (candidate == null
                        || !Quarivio.Identity.UsernameIdentity.TryNormalize(candidate.Username, out var candidateDisplay, out var candidateIdentity)
                        || !pageIdentityKeys.Add(candidateIdentity))
                    {
                        SetUserStatus("The fleet directory returned a duplicate or malformed identity. No partial page was shown.", false);
                        return false;
                    }
                }
                // A page index read before must return exactly the same key set. A first visit
                // must not push the total past MaximumFleetUsers or repeat a key from another
                // page, and only then is it recorded.
                if (_fleetPageIdentityKeys.TryGetValue(targetPageIndex, out var expectedPage))
                {
                    if (!expectedPage.SetEquals(pageIdentityKeys))
                    {
                        SetUserStatus("A directory page changed without a generation update. No partial page was shown.", false);
                        return false;
                    }
                }
                else
                {
                    var nextTraversalCount = _fleetTraversalIdentityKeys.Count + pageIdentityKeys.Count;
                    if (nextTraversalCount > MaximumFleetUsers || pageIdentityKeys.Any(identityKey => _fleetTraversalIdentityKeys.Contains(identityKey)))
                    {
                        SetUserStatus("The verified fleet traversal repeated or exceeded its account limit. No partial page was shown.", false);
                        return false;
                    }
                    _fleetPageIdentityKeys[targetPageIndex] = pageIdentityKeys;
                    foreach (var identityKey in pageIdentityKeys)
                        _fleetTraversalIdentityKeys.Add(identityKey);
                }

                if (page.HasMore)
                {
                    // Refuses to record a cursor that would lead to a page index at or past the
                    // cap. It also refuses to continue once the traversal already holds the
                    // maximum number of identities.
                    if (targetPageIndex + 1 >= MaximumFleetUserPages || _fleetTraversalIdentityKeys.Count >= MaximumFleetUsers)
                    {
                        SetUserStatus("The fleet directory exceeded its verified traversal limit. No partial page was shown.", false);
                        return false;
                    }
                    var nextPageNeeded = targetPageIndex + 1;
                    // On the first acceptance of a page with more to come, its next cursor is
                    // appended. On a revisit, the stored cursor must match the one returned now.
                    if (_fleetPageCursors.Count == nextPageNeeded)
                        _fleetPageCursors.Add(page.NextCursor);
                    else if (!string.Equals(_fleetPageCursors[nextPageNeeded], page.NextCursor, StringComparison.Ordinal))
                    {
                        SetUserStatus("The fleet directory cursor changed without a generation update. No partial page was shown.", false);
                        return false;
                    }
                }
                else if (_fleetPageCursors.Count > targetPageIndex + 1)
                {
                    SetUserStatus("The fleet directory ended inconsistently. No partial page was shown.", false);
                    return false;
                }

                // This is the only point where the grid is replaced, after every check has passed.
                PopulateRemoteFleetUsers(page.Users);
                _fleetPageIndex = targetPageIndex;
                _fleetPageHasMore = page.HasMore;
                _showingRemoteUsers = true;
                UpdateEmptyStates();
                UpdateFleetUserPager();
                SetUserStatus((restarted
                        ? "Directory changed safely; restarted at page 1. "
                        : string.Empty) +
                    "Showing " + page.Users.Count + " fleet " + (page.Users.Count == 1 ? "identity" : "identities")
                    + " on page " + (targetPageIndex + 1) + (page.HasMore ? ". More identities are available." : ". End of directory."),
                    good: true);
                return true;
            }
            catch (Exception ex)
            {
                Log("Warn", "LoadFleetUserPageAsync: " + ex.Message);
                SetUserStatus("Fleet identity refresh failed. The current page was not replaced.", good: false);
                if (allowLocalFallback) PopulateLocalUsers();
                return false;
            }
            finally
            {
                // The grid is re-enabled only if no account action is still running.
                // UserActionAsync's finally applies the same rule in reverse.
                _fleetPageReadInProgress = false;
                if (UserList != null) UserList.IsEnabled = !_userActionInProgress;
                UpdateFleetUserPager();
            }
        }

        private void PopulateRemoteFleetUsers(System.Collections.Generic.IEnumerable<LicenseClient.FleetUserSummary> remoteUsers)
        {
            // An entry counts as enrolled when it carries a bound hardware ID prefix. Unenrolled
            // entries are labelled as needing review. Remote rows are never marked locked, and
            // UserActionAsync refuses unlock for them.
            _users.Clear();
            foreach (var r in remoteUsers ?? Enumerable.Empty<LicenseClient.FleetUserSummary>())
            {
                if (r == null) continue;
                var isEnrolled = !string.IsNullOrEmpty(r.BoundHwidPrefix);
                var roleText = RoleName(r.Role);
                // created/claimed timestamps are sanitized client-side, but
                // a hostile or malfunctioning server could still feed in
                // 9-billion-second values. Encapsulate DateTime arithmetic
                // so a single overflow can't strand half the row population.
                string createdDate;
                try
                {
                    // Unix seconds are added to the epoch and converted to local time. Zero or
                    // negative values give a dash. A value out of DateTime range throws inside the
                    // try, and the catch also gives a dash.
                    createdDate = r.CreatedUnix <= 0 ? "-" : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(r.CreatedUnix).ToLocalTime().ToString("yyyy-MM-dd");
                }
                catch { createdDate = "-"; }
                string claimedText;
                try
                {
                    // If the claimed time cannot be converted, the fallback text keeps the
                    // enrolled prefix but drops the time.
                    claimedText = isEnrolled
                        ? "enrolled " + (r.ClaimedUnix <= 0 ? "?" : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(r.ClaimedUnix).ToLocalTime().ToString("yyyy-MM-dd HH:mm")) + " on device " + r.BoundHwidPrefix + "..."
                        : "legacy unassigned record - remove and enroll from the target device";
                }
                catch { claimedText = isEnrolled ? "enrolled on device " + r.BoundHwidPrefix + "..." : "legacy unassigned record - remove and enroll from the target device"; }
                // Numeric roles outside 0 to 3 are stored on the row as role 0.
                _users.Add(new UserRow
                {
                    Username     = r.Username,
                    Role         = (UserRole)(r.Role < 0 || r.Role > 3 ? 0 : r.Role),
                    HeaderText   = SafeDisplay(r.Username, 320) + "   (" + roleText + ")",
                    DetailText   = "created " + createdDate + "   -   " + claimedText,
                    StatusText   = isEnrolled ? "ENROLLED" : "NEEDS REVIEW",
                    StatusBrush  = new SolidColorBrush(isEnrolled ? Color.FromRgb(0x00, 0xE6, 0x76) : Color.FromRgb(0xFF, 0xC8, 0x90)),
                    IsLocked     = false,
                    IsClaimed    = isEnrolled,
                    IsRemote     = true,
                });
            }
        }

        private async void OnUserPreviousPage_Click(object sender, RoutedEventArgs e)
        {
            // Loads without local fallback, so a failed page keeps the current fleet page visible.
            if (_fleetPageIndex <= 0) return;
            await LoadFleetUserPageAsync(_fleetPageIndex - 1, allowLocalFallback: false).ConfigureAwait(true);
        }

        private async void OnUserNextPage_Click(object sender, RoutedEventArgs e)
        {
            // Next is possible only while the last accepted page reported HasMore. A failed load
            // leaves the current page in place.
            if (!_fleetPageHasMore) return;
            await LoadFleetUserPageAsync(_fleetPageIndex + 1, allowLocalFallback: false).ConfigureAwait(true);
        }

        private void OnUserRefreshPage_Click(object sender, RoutedEventArgs e) => RefreshUsers();

        private void UpdateFleetUserPager()
        {
            // Buttons are enabled only when neither a page load nor an account action is running.
            // Previous also needs a page before this one, and Next needs the server's HasMore. The
            // caption shows the one-based page number.
            if (FleetUserPager != null)
                FleetUserPager.Visibility = _showingRemoteUsers ? Visibility.Visible : Visibility.Collapsed;
            var idle = !_fleetPageReadInProgress && !_userActionInProgress;
            if (FleetUserPrevious != null) FleetUserPrevious.IsEnabled = idle && _showingRemoteUsers && _fleetPageIndex > 0;
            if (FleetUserNext != null) FleetUserNext.IsEnabled = idle && _showingRemoteUsers && _fleetPageHasMore;
            if (FleetUserRefresh != null) FleetUserRefresh.IsEnabled = idle;
            if (FleetUserPageText != null)
                FleetUserPageText.Text = "Page " + (_fleetPageIndex + 1) + "   -   " + FleetUserPageSize + " identities maximum";
        }

        private void PopulateLocalUsers()
        {
            // Resets paging first, which hides the pager. Local accounts are then listed sorted by
            // username.
            ResetFleetUserPaging();
            _users.Clear();
            var store = QuarivioEngine.Users;
            if (store != null)
            {
                foreach (var u in store.ListUsers().OrderBy(x => x?.Username))
                {
                    if (u == null) continue;
                    var isEnrolled = !string.IsNullOrEmpty(u.BoundHwid);
                    _users.Add(new UserRow
                    {
                        Username = u.Username, Role = u.Role,
                        HeaderText = SafeDisplay(u.Username, 320) + "   (" + u.Role + ", local)",
                        DetailText = "created " + u.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd") + "   last login " + (u.LastLoginAt == DateTime.MinValue ? "never" : u.LastLoginAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")),
                        StatusText = u.IsLocked ? "LOCKED" : (isEnrolled ? "BOUND" : "UNBOUND"),
                        StatusBrush = new SolidColorBrush(u.IsLocked ? Color.FromRgb(0xFF, 0x70, 0x70) : (isEnrolled ? Color.FromRgb(0x00, 0xE6, 0x76) : Color.FromRgb(0xFF, 0xC8, 0x90))),
                        IsLocked = u.IsLocked, IsClaimed = isEnrolled, IsRemote = false,
                    });
                }
            }
            UpdateEmptyStates();
        }

        private static string RoleName(int r)
        {
            // These are thresholds, not exact matches. Example: 5 gives Owner, and -1 gives
            // EndUser.
            if (r >= 3) return "Owner";
            if (r >= 2) return "Manager";
            if (r >= 1) return "Staff";
            return "EndUser";
        }

        /// <summary>
        /// Entry point for the row buttons. The task is not awaited, and a null row is handled
        /// inside UserActionAsync.
        /// </summary>
        private void OnUserAction(UserRow row, string action) => _ = UserActionAsync(row, action);

        private async Task UserActionAsync(UserRow row, string action)
        {
            // One flag serializes all account actions and disables the grid. Checks run before
            // re-authentication: a known action and non-empty name, no unlock on fleet rows, no
            // removal of the signed-in username (ignoring case), and a confirmation for removal.
            if (_userActionInProgress)
            {
                SetUserStatus("Wait for the current account action to finish.", good: false);
                return;
            }
            _userActionInProgress = true;
            if (UserList != null) UserList.IsEnabled = false;
            try
            {
                var name = row?.Username;
                if (string.IsNullOrEmpty(name)) return;
                if (action != "unlock" && action != "remove") return;
                // Local and remote accounts are separate namespaces. A stale or
                // forged row must not reach the opposite deletion authority.
                if (action == "unlock" && row!.IsRemote)
                { SetUserStatus("Fleet identities cannot be unlocked through the local credential vault.", false); return; }
                if (action == "remove" && string.Equals(name, _authenticatedUsername, StringComparison.OrdinalIgnoreCase))
                { SetUserStatus("The currently signed-in account cannot be removed from this session.", false); return; }
                if (action == "remove")
                {
                    var scope = row!.IsRemote ? "the fleet" : "this device";
                    var confirm = System.Windows.MessageBox.Show(
                        "Remove '" + name + "' from " + scope + "?", "Quarivio",
                        System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation);
                    if (confirm != System.Windows.MessageBoxResult.OK) return;
                }
                // Every account action re-verifies the signed-in admin first.
                if (!TryAuthorizeFleetManagement(
                        (char.ToUpperInvariant(action[0]) + action.Substring(1)) + (row!.IsRemote ? " fleet identity '" : " local account '") + SafeDisplay(name, 128) + "'.",
                        out var authorizedManager,
                        out var authError))
                { SetUserStatus(authError!, good: false); return; }
                var store = QuarivioEngine.Users;
                var lic = QuarivioSettings.Current?.LicenseKey ?? "";
                var did = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                var lc = new LicenseClient();
                switch (action)
                {
                    case "unlock":
                        // A false result is explained by the vault state. A missing or unavailable
                        // store is reported as a commit failure; otherwise the user was not found.
                        if (store == null || !store.UnlockUser(name)) { SetUserStatus((store == null || !store.IsAvailable) ? "Protected credential vault could not commit the unlock." : "User was not found; nothing was unlocked.", false); break; }
                        SetUserStatus("Unlocked " + name + " locally.", true);
                        break;
                    case "remove":
                        // Fleet removal sends the verified admin's username together with the
                        // target. It needs both the license key and the device ID.
                        if (row.IsRemote)
                        {
                            if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(did)) { SetUserStatus("License or device identity is unavailable; no fleet account was removed.", false); break; }
                            var (ok, err) = await lc.RemoveFleetUserAsync(lic, did, authorizedManager!.Username, name).ConfigureAwait(true);
                            if (!ok) SetUserStatus("Fleet account was not removed: " + (err ?? "server rejected the request"), false);
                            else SetUserStatus("Removed " + name + " from the fleet.", true);
                        }
                        else
                        {
                            if (store == null || !store.IsAvailable) { SetUserStatus("Protected credential vault is unavailable; no local account was removed.", false); break; }
                            // This management UI is for ordinary identities
                            // only. Privileged roles are never hidden in the
                            // collection; the store performs the final refusal
                            // even if another local process changes the role.
                            var account = store.GetUser(name);
                            // The account snapshot is cleared in finally on every path, including
                            // when the checks refuse the removal.
                            try
                            {
                                // Compares the freshly read store record with the clicked row
                                // before removing. TryRemoveNonPrivilegedUser is then given the
                                // record's own name and role, not the row's.
                                if (!CanRemoveLocalAccount(row!, account, out var localAccountError))
                                { SetUserStatus(localAccountError!, false); break; }
                                if (!store.TryRemoveNonPrivilegedUser(account!.Username, account.Role, out var storeError))
                                { SetUserStatus(storeError + " Nothing was removed.", false); break; }
                                SetUserStatus("Removed " + name + " from this device.", true);
                            }
                            finally { UserCredentialStore.ClearAccountSnapshot(account); }
                        }
                        break;
                }
                // The grid reloads page 0 after every outcome inside the switch, including
                // refusals that break out of it.
                await RefreshUsersAsync();
            }
            catch (Exception ex) { SetUserStatus("Error: " + ex.Message, false); }
            finally
            {
                // Clears the flag and re-enables the grid only if no page load is still running,
                // then refreshes the pager buttons.
                _userActionInProgress = false;
                if (UserList != null) UserList.IsEnabled = !_fleetPageReadInProgress;
                UpdateFleetUserPager();
            }
        }

        internal static bool CanRemoveLocalAccount(UserRow row, UserAccount? currentTarget, out string? error)
        {
            // The row and the current record must name the same account, both ordinally and under
            // UsernameIdentity.Equals, and carry the same role; otherwise the row is treated as
            // stale. Shared-credential accounts are refused. So is any role at or above Manager,
            // compared as raw byte values.
            error = null;
            if (row == null || row.IsRemote || currentTarget == null
                || string.IsNullOrWhiteSpace(row.Username)
                || !string.Equals(row.Username, currentTarget.Username, StringComparison.Ordinal)
                || !Quarivio.Identity.UsernameIdentity.Equals(row.Username, currentTarget.Username)
                || row.Role != currentTarget.Role)
            {
                error = "The local account identity or role changed; refresh and authenticate again.";
                return false;
            }
            if (currentTarget.SharedCredential)
            {
                error = "Shared or ambiguous local identities cannot be removed from Fleet Admin.";
                return false;
            }
            if ((byte)currentTarget.Role >= (byte)UserRole.Manager)
            {
                // Ordinary cleanup never changes security authority. The raw
                // role check here is defense in depth for a stale in-memory row.
                error = "Privileged identities cannot be removed here. The bound Owner must use permanent seat deletion in Settings.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// The row itself is the button's Tag. A missing tag becomes a null row, which
        /// UserActionAsync ignores.
        /// </summary>
        private void OnUserUnlock_Click(object sender, RoutedEventArgs e) => OnUserAction((sender as Button)?.Tag as UserRow, "unlock");
        private void OnUserRemove_Click(object sender, RoutedEventArgs e) => OnUserAction((sender as Button)?.Tag as UserRow, "remove");

        private void SetUserStatus(string text, bool good)
        {
            // The good flag only picks the color.
            UserStatus.Text = text;
            UserStatus.Foreground = new SolidColorBrush(good ? Color.FromRgb(0xA6, 0xE0, 0xC0) : Color.FromRgb(0xFF, 0xAB, 0x40));
        }

        // ---- subscribers ----
        private void AttachSubscribers()
        {
            // Guarded by _subscribed, so repeated loads attach only once. Both handlers hop onto
            // the view's dispatcher with BeginInvoke, so the message box and the list rebuild run
            // on the UI thread whichever thread raises the event.
            if (_subscribed) return;
            _subscribed = true;
            var ps = QuarivioEngine.FleetSupport;
            if (ps != null)
            {
                _onNotification = (s, msg) =>
                    this.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        try { System.Windows.MessageBox.Show(msg ?? "(empty)", "Quarivio Notification", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); } catch { }
                    }));
                ps.InboundNotificationReceived += _onNotification;
            }
            var reg = QuarivioEngine.Registry;
            if (reg != null)
            {
                // Each registry change triggers a full RefreshDevices under SafeDo.
                _onRegistryChanged = (s, e) => this.Dispatcher.BeginInvoke(new System.Action(() => SafeDo("RefreshDevices(reg)", RefreshDevices)));
                reg.Changed += _onRegistryChanged;
            }
        }

        private void DetachSubscribers()
        {
            // The services are read again at detach time. The stored delegates are removed and
            // then cleared, even if removal throws.
            if (!_subscribed) return;
            _subscribed = false;
            try
            {
                var ps = QuarivioEngine.FleetSupport;
                if (ps != null && _onNotification != null) ps.InboundNotificationReceived -= _onNotification;
                var reg = QuarivioEngine.Registry;
                if (reg != null && _onRegistryChanged != null) reg.Changed -= _onRegistryChanged;
            }
            catch { }
            _onNotification = null; _onRegistryChanged = null;
        }

        // ---- fleet audit feed ----
        // Polled on the refresh tick (~8s); each read continues from the
        // cursor returned by the previous page.
        private void OnRefreshAudit_Click(object sender, RoutedEventArgs e)
        {
            // The authorization failure message is written to both the audit and the
            // policy-history status, since one click refreshes both.
            if (!TryAuthorizeFleetManagement(
                    "Refresh the protected fleet audit and policy history.",
                    out _,
                    out var authError))
            {
                var message = ProtectedReadAuthorizationMessage("Fleet audit", authError);
                FleetAuditStatus.Text = message;
                PolicyHistoryStatus.Text = message;
                return;
            }
            FleetAuditStatus.Text = "Refreshing authenticated fleet audit events...";
            PolicyHistoryStatus.Text = "Refreshing protected policy history...";
            RefreshAuditFeed();
            RefreshPolicyHistory();
        }

        // Clears the on-screen feed (server-side history is untouched).
        private void OnClearAuditFeed_Click(object sender, RoutedEventArgs e)
        {
            // _lastAuditCursor is left unchanged. The next poll continues after the last page
            // read, so cleared events are not fetched again.
            _auditEntries.Clear();
            UpdateEmptyStates();
        }

        private async void RefreshAuditFeed()
        {
            try
            {
                // Reads up to 100 events after the stored cursor. A null page leaves the cursor
                // unchanged, so the same range is requested next time. An empty page still
                // advances the cursor.
                var lic = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(deviceId)) return;
                var lc = new LicenseClient();
                var page = await lc.ListAuditPageAsync(lic, deviceId, _lastAuditCursor, 100);
                if (page == null) { FleetAuditStatus.Text = HasFreshFleetReadLease() ? "Couldn't reach the configured fleet audit service." : "Audit history is locked. Verify the signed-in Manager or Owner."; return; }
                var entries = page.Entries;
                if (entries.Count == 0)
                {
                    _lastAuditCursor = page.NextCursor;
                    FleetAuditStatus.Text = "No new authenticated fleet audit events were returned.";
                    return;
                }
                // Oldest first, each inserted at the top, so the newest ends up first.
                foreach (var en in entries.OrderBy(x => x.At))
                {
                    // Event times are Unix seconds and are shown only as local clock time.
                    var t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(en.At);
                    var header = (en.Username ?? "(server)") + "  -  " + (en.Kind ?? "Info");
                    // Shows the first eight characters of the device ID; shorter IDs are shown
                    // whole.
                    var detail = en.Message + (en.DeviceId != null ? "   @ " + en.DeviceId.Substring(0, Math.Min(8, en.DeviceId.Length)) : "");
                    _auditEntries.Insert(0, new FleetAuditRow
                    {
                        HeaderText  = header,
                        DetailText  = detail,
                        TimeText    = t.ToLocalTime().ToString("HH:mm:ss"),
                        StatusBrush = ColorForAuditKind(en.Kind),
                    });
                }
                _lastAuditCursor = page.NextCursor;
                // Caps the feed at 200 rows. Removal starts at the bottom, where the oldest rows
                // sit.
                while (_auditEntries.Count > 200)
                    _auditEntries.RemoveAt(_auditEntries.Count - 1);
                FleetAuditStatus.Text = entries.Count + " authenticated fleet audit event" + (entries.Count == 1 ? "" : "s") + " returned."
                    + (page.HasMore ? " More events are queued for the next refresh." : string.Empty);
                UpdateEmptyStates();
            }
            catch (Exception ex) { FleetAuditStatus.Text = "Fleet audit refresh failed: " + SafeDisplay(ex.Message, 240); Log("Warn", "RefreshAuditFeed: " + ex.Message); }
        }

        // ---- empty states ----
        private void UpdateEmptyStates()
        {
            try
            {
                // Each placeholder is visible exactly when its collection is empty. Errors are
                // swallowed because this runs from many paths.
                DevicesEmpty.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                FleetAuditEmpty.Visibility = _auditEntries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UserEmpty.Visibility = _users.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        private void SafeDo(string label, Action action)
        {
            // Logs the label with the message and does not rethrow. A sequence of SafeDo calls
            // therefore keeps going after one fails.
            try { action(); }
            catch (Exception ex) { Log("Warn", label + ": " + ex.Message); }
        }

        private static void Log(string kind, string msg)
        {
            try
            {
                // Kind "Error", in any case, goes to the error channel; every other kind is logged
                // as a warning. Logger failures are ignored.
                if (string.Equals(kind, "Error", StringComparison.OrdinalIgnoreCase))
                    Quarivio.Core.Logging.EventLogger.Instance.Error("AdminView", msg);
                else
                    Quarivio.Core.Logging.EventLogger.Instance.Warning("AdminView", msg);
            }
            catch { }
        }

        /// <summary>Single sanitizer used by row templates: replaces line
        /// breaks with spaces, trims, and caps the length.</summary>
        private static string SafeDisplay(string? value, int max)
        {
            // Example with max 10: a 12-character value keeps 7 characters plus "...", for 10 in
            // total. With max below 3 the result is just "...".
            var s = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= max ? s : s.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        private static System.Windows.Media.Brush ColorForAuditKind(string? kind)
        {
            // Order matters. "loginfail" is tested before "login", so "LoginFailed" lowercases to
            // "loginfailed" and gets the failure color, not the login one. Anything matching no
            // test gets the final default brush.
            var k = (kind ?? "").ToLowerInvariant();
            if (k.Contains("detect")) return new SolidColorBrush(Color.FromRgb(0xFF, 0x5A, 0x5A));
            if (k.Contains("loginfail")) return new SolidColorBrush(Color.FromRgb(0xFF, 0xAB, 0x40));
            if (k.Contains("login")) return new SolidColorBrush(Color.FromRgb(77, 208, 225));
            if (k.Contains("policy") || k.Contains("setting")) return new SolidColorBrush(Color.FromRgb(0x7C, 0x4D, 0xFF));
            if (k.Contains("revoke") || k.Contains("delete")) return new SolidColorBrush(Color.FromRgb(0xFF, 0x70, 0x70));
            return new SolidColorBrush(Color.FromRgb(0, 230, 118));
        }

        // ---- fleet policy push + telemetry ----

        /// <summary>Human-managed "push policy to fleet" panel. Each row's
        /// Mode combo is one of "on" / "off" / "unmanaged"; unmanaged
        /// fields are left out of the push entirely.</summary>
        private void BuildPolicyFieldRows()
        {
            // Clears first so a second call cannot duplicate rows. Every row starts as unmanaged.
            _policyFields.Clear();
            foreach (var (label, field) in PolicyFieldsCatalog)
                _policyFields.Add(new PolicyFieldRow { Label = label, FieldName = field, Mode = "unmanaged" });
        }

        /// <summary>Reads the currently managed fields from settings and
        /// hydrates the ManagedPolicy panel so the admin sees what's
        /// already pushed.</summary>
        private async void LoadCurrentPolicy()
        {
            try
            {
                // Does nothing without a license, a device ID or the state service.
                var lic = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(deviceId)) return;
                var version = QuarivioSettings.Current?.LastPolicyVersion ?? 0;
                var snapshot = Quarivio.Core.Fleet.FleetStateService.Instance;
                if (snapshot == null) return;
                var managedFields = QuarivioSettings.Current?.ManagedFieldsSet ?? new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in _policyFields)
                {
                    if (managedFields.Contains(row.FieldName))
                    {
                        // A managed field shows on only when its stored value parses as boolean
                        // true. Any other value, including unparsable text, shows off.
                        var v = Quarivio.Core.Fleet.FleetStateService.GetSettingValue(row.FieldName);
                        row.Mode = (bool.TryParse(v, out var b) && b) ? "on" : "off";
                    }
                    else row.Mode = "unmanaged";
                }
                ManagedPolicyStatus.Text = version > 0
                    ? "Policy v" + version + " active. " + managedFields.Count + " managed fields."
                    : "No policy pushed yet.";
                // Rows were changed in place, so the list is told to re-read them.
                ManagedPolicyList.Items.Refresh();
                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex) { ManagedPolicyStatus.Text = "Policy state unavailable: " + SafeDisplay(ex.Message, 240); Log("Warn", "LoadCurrentPolicy: " + ex.Message); }
        }

        private async void OnPushPolicy_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled controls cover the whole push.
            if (_policyPushInProgress) return;
            _policyPushInProgress = true;
            var button = sender as Button;
            if (button != null) button.IsEnabled = false;
            if (ManagedPolicyList != null) ManagedPolicyList.IsEnabled = false;
            try
            {
                var lic = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(deviceId)) { ManagedPolicyStatus.Text = "License or device not ready."; return; }
                if (!TryAuthorizeFleetManagement(
                        "Publish a server-managed protection policy to opted-in fleet devices.",
                        out var authorizedManager,
                        out var authError))
                { ManagedPolicyStatus.Text = authError!; return; }
                var fields = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var managedFields = new System.Collections.Generic.List<string>();
                // Only rows set to on or off are sent, as the strings "True" or "False", and their
                // names form the managed list. Example: rows on, off and unmanaged send two fields
                // and leave the third out.
                foreach (var row in _policyFields)
                {
                    if (string.Equals(row.Mode, "on", StringComparison.OrdinalIgnoreCase))
                    {
                        managedFields.Add(row.FieldName);
                        fields[row.FieldName] = "True";
                    }
                    else if (string.Equals(row.Mode, "off", StringComparison.OrdinalIgnoreCase))
                    {
                        managedFields.Add(row.FieldName);
                        fields[row.FieldName] = "False";
                    }
                    // "unmanaged" rows are left out of the push.
                }
                ManagedPolicyStatus.Text = "Pushing policy (" + managedFields.Count + " fields)...";
                var svc = Quarivio.Core.Fleet.FleetStateService.Instance;
                bool ok = false;
                // A missing state service leaves ok false, which is reported as a failed push.
                // Policy history is refreshed only after a successful push.
                if (svc != null) ok = await svc.PushPolicyAsync(fields, managedFields, authorizedManager!.Username);
                ManagedPolicyStatus.Text = ok
                    ? "Pushed " + managedFields.Count + " managed fields. Devices will pull within 30s."
                    : "Push failed (check server / role).";
                if (ok)
                {
                    try { RefreshPolicyHistory(); } catch { /* best effort */ }
                }
            }
            catch (Exception ex) { ManagedPolicyStatus.Text = "Push error: " + ex.Message; }
            finally
            {
                _policyPushInProgress = false;
                if (button != null) button.IsEnabled = true;
                if (ManagedPolicyList != null) ManagedPolicyList.IsEnabled = true;
            }
        }

        private async void RefreshFleetTelemetry()
        {
            try
            {
                var lic = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(deviceId)) return;
                var lc = new LicenseClient();
                // Rows are cleared only after a non-null snapshot arrives, so a failed read keeps
                // the previous rows. Devices are listed by most recent report first.
                var summaries = await lc.SnapshotFleetDevicesAsync(lic, deviceId);
                if (summaries == null) { FleetTelemetrySubtitle.Text = HasFreshFleetReadLease() ? "Couldn't reach the configured fleet service." : "Device health refresh is locked. Verify the signed-in Manager or Owner."; return; }
                _telemetry.Clear();
                var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                foreach (var s in summaries.OrderByDescending(x => x.LastPushUnix))
                {
                    var ageSec = now - s.LastPushUnix;
                    // A report time more than 30s in the future is not trusted;
                    // a device counts as online when it reported within 90s.
                    bool reportTimeValid = s.LastPushUnix > 0 && ageSec >= -30;
                    // Example with now at 1000: a report at 950 is 50 s old and online. A report
                    // at 1020 is 20 s ahead; it is still valid, shown with age 0 and online. A
                    // report at 1040 is 40 s ahead and shows as unavailable. A report at 880 shows
                    // "last seen 2m ago".
                    long displayAge = Math.Max(0L, ageSec);
                    bool online = reportTimeValid && displayAge < 90;
                    var status = online ? "online" : (reportTimeValid ? "last seen " + FormatAgo(displayAge) + " ago" : "report time unavailable");
                    _telemetry.Add(new FleetTelemetryRow
                    {
                        DeviceId     = s.DeviceId,
                        HeaderText   = SafeDisplay(string.IsNullOrEmpty(s.Machine) ? "(device)" : s.Machine, 256) + "   v" + SafeDisplay(s.AppVersion ?? "?", 80),
                        SubText      = SafeDisplay(string.IsNullOrEmpty(s.Username) ? "no user" : s.Username, 256) + "   -   " + (s.DeviceId?.Substring(0, Math.Min(8, s.DeviceId?.Length ?? 0)) ?? "?"),
                        OnlineBrush  = new SolidColorBrush(online ? Color.FromRgb(0, 230, 118) : Color.FromRgb(0x6B, 0x7A, 0x99)),
                        ThreatsToday = s.ThreatsBlockedToday.ToString("N0"),
                        FilesToday   = s.FilesScannedToday.ToString("N0"),
                        Quarantine   = s.QuarantinedCount.ToString("N0"),
                        Uptime       = FormatUptime(s.UptimeSeconds),
                        LastSeen     = status,
                    });
                }
                FleetTelemetrySubtitle.Text = summaries.Count == 0
                    ? "no devices reporting yet"
                    : summaries.Count + " devices reporting";
                FleetTelemetryEmpty.Visibility = summaries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { FleetTelemetrySubtitle.Text = "Device health refresh failed: " + SafeDisplay(ex.Message, 240); Log("Warn", "RefreshFleetTelemetry: " + ex.Message); }
        }

        private void OnRefreshTelemetry_Click(object sender, RoutedEventArgs e)
        {
            // After authorization this also reloads the local policy state, which does not depend
            // on the lease.
            if (!TryAuthorizeFleetManagement(
                    "Refresh protected fleet device health telemetry.",
                    out _,
                    out var authError))
            {
                FleetTelemetrySubtitle.Text = ProtectedReadAuthorizationMessage("Device health", authError);
                return;
            }
            FleetTelemetrySubtitle.Text = "Refreshing protected device health...";
            RefreshFleetTelemetry();
            LoadCurrentPolicy();
        }

        // ---- fleet update deployment ----

        private void OnRefreshDeployments_Click(object sender, RoutedEventArgs e)
        {
            // The authorization message is written to the deployment status, and nothing is
            // fetched on failure.
            if (!TryAuthorizeFleetManagement(
                    "Refresh protected fleet update deployment history.",
                    out _,
                    out var authError))
            {
                UpdateDeployStatus.Text = ProtectedReadAuthorizationMessage("Deployment history", authError);
                return;
            }
            UpdateDeployStatus.Text = "Refreshing protected deployment history...";
            RefreshDeployments();
        }

        private async void OnPushUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Steps in order: flag and button guard, license and device check, re-authentication,
            // file pick and extension check. The artifact is then read, hashed and validated
            // against the running executable and its version, and the admin confirms. The bytes
            // are zeroed on cancel and after the publish call.
            if (_updatePushInProgress) return;
            _updatePushInProgress = true;
            var button = sender as Button;
            if (button != null) button.IsEnabled = false;
            try
            {
                var lic = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(deviceId)) { UpdateDeployStatus.Text = "License or device not ready."; return; }
                if (!TryAuthorizeFleetManagement(
                        "Publish a verified Quarivio application update to the fleet.",
                        out var authorizedManager,
                        out var authError))
                { UpdateDeployStatus.Text = authError!; return; }
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select a trusted, newer Quarivio executable",
                    Filter = "Quarivio executable (*.exe)|*.exe",
                    DefaultExt = ".exe",
                    CheckFileExists = true,
                    Multiselect = false,
                };
                if (ofd.ShowDialog(Window.GetWindow(this)) != true) return;
                // The dialog's filter does not stop other names being typed, so the extension is
                // checked again.
                if (!ofd.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { UpdateDeployStatus.Text = "Only Quarivio application executables can be deployed."; return; }
                byte[] artifact;
                string version;
                try
                {
                    artifact = LicenseClient.ReadPublishArtifact(ofd.FileName);
                    var artifactSha256 = LicenseClient.ComputeSha256Hex(artifact);
                    version = UpdatePipelineGuard.ReadExecutableVersion(ofd.FileName);
                    var currentExecutable = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // Any exception from reading or validation rejects the update with its
                    // message, and nothing is uploaded.
                    UpdatePipelineGuard.ValidateExecutableArtifact(
                        ofd.FileName,
                        artifact.Length,
                        artifactSha256,
                        currentExecutable,
                        version);
                }
                catch (Exception trustEx)
                { UpdateDeployStatus.Text = "Update rejected: " + trustEx.Message; return; }
                // Size is shown in whole KB by integer division. Example: 1,536,000 bytes shows as
                // 1500 KB.
                var confirm = System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
                    "Deploy trusted Quarivio v" + version + " (" + (artifact.Length / 1024) + " KB) to every device on this license? " +
                    "Devices still verify size, SHA-256, publisher, and version before install.",
                    "Quarivio - deploy verified update", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question);
                if (confirm != System.Windows.MessageBoxResult.OK) { Array.Clear(artifact, 0, artifact.Length); return; }
                UpdateDeployStatus.Text = "Uploading verified application update (" + (artifact.Length / 1024) + " KB)...";
                var lc = new LicenseClient();
                LicenseClient.UpdatePublishResult result;
                try
                { result = await lc.PublishUpdateAsync(lic, deviceId, authorizedManager!.Username, "app", version, "", mandatory: false, targetMode: "all", deviceIds: null, artifact: artifact); }
                finally { Array.Clear(artifact, 0, artifact.Length); }
                if (result != null && result.Ok)
                {
                    UpdateDeployStatus.Text = "Quarivio v" + version + " published to " + result.FanOut + " online device(s). Offline devices receive it during their next authenticated check.";
                    RefreshDeployments();
                }
                else UpdateDeployStatus.Text = "Deployment failed: " + (result?.Reason ?? "No authenticated server response was received.");
            }
            catch (Exception ex) { UpdateDeployStatus.Text = "Deploy error: " + ex.Message; }
            finally
            {
                _updatePushInProgress = false;
                if (button != null) button.IsEnabled = true;
            }
        }

        private async void RefreshDeployments()
        {
            try
            {
                var lic = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(deviceId)) return;
                var lc = new LicenseClient();
                // Rows are rebuilt only after a non-null list arrives. Deployments are listed
                // newest first by publish time.
                var list = await lc.ListDeploymentsAsync(lic, deviceId);
                if (list == null) { UpdateDeployStatus.Text = HasFreshFleetReadLease() ? "Couldn't reach the configured fleet service." : "Deployment history is locked. Verify the signed-in Manager or Owner."; return; }
                _deployments.Clear();
                foreach (var d in list.OrderByDescending(x => x.PublishedUnix))
                {
                    // Only statuses exactly "applied" or "failed" are counted; the rest count as
                    // in flight. Example: 5 statuses with 3 applied and 1 failed give "3/5
                    // applied" and "1 failed, 1 in flight".
                    var total = d.Statuses?.Count ?? 0;
                    var applied = d.Statuses?.Count(s => s.Status == "applied") ?? 0;
                    var failed  = d.Statuses?.Count(s => s.Status == "failed")  ?? 0;
                    var inFlight = total - applied - failed;
                    var published = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(d.PublishedUnix).ToLocalTime();
                    System.Windows.Media.Color color;
                    // Colors are picked in this order: inactive first, then any failure, then all
                    // applied, else still in progress.
                    if (!d.Active)                     color = System.Windows.Media.Color.FromRgb(0x6B, 0x7A, 0x99);
                    else if (failed > 0)               color = System.Windows.Media.Color.FromRgb(0xFF, 0x82, 0x82);
                    else if (total > 0 && applied == total) color = System.Windows.Media.Color.FromRgb(0x00, 0xE6, 0x76);
                    else                               color = System.Windows.Media.Color.FromRgb(0xFF, 0xAB, 0x40);
                    _deployments.Add(new UpdateDeploymentRow
                    {
                        HeaderText  = d.Channel.ToUpperInvariant() + "  v" + d.Version + (d.Active ? "" : "  (superseded)"),
                        SubText     = (d.SizeBytes / 1024) + " KB   -   " + (d.TargetMode ?? "all") + "   -   " + published.ToString("yyyy-MM-dd HH:mm"),
                        ProgressText= applied + "/" + total + " applied",
                        StateText   = failed > 0 ? failed + " failed, " + inFlight + " in flight" : (inFlight > 0 ? inFlight + " in flight" : "complete"),
                        StatusBrush = new SolidColorBrush(color),
                    });
                }
                UpdateDeploymentEmpty.Visibility = _deployments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateDeployStatus.Text = list.Count == 0
                    ? "No fleet update deployments were returned."
                    : list.Count + " fleet update deployment" + (list.Count == 1 ? "" : "s") + " returned.";
            }
            catch (Exception ex) { UpdateDeployStatus.Text = "Deployment history refresh failed: " + SafeDisplay(ex.Message, 240); Log("Warn", "RefreshDeployments: " + ex.Message); }
        }

        // ---- fleet policy history ----

        /// <summary>Reads the fleet audit list, keeps the PolicyUpdated
        /// entries and binds the latest 5 (newest first) to the policy
        /// history list.</summary>
        private async void RefreshPolicyHistory()
        {
            try
            {
                var lic = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(lic) || string.IsNullOrEmpty(deviceId)) return;
                var lc = new LicenseClient();
                // Reads up to 200 audit events from the start, not from the feed's cursor. It is
                // therefore independent of the audit list above.
                var all = await lc.ListAuditAsync(lic, deviceId, afterUnix: 0, limit: 200);
                if (all == null) { PolicyHistoryStatus.Text = HasFreshFleetReadLease() ? "Couldn't reach the configured fleet audit service." : "Policy history is locked until the signed-in Manager or Owner is verified."; return; }
                // Filter to policy-update entries, newest first, last 5.
                var filtered = all
                    .Where(e => e != null && string.Equals(e.Kind, "PolicyUpdated", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(e => e.At)
                    .Take(5)
                    .ToList();
                _policyHistory.Clear();
                foreach (var e in filtered)
                {
                    var t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(e.At);
                    var version = "?";
                    var fieldCount = 0;
                    if (e.Extra != null && e.Extra.TryGetValue("version", out var v) && !string.IsNullOrEmpty(v))
                        version = v;
                    // The field count is read from the first "(n ..." in the message.
                    if (!string.IsNullOrEmpty(e.Message))
                    {
                        int open = e.Message.IndexOf('(');
                        // Example: the message "Policy pushed (12 fields)" gives 12. With no space
                        // after the parenthesis, or a non-number before it, the count stays 0 and
                        // the tooltip shows the message.
                        int close = open >= 0 ? e.Message.IndexOf(' ', open + 1) : -1;
                        if (open >= 0 && close > open)
                            int.TryParse(e.Message.Substring(open + 1, close - (open + 1)), out fieldCount);
                    }
                    _policyHistory.Add(new PolicyHistoryRow
                    {
                        VersionText = "v" + version,
                        TimeText    = t.ToLocalTime().ToString("MMM dd HH:mm"),
                        ActorText   = SafeDisplay(string.IsNullOrEmpty(e.Username) ? "server" : e.Username, 256),
                        TooltipText = SafeDisplay(fieldCount > 0 ? (fieldCount + " managed fields") : (e.Message ?? "PolicyUpdated"), 512),
                    });
                }
                PolicyHistoryStatus.Text = _policyHistory.Count == 0
                    ? "No prior policy versions."
                    : "Last " + _policyHistory.Count + " policy version" + (_policyHistory.Count == 1 ? "" : "s") + ".";
            }
            catch (Exception ex) { PolicyHistoryStatus.Text = "Policy history refresh failed: " + SafeDisplay(ex.Message, 240); Log("Warn", "RefreshPolicyHistory: " + ex.Message); }
        }

        private static string FormatUptime(long seconds)
        {
            // Example: 45 gives "45s", 3725 gives "1h 2m", and 90000 gives "1d 1h".
            if (seconds < 60) return seconds + "s";
            var m = seconds / 60;
            if (m < 60) return m + "m";
            var h = m / 60;
            if (h < 24) return h + "h " + (m % 60) + "m";
            var d = h / 24;
            return d + "d " + (h % 24) + "h";
        }

        private static string FormatAgo(long secondsAgo)
        {
            // Compact form without "ago"; the caller adds the suffix. Example: 59 gives "59s" and
            // 7200 gives "2h".
            if (secondsAgo < 60)    return secondsAgo + "s";
            var m = secondsAgo / 60; if (m < 60) return m + "m";
            var h = m / 60;          if (h < 24) return h + "h";
            return (h / 24) + "d";
        }
    }
}
