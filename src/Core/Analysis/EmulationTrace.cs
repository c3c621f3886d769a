/*
 * Holds what one emulation run recorded: API calls, operations sorted by kind, evasion findings, a
 * score and the elapsed time. The constructor makes every list empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.Analysis
{
    public class EmulationTrace
    {
        public List<string> ApiCalls { get; set; }
        public List<string> FileOps { get; set; }
        public List<string> RegistryOps { get; set; }
        public List<string> NetworkOps { get; set; }
        public List<string> ProcessOps { get; set; }
        public List<string> MemoryOps { get; set; }
        public int InstructionsExecuted { get; set; }
        public double SuspicionScore { get; set; }
        public bool DetectedEvasion { get; set; }
        public List<string> EvasionTechniques { get; set; }
        public TimeSpan ExecutionTime { get; set; }

        public EmulationTrace()
        {
            ApiCalls = new List<string>();
            FileOps = new List<string>();
            RegistryOps = new List<string>();
            NetworkOps = new List<string>();
            ProcessOps = new List<string>();
            MemoryOps = new List<string>();
            EvasionTechniques = new List<string>();
        }

        /// <summary>
        /// Adds up only the five operation lists; ApiCalls and EvasionTechniques are not counted.
        /// </summary>
        public int TotalOperations => FileOps.Count + RegistryOps.Count + NetworkOps.Count + ProcessOps.Count + MemoryOps.Count;
    }
}
