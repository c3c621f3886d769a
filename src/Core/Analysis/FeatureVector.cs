/*
 * Holds a numeric feature vector as two parallel arrays, values and their names, for feeding
 * classifiers. Vectors come from a dictionary or from parsed PE metadata, where FromPeInfo yields
 * a fixed twelve-entry layout. They can be rescaled in place by min-max or z-score, turned back
 * into a name-to-value dictionary, sliced, concatenated, or compared by dot product and cosine
 * similarity. Normalize and NormalizeZScore change Values in place, while the other operations
 * build new arrays, except that Concatenate with an empty operand returns the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Normalized feature vector representation for ML classification.
    /// </summary>
    public class FeatureVector
    {
        /// <summary>
        /// Index i of Names labels index i of Values; nothing keeps the two lengths equal, so
        /// ToDict pairs entries only up to the shorter one.
        /// </summary>
        public double[] Values { get; set; }
        public string[] Names { get; set; }

        /// <summary>
        /// Counts values only, and reads as 0 when Values is null.
        /// </summary>
        public int Length => Values?.Length ?? 0;

        public FeatureVector()
        {
            Values = Array.Empty<double>();
            Names = Array.Empty<string>();
        }

        /// <summary>
        /// Names starts as all nulls here, and ToDict skips null names, so such a vector converts
        /// to an empty dictionary until names are filled in.
        /// </summary>
        public FeatureVector(int size)
        {
            Values = new double[size];
            Names = new string[size];
        }

        public FeatureVector(double[] values, string[] names)
        {
            Values = values ?? Array.Empty<double>();
            Names = names ?? Array.Empty<string>();
        }

        /// <summary>
        /// Normalize values to [0, 1] range using min-max scaling.
        /// </summary>
        public void Normalize()
        {
            if (Values == null || Values.Length == 0)
                return;

            // Example: [2, 4, 6] gives min 2, max 6 and range 4, and becomes [0, 0.5, 1].
            double min = Values[0], max = Values[0];
            for (int i = 1; i < Values.Length; i++)
            {
                if (Values[i] < min) min = Values[i];
                if (Values[i] > max) max = Values[i];
            }

            var range = max - min;
            // When every value is nearly equal the range is near zero, so the values are left
            // unchanged rather than divided by it; a one-element vector also stops here.
            if (range < 1e-10)
                return;

            for (int i = 0; i < Values.Length; i++)
                Values[i] = (Values[i] - min) / range;
        }

        /// <summary>
        /// Normalize using standardization (z-score) with precomputed means and std devs.
        /// </summary>
        public void NormalizeZScore(double[] means, double[] stdDevs)
        {
            if (Values == null || means == null || stdDevs == null)
                return;

            // Only the first len entries are scaled; values past the shortest of the three arrays
            // keep their raw scale.
            var len = Math.Min(Values.Length, Math.Min(means.Length, stdDevs.Length));
            for (int i = 0; i < len; i++)
            {
                // Example: value 5, mean 3 and std dev 2 give 1; a feature with near-zero std dev
                // is set to 0 instead of being divided.
                if (stdDevs[i] > 1e-10)
                    Values[i] = (Values[i] - means[i]) / stdDevs[i];
                else
                    Values[i] = 0;
            }
        }

        /// <summary>
        /// Convert to dictionary representation.
        /// </summary>
        public Dictionary<string, double> ToDict()
        {
            var dict = new Dictionary<string, double>();
            if (Values == null || Names == null)
                return dict;

            var len = Math.Min(Values.Length, Names.Length);
            for (int i = 0; i < len; i++)
            {
                // Null names are dropped, and if a name repeats, the later index overwrites the
                // earlier value.
                if (Names[i] != null)
                    dict[Names[i]] = Values[i];
            }
            return dict;
        }

        /// <summary>
        /// Create a FeatureVector from a dictionary.
        /// </summary>
        public static FeatureVector FromDict(Dictionary<string, double> dict)
        {
            if (dict == null || dict.Count == 0)
                return new FeatureVector();

            // Feature order follows the dictionary's key enumeration, so index positions depend on
            // how the dictionary was built.
            var names = dict.Keys.ToArray();
            var values = new double[names.Length];
            for (int i = 0; i < names.Length; i++)
                values[i] = dict[names[i]];

            return new FeatureVector(values, names);
        }

        /// <summary>
        /// Create a FeatureVector from PE info for ML classification.
        /// </summary>
        public static FeatureVector FromPeInfo(Quarivio.Models.PeInfo pe)
        {
            // A null or invalid PE yields an empty vector of Length 0, not a zero-filled
            // twelve-entry one.
            if (pe == null || !pe.IsValid)
                return new FeatureVector();

            var names = new List<string>();
            var values = new List<double>();

            // Section count
            names.Add("sectionCount");
            values.Add(pe.Sections.Count);

            // Import count
            names.Add("importCount");
            values.Add(pe.Imports.Count);

            // Suspicious import count
            names.Add("suspiciousImportCount");
            values.Add(pe.SuspiciousImports.Count);

            // 64-bit flag
            names.Add("is64Bit");
            values.Add(pe.Is64Bit ? 1.0 : 0.0);

            // DLL flag
            names.Add("isDll");
            values.Add(pe.IsDll ? 1.0 : 0.0);

            // Has debug info
            names.Add("hasDebugInfo");
            values.Add(pe.HasDebugInfo ? 1.0 : 0.0);

            // Is signed
            names.Add("isSigned");
            values.Add(pe.IsSigned ? 1.0 : 0.0);

            // Entry point
            names.Add("entryPoint");
            values.Add((double)pe.EntryPoint);

            // Maximum and average section entropy
            double maxEntropy = 0, avgEntropy = 0;
            int sectionCount = 0;
            foreach (var kvp in pe.SectionEntropies)
            {
                // maxEntropy starts at 0, so with no entropy entries both entropy features come
                // out as 0.
                if (kvp.Value > maxEntropy) maxEntropy = kvp.Value;
                avgEntropy += kvp.Value;
                sectionCount++;
            }
            if (sectionCount > 0) avgEntropy /= sectionCount;

            names.Add("maxSectionEntropy");
            values.Add(maxEntropy);
            names.Add("avgSectionEntropy");
            values.Add(avgEntropy);

            // Suspicious import ratio
            names.Add("suspiciousImportRatio");
            // Example: 3 suspicious imports out of 12 gives 0.25; with no imports the ratio is 0.
            values.Add(pe.Imports.Count > 0 ? (double)pe.SuspiciousImports.Count / pe.Imports.Count : 0);

            // Compile time age (days since compilation)
            var compileAge = (DateTime.UtcNow - pe.CompileTime).TotalDays;
            // A compile time in the future, which gives a negative age, and one more than 36500
            // days back are both clamped to 36500.
            if (compileAge < 0 || compileAge > 36500) compileAge = 36500;
            names.Add("compileAgeDays");
            values.Add(compileAge);

            return new FeatureVector(values.ToArray(), names.ToArray());
        }

        /// <summary>
        /// Slice a sub-range of features (e.g., for LSTM sequence input).
        /// </summary>
        public double[] Slice(int start, int count)
        {
            if (Values == null || start < 0 || start >= Values.Length)
                return Array.Empty<double>();

            // Example: with 10 values, start 8 and count 5 copy 2 values; a start outside the
            // array returns an empty array.
            var actual = Math.Min(count, Values.Length - start);
            var result = new double[actual];
            Array.Copy(Values, start, result, 0, actual);
            return result;
        }

        /// <summary>
        /// Concatenate with another feature vector.
        /// </summary>
        public FeatureVector Concatenate(FeatureVector other)
        {
            // With a null or empty other, the current instance itself is returned, not a copy, so
            // later in-place normalization of the result also changes this vector.
            if (other == null || other.Length == 0)
                return this;

            var values = new double[Length + other.Length];
            var names = new string[Length + other.Length];
            // Values and Names are each laid out as this vector's entries followed by other's.
            Array.Copy(Values, 0, values, 0, Length);
            Array.Copy(other.Values, 0, values, Length, other.Length);
            Array.Copy(Names, 0, names, 0, Length);
            Array.Copy(other.Names, 0, names, Length, other.Length);
            return new FeatureVector(values, names);
        }

        /// <summary>
        /// Dot product with another feature vector.
        /// </summary>
        public double DotProduct(FeatureVector other)
        {
            // A null or different-length operand returns 0, which cannot be told apart from an
            // orthogonal pair.
            if (other == null || other.Length != Length)
                return 0;
            double sum = 0;
            for (int i = 0; i < Length; i++)
                sum += Values[i] * other.Values[i];
            return sum;
        }

        /// <summary>
        /// L2 norm (magnitude) of the vector.
        /// </summary>
        public double Magnitude()
        {
            double sum = 0;
            for (int i = 0; i < Length; i++)
                sum += Values[i] * Values[i];
            // Example: [3, 4] gives sqrt(9 + 16) = 5.
            return Math.Sqrt(sum);
        }

        /// <summary>
        /// Cosine similarity between two vectors.
        /// </summary>
        public double CosineSimilarity(FeatureVector other)
        {
            var dot = DotProduct(other);
            var mag1 = Magnitude();
            var mag2 = other.Magnitude();
            // A near-zero vector has no direction, so the similarity is reported as 0. Example:
            // [1, 0] and [1, 1] give 1 / (1 × 1.414) ≈ 0.707.
            if (mag1 < 1e-10 || mag2 < 1e-10)
                return 0;
            return dot / (mag1 * mag2);
        }
    }
}
