/*
 * Shows an available update's version and notes, and either button downloads the package through
 * the update service. It then either applies the package and shuts the application down, or queues
 * it for the next exit. Both buttons run one shared routine, guarded by an in-progress flag so a
 * second click during a download is ignored. The downloaded path is cached in the window, so a
 * retry after a failed queue attempt reuses the verified file instead of downloading again. A
 * download failure shows a message and closes the window; a failure to queue restores the buttons
 * for another try.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quarivio.Core;
using Quarivio.Themes;

namespace Quarivio.Views
{
    /// <summary>
    /// Update prompt shown when a newer build is available. "Update now" downloads the
    /// package and restarts into it; "Later" downloads it and queues installation for
    /// the next exit.
    /// </summary>
    public partial class UpdatePromptWindow : Window
    {
        private readonly UpdateService _svc;
        private readonly UpdateAvailableEventArgs _info;
        /// <summary>
        /// Set at the start of DownloadAndApply and cleared only by ShowSchedulingFailure; the
        /// paths that close the window leave it set.
        /// </summary>
        private bool _operationInProgress;
        /// <summary>
        /// Null until a download succeeds, then kept across retries so only the first attempt
        /// downloads.
        /// </summary>
        private string _downloadedPath;

        public UpdatePromptWindow(UpdateService svc, UpdateAvailableEventArgs info)
        {
            _svc = svc;
            _info = info;
            InitializeComponent();
            WindowBounds.Attach(this);
            // Drags only on a single press; DragMove throws when the left button is no longer
            // down, which the empty catch absorbs.
            MouseLeftButtonDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount < 2) { try { DragMove(); } catch { } } };
            Loaded += (s, e) =>
            {
                // A missing version prints as v?.
                VersionLine.Text = "Current v" + UpdateService.CurrentVersion + "  →  v" + (info.Version ?? "?");
                NotesText.Text = string.IsNullOrEmpty(info.Notes)
                    ? "A newer build is available from your administrator. Updating takes a few seconds and Quarivio will restart automatically."
                    : info.Notes;
                if (info.Mandatory)
                {
                    // A mandatory update cannot be deferred.
                    try { LaterBtn.IsEnabled = false; LaterBtn.ToolTip = "This update is mandatory and cannot be deferred."; } catch { }
                }
            };
        }

        private async void UpdateNowBtn_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndApply(applyNow: true);
        }

        private async void LaterBtn_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndApply(applyNow: false);
        }

        private async Task DownloadAndApply(bool applyNow)
        {
            if (_operationInProgress) return;
            _operationInProgress = true;
            UpdateNowBtn.IsEnabled = false;
            LaterBtn.IsEnabled = false;
            ProgressOverlay.Visibility = Visibility.Visible;
            // A cached path means the download step is skipped, so the text says verifying instead
            // of downloading.
            ProgressText.Text = string.IsNullOrWhiteSpace(_downloadedPath)
                ? "Downloading update..."
                : "Verifying downloaded update...";
            // A SizeBytes of 0 would give a zero-range bar; clamping makes Maximum 1, so the first
            // progress report pins the bar at full.
            ProgressBar.Maximum = Math.Max(1, _info.SizeBytes);
            ProgressBar.Value = 0;
            string path = _downloadedPath;

            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    // The Progress is created on the UI thread, so its callback runs there and may
                    // touch controls; integer division shows 1536 bytes as 1 KB.
                    var progress = new Progress<long>(bytes =>
                    {
                        ProgressBar.Value = bytes;
                        ProgressText.Text = "Downloading update... " + (bytes / 1024) + " KB";
                    });
                    path = await _svc.DownloadAsync(progress);
                    _downloadedPath = path;
                }
            }
            catch (System.IO.InvalidDataException ex)
            {
                // Integrity check failed; tell the user instead of swallowing it.
                System.Windows.MessageBox.Show(
                    "Update integrity check failed.\n\n" + ex.Message +
                    "\n\nThe download will not be installed. Try again later or contact your administrator.",
                    "Quarivio - Update blocked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // An integrity failure ends this window's attempt with nothing cached, so a later
                // try starts a fresh download.
                Close();
                return;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Update download failed:\n" + ex.Message,
                    "Quarivio", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            if (applyNow)
            {
                ProgressText.Text = "Installing update...";
                // If applying fails, queueing the same verified package is tried next; the buttons
                // come back only if that also fails.
                if (!_svc.ApplyAndRestart(path))
                {
                    if (_svc.ScheduleOnExit(path))
                    {
                        System.Windows.MessageBox.Show(
                            "The update could not start now. Its verified package is queued for the next normal Quarivio exit.",
                            "Quarivio - update queued", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Close();
                    }
                    else
                    {
                        ShowSchedulingFailure();
                    }
                    return;
                }
                // Reached only after ApplyAndRestart reports success, so this instance exits to
                // let the update take over.
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                if (!_svc.ScheduleOnExit(path))
                {
                    ShowSchedulingFailure();
                    return;
                }
                ProgressText.Text = "Update will install when you exit Quarivio.";
                // The short pause leaves the confirmation readable before the window closes.
                await Task.Delay(900);
                Close();
            }
        }

        /// <summary>
        /// Returns the window to a retryable state after a queue failure: the overlay hides, Update
        /// now re-enables, and Later stays disabled for a mandatory update, as in the Loaded
        /// handler. Clearing the flag last lets the next click run DownloadAndApply again, which
        /// then reuses _downloadedPath.
        /// </summary>
        private void ShowSchedulingFailure()
        {
            ProgressText.Text = "Update downloaded, but automatic installation was not queued.";
            System.Windows.MessageBox.Show(
                "Quarivio verified the download but could not queue it for installation. No installation was scheduled. You can retry Update now or Update on exit.",
                "Quarivio - update not queued", MessageBoxButton.OK, MessageBoxImage.Warning);
            ProgressOverlay.Visibility = Visibility.Collapsed;
            UpdateNowBtn.IsEnabled = true;
            LaterBtn.IsEnabled = !_info.Mandatory;
            _operationInProgress = false;
        }
    }
}
