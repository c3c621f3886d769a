/*
 * Finds registry entries whose referenced files, folders or keys are missing, and deletes them on
 * request. ScanForIssues runs seven read-only scans in a fixed order. Each scan walks fixed
 * registry locations, swallows per-entry errors and returns RegistryIssue records whose KeyPath
 * starts with a hive prefix. The combined list then replaces the locked cache. FixIssues takes
 * such records back, and ParseKeyPath turns each KeyPath into a hive and subkey so that either the
 * named value or the whole key is deleted. BackupRegistry and RestoreRegistry export and import
 * .reg files through the registry tool via BoundedProcessRunner, and FixIssues does not call them
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Quarivio.Core.Reliability;
using Microsoft.Win32;

namespace Quarivio.Core.Optimization
{
    /// <summary>
    /// Service for cleaning invalid registry entries.
    /// </summary>
    public class RegistryCleaner
    {
        /// <summary>
        /// Holds the latest ScanForIssues result; the whole list is replaced under _lockObject on
        /// each scan rather than appended to.
        /// </summary>
        private readonly List<RegistryIssue> _cachedIssues;
        /// <summary>
        /// Every folder passed to BackupRegistry is added here once its exports have run, even if
        /// some of them failed.
        /// </summary>
        private readonly List<string> _backupPaths;
        private readonly object _lockObject = new object();

        // Critical registry paths that should never be modified
        private static readonly string[] CriticalPaths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup",
            @"SYSTEM\CurrentControlSet\Control",
            @"SYSTEM\CurrentControlSet\Enum",
            @"SOFTWARE\Microsoft\Cryptography",
            @"SECURITY",
            @"SAM"
        };

        public RegistryCleaner()
        {
            _cachedIssues = new List<RegistryIssue>();
            _backupPaths = new List<string>();
        }

        /// <summary>
        /// Scans for invalid registry entries.
        /// </summary>
        /// <param name="progress">Optional progress reporter (0-100).</param>
        /// <returns>List of registry issues found.</returns>
        public List<RegistryIssue> ScanForIssues(IProgress<int> progress = null)
        {
            // Issues accumulate in check order, from Run entries first to fonts last, and nothing
            // is deduplicated across checks.
            var issues = new List<RegistryIssue>();
            // Must equal the number of scan steps below; each report is currentCheck/7*100
            // truncated to int, giving 14, 28, 42, 57, 71, 85 and then 100.
            var totalChecks = 7;
            var currentCheck = 0;

            // 1. Scan for orphaned startup entries
            issues.AddRange(ScanOrphanedRunEntries());
            currentCheck++;
            progress?.Report((int)((double)currentCheck / totalChecks * 100));

            // 2. Scan for broken MRU path entries
            issues.AddRange(ScanBrokenShortcuts());
            currentCheck++;
            progress?.Report((int)((double)currentCheck / totalChecks * 100));

            // 3. Scan for invalid file associations
            issues.AddRange(ScanInvalidFileAssociations());
            currentCheck++;
            progress?.Report((int)((double)currentCheck / totalChecks * 100));

            // 4. Scan for obsolete software uninstallers
            issues.AddRange(ScanObsoleteUninstallEntries());
            currentCheck++;
            progress?.Report((int)((double)currentCheck / totalChecks * 100));

            // 5. Scan for empty registry keys
            issues.AddRange(ScanEmptyRegistryKeys());
            currentCheck++;
            progress?.Report((int)((double)currentCheck / totalChecks * 100));

            // 6. Scan for broken COM/ActiveX references
            issues.AddRange(ScanBrokenComReferences());
            currentCheck++;
            progress?.Report((int)((double)currentCheck / totalChecks * 100));

            // 7. Scan for invalid font registrations
            issues.AddRange(ScanInvalidFontEntries());
            currentCheck++;
            progress?.Report((int)((double)currentCheck / totalChecks * 100));

            // The cache is swapped only after all seven scans finish, so code reading
            // _cachedIssues under the same lock sees either the whole old result or the whole new
            // one.
            lock (_lockObject)
            {
                _cachedIssues.Clear();
                _cachedIssues.AddRange(issues);
            }

            // The returned list and the cache are separate lists holding the same issue objects,
            // since FixIssues assigns IsFixed on them and so they must be class instances; a flag
            // set through one list shows in the other.
            return issues;
        }

        /// <summary>
        /// Scans for orphaned startup entries that point to non-existent files.
        /// </summary>
        private List<RegistryIssue> ScanOrphanedRunEntries()
        {
            var issues = new List<RegistryIssue>();
            // Five Run/RunOnce locations; the last reaches the 32-bit machine Run key by its
            // WOW6432Node name rather than through a RegistryView.
            var runKeys = new[]
            {
                Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
                Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
                Tuple.Create(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
                Tuple.Create(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
                Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run")
            };

            foreach (var runKey in runKeys)
            {
                try
                {
                    // A missing key comes back as null and is skipped; an exception opening a hive
                    // or key drops only that one location.
                    using (var baseKey = RegistryKey.OpenBaseKey(runKey.Item1, RegistryView.Default))
                    using (var key = baseKey.OpenSubKey(runKey.Item2))
                    {
                        if (key == null) continue;

                        foreach (var valueName in key.GetValueNames())
                        {
                            try
                            {
                                // Non-string values are turned into text with ToString; empty text
                                // leaves nothing to test.
                                var value = key.GetValue(valueName)?.ToString();
                                if (string.IsNullOrEmpty(value)) continue;

                                // Extract executable path from command
                                var path = ExtractPathFromCommand(value);
                                // Expansion happens after extraction, so
                                // "\"%ProgramFiles%\App\app.exe\" /min" yields
                                // %ProgramFiles%\App\app.exe first and the real folder only here.
                                path = Environment.ExpandEnvironmentVariables(path);

                                // A name without extension also counts as present when name +
                                // ".exe" exists; relative names are resolved against the process's
                                // current directory.
                                if (!File.Exists(path) && !File.Exists(path + ".exe"))
                                {
                                    // KeyPath uses the hive enum name, e.g.
                                    // "CurrentUser\SOFTWARE\...\Run", which ParseKeyPath accepts;
                                    // fixing deletes only this value.
                                    issues.Add(new RegistryIssue
                                    {
                                        KeyPath = $"{runKey.Item1}\\{runKey.Item2}",
                                        ValueName = valueName,
                                        Description = $"Run entry '{valueName}' points to non-existent file: {path}",
                                        Type = RegistryIssueType.OrphanedEntry,
                                        CurrentValue = value,
                                        DetectedAt = DateTime.UtcNow
                                    });
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            return issues;
        }

        /// <summary>
        /// Scans for broken path references in MRU registry entries.
        /// </summary>
        private List<RegistryIssue> ScanBrokenShortcuts()
        {
            var issues = new List<RegistryIssue>();
            // Only HKCU is read, and each location is walked one level down to its subkeys; values
            // sitting directly on the location key are not examined.
            var typedPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\OpenSavePidlMRU",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\RunMRU"
            };

            foreach (var path in typedPaths)
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(path))
                    {
                        if (key == null) continue;

                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    if (subKey == null) continue;

                                    foreach (var valueName in subKey.GetValueNames())
                                    {
                                        // These two values hold ordering data rather than paths,
                                        // so they are never tested.
                                        if (valueName == "MRUListEx" || valueName == "MRUList")
                                            continue;

                                        try
                                        {
                                            // The as-cast yields null for binary and numeric
                                            // values, so only string-typed entries are checked.
                                            var value = subKey.GetValue(valueName) as string;
                                            if (value == null) continue;

                                            // Check if it's a file path that doesn't exist
                                            var cleanPath = value.TrimEnd('\0', '\\', '1');
                                            // Trailing NUL, backslash and '1' characters are
                                            // stripped first; only text containing ":\" counts as
                                            // a path, and it is reported only when neither a file
                                            // nor a folder of that name exists.
                                            if (cleanPath.Contains(":\\") && !File.Exists(cleanPath) && !Directory.Exists(cleanPath))
                                            {
                                                // KeyPath carries the HKCU prefix and the subkey, so
                                                // the fix removes this one value from that subkey.
                                                issues.Add(new RegistryIssue
                                                {
                                                    KeyPath = $"HKCU\\{path}\\{subKeyName}",
                                                    ValueName = valueName,
                                                    Description = $"MRU entry points to non-existent path: {cleanPath}",
                                                    Type = RegistryIssueType.BrokenShortcut,
                                                    CurrentValue = value,
                                                    DetectedAt = DateTime.UtcNow
                                                });
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            return issues;
        }

        /// <summary>
        /// Scans for invalid file associations.
        /// </summary>
        private List<RegistryIssue> ScanInvalidFileAssociations()
        {
            var issues = new List<RegistryIssue>();

            try
            {
                // Only top-level subkeys whose names begin with "." are treated as extension keys.
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
                {
                    foreach (var subKeyName in root.GetSubKeyNames())
                    {
                        if (!subKeyName.StartsWith(".")) continue;

                        try
                        {
                            using (var assocKey = root.OpenSubKey(subKeyName))
                            {
                                if (assocKey == null) continue;

                                // The extension's default value names a ProgID, looked up as
                                // another top-level key of the same root.
                                var openCmd = assocKey.GetValue("")?.ToString();
                                if (string.IsNullOrEmpty(openCmd)) continue;

                                // Check if the ProgID exists
                                using (var cmdKey = root.OpenSubKey(openCmd))
                                {
                                    // A missing ProgID is reported against the extension's default
                                    // value, and the continue below skips the command check for
                                    // that extension.
                                    if (cmdKey == null)
                                    {
                                        issues.Add(new RegistryIssue
                                        {
                                            KeyPath = $"HKCR\\{subKeyName}",
                                            ValueName = "(Default)",
                                            Description = $"Extension '{subKeyName}' references non-existent ProgID: {openCmd}",
                                            Type = RegistryIssueType.InvalidFileAssoc,
                                            CurrentValue = openCmd,
                                            DetectedAt = DateTime.UtcNow
                                        });
                                        continue;
                                    }

                                    // Check the command path
                                    using (var shellKey = cmdKey.OpenSubKey(@"shell\open\command"))
                                    {
                                        // A ProgID without a shell\open\command key, or with an
                                        // empty command, is not reported.
                                        if (shellKey != null)
                                        {
                                            var command = shellKey.GetValue("")?.ToString();
                                            if (!string.IsNullOrEmpty(command))
                                            {
                                                var path = ExtractPathFromCommand(command);
                                                path = Environment.ExpandEnvironmentVariables(path);

                                                // Only paths with a drive (":\") are tested, so
                                                // commands naming a bare program are never flagged;
                                                // fixing deletes the command's default value, not
                                                // the extension mapping.
                                                if (path.Contains(":\\") && !File.Exists(path))
                                                {
                                                    issues.Add(new RegistryIssue
                                                    {
                                                        KeyPath = $"HKCR\\{openCmd}\\shell\\open\\command",
                                                        ValueName = "(Default)",
                                                        Description = $"File association for '{subKeyName}' points to missing application: {path}",
                                                        Type = RegistryIssueType.InvalidFileAssoc,
                                                        CurrentValue = command,
                                                        DetectedAt = DateTime.UtcNow
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return issues;
        }

        /// <summary>
        /// Scans for obsolete software uninstall entries.
        /// </summary>
        private List<RegistryIssue> ScanObsoleteUninstallEntries()
        {
            var issues = new List<RegistryIssue>();
            // Three Uninstall roots: the machine key, its 32-bit WOW6432Node copy and the per-user
            // key.
            var uninstallKeys = new[]
            {
                Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                Tuple.Create(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
            };

            foreach (var uninstallKey in uninstallKeys)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(uninstallKey.Item1, RegistryView.Default))
                    using (var key = baseKey.OpenSubKey(uninstallKey.Item2))
                    {
                        if (key == null) continue;

                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    if (subKey == null) continue;

                                    var displayName = subKey.GetValue("DisplayName")?.ToString();
                                    var installLocation = subKey.GetValue("InstallLocation")?.ToString();
                                    var uninstallString = subKey.GetValue("UninstallString")?.ToString();

                                    // Entries without a DisplayName are skipped entirely and so
                                    // are never reported.
                                    if (string.IsNullOrEmpty(displayName)) continue;

                                    // Check if install location exists
                                    bool isOrphaned = false;
                                    string reason = "";

                                    // InstallLocation is tested first; when it is empty, has no
                                    // drive or exists, the uninstall command is tested instead.
                                    // For example, a missing "D:\Old" location flags the entry
                                    // whatever the uninstall string says.
                                    if (!string.IsNullOrEmpty(installLocation) && installLocation.Contains(":\\") && !Directory.Exists(installLocation))
                                    {
                                        isOrphaned = true;
                                        reason = $"Install location does not exist: {installLocation}";
                                    }
                                    else if (!string.IsNullOrEmpty(uninstallString))
                                    {
                                        var path = ExtractPathFromCommand(uninstallString);
                                        path = Environment.ExpandEnvironmentVariables(path);
                                        // A command whose extracted path contains "msiexec" in any
                                        // letter case is never flagged, nor is a path without a
                                        // drive.
                                        if (path.Contains(":\\") && !path.ToLower().Contains("msiexec") && !File.Exists(path))
                                        {
                                            isOrphaned = true;
                                            reason = $"Uninstall executable not found: {path}";
                                        }
                                    }

                                    if (isOrphaned)
                                    {
                                        // ValueName here carries the display name, not a registry
                                        // value; the fix deletes the whole subkey named by
                                        // KeyPath. CurrentValue prefers the uninstall string, then
                                        // the install location, then "".
                                        issues.Add(new RegistryIssue
                                        {
                                            KeyPath = $"{uninstallKey.Item1}\\{uninstallKey.Item2}\\{subKeyName}",
                                            ValueName = displayName,
                                            Description = $"Obsolete uninstall entry for '{displayName}': {reason}",
                                            Type = RegistryIssueType.ObsoleteUninstall,
                                            CurrentValue = uninstallString ?? installLocation ?? "",
                                            DetectedAt = DateTime.UtcNow
                                        });
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            return issues;
        }

        /// <summary>
        /// Scans for empty registry keys that can be safely removed.
        /// </summary>
        private List<RegistryIssue> ScanEmptyRegistryKeys()
        {
            var issues = new List<RegistryIssue>();
            // Only direct children of these three keys are examined; empty keys deeper down are
            // not found.
            var checkPaths = new[]
            {
                Tuple.Create(RegistryHive.CurrentUser, @"SOFTWARE\Classes"),
                Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\Classes"),
                Tuple.Create(RegistryHive.CurrentUser, @"SOFTWARE")
            };

            foreach (var pathInfo in checkPaths)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(pathInfo.Item1, RegistryView.Default))
                    using (var key = baseKey.OpenSubKey(pathInfo.Item2))
                    {
                        if (key == null) continue;

                        // The critical-path test below receives the path without its hive, e.g.
                        // "SOFTWARE\Classes\Foo".
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            // Skip critical/known good paths
                            if (IsCriticalPath($"{pathInfo.Item2}\\{subKeyName}")) continue;

                            try
                            {
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    if (subKey == null) continue;

                                    // A key is reported only when it has no values and no subkeys
                                    // at all.
                                    if (subKey.ValueCount == 0 && subKey.SubKeyCount == 0)
                                    {
                                        // No CurrentValue is set for these; the fix deletes the
                                        // key with FixByDeletingKey.
                                        issues.Add(new RegistryIssue
                                        {
                                            KeyPath = $"{pathInfo.Item1}\\{pathInfo.Item2}\\{subKeyName}",
                                            ValueName = "",
                                            Description = $"Empty registry key: {subKeyName}",
                                            Type = RegistryIssueType.EmptyKey,
                                            DetectedAt = DateTime.UtcNow
                                        });
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            return issues;
        }

        /// <summary>
        /// Scans for broken COM/ActiveX references.
        /// </summary>
        private List<RegistryIssue> ScanBrokenComReferences()
        {
            var issues = new List<RegistryIssue>();

            try
            {
                using (var clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID"))
                {
                    if (clsidKey == null) return issues;

                    int checkedCount = 0;
                    foreach (var subKeyName in clsidKey.GetSubKeyNames())
                    {
                        // Post-increment means the test sees 0, 1, 2 and so on, so keys 0 through
                        // 5000 are examined, 5001 in all, before the loop stops; later CLSIDs are
                        // not checked in this scan.
                        if (checkedCount++ > 5000) break; // Limit to avoid long scans

                        try
                        {
                            // Only in-process servers are checked; a CLSID without an
                            // InProcServer32 subkey is skipped.
                            using (var clsidSubKey = clsidKey.OpenSubKey($"{subKeyName}\\InProcServer32"))
                            {
                                if (clsidSubKey == null) continue;

                                var dllPath = clsidSubKey.GetValue("")?.ToString();
                                if (string.IsNullOrEmpty(dllPath)) continue;

                                // Surrounding quotes are removed before expansion, and a DLL path
                                // without a drive is never flagged.
                                dllPath = Environment.ExpandEnvironmentVariables(dllPath.Trim('"'));

                                if (dllPath.Contains(":\\") && !File.Exists(dllPath))
                                {
                                    // Get the name if available
                                    using (var nameKey = clsidKey.OpenSubKey(subKeyName))
                                    {
                                        // The CLSID key's default value gives a readable name,
                                        // with the GUID subkey name as fallback when it is absent.
                                        var comName = nameKey?.GetValue("")?.ToString() ?? subKeyName;

                                        // Typed InvalidPath, so the fix deletes only
                                        // InProcServer32's default value and leaves the CLSID key
                                        // itself in place.
                                        issues.Add(new RegistryIssue
                                        {
                                            KeyPath = $"HKCR\\CLSID\\{subKeyName}\\InProcServer32",
                                            ValueName = "(Default)",
                                            Description = $"COM object '{comName}' references missing DLL: {dllPath}",
                                            Type = RegistryIssueType.InvalidPath,
                                            CurrentValue = dllPath,
                                            DetectedAt = DateTime.UtcNow
                                        });
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return issues;
        }

        /// <summary>
        /// Scans for invalid font registrations.
        /// </summary>
        private List<RegistryIssue> ScanInvalidFontEntries()
        {
            var issues = new List<RegistryIssue>();

            try
            {
                using (var fontKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
                {
                    if (fontKey == null) return issues;

                    // The Windows folder comes from GetFolderPath and is joined with "Fonts", e.g.
                    // C:\Windows\Fonts.
                    var fontsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");

                    foreach (var valueName in fontKey.GetValueNames())
                    {
                        try
                        {
                            var fontFile = fontKey.GetValue(valueName)?.ToString();
                            if (string.IsNullOrEmpty(fontFile)) continue;

                            // Font file might be relative to Fonts directory
                            string fullPath;
                            // Rooted values are tested as they stand, while a plain name such as
                            // "arial.ttf" becomes <Windows>\Fonts\arial.ttf; environment variables
                            // are not expanded here.
                            if (Path.IsPathRooted(fontFile))
                            {
                                fullPath = fontFile;
                            }
                            else
                            {
                                fullPath = Path.Combine(fontsDir, fontFile);
                            }

                            if (!File.Exists(fullPath))
                            {
                                // The fix deletes this named value from the HKLM Fonts key.
                                issues.Add(new RegistryIssue
                                {
                                    KeyPath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts",
                                    ValueName = valueName,
                                    Description = $"Font '{valueName}' references missing file: {fontFile}",
                                    Type = RegistryIssueType.InvalidPath,
                                    CurrentValue = fontFile,
                                    DetectedAt = DateTime.UtcNow
                                });
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return issues;
        }

        /// <summary>
        /// Fixes registry issues by removing or cleaning the invalid entries.
        /// </summary>
        /// <param name="issues">Issues to fix.</param>
        /// <returns>Result of the fix operation.</returns>
        public OptimizationResult FixIssues(List<RegistryIssue> issues)
        {
            var result = new OptimizationResult();
            var sw = Stopwatch.StartNew();

            // ItemsFound counts every item passed in, including already-fixed ones skipped below,
            // so ItemsCleaned plus ErrorCount can be less than ItemsFound.
            result.ItemsFound = issues.Count;

            foreach (var issue in issues)
            {
                // Already-fixed issues are skipped without being counted, so passing the same list
                // twice repeats no deletion.
                if (issue.IsFixed) continue;

                try
                {
                    bool success = false;

                    // Entries inside a key lose just the value; uninstall entries and empty keys
                    // lose the whole key. A type absent from this switch leaves success false and
                    // is counted as a failure.
                    switch (issue.Type)
                    {
                        case RegistryIssueType.OrphanedEntry:
                            success = FixByDeletingValue(issue);
                            break;

                        case RegistryIssueType.BrokenShortcut:
                            success = FixByDeletingValue(issue);
                            break;

                        case RegistryIssueType.ObsoleteUninstall:
                            success = FixByDeletingKey(issue);
                            break;

                        case RegistryIssueType.EmptyKey:
                            success = FixByDeletingKey(issue);
                            break;

                        case RegistryIssueType.InvalidFileAssoc:
                            success = FixByDeletingValue(issue);
                            break;

                        case RegistryIssueType.InvalidPath:
                            success = FixByDeletingValue(issue);
                            break;
                    }

                    // IsFixed is set on the caller's object, which is the same instance held in
                    // _cachedIssues when the list came from ScanForIssues.
                    if (success)
                    {
                        issue.IsFixed = true;
                        result.ItemsCleaned++;
                        result.Details.Add($"Fixed: {issue.Description}");
                    }
                    else
                    {
                        result.ErrorCount++;
                        result.Errors.Add($"Failed to fix: {issue.Description}");
                    }
                }
                catch (Exception ex)
                {
                    // Both helpers return false instead of throwing, so most failures arrive
                    // through the else branch with the Description; this branch records the
                    // KeyPath and the exception message.
                    result.ErrorCount++;
                    result.Errors.Add($"Error fixing {issue.KeyPath}: {ex.Message}");
                }
            }

            sw.Stop();
            // Duration covers only the fixing loop.
            result.Duration = sw.Elapsed;

            return result;
        }

        /// <summary>
        /// Deletes an invalid registry value.
        /// </summary>
        private bool FixByDeletingValue(RegistryIssue issue)
        {
            try
            {
                // An unrecognised hive prefix gives null and a false result, leaving the registry
                // untouched.
                var parsed = ParseKeyPath(issue.KeyPath);
                if (parsed == null) return false;

                // The subkey is opened writable (second argument true); lack of write access
                // throws, which the catch turns into false.
                using (var baseKey = RegistryKey.OpenBaseKey(parsed.Item1, RegistryView.Default))
                using (var key = baseKey.OpenSubKey(parsed.Item2, true))
                {
                    if (key == null) return false;
                    // Scans record the unnamed default value as "(Default)", while the registry
                    // API names it with the empty string.
                    var valueName = issue.ValueName == "(Default)" ? "" : issue.ValueName;
                    // The false argument stops DeleteValue from throwing when the value is already
                    // gone, so a value removed meanwhile still counts as fixed.
                    key.DeleteValue(valueName, false);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes an entire registry key.
        /// </summary>
        private bool FixByDeletingKey(RegistryIssue issue)
        {
            try
            {
                var parsed = ParseKeyPath(issue.KeyPath);
                if (parsed == null) return false;

                using (var baseKey = RegistryKey.OpenBaseKey(parsed.Item1, RegistryView.Default))
                {
                    // The subkey path is split at its last separator, e.g. "SOFTWARE\Classes\Foo"
                    // gives parent "SOFTWARE\Classes" and name "Foo".
                    var parentPath = Path.GetDirectoryName(parsed.Item2).Replace('/', '\\');
                    var keyName = Path.GetFileName(parsed.Item2);

                    using (var parentKey = baseKey.OpenSubKey(parentPath, true))
                    {
                        if (parentKey == null) return false;
                        // DeleteSubKeyTree removes the key with all its descendants; false means a
                        // key that is already gone raises no error and still reports success.
                        parentKey.DeleteSubKeyTree(keyName, false);
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Backs up the registry to a file.
        /// </summary>
        /// <param name="backupPath">Path to save the backup.</param>
        /// <returns>True if successful.</returns>
        public bool BackupRegistry(string backupPath)
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, so repeated backups can
                // share one folder and are told apart by timestamp.
                Directory.CreateDirectory(backupPath);

                // Local time to the second; two backups into the same folder within one second
                // produce the same file names and the later export overwrites.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // Keys are written in the short-hive form the registry tool expects, one export
                // file per key.
                var keysToBackup = new[]
                {
                    @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                    @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
                    @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                    @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
                    @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"
                };

                bool success = true;
                int i = 0;
                foreach (var key in keysToBackup)
                {
                    // Files are numbered in array order: backup_<timestamp>_0.reg through
                    // backup_<timestamp>_4.reg.
                    var keyFile = Path.Combine(backupPath, $"backup_{timestamp}_{i++}.reg");
                    // One failed export does not stop the remaining ones; it only makes the
                    // overall result false.
                    if (!RunRegExport(key, keyFile))
                    {
                        success = false;
                    }
                }

                // Reached even when some export failed, but not when an exception was thrown
                // earlier.
                _backupPaths.Add(backupPath);
                return success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Restores the registry from a backup.
        /// </summary>
        /// <param name="backupPath">Path to the backup.</param>
        /// <returns>True if successful.</returns>
        public bool RestoreRegistry(string backupPath)
        {
            try
            {
                // A missing folder returns false before anything is imported.
                if (!Directory.Exists(backupPath)) return false;

                // Takes every .reg file at the folder's top level, including older backups and any
                // other .reg file placed there; import order follows what GetFiles returns.
                var backupFiles = Directory.GetFiles(backupPath, "*.reg");
                bool success = true;

                foreach (var file in backupFiles)
                {
                    // Import continues past failures, and any single failure makes the result
                    // false.
                    if (!RunRegImport(file))
                    {
                        success = false;
                    }
                }

                return success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the registry tool to export a key.
        /// </summary>
        private bool RunRegExport(string keyPath, string filePath)
        {
            try
            {
                // Blank arguments or a relative output path are refused before any process starts.
                if (string.IsNullOrWhiteSpace(keyPath) || string.IsNullOrWhiteSpace(filePath))
                {
                    return false;
                }
                else if (!Path.IsPathRooted(filePath))
                {
                    return false;
                }

                // Each argument goes as its own array element; "/y" lets the export overwrite an
                // existing file, and the run is given a 30-second limit.
                string fullOutputPath = Path.GetFullPath(filePath);
                BoundedProcessResult result = BoundedProcessRunner.Run(
                    TrustedWindowsTool.Registry,
                    new[] { "export", keyPath, fullOutputPath, "/y" },
                    TimeSpan.FromSeconds(30));

                // Only the runner's Succeeded flag decides the result.
                return result.Succeeded;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the registry tool to import a .reg file.
        /// </summary>
        private bool RunRegImport(string filePath)
        {
            try
            {
                // The file must be named by an absolute path and must exist.
                if (string.IsNullOrWhiteSpace(filePath) ||
                    !Path.IsPathRooted(filePath) ||
                    !File.Exists(filePath))
                {
                    return false;
                }

                string fullInputPath = Path.GetFullPath(filePath);
                // A path whose attributes include any of these flags, such as a folder, device,
                // reparse point or offline file, is refused.
                const FileAttributes unsafeAttributes = FileAttributes.Directory |
                                                        FileAttributes.Device |
                                                        FileAttributes.ReparsePoint |
                                                        FileAttributes.Offline;
                if ((File.GetAttributes(fullInputPath) & unsafeAttributes) != 0)
                {
                    return false;
                }

                // The import runs through the same runner and tool as the export, with the same
                // 30-second limit.
                BoundedProcessResult result = BoundedProcessRunner.Run(
                    TrustedWindowsTool.Registry,
                    new[] { "import", fullInputPath },
                    TimeSpan.FromSeconds(30));

                return result.Succeeded;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a path is a critical system path.
        /// </summary>
        private bool IsCriticalPath(string path)
        {
            // Matches a case-insensitive substring anywhere in the path, not only a prefix, so
            // "SOFTWARE\Classes\Sample" contains "SAM" and counts as critical.
            foreach (var criticalPath in CriticalPaths)
            {
                if (path.IndexOf(criticalPath, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Extracts executable path from a command string.
        /// </summary>
        private string ExtractPathFromCommand(string command)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(command)) return command;

            // Trimming first lets a command with leading spaces still reach the quoted-path test.
            command = command.Trim();

            // Handle quoted paths
            if (command.StartsWith("\""))
            {
                var endQuote = command.IndexOf('"', 1);
                // The closing quote must be at index 2 or later, so "\"C:\a b\x.exe\" /s" gives
                // C:\a b\x.exe, while an empty "" pair or a missing closing quote falls through to
                // space handling with the quote kept.
                if (endQuote > 1)
                {
                    return command.Substring(1, endQuote - 1);
                }
            }

            // Handle space-separated paths
            var spaceIndex = command.IndexOf(' ');
            // An unquoted command is cut at the first space whose prefix names an existing file,
            // so a path containing spaces is kept whole. Failing that, the whole text is returned
            // if it names a file, else the text up to the first space, so "x.exe /s" gives
            // "x.exe". Text without a space is returned whole.
            for (var end = spaceIndex; end > 0; end = command.IndexOf(' ', end + 1))
            {
                // Each candidate is expanded only for the existence test and returned unexpanded;
                // for "C:\Program Files\App\app.exe -q", "C:\Program" fails and "C:\Program
                // Files\App\app.exe" is returned if it exists.
                var candidate = Environment.ExpandEnvironmentVariables(command.Substring(0, end));
                if (File.Exists(candidate) || File.Exists(candidate + ".exe"))
                {
                    return command.Substring(0, end);
                }
            }
            // Reached only when no space-bounded prefix named a file; the whole command is then
            // tried as a path.
            if (spaceIndex > 0 && File.Exists(Environment.ExpandEnvironmentVariables(command)))
            {
                return command;
            }
            if (spaceIndex > 0)
            {
                return command.Substring(0, spaceIndex);
            }

            return command;
        }

        /// <summary>
        /// Parses a key path into hive and path components.
        /// </summary>
        private Tuple<RegistryHive, string> ParseKeyPath(string keyPath)
        {
            if (string.IsNullOrEmpty(keyPath)) return null;

            // Accepts both the short form and the RegistryHive enum name that the scans write via
            // interpolation, matched case-sensitively; "LocalMachine\SOFTWARE\X" gives
            // (LocalMachine, "SOFTWARE\X").
            if (keyPath.StartsWith("HKLM\\") || keyPath.StartsWith("LocalMachine\\"))
            {
                var pathWithoutPrefix = keyPath.Substring(keyPath.IndexOf('\\') + 1);
                return Tuple.Create(RegistryHive.LocalMachine, pathWithoutPrefix);
            }

            if (keyPath.StartsWith("HKCU\\") || keyPath.StartsWith("CurrentUser\\"))
            {
                var pathWithoutPrefix = keyPath.Substring(keyPath.IndexOf('\\') + 1);
                return Tuple.Create(RegistryHive.CurrentUser, pathWithoutPrefix);
            }

            if (keyPath.StartsWith("HKCR\\") || keyPath.StartsWith("ClassesRoot\\"))
            {
                var pathWithoutPrefix = keyPath.Substring(keyPath.IndexOf('\\') + 1);
                return Tuple.Create(RegistryHive.ClassesRoot, pathWithoutPrefix);
            }

            // Any other prefix, such as a users hive, yields null, and both fix helpers then
            // return false.
            return null;
        }
    }
}
