using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Quarivio.Core.Logging;
using Quarivio.Models;

namespace Quarivio.Core
{
    public class MitigationResult
    {
        public ThreatInfo Threat { get; set; }
        public int TargetPid { get; set; }
        /// <summary>
        /// Steps are kept in execution order, and each records its own success and detail
        /// independently of FullySuccessful.
        /// </summary>
        public List<(MitigationStep step, bool ok, string detail)> Steps { get; } = new List<(MitigationStep, bool, string)>();
        public bool FullySuccessful { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime CompletedAt { get; set; }
        public string SnapshotPath { get; set; }
        public string DigestHex { get; set; }
    }
}
