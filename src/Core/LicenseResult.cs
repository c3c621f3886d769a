using System;

namespace Quarivio.Core
{
    /// <summary>
    /// Outcome of an activation or validation against the licensing authority. Status is the
    /// verdict; Token is the device token the authority issued or confirmed, if any.
    /// </summary>
    public sealed class LicenseResult
    {
        public LicenseStatus Status { get; set; }
        public string Reason { get; set; }
        public string Token { get; set; }
        public string LicensedTo { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
    }
}
