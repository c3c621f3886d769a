using System;
using System.Collections.Generic;
using Quarivio.Models;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Obfuscation and code protection detector.
    /// Detects: Control Flow Flattening, Dead Code Insertion, Instruction Substitution,
    /// String Encryption, Opaque Predicates, High Code Entropy, Junk Instruction Padding.
    /// </summary>
    public class ObfuscationDetector
    {
        /// <summary>
        /// A run of readable bytes counts as a string only at this length or more;
        /// CountReadableStrings compares with &gt;=, so a run of 3 is ignored.
        /// </summary>
        private const int MinReadableStringLength = 4;
        private const int MaxReadableStringLength = 256;

        /// <summary>
        /// pe may be null; AnalyzeCodeEntropy checks it and its SectionEntropies for null before
        /// reading them.
        /// </summary>
        public ObfuscationResult Analyze(byte[] code, PeInfo pe)
        {
            // Null input or input under 32 bytes skips every detector and returns None with score
            // 0 and the empty Techniques list built by the result constructor.
            if (code == null || code.Length < 32)
            {
                return new ObfuscationResult { Level = ObfuscationLevel.None, Score = 0 };
            }

            var indicators = new List<string>();
            // Each weight is the most that detector can add: 20+15+15+20+15+10+5 = 100, so a
            // buffer that maxes every detector reaches exactly 100 before clamping.
            double score = 0;

            // 1. Control Flow Flattening Detection
            double cffScore = DetectControlFlowFlattening(code);
            // The comparison is strict, so a flattening value of exactly 0.3 adds nothing, while
            // 0.45 adds 9 points.
            if (cffScore > 0.3)
            {
                score += cffScore * 20;
                indicators.Add("Control flow flattening");
            }

            // 2. Dead Code Insertion
            double deadCodeScore = DetectDeadCodeInsertion(code);
            if (deadCodeScore > 0.2)
            {
                // A dead-code value of 0.4 adds 6 points and 1.0 adds the full 15.
                score += deadCodeScore * 15;
                indicators.Add("Dead code insertion");
            }

            // 3. Instruction Substitution
            double subScore = DetectInstructionSubstitution(code);
            if (subScore > 0.2)
            {
                score += subScore * 15;
                indicators.Add("Instruction substitution");
            }

            // 4. String Encryption Detection
            double stringEncScore = DetectStringEncryption(code, pe);
            if (stringEncScore > 0.3)
            {
                score += stringEncScore * 20;
                indicators.Add("String encryption");
            }

            // 5. Opaque Predicates
            double opaqueScore = DetectOpaquePredicates(code);
            if (opaqueScore > 0.2)
            {
                score += opaqueScore * 15;
                indicators.Add("Opaque predicates");
            }

            // 6. High Entropy Indicators
            double entropyScore = AnalyzeCodeEntropy(code, pe);
            if (entropyScore > 0.3)
            {
                score += entropyScore * 10;
                indicators.Add("High code entropy");
            }

            // 7. Junk instruction patterns
            double junkScore = DetectJunkInstructions(code);
            if (junkScore > 0.2)
            {
                score += junkScore * 5;
                indicators.Add("Junk instruction padding");
            }

            // Calculate final score
            int finalScore = (int)Math.Min(100, Math.Max(0, score));
            // The clamped sum is truncated, not rounded, so 39.9 becomes 39 and classifies as
            // Light rather than Moderate.
            ObfuscationLevel level = ClassifyLevel(finalScore);

            // Techniques takes the local list, so names appear in the order the detectors ran.
            return new ObfuscationResult
            {
                Level = level,
                Score = finalScore,
                Techniques = indicators
            };
        }

        /// <summary>
        /// Control Flow Flattening: Common in OLLVM and advanced packers.
        /// Detects indirect jumps, backward JMP chains and CMP-based dispatcher structures.
        /// </summary>
        private double DetectControlFlowFlattening(byte[] code)
        {
            int indirectJmpCount = 0;
            int dispatcherPatterns = 0;
            int unconditionalJmpChains = 0;

            // The scan stops 6 bytes before the end, so the inner i+N bounds checks always pass
            // and the last six bytes are never tested as opcodes. Every byte offset is tested
            // rather than decoded instruction starts, so operand bytes can also match.
            for (int i = 0; i < code.Length - 6; i++)
            {
                // JMP reg (indirect jump)
                if (code[i] == 0xFF && i + 1 < code.Length)
                {
                    // FF /4 = JMP r/m32
                    if ((code[i + 1] & 0x38) == 0x20) indirectJmpCount++;
                }

                // CMP with non-zero constant followed by JE/JNE - dispatcher pattern
                if (code[i] == 0x83 && i + 2 < code.Length && (code[i + 1] & 0x38) == 0x38)
                {
                    // The byte after the ModRM is read as the 8-bit immediate of an 83 /7 compare;
                    // 0x0B counts, 0x0A does not.
                    if (code[i + 2] > 0x0A) dispatcherPatterns++;
                }

                // Consecutive unconditional JMPs (chain)
                if (code[i] == 0xEB && i + 1 < code.Length)
                {
                    // A short JMP counts only when its signed displacement is negative, a backward
                    // jump; for example, EB FE has displacement -2.
                    if ((sbyte)code[i + 1] < 0) unconditionalJmpChains++;
                }
                if (code[i] == 0xE9 && i + 4 < code.Length)
                {
                    // BitConverter follows the host byte order; on little-endian hosts this
                    // matches the x86 rel32 encoding.
                    int rel = BitConverter.ToInt32(code, i + 1);
                    if (rel < 0) unconditionalJmpChains++;
                }
            }

            double score = 0;
            double codeKb = code.Length / 1024.0;
            // The 1 KB floor keeps small inputs from inflating rates: 3 indirect jumps in 200
            // bytes give a rate of 3 rather than about 15.
            if (codeKb < 1) codeKb = 1;

            double indirectRate = indirectJmpCount / codeKb;
            double dispatcherRate = dispatcherPatterns / codeKb;
            double chainRate = unconditionalJmpChains / codeKb;

            // The sub-scores add up to at most 0.4+0.3+0.3 = 1.0. For 4 KB holding 24 indirect
            // jumps and 8 dispatcher matches, the rates are 6 and 2, giving 0.4+0.15 = 0.55.
            if (indirectRate > 5) score += 0.4;
            else if (indirectRate > 2) score += 0.2;

            if (dispatcherRate > 3) score += 0.3;
            else if (dispatcherRate > 1) score += 0.15;

            if (chainRate > 10) score += 0.3;
            else if (chainRate > 5) score += 0.15;

            return Math.Min(1.0, score);
        }

        /// <summary>
        /// Dead Code Insertion: Junk instructions with no net effect.
        /// </summary>
        private double DetectDeadCodeInsertion(byte[] code)
        {
            int junkInstructions = 0;

            // The loop stops 3 bytes before the end, so patterns starting in the last three bytes
            // are not counted.
            for (int i = 0; i < code.Length - 3; i++)
            {
                // PUSH reg immediately followed by POP of the same reg
                if (i + 1 < code.Length)
                {
                    // PUSH EAX; POP EAX
                    if (code[i] == 0x50 && code[i + 1] == 0x58) junkInstructions++;
                    // PUSH ECX; POP ECX
                    if (code[i] == 0x51 && code[i + 1] == 0x59) junkInstructions++;
                    // PUSH EDX; POP EDX
                    if (code[i] == 0x52 && code[i + 1] == 0x5A) junkInstructions++;
                    // PUSH EBX; POP EBX
                    if (code[i] == 0x53 && code[i + 1] == 0x5B) junkInstructions++;
                    // PUSH ESP; POP ESP
                    if (code[i] == 0x54 && code[i + 1] == 0x5C) junkInstructions++;
                    // PUSH EBP; POP EBP
                    if (code[i] == 0x55 && code[i + 1] == 0x5D) junkInstructions++;
                    // PUSH ESI; POP ESI
                    if (code[i] == 0x56 && code[i + 1] == 0x5E) junkInstructions++;
                    // PUSH EDI; POP EDI
                    if (code[i] == 0x57 && code[i + 1] == 0x5F) junkInstructions++;
                    // PUSHF; POPF
                    if (code[i] == 0x9C && code[i + 1] == 0x9D) junkInstructions++;
                    // PUSHA; POPA
                    if (code[i] == 0x60 && code[i + 1] == 0x61) junkInstructions++;
                }

                // CLC/STC/CMC/CLD/STD without a following string or carry-dependent instruction
                if (code[i] == 0xF8 || code[i] == 0xF9 || code[i] == 0xF5 || code[i] == 0xFC || code[i] == 0xFD)
                {
                    // A flag-setting byte counts as junk unless one of the next nine bytes is a
                    // string opcode (A4–A7, AA–AF) or JB/JAE (72/73); the window is clipped at the
                    // array end.
                    bool flagUsed = false;
                    for (int j = i + 1; j < Math.Min(i + 10, code.Length); j++)
                    {
                        if (code[j] == 0xA4 || code[j] == 0xA5 || code[j] == 0xA6 || code[j] == 0xA7 ||
                            code[j] == 0xAA || code[j] == 0xAB || code[j] == 0xAC || code[j] == 0xAD ||
                            code[j] == 0xAE || code[j] == 0xAF || code[j] == 0x73 || code[j] == 0x72)
                        {
                            flagUsed = true;
                            break;
                        }
                    }
                    if (!flagUsed) junkInstructions++;
                }

                // ADD reg, 0 / AND reg, -1 / OR reg, 0
                if (i + 2 < code.Length)
                {
                    // In opcode 83 the ModRM reg field selects ADD (0), AND (4) or OR (1) with a
                    // sign-extended imm8. The three checks match immediates 0, -1 and 0, each of
                    // which leaves the operand unchanged.
                    if (code[i] == 0x83 && (code[i + 1] & 0x38) == 0 && code[i + 2] == 0x00)
                        junkInstructions++;
                    if (code[i] == 0x83 && (code[i + 1] & 0x38) == 0x20 && code[i + 2] == 0xFF)
                        junkInstructions++;
                    if (code[i] == 0x83 && (code[i + 1] & 0x38) == 0x08 && code[i + 2] == 0x00)
                        junkInstructions++;
                }
            }

            double codeKb = code.Length / 1024.0;
            if (codeKb < 1) codeKb = 1;

            // For example, 6 matches in a 1 KB buffer give rate 6 and 0.4, and 25 matches give
            // 1.0.
            double rate = junkInstructions / codeKb;
            if (rate > 20) return 1.0;
            if (rate > 10) return 0.7;
            if (rate > 5) return 0.4;
            if (rate > 2) return 0.2;

            return 0;
        }

        /// <summary>
        /// Instruction Substitution: Logically equivalent but structurally different sequences.
        /// </summary>
        private double DetectInstructionSubstitution(byte[] code)
        {
            int substitutionPatterns = 0;

            for (int i = 0; i < code.Length - 3; i++)
            {
                // SUB reg, 0
                if (i + 2 < code.Length && code[i] == 0x83 && (code[i + 1] & 0x38) == 0x28 && code[i + 2] == 0x00)
                    substitutionPatterns++;

                // IMUL reg, r/m, 1
                if (i + 2 < code.Length && code[i] == 0x6B && code[i + 2] == 0x01)
                    substitutionPatterns++;

                // LEA reg, [reg+1] used for INC
                if (code[i] == 0x8D && i + 1 < code.Length)
                {
                    // ModRM mod 01 means an 8-bit displacement follows; rm must equal reg and the
                    // displacement must be 1, as in 8D 40 01.
                    byte modrm = code[i + 1];
                    if ((modrm & 0xC0) == 0x40 && (modrm & 0x07) == ((modrm >> 3) & 0x07) && i + 2 < code.Length && code[i + 2] == 0x01)
                        substitutionPatterns++;
                }

                // NEG / NOT
                if (code[i] == 0xF7 && i + 1 < code.Length)
                {
                    // In group F7 the reg field 3 (0x18) is NEG and 2 (0x10) is NOT; one ModRM
                    // byte can match only one of them.
                    if ((code[i + 1] & 0x38) == 0x18) substitutionPatterns++;
                    if ((code[i + 1] & 0x38) == 0x10) substitutionPatterns++;
                }

                // SHL reg, 1 vs MUL by 2
                if (i + 4 < code.Length && code[i] == 0xC1 && (code[i + 1] & 0x38) == 0x20 && code[i + 2] == 0x01)
                    substitutionPatterns++;
            }

            double codeKb = code.Length / 1024.0;
            if (codeKb < 1) codeKb = 1;

            // A rate of 5 per KB falls in the second tier from the bottom and returns 0.4.
            double rate = substitutionPatterns / codeKb;
            if (rate > 15) return 1.0;
            if (rate > 8) return 0.7;
            if (rate > 4) return 0.4;
            if (rate > 1) return 0.2;

            return 0;
        }

        /// <summary>
        /// String Encryption: Few readable strings combined with XOR decryption loops.
        /// </summary>
        private double DetectStringEncryption(byte[] code, PeInfo pe)
        {
            // Check for very few readable strings relative to code size
            double readableRatio = CountReadableStrings(code) / (code.Length / (double)1024);

            // Look for XOR decryption loop patterns (common in obfuscated code)
            bool hasXorLoop = false;
            // The search stops at the first XOR opcode (30–33) that is followed within 29 bytes by
            // a LOOP, JNE or JG byte (E2, 75, 7F). Any byte position matches, including operand
            // bytes.
            for (int i = 0; i < code.Length - 5; i++)
            {
                // XOR reg, [reg+imm] or XOR [reg+imm], reg
                if (code[i] == 0x30 || code[i] == 0x31 || code[i] == 0x32 || code[i] == 0x33)
                {
                    if ((code[i] & 0xF8) == 0x30)
                    {
                        for (int j = i + 1; j < Math.Min(i + 30, code.Length); j++)
                        {
                            if (code[j] == 0xE2 || code[j] == 0x75 || code[j] == 0x7F)
                            {
                                hasXorLoop = true;
                                break;
                            }
                        }
                        if (hasXorLoop) break;
                    }
                }
            }

            // With a loop found, a ratio of 0.4 gives 1.0 and 0.8 gives 0.7; without one, only a
            // ratio below 0.5 scores, at 0.5. The ratio has no 1 KB floor, so 512 bytes holding
            // one string give 2.0 and score 0 even with a loop.
            if (readableRatio < 0.5 && hasXorLoop) return 1.0;
            if (readableRatio < 1.0 && hasXorLoop) return 0.7;
            if (readableRatio < 0.5) return 0.5;
            if (hasXorLoop && readableRatio < 2.0) return 0.4;

            return 0;
        }

        /// <summary>
        /// Opaque Predicates: Conditions that always evaluate the same way.
        /// </summary>
        private double DetectOpaquePredicates(byte[] code)
        {
            int patterns = 0;

            for (int i = 0; i < code.Length - 5; i++)
            {
                // XOR reg, reg; conditional jump
                if (i + 5 < code.Length && code[i] == 0x33 && (code[i + 1] & 0xC0) == 0xC0 && (code[i + 1] & 0x07) == ((code[i + 1] >> 3) & 0x07))
                {
                    // ModRM mod 11 with equal reg and rm fields names the same register twice, as
                    // in 33 C0. The next byte must be JE, JNE or the 0F two-byte escape.
                    if (code[i + 2] == 0x74 || code[i + 2] == 0x75 || code[i + 2] == 0x0F) patterns++;
                }

                // TEST reg, reg; conditional jump
                if (i + 3 < code.Length && code[i] == 0x85 && (code[i + 1] & 0xC0) == 0xC0 && (code[i + 1] & 0x07) == ((code[i + 1] >> 3) & 0x07))
                {
                    if (code[i + 2] == 0x74 || code[i + 2] == 0x75) patterns++;
                }

                // CMP reg, reg; conditional jump
                if (i + 4 < code.Length && code[i] == 0x3B && (code[i + 1] & 0xC0) == 0xC0 && (code[i + 1] & 0x07) == ((code[i + 1] >> 3) & 0x07))
                {
                    if (code[i + 2] == 0x74 || code[i + 2] == 0x75) patterns++;
                }

                // PUSH 0 followed by TEST
                if (i + 6 < code.Length && code[i] == 0x6A && code[i + 1] == 0x00 && (code[i + 2] == 0x85 || code[i + 2] == 0x84))
                    patterns++;
            }

            double codeKb = code.Length / 1024.0;
            if (codeKb < 1) codeKb = 1;

            // These tiers start lower than in the other detectors: a single match in 1 KB already
            // exceeds 0.5 and scores 0.2.
            double rate = patterns / codeKb;
            if (rate > 10) return 1.0;
            if (rate > 5) return 0.7;
            if (rate > 2) return 0.4;
            if (rate > 0.5) return 0.2;

            return 0;
        }

        /// <summary>
        /// Code entropy analysis: High entropy in code section indicates packing or encryption.
        /// </summary>
        private double AnalyzeCodeEntropy(byte[] code, PeInfo pe)
        {
            // Check section entropies from PE info
            if (pe != null && pe.SectionEntropies != null)
            {
                // The first section in enumeration order named .text or code (case-insensitive)
                // whose entropy is above 6.0 decides the result. A matching section at or below
                // 6.0 does not end the loop, so if none exceeds 6.0, the entropy of the raw code
                // bytes is used.
                foreach (var se in pe.SectionEntropies)
                {
                    string name = se.Key.ToLowerInvariant();
                    if (name == ".text" || name == "code")
                    {
                        if (se.Value > 7.0) return 1.0;
                        if (se.Value > 6.5) return 0.6;
                        if (se.Value > 6.0) return 0.3;
                    }
                }
            }

            // Fallback: calculate entropy directly
            double entropy = CalculateEntropy(code, 0, code.Length);
            // Entropy here is in bits per byte, from 0 to 8; a buffer using all 256 values equally
            // often gives 8 and scores 1.0.
            if (entropy > 7.0) return 1.0;
            if (entropy > 6.5) return 0.6;
            if (entropy > 6.0) return 0.3;

            return 0;
        }

        /// <summary>
        /// Junk instruction detection: NOPs and other filler.
        /// </summary>
        private double DetectJunkInstructions(byte[] code)
        {
            int nops = 0;
            int aligned = 0;

            // A 66 90 pair adds one to aligned, and its 90 byte also adds one to nops, so it
            // counts twice.
            for (int i = 0; i < code.Length; i++)
            {
                if (code[i] == 0x90) nops++;
                // 0F 1F opens the multi-byte NOP; only its first two bytes are checked.
                if (i + 2 < code.Length && code[i] == 0x0F && code[i + 1] == 0x1F) aligned++;
                if (i + 1 < code.Length && code[i] == 0x66 && code[i + 1] == 0x90) aligned++;
            }

            double codeKb = code.Length / 1024.0;
            if (codeKb < 1) codeKb = 1;

            // With the floor, 11 filler bytes in 600 bytes give a rate of 11 and a value of 0.3.
            double rate = (nops + aligned) / codeKb;
            if (rate > 50) return 1.0;
            if (rate > 20) return 0.6;
            if (rate > 10) return 0.3;

            return 0;
        }

        /// <summary>
        /// Counts maximal runs of printable ASCII, tab, LF or CR bytes that are at least
        /// MinReadableStringLength long. The check after the loop catches a run that reaches the
        /// end of the array, so "ABCD", 00, "AB" counts 1.
        /// </summary>
        private int CountReadableStrings(byte[] data)
        {
            int count = 0;
            int current = 0;

            for (int i = 0; i < data.Length; i++)
            {
                if (IsReadableChar(data[i]))
                {
                    current++;
                }
                else
                {
                    if (current >= MinReadableStringLength) count++;
                    current = 0;
                }
            }
            if (current >= MinReadableStringLength) count++;

            return count;
        }

        private bool IsReadableChar(byte b)
        {
            return (b >= 0x20 && b <= 0x7E) || b == 0x0A || b == 0x0D || b == 0x09;
        }

        /// <summary>
        /// Computes Shannon entropy in bits over the byte histogram of [offset, offset+length),
        /// clipped to the array end. An empty or out-of-range span returns 0. Four distinct byte
        /// values with equal counts give 2.0.
        /// </summary>
        private double CalculateEntropy(byte[] data, int offset, int length)
        {
            int end = Math.Min(offset + length, data.Length);
            int len = end - offset;
            if (len <= 0) return 0;

            var freq = new int[256];
            for (int i = offset; i < end; i++) freq[data[i]]++;

            double entropy = 0;
            for (int i = 0; i < 256; i++)
            {
                if (freq[i] > 0)
                {
                    double p = (double)freq[i] / len;
                    // p·log2(p) is negative for 0<p<1, so subtracting it builds a positive total;
                    // zero counts are skipped because log of 0 is undefined.
                    entropy -= p * Math.Log(p, 2);
                }
            }

            return entropy;
        }

        /// <summary>
        /// Bands: 0–14 None, 15–39 Light, 40–69 Moderate, 70–100 Heavy.
        /// </summary>
        private ObfuscationLevel ClassifyLevel(int score)
        {
            if (score >= 70) return ObfuscationLevel.Heavy;
            if (score >= 40) return ObfuscationLevel.Moderate;
            if (score >= 15) return ObfuscationLevel.Light;
            return ObfuscationLevel.None;
        }
    }

    /// <summary>
    /// The constructor sets Techniques to an empty list, so the early-return result from Analyze
    /// still carries a non-null list.
    /// </summary>
    public class ObfuscationResult
    {
        public ObfuscationLevel Level { get; set; }
        public int Score { get; set; }
        public List<string> Techniques { get; set; }

        public ObfuscationResult()
        {
            Techniques = new List<string>();
        }
    }
}
