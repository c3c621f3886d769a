/*
 * Result record for an image analysis: a detection flag, confidence, method name, estimated
 * payload size, chi-square value and LsbBias figure, incompleteness details, input size, image
 * dimensions and the count of pixel bytes examined. Strings start empty.
 */
namespace Quarivio.Core.FileAnalysis
{
    public class SteganographyResult
    {
        public bool Detected { get; set; }
        public double Confidence { get; set; }
        public string Method { get; set; }
        public long EstimatedPayloadSize { get; set; }
        public double ChiSquareValue { get; set; }
        public double LsbBias { get; set; }
        public bool IsIncomplete { get; set; }
        public string IncompleteReason { get; set; }
        public long InputBytes { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public int AnalyzedPixelBytes { get; set; }

        public SteganographyResult()
        {
            Method = string.Empty;
            IncompleteReason = string.Empty;
        }
    }
}
