using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using Quarivio.Core;
using Quarivio.Core.Logging;
using Quarivio.Themes;
using Quarivio.Views;
using SystemEnvironment = System.Environment;
using SystemMath = System.Math;
using Quarivio.Desktop;
using WinForms = System.Windows.Forms;
using Controls = System.Windows.Controls;

namespace Quarivio;

/// <summary>
/// MainWindow — three-panel layout: sidebar + title bar + content area.
/// </summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    // Dashboard is created in Window_Loaded. Every other section is created on
    // first navigation or by the idle prewarm pass.
    private Views.DashboardView? _dashboardView;
    private ProtectionView? _protectionView;
    private FleetView? _fleetView;
    private global::Quarivio.Views.ThreatGraphView? _threatGraphView;
    private Views.ScanView? _scanView;
    private FirewallView? _firewallView;
    private NetworkView? _networkView;
    private QuarantineView? _quarantineView;
    private PendingReviewView? _pendingReviewView;
    private SettingsView? _settingsView;
    private SupportView? _supportView;
    private PersonalToolsView? _personalToolsView;
    private AdminView? _adminView;
    private long _contentTransitionGeneration;

    /// <summary>
    /// Returns a resolved brush for the given theme resource key. Falls back to a
    /// hardcoded color brush when the key is missing (e.g., before the resource
    /// dictionary has loaded). Always returns a non-null brush.
    /// </summary>
    private Brush StatusBrush(string resourceKey, Color fallback)
    {
        // TryFindResource returns null for a missing key rather than throwing. The catch covers
        // lookups made while resources are still being merged.
        try
        {
            // Query resources progressively — theme dictionaries are merged into
            // Application.Resources during startup, so the first status-dot refresh
            // can run against a dictionary that still lacks these keys.
            if (TryFindResource(resourceKey) is Brush hit) return hit;
        }
        catch { }
        return new SolidColorBrush(fallback);
    }

    private string _activeTab = "Dashboard";
    private bool _navLocked = true; // locked until engines initialize
    private bool _quickScanRequestedDuringStartup;

    // The caller's verified role + username. Needed to decide two things:
    // (1) Administrator mode ("fleet management") is Managers/Owners only, and
    // (2) the username is forwarded to the settings and admin views.
    // Starts EndUser; populated from the authenticated account in the ctor.
    private readonly UserRole _authenticatedRole;
    private readonly string _authenticatedUsername;
    // HWID this account is bound to for admin verification ("" = never bound yet).
    private readonly string _authenticatedBoundHwid;
    // True only for the compatibility bootstrap account. Its HWID binding is
    // intentionally weakened, so it must never authorize fleet management UI.
    private readonly bool _authenticatedSharedCredential;

    // Tray icon and its live menu items.
    private WinForms.NotifyIcon _trayIcon = null!;
    private WinForms.ToolStripMenuItem? _trayStatusItem;
    private WinForms.ToolStripMenuItem? _trayPauseMenu;
    private WinForms.ToolStripMenuItem? _trayResumeItem;
    private bool _forceClose;
    private System.Windows.Threading.DispatcherTimer? _statusTimer;

    /// <summary>
    /// Constructor is passed the authenticated user from the login flow. The user
    /// record may be null in dev-mode/fallback paths — in that case the role
    /// defaults to EndUser and all remote-control / admin buttons stay hidden.
    /// </summary>
    public MainWindow(UserAccount? authenticatedUser)
    {
        _authenticatedRole = authenticatedUser?.Role ?? UserRole.EndUser;
        _authenticatedUsername = authenticatedUser?.Username ?? string.Empty;
        _authenticatedBoundHwid = authenticatedUser?.BoundHwid ?? string.Empty;
        _authenticatedSharedCredential = authenticatedUser?.SharedCredential ?? false;
        // The authenticated session is bound before InitializeComponent, so any control or view
        // that checks fleet authorization during construction sees this account. A null user is
        // passed through unchanged.
        global::Quarivio.Core.Fleet.FleetManagementAuthorization.Current.BindAuthenticatedSession(
            authenticatedUser,
            global::Quarivio.Core.QuarivioEngine.Users);
        // The steps after InitializeComponent are each wrapped so a missing asset or named element
        // never stops the window from opening.
        InitializeComponent();
        try { LoadSidebarLogo(); } catch { }
        try { InitializeSidebarIdentity(); } catch { }

        // Called here so admin tabs are hidden from the first frame. Window_Loaded and the retry
        // timer apply the same rule again later.
        try { ApplySupportTabVisibility(); } catch { }
        // The tray icon is created in the constructor, not at load, so the pause and exit menu
        // exists even while engines are still starting.
        SetupTrayIcon();

        // Global keyboard shortcuts
        PreviewKeyDown += MainWindow_PreviewKeyDown;
    }

    private void LoadSidebarLogo()
    {
        if (SidebarLogo is null) return;

        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png");
            if (!File.Exists(path))
            {
                var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(exeDir))
                    path = Path.Combine(exeDir, "Assets", "logo.png");
            }

            if (!File.Exists(path)) return;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelHeight = 236;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            SidebarLogo.Source = bitmap;
        }
        catch { }
    }

    private void InitializeSidebarIdentity()
    {
        if (FooterDeviceName != null)
        {
            var machineName = SystemEnvironment.MachineName;
            FooterDeviceName.Text = string.IsNullOrWhiteSpace(machineName)
                ? "This Windows device"
                : machineName;
        }

        if (FooterSessionText != null)
        {
            FooterSessionText.Text = _authenticatedRole switch
            {
                UserRole.Owner => "Owner session",
                UserRole.Manager => "Administrator session",
                UserRole.Staff => "Staff session",
                _ => "Protected local session",
            };
        }

        if (SidebarFooter != null && FooterDeviceName != null && FooterSessionText != null)
            AutomationProperties.SetHelpText(SidebarFooter, $"{FooterDeviceName.Text}, {FooterSessionText.Text}");
    }

    // The atmosphere layers animate only while the window is visible, active and
    // not minimized; the storyboard is removed otherwise.
    private Storyboard? _observatoryMotion;

    private void StartObservatoryMotion()
    {
        // Motion starts only when all of these hold: the layer is shown, motion is enabled, the
        // window is visible, not minimized and active, and no storyboard is running yet. The last
        // condition keeps repeated Activated events from stacking storyboards.
        if (ObservatoryAtmosphere.Visibility != Visibility.Visible
            || _observatoryMotion != null
            || !DxMotion.Enabled
            || !IsVisible || WindowState == WindowState.Minimized || !IsActive)
            return;

        try
        {
            // The four animations are held in one storyboard so StopObservatoryMotion can remove
            // them together. Removing returns every transform to its XAML starting value.
            var storyboard = new Storyboard();

            // The primary orbit turns a full 360° (−18 → 342) in 210 s. The secondary orbit turns
            // the opposite way (24 → −336) in 260 s. Each starts at its XAML angle, so starting
            // causes no jump.
            var orbit = new DoubleAnimation(-18, 342, TimeSpan.FromSeconds(210))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(orbit, ObservatoryOrbitPrimaryRotate);
            Storyboard.SetTargetProperty(orbit, new PropertyPath(RotateTransform.AngleProperty));
            storyboard.Children.Add(orbit);

            var secondaryOrbit = new DoubleAnimation(24, -336, TimeSpan.FromSeconds(260))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(secondaryOrbit, ObservatoryOrbitSecondaryRotate);
            Storyboard.SetTargetProperty(secondaryOrbit, new PropertyPath(RotateTransform.AngleProperty));
            storyboard.Children.Add(secondaryOrbit);

            // The sweep moves from −240 to +300 px over 8.5 s and back, about one cycle every 17
            // s. Its opacity pulses between 0.22 and 0.62 every 4.25 s each way.
            var sweep = new DoubleAnimation(-240, 300, TimeSpan.FromSeconds(8.5))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            Storyboard.SetTarget(sweep, ObservatorySweepTranslate);
            Storyboard.SetTargetProperty(sweep, new PropertyPath(TranslateTransform.XProperty));
            storyboard.Children.Add(sweep);

            var pulse = new DoubleAnimation(0.22, 0.62, TimeSpan.FromSeconds(4.25))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(pulse, ObservatorySweep);
            Storyboard.SetTargetProperty(pulse, new PropertyPath(OpacityProperty));
            storyboard.Children.Add(pulse);

            // isControllable: true is required so Remove(this) can later detach the storyboard.
            // SnapshotAndReplace replaces any earlier clocks on the same properties.
            storyboard.Begin(this, HandoffBehavior.SnapshotAndReplace, isControllable: true);
            _observatoryMotion = storyboard;
        }
        catch
        {
            _observatoryMotion = null;
        }
    }

    private void StopObservatoryMotion()
    {
        if (_observatoryMotion == null) return;

        // Remove clears the clocks and lets each property return to its base value.
        try { _observatoryMotion.Remove(this); }
        catch { }

        _observatoryMotion = null;
    }

    private void Window_Activated(object? sender, EventArgs e) => StartObservatoryMotion();
    private void Window_Deactivated(object? sender, EventArgs e) => StopObservatoryMotion();

    private void Window_IsVisibleChanged(object? sender,
        DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
            StartObservatoryMotion();
        else
            StopObservatoryMotion();
    }

    /// <summary>
    /// Handles global keyboard shortcuts for the main window.
    /// - Ctrl+K: Opens the command palette
    /// - Ctrl+Q: Starts a quick scan
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Check for Ctrl modifier
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            switch (e.Key)
            {
                case Key.K:
                    ShowCommandPalette();
                    e.Handled = true;
                    break;
                case Key.Q:
                    StartQuickScanFromShell();
                    e.Handled = true;
                    break;
            }
        }
    }


    // Home / End jump to the first / last navigation item.
    private void NavButton_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Home and End are handled here. Other keys fall through to the StackPanel's cyclic
        // arrow-key navigation.
        if (e.Key != Key.Home && e.Key != Key.End) return;
        if (sender is not RadioButton) return;
        var items = new[]
        {
            NavDashboard, NavProtection, NavScan, NavQuarantine, NavReview,
            NavFirewall, NavNetwork, NavFleet, NavThreatGraph, NavSupport, NavAdmin, NavFleetAdmin,
            NavPersonalTools, NavSettings
        };
        RadioButton? target = null;
        if (e.Key == Key.Home)
        {
            foreach (var item in items)
            {
                // Collapsed admin items and disabled items are skipped, so Home and End land on
                // the first or last page the user can actually open.
                if (item is not null && item.IsVisible && item.IsEnabled)
                {
                    target = item;
                    break;
                }
            }
        }
        else
        {
            for (int i = items.Length - 1; i >= 0; i--)
            {
                var item = items[i];
                if (item is not null && item.IsVisible && item.IsEnabled)
                {
                    target = item;
                    break;
                }
            }
        }
        if (target is null) return;
        target.IsChecked = true;
        target.Focus();
        target.BringIntoView();
        e.Handled = true;
    }

    private void StartQuickScanFromShell()
    {
        if (_navLocked)
        {
            _quickScanRequestedDuringStartup = true;
            if (StartupStateTitle != null)
                StartupStateTitle.Text = "Quick scan queued";
            return;
        }

        try
        {
            EnsureScanView();
            // Checking an unchecked Scan item already navigates through NavScan_Checked.
            bool navigated = NavScan != null && NavScan.IsChecked != true;
            if (NavScan != null)
                NavScan.IsChecked = true;
            if (!navigated)
                NavigateTo("Scan");
            // The scan starts on the view instance regardless of whether the transition has
            // finished. EnsureScanView above guarantees that instance exists.
            _scanView?.StartQuickScan();
            ShowToast("Quick Scan", "Quick scan started", ToastType.Info);
        }
        catch (Exception ex)
        {
            try { EventLogger.Instance.Warning("QuickScan", "Quick scan UI could not start: " + ex.Message); }
            catch { }
            ShowToast("Quick Scan unavailable", "Quick scan could not start. Open Scan and try again.", ToastType.Error);
        }
    }

    private void SearchActions_Click(object sender, RoutedEventArgs e)
    {
        ShowCommandPalette();
    }

    /// <summary>
    /// Shows the command palette and registers default commands.
    /// </summary>
    private void ShowCommandPalette()
    {
        // Resolve an icon from the shared resource dictionary by key. Keeps us consistent
        // with how the rest of the UI picks up path data.
        System.Windows.Media.Geometry? GetIcon(string key)
        {
            if (Application.Current != null && Application.Current.Resources.Contains(key))
                return Application.Current.Resources[key] as System.Windows.Media.Geometry;
            return null;
        }

        // Re-using a single palette instance was fragile — it could end up owned
        // by a previously-closed window or left hidden behind the main window.
        // A fresh instance per invocation is cheap and guarantees correct owner
        // and z-order.
        if (_commandPalette != null && _commandPalette.IsLoaded)
            return;

        // A closed palette is never reused. Each opening builds a new instance with this window as
        // owner and registers the full command list again.
        _commandPalette = new CommandPalette();
        _commandPalette.Owner = this;

        // Navigation actions
        _commandPalette.RegisterCommand(new Command
        {
            Name = "Start Quick Scan",
            Description = "Run a quick scan of critical locations",
            Icon = GetIcon("IconScan"),
            Shortcut = "Ctrl+Q",
            Action = StartQuickScanFromShell
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Start Full Scan",
            Description = "Perform a deep scan of the entire system",
            Icon = GetIcon("IconRadar"),
            Action = () =>
            {
                NavScan.IsChecked = true;
                EnsureScanView();
                _scanView?.StartFullScan();
                ShowToast("Full Scan", "Full scan started", ToastType.Info);
            }
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Open overview",
            Description = "See protection and device health",
            Icon = GetIcon("IconDashboard"),
            Action = () => NavDashboard.IsChecked = true
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Open vault and PC care",
            Description = "Manage saved passwords or review temporary files",
            Icon = GetIcon("IconSettings"),
            Action = () => NavPersonalTools.IsChecked = true
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Open Firewall",
            Description = "Manage firewall rules and traffic",
            Icon = GetIcon("IconFirewall"),
            Action = () => NavFirewall.IsChecked = true
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "View Quarantine",
            Description = "Review quarantined threats",
            Icon = GetIcon("IconQuarantine"),
            Action = () => NavQuarantine.IsChecked = true
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Open Network",
            Description = "Inspect network activity",
            Icon = GetIcon("IconNetwork"),
            Action = () => NavNetwork.IsChecked = true
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Open Settings",
            Description = "Configure Quarivio preferences",
            Icon = GetIcon("IconSettings"),
            Action = () => NavSettings.IsChecked = true
        });

        // Toggle actions — route through the shared coordinator so they
        // serialize with Protection and Settings writes.
        _commandPalette.RegisterCommand(new Command
        {
            Name = "Toggle Real-Time Protection",
            Description = "Enable or disable real-time protection",
            Icon = GetIcon("IconShield"),
            Action = () =>
            {
                // The requested state is read from the cached settings snapshot at the moment of
                // the click. It is captured once so the apply call and the persisted value always
                // agree.
                bool requested = !QuarivioSettings.Current.RealTimeEnabled;
                ApplyProtectionCommand("RealTime", "Real-Time Protection", requested,
                    s => s.RealTimeEnabled = requested);
            }
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Toggle Firewall",
            Description = "Enable or disable the firewall",
            Icon = GetIcon("IconFirewall"),
            Action = () =>
            {
                bool requested = !QuarivioSettings.Current.FirewallEnabled;
                ApplyProtectionCommand("Firewall", "Firewall", requested,
                    s => s.FirewallEnabled = requested);
            }
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Update Signatures",
            Description = "Show the signature database status and check for updates",
            Icon = GetIcon("IconDownload"),
            Action = () =>
            {
                int sigCount = 0;
                // The signature count may be read before engines are ready. Zero, null or an
                // exception all fall back to the "still loading" message.
                try { sigCount = QuarivioEngine.Signatures?.SignatureCount ?? 0; } catch { }
                var statusMessage = sigCount > 0
                    ? $"{sigCount:n0} signatures loaded. New signatures arrive with app updates."
                    : "Signature database is still loading.";
                ShowToast("Signatures", statusMessage, ToastType.Info);
                // The update check is started but not awaited. Its result arrives through
                // UpdateAvailable, which OnUpdateAvailable handles.
                try { QuarivioEngine.Updates?.CheckNowAsync(); } catch { }
            }
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "View Logs",
            Description = "Open recent security activity",
            Icon = GetIcon("IconHistory"),
            Action = () =>
            {
                if (NavThreatGraph != null && NavThreatGraph.Visibility == Visibility.Visible)
                {
                    NavThreatGraph.IsChecked = true;
                    ShowToast("Logs", "Recent activity is shown in the Threat Graph.", ToastType.Info);
                }
                else
                {
                    NavReview.IsChecked = true;
                    ShowToast("Logs", "Recent activity is shown in the Review queue.", ToastType.Info);
                }
            }
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "Check for Updates",
            Description = "Look for a newer Quarivio version",
            Icon = GetIcon("IconRefresh"),
            Action = async () =>
            {
                var svc = QuarivioEngine.Updates;
                if (svc is null)
                {
                    ShowToast("Updates", "Update service is not available.", ToastType.Warning);
                    return;
                }
                ShowToast("Updates", "Checking for updates…", ToastType.Info);
                try
                {
                    await svc.CheckNowAsync();
                    // The outcomes are ordered: a required full installer wins, then the
                    // up-to-date message. If an update is pending, no toast is shown here, because
                    // the UpdateAvailable prompt covers it.
                    if (svc.RequiresFullInstaller)
                    {
                        ShowToast("Updates", "A full signed installer is required before in-app updates can continue" +
                            (string.IsNullOrEmpty(svc.RequiredMinimumVersion) ? "." : $" (minimum supported v{svc.RequiredMinimumVersion})."),
                            ToastType.Warning);
                    }
                    else if (svc.CanReportCurrentVersion)
                    {
                        ShowToast("Updates", $"You're on the latest version (v{UpdateService.CurrentVersion}).",
                            ToastType.Success);
                    }
                    else if (!svc.HasPendingUpdate)
                    {
                        ShowToast("Updates", "The update check could not be completed securely. Try again later.",
                            ToastType.Warning);
                    }
                }
                catch (Exception)
                {
                    ShowToast("Updates", "The update check could not be completed securely. Try again later.",
                        ToastType.Warning);
                }
            }
        });

        _commandPalette.RegisterCommand(new Command
        {
            Name = "About Quarivio",
            Description = "Show version and license info",
            Icon = GetIcon("IconInfo"),
            Action = () =>
            {
                string license = "Unlicensed";
                try
                {
                    // QuarivioSettings.Current is the cached snapshot — never hit
                    // LoadSettings() from the UI thread.
                    if (!string.IsNullOrEmpty(QuarivioSettings.Current?.LicenseKey))
                        license = "Licensed";
                }
                catch { }
                ShowToast("Quarivio", $"Version {UpdateService.CurrentVersion} · {license}",
                    ToastType.Info);
            }
        });

        _commandPalette.Show();
        _commandPalette.Activate();
        _commandPalette.Focus();
    }

    // ── Toast notifications ──
    private ToastManager? _toastManager;

    // Command palette instance — recreated each invocation to avoid owner/state staleness
    private CommandPalette? _commandPalette;

    /// <summary>
    /// Show a toast notification.
    /// </summary>
    public void ShowToast(string title, string message, ToastType type)
    {
        // Toasts raised before Window_Loaded creates the manager are dropped. Each toast stays up
        // for 5 s, while review-queue toasts use 8 s.
        _toastManager?.ShowToast(title, message, type, 5000);
    }

    private void UpdateReviewBadge()
    {
        try
        {
            // Badge text is capped: 0 hides the badge, 1–9 show the number, and 10 or more show
            // "9+". The badge itself is 18 px high.
            int n = PendingReviewQueue.Instance.Items.Count;
            if (NavReviewBadge != null)
            {
                NavReviewBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
                NavReviewBadgeText.Text = n > 9 ? "9+" : n.ToString();
            }
        }
        catch { }
    }

    private void SetupTrayIcon()
    {
        _trayIcon = new WinForms.NotifyIcon
        {
            Text = "Quarivio - Protection Active"
        };

        // Load the shield logo directly as the tray icon — gives Quarivio
        // a distinctive brand icon in the system tray, aligned with the app's own logo.
        try
        {
            // The logo is looked up first next to the AppDomain base directory, then next to the
            // executing assembly. If neither file exists, the system shield icon is used.
            var logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png");
            if (!File.Exists(logoPath))
                logoPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "Assets", "logo.png");

            if (File.Exists(logoPath))
            {
                using var logoBmp = new System.Drawing.Bitmap(logoPath);
                // Scaled to 32×32 before the icon handle is taken, because the tray shows a small
                // icon. The handle from GetHicon is still needed after both bitmaps are disposed.
                using var iconSized = new System.Drawing.Bitmap(logoBmp, 32, 32);
                _trayIcon.Icon = System.Drawing.Icon.FromHandle(iconSized.GetHicon());
            }
            else
            {
                _trayIcon.Icon = System.Drawing.SystemIcons.Shield;
            }
        }
        catch { _trayIcon.Icon = System.Drawing.SystemIcons.Shield; }

        var trayMenu = new WinForms.ContextMenuStrip();

        var openItem = new WinForms.ToolStripMenuItem("Open Quarivio");
        openItem.Font = new System.Drawing.Font(openItem.Font, System.Drawing.FontStyle.Bold);
        openItem.Click += (s, e) => RestoreAndActivate();
        trayMenu.Items.Add(openItem);

        trayMenu.Items.Add(new WinForms.ToolStripSeparator());

        // Disabled on purpose: this item only displays status text, which UpdateStatusDots
        // rewrites, and cannot be clicked.
        _trayStatusItem = new WinForms.ToolStripMenuItem("Protection: Active")
        {
            Enabled = false
        };
        trayMenu.Items.Add(_trayStatusItem);

        trayMenu.Items.Add(new WinForms.ToolStripSeparator());

        // Pause and Resume swap visibility. OnPauseStateChanged shows exactly one of them, based
        // on the service's IsPaused.
        _trayPauseMenu = new WinForms.ToolStripMenuItem("Pause protection");
        _trayPauseMenu.DropDownItems.Add(BuildPauseItem("For 15 minutes", TimeSpan.FromMinutes(15)));
        _trayPauseMenu.DropDownItems.Add(BuildPauseItem("For 1 hour", TimeSpan.FromHours(1)));
        _trayPauseMenu.DropDownItems.Add(BuildPauseItem("For 8 hours", TimeSpan.FromHours(8)));
        trayMenu.Items.Add(_trayPauseMenu);

        _trayResumeItem = new WinForms.ToolStripMenuItem("Resume protection")
        {
            Visible = false
        };
        _trayResumeItem.Click += (s, e) =>
        {
            try { QuarivioEngine.PauseProtection?.Resume(); } catch { }
        };
        trayMenu.Items.Add(_trayResumeItem);

        // The tray follows pause state changes made from any source, not only from this menu.
        try
        {
            var svc = QuarivioEngine.PauseProtection;
            if (svc != null) svc.StateChanged += OnPauseStateChanged;
        }
        catch { }

        trayMenu.Items.Add(new WinForms.ToolStripSeparator());

        var exitItem = new WinForms.ToolStripMenuItem("Exit Quarivio");
        exitItem.Click += (s, e) =>
        {
            // The flag is set before Application.Shutdown so Window_Closing performs real teardown
            // instead of hiding to the tray.
            _forceClose = true;
            try { QuarivioEngine.Shutdown(); } catch { }
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        };
        trayMenu.Items.Add(exitItem);

        _trayIcon.ContextMenuStrip = trayMenu;

        _trayIcon.DoubleClick += (s, e) => RestoreAndActivate();

        _trayIcon.Visible = true;
    }

    private static string TrimTrayText(string text)
    {
        // Null or empty text falls back to the product name. Longer text is cut at 63 characters,
        // for example a 70-character status keeps its first 63.
        if (string.IsNullOrEmpty(text)) return "Quarivio";
        // NotifyIcon.Text is capped at 63 characters.
        return text.Length > 63 ? text.Substring(0, 63) : text;
    }

    private WinForms.ToolStripMenuItem BuildPauseItem(string label, TimeSpan duration)
    {
        var item = new WinForms.ToolStripMenuItem(label);
        item.Click += (s, e) =>
        {
            try { QuarivioEngine.PauseProtection?.PauseFor(duration); } catch { }
        };
        return item;
    }

    private void OnPauseStateChanged(object? sender, EventArgs e)
    {
        try
        {
            // StateChanged may be raised off the UI thread. Both the tray menu and the WPF status
            // controls are updated only on the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var svc = QuarivioEngine.PauseProtection;
                    bool paused = svc?.IsPaused ?? false;
                    if (_trayPauseMenu != null) _trayPauseMenu.Visible = !paused;
                    if (_trayResumeItem != null) _trayResumeItem.Visible = paused;
                    UpdateStatusDots();
                }
                catch { }
            }));
        }
        catch { }
    }

    internal void RestoreAndActivate()
    {
        // Tray clicks and callers on other threads are re-posted at Send priority, the highest, so
        // restoring the window runs ahead of other queued work.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(RestoreAndActivate), System.Windows.Threading.DispatcherPriority.Send);
            return;
        }

        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        EnsureVisiblePlacement();

        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
                NativeMethods.ShowWindow(handle, NativeMethods.SW_RESTORE);
        }
        catch { }

        Activate();
        Focus();
        // Turning Topmost on and then off raises the window above others without leaving it pinned
        // on top.
        Topmost = true;
        Topmost = false;

        // SetForegroundWindow runs after Activate, so keyboard focus can move to this window when
        // it is restored from the tray.
        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
                NativeMethods.SetForegroundWindow(handle);
        }
        catch { }
    }

    /// <summary>
    /// Clamps the window to the monitor that actually contains it. This deliberately
    /// runs after Show/Restore and WPF's chrome/DPI readiness, not from a simpler
    /// constructor-only size adjustment.
    /// </summary>
    internal void EnsureVisiblePlacement()
    {
        // When called off the UI thread, the call is re-posted at Loaded priority. Layout and DPI
        // values are then current when it runs.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(EnsureVisiblePlacement), System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        // Before the first layout pass, ActualWidth and ActualHeight are 0. In that case the
        // declared Width and Height (1240×680 in XAML) are used.
        double requestedWidth = ActualWidth > 0 ? ActualWidth : Width;
        double requestedHeight = ActualHeight > 0 ? ActualHeight : Height;
        double requestedLeft = Left;
        double requestedTop = Top;
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // Before an HWND exists, the monitor under the mouse cursor is used as the best guess for
        // where the window will appear.
        var screen = hwnd != IntPtr.Zero
            ? WinForms.Screen.FromHandle(hwnd)
            : WinForms.Screen.FromPoint(WinForms.Cursor.Position);
        Rect workArea = WindowBounds.GetWorkAreaInDips(this, screen);
        if (workArea.IsEmpty || workArea.Width <= 0 || workArea.Height <= 0) return;

        // Every monitor has its own limit; never let a 150%-scaled result inherit
        // the caps of a larger 100%-scaled monitor.
        MaxWidth = workArea.Width;
        MaxHeight = workArea.Height;
        MinWidth = SystemMath.Min(MinWidth, workArea.Width);
        MinHeight = SystemMath.Min(MinHeight, workArea.Height);

        // Maximized and minimized windows keep their system placement. Only the compact layout is
        // refreshed.
        if (WindowState != WindowState.Normal)
        {
            UpdateCompactLayout();
            return;
        }

        // Non-finite coordinates fall back to the work area's corner. A non-finite or zero size
        // falls back to 1240×680, shrunk to fit the work area.
        Rect target = ClampToWorkArea(
            new Rect(
                IsFinite(requestedLeft) ? requestedLeft : workArea.Left,
                IsFinite(requestedTop) ? requestedTop : workArea.Top,
                IsFinite(requestedWidth) && requestedWidth > 0 ? requestedWidth : SystemMath.Min(1240, workArea.Width),
                IsFinite(requestedHeight) && requestedHeight > 0 ? requestedHeight : SystemMath.Min(680, workArea.Height)),
            workArea);
        Width = target.Width;
        Height = target.Height;
        Left = target.Left;
        Top = target.Top;
        UpdateCompactLayout();
    }

    /// Keeps window bounds usable after DPI or monitor changes. Tiny visible
    /// fragments are considered unusable and snapped back to center.
    internal static Rect ClampToWorkArea(Rect candidate, Rect workArea)
    {
        // An empty or zero-sized work area gives no reliable bounds, so the candidate is returned
        // unchanged.
        if (workArea.IsEmpty || workArea.Width <= 0 || workArea.Height <= 0) return candidate;

        double width = IsFinite(candidate.Width) && candidate.Width > 0 ? candidate.Width : SystemMath.Min(1240, workArea.Width);
        double height = IsFinite(candidate.Height) && candidate.Height > 0 ? candidate.Height : SystemMath.Min(680, workArea.Height);
        // The size is limited to at least 320×240 and at most the work area. For example, a
        // 1920×1200 request on a 1280×720 work area becomes 1280×720.
        width = SystemMath.Min(SystemMath.Max(320, width), workArea.Width);
        height = SystemMath.Min(SystemMath.Max(240, height), workArea.Height);

        double left = IsFinite(candidate.Left) ? candidate.Left : workArea.Left + (workArea.Width - width) / 2;
        double top = IsFinite(candidate.Top) ? candidate.Top : workArea.Top + (workArea.Height - height) / 2;

        Rect visible = Rect.Intersect(new Rect(left, top, width, height), workArea);
        // Less than 96×48 px on screen counts as lost, so the window is centred. Otherwise it is
        // only pushed inside the work area's edges, keeping the user's position where possible.
        if (visible.IsEmpty || visible.Width < 96 || visible.Height < 48)
        {
            left = workArea.Left + (workArea.Width - width) / 2;
            top = workArea.Top + (workArea.Height - height) / 2;
        }
        else
        {
            // Because width was already capped at the work area width, workArea.Right − width is
            // never left of workArea.Left. The Max and Min pair therefore always yields a valid
            // position.
            left = SystemMath.Max(workArea.Left, SystemMath.Min(left, workArea.Right - width));
            top = SystemMath.Max(workArea.Top, SystemMath.Min(top, workArea.Bottom - height));
        }
        return new Rect(left, top, width, height);
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    // ------------------------------------------------------------------
    // Initialization
    // ------------------------------------------------------------------

    // A tray start raises Loaded while the window stays hidden; the wiring below runs only once.
    private bool _loadedWired;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loadedWired) return;
        _loadedWired = true;
        // Restore if minimized, then place the window on the active monitor
        // before starting the atmosphere motion.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        EnsureVisiblePlacement();

        StartObservatoryMotion();

        bool startupWarning = false;
        // Initialize engines on a background thread to keep UI responsive
        if (!QuarivioEngine.IsInitialized)
        {
            try
            {
                await Task.Run(() => QuarivioEngine.Initialize());
            }
            catch (Exception ex)
            {
                startupWarning = true;
                if (StartupStateTitle != null)
                    StartupStateTitle.Text = "Protection startup needs attention";
                if (StartupStateBody != null)
                    StartupStateBody.Text = "Some protection services did not finish starting. The overview will open with live status and recovery guidance.";
                if (StartupProgress != null)
                {
                    StartupProgress.IsIndeterminate = false;
                    StartupProgress.Value = 100;
                    StartupProgress.Foreground = StatusBrush("DxDanger", Colors.Firebrick);
                }
                try { EventLogger.Instance.Warning("Startup", "Engine init warning: " + ex.Message); }
                catch { }
            }
        }

        // Subscribe for dot refreshes driven by the aggregate ProtectionHealth
        // snapshot. A single source keeps shell dots equal to DashboardView and
        // Protection instead of inferring from layer IDs.
        ProtectionHealth.Changed -= OnProtectionHealthChanged;
        ProtectionHealth.Changed += OnProtectionHealthChanged;
        try
        {
            var updates = QuarivioEngine.Updates;
            if (updates != null)
            {
                updates.UpdateAvailable += OnUpdateAvailable;
                // An update found before the window loaded raised its event with nobody
                // subscribed. The pending state is replayed here so that prompt is not lost.
                if (updates.HasPendingUpdate)
                {
                    OnUpdateAvailable(updates, new UpdateAvailableEventArgs
                    {
                        Version = updates.PendingVersion,
                        Sha256 = updates.PendingSha256,
                        SizeBytes = updates.PendingSizeBytes,
                        Notes = updates.PendingNotes,
                        Mandatory = updates.PendingMandatory,
                    });
                }
            }
        }
        catch { }

        // Pre-create dashboard — it is the one section worth building before the
        // user ever clicks it. The remaining sections are constructed on first
        // navigation by EnsureXView() or by the idle prewarm below.
        try
        {
            _dashboardView = new DashboardView();
            _dashboardView.RequestScanNavigation += () =>
            {
                NavScan.IsChecked = true;
                EnsureScanView();
                _scanView?.StartQuickScan();
            };
            _dashboardView.RequestFullScanNavigation += () =>
            {
                NavScan.IsChecked = true;
                EnsureScanView();
                _scanView?.StartFullScan();
            };
        }
        catch (Exception ex)
        {
            startupWarning = true;
            try { EventLogger.Instance.Warning("Startup", "Dashboard startup warning: " + ex.Message); }
            catch { }
        }

        // Initialize toast manager with the canvas from XAML
        _toastManager = new ToastManager(ToastCanvas);

        // Wire pending-review queue to both a visible toast and the review badge.
        // Items can be added from a background thread, so always marshal to the
        // shell before reading services or changing visibility/text.
        try
        {
            // CollectionChanged can fire off the UI thread. The badge update is always posted to
            // the dispatcher before it touches controls.
            PendingReviewQueue.Instance.Items.CollectionChanged += (s, e) =>
                Dispatcher.BeginInvoke(new Action(UpdateReviewBadge));
            PendingReviewQueue.Instance.ItemAdded += (s, item) =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateReviewBadge();
                    try
                    {
                        _toastManager?.ShowToast(
                            BuildPendingReviewToastTitle(item),
                            BuildPendingReviewToastMessage(item),
                            ToastType.Warning,
                            8000);
                    }
                    catch { }
                }));
            UpdateReviewBadge();
        }
        catch { }

        // Sync the quick-scan FAB icon the moment the app first appears.
        try
        {
            if (Application.Current != null && Application.Current.Resources.Contains("IconBolt"))
                QuickScanFab.Icon = Application.Current.Resources["IconBolt"] as Geometry;
        }
        catch { }

        ApplySupportTabVisibility();

        // ---------------------------------------------------------------
        // The authenticated role captured in the constructor is the authority for
        // the admin tabs; the timer below only re-applies it a few times after load.
        // ---------------------------------------------------------------

        System.Windows.Threading.DispatcherTimer adminRetry = new System.Windows.Threading.DispatcherTimer{Interval=System.TimeSpan.FromSeconds(4)};
        int attempts = 0;
        adminRetry.Tick += (s2, e2) =>
        {
            ApplySupportTabVisibility();
            bool ok = NavAdminShell != null
                      && NavAdminShell.Visibility == Visibility.Visible
                      && NavFleetAdminShell != null
                      && NavFleetAdminShell.Visibility == Visibility.Visible;
            attempts++;
            if (attempts > 3 || ok) adminRetry.Stop();
        };
        adminRetry.Start();

        // Set default nav
        if (NavDashboard != null)
            NavDashboard.IsChecked = true;
        NavigateTo("Dashboard");
        // Unlock only after the dashboard is installed. A quick-scan request that arrives earlier
        // is held and replayed below.
        _navLocked = false;

        // Initial status dots
        UpdateStatusDots();

        if (startupWarning)
            ShowToast("Protection startup needs attention", "Some protection services did not finish starting. Open Protection to review live status and recovery guidance.", ToastType.Error);

        // Ctrl+Q or the FAB pressed during start-up only set a flag. The scan is replayed at
        // Background priority so the first page transition and status refresh run first.
        if (_quickScanRequestedDuringStartup && !_navLocked)
        {
            _quickScanRequestedDuringStartup = false;
            // This posts StartQuickScanFromShell instead of calling it directly, so the Scan
            // navigation does not race the Dashboard fade that has just begun.
            Dispatcher.BeginInvoke(new Action(StartQuickScanFromShell), System.Windows.Threading.DispatcherPriority.Background);
        }

        // Periodic status refresh every 10 seconds.
        _statusTimer = new System.Windows.Threading.DispatcherTimer();
        var statusTimer = _statusTimer;
        statusTimer.Interval =  System.TimeSpan.FromSeconds(10);
        _statusTimer.Tick += (s2, e2) =>  UpdateStatusDots();
        statusTimer.Start();

        // Engines are initialized in background. Log aggregate status only; never
        // show Broken from a constructor null check on a fresh install.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var overview = ProtectionHealth.CaptureDashboard();
            switch (overview.OverallState)
            {
                case OverallProtectionState.Protected:
                    try { EventLogger.Instance.Info("Startup", "Protection verified: all eligible preventive layers are healthy"); }
                    catch { }
                    break;
                case OverallProtectionState.Starting:
                    try { EventLogger.Instance.Info("Startup", "Protection is starting; runtime checks are in progress"); }
                    catch { }
                    break;
                case OverallProtectionState.Reduced:
                    ShowToast("Quarivio", "Protection is running with reduced coverage", ToastType.Warning);
                    break;
                case OverallProtectionState.Paused:
                    try { EventLogger.Instance.Info("Startup", "Protection is paused by the operator"); }
                    catch { }
                    break;
                default:
                    ShowToast("Quarivio", "Protection needs attention. Open Protection for details.", ToastType.Error);
                    break;
            }
        }), System.Windows.Threading.DispatcherPriority.Background);

        // Pre-build the secondary sections once the main window is idle.
        // EnsureXView() only creates missing views, so a section the user already
        // opened is left untouched.
        Dispatcher.BeginInvoke(new Action(PrewarmSecondaryViews), System.Windows.Threading.DispatcherPriority.SystemIdle);

        // Subscribe for incoming remote-control requests so an admin in a Zoho
        // call with this user can show a consent prompt.
        try
        {
            var sm = SupportSessionManager.Instance;
            sm.PendingRequestArrived += OnRemoteSessionPending;
            // A fleet notification, and the admin's chat while a session runs, show here as toasts.
            var fleet = QuarivioEngine.FleetSupport;
            if (fleet != null)
            {
                fleet.InboundNotificationReceived += (s, msg) => Dispatcher.BeginInvoke(new Action(() => ShowToast("Quarivio Notification", msg, ToastType.Info)));
                fleet.RemoteChatReceived += (s, text) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (sm.IsActive) ShowToast("Remote support chat", text, ToastType.Info);
                }));
            }
        }
        catch { }
    }

    // Secondary sections are constructed here once during idle time instead of
    // on first navigation click. EnsureXView is create-only, so sections already
    // materialized by an earlier click are left untouched.
    private void PrewarmSecondaryViews()
    {
        // Each view is built in its own try so one failing constructor does not stop the rest. A
        // view that failed stays null and is retried on first navigation.
        try { EnsureScanView(); } catch { }
        try { EnsureProtectionView(); } catch { }
        try { EnsureSettingsView(); } catch { }
        try { EnsureFirewallView(); } catch { }
        try { EnsureNetworkView(); } catch { }
        try { EnsureQuarantineView(); } catch { }
        try { EnsureSupportView(); } catch { }
        // The admin view is built here regardless of role. Reaching it still goes through
        // NavigateTo's gate.
        try { EnsureAdminView(); } catch { }
    }

    // FAB click handler — runs the same path the Scan page's quick-scan button uses.
    private void QuickScanFab_Click(object sender, RoutedEventArgs e)
    {
        StartQuickScanFromShell();
    }

    // ------------------------------------------------------------------
    // Title bar events
    // ------------------------------------------------------------------

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        catch { }
    }

    private void MinBtn_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaxBtn_Click(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ToggleMaximize()
    {
        if (WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;
        }
        else
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        try
        {
            if (MaxBtnGlyph != null)
                MaxBtnGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            UpdateCompactLayout();

            if (WindowState == WindowState.Minimized)
                StopObservatoryMotion();
            else
                StartObservatoryMotion();

            // Restoring to Normal can leave the window on a monitor whose layout changed while it
            // was maximized or minimized. Placement is re-checked after layout at Loaded priority.
            if (WindowState == WindowState.Normal)
                Dispatcher.BeginInvoke(new Action(EnsureVisiblePlacement), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Status refresh
    // ------------------------------------------------------------------

    private void UpdateStatusDots()
    {
        try
        {
            ProtectionHealthSnapshot overview = ProtectionHealth.CaptureDashboard();
            EngineHealthEntry? firewall = overview.Find("Firewall");
            EngineHealthEntry? lan = overview.Find("LAN");

            Brush dotBrush;
            string labelText;
            switch (overview.OverallState)
            {
                case OverallProtectionState.Protected:
                    dotBrush = StatusBrush("DxSuccess", Colors.ForestGreen);
                    labelText = "Verified";
                    break;
                case OverallProtectionState.Starting:
                    dotBrush = StatusBrush("DxWarning", Colors.DarkGoldenrod);
                    labelText = "Starting";
                    break;
                case OverallProtectionState.Reduced:
                    dotBrush = StatusBrush("DxWarning", Colors.DarkGoldenrod);
                    labelText = "Reduced";
                    break;
                case OverallProtectionState.Paused:
                    dotBrush = StatusBrush("DxWarning", Colors.DarkGoldenrod);
                    labelText = "Paused";
                    break;
                case OverallProtectionState.ActionRequired:
                    dotBrush = StatusBrush("DxDanger", Colors.Firebrick);
                    labelText = "Action required";
                    break;
                default:
                    dotBrush = StatusBrush("DxTextDim", Colors.SlateGray);
                    labelText = "Off";
                    break;
            }

            string protectionStatus = $"Protection status: {labelText}.";
            SetNavigationHealth(NavDashboard, DashboardStatusDot, dotBrush, protectionStatus);
            SetNavigationHealth(NavProtection, ProtectionStatusDot, dotBrush, protectionStatus);
            SetNavigationHealth(NavFirewall, FirewallStatusDot, HealthDot(firewall),
                $"Firewall status: {HealthStateLabel(firewall)}.");
            SetNavigationHealth(NavNetwork, NetworkStatusDot, HealthDot(lan),
                $"LAN protection status: {HealthStateLabel(lan)}.");

            if (TitleStatusDot != null) TitleStatusDot.Fill = dotBrush;
            if (TitleStatusText != null) TitleStatusText.Text = labelText;

            // If paused, overlay a countdown hint onto the tray label.
            var svc = QuarivioEngine.PauseProtection;
            if (svc != null && svc.IsPaused)
            {
                // Formatted in local time with the short time pattern, for example "Paused until
                // 3:45 PM".
                string resumeText = svc.ResumeAtUtc.ToLocalTime().ToString("t");
                labelText = $"Paused until {resumeText}";
            }

            if (_trayStatusItem != null)
                _trayStatusItem.Text = "Protection: " + labelText;

            if (_trayIcon != null)
            {
                _trayIcon.Text = TrimTrayText("Quarivio - Protection " + labelText);
            }
        }
        catch (Exception ex)
        {
            // Any failure during the refresh resets every indicator to "unknown" instead of
            // leaving a stale "Verified" on screen.
            SetSidebarHealthUnknown();
            try { EventLogger.Instance.Warning("ShellHealth", "Protection status refresh failed; shell indicators were reset to unknown.", ex); }
            catch { }
        }
    }

    private void SetNavigationHealth(RadioButton? navigationItem, System.Windows.Shapes.Ellipse? statusDot, Brush brush,
        string itemStatus)
    {
        if (statusDot != null) statusDot.Fill = brush;
        if (navigationItem == null) return;

        // Assistive technology always gets a status string. Blank input is announced as unknown,
        // never as an empty status.
        string status = string.IsNullOrWhiteSpace(itemStatus) ? "Runtime status: unknown." : itemStatus;
        AutomationProperties.SetItemStatus(navigationItem, status);
        AutomationProperties.SetHelpText(navigationItem,
            status + " Use Up and Down Arrow to switch pages. Home and End move to the first or last available page.");
    }

    private void SetSidebarHealthUnknown()
    {
        try
        {
            Brush unknown = StatusBrush("DxTextDim", Colors.SlateGray);
            SetNavigationHealth(NavDashboard, DashboardStatusDot, unknown,
                "Protection status: unknown.");
            SetNavigationHealth(NavProtection, ProtectionStatusDot, unknown,
                "Protection status: unknown.");
            SetNavigationHealth(NavFirewall, FirewallStatusDot, unknown,
                "Firewall status: unknown.");
            SetNavigationHealth(NavNetwork, NetworkStatusDot, unknown,
                "LAN protection status: unknown.");
            if (TitleStatusDot != null) TitleStatusDot.Fill = unknown;
            if (TitleStatusText != null) TitleStatusText.Text = "Status unavailable";
            if (_trayStatusItem != null) _trayStatusItem.Text = "Protection: Status unknown";
            if (_trayIcon != null) _trayIcon.Text = "Quarivio - Protection status unknown";
        }
        catch { }
    }

    private static string HealthStateLabel(EngineHealthEntry? health)
    {
        if (health == null) return "unknown";
        return health.State switch
        {
            EngineRuntimeState.Healthy => "healthy",
            EngineRuntimeState.Starting => "starting",
            EngineRuntimeState.Degraded => "reduced",
            EngineRuntimeState.Configured => "configured; health unverified",
            EngineRuntimeState.ObserveOnly => "observe only",
            EngineRuntimeState.Faulted => "failed",
            EngineRuntimeState.Unavailable => "unavailable",
            EngineRuntimeState.NotIncluded => "not included",
            _ => "off",
        };
    }

    /// <summary>
    /// The dot groups the states: Healthy is green; Starting, Degraded and Configured are amber;
    /// Faulted and Unavailable are red. ObserveOnly, NotIncluded, a null entry and anything else
    /// are grey.
    /// </summary>
    private Brush HealthDot(EngineHealthEntry? health)
    {
        if (health == null) return StatusBrush("DxTextDim", Colors.SlateGray);
        switch (health.State)
        {
            case EngineRuntimeState.Healthy:
                return StatusBrush("DxSuccess", Colors.ForestGreen);
            case EngineRuntimeState.Starting:
            case EngineRuntimeState.Degraded:
            case EngineRuntimeState.Configured:
                return StatusBrush("DxWarning", Colors.DarkGoldenrod);
            case EngineRuntimeState.Faulted:
            case EngineRuntimeState.Unavailable:
                return StatusBrush("DxDanger", Colors.Firebrick);
            default:
                return StatusBrush("DxTextDim", Colors.SlateGray);
        }
    }

    internal static string BuildPendingReviewToastTitle(PendingReviewItem item)
    {
        // A null item or an empty path gives the generic name "detected item". Process remediation
        // takes priority over auto-quarantine when choosing the title.
        string fileName = Path.GetFileName(item?.FilePath ?? string.Empty);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "detected item";
        if (item != null && item.IsProcessRemediation)
            return "Process paused: " + fileName;
        return item != null && item.AutoQuarantined
            ? "Quarivio quarantined " + fileName
            : "Review needed: " + fileName;
    }

    internal static string BuildPendingReviewToastMessage(PendingReviewItem item)
    {
        if (item != null && item.IsProcessRemediation)
            return "Containment needs your decision. Open Pending review to resume or terminate the exact process identity.";
        return item != null && item.AutoQuarantined
            ? "A recoverable quarantine copy is available for 72 hours. Open Pending review to inspect it."
            : "Automatic containment was withheld and the file was left unchanged. Open Pending review before using it.";
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateCompactLayout();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        EnsureVisiblePlacement();
    }

    private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(EnsureVisiblePlacement), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateCompactLayout()
    {
        double width = ActualWidth > 0 ? ActualWidth : Width;
        double height = ActualHeight > 0 ? ActualHeight : Height;

        // Size bands: compact is below 940 wide or below 600 high. Medium is up to 1280×720 on
        // either axis. For example, 1240×680 counts as medium, so the floating quick-scan button
        // is hidden at the default size.
        bool compact = width < 940 || height < 600;
        bool medium = !compact && (width <= 1280 || height <= 720);

        if (SidebarColumn != null)
            SidebarColumn.Width = new GridLength(compact ? 168 : medium ? 184 : 212);

        if (SidebarLogo != null)
            SidebarLogo.Height = compact ? 58 : medium ? 70 : 88;

        if (SidebarBrandPanel != null)
            SidebarBrandPanel.Margin = compact
                ? new Thickness(12, 6, 12, 0)
                : medium
                    ? new Thickness(14, 8, 14, 0)
                    : new Thickness(18, 12, 18, 0);

        if (ToastCanvas != null)
        {
            ToastCanvas.Width = compact ? 292 : medium ? 328 : 360;
        }

        if (SidebarFooter != null)
        {
            // The footer tightens below 620 px of height, a separate threshold from the compact
            // band, and hides its label line to save vertical space.
            bool verticallyCompact = height < 620;
            SidebarFooter.Visibility = Visibility.Visible;
            SidebarFooter.Margin = verticallyCompact
                ? new Thickness(7, 0, 7, 6)
                : new Thickness(10, 0, 10, 9);
            SidebarFooter.Padding = verticallyCompact
                ? new Thickness(8, 7, 8, 7)
                : new Thickness(11, 10, 11, 10);
            if (FooterEndpointLabel != null)
                FooterEndpointLabel.Visibility = verticallyCompact
                    ? Visibility.Collapsed
                    : Visibility.Visible;
        }

        if (QuickScanFab != null)
            QuickScanFab.Visibility = compact || medium ? Visibility.Collapsed : Visibility.Visible;
    }

    // Event-driven refresh from ProtectionHealth. Beginning on the dispatcher
    // lets rapid snapshots coalesce.
    private void OnProtectionHealthChanged(object? sender, EventArgs e)
    {
        // BeginInvoke marshals the refresh to the UI thread, whatever thread raised the event.
        try { Dispatcher.BeginInvoke(new Action(UpdateStatusDots)); } catch { }
    }

    // ------------------------------------------------------------------
    // Lazy view initialization — each Ensure method creates its view once.
    // ------------------------------------------------------------------

    private void EnsureScanView()
    {
        // Each Ensure method creates its view only when the field is null. An already-built view
        // is never replaced, so its state survives navigation.
        _scanView ??= new ScanView();
    }

    private void EnsureFirewallView()
    {
        _firewallView ??= new FirewallView();
    }

    private void EnsureNetworkView()
    {
        _networkView ??= new NetworkView();
    }

    private void EnsureQuarantineView()
    {
        _quarantineView ??= new QuarantineView();
    }

    private void EnsureReviewView()
    {
        _pendingReviewView ??= new PendingReviewView();
    }

    private void EnsureSettingsView()
    {
        // The settings view gets ExitForAccountTransition so an account sign-out can tear down the
        // engines and relaunch through the shell.
        _settingsView ??= new SettingsView(_authenticatedUsername, _authenticatedBoundHwid,
            ExitForAccountTransition);
    }

    private void EnsureProtectionView()
    {
        _protectionView ??= new ProtectionView();
    }

    private void EnsureFleetView()
    {
        _fleetView ??= new FleetView();
    }

    private void EnsureThreatGraphView()
    {
        _threatGraphView ??= new global::Quarivio.Views.ThreatGraphView();
    }

    private void EnsureSupportView()
    {
        _supportView ??= new SupportView();
    }

    private void EnsureAdminView()
    {
        _adminView ??= new AdminView(_authenticatedRole, _authenticatedUsername, _authenticatedBoundHwid, _authenticatedSharedCredential);
    }

    // Connect by ID, remote sessions and diagnostics live in AdminView, so the Remote Control tab
    // shares that view.
    private void EnsureRemoteView()
    {
        EnsureAdminView();
    }


    private void NavigateTo(string tab)
    {
        // Until Window_Loaded unlocks navigation, only Dashboard is accepted. Any other tab
        // request is dropped, not queued. Quick scan is the one action queued separately through
        // _quickScanRequestedDuringStartup.
        if (_navLocked && !string.Equals(tab, "Dashboard", StringComparison.OrdinalIgnoreCase))
            return;

        // Role gate: Administrator mode is Manager/Owner only, and only for the
        // real account bound to this HWID. If someone lands on Admin without that
        // (e.g. an Admin tab click that slipped past tab visibility), bounce them
        // to Dashboard.
        if (string.Equals(tab, "Admin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(tab, "FleetAdmin", StringComparison.OrdinalIgnoreCase))
        {
            // Hidden tabs are not a security boundary, because a RadioButton can still be checked
            // from code or automation. The same check that controls visibility is re-run here, and
            // a failure rewrites the target to Dashboard before any admin view is built.
            if (!IsManagerAuthorizedHere())
            {
                // Checking NavDashboard re-enters NavigateTo through NavDashboard_Checked. That
                // happens before this call finishes, so this call also sets tab = "Dashboard" to
                // make both passes agree.
                if (NavDashboard != null) NavDashboard.IsChecked = true;
                tab = "Dashboard";
            }
        }

        UIElement? content = null;
        try
        {
            switch (tab)
            {
                case "Dashboard":
                    // Eager: pre-built once in Window_Loaded.
                    content = _dashboardView;
                    break;
                case "Protection":
                    EnsureProtectionView();
                    content = _protectionView;
                    break;
                case "Fleet":
                    EnsureFleetView();
                    content = _fleetView;
                    break;
                case "ThreatGraph":
                    EnsureThreatGraphView();
                    content = _threatGraphView;
                    break;
                case "Scan":
                    EnsureScanView();
                    content = _scanView;
                    break;
                case "Firewall":
                    EnsureFirewallView();
                    content = _firewallView;
                    break;
                case "Network":
                    EnsureNetworkView();
                    content = _networkView;
                    break;
                case "Review":
                    EnsureReviewView();
                    content = _pendingReviewView;
                    break;
                case "Quarantine":
                    EnsureQuarantineView();
                    content = _quarantineView;
                    break;
                case "Support":
                    EnsureSupportView();
                    content = _supportView;
                    break;
                // The "Admin" tab (Remote Control) and "FleetAdmin" both host the admin view. The
                // names do not match the view type, so keep this mapping and
                // BuildNavigationErrorState in step.
                case "Admin":
                    EnsureRemoteView();
                    content = _adminView;
                    break;
                case "FleetAdmin":
                    EnsureAdminView();
                    content = _adminView;
                    break;
                case "Settings":
                    EnsureSettingsView();
                    content = _settingsView;
                    break;
                case "PersonalTools":
                    _personalToolsView ??= new PersonalToolsView(false);
                    content = _personalToolsView;
                    break;
            }
        }
        catch (Exception ex)
        {
            try { EventLogger.Instance.Warning("Navigation", $"{tab} page could not load: {ex.Message}"); }
            catch { }
            // A view constructor that throws is replaced by an error page with a retry button. The
            // sidebar stays usable, and the failed field stays null, so the retry builds the view
            // again.
            content = BuildNavigationErrorState(tab);
        }

        // A null result means either an unknown tab name, or Dashboard before _dashboardView
        // exists. Both show the error page rather than a blank content area.
        if (content is null)
            content = BuildNavigationErrorState(tab);

        _activeTab = tab;
        AnimateContentTransition(content);
    }

    private FrameworkElement BuildNavigationErrorState(string tab)
    {
        string pageName = tab switch
        {
            "ThreatGraph" => "Threat Graph",
            "FleetAdmin" => "Fleet Admin",
            "Admin" => "Remote Control",
            "Review" => "Pending Review",
            _ => string.IsNullOrWhiteSpace(tab) ? "This page" : tab
        };

        var retry = new System.Windows.Controls.Button
        {
            Content = "Try again",
            MinWidth = 104
        };
        AutomationProperties.SetName(retry, $"Try loading {pageName} again");
        // Retry calls NavigateTo with the same tab name, so admin tabs go back through the role
        // gate.
        retry.Click += (_, _) => NavigateTo(tab);

        var panel = new Views.Controls.DxEmptyState
        {
            Glyph = "\uE783",
            Headline = pageName + " could not open",
            Body = "The page did not load. Try again, or return later after reviewing protection status.",
            ActionContent = retry
        };
        AutomationProperties.SetName(panel, pageName + " page unavailable");

        return new Controls.Grid
        {
            Background = Brushes.Transparent,
            Children = { panel }
        };
    }

    private void AnimateContentTransition(object newContent)
    {
        if (ContentArea == null) return;

        // A new selection supersedes any pending fade-out callback.
        long transitionGeneration = ++_contentTransitionGeneration;

        // Re-selecting the page already shown runs no fade. This path still clears any
        // half-finished opacity or slide animation, so the page ends at full opacity and X = 0
        // instead of freezing mid-fade.
        if (ReferenceEquals(ContentArea.Content, newContent))
        {
            // Cancel a superseded crossfade and ensure the current view has
            // returned to its interactive end state.
            ContentArea.BeginAnimation(OpacityProperty, null);
            if (ContentArea.RenderTransform is TranslateTransform currentTransform)
            {
                currentTransform.BeginAnimation(TranslateTransform.XProperty, null);
                currentTransform.X = 0;
            }
            ContentArea.Opacity = 1;
            return;
        }

        // First install: there is no previous page to fade out, so play only
        // the slide-in.
        if (ContentArea.Content == null)
        {
            ContentArea.Content = newContent;
            PlaySlideIn();
            return;
        }

        // With reduced motion the page is swapped at once. Any running animation is cleared first
        // so a leftover held value cannot keep the new page faded or offset.
        if (!DxMotion.Enabled)
        {
            ContentArea.BeginAnimation(OpacityProperty, null);
            var reducedMotionTransform = ContentArea.RenderTransform as TranslateTransform;
            reducedMotionTransform?.BeginAnimation(TranslateTransform.XProperty, null);
            ContentArea.Content = newContent;
            ContentArea.Opacity = 1;
            if (reducedMotionTransform != null) reducedMotionTransform.X = 0;
            return;
        }

        // Cancel animations left over from an earlier fade before starting the
        // next one.
        ContentArea.BeginAnimation(OpacityProperty, null);
        // The render transform may be missing or of another type. A TranslateTransform is
        // installed so the slide has a target, and PlaySlideIn reuses the same instance.
        if (ContentArea.RenderTransform is not TranslateTransform t)
        {
            t = new TranslateTransform(0, 0);
            ContentArea.RenderTransform = t;
        }
        t.BeginAnimation(TranslateTransform.XProperty, null);

        // The outgoing page fades out over 140 ms while it slides 16 px left. The incoming page
        // then slides in from +14 px, so a switch totals about 280 ms.
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        var slide = new DoubleAnimation(0, -16, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        EventHandler? completed = null;
        completed = (s, e) =>
        {
            // Detach before acting so this animation instance never runs the callback twice.
            try { fadeOut.Completed -= completed; }
            catch { }

            // Never let an older transition hide the currently selected view.
            if (transitionGeneration != _contentTransitionGeneration)
                return;

            ContentArea.Content = newContent;
            PlaySlideIn();
        };

        fadeOut.Completed += completed;
        ContentArea.BeginAnimation(OpacityProperty, fadeOut);
        t.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void PlaySlideIn()
    {
        if (!DxMotion.Enabled)
        {
            ContentArea.BeginAnimation(OpacityProperty, null);
            var reducedMotionTransform = ContentArea.RenderTransform as TranslateTransform;
            reducedMotionTransform?.BeginAnimation(TranslateTransform.XProperty, null);
            ContentArea.Opacity = 1;
            if (reducedMotionTransform != null) reducedMotionTransform.X = 0;
            return;
        }

        if (ContentArea.RenderTransform is not TranslateTransform t)
        {
            t = new TranslateTransform(0, 0);
            ContentArea.RenderTransform = t;
        }
        // Stop the fade-out first — once it completes it leaves a held value
        // that would keep the new view at X=-16 permanently.
        t.BeginAnimation(TranslateTransform.XProperty, null);
        // Set the start position as a local value once the clock is removed. The slide-in then
        // runs 14 → 0, and if it is interrupted it falls back to 14.
        t.X = 14;

        // The fade-in lasts 120 ms, shorter than the 140 ms slide. The page is fully opaque before
        // it settles at X = 0.
        var new_fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ContentArea.BeginAnimation(OpacityProperty, new_fadeIn);

        var new_slide = new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        t.BeginAnimation(TranslateTransform.XProperty, new_slide);
    }

    private void NavDashboard_Checked(object sender, RoutedEventArgs e)
    {
        // While the dashboard is not built yet, checking this item is a no-op. Window_Loaded
        // checks it and then calls NavigateTo("Dashboard") itself once the view exists.
        if (_dashboardView is null) return;
        NavigateTo("Dashboard");
    }

    private void NavProtection_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Protection");
    }

    private void NavFleet_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Fleet");
    }

    private void NavThreatGraph_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("ThreatGraph");
    }

    private void NavScan_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Scan");
    }

    private void NavFirewall_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Firewall");
    }

    private void NavNetwork_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Network");
    }

    private void NavReview_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Review");
    }

    private void NavQuarantine_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Quarantine");
    }

    private void NavSupport_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Support");
    }

    private void NavPersonalTools_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("PersonalTools");
    }

    private void NavAdmin_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Admin");
    }

    // Administrator mode ("fleet management") sits with Admin — same role
    // gate as NavigateTo enforces.
    private void NavFleetAdmin_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("FleetAdmin");
    }

    // ------------------------------------------------------------------
    // Remote control consent
    // ------------------------------------------------------------------

    private void OnRemoteSessionPending(object? sender, PendingSessionRequest req)
    {
        if (req is null) return;
        // The modal consent dialog is opened from a posted Background callback, not from the event
        // raiser's thread, so the raiser never blocks on user input.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                var fleet = QuarivioEngine.FleetSupport;
                // Without the fleet support service there is no way to answer the request, so no
                // prompt is shown at all.
                if (fleet is null) return;

                var dlg = new RemoteConsentWindow(req) { Owner = this };
                // Closing or failing the dialog leaves accepted false, which falls through to an
                // explicit denial.
                bool accepted = false;
                try
                {
                    dlg.ShowDialog();
                    accepted = dlg.Accepted;
                }
                catch { }

                if (accepted)
                {
                    await fleet.RespondToPendingSessionAsync(req, true,
                        dlg.GrantedPermissions, dlg.GrantedDuration);
                    // Reconcile with the most recent local state: if the session
                    // ended between approval and publish, do not flash
                    // "session active" at the user.
                    string operatorLabel = req.AdminLabel ?? "admin";
                    // The admin device is re-checked after the async reply. The session is
                    // announced as active only while that device is still the authorized sender.
                    if (CanFinalizeSupportConsent(req, SupportSessionManager.Instance))
                        ShowToast("Remote support", $"Session active with {operatorLabel}", ToastType.Info);
                    else
                        ShowToast("Remote support", "Request expired or the session could not start", ToastType.Warning);
                }
                else
                {
                    // A denial is always sent back with no permissions and zero duration, so the
                    // requester is not left waiting.
                    await fleet.RespondToPendingSessionAsync(req, false,
                        RemotePermissions.None, TimeSpan.Zero, "Denied by user");
                }
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Approval may race with ownership changes or expiry while the consent modal
    /// is open. The session counts as started only while the request's admin
    /// device is still the authorized sender.
    /// </summary>
    internal static bool CanFinalizeSupportConsent(PendingSessionRequest? request,
        SupportSessionManager? manager)
    {
        // All three must hold. A null request, a null manager, or a sender that is no longer
        // authorized each gives false.
        return request != null
            && manager != null
            && manager.IsAuthorizedSender(request.AdminDeviceId);
    }

    /// <summary>
    /// Called from the constructor, at window load and by a short retry timer.
    /// Shows the Remote Control and Manage Fleet tabs only for a Manager/Owner
    /// account bound to this device's hardware ID (see IsManagerAuthorizedHere).
    /// Otherwise both tabs stay hidden AND a selected admin tab is routed back to
    /// Dashboard, so a non-admin never lands on the management UI.
    /// </summary>
    public void ApplySupportTabVisibility()
    {
        try
        {
            // Role is authoritative; authentication/admin setup still gates every
            // remote-action service independently.
            bool isAdmin = IsManagerAuthorizedHere();

            if (NavAdminShell != null)
                NavAdminShell.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
            if (NavAdmin != null)
                NavAdmin.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
            if (NavFleetAdminShell != null)
                NavFleetAdminShell.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
            if (NavFleetAdmin != null)
                NavFleetAdmin.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;

            // If the currently-selected nav is one of the admin-only tabs and
            // the user no longer qualifies, route back to Dashboard;
            // checking the Dashboard RadioButton programmatically triggers
            // NavDashboard_Checked which re-runs NavigateTo.
            if (!isAdmin && NavDashboard != null)
            {
                // Dashboard is checked only if an admin item was selected. That avoids a needless
                // re-navigation on every timer tick.
                bool wasAdmin =
                    (NavAdmin != null && NavAdmin.IsChecked == true)
                    || (NavFleetAdmin != null && NavFleetAdmin.IsChecked == true);
                if (wasAdmin)
                    NavDashboard.IsChecked = true;
            }
        }
        catch { /* controls haven't loaded yet */ }
    }

    /// <summary>
    /// Administrator gate used by the role modes. Administrator mode ("fleet
    /// management") is Manager-or-Owner only AND only on the machine the account
    /// was bound to. The shared bootstrap credential never qualifies.
    /// </summary>
    private bool IsManagerAuthorizedHere()
    {
        // Owner joins manager rank.
        if (_authenticatedRole < UserRole.Manager) return false;
        // Two rules: the shared bootstrap credential never qualifies, and an account with no HWID
        // bound never qualifies. So an empty bound value can never match an empty local identity
        // below.
        if (_authenticatedSharedCredential || string.IsNullOrEmpty(_authenticatedBoundHwid)) return false;
        try
        {
            // When the engine has no authenticator yet, a fresh local one is made, so the check
            // also works before engine start-up finishes.
            var verifier = QuarivioEngine.AdminAuth ?? new AdminAuthenticator();
            string? enrolled = verifier.GetLocalHardwareIdentity()?.HardwareId;
            // The account's bound HWID must equal this machine's hardware identity, ignoring case.
            // An empty or unreadable local identity, or any exception, denies access.
            return !string.IsNullOrEmpty(enrolled)
                && string.Equals(enrolled, _authenticatedBoundHwid, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void NavSettings_Checked(object sender, RoutedEventArgs e)
    {
        NavigateTo("Settings");
    }

    // ------------------------------------------------------------------
    // Update notification
    // ------------------------------------------------------------------

    private void OnUpdateAvailable(object? sender, UpdateAvailableEventArgs args)
    {
        try
        {
            // Check-complete and startup-pending events may both arrive while the
            // dialog is already modal. Never permit a second concurrent prompt.
            Dispatcher.Invoke(new Action(() =>
            {
                if (_updatePromptShown)
                    return;

                // Set before ShowDialog, because the modal loop keeps pumping messages and can
                // deliver a second update event while the dialog is open.
                _updatePromptShown = true;
                var svc = QuarivioEngine.Updates;
                if (svc == null) return;
                // Use the engine's service instance. Constructing a second
                // settings-bound updater would stage artifacts under a different
                // app-data root, causing install to report "no signed artifact".
                var dlg = new UpdatePromptWindow(svc, args) { Owner = this };
                dlg.ShowDialog();
                _updatePromptShown = false;
            }));
        }
        catch { }
    }

    // One-click toggle on/off used by the command palette. Respects the
    // current state so "Toggle Real-Time Protection" actually flips.
    private void ApplyProtectionCommand(string id, string label, bool requested,
        Action<QuarivioSettings> persist)
    {
        try
        {
            // Run inside the coordinator so palette toggles serialize with the Protection and
            // Settings pages' own writes.
            ProtectionTransitionCoordinator.Run(() =>
            {
                var result = EngineControl.ApplyOne(id, requested);
                // On failure nothing is persisted, so the saved setting never claims a state the
                // engine refused.
                if (!result.Succeeded)
                {
                    ShowToast(label, result.Message, ToastType.Error);
                    UpdateStatusDots();
                    return;
                }

                // Persist only the verified desired state. The engine itself
                // emits Running/Failed asynchronously from this point.
                QuarivioSettings.Update(persist);
                ShowToast(label, requested
                    ? $"{label} enabled; runtime verification is in progress"
                    : $"{label} disabled",
                    requested ? ToastType.Success : ToastType.Warning);
                UpdateStatusDots();
            });
        }
        catch (Exception ex)
        {
            ShowToast(label, "Transition failed: " + ex.Message, ToastType.Error);
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Stop the background motion and flush pending settings on every close request, including
        // the ones cancelled into the tray. This close may be the last chance before the process
        // exits.
        StopObservatoryMotion();

        // Flush any pending debounced settings writes so a toggle made just
        // before close doesn't get lost when the process exits.
        try { QuarivioSettings.FlushNow(); } catch { }

        // Unsubscribe the status refresh from ProtectionHealth
        ProtectionHealth.Changed -= OnProtectionHealthChanged;

        // Closing normally only hides to the tray. Real teardown happens only when _forceClose was
        // set by Exit or an account transition.
        if (!_forceClose)
        {
            // Minimize to tray instead of closing
            e.Cancel = true;
            Hide();

            // Only show balloon on first close-to-tray (don't spam)
            if (TryMarkFirstTrayHide())
            {
                _trayIcon.ShowBalloonTip(2000, "Quarivio",
                    "Quarivio is still running in the background. Right-click the tray icon to exit.",
                    WinForms.ToolTipIcon.Info);
            }
        }
        else
        {
            // Actually exit
            try { QuarivioEngine.Shutdown(); } catch { }
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
    }

    /// One-time gate for the tray balloon. Creates the per-user app-data folder
    /// on demand and writes a marker so the "still running" notification is shown
    /// only once.
    private static bool TryMarkFirstTrayHide()
    {
        try
        {
            string root = Path.Combine(SystemEnvironment.GetFolderPath(SystemEnvironment.SpecialFolder.ApplicationData), "Quarivio");
            Directory.CreateDirectory(root);
            string marker = Path.Combine(root, "ui-tray-intro-shown.marker");
            // If the marker exists, nothing is written. The timestamp inside is informational
            // only, because this code only tests that the file exists.
            if (File.Exists(marker)) return false;
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
            return true;
        }
        catch { return false; }
    }

    // Set while an UpdatePromptWindow is on screen.
    private bool _updatePromptShown;

    // An account transition deliberately exits the application. Call the same
    // engine teardown used by shutdown BEFORE relaunching the replacement
    // process, so logoff cannot leak monitors, timers or tray/IPC state.
    internal void ExitForAccountTransition(bool relaunchLocked)
    {
        // Set before any shutdown call, so the Closing handler that Application.Shutdown triggers
        // exits instead of hiding to the tray.
        _forceClose = true;
        // The fleet authorization session is cleared first, so no admin action can use the old
        // account while teardown runs.
        try { global::Quarivio.Core.Fleet.FleetManagementAuthorization.Current.ClearAuthenticatedSession(); }
        catch { }

        // Flush synchronously and disconnect all long-lived engines before this
        // close request is allowed to leave the shell.
        try { global::Quarivio.Core.QuarivioEngine.Shutdown(); }
        catch { }

        // The relaunch is requested after engine shutdown and before the application exits, so the
        // new process does not start while this one still holds engines.
        if (relaunchLocked)
            App.RequestLockedRelaunch();

        try
        {
            global::System.Windows.Application.Current.Shutdown();
        }
        catch
        {
            // If Application.Shutdown throws, closing the window still reaches Window_Closing with
            // _forceClose already set, so teardown still runs.
            Close();
        }
    }
}
