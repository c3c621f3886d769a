/*
 * One hardening check: its text, whether the system already complies, and its severity.
 */
namespace Quarivio.Models
{
    public class HardeningRecommendation
    {
        #region Properties

        public string Title { get; set; }
        public string Description { get; set; }
        public bool IsCompliant { get; set; }
        public ThreatSeverity Severity { get; set; }

        #endregion
    }
}
