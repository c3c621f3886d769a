/*
 * Shows the live state of the defense graph as a node count, session signal and escalation counts,
 * and a status dot with an optional explanation panel. While the control is loaded, it refreshes
 * every four seconds on a dispatcher timer and again after each escalation event, which is queued
 * back to the UI thread. Every refresh path ends in SetGraphState, which sets the dot, status
 * text, tooltip and panel together. Unloading stops the timer, detaches the escalation handler and
 * shows a paused status.
 */
using Quarivio.Core;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Ui = Wpf.Ui.Controls;

namespace Quarivio.Views
{
    public partial class ThreatGraphView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created on the first load and reused afterwards, so repeated Loaded and Unloaded events
        /// only start and stop the same timer.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _refreshTimer;
        private int _escalationCount;
        /// <summary>
        /// Lets OnLoaded attach OnEscalated only once and OnUnloaded detach it only if it was
        /// attached.
        /// </summary>
        private bool _subscribed;

        public ThreatGraphView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!_subscribed)
            {
                DefenseGraph.Escalated += OnEscalated;
                _subscribed = true;
            }
            // This loading state is replaced right away by the synchronous RefreshAll call below.
            SetGraphState("Loading", "Loading threat graph", "Checking recent protection activity...", "DxTextDim", true);
            RefreshAll();
            if (_refreshTimer == null)
            {
                _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                _refreshTimer.Tick += (s, a) => RefreshAll();
            }
            _refreshTimer.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try { _refreshTimer?.Stop(); } catch { }
            if (_subscribed)
            {
                DefenseGraph.Escalated -= OnEscalated;
                _subscribed = false;
            }
            GraphStatusDot.Fill = TryFindResource("DxTextDim") as Brush ?? GraphStatusDot.Fill;
            GraphStatusText.Text = "Paused";
        }

        private void OnEscalated(object sender, DefenseEscalation e)
        {
            try
            {
                Interlocked.Increment(ref _escalationCount);
                // Escalated may be raised off the UI thread, so the refresh is queued to the
                // dispatcher instead of touching controls here.
                Dispatcher.BeginInvoke(new System.Action(RefreshAll));
            }
            catch { }
        }

        private void RefreshAll()
        {
            try
            {
                // A null Current counts as disabled, because the != true test holds for both null
                // and false.
                if (QuarivioSettings.Current?.DefenseGraphEnabled != true)
                {
                    StatNodesText.Text = "0";
                    StatSignalsText.Text = "0";
                    StatEscText.Text = "0";
                    StatEscLabel.Text = "threat graph is turned off";
                    SetGraphState("Off", "Threat graph is off", "Turn on Threat Graph protection to connect related security signals.", "DxTextDim", true);
                    return;
                }

                var nodes = DefenseGraph.Snapshot();
                GraphCanvas?.SyncFromGraph();

                StatNodesText.Text = nodes.Count.ToString();
                long signals = DefenseGraph.SignalsThisSession;
                StatSignalsText.Text = signals.ToString("N0");
                long esc = DefenseGraph.EscalationsThisSession;
                StatEscText.Text = esc.ToString("N0");
                // No escalations shows the success color; one or more shows the danger color.
                if (esc == 0)
                {
                    StatEscDot.Fill = TryFindResource("DxSuccess") as Brush ?? StatEscDot.Fill;
                    StatEscLabel.Text = "no escalations this session";
                }
                else
                {
                    StatEscDot.Fill = TryFindResource("DxDanger") as Brush ?? StatEscDot.Fill;
                    StatEscLabel.Text = "multi-signal incidents this session";
                }
                // An empty snapshot keeps the explanation panel visible; otherwise the panel
                // collapses so the graph canvas shows.
                if (nodes.Count == 0)
                {
                    SetGraphState("Monitoring", "No connected activity yet", "Related signals will appear here when protection checks observe the same file, process, or network activity.", "DxAccent", true);
                }
                else
                {
                    SetGraphState("Monitoring", null, null, "DxAccent", false);
                }
            }
            catch (Exception ex)
            {
                // If any read fails, every stat shows "-" and the panel shows the error message,
                // flattened and cut to 240 characters.
                StatNodesText.Text = "-";
                StatSignalsText.Text = "-";
                StatEscText.Text = "-";
                StatEscLabel.Text = "latest state unavailable";
                StatEscDot.Fill = TryFindResource("DxTextDim") as Brush ?? StatEscDot.Fill;
                SetGraphState("Unavailable", "Threat graph unavailable", "Quarivio could not read the latest graph state. Retry in a moment. " + SafeDisplay(ex.Message, 240), "DxDanger", true);
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            SetGraphState("Loading", "Refreshing threat graph", "Checking recent protection activity...", "DxTextDim", true);
            RefreshAll();
        }

        private void SetGraphState(string status, string title, string detail, string brushKey, bool showPanel)
        {
            // A missing resource key falls back to gray, so the dot always gets a fill.
            var brush = TryFindResource(brushKey) as Brush ?? System.Windows.Media.Brushes.Gray;
            GraphStatusDot.Fill = brush;
            GraphStatusText.Text = status ?? "Unavailable";
            // Without a detail string the tooltip shows the status word, so the state set when
            // nodes exist has the tooltip "Monitoring".
            GraphStatusText.ToolTip = detail ?? status;
            GraphStatePanel.Visibility = showPanel ? Visibility.Visible : Visibility.Collapsed;
            if (showPanel)
            {
                // Title and detail are written only when the panel is shown, so a collapsed panel
                // keeps its earlier text.
                GraphStateTitle.Text = title ?? "Threat graph status";
                GraphStateDetail.Text = detail ?? "No additional detail is available.";
            }
        }

        private static string SafeDisplay(string value, int max)
        {
            // Line breaks become spaces so the message stays on one line.
            string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // With max 240, a 300-character message keeps its first 237 characters plus "...", 240
            // in total. Math.Max stops Substring from getting a negative length when max is below
            // 3.
            return text.Length <= max ? text : text.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
