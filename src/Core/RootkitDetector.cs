namespace Quarivio.Core
{
    public class RootkitDetector
    {
    }
}
