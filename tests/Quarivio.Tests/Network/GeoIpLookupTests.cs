using Quarivio.Core.NetworkSecurity;
using Xunit;

namespace Quarivio.Tests.Network
{
    public class GeoIpLookupTests
    {
        [Fact]
        public void LookupReturnsTheRangesCountryAndCountsIt()
        {
            var db = new GeoIpDatabase();

            var entry = db.Lookup("1.2.3.4");

            Assert.NotNull(entry);
            Assert.Equal("US", entry.CountryCode);
            Assert.Equal("United States", entry.CountryName);
            Assert.Equal("1.0.0.0", entry.StartIp);
            // Stats are keyed case-insensitively, so lowercase "us" finds the lookup counted under
            // "US".
            var stats = db.GetCountryStats("us");
            Assert.Equal(1, stats.LookupCount);
            Assert.Equal("United States", stats.CountryName);

            // An address outside every range gives null, not a nearest range.
            Assert.Null(db.Lookup("0.0.0.1"));
        }
    }
}
