// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Core.Strings
{
    internal static class Strings
    {
        internal static string Get(string key, string fallback) => throw new NotImplementedException();
    }
}
