using System;
using System.Net;

namespace Quarivio.Core.Fleet
{
    /// <summary>
    /// One device seen on the fleet: by UDP discovery, by the ARP sweep, or through the
    /// rendezvous relay (IsRemoteOnly). Discovery stores its own records and hands out clones,
    /// so callers may change the fields of the copy they hold.
    /// </summary>
    public sealed class FleetPeer
    {
        /// <summary>24 hex characters derived from the peer's static key, or "ip:&lt;address&gt;" for an ARP-only device.</summary>
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        /// <summary>SHA-256 of the static public key, 16 colon-separated groups of four hex digits.</summary>
        public string Fingerprint { get; set; }
        /// <summary>72-byte P-256 CNG public blob (or its 91-byte SPKI form from the relay).</summary>
        public byte[] StaticPublicBlob { get; set; }
        public IPAddress IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string Version { get; set; }
        public FleetPeerStatus Status { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public int ProtectionEnginesActive { get; set; }
        public bool AllowsPolicyPush { get; set; }
        /// <summary>Reachable only through the rendezvous relay, not on the LAN.</summary>
        public bool IsRemoteOnly { get; set; }
    }
}
