// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;
using System.Collections.Generic;

namespace Quarivio.Core.Reliability;

internal static class BoundedProcessRunner
{
    internal const int DefaultMaximumOutputBytes = 262144;
    internal static BoundedProcessResult Run(TrustedWindowsTool tool, IReadOnlyList<string> arguments, TimeSpan timeout, int maximumOutputBytes = DefaultMaximumOutputBytes, string? standardInput = null) => throw new NotImplementedException();
}

internal sealed class BoundedProcessResult
{
    internal bool Succeeded { get; init; }
    internal bool OutputTruncated { get; init; }
    internal string StandardOutput { get; init; } = string.Empty;
}
