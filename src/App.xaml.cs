using System;
using System.Windows;
using Quarivio.Core;

namespace Quarivio;

internal static class NativeMethods
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    internal const int SW_RESTORE = 9;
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

/// <summary>
/// The start of the program. The start sequence is in App.Startup.cs; the session rules the other
/// parts call through App are in AppRules.
/// </summary>
public partial class App : Application
{
    internal static bool IsSaneCanonicalUsername(string? canonicalUsername)
        => AppRules.IsSaneCanonicalUsername(canonicalUsername);

    internal static bool HasExactServerBoundIdentity(QuarivioSettings settings, string? canonicalUsername)
        => AppRules.HasExactServerBoundIdentity(settings, canonicalUsername);

    internal static bool IsVerifiedRunningSessionEligible(QuarivioSettings settings, string? username, DateTime utcNow)
        => AppRules.IsVerifiedRunningSessionEligible(settings, username, utcNow);

    internal static bool IsOfflineGraceEligible(QuarivioSettings settings, string? username, DateTime utcNow)
        => AppRules.IsOfflineGraceEligible(settings, username, utcNow);

    internal static bool IsLocallyBoundAuthenticatedUser(UserAccount account, string boundHwid)
        => AppRules.IsLocallyBoundAuthenticatedUser(account, boundHwid);

    internal static CompletedStartupAdmissionAction ClassifyCompletedStartupOutcome(LicenseResult result, bool graceStillValid)
        => AppRules.ClassifyCompletedStartupOutcome(result, graceStillValid);
}
