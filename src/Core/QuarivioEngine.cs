/*
 * Builds every protection component into one process-wide static registry and runs its startup,
 * admission and shutdown. Initialize first verifies the process's own identity, then builds the
 * scanners, the threat-action sink and the real-time route, which it requires, and a long chain of
 * optional engines, each in its own try block. It routes detector events into DefenseGraph as
 * signals and sets IsInitialized only once self trust, the real-time route and the fusion wiring
 * all check out. StartAuthenticatedServices starts the licence, fleet and update services after
 * that admission, and starts the rendezvous listener only with consent. Shutdown detaches the
 * routes and stops or disposes each component under the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Core.Protection;
using Quarivio.Core.Behavioral;
using Quarivio.Core.KernelProtection;
using Quarivio.Core.Privacy;
using Quarivio.Core.Fleet;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// All state is static, so there is one engine per process. Most component properties have
    /// private setters, so only the methods below replace them; HardwareReport is the exception and
    /// can be set from outside.
    /// </summary>
    public static class QuarivioEngine
    {
        /// <summary>
        /// Serializes Initialize, SetPreCreatedUsers, StartAuthenticatedServices and Shutdown, so
        /// startup, service start and teardown never interleave.
        /// </summary>
        private static readonly object _lock = new object();

        // App config/data root.
        public static string AppDataPath { get; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarivio");

        /// <summary>
        /// Set by SetPreCreatedUsers even when the store passed in is null, so Initialize then
        /// leaves Users as given instead of creating its own.
        /// </summary>
        private static bool _usersWereProvided;
        /// <summary>
        /// The RealTimeProtection instance that OnRealTimeThreatDetected is currently subscribed
        /// to. It is compared by reference with RealTime, so if RealTime is replaced the route no
        /// longer counts as wired.
        /// </summary>
        private static RealTimeProtection? _realTimeResponseSource;
        /// <summary>
        /// Volatile because the readiness properties read it without taking _lock.
        /// </summary>
        private static volatile bool _realTimeResponseRouteWired;
        /// <summary>
        /// Guards only _rendezvous, so status reads do not wait on the long Initialize. Shutdown
        /// and StartAuthenticatedServices take it while already holding _lock, so the lock order is
        /// always _lock first, then this one.
        /// </summary>
        private static readonly object _rendezvousLock = new object();
        /// <summary>
        /// The single rendezvous service this class owns. It is null before an explicit start,
        /// after a failed start and after withdrawal.
        /// </summary>
        private static Fleet.RendezvousService? _rendezvous;
        /// <summary>
        /// Set at the end of WireSotaFusion so that repeated calls do not subscribe the handlers
        /// again. Shutdown does not reset it, so the static event subscriptions stay in place
        /// across a later Initialize in the same process.
        /// </summary>
        private static bool _sotaFusionWired;

        /// <summary>
        /// Becomes true only as the last step of a fully verified Initialize and goes back to false
        /// at the end of Shutdown.
        /// </summary>
        public static bool IsInitialized { get; private set; }
        public static DateTime StartedAtUtc { get; private set; }

        /// <summary>
        /// May engine admission proceed without dropping a real-time detection?
        /// The detection sink must exist, the route must be attached to the composed
        /// source, and exact no-update self identity must have been verified.
        /// </summary>
        internal static bool IsRealTimeResponseRouteWired =>
            _realTimeResponseRouteWired &&
            ReferenceEquals(_realTimeResponseSource, RealTime) &&
            ThreatActions != null;

        /// <summary>All required startup protection material verified before trusted admission.</summary>
        internal static bool RequiredStartupTrustAndRoutesReady =>
            SelfTrust.HasVerifiedOwnIdentity &&
            IsRealTimeResponseRouteWired &&
            IsSotaFusionWired;

        /// <summary>Service admission requires both immutable post-initialization and live route facts.</summary>
        internal static bool IsReadyForAuthenticatedAdmission =>
            IsInitialized && RequiredStartupTrustAndRoutesReady;

        // Core Engines
        public static SignatureDatabase Signatures { get; private set; } = null!;
        /// <summary>
        /// Each null! initializer means the property stays null until Initialize assigns it.
        /// Optional engines also stay null when their constructor throws, so code outside
        /// Initialize must null-check them.
        /// </summary>
        public static ScanEngine Scanner { get; private set; } = null!;
        public static HeuristicAnalyzer Heuristics { get; private set; } = null!;
        public static PeAnalyzer Pe { get; private set; } = null!;
        public static EntropyAnalyzer Entropy { get; private set; } = null!;
        public static YaraEngine Yara { get; private set; } = null!;
        public static BayesianClassifier Classifier { get; private set; } = null!;
        /// <summary>
        /// The real-time detection source. Its ThreatDetected event is the route that
        /// WireRequiredRealTimeResponse attaches to ThreatActions.
        /// </summary>
        public static RealTimeProtection RealTime { get; private set; } = null!;
        public static QuarantineManager Quarantine { get; private set; } = null!;
        public static FirewallEngine Firewall { get; private set; } = null!;
        public static ArpScanner Arp { get; private set; } = null!;
        public static LanProtection Lan { get; private set; } = null!;
        public static NetworkMonitor Network { get; private set; } = null!;
        public static DnsSinkhole Dns { get; private set; } = null!;
        public static ProcessMonitor Processes { get; private set; } = null!;
        public static MemoryScanner Memory { get; private set; } = null!;
        public static RootkitDetector Rootkit { get; private set; } = null!;
        public static SystemHardening Hardening { get; private set; } = null!;
        /// <summary>
        /// Becomes null when AllowListManager's constructor throws; ComposeRequiredThreatActions
        /// then rejects the null and Initialize does not complete.
        /// </summary>
        public static AllowListManager AllowList { get; private set; } = null!;
        /// <summary>
        /// The shared response sink. The real-time route, ExecutionGate, UsbMediaScanner, the
        /// ransomware correlator, mitigation, clipboard hijacks and escalations all hand their
        /// threats to this one instance.
        /// </summary>
        public static ThreatActionEngine ThreatActions { get; private set; } = null!;

        // New generational protection engines
        public static ExecutionGate Execution { get; private set; } = null!;
        /// <summary>
        /// Not constructed here; Initialize takes it from Scanner.DeepScanner and fails when that
        /// is null.
        /// </summary>
        public static DeepScanPipeline DeepScan { get; private set; } = null!;
        public static RansomwareHoneypot Honeypot { get; private set; } = null!;
        public static BehaviorProfiler Behavior { get; private set; } = null!;
        public static UsbMediaScanner UsbScanner { get; private set; } = null!;
        public static FilelessAttackDetector FilelessDetector { get; private set; } = null!;
        public static BootSectorGuardian BootGuard { get; private set; } = null!;
        public static LivePatchGuard PatchGuard { get; private set; } = null!;
        public static CryptoRansomCorrelator RansomCorrelator { get; private set; } = null!;
        public static SelfHealingCore SelfHealing { get; private set; } = null!;
        /// <summary>
        /// Receives an engine-init entry right after construction and is passed to
        /// ActiveMitigationOrchestrator, which may therefore receive null if construction failed.
        /// </summary>
        public static MerkleIntegrityLedger Ledger { get; private set; } = null!;
        public static LanPolicySync LanSync { get; private set; } = null!;
        public static NetworkAnomalyStream NetAnomaly { get; private set; } = null!;
        public static SideChannelEstimator SideChannel { get; private set; } = null!;
        public static ThreatTelemetryAggregator Telemetry { get; private set; } = null!;
        public static ActiveMitigationOrchestrator Mitigation { get; private set; } = null!;
        public static ProcessShield Shield { get; private set; } = null!;
        public static WatchdogSentinel Watchdog { get; private set; } = null!;
        /// <summary>
        /// Its Vault becomes TamperVault, so the guard and the engine share one vault instance.
        /// </summary>
        public static InstallDirectoryGuard DirectoryGuard { get; private set; } = null!;
        public static StartupEnforcer StartupEnforcer { get; private set; } = null!;
        /// <summary>
        /// Every other fleet component (discovery, commander, IOC broadcaster, support, mesh and
        /// rendezvous) is built only when this one was created.
        /// </summary>
        public static FleetIdentity FleetIdentity { get; private set; } = null!;
        public static FleetDiscovery FleetDiscovery { get; private set; } = null!;
        public static FleetCommander FleetCommander { get; private set; } = null!;
        public static FleetSupport FleetSupport { get; private set; } = null!;

        /// <summary>
        /// The composed rendezvous service when one has been started, or
        /// <c>null</c> before start or after explicit withdrawal. Never lazily
        /// constructs the public relay listener.
        /// </summary>
        public static Fleet.RendezvousService? ExistingRendezvous
        {
            // Reads under the same lock as start and withdrawal, so a caller never sees an
            // instance that is still half-published.
            get { lock (_rendezvousLock) return _rendezvous; }
        }

        /// <summary>
        /// Compatibility accessor for existing status/listener callers. It no
        /// longer initializes a listening rendezvous service on first access.
        /// </summary>
        public static Fleet.RendezvousService? Rendezvous => ExistingRendezvous;

        /// <summary>
        /// Starts exactly one instance-owned rendezvous only from an explicit
        /// inbound-support consent/login path. Returns <c>null</c> instead of
        /// manufacturing a service when required fleet identity state is unset.
        /// </summary>
        public static Fleet.RendezvousService? GetOrStartRendezvous()
        {
            // Checked before locking: with no fleet identity there is nothing to bind a service
            // to, so the method returns null and creates nothing.
            if (FleetIdentity == null)
            {
                return null;
            }

            lock (_rendezvousLock)
            {
                // An existing instance is reused. If it has stopped it is restarted in place
                // rather than replaced, which keeps exactly one instance.
                if (_rendezvous != null)
                {
                    if (!_rendezvous.IsRunning)
                    {
                        _rendezvous.Start();
                    }
                    return _rendezvous;
                }

                // Declared outside the try so the catch can dispose an instance whose Start threw.
                Fleet.RendezvousService? created = null;
                try
                {
                    created = new Fleet.RendezvousService(FleetIdentity);
                    // Subscribed before Start so the handler is already attached once the service
                    // can receive packets.
                    created.PacketReceived += (_, packet) =>
                    {
                        try
                        {
                            // Packets are forwarded only while this exact instance is the
                            // published one. A withdrawn or replaced service therefore feeds
                            // nothing into FleetSupport, and because _rendezvous is assigned only
                            // after Start returns, packets raised before that point are dropped.
                            if (ReferenceEquals(ExistingRendezvous, created) && FleetSupport != null)
                            {
                                if (packet?.Payload != null)
                                {
                                    FleetSupport.InjectInboundDatagram(packet.Payload, null);
                                }
                            }
                        }
                        catch { /* best-effort event delivery */ }
                    };
                    // Published only after Start succeeds. If Start throws, _rendezvous keeps its
                    // previous value, which is null on this path.
                    created.Start();
                    _rendezvous = created;
                    // Logs "?" in place of a null connection id.
                    try { EventLogger.Instance.Info("Rendezvous", "explicit start complete for support id " + (FleetIdentity?.ConnectionId ?? "?")); }
                    catch { /* logging best-effort */ }
                }
                catch (Exception ex)
                {
                    // Disposes the partly started instance so that no listener is left running
                    // without an owner.
                    try { created?.Dispose(); }
                    catch { /* best-effort cleanup */ }
                    try { EventLogger.Instance.Error("Rendezvous", "start failed: " + ex.Message); }
                    catch { /* logging best-effort */ }
                }

                // Returns the published service, or null when creation or Start failed.
                return _rendezvous;
            }
        }

        /// <summary>
        /// Applies one restored support preference exactly once. Consent opens
        /// the listener; turning it off withdraws and disposes every active
        /// instance-owned relay identity without requiring process restart.
        /// </summary>
        public static void ApplyInboundSupportConsent(bool enabled)
        {
            // Enabling goes through GetOrStartRendezvous, so repeating consent neither creates a
            // second instance nor changes a running one.
            if (enabled)
            {
                GetOrStartRendezvous();
                return;
            }

            Fleet.RendezvousService? retired;
            // The instance is detached under the lock, so concurrent callers at once see null and
            // a later consent builds a fresh service. The slow teardown below runs outside the
            // lock.
            lock (_rendezvousLock)
            {
                retired = _rendezvous;
                _rendezvous = null;
            }

            // Withdrawing when nothing is running does nothing.
            if (retired == null)
            {
                return;
            }

            // Prevent withdrawn attachments from being associated with a support
            // session during the withdrawal.
            try { retired.SetActiveSession(false); }
            catch { /* best-effort session quiesce */ }
            try
            {
                // Withdrawal is not awaited. The continuation runs whether the task completes,
                // faults or is cancelled, and reading task.Exception marks a fault as observed
                // before the instance is disposed.
                retired.WithdrawAndStopAsync(CancellationToken.None).ContinueWith(task =>
                {
                    try { _ = task.Exception; }
                    catch { /* observe internally handled faults */ }
                    try { retired.Dispose(); }
                    catch { /* best-effort cleanup */ }
                }, TaskScheduler.Default);
            }
            catch
            {
                // Used only when WithdrawAndStopAsync throws before returning a task: the service
                // is stopped directly and then disposed.
                try { retired.Stop(); }
                catch { /* best-effort fallback */ }
                try { retired.Dispose(); }
                catch { /* best-effort cleanup */ }
            }
        }
        /// <summary>
        /// Assigned late in Initialize; StartAuthenticatedServices returns false while it is still
        /// null.
        /// </summary>
        public static UpdateService Updates { get; private set; } = null!;
        public static AdminAuthenticator AdminAuth { get; private set; } = null!;
        public static UserCredentialStore Users { get; private set; } = null!;
        public static DeviceRegistry Registry { get; private set; } = null!;
        public static WanIpProbe WanIp { get; private set; } = null!;
        public static FleetFirewallHardener LanGuard { get; private set; } = null!;
        public static Quarivio.Core.NetworkSecurity.ArpWatch ArpWatch { get; private set; } = null!;
        public static Quarivio.Core.NetworkSecurity.BruteForceGuard BruteForce { get; private set; } = null!;
        public static ScheduledScanService AutoScan { get; private set; } = null!;
        /// <summary>
        /// PauseProtection and LinkAnalyzer are created when the type initializes rather than in
        /// Initialize, so they exist before startup and after a failed one.
        /// </summary>
        public static PauseProtectionService PauseProtection { get; private set; } = new PauseProtectionService();
        public static MaliciousLinkAnalyzer LinkAnalyzer { get; private set; } = new MaliciousLinkAnalyzer();
        public static AntiTamperVault TamperVault { get; private set; } = null!;
        public static KeyloggerDetector KeyloggerDetector { get; private set; } = null!;
        public static HidInjectionDetector HidInjectionDetector { get; private set; } = null!;
        public static CookieTheftGuard CookieTheftGuard { get; private set; } = null!;
        public static BrowserHijackDetector BrowserHijackDetector { get; private set; } = null!;
        public static CameraGuard CameraGuard { get; private set; } = null!;
        public static ClipboardGuard ClipboardGuard { get; private set; } = null!;
        public static TrackerBlocker TrackerBlocker { get; private set; } = null!;
        public static CryptoMinerDetector CryptoMinerDetector { get; private set; } = null!;
        public static AmsiClient Amsi { get; private set; } = null!;
        /// <summary>
        /// The only component property with a public setter; nothing in this class assigns it.
        /// </summary>
        public static HardwareAttestationReport? HardwareReport { get; set; }
        public static FleetIocBroadcaster FleetIocs { get; private set; } = null!;
        public static FleetPeerMesh FleetMesh { get; private set; } = null!;
        /// <summary>
        /// Created, replaced and cleared only by ApplyDeceptionResponders, under
        /// _decoyResponderLock.
        /// </summary>
        public static TcpDecoyResponder? DecoyResponder { get; private set; }

        /// <summary>
        /// A lock separate from _lock, so settings saves can reconcile responders without waiting
        /// on engine startup; Shutdown takes it while holding _lock.
        /// </summary>
        private static readonly object _decoyResponderLock = new object();

        /// <summary>
        /// Takes effect on startup only when called before Initialize. Called later, it still
        /// replaces Users directly.
        /// </summary>
        public static void SetPreCreatedUsers(UserCredentialStore store)
        {
            lock (_lock)
            {
                Users = store;
                _usersWereProvided = true;
            }
        }

        /// <summary>
        /// Every required step throws and leaves IsInitialized false, and properties assigned
        /// before the failure keep their instances. A later call after a failure runs the whole
        /// sequence again, while a call after success returns at once.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                // Makes repeat calls after a successful start no-ops.
                if (IsInitialized) return;

                if (!Directory.Exists(AppDataPath))
                {
                    Directory.CreateDirectory(AppDataPath);
                }

                // Self identity is checked before any component is constructed, so a process that
                // fails this check builds nothing.
                SelfTrust.EnsureInitialized();
                if (!SelfTrust.HasVerifiedOwnIdentity)
                {
                    throw new InvalidOperationException(
                        "Required exact self identity is unavailable. " +
                        (SelfTrust.InitializationError ?? "Current-process enrollment did not verify."));
                }

                // Initialize Core Components
                Signatures = new SignatureDatabase();
                // Construction order follows the constructor dependencies: Entropy feeds Pe, both
                // feed Heuristics, and all of them feed Scanner.
                Entropy = new EntropyAnalyzer();
                Pe = new PeAnalyzer(Entropy);
                Heuristics = new HeuristicAnalyzer(Pe, Entropy);
                Yara = new YaraEngine();
                Classifier = new BayesianClassifier();
                Scanner = new ScanEngine(Signatures, Heuristics, Pe, Entropy, Yara, Classifier);
                // DeepScan is required. A scanner composed without its deep-analysis pipeline
                // stops startup here.
                DeepScan = Scanner.DeepScanner
                    ?? throw new InvalidOperationException("The required deep-analysis pipeline was not composed.");
                RealTime = new RealTimeProtection();
                Quarantine = new QuarantineManager();
                Firewall = new FirewallEngine();
                // Rule-loading failures are ignored so the firewall still comes up with whatever
                // it loaded.
                try { Firewall.LoadAppRules(); } catch { }
                try { Firewall.LoadThreatIps(); } catch { }
                // Started without awaiting: existing rules keep loading while the rest of
                // Initialize runs, and failures of that task are not observed here.
                _ = Firewall.LoadExistingRulesAsync();

                Arp = new ArpScanner();
                Lan = new LanProtection();
                Network = new NetworkMonitor();
                Dns = new DnsSinkhole();
                Processes = new ProcessMonitor();
                Memory = new MemoryScanner();
                Rootkit = new RootkitDetector();
                Hardening = new SystemHardening();
                try
                {
                    // A manager whose persistence is unhealthy is still kept, and the problem is
                    // only logged. Only a constructor exception makes AllowList null.
                    AllowList = new AllowListManager();
                    if (!AllowList.PersistenceHealthy)
                    {
                        try { EventLogger.Instance.Error("AllowList", "Protected allowlist state is unavailable; exclusions remain fail-closed: " + (AllowList.LastPersistenceError ?? "unknown storage error")); }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Setting null here makes ComposeRequiredThreatActions throw on the next
                    // required step, so Initialize ends without publishing.
                    AllowList = null!;
                    try { EventLogger.Instance.Error("AllowList", "Protected allowlist initialization failed; exclusions remain disabled: " + ex.GetBaseException().Message); }
                    catch { }
                }
                // Manual scans skip what the user has trusted.
                if (AllowList != null) Scanner.AllowList = AllowList;
                // Required: a missing quarantine or allowlist throws and aborts startup.
                ThreatActions = ComposeRequiredThreatActions(Quarantine, AllowList);
                // Must follow ThreatActions, because the route checks that the response sink
                // exists before subscribing.
                WireRequiredRealTimeResponse();
                // Hooked only after the core engines exist; a failure here does not block startup.
                try { Quarivio.Core.Alerts.AlertHookService.Instance.HookEngines(); } catch { }
                try
                {
                    if (ThreatActions != null)
                    {
                        // The handler reads FleetIocs when the event fires. FleetIocs is assigned
                        // later in Initialize, so actions executed before then, or on hosts
                        // without fleet identity, are not broadcast.
                        ThreatActions.ActionExecuted += (s, resp) =>
                        {
                            try { if (resp?.Threat != null) FleetIocs?.BroadcastLocalDetection(resp.Threat); }
                            catch { /* never let IOC broadcast break the action event */ }
                        };
                    }
                }
                catch { }

                // New generational engines — each non-critical, defensive init.
                try { Execution = new ExecutionGate(Signatures, ThreatActions, AllowList); } catch { }
                // From here on, each engine is built in its own try: a throwing constructor leaves
                // just that property null and startup continues.
                try { Honeypot = new RansomwareHoneypot(); } catch { }
                try { Behavior = new BehaviorProfiler(); } catch { }
                // The USB scanner reuses the main Scanner and sends its findings to the shared
                // ThreatActions.
                try { UsbScanner = new UsbMediaScanner(Scanner, ThreatActions); } catch { }
                try { FilelessDetector = new FilelessAttackDetector(); } catch { }
                try
                {
                    KeyloggerDetector = new KeyloggerDetector(Pe);
                    // The keylogger analyzer is attached to Scanner only when its constructor
                    // succeeded.
                    Scanner.KeyloggerAnalyzer = KeyloggerDetector;
                }
                catch { }
                try { HidInjectionDetector = new HidInjectionDetector(); } catch { }
                try { CookieTheftGuard = new CookieTheftGuard(); } catch { }
                try { BrowserHijackDetector = new BrowserHijackDetector(); } catch { }
                // Wiring runs in the same try as construction, so a guard that fails to construct
                // is never wired.
                try { CameraGuard = new CameraGuard(); WirePrivacyCamera(CameraGuard); } catch { }
                try { ClipboardGuard = new ClipboardGuard(); WirePrivacyClipboard(ClipboardGuard); } catch { }
                try { TrackerBlocker = new TrackerBlocker(); } catch { }
                try { CryptoMinerDetector = new CryptoMinerDetector(); } catch { }
                try { Amsi = new AmsiClient(); } catch { }
                try { BootGuard = new BootSectorGuardian(); } catch { }
                try { PatchGuard = new LivePatchGuard(); } catch { }
                // The ransomware correlator is given the honeypot built above, which may be null
                // if the honeypot's constructor threw, together with ThreatActions.
                try { RansomCorrelator = new CryptoRansomCorrelator(Honeypot!, ThreatActions); } catch { }
                // Not wrapped in a try: a throw here aborts Initialize, and the final readiness
                // check also requires this wiring to have completed.
                WireSotaFusion();
                // Runs after AllowList is settled, because it subscribes to AllowList.EntryAdded
                // when the list exists.
                try { WireExculpation(); } catch { }
                try { SelfHealing = new SelfHealingCore(); } catch { }
                // Appends one init record as soon as the ledger exists.
                try { Ledger = new MerkleIntegrityLedger(); Ledger.Append("engine", "init", "QuarivioEngine initialized"); } catch { }
                try { LanSync = new LanPolicySync(); } catch { }
                // These three are started immediately after construction.
                try { NetAnomaly = new NetworkAnomalyStream(); NetAnomaly.Start(); } catch { }
                try { SideChannel = new SideChannelEstimator(); SideChannel.Start(); } catch { }
                try { Telemetry = new ThreatTelemetryAggregator(); Telemetry.Start(); } catch { }
                try { Mitigation = new ActiveMitigationOrchestrator(ThreatActions, Ledger); } catch { }
                try { Shield = new ProcessShield(); } catch { }
                // Reads RansomCorrelator, Shield, FilelessDetector, Execution and Behavior once,
                // so it must run after all of them are constructed. An engine that failed to
                // construct is simply not wired.
                try { WireClassicFusion(); } catch { }
                try { Watchdog = new WatchdogSentinel(); } catch { }
                try { DirectoryGuard = new InstallDirectoryGuard(); } catch { }
                try { StartupEnforcer = new StartupEnforcer(); } catch { }
                try { FleetIdentity = new FleetIdentity(); } catch { }
                // Each fleet step requires the previous ones: discovery needs identity (and uses
                // Arp), and the commander and IOC broadcaster need both identity and discovery.
                try { if (FleetIdentity != null) FleetDiscovery = new FleetDiscovery(FleetIdentity, Arp); } catch { }
                try { if (FleetIdentity != null && FleetDiscovery != null) FleetCommander = new FleetCommander(FleetIdentity, FleetDiscovery); } catch { }
                try { if (FleetIdentity != null && FleetDiscovery != null) FleetIocs = new FleetIocBroadcaster(FleetIdentity, FleetDiscovery); } catch { }
                try { AdminAuth = new AdminAuthenticator(); } catch { }
                // A store is created only when none was supplied. A store supplied as null stays
                // null because of _usersWereProvided.
                try { if (Users == null && !_usersWereProvided) Users = new UserCredentialStore(); } catch { }
                try { Registry = new DeviceRegistry(); } catch { }
                // Fleet discovery announces the WAN address this probe publishes.
                // WanIp is always left unset here, so every use of it must check for null.
                WanIp = null!;
                // LanGuard starts as soon as it is constructed.
                try { LanGuard = new FleetFirewallHardener(); LanGuard.Start(); } catch { }
                try { ArpWatch = new Quarivio.Core.NetworkSecurity.ArpWatch(); } catch { }
                try { BruteForce = new Quarivio.Core.NetworkSecurity.BruteForceGuard(); } catch { }
                try { AutoScan = new ScheduledScanService(); AutoScan.Start(); } catch { }
                // Keep constructors side-effect free so a disabled or unknown
                // inbound-support choice cannot create a listening identity.
                try { if (FleetIdentity != null && FleetDiscovery != null) FleetSupport = new FleetSupport(FleetIdentity, FleetDiscovery); } catch { }
                // The peer mesh needs FleetSupport, which exists only when both identity and
                // discovery do.
                try { if (FleetSupport != null) FleetMesh = new FleetPeerMesh(FleetIdentity, FleetDiscovery, FleetSupport); } catch { }
                // Removes any *.old.exe left behind by a completed update rename.
                try { UpdateService.SweepStaleOldExe(); Updates = new UpdateService(); } catch { }
                // The engine's vault is the one the install-directory guard enrolls its files in
                // and arms, so its restoration count is the real one.
                try { TamperVault = DirectoryGuard?.Vault ?? new AntiTamperVault(); } catch { }
                // Final gate: self trust, the real-time route and the fusion wiring are checked
                // again before anything is published.
                if (!RequiredStartupTrustAndRoutesReady)
                {
                    throw new InvalidOperationException("Required self-trust, real-time response, or defense-fusion route did not verify.");
                }

                // Set last, so no caller sees an initialized engine whose required routes did not
                // verify.
                IsInitialized = true;
                StartedAtUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Constructs the fixed action sink without retaining a partial engine.
        /// Required quarantine and protected-allowlist authorities must both be
        /// present before public/trusted admission can report readiness.
        /// </summary>
        internal static ThreatActionEngine ComposeRequiredThreatActions(
            QuarantineManager? quarantine,
            AllowListManager? allowList)
        {
            // Every failure, including a throwing ThreatActionEngine constructor, is logged and
            // rethrown as one InvalidOperationException that carries the base message and keeps
            // the original as its inner exception.
            try
            {
                if (quarantine == null)
                {
                    throw new InvalidOperationException("The quarantine store was not composed.");
                }
                if (allowList == null)
                {
                    throw new InvalidOperationException("The protected allowlist store was not composed.");
                }

                ThreatActionEngine actions = new(quarantine, allowList);
                if (actions == null)
                {
                    throw new InvalidOperationException("ThreatActionEngine returned no instance.");
                }
                return actions;
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost cause, so wrapped constructor failures
                // still report their root message.
                string reason = ex.GetBaseException().Message;
                try { EventLogger.Instance.Error("ThreatAction", "Required threat-response composition failed; engine startup remains uninitialized: " + reason); }
                catch { }
                throw new InvalidOperationException("Required threat-response composition failed; protection startup was not published. " + reason, ex);
            }
        }

        /// <summary>
        /// Binds RealTime's detections to ThreatActions exactly once per source instance.
        /// </summary>
        private static void WireRequiredRealTimeResponse()
        {
            if (RealTime == null)
            {
                throw new InvalidOperationException("The real-time detection source was not composed.");
            }
            if (ThreatActions == null)
            {
                throw new InvalidOperationException("The required threat-response sink was not composed.");
            }

            // Returns early when the same source is already wired, so repeated calls never add a
            // second subscription.
            if (ReferenceEquals(_realTimeResponseSource, RealTime) && _realTimeResponseRouteWired)
            {
                return;
            }

            // Any older source is unsubscribed first. A replaced RealTime therefore stops feeding
            // the handler before the new one starts.
            DetachRealTimeResponseRoute();
            // Subscribes before setting the flags, so the route is never reported as wired without
            // a live subscription.
            RealTime.ThreatDetected += OnRealTimeThreatDetected;
            _realTimeResponseSource = RealTime;
            _realTimeResponseRouteWired = true;

            // Re-checks through the same property that admission uses, which also requires
            // ThreatActions to be non-null.
            if (!IsRealTimeResponseRouteWired)
            {
                throw new InvalidOperationException("The real-time detection-to-response route could not be verified.");
            }
        }

        /// <summary>
        /// Safe to call when nothing is wired. It clears the flags before unsubscribing, so
        /// readiness turns false before the handler is removed.
        /// </summary>
        private static void DetachRealTimeResponseRoute()
        {
            RealTimeProtection? previous = _realTimeResponseSource;
            _realTimeResponseSource = null;
            _realTimeResponseRouteWired = false;
            if (previous != null)
            {
                previous.ThreatDetected -= OnRealTimeThreatDetected;
            }
        }

        /// <summary>
        /// Runs on whatever thread raises ThreatDetected. The response is moved onto the thread
        /// pool so that quarantine work never blocks detection.
        /// </summary>
        private static void OnRealTimeThreatDetected(object? sender, ThreatInfo threat)
        {
            if (threat == null)
            {
                return;
            }

            // The sink is captured once, so the queued task uses the same instance even if the
            // property changes later.
            ThreatActionEngine? actions = ThreatActions;
            if (actions == null)
            {
                try { EventLogger.Instance.Error("RealTimeResponse", "A real-time detection was retained without action because the required response sink is unavailable."); }
                catch { }
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // A detection that carries the file identity it was made on goes to the
                    // verified handler; any other detection goes to the general handler with no
                    // cancellation.
                    var verifiedIdentity = threat.DetectedFileIdentity;
                    if (verifiedIdentity != null)
                    {
                        await actions.HandleVerifiedThreatAsync(threat, verifiedIdentity).ConfigureAwait(false);
                    }
                    else
                    {
                        await actions.HandleThreatAsync(threat, CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged by base message and not rethrown, because nothing awaits
                    // this task.
                    try { EventLogger.Instance.Error("RealTimeResponse", "Detection response failed: " + ex.GetBaseException().Message); }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Starts initialized authenticated subsystems only after production admission.
        /// The heartbeat itself must enter a running state before it counts as ready;
        /// create/start failures publish no “started” success and preserve the error.
        /// </summary>
        public static bool StartAuthenticatedServices(out string? error)
        {
            // The licence heartbeat and the update service are required and cause a false return
            // with error set; fleet state, LAN master and rendezvous failures are only logged.
            // Services started before a later failure keep running.
            error = null;
            lock (_lock)
            {
                // The engine must have passed every readiness check and must also have a fleet
                // identity.
                if (!IsReadyForAuthenticatedAdmission || FleetIdentity == null)
                {
                    error = "Required protection routes, exact self identity, or the protected fleet identity are not ready.";
                    return false;
                }
                try
                {
                    // A non-null Instance is taken as a running heartbeat. A new one is created
                    // and started only when none exists, and it counts as ready only if Instance
                    // is set after Start.
                    if (LicenseHeartbeatService.Instance == null)
                    {
                        var service = new LicenseHeartbeatService(TimeSpan.FromMinutes(30), 4);
                        service.Start();
                    }
                    if (LicenseHeartbeatService.Instance == null)
                    {
                        throw new InvalidOperationException("License heartbeat did not enter a running state.");
                    }
                }
                catch (Exception ex)
                {
                    error = "License heartbeat could not start: " + ex.Message;
                    try { EventLogger.Instance.Error("License", error); }
                    catch { }
                    return false;
                }

                // Fleet state is optional: its failure is logged and the other services still
                // start.
                try { FleetStateService.EnsureStarted(); }
                catch (Exception ex)
                {
                    try { EventLogger.Instance.Error("FleetState", "Authenticated service start failed: " + ex.Message); }
                    catch { }
                }
                // The LAN-master election asks the licence server, so it starts with the session.
                try { LanMasterService.EnsureStarted(); }
                catch (Exception ex)
                {
                    try { EventLogger.Instance.Error("LanMaster", "Authenticated service start failed: " + ex.Message); }
                    catch { }
                }

                // Inbound support is an explicit per-operator consent. Opening a
                // UDP listening socket at login by default would make every
                // approved installation remotely reachable without consent.
                if (QuarivioSettings.Current != null && QuarivioSettings.Current.AcceptRemoteSupport)
                {
                    // Runs only when the saved settings record consent to remote support.
                    try { GetOrStartRendezvous(); }
                    catch (Exception ex)
                    {
                        try { EventLogger.Instance.Error("Rendezvous", "Authenticated service start failed: " + ex.Message); }
                        catch { }
                    }
                }

                try
                {
                    // Updates may be null if its construction failed in Initialize; that case
                    // fails admission.
                    if (Updates == null) throw new InvalidOperationException("Update service was not initialized.");
                    Updates.Start();
                }
                catch (Exception ex)
                {
                    error = "Authenticated update service could not start: " + ex.Message;
                    try { EventLogger.Instance.Error("Update", error); }
                    catch { }
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// True only after WireSotaFusion finished every subscription; it is part of the startup
        /// readiness check.
        /// </summary>
        internal static bool IsSotaFusionWired => _sotaFusionWired;

        /// <summary>
        /// Routes each advanced defensive engine's detections into DefenseGraph as
        /// evidential signals instead of letting every engine auto-quarantine alone
        /// (no second, competing response path). Idempotent.
        ///
        /// Graduated containment is ADVISORY-ONLY while its settings toggle stays off:
        /// OnDefenseGraphEscalated just logs. Never hardcodes a response.
        /// </summary>
        internal static void WireSotaFusion()
        {
            // Repeated calls return here, so no handler is subscribed twice.
            if (_sotaFusionWired) return;
            // Provenance alerts are keyed by file path with pid 0. A supply-chain substitution
            // becomes a High signal that records both hashes; any other provenance alert becomes a
            // Medium signal.
            Quarivio.Core.Protection.FileProvenance.AlertRaised += (s, a) =>
            {
                try
                {
                    if (a == null) return;
                    bool supplyChain = a.Kind == Quarivio.Core.Protection.ProvenanceAlertKind.SupplyChainSubstitution;
                    DefenseGraph.AddSignal(a.FilePath, 0, a.ObservedHash, null, new DefenseSignal
                    {
                        Kind = supplyChain ? "SupplyChainSubstitution" : "FilelessDrop",
                        Detector = "FileProvenance",
                        Detail = supplyChain ? $"expected {a.ExpectedHash} observed {a.ObservedHash}" : $"no provenance chain for {a.FilePath}",
                        Severity = supplyChain ? Quarivio.Models.ThreatSeverity.High : Quarivio.Models.ThreatSeverity.Medium,
                        MitreTechniqueId = supplyChain ? "T1195.002" : "T1105",
                    });
                }
                catch { /* best-effort wiring; never propagate up to exit the process */ }
            };
            // Graph anomalies are keyed by source process, and the destination host goes into the
            // host argument.
            Quarivio.Core.Protection.NetworkGraphAnomaly.AnomalyDetected += (s, a) =>
            {
                try
                {
                    // Normal results, such as those of the baselining phase, are not evidence and are dropped.
                    if (a == null || a.Verdict == Quarivio.Core.Protection.GraphAnomalyVerdict.Normal) return;
                    // Lateral-movement verdicts become High signals; any other non-normal verdict
                    // is filed as a Low unknown-external-edge signal.
                    bool lateral = a.Verdict == Quarivio.Core.Protection.GraphAnomalyVerdict.LateralMovementSuspected;
                    DefenseGraph.AddSignal(a.SourceProcess, 0, null, a.DestinationHost, new DefenseSignal
                    {
                        Kind = lateral ? "LateralMovement" : "UnknownExternalEdge",
                        Detector = "NetworkGraphAnomaly",
                        Detail = $"{a.SourceProcess} -> {a.DestinationHost}:{a.DestinationPort}",
                        Severity = lateral ? Quarivio.Models.ThreatSeverity.High : Quarivio.Models.ThreatSeverity.Low,
                        MitreTechniqueId = lateral ? "T1021" : "T1071",
                    });
                }
                catch { /* best-effort wiring; never propagate up to exit the process */ }
            };
            // Decoy hits are always Critical. The subject is the source process, or the source
            // host when no process name is known, and the pid is cast to int.
            Quarivio.Core.Protection.DistributedDeception.DecoyTriggered += (s, t) =>
            {
                try
                {
                    if (t == null) return;
                    DefenseGraph.AddSignal(string.IsNullOrEmpty(t.SourceProcess) ? t.SourceHost : t.SourceProcess, (int)t.SourcePid, null, t.SourceHost, new DefenseSignal
                    {
                        Kind = "DecoyHit",
                        Detector = "DistributedDeception",
                        Detail = $"decoy {t.DecoyId} touched from {t.SourceHost}",
                        Severity = Quarivio.Models.ThreatSeverity.Critical,
                        MitreTechniqueId = "T1046",
                    });
                }
                catch { /* best-effort wiring; never propagate up to exit the process */ }
            };
            // Every signal for one context lands on a single synthetic subject, "llm:" plus the
            // context, so repeated hits build up evidence on that one node.
            Quarivio.Core.Protection.LlmAdversary.SignalRaised += (s, sig) =>
            {
                try
                {
                    if (sig == null) return;
                    // Deliberately the LOW defender band: "this reads like
                    // LLM/phishing text" is a weak indicator.
                    DefenseGraph.AddSignal("llm:" + sig.Context.ToString(), 0, null, null, new DefenseSignal
                    {
                        Kind = "LlmAuthored",
                        Detector = "LlmAdversary",
                        Detail = $"{sig.Context} score {sig.Score:0.###}",
                        Severity = Quarivio.Models.ThreatSeverity.Low,
                        MitreTechniqueId = "T1566",
                    });
                }
                catch { /* best-effort wiring; never propagate up to exit the process */ }
            };
            // Allow verdicts are dropped. Block becomes a High signal, and any other verdict
            // becomes a Medium grey signal keyed by path and SHA-256.
            Quarivio.Core.Protection.ZeroTrustExecution.VerdictReported += (s, v) =>
            {
                try
                {
                    if (v == null || v.Verdict == Quarivio.Core.Protection.ZeroTrustExecution.Verdict.Allow) return;
                    bool block = v.Verdict == Quarivio.Core.Protection.ZeroTrustExecution.Verdict.Block;
                    DefenseGraph.AddSignal(v.Path, 0, v.Sha256, null, new DefenseSignal
                    {
                        Kind = block ? "ZeroTrustBlock" : "ZeroTrustGrey",
                        Detector = "ZeroTrustExecution",
                        Detail = $"{v.Reason} score {v.Score:0.###}",
                        Severity = block ? Quarivio.Models.ThreatSeverity.High : Quarivio.Models.ThreatSeverity.Medium,
                        MitreTechniqueId = "T1204",
                    });
                }
                catch { /* best-effort wiring; never propagate up to exit the process */ }
            };
            // Peer incidents are filed under "host:" plus the originating device id, with no pid,
            // hash or destination.
            Quarivio.Core.Protection.PredictivePropagation.Propagated += (s, p) =>
            {
                try
                {
                    if (p == null) return;
                    DefenseGraph.AddSignal("host:" + p.OriginDeviceId, 0, null, null, new DefenseSignal
                    {
                        Kind = "PeerIncident",
                        Detector = "PredictivePropagation",
                        Detail = $"peer incident similarity {p.Similarity:0.###}",
                        Severity = Quarivio.Models.ThreatSeverity.Medium,
                        MitreTechniqueId = "TA0008",
                    });
                }
                catch { /* best-effort wiring; never propagate up to exit the process */ }
            };
            // Escalations from the fused graph come back through OnDefenseGraphEscalated, which
            // decides whether any action is taken.
            DefenseGraph.Escalated += OnDefenseGraphEscalated;
            // Set only after every subscription above succeeded, so IsSotaFusionWired means the
            // wiring is complete.
            _sotaFusionWired = true;
        }

        /// <summary>
        /// When set, an escalation that passes the containment gate is handed to this delegate
        /// instead of ThreatActions, together with the computed cap.
        /// </summary>
        internal static Action<Quarivio.Models.ThreatInfo, Quarivio.Core.ThreatResponseAction?>? DefenseGraphRemediationInvokerForTests;

        /// <summary>
        /// Turns a DefenseGraph escalation into a ThreatInfo and acts on it only when graduated
        /// containment is switched on.
        /// </summary>
        internal static void OnDefenseGraphEscalated(object? sender, DefenseEscalation esc)
        {
            try
            {
                if (esc == null) return;
                // The threat name lists the distinct signal kinds. The posterior is shown as a
                // percentage with one decimal place, so a posterior of 0.873 reads 87.3%.
                var threat = new Quarivio.Models.ThreatInfo
                {
                    ThreatName = "Multi-signal escalation: " + string.Join(", ", esc.DistinctKinds ?? Array.Empty<string>()),
                    Severity = esc.Severity,
                    Type = Quarivio.Models.ThreatType.Generic,
                    Hash = esc.Node?.Hash ?? string.Empty,
                    FilePath = esc.Node?.Subject ?? string.Empty,
                    Description = $"DefenseGraph fused {esc.DistinctKinds?.Count ?? 0} distinct detection signals on this subject (posterior {esc.Posterior * 100:0.#}%). Expected-cost policy recommendation: {esc.RecommendedAction}.",
                    DetectedAt = DateTime.UtcNow,
                    Detector = "DefenseGraph",
                };

                // Every escalation threat gets the same tactic tag before the containment
                // decision.
                Quarivio.Core.ThreatIntel.MitreTagger.Tag(threat, "TA0005");

                bool graduatedContainmentEnabled = false;
                // Unreadable settings leave containment off, so the escalation only gets logged.
                try { graduatedContainmentEnabled = QuarivioSettings.Current.GraduatedContainmentEnabled; }
                catch { /* default false (advisory) if settings unavailable */ }

                // With containment off, the escalation is logged and nothing acts on the subject.
                if (!graduatedContainmentEnabled)
                {
                    try { EventLogger.Instance.Warning("DefenseGraph", "Observe-only escalation retained for review; graduated containment is off"); }
                    catch { /* logging best-effort */ }
                    return;
                }

                // The recommended action is turned into a cap on how far the response may go, and
                // that cap is passed with the threat.
                var remediationCap = DecisionPolicy.ContainmentCap(esc.RecommendedAction);
                var injectedInvoker = DefenseGraphRemediationInvokerForTests;
                if (injectedInvoker != null)
                {
                    injectedInvoker(threat, remediationCap);
                    return;
                }

                var actions = ThreatActions;
                if (actions != null)
                {
                    // The response runs without being awaited, so this event handler returns
                    // immediately.
                    _ = actions.HandleThreatAsync(threat, remediationCap, CancellationToken.None);
                }
            }
            catch { /* best-effort wiring; never propagate up to exit the process */ }
        }

        /// <summary>
        /// Manage the decoy responder at startup and after a persisted deception
        /// settings save. The effective gate combines the deception setting with
        /// the responder opt-in. Safe to call repeatedly: no-op while no change
        /// is pending.
        ///
        /// <c>deceptionEnabledOverride</c> supplies the deception gate without
        /// reloading settings. Null = read the persisted configuration.
        /// </summary>
        public static void ApplyDeceptionResponders(bool? deceptionEnabledOverride = null)
        {
            // Reconciles the responder with the current settings. Starting, stopping and the
            // no-change case all happen under one lock, so concurrent saves cannot start two
            // responders.
            lock (_decoyResponderLock)
            {
                bool wantEnabled = false;
                try
                {
                    // The override replaces only the deception setting; the responder opt-in is
                    // still read. An override of false short-circuits, so settings are not read at
                    // all, which is how Shutdown forces the responder off.
                    wantEnabled = (deceptionEnabledOverride ?? QuarivioSettings.Current.DistributedDeceptionEnabled)
                                  && QuarivioSettings.Current.DeceptionRespondersEnabled;
                }
                catch { /* settings unreadable: stay disabled */ }

                // When disabled, any running responder is disposed and cleared; when none is
                // running, nothing happens.
                if (!wantEnabled)
                {
                    if (DecoyResponder != null)
                    {
                        try { DecoyResponder.Dispose(); }
                        catch { /* best-effort cleanup */ }
                        DecoyResponder = null;
                        try { EventLogger.Instance.Info("Decoy", "responder stopped (setting off)"); }
                        catch { /* logging best-effort */ }
                    }
                    return;
                }

                // Already running with the right gate: nothing to do.
                if (DecoyResponder != null) return;

                // Takes a copy of the active decoys, so later changes to that collection do not
                // affect what this responder serves.
                var decoys = new System.Collections.Generic.List<Quarivio.Core.Protection.Decoy>(
                    Quarivio.Core.Protection.DistributedDeception.ActiveDecoys);
                // With no active decoys no responder is created, and a later call with decoys
                // present will start one.
                if (decoys.Count == 0) return;

                var responder = new TcpDecoyResponder();
                // Connect-only probes become Medium DecoyProbe signals under "host:" plus the
                // source host.
                responder.ProbeObserved += (s, touch) =>
                {
                    try
                    {
                        if (touch == null) return;
                        DefenseGraph.AddSignal("host:" + touch.SourceHost, 0, null, touch.SourceHost, new DefenseSignal
                        {
                            Kind = "DecoyProbe",
                            Detector = "DecoyResponder",
                            Detail = $"connect-only touch of decoy port {touch.Port} ({touch.DecoyId})",
                            Severity = Quarivio.Models.ThreatSeverity.Medium,
                            MitreTechniqueId = "T1046",
                        });
                    }
                    catch { /* best-effort wiring; never propagate up to exit the process */ }
                };
                // A full hit goes through DistributedDeception.OnDecoyHit with no process name or
                // pid, and passes FleetMesh as read when the event fires.
                responder.HitObserved += (s, touch) =>
                {
                    try
                    {
                        if (touch == null) return;
                        Quarivio.Core.Protection.DistributedDeception.OnDecoyHit(
                            touch.DecoyId, string.Empty, 0u, touch.SourceHost, commandLine: null, FleetMesh);
                    }
                    catch { /* best-effort wiring; never propagate up to exit the process */ }
                };
                // Started before publishing. If Start throws, DecoyResponder stays null and the
                // exception reaches the caller.
                responder.Start(decoys);
                DecoyResponder = responder;
            }
        }

        /// <summary>
        /// Routes CryptoRansomCorrelator, ProcessShield, FilelessAttackDetector,
        /// ExecutionGate and BehaviorProfiler detections into DefenseGraph.
        /// </summary>
        private static void WireClassicFusion()
        {
            // Each engine is read once. An engine that is null now, for example because its
            // constructor threw, is never wired, even if it is assigned later.
            var ransom = RansomCorrelator;
            if (ransom != null)
            {
                ransom.RansomwareSuspected += (s, r) =>
                {
                    try
                    {
                        if (r == null) return;
                        // Keyed by the process path when there is one, otherwise by the process
                        // name, with the reported pid; the detail shows how many decoys were
                        // tampered and the confidence.
                        DefenseGraph.AddSignal(!string.IsNullOrEmpty(r.ProcessPath) ? r.ProcessPath : r.ProcessName, r.Pid, null, null, new DefenseSignal
                        {
                            Kind = "RansomBehavior",
                            Detector = "CryptoRansomCorrelator",
                            Detail = $"{r.TamperCount} decoys tampered, confidence {r.Confidence:0.###}",
                            Severity = Quarivio.Models.ThreatSeverity.Critical,
                            MitreTechniqueId = "T1486",
                        });
                    }
                    catch { /* best-effort wiring; never propagate up to exit the process */ }
                };
            }

            var shield = Shield;
            if (shield != null)
            {
                shield.TamperDetected += (s, t) =>
                {
                    try
                    {
                        if (t == null) return;
                        // Self-tamper attempts are Critical and keyed by the source process; the
                        // detail notes when the attempt was already mitigated.
                        DefenseGraph.AddSignal(t.SourceProcessName, t.SourcePid, null, null, new DefenseSignal
                        {
                            Kind = "SelfTamper",
                            Detector = "ProcessShield",
                            Detail = $"{t.Kind}: {t.Reason}{(t.Mitigated ? " (mitigated)" : "")}",
                            Severity = Quarivio.Models.ThreatSeverity.Critical,
                            MitreTechniqueId = "T1562.001",
                        });
                    }
                    catch { /* best-effort wiring; never propagate up to exit the process */ }
                };
            }

            var fileless = FilelessDetector;
            if (fileless != null)
            {
                fileless.DetectionMade += (s, e) =>
                {
                    try
                    {
                        if (e == null) return;
                        // Unlike the other detectors here, fileless detections keep the severity
                        // the detector itself reported.
                        DefenseGraph.AddSignal(e.ProcessName, e.Pid, null, null, new DefenseSignal
                        {
                            Kind = "FilelessAttack",
                            Detector = "FilelessAttackDetector",
                            Detail = $"{e.Pattern}: {e.Evidence}",
                            Severity = e.Severity,
                            MitreTechniqueId = "T1059",
                        });
                    }
                    catch { /* best-effort wiring; never propagate up to exit the process */ }
                };
            }

            var execution = Execution;
            if (execution != null)
            {
                execution.ExecutionBlocked += (s, e) =>
                {
                    try
                    {
                        if (e == null) return;
                        // Blocked executions carry the file hash, so they join any other evidence
                        // filed under the same hash.
                        DefenseGraph.AddSignal(e.ProcessPath, e.Pid, e.Hash, null, new DefenseSignal
                        {
                            Kind = "ExecutionBlocked",
                            Detector = "ExecutionGate",
                            Detail = e.Threat != null ? e.Threat.ThreatName : "execution refused",
                            Severity = Quarivio.Models.ThreatSeverity.High,
                            MitreTechniqueId = "T1204",
                        });
                    }
                    catch { /* best-effort wiring; never propagate up to exit the process */ }
                };
            }

            var behavior = Behavior;
            if (behavior != null)
            {
                behavior.AnomalyDetected += (s, a) =>
                {
                    try
                    {
                        if (a == null) return;
                        // Behaviour anomalies are the weakest signal here: Low severity and no
                        // technique id, with the metric and z-score in the detail.
                        DefenseGraph.AddSignal(a.ProcessName, a.Pid, null, null, new DefenseSignal
                        {
                            Kind = "BehaviorAnomaly",
                            Detector = "BehaviorProfiler",
                            Detail = $"{a.Metric} z={a.ZScore:0.##}",
                            Severity = Quarivio.Models.ThreatSeverity.Low,
                        });
                    }
                    catch { /* best-effort wiring; never propagate up to exit the process */ }
                };
            }
        }

        /// <summary>
        /// Wires exculpatory evidence into DefenseGraph: persisted verdict
        /// calibration, a probe that collects exculpatory signals for a node, and
        /// exoneration of subjects newly added to the allowlist.
        /// </summary>
        private static void WireExculpation()
        {
            // Make recorded verdict calibration durable across restarts.
            try
            {
                // Turns on persistence before loading, so recorded calibration survives restarts.
                Quarivio.Core.Reliability.VerdictCalibration.PersistenceEnabled = true;
                Quarivio.Core.Reliability.VerdictCalibration.Load();
            }
            catch { /* best-effort */ }

            // DefenseGraph asks this probe for exonerating evidence on a node. The probe builds it
            // through EngineBreaker.Run under the name "Fusion.ExculpationProbe", also passing a
            // fresh empty signal list.
            DefenseGraph.ExculpationProbe = node => Quarivio.Core.Reliability.EngineBreaker.Run("Fusion.ExculpationProbe",
                () => BuildExculpationEvidence(node), new List<DefenseSignal>());

            try
            {
                if (AllowList != null)
                {
                    // Only active entries exonerate. Hash entries clear subjects by hash,
                    // file-path entries clear them by path, and any other match type is ignored.
                    AllowList.EntryAdded += (s, entry) =>
                    {
                        try
                        {
                            if (entry == null || !entry.IsActive) return;
                            if (entry.MatchType == AllowMatchType.Hash)
                            {
                                DefenseGraph.OnSubjectExonerated(null, entry.MatchValue);
                            }
                            else if (entry.MatchType == AllowMatchType.FilePath)
                            {
                                DefenseGraph.OnSubjectExonerated(entry.MatchValue, null);
                            }
                        }
                        catch { /* best-effort wiring; never propagate up to exit the process */ }
                    };
                }
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Gathers Low-severity exculpatory signals for a node. Each check runs on its own and is
        /// skipped if it throws, so one failing lookup never drops the others.
        /// </summary>
        private static List<DefenseSignal> BuildExculpationEvidence(DefenseNode node)
        {
            var found = new List<DefenseSignal>();
            if (node == null) return found;

            // A supply-chain signal on the node suppresses trust-based exculpation.
            bool substantiveSignal = false;
            try
            {
                // A supply-chain signal on the node (kind "SupplyChain" or
                // "SupplyChainSubstitution", compared case-insensitively) blocks the signature and
                // fleet-trust exculpations further down.
                foreach (var s in node.Signals)
                {
                    string k = s?.Kind ?? "";
                    if (k.Equals("SupplyChain", StringComparison.OrdinalIgnoreCase)
                        || k.Equals("SupplyChainSubstitution", StringComparison.OrdinalIgnoreCase))
                    {
                        substantiveSignal = true;
                        break;
                    }
                }
            }
            catch { /* best-effort */ }

            var subject = node.Subject;
            bool isPath = false;
            // A subject counts as a file path only if it contains a backslash and the file exists.
            // Synthetic subjects such as "host:..." or "llm:..." therefore never reach the file
            // checks.
            try { isPath = !string.IsNullOrEmpty(subject) && subject.IndexOf('\\') >= 0 && File.Exists(subject); }
            catch { /* best-effort */ }

            try
            {
                if (AllowList != null)
                {
                    // The path is passed only for real files; the hash is always passed, so a hash
                    // entry can still match a synthetic subject.
                    if (AllowList.IsAllowed(isPath ? subject : null, node.Hash, null))
                    {
                        Add("Exculpate.OperatorAllowListed", "allowlist match");
                    }
                }
            }
            catch { /* best-effort */ }

            if (isPath)
            {
                try
                {
                    // Either safelist test alone is enough to add the system-safelisted signal.
                    if (SystemSafelist.IsProtectedPath(subject)
                        || SystemSafelist.ShouldProtectFromQuarantine(subject))
                    {
                        Add("Exculpate.SystemSafelisted", "protected system path");
                    }
                }
                catch { /* best-effort */ }

                try
                {
                    string publisher;
                    // Trusted-signature exculpation is skipped when a supply-chain signal is
                    // present.
                    if (!substantiveSignal && SystemSafelist.IsSignedByTrustedPublisher(subject, out publisher))
                    {
                        Add("Exculpate.TrustedSignature", "signed by " + publisher);
                    }
                }
                catch { /* best-effort */ }

                try
                {
                    // Developer-tool lineage is not suppressed by a supply-chain signal, unlike
                    // signature and fleet trust.
                    if (SystemSafelist.IsKnownDeveloperTool(subject))
                    {
                        Add("Exculpate.KnownDevTool", "known developer tool lineage");
                    }
                }
                catch { /* best-effort */ }
            }

            try
            {
                // Fleet hash trust counts only when the node has a hash and carries no
                // supply-chain signal.
                if (!substantiveSignal && !string.IsNullOrEmpty(node.Hash)
                    && Quarivio.Core.Protection.ZeroTrustExecution.IsTrustedHash(node.Hash))
                {
                    Add("Exculpate.FleetTrusted", "hash trusted across fleet");
                }
            }
            catch { /* best-effort */ }

            return found;

            // Each exculpation signal uses its kind as the detector name and is always Low
            // severity.
            void Add(string kind, string detail)
            {
                found.Add(new DefenseSignal
                {
                    Kind = kind,
                    Detector = kind,
                    Detail = detail,
                    Severity = Quarivio.Models.ThreatSeverity.Low,
                });
            }
        }

        /// <summary>
        /// Logs camera-capability observations only; nothing here raises a threat or a DefenseGraph
        /// signal.
        /// </summary>
        private static void WirePrivacyCamera(CameraGuard guard)
        {
            if (guard == null) return;
            // One limiter per wired guard, captured by the handler, so the rate limit applies
            // across all of this guard's events.
            var logLimiter = new CameraTelemetryLogLimiter();
            guard.CameraAccessed += (sender, ev) =>
            {
                try
                {
                    // Events whose process name and id fail the guard's identity check are dropped
                    // before any rate accounting.
                    if (ev == null || !CameraGuard.IsValidObservedIdentity(ev.ProcessName, ev.ProcessId))
                        return;
                    // When the limiter refuses, the event is dropped. An allowed event receives
                    // the count of events suppressed before it, and that count is appended to its
                    // log line.
                    if (!logLimiter.TryReserve(DateTime.UtcNow, out int suppressedContext))
                        return;
                    // Blank fields get neutral defaults, and underscores in the evidence kind
                    // become spaces, so "a_b" is logged as "a b".
                    string deviceType = string.IsNullOrEmpty(ev.DeviceType) ? "capture device" : ev.DeviceType;
                    string evidenceKind = string.IsNullOrEmpty(ev.EvidenceKind)
                        ? "weak observation"
                        : ev.EvidenceKind.Replace('_', ' ');
                    string trust = ev.IsWhitelisted ? "known application" : "unclassified application";
                    try
                    {
                        string suffix = suppressedContext > 0
                            ? "; suppressed " + suppressedContext +
                              " additional observations in the preceding rolling minute"
                            : string.Empty;
                        EventLogger.Instance.Info(
                            "CameraGuard",
                            "Possible " + deviceType + " capability use observed for " + trust + " " +
                            ev.ProcessName + " (pid " + ev.ProcessId + ", evidence: " +
                            evidenceKind + ")" + suffix);
                    }
                    catch { /* logging best-effort */ }
                }
                catch { /* best-effort wiring; never propagate up to exit the process */ }
            };
        }

        /// <summary>
        /// Clipboard hijacks raise a High threat, add a DefenseGraph signal and log a warning;
        /// sensitive-data events are only logged.
        /// </summary>
        private static void WirePrivacyClipboard(ClipboardGuard guard)
        {
            if (guard == null) return;
            guard.ClipboardHijackDetected += (sender, ev) =>
            {
                try
                {
                    if (ev == null) return;
                    // A hijack with no suspected type is reported as a cryptocurrency address.
                    string suspected = string.IsNullOrEmpty(ev.SuspectedType) ? "cryptocurrency address" : ev.SuspectedType;
                    // The threat's path is "clipboard", so no file-based action on it points at a
                    // real file.
                    var threat = new ThreatInfo
                    {
                        FilePath = "clipboard",
                        ThreatName = "Clipboard hijack: " + suspected + " swapped",
                        Severity = ThreatSeverity.High,
                        Type = ThreatType.Trojan,
                        Description = "A background process silently replaced a copied " + suspected +
                            " (" + ev.OriginalContent + " -> " + ev.ReplacedContent +
                            "). This is classic crypto-clipper malware behavior.",
                        DetectedAt = DateTime.UtcNow,
                        Detector = nameof(ClipboardGuard),
                    };
                    Quarivio.Core.ThreatIntel.MitreTagger.Tag(threat, "T1115");

                    try
                    {
                        // Uses the synthetic "clipboard" subject, so repeated hijacks build up on
                        // one node.
                        DefenseGraph.AddSignal(
                            "clipboard", 0, null, null,
                            new Quarivio.Core.DefenseSignal
                            {
                                Kind = "ClipboardHijack",
                                Detector = nameof(ClipboardGuard),
                                Detail = suspected,
                                Severity = threat.Severity,
                                MitreTechniqueId = "T1115",
                            });
                    }
                    catch { /* best-effort wiring */ }

                    try { EventLogger.Instance.Warning("ClipboardGuard", "Clipboard hijack detected (" + suspected + ")"); }
                    catch { /* logging best-effort */ }
                    // Handled without awaiting, and skipped when ThreatActions is null.
                    try { ThreatActions?.HandleThreatAsync(threat, CancellationToken.None); }
                    catch { /* best-effort wiring; never propagate up to exit the process */ }
                }
                catch { /* best-effort wiring; never propagate up to exit the process */ }
            };
            guard.SensitiveDataDetected += (sender, ev) =>
            {
                // Visibility only — copying your own API key onward is normal. The
                // hijack event above is the actionable one.
                try { if (ev != null) EventLogger.Instance.Info("ClipboardGuard", "Sensitive data in clipboard: " + ev.DataType + " (" + ev.MaskedValue + ")"); }
                catch { /* logging best-effort */ }
            };
        }

        /// <summary>
        /// Partial startups get torn down too: the network-facing pieces stop even when Initialize
        /// never completed.
        /// </summary>
        public static void Shutdown()
        {
            // Clear the authenticated session first, independent of shutdown outcome.
            try { FleetManagementAuthorization.Current.ClearAuthenticatedSession(); }
            catch { /* close-path best effort */ }

            // The session is cleared before this lock is taken, so the clear does not wait for a
            // long Initialize.
            lock (_lock)
            {
                // Forcing the deception gate to false stops and disposes any decoy responder
                // without reading settings.
                try { ApplyDeceptionResponders(deceptionEnabledOverride: false); }
                catch { /* best-effort cleanup */ }
                try { DistributedDeception.ReconcileRuntime(false, LogOnlyDecoyAdvertiser.Instance); }
                catch { /* best-effort cleanup */ }
                try { NetworkGraphAnomaly.ReconcileRuntime(false); }
                catch { /* best-effort cleanup */ }
                try { Network?.Stop(); } catch { }
                try { Firewall?.StopConnectionMonitor(); if (Firewall != null) Firewall.IsEnabled = false; } catch { }
                try { BruteForce?.Dispose(); } catch { }
                try { ArpWatch?.Stop(); } catch { }
                // The real-time route is detached before the initialized-only teardown, so no
                // detection is forwarded to the response sink during shutdown.
                try { DetachRealTimeResponseRoute(); } catch { }

                // Everything below runs only after a successful Initialize.
                if (!IsInitialized) return;

                try { Alerts.AlertHookService.Instance.UnhookEngines(); } catch { }
                try { RealTime?.Stop(); } catch { }
                try { Lan?.Stop(); } catch { }
                try { Dns?.Stop(); } catch { }

                // New engines — best-effort teardown.
                try { Execution?.Dispose(); } catch { }
                try { Honeypot?.Dispose(); } catch { }
                try { Behavior?.Dispose(); } catch { }
                try { UsbScanner?.Dispose(); } catch { }
                try { FilelessDetector?.Dispose(); } catch { }
                try { BootGuard?.Dispose(); } catch { }
                try { PatchGuard?.Dispose(); } catch { }
                try { RansomCorrelator?.Dispose(); } catch { }
                try { SelfHealing?.Dispose(); } catch { }
                try { LanSync?.Dispose(); } catch { }
                try { NetAnomaly?.Dispose(); } catch { }
                try { SideChannel?.Dispose(); } catch { }
                try { Telemetry?.Dispose(); } catch { }
                try { Shield?.Dispose(); } catch { }
                try { Watchdog?.Dispose(); } catch { }
                try { DirectoryGuard?.Dispose(); } catch { }
                try { StartupEnforcer?.Dispose(); } catch { }
                try { FleetDiscovery?.Dispose(); } catch { }
                try { FleetCommander?.Dispose(); } catch { }
                try { FleetSupport?.Dispose(); } catch { }
                try { FleetIdentity?.Dispose(); } catch { }
                try { TamperVault?.Dispose(); } catch { }
                try { Updates?.Dispose(); } catch { }
                try { AutoScan?.Dispose(); } catch { }
                try { WanIp?.Dispose(); } catch { }
                try { LanGuard?.Dispose(); } catch { }
                try { LicenseHeartbeatService.Instance?.Stop(); } catch { }
                try { HidInjectionDetector?.Dispose(); } catch { }
                try { CookieTheftGuard?.Dispose(); } catch { }
                try { BrowserHijackDetector?.Dispose(); } catch { }
                try { CameraGuard?.Stop(); } catch { }
                try
                {
                    var cb = ClipboardGuard;
                    if (cb != null)
                    {
                        // ClipboardGuard is stopped on the WPF dispatcher thread when Shutdown
                        // runs on another thread, and directly otherwise or when there is no
                        // application dispatcher.
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        if (dispatcher != null && !dispatcher.CheckAccess())
                            dispatcher.Invoke(cb.Stop);
                        else
                            cb.Stop();
                    }
                }
                catch { }
                try { CryptoMinerDetector?.Dispose(); } catch { }
                try { Amsi?.Dispose(); } catch { }
                try { FleetIocs?.Dispose(); } catch { }
                try { FleetStateService.Instance?.Stop(); } catch { }
                try { LanMasterService.Instance?.Stop(); } catch { }
                try
                {
                    // The rendezvous service is detached under its lock, then withdrawn
                    // synchronously for at most two seconds. If that throws or is cancelled it is
                    // stopped directly, and it is disposed in either case.
                    Fleet.RendezvousService? retired;
                    lock (_rendezvousLock)
                    {
                        retired = _rendezvous;
                        _rendezvous = null;
                    }
                    if (retired != null)
                    {
                        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                        try { retired.WithdrawAndStopAsync(cts.Token).GetAwaiter().GetResult(); }
                        catch
                        {
                            try { retired.Stop(); }
                            catch { /* best-effort fallback */ }
                        }
                        retired.Dispose();
                    }
                }
                catch { /* best-effort cleanup */ }
                // Only the flag is reset. The properties keep their now-stopped instances until a
                // later Initialize replaces them, and optional engines whose constructors fail
                // again keep the old ones.
                IsInitialized = false;
            }
        }
    }
}
