namespace Quarivio.Core
{
    public static class LicenseTier
    {
        // Returns the user's current license tier.
        public static LicenseTierLevel Current
        {
            get
            {
                try
                {
                    // A value with no named enum member is still cast through, and FriendlyName
                    // reports it as "Unknown".
                    int raw = QuarivioSettings.Current.LicenseTier;
                    // Back-stop: 0 is not a real rung, treat it as "not yet
                    // verified" rather than letting it slip into a false Gate.
                    return raw == 0 ? LicenseTierLevel.Unknown : (LicenseTierLevel)raw;
                }
                catch { return LicenseTierLevel.Unknown; }
            }
        }

        public static bool IsPersonal(LicenseTierLevel t)
        {
            int v = (int)t;
            // The Personal range is every value from PersonalBasic up to, but not including,
            // BusinessBasic.
            return v >= (int)LicenseTierLevel.PersonalBasic && v < (int)LicenseTierLevel.BusinessBasic;
        }

        public static bool IsBusiness(LicenseTierLevel t)
        {
            // Any value at or above BusinessBasic counts, including unnamed higher values.
            return (int)t >= (int)LicenseTierLevel.BusinessBasic;
        }

        // True when the current tier is at or above min.
        public static bool IsAtLeast(LicenseTierLevel min)
        {
            // The live tier comes from Current, so Unknown compares by its own numeric value.
            return (int)Current >= (int)min;
        }

        public static string FriendlyName(LicenseTierLevel t)
        {
            switch (t)
            {
                case LicenseTierLevel.PersonalBasic: return "Personal Basic";
                case LicenseTierLevel.PersonalPlus: return "Personal Plus";
                case LicenseTierLevel.PersonalPro: return "Personal Pro";
                case LicenseTierLevel.BusinessBasic: return "Business Basic";
                case LicenseTierLevel.BusinessAdvanced: return "Business Advanced";
                case LicenseTierLevel.BusinessEnterprise: return "Business Enterprise";
                default: return "Unknown";
            }
        }
    }
}
