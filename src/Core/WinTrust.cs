// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Core
{
    internal static class WinTrust
    {
        internal static bool IsEmbeddedSignatureTrusted(string path) => throw new NotImplementedException();
    }
}
