using System;

namespace Quarivio.Core
{
    /// <summary>
    /// Event arguments for license revocation.
    /// </summary>
    public class LicenseRevokedEventArgs : EventArgs
    {
        /// <summary>
        /// The reason the license was revoked.
        /// </summary>
        public string Reason { get; set; }
    }
}
