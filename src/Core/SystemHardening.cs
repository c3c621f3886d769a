/*
 * Runs a fixed set of Windows security-configuration probes and turns each result into a
 * recommendation with a severity. The probes read the registry, WMI, the firewall COM object or
 * the output of `netsh` and `net` run through `BoundedProcessRunner`. `GetSecurityScore` calls
 * `Analyze` again and folds the results into a weighted percentage. The firewall probe keeps its
 * result in a static cache that all instances share for 15 seconds. `DefenderCoexistence`
 * separately reads Defender registry values into a `Status` object. Every probe catches its own
 * exceptions and returns a fixed fallback, which counts as compliant for some probes and
 * non-compliant for others.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Quarivio.Models;
using Microsoft.Win32;
using Quarivio.Core.Reliability;

namespace Quarivio.Core
{
    /// <summary>
    /// Instances hold no fields of their own, so creating several is equivalent. The only shared
    /// state is the static firewall cache at the bottom of the class.
    /// </summary>
    public class SystemHardening
    {
        /// <summary>
        /// Calls the thirteen probes one after another, and the list order matches the call order.
        /// Each probe catches its own errors, so a single failing check yields its fallback value
        /// instead of aborting the analysis. The guest and password probes may each start a process
        /// that can run for up to ten seconds.
        /// </summary>
        public List<HardeningRecommendation> Analyze()
        {
            var recommendations = new List<HardeningRecommendation>();

            // Check Windows Update configuration
            var updateEnabled = IsWindowsUpdateEnabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "Windows Update",
                Description = updateEnabled
                    ? "Windows Update is configured for automatic updates"
                    : "Windows Update is not configured for automatic updates. Enable automatic updates to receive security patches.",
                IsCompliant = updateEnabled,
                Severity = ThreatSeverity.Critical
            });

            // Check Windows Firewall
            var firewallEnabled = IsFirewallEnabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "Windows Firewall",
                Description = firewallEnabled
                    ? "Windows Firewall is enabled on all profiles"
                    : "Windows Firewall is disabled on one or more profiles. Enable the firewall to protect against network threats.",
                IsCompliant = firewallEnabled,
                Severity = ThreatSeverity.Critical
            });

            // Check UAC
            var uacEnabled = IsUacEnabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "User Account Control (UAC)",
                Description = uacEnabled
                    ? "UAC is enabled"
                    : "UAC is disabled. Enable UAC to prevent unauthorized changes to the system.",
                IsCompliant = uacEnabled,
                Severity = ThreatSeverity.High
            });

            // Check Secure Boot
            var secureBootEnabled = IsSecureBootEnabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "Secure Boot",
                Description = secureBootEnabled
                    ? "Secure Boot is enabled"
                    : "Secure Boot is not enabled. Enable Secure Boot in BIOS to protect against boot-level malware.",
                IsCompliant = secureBootEnabled,
                Severity = ThreatSeverity.High
            });

            // Check BitLocker
            var bitLockerEnabled = IsBitLockerEnabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "BitLocker Drive Encryption",
                Description = bitLockerEnabled
                    ? "BitLocker is enabled on the system drive"
                    : "BitLocker is not enabled. Enable BitLocker to protect data at rest.",
                IsCompliant = bitLockerEnabled,
                Severity = ThreatSeverity.Medium
            });

            // Check Remote Desktop
            var rdpDisabled = IsRemoteDesktopDisabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "Remote Desktop",
                Description = rdpDisabled
                    ? "Remote Desktop is disabled"
                    : "Remote Desktop is enabled. Disable it if not needed to reduce attack surface.",
                IsCompliant = rdpDisabled,
                Severity = ThreatSeverity.Medium
            });

            // Check Guest account
            var guestDisabled = IsGuestAccountDisabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "Guest Account",
                Description = guestDisabled
                    ? "Guest account is disabled"
                    : "Guest account is enabled. Disable the guest account to prevent unauthorized access.",
                IsCompliant = guestDisabled,
                Severity = ThreatSeverity.Medium
            });

            // Check AutoPlay
            var autoPlayDisabled = IsAutoPlayDisabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "AutoPlay",
                Description = autoPlayDisabled
                    ? "AutoPlay is disabled"
                    : "AutoPlay is enabled. Disable AutoPlay to prevent automatic execution of removable media.",
                IsCompliant = autoPlayDisabled,
                Severity = ThreatSeverity.Low
            });

            // Check SMBv1
            var smbv1Disabled = IsSmbV1Disabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "SMBv1 Protocol",
                Description = smbv1Disabled
                    ? "SMBv1 is disabled"
                    : "SMBv1 is enabled. Disable SMBv1 to protect against EternalBlue and similar exploits.",
                IsCompliant = smbv1Disabled,
                Severity = ThreatSeverity.High
            });

            // Check PowerShell execution policy
            var powerShellRestricted = IsPowerShellRestricted();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "PowerShell Execution Policy",
                Description = powerShellRestricted
                    ? "PowerShell execution policy is restricted"
                    : "PowerShell execution policy allows script execution. Consider restricting to prevent malicious scripts.",
                IsCompliant = powerShellRestricted,
                Severity = ThreatSeverity.Medium
            });

            // Check Windows Defender
            var defenderEnabled = IsWindowsDefenderEnabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "Windows Defender Real-Time Protection",
                Description = defenderEnabled
                    ? "Windows Defender real-time protection is enabled"
                    : "Windows Defender real-time protection is disabled. Enable it for baseline antimalware protection.",
                IsCompliant = defenderEnabled,
                Severity = ThreatSeverity.Critical
            });

            // Check for auto-login
            var autoLoginDisabled = IsAutoLoginDisabled();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "Automatic Login",
                Description = autoLoginDisabled
                    ? "Automatic login is not configured"
                    : "Automatic login credentials are stored. Remove stored credentials to prevent unauthorized access.",
                IsCompliant = autoLoginDisabled,
                Severity = ThreatSeverity.High
            });

            // Check password policy
            var passwordPolicyAdequate = IsPasswordPolicyAdequate();
            recommendations.Add(new HardeningRecommendation
            {
                Title = "Password Policy",
                Description = passwordPolicyAdequate
                    ? "Password policy meets minimum requirements"
                    : "Password policy does not meet minimum security requirements. Strengthen password requirements.",
                IsCompliant = passwordPolicyAdequate,
                Severity = ThreatSeverity.Medium
            });

            return recommendations;
        }

        /// <summary>
        /// Uses the first source that has a value. `AUOptions` decides when present: only 3 or 4
        /// count as enabled, so a value of 2 returns false. When it is absent, the policy value
        /// `NoAutoUpdate` decides: 0 returns true and 1 returns false.
        /// </summary>
        public bool IsWindowsUpdateEnabled()
        {
            try
            {
                var key = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update",
                    "AUOptions",
                    null);

                // 3 = Automatic download and notify for install
                // 4 = Automatic download and install
                if (key != null)
                {
                    // A value that is not numeric makes `Convert.ToInt32` throw, which lands in
                    // the catch and reports enabled.
                    var value = Convert.ToInt32(key);
                    return value == 3 || value == 4;
                }

                // Check if managed by group policy
                var policyKey = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
                    "NoAutoUpdate",
                    null);

                if (policyKey != null)
                {
                    return Convert.ToInt32(policyKey) == 0; // Not disabled = enabled
                }

                // When neither value exists, and also when any exception occurs, the check counts
                // as compliant.
                return true; // Default to enabled
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Serves a cached answer while it is younger than 15 seconds. Otherwise it asks the COM
        /// policy object, falls back to parsing `netsh` output, and stores whatever result it got.
        /// The lock is released during the probe, so two callers that both miss the cache can each
        /// run it, and the later write wins.
        /// </summary>
        public bool IsFirewallEnabled()
        {
            lock (_firewallEnabledCacheLock)
            {
                // The subtraction stays correct across `Environment.TickCount` wrap-around because
                // int arithmetic is unchecked. For example, a stamp of 1000 and a current count of
                // 9000 give 8000 ms, which is under 15000, so the cached value is returned.
                if (_firewallEnabledCacheValid && Environment.TickCount - _firewallEnabledCacheStampMs < FirewallEnabledCacheTtlMs)
                {
                    return _firewallEnabledCacheValue;
                }
            }

            bool enabled;
            // The COM route is preferred. `netsh` is used only when the COM object cannot be
            // created or read.
            if (TryReadFirewallPolicy2(out bool policyAllProfilesEnabled))
            {
                enabled = policyAllProfilesEnabled;
            }
            else
            {
                try
                {
                    enabled = ParseFirewallProfileState(ExecuteCommand(TrustedWindowsTool.Netsh, "advfirewall", "show", "allprofiles", "state"));
                }
                catch
                {
                    // A failed `netsh` run, or output that cannot be parsed, reports the firewall
                    // as disabled. That false is cached like any other result.
                    enabled = false;
                }
            }

            lock (_firewallEnabledCacheLock)
            {
                // The value is written before the valid flag, all under the lock, so readers never
                // see the flag set without a matching value and stamp.
                _firewallEnabledCacheValue = enabled;
                _firewallEnabledCacheStampMs = Environment.TickCount;
                _firewallEnabledCacheValid = true;
            }

            return enabled;
        }

        /// <summary>
        /// Returns true only when all three profile flags were read. In that case
        /// `allProfilesEnabled` is their logical AND. Any failure returns false with the out value
        /// left false, which tells the caller to try `netsh`.
        /// </summary>
        private static bool TryReadFirewallPolicy2(out bool allProfilesEnabled)
        {
            allProfilesEnabled = false;
            object firewallPolicy = null;

            try
            {
                // HNetCfg.FwPolicy2 — the Windows Firewall COM object.
                // `FirewallEnabled` is per-profile.
                var policyType = Type.GetTypeFromCLSID(new Guid("E2B3C97F-6AE1-41AC-817A-F6F92166D7DD"), false);
                if (policyType == null)
                {
                    return false;
                }

                firewallPolicy = Activator.CreateInstance(policyType);
                if (firewallPolicy == null)
                {
                    return false;
                }

                dynamic policy = firewallPolicy;
                // The indexer takes profile-type bit values: 1 for domain, 2 for private and 4 for
                // public, matching the variable names.
                bool domain = policy.FirewallEnabled[1];
                bool privateProfile = policy.FirewallEnabled[2];
                bool publicProfile = policy.FirewallEnabled[4];
                allProfilesEnabled = domain && privateProfile && publicProfile;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every exit path after creation, including exceptions from the dynamic
                // calls, so the COM reference is released. Errors during the release are ignored.
                if (firewallPolicy != null && System.Runtime.InteropServices.Marshal.IsComObject(firewallPolicy))
                {
                    try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(firewallPolicy); } catch { }
                }
            }
        }

        /// <summary>
        /// Expects exactly three lines beginning with "State", each containing "ON" and none
        /// containing "OFF". Three "State ON" lines give true. One "State OFF" line gives false
        /// immediately. Output with no "State" lines, such as localized text or null from a failed
        /// command, gives false.
        /// </summary>
        internal static bool ParseFirewallProfileState(string output)
        {
            if (string.IsNullOrWhiteSpace(output))
            {
                return false;
            }

            int stateLinesSeen = 0;
            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // English `netsh` emits "State  ON" / "State  OFF" per profile line.
                if (!line.StartsWith("State", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                stateLinesSeen++;
                if (line.IndexOf("OFF", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                // A "State" line that reports neither ON nor OFF can't be relied upon:
                // treat it as not-enabled rather than guessing.
                if (line.IndexOf("ON", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            // Must have observed a "State" line for every one of the three profiles
            // (Domain, Private, Public).
            return stateLinesSeen == 3;
        }

        /// <summary>
        /// A missing `EnableLUA` value, a value other than 1, or a read error all count as UAC
        /// being off.
        /// </summary>
        public bool IsUacEnabled()
        {
            try
            {
                var key = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                    "EnableLUA",
                    null);

                return key != null && Convert.ToInt32(key) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only a `UEFISecureBootEnabled` value of 1 reports Secure Boot as enabled. A value of 0
        /// returns false directly.
        /// </summary>
        public bool IsSecureBootEnabled()
        {
            try
            {
                var key = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State",
                    "UEFISecureBootEnabled",
                    null);

                if (key != null)
                {
                    return Convert.ToInt32(key) == 1;
                }

                // Alternative check via WMI
                using var searcher = new ManagementObjectSearcher(
                    @"root\CIMV2\Security\MicrosoftTpm",
                    "SELECT * FROM Win32_Tpm");
                foreach (ManagementObject _ in searcher.Get())
                {
                    return false; // TPM present, but that does not show Secure Boot is active
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Weights each recommendation by severity and returns the compliant share as a whole
        /// percentage. With the current thirteen checks the total weight is 3×15 + 4×10 + 5×5 + 1×2
        /// = 112. If only Secure Boot and AutoPlay fail, compliant is 100 and the score is 10000 /
        /// 112 = 89.
        /// </summary>
        public int GetSecurityScore()
        {
            var recommendations = Analyze();
            if (recommendations.Count == 0) return 100;

            int compliant = 0;
            int total = 0;

            foreach (var rec in recommendations)
            {
                // `Low` has no arm of its own, so it takes the default weight of 2.
                var weight = rec.Severity switch
                {
                    ThreatSeverity.Critical => 15,
                    ThreatSeverity.High => 10,
                    ThreatSeverity.Medium => 5,
                    _ => 2
                };

                total += weight;
                if (rec.IsCompliant)
                    compliant += weight;
            }

            // Integer division truncates, so 89.28 becomes 89. A score of 100 requires every check
            // to be compliant.
            return total == 0 ? 100 : (compliant * 100 / total);
        }

        /// <summary>
        /// Looks only at the volume with drive letter C:, and the first returned instance decides.
        /// A `ProtectionStatus` of 1 gives true. Anything else, no matching volume, a missing
        /// namespace, or an exception gives false.
        /// </summary>
        private bool IsBitLockerEnabled()
        {
            try
            {
                // MicrosoftVolumeEncryption is the BitLocker WMI namespace.
                using var searcher = new ManagementObjectSearcher(
                    @"root\CIMV2\Security\MicrosoftVolumeEncryption",
                    "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='C:'");

                foreach (ManagementObject? volume in searcher.Get())
                {
                    // If the property is null, the boxed int 0 fails to unbox as uint and throws.
                    // The catch turns that into false as well.
                    var protectionStatus = (uint)(volume["ProtectionStatus"] ?? 0);
                    return protectionStatus == 1; // 1 = Protection On
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing value or any value other than 1 counts as non-compliant, but a read exception
        /// counts as compliant.
        /// </summary>
        private bool IsRemoteDesktopDisabled()
        {
            try
            {
                // fDenyTSConnections = 1 means Remote Desktop is denied (disabled).
                var key = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server",
                    "fDenyTSConnections",
                    null);

                return key != null && Convert.ToInt32(key) == 1;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Reads `net user guest` and lets the first "Account active" line decide: the account
        /// counts as disabled if that line contains "No" anywhere.
        /// </summary>
        private bool IsGuestAccountDisabled()
        {
            try
            {
                var output = ExecuteCommand(TrustedWindowsTool.Net, "user", "guest");
                if (!string.IsNullOrEmpty(output))
                {
                    var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        if (line.Trim().StartsWith("Account active", StringComparison.OrdinalIgnoreCase))
                        {
                            return line.IndexOf("No", StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                    }
                }
                // No output (failed, timed out or truncated) and no matching line, as with
                // localized text, both count as disabled.
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Checks the per-user `DisableAutoplay` value first, and a value of 1 is enough. Otherwise
        /// the machine policy `NoDriveTypeAutoRun` decides. With neither present, AutoPlay counts
        /// as enabled.
        /// </summary>
        private bool IsAutoPlayDisabled()
        {
            try
            {
                var key = Registry.GetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers",
                    "DisableAutoplay",
                    null);

                if (key != null && Convert.ToInt32(key) == 1)
                {
                    return true;
                }

                var policyKey = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                    "NoDriveTypeAutoRun",
                    null);

                if (policyKey != null)
                {
                    // Only exactly 255 passes. A value such as 145 returns false even though it is
                    // non-zero.
                    return Convert.ToInt32(policyKey) == 255;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A present `SMB1` server value decides on its own: 0 gives true and any other number
        /// gives false. Only when that value is absent does the `mrxsmb10` service start type get
        /// consulted.
        /// </summary>
        private bool IsSmbV1Disabled()
        {
            try
            {
                // Lanman Server SMB1 value: 0 = SMB1 disabled.
                var key = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters",
                    "SMB1",
                    null);

                if (key != null)
                {
                    return Convert.ToInt32(key) == 0;
                }

                // Fall back: the mrxsmb10 mini-redirector service is disabled when Start = 4.
                using var mrxKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\mrxsmb10");
                // A missing service key, a missing `Start` value or any other start type all leave
                // SMBv1 counted as enabled.
                if (mrxKey != null)
                {
                    var startValue = mrxKey.GetValue("Start");
                    if (startValue != null && Convert.ToInt32(startValue) == 4)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Treats only `Restricted` and `AllSigned` as compliant, compared case-insensitively, so
        /// `RemoteSigned` or `Unrestricted` give false. With no value in either hive the result is
        /// false.
        /// </summary>
        private bool IsPowerShellRestricted()
        {
            try
            {
                var key = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell",
                    "ExecutionPolicy",
                    null);

                if (key != null)
                {
                    var policy = key.ToString() ?? "";
                    return policy.Equals("Restricted", StringComparison.OrdinalIgnoreCase) ||
                           policy.Equals("AllSigned", StringComparison.OrdinalIgnoreCase);
                }

                // Check for current user policy
                var userKey = Registry.GetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell",
                    "ExecutionPolicy",
                    null);

                // The current-user value is consulted only when the machine-wide value is absent.
                // A machine value of `RemoteSigned` therefore fails even if the user value is
                // `Restricted`.
                if (userKey != null)
                {
                    var policy = userKey.ToString() ?? "";
                    return policy.Equals("Restricted", StringComparison.OrdinalIgnoreCase) ||
                           policy.Equals("AllSigned", StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the non-policy value first and the policy value second. The first one present
        /// decides, and 0 means enabled. When both are absent, and on any exception, Defender is
        /// assumed to be active.
        /// </summary>
        private bool IsWindowsDefenderEnabled()
        {
            try
            {
                var key = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Defender\Real-Time Protection",
                    "DisableRealtimeMonitoring",
                    null);

                if (key != null)
                {
                    return Convert.ToInt32(key) == 0; // 0 = Real-time protection enabled
                }

                // Check if Defender policy is set
                var policyKey = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection",
                    "DisableRealtimeMonitoring",
                    null);

                if (policyKey != null)
                {
                    return Convert.ToInt32(policyKey) == 0;
                }

                return true; // Assume Defender is active
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Auto-login counts as configured if a non-empty `DefaultPassword` is stored or
        /// `AutoAdminLogon` is "1". Either one alone makes the check fail.
        /// </summary>
        private bool IsAutoLoginDisabled()
        {
            try
            {
                // Check if auto-login is configured
                var autoLoginUser = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
                    "DefaultPassword",
                    null);

                if (autoLoginUser != null && !string.IsNullOrEmpty(autoLoginUser.ToString()))
                {
                    return false; // Auto-login is configured
                }

                var autoLoginEnabled = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
                    "AutoAdminLogon",
                    null);

                // The comparison is against the exact string "1", so a DWORD value of 1 also
                // matches through `ToString()`.
                if (autoLoginEnabled != null && autoLoginEnabled.ToString() == "1")
                {
                    return false; // Auto-login is enabled
                }

                return true; // No auto-login configured
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Parses `net accounts` for the minimum password length and requires at least 8. No
        /// output, no matching line, a non-numeric value, or an exception all count as inadequate.
        /// </summary>
        private bool IsPasswordPolicyAdequate()
        {
            try
            {
                var output = ExecuteCommand(TrustedWindowsTool.Net, "accounts");
                if (string.IsNullOrEmpty(output))
                {
                    return false;
                }

                // Parse "Minimum password length" value
                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    if (line.Trim().StartsWith("Minimum password length", StringComparison.OrdinalIgnoreCase))
                    {
                        // Splits at the first colon only. For example, "Minimum password length:
                        // 8" yields "8" after trimming, which passes. A value like "None" fails to
                        // parse, and the loop moves on.
                        var parts = line.Split(new[] { ':' }, 2);
                        if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out var minLength))
                        {
                            return minLength >= 8; // Require at least 8 characters
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs a `TrustedWindowsTool` with a ten-second timeout and the 262144 limit passed to
        /// `BoundedProcessRunner`. It returns null when the run did not succeed or its output was
        /// truncated, and each caller decides what null means for its check.
        /// </summary>
        private string? ExecuteCommand(TrustedWindowsTool tool, params string[] arguments)
        {
            var result = BoundedProcessRunner.Run(tool, arguments, TimeSpan.FromSeconds(10), 262144, null);
            if (!result.Succeeded || result.OutputTruncated)
            {
                return null;
            }

            return result.StandardOutput;
        }

        /// <summary>
        /// Static cache state for `IsFirewallEnabled`, shared across all instances and read or
        /// written only under this lock.
        /// </summary>
        private static readonly object _firewallEnabledCacheLock = new();
        private static bool _firewallEnabledCacheValue;
        private static int _firewallEnabledCacheStampMs;
        private static bool _firewallEnabledCacheValid;
        /// <summary>
        /// The cache lifetime is in milliseconds, compared against `Environment.TickCount`
        /// differences.
        /// </summary>
        private const int FirewallEnabledCacheTtlMs = 15_000;
    }

    /// <summary>
    /// Reports the state of Microsoft Defender: real-time protection, tamper protection
    /// and the start type of the WinDefend service.
    /// </summary>
    public static class DefenderCoexistence
    {
        /// <summary>
        /// Plain result holder filled by `GetStatus`. Its defaults, false, false and "unknown",
        /// remain whenever a read fails.
        /// </summary>
        public class Status
        {
            public bool RealTimeOn { get; set; }
            public bool TamperProtectionOn { get; set; }
            /// <summary>"auto" / "manual" / "disabled" / "boot" / "system" / "unknown" WinDefend Start type.</summary>
            public string ServiceState { get; set; } = "unknown";
        }

        /// <summary>
        /// Reads three registry values independently, each in its own try block, so one failure
        /// leaves only that field at its default. It then derives `RealTimeOn` from the policy
        /// value and the service start type together.
        /// </summary>
        public static Status GetStatus()
        {
            var status = new Status();

            // Tamper Protection: HKLM\SOFTWARE\Microsoft\Windows Defender\Features\TamperProtection
            // 0x5 = on, 0x4 = off; the low bit carries the on state.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Features");
                // A value stored as a type other than int makes the cast throw. The empty catch
                // then leaves tamper protection reported off, as does a missing key.
                var v = (int?)key?.GetValue("TamperProtection") ?? 0;
                // Only the lowest bit is tested: 5 (binary 101) gives on and 4 (binary 100) gives
                // off.
                status.TamperProtectionOn = (v & 0x1) != 0;
            }
            catch { }

            // Real-time protection: DisableRealtimeMonitoring=0 means Defender is protecting.
            int disableRealtime = 0;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection");
                // Only the policy key is read here. A missing key or value counts as 0, meaning
                // real-time monitoring is not disabled by policy.
                disableRealtime = (int?)key?.GetValue("DisableRealtimeMonitoring") ?? 0;
            }
            catch { }

            int serviceStart = -1; // -1 = unknown / absent (Defender not installed)
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WinDefend");
                // A missing service key leaves -1, which maps to "unknown" below and forces
                // `RealTimeOn` to false.
                serviceStart = (int?)key?.GetValue("Start") ?? -1;
            }
            catch { }

            switch (serviceStart)
            {
                case 2: status.ServiceState = "auto"; break;
                case 3: status.ServiceState = "manual"; break;
                case 4: status.ServiceState = "disabled"; break;
                case 0: status.ServiceState = "boot"; break;
                case 1: status.ServiceState = "system"; break;
                default: status.ServiceState = "unknown"; break;
            }

            // All three conditions must hold. For example, a policy value of 0 with start type 2
            // gives true, start type 4 gives false, and a policy value of 1 gives false for any
            // start type.
            status.RealTimeOn = disableRealtime == 0
                && serviceStart != 4   // not disabled
                && serviceStart >= 0;  // Defender present

            return status;
        }
    }
}
