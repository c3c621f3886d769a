/*
 * Reports whether virtualization was detected, which hypervisor, the CPU vendor and the indicator
 * strings behind the verdict; the name defaults to "None".
 */
using System.Collections.Generic;

namespace Quarivio.Core.KernelProtection
{
    public class HypervisorInfo
    {
        public HypervisorInfo()
        {
            HypervisorName = "None";
            Indicators = new List<string>();
            CpuVendor = string.Empty;
        }

        public bool IsVirtualized { get; set; }
        public string HypervisorName { get; set; }
        public List<string> Indicators { get; set; }
        public string CpuVendor { get; set; }
        public bool HasVtExtensions { get; set; }
    }
}
