/*
 * Judges how well the local Windows machine is patched against a fixed in-memory catalog of
 * security updates. GetInstalledPatches reads installed hotfixes from WMI and, only when WMI
 * throws or returns nothing, from systeminfo output. Both readers tag and retitle hits using the
 * catalog. The public queries (missing patches, the six-month check, the compliance score, the
 * last and days-since patch date) each call GetInstalledPatches again, so each call re-queries the
 * system and no result is cached between them.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace Quarivio.Core.Vulnerability
{
    /// <summary>
    /// One catalog record. Its KbNumber keeps the "KB" prefix, and lookups strip that prefix before
    /// comparing.
    /// </summary>
    public class CriticalPatchEntry
    {
        public string KbNumber { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// The date parts are not checked here, so an impossible date such as month 13 makes the
        /// DateTime constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public CriticalPatchEntry(string kbNumber, string title, string description, int year, int month, int day)
        {
            KbNumber = kbNumber;
            Title = title;
            Description = description;
            // The date has DateTimeKind.Unspecified and no time of day, so it marks the start of
            // the release day.
            ReleaseDate = new DateTime(year, month, day);
        }
    }

    /// <summary>
    /// Holds the catalog for its whole lifetime and queries the operating system fresh on each
    /// public call.
    /// </summary>
    public class PatchAssessment
    {
        /// <summary>
        /// The catalog is filled once by the constructor and never changed afterwards.
        /// GetAllCriticalPatches hands out copies of the list.
        /// </summary>
        private readonly List<CriticalPatchEntry> _criticalPatches;

        public PatchAssessment()
        {
            _criticalPatches = new List<CriticalPatchEntry>();
            // Must run before any lookup, because FindCriticalPatch and GetMissingCriticalPatches
            // read _criticalPatches directly.
            InitializeCriticalPatches();
        }

        /// <summary>
        /// Entries are not in date order; the last two are the newest. Order only affects the order
        /// of GetMissingCriticalPatches results and which entry wins on a duplicate KB, since
        /// FindCriticalPatch returns the first match.
        /// </summary>
        private void InitializeCriticalPatches()
        {
            _criticalPatches.Add(new CriticalPatchEntry("KB5034441", "Windows Recovery Environment Update", "Fixes BitLocker bypass via WinRE partition vulnerability CVE-2024-20666", 2024, 1, 9));
            _criticalPatches.Add(new CriticalPatchEntry("KB5035845", "March 2024 Cumulative Update", "Critical security updates for Windows 10 22H2 including kernel privilege escalation fixes", 2024, 3, 12));
            _criticalPatches.Add(new CriticalPatchEntry("KB5034763", "February 2024 Cumulative Update", "Security updates addressing SmartScreen bypass and kernel elevation vulnerabilities", 2024, 2, 13));
            _criticalPatches.Add(new CriticalPatchEntry("KB5032189", "November 2023 Cumulative Update", "Fixes for WordPad information disclosure and CLFS privilege escalation", 2023, 11, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB5031356", "October 2023 Cumulative Update", "Critical updates for HTTP/2 Rapid Reset and WordPad NTLM vulnerabilities", 2023, 10, 10));
            _criticalPatches.Add(new CriticalPatchEntry("KB5030211", "September 2023 Cumulative Update", "Fixes for Windows Themes RCE and CLFS driver elevation of privilege", 2023, 9, 12));
            _criticalPatches.Add(new CriticalPatchEntry("KB5029244", "August 2023 Cumulative Update", "Security updates for .NET Framework and Windows kernel vulnerabilities", 2023, 8, 8));
            _criticalPatches.Add(new CriticalPatchEntry("KB5028166", "July 2023 Cumulative Update", "Fixes for Office HTML RCE and Outlook elevation of privilege vulnerabilities", 2023, 7, 11));
            _criticalPatches.Add(new CriticalPatchEntry("KB5027215", "June 2023 Cumulative Update", "Critical PGM remote code execution and Win32k privilege escalation fixes", 2023, 6, 13));
            _criticalPatches.Add(new CriticalPatchEntry("KB5026361", "May 2023 Cumulative Update", "Security updates for Windows OLE and Win32k elevation vulnerabilities", 2023, 5, 9));
            _criticalPatches.Add(new CriticalPatchEntry("KB5025221", "April 2023 Cumulative Update", "Fixes for CLFS driver zero-day and Windows kernel elevation of privilege", 2023, 4, 11));
            _criticalPatches.Add(new CriticalPatchEntry("KB5023696", "March 2023 Cumulative Update", "Critical updates for Outlook NTLM relay and Word RTF heap corruption", 2023, 3, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB5022834", "February 2023 Cumulative Update", "Fixes for CLFS zero-day privilege escalation and PEAP authentication RCE", 2023, 2, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB5022282", "January 2023 Cumulative Update", "Security updates for Windows Advanced Local Procedure Call elevation", 2023, 1, 10));
            _criticalPatches.Add(new CriticalPatchEntry("KB5021233", "December 2022 Cumulative Update", "Fixes for Windows SmartScreen bypass and PowerShell elevation", 2022, 12, 13));
            _criticalPatches.Add(new CriticalPatchEntry("KB5019959", "November 2022 Cumulative Update", "Critical updates for Exchange privilege escalation and Mark of the Web bypass", 2022, 11, 8));
            _criticalPatches.Add(new CriticalPatchEntry("KB5018410", "October 2022 Cumulative Update", "Fixes for Windows COM+ elevation of privilege and Active Directory vulnerabilities", 2022, 10, 11));
            _criticalPatches.Add(new CriticalPatchEntry("KB5017308", "September 2022 Cumulative Update", "Security updates for SPNEGO NEGOEX RCE and Windows kernel vulnerabilities", 2022, 9, 13));
            _criticalPatches.Add(new CriticalPatchEntry("KB5016616", "August 2022 Cumulative Update", "Fixes for DogWalk MSDT vulnerability and Exchange RCE", 2022, 8, 9));
            _criticalPatches.Add(new CriticalPatchEntry("KB5015807", "July 2022 Cumulative Update", "Critical updates for Windows CSRSS elevation and Network File System RCE", 2022, 7, 12));
            _criticalPatches.Add(new CriticalPatchEntry("KB5014692", "June 2022 Cumulative Update", "Fixes for Follina MSDT zero-day and LDAP RCE vulnerabilities", 2022, 6, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB5013942", "May 2022 Cumulative Update", "Security updates for AD Certificate Services elevation and LSA spoofing", 2022, 5, 10));
            _criticalPatches.Add(new CriticalPatchEntry("KB5012599", "April 2022 Cumulative Update", "Fixes for Windows Installer elevation and RPC Runtime RCE", 2022, 4, 12));
            _criticalPatches.Add(new CriticalPatchEntry("KB5011487", "March 2022 Cumulative Update", "Critical updates for Exchange Server and SMB RCE vulnerabilities", 2022, 3, 8));
            _criticalPatches.Add(new CriticalPatchEntry("KB5010342", "February 2022 Cumulative Update", "Fixes for HTTP Protocol Stack RCE and Win32k privilege escalation", 2022, 2, 8));
            _criticalPatches.Add(new CriticalPatchEntry("KB5009543", "January 2022 Cumulative Update", "Security updates for HTTP.sys RCE and Active Directory elevation", 2022, 1, 11));
            _criticalPatches.Add(new CriticalPatchEntry("KB5008212", "December 2021 Cumulative Update", "Fixes for Windows Installer elevation and iSNS server memory corruption", 2021, 12, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB5007186", "November 2021 Cumulative Update", "Critical updates for Exchange and Active Directory domain controller RCE", 2021, 11, 9));
            _criticalPatches.Add(new CriticalPatchEntry("KB5006670", "October 2021 Cumulative Update", "Fixes for Win32k elevation of privilege and Windows kernel info disclosure", 2021, 10, 12));
            _criticalPatches.Add(new CriticalPatchEntry("KB5005565", "September 2021 Cumulative Update", "Security updates for MSHTML RCE and Windows WLAN AutoConfig elevation", 2021, 9, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB5005033", "August 2021 Cumulative Update", "Fixes for Print Spooler PrintNightmare variants and Windows LSA spoofing", 2021, 8, 10));
            _criticalPatches.Add(new CriticalPatchEntry("KB5004237", "July 2021 Cumulative Update", "Critical updates for PrintNightmare RCE and Windows kernel elevation", 2021, 7, 13));
            _criticalPatches.Add(new CriticalPatchEntry("KB5003637", "June 2021 Cumulative Update", "Fixes for Windows MSHTML and Enhanced Cryptographic Provider vulnerabilities", 2021, 6, 8));
            _criticalPatches.Add(new CriticalPatchEntry("KB5003173", "May 2021 Cumulative Update", "Security updates for HTTP Protocol Stack and Windows Container RCE", 2021, 5, 11));
            _criticalPatches.Add(new CriticalPatchEntry("KB5001330", "April 2021 Cumulative Update", "Fixes for Windows Win32k elevation and RPC endpoint mapper vulnerability", 2021, 4, 13));
            _criticalPatches.Add(new CriticalPatchEntry("KB5000802", "March 2021 Cumulative Update", "Critical updates for Exchange ProxyLogon and Windows DNS Server RCE", 2021, 3, 9));
            _criticalPatches.Add(new CriticalPatchEntry("KB4601315", "February 2021 Cumulative Update", "Fixes for Win32k elevation and .NET Core RCE vulnerabilities", 2021, 2, 9));
            _criticalPatches.Add(new CriticalPatchEntry("KB4598229", "January 2021 Cumulative Update", "Security updates for Windows Defender splwow64 elevation of privilege", 2021, 1, 12));
            _criticalPatches.Add(new CriticalPatchEntry("KB4592438", "December 2020 Cumulative Update", "Fixes for Windows Backup Engine and Hyper-V elevation vulnerabilities", 2020, 12, 8));
            _criticalPatches.Add(new CriticalPatchEntry("KB4586781", "November 2020 Cumulative Update", "Critical updates for Windows Print Spooler and Kerberos vulnerabilities", 2020, 11, 10));
            _criticalPatches.Add(new CriticalPatchEntry("KB4579311", "October 2020 Cumulative Update", "Security updates for Windows TCP/IP RCE and Hyper-V elevation", 2020, 10, 13));
            _criticalPatches.Add(new CriticalPatchEntry("KB4577041", "September 2020 Cumulative Update", "Fixes for Zerologon Netlogon and Windows Graphics Component RCE", 2020, 9, 8));
            _criticalPatches.Add(new CriticalPatchEntry("KB4565483", "July 2020 Cumulative Update", "Critical updates for DNS Server SIGRed RCE and Windows font parsing", 2020, 7, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB4560960", "June 2020 Cumulative Update", "Fixes for Windows SMB and GDI+ remote code execution vulnerabilities", 2020, 6, 9));
            _criticalPatches.Add(new CriticalPatchEntry("KB4551762", "March 2020 Security Update", "Critical fix for SMBGhost SMBv3 wormable remote code execution", 2020, 3, 12));
            _criticalPatches.Add(new CriticalPatchEntry("KB4534271", "January 2020 Cumulative Update", "Fixes for CurveBall CryptoAPI spoofing and Windows RDP Gateway RCE", 2020, 1, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB4519338", "October 2019 Cumulative Update", "Security updates for Internet Explorer scripting engine and RDP", 2019, 10, 8));
            _criticalPatches.Add(new CriticalPatchEntry("KB4505056", "June 2019 Security Update", "Critical fix for BlueKeep Remote Desktop Services wormable RCE", 2019, 6, 11));
            _criticalPatches.Add(new CriticalPatchEntry("KB4012212", "March 2017 Security Update", "Critical fix for EternalBlue SMBv1 vulnerability exploited by WannaCry", 2017, 3, 14));
            _criticalPatches.Add(new CriticalPatchEntry("KB5036892", "April 2024 Cumulative Update", "Security updates for Windows proxy driver spoofing and SmartScreen bypass", 2024, 4, 9));
            _criticalPatches.Add(new CriticalPatchEntry("KB5037765", "May 2024 Cumulative Update", "Fixes for Windows MSHTML platform and DWM Core library elevation", 2024, 5, 14));
        }

        /// <summary>
        /// Returns an empty list, not null, when both sources fail. Exceptions from either source
        /// are swallowed here, so callers cannot tell "no patches" apart from "query failed".
        /// </summary>
        public List<PatchInfo> GetInstalledPatches()
        {
            var results = new List<PatchInfo>();

            try
            {
                results = GetPatchesFromWmi();
                // An empty WMI result is treated like a failure and falls through to systeminfo,
                // which is slower.
                if (results.Count > 0) return results;
            }
            catch { }

            try
            {
                // If this throws, results still holds the empty WMI list or the initial empty
                // list.
                results = GetPatchesFromSystemInfo();
            }
            catch { }

            return results;
        }

        /// <summary>
        /// Each row's raw HotFixID is stored as given. Catalog data replaces the WMI description as
        /// both title and description when the KB is known.
        /// </summary>
        private List<PatchInfo> GetPatchesFromWmi()
        {
            var patches = new List<PatchInfo>();
            using (var searcher = new ManagementObjectSearcher("SELECT HotFixID,Description,InstalledOn FROM Win32_QuickFixEngineering"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    string kb = mo["HotFixID"] as string;
                    // Rows without a HotFixID are dropped, so every returned PatchInfo has a
                    // non-empty KbNumber.
                    if (string.IsNullOrEmpty(kb)) continue;

                    string description = mo["Description"] as string ?? string.Empty;
                    string installedDateStr = mo["InstalledOn"] as string ?? string.Empty;
                    // MinValue is the "unknown date" marker that GetLastPatchDate and
                    // DaysSinceLastPatch test for.
                    DateTime installedDate = DateTime.MinValue;

                    if (!string.IsNullOrEmpty(installedDateStr))
                    {
                        // The parse uses the invariant culture so results do not depend on the
                        // user's locale. On failure TryParse leaves installedDate at MinValue.
                        DateTime.TryParse(installedDateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out installedDate);
                    }

                    // Any description containing "Security" in any case, such as "Security
                    // Update", counts as a security update, even if the catalog does not list it.
                    bool isSecurityUpdate = description.IndexOf("Security", StringComparison.OrdinalIgnoreCase) >= 0;

                    // Removes an upper- or lower-case prefix and then re-adds "KB" for the lookup,
                    // e.g. "kb5034441" becomes "5034441" and then "KB5034441". A mixed-case "Kb"
                    // prefix is not removed.
                    string normalizedKb = kb.Replace("KB", "").Replace("kb", "").Trim();
                    var criticalPatch = FindCriticalPatch("KB" + normalizedKb);
                    string title = criticalPatch != null ? criticalPatch.Title : description;
                    string detailedDescription = criticalPatch != null ? criticalPatch.Description : description;
                    
                    if (criticalPatch != null)
                    {
                        // Catalog membership alone makes the entry a security update, whatever its
                        // WMI description says.
                        isSecurityUpdate = true;
                    }

                    patches.Add(new PatchInfo(kb, title, detailedDescription, installedDate, isSecurityUpdate));
                }
            }
            return patches;
        }

        /// <summary>
        /// Fallback path: parses the text report of the systeminfo tool. It yields no install
        /// dates, and it marks a patch as security only when it is in the catalog.
        /// </summary>
        private List<PatchInfo> GetPatchesFromSystemInfo()
        {
            var patches = new List<PatchInfo>();
            // Runs with a 30-second timeout and a 2 MiB output cap.
            var result = Reliability.BoundedProcessRunner.Run(
                Reliability.TrustedWindowsTool.SystemInfo,
                Array.Empty<string>(),
                TimeSpan.FromSeconds(30),
                2 * 1024 * 1024);
            // Gives up entirely on failure or truncated output rather than report a partial hotfix
            // list.
            if (!result.Succeeded || result.OutputTruncated)
            {
                return patches;
            }
            string output = result.StandardOutput;

            // Matches "KB" plus digits anywhere in the output, not only in the hotfix section.
            var regex = new Regex(@"(KB\d+)", RegexOptions.IgnoreCase);
            var matches = regex.Matches(output);

            for (int i = 0; i < matches.Count; i++)
            {
                // Upper-casing makes "kb123" and "KB123" the same key for the duplicate check and
                // the stored KbNumber.
                string kb = matches[i].Value.ToUpperInvariant();
                bool alreadyExists = false;

                // A linear scan keeps only the first occurrence of each KB. The cost grows with
                // the square of the number of matches.
                for (int j = 0; j < patches.Count; j++)
                {
                    if (patches[j].KbNumber.Equals(kb, StringComparison.OrdinalIgnoreCase))
                    {
                        alreadyExists = true;
                        break;
                    }
                }

                if (!alreadyExists)
                {
                    var criticalPatch = FindCriticalPatch(kb);
                    string title = criticalPatch != null ? criticalPatch.Title : "Windows Update";
                    string description = criticalPatch != null ? criticalPatch.Description : "Installed hotfix";
                    bool isSecurity = criticalPatch != null;

                    // MinValue marks the install date as unknown, because systeminfo dates are not
                    // parsed here.
                    patches.Add(new PatchInfo(kb, title, description, DateTime.MinValue, isSecurity));
                }
            }

            return patches;
        }

        /// <summary>
        /// Returns catalog entries whose KB number is absent from the installed set, in catalog
        /// order. If both sources fail, the installed set is empty and every catalog entry is
        /// reported missing.
        /// </summary>
        public List<CriticalPatchEntry> GetMissingCriticalPatches()
        {
            var installed = GetInstalledPatches();
            // The comparison is case-insensitive and holds only the numeric part, so "KB5034441"
            // and "kb5034441" both become "5034441".
            var installedKbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < installed.Count; i++)
            {
                installedKbs.Add(installed[i].KbNumber.Replace("KB", "").Replace("kb", "").Trim());
            }

            var missingPatches = new List<CriticalPatchEntry>();

            for (int i = 0; i < _criticalPatches.Count; i++)
            {
                // The catalog side strips only the upper-case prefix, which matches how every
                // entry is written.
                string requiredKb = _criticalPatches[i].KbNumber.Replace("KB", "").Trim();
                if (!installedKbs.Contains(requiredKb))
                {
                    missingPatches.Add(_criticalPatches[i]);
                }
            }

            return missingPatches;
        }

        /// <summary>
        /// Only missing patches released within the last six months count. A machine missing only
        /// older catalog entries still returns true, and an empty missing list returns true.
        /// </summary>
        public bool IsFullyPatched()
        {
            var missingPatches = GetMissingCriticalPatches();
            // Example: at 2024-06-01 the cutoff is 2023-12-01, so a missing KB5034441 (2024-01-09)
            // makes the result false, while a missing KB5032189 (2023-11-14) does not.
            var cutoffDate = DateTime.UtcNow.AddMonths(-6);

            for (int i = 0; i < missingPatches.Count; i++)
            {
                // DateTime comparison uses ticks only and ignores Kind, so the Unspecified release
                // date is compared directly against the UTC cutoff.
                if (missingPatches[i].ReleaseDate >= cutoffDate)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the latest InstalledOn, or MinValue when nothing is installed, every date failed
        /// to parse, or the data came from systeminfo.
        /// </summary>
        public DateTime GetLastPatchDate()
        {
            var installed = GetInstalledPatches();
            var latestDate = DateTime.MinValue;

            for (int i = 0; i < installed.Count; i++)
            {
                if (installed[i].InstalledOn > latestDate)
                {
                    latestDate = installed[i].InstalledOn;
                }
            }

            return latestDate;
        }

        /// <summary>
        /// Percentage of catalog entries that are installed, truncated toward zero. Example: 51
        /// entries with 3 missing gives 48 / 51 * 100 = 94.1, returned as 94.
        /// </summary>
        public int GetPatchComplianceScore()
        {
            var missingPatches = GetMissingCriticalPatches();
            int totalCritical = _criticalPatches.Count;

            // Prevents a division by zero for an empty catalog and treats that case as fully
            // compliant.
            if (totalCritical == 0) return 100;

            int missingCount = missingPatches.Count;
            // Missing entries are drawn from the catalog itself, so this count is never negative
            // and the score stays between 0 and 100.
            int compliantCount = totalCritical - missingCount;

            return (int)((double)compliantCount / totalCritical * 100.0);
        }

        /// <summary>
        /// Linear search that returns the first catalog entry with the same numeric KB part, or
        /// null. Callers may pass the number with or without a "KB"/"kb" prefix.
        /// </summary>
        private CriticalPatchEntry FindCriticalPatch(string kbNumber)
        {
            string normalized = kbNumber.Replace("KB", "").Replace("kb", "").Trim();

            for (int i = 0; i < _criticalPatches.Count; i++)
            {
                // The comparison is ordinal and case-sensitive, which is safe here because only
                // digits remain after stripping.
                if (_criticalPatches[i].KbNumber.Replace("KB", "").Trim() == normalized)
                {
                    return _criticalPatches[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The new list shares the same entry objects, so changing a returned entry's properties
        /// also changes the catalog. Adding or removing items in the list does not.
        /// </summary>
        public List<CriticalPatchEntry> GetAllCriticalPatches()
        {
            return new List<CriticalPatchEntry>(_criticalPatches);
        }

        /// <summary>
        /// Returns -1 as a sentinel when no install date is known. Otherwise it returns whole days
        /// elapsed, truncated, so 10.7 days reports 10.
        /// </summary>
        public int DaysSinceLastPatch
        {
            get
            {
                var last = GetLastPatchDate();
                if (last == DateTime.MinValue) return -1;
                // The subtraction ignores DateTimeKind, so a parsed local or unspecified date is
                // compared to UTC now as if it were UTC.
                return (int)(DateTime.UtcNow - last).TotalDays;
            }
        }
    }
}
