using System;
using System.Collections.Generic;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// A multi-event attack chain found by <see cref="KernelEventCorrelator"/>: its name, the
    /// events that matched, a confidence between 0 and 1 and the time span they cover.
    /// </summary>
    public sealed class CorrelatedPattern
    {
        public string Name { get; set; }
        public List<KernelEvent> Events { get; set; } = new List<KernelEvent>();
        public double Confidence { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
    }
}
