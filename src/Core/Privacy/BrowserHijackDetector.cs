/*
 * Watches browser-policy registry keys in both HKLM and HKCU, plus Firefox's policies.json, and
 * turns suspicious writes into high-severity threats. Start builds a polling RegistryMonitor over
 * each key in BrowserPolicyKeys, subscribes OnRegistryChanged and attaches the Firefox file
 * watcher. Registry changes must pass a high-risk filter before reaching Raise, while any write to
 * or creation of the Firefox file goes straight to Raise. Raise builds one ThreatInfo, logs it,
 * records a defense signal, fires ThreatDetected and forwards the threat to the engine's threat
 * actions. The _running flag gates Start and is cleared by Stop, which also runs when Start fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Threading;
using Quarivio.Core.Behavioral;
using Quarivio.Core.Logging;
using Quarivio.Core.ThreatIntel;
using Quarivio.Models;
using Microsoft.Win32;
using ThreatSeverity = Quarivio.Models.ThreatSeverity;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Monitors browser policy/config hives for unauthorized writes — a common
    /// ad-fraud and persistence technique. Changes to high-risk values raise a
    /// policy-hijack threat that is logged, recorded as a defense signal and handed
    /// to the threat actions.
    /// </summary>
    public sealed class BrowserHijackDetector : IDisposable
    {
        /// <summary>
        /// Start registers each path under both LocalMachine and CurrentUser, so these four paths
        /// give up to eight watched keys.
        /// </summary>
        private static readonly HashSet<string> BrowserPolicyKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"SOFTWARE\Policies\Google\Chrome",
            @"SOFTWARE\Policies\Microsoft\Edge",
            @"SOFTWARE\Policies\BraveSoftware\Brave",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings"
        };

        /// <summary>
        /// These names are compared case-insensitively against the changed value name, and a change
        /// to any other value under a watched key is ignored.
        /// </summary>
        private static readonly HashSet<string> HighRiskValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ExtensionInstallForcelist",
            "ExtensionInstallSources",
            "ProxyServer",
            "ProxyEnable",
            "ProxyOverride",
            "AutoConfigURL",
            "HomepageLocation",
            "RestoreOnStartupURLs",
            "NewTabPageLocation"
        };

        private RegistryMonitor _monitor;
        private FileSystemWatcher _firefoxWatcher;
        /// <summary>
        /// The flag is 1 while started and 0 otherwise, and it is swapped atomically so two
        /// concurrent Start calls cannot both build a monitor.
        /// </summary>
        private int _running;

        public event EventHandler<ThreatInfo> ThreatDetected;
        /// <summary>
        /// True only when the flag is set and the monitor itself reports running, so a monitor that
        /// failed or stopped reads as not running.
        /// </summary>
        public bool IsRunning => Volatile.Read(ref _running) == 1 && _monitor?.IsRunning == true;

        /// <summary>Number of registry paths currently watched.</summary>
        internal int ActiveRegistryPathCount => _monitor?.GetMonitoredPaths().Count ?? 0;
        public string LastRuntimeError { get; private set; }

        public void Start()
        {
            // A second Start while already running returns at once and leaves the existing monitor
            // untouched.
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            try
            {
                _monitor = new RegistryMonitor(pollIntervalMs: 2500, includeDefaultPaths: false);
                foreach (var p in BrowserPolicyKeys)
                {
                    // Each registration is caught on its own, so one key that cannot be added does
                    // not stop the rest from being watched.
                    try { _monitor.AddMonitoredPath(RegistryHive.LocalMachine, p, valuesOnly: false); } catch { }
                    try { _monitor.AddMonitoredPath(RegistryHive.CurrentUser, p, valuesOnly: false); } catch { }
                }
                _monitor.RegistryChanged += OnRegistryChanged;
                _monitor.Start();

                AttachFirefoxWatcher();
                LastRuntimeError = null;
                try { EventLogger.Instance.Info("BrowserHijackDetector", "Watching browser policy keys + Firefox policies.json"); } catch { }
            }
            catch (Exception ex)
            {
                // Stop resets the flag to 0, so after a failed start the caller can call Start
                // again.
                LastRuntimeError = ex.GetBaseException().Message;
                Stop();
                try { EventLogger.Instance.Warning("BrowserHijackDetector", "Start failed: " + ex.Message); } catch { }
            }
        }

        private void AttachFirefoxWatcher()
        {
            try
            {
                var dist = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Mozilla Firefox\distribution");
                // If the Firefox distribution folder does not exist at start time, no watcher is
                // created, and a folder created later is not noticed.
                if (!Directory.Exists(dist)) return;
                _firefoxWatcher = new FileSystemWatcher(dist, "policies.json")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                _firefoxWatcher.Changed += (s, e) => Raise("Firefox policies.json modified", e.FullPath, "Firefox", "policies.json", null);
                _firefoxWatcher.Created += (s, e) => Raise("Firefox policies.json created", e.FullPath, "Firefox", "policies.json", null);
                _firefoxWatcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        private void OnRegistryChanged(object sender, RegistryChange change)
        {
            try
            {
                if (change == null) return;
                // A change counts as high risk by its value name or by sitting under a key whose
                // path contains ExtensionInstallForcelist. For example, value "1" under
                // SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist passes through the
                // path test.
                bool highRisk = (!string.IsNullOrEmpty(change.ValueName) && HighRiskValues.Contains(change.ValueName))
                                || (change.KeyPath ?? "").IndexOf("ExtensionInstallForcelist", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!highRisk) return;

                string browser = InferBrowser(change.KeyPath);
                Raise("Browser policy hijack: " + change.ValueName, change.KeyPath, browser, change.ValueName, change.NewValue);
            }
            catch { }
        }

        private static string InferBrowser(string keyPath)
        {
            if (string.IsNullOrEmpty(keyPath)) return "Unknown";
            // The first substring match wins, so the order of checks decides the result:
            // SOFTWARE\Policies\Microsoft\Edge yields "Edge", and a path matching none of them
            // gives "Browser".
            if (keyPath.IndexOf("Chrome", StringComparison.OrdinalIgnoreCase) >= 0) return "Chrome";
            if (keyPath.IndexOf("Edge", StringComparison.OrdinalIgnoreCase) >= 0) return "Edge";
            if (keyPath.IndexOf("Brave", StringComparison.OrdinalIgnoreCase) >= 0) return "Brave";
            if (keyPath.IndexOf("Internet Settings", StringComparison.OrdinalIgnoreCase) >= 0) return "System proxy";
            return "Browser";
        }

        private void Raise(string title, string subject, string browser, string valueName, string newValue)
        {
            // A new value longer than 200 characters is cut to its first 200 plus "...". A null or
            // empty value, as from the Firefox watcher, adds no arrow part.
            string detail = browser + ": " + (valueName ?? "(unknown)") +
                            (string.IsNullOrEmpty(newValue) ? "" : " -> " + (newValue.Length > 200 ? newValue.Substring(0, 200) + "..." : newValue));
            var threat = new ThreatInfo
            {
                FilePath = subject,
                ThreatName = title,
                Severity = ThreatSeverity.High,
                Type = ThreatType.Generic,
                Description = "Sensitive browser policy was modified. Common malware persistence and ad-fraud technique. " + detail,
                DetectedAt = DateTime.UtcNow,
                Detector = "BrowserHijackDetector"
            };
            MitreTagger.Tag(threat, "T1176");
            try { EventLogger.Instance.Warning("BrowserHijackDetector", detail); } catch { }
            // The signal is keyed by the changed path, and it falls back to the browser name when
            // the path is null.
            DefenseGraph.AddSignal(subject ?? browser, 0, null, null, new DefenseSignal
            {
                Kind = "BrowserHijack",
                Detector = "BrowserHijackDetector",
                Detail = detail,
                Severity = ThreatSeverity.High,
                MitreTechniqueId = "T1176"
            });
            // The event and the threat-action hand-off are each wrapped separately, so a failing
            // subscriber does not keep the threat from reaching the engine.
            try { ThreatDetected?.Invoke(this, threat); } catch { }
            try { QuarivioEngine.ThreatActions?.HandleThreatAsync(threat); } catch { }
        }

        public void Stop()
        {
            // The null checks let Stop run when never started or already stopped, and clearing the
            // fields makes the next Start build fresh instances.
            try { _monitor?.Stop(); _monitor?.Dispose(); } catch { }
            try { if (_firefoxWatcher != null) { _firefoxWatcher.EnableRaisingEvents = false; _firefoxWatcher.Dispose(); } } catch { }
            _monitor = null;
            _firefoxWatcher = null;
            Interlocked.Exchange(ref _running, 0);
        }

        public void Dispose() => Stop();
    }
}
