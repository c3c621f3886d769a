/*
 * Estimates whether a PE file has been packed or protected and, if so, by which tool, returning a
 * name, a type and a confidence between 0 and 1. GetPackerType reads the file and QuickParsePe
 * pulls section names and per-section byte entropy from the headers. Identify then combines
 * byte-pattern hits, section-name hits and three header heuristics. The signature list and
 * section-name table are built once in the constructor and only read afterwards. IsPacked and
 * PackingConfidence each rerun the whole read-and-parse path for the path they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Models;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Holds the fixed signature and section-name tables. Identify works on in-memory bytes and a
    /// PeInfo, while the path-based methods build the PeInfo themselves.
    /// </summary>
    public class PackerIdentifier
    {
        /// <summary>
        /// Filled in LoadSignatures order, and Identify walks it in that order, so for a given
        /// packer name the first added signature with a known type decides the reported type.
        /// </summary>
        private readonly List<PackerSignature> _signatures;
        /// <summary>
        /// Maps a packer name to fragments that are searched for as case-insensitive substrings of
        /// each section name; the key is the name that section-name hits are counted under.
        /// </summary>
        private readonly Dictionary<string, string[]> _sectionNames;
        /// <summary>
        /// Import names that CheckMinimalImports looks for; each import is tested by substring, so
        /// an import whose text contains one of these, in any case, counts as a hit.
        /// </summary>
        private readonly HashSet<string> _minimalImports;

        public PackerIdentifier()
        {
            _signatures = new List<PackerSignature>();
            _sectionNames = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            _minimalImports = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "LoadLibraryA", "LoadLibraryW", "LoadLibraryExA", "LoadLibraryExW",
                "GetProcAddress", "VirtualAlloc", "VirtualProtect", "VirtualFree"
            };
            // Both tables must be filled before Identify runs, and neither is changed after
            // construction.
            LoadSignatures();
            LoadSectionNamePatterns();
        }

        /// <summary>
        /// Patterns are substrings, so a short entry such as ".vmp" also hits ".vmp0", and one
        /// section can produce several hits: a ".vmp0" section adds two VMProtect matches.
        /// </summary>
        private void LoadSectionNamePatterns()
        {
            _sectionNames["UPX"] = new[] { "UPX0", "UPX1", "UPX2", "UPX!" };
            _sectionNames["VMProtect"] = new[] { ".vmp0", ".vmp1", ".vmp2", ".vmp" };
            _sectionNames["ASPack"] = new[] { ".aspack", ".adata" };
            _sectionNames["MPRESS"] = new[] { ".MPRESS1", ".MPRESS2" };
            _sectionNames["PECompact"] = new[] { "PEC2", "PECompact2", "pec1", "pec2", "PEC2MO" };
            _sectionNames["Themida"] = new[] { ".themida", ".winlicen" };
            _sectionNames["Enigma"] = new[] { ".enigma1", ".enigma2" };
            _sectionNames["Obsidium"] = new[] { ".obsfusc", ".obsidiu" };
            _sectionNames["NSPack"] = new[] { ".nsp0", ".nsp1", ".nsp2", "nsp0", "nsp1" };
            _sectionNames["PESpin"] = new[] { ".pespin" };
            _sectionNames["ExeCryptor"] = new[] { ".ecryp", "!EPack" };
            _sectionNames["Armadillo"] = new[] { ".armd" };
            _sectionNames["PELock"] = new[] { ".pelock" };
            _sectionNames["MEW"] = new[] { "MEW" };
            _sectionNames["FSG"] = new[] { "FSG!" };
            _sectionNames["YodaCrypter"] = new[] { ".yP", ".yoda" };
        }

        /// <summary>
        /// Signatures added with offset 0 are tested by PackerSignature.Match, and those with -1
        /// are searched for anywhere in the first 4096 bytes. The name is what Identify tallies;
        /// entries with PackerType.Unknown add to the count but never set the reported type.
        /// </summary>
        private void LoadSignatures()
        {
            AddSig("UPX", PackerType.UPX, new byte[] { 0x55, 0x50, 0x58, 0x21 }, 0, "UPX! header marker");
            AddSig("UPX", PackerType.UPX, new byte[] { 0x60, 0xbe }, 0, "UPX entry point pushad/mov esi");
            AddSig("UPX", PackerType.UPX, new byte[] { 0x55, 0x50, 0x58, 0x30 }, -1, "UPX0 section name");
            AddSig("UPX", PackerType.UPX, new byte[] { 0x55, 0x50, 0x58, 0x31 }, -1, "UPX1 section name");

            AddSig("Themida", PackerType.Themida, new byte[] { 0xB8, 0x00, 0x00, 0x00, 0x00, 0x60, 0x0B, 0xC0 }, 0, "Themida entry point");
            AddSig("Themida", PackerType.Themida, new byte[] { 0x83, 0xEC, 0x04, 0x50, 0x53 }, 0, "Themida variant entry");
            AddSig("Themida", PackerType.Themida, new byte[] { 0xEB, 0x01, 0x00, 0xEB, 0x01 }, -1, "Themida obfuscation");

            AddSig("VMProtect", PackerType.VMProtect, new byte[] { 0x68, 0x00, 0x00, 0x00, 0x00, 0xE8 }, 0, "VMProtect push/call entry");
            AddSig("VMProtect", PackerType.VMProtect, new byte[] { 0x2E, 0x76, 0x6D, 0x70 }, -1, ".vmp section marker");
            AddSig("VMProtect", PackerType.VMProtect, new byte[] { 0x9C, 0x60, 0x68 }, 0, "VMProtect pushfd/pushad");

            AddSig("ASPack", PackerType.ASPack, new byte[] { 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5D, 0x81, 0xED }, 0, "ASPack entry point");
            AddSig("ASPack", PackerType.ASPack, new byte[] { 0x60, 0xEB, 0x03, 0x5D, 0xFF, 0xE5 }, 0, "ASPack 2.x entry");
            AddSig("ASPack", PackerType.ASPack, new byte[] { 0x2E, 0x61, 0x73, 0x70, 0x61, 0x63, 0x6B }, -1, ".aspack section");

            AddSig("PECompact", PackerType.PECompact, new byte[] { 0xB8, 0x00, 0x00, 0x00, 0x00, 0x50, 0x64, 0xFF, 0x35 }, 0, "PECompact entry point");
            AddSig("PECompact", PackerType.PECompact, new byte[] { 0x50, 0x45, 0x43, 0x32 }, -1, "PEC2 section name");
            AddSig("PECompact", PackerType.PECompact, new byte[] { 0x50, 0x45, 0x43, 0x6F, 0x6D, 0x70, 0x61, 0x63, 0x74, 0x32 }, -1, "PECompact2 marker");

            AddSig("MPRESS", PackerType.MPRESS, new byte[] { 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x58, 0x05 }, 0, "MPRESS entry point");
            AddSig("MPRESS", PackerType.MPRESS, new byte[] { 0x2E, 0x4D, 0x50, 0x52, 0x45, 0x53, 0x53 }, -1, ".MPRESS section");

            AddSig("Enigma", PackerType.Enigma, new byte[] { 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5D, 0x83, 0xED, 0x06 }, 0, "Enigma Protector entry");
            AddSig("Enigma", PackerType.Enigma, new byte[] { 0x45, 0x6E, 0x69, 0x67, 0x6D, 0x61 }, -1, "Enigma string marker");

            AddSig("Armadillo", PackerType.Armadillo, new byte[] { 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5D, 0x50, 0x51 }, 0, "Armadillo entry point");
            AddSig("Armadillo", PackerType.Armadillo, new byte[] { 0x55, 0x8B, 0xEC, 0x6A, 0xFF, 0x68 }, 0, "Armadillo variant entry");

            AddSig("ExeCryptor", PackerType.ExeCryptor, new byte[] { 0xE8, 0x24, 0x00, 0x00, 0x00, 0x8B, 0x4C, 0x24, 0x0C }, 0, "ExeCryptor entry");
            AddSig("ExeCryptor", PackerType.ExeCryptor, new byte[] { 0x51, 0x55, 0x8B, 0xEC, 0x83 }, 0, "ExeCryptor variant");

            AddSig("PELock", PackerType.PELock, new byte[] { 0xEB, 0x02, 0xC7, 0x85, 0x1E, 0xEB, 0x03 }, 0, "PELock entry point");
            AddSig("PELock", PackerType.PELock, new byte[] { 0xEB, 0x01, 0x68, 0xEB, 0x01 }, 0, "PELock variant");

            AddSig("Obsidium", PackerType.Obsidium, new byte[] { 0xEB, 0x02, 0x00, 0x00, 0xE8 }, 0, "Obsidium entry point");
            AddSig("Obsidium", PackerType.Obsidium, new byte[] { 0xEB, 0x04, 0x00, 0x00, 0x00, 0x00, 0xE8 }, 0, "Obsidium variant");

            AddSig("NSPack", PackerType.Unknown, new byte[] { 0x9C, 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xB8 }, 0, "NSPack entry point");
            AddSig("NSPack", PackerType.Unknown, new byte[] { 0x6E, 0x73, 0x70, 0x30 }, -1, "nsp0 section marker");

            AddSig("MEW", PackerType.Unknown, new byte[] { 0xBE, 0x00, 0x00, 0x00, 0x00, 0xAD, 0x50, 0xFF, 0x76, 0x34 }, 0, "MEW 11 entry");
            AddSig("MEW", PackerType.Unknown, new byte[] { 0xE9, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x4D, 0x45, 0x57 }, -1, "MEW marker");

            AddSig("FSG", PackerType.Unknown, new byte[] { 0x87, 0x25, 0x00, 0x00, 0x00, 0x00, 0x61, 0x94, 0x55 }, 0, "FSG 1.33 entry");
            AddSig("FSG", PackerType.Unknown, new byte[] { 0xBE, 0x00, 0x00, 0x00, 0x00, 0xBF, 0x00, 0x00, 0x00, 0x00, 0xBB }, 0, "FSG 2.0 entry");

            AddSig("YodaCrypter", PackerType.Unknown, new byte[] { 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5D, 0x81, 0xED, 0x00, 0x00, 0x00, 0x00, 0xB9 }, 0, "Yoda's Crypter entry");
            AddSig("YodaCrypter", PackerType.Unknown, new byte[] { 0x2E, 0x79, 0x50 }, -1, ".yP section name");

            AddSig("PESpin", PackerType.Unknown, new byte[] { 0xEB, 0x01, 0x68, 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00 }, 0, "PESpin entry point");
            AddSig("tElock", PackerType.Unknown, new byte[] { 0xE9, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x74, 0x45 }, -1, "tElock marker");
            AddSig("Petite", PackerType.Unknown, new byte[] { 0xB8, 0x00, 0x00, 0x00, 0x00, 0x66, 0x9C, 0x60, 0x50 }, 0, "Petite entry point");
            AddSig("RLPack", PackerType.Unknown, new byte[] { 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x8B, 0x44, 0x24, 0x24 }, 0, "RLPack entry");
            AddSig("PackMan", PackerType.Unknown, new byte[] { 0x0F, 0x85, 0x00, 0x00, 0x00, 0x00, 0x8D, 0xB5 }, 0, "PackMan entry");
            AddSig("BeRoEXEPacker", PackerType.Unknown, new byte[] { 0xBA, 0x00, 0x00, 0x00, 0x00, 0x8D, 0xB2 }, 0, "BeRo EXE Packer entry");
            AddSig("NsPack", PackerType.Unknown, new byte[] { 0x9C, 0x60, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xB8, 0x07 }, 0, "NsPack 3.x entry");
            AddSig("JDPack", PackerType.Unknown, new byte[] { 0x60, 0xE8, 0x22, 0x00, 0x00, 0x00 }, 0, "JDPack entry");
            AddSig("PCGuard", PackerType.Unknown, new byte[] { 0xFC, 0x55, 0x50, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x5D, 0x60, 0xE8 }, 0, "PC Guard entry");
        }

        /// <summary>
        /// An offset of -1 is the only thing that marks a signature as a wildcard search.
        /// </summary>
        private void AddSig(string name, PackerType type, byte[] pattern, int offset, string description)
        {
            _signatures.Add(new PackerSignature
            {
                Name = name,
                Type = type,
                Pattern = pattern,
                Offset = offset,
                Description = description,
                IsWildcard = offset == -1
            });
        }

        /// <summary>
        /// Returns a "None" result with confidence 0 for null or sub-64-byte input, and again when
        /// nothing matched and no heuristic fired. Otherwise the packer name with the most hits
        /// wins, and its confidence combines that hit count with the heuristics. Example: two UPX
        /// hits plus high entropy give 0.4 + 0.2 = 0.6.
        /// </summary>
        public PackerResult Identify(byte[] fileData, PeInfo pe)
        {
            if (fileData == null || fileData.Length < 64)
                return new PackerResult { PackerName = "None", Type = PackerType.None, Confidence = 0 };

            var matches = new List<PackerMatch>();

            foreach (var sig in _signatures)
            {
                // Wildcard signatures are only searched for in the first 4096 bytes, or the whole
                // file if it is shorter, which bounds the scan to a fixed window regardless of
                // file size.
                if (sig.IsWildcard || sig.Offset == -1)
                {
                    int scanLimit = Math.Min(fileData.Length, 4096);
                    if (sig.MatchAnywhere(fileData, 0, scanLimit))
                    {
                        matches.Add(new PackerMatch { Signature = sig, Source = "byte_pattern" });
                    }
                }
                else
                {
                    if (sig.Match(fileData))
                    {
                        matches.Add(new PackerMatch { Signature = sig, Source = "entry_point" });
                    }
                }
            }

            // Section-name hits need a parsed section list. With a null pe only byte patterns
            // apply, since all three heuristic checks return false on null.
            if (pe != null && pe.Sections != null)
            {
                foreach (var pair in _sectionNames)
                {
                    foreach (string sectionName in pair.Value)
                    {
                        // Every pattern is compared against every section, so one section can add
                        // several hits and a file with many sections can outweigh byte-pattern
                        // evidence in the tally.
                        foreach (string sectionInPe in pe.Sections)
                        {
                            if (sectionInPe.IndexOf(sectionName, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                matches.Add(new PackerMatch
                                {
                                    Signature = new PackerSignature { Name = pair.Key, Description = "Section name: " + sectionInPe },
                                    Source = "section_name"
                                });
                            }
                        }
                    }
                }
            }

            bool hasMinimalImports = CheckMinimalImports(pe);
            bool hasHighEntropy = CheckHighEntropy(pe);
            bool epInUnusualSection = CheckEntryPointSection(pe);

            if (matches.Count == 0 && !hasMinimalImports && !hasHighEntropy && !epInUnusualSection)
            {
                return new PackerResult { PackerName = "None", Type = PackerType.None, Confidence = 0 };
            }

            // Counts are keyed case-insensitively, so the "NSPack" and "NsPack" signatures and the
            // "NSPack" section entry all add to one tally.
            var packerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var match in matches)
            {
                string name = match.Signature.Name;
                if (packerCounts.ContainsKey(name))
                    packerCounts[name]++;
                else
                    packerCounts[name] = 1;
            }

            string bestPackerName = "Unknown";
            int bestCount = 0;
            // Only a strictly greater count replaces the leader, so on a tie the name reached
            // first in the dictionary's enumeration is kept.
            foreach (var kvp in packerCounts)
            {
                if (kvp.Value > bestCount)
                {
                    bestCount = kvp.Value;
                    bestPackerName = kvp.Key;
                }
            }

            // CalculateConfidence uses the leader's count, not the total number of matches, so
            // hits for other packers do not raise the score.
            double confidence = CalculateConfidence(bestCount, hasMinimalImports, hasHighEntropy, epInUnusualSection);

            PackerType type = PackerType.Unknown;
            foreach (var match in matches)
            {
                if (match.Signature.Name.Equals(bestPackerName, StringComparison.OrdinalIgnoreCase) && match.Signature.Type != PackerType.Unknown)
                {
                    type = match.Signature.Type;
                    break;
                }
            }

            // With no matches bestCount is 0, and this path replaces the earlier score with its
            // own weights. Entropy alone gives 0.35, which stays below the 0.4 packed threshold,
            // while entropy plus minimal imports gives 0.6.
            if (matches.Count == 0 && (hasMinimalImports || hasHighEntropy || epInUnusualSection))
            {
                bestPackerName = "Unknown Packer";
                confidence = 0;
                if (hasMinimalImports) confidence += 0.25;
                if (hasHighEntropy) confidence += 0.35;
                if (epInUnusualSection) confidence += 0.20;
            }

            // Math.Min caps the score at 1.0; without it the matched path can reach 1.05 (0.6 +
            // 0.15 + 0.2 + 0.1). Descriptions lists every match in collection order, including
            // those of packers that lost the tally.
            return new PackerResult
            {
                PackerName = bestPackerName,
                Type = type,
                Confidence = Math.Min(1.0, confidence),
                MatchCount = matches.Count,
                HasMinimalImports = hasMinimalImports,
                HasHighEntropy = hasHighEntropy,
                EntryPointInUnusualSection = epInUnusualSection,
                Descriptions = matches.Select(m => m.Signature.Description).ToList()
            };
        }

        /// <summary>
        /// Reads at most 16 MiB through FileAnalysisPathGuard, parses the headers and runs
        /// Identify. Any exception becomes a boundary result instead of propagating, so callers
        /// always get a PackerResult.
        /// </summary>
        public PackerResult GetPackerType(string path)
        {
            try
            {
                byte[] data = FileAnalysisPathGuard.ReadStableRegularFile(
                    path,
                    16 * 1024 * 1024);

                PeInfo pe = QuickParsePe(data);
                return Identify(data, pe);
            }
            catch (FileAnalysisException ex)
            {
                return CreateAnalysisBoundaryResult(ex.Reason.ToString());
            }
            catch (Exception ex)
            {
                return CreateAnalysisBoundaryResult(ex.GetType().Name);
            }
        }

        /// <summary>
        /// A boundary result has confidence 1.0, type Unknown and HasHighEntropy set, so IsPacked
        /// reports true for any file that could not be read or parsed here. The detail is either
        /// the guard's reason or the exception type name.
        /// </summary>
        private static PackerResult CreateAnalysisBoundaryResult(string detail)
        {
            return new PackerResult
            {
                PackerName = "Analysis blocked",
                Type = PackerType.Unknown,
                Confidence = 1.0,
                HasHighEntropy = true,
                Descriptions = new List<string>
                {
                    "Analysis boundary: " + detail
                }
            };
        }

        /// <summary>
        /// Repeats the rule in PackerResult.IsPacked, so both must be changed together. The test is
        /// strict, so a score of exactly 0.4, such as two hits for one packer and nothing else,
        /// does not count as packed.
        /// </summary>
        public bool IsPacked(string path)
        {
            PackerResult result = GetPackerType(path);
            return result.Type != PackerType.None && result.Confidence > 0.4;
        }

        /// <summary>
        /// Reads and analyses the file again on every call; a caller needing both the flag and the
        /// score can call GetPackerType once instead.
        /// </summary>
        public double PackingConfidence(string path)
        {
            return GetPackerType(path).Confidence;
        }

        /// <summary>
        /// True for an empty import list and false for more than five imports. Otherwise it is true
        /// only when at least two imports contain one of the listed loader and memory function
        /// names. Example: LoadLibraryA, GetProcAddress and ExitProcess give two hits and return
        /// true.
        /// </summary>
        private bool CheckMinimalImports(PeInfo pe)
        {
            if (pe == null || pe.Imports == null) return false;

            if (pe.Imports.Count > 10)
                return false;

            if (pe.Imports.Count == 0)
                return true;

            int minimalMatchCount = 0;
            foreach (string imp in pe.Imports)
            {
                foreach (string minimal in _minimalImports)
                {
                    if (imp.IndexOf(minimal, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        minimalMatchCount++;
                        // The break counts each import at most once, even if it contains several
                        // listed names.
                        break;
                    }
                }
            }

            return pe.Imports.Count <= 5 && minimalMatchCount >= 2;
        }

        /// <summary>
        /// Entropy here is in bits per byte, from 0 to 8. Code sections (.text, code, .code) are
        /// flagged above 6.8 and any section above 7.2, and one section over its threshold is
        /// enough.
        /// </summary>
        private bool CheckHighEntropy(PeInfo pe)
        {
            if (pe == null || pe.SectionEntropies == null) return false;

            foreach (var kvp in pe.SectionEntropies)
            {
                string sectionLower = kvp.Key.ToLowerInvariant();
                if (sectionLower == ".text" || sectionLower == "code" || sectionLower == ".code")
                {
                    if (kvp.Value > 6.8)
                        return true;
                }
                if (kvp.Value > 7.2)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Does not read an entry point. It flags a layout with at least two sections where the
        /// last is not a code section and at least one section has a name outside the standard set.
        /// Example: .text, .rdata, UPX1 returns true; .text, .data, .rsrc returns false.
        /// </summary>
        private bool CheckEntryPointSection(PeInfo pe)
        {
            if (pe == null || pe.Sections == null || pe.Sections.Count == 0) return false;

            if (pe.Sections.Count <= 1) return false;

            string lastSection = pe.Sections[pe.Sections.Count - 1].ToLowerInvariant();
            if (lastSection != ".text" && lastSection != "code" && lastSection != ".code")
            {
                foreach (string section in pe.Sections)
                {
                    string s = section.ToLowerInvariant();
                    if (s != ".text" && s != ".data" && s != ".rdata" && s != ".rsrc" && s != ".reloc" && s != ".bss" && s != "code" && s != ".idata" && s != ".edata")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each hit adds 0.2, up to 0.6 at three hits. Minimal imports then add 0.15, high entropy
        /// 0.2 and the layout check 0.1, and the caller caps the sum at 1.0.
        /// </summary>
        private double CalculateConfidence(int matchCount, bool minimalImports, bool highEntropy, bool unusualEp)
        {
            double confidence = 0;

            confidence += Math.Min(matchCount * 0.2, 0.6);
            if (minimalImports) confidence += 0.15;
            if (highEntropy) confidence += 0.2;
            if (unusualEp) confidence += 0.1;

            return confidence;
        }

        /// <summary>
        /// Sets only validity, bitness, section names and section entropies. When any header check
        /// fails, the PeInfo is returned as its constructor left it.
        /// </summary>
        private PeInfo QuickParsePe(byte[] data)
        {
            var info = new PeInfo();
            if (data == null || data.Length < 64)
                return info;

            if (data[0] != 0x4D || data[1] != 0x5A)
                return info;

            // The DOS header stores the PE header offset at 0x3C, and the 64-byte minimum above
            // guarantees these four bytes exist.
            int peOffset = BitConverter.ToInt32(data, 0x3C);
            // Requiring peOffset + 24 to fall inside the file keeps the signature, machine,
            // section-count and optional-header-size reads below in bounds.
            if (peOffset < 0 || peOffset + 24 >= data.Length)
                return info;

            if (data[peOffset] != 0x50 || data[peOffset + 1] != 0x45)
                return info;

            info.IsValid = true;
            ushort machine = BitConverter.ToUInt16(data, peOffset + 4);
            info.Is64Bit = machine == 0x8664;

            ushort numberOfSections = BitConverter.ToUInt16(data, peOffset + 6);
            ushort sizeOfOptionalHeader = BitConverter.ToUInt16(data, peOffset + 20);

            // Section headers follow the 4-byte signature, the 20-byte file header and the
            // optional header, whose size is read from the file rather than assumed for 32 or 64
            // bit.
            int sectionOffset = peOffset + 24 + sizeOfOptionalHeader;
            info.Sections = new List<string>();
            info.SectionEntropies = new Dictionary<string, double>();

            // Each section header is 40 bytes. The loop stops early when the table runs past the
            // end of the data, so a truncated file yields fewer sections than its header claims.
            for (int i = 0; i < numberOfSections && sectionOffset + 40 <= data.Length; i++, sectionOffset += 40)
            {
                // The 8-byte name field is padded with NULs, which are trimmed; a name that uses
                // all 8 bytes is kept whole.
                string name = System.Text.Encoding.ASCII.GetString(data, sectionOffset, 8).TrimEnd('\0');
                info.Sections.Add(name);

                // The size of raw data and the pointer to raw data sit at +16 and +20 of the
                // section header.
                int rawSize = BitConverter.ToInt32(data, sectionOffset + 16);
                int rawPtr = BitConverter.ToInt32(data, sectionOffset + 20);

                // Entropy is recorded only when the raw data lies wholly inside the file. Sections
                // with the same name overwrite each other's entropy, while Sections keeps both
                // names.
                if (rawPtr > 0 && rawSize > 0 && rawPtr + rawSize <= data.Length)
                {
                    double entropy = CalculateEntropy(data, rawPtr, rawSize);
                    info.SectionEntropies[name] = entropy;
                }
            }

            return info;
        }

        /// <summary>
        /// Shannon entropy of the byte range in bits per byte: a run of one repeated byte gives 0,
        /// and 256 distinct bytes each appearing once give 8. The end is clamped to the array, and
        /// an empty range returns 0.
        /// </summary>
        private double CalculateEntropy(byte[] data, int offset, int length)
        {
            int end = Math.Min(offset + length, data.Length);
            int actualLength = end - offset;
            if (actualLength <= 0) return 0;

            int[] freq = new int[256];
            for (int i = offset; i < end; i++)
                freq[data[i]]++;

            double entropy = 0;
            for (int i = 0; i < 256; i++)
            {
                if (freq[i] > 0)
                {
                    double p = (double)freq[i] / actualLength;
                    entropy -= p * Math.Log(p, 2);
                }
            }

            return entropy;
        }
    }

    /// <summary>
    /// Outcome of one analysis; PackerName, Confidence and the flags are set either by Identify or
    /// by the boundary path.
    /// </summary>
    public class PackerResult
    {
        public string PackerName { get; set; }
        public PackerType Type { get; set; }
        public double Confidence { get; set; }
        public int MatchCount { get; set; }
        public bool HasMinimalImports { get; set; }
        public bool HasHighEntropy { get; set; }
        public bool EntryPointInUnusualSection { get; set; }
        public List<string> Descriptions { get; set; }

        /// <summary>
        /// Starts with an empty name and description list, so neither is null unless a setter
        /// assigns null.
        /// </summary>
        public PackerResult()
        {
            PackerName = string.Empty;
            Descriptions = new List<string>();
        }

        /// <summary>
        /// Packed means a type other than None and a confidence strictly above 0.4, so boundary
        /// results, with confidence 1.0, always pass.
        /// </summary>
        public bool IsPacked
        {
            get { return Type != PackerType.None && Confidence > 0.4; }
        }
    }

    /// <summary>
    /// Pairs a matched signature with how it was found ("byte_pattern", "entry_point" or
    /// "section_name"); the source is not copied into PackerResult.
    /// </summary>
    internal class PackerMatch
    {
        public PackerSignature Signature { get; set; }
        public string Source { get; set; }
    }
}
