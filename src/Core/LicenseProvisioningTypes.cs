/*
 * Plain data holders for license provisioning: the outcomes of an official migration's activation
 * and pending-abort steps, snapshots of registry keys with their values and access control, a
 * bundle of authority URLs, secrets and owner SIDs, and the state of a retired local authority
 * migration. The types hold values and expose two derived status flags.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace Quarivio.Core;

internal sealed class OfficialMigrationActivationResult
{
    internal OfficialMigrationActivationStatus Status { get; set; }

    internal string? Reason { get; set; }

    /// <summary>
    /// True only for Finalized; every other status counts as not finalized.
    /// </summary>
    internal bool IsFinalized =>
        Status == OfficialMigrationActivationStatus.Finalized;
}

internal sealed class OfficialMigrationPendingAbortResult
{
    internal OfficialMigrationPendingAbortStatus Status { get; set; }

    internal string? Reason { get; set; }

    /// <summary>
    /// True only for AbortedOrAbsent, so a pending migration that was already absent counts as
    /// success just like one that was aborted.
    /// </summary>
    internal bool Succeeded =>
        Status == OfficialMigrationPendingAbortStatus.AbortedOrAbsent;
}

/// <summary>
/// Pairs a registry value's data with its RegistryValueKind.
/// </summary>
internal sealed class ProvisioningRegistryValue
{
    internal RegistryValueKind Kind { get; set; }

    internal object? Value { get; set; }
}

internal sealed class ProvisioningAccessRuleSnapshot
{
    internal string? Sid { get; set; }

    internal RegistryRights Rights { get; set; }

    internal AccessControlType AccessType { get; set; }

    internal bool IsInherited { get; set; }

    internal InheritanceFlags InheritanceFlags { get; set; }

    internal PropagationFlags PropagationFlags { get; set; }
}

/// <summary>
/// Owner SID, whether access rules are protected from inheritance, and the rule list, which starts
/// empty.
/// </summary>
internal sealed class ProvisioningAclSnapshot
{
    internal string? OwnerSid { get; set; }

    internal bool AreAccessRulesProtected { get; set; }

    internal List<ProvisioningAccessRuleSnapshot> AccessRules { get; set; } =
        new();
}

internal sealed class ProvisioningKeySnapshot
{
    /// <summary>
    /// BeforeAcl and AfterAcl have no initializer, so they stay null until assigned, unlike the
    /// collections below.
    /// </summary>
    internal ProvisioningAclSnapshot BeforeAcl { get; set; }

    internal ProvisioningAclSnapshot AfterAcl { get; set; }

    /// <summary>
    /// Ordinal comparison makes names that differ only in case separate keys.
    /// </summary>
    internal Dictionary<string, ProvisioningRegistryValue> Values { get; set; } =
        new(StringComparer.Ordinal);

    internal List<string> ValueNames { get; set; } = new();

    internal List<string> SubKeyNames { get; set; } = new();
}

/// <summary>
/// Every string member is nullable and unset by default; the boolean flags default to false.
/// </summary>
internal sealed class LicenseProvisioningBundle
{
    internal string? LicenseAuthorityUrl { get; set; }

    internal string? FleetServiceUrl { get; set; }

    internal string? LicenseServerUrl { get; set; }

    internal string? FleetSecret { get; set; }

    internal string? LicenseKey { get; set; }

    internal string? DeploymentEnvironment { get; set; }

    internal bool UnattendedActivation { get; set; }

    internal string? Generation { get; set; }

    internal bool UsesLegacyAuthorityAlias { get; set; }

    internal bool HasExplicitFleetServiceUrl { get; set; }

    internal string? RawLicenseAuthorityUrl { get; set; }

    internal string? ConfigOwnerSid { get; set; }

    internal string? SecretsOwnerSid { get; set; }
}

internal sealed class RetiredLocalAuthorityMigrationState
{
    internal RetiredLocalAuthorityMigrationStateKind Kind { get; set; }

    internal string? LicenseKey { get; set; }

    internal string? SourceGeneration { get; set; }

    internal string? TargetGeneration { get; set; }

    internal string? ConfigGeneration { get; set; }

    internal string? SecretGeneration { get; set; }

    internal bool FleetSecretPresent { get; set; }

    internal string? ProtectedSnapshotFingerprint { get; set; }
}
