/*
 * Groups browser artifact kinds, severity levels and timeline categories for forensic records.
 */
namespace Quarivio.Core.Forensics;

public enum BrowserArtifactType
{
    History,
    Download,
    Cookie,
    CachedFile,
    FormData,
    Bookmark,
    Password,
}

public enum EventSeverity
{
    Info,
    Low,
    Medium,
    High,
    Critical,
}

public enum TimelineCategory
{
    FileSystem,
    Registry,
    Process,
    Network,
    User,
    System,
    Application,
}
