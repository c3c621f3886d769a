/*
 * Plain data types for a control flow graph. Blocks refer to each other by start address through
 * their Successors and Predecessors lists. The graph holds the list of blocks plus metric fields
 * that are only stored here, not computed.
 */
using System.Collections.Generic;

namespace Quarivio.Core.Analysis
{
    public class ControlFlowBlock
    {
        public uint StartAddress { get; set; }
        public uint EndAddress { get; set; }
        public List<uint> Successors { get; set; }
        public List<uint> Predecessors { get; set; }
        public byte[] Instructions { get; set; }
        public bool IsEntry { get; set; }
        public bool IsExit { get; set; }
        /// <summary>
        /// The degrees are the list counts, and 0 when a list has been set to null.
        /// </summary>
        public int InDegree => Predecessors == null ? 0 : Predecessors.Count;
        public int OutDegree => Successors == null ? 0 : Successors.Count;
        /// <summary>
        /// Byte span from StartAddress to EndAddress, taken as an unsigned difference and then cast
        /// to int.
        /// </summary>
        public int Size => (int)(EndAddress - StartAddress);
        public int InstructionCount { get; set; }
        public bool IsReachable { get; set; }

        /// <summary>
        /// A new block has empty link lists and no instruction bytes, and counts as reachable until
        /// it is marked otherwise.
        /// </summary>
        public ControlFlowBlock()
        {
            Successors = new List<uint>();
            Predecessors = new List<uint>();
            Instructions = new byte[0];
            IsReachable = true;
        }
    }

    public class ControlFlowGraph
    {
        public List<ControlFlowBlock> Blocks { get; set; }
        public int CyclomaticComplexity { get; set; }
        public int LoopCount { get; set; }
        public double Density { get; set; }
        public int EdgeCount { get; set; }
        public int UnreachableBlockCount { get; set; }
        public int MaxNestingDepth { get; set; }
        public double AverageDegree { get; set; }

        public ControlFlowGraph()
        {
            Blocks = new List<ControlFlowBlock>();
        }
    }
}
