/*
 * Watches honeypot decoy events and, when enough distinct decoys are tampered within a sliding
 * time window, uses the Windows Restart Manager to find which processes currently hold those
 * decoys open, then suspends, quarantines and terminates the attributed process. Tamper events
 * only feed a timestamped queue, and burst events trigger correlation, which trims the queue,
 * counts distinct paths and asks EnumerateProcessesWithOpenFiles for per-PID decoy counts. A
 * qualifying PID is reserved in _activeResponses so overlapping bursts never handle it twice at
 * once. Start must run first, since it subscribes the handlers that drive everything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Fuses two independent signals:
    ///   1. Honeypot bursts       - multiple decoys tampered in a short window
    ///   2. Decoy open handles    - Restart Manager reveals WHICH PIDs currently hold decoys
    /// </summary>
    public class CryptoRansomCorrelator : IDisposable
    {
        /// <summary>
        /// Source of tamper and burst events; when null, Start returns without subscribing, so
        /// nothing is ever correlated.
        /// </summary>
        private readonly RansomwareHoneypot  _honeypot;
        /// <summary>
        /// When null, correlation still reports the suspect but returns before suspending or
        /// quarantining anything.
        /// </summary>
        private readonly ThreatActionEngine  _actions;
        /// <summary>
        /// Toggled only inside _lock by Start and Stop, which makes repeated calls to either
        /// harmless.
        /// </summary>
        private bool _running;
        private bool _disposed;

        // -------------------------------------------------------------------
        // Restart Manager P/Invoke
        // -------------------------------------------------------------------
        private const int ErrorSuccess = 0;
        /// <summary>
        /// RmGetList returns this when the supplied array is too small, which is how the first
        /// zero-capacity call learns the holder count.
        /// </summary>
        private const int ErrorMoreData = 234;
        /// <summary>
        /// Native name buffer lengths; the struct fields add one character for the terminator.
        /// </summary>
        private const int RmMaxAppName = 255;
        private const int RmMaxServiceName = 63;

        /// <summary>
        /// Opens a Restart Manager session; a fresh session is opened per decoy path.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode, EntryPoint = nameof(RmStartSession))]
        private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, System.Text.StringBuilder sessionKey);

        /// <summary>
        /// Registers only file paths here, never processes or services, so those arrays are passed
        /// as null with count zero.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode, EntryPoint = nameof(RmRegisterResources))]
        private static extern int RmRegisterResources(
            uint sessionHandle,
            uint fileCount,
            string[] fileNames,
            uint processCount,
            RmUniqueProcess[]? processes,
            uint serviceCount,
            string[]? serviceNames);

        /// <summary>
        /// Called twice per path, first to size the array and then to fill it.
        /// </summary>
        [DllImport("rstrtmgr.dll", EntryPoint = nameof(RmGetList))]
        private static extern int RmGetList(
            uint sessionHandle,
            out uint processInfoNeeded,
            ref uint processInfoCount,
            [In, Out] RmProcessInfo[]? affectedApps,
            ref uint rebootReasons);

        /// <summary>
        /// Always reached from the finally block so a session is never left open, even after a
        /// continue.
        /// </summary>
        [DllImport("rstrtmgr.dll", EntryPoint = nameof(RmEndSession))]
        private static extern int RmEndSession(uint sessionHandle);

        private enum RmAppType
        {
            Unknown = 0,
            MainWindow = 1,
            OtherWindow = 2,
            Service = 3,
            Explorer = 4,
            Console = 5,
            Critical = 1000,
        }

        // Must match the native RM_FILETIME ABI exactly. Using .NET DateTime
        // marshaling here would misread ProcessStartTime and make the exact
        // creation-time validation fail.
        [StructLayout(LayoutKind.Sequential)]
        private struct RmFileTime
        {
            public uint Low;
            public uint High;

            /// <summary>
            /// Joins the two 32-bit halves into the 64-bit FILETIME value, e.g. High=1 and Low=2
            /// give 4294967298, for comparison with CreationFileTimeUtc.
            /// </summary>
            public long ToInt64()
            {
                return ((long)High << 32) | Low;
            }
        }

        /// <summary>
        /// Fixed-size inline strings give every element the same native size, so an array of these
        /// can be filled by RmGetList.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RmProcessInfo
        {
            public RmUniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RmMaxAppName + 1)] public string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RmMaxServiceName + 1)] public string ServiceShortName;
            public RmAppType ApplicationType;
            public uint AppStatus;
            public uint TerminalSessionId;
            /// <summary>
            /// Marshaled as a 4-byte Win32 BOOL to keep the native layout.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
        }

        /// <summary>
        /// A PID plus its start time names one process instance, which guards against a reused PID
        /// being attributed.
        /// </summary>
        private struct RmUniqueProcess
        {
            public int ProcessId;
            public RmFileTime ProcessStartTime;
        }

        /// <summary>
        /// Raised for each attributed candidate before any action is taken; subscriber exceptions
        /// are swallowed.
        /// </summary>
        public event EventHandler<RansomSuspect>? RansomwareSuspected;

        // Tunables
        public int TamperBurstThreshold   { get; set; } = 4;
        /// <summary>
        /// The effective minimum is never below 2 because of Math.Max, so setting this to 1 still
        /// requires two decoys held by one process.
        /// </summary>
        public int AttributedDecoyThreshold { get; set; } = 2;
        /// <summary>
        /// Tamper entries older than this are dropped by TrimRecent before each correlation.
        /// </summary>
        public TimeSpan CorrelationWindow { get; set; } = TimeSpan.FromSeconds(12);

        /// <summary>
        /// Keyed by PID and never pruned here, so counts accumulate across bursts for the same PID.
        /// </summary>
        private readonly ConcurrentDictionary<int, RansomSuspect> _suspects = new();
        /// <summary>
        /// Used as a set of PIDs with a response in progress; the byte value is ignored.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> _activeResponses = new();
        /// <summary>
        /// Entries arrive in time order, so the oldest sits at the head and trimming can stop at
        /// the first fresh entry.
        /// </summary>
        private readonly ConcurrentQueue<(DateTime When, string Path)> _recentTampers = new();
        /// <summary>
        /// Guards only Start and Stop; the concurrent collections handle the event paths.
        /// </summary>
        private readonly object _lock = new();

        public bool IsRunning => _running;
        public int SuspectCount => _suspects.Count;

        public CryptoRansomCorrelator(RansomwareHoneypot honeypot, ThreatActionEngine actions)
        {
            _honeypot = honeypot;
            _actions  = actions;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_running) return;
                if (_honeypot == null) return;

                // Subscribe to HONEYPOT tamper events (forward attribution path).
                _honeypot.TamperDetected          += OnTamper;
                _honeypot.RansomwareBurstDetected += OnBurst;
                _running = true;
                try { EventLogger.Instance.Info("RansomCorrelator", "Started"); } catch { }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!_running) return;
                if (_honeypot != null)
                {
                    try { _honeypot.TamperDetected          -= OnTamper; } catch { }
                    try { _honeypot.RansomwareBurstDetected -= OnBurst;  } catch { }
                }
                _running = false;
                try { EventLogger.Instance.Info("RansomCorrelator", "Stopped"); } catch { }
            }
        }

        /// <summary>
        /// Records the tamper without attributing it; only a burst triggers process lookup.
        /// </summary>
        private void OnTamper(object? sender, HoneypotTamperEventArgs e)
        {
            _recentTampers.Enqueue((DateTime.UtcNow, e.FilePath));
            TrimRecent();
        }

        /// <summary>
        /// Async void because it is an event handler, so every exception is caught here; none can
        /// reach the honeypot's caller.
        /// </summary>
        private async void OnBurst(object? sender, HoneypotTamperEventArgs e)
        {
            try { await CorrelateNowAsync(e).ConfigureAwait(false); }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Error("RansomCorrelator", $"Correlation response failed: {ex.Message}"); } catch { }
            }
        }

        // ---------------- Internals ---------------------------------------

        private void TrimRecent()
        {
            // Anything stamped before now minus the window, 12 seconds by default, is stale.
            var cutoff = DateTime.UtcNow - CorrelationWindow;
            // Stops at the first entry inside the window, relying on the queue's arrival order.
            while (_recentTampers.TryPeek(out var oldest) && oldest.When < cutoff)
                _recentTampers.TryDequeue(out _);
        }

        /// <summary>
        /// Correlates the current window, and acts on at most one process per call because the loop
        /// returns after the first candidate that reaches the response stage.
        /// </summary>
        private async Task CorrelateNowAsync(HoneypotTamperEventArgs trigger)
        {
            TrimRecent();
            // Blank paths are dropped and case-insensitive duplicates collapse, so repeated
            // tampering of one decoy counts once.
            var tamperedPaths = _recentTampers.Select(x => x.Path)
                                              .Where(path => !string.IsNullOrWhiteSpace(path))
                                              .Distinct(StringComparer.OrdinalIgnoreCase)
                                              .ToList();
            // With the default of 4, a burst spanning only three distinct decoys produces no
            // attribution.
            if (tamperedPaths.Count < TamperBurstThreshold) return;

            // Backward attribution: which processes were holding decoys for the burst window?
            var byPid = EnumerateProcessesWithOpenFiles(tamperedPaths);

            // Sorted highest count first so the strongest holder is tried first; e.g. counts
            // {100:3, 200:1} with threshold 2 leave only PID 100.
            var candidates = byPid
                .Where(candidate => candidate.Value >= Math.Max(2, AttributedDecoyThreshold))
                .OrderByDescending(candidate => candidate.Value)
                .ToList();

            // No process held enough decoys, so only a warning is logged and nothing is suspended.
            if (candidates.Count == 0)
            {
                try { EventLogger.Instance.Warning("RansomCorrelator", "Ransomware burst detected, but no process held enough distinct decoys for safe attribution; destructive response skipped"); } catch { }
                return;
            }

            foreach (var candidate in candidates)
            {
                var pid = candidate.Key;
                // Re-captures the live identity; a process that exited or can't be validated since
                // enumeration is skipped.
                if (!RemediationSafety.TryCaptureProcess(pid, out var processIdentity, out var identityError))
                {
                    try { EventLogger.Instance.Warning("RansomCorrelator", $"Attributed pid={pid} failed exact safety validation: {identityError}"); } catch { }
                    continue;
                }

                // Reserve the PID synchronously so that only one response runs
                // at a time for the same process.
                if (!_activeResponses.TryAdd(pid, 0)) continue;

                // These flags and values feed the finally block, which decides whether a suspended
                // process goes to pending review.
                var frozen = false;
                var terminated = false;
                Quarivio.Models.ThreatInfo? suspendedThreat = null;
                string? pendingReason = null;
                try
                {
                // TamperedDecoys is set only when the suspect is first created; later bursts for
                // the same PID leave the list unchanged.
                var suspect = _suspects.GetOrAdd(pid, _ => new RansomSuspect
                {
                    Pid                = pid,
                    FirstSeen          = DateTime.Now,
                    TamperedDecoys     = tamperedPaths.ToList(),
                });
                // Confidence is the cumulative count over the burst threshold, capped at 1; e.g. 2
                // held decoys with threshold 4 give 0.5, and another burst adding 2 reaches 1.0.
                suspect.TamperCount += candidate.Value;
                suspect.LastSeen     = DateTime.Now;
                suspect.Confidence   = Math.Min(1.0, suspect.TamperCount / (double)TamperBurstThreshold);
                suspect.ProcessPath  = processIdentity.ImagePath;
                suspect.ProcessName  = Path.GetFileNameWithoutExtension(processIdentity.ImagePath);

                // Raised before the fleet share and any action, so listeners see the suspect even
                // if the response later fails.
                try { RansomwareSuspected?.Invoke(this, suspect); } catch { }
                try { EventLogger.Instance.Error("RansomCorrelator", $"SUSPECTED RANSOMWARE pid={pid} name={suspect.ProcessName} confidence={suspect.Confidence:F2}"); } catch { }
                // ------ FLEET PROPAGATION ------
                // Share the incident (device, process name, tampered decoys) with peers.
                try
                {
                    var ctx = new Quarivio.Core.Protection.RansomIncidentContext
                    {
                        DeviceId      = Environment.MachineName,
                        ProcessName   = suspect.ProcessName,
                        TamperedDecoys = suspect.TamperedDecoys?.ToArray(),
                    };
                    // Falls back to a log-only mesh when no fleet mesh is configured, so
                    // propagation is always attempted.
                    var mesh = QuarivioEngine.FleetMesh
                        ?? (Quarivio.Core.Protection.IPeerMesh)Quarivio.Core.Protection.LogOnlyPeerMesh.Instance;
                    Quarivio.Core.Protection.PredictivePropagation.OnConfirmedIncident(ctx, mesh);
                }
                catch { }

                // Returning here ends the whole correlation, so remaining candidates are not
                // handled either; the finally block still releases the reservation.
                if (_actions == null)
                {
                    try { EventLogger.Instance.Error("RansomCorrelator", "Exact ransomware attribution succeeded, but the threat action engine is unavailable; no process action taken"); } catch { }
                    return;
                }

                // Freeze the encryptor first, then hand the exact identity to the
                // normal quarantine engine.
                frozen = RemediationSafety.TrySuspendProcess(processIdentity, out var suspendReason);
                try { EventLogger.Instance.Error("RansomCorrelator", $"{(frozen ? "Exact process identity suspended" : "Suspension failed: " + suspendReason)} pid={pid} name={suspect.ProcessName}; starting recovery-first quarantine"); } catch { }
                // Describes the exact process image for the action engine, carrying the held-decoy
                // count in its description.
                suspendedThreat = new ThreatInfo
                {
                    FilePath = suspect.ProcessPath,
                    ThreatName = "Ransomware.BehavioralCorrelation",
                    Severity = ThreatSeverity.Critical,
                    Type = ThreatType.Ransomware,
                    DetectedAt = DateTime.Now,
                    Description = $"Exact process identity correlated with {candidate.Value} simultaneously-held honeypot decoys in the burst window",
                };
                // Set before the await so that if HandleVerifiedThreatAsync throws, the finally
                // block queues the suspended process with this reason.
                pendingReason = "Ransomware recovery-first quarantine did not complete";
                // Passes the captured image identity so the engine acts on the validated image.
                var response = await _actions.HandleVerifiedThreatAsync(
                    suspendedThreat,
                    processIdentity.ImageIdentity).ConfigureAwait(false);

                string? terminationFailure = null;
                // Terminate the source only after a recovery copy has committed.
                if (response.RecoveryCopyCommitted)
                    terminated = RemediationSafety.TryTerminateProcess(processIdentity, out terminationFailure);
                // Replaces the reason with the actual outcome; it is used only if the process is
                // still suspended in finally.
                pendingReason = response.RecoveryCopyCommitted
                    ? "Recovery committed, but exact process termination failed: " + terminationFailure
                    : "No authenticated recovery copy committed: " + response.Message;
                // Critical level only when the engine succeeded and either no recovery copy
                // committed or termination also succeeded; otherwise Error.
                try { EventLogger.Instance.Log((response.Success && (!response.RecoveryCopyCommitted || terminated)) ? Logging.LogLevel.Critical : Logging.LogLevel.Error, "RansomCorrelator", $"Response pid={pid} recoveryCommitted={response.RecoveryCopyCommitted} sourceRemoved={response.SourceRemoved} blocked={response.ExecutionBlocked} terminated={terminated}; action={response.ActionTaken}; detail={response.Message}" + (string.IsNullOrWhiteSpace(terminationFailure) ? string.Empty : "; terminationFailure=" + terminationFailure)); } catch { }
                // Ends after one handled candidate; lower-ranked candidates are not acted on in
                // this call.
                return;

                }
                finally
                {
                    // A process suspended but not terminated is handed to the pending review
                    // queue; a null result means queuing failed and is logged at Critical.
                    if (frozen && !terminated)
                    {
                        var reviewed = PendingReviewQueue.QueueSuspendedProcessOrResume(
                            suspendedThreat, processIdentity, pendingReason ?? "Ransomware response ended while the exact process identity remained suspended", out var queueError);
                        try
                        {
                            EventLogger.Instance.Log(reviewed != null ? Logging.LogLevel.Warning : Logging.LogLevel.Critical, "RansomCorrelator",
                                reviewed != null ? "Exact ransomware process remains paused in durable Pending Review pid=" + pid :
                                $"Pending remediation unavailable pid={pid}: {queueError}");
                        }
                        catch { }
                    }
                    // Always releases the PID reservation, on success, early return or exception.
                    _activeResponses.TryRemove(pid, out _);
                }
            }
        }

        /// <summary>
        /// Use Restart Manager to identify process IDs holding any currently-tampered path.
        /// Strictly read-only: registers resources, queries the kernel list, then ends the session.
        /// </summary>
        private Dictionary<int, int> EnumerateProcessesWithOpenFiles(List<string> tamperedPaths)
        {
            // A set per PID counts each decoy once however many entries list that PID.
            var byPid = new Dictionary<int, HashSet<string>>();

            foreach (var path in tamperedPaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A decoy that no longer exists on disk can't be registered, so it contributes no
                // holders.
                if (!File.Exists(path)) continue;
                uint sessionHandle = 0;
                // The "N" format gives 32 hex characters, and capacity 33 leaves room for the
                // native terminator.
                var sessionKey = new System.Text.StringBuilder(Guid.NewGuid().ToString("N"), 33);
                if (RmStartSession(out sessionHandle, 0, sessionKey) != ErrorSuccess) continue;
                try
                {
                    var resources = new[] { path };
                    // A continue inside try still passes through finally, so the session is ended.
                    if (RmRegisterResources(sessionHandle, 1, resources, 0, null, 0, null) != ErrorSuccess)
                        continue;

                    uint needed = 0, got = 0, rebootReasons = 0;
                    // With a null array, ErrorMoreData means at least one holder exists;
                    // ErrorSuccess with nothing needed means no process holds the path.
                    var rc = RmGetList(sessionHandle, out needed, ref got, null, ref rebootReasons);
                    if (rc != ErrorMoreData || needed == 0) continue;

                    // The array is sized from the first call; if holders grow before the second
                    // call it fails and this path is skipped.
                    var list = new RmProcessInfo[needed];
                    got = needed;
                    rc = RmGetList(sessionHandle, out needed, ref got, list, ref rebootReasons);
                    if (rc != ErrorSuccess) continue;

                    for (uint i = 0; i < got; i++)
                    {
                        var pid = list[i].Process.ProcessId;
                        // Skips PID 0 and the System process at PID 4.
                        if (pid <= 4) continue;
                        // Validate the exact PID and creation time before recording it.
                        if (!RemediationSafety.TryCaptureProcess(pid, out var processIdentity, out _)) continue;
                        // A mismatched start time means the PID now belongs to a different
                        // process, so it is not recorded.
                        if (processIdentity.CreationFileTimeUtc != list[i].Process.ProcessStartTime.ToInt64())
                            continue;
                        if (!byPid.TryGetValue(pid, out var paths))
                        {
                            paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            byPid[pid] = paths;
                        }
                        paths.Add(path);
                    }
                }
                catch { }
                finally
                {
                    try { RmEndSession(sessionHandle); } catch { }
                }
            }

            // Collapses each PID's path set to a count of distinct decoys held.
            return byPid.ToDictionary(pair => pair.Key, pair => pair.Value.Count);
        }

        /// <summary>
        /// Returns a snapshot list; later updates to the suspects dictionary aren't reflected in
        /// it.
        /// </summary>
        public List<RansomSuspect> GetSuspects() => _suspects.Values.ToList();

        /// <summary>
        /// Disposal only unsubscribes through Stop; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
