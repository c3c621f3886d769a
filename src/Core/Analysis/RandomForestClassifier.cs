/*
 * Holds an ensemble of binary decision trees and turns their outputs into an averaged malware
 * probability, a vote-based confidence and per-feature importance weights. The parameterless
 * constructor fills the forest with 100 fixed three-level trees built from a 16-row table and
 * marks it trained. The config constructor leaves the forest empty, so Predict returns a neutral
 * 0.5 "unknown" result until trees exist. BuildTree grows a tree recursively from entropy-based
 * splits over randomly chosen features, drawing from the same seeded generator as the bootstrap
 * indices, and GetFeatureImportances hands out a copy of the weights ComputeFeatureImportances
 * derives from node statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.Analysis
{
    public class RandomForestClassifier
    {
        private List<DecisionNode> _trees;
        private TreeConfig _config;
        private Random _rng;
        private int _numFeatures;
        private Dictionary<int, double> _featureImportances;
        private double _oobError;
        private bool[][] _oobMask;
        private bool _isTrained;

        public bool IsTrained
        {
            get { return _isTrained; }
        }

        public RandomForestClassifier()
        {
            // The fixed seed makes feature sampling and bootstrap draws repeat identically across
            // runs for the same sequence of calls.
            _rng = new Random(42);
            _trees = new List<DecisionNode>();
            _featureImportances = new Dictionary<int, double>();
            _config = new TreeConfig();
            _isTrained = false;
            InitializeDefaultForest();
        }

        /// <summary>
        /// Builds no trees, so IsTrained stays false and Predict returns the fallback result; a
        /// null config falls back to defaults.
        /// </summary>
        public RandomForestClassifier(TreeConfig config)
        {
            _rng = new Random(42);
            _trees = new List<DecisionNode>();
            _featureImportances = new Dictionary<int, double>();
            _config = config ?? new TreeConfig();
            _isTrained = false;
        }

        /// <summary>
        /// A node becomes a leaf at MaxDepth, when it holds MinSamplesLeaf or fewer samples, when
        /// all labels agree, or when no candidate split gains more than MinImpurityDecrease. X and
        /// y must be the same length, and a label counts as positive only when it equals 1. An
        /// empty y becomes a leaf before X[0] is read.
        /// </summary>
        private DecisionNode BuildTree(double[][] X, int[] y, int depth, int featuresPerSplit)
        {
            var node = new DecisionNode { Depth = depth, SampleCount = y.Length };

            if (depth >= _config.MaxDepth || y.Length <= _config.MinSamplesLeaf)
            {
                node.IsLeaf = true;
                node.LeafValue = ComputeLeafValue(y);
                return node;
            }

            var posCount = 0;
            for (var i = 0; i < y.Length; i++) if (y[i] == 1) posCount++;

            // A pure node stores exactly 1.0 or 0.0, the same value ComputeLeafValue would give.
            if (posCount == 0 || posCount == y.Length)
            {
                node.IsLeaf = true;
                node.LeafValue = posCount > 0 ? 1.0 : 0.0;
                return node;
            }

            var parentImpurity = CalculateEntropy(y);
            node.Impurity = parentImpurity;

            // A fresh set of featuresPerSplit distinct features is drawn for every node, and only
            // those are tried here.
            var featureIndices = SampleFeatures(X[0].Length, featuresPerSplit);

            var bestFeature = -1;
            var bestThreshold = 0.0;
            var bestGain = 0.0;

            foreach (var feature in featureIndices)
            {
                var featureValues = new double[X.Length];
                for (var i = 0; i < X.Length; i++) featureValues[i] = X[i][feature];

                var sortedValues = (double[])featureValues.Clone();
                Array.Sort(sortedValues);
                // Cut points are taken every step-th position of the sorted values, about 20 per
                // feature. With 100 samples, step is 5 and midpoints fall between sorted indices 4
                // and 5, 9 and 10, up to 94 and 95. Equal neighbours are skipped because no cut
                // falls between them.
                var step = Math.Max(1, sortedValues.Length / 20);

                for (var tIdx = step; tIdx < sortedValues.Length; tIdx += step)
                {
                    if (Math.Abs(sortedValues[tIdx] - sortedValues[tIdx - 1]) < 1e-10) continue;

                    var threshold = (sortedValues[tIdx] + sortedValues[tIdx - 1]) / 2.0;

                    var leftLabels = new List<int>();
                    var rightLabels = new List<int>();
                    for (var i = 0; i < X.Length; i++)
                    {
                        if (X[i][feature] <= threshold) leftLabels.Add(y[i]);
                        else rightLabels.Add(y[i]);
                    }

                    // A split that leaves either side below MinSamplesLeaf is never chosen.
                    if (leftLabels.Count < _config.MinSamplesLeaf || rightLabels.Count < _config.MinSamplesLeaf) continue;

                    var leftEntropy = CalculateEntropy(leftLabels.ToArray());
                    var rightEntropy = CalculateEntropy(rightLabels.ToArray());
                    // Gain is parent entropy minus the size-weighted child entropy; only a
                    // strictly larger gain replaces the best, so ties keep the earliest feature
                    // and threshold tried.
                    var weightedEntropy = (leftLabels.Count * leftEntropy + rightLabels.Count * rightEntropy) / y.Length;
                    var gain = parentImpurity - weightedEntropy;

                    if (gain > bestGain)
                    {
                        bestGain = gain;
                        bestFeature = feature;
                        bestThreshold = threshold;
                    }
                }
            }

            if (bestFeature < 0 || bestGain <= _config.MinImpurityDecrease)
            {
                node.IsLeaf = true;
                node.LeafValue = ComputeLeafValue(y);
                return node;
            }

            node.FeatureIndex = bestFeature;
            node.Threshold = bestThreshold;
            node.ImpurityDecrease = bestGain;

            var leftX = new List<double[]>();
            var leftY = new List<int>();
            var rightX = new List<double[]>();
            var rightY = new List<int>();

            // Rows are routed with the same <= test used while scoring, so the children receive
            // exactly the label split that produced bestGain.
            for (var i = 0; i < X.Length; i++)
            {
                if (X[i][bestFeature] <= bestThreshold)
                {
                    leftX.Add(X[i]);
                    leftY.Add(y[i]);
                }
                else
                {
                    rightX.Add(X[i]);
                    rightY.Add(y[i]);
                }
            }

            node.Left = BuildTree(leftX.ToArray(), leftY.ToArray(), depth + 1, featuresPerSplit);
            node.Right = BuildTree(rightX.ToArray(), rightY.ToArray(), depth + 1, featuresPerSplit);

            return node;
        }

        /// <summary>
        /// Binary entropy in bits: half positive gives 1.0, 1 of 4 positive gives about 0.811, and
        /// an empty or pure set gives 0.
        /// </summary>
        private double CalculateEntropy(int[] labels)
        {
            if (labels == null || labels.Length == 0) return 0.0;

            var pos = 0;
            for (var i = 0; i < labels.Length; i++) if (labels[i] == 1) pos++;

            if (pos == 0 || pos == labels.Length) return 0.0;

            var p = (double)pos / labels.Length;
            var q = 1.0 - p;

            return -p * Math.Log(p, 2.0) - q * Math.Log(q, 2.0);
        }

        /// <summary>
        /// Fraction of labels equal to 1, e.g. 3 of 4 gives 0.75; empty input gives 0.
        /// </summary>
        private double ComputeLeafValue(int[] labels)
        {
            if (labels == null || labels.Length == 0) return 0.0;

            var pos = 0;
            for (var i = 0; i < labels.Length; i++) if (labels[i] == 1) pos++;

            return (double)pos / labels.Length;
        }

        /// <summary>
        /// Draws n indices uniformly from 0 to n - 1 with replacement, so some rows repeat and
        /// others are left out.
        /// </summary>
        private int[] BootstrapSample(int n)
        {
            var indices = new int[n];
            for (var i = 0; i < n; i++) indices[i] = _rng.Next(n);
            return indices;
        }

        /// <summary>
        /// Returns distinct indices; capping count at totalFeatures lets the loop finish, and a
        /// count of zero or less returns an empty array.
        /// </summary>
        private int[] SampleFeatures(int totalFeatures, int count)
        {
            count = Math.Min(count, totalFeatures);
            var indices = new HashSet<int>();
            while (indices.Count < count) indices.Add(_rng.Next(totalFeatures));
            return indices.ToArray();
        }

        /// <summary>
        /// Probability is the mean of the tree outputs, while confidence comes from votes, a tree
        /// voting positive when its output is at least 0.5. Example: 70 of 100 positive votes give
        /// a ratio of 0.7 and confidence 0.4, while 50 of 100 give confidence 0 whatever the mean.
        /// PredictedClass follows the mean, not the vote.
        /// </summary>
        public ClassificationResult Predict(double[] x)
        {
            if (_trees == null || _trees.Count == 0)
            {
                return new ClassificationResult { MalwareProbability = 0.5, Confidence = 0.0, PredictedClass = "unknown" };
            }

            var totalProb = 0.0;
            var positiveVotes = 0;
            var negativeVotes = 0;

            foreach (var tree in _trees)
            {
                var prob = tree.Predict(x);
                totalProb += prob;
                if (prob >= 0.5) positiveVotes++;
                else negativeVotes++;
            }

            var avgProb = totalProb / _trees.Count;
            var voteRatio = (double)positiveVotes / _trees.Count;

            // The ClassProbabilities block assigns through the indexer of the dictionary the new
            // result already holds; it does not create one.
            return new ClassificationResult
            {
                MalwareProbability = avgProb,
                Confidence = Math.Abs(voteRatio - 0.5) * 2.0,
                PredictedClass = avgProb >= 0.5 ? "malware" : "benign",
                ClassProbabilities =
                {
                    ["malware"] = avgProb,
                    ["benign"] = 1.0 - avgProb
                }
            };
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored importances.
        /// </summary>
        public Dictionary<int, double> GetFeatureImportances()
        {
            return new Dictionary<int, double>(_featureImportances);
        }

        public double GetOobError()
        {
            return _oobError;
        }

        /// <summary>
        /// Each internal node adds ImpurityDecrease times SampleCount to its feature, and the
        /// totals are then divided by their sum so all importances add to 1. In a default tree the
        /// root adds 0.25 * 97 = 24.25 to its feature. Leaves add nothing, and with no internal
        /// nodes the dictionary stays empty.
        /// </summary>
        private void ComputeFeatureImportances()
        {
            _featureImportances.Clear();
            var totalImportance = 0.0;

            foreach (var tree in _trees)
            {
                AccumulateImportance(tree, ref totalImportance);
            }

            if (totalImportance > 0.0)
            {
                foreach (var key in _featureImportances.Keys.ToList())
                {
                    _featureImportances[key] /= totalImportance;
                }
            }
        }

        private void AccumulateImportance(DecisionNode node, ref double total)
        {
            if (node == null || node.IsLeaf) return;

            var importance = node.ImpurityDecrease * node.SampleCount;
            if (!_featureImportances.ContainsKey(node.FeatureIndex))
                _featureImportances[node.FeatureIndex] = 0.0;

            _featureImportances[node.FeatureIndex] += importance;
            total += importance;

            AccumulateImportance(node.Left, ref total);
            AccumulateImportance(node.Right, ref total);
        }

        /// <summary>
        /// Builds every tree by hand instead of from data: a root split, two second-level splits
        /// and two third-level splits, each taken from a row of the table. A row holds a feature
        /// index, a threshold and two leaf values, used as FeatureIndex, Threshold and the left and
        /// right LeafValue. SampleCount, Impurity and ImpurityDecrease are fixed constants rather
        /// than data counts, and ComputeFeatureImportances weights by them.
        /// </summary>
        private void InitializeDefaultForest()
        {
            _numFeatures = 80;
            _config.NumTrees = 100;
            _config.MaxDepth = 8;

            var thresholds = new List<Tuple<int, double, double, double>>
            {
                Tuple.Create(0, 6.5, 0.35, 0.78),
                Tuple.Create(1, 50.0, 0.42, 0.71),
                Tuple.Create(2, 0.2, 0.38, 0.82),
                Tuple.Create(3, 7.2, 0.30, 0.75),
                Tuple.Create(4, 0.15, 0.25, 0.88),
                Tuple.Create(5, 3.0, 0.40, 0.65),
                Tuple.Create(6, 1.0, 0.45, 0.72),
                Tuple.Create(7, 0.5, 0.28, 0.85),
                Tuple.Create(8, 14.0, 0.33, 0.77),
                Tuple.Create(9, 5.5, 0.37, 0.80),
                Tuple.Create(10, 0.3, 0.22, 0.90),
                Tuple.Create(11, 100.0, 0.48, 0.62),
                Tuple.Create(12, 2.0, 0.35, 0.74),
                Tuple.Create(13, 0.8, 0.42, 0.68),
                Tuple.Create(14, 4.0, 0.30, 0.83),
                Tuple.Create(15, 0.1, 0.20, 0.92)
            };

            for (var t = 0; t < _config.NumTrees; t++)
            {
                // Table rows are picked by different linear formulas mod 16; for example t = 1
                // picks rows 1, 10, 4 and 0 for the four split roles.
                var primaryFeat = t % thresholds.Count;
                var secondaryFeat = (t * 7 + 3) % thresholds.Count;
                var tertiaryFeat = (t * 13 + 7) % thresholds.Count;
                var quartFeat = (t * 11 + 5) % thresholds.Count;

                var pf = thresholds[primaryFeat];
                var sf = thresholds[secondaryFeat];
                var tf = thresholds[tertiaryFeat];
                var qf = thresholds[quartFeat];

                // Each factor lies between 0.7 and 1.1 and varies smoothly with t, so trees that
                // share a table row still get different thresholds and leaf values; the same
                // factor scales a row's threshold and its leaves.
                var noise = 0.9 + 0.2 * Math.Sin(t * 0.3);
                var noise2 = 0.9 + 0.2 * Math.Cos(t * 0.5);
                var noise3 = 0.9 + 0.2 * Math.Sin(t * 0.7 + 1.0);
                var noise4 = 0.9 + 0.2 * Math.Cos(t * 0.4 + 2.0);

                var leftLeaf = new DecisionNode
                {
                    IsLeaf = true,
                    LeafValue = tf.Item3 * noise3,
                    Depth = 3,
                    SampleCount = 15
                };

                var rightLeaf = new DecisionNode
                {
                    IsLeaf = true,
                    LeafValue = tf.Item4 * noise3,
                    Depth = 3,
                    SampleCount = 12
                };

                var leftLeaf2 = new DecisionNode
                {
                    IsLeaf = true,
                    LeafValue = qf.Item3 * noise4,
                    Depth = 3,
                    SampleCount = 18
                };

                var rightLeaf2 = new DecisionNode
                {
                    IsLeaf = true,
                    LeafValue = qf.Item4 * noise4,
                    Depth = 3,
                    SampleCount = 10
                };

                var leftMid = new DecisionNode
                {
                    FeatureIndex = tf.Item1,
                    Threshold = tf.Item2 * noise3,
                    Left = leftLeaf,
                    Right = rightLeaf,
                    Depth = 2,
                    SampleCount = 27,
                    Impurity = 0.85,
                    ImpurityDecrease = 0.15
                };

                var rightMid = new DecisionNode
                {
                    FeatureIndex = qf.Item1,
                    Threshold = qf.Item2 * noise4,
                    Left = leftLeaf2,
                    Right = rightLeaf2,
                    Depth = 2,
                    SampleCount = 28,
                    Impurity = 0.80,
                    ImpurityDecrease = 0.18
                };

                var leftChildR = new DecisionNode
                {
                    FeatureIndex = sf.Item1,
                    Threshold = sf.Item2 * noise2,
                    Left = leftMid,
                    Right = new DecisionNode
                    {
                        IsLeaf = true,
                        LeafValue = sf.Item3 * noise2,
                        Depth = 2,
                        SampleCount = 20
                    },
                    Depth = 1,
                    SampleCount = 47,
                    Impurity = 0.90,
                    ImpurityDecrease = 0.20
                };

                // Reuses the secondary row's threshold, scaled by a further 1.1, but reads the
                // feature index three higher, wrapping at 16, so a row with feature 14 splits on
                // feature 1.
                var rightChildR = new DecisionNode
                {
                    FeatureIndex = (sf.Item1 + 3) % 16,
                    Threshold = sf.Item2 * noise2 * 1.1,
                    Left = new DecisionNode
                    {
                        IsLeaf = true,
                        LeafValue = sf.Item4 * noise2,
                        Depth = 2,
                        SampleCount = 22
                    },
                    Right = rightMid,
                    Depth = 1,
                    SampleCount = 50,
                    Impurity = 0.88,
                    ImpurityDecrease = 0.22
                };

                // The left branch leads through the secondary split to the tertiary split or a
                // leaf, and the right branch through the shifted split to a leaf or the fourth
                // split.
                var root = new DecisionNode
                {
                    FeatureIndex = pf.Item1,
                    Threshold = pf.Item2 * noise,
                    Left = leftChildR,
                    Right = rightChildR,
                    Depth = 0,
                    SampleCount = 97,
                    Impurity = 0.95,
                    ImpurityDecrease = 0.25
                };

                _trees.Add(root);
            }

            // Importances come from the fixed node numbers set above and are ready before the
            // forest is marked trained.
            ComputeFeatureImportances();
            _isTrained = true;
        }

        public int TreeCount
        {
            get { return _trees.Count; }
        }

        /// <summary>
        /// Averages DecisionNode.MaxDepth over all trees and returns 0 for an empty forest.
        /// </summary>
        public double AverageTreeDepth()
        {
            if (_trees.Count == 0) return 0.0;
            var total = 0.0;
            foreach (var tree in _trees) total += tree.MaxDepth();
            return total / _trees.Count;
        }

        public int TotalNodes()
        {
            var total = 0;
            foreach (var tree in _trees) total += tree.CountNodes();
            return total;
        }

        /// <summary>
        /// A null batch gives an empty array; each row goes through Predict on its own, so an empty
        /// forest yields one fallback result per row.
        /// </summary>
        public ClassificationResult[] PredictBatch(double[][] X)
        {
            if (X == null) return new ClassificationResult[0];
            var results = new ClassificationResult[X.Length];
            for (var i = 0; i < X.Length; i++) results[i] = Predict(X[i]);
            return results;
        }
    }
}
