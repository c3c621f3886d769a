using System;
using System.Collections.Generic;

namespace Quarivio.Core.Optimization
{
    /// <summary>
    /// Outcome of a cleanup or registry-fix run: counts, reclaimed bytes, per-item details and errors.
    /// </summary>
    public sealed class OptimizationResult
    {
        public int ItemsFound { get; set; }
        public int ItemsCleaned { get; set; }
        public long SpaceSaved { get; set; }
        public int ErrorCount { get; set; }
        public TimeSpan Duration { get; set; }
        public List<string> Details { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }
}
