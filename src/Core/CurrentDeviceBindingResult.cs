namespace Quarivio.Core
{
    /// <summary>
    /// Which account, if any, the licensing authority binds to the device running this process.
    /// Built only through the factories, so Username and Role are set exactly when the status
    /// carries them.
    /// </summary>
    public sealed class CurrentDeviceBindingResult
    {
        private CurrentDeviceBindingResult(
            CurrentDeviceBindingStatus status, string username, UserRole role, string reason)
        {
            Status = status;
            Username = username;
            Role = role;
            Reason = reason;
        }

        internal CurrentDeviceBindingStatus Status { get; }
        public string Username { get; }
        public UserRole Role { get; }
        public string Reason { get; }

        public static CurrentDeviceBindingResult Bound(string username, UserRole role)
        {
            return new CurrentDeviceBindingResult(CurrentDeviceBindingStatus.Bound, username, role, null);
        }

        /// <summary>Setup was left unfinished for this local account and may be resumed.</summary>
        public static CurrentDeviceBindingResult PendingSetup(string username)
        {
            return new CurrentDeviceBindingResult(
                CurrentDeviceBindingStatus.PendingSetupResume, username, UserRole.EndUser, null);
        }

        public static CurrentDeviceBindingResult Recovery(string reason)
        {
            return new CurrentDeviceBindingResult(
                CurrentDeviceBindingStatus.RecoveryRequired, null, UserRole.EndUser, reason);
        }

        public static CurrentDeviceBindingResult Unbound()
        {
            return new CurrentDeviceBindingResult(
                CurrentDeviceBindingStatus.Unbound, null, UserRole.EndUser, null);
        }
    }
}
