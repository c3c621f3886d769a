using System;

namespace Quarivio.Core.Fleet
{
    /// <summary>Raised by FleetDiscovery each time a peer record is inserted or refreshed.</summary>
    public sealed class FleetDiscoveryEvent : EventArgs
    {
        /// <summary>A clone of the stored record.</summary>
        public FleetPeer Peer { get; set; }
        /// <summary>True when the DeviceId was not known before this sighting.</summary>
        public bool IsNew { get; set; }
    }
}
