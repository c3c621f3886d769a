/*
 * Scores a Windows PE file's threat probability from a named feature map. It blends a log-space
 * Naive Bayes score (Gaussian, two-component mixture and Bernoulli likelihoods, adjusted through a
 * correlation matrix) with a weighted stump vote, 70/30, then passes the blend through a
 * calibrator and clamps it to [0,1]. ExtractFeatures builds the 25-key map from parsed PE data, an
 * entropy value and the byte size. ClassifyThreatProbability and ClassifyDetailed consume that
 * map, and the detailed path adds per-feature log ratios, a confidence and a category. Every
 * parameter is hard-coded in the constructor and shared by all calls; UpdateOnline keeps per-class
 * running statistics and, after ten samples of a class, nudges that class's single Gaussians.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Quarivio.Core
{
    /// <summary>
    /// Multi-model Bayesian malware classifier combining:
    /// 1. Gaussian Naive Bayes with Feature Correlation Matrix
    /// 2. Decision Stump Ensemble for non-linear boundaries
    /// 3. Platt Scaling calibration for probabilistic interpretation
    /// 
    /// Designed for Windows PE file classification.
    /// </summary>
    public class BayesianClassifier
    {
        /// <summary>
        /// Per-class single-Gaussian parameters keyed by feature name; both tables hold the same 18
        /// names, and Naive Bayes scores a feature only when both classes have an entry. These are
        /// the only parameters UpdateOnline changes.
        /// </summary>
        private readonly Dictionary<string, GaussianDistribution> _malwareDistributions;
        private readonly Dictionary<string, GaussianDistribution> _benignDistributions;
        /// <summary>
        /// Two-component mixtures for the four GMMFeatures names; when both classes have one, they
        /// replace the single Gaussians in scoring and in contributions.
        /// </summary>
        private readonly Dictionary<string, GaussianMixtureModel> _malwareGMMs;
        private readonly Dictionary<string, GaussianMixtureModel> _benignGMMs;
        private readonly Dictionary<string, double> _malwareBooleanProbs;
        private readonly Dictionary<string, double> _benignBooleanProbs;
        /// <summary>
        /// Filled by InitializeCorrelations and consulted on every Naive Bayes score.
        /// </summary>
        private readonly FeatureCorrelationMatrix _correlationMatrix;
        private readonly PlattCalibrator _calibrator;
        /// <summary>
        /// Fixed stump list; order does not affect the weighted average taken over it.
        /// </summary>
        private readonly List<DecisionStump> _stumps;
        /// <summary>
        /// Counts every UpdateOnline call of either class that passes the empty-input guard.
        /// </summary>
        private int _onlineSampleCount;
        /// <summary>
        /// Incremented atomically once per accepted UpdateOnline call, even one that throws, so
        /// readers can tell that model parameters may have changed.
        /// </summary>
        private long _analysisRevision;
        /// <summary>
        /// Welford accumulators per feature name: the mean table holds the running mean, the var
        /// table the running sum of squared deviations, which becomes a variance only after
        /// division by the class count.
        /// </summary>
        private readonly Dictionary<string, double> _onlineMalwareMeanAccum;
        private readonly Dictionary<string, double> _onlineMalwareVarAccum;
        private readonly Dictionary<string, double> _onlineBenignMeanAccum;
        private readonly Dictionary<string, double> _onlineBenignVarAccum;
        /// <summary>
        /// Per-class sample counts; each is the divisor n in its class's running-mean update and
        /// gates parameter changes at 10.
        /// </summary>
        private int _onlineMalwareCount;
        private int _onlineBenignCount;

        /// <summary>
        /// Read through Interlocked so the 64-bit value is never seen half-written on 32-bit
        /// platforms.
        /// </summary>
        public long AnalysisRevision { get => Interlocked.Read(ref _analysisRevision); }

        /// <summary>
        /// Prior class probabilities summing to 1; they enter Naive Bayes as log 0.1 ≈ -2.303 and
        /// log 0.9 ≈ -0.105, so evidence must overcome about 2.2 nats favouring benign.
        /// </summary>
        private readonly double _priorMalware = 0.1;
        private readonly double _priorBenign = 0.9;

        /// <summary>
        /// Builds every parameter table, the correlation matrix, the calibrator and the stump list
        /// before any scoring can run. fileSize and overlaySize parameters are on a natural-log
        /// scale, matching the Math.Log values ExtractFeatures emits.
        /// </summary>
        public BayesianClassifier()
        {
            // Initialize statistical models based on malware characteristics
            _malwareDistributions = new Dictionary<string, GaussianDistribution>
            {
                { "entropy", new GaussianDistribution { Mean = 6.8, StdDev = 0.9 } },  // Malware often high entropy
                { "importCount", new GaussianDistribution { Mean = 45, StdDev = 30 } },  // Often fewer imports or suspicious ones
                { "suspiciousImportRatio", new GaussianDistribution { Mean = 0.35, StdDev = 0.15 } },  // Higher ratio of suspicious imports
                { "sectionCount", new GaussianDistribution { Mean = 5, StdDev = 2 } },  // Often more sections
                { "fileSize", new GaussianDistribution { Mean = 12, StdDev = 2 } },  // log file size, smaller on average
                { "resourceEntropy", new GaussianDistribution { Mean = 5.5, StdDev = 1.5 } },  // Higher resource entropy
                { "importTableEntropy", new GaussianDistribution { Mean = 4.2, StdDev = 0.8 } },  // Suspicious import table structure
                { "codeToDataRatio", new GaussianDistribution { Mean = 0.65, StdDev = 0.25 } },  // Higher share of code sections
                { "executableSectionCount", new GaussianDistribution { Mean = 2.1, StdDev = 1.2 } },  // More executable sections
                { "writableExecutableCount", new GaussianDistribution { Mean = 1.4, StdDev = 0.9 } },  // W^X violation indicator
                { "averageSectionEntropy", new GaussianDistribution { Mean = 6.2, StdDev = 1.1 } },  // Average entropy across sections
                { "maxSectionEntropy", new GaussianDistribution { Mean = 7.4, StdDev = 0.6 } },  // Maximum section entropy
                { "sectionNameAnomalyScore", new GaussianDistribution { Mean = 0.55, StdDev = 0.3 } },  // Non-standard section names
                { "headerPaddingEntropy", new GaussianDistribution { Mean = 4.8, StdDev = 2.0 } },  // Entropy of header/padding area
                { "overlaySize", new GaussianDistribution { Mean = 8.5, StdDev = 3.5 } },  // Overlay data after sections
                { "resourceCount", new GaussianDistribution { Mean = 3.2, StdDev = 2.8 } },  // Often fewer or more resources
                { "delayImportCount", new GaussianDistribution { Mean = 0.8, StdDev = 1.5 } },  // Delay-loaded imports
                { "exportCount", new GaussianDistribution { Mean = 2.5, StdDev = 4.0 } },  // DLL export count
            };

            // Same 18 names as the malware table; a name present in only one table would be
            // skipped by Naive Bayes and would score 0 in contributions.
            _benignDistributions = new Dictionary<string, GaussianDistribution>
            {
                { "entropy", new GaussianDistribution { Mean = 4.5, StdDev = 1.5 } },
                { "importCount", new GaussianDistribution { Mean = 120, StdDev = 60 } },
                { "suspiciousImportRatio", new GaussianDistribution { Mean = 0.05, StdDev = 0.03 } },
                { "sectionCount", new GaussianDistribution { Mean = 4, StdDev = 1 } },
                { "fileSize", new GaussianDistribution { Mean = 15, StdDev = 3 } },
                { "resourceEntropy", new GaussianDistribution { Mean = 3.5, StdDev = 1.8 } },
                { "importTableEntropy", new GaussianDistribution { Mean = 3.8, StdDev = 0.6 } },
                { "codeToDataRatio", new GaussianDistribution { Mean = 0.35, StdDev = 0.15 } },
                { "executableSectionCount", new GaussianDistribution { Mean = 1.0, StdDev = 0.3 } },
                { "writableExecutableCount", new GaussianDistribution { Mean = 0.1, StdDev = 0.3 } },
                { "averageSectionEntropy", new GaussianDistribution { Mean = 4.0, StdDev = 1.3 } },
                { "maxSectionEntropy", new GaussianDistribution { Mean = 5.8, StdDev = 1.0 } },
                { "sectionNameAnomalyScore", new GaussianDistribution { Mean = 0.05, StdDev = 0.08 } },
                { "headerPaddingEntropy", new GaussianDistribution { Mean = 1.2, StdDev = 1.5 } },
                { "overlaySize", new GaussianDistribution { Mean = 2.0, StdDev = 4.0 } },
                { "resourceCount", new GaussianDistribution { Mean = 12, StdDev = 8 } },
                { "delayImportCount", new GaussianDistribution { Mean = 3.5, StdDev = 2.5 } },
                { "exportCount", new GaussianDistribution { Mean = 15, StdDev = 20 } },
            };

            // Mixture weights within each model sum to 1. Only these four names have mixtures, and
            // scoring reads them only because the same names are listed in GMMFeatures.
            _malwareGMMs = new Dictionary<string, GaussianMixtureModel>
            {
                { "entropy", new GaussianMixtureModel(new List<GMMComponent> {
                    new GMMComponent { Weight = 0.4, Mean = 5.8, StdDev = 0.7 },
                    new GMMComponent { Weight = 0.6, Mean = 7.5, StdDev = 0.4 }
                }) },
                { "fileSize", new GaussianMixtureModel(new List<GMMComponent> {
                    new GMMComponent { Weight = 0.5, Mean = 10, StdDev = 1.5 },
                    new GMMComponent { Weight = 0.5, Mean = 14, StdDev = 2.0 }
                }) },
                { "averageSectionEntropy", new GaussianMixtureModel(new List<GMMComponent> {
                    new GMMComponent { Weight = 0.35, Mean = 4.5, StdDev = 0.8 },
                    new GMMComponent { Weight = 0.65, Mean = 7.0, StdDev = 0.5 }
                }) },
                { "headerPaddingEntropy", new GaussianMixtureModel(new List<GMMComponent> {
                    new GMMComponent { Weight = 0.6, Mean = 2.0, StdDev = 1.0 },
                    new GMMComponent { Weight = 0.4, Mean = 6.5, StdDev = 1.2 }
                }) }
            };

            _benignGMMs = new Dictionary<string, GaussianMixtureModel>
            {
                { "entropy", new GaussianMixtureModel(new List<GMMComponent> {
                    new GMMComponent { Weight = 0.7, Mean = 4.2, StdDev = 1.0 },
                    new GMMComponent { Weight = 0.3, Mean = 6.0, StdDev = 0.8 }
                }) },
                { "fileSize", new GaussianMixtureModel(new List<GMMComponent> {
                    new GMMComponent { Weight = 0.4, Mean = 13, StdDev = 2.0 },
                    new GMMComponent { Weight = 0.6, Mean = 16, StdDev = 2.5 }
                }) },
                { "averageSectionEntropy", new GaussianMixtureModel(new List<GMMComponent> {
                    new GMMComponent { Weight = 0.8, Mean = 3.8, StdDev = 1.0 },
                    new GMMComponent { Weight = 0.2, Mean = 5.5, StdDev = 0.6 }
                }) },
                { "headerPaddingEntropy", new GaussianMixtureModel(new List<GMMComponent> {
                    new GMMComponent { Weight = 0.9, Mean = 0.8, StdDev = 0.5 },
                    new GMMComponent { Weight = 0.1, Mean = 3.0, StdDev = 1.0 }
                }) }
            };

            // Probability that a boolean feature is 1 in each class; a 0 value uses the
            // complement, so isSigned = 0 gives 0.95 for malware and 0.3 for benign.
            _malwareBooleanProbs = new Dictionary<string, double>
            {
                { "hasDebugInfo", 0.1 },
                { "isSigned", 0.05 },
                { "entryPointInCodeSection", 0.6 },
                { "overlayPresent", 0.35 },
                { "versionInfoPresent", 0.15 },
                { "tlsCallbackPresent", 0.25 },
                { "relocPresent", 0.4 },
            };

            // Names match the malware table and BooleanFeatures; a name missing from either class
            // table adds nothing for that feature.
            _benignBooleanProbs = new Dictionary<string, double>
            {
                { "hasDebugInfo", 0.8 },
                { "isSigned", 0.7 },
                { "entryPointInCodeSection", 0.95 },
                { "overlayPresent", 0.1 },
                { "versionInfoPresent", 0.9 },
                { "tlsCallbackPresent", 0.05 },
                { "relocPresent", 0.85 },
            };

            _correlationMatrix = new FeatureCorrelationMatrix();
            // Correlations must be in place before the first classification, since every Naive
            // Bayes score passes through the matrix.
            InitializeCorrelations();

            // These parameters act on the 0.7/0.3 ensemble blend, not on the raw Naive Bayes
            // output.
            _calibrator = new PlattCalibrator { A = -1.2, B = 0.15 };

            _stumps = new List<DecisionStump>();
            // Weights 0.3, 0.25, 0.2, 0.15 and 0.1 sum to 1, but the ensemble renormalises over
            // only the stumps whose feature is present.
            InitializeStumps();

            // Online state starts empty; accumulator keys are added lazily on the first sample
            // carrying each feature.
            _onlineSampleCount = 0;
            _onlineMalwareMeanAccum = new Dictionary<string, double>();
            _onlineMalwareVarAccum = new Dictionary<string, double>();
            _onlineBenignMeanAccum = new Dictionary<string, double>();
            _onlineBenignVarAccum = new Dictionary<string, double>();
            _onlineMalwareCount = 0;
            _onlineBenignCount = 0;
        }

        /// <summary>
        /// Registers pairwise correlations; every coefficient here lies within [-1, 1], and
        /// negative ones mark pairs that move in opposite directions, such as suspicious import
        /// ratio against import count.
        /// </summary>
        private void InitializeCorrelations()
        {
            // Pairs among the entropy measures get the largest coefficients, peaking at 0.91
            // between average and maximum section entropy.
            _correlationMatrix.SetCorrelation("entropy", "averageSectionEntropy", 0.82);
            _correlationMatrix.SetCorrelation("entropy", "maxSectionEntropy", 0.75);
            _correlationMatrix.SetCorrelation("entropy", "resourceEntropy", 0.45);
            _correlationMatrix.SetCorrelation("entropy", "headerPaddingEntropy", 0.38);
            _correlationMatrix.SetCorrelation("averageSectionEntropy", "maxSectionEntropy", 0.91);
            _correlationMatrix.SetCorrelation("importCount", "delayImportCount", 0.42);
            _correlationMatrix.SetCorrelation("importCount", "exportCount", 0.25);
            _correlationMatrix.SetCorrelation("suspiciousImportRatio", "importCount", -0.35);
            _correlationMatrix.SetCorrelation("sectionCount", "executableSectionCount", 0.68);
            _correlationMatrix.SetCorrelation("sectionCount", "writableExecutableCount", 0.55);
            _correlationMatrix.SetCorrelation("executableSectionCount", "writableExecutableCount", 0.72);
            _correlationMatrix.SetCorrelation("fileSize", "resourceCount", 0.40);
            _correlationMatrix.SetCorrelation("fileSize", "importCount", 0.50);
            _correlationMatrix.SetCorrelation("fileSize", "overlaySize", 0.33);
            _correlationMatrix.SetCorrelation("codeToDataRatio", "executableSectionCount", 0.48);
            _correlationMatrix.SetCorrelation("sectionNameAnomalyScore", "entropy", 0.35);
            _correlationMatrix.SetCorrelation("sectionNameAnomalyScore", "writableExecutableCount", 0.42);
            _correlationMatrix.SetCorrelation("resourceEntropy", "resourceCount", -0.20);
            _correlationMatrix.SetCorrelation("importTableEntropy", "importCount", 0.30);
        }

        /// <summary>
        /// Each stump splits one feature at a threshold, with a malware probability for each side
        /// and a vote weight. Every feature named here also appears in the Gaussian tables and in
        /// ExtractFeatures output.
        /// </summary>
        private void InitializeStumps()
        {
            // Pre-computed decision stumps with asymmetric branch probabilities

            _stumps.Add(new DecisionStump
            {
                FeatureName = "entropy",
                Threshold = 6.0,
                LeftProbability = 0.15,   // entropy <= 6.0 → likely benign (15% malware)
                RightProbability = 0.72,  // entropy > 6.0 → likely malware (72% malware)
                Weight = 0.3
            });

            _stumps.Add(new DecisionStump
            {
                FeatureName = "suspiciousImportRatio",
                Threshold = 0.15,
                LeftProbability = 0.08,   // ratio <= 0.15 → likely benign
                RightProbability = 0.68,  // ratio > 0.15 → likely malware
                Weight = 0.25
            });

            // Threshold 0.5 separates a zero count from one or more, since ExtractFeatures emits
            // this feature as an integer.
            _stumps.Add(new DecisionStump
            {
                FeatureName = "writableExecutableCount",
                Threshold = 0.5,
                LeftProbability = 0.10,   // 0 writable sections → likely benign
                RightProbability = 0.75,  // 1+ writable sections → likely malware
                Weight = 0.2
            });

            // ExtractFeatures averages the anomaly score per section: one plain non-standard name
            // among four sections gives 0.25, above the threshold, while one among five gives
            // exactly 0.2.
            _stumps.Add(new DecisionStump
            {
                FeatureName = "sectionNameAnomalyScore",
                Threshold = 0.2,
                LeftProbability = 0.06,   // normal section names → likely benign
                RightProbability = 0.62,  // anomalous names → likely malware
                Weight = 0.15
            });

            _stumps.Add(new DecisionStump
            {
                FeatureName = "maxSectionEntropy",
                Threshold = 6.5,
                LeftProbability = 0.12,   // low entropy sections → likely benign
                RightProbability = 0.58,  // high entropy sections → possible packer
                Weight = 0.1
            });
        }

        /// <summary>
        /// Same computation as ClassifyDetailed without contributions or confidence, so both return
        /// the same probability for the same map and model state. Null or empty input scores 0
        /// rather than throwing.
        /// </summary>
        public double ClassifyThreatProbability(Dictionary<string, double> features)
        {
            if (features == null || features.Count == 0) return 0.0;

            double nbProb = ComputeNaiveBayesProbability(features);
            double stumpProb = ComputeStumpEnsembleProbability(features);

            // Fixed blend: nbProb 0.9 and stumpProb 0.5 give the calibrator 0.63 + 0.15 = 0.78.
            double ensembleProb = 0.7 * nbProb + 0.3 * stumpProb;
            double calibratedProb = _calibrator.Calibrate(ensembleProb);

            // Clamped so callers get a value in [0,1] whatever the calibrator returns.
            return Math.Max(0.0, Math.Min(1.0, calibratedProb));
        }

        public ClassificationResult ClassifyDetailed(Dictionary<string, double> features)
        {
            // Empty input yields an all-zero Benign result with an empty contribution map instead
            // of null fields.
            if (features == null || features.Count == 0)
                return new ClassificationResult
                {
                    ThreatProbability = 0.0,
                    Confidence = 0.0,
                    FeatureContributions = new Dictionary<string, double>(),
                    PredictedCategory = "Benign",
                    NaiveBayesProbability = 0.0,
                    DecisionStumpProbability = 0.0,
                    CalibratedProbability = 0.0
                };

            double nbProb = ComputeNaiveBayesProbability(features);
            double stumpProb = ComputeStumpEnsembleProbability(features);
            // Built from the raw likelihoods only, without priors or the correlation adjustment,
            // so the values rank features but do not add up to the final score.
            var contributions = ComputeFeatureContributions(features);

            double ensembleProb = 0.7 * nbProb + 0.3 * stumpProb;
            double calibratedProb = _calibrator.Calibrate(ensembleProb);
            calibratedProb = Math.Max(0.0, Math.Min(1.0, calibratedProb));

            // Confidence reads the uncalibrated component probabilities, not calibratedProb.
            double confidence = ComputeConfidence(features, nbProb, stumpProb);

            // Bands are tested from the highest down, so each probability lands in exactly one:
            // 0.85 is Malware, 0.6 Suspicious, 0.35 PotentiallyUnwanted and 0.2 Benign.
            string category = "Benign";
            if (calibratedProb >= 0.80) category = "Malware";
            else if (calibratedProb >= 0.50) category = "Suspicious";
            else if (calibratedProb >= 0.30) category = "PotentiallyUnwanted";

            // ThreatProbability and CalibratedProbability carry the same clamped value; the two
            // component fields hold pre-blend probabilities.
            return new ClassificationResult
            {
                ThreatProbability = calibratedProb,
                Confidence = confidence,
                FeatureContributions = contributions,
                PredictedCategory = category,
                NaiveBayesProbability = nbProb,
                DecisionStumpProbability = stumpProb,
                CalibratedProbability = calibratedProb
            };
        }

        /// <summary>
        /// Sums the log prior and per-feature log likelihoods for each class, applies the
        /// correlation adjustment to each sum, then turns the two log scores into a malware
        /// posterior. Working in logs keeps products of many small densities from underflowing.
        /// </summary>
        private double ComputeNaiveBayesProbability(Dictionary<string, double> features)
        {
            double logMalwareProb = Math.Log(_priorMalware);
            double logBenignProb = Math.Log(_priorBenign);

            foreach (var kvp in features)
            {
                string name = kvp.Key;
                double val = kvp.Value;

                // Routing order is boolean, then mixture, then single Gaussian; a feature lacking
                // an entry for both classes adds nothing to either sum.
                if (BooleanFeatures.Contains(name))
                {
                    if (_malwareBooleanProbs.ContainsKey(name) && _benignBooleanProbs.ContainsKey(name))
                    {
                        // Any value of 0.5 or more counts as true. Example: isSigned = 1 adds log
                        // 0.05 ≈ -3.0 to the malware sum and log 0.7 ≈ -0.36 to the benign sum.
                        double pMal = val >= 0.5 ? _malwareBooleanProbs[name] : (1.0 - _malwareBooleanProbs[name]);
                        double pBen = val >= 0.5 ? _benignBooleanProbs[name] : (1.0 - _benignBooleanProbs[name]);
                        // Floor at 1e-10 so Math.Log never sees 0; a zero likelihood adds log
                        // 1e-10 ≈ -23 instead of negative infinity.
                        pMal = Math.Max(pMal, 1e-10);
                        pBen = Math.Max(pBen, 1e-10);
                        logMalwareProb += Math.Log(pMal);
                        logBenignProb += Math.Log(pBen);
                    }
                }
                else if (GMMFeatures.Contains(name))
                {
                    if (_malwareGMMs.ContainsKey(name) && _benignGMMs.ContainsKey(name))
                    {
                        double pMal = _malwareGMMs[name].Probability(val);
                        double pBen = _benignGMMs[name].Probability(val);
                        pMal = Math.Max(pMal, 1e-10);
                        pBen = Math.Max(pBen, 1e-10);
                        logMalwareProb += Math.Log(pMal);
                        logBenignProb += Math.Log(pBen);
                    }
                    else if (_malwareDistributions.ContainsKey(name) && _benignDistributions.ContainsKey(name))
                    {
                        double pMal = _malwareDistributions[name].Probability(val);
                        double pBen = _benignDistributions[name].Probability(val);
                        pMal = Math.Max(pMal, 1e-10);
                        pBen = Math.Max(pBen, 1e-10);
                        logMalwareProb += Math.Log(pMal);
                        logBenignProb += Math.Log(pBen);
                    }
                }
                else
                {
                    if (_malwareDistributions.ContainsKey(name) && _benignDistributions.ContainsKey(name))
                    {
                        double pMal = _malwareDistributions[name].Probability(val);
                        double pBen = _benignDistributions[name].Probability(val);
                        pMal = Math.Max(pMal, 1e-10);
                        pBen = Math.Max(pBen, 1e-10);
                        logMalwareProb += Math.Log(pMal);
                        logBenignProb += Math.Log(pBen);
                    }
                }
            }

            // Called once per class with the same feature map; the returned values replace the raw
            // sums.
            logMalwareProb = _correlationMatrix.AdjustLogLikelihood(features, logMalwareProb);
            logBenignProb = _correlationMatrix.AdjustLogLikelihood(features, logBenignProb);

            // Subtracting the larger log score before exponentiating keeps one term at exactly 1
            // and the other in [0, 1], avoiding overflow and underflow. Example: logs -10 and -12
            // give 1 and e^-2 ≈ 0.135, so the malware posterior is 1 / 1.135 ≈ 0.881.
            double maxLog = Math.Max(logMalwareProb, logBenignProb);
            double pMalware = Math.Exp(logMalwareProb - maxLog);
            double pBenign = Math.Exp(logBenignProb - maxLog);
            double total = pMalware + pBenign;

            if (total == 0) return 0.0;
            return pMalware / total;
        }

        /// <summary>
        /// Weighted mean of the predictions of stumps whose feature is present; a missing feature
        /// drops both the prediction and its weight. Example: only entropy (0.3) and
        /// suspiciousImportRatio (0.25) present, predicting 0.72 and 0.08, gives (0.216 + 0.02) /
        /// 0.55 ≈ 0.429.
        /// </summary>
        private double ComputeStumpEnsembleProbability(Dictionary<string, double> features)
        {
            double weightedSum = 0.0;
            double totalWeight = 0.0;

            foreach (var stump in _stumps)
            {
                if (features.ContainsKey(stump.FeatureName))
                {
                    double prediction = stump.Predict(features);
                    weightedSum += stump.Weight * prediction;
                    totalWeight += stump.Weight;
                }
            }

            // With no usable stump the result is the neutral 0.5, which also keeps the division
            // defined.
            if (totalWeight == 0) return 0.5;
            return weightedSum / totalWeight;
        }

        /// <summary>
        /// Per-feature log-likelihood ratio log(pMal / pBen), using the same routing and 1e-10
        /// floors as Naive Bayes; positive values favour malware. Every input name gets an entry,
        /// and a name no table covers gets 0.
        /// </summary>
        private Dictionary<string, double> ComputeFeatureContributions(Dictionary<string, double> features)
        {
            var contributions = new Dictionary<string, double>();

            foreach (var kvp in features)
            {
                string name = kvp.Key;
                double val = kvp.Value;
                double contribution = 0.0;

                if (BooleanFeatures.Contains(name))
                {
                    if (_malwareBooleanProbs.ContainsKey(name) && _benignBooleanProbs.ContainsKey(name))
                    {
                        double pMal = val >= 0.5 ? _malwareBooleanProbs[name] : (1.0 - _malwareBooleanProbs[name]);
                        double pBen = val >= 0.5 ? _benignBooleanProbs[name] : (1.0 - _benignBooleanProbs[name]);
                        pMal = Math.Max(pMal, 1e-10);
                        pBen = Math.Max(pBen, 1e-10);
                        // Example: isSigned = 0 gives log(0.95 / 0.3) ≈ 1.15, while isSigned = 1
                        // gives log(0.05 / 0.7) ≈ -2.64.
                        contribution = Math.Log(pMal / pBen);
                    }
                }
                else if (GMMFeatures.Contains(name))
                {
                    if (_malwareGMMs.ContainsKey(name) && _benignGMMs.ContainsKey(name))
                    {
                        double pMal = Math.Max(_malwareGMMs[name].Probability(val), 1e-10);
                        double pBen = Math.Max(_benignGMMs[name].Probability(val), 1e-10);
                        contribution = Math.Log(pMal / pBen);
                    }
                    else if (_malwareDistributions.ContainsKey(name) && _benignDistributions.ContainsKey(name))
                    {
                        double pMal = Math.Max(_malwareDistributions[name].Probability(val), 1e-10);
                        double pBen = Math.Max(_benignDistributions[name].Probability(val), 1e-10);
                        contribution = Math.Log(pMal / pBen);
                    }
                }
                else
                {
                    if (_malwareDistributions.ContainsKey(name) && _benignDistributions.ContainsKey(name))
                    {
                        double pMal = Math.Max(_malwareDistributions[name].Probability(val), 1e-10);
                        double pBen = Math.Max(_benignDistributions[name].Probability(val), 1e-10);
                        contribution = Math.Log(pMal / pBen);
                    }
                }

                contributions[name] = contribution;
            }

            return contributions;
        }

        /// <summary>
        /// Blends three scores in [0,1]: agreement between the two models, the share of the 25
        /// modelled names present, and how far the Naive Bayes output sits from 0.5.
        /// </summary>
        private double ComputeConfidence(Dictionary<string, double> features, double nbProb, double stumpProb)
        {
            double modelAgreement = 1.0 - Math.Abs(nbProb - stumpProb);
            int knownFeatures = 0;
            foreach (var name in features.Keys)
            {
                // A name counts once even if it appears in several tables; mixture names are
                // already in the Gaussian table.
                if (_malwareDistributions.ContainsKey(name) ||
                    _malwareBooleanProbs.ContainsKey(name) ||
                    _malwareGMMs.ContainsKey(name))
                    knownFeatures++;
            }
            // 18 Gaussian names plus 7 boolean names give 25, exactly the key set ExtractFeatures
            // emits, so a full extracted map has coverage 1.
            int totalKnown = _malwareDistributions.Count + _malwareBooleanProbs.Count;
            double featureCoverage = totalKnown > 0 ? (double)knownFeatures / totalKnown : 0.0;
            double decisionStrength = Math.Abs(nbProb - 0.5) * 2.0;

            // Example: nbProb 0.9, stumpProb 0.6 and full coverage give 0.4 × 0.7 + 0.35 × 1 +
            // 0.25 × 0.8 = 0.83.
            double confidence = 0.4 * modelAgreement + 0.35 * featureCoverage + 0.25 * decisionStrength;
            return Math.Max(0.0, Math.Min(1.0, confidence));
        }

        /// <summary>
        /// Feeds one labelled sample into its class's running statistics and skips boolean
        /// features. Only the single-Gaussian tables move; mixtures, boolean probabilities, stumps,
        /// correlations and the calibrator stay fixed.
        /// </summary>
        public void UpdateOnline(Dictionary<string, double> features, bool isMalware)
        {
            // Returns before the try, so rejected input leaves AnalysisRevision unchanged.
            if (features == null || features.Count == 0) return;

            try
            {
            _onlineSampleCount++;

            if (isMalware)
            {
                // Counted before the loop so n is at least 1 and the first division is defined.
                _onlineMalwareCount++;
                foreach (var kvp in features)
                {
                    if (BooleanFeatures.Contains(kvp.Key)) continue;

                    if (!_onlineMalwareMeanAccum.ContainsKey(kvp.Key))
                    {
                        _onlineMalwareMeanAccum[kvp.Key] = 0.0;
                        _onlineMalwareVarAccum[kvp.Key] = 0.0;
                    }

                    double oldMean = _onlineMalwareMeanAccum[kvp.Key];
                    double n = _onlineMalwareCount;
                    // Welford's update: the first sample gives newMean equal to the value and
                    // newVar 0, because oldMean starts at 0 and (x − 0)(x − x) = 0.
                    double newMean = oldMean + (kvp.Value - oldMean) / n;
                    double newVar = _onlineMalwareVarAccum[kvp.Key] + (kvp.Value - oldMean) * (kvp.Value - newMean);

                    _onlineMalwareMeanAccum[kvp.Key] = newMean;
                    _onlineMalwareVarAccum[kvp.Key] = newVar;

                    // Parameters change only once this class has at least 10 samples and the name
                    // already has a Gaussian; other names accumulate but never enter the model.
                    // For the four mixture names, scoring reads the mixtures, so these Gaussian
                    // changes leave their Naive Bayes terms as they are.
                    if (_onlineMalwareCount >= 10 && _malwareDistributions.ContainsKey(kvp.Key))
                    {
                        // Step size shrinks with the class count: 1/110 ≈ 0.0091 at the tenth
                        // sample. Example: a stored mean of 6.8 and a running mean of 7.5 move the
                        // stored mean to about 6.806.
                        double lr = 1.0 / (_onlineMalwareCount + 100); // Decreasing learning rate
                        var dist = _malwareDistributions[kvp.Key];
                        double biasedMean = dist.Mean;
                        double biasedStd = dist.StdDev;

                        dist.Mean = biasedMean + lr * (newMean - biasedMean);
                        // Population standard deviation from the sum of squares; a zero spread, as
                        // when every sample had the same value, leaves StdDev untouched rather
                        // than pulling it toward 0.
                        double newStd = Math.Sqrt(newVar / n);
                        if (newStd > 0)
                            dist.StdDev = biasedStd + lr * (newStd - biasedStd);
                    }
                }
            }
            else
            {
                // Mirror of the malware branch, using the benign accumulators, count and
                // Gaussians.
                _onlineBenignCount++;
                foreach (var kvp in features)
                {
                    if (BooleanFeatures.Contains(kvp.Key)) continue;

                    if (!_onlineBenignMeanAccum.ContainsKey(kvp.Key))
                    {
                        _onlineBenignMeanAccum[kvp.Key] = 0.0;
                        _onlineBenignVarAccum[kvp.Key] = 0.0;
                    }

                    double oldMean = _onlineBenignMeanAccum[kvp.Key];
                    double n = _onlineBenignCount;
                    double newMean = oldMean + (kvp.Value - oldMean) / n;
                    double newVar = _onlineBenignVarAccum[kvp.Key] + (kvp.Value - oldMean) * (kvp.Value - newMean);

                    _onlineBenignMeanAccum[kvp.Key] = newMean;
                    _onlineBenignVarAccum[kvp.Key] = newVar;

                    if (_onlineBenignCount >= 10 && _benignDistributions.ContainsKey(kvp.Key))
                    {
                        double lr = 1.0 / (_onlineBenignCount + 100);
                        var dist = _benignDistributions[kvp.Key];
                        double biasedMean = dist.Mean;
                        double biasedStd = dist.StdDev;

                        dist.Mean = biasedMean + lr * (newMean - biasedMean);
                        double newStd = Math.Sqrt(newVar / n);
                        if (newStd > 0)
                            dist.StdDev = biasedStd + lr * (newStd - biasedStd);
                    }
                }
            }
            }
            finally
            {
                // In finally so the revision advances even when an update throws partway, since
                // parameters may already have changed.
                Interlocked.Increment(ref _analysisRevision);
            }
        }

        /// <summary>
        /// Maps parsed PE data, a whole-file entropy and a byte size to the 25 names the models
        /// know; both branches emit the same key set, and entropy and fileSize are always present.
        /// </summary>
        public Dictionary<string, double> ExtractFeatures(
            Models.PeInfo pe,
            double entropy,
            long fileSize)
        {
            var features = new Dictionary<string, double>();

            features["entropy"] = entropy;

            // A null or invalid PE takes the else branch, where every structural feature is 0.
            if (pe != null && pe.IsValid)
            {
                features["importCount"] = pe.Imports.Count;
                // No imports gives a ratio of 0 rather than dividing by zero.
                double suspRatio = pe.Imports.Count > 0
                    ? (double)pe.SuspiciousImports.Count / pe.Imports.Count
                    : 0.0;
                features["suspiciousImportRatio"] = suspRatio;
                features["sectionCount"] = pe.Sections.Count;
                features["hasDebugInfo"] = pe.HasDebugInfo ? 1.0 : 0.0;
                features["isSigned"] = pe.IsSigned ? 1.0 : 0.0;

                // Decided from the first section's name only; the entry point address is not read.
                bool hasCodeSection = false;
                if (pe.Sections.Count > 0)
                {
                    string firstSection = pe.Sections[0];
                    if (firstSection == ".text" || firstSection == "CODE")
                        hasCodeSection = true;
                }
                features["entryPointInCodeSection"] = hasCodeSection ? 1.0 : 0.0;

                double resourceEntropy = 0.0;
                if (pe.SectionEntropies.ContainsKey(".rsrc"))
                    resourceEntropy = pe.SectionEntropies[".rsrc"];
                features["resourceEntropy"] = resourceEntropy;

                // .idata is preferred over .rdata when both have entropies; with neither, the
                // value is 0.
                double importTableEntropy = 0.0;
                if (pe.SectionEntropies.ContainsKey(".idata"))
                    importTableEntropy = pe.SectionEntropies[".idata"];
                else if (pe.SectionEntropies.ContainsKey(".rdata"))
                    importTableEntropy = pe.SectionEntropies[".rdata"];
                features["importTableEntropy"] = importTableEntropy;

                // The code and data "bytes" grow by 1 per section, so their ratio is a share of
                // sections, not of sizes.
                double sectionCodeBytes = 0.0;
                double sectionDataBytes = 0.0;
                int executableSections = 0;
                int writableExecutableCount = 0;
                double totalSectionEntropy = 0.0;
                double maxSectionEntropy = 0.0;
                double sectionNameAnomalyScore = 0.0;
                int validSectionEntropies = 0;

                // Any name outside this set is scored as anomalous; HashSet matching here is exact
                // and case-sensitive.
                var standardSections = new HashSet<string> { ".text", ".data", ".rdata", ".bss", ".rsrc", ".reloc", ".idata", ".edata", ".tls", ".pdata", ".debug", "CODE", "DATA", ".CRT", ".gfids" };

                for (int i = 0; i < pe.Sections.Count; i++)
                {
                    string sectionName = pe.Sections[i];
                    bool isCode = (sectionName == ".text" || sectionName == "CODE");
                    // A section can be code, data or neither; names such as .reloc or .idata count
                    // toward neither share.
                    bool isData = (sectionName == ".data" || sectionName == ".rdata" || sectionName == ".bss" || sectionName == ".rsrc");

                    if (isCode)
                    {
                        executableSections++;
                        sectionCodeBytes += 1;
                    }
                    if (isData)
                    {
                        sectionDataBytes += 1;
                    }

                    // Section name anomaly detection
                    if (!standardSections.Contains(sectionName))
                    {
                        // Each non-standard section adds 1.0, plus 0.5 for a character outside
                        // printable ASCII and 0.3 for a name longer than 8 or of at most 1
                        // character. Example: sections .text, .data and x give (1.0 + 0.3) / 3 ≈
                        // 0.433 after the per-section average below.
                        sectionNameAnomalyScore += 1.0;
                        // Non-printable characters in section name
                        bool hasNonPrintable = false;
                        foreach (char c in sectionName)
                        {
                            if (c < 32 || c > 126) { hasNonPrintable = true; break; }
                        }
                        if (hasNonPrintable) sectionNameAnomalyScore += 0.5;

                        // Suspiciously long or short section names
                        if (sectionName.Length > 8 || sectionName.Length <= 1) sectionNameAnomalyScore += 0.3;
                    }

                    // Section-level entropy
                    if (pe.SectionEntropies.ContainsKey(sectionName))
                    {
                        // Only sections with a recorded entropy feed the average and maximum; with
                        // none, both stay 0.
                        double secEntropy = pe.SectionEntropies[sectionName];
                        totalSectionEntropy += secEntropy;
                        validSectionEntropies++;
                        if (secEntropy > maxSectionEntropy)
                            maxSectionEntropy = secEntropy;

                        // Counts code-named sections whose entropy exceeds 6.5; section flags are
                        // not read.
                        if (executableSections > 0 && isCode && secEntropy > 6.5)
                            writableExecutableCount++;
                    }
                }

                // Example: .text, .data, .rdata and .rsrc give 1 / (1 + 3) = 0.25; with no code or
                // data sections the ratio is 0.5.
                double codeToDataRatio = (sectionCodeBytes + sectionDataBytes) > 0
                    ? sectionCodeBytes / (sectionCodeBytes + sectionDataBytes)
                    : 0.5;
                features["codeToDataRatio"] = codeToDataRatio;
                features["executableSectionCount"] = executableSections;
                features["writableExecutableCount"] = writableExecutableCount;
                features["averageSectionEntropy"] = validSectionEntropies > 0
                    ? totalSectionEntropy / validSectionEntropies
                    : 0.0;
                features["maxSectionEntropy"] = maxSectionEntropy;
                // Divided by the section count so the score is an average per section.
                features["sectionNameAnomalyScore"] = pe.Sections.Count > 0
                    ? sectionNameAnomalyScore / pe.Sections.Count
                    : 0.0;

                double headerPaddingEntropy = 0.0;
                // Half the .reloc entropy, or 0 when .reloc has no recorded entropy.
                if (pe.SectionEntropies.ContainsKey(".reloc"))
                    headerPaddingEntropy = pe.SectionEntropies[".reloc"] * 0.5;
                features["headerPaddingEntropy"] = headerPaddingEntropy;

                // True for any positive size with at least one section; the overlay's actual
                // extent is not measured. overlaySize is ln(max(1% of size, 1)), so 1,000,000
                // bytes gives ln 10,000 ≈ 9.21 and files under 100 bytes give ln 1 = 0.
                bool hasOverlay = fileSize > 0 && pe.Sections.Count > 0;
                features["overlayPresent"] = hasOverlay ? 1.0 : 0.0;
                features["overlaySize"] = hasOverlay ? Math.Log(Math.Max(fileSize * 0.01, 1)) : 0.0;

                int resourceCount = 0;
                if (pe.SectionEntropies.ContainsKey(".rsrc"))
                {
                    // Derived from the .rsrc entropy and truncated toward zero; an entropy of 5.7
                    // gives 11.
                    resourceCount = (int)(pe.SectionEntropies[".rsrc"] * 2.0);
                }
                features["resourceCount"] = resourceCount;

                // Set when the PE reports a non-empty original filename.
                features["versionInfoPresent"] = (pe.OriginalFilename != null && pe.OriginalFilename.Length > 0) ? 1.0 : 0.0;
                features["tlsCallbackPresent"] = 0.0;

                foreach (string section in pe.Sections)
                {
                    if (section == ".tls")
                    {
                        features["tlsCallbackPresent"] = 1.0;
                        break;
                    }
                }

                int delayImportCount = 0;
                foreach (string imp in pe.Imports)
                {
                    // Case-sensitive substring test on each import string for "Delay" or "delay"
                    // anywhere in it.
                    if (imp.Contains("Delay") || imp.Contains("delay"))
                        delayImportCount++;
                }
                features["delayImportCount"] = delayImportCount;

                int exportCount = 0;
                if (pe.IsDll)
                {
                    // For DLLs, estimated from imports by integer division with a floor of 1: 25
                    // imports give 2 and 5 give 1. Non-DLLs get 0.
                    exportCount = Math.Max(1, pe.Imports.Count / 10);
                }
                features["exportCount"] = exportCount;

                features["relocPresent"] = 0.0;
                foreach (string section in pe.Sections)
                {
                    if (section == ".reloc")
                    {
                        features["relocPresent"] = 1.0;
                        break;
                    }
                }
            }
            else
            {
                // Zero-filled so the map has the same 25 keys as the valid branch; codeToDataRatio
                // is 0 here but 0.5 for a valid PE without code or data sections.
                features["importCount"] = 0.0;
                features["suspiciousImportRatio"] = 0.0;
                features["sectionCount"] = 0.0;
                features["hasDebugInfo"] = 0.0;
                features["isSigned"] = 0.0;
                features["entryPointInCodeSection"] = 0.0;
                features["resourceEntropy"] = 0.0;
                features["importTableEntropy"] = 0.0;
                features["codeToDataRatio"] = 0.0;
                features["executableSectionCount"] = 0.0;
                features["writableExecutableCount"] = 0.0;
                features["averageSectionEntropy"] = 0.0;
                features["maxSectionEntropy"] = 0.0;
                features["sectionNameAnomalyScore"] = 0.0;
                features["headerPaddingEntropy"] = 0.0;
                features["overlayPresent"] = 0.0;
                features["overlaySize"] = 0.0;
                features["resourceCount"] = 0.0;
                features["versionInfoPresent"] = 0.0;
                features["tlsCallbackPresent"] = 0.0;
                features["delayImportCount"] = 0.0;
                features["exportCount"] = 0.0;
                features["relocPresent"] = 0.0;
            }

            // Natural log of the byte size, matching the Gaussian scale: 1,048,576 bytes gives
            // about 13.86, and a non-positive size gives 0.
            features["fileSize"] = fileSize > 0 ? Math.Log(fileSize) : 0.0;

            return features;
        }

        /// <summary>
        /// Names scored as Bernoulli 0/1 features and skipped by UpdateOnline.
        /// </summary>
        private static readonly HashSet<string> BooleanFeatures = new HashSet<string>
        {
            "hasDebugInfo", "isSigned", "entryPointInCodeSection", "overlayPresent",
            "versionInfoPresent", "tlsCallbackPresent", "relocPresent"
        };

        /// <summary>
        /// Names routed to the mixture tables ahead of the single Gaussians; each has a mixture for
        /// both classes.
        /// </summary>
        private static readonly HashSet<string> GMMFeatures = new HashSet<string>
        {
            "entropy", "fileSize", "averageSectionEntropy", "headerPaddingEntropy"
        };
    }
}
