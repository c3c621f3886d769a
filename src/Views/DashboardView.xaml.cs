/*
 * Renders a WPF protection dashboard with four areas: a hero status panel with a readiness ring,
 * KPI cards, a module status board and a row of signal pills. On Loaded it applies the responsive
 * layout, plays a short entrance animation and calls RefreshAll. It then subscribes to the
 * real-time engine's ThreatDetected event and starts a 10-second DispatcherTimer; Unloaded stops
 * the timers and unsubscribes. RefreshAll updates each area separately, so a failure in one area
 * resets only that area's widgets to an "unavailable" look and logs a warning. Width changes
 * rearrange grids only when a threshold is crossed, and the quarantine count and ring animate with
 * 16 ms timers unless motion is disabled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Quarivio.Core;
using Quarivio.Models;

namespace Quarivio.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Created on the first load and kept across later load and unload cycles; its Tick handler
        /// is attached only at creation, so restarting it never stacks handlers.
        /// </summary>
        private DispatcherTimer _refreshTimer;

        // Last applied responsive layout states (null until first layout pass).
        private bool? _compactHeader;
        /// <summary>
        /// Tracked apart from the header flag even though both use the same 960 threshold, because
        /// each block records its flag only once its target elements exist.
        /// </summary>
        private bool? _compactKpis;
        private bool? _stackedHero;

        /// <summary>
        /// Raised by RunScan_Click; the host chooses what happens, and the click does nothing when
        /// no handler is attached.
        /// </summary>
        public event Action RequestScanNavigation;
        public event Action RequestFullScanNavigation;

        /// <summary>
        /// Setup and teardown live in Loaded and Unloaded rather than here, because WPF can raise
        /// those events more than once for the same control.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            this.SizeChanged += OnDashboardSizeChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // If ActualWidth is still 0 at this point, ApplyResponsiveLayout returns early and the
            // first SizeChanged applies the layout instead.
            ApplyResponsiveLayout(this.ActualWidth);

            // Playful page entrance — brief, one-shot, and skipped entirely when motion is off.
            try
            {
                // With motion off, the slide offset and opacity are forced to their resting
                // values, so the content always ends up in place whatever values the markup starts
                // them at.
                if (!Quarivio.Themes.DxMotion.Enabled)
                {
                    if (RootSlide != null) RootSlide.Y = 0;
                    if (RootStack != null) RootStack.Opacity = 1;
                }
                else
                {
                    if (RootSlide != null)
                    {
                        // Slides up from an 18-unit offset to 0 over 440 ms with ease-out, while
                        // the fade runs for 380 ms, so full opacity arrives slightly before the
                        // slide settles.
                        var slide = new System.Windows.Media.Animation.DoubleAnimation(
                            18, 0, new Duration(TimeSpan.FromMilliseconds(440)))
                        {
                            EasingFunction = new System.Windows.Media.Animation.CubicEase
                                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                        };
                        RootSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
                    }
                    if (RootStack != null)
                    {
                        var fade = new System.Windows.Media.Animation.DoubleAnimation(
                            0, 1, new Duration(TimeSpan.FromMilliseconds(380)));
                        RootStack.BeginAnimation(UIElement.OpacityProperty, fade);
                    }
                }
            }
            catch { }

            // Runs after the animation setup, and any exception there is swallowed, so a failed
            // animation never prevents the first data refresh.
            RefreshAll();

            // Subscribe to threat detection for instant updates
            if (QuarivioEngine.RealTime != null)
            {
                // Removing the handler before adding it keeps exactly one subscription, even if
                // Loaded fires again without an Unloaded in between.
                QuarivioEngine.RealTime.ThreatDetected -= OnThreatDetected;
                QuarivioEngine.RealTime.ThreatDetected += OnThreatDetected;
            }

            // Auto-refresh every 10 seconds
            if (_refreshTimer == null)
            {
                _refreshTimer = new DispatcherTimer();
                _refreshTimer.Interval = TimeSpan.FromSeconds(10);
                _refreshTimer.Tick += (s, a) => RefreshAll();
            }
            // Started on every load because OnUnloaded stops it; the Tick handler calls RefreshAll
            // on the dispatcher thread.
            _refreshTimer.Start();
        }

        /// <summary>
        /// Each teardown step has its own try block, so a failure stopping one timer does not skip
        /// stopping the others or the unsubscribe.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try { _refreshTimer?.Stop(); } catch { }
            try { _threatAnimationTimer?.Stop(); } catch { }
            try { _ringTimer?.Stop(); } catch { }
            try
            {
                if (QuarivioEngine.RealTime != null)
                    QuarivioEngine.RealTime.ThreatDetected -= OnThreatDetected;
            }
            catch { }
        }

        private void OnThreatDetected(object sender, ThreatInfo threat)
        {
            // BeginInvoke queues RefreshAll on this control's dispatcher thread. The handler
            // therefore works whichever thread raises the event, and it returns without waiting
            // for the refresh.
            try { this.Dispatcher.BeginInvoke((Action)(() => RefreshAll())); }
            catch { }
        }

        // ==================== REFRESH ====================
        private void RefreshAll()
        {
            // Areas run in a fixed order, each with its own catch. A failure calls that area's
            // reset method and logs it with an area label, and the following areas still refresh.
            try { RefreshHero(); }
            catch (Exception ex)
            {
                SetHeroUnavailable();
                LogRefreshFailure("Hero", ex);
            }
            try { RefreshKpis(); }
            catch (Exception ex)
            {
                SetKpisUnavailable();
                LogRefreshFailure("KPI", ex);
            }
            try { RefreshModules(); }
            catch (Exception ex)
            {
                SetModulesUnavailable();
                LogRefreshFailure("Module board", ex);
            }
            try { RefreshPills(); }
            catch (Exception ex)
            {
                SetPillsUnavailable();
                LogRefreshFailure("Signal pills", ex);
            }
            // Today's uptime: seconds since the protection engine started.
            try { RefreshUptime(); }
            catch (Exception ex)
            {
                if (TodayUptime != null)
                    TodayUptime.Text = "-";
                LogRefreshFailure("Uptime", ex);
            }
        }

        private void RefreshUptime()
        {
            try
            {
                // Starts at 0 so that an unset start time, or a failure reading it, shows "0s"
                // instead of a span measured from year 1.
                long sec = 0;
                try
                {
                    var started = Quarivio.Core.QuarivioEngine.StartedAtUtc;
                    if (started != default(DateTime))
                        sec = (long)(DateTime.UtcNow - started).TotalSeconds;
                }
                catch { sec = 0; }

                if (TodayUptime != null)
                {
                    string txt;
                    // Integer division gives truncated units, for example 3725 seconds is "1h 2m"
                    // and 90061 seconds is 1 day plus 3661 seconds, shown as "1d 1h".
                    if (sec < 60) txt = sec + "s";
                    else if (sec < 3600) txt = (sec / 60) + "m";
                    else if (sec < 86400) txt = (sec / 3600) + "h " + ((sec % 3600) / 60) + "m";
                    else txt = (sec / 86400) + "d " + ((sec % 86400) / 3600) + "h";
                    TodayUptime.Text = txt;
                }
            }
            catch (Exception ex)
            {
                if (TodayUptime != null)
                    TodayUptime.Text = "-";
                LogRefreshFailure("Uptime", ex);
            }
        }

        private void RefreshPills()
        {
            // License pill
            try
            {
                var s = QuarivioSettings.Current;
                var username = s?.LastServerBoundUsername;
                var now = DateTime.UtcNow;
                bool onlineVerified = App.IsVerifiedRunningSessionEligible(s, username, now);
                // Grace is only checked when online verification fails, so at most one flag is
                // true. The pill shows verified first, then offline window, then not verified.
                bool grace = !onlineVerified && App.IsOfflineGraceEligible(s, username, now);

                if (onlineVerified)
                {
                    // This Res overload returns null when the key is missing, so an absent theme
                    // key clears the brush instead of throwing.
                    PillLicenseDot.Fill = Res("DxSuccess");
                    PillLicenseText.Foreground = Res("DxSuccess");
                    PillLicenseText.Text = "License: verified";
                    PillLicense.Background = Res("DxPillSuccessBg");
                    PillLicense.BorderBrush = Res("DxPillSuccessBorder");
                }
                else if (grace)
                {
                    PillLicenseDot.Fill = Res("DxWarning");
                    PillLicenseText.Foreground = Res("DxWarning");
                    PillLicenseText.Text = "License: offline window";
                    PillLicense.Background = Res("DxPillWarningBg");
                    PillLicense.BorderBrush = Res("DxPillWarningBorder");
                }
                else
                {
                    PillLicenseDot.Fill = Res("DxTextDim");
                    PillLicenseText.Foreground = Res("DxTextMuted");
                    PillLicenseText.Text = "License: not verified";
                    PillLicense.Background = Res("DxBgCardLifted");
                    PillLicense.BorderBrush = Res("DxBorderSoft");
                }
            }
            catch (Exception ex)
            {
                PillLicenseDot.Fill = Res("DxTextDim");
                PillLicenseText.Foreground = Res("DxTextMuted");
                PillLicenseText.Text = "License: status unavailable";
                PillLicense.Background = Res("DxBgCardLifted");
                PillLicense.BorderBrush = Res("DxBorderSoft");
                LogRefreshFailure("License signal", ex);
            }

            // Secure Boot + TPM pills (from hardware attestation)
            try
            {
                var hw = QuarivioEngine.HardwareReport;
                // With no hardware report, only the texts change to "-" and the dot fills keep
                // whatever they last showed.
                if (hw != null)
                {
                    PillSecureBootDot.Fill = hw.SecureBoot ? Res("DxSuccess") : Res("DxDanger");
                    PillSecureBootText.Text = "Secure Boot: " + (hw.SecureBoot ? "On" : "Off");

                    // The dot is green only when the TPM is both present and ready. For example,
                    // present but not ready gives a warning dot with "TPM: Present", and absent
                    // gives a warning dot with "TPM: Absent".
                    PillTpmDot.Fill = (hw.TpmPresent && hw.TpmReady) ? Res("DxSuccess") : Res("DxWarning");
                    PillTpmText.Text = "TPM: " + (hw.TpmPresent ? (hw.TpmReady ? "Ready" : "Present") : "Absent");
                }
                else
                {
                    PillSecureBootText.Text = "Secure Boot: -";
                    PillTpmText.Text = "TPM: -";
                }
            }
            catch (Exception ex)
            {
                PillSecureBootDot.Fill = Res("DxTextDim");
                PillSecureBootText.Text = "Secure Boot: unavailable";
                PillTpmDot.Fill = Res("DxTextDim");
                PillTpmText.Text = "TPM: unavailable";
                LogRefreshFailure("Hardware signal", ex);
            }

            // AMSI pill
            try
            {
                // A missing AMSI object reads as 0 scans with a dim dot; the accent dot needs both
                // the object and IsAvailable.
                int scans = QuarivioEngine.Amsi?.ScanCount ?? 0;
                bool amsiReady = QuarivioEngine.Amsi != null && QuarivioEngine.Amsi.IsAvailable;
                PillAmsiDot.Fill = amsiReady ? Res("DxAccent") : Res("DxTextDim");
                PillAmsiText.Text = "Script checks: " + scans;
            }
            catch (Exception ex)
            {
                PillAmsiDot.Fill = Res("DxTextDim");
                PillAmsiText.Text = "Script checks: unavailable";
                LogRefreshFailure("Script-check signal", ex);
            }

            // Defender coexistence pill — Quarivio runs alongside Microsoft Defender,
            // so surface its real-time state here instead of implying we hook it.
            try
            {
                var coexistence = DefenderCoexistence.GetStatus();
                if (coexistence.RealTimeOn)
                {
                    PillDefenderDot.Fill = Res("DxSuccess");
                    PillDefenderText.Text = "Alongside Defender";
                    PillDefender.ToolTip = "Microsoft Defender real-time protection is on. Quarivio runs alongside it as a second opinion.";
                }
                else
                {
                    PillDefenderDot.Fill = Res("DxWarning");
                    PillDefenderText.Text = "Defender: off";
                    PillDefender.ToolTip = "Microsoft Defender real-time protection is off. Turn it back on in Windows Security for full coverage.";
                }
            }
            catch (Exception ex)
            {
                PillDefenderDot.Fill = Res("DxTextDim");
                PillDefenderText.Text = "Defender: unavailable";
                PillDefender.ToolTip = "Microsoft Defender coexistence status could not be verified.";
                LogRefreshFailure("Defender signal", ex);
            }

            // Intercept count pill (combined intercepts blocked by the real-time guard)
            try
            {
                int dl = QuarivioEngine.RealTime?.DownloadsBlocked ?? 0;
                int mail = QuarivioEngine.RealTime?.EmailAttachmentsBlocked ?? 0;
                // Example: 2 blocked downloads and 1 blocked mail attachment give a danger dot and
                // "Intercepts: 3 (2 dl · 1 mail)", while 0 keeps the accent dot.
                int total = dl + mail;
                if (total == 0)
                {
                    PillInterceptsDot.Fill = Res("DxAccent");
                    PillInterceptsText.Text = "Intercepts: 0";
                }
                else
                {
                    PillInterceptsDot.Fill = Res("DxDanger");
                    PillInterceptsText.Text = "Intercepts: " + total + " (" + dl + " dl · " + mail + " mail)";
                }
            }
            catch (Exception ex)
            {
                PillInterceptsDot.Fill = Res("DxTextDim");
                PillInterceptsText.Text = "Intercepts: unavailable";
                LogRefreshFailure("Intercept signal", ex);
            }
        }

        // Builds the short pause subline with the resume time when one is scheduled.
        // Never throws; falls back to the generic paused message on any error.
        private static string BuildPauseSubline()
        {
            try
            {
                var pause = Quarivio.Core.QuarivioEngine.PauseProtection;
                if (pause != null && pause.IsPaused)
                {
                    // ResumeAtUtc is converted to local time and formatted with the standard "t"
                    // short-time pattern of the current culture.
                    return "You paused protection. It resumes automatically at " +
                           pause.ResumeAtUtc.ToLocalTime().ToString("t") +
                           ", or resume it now from the tray icon.";
                }
            }
            catch { }
            return "You paused protection. Resume it from the tray icon.";
        }

        private void RefreshHero()
        {
            // Exceptions not caught inside this method propagate to RefreshAll, which replaces the
            // whole hero and ring with SetHeroUnavailable; the next-scan and device lines have
            // their own catches.
            var s = Quarivio.Core.QuarivioSettings.Current;
            ProtectionHealthSnapshot health = ProtectionHealth.CaptureDashboard();

            // Each of these four brushes falls back to a fixed hex through FindBrush, so they are
            // never null, unlike the bare Res calls used for the headline foreground.
            var ok = Res("DxSuccess") ?? FindBrush("#3FB950");
            var accentBrush = Res("DxAccent") ?? FindBrush("#5B8CFF");
            var warn = Res("DxWarning") ?? FindBrush("#D29922");
            var bad = Res("DxDanger") ?? FindBrush("#F85149");

            // Any state not listed below, including protection being off, falls to the default
            // branch.
            switch (health.OverallState)
            {
                case OverallProtectionState.Protected:
                    HeroStatusDot.Fill = ok;
                    HeroStatusKicker.Foreground = ok;
                    HeroStatusKicker.Text = "RUNNING AS EXPECTED";
                    HeroHeadline.Text = "Protection is running";
                    HeroHeadline.Foreground = Res("DxText");
                    // Example: 5 operational of 6 eligible with 1 visibility layer reads "5 of 6
                    // recommended protection layers are running. 1 additional monitoring layer is
                    // watching for activity."
                    HeroSubline.Text = health.OperationalCount + " of " +
                        health.EligibleRecommendedCount + " recommended protection layers are running." +
                        (health.ActiveVisibilityLayerCount > 0
                            ? " " + health.ActiveVisibilityLayerCount + " additional monitoring layer" +
                              (health.ActiveVisibilityLayerCount == 1 ? " is" : "s are") + " watching for activity."
                            : string.Empty);
                    HeroIcon.Foreground = accentBrush;
                    if (HeroOrbGlow != null) HeroOrbGlow.Fill = Res("DxOrbGradient");
                    break;

                case OverallProtectionState.Starting:
                    HeroStatusDot.Fill = accentBrush;
                    HeroStatusKicker.Foreground = accentBrush;
                    HeroStatusKicker.Text = "STARTING UP";
                    HeroHeadline.Text = "Getting protection ready";
                    HeroHeadline.Foreground = Res("DxText");
                    HeroSubline.Text = health.StartingCount + " protection layer" +
                        (health.StartingCount == 1 ? " is" : "s are") + " still starting.";
                    HeroIcon.Foreground = accentBrush;
                    if (HeroOrbGlow != null) HeroOrbGlow.Fill = Res("DxOrbGradient");
                    break;

                case OverallProtectionState.Reduced:
                    HeroStatusDot.Fill = warn;
                    HeroStatusKicker.Foreground = warn;
                    HeroStatusKicker.Text = "PROTECTION REDUCED";
                    HeroHeadline.Text = "Some protection needs attention";
                    HeroHeadline.Foreground = warn;
                    // Same count line as the Protected case, but the extra note is about
                    // observe-only layers that cannot block, not monitoring layers.
                    HeroSubline.Text = health.OperationalCount + " of " +
                        health.EligibleRecommendedCount + " recommended protection layers are running." +
                        (health.ObserveOnlyCount > 0
                            ? " " + health.ObserveOnlyCount + " additional layer" +
                              (health.ObserveOnlyCount == 1 ? " is" : "s are") +
                              " monitoring only and cannot block threats."
                            : string.Empty);
                    HeroIcon.Foreground = warn;
                    if (HeroOrbGlow != null) HeroOrbGlow.Fill = Res("DxOrbGradientRisk");
                    break;

                case OverallProtectionState.Paused:
                    HeroStatusDot.Fill = warn;
                    HeroStatusKicker.Foreground = warn;
                    HeroStatusKicker.Text = "PROTECTION PAUSED";
                    HeroHeadline.Text = "Protection is paused";
                    HeroHeadline.Foreground = warn;
                    // BuildPauseSubline never throws and includes the resume time only when the
                    // pause service reports it is paused.
                    HeroSubline.Text = BuildPauseSubline();
                    HeroIcon.Foreground = warn;
                    if (HeroOrbGlow != null) HeroOrbGlow.Fill = Res("DxOrbGradientRisk");
                    break;

                case OverallProtectionState.ActionRequired:
                    HeroStatusDot.Fill = bad;
                    HeroStatusKicker.Foreground = bad;
                    HeroStatusKicker.Text = "ACTION REQUIRED";
                    HeroHeadline.Text = "Let’s check your protection";
                    HeroHeadline.Foreground = bad;
                    HeroSubline.Text = health.FaultedCount + " protection layer" +
                        (health.FaultedCount == 1 ? " needs" : "s need") + " attention.";
                    HeroIcon.Foreground = bad;
                    if (HeroOrbGlow != null) HeroOrbGlow.Fill = Res("DxOrbGradientRisk");
                    break;

                default:
                    HeroStatusDot.Fill = bad;
                    HeroStatusKicker.Foreground = bad;
                    HeroStatusKicker.Text = "PROTECTION OFF";
                    HeroHeadline.Text = "Protection is turned off";
                    HeroHeadline.Foreground = bad;
                    HeroSubline.Text = "Open Protection to turn on the recommended layers.";
                    HeroIcon.Foreground = bad;
                    if (HeroOrbGlow != null) HeroOrbGlow.Fill = Res("DxOrbGradientRisk");
                    break;
            }

            // Last / next scan
            var last = s.LastAutoScanAt;
            // DateTime.MinValue means no scan has run; otherwise Relative measures against
            // DateTime.Now, so the stored time is treated as local time.
            HeroLastScan.Text = last == DateTime.MinValue
                ? "Last scan: never"
                : "Last scan: " + Relative(last);

            // Next scan
            try
            {
                var auto = QuarivioEngine.AutoScan;
                // The schedule is shown only when the auto-scan setting is on and the scheduler
                // exists; a missing scheduler with the setting on still reads "Auto-scan: off".
                if (s.AutoScanEnabled && auto != null)
                {
                    var nextIn = auto.TimeUntilNextScan();
                    if (nextIn.HasValue)
                    {
                        var ts = nextIn.Value;
                        // Each unit is truncated. For example, 90 minutes gives TotalHours 1.5,
                        // which reads "in 1 h", and 45 minutes reads "in 45 min". A negative span
                        // reads "due now".
                        if (ts.TotalSeconds < 0)
                            HeroNextScan.Text = "Next scan: due now";
                        else if (ts.TotalHours < 1)
                            HeroNextScan.Text = "Next scan: in " + (int)ts.TotalMinutes + " min";
                        else if (ts.TotalDays < 1)
                            HeroNextScan.Text = "Next scan: in " + (int)ts.TotalHours + " h";
                        else
                            HeroNextScan.Text = "Next scan: in " + (int)ts.TotalDays + " d";
                    }
                    else
                        HeroNextScan.Text = "Next scan: scheduled";
                }
                else
                {
                    HeroNextScan.Text = "Auto-scan: off";
                }
            }
            catch { HeroNextScan.Text = "Auto-scan: -"; }

            // Devices seen (read-only discovery; this device + detected fleet peers)
            try
            {
                var disc = QuarivioEngine.FleetDiscovery;
                if (disc == null || !disc.IsRunning)
                {
                    HeroFleet.Text = "Devices seen: unavailable";
                }
                else
                {
                    // Remote-only peers are excluded and 1 is added for this device. For example,
                    // 3 peers with 1 remote-only give "Devices seen: 3".
                    int detected = disc.GetPeers().Count(p => !p.IsRemoteOnly);
                    HeroFleet.Text = "Devices seen: " + (detected + 1);
                }
            }
            catch { HeroFleet.Text = "Fleet: unavailable"; }

            // Readiness ring from the dashboard health score.
            UpdateRing(health.ReadinessScore, 100);
        }

        private void RefreshKpis()
        {
            try
            {
                var q = QuarivioEngine.Quarantine;
                // A missing quarantine service or entry list resets the card, which also stops any
                // running count animation.
                if (q == null || q.Entries == null)
                {
                    SetQuarantineKpiUnavailable();
                }
                else
                {
                    int isolated = q.Entries.Count;
                    // The number animates toward the entry count, while the label switches between
                    // singular and plural right away.
                    AnimateThreatCount(isolated);
                    KpiThreatsLabel.Text = isolated == 1 ? "item currently isolated" : "items currently isolated";
                }
            }
            catch (Exception ex)
            {
                SetQuarantineKpiUnavailable();
                LogRefreshFailure("Quarantine KPI", ex);
            }

            // Devices seen by fleet discovery, including this device
            try
            {
                var disc = QuarivioEngine.FleetDiscovery;
                if (disc == null || !disc.IsRunning)
                {
                    KpiDevices.Text = "-";
                    KpiDevicesCap.Text = "";
                    KpiDevicesLabel.Text = "device status unavailable";
                }
                else
                {
                    int detected = disc.GetPeers().Count(p => !p.IsRemoteOnly);
                    // Detected peers plus this device (this device is implicit, matching the hero).
                    int peers = detected + 1;
                    KpiDevices.Text = peers.ToString();
                    KpiDevicesCap.Text = "";
                    KpiDevicesLabel.Text = "including this device";
                }
            }
            catch (Exception ex)
            {
                KpiDevices.Text = "-";
                KpiDevicesCap.Text = "";
                KpiDevicesLabel.Text = "device status unavailable";
                LogRefreshFailure("Device KPI", ex);
            }

            // LAN guard status KPI card
            try
            {
                // A separate health snapshot is taken here. Both LAN and Firewall operational
                // gives Verified, exactly one gives Partial, and neither, or a missing entry,
                // gives Inactive.
                ProtectionHealthSnapshot health = ProtectionHealth.CaptureDashboard();
                EngineHealthEntry lan = health.Find("LAN");
                EngineHealthEntry firewall = health.Find("Firewall");
                bool lanOk = lan != null && lan.IsOperational;
                bool firewallOk = firewall != null && firewall.IsOperational;

                if (lanOk && firewallOk)
                {
                    KpiLanDot.Fill = Res("DxSuccess");
                    KpiLanText.Text = "Verified";
                    KpiLanText.Foreground = Res("DxText");
                    KpiLanLabel.Text = "LAN and firewall heartbeats are healthy";
                }
                else if (lanOk || firewallOk)
                {
                    // The Partial and Inactive branches leave KpiLanText.Foreground as it was last
                    // set, for example muted after an earlier failure.
                    KpiLanDot.Fill = Res("DxWarning");
                    KpiLanText.Text = "Partial";
                    KpiLanLabel.Text = "Only part of the network stack reports healthy";
                }
                else
                {
                    KpiLanDot.Fill = Res("DxDanger");
                    KpiLanText.Text = "Inactive";
                    KpiLanLabel.Text = "Network protection is not reporting";
                }
            }
            catch (Exception ex)
            {
                KpiLanDot.Fill = Res("DxTextDim");
                KpiLanText.Text = "Unknown";
                KpiLanText.Foreground = Res("DxTextMuted");
                KpiLanLabel.Text = "network protection status unavailable";
                LogRefreshFailure("Network KPI", ex);
            }
        }

        private void OnDashboardSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout(e.NewSize.Width);
        }

        private void ApplyResponsiveLayout(double availableWidth)
        {
            // NaN or non-positive widths, as seen before the first layout, are ignored so the
            // cached flags are never set from a meaningless size.
            if (double.IsNaN(availableWidth) || availableWidth <= 0) return;

            bool compactHeader = availableWidth < 960;
            // The flag is compared with the cached nullable value, so the first pass always
            // applies and later passes only act when 960 is crossed. If the elements are null, the
            // flag stays unset and a later pass retries.
            if (_compactHeader != compactHeader && HeaderGrid != null && HeaderActions != null)
            {
                _compactHeader = compactHeader;
                // Below 960 the header actions move under the title into row 1, span both columns,
                // align left and gain a top margin.
                Grid.SetRow(HeaderActions, compactHeader ? 1 : 0);
                Grid.SetColumn(HeaderActions, compactHeader ? 0 : 1);
                Grid.SetColumnSpan(HeaderActions, compactHeader ? 2 : 1);
                HeaderActions.HorizontalAlignment = compactHeader ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                HeaderActions.Margin = compactHeader ? new Thickness(0, 16, 0, 0) : new Thickness(0);
                if (HeaderCopy != null)
                    HeaderCopy.Margin = compactHeader ? new Thickness(0) : new Thickness(0, 0, 24, 0);
            }

            bool compactKpis = availableWidth < 960;
            if (_compactKpis != compactKpis && KpiGrid != null)
            {
                _compactKpis = compactKpis;
                if (compactKpis)
                {
                    // The compact layout indexes columns 0 to 2 directly, so the markup must
                    // define at least three. The two star columns with a 12-unit gutter hold the
                    // cards in a 2x2 arrangement across rows 0 and 2, and any further columns
                    // collapse to zero width.
                    KpiGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    KpiGrid.ColumnDefinitions[1].Width = new GridLength(12);
                    KpiGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                    for (int i = 3; i < KpiGrid.ColumnDefinitions.Count; i++)
                        KpiGrid.ColumnDefinitions[i].Width = new GridLength(0);

                    PositionKpi(ThreatCard, 0, 0);
                    PositionKpi(DevicesCard, 0, 2);
                    PositionKpi(LanCard, 2, 0);
                    PositionKpi(UptimeCard, 2, 2);
                }
                else
                {
                    // Even-indexed columns become equal star widths and odd-indexed ones become
                    // 12-unit gutters, so the four cards sit side by side in columns 0, 2, 4 and 6
                    // of row 0.
                    for (int i = 0; i < KpiGrid.ColumnDefinitions.Count; i++)
                        KpiGrid.ColumnDefinitions[i].Width = i % 2 == 0
                            ? new GridLength(1, GridUnitType.Star)
                            : new GridLength(12);

                    PositionKpi(ThreatCard, 0, 0);
                    PositionKpi(DevicesCard, 0, 2);
                    PositionKpi(LanCard, 0, 4);
                    PositionKpi(UptimeCard, 0, 6);
                }
            }

            // The hero uses its own wider threshold. Below 1040 the ring moves under the text,
            // centred, and shrinks from 184 to 152, and the signal rail moves down one row to make
            // room.
            bool stackedHero = availableWidth < 1040;
            if (_stackedHero != stackedHero && HeroGrid != null && HeroRingPresenter != null)
            {
                _stackedHero = stackedHero;
                Grid.SetRow(HeroRingPresenter, stackedHero ? 1 : 0);
                Grid.SetColumn(HeroRingPresenter, stackedHero ? 0 : 1);
                if (HeroSignalRail != null)
                    Grid.SetRow(HeroSignalRail, stackedHero ? 2 : 1);
                HeroRingPresenter.HorizontalAlignment = stackedHero ? HorizontalAlignment.Center : HorizontalAlignment.Right;
                HeroRingPresenter.Margin = stackedHero ? new Thickness(0, 22, 0, 0) : new Thickness(10, 0, 2, 0);
                HeroRingPresenter.Width = stackedHero ? 152 : 184;
                HeroRingPresenter.Height = stackedHero ? 152 : 184;
                if (HeroCopy != null)
                    HeroCopy.Margin = stackedHero ? new Thickness(0) : new Thickness(0, 0, 24, 0);
            }
        }

        private static void PositionKpi(UIElement card, int row, int column)
        {
            // Missing cards are skipped, so the layout still applies when a card is absent from
            // the markup.
            if (card == null) return;
            Grid.SetRow(card, row);
            Grid.SetColumn(card, column);
        }

        private void SetQuarantineKpiUnavailable()
        {
            // Besides stopping the count animation, _animatedThreats is set to -1, which no real
            // count can equal, so the next AnimateThreatCount always starts an update, counting up
            // from 0.
            _threatAnimationTimer?.Stop();
            _threatAnimationTimer = null;
            _animatedThreats = -1;
            _displayedThreats = 0;
            KpiThreats.Text = "-";
            KpiThreatsLabel.Text = "quarantine status unavailable";
        }

        private void SetHeroUnavailable()
        {
            // Clears the ring state the same way. A _ringTarget of -1 makes the next UpdateRing
            // see a change, a _ringShown of 0 restarts the ring from empty, and a null timer lets
            // UpdateRing create a new one.
            _ringTimer?.Stop();
            _ringTimer = null;
            _ringTarget = -1;
            _ringShown = 0;
            if (RingProgressPath != null) RingProgressPath.Data = null;
            if (RingActiveText != null) RingActiveText.Text = "-";
            if (RingTotalText != null) RingTotalText.Text = "status unavailable";

            // The fallback overload is used so the dim brush cannot be null on this error path;
            // every element is null-checked because this runs from a catch.
            var unavailableBrush = Res("DxTextDim", "#6B7A99");
            if (HeroStatusDot != null) HeroStatusDot.Fill = unavailableBrush;
            if (HeroStatusKicker != null)
            {
                HeroStatusKicker.Foreground = unavailableBrush;
                HeroStatusKicker.Text = "STATUS UNAVAILABLE";
            }
            if (HeroHeadline != null)
            {
                HeroHeadline.Foreground = Res("DxText", "#E6E9EF");
                HeroHeadline.Text = "Protection status is unavailable";
            }
            if (HeroSubline != null)
                HeroSubline.Text = "We couldn’t check protection right now. Open Protection to review the latest details.";
            if (HeroIcon != null) HeroIcon.Foreground = unavailableBrush;
            if (HeroOrbGlow != null) HeroOrbGlow.Fill = Res("DxOrbGradient");
            if (HeroLastScan != null) HeroLastScan.Text = "Last scan: unavailable";
            if (HeroNextScan != null) HeroNextScan.Text = "Next scan: unavailable";
            if (HeroFleet != null) HeroFleet.Text = "Devices seen: unavailable";
        }

        private void SetKpisUnavailable()
        {
            // The uptime card is not touched here; RefreshAll handles it separately.
            SetQuarantineKpiUnavailable();
            if (KpiDevices != null) KpiDevices.Text = "-";
            if (KpiDevicesCap != null) KpiDevicesCap.Text = "";
            if (KpiDevicesLabel != null) KpiDevicesLabel.Text = "device status unavailable";
            if (KpiLanDot != null) KpiLanDot.Fill = Res("DxTextDim");
            if (KpiLanText != null)
            {
                KpiLanText.Text = "Unknown";
                KpiLanText.Foreground = Res("DxTextMuted");
            }
            if (KpiLanLabel != null) KpiLanLabel.Text = "network protection status unavailable";
        }

        private void SetModulesUnavailable()
        {
            // Removing the tiles keeps stale ones from implying that the last known module states
            // are still current.
            if (ModulesGrid != null) ModulesGrid.Children.Clear();
            if (ModulesActiveText != null) ModulesActiveText.Text = "Unavailable";
            if (ModulesStatusText != null)
                ModulesStatusText.Text = "runtime protection status could not be verified";
        }

        private void SetPillsUnavailable()
        {
            var unavailableBrush = Res("DxTextDim", "#6B7A99");
            if (PillLicenseDot != null) PillLicenseDot.Fill = unavailableBrush;
            if (PillLicenseText != null)
            {
                PillLicenseText.Foreground = Res("DxTextMuted");
                PillLicenseText.Text = "License: status unavailable";
            }
            if (PillSecureBootDot != null) PillSecureBootDot.Fill = unavailableBrush;
            if (PillSecureBootText != null) PillSecureBootText.Text = "Secure Boot: unavailable";
            if (PillTpmDot != null) PillTpmDot.Fill = unavailableBrush;
            if (PillTpmText != null) PillTpmText.Text = "TPM: unavailable";
            if (PillAmsiDot != null) PillAmsiDot.Fill = unavailableBrush;
            if (PillAmsiText != null) PillAmsiText.Text = "Script checks: unavailable";
            if (PillDefenderDot != null) PillDefenderDot.Fill = unavailableBrush;
            if (PillDefenderText != null) PillDefenderText.Text = "Defender: unavailable";
            if (PillInterceptsDot != null) PillInterceptsDot.Fill = unavailableBrush;
            if (PillInterceptsText != null) PillInterceptsText.Text = "Intercepts: unavailable";
        }

        private static void LogRefreshFailure(string area, Exception exception)
        {
            // Logging failures are swallowed, so an error raised while reporting an error cannot
            // escape the catch blocks in RefreshAll.
            try
            {
                Quarivio.Core.Logging.EventLogger.Instance.Warning(
                    "DashboardHealth",
                    area + " refresh failed; affected values were reset to unavailable.",
                    exception);
            }
            catch { }
        }

        // ==================== ANIMATIONS ====================
        // Animate the isolated-items count (counted up/down to a new target) instead of snapping.
        private DispatcherTimer _threatAnimationTimer;
        /// <summary>
        /// -1 means no count has been applied yet. _displayedThreats is the number currently on
        /// screen, which becomes the starting point when a new target arrives mid-animation.
        /// </summary>
        private int _animatedThreats = -1;
        private int _displayedThreats;

        private void AnimateThreatCount(int target)
        {
            // The same target only rewrites the text, so the 10-second refresh does not restart
            // the animation while the count is unchanged.
            if (target == _animatedThreats)
            {
                KpiThreats.Text = target.ToString();
                return;
            }
            _animatedThreats = target;
            // Respect the motion settings: snap straight to the value when motion is off.
            if (!Quarivio.Themes.DxMotion.Enabled)
            {
                _threatAnimationTimer?.Stop();
                _displayedThreats = target;
                KpiThreats.Text = target.ToString();
                return;
            }
            // Example: from 2 to 10 over 700 ms; at half time tt is 0.5, p is 1 - 0.125 = 0.875,
            // and the card shows round(2 + 8 * 0.875) = 9.
            int from = _displayedThreats;
            int to = target;
            var start = DateTime.UtcNow;
            TimeSpan dur = TimeSpan.FromMilliseconds(700);
            // Each animation gets its own timer. When a timer finishes, it clears the field only
            // if the field still refers to it, so a newer animation's timer is never dropped.
            _threatAnimationTimer?.Stop();
            var timer = new DispatcherTimer();
            _threatAnimationTimer = timer;
            timer.Interval = TimeSpan.FromMilliseconds(16);
            timer.Tick += (s, a) =>
            {
                double tt = (DateTime.UtcNow - start).TotalMilliseconds / dur.TotalMilliseconds;
                if (tt >= 1)
                {
                    _displayedThreats = to;
                    KpiThreats.Text = to.ToString();
                    timer.Stop();
                    if (ReferenceEquals(_threatAnimationTimer, timer))
                        _threatAnimationTimer = null;
                    return;
                }
                double p = 1 - Math.Pow(1 - tt, 3); // cubic ease-out
                int v = (int)Math.Round(from + (to - from) * p);
                _displayedThreats = v;
                KpiThreats.Text = v.ToString();
            };
            timer.Start();
        }

        // ==================== MODULE STATUS BOARD ====================
        // One status tile per engine/service health entry.
        private void RefreshModules()
        {
            if (ModulesGrid == null) return;
            // Tiles are cleared first because this runs on every refresh, and adding to the
            // existing children would duplicate the tiles.
            ModulesGrid.Children.Clear();

            ProtectionHealthSnapshot health = ProtectionHealth.CaptureDashboard();
            foreach (EngineHealthEntry engine in health.Engines)
                AddModuleTile(engine);

            if (ModulesActiveText != null)
                ModulesActiveText.Text = health.OperationalCount + " of " + health.EligibleRecommendedCount;
            // Example: a readiness score of 83 with 2 observe-only engines reads "preventive
            // runtime checked - 83% ready | 2 observe-only".
            if (ModulesStatusText != null)
                ModulesStatusText.Text = "preventive runtime checked - " + health.ReadinessScore + "% ready" +
                    (health.ObserveOnlyCount > 0 ? " | " + health.ObserveOnlyCount + " observe-only" : string.Empty);
        }

        // A square-ish status tile with a colored health dot and a soft glow when healthy.
        private void AddModuleTile(EngineHealthEntry engine)
        {
            var tile = new System.Windows.Controls.Border();
            try
            {
                // The style is looked up by key from this control's resources; if it is not found,
                // the tile stays a plain Border.
                var tileStyle = this.TryFindResource("ModuleTile") as System.Windows.Style;
                if (tileStyle != null) tile.Style = tileStyle;
            }
            catch { }
            tile.ToolTip = engine.Detail;

            var grid = new System.Windows.Controls.Grid();
            // An auto-width column holds the dot and a star column holds the text, so long names
            // are trimmed with an ellipsis instead of pushing the dot.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = StateBrush(engine.State),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Soft glow only when the engine is healthy.
            if (engine.State == EngineRuntimeState.Healthy)
            {
                try
                {
                    // The glow takes its colour from the success brush only when that brush is a
                    // SolidColorBrush; a gradient or other brush type falls back to LimeGreen.
                    dot.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = (Res("DxSuccess", "#00E676") as System.Windows.Media.SolidColorBrush)?.Color
                                ?? System.Windows.Media.Colors.LimeGreen,
                        BlurRadius = 7,
                        ShadowDepth = 0,
                        Opacity = 0.70
                    };
                }
                catch { }
            }
            System.Windows.Controls.Grid.SetColumn(dot, 0);
            grid.Children.Add(dot);

            var text = new System.Windows.Controls.StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(11, 0, 0, 0)
            };
            text.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = engine.DisplayName,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 12.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = engine.IsConfigured
                    ? Res("DxText", "#E6E9EF")
                    : Res("DxTextDim", "#8A93A2"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            text.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = StateLabel(engine.State),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 10.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = StateBrush(engine.State),
                Margin = new System.Windows.Thickness(0, 1, 0, 0)
            });
            System.Windows.Controls.Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            tile.Child = grid;
            ModulesGrid.Children.Add(tile);
        }

        private System.Windows.Media.Brush StateBrush(EngineRuntimeState state)
        {
            // Degraded and Configured share the warning colour, and Faulted and Unavailable share
            // the danger colour. Starting and ObserveOnly both use the DxAccent key and differ
            // only in their fallback hex. NotIncluded and any unlisted state are dim.
            switch (state)
            {
                case EngineRuntimeState.Healthy:
                    return Res("DxSuccess", "#00E676");
                case EngineRuntimeState.Starting:
                    return Res("DxAccent", "#5B8CFF");
                case EngineRuntimeState.Degraded:
                case EngineRuntimeState.Configured:
                    return Res("DxWarning", "#FFAB40");
                case EngineRuntimeState.ObserveOnly:
                    return Res("DxAccent", "#4DD0E1");
                case EngineRuntimeState.Faulted:
                case EngineRuntimeState.Unavailable:
                    return Res("DxDanger", "#FF5252");
                default:
                    return Res("DxTextDim", "#6B7A99");
            }
        }

        private static string StateLabel(EngineRuntimeState state)
        {
            switch (state)
            {
                case EngineRuntimeState.Healthy: return "Healthy";
                case EngineRuntimeState.Starting: return "Starting";
                case EngineRuntimeState.Degraded: return "Reduced coverage";
                case EngineRuntimeState.Configured: return "Configured · health unverified";
                case EngineRuntimeState.ObserveOnly: return "Observe only";
                case EngineRuntimeState.Faulted: return "Failed";
                case EngineRuntimeState.Unavailable: return "Unavailable";
                case EngineRuntimeState.NotIncluded: return "Not included";
                // Any state not matched above, other than NotIncluded, is labelled "Off".
                default: return "Off";
            }
        }

        // Jump to the Protection page ("Open Protection" button).
        private void ManageModules_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var window = System.Windows.Window.GetWindow(this);
                if (window == null) return;
                // This checks the host window's RadioButton named NavProtection. Nothing happens
                // if there is no window, or if the name is missing or not a RadioButton.
                if (window.FindName("NavProtection") is System.Windows.Controls.RadioButton nav)
                    nav.IsChecked = true;
            }
            catch { }
        }

        private static string Relative(DateTime t)
        {
            double secs = (DateTime.Now - t).TotalSeconds;
            // Future times clamp to 0. For example, 125 seconds ago gives "2m ago" and 90000
            // seconds gives "1d ago", with each unit truncated.
            if (secs < 0) secs = 0;
            if (secs < 60) return (int)secs + "s ago";
            if (secs < 3600) return (int)(secs / 60) + "m ago";
            if (secs < 86400) return (int)(secs / 3600) + "h ago";
            return (int)(secs / 86400) + "d ago";
        }

        // ==================== THEME BRUSH HELPERS ====================
        private Brush FindBrush(string hex) =>
            (Brush)new BrushConverter().ConvertFromString(hex);

        private Brush Res(string key, string fallback)
        {
            try
            {
                var fromRes = this.TryFindResource(key) as Brush;
                if (fromRes != null) return fromRes;
            }
            catch { }
            // A missing key, or one that resolves to a non-Brush, falls back to the hex colour, so
            // callers of this overload always receive a brush.
            return (Brush)new BrushConverter().ConvertFromString(fallback);
        }

        // No-fallback variant: returns the theme resource, or null if missing.
        // Used to only overwrite a default Fill when a themed brush actually resolves.
        private Brush Res(string key)
        {
            try
            {
                var fromRes = this.TryFindResource(key) as Brush;
                if (fromRes != null) return fromRes;
            }
            catch { }
            return null;
        }

        // ==================== RING ANIMATION ====================
        private DispatcherTimer _ringTimer;
        /// <summary>
        /// The fraction currently drawn, kept up to date every tick so a new target starts from
        /// what is on screen.
        /// </summary>
        private double _ringShown;
        /// <summary>
        /// -1 lies outside the 0 to 1 range, so the first UpdateRing always draws.
        /// </summary>
        private double _ringTarget = -1;
        private double _ringFrom;
        private double _ringTo;
        private DateTime _ringStart;

        private void UpdateRing(int readinessScore, int maximumScore)
        {
            try
            {
                // The texts update on every call, even when the ring fraction is unchanged and the
                // method returns early below.
                if (RingActiveText != null) RingActiveText.Text = readinessScore.ToString();
                if (RingTotalText != null) RingTotalText.Text = "/ " + maximumScore + " readiness";

                // The score is clamped to the 0 to 1 range, and a zero maximum gives 0. For
                // example, 75 of 100 gives 0.75, and 120 of 100 gives 1.
                double target = maximumScore > 0
                    ? Math.Max(0, Math.Min(1, readinessScore / (double)maximumScore))
                    : 0;
                if (Math.Abs(target - _ringTarget) < 0.0001) return; // no change

                _ringTarget = target;
                if (!Quarivio.Themes.DxMotion.Enabled)
                {
                    _ringTimer?.Stop();
                    _ringShown = target;
                    DrawRing(target);
                    return;
                }
                // The animation restarts from the fraction on screen, so a retarget mid-animation
                // continues smoothly. The timer is created once with RingTick attached, and later
                // calls only restart it.
                _ringFrom = _ringShown;
                _ringTo = target;
                _ringStart = DateTime.UtcNow;
                if (_ringTimer == null)
                {
                    _ringTimer = new DispatcherTimer();
                    _ringTimer.Interval = TimeSpan.FromMilliseconds(16);
                    _ringTimer.Tick += RingTick;
                }
                _ringTimer.Start();
            }
            catch { }
        }

        private void RingTick(object sender, EventArgs e)
        {
            // Runs over 900 ms. For example, going from 0 to 0.8, t of 0.5 gives p = 0.875, and
            // the ring draws 0.7.
            double t = (DateTime.UtcNow - _ringStart).TotalMilliseconds / 900.0;
            if (t >= 1)
            {
                _ringShown = _ringTo;
                DrawRing(_ringTo);
                _ringTimer.Stop();
                return;
            }
            double p = 1 - Math.Pow(1 - t, 3); // cubic ease-out
            _ringShown = _ringFrom + (_ringTo - _ringFrom) * p;
            DrawRing(_ringShown);
        }

        private void DrawRing(double fraction)
        {
            if (RingProgressPath == null) return;

            // A near-zero fraction removes the geometry, so no stub arc is drawn at 12 o'clock.
            if (fraction <= 0.0001)
            {
                RingProgressPath.Data = null;
                return;
            }

            // The sweep is capped just under 360 degrees, because an arc whose end point equals
            // its start point draws nothing.
            double sweep = Math.Min(359.999, fraction * 360.0);

            // The arc starts at 12 o'clock and sweeps clockwise.
            const double center = 104, radius = 97;
            double startRad = -Math.PI / 2.0;                 // 12 o'clock
            // Example: a fraction of 0.75 gives a sweep of 270. The end angle is 180 degrees, so
            // p2 is (7, 104), the 9 o'clock point, reached clockwise through 3 and 6 o'clock.
            double endRad = (-90 + sweep) * Math.PI / 180.0;  // clockwise by sweep

            var p1 = new System.Windows.Point(
                center + radius * Math.Cos(startRad),
                center + radius * Math.Sin(startRad));
            var p2 = new System.Windows.Point(
                center + radius * Math.Cos(endRad),
                center + radius * Math.Sin(endRad));

            var figure = new System.Windows.Media.PathFigure { StartPoint = p1, IsClosed = false };
            figure.Segments.Add(new System.Windows.Media.ArcSegment
            {
                Point = p2,
                Size = new System.Windows.Size(radius, radius),
                SweepDirection = System.Windows.Media.SweepDirection.Clockwise,
                IsLargeArc = sweep > 180
            });

            var geometry = new System.Windows.Media.PathGeometry();
            geometry.Figures.Add(figure);
            RingProgressPath.Data = geometry;
        }

        // ==================== ACTIONS ====================
        private void RunScan_Click(object sender, RoutedEventArgs e)
        {
            // The full-scan button raises its own event, so the host can tell the two scan
            // requests apart.
            RequestScanNavigation?.Invoke();
        }

        private void RunFullScan_Click(object sender, RoutedEventArgs e)
        {
            RequestFullScanNavigation?.Invoke();
        }

        // Jump to Network Threats when that page is shown, otherwise to Security Review.
        private void ViewActivity_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var w = System.Windows.Window.GetWindow(this);
                if (w == null) return;
                var graph = w.FindName("NavThreatGraph") as System.Windows.Controls.RadioButton; // Network Threats
                // The Network Threats button is used only while it is visible; otherwise the
                // Security Review button is checked, if it exists.
                if (graph != null && graph.Visibility == System.Windows.Visibility.Visible)
                {
                    graph.IsChecked = true;
                    return;
                }
                var review = w.FindName("NavReview") as System.Windows.Controls.RadioButton; // Security Review
                if (review != null) review.IsChecked = true;
            }
            catch { }
        }
    }
}
