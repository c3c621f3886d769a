/*
 * Lists the three states of a circuit breaker: closed, open and probing.
 */
namespace Quarivio.Core.Reliability;

public enum BreakerState
{
    Closed,
    Open,
    Probing,
}
