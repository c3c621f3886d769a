/*
 * Shows the quarantine entries from QuarivioEngine.Quarantine in a WPF user control, 50 per page
 * with the newest first, and lets the user open details, restore, delete, restore or delete all,
 * and export the records as JSON. Loading subscribes the view to the manager's Entries collection.
 * Change notifications are merged into one background RefreshPage, which rebuilds the visible page
 * and then runs RefreshStats and UpdateMutationControls. Each restore or delete runs between
 * TryBeginMutation and EndMutation, which hold the _mutationInProgress flag, and reloads the vault
 * through ReloadAuthoritativeState before any result dialog appears. A load or reload failure
 * detaches the view and shows the unavailable panel until Retry or a later Loaded event reloads
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Quarivio.Core;
using Quarivio.Core.Logging;
using Quarivio.Models;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
namespace Quarivio.Views
{
    public partial class QuarantineView : UserControl
    {
        /// <summary>
        /// Number of entries per page. RefreshPage and NextPage_Click both derive the page count
        /// from it, e.g. 120 entries give ceil(120/50) = 3 pages.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// Zero-based index of the page being shown. RefreshPage clamps it to 0..totalPages-1, and
        /// the first load and the bulk actions reset it to 0.
        /// </summary>
        private int _page;
        /// <summary>
        /// True while a merged refresh is waiting on the dispatcher, so further change
        /// notifications do not queue more work.
        /// </summary>
        private bool _refreshQueued;
        /// <summary>
        /// Set by TryBeginMutation and cleared by EndMutation. While it is true, the per-item and
        /// bulk handlers return early and UpdateMutationControls keeps the list and bulk buttons
        /// disabled.
        /// </summary>
        private bool _mutationInProgress;
        /// <summary>
        /// The manager whose Entries collection this view is subscribed to. It is null whenever the
        /// view is detached, and every action treats null as unavailable.
        /// </summary>
        private QuarantineManager? _quarantine;
        /// <summary>
        /// Holds only the current page. It is cleared and refilled in place, so the list control
        /// bound to it updates without rebinding.
        /// </summary>
        private readonly ObservableCollection<QuarantineEntry> _visibleEntries = new();

        public QuarantineView()
        {
            InitializeComponent();
            EntriesListControl.ItemsSource = _visibleEntries;

            // Equals(object, object) is true only when the AppDomain data slot holds a boxed true,
            // so a missing or differently typed value takes the normal path. Layout audit mode
            // shows placeholder text and never loads the vault.
            if (Equals(AppDomain.CurrentDomain.GetData("Quarivio.LayoutAudit"), true))
            {
                ConfigureLayoutAuditState();
                Loaded += QuarantineView_LayoutAuditLoaded;
            }
            else
            {
                Loaded += QuarantineView_Loaded;
            }

            // Registered in both modes. Detaching on unload removes the CollectionChanged
            // subscription, so no further refreshes are queued from the manager.
            Unloaded += QuarantineView_Unloaded;
        }

        private void QuarantineView_LayoutAuditLoaded(object sender, RoutedEventArgs e)
        {
            // Intentionally read-only. Layout auditing must not enumerate or
            // decrypt an empty or real quarantine vault.
        }

        /// <summary>
        /// Fills the KPI fields with placeholder text and disables and hides the export and bulk
        /// buttons, because nothing is loaded in audit mode.
        /// </summary>
        private void ConfigureLayoutAuditState()
        {
            TotalItemsText.Text = "-";
            TotalSizeText.Text = "-";
            LatestDateText.Text = "Not loaded";
            ItemCountText.Text = "Vault offline";
            ExportJsonButton.IsEnabled = false;
            RestoreAllButton.IsEnabled = false;
            RestoreAllButton.Visibility = Visibility.Collapsed;
            DeleteAllButton.IsEnabled = false;
            DeleteAllButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Loaded can fire again after an Unloaded event that detached the view, so each load
        /// re-reads the vault, subscribes again and starts from the first page.
        /// </summary>
        private void QuarantineView_Loaded(object sender, RoutedEventArgs e)
        {
            LoadQuarantineState(resetPage: true);
        }

        private void QuarantineView_Unloaded(object sender, RoutedEventArgs e)
        {
            DetachQuarantine();
        }

        /// <summary>
        /// The button stays disabled during the synchronous reload and is restored in finally even
        /// if LoadQuarantineState throws. Retry keeps the current page, and RefreshPage clamps it
        /// if the list has shrunk.
        /// </summary>
        private void RetryQuarantine_Click(object sender, RoutedEventArgs e)
        {
            RetryQuarantineButton.IsEnabled = false;
            RetryQuarantineButton.Content = "Checking...";
            try
            {
                LoadQuarantineState(resetPage: false);
            }
            finally
            {
                RetryQuarantineButton.Content = "Retry";
                RetryQuarantineButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads the current manager from the engine, reloads its entries, subscribes to it and
        /// shows the list. A missing manager, or any exception from loading, leaves the view
        /// detached with the unavailable panel and a reason.
        /// </summary>
        private void LoadQuarantineState(bool resetPage)
        {
            var quarantine = QuarivioEngine.Quarantine;
            if (quarantine is null)
            {
                DetachQuarantine();
                ShowUnavailableState(
                    "Quarantine service is unavailable",
                    "The local quarantine service did not start, so Quarivio cannot verify whether items are isolated. Restart Quarivio, then select Retry. No restore or delete action is available until the vault can be verified.");
                return;
            }

            try
            {
                // Reload the vault index before showing the UI.
                quarantine.LoadEntries();
                // AttachQuarantine does nothing for the same instance, so Retry does not add a
                // second handler.
                AttachQuarantine(quarantine);

                if (resetPage)
                    _page = 0;

                // ShowAvailableState must run before RefreshPage. RefreshStats ends in
                // UpdateMutationControls, which treats a visible unavailable panel as unavailable
                // and would leave every button disabled.
                ShowAvailableState();
                RefreshPage();
            }
            catch (Exception ex)
            {
                // The exception text passes through SafeFailure, so it is on one line and at most
                // 600 characters before it appears in the panel and the log.
                string reason =
                    "Quarivio could not open and verify the local quarantine vault. Select Retry. " +
                    "If the problem continues, review the Activity log before changing any quarantined file. " +
                    "Details: " + SafeFailure(ex.Message);
                ReportViewFailure(reason);
                DetachQuarantine();
                ShowUnavailableState("Quarantine vault could not be verified", reason);
            }
        }

        /// <summary>
        /// Unsubscribes any previous manager first, so the view listens to at most one collection
        /// and never twice to the same one.
        /// </summary>
        private void AttachQuarantine(QuarantineManager quarantine)
        {
            if (ReferenceEquals(_quarantine, quarantine))
                return;

            DetachQuarantine();
            _quarantine = quarantine;
            _quarantine.Entries.CollectionChanged += Entries_CollectionChanged;
        }

        private void DetachQuarantine()
        {
            if (_quarantine is not null)
            {
                try
                {
                    _quarantine.Entries.CollectionChanged -= Entries_CollectionChanged;
                }
                catch
                {
                    // The watcher may already have been detached during shutdown.
                }
            }

            // Cleared even if the unsubscribe threw, so later calls see the view as detached.
            _quarantine = null;
        }

        /// <summary>
        /// Only schedules work, because one reload of the collection can raise several
        /// notifications in a row.
        /// </summary>
        private void Entries_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            QueueRefreshPage();
        }

        /// <summary>
        /// Merges a burst of change notifications into one RefreshPage at Background priority. The
        /// flag is reset inside the callback before the refresh runs, so a change raised during
        /// that refresh queues another pass instead of being lost.
        /// </summary>
        private void QueueRefreshPage()
        {
            if (_refreshQueued)
                return;

            _refreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _refreshQueued = false;
                RefreshPage();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Rebuilds the visible page from the attached manager's Entries. Example: with 120 entries
        /// there are 3 pages, so a _page of 4 is clamped to 2, and Skip(100).Take(50) shows the 20
        /// oldest entries in newest-first order. With 0 entries totalPages is still 1 and _page
        /// becomes 0.
        /// </summary>
        private void RefreshPage()
        {
            var quarantine = _quarantine;
            if (quarantine is null)
            {
                // Reached when a queued refresh runs after the view was detached. The list then
                // switches to the unavailable panel instead of showing old rows.
                ShowUnavailableState(
                    "Quarantine service is unavailable",
                    "Quarivio cannot verify the local quarantine vault. Select Retry before restoring or deleting files.");
                return;
            }

            var items = quarantine.Entries;
            int totalPages = Math.Max(1, (int)Math.Ceiling(items.Count / (double)PageSize));
            _page = Math.Max(0, Math.Min(_page, totalPages - 1));

            _visibleEntries.Clear();
            // Sorting newest first before paging keeps the first page showing the most recent
            // quarantines.
            var visiblePage = items
                .OrderByDescending(en => en.QuarantinedAt)
                .Skip(_page * PageSize)
                .Take(PageSize);

            foreach (var entry in visiblePage)
                _visibleEntries.Add(entry);

            PageStatusText.Text = items.Count == 0
                ? "No quarantined items"
                : $"Page {_page + 1} of {totalPages} - {items.Count} items";
            // With a single page, both buttons end up disabled.
            PreviousPageButton.IsEnabled = _page > 0;
            NextPageButton.IsEnabled = _page + 1 < totalPages;

            // Exactly 50 entries still fit on one page, so the pagination panel stays hidden until
            // there are 51.
            PaginationPanel.Visibility = items.Count > PageSize
                ? Visibility.Visible
                : Visibility.Collapsed;

            RefreshStats();
        }

        /// <summary>
        /// If entries were removed since the last refresh, RefreshPage clamps the index.
        /// </summary>
        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            if (_page <= 0)
                return;

            _page--;
            RefreshPage();
        }

        /// <summary>
        /// Recomputes the page count from the live collection, so the index never passes the last
        /// page even if entries changed since the last refresh.
        /// </summary>
        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_quarantine is null)
                return;

            int totalPages = Math.Max(1, (int)Math.Ceiling(_quarantine.Entries.Count / (double)PageSize));
            if (_page + 1 >= totalPages)
                return;

            _page++;
            RefreshPage();
        }

        /// <summary>
        /// Fills the KPI text from the whole collection, not just the visible page. It also shows
        /// or hides the empty state and the bulk buttons according to the count.
        /// </summary>
        private void RefreshStats()
        {
            if (_quarantine is null)
                return;

            var items = _quarantine.Entries;
            int count = items.Count;
            ItemCountText.Text = $"{count} items";
            TotalItemsText.Text = count.ToString();

            long totalSize = items.Sum(en => en.FileSize);
            TotalSizeText.Text = FormatBytes(totalSize);

            if (count > 0)
            {
                // Uses the same newest-first order as the page. The date format takes its month
                // names from the current culture.
                var latest = items.OrderByDescending(en => en.QuarantinedAt).First();
                LatestDateText.Text = latest.QuarantinedAt.ToString("MMM dd, yyyy");
            }
            else
            {
                LatestDateText.Text = "N/A";
            }

            EmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // ShowUnavailableState collapses these buttons, and this is where they become visible
            // again once a refresh finds entries.
            RestoreAllButton.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DeleteAllButton.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateMutationControls();
        }

        /// <summary>
        /// The row button's Tag carries the entry, and a missing or wrong Tag is ignored. Opening
        /// the modal details window is wrapped so a failure is logged and shown instead of leaving
        /// the handler.
        /// </summary>
        private void DetailsEntry_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not QuarantineEntry entry)
                return;

            try
            {
                ThreatDetailsWindow detailsWindow = new()
                {
                    Owner = Window.GetWindow(this)
                };
                detailsWindow.SetQuarantineData(entry);
                detailsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                string reason = SafeFailure(ex.Message);
                ReportViewFailure("Quarantine details failed: " + reason);
                WpfMessageBox.Show(
                    "Quarivio could not open this quarantine record.\n\nDetails: " + reason,
                    "Details unavailable",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Restores or resolves one entry. The checks before the prompt reject late clicks. After
        /// the user confirms, TryBeginMutation checks again, because the view may have become busy
        /// or unavailable while the dialog was open. The manager is kept in a local so the same
        /// instance is used across the await and passed to ReloadAuthoritativeState.
        /// </summary>
        private async void RestoreEntry_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not QuarantineEntry entry ||
                _quarantine is not { } quarantine ||
                _mutationInProgress)
            {
                return;
            }

            // An entry whose RestoreState is not None is part of an interrupted restore, so the
            // same RestoreFileAsync call is presented as resolving it.
            bool resolving = entry.RestoreState != QuarantineRestoreState.None;
            MessageBoxResult confirmation = WpfMessageBox.Show(
                resolving
                    ? "Resolve this interrupted restore transaction?\n\n" +
                      (entry.OriginalPath ?? string.Empty) +
                      "\n\nQuarivio will revalidate the exact target file identity and SHA-256 " +
                      "before completing durable vault bookkeeping. A same-path replacement will not be " +
                      "trusted or overwritten."
                    : "Restore this file to its original location?\n\n" + (entry.OriginalPath ?? string.Empty),
                resolving ? "Resolve Restore" : "Restore File",
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Warning);
            if (confirmation != WpfMessageBoxResult.Yes)
                return;
            if (!TryBeginMutation())
                return;

            bool restored = false;
            string operationFailure = string.Empty;
            string reloadError = string.Empty;
            bool stateVerified = false;
            try
            {
                try
                {
                    // A false return means the manager reported failure through LastError. Only
                    // thrown exceptions are logged from here.
                    restored = await quarantine.RestoreFileAsync(entry.Id);
                    if (!restored)
                        operationFailure = SafeFailure(quarantine.LastError);
                }
                catch (Exception ex)
                {
                    operationFailure = SafeFailure(ex.Message);
                    ReportViewFailure("Restore failed: " + operationFailure);
                }

                // The vault is reloaded whether the restore succeeded, failed or threw, so the
                // list matches the durable record rather than the in-memory state from before the
                // call.
                stateVerified = ReloadAuthoritativeState(quarantine, out reloadError);
            }
            finally
            {
                // In finally so the busy flag is cleared, and the controls updated, even if
                // anything in the try throws. This happens before any result dialog is shown.
                EndMutation();
            }

            // On failure, the message says whether the reload succeeded and adds the manager's
            // reason and the reload error when they are present. A success with a verified reload
            // shows no dialog.
            if (!restored)
            {
                StringBuilder message = new();
                message.Append(resolving
                    ? "The interrupted restore transaction was not resolved."
                    : "The file was not restored.");
                if (stateVerified)
                    message.Append(" Quarivio reloaded the quarantine list from its durable record.");
                if (!string.IsNullOrWhiteSpace(operationFailure))
                    message.Append("\n\nReason: ").Append(operationFailure);

                message.Append(resolving
                    ? "\n\nOpen Details, confirm that the restored target has not been replaced, then retry Resolve."
                    : "\n\nConfirm that the original folder is accessible and that no file already exists at the restore location, then retry.");
                if (!stateVerified)
                    message.Append("\n\nThe list could not be verified: ").Append(reloadError);

                WpfMessageBox.Show(message.ToString(),
                    resolving ? "Resolve did not complete" : "Restore did not complete",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Warning);
            }
            else if (!stateVerified)
            {
                WpfMessageBox.Show(
                    "The file was restored, but Quarivio could not verify the updated quarantine list. " +
                    "Select Retry before taking another action.\n\nDetails: " + reloadError,
                    "Quarantine verification needed", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Follows the same steps as RestoreEntry_Click for a permanent delete: guard, confirm,
        /// TryBeginMutation, delete, reload, EndMutation, then report.
        /// </summary>
        private async void DeleteEntry_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not QuarantineEntry entry ||
                _quarantine is not { } quarantine ||
                _mutationInProgress)
            {
                return;
            }

            MessageBoxResult confirmation = WpfMessageBox.Show(
                "Permanently delete this quarantined file? This cannot be undone.\n\n" + (entry.OriginalPath ?? string.Empty),
                "Delete File",
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Warning);
            if (confirmation != WpfMessageBoxResult.Yes)
                return;
            if (!TryBeginMutation())
                return;

            bool deleted = false;
            string operationFailure = string.Empty;
            string reloadError = string.Empty;
            bool stateVerified = false;
            try
            {
                try
                {
                    deleted = await quarantine.DeleteQuarantinedAsync(entry.Id);
                    if (!deleted)
                        operationFailure = SafeFailure(quarantine.LastError);
                }
                catch (Exception ex)
                {
                    operationFailure = SafeFailure(ex.Message);
                    ReportViewFailure("Delete failed: " + operationFailure);
                }

                // Reloads after every outcome, including a thrown exception, for the same reason
                // as the single restore.
                stateVerified = ReloadAuthoritativeState(quarantine, out reloadError);
            }
            finally
            {
                EndMutation();
            }

            // Built from optional parts: the reload note when the list was verified, the reason
            // when it is not blank, and the reload error when the list was not verified.
            if (!deleted)
            {
                WpfMessageBox.Show(
                    "The file was not deleted." +
                    (stateVerified ? " Quarivio reloaded the quarantine list from its durable record." : string.Empty) +
                    (string.IsNullOrWhiteSpace(operationFailure) ? string.Empty : "\n\nReason: " + operationFailure) +
                    "\n\nReview the Activity log, resolve the reported storage or permission issue, and retry." +
                    (stateVerified ? string.Empty : "\n\nThe list could not be verified: " + reloadError),
                    "Delete did not complete", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            }
            else if (!stateVerified)
            {
                WpfMessageBox.Show(
                    "The file was deleted, but Quarivio could not verify the updated quarantine list. " +
                    "Select Retry before taking another action.\n\nDetails: " + reloadError,
                    "Quarantine verification needed", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes every entry, not only the visible page, as one JSON object holding the export
        /// time, the machine name, the count and an items array. Each string value is passed
        /// through LicenseClient.JsonStringPublic, while the count and file sizes are written as
        /// bare numbers.
        /// </summary>
        private void ExportJson_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var quarantine = _quarantine;
                if (quarantine is null)
                {
                    WpfMessageBox.Show(
                        "Quarantine is unavailable. Select Retry before exporting records.",
                        "Quarivio", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                    return;
                }

                if (quarantine.Entries.Count == 0)
                {
                    WpfMessageBox.Show("There's nothing in quarantine to export.", "Quarivio",
                        WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                    return;
                }

                SaveFileDialog dlg = new()
                {
                    Title = "Export quarantine records",
                    FileName = "quarivio-quarantine-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".json",
                    Filter = "JSON file (*.json)|*.json|All files (*.*)|*.*"
                };
                if (dlg.ShowDialog() != true)
                    return;

                // A copied list keeps the count field and the items array in agreement even if the
                // collection changes while the text is built.
                var entries = quarantine.Entries.ToList();
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"exported_at_utc\":").Append(LicenseClient.JsonStringPublic(DateTime.UtcNow.ToString("o"))).Append(',');
                sb.Append("\"device\":").Append(LicenseClient.JsonStringPublic(Environment.MachineName ?? "")).Append(',');
                sb.Append("\"count\":").Append(entries.Count).Append(',');
                sb.Append("\"items\":[");
                for (int i = 0; i < entries.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    var en = entries[i];
                    sb.Append('{');
                    sb.Append("\"id\":").Append(LicenseClient.JsonStringPublic(en.Id ?? "")).Append(',');
                    sb.Append("\"original_path\":").Append(LicenseClient.JsonStringPublic(en.OriginalPath ?? "")).Append(',');
                    sb.Append("\"threat_name\":").Append(LicenseClient.JsonStringPublic(en.ThreatName ?? "")).Append(',');
                    sb.Append("\"file_hash\":").Append(LicenseClient.JsonStringPublic(en.FileHash ?? "")).Append(',');
                    sb.Append("\"severity\":").Append(LicenseClient.JsonStringPublic(en.Severity.ToString())).Append(',');
                    // ToUniversalTime converts the stored time before the round-trip "o" format,
                    // so each exported timestamp is in UTC.
                    sb.Append("\"quarantined_at_utc\":").Append(LicenseClient.JsonStringPublic(en.QuarantinedAt.ToUniversalTime().ToString("o"))).Append(',');
                    sb.Append("\"file_size_bytes\":").Append(en.FileSize).Append(',');
                    sb.Append("\"restore_state\":").Append(LicenseClient.JsonStringPublic(en.RestoreState.ToString()));
                    sb.Append('}');
                }
                sb.Append("]}");

                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                WpfMessageBox.Show(
                    "Exported " + entries.Count + " record(s) to:\n" + dlg.FileName,
                    "Quarivio", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The raw exception message is shown here. Unlike the restore and delete paths, it
                // is not passed through SafeFailure or logged.
                WpfMessageBox.Show("Export failed: " + ex.Message, "Quarivio",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Restores every entry one at a time, oldest first. A failure on one item is recorded and
        /// the loop moves on to the next. The entries are copied to a list first, so changes the
        /// restores make to Entries do not affect the loop.
        /// </summary>
        private async void RestoreAll_Click(object sender, RoutedEventArgs e)
        {
            if (_quarantine is not { } quarantine || _mutationInProgress)
                return;

            var entries = quarantine.Entries.OrderBy(entry => entry.QuarantinedAt).ToList();
            // With nothing to restore, the page is only refreshed and no mutation is started.
            if (entries.Count == 0)
            {
                RefreshPage();
                return;
            }

            if (WpfMessageBox.Show(
                    "Restore all " + entries.Count + " quarantined file(s) to their original locations?\n\n" +
                    "Quarivio will authenticate and validate each encrypted payload before restoring it. " +
                    "Existing files will not be overwritten, and any item that cannot be safely restored will remain in quarantine.",
                    "Restore All", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning) != WpfMessageBoxResult.Yes)
            {
                return;
            }
            if (!TryBeginMutation())
                return;

            var failures = new List<MutationFailure>();
            int restoredCount = 0;
            string reloadError = string.Empty;
            bool stateVerified = false;
            try
            {
                foreach (var entry in entries)
                {
                    try
                    {
                        if (await quarantine.RestoreFileAsync(entry.Id))
                        {
                            restoredCount++;
                        }
                        else
                        {
                            failures.Add(new MutationFailure(
                                DescribeEntry(entry),
                                SafeFailure(quarantine.LastError)));
                        }
                    }
                    catch (Exception ex)
                    {
                        string reason = SafeFailure(ex.Message);
                        failures.Add(new MutationFailure(DescribeEntry(entry), reason));
                        ReportViewFailure("Restore-all item failed: " + reason);
                    }
                }

                // Goes back to the first page, since a bulk action can leave the old index beyond
                // the new page count.
                _page = 0;
                stateVerified = ReloadAuthoritativeState(quarantine, out reloadError);
            }
            finally
            {
                EndMutation();
            }

            // Example: 10 entries with 8 failures report "Restored 2 of 10", list the first 5
            // failures, and add one line for the 3 others.
            if (failures.Count > 0 || !stateVerified)
            {
                StringBuilder message = new();
                message.Append("Restored ")
                    .Append(restoredCount)
                    .Append(" of ")
                    .Append(entries.Count)
                    .Append(" quarantined file(s).");

                if (failures.Count > 0)
                {
                    message.Append(" ")
                        .Append(failures.Count)
                        .Append(" item(s) could not be safely restored and remain represented by the durable quarantine record.");
                    message.Append("\n\nFirst failures:");
                    foreach (MutationFailure failure in failures.Take(5))
                    {
                        message.Append("\n- ")
                            .Append(failure.Item)
                            .Append(": ")
                            .Append(failure.Reason);
                    }
                    if (failures.Count > 5)
                    {
                        message.Append("\n- ")
                            .Append(failures.Count - 5)
                            .Append(" additional failure(s); review the Activity log for details.");
                    }
                }

                if (!stateVerified)
                    message.Append("\n\nQuarivio could not verify the updated list: ").Append(reloadError);

                message.Append("\n\nItems whose original file is already back in place are cleared automatically. ")
                    .Append("An item still listed here has a different file at its original location, so there is ")
                    .Append("nothing to put back - use Delete to remove those records. Otherwise make sure the ")
                    .Append("original folder is accessible and run Restore all again.");
                WpfMessageBox.Show(message.ToString(), "Restore all completed with issues",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            }
            else
            {
                WpfMessageBox.Show(
                    "Restored " + restoredCount + " quarantined file(s). The quarantine list was reloaded and verified.",
                    "Restore all complete", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Deletes every entry, one at a time, recording failures and moving on. The prompt comes
        /// before the emptiness check, so an empty vault still asks for confirmation and then only
        /// refreshes. The list is copied after the prompt, in the collection's own order.
        /// </summary>
        private async void DeleteAll_Click(object sender, RoutedEventArgs e)
        {
            if (_quarantine is not { } quarantine || _mutationInProgress)
                return;

            if (WpfMessageBox.Show(
                    "Permanently delete all quarantined files? This cannot be undone.",
                    "Delete All", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning) != WpfMessageBoxResult.Yes)
            {
                return;
            }

            var entries = quarantine.Entries.ToList();
            if (entries.Count == 0)
            {
                RefreshPage();
                return;
            }
            if (!TryBeginMutation())
                return;

            var failures = new List<MutationFailure>();
            int deletedCount = 0;
            string reloadError = string.Empty;
            bool stateVerified = false;
            try
            {
                foreach (var entry in entries)
                {
                    try
                    {
                        if (await quarantine.DeleteQuarantinedAsync(entry.Id))
                        {
                            deletedCount++;
                        }
                        else
                        {
                            failures.Add(new MutationFailure(
                                DescribeEntry(entry),
                                SafeFailure(quarantine.LastError)));
                        }
                    }
                    catch (Exception ex)
                    {
                        string reason = SafeFailure(ex.Message);
                        failures.Add(new MutationFailure(DescribeEntry(entry), reason));
                        ReportViewFailure("Delete-all item failed: " + reason);
                    }
                }

                // Reset and reload for the same reasons as in RestoreAll_Click.
                _page = 0;
                stateVerified = ReloadAuthoritativeState(quarantine, out reloadError);
            }
            finally
            {
                EndMutation();
            }

            // Same summary shape as RestoreAll_Click, with at most five failures listed and a
            // count for the rest.
            if (failures.Count > 0 || !stateVerified)
            {
                StringBuilder message = new();
                message.Append("Deleted ")
                    .Append(deletedCount)
                    .Append(" of ")
                    .Append(entries.Count)
                    .Append(" quarantined file(s).");

                if (failures.Count > 0)
                {
                    message.Append(" ")
                        .Append(failures.Count)
                        .Append(" item(s) could not be deleted and remain represented by the durable quarantine record.");
                    message.Append("\n\nFirst failures:");
                    foreach (MutationFailure failure in failures.Take(5))
                    {
                        message.Append("\n- ")
                            .Append(failure.Item)
                            .Append(": ")
                            .Append(failure.Reason);
                    }
                    if (failures.Count > 5)
                    {
                        message.Append("\n- ")
                            .Append(failures.Count - 5)
                            .Append(" additional failure(s); review the Activity log for details.");
                    }
                }

                if (!stateVerified)
                    message.Append("\n\nQuarivio could not verify the updated list: ").Append(reloadError);

                message.Append("\n\nResolve the reported storage or permission issue, then select Retry and run Delete all again.");
                WpfMessageBox.Show(message.ToString(), "Delete all completed with issues",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            }
            else
            {
                WpfMessageBox.Show(
                    "Permanently deleted " + deletedCount + " quarantined file(s). The quarantine list was reloaded and verified.",
                    "Delete all complete", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Refuses when the view is busy, detached or showing the unavailable panel. Otherwise it
        /// sets the busy flag and immediately disables the list and bulk buttons.
        /// </summary>
        private bool TryBeginMutation()
        {
            if (_mutationInProgress || _quarantine is null || UnavailableState.Visibility == Visibility.Visible)
                return false;

            _mutationInProgress = true;
            UpdateMutationControls();
            return true;
        }

        private void EndMutation()
        {
            _mutationInProgress = false;
            UpdateMutationControls();
        }

        /// <summary>
        /// Enablement depends on three conditions: a manager is attached, the unavailable panel is
        /// hidden, and no mutation is running. The bulk actions also need at least one entry, while
        /// Export needs only the first three because ExportJson_Click handles the empty case
        /// itself.
        /// </summary>
        private void UpdateMutationControls()
        {
            bool quarantineAvailable = _quarantine is not null &&
                                       UnavailableState.Visibility != Visibility.Visible;
            bool hasItems = quarantineAvailable && _quarantine!.Entries.Count > 0;
            bool interactive = quarantineAvailable && !_mutationInProgress;

            ExportJsonButton.IsEnabled = interactive;
            RestoreAllButton.IsEnabled = interactive && hasItems;
            DeleteAllButton.IsEnabled = interactive && hasItems;
            // Disabling the list also disables the per-row Details, Restore and Delete buttons
            // during a mutation.
            EntriesListControl.IsEnabled = interactive;
        }

        /// <summary>
        /// Re-reads the vault after a mutation. The manager captured before the await must still be
        /// the engine's current one; if the engine now holds a different instance or none, the view
        /// detaches instead of reloading. Returns true only when the reload and refresh finished;
        /// otherwise failure holds the reason.
        /// </summary>
        private bool ReloadAuthoritativeState(QuarantineManager quarantine, out string failure)
        {
            failure = string.Empty;
            if (quarantine is null || !ReferenceEquals(quarantine, QuarivioEngine.Quarantine))
            {
                failure = "The quarantine service changed while the operation was running.";
                DetachQuarantine();
                ShowUnavailableState(
                    "Quarantine service changed",
                    "Quarivio cannot verify the updated quarantine list. Select Retry before taking another action.");
                return false;
            }

            try
            {
                quarantine.LoadEntries();
                AttachQuarantine(quarantine);
                // Shown before RefreshPage for the same reason as in LoadQuarantineState.
                ShowAvailableState();
                RefreshPage();
                return true;
            }
            catch (Exception ex)
            {
                failure = SafeFailure(ex.Message);
                ReportViewFailure("Quarantine reload failed: " + failure);
                DetachQuarantine();
                ShowUnavailableState(
                    "Quarantine update could not be verified",
                    "Quarivio could not reload the durable quarantine record after the operation. " +
                    "Select Retry before taking another action. Details: " + failure);
                return false;
            }
        }

        /// <summary>
        /// Does not make the bulk buttons visible; RefreshStats decides that from the entry count.
        /// </summary>
        private void ShowAvailableState()
        {
            UnavailableState.Visibility = Visibility.Collapsed;
            KpiPanel.Visibility = Visibility.Visible;
            QuarantineListCard.Visibility = Visibility.Visible;
            UpdateMutationControls();
        }

        /// <summary>
        /// Hides the KPI panel and the list, disables every action and empties the visible page, so
        /// no old row can be clicked while the vault is unverified. UpdateMutationControls treats
        /// the visible panel as unavailable until ShowAvailableState runs.
        /// </summary>
        private void ShowUnavailableState(string title, string detail)
        {
            UnavailableTitleText.Text = title;
            UnavailableDetailText.Text = detail;
            UnavailableState.Visibility = Visibility.Visible;
            KpiPanel.Visibility = Visibility.Collapsed;
            QuarantineListCard.Visibility = Visibility.Collapsed;
            ExportJsonButton.IsEnabled = false;
            RestoreAllButton.IsEnabled = false;
            RestoreAllButton.Visibility = Visibility.Collapsed;
            DeleteAllButton.IsEnabled = false;
            DeleteAllButton.Visibility = Visibility.Collapsed;
            EntriesListControl.IsEnabled = false;
            _visibleEntries.Clear();
        }

        /// <summary>
        /// Chooses the label for a failure line: the threat name, then the original path, then the
        /// id, then "Unknown item", skipping each one that is blank.
        /// </summary>
        private static string DescribeEntry(QuarantineEntry entry)
        {
            if (entry is null)
                return "Unknown item";
            if (!string.IsNullOrWhiteSpace(entry.ThreatName))
                return entry.ThreatName;
            if (!string.IsNullOrWhiteSpace(entry.OriginalPath))
                return entry.OriginalPath;
            return string.IsNullOrWhiteSpace(entry.Id) ? "Unknown item" : entry.Id;
        }

        /// <summary>
        /// Prepares an error text for dialogs and logs. Blank input becomes a fixed hint, and line
        /// breaks become spaces so each failure stays on one summary line. Text over 600 characters
        /// is cut to 600 plus "...", so 750 characters become 603.
        /// </summary>
        private static string SafeFailure(string? failure)
        {
            if (string.IsNullOrWhiteSpace(failure))
                return "No additional error detail was provided. Review the Activity log.";

            string reason = failure!.Trim().Replace("\r", " ").Replace("\n", " ");
            return reason.Length <= 600 ? reason : reason.Substring(0, 600) + "...";
        }

        /// <summary>
        /// Writes to EventLogger under the "Quarantine UI" source. It is called from catch blocks
        /// and the unavailable paths, so any logger exception is swallowed here.
        /// </summary>
        private static void ReportViewFailure(string message)
        {
            try
            {
                EventLogger.Instance.Error("Quarantine UI", message);
            }
            catch
            {
                // UI failures must never cascade while the window is closing.
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB, then shows one
        /// decimal place. For example, 1536 gives "1.5 KB" and 0 gives "0.0 B". Values of 1024 TB
        /// or more stay in TB, and negative values never enter the loop and show as B.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double len = bytes;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:F1} {sizes[order]}";
        }

        /// <summary>
        /// Pairs the label from DescribeEntry with the SafeFailure reason for one item that failed
        /// in a bulk action.
        /// </summary>
        private sealed class MutationFailure
        {
            public MutationFailure(string item, string reason)
            {
                Item = item;
                Reason = reason;
            }

            public string Item { get; }
            public string Reason { get; }
        }
    }
}
