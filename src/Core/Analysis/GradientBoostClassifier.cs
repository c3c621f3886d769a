/*
 * Scores feature rows as "malware" or "benign" by boosting shallow regression trees on the
 * log-odds scale. Train sets a base log-odds from the label frequency. It then fits one tree per
 * round to the residuals of a random row subsample, with a random feature subset at each split,
 * and adds each tree's scaled output to running predictions for every row. Predict adds each
 * stored tree's leaf times its recorded rate to the base and applies the sigmoid. The
 * parameterless constructor fills the model with generated two-level trees so it can predict
 * before Train; the config constructor leaves it empty until Train runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quarivio.Core.Analysis
{
    #region GradientBoostClassifier
    public class GradientBoostClassifier
    {
        /// <summary>
        /// Parallel to _treeLearningRates: tree i is always added together with rate i, and Predict
        /// pairs them by index.
        /// </summary>
        private List<DecisionNode> _trees;
        private TreeConfig _config;
        /// <summary>
        /// Shared by row subsampling and feature sampling with a fixed seed of 42, so the same
        /// data, config and call order give the same trees.
        /// </summary>
        private Random _rng;
        /// <summary>
        /// Base log-odds that every prediction starts from before the trees' contributions are
        /// added.
        /// </summary>
        private double _initialPrediction;
        private int _numFeatures;
        private Dictionary<int, double> _featureImportances;
        private bool _isTrained;
        private List<double> _treeLearningRates;

        public bool IsTrained => _isTrained;

        public GradientBoostClassifier()
        {
            _rng = new Random(42);
            _trees = new List<DecisionNode>();
            _featureImportances = new Dictionary<int, double>();
            _treeLearningRates = new List<double>();
            _config = new TreeConfig
            {
                MaxDepth = 5,
                MinSamplesLeaf = 10,
                NumTrees = 100,
                LearningRate = 0.1,
                SubsampleRatio = 0.8
            };
            _isTrained = false;

            // Must run after _config is assigned, because the generated model reads NumTrees and
            // LearningRate from it.
            InitializeDefaultModel();
        }

        public GradientBoostClassifier(TreeConfig config)
        {
            _rng = new Random(42);
            _trees = new List<DecisionNode>();
            _featureImportances = new Dictionary<int, double>();
            _treeLearningRates = new List<double>();
            // Unlike the parameterless constructor, this builds no default model, so IsTrained
            // stays false and Predict returns the "unknown" result until Train succeeds.
            _config = config ?? new TreeConfig();
            _isTrained = false;
        }

        private double Sigmoid(double x)
        {
            // Clamping to [-500, 500] keeps the Math.Exp argument bounded for extreme raw scores.
            x = Math.Max(-500, Math.Min(500, x));
            return 1.0 / (1.0 + Math.Exp(-x));
        }

        private double LogLoss(double y, double p)
        {
            double eps = 1e-15;
            // Keeps p inside [1e-15, 1 - 1e-15] so neither Math.Log call receives 0. Example: y =
            // 1, p = 0.5 gives ln 2 ≈ 0.693.
            p = Math.Max(eps, Math.Min(1 - eps, p));
            return -(y * Math.Log(p) + (1 - y) * Math.Log(1 - p));
        }

        public void Train(double[][] X, int[] y, TreeConfig config)
        {
            // Null or empty input returns without touching the existing model. y must be at least
            // as long as X, because it is indexed by X's row positions.
            if (X == null || y == null || X.Length == 0) return;

            _config = config ?? _config;
            _numFeatures = X[0].Length;
            _trees.Clear();
            _featureImportances.Clear();
            _treeLearningRates.Clear();

            int n = X.Length;
            int malwareCount = 0;
            for (int i = 0; i < n; i++)
                if (y[i] == 1) malwareCount++;

            // Only labels equal to 1 count as positive; any other value acts as 0.
            double pMalware = (double)malwareCount / n;
            // The clamp keeps the log-odds finite when all labels agree. Example: 30 positives out
            // of 100 give log(0.3 / 0.7) ≈ -0.847, while all positives are clamped to 0.99, giving
            // log 99 ≈ 4.595.
            pMalware = Math.Max(0.01, Math.Min(0.99, pMalware));
            _initialPrediction = Math.Log(pMalware / (1 - pMalware));

            double[] currentPredictions = new double[n];
            for (int i = 0; i < n; i++)
                currentPredictions[i] = _initialPrediction;

            for (int t = 0; t < _config.NumTrees; t++)
            {
                double[] residuals = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double p = Sigmoid(currentPredictions[i]);
                    // Residual y - p is the negative gradient of log loss with respect to the raw
                    // score, so each tree fits the direction that lowers the loss.
                    residuals[i] = y[i] - p;
                }

                // Truncates toward zero. Example: n = 10 and ratio 0.8 give 8 rows. A ratio above
                // 1 makes Array.Copy in SubsampleIndices throw.
                int sampleSize = (int)(n * _config.SubsampleRatio);
                int[] sampleIndices = SubsampleIndices(n, sampleSize);

                double[][] X_sub = new double[sampleSize][];
                double[] residuals_sub = new double[sampleSize];
                for (int i = 0; i < sampleSize; i++)
                {
                    X_sub[i] = X[sampleIndices[i]];
                    residuals_sub[i] = residuals[sampleIndices[i]];
                }

                // The per-split feature count is the truncated square root, at least 1. Example:
                // 80 features give 8.
                int featuresPerSplit = Math.Max(1, (int)Math.Sqrt(_numFeatures));
                DecisionNode tree = BuildRegressionTree(X_sub, residuals_sub, 0, featuresPerSplit);
                _trees.Add(tree);
                _treeLearningRates.Add(_config.LearningRate);

                // The update covers all n rows, not just the subsample, so the next round's
                // residuals reflect every row.
                for (int i = 0; i < n; i++)
                {
                    double pred = tree.Predict(X[i]);
                    currentPredictions[i] += _config.LearningRate * pred;
                }
            }

            ComputeFeatureImportances();
            _isTrained = true;
        }

        /// <summary>
        /// Grows the tree recursively on the rows it receives. A node becomes a leaf at MaxDepth,
        /// at MinSamplesLeaf rows or fewer, when the residual variance is near zero, or when no
        /// split improves on MinImpurityDecrease.
        /// </summary>
        private DecisionNode BuildRegressionTree(double[][] X, double[] residuals, int depth, int featuresPerSplit)
        {
            var node = new DecisionNode { Depth = depth, SampleCount = residuals.Length };

            if (depth >= _config.MaxDepth || residuals.Length <= _config.MinSamplesLeaf)
            {
                node.IsLeaf = true;
                node.LeafValue = ComputeOptimalLeafValue(residuals);
                return node;
            }

            double currentVariance = ComputeVariance(residuals);
            if (currentVariance < 1e-10)
            {
                node.IsLeaf = true;
                node.LeafValue = ComputeOptimalLeafValue(residuals);
                return node;
            }

            node.Impurity = currentVariance;

            // X is non-empty here, because fewer rows would have become a leaf above.
            int[] featureIndices = SampleFeatures(X[0].Length, featuresPerSplit);
            int bestFeature = -1;
            double bestThreshold = 0.0;
            double bestImpurityDecrease = 0.0;

            foreach (int featureIdx in featureIndices)
            {
                // Get all values for this feature
                double[] values = new double[X.Length];
                for (int i = 0; i < X.Length; i++)
                    values[i] = X[i][featureIdx];

                // Sort indices by feature value
                int[] sortedIndices = Enumerable.Range(0, X.Length).OrderBy(i => values[i]).ToArray();

                // Incrementally update statistics for O(n) complexity per feature
                double leftMean = 0;
                double leftM2 = 0;
                double rightResidualSum = 0;
                double rightM2 = 0;

                // Initialize with all samples in right split
                for (int i = 0; i < X.Length; i++)
                {
                    rightResidualSum += residuals[sortedIndices[i]];
                    rightM2 += residuals[sortedIndices[i]] * residuals[sortedIndices[i]];
                }

                int leftCount = 0;
                int rightCount = X.Length;
                double leftVariance = 0;
                double rightVariance = 0;

                // Incrementally update: move samples from right to left
                for (int splitIdx = 0; splitIdx < X.Length - _config.MinSamplesLeaf; splitIdx++)
                {
                    int idx = sortedIndices[splitIdx];

                    // Update left statistics
                    leftMean += residuals[idx];
                    leftM2 += residuals[idx] * residuals[idx];

                    // Update right statistics
                    rightResidualSum -= residuals[idx];
                    rightM2 -= residuals[idx] * residuals[idx];

                    leftCount = splitIdx + 1;
                    rightCount = X.Length - leftCount;

                    // Skip if we can't maintain minimum samples
                    if (leftCount < _config.MinSamplesLeaf)
                        continue;

                    // Skip if current or next value is the same (to avoid duplicate splits)
                    if (splitIdx + 1 < X.Length && Math.Abs(values[sortedIndices[splitIdx]] - values[sortedIndices[splitIdx + 1]]) < 1e-10)
                        continue;

                    // Compute variance incrementally:
                    // var(x) = E(x²) - E(x)²
                    leftVariance = leftM2 / leftCount - (leftMean / leftCount) * (leftMean / leftCount);
                    // Both sides use the one-pass formula from running sums and sums of squares:
                    // leftMean holds a running sum, not a mean, and is divided by leftCount here.
                    rightVariance = rightM2 / rightCount - (rightResidualSum / rightCount) * (rightResidualSum / rightCount);

                    // Weighted average of child variances
                    double weightedVariance = (leftCount * leftVariance + rightCount * rightVariance) / X.Length;
                    double impurityDecrease = currentVariance - weightedVariance;

                    // Strict comparison keeps the first best split met, in feature order from
                    // SampleFeatures and then ascending value order. A split must also beat zero
                    // to count.
                    if (impurityDecrease > bestImpurityDecrease)
                    {
                        bestImpurityDecrease = impurityDecrease;
                        bestFeature = featureIdx;
                        // Midpoint between the last left value and the next value. Example: values
                        // 2 and 4 give threshold 3, and the partition below puts values ≤ 3 on the
                        // left.
                        bestThreshold = (values[sortedIndices[splitIdx]] + values[sortedIndices[splitIdx + 1]]) / 2.0;
                    }
                }
            }

            if (bestFeature < 0 || bestImpurityDecrease <= _config.MinImpurityDecrease)
            {
                node.IsLeaf = true;
                node.LeafValue = ComputeOptimalLeafValue(residuals);
                return node;
            }

            node.FeatureIndex = bestFeature;
            node.Threshold = bestThreshold;
            node.ImpurityDecrease = bestImpurityDecrease;

            // Split data
            var leftX = new List<double[]>();
            var leftResiduals = new List<double>();
            var rightX = new List<double[]>();
            var rightResiduals = new List<double>();

            for (int i = 0; i < X.Length; i++)
            {
                // The `<=` test matches the sweep above, which put every row up to the chosen
                // sorted position on the left.
                if (X[i][bestFeature] <= bestThreshold)
                {
                    leftX.Add(X[i]);
                    leftResiduals.Add(residuals[i]);
                }
                else
                {
                    rightX.Add(X[i]);
                    rightResiduals.Add(residuals[i]);
                }
            }

            node.Left = BuildRegressionTree(leftX.ToArray(), leftResiduals.ToArray(), depth + 1, featuresPerSplit);
            node.Right = BuildRegressionTree(rightX.ToArray(), rightResiduals.ToArray(), depth + 1, featuresPerSplit);

            return node;
        }

        /// <summary>
        /// Returns a one-step Newton leaf value, the residual sum over the summed per-row
        /// curvature. Example: residuals 0.5 and 0.5 give 1.0 / 0.5 = 2.0.
        /// </summary>
        private double ComputeOptimalLeafValue(double[] residuals)
        {
            if (residuals == null || residuals.Length == 0)
                return 0.0;

            // Newton step: sum(residuals) / sum(p * (1 - p)), with p the predicted probability
            double sumResiduals = 0;
            for (int i = 0; i < residuals.Length; i++)
                sumResiduals += residuals[i];

            double hessian = 0;
            for (int i = 0; i < residuals.Length; i++)
            {
                // With labels 0 or 1 and residual r = y - p, p * (1 - p) equals |r| * (1 - |r|),
                // so the hessian is recovered from the residual. Example: residual 0.5 adds 0.25.
                double p = residuals[i];
                hessian += Math.Abs(p) * (1 - Math.Abs(p));
            }

            // If every residual is 0 or ±1 the curvature is zero, and the plain residual sum is
            // returned instead of dividing.
            if (hessian < 1e-10)
                return sumResiduals;

            return sumResiduals / Math.Max(hessian, 1e-10);
        }

        /// <summary>
        /// Population variance, dividing by n. Zero or one value gives 0. Example: [1, 3] has mean
        /// 2 and variance 1.
        /// </summary>
        private double ComputeVariance(double[] values)
        {
            if (values == null || values.Length <= 1) return 0.0;

            double mean = 0;
            for (int i = 0; i < values.Length; i++)
                mean += values[i];
            mean /= values.Length;

            double variance = 0;
            for (int i = 0; i < values.Length; i++)
                variance += (values[i] - mean) * (values[i] - mean);

            return variance / values.Length;
        }

        /// <summary>
        /// Fisher–Yates shuffle of 0..n-1, then the first sampleSize entries, so the indices are
        /// distinct and drawn without replacement. sampleSize must not exceed n.
        /// </summary>
        private int[] SubsampleIndices(int n, int sampleSize)
        {
            int[] indices = Enumerable.Range(0, n).ToArray();

            for (int i = indices.Length - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                int tmp = indices[i];
                indices[i] = indices[j];
                indices[j] = tmp;
            }

            int[] result = new int[sampleSize];
            Array.Copy(indices, result, sampleSize);
            return result;
        }

        private int[] SampleFeatures(int total, int count)
        {
            // Capping count at total lets the loop end, since only total distinct indices exist.
            // Duplicate draws are absorbed by the set until enough distinct indices are collected.
            count = Math.Min(count, total);
            var indices = new HashSet<int>();
            while (indices.Count < count)
                indices.Add(_rng.Next(total));
            return indices.ToArray();
        }

        /// <summary>
        /// x must have the layout the trees were built on, because each tree indexes it by stored
        /// feature positions.
        /// </summary>
        public ClassificationResult Predict(double[] x)
        {
            if (_trees == null || _trees.Count == 0)
            {
                return new ClassificationResult
                {
                    MalwareProbability = 0.5,
                    Confidence = 0.0,
                    PredictedClass = "unknown"
                };
            }

            double rawPrediction = _initialPrediction;

            for (int i = 0; i < _trees.Count; i++)
            {
                double leafValue = _trees[i].Predict(x);
                // Uses the rate recorded when the tree was added. The current config rate is used
                // only if the rate list is shorter than the tree list.
                double lr = i < _treeLearningRates.Count ? _treeLearningRates[i] : _config.LearningRate;
                rawPrediction += lr * leafValue;
            }

            double probability = Sigmoid(rawPrediction);
            return new ClassificationResult
            {
                MalwareProbability = probability,
                Confidence = Math.Abs(probability - 0.5) * 2,
                PredictedClass = probability >= 0.5 ? "malware" : "benign",
                ClassProbabilities =
                {
                    ["malware"] = probability,
                    ["benign"] = 1 - probability
                }
            };
        }

        public Dictionary<int, double> GetFeatureImportances()
        {
            // Returns a new dictionary, so callers' changes don't affect the stored importances.
            return new Dictionary<int, double>(_featureImportances);
        }

        /// <summary>
        /// Each feature's importance is the sum of ImpurityDecrease × SampleCount over its split
        /// nodes, normalized to total 1. Example: splits worth 5 on feature 3 and 5 on feature 7
        /// give 0.5 each. Features never split on are absent.
        /// </summary>
        private void ComputeFeatureImportances()
        {
            _featureImportances.Clear();
            double totalImportance = 0;

            foreach (var tree in _trees)
                AccumulateImportance(tree, ref totalImportance);

            if (totalImportance > 0)
            {
                foreach (var key in _featureImportances.Keys.ToList())
                    _featureImportances[key] /= totalImportance;
            }
        }

        private void AccumulateImportance(DecisionNode node, ref double total)
        {
            // Leaves and missing children add nothing, so only split nodes are counted, visited
            // before their subtrees.
            if (node == null || node.IsLeaf) return;

            double nodeImportance = node.ImpurityDecrease * node.SampleCount;
            if (!_featureImportances.ContainsKey(node.FeatureIndex))
                _featureImportances[node.FeatureIndex] = 0;
            _featureImportances[node.FeatureIndex] += nodeImportance;
            total += nodeImportance;

            AccumulateImportance(node.Left, ref total);
            AccumulateImportance(node.Right, ref total);
        }

        /// <summary>
        /// Builds NumTrees fixed-shape trees of depth 2 from the pattern table instead of from
        /// data. Each tuple supplies a feature index, a base threshold, and base values for the
        /// node's left and right leaves.
        /// </summary>
        private void InitializeDefaultModel()
        {
            _numFeatures = 80;
            _initialPrediction = -0.85;
            var patterns = new[]
            {
                Tuple.Create(0, 6.8, -0.35, 0.42),
                new Tuple<int, double, double, double>(2, 0.25, -0.28, 0.55),
                new Tuple<int, double, double, double>(3, 7.0, -0.18, 0.38),
                new Tuple<int, double, double, double>(4, 0.12, -0.22, 0.48),
                new Tuple<int, double, double, double>(7, 0.50, -0.30, 0.40),
                new Tuple<int, double, double, double>(9, 5.0, -0.15, 0.35),
                new Tuple<int, double, double, double>(10, 0.35, -0.25, 0.52),
                new Tuple<int, double, double, double>(14, 3.5, -0.20, 0.45),
                new Tuple<int, double, double, double>(1, 40.0, -0.12, 0.32),
                new Tuple<int, double, double, double>(5, 2.5, -0.28, 0.38),
                new Tuple<int, double, double, double>(6, 1.0, -0.15, 0.42),
                new Tuple<int, double, double, double>(8, 13.0, -0.22, 0.35),
                new Tuple<int, double, double, double>(11, 80.0, -0.18, 0.30),
                new Tuple<int, double, double, double>(12, 1.5, -0.25, 0.48),
                new Tuple<int, double, double, double>(13, 0.6, -0.20, 0.40),
                new Tuple<int, double, double, double>(15, 0.08, -0.32, 0.55)
            };
            for (int t = 0; t < _config.NumTrees; t++)
            {
                // Three strides over the 16 patterns choose the root, left-child and right-child
                // patterns. Example: t = 1 picks 1, 4 and 9, and t = 5 picks 5, 0 and 5.
                int pidx1 = t % patterns.Count();
                int pidx2 = (t * 3 + 1) % patterns.Count();
                int pidx3 = (t * 7 + 2) % patterns.Count();
                var p1 = patterns[pidx1];
                var p2 = patterns[pidx2];
                var p3 = patterns[pidx3];

                // Later trees count less: t = 0 gives 1.0, and t = 99 gives about 0.503.
                double decay = 1.0 / (1.0 + 0.01 * t);

                // Leaf values vary by up to ±10% with t, and thresholds below by up to ±5% (±3% at
                // the root), so the trees differ from one another.
                var leaf1 = new DecisionNode { IsLeaf = true, LeafValue = p2.Item3 * decay * (1.0 + 0.1 * Math.Sin(t * 0.2)), Depth = 2, SampleCount = 30 };
                var leaf2 = new DecisionNode { IsLeaf = true, LeafValue = p2.Item4 * decay * (1.0 + 0.1 * Math.Cos(t * 0.3)), Depth = 2, SampleCount = 25 };
                var leaf3 = new DecisionNode { IsLeaf = true, LeafValue = p3.Item3 * decay * (1.0 + 0.1 * Math.Sin(t * 0.5)), Depth = 2, SampleCount = 28 };
                var leaf4 = new DecisionNode { IsLeaf = true, LeafValue = p3.Item4 * decay * (1.0 + 0.1 * Math.Cos(t * 0.4)), Depth = 2, SampleCount = 22 };

                var node1 = new DecisionNode
                {
                    FeatureIndex = p2.Item1,
                    Threshold = p2.Item2 * (1.0 + 0.05 * Math.Sin(t)),
                    Left = leaf1, Right = leaf2,
                    Depth = 1, SampleCount = 55,
                    Impurity = 0.25 * decay,
                    ImpurityDecrease = 0.12 * decay
                };

                var node2 = new DecisionNode
                {
                    FeatureIndex = p3.Item1,
                    Threshold = p3.Item2 * (1.0 + 0.05 * Math.Cos(t)),
                    Left = leaf3, Right = leaf4,
                    Depth = 1, SampleCount = 50,
                    Impurity = 0.22 * decay,
                    ImpurityDecrease = 0.10 * decay
                };

                var root = new DecisionNode
                {
                    FeatureIndex = p1.Item1,
                    Threshold = p1.Item2 * (1.0 + 0.03 * Math.Sin(t * 0.7)),
                    Left = node1, Right = node2,
                    Depth = 0, SampleCount = 105,
                    Impurity = 0.35 * decay,
                    ImpurityDecrease = 0.18 * decay
                };

                _trees.Add(root);
                _treeLearningRates.Add(_config.LearningRate);
            }

            ComputeFeatureImportances();
            _isTrained = true;
        }

        public int TreeCount => _trees.Count;

        public double EvaluateLoss(double[][] X, int[] y)
        {
            // Returns double.MaxValue for null or empty input. Otherwise it returns the mean log
            // loss over the rows, with y indexed in parallel with X.
            if (X == null || y == null || X.Length == 0) return double.MaxValue;
            double totalLoss = 0;
            for (int i = 0; i < X.Length; i++)
            {
                var result = Predict(X[i]);
                totalLoss += LogLoss(y[i], result.MalwareProbability);
            }
            return totalLoss / X.Length;
        }

        public ClassificationResult[] PredictBatch(double[][] X)
        {
            // A null batch yields an empty array. Otherwise each row is scored independently
            // through Predict, in input order.
            if (X == null) return new ClassificationResult[0];
            var results = new ClassificationResult[X.Length];
            for (int i = 0; i < X.Length; i++)
                results[i] = Predict(X[i]);
            return results;
        }
    }
    #endregion
}
