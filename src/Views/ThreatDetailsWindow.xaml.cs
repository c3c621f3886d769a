/*
 * Fills one window in two modes. SetThreatData shows a detection with a single heuristic finding
 * and the Quarantine, Ignore and Whitelist buttons. SetQuarantineData shows a vault record,
 * collapses the evidence cards and action buttons, and leaves only Close. Both modes write the
 * same text blocks, severity badge and _findings list, so each mode's setup resets the labels,
 * visibility and Decision that the other mode changes. A caller fills the window, shows it and
 * reads Decision afterwards: the three action handlers set Decision and DialogResult before
 * closing, while the close buttons leave Decision at None.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quarivio.Models;
using Quarivio.Themes;

namespace Quarivio.Views
{
    /// <summary>
    /// Detection details window: shows the flagged file, the verdict and the captured
    /// evidence, and records the action the user chooses (quarantine, ignore or whitelist).
    /// It also presents the status of a quarantine record.
    /// </summary>
    public partial class ThreatDetailsWindow : Window
    {
        /// <summary>
        /// None means the window closed without an action button. Either Set method also resets
        /// Decision to None when it gets a non-null argument.
        /// </summary>
        public enum UserDecision { Quarantine, Ignore, Whitelist, None }
        public UserDecision Decision { get; private set; } = UserDecision.None;

        /// <summary>
        /// Backs EngineFindingsList and is cleared and refilled on each Set call. List&lt;T&gt;
        /// raises no collection-change notifications, so ItemsSource is set to null and then back
        /// to force a rebind.
        /// </summary>
        private readonly List<EngineFindingDisplay> _findings = new List<EngineFindingDisplay>();

        public ThreatDetailsWindow()
        {
            InitializeComponent();
            WindowBounds.Attach(this);
        }

        /// <summary>
        /// Shows a detection for review and enables the threat actions.
        /// </summary>
        public void SetThreatData(ThreatInfo threat)
        {
            // A null threat leaves the window as it was, including its mode and Decision.
            if (threat == null) return;

            ConfigureThreatReviewMode();

            // Without a threat name the title falls back to the file-name part of the path. A null
            // path becomes empty, so the title is then blank.
            FileNameText.Text = string.IsNullOrEmpty(threat.ThreatName)
                ? Path.GetFileName(threat.FilePath ?? string.Empty)
                : threat.ThreatName;

            FilePathText.Text = string.IsNullOrEmpty(threat.FilePath) ? "-" : threat.FilePath;
            FileHashText.Text = string.IsNullOrEmpty(threat.Hash) ? "-" : threat.Hash;

            // The size is read from disk now, not taken from the threat record. A missing file or
            // any exception while reading leaves 0, which FormatBytes shows as "0 B".
            long fileSize = 0;
            try
            {
                if (!string.IsNullOrEmpty(threat.FilePath) && File.Exists(threat.FilePath))
                    fileSize = new FileInfo(threat.FilePath).Length;
            }
            catch { }
            FileSizeText.Text = FormatBytes(fileSize);

            // DateTime.MinValue marks an unset detection time.
            DetectedAtText.Text = threat.DetectedAt != DateTime.MinValue
                ? threat.DetectedAt.ToString("yyyy-MM-dd HH:mm:ss")
                : "-";
            ScanDurationText.Text = "-";

            var sevColor = GetSeverityColor(threat.Severity);
            SeverityBadge.Background = sevColor;
            SeverityText.Text = threat.Severity.ToString().ToUpperInvariant();

            // Only High and Critical count as malicious. Low, Medium and any other value are shown
            // as SUSPICIOUS, and this flag also picks the finding's icon, text and colour.
            bool malicious = threat.Severity == ThreatSeverity.High || threat.Severity == ThreatSeverity.Critical;
            VerdictText.Text = malicious ? "MALICIOUS" : "SUSPICIOUS";
            VerdictText.Foreground = sevColor;
            VerdictSubtitle.Text = BuildVerdictSubtitle(threat.Severity, threat.Type);

            PrimaryReasonText.Text = string.IsNullOrEmpty(threat.Description)
                ? "Heuristic analysis flagged this file based on the evidence captured during this scan."
                : threat.Description;

            _findings.Clear();

            // Present the local heuristic engine as the sole reporter.
            double rawScore = Math.Max(0, Math.Min(1, threat.HeuristicScore));
            // The score is clamped to 0..1 before scaling. For example, 0.734 gives 73.4, shown as
            // "73%", and 1.5 is treated as 1, giving "100%".
            double consensusPercent = rawScore * 100;
            ConsensusProgressBar.Value = consensusPercent;
            ConsensusScoreText.Text = $"{consensusPercent:F0}%";
            EnginesAgreeingText.Text = "Heuristic analysis only";
            // Both bar widths map the clamped score onto 120 units. A score of 0.734 gives 88.08
            // as the number and "88" as the string.
            _findings.Add(new EngineFindingDisplay
            {
                EngineName = "Heuristic Analyzer",
                VerdictIcon = malicious ? "\uE783" : "\uE7BA",
                VerdictText = malicious ? "Malicious" : "Suspicious",
                Confidence = rawScore,
                Reasoning = string.IsNullOrEmpty(threat.Description) ? "Heuristic indicators matched known suspicious patterns." : threat.Description,
                VerdictColor = malicious
                    ? GetThemeSolidBrush("DxDanger", Color.FromRgb(207, 34, 46))
                    : GetThemeSolidBrush("DxWarning", Color.FromRgb(154, 103, 0)),
                ConfidenceBarWidth = (rawScore * 120).ToString("F0"),
                ConfidenceBarWidthValue = rawScore * 120
            });

            EngineFindingsList.ItemsSource = null;
            EngineFindingsList.ItemsSource = _findings;
        }

        /// <summary>
        /// Reuses the same window for a quarantine record; the threat actions are hidden
        /// and only Close remains.
        /// </summary>
        public void SetQuarantineData(QuarantineEntry entry)
        {
            // A null entry leaves the window unchanged.
            if (entry == null) return;

            Decision = UserDecision.None;
            Title = "Quarantine Details";
            // 560 here against 640 in threat mode, since the evidence and findings cards are
            // collapsed further down.
            Height = 560;
            WindowTitleText.Text = "Quarantine Details";
            HeroSubtitleText.Text = entry.RestoreState == QuarantineRestoreState.None
                ? "Review this isolated file's durable record before choosing restore or delete."
                : "Review and safely resolve this interrupted durable restore transaction.";
            AutomationProperties.SetName(this, "Quarantine details");
            AutomationProperties.SetName(TitleCloseButton, "Close quarantine details");

            string originalPath = entry.OriginalPath ?? string.Empty;
            string fileName = string.Empty;
            // Any exception from Path.GetFileName leaves the name empty, and the next check
            // replaces it.
            try { fileName = Path.GetFileName(originalPath); } catch { }
            // A name starting with "(" is replaced, just like an empty one. For example, an
            // original path of "(none)" shows the threat name instead, or "Quarantined file" when
            // that is blank too.
            if (string.IsNullOrWhiteSpace(fileName) || fileName.StartsWith("(", StringComparison.Ordinal))
                fileName = string.IsNullOrWhiteSpace(entry.ThreatName) ? "Quarantined file" : entry.ThreatName;

            FileNameText.Text = fileName;
            FilePathText.Text = string.IsNullOrWhiteSpace(originalPath) ? "-" : originalPath;
            FileHashText.Text = string.IsNullOrWhiteSpace(entry.FileHash) ? "-" : entry.FileHash;
            // A negative size means unknown. Zero still prints "0 B".
            FileSizeText.Text = entry.FileSize < 0 ? "Unknown" : FormatBytes(entry.FileSize);
            DetectedLabelText.Text = "Quarantined";
            DetectedAtText.Text = entry.QuarantinedAt == DateTime.MinValue
                ? "-" : entry.QuarantinedAt.ToString("yyyy-MM-dd HH:mm:ss");
            ScanDurationLabelText.Text = entry.RestoreState == QuarantineRestoreState.None
                ? "Restore policy" : "Recovery policy";
            ScanDurationText.Text = "Verify first; never overwrite";

            var sevColor = GetSeverityColor(entry.Severity);
            SeverityBadge.Background = sevColor;
            SeverityText.Text = entry.Severity.ToString().ToUpperInvariant();
            VerdictSectionTitleText.Text = "Vault status";
            VerdictText.Foreground = sevColor;
            // Used only in the isolated-state text below.
            string threatName = string.IsNullOrWhiteSpace(entry.ThreatName) ? "This file" : entry.ThreatName;
            // Any state other than None or PlaintextPublished falls to the last branch,
            // which reports a pending restore.
            if (entry.RestoreState == QuarantineRestoreState.None)
            {
                VerdictText.Text = "ISOLATED";
                VerdictSubtitle.Text = "Encrypted payload retained in the local quarantine vault";
                PrimaryReasonText.Text = threatName + " is isolated from its original location. Quarivio authenticates and validates the encrypted payload during restore, and it will not overwrite a file that already exists at the original path.";
            }
            else if (entry.RestoreState == QuarantineRestoreState.PlaintextPublished)
            {
                VerdictText.Text = "RESTORED - CLEANUP PENDING";
                VerdictSubtitle.Text = "The exact restored file was published; durable vault bookkeeping still requires resolution";
                PrimaryReasonText.Text = "Quarivio retained the transaction record because cleanup did not finish. Resolve verifies the persisted Windows file-object identity and SHA-256 before deleting the encrypted recovery copy.";
            }
            else
            {
                VerdictText.Text = "RESTORE TRANSACTION PENDING";
                VerdictSubtitle.Text = "A durable restore intent exists; the encrypted recovery copy is retained";
                PrimaryReasonText.Text = "Quarivio will only finish this restore if the target is the exact file object prepared by the transaction. A same-path replacement is treated as a conflict and never causes vault deletion.";
            }

            // With the cards and action buttons hidden, only the close buttons can dismiss the
            // window, so Decision stays None in this mode.
            _findings.Clear();
            EngineFindingsList.ItemsSource = null;
            EvidenceConfidenceCard.Visibility = Visibility.Collapsed;
            CapturedFindingsCard.Visibility = Visibility.Collapsed;
            QuarantineButton.Visibility = Visibility.Collapsed;
            IgnoreButton.Visibility = Visibility.Collapsed;
            WhitelistButton.Visibility = Visibility.Collapsed;
            DetailsCloseButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Puts back the title, height, labels, automation names, cards and buttons that
        /// SetQuarantineData changes, so a window that showed a quarantine record returns to the
        /// threat layout.
        /// </summary>
        private void ConfigureThreatReviewMode()
        {
            Decision = UserDecision.None;
            Title = "Threat Details";
            Height = 640;
            WindowTitleText.Text = "Threat Details";
            HeroSubtitleText.Text = "Review the captured detection evidence before choosing an action.";
            AutomationProperties.SetName(this, "Threat details");
            AutomationProperties.SetName(TitleCloseButton, "Close threat details");
            DetectedLabelText.Text = "Detected";
            ScanDurationLabelText.Text = "Scan Duration";
            VerdictSectionTitleText.Text = "Detection verdict";
            EvidenceConfidenceCard.Visibility = Visibility.Visible;
            CapturedFindingsCard.Visibility = Visibility.Visible;
            QuarantineButton.Visibility = Visibility.Visible;
            IgnoreButton.Visibility = Visibility.Visible;
            WhitelistButton.Visibility = Visibility.Visible;
            DetailsCloseButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resolves a detection severity to the active design system's semantic status brushes.
        /// </summary>
        private SolidColorBrush GetSeverityColor(ThreatSeverity severity)
        {
            // Critical and High share the danger brush. Values outside the four named cases get
            // the dim text brush.
            switch (severity)
            {
                case ThreatSeverity.Critical:
                    return GetThemeSolidBrush("DxDanger", Color.FromRgb(207, 34, 46));
                case ThreatSeverity.High:
                    return GetThemeSolidBrush("DxDanger", Color.FromRgb(207, 34, 46));
                case ThreatSeverity.Medium:
                    return GetThemeSolidBrush("DxWarning", Color.FromRgb(154, 103, 0));
                case ThreatSeverity.Low:
                    return GetThemeSolidBrush("DxSuccess", Color.FromRgb(26, 127, 55));
                default:
                    return GetThemeSolidBrush("DxTextDim", Color.FromRgb(107, 114, 128));
            }
        }

        private SolidColorBrush GetThemeSolidBrush(string resourceKey, Color fallback)
        {
            // A missing key, or a resource that is not a SolidColorBrush, falls back to a new
            // brush of the given colour.
            return TryFindResource(resourceKey) as SolidColorBrush ?? new SolidColorBrush(fallback);
        }

        /// <summary>
        /// Severity values outside the named cases print as "Low" here, while the badge prints the
        /// value's own name. The type name is lowercased into "&lt;sev&gt; severity &lt;type&gt;
        /// detected".
        /// </summary>
        private string BuildVerdictSubtitle(ThreatSeverity severity, ThreatType type)
        {
            string sev;
            switch (severity)
            {
                case ThreatSeverity.Critical: sev = "Critical"; break;
                case ThreatSeverity.High: sev = "High"; break;
                case ThreatSeverity.Medium: sev = "Medium"; break;
                default: sev = "Low"; break;
            }
            return $"{sev} severity {type.ToString().ToLowerInvariant()} detected";
        }

        private string FormatBytes(long bytes)
        {
            // Zero and negative counts both give "0 B".
            if (bytes <= 0) return "0 B";
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until the value is below 1024 or the unit reaches TB. For example,
            // 1,572,864 bytes becomes 1536 KB, then 1.5 MB, printed as "1.5 MB". Small counts keep
            // one decimal, so 5 bytes prints "5.0 B".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:F1} {sizes[order]}";
        }

        /// <summary>
        /// Picks the unit by threshold. For example, 850 ms prints "850 ms", 12.345 s prints "12.35
        /// s", 90 s prints "1.5 min" and 150 minutes prints "2.5 h".
        /// </summary>
        private string FormatDuration(TimeSpan ts)
        {
            if (ts.TotalMilliseconds < 1000)
                return $"{(int)ts.TotalMilliseconds} ms";
            if (ts.TotalSeconds < 60)
                return $"{ts.TotalSeconds:F2} s";
            if (ts.TotalMinutes < 60)
                return $"{ts.TotalMinutes:F1} min";
            return $"{ts.TotalHours:F1} h";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Window.DragMove throws unless the left button is down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult leaves Decision at None.
            Close();
        }

        private void QuarantineButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = UserDecision.Quarantine;
            DialogResult = true;
            Close();
        }

        private void IgnoreButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = UserDecision.Ignore;
            DialogResult = true;
            Close();
        }

        private void WhitelistButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = UserDecision.Whitelist;
            DialogResult = true;
            Close();
        }

        private void EngineCard_Click(object sender, RoutedEventArgs e)
        {
            // The card button's Tag must hold its EngineFindingDisplay. Clicks from any other
            // source are ignored.
            var item = (sender as Button)?.Tag as EngineFindingDisplay;
            if (item == null)
                return;

            // Toggle the card's expanded reasoning.
            item.IsExpanded = !item.IsExpanded;
        }
    }

    /// <summary>
    /// Display model for one engine finding, with an inline expand/collapse toggle.
    /// </summary>
    public class EngineFindingDisplay : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// These auto-properties raise no PropertyChanged, so they must be set before the item is
        /// bound. Only IsExpanded updates the view after binding.
        /// </summary>
        public string EngineName { get; set; }
        public string VerdictIcon { get; set; }
        public string VerdictText { get; set; }
        public double Confidence { get; set; }
        public string Reasoning { get; set; }
        public SolidColorBrush VerdictColor { get; set; }
        /// <summary>
        /// The same width as ConfidenceBarWidthValue, formatted with no decimals.
        /// </summary>
        public string ConfidenceBarWidth { get; set; }
        public double ConfidenceBarWidthValue { get; set; }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Returning on an equal value keeps a change event from firing when nothing
                // changed.
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed. The IsExpanded setter
        /// passes its name explicitly anyway.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
