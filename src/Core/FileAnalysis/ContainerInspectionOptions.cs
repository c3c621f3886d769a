/*
 * Holds adjustable depth, entry-count, input-size, output-size and time limits whose defaults sit
 * below fixed hard ceilings. Normalize returns a new instance with each limit forced into range
 * and leaves the original unchanged, so limits should be read from its result.
 */
using System;

namespace Quarivio.Core.FileAnalysis;

internal sealed class ContainerInspectionOptions
{
    /// <summary>
    /// Ceilings that Normalize clamps to, so a larger configured value has no effect once
    /// normalized.
    /// </summary>
    internal const int HardMaximumDepth = 5;
    internal const int HardMaximumEntries = 4096;
    internal const long HardMaximumInputBytes = 67_108_864L;
    internal const long HardMaximumEntryOutputBytes = 33_554_432L;
    internal const long HardMaximumCumulativeOutputBytes = 134_217_728L;
    internal static readonly TimeSpan HardMaximumDeadline = TimeSpan.FromSeconds(30);

    internal int MaximumDepth { get; set; } = 3;
    internal int MaximumEntries { get; set; } = 1024;
    internal long MaximumInputBytes { get; set; } = 16_777_216L;
    internal long MaximumEntryOutputBytes { get; set; } = 16_777_216L;
    internal long MaximumCumulativeOutputBytes { get; set; } = 67_108_864L;
    internal TimeSpan Deadline { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Depth may normalize to 0, while entry and byte limits never drop below 1. A zero or negative
    /// deadline becomes 1 ms, and one above 30 s becomes 30 s.
    /// </summary>
    internal ContainerInspectionOptions Normalize()
    {
        return new ContainerInspectionOptions
        {
            MaximumDepth = Clamp(MaximumDepth, 0, HardMaximumDepth),
            MaximumEntries = Clamp(MaximumEntries, 1, HardMaximumEntries),
            MaximumInputBytes = Clamp(MaximumInputBytes, 1L, HardMaximumInputBytes),
            MaximumEntryOutputBytes = Clamp(MaximumEntryOutputBytes, 1L, HardMaximumEntryOutputBytes),
            MaximumCumulativeOutputBytes = Clamp(MaximumCumulativeOutputBytes, 1L, HardMaximumCumulativeOutputBytes),
            Deadline = Deadline <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Deadline > HardMaximumDeadline ? HardMaximumDeadline : Deadline
        };
    }

    /// <summary>
    /// Worked example: Clamp(5000, 1, 4096) gives Min 4096, then Max 4096; Clamp(-3, 0, 5) gives 0.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum)
        => Math.Max(minimum, Math.Min(maximum, value));

    private static long Clamp(long value, long minimum, long maximum)
        => Math.Max(minimum, Math.Min(maximum, value));
}
