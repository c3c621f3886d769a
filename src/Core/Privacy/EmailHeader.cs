using System;
using System.Collections.Generic;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// The top-level headers of a parsed message. The common ones get their own property; every
    /// header (last value wins) is also in AllHeaders, whose names compare case-insensitively as
    /// header names do in RFC 5322. Received keeps every hop in order.
    /// </summary>
    public sealed class EmailHeader
    {
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string ReturnPath { get; set; } = string.Empty;
        public string MessageId { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public string MimeVersion { get; set; } = string.Empty;
        public List<string> Received { get; set; } = new List<string>();
        public Dictionary<string, string> AllHeaders { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
