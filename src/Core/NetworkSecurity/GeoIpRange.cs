namespace Quarivio.Core.NetworkSecurity
{
    /// <summary>
    /// One row of the GeoIP table: an inclusive IPv4 range (as host-order numbers) and the place it
    /// belongs to. GeoIpDatabase keeps these sorted by StartNum for its binary search.
    /// </summary>
    public sealed class GeoIpRange
    {
        public uint StartNum { get; set; }
        public uint EndNum { get; set; }
        public string CountryCode { get; set; } = string.Empty;
        public string CountryName { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
