using System;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// One fake asset of the distributed deception roster (a share, an HTTP endpoint or a
    /// directory entry). Nothing legitimate ever touches it, so any touch is evidence.
    /// </summary>
    public sealed class Decoy
    {
        public string Id { get; set; }
        public DecoyKind Kind { get; set; }
        /// <summary>The name it is advertised under, e.g. a share or host name.</summary>
        public string Name { get; set; }
        public DateTime CreatedUtc { get; set; }
    }
}
