/*
 * Checks how AnytimeValidCertificate combines evidence. Repeated observations from one detector do
 * not compound. Different detectors multiply together. Evidence fades over time and is back to 1
 * after a day, and Reset clears it.
 */
using System;
using Quarivio.Core.Reliability;
using Xunit;

namespace Quarivio.Tests.Infra
{
    public class AnytimeValidCertificateTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void IndependentDetectorsMultiplyButRepeatsFromOneDoNot()
        {
            var certificate = new AnytimeValidCertificate();
            double gate = AnytimeValidCertificate.Threshold(0.001);
            // Threshold(0.001) is 1 / 0.001 = 1000.
            Assert.Equal(1000.0, gate, 9);

            // Five observations of 100 from Keylogger must give 100, not 100 to the fifth power.
            for (int i = 0; i < 5; i++) certificate.Observe("Keylogger", 100.0, T0);
            Assert.Equal(100.0, certificate.EValue(T0), 6);
            Assert.True(certificate.EValue(T0) < gate);

            certificate.Observe("ZeroTrust", 30.0, T0);
            double combined = certificate.EValue(T0);
            // Adding ZeroTrust multiplies the evidence: 100 × 30 = 3000, which is at or above the
            // gate of 1000.
            Assert.Equal(3000.0, combined, 6);
            Assert.True(combined >= gate);
            // The false-alarm bound is the reciprocal of the evidence, 1/3000; an evidence value
            // below 1, such as 0.5, is capped at a bound of 1.
            Assert.Equal(1.0 / 3000.0, AnytimeValidCertificate.FalseAlarmBound(combined), 12);

            Assert.True(certificate.EValue(T0.AddMinutes(30)) < combined);
            Assert.Equal(1.0, certificate.EValue(T0.AddDays(1)), 9);

            certificate.Observe("Keylogger", 100.0, T0);
            certificate.Reset();
            Assert.Equal(1.0, certificate.EValue(T0), 9);
            Assert.Equal(1.0, AnytimeValidCertificate.FalseAlarmBound(0.5));
            // A significance level of zero is rejected with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => AnytimeValidCertificate.Threshold(0));
        }
    }
}
