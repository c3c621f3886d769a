using System.Collections.Generic;
using Quarivio.Core.Alerts;
using Xunit;

namespace Quarivio.Tests.Alerts
{
    public class AlertHookServiceTests
    {
        [Fact]
        public void DestinationWhoseNameHasABraceReloadsWithItsUrlAndStaysEnabled()
        {
            // The brace in the name must not cut the encoded record short. Enabled is never set
            // here, yet the reloaded destination must read as enabled.
            var saved = new List<AlertDestination>
            {
                new AlertDestination { Name = "Ops } night", Kind = AlertDestinationKind.Slack, Url = "https://hooks.example.com/ops" },
            };

            var loaded = AlertHookService.ParseDestinations(AlertHookService.EncodeDestinations(saved));

            var d = Assert.Single(loaded);
            Assert.Equal("Ops } night", d.Name);
            Assert.Equal("https://hooks.example.com/ops", d.Url);
            Assert.Equal(AlertDestinationKind.Slack, d.Kind);
            Assert.True(d.Enabled);
        }
    }
}
