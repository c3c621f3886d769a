// Placeholder declaration so that the build passes its declaration phase; the part's issue writes it.
using System;

namespace Quarivio.Core.Reliability;

public sealed class AnytimeValidCertificate
{
    public static double Threshold(double alpha) => throw new NotImplementedException();
    public static double FalseAlarmBound(double eValue) => throw new NotImplementedException();
    public void Observe(string key, double likelihoodRatio, DateTime at) => throw new NotImplementedException();
    public double EValue(DateTime now) => throw new NotImplementedException();
    public void Reset() => throw new NotImplementedException();
}
