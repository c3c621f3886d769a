/*
 * Carries descriptive data about one driver: name, path, publisher, signing state, image size,
 * service type and a suspicion flag with its reason. The constructor sets all six string
 * properties to empty and LoadTime to the current UTC time, so readers need no null checks on
 * them.
 */
using System;

namespace Quarivio.Core.KernelProtection
{
    public class DriverInfo
    {
        public DriverInfo()
        {
            Name = string.Empty;
            Path = string.Empty;
            Description = string.Empty;
            Publisher = string.Empty;
            ServiceType = string.Empty;
            Reason = string.Empty;
            LoadTime = DateTime.UtcNow;
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public string Description { get; set; }
        public string Publisher { get; set; }
        public bool IsSigned { get; set; }
        public DateTime LoadTime { get; set; }
        public long ImageSize { get; set; }
        public string ServiceType { get; set; }
        /// <summary>
        /// Nothing in this class links IsSuspicious to Reason; each is set on its own.
        /// </summary>
        public bool IsSuspicious { get; set; }
        public string Reason { get; set; }
    }
}
