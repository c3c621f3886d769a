/*
 * Shows a detected threat's details and turns the user's choice, or the lack of one, into a single
 * ThreatResponseAction delivered through the task from WaitForUserAsync. Every path goes through
 * Resolve, whose _resolved flag lets only the first action through: a button click, the countdown
 * running out, or closing the window. Each button stops the timer and closes the window, so the
 * Closed handler's later Resolve call is then ignored.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using Quarivio.Models;
using Quarivio.Core;

namespace Quarivio.Views
{
    /// <summary>
    /// Popup window shown when a malicious file is detected.
    /// Lets the user pick a response; auto-quarantines and blocks after the countdown.
    /// </summary>
    public partial class ThreatResponseNotification : Window
    {
        private readonly TaskCompletionSource<ThreatResponseAction> _tcs = new();
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Starts at 25 and drops by one per tick, so the automatic action fires on the 25th tick,
        /// about 25 seconds after Loaded starts the timer.
        /// </summary>
        private int _secondsRemaining = 25;
        private bool _resolved;
        private readonly ThreatInfo _threat;

        public ThreatResponseNotification(ThreatInfo threat)
        {
            InitializeComponent();
            Themes.WindowBounds.Attach(this);
            _threat = threat;
            Populate(threat);
            CountdownText.Text = _secondsRemaining.ToString();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTick;
            // Starting on Loaded rather than in the constructor keeps the countdown from running
            // before the window is shown.
            Loaded += (s, e) => _timer.Start();
            Closed += (s, e) =>
            {
                _timer.Stop();
                // Auto-action if window closed without resolution
                Resolve(ThreatResponseAction.AutoQuarantineAndBlock);
            };
        }

        public Task<ThreatResponseAction> WaitForUserAsync() => _tcs.Task;

        private void Populate(ThreatInfo? t)
        {
            // With a null threat the detail fields are left unchanged; AlwaysAllowClick still
            // copes through its null-conditional access.
            if (t == null) return;
            ThreatNameText.Text = string.IsNullOrEmpty(t.ThreatName) ? "(unnamed)" : t.ThreatName;
            FilePathText.Text = t.FilePath ?? "-";
            SeverityText.Text = t.Severity.ToString();
            TypeText.Text = t.Type.ToString();
            HashText.Text = string.IsNullOrEmpty(t.Hash) ? "-" : t.Hash;

            // Update subtitle based on severity
            SubtitleText.Text = t.Severity == ThreatSeverity.Critical
                ? "Critical threat requires immediate action"
                : "A malicious file has been identified";
        }

        private void OnTick(object? sender, EventArgs e)
        {
            _secondsRemaining--;
            CountdownText.Text = _secondsRemaining.ToString();

            if (_secondsRemaining <= 0)
            {
                _timer.Stop();
                Resolve(ThreatResponseAction.AutoQuarantineAndBlock);
                // Closing raises Closed, whose Resolve call does nothing because the result is
                // already set.
                try { Close(); } catch { }
            }
        }

        private void Resolve(ThreatResponseAction action)
        {
            // The first call wins; the flag keeps the Closed handler from overwriting a choice
            // already made by a button or the countdown.
            if (_resolved) return;
            _resolved = true;
            try { _tcs.TrySetResult(action); } catch { }
        }

        private void QuarantineClick(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            Resolve(ThreatResponseAction.AutoQuarantine);
            Close();
        }

        private void BlockClick(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            Resolve(ThreatResponseAction.AutoQuarantineAndBlock);
            Close();
        }

        private void AllowOnceClick(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            Resolve(ThreatResponseAction.AllowOnce);
            Close();
        }

        private void AlwaysAllowClick(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // The threat's hash goes on the allow list with no expiry; the prompt then resolves as Log.
            try { QuarivioEngine.AllowList?.AddHash(_threat?.Hash, $"Always allowed: {_threat?.ThreatName ?? "threat"}"); } catch { }
            Resolve(ThreatResponseAction.Log);
            Close();
        }
    }
}
