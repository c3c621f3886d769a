// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Core
{
    internal sealed class ProtectedDecisionStateStore
    {
        internal static ProtectedDecisionStateStore CreateProduction(string fileName, string formatTag, int maximumPlaintextBytes, int maximumStoreBytes, Action<string> checkpoint = null) => throw new NotImplementedException();
        internal static ProtectedDecisionStateStore CreateTest(string scopePath, string fileName, string formatTag, int maximumPlaintextBytes, int maximumStoreBytes, Action<string> checkpoint = null) => throw new NotImplementedException();
        internal string StatePath => throw new NotImplementedException();
        internal ProtectedStateReadResult Read() => throw new NotImplementedException();
        internal void Write(byte[] plaintext) => throw new NotImplementedException();
        internal static void Clear(byte[] secret) => throw new NotImplementedException();
    }

    internal sealed class ProtectedStateReadResult
    {
        internal ProtectedStateReadStatus Status { get; set; }
        internal byte[] Plaintext { get; set; }
        internal string Error { get; set; }
    }
}
