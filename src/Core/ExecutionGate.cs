/*
 * Watches WMI process-start notifications and checks each new process after it has launched. It
 * captures a verified process identity, hashes the image with SHA-256, and tests the hash against
 * self-trust, the allow-list and the signature database, in that order. On a signature match it
 * suspends the process and asks the action engine for quarantine. It terminates only when the
 * engine reports a committed recovery copy; a paused process that was not terminated goes to the
 * pending-review queue. Start and Stop share a lock and bump a run generation, and each
 * asynchronous inspection stops once the gate is stopped, disposed or restarted.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Quarivio.Core.Logging;

namespace Quarivio.Core
{
    /// <summary>
    /// Execution Gate — post-launch containment layer.
    ///
    /// Uses WMI's Win32_ProcessStartTrace, which fires asynchronously after a
    /// process has been created. On notification the gate hashes the verified
    /// process image and, on a known-malicious match, suspends the exact process,
    /// requests durable quarantine and terminates the process once an
    /// authenticated recovery copy has been committed.
    /// </summary>
    public class ExecutionGate : IDisposable
    {
        /// <summary>
        /// Any of these three may be null. Without an allow-list or signature database that check
        /// is skipped, and a match with no action engine is reported as a failed containment.
        /// </summary>
        private readonly SignatureDatabase _signatures;
        private readonly ThreatActionEngine _actions;
        private readonly AllowListManager _allowList;
        private ManagementEventWatcher _startWatcher;
        /// <summary>
        /// Volatile because the WMI callback and thread-pool inspections read these flags without
        /// taking _lock.
        /// </summary>
        private volatile bool _running;
        private volatile bool _disposed;
        /// <summary>
        /// Incremented on every Start and Stop, so an inspection holding an older value fails
        /// IsRunCurrent. Example: Start makes it 1, an inspection captures 1, Stop makes it 2, and
        /// the inspection returns at its next check.
        /// </summary>
        private long _runGeneration;

        /// <summary>
        /// Changed only through Interlocked.Increment and read by GetStats. _allowed counts
        /// allow-list hits and unmatched hashes alike, so it includes _allowMatches.
        /// </summary>
        private long _observed;
        private long _hashed;
        private long _blocked;
        private long _blockFailures;
        private long _allowed;
        private long _sigMatches;
        private long _allowMatches;
        private long _inspectionSkips;
        private DateTime _startedAt;
        public event System.EventHandler<ExecutionBlockedEventArgs> ExecutionBlocked;
        public event System.EventHandler<ExecutionBlockedEventArgs> ExecutionBlockFailed;

        public bool IsRunning => _running;

        /// <summary>
        /// Maps a file-identity key (volume, file index, length, last write time) to its lowercase
        /// hex SHA-256, so an unchanged image launched again is not read again.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _hashCache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Pids with an inspection in flight. An entry is added before the task is queued and
        /// removed in the task's finally, so repeated notifications for that pid in between are
        /// dropped.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> _pendingPids = new ConcurrentDictionary<int, byte>();
        private readonly ExecutionGateDiagnosticLimiter _diagnosticLimiter = new ExecutionGateDiagnosticLimiter();
        /// <summary>
        /// Serializes Start, Stop and the suspend step of an inspection, so Stop cannot complete
        /// between an inspection's last generation check and its suspend call.
        /// </summary>
        private readonly object _lock = new object();

        public ExecutionGate(SignatureDatabase signatures, ThreatActionEngine actions, AllowListManager allowList)
        {
            _signatures = signatures;
            _actions = actions;
            _allowList = allowList;
        }

        /// <summary>
        /// Returns at once if already running and throws once disposed. The generation and _running
        /// change only after the watcher has started. On any exception the partly built watcher is
        /// detached, stopped and disposed, and the error is logged rather than rethrown, leaving
        /// the gate stopped.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running) return;
                if (_disposed) throw new ObjectDisposedException(nameof(ExecutionGate));
                try
                {
                    var query = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");
                    _startWatcher = new ManagementEventWatcher(query);
                    _startWatcher.EventArrived += OnProcessStart;
                    _startWatcher.Start();
                    System.Threading.Interlocked.Increment(ref _runGeneration);
                    _running = true;
                    _startedAt = DateTime.UtcNow;
                    try { EventLogger.Instance.Info("ExecutionGate", "Started"); } catch { }
                }
                catch (Exception ex)
                {
                    try { EventLogger.Instance.Warning("ExecutionGate", "Start failed: " + ex.Message); } catch { }
                    try { _startWatcher.EventArrived -= OnProcessStart; } catch { }
                    try { _startWatcher.Stop(); } catch { }
                    try { _startWatcher.Dispose(); } catch { }
                    _startWatcher = null;
                    _running = false;
                }
            }
        }

        /// <summary>
        /// Acts whenever the gate is running or a watcher remains. It bumps the generation so
        /// pending inspections abandon their work, then tears the watcher down. Each teardown step
        /// is guarded on its own so one failure does not skip the rest.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_running && _startWatcher == null) return;
                _running = false;
                System.Threading.Interlocked.Increment(ref _runGeneration);
                try { _startWatcher.EventArrived -= OnProcessStart; } catch { }
                try { _startWatcher.Stop(); } catch { }
                try { _startWatcher.Dispose(); } catch { }
                _startWatcher = null;
                try { EventLogger.Instance.Info("ExecutionGate", "Stopped"); } catch { }
            }
        }

        /// <summary>
        /// Runs on the watcher's event thread, so it only filters the pid and hands it to a
        /// thread-pool task. The task's exceptions are swallowed, and its finally always clears the
        /// pending mark.
        /// </summary>
        private void OnProcessStart(object sender, EventArrivedEventArgs e)
        {
            if (!_running || _disposed) return;
            System.Threading.Interlocked.Increment(ref _observed);

            int pid = 0;
            // An unreadable ProcessID leaves pid at 0, which the following check drops together
            // with every pid up to 4.
            try { pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value); } catch { }
            if (pid <= 4) return;

            // Trust fast-path: our own processes are never inspected.
            if (SelfTrust.IsSelfProcess(pid)) return;

            // Read before queuing, so a task created just before Stop carries the old value and
            // exits at its first check.
            var generation = System.Threading.Interlocked.Read(ref _runGeneration);
            if (!IsRunCurrent(generation)) return;

            // Dedup: skip a pid whose inspection is already pending.
            if (!_pendingPids.TryAdd(pid, 0)) return;

            Task.Run(async () =>
            {
                try
                {
                    await InspectProcessAsync(pid, generation).ConfigureAwait(false);
                }
                catch { }
                finally
                {
                    byte unused;
                    _pendingPids.TryRemove(pid, out unused);
                }
            });
        }

        private bool IsRunCurrent(long generation)
        {
            return _running && !_disposed && generation == System.Threading.Interlocked.Read(ref _runGeneration);
        }

        /// <summary>
        /// Checks IsRunCurrent again after each step that can take time and before acting, so a
        /// stopped or restarted gate neither logs skips nor acts on stale results. Hashing,
        /// suspension and termination all use the identity captured here rather than the bare pid.
        /// </summary>
        private async Task InspectProcessAsync(int pid, long generation)
        {
            if (!IsRunCurrent(generation))
            {
                return;
            }

            RemediationProcessIdentity processIdentity;
            string processIdentityFailure;
            if (!RemediationSafety.TryCaptureProcess(pid, out processIdentity, out processIdentityFailure))
            {
                if (!IsRunCurrent(generation))
                {
                    return;
                }

                // A capture failure is counted as a skip, not as allowed, and no match counter
                // changes.
                RecordInspectionSkip(pid, processIdentityFailure);
                return;
            }

            if (!IsRunCurrent(generation))
            {
                return;
            }

            string path = processIdentity.ImagePath;

            string hash = null;
            // An exception while hashing is handled the same as a null result: the image counts as
            // unhashable.
            try { hash = GetOrComputeHash(processIdentity.ImageIdentity); } catch { }
            if (string.IsNullOrEmpty(hash))
            {
                if (!IsRunCurrent(generation))
                {
                    return;
                }

                RecordInspectionSkip(pid, "verified process image could not be hashed");
                return;
            }

            if (!IsRunCurrent(generation))
            {
                return;
            }

            // Returns without touching any counter, so such launches appear only in the observed
            // total, as with the self-process check earlier.
            if (SelfTrust.IsSelfHash(hash))
            {
                return;
            }

            // Per-install allow-list wins over the signature database.
            if (_allowList != null && _allowList.IsAllowed(path, hash))
            {
                System.Threading.Interlocked.Increment(ref _allowMatches);
                System.Threading.Interlocked.Increment(ref _allowed);
                return;
            }

            // Without a signature database nothing can match, and the launch falls through to the
            // allowed branch.
            if (_signatures != null && _signatures.ContainsHash(hash))
            {
                System.Threading.Interlocked.Increment(ref _sigMatches);
                var threat = new Models.ThreatInfo
                {
                    FilePath = path,
                    Hash = hash,
                    ThreatName = _signatures.GetThreatName(hash) ?? "Generic.Signature",
                    Severity = _signatures.GetSeverity(hash),
                    Type = _signatures.GetThreatType(hash),
                    DetectedAt = DateTime.Now,
                    Description = "Known-malicious hash observed after launch; exact-process containment was requested"
                };

                string suspendFailure;
                bool suspended;
                // The final generation check and the suspend call run under _lock, so Stop cannot
                // finish between them. A failed suspend does not prevent the quarantine attempt
                // that follows.
                lock (_lock)
                {
                    if (!IsRunCurrent(generation))
                    {
                        return;
                    }

                    suspended = RemediationSafety.TrySuspendProcess(processIdentity, out suspendFailure);
                }

                // Handle durable quarantine first; the exact process is terminated
                // only once an authenticated recovery copy has been committed.
                ThreatResponse response = null;
                string responseFailure = null;
                if (_actions != null)
                {
                    try
                    {
                        response = await _actions.HandleVerifiedThreatAsync(
                            threat,
                            processIdentity.ImageIdentity).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        responseFailure = ex.Message;
                    }
                }
                else
                {
                    responseFailure = "Threat action engine unavailable";
                }

                bool terminated = false;
                string terminateFailure = null;
                // A null response, whether from an exception or a missing engine, skips
                // termination and leaves the process paused or running.
                if (response != null && response.RecoveryCopyCommitted)
                {
                    terminated = RemediationSafety.TryTerminateProcess(processIdentity, out terminateFailure);
                }

                // Success means the process was terminated. Suspension or quarantine without
                // termination counts as a block failure.
                bool success = terminated;
                if (success) System.Threading.Interlocked.Increment(ref _blocked);
                else System.Threading.Interlocked.Increment(ref _blockFailures);

                // Null on success; otherwise an optional suspension failure followed by the first
                // response-level cause. Example: if the suspend succeeded and the engine returned
                // message M without a committed copy, the text is "No authenticated recovery copy
                // committed: M". Had the suspend also failed with S, "Suspension failed: S; "
                // comes first.
                var failureStage = success
                    ? null
                    : ((suspended ? string.Empty : "Suspension failed: " + suspendFailure + "; ") +
                       (response == null ? responseFailure :
                        (!response.RecoveryCopyCommitted
                            ? "No authenticated recovery copy committed: " + response.Message
                            : "Termination failed: " + terminateFailure)));
                // Reached only when success is false, so failureStage is non-null here. A non-null
                // queue record appends a note that the process stays paused; otherwise the queue's
                // failure text, or a default, is appended.
                if (suspended && !terminated)
                {
                    string queueFailure;
                    var durableRecord = PendingReviewQueue.QueueSuspendedProcessOrResume(
                        threat,
                        processIdentity,
                        failureStage,
                        out queueFailure);
                    failureStage += durableRecord != null
                        ? "; exact process remains paused in durable Pending Review"
                        : "; " + (queueFailure ?? "pending-remediation queue failed");
                }
                // Exactly one of the two events is raised per match, and subscriber exceptions are
                // swallowed so a handler cannot break the inspection task.
                try
                {
                    var args = new ExecutionBlockedEventArgs
                    {
                        Pid = pid,
                        ProcessPath = path,
                        Hash = hash,
                        Threat = threat,
                        Suspended = suspended,
                        Terminated = terminated,
                        RecoveryCopyCommitted = response?.RecoveryCopyCommitted ?? false,
                        SourceRemoved = response?.SourceRemoved ?? false,
                        Success = success,
                        Failure = failureStage
                    };
                    if (success) ExecutionBlocked?.Invoke(this, args);
                    else ExecutionBlockFailed?.Invoke(this, args);
                }
                catch { }

                try
                {
                    // Logs at Warning for a full block and at Error otherwise. The hash is cut to
                    // 16 characters, which the 64-character SHA-256 hex string always allows.
                    EventLogger.Instance.Log(
                        success ? LogLevel.Warning : LogLevel.Error,
                        nameof(ExecutionGate),
                        (success ? "Blocked" : "Containment incomplete for") + " " + Path.GetFileName(path) +
                        " pid=" + pid + " hash=" + hash.Substring(0, 16) +
                        (success ? string.Empty : "; " + failureStage));
                }
                catch { }
            }
            else
            {
                // The hash matched neither the allow-list nor any signature, or no signature
                // database is present, so the launch counts as allowed.
                System.Threading.Interlocked.Increment(ref _allowed);
            }
        }

        /// <summary>
        /// Returns the cached hash when the identity key is unchanged. Otherwise it opens the path
        /// for reading with read sharing and confirms, through MatchesOpenFile, that the open file
        /// matches the captured identity. It returns null on a mismatch or any exception. Example:
        /// volume 0x1A2B, index 5, length 1000 and write time T give the key
        /// "00001A2B:0000000000000005:1000:T".
        /// </summary>
        private string GetOrComputeHash(RemediationFileIdentity identity)
        {
            if (identity == null)
            {
                return null;
            }

            var cacheKey = identity.VolumeSerialNumber.ToString("X8") + ":" +
                           identity.FileIndex.ToString("X16") + ":" +
                           identity.Length + ":" +
                           identity.LastWriteFileTimeUtc;

            if (_hashCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            try
            {
                using (var sha = SHA256.Create())
                using (var fs = new FileStream(
                    identity.FullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    string failure;
                    if (!RemediationSafety.MatchesOpenFile(fs, identity, out failure))
                    {
                        return null;
                    }

                    var bytes = sha.ComputeHash(fs);
                    // Checked again after reading, so the hash is counted and cached only when the
                    // file still matched the captured identity once hashing finished.
                    if (!RemediationSafety.MatchesOpenFile(fs, identity, out failure))
                    {
                        return null;
                    }

                    System.Threading.Interlocked.Increment(ref _hashed);

                    var sb = new System.Text.StringBuilder(bytes.Length * 2);
                    for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
                    var hash = sb.ToString();

                    _hashCache[cacheKey] = hash;
                    // Past 4096 entries, 1024 keys are removed in the dictionary's enumeration
                    // order. ConcurrentDictionary does not define that order, so which entries go
                    // is unspecified.
                    if (_hashCache.Count > 4096)
                    {
                        foreach (var key in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(_hashCache.Keys, 1024)))
                        {
                            _hashCache.TryRemove(key, out _);
                        }
                    }
                    return hash;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Always counts the skip, but logs only when the limiter admits the entry, at most 12 per
        /// rolling minute. An admitted entry reports the suppressed count the limiter returns. The
        /// failure text is flattened to one line, capped at 512 characters, and replaced by a
        /// default when blank.
        /// </summary>
        private void RecordInspectionSkip(int pid, string failure)
        {
            System.Threading.Interlocked.Increment(ref _inspectionSkips);
            int priorSuppressed;
            if (!_diagnosticLimiter.TryReserve(DateTime.UtcNow, out priorSuppressed))
            {
                return;
            }

            try
            {
                var safeFailure = string.IsNullOrWhiteSpace(failure)
                    ? "identity unavailable"
                    : failure.Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (safeFailure.Length > 512)
                {
                    safeFailure = safeFailure.Substring(0, 512);
                }

                var suppression = priorSuppressed > 0
                    ? "; suppressed " + priorSuppressed +
                      " additional diagnostics in the preceding rolling minute"
                    : string.Empty;

                EventLogger.Instance.Info(
                    nameof(ExecutionGate),
                    "Transient process inspection skipped pid=" + pid + ": " +
                    safeFailure + suppression);
            }
            catch { }
        }

        /// <summary>
        /// Each counter is read atomically but not together with the others. A snapshot taken
        /// during an inspection can show a signature match before the matching block or failure
        /// count. StartedAt keeps the last Start time even after Stop.
        /// </summary>
        public ExecutionGateStats GetStats()
        {
            return new ExecutionGateStats
            {
                TotalProcessesObserved = System.Threading.Interlocked.Read(ref _observed),
                TotalHashesComputed = System.Threading.Interlocked.Read(ref _hashed),
                TotalBlocked = System.Threading.Interlocked.Read(ref _blocked),
                TotalBlockFailures = System.Threading.Interlocked.Read(ref _blockFailures),
                TotalAllowed = System.Threading.Interlocked.Read(ref _allowed),
                TotalSignatureMatches = System.Threading.Interlocked.Read(ref _sigMatches),
                TotalAllowListMatches = System.Threading.Interlocked.Read(ref _allowMatches),
                TotalInspectionSkips = System.Threading.Interlocked.Read(ref _inspectionSkips),
                SuppressedInspectionSkipLogs = _diagnosticLimiter.SuppressedCount,
                StartedAt = _startedAt
            };
        }

        /// <summary>
        /// Sets _disposed before calling Stop, so new notifications and in-flight inspections fail
        /// their checks and a later Start throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }

    /// <summary>
    /// Wraps a sliding-window gate that admits at most MaximumEntriesPerMinute entries in any
    /// one-minute window. SuppressedCount passes the gate's refused-entry count through to
    /// GetStats.
    /// </summary>
    internal sealed class ExecutionGateDiagnosticLimiter
    {
        internal const int MaximumEntriesPerMinute = 12;
        private readonly SlidingWindowAdmissionGate _gate =
            new SlidingWindowAdmissionGate(MaximumEntriesPerMinute, TimeSpan.FromMinutes(1));

        internal bool TryReserve(DateTime observedAtUtc, out int priorSuppressed)
        {
            return _gate.TryReserve(observedAtUtc, out priorSuppressed);
        }

        internal long SuppressedCount => _gate.SuppressedCount;
    }
}
