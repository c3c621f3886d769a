/*
 * Turns a ThreatInfo detection into a CriticalAssessment by scoring it against name tokens, threat
 * type, file location, description keywords and severity. Assess runs these checks in a fixed
 * order. Each check adds reasons to AllReasons, sets PrimaryReason only if no earlier check has,
 * and adds a fixed weight to a running risk total. The total is capped at 1.0 and the serious
 * verdict is taken from score, reason count and severity. BuildExplanation then picks text from
 * that verdict and the primary reason, with the read-only token table and the system-directory
 * list as the only shared state.
 */
using System;
using System.Collections.Generic;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// The product of <see cref="CriticalThreatClassifier.Assess"/> — a serious-threat
    /// verdict with machine-readable rationale.
    /// </summary>
    public class CriticalAssessment
    {
        /// <summary>
        /// Set by Assess when the capped score reaches 0.6, when two or more reasons were
        /// collected, or when severity is Critical.
        /// </summary>
        public bool IsSerious { get; set; }
        /// <summary>
        /// The first reason found in check order; it stays at its default when nothing matched, and
        /// BuildExplanation then uses its fallback text.
        /// </summary>
        public CriticalReason PrimaryReason { get; set; }
        public List<CriticalReason> AllReasons { get; } = new List<CriticalReason>();
        /// <summary>
        /// Sum of the per-check weights, clamped to at most 1.0.
        /// </summary>
        public double RiskScore { get; set; }
        public string Explanation { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pure classifier. No file/registry side effects — only pattern/severity match against
    /// the ThreatInfo metadata.
    /// </summary>
    public static class CriticalThreatClassifier
    {
        /// <summary>
        /// Substring keywords/threat names that mark a detection as "serious".
        /// </summary>
        private static readonly (string Token, CriticalReason Reason)[] NameMap = new[]
        {
            ("ransom",     CriticalReason.RansomwareFamily),
            ("wannacry",   CriticalReason.RansomwareFamily),
            ("petya",      CriticalReason.RansomwareFamily),
            ("locky",      CriticalReason.RansomwareFamily),
            ("ryuk",       CriticalReason.RansomwareFamily),
            ("conti",      CriticalReason.RansomwareFamily),
            ("lockbit",    CriticalReason.RansomwareFamily),
            ("revil",      CriticalReason.RansomwareFamily),
            ("darkside",   CriticalReason.RansomwareFamily),
            ("clop",       CriticalReason.RansomwareFamily),
            ("hive",       CriticalReason.RansomwareFamily),
            ("akira",      CriticalReason.RansomwareFamily),
            ("wiper",      CriticalReason.WiperFamily),
            ("hermetic",   CriticalReason.WiperFamily),
            ("killdisk",   CriticalReason.WiperFamily),
            ("destroyer",  CriticalReason.WiperFamily),
            ("bootkit",    CriticalReason.BootChainImpact),
            ("mbr",        CriticalReason.BootChainImpact),
            ("efi.implant",CriticalReason.BootChainImpact),
            ("rootkit.kernel", CriticalReason.KernelDriverDrop),
            ("rootkit.ring0",  CriticalReason.KernelDriverDrop),
            ("tdss",       CriticalReason.KernelDriverDrop),
            ("mimikatz",   CriticalReason.CredentialTheft),
            ("lazagne",    CriticalReason.CredentialTheft),
            ("pwdump",     CriticalReason.CredentialTheft),
            ("sekurlsa",   CriticalReason.CredentialTheft),
            ("cobaltstrike", CriticalReason.RemoteAccessImplant),
            ("meterpreter",  CriticalReason.RemoteAccessImplant),
            ("beacon",       CriticalReason.RemoteAccessImplant),
            ("sliver",       CriticalReason.RemoteAccessImplant),
        };

        /// <summary>
        /// Collects the lower-cased system, 32-bit system, SysWOW64 and Boot folder paths. Each
        /// lookup has its own try, so a failing one only drops that entry, and empty lookups are
        /// skipped before the array is trimmed to the kept count.
        /// </summary>
        private static string[] BuildSystemPaths()
        {
            var paths = new List<string>();
            try { paths.Add(Environment.GetFolderPath(Environment.SpecialFolder.System)); } catch { }
            try { paths.Add(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)); } catch { }
            try { paths.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64")); } catch { }
            try { paths.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Boot")); } catch { }
            var arr = new string[paths.Count];
            int n = 0;
            foreach (var p in paths) if (!string.IsNullOrEmpty(p)) arr[n++] = p.ToLowerInvariant();
            Array.Resize(ref arr, n);
            return arr;
        }

        /// <summary>
        /// Computed once during type initialization, so every Assess call compares against the same
        /// list.
        /// </summary>
        private static readonly string[] SystemPaths = BuildSystemPaths();

        public static CriticalAssessment Assess(ThreatInfo threat)
        {
            var result = new CriticalAssessment();
            // A null threat yields a non-serious result with zero score and no reasons.
            if (threat == null) { result.Explanation = "No threat"; return result; }

            // Null fields become empty strings, so the substring checks below never see null.
            string name = (threat.ThreatName ?? string.Empty).ToLowerInvariant();
            string path = (threat.FilePath ?? string.Empty).ToLowerInvariant();
            string desc = (threat.Description ?? string.Empty).ToLowerInvariant();

            double risk = 0;

            // 1. Named family → translate into a typed reason
            foreach (var (token, reason) in NameMap)
            {
                // Every token found anywhere in the name adds its reason and 0.35, so one name can
                // match several tokens, and table order decides which becomes primary. Example: a
                // name containing "mimikatz" at High severity scores 0.35 + 0.15 = 0.5 with one
                // reason, so it is not serious.
                if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.AllReasons.Add(reason);
                    if (result.PrimaryReason == CriticalReason.None) result.PrimaryReason = reason;
                    risk += 0.35;
                }
            }

            // 2. Ransomware ThreatType
            if (threat.Type == ThreatType.Ransomware)
            {
                // The reason is added only if a name token did not already supply it, but the 0.3
                // is added either way. Example: Ransomware type at Critical severity with no name
                // match gives 0.3 + 0.35 = 0.65, which is serious.
                if (!result.AllReasons.Contains(CriticalReason.RansomwareFamily)) result.AllReasons.Add(CriticalReason.RansomwareFamily);
                if (result.PrimaryReason == CriticalReason.None) result.PrimaryReason = CriticalReason.RansomwareFamily;
                risk += 0.3;
            }

            // 3. Rootkit ThreatType — always kernel-driver-drop class
            if (threat.Type == ThreatType.Rootkit)
            {
                // Same pattern as the ransomware check, applied to the kernel-driver reason.
                if (!result.AllReasons.Contains(CriticalReason.KernelDriverDrop)) result.AllReasons.Add(CriticalReason.KernelDriverDrop);
                if (result.PrimaryReason == CriticalReason.None) result.PrimaryReason = CriticalReason.KernelDriverDrop;
                risk += 0.3;
            }

            // 4. Paths within protected system directories
            if (!string.IsNullOrEmpty(path))
            {
                // The break stops after the first matching system prefix, so a path adds this
                // reason and its 0.3 at most once.
                foreach (var sp in SystemPaths)
                {
                    if (!string.IsNullOrEmpty(sp) && path.StartsWith(sp, StringComparison.OrdinalIgnoreCase))
                    {
                        result.AllReasons.Add(CriticalReason.SystemFileReplacement);
                        if (result.PrimaryReason == CriticalReason.None) result.PrimaryReason = CriticalReason.SystemFileReplacement;
                        risk += 0.3;
                        break;
                    }
                }
                // A .sys file adds the kernel-driver reason and 0.2 wherever it sits,
                // independently of the system-directory check above.
                if (path.EndsWith(".sys", StringComparison.OrdinalIgnoreCase))
                {
                    result.AllReasons.Add(CriticalReason.KernelDriverDrop);
                    if (result.PrimaryReason == CriticalReason.None) result.PrimaryReason = CriticalReason.KernelDriverDrop;
                    risk += 0.2;
                }
            }

            // 5. Description-level hits, persistence + beaconing keywords
            if (desc.IndexOf("persistence", StringComparison.OrdinalIgnoreCase) >= 0 ||
                desc.IndexOf("autorun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                desc.IndexOf("scheduled task", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.AllReasons.Add(CriticalReason.PersistenceMechanism);
                if (result.PrimaryReason == CriticalReason.None) result.PrimaryReason = CriticalReason.PersistenceMechanism;
                risk += 0.1;
            }
            if (desc.IndexOf("exfil", StringComparison.OrdinalIgnoreCase) >= 0 ||
                desc.IndexOf("c2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                desc.IndexOf("beacon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Unlike the other checks, this one never sets PrimaryReason, so it only affects
                // the score and the reason count.
                result.AllReasons.Add(CriticalReason.DataExfiltration);
                risk += 0.15;
            }

            // 6. Severity level amplifies
            if (threat.Severity == Models.ThreatSeverity.Critical) risk += 0.35;
            else if (threat.Severity == Models.ThreatSeverity.High) risk += 0.15;

            // The clamp is needed because the weights can sum well past 1.0 when several checks
            // hit.
            result.RiskScore = Math.Min(1.0, risk);
            // Any one condition is enough: a Critical severity is serious even with no reasons and
            // a low score.
            result.IsSerious = result.RiskScore >= 0.6 || result.AllReasons.Count >= 2 ||
                               threat.Severity == Models.ThreatSeverity.Critical;
            result.Explanation = BuildExplanation(result, threat);
            return result;
        }

        private static string BuildExplanation(CriticalAssessment a, ThreatInfo t)
        {
            // Every non-serious result gets this fixed text, whatever its reasons.
            if (!a.IsSerious) return "Lesser threat; auto-handled silently.";
            switch (a.PrimaryReason)
            {
                case CriticalReason.RansomwareFamily:    return "Known ransomware family detected. Data at imminent risk of encryption.";
                case CriticalReason.WiperFamily:         return "Destructive wiper detected. Irrecoverable data loss likely.";
                case CriticalReason.BootChainImpact:     return "Boot chain implant detected. System integrity compromised before OS loads.";
                case CriticalReason.KernelDriverDrop:    return "Kernel driver / rootkit drop detected. Ring-0 privilege attempt.";
                case CriticalReason.SystemFileReplacement: return "Attempt to replace protected system file detected.";
                case CriticalReason.CredentialTheft:     return "Credential-theft tooling detected. Lateral movement imminent.";
                case CriticalReason.RemoteAccessImplant: return "Remote access implant / C2 beacon detected.";
                // Persistence, any other primary reason without its own case, and a serious result
                // with no reasons all fall through to this text.
                default:                                 return (t.ThreatName ?? "Threat") + " meets critical-response threshold.";
            }
        }
    }
}
