using System;

namespace Quarivio.Core.Vulnerability
{
    /// <summary>
    /// An installed Windows update as PatchAssessment reads it (WMI or systeminfo). KbNumber is the
    /// HotFixID as reported; InstalledOn is DateTime.MinValue when no install date is known.
    /// </summary>
    public sealed class PatchInfo
    {
        public string KbNumber { get; }
        public string Title { get; }
        public string Description { get; }
        public DateTime InstalledOn { get; }
        public bool IsSecurityUpdate { get; }

        public PatchInfo(string kbNumber, string title, string description, DateTime installedOn, bool isSecurityUpdate)
        {
            KbNumber = kbNumber;
            Title = title;
            Description = description;
            InstalledOn = installedOn;
            IsSecurityUpdate = isSecurityUpdate;
        }
    }
}
