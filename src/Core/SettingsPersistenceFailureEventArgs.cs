/*
 * Carries the message of a failed settings save, with null stored as an empty string, and a flag
 * telling whether authoritative state was reloaded.
 */
using System;

namespace Quarivio.Core
{
    public sealed class SettingsPersistenceFailureEventArgs : EventArgs
    {
        internal SettingsPersistenceFailureEventArgs(string message, bool authoritativeStateReloaded)
        {
            Message = message ?? string.Empty;
            AuthoritativeStateReloaded = authoritativeStateReloaded;
        }

        public string Message { get; }
        public bool AuthoritativeStateReloaded { get; }
    }
}
