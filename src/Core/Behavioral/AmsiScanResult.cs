namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Outcome of one <see cref="AmsiClient"/> scan: the mapped verdict, the raw AMSI_RESULT
    /// number when AMSI answered, and a note on why no answer was obtained (or extra tags).
    /// </summary>
    public sealed class AmsiScanResult
    {
        public AmsiVerdict Verdict { get; set; }
        public int RawResult { get; set; }
        public string Note { get; set; }
    }
}
