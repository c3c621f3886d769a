using System;

namespace Quarivio.Core
{
    /// <summary>
    /// Local side of sign-out and of permanent seat deletion. Sign-out only forgets the
    /// remembered sign-in. Seat deletion, once the licensing authority has confirmed the seat is
    /// gone, removes the local activation, the device's local sign-in accounts and the remembered
    /// sign-in, and reports success only when all of that reads back cleared.
    /// </summary>
    public static class LocalAuthReset
    {
        public static bool ClearRememberedSignInOnly(out string error)
        {
            if (!RememberMeStore.Clear())
            {
                error = "The remembered sign-in could not be cleared.";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// The seat can be deleted from here only for the signed-in account itself: it must exist
        /// in the vault under this exact name, be bound to boundHwid on this very device, and be the
        /// account the licensing authority bound to this device's activated seat.
        /// allowClearedLocalSeat accepts a device whose local activation is already gone.
        /// </summary>
        public static bool CanPermanentlyDeleteCurrentSeat(
            UserCredentialStore store,
            string username,
            string boundHwid,
            bool allowClearedLocalSeat,
            out string error)
        {
            if (store == null || !store.IsAvailable)
            {
                error = "The protected credential vault is unavailable.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(boundHwid))
            {
                error = "No verified signed-in account is available.";
                return false;
            }
            var verification = store.ValidateCurrentAccountActionIdentity(
                username, boundHwid, ReadLocalHardwareId());
            if (verification.Result != ElevationVerifyResult.Success)
            {
                error = verification.Detail ?? "The signed-in account cannot delete this seat.";
                return false;
            }
            QuarivioSettings settings = QuarivioSettings.SnapshotCurrent(out _);
            bool seatPresent = LicenseClient.HasLocalActivatedSeat(settings);
            if (!seatPresent && !allowClearedLocalSeat)
            {
                error = "This device has no activated license seat.";
                return false;
            }
            if (seatPresent &&
                !string.Equals(settings.LastServerBoundUsername, username, StringComparison.Ordinal))
            {
                error = "This device's seat is bound to a different account.";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Runs only on a server-confirmed deletion. Clears the local activation, removes every
        /// local account bound to boundHwid and the remembered sign-in, then reads each back.
        /// </summary>
        public static bool ClearForPermanentSeatDeletion(
            SeatDeletionResult serverResult,
            UserCredentialStore store,
            string boundHwid,
            out string error)
        {
            if (serverResult == null || !serverResult.ServerConfirmed)
            {
                error = "The licensing server did not confirm the seat deletion.";
                return false;
            }
            if (store == null || !store.IsAvailable)
            {
                error = "The protected credential vault is unavailable.";
                return false;
            }

            bool activationCleared = LicenseClient.TryInvalidateAuthorityBoundActivationForAuthoritySwitch();
            string commitError;
            bool settingsCleared = QuarivioSettings.TryUpdateAndCommit(s =>
            {
                s.LicenseKey = string.Empty;
                s.LicensePlan = string.Empty;
                s.LicenseTier = 0;
                s.LicenseSeats = 0;
                s.SetupMode = string.Empty;
                s.SetupCompleted = false;
                s.LastUsername = string.Empty;
            }, out commitError);

            bool accountsRemoved = true;
            if (!string.IsNullOrWhiteSpace(boundHwid))
            {
                foreach (var account in store.ListUsers())
                {
                    try
                    {
                        if (account != null &&
                            string.Equals(account.BoundHwid, boundHwid, StringComparison.OrdinalIgnoreCase) &&
                            !store.RemoveUser(account.Username))
                        {
                            accountsRemoved = false;
                        }
                    }
                    finally
                    {
                        UserCredentialStore.ClearAccountSnapshot(account);
                    }
                }
            }
            bool rememberedCleared = RememberMeStore.Clear();

            QuarivioSettings committed = QuarivioSettings.SnapshotCurrent(out _);
            bool settingsVerified = committed != null &&
                string.IsNullOrEmpty(committed.LicenseKey) &&
                string.IsNullOrEmpty(committed.LicenseToken) &&
                string.IsNullOrEmpty(committed.LastServerBoundUsername) &&
                !committed.SetupCompleted &&
                !LicenseClient.HasLocalActivatedSeat(committed);
            bool accountsVerified = true;
            if (!string.IsNullOrWhiteSpace(boundHwid))
            {
                foreach (var account in store.ListUsers())
                {
                    if (account != null &&
                        string.Equals(account.BoundHwid, boundHwid, StringComparison.OrdinalIgnoreCase))
                    {
                        accountsVerified = false;
                    }
                    UserCredentialStore.ClearAccountSnapshot(account);
                }
            }

            if (activationCleared && settingsCleared && settingsVerified &&
                accountsRemoved && accountsVerified && rememberedCleared)
            {
                error = null;
                return true;
            }
            error = !settingsCleared
                ? "The local activation could not be cleared: " + commitError
                : !activationCleared || !settingsVerified
                    ? "The local activation could not be confirmed as cleared."
                    : !accountsRemoved || !accountsVerified
                        ? "The device's local sign-in accounts could not be removed."
                        : "The remembered sign-in could not be cleared.";
            return false;
        }

        private static string ReadLocalHardwareId()
        {
            try
            {
                return new AdminAuthenticator().GetLocalHardwareIdentity()?.HardwareId ?? string.Empty;
            }
            catch { return string.Empty; }
        }
    }
}
