/*
 * Defines indicator kinds and a severity scale whose explicit values run from Unknown at 0 to
 * Critical at 5.
 */
using System.Collections.Concurrent;

namespace Quarivio.Core.ThreatIntel
{
    public enum IocType
    {
        /// <summary>
        /// Later members count on by one, so CIDR is 14; inserting a member renumbers all after it.
        /// </summary>
        Hash_MD5 = 0,
        Hash_SHA1,
        Hash_SHA256,
        IPv4,
        IPv6,
        Domain,
        URL,
        Email,
        FileName,
        FilePath,
        RegistryKey,
        Mutex,
        UserAgent,
        JA3,
        CIDR
    }

    public enum ThreatSeverity
    {
        Unknown = 0,
        Informational = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        Critical = 5
    }
}
