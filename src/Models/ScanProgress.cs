/*
 * Progress snapshot for a running scan: current file, per-outcome counts and percent complete.
 */
namespace Quarivio.Models
{
    public class ScanProgress
    {
        #region Properties

        public string? CurrentFile { get; set; }
        public int FilesScanned { get; set; }
        public int TotalFiles { get; set; }
        public int ThreatsFound { get; set; }
        public int IncompleteFiles { get; set; }
        public int FailedFiles { get; set; }
        public double PercentComplete { get; set; }

        #endregion
    }
}
