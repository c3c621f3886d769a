/*
 * Enumerations for behavioral monitoring (scan verdicts, file operations, injection and registry
 * change kinds), plus a disposable keyboard timing hook that can be started and stopped.
 */
using System;

namespace Quarivio.Core.Behavioral;

public enum AmsiVerdict
{
    Clean = 0,
    NotDetected = 1,
    BlockedByAdmin = 16384,
    Detected = 32768,
    /// <summary>
    /// The three negative members sit below every other value, so they can't collide with the
    /// non-negative ones.
    /// </summary>
    Unreachable = -1,
    Skipped = -2,
    Rejected = -3,
}

public enum FileOpType
{
    Create,
    Read,
    Write,
    Delete,
    Rename,
    SetAttributes,
}

internal interface IKeyboardTimingHook : IDisposable
{
    bool IsRunning { get; }

    string LastError { get; }

    void Start();

    void Stop();
}

public enum InjectionType
{
    ClassicInjection,
    ProcessHollowing,
    ApcInjection,
    AtomBombing,
    DllInjection,
    ReflectiveDllInjection,
    Unknown,
}

public enum RegistryChangeType
{
    Created,
    Modified,
    Deleted,
    Renamed,
}
