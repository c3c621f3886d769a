namespace Quarivio.Core
{
    /// <summary>
    /// Result of resolving a visible behavioral process row.
    /// </summary>
    public sealed class PendingProcessActionResult
    {
        /// <summary>
        /// Success and ItemResolved are separate flags, so an action can succeed while the item
        /// stays pending.
        /// </summary>
        public bool Success { get; internal set; }
        /// <summary>
        /// Set when the row no longer matches the process it was shown for.
        /// </summary>
        public bool StaleIdentity { get; internal set; }
        public bool ItemResolved { get; internal set; }
        public string State { get; internal set; }
        public string Message { get; internal set; }
    }
}
