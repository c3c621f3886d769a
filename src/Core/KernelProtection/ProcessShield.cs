/*
 * Hardens the current Windows process by replacing its DACL and requesting four mitigation
 * policies, then proves the outcome through an independent readback that must finish within
 * VerificationTimeout. Start runs one round synchronously and arms a Timer only if the exact DACL
 * was read back. Each tick repeats the round, publishes it under _lock and, when the DACL is
 * verified, checks for handle spikes and an attached debugger, raising TamperDetected. A lifecycle
 * generation counter keeps a late tick from publishing into a stopped or restarted shield.
 * _tickGate keeps ticks from overlapping, and a single tracked readback task keeps native
 * readbacks from piling up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core.KernelProtection
{
    public class ProcessShield : IDisposable
    {
        /// <summary>
        /// Number of mitigation policies that are requested and read back; coverage counts and
        /// messages are reported as "N of" this value.
        /// </summary>
        internal const int ExpectedMitigationPolicyCount = 4;
        /// <summary>
        /// Upper bound on the descriptor length accepted from the size query; a zero or larger
        /// length fails the readback.
        /// </summary>
        private const int MaximumSecurityDescriptorBytes = 64 * 1024;
        private const int ErrorInsufficientBuffer = 122;
        private const uint OwnerSecurityInformation = 0x00000001;
        private const uint DaclSecurityInformation = 0x00000004;
        /// <summary>
        /// These masks are both written by the setters and required in full on readback; a policy
        /// counts only if every bit of its mask is present.
        /// </summary>
        private const uint DepRequiredFlags = 0x00000001;
        private const uint AslrRequiredFlags = 0x00000003;
        private const uint ImageLoadRequiredFlags = 0x00000001;
        private const uint StrictHandleRequiredFlags = 0x00000003;

        private Timer _timer;
        private readonly object _lock = new object();
        private readonly object _readbackLock = new object();
        private volatile bool _running;
        private bool _disposed;
        private readonly Func<bool> _applyProcessDacl;
        private readonly Func<int> _applyMitigationPolicies;
        private readonly Func<ProcessShieldReadbackResult> _readbackCoverage;
        /// <summary>
        /// The one readback task allowed at a time, guarded by _readbackLock; after a timeout it is
        /// kept here so the next round refuses to start another.
        /// </summary>
        private Task<ProcessShieldReadbackResult> _readbackInFlight;
        /// <summary>
        /// Token owner SID, looked up once and then reused when building the expected descriptor.
        /// </summary>
        private SecurityIdentifier _expectedOwner;
        private string _coverageDetail = "Process hardening has not been independently verified.";
        /// <summary>
        /// Stored as ticks so Interlocked can read and write them without taking _lock.
        /// </summary>
        private long _reapplyIntervalTicks = TimeSpan.FromSeconds(12).Ticks;
        private long _verificationTimeoutTicks = TimeSpan.FromSeconds(2).Ticks;
        private bool _daclVerified;
        private ProcessShieldMitigationCoverage _mitigationCoverage;
        private int _mitigationSetterSuccessCount;
        /// <summary>
        /// 1 while a timer round is executing and 0 otherwise; OnTick claims it with
        /// Interlocked.Exchange, and Start refuses to begin while it is held.
        /// </summary>
        private int _tickGate;
        private string _lastRuntimeError;

        private long _tamperAttempts;
        /// <summary>
        /// Incremented by every Start and Stop; a tick records it before its round and publishes
        /// only if it is still unchanged afterwards.
        /// </summary>
        private long _lifecycleGeneration;
        /// <summary>
        /// Zero until the first verified tick, so the first handle check only records a baseline.
        /// </summary>
        private int _lastHandleCount;

        public TimeSpan ReapplyInterval
        {
            // Start reads this once to arm the timer, so a change takes effect only at the next
            // Start.
            get => TimeSpan.FromTicks(Interlocked.Read(ref _reapplyIntervalTicks));
            set => Interlocked.Exchange(ref _reapplyIntervalTicks, value.Ticks);
        }

        public TimeSpan VerificationTimeout
        {
            // Read afresh in every round through TryGetVerificationTimeoutMilliseconds, so a
            // change applies to the next readback.
            get => TimeSpan.FromTicks(Interlocked.Read(ref _verificationTimeoutTicks));
            set => Interlocked.Exchange(ref _verificationTimeoutTicks, value.Ticks);
        }

        public event EventHandler<TamperAttempt> TamperDetected;

        /// <summary>
        /// Each property takes its own snapshot, so two properties read one after the other may
        /// come from different rounds; CaptureRuntimeHealth gives one consistent view.
        /// </summary>
        public bool IsRunning => CaptureRuntimeHealth().IsRunning;
        public bool RuntimeReady => CaptureRuntimeHealth().RuntimeReady;
        public bool IsHealthy => CaptureRuntimeHealth().IsHealthy;
        public int MitigationPoliciesApplied => CaptureRuntimeHealth().MitigationPoliciesVerified;
        public string LastRuntimeError => CaptureRuntimeHealth().LastRuntimeError;
        public string CoverageDetail => CaptureRuntimeHealth().CoverageDetail;
        public long TamperAttempts => Interlocked.Read(ref _tamperAttempts);

        /// <summary>
        /// All published fields are copied under _lock, so the snapshot always describes a single
        /// round.
        /// </summary>
        public ProcessShieldRuntimeSnapshot CaptureRuntimeHealth()
        {
            lock (_lock)
            {
                return new ProcessShieldRuntimeSnapshot(
                    _running,
                    _daclVerified,
                    _mitigationCoverage,
                    _mitigationSetterSuccessCount,
                    _lastRuntimeError,
                    _coverageDetail);
            }
        }

        public ProcessShield() : this(null, null, null)
        {
        }

        internal ProcessShield(
            Func<bool> applyProcessDacl,
            Func<int> applyMitigationPolicies,
            Func<ProcessShieldReadbackResult> readbackCoverage)
        {
            // Null delegates fall back to the native implementations in this class; the internal
            // constructor lets tests supply fakes for all three steps.
            _applyProcessDacl = applyProcessDacl ?? ApplyProcessDacl;
            _applyMitigationPolicies = applyMitigationPolicies ?? ApplyMitigationPolicies;
            _readbackCoverage = readbackCoverage ?? ReadNativeCoverage;
        }

        public void Start()
        {
            lock (_lock)
            {
                // An already running shield returns before the disposed check.
                if (_running) return;
                if (_disposed) throw new ObjectDisposedException(nameof(ProcessShield));

                TimeSpan reapplyInterval = ReapplyInterval;
                // An invalid interval or timeout throws ArgumentOutOfRangeException out of Start
                // before any state changes.
                ValidateIntervals(reapplyInterval, VerificationTimeout);
                // Bumping the generation invalidates any tick that captured the previous value.
                _lifecycleGeneration++;
                _lastRuntimeError = null;
                _daclVerified = false;
                _mitigationCoverage = ProcessShieldMitigationCoverage.None;
                _mitigationSetterSuccessCount = 0;
                _coverageDetail = "Process hardening has not been independently verified.";

                // A previous timer callback can still own the gate if Stop/Start is
                // called around the timer boundary. Never let that late round mutate
                // a newly armed lifecycle.
                if (Volatile.Read(ref _tickGate) != 0)
                {
                    _lastRuntimeError = "A previous process-shield verification round is still in flight; a new lifecycle was not started concurrently.";
                    _coverageDetail = "Exact process hardening is unverified. " + _lastRuntimeError;
                    try
                    {
                        Logging.EventLogger.Instance.Warning(
                            nameof(ProcessShield),
                            _lastRuntimeError);
                    }
                    catch
                    {
                    }
                    // Leaves _running false with no timer armed; the published state says why, and
                    // the caller must call Start again.
                    return;
                }

                // A failure to enable SeDebugPrivilege is ignored; EnablePrivilege itself also
                // returns quietly when a token call fails.
                try { EnablePrivilege("SeDebugPrivilege"); } catch { }

                // This first round runs on the caller's thread while _lock is held, so snapshot
                // readers wait for the setters and for up to one verification timeout of readback.
                ProtectionRoundResult initialRound = RunProtectionRound(false);
                PublishRoundLocked(initialRound);
                if (!initialRound.DaclVerified)
                {
                    // Do not arm a mitigation-only monitor after DACL proof failed.
                    try
                    {
                        Logging.EventLogger.Instance.Warning(
                            nameof(ProcessShield),
                            _lastRuntimeError);
                    }
                    catch
                    {
                    }
                    // The failed round stays published for readers, and _running remains false, so
                    // no timer ever runs rounds without a verified DACL.
                    return;
                }

                Timer timer = null;
                try
                {
                    // The timer is created with an infinite due time and only armed by Change
                    // below, so the first tick arrives one full interval after Start.
                    timer = new Timer(OnTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    _timer = timer;
                    _running = true;
                    // Change returning false is turned into an exception, so it goes through the
                    // same rollback as a constructor failure.
                    if (!timer.Change(reapplyInterval, reapplyInterval))
                        throw new InvalidOperationException("The process-shield verification timer could not be armed.");

                    try
                    {
                        Logging.EventLogger.Instance.Info(
                            nameof(ProcessShield),
                            "Armed after exact DACL readback; Windows verified "
                            + CountVerifiedMitigations(_mitigationCoverage)
                            + " of " + ExpectedMitigationPolicyCount.ToString()
                            + " mitigation policies");
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    // Rollback: no timer is left armed, and every coverage claim from the initial
                    // round is withdrawn.
                    _running = false;
                    _timer = null;
                    try { timer?.Dispose(); } catch { }
                    _daclVerified = false;
                    _mitigationCoverage = ProcessShieldMitigationCoverage.None;
                    _mitigationSetterSuccessCount = 0;
                    _lastRuntimeError = "Process-shield runtime startup failed: " + ex.GetBaseException().Message;
                    _coverageDetail = "Process hardening is not resident. " + _lastRuntimeError;
                    try { Logging.EventLogger.Instance.Warning(nameof(ProcessShield), _lastRuntimeError); } catch { }
                }
            }
        }

        /// <summary>
        /// Can be called when not running; it still bumps the generation and withdraws coverage,
        /// but only logs when a running shield was actually stopped.
        /// </summary>
        public void Stop()
        {
            Timer timerToDispose;
            bool stoppedRunningState;
            lock (_lock)
            {
                // A tick already past its first check will see a different generation after its
                // round and will discard the result.
                _lifecycleGeneration++;
                stoppedRunningState = _running;
                _running = false;
                timerToDispose = _timer;
                _timer = null;
                // Once no timer can prove a fresh target state, never retain stale coverage.
                _daclVerified = false;
                _mitigationCoverage = ProcessShieldMitigationCoverage.None;
                _mitigationSetterSuccessCount = 0;
                _coverageDetail = "Process-shield monitoring is stopped; no current coverage claim is published. Stopping the verifier does not attempt to weaken the process DACL or irreversible Windows mitigation state.";
            }
            // Timer.Dispose does not wait for a callback already in progress, which is why the
            // generation check in OnTick is needed; disposal happens outside _lock.
            try { timerToDispose?.Dispose(); } catch { }
            if (stoppedRunningState)
            {
                try { Logging.EventLogger.Instance.Info(nameof(ProcessShield), "Disarmed"); } catch { }
            }
        }

        private void OnTick(object state)
        {
            long generation;
            lock (_lock)
            {
                if (!_running) return;
                // The generation is recorded under the lock together with the running check, so
                // both describe the same lifecycle.
                generation = _lifecycleGeneration;
            }
            // Timer callbacks run on thread-pool threads and can overlap when a round outlasts the
            // interval; a second callback returns at once instead of running a parallel round.
            if (Interlocked.Exchange(ref _tickGate, 1) != 0) return;
            try
            {
                ProtectionRoundResult round = RunProtectionRound(true);

                lock (_lock)
                {
                    // A round that finishes after Stop or a restart is dropped rather than written
                    // over the newer lifecycle's state.
                    if (!_running || generation != _lifecycleGeneration) return;
                    PublishRoundLocked(round);
                }

                // A warning is logged whenever the DACL is unproven or any problem text was
                // produced, including missing mitigations.
                if (!round.DaclVerified || !string.IsNullOrWhiteSpace(round.RuntimeError))
                {
                    try
                    {
                        Logging.EventLogger.Instance.Warning(
                            nameof(ProcessShield),
                            round.RuntimeError);
                    }
                    catch
                    {
                    }
                }

                // Handle and debugger checks run only after the exact process DACL
                // has just been reasserted and read back.
                if (round.DaclVerified)
                {
                    // Each check runs in its own try, so a failure in one does not skip the other
                    // or escape the timer callback.
                    try { CheckHandleTampering(); } catch { }
                    try { CheckDebuggerAttached(); } catch { }
                }
            }
            finally { Volatile.Write(ref _tickGate, 0); }
        }

        /// <summary>
        /// Runs one tick on the calling thread; it does nothing unless the shield is running.
        /// </summary>
        internal void ReapplyNowForTests()
        {
            OnTick(null);
        }

        /// <summary>
        /// One round: apply the DACL, then (only if that succeeded) the mitigation policies, then
        /// read both back independently. The round is built without touching shared state, so the
        /// caller decides whether to publish it.
        /// </summary>
        private ProtectionRoundResult RunProtectionRound(bool isReapply)
        {
            bool daclSetterSucceeded = false;
            string daclSetterFailure = null;
            int mitigationSetterSuccessCount = 0;
            string mitigationSetterFailure = null;
            BoundedReadbackOutcome boundedReadback;
            ProcessShieldReadbackResult readbackEvidence;
            bool daclVerified;
            ProcessShieldMitigationCoverage mitigationCoverage;
            string runtimeError;
            string coverageDetail;

            try
            {
                // The DACL is applied first; a false return and an exception both leave
                // daclSetterSucceeded false, with a message that says whether this was the first
                // application or a reapply.
                daclSetterSucceeded = _applyProcessDacl();
                if (!daclSetterSucceeded)
                {
                    daclSetterFailure = isReapply
                        ? "Process DACL reapplication failed; Windows did not confirm the setter."
                        : "Process DACL application failed; Windows did not confirm the setter.";
                }
            }
            catch (Exception ex)
            {
                daclSetterFailure = (isReapply
                    ? "Process DACL reapplication failed: "
                    : "Process DACL application failed: ") + ex.GetBaseException().Message;
            }

            if (daclSetterSucceeded)
            {
                try
                {
                    // The setter count only feeds messages and is clamped: a fake returning 7 is
                    // recorded as 4, and one returning -1 as 0.
                    mitigationSetterSuccessCount = Math.Max(0, Math.Min(ExpectedMitigationPolicyCount, _applyMitigationPolicies()));
                }
                catch (Exception ex)
                {
                    mitigationSetterFailure = "Process mitigation setter failed: " + ex.GetBaseException().Message;
                }
            }

            // The readback runs even when the DACL setter failed, so mitigation coverage is still
            // measured and reported.
            boundedReadback = ReadbackWithinDeadline();
            readbackEvidence = boundedReadback.Result;

            // Process DACL alone is necessary but not sufficient. Re-open the
            // current process object in a fresh bounded readback and require
            // every expected entry before the runtime remains eligible for claims.
            daclVerified = daclSetterSucceeded
                && readbackEvidence != null
                && readbackEvidence.DaclVerified;
            // Mitigation coverage comes only from Windows readback; the setter count never adds
            // coverage.
            mitigationCoverage = readbackEvidence == null
                ? ProcessShieldMitigationCoverage.None
                : readbackEvidence.MitigationCoverage;
            runtimeError = BuildRuntimeError(daclSetterSucceeded, daclSetterFailure,
                mitigationSetterSuccessCount, mitigationSetterFailure,
                readbackEvidence, boundedReadback.Failure);
            // The detail text is built from the verified values and the error text, so it always
            // matches what is published.
            coverageDetail = BuildCoverageDetail(daclVerified, mitigationCoverage, runtimeError);

            return new ProtectionRoundResult(
                daclVerified,
                mitigationCoverage,
                mitigationSetterSuccessCount,
                runtimeError,
                coverageDetail);
        }

        private BoundedReadbackOutcome ReadbackWithinDeadline()
        {
            int timeoutMilliseconds;
            string policyFailure;
            // An unusable timeout fails the round without starting a readback task.
            if (!TryGetVerificationTimeoutMilliseconds(out timeoutMilliseconds, out policyFailure))
                return BoundedReadbackOutcome.Failed(policyFailure);

            Task<ProcessShieldReadbackResult> task;
            lock (_readbackLock)
            {
                // Only one readback may exist at a time; a completed predecessor is observed and
                // released, and an unfinished one makes this round fail without another native
                // call.
                if (_readbackInFlight != null)
                {
                    if (!_readbackInFlight.IsCompleted)
                    {
                        return BoundedReadbackOutcome.Failed(
                            "A previous process-hardening readback is still in flight; DACL authority and mitigation coverage were not re-verified.");
                    }

                    ObserveCompletedReadback(_readbackInFlight);
                    _readbackInFlight = null;
                }

                // LongRunning asks for a dedicated thread, so a blocked native readback does not
                // hold a pool thread; DenyChildAttach keeps tasks it creates from attaching to it.
                task = Task.Factory.StartNew(
                    _readbackCoverage,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default);

                // Keep the singular late readback explicitly observed if callers
                // abandon their bounded wait until a later scheduler turn.
                task.ContinueWith(
                    delegate (Task<ProcessShieldReadbackResult> completed)
                    {
                        // NotOnRanToCompletion together with NotOnCanceled leaves only the faulted
                        // case; reading Exception marks the fault as observed even if no waiter
                        // ever returns for it.
                        AggregateException ignored = completed.Exception;
                        if (ignored != null) ignored.GetBaseException();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion
                        | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                _readbackInFlight = task;
            }

            bool completedInTime;
            try
            {
                // Wait returns false on timeout and throws AggregateException if the task faulted
                // within the deadline.
                completedInTime = task.Wait(timeoutMilliseconds);
            }
            catch (AggregateException ex)
            {
                // The faulted task has completed, so it is released at once and the next round can
                // start a fresh readback.
                ClearCompletedReadback(task);
                return BoundedReadbackOutcome.Failed(
                    "Windows process-hardening readback failed: "
                    + ex.GetBaseException().Message);
            }
            if (!completedInTime)
            {
                // Do not cancel or release the task yet. A subsequent round is
                // fail-closed while it remains owned, avoiding concurrent P/Invoke pile-up.
                return BoundedReadbackOutcome.Failed(
                    "Windows process-hardening readback exceeded the "
                    + timeoutMilliseconds.ToString()
                    + " ms verification deadline; coverage was revoked.");
            }

            try
            {
                // The task completed within the deadline; a null result counts as a failure, not
                // as empty coverage.
                ProcessShieldReadbackResult result = task
                    .GetAwaiter()
                    .GetResult();
                return result == null
                    ? BoundedReadbackOutcome.Failed("Windows process-hardening readback returned no evidence.")
                    : BoundedReadbackOutcome.Completed(result);
            }
            catch (Exception ex)
            {
                return BoundedReadbackOutcome.Failed(
                    "Windows process-hardening readback failed: "
                    + ex.GetBaseException().Message);
            }
            finally
            {
                // Releases the slot only for this task and only once it has completed, which is
                // always the case on this path.
                ClearCompletedReadback(task);
            }
        }

        /// <summary>
        /// The reference check means an older round can never release a newer task that replaced
        /// it.
        /// </summary>
        private void ClearCompletedReadback(Task<ProcessShieldReadbackResult> task)
        {
            lock (_readbackLock)
            {
                if (ReferenceEquals(_readbackInFlight, task) && task.IsCompleted)
                    _readbackInFlight = null;
            }
        }

        /// <summary>
        /// Reading the Exception of a faulted task marks it observed before the reference is
        /// dropped.
        /// </summary>
        private static void ObserveCompletedReadback(Task<ProcessShieldReadbackResult> task)
        {
            if (task == null || !task.IsFaulted) return;
            AggregateException exception = task.Exception;
            if (exception != null) exception.GetBaseException();
        }

        /// <summary>
        /// The caller must hold _lock; all five values are replaced together so a snapshot never
        /// mixes two rounds.
        /// </summary>
        private void PublishRoundLocked(ProtectionRoundResult round)
        {
            _daclVerified = round.DaclVerified;
            _mitigationCoverage = round.MitigationCoverage;
            _mitigationSetterSuccessCount = round.MitigationSetterSuccessCount;
            _lastRuntimeError = round.RuntimeError;
            _coverageDetail = round.CoverageDetail;
        }

        /// <summary>
        /// Immutable result of one round, built outside the lock and published as a whole by
        /// PublishRoundLocked.
        /// </summary>
        private sealed class ProtectionRoundResult
        {
            internal ProtectionRoundResult(
                bool daclVerified,
                ProcessShieldMitigationCoverage mitigationCoverage,
                int mitigationSetterSuccessCount,
                string runtimeError,
                string coverageDetail)
            {
                DaclVerified = daclVerified;
                MitigationCoverage = mitigationCoverage;
                MitigationSetterSuccessCount = mitigationSetterSuccessCount;
                RuntimeError = runtimeError;
                CoverageDetail = coverageDetail;
            }

            internal bool DaclVerified { get; }
            internal ProcessShieldMitigationCoverage MitigationCoverage { get; }
            internal int MitigationSetterSuccessCount { get; }
            internal string RuntimeError { get; }
            internal string CoverageDetail { get; }
        }

        /// <summary>
        /// The factories set either a readback result or a failure text, never both.
        /// </summary>
        private sealed class BoundedReadbackOutcome
        {
            private BoundedReadbackOutcome(
                ProcessShieldReadbackResult result,
                string failure)
            {
                Result = result;
                Failure = failure;
            }

            internal ProcessShieldReadbackResult Result { get; }
            internal string Failure { get; }

            internal static BoundedReadbackOutcome Completed(
                ProcessShieldReadbackResult result)
            {
                return new BoundedReadbackOutcome(result, null);
            }

            internal static BoundedReadbackOutcome Failed(string failure)
            {
                return new BoundedReadbackOutcome(null, failure);
            }
        }

        private sealed class NativeDaclReadback
        {
            private NativeDaclReadback(bool verified, string failure)
            {
                Verified = verified;
                Failure = failure;
            }

            internal bool Verified { get; }
            internal string Failure { get; }

            internal static NativeDaclReadback VerifiedResult()
            {
                return new NativeDaclReadback(true, null);
            }

            internal static NativeDaclReadback Failed(string failure)
            {
                return new NativeDaclReadback(false, failure);
            }
        }

        private sealed class NativeMitigationReadback
        {
            internal NativeMitigationReadback(
                ProcessShieldMitigationCoverage coverage,
                string failure)
            {
                Coverage = coverage;
                Failure = failure;
            }

            internal ProcessShieldMitigationCoverage Coverage { get; }
            internal string Failure { get; }

            internal static NativeMitigationReadback Failed(string failure)
            {
                return new NativeMitigationReadback(
                    ProcessShieldMitigationCoverage.None,
                    failure);
            }
        }

        /// <summary>
        /// Writes only the DACL part of a freshly built descriptor; the owner is not written here
        /// but is checked on readback against the same expected owner.
        /// </summary>
        private bool ApplyProcessDacl()
        {
            // Start from a freshly built descriptor so any DACL inherited from
            // an ancestor handle/process cannot remain merely because this specific
            // allow entry already exists.
            CommonSecurityDescriptor descriptor = BuildExpectedSecurityDescriptor();
            byte[] securityDescriptor = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(securityDescriptor, 0);

            // GetCurrentProcess returns a pseudo-handle, which needs no CloseHandle; a zero value
            // is treated as failure.
            IntPtr hProcess = GetCurrentProcessHandle();
            return hProcess != IntPtr.Zero && SetKernelObjectSecurity(hProcess, DaclSecurityInformation, securityDescriptor);
        }

        /// <summary>
        /// Each policy is requested separately, and a false return or exception for one does not
        /// stop the others; the result is the number Windows accepted, from 0 to 4.
        /// </summary>
        private int ApplyMitigationPolicies()
        {
            int applied = 0;

            try
            {
                // Permanent is set to 1 here, and ReadMitigationCoverage counts DEP only when it
                // reads a nonzero Permanent back.
                ProcessMitigationDepPolicy dep = new ProcessMitigationDepPolicy
                {
                    Flags = DepRequiredFlags,
                    Permanent = 1,
                    Reserved1 = 0,
                    Reserved2 = 0,
                    Reserved3 = 0
                };
                if (SetProcessMitigationPolicyStruct(ProcessMitigationPolicy.ProcessDEPPolicy, dep))
                    applied++;
            }
            catch { }

            try
            {
                ProcessMitigationFlags32 aslr = new ProcessMitigationFlags32 { Flags = AslrRequiredFlags };
                if (SetProcessMitigationPolicyStruct(ProcessMitigationPolicy.ProcessASLRPolicy, aslr))
                    applied++;
            }
            catch { }

            try
            {
                ProcessMitigationFlags32 imageLoad = new ProcessMitigationFlags32 { Flags = ImageLoadRequiredFlags };
                if (SetProcessMitigationPolicyStruct(ProcessMitigationPolicy.ProcessImageLoadPolicy, imageLoad))
                    applied++;
            }
            catch { }

            try
            {
                ProcessMitigationFlags32 strictHandle = new ProcessMitigationFlags32 { Flags = StrictHandleRequiredFlags };

                if (SetProcessMitigationPolicyStruct(ProcessMitigationPolicy.ProcessStrictHandleCheckPolicy, strictHandle))
                    applied++;
            }
            catch { }

            return applied;
        }

        private static bool SetProcessMitigationPolicyStruct<T>(ProcessMitigationPolicy policy, T value) where T : struct
        {
            // The struct is copied into unmanaged memory sized by Marshal.SizeOf, passed by
            // pointer, and freed in finally whether or not the call succeeds.
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);

            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                return SetProcessMitigationPolicy(policy, ptr, (UIntPtr)size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Runs on the readback task's thread; the DACL and mitigation reads both run, so one
        /// failing does not hide the other's result.
        /// </summary>
        private ProcessShieldReadbackResult ReadNativeCoverage()
        {
            NativeDaclReadback dacl = VerifyExpectedProcessDacl();
            NativeMitigationReadback mitigation = ReadMitigationCoverage();
            return new ProcessShieldReadbackResult(
                dacl.Verified,
                mitigation.Coverage,
                dacl.Failure,
                mitigation.Failure);
        }

        private NativeDaclReadback VerifyExpectedProcessDacl()
        {
            try
            {
                IntPtr hProcess = GetCurrentProcessHandle();
                if (hProcess == IntPtr.Zero)
                    return NativeDaclReadback.Failed("GetCurrentProcess returned an invalid handle.");

                uint needed;
                // With a null buffer this size query must fail with ERROR_INSUFFICIENT_BUFFER; a
                // success or any other error code is reported as a failed readback.
                bool sized = GetKernelObjectSecurity(
                    hProcess,
                    OwnerSecurityInformation | DaclSecurityInformation,
                    null,
                    0,
                    out needed);
                // Read straight after the P/Invoke, which sets SetLastError, before any other call
                // can overwrite it.
                int sizeQueryError = Marshal.GetLastWin32Error();
                if (sized || sizeQueryError != ErrorInsufficientBuffer)
                {
                    return NativeDaclReadback.Failed(
                        "GetKernelObjectSecurity size query failed with Win32 error "
                        + sizeQueryError.ToString() + ".");
                }

                if (needed == 0 || needed > MaximumSecurityDescriptorBytes)
                {
                    return NativeDaclReadback.Failed(
                        "The process security descriptor length "
                        + needed.ToString()
                        + " is outside the bounded 1-"
                        + MaximumSecurityDescriptorBytes.ToString()
                        + " byte readback limit.");
                }

                // needed was already bounded to 65,536 bytes, so the checked cast to int cannot
                // overflow.
                byte[] securityDescriptor = new byte[checked((int)needed)];
                uint actualLength;
                if (!GetKernelObjectSecurity(
                    hProcess,
                    OwnerSecurityInformation | DaclSecurityInformation,
                    securityDescriptor,
                    (uint)securityDescriptor.Length,
                    out actualLength))
                {
                    return NativeDaclReadback.Failed(
                        "GetKernelObjectSecurity readback failed with Win32 error "
                        + Marshal.GetLastWin32Error().ToString() + ".");
                }
                // A reported length larger than the buffer, or zero, means the buffer contents
                // cannot be trusted as a descriptor.
                if (actualLength == 0 || actualLength > securityDescriptor.Length)
                    return NativeDaclReadback.Failed("Windows returned an inconsistent process security descriptor length.");

                CommonSecurityDescriptor actual = new CommonSecurityDescriptor(
                    false,
                    false,
                    securityDescriptor,
                    0);
                // The expected descriptor is rebuilt for each comparison from the cached owner, so
                // it has exactly the form ApplyProcessDacl writes.
                CommonSecurityDescriptor expected = BuildExpectedSecurityDescriptor();
                if (actual.Owner == null || !actual.Owner.Equals(expected.Owner))
                {
                    return NativeDaclReadback.Failed(
                        "The process object owner differs from the expected process-token owner.");
                }
                if ((actual.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0
                    || actual.DiscretionaryAcl == null)
                {
                    return NativeDaclReadback.Failed("The process object has no explicit DACL.");
                }
                // Checked before the byte comparison so that an ordering problem gets its own
                // message.
                if (!actual.DiscretionaryAcl.IsCanonical)
                {
                    return NativeDaclReadback.Failed(
                        "The process DACL is not in canonical deny-before-allow order.");
                }
                // A byte-for-byte match: any extra, missing or reordered entry, or a different
                // access mask, fails verification.
                if (!AclBytesEqual(actual.DiscretionaryAcl, expected.DiscretionaryAcl))
                {
                    return NativeDaclReadback.Failed(
                        "The process DACL does not exactly match the expected deny/owner/SYSTEM authority.");
                }

                return NativeDaclReadback.VerifiedResult();
            }
            catch (Exception ex)
            {
                return NativeDaclReadback.Failed("Process DACL readback failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Reads each of the four policies back from Windows and sets a coverage bit only when the
        /// full required mask is present. Read errors are collected into one failure text, while a
        /// successful read with missing bits only leaves its coverage bit clear.
        /// </summary>
        private NativeMitigationReadback ReadMitigationCoverage()
        {
            List<string> failures = new List<string>();
            ProcessShieldMitigationCoverage coverage = ProcessShieldMitigationCoverage.None;
            IntPtr hProcess = GetCurrentProcessHandle();
            if (hProcess == IntPtr.Zero)
                return NativeMitigationReadback.Failed("GetCurrentProcess returned an invalid handle.");

            ProcessMitigationDepPolicy dep;
            string readbackFailure;
            if (TryReadMitigationPolicy(
                hProcess,
                ProcessMitigationPolicy.ProcessDEPPolicy,
                out dep,
                out readbackFailure))
            {
                // DEP also needs a nonzero Permanent byte; the flag bit alone does not count.
                if ((dep.Flags & DepRequiredFlags) == DepRequiredFlags
                    && dep.Permanent != 0)
                {
                    coverage |= ProcessShieldMitigationCoverage.DataExecutionPrevention;
                }
            }
            else
            {
                failures.Add("DEP: " + readbackFailure);
            }

            ProcessMitigationFlags32 aslr;
            if (TryReadMitigationPolicy(
                hProcess,
                ProcessMitigationPolicy.ProcessASLRPolicy,
                out aslr,
                out readbackFailure))
            {
                if ((aslr.Flags & AslrRequiredFlags) == AslrRequiredFlags)
                    coverage |= ProcessShieldMitigationCoverage.AddressSpaceRandomization;
            }
            else
            {
                failures.Add("ASLR: " + readbackFailure);
            }

            ProcessMitigationFlags32 imageLoad;
            if (TryReadMitigationPolicy(
                hProcess,
                ProcessMitigationPolicy.ProcessImageLoadPolicy,
                out imageLoad,
                out readbackFailure))
            {
                if ((imageLoad.Flags & ImageLoadRequiredFlags) == ImageLoadRequiredFlags)
                    coverage |= ProcessShieldMitigationCoverage.RemoteImageLoadBlocking;
            }
            else
            {
                failures.Add("remote image load: " + readbackFailure);
            }

            ProcessMitigationFlags32 strictHandle;
            if (TryReadMitigationPolicy(
                hProcess,
                ProcessMitigationPolicy.ProcessStrictHandleCheckPolicy,
                out strictHandle,
                out readbackFailure))
            {
                if ((strictHandle.Flags & StrictHandleRequiredFlags) == StrictHandleRequiredFlags)
                    coverage |= ProcessShieldMitigationCoverage.PermanentStrictHandleChecks;
            }
            else
            {
                failures.Add("strict handle checks: " + readbackFailure);
            }

            // Failure is null whenever all four reads succeeded, even if some bits were missing;
            // those show up only as gaps in coverage.
            return new NativeMitigationReadback(
                coverage,
                failures.Count == 0
                    ? null
                    : "Mitigation readback failures: " + string.Join("; ", failures) + ".");
        }

        private static bool TryReadMitigationPolicy<T>(
            IntPtr processHandle,
            ProcessMitigationPolicy policy,
            out T value,
            out string failure) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!GetProcessMitigationPolicy(
                    processHandle,
                    policy,
                    buffer,
                    (UIntPtr)size))
                {
                    value = default(T);
                    // The error code is captured immediately after the failed call and before
                    // FreeHGlobal runs in finally.
                    failure = "Win32 error " + Marshal.GetLastWin32Error().ToString();
                    return false;
                }

                value = (T)Marshal.PtrToStructure(buffer, typeof(T));
                failure = null;
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Builds the descriptor both written and expected on readback: owner set to the token
        /// owner, no group or SACL, and a DACL of three entries, in order a deny for Everyone and
        /// full-access allows for the owner and for LocalSystem. The readback compares against
        /// these exact bytes.
        /// </summary>
        private CommonSecurityDescriptor BuildExpectedSecurityDescriptor()
        {
            SecurityIdentifier processOwner = GetExpectedOwner();
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            SecurityIdentifier localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            // Keep DENY entries ahead of allows.
            DiscretionaryAcl dacl = new DiscretionaryAcl(false, false, 3);
            // The denied rights cover memory writes and operations, thread creation, termination,
            // suspend and resume, handle duplication, setting process information, and changing
            // the owner or DACL.
            dacl.AddAccess(
                AccessControlType.Deny,
                everyone,
                (int)(ProcessAccessRights.PROCESS_VM_WRITE
                      | ProcessAccessRights.PROCESS_VM_OPERATION
                      | ProcessAccessRights.PROCESS_CREATE_THREAD
                      | ProcessAccessRights.PROCESS_TERMINATE
                      | ProcessAccessRights.PROCESS_SUSPEND_RESUME
                      | ProcessAccessRights.PROCESS_DUP_HANDLE
                      | ProcessAccessRights.PROCESS_SET_INFORMATION
                      | ProcessAccessRights.WRITE_OWNER
                      | ProcessAccessRights.WRITE_DAC),
                InheritanceFlags.None,
                PropagationFlags.None);
            dacl.AddAccess(AccessControlType.Allow, processOwner,
                (int)ProcessAccessRights.PROCESS_ALL_ACCESS,
                InheritanceFlags.None, PropagationFlags.None);
            dacl.AddAccess(AccessControlType.Allow, localSystem,
                (int)ProcessAccessRights.PROCESS_ALL_ACCESS,
                InheritanceFlags.None, PropagationFlags.None);

            // SelfRelative and DiscretionaryAclPresent are set explicitly;
            // VerifyExpectedProcessDacl requires the present flag on the read-back descriptor.
            return new CommonSecurityDescriptor(
                false,
                false,
                ControlFlags.SelfRelative | ControlFlags.DiscretionaryAclPresent,
                processOwner,
                null,
                null,
                dacl);
        }

        private SecurityIdentifier GetExpectedOwner()
        {
            // Returns the cached SID when it exists; otherwise the owner is read from the current
            // Windows identity and stored.
            SecurityIdentifier cachedOwner = _expectedOwner;
            if (cachedOwner != null) return cachedOwner;
            using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
            {
                cachedOwner = currentIdentity.Owner;
            }
            // A missing owner throws, which the setter and readback paths turn into their own
            // failure messages.
            if (cachedOwner == null)
                throw new InvalidOperationException("The process-token owner SID is unavailable.");
            _expectedOwner = cachedOwner;
            return cachedOwner;
        }

        /// <summary>
        /// Compares the binary forms byte by byte after matching lengths; a null on either side is
        /// unequal.
        /// </summary>
        private static bool AclBytesEqual(GenericAcl left, GenericAcl right)
        {
            if (left == null || right == null || left.BinaryLength != right.BinaryLength)
                return false;

            byte[] leftBytes = new byte[left.BinaryLength];
            byte[] rightBytes = new byte[right.BinaryLength];
            left.GetBinaryForm(leftBytes, 0);
            right.GetBinaryForm(rightBytes, 0);
            for (int i = 0; i < leftBytes.Length; i++)
            {
                if (leftBytes[i] != rightBytes[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Joins every problem found in the round into one sentence, or returns null when there are
        /// none. Example: the DACL is verified, all four setters succeeded, and readback shows DEP
        /// and ASLR only. The text is then "4 of 4 native setters reported success; Windows
        /// readback verified 2 of 4 process mitigation policies. Missing: remote image-load
        /// blocking, permanent strict handle checks."
        /// </summary>
        private static string BuildRuntimeError(
            bool daclSetterSucceeded,
            string daclSetterFailure,
            int mitigationSetterCount,
            string mitigationSetterFailure,
            ProcessShieldReadbackResult evidence,
            string readbackFailure)
        {
            List<string> problems = new List<string>();
            // Only one DACL problem is reported, by precedence: setter failure, then readback
            // failure, then readback evidence that did not verify.
            if (!daclSetterSucceeded)
            {
                problems.Add(daclSetterFailure
                    ?? "Process DACL application failed; exact authority is unproven.");
            }
            else if (!string.IsNullOrWhiteSpace(readbackFailure))
            {
                problems.Add(readbackFailure + " Exact process DACL authority is unproven.");
            }
            else if (evidence == null || !evidence.DaclVerified)
            {
                problems.Add(evidence?.DaclFailure
                    ?? "Windows readback did not prove the exact process DACL authority.");
            }

            // A failed readback leaves no evidence at all, so every mitigation is reported as
            // unproven regardless of what the setters returned.
            if (!string.IsNullOrWhiteSpace(readbackFailure))
            {
                problems.Add("Zero of " + ExpectedMitigationPolicyCount.ToString()
                    + " process mitigation policies have current readback evidence.");
            }
            else
            {
                ProcessShieldMitigationCoverage coverage = evidence == null
                    ? ProcessShieldMitigationCoverage.None
                    : evidence.MitigationCoverage;
                int verifiedCount = CountVerifiedMitigations(coverage);
                if (verifiedCount < ExpectedMitigationPolicyCount)
                {
                    string missing = DescribeMissingMitigations(coverage);
                    string setterSummary = mitigationSetterCount.ToString()
                        + " of " + ExpectedMitigationPolicyCount.ToString()
                        + " native setters reported success; ";
                    problems.Add(setterSummary
                        + "Windows readback verified " + verifiedCount.ToString()
                        + " of " + ExpectedMitigationPolicyCount.ToString()
                        + " process mitigation policies. Missing: " + missing + ".");
                }
                if (!string.IsNullOrWhiteSpace(evidence?.MitigationFailure))
                    problems.Add(evidence.MitigationFailure);
                // A setter exception is reported only while coverage is incomplete, so policies
                // already in force from an earlier round do not produce a warning.
                if (!string.IsNullOrWhiteSpace(mitigationSetterFailure)
                    && verifiedCount < ExpectedMitigationPolicyCount)
                {
                    problems.Add(mitigationSetterFailure);
                }
            }

            // Null only when the DACL was set and verified, all four policies were read back, and
            // no read failure occurred.
            return problems.Count == 0 ? null : string.Join(" ", problems);
        }

        /// <summary>
        /// Example with full coverage: "Exact process DACL authority is verified; Windows readback
        /// verified 4 of 4 process mitigation policies." The missing list and the runtime error are
        /// appended only when present.
        /// </summary>
        private static string BuildCoverageDetail(
            bool daclVerified,
            ProcessShieldMitigationCoverage coverage,
            string runtimeError)
        {
            int verifiedMitigations = CountVerifiedMitigations(coverage);
            string detail = (daclVerified
                    ? "Exact process DACL authority is verified"
                    : "Exact process DACL authority is unverified")
                + "; Windows readback verified "
                + verifiedMitigations.ToString() + " of "
                + ExpectedMitigationPolicyCount.ToString()
                + " process mitigation policies";
            if (verifiedMitigations < ExpectedMitigationPolicyCount)
                detail += " (missing: " + DescribeMissingMitigations(coverage) + ")";
            detail += ".";
            if (!string.IsNullOrWhiteSpace(runtimeError))
                detail += " " + runtimeError;
            return detail;
        }

        internal static int CountVerifiedMitigations(
            ProcessShieldMitigationCoverage coverage)
        {
            // Masking with All first means undefined bits never raise the count above 4.
            coverage &= ProcessShieldMitigationCoverage.All;
            int count = 0;
            if ((coverage & ProcessShieldMitigationCoverage.DataExecutionPrevention) != 0) count++;
            if ((coverage & ProcessShieldMitigationCoverage.AddressSpaceRandomization) != 0) count++;
            if ((coverage & ProcessShieldMitigationCoverage.RemoteImageLoadBlocking) != 0) count++;
            if ((coverage & ProcessShieldMitigationCoverage.PermanentStrictHandleChecks) != 0) count++;
            return count;
        }

        /// <summary>
        /// Applies the same per-policy rules as ReadMitigationCoverage to raw values, so tests can
        /// check the classification without native calls.
        /// </summary>
        internal static ProcessShieldMitigationCoverage ClassifyMitigationFlagsForTests(
            uint dep,
            bool depPermanent,
            uint aslr,
            uint imageLoad,
            uint strictHandle)
        {
            ProcessShieldMitigationCoverage coverage =
                ProcessShieldMitigationCoverage.None;
            if ((dep & DepRequiredFlags) == DepRequiredFlags && depPermanent)
                coverage |= ProcessShieldMitigationCoverage.DataExecutionPrevention;
            if ((aslr & AslrRequiredFlags) == AslrRequiredFlags)
                coverage |= ProcessShieldMitigationCoverage.AddressSpaceRandomization;
            if ((imageLoad & ImageLoadRequiredFlags) == ImageLoadRequiredFlags)
                coverage |= ProcessShieldMitigationCoverage.RemoteImageLoadBlocking;
            if ((strictHandle & StrictHandleRequiredFlags) == StrictHandleRequiredFlags)
                coverage |= ProcessShieldMitigationCoverage.PermanentStrictHandleChecks;
            return coverage;
        }

        private static string DescribeMissingMitigations(
            ProcessShieldMitigationCoverage coverage)
        {
            List<string> missing = new List<string>();
            if ((coverage & ProcessShieldMitigationCoverage.DataExecutionPrevention) == 0)
                missing.Add("permanent DEP");
            if ((coverage & ProcessShieldMitigationCoverage.AddressSpaceRandomization) == 0)
                missing.Add("bottom-up and forced-relocation ASLR");
            if ((coverage & ProcessShieldMitigationCoverage.RemoteImageLoadBlocking) == 0)
                missing.Add("remote image-load blocking");
            if ((coverage & ProcessShieldMitigationCoverage.PermanentStrictHandleChecks) == 0)
                missing.Add("permanent strict handle checks");
            // Returns "none" when all four bits are set, which callers only reach when the count
            // is below 4.
            return missing.Count == 0 ? "none" : string.Join(", ", missing);
        }

        private static void ValidateIntervals(
            TimeSpan reapplyInterval,
            TimeSpan verificationTimeout)
        {
            double reapplyMs = reapplyInterval.TotalMilliseconds;
            if (double.IsNaN(reapplyMs) || double.IsInfinity(reapplyMs)
                || reapplyMs <= 0d || reapplyMs > uint.MaxValue - 1d)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(ReapplyInterval),
                    "Reapply interval must be between one millisecond and the platform timer ceiling.");
            }

            double timeoutMs = verificationTimeout.TotalMilliseconds;
            if (double.IsNaN(timeoutMs) || double.IsInfinity(timeoutMs)
                || timeoutMs <= 0d || timeoutMs > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(VerificationTimeout),
                    "Verification timeout must be between one millisecond and the task wait ceiling.");
            }
        }

        private bool TryGetVerificationTimeoutMilliseconds(
            out int timeoutMilliseconds,
            out string failure)
        {
            double totalMilliseconds = VerificationTimeout.TotalMilliseconds;
            if (double.IsNaN(totalMilliseconds) || double.IsInfinity(totalMilliseconds)
                || totalMilliseconds <= 0d
                || totalMilliseconds > int.MaxValue)
            {
                timeoutMilliseconds = 0;
                failure = "The process-hardening verification deadline is invalid; coverage was revoked without starting a readback.";
                return false;
            }

            // Rounded up, with a minimum of 1: 1.5 ms becomes 2 and 0.2 ms becomes 1, so a
            // positive timeout never turns into a zero-length wait.
            timeoutMilliseconds = Math.Max(
                1,
                (int)Math.Ceiling(totalMilliseconds));
            failure = null;
            return true;
        }

        private void CheckHandleTampering()
        {
            try
            {
                int currentHandles = Process.GetCurrentProcess().HandleCount;
                // Example: 400 handles on the last tick and 700 now is a rise of 300, above 250,
                // so one attempt is counted and raised; the first observation only sets the
                // baseline.
                if (_lastHandleCount > 0 && currentHandles - _lastHandleCount > 250)
                {
                    Interlocked.Increment(ref _tamperAttempts);
                    TamperAttempt attempt = new TamperAttempt
                    {
                        Kind = TamperKind.HandleOpen,
                        DetectedAt = DateTime.Now,
                        Reason = $"Handle spike: {_lastHandleCount} -> {currentHandles}",
                        Mitigated = false
                    };
                    // Handler and logger exceptions are swallowed, so a failing subscriber cannot
                    // stop the tick.
                    try { TamperDetected?.Invoke(this, attempt); } catch { }
                    try { Logging.EventLogger.Instance.Warning(nameof(ProcessShield), attempt.Reason); } catch { }
                }
                // The baseline moves every tick, including after a spike, so a steady high count
                // is reported only once.
                _lastHandleCount = currentHandles;
            }
            catch { }
        }

        private void CheckDebuggerAttached()
        {
            try
            {
                // An attempt is counted only when the call succeeds and reports a debugger; a
                // failed call is treated as no debugger.
                if (CheckRemoteDebuggerPresent(GetCurrentProcessHandle(), out bool debugger) && debugger)
                {
                    Interlocked.Increment(ref _tamperAttempts);
                    TamperAttempt attempt = new TamperAttempt
                    {
                        Kind = TamperKind.DebuggerAttach,
                        DetectedAt = DateTime.Now,
                        Reason = "Remote debugger detected on Quarivio process",
                        Mitigated = false
                    };
                    try { TamperDetected?.Invoke(this, attempt); } catch { }
                    try { Logging.EventLogger.Instance.Error(nameof(ProcessShield), attempt.Reason); } catch { }
                }
            }
            catch { }
        }

        internal static void EnablePrivilege(string privilegeName)
        {
            IntPtr tokenHandle;
            // When the token cannot be opened the method returns without throwing; the finally
            // below runs only after the token is open.
            if (!OpenProcessToken(GetCurrentProcessHandle(), TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES, out tokenHandle))
                return;

            try
            {
                LUID luid;
                if (!LookupPrivilegeValue(null, privilegeName, out luid))
                    return;

                TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES
                {
                    PrivilegeCount = 1,
                    Luid = luid,
                    Attributes = SE_PRIVILEGE_ENABLED
                };

                // The return value is not checked; the privilege may remain disabled, and a call
                // that needs it then fails on its own (this class does not depend on it).
                AdjustTokenPrivileges(tokenHandle, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                // The token handle is closed on every path after a successful open.
                CloseHandle(tokenHandle);
            }
        }

        public void Dispose()
        {
            // The flag is set under the lock, so a second Dispose returns at once; Stop then takes
            // the lock itself.
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            Stop();
        }

        private const int SE_PRIVILEGE_ENABLED  = 0x00000002;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const int TOKEN_QUERY           = 0x00000008;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupPrivilegeValue(string host, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Bound under a different managed name; the returned pseudo-handle refers to the current
        /// process and is never closed here.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcessHandle();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessMitigationPolicy(
            ProcessMitigationPolicy policy,
            IntPtr buffer,
            UIntPtr size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessMitigationPolicy(
            IntPtr processHandle,
            ProcessMitigationPolicy policy,
            IntPtr buffer,
            UIntPtr size);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetKernelObjectSecurity(
            IntPtr Handle,
            uint SecurityInformation,
            byte[] SecurityDescriptor);

        /// <summary>
        /// Declared with a byte array so that null can be passed for the size query and a sized
        /// buffer for the real read.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetKernelObjectSecurity(
            IntPtr handle,
            uint requestedInformation,
            [Out] byte[] securityDescriptor,
            uint length,
            out uint lengthNeeded);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, out bool isDebuggerPresent);

        /// <summary>
        /// Eight bytes: the flags word, the Permanent byte and three reserved bytes, marshalled
        /// through Marshal.SizeOf by both the setter and the reader.
        /// </summary>
        private struct ProcessMitigationDepPolicy
        {
            internal uint Flags;
            internal byte Permanent;
            internal byte Reserved1;
            internal byte Reserved2;
            internal byte Reserved3;
        }

        /// <summary>
        /// Single 32-bit flags word used for the ASLR, image-load and strict-handle policies.
        /// </summary>
        private struct ProcessMitigationFlags32
        {
            internal uint Flags;
        }

        /// <summary>
        /// Values follow the Windows policy numbering; only the DEP, ASLR, strict-handle and
        /// image-load entries are passed by this class.
        /// </summary>
        private enum ProcessMitigationPolicy
        {
            ProcessDEPPolicy = 0,
            ProcessASLRPolicy = 1,
            ProcessDynamicCodePolicy = 2,
            ProcessStrictHandleCheckPolicy = 3,
            ProcessSystemCallDisablePolicy = 4,
            ProcessMitigationOptionsMask = 5,
            ProcessExtensionPointDisablePolicy = 6,
            ProcessControlFlowGuardPolicy = 7,
            ProcessSignaturePolicy = 8,
            ProcessFontDisablePolicy = 9,
            ProcessImageLoadPolicy = 10,
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID Luid;
            public int Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [Flags]
        private enum ProcessAccessRights
        {
            PROCESS_TERMINATE = 0x00000001,
            PROCESS_CREATE_THREAD = 0x00000002,
            PROCESS_VM_OPERATION = 0x00000008,
            PROCESS_SUSPEND_RESUME = 0x00000800,
            PROCESS_VM_WRITE = 0x00000020,
            PROCESS_DUP_HANDLE = 0x00000040,
            PROCESS_SET_INFORMATION = 0x00000200,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            /// <summary>
            /// Combined value used for the owner and LocalSystem allow entries.
            /// </summary>
            PROCESS_ALL_ACCESS = 0x001F01FF,
        }
    }
}
