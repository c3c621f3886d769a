/*
 * Drives Windows Firewall through netsh commands and reads managed rules back, either from the COM
 * policy API or from netsh text, keeping an in-memory Rules list that each inventory refresh
 * replaces as a whole. Threat-IP blocks and per-process app rules are decisions held in two
 * protected state stores. Each change is built as a copy, written to its store, and only then
 * swapped into memory; threat-IP blocks are also proven in Windows by counting rule records. A
 * connection poller feeds a sliding-window port-scan detector that can block scanners. Where locks
 * nest, they are taken in the order mutation, persistence, then rule lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Models;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    public class FirewallEngine
    {
        /// <summary>
        /// Every rule this engine creates is named with this prefix followed by the rule ID.
        /// Inventory reads keep only rules whose name starts with it, compared case-insensitively,
        /// so other firewall rules are skipped.
        /// </summary>
        private const string ManagedRuleNamePrefix = "Quarivio_";
        /// <summary>
        /// Upper bound on all rule entries walked during one COM snapshot, managed or not. Crossing
        /// it makes the whole snapshot incomplete instead of partially read.
        /// </summary>
        private const int MaxEnumeratedFirewallRules = 100_000;
        /// <summary>
        /// Upper bound on managed rule records in one snapshot. It is applied while enumerating COM
        /// rules and again when a snapshot is prepared for the Rules list.
        /// </summary>
        private const int MaxManagedFirewallRules = 4_096;

        /// <summary>
        /// Master switch read by AddRuleAsync, BlockThreatIp, ReconcileThreatIpRules,
        /// PollConnections and the app-rule push. It is a plain field, read and written without a
        /// lock.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Guards Rules, _appRules and the rule-inventory status fields.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Guards both persisted decision sets and their health flags. Where the two are nested, it
        /// is taken before _lock.
        /// </summary>
        private readonly object _persistenceLock = new object();
        /// <summary>
        /// Serializes whole threat-IP transactions, meaning a Windows change plus a store commit,
        /// so a block, an unblock and a reconcile cannot interleave. It is the outermost lock and
        /// is taken before _persistenceLock.
        /// </summary>
        private readonly object _threatPolicyMutationLock = new object();
        /// <summary>
        /// Elevation is probed once and the result is cached in these two flags by
        /// EnsureElevationChecked.
        /// </summary>
        private bool _elevationChecked;
        private bool _isElevated;
        /// <summary>
        /// The threat-IP and app-rule decisions live in separate stores, each with its own size
        /// budgets and its own failure state.
        /// </summary>
        private readonly ProtectedDecisionStateStore _threatIpStore;
        private readonly ProtectedDecisionStateStore _appRuleStore;
        /// <summary>
        /// When set, this replaces every netsh call: it receives the argument array and returns the
        /// output, and null counts as a failure. If it is set and no reader override is given,
        /// LoadExistingRulesAsync parses netsh text instead of using COM.
        /// </summary>
        private readonly Func<IReadOnlyList<string>, string>? _netshOverride;
        /// <summary>
        /// When set, this replaces the COM read in the structured inventory path and receives the
        /// token that is cancelled when the timeout wins.
        /// </summary>
        private readonly Func<System.Threading.CancellationToken, RuleInventoryReadResult>?
            _ruleInventoryReaderOverride;
        /// <summary>
        /// Outer time limit on a structured inventory read. The constructor requires it to be
        /// greater than zero and at most one minute.
        /// </summary>
        private readonly TimeSpan _ruleInventoryTimeout;
        /// <summary>
        /// Threat-IP persistence state: whether the store has been read at least once, whether its
        /// last read or write succeeded, and the message kept from the last failure.
        /// </summary>
        private bool _threatIpsStoreLoaded;
        private bool _threatIpsPersistenceHealthy = true;
        private string? _threatIpsPersistenceError;
        /// <summary>
        /// Last reason why threat-IP blocks could not be proven in Windows. It is null while every
        /// stored IP is verified.
        /// </summary>
        private string? _threatIpEnforcementError;
        /// <summary>
        /// Canonical IPs whose bidirectional Windows rule was confirmed by readback. Enforcement
        /// counts as healthy only when this set matches the stored IP keys exactly.
        /// </summary>
        private readonly HashSet<string> _verifiedThreatIpRules = new(StringComparer.OrdinalIgnoreCase);
        private bool _threatIpEnforcementHealthy = true;
        /// <summary>
        /// App-rule persistence state, with the same meaning as the threat-IP fields above.
        /// </summary>
        private bool _appRulesStoreLoaded;
        private bool _appRulesPersistenceHealthy = true;
        private string? _appRulesPersistenceError;
        /// <summary>
        /// Loaded means a refresh has finished, whether it succeeded or failed. Healthy means that
        /// finished refresh produced a verified snapshot.
        /// </summary>
        private bool _ruleInventoryLoaded;
        private bool _ruleInventoryHealthy;
        /// <summary>
        /// Message returned by RuleInventoryError before the first refresh.
        /// </summary>
        private string _ruleInventoryError = "Windows Firewall rule inventory has not been loaded.";
        /// <summary>
        /// Incremented at the start of each refresh. A completion whose generation no longer
        /// matches is dropped, so an older, slower refresh cannot overwrite a newer one.
        /// </summary>
        private long _ruleInventoryRefreshGeneration;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked. It is 1 while a structured read runs on a
        /// pool thread, including a read abandoned after a timeout.
        /// </summary>
        private int _ruleInventoryWorkerActive;
        /// <summary>
        /// Size budgets handed to the stores and checked by the serializers and parsers. Plaintext
        /// payloads are capped at 4 MiB for threat IPs and 8 MiB for app rules, with separate,
        /// larger limits for the stored bytes.
        /// </summary>
        internal const int MaximumThreatIpPlaintextBytes = 4 * 1024 * 1024;
        internal const int MaximumThreatIpStoredBytes = 6 * 1024 * 1024;
        internal const int MaximumAppRulePlaintextBytes = 8 * 1024 * 1024;
        internal const int MaximumAppRuleStoredBytes = 12 * 1024 * 1024;
        /// <summary>
        /// Written as the first payload byte and required on parse. Any other byte makes the
        /// app-rule store unreadable.
        /// </summary>
        private const byte AppRulePayloadVersion = 1;
        /// <summary>
        /// App-rule limits: at most 4,096 rules, IDs of up to 256 UTF-8 bytes, and process strings
        /// of up to 131,072 bytes in the payload.
        /// </summary>
        private const int MaximumAppRules = 4_096;
        private const int MaximumAppRuleIdBytes = 256;
        private const int MaximumProcessBytes = 131_072;

        /// <summary>
        /// Production constructor: uses the production stores and the real netsh and COM paths.
        /// </summary>
        public FirewallEngine()
            : this(CreateProductionThreatIpStore(), CreateProductionAppRuleStore())
        {
        }

        /// <summary>
        /// Test constructor: places both stores under scratchRoot, passes the optional checkpoint
        /// callbacks to the stores, and can replace netsh and the COM reader with delegates.
        /// </summary>
        internal FirewallEngine(
            string scratchRoot,
            Action<string>? threatIpCheckpoint = null,
            Action<string>? appRuleCheckpoint = null,
            Func<IReadOnlyList<string>, string>? netshOverride = null,
            Func<System.Threading.CancellationToken, RuleInventoryReadResult>? ruleInventoryReaderOverride = null,
            TimeSpan? ruleInventoryTimeout = null)
            : this(
                CreateTestThreatIpStore(scratchRoot, threatIpCheckpoint),
                CreateTestAppRuleStore(scratchRoot, appRuleCheckpoint),
                netshOverride,
                ruleInventoryReaderOverride,
                ruleInventoryTimeout)
        {
        }

        /// <summary>
        /// Both stores are required. The inventory timeout defaults to five seconds, and a value of
        /// zero or below, or above one minute, makes construction throw.
        /// </summary>
        private FirewallEngine(
            ProtectedDecisionStateStore threatIpStore,
            ProtectedDecisionStateStore appRuleStore,
            Func<IReadOnlyList<string>, string>? netshOverride = null,
            Func<System.Threading.CancellationToken, RuleInventoryReadResult>? ruleInventoryReaderOverride = null,
            TimeSpan? ruleInventoryTimeout = null)
        {
            _threatIpStore = threatIpStore ?? throw new ArgumentNullException(nameof(threatIpStore));
            _appRuleStore = appRuleStore ?? throw new ArgumentNullException(nameof(appRuleStore));
            _netshOverride = netshOverride;
            _ruleInventoryReaderOverride = ruleInventoryReaderOverride;
            _ruleInventoryTimeout = ruleInventoryTimeout ?? DefaultRuleInventoryTimeout;
            if (_ruleInventoryTimeout <= TimeSpan.Zero || _ruleInventoryTimeout > TimeSpan.FromMinutes(1))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(ruleInventoryTimeout),
                    "The firewall inventory timeout must be greater than zero and no more than one minute.");
            }
        }

        /// <summary>
        /// Reading any of the persistence health properties triggers the lazy first load of its
        /// store, so the first read can perform store I/O.
        /// </summary>
        public bool ThreatIpPersistenceHealthy
        {
            get
            {
                lock (_persistenceLock)
                {
                    EnsureThreatIpsLoadedLocked();
                    return _threatIpsPersistenceHealthy;
                }
            }
        }

        public string? ThreatIpPersistenceError
        {
            get
            {
                lock (_persistenceLock)
                {
                    EnsureThreatIpsLoadedLocked();
                    return _threatIpsPersistenceError;
                }
            }
        }

        /// <summary>
        /// Computed on demand rather than trusting the flag alone. It is false when the store is
        /// unreadable. Otherwise the flag must be set, and if any IPs are stored, each must be in
        /// the verified set. Example: flag set, stored {A, B}, verified {A} gives false.
        /// </summary>
        public bool ThreatIpEnforcementHealthy
        {
            get
            {
                lock (_persistenceLock)
                {
                    if (!EnsureThreatIpsLoadedLocked()) return false;
                    return _threatIpEnforcementHealthy
                        && (_threatIps.Count == 0
                            || (_verifiedThreatIpRules.Count == _threatIps.Count
                                && _threatIps.Keys.All(ip => _verifiedThreatIpRules.Contains(ip))));
                }
            }
        }

        /// <summary>
        /// Unlike the neighbouring properties, this does not trigger a store load, so before the
        /// first load it returns null.
        /// </summary>
        public string? ThreatIpEnforcementError
        {
            get { lock (_persistenceLock) return _threatIpEnforcementError; }
        }

        /// <summary>
        /// App-rule health follows the same lazy first-load rule as the threat-IP properties.
        /// </summary>
        public bool AppRulePersistenceHealthy
        {
            get
            {
                lock (_persistenceLock)
                {
                    EnsureAppRulesLoadedLocked();
                    return _appRulesPersistenceHealthy;
                }
            }
        }

        public string? AppRulePersistenceError
        {
            get
            {
                lock (_persistenceLock)
                {
                    EnsureAppRulesLoadedLocked();
                    return _appRulesPersistenceError;
                }
            }
        }

        internal string ThreatIpsStoragePath => _threatIpStore.StatePath;

        internal string AppRulesStoragePath => _appRuleStore.StatePath;

        public bool RuleInventoryLoaded
        {
            get { lock (_lock) return _ruleInventoryLoaded; }
        }

        /// <summary>
        /// Healthy is reported only after a refresh has finished. During a refresh both flags read
        /// false.
        /// </summary>
        public bool RuleInventoryHealthy
        {
            get { lock (_lock) return _ruleInventoryLoaded && _ruleInventoryHealthy; }
        }

        public string RuleInventoryError
        {
            get { lock (_lock) return _ruleInventoryError; }
        }

        /// <summary>
        /// Probes elevation on first use and returns the cached result afterwards.
        /// </summary>
        public bool IsElevated
        {
            get { EnsureElevationChecked(); return _isElevated; }
        }

        /// <summary>
        /// Setting true checks elevation once and logs a warning when the process is not
        /// administrator, but still enables. Setting false only clears the flag and removes no
        /// rules from Windows.
        /// </summary>
        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (value)
                {
                    EnsureElevationChecked();
                    if (!_isElevated)
                    {
                        try { Quarivio.Core.Logging.EventLogger.Instance.Warning("Firewall", "enabled but Quarivio is not running elevated - netsh rules will fail silently. Re-launch as administrator for active blocking."); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// The flag is set before probing, so later calls return without probing again, and a
        /// failed probe leaves _isElevated false for the engine's lifetime. The test is
        /// Administrator role membership of the current Windows identity.
        /// </summary>
        private void EnsureElevationChecked()
        {
            if (_elevationChecked) return;
            _elevationChecked = true;
            try
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var wp = new System.Security.Principal.WindowsPrincipal(identity);
                _isElevated = wp.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { _isElevated = false; }
        }

        /// <summary>
        /// Managed rules known in memory. AddRuleAsync adds to it and each inventory refresh
        /// replaces it wholesale. Mutations happen under _lock, and the collection raises its
        /// change notifications on whichever thread mutates it.
        /// </summary>
        public ObservableCollection<FirewallRule> Rules { get; } = new();
        /// <summary>
        /// Circuit-breaker deadline: while UtcNow is before it, every netsh call returns null at
        /// once.
        /// </summary>
        private DateTime _circuitOpenUntilUtc = DateTime.MinValue;
        /// <summary>
        /// In-memory projection of the app-rule store. It is replaced by a new list rather than
        /// edited, apart from hit counters bumped by MatchAppRule.
        /// </summary>
        private List<AppRule> _appRules = new();
        /// <summary>
        /// Bounded feed of recent block events, trimmed oldest-first to RecentBlocksCap in
        /// RecordBlock.
        /// </summary>
        private readonly ConcurrentQueue<BlockedConnection> _recentBlocks = new();
        private const int RecentBlocksCap = 50;

        private readonly object _scanLock = new();
        /// <summary>
        /// For each remote IP, the distinct remote ports seen in the last 30 seconds, each with the
        /// time it was first seen. Guarded by _scanLock together with _scanHistory.
        /// </summary>
        private readonly Dictionary<string, List<KeyValuePair<DateTime, int>>> _portHits = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Times at which a scan was detected. Entries older than an hour are dropped when
        /// PortScansLastHour is read.
        /// </summary>
        private readonly System.Collections.Generic.Queue<DateTime> _scanHistory = new();
        /// <summary>
        /// When true, a detected scanner is sent through BlockThreatIp. When false, scans are only
        /// recorded.
        /// </summary>
        public bool AutoBlockPortScanners { get; set; } = true;

        /// <summary>
        /// Probes elevation and force-reloads the threat-IP store. It neither reads the Windows
        /// rule inventory nor verifies stored blocks; those are left to LoadExistingRulesAsync and
        /// ReconcileThreatIpRules.
        /// </summary>
        public void Initialize()
        {
            EnsureElevationChecked();
            LoadThreatIps();
        }

        private static bool IsValidIpOrRange(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            foreach (var part in s.Split(','))
            {
                var p = part.Trim();
                if (p.Length == 0) return false;
                foreach (var c in p)
                {
                    bool ok = (c >= '0' && c <= '9') || c == '.' || c == ':' ||
                              (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') ||
                              c == '/' || c == '-';
                    if (!ok) return false;
                }
            }
            return true;
        }

        private static bool IsValidRuleId(string? value)
        {
            // Rule IDs are limited to 1 to 64 ASCII letters, digits, '_' and '-', which keeps
            // "name=Quarivio_<id>" a single netsh token.
            return Regex.IsMatch(value ?? string.Empty, "^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Accepts "any" in any case, or 1 to 128 comma-separated ports or ranges within 1..65535,
        /// where a range end is not below its start. Examples: "80,443,8000-8080" passes;
        /// "8080-80", "0", "1-2-3" and the trailing-comma form "80," fail.
        /// </summary>
        private static bool IsValidPortSpecification(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (string.Equals(value.Trim(), "any", StringComparison.OrdinalIgnoreCase)) return true;

            var tokens = value.Split(',');
            if (tokens.Length == 0 || tokens.Length > 128) return false;
            foreach (var token in tokens)
            {
                var parts = token.Trim().Split('-');
                if (parts.Length is < 1 or > 2) return false;
                if (!int.TryParse(parts[0], out int first) || first is < 1 or > 65_535) return false;
                if (parts.Length == 2
                    && (!int.TryParse(parts[1], out int second) || second < first || second > 65_535))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts only a rooted local path already in canonical form. UNC and device prefixes and
        /// control characters are refused, and Path.GetFullPath must return the trimmed input
        /// unchanged apart from case. Example: "C:\Tools\app.exe" passes, while
        /// "C:\Tools\..\app.exe" resolves to "C:\Tools\app.exe" and is refused. Any exception from
        /// path handling also means refusal.
        /// </summary>
        private static bool TryNormalizeFirewallProgramPath(string? value, out string? normalized)
        {
            normalized = null;
            try
            {
                if (string.IsNullOrWhiteSpace(value)
                    || value.Length > 32_767
                    || !System.IO.Path.IsPathRooted(value)
                    || value.StartsWith(@"\\", StringComparison.Ordinal)
                    || value.StartsWith(@"\\?\", StringComparison.Ordinal)
                    || value.StartsWith(@"\.\", StringComparison.Ordinal)
                    || value.Any(char.IsControl))
                {
                    return false;
                }

                normalized = System.IO.Path.GetFullPath(value);
                return string.Equals(normalized, value.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the netsh arguments for one direction of a rule. The name is the managed prefix
        /// plus the ID, and any action other than Allow becomes block. A protocol argument is added
        /// only for TCP, UDP and ICMP (as icmpv4), and localport only for TCP and UDP. Example: an
        /// inbound TCP allow on "443" yields dir=in action=allow protocol=tcp localport=443
        /// enable=yes.
        /// </summary>
        private static string[] BuildFirewallRuleArguments(FirewallRule rule, string direction)
        {
            var args = new List<string>
            {
                "advfirewall", "firewall", "add", "rule",
                "name=" + ManagedRuleNamePrefix + rule.Id,
                "dir=" + direction,
                "action=" + (rule.Action == FirewallAction.Allow ? "allow" : "block")
            };
            if (rule.Protocol == FirewallProtocol.TCP) args.Add("protocol=tcp");
            else if (rule.Protocol == FirewallProtocol.UDP) args.Add("protocol=udp");
            else if (rule.Protocol == FirewallProtocol.ICMP) args.Add("protocol=icmpv4");
            if (!string.IsNullOrEmpty(rule.LocalPort) && rule.Protocol != FirewallProtocol.ICMP && rule.Protocol != FirewallProtocol.Any)
                args.Add("localport=" + rule.LocalPort);
            if (!string.IsNullOrEmpty(rule.RemoteAddress)) args.Add("remoteip=" + rule.RemoteAddress);
            if (!string.IsNullOrEmpty(rule.ApplicationPath)) args.Add("program=" + rule.ApplicationPath);
            args.Add("enable=" + (rule.IsEnabled ? "yes" : "no"));
            return args.ToArray();
        }

        /// <summary>
        /// Synchronous wrapper: blocks the calling thread until the async add finishes, including
        /// both netsh calls and the readback.
        /// </summary>
        public bool AddRule(FirewallRule rule) => AddRuleAsync(rule).GetAwaiter().GetResult();

        /// <summary>
        /// Validation runs first, and any failure returns false before Windows is touched; the
        /// order is address, program path, local port, then ID. A valid ApplicationPath is written
        /// back into the caller's rule in canonical form. This happens before the ID check, so a
        /// rule rejected for its ID may already have been changed.
        /// </summary>
        public async Task<bool> AddRuleAsync(FirewallRule rule)
        {
            if (!IsEnabled || rule == null) return false;
            if (!string.IsNullOrEmpty(rule.RemoteAddress) && !IsValidIpOrRange(rule.RemoteAddress))
            {
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("Firewall", "rejected rule " + rule.Id + ": malformed RemoteAddress"); } catch { }
                return false;
            }
            if (!string.IsNullOrEmpty(rule.ApplicationPath))
            {
                if (!TryNormalizeFirewallProgramPath(rule.ApplicationPath, out var normalizedPath))
                {
                    try { Quarivio.Core.Logging.EventLogger.Instance.Warning("Firewall", "rejected rule " + rule.Id + ": ApplicationPath is not a canonical local path"); } catch { }
                    return false;
                }
                rule.ApplicationPath = normalizedPath;
            }
            if (!string.IsNullOrEmpty(rule.LocalPort) && !IsValidPortSpecification(rule.LocalPort))
            {
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("Firewall", "rejected rule " + rule.Id + ": malformed LocalPort"); } catch { }
                return false;
            }
            if (!IsValidRuleId(rule.Id))
            {
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("Firewall", "rejected rule: malformed Id"); } catch { }
                return false;
            }

            // Both and Inbound start with a dir=in call. Both then adds a second dir=out rule
            // under the same name, which is why the readback expects two records.
            var baseDir = rule.Direction == FirewallDirection.Outbound ? "out" : "in";
            var applied = await ExecuteNetshAsync(BuildFirewallRuleArguments(rule, baseDir));
            bool succeeded = applied is not null;
            if (succeeded && rule.Direction == FirewallDirection.Both)
            {
                applied = await ExecuteNetshAsync(BuildFirewallRuleArguments(rule, "out"));
                succeeded = applied is not null;
            }

            // Success needs the exact record count under the rule's name: 2 for Both, 1 otherwise.
            // A failed readback or any other count triggers a delete of every record with that
            // name. For example, an existing record under the same name makes a one-way add read
            // back 2 instead of 1.
            var expectedRuleCount = rule.Direction == FirewallDirection.Both ? 2 : 1;
            var appliedCount = succeeded
                ? await CountAppliedRulesAsync(rule.Id)
                : null;
            if (!succeeded || appliedCount != expectedRuleCount)
            {
                await DeleteRuleFromWindowsAsync(rule.Id);
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("Firewall", "rule " + rule.Id + " failed verified Windows application; partial state was rolled back"); } catch { }
                return false;
            }

            // Rules added here get local time, while rules read back from Windows carry
            // DateTime.MinValue.
            rule.CreatedAt = DateTime.Now;
            lock (_lock) Rules.Add(rule);
            return true;
        }

        public bool RemoveRule(string ruleId) => RemoveRuleAsync(ruleId).GetAwaiter().GetResult();

        /// <summary>
        /// Deletes every Windows record under the managed name, then requires a readback of zero
        /// before dropping the ID from Rules. If the delete or the readback fails, Rules is left
        /// unchanged and false is returned.
        /// </summary>
        private async Task<bool> RemoveRuleAsync(string ruleId)
        {
            if (!IsValidRuleId(ruleId)) return false;
            if (!await DeleteRuleFromWindowsAsync(ruleId)) return false;

            var remaining = await CountAppliedRulesAsync(ruleId);
            if (remaining != 0) return false;

            lock (_lock)
            {
                foreach (var rule in Rules.Where(r => r.Id == ruleId).ToList()) Rules.Remove(rule);
            }
            return true;
        }

        /// <summary>
        /// Changes the enable flag of every Windows record with the managed name, so both
        /// directions of a bidirectional rule change together. The in-memory flag is updated only
        /// when netsh returned output, and no readback is done.
        /// </summary>
        public void EnableRule(string ruleId)
        {
            if (!IsValidRuleId(ruleId)) return;
            var ok = ExecuteNetshAsync(new[] { "advfirewall", "firewall", "set", "rule", "name=" + ManagedRuleNamePrefix + ruleId, "new", "enable=yes" }).GetAwaiter().GetResult();
            if (ok is null) return;
            lock (_lock) { var rule = Rules.FirstOrDefault(r => r.Id == ruleId); if (rule != null) rule.IsEnabled = true; }
        }

        /// <summary>
        /// Mirror of EnableRule with enable=no.
        /// </summary>
        public void DisableRule(string ruleId)
        {
            if (!IsValidRuleId(ruleId)) return;
            var ok = ExecuteNetshAsync(new[] { "advfirewall", "firewall", "set", "rule", "name=" + ManagedRuleNamePrefix + ruleId, "new", "enable=no" }).GetAwaiter().GetResult();
            if (ok is null) return;
            lock (_lock) { var rule = Rules.FirstOrDefault(r => r.Id == ruleId); if (rule != null) rule.IsEnabled = false; }
        }

        /// <summary>
        /// Blocks an address in both directions through a one-off rule with a fresh 32-hex-digit
        /// ID, so repeated calls for one IP create separate rules. Only emptiness is checked here;
        /// AddRule applies the character check and returns false while the engine is disabled.
        /// Unlike BlockThreatIp, nothing is persisted.
        /// </summary>
        public bool BlockIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            var rule = new FirewallRule
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Block " + ip,
                Description = "Blocked IP address",
                Action = FirewallAction.Block,
                Direction = FirewallDirection.Both,
                Protocol = FirewallProtocol.Any,
                RemoteAddress = ip,
                IsEnabled = true,
                CreatedAt = DateTime.Now
            };
            return AddRule(rule);
        }

        public bool UnblockIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            List<FirewallRule> matches;
            lock (_lock)
            {
                matches = Rules
                    .Where(r => string.Equals(r.RemoteAddress, ip, StringComparison.OrdinalIgnoreCase)
                         && r.Action == FirewallAction.Block)
                    .ToList();
            }
            if (matches.Count == 0) return false;

            bool allRemoved = true;
            foreach (var id in matches.Select(r => r.Id).Distinct())
                if (!RemoveRule(id)) allRemoved = false;
            lock (_lock)
            {
                return allRemoved
                    && !Rules.Any(r => string.Equals(r.RemoteAddress, ip, StringComparison.OrdinalIgnoreCase)
                             && r.Action == FirewallAction.Block);
            }
        }

        /// <summary>
        /// Blocks until the refresh finishes. The outcome is read from RuleInventoryLoaded,
        /// RuleInventoryHealthy and RuleInventoryError.
        /// </summary>
        public void LoadExistingRules() => LoadExistingRulesAsync().GetAwaiter().GetResult();

        /// <summary>
        /// Starts a new generation and empties Rules at once, so during a refresh the list is empty
        /// and both status flags are false. The structured COM path is used unless a netsh override
        /// is injected without a reader override. Only in that case is the text of "show rule
        /// name=all" parsed here.
        /// </summary>
        public async Task LoadExistingRulesAsync()
        {
            long generation;
            lock (_lock)
            {
                generation = ++_ruleInventoryRefreshGeneration;
                Rules.Clear();
                _ruleInventoryLoaded = false;
                _ruleInventoryHealthy = false;
                _ruleInventoryError = "Refreshing Windows Firewall rule inventory.";
            }
            if (_ruleInventoryReaderOverride is not null || _netshOverride is null)
            {
                await LoadStructuredRuleInventoryAsync(generation);
                return;
            }

            try
            {
                var output = await ExecuteNetshAsync(new[] { "advfirewall", "firewall", "show", "rule", "name=all" });
                if (string.IsNullOrWhiteSpace(output))
                {
                    SetRuleInventoryFailure(generation, "Windows Firewall returned no readable rule inventory.");
                    return;
                }
                // The reply must have one of two shapes before parsing: exactly one line reading
                // "No rules match the specified criteria.", or at least one "Rule Name:" line and
                // one "Enabled:" line. A no-rules line mixed with other lines, or text with
                // neither shape, fails the whole refresh.
                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                bool noRules = lines.Any(line => string.Equals(line.Trim(), "No rules match the specified criteria.", StringComparison.OrdinalIgnoreCase));
                bool hasRuleRecord = lines.Any(line => line.Trim().StartsWith("Rule Name:", StringComparison.OrdinalIgnoreCase));
                bool hasEnabledRecord = lines.Any(line => line.Trim().StartsWith("Enabled:", StringComparison.OrdinalIgnoreCase));
                if ((noRules && lines.Length != 1) || (!noRules && (!hasRuleRecord || !hasEnabledRecord)))
                {
                    SetRuleInventoryFailure(generation, "Windows Firewall rule inventory could not be verified because the operating-system response format was not recognized.");
                    return;
                }

                // A record starts at each "Rule Name:" line. Non-managed records set current to
                // null, so their fields are skipped. A managed record must supply Direction,
                // Action, Protocol and Enabled before the next record or the end of the text, or
                // the refresh fails. Ports, remote address and program are optional.
                FirewallRule? current = null;
                var parsed = new List<FirewallRule>();
                bool currentDirection = false;
                bool currentAction = false;
                bool currentProtocol = false;
                bool currentEnabled = false;
                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith("Rule Name:", StringComparison.OrdinalIgnoreCase))
                    {
                        if (current != null)
                        {
                            if (!currentDirection || !currentAction || !currentProtocol || !currentEnabled)
                            {
                                SetRuleInventoryFailure(generation, "Windows Firewall rule inventory could not be verified because the injected response was partial or not recognized.");
                                return;
                            }
                            parsed.Add(current);
                        }
                        current = null;
                        currentDirection = currentAction = currentProtocol = currentEnabled = false;
                        // The ID is whatever follows the prefix. It is not validated here, but
                        // TryPrepareRuleInventory rejects IDs that break the rule-ID pattern.
                        var name = line.Substring("Rule Name:".Length).Trim();
                        if (name.StartsWith(ManagedRuleNamePrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            current = new FirewallRule { Id = name.Substring(ManagedRuleNamePrefix.Length), Name = name };
                        }
                        else
                        {
                            current = null;
                        }
                        continue;
                    }
                    if (current == null) continue;
                    // Only "In" and "Out" are accepted, so every parsed record has a single
                    // direction. Any other value fails the refresh.
                    if (line.StartsWith("Direction:", StringComparison.OrdinalIgnoreCase))
                    {
                        var d = line.Substring("Direction:".Length).Trim();
                        if (d.Equals("In", StringComparison.OrdinalIgnoreCase))
                        {
                            current.Direction = FirewallDirection.Inbound;
                            currentDirection = true;
                        }
                        else if (d.Equals("Out", StringComparison.OrdinalIgnoreCase))
                        {
                            current.Direction = FirewallDirection.Outbound;
                            currentDirection = true;
                        }
                        else
                        {
                            SetRuleInventoryFailure(generation, "Windows Firewall rule inventory could not be verified because the injected response was partial or not recognized.");
                            return;
                        }
                    }
                    else if (line.StartsWith("Action:", StringComparison.OrdinalIgnoreCase))
                    {
                        var a = line.Substring("Action:".Length).Trim();
                        if (a.Equals("Allow", StringComparison.OrdinalIgnoreCase)) current.Action = FirewallAction.Allow;
                        else if (a.Equals("Block", StringComparison.OrdinalIgnoreCase)) current.Action = FirewallAction.Block;
                        else
                        {
                            SetRuleInventoryFailure(generation, "Windows Firewall rule inventory could not be verified because the injected response was partial or not recognized.");
                            return;
                        }
                        currentAction = true;
                    }
                    else if (line.StartsWith("Protocol:", StringComparison.OrdinalIgnoreCase))
                    {
                        var p = line.Substring("Protocol:".Length).Trim();
                        // Protocol text is compared after upper-casing. ICMPv4 and ICMPv6 both
                        // collapse to ICMP, and any other value fails the refresh.
                        switch (p.ToUpperInvariant())
                        {
                            case "TCP": current.Protocol = FirewallProtocol.TCP; break;
                            case "UDP": current.Protocol = FirewallProtocol.UDP; break;
                            case "ICMPV4":
                            case "ICMPV6":
                            case "ICMP": current.Protocol = FirewallProtocol.ICMP; break;
                            case "ANY": current.Protocol = FirewallProtocol.Any; break;
                            default:
                                SetRuleInventoryFailure(generation, "Windows Firewall rule inventory could not be verified because the injected response was partial or not recognized.");
                                return;
                        }
                        currentProtocol = true;
                    }
                    else if (line.StartsWith("LocalPort:", StringComparison.OrdinalIgnoreCase)) current.LocalPort = line.Substring("LocalPort:".Length).Trim();
                    else if (line.StartsWith("RemotePort:", StringComparison.OrdinalIgnoreCase)) current.RemotePort = line.Substring("RemotePort:".Length).Trim();
                    else if (line.StartsWith("RemoteIP:", StringComparison.OrdinalIgnoreCase))
                    {
                        var ra = line.Substring("RemoteIP:".Length).Trim();
                        // An exact "Any" leaves RemoteAddress, and below ApplicationPath, null,
                        // the same shape as a rule added without those arguments.
                        if (ra != "Any") current.RemoteAddress = ra;
                    }
                    else if (line.StartsWith("Program:", StringComparison.OrdinalIgnoreCase))
                    {
                        var prog = line.Substring("Program:".Length).Trim();
                        if (prog != "Any") current.ApplicationPath = prog;
                    }
                    else if (line.StartsWith("Enabled:", StringComparison.OrdinalIgnoreCase))
                    {
                        var e = line.Substring("Enabled:".Length).Trim();
                        if (e.Equals("Yes", StringComparison.OrdinalIgnoreCase)) current.IsEnabled = true;
                        else if (e.Equals("No", StringComparison.OrdinalIgnoreCase)) current.IsEnabled = false;
                        else
                        {
                            SetRuleInventoryFailure(generation, "Windows Firewall rule inventory could not be verified because the injected response was partial or not recognized.");
                            return;
                        }
                        currentEnabled = true;
                    }
                }
                if (current != null)
                {
                    if (!currentDirection || !currentAction || !currentProtocol || !currentEnabled)
                    {
                        SetRuleInventoryFailure(generation, "Windows Firewall rule inventory could not be verified because the injected response was partial or not recognized.");
                        return;
                    }
                    parsed.Add(current);
                }
                // Marks every parsed rule as read back from Windows rather than created in this
                // session.
                foreach (var rule in parsed) rule.CreatedAt = DateTime.MinValue;

                // Parsing alone does not admit the result. The same identity, direction, property
                // and duplicate checks as the structured path run before Rules is replaced.
                if (!TryPrepareRuleInventory(parsed, out var prepared, out var preparationError))
                {
                    SetRuleInventoryFailure(generation, preparationError);
                }
                else
                {
                    SetRuleInventorySuccess(generation, prepared);
                }
            }
            catch (Exception ex) { SetRuleInventoryFailure(generation, "Windows Firewall rule inventory could not be verified: " + BoundedRuleInventoryError(ex.Message)); }
        }

        /// <summary>
        /// Applies a finished snapshot only if its generation is still the newest; a stale call
        /// changes nothing. Passing null keeps the current list while marking the inventory
        /// healthy.
        /// </summary>
        private void SetRuleInventorySuccess(long generation, IReadOnlyList<FirewallRule>? replacement)
        {
            lock (_lock)
            {
                if (generation != _ruleInventoryRefreshGeneration) return;
                if (replacement is not null)
                {
                    Rules.Clear();
                    foreach (var rule in replacement) Rules.Add(rule);
                }
                _ruleInventoryLoaded = true;
                _ruleInventoryHealthy = true;
                _ruleInventoryError = null;
            }
        }

        /// <summary>
        /// Also generation-checked: a stale call returns before clearing or logging. A current
        /// failure empties Rules, so callers never see rules from an unverified snapshot, and the
        /// bounded message is logged after the lock is released.
        /// </summary>
        private void SetRuleInventoryFailure(long generation, string error)
        {
            var safeError = BoundedRuleInventoryError(error);
            lock (_lock)
            {
                if (generation != _ruleInventoryRefreshGeneration) return;
                Rules.Clear();
                _ruleInventoryLoaded = true;
                _ruleInventoryHealthy = false;
                _ruleInventoryError = safeError;
            }
            try { EventLogger.Instance.Warning("Firewall", safeError); } catch { }
        }

        /// <summary>
        /// Produces a one-line message of at most 320 characters. CR and LF become spaces, runs of
        /// spaces shrink to one, and longer text is cut to 317 characters plus "...". Example: a
        /// 400-character message yields exactly 320 characters. Blank input becomes a fixed
        /// unavailability message.
        /// </summary>
        private static string BoundedRuleInventoryError(string? value)
        {
            var normalized = string.IsNullOrWhiteSpace(value)
                ? "Windows Firewall rule inventory is unavailable."
                : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized.Length <= 320
                ? normalized
                : normalized.Substring(0, 317) + "...";
        }

        /// <summary>
        /// Runs one bounded structured read. Only one reader may be active per engine. If an
        /// earlier read has not returned, even one abandoned after a timeout, this refresh fails at
        /// once instead of queueing. The worker clears the flag itself when its read returns or
        /// throws.
        /// </summary>
        private async Task LoadStructuredRuleInventoryAsync(long generation)
        {
            if (Interlocked.CompareExchange(ref _ruleInventoryWorkerActive, 1, 0) != 0)
            {
                SetRuleInventoryFailure(
                    generation,
                    "Windows Firewall rule inventory is unavailable because a previous bounded query is still running.");
                return;
            }

            // Two sources: one cancels the worker's read when the timeout wins, and the other
            // cancels the delay when the read wins.
            var readCancellation = new System.Threading.CancellationTokenSource();
            var timeoutCancellation = new System.Threading.CancellationTokenSource();
            var deferredReadCancellationDisposal = false;
            try
            {
                // Runs on a pool thread so the synchronous COM enumeration cannot hold the caller
                // beyond the timeout. The reader override, when present, replaces the COM read.
                var readTask = Task.Run(() =>
                {
                    try
                    {
                        return _ruleInventoryReaderOverride is not null
                            ? _ruleInventoryReaderOverride(readCancellation.Token)
                            : ReadManagedRuleInventoryFromWindows(readCancellation.Token);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _ruleInventoryWorkerActive, 0);
                    }
                });
                var timeoutTask = Task.Delay(_ruleInventoryTimeout, timeoutCancellation.Token);
                var completed = await Task.WhenAny(readTask, timeoutTask);
                // Timeout path: the read is asked to cancel but is not awaited. Its token source
                // is handed to ObserveAbandonedRuleInventoryTask and disposed only once the worker
                // finishes, so the source stays alive while the worker may still use its token.
                if (completed != readTask)
                {
                    readCancellation.Cancel();
                    deferredReadCancellationDisposal = true;
                    ObserveAbandonedRuleInventoryTask(readTask, readCancellation);
                    SetRuleInventoryFailure(
                        generation,
                        "Windows Firewall rule inventory timed out before a complete snapshot was available.");
                    return;
                }
                timeoutCancellation.Cancel();

                // readTask has already completed, so awaiting only unwraps its result or rethrows
                // its exception into the catch below.
                var readResult = await readTask;
                // An incomplete result is never partly applied. Its error text, or a generic
                // message when the result is null, becomes the inventory error.
                if (readResult == null || !readResult.IsComplete)
                {
                    SetRuleInventoryFailure(
                        generation,
                        readResult?.Error
                        ?? "Windows Firewall returned an incomplete structured rule inventory.");
                    return;
                }
                if (!TryPrepareRuleInventory(
                    readResult.Rules,
                    out var preparedRules,
                    out var preparationError))
                {
                    SetRuleInventoryFailure(generation, preparationError);
                    return;
                }
                SetRuleInventorySuccess(generation, preparedRules);
            }
            catch (Exception ex)
            {
                SetRuleInventoryFailure(
                    generation,
                    "Windows Firewall rule inventory could not be verified: "
                    + BoundedRuleInventoryError(ex.GetBaseException().Message));
            }
            finally
            {
                // The timeout delay is always cancelled and disposed. The read source is disposed
                // here only when it was not handed off after a timeout.
                timeoutCancellation.Cancel();
                timeoutCancellation.Dispose();
                if (!deferredReadCancellationDisposal)
                {
                    readCancellation.Dispose();
                }
            }
        }

        /// <summary>
        /// Attaches a continuation that reads a faulted task's Exception, which marks it observed
        /// so it is not reported as unobserved, and then disposes the handed-off token source. With
        /// no task, the source is disposed at once.
        /// </summary>
        private static void ObserveAbandonedRuleInventoryTask(
            Task<RuleInventoryReadResult> task,
            System.Threading.CancellationTokenSource? cancellation)
        {
            if (task == null)
            {
                cancellation?.Dispose();
                return;
            }

            task.ContinueWith(
                completed =>
                {
                    if (completed.IsFaulted)
                    {
                        GC.KeepAlive(completed.Exception);
                    }
                    cancellation?.Dispose();
                },
                System.Threading.CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Validates a snapshot and returns field-by-field copies. It rejects a null source, more
        /// rules than the managed limit, a bad ID or a Name other than prefix plus ID, a direction
        /// other than Inbound or Outbound, undefined enums, oversized or NUL-containing strings,
        /// and the same ID twice in one direction. Example: TB-1 Inbound plus TB-1 Outbound passes,
        /// but a second TB-1 Inbound fails.
        /// </summary>
        private static bool TryPrepareRuleInventory(
            IReadOnlyList<FirewallRule>? source,
            out List<FirewallRule> prepared,
            out string error)
        {
            prepared = new List<FirewallRule>();
            error = null!;
            if (source is null)
            {
                error = "Windows Firewall returned an incomplete structured rule inventory.";
                return false;
            }
            if (source.Count > MaxManagedFirewallRules)
            {
                error = "Windows Firewall returned more Quarivio-managed rules than the bounded inventory permits.";
                return false;
            }
            var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in source)
            {
                if (rule == null
                    || !IsValidRuleId(rule.Id)
                    || !string.Equals(
                        rule.Name,
                        ManagedRuleNamePrefix + rule.Id,
                        StringComparison.OrdinalIgnoreCase))
                {
                    error = "Windows Firewall returned a malformed Quarivio-managed rule identity.";
                    return false;
                }
                if (rule.Direction != FirewallDirection.Inbound
                    && rule.Direction != FirewallDirection.Outbound)
                {
                    error = "Windows Firewall returned an unsupported direction for a Quarivio-managed rule.";
                    return false;
                }
                if (!Enum.IsDefined(typeof(FirewallAction), rule.Action)
                    || !Enum.IsDefined(typeof(FirewallProtocol), rule.Protocol)
                    || !IsBoundedInventoryString(rule.Description)
                    || !IsBoundedInventoryString(rule.LocalPort)
                    || !IsBoundedInventoryString(rule.RemotePort)
                    || !IsBoundedInventoryString(rule.RemoteAddress)
                    || !IsBoundedInventoryString(rule.ApplicationPath))
                {
                    error = "Windows Firewall returned malformed properties for a Quarivio-managed rule.";
                    return false;
                }

                // Windows represents an ordinary "Any" direction as two directional
                // records that share a stable Quarivio rule ID. The identity for a
                // managed rule is therefore strictly ID + resolved direction.
                var directionalIdentity = rule.Id + "|"
                    + ((int)rule.Direction).ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!identities.Add(directionalIdentity))
                {
                    error = "Windows Firewall returned duplicate Quarivio-managed rules for the same direction.";
                    return false;
                }
                prepared.Add(CloneInventoryRule(rule));
            }
            return true;
        }

        /// <summary>
        /// Null is allowed. Otherwise the string must have at most 32,767 characters and no NUL
        /// character.
        /// </summary>
        private static bool IsBoundedInventoryString(string? value)
        {
            return value == null || (value.Length <= 32_767 && value.IndexOf('\0') < 0);
        }

        /// <summary>
        /// Field-by-field copy, so Rules never shares objects with a reader's result or a caller's
        /// list.
        /// </summary>
        private static FirewallRule CloneInventoryRule(FirewallRule rule)
        {
            return new FirewallRule
            {
                Id = rule.Id,
                Name = rule.Name,
                Description = rule.Description,
                Action = rule.Action,
                Direction = rule.Direction,
                Protocol = rule.Protocol,
                LocalPort = rule.LocalPort,
                RemotePort = rule.RemotePort,
                RemoteAddress = rule.RemoteAddress,
                ApplicationPath = rule.ApplicationPath,
                IsEnabled = rule.IsEnabled,
                CreatedAt = rule.CreatedAt
            };
        }

        // Windows Firewall's typed COM policy API gives the bounded snapshot we
        // need: exact managed rule ID, direction, action, protocol, ports,
        // application and enabled state. The caller runs this synchronous
        // snapshot on a pool thread under a short outer timeout.
        private static RuleInventoryReadResult ReadManagedRuleInventoryFromWindows(System.Threading.CancellationToken cancellationToken)
        {
            // COM objects held here are released in the finally, in reverse order of acquisition,
            // on every path out of the method.
            dynamic? policy = null;
            dynamic? rules = null;
            IEnumerator? enumerator = null;
            var managedRules = new List<FirewallRule>();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A missing ProgID yields an incomplete result rather than an exception.
                Type? policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
                if (policyType is null)
                {
                    return RuleInventoryReadResult.Incomplete(
                        "The structured Windows Firewall policy API is unavailable.");
                }

                policy = Activator.CreateInstance(policyType);
                dynamic policySnapshot = policy!;
                rules = policySnapshot.Rules;
                if (rules is not IEnumerable enumerable)
                {
                    return RuleInventoryReadResult.Incomplete(
                        "The structured Windows Firewall policy API did not expose an enumerable rule collection.");
                }

                enumerator = enumerable.GetEnumerator();
                int enumeratedRuleCount = 0;
                // Every rule entry counts toward the enumeration limit, managed or not. A policy
                // with more than 100,000 rules therefore fails the snapshot even if few of them
                // are managed.
                while (enumerator.MoveNext())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (++enumeratedRuleCount > MaxEnumeratedFirewallRules)
                    {
                        return RuleInventoryReadResult.Incomplete(
                            "Windows Firewall exceeded the bounded rule-enumeration limit.");
                    }

                    object? comRule = enumerator.Current;
                    if (comRule is null)
                    {
                        return RuleInventoryReadResult.Incomplete(
                            "Windows Firewall returned an unreadable rule entry.");
                    }
                    // Each rule object is released in the inner finally. That includes a
                    // non-managed rule skipped with continue and a managed rule that fails to map.
                    try
                    {
                        dynamic rule = comRule;
                        string name = Convert.ToString(rule.Name, System.Globalization.CultureInfo.InvariantCulture)!;
                        if (!name.StartsWith(ManagedRuleNamePrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // The managed cap is checked before adding, so the 4,097th managed rule
                        // makes the result incomplete.
                        if (managedRules.Count >= MaxManagedFirewallRules)
                        {
                            return RuleInventoryReadResult.Incomplete(
                                "Windows Firewall returned more Quarivio-managed rules than the bounded inventory permits.");
                        }

                        string id = name.Substring(ManagedRuleNamePrefix.Length);
                        // A malformed managed ID fails the whole snapshot here, before preparation
                        // runs.
                        if (!IsValidRuleId(id))
                        {
                            return RuleInventoryReadResult.Incomplete(
                                "Windows Firewall returned a malformed Quarivio-managed rule identity.");
                        }

                        // The Map helpers throw InvalidDataException for values outside the
                        // supported set. The outer catch turns that into an incomplete result
                        // carrying the message.
                        int direction = Convert.ToInt32(rule.Direction, System.Globalization.CultureInfo.InvariantCulture);
                        int action = Convert.ToInt32(rule.Action, System.Globalization.CultureInfo.InvariantCulture);
                        int protocolNumber = Convert.ToInt32(rule.Protocol, System.Globalization.CultureInfo.InvariantCulture);
                        FirewallProtocol protocol = MapFirewallProtocol(protocolNumber);
                        string? localPort = null;
                        string? remotePort = null;
                        // Ports are read only for TCP and UDP, so ICMP and Any rules always carry
                        // null ports.
                        if (protocol == FirewallProtocol.TCP || protocol == FirewallProtocol.UDP)
                        {
                            localPort = NormalizeComWildcard(Convert.ToString(
                                rule.LocalPorts,
                                System.Globalization.CultureInfo.InvariantCulture));
                            remotePort = NormalizeComWildcard(Convert.ToString(
                                rule.RemotePorts,
                                System.Globalization.CultureInfo.InvariantCulture));
                        }
                        // Blank and "*" COM strings become null, giving the same shape as rules
                        // created without those arguments.
                        var managed = new FirewallRule
                        {
                            Id = id,
                            Name = name,
                            Description = NormalizeComWildcard(Convert.ToString(
                                rule.Description,
                                System.Globalization.CultureInfo.InvariantCulture)),
                            Action = MapFirewallAction(action),
                            Direction = MapFirewallDirection(direction),
                            Protocol = protocol,
                            LocalPort = localPort,
                            RemotePort = remotePort,
                            RemoteAddress = NormalizeComWildcard(Convert.ToString(
                                rule.RemoteAddresses,
                                System.Globalization.CultureInfo.InvariantCulture)),
                            ApplicationPath = NormalizeComWildcard(Convert.ToString(
                                rule.ApplicationName,
                                System.Globalization.CultureInfo.InvariantCulture)),
                            IsEnabled = Convert.ToBoolean(
                                rule.Enabled,
                                System.Globalization.CultureInfo.InvariantCulture),
                            CreatedAt = DateTime.MinValue
                        };
                        managedRules.Add(managed);
                    }
                    finally
                    {
                        ReleaseComObject(comRule);
                    }
                }
                return RuleInventoryReadResult.Complete(managedRules);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return RuleInventoryReadResult.Incomplete(
                    "Structured Windows Firewall rule enumeration failed: "
                    + BoundedRuleInventoryError(ex.GetBaseException().Message));
            }
            finally
            {
                ReleaseComObject(enumerator);
                ReleaseComObject(rules);
                ReleaseComObject(policy);
            }
        }

        /// <summary>
        /// Firewall API direction codes: 1 is inbound and 2 is outbound; anything else throws.
        /// </summary>
        private static FirewallDirection MapFirewallDirection(int value)
        {
            return value switch
            {
                1 => FirewallDirection.Inbound,
                2 => FirewallDirection.Outbound,
                _ => throw new System.IO.InvalidDataException("Windows Firewall returned an unsupported rule direction."),
            };
        }

        /// <summary>
        /// Firewall API action codes: 0 is block and 1 is allow; anything else throws.
        /// </summary>
        private static FirewallAction MapFirewallAction(int value)
        {
            return value switch
            {
                0 => FirewallAction.Block,
                1 => FirewallAction.Allow,
                _ => throw new System.IO.InvalidDataException("Windows Firewall returned an unsupported rule action."),
            };
        }

        /// <summary>
        /// IANA protocol numbers 6 (TCP), 17 (UDP), 1 (ICMPv4) and 58 (ICMPv6), plus 256, which the
        /// firewall API uses for any protocol. Both ICMP versions map to ICMP, and any other
        /// protocol throws and fails the snapshot.
        /// </summary>
        private static FirewallProtocol MapFirewallProtocol(int value)
        {
            return value switch
            {
                6 => FirewallProtocol.TCP,
                17 => FirewallProtocol.UDP,
                1 or 58 => FirewallProtocol.ICMP,
                256 => FirewallProtocol.Any,
                _ => throw new System.IO.InvalidDataException(
                    "Windows Firewall returned an unsupported managed-rule protocol."),
            };
        }

        /// <summary>
        /// Blank and "*" become null, and anything else is trimmed. Example: " 80,443 " gives
        /// "80,443".
        /// </summary>
        private static string? NormalizeComWildcard(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string normalized = value.Trim();
            return string.Equals(normalized, "*", StringComparison.Ordinal) ? null : normalized;
        }

        /// <summary>
        /// Releases a runtime-callable wrapper and ignores failures, so cleanup in finally blocks
        /// cannot replace the method's result. Non-COM values are skipped.
        /// </summary>
        private static void ReleaseComObject(object? value)
        {
            if (value == null || !Marshal.IsComObject(value)) return;
            try { Marshal.ReleaseComObject(value); } catch { }
        }

        private async Task<int?> CountAppliedRulesAsync(string ruleId)
        {
            // Null means unknown, from an invalid ID or a failed netsh call. Callers treat null
            // differently from a count of zero.
            if (!IsValidRuleId(ruleId)) return null;
            // Read the verbose records of the managed rule name alone and count whole occurrences
            // of that name.
            var output = await ExecuteNetshAsync(new[]
            {
                "advfirewall", "firewall", "show", "rule", "name=" + ManagedRuleNamePrefix + ruleId, "verbose"
            });
            if (output is null) return null;
            // The count matches whole occurrences of the managed rule name in its verbose records.
            // A rule created for both directions appears as two records, so a healthy
            // bidirectional rule reads back as 2, a one-way rule as 1, and netsh's reply that no
            // rule matches as 0.
            return CountOrdinalIgnoreCase(output, ManagedRuleNamePrefix + ruleId);
        }

        /// <summary>
        /// Deletes by name, so every direction record for the ID goes in one call. True means netsh
        /// returned output.
        /// </summary>
        private async Task<bool> DeleteRuleFromWindowsAsync(string ruleId)
        {
            if (!IsValidRuleId(ruleId)) return false;
            return await ExecuteNetshAsync(new[] { "advfirewall", "firewall", "delete", "rule", "name=" + ManagedRuleNamePrefix + ruleId }) != null;
        }

        /// <summary>
        /// Counts non-overlapping, case-insensitive matches, resuming the scan at the end of each
        /// match. Only the character after a match is checked, not the one before. An empty source
        /// or value yields 0.
        /// </summary>
        private static int CountOrdinalIgnoreCase(string source, string value)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value)) return 0;
            int count = 0;
            int index = 0;
            while ((index = source.IndexOf(value, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = index + value.Length;
                // A match counts only when the next character cannot continue a rule ID (not a
                // letter, digit, '_' or '-'). So "Quarivio_TB-1-2-3-4" is not counted inside
                // "Quarivio_TB-1-2-3-45". A match at the very end of the output also counts.
                if (end >= source.Length
                    || !(char.IsLetterOrDigit(source[end]) || source[end] == '_' || source[end] == '-'))
                {
                    count++;
                }
                index = end;
            }
            return count;
        }

        /// <summary>
        /// Single path for every netsh call: returns standard output on success and null on
        /// failure, including while the circuit is open. The arguments are copied once, so the
        /// override and the runner see the same array.
        /// </summary>
        private async Task<string?> ExecuteNetshAsync(IEnumerable<string> arguments)
        {
            // Checked first, so an open circuit fails a call before any argument copying or
            // process start.
            if (DateTime.UtcNow < _circuitOpenUntilUtc) return null;
            try
            {
                var argumentSnapshot = (arguments ?? Enumerable.Empty<string>()).ToArray();

                if (_netshOverride is not null)
                {
                    var overrideOutput = _netshOverride(argumentSnapshot);
                    if (overrideOutput == null)
                    {
                        OnNetshFailure();
                        return null;
                    }
                    _consecutiveFailures = 0;
                    return overrideOutput;
                }

                // Runs netsh through the bounded runner on a pool thread, with a 5-second limit
                // and a 262,144-byte (256 KiB) output cap. Truncated output counts as a failure,
                // so a partial listing is never returned.
                var result = await Task.Run(() =>
                    Reliability.BoundedProcessRunner.Run(
                        Reliability.TrustedWindowsTool.Netsh,
                        argumentSnapshot,
                        TimeSpan.FromSeconds(5),
                        262_144)).ConfigureAwait(false);

                // netsh exits non-zero when a "show rule" finds no rule of that name; its reply is
                // then returned, so the readback counts no record instead of failing.
                if (!result.Succeeded && !result.OutputTruncated && argumentSnapshot.Contains("show")
                    && !string.IsNullOrWhiteSpace(result.StandardOutput))
                {
                    return result.StandardOutput;
                }

                if (!result.Succeeded || result.OutputTruncated)
                {
                    OnNetshFailure();
                    return null;
                }

                _consecutiveFailures = 0;
                return result.StandardOutput;
            }
            catch
            {
                OnNetshFailure();
                return null;
            }
        }

        /// <summary>
        /// Consecutive netsh failures. Any successful call resets it to 0, and an override result
        /// counts as a success.
        /// </summary>
        private int _consecutiveFailures;
        /// <summary>
        /// After the fifth consecutive failure, the circuit opens for two minutes. The counter is
        /// not reset when it opens, so after the pause the next failure (the sixth) reopens it at
        /// once; only a success restarts the count. Calls made while the circuit is open return
        /// null without counting.
        /// </summary>
        private void OnNetshFailure()
        {
            _consecutiveFailures++;
            if (_consecutiveFailures >= 5)
            {
                _circuitOpenUntilUtc = DateTime.UtcNow.AddMinutes(2);
                try { Quarivio.Core.Logging.EventLogger.Instance.Warning("Firewall", "netsh failing repeatedly - pausing rule pushes for 2 minutes (firewall stays as safety-net; Windows Firewall rules already in place are unaffected)"); } catch { }
            }
        }

        /// <summary>
        /// Returns copies taken under both locks, so callers cannot change live rules or hit
        /// counts. An unreadable store yields an empty list.
        /// </summary>
        public IReadOnlyList<AppRule> AppRules
        {
            get
            {
                lock (_persistenceLock)
                {
                    EnsureAppRulesLoadedLocked();
                    lock (_lock)
                    {
                        return _appRules
                            .Select(CloneAppRule)
                            .ToList()
                            .AsReadOnly()!;
                    }
                }
            }
        }

        /// <summary>
        /// Point-in-time array; later blocks do not appear in it.
        /// </summary>
        public IReadOnlyList<BlockedConnection> RecentBlocks => _recentBlocks.ToArray();

        public event EventHandler? RecentBlocksChanged;
        public event EventHandler? PortScanDetected;

        /// <summary>
        /// Scans detected in the last hour. Reading it is what discards older timestamps from
        /// _scanHistory.
        /// </summary>
        public int PortScansLastHour
        {
            get
            {
                lock (_scanLock)
                {
                    var windowStart = DateTime.UtcNow.AddHours(-1);
                    while (_scanHistory.Count > 0 && _scanHistory.Peek() < windowStart) _scanHistory.Dequeue();
                    return _scanHistory.Count;
                }
            }
        }

        private System.Threading.Timer? _connPoll;

        public bool IsMonitoring => _connPoll != null;

        /// <summary>
        /// Starts polling after 5 seconds and then every 5 seconds; a second call while running
        /// does nothing. Exceptions from a poll are swallowed, so the timer keeps firing.
        /// </summary>
        public void StartConnectionMonitor()
        {
            if (_connPoll != null) return;
            _connPoll = new System.Threading.Timer(_ =>
            {
                try { PollConnections(); } catch { }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Disposing the timer stops future callbacks, but a callback already running may still
        /// finish.
        /// </summary>
        public void StopConnectionMonitor()
        {
            try { _connPoll?.Dispose(); } catch { }
            _connPoll = null;
        }

        /// <summary>
        /// Feeds the remote endpoint of each active TCP connection into the scan detector, skipping
        /// unspecified addresses and ports of 0 or below. Nothing is polled while the engine is
        /// disabled. A long-lived connection is reported on every poll but counts once per
        /// 30-second window.
        /// </summary>
        private void PollConnections()
        {
            if (!_enabled) return;
            try
            {
                var props = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                foreach (var c in props.GetActiveTcpConnections())
                {
                    if (c?.RemoteEndPoint == null) continue;
                    var ip = c.RemoteEndPoint.Address.ToString();
                    var port = c.RemoteEndPoint.Port;
                    if (string.IsNullOrEmpty(ip) || ip == "0.0.0.0" || ip == "::" || port <= 0) continue;
                    RegisterRemoteEndpoint(ip, port);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sliding-window detector: for each remote IP it keeps the distinct remote ports first
        /// seen in the last 30 seconds, and ten such ports trigger a scan. Example: ports 1000 to
        /// 1009 from one IP within 30 seconds trigger on the tenth, and a repeat of port 1000 adds
        /// nothing. The list is then cleared, so another scan needs ten fresh ports.
        /// </summary>
        public void RegisterRemoteEndpoint(string remoteIp, int remotePort)
        {
            if (string.IsNullOrEmpty(remoteIp) || remotePort <= 0) return;
            var now = DateTime.UtcNow;
            var windowStart = now.AddSeconds(-30);

            bool triggerScan = false;
            lock (_scanLock)
            {
                if (!_portHits.TryGetValue(remoteIp, out var hits))
                {
                    hits = new List<KeyValuePair<DateTime, int>>();
                    _portHits[remoteIp] = hits;
                }
                // A port's timestamp is its first sighting, and repeats do not refresh it. A
                // steadily reused port therefore drops out after 30 seconds and can be counted
                // again.
                hits.RemoveAll(kv => kv.Key < windowStart);
                if (!hits.Any(kv => kv.Value == remotePort)) hits.Add(new KeyValuePair<DateTime, int>(now, remotePort));
                if (hits.Count >= 10)
                {
                    _scanHistory.Enqueue(now);
                    hits.Clear();
                    triggerScan = true;
                }
            }

            // Blocking and event raising run after _scanLock is released, so netsh calls and the
            // other locks are never taken under it. The scan is recorded whether or not it was
            // blocked, and the rule name and reason show which.
            if (triggerScan)
            {
                bool blocked = false;
                if (AutoBlockPortScanners && IsBlockableRemote(remoteIp))
                {
                    blocked = BlockThreatIp(remoteIp, "auto-blocked port scanner");
                }
                RecordBlock(new BlockedConnection
                {
                    TimeLocal = DateTime.Now,
                    RemoteIp = remoteIp,
                    RemotePort = remotePort,
                    RuleName = blocked ? "PortScanGuard(blocked)" : "PortScanGuard",
                    Reason = blocked ? "port-scan (auto-blocked)" : "port-scan"
                });
                try { PortScanDetected?.Invoke(this, EventArgs.Empty); } catch { }
            }
        }

        /// <summary>
        /// Memory projection of the persisted threat-IP decisions, mapping canonical IP to reason.
        /// It changes only after a store write succeeds, or is cleared when the store is rejected.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _threatIps = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Threat-IP limits: 4,096 entries, 128 UTF-8 bytes per IP, and reasons of at most 256
        /// characters and 1,024 bytes.
        /// </summary>
        private const int MaximumThreatIps = 4_096;
        private const int MaximumIpBytes = 128;
        private const int MaximumReasonCharacters = 256;
        private const int MaximumReasonBytes = 1024;
        private const byte ThreatIpPayloadVersion = 1;

        /// <summary>
        /// Sorted snapshot of the stored IPs; empty while the store is unreadable.
        /// </summary>
        public IReadOnlyCollection<string> ThreatIps
        {
            get
            {
                lock (_persistenceLock)
                {
                    EnsureThreatIpsLoadedLocked();
                    return _threatIps.Keys.OrderBy(ip => ip, StringComparer.OrdinalIgnoreCase).ToArray();
                }
            }
        }

        // Returns true only after the complete decision-to-enforcement transaction succeeds.
        public bool BlockThreatIp(string ip, string? reason)
        {
            // Only a parseable, blockable address goes further. Private, loopback, gateway and
            // multicast addresses return false before any lock or netsh call.
            var canonicalIp = CanonicalizeBlockableIp(ip);
            if (canonicalIp == null) return false;
            var decisionReason = NormalizeThreatReason(reason);

            bool addedOrChanged;
            lock (_threatPolicyMutationLock)
            {
                lock (_persistenceLock)
                {
                    if (!EnsureThreatIpsLoadedLocked()) return false;
                    // Despite its name, addedOrChanged is true only for an IP not yet stored. A
                    // known IP keeps its stored reason even when a new one is passed; its rule is
                    // re-verified and repaired if needed. The 4,096 cap applies only to new IPs.
                    addedOrChanged = !_threatIps.ContainsKey(canonicalIp);
                    if (addedOrChanged && _threatIps.Count >= MaximumThreatIps) return false;
                }

                // No decision is stored while enforcement is off, and the IP is left marked
                // unverified.
                if (!IsEnabled)
                {
                    MarkThreatIpRuleUnverified(canonicalIp, "Windows Firewall enforcement is disabled; the threat-IP decision was not activated.");
                    return false;
                }
                // Windows is changed before persistence. If the store commit then fails, the new
                // rule is removed again so Windows and the store do not disagree.
                if (!EnsureThreatIpRuleApplied(canonicalIp, out var enforcementError))
                {
                    MarkThreatIpRuleUnverified(canonicalIp, enforcementError);
                    return false;
                }

                if (addedOrChanged)
                {
                    lock (_persistenceLock)
                    {
                        // Copy-on-write only after firewall verification.
                        var candidate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var known in _threatIps.ToArray())
                        {
                            candidate[known.Key] = known.Value;
                        }
                        candidate[canonicalIp] = decisionReason;
                        if (!CommitThreatIpsLocked(candidate))
                        {
                            var rolledBack = RemoveRule(ThreatRuleId(canonicalIp));
                            MarkThreatIpRuleUnverifiedLocked(
                                canonicalIp,
                                "The Windows rule was rolled back because protected decision persistence failed"
                                + (rolledBack ? "." : "; rule rollback could not be verified."));
                            return false;
                        }
                        // Memory is updated only after the commit returns true.
                        _threatIps[canonicalIp] = decisionReason;
                    }
                }
                MarkThreatIpRuleVerified(canonicalIp);
            }

            // Logging and the recent-block record happen only for a newly added IP, after the
            // mutation lock is released.
            if (addedOrChanged)
            {
                try { EventLogger.Instance.Warning("Firewall", "blocking malicious IP " + canonicalIp + " (" + decisionReason + ")"); } catch { }
                RecordBlock(new BlockedConnection
                {
                    TimeLocal = DateTime.Now,
                    RemoteIp = canonicalIp,
                    RemotePort = 0,
                    RuleName = "ThreatBlock",
                    Reason = decisionReason
                });
            }
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException when the store is unreadable, when the Windows rule
        /// cannot be removed and verified, or when the commit fails. It canonicalizes without the
        /// blockable check, so any stored address can be removed. An unknown IP is a silent no-op.
        /// </summary>
        public void UnblockThreatIp(string ip)
        {
            var canonicalIp = CanonicalizeIp(ip);
            if (canonicalIp == null) return;
            lock (_threatPolicyMutationLock)
            {
                Dictionary<string, string> candidate;
                lock (_persistenceLock)
                {
                    if (!EnsureThreatIpsLoadedLocked())
                    {
                        throw new InvalidOperationException(_threatIpsPersistenceError ?? "Threat-IP persistence is unavailable.");
                    }
                    if (!_threatIps.ContainsKey(canonicalIp)) return;
                    // Copy-on-write removal: the memory projection changes only
                    // after the durable replacement commits.
                    candidate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var known in _threatIps.ToArray())
                    {
                        candidate[known.Key] = known.Value;
                    }
                    candidate.Remove(canonicalIp);
                }
                // The Windows rule is removed before the store changes. If removal fails, the
                // stored decision stays and the IP is marked unverified.
                if (!RemoveRule(ThreatRuleId(canonicalIp)))
                {
                    MarkThreatIpRuleUnverified(canonicalIp, "The Windows Firewall rule could not be removed and verified.");
                    throw new InvalidOperationException(ThreatIpEnforcementError ?? "Threat-IP enforcement removal failed.");
                }
                lock (_persistenceLock)
                {
                    // If the commit fails after the rule is gone, the rule is put back so the
                    // still-stored decision is enforced again. The IP is marked verified or
                    // unverified by that outcome, and the call throws either way.
                    if (!CommitThreatIpsLocked(candidate))
                    {
                        if (EnsureThreatIpRuleApplied(canonicalIp, out var restoreError))
                        {
                            MarkThreatIpRuleVerifiedLocked(canonicalIp);
                        }
                        else
                        {
                            MarkThreatIpRuleUnverifiedLocked(
                                canonicalIp,
                                "Protected decision persistence failed and the Windows rule could not be restored: " + restoreError);
                        }
                        throw new InvalidOperationException(_threatIpsPersistenceError ?? "Threat-IP persistence failed.");
                    }
                    // Memory and the verified set drop the IP only after the commit, and health is
                    // recomputed over the remaining IPs.
                    _threatIps.TryRemove(canonicalIp, out _);
                    _verifiedThreatIpRules.Remove(canonicalIp);
                    RecomputeThreatIpEnforcementHealthLocked();
                }
            }
        }

        // Repairs persisted managed rules that may have been deleted externally.
        public bool ReconcileThreatIpRules()
        {
            // Clears all verification, then re-proves each stored IP in sorted order. The first
            // failure stops the loop, leaving later IPs unverified and health false. With no
            // stored IPs it reports healthy without calling netsh. With stored IPs and the engine
            // disabled, it marks the state unhealthy.
            lock (_threatPolicyMutationLock)
            {
                string[] ips;
                lock (_persistenceLock)
                {
                    if (!EnsureThreatIpsLoadedLocked()) return false;
                    ips = _threatIps.Keys.OrderBy(ip => ip, StringComparer.OrdinalIgnoreCase).ToArray();
                    _verifiedThreatIpRules.Clear();
                    if (ips.Length == 0)
                    {
                        _threatIpEnforcementHealthy = true;
                        _threatIpEnforcementError = null;
                        return true;
                    }
                }
                if (!IsEnabled)
                {
                    MarkThreatIpRuleUnverified(null, "Windows Firewall enforcement is disabled while persisted threat-IP decisions exist.");
                    return false;
                }
                foreach (var ip in ips)
                {
                    if (!EnsureThreatIpRuleApplied(ip, out var error))
                    {
                        MarkThreatIpRuleUnverified(ip, error);
                        return false;
                    }
                    MarkThreatIpRuleVerified(ip);
                }
                return ThreatIpEnforcementHealthy;
            }
        }

        // Called within _threatPolicyMutationLock. Existing state is accepted only
        // when exactly the bidirectional pair is proven, so losing one direction is
        // repaired rather than treated as success.
        private bool EnsureThreatIpRuleApplied(string canonicalIp, out string? error)
        {
            // The readback decides the action. A count of 2 is accepted as is, and null fails. Any
            // other positive count, such as a lone inbound record, is deleted before the rule is
            // recreated. A count of 0 goes straight to creation.
            error = null;
            var ruleId = ThreatRuleId(canonicalIp);
            var existing = CountAppliedRulesAsync(ruleId).GetAwaiter().GetResult();
            if (existing == null)
            {
                error = "Windows Firewall rule inventory could not be read back.";
                return false;
            }
            if (existing == 2)
            {
                return true;
            }
            if (existing > 0 && !DeleteRuleFromWindowsAsync(ruleId).GetAwaiter().GetResult())
            {
                error = "A partial Windows Firewall rule set could not be removed before repair.";
                return false;
            }
            // The first in-memory entry with this ID is dropped before the re-add inserts a fresh
            // one.
            if (existing > 0)
            {
                lock (_lock)
                {
                    var rule = Rules.FirstOrDefault(r => string.Equals(r.Id, ruleId, StringComparison.Ordinal));
                    if (rule != null) Rules.Remove(rule);
                }
            }
            // AddRule also requires IsEnabled and performs its own two-record readback, so success
            // here means both directions were proven.
            if (!AddRule(CreateThreatIpRule(canonicalIp)))
            {
                error = "Bidirectional Windows Firewall rule application or exact readback failed.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The ID is derived from the IP, so one IP always maps to the same Windows rule name,
        /// including across restarts.
        /// </summary>
        private static FirewallRule CreateThreatIpRule(string canonicalIp)
        {
            return new FirewallRule
            {
                Id = ThreatRuleId(canonicalIp),
                Name = "Block " + canonicalIp,
                Description = "Blocked threat IP",
                Action = FirewallAction.Block,
                Direction = FirewallDirection.Both,
                Protocol = FirewallProtocol.Any,
                RemoteAddress = canonicalIp,
                IsEnabled = true,
                CreatedAt = DateTime.Now
            };
        }

        /// <summary>
        /// The Locked variants expect _persistenceLock to be held by the caller; the others take it
        /// themselves.
        /// </summary>
        private void MarkThreatIpRuleVerified(string canonicalIp)
        {
            lock (_persistenceLock) MarkThreatIpRuleVerifiedLocked(canonicalIp);
        }

        private void MarkThreatIpRuleVerifiedLocked(string canonicalIp)
        {
            if (!string.IsNullOrEmpty(canonicalIp)) _verifiedThreatIpRules.Add(canonicalIp);
            RecomputeThreatIpEnforcementHealthLocked();
        }

        private void MarkThreatIpRuleUnverified(string? canonicalIp, string? error)
        {
            lock (_persistenceLock) MarkThreatIpRuleUnverifiedLocked(canonicalIp, error);
        }

        /// <summary>
        /// A null IP marks the whole state unhealthy without removing anything from the verified
        /// set.
        /// </summary>
        private void MarkThreatIpRuleUnverifiedLocked(string? canonicalIp, string? error)
        {
            if (!string.IsNullOrEmpty(canonicalIp)) _verifiedThreatIpRules.Remove(canonicalIp!);
            _threatIpEnforcementHealthy = false;
            _threatIpEnforcementError = string.IsNullOrWhiteSpace(error)
                ? "Windows Firewall enforcement could not be verified."
                : error;
        }

        /// <summary>
        /// Example: three stored IPs with two verified leaves health false and sets the generic
        /// unverified message. With zero stored IPs, health is true.
        /// </summary>
        private void RecomputeThreatIpEnforcementHealthLocked()
        {
            _threatIpEnforcementHealthy = _threatIps.Count == 0
                || (_verifiedThreatIpRules.Count == _threatIps.Count
                    && _threatIps.Keys.All(ip => _verifiedThreatIpRules.Contains(ip)));
            _threatIpEnforcementError = _threatIpEnforcementHealthy
                ? null
                : "One or more persisted threat-IP decisions have not been verified in Windows Firewall.";
        }

        public static string ThreatRuleId(string ip)
        {
            return "TB-" + (ip ?? string.Empty).Replace('.', '-').Replace(':', '_');
        }

        /// <summary>
        /// Forces a re-read even after an earlier failure, and resets verification so stored IPs
        /// must be reconciled again.
        /// </summary>
        public void LoadThreatIps()
        {
            lock (_persistenceLock) LoadThreatIpsLocked(forceReload: true);
        }

        /// <summary>
        /// False for unparseable input and while the store is unreadable. Input is canonicalized
        /// first, so "2001:DB8::1" and "2001:db8:0::1" find the same entry.
        /// </summary>
        public bool IsThreatIp(string ip)
        {
            var canonicalIp = CanonicalizeIp(ip);
            if (canonicalIp == null) return false;
            lock (_persistenceLock)
            {
                EnsureThreatIpsLoadedLocked();
                return _threatIps.ContainsKey(canonicalIp);
            }
        }

        /// <summary>
        /// Lazy load that expects _persistenceLock to be held. The first call reads the store;
        /// later calls return the cached health without retrying.
        /// </summary>
        private bool EnsureThreatIpsLoadedLocked()
        {
            return _threatIpsStoreLoaded ? _threatIpsPersistenceHealthy : LoadThreatIpsLocked(forceReload: false);
        }

        /// <summary>
        /// _threatIpsStoreLoaded is set before parsing, so a parse failure still counts as loaded
        /// and stays fail-closed until a forced reload.
        /// </summary>
        private bool LoadThreatIpsLocked(bool forceReload)
        {
            if (_threatIpsStoreLoaded && !forceReload) return _threatIpsPersistenceHealthy;
            var read = _threatIpStore.Read();
            _threatIpsStoreLoaded = true;
            try
            {
                Dictionary<string, string> parsed;
                if (read.Status == ProtectedStateReadStatus.Absent)
                {
                    parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (read.Status == ProtectedStateReadStatus.Loaded)
                {
                    parsed = ParseThreatIpPayload(read.Plaintext!);
                }
                else
                {
                    FailThreatIpsClosedLocked(read.Error ?? "Protected threat-IP state is not trusted.");
                    return false;
                }

                // The in-memory set is replaced only after a full successful parse.
                _threatIps.Clear();
                foreach (var entry in parsed)
                {
                    _threatIps.TryAdd(entry.Key, entry.Value);
                }
                _verifiedThreatIpRules.Clear();
                // Freshly loaded IPs are not yet proven in Windows. Enforcement is healthy only
                // when nothing is stored, until ReconcileThreatIpRules verifies each rule.
                _threatIpEnforcementHealthy = parsed.Count == 0;
                _threatIpEnforcementError = parsed.Count == 0
                    ? null
                    : "Persisted threat-IP decisions are awaiting Windows Firewall verification.";
                _threatIpsPersistenceHealthy = true;
                _threatIpsPersistenceError = null;
                return true;
            }
            catch (Exception ex)
            {
                FailThreatIpsClosedLocked(ex.GetBaseException().Message);
                return false;
            }
            finally
            {
                // The plaintext buffer is cleared whether parsing succeeded or not.
                ProtectedDecisionStateStore.Clear(read.Plaintext);
            }
        }

        /// <summary>
        /// Refuses to write while persistence is unhealthy, so a rejected store is not overwritten
        /// until a forced reload succeeds. A write failure also turns persistence unhealthy, which
        /// blocks later commits.
        /// </summary>
        private bool CommitThreatIpsLocked(Dictionary<string, string> candidate)
        {
            if (!_threatIpsPersistenceHealthy) return false;
            byte[]? payload = null;
            try
            {
                payload = SerializeThreatIpPayload(candidate);
                _threatIpStore.Write(payload);
                _threatIpsPersistenceHealthy = true;
                _threatIpsPersistenceError = null;
                return true;
            }
            catch (Exception ex)
            {
                _threatIpsPersistenceHealthy = false;
                _threatIpsPersistenceError = ex.GetBaseException().Message;
                try { EventLogger.Instance.Error("Firewall", "Threat-IP decision was not activated because protected persistence failed: " + _threatIpsPersistenceError); } catch { }
                return false;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(payload);
            }
        }

        /// <summary>
        /// Fail-closed state: memory is emptied so no IP is reported as stored, enforcement and
        /// persistence are unhealthy, and commits are refused, leaving the rejected store bytes in
        /// place.
        /// </summary>
        private void FailThreatIpsClosedLocked(string? error)
        {
            _threatIps.Clear();
            _verifiedThreatIpRules.Clear();
            _threatIpEnforcementHealthy = false;
            _threatIpEnforcementError = "Protected threat-IP decisions are unavailable, so enforcement cannot be verified.";
            _threatIpsPersistenceHealthy = false;
            _threatIpsPersistenceError = string.IsNullOrWhiteSpace(error)
                ? "Protected threat-IP state is unavailable."
                : error;
            try { EventLogger.Instance.Error("Firewall", "Protected threat-IP state was rejected and will not be overwritten: " + _threatIpsPersistenceError); } catch { }
        }

        private static byte[] SerializeThreatIpPayload(Dictionary<string, string> entries)
        {
            if (entries == null || entries.Count > MaximumThreatIps)
            {
                throw new System.IO.InvalidDataException("Threat-IP entry count exceeds its limit.");
            }
            using var memory = new System.IO.MemoryStream();
            using (var writer = new System.IO.BinaryWriter(memory, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(ThreatIpPayloadVersion);
                writer.Write(entries.Count);
                foreach (var entry in entries.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var canonicalIp = CanonicalizeBlockableIp(entry.Key);
                    var normalizedReason = NormalizeThreatReason(entry.Value);
                    if (!string.Equals(canonicalIp, entry.Key, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(normalizedReason, entry.Value, StringComparison.Ordinal))
                    {
                        throw new System.IO.InvalidDataException("Threat-IP entry is not canonical.");
                    }
                    WriteBoundedUtf8(writer, canonicalIp!, MaximumIpBytes);
                    WriteBoundedUtf8(writer, normalizedReason, MaximumReasonBytes);
                }
                writer.Flush();
                // The same lower bound as the parser. Serializing an empty dictionary yields
                // exactly the 5-byte header.
                if (memory.Length < 5 || memory.Length > MaximumThreatIpPlaintextBytes)
                {
                    throw new System.IO.InvalidDataException("Threat-IP payload exceeds its size budget.");
                }
                return memory.ToArray();
            }
        }

        private static Dictionary<string, string> ParseThreatIpPayload(byte[] payload)
        {
            // The smallest valid payload is 5 bytes: a 1-byte version and a 4-byte count. An empty
            // store is written as that header alone.
            if (payload == null || payload.Length < 5 || payload.Length > MaximumThreatIpPlaintextBytes)
            {
                throw new System.IO.InvalidDataException("Threat-IP payload length is invalid.");
            }
            var loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var memory = new System.IO.MemoryStream(payload, writable: false);
            using (var reader = new System.IO.BinaryReader(memory, Encoding.UTF8, leaveOpen: true))
            {
                if (ReadByteExact(reader) != ThreatIpPayloadVersion)
                {
                    throw new System.IO.InvalidDataException("Threat-IP payload version is unsupported.");
                }
                int count = ReadInt32Exact(reader);
                if (count < 0 || count > MaximumThreatIps)
                {
                    throw new System.IO.InvalidDataException("Threat-IP entry count is invalid.");
                }
                var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < count; i++)
                {
                    var ip = ReadBoundedUtf8(reader, MaximumIpBytes);
                    var reason = ReadBoundedUtf8(reader, MaximumReasonBytes);
                    // Stored IPs must already be in canonical text and unique ignoring case, and
                    // each reason must be unchanged by normalization.
                    var canonicalIp = CanonicalizeIp(ip);
                    if (canonicalIp == null
                        || !string.Equals(canonicalIp, ip, StringComparison.OrdinalIgnoreCase)
                        || !identities.Add(canonicalIp))
                    {
                        throw new System.IO.InvalidDataException("Threat-IP entry is malformed or duplicated.");
                    }
                    if (!string.Equals(NormalizeThreatReason(reason), reason, StringComparison.Ordinal))
                    {
                        throw new System.IO.InvalidDataException("Threat-IP reason is not canonical.");
                    }
                    // An entry that is no longer blockable, for example an address that has since
                    // become a current gateway, is dropped rather than failing the load. The next
                    // commit then omits it.
                    if (!IsBlockableRemote(canonicalIp)) continue;
                    loaded.Add(canonicalIp, reason);
                }
                // Bytes left over after the declared entries make the payload invalid.
                EnsurePayloadConsumed(memory, "Threat-IP");
            }
            return loaded;
        }

        /// <summary>
        /// Production threat-IP store, with its file name, tag and both size budgets.
        /// </summary>
        private static ProtectedDecisionStateStore CreateProductionThreatIpStore()
        {
            return ProtectedDecisionStateStore.CreateProduction(
                "firewall-threat-ips.v2.state",
                "DFTI",
                MaximumThreatIpPlaintextBytes,
                MaximumThreatIpStoredBytes);
        }

        /// <summary>
        /// Same configuration placed under scratchRoot, with the checkpoint callback passed to the
        /// store.
        /// </summary>
        private static ProtectedDecisionStateStore CreateTestThreatIpStore(string scratchRoot, Action<string>? checkpoint)
        {
            return ProtectedDecisionStateStore.CreateTest(
                scratchRoot,
                "firewall-threat-ips.v2.state",
                "DFTI",
                MaximumThreatIpPlaintextBytes,
                MaximumThreatIpStoredBytes,
                checkpoint);
        }

        /// <summary>
        /// Null unless the address both parses and is blockable.
        /// </summary>
        private static string? CanonicalizeBlockableIp(string? ip)
        {
            var canonical = CanonicalizeIp(ip);
            return canonical != null && IsBlockableRemote(canonical) ? canonical : null;
        }

        /// <summary>
        /// The canonical form is IPAddress.ToString of the trimmed parse. Example:
        /// "2001:0DB8::0001" becomes "2001:db8::1".
        /// </summary>
        private static string? CanonicalizeIp(string? ip)
        {
            if (string.IsNullOrWhiteSpace(ip)
                || !System.Net.IPAddress.TryParse(ip.Trim(), out var parsed))
            {
                return null;
            }
            return parsed.ToString();
        }

        /// <summary>
        /// Blank input becomes "threat". Otherwise the text is trimmed, control characters are
        /// dropped, and at most 256 characters are kept. 256 UTF-16 characters encode to at most
        /// 768 bytes, so the 1,024-byte check fails only when the strict encoder throws, as for an
        /// unpaired surrogate, and that case also yields "threat".
        /// </summary>
        private static string NormalizeThreatReason(string? reason)
        {
            var raw = string.IsNullOrWhiteSpace(reason) ? "threat" : reason!.Trim();
            var characters = new System.Text.StringBuilder(Math.Min(raw.Length, MaximumReasonCharacters));
            foreach (var character in raw)
            {
                if (characters.Length >= MaximumReasonCharacters) break;
                if (!char.IsControl(character)) characters.Append(character);
            }
            var normalized = characters.Length == 0 ? "threat" : characters.ToString();
            try
            {
                if (StrictPersistenceUtf8.GetByteCount(normalized) <= MaximumReasonBytes) return normalized;
            }
            catch { }
            return "threat";
        }

        /// <summary>
        /// Gateway list cached process-wide for five minutes. A failed enumeration caches an empty
        /// list for the same period.
        /// </summary>
        private static DateTime _gatewayCachedAt = DateTime.MinValue;
        private static string[]? _gatewayCache;

        private static string[] GetGatewayIps()
        {
            if (_gatewayCache != null && (DateTime.UtcNow - _gatewayCachedAt).TotalMinutes < 5)
                return _gatewayCache;
            var list = new List<string>();
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    foreach (var g in nic.GetIPProperties().GatewayAddresses)
                    {
                        if (g?.Address != null) list.Add(g.Address.ToString());
                    }
                }
            }
            catch { }
            _gatewayCache = list.ToArray();
            _gatewayCachedAt = DateTime.UtcNow;
            return _gatewayCache;
        }

        /// <summary>
        /// False for unparseable input, loopback, any current gateway (compared as text), IPv4
        /// 10/8, 172.16/12, 192.168/16, 169.254/16 and 127/8, and IPv6 link-local, site-local,
        /// multicast and unique-local addresses. Any other IPv4 or IPv6 address passes.
        /// </summary>
        public static bool IsBlockableRemote(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;
            if (!System.Net.IPAddress.TryParse(ip, out var addr)) return false;
            if (System.Net.IPAddress.IsLoopback(addr)) return false;
            foreach (var gw in GetGatewayIps())
            {
                if (string.Equals(gw, ip, StringComparison.OrdinalIgnoreCase)) return false;
            }
            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var b = addr.GetAddressBytes();
                if (b[0] == 10) return false;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
                if (b[0] == 192 && b[1] == 168) return false;
                if (b[0] == 169 && b[1] == 254) return false;
                if (b[0] == 127) return false;
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;  // CGN 100.64/10
                if (b[0] == 0) return false;          // 0.0.0.0/8
                if (b[0] >= 224) return false;        // multicast/reserved ranges

                return true;
            }
            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                if (addr.IsIPv6LinkLocal || addr.IsIPv6SiteLocal || addr.IsIPv6Multicast) return false;
                var bytes = addr.GetAddressBytes();
                if ((bytes[0] & 0xFE) == 0xFC) return false;          // fc00::/7 ULA
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enqueues the entry, dequeues the oldest until at most 50 remain, then raises
        /// RecentBlocksChanged. Handler exceptions are swallowed.
        /// </summary>
        public void RecordBlock(BlockedConnection b)
        {
            if (b == null) return;
            _recentBlocks.Enqueue(b);
            while (_recentBlocks.Count > RecentBlocksCap)
            {
                if (!_recentBlocks.TryDequeue(out _)) break;
            }
            try { RecentBlocksChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// Drains the queue and raises RecentBlocksChanged even when the queue was already empty.
        /// </summary>
        public void ClearRecentBlocks()
        {
            while (_recentBlocks.TryDequeue(out _)) { }
            try { RecentBlocksChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// Fail-closed: an unreadable app-rule store makes every process Block. Otherwise an empty
        /// name is Allow, and the first enabled rule in list order wins if its scope is All or
        /// equals currentScope and its process matches. With no match, the answer is Allow.
        /// </summary>
        public AppRuleAction MatchAppRule(string processName, AppRuleScope currentScope)
        {
            lock (_persistenceLock)
            {
                if (!EnsureAppRulesLoadedLocked()) return AppRuleAction.Block;
                if (string.IsNullOrEmpty(processName)) return AppRuleAction.Allow;
                var pn = processName.Trim();
                lock (_lock)
                {
                    foreach (var r in _appRules)
                    {
                        if (r == null || !r.IsEnabled) continue;
                        if (r.Scope != AppRuleScope.All && r.Scope != currentScope) continue;
                        if (!LooseProcessMatch(r.ProcessName, pn)) continue;
                        // Hit counts live on the in-memory rules and stop at int.MaxValue. They
                        // reach the store only when the next add or remove commits copies of the
                        // list.
                        if (r.Hits < int.MaxValue) r.Hits++;
                        return r.Action;
                    }
                    return AppRuleAction.Allow;
                }
            }
        }

        /// <summary>
        /// Matches on the exact string or on the file-name part of both. Example: a rule for
        /// "C:\Tools\app.exe" matches "app.exe" and also "D:\Other\app.exe".
        /// </summary>
        private static bool LooseProcessMatch(string ruleNameOrPath, string actualName)
        {
            if (string.IsNullOrEmpty(ruleNameOrPath)) return false;
            try
            {
                if (string.Equals(ruleNameOrPath, actualName, StringComparison.OrdinalIgnoreCase)) return true;
                var rFile = System.IO.Path.GetFileName(ruleNameOrPath);
                var aFile = System.IO.Path.GetFileName(actualName);
                return string.Equals(rFile, aFile, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// An invalid rule is silently ignored. Store, limit, duplicate-ID and commit problems
        /// throw InvalidOperationException and leave memory unchanged. A normalized copy is stored,
        /// not the caller's object.
        /// </summary>
        public void AddAppRule(AppRule rule)
        {
            var committedRule = NormalizeAppRule(rule, assignDefaults: true);
            if (committedRule == null) return;
            lock (_persistenceLock)
            {
                if (!EnsureAppRulesLoadedLocked())
                {
                    throw new InvalidOperationException(_appRulesPersistenceError ?? "App-rule persistence is unavailable.");
                }
                List<AppRule> candidate;
                lock (_lock) candidate = _appRules.Select(CloneAppRule).ToList()!;
                if (candidate.Count >= MaximumAppRules)
                {
                    throw new InvalidOperationException("The app-rule limit has been reached.");
                }
                if (candidate.Any(r => string.Equals(r.Id, committedRule.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("An app rule with this ID already exists.");
                }
                candidate.Add(CloneAppRule(committedRule)!);
                if (!CommitAppRulesLocked(candidate))
                {
                    throw new InvalidOperationException(_appRulesPersistenceError ?? "App-rule persistence failed.");
                }
                lock (_lock) _appRules = candidate.Select(CloneAppRule).ToList()!;
            }
            // Only rooted program paths are pushed to Windows Firewall; bare
            // process names are matched in-process.
            if (System.IO.Path.IsPathRooted(committedRule.ProcessName) && committedRule.IsEnabled)
            {
                // Fire-and-forget push: its outcome is not observed and does not affect the stored
                // rule.
                _ = TryPushAppRuleToNetshAsync(CloneAppRule(committedRule)!);
            }
        }

        /// <summary>
        /// Removes by ID, ignoring case; an unknown ID is a no-op. After the commit, for a
        /// rooted-path rule, the Windows rule named with the app prefix and ID is deleted
        /// synchronously and the result is ignored.
        /// </summary>
        public void RemoveAppRule(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            AppRule? toRemove;
            lock (_persistenceLock)
            {
                if (!EnsureAppRulesLoadedLocked())
                {
                    throw new InvalidOperationException(_appRulesPersistenceError ?? "App-rule persistence is unavailable.");
                }
                List<AppRule> candidate;
                lock (_lock) candidate = _appRules.Select(CloneAppRule).ToList()!;
                toRemove = candidate.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
                if (toRemove == null) return;
                candidate.Remove(toRemove);
                if (!CommitAppRulesLocked(candidate))
                {
                    throw new InvalidOperationException(_appRulesPersistenceError ?? "App-rule persistence failed.");
                }
                lock (_lock) _appRules = candidate.Select(CloneAppRule).ToList()!;
            }
            if (System.IO.Path.IsPathRooted(toRemove.ProcessName))
            {
                try { _ = ExecuteNetshAsync(new[] { "advfirewall", "firewall", "delete", "rule", "name=QuarivioApp_" + toRemove.Id }).GetAwaiter().GetResult(); } catch { }
            }
        }

        /// <summary>
        /// Adds one outbound rule named with the app prefix and ID. Nothing is pushed while the
        /// engine is disabled, and netsh failures are ignored apart from the circuit-breaker count.
        /// </summary>
        private async Task TryPushAppRuleToNetshAsync(AppRule rule)
        {
            try
            {
                if (!IsEnabled || rule == null || !System.IO.Path.IsPathRooted(rule.ProcessName)) return;
                var action = rule.Action == AppRuleAction.Allow ? "allow" : "block";
                await ExecuteNetshAsync(new[] { "advfirewall", "firewall", "add", "rule", "name=QuarivioApp_" + rule.Id, "dir=out", "action=" + action, "program=" + rule.ProcessName, "enable=yes" });
            }
            catch { }
        }

        /// <summary>
        /// Forces a re-read of the app-rule store, even after an earlier failure.
        /// </summary>
        public void LoadAppRules()
        {
            lock (_persistenceLock) LoadAppRulesLocked(forceReload: true);
        }

        private bool EnsureAppRulesLoadedLocked()
        {
            return _appRulesStoreLoaded ? _appRulesPersistenceHealthy : LoadAppRulesLocked(forceReload: false);
        }

        /// <summary>
        /// Same pattern as the threat-IP load: mark the store loaded first, replace the list only
        /// after a full parse, and fail closed on any rejected status or parse error.
        /// </summary>
        private bool LoadAppRulesLocked(bool forceReload)
        {
            if (_appRulesStoreLoaded && !forceReload) return _appRulesPersistenceHealthy;
            var read = _appRuleStore.Read();
            _appRulesStoreLoaded = true;
            try
            {
                List<AppRule> parsed;
                if (read.Status == ProtectedStateReadStatus.Absent)
                {
                    parsed = new List<AppRule>();
                }
                else if (read.Status == ProtectedStateReadStatus.Loaded)
                {
                    parsed = ParseAppRulePayload(read.Plaintext!);
                }
                else
                {
                    FailAppRulesClosedLocked(read.Error ?? "Protected app-rule state is not trusted.");
                    return false;
                }

                lock (_lock)
                {
                    _appRules = parsed.Select(CloneAppRule).ToList()!;
                }
                _appRulesPersistenceHealthy = true;
                _appRulesPersistenceError = null;
                return true;
            }
            catch (Exception ex)
            {
                FailAppRulesClosedLocked(ex.GetBaseException().Message);
                return false;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(read.Plaintext);
            }
        }

        /// <summary>
        /// Same commit rule as for threat IPs: refuses while unhealthy, and turns unhealthy on a
        /// write failure.
        /// </summary>
        private bool CommitAppRulesLocked(List<AppRule> candidate)
        {
            if (!_appRulesPersistenceHealthy) return false;
            byte[]? payload = null;
            try
            {
                payload = SerializeAppRulePayload(candidate);
                _appRuleStore.Write(payload);
                _appRulesPersistenceHealthy = true;
                _appRulesPersistenceError = null;
                return true;
            }
            catch (Exception ex)
            {
                _appRulesPersistenceHealthy = false;
                _appRulesPersistenceError = ex.GetBaseException().Message;
                try { EventLogger.Instance.Error("Firewall", "App-rule decision was not activated because protected persistence failed: " + _appRulesPersistenceError); } catch { }
                return false;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(payload);
            }
        }

        /// <summary>
        /// Fail-closed: the list is emptied, and MatchAppRule then blocks every process until a
        /// forced reload succeeds.
        /// </summary>
        private void FailAppRulesClosedLocked(string? error)
        {
            lock (_lock) _appRules = new List<AppRule>();
            _appRulesPersistenceHealthy = false;
            _appRulesPersistenceError = string.IsNullOrWhiteSpace(error)
                ? "Protected app-rule state is unavailable."
                : error;
            try { EventLogger.Instance.Error("Firewall", "Protected app-rule state was rejected; matching is fail-closed and the source will not be overwritten: " + _appRulesPersistenceError); } catch { }
        }

        /// <summary>
        /// Layout: version byte, Int32 count, then for each rule, sorted by ID: length-prefixed
        /// UTF-8 ID and process, action byte, scope byte, Int32 hits, Int64 UTC ticks of CreatedAt,
        /// and an enabled byte. Example: a 32-character ID with "app.exe" takes 4+32+4+7+1+1+4+8+1
        /// = 62 bytes, or 67 with the header. Rules are re-normalized without defaults, so a blank
        /// ID fails the write.
        /// </summary>
        private static byte[] SerializeAppRulePayload(List<AppRule> rules)
        {
            if (rules == null || rules.Count > MaximumAppRules)
            {
                throw new System.IO.InvalidDataException("App-rule count exceeds its limit.");
            }
            var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var memory = new System.IO.MemoryStream();
            using (var writer = new System.IO.BinaryWriter(memory, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(AppRulePayloadVersion);
                writer.Write(rules.Count);
                foreach (var source in rules.OrderBy(r => r.Id, StringComparer.OrdinalIgnoreCase))
                {
                    var rule = NormalizeAppRule(source, assignDefaults: false);
                    if (rule == null || !identities.Add(rule.Id))
                    {
                        throw new System.IO.InvalidDataException("App rule is invalid or duplicated.");
                    }
                    WriteBoundedUtf8(writer, rule.Id, MaximumAppRuleIdBytes);
                    WriteBoundedUtf8(writer, rule.ProcessName, MaximumProcessBytes);
                    writer.Write((byte)rule.Action);
                    writer.Write((byte)rule.Scope);
                    writer.Write(rule.Hits);
                    writer.Write(rule.CreatedAt.ToUniversalTime().Ticks);
                    writer.Write((byte)(rule.IsEnabled ? 1 : 0));
                }
                writer.Flush();
                // Same 5-byte minimum as the parser: an empty rule list is written as the header
                // alone.
                if (memory.Length < 5 || memory.Length > MaximumAppRulePlaintextBytes)
                {
                    throw new System.IO.InvalidDataException("App-rule payload exceeds its size budget.");
                }
                return memory.ToArray();
            }
        }

        private static List<AppRule> ParseAppRulePayload(byte[] payload)
        {
            if (payload == null || payload.Length < 5 || payload.Length > MaximumAppRulePlaintextBytes)
            {
                throw new System.IO.InvalidDataException("App-rule payload length is invalid.");
            }
            var rules = new List<AppRule>();
            var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var memory = new System.IO.MemoryStream(payload, writable: false);
            using (var reader = new System.IO.BinaryReader(memory, Encoding.UTF8, leaveOpen: true))
            {
                if (ReadByteExact(reader) != AppRulePayloadVersion)
                {
                    throw new System.IO.InvalidDataException("App-rule payload version is unsupported.");
                }
                int count = ReadInt32Exact(reader);
                if (count < 0 || count > MaximumAppRules)
                {
                    throw new System.IO.InvalidDataException("App-rule count is invalid.");
                }
                for (int i = 0; i < count; i++)
                {
                    var id = ReadBoundedUtf8(reader, MaximumAppRuleIdBytes);
                    var process = ReadBoundedUtf8(reader, MaximumProcessBytes);
                    byte action = ReadByteExact(reader);
                    byte scope = ReadByteExact(reader);
                    int hits = ReadInt32Exact(reader);
                    long createdTicks = ReadInt64Exact(reader);
                    byte enabled = ReadByteExact(reader);
                    // Range checks before the rule is built: action no higher than Block's value,
                    // scope at most 3, non-negative hits, ticks within DateTime's range, enabled 0
                    // or 1, and an ID unique ignoring case.
                    if (action > (byte)AppRuleAction.Block
                        || scope > 3
                        || hits < 0
                        || createdTicks < DateTime.MinValue.Ticks
                        || createdTicks > DateTime.MaxValue.Ticks
                        || enabled > 1
                        || !identities.Add(id))
                    {
                        throw new System.IO.InvalidDataException("App-rule field is invalid or duplicated.");
                    }
                    // Ticks are read back as UTC, matching the ToUniversalTime applied when
                    // writing.
                    var normalized = NormalizeAppRule(new AppRule
                    {
                        Id = id,
                        ProcessName = process,
                        Action = (AppRuleAction)action,
                        Scope = (AppRuleScope)scope,
                        Hits = hits,
                        CreatedAt = new System.DateTime(createdTicks, System.DateTimeKind.Utc),
                        IsEnabled = enabled == 1
                    }, assignDefaults: false);
                    if (normalized == null) throw new System.IO.InvalidDataException("App rule is invalid.");
                    rules.Add(normalized);
                }
                EnsurePayloadConsumed(memory, "App-rule");
            }
            return rules;
        }

        /// <summary>
        /// Shared validator for new, stored and loaded rules; returns a fresh copy or null. The
        /// process string is trimmed and must be non-blank, at most 32,767 characters, and free of
        /// '"', '|', '&amp;' and control characters. Since 32,767 characters encode to at most
        /// 98,301 bytes, the 131,072-byte check fails only through a strict-encoding exception.
        /// </summary>
        private static AppRule? NormalizeAppRule(AppRule? source, bool assignDefaults)
        {
            if (source == null || string.IsNullOrWhiteSpace(source.ProcessName)) return null;
            var process = source.ProcessName.Trim();
            if (process.Length > 32_767
                || process.IndexOfAny(new[] { '"', '|', '&' }) >= 0
                || process.Any(char.IsControl))
            {
                return null;
            }
            try
            {
                if (StrictPersistenceUtf8.GetByteCount(process) > MaximumProcessBytes) return null;
            }
            catch { return null; }

            string id = source.Id;
            // With assignDefaults, a blank ID becomes a new 32-hex-digit GUID. Without it, a blank
            // ID fails the pattern below, which is the same one used for managed rule IDs.
            if (string.IsNullOrWhiteSpace(id) && assignDefaults) id = Guid.NewGuid().ToString("N");
            if (!Regex.IsMatch(id ?? string.Empty, "^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant))
            {
                return null;
            }
            if (!Enum.IsDefined(typeof(AppRuleAction), source.Action)
                || !Enum.IsDefined(typeof(AppRuleScope), source.Scope)
                || source.Hits < 0)
            {
                return null;
            }
            DateTime createdAt = source.CreatedAt;
            // With assignDefaults, a default CreatedAt becomes the current UTC time. Without it, a
            // default value rejects the rule. The result is always stored in UTC.
            if (createdAt == default && assignDefaults) createdAt = DateTime.UtcNow;
            if (createdAt == default) return null;
            try { createdAt = createdAt.ToUniversalTime(); }
            catch { return null; }
            return new AppRule
            {
                Id = id,
                ProcessName = process,
                Action = source.Action,
                Scope = source.Scope,
                Hits = source.Hits,
                CreatedAt = createdAt,
                IsEnabled = source.IsEnabled
            };
        }

        /// <summary>
        /// Plain field copy, so the live list, candidate lists and values returned to callers never
        /// share objects.
        /// </summary>
        private static AppRule? CloneAppRule(AppRule? source)
        {
            return source == null ? null : new AppRule
            {
                Id = source.Id,
                ProcessName = source.ProcessName,
                Action = source.Action,
                Scope = source.Scope,
                Hits = source.Hits,
                CreatedAt = source.CreatedAt,
                IsEnabled = source.IsEnabled
            };
        }

        private static ProtectedDecisionStateStore CreateProductionAppRuleStore()
        {
            return ProtectedDecisionStateStore.CreateProduction(
                "firewall-app-rules.v2.state",
                "DFAR",
                MaximumAppRulePlaintextBytes,
                MaximumAppRuleStoredBytes);
        }

        private static ProtectedDecisionStateStore CreateTestAppRuleStore(string scratchRoot, Action<string>? checkpoint)
        {
            return ProtectedDecisionStateStore.CreateTest(
                scratchRoot,
                "firewall-app-rules.v2.state",
                "DFAR",
                MaximumAppRulePlaintextBytes,
                MaximumAppRuleStoredBytes,
                checkpoint);
        }

        /// <summary>
        /// Writes an Int32 byte length and then the bytes. Null, empty or over-limit strings throw,
        /// and the temporary byte array is cleared either way. Strict UTF-8 makes an unpaired
        /// surrogate throw instead of being replaced.
        /// </summary>
        private static void WriteBoundedUtf8(System.IO.BinaryWriter writer, string? value, int maximumBytes)
        {
            if (value == null) throw new System.IO.InvalidDataException("Persisted string is missing.");
            var bytes = StrictPersistenceUtf8.GetBytes(value);
            try
            {
                if (bytes.Length == 0 || bytes.Length > maximumBytes)
                {
                    throw new System.IO.InvalidDataException("Persisted string length is invalid.");
                }
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(bytes);
            }
        }

        /// <summary>
        /// Checks the declared length against both the limit and the bytes remaining before
        /// reading, so a corrupt length cannot cause a large allocation. Strict decoding throws on
        /// invalid UTF-8.
        /// </summary>
        private static string ReadBoundedUtf8(System.IO.BinaryReader reader, int maximumBytes)
        {
            int length = ReadInt32Exact(reader);
            if (length <= 0 || length > maximumBytes || reader.BaseStream.Length - reader.BaseStream.Position < length)
            {
                throw new System.IO.InvalidDataException("Persisted string length is invalid.");
            }
            var bytes = reader.ReadBytes(length);
            try
            {
                if (bytes.Length != length) throw new System.IO.EndOfStreamException("Persisted string ended early.");
                return StrictPersistenceUtf8.GetString(bytes);
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(bytes);
            }
        }

        /// <summary>
        /// Each exact reader checks the remaining length first, so truncation surfaces as
        /// EndOfStreamException with a fixed message.
        /// </summary>
        private static byte ReadByteExact(System.IO.BinaryReader reader)
        {
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
                throw new System.IO.EndOfStreamException("Persisted payload ended early.");
            return reader.ReadByte();
        }

        private static int ReadInt32Exact(System.IO.BinaryReader reader)
        {
            if (reader.BaseStream.Length - reader.BaseStream.Position < 4)
                throw new System.IO.EndOfStreamException("Persisted payload ended early.");
            return reader.ReadInt32();
        }

        private static long ReadInt64Exact(System.IO.BinaryReader reader)
        {
            if (reader.BaseStream.Length - reader.BaseStream.Position < 8)
                throw new System.IO.EndOfStreamException("Persisted payload ended early.");
            return reader.ReadInt64();
        }

        /// <summary>
        /// Requires the reader to have consumed the whole payload.
        /// </summary>
        private static void EnsurePayloadConsumed(System.IO.Stream stream, string label)
        {
            if (stream.Position != stream.Length)
                throw new System.IO.InvalidDataException(label + " payload contains trailing data.");
        }

        /// <summary>
        /// Outcome of one structured inventory read. Complete carries the managed rules. Incomplete
        /// carries an error, and any partial rules it holds are not applied by
        /// LoadStructuredRuleInventoryAsync. Both factories copy the rules into an array.
        /// </summary>
        internal sealed class RuleInventoryReadResult
        {
            private RuleInventoryReadResult(
                bool isComplete,
                IReadOnlyList<FirewallRule> rules,
                string? error)
            {
                IsComplete = isComplete;
                Rules = rules;
                Error = error;
            }

            internal bool IsComplete { get; }

            internal IReadOnlyList<FirewallRule> Rules { get; }

            internal string? Error { get; }

            internal static RuleInventoryReadResult Complete(IEnumerable<FirewallRule> rules)
            {
                return new RuleInventoryReadResult(
                    true,
                    (rules ?? Enumerable.Empty<FirewallRule>()).ToArray(),
                    null);
            }

            internal static RuleInventoryReadResult Incomplete(
                string error,
                IEnumerable<FirewallRule>? partialRules = null)
            {
                return new RuleInventoryReadResult(
                    false,
                    (partialRules ?? Enumerable.Empty<FirewallRule>()).ToArray(),
                    error);
            }
        }

        /// <summary>
        /// Structured inventory timeout used when the constructor receives none.
        /// </summary>
        private static readonly TimeSpan DefaultRuleInventoryTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// No BOM, and throwOnInvalidBytes is set, so invalid input throws on both encode and
        /// decode instead of being replaced.
        /// </summary>
        private static readonly Encoding StrictPersistenceUtf8 = new UTF8Encoding(false, true);
    }
}
