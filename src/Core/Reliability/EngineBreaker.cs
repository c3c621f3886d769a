using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Quarivio.Core.Reliability;

/// <summary>
/// Per-engine circuit breaker for fail-open add-on work. A failure never reaches the caller.
/// After FailureThreshold failures in a row the engine's breaker opens and its work is skipped
/// (the fallback is returned) for OpenDuration; then one trial call is let through (Probing),
/// which closes the breaker on success or reopens it on failure.
/// </summary>
internal static class EngineBreaker
{
    internal const int FailureThreshold = 5;
    internal static readonly TimeSpan OpenDuration = TimeSpan.FromMinutes(1);

    private sealed class Breaker
    {
        internal readonly object Gate = new object();
        internal BreakerState State = BreakerState.Closed;
        internal int ConsecutiveFailures;
        internal DateTime OpenUntilUtc;
    }

    private static readonly ConcurrentDictionary<string, Breaker> Breakers =
        new ConcurrentDictionary<string, Breaker>(StringComparer.Ordinal);

    internal static void Run(string engineId, Action work)
    {
        if (work == null) return;
        Run<bool>(engineId, () => { work(); return true; }, false);
    }

    internal static T Run<T>(string engineId, Func<T> work, T fallback)
    {
        if (work == null) return fallback;
        Breaker breaker = Breakers.GetOrAdd(engineId ?? string.Empty, _ => new Breaker());
        if (!TryAdmit(breaker)) return fallback;

        try
        {
            T result = work();
            lock (breaker.Gate)
            {
                breaker.ConsecutiveFailures = 0;
                breaker.State = BreakerState.Closed;
            }
            return result;
        }
        catch (Exception)
        {
            lock (breaker.Gate)
            {
                breaker.ConsecutiveFailures++;
                // A failed trial call reopens at once; otherwise the threshold decides.
                if (breaker.State == BreakerState.Probing || breaker.ConsecutiveFailures >= FailureThreshold)
                {
                    breaker.State = BreakerState.Open;
                    breaker.OpenUntilUtc = DateTime.UtcNow + OpenDuration;
                }
            }
            return fallback;
        }
    }

    private static bool TryAdmit(Breaker breaker)
    {
        lock (breaker.Gate)
        {
            switch (breaker.State)
            {
                case BreakerState.Closed:
                    return true;
                case BreakerState.Open:
                    if (DateTime.UtcNow < breaker.OpenUntilUtc) return false;
                    // Exactly one caller becomes the trial; others keep skipping until it ends.
                    breaker.State = BreakerState.Probing;
                    return true;
                default:
                    return false;
            }
        }
    }
}
