using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Shell
{
    public class AppRulesTests
    {
        private static CompletedStartupAdmissionAction Classify(LicenseStatus status, bool graceStillValid)
            => App.ClassifyCompletedStartupOutcome(new LicenseResult { Status = status }, graceStillValid);

        [Fact]
        public void StartupOutcomeAdmitsOnlyVerifiedOrValidGrace()
        {
            Assert.Equal(CompletedStartupAdmissionAction.AdmitVerified, Classify(LicenseStatus.Verified, false));
            Assert.Equal(CompletedStartupAdmissionAction.AdmitOfflineGrace, Classify(LicenseStatus.OfflineGrace, true));
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, Classify(LicenseStatus.OfflineGrace, false));
            Assert.Equal(CompletedStartupAdmissionAction.ResetAndReenroll, Classify(LicenseStatus.Rejected, true));
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, Classify(LicenseStatus.Expired, true));
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, Classify(LicenseStatus.ServerUnreachable, true));
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, Classify(LicenseStatus.Unknown, true));
            Assert.Equal(CompletedStartupAdmissionAction.BlockPreserve, App.ClassifyCompletedStartupOutcome(null!, true));
        }

        [Fact]
        public void OnlyTheExactCanonicalFormIsASaneUsername()
        {
            Assert.True(App.IsSaneCanonicalUsername("Am\u00e9lie"));
            // The same name decomposed (not NFC), and with surrounding whitespace.
            Assert.False(App.IsSaneCanonicalUsername("Ame\u0301lie"));
            Assert.False(App.IsSaneCanonicalUsername(" Am\u00e9lie"));
            Assert.False(App.IsSaneCanonicalUsername(null));
        }

        [Fact]
        public void ServerBoundIdentityMustMatchExactly()
        {
            var settings = new QuarivioSettings { LastServerBoundUsername = "alice" };

            Assert.True(App.HasExactServerBoundIdentity(settings, "alice"));
            Assert.False(App.HasExactServerBoundIdentity(settings, "Alice"));
            Assert.False(App.HasExactServerBoundIdentity(new QuarivioSettings(), string.Empty));
            Assert.False(App.HasExactServerBoundIdentity(null!, "alice"));
        }

        [Fact]
        public void ProvisioningModeExitCodes()
        {
            Assert.Equal(OfficialConsumerProvisioningExitCode.Success,
                App.MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus.Provisioned));
            Assert.Equal(OfficialConsumerProvisioningExitCode.Success,
                App.MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus.AlreadyProvisioned));
            Assert.Equal(OfficialConsumerProvisioningExitCode.StateRejected,
                App.MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus.Rejected));
            Assert.Equal(OfficialConsumerProvisioningExitCode.CommitFailed,
                App.MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus.Failed));
        }

        [Fact]
        public void MigrationModeExitCodes()
        {
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.Success,
                App.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.Migrated));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.Success,
                App.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.AlreadyMigrated));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.StateRejected,
                App.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.StateRejected));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.AuthorityRejected,
                App.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.AuthorityRejected));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.AuthorityUnavailable,
                App.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.AuthorityUnavailable));
            Assert.Equal(RetiredLocalAuthorityMigrationExitCode.CommitFailed,
                App.MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus.CommitFailed));
        }

        [Fact]
        public void OwnerPreflightModeExitCodesNeverSignalSuccess()
        {
            Assert.Equal(OwnerProvisioningPreflightExitCode.ValidUnconfigured,
                App.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.Empty));
            Assert.Equal(OwnerProvisioningPreflightExitCode.ActiveOrCompleted,
                App.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.HasAccounts));
            Assert.Equal(OwnerProvisioningPreflightExitCode.PendingOrInconsistent,
                App.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.RecoveryRequired));
            Assert.Equal(OwnerProvisioningPreflightExitCode.CorruptOrUntrusted,
                App.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.CorruptOrUntrusted));
            Assert.Equal(OwnerProvisioningPreflightExitCode.LegacySecureReenrollmentRequired,
                App.MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState.LegacySecureReenrollmentRequired));
        }
    }
}
