/*
 * Defines alert severities, log levels from Trace upward, and notification styles.
 */
namespace Quarivio.Core.Logging;

public enum AlertSeverity
{
    Info,
    Warning,
    Critical,
    Emergency,
}

public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Critical,
}

public enum NotificationType
{
    Info,
    Success,
    Warning,
    Danger,
}
