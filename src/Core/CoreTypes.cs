/*
 * Shared core enumerations, plus the contracts for provisioning values in the Windows registry.
 * The reader probes for named values, or snapshots them, under a chosen registry view. The
 * mutation factory hands out an exclusive write lease and a mutation object, which protects, sets,
 * deletes and flushes values in a config key and a secrets key side by side. Most enums number
 * their members from zero in declared order, and the explicitly numbered ones are noted where they
 * are declared.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Quarivio.Core;

public enum DxThemeMode : byte
{
    Dark,
    Light,
    System,
}

/// <summary>
/// Shares its first five member names and their order with LoginVerifyResult, so values 0 to 4 mean
/// the same outcome in both. NotEligible (5) and IdentityChanged (6) exist only here, and casting
/// either one to LoginVerifyResult gives a value with no named member.
/// </summary>
internal enum ElevationVerifyResult : byte
{
    Success,
    InvalidCredentials,
    AccountLocked,
    HwidMismatch,
    StoreUnavailable,
    NotEligible,
    IdentityChanged,
}

public enum EngineRuntimeState
{
    Off,
    Starting,
    Healthy,
    Degraded,
    Configured,
    ObserveOnly,
    Faulted,
    Unavailable,
    NotIncluded,
}

public enum FileAnalysisFailureReason
{
    /// <summary>
    /// Numbering starts at 1, so default(FileAnalysisFailureReason), which is 0, matches no member
    /// and can't be taken for a real reason.
    /// </summary>
    InvalidPath = 1,
    OpenFailed = 2,
    NotRegularFile = 3,
    ReparsePoint = 4,
    TooLarge = 5,
    ChangedDuringRead = 6,
    ReadFailed = 7,
    AlternateDataStream = 8,
}

public enum FilelessPattern
{
    PowerShellEncoded,
    PowerShellDownloadString,
    DotNetReflectiveLoad,
    WmiPersistence,
    LolBinAbuse,
    BitsAdminTransfer,
    CertutilDecode,
    MshtaJavascript,
    RegsvrScriptlet,
    RundllSideload,
}

/// <summary>
/// Each config-key operation has a secrets-key counterpart. Value writes take a RegistryValueKind,
/// so the caller chooses the stored registry type, such as DWord or String.
/// </summary>
internal interface IProvisioningRegistryMutation : IDisposable
{
    void ProtectConfigKey();
    void ProtectSecretsKey();
    void SetConfigValue(string name, object value, RegistryValueKind kind);
    void SetSecretValue(string name, object value, RegistryValueKind kind);
    void DeleteConfigValue(string name);
    void DeleteSecretValue(string name);
    void DeleteLegacyRootSecretValues();
    void RemoveShadowProvisioningValues();
    void FlushConfigKey();
    void FlushSecretsKey();
}

internal interface IProvisioningRegistryMutationFactory
{
    IDisposable AcquireExclusiveWriteLease();
    IProvisioningRegistryMutation Open();
}

internal interface IProvisioningRegistryReader
{
    bool Is64BitOperatingSystem { get; }

    /// <summary>
    /// Returns a three-way result rather than a bool, so a failed read (Error) is kept apart from
    /// values that are simply absent (Missing).
    /// </summary>
    ProvisioningProbeResult ProbeAnyValue(RegistryView view, string subKeyPath, IEnumerable<string> valueNames);

    /// <summary>
    /// Follows the Try pattern: the bool reports success and the snapshot comes back through the
    /// out parameter. The view argument chooses between the registry's 32-bit and 64-bit views.
    /// </summary>
    bool TryReadKey(RegistryView view, string subKeyPath, IEnumerable<string> valueNames, out ProvisioningKeySnapshot snapshot);
}

public enum LicenseStatus
{
    Unknown,
    Contacting,
    Verified,
    OfflineGrace,
    Expired,
    Rejected,
    ServerUnreachable,
}

public enum LicenseTierLevel
{
    /// <summary>
    /// Personal tiers sit at 10 to 12 and business tiers at 20 to 22, so integer division by 10
    /// gives 1 for a personal tier and 2 for a business tier. Unknown is 0, which is the default
    /// value.
    /// </summary>
    Unknown = 0,
    PersonalBasic = 10,
    PersonalPlus = 11,
    PersonalPro = 12,
    BusinessBasic = 20,
    BusinessAdvanced = 21,
    BusinessEnterprise = 22,
}

internal enum LicenseUpgradeJournalReadStatus
{
    Absent,
    Valid,
    Invalid,
}

public enum LinkRisk
{
    Safe,
    Suspicious,
    Malicious,
}

public enum LoginVerifyResult : byte
{
    Success,
    InvalidCredentials,
    AccountLocked,
    HwidMismatch,
    StoreUnavailable,
}

public enum MitigationStep
{
    Suspend,
    Snapshot,
    HashCompute,
    ProcessTerminate,
    Quarantine,
    ExecutionBlock,
    LedgerLog,
    NotifyUser,
    Complete,
    PendingReview,
}

internal enum OfficialAuthorityLicensePreflightResult
{
    Accepted,
    Rejected,
    Unavailable,
}

internal enum OfficialConsumerProvisioningStatus
{
    Provisioned,
    AlreadyProvisioned,
    Rejected,
    Failed,
}

internal enum OfficialMigrationActivationStatus
{
    Finalized,
    Rejected,
    Unavailable,
    RecoveryRequired,
    StateRejected,
    Deferred,
}

internal enum OfficialMigrationPendingAbortStatus
{
    AbortedOrAbsent,
    Denied,
    Unavailable,
    StateRejected,
}

public enum OverallProtectionState
{
    Off,
    Starting,
    Protected,
    Reduced,
    ActionRequired,
    Paused,
}

internal enum PackageLayoutDisposition
{
    Unpackaged,
    VerifiedPackage,
    InvalidPackageEvidence,
}

public enum PendingReviewDecision
{
    Allow,
    Quarantine,
    Delete,
    ResumeProcess,
    TerminateProcess,
    DismissStaleProcess,
}

public enum PendingReviewKind
{
    FileVerdict,
    SuspendedProcess,
}

internal enum ProtectedSettingsReadStatus : byte
{
    Missing,
    Valid,
    CorruptOrUntrusted,
}

internal enum ProtectedStateReadStatus
{
    Absent,
    Loaded,
    Untrusted,
    Invalid,
    Unavailable,
}

public enum ProtectionCapabilityKind
{
    Preventive,
    Visibility,
}

internal enum ProvisioningProbeResult
{
    Missing,
    Present,
    Error,
}

/// <summary>
/// Each permission is its own bit, so a grant is the bitwise OR of members. For example, View |
/// Control | Chat = 1 + 2 + 16 = 19, and a permission is held when (grant &amp; flag) == flag.
/// </summary>
[Flags]
public enum RemotePermissions
{
    None = 0,
    View = 1,
    Control = 2,
    Clipboard = 4,
    FileTransfer = 8,
    Chat = 16,
    SystemInfo = 32,
    MonitorPick = 64,
    Annotate = 128,
    Record = 256,
    Shell = 512,
    ProcessControl = 1024,
}

/// <summary>
/// Alert is 1 both here and in Quarivio.Core.Analysis.ResponseAction, but Quarantine is 2 here and
/// 3 there. Converting between the two through an int therefore turns this Quarantine into
/// Block_Pending_Review.
/// </summary>
public enum ResponseAction
{
    Log,
    Alert,
    Quarantine,
    Terminate,
    Block,
}

internal enum RetiredLocalAuthorityMigrationStateKind
{
    ExactSource,
    ExactSourceGenerationWritten,
    ExactSourceGenerationsWritten,
    PreparedSource,
    PendingSourceInvalidated,
    PendingLegacyAuthorityRemoved,
    PendingOfficialAuthorityPublished,
    PendingProductionConfigured,
    PendingSecretGenerationWritten,
    PendingConfigGenerationWritten,
    Complete,
}

internal enum RetiredLocalAuthorityMigrationStatus
{
    Migrated,
    AlreadyMigrated,
    StateRejected,
    AuthorityRejected,
    AuthorityUnavailable,
    CommitFailed,
}

internal enum SeatDeletionStatus
{
    Denied,
    Deleted,
    AlreadyDeleted,
    NoLocalSeat,
    Unavailable,
    InvalidLocalBinding,
}

public enum SignatureDatabaseState
{
    Initializing,
    Healthy,
    Degraded,
    Failed,
}

public enum SignatureHashReputation
{
    Unknown,
    KnownMalware,
}

internal enum SignatureValidationFailure
{
    None,
    MalformedHash,
    PlaceholderHash,
    InvalidSchema,
}

internal enum SuspendedProcessRecordState
{
    Suspended,
    ResumePending,
    TerminatePending,
    ActionFailed,
    StaleIdentity,
    Resumed,
    Terminated,
    Dismissed,
}

public enum ThreatCriticality
{
    Standard,
    Elevated,
    Critical,
    UltraCritical,
}

public enum UpdateCheckResult
{
    NotChecked,
    Checking,
    Current,
    UpdateAvailable,
    FullInstallerRequired,
    Unavailable,
}

public enum UserRole : byte
{
    EndUser,
    Staff,
    Manager,
    Owner,
}
