/*
 * Shows the shared pending-review queue as a sorted, paged list and carries out the operator's
 * decision on each item. RefreshPage reads PendingReviewQueue.Instance.Items, orders it, and
 * copies one page into _visibleItems, which ReviewList is bound to. While the view is loaded,
 * queue changes schedule one deferred refresh on the dispatcher. Each item's reason TextBox
 * registers itself in _reasonBoxes under its Tag id, and every action reads its reason from there
 * and demands at least five characters. BeginDecision and EndDecision bracket each allow,
 * quarantine, removal or process action with _decisionInProgress, so a second action is refused
 * while one is still running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quarivio.Core;
using Quarivio.Models;
using Quarivio.Desktop;

namespace Quarivio.Views
{
    /// <summary>
    /// Pending Review page. Renders the items held in
    /// <see cref="PendingReviewQueue.Instance"/> page by page and exposes
    /// Allow / Quarantine / safe removal and paused-process actions, each
    /// gated on an operator-entered reason.
    /// </summary>
    public partial class PendingReviewView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set in Loaded and cleared in Unloaded, so a view that is loaded again attaches the
        /// CollectionChanged handler once rather than once per Loaded.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// True from the moment a refresh is posted to the dispatcher until it starts running, so a
        /// burst of queue changes produces a single RefreshPage.
        /// </summary>
        private bool _refreshQueued;
        /// <summary>
        /// True between BeginDecision and EndDecision; sort clicks and new actions return early
        /// while it is set.
        /// </summary>
        private bool _decisionInProgress;
        /// <summary>
        /// Page size for slicing the queue; for example, 60 items render as pages of 25, 25 and 10.
        /// </summary>
        private const int PageSize = 25;
        /// <summary>
        /// Zero-based page index, clamped by RefreshPage whenever the queue shrinks.
        /// </summary>
        private int _page;
        /// <summary>
        /// Either "oldest" or "confidence"; any other value, including the default, sorts newest
        /// first.
        /// </summary>
        private string _sortKey = "newest";

        // Captured TextBoxes per queue item, keyed by Id. Held alive so
        // click handlers can read the operator's reason even if the
        // backing ObservableCollection re-binds.
        private readonly Dictionary<string, TextBox> _reasonBoxes
            = new Dictionary<string, TextBox>();
        /// <summary>
        /// Holds only the current page. ReviewList is bound to this one instance, so refreshes
        /// clear and refill it rather than replacing it.
        /// </summary>
        private readonly ObservableCollection<PendingReviewItem> _visibleItems
            = new ObservableCollection<PendingReviewItem>();

        public PendingReviewView()
        {
            InitializeComponent();
            ReviewList.ItemsSource = _visibleItems;
            Loaded += PendingReviewView_Loaded;
            Unloaded += PendingReviewView_Unloaded;
            // Renders once before Loaded; queue changes are only observed after Loaded subscribes.
            RefreshPage();
        }

        private void PendingReviewView_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_subscribed)
            {
                PendingReviewQueue.Instance.Items.CollectionChanged += PendingItems_CollectionChanged;
                _subscribed = true;
            }

            RefreshPage();
        }

        private void PendingReviewView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_subscribed)
            {
                // Detaching here stops the long-lived queue's event from calling into a view that
                // is no longer shown.
                PendingReviewQueue.Instance.Items.CollectionChanged -= PendingItems_CollectionChanged;
                _subscribed = false;
            }

            // Drop captured TextBox refs so a later Loaded re-registers
            // cleanly instead of holding onto an off-page reference.
            _reasonBoxes.Clear();
        }

        private void PendingItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The refresh is deferred instead of run inline, so the change can finish and bursts
            // of changes are merged.
            QueueRefreshPage();
        }

        private void QueueRefreshPage()
        {
            if (_refreshQueued)
            {
                return;
            }

            _refreshQueued = true;
            // Background priority runs after pending higher-priority dispatcher work. The flag is
            // cleared before the refresh runs, so a change raised during the refresh queues
            // another one.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _refreshQueued = false;
                RefreshPage();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SortBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_decisionInProgress)
            {
                return;
            }

            try
            {
                var clicked = sender as Button;
                // A missing or non-string Tag falls back to newest first. The page resets to 0
                // because an old page index means nothing under a new order.
                _sortKey = clicked?.Tag as string ?? "newest";
                _page = 0;
                RefreshPage();
            }
            catch
            {
                // UI failures are non-fatal — keep the actions flowing.
            }
        }

        // Returns to the first page and re-renders with the current sort mode.
        private void Resort()
        {
            _page = 0;
            RefreshPage();
        }

        private void RefreshPage()
        {
            try
            {
                // The LINQ ordering below is deferred and only runs when the page is enumerated in
                // the foreach.
                IEnumerable<PendingReviewItem> allItems = PendingReviewQueue.Instance.Items;
                switch (_sortKey)
                {
                    case "oldest":
                        allItems = allItems.OrderBy(item => item.FirstSeenUtc);
                        break;
                    case "confidence":
                        // Equal confidence values are ordered newest first.
                        allItems = allItems
                            .OrderByDescending(item => item.Confidence)
                            .ThenByDescending(item => item.FirstSeenUtc);
                        break;
                    default:
                        allItems = allItems.OrderByDescending(item => item.FirstSeenUtc);
                        break;
                }

                // For example, 0 items give Ceiling(0) = 0, which Max raises to 1 page; 26 items
                // give Ceiling(1.04) = 2 pages.
                int total = PendingReviewQueue.Instance.Items.Count;
                int pageCount = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
                // Pulls _page back into range, so if removals leave 2 pages while _page was 3, the
                // last page (index 1) is shown.
                _page = Math.Max(0, Math.Min(_page, pageCount - 1));

                _visibleItems.Clear();
                // Page index 1 skips the first 25 sorted items and takes the next 25.
                foreach (PendingReviewItem item in allItems.Skip(_page * PageSize).Take(PageSize))
                {
                    _visibleItems.Add(item);
                }

                PageStatusText.Text = total == 0
                    ? "No items waiting"
                    : $"Page {_page + 1} of {pageCount} - {total} items";
                PreviousPageButton.IsEnabled = _page > 0;
                NextPageButton.IsEnabled = _page + 1 < pageCount;
                // Pagination controls appear only when there is more than one page, that is, when
                // there are more than 25 items.
                PaginationPanel.Visibility = total > PageSize
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                UpdateEmptyHint();
            }
            catch (Exception ex)
            {
                // Any failure while reading the queue or updating controls replaces the list with
                // an error status.
                ShowQueueUnavailable(ex);
            }
        }

        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            // Guards against going below the first page even if the button is still enabled.
            if (_page <= 0)
            {
                return;
            }

            _page--;
            RefreshPage();
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            // Page count is recomputed from the live queue because the count may have changed
            // since the last render.
            int total = PendingReviewQueue.Instance.Items.Count;
            int pageCount = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
            if (_page + 1 >= pageCount)
            {
                return;
            }

            _page++;
            RefreshPage();
        }


        private void UpdateEmptyHint()
        {
            try
            {
                bool empty = PendingReviewQueue.Instance.Items.Count == 0;
                EmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                // The sort bar is hidden when there is nothing to sort.
                SortBar.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                ShowQueueUnavailable(ex);
            }
        }

        /// <summary>
        /// The TextBox Tag carries the item Id. A later box loaded for the same Id replaces the
        /// earlier entry.
        /// </summary>
        private void ReasonBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox box)) return;
            if (!(box.Tag is string id) || string.IsNullOrEmpty(id)) return;
            _reasonBoxes[id] = box;
        }

        private void ReasonBox_Unloaded(object sender, RoutedEventArgs e)
        {
            // Tag checks mirror ReasonBox_Loaded, so only boxes that could have been registered
            // are looked up.
            if (!(sender is TextBox box)) return;
            if (!(box.Tag is string id) || string.IsNullOrEmpty(id)) return;
            // Compare reference equality — dict could have a newer instance
            // if the user reopened the item before Unloaded fired.
            if (_reasonBoxes.TryGetValue(id, out TextBox current) &&
                ReferenceEquals(current, box))
            {
                _reasonBoxes.Remove(id);
            }
        }

        /// <summary>
        /// Returns null when no box is registered for the Id, for example when the item is not on
        /// the rendered page; otherwise returns the trimmed text.
        /// </summary>
        private string CollectReason(string id)
        {
            if (!_reasonBoxes.TryGetValue(id, out TextBox box) || box == null)
            {
                return null;
            }

            return (box.Text ?? string.Empty).Trim();
        }

        private bool RequireReason(string id, out string reason)
        {
            reason = CollectReason(id);
            // A reason of "  abc " trims to "abc", which has 3 characters and is rejected; a null
            // reason from a missing box gets the same prompt.
            if (string.IsNullOrEmpty(reason) || reason.Length < 5)
            {
                MessageBox.Show(
                    "Type a brief reason (at least 5 characters) before committing this action.",
                    "Reason required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            return true;
        }

        private void Allow_Click(object sender, RoutedEventArgs e)
        {
            // Checked before any prompt, so clicks during a running decision are ignored silently.
            if (_decisionInProgress)
                return;

            var button = sender as Button;
            if (!(button?.Tag is string id) || string.IsNullOrEmpty(id)) return;
            if (!RequireReason(id, out string reason)) return;

            var item = FindItem(id);
            if (item == null) return;

            // Only a 64-hex-digit hash becomes a hash-match allow rule; anything else stops here,
            // before the list is disabled.
            if (!IsSha256(item.Hash) || QuarivioEngine.AllowList == null)
            {
                MessageBox.Show(
                    "This verdict has no valid SHA-256 identity, so it cannot be allow-listed safely.",
                    "Allow failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            BeginDecision(button);
            string createdEntryId = null;
            try
            {
                // The returned entry id is kept so the entry can be removed again if resolving the
                // review item fails.
                createdEntryId = QuarivioEngine.AllowList.AddEntry(new AllowListEntry
                {
                    MatchType = AllowMatchType.Hash,
                    MatchValue = item.Hash,
                    Description = item.ThreatName ?? string.Empty,
                    AddedBy = $"{Environment.UserName} @ {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}",
                    Reason = reason,
                    AddedAt = DateTime.UtcNow,
                    IsActive = true
                });
                // An empty id is treated as a failed commit and goes to the catch block.
                if (string.IsNullOrWhiteSpace(createdEntryId))
                    throw new InvalidOperationException("The allow-list did not commit an entry.");

                // Success is judged by whether the item is still in the queue afterwards, not by
                // anything returned from Resolve.
                PendingReviewQueue.Instance.Resolve(
                    id, PendingReviewDecision.Allow, reason, Environment.UserName);
                if (FindItem(id) != null)
                {
                    bool rolledBack = QuarivioEngine.AllowList.RemoveEntry(createdEntryId);
                    // Cleared so the catch block does not attempt a second removal of an entry
                    // this branch already handled.
                    createdEntryId = null;
                    throw new InvalidOperationException(rolledBack
                        ? "The review queue did not resolve the item, so the allow-list change was rolled back."
                        : "The review queue did not resolve the item and the new allow-list entry could not be rolled back. Review the allow-list before retrying.");
                }
            }
            catch (Exception ex)
            {
                // An entry still recorded here was added but its review item was not resolved, so it
                // is removed to keep every allow rule backed by a resolved review item.
                if (!string.IsNullOrWhiteSpace(createdEntryId))
                {
                    bool rolledBack = false;
                    try
                    {
                        // If the item has disappeared by now, resolution is treated as done and
                        // the entry is kept; otherwise the entry is removed. A throwing
                        // RemoveEntry counts as not rolled back.
                        rolledBack = FindItem(id) == null || QuarivioEngine.AllowList.RemoveEntry(createdEntryId);
                    }
                    catch
                    {
                        rolledBack = false;
                    }
                    createdEntryId = null;
                    if (!rolledBack)
                    {
                        // Appends the rollback failure to the original message so the operator
                        // sees both.
                        ex = new InvalidOperationException(ex.Message +
                            " The new allow-list entry could not be rolled back. Review the allow-list before retrying.");
                    }
                }

                MessageBox.Show(
                    "No review decision was confirmed. " + ex.Message,
                    "Allow failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every path, including early throws, so the list and button are always
                // re-enabled.
                EndDecision(button);
            }
        }

        /// <summary>
        /// The _decisionInProgress check happens inside RunFileQuarantineAsync, after the reason
        /// check and item lookup here.
        /// </summary>
        private async void Quarantine_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (!(button?.Tag is string id) || string.IsNullOrEmpty(id)) return;
            if (!RequireReason(id, out string reason)) return;

            var item = FindItem(id);
            if (item == null) return;

            await RunFileQuarantineAsync(button, item, PendingReviewDecision.Quarantine, reason, "Quarantine");
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (!(button?.Tag is string id) || string.IsNullOrEmpty(id)) return;
            if (!RequireReason(id, out string reason)) return;

            var item = FindItem(id);
            if (item == null) return;

            // Safe removal differs from Quarantine only by this confirmation and by the decision
            // and title it passes on.
            var confirmRemoval = MessageBox.Show(
                "Remove this verified file safely?\n\n" + (item.FilePath ?? "(unknown path)") +
                "\n\nQuarivio will commit a recoverable quarantine copy before removing the exact detected file object.",
                "Confirm safe removal",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            if (confirmRemoval != MessageBoxResult.OK) return;

            await RunFileQuarantineAsync(button, item, PendingReviewDecision.Delete, reason, "Safe removal");
        }

        private async System.Threading.Tasks.Task RunFileQuarantineAsync(
            Button button, PendingReviewItem item, PendingReviewDecision decision,
            string reason, string title)
        {
            if (_decisionInProgress) return;
            BeginDecision(button);
            try
            {
                if (QuarivioEngine.Quarantine == null || !IsSha256(item.Hash))
                    throw new InvalidOperationException(
                        "A valid detected SHA-256 and quarantine engine are required.");

                // File capture and hashing run on the thread pool. ConfigureAwait(true) resumes on
                // the UI thread, so the dialogs and controls below are touched from that thread.
                var capture = await System.Threading.Tasks.Task.Run(
                    () => CaptureReviewFile(item)).ConfigureAwait(true);
                if (!capture.Success)
                    throw new InvalidOperationException(
                        capture.Failure ?? "The exact detected file could not be verified.");
                // The threat record sent to the quarantine engine is built entirely from the
                // queued item's fields.
                var threat = new ThreatInfo
                {
                    FilePath = item.FilePath,
                    Hash = item.Hash,
                    ThreatName = item.ThreatName,
                    Description = item.Reason,
                    Detector = item.Detector,
                    Confidence = item.Confidence,
                    Verdict = item.Verdict,
                    DetectedAt = item.FirstSeenUtc
                };
                // Filled in by the engine and checked below, alongside the engine's boolean
                // result.
                var state = new QuarantineCommitState();
                var quarantined = await System.Threading.Tasks.Task.Run(async () =>
                    await QuarivioEngine.Quarantine.QuarantineFileAsync(
                        item.FilePath, threat, capture.Identity, state).ConfigureAwait(false)
                    ).ConfigureAwait(true);
                // A commit counts only if the call returned true, the state reports success, and
                // the state's hash matches the captured hash ignoring case. The error text prefers
                // state.Failure, then the engine's LastError, then a fixed message.
                if (!quarantined || !state.Success ||
                    !string.Equals(state.FileHash, capture.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        state.Failure ?? QuarivioEngine.Quarantine.LastError ??
                        "The recovery-first quarantine did not commit.");

                // Resolve is called only after a confirmed commit. Absence of the item from the
                // queue afterwards is the sign that it was resolved.
                PendingReviewQueue.Instance.Resolve(item.Id, decision, reason, Environment.UserName);
                if (FindItem(item.Id) == null)
                {
                    MessageBox.Show("Recovery copy committed, the exact verified source was removed, and the review item was resolved.",
                        title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // The file step has already been committed here, so the operator is warned
                    // against repeating it.
                    MessageBox.Show("Recovery copy committed and the exact verified source was removed, but the review item could not be cleared. Do not retry this file action; refresh the review page and inspect quarantine.",
                        title + " needs review", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Reached only before Resolve runs, so the message says no decision was committed.
                MessageBox.Show("No review decision was committed. " + ex.Message,
                    title + " failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { EndDecision(button); }
        }

        /// <summary>
        /// Packs the out results of TryCaptureFileAndHash into one object so they can be returned
        /// through Task.Run.
        /// </summary>
        private sealed class ReviewFileCapture
        {
            internal bool Success;
            internal RemediationFileIdentity Identity;
            internal string Hash;
            internal string Failure;
        }

        private static ReviewFileCapture CaptureReviewFile(PendingReviewItem item)
        {
            RemediationFileIdentity identity;
            string actualHash;
            string failure;
            return new ReviewFileCapture
            {
                Success = RemediationSafety.TryCaptureFileAndHash(
                    item.FilePath, item.Hash, out identity, out actualHash, out failure),
                Identity = identity,
                Hash = actualHash,
                Failure = failure
            };
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case; a 63-character string, a "0x" prefix or a
        /// 'g' anywhere makes it fail.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
                return false;
            foreach (char character in value)
            {
                bool hex = (character >= '0' && character <= '9') ||
                    (character >= 'a' && character <= 'f') ||
                    (character >= 'A' && character <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        private async void ResumeProcess_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (!(button?.Tag is string id) || string.IsNullOrEmpty(id)) return;
            if (!RequireReason(id, out string reason)) return;
            var item = FindItem(id);
            if (item == null) return;
            // The image path falls back to FilePath, then to a placeholder, so the dialog always
            // names something.
            var confirmation = MessageBox.Show(
                "Resume this paused process?\n\nPID " + item.ProcessId + "\n" + (item.ProcessImagePath ?? item.FilePath ?? "(unknown image)") +
                "\n\nQuarivio will revalidate the exact PID, creation time, image path, and file identity before acting.",
                "Confirm process resume", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirmation != MessageBoxResult.OK) return;
            await RunProcessActionAsync(button, () => PendingReviewQueue.Instance.ResumeSuspendedProcess(id, reason, Environment.UserName), "Resume process");
        }

        private async void TerminateProcess_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (!(button?.Tag is string id) || string.IsNullOrEmpty(id)) return;
            if (!RequireReason(id, out string reason)) return;
            var item = FindItem(id);
            if (item == null) return;
            var confirmation = MessageBox.Show(
                "Terminate this paused process?\n\nPID " + item.ProcessId + "\n" + (item.ProcessImagePath ?? item.FilePath ?? "(unknown image)") +
                "\n\nQuarivio will revalidate the exact PID, creation time, image path, and file identity before acting.",
                "Confirm process termination", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirmation != MessageBoxResult.OK) return;
            await RunProcessActionAsync(button, () => PendingReviewQueue.Instance.TerminateSuspendedProcess(id, reason, Environment.UserName), "Terminate process");
        }

        /// <summary>
        /// Unlike resume and terminate, dismissal does no item lookup and asks for no confirmation;
        /// the Id goes straight to the queue.
        /// </summary>
        private async void DismissStaleProcess_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (!(button?.Tag is string id) || string.IsNullOrEmpty(id)) return;
            if (!RequireReason(id, out string reason)) return;
            await RunProcessActionAsync(button, () => PendingReviewQueue.Instance.DismissStaleProcess(id, reason, Environment.UserName), "Dismiss stale process record");
        }

        /// <summary>
        /// Shared runner for the process actions: the queue call runs on the thread pool, and an
        /// exception becomes a failed result with State "UnhandledError".
        /// </summary>
        private async System.Threading.Tasks.Task RunProcessActionAsync(Button button, Func<PendingProcessActionResult> action, string title)
        {
            if (_decisionInProgress) return;
            BeginDecision(button);
            PendingProcessActionResult result;
            try
            {
                // Without ConfigureAwait(false), the continuation returns to the UI thread for the
                // refresh and dialog below.
                result = await System.Threading.Tasks.Task.Run(action);
            }
            catch (Exception ex)
            {
                result = new PendingProcessActionResult { Success = false, State = "UnhandledError", Message = ex.Message };
            }
            finally { EndDecision(button); }
            RefreshPage();
            // The icon is Information on success, Warning for a stale identity, and Error
            // otherwise, including a null result.
            MessageBox.Show(result?.Message ?? "Process action did not return a result.", title,
                MessageBoxButton.OK, result != null && result.Success ? MessageBoxImage.Information
                : result != null && result.StaleIdentity ? MessageBoxImage.Warning : MessageBoxImage.Error);
        }

        /// <summary>
        /// Linear search over the live queue by exact Id match. Callers treat a null result both as
        /// "nothing to act on" and as "resolved".
        /// </summary>
        private PendingReviewItem FindItem(string id)
        {
            foreach (var item in PendingReviewQueue.Instance.Items)
            {
                if (item.Id == id) return item;
            }
            return null;
        }

        private void BeginDecision(Button button)
        {
            _decisionInProgress = true;
            // Disabling the whole list blocks clicks on other items' buttons as well as the one
            // that was pressed.
            if (ReviewList != null) ReviewList.IsEnabled = false;
            if (button != null) button.IsEnabled = false;
        }

        private void EndDecision(Button button)
        {
            _decisionInProgress = false;
            if (ReviewList != null) ReviewList.IsEnabled = true;
            if (button != null) button.IsEnabled = true;
        }

        private void ShowQueueUnavailable(Exception ex)
        {
            // Render a concrete message rather than failing silently.
            string message = (ex?.Message ?? "The review queue could not be read.")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
            if (message.Length > 320)
            {
                // Caps the text at 320 characters; a 400-character message becomes its first 317
                // characters plus "...".
                message = message.Substring(0, 317) + "...";
            }

            // Clears the page and hides the navigation, sort and empty-hint controls, so only the
            // error status stays visible.
            _visibleItems.Clear();
            PageStatusText.Text = "Review queue unavailable - " + message;
            PreviousPageButton.IsEnabled = false;
            NextPageButton.IsEnabled = false;
            PaginationPanel.Visibility = Visibility.Collapsed;
            SortBar.Visibility = Visibility.Collapsed;
            EmptyHint.Visibility = Visibility.Collapsed;
        }
    }
}
