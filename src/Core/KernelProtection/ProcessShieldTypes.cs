/*
 * Data carriers for the process shield: the event payload raised when tampering is suspected, the
 * immutable status snapshot returned by ProcessShield.CaptureRuntimeHealth, and the readback
 * evidence produced in each verification round. The snapshot derives its readiness and health
 * flags from stored fields instead of storing them. The readback result masks coverage down to the
 * defined flags when it is constructed.
 */
using System;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Attempted tampering event.
    /// </summary>
    public class TamperAttempt : EventArgs
    {
        public TamperKind Kind { get; set; }
        public int SourcePid { get; set; }
        public string SourceProcessName { get; set; }
        /// <summary>
        /// ProcessShield fills this from DateTime.Now, so it is local time, unlike the ledger's UTC
        /// timestamps.
        /// </summary>
        public DateTime DetectedAt { get; set; }
        public string Reason { get; set; }
        public bool Mitigated { get; set; }
    }

    /// <summary>
    /// Immutable process-protection status snapshot.
    /// </summary>
    public sealed class ProcessShieldRuntimeSnapshot
    {
        internal ProcessShieldRuntimeSnapshot(
            bool isRunning, bool daclVerified,
            ProcessShieldMitigationCoverage mitigationCoverage,
            int mitigationSetterSuccessCount, string lastRuntimeError,
            string coverageDetail)
        {
            IsRunning = isRunning;
            DaclVerified = daclVerified;
            MitigationCoverage = mitigationCoverage;
            MitigationSetterSuccessCount = mitigationSetterSuccessCount;
            LastRuntimeError = lastRuntimeError;
            // A null detail is stored as an empty string; the other values are stored as given.
            CoverageDetail = coverageDetail ?? string.Empty;
        }

        public bool IsRunning { get; }
        public bool DaclVerified { get; }
        public ProcessShieldMitigationCoverage MitigationCoverage { get; }
        public int MitigationSetterSuccessCount { get; }
        /// <summary>Number of requested runtime policies verified by readback.</summary>
        public int MitigationPoliciesVerified
        {
            // Computed on every read from MitigationCoverage, so it cannot disagree with the
            // stored flags.
            get { return ProcessShield.CountVerifiedMitigations(MitigationCoverage); }
        }
        /// <summary>
        /// Fixed at 4 rather than read from ProcessShield.ExpectedMitigationPolicyCount, so the two
        /// values must be kept in step by hand.
        /// </summary>
        public int ExpectedMitigationPolicies { get { return 4; } }
        public string LastRuntimeError { get; }
        public string CoverageDetail { get; }
        /// <summary>
        /// Requires only a running shield and a verified DACL; missing mitigations do not affect
        /// it.
        /// </summary>
        public bool RuntimeReady { get { return IsRunning && DaclVerified; } }
        public bool IsHealthy
        {
            get
            {
                // Example: running, DACL verified and three of four policies read back gives
                // RuntimeReady true but IsHealthy false; any error text also makes it false.
                return RuntimeReady &&
                    MitigationCoverage == ProcessShieldMitigationCoverage.All &&
                    string.IsNullOrWhiteSpace(LastRuntimeError);
            }
        }
    }

    internal sealed class ProcessShieldReadbackResult
    {
        internal ProcessShieldReadbackResult(
            bool daclVerified,
            ProcessShieldMitigationCoverage mitigationCoverage,
            string daclFailure,
            string mitigationFailure)
        {
            DaclVerified = daclVerified;
            // Bits outside All are stripped, so counts and the comparison with All in IsHealthy
            // only see defined flags.
            MitigationCoverage = mitigationCoverage &
                ProcessShieldMitigationCoverage.All;
            DaclFailure = daclFailure;
            MitigationFailure = mitigationFailure;
        }
        internal bool DaclVerified { get; }
        internal ProcessShieldMitigationCoverage MitigationCoverage { get; }
        internal string DaclFailure { get; }
        internal string MitigationFailure { get; }
        /// <summary>
        /// Lets tests build evidence for an injected readback delegate; it applies the same
        /// coverage masking as the constructor.
        /// </summary>
        internal static ProcessShieldReadbackResult ForTests(
            bool daclVerified,
            ProcessShieldMitigationCoverage mitigationCoverage,
            string daclFailure = null,
            string mitigationFailure = null)
        {
            return new ProcessShieldReadbackResult(
                daclVerified,
                mitigationCoverage,
                daclFailure,
                mitigationFailure);
        }
    }
}
