using System;
using System.Linq;
using System.Text.Json;
using Quarivio.Core.Alerts;
using Quarivio.Models;
using Xunit;

namespace Quarivio.Tests.Alerts
{
    public class WebhookFormattersTests
    {
        /// <summary>
        /// The device name holds quotes and a backslash and the summary a newline, so every
        /// formatter must escape them to stay valid JSON.
        /// </summary>
        private static AlertPayload Payload() => new AlertPayload
        {
            Kind = "Ransomware",
            Severity = ThreatSeverity.Critical,
            DeviceName = "pc \"one\"\\lab",
            TimestampUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            Summary = "line1\nline2",
            Details = "C:\\x",
        };

        [Fact]
        public void EachDestinationKindIsValidJsonCarryingTheAlert()
        {
            using var slack = JsonDocument.Parse(WebhookFormatters.FormatSlack(Payload()));
            // Critical maps to D50000: Slack takes it with a leading '#', Teams without.
            Assert.Equal("#D50000", slack.RootElement.GetProperty("attachments")[0].GetProperty("color").GetString());

            using var teams = JsonDocument.Parse(WebhookFormatters.FormatTeams(Payload()));
            Assert.Equal("D50000", teams.RootElement.GetProperty("themeColor").GetString());
            Assert.Equal("line1\nline2", teams.RootElement.GetProperty("sections")[0].GetProperty("activityTitle").GetString());

            using var generic = JsonDocument.Parse(WebhookFormatters.FormatGeneric(Payload()));
            Assert.Equal("pc \"one\"\\lab", generic.RootElement.GetProperty("device_name").GetString());
            Assert.Equal("", generic.RootElement.GetProperty("suggested_action").GetString());
            // The generic form carries exactly eight top-level fields. A missing suggested action
            // is still written, as an empty string.
            Assert.Equal(8, generic.RootElement.EnumerateObject().Count());
        }

        [Fact]
        public void TabIndentedDetailsStayValidJson()
        {
            var payload = Payload();
            // A tab must be escaped as well, in both the generic and the Teams form.
            payload.Details = "at Main()\n\tat Run()";

            using var generic = JsonDocument.Parse(WebhookFormatters.FormatGeneric(payload));
            Assert.Equal("at Main()\n\tat Run()", generic.RootElement.GetProperty("details").GetString());
            using var teams = JsonDocument.Parse(WebhookFormatters.FormatTeams(payload));
            Assert.Equal("at Main()\n\tat Run()", teams.RootElement.GetProperty("sections")[0].GetProperty("text").GetString());
        }
    }
}
