/*
 * Defines the data records of the logging layer: log entries with their single-line file format,
 * alerts, report sections, scan reports, user notifications, and the filter that EventLogger.Query
 * applies. Constructors replace null strings with empty ones and create empty collections;
 * FormatForFile and EventFilter.Matches read these members directly.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.Logging
{
    /// <summary>
    /// Represents a single log entry with structured metadata.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Set to UtcNow at construction; EventLogger.Log only overwrites it when it equals
        /// default(DateTime).
        /// </summary>
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
        public string Category { get; set; }
        public Exception Exception { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        /// <summary>
        /// Stays 0 until EventLogger.Log assigns the next counter value.
        /// </summary>
        public long SequenceNumber { get; set; }

        public LogEntry()
        {
            Timestamp = DateTime.UtcNow;
            Properties = new Dictionary<string, string>();
            Category = string.Empty;
            Source = string.Empty;
            Message = string.Empty;
        }

        /// <summary>
        /// Null source or message become empty strings, which EventFilter.Matches relies on when
        /// calling IndexOf.
        /// </summary>
        public LogEntry(LogLevel level, string source, string message)
            : this()
        {
            Level = level;
            Source = source ?? string.Empty;
            Message = message ?? string.Empty;
        }

        public LogEntry(LogLevel level, string source, string message, Exception exception)
            : this(level, source, message)
        {
            Exception = exception;
        }

        /// <summary>
        /// Builds one line: a millisecond timestamp with no time-zone marker, the upper-cased
        /// level, source, message, optional properties and optional exception summary. Example:
        /// Warning, source Scanner, message Slow read, property path=a.txt and an IOException with
        /// message Denied give "[timestamp] [WARNING] [Scanner] Slow read {path=a.txt} | Exception:
        /// IOException: Denied". Keys and values are not escaped.
        /// </summary>
        public string FormatForFile()
        {
            var propsStr = Properties.Count > 0
                ? " {" + string.Join(", ", FormatProperties()) + "}"
                : string.Empty;

            var exStr = Exception != null
                ? $" | Exception: {Exception.GetType().Name}: {Exception.Message}"
                : string.Empty;

            return $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level.ToString().ToUpperInvariant()}] [{Source}] {Message}{propsStr}{exStr}";
        }

        /// <summary>
        /// Yields key=value pairs in the dictionary's enumeration order.
        /// </summary>
        private IEnumerable<string> FormatProperties()
        {
            foreach (var kvp in Properties)
                yield return $"{kvp.Key}={kvp.Value}";
        }
    }

    /// <summary>
    /// Represents an alert generated from threat or system events.
    /// </summary>
    public class AlertEntry
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Source { get; set; }
        public AlertSeverity Severity { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsAcknowledged { get; set; }
        public Dictionary<string, string> Properties { get; set; }

        public AlertEntry()
        {
            // A "N" GUID has 32 hex digits; only the first 12 are kept, upper-cased.
            Id = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            CreatedAt = DateTime.UtcNow;
            Properties = new Dictionary<string, string>();
            Title = string.Empty;
            Description = string.Empty;
            Source = string.Empty;
        }
    }

    /// <summary>
    /// Represents a section of a scan or analysis report.
    /// </summary>
    public class ReportSection
    {
        public string Title { get; set; }
        public List<string> Lines { get; set; }
        public Dictionary<string, string> Stats { get; set; }

        public ReportSection()
        {
            Title = string.Empty;
            Lines = new List<string>();
            Stats = new Dictionary<string, string>();
        }

        public ReportSection(string title) : this()
        {
            Title = title ?? string.Empty;
        }
    }

    /// <summary>
    /// Represents a complete scan report with sections and metadata.
    /// </summary>
    public class ScanReport
    {
        public string Title { get; set; }
        public DateTime GeneratedAt { get; set; }
        public TimeSpan Duration { get; set; }
        public int FilesScanned { get; set; }
        public int ThreatsFound { get; set; }
        public List<ReportSection> Sections { get; set; }

        public ScanReport()
        {
            // GeneratedAt is UTC; Duration and counts stay zero until set.
            Title = "Scan Report";
            GeneratedAt = DateTime.UtcNow;
            Sections = new List<ReportSection>();
        }
    }

    /// <summary>
    /// Represents a notification to display to the user.
    /// </summary>
    public class NotificationInfo
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsRead { get; set; }

        public NotificationInfo()
        {
            CreatedAt = DateTime.UtcNow;
            Title = string.Empty;
            Message = string.Empty;
        }

        /// <summary>
        /// Null title or message become empty strings, which also feed NotificationService's
        /// duplicate key.
        /// </summary>
        public NotificationInfo(string title, string message, NotificationType type)
            : this()
        {
            Title = title ?? string.Empty;
            Message = message ?? string.Empty;
            Type = type;
        }
    }

    /// <summary>
    /// Query filter for searching log entries.
    /// </summary>
    public class EventFilter
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public LogLevel? MinLevel { get; set; }
        public string SourceFilter { get; set; }
        public string CategoryFilter { get; set; }
        public string TextFilter { get; set; }
        public int? MaxResults { get; set; }

        /// <summary>
        /// Every set criterion must hold and unset or empty ones are ignored. Date bounds are
        /// inclusive and compared without regard to DateTime.Kind. Source and text match as
        /// case-insensitive substrings, category only as a whole value: SourceFilter "scan" matches
        /// Source "FileScanner", but CategoryFilter "net" does not match "Network".
        /// </summary>
        public bool Matches(LogEntry entry)
        {
            if (entry == null) return false;

            if (StartDate.HasValue && entry.Timestamp < StartDate.Value)
                return false;

            if (EndDate.HasValue && entry.Timestamp > EndDate.Value)
                return false;

            if (MinLevel.HasValue && entry.Level < MinLevel.Value)
                return false;

            if (!string.IsNullOrEmpty(SourceFilter) &&
                entry.Source.IndexOf(SourceFilter, StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            if (!string.IsNullOrEmpty(CategoryFilter) &&
                !string.Equals(entry.Category, CategoryFilter, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.IsNullOrEmpty(TextFilter) &&
                entry.Message.IndexOf(TextFilter, StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            return true;
        }
    }
}
