using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core
{
    /// <summary>
    /// Final classification result with calibrated probability
    /// </summary>
    public class ClassificationResult
    {
        /// <summary>
        /// Calibrated probability of being a threat (0-1)
        /// After Platt Scaling transformation
        /// </summary>
        public double ThreatProbability { get; set; }
        public double Confidence { get; set; }
        public Dictionary<string, double> FeatureContributions { get; set; }
        public string PredictedCategory { get; set; }

        /// <summary>
        /// Raw probability from Naive Bayes model
        /// </summary>
        public double NaiveBayesProbability { get; set; }

        /// <summary>
        /// Raw probability from Decision Stump
        /// </summary>
        public double DecisionStumpProbability { get; set; }

        /// <summary>
        /// Calibrated probability after Platt Scaling
        /// </summary>
        public double CalibratedProbability { get; set; }
    }

    /// <summary>
    /// Gaussian distribution for a single feature
    /// </summary>
    internal class GaussianDistribution
    {
        public double Mean { get; set; }
        public double StdDev { get; set; }

        /// <summary>
        /// Calculate probability density at given value
        /// </summary>
        public double Probability(double x)
        {
            // With zero or negative spread the density is treated as a point mass. It returns 1
            // only for an exact match with Mean.
            if (StdDev <= 0) return x == Mean ? 1.0 : 0.0;
            
            double exponent = -(0.5 * Math.Pow((x - Mean) / StdDev, 2));
            return (1.0 / (StdDev * Math.Sqrt(2 * Math.PI))) * Math.Exp(exponent);
        }
        
        /// <summary>
        /// Safe log probability calculation
        /// </summary>
        public double LogProbability(double x)
        {
            // A degenerate distribution gives log 0 at its mean and -1e10 elsewhere instead of
            // negative infinity. Sums of log probabilities therefore stay finite and comparable.
            if (StdDev <= 0) return x == Mean ? 0 : -1e10;
            
            double exponent = -(0.5 * Math.Pow((x - Mean) / StdDev, 2));
            // This is the log of the Gaussian density computed directly, which avoids the
            // underflow Probability hits when x is far from Mean.
            return -Math.Log(StdDev) - 0.5 * Math.Log(2 * Math.PI) + exponent;
        }
    }
    
    /// <summary>
    /// Gaussian Mixture Model - models multimodal distributions
    /// </summary>
    internal class GMMComponent
    {
        public double Weight { get; set; }   // Mixing coefficient
        public double Mean { get; set; }
        public double StdDev { get; set; }
        
        /// <summary>
        /// Calculate component probability
        /// </summary>
        public double Probability(double x)
        {
            // The point-mass case still scales by Weight, so a degenerate component contributes
            // its mixing share only at its exact mean.
            if (StdDev <= 0) return x == Mean ? Weight : 0.0;
            
            double exponent = -(0.5 * Math.Pow((x - Mean) / StdDev, 2));
            double normalization = 1.0 / (StdDev * Math.Sqrt(2 * Math.PI));
            return Weight * normalization * Math.Exp(exponent);
        }
    }
    
    /// <summary>
    /// Gaussian Mixture Model for multimodal distributions
    /// Models data as weighted sum of Gaussians
    /// </summary>
    internal class GaussianMixtureModel
    {
        public List<GMMComponent> Components { get; set; }
        private int _maxIterations;
        private double _convergenceThreshold;
        
        public GaussianMixtureModel()
        {
            Components = new List<GMMComponent>();
            _maxIterations = 100;
            _convergenceThreshold = 0.000001;
        }
        
        public GaussianMixtureModel(List<GMMComponent> components)
        {
            Components = components;
            _maxIterations = 100;
            _convergenceThreshold = 0.000001;
        }
        
        /// <summary>
        /// Calculate total probability at given value (sum of component probabilities)
        /// </summary>
        public double Probability(double x)
        {
            double total = 0;
            foreach (var component in Components)
            {
                total += component.Probability(x);
            }
            // The floor keeps LogProbability finite when every component underflows to zero or the
            // list is empty.
            return Math.Max(total, 1e-300);
        }
        
        /// <summary>
        /// Calculate log probability (safe for numerical stability)
        /// </summary>
        public double LogProbability(double x)
        {
            return Math.Log(Probability(x));
        }
        
        /// <summary>
        /// Fit GMM using simplified EM algorithm
        /// </summary>
        public void Fit(double[] data)
        {
            // Fitting needs at least as many points as components. Otherwise the components are
            // left unchanged.
            if (data == null || data.Length < Components.Count) return;

            int N = data.Length;
            int K = Components.Count;

            // Initialize responsibility matrix (E-step)
            double[,] responsibilities = new double[N, K];

            double prevLogLikelihood = double.NegativeInfinity;

            for (int iter = 0; iter < _maxIterations; iter++)
            {
                // E-step: Calculate responsibilities
                for (int i = 0; i < N; i++)
                {
                    double total = 0;
                    for (int k = 0; k < K; k++)
                    {
                        // Responsibilities come from the parameters of the previous iteration. All
                        // rows are filled before the M-step changes any component.
                        responsibilities[i, k] = Components[k].Probability(data[i]);
                        total += responsibilities[i, k];
                    }

                    // Normalize
                    if (total > 0)
                    {
                        for (int k = 0; k < K; k++)
                        {
                            responsibilities[i, k] /= total;
                        }
                    }
                }

                // M-step: Update parameters
                for (int k = 0; k < K; k++)
                {
                    double sumResponsibility = 0;
                    double sumWeightedData = 0;

                    for (int i = 0; i < N; i++)
                    {
                        sumResponsibility += responsibilities[i, k];
                        sumWeightedData += responsibilities[i, k] * data[i];
                    }

                    // A component that claims almost no responsibility keeps its old parameters.
                    // This avoids dividing by a near-zero total.
                    if (sumResponsibility > 1e-10)
                    {
                        double newMean = sumWeightedData / sumResponsibility;

                        double varianceSum = 0;
                        for (int i = 0; i < N; i++)
                        {
                            double diff = data[i] - newMean;
                            varianceSum += responsibilities[i, k] * diff * diff;
                        }
                        // The variance floor of 1e-6 keeps StdDev at or above 0.001, so a
                        // component never collapses onto a single point.
                        double newStdDev = Math.Sqrt(Math.Max(varianceSum / sumResponsibility, 0.000001));

                        Components[k].Mean = newMean;
                        Components[k].StdDev = newStdDev;
                        // The new weights sum to 1 across components only when every row was
                        // normalised, that is when each row's total was above zero.
                        Components[k].Weight = sumResponsibility / N;
                    }
                }

                // Check convergence
                double logLikelihood = 0;
                for (int i = 0; i < N; i++)
                {
                    logLikelihood += Math.Log(Math.Max(Probability(data[i]), 1e-300));
                }

                // The loop stops once the log-likelihood changes by less than 1e-6, or after
                // _maxIterations passes.
                if (Math.Abs(logLikelihood - prevLogLikelihood) < _convergenceThreshold)
                    break;

                prevLogLikelihood = logLikelihood;
            }
        }
    }

    /// <summary>
    /// Decision Stump - A one-level decision tree (single threshold)
    /// This is the ML model that learns WHICH feature and WHERE to split
    /// </summary>
    internal class DecisionStump
    {
        /// <summary>
        /// The feature this stump uses
        /// </summary>
        public string FeatureName { get; set; }
        
        /// <summary>
        /// The optimal threshold value learned from data
        /// </summary>
        public double Threshold { get; set; }
        
        /// <summary>
        /// Probability calculated for samples below threshold
        /// </summary>
        public double LeftProbability { get; set; }
        
        /// <summary>
        /// Probability calculated for samples above threshold  
        /// </summary>
        public double RightProbability { get; set; }
        
        /// <summary>
        /// Weight/importance of this stump in final model
        /// </summary>
        public double Weight { get; set; }
        
        public DecisionStump()
        {
            FeatureName = "";
            Threshold = 0;
            LeftProbability = 0;
            // Untrained defaults make the empty FeatureName predict 0 at or below 0 and 1 above
            // it. A sample without that key gets 0.5.
            RightProbability = 1;
            Weight = 0.5;
        }
        
        /// <summary>
        /// Make a prediction based on feature value
        /// This is decision logic, not hardcoded rules - learned from training!
        /// </summary>
        public double Predict(Dictionary<string, double> features)
        {
            // A missing feature yields 0.5, so the stump neither raises nor lowers the result.
            if (!features.ContainsKey(FeatureName))
                return 0.5; // Neutral when feature missing
            
            if (features[FeatureName] <= Threshold)
                return LeftProbability;
            else
                return RightProbability;
        }
        
        /// <summary>
        /// Train this stump on data
        /// Tests all split points to find the one that maximizes probability separation
        /// This is the ML learning process - we're FINDING the optimal threshold
        /// </summary>
        public void Train(List<Dictionary<string, double>> samples, List<double> labels, string featureName)
        {
            FeatureName = featureName;
            
            if (samples == null || samples.Count == 0 || labels == null || labels.Count == 0)
                return;
            
            // Collect all values for this feature
            var values = new List<double>();
            for (int i = 0; i < samples.Count; i++)
            {
                if (samples[i].ContainsKey(featureName))
                    values.Add(samples[i][featureName]);
            }
            
            if (values.Count == 0) return;
            
            values.Sort();
            
            // Find optimal threshold by testing split points
            double bestError = double.MaxValue;
            // The median stands as the threshold if no candidate lowers the error. Since the first
            // candidate always scores below double.MaxValue, this fallback is replaced whenever
            // any candidate is tested.
            double bestThreshold = values[values.Count / 2];
            
            // Try different threshold values
            int candidates = Math.Min(values.Count, 20); // Test up to 20 split points
            for (int t = 0; t < candidates; t++)
            {
                // Candidate t takes the value at position t/candidates of the sorted list, so
                // candidates are spread evenly by rank rather than by value. With 50 values and 20
                // candidates, t=3 gives idx 7. The first candidate is always the smallest value.
                int idx = (int)((double)t / candidates * values.Count);
                double threshold = values[Math.Min(idx, values.Count - 1)];
                
                // Calculate current model error with this threshold. 
                // Left side = safe (0), Right side = threat (1)
                double safeSum = 0, riskSum = 0;
                int safeCount = 0, riskCount = 0;
                
                // Labels are indexed by sample position, so labels must be at least as long as
                // samples and aligned with them. Samples lacking the feature are skipped here and
                // in the error pass.
                for (int i = 0; i < samples.Count; i++)
                {
                    if (samples[i].ContainsKey(featureName))
                    {
                        if (samples[i][featureName] <= threshold)
                        {
                            safeSum += labels[i];
                            safeCount++;
                        }
                        else
                        {
                            riskSum += labels[i];
                            riskCount++;
                        }
                    }
                }
                
                // Calculate probabilities for this split
                double pSafe = safeCount > 0 ? safeSum / safeCount : 0.5;
                // An empty side gets 0.5, a neutral probability. This happens when the threshold
                // is the largest value, because every sample then falls on the left.
                double pRisk = riskCount > 0 ? riskSum / riskCount : 0.5;
                
                // Calculate error for learning
                double error = 0;
                for (int i = 0; i < samples.Count; i++)
                {
                    if (samples[i].ContainsKey(featureName))
                    {
                        // Error is the sum of squared differences between each label and its
                        // side's mean label. This is the Brier-style loss the split minimises.
                        double predicted = samples[i][featureName] <= threshold ? pSafe : pRisk;
                        double diff = labels[i] - predicted;
                        error += diff * diff;
                    }
                }
                
                // Strict less-than keeps the earliest candidate on ties, which is the lowest
                // threshold among equally good splits.
                if (error < bestError)
                {
                    bestError = error;
                    bestThreshold = threshold;
                    LeftProbability = pSafe;
                    RightProbability = pRisk;
                }
            }
            
            Threshold = bestThreshold;
        }
    }

    /// <summary>
    /// Platt Scaling for probability calibration
    /// Adjusts model output probabilities to better reflect true likelihood
    /// P(y=1|f) = 1 / (1 + exp(A*f + B))
    /// </summary>
    internal class PlattCalibrator
    {
        public double A { get; set; } // Scaling parameter
        public double B { get; set; } // Offset parameter
        
        public PlattCalibrator()
        {
            // A = -1 and B = 0 make Calibrate return the raw score unchanged for inputs strictly
            // between 0 and 1, since 1/(1+exp(-logit p)) = p.
            A = -1.0;
            B = 0.0;
        }
        
        /// <summary>
        /// Calibrate a raw score to probability
        /// </summary>
        public double Calibrate(double rawScore)
        {
            // Convert raw score to log-odds first
            double logOdds = rawScore > 0 && rawScore < 1 
                ? Math.Log(rawScore / (1 - rawScore))
                : (rawScore >= 1 ? 10 : -10);
            
            return 1.0 / (1.0 + Math.Exp(A * logOdds + B));
        }
        
        /// <summary>
        /// Fit calibration parameters using logistic regression
        /// </summary>
        public void Fit(List<double> scores, List<double> labels)
        {
            // Labels are read by score index and must hold at least scores.Count entries. With
            // fewer than two scores the current parameters are kept.
            if (scores == null || labels == null || scores.Count < 2) return;
            
            // Simple grid search for A and B
            double bestA = -1.0;
            double bestB = 0.0;
            double bestError = double.MaxValue;
            
            // The grid covers A in roughly [-3, -0.1] and B in roughly [-2, 2] in steps of 0.1. A
            // always stays negative, so the calibrated probability rises with the raw score.
            // Accumulating floating-point steps can shift the last grid point.
            for (double a = -3.0; a <= -0.1; a += 0.1)
            {
                for (double b = -2.0; b <= 2.0; b += 0.1)
                {
                    double error = 0;
                    
                    for (int i = 0; i < scores.Count; i++)
                    {
                        // Calculate calibrated probability
                        double logOdds = scores[i] > 0 && scores[i] < 1
                            ? Math.Log(scores[i] / (1 - scores[i]))
                            : (scores[i] >= 1 ? 10 : -10);
                        
                        double prob = 1.0 / (1.0 + Math.Exp(a * logOdds + b));
                        
                        // Log loss (cross-entropy)
                        double y = labels[i];
                        // The probabilities are clipped to 1e-10 so the log loss stays finite when
                        // a candidate predicts exactly 0 or 1.
                        error += -(y * Math.Log(Math.Max(prob, 1e-10)) + 
                                  (1 - y) * Math.Log(Math.Max(1 - prob, 1e-10)));
                    }
                    
                    if (error < bestError)
                    {
                        bestError = error;
                        bestA = a;
                        bestB = b;
                    }
                }
            }
            
            A = bestA;
            B = bestB;
        }
    }
    
    /// <summary>
    /// Feature Correlation Matrix - models relationships between features
    /// </summary>
    internal class FeatureCorrelationMatrix
    {
        // Pre-computed correlations between common feature pairs
        private Dictionary<string, Dictionary<string, double>> _correlations;
        private Dictionary<string, double> _featureMeans;
        private Dictionary<string, double> _featureStdDevs;
        
        public FeatureCorrelationMatrix()
        {
            _correlations = new Dictionary<string, Dictionary<string, double>>();
            _featureMeans = new Dictionary<string, double>();
            _featureStdDevs = new Dictionary<string, double>();
        }
        
        /// <summary>
        /// Set correlation between two features (-1 to 1)
        /// Negative = features negatively correlated
        /// Positive = features positively correlated
        /// </summary>
        public void SetCorrelation(string feature1, string feature2, double correlation)
        {
            if (!_correlations.ContainsKey(feature1))
                _correlations[feature1] = new Dictionary<string, double>();
            
            if (!_correlations.ContainsKey(feature2))
                _correlations[feature2] = new Dictionary<string, double>();
                
            _correlations[feature1][feature2] = correlation;
            // Both directions are stored, so GetCorrelation gives the same answer whatever the
            // argument order.
            _correlations[feature2][feature1] = correlation; // Symmetric
        }
        
        /// <summary>
        /// Get correlation between two features
        /// </summary>
        public double GetCorrelation(string feature1, string feature2)
        {
            // A feature always correlates 1.0 with itself, even when nothing is stored for it.
            if (feature1 == feature2) return 1.0;
            
            if (_correlations.ContainsKey(feature1) && 
                _correlations[feature1].ContainsKey(feature2))
            {
                return _correlations[feature1][feature2];
            }
            
            return 0.0; // No correlation known
        }
        
        /// <summary>
        /// Adjust Naive Bayes probability for correlated features
        /// When features are correlated, we reduce the "double counting" effect
        /// </summary>
        public double AdjustLogLikelihood(Dictionary<string, double> features, double rawLogLikelihood)
        {
            // Calculate correlation adjustment
            double correlationFactor = 0;
            var featureList = new List<string>(features.Keys);
            
            for (int i = 0; i < featureList.Count; i++)
            {
                for (int j = i + 1; j < featureList.Count; j++)
                {
                    double corr = GetCorrelation(featureList[i], featureList[j]);
                    // Only pairs with |corr| above 0.3 count. Each adds a tenth of its magnitude.
                    // With three pairs at 0.5, the factor is 0.15 and the log-likelihood is
                    // divided by 1.15.
                    if (Math.Abs(corr) > 0.3) // Only adjust for significant correlations
                    {
                        correlationFactor += Math.Abs(corr) * 0.1; // 10% penalty per correlated pair
                    }
                }
            }
            
            // Reduce log-likelihood by correlation penalty
            double adjustmentFactor = 1.0 / (1.0 + correlationFactor);
            // The result is scaled toward zero whatever its sign. With no qualifying pairs it is
            // returned unchanged.
            return rawLogLikelihood * adjustmentFactor;
        }
        
        /// <summary>
        /// Initialize feature statistics (mean and std dev per feature)
        /// </summary>
        public void SetFeatureStats(string featureName, double mean, double stdDev)
        {
            _featureMeans[featureName] = mean;
            _featureStdDevs[featureName] = stdDev;
        }
        
        /// <summary>
        /// Calculate empirical correlation from training data
        /// </summary>
        public void ComputeFromSamples(List<Dictionary<string, double>> samples)
        {
            if (samples == null || samples.Count < 2) return;
            
            var allFeatures = new HashSet<string>();
            foreach (var sample in samples)
            {
                foreach (var kvp in sample)
                    allFeatures.Add(kvp.Key);
            }
            
            // Calculate means
            foreach (var feature in allFeatures)
            {
                double sum = 0;
                int count = 0;
                foreach (var sample in samples)
                {
                    if (sample.ContainsKey(feature))
                    {
                        sum += sample[feature];
                        count++;
                    }
                }
                
                double mean = count > 0 ? sum / count : 0;
                _featureMeans[feature] = mean;
                
                // Calculate std dev
                double varSum = 0;
                foreach (var sample in samples)
                {
                    if (sample.ContainsKey(feature))
                    {
                        double diff = sample[feature] - mean;
                        varSum += diff * diff;
                    }
                }
                // The sample standard deviation divides by count-1. A feature seen once gets 1.0,
                // so it never divides by zero later.
                _featureStdDevs[feature] = count > 1 ? Math.Sqrt(varSum / (count - 1)) : 1.0;
            }
            
            // Calculate correlations
            var features = new List<string>(allFeatures);
            for (int i = 0; i < features.Count; i++)
            {
                for (int j = i + 1; j < features.Count; j++)
                {
                    string f1 = features[i];
                    string f2 = features[j];
                    
                    double covariance = 0;
                    int count = 0;
                    
                    foreach (var sample in samples)
                    {
                        if (sample.ContainsKey(f1) && sample.ContainsKey(f2))
                        {
                            // The covariance uses means taken over every sample that has the
                            // feature, not only over the samples where both features appear.
                            double diff1 = sample[f1] - _featureMeans[f1];
                            double diff2 = sample[f2] - _featureMeans[f2];
                            covariance += diff1 * diff2;
                            count++;
                        }
                    }
                    
                    // Pairs that appear together in fewer than two samples get no entry, so
                    // GetCorrelation reports 0 for them. Any earlier value for such a pair is
                    // kept.
                    if (count > 1)
                    {
                        double covarianceNormalized = covariance / (count - 1);
                        double stdDev1 = _featureStdDevs[f1];
                        double stdDev2 = _featureStdDevs[f2];
                        
                        // A zero standard deviation gives correlation 0, and the clamp keeps
                        // results in [-1, 1].
                        double correlation = (stdDev1 > 0 && stdDev2 > 0) 
                            ? covarianceNormalized / (stdDev1 * stdDev2)
                            : 0;
                        
                        // Clamp to [-1, 1]
                        correlation = Math.Max(-1, Math.Min(1, correlation));
                        SetCorrelation(f1, f2, correlation);
                    }
                }
            }
        }
    }
}
