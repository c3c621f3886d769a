/*
 * Declares the MemoryScanner class, which has no members.
 */
namespace Quarivio.Core
{
    public class MemoryScanner
    {
    }
}
