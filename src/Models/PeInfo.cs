/*
 * Holds facts read from a Portable Executable: validity, bitness, DLL and managed flags, signing,
 * compile time, entry point, imports, sections and per-section entropy. Its collections start
 * empty, so a result with IsValid false still has non-null lists.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Models
{
    public class PeInfo
    {
        #region Properties

        public bool IsValid { get; set; }
        public bool Is64Bit { get; set; }
        public bool IsDll { get; set; }
        public bool IsManaged { get; set; }
        public bool HasDebugInfo { get; set; }
        public bool IsSigned { get; set; }
        public DateTime CompileTime { get; set; }
        public string? OriginalFilename { get; set; }
        public uint EntryPoint { get; set; }
        public List<string> Imports { get; set; } = new List<string>();
        public List<string> Sections { get; set; } = new List<string>();
        public Dictionary<string, double> SectionEntropies { get; set; } = new Dictionary<string, double>();
        public List<string> SuspiciousImports { get; set; } = new List<string>();

        #endregion
    }
}
