/*
 * Turns settings flags into start and stop transitions for each protection engine and reports each
 * outcome as an EngineApplyResult. A settings field name is mapped to an engine id. ApplyOne then
 * runs ApplyOneCore inside ProtectionTransitionCoordinator.Run. There, a plan check, the
 * engine-specific start or stop, VerifyImmediateRuntimeState and a ProtectionHealth capture must
 * all pass before success is returned. Any exception during a transition triggers
 * TryForceStoppedAfterFailedTransition, which tries to leave the engine stopped rather than half
 * running. ReconcileAll walks AllIds in order and reads each desired state with IsEnabled, while
 * Clipboard, Tracker and DNS transitions go through their own helpers.
 */
using System;
using System.Collections.Generic;
using Quarivio.Core.Behavioral;
using Quarivio.Core.KernelProtection;
using Quarivio.Core.Logging;
using Quarivio.Core.NetworkSecurity;
using Quarivio.Core.Privacy;
using Quarivio.Core.Protection;

namespace Quarivio.Core
{
    /// <summary>
    /// Single authoritative mapping and (de)initialisation for every optional engine.
    /// </summary>
    public static class EngineControl
    {
        /// <summary>All known engine ids.</summary>
        public static readonly string[] AllIds = new[]
        {
            "RealTime", "Firewall", "Behavior", "USB", "HidGuard", "Honeypot", "Execution",
            "Fileless", "Keylogger", "CookieTheft", "BrowserHijack", "Camera", "Clipboard",
            "Tracker", "CryptoMiner", "SupplyChain", "Amsi", "DownloadIntercept", "EmailScan",
            "RansomCorrelator", "BootGuard", "PatchGuard", "HardwareAttestation", "SelfHealing",
            "SelfDefense", "LAN", "DefenseGraph", "FleetIoc",
            "ZeroTrust", "Provenance", "PredictProp", "Deception", "LlmAdversary", "NetGraph"
        };

        /// <summary><see cref="QuarivioSettings"/> boolean field name -> engine id.</summary>
        private static readonly Dictionary<string, string> FieldToId =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { nameof(QuarivioSettings.RealTimeEnabled), "RealTime" },
            { nameof(QuarivioSettings.FirewallEnabled), "Firewall" },
            { nameof(QuarivioSettings.BehaviorProfilerEnabled), "Behavior" },
            { nameof(QuarivioSettings.UsbScannerEnabled), "USB" },
            { nameof(QuarivioSettings.HidInjectionDetectorEnabled), "HidGuard" },
            { nameof(QuarivioSettings.HoneypotEnabled), "Honeypot" },
            { nameof(QuarivioSettings.ExecutionGateEnabled), "Execution" },
            { nameof(QuarivioSettings.FilelessDetectorEnabled), "Fileless" },
            { nameof(QuarivioSettings.KeyloggerDetectorEnabled), "Keylogger" },
            { nameof(QuarivioSettings.CookieTheftGuardEnabled), "CookieTheft" },
            { nameof(QuarivioSettings.BrowserHijackDetectorEnabled), "BrowserHijack" },
            { nameof(QuarivioSettings.CameraGuardEnabled), "Camera" },
            { nameof(QuarivioSettings.ClipboardGuardEnabled), "Clipboard" },
            { nameof(QuarivioSettings.TrackerBlockerEnabled), "Tracker" },
            { nameof(QuarivioSettings.CryptoMinerDetectorEnabled), "CryptoMiner" },
            { nameof(QuarivioSettings.SupplyChainValidatorEnabled), "SupplyChain" },
            { nameof(QuarivioSettings.AmsiClientEnabled), "Amsi" },
            { nameof(QuarivioSettings.DownloadInterceptEnabled), "DownloadIntercept" },
            { nameof(QuarivioSettings.EmailScanningEnabled), "EmailScan" },
            { nameof(QuarivioSettings.RansomCorrelatorEnabled), "RansomCorrelator" },
            { nameof(QuarivioSettings.BootSectorGuardEnabled), "BootGuard" },
            { nameof(QuarivioSettings.LivePatchGuardEnabled), "PatchGuard" },
            { nameof(QuarivioSettings.HardwareAttestationEnabled), "HardwareAttestation" },
            { nameof(QuarivioSettings.SelfHealingEnabled), "SelfHealing" },
            { nameof(QuarivioSettings.SelfDefenseEnabled), "SelfDefense" },
            { nameof(QuarivioSettings.LanProtectionEnabled), "LAN" },
            { nameof(QuarivioSettings.DefenseGraphEnabled), "DefenseGraph" },
            { nameof(QuarivioSettings.FleetIocSharingEnabled), "FleetIoc" },
            { nameof(QuarivioSettings.ZeroTrustExecutionEnabled), "ZeroTrust" },
            { nameof(QuarivioSettings.FileProvenanceEnabled), "Provenance" },
            { nameof(QuarivioSettings.PredictivePropagationEnabled), "PredictProp" },
            { nameof(QuarivioSettings.DistributedDeceptionEnabled), "Deception" },
            { nameof(QuarivioSettings.LlmAdversaryEnabled), "LlmAdversary" },
            { nameof(QuarivioSettings.NetworkGraphAnomalyEnabled), "NetGraph" }
        };

        /// <summary>Start (<paramref name="on"/>) or stop the engine behind a settings field.</summary>
        public static void ApplyByField(string field, bool on)
        {
            // Both the result and the runtime-effect flag are discarded, so a caller of this
            // overload cannot tell whether the transition succeeded.
            ApplyByFieldVerified(field, on, out _);
        }

        /// <summary>
        /// Translates a settings field name into an engine id and applies it. The result is
        /// whatever ApplyOne returns whenever the field maps to an engine. The lookup ignores case,
        /// so "firewallenabled" resolves to "Firewall".
        /// </summary>
        internal static EngineApplyResult ApplyByFieldVerified(string field, bool on, out bool hasRuntimeEffect)
        {
            // Set before either early return, so the out flag is false for both the missing-field
            // and the unmapped-field cases.
            hasRuntimeEffect = false;
            // A null or empty field is the only input rejected here. The result carries an empty
            // id because no engine could be named.
            if (string.IsNullOrEmpty(field))
                return new EngineApplyResult(false, string.Empty, on, "Managed field is required");

            // A field with no engine entry succeeds without touching any component, and the field
            // name itself is reported as the id.
            if (!FieldToId.TryGetValue(field, out var id))
                return new EngineApplyResult(true, field, on, "No resident runtime transition is required");

            // From here on the field names a real engine, so the flag reads true even if the
            // transition below fails.
            hasRuntimeEffect = true;
            return ApplyOne(id, on);
        }

        /// <summary>Is the engine currently enabled in settings?</summary>
        public static bool IsEnabled(QuarivioSettings s, string id)
        {
            // Null settings or an empty id read as disabled instead of throwing.
            if (s == null || string.IsNullOrEmpty(id)) return false;
            // The switch compares ids exactly, unlike the case-insensitive FieldToId, so
            // "realtime" falls to the default and reads as disabled. These cases and FieldToId
            // pair the same fields with the same ids, so ApplyByField and ReconcileAll act on one
            // flag per engine.
            switch (id)
            {
                case "RealTime": return s.RealTimeEnabled;
                case "Firewall": return s.FirewallEnabled;
                case "Behavior": return s.BehaviorProfilerEnabled;
                case "USB": return s.UsbScannerEnabled;
                case "HidGuard": return s.HidInjectionDetectorEnabled;
                case "Honeypot": return s.HoneypotEnabled;
                case "Execution": return s.ExecutionGateEnabled;
                case "Fileless": return s.FilelessDetectorEnabled;
                case "Keylogger": return s.KeyloggerDetectorEnabled;
                case "CookieTheft": return s.CookieTheftGuardEnabled;
                case "BrowserHijack": return s.BrowserHijackDetectorEnabled;
                case "Camera": return s.CameraGuardEnabled;
                case "Clipboard": return s.ClipboardGuardEnabled;
                case "Tracker": return s.TrackerBlockerEnabled;
                case "CryptoMiner": return s.CryptoMinerDetectorEnabled;
                case "SupplyChain": return s.SupplyChainValidatorEnabled;
                case "Amsi": return s.AmsiClientEnabled;
                case "DownloadIntercept": return s.DownloadInterceptEnabled;
                case "EmailScan": return s.EmailScanningEnabled;
                case "RansomCorrelator": return s.RansomCorrelatorEnabled;
                case "BootGuard": return s.BootSectorGuardEnabled;
                case "PatchGuard": return s.LivePatchGuardEnabled;
                case "HardwareAttestation": return s.HardwareAttestationEnabled;
                case "SelfHealing": return s.SelfHealingEnabled;
                case "SelfDefense": return s.SelfDefenseEnabled;
                case "LAN": return s.LanProtectionEnabled;
                case "DefenseGraph": return s.DefenseGraphEnabled;
                case "FleetIoc": return s.FleetIocSharingEnabled;
                case "ZeroTrust": return s.ZeroTrustExecutionEnabled;
                case "Provenance": return s.FileProvenanceEnabled;
                case "PredictProp": return s.PredictivePropagationEnabled;
                case "Deception": return s.DistributedDeceptionEnabled;
                case "LlmAdversary": return s.LlmAdversaryEnabled;
                case "NetGraph": return s.NetworkGraphAnomalyEnabled;
                // Unknown ids read as disabled, so an id added to AllIds without a case here would
                // be reconciled as a stop request.
                default: return false;
            }
        }

        /// <summary>Start or stop one engine. Safe on partially-initialised engine objects.</summary>
        public static EngineApplyResult ApplyOne(string id, bool on)
        {
            // Every transition runs through one serialized section so overlapping
            // requests never see a partially applied engine.
            return ProtectionTransitionCoordinator.Run(() => ApplyOneCore(id, on));
        }

        /// <summary>
        /// Converts exceptions from the engine step and the verification into a failed result
        /// instead of letting them escape, and returns early for a missing id or a plan refusal.
        /// </summary>
        private static EngineApplyResult ApplyOneCore(string id, bool on)
        {
            // Checked before the plan gate, so an empty id is rejected without a plan lookup or
            // any health report.
            if (string.IsNullOrEmpty(id))
                return new EngineApplyResult(false, id, on, "Engine id is required");

            // License gate, enforced in the runtime, not just in the UI. Only an
            // attempt to START a protection engine is refused; turning an engine
            // OFF is always allowed.
            if (on && !PlanCatalog.IsEngineAllowedForCurrentTier(id))
            {
                // This short message is what the caller receives. The log line below adds the
                // current and required tier names.
                string message = "Current plan does not include " + id;
                // Logging failures are swallowed, so a broken logger cannot turn a plan refusal
                // into an exception.
                try
                {
                    EventLogger.Instance.Info("License", "Refused to start '" + id + "' — current tier "
                        + LicenseTier.FriendlyName(LicenseTier.Current)
                        + " below required " + LicenseTier.FriendlyName(PlanCatalog.MinTierFor(id)));
                }
                catch { }
                // The refusal is recorded as a failed transition even though no start was
                // attempted. No forced stop follows, because nothing was started.
                ProtectionHealth.ReportTransitionFailed(id, on, message);
                return new EngineApplyResult(false, id, on, message);
            }

            // Reported before the try block. Every later path then ends in
            // ReportTransitionSucceeded, ReportTransitionFailed or both.
            ProtectionHealth.ReportTransitionStarting(id, on);
            try
            {
                // Each case starts or stops its component and throws on any condition it can
                // detect at once, and the thrown message becomes the result message through the
                // catch block. Components reached with ?. may be absent without error. Components
                // guarded by a throw fail the transition when missing.
                switch (id)
                {
                    case "RealTime":
                        // A missing real-time component fails the transition in both directions,
                        // stop included.
                        var realTime = QuarivioEngine.RealTime
                            ?? throw new InvalidOperationException("Real-time protection component is unavailable.");
                        if (on)
                        {
                            // Start returning is not enough: RuntimeReady must be set afterwards.
                            // When LastRuntimeError is present, it becomes the failure text.
                            realTime.Start();
                            if (!realTime.RuntimeReady)
                                throw new InvalidOperationException(realTime.LastRuntimeError
                                    ?? "Real-time protection did not establish a watcher and scan processor.");
                        }
                        else realTime.Stop();
                        break;

                    case "Firewall":
                        // With no firewall object, the case still drives the brute-force watcher
                        // below.
                        if (QuarivioEngine.Firewall != null)
                        {
                            // The enable flag is set before rule reconciliation, so a failed
                            // reconcile throws with IsEnabled already true. The catch path then
                            // clears it in TryForceStoppedAfterFailedTransition.
                            QuarivioEngine.Firewall.IsEnabled = on;
                            if (on && !QuarivioEngine.Firewall.ReconcileThreatIpRules())
                                throw new InvalidOperationException(QuarivioEngine.Firewall.ThreatIpEnforcementError
                                    ?? "Persisted threat-IP rules could not be verified in Windows Firewall.");
                            // The connection monitor starts only after the persisted threat-IP
                            // rules have been confirmed.
                            if (on) QuarivioEngine.Firewall.StartConnectionMonitor();
                            else QuarivioEngine.Firewall.StopConnectionMonitor();
                        }
                        // Brute-force watching follows the firewall switch even when Firewall is
                        // null.
                        if (on) QuarivioEngine.BruteForce?.Start(); else QuarivioEngine.BruteForce?.Stop();
                        break;

                    case "Behavior":
                        // A missing profiler fails both start and stop.
                        if (QuarivioEngine.Behavior == null)
                            throw new InvalidOperationException("The behavior telemetry profiler is unavailable.");
                        if (on)
                        {
                            QuarivioEngine.Behavior.Start();
                            // Waits at most five seconds for the first process sweep. A timeout,
                            // or a snapshot without RuntimeReady, fails the start, and the
                            // profiler's own error text is preferred as the message.
                            bool profilerReady = QuarivioEngine.Behavior.WaitForInitialSweep(TimeSpan.FromSeconds(5));
                            BehaviorProfilerRuntimeSnapshot profilerHealth = QuarivioEngine.Behavior.CaptureRuntimeHealth();
                            if (!profilerReady || !profilerHealth.RuntimeReady)
                                throw new InvalidOperationException(profilerHealth.LastRuntimeError
                                    ?? "The behavior profiler did not complete a fresh process telemetry sweep within the bounded startup window.");
                        }
                        else QuarivioEngine.Behavior.Stop();
                        break;

                    case "USB":
                        // With a null-conditional pair like this, an absent component is a silent
                        // no-op here. Whether the component actually runs is decided later by
                        // VerifyImmediateRuntimeState.
                        if (on) QuarivioEngine.UsbScanner?.Start(); else QuarivioEngine.UsbScanner?.Stop();
                        break;

                    case "HidGuard":
                        // For this engine, the later verification compares only IsRunning, in both
                        // directions.
                        if (on) QuarivioEngine.HidInjectionDetector?.Start(); else QuarivioEngine.HidInjectionDetector?.Stop();
                        break;

                    case "Honeypot":
                        // A missing honeypot fails stop as well as start.
                        if (QuarivioEngine.Honeypot == null)
                            throw new InvalidOperationException("Ransomware honeypot component is unavailable.");
                        if (on)
                        {
                            // The asynchronous start is waited on synchronously, so the transition
                            // blocks until decoy setup finishes. RuntimeReady is read only after
                            // that.
                            QuarivioEngine.Honeypot.StartAsync().GetAwaiter().GetResult();
                            if (!QuarivioEngine.Honeypot.RuntimeReady)
                                throw new InvalidOperationException(QuarivioEngine.Honeypot.LastRuntimeError
                                    ?? "Ransomware honeypot did not establish a decoy watcher.");
                        }
                        else QuarivioEngine.Honeypot.Stop();
                        break;

                    case "Execution":
                        // Verification for Execution checks nothing beyond IsRunning.
                        if (on) QuarivioEngine.Execution?.Start(); else QuarivioEngine.Execution?.Stop();
                        break;

                    case "Fileless":
                        if (on) QuarivioEngine.FilelessDetector?.Start(); else QuarivioEngine.FilelessDetector?.Stop();
                        break;

                    case "CookieTheft":
                        if (on) QuarivioEngine.CookieTheftGuard?.Start(); else QuarivioEngine.CookieTheftGuard?.Stop();
                        break;

                    case "BrowserHijack":
                        if (on) QuarivioEngine.BrowserHijackDetector?.Start(); else QuarivioEngine.BrowserHijackDetector?.Stop();
                        break;

                    case "Camera":
                        if (on) QuarivioEngine.CameraGuard?.Start(); else QuarivioEngine.CameraGuard?.Stop();
                        break;

                    case "Clipboard":
                        // Clipboard start needs a window handle from the UI thread. ApplyClipboard
                        // returns quietly when it cannot start, so a missed start shows up later
                        // as the IsMonitoring check failing in VerifyImmediateRuntimeState.
                        ApplyClipboard(on);
                        break;

                    case "Tracker":
                        // ApplyTracker throws when the hosts policy cannot be verified. The throw
                        // lands in the catch block, where the access-policy case gets its own log
                        // wording.
                        ApplyTracker(on);
                        break;

                    case "CryptoMiner":
                        // A missing detector fails both directions.
                        if (QuarivioEngine.CryptoMinerDetector == null)
                            throw new InvalidOperationException("The crypto-miner process telemetry detector is unavailable.");
                        if (on)
                        {
                            QuarivioEngine.CryptoMinerDetector.Start();
                            // Same bounded five-second rule as Behavior: the start counts only
                            // once a fresh sweep has finished and the snapshot reports
                            // RuntimeReady.
                            bool cryptoReady = QuarivioEngine.CryptoMinerDetector.WaitForInitialSweep(TimeSpan.FromSeconds(5));
                            CryptoMinerRuntimeSnapshot cryptoHealth = QuarivioEngine.CryptoMinerDetector.CaptureRuntimeHealth();
                            if (!cryptoReady || !cryptoHealth.RuntimeReady)
                                throw new InvalidOperationException(cryptoHealth.LastRuntimeError
                                    ?? "The crypto-miner detector did not complete a fresh process telemetry sweep within the bounded startup window.");
                        }
                        else QuarivioEngine.CryptoMinerDetector.Stop();
                        break;

                    case "SupplyChain":
                        // Supply-chain validation starts nothing of its own. Enabling only
                        // requires the executable scanner to exist, and disabling passes this case
                        // without any check.
                        if (on && QuarivioEngine.Scanner == null)
                            throw new InvalidOperationException("The executable scan pipeline is unavailable for supply-chain validation.");
                        break;

                    case "Amsi":
                        // Only a start does work here; stopping leaves the AMSI component as it
                        // is.
                        if (on)
                        {
                            if (QuarivioEngine.Amsi == null)
                                throw new InvalidOperationException("AMSI protection component is unavailable.");
                            // When the Windows provider cannot initialise, the start still
                            // succeeds if the scanner, YARA and heuristics components all exist,
                            // and a warning is logged. If any of the three is missing, the start
                            // fails with the AMSI error.
                            if (!QuarivioEngine.Amsi.Initialize("Quarivio"))
                            {
                                bool fallbackReady = QuarivioEngine.Scanner != null
                                    && QuarivioEngine.Yara != null
                                    && QuarivioEngine.Heuristics != null;
                                if (!fallbackReady)
                                    throw new InvalidOperationException(QuarivioEngine.Amsi.LastError
                                        ?? "Windows AMSI initialization failed.");
                                try
                                {
                                    EventLogger.Instance.Warning("Protection",
                                        "Windows AMSI provider unavailable; internal script inspection remains active: "
                                        + (QuarivioEngine.Amsi.LastError ?? "provider initialization failed"));
                                }
                                catch { }
                            }
                        }
                        break;

                    case "RansomCorrelator":
                        if (on) QuarivioEngine.RansomCorrelator?.Start(); else QuarivioEngine.RansomCorrelator?.Stop();
                        break;

                    case "BootGuard":
                        if (on) QuarivioEngine.BootGuard?.Start(); else QuarivioEngine.BootGuard?.Stop();
                        break;

                    case "PatchGuard":
                        if (on) QuarivioEngine.PatchGuard?.Start(); else QuarivioEngine.PatchGuard?.Stop();
                        break;

                    case "HardwareAttestation":
                        // The previous report is cleared first. A failed collection therefore
                        // leaves no stale report, and turning attestation off simply drops it.
                        QuarivioEngine.HardwareReport = null;
                        if (on)
                        {
                            // Attestation is a single collection on enable, not a running
                            // component with a stop.
                            QuarivioEngine.HardwareReport = HardwareAttestation.CheckNow();
                            if (QuarivioEngine.HardwareReport == null)
                                throw new InvalidOperationException("Hardware posture collection returned no report.");
                        }
                        break;

                    case "SelfHealing":
                        if (on) QuarivioEngine.SelfHealing?.Start(); else QuarivioEngine.SelfHealing?.Stop();
                        break;

                    case "SelfDefense":
                        if (on)
                        {
                            // All four self-defense parts use null-conditional calls, so any may
                            // be absent. The outcome is judged later through verification and the
                            // health capture, where Degraded still returns success.
                            QuarivioEngine.Shield?.Start();
                            QuarivioEngine.Watchdog?.Start();
                            QuarivioEngine.DirectoryGuard?.Start();
                            QuarivioEngine.StartupEnforcer?.Start();
                        }
                        else
                        {
                            QuarivioEngine.Shield?.Stop();
                            QuarivioEngine.Watchdog?.Stop();
                            QuarivioEngine.DirectoryGuard?.Stop();
                            QuarivioEngine.StartupEnforcer?.Stop();
                        }
                        break;

                    case "LAN":
                        // Start order: listener first, then sync and fleet discovery, then DNS
                        // according to its own setting, then ARP watching.
                        if (on)
                        {
                            if (QuarivioEngine.Lan == null)
                                throw new InvalidOperationException("LAN protection component is unavailable.");
                            // The returned task is kept, not awaited. Readiness is judged from
                            // RuntimeReady immediately after the call.
                            var lanStart = QuarivioEngine.Lan.StartAsync();
                            if (!QuarivioEngine.Lan.RuntimeReady)
                                throw new InvalidOperationException(QuarivioEngine.Lan.LastRuntimeError
                                    ?? "LAN protection did not establish its listener and monitoring loops.");
                            // Reading Exception on a faulted task marks the fault as observed, so
                            // a later failure in the background start is not raised as an
                            // unobserved task exception. The continuation runs only on fault.
                            lanStart.ContinueWith(static completed =>
                            {
                                try { _ = completed.Exception; }
                                catch { }
                            }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                            QuarivioEngine.LanSync?.Start();
                            QuarivioEngine.FleetDiscovery?.Start();
                            // DNS follows its own setting but is applied inside the LAN
                            // transition. A DNS failure fails the whole LAN start, and the catch
                            // path then stops every LAN part.
                            if (QuarivioSettings.Current.DnsProtectionEnabled)
                            {
                                var dns = ApplyDns(true);
                                if (!dns.Succeeded)
                                    throw new InvalidOperationException(dns.Message);
                            }
                            else QuarivioEngine.Dns?.Stop();
                            QuarivioEngine.ArpWatch?.Start();
                        }
                        else
                        {
                            // DNS is stopped here whatever its own setting says.
                            QuarivioEngine.Lan?.Stop();
                            QuarivioEngine.LanSync?.Stop();
                            QuarivioEngine.Dns?.Stop();
                            QuarivioEngine.ArpWatch?.Stop();
                            QuarivioEngine.FleetDiscovery?.Stop();
                        }
                        break;

                    case "FleetIoc":
                        if (on) QuarivioEngine.FleetIocs?.Start(); else QuarivioEngine.FleetIocs?.Stop();
                        break;

                    case "Deception":
                        // Roster and decoy responders share one lifecycle; responders
                        // never outlive their parent deception engine.
                        DistributedDeception.ReconcileRuntime(enabled: on, advertiser: LogOnlyDecoyAdvertiser.Instance);
                        // Responders are applied only after the roster has been reconciled.
                        QuarivioEngine.ApplyDeceptionResponders(on);
                        // A started deception runtime must be running, have an active rotation
                        // timer, have completed at least one rotation and hold at least three
                        // decoys. With two active decoys, for example, the start fails and the
                        // catch path tears the runtime down.
                        if (on && (!DistributedDeception.IsRunning || !DistributedDeception.RotationTimerActive
                            || DistributedDeception.LastSuccessfulRotationUtc == default || DistributedDeception.ActiveDecoyCount < 3))
                            throw new InvalidOperationException("The deception roster or rotation lifecycle did not start.");
                        // Decoy listeners are required only when the responders setting is on; in
                        // that case at least one port must be bound.
                        if (on && QuarivioSettings.Current.DeceptionRespondersEnabled)
                        {
                            if (QuarivioEngine.DecoyResponder == null || QuarivioEngine.DecoyResponder.BoundPorts.Count == 0)
                                throw new InvalidOperationException("No requested user-mode decoy listener could be bound.");
                        }
                        // The stop is verified too: any running flag, active timer, remaining
                        // decoy or leftover responder object fails it.
                        if (!on && (DistributedDeception.IsRunning || DistributedDeception.RotationTimerActive
                            || DistributedDeception.ActiveDecoyCount > 0 || QuarivioEngine.DecoyResponder != null))
                            throw new InvalidOperationException("The deception runtime did not stop completely.");
                        break;

                    case "NetGraph":
                        // The collector must exist even for a stop, because both directions call
                        // it directly.
                        if (QuarivioEngine.Network == null)
                            throw new InvalidOperationException("The background TCP collector is unavailable.");
                        if (on)
                        {
                            // Analyzer first, collector last.
                            NetworkGraphAnomaly.ReconcileRuntime(enabled: true);
                            QuarivioEngine.Network.Start();
                            if (!QuarivioEngine.Network.IsRunning || !QuarivioEngine.Network.SamplingTimerActive
                                || !NetworkGraphAnomaly.IsRunning || !NetworkGraphAnomaly.SweepTimerActive)
                                throw new InvalidOperationException("The TCP collector or local graph analyzer did not start.");
                            // After the timers are confirmed, waits up to two seconds for the
                            // first counter sample. The health snapshot must then report IsReady.
                            bool networkReady = QuarivioEngine.Network.WaitForInitialSample(TimeSpan.FromSeconds(2));
                            NetworkSamplingHealthSnapshot networkHealth = QuarivioEngine.Network.CaptureSamplingHealth();
                            if (!networkReady || !networkHealth.IsReady)
                                throw new InvalidOperationException(networkHealth.LastSamplingError
                                    ?? "The TCP collector did not complete a fresh initial counter sample within the bounded startup window.");
                        }
                        else
                        {
                            // The stop runs in reverse order, collector first and analyzer second,
                            // and then checks that no running flag or timer remains.
                            QuarivioEngine.Network.Stop();
                            NetworkGraphAnomaly.ReconcileRuntime(enabled: false);
                            if (QuarivioEngine.Network.IsRunning || QuarivioEngine.Network.SamplingTimerActive
                                || NetworkGraphAnomaly.IsRunning || NetworkGraphAnomaly.SweepTimerActive)
                                throw new InvalidOperationException("The TCP collector or local graph analyzer did not stop completely.");
                        }
                        break;

                    // These ids have no resident component to start or stop, so they go straight
                    // to the shared verification and health reporting. VerifyImmediateRuntimeState
                    // has no case for them either.
                    case "Keylogger":
                    case "EmailScan":
                    case "ZeroTrust":
                    case "PredictProp":
                    case "DownloadIntercept":
                    case "Provenance":
                    case "DefenseGraph":
                    case "LlmAdversary":
                        break;

                    default:
                        // An id outside the list becomes a failed result through the catch block,
                        // after a teardown attempt that matches no case.
                        throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown protection engine id");
                }

                // A second check, shared by every case, that the component's running flags match
                // the request. A non-null message fails the transition just as an engine-specific
                // throw does.
                string immediateFailure = VerifyImmediateRuntimeState(id, on);
                if (!string.IsNullOrEmpty(immediateFailure))
                    throw new InvalidOperationException(immediateFailure);

                // Success is recorded before the health capture. When the capture below reports
                // Unavailable, a failure report follows the success report.
                ProtectionHealth.ReportTransitionSucceeded(id, on);
                // On a start, a component that passed its own checks but is captured as
                // Unavailable is still refused, with the capture's detail as the message.
                EngineHealthEntry post = ProtectionHealth.CaptureEngine(id, id, on, true, false,
                    ProtectionCapabilityKind.Preventive, null);
                if (on && post.State == EngineRuntimeState.Unavailable)
                {
                    // The component accepted the start, but its health capture
                    // reports it unavailable; refuse the transition.
                    ProtectionHealth.ReportTransitionFailed(id, on, post.Detail);
                    return new EngineApplyResult(false, id, on, post.Detail);
                }
                // SelfDefense is the one engine whose Degraded state changes the success message.
                // Other engines return the plain accepted message.
                if (on && string.Equals(id, "SelfDefense", StringComparison.Ordinal)
                    && post.State == EngineRuntimeState.Degraded)
                    return new EngineApplyResult(true, id, true,
                        "Self-defense entered a reduced-coverage state: " + post.Detail);
                return new EngineApplyResult(true, id, on, on ? "Protection transition accepted" : "Protection engine stopped");
            }
            catch (Exception ex)
            {
                // Teardown runs before the failure report and also runs for failed stops. The
                // health record is therefore written after the component has been brought down as
                // far as possible.
                TryForceStoppedAfterFailedTransition(id);
                ProtectionHealth.ReportTransitionFailed(id, on, ex);
                try
                {
                    // When tracker enforcement is blocked by the existing Windows access policy,
                    // the log says the catalog stays configured instead of using the generic
                    // failure wording.
                    bool trackerPreflight = string.Equals(id, "Tracker", StringComparison.Ordinal)
                        && QuarivioEngine.TrackerBlocker != null
                        && QuarivioEngine.TrackerBlocker.EnforcementBlockedByAccessPolicy;
                    EventLogger.Instance.Warning("Protection", trackerPreflight
                        ? "Tracker catalog remains configured, but hosts enforcement is blocked by the existing Windows access policy: " + ex.Message
                        : "Engine transition failed for " + id + ": " + ex.Message);
                }
                catch { }
                // Only the outer exception message is returned here. ApplyDns and ReconcileAllCore
                // use the base exception instead.
                return new EngineApplyResult(false, id, on, ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the observed running state matches the request or the id has no check.
        /// Otherwise it returns an error message, preferring the component's own error text.
        /// </summary>
        internal static string VerifyImmediateRuntimeState(string id, bool requestedOn)
        {
            // Stays null for ids without a case, such as SupplyChain, Amsi, HardwareAttestation
            // and the ids that have no resident component.
            bool? actual = null;
            string typedRuntimeError = null;
            switch (id)
            {
                case "RealTime":
                    // A start requires readiness, not just IsRunning, while a stop is decided by
                    // IsRunning alone. With RuntimeReady false on a start and no LastRuntimeError,
                    // the generic running-state message is returned.
                    actual = requestedOn
                        ? QuarivioEngine.RealTime?.RuntimeReady == true
                        : QuarivioEngine.RealTime?.IsRunning == true;
                    typedRuntimeError = QuarivioEngine.RealTime?.LastRuntimeError;
                    break;
                case "Firewall":
                    // The start check ignores the brute-force watcher, but the stop check counts
                    // it, so a watcher still active after a stop fails the stop.
                    actual = requestedOn
                        ? QuarivioEngine.Firewall?.IsEnabled == true && QuarivioEngine.Firewall.IsMonitoring
                        : QuarivioEngine.Firewall?.IsEnabled == true || QuarivioEngine.Firewall?.IsMonitoring == true
                            || QuarivioEngine.BruteForce?.IsWatcherActive == true;
                    break;
                case "Behavior":
                    {
                        BehaviorProfilerRuntimeSnapshot behaviorHealth = QuarivioEngine.Behavior?.CaptureRuntimeHealth();
                        if (requestedOn)
                        {
                            actual = behaviorHealth?.IsRunning == true
                                && behaviorHealth.TimerActive
                                && behaviorHealth.RuntimeReady;
                            typedRuntimeError = behaviorHealth?.LastRuntimeError;
                        }
                        else actual = behaviorHealth is { IsRunning: true } || behaviorHealth?.TimerActive == true;
                        break;
                    }
                case "USB":
                    actual = requestedOn
                        ? QuarivioEngine.UsbScanner?.RuntimeReady == true
                        : QuarivioEngine.UsbScanner?.IsRunning == true;
                    typedRuntimeError = QuarivioEngine.UsbScanner?.LastRuntimeError;
                    break;
                case "HidGuard":
                    // In both directions only IsRunning is compared.
                    actual = QuarivioEngine.HidInjectionDetector?.IsRunning == true;
                    typedRuntimeError = QuarivioEngine.HidInjectionDetector?.LastRuntimeError;
                    break;
                case "Honeypot":
                    actual = requestedOn
                        ? QuarivioEngine.Honeypot?.RuntimeReady == true
                        : QuarivioEngine.Honeypot?.IsRunning == true;
                    typedRuntimeError = QuarivioEngine.Honeypot?.LastRuntimeError;
                    break;
                case "Execution":
                    actual = QuarivioEngine.Execution?.IsRunning == true;
                    break;
                case "Fileless":
                    FilelessRuntimeSnapshot filelessHealth = QuarivioEngine.FilelessDetector?.CaptureRuntimeHealth();
                    actual = filelessHealth?.IsRunning == true;
                    typedRuntimeError = filelessHealth?.LastRuntimeError;
                    break;
                case "CookieTheft":
                    actual = QuarivioEngine.CookieTheftGuard?.IsRunning == true;
                    typedRuntimeError = QuarivioEngine.CookieTheftGuard?.LastRuntimeError;
                    break;
                case "BrowserHijack":
                    // Running with zero active registry paths counts as not started.
                    actual = QuarivioEngine.BrowserHijackDetector?.IsRunning == true
                        && QuarivioEngine.BrowserHijackDetector.ActiveRegistryPathCount > 0;
                    // When LastRuntimeError is null, this fallback replaces the generic message.
                    typedRuntimeError = QuarivioEngine.BrowserHijackDetector?.LastRuntimeError
                        ?? "Browser policy monitoring has no active registry path.";
                    break;
                case "Camera":
                    actual = QuarivioEngine.CameraGuard?.IsMonitoring == true;
                    break;
                case "Clipboard":
                    actual = QuarivioEngine.ClipboardGuard?.IsMonitoring == true;
                    typedRuntimeError = QuarivioEngine.ClipboardGuard?.LastRuntimeError;
                    break;
                case "Tracker":
                    actual = QuarivioEngine.TrackerBlocker?.IsEnforcing == true;
                    typedRuntimeError = QuarivioEngine.TrackerBlocker?.LastRuntimeError;
                    break;
                case "CryptoMiner":
                    CryptoMinerRuntimeSnapshot cryptoHealth = QuarivioEngine.CryptoMinerDetector?.CaptureRuntimeHealth();
                    if (requestedOn)
                    {
                        actual = cryptoHealth?.IsRunning == true
                            && cryptoHealth.TimerActive
                            && cryptoHealth.RuntimeReady;
                        typedRuntimeError = cryptoHealth?.LastRuntimeError;
                    }
                    else actual = cryptoHealth is { IsRunning: true } || cryptoHealth?.TimerActive == true;
                    break;
                case "RansomCorrelator":
                    actual = QuarivioEngine.RansomCorrelator?.IsRunning == true;
                    break;
                case "BootGuard":
                    actual = QuarivioEngine.BootGuard?.IsRunning == true;
                    typedRuntimeError = QuarivioEngine.BootGuard?.LastVerificationError;
                    break;
                case "PatchGuard":
                    actual = QuarivioEngine.PatchGuard?.IsRunning == true;
                    typedRuntimeError = QuarivioEngine.PatchGuard?.LastError;
                    break;
                case "SelfHealing":
                    actual = QuarivioEngine.SelfHealing?.IsRunning == true;
                    break;
                case "SelfDefense":
                    ProcessShieldRuntimeSnapshot shieldHealth = QuarivioEngine.Shield?.CaptureRuntimeHealth();
                    // If the watchdog, directory guard or startup enforcer is running,
                    // self-defense counts as on, for both start and stop checks.
                    bool defenseRunning = QuarivioEngine.Watchdog?.IsRunning == true
                        || QuarivioEngine.DirectoryGuard?.IsRunning == true
                        || QuarivioEngine.StartupEnforcer?.IsRunning == true;
                    // A start needs the shield's RuntimeReady; a stop looks at the shield's
                    // IsRunning.
                    actual = (requestedOn ? shieldHealth?.RuntimeReady == true : shieldHealth?.IsRunning == true)
                        || defenseRunning;
                    // The shield's coverage detail is used when the shield reports unhealthy.
                    // Otherwise the directory guard's last error is used.
                    typedRuntimeError = (shieldHealth is { IsHealthy: false }
                        ? shieldHealth.CoverageDetail
                        : null) ?? QuarivioEngine.DirectoryGuard?.LastError;
                    break;
                case "LAN":
                    // A start is judged by the listener alone. A stop requires all five LAN parts,
                    // DNS included, to be down.
                    if (requestedOn)
                    {
                        actual = QuarivioEngine.Lan?.RuntimeReady == true;
                        typedRuntimeError = QuarivioEngine.Lan?.LastRuntimeError;
                    }
                    else
                    {
                        actual = QuarivioEngine.Lan?.IsRunning == true
                            || QuarivioEngine.LanSync?.IsRunning == true
                            || QuarivioEngine.Dns?.IsEnabled == true
                            || QuarivioEngine.ArpWatch?.IsRunning == true
                            || QuarivioEngine.FleetDiscovery?.IsRunning == true;
                    }
                    break;
                case "Deception":
                    // One expression serves both directions, with the runtime counting as on if
                    // anything remains. The stricter start conditions were already checked in
                    // ApplyOneCore.
                    actual = DistributedDeception.IsRunning || DistributedDeception.RotationTimerActive
                        || DistributedDeception.ActiveDecoyCount > 0 || QuarivioEngine.DecoyResponder != null;
                    break;
                case "NetGraph":
                    NetworkSamplingHealthSnapshot networkHealth = QuarivioEngine.Network?.CaptureSamplingHealth();
                    // Sampling means running with an active timer. A start additionally needs the
                    // snapshot's IsReady and a running analyzer with an active sweep timer.
                    bool sampling = networkHealth is { IsRunning: true } && networkHealth.TimerActive;
                    bool analysis = NetworkGraphAnomaly.IsRunning && NetworkGraphAnomaly.SweepTimerActive;
                    if (requestedOn)
                    {
                        actual = sampling && networkHealth.IsReady && analysis;
                        typedRuntimeError = networkHealth?.LastSamplingError;
                    }
                    else actual = networkHealth is { IsRunning: true } || networkHealth?.TimerActive == true
                        || NetworkGraphAnomaly.IsRunning || NetworkGraphAnomaly.SweepTimerActive;
                    break;
                case "FleetIoc":
                    actual = QuarivioEngine.FleetIocs?.IsRunning == true;
                    break;
            }
            // Example: a stop request with the USB scanner still IsRunning gives actual true,
            // which mismatches. The result is the scanner's LastRuntimeError or the generic
            // still-active message.
            if (!actual.HasValue || actual.Value == requestedOn)
                return null;
            string stateFailure = requestedOn
                ? "The protection runtime did not enter its requested running state."
                : "The protection runtime remained active after it was disabled.";
            // A whitespace-only component error is treated as absent.
            return string.IsNullOrWhiteSpace(typedRuntimeError) ? stateFailure : typedRuntimeError;
        }

        /// <summary>
        /// Teardown after any failed transition, start or stop. Every exception is swallowed, so it
        /// cannot replace the error being reported.
        /// </summary>
        private static void TryForceStoppedAfterFailedTransition(string id)
        {
            try
            {
                switch (id)
                {
                    case "RealTime": QuarivioEngine.RealTime?.Stop(); break;
                    case "Firewall":
                        if (QuarivioEngine.Firewall != null)
                        {
                            QuarivioEngine.Firewall.IsEnabled = false;
                            QuarivioEngine.Firewall.StopConnectionMonitor();
                        }
                        QuarivioEngine.BruteForce?.Stop();
                        break;
                    case "Behavior": QuarivioEngine.Behavior?.Stop(); break;
                    case "USB": QuarivioEngine.UsbScanner?.Stop(); break;
                    case "HidGuard": QuarivioEngine.HidInjectionDetector?.Stop(); break;
                    case "Honeypot": QuarivioEngine.Honeypot?.Stop(); break;
                    case "Execution": QuarivioEngine.Execution?.Stop(); break;
                    case "Fileless": QuarivioEngine.FilelessDetector?.Stop(); break;
                    case "CookieTheft": QuarivioEngine.CookieTheftGuard?.Stop(); break;
                    case "BrowserHijack": QuarivioEngine.BrowserHijackDetector?.Stop(); break;
                    case "Camera": QuarivioEngine.CameraGuard?.Stop(); break;
                    // Goes through the clipboard helper, so the stop runs on the UI thread
                    // whenever a dispatcher exists.
                    case "Clipboard": ApplyClipboard(false); break;
                    case "CryptoMiner": QuarivioEngine.CryptoMinerDetector?.Stop(); break;
                    case "RansomCorrelator": QuarivioEngine.RansomCorrelator?.Stop(); break;
                    case "BootGuard": QuarivioEngine.BootGuard?.Stop(); break;
                    case "PatchGuard": QuarivioEngine.PatchGuard?.Stop(); break;
                    // Clearing the report is the whole teardown for attestation.
                    case "HardwareAttestation": QuarivioEngine.HardwareReport = null; break;
                    case "SelfHealing": QuarivioEngine.SelfHealing?.Stop(); break;
                    case "SelfDefense":
                        QuarivioEngine.Shield?.Stop();
                        QuarivioEngine.Watchdog?.Stop();
                        QuarivioEngine.DirectoryGuard?.Stop();
                        QuarivioEngine.StartupEnforcer?.Stop();
                        break;
                    case "LAN":
                        QuarivioEngine.Lan?.Stop();
                        QuarivioEngine.LanSync?.Stop();
                        QuarivioEngine.Dns?.Stop();
                        QuarivioEngine.ArpWatch?.Stop();
                        QuarivioEngine.FleetDiscovery?.Stop();
                        break;
                    case "Deception":
                        // Responders are removed before the roster is reconciled off, the reverse
                        // of the start order.
                        QuarivioEngine.ApplyDeceptionResponders(false);
                        DistributedDeception.ReconcileRuntime(enabled: false, advertiser: LogOnlyDecoyAdvertiser.Instance);
                        break;
                    case "NetGraph":
                        // Collector before analyzer, matching the normal stop order.
                        QuarivioEngine.Network?.Stop();
                        NetworkGraphAnomaly.ReconcileRuntime(enabled: false);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// DNS protection is applied separately; it requires LAN protection to be
        /// enabled and included in the current plan.
        /// </summary>
        public static EngineApplyResult ApplyDns(bool on)
        {
            // The component must exist in either direction.
            if (QuarivioEngine.Dns == null)
                return new EngineApplyResult(false, "DNS", on, "DNS protection component is unavailable.");
            // Enabling requires LAN to be on in the current settings and LAN to be in the plan.
            // Disabling skips both checks, so removal is attempted regardless of LAN state.
            if (on && !QuarivioSettings.Current.LanProtectionEnabled)
                return new EngineApplyResult(false, "DNS", true, "Turn on LAN protection before enabling DNS protection.");
            if (on && !PlanCatalog.IsEngineAllowedForCurrentTier("LAN"))
                return new EngineApplyResult(false, "DNS", true, "The current plan does not include LAN protection.");

            try
            {
                // Success needs both the Start or Stop call to return true and the observed state
                // to match. A Start that returns true while EnforcementHealthy is false still
                // fails.
                bool completed = on ? QuarivioEngine.Dns.Start() : QuarivioEngine.Dns.Stop();
                bool verified = on
                    ? QuarivioEngine.Dns.IsEnabled && QuarivioEngine.Dns.EnforcementHealthy
                    : !QuarivioEngine.Dns.IsEnabled;
                // The component's LastError is preferred over the generic text when it is set.
                if (!completed || !verified)
                    return new EngineApplyResult(false, "DNS", on,
                        QuarivioEngine.Dns.LastError ?? "DNS hosts-file enforcement did not reach the requested verified state.");
                return new EngineApplyResult(true, "DNS", on,
                    on ? "DNS hosts-file enforcement is active and verified."
                       : "DNS hosts-file enforcement is removed and verified.");
            }
            catch (Exception ex)
            {
                // The innermost exception's message is returned. The LAN case of ApplyOneCore
                // checks Succeeded on this result rather than catching.
                return new EngineApplyResult(false, "DNS", on, ex.GetBaseException().Message);
            }
        }

        // ---------------------------------------------------------------
        // Clipboard needs the UI thread and a window handle; tracker needs a
        // verified hosts policy, so both get dedicated helpers.
        // ---------------------------------------------------------------
        private static void ApplyClipboard(bool on)
        {
            var guard = QuarivioEngine.ClipboardGuard;
            // A missing guard is a no-op here. When enabling, VerifyImmediateRuntimeState then
            // reports the engine as not monitoring.
            if (guard == null) return;

            // Application.Current is null outside a running WPF application, which leaves no
            // dispatcher.
            var app = System.Windows.Application.Current;
            var dispatcher = app?.Dispatcher;
            if (dispatcher == null)
            {
                // No UI dispatcher: only stopping is possible.
                if (!on) { try { guard.Stop(); } catch { } }
                // Without a dispatcher a start request is dropped without error, and the later
                // IsMonitoring check reports it.
                return;
            }

            void Work()
            {
                try
                {
                    if (on)
                    {
                        // The guard is attached to the main window's native handle. With no main
                        // window, or a zero handle, the start is skipped.
                        var window = app.MainWindow;
                        if (window == null) return;
                        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                        if (hwnd != IntPtr.Zero) guard.Start(hwnd);
                    }
                    else
                    {
                        guard.Stop();
                    }
                }
                catch { }
            }

            // Runs inline when already on the UI thread. Otherwise Invoke blocks the transition
            // until the UI thread has run Work.
            if (dispatcher.CheckAccess()) Work();
            else dispatcher.Invoke(Work);
        }

        /// <summary>
        /// Throws instead of returning a result, so ApplyOneCore's catch path records the failure
        /// and can recognise the access-policy case.
        /// </summary>
        private static void ApplyTracker(bool on)
        {
            // A missing blocker fails both directions.
            var blocker = QuarivioEngine.TrackerBlocker;
            if (blocker == null)
                throw new InvalidOperationException("Tracker blocker is unavailable.");

            if (on)
            {
                // Enabling passes this fixed set of four categories.
                blocker.SetCategoryProfile(new[]
                {
                    TrackerCategory.Advertising,
                    TrackerCategory.Fingerprinting,
                    TrackerCategory.CryptocurrencyMining,
                    TrackerCategory.EmailTracking
                });
                // A start counts only if the blocker is healthy, enforcing and has at least one
                // domain in force; zero enforced domains fails the start.
                if (!blocker.EnforcementHealthy || !blocker.IsEnforcing || blocker.EnforcedDomainCount <= 0)
                    throw new InvalidOperationException("Tracker blocking was requested, but no verified hosts policy is enforcing domains.");
            }
            else
            {
                blocker.RemoveAllBlocks();
                // A stop must leave the blocker healthy, not enforcing and with exactly zero
                // domains.
                if (!blocker.EnforcementHealthy || blocker.IsEnforcing || blocker.EnforcedDomainCount != 0)
                    throw new InvalidOperationException("Tracker blocking was disabled, but removal of the owned hosts policy was not verified.");
            }
        }

        // ---------------------------------------------------------------
        // Reconcile-all: apply each engine's configured state.
        //
        // Failures are collected and returned; settings are never changed here.
        // ---------------------------------------------------------------
        public static EngineReconcileResult ReconcileAll(QuarivioSettings s)
        {
            // Each engine goes through the serialized ApplyOne, and entitlement comes from the
            // current plan. ReconcileAllCore takes both as delegates.
            return ReconcileAllCore(s, static (id, on) => ApplyOne(id, on),
                static id => PlanCatalog.IsEngineAllowedForCurrentTier(id));
        }

        internal static EngineReconcileResult ReconcileAllCore(
            QuarivioSettings s,
            Func<string, bool, EngineApplyResult> applyTransition,
            Func<string, bool> isEngineEntitled)
        {
            // Both delegates are required before anything runs.
            if (applyTransition == null) throw new ArgumentNullException(nameof(applyTransition));
            if (isEngineEntitled == null) throw new ArgumentNullException(nameof(isEngineEntitled));

            // all receives one entry per id, and failed holds every unsuccessful result.
            // entitledFailed keeps only failures of engines that were meant to be on and are in
            // the plan.
            var all = new List<EngineApplyResult>(AllIds.Length);
            var failed = new List<EngineApplyResult>();
            var entitledFailed = new List<EngineApplyResult>();
            // With no settings, three empty lists are returned and no engine is touched.
            if (s == null)
                return new EngineReconcileResult(all, failed, entitledFailed);

            // Engines are applied one at a time in AllIds order, so earlier ids are started or
            // stopped before later ones.
            foreach (var id in AllIds)
            {
                bool on = IsEnabled(s, id);
                EngineApplyResult result;
                try
                {
                    // A null result from the delegate is recorded as a failure, not skipped.
                    result = applyTransition(id, on) ?? new EngineApplyResult(
                        false, id, on, "The engine transition returned no result.");
                }
                catch (Exception ex)
                {
                    // An exception from one engine is recorded, and the loop continues with the
                    // next id.
                    result = new EngineApplyResult(false, id, on, ex.GetBaseException().Message);
                }

                all.Add(result);
                if (result.Succeeded) continue;

                failed.Add(result);
                // A failed stop stays in failed but never reaches entitledFailed.
                if (!on) continue;

                bool licensed = true;
                // If the entitlement check throws, licensed stays true and the failure is kept.
                // Example: Camera on but not in the plan is refused by the plan gate and lands in
                // failed only. Camera on, in the plan, but failing to start lands in both lists.
                try { licensed = isEngineEntitled(id); } catch { }
                if (licensed) entitledFailed.Add(result);
            }

            return new EngineReconcileResult(all, failed, entitledFailed);
        }
    }
}
