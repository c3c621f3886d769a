using System;
using System.Collections.Generic;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// One event published on the <see cref="KernelEventBus"/> by a kernel-facing source (ETW,
    /// WMI, the file-system filter, registry or process callbacks). The correlator reads
    /// EventType and the values in Properties by keyword.
    /// </summary>
    public class KernelEvent
    {
        public KernelEvent()
        {
            Timestamp = DateTime.UtcNow;
            EventType = string.Empty;
            Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public KernelEventSource Source { get; set; }
        public string EventType { get; set; }
        public DateTime Timestamp { get; set; }
        public Dictionary<string, object> Properties { get; set; }
    }
}
