/*
 * Builds and drives a WPF page of protection engine cards. A fixed descriptor list gives each
 * engine Id a group, a minimum tier and getter/setter delegates over QuarivioSettings, and each
 * descriptor becomes one card with a toggle and an Evidence button. Every refresh captures one
 * ProtectionHealthSnapshot and pushes it, in order, into the toggles, the header counters, the
 * card visuals and a ranked priority list; any failure on that path switches the whole page to an
 * explicit unavailable state. Toggle clicks and bulk buttons change the running engine through
 * EngineControl first, then commit settings and read them back, returning runtimes to the saved
 * values when the two disagree. Refreshes come from an eight-second timer and from settings,
 * health and theme events wired on Loaded and removed on Unloaded, and the _suppressEvents flag
 * keeps programmatic toggle updates from being treated as user requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Quarivio.Core;
using Quarivio.Core.Logging;
using Quarivio.Core.ThreatIntel;
using Quarivio.Themes;

namespace Quarivio.Views
{
    /// <summary>
    /// Protection page.
    ///  - Engines are <see cref="ToggleButton"/> controls styled with the ProtToggle resource.
    ///  - Engines are organized into 4 groups: Core / System / Advanced / Network.
    ///  - Live header stats + animated progress bar.
    ///  - Bulk actions: Enable Recommended / Restore Defaults / Disable All.
    /// </summary>
    public partial class ProtectionView : UserControl
    {
        /// <summary>
        /// Static metadata for one engine card plus the delegates that read and write that engine's
        /// flag in a QuarivioSettings instance; the same descriptor objects are carried in the Tags
        /// of the toggle and buttons built for the card.
        /// </summary>
        private class EngineDescriptor
        {
            /// <summary>
            /// Key used throughout: the _rows lookup, the health snapshot Find,
            /// EngineControl.ApplyOne, PlanCatalog calls, IconFor and the MITRE table.
            /// </summary>
            public string Id;
            public string Name;
            public string Description;
            public string AccentHex; // hex string used programmatically
            public bool Recommended;
            /// <summary>
            /// Picks the list the card lands in (case-insensitive; a null or unknown group goes to
            /// Advanced) and, through AccentKey, the icon colour.
            /// </summary>
            public string Group;
            public LicenseTierLevel MinTier;
            /// <summary>MITRE ATT&amp;CK technique ID (e.g. "T1056.001"). Null when not applicable.</summary>
            public string MitreId;

            /// <summary>
            /// Get reads this engine's flag from a settings snapshot and Set writes it into the
            /// settings object handed to a commit delegate; the single-toggle and bulk paths
            /// compare, save and restore state only through these two delegates.
            /// </summary>
            public Func<QuarivioSettings, bool> Get;
            public Action<QuarivioSettings, bool> Set;
        }

        /// <summary>
        /// One planned bulk transition: the saved value before the operation and the value being
        /// applied, kept so a refused apply or a failed commit can put the runtime back to
        /// Original.
        /// </summary>
        private sealed class BulkRuntimeChange
        {
            public EngineDescriptor Engine;
            public bool Original;
            public bool Desired;
        }

        /// <summary>
        /// Static and lazy, so the mapper is created on first access, when the first card with a
        /// MITRE Id builds its badge tooltip, and is then shared by every ProtectionView instance.
        /// </summary>
        private static readonly Lazy<MitreAttackMapper> _mitreMapper =
            new Lazy<MitreAttackMapper>(delegate { return new MitreAttackMapper(); });

        /// <summary>
        /// Maps each engine Id to its principal MITRE ATT&amp;CK technique.
        /// Technique names/tactics are resolved through MitreAttackMapper when the cards are built.
        /// </summary>
        private static readonly Dictionary<string, string> _engineMitre = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Keylogger",         "T1056.001" }, // Input Capture: Keylogging
            { "HidGuard",          "T1200"     }, // Hardware Additions (BadUSB / HID)
            { "CookieTheft",       "T1539"     }, // Steal Web Session Cookie
            { "BrowserHijack",     "T1176"     }, // Browser Extensions (policy tampering)
            { "Camera",            "T1125"     }, // Video Capture (camera/mic)
            { "Clipboard",         "T1115"     }, // Clipboard Data (crypto hijack)
            { "CryptoMiner",       "T1496"     }, // Resource Hijacking (xmrig)
            { "Amsi",              "T1059.001" }, // Command & Scripting: PowerShell
            { "DownloadIntercept", "T1105"     }, // Ingress Tool Transfer
            { "EmailScan",         "T1566.001" }, // Spearphishing Attachment
            { "Fileless",          "T1059"     }, // Command & Scripting Interpreter
            { "RansomCorrelator",  "T1486"     }, // Data Encrypted for Impact
            { "Honeypot",          "T1486"     }, // Data Encrypted for Impact
            { "SupplyChain",       "T1195"     }, // Supply Chain Compromise
            { "BootGuard",         "T1542"     }, // Pre-OS Boot
            { "PatchGuard",        "T1014"     }, // Rootkit (kernel integrity)
            { "USB",               "T1091"     }, // Replication Through Removable Media
            { "Execution",         "T1204"     }, // User Execution
            { "Firewall",          "T1090"     }, // Proxy / C2 Communication
            { "LAN",               "T1018"     }  // Remote System Discovery / ARP spoofing
        };

        /// <summary>
        /// One toggle control per engine, in card order.
        /// </summary>
        private readonly List<ToggleButton> _toggles = new List<ToggleButton>();
        /// <summary>
        /// Card parts keyed by engine Id, ignoring case; updated by RefreshCardVisuals and looked
        /// up by ReviewEngine_Click. It is rebuilt from scratch on each BuildAllCards, and a
        /// duplicate Id would overwrite the earlier card's entry while both toggles stay in
        /// _toggles.
        /// </summary>
        private readonly Dictionary<string, CardElements> _rows = new Dictionary<string, CardElements>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built once in the constructor and never replaced, so card rebuilds after theme changes
        /// or repeated Loaded events reuse the same descriptor objects and their MITRE Ids.
        /// </summary>
        private readonly List<EngineDescriptor> _engines;
        /// <summary>
        /// Set while code writes IsChecked so Toggle_Changed ignores those Checked/Unchecked
        /// events; without it every refresh would try to reapply each engine as though the user had
        /// clicked it.
        /// </summary>
        private bool _suppressEvents;
        /// <summary>
        /// Limits the scroll-to-top to the first Loaded event, so later Loaded events do not scroll
        /// the page back to the top.
        /// </summary>
        private bool _initialScrollPositionApplied;
        /// <summary>
        /// Created on the first Loaded, started on every Loaded and stopped on Unloaded; a single
        /// instance serves the life of the view.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _refreshTimer;

        public ProtectionView()
        {
            InitializeComponent();
            // _engines must be filled before the first Loaded, because BuildAllCards iterates it.
            _engines = BuildEngineList();

            // Wire input handling once the visual tree is loaded so we can find our
            // control references (the descriptors themselves are built upfront).
            this.Loaded += OnLoaded;
            // Unloaded detaches the static event subscriptions made in OnLoaded; a static event
            // holding these handlers would otherwise keep the view alive and keep refreshing it.
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Runs on every Loaded, which WPF raises again each time the view is re-attached, so each
        /// step here is repeatable: cards are rebuilt, the timer is reused, and event handlers are
        /// removed before being added.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Cards must exist before RefreshAll, since the refresh walks the _toggles and _rows
            // filled by this call.
            BuildAllCards();
            RefreshAll();
            if (!_initialScrollPositionApplied)
            {
                _initialScrollPositionApplied = true;
                // Queued at ContextIdle so the scroll runs after pending layout and render work of
                // higher priority, when the freshly built cards have been measured.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    ProtectionScroll.ScrollToTop();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            // Refresh enough to keep the score honest, but slowly enough for the WPF scheduler
            // to remain responsive during a user's scan.
            if (_refreshTimer == null)
            {
                _refreshTimer = new System.Windows.Threading.DispatcherTimer();
                // Eight seconds between automatic refreshes; DispatcherTimer ticks on the UI
                // thread, and each tick does a full CaptureHealth and update of header, cards and
                // priority rows there.
                _refreshTimer.Interval = TimeSpan.FromSeconds(8);
                _refreshTimer.Tick += delegate
                {
                    RefreshAll();
                };
            }
            // Restarted on each Loaded because OnUnloaded stops it.
            _refreshTimer.Start();
            // Remove-then-add keeps exactly one subscription per handler even when Loaded fires
            // repeatedly without an Unloaded in between.
            DxTheme.ThemeChanged -= OnThemeChanged;
            DxTheme.ThemeChanged += OnThemeChanged;
            QuarivioSettings.Changed -= OnSettingsChanged;
            QuarivioSettings.Changed += OnSettingsChanged;
            ProtectionHealth.Changed -= OnProtectionHealthChanged;
            ProtectionHealth.Changed += OnProtectionHealthChanged;
        }

        /// <summary>
        /// Each teardown step sits in its own try so a failure in one cannot skip the remaining
        /// unsubscriptions.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try { if (_refreshTimer != null) _refreshTimer.Stop(); } catch { }
            try { DxTheme.ThemeChanged -= OnThemeChanged; } catch { }
            try { QuarivioSettings.Changed -= OnSettingsChanged; } catch { }
            try { ProtectionHealth.Changed -= OnProtectionHealthChanged; } catch { }
        }

        /// <summary>
        /// The refresh is queued on this view's dispatcher so it runs on the UI thread whichever
        /// thread raised the event; a failure to queue is ignored.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            try { Dispatcher.BeginInvoke(new Action(RefreshAll)); } catch { }
        }

        /// <summary>
        /// Same marshalling as OnSettingsChanged; a health change triggers a full refresh rather
        /// than a partial update.
        /// </summary>
        private void OnProtectionHealthChanged(object sender, EventArgs e)
        {
            try { Dispatcher.BeginInvoke(new Action(RefreshAll)); } catch { }
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Brushes on Border.Background bindings auto-update through DynamicResource,
            // but our programmatic accent fills (toggle accent bar) hold static frozen
            // brushes that won't pick up the theme change. Rebuild the engine cards
            // so they re-fetch DxAccent etc at the new value.
            try { Dispatcher.BeginInvoke(new Action(delegate { BuildAllCards(); RefreshAll(); })); }
            catch { /* view might be tearing down */ }
        }

        // =====================================================================  descriptor list

        private List<EngineDescriptor> BuildEngineList()
        {
            // Fills each descriptor's MitreId from _engineMitre; engines without an entry, such as
            // Tracker or RealTime, keep a null MitreId and get no badge on their card.
            List<EngineDescriptor> engines = BuildEngineListInternal();
            foreach (EngineDescriptor d in engines)
            {
                // Null descriptors and descriptors that already carry an Id are skipped; none in
                // BuildEngineListInternal sets MitreId, so every one goes through the table
                // lookup.
                if (d == null || d.MitreId != null) { continue; }
                string mitre;
                // A null Id is coalesced so TryGetValue never receives a null key, which
                // Dictionary rejects with an exception; the table ignores case, so Id casing need
                // not match.
                if (_engineMitre.TryGetValue(d.Id ?? "", out mitre))
                {
                    d.MitreId = mitre;
                }
            }
            return engines;
        }

        /// <summary>
        /// Maps engine Ids to Segoe MDL2 glyphs; the match is case-sensitive and any Id not listed,
        /// including a misspelt one, falls through to the lock glyph.
        /// </summary>
        private static string IconFor(string id)
        {
            switch (id)
            {
                case "Firewall":        return "\uE839"; // Firewall (Segoe MDL2)
                case "Behavior":
                case "Fileless":
                case "CryptoMiner":
                case "DefenseGraph":
                case "Amsi":           return "\uE9D9"; // Processing (pulse)
                case "FleetIoc":
                case "SupplyChain":
                case "HardwareAttestation": return "\uEC27"; // Diagnostic link pair
                case "USB":             return "\uE7BA"; // Plug
                case "LAN":             return "\uE968"; // Network
                case "SelfHealing":
                case "BootGuard":
                case "PatchGuard":     return "\uE713"; // Settings (gear)
                default:               return "\uE72E"; // Lock (default)
            }
        }

        /// <summary>
        /// Declares every engine the page can show. List order is card order within each group, but
        /// the container comes from Group, not from the section comments: ZeroTrust, Provenance and
        /// LlmAdversary sit after the Network heading yet have Group Advanced and render in the
        /// Advanced list. Recommended drives both Enable Recommended and Restore Defaults.
        /// </summary>
        private List<EngineDescriptor> BuildEngineListInternal()
        {
            return new List<EngineDescriptor>
            {
                // ============ Core ============
                new EngineDescriptor {
                    // In each descriptor the Get and Set delegates must name the same settings
                    // property; if they differed, the readback after a commit would not show the
                    // requested value and every toggle of that engine would be reported as
                    // rejected.
                    Id = "RealTime", Name = "Real-Time Protection", AccentHex = "#4DD0E1", Recommended = true, Group = "Core",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Feeds observed file-system and execution events into exact-hash signatures, Yara rules, heuristics, and classifier evidence.",
                    Get = delegate(QuarivioSettings s) { return s.RealTimeEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.RealTimeEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Firewall", Name = "Firewall", AccentHex = "#42A5F5", Recommended = true, Group = "Core",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Combines Windows Firewall rules with endpoint, process, destination, and intrusion evidence. Runtime status reflects the actual monitoring state.",
                    Get = delegate(QuarivioSettings s) { return s.FirewallEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.FirewallEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Behavior", Name = "Behavior Profiler", AccentHex = "#7C4DFF", Recommended = true, Group = "Core",
                    MinTier = LicenseTierLevel.PersonalPlus,
                    Description = "Profiles observable process activity and contributes anomalous patterns as advisory evidence that requires corroboration.",
                    Get = delegate(QuarivioSettings s) { return s.BehaviorProfilerEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.BehaviorProfilerEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "USB", Name = "USB Scanner", AccentHex = "#26C6DA", Recommended = true, Group = "Core",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Monitors newly accessible removable volumes. Eligible files are counted only after ScanEngine completes analysis; confirmed detections enter verified response and recovery-first quarantine.",
                    Get = delegate(QuarivioSettings s) { return s.UsbScannerEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.UsbScannerEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "HidGuard", Name = "HID Injection Monitor", AccentHex = "#FFAB40", Recommended = true, Group = "Core",
                    MinTier = LicenseTierLevel.PersonalPlus,
                    Description = "Raises an advisory signal when a newly observed HID device produces an abnormal keystroke pattern after insertion; it does not block input.",
                    Get = delegate(QuarivioSettings s) { return s.HidInjectionDetectorEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.HidInjectionDetectorEnabled = v; }
                },

                // ============ Advanced ============
                new EngineDescriptor {
                    Id = "Honeypot", Name = "Ransomware Decoy Sensor", AccentHex = "#FFAB40", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Decoy-file changes add high-confidence evidence to ransomware correlation and exact process review.",
                    Get = delegate(QuarivioSettings s) { return s.HoneypotEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.HoneypotEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Execution", Name = "Post-Launch Known-Hash Containment", AccentHex = "#26C6DA", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPro,
                    Description = "Observes processes after launch, verifies image identity and SHA-256, and can attempt exact-process recovery-first containment for a known-malicious hash. This is not a pre-execution gate.",
                    Get = delegate(QuarivioSettings s) { return s.ExecutionGateEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.ExecutionGateEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Fileless", Name = "Suspicious Command & Script Monitor", AccentHex = "#7C4DFF", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPlus,
                    Description = "Observes WMI process-creation command lines for suspicious PowerShell, WMI, and LOLBin patterns. It does not inspect arbitrary process memory or prove a fileless attack.",
                    Get = delegate(QuarivioSettings s) { return s.FilelessDetectorEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.FilelessDetectorEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Keylogger", Name = "Keylogger Indicator Scan", AccentHex = "#FF5252", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPlus,
                    Description = "Inspects PE imports and related indicators for keyboard-hook and raw-input capture behavior.",
                    Get = delegate(QuarivioSettings s) { return s.KeyloggerDetectorEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.KeyloggerDetectorEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "CookieTheft", Name = "Credential-Store Monitor", AccentHex = "#4DD0E1", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Correlates supported browser credential-store changes with non-browser process command-line evidence. Observe-only; it does not claim file-open interception.",
                    Get = delegate(QuarivioSettings s) { return s.CookieTheftGuardEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.CookieTheftGuardEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "BrowserHijack", Name = "Browser Policy Monitor", AccentHex = "#42A5F5", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Watches the browser policy keys (forced extensions, proxy, search engine) and Firefox policies.json for tampering.",
                    Get = delegate(QuarivioSettings s) { return s.BrowserHijackDetectorEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.BrowserHijackDetectorEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Camera", Name = "Camera & Mic Monitor", AccentHex = "#26C6DA", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Surfaces observable webcam and microphone usage and distinguishes configured trusted applications from unfamiliar callers.",
                    Get = delegate(QuarivioSettings s) { return s.CameraGuardEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.CameraGuardEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Clipboard", Name = "Clipboard Change Advisor", AccentHex = "#7C4DFF", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Advisory only: flags rapid cryptocurrency-address replacement patterns without attributing the writer. It never blocks a process or changes clipboard content; sensitive-value events retain only redacted metadata.",
                    Get = delegate(QuarivioSettings s) { return s.ClipboardGuardEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.ClipboardGuardEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Tracker", Name = "Tracker Blocker", AccentHex = "#42A5F5", Recommended = false, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Blocks ad, fingerprinting, crypto-mining, and email-tracking domains system-wide via the hosts file. Off by default - needs administrator rights to edit the hosts file.",
                    Get = delegate(QuarivioSettings s) { return s.TrackerBlockerEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.TrackerBlockerEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "CryptoMiner", Name = "Crypto Miner Detector", AccentHex = "#FFAB40", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPro,
                    Description = "Spots sustained-CPU mining processes (xmrig, ethminer, etc.) and pool-style command lines.",
                    Get = delegate(QuarivioSettings s) { return s.CryptoMinerDetectorEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.CryptoMinerDetectorEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "SupplyChain", Name = "Supply Chain Trust", AccentHex = "#7C4DFF", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.BusinessBasic,
                    Description = "Complete PE scans up to 16 MiB verify exact SHA-256 identity, embedded Authenticode content, and bounded chain/revocation evidence. Certificate presence and publisher names never create trust.",
                    Get = delegate(QuarivioSettings s) { return s.SupplyChainValidatorEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.SupplyChainValidatorEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Amsi", Name = "AMSI Script Scanner", AccentHex = "#4DD0E1", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPro,
                    Description = "Submits supported script content to Windows AMSI when available and feeds the result into composite policy.",
                    Get = delegate(QuarivioSettings s) { return s.AmsiClientEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.AmsiClientEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "DownloadIntercept", Name = "Download Interceptor", AccentHex = "#42A5F5", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Watches Downloads, Desktop, browser caches, and Temp with a dedicated priority queue. Mark-of-the-Web aware, AMSI-pre-scans scripts.",
                    Get = delegate(QuarivioSettings s) { return s.DownloadInterceptEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.DownloadInterceptEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "EmailScan", Name = "Email Attachment Scanner", AccentHex = "#7C4DFF", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Scans .eml files dropped in Outlook / Thunderbird stores. Parses MIME, scores phishing indicators, flags dangerous attachments and known-bad URLs.",
                    Get = delegate(QuarivioSettings s) { return s.EmailScanningEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.EmailScanningEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "RansomCorrelator", Name = "Ransomware Correlator", AccentHex = "#FF5252", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPlus,
                    Description = "Correlates a decoy-change burst with exact open-file process attribution. When the guarded response path is available, it attempts exact-identity suspension and recovery-first containment.",
                    Get = delegate(QuarivioSettings s) { return s.RansomCorrelatorEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.RansomCorrelatorEnabled = v; }
                },

                // ============ System ============
                new EngineDescriptor {
                    Id = "BootGuard", Name = "Boot Sector Guard", AccentHex = "#42A5F5", Recommended = true, Group = "System",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Audits boot-record and EFI-relevant state exposed by Windows and reports unexpected change with hardware-attestation context.",
                    Get = delegate(QuarivioSettings s) { return s.BootSectorGuardEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.BootSectorGuardEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "PatchGuard", Name = "System Binary Integrity", AccentHex = "#4DD0E1", Recommended = true, Group = "System",
                    MinTier = LicenseTierLevel.PersonalPro,
                    Description = "Streams complete selected on-disk Windows system binaries through bounded SHA-256 verification and reports unreadable, oversized, or changed files.",
                    Get = delegate(QuarivioSettings s) { return s.LivePatchGuardEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.LivePatchGuardEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "HardwareAttestation", Name = "Local Hardware Posture", AccentHex = "#00E676", Recommended = true, Group = "System",
                    MinTier = LicenseTierLevel.BusinessBasic,
                    Description = "Reads local Secure Boot, TPM readiness, HVCI, and Credential Guard state. This is a local posture check, not remote hardware attestation.",
                    Get = delegate(QuarivioSettings s) { return s.HardwareAttestationEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.HardwareAttestationEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "SelfHealing", Name = "Self-Healing Core", AccentHex = "#00E676", Recommended = true, Group = "System",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Integrity checks, startup enforcement, and the watchdog attempt recovery from validated local material and report degradation on failure.",
                    Get = delegate(QuarivioSettings s) { return s.SelfHealingEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.SelfHealingEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "SelfDefense", Name = "Self-Defense Shield", AccentHex = "#FF5252", Recommended = true, Group = "System",
                    MinTier = LicenseTierLevel.PersonalBasic,
                    Description = "Process, directory, and startup tamper signals feed an authenticated watchdog and guarded recovery path.",
                    Get = delegate(QuarivioSettings s) { return s.SelfDefenseEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.SelfDefenseEnabled = v; }
                },

                // ============ Network ============
                new EngineDescriptor {
                    Id = "LAN", Name = "LAN Protection", AccentHex = "#26C6DA", Recommended = true, Group = "Network",
                    MinTier = LicenseTierLevel.BusinessBasic,
                    Description = "ARP poisoning detection, opt-in local hosts-file sinkholing, and read-only peer observation.",
                    Get = delegate(QuarivioSettings s) { return s.LanProtectionEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.LanProtectionEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "DefenseGraph", Name = "Defense Graph Correlator", AccentHex = "#7C4DFF", Recommended = true, Group = "Network",
                    MinTier = LicenseTierLevel.BusinessBasic,
                    Description = "Correlates independent detection evidence by subject and time window; evidence strength, not a raw signal count, drives escalation.",
                    Get = delegate(QuarivioSettings s) { return s.DefenseGraphEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.DefenseGraphEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "FleetIoc", Name = "Local IOC Preview", AccentHex = "#4DD0E1", Recommended = false, Group = "Network",
                    MinTier = LicenseTierLevel.BusinessEnterprise,
                    Description = "Keeps a bounded, in-memory preview of exact SHA-256 indicators produced by this device. The cache is endpoint-local and does not send or accept indicators over the network.",
                    Get = delegate(QuarivioSettings s) { return s.FleetIocSharingEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.FleetIocSharingEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "ZeroTrust", Name = "Post-Launch Execution Scoring", AccentHex = "#00E676", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPro,
                    Description = "Scores bounded, exact-hashed images for newly observed processes after launch and contributes advisory evidence. It does not hold process creation or enforce a verdict by itself.",
                    Get = delegate(QuarivioSettings s) { return s.ZeroTrustExecutionEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.ZeroTrustExecutionEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Provenance", Name = "Observed File Provenance", AccentHex = "#4DD0E1", Recommended = true, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPro,
                    Description = "Maintains authenticated user-mode hash history for eligible files completed by the real-time clean-scan path. Coverage is advisory; no minifilter or complete writer attribution is claimed.",
                    Get = delegate(QuarivioSettings s) { return s.FileProvenanceEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.FileProvenanceEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "PredictProp", Name = "Predictive Fleet Correlation", AccentHex = "#7C4DFF", Recommended = true, Group = "Network",
                    MinTier = LicenseTierLevel.BusinessAdvanced,
                    Description = "Authenticated peer fingerprints are validated, scored against local evidence, and recorded as would-have-hardened observations. No remote verdict or policy change is accepted.",
                    Get = delegate(QuarivioSettings s) { return s.PredictivePropagationEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.PredictivePropagationEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "Deception", Name = "Distributed Decoy Sensor", AccentHex = "#FFAB40", Recommended = true, Group = "Network",
                    MinTier = LicenseTierLevel.BusinessBasic,
                    Description = "Maintains a rotating local decoy roster. Optional user-mode TCP listeners turn contact with a current roster entry into observe-only evidence that still requires corroboration.",
                    Get = delegate(QuarivioSettings s) { return s.DistributedDeceptionEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.DistributedDeceptionEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "LlmAdversary", Name = "Adversarial LLM Detection", AccentHex = "#F472B6", Recommended = false, Group = "Advanced",
                    MinTier = LicenseTierLevel.PersonalPlus,
                    Description = "Scores text and scripts for adversarial automation indicators. This remains a soft signal that contributes to composite severity and never authorizes quarantine alone.",
                    Get = delegate(QuarivioSettings s) { return s.LlmAdversaryEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.LlmAdversaryEnabled = v; }
                },
                new EngineDescriptor {
                    Id = "NetGraph", Name = "Network Graph Anomaly", AccentHex = "#42A5F5", Recommended = true, Group = "Network",
                    MinTier = LicenseTierLevel.BusinessBasic,
                    Description = "Learns source-process and destination-host relationships from the current local TCP runtime. First-seen edges raise observe-only signals that require corroborating evidence.",
                    Get = delegate(QuarivioSettings s) { return s.NetworkGraphAnomalyEnabled; },
                    Set = delegate(QuarivioSettings s, bool v) { s.NetworkGraphAnomalyEnabled = v; }
                }
            };
        }

        // =====================================================================  card generation

        private void BuildAllCards()
        {
            // Clears the per-card registries before the lists so a rebuild never keeps references
            // to old controls; dropped toggles are no longer synced or reached by bulk actions.
            _toggles.Clear();
            _rows.Clear();

            // All four lists are emptied because each rebuild creates new card Borders; without
            // this, every theme change or repeated Loaded would add a second set of cards.
            CoreList.Items.Clear();
            AdvancedList.Items.Clear();
            SystemList.Items.Clear();
            NetworkList.Items.Clear();

            foreach (EngineDescriptor d in _engines)
            {
                ItemsControl container;
                // Grouping ignores case and a null or unrecognised Group falls to AdvancedList;
                // for example Group Network becomes network and goes to NetworkList, while Group
                // Core goes to CoreList.
                switch ((d.Group ?? "Advanced").ToLowerInvariant())
                {
                    case "core":     container = CoreList; break;
                    case "system":   container = SystemList; break;
                    case "network":  container = NetworkList; break;
                    default:         container = AdvancedList; break;
                }
                // BuildEngineRow also appends the card's toggle to _toggles, so _toggles ends up
                // in _engines order across all four groups.
                Border row = BuildEngineRow(d);
                container.Items.Add(row);
                // BuildEngineRow stores its CardElements in the card's Tag; the cast reads it back
                // here to index the card by Id.
                _rows[d.Id] = (CardElements)row.Tag;
            }
        }

        /// <summary>
        /// Per-engine elements we update on each refresh (accent, status, detail, toggle, evidence button).
        /// </summary>
        private class CardElements
        {
            /// <summary>
            /// The card also holds this object in its Tag, so the card and its parts reference each
            /// other.
            /// </summary>
            public Border Card;
            public Border AccentBar;
            public ToggleButton Toggle;
            public TextBlock StatusText;
            public TextBlock DetailText;
            public Button EvidenceButton;
            /// <summary>
            /// Descriptor that RefreshCardVisuals uses to find this card's health entry.
            /// </summary>
            public EngineDescriptor Engine;
        }

        /// <summary>
        /// Builds one card: a six-column grid of accent bar, icon, name with description, live
        /// status, Evidence button and toggle. Borders and text mostly use dynamic resource
        /// references that follow the theme, while the accent bar, status text and border later
        /// receive fixed brushes from ThemeBrush during refresh.
        /// </summary>
        private Border BuildEngineRow(EngineDescriptor e)
        {
            Border card = new Border();
            card.Margin = new Thickness(0, 0, 0, 6);
            card.CornerRadius = new CornerRadius(8);
            card.Padding = new Thickness(0);
            card.BorderThickness = new Thickness(1);
            card.MinHeight = 76;
            // SetResourceReference keeps the card border and background bound to the theme
            // dictionary, unlike the brushes the refresh code assigns later.
            card.SetResourceReference(Border.BorderBrushProperty, "DxBorderSoft");
            card.SetResourceReference(Border.BackgroundProperty, "DxBgCardLifted");

            Grid g = new Grid();
            // Fixed widths for accent (4), icon (54), status (174) and toggle (58) keep those
            // columns aligned across every card; only the info column stretches and the Evidence
            // column sizes to its button.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });                // 0 accent
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });               // 1 icon
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 2 info
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(174) });              // 3 status
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                 // 4 evidence
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });                // 5 toggle

            // ---- accent
            var accentBar = new Border
            {
                Width = 4, CornerRadius = new CornerRadius(8, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Starts dim; RefreshCardVisuals replaces it with a state brush as soon as health is
            // known, and SetHealthUnavailable resets it to dim.
            accentBar.SetResourceReference(Border.BackgroundProperty, "DxTextDim");
            Grid.SetColumn(accentBar, 0);
            g.Children.Add(accentBar);

            // ---- icon
            var iconHost = new Border
            {
                Width = 34, Height = 34,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(12, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            iconHost.SetResourceReference(Border.BackgroundProperty, "DxBgHover");
            var iconText = new TextBlock
            {
                Text = IconFor(e.Id),
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The icon colour comes from the engine's group through AccentKey, not from AccentHex.
            iconText.SetResourceReference(TextBlock.ForegroundProperty, AccentKey(e));
            iconHost.Child = iconText;
            Grid.SetColumn(iconHost, 1);
            g.Children.Add(iconHost);

            // ---- info
            var info = new StackPanel { Margin = new Thickness(4, 12, 18, 12), VerticalAlignment = VerticalAlignment.Center };
            // A WrapPanel lets the MITRE badge drop below a long title instead of being clipped.
            var titleRow = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var title = new TextBlock
            {
                Text = e.Name,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                TextWrapping = TextWrapping.Wrap
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "DxText");
            titleRow.Children.Add(title);
            // MITRE ATT&CK technique badge: visible at-a-glance reference linking the engine to the
            // canonical TTP it detects. The technique name and tactic are on hover.
            if (!string.IsNullOrWhiteSpace(e.MitreId))
            {
                var badge = new TextBlock
                {
                    Text = "MITRE " + e.MitreId,
                    FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(9, 2, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.SetResourceReference(TextBlock.ForegroundProperty, "DxAdminPurple");
                try
                {
                    // A null technique leaves the badge without a tooltip, and any exception from
                    // the mapper is swallowed so one failed lookup cannot stop the card from being
                    // built.
                    var tech = _mitreMapper.Value.GetTechnique(e.MitreId);
                    if (tech != null)
                    {
                        // Tooltip is the technique name, followed by a dash and the tactic only
                        // when the mapper supplies a non-empty tactic.
                        badge.ToolTip = tech.Name + (string.IsNullOrEmpty(tech.Tactic) ? "" : " - " + tech.Tactic);
                    }
                }
                catch { /* best-effort tooltip */ }
                titleRow.Children.Add(badge);
            }
            info.Children.Add(titleRow);

            var desc = new TextBlock
            {
                Text = e.Description,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
                LineHeight = 16
            };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "DxTextDim");
            info.Children.Add(desc);
            Grid.SetColumn(info, 2);
            g.Children.Add(info);

            // ---- status (live)
            var statusHost = new StackPanel { Margin = new Thickness(8, 12, 12, 12), VerticalAlignment = VerticalAlignment.Center };
            // Placeholder until the first RefreshCardVisuals; if that refresh fails,
            // SetHealthUnavailable writes its own text here instead.
            var status = new TextBlock { Text = "Checking", FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            status.SetResourceReference(TextBlock.ForegroundProperty, "DxTextDim");
            // MaxHeight 32 with a line height of 15 leaves room for about two lines before the
            // ellipsis trims the runtime detail; the full text is kept in the tooltip set during
            // refresh.
            var detail = new TextBlock
            {
                Text = "Runtime evidence pending",
                FontSize = 10.5,
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 15,
                MaxHeight = 32,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "DxTextDim");
            statusHost.Children.Add(status);
            statusHost.Children.Add(detail);
            Grid.SetColumn(statusHost, 3);
            g.Children.Add(statusHost);

            // FindResource throws if the DxButtonSubtle style cannot be found, which aborts
            // building the card; the Tag carries the descriptor so the shared Evidence_Click
            // handler knows which engine was clicked.
            var evidenceButton = new Button
            {
                Content = "Evidence",
                Style = (Style)FindResource("DxButtonSubtle"),
                Height = 30, MinWidth = 72,
                Margin = new Thickness(4, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = e
            };
            evidenceButton.Click += Evidence_Click;
            // The automation name includes the engine name so screen readers can tell the many
            // Evidence buttons apart.
            AutomationProperties.SetName(evidenceButton, "View " + e.Name + " runtime evidence");
            Grid.SetColumn(evidenceButton, 4);
            g.Children.Add(evidenceButton);

            // ---- toggle
            var toggle = new ToggleButton
            {
                Style = (Style)FindResource("ProtToggle"),
                Tag = e,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Checked and Unchecked share one handler, which reads IsChecked to learn the
            // direction; Indeterminate is not wired, so moving to the null state never triggers a
            // change.
            toggle.Checked += Toggle_Changed;
            toggle.Unchecked += Toggle_Changed;
            // Kept in build order; each toggle finds its engine through its Tag, not through its
            // position in this list.
            _toggles.Add(toggle);
            AutomationProperties.SetName(toggle, e.Name + " protection toggle");
            AutomationProperties.SetHelpText(toggle, e.Description);
            Grid.SetColumn(toggle, 5);
            g.Children.Add(toggle);

            // The card's Tag carries every part that refresh must update, so BuildAllCards can
            // register them from the returned Border alone.
            card.Tag = new CardElements
            {
                Card = card,
                AccentBar = accentBar,
                Toggle = toggle,
                StatusText = status,
                DetailText = detail,
                EvidenceButton = evidenceButton,
                Engine = e
            };

            card.Child = g;
            return card;
        }

        // =====================================================================  toggle handler

        private void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            // Programmatic writes from the sync and unavailable-state code raise Checked/Unchecked
            // too; they are dropped here.
            if (_suppressEvents)
            {
                return;
            }
            ToggleButton t = sender as ToggleButton;
            if (t == null) { return; }
            EngineDescriptor d = t.Tag as EngineDescriptor;
            if (d == null) { return; }

            // A null value counts as false; a user click on an indeterminate WPF ToggleButton
            // moves it to unchecked, which arrives here as a request to turn the engine off.
            bool newValue = t.IsChecked.GetValueOrDefault();

            // Tier gate: if user is trying to ENTER an engine that's above their tier, show upgrade
            // prompt and revert.
            if (newValue && !PlanCatalog.IsEngineAllowedForCurrentTier(d.Id))
            {
                // Only turning on is gated; turning off skips this check, so a plan-locked engine
                // can still have its saved request cleared.
                LicenseTierLevel minTier = PlanCatalog.MinTierFor(d.Id);
                LicenseTierLevel current = LicenseTier.Current;
                try
                {
                    MessageBox.Show(
                        d.Name + " requires the " + LicenseTier.FriendlyName(minTier) + " plan or higher.\n\n"
                        + "Your current tier: " + LicenseTier.FriendlyName(current) + "\n\n"
                        + "Open Settings > Account and device seat > Manage / upgrade plan to view upgrades. After payment confirmation, refresh your license there.",
                        "Upgrade required", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch { }
                // The revert happens through a full refresh: SyncTogglesFromSettings rewrites
                // IsChecked from the health snapshot under suppression, so the user's click does
                // not stick.
                RefreshAll();
                return;
            }

            try
            {
                // Runtime and settings change together; on rejection the page is refreshed before
                // the message box, so the control already shows the saved state while the user
                // reads the error.
                SingleRuntimeChangeResult result = ApplySingleRuntimeAndSettingsTransaction(d, newValue);
                if (!result.Succeeded)
                {
                    EventLogger.Instance.Warning("Protection", "Toggle " + d.Id + " rejected: " + result.Error);
                    RefreshAll();
                    MessageBox.Show(
                        d.Name + " could not change state.\n\n" + result.Error,
                        "Protection state unchanged", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                // The exception path also refreshes so the control shows the saved state, and each
                // logging and dialog call is guarded so the handler itself does not throw.
                try { EventLogger.Instance.Warning("Protection", "Toggle " + d.Id + " failed: " + ex.Message); } catch { }
                RefreshAll();
                try
                {
                    MessageBox.Show(
                        d.Name + " could not change state. The control now shows the authoritative saved setting.\n\n" + OneLine(ex.Message),
                        "Protection state unchanged", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            }
            // Defer the runtime refresh so a synchronous exception in any engine
            // (service tick, monitor probe, etc.) cannot propagate out of this handler
            // and crash the process. RefreshAll dispatches to header stats and row visuals.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // On the success path this is the only refresh; after a rejection or exception it
                // runs a second time, after the immediate one.
                try { RefreshAll(); } catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Outcome of one toggle transaction; Authoritative holds the engine value the settings are
        /// taken to hold afterwards: the original value on a refused apply, the requested value on
        /// success, otherwise the readback.
        /// </summary>
        private sealed class SingleRuntimeChangeResult
        {
            public bool Succeeded;
            public bool Authoritative;
            public string Error;
        }

        /// <summary>
        /// Runs one read, apply, commit and readback cycle as a single delegate passed to
        /// ProtectionTransitionCoordinator.Run and returns its result. The runtime changes first
        /// and settings are written only after the runtime accepted the change, so a saved request
        /// never describes a runtime that refused it.
        /// </summary>
        private static SingleRuntimeChangeResult ApplySingleRuntimeAndSettingsTransaction(EngineDescriptor engine, bool requested)
        {
            if (engine == null) { throw new ArgumentNullException("engine"); }
            return ProtectionTransitionCoordinator.Run(delegate
            {
                long generation;
                // The generation read with this snapshot is handed to the commit later, tying the
                // write to the state the original value came from.
                QuarivioSettings before = QuarivioSettings.SnapshotCurrent(out generation);
                bool original = engine.Get(before);
                // A refused apply is followed by re-applying the original value, and nothing is
                // written to settings; when both fail the error reads as the apply message
                // followed by Runtime restoration failed and the restore message.
                EngineApplyResult apply = EngineControl.ApplyOne(engine.Id, requested);
                if (!apply.Succeeded)
                {
                    EngineApplyResult restore = EngineControl.ApplyOne(engine.Id, original);
                    return new SingleRuntimeChangeResult
                    {
                        Succeeded = false,
                        Authoritative = original,
                        Error = OneLine(apply.Message) + (restore.Succeeded ? "" : " Runtime restoration failed: " + OneLine(restore.Message))
                    };
                }

                string saveError;
                // Only this engine's flag is written in the commit delegate; success needs both a
                // true return and a readback showing the requested value.
                bool saved = QuarivioSettings.TryUpdateAndCommitIfGeneration(generation, delegate(QuarivioSettings settings)
                {
                    engine.Set(settings, requested);
                }, out saveError);
                long finalGeneration;
                // Settings are re-read after the commit rather than trusting the return value
                // alone; this readback decides which value the runtime is restored to if anything
                // disagrees.
                QuarivioSettings finalSettings = QuarivioSettings.SnapshotCurrent(out finalGeneration);
                bool authoritative = engine.Get(finalSettings);
                if (saved && authoritative == requested)
                {
                    return new SingleRuntimeChangeResult { Succeeded = true, Authoritative = requested };
                }

                // The runtime is aligned to whatever the settings now hold; for example, requested
                // true, save refused and readback false leads to ApplyOne with false.
                EngineApplyResult restoreApply = EngineControl.ApplyOne(engine.Id, authoritative);
                // When the commit returned true without an error but the readback differs,
                // saveError is null and this generic message is used.
                string error = saveError ?? "Protected settings readback failed.";
                if (!restoreApply.Succeeded)
                {
                    error += " Runtime restoration failed: " + OneLine(restoreApply.Message);
                }
                return new SingleRuntimeChangeResult { Succeeded = false, Authoritative = authoritative, Error = error };
            });
        }

        /// <summary>
        /// Sets IsChecked with events suppressed; the finally clears the flag even if the setter
        /// throws.
        /// </summary>
        private void SetToggleWithoutEvent(ToggleButton toggle, bool value)
        {
            _suppressEvents = true;
            try { toggle.IsChecked = value; }
            finally { _suppressEvents = false; }
        }

        // =====================================================================  refresh

        private void RefreshAll()
        {
            // All four steps use the same snapshot, so toggles, header, cards and priority list
            // describe one capture; any exception, including an absent engine entry, switches the
            // page to the unavailable state instead of leaving partly updated values.
            try
            {
                ProtectionHealthSnapshot health = CaptureHealth();
                // A null snapshot is turned into an exception so it reaches the same unavailable
                // path as a failed capture.
                if (health == null) { throw new InvalidOperationException("Protection health returned no snapshot."); }
                // Toggles are synced first; if a later step throws, SetHealthUnavailable rewrites
                // the toggle state anyway.
                SyncTogglesFromSettings(health);
                RefreshHeader(health);
                RefreshCardVisuals(health);
                RefreshPriorityQueue(health);
            }
            catch (Exception ex) { SetHealthUnavailable(ex); }
        }

        /// <summary>
        /// Replaces every measured value on the page with explicit unknowns after a failed refresh
        /// or evidence lookup. Each section has its own try so one failing element cannot leave the
        /// others showing the previous measurement, and the toggles fall back to saved settings
        /// read directly, since no runtime state is known.
        /// </summary>
        private void SetHealthUnavailable(Exception error)
        {
            Brush unknown = ThemeBrush("DxTextDim");
            try
            {
                QuarivioSettings currentSettings = null;
                // Settings are read separately from the health capture; if that read also fails,
                // every toggle shows off and is disabled.
                try { long unused; currentSettings = QuarivioSettings.SnapshotCurrent(out unused); } catch { }
                // Suppression covers the IsThreeState and IsChecked writes below so none of them
                // is applied as a user change.
                _suppressEvents = true;
                try
                {
                    foreach (ToggleButton toggle in _toggles)
                    {
                        EngineDescriptor descriptor = toggle.Tag as EngineDescriptor;
                        if (descriptor == null) { continue; }
                        bool haveSetting = currentSettings != null;
                        bool requested = haveSetting && descriptor.Get(currentSettings);
                        // Never present stale local preferences as the live authoritative state. When the
                        // setting is enabled, the indeterminate control records "requested, runtime unknown"
                        // rather than a primary On or Off state; when disabled, the healthy off state is known.
                        toggle.IsThreeState = requested;
                        toggle.IsChecked = requested ? (bool?)null : false;
                        // Do not trap an ON request behind a disabled control. A click from indeterminate
                        // is the explicit authoritative gesture that clears the saved request, even when
                        // runtime evidence is stale/unavailable. Without an ON request the control is disabled.
                        toggle.IsEnabled = requested;
                        // Three status texts cover saved on, saved off and unreadable settings;
                        // they go to the automation ItemStatus only and are not shown on the card.
                        string status = requested ? "Requested on, but runtime status is unavailable; indeterminate warning state" : haveSetting ? "Requested off; runtime status is unavailable" : "Saved request and runtime status are unavailable";
                        string detail = requested
                            ? descriptor.Name + " is saved as requested on, but current runtime status is unavailable. Click or press Space once to clear the request."
                            : descriptor.Name + " cannot be enabled until runtime status is available.";
                        AutomationProperties.SetItemStatus(toggle, status);
                        AutomationProperties.SetHelpText(toggle, detail);
                        toggle.ToolTip = detail;
                    }
                }
                finally { _suppressEvents = false; }
            }
            catch { _suppressEvents = false; }
            try
            {
                // Header text and colours get placeholders; the fixed dim brushes stay until
                // RefreshHeader re-binds the resource references.
                ScoreHeadline.Text = "Status unavailable";
                ScoreHeadline.Foreground = unknown;
                ScoreText.Text = "- / 100";
                ScoreText.Foreground = unknown;
                ScoreSub.Text = "Current runtime evidence could not be verified. The previous measured state is no longer shown.";
                LastCheckedText.Text = "Runtime evidence unavailable";
                ActiveEnginesText.Text = "-";
                TotalEnginesText.Text = "/ -";
                HealthyEnginesText.Text = "-";
                HealthyEnginesText.Foreground = unknown;
                AttentionEnginesText.Text = "-";
                ObservedEnginesText.Text = "Runtime status unavailable";
                RiskText.Text = "Unknown";
                RiskSub.Text = "No current protection risk estimate is available.";
                RiskDot.Fill = unknown;
                PostureAccent.Background = unknown;
                // The animation is cleared first because an active animation on Width overrides
                // the local value, so assigning 0 alone would leave the bar at its animated width.
                ActiveEnginesBar.BeginAnimation(FrameworkElement.WidthProperty, null);
                ActiveEnginesBar.Width = 0;
            }
            catch { }
            try
            {
                // Evidence buttons are disabled because they would show a measurement the page has
                // just declared stale; RefreshCardVisuals enables them again.
                foreach (CardElements element in _rows.Values)
                {
                    element.AccentBar.Background = unknown;
                    element.StatusText.Text = "Status unavailable";
                    element.StatusText.Foreground = unknown;
                    element.StatusText.ToolTip = "Current runtime evidence could not be verified. The previous measured state is no longer shown.";
                    element.DetailText.Text = "Current runtime evidence could not be verified. The previous measured state is no longer shown.";
                    element.DetailText.ToolTip = "Current runtime evidence could not be verified. The previous measured state is no longer shown.";
                    element.Card.ToolTip = "Current runtime evidence could not be verified. The previous measured state is no longer shown.";
                    element.Card.BorderBrush = ThemeBrush("DxBorderSoft");
                    element.Card.Opacity = 1.0;
                    element.EvidenceButton.IsEnabled = false;
                }
            }
            catch { }
            try
            {
                // The priority list gets one explanatory row instead of staying empty, so an
                // unavailable state never looks like a list with no open gaps.
                PriorityList.Items.Clear();
                var unavailable = new TextBlock
                {
                    Text = "Current runtime evidence could not be verified. The previous measured state is no longer shown.",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 2)
                };
                unavailable.SetResourceReference(TextBlock.ForegroundProperty, "DxTextDim");
                PriorityList.Items.Add(unavailable);
                PriorityCountText.Text = "Unavailable";
                PriorityCountText.Foreground = unknown;
                PriorityCountBadge.Background = ThemeBrush("DxBgHover");
                PriorityPanel.BorderBrush = ThemeBrush("DxBorderSoft");
                PrioritySummaryText.Text = "Current runtime evidence could not be verified. The previous measured state is no longer shown.";
            }
            catch { }
            // The exception is logged last, after every visible section has been updated.
            try { EventLogger.Instance.Warning("ProtectionHealth", "Protection-page refresh failed; stale measured evidence was replaced with an unavailable state.", error); } catch { }
        }

        /// <summary>
        /// Writes each toggle from the health entry's IsConfigured, not from settings directly.
        /// Configured with runtime NotIncluded or Unavailable gives an enabled indeterminate
        /// toggle; not configured with such a runtime gives an unchecked, disabled toggle;
        /// otherwise the toggle matches IsConfigured and stays enabled.
        /// </summary>
        private void SyncTogglesFromSettings(ProtectionHealthSnapshot health)
        {
            if (health == null) { throw new ArgumentNullException("health"); }
            _suppressEvents = true;
            try
            {
                foreach (ToggleButton toggle in _toggles)
                {
                    EngineDescriptor d = toggle.Tag as EngineDescriptor;
                    if (d == null) { continue; }
                    EngineHealthEntry entry = health.Find(d.Id);
                    // An absent entry aborts the whole sync; RefreshAll then shows the unavailable
                    // state for the entire page rather than a partly synced set.
                    if (entry == null) { throw new InvalidOperationException("Protection health omitted the " + d.Id + " module."); }
                    bool requested = entry.IsConfigured;
                    bool runtimeUnavailable = entry.State == EngineRuntimeState.NotIncluded || entry.State == EngineRuntimeState.Unavailable;
                    bool input = requested && runtimeUnavailable;
                    // IsThreeState is on only while the indeterminate state is needed, so a later
                    // sync to true or false restores a normal two-state toggle.
                    toggle.IsThreeState = input;
                    toggle.IsChecked = input ? (bool?)null : requested;
                    // Keep a requested true control clickable so its indeterminate state can be cleared.
                    // Only a false/unavailable gate is disabled; plan-locked truth remains in tooltip/automation.
                    toggle.IsEnabled = requested || !runtimeUnavailable;
                    // The tooltip states the situation and appends RuntimeDetail; for a requested
                    // engine whose runtime is unavailable it tells the user to click once to clear
                    // the request.
                    string tip = runtimeUnavailable
                        ? (requested ? d.Name + " is requested on but cannot become active. The warning switch is not an active state; click it or press Space once to clear the saved request. " + RuntimeDetail(entry)
                                     : d.Name + " cannot be enabled. " + RuntimeDetail(entry))
                        : d.Name + " requested state. " + RuntimeDetail(entry);
                    string status = input ? "Requested on, but unavailable; indeterminate warning state" : requested ? "Requested on" : "Requested off";
                    AutomationProperties.SetHelpText(toggle, tip);
                    AutomationProperties.SetItemStatus(toggle, status);
                    toggle.ToolTip = tip;
                }
            }
            finally { _suppressEvents = false; }
        }

        /// <summary>
        /// Fills the summary area from the snapshot's aggregates; all counts come precomputed
        /// except the attention count, which is derived here.
        /// </summary>
        private void RefreshHeader(ProtectionHealthSnapshot health)
        {
            if (health == null) { throw new ArgumentNullException("health"); }
            // The resource references are re-bound because SetHealthUnavailable assigns fixed dim
            // brushes to these same properties.
            ScoreHeadline.SetResourceReference(TextBlock.ForegroundProperty, "DxText");
            ScoreText.SetResourceReference(TextBlock.ForegroundProperty, "DxAccent");
            HealthyEnginesText.SetResourceReference(TextBlock.ForegroundProperty, "DxSuccess");

            // ---- Hero counter
            ActiveEnginesText.Text = health.OperationalCount.ToString();
            // The denominator is EligibleRecommendedCount, so the bar measures operational engines
            // against eligible recommended ones; 9 operational of 12 gives a 75% width.
            TotalEnginesText.Text = "/ " + health.EligibleRecommendedCount;
            AnimateBar(health.OperationalCount, health.EligibleRecommendedCount);

            ScoreText.Text = health.ReadinessScore.ToString() + " / 100";
            HealthyEnginesText.Text = health.HealthyCount.ToString();
            // Uses the same filter as RefreshPriorityQueue, so this number equals the count of
            // priority gaps before the six-row display cap.
            int attention = health.Engines.Count(delegate (EngineHealthEntry entry)
            {
                return entry.IsEligible && entry.IsRecommended && entry.IsPreventive &&
                       entry.State != EngineRuntimeState.Healthy;
            });
            AttentionEnginesText.Text = attention.ToString();
            // Singular for exactly one sensor: 1 gives observe-only sensor, 0 or 3 give
            // observe-only sensors.
            ObservedEnginesText.Text = health.ObserveOnlyCount.ToString() + (health.ObserveOnlyCount == 1 ? " observe-only sensor" : " observe-only sensors");
            // Capture time is converted to local time with seconds, for example 3:07:45 PM.
            LastCheckedText.Text = "Runtime evidence checked " + health.CapturedAtUtc.ToLocalTime().ToString("h:mm:ss tt");

            string stateTitle;
            string stateDetail;
            string riskText;
            string riskKey;
            string riskDetail;
            // Each case sets title, detail and risk together; riskKey colours both the risk dot
            // and the posture accent. Any state not listed falls to Turned off with Critical risk.
            switch (health.OverallState)
            {
                case OverallProtectionState.Protected:
                    stateTitle = "Running";
                    stateDetail = "All recommended protection layers report that they are running.";
                    riskText = "Low";
                    riskKey = "DxSuccess";
                    riskDetail = "No measured preventive runtime gaps in the current check.";
                    break;
                case OverallProtectionState.Starting:
                    stateTitle = "Starting";
                    stateDetail = health.StartingCount.ToString() + " preventive engines are waiting for runtime heartbeats.";
                    riskText = "Pending";
                    riskKey = "DxAccent";
                    riskDetail = "Preventive verification is in progress.";
                    break;
                case OverallProtectionState.Reduced:
                    stateTitle = "Reduced";
                    stateDetail = "Some preventive protection is operational, but coverage is incomplete.";
                    riskText = "Medium";
                    riskKey = "DxWarning";
                    riskDetail = "Review degraded preventive engines; observe-only sensors are reported separately.";
                    break;
                case OverallProtectionState.Paused:
                    stateTitle = "Paused";
                    stateDetail = "Protection is paused at your request and resumes automatically when the timer ends.";
                    riskText = "Paused";
                    riskKey = "DxWarning";
                    riskDetail = "Paused protection is not protecting. Resume from the tray icon at any time.";
                    break;
                case OverallProtectionState.ActionRequired:
                    stateTitle = "Action required";
                    stateDetail = health.FaultedCount.ToString() + " configured preventive engines have no healthy heartbeat.";
                    riskText = "High";
                    riskKey = "DxDanger";
                    riskDetail = "A configured preventive engine failed or is unavailable.";
                    break;
                default:
                    stateTitle = "Turned off";
                    stateDetail = "None of the recommended protection layers are running.";
                    riskText = "Critical";
                    riskKey = "DxDanger";
                    riskDetail = "Enable recommended preventive protection to restore coverage.";
                    break;
            }
            ScoreHeadline.Text = stateTitle;
            ScoreSub.Text = stateDetail;
            RiskText.Text = riskText;
            // ThemeBrush returns fixed brushes, so a theme change only reaches these colours on
            // the next refresh or card rebuild.
            RiskDot.Fill = ThemeBrush(riskKey);
            RiskSub.Text = riskDetail;

            PostureAccent.Background = ThemeBrush(riskKey);
        }

        /// <summary>
        /// Updates the per-row visual decoration each refresh: accent, status text+color,
        /// detail, tooltip and opacity. Toggle state itself is synced in SyncTogglesFromSettings.
        /// </summary>
        private void RefreshCardVisuals(ProtectionHealthSnapshot snapshot)
        {
            if (snapshot == null) { throw new ArgumentNullException("snapshot"); }
            // Iterates _rows, so only cards from the last BuildAllCards are updated; an absent
            // health entry throws and sends the page to the unavailable state.
            foreach (KeyValuePair<string, CardElements> kv in _rows)
            {
                CardElements el = kv.Value;
                EngineDescriptor d = el.Engine;
                EngineHealthEntry entry = snapshot.Find(d.Id);
                if (entry == null) { throw new InvalidOperationException("Protection health omitted the " + d.Id + " module."); }
                // One state brush colours both the accent bar and the status text.
                Brush stateBrush = StateBrush(entry.State);

                el.AccentBar.Background = stateBrush;

                // The request saved suffix appears only for a configured engine that is
                // Unavailable or NotIncluded, for example Not in plan · request saved.
                el.StatusText.Text = entry.IsConfigured && (entry.State == EngineRuntimeState.Unavailable || entry.State == EngineRuntimeState.NotIncluded)
                    ? StateLabel(entry.State) + " · request saved"
                    : StateLabel(entry.State);
                el.StatusText.Foreground = stateBrush;
                // One RuntimeDetail string feeds the detail line and all three tooltips, so they
                // always agree.
                string tip = RuntimeDetail(entry);
                el.StatusText.ToolTip = tip;
                el.DetailText.Text = tip;
                el.DetailText.ToolTip = tip;
                el.Card.ToolTip = tip;
                el.Card.BorderBrush = ThemeBrush("DxBorderSoft");
                // Plan-excluded cards are dimmed most (0.62) and switched-off cards less (0.80);
                // every other state is fully opaque.
                el.Card.Opacity = entry.State == EngineRuntimeState.NotIncluded ? 0.62
                                 : entry.State == EngineRuntimeState.Off ? 0.80
                                 : 1.0;
                // Re-enabled each refresh because SetHealthUnavailable disables the button.
                el.EvidenceButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds the sentence shown on cards and toggles: a state-specific lead followed by the
        /// entry's detail normalised to end with one period. A detail of Hook installed.. is
        /// trimmed to Hook installed and becomes Hook installed., and a blank detail becomes No
        /// runtime detail reported.
        /// </summary>
        private static string RuntimeDetail(EngineHealthEntry health)
        {
            if (health == null) { return "Runtime evidence is unavailable."; }
            string detail = string.IsNullOrWhiteSpace(health.Detail) ? "No runtime detail reported." : health.Detail.Trim().TrimEnd('.') + ".";
            switch (health.State)
            {
                case EngineRuntimeState.NotIncluded:
                    // The NotIncluded wording depends on IsConfigured, since a saved on-request
                    // can exist for a plan-locked module.
                    return health.IsConfigured
                        ? "Requested on, but the current plan does not include this module; the request is saved and the module is not active. " + detail
                        : "Plan locked; this module is not active. " + detail;
                case EngineRuntimeState.Unavailable:
                    return "Requested on, but the runtime component is unavailable; this module is locked off. " + detail;
                case EngineRuntimeState.Faulted:
                    // Faulted without a saved request shows only the detail, with no lead
                    // sentence.
                    return health.IsConfigured
                        ? "Requested on, but not active. " + detail
                        : detail;
                case EngineRuntimeState.Starting:
                    return "Requested on; runtime verification is pending. " + detail;
                case EngineRuntimeState.ObserveOnly:
                    return "Requested on; advisory observation only, with no standalone preventive credit. " + detail;
                case EngineRuntimeState.Configured:
                    return "Requested on; configured state is present, but active enforcement is not verified. " + detail;
                case EngineRuntimeState.Degraded:
                    return "Active with reduced coverage. " + detail;
                case EngineRuntimeState.Healthy:
                    return "Active and runtime-verified. " + detail;
                // Off and any state not listed above read as requested off.
                default:
                    return "Requested off; this module is not active. " + detail;
            }
        }

        private void RefreshPriorityQueue(ProtectionHealthSnapshot snapshot)
        {
            if (snapshot == null) { throw new ArgumentNullException("snapshot"); }
            // Open gaps are eligible, recommended, preventive entries that are not Healthy. They
            // sort by PriorityRank, then critical before non-critical, then display name ignoring
            // case; a Degraded critical engine ranks after any Faulted one but before a Degraded
            // non-critical one.
            List<EngineHealthEntry> priorities = snapshot.Engines
                .Where(delegate (EngineHealthEntry entry)
                {
                    return entry.IsEligible && entry.IsRecommended && entry.IsPreventive &&
                           entry.State != EngineRuntimeState.Healthy;
                })
                .OrderBy(PriorityRank)
                .ThenByDescending(delegate (EngineHealthEntry entry) { return entry.IsCritical; })
                .ThenBy(delegate (EngineHealthEntry entry) { return entry.DisplayName; }, StringComparer.OrdinalIgnoreCase)
                .ToList();

            PriorityList.Items.Clear();
            // With no gaps, one healthy row replaces the list and the badge switches to success
            // colours.
            if (priorities.Count == 0)
            {
                PriorityList.Items.Add(BuildHealthyPriorityRow());
                PriorityCountText.Text = "No open gaps";
                PriorityCountText.Foreground = ThemeBrush("DxSuccess");
                PriorityCountBadge.Background = ThemeBrush("DxSuccessSoftBg");
                PriorityPanel.BorderBrush = ThemeBrush("DxBorderSoft");
                PrioritySummaryText.Text = "All recommended protection layers are running in the latest check.";
                return;
            }

            // One gap reads 1 layer; three read 3 layers.
            PriorityCountText.Text = priorities.Count.ToString() + (priorities.Count == 1 ? " layer" : " layers");
            // Colours escalate to danger when any listed entry is Faulted or Unavailable;
            // otherwise warning and accent colours are used.
            PriorityCountText.Foreground = ThemeBrush(priorities.Any(IsActionState) ? "DxDanger" : "DxWarning");
            PriorityCountBadge.Background = ThemeBrush(priorities.Any(IsActionState) ? "DxDangerSoftBg" : "DxAccentFaint");
            PriorityPanel.BorderBrush = ThemeBrush(priorities.Any(IsActionState) ? "DxDangerBorder" : "DxBorderSoft");
            // At most six rows; 9 gaps show 6 rows and the summary reports 3 more.
            int visibleCount = Math.Min(6, priorities.Count);
            for (int i = 0; i < visibleCount; i++)
            {
                PriorityList.Items.Add(BuildPriorityRow(priorities[i]));
            }
            int remaining = priorities.Count - visibleCount;
            PrioritySummaryText.Text = remaining > 0
                ? "Showing the six highest-impact gaps; " + remaining.ToString() + " more remain in the grouped inventory below."
                : "Ranked by enforcement impact, plan eligibility, and measured runtime state.";
        }

        /// <summary>
        /// Builds one compact gap row: a state-coloured accent, the name with its state label, a
        /// detail line, and a Review layer button when a matching descriptor exists.
        /// </summary>
        private Border BuildPriorityRow(EngineHealthEntry health)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 6),
                MinHeight = 58
            };
            row.SetResourceReference(Border.BackgroundProperty, "DxBgCardLifted");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The accent uses a fixed brush from StateBrush; priority rows are rebuilt on every
            // refresh, so the colour follows the theme from the next refresh on.
            var accent = new Border
            {
                Width = 4,
                CornerRadius = new CornerRadius(8, 0, 0, 8),
                Background = StateBrush(health.State),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(accent, 0);
            grid.Children.Add(accent);

            var info = new StackPanel { Margin = new Thickness(14, 10, 16, 10), VerticalAlignment = VerticalAlignment.Center };
            var titleRow = new WrapPanel { Orientation = Orientation.Horizontal };
            var title = new TextBlock
            {
                Text = health.DisplayName,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "DxText");
            titleRow.Children.Add(title);
            var state = new TextBlock
            {
                Text = StateLabel(health.State),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = StateBrush(health.State),
                Margin = new Thickness(10, 1, 0, 0)
            };
            titleRow.Children.Add(state);
            info.Children.Add(titleRow);

            var detail = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(health.Detail) ? "No runtime detail reported" : health.Detail,
                FontSize = 10.5,
                Margin = new Thickness(0, 3, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = health.Detail
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "DxTextDim");
            info.Children.Add(detail);
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            // The descriptor is matched by Id ignoring case; a health entry with no descriptor on
            // this page gets no Review layer button.
            EngineDescriptor descriptor = _engines.FirstOrDefault(delegate (EngineDescriptor engine)
            {
                return string.Equals(engine.Id, health.Id, StringComparison.OrdinalIgnoreCase);
            });
            if (descriptor != null)
            {
                var evidence = new Button
                {
                    Content = "Review layer",
                    Style = (Style)FindResource("DxButtonSubtle"),
                    Height = 30,
                    MinWidth = 90,
                    Margin = new Thickness(8, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = descriptor
                };
                // The button's Tag carries the descriptor so ReviewEngine_Click can find the card
                // in _rows.
                evidence.Click += ReviewEngine_Click;
                AutomationProperties.SetName(evidence, "Review " + descriptor.Name);
                Grid.SetColumn(evidence, 2);
                grid.Children.Add(evidence);
            }

            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Single success row used when RefreshPriorityQueue finds no open gaps.
        /// </summary>
        private Border BuildHealthyPriorityRow()
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12)
            };
            row.SetResourceReference(Border.BackgroundProperty, "DxSuccessSoftBg");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "DxSuccess");
            panel.Children.Add(dot);
            var text = new TextBlock
            {
                Text = "No protection layer requires remediation in the current runtime check.",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(10, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "DxSuccess");
            panel.Children.Add(text);
            row.Child = panel;
            return row;
        }

        /// <summary>
        /// Lower values sort first: failed or unavailable engines lead and Starting comes last
        /// among the listed states; any other state gets 6 and sorts after all of them.
        /// </summary>
        private static int PriorityRank(EngineHealthEntry health)
        {
            switch (health.State)
            {
                case EngineRuntimeState.Faulted:
                case EngineRuntimeState.Unavailable:
                    return 0;
                case EngineRuntimeState.Degraded:
                    return 1;
                case EngineRuntimeState.Configured:
                    return 2;
                case EngineRuntimeState.Off:
                    return 3;
                case EngineRuntimeState.ObserveOnly:
                    return 4;
                case EngineRuntimeState.Starting:
                    return 5;
                default:
                    return 6;
            }
        }

        /// <summary>
        /// The same two states that rank 0 in PriorityRank; any of them in the list turns the
        /// priority header to danger colours.
        /// </summary>
        private static bool IsActionState(EngineHealthEntry health)
        {
            return health.State == EngineRuntimeState.Faulted || health.State == EngineRuntimeState.Unavailable;
        }

        /// <summary>
        /// Manual refresh takes the same full path as the timer.
        /// </summary>
        private void RefreshHealth_Click(object sender, RoutedEventArgs e)
        {
            RefreshAll();
        }

        /// <summary>
        /// Scrolls to the engine's card and puts keyboard focus on its Evidence button.
        /// </summary>
        private void ReviewEngine_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            EngineDescriptor d = button != null ? button.Tag as EngineDescriptor : null;
            if (d == null) { return; }
            CardElements row;
            // Returns silently when no card is registered under this Id.
            if (!_rows.TryGetValue(d.Id, out row)) { return; }
            row.Card.BringIntoView();
            // Focus is queued at Background priority so the BringIntoView scroll completes first.
            Dispatcher.BeginInvoke(new Action(delegate { row.EvidenceButton.Focus(); }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Captures a fresh snapshot instead of reusing the last refresh, so the dialog shows
        /// current evidence between timer ticks; a failure switches the whole page to the
        /// unavailable state, since the data on screen is then equally unverified.
        /// </summary>
        private void Evidence_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            EngineDescriptor d = button != null ? button.Tag as EngineDescriptor : null;
            if (d == null) { return; }
            try
            {
                ProtectionHealthSnapshot health = CaptureHealth();
                EngineHealthEntry entry = health == null ? null : health.Find(d.Id);
                if (entry == null) { throw new InvalidOperationException("Current runtime evidence did not include this protection module."); }
                // The dialog lists state, configuration, plan eligibility, recommendation, the raw
                // detail, the settings generation and the capture time in short local date-time
                // format.
                string detail = "State: " + StateLabel(entry.State) +
                                "\nConfiguration: " + (entry.IsConfigured ? "Enabled" : "Disabled") +
                                "\nPlan eligibility: " + (entry.IsEligible ? "Included" : "Not included") +
                                "\nRecommended: " + (entry.IsRecommended ? "Yes" : "Optional") +
                                "\n\nRuntime evidence\n" + (string.IsNullOrWhiteSpace(entry.Detail) ? "No runtime detail was reported." : entry.Detail) +
                                "\n\nSettings generation " + health.SettingsGeneration + "; checked " + health.CapturedAtUtc.ToLocalTime().ToString("g") +
                                ". Quarivio reports observed runtime state and does not infer enforcement without evidence.";
                MessageBox.Show(detail, d.Name + " evidence", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The page is marked unavailable before the warning dialog so the cards no longer
                // show the older measurement while it is open.
                SetHealthUnavailable(ex);
                try { MessageBox.Show(d.Name + " runtime evidence is temporarily unavailable. Refresh protection status before relying on the previous measurement.", "Runtime evidence unavailable", MessageBoxButton.OK, MessageBoxImage.Warning); } catch { }
            }
        }

        private ProtectionHealthSnapshot CaptureHealth()
        {
            // Single point through which refresh and evidence obtain a snapshot.
            return ProtectionHealth.CaptureDashboard();
        }

        /// <summary>
        /// Returns true for the 4 engines that, if disabled, would leave the device
        /// meaningfully exposed.
        /// </summary>
        private static bool IsCritical(string id)
        {
            // Plain == comparison, so unlike the _rows dictionary these Ids must match case
            // exactly.
            return id == "RealTime" || id == "Firewall" || id == "Execution" || id == "SelfDefense";
        }

        /// <summary>
        /// Maps runtime state to a theme colour: success for Healthy, accent for Starting and
        /// ObserveOnly, warning for Degraded and Configured, danger for Faulted and Unavailable,
        /// dim for the rest. Brushes are looked up at call time, so they reflect the theme active
        /// at that refresh.
        /// </summary>
        private Brush StateBrush(EngineRuntimeState state)
        {
            switch (state)
            {
                case EngineRuntimeState.Healthy:
                    return ThemeBrush("DxSuccess");
                case EngineRuntimeState.Starting:
                    return ThemeBrush("DxAccent");
                case EngineRuntimeState.Degraded:
                case EngineRuntimeState.Configured:
                    return ThemeBrush("DxWarning");
                case EngineRuntimeState.ObserveOnly:
                    return ThemeBrush("DxAccent");
                case EngineRuntimeState.Faulted:
                case EngineRuntimeState.Unavailable:
                    return ThemeBrush("DxDanger");
                default:
                    return ThemeBrush("DxTextDim");
            }
        }

        /// <summary>
        /// Short labels shared by card status, priority rows and the evidence dialog; any state not
        /// listed reads Off.
        /// </summary>
        private static string StateLabel(EngineRuntimeState state)
        {
            switch (state)
            {
                case EngineRuntimeState.Healthy:    return "Verified healthy";
                case EngineRuntimeState.Starting:   return "Verification pending";
                case EngineRuntimeState.Degraded:   return "Reduced coverage";
                case EngineRuntimeState.Configured: return "Configured, unverified";
                case EngineRuntimeState.ObserveOnly: return "Observe only";
                case EngineRuntimeState.Faulted:    return "Action required";
                case EngineRuntimeState.Unavailable: return "Unavailable";
                case EngineRuntimeState.NotIncluded: return "Not in plan";
                default:                            return "Off";
            }
        }

        /// <summary>Animates the active-engines bar to its target width.</summary>
        private void AnimateBar(int active, int total)
        {
            // Fraction of the bar to fill; a total of 0 gives 0 rather than dividing by zero, and
            // 9 active of 12 gives 0.75.
            double pct = total == 0 ? 0 : (double)active / total;
            // The container border's actual width comes from layout; we wait for first layout pass.
            ActiveEnginesBar.Loaded -= ActiveBarLoadedHandler;
            ActiveEnginesBar.Loaded += ActiveBarLoadedHandler;
            // The cast to Border throws if the bar's parent is another type. When the container
            // already has a width the bar is set immediately; otherwise the work waits for the
            // Loaded-priority dispatcher pass, after layout has run.
            if (ActiveEnginesBar.IsLoaded && ((Border)ActiveEnginesBar.Parent).ActualWidth > 0)
            {
                ApplyBarWidth(pct);
                return;
            }
            // If we can't measure yet, schedule for next UI tick.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                ApplyBarWidth(pct);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Converts the fraction to pixels against the parent's current width, using 200 when
        /// layout has not yet given it one; pct 0.75 on a 320-wide container gives 240, or 150 with
        /// the fallback.
        /// </summary>
        private void ApplyBarWidth(double pct)
        {
            double containerWidth = ((Border)ActiveEnginesBar.Parent).ActualWidth;
            if (containerWidth <= 0) { containerWidth = 200; }
            double target = containerWidth * pct;
            // With motion off, the running animation is removed so the direct Width assignment
            // takes effect.
            if (!DxMotion.Enabled)
            {
                ActiveEnginesBar.BeginAnimation(FrameworkElement.WidthProperty, null);
                ActiveEnginesBar.Width = target;
                return;
            }
            // No From value is set, so the animation starts at the bar's current width and
            // successive refreshes slide from the last value to the new one.
            var animation = new DoubleAnimation
            {
                To = target,
                Duration = TimeSpan.FromMilliseconds(480),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            ActiveEnginesBar.BeginAnimation(FrameworkElement.WidthProperty, animation);
        }

        private void ActiveBarLoadedHandler(object sender, RoutedEventArgs e)
        {
        }

        // =====================================================================  bulk actions

        private async void EnableRecommended_Click(object sender, RoutedEventArgs e)
        {
            // Only descriptors with Recommended true are considered, each with a desired value of
            // true.
            await ApplyBulkWithFeedbackAsync(EnableAllBtn, "Enable recommended", recommendedOnly: true, value: true);
        }

        private async void DisableAll_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked before anything changes; any answer other than OK returns with
            // no transition.
            MessageBoxResult r = MessageBox.Show(
                "Turn off every protection engine? This will leave the device almost completely unprotected.",
                "Quarivio", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (r != MessageBoxResult.OK) { return; }
            await ApplyBulkWithFeedbackAsync(DisableAllBtn, "Disable all", recommendedOnly: false, value: false);
        }

        private async void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            // restoreDefaults overrides value: each engine's desired state becomes its own
            // Recommended flag.
            await ApplyBulkWithFeedbackAsync(ResetBtn, "Restore defaults", recommendedOnly: false, value: false, restoreDefaults: true);
        }

        /// <summary>
        /// Runs a bulk change as one transaction on a worker thread: plan each differing engine
        /// against a settings snapshot, apply each runtime, commit all accepted changes in one
        /// settings write, and on commit failure or exception return the runtimes to what settings
        /// hold. Buttons and toggles are locked for the duration; the finally re-enables the
        /// buttons, and its RefreshAll restores toggle enablement.
        /// </summary>
        private async Task ApplyBulkWithFeedbackAsync(Button source, string originalText,
                                                      bool recommendedOnly, bool value, bool restoreDefaults = false)
        {
            // These locals are captured by the worker delegate and written there; they are only
            // read on the UI thread after the await completes.
            int changed = 0;
            int skippedTier = 0;
            var successful = new List<BulkRuntimeChange>();
            try
            {
                if (source != null)
                {
                    source.IsEnabled = false;
                    source.Content = "Applying...";
                }
                // All three bulk buttons and every toggle are disabled so no second transition can
                // start while this one runs.
                EnableAllBtn.IsEnabled = false;
                DisableAllBtn.IsEnabled = false;
                ResetBtn.IsEnabled = false;
                foreach (ToggleButton t in _toggles) { t.IsEnabled = false; }

                List<string> transitionFailures = new List<string>();
                string saveError = null;
                bool saved = false;
                List<string> recoveryFailures = null;
                // Task.Run keeps runtime and settings work off the UI thread; the await resumes on
                // the UI thread, so the control updates after it run there.
                await Task.Run(delegate
                {
                    ProtectionTransitionCoordinator.Run(delegate
                    {
                        // First establish the saved starting point, then prepare every changed runtime.
                        QuarivioSettings before;
                        long beforeGeneration;
                        // Planning reads one snapshot, and its generation is later passed to the
                        // single commit, so all changes are written against the same starting
                        // point.
                        before = QuarivioSettings.SnapshotCurrent(out beforeGeneration);
                        // The tier used for the plan check is the one stored in this snapshot.
                        LicenseTierLevel tier = (LicenseTierLevel)before.LicenseTier;
                        var changes = new List<BulkRuntimeChange>();
                        foreach (EngineDescriptor d in _engines)
                        {
                            // Enable Recommended skips non-recommended engines entirely, so their
                            // state is never touched.
                            if (recommendedOnly && !d.Recommended) { continue; }
                            bool desired = restoreDefaults ? d.Recommended : value;
                            LicenseTierLevel minTier = PlanCatalog.MinTierFor(d.Id);
                            // Tiers are compared by their integer enum values: an engine is out of
                            // plan when its minimum tier value is above the saved tier value.
                            bool inPlan = tier == default(LicenseTierLevel) || !((int)minTier > (int)tier);
                            // Turning on an out-of-plan engine is counted in skippedTier; enable
                            // actions drop it, while Restore Defaults turns it off instead, so a
                            // running, recommended, plan-locked LAN engine is switched off by
                            // Restore Defaults.
                            if (desired && !inPlan)
                            {
                                skippedTier++;
                                if (!restoreDefaults) { continue; }
                                // Plan-locked engines stay off when restoring bundled defaults.
                                desired = false;
                            }
                            bool original = d.Get(before);
                            // Engines already at the desired value produce no change, so repeating
                            // an action leaves them alone and they are not counted in the result.
                            if (original == desired) { continue; }
                            changes.Add(new BulkRuntimeChange { Engine = d, Original = original, Desired = desired });
                        }

                        // Changes are applied in _engines order; a refused apply is rolled back
                        // for that engine only and the loop carries on with the rest.
                        foreach (BulkRuntimeChange change in changes)
                        {
                            EngineApplyResult result = EngineControl.ApplyOne(change.Engine.Id, change.Desired);
                            if (result.Succeeded)
                            {
                                successful.Add(change);
                            }
                            else
                            {
                                // Re-applying the original value puts a refused engine back; if
                                // that fails too, the entry reads Name: reason; previous state
                                // could not be confirmed: reason.
                                EngineApplyResult revert = EngineControl.ApplyOne(change.Engine.Id, change.Original);
                                string failure = OneLine(result.Message);
                                if (!revert.Succeeded)
                                {
                                    failure += "; previous state could not be confirmed: " + OneLine(revert.Message);
                                }
                                transitionFailures.Add(change.Engine.Name + ": " + failure);
                            }
                        }

                        // No partial settings batch: a failed settings commit reverts all changed runtimes to
                        // the saved snapshot captured before this operation.
                        if (successful.Count > 0)
                        {
                            // Only engines whose runtime transition succeeded are written, all in
                            // one commit delegate; refused engines keep their saved value.
                            saved = QuarivioSettings.TryUpdateAndCommitIfGeneration(beforeGeneration, delegate(QuarivioSettings settings)
                            {
                                foreach (BulkRuntimeChange change in successful)
                                {
                                    change.Engine.Set(settings, change.Desired);
                                }
                            }, out saveError);
                        }
                        else
                        {
                            // With nothing accepted there is nothing to save, which counts as
                            // saved; the result label then reports 0 changed.
                            saved = true;
                        }
                        // On a failed commit every accepted runtime is reversed, still inside the
                        // same coordinator call.
                        if (!saved) { recoveryFailures = RestoreBulkRuntimeToAuthoritative(successful); }
                    });
                });

                // Commit failure path: the page is refreshed first so it shows the saved state,
                // then the dialog says whether runtime recovery fully succeeded.
                if (!saved)
                {
                    if (recoveryFailures == null) { recoveryFailures = new List<string>(); }
                    RefreshAll();
                    string recoverySummary = recoveryFailures.Count == 0
                        ? "The running protections were returned to the saved configuration. No unsaved change was kept."
                        : "Some running protections could not be confirmed against the saved configuration:\n" + FormatFailureSummary(recoveryFailures) + "\nReview protections marked Action required before relying on them.";
                    string detail = "Quarivio could not save these protection changes.\n\n" + recoverySummary +
                        (string.IsNullOrWhiteSpace(saveError) ? "" : "\n\nReason: " + OneLine(saveError));
                    try { MessageBox.Show(detail, "Protection changes were not saved", MessageBoxButton.OK, MessageBoxImage.Warning); } catch { }
                    try { EventLogger.Instance.Warning("Protection", "Bulk settings commit failed: " + (saveError ?? "unknown") + "; recovery failures=" + recoveryFailures.Count); } catch { }
                    if (source != null) { source.Content = "Changes not saved"; }
                    // Holds the Changes not saved label for 1.6 seconds before the finally
                    // restores the original text.
                    await Task.Delay(1600);
                    return;
                }
                // Reports accepted transitions only; engines already at the desired value and
                // refused engines are not counted.
                changed = successful.Count;
                RefreshAll();
                if (source != null)
                {
                    // Result label, for example Activated 5 · 1 unchanged · 2 not in plan, where
                    // unchanged counts refused runtime transitions.
                    source.Content = (restoreDefaults ? "Defaults applied to " : (value ? "Activated " : "Disabled "))
                                     + changed
                                     + (transitionFailures.Count > 0 ? " · " + transitionFailures.Count + " unchanged" : "")
                                     + (skippedTier > 0 ? " · " + skippedTier + " not in plan" : "");
                    await Task.Delay(1600);
                }
                // Refused transitions get a dialog after the label delay, listing at most six of
                // them.
                if (transitionFailures.Count > 0)
                {
                    try
                    {
                        MessageBox.Show(
                            "Some protections stayed at their previous setting because their runtime transition was not confirmed.\n\n" +
                            FormatFailureSummary(transitionFailures),
                            "Some protection changes were not applied",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Unexpected exception path: the changes recorded in successful so far are
                // reversed on a worker thread inside the coordinator, and a failure of that
                // recovery itself becomes a single failure line.
                List<string> recoveryFailures;
                try
                {
                    recoveryFailures = await Task.Run(delegate
                    {
                        // An explicit Func<List<string>> is passed so the coordinator's result is
                        // the recovery failure list.
                        return ProtectionTransitionCoordinator.Run(
                            new Func<List<string>>(delegate { return RestoreBulkRuntimeToAuthoritative(successful); }));
                    });
                }
                catch (Exception recoveryEx)
                {
                    recoveryFailures = new List<string> { "Runtime recovery: " + OneLine(recoveryEx.Message) };
                }
                RefreshAll();
                try { EventLogger.Instance.Warning("Protection", "ApplyBulk error: " + ex.Message); } catch { }
                try
                {
                    MessageBox.Show(
                        "The protection change could not be completed. The saved configuration has been reloaded." +
                        (recoveryFailures.Count == 0 ? "" : "\n\nSome running protections still need attention:\n" + FormatFailureSummary(recoveryFailures)),
                        "Protection change incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            }
            finally
            {
                // Runs on every path, including the early return after a failed save; toggles are
                // not re-enabled here directly but by the sync or unavailable-state code that
                // RefreshAll reaches.
                if (source != null) { source.Content = originalText; }
                EnableAllBtn.IsEnabled = true;
                DisableAllBtn.IsEnabled = true;
                ResetBtn.IsEnabled = true;
                RefreshAll();
            }
        }

        /// <summary>
        /// Two passes: each accepted change is first reversed to its Original value, then current
        /// settings are read and any engine whose saved value differs from Original, or whose
        /// reversal failed, is applied to the saved value. Only failures of the second pass are
        /// returned.
        /// </summary>
        private static List<string> RestoreBulkRuntimeToAuthoritative(IList<BulkRuntimeChange> successful)
        {
            var restoreFailed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Restore in reverse apply order. Some transitions depend on settings/resources acquired by a
            // previous one, and this preserves enough completed work to reverse the group.
            for (int i = successful.Count - 1; i >= 0; i--)
            {
                BulkRuntimeChange change = successful[i];
                // Reverse order means changes applied as A, B, C are undone as C, B, A.
                if (!EngineControl.ApplyOne(change.Engine.Id, change.Original).Succeeded)
                {
                    restoreFailed.Add(change.Engine.Id);
                }
            }

            long generation;
            // Settings are read again so the second pass targets what they hold now rather than
            // the snapshot taken before the operation.
            QuarivioSettings current = QuarivioSettings.SnapshotCurrent(out generation);
            var failures = new List<string>();
            foreach (BulkRuntimeChange change in successful)
            {
                bool expected = change.Engine.Get(current);
                // An engine moved from off to on, whose reversal failed while settings still say
                // off, is applied off again and reported only if that apply also fails.
                if (expected != change.Original || restoreFailed.Contains(change.Engine.Id))
                {
                    EngineApplyResult result = EngineControl.ApplyOne(change.Engine.Id, expected);
                    if (!result.Succeeded) { failures.Add(change.Engine.Name + ": " + OneLine(result.Message)); }
                }
            }
            return failures;
        }

        private static string FormatFailureSummary(IList<string> failures)
        {
            // At most six bullet lines are shown; 8 failures give six lines plus a line reading 2
            // more.
            var lines = failures.Take(6).Select(delegate(string failure) { return "- " + OneLine(failure); }).ToList();
            if (failures.Count > 6) { lines.Add("- " + (failures.Count - 6) + " more"); }
            return string.Join("\n", lines);
        }

        private static string OneLine(string value)
        {
            // Flattens a message to one line for dialogs and logs: CR and LF become spaces and the
            // ends are trimmed, and null or blank input gets a fixed fallback so concatenated
            // messages never end empty.
            return string.IsNullOrWhiteSpace(value)
                ? "No runtime detail was provided."
                : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        // =============================================================== theme helpers

        private Brush ThemeBrush(string key)
        {
            try
            {
                // TryFindResource returns the value current at call time, so the brush does not
                // follow later theme changes; a missing key, a non-brush value or an exception
                // falls back to gray.
                Brush b = TryFindResource(key) as Brush;
                if (b != null) { return b; }
            }
            catch { }
            return Brushes.Gray;
        }

        private static string AccentKey(EngineDescriptor engine)
        {
            // Group-to-resource mapping for the icon colour; it ignores case, and null or unknown
            // groups, Core included, use DxAccent.
            switch (((engine != null ? engine.Group : null) ?? string.Empty).ToLowerInvariant())
            {
                case "system": return "DxSuccess";
                case "network": return "DxAccentCyan";
                case "advanced": return "DxAdminPurple";
                default: return "DxAccent";
            }
        }

    }
}
