namespace Quarivio.Core
{
    /// <summary>
    /// Result of an engine lifecycle request. Does not imply protection is healthy — callers must ask
    /// for a fresh health snapshot afterwards.
    /// </summary>
    public sealed class EngineApplyResult
    {
        /// <summary>
        /// Null id and message become empty strings so readers never need a null check.
        /// </summary>
        public EngineApplyResult(bool succeeded, string engineId, bool requestedOn, string message)
        {
            Succeeded = succeeded;
            EngineId = engineId ?? string.Empty;
            RequestedOn = requestedOn;
            Message = message ?? string.Empty;
        }

        /// <summary>The request was accepted and executed.</summary>
        public bool Succeeded { get; private set; }

        public string EngineId { get; private set; }
        /// <summary>
        /// Records the direction asked for, independent of whether it succeeded.
        /// </summary>
        public bool RequestedOn { get; private set; }
        public string Message { get; private set; }
    }
}
