/*
 * Checks that NetworkMonitor turns two counter samples into a per-second rate. With a 5000 ms
 * period, sent bytes going from 0 to 10,000 give 10,000 / 5 = 2,000 bytes per second. The initial
 * due time is Timeout.Infinite, and the two cycles are driven by hand through
 * RunSamplingCycleForTest.
 */
using System.Threading;
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Network
{
    public sealed class NetworkMonitorSpeedTests
    {
        [Fact]
        public void SpeedIsTheByteDifferencePerSecondOfTheSamplePeriod()
        {
            long sent = 0;
            var monitor = new NetworkMonitor(() => new NetworkCounterSample(sent, 0),
                initialDueTimeMilliseconds: Timeout.Infinite, samplePeriodMilliseconds: 5000,
                successfulSampleObserver: () => { });
            monitor.Start();
            monitor.RunSamplingCycleForTest();
            sent = 10_000;
            monitor.RunSamplingCycleForTest();

            Assert.Equal(2_000, monitor.CurrentUploadSpeed);
            monitor.Stop();
        }
    }
}
