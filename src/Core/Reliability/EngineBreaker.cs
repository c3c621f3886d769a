// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Core.Reliability;

internal static class EngineBreaker
{
    internal static void Run(string engineId, Action work) => throw new NotImplementedException();
    internal static T Run<T>(string engineId, Func<T> work, T fallback) => throw new NotImplementedException();
}
