/*
 * Scores a byte buffer for signs of encrypted or self-rewriting code by sliding it against fixed
 * byte-pattern tables and by measuring byte statistics. PolymorphicScore combines six heuristics,
 * each returning 0 to 1, with weights that add up to 1.0, and IsPolymorphic applies a 0.6 cut to
 * that sum. DetectedTechniques runs most of the same heuristics plus several more, each on its
 * own, and names every one that passes its own threshold, whatever the weighted score is.
 * NormalizeCode feeds AnalyzeNormalized, which measures how much the buffer shrinks. All tables
 * are static and read-only and no instance fields exist, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Models;

namespace Quarivio.Core.Analysis
{
    public class PolymorphicDetector
    {
        private static readonly byte[] NopOpcodes = new byte[]
        {
            0x90, 0x87, 0x86, 0x66
        };

        /// <summary>
        /// Two-byte sequences compared in DetectXorLoops after the lowest bit of both sides is
        /// masked off, so an entry starting 0x80 also matches 0x81 and one starting 0x30 also
        /// matches 0x31.
        /// </summary>
        private static readonly byte[][] XorLoopPatterns = new byte[][]
        {
            new byte[] { 0x80, 0x30 },
            new byte[] { 0x80, 0x32 },
            new byte[] { 0x80, 0x34 },
            new byte[] { 0x30, 0x01 },
            new byte[] { 0x30, 0x02 },
            new byte[] { 0x30, 0x06 },
            new byte[] { 0x32, 0x01 },
            new byte[] { 0x32, 0x02 }
        };

        /// <summary>
        /// Matched byte for byte in DetectRollingKey, where each hit adds 0.2 to that score up to
        /// 1.0.
        /// </summary>
        private static readonly byte[][] RollingKeyPatterns = new byte[][]
        {
            new byte[] { 0x00, 0xC1 },
            new byte[] { 0x00, 0xC0 },
            new byte[] { 0xD0, 0xC1 },
            new byte[] { 0xD1, 0xC1 },
            new byte[] { 0xD2, 0xC1 },
            new byte[] { 0xD3, 0xC1 },
            new byte[] { 0xC0, 0xE8 },
            new byte[] { 0xC0, 0xC8 },
            new byte[] { 0xC1, 0xE8 },
            new byte[] { 0xC1, 0xC8 }
        };

        /// <summary>
        /// Exact two- and three-byte sequences counted by DetectSelfModifying, where each hit adds
        /// 0.125 until eight hits saturate the pattern part at 1.0.
        /// </summary>
        private static readonly byte[][] SelfModifyPatterns = new byte[][]
        {
            new byte[] { 0x89, 0x04, 0x24 },
            new byte[] { 0x89, 0x44, 0x24 },
            new byte[] { 0xC6, 0x05 },
            new byte[] { 0xC7, 0x05 },
            new byte[] { 0x88, 0x04 },
            new byte[] { 0x88, 0x05 },
            new byte[] { 0x89, 0x05 },
            new byte[] { 0x89, 0x0D },
            new byte[] { 0xC6, 0x44, 0x24 },
            new byte[] { 0xC7, 0x44, 0x24 }
        };

        /// <summary>
        /// Six-byte sequences matched exactly by DetectEngineGadgets; three hits reach that
        /// heuristic's maximum of 1.0.
        /// </summary>
        private static readonly byte[][] EngineGadgets = new byte[][]
        {
            new byte[] { 0xE8, 0x00, 0x00, 0x00, 0x00, 0x58 },
            new byte[] { 0xE8, 0x00, 0x00, 0x00, 0x00, 0x59 },
            new byte[] { 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5B },
            new byte[] { 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5E },
            new byte[] { 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5D },
            new byte[] { 0x64, 0xA1, 0x30, 0x00, 0x00, 0x00 },
            new byte[] { 0x64, 0x8B, 0x15, 0x30, 0x00, 0x00 }
        };

        /// <summary>
        /// Needs at least 64 bytes, more than the 32 PolymorphicScore requires, so a buffer of 32
        /// to 63 bytes gets a score there but is always reported false here. Example of passing the
        /// 0.6 cut: XOR 1.0, self-modification 1.0 and entropy 0.8 give 0.25 + 0.2 + 0.16 = 0.61.
        /// </summary>
        public bool IsPolymorphic(byte[] code, PeInfo pe)
        {
            if (code == null || code.Length < 64) return false;
            var score = PolymorphicScore(code, pe);
            return score >= 0.6;
        }

        /// <summary>
        /// Each heuristic is already clamped to 0..1 and the weights add to 1.0, so dividing by
        /// maxPossible leaves the sum essentially unchanged; the division and the final clamp keep
        /// the result in 0..1 if weights are edited. Example: entropy 0.8 and XOR 0.4 with the rest
        /// at 0 give 0.16 + 0.1 = 0.26.
        /// </summary>
        public double PolymorphicScore(byte[] code, PeInfo pe)
        {
            if (code == null || code.Length < 32) return 0.0;

            var totalScore = 0.0;
            var maxPossible = 0.0;

            // With PE data this uses the highest recorded section entropy instead of the entropy
            // of the buffer itself.
            var entropyScore = AnalyzeEntropySections(code, pe);
            totalScore += entropyScore * 0.2;
            maxPossible += 0.2;

            var xorScore = DetectXorLoops(code);
            totalScore += xorScore * 0.25;
            maxPossible += 0.25;

            var rollingScore = DetectRollingKey(code);
            totalScore += rollingScore * 0.15;
            maxPossible += 0.15;

            var selfModScore = DetectSelfModifying(code, pe);
            totalScore += selfModScore * 0.2;
            maxPossible += 0.2;

            var engineScore = DetectEngineGadgets(code);
            totalScore += engineScore * 0.1;
            maxPossible += 0.1;

            var normalizedScore = AnalyzeNormalized(code);
            totalScore += normalizedScore * 0.1;
            maxPossible += 0.1;

            if (maxPossible > 0.0)
                totalScore /= maxPossible;

            return Math.Min(1.0, Math.Max(0.0, totalScore));
        }

        /// <summary>
        /// Each check is evaluated independently and added in a fixed order, so the list can name
        /// several techniques even when PolymorphicScore is low. Most cuts are 0.3 on the 0..1
        /// scores, entropy is in bits per byte over the whole buffer, and NOP padding must exceed
        /// 15 percent of the bytes. Null input or fewer than 32 bytes gives an empty list.
        /// </summary>
        public List<string> DetectedTechniques(byte[] code, PeInfo pe)
        {
            var techniques = new List<string>();

            if (code == null || code.Length < 32) return techniques;

            if (DetectXorLoops(code) > 0.3) techniques.Add("XOR decryption loop");
            if (DetectRollingKey(code) > 0.3) techniques.Add("Rolling key cipher");
            if (DetectSelfModifying(code, pe) > 0.3) techniques.Add("Self-modifying code");
            if (DetectEngineGadgets(code) > 0.3) techniques.Add("Polymorphic engine gadgets");
            if (CalculateSectionEntropy(code, 0, code.Length) > 7.0) techniques.Add("High entropy code section");
            // Example: a 200-byte buffer needs at least 31 bytes accepted by IsNop, since 30 is
            // not more than 200 * 0.15.
            if (CountNops(code) > code.Length * 0.15) techniques.Add("Excessive NOP padding");
            if (DetectDecryptionStub(code)) techniques.Add("Decryption stub detected");
            if (DetectRegisterShuffling(code)) techniques.Add("Register shuffling");
            if (DetectJunkInsertion(code) > 0.3) techniques.Add("Junk code insertion");
            if (DetectEquivalentInstructions(code)) techniques.Add("Instruction substitution");

            return techniques;
        }

        /// <summary>
        /// Builds a shorter canonical form by dropping bytes IsNop accepts, dropping any 0x8D byte
        /// together with the next byte when that next byte masked with 0xC7 is zero, and passing
        /// every other byte through MapRegister. Bytes are read one at a time with no instruction
        /// decoding, so operand bytes that fall in these ranges are treated the same way. The
        /// output is never longer than the input, which keeps AnalyzeNormalized's reduction ratio
        /// at 0 or above.
        /// </summary>
        public byte[] NormalizeCode(byte[] code)
        {
            if (code == null || code.Length == 0) return new byte[0];

            var normalized = new List<byte>();
            var i = 0;

            while (i < code.Length)
            {
                if (IsNop(code[i]))
                {
                    i++;
                    continue;
                }

                // The i + 1 check keeps a 0x8D in the last position from reading past the end;
                // such a byte is kept and goes through MapRegister.
                if (i + 1 < code.Length && code[i] == 0x8D && (code[i + 1] & 0xC7) == 0x00)
                {
                    i += 2;
                    continue;
                }

                var opcode = MapRegister(code[i]);
                normalized.Add(opcode);
                i++;
            }

            return normalized.ToArray();
        }

        /// <summary>
        /// With PE data the buffer is ignored and the maximum over pe.SectionEntropies is banded
        /// instead, so an empty dictionary scores 0. The bands match CalculateEntropyScore; for
        /// example, a 7.2 maximum scores 0.8.
        /// </summary>
        private double AnalyzeEntropySections(byte[] code, PeInfo pe)
        {
            if (pe == null) return CalculateEntropyScore(code);

            var maxSectionEntropy = 0.0;
            foreach (var kvp in pe.SectionEntropies)
            {
                if (kvp.Value > maxSectionEntropy)
                    maxSectionEntropy = kvp.Value;
            }

            if (maxSectionEntropy > 7.5) return 1.0;
            if (maxSectionEntropy > 7.0) return 0.8;
            if (maxSectionEntropy > 6.5) return 0.5;
            if (maxSectionEntropy > 6.0) return 0.3;
            return 0.0;
        }

        /// <summary>
        /// Band boundaries are exclusive, so an entropy of exactly 7.5 scores 0.8, not 1.0.
        /// </summary>
        private double CalculateEntropyScore(byte[] data)
        {
            var entropy = CalculateSectionEntropy(data, 0, data.Length);
            if (entropy > 7.5) return 1.0;
            if (entropy > 7.0) return 0.8;
            if (entropy > 6.5) return 0.5;
            if (entropy > 6.0) return 0.3;
            return 0.0;
        }

        /// <summary>
        /// Counts masked pattern hits and loop-like bytes in one pass; start positions stop below
        /// Length - 2, so the final two bytes never begin a match. With both counts nonzero, XOR
        /// hits saturate at 10 for 0.6 and loop hits at 5 for 0.4, so 4 and 2 give 0.24 + 0.16 =
        /// 0.40. With no loop bytes, more than 3 XOR hits still score count / 10, so 12 hits give
        /// 1.0 while 3 give 0.
        /// </summary>
        private double DetectXorLoops(byte[] code)
        {
            var xorCount = 0;
            var loopCount = 0;

            for (var i = 0; i < code.Length - 2; i++)
            {
                foreach (var pattern in XorLoopPatterns)
                {
                    if (i + pattern.Length <= code.Length)
                    {
                        var match = true;
                        for (var j = 0; j < pattern.Length; j++)
                        {
                            if ((code[i + j] & 0xFE) != (pattern[j] & 0xFE))
                            {
                                match = false;
                                break;
                            }
                        }
                        // No two entries are equal after masking, so one instruction is counted
                        // once.
                        if (match) xorCount++;
                    }
                }

                // Any 0xE0, 0xE1 or 0xE2 byte counts, as does a 0x75 or 0x7F followed by a byte
                // with its high bit set.
                if (code[i] == 0xE2 || code[i] == 0xE0 || code[i] == 0xE1) loopCount++;
                if (i + 1 < code.Length && code[i] == 0x75 && (code[i + 1] & 0x80) != 0) loopCount++;
                if (i + 1 < code.Length && code[i] == 0x7F && (code[i + 1] & 0x80) != 0) loopCount++;
            }

            if (xorCount > 0 && loopCount > 0)
            {
                var density = (double)Math.Min(xorCount, 10) / 10.0 * 0.6 +
                              (double)Math.Min(loopCount, 5) / 5.0 * 0.4;
                return Math.Min(1.0, density);
            }

            if (xorCount > 3) return Math.Min(1.0, (double)xorCount / 10.0);
            return 0.0;
        }

        /// <summary>
        /// Exact matches at every start below Length - 2, divided by 5 and capped, so 3 hits score
        /// 0.6 and 5 or more score 1.0.
        /// </summary>
        private double DetectRollingKey(byte[] code)
        {
            var rollingCount = 0;

            for (var i = 0; i < code.Length - 2; i++)
            {
                foreach (var pattern in RollingKeyPatterns)
                {
                    if (i + pattern.Length <= code.Length)
                    {
                        var match = true;
                        for (var j = 0; j < pattern.Length; j++)
                        {
                            if (code[i + j] != pattern[j])
                            {
                                match = false;
                                break;
                            }
                        }
                        if (match) rollingCount++;
                    }
                }
            }

            return Math.Min(1.0, (double)rollingCount / 5.0);
        }

        /// <summary>
        /// Pattern hits are divided by 8; then each section named .text or code, compared
        /// case-insensitively, whose entry in SectionEntropies exceeds 7.0 adds 0.2. Example: 4
        /// hits give 0.5, and one such section raises that to 0.7; the final Math.Min caps anything
        /// above 1.0. A matching section with no entropy entry adds nothing.
        /// </summary>
        private double DetectSelfModifying(byte[] code, PeInfo pe)
        {
            var selfModCount = 0;

            for (var i = 0; i < code.Length - 3; i++)
            {
                foreach (var pattern in SelfModifyPatterns)
                {
                    if (i + pattern.Length <= code.Length)
                    {
                        var match = true;
                        for (var j = 0; j < pattern.Length; j++)
                        {
                            if (code[i + j] != pattern[j])
                            {
                                match = false;
                                break;
                            }
                        }
                        if (match) selfModCount++;
                    }
                }
            }

            var patternScore = Math.Min(1.0, (double)selfModCount / 8.0);

            if (pe != null)
            {
                foreach (var kvp in pe.Sections)
                {
                    var name = kvp.ToLowerInvariant();
                    if (name == ".text" || name == "code")
                    {
                        double entropy;
                        if (pe.SectionEntropies.TryGetValue(kvp, out entropy))
                        {
                            if (entropy > 7.0) patternScore += 0.2;
                        }
                    }
                }
            }

            return Math.Min(1.0, patternScore);
        }

        /// <summary>
        /// Start positions run below Length - 6 and every gadget is six bytes, so a gadget ending
        /// on the last byte is not counted; each hit adds one third.
        /// </summary>
        private double DetectEngineGadgets(byte[] code)
        {
            var gadgetCount = 0;

            for (var i = 0; i < code.Length - 6; i++)
            {
                foreach (var gadget in EngineGadgets)
                {
                    if (i + gadget.Length <= code.Length)
                    {
                        var match = true;
                        for (var j = 0; j < gadget.Length; j++)
                        {
                            if (code[i + j] != gadget[j])
                            {
                                match = false;
                                break;
                            }
                        }
                        if (match) gadgetCount++;
                    }
                }
            }

            return Math.Min(1.0, (double)gadgetCount / 3.0);
        }

        /// <summary>
        /// Scores how much NormalizeCode strips away: 100 bytes normalized to 70 give a ratio of
        /// 0.3 and a score of 0.7. A buffer that normalizes to nothing returns 0, not the top
        /// score.
        /// </summary>
        private double AnalyzeNormalized(byte[] code)
        {
            var normalized = NormalizeCode(code);
            if (normalized.Length == 0) return 0.0;

            var reductionRatio = 1.0 - ((double)normalized.Length / code.Length);

            if (reductionRatio > 0.4) return 1.0;
            if (reductionRatio > 0.25) return 0.7;
            if (reductionRatio > 0.15) return 0.4;
            return 0.0;
        }

        /// <summary>
        /// Looks only at the first 512 bytes, and the loop stops one byte short of that window.
        /// Bytes 0x30 to 0x37 and 0x80 to 0x87 count as XOR operations, and a byte equal to 0x00 or
        /// 0x04 under mask 0xC7 counts toward branchCount. One byte can raise both counts, since
        /// 0x30 masked with 0xC7 is 0x00. True needs at least two, one and two hits respectively.
        /// </summary>
        private bool DetectDecryptionStub(byte[] code)
        {
            var maxCheck = Math.Min(512, code.Length);
            var xorOps = 0;
            var loops = 0;
            var branchCount = 0;

            for (var i = 0; i < maxCheck - 1; i++)
            {
                if ((code[i] & 0xF8) == 0x30 || (code[i] & 0xF8) == 0x80) xorOps++;
                if (code[i] == 0xE2 || code[i] == 0xE0 || code[i] == 0xE1) loops++;
                if ((code[i] & 0xC7) == 0x04 || (code[i] & 0xC7) == 0x00) branchCount++;
            }

            return xorOps >= 2 && loops >= 1 && branchCount >= 2;
        }

        /// <summary>
        /// nopCount takes bytes 0x91 to 0x97 and 0x87; movCount takes 0x89 or 0x8B followed by a
        /// byte whose top two bits are both set. True with three of the former, or with one of the
        /// former and five of the latter.
        /// </summary>
        private bool DetectRegisterShuffling(byte[] code)
        {
            var nopCount = 0;
            var movCount = 0;

            for (var i = 0; i < code.Length - 1; i++)
            {
                if ((code[i] & 0xF8) == 0x90 && code[i] != 0x90) nopCount++;
                if (code[i] == 0x87) nopCount++;
                if (code[i] == 0x89 || code[i] == 0x8B)
                {
                    if (i + 1 < code.Length && (code[i + 1] & 0xC0) == 0xC0) movCount++;
                }
            }

            return nopCount >= 3 || (nopCount >= 1 && movCount >= 5);
        }

        /// <summary>
        /// Each listed adjacent byte pair counts once and each 0xF5, 0xF8 or 0xF9 byte counts on
        /// its own; ten hits give 1.0. The loop ends below Length - 3, which keeps code[i + 1] in
        /// range.
        /// </summary>
        private double DetectJunkInsertion(byte[] code)
        {
            var junkCount = 0;

            for (var i = 0; i < code.Length - 3; i++)
            {
                if (code[i] == 0x50 && code[i + 1] == 0x58) junkCount++;
                if (code[i] == 0x51 && code[i + 1] == 0x59) junkCount++;
                if (code[i] == 0x52 && code[i + 1] == 0x5A) junkCount++;
                if (code[i] == 0x53 && code[i + 1] == 0x5B) junkCount++;
                if (code[i] == 0x60 && code[i + 1] == 0x61) junkCount++;
                if (code[i] == 0x9C && code[i + 1] == 0x9D) junkCount++;
                if (code[i] == 0xF8 || code[i] == 0xF9 || code[i] == 0xF5) junkCount++;
            }

            return Math.Min(1.0, (double)junkCount / 10.0);
        }

        /// <summary>
        /// Counts three byte shapes: 0x83, then a byte whose bits 3 to 5 equal binary 101, then a
        /// zero byte; 0x6B whose byte two positions ahead is 0x01; and 0x8D whose next byte has top
        /// bits 01 and equal low and middle three-bit fields. Three hits in total return true.
        /// </summary>
        private bool DetectEquivalentInstructions(byte[] code)
        {
            var equivalentCount = 0;

            for (var i = 0; i < code.Length - 2; i++)
            {
                if (code[i] == 0x83 && i + 2 < code.Length && (code[i + 1] & 0x38) == 0x28 && code[i + 2] == 0x00) equivalentCount++;
                if (code[i] == 0x6B && i + 2 < code.Length && code[i + 2] == 0x01) equivalentCount++;
                if (code[i] == 0x8D && i + 1 < code.Length)
                {
                    var modrm = code[i + 1];
                    // Example: for 0x40 the top bits are 01 and both fields are 0, so it counts;
                    // 0x41 does not, because its low field is 1 and its middle field is 0.
                    if ((modrm & 0xC0) == 0x40 && (modrm & 0x07) == ((modrm >> 3) & 0x07)) equivalentCount++;
                }
            }

            return equivalentCount >= 3;
        }

        /// <summary>
        /// Shannon entropy in bits per byte over the range, from 0 for one repeated value up to 8
        /// when all 256 values occur equally often. The end is clamped to the array, so an overlong
        /// length measures to the end, and an offset at or past the end yields 0.
        /// </summary>
        private double CalculateSectionEntropy(byte[] data, int offset, int length)
        {
            if (data == null || length <= 0) return 0.0;

            var end = Math.Min(offset + length, data.Length);
            var len = end - offset;
            if (len <= 0) return 0.0;

            var freq = new int[256];
            for (var i = offset; i < end; i++) freq[(int)data[i]]++;

            var entropy = 0.0;
            for (var i = 0; i < 256; i++)
            {
                if (freq[i] == 0) continue;
                var p = (double)freq[i] / len;
                entropy -= p * Math.Log(p, 2.0);
            }

            return entropy;
        }

        /// <summary>
        /// Only 0x90 qualifies; NormalizeCode, CountNops and the NOP-padding check all rest on this
        /// one test.
        /// </summary>
        private bool IsNop(byte opcode) => opcode == 0x90;

        private int CountNops(byte[] code)
        {
            var count = 0;
            for (var i = 0; i < code.Length; i++) if (IsNop(code[i])) count++;
            return count;
        }

        /// <summary>
        /// Collapses each block of eight values starting at 0x40, 0x48, 0x50 and 0x58 to its first
        /// value, and 0x91 to 0x97 to 0x91, so sequences that differ only within those blocks
        /// normalize alike.
        /// </summary>
        private byte MapRegister(byte opcode)
        {
            if (opcode >= 0x50 && opcode <= 0x57) return 0x50;
            if (opcode >= 0x58 && opcode <= 0x5F) return 0x58;
            if (opcode >= 0x40 && opcode <= 0x47) return 0x40;
            if (opcode >= 0x48 && opcode <= 0x4F) return 0x48;
            if (opcode >= 0x91 && opcode <= 0x97) return 0x91;
            return opcode;
        }
    }
}
