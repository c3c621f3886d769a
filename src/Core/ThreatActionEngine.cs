using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Analysis;
using Quarivio.Core.Logging;
using Quarivio.Models;
using Quarivio.Desktop;
using Microsoft.Win32;

namespace Quarivio.Core;

/// <summary>
/// Disposition attempted after an explicit prompt, timeout, or missing-handler condition.
/// </summary>
public enum ThreatResponseAction
{
    /// <summary>Record the verdict without mutating the target.</summary>
    Log = 0,
    /// <summary>Retain the original file as recoverable and remove it from its executable path only after a verified recovery copy commits.</summary>
    AutoQuarantine = 2,
    /// <summary>Run the verified quarantine workflow for higher-risk threats.</summary>
    AutoQuarantineAndBlock = 3,
    /// <summary>Requested permanent deletion; carried out as a recoverable quarantine.</summary>
    AutoDelete = 4,
    /// <summary>Allow the file's hash for 24 hours without acting on it.</summary>
    AllowOnce = 6,
    /// <summary>Ask for a human decision.</summary>
    PromptUser = 1,
    /// <summary>Explicitly block only the verified executable file path.</summary>
    Block = 5
}

/// <summary>
/// Orders the response to a detection: self-protection, system safelist, dedupe, allow list, review
/// gating, policy, prompt, cap, and then the file action. Every outcome is recorded into a bounded,
/// sequenced history for telemetry paging.
/// </summary>
public class ThreatActionEngine
{
    private readonly QuarantineManager _quarantine;
    private readonly AllowListManager _allowList;
    private readonly PendingReviewQueue _pendingReview;
    private const int MaxHistorySize = 500;
    private long _telemetrySequence;
    private readonly string _telemetryGeneration =
        Guid.NewGuid().ToString("N");
    private readonly ConcurrentDictionary<string, DateTime>
        _recentSuccessfulContainments =
            new();
    private readonly TimeSpan _dedupeWindow = TimeSpan.FromSeconds(10);
    private readonly ConcurrentQueue<ThreatResponse> _history = new();
    private DateTime _responsesDate = DateTime.Today;
    private int _responsesToday;
    private long _lastDetectionUnix;

    public int ResponsesToday
    {
        get
        {
            // The count resets on the first read or write after local midnight, so a value read
            // after a day change starts from zero.
            if (DateTime.Today != _responsesDate) {
                Interlocked.Exchange(ref _responsesToday, 0);
                _responsesDate = DateTime.Today;
            }

            return Interlocked.CompareExchange(ref _responsesToday, 0, 0);
        }
    }

    public long LastDetectionUnix => Interlocked.Read(ref _lastDetectionUnix);

    internal string TelemetryGeneration => _telemetryGeneration;

    internal long LatestVisibleTelemetrySequence
    {
        get
        {
            var oldestFirst = _history.ToArray();
            return oldestFirst.Length == 0
                ? 0
                : oldestFirst.Max(item => item?.TelemetrySequence ?? 0);
        }
    }

    internal ThreatTelemetryPage SnapshotTelemetryHistoryAfter(
        string cursorGeneration,
        long cursorSequence,
        int maximumItems)
    {
        // Zero or negative requests still return one item, and larger requests are clamped to the
        // retained window. For example, 0 gives 1, 2000 gives 500 and 20 gives 20.
        var limit = maximumItems <= 0
            ? 1
            : Math.Min(maximumItems, MaxHistorySize);
        // Snapshot once and derive the range and page from that same list.
        var oldestFirst = _history
            .ToArray()
            .Where(item => item != null && item.TelemetrySequence > 0)
            .OrderBy(item => item.TelemetrySequence)
            .ToArray();

        var first = oldestFirst.Length == 0
            ? 0L
            : oldestFirst[0].TelemetrySequence;
        var latest = oldestFirst.Length == 0
            ? 0L
            : oldestFirst[oldestFirst.Length - 1].TelemetrySequence;

        var inGeneration = string.Equals(
            cursorGeneration,
            _telemetryGeneration,
            StringComparison.Ordinal);

        // A client that has never synchronized, or one carrying a previous process's
        // generation, is not asserting knowledge of this process's entire previously
        // evictable history. Do not let its private cutoff erase the valid resident
        // suffix or a newly restarted counter; provide the current resident feed and let
        // the generation change force every listener to reset.
        var effectiveCursor = inGeneration ? Math.Max(0, cursorSequence) : 0;
        // Read after the snapshot, so a response recorded in between can raise highWater above the
        // snapshot's last sequence. That counts as a gap only when the snapshot is empty.
        var highWater = Interlocked.Read(ref _telemetrySequence);

        // A gap means items the cursor holder never saw were evicted or never reached it. Outside
        // this generation, anything not starting at sequence 1 is a gap, and so is an empty window
        // after responses were recorded. Inside the generation, with cursor 40: a window starting
        // at 45 is a gap because 41 to 44 are gone. An empty window with highWater 50 is also a
        // gap, and so is a cursor of 60 when highWater is only 50, which is a cursor ahead of this
        // counter.
        var hasGap = !inGeneration
            ? first > 1 || (oldestFirst.Length == 0 && highWater > 0)
            : first > effectiveCursor + 1
              || (oldestFirst.Length == 0 && effectiveCursor < highWater)
              || effectiveCursor > highWater;

        return new ThreatTelemetryPage
        {
            Generation = _telemetryGeneration,
            FirstAvailableSequence = first,
            LastAvailableSequence = latest,
            HasGap = hasGap,
            Items = oldestFirst
                .Where(item => item.TelemetrySequence > effectiveCursor)
                .Take(limit)
                .ToArray()
        };
    }


    /// <summary>
    /// Lightweight probe into the retained response window (oldest-first, capped).
    /// </summary>
    public IReadOnlyList<ThreatResponse> SnapshotHistorySince(DateTime sinceUtc) {
        // Bounded by MaxHistorySize; filter to entries newer than the watermark.
        var result = new List<ThreatResponse>();
        foreach (var item in _history) {
            if (item is null) {
                continue;
            }

            // Timestamps are converted to UTC before comparing. An entry whose time equals
            // sinceUtc exactly is excluded.
            if (item.Timestamp.ToUniversalTime() > sinceUtc) {
                result.Add(item);
            }
        }

        return result;
    }

    private void NoteResponse(ThreatResponse r)
    {
        if (r == null) return;
        if (DateTime.Today != _responsesDate)
        {
            Interlocked.Exchange(ref _responsesToday, 0);
            _responsesDate = DateTime.Today;
        }
        Interlocked.Increment(ref _responsesToday);

        // Seconds since the Unix epoch in UTC. For example, 1970-01-02 00:00 UTC gives 86400.
        var unix = (long)(r.Timestamp.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        Interlocked.Exchange(ref _lastDetectionUnix, unix);
    }

    // Raised after a response (manual or automatic) is recorded.
    public event EventHandler<ThreatResponse>? ActionExecuted;

    // Raised when a threat requires user input, allowing any UI to present the decision.
    public event EventHandler<ThreatInfo>? UserPromptRequested;

    /// <summary>
    /// Asynchronous user decision provider. Returning a task leaves the threat fail-safe
    /// and cancellable; null deliberately falls back to AutoQuarantineAndBlock because no
    /// UI is attached to collect a human answer.
    /// </summary>
    public Func<ThreatInfo, Task<ThreatResponseAction>>? UserPromptHandler { get; set; }

    /// <summary>Called after a decision for non-"serious" threats so the UI can still notify.</summary>
    public Action<ThreatInfo, ThreatResponse>? ToastHandler { get; set; }

    /// <summary>Override how "serious" is decided. Defaults to High / Critical.</summary>
    public Func<ThreatInfo, bool>? IsSerious { get; set; }

    /// <summary>
    /// Maximum wait for an explicit human decision. Timeout applies the
    /// Critical-malware fail-safe rather than silently retaining the file.
    /// </summary>
    public TimeSpan PromptDecisionTimeout {
        get => _promptDecisionTimeout;
        set => _promptDecisionTimeout =
            ThreatResponseTiming.NormalizePromptDecisionTimeout(value);
    }
    private TimeSpan _promptDecisionTimeout =
        ThreatResponseTiming.DefaultPromptDecisionTimeout;

    /// <summary>
    /// These per-severity defaults can be changed at runtime. Automatic containment results are
    /// still queued for review, not carried out.
    /// </summary>
    public ThreatResponseAction DefaultPolicyLow { get; set; } = ThreatResponseAction.AutoQuarantine;
    public ThreatResponseAction DefaultPolicyMedium { get; set; } = ThreatResponseAction.AutoQuarantine;
    public ThreatResponseAction DefaultPolicyHigh { get; set; } = ThreatResponseAction.AutoQuarantineAndBlock;
    /// <summary>
    /// Critical threats default to a prompt, which falls back to AutoQuarantineAndBlock when no
    /// answer arrives.
    /// </summary>
    public ThreatResponseAction DefaultPolicyCritical { get; set; } = ThreatResponseAction.PromptUser;

    /// <summary>
    /// Graduated response: minimum severity that surfaces a user prompt when the policy
    /// requests one.
    /// </summary>
    public ThreatSeverity PromptMinSeverity { get; set; } = ThreatSeverity.Critical;

    public ThreatActionEngine(QuarantineManager quarantine, AllowListManager allowList)
        : this(quarantine, allowList, null) { }

    internal ThreatActionEngine(QuarantineManager quarantine, AllowListManager allowList, PendingReviewQueue? pendingReview)
    {
        // Quarantine and allow list are required. The review queue falls back to the shared
        // instance, which allows tests to inject their own.
        _quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
        _allowList = allowList ?? throw new ArgumentNullException(nameof(allowList));
        _pendingReview = pendingReview ?? PendingReviewQueue.Instance;
    }

    public Task<ThreatResponse> HandleThreatAsync(ThreatInfo threat, CancellationToken ct = default)
        => HandleThreatAsync(threat, null, ct);

    /// <summary>
    ///maxAutoResponse caps the policy for graduated containment (default/Standard defense level).
    /// The cap is only ever applied to automatic policies: an explicit user prompt still decides.
    /// Pass null for full policy authority (user manually scanning/remediating a file).
    /// </summary>
    public Task<ThreatResponse> HandleThreatAsync(ThreatInfo threat, ThreatResponseAction? maxAutoResponse, CancellationToken ct = default)
        => HandleThreatCoreAsync(threat, maxAutoResponse, null, ct);

    internal Task<ThreatResponse> HandleVerifiedThreatAsync(
        ThreatInfo threat,
        RemediationFileIdentity expectedIdentity,
        ThreatResponseAction? maxAutoResponse = null,
        CancellationToken ct = default)
    {
        if (expectedIdentity == null)
        {
            throw new ArgumentNullException(nameof(expectedIdentity));
        }
        return HandleThreatCoreAsync(threat, maxAutoResponse, expectedIdentity, ct);
    }

    /// <summary>Hands each verified threat of a finished scan to <see cref="HandleVerifiedThreatAsync"/>;
    /// a failure is logged under the caller's source and the other threats still go on.</summary>
    internal async Task HandleScanThreatsAsync(ScanResult result, string source, string scanLabel, CancellationToken ct)
    {
        foreach (var threat in result.Threats)
        {
            if (ct.IsCancellationRequested) break;
            if (threat?.DetectedFileIdentity == null) continue;
            try { await HandleVerifiedThreatAsync(threat, threat.DetectedFileIdentity, null, ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Error(source, scanLabel + " response failed for " + threat.FilePath + ": " + ex.GetBaseException().Message); } catch { }
            }
        }
    }

    private async Task<ThreatResponse> HandleThreatCoreAsync(
        ThreatInfo threat,
        ThreatResponseAction? maxAutoResponse,
        RemediationFileIdentity? expectedIdentity,
        CancellationToken ct)
    {

        var response = new ThreatResponse { Threat = threat };

        if (threat == null)
        {
            response.Message = "Null threat supplied";
            return response;
        }

        var hardMalwareEvidence = HasHardMalwareEvidence(threat);

        // Self-trust is checked before the safelist, dedupe and allow list. A hit never mutates
        // the file; hard evidence only changes the result to a failure that asks for offline
        // repair.
        if (SelfTrust.IsSelfPath(threat.FilePath) || SelfTrust.IsSelfHash(threat.Hash))
        {
            if (hardMalwareEvidence)
            {
                // A protected Quarivio file cannot be renamed in place without making
                // the product self-destruct.
                response.ActionTaken = ThreatResponseAction.Log;
                response.Success = false;
                response.FailureCode = "protected_target_hard_ioc";
                response.Message =
                    "A hard malware indicator matched a Quarivio-protected target. "
                    + "Automatic mutation was refused; isolate the device and use a "
                    + "signed offline repair workflow.";
                RecordResponse(response);
                return response;
            }

            response.ActionTaken = ThreatResponseAction.Log;
            response.Success = true;
            response.Message = "Self-trust hit; detection suppressed";
            RecordResponse(response);
            return response;
        }

        // This fires only when the path is protected and the threat is suppressible, which means
        // there is no hard evidence or the file is a critical system image. A protected but
        // non-critical file that has hard evidence continues on to normal handling.
        if (!string.IsNullOrEmpty(threat.FilePath)
            && SystemSafelist.ShouldProtectFromQuarantine(threat.FilePath)
            && ShouldSuppressSafelistedThreat(threat, threat.FilePath))
        {
            if (hardMalwareEvidence)
            {
                // A critical operating-system image cannot be renamed or deleted
                // in place without risking boot.
                response.ActionTaken = ThreatResponseAction.Log;
                response.Success = false;
                response.FailureCode = "critical_system_hard_ioc";
                response.Message =
                    "A hard malware indicator matched a critical operating-system image. "
                    + "Automatic mutation was refused; isolate the device and use "
                    + "signed Windows offline repair.";
            }
            else
            {
                response.ActionTaken = ThreatResponseAction.Log;
                response.Success = true;
                response.Message =
                    "System safelist hit (" + Path.GetFileName(threat.FilePath)
                    + ") - action suppressed to avoid OS damage";
            }
            RecordResponse(response);
            return response;
        }

        // Dedupe runs before the allow list and policy. A second detection of the same hash and
        // path within 10 seconds of a successful containment is logged, not re-contained.
        if (WasSuccessfullyContainedRecently(threat))
        {
            response.ActionTaken = ThreatResponseAction.Log;
            response.Success = true;
            response.Message = "The exact threat identity was already contained within the dedupe window";
            RecordResponse(response);
            return response;
        }

        // Hard evidence overrides the user's allow list, so an allowed hash or path that matches
        // an IOC or YARA rule is still handled.
        if (!hardMalwareEvidence && _allowList != null &&
            _allowList.IsAllowed(threat.FilePath, threat.Hash))
        {
            response.ActionTaken = ThreatResponseAction.AllowOnce;
            response.Success = true;
            response.Message = "File matches user allow list";
            RecordResponse(response);
            return response;
        }

        // An uncorroborated medium heuristic is queued for review before any policy is resolved,
        // so the severity defaults never apply to it.
        if (RequiresPendingReviewForAutomaticContainment(threat))
        {
            return QueuePendingReviewWithoutContainment(threat, response);
        }

        var criticality = ClassifyCriticality(threat);
        var policy = ResolvePolicy(threat, criticality);

        var userChose = false;
        // The cap is applied once before prompting, so that a capped policy that no longer asks
        // for a prompt skips the prompt entirely.
        policy = ApplyResponseCap(policy, maxAutoResponse, threat);

        // Decide whether this threat is "serious" enough to warrant user input.
        var seriousEnough = (int)threat.Severity >= (int)PromptMinSeverity
                            || (int)criticality >= (int)ThreatCriticality.Critical
                            || (IsSerious != null && SafeIsSerious(threat));

        if (policy == ThreatResponseAction.PromptUser && seriousEnough)
        {
            // The notification event is best-effort. A throwing subscriber must not stop the
            // decision from being collected.
            try { UserPromptRequested?.Invoke(this, threat); } catch { }

            if (UserPromptHandler != null)
            {
                try
                {
                    var promptTask = UserPromptHandler(threat);
                    // A handler that returns no task is treated the same as having no handler at
                    // all.
                    if (promptTask == null)
                    {
                        policy = ThreatResponseAction.AutoQuarantineAndBlock;
                    }
                    else
                    {
                        // A decision that arrives after the containment deadline is not
                        // a human authorization for this fail-safe penalty.
                        var timeout = Task.Delay(PromptDecisionTimeout, ct);
                        // The prompt races a timer. Only a decision that finishes first counts as
                        // the user's choice; after the deadline the fail-safe policy is applied
                        // instead.
                        var completed = await Task.WhenAny(promptTask, timeout).ConfigureAwait(false);
                        if (ReferenceEquals(completed, promptTask))
                        {
                            policy = await promptTask.ConfigureAwait(false);
                            userChose = true;
                        }
                        else
                        {
                            // WhenAny also completes when the delay is cancelled. This check
                            // separates caller cancellation, which propagates, from a real
                            // timeout, which falls through to the fail-safe.
                            ct.ThrowIfCancellationRequested();
                            policy = ThreatResponseAction.AutoQuarantineAndBlock;
                            // The abandoned prompt task may still fault later, so its exception is
                            // observed to keep it from surfacing as unobserved.
                            ObserveLatePromptFailure(promptTask);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    // Any handler failure is treated like an unanswered prompt rather than as
                    // permission to leave the file alone.
                    policy = ThreatResponseAction.AutoQuarantineAndBlock;
                }
            }
            else
            {
                policy = ThreatResponseAction.AutoQuarantineAndBlock;
            }
        }
        else if (policy == ThreatResponseAction.PromptUser)
        {
            // A prompt policy for a threat below the prompt threshold never waits for a human.
            // Elevated or higher criticality gets the stronger automatic action, and everything
            // else gets plain quarantine.
            policy = (int)criticality >= (int)ThreatCriticality.Elevated
                ? ThreatResponseAction.AutoQuarantineAndBlock
                : ThreatResponseAction.AutoQuarantine;
        }

        // Apply the active response level to prompt/default dispositions as well.
        if (!userChose)
        {
            // The cap is applied a second time because the prompt fallbacks above can raise the
            // policy back to AutoQuarantineAndBlock. A user's explicit choice is never capped.
            policy = ApplyResponseCap(policy, maxAutoResponse, threat);
        }

        // Taking a file away or stopping it from running is always a human decision,
        // so automatic containment is withheld and queued for review.
        if (!userChose && IsAutomaticContainmentPolicy(policy))
        {
            return QueuePendingReviewWithoutContainment(
                threat,
                response,
                "automatic containment, which is disabled so that taking a file away or stopping it from running is always a human decision");
        }

        // Both fields start equal. The containment paths may later downgrade ActionTaken, while
        // RequestedAction keeps what was asked for, for example to report a delete that was
        // downgraded to quarantine.
        response.RequestedAction = policy;
        response.ActionTaken = policy;

        try
        {
            ct.ThrowIfCancellationRequested();
            switch (policy)
            {
                case ThreatResponseAction.AutoQuarantine:
                case ThreatResponseAction.AutoQuarantineAndBlock:
                case ThreatResponseAction.AutoDelete:
                    await QuarantineThenContainAsync(threat, response, expectedIdentity, ct)
                        .ConfigureAwait(false);
                    break;

                case ThreatResponseAction.Block:
                    if (!TryResolveThreatIdentity(
                            threat,
                            expectedIdentity,
                            out var threatIdentity,
                            out var threatIdentityFailure))
                    {
                        SetNoActionFailure(
                            response,
                            "identity_mismatch",
                            "Execution block refused: " + threatIdentityFailure);
                        break;
                    }

                    var blockedIdentity = RemediationSafety.TryApplyExecuteDeny(
                        threatIdentity,
                        out var blockFailure);
                    response.ExecutionBlocked = blockedIdentity;
                    response.Success = blockedIdentity;
                    response.ActionTaken = blockedIdentity
                        ? ThreatResponseAction.Block
                        : ThreatResponseAction.Log;
                    response.FailureCode = blockedIdentity
                        ? null
                        : "block_failed";
                    response.Message = blockedIdentity
                        ? "Execution blocked for the verified file path"
                        : "Execution block failed: " + blockFailure;
                    break;

                case ThreatResponseAction.AllowOnce:
                    // Verified false-positive suppression only. Do NOT remember this in
                    // AllowListManager by raw filename: that would exempt a future,
                    // different file with the same name on the next scan.
                    if (!string.IsNullOrEmpty(threat.Hash))
                    {
                        // The allowance is stored by hash only and expires after 24 hours. A
                        // threat without a hash is allowed this time but not remembered.
                        _allowList.AddHash(threat.Hash, $"Allowed once: {threat.ThreatName ?? "threat"}", TimeSpan.FromHours(24));
                    }

                    response.Success = true;
                    response.Message = "Allowed once";
                    break;

                case ThreatResponseAction.Log:
                default:
                    response.Success = true;
                    response.Message = "Logged";
                    break;
            }
        }
        catch (Exception ex)
        {
            response.ActionTaken = ThreatResponseAction.Log;
            response.Success = false;
            response.FailureCode = ex is OperationCanceledException ? "cancelled" : "unhandled_error";
            response.Message = $"Error: {ex.Message}";
        }

        var level = threat.Severity switch
        {
            ThreatSeverity.Critical => LogLevel.Critical,
            ThreatSeverity.High => LogLevel.Error,
            ThreatSeverity.Medium => LogLevel.Warning,
            _ => LogLevel.Info
        };
        try { EventLogger.Instance.Log(level, "ThreatAction",
            $"{threat.ThreatName} [{threat.Severity}] -> {policy}: {response.Message}"); } catch { }

        // Serious threats have already gone through the prompt path, so only the other threats get
        // an after-the-fact toast.
        if (!seriousEnough && ToastHandler != null)
        {
            try { ToastHandler(threat, response); } catch { }
        }

        // Remembering happens before recording, so a listener reacting to ActionExecuted already
        // sees the dedupe entry.
        RememberSuccessfulContainment(threat, response);
        RecordResponse(response);
        return response;
    }

    private static void ObserveLatePromptFailure(Task<ThreatResponseAction> promptTask)
    {
        if (promptTask is null)
        {
            return;
        }

        // The continuation runs only when the task faults, because NotOnRanToCompletion plus
        // NotOnCanceled leaves just the faulted case. Reading Exception marks the fault as
        // observed.
        promptTask.ContinueWith(
            static task =>
            {
                // Retrieve the observation without allowing an application-less
                // console host to crash on a late AggregateException after the
                // fail-safe penalty has already been committed.
                _ = task.Exception;
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously
                | TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled,
            TaskScheduler.Default);
    }

    /// <summary>
    /// True when the detector produced corroborated, hard malware evidence. This is an
    /// execution guard for otherwise-suppressed paths (self-trust / signed-system hits).
    /// </summary>
    internal static bool HasHardMalwareEvidence(ThreatInfo threat) =>
        threat is not null &&
        (threat.IocHardMatch ||
         threat.YaraHardMatch ||
         threat.Verdict == ThreatVerdict.Confirmed_Malicious);

    /// <summary>
    /// Safelist suppression shortcut for <see cref="HandleThreatCoreAsync"/>: a signed/critical
    /// system image is normally masked; hard evidence lifts the mask except for critical
    /// system images.
    /// </summary>
    internal static bool ShouldSuppressSafelistedThreat(
        ThreatInfo threat,
        string filePath)
    {
        return !HasHardMalwareEvidence(threat)
               || SystemSafelist.IsCriticalSystemImagePath(filePath);
    }

    /// <summary>
    /// Detects the one verdict that is in the containment policy's destructive class but is unambiguously
    /// unconfirmed: a medium Deep Scan heuristic with no concrete IOC/YARA match, narrower than Suspicious.
    /// It needs explicit review rather than either silent monitoring or automatic containment.
    /// </summary>
    internal static bool RequiresPendingReviewForAutomaticContainment(ThreatInfo threat)
    {
        // Every condition must hold for review-only handling: Medium severity, the
        // DeepScanPipeline detector, the name Heuristic.Suspicious, a type other than ransomware
        // or rootkit, no hard match, no confirmed verdict, and confidence below 0.95.
        if (threat is null || threat.Severity != ThreatSeverity.Medium)
        {
            return false;
        }

        if (!string.Equals(threat.Detector, "DeepScanPipeline", StringComparison.Ordinal))
        {
            return false;
        }

        if (!string.Equals(threat.ThreatName, "Heuristic.Suspicious", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Ransomware/rootkit engines are classified by behavior, so a medium severity is not a safe
        // demotion signal and must keep its configured defense policy.
        if (threat.Type == ThreatType.Ransomware || threat.Type == ThreatType.Rootkit)
        {
            return false;
        }

        if (threat.IocHardMatch || threat.YaraHardMatch)
        {
            return false;
        }

        if (threat.Verdict == ThreatVerdict.Confirmed_Malicious)
        {
            return false;
        }

        // A NaN confidence fails every comparison, so it is checked explicitly and treated as
        // below the threshold, which keeps such a threat in review.
        if (!double.IsNaN(threat.Confidence) && threat.Confidence >= 0.95)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// This path never touches the file. Success means only that a review item was created.
    /// </summary>
    private ThreatResponse QueuePendingReviewWithoutContainment(ThreatInfo threat, ThreatResponse response, string withheldReason = "an uncorroborated medium-confidence heuristic verdict")
    {
        PendingReviewItem? reviewItem = null;
        string? reviewFailure = null;
        try
        {
            // A null result from the queue is treated as a rejection, in the same way as a thrown
            // exception.
            reviewItem = _pendingReview.Add(threat);
            if (reviewItem is null)
            {
                reviewFailure = "the pending-review queue rejected the detection";
            }
        }
        catch (Exception ex)
        {
            reviewFailure = ex.GetBaseException().Message;
        }

        response.RequestedAction = ThreatResponseAction.Log;
        response.ActionTaken = ThreatResponseAction.Log;
        response.Success = reviewItem is not null;
        response.FailureCode = reviewItem is null ? "pending_review_queue_failed" : null;
        response.Message = reviewItem is not null
            ? "Pending review queued; automatic containment withheld for " + withheldReason
            : "Automatic containment withheld for " + withheldReason + ", but review queueing failed: " + (reviewFailure ?? "unknown failure");

        var pendingLevel = reviewItem is not null ? LogLevel.Warning : LogLevel.Error;
        try
        {
            EventLogger.Instance.Log(
                pendingLevel,
                "ThreatAction",
                (threat.ThreatName ?? "Heuristic.Suspicious") + " [" + threat.Severity + "] -> PendingReview: " + response.Message);
        }
        catch { }

        // The toast is sent on this path regardless of seriousness, since the user is the only one
        // who will act on a queued item.
        if (ToastHandler != null)
        {
            try { ToastHandler(threat, response); } catch { }
        }

        RecordResponse(response);
        return response;
    }

    internal static bool IsAutomaticContainmentPolicy(
        ThreatResponseAction policy)
    {
        return policy == ThreatResponseAction.AutoQuarantine
            || policy == ThreatResponseAction.AutoQuarantineAndBlock
            || policy == ThreatResponseAction.AutoDelete
            || policy == ThreatResponseAction.Block;
    }

    private bool SafeIsSerious(ThreatInfo t)
    {
        try { return IsSerious!(t); } catch { return false; }
    }

    private async Task QuarantineThenContainAsync(
        ThreatInfo threat,
        ThreatResponse response,
        RemediationFileIdentity? expectedIdentity,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!TryResolveThreatIdentity(
                threat,
                expectedIdentity,
                out var threatIdentity,
                out var identityFailure))
        {
            SetNoActionFailure(
                response,
                "unsafe_target",
                "Quarantine refused: " + identityFailure);
            return;
        }

        // Remove the original only after a recovery copy has been committed. Never substitute
        // a path-only delete fallback: it could destroy the only copy.
        var commitState = new QuarantineCommitState();
        var ok = await _quarantine.QuarantineFileAsync(
            threat.FilePath,
            threat,
            threatIdentity,
            commitState).ConfigureAwait(false);

        response.RecoveryCopyCommitted = commitState.RecoveryCopyCommitted;
        response.SourceRemoved = commitState.SourceRemoved;
        response.QuarantineEntryId = commitState.EntryId;
        response.RecoveryPath = commitState.RecoveryPath;
        response.CapturedFileHash = commitState.FileHash;

        // Both the return value and the commit state must report success before the source counts
        // as contained. A true return without a committed state is still handled as a failure.
        if (ok && commitState.Success)
        {
            response.ActionTaken = ThreatResponseAction.AutoQuarantine;
            response.Success = true;
            response.FailureCode = null;
            response.Message = response.RequestedAction == ThreatResponseAction.AutoDelete
                ? "Recoverable quarantine committed; destructive delete policy was safely downgraded"
                : "Recoverable quarantine committed and the verified source was removed";
            return;
        }

        // Failure text falls back from the commit state, to the manager's last error, to a generic
        // message, so the response always explains why it failed.
        var containmentFailure = commitState.Failure;
        if (string.IsNullOrWhiteSpace(containmentFailure))
        {
            containmentFailure = _quarantine.LastError;
        }
        if (string.IsNullOrWhiteSpace(containmentFailure))
        {
            containmentFailure = "quarantine did not complete";
        }

        // If quarantine did not complete, deny execution of the verified source instead.
        // If that fails too, never report the file as contained.
        var blocked = RemediationSafety.TryApplyExecuteDeny(threatIdentity, out var blockFailure);
        response.ExecutionBlocked = blocked;

        if (blocked)
        {
            response.ActionTaken = ThreatResponseAction.Block;
            response.Success = true;
            response.FailureCode = "quarantine_failed_blocked";
            // The message distinguishes a recovery copy that was committed with the source still
            // present from a copy that was never made, so recovery can be checked.
            response.Message = (commitState.RecoveryCopyCommitted
                                   ? "Recovery copy committed, but source removal failed; verified source execution was blocked: "
                                   : "Quarantine failed; verified source execution was blocked: ")
                               + containmentFailure;
            return;
        }

        // Reaching this point means neither quarantine nor the block succeeded, so the result is
        // recorded as a failed Log, never as contained.
        SetNoActionFailure(
            response,
            commitState.RecoveryCopyCommitted ? "source_removal_and_block_failed" : "quarantine_and_block_failed",
            $"{containmentFailure}; execution block failed: {blockFailure}");
    }

    private static bool TryResolveThreatIdentity(
        ThreatInfo threat,
        RemediationFileIdentity? expectedIdentity,
        out RemediationFileIdentity identity,
        out string failure)
    {
        identity = default!;
        failure = string.Empty;

        if (threat is null || string.IsNullOrWhiteSpace(threat.FilePath))
        {
            failure = "threat file path was not supplied";
            return false;
        }

        // The path is compared before any file is opened, so a verified identity can never be
        // applied to a different path.
        if (expectedIdentity is not null &&
            !RemediationSafety.SamePath(expectedIdentity.FullPath, threat.FilePath))
        {
            failure = "verified identity path does not match threat path";
            return false;
        }

        // A threat with a SHA-256 hash is captured together with a hash check, so changed bytes
        // fail here. Without one, only the file object itself can be captured.
        if (RemediationSafety.IsSha256(threat.Hash))
        {
            if (!RemediationSafety.TryCaptureFileAndHash(threat.FilePath, threat.Hash, out var actual, out _, out failure))
            {
                return false;
            }

            // Even when the path matches, the live file must be the same object that was verified.
            // A replaced file is refused rather than acted on.
            if (expectedIdentity is not null && !RemediationSafety.SameFile(expectedIdentity, actual))
            {
                failure = "live file object no longer matches the verified detection identity";
                return false;
            }

            // The caller's verified identity is preferred over the freshly captured one once the
            // two are known to match.
            identity = expectedIdentity ?? actual;
            return true;
        }

        if (!RemediationSafety.TryCaptureFile(threat.FilePath, out var pathOnly, out failure))
        {
            return false;
        }

        if (expectedIdentity is not null && !RemediationSafety.SameFile(expectedIdentity, pathOnly))
        {
            failure = "live file object no longer matches the verified detection identity";
            return false;
        }

        identity = expectedIdentity ?? pathOnly;
        return true;
    }

    private static void SetNoActionFailure(ThreatResponse response, string failureCode, string message)
    {
        response.ActionTaken = ThreatResponseAction.Log;
        response.Success = false;
        response.FailureCode = failureCode;
        response.Message = message;
    }

    /// <summary>
    /// Enforce a graduated response-level ceiling on an already-resolved policy.
    /// Only downward moves are applied (never up); returns the (possibly) capped action.
    /// </summary>
    private static ThreatResponseAction ApplyResponseCap(
        ThreatResponseAction policy,
        ThreatResponseAction? cap,
        ThreatInfo? threat)
    {
        if (cap is null) return policy;
        // A policy at or below the cap passes through unchanged, so a cap can only lower a policy
        // and never raise it. For example, a Block policy with an AutoQuarantine cap becomes
        // AutoQuarantine, while Log stays Log.
        if (ResponseRank(policy) <= ResponseRank(cap.Value)) return policy;

        try
        {
            EventLogger.Instance.Info(
                "ThreatActions",
                "Graduated containment: capped " + policy + " -> " + cap.Value +
                " for " + (threat?.ThreatName ?? "?"));
        }
        catch { }

        return cap.Value;
    }

    private static int ResponseRank(ThreatResponseAction a) => a switch
    {
        ThreatResponseAction.Log => 0,
        ThreatResponseAction.AllowOnce => 0,
        ThreatResponseAction.PromptUser => 1,
        ThreatResponseAction.AutoQuarantine => 2,
        ThreatResponseAction.Block => 3,
        ThreatResponseAction.AutoQuarantineAndBlock => 4,
        ThreatResponseAction.AutoDelete => 5,
        _ => 5
    };

    /// <summary>
    /// Convenience wrapper used by the legacy pipeline: maps a verdict to a ResponseAction
    /// and applies it. Returns the applied ResponseAction.
    /// </summary>
    public async Task<Analysis.ResponseAction> ApplyVerdictPolicyAsync(ThreatInfo threat, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (threat == null) return Analysis.ResponseAction.Monitor;

        // User allow list (e.g. expired "Allowed once" entries) is still honored when only a
        // ThreatVerdict is available; the full policy path (HandleThreatAsync) applies it first.
        if (_allowList != null && _allowList.IsAllowed(threat.FilePath, threat.Hash))
            return Analysis.ResponseAction.Monitor;

        // Self-protection short-circuits every verdict.
        if (SelfTrust.IsSelfPath(threat.FilePath) ||
            SelfTrust.IsSelfHash(threat.Hash))
        {
            return Analysis.ResponseAction.Monitor;
        }

        // Signed/critical OS images must not receive policy-driven quarantine blocks.
        if (!string.IsNullOrEmpty(threat.FilePath) &&
            SystemSafelist.ShouldProtectFromQuarantine(threat.FilePath))
        {
            return Analysis.ResponseAction.Monitor;
        }

        var action = MapVerdictToAction(threat);

        // Never leave a detection silently missing because a containment helper failed:
        // preserve a human-review entry whenever containment does not complete successfully.
        if (action == Analysis.ResponseAction.Quarantine)
        {
            if (!TryResolveThreatIdentity(
                    threat,
                    null,
                    out var threatIdentity,
                    out var identityFailure))
            {
                LogVerdictFailure(threat, "Quarantine refused: " + identityFailure);
                // An identity failure still leaves a review entry, so the detection is never
                // silently dropped.
                _pendingReview.Add(threat);
                return Analysis.ResponseAction.Alert;
            }

            var commitState = new QuarantineCommitState();
            if (await _quarantine.QuarantineFileAsync(
                    threat.FilePath,
                    threat,
                    threatIdentity,
                    commitState).ConfigureAwait(false)
                && commitState.Success)
            {
                // Even a successful quarantine is queued for review, marked as contained.
                _pendingReview.Add(threat, threatContained: true);
                return Analysis.ResponseAction.Quarantine;
            }

            var blocked = RemediationSafety.TryApplyExecuteDeny(
                threatIdentity,
                out var blockFailure);
            _pendingReview.Add(threat);
            LogVerdictFailure(
                threat,
                (commitState.Failure ?? "Quarantine did not complete")
                + (blocked
                    ? "; verified source execution blocked"
                    : "; execution block failed: " + blockFailure));
            // Block_Pending_Review is reported only if the fallback deny really applied; otherwise
            // the result is Alert.
            return blocked
                ? Analysis.ResponseAction.Block_Pending_Review
                : Analysis.ResponseAction.Alert;
        }

        if (action == Analysis.ResponseAction.Block_Pending_Review)
        {
            var blocked = false;
            if (TryResolveThreatIdentity(
                    threat,
                    null,
                    out var blockIdentity,
                    out var blockFailure))
            {
                blocked = RemediationSafety.TryApplyExecuteDeny(
                    blockIdentity,
                    out blockFailure);
            }

            // The review entry is added whether or not the block worked.
            _pendingReview.Add(threat);
            if (!blocked)
            {
                LogVerdictFailure(threat, "Execution block failed: " + blockFailure);
                return Analysis.ResponseAction.Alert;
            }

            return Analysis.ResponseAction.Block_Pending_Review;
        }

        if (action == Analysis.ResponseAction.Alert)
        {
            try
            {
                EventLogger.Instance.Warning(
                    "ThreatAction",
                    "Alert: " + threat.ThreatName + " conf=" + threat.Confidence.ToString("F2"));
            }
            catch { }
        }

        return action;
    }

    private static void LogVerdictFailure(ThreatInfo threat, string failure)
    {
        try
        {
            EventLogger.Instance.Error(
                "ThreatAction",
                "Remediation failed for " + (threat?.ThreatName ?? "unknown threat") + ": " + failure);
        }
        catch { }
    }

    public Analysis.ResponseAction MapVerdictToAction(ThreatInfo threat)
    {
        if (threat == null) return Analysis.ResponseAction.Monitor;

        var sensitivity = QuarivioSettings.Current?.DetectionSensitivity
            ?? DetectionSensitivity.Balanced;

        var confidence = threat.Confidence;
        var hasIocHardMatch = threat.IocHardMatch || threat.YaraHardMatch;

        // A Confirmed verdict needs confidence of at least 0.95 or a hard match to quarantine. For
        // example, Confirmed at 0.9 with no hard match falls through to the 0.8 to 0.95 band and
        // is blocked pending review.
        if (threat.Verdict == ThreatVerdict.Confirmed_Malicious &&
            (confidence >= 0.95 || hasIocHardMatch))
        {
            return Analysis.ResponseAction.Quarantine;
        }

        // The confidence bands are half-open: 0.8 falls in this tier and 0.95 does not. A verdict
        // label reaches a tier even when confidence is lower.
        if (threat.Verdict == ThreatVerdict.Likely_Malicious ||
            (confidence >= 0.8 && confidence < 0.95))
        {
            if (sensitivity == DetectionSensitivity.Aggressive)
                return Analysis.ResponseAction.Quarantine;
            return Analysis.ResponseAction.Block_Pending_Review;
        }

        if (threat.Verdict == ThreatVerdict.Suspicious ||
            (confidence >= 0.5 && confidence < 0.8))
        {
            if (sensitivity == default(DetectionSensitivity))
                return Analysis.ResponseAction.Alert;
            return Analysis.ResponseAction.Block_Pending_Review;
        }

        // Anything below 0.5 with no qualifying verdict is only monitored.
        return Analysis.ResponseAction.Monitor;
    }

    // Maps a threat to a criticality tier used to pick the response policy.
    public ThreatCriticality ClassifyCriticality(ThreatInfo threat)
    {
        if (threat == null) return ThreatCriticality.Standard;

        var name = (threat.ThreatName ?? string.Empty).ToLowerInvariant();
        // Markers are substrings of the name. For example, "Win32.LockBit.A" matches "lockbit" and
        // becomes UltraCritical whatever its severity.
        foreach (var marker in UltraCriticalNames)
        {
            if (name.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                return ThreatCriticality.UltraCritical;
        }

        // Ransomware and rootkit types are Critical even at low severity.
        if (threat.Type == ThreatType.Ransomware || threat.Type == ThreatType.Rootkit)
            return ThreatCriticality.Critical;

        if (threat.Severity == ThreatSeverity.Critical)
            return ThreatCriticality.Critical;

        if (threat.Severity == ThreatSeverity.High)
            return ThreatCriticality.Elevated;

        return ThreatCriticality.Standard;
    }

    // Applies ordered policy rules: ultra-critical names first, then the
    // per-severity default from the settings panel.
    private ThreatResponseAction ResolvePolicy(ThreatInfo threat, ThreatCriticality criticality)
    {
        // 1. Ultra-critical (ransomware families, kernel bootkits, MBR wipers): always block.
        if (criticality == ThreatCriticality.UltraCritical)
            return ThreatResponseAction.AutoQuarantineAndBlock;

        // 2. Settings-driven default per severity tier.
        return threat.Severity switch
        {
            ThreatSeverity.Critical => DefaultPolicyCritical,
            ThreatSeverity.High => DefaultPolicyHigh,
            ThreatSeverity.Medium => DefaultPolicyMedium,
            _ => DefaultPolicyLow
        };
    }

    private bool WasSuccessfullyContainedRecently(ThreatInfo threat)
    {
        var key = ContainmentKey(threat);
        return key is not null && _recentSuccessfulContainments.TryGetValue(key, out var contained)
            && DateTime.UtcNow - contained < _dedupeWindow;
    }

    private void RememberSuccessfulContainment(ThreatInfo threat, ThreatResponse response)
    {
        // Only a successful response that actually removed the source or blocked execution arms
        // the dedupe, so failures and log-only results are retried on the next detection.
        if (response is null || !response.Success || (!response.SourceRemoved && !response.ExecutionBlocked))
        {
            return;
        }

        var key = ContainmentKey(threat);
        if (key is null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        _recentSuccessfulContainments[key] = now;
        // Pruning runs only once more than 1024 keys are held, and it removes entries older than 5
        // minutes. That is far beyond the 10-second window, so no active suppression is lost.
        if (_recentSuccessfulContainments.Count <= 1024)
        {
            return;
        }

        var cutoff = now - TimeSpan.FromMinutes(5);
        foreach (var stale in _recentSuccessfulContainments.Where(p => p.Value < cutoff).ToList())
        {
            _recentSuccessfulContainments.TryRemove(stale.Key, out _);
        }
    }

    private static string? ContainmentKey(ThreatInfo threat)
    {
        // No key is built without both a hash and a path. Such threats are never deduplicated.
        if (threat is null || string.IsNullOrWhiteSpace(threat.Hash) || string.IsNullOrWhiteSpace(threat.FilePath))
        {
            return null;
        }

        // Neither identity alone is sufficient for forensic suppression: a reused
        // path can receive different bytes, and identical bytes can appear at two
        // distinct locations.
        return threat.Hash.Trim().ToUpperInvariant() + "|" +
               Path.GetFullPath(threat.FilePath).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
    }

    public bool RemoveExecutionBlock(string? path)
    {
        var removed = RemediationSafety.TryRemoveExecuteDeny(path, out var failure);
        if (!removed)
        {
            try
            {
                EventLogger.Instance.Error("ThreatAction", "Execution-block rollback failed: " + failure);
            }
            catch { }
        }
        return removed;
    }

    public bool RemoveIfeoBlock(string? path)
    {
        try
        {
            var name = Path.GetFileName(path);
            // A null or directory-only path yields no file name, and the method returns false
            // before opening the registry.
            if (string.IsNullOrWhiteSpace(name)) return false;

            const string root = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
            using var baseKey = Registry.LocalMachine.OpenSubKey(root, writable: true);
            if (baseKey is null) return false;

            // A missing entry is not an error, so the method returns true when nothing was there
            // to remove.
            baseKey.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
            return true;
        }
        catch { return false; }
    }

    private void RecordResponse(ThreatResponse response)
    {
        // The sequence is assigned before the entry becomes visible in the queue, so every visible
        // entry carries a positive, unique, increasing number. Paging filters out sequence 0 as
        // not yet assigned.
        response.TelemetrySequence = Interlocked.Increment(ref _telemetrySequence);
        _history.Enqueue(response);
        NoteResponse(response);
        // Trimming after the enqueue keeps the queue at about MaxHistorySize. Concurrent callers
        // can each dequeue, so the count may briefly drop below the cap but never stays above it.
        // The oldest entries are evicted first, which is what makes FirstAvailableSequence rise
        // and creates telemetry gaps.
        while (_history.Count > MaxHistorySize && _history.TryDequeue(out _))
        {
        }
        // Subscriber exceptions are swallowed so a faulty listener cannot undo or abort a response
        // that is already recorded.
        try { ActionExecuted?.Invoke(this, response); } catch { }
    }

    public List<ThreatResponse> GetHistory() => [.. _history];

    public Dictionary<ThreatResponseAction, int> GetActionStatistics()
    {
        var stats = new Dictionary<ThreatResponseAction, int>();
        // Every enum value starts at zero, so actions that never occurred still appear in the
        // result.
        foreach (ThreatResponseAction action in Enum.GetValues(typeof(ThreatResponseAction)))
            stats[action] = 0;

        foreach (var response in _history)
            stats[response.ActionTaken]++;

        return stats;
    }

    private static readonly string[] UltraCriticalNames = new[]
    {
        "ransom", "wannacry", "petya", "locky", "ryuk", "conti",
        "lockbit", "revil", "darkside", "clop", "maze",
        "bootkit", "rootkit.kernel", "mbr.overwrite",
        "wiper", "hermetic"
    };
}
