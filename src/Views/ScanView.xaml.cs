/*
 * Drives the scan page: it starts a quick, normal, full or folder scan through
 * QuarivioEngine.Scanner, paints throttled progress, and loads the returned findings into a capped
 * backing list that is shown 50 at a time. Findings can be selected and quarantined, ignored, or
 * allow-listed by hash. Quarantine first re-checks the file's identity and hash off the UI thread.
 * Two flags, _isScanning and _threatActionInProgress, gate the scan and threat-action entry points
 * so a scan and a quarantine or details action do not run together. After each scan the
 * recent-scans card is rebuilt from the scanner's recorded history.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Quarivio.Core;
using Quarivio.Models;
using Quarivio.Themes;

namespace Quarivio.Views
{
    public partial class ScanView : UserControl
    {
        /// <summary>
        /// Set at the start of StartScan and cleared in its finally block; it blocks new scans, and
        /// OnScanProgress drops queued updates once it is false.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// A new source is created for each scan and is disposed and nulled when the scan ends, so
        /// pressing Cancel between scans does nothing through the ?. call.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Backing list of every displayed finding across all pages, holding at most
        /// MaxThreatResults items; per-finding selection is kept on these objects.
        /// </summary>
        private readonly ObservableCollection<ThreatInfo> _detectedThreats = new();
        /// <summary>
        /// Bound to ThreatsListControl and holds only the current page's slice; RefreshThreatPage
        /// rebuilds it.
        /// </summary>
        private readonly ObservableCollection<ThreatInfo> _visibleThreats = new();
        /// <summary>
        /// Bound to RecentScansList; RefreshRecentScans fills it with at most five rows.
        /// </summary>
        private readonly ObservableCollection<RecentScanRow> _recentScans = new();
        private Models.ScanType _selectedScanType = Models.ScanType.Quick;
        private string? _customScanPath;
        /// <summary>
        /// With the 2000-item cap below, the results can span at most 40 pages.
        /// </summary>
        private const int ThreatPageSize = 50;
        private const int MaxThreatResults = 2000;
        /// <summary>
        /// Zero-based page index; RefreshThreatPage clamps it back into range after the list
        /// shrinks.
        /// </summary>
        private int _threatPage;
        /// <summary>
        /// True when the engine dropped threat details or the interface cap cut the list; it
        /// switches on the notice and the "X of Y retained" page status.
        /// </summary>
        private bool _threatResultsTruncated;
        /// <summary>
        /// The engine's ThreatsFound count, which can exceed the number of findings held in the
        /// backing list.
        /// </summary>
        private int _reportedThreatTotal;
        private string _threatRetentionNotice = string.Empty;
        private bool _threatActionInProgress;
        /// <summary>
        /// 1 while a UI update is queued and has not yet run, 0 otherwise; Interlocked.Exchange
        /// makes the test-and-set a single atomic step.
        /// </summary>
        private int _progressDispatchQueued;
        /// <summary>
        /// Overwritten by every progress report; the queued UI update reads whichever report is
        /// newest when it runs.
        /// </summary>
        private ScanProgress? _latestProgress;

        public ScanView()
        {
            // The list bindings are set after InitializeComponent because the named elements exist
            // only from that point.
            InitializeComponent();
            try
            {
                RecentScansList.ItemsSource = _recentScans;
                // Exceptions are swallowed so that a failure while reading scan history leaves the
                // page usable instead of failing the Loaded event.
                Loaded += (s, e) => { try { RefreshRecentScans(); } catch { } };
            }
            catch { }
            ThreatsListControl.ItemsSource = _visibleThreats;
        }

        /// <summary>
        /// Ignored while a scan or a threat action runs. The returned task is discarded, so
        /// StartScan's own try/catch is what reports scan errors.
        /// </summary>
        private void QuickScanCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isScanning || _threatActionInProgress)
                return;
            _selectedScanType = Models.ScanType.Quick;
            HighlightSelectedCard();
            _ = StartScan();
        }

        private void NormalScanCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isScanning || _threatActionInProgress)
                return;
            _selectedScanType = Models.ScanType.Normal;
            HighlightSelectedCard();
            _ = StartScan();
        }

        private void FullScanCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isScanning || _threatActionInProgress)
                return;
            _selectedScanType = Models.ScanType.Full;
            HighlightSelectedCard();
            _ = StartScan();
        }

        /// <summary>
        /// The type is set to Custom before the dialog opens. If the dialog is dismissed, no scan
        /// starts, the card highlight is left as it was, and any earlier _customScanPath is kept.
        /// </summary>
        private void CustomScanCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isScanning || _threatActionInProgress)
                return;
            _selectedScanType = Models.ScanType.Custom;

            // Folder picking uses the Windows Forms dialog, because WPF itself offers no folder
            // browser.
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select folder to scan"
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _customScanPath = dialog.SelectedPath;
                HighlightSelectedCard();
                _ = StartScan();
            }
        }

        // Keyboard activation for the card-style scan options (Enter / Space)
        private void ScanTypeCard_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys are left unhandled, so Tab and arrow navigation still reach the card.
            if (e.Key != Key.Return && e.Key != Key.Space) return;
            e.Handled = true;
            // The card's Tag string picks the handler. A tag that matches no case does nothing,
            // but the key is still marked handled. Passing null for the mouse args works because
            // none of these handlers reads e.
            switch ((sender as FrameworkElement)?.Tag as string)
            {
                case "Quick": QuickScanCard_Click(sender, null!); break;
                case "Normal": NormalScanCard_Click(sender, null!); break;
                case "Full": FullScanCard_Click(sender, null!); break;
                case "Custom": CustomScanCard_Click(sender, null!); break;
            }
        }

        private void HighlightSelectedCard()
        {
            // Reset all borders
            var accentBrush = (TryFindResource("DxAccent") as Brush) ?? Brushes.DodgerBlue;
            var borderBrush = (TryFindResource("DxBorderSoft") as Brush) ?? Brushes.Gray;

            QuickScanCard.BorderBrush = _selectedScanType == Models.ScanType.Quick ? accentBrush : borderBrush;
            // Only the Normal card is null-checked; the other three cards are assumed to exist in
            // the markup.
            if (NormalScanCard != null)
                NormalScanCard.BorderBrush = _selectedScanType == Models.ScanType.Normal ? accentBrush : borderBrush;
            FullScanCard.BorderBrush = _selectedScanType == Models.ScanType.Full ? accentBrush : borderBrush;
            CustomScanCard.BorderBrush = _selectedScanType == Models.ScanType.Custom ? accentBrush : borderBrush;
        }

        private async void StartScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the scanning flag is checked here; StartScan checks the threat-action flag
            // again.
            if (_isScanning)
                return;
            await StartScan();
        }

        /// <summary>
        /// Public and awaitable. It resets the results and progress UI, runs the scanner method for
        /// _selectedScanType with a throttled progress callback, then fills the result labels,
        /// records the scan in history and loads the findings. The finally block restores the
        /// buttons and releases the token source on every outcome.
        /// </summary>
        public async Task StartScan()
        {
            if (_isScanning || _threatActionInProgress)
                return;

            // When no scanner exists, a warning is shown and no state changes, so the page stays
            // idle.
            if (QuarivioEngine.Scanner == null)
            {
                System.Windows.MessageBox.Show("Scan engine is not initialized.", "Quarivio",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The flag is set before the first await so that repeated clicks during the scan
            // return early.
            _isScanning = true;
            _cts = new CancellationTokenSource();
            _detectedThreats.Clear();
            _visibleThreats.Clear();
            _threatPage = 0;
            _threatResultsTruncated = false;
            _allSelected = false;
            // The select-all label is reset along with the flag, because the previous findings are
            // gone.
            UpdateSelectAllButton();
            _reportedThreatTotal = 0;
            _threatRetentionNotice = string.Empty;
            // The header stays hidden until a result reports at least one threat.
            ThreatsHeader.Visibility = Visibility.Collapsed;

            _allSelected = false;

            // UI state
            ScanProgressPanel.Visibility = Visibility.Visible;
            if (ScanIdleState != null) ScanIdleState.Visibility = Visibility.Collapsed;
            StartScanButton.Visibility = Visibility.Collapsed;
            CancelScanButton.Visibility = Visibility.Visible;

            // The default arm covers Quick and any other enum value.
            var typeName = _selectedScanType switch
            {
                Models.ScanType.Normal => "Normal",
                Models.ScanType.Full => "Full",
                Models.ScanType.Custom => "Custom",
                _ => "Quick"
            };
            ScanTypeLabel.Text = $"{typeName} Scan in progress...";
            PercentText.Text = "0%";
            // Stop any in-flight fill animation and force the bar back to 0 so the
            // new scan starts clean; OnScanProgress animates it up as progress arrives.
            ProgressFill.BeginAnimation(WidthProperty, null);
            // Setting Width after clearing the animation takes effect at once; while an animation
            // holds the property, a local value would not show.
            ProgressFill.Width = 0;
            CurrentFileText.Text = "Preparing...";
            ScanStatsText.Text = "0 files scanned | 0 threats found";

            // Progress<T> is created here on the UI thread, so it posts each report back through
            // that thread's synchronization context.
            var progress = new Progress<ScanProgress>(OnScanProgress);

            try
            {
                // A Custom scan with no path yields a null result, which skips the results block
                // and leaves only the finally block to run.
                ScanResult? result = _selectedScanType switch
                {
                    Models.ScanType.Normal => await QuarivioEngine.Scanner.NormalScanAsync(progress, _cts.Token),
                    Models.ScanType.Full => await QuarivioEngine.Scanner.FullScanAsync(progress, _cts.Token),
                    Models.ScanType.Custom => string.IsNullOrEmpty(_customScanPath)
                        ? null
                        : await QuarivioEngine.Scanner.ScanDirectoryAsync(_customScanPath, progress, _cts.Token),
                    Models.ScanType.Quick => await QuarivioEngine.Scanner.QuickScanAsync(progress, _cts.Token),
                    _ => null
                };

                if (result != null)
                {
                    // Cancellation takes precedence over coverage gaps, and coverage gaps take
                    // precedence over a plain completion.
                    ScanTypeLabel.Text = result.WasCancelled
                        ? $"{typeName} Scan cancelled"
                        : result.HasCoverageGaps
                            ? $"{typeName} Scan completed with coverage notices"
                            : $"{typeName} Scan complete";
                    PercentText.Text = result.WasCancelled ? "--" : "100%";
                    // Subtracts the same 40-pixel padding as OnScanProgress. If the panel is not
                    // laid out (40 px or narrower), the bar width is left unchanged.
                    var finalPanelW = ScanProgressPanel.ActualWidth - 40;
                    ProgressFill.BeginAnimation(WidthProperty, null);
                    if (finalPanelW > 0) ProgressFill.Width = finalPanelW;
                    ScanStatsText.Text = $"{result.TotalFilesScanned:N0} scanned | {result.ThreatsFound} threats | {result.IncompleteFiles} bounded | {result.FailedFiles} failed";
                    string coverageDetails;
                    // The short summary goes in the text, while the full coverage detail goes in
                    // the tooltip and in the accessibility help text.
                    CurrentFileText.Text = BuildCoverageSummary(result, out coverageDetails);
                    CurrentFileText.ToolTip = coverageDetails;
                    AutomationProperties.SetHelpText(CurrentFileText, coverageDetails);

                    // Record this scan so the Scan page shows recent activity.
                    try
                    {
                        var scanTypeLabel = typeName;
                        // The summary is recorded before RefreshRecentScans so that this scan
                        // appears in the card; a failure to record does not stop the findings from
                        // loading.
                        QuarivioEngine.Scanner?.RecordScanSummary(scanTypeLabel, result);
                    }
                    catch { }
                    try { RefreshRecentScans(); } catch { }

                    // Negative counts from the result are clamped to 0 before they appear in any
                    // notice.
                    _reportedThreatTotal = Math.Max(0, result.ThreatsFound);
                    int retained = Math.Max(0, result.RetainedThreatDetails);
                    int omitted = Math.Max(0, result.OmittedThreatDetails);
                    // For example, 1,500 retained of 3,000 found gives "1,500 of 3,000 threat
                    // details retained (1,500 omitted)."
                    if (result.ThreatDetailsTruncated)
                    {
                        _threatRetentionNotice =
                            $"{retained:N0} of {_reportedThreatTotal:N0} threat details retained ({omitted:N0} omitted).";
                    }

                    if (result.Threats != null)
                    {
                        // At most 2,000 findings are loaded and null entries are skipped.
                        // IsQuarantined, which serves as the row-selection flag, is reset so that
                        // every new finding starts unselected.
                        foreach (var threat in result.Threats.Take(MaxThreatResults) ?? Enumerable.Empty<ThreatInfo>())
                        {
                            if (threat == null) continue;
                            threat.IsQuarantined = false;
                            _detectedThreats.Add(threat);
                        }

                        // For example, with 2,500 retained details, 2,000 are shown and the notice
                        // reports 500 not displayed; this text is appended after any engine
                        // retention notice.
                        if (result.Threats.Count > MaxThreatResults)
                        {
                            int hiddenByInterface = result.Threats.Count - MaxThreatResults;
                            string uiNotice =
                                $"The interface shows {MaxThreatResults:N0} of {result.Threats.Count:N0} retained details ({hiddenByInterface:N0} retained details not displayed).";
                            _threatRetentionNotice = string.IsNullOrWhiteSpace(_threatRetentionNotice)
                                ? uiNotice
                                : _threatRetentionNotice + " " + uiNotice;
                        }
                    }

                    // The flag covers both sources of truncation: details dropped by the engine,
                    // and details cut by the interface cap.
                    _threatResultsTruncated = result.ThreatDetailsTruncated ||
                                              (result.Threats != null && result.Threats.Count > MaxThreatResults);
                    RefreshThreatPage();

                    // The header follows the reported total, so it also appears when the engine
                    // retained no details.
                    if (_reportedThreatTotal > 0)
                        ThreatsHeader.Visibility = Visibility.Visible;
                }
            }
            catch (OperationCanceledException)
            {
                // A scanner that throws on cancellation ends here, rather than returning a result
                // with WasCancelled set.
                ScanTypeLabel.Text = $"{typeName} Scan cancelled";
                CurrentFileText.Text = "";
            }
            catch (Exception ex)
            {
                ScanTypeLabel.Text = $"Scan error";
                // Exception text is flattened to a single line, capped at 260 characters for the
                // label and 1,024 for the tooltip.
                CurrentFileText.Text = SafeDisplay(ex.Message, 260);
                CurrentFileText.ToolTip = SafeDisplay(ex.Message, 1024);
            }
            finally
            {
                // This runs after success, cancellation and errors alike, so the Start button
                // always comes back and the token source is never reused.
                _isScanning = false;
                CancelScanButton.Visibility = Visibility.Collapsed;
                StartScanButton.Visibility = Visibility.Visible;
                _cts?.Dispose();
                _cts = null;
                try { RefreshRecentScans(); } catch { }
            }
        }


        // Batches the scan progress into at most one queued UI update at a time. Pool workers
        // report thousands of ticks per second; only the latest one is worth painting.
        private void OnScanProgress(ScanProgress p)
        {
            // The report is stored before the flag is tested. If an update is already queued, that
            // update will read this newer value, so no report is lost except ones that have been
            // superseded.
            _latestProgress = p;
            if (Interlocked.Exchange(ref _progressDispatchQueued, 1) == 1)
                return;

            // Background priority lets input and rendering run ahead of progress painting.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before painting, so a report that arrives during this update
                // queues a fresh one instead of being skipped.
                Interlocked.Exchange(ref _progressDispatchQueued, 0);
                var latest = _latestProgress;
                // Updates that arrive after the scan has finished are dropped, so they cannot
                // overwrite the final labels.
                if (latest is null || !_isScanning)
                    return;

                PercentText.Text = $"{(int)latest.PercentComplete}%";
                CurrentFileText.Text = SafeDisplay(latest.CurrentFile, 260);
                CurrentFileText.ToolTip = SafeDisplay(latest.CurrentFile, 1024);
                AutomationProperties.SetHelpText(CurrentFileText, SafeDisplay(latest.CurrentFile, 1024));
                ScanStatsText.Text = $"{latest.FilesScanned:N0} scanned | {latest.ThreatsFound} threats | {latest.IncompleteFiles} bounded | {latest.FailedFiles} failed";

                double panelW = ScanProgressPanel.ActualWidth - 40; // approx padding
                // Before layout, ActualWidth is 0; in that case a 400-pixel track is assumed.
                if (panelW < 10) panelW = 400; // fallback
                // For example, a 600-pixel panel gives a 560-pixel track, and 25% progress targets
                // 140 pixels.
                double targetW = panelW * (latest.PercentComplete / 100.0);

                if (DxMotion.Enabled)
                {
                    // Each new animation starts from the bar's current animated width, so rapid
                    // updates glide rather than jump.
                    var widthAnim = new DoubleAnimation(targetW, new Duration(TimeSpan.FromMilliseconds(220)))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    ProgressFill.BeginAnimation(WidthProperty, widthAnim);
                }
                else
                {
                    // Without motion, the width is set directly; the earlier BeginAnimation(null)
                    // calls keep this value from being masked by an old animation.
                    ProgressFill.Width = targetW;
                }
            }));
        }

        private void CancelScanButton_Click(object sender, RoutedEventArgs e)
        {
            // This only requests cancellation; StartScan reports the outcome through WasCancelled
            // or through OperationCanceledException.
            _cts?.Cancel();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (_threatActionInProgress)
                return;
            // This flag drives only the button label. Toggling single rows does not update it.
            _allSelected = !_allSelected;

            // Selection state stays on the backing list so it survives page changes.
            foreach (var threat in _detectedThreats)
                threat.IsQuarantined = _allSelected;

            // The label is updated before the page redraw, so both reflect the new selection
            // state.
            UpdateSelectAllButton();
            RefreshThreatPage();
        }

        // The control is a styled button, so the select state is surfaced through
        // its label and automation help text rather than a native checkbox state.
        private void UpdateSelectAllButton()
        {
            try
            {
                if (SelectAllCheckBox == null)
                    return;
                SelectAllCheckBox.Content = _allSelected ? "Clear selection" : "Select all";
                AutomationProperties.SetName(SelectAllCheckBox,
                    _allSelected ? "Clear selection of all findings" : "Select all findings");
                AutomationProperties.SetHelpText(SelectAllCheckBox,
                    _allSelected ? "Deselect every finding across all result pages"
                                 : "Select every finding across all result pages");
            }
            catch { }
        }

        /// <summary>
        /// The button's Tag carries the ThreatInfo for the row. Flipping IsQuarantined toggles its
        /// selection, and the page is rebuilt so the row shows the new state.
        /// </summary>
        private void ThreatRow_Click(object sender, RoutedEventArgs e)
        {
            if (_threatActionInProgress)
                return;
            if ((sender as Button)?.Tag is not ThreatInfo threat)
                return;

            threat.IsQuarantined = !threat.IsQuarantined;
            RefreshThreatPage();
        }

        // Asks for confirmation, then quarantines each selected finding whose file
        // still matches what the scan detected.
        private async void QuarantineSelected_Click(object sender, RoutedEventArgs e)
        {
            if (_threatActionInProgress)
                return;
            if (QuarivioEngine.Quarantine == null)
            {
                System.Windows.MessageBox.Show(
                    "Quarantine is unavailable. No findings were changed.",
                    "Quarivio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The snapshot is taken from the whole backing list, so selections on other pages are
            // included.
            var selected = _detectedThreats.Where(t => t.IsQuarantined).ToList();
            if (selected.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "No threats selected. Use the checkboxes to select threats to quarantine.",
                    "Quarivio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = System.Windows.MessageBox.Show(
                $"Quarantine {selected.Count} selected threat(s)?",
                "Quarivio - Confirm Quarantine", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            var quarantined = new List<ThreatInfo>();
            var failures = new List<string>();
            // The list, selection and scan controls are disabled for the whole loop; the finally
            // block re-enables them even if a later step throws.
            BeginThreatAction();
            try
            {
                foreach (var threat in selected)
                {
                    try
                    {
                        // ConfigureAwait(true) resumes on the UI thread, which the later edits to
                        // the collections and controls require.
                        if (await QuarantineVerifiedThreatAsync(threat).ConfigureAwait(true))
                            quarantined.Add(threat);
                        else
                            failures.Add(SafeDisplay(threat?.ThreatName ?? threat?.FilePath ?? "Finding", 120));
                    }
                    catch (Exception ex)
                    {
                        failures.Add(SafeDisplay(threat?.ThreatName ?? threat?.FilePath ?? "Finding", 120) + ": " + SafeDisplay(ex.Message, 220));
                    }
                }

                // Removal happens after the loop, so the page is rebuilt once.
                foreach (var threat in quarantined)
                    _detectedThreats.Remove(threat);

                RefreshThreatPage();

                if (_detectedThreats.Count == 0)
                    ThreatsHeader.Visibility = Visibility.Collapsed;
            }
            finally
            {
                EndThreatAction();
            }

            // For example, "3 of 5 selected threat(s) were quarantined" comes with a warning icon;
            // the information icon appears only when every selected finding succeeded. Only the
            // first failure is quoted.
            System.Windows.MessageBox.Show(
                $"{quarantined.Count} of {selected.Count} selected threat(s) were quarantined. Failed items remain visible for retry." +
                (failures.Count == 0 ? string.Empty : $"\n\nFirst issue: {failures[0]}"),
                "Quarivio",
                MessageBoxButton.OK,
                quarantined.Count == selected.Count ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Clears the findings from the view only; no file or allow-list entry changes. The
        /// select-all state resets with the list.
        /// </summary>
        private void IgnoreAll_Click(object sender, RoutedEventArgs e)
        {
            if (_threatActionInProgress)
                return;
            var result = System.Windows.MessageBox.Show(
                "Ignore all detected threats? They will be removed from the scan results.",
                "Quarivio - Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _detectedThreats.Clear();
                _allSelected = false;
                UpdateSelectAllButton();
                RefreshThreatPage();
                ThreatsHeader.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The threat-action state is entered before the modal dialog opens and is left in finally,
        /// so the controls come back even when the dialog is dismissed.
        /// </summary>
        private async void ThreatDetails_Click(object sender, RoutedEventArgs e)
        {
            if (_threatActionInProgress)
                return;
            if ((sender as Button)?.Tag is not ThreatInfo threat)
                return;

            BeginThreatAction();
            try
            {
                var detailsWindow = new ThreatDetailsWindow
                {
                    Owner = Window.GetWindow(this)
                };
                detailsWindow.SetThreatData(threat);

                if (detailsWindow.ShowDialog() != true)
                    return;

                switch (detailsWindow.Decision)
                {
                    case ThreatDetailsWindow.UserDecision.Quarantine:
                        await QuarantineSingleAsync(threat);
                        break;
                    case ThreatDetailsWindow.UserDecision.Ignore:
                        // Ignore removes the finding from this view only.
                        _detectedThreats.Remove(threat);
                        RefreshThreatPage();
                        if (_detectedThreats.Count == 0)
                            ThreatsHeader.Visibility = Visibility.Collapsed;
                        break;
                    case ThreatDetailsWindow.UserDecision.Whitelist:
                        // On failure the finding stays listed, and the success message is skipped.
                        if (!WhitelistThreat(threat))
                        {
                            System.Windows.MessageBox.Show(
                                "Could not add this file to the allow-list. Its hash may be unavailable.",
                                "Quarivio", MessageBoxButton.OK, MessageBoxImage.Warning);
                            break;
                        }
                        _detectedThreats.Remove(threat);
                        RefreshThreatPage();
                        if (_detectedThreats.Count == 0)
                            ThreatsHeader.Visibility = Visibility.Collapsed;
                        System.Windows.MessageBox.Show(
                            "File added to the allow-list. Quarivio will no longer flag it.",
                            "Quarivio", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                }
            }
            finally
            {
                EndThreatAction();
            }
        }

        // Record a user decision to trust a detected file by its content hash.
        private bool WhitelistThreat(ThreatInfo threat)
        {
            if (threat == null)
                return false;
            var hash = threat.Hash ?? string.Empty;
            try
            {
                if (QuarivioEngine.AllowList is null || string.IsNullOrWhiteSpace(hash))
                    return false;

                return !string.IsNullOrWhiteSpace(QuarivioEngine.AllowList.AddEntry(new AllowListEntry
                {
                    MatchType = AllowMatchType.Hash,
                    MatchValue = hash,
                    Description = threat.ThreatName ?? string.Empty,
                    AddedBy = Environment.UserName + " @ " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    Reason = "User-trusted from scan results",
                    AddedAt = DateTime.UtcNow,
                    IsActive = true
                }));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Quarantines one finding from the details dialog. Exceptions are turned into a failure,
        /// with the message capped at 320 characters; a failed finding stays listed.
        /// </summary>
        private async Task QuarantineSingleAsync(ThreatInfo threat)
        {
            string? failureDetail = null;
            bool committed;
            try
            {
                committed = await QuarantineVerifiedThreatAsync(threat).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                committed = false;
                failureDetail = SafeDisplay(ex.Message, 320);
            }

            if (committed)
            {
                _detectedThreats.Remove(threat);
                RefreshThreatPage();
                if (_detectedThreats.Count == 0)
                    ThreatsHeader.Visibility = Visibility.Collapsed;
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "The exact detected file could not be verified and quarantined. It remains visible for retry." +
                    (string.IsNullOrWhiteSpace(failureDetail) ? string.Empty : "\n\nDetails: " + failureDetail),
                    "Quarantine failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Paired with EndThreatAction. Callers place the end call in a finally block so the flag
        /// cannot stay set.
        /// </summary>
        private void BeginThreatAction()
        {
            _threatActionInProgress = true;
            SetThreatActionControls(false);
        }

        private void EndThreatAction()
        {
            _threatActionInProgress = false;
            SetThreatActionControls(true);
        }

        /// <summary>
        /// StartScanButton is disabled here as well; the scan cards are not disabled but check the
        /// flag instead.
        /// </summary>
        private void SetThreatActionControls(bool enabled)
        {
            if (SelectAllCheckBox != null)
                SelectAllCheckBox.IsEnabled = enabled;
            if (QuarantineSelectedButton != null)
                QuarantineSelectedButton.IsEnabled = enabled;
            if (IgnoreAllButton != null)
                IgnoreAllButton.IsEnabled = enabled;
            if (ThreatsListControl != null)
                ThreatsListControl.IsEnabled = enabled;
            if (StartScanButton != null)
                StartScanButton.IsEnabled = enabled;
        }

        /// <summary>
        /// Verifies the finding first, then quarantines it. File capture runs on the thread pool
        /// and fails when the live file's identity differs from the one recorded at scan time. The
        /// quarantine then runs with that identity. Success requires the move, the commit state,
        /// and a committed hash equal to the captured one, compared without case. Verification
        /// failures return false rather than throw.
        /// </summary>
        private async Task<bool> QuarantineVerifiedThreatAsync(ThreatInfo threat)
        {
            if (threat == null || QuarivioEngine.Quarantine == null)
                return false;

            var capture = await Task.Run(() =>
            {
                // The captured identity and hash, not the scan-time values, are what the
                // quarantine step and the final hash comparison rely on.
                bool capturedSource = RemediationSafety.TryCaptureFileAndHash(
                    threat.FilePath,
                    threat.Hash,
                    out var capturedIdentity,
                    out string? capturedSha256,
                    out string? captureFailure);

                // A finding without a recorded identity skips this check and relies on the capture
                // alone.
                if (capturedSource &&
                    threat.DetectedFileIdentity != null &&
                    !RemediationSafety.SameFile(threat.DetectedFileIdentity, capturedIdentity))
                {
                    capturedSource = false;
                    capturedIdentity = null;
                    capturedSha256 = null;
                    captureFailure = "live file object no longer matches the exact scan identity";
                }

                return new ScanQuarantineCapture
                {
                    Success = capturedSource,
                    Identity = capturedIdentity,
                    Hash = capturedSha256,
                    Failure = captureFailure
                };
            }).ConfigureAwait(true);
            if (!capture.Success)
                return false;

            var state = new QuarantineCommitState();
            // The inner ConfigureAwait(false) keeps the quarantine work off the UI thread, and the
            // outer ConfigureAwait(true) returns the result to it.
            bool moved = await Task.Run(async () =>
                await QuarivioEngine.Quarantine!.QuarantineFileAsync(
                        threat.FilePath, threat, capture.Identity, state)
                    .ConfigureAwait(false))
                .ConfigureAwait(true);
            return moved &&
                   state.Success &&
                   string.Equals(state.FileHash, capture.Hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Bundles the out-values of the capture into one object that the Task.Run lambda can
        /// return.
        /// </summary>
        private sealed class ScanQuarantineCapture
        {
            internal bool Success;
            internal RemediationFileIdentity? Identity;
            internal string? Hash;
            internal string? Failure;
        }

        /// <summary>
        /// Rebuilds the visible slice and the pagination controls from the backing list. For
        /// example, 120 findings give ceil(2.4) = 3 pages. If the list shrinks from 101 to 100
        /// while page index 2 is shown, there are 2 pages, and the index is clamped to 1. An empty
        /// list gives one page and "No findings".
        /// </summary>
        private void RefreshThreatPage()
        {
            int pageCount = Math.Max(1, (int)Math.Ceiling(_detectedThreats.Count / (double)ThreatPageSize));
            _threatPage = Math.Max(0, Math.Min(_threatPage, pageCount - 1));

            _visibleThreats.Clear();
            foreach (var threat in _detectedThreats.Skip(_threatPage * ThreatPageSize).Take(ThreatPageSize))
                _visibleThreats.Add(threat);

            if (ThreatPageStatus != null)
                ThreatPageStatus.Text = _detectedThreats.Count == 0
                    ? "No findings"
                    : $"Page {_threatPage + 1} of {pageCount} - " +
                      (_threatResultsTruncated
                          ? $"{_detectedThreats.Count:N0} of {_reportedThreatTotal:N0} retained findings"
                          : $"{_detectedThreats.Count:N0} findings");
            if (ThreatPreviousPageButton != null)
                ThreatPreviousPageButton.IsEnabled = _threatPage > 0;
            if (ThreatNextPageButton != null)
                ThreatNextPageButton.IsEnabled = _threatPage + 1 < pageCount;
            // The pager appears only when there are more than 50 findings.
            if (ThreatPagination != null)
                ThreatPagination.Visibility = _detectedThreats.Count > ThreatPageSize
                    ? Visibility.Visible : Visibility.Collapsed;
            if (ThreatResultNotice != null)
            {
                ThreatResultNotice.Visibility = _threatResultsTruncated
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // The notice text is cleared when nothing was truncated, so a stale notice never
                // lingers.
                ThreatResultNotice.Text = _threatResultsTruncated
                    ? _threatRetentionNotice
                    : string.Empty;
                ThreatResultNotice.ToolTip = ThreatResultNotice.Text;
                AutomationProperties.SetHelpText(ThreatResultNotice, ThreatResultNotice.Text);
            }
        }

        private void ThreatPreviousPage_Click(object sender, RoutedEventArgs e)
        {
            if (_threatPage <= 0)
                return;
            _threatPage--;
            RefreshThreatPage();
        }

        private void ThreatNextPage_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same page formula as RefreshThreatPage, so the last page is never passed.
            int pageCount = Math.Max(1, (int)Math.Ceiling(_detectedThreats.Count / (double)ThreatPageSize));
            if (_threatPage + 1 >= pageCount)
                return;
            _threatPage++;
            RefreshThreatPage();
        }

        // Public methods for external invocation
        public void StartQuickScan()
        {
            if (_isScanning)
                return;
            _selectedScanType = Models.ScanType.Quick;
            HighlightSelectedCard();
            _ = StartScan();
        }

        public void StartFullScan()
        {
            if (_isScanning)
                return;
            _selectedScanType = Models.ScanType.Full;
            HighlightSelectedCard();
            _ = StartScan();
        }

        // Fill the Recent Scans card on the Scan page from the scanner's recorded history.
        // The card only shows when there is at least one completed scan to display.
        private void RefreshRecentScans()
        {
            try
            {
                // The rows are cleared first, so a failure partway through leaves fewer rows
                // rather than duplicated ones.
                _recentScans.Clear();
                var history = QuarivioEngine.Scanner?.RecentScans;
                if (history == null || history.Count == 0)
                {
                    if (RecentScansCard != null) RecentScansCard.Visibility = Visibility.Collapsed;
                    // With no scan history there is genuinely nothing to show, so explain the
                    // empty card instead of leaving a blank box on the idle scan page.
                    if (ScanIdleState != null)
                    {
                        // The idle message appears only when no scan is running and the progress
                        // panel is hidden, so it never covers an active or finished scan.
                        bool showIdle = !_isScanning
                            && (ScanProgressPanel == null || ScanProgressPanel.Visibility != Visibility.Visible);
                        ScanIdleState.Visibility = showIdle ? Visibility.Visible : Visibility.Collapsed;
                    }
                    return;
                }

                int shown = 0;
                foreach (var item in history.Reverse()) // newest first
                {
                    // At most five rows are added.
                    if (shown >= 5) break;
                    _recentScans.Add(new RecentScanRow
                    {
                        TypeLabel = (item.TypeLabel ?? "Scan").ToUpperInvariant(),
                        StartedText = item.StartedAtLocal.ToString("HH:mm  -  yyyy-MM-dd"),
                        FilesText = $"{item.FilesScanned:N0} files",
                        ThreatsText = item.OmittedThreatDetails > 0 ? $"{item.RetainedThreatDetails:N0} of {item.ThreatsFound:N0} details retained ({item.OmittedThreatDetails:N0} omitted)" : item.WasCancelled ? "Cancelled - coverage incomplete" : (item.ThreatsFound > 0 ? item.ThreatsFound + " threat" + (item.ThreatsFound == 1 ? "" : "s") : (item.HasCoverageGaps ? "Coverage notice" : "No threats found")),
                        ThreatsToolTip = item.OmittedThreatDetails > 0 ? $"{item.RetainedThreatDetails:N0} of {item.ThreatsFound:N0} threat details retained ({item.OmittedThreatDetails:N0} omitted)." : item.WasCancelled ? "The scan was cancelled before complete coverage was established." : null,
                        ThreatsBrush = (TryFindResource(item.ThreatsFound > 0 ? "DxDanger" : (item.HasCoverageGaps ? "DxWarning" : "DxSuccess")) as Brush) ??
                                      Brushes.Gray,
                        DurationText = FormatDuration(item.Duration)
                    });
                    shown++;
                }

                if (RecentScansCard != null)
                    RecentScansCard.Visibility = _recentScans.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (ScanIdleState != null)
                {
                    bool showIdle = _recentScans.Count == 0 && !_isScanning
                        && (ScanProgressPanel == null || ScanProgressPanel.Visibility != Visibility.Visible);
                    ScanIdleState.Visibility = showIdle ? Visibility.Visible : Visibility.Collapsed;
                }
                if (RecentScansSubtitle != null)
                    RecentScansSubtitle.Text = "last " + _recentScans.Count;
            }
            catch { }
        }

        /// <summary>
        /// Flattens line breaks to spaces and trims. Text longer than max keeps max − 3 characters
        /// plus "...". For example, a 300-character message with max 260 becomes 257 characters
        /// plus "...". Null yields an empty string.
        /// </summary>
        private static string SafeDisplay(string? value, int max)
        {
            string clean = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return clean.Length <= max ? clean : clean.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// Returns the short label text and sets detailText for the tooltip. A null result or one
        /// without coverage gaps reports a plain finish. Cancellation is reported here only when
        /// HasCoverageGaps is also true.
        /// </summary>
        private static string BuildCoverageSummary(ScanResult result, out string detailText)
        {
            if (result == null || !result.HasCoverageGaps)
            {
                detailText = "Scan finished with no reported coverage gaps.";
                return "Scan finished";
            }

            if (result.WasCancelled)
            {
                detailText = $"The scan was cancelled. {Math.Max(0, result.TotalFilesScanned):N0} file(s) completed before cancellation; coverage is incomplete.";
                return "Scan cancelled - coverage incomplete";
            }

            // Only the first non-null failure detail is described; the counts are clamped at 0.
            var first = result.FailureDetails?.FirstOrDefault(item => item != null);
            var counts = $"{Math.Max(0, result.FailedFiles):N0} failed; {Math.Max(0, result.IncompleteFiles):N0} received bounded analysis.";
            if (first == null)
            {
                detailText = "Coverage notice: " + counts + " No retained failure detail was available for this scan.";
                return "Coverage notice: " + counts;
            }

            // A blank stage or message falls back to generic wording, and a blank code is left out
            // of the parentheses.
            var stage = SafeDisplay(string.IsNullOrWhiteSpace(first.Stage) ? "File analysis" : first.Stage, 64);
            var code = SafeDisplay(first.Code, 64);
            var reason = SafeDisplay(string.IsNullOrWhiteSpace(first.Message) ? "The item could not be fully analyzed." : first.Message, 260);
            var path = SafeDisplay(first.FilePath, 260);
            // The retained count covers non-null details only, so it can be lower than
            // FailedFiles.
            int retained = result.FailureDetails?.Count(item => item != null) ?? 0;
            string firstSummary = stage + (string.IsNullOrWhiteSpace(code) ? string.Empty : " (" + code + ")") + ": " + reason;
            detailText = "Coverage notice: " + counts + " First retained reason: " + firstSummary +
                (string.IsNullOrWhiteSpace(path) ? string.Empty : " Path: " + path + ".") +
                string.Format(" Showing 1 of {0:N0} retained detail(s); the failed count remains authoritative.", retained);
            // The short form is capped at 260 characters, like the other label text.
            return SafeDisplay("Coverage notice: " + counts + " First: " + firstSummary, 260);
        }

        /// <summary>
        /// Values are truncated, not rounded: 0.5 s gives "instant", 45.9 s gives "45s", 125 s
        /// gives "2m 5s", and 3 h 7 m 30 s gives "3h 7m".
        /// </summary>
        private static string FormatDuration(TimeSpan t)
        {
            if (t.TotalSeconds < 1) return "instant";
            if (t.TotalSeconds < 60) return ((int)t.TotalSeconds) + "s";
            if (t.TotalMinutes < 60) return ((int)t.TotalMinutes) + "m " + t.Seconds + "s";
            return ((int)t.TotalHours) + "h " + t.Minutes + "m";
        }

        // Threat section state tracking
        private bool _allSelected;
    }
}
