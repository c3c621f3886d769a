using System.Collections.Generic;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// An installed browser extension read from its manifest, with the permissions it asks for
    /// and the risk verdict BrowserProtection gives it.
    /// </summary>
    public sealed class BrowserExtension
    {
        public string Id { get; set; } = string.Empty;
        public BrowserType Browser { get; set; }
        public string ExtensionPath { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<string> Permissions { get; set; } = new List<string>();
        public bool IsRisky { get; set; }
        public string RiskReason { get; set; } = string.Empty;
    }
}
