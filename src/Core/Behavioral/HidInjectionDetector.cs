// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Core.Behavioral
{
public sealed class HidInjectionDetector : System.IDisposable { public void Dispose() { } }
}
