/*
 * Lists cleanup categories, registry issue types and startup entry locations used for system
 * optimization.
 */
namespace Quarivio.Core.Optimization;

public enum CleanupCategory
{
    TempFiles,
    BrowserCache,
    RecycleBin,
    WindowsTemp,
    Thumbnails,
    LogFiles,
    CrashDumps,
    Prefetch,
    UpdateCache,
}

public enum RegistryIssueType
{
    OrphanedEntry,
    BrokenShortcut,
    InvalidFileAssoc,
    ObsoleteUninstall,
    EmptyKey,
    InvalidPath,
}

public enum StartupType
{
    Registry,
    StartupFolder,
    ScheduledTask,
    Service,
    DriverService,
}
