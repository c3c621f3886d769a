// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;
using Quarivio.Models;

namespace Quarivio.Core.ThreatIntel
{
    internal static class MitreTagger
    {
        internal static void Tag(ThreatInfo threat, string attackId) => throw new NotImplementedException();
    }
}
