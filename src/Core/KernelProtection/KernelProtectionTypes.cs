/*
 * Enumerations for kernel-level operations, filtering, event sources, startup channels, tamper
 * kinds and mitigation coverage.
 */
using System;

namespace Quarivio.Core.KernelProtection;

/// <summary>
/// The first six members match FileOpType in name and order, so values 0 to 5 line up, while
/// SetSecurity (6) has no FileOpType counterpart.
/// </summary>
public enum FileSystemOperation
{
    Create,
    Read,
    Write,
    Delete,
    Rename,
    SetAttributes,
    SetSecurity,
}

public enum FilterAction
{
    Allow,
    Block,
    Log,
    Quarantine,
    Alert,
}

public enum KernelEventSource
{
    Etw,
    Wmi,
    FileFilter,
    RegistryCallback,
    ProcessCallback,
    NetworkFilter,
    BootScan,
    DriverLoad,
}

[Flags]
public enum ProcessShieldMitigationCoverage
{
    None = 0,
    DataExecutionPrevention = 1,
    AddressSpaceRandomization = 2,
    RemoteImageLoadBlocking = 4,
    PermanentStrictHandleChecks = 8,
    /// <summary>
    /// All is 15 = 1 | 2 | 4 | 8, the union of every other member, so coverage is complete when
    /// (value &amp; All) == All.
    /// </summary>
    All = 15,
}

public enum RegistryOperation
{
    CreateKey,
    DeleteKey,
    SetValue,
    DeleteValue,
    RenameKey,
    OpenKey,
    SaveKey,
    RestoreKey,
}

public enum StartupChannel
{
    HkcuRun,
    HklmRun,
    ScheduledTaskLogon,
    ScheduledTaskBoot,
    StartupFolder,
    WindowsService,
}

public enum TamperKind
{
    ProcessTerminate,
    ProcessSuspend,
    HandleOpen,
    AclRewrite,
    MitigationPolicyStripped,
    DebuggerAttach,
    DllInjection,
}
