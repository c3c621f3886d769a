/*
 * Runs a file or byte buffer through a fixed sequence of detectors and returns a DeepScanResult
 * holding the verdict, per-stage timings and a trace log. ScanAsync and ScanBytesAsync check their
 * input and then call RunPipelineAsync. RunPipelineAsync hashes the data and then runs signature
 * lookup, PE parsing, entropy and heuristics, YARA and the Bayesian classifier in that order. It
 * stops at the first conclusive detection or at the first stage that throws. A YARA match only
 * counts when HasCorroboratedYaraEvidence finds backing evidence. Every scan, whatever its
 * outcome, updates shared counters through Interlocked operations, so GetStats can be called while
 * scans are running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Analysis;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// Multi-stage analysis pipeline:
    /// Signature → PE/heuristic → YARA + ML featurization → Bayesian → escalation.
    /// </summary>
    public class DeepScanPipeline
    {
        /// <summary>
        /// Each detector may be null. RunPipelineAsync null-checks every one before use, skips that
        /// detector's work and still records the stage as executed.
        /// </summary>
        private readonly SignatureDatabase _sigDb;
        private readonly HeuristicAnalyzer _heuristic;
        private readonly YaraEngine _yara;
        private readonly BayesianClassifier _bayesian;
        private readonly PeAnalyzer _pe;
        private readonly EntropyAnalyzer _entropy;

        /// <summary>
        /// Shared across concurrent scans and changed only through Interlocked. _cumulativeTicks is
        /// the sum of every scan's TotalDuration ticks, and GetStats divides it by _totalScanned to
        /// get the average.
        /// </summary>
        private long _totalScanned;
        private long _totalMalicious;
        private long _totalTrustSkipped;
        private long _cumulativeTicks;
        /// <summary>
        /// Seeded in the constructor with every DeepScanStage value, so stats list stages with zero
        /// detections too.
        /// </summary>
        private readonly ConcurrentDictionary<DeepScanStage, long> _detectionsByStage = new();

        /// <summary>
        /// The memory-pattern stage only considers buffers strictly smaller than this, which is
        /// 52,428,800 bytes.
        /// </summary>
        private const long MaxMemoryBytes = 50L * 1024 * 1024;
        /// <summary>
        /// ReadAllAsync rejects files larger than this (209,715,200 bytes). The limit is below
        /// int.MaxValue, so the checked cast to an array length cannot overflow.
        /// </summary>
        internal const long MaximumFileScanBytes = 200L * 1024 * 1024;
        /// <summary>
        /// A classifier probability at or above this marks the data as suspicious. On its own it
        /// also satisfies the YARA corroboration check.
        /// </summary>
        private const double SuspicionThreshold = 0.55;
        /// <summary>
        /// A heuristic score at or above this counts as suspicious even when the heuristic's own
        /// IsSuspicious flag is false.
        /// </summary>
        private const double HeuristicSuspicionScore = 45.0;
        /// <summary>
        /// For a managed .NET image, this many distinct YARA families or more is treated as
        /// saturation, and the matches then no longer count as corroboration by themselves.
        /// </summary>
        internal const int DetectorCorpusSaturationMatchCount = 10;

        public DeepScanPipeline(
            SignatureDatabase sigDb,
            HeuristicAnalyzer heuristic,
            YaraEngine yara,
            BayesianClassifier bayesian,
            PeAnalyzer pe,
            EntropyAnalyzer entropy)
        {
            _sigDb = sigDb;
            _heuristic = heuristic;
            _yara = yara;
            _bayesian = bayesian;
            _pe = pe;
            _entropy = entropy;

            // Seeding every stage to zero lets UpdateStats and GetStats assume a key exists for
            // each stage.
            foreach (DeepScanStage stage in Enum.GetValues(typeof(DeepScanStage)))
            {
                _detectionsByStage[stage] = 0;
            }
        }

        /// <summary>
        /// Reports the classifier's revision, or 0 when no classifier was supplied.
        /// </summary>
        public virtual long AnalysisRevision => _bayesian?.AnalysisRevision ?? 0;

        /// <summary>
        /// Decides whether YARA matches are backed by other evidence. A classifier probability of
        /// at least 0.55 is enough on its own. Otherwise there must be at least three distinct
        /// non-blank match names, no saturation, and one of: a suspicious heuristic, a malformed MZ
        /// file, or a signed PE whose publisher is not trusted. Example: four families, P=0.3 and
        /// heuristic score 50 give true, while twelve families on a managed image with P=0.3 give
        /// false.
        /// </summary>
        internal static bool HasCorroboratedYaraEvidence(
            IEnumerable<string> yaraMatches,
            byte[] data,
            string filePath,
            PeInfo peInfo,
            HeuristicResult heuristic,
            double bayesianProbability,
            out bool detectorCorpusSaturated,
            out int distinctYaraFamilyCount)
        {
            // Null matches count as empty, blank names are dropped, and names differing only in
            // case count once. For example, "Rule.A" and "rule.a" count as one family.
            distinctYaraFamilyCount = (yaraMatches ?? Enumerable.Empty<string>())
                .Where(match => !string.IsNullOrWhiteSpace(match))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            bool managedDotNet = peInfo != null && peInfo.IsValid && peInfo.IsManaged;
            // Both out values are set before any early return, so callers always receive them.
            detectorCorpusSaturated = managedDotNet &&
                                      distinctYaraFamilyCount >= DetectorCorpusSaturationMatchCount;
            // A high classifier probability short-circuits the family-count and saturation checks.
            if (bayesianProbability >= SuspicionThreshold)
            {
                return true;
            }
            if (distinctYaraFamilyCount < 3 || detectorCorpusSaturated)
            {
                return false;
            }

            bool heuristicCorroboration = heuristic != null &&
                                          (heuristic.IsSuspicious || heuristic.Score >= HeuristicSuspicionScore);
            // True when the data starts with the two-byte MZ signature that opens a PE file but
            // the parser produced no valid result.
            bool malformedExecutable = data != null &&
                                       data.Length >= 2 &&
                                       data[0] == 0x4D &&
                                       data[1] == 0x5A &&
                                       (peInfo == null || !peInfo.IsValid);
            bool authenticodeSubjectMismatch = false;
            // The publisher check runs only for a valid, signed PE whose path exists on disk. A
            // ScanBytesAsync identifier that is not a real file skips it.
            if (peInfo != null &&
                peInfo.IsValid &&
                peInfo.IsSigned &&
                !string.IsNullOrWhiteSpace(filePath) &&
                File.Exists(filePath))
            {
                // Any signature that SystemSafelist does not accept as a trusted publisher counts
                // as corroboration.
                bool trusted = SystemSafelist.IsSignedByTrustedPublisher(filePath, out _);
                authenticodeSubjectMismatch = !trusted;
            }

            return heuristicCorroboration || malformedExecutable || authenticodeSubjectMismatch;
        }

        // ---------------- public API -----------------

        public async Task<DeepScanResult> ScanAsync(
            string filePath,
            bool enableConsensus = true,
            CancellationToken ct = default)
        {
            // No exception escapes this method. Every failure, including cancellation, becomes a
            // result with AnalysisComplete false. The finally block times and counts the scan on
            // every path, including the early returns.
            var result = new DeepScanResult { FilePath = filePath ?? string.Empty };
            var sw = Stopwatch.StartNew();
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    MarkIncomplete(result, "Input", "Invalid path");
                    return result;
                }

                // A self-image skip is reported as complete and not malicious. It is counted both
                // as scanned (in finally) and as trust-skipped.
                if (ShouldBypassDeepScan(filePath))
                {
                    result.TraceLog.Add("Exact Quarivio image identity: skipping deep scan");
                    result.AnalysisComplete = true;
                    Interlocked.Increment(ref _totalTrustSkipped);
                    return result;
                }

                DeepScanInput input;
                try
                {
                    input = await ReadAllAsync(filePath, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer handler marks WasCancelled, rather
                    // than recording it as a Read failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // Size-range violations and a file length that changed during the read both
                    // arrive here as Read failures.
                    MarkIncomplete(result, "Read", DescribeException(ex));
                    return result;
                }
                await RunPipelineAsync(result, input.Data, filePath, enableConsensus, ct).ConfigureAwait(false);
                // Attaches the file identity captured by the read lease to the threat, linking the
                // detection to the file instance whose bytes were scanned.
                if (result.DetectedThreat != null)
                    result.DetectedThreat.DetectedFileIdentity = RemediationSafety.CloneFileIdentity(input.Identity);
            }
            catch (OperationCanceledException)
            {
                result.WasCancelled = true;
                MarkIncomplete(result, "Cancellation", "Deep scan was cancelled");
            }
            catch (Exception ex)
            {
                MarkIncomplete(result, "Unexpected", DescribeException(ex));
            }
            finally
            {
                result.TotalDuration = sw.Elapsed;
                UpdateStats(result);
            }
            return result;
        }

        public async Task<DeepScanResult> ScanBytesAsync(byte[] data, string identifier, CancellationToken ct = default)
        {
            // The bytes are already in memory, so there is no self-image bypass and no captured
            // file identity. The identifier acts as the path for heuristics and YARA
            // corroboration, and empty input is rejected before any stage runs.
            var result = new DeepScanResult { FilePath = identifier ?? string.Empty };
            var sw = Stopwatch.StartNew();
            try
            {
                if (data == null || data.Length == 0)
                {
                    MarkIncomplete(result, "Input", "No bytes were supplied for deep analysis");
                    return result;
                }
                await RunPipelineAsync(result, data, identifier ?? string.Empty, true, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                result.WasCancelled = true;
                MarkIncomplete(result, "Cancellation", "Deep scan was cancelled");
            }
            catch (Exception ex)
            {
                MarkIncomplete(result, "Unexpected", DescribeException(ex));
            }
            finally
            {
                result.TotalDuration = sw.Elapsed;
                UpdateStats(result);
            }
            return result;
        }

        public DeepScanStats GetStats()
        {
            // Each counter is read atomically on its own, so a snapshot taken during active scans
            // can combine values from slightly different moments.
            var stats = new DeepScanStats
            {
                TotalScanned = Interlocked.Read(ref _totalScanned),
                TotalMalicious = Interlocked.Read(ref _totalMalicious),
                TotalTrustSkipped = Interlocked.Read(ref _totalTrustSkipped),
            };

            foreach (var kv in _detectionsByStage)
                stats.DetectionsByStage[kv.Key] = kv.Value;

            var total = stats.TotalScanned;
            // The average covers every counted scan, including skips and failures. Example: three
            // scans totalling 30,000 ticks average 10,000 ticks, which is 1 ms.
            stats.AverageScanTime = total > 0
                ? TimeSpan.FromTicks(Interlocked.Read(ref _cumulativeTicks) / total)
                : TimeSpan.Zero;

            return stats;
        }

        // ---------------- stages -----------------

        protected virtual async Task RunPipelineAsync(
            DeepScanResult result, byte[] data, string filePath, bool enableConsensus, CancellationToken ct)
        {
            // Hashing happens first so the signature lookup and every ThreatInfo can use the same
            // lowercase hex digest.
            result.Hash = Sha256Hex(data);
            result.TraceLog.Add($"SHA256: {result.Hash}");

            // ---- Stage 1: signature DB ----
            var sw = new Stopwatch();
            // One stopwatch is restarted per stage, and each stage's elapsed time is stored under
            // its name on both the success and failure paths.
            sw.Restart();
            result.StagesExecuted.Add(DeepScanStage.Signature);
            try
            {
                // A hash hit ends the pipeline with a confirmed verdict and confidence 1.0. No
                // later stage runs.
                if (_sigDb != null && _sigDb.ContainsHash(result.Hash))
                {
                    result.IsMalicious = true;
                    result.DetectingStage = DeepScanStage.Signature;
                    result.DetectedThreat = new ThreatInfo
                    {
                        FilePath = filePath,
                        Hash = result.Hash,
                        ThreatName = _sigDb.GetThreatName(result.Hash) ?? "Generic.Signature",
                        Severity = _sigDb.GetSeverity(result.Hash),
                        Type = _sigDb.GetThreatType(result.Hash),
                        DetectedAt = DateTime.Now,
                        Description = "Known malicious signature",
                        Detector = "SignatureDatabase",
                        Verdict = ThreatVerdict.Confirmed_Malicious,
                        Confidence = 1.0,
                        IocHardMatch = true
                    };
                    result.AnalysisComplete = true;
                    result.StageDurationsMs["Signature"] = sw.Elapsed.TotalMilliseconds;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any stage that throws ends the pipeline with an incomplete result rather than a
                // clean verdict. The same pattern repeats for every later stage.
                result.StageDurationsMs["Signature"] = sw.Elapsed.TotalMilliseconds;
                MarkIncomplete(result, "Signature", DescribeException(ex));
                return;
            }
            result.StageDurationsMs["Signature"] = sw.Elapsed.TotalMilliseconds;
            // Cancellation is only checked between stages, so a detector call already in progress
            // runs to completion.
            ct.ThrowIfCancellationRequested();

            // ---- Stage 2: PE structural analysis ----
            PeInfo peInfo = null;
            sw.Restart();
            result.StagesExecuted.Add(DeepScanStage.PeAnalysis);
            try
            {
                // peInfo stays null for non-PE data. Feature building and YARA corroboration treat
                // null as "not a valid PE".
                if (_pe != null && _pe.IsPeFile(data))
                    peInfo = _pe.Parse(data);
            }
            catch (Exception ex)
            {
                result.StageDurationsMs["PeAnalysis"] = sw.Elapsed.TotalMilliseconds;
                MarkIncomplete(result, "PeAnalysis", DescribeException(ex));
                return;
            }
            result.StageDurationsMs["PeAnalysis"] = sw.Elapsed.TotalMilliseconds;

            // ---- Stage 3: heuristic ----
            sw.Restart();
            result.StagesExecuted.Add(DeepScanStage.Heuristic);
            HeuristicResult heur = null;
            // Stays 0 when no entropy analyzer is present, and that 0 is what the classifier
            // receives.
            double entropyVal = 0;
            try
            {
                // Entropy and heuristics share the "Heuristic" timing entry, but their failures
                // are labelled "Entropy" and "Heuristic" separately.
                if (_entropy != null)
                    entropyVal = _entropy.CalculateEntropy(data);
            }
            catch (Exception ex)
            {
                result.StageDurationsMs["Heuristic"] = sw.Elapsed.TotalMilliseconds;
                MarkIncomplete(result, "Entropy", DescribeException(ex));
                return;
            }
            try
            {
                if (_heuristic != null)
                    heur = _heuristic.AnalyzeBytes(data, filePath);
            }
            catch (Exception ex)
            {
                result.StageDurationsMs["Heuristic"] = sw.Elapsed.TotalMilliseconds;
                MarkIncomplete(result, "Heuristic", DescribeException(ex));
                return;
            }
            result.StageDurationsMs["Heuristic"] = sw.Elapsed.TotalMilliseconds;

            // Same rule that HasCorroboratedYaraEvidence applies: either the analyzer's flag or a
            // score of at least 45.
            bool heuristicSuspicious = heur != null && (heur.IsSuspicious || heur.Score >= HeuristicSuspicionScore);

            ct.ThrowIfCancellationRequested();

            // ---- Stage 4: YARA ----
            sw.Restart();
            result.StagesExecuted.Add(DeepScanStage.Yara);
            List<string> yaraMatches = null;
            try
            {
                if (_yara != null)
                    yaraMatches = _yara.MatchRules(data);
            }
            catch (Exception ex)
            {
                result.StageDurationsMs["Yara"] = sw.Elapsed.TotalMilliseconds;
                MarkIncomplete(result, "Yara", DescribeException(ex));
                return;
            }
            result.StageDurationsMs["Yara"] = sw.Elapsed.TotalMilliseconds;

            // Null (no YARA engine) and an empty list both mean no hit.
            bool yaraHit = yaraMatches != null && yaraMatches.Count > 0;

            ct.ThrowIfCancellationRequested();

            // ---- Stage 5: Bayesian ML ----
            sw.Restart();
            result.StagesExecuted.Add(DeepScanStage.Bayesian);
            double mlProb = 0.0;
            try
            {
                if (_bayesian != null)
                {
                    var feats = BuildFeatures(data, peInfo, entropyVal);
                    mlProb = _bayesian.ClassifyThreatProbability(feats);
                }
            }
            catch (Exception ex)
            {
                result.StageDurationsMs["Bayesian"] = sw.Elapsed.TotalMilliseconds;
                MarkIncomplete(result, "Bayesian", DescribeException(ex));
                return;
            }
            result.StageDurationsMs["Bayesian"] = sw.Elapsed.TotalMilliseconds;

            // Example: P=0.55 is suspicious, P=0.549 is not.
            bool suspicious = mlProb >= SuspicionThreshold;
            if (yaraHit)
                result.TraceLog.Add("Corroborating YARA indicators: " + string.Join(", ", yaraMatches!.Take(8)));

            // Corroboration is true for any P of at least 0.55 even with no matches, so the
            // detection below also requires yaraHit.
            bool yaraHit2 = HasCorroboratedYaraEvidence(
                yaraMatches,
                data,
                filePath,
                peInfo,
                heur,
                mlProb,
                out bool detectorCorpusSaturated,
                out int corroboratingYaraFamilies);
            // Saturation without a suspicious probability only leaves a trace note. Corroboration
            // returned false, so no YARA detection follows.
            if (detectorCorpusSaturated && !suspicious)
            {
                result.TraceLog.Add(
                    $"Managed detector-corpus saturation ({corroboratingYaraFamilies} families): " +
                    "telemetry pending statistical corroboration");
            }

            // Strong signal: YARA hit + corroborating evidence → malicious
            if (yaraHit && yaraHit2)
            {
                // The threat name and inferred type come from the first match in list order.
                // Severity is High with confidence 0.92 when P reaches 0.55, and Medium with 0.86
                // otherwise.
                result.IsMalicious = true;
                result.DetectingStage = DeepScanStage.Yara;
                result.DetectedThreat = new ThreatInfo
                {
                    FilePath = filePath,
                    Hash = result.Hash,
                    ThreatName = "YARA:" + yaraMatches![0],
                    Severity = suspicious ? ThreatSeverity.High : ThreatSeverity.Medium,
                    Type = InferType(yaraMatches[0]),
                    DetectedAt = DateTime.Now,
                    Description = "Corroborated YARA matches: " + string.Join(", ", yaraMatches)
                                  + $" | heuristic={heur?.Score ?? 0:F1}, P={mlProb:F2}",
                    HeuristicScore = heur?.Score ?? 0,
                    Verdict = ThreatVerdict.Likely_Malicious,
                    Confidence = suspicious ? 0.92 : 0.86,
                    YaraHardMatch = false
                };
                result.AnalysisComplete = true;
                return;
            }

            // Suspicious heuristics + ML confirms → escalate
            if (heuristicSuspicious && suspicious)
            {
                // Both the heuristic and the classifier must agree. Severity and verdict split at
                // P=0.8, and confidence is P clamped to [0,1]. Example: P=0.7 gives Medium,
                // Suspicious and confidence 0.7.
                result.IsMalicious = true;
                result.DetectingStage = DeepScanStage.Bayesian;
                result.DetectedThreat = new ThreatInfo
                {
                    FilePath = filePath,
                    Hash = result.Hash,
                    ThreatName = "Heuristic.Suspicious",
                    Severity = mlProb >= 0.8 ? ThreatSeverity.High : ThreatSeverity.Medium,
                    Type = heur?.SuggestedType ?? ThreatType.Generic,
                    DetectedAt = DateTime.Now,
                    Description = $"Heuristic score {heur?.Score ?? 0:F1}, P={mlProb:F2}",
                    HeuristicScore = heur?.Score ?? 0,
                    Detector = "DeepScanPipeline",
                    Verdict = mlProb >= 0.8 ? ThreatVerdict.Likely_Malicious : ThreatVerdict.Suspicious,
                    Confidence = Math.Max(0,Math.Min(1,mlProb))
                };
                result.AnalysisComplete = true;
                return;
            }

            // ---- Stage 6: Memory analysis (optional, expensive — gate behind cost) ----
            if (data.Length < MaxMemoryBytes && suspicious && (heuristicSuspicious || yaraHit))
            {
                // The memory-pattern stage records its timing and its place in StagesExecuted only
                // when its entry condition holds.
                ct.ThrowIfCancellationRequested();
                sw.Restart();
                result.StagesExecuted.Add(DeepScanStage.MemoryAnalysis);
                // For pure-file scanning we use a synthetic memory view built from the buffer.
                double memScore = MemoryPatternScore(data);
                result.StageDurationsMs["MemoryAnalysis"] = sw.Elapsed.TotalMilliseconds;
                // Reaching 0.7 needs both score parts. Example: capped jump/NOP evidence (0.4)
                // plus four string matches (0.32) gives 0.72.
                if (memScore >= 0.7)
                {
                    result.IsMalicious = true;
                    result.DetectingStage = DeepScanStage.MemoryAnalysis;
                    result.DetectedThreat = new ThreatInfo
                    {
                        FilePath = filePath,
                        Hash = result.Hash,
                        ThreatName = "MemoryPattern.Suspicious",
                        Severity = ThreatSeverity.Medium,
                        Type = ThreatType.Generic,
                        DetectedAt = DateTime.Now,
                        Description = "Embedded shellcode patterns",
                        HeuristicScore = heur?.Score ?? 0
                    };
                    result.AnalysisComplete = true;
                    return;
                }
            }

            // Reached only when no stage produced a detection. The data is then reported as clean
            // and complete.
            result.IsMalicious = false;
            result.AnalysisComplete = true;
        }

        /// <summary>
        /// Clears completion and stores bounded text: stage up to 64 chars, detail up to 512, trace
        /// line up to 640. A null result is ignored.
        /// </summary>
        private static void MarkIncomplete(DeepScanResult result, string stage, string detail)
        {
            if (result == null) return;
            result.AnalysisComplete = false;
            result.FailureStage = BoundFailureText(stage, 64, "Unknown");
            result.FailureDetail = BoundFailureText(detail, 512, "No diagnostic was supplied");
            result.TraceLog.Add(BoundFailureText(
                $"{result.FailureStage} failed: {result.FailureDetail}", 640, "Deep analysis failed"));
        }

        private static string DescribeException(Exception exception)
        {
            // GetBaseException reports the innermost exception, so a wrapped failure shows its
            // root cause. A null exception yields "Unknown failure".
            Exception ex = exception?.GetBaseException();
            return ex == null
                ? "Unknown failure"
                : BoundFailureText($"{ex.GetType().Name}: {ex.Message}", 512, ex.GetType().Name);
        }

        private static string BoundFailureText(string value, int maximumLength, string fallback)
        {
            // Blank input falls back to the supplied text, and CR/LF become spaces so each trace
            // entry stays on one line. Truncation happens after trimming. Example: a 700-char
            // detail is cut to 512.
            string text = string.IsNullOrWhiteSpace(value) ? fallback : value;
            text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.Length > maximumLength ? text.Substring(0, maximumLength) : text;
        }

        // ---------------- helpers -----------------

        private static Dictionary<string, double> BuildFeatures(byte[] data, PeInfo peInfo, double entropy)
        {
            // The classifier expects the same handful of features it was trained on.
            var dict = new Dictionary<string, double>
            {
                { "fileSize", data.Length },
                { "entropy", entropy },
                { "maxSectionEntropy", 0.0 },
                { "suspiciousImportRatio", 0.0 },
                { "writableExecutableCount", 0.0 },
                { "sectionNameAnomalyScore", 0.0 },
                { "importCount", 0.0 },
                { "sectionCount", 0.0 }
            };

            // For non-PE or invalid PE data, every PE feature keeps its default of 0.
            if (peInfo != null && peInfo.IsValid)
            {
                dict["importCount"] = peInfo.Imports?.Count ?? 0;
                dict["sectionCount"] = peInfo.Sections?.Count ?? 0;
                // This condition guards only the max-entropy line. The import ratio below is
                // computed for every valid PE.
                if (peInfo.SectionEntropies != null && peInfo.SectionEntropies.Count > 0)
                    dict["maxSectionEntropy"] = peInfo.SectionEntropies.Values.Max();

                    // Suspicious import ratio: share of suspicious imports among all imports.
                    int totalImports = peInfo.Imports?.Count ?? 0;
                    int suspiciousImports = peInfo.SuspiciousImports?.Count ?? 0;
                    // Guards the division. Example: 3 suspicious imports out of 60 gives a ratio
                    // of 0.05, and zero imports leave it at 0.
                    if (totalImports > 0)
                        dict["suspiciousImportRatio"] =
                            (double)suspiciousImports / totalImports;
                }

            return dict;
        }

        private static double MemoryPatternScore(byte[] data)
        {
            // The score has two parts, each capped at 0.4, so the result never exceeds 0.8.
            // Buffers under 64 bytes score 0.
            double score = 0;
            int n = data.Length;

            // NOP-sled detector: sequences of 0x90 of length ≥ 8.
            if (n < 64) return 0;
            // Look for NOP runs.
            int nopRun = 0;
            // A 0x90 run counts only when it is at least 8 bytes long and starts with at least 9
            // bytes left in the buffer. Runs are measured in chunks of at most 64 bytes, so a
            // 200-byte run counts as four runs (64, 64, 64, 8). Each jump/call byte increments the
            // same counter.
            for (int i = 0; i < n - 4;)
            {
                byte b = data[i];
                if (b == 0x90 && i + 8 < n)
                {
                    int run = 0;
                    while (i + run < n && data[i + run] == 0x90 && run < 64) run++;
                    if (run >= 8) nopRun++;
                    // run is at least 1 here because the current byte is 0x90, so the loop always
                    // advances.
                    i += Math.Max(1, run);
                    continue;
                }
                if (b == 0xEB || b == 0xE8 || b == 0xE9)
                {
                    // jmp/call — common in shellcode launchers
                    nopRun++;
                }
                i++;
            }
            // The counter contributes one hundredth per event. Example: 25 events add 0.25, and 40
            // or more reach the 0.4 cap.
            score += Math.Min(0.4, nopRun / 100.0);

            // Suspicious strings that only appear in shellcode / continued-in-memory payloads.
            var needles = new[]
            {
                Encoding.ASCII.GetBytes("UPX!"),
                Encoding.ASCII.GetBytes("VirtualAllocEx"),
                Encoding.ASCII.GetBytes("WriteProcessMemory"),
                Encoding.ASCII.GetBytes("CreateRemoteThread"),
                Encoding.ASCII.GetBytes("kernel32.dll")
            };
            int matches = 0;
            foreach (var nd in needles)
                if (Contains(data, nd)) matches++;
            // Each distinct string found adds 0.08. All five together reach exactly the 0.4 cap,
            // and repeats of one string count once.
            score += Math.Min(0.4, matches * 0.08);

            return Math.Min(1.0, score);
        }

        private static bool Contains(byte[] hay, byte[] needle)
        {
            // Naive byte-by-byte search. An empty needle or a buffer shorter than the needle
            // returns false.
            if (needle.Length == 0 || hay.Length < needle.Length) return false;
            for (int i = 0, j = hay.Length - needle.Length; i <= j; i++)
            {
                bool ok = true;
                for (int k = 0; k < needle.Length; k++)
                {
                    if (hay[i + k] != needle[k]) { ok = false; break; }
                }
                if (ok) return true;
            }
            return false;
        }

        private static ThreatType InferType(string name)
        {
            // The first matching substring wins, so order matters: "Trojan.Spy" maps to Spyware
            // because "spy" is tested before "trojan". Unmatched names default to Virus.
            if (string.IsNullOrEmpty(name)) return ThreatType.Generic;
            string n = name.ToLowerInvariant();
            if (n.Contains("ransom")) return ThreatType.Ransomware;
            if (n.Contains("worm")) return ThreatType.Worm;
            if (n.Contains("spy")) return ThreatType.Spyware;
            if (n.Contains("adware")) return ThreatType.Adware;
            if (n.Contains("rootkit")) return ThreatType.Rootkit;
            if (n.Contains("trojan") || n.Contains("loader")) return ThreatType.Trojan;
            if (n.Contains("exploit") || n.Contains("cve")) return ThreatType.Exploit;
            return ThreatType.Virus;
        }

        internal static bool ShouldBypassDeepScan(string filePath)
        {
            // The bypass depends only on SelfTrust's path check.
            return SelfTrust.IsSelfPath(filePath);
        }

        private static string Sha256Hex(byte[] data)
        {
            // Produces 64 lowercase hex characters, two per byte.
            using var sha = SHA256.Create();
            byte[] h = sha.ComputeHash(data);
            var sb = new StringBuilder(h.Length * 2);
            for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Pairs the scanned bytes with the identity captured by the same read lease.
        /// </summary>
        private sealed class DeepScanInput
        {
            internal byte[] Data;
            internal RemediationFileIdentity Identity;
        }

        private static async Task<DeepScanInput> ReadAllAsync(string path, CancellationToken ct)
        {
            // Opened for asynchronous sequential reading with an 81,920-byte buffer. The using
            // declaration releases the lease on every exit path.
            using var lease = ScannerFileReadLease.Open(
                path,
                81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var fs = lease.Stream;
            long length = fs.Length;
            // Zero-length and oversized files are rejected before the buffer is allocated.
            if (length <= 0 || length > MaximumFileScanBytes)
                throw new IOException("File size is outside the bounded deep-scan range");
            var buf = new byte[checked((int)length)];
            int total = 0;
            // ReadAsync may return fewer bytes than requested, so reading repeats until the buffer
            // is full. An early end of stream then surfaces as EndOfStreamException.
            while (total < buf.Length)
            {
                int n = await fs.ReadAsync(buf, total, buf.Length - total, ct).ConfigureAwait(false);
                if (n <= 0) break;
                total += n;
            }
            if (total != buf.Length)
                throw new EndOfStreamException("File length changed during deep scan");
            // The handle identity is checked after the bytes are in memory and before they are
            // returned.
            lease.VerifyOpenHandleIdentity();
            return new DeepScanInput { Data = buf, Identity = lease.CapturedIdentity };
        }

        private void UpdateStats(DeepScanResult result)
        {
            // Every scan is counted, including skips and failures. Only malicious results add to
            // the per-stage detections, and AddOrUpdate inserts a stage that is missing.
            Interlocked.Increment(ref _totalScanned);
            Interlocked.Add(ref _cumulativeTicks, result.TotalDuration.Ticks);
            if (result.IsMalicious)
            {
                Interlocked.Increment(ref _totalMalicious);
                _detectionsByStage.AddOrUpdate(result.DetectingStage, 1, (k, v) => v + 1);
            }
        }
    }
}
