using Quarivio.Core.Analysis;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// The product's <see cref="IExecutionSignal"/>, composed from existing signals: the
    /// trusted-publisher check and the local feature extractor and classifier.
    /// </summary>
    public sealed class DefaultExecutionSignal : IExecutionSignal
    {
        /// <summary>
        /// Shared instance, so the feature extractor and classifier are built once and reused.
        /// </summary>
        public static readonly DefaultExecutionSignal Instance = new DefaultExecutionSignal();

        readonly FeatureExtractor _features = new FeatureExtractor();
        readonly GradientBoostClassifier _model = new GradientBoostClassifier();

        /// <summary>
        /// True only when the file is signed by a trusted publisher; any failure answers false
        /// and leaves the decision to the other signals.
        /// </summary>
        public bool IsSignedByTrustedPublisher(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            try
            {
                return SystemSafelist.IsSignedByTrustedPublisher(filePath, out string _);
            }
            catch { return false; }
        }

        /// <summary>
        /// An unreadable or empty input scores as uninformative (0.5): it must not read as
        /// evidence of benignity.
        /// </summary>
        public double ScoreLocalModel(byte[] first4KB)
        {
            if (first4KB == null || first4KB.Length == 0)
                return 0.5;

            try
            {
                // Features come from the header bytes alone, with no parsed PE info passed.
                var vector = _features.ExtractFromPeInfo(null, first4KB);
                if (vector == null || vector.Values == null || vector.Values.Length == 0) return 0.5;

                var prediction = _model.Predict(vector.Values);
                // A missing prediction scores 0.5, not 0, so a model failure is never read as
                // benign.
                return prediction?.MalwareProbability ?? 0.5;
            }
            catch { return 0.5; }
        }
    }
}
