/*
 * Turns an AlertPayload into a JSON request body in one of three shapes: a Slack attachment made
 * of blocks, a Teams MessageCard, or a flat snake_case object. Each formatter writes its JSON by
 * hand with a StringBuilder, so every free-text value must pass through Escape, directly or
 * through JsonStr, before it goes between quotes. The Slack and Teams shapes both take their
 * accent color from SeverityColor. AlertDestination holds the settings for one target: its kind,
 * URL, minimum severity and enabled flag.
 */
using System;
using System.Text;
using Quarivio.Models;

namespace Quarivio.Core.Alerts
{
    public class AlertDestination
    {
        /// <summary>
        /// Each new instance gets its own GUID in "N" form, which is 32 hex digits with no hyphens,
        /// unless an Id is assigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public AlertDestinationKind Kind { get; set; } = AlertDestinationKind.Generic;
        public string Url { get; set; } = string.Empty;
        public ThreatSeverity MinSeverity { get; set; } = ThreatSeverity.High;
        public bool Enabled { get; set; } = true;
    }

    public class AlertPayload
    {
        public string? Kind { get; set; }
        public ThreatSeverity Severity { get; set; }
        public string? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string? Summary { get; set; }
        public string? Details { get; set; }
        public string? SuggestedAction { get; set; }
    }

    public static class WebhookFormatters
    {
        /// <summary>
        /// Builds one attachment whose color bar is the severity color. Its blocks are a header, a
        /// summary section and a context row holding device and time. The details and
        /// suggested-action sections are added only when they are non-empty, and each starts with a
        /// comma so the blocks array stays valid JSON.
        /// </summary>
        public static string FormatSlack(AlertPayload p)
        {
            var color = SeverityColor(p.Severity);

            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"attachments\":[{");
            sb.Append("\"color\":\"").Append(color).Append("\",");
            sb.Append("\"blocks\":[");
            sb.Append("{\"type\":\"header\",\"text\":{\"type\":\"plain_text\",\"text\":\"").Append(Escape(p.Severity + " - " + (p.Kind ?? "Alert"))).Append("\"}},");
            sb.Append("{\"type\":\"section\",\"text\":{\"type\":\"mrkdwn\",\"text\":\"").Append(Escape(p.Summary ?? "")).Append("\"}},");
            sb.Append("{\"type\":\"context\",\"elements\":[");
            // The device label uses the name if set, then the id, then "?".
            sb.Append("{\"type\":\"mrkdwn\",\"text\":\"*Device:* ").Append(Escape(p.DeviceName ?? p.DeviceId ?? "?")).Append("\"},");
            // The "u" pattern prints the value with a trailing Z and does no time-zone conversion,
            // so TimestampUtc must already hold UTC.
            sb.Append("{\"type\":\"mrkdwn\",\"text\":\"*Time:* ").Append(p.TimestampUtc.ToString("u")).Append("\"}]}");
            if (!string.IsNullOrEmpty(p.Details))
                sb.Append(",{\"type\":\"section\",\"text\":{\"type\":\"mrkdwn\",\"text\":\"```").Append(EscapeForBlock(p.Details)).Append("```\"}}");
            if (!string.IsNullOrEmpty(p.SuggestedAction))
                sb.Append(",{\"type\":\"section\",\"text\":{\"type\":\"mrkdwn\",\"text\":\"*Suggested:* ").Append(Escape(p.SuggestedAction)).Append("\"}}");
            // Closes, in order, the blocks array, the attachment object, the attachments array and
            // the root object.
            sb.Append("]}]}");
            return sb.ToString();
        }

        /// <summary>
        /// Teams takes themeColor as bare hex, so the leading '#' is trimmed: "#FF5252" becomes
        /// "FF5252". The suggested action is added as an extra fact row. The details go into the
        /// section's "text" field, which is written after the facts array closes.
        /// </summary>
        public static string FormatTeams(AlertPayload p)
        {
            // Teams accepts a simplified MessageCard.
            var color = SeverityColor(p.Severity).TrimStart('#');
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"@type\":\"MessageCard\",");
            sb.Append("\"@context\":\"https://schema.org/extensions\",");
            sb.Append("\"themeColor\":\"").Append(color).Append("\",");
            sb.Append("\"summary\":").Append(JsonStr(p.Severity + " " + (p.Kind ?? "Alert"))).Append(',');
            sb.Append("\"title\":").Append(JsonStr(p.Severity + " - " + (p.Kind ?? "Alert"))).Append(',');
            sb.Append("\"sections\":[{");
            sb.Append("\"activityTitle\":").Append(JsonStr(p.Summary ?? "")).Append(',');
            sb.Append("\"facts\":[");
            sb.Append("{\"name\":\"Device\",\"value\":").Append(JsonStr(p.DeviceName ?? p.DeviceId ?? "?")).Append("},");
            sb.Append("{\"name\":\"Time (UTC)\",\"value\":").Append(JsonStr(p.TimestampUtc.ToString("u"))).Append("}");
            if (!string.IsNullOrEmpty(p.SuggestedAction))
                sb.Append(",{\"name\":\"Suggested\",\"value\":").Append(JsonStr(p.SuggestedAction)).Append("}");
            sb.Append(']');
            if (!string.IsNullOrEmpty(p.Details))
                sb.Append(",\"text\":").Append(JsonStr(p.Details));
            sb.Append("}]}");
            return sb.ToString();
        }

        /// <summary>
        /// Every key is always written, with null fields sent as empty strings, so receivers see
        /// the same key set each time. The "o" pattern gives a round-trip ISO 8601 timestamp that
        /// includes fractional seconds.
        /// </summary>
        public static string FormatGeneric(AlertPayload p)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"kind\":").Append(JsonStr(p.Kind ?? "")).Append(',');
            sb.Append("\"severity\":").Append(JsonStr(p.Severity.ToString())).Append(',');
            sb.Append("\"device_id\":").Append(JsonStr(p.DeviceId ?? "")).Append(',');
            sb.Append("\"device_name\":").Append(JsonStr(p.DeviceName ?? "")).Append(',');
            sb.Append("\"timestamp_utc\":").Append(JsonStr(p.TimestampUtc.ToString("o"))).Append(',');
            sb.Append("\"summary\":").Append(JsonStr(p.Summary ?? "")).Append(',');
            sb.Append("\"details\":").Append(JsonStr(p.Details ?? "")).Append(',');
            sb.Append("\"suggested_action\":").Append(JsonStr(p.SuggestedAction ?? ""));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Any severity value not listed here gets the last, fallback color.
        /// </summary>
        public static string SeverityColor(ThreatSeverity s) => s switch
        {
            ThreatSeverity.Low => "#00E676",
            ThreatSeverity.Medium => "#FFAB40",
            ThreatSeverity.High => "#FF5252",
            ThreatSeverity.Critical => "#D50000",
            _ => "#6B7A99"
        };

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var escaped = s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");
            var sb = new StringBuilder(escaped.Length);
            foreach (var c in escaped)
            {
                if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Does the same as Escape; the Slack details block gets no extra treatment.
        /// </summary>
        private static string EscapeForBlock(string s) => Escape(s);
        /// <summary>
        /// Returns the escaped value in double quotes, so null or empty input gives "".
        /// </summary>
        private static string JsonStr(string s) => "\"" + Escape(s) + "\"";
    }
}
