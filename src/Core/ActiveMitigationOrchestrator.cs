/*
 * Runs one threat through a fixed mitigation sequence and returns a MitigationResult whose Steps
 * list holds each stage as a (step, success, message) tuple. When a pid is given, the process is
 * first bound to an exact identity and checked against the threat's file. Only then may it be
 * suspended, passed to the action engine as a verified threat, and terminated, and termination
 * also waits for a committed recovery copy. The outcome goes to the integrity ledger. A process
 * left suspended but not terminated is parked in the pending review queue in the finally block,
 * before the completion event fires.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Core.KernelProtection;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Executes the recovery-first mitigation chain for a detected threat:
    /// verify process identity → suspend → quarantine → terminate →
    /// log → notify. On failure of any single step the chain
    /// continues — partial mitigation is strictly better than abort.
    /// </summary>
    public class ActiveMitigationOrchestrator
    {
        /// <summary>
        /// Both dependencies are null-checked before use, so either may be null; a null engine
        /// produces a failed Quarantine step rather than an exception.
        /// </summary>
        private readonly ThreatActionEngine _actions;
        private readonly MerkleIntegrityLedger _ledger;
        /// <summary>
        /// Both counters change only through Interlocked, so concurrent ExecuteAsync calls and
        /// readers see consistent 64-bit values.
        /// </summary>
        private long _mitigationsRun;
        private long _mitigationsSuccessful;

        /// <summary>Fires once per completed mitigation.</summary>
        public event EventHandler<MitigationResult>? MitigationCompleted;

        public long TotalMitigations => Interlocked.Read(ref _mitigationsRun);
        public long SuccessfulMitigations => Interlocked.Read(ref _mitigationsSuccessful);

        public ActiveMitigationOrchestrator(ThreatActionEngine actions, MerkleIntegrityLedger ledger)
        {
            _actions = actions;
            _ledger = ledger;
        }

        /// <summary>
        /// Run a mitigation chain for a threat. Pass pid=0 if the
        /// caller does not know the offending process id.
        /// Returns the full result with per-step status.
        /// </summary>
        public async Task<MitigationResult> ExecuteAsync(
            ThreatInfo? threat,
            int pid = 0,
            CancellationToken ct = default)
        {
            var result = new MitigationResult
            {
                Threat = threat,
                TargetPid = pid,
                StartedAt = DateTime.Now,
            };
            // The run counter rises on entry, before any check, so refused or cancelled chains
            // still count toward TotalMitigations.
            Interlocked.Increment(ref _mitigationsRun);


            // A pid of zero or below skips all process work: no identity capture, suspend,
            // termination or pending review. FullySuccessful then depends only on the file
            // outcome.
            bool processRequested = pid > 0;
            RemediationProcessIdentity? processIdentity = null;
            string? processIdentityFailure = null;
            string? threatFileFailure = null;
            if (processRequested)
            {
                // On failure processIdentity stays null, so every later process step is skipped
                // and termination is refused with this same failure text.
                if (!RemediationSafety.TryCaptureProcess(pid, out processIdentity, out processIdentityFailure))
                {
                    result.Steps.Add((MitigationStep.Suspend, false,
                        "Process action refused because exact identity could not be proven: " + processIdentityFailure));
                }
                else if (threat == null ||
                         !RemediationSafety.TryCaptureFile(threat.FilePath, out var threatFileIdentity, out threatFileFailure) ||
                         !RemediationSafety.SameFile(processIdentity!.ImageIdentity, threatFileIdentity))
                {
                    // The identity is discarded when the process image is not the same file as the
                    // threat's path, so that process is never suspended or terminated. The threat
                    // then goes through the unverified handler.
                    processIdentityFailure = threat == null
                        ? "threat metadata was not supplied"
                        : "PID image does not match the verified threat file" + (string.IsNullOrWhiteSpace(threatFileFailure) ? string.Empty : ": " + threatFileFailure);
                    processIdentity = null;
                    result.Steps.Add((MitigationStep.Suspend, false,
                        "Process action refused: " + processIdentityFailure));
                }
            }

            bool suspended = false;
            bool terminated = false;
            bool recoveryCommitted = false;
            bool sourceRemoved = false;
            try
            {
                // Cancellation here throws into the outer catch, which records a failed Complete
                // step; nothing is suspended yet, so the finally block queues nothing.
                ct.ThrowIfCancellationRequested();

                if (processIdentity != null)
                {
                    // Suspension happens before the action engine runs, so the process is paused
                    // while the engine handles its file.
                    suspended = RemediationSafety.TrySuspendProcess(processIdentity, out var suspendFailure);
                    result.Steps.Add((MitigationStep.Suspend, suspended,
                        suspended ? "Exact process identity suspended" : "Suspension failed: " + suspendFailure));
                }

                // Threat action engine
                ThreatResponse? r = null;
                if (_actions != null && threat != null)
                {
                    try
                    {
                        // A verified identity is passed to HandleVerifiedThreatAsync so the engine
                        // acts on the matched image; otherwise the plain handler gets only the
                        // threat metadata.
                        r = processIdentity == null
                            ? await _actions.HandleThreatAsync(threat, ct).ConfigureAwait(false)
                            : await _actions.HandleVerifiedThreatAsync(threat, processIdentity.ImageIdentity, ct: ct).ConfigureAwait(false);
                        // These two flags drive termination, the ledger text and FullySuccessful;
                        // if the engine throws, both stay false.
                        recoveryCommitted = r.RecoveryCopyCommitted;
                        sourceRemoved = r.SourceRemoved;
                        result.SnapshotPath = r.RecoveryPath;
                        result.DigestHex = r.CapturedFileHash;
                        result.Steps.Add((MitigationStep.Snapshot, recoveryCommitted,
                            recoveryCommitted ? "Authenticated quarantine recovery copy committed at " + r.RecoveryPath : "No recovery copy was committed"));
                        result.Steps.Add((MitigationStep.HashCompute, !string.IsNullOrWhiteSpace(r.CapturedFileHash),
                            r.CapturedFileHash ?? "No committed-file digest"));
                        // Quarantine succeeds only when a recovery copy was committed and the
                        // source was removed. For example, committed=true and removed=false gives
                        // a successful Snapshot step but a failed Quarantine step.
                        result.Steps.Add((MitigationStep.Quarantine, recoveryCommitted && sourceRemoved, r.Message));
                        // The ExecutionBlock step is added only when a block committed or the
                        // failure code contains "block" in any case.
                        if (r.ExecutionBlocked || (!string.IsNullOrWhiteSpace(r.FailureCode) && r.FailureCode.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            result.Steps.Add((MitigationStep.ExecutionBlock, r.ExecutionBlocked,
                                r.ExecutionBlocked ? "Execute deny committed for the verified file" : "Execute deny did not commit: " + r.Message));
                        }
                    }
                    catch (Exception ex)
                    {
                        // An engine exception becomes a failed Quarantine step; termination then
                        // refuses because recoveryCommitted is still false.
                        result.Steps.Add((MitigationStep.Quarantine, false, ex.Message));
                    }
                }
                else
                {
                    result.Steps.Add((MitigationStep.Quarantine, false,
                        _actions == null ? "Threat action engine unavailable" : "Threat metadata unavailable"));
                }

                // Process termination only after a complete recovery copy exists.
                if (processRequested)
                {
                    // Termination needs both a proven identity and a committed recovery copy.
                    // Without either, a suspended process stays paused and is handed to pending
                    // review in finally.
                    if (processIdentity == null)
                    {
                        result.Steps.Add((MitigationStep.ProcessTerminate, false,
                            "Termination refused: " + (processIdentityFailure ?? "process identity unavailable")));
                    }
                    else if (!recoveryCommitted)
                    {
                        result.Steps.Add((MitigationStep.ProcessTerminate, false,
                            "Termination refused because no authenticated recovery copy was committed"));
                    }
                    else
                    {
                        terminated = RemediationSafety.TryTerminateProcess(processIdentity, out var terminateFailure);
                        result.Steps.Add((MitigationStep.ProcessTerminate, terminated,
                            terminated ? "Exact process identity terminated and exit observed" : "Termination failed: " + terminateFailure));
                    }
                }


                // Ledger append
                if (_ledger != null)
                {
                    try
                    {
                        // The entry is written for failed chains too, carrying the digest ("-"
                        // when none) and the recovery, removal and termination flags; a throw only
                        // fails the LedgerLog step.
                        _ledger.Append("mitigation",
                            $"{threat?.ThreatName ?? "threat"} pid={pid}",
                            $"digest={result.DigestHex ?? "-"}; recovery={recoveryCommitted}; sourceRemoved={sourceRemoved}; terminated={terminated}");
                        result.Steps.Add((MitigationStep.LedgerLog, true, "Recorded"));
                    }
                    catch (Exception ex)
                    {
                        result.Steps.Add((MitigationStep.LedgerLog, false, ex.Message));
                    }
                }
                else
                {
                    result.Steps.Add((MitigationStep.LedgerLog, false, "Integrity ledger unavailable"));
                }

                // Notify
                var notifyAvailable = MitigationCompleted != null;
                // NotifyUser records only whether a subscriber exists now; the event itself is
                // raised later in finally.
                result.Steps.Add((MitigationStep.NotifyUser, notifyAvailable,
                    notifyAvailable ? "Completion event subscriber present" : "No completion event subscriber"));

                // Full success needs recovery and source removal and, when a pid was requested, a
                // verified identity that was both suspended and terminated. For example, pid=0
                // with both file flags true succeeds, while a refused identity fails even if the
                // file was quarantined.
                result.FullySuccessful = recoveryCommitted && sourceRemoved &&
                    (!processRequested || (processIdentity != null && suspended && terminated));
                result.Steps.Add((MitigationStep.Complete, result.FullySuccessful,
                    result.FullySuccessful
                        ? "Recovery-first mitigation chain complete"
                        : "Mitigation chain incomplete; inspect failed steps"));
            }
            catch (Exception ex)
            {
                // Reached on cancellation or on a throw outside the guarded sub-steps; a logging
                // failure is swallowed so it cannot replace this outcome.
                result.FullySuccessful = false;
                result.Steps.Add((MitigationStep.Complete, false, ex.Message));
                try { EventLogger.Instance.Warning("Mitigation", $"Chain failed: {ex.Message}"); } catch { }
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so a process this chain paused
                // but did not kill is always handed to the queue. When queuing returns null, the
                // step text reports the emergency resume and its failure reason.
                if (suspended && !terminated && processIdentity != null)
                {
                    string? resumeFailure = null;
                    string reason = recoveryCommitted
                        ? "Recovery committed, but exact process termination did not complete"
                        : "No authenticated recovery copy committed; consumer decision required";
                    var queued = PendingReviewQueue.QueueSuspendedProcessOrResume(threat, processIdentity, reason, out resumeFailure);
                    result.Steps.Add((MitigationStep.PendingReview, queued != null,
                        queued != null ? "Exact process remains paused in durable Pending Review" : "Pending review unavailable; emergency resume attempted: " + resumeFailure));
                }
                result.CompletedAt = DateTime.Now;
                // The counter and event come after the pending-review step, so subscribers see the
                // final Steps list.
                if (result.FullySuccessful) Interlocked.Increment(ref _mitigationsSuccessful);

                // Subscriber exceptions are swallowed so the result is still returned.
                try { MitigationCompleted?.Invoke(this, result); } catch { }

                try
                {
                    // Logs successful steps over total steps, for example 7/9.
                    EventLogger.Instance.Info("Mitigation",
                        $"Completed chain for {threat?.ThreatName}: {result.Steps.Count(s => s.Item2)}/{result.Steps.Count} steps ok");
                }
                catch { }
            }

            return result;
        }
    }
}
