using System;

namespace Quarivio.Core
{
    /// <summary>
    /// One trust decision held by <see cref="AllowListManager"/>: an exact SHA-256, or a file path
    /// pinned to the SHA-256 of its content. A new entry is active until it is deactivated or its
    /// expiry passes.
    /// </summary>
    public sealed class AllowListEntry
    {
        public string Id { get; set; }
        public AllowMatchType MatchType { get; set; }
        public string MatchValue { get; set; }
        /// <summary>
        /// Content hash a file-path entry is bound to; hash entries carry none.
        /// </summary>
        public string PinnedSha256 { get; set; }
        public string Description { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string AddedBy { get; set; }
        public string Reason { get; set; }
        public int TimesMatched { get; set; }
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Expiry times are kept in UTC, so the comparison is made against the UTC clock.
        /// </summary>
        public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value <= DateTime.UtcNow;

        public AllowListEntry Clone()
        {
            return (AllowListEntry)MemberwiseClone();
        }
    }
}
