using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.Analysis
{
    // ───────────────────────── Classification Result ─────────────────────────

    /// <summary>
    /// Result of ML classification with probability score.
    /// </summary>
    public class ClassificationResult
    {
        /// <summary>Probability that the sample is malware [0, 1].</summary>
        public double MalwareProbability { get; set; }

        /// <summary>Confidence of the prediction [0, 1].</summary>
        public double Confidence { get; set; }

        /// <summary>Predicted class name (e.g., "malware", "benign").</summary>
        public string PredictedClass { get; set; }

        /// <summary>Per-class probabilities.</summary>
        public Dictionary<string, double> ClassProbabilities { get; set; }

        public ClassificationResult()
        {
            ClassProbabilities = new Dictionary<string, double>();
            PredictedClass = "benign";
        }

        /// <summary>Returns true if the result indicates malicious behavior.</summary>
        public bool IsMalware => MalwareProbability >= 0.5;

        /// <summary>Determines severity level from probability thresholds.</summary>
        public Quarivio.Models.ThreatSeverity GetSeverity()
        {
            if (MalwareProbability >= 0.9) return Quarivio.Models.ThreatSeverity.Critical;
            if (MalwareProbability >= 0.75) return Quarivio.Models.ThreatSeverity.High;
            if (MalwareProbability >= 0.5) return Quarivio.Models.ThreatSeverity.Medium;
            return Quarivio.Models.ThreatSeverity.Low;
        }

        /// <summary>
        /// Weighted ensemble combination of multiple classification results.
        /// </summary>
        public static ClassificationResult Combine(ClassificationResult[] results, double[] weights)
        {
            if (results == null || results.Length == 0)
                return new ClassificationResult();

            double sumWeights = 0;
            double weightedProb = 0;

            for (int i = 0; i < results.Length; i++)
            {
                // Missing weights default to 1.0 each, so a shorter weights array still counts
                // every result. E.g. probabilities 0.8 and 0.4 with weights {3} give (2.4+0.4)/4 =
                // 0.7.
                double w = weights != null && i < weights.Length ? weights[i] : 1.0;
                weightedProb += results[i].MalwareProbability * w;
                sumWeights += w;
            }

            // If weights sum to zero or less, the raw weighted sum is kept unnormalized and may
            // fall outside [0, 1].
            if (sumWeights > 0)
                weightedProb /= sumWeights;

            return new ClassificationResult
            {
                MalwareProbability = weightedProb,
                Confidence = results.Average(r => r.Confidence),
                PredictedClass = weightedProb >= 0.5 ? "malware" : "benign",
                ClassProbabilities = { ["malware"] = weightedProb, ["benign"] = 1.0 - weightedProb }
            };
        }
    }

    // ───────────────────────── Neural Network Config ─────────────────────────

    /// <summary>
    /// Configuration for the neural network classifier.
    /// </summary>
    public class NeuralNetworkConfig
    {
        /// <summary>Layer sizes, must start with input dimension and end with output (2 for binary).</summary>
        public int[] LayerSizes { get; set; }

        /// <summary>Learning rate for gradient descent.</summary>
        public double LearningRate { get; set; }

        /// <summary>Momentum coefficient.</summary>
        public double Momentum { get; set; }

        /// <summary>L2 regularization weight decay.</summary>
        public double WeightDecay { get; set; }

        /// <summary>Maximum training epochs.</summary>
        public int MaxEpochs { get; set; }

        /// <summary>Batch size for mini-batch training.</summary>
        public int BatchSize { get; set; }

        /// <summary>Activation function: "relu", "sigmoid", "tanh".</summary>
        public string Activation { get; set; }

        /// <summary>Dropout rate for regularization.</summary>
        public double DropoutRate { get; set; }

        /// <summary>Validation split ratio.</summary>
        public double ValidationSplit { get; set; }

        /// <summary>Early stopping patience epochs.</summary>
        public int EarlyStoppingPatience { get; set; }

        /// <summary>Learning rate decay factor per step.</summary>
        public double LearningRateDecay { get; set; }

        /// <summary>Epochs between learning rate decay.</summary>
        public int LearningRateStepSize { get; set; }

        public NeuralNetworkConfig()
        {
            // The first size must equal the input feature count and the last is 2 for binary
            // output.
            LayerSizes = new[] { 80, 128, 64, 32, 2 };
            LearningRate = 0.001;
            Momentum = 0.9;
            WeightDecay = 0.0001;
            MaxEpochs = 100;
            BatchSize = 32;
            Activation = "relu";
            DropoutRate = 0.3;
            ValidationSplit = 0.15;
            EarlyStoppingPatience = 10;
            // Decay multiplies the rate every LearningRateStepSize epochs, e.g. 0.001 becomes
            // 0.0001 after epoch 30.
            LearningRateDecay = 0.1;
            LearningRateStepSize = 30;
        }
    }

    // ───────────────────────── Decision Tree Node ─────────────────────────

    /// <summary>
    /// Node in a decision tree.
    /// </summary>
    public class DecisionNode
    {
        /// <summary>Feature index used for splitting.</summary>
        public int FeatureIndex { get; set; }

        /// <summary>Threshold value for the split.</summary>
        public double Threshold { get; set; }

        /// <summary>Left child (<= threshold).</summary>
        public DecisionNode Left { get; set; }

        /// <summary>Right child (> threshold).</summary>
        public DecisionNode Right { get; set; }

        /// <summary>Leaf prediction value (not null only for leaf nodes).</summary>
        public double? LeafValue { get; set; }

        /// <summary>True if this is a leaf node.</summary>
        public bool IsLeaf { get; set; }

        /// <summary>Depth of this node in the tree.</summary>
        public int Depth { get; set; }

        /// <summary>Number of samples at this node.</summary>
        public int SampleCount { get; set; }

        /// <summary>Impurity of the node (Gini or gradient sum).</summary>
        public double Impurity { get; set; }

        /// <summary>Information gain achieved by the split.</summary>
        public double ImpurityDecrease { get; set; }

        /// <summary>Predict a value for given feature vector.</summary>
        public double Predict(double[] features)
        {
            if (IsLeaf) return LeafValue ?? 0;

            // Equal to the threshold goes left. A missing child falls back to this node's
            // LeafValue, then 0. The feature index is not range-checked.
            if (features[FeatureIndex] <= Threshold)
                return Left?.Predict(features) ?? LeafValue ?? 0;
            else
                return Right?.Predict(features) ?? LeafValue ?? 0;
        }

        /// <summary>Count total nodes recursively.</summary>
        public int CountNodes()
        {
            int count = 1;
            if (Left != null) count += Left.CountNodes();
            if (Right != null) count += Right.CountNodes();
            return count;
        }

        /// <summary>Maximum depth of this subtree.</summary>
        public int MaxDepth()
        {
            // A leaf counts as depth 1, so a root with two leaf children has MaxDepth 2.
            int leftDepth = Left?.MaxDepth() ?? 0;
            int rightDepth = Right?.MaxDepth() ?? 0;
            return 1 + Math.Max(leftDepth, rightDepth);
        }
    }

    // ───────────────────────── Gradient Boosted Tree Config ─────────────────────────

    /// <summary>
    /// Configuration for the gradient boosted decision tree.
    /// </summary>
    public class TreeConfig
    {
        /// <summary>Maximum tree depth.</summary>
        public int MaxDepth { get; set; }

        /// <summary>Minimum samples required at a leaf node.</summary>
        public int MinSamplesLeaf { get; set; }

        /// <summary>Number of features to sample per split (0 = all).</summary>
        public int NumFeatures { get; set; }

        /// <summary>Number of boosted trees / estimators.</summary>
        public int NumTrees { get; set; }

        /// <summary>Learning rate (shrinkage) for boosting.</summary>
        public double LearningRate { get; set; }

        /// <summary>Minimum impurity decrease required to split.</summary>
        public double MinImpurityDecrease { get; set; }

        /// <summary>Subsampling ratio for each tree (0-1).</summary>
        public double SubsampleRatio { get; set; }

        public TreeConfig()
        {
            MaxDepth = 10;
            MinSamplesLeaf = 5;
            // NumFeatures 0 means every feature is considered at each split.
            NumFeatures = 0; // 0 = use all
            NumTrees = 100;
            LearningRate = 0.1;
            MinImpurityDecrease = 0.0;
            SubsampleRatio = 0.8;
        }
    }
}
