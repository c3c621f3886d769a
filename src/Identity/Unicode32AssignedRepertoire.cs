// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Identity;

internal static class Unicode32AssignedRepertoire
{
    internal static bool Contains(int codePoint) => throw new NotImplementedException();
}
