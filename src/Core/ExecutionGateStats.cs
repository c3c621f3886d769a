// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Core
{
public sealed class ExecutionGateStats { }
}
