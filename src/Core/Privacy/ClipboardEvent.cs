/*
 * Data holder for one clipboard access by a process; the constructor empties its text fields,
 * stamps the UTC creation time and leaves both flags false.
 */
using System;

namespace Quarivio.Core.Privacy
{
    public class ClipboardEvent
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public DateTime Timestamp { get; set; }
        public string DataFormat { get; set; }
        public int DataSize { get; set; }
        public bool ContainsSensitive { get; set; }
        public bool WasCleared { get; set; }

        public ClipboardEvent()
        {
            ProcessName = string.Empty;
            DataFormat = string.Empty;
            Timestamp = DateTime.UtcNow;
        }
    }
}
