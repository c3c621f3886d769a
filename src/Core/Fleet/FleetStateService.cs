/*
 * Runs a background fleet sync loop that, after a 5-second delay and then every 30 seconds, pushes
 * a device state snapshot with a bounded tail of new detections to the fleet service, and pulls
 * and applies managed settings when cloud-managed policy is accepted. Each snapshot carries a
 * per-install generation and a sequence that rises by one per committed snapshot. At most one
 * pending snapshot is kept, and it is persisted with the detection cursor in a machine-scoped
 * DPAPI-protected file, so a restart replays the same snapshot. Telemetry and policy consent are
 * re-read from the current settings around each network step. Each telemetry consent change bumps
 * an epoch, cancels in-flight pushes and drops queued work. Mutable sync state is guarded by
 * _consentLock, and every call that persists state holds that lock.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// Process-wide service reached through Instance. Start launches one polling loop, and Stop
    /// cancels it and writes the sync state one last time. Tests and callers can also drive single
    /// steps through the internal members.
    /// </summary>
    public sealed class FleetStateService : System.IDisposable
    {
        // Editable wire-field identifiers.
        public static readonly string[] EligibleManagedFields = new[] {
            "RealTimeEnabled", "FirewallEnabled", "LanProtectionEnabled", "HoneypotEnabled",
            "BehaviorProfilerEnabled", "ExecutionGateEnabled", "UsbScannerEnabled",
            "FilelessDetectorEnabled", "BootSectorGuardEnabled", "LivePatchGuardEnabled",
            "SelfHealingEnabled", "SelfDefenseEnabled", "RansomCorrelatorEnabled",
            "KeyloggerDetectorEnabled", "HidInjectionDetectorEnabled", "CookieTheftGuardEnabled",
            "BrowserHijackDetectorEnabled", "CryptoMinerDetectorEnabled", "SupplyChainValidatorEnabled",
            "AmsiClientEnabled", "HardwareAttestationEnabled", "DefenseGraphEnabled",
            "FleetIocSharingEnabled", "DetectionSensitivity", "AutoScanEnabled",
            "AutoScanFrequency", "AutoScanType", "PromptMinSeverity"
        };

        /// <summary>
        /// Set by EnsureStarted. Stop clears it only when the stopping object is the current
        /// instance, so stopping a stale instance leaves a newer one reachable.
        /// </summary>
        public static FleetStateService Instance { get; private set; }

        /// <summary>
        /// Matches case-insensitively against EligibleManagedFields. Null, blank, or
        /// longer-than-128-character input is rejected before the linear scan. For example,
        /// "firewallENABLED" returns true and "Firewall" returns false.
        /// </summary>
        internal static bool IsEligibleManagedField(string field)
        {
            if (string.IsNullOrWhiteSpace(field) || field.Length > 128) return false;
            foreach (var candidate in EligibleManagedFields)
                if (string.Equals(candidate, field, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Turns arbitrary field names into a sorted, de-duplicated list of canonical names. For
        /// example, ["firewallenabled", "FirewallEnabled", "Bogus", "AutoScanType"] yields
        /// ["AutoScanType", "FirewallEnabled"]. A null input yields an empty list rather than null.
        /// </summary>
        internal static List<string> CanonicalizeManagedFields(IEnumerable<string> fields)
        {
            var result = new List<string>();
            if (fields == null) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in fields)
            {
                // The eligibility check runs first, so the First call below always finds a match
                // and cannot throw.
                if (!IsEligibleManagedField(candidate)) continue;
                var canonical = EligibleManagedFields.First(name =>
                    string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase));
                // The set is case-insensitive, so a second spelling of the same field is dropped
                // after the first canonical name is added.
                if (seen.Add(canonical)) result.Add(canonical);
            }
            // An ordinal sort gives a stable order independent of the input order, so equal field
            // sets produce identical lists.
            result.Sort(StringComparer.Ordinal);
            return result;
        }

        /// <summary>
        /// Pause between the end of one tick and the start of the next. A slow tick stretches the
        /// actual period beyond 30 seconds.
        /// </summary>
        private readonly TimeSpan _pollInterval   = TimeSpan.FromSeconds(30);
        private readonly TimeSpan _initialDelay   = TimeSpan.FromSeconds(5);
        private CancellationTokenSource _cts;
        private Task _loop;
        /// <summary>
        /// Non-zero while the loop is considered started. It is a long so that
        /// Interlocked.CompareExchange and Interlocked.Exchange can gate Start and Stop.
        /// </summary>
        private long _running;
        /// <summary>
        /// Records the UTC ticks of the last successful policy apply. It is written with
        /// Interlocked.
        /// </summary>
        private long _lastPolicyApplyTicks;
        /// <summary>
        /// The detection cursor: the watermark time, source generation and source sequence of the
        /// last detections the server acknowledged. These three fields are read and written under
        /// _consentLock and persisted with the sync state.
        /// </summary>
        private DateTime _lastPushedDetectionUtc = DateTime.UtcNow;
        private string _lastPushedDetectionGeneration = string.Empty;
        private long _lastPushedDetectionSequence;
        /// <summary>
        /// Identifies this install's sync stream as 32 lowercase hex digits. It is replaced on
        /// first-time state creation or on binding rollover, and the persisted value is reloaded
        /// otherwise.
        /// </summary>
        private string _syncGeneration = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Guards consent flags, the epoch, the detection cursor, the sync status, and every
        /// PersistSyncStateLocked call.
        /// </summary>
        private readonly object _consentLock = new object();
        private bool _telemetryConsentInitialized;
        private bool _telemetryWasEnabled;
        /// <summary>
        /// Incremented on every telemetry consent transition, including the first initialization,
        /// so a valid epoch is at least 1. Snapshots and push tokens tagged with an older epoch are
        /// discarded instead of sent.
        /// </summary>
        private long _telemetryConsentEpoch;
        /// <summary>
        /// Exists only while telemetry is enabled. Cancelling it on a consent change aborts pushes
        /// whose linked token came from TryCreateTelemetryOperationToken.
        /// </summary>
        private CancellationTokenSource _telemetryConsentCts;
        private bool _cloudPolicyConsentInitialized;
        private bool _cloudPolicyWasEnabled;
        /// <summary>
        /// When set, the next policy pull reports client_version 0 so the server returns the full
        /// policy. It is cleared only after ManagedPolicyApplier.Apply succeeds.
        /// </summary>
        private bool _forcePolicyRefresh;
        /// <summary>
        /// Caps the queue at one pending snapshot, which matches the single pending slot in the
        /// persisted file.
        /// </summary>
        private const int OfflineQueueMax = 1;
        /// <summary>
        /// Per-snapshot budget shared by detection rows and the gap row. When a gap is reported,
        /// only 127 detections are taken.
        /// </summary>
        private const int MaximumDetectionsPerSnapshot = 128;
        private const int MaximumSyncAttempts = 3;
        private readonly ConcurrentQueue<StatePushSnapshot> _offlineQueue = new ConcurrentQueue<StatePushSnapshot>();
        /// <summary>
        /// Holds the sequence of the last committed snapshot, not the next one. BuildSnapshot
        /// proposes this value plus one, and EnqueueOffline commits it.
        /// </summary>
        private long _nextSyncSequence;
        /// <summary>
        /// Loaded and faulted are set once by EnsurePersistentSyncStateLoaded or a failed persist.
        /// No code in this class resets the faulted flag, so a fault disables persistence and
        /// enqueueing until a new instance is created.
        /// </summary>
        private bool _persistentSyncStateLoaded;
        private bool _persistentSyncStateFaulted;
        /// <summary>
        /// SHA-256 hex digest of the identity the persisted state belongs to. It is written into
        /// each saved file and compared on load.
        /// </summary>
        private string _persistentBindingDigest;
        private DateTime? _lastTelemetrySyncUtc;
        private string _lastTelemetrySyncStatus = "not_started";
        /// <summary>
        /// Format 3 adds the detection cursor and the gap list to format 2. The reader accepts
        /// both, and the writer produces only format 3.
        /// </summary>
        private const int SyncStateFormatVersion = 3;
        private const int LegacySyncStateFormatVersion = 2;
        /// <summary>
        /// Upper bound on the outer file. The inner plaintext has a separate 512 KiB cap in
        /// BuildPersistentSyncState and ParsePersistentSyncState.
        /// </summary>
        private const int MaximumSyncStateBytes = 1024 * 1024;
        /// <summary>
        /// Eight-byte markers that open the outer envelope and the inner plaintext. Both are
        /// compared with ConstantEquals on read, and a mismatch makes the file invalid.
        /// </summary>
        private static readonly byte[] SyncStateEnvelopeMagic = new byte[] { 0x44, 0x58, 0x53, 0x59, 0x4E, 0x43, 0x32, 0x71 };
        private static readonly byte[] SyncStatePlainMagic = new byte[] { 0x44, 0x58, 0x53, 0x50, 0x4C, 0x4E, 0x32, 0x9B };
        /// <summary>
        /// Extra entropy passed to both ProtectedData.Protect and Unprotect. Changing it makes
        /// existing files undecryptable, which faults loading.
        /// </summary>
        private static readonly byte[] SyncStateEntropy = Encoding.UTF8.GetBytes("Quarivio.FleetSync.v2.machine-bound");
        /// <summary>
        /// When set, it replaces the common application data root and also relaxes the
        /// inherited-attribute requirement passed to ProtectedMachineStateStorage.
        /// </summary>
        internal static string SyncStateProductRootOverride { get; set; }
        private const string MagicHexPrefix        = "DF130001";
        private const string MagicHexPrefixUpdate  = "DF130002";

        /// <summary>
        /// Creates and starts the singleton on first use. Later calls return immediately while
        /// Instance is non-null.
        /// </summary>
        public static void EnsureStarted()
        {
            if (Instance != null) return;
            Instance = new FleetStateService();
            Instance.Start();
        }

        public void Start()
        {
            // Only the 0-to-1 transition proceeds, so a second Start on a running instance does
            // nothing. Stop sets the flag back to 0, which allows a restart.
            if (Interlocked.CompareExchange(ref _running, 1, 0) == 1) return;
            _cts = new CancellationTokenSource();
            // The loop runs on the thread pool with the token captured here. Stop cancels it but
            // does not wait for an in-progress tick to finish.
            _loop = Task.Run(() => LoopAsync(_cts.Token));
            try { EventLogger.Instance.Info("FleetState", "service started (30s poll)"); } catch { }
        }

        public void Stop()
        {
            // The sync state is written under the lock after cancellation is requested. The
            // telemetry token is then cancelled and disposed, so in-flight pushes abort and later
            // TryCreateTelemetryOperationToken calls see a null source until consent is
            // re-synchronized.
            Interlocked.Exchange(ref _running, 0);
            try { _cts?.Cancel(); } catch { }
            lock (_consentLock)
            {
                PersistSyncStateLocked();
                try { _telemetryConsentCts?.Cancel(); } catch { }
                try { _telemetryConsentCts?.Dispose(); } catch { }
                _telemetryConsentCts = null;
            }
            // ReferenceEquals keeps a stale instance's Stop from clearing a newer singleton.
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        public void Dispose() => Stop();

        private async Task LoopAsync(CancellationToken ct)
        {
            // Cancellation during the initial delay ends the loop without running any tick.
            try { await Task.Delay(_initialDelay, ct).ConfigureAwait(false); }
            catch { return; }

            while (!ct.IsCancellationRequested)
            {
                // Any exception from a tick is logged and the loop keeps polling. Only
                // cancellation of the delay below ends it.
                try { await TickOnceAsync(ct).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    try { EventLogger.Instance.Warning("FleetState", "tick error: " + ex.Message); }
                    catch { }
                }
                try { await Task.Delay(_pollInterval, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }

        /// <summary>
        /// One sync step. It re-reads telemetry consent, loads persisted state once, either purges
        /// telemetry or replays then builds and sends a snapshot, and finally pulls policy if
        /// consent allows. Telemetry and policy are independent, so a disabled telemetry choice
        /// still lets the policy pull run.
        /// </summary>
        public async Task TickOnceAsync(CancellationToken ct)
        {
            // Consent is synchronized before loading so that a consent change bumps the epoch and
            // purges the queue before any snapshot work. EnsurePersistentSyncStateLoaded may then
            // enqueue a restored pending snapshot under the current epoch.
            bool telemetryEnabled = SynchronizeTelemetryConsent();
            EnsurePersistentSyncStateLoaded();
            // 1) Push telemetry only when the current persisted choice allows it
            if (!telemetryEnabled)
            {
                lock (_consentLock)
                {
                    // With telemetry off, queued snapshots are dropped and the watermark is moved
                    // to now. After re-enabling, detections from the disabled period are therefore
                    // not sent, and the purge is made durable immediately.
                    PurgeTelemetryBuffersLocked();
                    _lastPushedDetectionUtc = DateTime.UtcNow;
                    PersistSyncStateLocked();
                }
            }
            else
            {
            // A pending snapshot, including one restored from disk, is replayed first. A new
            // snapshot is built only once the queue is empty, which keeps sequences in order and
            // avoids building a snapshot that EnqueueOffline would refuse.
            await DrainOfflineQueueAsync(ct).ConfigureAwait(false);
            if (_offlineQueue.IsEmpty)
            {
                var snap = BuildSnapshot();
                // Enqueueing commits the sequence durably before the first send, so a crash
                // between commit and push replays the same snapshot rather than reusing its
                // sequence.
                if (snap != null && EnqueueOffline(snap))
                    await DrainOfflineQueueAsync(ct).ConfigureAwait(false);
            }
            }

            // 2) Pull policy when cloud-managed policy is accepted
            if (!SynchronizeCloudPolicyConsent()) return;
            // Policy pulling catches and logs its own errors, so a pull failure never surfaces as
            // a tick error.
            await PullAndApplyPolicyAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends queued snapshots oldest first. A failed push leaves the snapshot at the head for
        /// the next tick. A snapshot tagged with a stale consent epoch is dropped unsent.
        /// </summary>
        internal async Task DrainOfflineQueueAsync(CancellationToken ct)
        {
            while (_offlineQueue.TryPeek(out var pending))
            {
                if (ct.IsCancellationRequested) return;
                if (!IsCurrentTelemetryEpoch(pending?.TelemetryConsentEpoch ?? 0))
                {
                    _offlineQueue.TryDequeue(out _);
                    continue;
                }
                // Peek-then-dequeue keeps the snapshot queued, and in the persisted pending slot,
                // until the push returns true.
                if (!await PushSnapshotAsync(pending, ct).ConfigureAwait(false)) return;
                _offlineQueue.TryDequeue(out _);
                // Re-persisting after the dequeue removes the delivered snapshot from the pending
                // slot on disk, so a restart does not replay it.
                lock (_consentLock)
                {
                    PersistSyncStateLocked();
                }
            }
        }

        /// <summary>
        /// Admits a freshly built snapshot only if consent is on with the same epoch, the queue is
        /// empty, the sequence is exactly one past the committed one, and the generation matches.
        /// Example: committed sequence 7 requires snapshot sequence 8. The new sequence and the
        /// pending snapshot are then persisted together. A persist failure rolls back to 7 and
        /// dequeues, so memory and disk stay aligned.
        /// </summary>
        internal bool EnqueueOffline(StatePushSnapshot snap)
        {
            if (snap == null) return false;
            lock (_consentLock)
            {
                // Consent is re-synchronized under the lock. A toggle since BuildSnapshot bumps
                // the epoch, and the mismatch rejects the snapshot.
                if (!SynchronizeTelemetryConsentLocked(IsFleetTelemetryAllowed(QuarivioSettings.Current)) ||
                    snap.TelemetryConsentEpoch != _telemetryConsentEpoch) return false;
                // The remote sync log is intentionally latest-state plus bounded detection tail; one
                // pending replay batch avoids committing an unbounded host queue never persisted here.
                if (_offlineQueue.Count >= OfflineQueueMax) return false;
                long previousSequence = Interlocked.Read(ref _nextSyncSequence);
                if (snap.Sequence != previousSequence + 1L ||
                    !string.Equals(snap.SyncGeneration, _syncGeneration, StringComparison.Ordinal))
                {
                    _lastTelemetrySyncStatus = "local_sequence_conflict";
                    return false;
                }
                _offlineQueue.Enqueue(snap);
                // Without loaded persistent state the snapshot could not be made durable, so it is
                // removed again and nothing is committed.
                if (!_persistentSyncStateLoaded)
                {
                    _lastTelemetrySyncStatus = "exact_binding_unavailable";
                    _offlineQueue.TryDequeue(out _);
                    return false;
                }
                Interlocked.Exchange(ref _nextSyncSequence, snap.Sequence);
                // Persisting writes the queue head, which is this snapshot, together with the new
                // committed sequence.
                if (PersistSyncStateLocked()) return true;
                Interlocked.Exchange(ref _nextSyncSequence, previousSequence);
                _offlineQueue.TryDequeue(out _);
                return false;
            }
        }

        /// <summary>
        /// Builds a snapshot for the current consent epoch, or returns null when telemetry is off
        /// or detection capture fails. The snapshot ID is derived after all fields and the
        /// detection cursor are filled. Each detection and gap event ID is then derived from that
        /// ID and the row's index, so the IDs are stable across replays of the same snapshot.
        /// </summary>
        public StatePushSnapshot BuildSnapshot()
        {
            if (!TryGetTelemetryEpoch(out long consentEpoch)) return null;
            EnsurePersistentSyncStateLoaded();
            // Proposes committed-plus-one. Nothing is reserved here; EnqueueOffline checks and
            // commits the value.
            long sequence = Interlocked.Read(ref _nextSyncSequence) + 1L;
            var s = new StatePushSnapshot
            {
                TelemetryConsentEpoch = consentEpoch,
                SyncGeneration = _syncGeneration,
                Sequence = sequence,
                LicenseKey        = QuarivioSettings.Current?.LicenseKey ?? "",
                DeviceId          = QuarivioEngine.FleetIdentity?.DeviceId ?? "",
                Username          = QuarivioSettings.Current?.LastUsername ?? "",
                Machine           = Environment.MachineName ?? "",
                AppVersion        = UpdateService.CurrentVersion,
                UptimeSeconds     = ComputeUptimeSeconds(),
                ThreatsBlockedToday = SafeCount(() => QuarivioEngine.ThreatActions?.ResponsesToday ?? 0),
                FilesScannedToday   = SafeCount(() => QuarivioEngine.Scanner?.FilesScannedToday ?? 0),
                PendingReviewCount  = SafeCount(() => PendingReviewQueue.Instance?.Items?.Count ?? 0),
                QuarantinedCount    = SafeCount(() => QuarivioEngine.Quarantine?.Entries?.Count ?? 0),
                LastDetectionUnix   = SafeLong(() => QuarivioEngine.ThreatActions?.LastDetectionUnix ?? 0),
                SettingsHash       = ComputeSettingsHash(),
                EngineRunning      = SafeEngineRunning()
            };
            // Detection capture re-checks consent and the epoch. A false result drops the whole
            // snapshot for this tick.
            if (!TryCaptureNewDetections(out var detections, out var gaps, out var cursorGeneration,
                    out var cursorEndSequence, out var watermarkEndUtc)) return null;
            s.NewDetections = detections;
            s.CoverageGaps = gaps;
            s.DetectionCursorGeneration = cursorGeneration;
            s.DetectionCursorEndSequence = cursorEndSequence;
            s.DetectionWatermarkEndUtc = watermarkEndUtc;
            // The snapshot ID must be computed before the event IDs are assigned.
            // ComputeSnapshotId does not hash event_id, so assigning them afterwards leaves the ID
            // unchanged.
            s.SnapshotId = ComputeSnapshotId(s);
            for (int i = 0; i < s.NewDetections.Count; i++)
                s.NewDetections[i].event_id = ComputeTelemetryEventId(s.SnapshotId, i, s.NewDetections[i]);
            for (int i = 0; i < s.CoverageGaps.Count; i++)
                s.CoverageGaps[i].event_id = ComputeTelemetryGapEventId(s.SnapshotId, i, s.CoverageGaps[i]);
            return s;
        }

        /// <summary>
        /// Returns whole seconds since the engine start time. An unset start (DateTime.MinValue) or
        /// any exception yields 0.
        /// </summary>
        private long ComputeUptimeSeconds()
        {
            try
            {
                var start = QuarivioEngine.StartedAtUtc;
                if (start == DateTime.MinValue) return 0;
                return (long)(DateTime.UtcNow - start).TotalSeconds;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Read counters through delegates so that a null chain or a throwing getter reports 0
        /// instead of failing the snapshot.
        /// </summary>
        private static int SafeCount(Func<int> f) { try { return f(); } catch { return 0; } }
        private static long SafeLong(Func<long> f) { try { return f(); } catch { return 0; } }

        /// <summary>
        /// Maps component names to running flags, with an absent component reported as false. An
        /// exception partway leaves only the entries added before it, and ComputeSnapshotId and
        /// serialization both order keys ordinally.
        /// </summary>
        private Dictionary<string, bool> SafeEngineRunning()
        {
            var d = new Dictionary<string, bool>();
            try
            {
                d["RealTime"]       = QuarivioEngine.RealTime?.IsRunning ?? false;
                d["Firewall"]       = QuarivioEngine.Firewall?.IsEnabled ?? false;
                d["Behavior"]       = QuarivioEngine.Behavior?.IsRunning ?? false;
                d["USB"]            = QuarivioEngine.UsbScanner?.IsRunning ?? false;
                d["Honeypot"]       = QuarivioEngine.Honeypot?.IsRunning ?? false;
                d["Execution"]      = QuarivioEngine.Execution?.IsRunning ?? false;
                d["Fileless"]       = QuarivioEngine.FilelessDetector?.IsRunning ?? false;
                d["BootGuard"]      = QuarivioEngine.BootGuard?.IsRunning ?? false;
                d["PatchGuard"]     = QuarivioEngine.PatchGuard?.IsRunning ?? false;
                d["SelfHealing"]    = QuarivioEngine.SelfHealing?.IsRunning ?? false;
                d["RansomCorrelator"] = QuarivioEngine.RansomCorrelator?.IsRunning ?? false;
                d["LAN"]            = QuarivioEngine.Lan?.IsRunning ?? false;
                d["Fleet"]          = QuarivioEngine.FleetDiscovery?.IsRunning ?? false;
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Hashes "Name=value|" for every eligible field in array order with SHA-256. It keeps the
        /// first 12 bytes as 24 lowercase hex characters, which matches the 24-byte limit used when
        /// persisting SettingsHash. It returns an empty string when no settings are loaded or on
        /// any error.
        /// </summary>
        private string ComputeSettingsHash()
        {
            try
            {
                var s = QuarivioSettings.Current;
                if (s == null) return "";
                var sb = new StringBuilder();
                foreach (var name in EligibleManagedFields)
                {
                    sb.Append(name).Append('=').Append(GetSettingValue(name)).Append('|');
                }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                    return BitConverter.ToString(bytes, 0, 12).Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads a public property of the current settings by exact name through reflection. An
        /// unknown name, missing settings, a null value or any exception gives an empty string.
        /// Values are formatted with ToString, so booleans appear as "True" or "False".
        /// </summary>
        public static string GetSettingValue(string fieldName)
        {
            try
            {
                var s = QuarivioSettings.Current;
                if (s == null) return "";
                var prop = typeof(QuarivioSettings).GetProperty(fieldName);
                if (prop == null) return "";
                var v = prop.GetValue(s);
                return v?.ToString() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Fetches detections after the acknowledged cursor, adds a gap row when source history was
        /// trimmed past the cursor, and computes the new cursor end to report. All outputs are
        /// reset and false is returned on failure or on a consent change during the fetch. The
        /// stored cursor itself moves only after the server acknowledges, in
        /// AdvanceDetectionCursorAfterAck.
        /// </summary>
        private bool TryCaptureNewDetections(out List<DetectionRow> rows, out List<TelemetryGapRow> gaps,
            out string cursorGeneration, out long cursorEndSequence, out DateTime detectionWatermarkEndUtc)
        {
            rows = new List<DetectionRow>();
            gaps = new List<TelemetryGapRow>();
            cursorGeneration = string.Empty;
            cursorEndSequence = 0;
            detectionWatermarkEndUtc = DateTime.MinValue;
            if (!SynchronizeTelemetryConsent()) return false;
            try
            {
                var engine = QuarivioEngine.ThreatActions;
                // With no threat engine, an empty batch is reported that repeats the current
                // cursor unchanged, so acknowledging it moves nothing.
                if (engine == null)
                {
                    lock (_consentLock)
                    {
                        cursorGeneration = _lastPushedDetectionGeneration;
                        cursorEndSequence = _lastPushedDetectionSequence;
                        detectionWatermarkEndUtc = _lastPushedDetectionUtc;
                    }
                    return true;
                }
                string since;
                long sinceSequence;
                DateTime lastPushed;
                long consentEpoch;
                // Cursor and epoch are copied under the lock and the engine is queried outside it.
                // Returning false when telemetry is off keeps a disabled state from producing
                // rows.
                lock (_consentLock)
                {
                    if (!_telemetryWasEnabled) return false;
                    since = _lastPushedDetectionGeneration;
                    sinceSequence = _lastPushedDetectionSequence;
                    lastPushed = _lastPushedDetectionUtc;
                    consentEpoch = _telemetryConsentEpoch;
                }

                // The query asks for up to 128 items after the cursor's generation and sequence.
                ThreatTelemetryPage page = engine.SnapshotTelemetryHistoryAfter(since, sinceSequence,
                    MaximumDetectionsPerSnapshot);
                IEnumerable<ThreatResponse> projected = page.Items;
                // A gap means items after the cursor were lost before they could be read. Example:
                // cursor sequence 10 in the same generation with the first available sequence 15
                // reports a missing range of 11 to 14, count 4.
                if (page.HasGap)
                {
                    if (!TryGetTelemetryGapRange(page, since, sinceSequence,
                            out long gapFrom, out long gapTo))
                    {
                        RecordTelemetrySyncStatus("detection_history_gap_invalid", false);
                        return false;
                    }
                    var gap = new TelemetryGapRow
                    {
                        at = UnixNow(),
                        source_generation = page.Generation,
                        missing_from_sequence = gapFrom,
                        missing_to_sequence = gapTo,
                        missing_count = gapTo - gapFrom + 1L,
                        reason = "source_history_retention_overflow"
                    };
                    gaps.Add(gap);
                    // One slot goes to the gap row, so at most 127 detections accompany it.
                    projected = page.Items.Take(MaximumDetectionsPerSnapshot - 1);
                }
                if (!TryProjectDetectionRows(projected, MaximumDetectionsPerSnapshot,
                        ProjectDetectionRow, out rows,
                        out cursorEndSequence, out detectionWatermarkEndUtc))
                {
                    RecordTelemetrySyncStatus("detection_capture_failed", false);
                    return false;
                }
                cursorGeneration = page.Generation;
                // An empty page keeps the old sequence only when the generation is unchanged. A
                // new source generation restarts the cursor at 0, and the watermark stays at the
                // previous value.
                if (page.Items.Count == 0)
                {
                    cursorEndSequence = string.Equals(since, page.Generation, StringComparison.Ordinal)
                        ? sinceSequence : 0;
                    detectionWatermarkEndUtc = lastPushed;
                }
                // A gap with no rows still advances the cursor to just before the first available
                // item, so the same gap is not reported again. Otherwise an unset watermark falls
                // back to the previous one.
                if (page.HasGap && rows.Count == 0) cursorEndSequence = page.FirstAvailableSequence - 1L;
                else if (detectionWatermarkEndUtc == DateTime.MinValue) detectionWatermarkEndUtc = lastPushed;
                // Consent may have changed while the engine was queried. An epoch mismatch
                // discards the capture so rows from before a revocation are never attached.
                lock (_consentLock)
                {
                    if (!_telemetryWasEnabled || consentEpoch != _telemetryConsentEpoch)
                    {
                        rows.Clear();
                        gaps.Clear();
                        cursorGeneration = string.Empty;
                        cursorEndSequence = 0;
                        detectionWatermarkEndUtc = DateTime.MinValue;
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                rows.Clear();
                gaps.Clear();
                cursorGeneration = string.Empty;
                cursorEndSequence = 0;
                detectionWatermarkEndUtc = DateTime.MinValue;
                RecordTelemetrySyncStatus("detection_capture_failed", false);
                return false;
            }
        }

        /// <summary>
        /// Computes the inclusive missing sequence range for a page flagged with a gap. In the same
        /// generation it starts after the cursor. In a new generation it starts at 1, so a cursor
        /// of 10 in an old generation with the first available item 5 gives 1 to 4. It fails on an
        /// empty range, a negative cursor, or a cursor at long.MaxValue that could not be
        /// incremented.
        /// </summary>
        internal static bool TryGetTelemetryGapRange(ThreatTelemetryPage page, string cursorGeneration,
            long cursorSequence, out long missingFrom, out long missingTo)
        {
            missingFrom = 0;
            missingTo = 0;
            if (page == null || !page.HasGap || cursorSequence < 0 || string.IsNullOrEmpty(page.Generation)) return false;
            bool sameGeneration = string.Equals(cursorGeneration, page.Generation, StringComparison.Ordinal);
            if (sameGeneration && cursorSequence == long.MaxValue) return false;
            missingFrom = sameGeneration ? cursorSequence + 1L : 1L;
            missingTo = page.FirstAvailableSequence - 1L;
            return missingFrom > 0 && missingTo >= missingFrom;
        }

        /// <summary>
        /// Projects up to maximumItems history entries into rows. The cursor end is the sequence of
        /// the last entry taken, and the watermark is the latest UTC timestamp seen. A null entry
        /// or a non-positive sequence aborts the whole batch with reset outputs.
        /// </summary>
        internal static bool TryProjectDetectionRows(IEnumerable<ThreatResponse> history,
            int maximumItems, Func<ThreatResponse, int, DetectionRow> projector,
            out List<DetectionRow> rows, out long cursorEndSequence, out DateTime watermarkEndUtc)
        {
            rows = new List<DetectionRow>();
            cursorEndSequence = 0;
            watermarkEndUtc = DateTime.MinValue;
            if (history == null || projector == null || maximumItems <= 0) return false;
            try
            {
                int index = 0;
                foreach (var response in history.Take(maximumItems))
                {
                    // Throwing routes an invalid entry into the catch below, so a partial batch is
                    // never returned.
                    if (response == null || response.TelemetrySequence <= 0) throw new InvalidDataException("Detection history contains an invalid source sequence.");
                    cursorEndSequence = response.TelemetrySequence;
                    var timestamp = response.Timestamp.ToUniversalTime();
                    if (timestamp > watermarkEndUtc) watermarkEndUtc = timestamp;
                    // Entries whose projection is null, such as responses without a threat, still
                    // advance the cursor and watermark but add no row.
                    var row = projector(response, index++);
                    if (row != null) rows.Add(row);
                }
                return true;
            }
            catch
            {
                rows.Clear();
                cursorEndSequence = 0;
                watermarkEndUtc = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Copies one response into a wire row. The time becomes Unix seconds, and each text field
        /// is trimmed to a UTF-8 byte budget that matches the limits used when the row is
        /// persisted.
        /// </summary>
        private static DetectionRow ProjectDetectionRow(ThreatResponse r, int index)
        {
            var t = r?.Threat;
            if (t == null) return null;
            var timestamp = r.Timestamp.ToUniversalTime();
            return new DetectionRow
            {
                source_sequence = r.TelemetrySequence,
                at = (long)(timestamp - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
                threat_name = BoundUtf8(t.ThreatName, 1024),
                path = BoundUtf8(t.FilePath, 4096),
                hash = BoundUtf8(t.Hash, 256),
                verdict = BoundUtf8(t.Verdict.ToString(), 64),
                action = BoundUtf8(r.ActionTaken.ToString(), 64),
                mitre = BoundUtf8(t.MitreTechniqueId, 64)
            };
        }

        /// <summary>
        /// Posts a snapshot up to three times. It returns true when the snapshot should leave the
        /// queue, which covers acknowledgement, a null snapshot, consent revocation and a stale
        /// epoch. It returns false to keep it queued after a server rejection, an unreachable
        /// server or a missing license or device binding. Cancellation of the caller's own token is
        /// rethrown.
        /// </summary>
        internal async Task<bool> PushSnapshotAsync(StatePushSnapshot snap, CancellationToken ct)
        {
            if (snap == null) return true;
            if (string.IsNullOrEmpty(snap.LicenseKey) || string.IsNullOrEmpty(snap.DeviceId))
            {
                RecordTelemetrySyncStatus("exact_binding_unavailable", false);
                return false;
            }
            // The linked token is cancelled both by the caller and by a telemetry consent change.
            // A snapshot from a stale epoch yields no token and is dropped as handled.
            if (!TryCreateTelemetryOperationToken(snap.TelemetryConsentEpoch, ct,
                    out var operationCts)) return true;
            using (operationCts)
            {
            var client = new LicenseClient();
            for (int attempt = 0; attempt < MaximumSyncAttempts; attempt++)
            {
                string resp;
                try { resp = await client.PostSealedJsonAsync("/v1/fleet/state/push", SerializeStatePush(snap),
                    operationCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    // Only caller cancellation propagates. A cancellation that came from the
                    // consent token means the snapshot belongs to a revoked choice.
                    if (ct.IsCancellationRequested) throw;
                    return true; // Consent revocation discards without marking local delivery complete.
                }
                // Consent may have flipped while the request was in flight. A reply for an old
                // epoch is ignored and the snapshot is dropped without advancing the cursor.
                if (!IsCurrentTelemetryEpoch(snap.TelemetryConsentEpoch)) return true;
                if (TryAcknowledgeStatePush(resp, snap, out bool duplicate, out string rejection))
                {
                    RecordTelemetrySyncStatus(duplicate ? "duplicate_acknowledged" : "synchronized", true);
                    return true;
                }
                // A non-empty reply that fails validation is a definite rejection and is not
                // retried. Only an empty reply, treated as unreachable, is retried.
                if (!string.IsNullOrEmpty(resp))
                {
                    RecordTelemetrySyncStatus(rejection ?? "server_rejected", false);
                    return false;
                }
                // The delay runs after attempts 0 and 1 only: 250 ms then 1000 ms, about 1.25
                // seconds of waiting across the three attempts.
                if (attempt + 1 < MaximumSyncAttempts)
                    await Task.Delay(ComputeRetryDelay(attempt), operationCts.Token).ConfigureAwait(false);
            }
            RecordTelemetrySyncStatus("server_unreachable", false);
            return false;
            }
        }

        /// <summary>
        /// Accepts a reply only if "ok" is true and the generation, snapshot ID and sequence echo
        /// the snapshot. The accepted detection and gap counts must also equal the snapshot's
        /// counts, or 0 when the server marks it a duplicate. A missing count reads as -1 and
        /// therefore never matches.
        /// </summary>
        internal static bool TryValidateStatePushAck(string json, StatePushSnapshot expected,
            out bool duplicate, out string rejection)
        {
            duplicate = false;
            rejection = null;
            if (expected == null || string.IsNullOrEmpty(json)) return false;
            // A rejected reply carries the server's reason if present, and the default status
            // otherwise.
            if (!LicenseClient.ReadBoolPublic(json, "ok"))
            {
                rejection = LicenseClient.ReadStringPublic(json, "reason") ?? "server_rejected";
                return false;
            }
            if (!string.Equals(LicenseClient.ReadStringPublic(json, "sync_generation"), expected.SyncGeneration, StringComparison.Ordinal) ||
                !string.Equals(LicenseClient.ReadStringPublic(json, "snapshot_id"), expected.SnapshotId, StringComparison.Ordinal) ||
                LicenseClient.ReadLongPublic(json, "sequence") != expected.Sequence)
            {
                rejection = "acknowledgement_mismatch";
                return false;
            }
            duplicate = LicenseClient.ReadBoolPublic(json, "duplicate");
            long acceptedDetections = LicenseClient.ReadLongPublic(json, "detections_accepted") ?? -1;
            long expectedDetections = duplicate ? 0L : (expected.NewDetections?.Count ?? 0);
            if (acceptedDetections != expectedDetections)
            {
                rejection = "acknowledgement_count_mismatch";
                return false;
            }
            long acceptedGaps = LicenseClient.ReadLongPublic(json, "gaps_accepted") ?? -1;
            long expectedGaps = duplicate ? 0L : (expected.CoverageGaps?.Count ?? 0);
            if (acceptedGaps != expectedGaps)
            {
                rejection = "acknowledgement_gap_count_mismatch";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validation must pass before the cursor moves, so detections are marked sent only after
        /// an exact acknowledgement.
        /// </summary>
        internal bool TryAcknowledgeStatePush(string json, StatePushSnapshot snapshot, out bool duplicate,
            out string rejection)
        {
            if (!TryValidateStatePushAck(json, snapshot, out duplicate, out rejection)) return false;
            AdvanceDetectionCursorAfterAck(snapshot);
            return true;
        }

        /// <summary>
        /// Moves the stored cursor to the snapshot's end. A different generation always replaces
        /// it, and the same generation replaces it only if the sequence does not go backwards. The
        /// watermark only moves forward. It does nothing if consent was revoked or the epoch
        /// changed since the snapshot was built.
        /// </summary>
        private void AdvanceDetectionCursorAfterAck(StatePushSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrEmpty(snapshot.DetectionCursorGeneration) ||
                snapshot.DetectionCursorEndSequence < 0) return;
            lock (_consentLock)
            {
                if (!_telemetryWasEnabled || snapshot.TelemetryConsentEpoch != _telemetryConsentEpoch) return;
                if (!string.Equals(snapshot.DetectionCursorGeneration, _lastPushedDetectionGeneration, StringComparison.Ordinal) ||
                    snapshot.DetectionCursorEndSequence >= _lastPushedDetectionSequence)
                {
                    _lastPushedDetectionGeneration = snapshot.DetectionCursorGeneration;
                    _lastPushedDetectionSequence = snapshot.DetectionCursorEndSequence;
                    if (snapshot.DetectionWatermarkEndUtc > _lastPushedDetectionUtc)
                        _lastPushedDetectionUtc = snapshot.DetectionWatermarkEndUtc;
                }
            }
        }

        /// <summary>
        /// Attempt 0 gets 250 ms and any later attempt gets 1000 ms.
        /// </summary>
        private static TimeSpan ComputeRetryDelay(int attempt)
        {
            return TimeSpan.FromMilliseconds(attempt <= 0 ? 250 : 1000);
        }

        /// <summary>
        /// A blank status is stored as "unknown". The success time changes only for synchronized
        /// results, so it keeps showing the last good sync after a failure.
        /// </summary>
        private void RecordTelemetrySyncStatus(string status, bool synchronized)
        {
            lock (_consentLock)
            {
                _lastTelemetrySyncStatus = string.IsNullOrWhiteSpace(status) ? "unknown" : status;
                if (synchronized) _lastTelemetrySyncUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Requests the managed policy newer than the version already applied and applies it.
        /// Consent is checked before building the request and again after the response, because the
        /// await can span a consent change. Any error is logged and swallowed.
        /// </summary>
        private async Task PullAndApplyPolicyAsync(CancellationToken ct)
        {
            try
            {
                if (!SynchronizeCloudPolicyConsent()) return;
                var key = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(deviceId)) return;
                // A forced refresh sends version 0, so after re-accepting policy the server is
                // asked for the full current policy even if the stored version is up to date.
                long clientVersion = _forcePolicyRefresh
                    ? 0L
                    : (QuarivioSettings.Current?.LastPolicyVersion ?? 0);
                // Each request carries a fresh random nonce and the current Unix time.
                var nonce = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"v\":1,");
                sb.Append("\"key\":").Append(LicenseClient.JsonStringPublic(key)).Append(',');
                sb.Append("\"device\":").Append(LicenseClient.JsonStringPublic(deviceId)).Append(',');
                sb.Append("\"token\":").Append(LicenseClient.JsonStringPublic(LicenseClient.RequireCurrentDeviceToken())).Append(',');
                sb.Append("\"client_version\":").Append(clientVersion).Append(',');
                sb.Append("\"nonce\":").Append(LicenseClient.JsonStringPublic(nonce)).Append(',');
                sb.Append("\"ts\":").Append(UnixNow());
                sb.Append('}');
                var client = new LicenseClient();
                var resp = await client.PostSealedJsonAsync("/v1/fleet/state/pull", sb.ToString(), ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(resp)) return;
                if (!LicenseClient.ReadBoolPublic(resp, "ok")) return;
                if (!LicenseClient.ReadBoolPublic(resp, "has_policy")) return;
                // The server may answer that no policy exists or that the client is up to date,
                // and either case leaves settings untouched.
                if (LicenseClient.ReadBoolPublic(resp, "up_to_date")) return;
                long serverVersion = LicenseClient.ReadLongPublic(resp, "version") ?? 0;
                var fields = LicenseClient.ReadStringArrayPublic(resp, "managed_fields");
                var msettings = LicenseClient.ReadStringDictionaryPublic(resp, "managed_settings");
                // Only a strictly newer version is applied. Example: client version 5 ignores
                // server version 5 and applies 6. With a forced refresh the client version is 0,
                // so any positive version applies.
                if (serverVersion <= clientVersion) return;
                if (!SynchronizeCloudPolicyConsent()) return;
                // The force flag and the apply time change only when Apply reports success, so a
                // failed apply is retried on the next tick.
                if (ManagedPolicyApplier.Apply(msettings, fields, serverVersion))
                {
                    _forcePolicyRefresh = false;
                    Interlocked.Exchange(ref _lastPolicyApplyTicks, DateTime.UtcNow.Ticks);
                }
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("FleetState", "pull error: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// A null settings object counts as not allowed, and only an explicit true enables
        /// telemetry or cloud policy.
        /// </summary>
        internal static bool IsFleetTelemetryAllowed(QuarivioSettings settings)
            => settings?.FleetTelemetryEnabled == true;

        internal static bool IsCloudPolicyAllowed(QuarivioSettings settings)
            => settings?.AcceptCloudManagedPolicy == true;

        /// <summary>
        /// Lets callers apply a settings change immediately instead of waiting for the next tick.
        /// Both consent handlers run, including token cancellation, queue purge and lock clearing
        /// as needed.
        /// </summary>
        public void RefreshConsentState()
        {
            SynchronizeTelemetryConsent();
            SynchronizeCloudPolicyConsent();
        }

        /// <summary>
        /// Reads the setting outside the lock and applies the transition under it.
        /// </summary>
        private bool SynchronizeTelemetryConsent()
        {
            bool enabled = IsFleetTelemetryAllowed(QuarivioSettings.Current);
            lock (_consentLock) return SynchronizeTelemetryConsentLocked(enabled);
        }
        /// <summary>
        /// On the first call or any change it cancels and replaces the consent token, bumps the
        /// epoch, empties the queue and jumps the detection cursor to the engine's latest item.
        /// Detections from before the change are therefore never sent. While disabled, each call
        /// repeats the purge and cursor jump, so the cursor keeps tracking the engine.
        /// </summary>
        private bool SynchronizeTelemetryConsentLocked(bool enabled)
        {
            if (!_telemetryConsentInitialized || enabled != _telemetryWasEnabled)
            {
                if (_telemetryConsentCts != null)
                {
                    try { _telemetryConsentCts.Cancel(); } catch { }
                    try { _telemetryConsentCts.Dispose(); } catch { }
                }
                // A token source exists only while enabled. TryCreateTelemetryOperationToken
                // refuses to link when it is null.
                _telemetryConsentCts = enabled ? new CancellationTokenSource() : null;
                _telemetryConsentEpoch++; PurgeTelemetryBuffersLocked(); AdvanceDetectionCursorToCurrentLocked();
                _telemetryWasEnabled = enabled; _telemetryConsentInitialized = true;
            }
            else if (!enabled) { PurgeTelemetryBuffersLocked(); AdvanceDetectionCursorToCurrentLocked(); }
            return enabled;
        }

        /// <summary>
        /// Sets the cursor to the engine's current generation and latest visible sequence and the
        /// watermark to now. With no engine, the generation is empty and the sequence 0.
        /// </summary>
        private void AdvanceDetectionCursorToCurrentLocked()
        {
            var engine = QuarivioEngine.ThreatActions;
            _lastPushedDetectionGeneration = engine?.TelemetryGeneration ?? string.Empty;
            _lastPushedDetectionSequence = engine?.LatestVisibleTelemetrySequence ?? 0;
            _lastPushedDetectionUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the current epoch only when telemetry is enabled, after applying any pending
        /// consent transition.
        /// </summary>
        private bool TryGetTelemetryEpoch(out long epoch)
        {
            lock (_consentLock)
            {
                if (!SynchronizeTelemetryConsentLocked(IsFleetTelemetryAllowed(QuarivioSettings.Current)))
                {
                    epoch = 0;
                    return false;
                }
                epoch = _telemetryConsentEpoch;
                return true;
            }
        }

        /// <summary>
        /// True only while telemetry is enabled and the given epoch is positive and equal to the
        /// current one. An epoch of 0, the default for an untagged snapshot, never counts as
        /// current.
        /// </summary>
        internal bool IsCurrentTelemetryEpoch(long epoch)
        {
            lock (_consentLock)
                return SynchronizeTelemetryConsentLocked(IsFleetTelemetryAllowed(QuarivioSettings.Current)) &&
                    epoch > 0 && epoch == _telemetryConsentEpoch;
        }
        /// <summary>
        /// Links the caller's token with the consent token so that either cancels the push. It
        /// returns false with a null source when consent is off, the epoch is stale, or no consent
        /// token exists. The caller owns and disposes the returned source.
        /// </summary>
        internal bool TryCreateTelemetryOperationToken(long epoch, CancellationToken callerToken,
            out CancellationTokenSource operationCts)
        {
            lock (_consentLock)
            {
                operationCts = null;
                if (!SynchronizeTelemetryConsentLocked(IsFleetTelemetryAllowed(QuarivioSettings.Current)) ||
                    epoch <= 0 || epoch != _telemetryConsentEpoch || _telemetryConsentCts == null) return false;
                operationCts = CancellationTokenSource.CreateLinkedTokenSource(callerToken,
                    _telemetryConsentCts.Token);
                return true;
            }
        }

        /// <summary>
        /// Tracks cloud-policy consent transitions. A revocation, including a first observation of
        /// "not allowed", clears managed-field locks and forces a full refresh later. Re-acceptance
        /// after a recorded refusal also forces a refresh. The lock clearing runs outside
        /// _consentLock because it commits settings.
        /// </summary>
        private bool SynchronizeCloudPolicyConsent()
        {
            bool allowed = IsCloudPolicyAllowed(QuarivioSettings.Current);
            bool clearFreshLocks = false;
            lock (_consentLock)
            {
                if (!_cloudPolicyConsentInitialized || allowed != _cloudPolicyWasEnabled)
                {
                    if (!allowed) { clearFreshLocks = true; _forcePolicyRefresh = true; }
                    else if (_cloudPolicyConsentInitialized && !_cloudPolicyWasEnabled)
                        _forcePolicyRefresh = true;
                    _cloudPolicyWasEnabled = allowed;
                    _cloudPolicyConsentInitialized = true;
                }
            }
            if (clearFreshLocks) ClearManagedFieldLocks();
            return allowed;
        }
        private void PurgeTelemetryBuffersLocked() { while (_offlineQueue.TryDequeue(out _)) { } }
        /// <summary>
        /// Removes all managed-field locks so the user can edit those settings again. The update
        /// re-checks consent inside the commit and leaves the locks alone if policy was re-accepted
        /// meanwhile. A failed commit is logged, and any exception is swallowed.
        /// </summary>
        private static void ClearManagedFieldLocks()
        {
            try
            {
                var settings = QuarivioSettings.Current;
                if (settings?.ManagedFieldsSet == null || settings.ManagedFieldsSet.Count == 0) return;
                if (!QuarivioSettings.TryUpdateAndCommit(settingsToUpdate =>
                {
                    if (settingsToUpdate.AcceptCloudManagedPolicy) return;
                    settingsToUpdate.ManagedFieldsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }, out string error))
                {
                    try { EventLogger.Instance.Warning("FleetState", error ?? "failed to clear managed field locks"); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Diagnostic views of the sync state. The locked getters read consistent values under
        /// _consentLock.
        /// </summary>
        internal int PendingOfflineTelemetryCount => _offlineQueue.Count;
        internal long TelemetryConsentEpoch { get { lock (_consentLock) return _telemetryConsentEpoch; } }
        internal DateTime TelemetryDetectionWatermarkUtc { get { lock (_consentLock) return _lastPushedDetectionUtc; } }
        internal string TelemetryDetectionCursorGeneration { get { lock (_consentLock) return _lastPushedDetectionGeneration; } }
        internal long TelemetryDetectionCursorSequence { get { lock (_consentLock) return _lastPushedDetectionSequence; } }
        /// <summary>
        /// Reports the last committed sequence from the Interlocked-maintained counter.
        /// </summary>
        internal long CommittedSyncSequence => Interlocked.Read(ref _nextSyncSequence);
        public string LastTelemetrySyncStatus { get { lock (_consentLock) return _lastTelemetrySyncStatus; } }
        public DateTime? LastTelemetrySyncUtc { get { lock (_consentLock) return _lastTelemetrySyncUtc; } }
        public string TelemetryDurabilityStatus => "snapshot_queue_crash_safe_source_memory_only";

        /// <summary>
        /// Sends a policy bundle to the fleet service for distribution. It requires a fresh
        /// management lease, and the lease's username replaces the caller-supplied actingUsername.
        /// The bundle must pass validation at version 1, and the canonical field list is what gets
        /// sent. It returns true only if the service replies with "ok" true, and false on any
        /// error.
        /// </summary>
        public async Task<bool> PushPolicyAsync(
            Dictionary<string,string> managedSettings,
            List<string> managedFields,
            string actingUsername,
            CancellationToken ct = default)
        {
            try
            {
                if (!FleetManagementAuthorization.Current.TryGetFreshLease(
                        out FleetManagementLeaseActor lease,
                        out string leaseError))
                {
                    try
                    {
                        EventLogger.Instance.Warning("FleetState",
                            leaseError ?? "policy push authorization failed");
                    }
                    catch { }
                    return false;
                }
                actingUsername = lease.Username;
                // Validation also produces the canonical field list. The settings dictionary
                // itself is serialized below as passed in, with null values sent as empty strings.
                if (!ManagedPolicyApplier.TryValidateBundle(
                        managedSettings,
                        managedFields,
                        1,
                        out var managedValues,
                        out var canonicalFields,
                        out var bundleError))
                {
                    try
                    {
                        EventLogger.Instance.Warning("FleetState",
                            "policy push rejected: " + bundleError);
                    }
                    catch { }
                    return false;
                }
                managedFields = canonicalFields;
                var key = QuarivioSettings.Current?.LicenseKey ?? "";
                var deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? "";
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(deviceId)) return false;
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"v\":1,");
                sb.Append("\"key\":").Append(LicenseClient.JsonStringPublic(key)).Append(',');
                sb.Append("\"device\":").Append(LicenseClient.JsonStringPublic(deviceId)).Append(',');
                sb.Append("\"token\":").Append(LicenseClient.JsonStringPublic(LicenseClient.RequireCurrentDeviceToken())).Append(',');
                sb.Append("\"acting_username\":").Append(LicenseClient.JsonStringPublic(actingUsername ?? "")).Append(',');
                sb.Append("\"managed_settings\":{");
                bool first = true;
                // Keys and values go out in the dictionary's enumeration order, as JSON strings.
                if (managedSettings != null)
                {
                    foreach (var kv in managedSettings)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(LicenseClient.JsonStringPublic(kv.Key)).Append(':')
                          .Append(LicenseClient.JsonStringPublic(kv.Value ?? ""));
                    }
                }
                sb.Append("},");
                sb.Append("\"managed_fields\":[");
                if (managedFields != null)
                {
                    for (int i = 0; i < managedFields.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(LicenseClient.JsonStringPublic(managedFields[i]));
                    }
                }
                sb.Append("],");
                sb.Append("\"nonce\":").Append(LicenseClient.JsonStringPublic(
                    Convert.ToBase64String(Guid.NewGuid().ToByteArray()))).Append(',');
                sb.Append("\"ts\":").Append(UnixNow());
                sb.Append('}');
                var client = new LicenseClient();
                var resp = await client.PostSealedJsonAsync("/v1/fleet/policy/push", sb.ToString(), ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(resp)) return false;
                return LicenseClient.ReadBoolPublic(resp, "ok");
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("FleetState", "policy push error: " + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Loads or creates the protected sync file once per instance. A missing binding (empty
        /// digest) returns without setting either flag, so the next call retries. A binding
        /// mismatch starts a fresh generation. Any read, decrypt or parse failure, or a failed
        /// first commit, marks the state faulted and sets a recovery status.
        /// </summary>
        private void EnsurePersistentSyncStateLoaded()
        {
            // The unlocked check is a fast path. The same check is repeated under the lock because
            // two callers can pass it together.
            if (_persistentSyncStateLoaded || _persistentSyncStateFaulted) return;
            string bindingDigest = ComputeCurrentSyncBindingDigest();
            if (string.IsNullOrEmpty(bindingDigest)) return;
            lock (_consentLock)
            {
                if (_persistentSyncStateLoaded || _persistentSyncStateFaulted) return;
                string productRoot = SyncStateProductRootOverride ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quarivio");
                string secureDirectory = Path.Combine(productRoot, "SecureState");
                string path = Path.Combine(secureDirectory, "fleet.sync.v2.dpapi");
                // A product-root override also relaxes the inherited-attribute requirement for
                // both preparing and reading the file.
                bool permitMissingProductInheritedAttribute = !string.IsNullOrEmpty(SyncStateProductRootOverride);
                bool rolledOver = false;
                try
                {
                    // The result is treated as whether a state file already exists. The binding
                    // digest is recorded before reading, so a later persist writes the current
                    // identity.
                    bool existingState = ProtectedMachineStateStorage.Prepare(productRoot, secureDirectory,
                        path, permitMissingProductInheritedAttribute);
                    _persistentBindingDigest = bindingDigest;
                    if (existingState)
                    {
                        byte[] envelopeBytes = null;
                        byte[] payloadBytes = null;
                        byte[] plaintext = null;
                        try
                        {
                            envelopeBytes = ProtectedMachineStateStorage.ReadExactTrusted(
                                path, MaximumSyncStateBytes, permitMissingProductInheritedAttribute);
                            payloadBytes = ExtractSyncStateEnvelope(envelopeBytes);
                            // Decryption uses machine scope with the fixed entropy, so a file
                            // copied to another machine or written with other entropy fails and
                            // faults loading.
                            plaintext = System.Security.Cryptography.ProtectedData.Unprotect(payloadBytes,
                                SyncStateEntropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                            PersistentSyncParseStatus parsed = ParsePersistentSyncState(plaintext, bindingDigest,
                                out string generation, out long nextSequence, out DateTime watermark,
                                out string detectionGeneration, out long detectionSequence, out StatePushSnapshot pending);
                            if (parsed == PersistentSyncParseStatus.Invalid)
                                throw new InvalidDataException("Protected fleet-sync state is invalid.");
                            // Anything queued before loading is dropped. The file's pending
                            // snapshot, or none, becomes the sole queue content.
                            while (_offlineQueue.TryDequeue(out _)) { }
                            // A valid file bound to another identity is not an error. Sequences
                            // restart under a new generation, and the reset state is committed
                            // right away below.
                            if (parsed == PersistentSyncParseStatus.BindingMismatch)
                            {
                                ResetForAuthoritativeBindingRollover(bindingDigest);
                                rolledOver = true;
                            }
                            else
                            {
                                _syncGeneration = generation;
                                Interlocked.Exchange(ref _nextSyncSequence, nextSequence);
                                _lastPushedDetectionUtc = watermark;
                                _lastPushedDetectionGeneration = detectionGeneration;
                                _lastPushedDetectionSequence = detectionSequence;
                                // The restored snapshot has no stored epoch, so it is tagged with
                                // the current one. Otherwise DrainOfflineQueueAsync would discard
                                // it as stale instead of replaying it.
                                if (pending != null) { pending.TelemetryConsentEpoch = _telemetryConsentEpoch; _offlineQueue.Enqueue(pending); }
                            }
                        }
                        finally
                        {
                            // The decrypted and intermediate buffers are wiped whether parsing
                            // succeeded or threw.
                            ProtectedMachineStateStorage.Clear(plaintext);
                            ProtectedMachineStateStorage.Clear(payloadBytes);
                            ProtectedMachineStateStorage.Clear(envelopeBytes);
                        }
                    }
                    else
                    {
                        // First run: new generation, committed sequence 0, and a cursor at the
                        // engine's latest item, so history that existed before the first run is
                        // not sent.
                        _syncGeneration = Guid.NewGuid().ToString("N");
                        Interlocked.Exchange(ref _nextSyncSequence, 0L);
                        AdvanceDetectionCursorToCurrentLocked();
                        while (_offlineQueue.TryDequeue(out _)) { }
                    }
                    _persistentSyncStateLoaded = true;
                    // New and rolled-over state must reach disk before use. PersistSyncStateLocked
                    // needs _persistentSyncStateLoaded set first, which is why the flag is set on
                    // the line above.
                    if ((!existingState || rolledOver) && !PersistSyncStateLocked())
                        throw new IOException("Initial fleet-sync state could not be committed.");
                }
                catch (Exception ex)
                {
                    _persistentSyncStateFaulted = true;
                    _lastTelemetrySyncStatus = "protected_state_recovery_required";
                    try { EventLogger.Instance.Warning("FleetState", "protected sync state unavailable: " + ex.GetType().Name); } catch { }
                }
            }
        }

        /// <summary>
        /// Discards the old stream: new binding, new generation, committed sequence 0, empty queue,
        /// and cursor at the engine's latest item. The caller persists the result.
        /// </summary>
        internal void ResetForAuthoritativeBindingRollover(string newBindingDigest)
        {
            lock (_consentLock)
            {
                _persistentBindingDigest = newBindingDigest ?? string.Empty;
                _syncGeneration = Guid.NewGuid().ToString("N");
                Interlocked.Exchange(ref _nextSyncSequence, 0L);
                while (_offlineQueue.TryDequeue(out _)) { }
                AdvanceDetectionCursorToCurrentLocked();
                _lastTelemetrySyncStatus = "exact_binding_rolled_over";
            }
        }

        /// <summary>
        /// Writes the binding, generation, committed sequence, detection cursor and the queue head,
        /// if any, as a DPAPI-protected envelope replaced atomically. Before loading, or without a
        /// binding, it writes nothing and returns true unless faulted. Any failure marks the state
        /// faulted, so later calls return false and EnqueueOffline refuses new snapshots. Callers
        /// must hold _consentLock.
        /// </summary>
        private bool PersistSyncStateLocked()
        {
            if (!_persistentSyncStateLoaded || _persistentSyncStateFaulted || string.IsNullOrEmpty(_persistentBindingDigest))
                return !_persistentSyncStateFaulted;
            string productRoot = SyncStateProductRootOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quarivio");
            string secureDirectory = Path.Combine(productRoot, "SecureState");
            string path = Path.Combine(secureDirectory, "fleet.sync.v2.dpapi");
            bool permitMissingProductInheritedAttribute = !string.IsNullOrEmpty(SyncStateProductRootOverride);
            byte[] plaintext = null;
            byte[] protectedPayload = null;
            byte[] envelope = null;
            try
            {
                // Only the head is persisted, which is enough because the queue holds at most one
                // snapshot.
                _offlineQueue.TryPeek(out var peeked);
                plaintext = BuildPersistentSyncState(_persistentBindingDigest, _syncGeneration,
                    Interlocked.Read(ref _nextSyncSequence), _lastPushedDetectionUtc,
                    _lastPushedDetectionGeneration, _lastPushedDetectionSequence, peeked);
                protectedPayload = System.Security.Cryptography.ProtectedData.Protect(plaintext,
                    SyncStateEntropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                envelope = BuildSyncStateEnvelope(protectedPayload);
                ProtectedMachineStateStorage.WriteAtomic(path, envelope, MaximumSyncStateBytes,
                    true, permitMissingProductInheritedAttribute);
                return true;
            }
            catch (Exception ex)
            {
                _persistentSyncStateFaulted = true;
                _lastTelemetrySyncStatus = "durable_queue_commit_failed";
                try { EventLogger.Instance.Warning("FleetState", "sync cursor commit failed: " + ex.GetType().Name); } catch { }
                return false;
            }
            finally
            {
                // Buffers are wiped in both the success and the failure path.
                ProtectedMachineStateStorage.Clear(envelope);
                ProtectedMachineStateStorage.Clear(protectedPayload);
                ProtectedMachineStateStorage.Clear(plaintext);
            }
        }

        /// <summary>
        /// Hashes the identity the sync state belongs to: the trimmed upper-cased license key,
        /// device ID, active fleet service URL, bound username and local hardware ID, each
        /// separated by a newline. The result is 64 lowercase hex characters. An empty component or
        /// any exception yields an empty string, which defers loading.
        /// </summary>
        private string ComputeCurrentSyncBindingDigest()
        {
            try
            {
                var settings = QuarivioSettings.Current;
                string licenseKey = (settings?.LicenseKey ?? string.Empty).Trim().ToUpperInvariant();
                string deviceId = QuarivioEngine.FleetIdentity?.DeviceId ?? string.Empty;
                string endpoint = LicenseConfig.GetActiveFleetServiceUrl() ?? string.Empty;
                string username = settings?.LastServerBoundUsername ?? settings?.LastUsername ?? string.Empty;
                // Falls back to a new authenticator when the engine has none, so only the hardware
                // identity lookup, not the engine's lifetime, decides whether a digest exists.
                string device = (QuarivioEngine.AdminAuth ?? new AdminAuthenticator())
                    .GetLocalHardwareIdentity()?.HardwareId ?? string.Empty;
                if (licenseKey.Length == 0 || deviceId.Length == 0 || endpoint.Length == 0 ||
                    username.Length == 0 || device.Length == 0) return string.Empty;
                return Sha256Hex("fleet-sync-binding-v2\n" + licenseKey + "\n" + deviceId + "\n" +
                    endpoint + "\n" + username + "\n" + device);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Hashes a length-prefixed binary encoding of every reported field, sequence and detection
        /// cursor with SHA-256, giving 64 lowercase hex characters. Event IDs, the consent epoch
        /// and the watermark are not included. The same content therefore gets the same ID, which
        /// is how the server's acknowledgement is matched.
        /// </summary>
        private static string ComputeSnapshotId(StatePushSnapshot snapshot)
        {
            byte[] buffer = null;
            try
            {
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true))
                {
                    // This leading value and the field order are part of the hashed bytes, so
                    // changing either changes every snapshot ID.
                    writer.Write(2);
                    WriteSnapshotDigestString(writer, snapshot.LicenseKey);
                    WriteSnapshotDigestString(writer, snapshot.DeviceId);
                    WriteSnapshotDigestString(writer, snapshot.Username);
                    WriteSnapshotDigestString(writer, snapshot.Machine);
                    WriteSnapshotDigestString(writer, snapshot.AppVersion);
                    writer.Write(snapshot.UptimeSeconds); writer.Write(snapshot.ThreatsBlockedToday);
                    writer.Write(snapshot.FilesScannedToday); writer.Write(snapshot.PendingReviewCount);
                    writer.Write(snapshot.QuarantinedCount); writer.Write(snapshot.LastDetectionUnix);
                    WriteSnapshotDigestString(writer, snapshot.SettingsHash);
                    // Engines are sorted ordinally, so dictionary enumeration order cannot change
                    // the ID.
                    var engines = (snapshot.EngineRunning ?? new Dictionary<string, bool>()).OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
                    writer.Write(engines.Count);
                    foreach (var pair in engines) { WriteSnapshotDigestString(writer, pair.Key); writer.Write(pair.Value); }
                    WriteSnapshotDigestString(writer, snapshot.SyncGeneration); writer.Write(snapshot.Sequence);
                    WriteSnapshotDigestString(writer, snapshot.DetectionCursorGeneration);
                    writer.Write(snapshot.DetectionCursorEndSequence);
                    var rows = snapshot.NewDetections ?? new List<DetectionRow>();
                    writer.Write(rows.Count);
                    foreach (var row in rows)
                    {
                        writer.Write(row.source_sequence); writer.Write(row.at); WriteSnapshotDigestString(writer, row.threat_name);
                        WriteSnapshotDigestString(writer, row.path); WriteSnapshotDigestString(writer, row.hash);
                        WriteSnapshotDigestString(writer, row.verdict); WriteSnapshotDigestString(writer, row.action);
                        WriteSnapshotDigestString(writer, row.mitre);
                    }
                    var gaps = snapshot.CoverageGaps ?? new List<TelemetryGapRow>();
                    writer.Write(gaps.Count);
                    foreach (var gap in gaps)
                    {
                        writer.Write(gap.at); WriteSnapshotDigestString(writer, gap.source_generation);
                        writer.Write(gap.missing_from_sequence); writer.Write(gap.missing_to_sequence);
                        writer.Write(gap.missing_count); WriteSnapshotDigestString(writer, gap.reason);
                    }
                    writer.Flush(); buffer = stream.ToArray();
                }
                return Sha256Hex(buffer);
            }
            finally { ProtectedMachineStateStorage.Clear(buffer); }
        }

        /// <summary>
        /// Event IDs combine the snapshot ID with the row's position, source sequence, time and
        /// hash. A replayed snapshot reproduces identical IDs, while rows in different snapshots
        /// differ.
        /// </summary>
        private static string ComputeTelemetryEventId(string snapshotId, int index, DetectionRow detection)
        {
            return Sha256Hex("fleet-event-v2\n" + snapshotId + "\n" + index.ToString() + "\n" +
                detection.source_sequence.ToString() + "\n" + detection.at.ToString() + "\n" +
                (detection.hash ?? string.Empty));
        }

        private static string ComputeTelemetryGapEventId(string snapshotId, int index, TelemetryGapRow gap)
        {
            return Sha256Hex("fleet-gap-v2\n" + snapshotId + "\n" + index.ToString() + "\n" +
                (gap.source_generation ?? string.Empty) + "\n" + gap.missing_from_sequence.ToString() + "\n" +
                gap.missing_to_sequence.ToString());
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string, with null treated as empty, and wipes the byte
        /// copy afterwards.
        /// </summary>
        private static string Sha256Hex(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            try { return Sha256Hex(bytes); }
            finally { ProtectedMachineStateStorage.Clear(bytes); }
        }

        /// <summary>
        /// Returns the 64-character lowercase hex SHA-256 digest of the input, treating null as
        /// empty. The digest buffer is wiped after formatting.
        /// </summary>
        private static string Sha256Hex(byte[] input)
        {
            input = input ?? new byte[0];
            byte[] hash = null;
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create()) hash = sha.ComputeHash(input);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
            finally { ProtectedMachineStateStorage.Clear(hash); }
        }

        /// <summary>
        /// Writes an Int32 byte count followed by the UTF-8 bytes. Null is written as length 0, the
        /// same as an empty string.
        /// </summary>
        private static void WriteSnapshotDigestString(BinaryWriter writer, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            try { writer.Write(bytes.Length); writer.Write(bytes); }
            finally { ProtectedMachineStateStorage.Clear(bytes); }
        }

        /// <summary>
        /// Returns the longest prefix whose UTF-8 encoding fits maximumBytes, found by binary
        /// search on the character count. It never ends on a lone high surrogate. Example: "aé"
        /// with a limit of 2 bytes tests a 1-character prefix (1 byte, fits) and then 2 characters
        /// (3 bytes, too long), and returns "a".
        /// </summary>
        private static string BoundUtf8(string value, int maximumBytes)
        {
            value = value ?? string.Empty;
            if (Encoding.UTF8.GetByteCount(value) <= maximumBytes) return value;
            int low = 0, high = value.Length, best = 0;
            while (low < high)
            {
                // The midpoint rounds up, so when low is set to middle the range still shrinks and
                // the loop ends.
                int middle = low + (high - low + 1) / 2;
                int prefixEnd = middle;
                // A prefix that would end between the halves of a surrogate pair is measured one
                // character shorter.
                if (prefixEnd > 0 && prefixEnd < value.Length && char.IsHighSurrogate(value[prefixEnd - 1]))
                    prefixEnd--;
                if (Encoding.UTF8.GetByteCount(value.Substring(0, prefixEnd)) <= maximumBytes) low = middle;
                else high = middle - 1;
            }
            best = low;
            // The final cut is adjusted the same way as during the search, so a surrogate pair is
            // kept whole or dropped whole.
            if (best > 0 && best < value.Length && char.IsHighSurrogate(value[best - 1])) best--;
            return value.Substring(0, best);
        }

        /// <summary>
        /// Serializes plaintext format 3 in this order: marker, version, binding (up to 64 bytes),
        /// generation (up to 32), committed sequence, watermark ticks, detection generation and
        /// sequence, a has-pending flag and the optional snapshot. A string over its byte limit or
        /// a result over 512 KiB throws.
        /// </summary>
        internal static byte[] BuildPersistentSyncState(string binding, string generation, long nextSequence,
            DateTime watermarkUtc, string detectionGeneration, long detectionSequence,
            StatePushSnapshot pending)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(SyncStatePlainMagic);
                writer.Write(SyncStateFormatVersion);
                WriteSyncString(writer, binding, 64);
                WriteSyncString(writer, generation, 32);
                writer.Write(nextSequence);
                // The watermark is stored as UTC ticks and read back with UTC kind.
                writer.Write(watermarkUtc.ToUniversalTime().Ticks);
                WriteSyncString(writer, detectionGeneration ?? string.Empty, 32);
                writer.Write(detectionSequence);
                writer.Write(pending != null);
                if (pending != null) WriteSyncSnapshot(writer, pending);
                writer.Flush();
                var bytes = stream.ToArray();
                if (bytes.Length == 0 || bytes.Length > (512 * 1024))
                    throw new InvalidDataException("Fleet-sync plaintext exceeds its size budget.");
                return bytes;
            }
        }

        /// <summary>
        /// Convenience form that treats a binding mismatch as failure, like any other invalid
        /// input.
        /// </summary>
        internal static bool TryParsePersistentSyncState(byte[] plaintext, string expectedBinding,
            out string generation, out long nextSequence, out DateTime watermarkUtc,
            out string detectionGeneration, out long detectionSequence,
            out StatePushSnapshot pending)
        {
            return ParsePersistentSyncState(plaintext, expectedBinding, out generation, out nextSequence,
                out watermarkUtc, out detectionGeneration, out detectionSequence, out pending) ==
                PersistentSyncParseStatus.Success;
        }

        /// <summary>
        /// Invalid is the zero value, so a defaulted status reads as failure.
        /// </summary>
        internal enum PersistentSyncParseStatus { Invalid = 0, Success = 1, BindingMismatch = 2 }

        /// <summary>
        /// Parses plaintext format 2 or 3. It returns Invalid on a bad marker, version, length,
        /// value range, trailing bytes or read error. If everything else parses, it returns
        /// BindingMismatch when the stored binding differs, so the caller can roll over rather than
        /// fault.
        /// </summary>
        internal static PersistentSyncParseStatus ParsePersistentSyncState(byte[] plaintext,
            string expectedBinding, out string generation, out long nextSequence,
            out DateTime watermarkUtc, out string detectionGeneration, out long detectionSequence,
            out StatePushSnapshot pending)
        {
            generation = null;
            nextSequence = 0;
            watermarkUtc = DateTime.MinValue;
            detectionGeneration = string.Empty;
            detectionSequence = 0;
            pending = null;
            if (plaintext == null || plaintext.Length == 0 || plaintext.Length > (512 * 1024))
                return PersistentSyncParseStatus.Invalid;
            try
            {
                using (var stream = new MemoryStream(plaintext, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (!ProtectedMachineStateStorage.ConstantEquals(reader.ReadBytes(SyncStatePlainMagic.Length), SyncStatePlainMagic))
                        return PersistentSyncParseStatus.Invalid;
                    int formatVersion = reader.ReadInt32();
                    // Format 2 lacks the detection cursor and the gap count, which keep their
                    // defaults below.
                    if (formatVersion != SyncStateFormatVersion && formatVersion != LegacySyncStateFormatVersion)
                        return PersistentSyncParseStatus.Invalid;
                    // A binding mismatch is noted but parsing continues, so a mismatched file must
                    // still be well-formed to count as a rollover.
                    bool bindingMatches = string.Equals(ReadSyncString(reader, stream, 64),
                        expectedBinding, StringComparison.Ordinal);
                    generation = ReadSyncString(reader, stream, 32);
                    nextSequence = reader.ReadInt64();
                    long serializedWatermark = reader.ReadInt64();
                    // The generation must be exactly 32 lowercase hex characters, the format
                    // produced by Guid.ToString("N").
                    if (!IsLowerHex(generation, 32) || nextSequence < 0 ||
                        serializedWatermark < DateTime.MinValue.Ticks ||
                        serializedWatermark > DateTime.MaxValue.Ticks)
                        return PersistentSyncParseStatus.Invalid;
                    watermarkUtc = new DateTime(serializedWatermark, DateTimeKind.Utc);
                    if (formatVersion >= SyncStateFormatVersion)
                    {
                        detectionGeneration = ReadSyncString(reader, stream, 32);
                        detectionSequence = reader.ReadInt64();
                        // An empty detection generation is allowed only with sequence 0, the state
                        // a missing engine produces.
                        if (detectionSequence < 0 ||
                            (detectionGeneration.Length != 0 && !IsLowerHex(detectionGeneration, 32)) ||
                            (detectionGeneration.Length == 0 && detectionSequence != 0))
                            return PersistentSyncParseStatus.Invalid;
                    }
                    if (reader.ReadBoolean())
                    {
                        pending = ReadSyncSnapshot(reader, stream, formatVersion);
                        // A pending snapshot must be positive and no later than the committed
                        // sequence, since EnqueueOffline commits its sequence when enqueuing. It
                        // must also share the generation. Gap rows must be well-formed with a
                        // count equal to to minus from plus one, for example 11 to 14 with count
                        // 4.
                        if (pending.Sequence <= 0 || pending.Sequence > nextSequence ||
                            !string.Equals(pending.SyncGeneration, generation, StringComparison.Ordinal) ||
                            !IsLowerHex(pending.SnapshotId, 64) || pending.DetectionCursorEndSequence < 0 ||
                            (pending.DetectionCursorGeneration.Length != 0 && !IsLowerHex(pending.DetectionCursorGeneration, 32)) ||
                            (pending.CoverageGaps ?? new List<TelemetryGapRow>()).Any(gap =>
                                gap == null || !IsLowerHex(gap.event_id, 64) ||
                                !IsLowerHex(gap.source_generation, 32) || gap.at <= 0 ||
                                gap.missing_from_sequence <= 0 ||
                                gap.missing_to_sequence < gap.missing_from_sequence ||
                                gap.missing_count != gap.missing_to_sequence - gap.missing_from_sequence + 1))
                            return PersistentSyncParseStatus.Invalid;
                    }
                    // Trailing bytes mean the layout does not match and the file is rejected.
                    if (stream.Position != stream.Length) return PersistentSyncParseStatus.Invalid;
                    return bindingMatches ? PersistentSyncParseStatus.Success
                        : PersistentSyncParseStatus.BindingMismatch;
                }
            }
            catch (EndOfStreamException) { return PersistentSyncParseStatus.Invalid; }
            catch (InvalidDataException) { return PersistentSyncParseStatus.Invalid; }
            catch (IOException) { return PersistentSyncParseStatus.Invalid; }
            catch (ArgumentException) { return PersistentSyncParseStatus.Invalid; }
        }

        /// <summary>
        /// Writes a pending snapshot in the same field order ReadSyncSnapshot reads. The consent
        /// epoch and the rows' source sequences are not stored, so restored rows carry source
        /// sequence 0. At most 32 engines, 128 detections and one gap are accepted, and the gap
        /// reason is capped at 128 UTF-8 bytes.
        /// </summary>
        private static void WriteSyncSnapshot(BinaryWriter writer, StatePushSnapshot snapshot)
        {
            WriteSyncString(writer, snapshot.SyncGeneration, 32);
            writer.Write(snapshot.Sequence);
            WriteSyncString(writer, snapshot.SnapshotId, 64);
            writer.Write(snapshot.DetectionWatermarkEndUtc.ToUniversalTime().Ticks);
            WriteSyncString(writer, snapshot.DetectionCursorGeneration ?? string.Empty, 32);
            writer.Write(snapshot.DetectionCursorEndSequence);
            WriteSyncString(writer, snapshot.LicenseKey, 128);
            WriteSyncString(writer, snapshot.DeviceId, 128);
            WriteSyncString(writer, snapshot.Username ?? string.Empty, 256);
            WriteSyncString(writer, snapshot.Machine ?? string.Empty, 256);
            WriteSyncString(writer, snapshot.AppVersion ?? string.Empty, 64);
            writer.Write(snapshot.UptimeSeconds);
            writer.Write(snapshot.ThreatsBlockedToday);
            writer.Write(snapshot.FilesScannedToday);
            writer.Write(snapshot.PendingReviewCount);
            writer.Write(snapshot.QuarantinedCount);
            writer.Write(snapshot.LastDetectionUnix);
            WriteSyncString(writer, snapshot.SettingsHash ?? string.Empty, 24);
            var engines = snapshot.EngineRunning ?? new Dictionary<string, bool>();
            if (engines.Count > 32) throw new InvalidDataException("Fleet-sync engine map exceeds its item limit.");
            writer.Write(engines.Count);
            foreach (var pair in engines.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                WriteSyncString(writer, pair.Key, 64);
                writer.Write(pair.Value);
            }
            var detections = snapshot.NewDetections ?? new List<DetectionRow>();
            if (detections.Count > MaximumDetectionsPerSnapshot)
                throw new InvalidDataException("Fleet-sync detection batch exceeds its item limit.");
            writer.Write(detections.Count);
            foreach (var detection in detections)
            {
                WriteSyncString(writer, detection.event_id, 64);
                writer.Write(detection.at);
                WriteSyncString(writer, detection.threat_name ?? string.Empty, 1024);
                WriteSyncString(writer, detection.path ?? string.Empty, 4096);
                WriteSyncString(writer, detection.hash ?? string.Empty, 256);
                WriteSyncString(writer, detection.verdict ?? string.Empty, 64);
                WriteSyncString(writer, detection.action ?? string.Empty, 64);
                WriteSyncString(writer, detection.mitre ?? string.Empty, 64);
            }
            var gaps = snapshot.CoverageGaps ?? new List<TelemetryGapRow>();
            if (gaps.Count > 1) throw new InvalidDataException("Fleet-sync gap batch exceeds its item limit.");
            writer.Write(gaps.Count);
            foreach (var gap in gaps)
            {
                WriteSyncString(writer, gap.event_id, 64);
                writer.Write(gap.at);
                WriteSyncString(writer, gap.source_generation, 32);
                writer.Write(gap.missing_from_sequence);
                writer.Write(gap.missing_to_sequence);
                writer.Write(gap.missing_count);
                WriteSyncString(writer, gap.reason ?? string.Empty, MaximumDetectionsPerSnapshot);
            }
        }

        /// <summary>
        /// Reads the fields written by WriteSyncSnapshot. For format 2 it supplies an empty
        /// detection cursor and no gaps. Counts beyond the writer's limits and duplicate engine
        /// keys throw InvalidDataException, which the parser maps to Invalid.
        /// </summary>
        private static StatePushSnapshot ReadSyncSnapshot(BinaryReader reader, Stream stream, int formatVersion)
        {
            var snapshot = new StatePushSnapshot
            {
                SyncGeneration = ReadSyncString(reader, stream, 32),
                Sequence = reader.ReadInt64(),
                SnapshotId = ReadSyncString(reader, stream, 64),
                DetectionWatermarkEndUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                DetectionCursorGeneration = formatVersion >= SyncStateFormatVersion
                    ? ReadSyncString(reader, stream, 32) : string.Empty,
                DetectionCursorEndSequence = formatVersion >= SyncStateFormatVersion
                    ? reader.ReadInt64() : 0,
                LicenseKey = ReadSyncString(reader, stream, 128),
                DeviceId = ReadSyncString(reader, stream, 128),
                Username = ReadSyncString(reader, stream, 256),
                Machine = ReadSyncString(reader, stream, 256),
                AppVersion = ReadSyncString(reader, stream, 64),
                UptimeSeconds = reader.ReadInt64(),
                ThreatsBlockedToday = reader.ReadInt32(),
                FilesScannedToday = reader.ReadInt32(),
                PendingReviewCount = reader.ReadInt32(),
                QuarantinedCount = reader.ReadInt32(),
                LastDetectionUnix = reader.ReadInt64(),
                SettingsHash = ReadSyncString(reader, stream, 24),
                EngineRunning = new Dictionary<string, bool>(StringComparer.Ordinal),
                NewDetections = new List<DetectionRow>(),
                CoverageGaps = new List<TelemetryGapRow>()
            };
            int engineCount = reader.ReadInt32();
            if (engineCount < 0 || engineCount > 32) throw new InvalidDataException("Fleet-sync engine map is invalid.");
            for (int i = 0; i < engineCount; i++)
            {
                string key = ReadSyncString(reader, stream, 64);
                if (snapshot.EngineRunning.ContainsKey(key)) throw new InvalidDataException("Duplicate fleet-sync engine key.");
                snapshot.EngineRunning.Add(key, reader.ReadBoolean());
            }
            int detectionCount = reader.ReadInt32();
            if (detectionCount < 0 || detectionCount > MaximumDetectionsPerSnapshot)
                throw new InvalidDataException("Fleet-sync detection batch is invalid.");
            for (int i = 0; i < detectionCount; i++)
                snapshot.NewDetections.Add(new DetectionRow
                {
                    event_id = ReadSyncString(reader, stream, 64),
                    at = reader.ReadInt64(),
                    threat_name = ReadSyncString(reader, stream, 1024),
                    path = ReadSyncString(reader, stream, 4096),
                    hash = ReadSyncString(reader, stream, 256),
                    verdict = ReadSyncString(reader, stream, 64),
                    action = ReadSyncString(reader, stream, 64),
                    mitre = ReadSyncString(reader, stream, 64)
                });
            int gapCount = formatVersion >= SyncStateFormatVersion ? reader.ReadInt32() : 0;
            if (gapCount < 0 || gapCount > 1) throw new InvalidDataException("Fleet-sync gap batch is invalid.");
            for (int i = 0; i < gapCount; i++)
                snapshot.CoverageGaps.Add(new TelemetryGapRow
                {
                    event_id = ReadSyncString(reader, stream, 64),
                    at = reader.ReadInt64(),
                    source_generation = ReadSyncString(reader, stream, 32),
                    missing_from_sequence = reader.ReadInt64(),
                    missing_to_sequence = reader.ReadInt64(),
                    missing_count = reader.ReadInt64(),
                    reason = ReadSyncString(reader, stream, MaximumDetectionsPerSnapshot)
                });
            return snapshot;
        }

        /// <summary>
        /// Rejects strings whose UTF-8 form exceeds the limit rather than truncating them, so an
        /// oversized value fails the whole write.
        /// </summary>
        private static void WriteSyncString(BinaryWriter writer, string value, int maximumUtf8Bytes)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            try
            {
                if (bytes.Length > maximumUtf8Bytes) throw new InvalidDataException("Fleet-sync string exceeds its byte limit.");
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            finally { ProtectedMachineStateStorage.Clear(bytes); }
        }

        /// <summary>
        /// Reads a length-prefixed string. A negative length, a length over the limit, or one
        /// longer than the remaining stream throws before any allocation.
        /// </summary>
        private static string ReadSyncString(BinaryReader reader, Stream stream, int maximumUtf8Bytes)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > maximumUtf8Bytes || length > stream.Length - stream.Position)
                throw new InvalidDataException("Fleet-sync string length is invalid.");
            var bytes = reader.ReadBytes(length);
            try
            {
                // Strict decoding throws on invalid UTF-8. Here it surfaces as an
                // ArgumentException, which the parser maps to Invalid.
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            finally { ProtectedMachineStateStorage.Clear(bytes); }
        }

        /// <summary>
        /// Frames the DPAPI output as marker, Int32 length and payload. The payload is capped at 12
        /// bytes below the file limit, so the 8-byte marker and 4-byte length keep the envelope
        /// within MaximumSyncStateBytes.
        /// </summary>
        private static byte[] BuildSyncStateEnvelope(byte[] protectedPayload)
        {
            if (protectedPayload == null || protectedPayload.Length == 0 ||
                protectedPayload.Length > MaximumSyncStateBytes - 12)
                throw new InvalidDataException("Fleet-sync protected payload is invalid.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(SyncStateEnvelopeMagic);
                writer.Write(protectedPayload.Length);
                writer.Write(protectedPayload);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Requires at least 13 bytes: the 8-byte marker, 4-byte length and a one-byte payload. The
        /// declared length must consume exactly the rest of the file.
        /// </summary>
        private static byte[] ExtractSyncStateEnvelope(byte[] envelope)
        {
            if (envelope == null || envelope.Length < 13 || envelope.Length > MaximumSyncStateBytes)
                throw new InvalidDataException("Fleet-sync envelope is invalid.");
            using (var stream = new MemoryStream(envelope, false))
            using (var reader = new BinaryReader(stream))
            {
                if (!ProtectedMachineStateStorage.ConstantEquals(reader.ReadBytes(SyncStateEnvelopeMagic.Length),
                        SyncStateEnvelopeMagic))
                    throw new InvalidDataException("Fleet-sync envelope magic is invalid.");
                int length = reader.ReadInt32();
                if (length <= 0 || length != stream.Length - stream.Position)
                    throw new InvalidDataException("Fleet-sync envelope length is invalid.");
                return reader.ReadBytes(length);
            }
        }

        /// <summary>
        /// True only for exactly the given length with characters in 0-9 and a-f. Uppercase hex is
        /// rejected.
        /// </summary>
        private static bool IsLowerHex(string value, int length)
        {
            if (value == null || value.Length != length) return false;
            for (int i = 0; i < value.Length; i++)
                if (!((value[i] >= '0' && value[i] <= '9') || (value[i] >= 'a' && value[i] <= 'f'))) return false;
            return true;
        }

        /// <summary>
        /// Builds the version-2 push body. Engine entries are sorted, and detections and gaps are
        /// in snapshot order. Each call adds a fresh nonce and timestamp, so retries and replays of
        /// one snapshot send different bodies under the same snapshot ID and sequence.
        /// </summary>
        private string SerializeStatePush(StatePushSnapshot s)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"v\":2,");
            sb.Append("\"key\":").Append(LicenseClient.JsonStringPublic(s.LicenseKey)).Append(',');
            sb.Append("\"device\":").Append(LicenseClient.JsonStringPublic(s.DeviceId)).Append(',');
            sb.Append("\"token\":").Append(LicenseClient.JsonStringPublic(LicenseClient.RequireCurrentDeviceToken())).Append(',');
            sb.Append("\"username\":").Append(LicenseClient.JsonStringPublic(s.Username ?? "")).Append(',');
            sb.Append("\"machine\":").Append(LicenseClient.JsonStringPublic(s.Machine ?? "")).Append(',');
            sb.Append("\"app_version\":").Append(LicenseClient.JsonStringPublic(s.AppVersion ?? "")).Append(',');
            sb.Append("\"uptime_seconds\":").Append(s.UptimeSeconds).Append(',');
            sb.Append("\"threats_blocked_today\":").Append(s.ThreatsBlockedToday).Append(',');
            sb.Append("\"files_scanned_today\":").Append(s.FilesScannedToday).Append(',');
            sb.Append("\"pending_review_count\":").Append(s.PendingReviewCount).Append(',');
            sb.Append("\"quarantined_count\":").Append(s.QuarantinedCount).Append(',');
            sb.Append("\"last_detection_unix\":").Append(s.LastDetectionUnix).Append(',');
            sb.Append("\"settings_hash\":").Append(LicenseClient.JsonStringPublic(s.SettingsHash ?? "")).Append(',');
            sb.Append("\"engine_running\":{");
            bool first = true;
            foreach (var pair in (s.EngineRunning ?? new Dictionary<string, bool>()).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(LicenseClient.JsonStringPublic(pair.Key)).Append(':').Append(pair.Value ? "true" : "false");
            }
            sb.Append("},");
            sb.Append("\"sync_generation\":").Append(LicenseClient.JsonStringPublic(s.SyncGeneration)).Append(',');
            sb.Append("\"sequence\":").Append(s.Sequence).Append(',');
            sb.Append("\"snapshot_id\":").Append(LicenseClient.JsonStringPublic(s.SnapshotId)).Append(',');
            sb.Append("\"new_detections\":[");
            for (int i = 0; i < (s.NewDetections?.Count ?? 0); i++)
            {
                if (i > 0) sb.Append(',');
                var d = s.NewDetections[i];
                sb.Append('{');
                sb.Append("\"event_id\":").Append(LicenseClient.JsonStringPublic(d.event_id ?? "")).Append(',');
                sb.Append("\"at\":").Append(d.at).Append(',');
                sb.Append("\"threat_name\":").Append(LicenseClient.JsonStringPublic(d.threat_name ?? "")).Append(',');
                sb.Append("\"path\":").Append(LicenseClient.JsonStringPublic(d.path ?? "")).Append(',');
                sb.Append("\"hash\":").Append(LicenseClient.JsonStringPublic(d.hash ?? "")).Append(',');
                sb.Append("\"verdict\":").Append(LicenseClient.JsonStringPublic(d.verdict ?? "")).Append(',');
                sb.Append("\"action\":").Append(LicenseClient.JsonStringPublic(d.action ?? "")).Append(',');
                sb.Append("\"mitre\":").Append(LicenseClient.JsonStringPublic(d.mitre ?? ""));
                sb.Append('}');
            }
            sb.Append("],");
            sb.Append("\"coverage_gaps\":[");
            for (int i = 0; i < (s.CoverageGaps?.Count ?? 0); i++)
            {
                if (i > 0) sb.Append(',');
                var gap = s.CoverageGaps[i];
                sb.Append('{');
                sb.Append("\"event_id\":").Append(LicenseClient.JsonStringPublic(gap.event_id ?? "")).Append(',');
                sb.Append("\"at\":").Append(gap.at).Append(',');
                sb.Append("\"source_generation\":").Append(LicenseClient.JsonStringPublic(gap.source_generation ?? "")).Append(',');
                sb.Append("\"missing_from_sequence\":").Append(gap.missing_from_sequence).Append(',');
                sb.Append("\"missing_to_sequence\":").Append(gap.missing_to_sequence).Append(',');
                sb.Append("\"missing_count\":").Append(gap.missing_count).Append(',');
                sb.Append("\"reason\":").Append(LicenseClient.JsonStringPublic(gap.reason ?? ""));
                sb.Append('}');
            }
            sb.Append("],");
            sb.Append("\"nonce\":").Append(LicenseClient.JsonStringPublic(
                Convert.ToBase64String(Guid.NewGuid().ToByteArray()))).Append(',');
            sb.Append("\"ts\":").Append(UnixNow());
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Returns the current UTC time as whole seconds since the Unix epoch.
        /// </summary>
        private static long UnixNow()
            => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>
        /// One state report. Public fields go on the wire. The internal properties are local
        /// bookkeeping: the consent epoch is never persisted, and the detection cursor is persisted
        /// but not sent.
        /// </summary>
        public class StatePushSnapshot
        {
            public string SyncGeneration;
            public long Sequence;
            public string SnapshotId;
            public string LicenseKey;
            public string DeviceId;
            public string Username;
            public string Machine;
            public string AppVersion;
            public long UptimeSeconds;
            public int ThreatsBlockedToday;
            public int FilesScannedToday;
            public int PendingReviewCount;
            public int QuarantinedCount;
            public long LastDetectionUnix;
            public string SettingsHash;
            public Dictionary<string, bool> EngineRunning;
            public List<DetectionRow> NewDetections;
            internal long TelemetryConsentEpoch { get; set; }
            internal string DetectionCursorGeneration { get; set; } = string.Empty;
            internal DateTime DetectionWatermarkEndUtc { get; set; }
            internal long DetectionCursorEndSequence { get; set; }
            public List<TelemetryGapRow> CoverageGaps = new List<TelemetryGapRow>();
        }
        /// <summary>
        /// One detection as sent. source_sequence is used only for the event ID and ordering, and
        /// is neither serialized to JSON nor persisted.
        /// </summary>
        public class DetectionRow
        {
            internal long source_sequence;
            public string event_id;
            public long at;
            public string threat_name;
            public string path;
            public string hash;
            public string verdict;
            public string action;
            public string mitre;
        }
        /// <summary>
        /// A range of source sequences that could not be reported. missing_count equals
        /// missing_to_sequence minus missing_from_sequence plus one.
        /// </summary>
        public class TelemetryGapRow
        {
            public string event_id;
            public long at;
            public string source_generation;
            public long missing_from_sequence;
            public long missing_to_sequence;
            public long missing_count;
            public string reason;
        }
    }
}
