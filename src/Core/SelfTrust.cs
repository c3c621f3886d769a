// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Core
{
    internal static class SelfTrust
    {
        internal static bool HasVerifiedOwnIdentity => throw new NotImplementedException();
        internal static string InitializationError => throw new NotImplementedException();
        internal static void EnsureInitialized() => throw new NotImplementedException();
        internal static bool IsSelfPath(string path) => throw new NotImplementedException();
        internal static bool IsSelfHash(string sha256) => throw new NotImplementedException();
        internal static bool IsSelfProcess(int processId) => throw new NotImplementedException();
        internal static bool IsSelfCommandLine(string commandLine) => throw new NotImplementedException();
    }
}
