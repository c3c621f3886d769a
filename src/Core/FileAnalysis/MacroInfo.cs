/*
 * Result for one piece of macro code: the code, matched suspicious patterns, an auto-exec flag, a
 * risk score and its source stream, plus whether analysis stopped early, why, and how many modules
 * and derived bytes were examined. Strings and the list start non-null.
 */
using System.Collections.Generic;

namespace Quarivio.Core.FileAnalysis
{
    public class MacroInfo
    {
        public string Code { get; set; }
        public List<string> SuspiciousPatterns { get; set; }
        public bool HasAutoExec { get; set; }
        public double RiskScore { get; set; }
        public string StreamName { get; set; }
        public bool IsIncomplete { get; set; }
        public string IncompleteReason { get; set; }
        public int ModulesAnalyzed { get; set; }
        public int DerivedBytesAnalyzed { get; set; }

        public MacroInfo()
        {
            Code = string.Empty;
            SuspiciousPatterns = new List<string>();
            StreamName = string.Empty;
            IncompleteReason = string.Empty;
        }
    }
}
