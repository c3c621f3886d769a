using Quarivio.Core.Privacy;

namespace Quarivio.Core
{
    /// <summary>
    /// Verdict on one link: its host, a 0 to 1 threat score, and the risk band the score falls in.
    /// </summary>
    public class LinkAnalysis
    {
        public LinkRisk Risk { get; internal set; }
        public double Score { get; internal set; }
        public string Host { get; internal set; }
    }

    /// <summary>
    /// Rates links found in messages with the web shield's URL categorization: a malware or phishing category
    /// or a score of 0.8 or more is Malicious, a score of 0.4 or more is Suspicious, and anything
    /// else is Safe.
    /// </summary>
    public sealed class MaliciousLinkAnalyzer
    {
        private const double MaliciousScore = 0.8;
        private const double SuspiciousScore = 0.4;

        private readonly WebShieldEngine _webShield = new WebShieldEngine();

        public LinkAnalysis Analyze(string url)
        {
            UrlCategorization categorization = _webShield.CategorizeUrl(url);
            double score = categorization?.ThreatScore ?? 0.0;
            bool hostile = categorization != null &&
                (categorization.Category == UrlCategory.Malware || categorization.Category == UrlCategory.Phishing);
            LinkRisk risk = hostile || score >= MaliciousScore
                ? LinkRisk.Malicious
                : score >= SuspiciousScore ? LinkRisk.Suspicious : LinkRisk.Safe;
            return new LinkAnalysis
            {
                Risk = risk,
                Score = score,
                Host = categorization?.Domain ?? string.Empty
            };
        }
    }
}
