/*
 * Settings for one data-loss-prevention rule: the patterns and channels it covers, the minimum
 * sensitivity it applies to and the action it takes. Both constructors create the rule enabled,
 * with empty pattern and channel lists and a fresh identifier.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.Privacy
{
    public class DlpRule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DataSensitivity MinSensitivity { get; set; }
        public List<string> Patterns { get; set; }
        public List<LeakChannel> Channels { get; set; }
        public DlpAction Action { get; set; }
        public bool IsEnabled { get; set; }

        public DlpRule()
        {
            // The identifier is the first 12 of the 32 hex digits that a new GUID gives in "N"
            // format.
            Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            Name = string.Empty;
            Description = string.Empty;
            Patterns = new List<string>();
            Channels = new List<LeakChannel>();
            IsEnabled = true;
            // The parameterless form defaults to Alert and leaves MinSensitivity at the enum's
            // default value.
            Action = DlpAction.Alert;
        }

        public DlpRule(string name, DlpAction action, DataSensitivity minSensitivity)
        {
            Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            Name = name;
            Description = string.Empty;
            Patterns = new List<string>();
            Channels = new List<LeakChannel>();
            Action = action;
            MinSensitivity = minSensitivity;
            IsEnabled = true;
        }
    }
}
