using System.Collections.Generic;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// "This device is under attack": what a peer mesh carries between devices. FleetPeerMesh
    /// stamps OriginDeviceId and Timestamp (Unix seconds) just before encoding.
    /// </summary>
    public sealed class PropagationSignal
    {
        public string OriginDeviceId { get; set; }
        public long Timestamp { get; set; }
        /// <summary>Short labels for how the attack arrived (process, decoy, host...).</summary>
        public string[] AttackerVector { get; set; }
        /// <summary>The sender's normal-behaviour tallies at the time of the incident.</summary>
        public Fingerprint LocalFingerprint { get; set; }
    }

    /// <summary>
    /// Behaviour fingerprint: a tally per label and the sum of all tallies. FleetPeerMesh sends
    /// each tally as a 32-bit value and requires Total to equal the sum of Buckets.
    /// </summary>
    public sealed class Fingerprint
    {
        public long Total { get; set; }
        public Dictionary<string, int> Buckets { get; set; } = new Dictionary<string, int>();
    }
}
