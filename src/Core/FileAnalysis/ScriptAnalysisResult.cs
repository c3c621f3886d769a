using System.Collections.Generic;

namespace Quarivio.Core.FileAnalysis
{
    public class ScriptAnalysisResult
    {
        public string OriginalCode { get; set; }
        public string DeobfuscatedCode { get; set; }
        public double ObfuscationScore { get; set; }
        public List<string> SuspiciousPatterns { get; set; }
        public List<string> ExtractedUrls { get; set; }
        public List<string> ExtractedIps { get; set; }
        public bool HasDownloader { get; set; }
        public bool HasExecution { get; set; }

        public ScriptAnalysisResult()
        {
            OriginalCode = string.Empty;
            DeobfuscatedCode = string.Empty;
            SuspiciousPatterns = new List<string>();
            ExtractedUrls = new List<string>();
            ExtractedIps = new List<string>();
        }
    }
}
