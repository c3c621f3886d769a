using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarivio.Core
{
    /// <summary>
    /// Immutable health row for one subsystem at the moment a snapshot is taken.
    /// </summary>
    public sealed class EngineHealthEntry
    {
        public EngineHealthEntry(
            string id,
            string displayName,
            bool configured,
            bool eligible,
            bool recommended,
            bool critical,
            EngineRuntimeState state,
            string detail,
            ProtectionCapabilityKind capabilityKind = ProtectionCapabilityKind.Preventive)
        {
            Id = id ?? string.Empty;
            // Falls back to the id, then empty, so the display name is never null.
            DisplayName = displayName ?? id ?? string.Empty;
            IsConfigured = configured;
            IsEligible = eligible;
            IsRecommended = recommended;
            IsCritical = critical;
            State = state;
            Detail = detail ?? string.Empty;
            CapabilityKind = capabilityKind;
        }

        public string Id { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsConfigured { get; private set; }
        public bool IsEligible { get; private set; }
        public bool IsRecommended { get; private set; }
        public bool IsCritical { get; private set; }
        public EngineRuntimeState State { get; private set; }
        public string Detail { get; private set; }

        /// <summary>
        /// Explicit behaviour class. Visibility layers are never preventive engines.
        /// </summary>
        public ProtectionCapabilityKind CapabilityKind { get; private set; }

        public bool IsPreventive
        {
            get { return CapabilityKind == ProtectionCapabilityKind.Preventive; }
        }

        /// <summary>True when this engine contributes to preventive protection.</summary>
        public bool IsOperational
        {
            // Degraded counts here, so one Degraded engine with no Healthy ones still yields
            // Reduced rather than ActionRequired.
            get
            {
                // Degraded still performs work — it counts as working for the score, but
                // the badge must not say "Protected" (Reduced state drives that logic).
                return State == EngineRuntimeState.Healthy || State == EngineRuntimeState.Degraded;
            }
        }

        /// <summary>Relative contribution to the protection score (0–1).</summary>
        public double ReadinessWeight
        {
            get
            {
                // ObserveOnly weighs 0 so observing engines never raise the score; Unavailable,
                // Faulted and any other state also fall to 0.
                switch (State)
                {
                    case EngineRuntimeState.Healthy: return 1.0;
                    case EngineRuntimeState.Degraded: return 0.65;
                    case EngineRuntimeState.ObserveOnly: return 0.0;
                    case EngineRuntimeState.Configured: return 0.25;
                    case EngineRuntimeState.Starting: return 0.15;
                    default: return 0.0;
                }
            }
        }
    }

    /// <summary>
    /// Immutable snapshot of overall protection health. The UI consumes this instead of inferring
    /// health on its own.
    /// </summary>
    public sealed class ProtectionHealthSnapshot
    {
        /// <summary>
        /// Operator intent is taken into account: engines the operator paused are reported as
        /// paused, never counted as activation failures.
        /// </summary>
        public ProtectionHealthSnapshot(
            IEnumerable<EngineHealthEntry> engines,
            long settingsGeneration = -1,
            IReadOnlyCollection<string> operatorPausedEngineIds = null)
        {
            // The engine list is copied once so later changes to the caller's sequence cannot
            // alter counts; null yields an empty snapshot whose state is Off and score 0.
            Engines = (engines ?? Enumerable.Empty<EngineHealthEntry>()).ToList().AsReadOnly();

            // Only eligible and recommended engines are measured; preventive ones among them drive
            // score, counts and overall state.
            var measured = Engines.Where(e => e.IsEligible && e.IsRecommended).ToList();
            var preventive = measured.Where(e => e.IsPreventive).ToList();
            EligibleRecommendedCount = preventive.Count;
            ConfiguredCount = preventive.Count(e => e.IsConfigured);
            HealthyCount = preventive.Count(e => e.State == EngineRuntimeState.Healthy);
            DegradedCount = preventive.Count(e => e.State == EngineRuntimeState.Degraded);
            StartingCount = preventive.Count(e => e.State == EngineRuntimeState.Starting);
            FaultedCount = preventive.Count(e => e.State == EngineRuntimeState.Faulted
                                                || e.State == EngineRuntimeState.Unavailable);
            // Unlike the counts above, this and the visibility counts use all eligible configured
            // engines, not just recommended ones.
            ObserveOnlyCount = Engines.Count(e => e.IsEligible && e.IsConfigured && e.State == EngineRuntimeState.ObserveOnly);

            // Visibility layers are configured but non-preventive — never "nothing configured".
            VisibilityLayerCount = Engines.Count(e => e.IsEligible && e.IsConfigured && !e.IsPreventive);
            ActiveVisibilityLayerCount = Engines.Count(e => e.IsEligible
                                                            && e.IsConfigured
                                                            && !e.IsPreventive
                                                            && e.State == EngineRuntimeState.ObserveOnly);
            OperationalCount = preventive.Count(e => e.IsOperational);

            // Mean readiness weight as a percentage, e.g. one Healthy (1.0) and one Degraded
            // (0.65) gives round(82.5) = 82 with banker's rounding to even.
            ReadinessScore = preventive.Count == 0
                ? 0
                : (int)Math.Round(100.0 * preventive.Sum(e => e.ReadinessWeight) / preventive.Count);

            OverallState = EvaluateOverall(preventive);

            // An explicit operator pause: when every faulted engine is one the operator
            // paused, the snapshot reports "paused", never "could not start".
            if (OverallState == OverallProtectionState.ActionRequired
                && operatorPausedEngineIds != null
                && operatorPausedEngineIds.Count > 0)
            {
                var faulted = preventive.Where(e => e.State == EngineRuntimeState.Faulted
                                                    || e.State == EngineRuntimeState.Unavailable).ToList();
                if (faulted.Count > 0
                    && faulted.All(e => operatorPausedEngineIds.Contains(e.Id, StringComparer.OrdinalIgnoreCase)))
                {
                    OverallState = OverallProtectionState.Paused;
                }
            }

            SettingsGeneration = settingsGeneration;
            // Taken at construction, so it marks when counts were computed, not when engine states
            // were observed.
            CapturedAtUtc = DateTime.UtcNow;
        }

        public IReadOnlyList<EngineHealthEntry> Engines { get; private set; }
        /// <summary>Eligible + recommended preventive engines — the basis for score and badge state.</summary>
        public int EligibleRecommendedCount { get; private set; }
        public int ConfiguredCount { get; private set; }
        public int HealthyCount { get; private set; }
        public int DegradedCount { get; private set; }
        public int StartingCount { get; private set; }
        public int FaultedCount { get; private set; }
        public int ObserveOnlyCount { get; private set; }
        /// <summary>Eligible and configured, but not preventive.</summary>
        public int VisibilityLayerCount { get; private set; }
        /// <summary>Visibility layers that are configured and currently observing.</summary>
        public int ActiveVisibilityLayerCount { get; private set; }
        /// <summary>Healthy or Degraded preventive engines.</summary>
        public int OperationalCount { get; private set; }
        public int ReadinessScore { get; private set; }
        public OverallProtectionState OverallState { get; private set; }
        public long SettingsGeneration { get; private set; }
        public DateTime CapturedAtUtc { get; private set; }

        /// <summary>
        /// Returns null when no engine matches; comparison ignores case, matching the pause check.
        /// </summary>
        public EngineHealthEntry Find(string id)
        {
            return Engines.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Order matters: faults outrank everything, so a faulted engine reports ActionRequired
        /// even if all others are unconfigured; Starting is checked before Protected so a
        /// configured starting engine never reads as protected.
        /// </summary>
        private static OverallProtectionState EvaluateOverall(IReadOnlyCollection<EngineHealthEntry> measured)
        {
            if (measured.Count == 0)
            {
                return OverallProtectionState.Off;
            }
            if (measured.Any(e => e.State == EngineRuntimeState.Faulted
                                  || e.State == EngineRuntimeState.Unavailable))
            {
                return OverallProtectionState.ActionRequired;
            }
            // Reached only with no faulted engines; all-unconfigured means Off rather than
            // ActionRequired.
            if (measured.All(e => !e.IsConfigured))
            {
                return OverallProtectionState.Off;
            }
            if (measured.Any(e => e.IsConfigured && e.State == EngineRuntimeState.Starting))
            {
                return OverallProtectionState.Starting;
            }
            if (measured.All(e => e.State == EngineRuntimeState.Healthy))
            {
                return OverallProtectionState.Protected;
            }
            if (measured.Any(e => e.IsOperational))
            {
                return OverallProtectionState.Reduced;
            }
            // Reached when nothing is Healthy or Degraded and none is configured and Starting,
            // e.g. only ObserveOnly or unconfigured Starting engines.
            return OverallProtectionState.ActionRequired;
        }
    }
}
