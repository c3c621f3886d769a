using System;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Raised by <see cref="InstallDirectoryGuard"/> when a protected install file is found
    /// altered; Restored tells whether it was put back.
    /// </summary>
    public sealed class FileTamperEvent : EventArgs
    {
        public string Path { get; set; }
        public string ExpectedHash { get; set; }
        public string ObservedHash { get; set; }
        public DateTime At { get; set; }
        public bool Restored { get; set; }
        public string Reason { get; set; }
    }
}
