/*
 * Stores per-opcode counts and derived statistics for one code sample; nothing here computes them.
 */
using System.Collections.Generic;

namespace Quarivio.Core.Analysis
{
    public class OpcodeProfile
    {
        public Dictionary<byte, int> Frequencies { get; set; }
        public double Entropy { get; set; }
        public int TotalInstructions { get; set; }
        public double[] NormalizedHistogram { get; set; }
        public Dictionary<string, int> CategoryCounts { get; set; }
        public Dictionary<string, double> CategoryRatios { get; set; }
        public int NopCount { get; set; }
        public int UniqueOpcodes { get; set; }

        public OpcodeProfile()
        {
            Frequencies = new Dictionary<byte, int>();
            // Fixed at 256 slots, one for each possible byte value, matching the byte keys of
            // Frequencies.
            NormalizedHistogram = new double[256];
            CategoryCounts = new Dictionary<string, int>();
            CategoryRatios = new Dictionary<string, double>();
        }
    }
}
