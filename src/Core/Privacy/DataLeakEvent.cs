/*
 * Record of one suspected data leak: which process moved what data, through which channel, to
 * where, at what sensitivity and whether it was stopped. Both constructors leave no text field
 * null. GetSeverityLabel turns the sensitivity into an upper-case label, which ToString puts first
 * in a one-line summary.
 */
using System;

namespace Quarivio.Core.Privacy
{
    public class DataLeakEvent
    {
        public string ProcessName { get; set; }
        public string DataType { get; set; }
        public string Destination { get; set; }
        public int ProcessId { get; set; }
        public DateTime Timestamp { get; set; }
        public long DataSize { get; set; }
        public LeakChannel Channel { get; set; }
        public DataSensitivity Sensitivity { get; set; }
        public bool WasBlocked { get; set; }
        public string Description { get; set; }

        public DataLeakEvent()
        {
            Timestamp = DateTime.UtcNow;
            ProcessName = string.Empty;
            DataType = string.Empty;
            Destination = string.Empty;
            Description = string.Empty;
        }

        /// <summary>
        /// Destination and Description still start empty here and must be set after construction.
        /// </summary>
        public DataLeakEvent(string processName, string dataType, LeakChannel channel, DataSensitivity sensitivity)
        {
            ProcessName = processName;
            DataType = dataType;
            Channel = channel;
            Sensitivity = sensitivity;
            Timestamp = DateTime.UtcNow;
            Destination = string.Empty;
            Description = string.Empty;
        }

        public string GetSeverityLabel()
        {
            switch (Sensitivity)
            {
                case DataSensitivity.Critical: return "CRITICAL";
                case DataSensitivity.High: return "HIGH";
                case DataSensitivity.Medium: return "MEDIUM";
                // Any sensitivity other than Critical, High or Medium, including a value outside
                // the named ones, is labelled LOW.
                default: return "LOW";
            }
        }

        public override string ToString()
        {
            // With Sensitivity High, ProcessName "app", DataType "card" and an empty Destination,
            // this gives "[HIGH] app - card via " followed by the channel's enum name, then " to "
            // with a trailing space.
            return string.Format("[{0}] {1} - {2} via {3} to {4}",
                GetSeverityLabel(), ProcessName, DataType, Channel, Destination);
        }
    }
}
