/*
 * Lists the kinds of destination an alert can be sent to.
 */
namespace Quarivio.Core.Alerts;

public enum AlertDestinationKind
{
    Slack,
    Teams,
    Generic,
}
