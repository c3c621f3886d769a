/*
 * Defines two registry data shapes: RegistryEvent records one operation on a key, with process,
 * old and new values and whether it was blocked; RegistryProtectionRule names a key path, the
 * operations it covers and a block-all flag. Both constructors fill strings with empty text and
 * timestamps with the current UTC time.
 */
using System;

namespace Quarivio.Core.KernelProtection
{
    public class RegistryEvent
    {
        public RegistryEvent()
        {
            Timestamp = DateTime.UtcNow;
            KeyPath = string.Empty;
            ValueName = string.Empty;
            ProcessName = string.Empty;
        }

        public DateTime Timestamp { get; set; }
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public RegistryOperation Operation { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        /// <summary>
        /// Both values stay null after construction and are typed object, so readers must handle
        /// null and any value type.
        /// </summary>
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public bool Blocked { get; set; }
    }

    public class RegistryProtectionRule
    {
        public RegistryProtectionRule()
        {
            KeyPath = string.Empty;
            // Operations starts as a shared empty array rather than null, so a new rule lists no
            // operations.
            Operations = Array.Empty<RegistryOperation>();
            CreatedAt = DateTime.UtcNow;
        }

        public string KeyPath { get; set; }
        public RegistryOperation[] Operations { get; set; }
        public bool BlockAll { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
