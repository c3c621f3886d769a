/*
 * One rootkit check finding: description, optional location and severity.
 */
namespace Quarivio.Models
{
    public class RootkitFinding
    {
        #region Properties

        public string Description { get; set; }

        public string? Location { get; set; }

        public ThreatSeverity Severity { get; set; }

        #endregion
    }
}
