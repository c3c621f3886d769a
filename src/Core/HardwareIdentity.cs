using System.Collections.Generic;

namespace Quarivio.Core
{
    /// <summary>
    /// Hardware facts of one machine as AdminAuthenticator.GetLocalHardwareIdentity reads them,
    /// with the identifiers derived from them. HardwareId is the current (v2) identifier;
    /// LegacyHardwareId is the older one kept for records bound before v2.
    /// </summary>
    public sealed class HardwareIdentity
    {
        public string HardwareId { get; set; }
        public string LegacyHardwareId { get; set; }
        public string MotherboardSerial { get; set; }
        public string CpuId { get; set; }
        public string DiskSerial { get; set; }
        public List<string> LanIps { get; set; } = new List<string>();
        public List<string> MacAddresses { get; set; } = new List<string>();
    }
}
