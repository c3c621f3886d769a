/*
 * Describes one byte signature and tests it against a buffer, either at its fixed Offset with
 * Match or at every start position in a range with MatchAnywhere. In both, a Mask byte of zero
 * turns that pattern position into a wildcard.
 */
using System;

namespace Quarivio.Core.Analysis
{
    public class PackerSignature
    {
        public string Name { get; set; }
        public byte[] Pattern { get; set; }
        public int Offset { get; set; }
        public string Description { get; set; }
        public PackerType Type { get; set; }
        public bool IsWildcard { get; set; }
        public byte[] Mask { get; set; }

        public bool Match(byte[] data)
        {
            if (data == null || Pattern == null) return false;
            // The whole pattern must fit inside data starting at Offset; otherwise there is no
            // match rather than a partial comparison.
            if (Offset + Pattern.Length > data.Length) return false;

            // Pattern positions past the end of a shorter Mask are always compared.
            for (int i = 0; i < Pattern.Length; i++)
            {
                if (Mask != null && i < Mask.Length && Mask[i] == 0) continue; // Ignore masked positions
                if (data[Offset + i] != Pattern[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Ignores Offset and tries each start from searchStart. The last start is min(searchEnd,
        /// data.Length) minus the pattern length, so with 100 bytes, searchEnd 200 and a 4-byte
        /// pattern, starts run up to 96 and every window lies wholly inside both limits.
        /// </summary>
        public bool MatchAnywhere(byte[] data, int searchStart, int searchEnd)
        {
            if (data == null || Pattern == null) return false;
            int end = Math.Min(searchEnd, data.Length) - Pattern.Length;

            for (int i = searchStart; i <= end; i++)
            {
                bool found = true;
                for (int j = 0; j < Pattern.Length; j++)
                {
                    if (Mask != null && j < Mask.Length && Mask[j] == 0) continue;
                    if (data[i + j] != Pattern[j]) { found = false; break; }
                }
                if (found) return true;
            }
            return false;
        }
    }
}
