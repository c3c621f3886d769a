using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Quarivio.Core
{
    /// <summary>
    /// The program's settings, one machine-wide record kept as protected state under
    /// ProgramData\Quarivio\Settings (sealed with DPAPI in machine scope, in a folder and file that
    /// ProtectedMachineStateStorage keeps under the protected DACL) and read back on the next start.
    /// Callers read <see cref="Current"/> or take a <see cref="SnapshotCurrent"/> copy with its
    /// generation; every change goes through a mutation of a copy. TryUpdateAndCommit writes,
    /// reads back and only then publishes the copy; Update publishes at once and writes after a
    /// short debounce (FlushNow writes any pending change immediately).
    /// </summary>
    public sealed class QuarivioSettings
    {
        // ───────────── Protection engines (defaults follow the "Recommended" bundle) ─────────────
        public bool RealTimeEnabled { get; set; } = true;
        public bool FirewallEnabled { get; set; } = true;
        public bool BehaviorProfilerEnabled { get; set; } = true;
        public bool UsbScannerEnabled { get; set; } = true;
        public bool HidInjectionDetectorEnabled { get; set; } = true;
        public bool HoneypotEnabled { get; set; } = true;
        public bool ExecutionGateEnabled { get; set; } = true;
        public bool FilelessDetectorEnabled { get; set; } = true;
        public bool KeyloggerDetectorEnabled { get; set; } = true;
        public bool CookieTheftGuardEnabled { get; set; } = true;
        public bool BrowserHijackDetectorEnabled { get; set; } = true;
        public bool CameraGuardEnabled { get; set; } = true;
        public bool ClipboardGuardEnabled { get; set; } = true;
        public bool TrackerBlockerEnabled { get; set; }
        public bool CryptoMinerDetectorEnabled { get; set; } = true;
        public bool SupplyChainValidatorEnabled { get; set; } = true;
        public bool AmsiClientEnabled { get; set; } = true;
        public bool DownloadInterceptEnabled { get; set; } = true;
        public bool EmailScanningEnabled { get; set; } = true;
        public bool RansomCorrelatorEnabled { get; set; } = true;
        public bool BootSectorGuardEnabled { get; set; } = true;
        public bool LivePatchGuardEnabled { get; set; } = true;
        public bool HardwareAttestationEnabled { get; set; } = true;
        public bool SelfHealingEnabled { get; set; } = true;
        public bool SelfDefenseEnabled { get; set; } = true;
        public bool LanProtectionEnabled { get; set; } = true;
        public bool DefenseGraphEnabled { get; set; } = true;
        public bool FleetIocSharingEnabled { get; set; }
        public bool ZeroTrustExecutionEnabled { get; set; } = true;
        public bool FileProvenanceEnabled { get; set; } = true;
        public bool PredictivePropagationEnabled { get; set; } = true;
        public bool DistributedDeceptionEnabled { get; set; } = true;
        public bool LlmAdversaryEnabled { get; set; }
        public bool NetworkGraphAnomalyEnabled { get; set; } = true;

        /// <summary>Rewrites the hosts file, and needs LAN protection saved on: opt-in.</summary>
        public bool DnsProtectionEnabled { get; set; }
        /// <summary>Binds decoy ports; an explicit opt-in on top of DistributedDeceptionEnabled.</summary>
        public bool DeceptionRespondersEnabled { get; set; }
        public bool RouterGuardEnabled { get; set; } = true;
        public string FirewallProfile { get; set; } = "Home";

        // ───────────── Threat response ─────────────
        public Quarivio.Core.Analysis.DetectionSensitivity DetectionSensitivity { get; set; } =
            Quarivio.Core.Analysis.DetectionSensitivity.Balanced;
        /// <summary>Matches ThreatActionEngine's own default threshold.</summary>
        public Quarivio.Models.ThreatSeverity PromptMinSeverity { get; set; } = Quarivio.Models.ThreatSeverity.Critical;
        public bool SilentAutoQuarantine { get; set; }
        public bool AutoBlockCritical { get; set; } = true;
        public bool ShowToastForNonCritical { get; set; } = true;
        /// <summary>Off means escalations stay observe-only (the readers' fallback too).</summary>
        public bool GraduatedContainmentEnabled { get; set; }
        public bool AnytimeValidEscalationEnabled { get; set; }

        // ───────────── Automatic scans ─────────────
        public bool AutoScanEnabled { get; set; } = true;
        public AutoScanFrequency AutoScanFrequency { get; set; } = AutoScanFrequency.Daily;
        public AutoScanType AutoScanType { get; set; } = AutoScanType.Quick;
        public bool AutoScanOnlyWhenProtected { get; set; } = true;
        public bool AutoScanRespectQuietHours { get; set; } = true;
        public int AutoScanQuietStartHour { get; set; } = 22;
        public int AutoScanQuietEndHour { get; set; } = 6;
        public bool SmartScheduleEnabled { get; set; } = true;
        public bool SmartScheduleSkipOnBattery { get; set; } = true;
        public bool SmartScheduleSkipFullscreen { get; set; } = true;
        public string LastSmartScheduleDecision { get; set; } = string.Empty;
        /// <summary>DateTime.MinValue marks that no automatic scan has run yet.</summary>
        public DateTime LastAutoScanAt { get; set; } = DateTime.MinValue;

        // ───────────── Appearance and alerts ─────────────
        public DxThemeMode ThemeMode { get; set; } = DxThemeMode.Dark;
        /// <summary>JSON array of webhook destinations (AlertHookService).</summary>
        public string AlertDestinations { get; set; } = "[]";

        // ───────────── Setup and account ─────────────
        public bool SetupCompleted { get; set; }
        /// <summary>"Personal" or "Business" once setup has run.</summary>
        public string SetupMode { get; set; } = string.Empty;
        public string LastUsername { get; set; } = string.Empty;
        public string LastServerBoundUsername { get; set; } = string.Empty;

        // ───────────── Licence ─────────────
        public string LicenseKey { get; set; } = string.Empty;
        public string LicensePlan { get; set; } = string.Empty;
        /// <summary>Raw LicenseTierLevel value; 0 means not yet verified.</summary>
        public int LicenseTier { get; set; }
        public int LicenseSeats { get; set; }
        /// <summary>DPAPI-protected by LicenseClient before it is stored here.</summary>
        public string LicenseToken { get; set; } = string.Empty;
        public DateTime LicenseTokenIssuedAt { get; set; } = DateTime.MinValue;
        public DateTime LicenseLastValidatedAt { get; set; } = DateTime.MinValue;
        public string LicenseTokenAuthorityProvenance { get; set; } = string.Empty;
        public string LicenseTokenAuthorityGeneration { get; set; } = string.Empty;

        public string LicenseBootstrapSecret { get; set; } = string.Empty;
        public string LicenseBootstrapKey { get; set; } = string.Empty;
        public string LicenseBootstrapDeviceId { get; set; } = string.Empty;
        public string LicenseBootstrapConnectionId { get; set; } = string.Empty;
        public string LicenseBootstrapHwid { get; set; } = string.Empty;
        public string LicenseBootstrapUsername { get; set; } = string.Empty;
        public DateTime LicenseBootstrapCreatedAt { get; set; } = DateTime.MinValue;
        public DateTime LicenseBootstrapLastUsedAt { get; set; } = DateTime.MinValue;
        public bool LicenseBootstrapIsOwnerEnrollment { get; set; }

        public string OfficialMigrationToken { get; set; } = string.Empty;
        public string OfficialMigrationBootstrapSecret { get; set; } = string.Empty;
        public string OfficialMigrationKey { get; set; } = string.Empty;
        public string OfficialMigrationDeviceId { get; set; } = string.Empty;
        public string OfficialMigrationConnectionId { get; set; } = string.Empty;
        public string OfficialMigrationHwid { get; set; } = string.Empty;
        public string OfficialMigrationUsername { get; set; } = string.Empty;
        /// <summary>A UserRole value 0 to 3, or -1 while no migration is staged.</summary>
        public int OfficialMigrationExpectedRole { get; set; } = -1;
        public string OfficialMigrationSourceGeneration { get; set; } = string.Empty;
        public string OfficialMigrationSourceFingerprint { get; set; } = string.Empty;
        public string OfficialMigrationLegacyTokenVerifier { get; set; } = string.Empty;
        public DateTime OfficialMigrationCreatedAt { get; set; } = DateTime.MinValue;
        public DateTime OfficialMigrationFinalizedAt { get; set; } = DateTime.MinValue;

        // ───────────── LAN, fleet and remote support ─────────────
        public string LanSharedSecret { get; set; } = string.Empty;
        public bool IsLanMaster { get; set; }
        public string LanSubnetId { get; set; } = string.Empty;
        public string LanSubnetPrefix { get; set; } = string.Empty;
        public string LanGatewayIp { get; set; } = string.Empty;
        public string LanGatewayMacAtClaim { get; set; } = string.Empty;
        public long LanMasterClaimedAtUnix { get; set; }
        public bool AcceptRemoteSupport { get; set; }
        public bool AcceptFleetManagement { get; set; }
        public bool AcceptCloudManagedPolicy { get; set; }
        public bool FleetTelemetryEnabled { get; set; }
        public List<string> SupportAdminFingerprints { get; set; } = new List<string>();
        public long LastPolicyVersion { get; set; }
        /// <summary>Fields a consented managed policy owns; names compare case-insensitively.</summary>
        public HashSet<string> ManagedFieldsSet { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ═════════════════════════════ Store ═════════════════════════════

        private const int MaximumStoredBytes = 4 * 1024 * 1024;
        private const int DebounceMilliseconds = 750;
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quarivio.Settings.v1");
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions();

        private static readonly object _gate = new object();
        private static volatile QuarivioSettings? _current;
        private static long _generation;
        private static bool _writePending;
        private static Timer? _debounce;
        private static string? _productRoot;
        private static bool _useCurrentUserAcl;

        /// <summary>Raised after every published change (commit or Update), outside the store lock.</summary>
        public static event EventHandler? Changed;

        /// <summary>The published settings. Treat as read-only; change them through Update or a commit.</summary>
        public static QuarivioSettings Current
        {
            get
            {
                QuarivioSettings? current = _current;
                if (current != null) return current;
                lock (_gate)
                {
                    EnsureLoadedLocked();
                    return _current!;
                }
            }
        }

        /// <summary>An independent copy of the published settings and the generation it belongs to.</summary>
        public static QuarivioSettings SnapshotCurrent(out long generation)
        {
            lock (_gate)
            {
                EnsureLoadedLocked();
                generation = _generation;
                return _current!.Clone();
            }
        }

        /// <summary>
        /// Applies the mutation to the published settings at once and writes them after a short
        /// debounce. A mutation that throws changes nothing and the exception reaches the caller.
        /// </summary>
        public static void Update(Action<QuarivioSettings> mutate)
        {
            if (mutate == null) throw new ArgumentNullException(nameof(mutate));
            lock (_gate)
            {
                EnsureLoadedLocked();
                QuarivioSettings candidate = _current!.Clone();
                mutate(candidate);
                candidate.Normalize();
                PublishLocked(candidate);
                _writePending = true;
                if (_debounce == null)
                    _debounce = new Timer(OnDebounceElapsed, null, Timeout.Infinite, Timeout.Infinite);
                _debounce.Change(DebounceMilliseconds, Timeout.Infinite);
            }
            RaiseChanged();
        }

        /// <summary>
        /// Mutates a copy, writes it as protected state, reads it back, and only then publishes
        /// it. A mutation that throws aborts the commit. Returns false with the reason otherwise.
        /// </summary>
        public static bool TryUpdateAndCommit(Action<QuarivioSettings> mutate, out string error)
        {
            return TryCommit(null, mutate, out error);
        }

        /// <summary>
        /// As TryUpdateAndCommit, but refused when the settings changed since the snapshot that
        /// returned <paramref name="expectedGeneration"/>.
        /// </summary>
        public static bool TryUpdateAndCommitIfGeneration(long expectedGeneration, Action<QuarivioSettings> mutate, out string error)
        {
            return TryCommit(expectedGeneration, mutate, out error);
        }

        /// <summary>Writes a change still waiting for its debounce now. Throws when the write fails.</summary>
        public static void FlushNow()
        {
            lock (_gate)
            {
                if (!_writePending || _current == null) return;
                _debounce?.Change(Timeout.Infinite, Timeout.Infinite);
                WriteProtectedLocked(_current.Serialize());
                _writePending = false;
            }
        }

        /// <summary>
        /// Reads the protected record from disk, not the published copy: Missing when no record
        /// exists, CorruptOrUntrusted when its file is not trusted or it cannot be unprotected or
        /// parsed, Valid otherwise.
        /// </summary>
        internal static ProtectedSettingsReadStatus ReadProtectedStateStrict(out QuarivioSettings settings)
        {
            settings = null!;
            lock (_gate)
            {
                string path = SettingsPath;
                if (!File.Exists(path)) return ProtectedSettingsReadStatus.Missing;
                try
                {
                    settings = Deserialize(ReadProtectedLocked(path));
                    return ProtectedSettingsReadStatus.Valid;
                }
                catch (FileNotFoundException)
                {
                    return ProtectedSettingsReadStatus.Missing;
                }
                catch (Exception)
                {
                    settings = null!;
                    return ProtectedSettingsReadStatus.CorruptOrUntrusted;
                }
            }
        }

        /// <summary>
        /// A token authority binding is either wholly empty, or a lowercase label (letters, digits
        /// and dashes, at most 64) together with a non-empty GUID in lowercase "D" form.
        /// </summary>
        internal static bool IsLicenseTokenAuthorityProvenanceShapeValid(QuarivioSettings settings)
        {
            if (settings == null) return false;
            string provenance = settings.LicenseTokenAuthorityProvenance;
            string generation = settings.LicenseTokenAuthorityGeneration;
            if (string.IsNullOrEmpty(provenance) && string.IsNullOrEmpty(generation)) return true;
            if (string.IsNullOrEmpty(provenance) || string.IsNullOrEmpty(generation)) return false;
            if (provenance.Length > 64) return false;
            foreach (char c in provenance)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
            }
            return Guid.TryParseExact(generation, "D", out Guid parsed) &&
                   parsed != Guid.Empty &&
                   string.Equals(parsed.ToString("D"), generation, StringComparison.Ordinal);
        }

        /// <summary>
        /// Points the store at another product root and reloads from it; tests use a scratch
        /// folder, held under the current user's ACL and DPAPI scope. Snapshots taken before
        /// stay stale.
        /// </summary>
        internal static void UseProductRoot(string productRoot)
        {
            lock (_gate)
            {
                _debounce?.Change(Timeout.Infinite, Timeout.Infinite);
                _writePending = false;
                _productRoot = productRoot;
                _useCurrentUserAcl = true;
                _current = null;
                EnsureLoadedLocked();
                _generation++;
            }
        }

        private static bool TryCommit(long? expectedGeneration, Action<QuarivioSettings> mutate, out string error)
        {
            error = null!;
            if (mutate == null)
            {
                error = "No settings change was given.";
                return false;
            }
            lock (_gate)
            {
                try
                {
                    EnsureLoadedLocked();
                    if (expectedGeneration.HasValue && expectedGeneration.Value != _generation)
                    {
                        error = "Settings changed since they were read; the change was not saved.";
                        return false;
                    }
                    QuarivioSettings candidate = _current!.Clone();
                    mutate(candidate);
                    candidate.Normalize();
                    string json = candidate.Serialize();
                    WriteProtectedLocked(json);
                    _debounce?.Change(Timeout.Infinite, Timeout.Infinite);
                    _writePending = false;
                    PublishLocked(candidate);
                }
                catch (Exception ex)
                {
                    error = ex.GetBaseException().Message;
                    return false;
                }
            }
            RaiseChanged();
            return true;
        }

        private static string SettingsPath
        {
            get
            {
                string root = _productRoot ?? string.Empty;
                if (string.IsNullOrWhiteSpace(root))
                {
                    string machine = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (string.IsNullOrWhiteSpace(machine))
                        throw new DirectoryNotFoundException("The machine application-data directory is unavailable.");
                    root = Path.Combine(machine, "Quarivio");
                }
                return Path.Combine(Path.GetFullPath(root), "Settings", "settings.dat");
            }
        }

        private static void EnsureLoadedLocked()
        {
            if (_current != null) return;
            QuarivioSettings loaded;
            try
            {
                string path = SettingsPath;
                loaded = File.Exists(path) ? Deserialize(ReadProtectedLocked(path)) : new QuarivioSettings();
            }
            catch (Exception)
            {
                // An unreadable record starts from the defaults; ReadProtectedStateStrict still
                // reports it as CorruptOrUntrusted to the callers that must not trust it.
                loaded = new QuarivioSettings();
            }
            _current = loaded;
        }

        private static void PublishLocked(QuarivioSettings candidate)
        {
            _current = candidate;
            _generation++;
        }

        private static void OnDebounceElapsed(object? state)
        {
            try { FlushNow(); }
            catch (Exception) { /* stays pending; the next commit or FlushNow writes it */ }
        }

        private static void RaiseChanged()
        {
            EventHandler? handlers = Changed;
            if (handlers == null) return;
            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                try { handler(null, EventArgs.Empty); }
                catch (Exception) { }
            }
        }

        private static DataProtectionScope Scope =>
            _useCurrentUserAcl ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;

        private static void WriteProtectedLocked(string json)
        {
            string path = SettingsPath;
            string directory = Path.GetDirectoryName(path)!;
            byte[] plaintext = StrictUtf8.GetBytes(json);
            byte[]? protectedBytes = null;
            try
            {
                ProtectedMachineStateStorage.Prepare(Path.GetDirectoryName(directory)!, directory, path, _useCurrentUserAcl);
                protectedBytes = ProtectedData.Protect(plaintext, Entropy, Scope);
                ProtectedMachineStateStorage.WriteAtomic(path, protectedBytes, MaximumStoredBytes, false, _useCurrentUserAcl);
                // The record counts as committed only when it reads back to exactly what was written.
                if (!string.Equals(ReadProtectedLocked(path), json, StringComparison.Ordinal))
                    throw new IOException("Protected readback failed.");
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(plaintext);
                ProtectedMachineStateStorage.Clear(protectedBytes);
            }
        }

        private static string ReadProtectedLocked(string path)
        {
            byte[] stored = ProtectedMachineStateStorage.ReadExactTrusted(path, MaximumStoredBytes, _useCurrentUserAcl);
            byte[]? plaintext = null;
            try
            {
                plaintext = ProtectedData.Unprotect(stored, Entropy, Scope);
                return StrictUtf8.GetString(plaintext);
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(stored);
                ProtectedMachineStateStorage.Clear(plaintext);
            }
        }

        private string Serialize()
        {
            return JsonSerializer.Serialize(this, JsonOptions);
        }

        private static QuarivioSettings Deserialize(string json)
        {
            QuarivioSettings? settings = JsonSerializer.Deserialize<QuarivioSettings>(json, JsonOptions);
            if (settings == null) throw new InvalidDataException("The protected settings record is empty.");
            settings.Normalize();
            return settings;
        }

        private QuarivioSettings Clone()
        {
            return Deserialize(Serialize());
        }

        private void Normalize()
        {
            if (SupportAdminFingerprints == null) SupportAdminFingerprints = new List<string>();
            // A deserialised or caller-built set is rebuilt so field names keep comparing
            // case-insensitively.
            ManagedFieldsSet = ManagedFieldsSet == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(ManagedFieldsSet, StringComparer.OrdinalIgnoreCase);
        }
    }
}
