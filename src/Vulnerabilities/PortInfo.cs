// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Core.Vulnerability
{
public sealed class PortInfo { }
}
