using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Analyzes opcode frequency distributions in PE sections to detect code obfuscation,
    /// packing, encryption, and malicious code patterns. Simulates a disassembler
    /// using prefix tables and ModR/M logic for robust IA-32 decoding.
    /// </summary>
    public class OpcodeAnalyzer
    {
        /// <summary>
        /// Maps a first opcode byte to a category name. Bytes missing from this table fall into
        /// "other" in Analyze. Two-byte opcodes are looked up by their second byte, so the same
        /// table serves both maps.
        /// </summary>
        private static readonly Dictionary<byte, string> OpcodeCategories = new Dictionary<byte, string>
        {
            // Arithmetic instructions
            { 0x00, "arithmetic" }, { 0x01, "arithmetic" }, { 0x02, "arithmetic" }, { 0x03, "arithmetic" },
            { 0x04, "arithmetic" }, { 0x05, "arithmetic" },
            { 0x08, "logic" }, { 0x09, "logic" }, { 0x0A, "logic" }, { 0x0B, "logic" },
            { 0x0C, "logic" }, { 0x0D, "logic" },
            { 0x10, "arithmetic" }, { 0x11, "arithmetic" }, { 0x12, "arithmetic" }, { 0x13, "arithmetic" },
            { 0x18, "arithmetic" }, { 0x19, "arithmetic" }, { 0x1A, "arithmetic" }, { 0x1B, "arithmetic" },
            { 0x20, "logic" }, { 0x21, "logic" }, { 0x22, "logic" }, { 0x23, "logic" },
            { 0x24, "logic" }, { 0x25, "logic" },
            { 0x28, "arithmetic" }, { 0x29, "arithmetic" }, { 0x2A, "arithmetic" }, { 0x2B, "arithmetic" },
            { 0x2C, "arithmetic" }, { 0x2D, "arithmetic" },
            { 0x30, "logic" }, { 0x31, "logic" }, { 0x32, "logic" }, { 0x33, "logic" },
            { 0x34, "logic" }, { 0x35, "logic" },
            
            // Compare instructions
            { 0x38, "comparison" }, { 0x39, "comparison" }, { 0x3A, "comparison" }, { 0x3B, "comparison" },
            { 0x3C, "comparison" }, { 0x3D, "comparison" },
            
            // Increment/decrement
            { 0x40, "arithmetic" }, { 0x41, "arithmetic" }, { 0x42, "arithmetic" }, { 0x43, "arithmetic" },
            { 0x44, "arithmetic" }, { 0x45, "arithmetic" }, { 0x46, "arithmetic" }, { 0x47, "arithmetic" },
            { 0x48, "arithmetic" }, { 0x49, "arithmetic" }, { 0x4A, "arithmetic" }, { 0x4B, "arithmetic" },
            { 0x4C, "arithmetic" }, { 0x4D, "arithmetic" }, { 0x4E, "arithmetic" }, { 0x4F, "arithmetic" },
            
            // Push/pop
            { 0x50, "memory" }, { 0x51, "memory" }, { 0x52, "memory" }, { 0x53, "memory" },
            { 0x54, "memory" }, { 0x55, "memory" }, { 0x56, "memory" }, { 0x57, "memory" },
            { 0x58, "memory" }, { 0x59, "memory" }, { 0x5A, "memory" }, { 0x5B, "memory" },
            { 0x5C, "memory" }, { 0x5D, "memory" }, { 0x5E, "memory" }, { 0x5F, "memory" },
            { 0x68, "memory" }, { 0x6A, "memory" },
            
            // Control flow - conditional jumps
            { 0x70, "control_flow" }, { 0x71, "control_flow" }, { 0x72, "control_flow" }, { 0x73, "control_flow" },
            { 0x74, "control_flow" }, { 0x75, "control_flow" }, { 0x76, "control_flow" }, { 0x77, "control_flow" },
            { 0x78, "control_flow" }, { 0x79, "control_flow" }, { 0x7A, "control_flow" }, { 0x7B, "control_flow" },
            { 0x7C, "control_flow" }, { 0x7D, "control_flow" }, { 0x7E, "control_flow" }, { 0x7F, "control_flow" },
            
            // Group 1 arithmetic
            { 0x80, "arithmetic" }, { 0x81, "arithmetic" }, { 0x82, "arithmetic" }, { 0x83, "arithmetic" },
            { 0x84, "comparison" }, { 0x85, "comparison" }, { 0x86, "memory" }, { 0x87, "memory" },
            { 0x88, "memory" }, { 0x89, "memory" }, { 0x8A, "memory" }, { 0x8B, "memory" },
            { 0x8D, "memory" },
            
            // NOP
            { 0x90, "nop" },
            
            // Memory moves
            { 0xA0, "memory" }, { 0xA1, "memory" }, { 0xA2, "memory" }, { 0xA3, "memory" },
            
            // String instructions
            { 0xA4, "string" }, { 0xA5, "string" }, { 0xA6, "string" }, { 0xA7, "string" },
            { 0xA8, "comparison" }, { 0xA9, "comparison" }, { 0xAA, "string" }, { 0xAB, "string" },
            { 0xAC, "string" }, { 0xAD, "string" }, { 0xAE, "string" }, { 0xAF, "string" },
            
            // Immediate moves
            { 0xB0, "memory" }, { 0xB1, "memory" }, { 0xB2, "memory" }, { 0xB3, "memory" },
            { 0xB4, "memory" }, { 0xB5, "memory" }, { 0xB6, "memory" }, { 0xB7, "memory" },
            { 0xB8, "memory" }, { 0xB9, "memory" }, { 0xBA, "memory" }, { 0xBB, "memory" },
            { 0xBC, "memory" }, { 0xBD, "memory" }, { 0xBE, "memory" }, { 0xBF, "memory" },
            
            // Return
            { 0xC2, "control_flow" }, { 0xC3, "control_flow" },
            
            // Memory operations
            { 0xC6, "memory" }, { 0xC7, "memory" },
            
            // Far return
            { 0xCA, "control_flow" }, { 0xCB, "control_flow" },
            
            // Interrupts
            { 0xCC, "system" }, { 0xCD, "system" },
            { 0xCF, "system" },
            
            // Shifts and rotates
            { 0xD0, "arithmetic" }, { 0xD1, "arithmetic" }, { 0xD2, "arithmetic" }, { 0xD3, "arithmetic" },
            
            // Loops
            { 0xE0, "control_flow" }, { 0xE1, "control_flow" }, { 0xE2, "control_flow" }, { 0xE3, "control_flow" },
            
            // Call/jump
            { 0xE8, "control_flow" }, { 0xE9, "control_flow" },
            { 0xEA, "control_flow" }, { 0xEB, "control_flow" },
            
            // Prefixes
            { 0xF0, "prefix" }, { 0xF2, "prefix" }, { 0xF3, "prefix" },
            
            // Privileged
            { 0xF4, "privileged" }, { 0xF5, "system" }, { 0xF6, "arithmetic" }, { 0xF7, "arithmetic" },
            { 0xF8, "system" }, { 0xF9, "system" }, { 0xFA, "privileged" }, { 0xFB, "privileged" },
            { 0xFC, "string" }, { 0xFD, "string" },
            { 0xFE, "arithmetic" }, { 0xFF, "control_flow" }
        };

        // Reference histograms for comparison
        private static readonly double[] MalwareReferenceHistogram = new double[]
        {
            0.018, 0.012, 0.008, 0.015, 0.005, 0.020, 0.004, 0.003,  // 0x00-0x07
            0.025, 0.006, 0.004, 0.012, 0.008, 0.015, 0.003, 0.022,  // 0x08-0x0F
            0.005, 0.008, 0.003, 0.004, 0.010, 0.006, 0.003, 0.004,  // 0x10-0x17
            0.012, 0.008, 0.003, 0.005, 0.015, 0.010, 0.005, 0.020,  // 0x18-0x1F
            0.008, 0.015, 0.004, 0.020, 0.003, 0.010, 0.002, 0.005,  // 0x20-0x27
            0.003, 0.008, 0.002, 0.005, 0.002, 0.003, 0.002, 0.003,  // 0x28-0x2F
            0.010, 0.008, 0.012, 0.006, 0.003, 0.010, 0.005, 0.008,  // 0x30-0x37
            0.010, 0.006, 0.008, 0.005, 0.003, 0.008, 0.005, 0.003,  // 0x38-0x3F
            0.002, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x40-0x47
            0.015, 0.008, 0.010, 0.012, 0.010, 0.015, 0.008, 0.010,  // 0x48-0x4F
            0.005, 0.003, 0.003, 0.015, 0.010, 0.008, 0.005, 0.003,  // 0x50-0x57
            0.010, 0.020, 0.005, 0.010, 0.003, 0.005, 0.002, 0.002,  // 0x58-0x5F
            0.035, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x60-0x67
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x68-0x6F
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x70-0x77
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x78-0x7F
            0.008, 0.010, 0.002, 0.015, 0.005, 0.008, 0.003, 0.002,  // 0x80-0x87
            0.018, 0.025, 0.005, 0.020, 0.001, 0.010, 0.001, 0.001,  // 0x88-0x8F
            0.002, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x90-0x97
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x98-0x9F
            0.005, 0.008, 0.003, 0.005, 0.002, 0.002, 0.002, 0.002,  // 0xA0-0xA7
            0.003, 0.005, 0.003, 0.005, 0.003, 0.005, 0.003, 0.005,  // 0xA8-0xAF
            0.010, 0.005, 0.005, 0.005, 0.005, 0.005, 0.005, 0.005,  // 0xB0-0xB7
            0.008, 0.005, 0.005, 0.005, 0.005, 0.005, 0.005, 0.005,  // 0xB8-0xBF
            0.002, 0.001, 0.005, 0.010, 0.001, 0.001, 0.005, 0.008,  // 0xC0-0xC7
            0.001, 0.001, 0.008, 0.005, 0.003, 0.002, 0.001, 0.001,  // 0xC8-0xCF
            0.005, 0.003, 0.005, 0.005, 0.001, 0.001, 0.001, 0.001,  // 0xD0-0xD7
            0.025, 0.020, 0.005, 0.015, 0.001, 0.001, 0.001, 0.001,  // 0xD8-0xDF
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0xE0-0xE7
            0.003, 0.002, 0.008, 0.005, 0.002, 0.005, 0.005, 0.003,  // 0xE8-0xEF
            0.003, 0.002, 0.002, 0.002, 0.002, 0.002, 0.005, 0.010,  // 0xF0-0xF7
            0.003, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001   // 0xF8-0xFF
        };

        /// <summary>
        /// Like the malware table, this has exactly 256 entries indexed by opcode byte.
        /// CosineSimilarity returns 0.0 when the lengths differ, so it must stay the same length as
        /// OpcodeProfile.NormalizedHistogram.
        /// </summary>
        private static readonly double[] BenignReferenceHistogram = new double[]
        {
            0.005, 0.008, 0.003, 0.005, 0.002, 0.008, 0.002, 0.001,  // 0x00-0x07
            0.010, 0.003, 0.002, 0.005, 0.003, 0.008, 0.002, 0.005,  // 0x08-0x0F
            0.002, 0.003, 0.001, 0.002, 0.005, 0.003, 0.001, 0.002,  // 0x10-0x17
            0.005, 0.003, 0.001, 0.002, 0.008, 0.005, 0.002, 0.008,  // 0x18-0x1F
            0.003, 0.010, 0.002, 0.012, 0.001, 0.005, 0.001, 0.002,  // 0x20-0x27
            0.001, 0.003, 0.001, 0.002, 0.001, 0.002, 0.001, 0.001,  // 0x28-0x2F
            0.015, 0.012, 0.018, 0.010, 0.005, 0.015, 0.008, 0.012,  // 0x30-0x37
            0.015, 0.010, 0.012, 0.008, 0.005, 0.012, 0.008, 0.005,  // 0x38-0x3F
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x40-0x47
            0.008, 0.005, 0.005, 0.008, 0.005, 0.008, 0.005, 0.005,  // 0x48-0x4F
            0.002, 0.001, 0.001, 0.010, 0.005, 0.005, 0.002, 0.001,  // 0x50-0x57
            0.025, 0.035, 0.010, 0.025, 0.001, 0.008, 0.001, 0.001,  // 0x58-0x5F
            0.002, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x60-0x67
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x68-0x6F
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x70-0x77
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x78-0x7F
            0.003, 0.005, 0.001, 0.008, 0.002, 0.003, 0.001, 0.001,  // 0x80-0x87
            0.010, 0.015, 0.002, 0.010, 0.001, 0.005, 0.001, 0.001,  // 0x88-0x8F
            0.050, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x90-0x97
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0x98-0x9F
            0.002, 0.003, 0.001, 0.002, 0.001, 0.001, 0.001, 0.001,  // 0xA0-0xA7
            0.001, 0.002, 0.001, 0.002, 0.001, 0.002, 0.001, 0.002,  // 0xA8-0xAF
            0.005, 0.002, 0.002, 0.002, 0.002, 0.002, 0.002, 0.002,  // 0xB0-0xB7
            0.003, 0.002, 0.002, 0.002, 0.002, 0.002, 0.002, 0.002,  // 0xB8-0xBF
            0.001, 0.001, 0.002, 0.008, 0.001, 0.001, 0.003, 0.005,  // 0xC0-0xC7
            0.001, 0.001, 0.003, 0.002, 0.001, 0.001, 0.001, 0.001,  // 0xC8-0xCF
            0.002, 0.001, 0.002, 0.002, 0.001, 0.001, 0.001, 0.001,  // 0xD0-0xD7
            0.030, 0.025, 0.003, 0.010, 0.001, 0.001, 0.001, 0.001,  // 0xD8-0xDF
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001,  // 0xE0-0xE7
            0.001, 0.001, 0.005, 0.003, 0.001, 0.003, 0.003, 0.002,  // 0xE8-0xEF
            0.002, 0.001, 0.001, 0.001, 0.001, 0.001, 0.002, 0.005,  // 0xF0-0xF7
            0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001, 0.001   // 0xF8-0xFF
        };

        /// <summary>
        /// Analyzes the opcode distribution of the provided code using a simulated disassembler.
        /// </summary>
        public OpcodeProfile Analyze(byte[] code)
        {
            var profile = new OpcodeProfile();

            if (code == null || code.Length == 0)
                return profile;

            int current = 0;
            while (current < code.Length)
            {
                // This is the first byte at the current offset, which may be a prefix such as F0
                // or 66; once the length is known, prefixes are skipped so that prefixed
                // instructions are counted under the opcode that follows them.
                byte opcode = code[current];

                // Decode instruction using our IA-32 simulation
                int len = DecodeInstructionLength(code, current);
                // The shown decoder only returns 0 when offset is past the end, which the loop
                // condition rules out; the guard still makes sure the loop always moves forward by
                // at least one byte.
                if (len <= 0)
                {
                    current++;
                    continue;
                }

                int op = current;
                while (op < current + len - 1 && IsPrefix(code[op])) op++;
                opcode = code[op];

                // For two-byte opcodes, record the second opcode byte
                if (opcode == 0x0F && op + 1 < code.Length && (code[op + 1] < 0x80 || code[op + 1] > 0x9F))
                {
                    // A two-byte opcode is counted under its second byte, so 0F xx shares a
                    // frequency slot and a category with the one-byte opcode xx; long conditional
                    // jumps (0F 80-8F) and SETcc (0F 90-9F) stay under 0x0F instead.
                    opcode = code[op + 1];
                }

                // Record opcode frequency
                if (!profile.Frequencies.ContainsKey(opcode))
                    profile.Frequencies[opcode] = 0;
                profile.Frequencies[opcode]++;
                profile.TotalInstructions++;

                // Track NOP count for sled detection
                if (opcode == 0x90)
                {
                    profile.NopCount++;
                }

                // Categorize opcode
                string category = "other";
                if (OpcodeCategories.ContainsKey(opcode))
                    category = OpcodeCategories[opcode];
                else if (opcode == 0x0F && op + 1 < code.Length && code[op + 1] >= 0x80 && code[op + 1] <= 0x8F)
                    category = "control_flow";

                if (!profile.CategoryCounts.ContainsKey(category))
                    profile.CategoryCounts[category] = 0;
                profile.CategoryCounts[category]++;

                // Advancing by the decoded length means operand and immediate bytes are never
                // counted as opcodes; a wrong length puts later counts out of step until the
                // decoder happens to line up again.
                current += len;
            }

            // Counts distinct opcode keys, including second bytes of 0F opcodes and prefix bytes
            // that no opcode follows.
            profile.UniqueOpcodes = profile.Frequencies.Count;

            if (profile.TotalInstructions > 0)
            {
                // Compute normalized histogram (0-255)
                foreach (var kvp in profile.Frequencies)
                {
                    // Each frequency is divided by the instruction count. For example, 30 NOPs out
                    // of 120 instructions gives 0.25 at index 0x90, and the histogram entries
                    // together sum to 1.
                    profile.NormalizedHistogram[kvp.Key] = (double)kvp.Value / profile.TotalInstructions;
                }

                // Compute category ratios
                foreach (var cat in profile.CategoryCounts.Keys.ToList())
                {
                    // ToList takes a snapshot of the keys first, so the CategoryCounts dictionary
                    // is not enumerated directly while the ratios are being written.
                    profile.CategoryRatios[cat] = (double)profile.CategoryCounts[cat] / profile.TotalInstructions;
                }
            }

            // Compute Shannon entropy of opcode distribution
            profile.Entropy = ComputeOpcodeEntropy(profile);

            return profile;
        }

        /// <summary>
        /// Computes Shannon entropy of the opcode frequency distribution.
        /// High entropy (>4.5) = diverse opcodes = normal code
        /// Low entropy (<3.0) = dominated by few opcodes = obfuscated/encrypted
        /// </summary>
        private double ComputeOpcodeEntropy(OpcodeProfile profile)
        {
            // An empty profile has no distribution, and returning here avoids dividing by zero.
            if (profile.TotalInstructions == 0)
                return 0.0;

            double entropy = 0.0;
            foreach (var kvp in profile.Frequencies)
            {
                double p = (double)kvp.Value / profile.TotalInstructions;
                if (p > 0)
                    entropy -= p * Math.Log(p, 2);
            }

            return entropy;
        }

        /// <summary>
        /// Computes cosine similarity between two normalized opcode histograms.
        /// Result ranges from 0.0 (completely different) to 1.0 (identical).
        /// Used to detect known polymorphic engines or compare against malware families.
        /// </summary>
        public double CompareProfiles(OpcodeProfile a, OpcodeProfile b)
        {
            if (a == null || b == null) return 0.0;
            return CosineSimilarity(a.NormalizedHistogram, b.NormalizedHistogram);
        }

        /// <summary>
        /// Computes cosine similarity between two 256-element arrays.
        /// </summary>
        private double CosineSimilarity(double[] a, double[] b)
        {
            // Arrays of different lengths are treated as unrelated and score 0 rather than
            // throwing.
            if (a == null || b == null || a.Length != b.Length) return 0.0;

            double dotProduct = 0.0, normA = 0.0, normB = 0.0;
            for (int i = 0; i < a.Length; i++)
            {
                dotProduct += a[i] * b[i];
                normA += a[i] * a[i];
                normB += b[i] * b[i];
            }

            double denom = Math.Sqrt(normA) * Math.Sqrt(normB);
            // If either histogram is all zero, for example from an empty input, the result is 0.0
            // instead of NaN. Inputs are non-negative frequencies, so the result falls between 0
            // and 1.
            return denom < 1e-10 ? 0.0 : dotProduct / denom;
        }

        /// <summary>
        /// Detects NOP sleds by scanning for contiguous runs of 0x90 (NOP) above a threshold.
        /// NOP sleds are common at the start of shellcode buffers and injection payloads.
        /// </summary>
        public int DetectNopSleds(byte[] code, int minLength)
        {
            if (code == null || code.Length == 0) return 0;

            int sledCount = 0;
            int currentRun = 0;

            for (int i = 0; i < code.Length; i++)
            {
                // The check runs once per byte, not once per instruction, so the operand bytes of
                // a multi-byte NOP only add to the run if they are themselves NOP-like. A two-byte
                // XCHG NOP such as 87 C0 adds 1, and then C0 breaks the run.
                if (IsNopEquivalent(code, i))
                {
                    currentRun++;
                }
                else
                {
                    // A run shorter than minLength is dropped without being counted. A minLength
                    // of 0 or less counts every non-NOP byte as the end of a sled.
                    if (currentRun >= minLength)
                        sledCount++;
                    currentRun = 0;
                }
            }

            // Check final run
            if (currentRun >= minLength)
                sledCount++;

            return sledCount;
        }

        /// <summary>
        /// Checks if bytes at the given offset are NOP-equivalent.
        /// Includes single-byte NOPs and common multi-byte NOP padding patterns.
        /// </summary>
        private bool IsNopEquivalent(byte[] code, int offset)
        {
            if (offset >= code.Length) return false;

            byte b = code[offset];

            // Standard NOP
            if (b == 0x90) return true;

            // XCHG with self (2-byte NOP)
            if (b == 0x87 && offset + 1 < code.Length)
            {
                byte modrm = code[offset + 1];
                int reg = (modrm >> 3) & 7;
                int rm = modrm & 7;
                // With mod 3 (register direct) and reg equal to rm, the exchange is a register
                // swapped with itself, which changes nothing.
                if (reg == rm && (modrm >> 6) == 3)
                    return true;
            }

            // LEA with same register and zero displacement (e.g., lea eax, [eax+0])
            if (b == 0x8D && offset + 1 < code.Length)
            {
                byte modrm = code[offset + 1];
                // lea eax, [eax+disp8] with disp8 = 0 (3 byte NOP)
                if (modrm == 0x40 && offset + 2 < code.Length && code[offset + 2] == 0x00)
                    return true;
                // lea eax, [eax+disp32] with disp32 = 0
                if (modrm == 0x80 && offset + 5 < code.Length)
                {
                    bool zeroDisp = true;
                    for (int j = 2; j < 6; j++)
                        if (code[offset + j] != 0) zeroDisp = false;
                    if (zeroDisp) return true;
                }
            }

            // Any 0F 1F counts, whatever ModR/M byte follows it.
            if (b == 0x0F && offset + 1 < code.Length && code[offset + 1] == 0x1F)
                return true; // NOP (0F 1F /0 variants) - hardware multi-byte NOP

            return false;
        }

        /// <summary>
        /// Detects anti-disassembly techniques commonly used by malware:
        /// - Jump to middle of instruction (JMP short with odd offset)
        /// - Call next instruction (CALL with 0 displacement to avoid RET being detected)
        /// - Chain of jumps to confuse disassemblers
        /// </summary>
        public List<int> DetectAntiDisassembly(byte[] code)
        {
            var suspiciousOffsets = new List<int>();
            if (code == null || code.Length == 0) return suspiciousOffsets;

            // Stopping 5 bytes before the end lets the BitConverter.ToInt32 reads at i+1 stay in
            // bounds. Patterns in the last 5 bytes are not examined, and buffers of 5 bytes or
            // fewer produce no offsets.
            for (int i = 0; i < code.Length - 5; i++)
            {
                // JMP -1 (target is the second byte of the jump itself)
                if (code[i] == 0xEB && i + 1 < code.Length && code[i + 1] == 0xFF)
                {
                    // EB FF is also matched by the backward short-jump check below, so this offset
                    // is added to the list twice.
                    suspiciousOffsets.Add(i);
                }

                // Call next instruction (CALL 0 - used as PIC prelude, but also anti-disassembly)
                if (code[i] == 0xE8 && i + 4 < code.Length &&
                    BitConverter.ToInt32(code, i + 1) == 0x00000000)
                {
                    // A zero rel32 makes the call target the very next instruction; BitConverter
                    // reads little-endian on the platforms .NET Framework runs on.
                    suspiciousOffsets.Add(i);
                }

                // JE/JNE pair that always takes one path (conditional anti-disassembly)
                if (code[i] == 0x74 && i + 2 < code.Length &&
                    code[i + 2] == 0x75 && code[i + 3] == (byte)(code[i + 1] - 2))
                {
                    // JE followed by JNE whose displacement is two less sends both outcomes to the
                    // same target, so the fall-through bytes are never executed.
                    suspiciousOffsets.Add(i);
                }

                // Short backward jump by small amount (1-4 bytes, often used to create
                // overlapping instruction streams)
                if (code[i] == 0xEB && i + 1 < code.Length)
                {
                    sbyte disp = (sbyte)code[i + 1];
                    // disp < 0 is already implied by the equality tests; the range covered is -1
                    // to -4.
                    if (disp < 0 && (disp == -1 || disp == -2 || disp == -3 || disp == -4))
                    {
                        suspiciousOffsets.Add(i); // Backward short jump = overlapping code
                    }
                }

                // JMP rel32 whose target lies inside its own operand bytes
                if (code[i] == 0xE9 && i + 4 < code.Length)
                {
                    int rel = BitConverter.ToInt32(code, i + 1);
                    int target = i + 5 + rel;
                    // target = i + 5 + rel. For example, at i = 0 with rel = -3 the target is 2,
                    // inside the instruction's own bytes 1 to 4.
                    if (target > i && target < i + 5) // Jump into the middle of this instruction
                    {
                        suspiciousOffsets.Add(i);
                    }
                }
            }

            return suspiciousOffsets;
        }

        /// <summary>
        /// Compares the given profile against the malware reference histogram using cosine similarity.
        /// Returns a value between 0.0 (completely different) and 1.0 (identical distribution).
        /// A high score indicates the code exhibits opcode patterns typical of malware families.
        /// </summary>
        public double CompareMalwareProfile(OpcodeProfile profile)
        {
            if (profile == null) return 0.0;
            return CosineSimilarity(profile.NormalizedHistogram, MalwareReferenceHistogram);
        }

        /// <summary>
        /// Compares the given profile against the benign reference histogram using cosine similarity.
        /// Returns a value between 0.0 (completely different) and 1.0 (identical distribution).
        /// A high score indicates the code exhibits opcode patterns typical of legitimate software.
        /// </summary>
        public double CompareBenignProfile(OpcodeProfile profile)
        {
            if (profile == null) return 0.0;
            return CosineSimilarity(profile.NormalizedHistogram, BenignReferenceHistogram);
        }

        /// <summary>
        /// Returns the ratio of each instruction category (arithmetic, memory, control_flow,
        /// string, nop, privileged) relative to total instruction count.
        /// Uses the CategoryRatios already computed during Analyze() for efficiency.
        /// </summary>
        public Dictionary<string, double> GetCategoryRatios(OpcodeProfile profile)
        {
            if (profile == null)
                return new Dictionary<string, double>();

            // A copy is returned, so callers cannot change the profile's stored ratios.
            return new Dictionary<string, double>(profile.CategoryRatios);
        }

        /// <summary>
        /// Computes the ratio of arithmetic instructions to control flow instructions.
        /// Packed/encrypted code typically shows abnormal ratios - either very high
        /// arithmetic (XOR/ADD for decryption) or very low control flow (indirect dispatch).
        /// </summary>
        public double GetArithmeticToControlFlowRatio(OpcodeProfile profile)
        {
            if (profile == null)
                return 0.0;

            double arithmetic = 0.0;
            double controlFlow = 0.0;

            if (profile.CategoryRatios.ContainsKey("arithmetic"))
                arithmetic = profile.CategoryRatios["arithmetic"];

            if (profile.CategoryRatios.ContainsKey("control_flow"))
                controlFlow = profile.CategoryRatios["control_flow"];

            // When there is no control flow at all, 100 is returned as a cap, not a true ratio.
            // Without arithmetic either, the result is 0.
            if (controlFlow < 1e-10)
                return arithmetic > 0 ? 100.0 : 0.0;

            return arithmetic / controlFlow;
        }

        /// <summary>
        /// Computes the ratio of memory operations (MOV, PUSH, POP, LEA, etc.)
        /// to arithmetic instructions. Benign code has a healthier balance.
        /// Malware that heavily uses memory manipulation (e.g., for packing/unpacking)
        /// may show abnormal ratios.
        /// </summary>
        public double GetMemoryToArithmeticRatio(OpcodeProfile profile)
        {
            if (profile == null)
                return 0.0;

            double memory = 0.0;
            double arithmetic = 0.0;

            if (profile.CategoryRatios.ContainsKey("memory"))
                memory = profile.CategoryRatios["memory"];

            if (profile.CategoryRatios.ContainsKey("arithmetic"))
                arithmetic = profile.CategoryRatios["arithmetic"];

            // Same cap as the arithmetic ratio: 100 when there are memory operations but no
            // arithmetic, and 0 when both are absent.
            if (arithmetic < 1e-10)
                return memory > 0 ? 100.0 : 0.0;

            return memory / arithmetic;
        }

        /// <summary>
        /// Returns true if the opcode profile contains any privileged
        /// instructions (HLT, CLI, STI).
        /// Privileged instructions are rare in normal user-mode PE files and
        /// may indicate a kernel driver or low-level malware.
        /// </summary>
        public bool HasPrivilegedInstructions(OpcodeProfile profile)
        {
            if (profile == null)
                return false;

            // Only F4, FA and FB are mapped to "privileged"; other system opcodes such as CC, CD
            // and CF are counted as "system" and do not set this flag.
            return profile.CategoryCounts.ContainsKey("privileged") &&
                   profile.CategoryCounts["privileged"] > 0;
        }

        /// <summary>
        /// Returns the ratio of string instructions (MOVS, CMPS, SCAS, STOS, LODS)
        /// to total instructions. Some packers use string instructions heavily
        /// for in-memory decompression and data manipulation.
        /// </summary>
        public double GetStringInstructionRatio(OpcodeProfile profile)
        {
            if (profile == null || profile.TotalInstructions == 0)
                return 0.0;

            if (profile.CategoryRatios.ContainsKey("string"))
                return profile.CategoryRatios["string"];

            return 0.0;
        }

        /// <summary>
        /// Decodes instruction length based on a simplified IA-32 opcode map.
        /// Handles prefixes, 1-byte, and 2-byte (0F) opcodes with common ModR/M lengths.
        /// </summary>
        private int DecodeInstructionLength(byte[] code, int offset)
        {
            if (offset >= code.Length) return 0;

            // Simulate prefixes (0x66, 0x67, 0x2E, 0x36, 0x3E, 0x26, 0x64, 0x65, 0xF0, 0xF2, 0xF3)
            int prefixLength = 0;
            while (offset + prefixLength < code.Length && IsPrefix(code[offset + prefixLength]))
            {
                prefixLength++;
                // Security break for malformed or excessive prefix loops
                if (prefixLength > 4) return 1; 
            }

            // When the buffer ends inside or right after a prefix run, the prefixes alone are the
            // length, and at least 1 is returned so the caller always advances.
            if (offset + prefixLength >= code.Length) return (prefixLength > 0) ? prefixLength : 1;

            byte primary = code[offset + prefixLength];

            // 1. Two-byte opcodes (0F xx)
            if (primary == 0x0F)
            {
                // A lone 0F at the end of the buffer takes up the rest of the buffer.
                if (offset + prefixLength + 1 >= code.Length) return prefixLength + 1;
                byte secondary = code[offset + prefixLength + 1];
                
                // 0F 80-8F (Long Conditional Jumps) - 6 bytes
                if (secondary >= 0x80 && secondary <= 0x8F) return prefixLength + 6;
                // 0F 90-9F (SETcc) - 3 bytes
                if (secondary >= 0x90 && secondary <= 0x9F) return prefixLength + 3;
                
                // All other 0F instructions are approximated as 2 bytes + ModR/M
                return prefixLength + 2 + GetModRMLength(code, offset + prefixLength + 2);
            }

            // 2. Common 1-byte control flow
            if (primary >= 0x70 && primary <= 0x7F) return prefixLength + 2; // Jcc xx
            // JMP short (EB xx)
            if (primary == 0xEB) return prefixLength + 2; // JMP xx
            // JMP rel32 (E9 xx xx xx xx) or CALL rel32 (E8 xx xx xx xx)
            if (primary == 0xE8 || primary == 0xE9) return prefixLength + 5;
            // JMP ptr16:32 (EA xx xx xx xx xx xx)
            if (primary == 0xEA) return prefixLength + 7;
            // Loops
            if (primary >= 0xE0 && primary <= 0xE3) return prefixLength + 2;

            // 3. Simple one-byte instructions (no operands)
            if (primary == 0xC3 || primary == 0xCB) return prefixLength + 1; // RET / RETF
            // The two extra bytes hold an imm16 pop count.
            if (primary == 0xC2 || primary == 0xCA) return prefixLength + 3; // RET imm16
            if (primary == 0x90) return prefixLength + 1; // NOP
            // Single byte push/pop/etc
            if ((primary >= 0x40 && primary <= 0x5F)) return prefixLength + 1; // INC/DEC/PUSH/POP
            // Mov imm8/16/32
            if (primary >= 0xB0 && primary <= 0xB7) return prefixLength + 2; // MOV r8, imm8
            // The immediate is taken as 4 bytes whatever prefix comes first; a 66 prefix does not
            // shorten it.
            if (primary >= 0xB8 && primary <= 0xBF) return prefixLength + 5; // MOV r32, imm32
            // Push imm
            if (primary == 0x68) return prefixLength + 5; // PUSH imm32
            if (primary == 0x6A) return prefixLength + 2; // PUSH imm8

            // 4. Instructions with ModR/M (Common Groups)
            // 00-3F: Group 1 (ADD, OR, ADC, SBB, AND, SUB, XOR, CMP)
            if (primary >= 0x00 && primary <= 0x3F)
            {
                // Check index 4 and 5 (imm8/imm32 for some)
                int column = primary % 8;
                // Columns 0 to 3 of each block of eight are the r/m forms, columns 4 and 5 take
                // AL/eAX with an immediate, and columns 6 and 7 are single bytes such as PUSH/POP
                // seg, DAA and AAS. Columns 6 and 7 in 0x26, 0x2E, 0x36 and 0x3E never reach here,
                // because IsPrefix consumes them first.
                if (column <= 3) return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1);
                if (column == 4) return prefixLength + 2; // imm8
                if (column == 5) return prefixLength + 5; // imm32
                return prefixLength + 1;
            }

            // 80-83: Immediate Group 1
            if (primary >= 0x80 && primary <= 0x83)
            {
                // 0x81 carries an imm32; 0x80, 0x82 and 0x83 carry an imm8.
                int immLen = (primary == 0x81) ? 4 : 1;
                return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1) + immLen;
            }

            // 84-8B: Move/Cmp
            if (primary >= 0x84 && primary <= 0x8B)
            {
                return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1);
            }

            // LEA (8D)
            if (primary == 0x8D) return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1);

            // INT (CC, CD xx)
            if (primary == 0xCC) return prefixLength + 1;
            if (primary == 0xCD) return prefixLength + 2;

            // MOV (A0-A3)
            if (primary >= 0xA0 && primary <= 0xA3) return prefixLength + 5; // mov [mem], eax

            // String (A4-AF)
            if (primary >= 0xA4 && primary <= 0xAF) return prefixLength + 1;

            // Mov ModR/M (C6, C7)
            if (primary == 0xC6) return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1) + 1;
            if (primary == 0xC7) return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1) + 4;

            // Shifts (D0-D3)
            if (primary >= 0xD0 && primary <= 0xD3) return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1);

            // Test/Not/Neg/Mul/Div (F6, F7)
            if (primary == 0xF6 || primary == 0xF7) return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1);

            // Unary group (FE, FF)
            if (primary == 0xFE || primary == 0xFF) return prefixLength + 1 + GetModRMLength(code, offset + prefixLength + 1);

            // Opcodes not listed, such as 0x8C, 0x8E, 0xC0, 0xC1 and 0xD8 to 0xDF, are treated as
            // 1 byte, and any operand bytes that follow are decoded as new instructions.
            return prefixLength + 1; // Default fallback for unrecognized opcodes
        }

        private bool IsPrefix(byte b)
        {
            switch (b)
            {
                case 0xF0: // LOCK
                case 0xF2: // REPNE/REPNZ
                case 0xF3: // REP/REPE/REPZ
                case 0x26: // ES
                case 0x2E: // CS
                case 0x36: // SS
                case 0x3E: // DS
                case 0x64: // FS
                case 0x65: // GS
                case 0x66: // Operand Size Override
                case 0x67: // Address Size Override
                    return true;
                default:
                    return false;
            }
        }

        private int GetModRMLength(byte[] code, int modrmOffset)
        {
            // A ModR/M byte past the end adds nothing, so an instruction cut off at the end of the
            // buffer gets a shorter length and the scan still ends.
            if (modrmOffset >= code.Length) return 0;
            byte modrm = code[modrmOffset];
            int mod = (modrm >> 6) & 3;
            int rm = modrm & 7;

            int len = 1; // ModR/M itself

            // mod 3 names a register directly, so there is no SIB or displacement.
            if (mod == 3) return len; // register direct

            // SIB byte
            if (rm == 4)
            {
                len++;
                // If the SIB byte is past the end, the length counts it anyway but reads nothing
                // further.
                if (modrmOffset + 1 >= code.Length) return len;
                int sib = code[modrmOffset + 1] & 7;
                // In a SIB byte, base 5 with mod 0 means a disp32 and no base register. The check
                // on rm == 5 below cannot fire here because rm is 4, so the two additions never
                // overlap.
                if (mod == 0 && sib == 5) len += 4; // [disp32]
            }

            // Displacement
            if (mod == 0 && rm == 5) len += 4; // [disp32]
            else if (mod == 1) len += 1; // [disp8]
            else if (mod == 2) len += 4; // [disp32]

            return len;
        }
    }
}
