namespace Quarivio.Core
{
    /// <summary>
    /// Outcome of asking the licensing authority to delete this device's seat. ServerConfirmed is
    /// true only when the authority affirmatively reported the seat gone (Deleted or
    /// AlreadyDeleted); nothing local may be cleared otherwise.
    /// </summary>
    public sealed class SeatDeletionResult
    {
        internal SeatDeletionStatus Status { get; set; }
        public bool ServerConfirmed { get; set; }
        public string Reason { get; set; }
    }
}
