using System;

namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// Lookup counter for one country, kept live by GeoIpDatabase.Lookup.
    /// </summary>
    public sealed class CountryStats
    {
        public string CountryCode { get; set; } = string.Empty;
        public string CountryName { get; set; } = string.Empty;
        public long LookupCount { get; set; }
        public DateTime LastLookup { get; set; }
    }
}
