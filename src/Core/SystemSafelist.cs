// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Core
{
    internal static class SystemSafelist
    {
        internal static bool IsCriticalSystemImagePath(string path) => throw new NotImplementedException();
        internal static bool IsProtectedPath(string path) => throw new NotImplementedException();
        internal static bool IsKnownDeveloperTool(string path) => throw new NotImplementedException();
        internal static bool ShouldProtectFromQuarantine(string path) => throw new NotImplementedException();
        internal static bool IsSignedByTrustedPublisher(string path, out string publisher) => throw new NotImplementedException();
    }
}
