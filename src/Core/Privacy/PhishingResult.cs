/*
 * Outcome of a phishing check on one URL: a numeric score, the verdict, the indicators found and
 * any imitated brand, stamped with the UTC analysis time.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.Privacy
{
    public class PhishingResult
    {
        public string Url { get; set; }
        public double Score { get; set; }
        public bool IsPhishing { get; set; }
        public List<string> Indicators { get; set; }
        public string TargetBrand { get; set; }
        public DateTime AnalyzedAt { get; set; }

        public PhishingResult()
        {
            Url = string.Empty;
            TargetBrand = string.Empty;
            Indicators = new List<string>();
            AnalyzedAt = DateTime.UtcNow;
        }

        public PhishingResult(string url)
        {
            Url = url;
            TargetBrand = string.Empty;
            Indicators = new List<string>();
            AnalyzedAt = DateTime.UtcNow;
        }

        public override string ToString()
        {
            // Score prints with two decimals in the current culture, so a score of 0.876 for an
            // unflagged URL gives "Phishing[0.88] <url> -> SAFE".
            return string.Format("Phishing[{0:F2}] {1} -> {2}",
                Score, Url, IsPhishing ? "PHISHING" : "SAFE");
        }
    }
}
