using System;
using Quarivio.Core;
using Quarivio.Identity;

namespace Quarivio;

/// <summary>
/// App's rules that decide whether a session may run, which the licence heartbeat, the licence
/// client and the dashboard share through App, and the exit codes of the command-line modes. They
/// sit apart from App so they load without WPF.
/// </summary>
internal static class AppRules
{
    /// <summary>
    /// The exact canonical display form of a username; a name that normalization would change is
    /// refused, not repaired.
    /// </summary>
    internal static bool IsSaneCanonicalUsername(string? canonicalUsername)
    {
        return canonicalUsername is not null && UsernameIdentity.IsCanonicalDisplayName(canonicalUsername);
    }

    /// <summary>
    /// The settings name exactly this canonical account as the server-bound one (ordinal, case
    /// included). The name is never derived from the Windows account.
    /// </summary>
    internal static bool HasExactServerBoundIdentity(QuarivioSettings settings, string? canonicalUsername)
    {
        return settings is not null &&
               IsSaneCanonicalUsername(canonicalUsername) &&
               string.Equals(settings.LastServerBoundUsername, canonicalUsername, StringComparison.Ordinal);
    }

    /// <summary>
    /// A verified session for this exact server-bound account: a completed activation with its
    /// device token, a well-formed authority binding and a validation time that is not in the
    /// future.
    /// </summary>
    internal static bool IsVerifiedRunningSessionEligible(QuarivioSettings settings, string? username, DateTime utcNow)
    {
        return HasExactServerBoundIdentity(settings, username) &&
               LicenseClient.HasLocalActivatedSeat(settings) &&
               QuarivioSettings.IsLicenseTokenAuthorityProvenanceShapeValid(settings) &&
               settings.LicenseLastValidatedAt != DateTime.MinValue &&
               ToUtc(settings.LicenseLastValidatedAt) <= utcNow;
    }

    /// <summary>
    /// The same offline window the licence client grants: the exact server-bound account of a
    /// completed activation, a token bound to the active authority generation for offline use,
    /// and a last validation within the offline lifetime and not in the future.
    /// </summary>
    internal static bool IsOfflineGraceEligible(QuarivioSettings settings, string? username, DateTime utcNow)
    {
        if (!HasExactServerBoundIdentity(settings, username) ||
            !LicenseClient.HasLocalActivatedSeat(settings) ||
            settings.LicenseLastValidatedAt == DateTime.MinValue ||
            !LicenseConfig.TryGetActiveLicenseAuthorityBinding(out _, out _, out string activeGeneration) ||
            !LicenseClient.HasExactOfflineGraceAuthorityBinding(settings, activeGeneration))
        {
            return false;
        }
        DateTime lastValidated = ToUtc(settings.LicenseLastValidatedAt);
        return lastValidated <= utcNow && utcNow - lastValidated <= LicenseClient.OfflineGraceLifetime;
    }

    /// <summary>
    /// An account that is no shared credential and is bound to boundHwid, which must also be this
    /// machine's hardware identity (compared ignoring case).
    /// </summary>
    internal static bool IsLocallyBoundAuthenticatedUser(UserAccount account, string boundHwid)
    {
        if (account is null || account.SharedCredential ||
            string.IsNullOrEmpty(account.BoundHwid) || string.IsNullOrEmpty(boundHwid) ||
            !string.Equals(account.BoundHwid, boundHwid, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            string? local = new AdminAuthenticator().GetLocalHardwareIdentity()?.HardwareId;
            return !string.IsNullOrEmpty(local) &&
                   string.Equals(local, boundHwid, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// What a licence result means for an installation that has completed setup. Only Verified
    /// and a still-valid OfflineGrace admit; a refusal by the authority abandons the stale setup
    /// for re-enrollment; anything else (unreachable, expired, no result) keeps the state as it is
    /// and does not start.
    /// </summary>
    internal static CompletedStartupAdmissionAction ClassifyCompletedStartupOutcome(LicenseResult result, bool graceStillValid)
    {
        switch (result?.Status)
        {
            case LicenseStatus.Verified:
                return CompletedStartupAdmissionAction.AdmitVerified;
            case LicenseStatus.OfflineGrace:
                return graceStillValid
                    ? CompletedStartupAdmissionAction.AdmitOfflineGrace
                    : CompletedStartupAdmissionAction.BlockPreserve;
            case LicenseStatus.Rejected:
                return CompletedStartupAdmissionAction.ResetAndReenroll;
            default:
                return CompletedStartupAdmissionAction.BlockPreserve;
        }
    }

    internal static OfficialConsumerProvisioningExitCode MapOfficialConsumerProvisioningExitCode(OfficialConsumerProvisioningStatus status)
    {
        switch (status)
        {
            case OfficialConsumerProvisioningStatus.Provisioned:
            case OfficialConsumerProvisioningStatus.AlreadyProvisioned:
                return OfficialConsumerProvisioningExitCode.Success;
            case OfficialConsumerProvisioningStatus.Rejected:
                return OfficialConsumerProvisioningExitCode.StateRejected;
            default:
                return OfficialConsumerProvisioningExitCode.CommitFailed;
        }
    }

    internal static RetiredLocalAuthorityMigrationExitCode MapRetiredLocalAuthorityMigrationExitCode(RetiredLocalAuthorityMigrationStatus status)
    {
        switch (status)
        {
            case RetiredLocalAuthorityMigrationStatus.Migrated:
            case RetiredLocalAuthorityMigrationStatus.AlreadyMigrated:
                return RetiredLocalAuthorityMigrationExitCode.Success;
            case RetiredLocalAuthorityMigrationStatus.StateRejected:
                return RetiredLocalAuthorityMigrationExitCode.StateRejected;
            case RetiredLocalAuthorityMigrationStatus.AuthorityRejected:
                return RetiredLocalAuthorityMigrationExitCode.AuthorityRejected;
            case RetiredLocalAuthorityMigrationStatus.AuthorityUnavailable:
                return RetiredLocalAuthorityMigrationExitCode.AuthorityUnavailable;
            default:
                return RetiredLocalAuthorityMigrationExitCode.CommitFailed;
        }
    }

    /// <summary>Every outcome is non-zero; an unknown state counts as untrusted.</summary>
    internal static OwnerProvisioningPreflightExitCode MapOwnerProvisioningPreflightExitCode(CredentialVaultProbeState state)
    {
        switch (state)
        {
            case CredentialVaultProbeState.Empty:
                return OwnerProvisioningPreflightExitCode.ValidUnconfigured;
            case CredentialVaultProbeState.HasAccounts:
                return OwnerProvisioningPreflightExitCode.ActiveOrCompleted;
            case CredentialVaultProbeState.RecoveryRequired:
                return OwnerProvisioningPreflightExitCode.PendingOrInconsistent;
            case CredentialVaultProbeState.LegacySecureReenrollmentRequired:
                return OwnerProvisioningPreflightExitCode.LegacySecureReenrollmentRequired;
            default:
                return OwnerProvisioningPreflightExitCode.CorruptOrUntrusted;
        }
    }

    private static DateTime ToUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
    }
}
