/*
 * Builds in-memory scan reports and renders them as plain text, HTML or CSV, optionally writing
 * the result to disk. GenerateScanReport turns a ScanResult into a summary section followed by
 * either threat listings or a no-threats note. GenerateSecurityReport fills its sections from the
 * runtime environment and fixed text. Both return a ScanReport whose Sections each carry a Stats
 * map and a list of Lines. The three Export methods walk those sections in order and share
 * FormatDuration and their own escaping helpers, and SaveReport picks one of them by format name
 * and writes the output. ApplyTemplate is separate: it substitutes {{key}} tokens using values
 * captured when the generator was constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Quarivio.Models;

namespace Quarivio.Core.Logging
{
    /// <summary>
    /// Holds no state besides the placeholder map, so one instance can build and export many
    /// reports.
    /// </summary>
    public class ReportGenerator
    {
        /// <summary>
        /// Substituted by ApplyTemplate before any caller-supplied values; filled once in the
        /// constructor and not changed afterwards.
        /// </summary>
        private readonly Dictionary<string, string> _globalPlaceholders;

        public ReportGenerator()
        {
            // Every value here is read at construction time, so generated_date reflects when this
            // generator was created, not when a template is applied; a long-lived instance keeps
            // stamping that first time.
            _globalPlaceholders = new Dictionary<string, string>
            {
                { "product_name", "Quarivio" },
                { "product_version", "1.0.0" },
                { "generated_date", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC") },
                { "machine_name", Environment.MachineName },
                { "user_name", Environment.UserName },
                { "os_version", Environment.OSVersion.ToString() }
            };
        }

        #region Report Generation

        /// <summary>
        /// Builds sections in a fixed order: the summary first, then either "Detected Threats" and
        /// "Threats by Type" when the threat list has entries, or a single "Result" section when it
        /// is null or empty. scanResult itself must not be null.
        /// </summary>
        public ScanReport GenerateScanReport(ScanResult scanResult)
        {
            // The header counts are copied from the result's own totals, not recounted from the
            // threat list.
            var report = new ScanReport
            {
                Title = "Quarivio Scan Report",
                GeneratedAt = DateTime.UtcNow,
                Duration = scanResult.Duration,
                FilesScanned = scanResult.TotalFilesScanned,
                ThreatsFound = scanResult.ThreatsFound
            };

            // Summary section
            var summarySection = new ReportSection("Scan Summary");
            // "N0" uses the current culture's group separator, e.g. 12345 becomes "12,345" under
            // an English culture.
            summarySection.Stats["Files Scanned"] = scanResult.TotalFilesScanned.ToString("N0");
            summarySection.Stats["Threats Found"] = scanResult.ThreatsFound.ToString();
            summarySection.Stats["Scan Duration"] = FormatDuration(scanResult.Duration);
            // Start and end times are printed as stored, with no UTC suffix, unlike GeneratedAt in
            // the exports.
            summarySection.Stats["Start Time"] = scanResult.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
            summarySection.Stats["End Time"] = scanResult.EndTime.ToString("yyyy-MM-dd HH:mm:ss");
            summarySection.Stats["Status"] = scanResult.WasCancelled ? "Cancelled" : "Completed";
            // Example: 1200 files over 60 seconds gives "20 files/sec". A zero duration would make
            // this double division yield infinity or NaN, so "N/A" is printed instead.
            summarySection.Stats["Scan Rate"] = scanResult.Duration.TotalSeconds > 0
                ? $"{scanResult.TotalFilesScanned / scanResult.Duration.TotalSeconds:N0} files/sec"
                : "N/A";
            report.Sections.Add(summarySection);

            // Threats section
            if (scanResult.Threats != null && scanResult.Threats.Count > 0)
            {
                var threatsSection = new ReportSection("Detected Threats");
                foreach (var threat in scanResult.Threats)
                {
                    // The bracketed severity prefix written here is what ExportToHtml searches for
                    // ("[Critical]", "[High]") to pick a badge class for the list item.
                    threatsSection.Lines.Add($"[{threat.Severity}] {threat.ThreatName} - {threat.FilePath} ({threat.Type})");
                }

                // Threats by severity
                var bySeverity = scanResult.Threats.GroupBy(t => t.Severity);
                // Adds one stat per distinct severity, keyed by its string form; e.g. two High and
                // one Low threat give "High" = 2 and "Low" = 1.
                foreach (var group in bySeverity)
                {
                    threatsSection.Stats[$"{group.Key}"] = group.Count().ToString();
                }

                report.Sections.Add(threatsSection);

                // Threat type breakdown
                var typeSection = new ReportSection("Threats by Type");
                // Grouping by type places threats of the same type next to each other in Lines,
                // matching the per-type counts in Stats.
                var byType = scanResult.Threats.GroupBy(t => t.Type);
                foreach (var group in byType)
                {
                    typeSection.Stats[$"{group.Key}"] = group.Count().ToString();
                    foreach (var threat in group)
                    {
                        // The two leading spaces indent these entries beneath the section in the
                        // text export.
                        typeSection.Lines.Add($"  {threat.ThreatName}: {threat.FilePath}");
                    }
                }
                report.Sections.Add(typeSection);
            }
            else
            {
                // Keeps a clean scan from producing only a summary, so every export shows an
                // explicit result.
                var noThreatsSection = new ReportSection("Result");
                noThreatsSection.Lines.Add("No threats were detected during this scan.");
                report.Sections.Add(noThreatsSection);
            }

            return report;
        }

        /// <summary>
        /// Uses no scan data: system details come from Environment at call time, and the protection
        /// status and recommendations are fixed strings. File and threat counts and the duration
        /// are not set here.
        /// </summary>
        public ScanReport GenerateSecurityReport()
        {
            var report = new ScanReport
            {
                Title = "Quarivio Security Assessment Report",
                GeneratedAt = DateTime.UtcNow
            };

            // System info section
            var systemSection = new ReportSection("System Information");
            systemSection.Stats["Machine Name"] = Environment.MachineName;
            systemSection.Stats["OS Version"] = Environment.OSVersion.ToString();
            systemSection.Stats["64-bit OS"] = Environment.Is64BitOperatingSystem.ToString();
            systemSection.Stats["Processor Count"] = Environment.ProcessorCount.ToString();
            systemSection.Stats["CLR Version"] = Environment.Version.ToString();
            systemSection.Stats["User"] = $"{Environment.UserDomainName}\\{Environment.UserName}";
            systemSection.Stats["System Directory"] = Environment.SystemDirectory;
            report.Sections.Add(systemSection);

            // Protection status section
            var protectionSection = new ReportSection("Protection Status");
            protectionSection.Lines.Add("Real-time Protection: Active");
            protectionSection.Lines.Add("Firewall: Active");
            protectionSection.Lines.Add("Signature Database: Up to date");
            protectionSection.Lines.Add("Heuristic Engine: Enabled");
            protectionSection.Stats["Engine Version"] = "1.0.0";
            // Takes the current UTC date at call time.
            protectionSection.Stats["Last Update"] = DateTime.UtcNow.ToString("yyyy-MM-dd");
            report.Sections.Add(protectionSection);

            // Recommendations section
            var recommendationsSection = new ReportSection("Recommendations");
            recommendationsSection.Lines.Add("Enable automatic signature updates");
            recommendationsSection.Lines.Add("Schedule regular full system scans");
            recommendationsSection.Lines.Add("Review firewall rules periodically");
            recommendationsSection.Lines.Add("Keep operating system up to date");
            recommendationsSection.Lines.Add("Enable boot sector protection monitoring");
            report.Sections.Add(recommendationsSection);

            return report;
        }

        #endregion

        #region Export

        /// <summary>
        /// Lays out a 72-column text report: a centred title block, an optional counts block, then
        /// one block per section with aligned stats and indented lines, and a footer.
        /// </summary>
        public string ExportToText(ScanReport report)
        {
            var sb = new StringBuilder();
            var divider = new string('=', 72);
            var subDivider = new string('-', 72);

            sb.AppendLine(divider);
            // CenterText pads only on the left, so lines are not filled out to the full width.
            sb.AppendLine(CenterText(report.Title, 72));
            sb.AppendLine(CenterText($"Generated: {report.GeneratedAt:yyyy-MM-dd HH:mm:ss UTC}", 72));
            sb.AppendLine(divider);
            sb.AppendLine();

            // A report with both counts at zero skips this block entirely, including the duration.
            if (report.FilesScanned > 0 || report.ThreatsFound > 0)
            {
                sb.AppendLine($"  Files Scanned: {report.FilesScanned:N0}");
                sb.AppendLine($"  Threats Found: {report.ThreatsFound}");
                sb.AppendLine($"  Duration:      {FormatDuration(report.Duration)}");
                sb.AppendLine();
            }

            foreach (var section in report.Sections)
            {
                sb.AppendLine(subDivider);
                sb.AppendLine($"  {section.Title.ToUpperInvariant()}");
                sb.AppendLine(subDivider);

                if (section.Stats.Count > 0)
                {
                    // Max throws on an empty sequence, which the Count check above prevents.
                    // Padding each key to the longest one aligns the colons: with "Status" (6) and
                    // "Files Scanned" (13), "Status" gets seven trailing spaces.
                    var maxKeyLength = section.Stats.Keys.Max(k => k.Length);
                    foreach (var stat in section.Stats)
                    {
                        sb.AppendLine($"  {stat.Key.PadRight(maxKeyLength)} : {stat.Value}");
                    }
                    // A blank line follows only a non-empty stats block, and likewise only
                    // non-empty lines below, so empty parts add no extra spacing.
                    sb.AppendLine();
                }

                foreach (var line in section.Lines)
                {
                    sb.AppendLine($"  {line}");
                }

                if (section.Lines.Count > 0)
                {
                    sb.AppendLine();
                }
            }

            sb.AppendLine(divider);
            // The footer year comes from GeneratedAt, not the current clock.
            sb.AppendLine(CenterText($"Quarivio Antivirus - {report.GeneratedAt:yyyy}", 72));
            sb.AppendLine(divider);

            return sb.ToString();
        }

        /// <summary>
        /// Produces one self-contained HTML page with the stylesheet embedded in a style element.
        /// Every report-supplied string passes through HtmlEncode before insertion.
        /// </summary>
        public string ExportToHtml(ScanReport report)
        {
            var sb = new StringBuilder();

            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"en\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"UTF-8\">");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            sb.AppendLine($"<title>{HtmlEncode(report.Title)}</title>");
            sb.AppendLine("<style>");
            sb.AppendLine(HtmlDarkThemeCss);
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"container\">");

            // Header
            sb.AppendLine("<div class=\"header\">");
            sb.AppendLine($"<h1 class=\"title\">{HtmlEncode(report.Title)}</h1>");
            // The machine name is read at export time, so it names the exporting machine, which
            // can differ from the one that was scanned.
            sb.AppendLine($"<div class=\"subtitle\">Generated on {report.GeneratedAt:yyyy-MM-dd HH:mm:ss UTC} | Machine: {HtmlEncode(Environment.MachineName)}</div>");
            sb.AppendLine("</div>");

            // Stats cards
            if (report.FilesScanned > 0 || report.ThreatsFound > 0)
            {
                sb.AppendLine("<div class=\"stats-grid\">");
                AppendStatCard(sb, report.FilesScanned.ToString("N0"), "Files Scanned");
                AppendStatCard(sb, report.ThreatsFound.ToString(), "Threats Found");
                AppendStatCard(sb, FormatDuration(report.Duration), "Duration");
                // Zero threats counts as clean; the two class names match the .clean and .infected
                // rules in the stylesheet.
                var statusText = report.ThreatsFound == 0 ? "Clean" : "Threats Detected";
                var statusClass = report.ThreatsFound == 0 ? "clean" : "infected";
                // Written directly rather than through AppendStatCard because the value div needs
                // the extra status class.
                sb.AppendLine($"<div class=\"stat-card\"><div class=\"stat-value {statusClass}\">{statusText}</div><div class=\"stat-label\">Status</div></div>");
                sb.AppendLine("</div>");
            }

            // Sections
            foreach (var section in report.Sections)
            {
                sb.AppendLine("<div class=\"section\">");
                sb.AppendLine($"<h2>{HtmlEncode(section.Title)}</h2>");

                if (section.Stats.Count > 0)
                {
                    sb.AppendLine("<table>");
                    sb.AppendLine("<tr><th>Metric</th><th>Value</th></tr>");
                    foreach (var stat in section.Stats)
                    {
                        sb.AppendLine($"<tr><td>{HtmlEncode(stat.Key)}</td><td>{HtmlEncode(stat.Value)}</td></tr>");
                    }
                    sb.AppendLine("</table>");
                }

                if (section.Lines.Count > 0)
                {
                    sb.AppendLine("<ul>");
                    foreach (var line in section.Lines)
                    {
                        string cssClass = "";
                        // The check runs on the raw line before encoding, and "[Critical]" is
                        // tested first, so a line containing both tags gets the critical badge.
                        // Lines in any section can match if they contain these substrings.
                        if (line.Contains("[Critical]")) cssClass = " class=\"badge-critical\"";
                        else if (line.Contains("[High]")) cssClass = " class=\"badge-high\"";
                        // cssClass is built only from fixed strings, so it is inserted unencoded
                        // while the line text is encoded.
                        sb.AppendLine($"<li{cssClass}>{HtmlEncode(line)}</li>");
                    }
                    sb.AppendLine("</ul>");
                }

                sb.AppendLine("</div>");
            }

            // Footer
            sb.AppendLine("<div class=\"footer\">");
            // &copy; is already an entity and is written raw; only the year comes from the report.
            sb.AppendLine($"Quarivio Antivirus &copy; {report.GeneratedAt.Year} | Report generated automatically");
            sb.AppendLine("</div>");

            // Closes the container opened right after body; every earlier div is closed within its
            // own block.
            sb.AppendLine("</div>"); // .container
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }

        public string ExportToCsv(ScanReport report)
        {
            var sb = new StringBuilder();

            // Header
            sb.AppendLine("Section,Key,Value");

            // Report metadata
            sb.AppendLine($"{CsvEscape("Report")},{CsvEscape("Title")},{CsvEscape(report.Title)}");
            // This timestamp carries no UTC suffix, although both generators set GeneratedAt from
            // UtcNow.
            sb.AppendLine($"{CsvEscape("Report")},{CsvEscape("Generated")},{CsvEscape(report.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))}");
            sb.AppendLine($"{CsvEscape("Report")},{CsvEscape("Files Scanned")},{report.FilesScanned}");
            sb.AppendLine($"{CsvEscape("Report")},{CsvEscape("Threats Found")},{report.ThreatsFound}");
            sb.AppendLine($"{CsvEscape("Report")},{CsvEscape("Duration")},{CsvEscape(FormatDuration(report.Duration))}");

            // Sections
            foreach (var section in report.Sections)
            {
                // Stats
                foreach (var stat in section.Stats)
                {
                    sb.AppendLine($"{CsvEscape(section.Title)},{CsvEscape(stat.Key)},{CsvEscape(stat.Value)}");
                }

                // Lines (as part of the section)
                for (int i = 0; i < section.Lines.Count; i++)
                {
                    sb.AppendLine($"{CsvEscape(section.Title)},{CsvEscape($"Line {i + 1}")},{CsvEscape(section.Lines[i])}");
                }
            }

            return sb.ToString();
        }

        #endregion

        #region Templates & Placeholders

        /// <summary>
        /// Replaces each {{key}} token with its value using ordinal string replacement, and unknown
        /// tokens stay in the text. A null or empty template gives an empty string, and a null map
        /// applies only the global values.
        /// </summary>
        public string ApplyTemplate(string template, Dictionary<string, string> placeholders)
        {
            if (string.IsNullOrEmpty(template))
                return string.Empty;

            var result = template;

            // Apply global placeholders first
            foreach (var kvp in _globalPlaceholders)
            {
                // Because globals run first, a caller entry with the same key as a global, such as
                // product_name, finds no token left and cannot override it.
                result = result.Replace("{{" + kvp.Key + "}}", kvp.Value);
            }

            // Apply custom placeholders
            if (placeholders != null)
            {
                foreach (var kvp in placeholders)
                {
                    // Replacements run one after another on the accumulated result, so a value
                    // that itself contains a {{key}} token can be expanded by a later entry.
                    result = result.Replace("{{" + kvp.Key + "}}", kvp.Value);
                }
            }

            return result;
        }

        #endregion

        #region Save

        /// <summary>
        /// format is matched case-insensitively: "html" and "csv" select those exporters, and any
        /// other value falls back to text. format must not be null, because ToLowerInvariant is
        /// called on it. Missing parent folders are created, and an existing file is overwritten.
        /// </summary>
        public void SaveReport(ScanReport report, string filePath, string format)
        {
            string content;
            switch (format.ToLowerInvariant())
            {
                case "html":
                    content = ExportToHtml(report);
                    break;
                case "csv":
                    content = ExportToCsv(report);
                    break;
                default:
                    content = ExportToText(report);
                    break;
            }

            // GetDirectoryName returns an empty string for a bare file name, so creation is
            // skipped and the path resolves against the current directory.
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Encoding.UTF8 writes a byte order mark at the start of the file.
            File.WriteAllText(filePath, content, Encoding.UTF8);
        }

        #endregion

        #region Private Helpers

        private void AppendStatCard(StringBuilder sb, string value, string label)
        {
            // Both value and label are encoded, even when callers pass formatted numbers and fixed
            // labels.
            sb.AppendLine($"<div class=\"stat-card\"><div class=\"stat-value\">{HtmlEncode(value)}</div><div class=\"stat-label\">{HtmlEncode(label)}</div></div>");
        }

        private static string HtmlEncode(string text)
        {
            // Null maps to empty, so callers can pass missing titles or values without checking
            // them first.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // The ampersand must be replaced first; otherwise the "&" inside the entities added
            // afterwards would become "&amp;lt;" and similar.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Every path wraps the field in double quotes, and embedded quotes are doubled, e.g. say
        /// "hi" becomes "say ""hi""". A null or empty field becomes a bare pair of quotes.
        /// </summary>
        private static string CsvEscape(string field)
        {
            if (string.IsNullOrEmpty(field)) return "\"\"";
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n") || field.Contains("\r"))
            {
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            }
            return "\"" + field + "\"";
        }

        private static string CenterText(string text, int width)
        {
            // Text as long as the width or longer is returned unpadded, not truncated.
            if (text.Length >= width) return text;
            // Integer division rounds the left margin down; a 21-character title in 72 columns
            // gets 25 spaces.
            var pad = (width - text.Length) / 2;
            return new string(' ', pad) + text;
        }

        /// <summary>
        /// Picks the largest unit that fits: 3725 seconds gives "1h 2m 5s", 90 seconds gives "1m
        /// 30s", and 12.34 seconds gives "12.3s".
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            // The cast truncates TotalHours, which can exceed 23, so a 26-hour scan shows "26h
            // ..." instead of rolling over into days.
            if (duration.TotalHours >= 1)
                return $"{(int)duration.TotalHours}h {duration.Minutes}m {duration.Seconds}s";
            if (duration.TotalMinutes >= 1)
                return $"{(int)duration.TotalMinutes}m {duration.Seconds}s";
            // F1 uses the current culture's decimal separator.
            return $"{duration.TotalSeconds:F1}s";
        }

        // Dark theme CSS for HTML reports
        private const string HtmlDarkThemeCss = @"
body { background-color: #0a0a1a; color: #c8c8d4; font-family: 'Segoe UI', Tahoma, sans-serif; margin: 0; padding: 20px; }
.container { max-width: 960px; margin: 0 auto; }
h1 { color: #7b68ee; border-bottom: 2px solid #7b68ee; padding-bottom: 12px; font-size: 28px; }
h2 { color: #9f8fff; margin-top: 32px; font-size: 20px; }
h3 { color: #b8a9ff; font-size: 16px; }
.header { background: linear-gradient(135deg, #12122a 0%, #1a1a3e 100%); padding: 24px; border-radius: 8px; margin-bottom: 24px; border: 1px solid #2a2a5a; }
.header .title { font-size: 32px; color: #7b68ee; margin: 0; }
.header .subtitle { color: #8888aa; font-size: 14px; margin-top: 8px; }
.section { background-color: #12122a; border: 1px solid #2a2a5a; border-radius: 8px; padding: 20px; margin-bottom: 16px; }
.stats-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(200px, 1fr)); gap: 16px; margin: 16px 0; }
.stat-card { background-color: #1a1a3e; border: 1px solid #2a2a5a; border-radius: 6px; padding: 16px; text-align: center; }
.stat-value { font-size: 36px; font-weight: bold; color: #7b68ee; }
.stat-label { font-size: 12px; color: #8888aa; text-transform: uppercase; letter-spacing: 1px; margin-top: 4px; }
table { width: 100%; border-collapse: collapse; margin: 12px 0; }
th { background-color: #1a1a3e; color: #7b68ee; text-align: left; padding: 10px 14px; font-size: 13px; text-transform: uppercase; letter-spacing: 0.5px; }
td { padding: 10px 14px; border-bottom: 1px solid #1e1e3a; font-size: 14px; }
tr:hover td { background-color: #16162e; }
.badge { display: inline-block; padding: 3px 10px; border-radius: 12px; font-size: 11px; font-weight: bold; }
.badge-critical { background-color: #ff4444; color: white; }
.badge-high { background-color: #ff8800; color: white; }
.badge-medium { background-color: #ffcc00; color: #1a1a1a; }
.badge-low { background-color: #44bb44; color: white; }
.badge-info { background-color: #4488ff; color: white; }
.footer { text-align: center; color: #555577; font-size: 12px; margin-top: 40px; padding-top: 20px; border-top: 1px solid #2a2a5a; }
ul { list-style: none; padding-left: 0; }
ul li { padding: 6px 0; border-bottom: 1px solid #1a1a3a; }
ul li:before { content: '\25B8'; color: #7b68ee; margin-right: 10px; }
.clean { color: #44bb44; }
.infected { color: #ff4444; }
";

        #endregion
    }
}
