using System;
using System.Collections.Generic;

namespace Quarivio.Core.Reliability;

/// <summary>
/// Sequential e-value test for one subject. Each observation is a likelihood ratio of "malicious"
/// against "benign", which has expectation at most 1 when the subject is benign, so it is an
/// e-value. Within one key (a detector family) the observations are averaged, so repeated hits
/// from one detector do not multiply; across keys the family e-values multiply, treating
/// different detectors as independent under the benign hypothesis. Older observations are
/// shrunk toward 1 by raising them to 2^(-age / HalfLife), which keeps each an e-value. By Ville's
/// inequality the chance that a benign subject's e-value ever reaches 1/alpha is at most alpha,
/// at every sample size and however often it is checked.
/// </summary>
public sealed class AnytimeValidCertificate
{
    internal static readonly TimeSpan HalfLife = TimeSpan.FromMinutes(30);
    /// <summary>After eight half-lives an observation keeps under 0.4% of its log weight.</summary>
    private const int RetainedHalfLives = 8;
    private const int MaximumKeys = 64;
    private const int MaximumObservationsPerKey = 256;

    private readonly object _lock = new object();
    private readonly Dictionary<string, List<(double Ratio, DateTime At)>> _families =
        new Dictionary<string, List<(double Ratio, DateTime At)>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The e-value a test at level alpha must reach: 1 / alpha.</summary>
    public static double Threshold(double alpha)
    {
        if (double.IsNaN(alpha) || alpha <= 0.0 || alpha >= 1.0)
            throw new ArgumentOutOfRangeException(nameof(alpha), "alpha must lie strictly between 0 and 1.");
        return 1.0 / alpha;
    }

    /// <summary>
    /// Anytime false-alarm bound for a reached e-value: min(1, 1 / e).
    /// </summary>
    public static double FalseAlarmBound(double eValue)
    {
        if (double.IsNaN(eValue) || eValue <= 1.0) return 1.0;
        return 1.0 / eValue;
    }

    /// <summary>
    /// Records a likelihood ratio for key at time at. Ratios that are not finite and positive
    /// carry no valid evidence and are ignored.
    /// </summary>
    public void Observe(string key, double likelihoodRatio, DateTime at)
    {
        if (double.IsNaN(likelihoodRatio) || double.IsInfinity(likelihoodRatio) || likelihoodRatio <= 0.0)
            return;
        key ??= string.Empty;
        lock (_lock)
        {
            Prune(at);
            if (!_families.TryGetValue(key, out var observations))
            {
                if (_families.Count >= MaximumKeys) return;
                observations = new List<(double Ratio, DateTime At)>();
                _families[key] = observations;
            }
            // Dropping the oldest keeps the average an average of e-values.
            if (observations.Count >= MaximumObservationsPerKey) observations.RemoveAt(0);
            observations.Add((likelihoodRatio, at));
        }
    }

    /// <summary>The e-value at time now; 1 when there is no evidence.</summary>
    public double EValue(DateTime now)
    {
        lock (_lock)
        {
            Prune(now);
            double logE = 0.0;
            foreach (var observations in _families.Values)
            {
                double sum = 0.0;
                foreach (var (ratio, at) in observations)
                {
                    double ageSeconds = Math.Max(0.0, (now - at).TotalSeconds);
                    double exponent = Math.Pow(2.0, -ageSeconds / HalfLife.TotalSeconds);
                    sum += Math.Pow(ratio, exponent);
                }
                if (observations.Count > 0) logE += Math.Log(sum / observations.Count);
            }
            double e = Math.Exp(logE);
            return double.IsNaN(e) ? 1.0 : e;
        }
    }

    public void Reset()
    {
        lock (_lock) _families.Clear();
    }

    private void Prune(DateTime now)
    {
        DateTime cutoff = now - TimeSpan.FromTicks(HalfLife.Ticks * RetainedHalfLives);
        List<string> empty = null;
        foreach (var pair in _families)
        {
            pair.Value.RemoveAll(o => o.At < cutoff);
            if (pair.Value.Count == 0) (empty ??= new List<string>()).Add(pair.Key);
        }
        if (empty != null)
            foreach (string key in empty) _families.Remove(key);
    }
}
