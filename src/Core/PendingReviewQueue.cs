/*
 * Keeps file detections and suspended processes that wait for a decision in two stores, and
 * mirrors their visible records in Items. Every change runs under _sync and is committed to a
 * store first. A Refresh then rebuilds Items from both stores, on the WPF dispatcher when the
 * caller is on another thread. File decisions only remove the stored record. Process decisions go
 * through RunProcessAction, which stores the intent, re-checks the live process against the stored
 * identity, acts, and stores the outcome. ItemAdded is raised after the lock is released.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Quarivio.Core.Analysis;
using Quarivio.Core.Logging;
using Quarivio.Desktop;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Detections and paused processes that wait for a human decision. File verdicts and
    /// suspended processes live in their own protected stores; Items shows both, and is rebuilt
    /// from the stores after every change so it never shows a decision that was not committed.
    /// </summary>
    public sealed class PendingReviewQueue
    {
        /// <summary>
        /// Lazy&lt;T&gt;, in its default thread-safety mode, builds the shared queue once, on first
        /// use of Instance, with stores created by their parameterless constructors.
        /// </summary>
        private static readonly Lazy<PendingReviewQueue> _instance =
            new Lazy<PendingReviewQueue>(() => new PendingReviewQueue(new PendingFileReviewStore(), new PendingProcessRemediationStore()));

        private readonly PendingFileReviewStore _files;
        private readonly PendingProcessRemediationStore _processes;
        /// <summary>
        /// Guards both stores and every Refresh, so a store change and the rebuild of Items that
        /// follows it are not interleaved with another change on this instance.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// How long an automatically quarantined file stays restorable from its review item.
        /// </summary>
        public static TimeSpan AutoQuarantineRestoreWindow { get; } = TimeSpan.FromDays(30);

        /// <summary>
        /// The first access runs the constructor, and with it a first Refresh over the stores; an
        /// exception thrown there surfaces from this getter.
        /// </summary>
        public static PendingReviewQueue Instance => _instance.Value;

        /// <summary>
        /// Only ReplaceItems changes this collection. It is cleared and refilled on each Refresh,
        /// so bindings see a reset followed by one add per item.
        /// </summary>
        public ObservableCollection<PendingReviewItem> Items { get; } = new ObservableCollection<PendingReviewItem>();

        /// <summary>
        /// Raised once for each newly created review item, not for a repeat detection merged into
        /// an existing one.
        /// </summary>
        public event EventHandler<PendingReviewItem> ItemAdded;

        /// <summary>
        /// Both stores are required; the Refresh at the end fills Items with whatever the stores
        /// already hold.
        /// </summary>
        internal PendingReviewQueue(PendingFileReviewStore files, PendingProcessRemediationStore processes)
        {
            _files = files ?? throw new ArgumentNullException(nameof(files));
            _processes = processes ?? throw new ArgumentNullException(nameof(processes));
            Refresh();
        }

        /// <summary>
        /// Queues a file verdict. Returns the committed item, or null when the detection could not
        /// be stored (for example, it has no SHA-256), with the reason logged.
        /// </summary>
        public PendingReviewItem Add(ThreatInfo threat, bool threatContained = false)
        {
            PendingReviewItem committed;
            bool created;
            lock (_sync)
            {
                // created is false when the store merged this detection into an existing item; the
                // discarded out value is not used here.
                if (!_files.TryAdd(threat, threatContained, out committed, out created, out _, out string failure))
                {
                    Log(LogLevel.Error, "Review item was not queued: " + failure);
                    return null;
                }
                Refresh();
            }
            // The committed record is returned, not an item built from the argument, so for a
            // repeat detection the caller gets the merged item the store kept.
            PendingReviewItem visible = committed;
            if (created)
            {
                // Raised after the lock is released and only for a newly created item; a handler
                // exception is swallowed and the item stays committed.
                try { ItemAdded?.Invoke(this, visible); } catch { }
            }
            return visible;
        }

        /// <summary>
        /// Records the decision on an item. For a file verdict the caller has already carried the
        /// decision out (allow-listed or quarantined the file); this clears the item. A process
        /// decision is carried out here through the matching process action.
        /// </summary>
        public void Resolve(string id, PendingReviewDecision decision, string reason, string actor)
        {
            // The three process decisions carry out their action and return; the
            // PendingProcessActionResult is discarded here, so a caller that needs the outcome
            // calls those methods directly. Every other decision is treated as a file verdict
            // below.
            switch (decision)
            {
                case PendingReviewDecision.ResumeProcess:
                    ResumeSuspendedProcess(id, reason, actor);
                    return;
                case PendingReviewDecision.TerminateProcess:
                    TerminateSuspendedProcess(id, reason, actor);
                    return;
                case PendingReviewDecision.DismissStaleProcess:
                    DismissStaleProcess(id, reason, actor);
                    return;
            }

            lock (_sync)
            {
                // Any decision not handled above removes the file record; when the removal fails,
                // nothing is logged as resolved.
                if (!_files.TryRemove(id, out string failure))
                {
                    Log(LogLevel.Error, "Review decision " + decision + " was not committed: " + failure);
                    // Refreshes on the failure path too, so Items matches the store even when the
                    // removal did not go through.
                    Refresh();
                    return;
                }
                Refresh();
            }
            // Logged after the lock is released; a null actor is written as "unknown" and a null
            // reason as empty text.
            Log(LogLevel.Info, "Review item " + id + " resolved as " + decision + " by " + (actor ?? "unknown") + ": " + (reason ?? string.Empty));
        }

        // ---------------- suspended processes -----------------

        /// <summary>
        /// Keeps a suspended process paused under a durable review item. When the item cannot be
        /// stored the process is resumed instead, so nothing is left frozen without a record; the
        /// result is then null and error says why.
        /// </summary>
        public static PendingReviewItem QueueSuspendedProcessOrResume(ThreatInfo threat, RemediationProcessIdentity? processIdentity, string reason, out string error)
        {
            error = null;
            // Without an exact identity there is nothing the store could re-check later, so the
            // process is neither queued nor resumed here.
            if (processIdentity == null)
            {
                error = "no exact process identity was supplied";
                return null;
            }
            string queueFailure;
            PendingReviewItem item = null;
            // Instance is read inside the try, so a failure to construct the queue is handled like
            // a failed store write and still leads to the resume below.
            try
            {
                item = Instance.QueueSuspendedProcess(threat, processIdentity, reason, out queueFailure);
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost cause rather than an exception that wraps
                // it.
                queueFailure = ex.GetBaseException().Message;
            }
            if (item != null)
                return item;

            // Resumes with the identity the caller supplied; whether this succeeds only changes
            // the wording of error.
            bool resumed = RemediationSafety.TryResumeProcess(processIdentity, out string resumeFailure);
            // Example: a store failure "disk full" followed by a successful resume gives "pending
            // review could not record the paused process (disk full); the process was resumed".
            error = "pending review could not record the paused process (" + (queueFailure ?? "unknown failure") + "); " +
                (resumed ? "the process was resumed" : "resuming it also failed: " + resumeFailure);
            // Logged as Critical whether or not the resume worked.
            Log(LogLevel.Critical, error);
            return null;
        }

        /// <summary>
        /// identity must not be null; threat may be null, and then the record falls back to the
        /// image path, "Unknown threat", a Suspicious verdict and zero confidence.
        /// </summary>
        internal PendingReviewItem QueueSuspendedProcess(ThreatInfo threat, RemediationProcessIdentity identity, string reason, out string failure)
        {
            var image = identity.ImageIdentity;
            // Confidence is clamped into 0..1 and NaN is stored as 0, so 1.4 becomes 1 and -0.2
            // becomes 0. When the image identity is missing, its four fields are stored as zero.
            var record = new SuspendedProcessRecord
            {
                FilePath = threat?.FilePath ?? identity.ImagePath,
                Hash = threat?.Hash ?? string.Empty,
                ThreatName = threat?.ThreatName ?? "Unknown threat",
                Detector = threat?.Detector ?? string.Empty,
                Reason = reason ?? string.Empty,
                Confidence = threat == null || double.IsNaN(threat.Confidence) ? 0 : Math.Max(0, Math.Min(1, threat.Confidence)),
                Verdict = (int)(threat?.Verdict ?? ThreatVerdict.Suspicious),
                FirstSeenUtc = DateTime.UtcNow,
                ProcessId = identity.ProcessId,
                ProcessCreationFileTimeUtc = identity.CreationFileTimeUtc,
                ProcessImagePath = identity.ImagePath,
                ImageVolumeSerialNumber = image?.VolumeSerialNumber ?? 0,
                ImageFileIndex = image?.FileIndex ?? 0,
                ImageLength = image?.Length ?? 0,
                ImageLastWriteFileTimeUtc = image?.LastWriteFileTimeUtc ?? 0
            };
            SuspendedProcessRecord committed;
            lock (_sync)
            {
                // On failure Items is left as it was, and failure carries the store's reason back
                // to QueueSuspendedProcessOrResume.
                if (!_processes.TryAdd(record, out committed, out failure))
                    return null;
                Refresh();
            }
            // Built from the committed record, not the local one, so the item shows what the store
            // kept, such as its Id.
            PendingReviewItem visible = ToItem(committed);
            // Unlike Add, this raises the event on every successful queueing, since the process
            // store reports no merge.
            try { ItemAdded?.Invoke(this, visible); } catch { }
            return visible;
        }

        /// <summary>
        /// Resume and terminate share RunProcessAction; only the terminate flag differs.
        /// </summary>
        public PendingProcessActionResult ResumeSuspendedProcess(string id, string reason, string actor)
        {
            return RunProcessAction(id, terminate: false, reason, actor);
        }

        public PendingProcessActionResult TerminateSuspendedProcess(string id, string reason, string actor)
        {
            return RunProcessAction(id, terminate: true, reason, actor);
        }

        public PendingProcessActionResult DismissStaleProcess(string id, string reason, string actor)
        {
            lock (_sync)
            {
                // The store decides whether the record may be dismissed; no process is captured or
                // changed on this path.
                bool dismissed = _processes.TryDismissStale(id, actor, reason, out string failure);
                Refresh();
                // ItemResolved mirrors Success, so a failed dismissal leaves the item in place and
                // puts the store's reason in Message.
                return new PendingProcessActionResult
                {
                    Success = dismissed,
                    ItemResolved = dismissed,
                    State = dismissed ? SuspendedProcessRecordState.Dismissed.ToString() : "NotDismissed",
                    Message = dismissed
                        ? "The stale process record was dismissed. No process was touched."
                        : "The record was not dismissed: " + failure
                };
            }
        }

        /// <summary>
        /// The intent is stored before the process is touched, the exact process identity is
        /// proven again, and the outcome is stored after. A changed identity touches nothing and
        /// leaves a stale record that can only be dismissed.
        /// </summary>
        private PendingProcessActionResult RunProcessAction(string id, bool terminate, string reason, string actor)
        {
            // verb feeds the messages, and the log appends "d" to it, giving "terminated" or
            // "resumed".
            string verb = terminate ? "terminate" : "resume";
            // The lock is held across the capture, the terminate or resume, and both store writes,
            // so two decisions cannot run the check and the action at the same time.
            lock (_sync)
            {
                try
                {
                    // When the store refuses to record the intent, nothing is captured or touched.
                    // State then reports the record's current state, or "Unavailable" when there
                    // is no record.
                    if (!_processes.TryBeginAction(id, terminate, actor, reason, out SuspendedProcessRecord record, out string failure))
                    {
                        return new PendingProcessActionResult
                        {
                            Success = false,
                            State = record?.State.ToString() ?? "Unavailable",
                            Message = "The " + verb + " request was not started: " + failure
                        };
                    }

                    // Rebuilt from the stored fields rather than from the live process, so the
                    // check and the action below target exactly what was recorded when the process
                    // was paused.
                    var identity = new RemediationProcessIdentity
                    {
                        ProcessId = record.ProcessId,
                        CreationFileTimeUtc = record.ProcessCreationFileTimeUtc,
                        ImagePath = record.ProcessImagePath,
                        ImageIdentity = new RemediationFileIdentity
                        {
                            FullPath = record.ProcessImagePath,
                            VolumeSerialNumber = record.ImageVolumeSerialNumber,
                            FileIndex = record.ImageFileIndex,
                            Length = record.ImageLength,
                            LastWriteFileTimeUtc = record.ImageLastWriteFileTimeUtc
                        }
                    };

                    // Stale when the process can no longer be captured (for example, it exited),
                    // when its creation time differs (the pid now belongs to another process), or
                    // when its image path or file identity differs from the record.
                    bool stale = !RemediationSafety.TryCaptureProcess(record.ProcessId, out RemediationProcessIdentity live, out string liveFailure)
                        || live.CreationFileTimeUtc != identity.CreationFileTimeUtc
                        || !RemediationSafety.SamePath(live.ImagePath, identity.ImagePath)
                        || !RemediationSafety.SameFile(live.ImageIdentity, identity.ImageIdentity);
                    if (stale)
                    {
                        string staleDetail = "The process identity no longer matches the paused process" +
                            (string.IsNullOrWhiteSpace(liveFailure) ? string.Empty : ": " + liveFailure);
                        // The stale outcome is written to the store; if that write fails, State
                        // becomes "DurabilityFailure" and the store's reason is appended to
                        // Message.
                        bool recorded = _processes.TryCompleteAction(id, SuspendedProcessRecordState.StaleIdentity, staleDetail, out _, out string staleFailure);
                        return new PendingProcessActionResult
                        {
                            Success = false,
                            StaleIdentity = true,
                            State = recorded ? SuspendedProcessRecordState.StaleIdentity.ToString() : "DurabilityFailure",
                            Message = staleDetail + ". No process was touched." +
                                (recorded ? string.Empty : " The record could not be updated: " + staleFailure)
                        };
                    }

                    string actionFailure;
                    // Both calls take the stored identity. A false result stores ActionFailed with
                    // the failure text; a true one stores Terminated or Resumed with an empty
                    // error.
                    bool acted = terminate
                        ? RemediationSafety.TryTerminateProcess(identity, out actionFailure)
                        : RemediationSafety.TryResumeProcess(identity, out actionFailure);
                    var finalState = acted
                        ? (terminate ? SuspendedProcessRecordState.Terminated : SuspendedProcessRecordState.Resumed)
                        : SuspendedProcessRecordState.ActionFailed;
                    // If the outcome cannot be stored, Success still reports the action itself,
                    // because the process has already been acted on. ItemResolved stays false, so
                    // the item is not treated as cleared.
                    if (!_processes.TryCompleteAction(id, finalState, acted ? string.Empty : actionFailure, out _, out string completeFailure))
                    {
                        return new PendingProcessActionResult
                        {
                            Success = acted,
                            State = "DurabilityFailure",
                            Message = (acted ? "The process was " + (terminate ? "terminated" : "resumed") : "The " + verb + " failed: " + actionFailure) +
                                ", but its audit update failed: " + completeFailure
                        };
                    }
                    // Example log text: "Paused process pid=4120 terminated by …" or "Paused
                    // process pid=4120 resume failed: …".
                    Log(acted ? LogLevel.Info : LogLevel.Error,
                        "Paused process pid=" + record.ProcessId + " " + (acted ? verb + "d" : verb + " failed: " + actionFailure) +
                        " by " + (actor ?? "unknown") + ": " + (reason ?? string.Empty));
                    // ItemResolved is true only when the action succeeded and its outcome was
                    // stored.
                    return new PendingProcessActionResult
                    {
                        Success = acted,
                        ItemResolved = acted,
                        State = finalState.ToString(),
                        Message = acted
                            ? "The exact paused process was " + (terminate ? "terminated." : "resumed.")
                            : "The " + verb + " failed: " + actionFailure
                    };
                }
                finally
                {
                    // Runs on every return path above, including the refused and stale ones, while
                    // the lock is still held.
                    Refresh();
                }
            }
        }

        // ---------------- view -----------------

        /// <summary>
        /// Items is bound by the views, so when a change happens off the UI thread the new list is
        /// posted to it, as the alert list does.
        /// </summary>
        private void Refresh()
        {
            // File records come back as items already; process records are converted with ToItem.
            // The list is built here so that a posted update applies this snapshot instead of
            // reading the stores again later.
            var snapshot = _files.GetVisibleRecords().Concat(_processes.GetVisibleRecords().Select(ToItem)).ToList();
            // When the update is posted, Items changes after Refresh has returned; otherwise it
            // changes before Refresh returns.
            if (!TryPostToUi(() => ReplaceItems(snapshot)))
                ReplaceItems(snapshot);
        }

        /// <summary>
        /// Must run on the thread the views bind on; Refresh arranges that.
        /// </summary>
        private void ReplaceItems(System.Collections.Generic.List<PendingReviewItem> items)
        {
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
        }

        /// <summary>
        /// False when there is no UI thread or this already is it; the caller then applies the
        /// change itself.
        /// </summary>
        private static bool TryPostToUi(Action work)
        {
            // Any exception from posting yields false, so the caller updates Items directly.
            try { return PostToUi(work); } catch { return false; }
        }

        /// <summary>
        /// NoInlining keeps the System.Windows references in their own method, so a failure to
        /// resolve them is raised at the call inside TryPostToUi's try block.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool PostToUi(Action work)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no Application, or when already on the dispatcher's thread, false tells Refresh
            // to update Items synchronously.
            if (dispatcher == null || dispatcher.CheckAccess()) return false;
            // BeginInvoke queues the work and returns at once; the snapshot captured by the
            // closure is what gets applied.
            dispatcher.BeginInvoke(work);
            return true;
        }

        private static PendingReviewItem ToItem(SuspendedProcessRecord record)
        {
            // Copies every stored field. State is rendered with ToString, LastError becomes
            // ProcessActionError, and a stored Verdict integer that is not a defined ThreatVerdict
            // shows as Suspicious.
            return new PendingReviewItem
            {
                Id = record.Id,
                ReviewKind = PendingReviewKind.SuspendedProcess,
                FilePath = record.FilePath,
                Hash = record.Hash,
                ThreatName = record.ThreatName,
                Detector = record.Detector,
                Reason = record.Reason,
                Confidence = record.Confidence,
                Verdict = Enum.IsDefined(typeof(ThreatVerdict), record.Verdict) ? (ThreatVerdict)record.Verdict : ThreatVerdict.Suspicious,
                FirstSeenUtc = record.FirstSeenUtc,
                ProcessId = record.ProcessId,
                ProcessCreationFileTimeUtc = record.ProcessCreationFileTimeUtc,
                ProcessImagePath = record.ProcessImagePath,
                ImageVolumeSerialNumber = record.ImageVolumeSerialNumber,
                ImageFileIndex = record.ImageFileIndex,
                ImageLength = record.ImageLength,
                ImageLastWriteFileTimeUtc = record.ImageLastWriteFileTimeUtc,
                ProcessState = record.State.ToString(),
                ProcessActionError = record.LastError,
                ProcessLastActionUtc = record.LastActionUtc
            };
        }

        private static void Log(LogLevel level, string message)
        {
            // Logging failures are swallowed so that a broken logger cannot stop a queue
            // operation.
            try { EventLogger.Instance.Log(level, "PendingReview", message); } catch { }
        }
    }
}
