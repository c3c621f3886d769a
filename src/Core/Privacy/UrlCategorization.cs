using System.Collections.Generic;
using Quarivio.Core;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Resultado de la categorización de una URL para Quarivio v2.0
    /// </summary>



    public class UrlCategorization
    {
        public string Url { get; set; }
        public string Domain { get; set; }
        public UrlCategory Category { get; set; }
        public bool IsBlocked { get; set; }
        public double ThreatScore { get; set; }
        public string Reason { get; set; }

        /// <summary>
        /// Strings start empty rather than null, so a fresh result can be read or shown without
        /// null checks; Category keeps the enum's default value and IsBlocked stays false until
        /// set.
        /// </summary>
        public UrlCategorization()
        {
            Url = string.Empty;
            Domain = string.Empty;
            Reason = string.Empty;
        }
    }

    /// <summary>
    /// Resultado de reputación de una descarga para Quarivio v2.0
    /// </summary>
    public class DownloadReputation
    {
        public string Url { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public bool IsSafe { get; set; }
        public double RiskScore { get; set; }
        public string Reason { get; set; }

        /// <summary>
        /// Same empty-string defaults; IsSafe starts false with RiskScore 0, so an unfilled result
        /// reads as not safe.
        /// </summary>
        public DownloadReputation()
        {
            Url = string.Empty;
            FileName = string.Empty;
            FileExtension = string.Empty;
            Reason = string.Empty;
        }
    }

    /// <summary>
    /// Resultado del análisis de un script JavaScript para Quarivio v2.0
    /// </summary>
    public class JavaScriptAnalysisResult
    {
        public bool IsMalicious { get; set; }
        public double ThreatScore { get; set; }
        public List<string> Indicators { get; set; }

        /// <summary>
        /// Indicators starts as an empty list, so callers can add to it directly.
        /// </summary>
        public JavaScriptAnalysisResult()
        {
            Indicators = new List<string>();
        }
    }

    /// <summary>
    /// Reglas de bloqueo por categoría
    /// </summary>
    public class BlockingRule
    {
        public UrlCategory Category { get; set; }
        public bool IsBlocked { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so every rule must state both its category and
        /// whether it blocks.
        /// </summary>
        public BlockingRule(UrlCategory category, bool isBlocked)
        {
            Category = category;
            IsBlocked = isBlocked;
        }
    }
}
