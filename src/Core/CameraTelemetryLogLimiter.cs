// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Core
{
    internal sealed class CameraTelemetryLogLimiter
    {
        internal bool TryReserve(DateTime nowUtc, out int suppressed) => throw new NotImplementedException();
    }
}
