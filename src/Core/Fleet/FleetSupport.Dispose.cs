// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Core.Fleet
{
public partial class FleetSupport { public void Dispose() { } }
}
