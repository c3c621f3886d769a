using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core
{
    /// <summary>
    /// Binds a provisioned license key to this device and signs in a
    /// per-device service account.
    /// </summary>
    public static class FleetProvisioning
    {
        /// <summary>
        /// Keeps letters, digits and '-' from the machine name, prefixes "pc-" and truncates to 32
        /// characters. For example, "LAB_PC 01" becomes "pc-LABPC01". char.IsLetterOrDigit also
        /// accepts non-ASCII letters, so those survive.
        /// </summary>
        private static string BuildMachineUsername()
        {
            string machine = "";
            try { machine = Environment.MachineName ?? ""; } catch { }
            // Keep only letters, digits and '-'; prefix "pc-"; cap at 32 chars.
            string clean = "";
            foreach (char ch in machine)
            {
                if (char.IsLetterOrDigit(ch) || ch == '-') clean += ch;
            }
            // An empty or fully stripped machine name falls back to "pc-device", so the result is
            // never just "pc-".
            if (clean.Length == 0) clean = "device";
            string u = "pc-" + clean;
            if (u.Length > 32) u = u.Substring(0, 32);
            return u;
        }

        /// <summary>
        /// 32 random bytes encode to 44 Base64 characters including one '=' pad. Mapping '+' and
        /// '/' and dropping the pad leaves a 43-character URL-safe string.
        /// </summary>
        private static string GenerateStrongPassword()
        {
            byte[] raw = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(raw); }
            return Convert.ToBase64String(raw).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }

        /// <summary>
        /// Auto-activation at install / first boot. Reads the license key the
        /// installer pre-provisioned, creates a per-device service account
        /// ("pc-&lt;machine&gt;") with a remembered login, binds the key to this
        /// device at the license server and persists the activation. Returns the
        /// new account on success, null on any failure.
        /// </summary>
        public static async Task<UserAccount> TryActivateAsync(
            UserCredentialStore credStore,
            Task engineInitTask,
            CancellationToken ct = default(CancellationToken))
        {
            UserAccount previousAccount = null;
            string trackedUser = null;
            bool trackedAccountMutation = false;
            bool delivered = false;
            try
            {
                if (credStore == null) return null;
                if (!LicenseConfig.IsUnattendedActivationRequested())
                {
                    return null;
                }
                string key = LicenseConfig.ReadProvisionedLicenseKey();
                if (!LicenseConfig.IsProvisionedLicenseKeyShapeValid(key))
                    return null;

                // Wait for engine initialization so the fleet identity exists.
                if (engineInitTask != null)
                {
                    // A failed engine start is swallowed here and surfaces as an empty DeviceId
                    // below, which aborts activation.
                    try { await engineInitTask.ConfigureAwait(false); } catch { }
                }

                string machineUser = BuildMachineUsername();
                string strongPass = GenerateStrongPassword();
                trackedUser = machineUser;
                // Captured before any change so the finally block can hand the prior state,
                // possibly null, back to RestoreAccountSnapshot.
                previousAccount = credStore.GetUser(machineUser);
                // Save the remembered login before the account mutation.
                if (!RememberMeStore.Save(machineUser, strongPass)) return null;
                if (!credStore.AddOrReplaceUser(
                    machineUser, strongPass, UserRole.EndUser, true))
                {
                    RememberMeStore.Clear();
                    return null;
                }
                // From here on, every exit that does not set delivered triggers the rollback in
                // the finally block.
                trackedAccountMutation = true;
                UserAccount created = credStore.GetUser(machineUser);
                if (created == null) { RememberMeStore.Clear(); return null; }

                string deviceId = "";
                try { deviceId = QuarivioEngine.FleetIdentity != null ? QuarivioEngine.FleetIdentity.DeviceId : ""; } catch { }
                // The device id must be non-blank and at most 128 characters. Returning here also
                // rolls the account back.
                if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 128)
                {
                    return null;
                }

                // Bind the key to THIS device server-side.
                LicenseInfo info = null;
                try
                {
                    info = await new LicenseClient().LookupKeyAsync(key, deviceId, ct).ConfigureAwait(false);
                }
                catch { }

                // Default to a business device: an unknown / ungranted key still
                // behaves as a business seat. Only a granted non-business key
                // makes the record Personal.
                bool isBusiness = info == null || !info.Granted || info.IsBusiness;

                // Persist the activation: key, mode and license details.
                string commitError;
                if (!QuarivioSettings.TryUpdateAndCommit(s =>
                {
                    s.LicenseKey = key;
                    s.SetupMode = isBusiness ? "Business" : "Personal";
                    s.SetupCompleted = false;
                    s.LastUsername = machineUser;
                    // Plan, tier and seats are written only for a granted key. Otherwise they keep
                    // whatever values the settings already held.
                    if (info != null && info.Granted)
                    {
                        s.LicensePlan = info.Plan ?? "";
                        s.LicenseTier = (int)info.Tier;
                        s.LicenseSeats = info.Seats;
                    }
                }, out commitError))
                {
                    return null;
                }

                // Set only after the settings commit, so a failed commit still counts as
                // undelivered and is rolled back.
                delivered = true;
                return created;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Roll back the remembered login and the account change when
                // activation did not complete.
                if (trackedAccountMutation && !delivered && !string.IsNullOrEmpty(trackedUser))
                {
                    try
                    {
                        RememberMeStore.Clear();
                    }
                    catch { }
                    try
                    {
                        credStore?.RestoreAccountSnapshot(trackedUser, previousAccount);
                    }
                    catch { }
                }
                // Runs on every exit, including success and the early returns before any mutation.
                UserCredentialStore.ClearAccountSnapshot(previousAccount);
            }
        }
    }
}
