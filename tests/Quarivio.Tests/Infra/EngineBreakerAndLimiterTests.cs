/*
 * EngineBreaker.Run calls a delegate under an engine name and returns the fallback value when it
 * throws. After FailureThreshold failures it stops calling that delegate. Breaker state is kept
 * per name, so the GUID suffixes keep tests apart. CameraTelemetryLogLimiter admits up to
 * MaximumPerMinute reservations per rolling minute and reports how many it held back.
 */
using System;
using Quarivio.Core;
using Quarivio.Core.Reliability;
using Xunit;

namespace Quarivio.Tests.Infra
{
    public class EngineBreakerAndLimiterTests
    {
        [Fact]
        public void AFailingEngineIsContainedAndSkippedOnceItsBreakerOpens()
        {
            string engine = "Test.Failing." + Guid.NewGuid().ToString("N");
            int calls = 0;
            for (int i = 0; i < EngineBreaker.FailureThreshold + 3; i++)
            {
                int value = EngineBreaker.Run(engine, () => { calls++; throw new InvalidOperationException("boom"); }, -1);
                Assert.Equal(-1, value);
            }
            // The three extra iterations got the fallback without running the delegate, so the
            // call count equals the threshold exactly.
            Assert.Equal(EngineBreaker.FailureThreshold, calls);

            bool ran = false;
            // A breaker under another name is unaffected and still runs its delegate.
            EngineBreaker.Run("Test.Healthy." + Guid.NewGuid().ToString("N"), () => ran = true);
            Assert.True(ran);
        }

        [Fact]
        public void CameraLogLinesAreLimitedPerRollingMinuteAndReportWhatWasHeldBack()
        {
            var limiter = new CameraTelemetryLogLimiter();
            var t0 = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            for (int i = 0; i < CameraTelemetryLogLimiter.MaximumPerMinute; i++)
            {
                Assert.True(limiter.TryReserve(t0.AddSeconds(i), out int none));
                Assert.Equal(0, none);
            }
            // Seven more requests inside the same minute are refused.
            for (int i = 0; i < 7; i++)
                Assert.False(limiter.TryReserve(t0.AddSeconds(20 + i), out _));

            // At 59 s the earliest reservations are still inside the window, so this is the eighth
            // refusal.
            Assert.False(limiter.TryReserve(t0.AddSeconds(59), out _));
            Assert.True(limiter.TryReserve(t0.AddSeconds(61), out int held));
            // The first request admitted again reports all 8 held back, the seven plus the one at
            // 59 s; the next one reports 0, so each count is reported only once.
            Assert.Equal(8, held);
            Assert.True(limiter.TryReserve(t0.AddSeconds(62), out int after));
            Assert.Equal(0, after);
        }
    }
}
