/*
 * Lists the verdicts a supply-chain check on a file can return.
 */
namespace Quarivio.Core.FileAnalysis;

public enum SupplyChainVerdict
{
    Trusted,
    UnsignedAcceptable,
    UnsignedSuspicious,
    SignedRevoked,
    SignedExpired,
    SignedUntrusted,
    SignedKnownBadPublisher,
    Indeterminate,
}
