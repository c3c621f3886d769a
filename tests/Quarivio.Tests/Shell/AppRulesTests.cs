/*
 * Tests the pure decision functions in AppRules. These cover how a finished startup license check
 * is admitted, the canonical username test, exact server-bound identity matching, and how
 * provisioning, migration and owner preflight statuses map to process exit codes. Each test only
 * builds plain objects and compares results, so no files, static state or cleanup are involved.
 */
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Shell
{
    public class AppRulesTests
    {
        /// <summary>
        /// Only Status is set on the LicenseResult, so classification is tested on the status and
        /// the grace flag alone.
        /// </summary>
        private static CompletedStartupAdmissionAction Classify(LicenseStatus status, bool graceStillValid)
            => AppRules.ClassifyCompletedStartupOutcome(new LicenseResult { Status = status }, graceStillValid);

        [Fact]
        public void StartupOutcomeAdmitsOnlyVerifiedOrValidGrace()
        {
            // Verified admits even when grace is false, so the grace flag does not matter for it.
            Assert.Equal(CompletedStartupAdmissionAction.AdmitVerified, Classify(LicenseStatus.Verified, false));
            // For OfflineGrace the grace flag decides the result: true admits, and false blocks
            // while preserving state.
            Assert.Equal(CompletedStartupAdmissionAction.AdmitOfflineGrace, Classify(LicenseStatus.OfflineGrace, true));
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, Classify(LicenseStatus.OfflineGrace, false));
            // Rejected is the only status here that resets and re-enrolls, and it does so even
            // with valid grace.
            Assert.Equal(CompletedStartupAdmissionAction.ResetAndReenroll, Classify(LicenseStatus.Rejected, true));
            // Expired, ServerUnreachable and Unknown all block and preserve state, even when grace
            // is still valid.
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, Classify(LicenseStatus.Expired, true));
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, Classify(LicenseStatus.ServerUnreachable, true));
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, Classify(LicenseStatus.Unknown, true));
            // A null result classifies as BlockPreserve instead of throwing. The null! only
            // silences the nullable warning.
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, AppRules.ClassifyCompletedStartupOutcome(null!, true));
        }

        [Fact]
        public void OnlyTheExactCanonicalFormIsASaneUsername()
        {
            // The name with the precomposed character, which is the NFC form, is accepted.
            Assert.True(AppRules.IsSaneCanonicalUsername("Am\u00e9lie"));
            // The same name decomposed (not NFC), and with surrounding whitespace.
            Assert.False(AppRules.IsSaneCanonicalUsername("Ame\u0301lie"));
            // Leading whitespace fails, so the input is not trimmed before checking.
            Assert.False(AppRules.IsSaneCanonicalUsername(" Am\u00e9lie"));
            // Null returns false rather than throwing.
            Assert.False(AppRules.IsSaneCanonicalUsername(null));
        }

        [Fact]
        public void ServerBoundIdentityMustMatchExactly()
        {
            var settings = new QuarivioSettings { LastServerBoundUsername = "alice" };

            Assert.True(AppRules.HasExactServerBoundIdentity(settings, "alice"));
            // A case-only difference fails, so the comparison is case-sensitive.
            Assert.False(AppRules.HasExactServerBoundIdentity(settings, "Alice"));
            // An empty bound username never matches, even against an empty input.
            Assert.False(AppRules.HasExactServerBoundIdentity(new QuarivioSettings(), string.Empty));
            // Null settings yield false instead of an exception.
            Assert.False(AppRules.HasExactServerBoundIdentity(null!, "alice"));
        }

        [Fact]
        public void ProvisioningModeExitCodes()
        {
            // Provisioned and AlreadyProvisioned both map to Success, so running provisioning
            // again on a provisioned machine still exits successfully.
            Assert.Equal(OfficialConsumerProvisioningExitCode.Success,
                AppRules.MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus.Provisioned));
            Assert.Equal(OfficialConsumerProvisioningExitCode.Success,
                AppRules.MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus.AlreadyProvisioned));
            // Rejected and Failed map to different codes, so a caller can tell a refused state
            // from a failed commit.
            Assert.Equal(OfficialConsumerProvisioningExitCode.StateRejected,
                AppRules.MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus.Rejected));
            Assert.Equal(OfficialConsumerProvisioningExitCode.CommitFailed,
                AppRules.MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus.Failed));
        }

        [Fact]
        public void MigrationModeExitCodes()
        {
            // Migrated and AlreadyMigrated share Success. Every failure status below keeps its own
            // exit code.
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.Success,
                AppRules.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.Migrated));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.Success,
                AppRules.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.AlreadyMigrated));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.StateRejected,
                AppRules.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.StateRejected));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.AuthorityRejected,
                AppRules.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.AuthorityRejected));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.AuthorityUnavailable,
                AppRules.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.AuthorityUnavailable));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.CommitFailed,
                AppRules.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.CommitFailed));
        }

        [Fact]
        public void OwnerPreflightModeExitCodesNeverSignalSuccess()
        {
            // None of the five probe states checked maps to a Success code. Even an empty vault
            // reports ValidUnconfigured, so a caller always has to read the specific code.
            Assert.Equal(OwnerProvisioningPreflightExitCode.ValidUnconfigured,
                AppRules.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.Empty));
            Assert.Equal(OwnerProvisioningPreflightExitCode.ActiveOrCompleted,
                AppRules.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.HasAccounts));
            Assert.Equal(OwnerProvisioningPreflightExitCode.PendingOrInconsistent,
                AppRules.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.RecoveryRequired));
            Assert.Equal(OwnerProvisioningPreflightExitCode.CorruptOrUntrusted,
                AppRules.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.CorruptOrUntrusted));
            Assert.Equal(OwnerProvisioningPreflightExitCode.LegacySecureReenrollmentRequired,
                AppRules.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.LegacySecureReenrollmentRequired));
        }
    }
}
