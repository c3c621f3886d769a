/*
 * Turns each protection engine's settings flag, plan eligibility and live component state into one
 * health row, and bundles the rows into a dashboard snapshot. Lifecycle code reports each on/off
 * request as starting, succeeded or failed into a shared, case-insensitive transition map and
 * raises Changed. CaptureDashboard reads one settings snapshot and builds a row per engine through
 * CaptureEngine. CaptureEngine combines the settings flag, eligibility and transition record with
 * a per-engine RuntimeProbe, which Probe builds from the matching component. The internal Classify
 * methods map plain booleans or component readings to an EngineRuntimeState, so the probe rules
 * can be checked apart from live components.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core
{
    /// <summary>Point-in-time runtime health for every configurable protection engine.</summary>
    public static class ProtectionHealth
    {
        /// <summary>
        /// Last lifecycle request per engine id, with case ignored, so "realtime" and "RealTime"
        /// share one record. The Report methods write it and CaptureEngine reads it; CaptureEngine
        /// removes an entry once a probe shows the engine running. Because it is a
        /// ConcurrentDictionary, reports and captures need no external lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TransitionRecord> _transitions =
            new ConcurrentDictionary<string, TransitionRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// How long a configured-on engine with no heartbeat is shown as Starting rather than
        /// Faulted. The window is measured from the last transition time, or from engine start when
        /// there is no record. Example: a transition at 10:00:00 captured at 10:00:12 is Starting;
        /// captured at 10:00:16 it becomes Faulted.
        /// </summary>
        private static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Raised with a null sender and empty args after each recorded transition. It does not say
        /// which engine changed, so subscribers need to capture a new snapshot. RaiseChanged
        /// swallows handler exceptions, so a failing subscriber cannot break the report call.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// One requested direction, the UTC time of the request and an optional failure message. A
        /// null Error means the request is in flight or has succeeded. Records are replaced whole,
        /// never changed in place, so a reader never sees half of an update.
        /// </summary>
        private sealed class TransitionRecord
        {
            public bool RequestedOn;
            public DateTime AtUtc;
            public string Error;
        }

        /// <summary>
        /// Intermediate result of Probe that CaptureEngine turns into a row. Available false leads
        /// to Unavailable. A non-null FixedState is used as-is and skips the Running, Degraded,
        /// transition-error and grace-window logic. Otherwise Running and Degraded choose between
        /// Healthy and Degraded, and a stopped runtime falls through to the transition and grace
        /// checks.
        /// </summary>
        private sealed class RuntimeProbe
        {
            public bool Available;
            public bool Running;
            public bool Degraded;
            /// <summary>
            /// Null means CaptureEngine decides the state from Running, Degraded and the transition
            /// record. Any value ends the decision at once.
            /// </summary>
            public EngineRuntimeState? FixedState;
            public string Detail;
        }

        /// <summary>
        /// Stores the request with a fresh timestamp and no error. Any earlier failure text
        /// disappears and the StartGrace window starts again. A null or empty id is ignored, and in
        /// that case Changed is not raised.
        /// </summary>
        public static void ReportTransitionStarting(string id, bool requestedOn)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // The indexer adds or replaces the record, so only the newest request per engine is
            // kept.
            _transitions[id] = new TransitionRecord
            {
                RequestedOn = requestedOn,
                AtUtc = DateTime.UtcNow,
                Error = null
            };
            RaiseChanged();
        }

        /// <summary>
        /// A completed off request needs no grace window or error, so its record is dropped. A
        /// completed on request gets a fresh record stamped now. The row then shows Starting until
        /// the probe reports running, which also clears the record, or until StartGrace passes.
        /// </summary>
        public static void ReportTransitionSucceeded(string id, bool requestedOn)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // An off success must not leave a record behind. The configured-off branch of
            // CaptureEngine reads an off record only for its error text.
            if (!requestedOn)
            {
                TransitionRecord ignored;
                _transitions.TryRemove(id, out ignored);
            }
            else
            {
                _transitions[id] = new TransitionRecord
                {
                    RequestedOn = true,
                    AtUtc = DateTime.UtcNow,
                    Error = null
                };
            }
            RaiseChanged();
        }

        /// <summary>
        /// Only the top-level Message is kept; inner exceptions are not unwrapped. A null exception
        /// becomes a fixed generic message.
        /// </summary>
        public static void ReportTransitionFailed(string id, bool requestedOn, Exception error)
        {
            ReportTransitionFailed(id, requestedOn, error == null ? "unknown transition failure" : error.Message);
        }

        /// <summary>
        /// Blank or whitespace text is replaced with a generic message. CaptureEngine treats an
        /// empty Error as "no failure", so without this a failed request could look pending or
        /// successful.
        /// </summary>
        public static void ReportTransitionFailed(string id, bool requestedOn, string error)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // The failure keeps the requested direction. An off failure appears in CaptureEngine's
            // configured-off branch, and an on failure appears as Faulted whenever the probe is
            // not running.
            _transitions[id] = new TransitionRecord
            {
                RequestedOn = requestedOn,
                AtUtc = DateTime.UtcNow,
                Error = string.IsNullOrWhiteSpace(error) ? "unknown transition failure" : error
            };
            RaiseChanged();
        }

        /// <summary>Capture the dashboard in one evidence-bound frame.</summary>
        public static ProtectionHealthSnapshot CaptureDashboard()
        {
            // The generation comes from the same SnapshotCurrent call as the settings, so the
            // snapshot's SettingsGeneration matches the values used to build its rows.
            long generation;
            return CaptureDashboard(QuarivioSettings.SnapshotCurrent(out generation), generation);
        }

        /// <summary>
        /// Lets a caller pass a settings instance and generation directly. A null settings throws.
        /// The generation is passed through unchecked and stored on the snapshot.
        /// </summary>
        internal static ProtectionHealthSnapshot CaptureDashboard(QuarivioSettings settings, long settingsGeneration)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Wraps CaptureEngine so that every row checks eligibility against this snapshot's
            // LicenseTier through eligibleOverride. Without it, CaptureEngine would ask
            // PlanCatalog about the current tier for each row, which could differ from the
            // settings used for the row's configured flag.
            Func<string, string, bool, bool, bool, ProtectionCapabilityKind, EngineHealthEntry> entry =
                (id, displayName, configured, recommended, critical, kind) =>
                    CaptureEngine(id, displayName, configured, recommended, critical, kind,
                        PlanCatalog.IsEngineAllowedForTier(id, settings.LicenseTier));

            // Each row passes id, display name, configured flag, recommended, critical and
            // capability kind. Each id must match a case in Probe exactly, because that switch is
            // case-sensitive; an unmatched id gets the default Missing probe and shows
            // Unavailable. Rows with recommended false, such as Tracker, FleetIoc and
            // LlmAdversary, and Visibility rows are left out of the snapshot's score. DefenseGraph
            // counts as Preventive only when graduated containment is enabled in this same
            // settings snapshot.
            List<EngineHealthEntry> entries = new List<EngineHealthEntry>
            {
                entry("RealTime", "Real-time protection", settings.RealTimeEnabled, true, true,
                    ProtectionCapabilityKind.Preventive),
                entry("Firewall", "Firewall", settings.FirewallEnabled, true, true,
                    ProtectionCapabilityKind.Preventive),
                entry("Behavior", "Behavior profiler", settings.BehaviorProfilerEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("USB", "USB scanner", settings.UsbScannerEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("HidGuard", "HID injection monitor", settings.HidInjectionDetectorEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("Honeypot", "Ransomware decoy sensor", settings.HoneypotEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("Execution", "Post-launch known-hash containment", settings.ExecutionGateEnabled, true, true,
                    ProtectionCapabilityKind.Preventive),
                entry("Fileless", "Suspicious command and script monitor", settings.FilelessDetectorEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("Keylogger", "Keylogger scan sensor", settings.KeyloggerDetectorEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("CookieTheft", "Cookie and credential-store monitor", settings.CookieTheftGuardEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("BrowserHijack", "Browser policy monitor", settings.BrowserHijackDetectorEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("Camera", "Camera and microphone monitor", settings.CameraGuardEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("Clipboard", "Clipboard change advisor", settings.ClipboardGuardEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("Tracker", "Tracker blocker", settings.TrackerBlockerEnabled, false, false,
                    ProtectionCapabilityKind.Preventive),
                entry("CryptoMiner", "Crypto miner detector", settings.CryptoMinerDetectorEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("SupplyChain", "Supply chain trust", settings.SupplyChainValidatorEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("Amsi", "AMSI script scanner", settings.AmsiClientEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("DownloadIntercept", "Download interceptor", settings.DownloadInterceptEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("EmailScan", "Email attachment scanner", settings.EmailScanningEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("RansomCorrelator", "Ransom correlator", settings.RansomCorrelatorEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("BootGuard", "Boot sector guard", settings.BootSectorGuardEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("PatchGuard", "System binary integrity", settings.LivePatchGuardEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("HardwareAttestation", "Local hardware posture", settings.HardwareAttestationEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("SelfHealing", "Self-healing core", settings.SelfHealingEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("SelfDefense", "Self-defense shield", settings.SelfDefenseEnabled, true, true,
                    ProtectionCapabilityKind.Preventive),
                entry("LAN", "LAN protection", settings.LanProtectionEnabled, true, false,
                    ProtectionCapabilityKind.Preventive),
                entry("DefenseGraph", "Defense graph correlator", settings.DefenseGraphEnabled, true, false,
                    settings.GraduatedContainmentEnabled
                        ? ProtectionCapabilityKind.Preventive
                        : ProtectionCapabilityKind.Visibility),
                entry("FleetIoc", "Local IOC preview", settings.FleetIocSharingEnabled, false, false,
                    ProtectionCapabilityKind.Visibility),
                entry("ZeroTrust", "Post-launch execution scoring", settings.ZeroTrustExecutionEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("Provenance", "Observed file provenance", settings.FileProvenanceEnabled, true, false,
                    // Provenance is user-mode real-time observation, not a kernel interceptor or
                    // standalone response. DefenseGraph may use it as corroboration; it cannot block.
                    ProtectionCapabilityKind.Visibility),
                entry("PredictProp", "Predictive fleet correlation", settings.PredictivePropagationEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("Deception", "Distributed deception sensor", settings.DistributedDeceptionEnabled, true, false,
                    ProtectionCapabilityKind.Visibility),
                entry("LlmAdversary", "Adversarial LLM detection", settings.LlmAdversaryEnabled, false, false,
                    ProtectionCapabilityKind.Visibility),
                entry("NetGraph", "Network graph anomaly", settings.NetworkGraphAnomalyEnabled, true, false,
                    ProtectionCapabilityKind.Visibility)
            };

            // Stays null unless pause is active. The snapshot uses this set only to turn
            // ActionRequired into Paused when every faulted or unavailable measured engine is in
            // it.
            IReadOnlyCollection<string> pausedRuntimeIds = null;
            // Any exception while reading pause state leaves the set null, so the snapshot is
            // evaluated as if nothing were paused.
            try
            {
                // The null-conditional compared with true treats a missing PauseProtection
                // instance as not paused.
                if (QuarivioEngine.PauseProtection?.IsPaused == true)
                {
                    pausedRuntimeIds = PauseProtectionService.PausedRuntimeIds;
                }
            }
            catch
            {
                // Pause evidence is advisory. Never let a dashboard read change scanner state.
            }

            // Every count, the readiness score and the overall state are computed in the snapshot
            // constructor from these rows.
            return new ProtectionHealthSnapshot(entries, settingsGeneration, pausedRuntimeIds);
        }

        /// <summary>
        /// Builds one row. When the engine is configured off, it checks for a failed off request,
        /// then for a runtime still running, then eligibility. When it is configured on, it checks
        /// eligibility, initialization, the probe result, a recorded error and the grace window.
        /// The off checks come before eligibility, so an engine left off that is still running
        /// shows Faulted even when the plan excludes it. When eligibleOverride is null, eligibility
        /// comes from the current tier.
        /// </summary>
        public static EngineHealthEntry CaptureEngine(string id, string displayName,
            bool configured, bool recommended, bool critical,
            ProtectionCapabilityKind capabilityKind = ProtectionCapabilityKind.Preventive,
            bool? eligibleOverride = null)
        {
            // The override wins when given. CaptureDashboard always supplies one from its settings
            // snapshot.
            bool eligible = eligibleOverride ?? PlanCatalog.IsEngineAllowedForCurrentTier(id);
            TransitionRecord transition;
            // TryGetValue leaves transition null when no request has been reported for this id.
            _transitions.TryGetValue(id, out transition);

            // The configured-off path never probes the component. It only checks that the off
            // request did not fail and that the runtime actually stopped.
            if (!configured)
            {
                // Only a failed off request counts here. A leftover error from an earlier on
                // request does not mark an engine that is now off.
                if (transition != null && !transition.RequestedOn && !string.IsNullOrWhiteSpace(transition.Error))
                {
                    return new EngineHealthEntry(id, displayName, false, eligible, recommended, critical,
                        EngineRuntimeState.Faulted, "Failed to reach the requested off state: " + transition.Error, capabilityKind);
                }

                // Never present a stale success when settings are off but the controller has not yet
                // reconciled the runtime.
                if (QuarivioEngine.IsInitialized)
                {
                    try
                    {
                        // When asked about an off request, a non-blank return value describes what
                        // is still running; a null or blank result means the runtime stopped. The
                        // check is skipped before the engine initializes.
                        var residual = EngineControl.VerifyImmediateRuntimeState(id, requestedOn: false);
                        if (!string.IsNullOrWhiteSpace(residual))
                        {
                            var observedDetail = residual;
                            return new EngineHealthEntry(id, displayName, false, eligible, recommended, critical,
                                EngineRuntimeState.Faulted,
                                "Requested off, but the protection runtime is still active: " + observedDetail, capabilityKind);
                        }
                    }
                    catch (Exception runtimeAuditError)
                    {
                        // GetBaseException shows the innermost cause when the verification error
                        // wraps another exception.
                        return new EngineHealthEntry(id, displayName, false, eligible, recommended, critical,
                            EngineRuntimeState.Faulted,
                            "Requested off, but runtime stop verification failed: " + runtimeAuditError.GetBaseException().Message,
                            capabilityKind);
                    }
                }

                // Not in the plan and switched off: both configured and eligible are reported
                // false.
                if (!eligible)
                {
                    return new EngineHealthEntry(id, displayName, false, false, recommended, critical,
                        EngineRuntimeState.NotIncluded, "Not included in the current plan", capabilityKind);
                }

                // Reached only when the engine is eligible, no off failure is recorded and no
                // running runtime was found.
                return new EngineHealthEntry(id, displayName, false, true, recommended, critical,
                    EngineRuntimeState.Off, "Configured off", capabilityKind);
            }

            // Configured on but not in the plan: configured stays true so the row keeps the user's
            // setting. The snapshot leaves the row unmeasured because IsEligible is false.
            if (!eligible)
            {
                return new EngineHealthEntry(id, displayName, true, false, recommended, critical,
                    EngineRuntimeState.NotIncluded, "Not included in the current plan", capabilityKind);
            }

            // Before initialization no probe runs, and every enabled, eligible engine is shown as
            // Starting whatever the grace window says.
            if (!QuarivioEngine.IsInitialized)
            {
                return new EngineHealthEntry(id, displayName, true, true, recommended, critical,
                    EngineRuntimeState.Starting, "Protection engine is initializing", capabilityKind);
            }

            // Any exception a component throws while being probed becomes a Faulted row carrying
            // that exception's message. A probe error never escapes the capture.
            RuntimeProbe probe;
            try
            {
                probe = Probe(id);
            }
            catch (Exception ex)
            {
                return new EngineHealthEntry(id, displayName, true, true, recommended, critical,
                    EngineRuntimeState.Faulted, "Health probe failed: " + ex.Message, capabilityKind);
            }

            // A recorded transition error takes priority over the probe's own detail. Example: a
            // failed on request that says "access denied", followed by a Missing probe, shows
            // "access denied" instead of "was not constructed".
            if (!probe.Available)
            {
                return new EngineHealthEntry(id, displayName, true, true, recommended, critical,
                    EngineRuntimeState.Unavailable,
                    transition == null || string.IsNullOrEmpty(transition.Error)
                        ? (probe.Detail ?? "Engine component is unavailable")
                        : transition.Error,
                    capabilityKind);
            }

            // The probe's fixed verdict is returned with its detail. This path neither reads nor
            // removes the transition record, so any stored error stays until a running probe or a
            // new report replaces it.
            if (probe.FixedState.HasValue)
            {
                return new EngineHealthEntry(id, displayName, true, true, recommended, critical,
                    probe.FixedState.Value, probe.Detail, capabilityKind);
            }

            // A live heartbeat proves the last request took effect, so the record is removed. A
            // later failure then needs a new report to show. If the probe gives no detail, a
            // default text matching Degraded or Healthy is used.
            if (probe.Running)
            {
                TransitionRecord cleared;
                _transitions.TryRemove(id, out cleared);
                return new EngineHealthEntry(id, displayName, true, true, recommended, critical,
                    probe.Degraded ? EngineRuntimeState.Degraded : EngineRuntimeState.Healthy,
                    probe.Detail ?? (probe.Degraded ? "Running with reduced coverage" : "Runtime heartbeat is healthy"),
                    capabilityKind);
            }

            // The probe reports the engine stopped and the last request failed, so the failure
            // text is shown instead of waiting out the grace window.
            if (transition != null && !string.IsNullOrEmpty(transition.Error))
            {
                return new EngineHealthEntry(id, displayName, true, true, recommended, critical,
                    EngineRuntimeState.Faulted, transition.Error, capabilityKind);
            }

            // A DateTime.MinValue start, meaning no transition and an unset engine start time,
            // skips the grace window and falls through to Faulted. Example: a request at 12:00:05
            // captured at 12:00:14 is 9 s old, which is within 15 s, so the row shows Starting.
            DateTime started = transition != null ? transition.AtUtc : QuarivioEngine.StartedAtUtc;
            if (started != DateTime.MinValue && DateTime.UtcNow - started <= StartGrace)
            {
                return new EngineHealthEntry(id, displayName, true, true, recommended, critical,
                    EngineRuntimeState.Starting, "Waiting for runtime heartbeat", capabilityKind);
            }

            // Enabled, eligible, initialized, probe available, not running, no recorded error, and
            // past the grace window.
            return new EngineHealthEntry(id, displayName, true, true, recommended, critical,
                EngineRuntimeState.Faulted, "Configured on, but no runtime heartbeat is present", capabilityKind);
        }

        /// <summary>
        /// Maps an engine id to checks on its live component. The switch compares ids with case,
        /// unlike the transition map. Unknown ids reach the default Missing probe. Most cases
        /// return Fixed, so the probe's state is final. Cases that return Resident hand a stopped
        /// runtime back to CaptureEngine's grace and transition logic.
        /// </summary>
        private static RuntimeProbe Probe(string id)
        {
            switch (id)
            {
                case "RealTime":
                    return ProbeRealTime();
                case "Firewall":
                {
                    // Each firewall flag below is guarded by the null check, so a missing
                    // component passes all false and the classifier returns Unavailable before
                    // reading the other flags.
                    FirewallEngine firewall = QuarivioEngine.Firewall;
                    bool systemEnabled = false;
                    // If Hardening is null, a new SystemHardening instance performs the check. An
                    // exception leaves systemEnabled false, which the classifier reports as a
                    // disabled or unverifiable Windows Firewall.
                    try { systemEnabled = (QuarivioEngine.Hardening ?? new SystemHardening()).IsFirewallEnabled(); }
                    catch { /* Keep the Quarivio-specific fault below. */ }
                    EngineRuntimeState state;
                    string detail;
                    ClassifyFirewallRuntime(
                        firewall != null,
                        firewall != null && firewall.IsEnabled,
                        firewall != null && firewall.IsMonitoring,
                        systemEnabled,
                        firewall != null && firewall.IsElevated,
                        firewall != null && firewall.ThreatIpPersistenceHealthy,
                        firewall != null && firewall.ThreatIpEnforcementHealthy,
                        QuarivioEngine.BruteForce != null,
                        QuarivioEngine.BruteForce != null && QuarivioEngine.BruteForce.IsWatcherActive,
                        out state,
                        out detail);
                    // Fixed makes the classifier's verdict final, including Faulted, without any
                    // grace window.
                    return Fixed(state, detail);
                }
                case "Behavior":
                    return ProbeBehaviorProfiler();
                case "USB":
                    // A null scanner gives an Unavailable row before the classifier is called.
                    if (QuarivioEngine.UsbScanner == null)
                    {
                        return Missing("USB media scanner was not constructed");
                    }
                    {
                        var scanner = QuarivioEngine.UsbScanner;
                        // The classifier decides the state. The detail below then names the first
                        // failed condition, in the same order the classifier checks them.
                        EngineRuntimeState state = ClassifyUsbScanner(scanner);
                        if (state == EngineRuntimeState.Faulted)
                        {
                            // The pipeline is checked first, then AutoScan. Only when both hold is
                            // the runtime error shown, or a generic stopped message when none was
                            // kept.
                            string stateDetail = !scanner.HasRequiredPipeline
                                ? "ScanEngine analysis or the verified ThreatActionEngine response sink is unavailable"
                                : (!scanner.AutoScan
                                    ? "Automatic removable-media scanning is disabled"
                                    : (scanner.LastRuntimeError ?? "USB monitoring or its verified scan pipeline is stopped"));
                            return Fixed(EngineRuntimeState.Faulted, stateDetail);
                        }

                        // No scan yet is still Healthy, because the classifier treats a null
                        // result as no coverage gap.
                        var result = scanner.LastScanResult;
                        string baseDetail =
                            "Logical-volume arrival monitoring, bounded ScanEngine analysis, and verified threat response are ready";
                        if (result == null)
                        {
                            return Fixed(EngineRuntimeState.Healthy, baseDetail + "; waiting for the first removable-media scan");
                        }

                        // The counters of the latest scan are formatted into one phrase. Example:
                        // "10 completed, 2 skipped, 0 failed, 0 incomplete, 1 detected, 1
                        // response(s) succeeded".
                        string resultDetail =
                            result.FilesScanned + " completed, " +
                            result.FilesSkipped + " skipped, " +
                            result.FailedFiles + " failed, " +
                            result.IncompleteFiles + " incomplete, " +
                            result.ThreatsFound + " detected, " +
                            result.ThreatResponsesSucceeded + " response(s) succeeded";
                        // A result with coverage gaps is the only way this code reaches here as
                        // Degraded. The detail then starts with the gap message and appends
                        // LastError when it is not blank.
                        string coverageDetail = result.HasCoverageGaps
                            ? "The latest removable-media scan had coverage gaps: " + resultDetail +
                              (string.IsNullOrWhiteSpace(result.LastError) ? string.Empty : "; " + result.LastError)
                            : baseDetail + "; latest scan: " + resultDetail;
                        // Here state is Healthy or Degraded, as the classifier returned it.
                        return Fixed(state, coverageDetail);
                    }
                case "HidGuard":
                    // A null detector is reported as missing before any of its properties are
                    // read.
                    if (QuarivioEngine.HidInjectionDetector == null)
                    {
                        return Missing("HID injection guard was not constructed");
                    }
                    // If the detector is running, the row becomes ObserveOnly, which adds nothing
                    // to the readiness score. If it is stopped, it is handed back as a non-running
                    // resident, and the transition error or grace window decides the row.
                    return ObserveOnlyResident(
                        available: true,
                        running: QuarivioEngine.HidInjectionDetector.IsRunning,
                        detail: QuarivioEngine.HidInjectionDetector.IsRunning
                            ? "Keyboard-device arrival monitoring and timing-only injection correlation are active; no input is blocked"
                            : (QuarivioEngine.HidInjectionDetector.LastRuntimeError ?? "HID injection monitoring is stopped"));
                // The correlator classification below also depends on Honeypot.RuntimeReady, so a
                // stopped decoy watcher affects both rows.
                case "Honeypot":
                    if (QuarivioEngine.Honeypot == null)
                    {
                        return Missing("Ransomware honeypot was not constructed");
                    }
                    // A honeypot that is not ready falls through to the transition and grace logic
                    // instead of being marked Faulted at once.
                    if (!QuarivioEngine.Honeypot.RuntimeReady)
                    {
                        return Resident(available: true, running: false,
                            detail: QuarivioEngine.Honeypot.LastRuntimeError
                                ?? "Ransomware honeypot has no active decoy watcher");
                    }
                    return ObserveOnlyResident(
                        available: true,
                        running: true,
                        detail: QuarivioEngine.Honeypot.DecoyCount + " decoy file(s) across " +
                                QuarivioEngine.Honeypot.WatcherCount +
                                " monitored location(s) are active; the sensor requires the ransomware correlator for response");
                case "Execution":
                {
                    // Resident has no Degraded flag, so a running component is always Healthy with
                    // this fixed detail. A stopped one goes to the transition and grace checks.
                    bool available = QuarivioEngine.Execution != null;
                    bool running = QuarivioEngine.Execution?.IsRunning == true;
                    return Resident(
                        available,
                        running,
                        "Post-launch WMI process-start observation and exact known-hash containment are active; no pre-execution gate is installed");
                }
                // A null detector is reported as missing before a health snapshot is taken.
                case "Fileless":
                    if (QuarivioEngine.FilelessDetector == null)
                    {
                        return Missing("Suspicious command and script monitor was not constructed");
                    }
                    // One snapshot is taken so that IsRunning and LastRuntimeError are read as a
                    // consistent pair.
                    FilelessRuntimeSnapshot fileless =
                        QuarivioEngine.FilelessDetector.CaptureRuntimeHealth();
                    // Stopped with a recorded error is Faulted at once. Stopped without an error
                    // goes to CaptureEngine's grace window.
                    if (!fileless.IsRunning && !string.IsNullOrWhiteSpace(fileless.LastRuntimeError))
                    {
                        return Fixed(EngineRuntimeState.Faulted, fileless.LastRuntimeError);
                    }
                    return ObserveOnlyResident(
                        available: true,
                        running: fileless.IsRunning,
                        detail: fileless.IsRunning
                            ? "WMI process-creation command-line observation for PowerShell, WMI, and LOLBin indicators is active; arbitrary memory is not inspected"
                            : "Suspicious command observation is stopped");
                // Passive: ObserveOnly whenever the detector object exists, Unavailable otherwise.
                // No runtime activity is checked.
                case "Keylogger":
                    return Passive(QuarivioEngine.KeyloggerDetector != null,
                        "Passive PE analysis; runs when a file is scanned");
                // The cookie monitor has its own probe method, which also shows reduced coverage
                // while still ObserveOnly.
                case "CookieTheft":
                    return ProbeCookieCredentialCorrelation();
                case "BrowserHijack":
                {
                    // With a null monitor, the null-conditional reads give false and zero, so the
                    // classifier returns Unavailable.
                    var monitor = QuarivioEngine.BrowserHijackDetector;
                    var state = ClassifyBrowserPolicyMonitor(
                        monitor != null,
                        monitor?.IsRunning == true,
                        monitor?.ActiveRegistryPathCount ?? 0);
                    if (state == EngineRuntimeState.Unavailable)
                    {
                        return Missing("Browser policy monitor was not constructed");
                    }
                    if (state == EngineRuntimeState.Faulted)
                    {
                        // Although the classifier says Faulted, the row is handed back as a
                        // stopped resident. CaptureEngine's transition error or grace window
                        // decides whether it shows Starting or Faulted.
                        return Resident(
                            available: true,
                            running: false,
                            detail: monitor.LastRuntimeError ?? "Browser policy monitoring has no active registry path");
                    }
                    // The only remaining state is ObserveOnly.
                    return Fixed(
                        state,
                        monitor.ActiveRegistryPathCount + " browser policy registry path(s) are monitored; changes are reported for corroboration");
                }
                case "Camera":
                    if (QuarivioEngine.CameraGuard == null)
                    {
                        return Missing("Camera and microphone monitor was not constructed");
                    }
                    return ObserveOnlyResident(
                        available: true,
                        running: QuarivioEngine.CameraGuard.IsMonitoring,
                        detail: QuarivioEngine.CameraGuard.IsMonitoring
                            ? "Camera and microphone consent/module observation is active; access is reported rather than blocked"
                            : "Camera and microphone observation is stopped");
                // A null guard is reported as missing before IsMonitoring is read.
                case "Clipboard":
                    if (QuarivioEngine.ClipboardGuard == null)
                    {
                        return Missing("Clipboard change advisor component was not constructed");
                    }
                    // A guard that is not monitoring goes to the grace and transition checks
                    // instead of an immediate fault.
                    if (!QuarivioEngine.ClipboardGuard.IsMonitoring)
                    {
                        return Resident(available: true, running: false,
                            detail: QuarivioEngine.ClipboardGuard.LastRuntimeError ?? "Clipboard monitoring is stopped");
                    }
                    // While monitoring, the row is always ObserveOnly and never adds to the
                    // readiness score.
                    return Fixed(EngineRuntimeState.ObserveOnly,
                        "Advisory clipboard change monitoring is active. It flags rapid cryptocurrency-address replacement patterns but does not attribute the writer, block a process, or edit clipboard content");
                case "Tracker":
                    return ProbeTracker();
                case "CryptoMiner":
                    return ProbeCryptoMinerDetector();
                case "SupplyChain":
                    return ProbeSupplyChainTrust();
                // A null AMSI component is reported as missing before availability is checked.
                case "Amsi":
                    if (QuarivioEngine.Amsi == null)
                    {
                        return Missing("AMSI protection component was not constructed");
                    }

                    // When the Windows provider is unavailable, the row is Degraded only if the
                    // scanner, Yara and heuristics are all constructed. Otherwise it is a stopped
                    // resident that CaptureEngine resolves. LastError is appended when present.
                    if (!QuarivioEngine.Amsi.IsAvailable)
                    {
                        if (QuarivioEngine.Scanner != null && QuarivioEngine.Yara != null && QuarivioEngine.Heuristics != null)
                        {
                            return Fixed(EngineRuntimeState.Degraded,
                                "Windows AMSI provider is unavailable; exact-hash, Yara, heuristic, real-time file, and fileless behavior inspection remain active. Native in-process script submissions have reduced coverage. " +
                                (QuarivioEngine.Amsi.LastError ?? string.Empty));
                        }
                        return Resident(true, false, QuarivioEngine.Amsi.LastError ?? "Windows AMSI is not initialized");
                    }
                    // Not a fixed state: CaptureEngine maps this to Degraded when there are
                    // repeated failures and to Healthy otherwise, and removes the transition
                    // record.
                    return new RuntimeProbe
                    {
                        Available = true,
                        Running = true,
                        Degraded = QuarivioEngine.Amsi.HasRepeatedFailures,
                        Detail = QuarivioEngine.Amsi.HasRepeatedFailures
                            ? QuarivioEngine.Amsi.ConsecutiveFailures + " consecutive AMSI operations failed: " +
                              (QuarivioEngine.Amsi.LastError ?? "unknown native scan failure")
                            : "Windows AMSI is initialized with bounded native scan concurrency"
                    };
                // Download and email rows share one probe; the email row also requires the MIME
                // analyzer.
                case "DownloadIntercept":
                    return ProbePriorityInterception(requireEmailAnalyzer: false);
                case "EmailScan":
                    return ProbePriorityInterception(requireEmailAnalyzer: true);
                case "RansomCorrelator":
                    // The correlator passes its own state, the honeypot's readiness and whether
                    // ThreatActions exists. The classifier checks them in that order.
                    EngineRuntimeState ransomState;
                    string ransomDetail;
                    ClassifyRansomCorrelator(
                        QuarivioEngine.RansomCorrelator != null,
                        QuarivioEngine.RansomCorrelator != null && QuarivioEngine.RansomCorrelator.IsRunning,
                        QuarivioEngine.Honeypot != null && QuarivioEngine.Honeypot.RuntimeReady,
                        QuarivioEngine.ThreatActions != null,
                        out ransomState,
                        out ransomDetail);
                    return Fixed(ransomState, ransomDetail);
                case "BootGuard":
                    return ProbeBootGuard();
                case "PatchGuard":
                    return ProbeSystemBinaryIntegrity();
                case "HardwareAttestation":
                    return ProbeHardwareAttestation();
                // With no detail, a running component shows the default text "Runtime heartbeat is
                // healthy".
                case "SelfHealing":
                {
                    bool available = QuarivioEngine.SelfHealing != null;
                    bool running = QuarivioEngine.SelfHealing?.IsRunning == true;
                    return Resident(available, running);
                }
                case "SelfDefense":
                    return ProbeSelfDefense();
                case "LAN":
                    return ProbeLan();
                // Post-launch scoring uses the behavior profiler as its only observation source,
                // so it is available only when that profiler exists.
                case "ZeroTrust":
                {
                    bool available = QuarivioEngine.Behavior != null;
                    bool running = QuarivioEngine.Behavior?.IsRunning == true;
                    EngineRuntimeState state;
                    string detail;
                    ClassifyZeroTrustObservation(
                        available,
                        running,
                        QuarivioEngine.IsSotaFusionWired,
                        out state,
                        out detail);
                    return Fixed(state, detail);
                }
                case "Provenance":
                {
                    // Storage health is read first, so a storage failure is reported even when the
                    // real-time source is missing.
                    bool storageHealthy = Protection.FileProvenance.StorageHealthy;
                    bool available = QuarivioEngine.RealTime != null;
                    bool running = available && QuarivioEngine.RealTime.RuntimeReady;
                    EngineRuntimeState state;
                    string detail;
                    ClassifyFileProvenance(
                        storageHealthy,
                        available,
                        running,
                        QuarivioEngine.IsSotaFusionWired,
                        out state,
                        out detail);
                    // The storage error is appended only when storage is unhealthy, so the
                    // classifier's Unavailable text is followed by the cause.
                    if (!storageHealthy && !string.IsNullOrWhiteSpace(Protection.FileProvenance.LastStorageError))
                    {
                        detail += ": " + Protection.FileProvenance.LastStorageError;
                    }
                    return Fixed(state, detail);
                }
                case "DefenseGraph":
                    return ProbeDefenseGraph();
                case "FleetIoc":
                    // A null store is reported as missing before IsRunning is read.
                    if (QuarivioEngine.FleetIocs == null)
                    {
                        return Missing("Local IOC preview storage was not constructed");
                    }
                    return ObserveOnlyResident(
                        available: true,
                        running: QuarivioEngine.FleetIocs.IsRunning,
                        detail: QuarivioEngine.FleetIocs.IsRunning
                            ? "Local detections are retained in a bounded on-device IOC preview; federation transport and remote trust are disabled"
                            : "Local IOC preview retention is stopped");
                case "PredictProp":
                    return ProbePredictivePropagation();
                case "Deception":
                    return ProbeDistributedDeception();
                // Always ObserveOnly: Passive is given true, and no component is checked.
                case "LlmAdversary":
                    return Passive(true, "Observe-only adversarial scoring");
                case "NetGraph":
                    return ProbeLocalNetworkGraph();
                // Any id without a case becomes an Unavailable row, unless a recorded transition
                // error supplies the detail.
                default:
                    return Missing("No runtime health probe is registered for this engine");
            }
        }

        /// <summary>
        /// Checks run in this order: component constructed, monitoring running, Windows Firewall
        /// enabled; the first failure decides. Only then are the other shortfalls gathered into one
        /// Degraded detail. Example: not elevated and the watcher constructed but inactive gives
        /// Degraded with "active blocking needs elevation; the Security-log brute-force watcher is
        /// inactive".
        /// </summary>
        internal static void ClassifyFirewallRuntime(
            bool componentConstructed, bool componentEnabled, bool connectionMonitoring,
            bool windowsFirewallEnabled, bool elevated, bool threatPolicyPersistenceHealthy, bool threatPolicyEnforcementHealthy,
            bool logonWatcherConstructed, bool logonWatcherActive,
            out EngineRuntimeState state, out string detail)
        {
            if (!componentConstructed)
            {
                state = EngineRuntimeState.Unavailable;
                detail = "Firewall component was not constructed";
                return;
            }

            // Either a disabled component or stopped monitoring gives the same Faulted result;
            // this check runs before the Windows Firewall state.
            if (!componentEnabled || !connectionMonitoring)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Quarivio connection monitoring is stopped";
                return;
            }

            // A false Windows flag also covers the case where the probe could not read it, because
            // the probe's default is false.
            if (!windowsFirewallEnabled)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Windows Firewall is disabled on at least one profile, or its all-profile state could not be verified; Quarivio rule enforcement is not active";
                return;
            }

            // Every shortfall found below goes on one list, so the Degraded detail names all of
            // them, joined with semicolons.
            var degraded = new List<string>();
            if (!elevated) degraded.Add("active blocking needs elevation");
            if (!threatPolicyPersistenceHealthy) degraded.Add("protected threat-IP state is unavailable and remains fail-closed");
            if (!threatPolicyEnforcementHealthy) degraded.Add("persisted threat-IP decisions are not verified by exact Windows Firewall rule readback");
            // "Inactive" is reported only for a constructed watcher, so each watcher gets at most
            // one message.
            if (!logonWatcherConstructed) degraded.Add("the Security-log brute-force watcher was not constructed");
            else if (!logonWatcherActive) degraded.Add("the Security-log brute-force watcher is inactive");
            if (degraded.Count > 0)
            {
                state = EngineRuntimeState.Degraded;
                detail = "Windows Firewall and connection monitoring are active with reduced coverage: " +
                    string.Join("; ", degraded);
            }
            else
            {
                state = EngineRuntimeState.Healthy;
                detail = "Windows Firewall is enabled on all three profiles; connection monitoring, protected threat-IP policy, exact rule readback, and Security-log observation are ready";
            }
        }

        /// <summary>
        /// Checks in order: constructed, running, honeypot ready, ThreatActions present. A missing
        /// honeypot source is Faulted, because correlation has no input. A missing ThreatActions is
        /// only Degraded, because correlation still runs without the response path.
        /// </summary>
        internal static void ClassifyRansomCorrelator(
            bool correlatorConstructed,
            bool correlatorRunning,
            bool honeypotRuntimeReady,
            bool threatActionsAvailable,
            out EngineRuntimeState state,
            out string detail)
        {
            if (!correlatorConstructed)
            {
                state = EngineRuntimeState.Unavailable;
                detail = "Ransomware correlator was not constructed";
                return;
            }
            if (!correlatorRunning)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Ransomware correlator is stopped";
                return;
            }
            if (!honeypotRuntimeReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Ransomware correlator is subscribed, but its decoy watcher source is not runtime-ready";
                return;
            }
            if (!threatActionsAvailable)
            {
                state = EngineRuntimeState.Degraded;
                detail = "Decoy-burst correlation is active, but exact-process suspend and recovery-first containment are unavailable because ThreatActions was not constructed";
                return;
            }

            state = EngineRuntimeState.Healthy;
            detail = "Decoy-burst correlation, exact open-file attribution, and guarded recovery-first response are ready";
        }

        /// <summary>
        /// The best result is ObserveOnly, never Healthy, so this row never raises the preventive
        /// readiness score. A missing profiler is Unavailable; a stopped profiler or a missing
        /// fusion subscription is Faulted.
        /// </summary>
        internal static void ClassifyZeroTrustObservation(
            bool behaviorProfilerConstructed,
            bool behaviorProfilerRunning,
            bool fusionSubscriptionReady,
            out EngineRuntimeState state,
            out string detail)
        {
            if (!behaviorProfilerConstructed)
            {
                state = EngineRuntimeState.Unavailable;
                detail = "Post-launch scoring has no process-observation source because the behavior profiler was not constructed";
                return;
            }

            if (!behaviorProfilerRunning)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Post-launch scoring is requested, but the behavior profiler observation source is stopped";
                return;
            }

            if (!fusionSubscriptionReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Post-launch scoring has no verified Defense Graph evidence subscription";
                return;
            }

            state = EngineRuntimeState.ObserveOnly;
            detail = "Post-launch process images are bounded, exact-hashed, and scored as advisory evidence; no pre-execution hold or standalone enforcement path is installed";
        }

        /// <summary>
        /// Storage is checked first, so unhealthy provenance storage shows Unavailable even when
        /// real-time is fine. As with post-launch scoring, the best result is ObserveOnly.
        /// </summary>
        internal static void ClassifyFileProvenance(
            bool storageHealthy,
            bool realTimeConstructed,
            bool realTimeRuntimeReady,
            bool fusionSubscriptionReady,
            out EngineRuntimeState state,
            out string detail)
        {
            if (!storageHealthy)
            {
                state = EngineRuntimeState.Unavailable;
                detail = "Protected provenance state is unavailable";
                return;
            }

            if (!realTimeConstructed)
            {
                state = EngineRuntimeState.Unavailable;
                detail = "Observed file provenance has no real-time clean-scan source";
                return;
            }

            if (!realTimeRuntimeReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Observed file provenance is requested, but its real-time clean-scan source is not runtime-ready";
                return;
            }

            if (!fusionSubscriptionReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Observed file provenance has no verified Defense Graph evidence subscription";
                return;
            }

            state = EngineRuntimeState.ObserveOnly;
            detail = "Authenticated user-mode provenance is recorded for eligible files completed by the real-time clean-scan path. Coverage is advisory and does not claim kernel write interception or complete writer attribution";
        }

        /// <summary>
        /// A scanner missing its pipeline, AutoScan or runtime readiness is Faulted. When all three
        /// hold, only a latest result with coverage gaps lowers it to Degraded; a scanner that has
        /// never scanned counts as Healthy.
        /// </summary>
        internal static EngineRuntimeState ClassifyUsbScanner(UsbMediaScanner scanner)
        {
            if (scanner == null) return EngineRuntimeState.Unavailable;
            if (!scanner.HasRequiredPipeline || !scanner.AutoScan || !scanner.RuntimeReady)
            {
                return EngineRuntimeState.Faulted;
            }
            UsbScanResult result = scanner.LastScanResult;
            return result == null || !result.HasCoverageGaps ? EngineRuntimeState.Healthy : EngineRuntimeState.Degraded;
        }

        /// <summary>
        /// A running guard with zero or fewer active watchers is Faulted just as a stopped one is.
        /// The best result is ObserveOnly.
        /// </summary>
        internal static EngineRuntimeState ClassifyCookieTheftGuard(Privacy.CookieTheftGuard guard)
        {
            if (guard == null) return EngineRuntimeState.Unavailable;
            if (!guard.IsRunning || guard.ActiveWatcherCount <= 0) return EngineRuntimeState.Faulted;
            return EngineRuntimeState.ObserveOnly;
        }

        /// <summary>
        /// A runtime error on a guard that is not faulted is appended as reduced coverage, but the
        /// state stays ObserveOnly rather than Degraded.
        /// </summary>
        private static RuntimeProbe ProbeCookieCredentialCorrelation()
        {
            var guard = QuarivioEngine.CookieTheftGuard;
            if (guard == null)
            {
                return Missing("Browser credential-store correlation monitor was not constructed");
            }
            var state = ClassifyCookieTheftGuard(guard);
            if (state == EngineRuntimeState.Faulted)
            {
                return Fixed(state, guard.LastRuntimeError ?? "No supported browser credential-store watcher is active");
            }
            string detail = guard.ActiveWatcherCount +
                " browser credential-store change watcher(s) are active. This is observe-only correlation with process command-line evidence, not proof of a file-open operation";
            if (!string.IsNullOrWhiteSpace(guard.LastRuntimeError))
            {
                detail += "; coverage is reduced: " + guard.LastRuntimeError;
            }
            return Fixed(EngineRuntimeState.ObserveOnly, detail);
        }

        /// <summary>
        /// Reads static counters from the validator. The row is Degraded only when at least one
        /// validation has run and the latest one was incomplete. Before any validation it is
        /// Healthy with a waiting note.
        /// </summary>
        private static RuntimeProbe ProbeSupplyChainTrust()
        {
            if (QuarivioEngine.Scanner == null)
            {
                return Missing("The executable scan pipeline was not constructed");
            }
            long checks = FileAnalysis.SupplyChainValidator.ScanConsumerValidationsTotal;
            DateTime? last = FileAnalysis.SupplyChainValidator.LastValidationUtc;
            if (last.HasValue && !FileAnalysis.SupplyChainValidator.LastValidationComplete)
            {
                return Fixed(EngineRuntimeState.Degraded,
                    "The bounded executable trust stage is connected, but its latest validation was coverage-incomplete: " +
                    (FileAnalysis.SupplyChainValidator.LastDetail ?? "no diagnostic was retained"));
            }
            // The last validation time is shown in local time with the "g" general short format.
            string lastDetail = last == null
                ? "; waiting for the first eligible PE scan"
                : "; last outcome " + FileAnalysis.SupplyChainValidator.LastVerdict + " at " +
                  last.Value.ToLocalTime().ToString("g");
            return Fixed(EngineRuntimeState.Healthy,
                "The executable scanner validates exact SHA-256 identity, embedded Authenticode content, and bounded online chain/revocation evidence for complete PE files up to " +
                16777216L + " bytes with two concurrent trust slots; " +
                checks.ToString("N0") + " PE validation(s) completed" + lastDetail);
        }

        /// <summary>
        /// Reads graduated containment from QuarivioSettings.Current, not from the settings passed
        /// to CaptureDashboard. An exception leaves it false, which leads to the observe-only
        /// verdict.
        /// </summary>
        private static RuntimeProbe ProbeDefenseGraph()
        {
            bool graduatedContainment = false;
            try { graduatedContainment = QuarivioSettings.Current.GraduatedContainmentEnabled; }
            catch { }

            EngineRuntimeState state;
            string detail;
            ClassifyDefenseGraph(graduatedContainment,
                QuarivioEngine.ThreatActions != null,
                QuarivioEngine.IsSotaFusionWired,
                out state,
                out detail);
            return Fixed(state, detail);
        }

        /// <summary>
        /// Send readiness means only that FleetMesh exists. Receive readiness needs both
        /// FleetSupport and FleetDiscovery to exist.
        /// </summary>
        private static RuntimeProbe ProbePredictivePropagation()
        {
            EngineRuntimeState state;
            string detail;
            ClassifyPredictivePropagation(
                QuarivioEngine.Behavior != null && QuarivioEngine.Behavior.IsRunning,
                QuarivioEngine.IsSotaFusionWired,
                QuarivioEngine.FleetMesh != null,
                QuarivioEngine.FleetSupport != null && QuarivioEngine.FleetDiscovery != null,
                out state,
                out detail);
            return Fixed(state, detail);
        }

        /// <summary>
        /// Never Unavailable: each missing source is Faulted, checked in the order behavior
        /// profile, fusion route, fleet mesh. When all are ready it stays ObserveOnly, so it adds
        /// nothing to the readiness score.
        /// </summary>
        internal static void ClassifyPredictivePropagation(
            bool behaviorProfileReady,
            bool fusionRouteReady,
            bool meshSendReady,
            bool meshReceiveReady,
            out EngineRuntimeState state,
            out string detail)
        {
            if (!behaviorProfileReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Predictive correlation is configured, but its local behavior-profile source is stopped";
                return;
            }
            if (!fusionRouteReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Predictive correlation is configured, but its Defense Graph evidence route is not wired";
                return;
            }
            if (!meshSendReady || !meshReceiveReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Predictive correlation is configured, but the authenticated fleet send/receive path is unavailable";
                return;
            }

            state = EngineRuntimeState.ObserveOnly;
            detail = "Authenticated fleet send/receive correlation is ready in observe-only mode; peer similarity can add advisory evidence but cannot harden or block a device";
        }

        /// <summary>
        /// Passes true for the fusion route, so only containment and ThreatActions decide the
        /// result.
        /// </summary>
        internal static void ClassifyDefenseGraph(
            bool graduatedContainmentEnabled,
            bool threatActionsAvailable,
            out EngineRuntimeState state,
            out string detail)
        {
            ClassifyDefenseGraph(graduatedContainmentEnabled, threatActionsAvailable, true, out state, out detail);
        }

        /// <summary>
        /// The fusion route is checked first. With containment off, the result is ObserveOnly
        /// whether or not ThreatActions exists. With containment on and ThreatActions missing, it
        /// is Faulted. Healthy is reachable only with all three ready.
        /// </summary>
        internal static void ClassifyDefenseGraph(
            bool graduatedContainmentEnabled,
            bool threatActionsAvailable,
            bool fusionRouteReady,
            out EngineRuntimeState state,
            out string detail)
        {
            if (!fusionRouteReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Defense Graph fusion subscriptions are unavailable; detector evidence and escalation remediation are not connected";
                return;
            }

            if (!graduatedContainmentEnabled)
            {
                state = EngineRuntimeState.ObserveOnly;
                detail = "Multi-signal correlation is active in observe-only mode; escalations are retained as advisory evidence and cannot call ThreatActions";
                return;
            }

            if (!threatActionsAvailable)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Graduated containment is enabled, but the ThreatActions remediation engine was not constructed; escalation actions are not armed";
                return;
            }

            state = EngineRuntimeState.Healthy;
            detail = "Multi-signal correlation is active; graduated containment policy is armed through the guarded ThreatActions path";
        }

        /// <summary>
        /// The local roster counts as healthy only when it is running, its rotation timer is
        /// active, at least one rotation has succeeded (a non-default timestamp), and at least
        /// three decoys are active. Example: two active decoys make the roster not ready.
        /// </summary>
        private static RuntimeProbe ProbeDistributedDeception()
        {
            int activeDecoys = Protection.DistributedDeception.ActiveDecoyCount;
            bool localRosterHealthy = Protection.DistributedDeception.IsRunning &&
                                      Protection.DistributedDeception.RotationTimerActive &&
                                      Protection.DistributedDeception.LastSuccessfulRotationUtc != default(DateTime) &&
                                      activeDecoys >= 3;
            if (!localRosterHealthy)
            {
                // An unhealthy roster goes to CaptureEngine's grace and transition logic.
                // LastRuntimeError, when set, replaces the text that includes the decoy count.
                return Resident(
                    available: true,
                    running: false,
                    detail: Protection.DistributedDeception.LastRuntimeError ??
                            "The deception roster has no verified successful rotation or its bounded timer is stopped (" +
                            activeDecoys + " active decoys)");
            }

            // An exception reading the setting leaves responders off, so the roster alone decides
            // the state.
            bool respondersRequested = false;
            try { respondersRequested = QuarivioSettings.Current.DeceptionRespondersEnabled; }
            catch { /* Absence is the safe listener-off default. */ }

            // The same runtime error also marks the current roster round. When it is not blank,
            // the row is Degraded instead of ObserveOnly on both the listener-off and listener-on
            // paths.
            string roundDetail = Protection.DistributedDeception.LastRuntimeError;
            if (!respondersRequested)
            {
                EngineRuntimeState state = string.IsNullOrWhiteSpace(roundDetail)
                    ? EngineRuntimeState.ObserveOnly
                    : EngineRuntimeState.Degraded;
                return Fixed(state, activeDecoys +
                    " local decoy identities and the rotation timer are ready; network listeners are opt-in and currently off, so the roster alone does not expose a LAN trap" +
                    (string.IsNullOrWhiteSpace(roundDetail) ? string.Empty : "; roster coverage is reduced: " + roundDetail));
            }

            Protection.TcpDecoyResponder responder = QuarivioEngine.DecoyResponder;
            // A missing responder is Faulted only because listeners were requested.
            if (responder == null)
            {
                return Fixed(EngineRuntimeState.Faulted,
                    "Network decoy listeners were requested but no responder is active");
            }

            // Zero bound ports means every requested bind failed, which is Faulted. One bound port
            // or more is enough for the observe-only verdict.
            int boundPorts = responder.BoundPorts.Count;
            if (boundPorts == 0)
            {
                return Fixed(EngineRuntimeState.Faulted,
                    activeDecoys + " rotating decoy identities are ready, but Windows policy or port ownership prevented every requested user-mode listener bind");
            }

            return Fixed(
                string.IsNullOrWhiteSpace(roundDetail) ? EngineRuntimeState.ObserveOnly : EngineRuntimeState.Degraded,
                activeDecoys + " rotating decoy identities and " + boundPorts +
                " verified user-mode TCP listener(s) are active; touches remain observe-only evidence requiring corroboration" +
                (string.IsNullOrWhiteSpace(roundDetail) ? string.Empty : "; roster coverage is reduced: " + roundDetail));
        }

        /// <summary>
        /// Requires the collector with its timer and the analyzer with its sweep timer. It then
        /// tells a first sample never attempted (Starting) from one that failed (Faulted), and
        /// finally checks that samples are fresh through IsReady.
        /// </summary>
        private static RuntimeProbe ProbeLocalNetworkGraph()
        {
            NetworkMonitor collector = QuarivioEngine.Network;
            if (collector == null)
            {
                return Missing("The background TCP relationship collector was not constructed");
            }

            // One snapshot is taken so that every collector field below comes from the same
            // moment.
            NetworkSamplingHealthSnapshot collectorHealth = collector.CaptureSamplingHealth();
            bool collectorRunning = collectorHealth.IsRunning && collectorHealth.TimerActive;
            bool analyzerRunning = Quarivio.Core.Protection.NetworkGraphAnomaly.IsRunning &&
                                  Quarivio.Core.Protection.NetworkGraphAnomaly.SweepTimerActive;
            // A stopped collector or analyzer is handed to CaptureEngine as a stopped resident,
            // with each stopped part named.
            if (!collectorRunning || !analyzerRunning)
            {
                var stopped = new List<string>();
                if (!collectorRunning) stopped.Add("the TCP collector is stopped");
                if (!analyzerRunning) stopped.Add("the local relationship analyzer or sweep timer is stopped");
                return Resident(true, false, string.Join("; ", stopped));
            }
            // LastSampleAttemptUtc tells "armed, not yet tried" from "tried and failed" before any
            // sample has succeeded.
            if (!collectorHealth.HasSuccessfulSample)
            {
                return collectorHealth.LastSampleAttemptUtc.HasValue
                    ? Fixed(EngineRuntimeState.Faulted, "The TCP collector is armed but its first counter sample failed: " +
                        (collectorHealth.LastSamplingError ?? "no sampling diagnostic was retained"))
                    : Fixed(EngineRuntimeState.Starting, "The TCP collector and analyzer are armed; waiting for the first verified counter sample");
            }
            // A collector that has succeeded before but is now not ready counts as stale, and the
            // count of consecutive failures is shown.
            if (!collectorHealth.IsReady)
            {
                return Fixed(EngineRuntimeState.Faulted,
                    "The TCP collector has no fresh successful sample (" +
                    collectorHealth.ConsecutiveSampleFailures + " consecutive failure(s)): " +
                    (collectorHealth.LastSamplingError ?? "the last successful sample is stale"));
            }

            // The best result is ObserveOnly, with the edge count and sample count shown using N0
            // digit grouping.
            return Fixed(EngineRuntimeState.ObserveOnly,
                "The local TCP collector and bounded stale-edge sweep are active with " +
                Quarivio.Core.Protection.NetworkGraphAnomaly.KnownEdgeCount.ToString("N0") +
                " current-runtime relationship(s); " + collectorHealth.SuccessfulSampleCount.ToString("N0") +
                " verified counter sample(s) completed, most recently " +
                collectorHealth.LastSuccessfulSampleUtc.Value.ToLocalTime().ToString("g") +
                ". Scoring is observe-only and requires corroboration. No persisted 30-day or inbound fleet-summary graph is claimed");
        }

        /// <summary>
        /// Self identity is checked before the response route. Either one missing is Faulted.
        /// ProbeRealTime uses this as a gate before it looks at watchers.
        /// </summary>
        internal static void ClassifyRequiredRealTimeResponse(
            bool selfTrustReady,
            bool responseRouteReady,
            out EngineRuntimeState state,
            out string detail)
        {
            if (!selfTrustReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "Exact current-process self identity is unavailable; safe scanner exclusions and remediation boundaries are not armed";
                return;
            }
            if (!responseRouteReady)
            {
                state = EngineRuntimeState.Faulted;
                detail = "The real-time detection source is not connected to the verified ThreatActions response sink";
                return;
            }
            state = EngineRuntimeState.Healthy;
            detail = "The required self-identity and detection-to-response route are verified";
        }

        /// <summary>
        /// Works like the network collector: stopped sampling goes to the grace logic; no
        /// successful sweep gives Starting or Faulted depending on whether a sweep was tried; a
        /// stale run is Faulted. The best result is ObserveOnly.
        /// </summary>
        private static RuntimeProbe ProbeBehaviorProfiler()
        {
            BehaviorProfiler profiler = QuarivioEngine.Behavior;
            if (profiler == null)
            {
                return Missing("Behavior telemetry profiler was not constructed");
            }

            // One snapshot is taken so that IsRunning, timer and sweep fields agree.
            BehaviorProfilerRuntimeSnapshot health = profiler.CaptureRuntimeHealth();
            if (!health.IsRunning || !health.TimerActive)
            {
                return Resident(true, false, "Behavior telemetry sampling is stopped");
            }
            if (!health.HasSuccessfulSweep)
            {
                // A null last attempt means no sweep has been tried yet, so the row waits as
                // Starting instead of reporting a failure.
                return health.LastSweepAttemptUtc == null
                    ? Fixed(EngineRuntimeState.Starting, "Behavior telemetry is armed; waiting for the first verified process sweep")
                    : Fixed(EngineRuntimeState.Faulted, "The first behavior telemetry sweep failed: " +
                        (health.LastRuntimeError ?? "no sampling diagnostic was retained"));
            }
            // At least one sweep has succeeded, but the runtime is no longer ready, which is
            // reported as stale with the count of consecutive failures.
            if (!health.RuntimeReady)
            {
                return Fixed(EngineRuntimeState.Faulted,
                    "Behavior telemetry has no fresh successful process sweep (" +
                    health.ConsecutiveSweepFailures + " consecutive failure(s)): " +
                    (health.LastRuntimeError ?? "the last successful sweep is stale"));
            }

            return Fixed(EngineRuntimeState.ObserveOnly,
                health.SuccessfulSweepCount.ToString("N0") + " verified process telemetry sweep(s) completed, most recently " +
                health.LastSuccessfulSweepUtc.Value.ToLocalTime().ToString("g") + "; observations require corroboration before response");
        }

        /// <summary>
        /// Same ladder as the behavior profiler, but a fresh run ends as Healthy, not ObserveOnly,
        /// so this row adds to the preventive score.
        /// </summary>
        private static RuntimeProbe ProbeCryptoMinerDetector()
        {
            var detector = QuarivioEngine.CryptoMinerDetector;
            if (detector == null) return Missing("Crypto-miner process telemetry detector was not constructed");
            var health = detector.CaptureRuntimeHealth();
            if (!health.IsRunning || !health.TimerActive) return Resident(true, false, "Crypto-miner process telemetry is stopped");
            if (!health.HasSuccessfulSweep)
            {
                return health.LastSweepAttemptUtc == null
                    ? Fixed(EngineRuntimeState.Starting, "Crypto-miner telemetry is armed; waiting for the first verified process sweep")
                    : Fixed(EngineRuntimeState.Faulted, "The first crypto-miner telemetry sweep failed: " + (health.LastRuntimeError ?? "no sampling diagnostic was retained"));
            }
            if (!health.RuntimeReady)
            {
                return Fixed(EngineRuntimeState.Faulted, "Crypto-miner telemetry has no fresh successful process sweep (" + health.ConsecutiveSweepFailures + " consecutive failure(s)): " + (health.LastRuntimeError ?? "the last successful sweep is stale"));
            }
            return Fixed(EngineRuntimeState.Healthy, health.SuccessfulSweepCount.ToString("N0") + " verified process telemetry sweep(s) completed, most recently " + health.LastSuccessfulSweepUtc.Value.ToLocalTime().ToString("g") + "; sustained CPU and miner-indicator correlation are active");
        }

        /// <summary>
        /// Self identity and the response route are checked first. A stopped watcher then goes to
        /// the grace logic, and an unready runtime is Faulted. Once ready, every shortfall in
        /// response coverage, signatures, exclusions and calibration is gathered into one Degraded
        /// detail.
        /// </summary>
        private static RuntimeProbe ProbeRealTime()
        {
            if (QuarivioEngine.RealTime == null)
            {
                return Missing("Real-time protection component was not constructed");
            }
            EngineRuntimeState responseState;
            string responseDetail;
            ClassifyRequiredRealTimeResponse(
                SelfTrust.HasVerifiedOwnIdentity,
                QuarivioEngine.IsRealTimeResponseRouteWired,
                out responseState,
                out responseDetail);
            if (responseState != EngineRuntimeState.Healthy)
            {
                // Exact self identity and response routing are fail-closed prerequisites even when no
                // filesystem root is active. Fixed(...) bypasses downstream runtime-readiness branches.
                return Fixed(responseState, responseDetail);
            }

            RealTimeProtection realTime = QuarivioEngine.RealTime;
            // A stopped service is handed back as a stopped resident, so the transition error or
            // grace window decides the row. LastRuntimeError is used as the detail when present.
            if (!realTime.IsRunning)
            {
                return Resident(
                    true,
                    false,
                    string.IsNullOrWhiteSpace(realTime.LastRuntimeError)
                        ? "Real-time filesystem watcher is stopped"
                        : realTime.LastRuntimeError);
            }

            // Running but not ready: each known cause is listed. Distinct drops repeated text
            // before joining.
            if (!realTime.RuntimeReady)
            {
                var unready = new List<string>();
                if (realTime.RootWatcherCount <= 0) unready.Add("no fixed-drive watcher is active");
                if (!realTime.ProcessorHealthy) unready.Add("the scan queue processor has stopped");
                if (!string.IsNullOrWhiteSpace(realTime.LastRuntimeError))
                    unready.Add(realTime.LastRuntimeError);
                // This is written out directly instead of calling Fixed, with the same effect:
                // CaptureEngine returns Faulted before reading Running.
                return new RuntimeProbe
                {
                    Available = true,
                    Running = false,
                    FixedState = EngineRuntimeState.Faulted,
                    Detail = "Real-time interception is not ready: " +
                             string.Join("; ", unready.Distinct())
                };
            }

            // Any entry added to problems below makes the row Degraded, not Faulted. Detection
            // keeps counting toward the score, at the Degraded weight.
            var problems = new List<string>();
            if (!string.IsNullOrWhiteSpace(realTime.LastRuntimeError))
            {
                problems.Add(realTime.LastRuntimeError);
            }
            if (realTime.HasRepeatedScanFailures)
            {
                problems.Add(realTime.ConsecutiveScanFailures + " consecutive file scans failed: " +
                             (realTime.LastScanError ?? "unknown scan failure"));
            }
            if (realTime.HasQueueCoverageGap)
            {
                problems.Add(realTime.DroppedScanEventCount +
                             " filesystem event(s) exceeded the bounded scan queue; run a full scan to cover the missed change window");
            }

            // Detection must not present itself as fully protected from a stale or unassured signature
            // baseline.
            SignatureDatabase signatures = QuarivioEngine.Signatures;
            // A missing database or missing health data counts as one problem, and the assurance
            // check below is then skipped.
            SignatureDatabaseHealth signatureHealth = signatures == null ? null : signatures.Health;
            if (signatureHealth == null)
            {
                problems.Add("signature database health is unavailable");
            }
            else if (signatureHealth.State != SignatureDatabaseState.Healthy)
            {
                problems.Add(signatureHealth.Summary);
            }
            // Assurance is checked apart from State, so a healthy baseline that is not
            // release-assured still makes the row Degraded.
            if (signatureHealth != null && !signatureHealth.IsReleaseAssured)
            {
                problems.Add(signatureHealth.AssuranceSummary);
            }

            // A healthy file event without an immediate recovery/response path is presentation-only.
            if (QuarivioEngine.Quarantine == null)
            {
                problems.Add("recovery-first quarantine is unavailable");
            }
            // Both the response engine and quarantine are checked on their own, so each missing
            // one adds its own entry.
            if (QuarivioEngine.ThreatActions == null)
            {
                problems.Add("the verified response engine is unavailable");
            }
            // Exclusions add a problem when the list is missing or when its persistence is
            // unhealthy; each case has its own wording.
            if (QuarivioEngine.AllowList == null)
            {
                problems.Add("protected exclusions are unavailable and remain fail-closed");
            }
            else if (!QuarivioEngine.AllowList.PersistenceHealthy)
            {
                problems.Add("protected exclusions are unhealthy and remain fail-closed");
            }

            // Calibration persistence is read from a static, so this check does not depend on any
            // QuarivioEngine field.
            if (!Reliability.VerdictCalibration.PersistenceHealthy)
            {
                problems.Add("protected verdict calibration is unhealthy and remains fail-closed: " +
                             (Reliability.VerdictCalibration.LastPersistenceError ?? "verification failed"));
            }

            // When degraded is false the healthy detail is used; when it is true every problem is
            // joined with semicolons.
            bool degraded = problems.Count > 0;
            // When signature health is known, the number of accepted signatures is included with
            // N0 grouping.
            string healthyDetail = signatureHealth == null
                ? realTime.RootWatcherCount + " fixed-drive watcher(s) and the scan processor are active"
                : realTime.RootWatcherCount + " fixed-drive watcher(s), the scan processor, and " +
                  signatureHealth.AcceptedEntryCount.ToString("N0") + " validated signatures are ready";

            // Not a fixed state: CaptureEngine turns this into Healthy or Degraded and removes the
            // transition record.
            return new RuntimeProbe
            {
                Available = true,
                Running = true,
                Degraded = degraded,
                Detail = degraded
                    ? "Detection is active with reduced response coverage: " + string.Join("; ", problems)
                    : healthyDetail + "; recovery-first response is ready"
            };
        }

        /// <summary>
        /// Checks in order: baseline unavailable, verification error, no baseline yet, loaded
        /// baseline. The first two are Faulted. A missing baseline uses the classifier state, which
        /// is Starting on this path. A loaded baseline gives a non-fixed probe, so a stopped
        /// monitor goes to the grace logic instead of the classifier's Faulted.
        /// </summary>
        private static RuntimeProbe ProbeBootGuard()
        {
            KernelProtection.BootSectorGuardian guard = QuarivioEngine.BootGuard;
            if (guard == null)
            {
                return Missing("Boot-sector guard was not constructed");
            }
            bool running = guard.IsRunning;
            EngineRuntimeState state = ClassifyBootGuard(guard);
            if (!guard.BaselineAvailable)
            {
                return Fixed(EngineRuntimeState.Faulted,
                    "Protected boot baseline is unavailable: " + (guard.LastVerificationError ?? "verification failed"));
            }
            // Any non-blank verification error is Faulted, with the error text as the detail.
            if (!string.IsNullOrWhiteSpace(guard.LastVerificationError))
            {
                return Fixed(EngineRuntimeState.Faulted, guard.LastVerificationError);
            }
            if (!guard.HasBaseline)
            {
                return Fixed(state,
                    running ? "Protected boot baseline enrollment is pending the first verified observation"
                            : "Protected boot baseline has not been enrolled and monitoring is stopped");
            }
            // Running true leads CaptureEngine to Healthy and removes the transition record.
            // Degraded is never set on this path.
            return new RuntimeProbe
            {
                Available = true,
                Running = running,
                Degraded = false,
                Detail = running
                    ? "Protected boot baseline is loaded and monitoring is active"
                    : "Protected boot baseline is loaded; monitoring is stopped"
            };
        }

        /// <summary>
        /// The state comes from the classifier and the detail is chosen on its own, with LastError
        /// first. Example: running, 12 modules, never verified gives Starting with "12
        /// complete-file baseline(s) are loaded; the first verification is pending".
        /// </summary>
        private static RuntimeProbe ProbeSystemBinaryIntegrity()
        {
            KernelProtection.LivePatchGuard guard = QuarivioEngine.PatchGuard;
            if (guard == null)
            {
                return Missing("System-binary integrity component was not constructed");
            }

            EngineRuntimeState state = ClassifySystemBinaryIntegrity(guard);
            string detail;
            if (!string.IsNullOrWhiteSpace(guard.LastError))
            {
                detail = guard.LastError;
            }
            else if (!guard.IsRunning)
            {
                detail = "Complete on-disk system-binary verification is stopped";
            }
            else if (guard.LastSuccessfulVerificationUtc == DateTime.MinValue)
            {
                detail = guard.ModulesWatched + " complete-file baseline(s) are loaded; the first verification is pending";
            }
            else
            {
                detail = guard.ModulesWatched + " complete on-disk system binary baseline(s) verified at " +
                         guard.LastSuccessfulVerificationUtc.ToLocalTime().ToString("g") + " within " +
                         guard.MaxFileBytes + " byte per-file and " + guard.MaxAggregateBytes +
                         " byte aggregate ceilings";
            }
            return Fixed(state, detail);
        }

        /// <summary>
        /// A stopped guard, or one watching zero or fewer modules, is Faulted. An unready baseline
        /// or a recorded error is Degraded. No successful verification yet (MinValue) is Starting.
        /// Otherwise Healthy.
        /// </summary>
        internal static EngineRuntimeState ClassifySystemBinaryIntegrity(
            KernelProtection.LivePatchGuard guard)
        {
            if (guard == null)
            {
                return EngineRuntimeState.Unavailable;
            }

            if (!guard.IsRunning || guard.ModulesWatched <= 0)
            {
                return EngineRuntimeState.Faulted;
            }
            if (!guard.BaselineReady || !string.IsNullOrWhiteSpace(guard.LastError))
            {
                return EngineRuntimeState.Degraded;
            }
            if (guard.LastSuccessfulVerificationUtc == DateTime.MinValue)
            {
                return EngineRuntimeState.Starting;
            }
            return EngineRuntimeState.Healthy;
        }

        /// <summary>
        /// Shares the real-time service with the real-time row but checks its priority watchers and
        /// queue. When the classifier says Faulted, every cause that applies is listed.
        /// </summary>
        private static RuntimeProbe ProbePriorityInterception(bool requireEmailAnalyzer)
        {
            RealTimeProtection realTime = QuarivioEngine.RealTime;
            if (realTime == null)
            {
                return Missing("Real-time interception component was not constructed");
            }

            // The email row adds the analyzer requirement; otherwise both rows classify the same
            // way.
            EngineRuntimeState state = requireEmailAnalyzer
                ? ClassifyEmailScan(realTime)
                : ClassifyDownloadIntercept(realTime);
            string name = requireEmailAnalyzer ? "Email attachment scanning" : "Download interception";
            if (state == EngineRuntimeState.Faulted)
            {
                var problems = new List<string>();
                if (!realTime.IsRunning) problems.Add("the real-time service is stopped");
                if (!realTime.ProcessorHealthy) problems.Add("the priority scan queue processor is stopped");
                if (realTime.PriorityWatcherCount <= 0) problems.Add("no priority path watcher is active");
                if (requireEmailAnalyzer && !realTime.EmailAnalyzerReady) problems.Add("the MIME analyzer is unavailable");
                return Fixed(EngineRuntimeState.Faulted,
                    name + " is not ready: " + string.Join("; ", problems.Distinct()));
            }

            // The causes listed here follow the classifier's Degraded conditions, so a Degraded
            // state always has at least one cause.
            var degraded = new List<string>();
            if (realTime.HasQueueCoverageGap)
                degraded.Add(realTime.DroppedScanEventCount + " filesystem event(s) exceeded the bounded scan queues");
            if (realTime.WatcherCreationFailures > 0)
                degraded.Add(realTime.WatcherCreationFailures + " watcher creation attempt(s) failed");
            if (realTime.WatcherRecoveryFailures > 0)
                degraded.Add(realTime.WatcherRecoveryFailures + " watcher recovery attempt(s) failed");
            if (!string.IsNullOrWhiteSpace(realTime.LastRuntimeError))
                degraded.Add(realTime.LastRuntimeError);
            if (!realTime.PriorityAmsiReady)
                degraded.Add("Windows AMSI content pre-scan is unavailable; the exact-hash, heuristic, and deep file pipeline remains active");

            // The healthy text can say AMSI is ready because it is used only when no Degraded
            // cause, including a missing AMSI pre-scan, was found.
            string healthyDetail = realTime.PriorityWatcherCount +
                " priority path watcher(s) and the bounded scan queue processor are active";
            if (requireEmailAnalyzer) healthyDetail += "; the MIME analyzer is ready";
            healthyDetail += "; the Windows AMSI content pre-scan is ready";
            return new RuntimeProbe
            {
                Available = true,
                Running = true,
                Degraded = degraded.Count > 0,
                Detail = degraded.Count > 0 ? name + " has reduced coverage: " + string.Join("; ", degraded.Distinct()) : healthyDetail
            };
        }

        /// <summary>
        /// A missing report is Unavailable. Otherwise the state comes from the posture score and
        /// the detail lists all four hardware features.
        /// </summary>
        private static RuntimeProbe ProbeHardwareAttestation()
        {
            KernelProtection.HardwareAttestationReport report = QuarivioEngine.HardwareReport;
            if (report == null)
            {
                return Missing("Local hardware posture collection did not produce a report");
            }

            EngineRuntimeState state = ClassifyHardwareAttestation(report);
            // PlatformReadiness is used when it is not blank; otherwise a label based on the score
            // is shown.
            string summary = string.IsNullOrWhiteSpace(report.PlatformReadiness)
                ? HardwarePostureLabel(report)
                : report.PlatformReadiness;
            string detail = "Hardware posture is " + summary +
                ": Secure Boot " + (report.SecureBoot ? "on" : "off") +
                ", TPM " + (report.TpmPresent ? (report.TpmReady ? "ready" : "not ready") : "absent") +
                ", HVCI " + (report.HvciRunning ? "on" : "off") +
                ", Credential Guard " + (report.CredentialGuardRunning ? "on" : "off");
            return Fixed(state, detail);
        }

        /// <summary>
        /// These wrappers expose each row's rules on their own; both call the shared classifier.
        /// </summary>
        internal static EngineRuntimeState ClassifyDownloadIntercept(RealTimeProtection realTime)
        {
            return ClassifyPriorityInterception(realTime, false);
        }

        internal static EngineRuntimeState ClassifyEmailScan(RealTimeProtection realTime)
        {
            return ClassifyPriorityInterception(realTime, true);
        }

        /// <summary>
        /// Not running, a stopped processor or no priority watcher gives Faulted. For email, a
        /// missing analyzer is also Faulted. Queue gaps, watcher failures, a runtime error or
        /// missing AMSI give Degraded.
        /// </summary>
        private static EngineRuntimeState ClassifyPriorityInterception(
            RealTimeProtection realTime,
            bool requireEmailAnalyzer)
        {
            if (realTime == null)
            {
                return EngineRuntimeState.Unavailable;
            }
            if (!realTime.IsRunning ||
                !realTime.ProcessorHealthy ||
                realTime.PriorityWatcherCount <= 0)
            {
                return EngineRuntimeState.Faulted;
            }
            if (requireEmailAnalyzer && !realTime.EmailAnalyzerReady)
            {
                return EngineRuntimeState.Faulted;
            }
            if (realTime.HasQueueCoverageGap ||
                realTime.WatcherCreationFailures > 0 ||
                realTime.WatcherRecoveryFailures > 0 ||
                !string.IsNullOrWhiteSpace(realTime.LastRuntimeError) ||
                !realTime.PriorityAmsiReady)
            {
                return EngineRuntimeState.Degraded;
            }
            return EngineRuntimeState.Healthy;
        }

        /// <summary>
        /// Uses the four-point score: 3 or 4 is Healthy, 1 or 2 is Degraded, 0 is Faulted. Example:
        /// Secure Boot on, TPM present but not ready, HVCI on, Credential Guard off gives score 2,
        /// which is Degraded and labeled "Adequate".
        /// </summary>
        internal static EngineRuntimeState ClassifyHardwareAttestation(
            KernelProtection.HardwareAttestationReport report)
        {
            if (report == null)
            {
                return EngineRuntimeState.Unavailable;
            }

            int score = HardwarePostureScore(report);
            if (score >= 3)
            {
                return EngineRuntimeState.Healthy;
            }

            // A missing hardware baseline is a visible protection gap, never reported as unavailable.
            return score >= 1 ? EngineRuntimeState.Degraded : EngineRuntimeState.Faulted;
        }

        /// <summary>
        /// The component must exist, be started and watch at least one registry path. The best
        /// result is ObserveOnly.
        /// </summary>
        internal static EngineRuntimeState ClassifyBrowserPolicyMonitor(
            bool componentConstructed,
            bool runtimeStarted,
            int activeRegistryPathCount)
        {
            if (!componentConstructed)
            {
                return EngineRuntimeState.Unavailable;
            }
            if (!runtimeStarted || activeRegistryPathCount <= 0)
            {
                return EngineRuntimeState.Faulted;
            }
            return EngineRuntimeState.ObserveOnly;
        }

        /// <summary>
        /// TPM adds a point only when it is both present and ready, so a TPM that is present but
        /// not ready counts the same as an absent one.
        /// </summary>
        private static int HardwarePostureScore(KernelProtection.HardwareAttestationReport report)
        {
            if (report == null)
            {
                return 0;
            }

            int score = 0;
            if (report.SecureBoot) score++;
            if (report.TpmPresent && report.TpmReady) score++;
            if (report.HvciRunning) score++;
            if (report.CredentialGuardRunning) score++;
            return score;
        }

        /// <summary>
        /// Turns the 0 to 4 score into the label shown when the report has no readiness text.
        /// </summary>
        private static string HardwarePostureLabel(KernelProtection.HardwareAttestationReport report)
        {
            switch (HardwarePostureScore(report))
            {
                case 4: return "Excellent";
                case 3: return "Strong";
                case 2: return "Adequate";
                case 1: return "Weak";
                default: return "Hardware security disabled";
            }
        }

        /// <summary>
        /// An enforcing blocker is running, and Degraded if the last change failed. A blocker
        /// stopped by access policy is Degraded. A healthy but empty policy is Faulted. Anything
        /// else goes to the grace logic as a stopped resident.
        /// </summary>
        private static RuntimeProbe ProbeTracker()
        {
            Privacy.TrackerBlocker blocker = QuarivioEngine.TrackerBlocker;
            if (blocker == null)
            {
                return Missing("Tracker blocker was not constructed");
            }

            if (blocker.IsEnforcing)
            {
                bool degraded = !string.IsNullOrWhiteSpace(blocker.LastRuntimeError);
                return new RuntimeProbe
                {
                    Available = true,
                    Running = true,
                    Degraded = degraded,
                    Detail = degraded
                        ? blocker.EnforcedDomainCount.ToString("N0") +
                          " tracker domains remain enforced, but the last policy transition failed: " +
                          blocker.LastRuntimeError
                        : blocker.EnforcedDomainCount.ToString("N0") +
                          " tracker domains are committed with verified hosts-file readback"
                };
            }

            // This case is Degraded rather than Faulted, and the detail says the existing hosts
            // ACL was left unchanged.
            if (blocker.EnforcementBlockedByAccessPolicy)
            {
                return Fixed(EngineRuntimeState.Degraded,
                    "Tracker categories are configured, but zero domains are enforced because the Windows hosts-file access policy denied the transition. The existing hosts ACL was left unchanged. " +
                    (blocker.LastRuntimeError ?? string.Empty));
            }

            // Healthy enforcement with nothing enforced shows as a fault, since blocking was
            // requested.
            if (blocker.EnforcementHealthy)
            {
                return Fixed(EngineRuntimeState.Faulted,
                    "Tracker blocking is requested, but the verified hosts policy contains zero enforced domains");
            }

            return Resident(true, false, blocker.LastRuntimeError ?? "No verified Tracker hosts-file policy is active");
        }

        /// <summary>
        /// Checks in order: baseline available and no verification error, then enrolled, then
        /// running. A stopped guard with an enrolled baseline is Faulted here, although
        /// ProbeBootGuard does not use this classifier on that path.
        /// </summary>
        internal static EngineRuntimeState ClassifyBootGuard(KernelProtection.BootSectorGuardian guard)
        {
            if (guard == null)
            {
                return EngineRuntimeState.Unavailable;
            }
            if (!guard.BaselineAvailable || !string.IsNullOrWhiteSpace(guard.LastVerificationError))
            {
                return EngineRuntimeState.Faulted;
            }
            if (!guard.HasBaseline)
            {
                // A fresh install or lost baseline is still being verified and enrolled.
                return EngineRuntimeState.Starting;
            }
            return guard.IsRunning ? EngineRuntimeState.Healthy : EngineRuntimeState.Faulted;
        }

        /// <summary>
        /// Counts verified services out of 3, or out of 4 when DNS protection is requested.
        /// Example: DNS requested, LAN ready, DNS active and healthy, ARP running, discovery
        /// stopped gives 3 of 4, which is Degraded. With zero running, Running is false, and
        /// CaptureEngine checks that before Degraded.
        /// </summary>
        private static RuntimeProbe ProbeLan()
        {
            if (QuarivioEngine.Lan == null)
            {
                return Missing("LAN component was not constructed");
            }

            // Reads QuarivioSettings.Current, not the snapshot passed to CaptureDashboard.
            bool dnsRequested = QuarivioSettings.Current.DnsProtectionEnabled;
            int expected = dnsRequested ? 4 : 3;
            int running = 0;

            if (QuarivioEngine.Lan.RuntimeReady) running++;

            // DNS protection is a shared data-plane dependency, not only a dashboard row. Both the
            // observable enabled bit and hosts-file readback must agree before LAN advertises a
            // complete IoT/DNS control plane.
            bool dnsActive = dnsRequested && QuarivioEngine.Dns != null && QuarivioEngine.Dns.IsEnabled;
            // Counts as healthy when DNS is not requested. When it is requested, an inactive or
            // unverified DNS makes the row Degraded and takes over the detail text.
            bool dnsHealthy = !dnsRequested ||
                              (dnsActive && QuarivioEngine.Dns.EnforcementHealthy);
            if (dnsRequested && dnsActive && dnsHealthy) running++;
            if (QuarivioEngine.ArpWatch != null && QuarivioEngine.ArpWatch.IsRunning) running++;
            if (QuarivioEngine.FleetDiscovery != null && QuarivioEngine.FleetDiscovery.IsRunning) running++;
            return new RuntimeProbe
            {
                Available = true,
                Running = running > 0,
                Degraded = (running > 0 && running < expected) || !dnsHealthy,
                Detail = !dnsHealthy
                    ? "DNS enforcement failed: " + (QuarivioEngine.Dns?.LastError ?? "hosts-file verification failed")
                    : (!QuarivioEngine.Lan.RuntimeReady && !string.IsNullOrWhiteSpace(QuarivioEngine.Lan.LastRuntimeError)
                    ? "LAN listener startup failed: " + QuarivioEngine.Lan.LastRuntimeError + "; " + running +
                      " of " + expected + " LAN protection services have a verified runtime state"
                    : running + " of " + expected + " LAN protection services have a verified runtime state")
            };
        }

        /// <summary>
        /// Without verified self identity the row is Faulted before any component is counted. After
        /// that, four components are each counted as constructed and running. The row is Degraded
        /// when fewer than four run or any reports unhealthy, but only if at least one runs; none
        /// running goes to the grace logic.
        /// </summary>
        private static RuntimeProbe ProbeSelfDefense()
        {
            if (!SelfTrust.HasVerifiedOwnIdentity)
            {
                return Fixed(EngineRuntimeState.Faulted,
                    "Exact current-process self identity is unavailable; self-defense recovery cannot verify the protected executable");
            }

            // The expected total stays at four even when fewer components are constructed, so a
            // missing component lowers the running count.
            const int expected = 4;
            int constructed = 0;
            int running = 0;
            var unhealthy = new List<string>();

            if (QuarivioEngine.Shield != null)
            {
                constructed++;
                KernelProtection.ProcessShieldRuntimeSnapshot shieldHealth =
                    QuarivioEngine.Shield.CaptureRuntimeHealth();
                if (shieldHealth.RuntimeReady)
                {
                    running++;
                }
                if (!shieldHealth.IsHealthy)
                {
                    // The shield's coverage detail is preferred, then its runtime error, then a
                    // generic message.
                    unhealthy.Add("process shield: " +
                        (string.IsNullOrWhiteSpace(shieldHealth.CoverageDetail) ? (shieldHealth.LastRuntimeError ?? "native process hardening is not ready") : shieldHealth.CoverageDetail));
                }
            }
            if (QuarivioEngine.Watchdog != null)
            {
                constructed++;
                if (QuarivioEngine.Watchdog.IsRunning) running++;
            }
            if (QuarivioEngine.DirectoryGuard != null)
            {
                constructed++;
                if (QuarivioEngine.DirectoryGuard.IsRunning) running++;
                // Directory guard health is checked only while it runs. A stopped guard already
                // counts against the running total.
                if (QuarivioEngine.DirectoryGuard.IsRunning && !QuarivioEngine.DirectoryGuard.IsHealthy)
                    unhealthy.Add("exact-object recovery: " + (QuarivioEngine.DirectoryGuard.LastError ?? "verification failed"));
            }
            if (QuarivioEngine.StartupEnforcer != null)
            {
                constructed++;
                if (QuarivioEngine.StartupEnforcer.IsRunning) running++;
            }

            // Only when none of the four components exists is the row Unavailable.
            if (constructed == 0)
            {
                return Missing("Self-defense components were not constructed");
            }

            string detail = running + " of " + expected + " self-defense services have a runtime heartbeat";
            if (unhealthy.Count > 0)
            {
                detail += "; unhealthy: " + string.Join("; ", unhealthy);
            }
            // Running needs at least one heartbeat. With zero, Degraded stays false and
            // CaptureEngine uses the transition error or grace window.
            return new RuntimeProbe
            {
                Available = true,
                Running = running > 0,
                Degraded = running > 0 && (running < expected || unhealthy.Count > 0),
                Detail = detail
            };
        }

        /// <summary>
        /// No fixed state and no Degraded flag, so CaptureEngine maps a running resident to Healthy
        /// and a stopped one to Starting or Faulted.
        /// </summary>
        private static RuntimeProbe Resident(bool available, bool running, string detail = null)
        {
            return new RuntimeProbe { Available = available, Running = running, Detail = detail };
        }

        /// <summary>
        /// A missing component becomes Unavailable. A running one is fixed at ObserveOnly. A
        /// stopped one is handed back for the grace logic.
        /// </summary>
        private static RuntimeProbe ObserveOnlyResident(bool available, bool running, string detail)
        {
            if (!available)
            {
                return Missing(detail);
            }
            return running
                ? Fixed(EngineRuntimeState.ObserveOnly, detail)
                : Resident(true, false, detail);
        }

        /// <summary>
        /// Available is always true and Running stays false. CaptureEngine returns the fixed state
        /// before it reads Running.
        /// </summary>
        private static RuntimeProbe Fixed(EngineRuntimeState state, string detail)
        {
            return new RuntimeProbe { Available = true, FixedState = state, Detail = detail };
        }

        /// <summary>
        /// There is no runtime check: ObserveOnly when available, otherwise Unavailable through
        /// CaptureEngine's availability branch.
        /// </summary>
        private static RuntimeProbe Passive(bool available, string detail)
        {
            return new RuntimeProbe
            {
                Available = available,
                FixedState = available ? EngineRuntimeState.ObserveOnly : (EngineRuntimeState?)null,
                Detail = detail
            };
        }

        private static RuntimeProbe Configured(bool available)
        {
            return new RuntimeProbe
            {
                Available = available,
                FixedState = available ? EngineRuntimeState.Configured : (EngineRuntimeState?)null,
                Detail = "Configured; this engine does not yet expose a runtime heartbeat"
            };
        }

        /// <summary>
        /// CaptureEngine shows this detail as Unavailable unless a recorded transition error
        /// replaces it.
        /// </summary>
        private static RuntimeProbe Missing(string detail)
        {
            return new RuntimeProbe { Available = false, Detail = detail };
        }

        /// <summary>
        /// Exceptions from subscribers are swallowed, so a report call always finishes after
        /// updating the map.
        /// </summary>
        private static void RaiseChanged()
        {
            try
            {
                Changed?.Invoke(null, EventArgs.Empty);
            }
            catch
            {
            }
        }
    }
}
