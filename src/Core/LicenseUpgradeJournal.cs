/*
 * Holds the state of one license upgrade as a single entry, and gives static access to it through
 * a store that is created on first use. Every call passes its arguments to that store and returns
 * its result. Any exception becomes a failure result, and the message of its base exception is
 * reported as the error.
 */
using System;

namespace Quarivio.Core
{
    /// <summary>
    /// Carries the source license, its protected token and authority, the target authority, the
    /// device identity and the candidate license and token.
    /// </summary>
    internal sealed class LicenseUpgradeJournalEntry
    {
        internal string Id { get; set; } = string.Empty;
        internal string SourceLicenseKey { get; set; } = string.Empty;
        internal string SourceProtectedToken { get; set; } = string.Empty;
        internal DateTime SourceTokenIssuedAtUtc { get; set; }
        internal string SourceAuthorityProvenance { get; set; } = string.Empty;
        internal string SourceAuthorityGeneration { get; set; } = string.Empty;
        internal string AuthorityUrl { get; set; } = string.Empty;
        internal string AuthorityEnvironment { get; set; } = string.Empty;
        internal string AuthorityGeneration { get; set; } = string.Empty;
        internal string Username { get; set; } = string.Empty;
        internal string DeviceId { get; set; } = string.Empty;
        internal string ConnectionId { get; set; } = string.Empty;
        internal string HardwareId { get; set; } = string.Empty;
        internal string CandidateLicenseKey { get; set; } = string.Empty;
        internal string ProtectedBootstrapSecret { get; set; } = string.Empty;
        internal string ProtectedCandidateToken { get; set; } = string.Empty;
        internal DateTime CreatedAtUtc { get; set; }
        internal DateTime FinalizedAtUtc { get; set; }
    }

    internal static class LicenseUpgradeJournal
    {
        /// <summary>
        /// Lazy&lt;T&gt; built from a factory uses ExecutionAndPublication mode, so the store is
        /// created once across threads. If CreateProduction throws, that exception is cached and
        /// thrown again on every later call, where it is reported as a failure.
        /// </summary>
        private static readonly Lazy<LicenseUpgradeJournalStore> Production =
            new Lazy<LicenseUpgradeJournalStore>(LicenseUpgradeJournalStore.CreateProduction);

        internal static LicenseUpgradeJournalReadStatus TryRead(out LicenseUpgradeJournalEntry entry, out string error)
        {
            // The out parameters are preset so that they are assigned even when the store call
            // throws before it sets them.
            entry = null;
            error = null;
            try { return Production.Value.TryRead(out entry, out error); }
            catch (Exception exc) { error = exc.GetBaseException().Message; return LicenseUpgradeJournalReadStatus.Invalid; }
        }

        /// <summary>
        /// The caller supplies the entry it expects to be current, or null, together with the
        /// replacement. The store receives both.
        /// </summary>
        internal static bool TryWrite(LicenseUpgradeJournalEntry expectedEntryOrNull, LicenseUpgradeJournalEntry replacement, out string error)
        {
            try { return Production.Value.TryWrite(expectedEntryOrNull, replacement, out error); }
            catch (Exception exc) { error = exc.GetBaseException().Message; return false; }
        }

        internal static bool TryClearIfMatching(LicenseUpgradeJournalEntry expectedEntry, out string error)
        {
            try { return Production.Value.TryClearIfMatching(expectedEntry, out error); }
            catch (Exception exc) { error = exc.GetBaseException().Message; return false; }
        }
    }
}
