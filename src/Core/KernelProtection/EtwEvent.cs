/*
 * Models one ETW event as a provider name, numeric event id, UTC timestamp, free-text description
 * and a string-to-string property bag.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Represents a single Event Tracing for Windows (ETW) event captured from a kernel/user provider.
    /// </summary>
    public class EtwEvent
    {
        public EtwEvent()
        {
            Timestamp = DateTime.UtcNow;
            Properties = new Dictionary<string, string>();
            ProviderName = string.Empty;
            Description = string.Empty;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so Timestamp and Properties are already
        /// set; null name or description arguments become empty strings rather than null.
        /// </summary>
        public EtwEvent(string providerName, int eventId, string description)
            : this()
        {
            ProviderName = providerName ?? string.Empty;
            EventId = eventId;
            Description = description ?? string.Empty;
        }

        public string ProviderName { get; set; }
        public int EventId { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Values are plain strings here, unlike the object-valued property bag the correlator
        /// reads from kernel events.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }
        public string Description { get; set; }
    }
}
