using System;
using System.Text;

namespace Quarivio.Core.Crypto
{
    /// <summary>
    /// Fleet bootstrap key hierarchy.
    ///
    ///   Outer (LICENSE/FLEET) key = PBKDF2-SHA256( fleetSecret + licenseKey, salt, 200k iters )
    ///     The admission token. Fleet-wide — every machine in the fleet can derive this — so it
    ///     also serves as the ECDH auth HMAC key.
    ///
    ///   Static inner key = PBKDF2-SHA256 over the same input under a separate salt.
    ///
    ///     Both keys derive from the same fleet secret, which is bootstrap-grade:
    ///     a fleet member holds both.
    /// </summary>
    public static class FleetKeyRing
    {
        /// <summary>
        /// Both keys use the same iteration count, so each derivation costs 200000 PBKDF2-SHA256
        /// rounds.
        /// </summary>
        private const int Pbkdf2Iterations = 200_000;
        private static readonly byte[] OuterSalt = Encoding.UTF8.GetBytes("quarivio-fleet-outer-v2");
        /// <summary>
        /// Only the salt differs between the two keys, which makes the outer and inner keys
        /// independent for the same input.
        /// </summary>
        private static readonly byte[] InnerSalt = Encoding.UTF8.GetBytes("quarivio-fleet-inner-v2");

        /// <summary>Outer/admission key from the fleet secret (fleet-wide, also the ECDH HMAC key).</summary>
        public static byte[] DeriveOuterKey(string fleetSecret, string licenseKey)
            => AeadCbcHmac.Pbkdf2Sha256(Encoding.UTF8.GetBytes(fleetSecret + "\x1F" + licenseKey), OuterSalt, Pbkdf2Iterations, 32);

        /// <summary>
        /// Static inner key from the fleet secret and license, derived under a separate salt.
        /// Every holder of the fleet secret arrives at the same value.
        /// </summary>
        public static byte[] DeriveStaticInnerKey(string fleetSecret, string licenseKey)
        {
            // The 0x1F separator keeps distinct secret and license pairs from joining into the
            // same input string.
            return AeadCbcHmac.Pbkdf2Sha256(Encoding.UTF8.GetBytes(fleetSecret + "\x1F" + licenseKey), InnerSalt, Pbkdf2Iterations, 32);
        }

        /// <summary>Current outer key for the running process (derived from settings).</summary>
        public static byte[] CurrentOuterKey()
        {
            // SafeSecret is called before SafeLicense, so a missing or weak secret throws before
            // any derivation work.
            var secret = SafeSecret();
            var license = SafeLicense();
            return DeriveOuterKey(secret, license);
        }

        public static byte[] CurrentStaticInnerKey()
        {
            return DeriveStaticInnerKey(SafeSecret(), SafeLicense());
        }

        private static string SafeSecret()
        {
            string? secret = null;
            // Failures from the license configuration are swallowed so the settings value can be
            // tried next.
            try { secret = LicenseConfig.GetActiveFleetSharedSecret(); }
            catch { }
            if (string.IsNullOrWhiteSpace(secret))
            {
                try { secret = QuarivioSettings.Current?.LanSharedSecret; } catch { }
            }
            // Secrets that are blank, shorter than 32 characters after trimming, or equal to
            // either built-in default are rejected.
            if (string.IsNullOrWhiteSpace(secret) || secret.Trim().Length < 32 ||
                string.Equals(secret, "quarivio-fleet", StringComparison.Ordinal) ||
                string.Equals(secret, "quarivio-fleet-2026", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Fleet encryption requires a unique secret of at least 32 characters.");
            }
            // Trimmed so that surrounding whitespace gives the same key on every machine.
            return secret.Trim();
        }

        private static string SafeLicense()
        {
            // A missing license or a settings failure gives an empty string, so derivation still
            // runs with only the secret.
            try { return QuarivioSettings.Current?.LicenseKey ?? ""; }
            catch { return ""; }
        }
    }
}
