namespace Quarivio.Core
{
    public class ProcessMonitor
    {
    }
}
