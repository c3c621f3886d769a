/*
 * Plain data holders for browser activity: one records an event seen in a browser process, the
 * other describes a single web request with its cookies. Their constructors set every text field
 * to an empty string or a default and stamp the creation time in UTC, so a new instance starts
 * with no null text.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.Privacy
{
    public class BrowserEvent
    {
        public string Browser { get; set; }
        public string EventType { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public DateTime Timestamp { get; set; }
        public int ProcessId { get; set; }
        public bool WasBlocked { get; set; }

        public BrowserEvent()
        {
            Browser = string.Empty;
            EventType = string.Empty;
            Url = string.Empty;
            Title = string.Empty;
            // Defaults to construction time in UTC; a caller recording an earlier event has to
            // overwrite it.
            Timestamp = DateTime.UtcNow;
        }
    }

    public class WebRequestInfo
    {
        public string Url { get; set; }
        public string Method { get; set; }
        public string Domain { get; set; }
        public int StatusCode { get; set; }
        public long ContentLength { get; set; }
        public string ContentType { get; set; }
        public bool IsSecure { get; set; }
        public List<string> Cookies { get; set; }
        public string UserAgent { get; set; }
        public DateTime Timestamp { get; set; }

        public WebRequestInfo()
        {
            Url = string.Empty;
            // Unlike the other text fields, Method starts as "GET" rather than empty.
            Method = "GET";
            Domain = string.Empty;
            ContentType = string.Empty;
            // Starts as an empty list so callers can add cookies without a null check.
            Cookies = new List<string>();
            UserAgent = string.Empty;
            Timestamp = DateTime.UtcNow;
        }
    }
}
