/*
 * Accumulates evidence about suspicious subjects into per-key nodes and turns it into a posterior
 * that drives advisory and escalation events. AddSignal is the entry point. Under the node's
 * Signals lock it prunes and appends the signal, then calls FuseLocked, which combines decayed
 * per-family log-likelihood ratios with the prior, a kill-chain bonus, capped exculpation and
 * lineage taint from parents linked by RecordLineage. It then updates the latches and raises
 * events once the lock is released. OnSubjectExonerated reverses nodes that raised something and
 * reports false positives to VerdictCalibration, and Sweep, also triggered from AddSignal, evicts
 * idle nodes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Quarivio.Core.Logging;
using Quarivio.Core.Reliability;
using Quarivio.Models;

namespace Quarivio.Core
{
    public static class DefenseGraph
    {
        /// <summary>
        /// Shared by all threads, with keys from BuildKey compared case-insensitively. Each node's
        /// Signals list also serves as the lock guarding that node's mutable state in this class.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DefenseNode> _nodes =
            new ConcurrentDictionary<string, DefenseNode>(StringComparer.OrdinalIgnoreCase);

        // Escalation threshold
        private static readonly double EscalateLogOdds = 0.0; // posterior ≥ 0.5
        /// <summary>
        /// At escalation, a posterior at or above this gives Critical severity and anything lower
        /// gives High.
        /// </summary>
        private static readonly double CriticalPosterior = 0.97;
        /// <summary>
        /// AddSignal drops the oldest entries so that a node holds at most this many signals after
        /// appending.
        /// </summary>
        private static readonly int MaxSignalsPerNode = 256;
        private static readonly double DefaultHalfLifeSeconds = 300; // 5 minutes
        /// <summary>
        /// ln(1e-5) ≈ -11.51. One undiscounted Critical kind (ln 3000 ≈ 8.01) only reaches -3.50,
        /// below the advisory line of -2.94, while two such families reach 4.50 and escalate.
        /// </summary>
        private static readonly double PriorLogOdds = Math.Log(1e-5);  // prior 1e-5
        private static readonly double AdvisoryLogOdds = Math.Log(0.05 / (1 - 0.05)); // posterior ≥ 5% -> advisory
        /// <summary>
        /// This is ≈ -4.60, well under advisory (-2.94) and escalation (0), so a node must fall
        /// clearly below those lines before its latches clear, which keeps it from flapping at the
        /// boundary.
        /// </summary>
        private static readonly double RearmLogOdds = Math.Log(0.01 / (1 - 0.01));    // posterior < 1% -> re-arm
        private static readonly double ExculpationCapLnLr = 8.0;  // Exculpation total cannot exceed this.
        /// <summary>
        /// A child inherits this share of each qualifying parent's direct evidence before decay.
        /// </summary>
        private const double TaintFraction = 0.5;
        /// <summary>
        /// Taint halves for every 600 s since the parent's direct evidence was last fused.
        /// </summary>
        private const double TaintHalfLifeSeconds = 600;
        private const int MaxParentsPerNode = 4;                                  // oldest dropped first
        private static readonly double TaintCapLnLr = Math.Log(100.0);          // no inherited escalation alone.
        private static readonly double TaintMinParentDirectLnLr = Math.Log(0.05 / (1 - 0.05)) - Math.Log(1e-5); // ≈ 8.57 — advisory minus prior
        private static readonly double KillChainBonusLnLr = Math.Log(5.0);        // bonus for an ordered kill-chain
        /// <summary>
        /// The fewest time-ordered, stage-consistent families that earn KillChainBonusLnLr.
        /// </summary>
        private const int KillChainMinSteps = 3;

        // Exculpation probe
        public static Func<DefenseNode, IEnumerable<DefenseSignal>> ExculpationProbe;

        // Diagnostic counters
        private static long _signalsThisSession;
        /// <summary>
        /// Both counters are changed only through Interlocked and read through Interlocked.Read,
        /// which keeps the 64-bit values atomic across threads.
        /// </summary>
        private static long _escalationsThisSession;

        // MITRE stage
        private static int MitreStage(string techniqueId)
        {
            if (string.IsNullOrEmpty(techniqueId)) return 0;
            if (_mitreStage.TryGetValue(techniqueId, out int s)) return s;
            // A sub-technique id falls back to the part before its first dot, so T1059.001
            // resolves through T1059 to stage 3. Unmapped ids give 0, which KillChainCoherent
            // skips.
            int dot = techniqueId.IndexOf('.');
            if (dot > 0 && _mitreStage.TryGetValue(techniqueId.Substring(0, dot), out s)) return s;
            return 0;
        }

        // ---- Events ----
        public static event EventHandler<DefenseEscalation> Escalated;
        /// <summary>
        /// All three events are raised with a null sender after the node lock is released, and any
        /// handler exception is swallowed.
        /// </summary>
        public static event EventHandler<DefenseNode> AdvisoryRaised;
        public static event EventHandler<DefenseNode> SignalAdded;

        public static long SignalsThisSession
        {
            get { return System.Threading.Interlocked.Read(ref _signalsThisSession); }
        }

        public static long EscalationsThisSession
        {
            get { return System.Threading.Interlocked.Read(ref _escalationsThisSession); }
        }

        /// <summary>
        /// Builds a fresh case-insensitive copy on each read. It exposes the base log-LR, without
        /// the VerdictCalibration discount that Weight applies.
        /// </summary>
        public static IReadOnlyDictionary<string, double> CalibratedKinds
        {
            get
            {
                var d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _kinds)
                    d[kv.Key] = kv.Value.LnLr;
                return d;
            }
        }

        // Per-kind calibrated log-LR + decay half-life.
        private sealed class KindCalibration
        {
            /// <summary>
            /// Natural-log likelihood ratio; negative values mark exculpating kinds.
            /// </summary>
            public double LnLr;
            public double HalfLifeSeconds;
            public KindCalibration(double lnLr, double halfLifeSeconds) { LnLr = lnLr; HalfLifeSeconds = halfLifeSeconds; }
        }
        /// <summary>
        /// Kinds missing from this table get a severity-based weight and the 300 s default
        /// half-life.
        /// </summary>
        private static readonly Dictionary<string, KindCalibration> _kinds =
            new Dictionary<string, KindCalibration>(StringComparer.OrdinalIgnoreCase)
            {
                // CRITICAL
                ["ClipboardHijack"]           = new KindCalibration(Math.Log(3000), 1800),
                ["DecoyHit"]                  = new KindCalibration(Math.Log(3000), 1800),
                ["SupplyChain"]               = new KindCalibration(Math.Log(1000), 1800),
                ["SupplyChainSubstitution"]   = new KindCalibration(Math.Log(300), 1800),
                // HIGH
                ["CookieTheft"]               = new KindCalibration(Math.Log(300), 600),
                ["BrowserHijack"]             = new KindCalibration(Math.Log(300), 600),
                ["HidInjection"]              = new KindCalibration(Math.Log(300), 600),
                ["ZeroTrustBlock"]            = new KindCalibration(Math.Log(300), 600),
                ["Keylogger"]                 = new KindCalibration(Math.Log(100), 600),
                ["LateralMovement"]           = new KindCalibration(Math.Log(100), 600),
                // MEDIUM
                ["FilelessDrop"]              = new KindCalibration(Math.Log(30),  300),
                ["ZeroTrustGrey"]             = new KindCalibration(Math.Log(30),  300),
                ["PeerIncident"]              = new KindCalibration(Math.Log(30),  900),
                // Threat Correlator meta-detections (high-confidence)
                ["RansomBehavior"]            = new KindCalibration(Math.Log(1000), 1800),
                ["SelfTamper"]                = new KindCalibration(Math.Log(1000), 1800),
                ["FilelessAttack"]            = new KindCalibration(Math.Log(300), 600),
                ["ExecutionBlocked"]          = new KindCalibration(Math.Log(300), 600),
                ["FleetIoc"]                  = new KindCalibration(Math.Log(100), 1800),
                ["DecoyProbe"]                = new KindCalibration(Math.Log(30), 600),
                // LOW
                ["UnknownExternalEdge"]       = new KindCalibration(Math.Log(10),  300),
                ["BehaviorAnomaly"]           = new KindCalibration(Math.Log(10),  300),
                ["LlmAuthored"]               = new KindCalibration(Math.Log(3),   120),
                // Exculpation
                ["Exculpate.OperatorAllowListed"] = new KindCalibration(-Math.Log(1000.0), 1800),
                ["Exculpate.SystemSafelisted"]    = new KindCalibration(-Math.Log(100.0),  1800),
                ["Exculpate.TrustedSignature"]    = new KindCalibration(-Math.Log(50.0),   1800),
                ["Exculpate.FleetTrusted"]        = new KindCalibration(-Math.Log(20.0),   1800),
                ["Exculpate.KnownDevTool"]        = new KindCalibration(-Math.Log(10.0),   1800),
            };

        // Records a piece of evidence against one subject.
        public static void AddSignal(string subject, int processId, string hash, string remoteIp, DefenseSignal signal)
        {
            if (signal == null) return;
            // If reading the setting throws, the exception is swallowed and the signal is still
            // processed.
            try { if (!QuarivioSettings.Current.DefenseGraphEnabled) return; } catch { }

            // Only an unset timestamp is replaced. A supplied one is kept, and all ageing in this
            // call is measured from it.
            signal.At = signal.At == default(DateTime) ? DateTime.UtcNow : signal.At;

            string key = BuildKey(subject, processId, hash, remoteIp);
            // Identity fields come only from the call that creates the node; later signals under
            // the same key leave them unchanged.
            var node = _nodes.GetOrAdd(key, _ => new DefenseNode
            {
                Key = key,
                Subject = subject,
                ProcessId = processId,
                Hash = hash,
                RemoteIp = remoteIp,
                FirstSeen = signal.At,
                LastSeen = signal.At,
            });

            // These are filled in under the lock and acted on after it, so event handlers never
            // run while the node is locked.
            DefenseEscalation escalatedHit = null;
            bool advisoryFired = false;

            lock (node.Signals)
            {
                var now = signal.At;
                // After eight half-lives a signal's weight is at most 1/256 of its start, so it is
                // dropped. Age here is measured from this signal's time, not from the clock.
                node.Signals.RemoveAll(s => (now - s.At).TotalSeconds > HalfLifeSeconds(s) * 8);
                if (node.Signals.Count >= MaxSignalsPerNode)
                {
                    // Removes from the front, which holds the oldest by insertion, to leave room
                    // for one more. With 256 stored, one is removed and the count returns to 256
                    // after Add.
                    node.Signals.RemoveRange(0, node.Signals.Count - MaxSignalsPerNode + 1);
                }
                node.Signals.Add(signal);
                // Keeps LastSeen from moving backwards when signals arrive out of order; Sweep
                // measures idle age from it.
                if (now > node.LastSeen) node.LastSeen = now;
                System.Threading.Interlocked.Increment(ref _signalsThisSession);
                double incW = Weight(signal);
                // Only positive evidence enters the sequential test. It goes in as a likelihood
                // ratio of exp(weight), under the same family name that FuseLocked uses.
                if (incW > 0)
                {
                    string incDet = string.IsNullOrEmpty(signal.Detector) ? (signal.Kind ?? "") : signal.Detector;
                    node.Sequential.Observe(incDet, Math.Exp(incW), now);
                }

                // FuseLocked also refreshes DirectEvidenceLnLr and PreTaintLogOdds, which the gate
                // below and any child nodes read.
                double fused = FuseLocked(node, now);
                if (!node.ExculpationProbed && fused >= AdvisoryLogOdds)
                {
                    // The flag is set before the probe is invoked, so a probe that throws or
                    // returns nothing is not retried until the node re-arms or is exonerated.
                    node.ExculpationProbed = true;
                    var probe = ExculpationProbe;
                    if (probe != null)
                    {
                        try
                        {
                            IEnumerable<DefenseSignal> exculps = probe(node);
                            if (exculps != null)
                            {
                                foreach (var e in exculps)
                                {
                                    if (e == null) continue;
                                    e.At = e.At == default(DateTime) ? now : e.At;
                                    // Probe results are appended without the pruning and cap
                                    // applied above, and the re-fuse makes them count at once.
                                    node.Signals.Add(e);
                                }
                                fused = FuseLocked(node, now);
                            }
                        }
                        catch { }
                    }
                }

                // Store the fused log-odds + posterior.
                node.LogOdds = fused;
                // Logistic transform of the log-odds: 0 gives 0.5, and -2.94 gives 0.05.
                node.Posterior = 1.0 / (1.0 + Math.Exp(-fused));

                // Anytime-valid (always-valid) false-alarm certificate: track the
                // running sequential likelihood e-value and convert it into a
                // distribution-free Type-I bound valid at EVERY sample size.
                double eValue = node.Sequential.EValue(now);
                node.SequentialEValue = eValue;
                node.AnytimeFalseAlarmBound = Reliability.AnytimeValidCertificate.FalseAlarmBound(eValue);

                // Hysteresis re-arm: once the posterior decays decisively below
                // the advisory line (~1%), clear the level-latch so a genuinely
                // NEW infection re-escalates.
                if (node.Escalated && fused < RearmLogOdds)
                {
                    node.Escalated = false;
                    node.AdvisoryRaised = false;
                    node.ExculpationProbed = false; // maths says safe → re-probe is fresh
                    try
                    {
                        EventLogger.Instance.Info(
                            "DefenseGraph",
                            $"Re-armed {key} (posterior decayed to {node.Posterior:0.####})");
                    }
                    catch { }
                }

                // Anytime-valid escalation gate.
                bool alwaysValidOk = true;
                bool gateEnabled = false;
                // The gate stays off unless the setting is on. A failing read also leaves it off,
                // so escalation then rests on the posterior alone.
                try { gateEnabled = QuarivioSettings.Current.AnytimeValidEscalationEnabled; } catch { }
                if (gateEnabled)
                {
                    // Passes when the node's own evidence, before lineage taint, is still below
                    // even odds.
                    bool exculpationEarned = node.PreTaintLogOdds < 0.0;
                    // The e-value must reach the threshold that AnytimeValidCertificate derives
                    // for a 0.001 false-alarm level.
                    bool certificateFires = eValue >= AnytimeValidCertificate.Threshold(0.001);
                    alwaysValidOk = exculpationEarned || certificateFires;
                }

                // Posterior crosses the escalation threshold
                // AND the always-valid evidence gate passes.
                if (!node.Escalated && fused >= EscalateLogOdds && alwaysValidOk)
                {
                    node.Escalated = true;
                    node.AdvisoryRaised = true;  // Implies advisory.
                    System.Threading.Interlocked.Increment(ref _escalationsThisSession);

                    // Takes every kind present in the list, whatever its current decayed weight,
                    // excluding empty kinds and Exculpate.* kinds.
                    var distinctKindsAll = node.Signals
                        .Select(s => s.Kind ?? "")
                        .Where(k => k.Length > 0 && !k.StartsWith("Exculpate.", StringComparison.OrdinalIgnoreCase))
                        .Distinct()
                        .ToList();
                    var droveDecision = distinctKindsAll;
                    // Each such kind is credited to VerdictCalibration, not only those whose
                    // family won in FuseLocked.
                    foreach (var sym in droveDecision)
                        VerdictCalibration.RecordEscalationParticipation(sym);

                    var sev = node.Posterior >= CriticalPosterior
                        ? ThreatSeverity.Critical
                        : ThreatSeverity.High;

                    // RecommendedAction comes from DecisionPolicy. At a posterior of exactly 0.5,
                    // the lowest that escalates, it picks cost column 2 (cost 45).
                    escalatedHit = new DefenseEscalation
                    {
                        Node = node,
                        DistinctKinds = distinctKindsAll,
                        Severity = sev,
                        Posterior = node.Posterior,
                        LogOdds = fused,
                        RecommendedAction = DecisionPolicy.Recommend(node.Posterior),
                        SequentialEValue = eValue,
                        AnytimeFalseAlarmBound = node.AnytimeFalseAlarmBound,
                    };
                    try
                    {
                        EventLogger.Instance.Warning("DefenseGraph",
                            $"Escalated {key} - posterior={node.Posterior:0.####} kinds=[{string.Join(",", droveDecision)}] eValue={eValue:0.###} anytimeFPbound={node.AnytimeFalseAlarmBound:0.###e0}");
                    }
                    catch { }
                }
                else if (!node.AdvisoryRaised && fused >= AdvisoryLogOdds)
                {
                    // Reached only when escalation did not fire in this call. Escalation already
                    // sets AdvisoryRaised, so no advisory follows an escalation.
                    node.AdvisoryRaised = true;
                    advisoryFired = true;
                    try
                    {
                        EventLogger.Instance.Warning("DefenseGraph",
                            $"Advisory on {key} - posterior={node.Posterior:0.####} ({node.Signals.Count} signals); below escalation threshold");
                    }
                    catch { }
                }
            }

            if (escalatedHit != null)
            {
                try { Escalated?.Invoke(null, escalatedHit); } catch { }
            }

            if (advisoryFired)
            {
                try { AdvisoryRaised?.Invoke(null, node); } catch { }
            }

            // Raised for every accepted signal, whether or not a threshold was crossed.
            try { SignalAdded?.Invoke(null, node); } catch { }

            // Periodic sweep
            if ((System.Threading.Interlocked.Read(ref _signalsThisSession) & 0xFFL) == 0)
            {
                // Runs when the session counter's low eight bits are zero, roughly every 256th
                // signal, and evicts nodes idle for more than ten minutes.
                Sweep(_sweepIdle);
            }
        }

        // Fuses a node's evidence into its log-odds.
        private static double FuseLocked(DefenseNode node, DateTime now)
        {
            // Callers must hold node.Signals. As side effects, this method writes
            // DirectEvidenceLnLr, DirectEvidenceAtUtc and PreTaintLogOdds.
            var signals = node.Signals;
            var familyBest = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var familySignal = new Dictionary<string, DefenseSignal>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < signals.Count; i++)
            {
                var s = signals[i];
                double ageSec = (now - s.At).TotalSeconds;
                if (ageSec < 0) ageSec = 0;
                // Exponential decay by half-life: ln 300 ≈ 5.70, aged 600 s with a 600 s
                // half-life, gives 2.85. Future timestamps count at full weight.
                double decayed = Weight(s) * Math.Pow(2.0, -ageSec / HalfLifeSeconds(s));
                string fam = string.IsNullOrEmpty(s.Detector) ? (s.Kind ?? "") : s.Detector;
                // Each family keeps only its largest-magnitude signal, so repeats from one
                // detector do not stack. A stronger exculpation under the same family name
                // replaces a positive signal entirely.
                if (!familyBest.TryGetValue(fam, out var cur) || Math.Abs(decayed) > Math.Abs(cur))
                {
                    familyBest[fam] = decayed;
                    familySignal[fam] = s;   // For kill-chain coherence check
                }
            }

            double posLnLr = 0.0, negLnLr = 0.0;
            foreach (var v in familyBest)
            {
                // Positive and negative families are summed separately so that the exculpation cap
                // applies to the negatives alone.
                if (v.Value >= 0) posLnLr += v.Value; else negLnLr += v.Value;
            }

            // MITRE kill-chain
            if (posLnLr > 0.0 && KillChainCoherent(familyBest, familySignal))
                posLnLr += KillChainBonusLnLr;

            // Cap on exculpation.
            if (negLnLr < -ExculpationCapLnLr) negLnLr = -ExculpationCapLnLr;

            // Direct evidence is clamped at zero, and this is what children inherit. For example,
            // positives of 16 with exculpation capped at -8 give 8.
            double directLnLr = posLnLr + negLnLr;
            if (directLnLr < 0.0) directLnLr = 0.0;
            node.DirectEvidenceLnLr = directLnLr;
            node.DirectEvidenceAtUtc = now;

            // The same sum without taint; the escalation gate tests it against zero.
            node.PreTaintLogOdds = PriorLogOdds + posLnLr + negLnLr;

            double taint = 0.0;
            var parents = node.Parents;
            for (int k = 0; k < parents.Count; k++)
            {
                var pk = parents[k].ParentKey;
                // Parents that Sweep evicted, or that were never created, contribute nothing. The
                // parent's value is the one stored at its last fuse, read without taking its lock.
                if (DefenseGraph._nodes.TryGetValue(pk, out var parentNode))
                {
                    double pDirect = parentNode.DirectEvidenceLnLr;
                    // About 8.57: only a parent whose direct evidence alone would lift the prior
                    // to the advisory line passes taint on.
                    if (pDirect >= TaintMinParentDirectLnLr)
                    {
                        double lineageAge = (now - parentNode.DirectEvidenceAtUtc).TotalSeconds;
                        if (lineageAge < 0) lineageAge = 0;
                        // A parent with direct evidence of 10, fused 600 s ago, adds 0.5 * 10 *
                        // 0.5 = 2.5.
                        taint += TaintFraction * pDirect * Math.Pow(2.0, -lineageAge / TaintHalfLifeSeconds);
                    }
                }
            }
            // The combined taint from all parents is capped at ln 100 ≈ 4.61.
            if (taint > TaintCapLnLr) taint = TaintCapLnLr;

            return PriorLogOdds + posLnLr + negLnLr + taint;
        }

        // Lineage recording
        public static void RecordLineage(string parentSubject, int parentPid, string parentHash,
                                         string childSubject, int childPid, string childHash, string relation)
        {
            // Same setting check as AddSignal, and a throwing read is likewise ignored.
            try { if (!QuarivioSettings.Current.DefenseGraphEnabled) return; } catch { }
            // Keys here ignore remote IP, so each side falls back from hash to pid to subject.
            string parentKey = BuildKey(parentSubject, parentPid, parentHash, null);
            string childKey = BuildKey(childSubject, childPid, childHash, null);
            // A link from a key to itself is dropped, for example when parent and child share one
            // hash.
            if (string.Equals(parentKey, childKey, StringComparison.OrdinalIgnoreCase)) return;

            var now = DateTime.UtcNow;
            // Only the child is created. A parent with no node simply yields no taint until a
            // signal creates one.
            var childNode = _nodes.GetOrAdd(childKey, _ => new DefenseNode
            {
                Key = childKey, Subject = childSubject, ProcessId = childPid, Hash = childHash,
                FirstSeen = now, LastSeen = now
            });

            lock (childNode.Signals)
            {
                for (int k = 0; k < childNode.Parents.Count; k++)
                {
                    if (string.Equals(childNode.Parents[k].ParentKey, parentKey, StringComparison.OrdinalIgnoreCase))
                    {
                        // A repeated link only refreshes its time; the stored relation stays as
                        // first recorded.
                        childNode.Parents[k].At = now;
                        return;
                    }
                }
                // With four links already stored, the oldest by insertion is dropped before the
                // new one is added.
                if (childNode.Parents.Count >= MaxParentsPerNode)
                    childNode.Parents.RemoveAt(0);
                childNode.Parents.Add(new LineageLink { ParentKey = parentKey, Relation = relation, At = now });
            }
        }

        // True when at least KillChainMinSteps positive evidence families map to
        // MITRE stages that form a time-ordered, non-decreasing chain.
        private static bool KillChainCoherent(
            Dictionary<string, double> familyBest,
            Dictionary<string, DefenseSignal> familySignal)
        {
            var chain = new List<DefenseSignal>();
            foreach (var kv in familySignal)
            {
                var sigFam = kv.Key;
                var sig = kv.Value;
                // Uses each family's representative signal from FuseLocked, and only families
                // whose decayed weight is positive.
                if (!familyBest.TryGetValue(sigFam, out double d) || d <= 0) continue;
                int st = MitreStage(sig.MitreTechniqueId);
                // Signals with unmapped techniques cannot join the chain.
                if (st <= 0) continue;
                chain.Add(sig);
            }
            if (chain.Count < KillChainMinSteps) return false;

            // Order by time (Kill-Chain is time-ordered).
            chain.Sort((a, b) => a.At.CompareTo(b.At));
            int m = chain.Count;
            var length = new int[m];
            int longest = 1;
            // Longest-chain dynamic programme in O(m²): length[i] is the longest chain ending at
            // i, built over strictly earlier signals whose stage is not higher. Stages 2, 3 and 7
            // at rising times give 3 and earn the bonus; signals with equal timestamps cannot
            // chain.
            for (int i = 0; i < m; i++)
            {
                length[i] = 1;
                int si = MitreStage(chain[i].MitreTechniqueId);
                for (int j = 0; j < i; j++)
                {
                    if (chain[j].At >= chain[i].At) continue; // Need earlier.
                    if (MitreStage(chain[j].MitreTechniqueId) > si) continue;
                    if (length[j] + 1 > length[i]) length[i] = length[j] + 1;
                }
                if (length[i] > longest) longest = length[i];
            }
            return longest >= KillChainMinSteps;
        }

        private static double Weight(DefenseSignal s)
        {
            // Exculpating kinds return their log-LR undiscounted, while positive calibrated kinds
            // are scaled by VerdictCalibration.Discount.
            if (s.Kind != null && _kinds.TryGetValue(s.Kind, out var cal))
            {
                if (cal.LnLr <= 0) return cal.LnLr;
                return cal.LnLr * VerdictCalibration.Discount(s.Kind);
            }

            // Kinds not in the table fall back to severity and are still discounted; any severity
            // other than Critical, High or Medium gets ln 3 ≈ 1.10.
            double baseW;
            switch (s.Severity)
            {
                case ThreatSeverity.Critical: baseW = Math.Log(3000.0); break;
                case ThreatSeverity.High: baseW = Math.Log(300.0); break;
                case ThreatSeverity.Medium: baseW = Math.Log(30.0); break;
                default: baseW = Math.Log(3.0); break;
            }
            return baseW * VerdictCalibration.Discount(s.Kind);
        }

        private static double HalfLifeSeconds(DefenseSignal s)
        {
            if (s.Kind != null && _kinds.TryGetValue(s.Kind, out var cal))
                return cal.HalfLifeSeconds;
            return DefaultHalfLifeSeconds;
        }

        public static IReadOnlyCollection<DefenseNode> Snapshot()
        {
            // Returns a copied list, most recently seen first. The nodes in it are the live
            // objects, still mutated under their own locks.
            return _nodes.Values.OrderByDescending(n => n.LastSeen).ToList();
        }

        // Operator marked the subject benign: record false positives for the kinds
        // that drove it and reset its evidence state.
        public static void OnSubjectExonerated(string filePath, string hash)
        {
            // With neither key supplied, nothing could match.
            if (string.IsNullOrEmpty(filePath) && string.IsNullOrEmpty(hash)) return;
            foreach (var kv in _nodes)
            {
                var node = kv.Value;
                // A node matches on hash or on subject path, case-insensitively, and every
                // matching node is processed.
                if (!((!string.IsNullOrEmpty(hash) && string.Equals(node.Hash, hash, StringComparison.OrdinalIgnoreCase))
                   || (!string.IsNullOrEmpty(filePath) && string.Equals(node.Subject, filePath, StringComparison.OrdinalIgnoreCase))))
                    continue;

                lock (node.Signals)
                {
                    // Nodes that never raised anything are left untouched and report no false
                    // positive.
                    if (!node.Escalated && !node.AdvisoryRaised) continue;   // Nothing raised, nothing to undo.

                    // Collects each distinct kind that still has a positive undecayed weight in
                    // the list, which can be wider than the set of kinds that won in FuseLocked.
                    var driving = node.Signals
                        .Where(s => Weight(s) > 0.0)
                        .Select(s => s.Kind ?? "")
                        .Where(k => k.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    foreach (var sym in driving)
                        VerdictCalibration.RecordFalsePositive(sym);

                    // Fresh exculpating reset.
                    var now = DateTime.UtcNow;
                    // Positive signals are kept. This adds a -6.91 log-LR, and all exculpation
                    // together is still capped at -8, so the posterior falls while the evidence
                    // remains.
                    node.Signals.Add(new DefenseSignal
                    {
                        Kind = "Exculpate.OperatorAllowListed",
                        Detector = "Operator",
                        Detail = "operator exonerated subject",
                        Severity = ThreatSeverity.Low,
                        At = now,
                    });
                    node.Escalated = false;
                    node.AdvisoryRaised = false;
                    node.ExculpationProbed = false;
                    // The sequential test restarts from scratch, with the e-value and the
                    // false-alarm bound back at 1.
                    node.Sequential.Reset();
                    node.SequentialEValue = 1.0;
                    node.AnytimeFalseAlarmBound = 1.0;
                    // Re-fused at the current clock so that the new posterior reflects the added
                    // exculpation immediately.
                    node.LogOdds = FuseLocked(node, now);
                    node.Posterior = 1.0 / (1.0 + Math.Exp(-node.LogOdds));
                    try
                    {
                        Quarivio.Core.Logging.EventLogger.Instance.Info("DefenseGraph",
                            "Exonerated " + node.Key + " by operator; FP recorded for ["
                            + string.Join(",", driving) + "], posterior now "
                            + node.Posterior.ToString("0.####"));
                    }
                    catch { }
                }
            }
        }

        // Evicts nodes idle for longer than olderThan.
        public static void Sweep(TimeSpan olderThan)
        {
            // Removing entries while enumerating a ConcurrentDictionary is allowed. A node touched
            // concurrently may survive or be evicted, and a later signal simply creates a fresh
            // node.
            var cutoff = DateTime.UtcNow - olderThan;
            foreach (var kv in _nodes)
            {
                if (kv.Value.LastSeen < cutoff)
                {
                    DefenseNode tmp;
                    _nodes.TryRemove(kv.Key, out tmp);
                }
            }
        }

        private static string BuildKey(string subject, int pid, string hash, string remoteIp)
        {
            // Precedence is hash, then a positive pid, then remote IP, then subject. Hash abc with
            // pid 42 gives hash:abc, so all processes of one binary share a node.
            if (!string.IsNullOrEmpty(hash)) return "hash:" + hash;
            if (pid > 0) return "pid:" + pid;
            if (!string.IsNullOrEmpty(remoteIp)) return "ip:" + remoteIp;
            return "sub:" + (subject ?? "(unknown)");
        }

        // Kill-chain MITRE stage per step (chronological).

        private static readonly Dictionary<string, int> _mitreStage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["TA0043"] = 1, ["TA0001"] = 2, ["T1566"] = 2, ["T1195"] = 2, ["T1200"] = 2,
            ["TA0002"] = 3, ["T1204"] = 3, ["T1059"] = 3,
            ["TA0003"] = 4, ["T1547"] = 4, ["T1176"] = 4,
            ["TA0004"] = 5, ["TA0005"] = 6, ["T1055"] = 6, ["T1562"] = 6, ["T1027"] = 6, ["T1497"] = 6,
            ["TA0006"] = 7, ["T1056"] = 7, ["T1539"] = 7, ["T1003"] = 7,
            ["TA0007"] = 8, ["T1046"] = 8,
            ["TA0008"] = 9, ["T1021"] = 9, ["T1570"] = 9,
            ["TA0009"] = 10, ["T1115"] = 10, ["T1005"] = 10,
            ["TA0011"] = 11, ["T1071"] = 11, ["T1105"] = 11,
            ["TA0010"] = 12, ["T1041"] = 12,
            ["TA0040"] = 13, ["T1496"] = 13, ["T1486"] = 13, ["T1489"] = 13
        };

        // Idle age after which the periodic sweep evicts a node.
        private static readonly TimeSpan _sweepIdle = TimeSpan.FromMinutes(10);

    }
}
