/*
 * Scores free text from 0 to 1 for how machine-generated it reads. The score mixes three measures:
 * how evenly function words spread across 10-token windows, how often a fixed list of stock words
 * appears, and how alike sentence lengths are. Score is the only public entry point. It checks the
 * settings flag and minimum size, tokenizes the text, weights the three measures, maps the result
 * to a verdict and raises SignalRaised for likely-LLM verdicts. The counters and the event are
 * static and shared by all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// LLM-origin input detector. Stylometric heuristic that classifies inbound text as plausibly LLM-generated vs plausibly human.
    /// </summary>
    public static class LlmAdversary
    {
        /// <summary>
        /// Burstiness counts these words per window. The case-insensitive comparer matters little,
        /// because Tokenize already lower-cases every token.
        /// </summary>
        private static readonly HashSet<string> _functionWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the","of","and","a","to","in","is","you","that","it","for","on","with","as","was","at","by","an","be","this","which","or","from","had","have","not","but","what","all","were"
        };

        /// <summary>
        /// "cutting-edge" can match because Tokenize keeps hyphens inside a token.
        /// </summary>
        private static readonly HashSet<string> _llmOverTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "however","moreover","furthermore","therefore","additionally","delve","leverage","utilize","facilitate","streamline","seamless","robust","comprehensive","innovative","cutting-edge"
        };

        /// <summary>
        /// A score at or above 0.6 gives LikelyLlm, at or below 0.3 gives LikelyHuman, and anything
        /// between gives Ambiguous.
        /// </summary>
        private const double ScoreLlmLikelyThreshold = 0.6;
        private const double ScoreHumanLikelyThreshold = 0.3;

        public static event EventHandler<LlmSignal>? SignalRaised;
        public static long TextSamplesScoredTotal { get; private set; }
        public static long LlmSignalsRaisedTotal { get; private set; }

        public static bool IsEnabled
        {
            get
            {
                // Any exception while reading settings counts as disabled.
                try { return QuarivioSettings.Current.LlmAdversaryEnabled; } catch { return false; }
            }
        }

        /// <summary>
        /// Returns NotScored with score 0 when the feature is off, the text is blank, it is under
        /// 40 characters, or it yields fewer than 20 tokens.
        /// </summary>
        public static LlmScore Score(string text, LlmContext ctx)
        {
            if (!IsEnabled) return new LlmScore { Score = 0.0, Verdict = LlmVerdict.NotScored };
            if (string.IsNullOrWhiteSpace(text)) return new LlmScore { Score = 0.0, Verdict = LlmVerdict.NotScored };

            if (text.Length < 40) return new LlmScore { Score = 0.0, Verdict = LlmVerdict.NotScored };

            // The counter goes up before the token check, so text of 40 or more characters with
            // fewer than 20 tokens still counts as scored.
            TextSamplesScoredTotal++;
            var tokens = Tokenize(text);
            // With at least 20 tokens there are at least two full 10-token windows, so the
            // burstiness fallback of 0.5 is never reached from here.
            if (tokens.Count < 20) return new LlmScore { Score = 0.0, Verdict = LlmVerdict.NotScored };

            var burstiness = ComputeBurstinessProxy(tokens);
            var overTokenRate = ComputeOvertokenRate(tokens);
            var sentenceUniformity = ComputeSentenceUniformity(text);

            // Low burstiness pushes the score up. For example, burstiness 0.2, over-token rate 0.5
            // and uniformity 0.8 give 0.28 + 0.175 + 0.24 = 0.695, which is LikelyLlm.
            var score = 0.35 * (1.0 - burstiness) + 0.35 * overTokenRate + 0.30 * sentenceUniformity;
            score = Math.Max(0.0, Math.Min(1.0, score));

            LlmVerdict verdict = score >= ScoreLlmLikelyThreshold ? LlmVerdict.LikelyLlm
                : score <= ScoreHumanLikelyThreshold ? LlmVerdict.LikelyHuman
                : LlmVerdict.Ambiguous;

            if (verdict == LlmVerdict.LikelyLlm)
            {
                LlmSignalsRaisedTotal++;
                // The sender is null and the sample is capped at 120 characters. Handler
                // exceptions are swallowed, so a failing subscriber cannot change the returned
                // score.
                try { SignalRaised?.Invoke(null, new LlmSignal { Context = ctx, Score = score, Timestamp = DateTimeOffset.UtcNow, SampleFirstChars = text.Length > 120 ? text.Substring(0, 120) : text }); } catch { }
            }

            return new LlmScore { Score = score, Verdict = verdict };
        }

        /// <summary>
        /// Returns 1 minus the coefficient of variation of words per sentence, divided by 0.75 and
        /// clamped to 0 to 1. Lengths 10, 10 and 10 give cov 0 and a result of 1.0. A cov of 0.75
        /// or more gives 0. Fewer than three sentences, or a mean under three words, gives 0.
        /// </summary>
        private static double ComputeSentenceUniformity(string text)
        {
            var sentences = text.Split(new[] { '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
            if (sentences.Length < 3) return 0.0;

            var lens = sentences.Select(s => s.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length).ToArray();
            var mean = lens.Average();
            if (mean < 3.0) return 0.0;
            var variance = lens.Select(l => (l - mean) * (l - mean)).Average();
            var stddev = Math.Sqrt(variance);
            var cov = stddev / mean;
            return Math.Max(0.0, Math.Min(1.0, 1.0 - cov / 0.75));
        }

        /// <summary>
        /// Multiplies the hit rate by 50 and caps it at 1. One stock word in 100 tokens gives 0.5,
        /// and one in 50 or more gives 1.0.
        /// </summary>
        private static double ComputeOvertokenRate(List<string> tokens)
        {
            if (tokens.Count == 0) return 0.0;
            var hits = tokens.Count(t => _llmOverTokens.Contains(t));
            var rate = (double)hits / tokens.Count;
            return Math.Min(1.0, rate * 50.0);
        }

        /// <summary>
        /// Splits the tokens into whole windows of 10 and drops any trailing partial window. It
        /// takes the function-word ratio of each window and returns their standard deviation
        /// divided by 0.2, capped at 1. Ratios 0.1 and 0.5 have mean 0.3 and stddev 0.2, giving
        /// 1.0.
        /// </summary>
        private static double ComputeBurstinessProxy(List<string> tokens)
        {
            if (tokens.Count < 20) return 0.5;
            var windowRatios = new List<double>();
            const int windowSize = 10;
            for (var i = 0; i + windowSize <= tokens.Count; i += windowSize)
            {
                var fnCount = 0;
                for (var j = i; j < i + windowSize; j++) if (_functionWords.Contains(tokens[j])) fnCount++;
                windowRatios.Add((double)fnCount / windowSize);
            }
            if (windowRatios.Count < 2) return 0.5;
            var mean = windowRatios.Average();
            var variance = windowRatios.Select(r => (r - mean) * (r - mean)).Average();
            var stddev = Math.Sqrt(variance);
            return Math.Max(0.0, Math.Min(1.0, stddev / 0.2));
        }

        /// <summary>
        /// Keeps letters, digits and hyphens, lower-cased. Any other character ends the current
        /// token, so "don't" becomes "don" and "t".
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            var sb = new System.Text.StringBuilder();
            foreach (var c in text)
            {
                if (char.IsLetterOrDigit(c) || c == '-')
                    sb.Append(char.ToLower(c));
                else if (sb.Length > 0)
                {
                    tokens.Add(sb.ToString());
                    sb.Clear();
                }
            }
            if (sb.Length > 0) tokens.Add(sb.ToString());
            return tokens;
        }
    }

    /// <summary>
    /// Returned by Score; Score is clamped to 0 to 1, or is 0 when Verdict is NotScored.
    /// </summary>
    public sealed class LlmScore
    {
        public double Score { get; set; }
        public LlmVerdict Verdict { get; set; }
    }

    /// <summary>
    /// Payload of SignalRaised, carrying the caller's context and at most the first 120 characters
    /// of the text.
    /// </summary>
    public sealed class LlmSignal
    {
        public LlmContext Context { get; set; }
        public double Score { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string? SampleFirstChars { get; set; }
    }
}
