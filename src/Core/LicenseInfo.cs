using System;

namespace Quarivio.Core
{
    /// <summary>
    /// What the licensing authority reports about one key for this device: whether it is granted,
    /// its plan, tier, seat count and expiry, and whether the key is already bound to this device
    /// and to this chassis. The two Known flags say whether the server stated the binding at all;
    /// an unstated binding is never read as "unbound".
    /// </summary>
    public sealed class LicenseInfo
    {
        public bool Granted { get; set; }
        public string Reason { get; set; }
        public string LicensedTo { get; set; }
        public string Plan { get; set; }
        public LicenseTierLevel Tier { get; set; }
        public int Seats { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public bool IsBusiness { get; set; }
        public bool IsPersonal { get; set; }
        public bool DeviceBindingKnown { get; set; }
        public bool DeviceBound { get; set; }
        public bool ChassisBindingKnown { get; set; }
        public bool ChassisBound { get; set; }
    }
}
