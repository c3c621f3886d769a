/*
 * Output of a heuristic check: a score, a suspicious flag, indicator strings and a suggested
 * threat type.
 */
using System.Collections.Generic;

namespace Quarivio.Models
{
    public class HeuristicResult
    {
        #region Properties

        public double Score { get; set; }
        public bool IsSuspicious { get; set; }
        public List<string> Indicators { get; set; } = new List<string>();
        public ThreatType SuggestedType { get; set; }

        #endregion
    }
}
