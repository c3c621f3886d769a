/*
 * Inspects local browser and Windows state without any network access. It walks extension folders
 * and reads each manifest.json with regular expressions to collect permissions. It reads browser
 * preference files and per-user Internet Settings registry keys for privacy-relevant settings, and
 * lists root certificates from the machine and user stores. The constructor fills two
 * case-insensitive lookup sets, which ParseManifest and ScanCertStore then consult. Each scanning
 * step catches its own I/O, parse and registry exceptions, so an unreadable source yields fewer
 * results rather than an error, and the public methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Represents a security issue with browser configuration.
    /// </summary>
    public class BrowserConfigIssue
    {
        public BrowserType Browser { get; set; }
        public string Setting { get; set; }
        public string CurrentValue { get; set; }
        public string RecommendedValue { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Reuses the DataSensitivity scale as the severity of a finding; the checks below assign
        /// Low, Medium or High.
        /// </summary>
        public DataSensitivity Severity { get; set; }

        /// <summary>
        /// Starts every text field as empty rather than null, so an issue built with only some
        /// properties set still has non-null strings.
        /// </summary>
        public BrowserConfigIssue()
        {
            Setting = string.Empty;
            CurrentValue = string.Empty;
            RecommendedValue = string.Empty;
            Description = string.Empty;
        }
    }

    /// <summary>
    /// Represents information about an installed root certificate.
    /// </summary>
    public class CertificateInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string Thumbprint { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        /// <summary>
        /// Set by ScanCertStore from the current local time falling within NotBefore..NotAfter,
        /// inclusive at both ends.
        /// </summary>
        public bool IsValid { get; set; }
        public bool IsSuspicious { get; set; }
        /// <summary>
        /// Holds only the message of the last check that flagged the certificate, because
        /// ScanCertStore overwrites it check by check.
        /// </summary>
        public string SuspicionReason { get; set; }

        /// <summary>
        /// Text fields start empty, so a certificate that is never flagged keeps an empty
        /// SuspicionReason.
        /// </summary>
        public CertificateInfo()
        {
            Subject = string.Empty;
            Issuer = string.Empty;
            Thumbprint = string.Empty;
            SuspicionReason = string.Empty;
        }
    }

    /// <summary>
    /// Scans installed browser extensions, checks configuration security,
    /// and verifies root certificates for man-in-the-middle indicators.
    /// No external APIs needed.
    /// </summary>
    public class BrowserProtection
    {
        private readonly HashSet<string> _riskyPermissions;
        /// <summary>
        /// Each entry is searched for as a substring of a certificate's subject or issuer, not
        /// compared as a whole name.
        /// </summary>
        private readonly HashSet<string> _knownTrustedCaIssuers;
        private readonly string _localAppData;
        private readonly string _appData;

        public BrowserProtection()
        {
            _riskyPermissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _knownTrustedCaIssuers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Root folder for the extension and Preferences paths built below; the roaming
            // _appData folder serves the other browser layouts.
            _localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Both sets must be filled here, before any scan runs, since the scans only read them.
            InitializeRiskyPermissions();
            InitializeTrustedCAs();
        }

        private void InitializeRiskyPermissions()
        {
            // Wildcard host patterns are stored literally, so only these exact spellings match a
            // manifest entry.
            _riskyPermissions.Add("<all_urls>");
            _riskyPermissions.Add("*://*/*");
            _riskyPermissions.Add("http://*/*");
            _riskyPermissions.Add("https://*/*");
            _riskyPermissions.Add("webRequest");
            _riskyPermissions.Add("webRequestBlocking");
            _riskyPermissions.Add("cookies");
            _riskyPermissions.Add("tabs");
            _riskyPermissions.Add("history");
            _riskyPermissions.Add("bookmarks");
            _riskyPermissions.Add("downloads");
            _riskyPermissions.Add("management");
            _riskyPermissions.Add("nativeMessaging");
            _riskyPermissions.Add("proxy");
            _riskyPermissions.Add("privacy");
            _riskyPermissions.Add("debugger");
            _riskyPermissions.Add("clipboardRead");
            _riskyPermissions.Add("clipboardWrite");
            _riskyPermissions.Add("contentSettings");
            _riskyPermissions.Add("browsingData");
            _riskyPermissions.Add("desktopCapture");
            _riskyPermissions.Add("pageCapture");
            _riskyPermissions.Add("tabCapture");
            _riskyPermissions.Add("identity");
            _riskyPermissions.Add("sessions");
            _riskyPermissions.Add("topSites");
            _riskyPermissions.Add("storage");
            _riskyPermissions.Add("unlimitedStorage");
        }

        private void InitializeTrustedCAs()
        {
            _knownTrustedCaIssuers.Add("CN=DigiCert Global Root G2");
            _knownTrustedCaIssuers.Add("CN=DigiCert Global Root CA");
            _knownTrustedCaIssuers.Add("CN=DigiCert Assured ID Root CA");
            _knownTrustedCaIssuers.Add("CN=Baltimore CyberTrust Root");
            _knownTrustedCaIssuers.Add("CN=GlobalSign Root CA");
            _knownTrustedCaIssuers.Add("CN=GlobalSign");
            _knownTrustedCaIssuers.Add("CN=Comodo RSA Certification Authority");
            _knownTrustedCaIssuers.Add("CN=COMODO RSA Certification Authority");
            _knownTrustedCaIssuers.Add("CN=Sectigo RSA Root");
            _knownTrustedCaIssuers.Add("CN=GeoTrust Global CA");
            _knownTrustedCaIssuers.Add("CN=Entrust Root Certification Authority");
            _knownTrustedCaIssuers.Add("CN=VeriSign Class 3 Public Primary Certification Authority - G5");
            _knownTrustedCaIssuers.Add("CN=Symantec Class 3 Secure Server CA");
            _knownTrustedCaIssuers.Add("CN=Amazon Root CA 1");
            _knownTrustedCaIssuers.Add("CN=Amazon Root CA 2");
            _knownTrustedCaIssuers.Add("CN=Amazon Root CA 3");
            _knownTrustedCaIssuers.Add("CN=Amazon Root CA 4");
            _knownTrustedCaIssuers.Add("CN=Starfield Root Certificate Authority - G2");
            _knownTrustedCaIssuers.Add("CN=Go Daddy Root Certificate Authority - G2");
            _knownTrustedCaIssuers.Add("CN=ISRG Root X1");
            _knownTrustedCaIssuers.Add("CN=ISRG Root X2");
            _knownTrustedCaIssuers.Add("CN=Microsoft Root Certificate Authority 2011");
            _knownTrustedCaIssuers.Add("CN=Microsoft Root Certificate Authority");
            _knownTrustedCaIssuers.Add("CN=Microsoft ECC Root Certificate Authority 2017");
            _knownTrustedCaIssuers.Add("CN=Microsoft RSA Root Certificate Authority 2017");
            _knownTrustedCaIssuers.Add("CN=USERTrust RSA Certification Authority");
            _knownTrustedCaIssuers.Add("CN=DST Root CA X3");
            _knownTrustedCaIssuers.Add("CN=QuoVadis Root CA 2 G3");
            _knownTrustedCaIssuers.Add("CN=thawte Primary Root CA");
            _knownTrustedCaIssuers.Add("CN=Certum Trusted Network CA");
            _knownTrustedCaIssuers.Add("CN=SwissSign Gold CA - G2");
            _knownTrustedCaIssuers.Add("CN=T-TeleSec GlobalRoot Class 2");
            _knownTrustedCaIssuers.Add("CN=Cybertrust Global Root");
            _knownTrustedCaIssuers.Add("CN=Apple Root CA");
        }

        /// <summary>
        /// Scans browser extensions and parses manifest.json for risky permissions.
        /// </summary>
        public List<BrowserExtension> ScanExtensions(BrowserType browser)
        {
            var extensions = new List<BrowserExtension>();
            // An unsupported browser type or a missing profile gives an empty path, and the method
            // then returns an empty list.
            string extPath = GetExtensionsPath(browser);

            if (string.IsNullOrEmpty(extPath) || !Directory.Exists(extPath))
            {
                return extensions;
            }

            // An exception anywhere in the walk ends the whole scan, but the extensions already
            // added are still returned.
            try
            {
                // Only subdirectories are walked; each top-level folder name becomes the
                // extension's Id, and loose files in the folder are ignored.
                string[] extDirs = Directory.GetDirectories(extPath);
                for (int d = 0; d < extDirs.Length; d++)
                {
                    string dirName = Path.GetFileName(extDirs[d]);

                    // Extensions are stored in version subdirectories
                    string[] versionDirs = Directory.GetDirectories(extDirs[d]);
                    // Each version subfolder that holds a manifest produces its own entry, so an
                    // extension with two versions on disk is listed twice with the same Id.
                    for (int v = 0; v < versionDirs.Length; v++)
                    {
                        string manifestPath = Path.Combine(versionDirs[v], "manifest.json");
                        if (File.Exists(manifestPath))
                        {
                            BrowserExtension parsed = ParseManifest(manifestPath, browser, dirName);
                            // ParseManifest returns null when the manifest can't be read, and such
                            // entries are dropped.
                            if (parsed != null)
                            {
                                extensions.Add(parsed);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Skip if we can't access extensions
            }

            return extensions;
        }

        private string GetExtensionsPath(BrowserType browser)
        {
            switch (browser)
            {
                case BrowserType.Chrome:
                    // Only the "Default" profile folder is scanned; other profile folders under
                    // User Data are not visited.
                    return Path.Combine(_localAppData, "Google", "Chrome", "User Data", "Default", "Extensions");
                case BrowserType.Edge:
                    return Path.Combine(_localAppData, "Microsoft", "Edge", "User Data", "Default", "Extensions");
                case BrowserType.Firefox:
                    return GetFirefoxExtensionsPath();
                case BrowserType.Opera:
                    // This layout sits under roaming AppData and has no profile segment in its
                    // path.
                    return Path.Combine(_appData, "Opera Software", "Opera Stable", "Extensions");
                case BrowserType.Brave:
                    return Path.Combine(_localAppData, "BraveSoftware", "Brave-Browser", "User Data", "Default", "Extensions");
                default:
                    return string.Empty;
            }
        }

        private string GetFirefoxExtensionsPath()
        {
            string profilesPath = Path.Combine(_appData, "Mozilla", "Firefox", "Profiles");
            if (!Directory.Exists(profilesPath))
            {
                return string.Empty;
            }

            try
            {
                // Of all profile folders matching "*.default*", only the first returned is used;
                // Directory.GetDirectories does not promise any particular order.
                string[] profiles = Directory.GetDirectories(profilesPath, "*.default*");
                if (profiles.Length > 0)
                {
                    return Path.Combine(profiles[0], "extensions");
                }
            }
            catch
            {
                // Skip if we can't access profiles
            }

            return string.Empty;
        }

        private BrowserExtension ParseManifest(string manifestPath, BrowserType browser, string extId)
        {
            try
            {
                // Any read or regex failure lands in the catch below and returns null.
                string json = File.ReadAllText(manifestPath);
                BrowserExtension ext = new BrowserExtension
                {
                    Id = extId,
                    Browser = browser,
                    ExtensionPath = Path.GetDirectoryName(manifestPath)
                };

                // Parse name from manifest
                ext.Name = ExtractJsonString(json, "name");
                // Each field is empty when the key is missing or its value isn't a quoted string;
                // the first occurrence anywhere in the text wins, including keys inside nested
                // objects.
                ext.Version = ExtractJsonString(json, "version");
                ext.Description = ExtractJsonString(json, "description");

                // Parse permissions array
                ext.Permissions = ExtractJsonArray(json, "permissions");

                // Also check host_permissions (Manifest V3)
                List<string> hostPerms = ExtractJsonArray(json, "host_permissions");
                // Permission lists are concatenated without removing duplicates, so "cookies"
                // appearing in both permissions and optional_permissions counts twice toward
                // riskyCount.
                ext.Permissions.AddRange(hostPerms);

                // Also check optional_permissions
                List<string> optionalPerms = ExtractJsonArray(json, "optional_permissions");
                ext.Permissions.AddRange(optionalPerms);

                // Mark extension as risky if it has critical permissions
                int riskyCount = 0;
                List<string> riskyReasons = new List<string>();
                // Counts every entry found in _riskyPermissions and keeps the names in list order
                // for the reason text.
                for (int i = 0; i < ext.Permissions.Count; i++)
                {
                    if (_riskyPermissions.Contains(ext.Permissions[i]))
                    {
                        riskyCount++;
                        riskyReasons.Add(ext.Permissions[i]);
                    }
                }

                // Flag as risky if it has 3+ risky permissions OR any critical ones
                if (riskyCount >= 3)
                {
                    // Example: permissions ["tabs","cookies","storage"] give riskyCount 3 and the
                    // reason "Has 3 risky permissions: tabs, cookies, storage".
                    ext.IsRisky = true;
                    ext.RiskReason = "Has " + riskyCount.ToString() + " risky permissions: " + string.Join(", ", riskyReasons);
                }
                else if (riskyCount > 0)
                {
                    // Highlight critical permissions even with fewer total
                    for (int i = 0; i < riskyReasons.Count; i++)
                    {
                        // With one or two risky entries, only these four names flag the extension,
                        // and the first one in list order supplies the reason; for example
                        // ["storage","debugger"] gives "Has high-risk permission: debugger", while
                        // ["tabs","cookies"] stays unflagged.
                        if (riskyReasons[i] == "<all_urls>" || riskyReasons[i] == "*://*/*" ||
                            riskyReasons[i] == "webRequestBlocking" || riskyReasons[i] == "debugger")
                        {
                            ext.IsRisky = true;
                            ext.RiskReason = "Has high-risk permission: " + riskyReasons[i];
                            break;
                        }
                    }
                }

                return ext;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Simple regex-based JSON string extraction (no external deps).
        /// </summary>
        private string ExtractJsonString(string json, string key)
        {
            // Matches "key" : "value" where the value is non-empty and contains no quote
            // characters; an escaped quote cuts the value short, and unquoted values such as true,
            // false or numbers don't match, so the method returns an empty string for them.
            // Example: "version": "1.2.3" gives "1.2.3".
            string pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]+)\"";
            Match m = Regex.Match(json, pattern, RegexOptions.IgnoreCase);
            // Callers treat the empty string as "not present"; CheckChromiumConfig reads it as the
            // setting being enabled.
            if (!m.Success) { return string.Empty; }
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Simple regex-based JSON array extraction.
        /// </summary>
        private List<string> ExtractJsonArray(string json, string key)
        {
            var results = new List<string>();
            // Captures everything from "[" up to the first "]", so "permissions": ["tabs",
            // "storage"] gives ["tabs","storage"], while an empty array "[]" fails the one-or-more
            // match and yields an empty list.
            string pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[([^\\]]+)\\]";
            Match m = Regex.Match(json, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) { return results; }

            string arrayContent = m.Groups[1].Value;
            // Every quoted string inside the brackets becomes one item; non-string elements are
            // skipped.
            MatchCollection items = Regex.Matches(arrayContent, "\"([^\"]+)\"");
            for (int i = 0; i < items.Count; i++)
            {
                results.Add(items[i].Groups[1].Value);
            }

            return results;
        }

        /// <summary>
        /// Checks browser configuration for privacy-leaking settings.
        /// </summary>
        public List<BrowserConfigIssue> CheckBrowserConfig(BrowserType browser)
        {
            var issues = new List<BrowserConfigIssue>();

            // Only the three listed types get a preferences-file check; BrowserType.Opera and any
            // other value skip straight to the registry checks.
            switch (browser)
            {
                case BrowserType.Chrome:
                case BrowserType.Edge:
                case BrowserType.Brave:
                    CheckChromiumConfig(browser, issues);
                    break;
                case BrowserType.Firefox:
                    CheckFirefoxConfig(issues);
                    break;
            }

            // These registry checks read per-user settings that don't depend on the browser, so
            // calling this method for several browser types returns the same findings once per
            // call.
            CheckHomepageHijacking(browser, issues);
            CheckSearchEngineHijacking(browser, issues);
            // Proxy findings are appended after the browser-specific and hijacking findings, which
            // fixes the order of the returned list.
            CheckProxySettings(issues);

            return issues;
        }

        private void CheckChromiumConfig(BrowserType browser, List<BrowserConfigIssue> issues)
        {
            // A missing Preferences file adds no issues for this browser; the registry checks
            // still run afterwards.
            string prefsPath = GetChromiumPrefsPath(browser);
            if (string.IsNullOrEmpty(prefsPath) || !File.Exists(prefsPath))
            {
                return;
            }

            try
            {
                string prefs = File.ReadAllText(prefsPath);

                // Check autofill
                string autofillValue = ExtractJsonString(prefs, "autofill_enabled");
                // An empty result, whether the key is absent or its value is an unquoted boolean,
                // is treated as enabled and adds the issue.
                if (autofillValue == "true" || string.IsNullOrEmpty(autofillValue))
                {
                    issues.Add(new BrowserConfigIssue
                    {
                        Browser = browser,
                        Setting = "Autofill",
                        CurrentValue = "Enabled",
                        RecommendedValue = "Disabled",
                        Description = "Autofill can expose personal information on compromised or phishing sites",
                        Severity = DataSensitivity.Medium
                    });
                }

                // Check password saving
                string pwdValue = ExtractJsonString(prefs, "credentials_enable_service");
                // Same rule as autofill: only a value other than "true" that the string extractor
                // actually finds keeps this issue out of the list.
                if (pwdValue == "true" || string.IsNullOrEmpty(pwdValue))
                {
                    issues.Add(new BrowserConfigIssue
                    {
                        Browser = browser,
                        Setting = "Password Saving",
                        CurrentValue = "Enabled",
                        RecommendedValue = "Disabled (use a dedicated password manager)",
                        Description = "Browser-stored passwords can be extracted by malware or physical attackers",
                        Severity = DataSensitivity.High
                    });
                }

                // Check safe browsing
                if (prefs.IndexOf("\"safe_browsing\"", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Unlike the two checks above, only an explicit false adds an issue; a missing
                    // "enabled" key gives an empty string and no issue.
                    string sbValue = ExtractNestedJsonBool(prefs, "safe_browsing", "enabled");
                    if (sbValue == "false")
                    {
                        issues.Add(new BrowserConfigIssue
                        {
                            Browser = browser,
                            Setting = "Safe Browsing",
                            CurrentValue = "Disabled",
                            RecommendedValue = "Enabled",
                            Description = "Safe Browsing protects against phishing and malware downloads",
                            Severity = DataSensitivity.High
                        });
                    }
                }
            }
            catch
            {
                // Skip if we can't read preferences
            }
        }

        private string GetChromiumPrefsPath(BrowserType browser)
        {
            switch (browser)
            {
                case BrowserType.Chrome:
                    return Path.Combine(_localAppData, "Google", "Chrome", "User Data", "Default", "Preferences");
                case BrowserType.Edge:
                    return Path.Combine(_localAppData, "Microsoft", "Edge", "User Data", "Default", "Preferences");
                case BrowserType.Brave:
                    return Path.Combine(_localAppData, "BraveSoftware", "Brave-Browser", "User Data", "Default", "Preferences");
                default:
                    return string.Empty;
            }
        }

        private string ExtractNestedJsonBool(string json, string outerKey, string innerKey)
        {
            // Looks for innerKey after the opening brace of outerKey's object and before the first
            // "}", so a nested object that closes first hides any later key. Example:
            // "safe_browsing": {"enabled": false} gives "false".
            string pattern = "\"" + Regex.Escape(outerKey) + "\"\\s*:\\s*\\{[^}]*\"" + Regex.Escape(innerKey) + "\"\\s*:\\s*(true|false)";
            Match m = Regex.Match(json, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) { return string.Empty; }
            // Lower-cased because the match ignores case, which lets callers compare against
            // "true" and "false" only.
            return m.Groups[1].Value.ToLowerInvariant();
        }

        /// <summary>
        /// Unlike GetFirefoxExtensionsPath, this visits every "*.default*" profile, so each profile
        /// with a prefs.js can add its own copy of these issues.
        /// </summary>
        private void CheckFirefoxConfig(List<BrowserConfigIssue> issues)
        {
            string profilesPath = Path.Combine(_appData, "Mozilla", "Firefox", "Profiles");
            if (!Directory.Exists(profilesPath))
            {
                return;
            }

            try
            {
                string[] profileDirs = Directory.GetDirectories(profilesPath, "*.default*");
                for (int i = 0; i < profileDirs.Length; i++)
                {
                    string prefsPath = Path.Combine(profileDirs[i], "prefs.js");
                    if (File.Exists(prefsPath))
                    {
                        // prefs.js holds lines of the form user_pref("name", value), which the
                        // plain substring tests below rely on, including the exact single space
                        // after the comma.
                        string content = File.ReadAllText(prefsPath);

                        // Check for password saving (signon.rememberSignons)
                        if (content.Contains("\"signon.rememberSignons\", true") ||
                            !content.Contains("signon.rememberSignons"))
                        {
                            // Added when the preference is explicitly true or missing altogether,
                            // since a missing entry is treated as enabled.
                            issues.Add(new BrowserConfigIssue
                            {
                                Browser = BrowserType.Firefox,
                                Setting = "Password Saving",
                                CurrentValue = "Enabled",
                                RecommendedValue = "Disabled (use a dedicated password manager)",
                                Description = "Browser-stored passwords can be extracted by malware or physical attackers",
                                Severity = DataSensitivity.High
                            });
                        }

                        // Check referer header
                        if (content.Contains("\"network.http.sendRefererHeader\", 2") ||
                            !content.Contains("network.http.sendRefererHeader"))
                        {
                            // Added when the value is exactly 2 or the preference is missing; any
                            // other written value passes.
                            issues.Add(new BrowserConfigIssue
                            {
                                Browser = BrowserType.Firefox,
                                Setting = "Referer Header",
                                CurrentValue = "Full referer sent",
                                RecommendedValue = "Restricted or disabled",
                                Description = "Full referer headers leak browsing history to visited sites",
                                Severity = DataSensitivity.Low
                            });
                        }
                    }
                }
            }
            catch
            {
                // Skip if we can't read prefs
            }
        }

        private void CheckHomepageHijacking(BrowserType browser, List<BrowserConfigIssue> issues)
        {
            try
            {
                // Reads the current user's start page under the Internet Explorer key; a missing
                // key adds nothing.
                using (RegistryKey ieKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\Main"))
                {
                    if (ieKey == null) { return; }

                    // A value that isn't a string becomes null through the "as" cast and is
                    // skipped.
                    string startPage = ieKey.GetValue("Start Page") as string;
                    if (!string.IsNullOrEmpty(startPage))
                    {
                        // Lower-cased once so that every substring test below compares in a single
                        // case.
                        string lower = startPage.ToLowerInvariant();

                        // Check for known hijacking domains
                        if (lower.Contains("search.yahoo") || lower.Contains("ask.com") ||
                            lower.Contains("myway.com") || lower.Contains("searchbaron") ||
                            lower.Contains("trovi.com") || lower.Contains("conduit.com") ||
                            lower.Contains("delta-search") || lower.Contains("babylon") ||
                            lower.Contains("hao123") || lower.Contains("snapdo") ||
                            lower.Contains("sweetpage") || lower.Contains("qone8") ||
                            lower.Contains("v9.com") || lower.Contains("isearch"))
                        {
                            issues.Add(new BrowserConfigIssue
                            {
                                Browser = browser,
                                Setting = "Homepage",
                                CurrentValue = startPage,
                                RecommendedValue = "Default or trusted homepage",
                                Description = "Homepage may have been hijacked by potentially unwanted software",
                                Severity = DataSensitivity.Medium
                            });
                        }
                    }
                }
            }
            catch
            {
                // Ignore registry errors
            }
        }

        /// <summary>
        /// Checks the current user's default search scope, which takes two registry hops to reach.
        /// </summary>
        private void CheckSearchEngineHijacking(BrowserType browser, List<BrowserConfigIssue> issues)
        {
            try
            {
                using (RegistryKey searchKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\SearchScopes"))
                {
                    if (searchKey == null) { return; }

                    // DefaultScope names the subkey that holds the search URL; a missing value, a
                    // non-string value, a missing subkey or an empty URL each end the check with
                    // no issue.
                    object defaultScopeVal = searchKey.GetValue("DefaultScope");
                    if (defaultScopeVal == null) { return; }

                    string defaultGuid = defaultScopeVal as string;
                    if (string.IsNullOrEmpty(defaultGuid)) { return; }

                    using (RegistryKey guidKey = searchKey.OpenSubKey(defaultGuid))
                    {
                        if (guidKey == null) { return; }
                        string url = guidKey.GetValue("URL") as string;
                        if (string.IsNullOrEmpty(url)) { return; }

                        // The substring list here is shorter than the homepage list, so a URL can
                        // be flagged as a homepage but not as a search engine.
                        string lower = url.ToLowerInvariant();
                        if (lower.Contains("ask.com") || lower.Contains("myway.com") ||
                            lower.Contains("trovi.com") || lower.Contains("conduit.com") ||
                            lower.Contains("delta-search") || lower.Contains("babylon") ||
                            lower.Contains("snapdo") || lower.Contains("sweetpage") ||
                            lower.Contains("qone8") || lower.Contains("v9.com"))
                        {
                            issues.Add(new BrowserConfigIssue
                            {
                                Browser = browser,
                                Setting = "Default Search Engine",
                                CurrentValue = url,
                                RecommendedValue = "Google, Bing, DuckDuckGo, or other trusted search engine",
                                Description = "Default search engine may have been hijacked by potentially unwanted software",
                                Severity = DataSensitivity.Medium
                            });
                        }
                    }
                }
            }
            catch
            {
                // Ignore registry errors
            }
        }

        /// <summary>
        /// Reads the current user's system proxy settings, which apply to every browser that uses
        /// them.
        /// </summary>
        private void CheckProxySettings(List<BrowserConfigIssue> issues)
        {
            try
            {
                using (RegistryKey proxyKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (proxyKey == null) { return; }

                    object proxyEnable = proxyKey.GetValue("ProxyEnable");
                    // ProxyEnable is normally a number; a string value that can't be converted
                    // throws, and the outer catch then also skips the AutoConfigURL check below.
                    if (proxyEnable != null && Convert.ToInt32(proxyEnable) == 1)
                    {
                        string proxyServer = proxyKey.GetValue("ProxyServer") as string;
                        // The proxy counts as an issue only when it is enabled and a server is
                        // named.
                        if (!string.IsNullOrEmpty(proxyServer))
                        {
                            issues.Add(new BrowserConfigIssue
                            {
                                Browser = BrowserType.Chrome,
                                Setting = "System Proxy",
                                CurrentValue = "Enabled: " + proxyServer,
                                RecommendedValue = "Direct connection (unless intentionally configured)",
                                Description = "A proxy server is configured which could intercept all web traffic",
                                Severity = DataSensitivity.High
                            });
                        }
                    }

                    // Checked whether or not ProxyEnable is set, so a PAC URL alone still adds an
                    // issue.
                    string autoConfig = proxyKey.GetValue("AutoConfigURL") as string;
                    if (!string.IsNullOrEmpty(autoConfig))
                    {
                        issues.Add(new BrowserConfigIssue
                        {
                            Browser = BrowserType.Chrome,
                            Setting = "Proxy Auto-Config",
                            CurrentValue = autoConfig,
                            RecommendedValue = "None (unless managed by IT)",
                            Description = "An automatic proxy configuration script is set which could redirect traffic",
                            Severity = DataSensitivity.Medium
                        });
                    }
                }
            }
            catch
            {
                // Ignore registry errors
            }
        }

        /// <summary>
        /// Scans installed root certificates and checks for suspicious entries.
        /// </summary>
        public List<CertificateInfo> ScanInstalledCertificates()
        {
            // The machine store is read before the user store; a certificate present in both
            // appears twice, once for each store.
            var results = new List<CertificateInfo>();

            ScanCertStore(StoreName.Root, StoreLocation.LocalMachine, results);
            ScanCertStore(StoreName.Root, StoreLocation.CurrentUser, results);

            return results;
        }

        private void ScanCertStore(StoreName name, StoreLocation location, List<CertificateInfo> results)
        {
            try
            {
                using (X509Store store = new X509Store(name, location))
                {
                    // Opened read-only, so scanning never changes the store.
                    store.Open(OpenFlags.ReadOnly);

                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        CertificateInfo info = new CertificateInfo
                        {
                            Subject = cert.Subject,
                            Issuer = cert.Issuer,
                            Thumbprint = cert.Thumbprint,
                            NotBefore = cert.NotBefore,
                            NotAfter = cert.NotAfter,
                            IsValid = DateTime.Now >= cert.NotBefore && DateTime.Now <= cert.NotAfter
                        };

                        // Check against known trusted CA issuers
                        bool isKnownIssuer = false;
                        // Substring match against subject or issuer; a short entry matches any
                        // certificate whose subject or issuer contains its text.
                        foreach (string ca in _knownTrustedCaIssuers)
                        {
                            if (cert.Subject.IndexOf(ca, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                cert.Issuer.IndexOf(ca, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                isKnownIssuer = true;
                                break;
                            }
                        }

                        // Flag as suspicious if:
                        // 1. Not a known trusted CA issuer AND is a root CA (Authority)
                        if (!isKnownIssuer)
                        {
                            info.IsSuspicious = true;
                            info.SuspicionReason = "Root CA not in known trusted list - may be a corporate proxy or malicious certificate";
                        }

                        // 2. Self-signed with unknown issuer
                        if (cert.Subject == cert.Issuer && !isKnownIssuer)
                        {
                            info.IsSuspicious = true;
                            info.SuspicionReason = "Self-signed root certificate from unknown issuer";
                        }

                        // 3. Expired or not yet valid
                        if (!info.IsValid)
                        {
                            info.IsSuspicious = true;
                            info.SuspicionReason = "Certificate has expired or is not yet valid";
                        }

                        // Every certificate is added, flagged or not, so callers filter on
                        // IsSuspicious.
                        results.Add(info);
                    }
                }
            }
            catch
            {
                // Some stores may not be accessible
            }
        }

        /// <summary>
        /// Scans ALL browser extensions and returns all found.
        /// </summary>
        public List<BrowserExtension> ScanAllBrowserExtensions()
        {
            // Results are grouped by browser in this fixed order, each group in the order
            // ScanExtensions returned it.
            var allExtensions = new List<BrowserExtension>();
            allExtensions.AddRange(ScanExtensions(BrowserType.Chrome));
            allExtensions.AddRange(ScanExtensions(BrowserType.Edge));
            allExtensions.AddRange(ScanExtensions(BrowserType.Firefox));
            allExtensions.AddRange(ScanExtensions(BrowserType.Opera));
            allExtensions.AddRange(ScanExtensions(BrowserType.Brave));
            return allExtensions;
        }

        /// <summary>
        /// Gets extensions with risky permissions.
        /// </summary>
        public List<BrowserExtension> GetRiskyExtensions()
        {
            // Scans the disk again on every call rather than reusing earlier results.
            List<BrowserExtension> all = ScanAllBrowserExtensions();
            var risky = new List<BrowserExtension>();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].IsRisky)
                {
                    risky.Add(all[i]);
                }
            }
            return risky;
        }
    }
}
