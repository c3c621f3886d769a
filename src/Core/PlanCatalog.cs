/*
 * Maps engine names to the lowest license tier that may run them and answers gating checks by
 * comparing tiers as integers. IsEngineAllowedForCurrentTier reads the live tier from LicenseTier,
 * while IsEngineAllowedForTier applies the same rule to a raw stored value. Unlisted, null or
 * empty engine names need only PersonalBasic, and an Unknown tier allows every engine.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core
{
    // Minimum license tier per engine; source of truth for engine access.
    public static class PlanCatalog
    {
        // Keyed by the engine-name string.
        private static readonly Dictionary<string, LicenseTierLevel> _minTier =
            new Dictionary<string, LicenseTierLevel>(StringComparer.OrdinalIgnoreCase)
        {
            // PersonalBasic - free + the base plan.
            { "RealTime",          LicenseTierLevel.PersonalBasic },
            { "Firewall",          LicenseTierLevel.PersonalBasic },
            { "USB",               LicenseTierLevel.PersonalBasic },
            { "CookieTheft",       LicenseTierLevel.PersonalBasic },
            { "BrowserHijack",     LicenseTierLevel.PersonalBasic },
            { "Camera",            LicenseTierLevel.PersonalBasic },
            { "Clipboard",         LicenseTierLevel.PersonalBasic },
            { "Tracker",           LicenseTierLevel.PersonalBasic },
            { "DownloadIntercept", LicenseTierLevel.PersonalBasic },
            { "EmailScan",         LicenseTierLevel.PersonalBasic },
            { "BootGuard",         LicenseTierLevel.PersonalBasic },
            { "SelfHealing",       LicenseTierLevel.PersonalBasic },
            { "SelfDefense",       LicenseTierLevel.PersonalBasic },
            // PersonalPlus
            { "Behavior",          LicenseTierLevel.PersonalPlus },
            { "HidGuard",          LicenseTierLevel.PersonalPlus },
            { "Honeypot",          LicenseTierLevel.PersonalBasic },
            { "Fileless",          LicenseTierLevel.PersonalPlus },
            { "Keylogger",         LicenseTierLevel.PersonalPlus },
            { "RansomCorrelator",  LicenseTierLevel.PersonalPlus },
            // PersonalPro
            { "Execution",         LicenseTierLevel.PersonalPro },
            { "CryptoMiner",       LicenseTierLevel.PersonalPro },
            { "Amsi",              LicenseTierLevel.PersonalPro },
            { "PatchGuard",        LicenseTierLevel.PersonalPro },
            // BusinessBasic
            { "SupplyChain",       LicenseTierLevel.BusinessBasic },
            { "HardwareAttestation", LicenseTierLevel.BusinessBasic },
            { "LAN",               LicenseTierLevel.BusinessBasic },
            { "DefenseGraph",      LicenseTierLevel.BusinessBasic },
            // BusinessEnterprise
            { "FleetIoc",          LicenseTierLevel.BusinessEnterprise },
            { "ZeroTrust",         LicenseTierLevel.PersonalPro },
            { "Provenance",        LicenseTierLevel.PersonalPro },
            { "PredictProp",      LicenseTierLevel.BusinessAdvanced },
            { "Deception",         LicenseTierLevel.BusinessBasic },
            { "LlmAdversary",      LicenseTierLevel.PersonalPlus },
            { "NetGraph",          LicenseTierLevel.BusinessBasic },
        };

        // Minimum tier for an engine; unlisted engines need PersonalBasic.
        public static LicenseTierLevel MinTierFor(string engineId)
        {
            // Null or empty ids are handled like unlisted ones.
            if (string.IsNullOrEmpty(engineId)) return LicenseTierLevel.PersonalBasic;
            LicenseTierLevel t;
            // The lookup ignores case, so realtime and RealTime share one entry.
            return _minTier.TryGetValue(engineId, out t) ? t : LicenseTierLevel.PersonalBasic;
        }

        public static bool IsEngineAllowedForCurrentTier(string engineId)
        {
            // The comparison below depends on the enum's underlying values rising with each tier.
            var current = LicenseTier.Current;
            // Unknown (0) is not a rung in the chain.
            if (current == LicenseTierLevel.Unknown) return true; // fail-open for unknown to avoid blocking
            return (int)current >= (int)MinTierFor(engineId);
        }

        // Same gating rule against a raw tier value (as stored in
        // `QuarivioSettings.LicenseTier`) rather than the live settings, so it
        // can be tested as a pure function.
        internal static bool IsEngineAllowedForTier(string engineId, int rawTier)
        {
            // Mirrors LicenseTier.Current by mapping 0 to Unknown. Any other raw value is cast
            // unchanged, even one that no enum member names, and is compared numerically.
            var current = (LicenseTierLevel)(rawTier == 0 ? (int)LicenseTierLevel.Unknown : rawTier);
            if (current == LicenseTierLevel.Unknown) return true;
            // For example, if rawTier holds PersonalPlus's value, Behavior is allowed, but
            // Execution, which needs PersonalPro, is not.
            return (int)current >= (int)MinTierFor(engineId);
        }
    }
}
