/*
 * Carries a path and a byte count, plus four internal numeric fields, and displays itself as the
 * file name followed by the byte count.
 */
namespace Quarivio.Core.Optimization
{
    internal sealed class TempCleanupCandidate
    {
        internal uint Volume;
        internal uint High;
        internal uint Low;
        internal long Written;

        public string Path { get; internal set; }

        public long Bytes { get; internal set; }

        public override string ToString()
        {
            return System.IO.Path.GetFileName(Path) + " · " + Bytes.ToString("N0") + " bytes";
        }
    }
}
