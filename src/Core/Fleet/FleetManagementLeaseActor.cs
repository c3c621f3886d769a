/*
 * Record of a fleet management lease holder: Username, Role, BoundHwid and ExpiresAtUtc, which
 * only code in the same assembly can set.
 */
namespace Quarivio.Core.Fleet {

    internal sealed class FleetManagementLeaseActor
    {
        public string Username { get; internal set; }
        public UserRole Role { get; internal set; }
        public string BoundHwid { get; internal set; }
        public System.DateTime ExpiresAtUtc { get; internal set; }
    }
}
