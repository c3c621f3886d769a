/*
 * Checks that WebShieldEngine reads the host tracker.example from a URL whose query follows the
 * host with no path in between, and blocks it because that host is blacklisted.
 */
using Quarivio.Core.Privacy;
using Xunit;

namespace Quarivio.Tests.Network
{
    public class WebShieldEngineTests
    {
        [Fact]
        public void BlacklistedHostWithAQueryRightAfterItIsBlocked()
        {
            var engine = new WebShieldEngine();
            engine.AddToBlacklist("tracker.example");

            var result = engine.CategorizeUrl("https://tracker.example?ref=mail");

            Assert.Equal("tracker.example", result.Domain);
            Assert.True(result.IsBlocked);
        }
    }
}
