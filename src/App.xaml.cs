using System;

namespace Quarivio;

internal static class NativeMethods
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}

/// <summary>
/// Process exit codes; the numeric values are part of the contract with callers and must stay
/// fixed.
/// </summary>
internal enum OfficialConsumerProvisioningExitCode
{
    Success = 0,
    InvalidInput = 40,
    StateRejected = 41,
    CommitFailed = 42,
    ExecutionRejected = 43,
}

/// <summary>
/// The preflight outcomes use 30 to 35, so none of them overlaps the success code 0.
/// </summary>
internal enum OwnerProvisioningPreflightExitCode
{
    ValidUnconfigured = 30,
    ActiveOrCompleted = 31,
    PendingOrInconsistent = 32,
    CorruptOrUntrusted = 33,
    ExecutionRejected = 34,
    LegacySecureReenrollmentRequired = 35,
}

/// <summary>
/// Codes 50 to 54 do not overlap the other exit-code enums, so the code alone tells which operation
/// failed.
/// </summary>
internal enum RetiredLocalAuthorityMigrationExitCode
{
    Success = 0,
    StateRejected = 50,
    AuthorityRejected = 51,
    AuthorityUnavailable = 52,
    CommitFailed = 53,
    ExecutionRejected = 54,
}

internal enum CompletedStartupAdmissionAction
{
    /// <summary>Do not create, replace, or relaunch before live admission allows startup.</summary>
    BlockPreserve,
    /// <summary>Continue startup with the completed local binding already verified as current.</summary>
    AdmitVerified,
    /// <summary>Continue startup from the last verified state within an offline grace period.</summary>
    AdmitOfflineGrace,
    /// <summary>Abandon stale setup context and admit re-enrollment.</summary>
    ResetAndReenroll,
}
