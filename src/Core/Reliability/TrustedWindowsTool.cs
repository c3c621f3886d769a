/*
 * Lists Windows system tools, from audit policy and netsh to shutdown, as named kinds.
 */
namespace Quarivio.Core.Reliability;

internal enum TrustedWindowsTool
{
    AuditPolicy,
    BootConfiguration,
    CommandPrompt,
    Net,
    Netsh,
    Ping,
    PowerShell,
    Registry,
    ServiceControl,
    ScheduledTasks,
    SystemInfo,
    Shutdown,
}
