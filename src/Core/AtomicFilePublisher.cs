// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;
using System.IO;

namespace Quarivio.Core
{
    internal static class AtomicFilePublisher
    {
        internal static void MoveNew(string candidate, string destination, Action validate) => throw new NotImplementedException();
        internal static void ReplaceExisting(string candidate, string destination, Action validate) => throw new NotImplementedException();
        internal static void ReplaceExistingWithBackup(string candidate, string destination, string backup, Action validate) => throw new NotImplementedException();
        internal static bool IsUnableToRemoveReplaced(IOException error) => throw new NotImplementedException();
    }
}
