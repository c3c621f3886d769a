// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
namespace Quarivio.Core.Privacy
{
public sealed class CookieTheftGuard : System.IDisposable { public void Dispose() { } }
}
