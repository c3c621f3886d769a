/*
 * Collects programs that run at Windows startup and turns each into a StartupEntry. The sources
 * are Run and RunOnce registry keys, startup folders, logon and boot scheduled tasks, auto-start
 * services, approved shell extensions, AppInit_DLLs, and the Shell, Userinit and Taskman values
 * under Winlogon. GetAllStartupItems gathers every source, then EnrichEntry reads each file's
 * size, write time and publisher, flags system components and suspicious items, and scores boot
 * impact. The result is cached for five minutes and shared by the sorted and filtered views.
 * DisableEntry and EnableEntry route by entry type: registry values move to a sibling Run-Disabled
 * key, folder files move to a Disabled subfolder, and tasks and services are changed through
 * external tools. The collectors and change methods catch their own exceptions, so failures show
 * up as missing entries or a false return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Quarivio.Core.Reliability;
using Microsoft.Win32;

namespace Quarivio.Core.Optimization
{
    /// <summary>
    /// Each instance holds its own scan cache, so two instances scan the system independently of
    /// each other.
    /// </summary>
    public class StartupManager
    {
        /// <summary>
        /// Lowercase fragments with backslashes on both sides, so they match only whole directory
        /// names inside a lowercased path; CheckSuspicious tests them in this order and reports the
        /// first hit.
        /// </summary>
        private static readonly string[] SuspiciousPaths = new[]
        {
            @"\temp\", @"\tmp\", @"\appdata\local\temp\", @"\appdata\roaming\temp\",
            @"\downloads\", @"\desktop\", @"\public\", @"\users\public\"
        };
        /// <summary>
        /// Compared against the lowercased extension of the entry path, leading dot included; any
        /// of these script or batch types marks an entry suspicious.
        /// </summary>
        private static readonly string[] SuspiciousExtensions = new[] { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".ps1", ".bat", ".cmd", ".scr", ".pif", ".hta" };
        /// <summary>
        /// Matched as case-insensitive substrings of the file's company name, so a longer legal
        /// name that contains one of these still counts as a system publisher.
        /// </summary>
        private static readonly string[] SystemPublishers = new[]
        {
            "Microsoft Corporation", "Microsoft Windows", "NVIDIA Corporation", "Intel Corporation",
            "AMD", "Realtek Semiconductor", "Advanced Micro Devices"
        };

        /// <summary>
        /// Last scan result; it is refilled as a whole on each rescan and only handed out as new
        /// lists.
        /// </summary>
        private readonly List<StartupEntry> _cachedEntries;
        /// <summary>
        /// UTC time of the last scan; MinValue until the first scan, so the first call always reads
        /// every source.
        /// </summary>
        private DateTime _lastScanTime;
        private readonly TimeSpan _cacheDuration = TimeSpan.FromMinutes(5);

        public StartupManager()
        {
            _cachedEntries = new List<StartupEntry>();
            _lastScanTime = DateTime.MinValue;
        }

        /// <summary>
        /// Returns a new list on each call, so callers can sort or remove items without touching
        /// the cache. Within five minutes of a non-empty scan, the cached entries come back without
        /// rereading the system. An empty scan is never reused, so a machine with no entries
        /// rescans on every call.
        /// </summary>
        public List<StartupEntry> GetAllStartupItems()
        {
            if (DateTime.UtcNow - _lastScanTime < _cacheDuration && _cachedEntries.Count > 0)
            {
                return new List<StartupEntry>(_cachedEntries);
            }

            var entries = new List<StartupEntry>();

            // Both hives are read in the default registry view; the 32-bit Run key under
            // WOW6432Node is listed separately, for LocalMachine only.
            entries.AddRange(GetRegistryRunEntries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RegistryHive.LocalMachine));
            entries.AddRange(GetRegistryRunEntries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", RegistryHive.LocalMachine));
            entries.AddRange(GetRegistryRunEntries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RegistryHive.CurrentUser));
            entries.AddRange(GetRegistryRunEntries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", RegistryHive.CurrentUser));
            entries.AddRange(GetRegistryRunEntries(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", RegistryHive.LocalMachine));

            // The order of sources here is the order of the returned list before any view sorts
            // it.
            entries.AddRange(GetStartupFolderEntries());
            entries.AddRange(GetScheduledTaskEntries());
            entries.AddRange(GetAutoStartServiceEntries());
            entries.AddRange(GetShellExtensionEntries());
            entries.AddRange(GetAppInitDllEntries());
            entries.AddRange(GetWinlogonEntries());

            // Enrichment runs once per scan after every source is collected, so cached entries
            // already carry size, publisher, flags and score.
            foreach (var entry in entries)
            {
                EnrichEntry(entry);
            }

            _cachedEntries.Clear();
            _cachedEntries.AddRange(entries);
            // The timestamp is set only once the cache holds the new entries, which starts the
            // next five-minute window.
            _lastScanTime = DateTime.UtcNow;

            return new List<StartupEntry>(entries);
        }

        /// <summary>
        /// Turns each named value of one Run-style key into a registry entry. Location and
        /// OriginalLocation are built from the hive enum name, for example
        /// CurrentUser\SOFTWARE\Microsoft\Windows\CurrentVersion\Run, which is the form
        /// ParseRegistryLocation later splits back into hive and subkey. A missing key or a failure
        /// opening it gives an empty list.
        /// </summary>
        private List<StartupEntry> GetRegistryRunEntries(string subKeyPath, RegistryHive hive)
        {
            var entries = new List<StartupEntry>();

            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                using var runKey = baseKey.OpenSubKey(subKeyPath, false);
                if (runKey == null) return entries;

                foreach (var valueName in runKey.GetValueNames())
                {
                    // The per-value try keeps one unreadable value from dropping the rest of the
                    // key.
                    try
                    {
                        var value = runKey.GetValue(valueName)?.ToString();
                        // Values whose data is null or empty never become entries.
                        if (string.IsNullOrEmpty(value)) continue;

                        var entry = new StartupEntry
                        {
                            Name = valueName,
                            CommandLine = value,
                            Path = ExtractPathFromCommand(value),
                            Location = $"{hive}\\{subKeyPath}",
                            Type = StartupType.Registry,
                            IsEnabled = true,
                            RegistryValueName = valueName,
                            OriginalLocation = $"{hive}\\{subKeyPath}"
                        };
                        entries.Add(entry);
                    }
                    catch { }
                }
            }
            catch { }

            return entries;
        }

        /// <summary>
        /// Lists only the top-level files of the current user's and the all-users startup folders,
        /// so files already moved into the Disabled subfolder don't appear. A missing folder is
        /// skipped.
        /// </summary>
        private List<StartupEntry> GetStartupFolderEntries()
        {
            var entries = new List<StartupEntry>();

            var startupPaths = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup))
            };

            foreach (var path in startupPaths)
            {
                try
                {
                    if (!Directory.Exists(path)) continue;

                    foreach (var file in Directory.GetFiles(path))
                    {
                        var entry = new StartupEntry
                        {
                            Name = System.IO.Path.GetFileNameWithoutExtension(file),
                            Path = file,
                            CommandLine = file,
                            Location = path,
                            Type = StartupType.StartupFolder,
                            IsEnabled = true,
                            OriginalLocation = path
                        };

                        // Shortcuts are resolved to their target so that enrichment inspects the
                        // real program. Location still holds the folder, and disable, enable and
                        // delete rebuild a resolved shortcut's file name from Name.
                        if (System.IO.Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                        {
                            var targetPath = ResolveShortcutTarget(file);
                            // When the target can't be read, the entry keeps pointing at the
                            // shortcut file itself, and GetStartupFileName then returns that
                            // file's own name.
                            if (!string.IsNullOrEmpty(targetPath))
                            {
                                entry.Path = targetPath;
                                entry.CommandLine = targetPath;
                            }
                        }

                        entries.Add(entry);
                    }
                }
                catch { }
            }

            return entries;
        }

        /// <summary>
        /// Runs the scheduled-tasks tool with a verbose CSV query and keeps only tasks whose
        /// schedule type mentions at logon or at system start up. Each kept task becomes an entry
        /// named by its task name. The run is limited to 15 seconds and 2 MiB of output; a failed
        /// run or truncated output yields no entries rather than a partial list.
        /// </summary>
        private List<StartupEntry> GetScheduledTaskEntries()
        {
            var entries = new List<StartupEntry>();

            try
            {
                var result = BoundedProcessRunner.Run(
                    TrustedWindowsTool.ScheduledTasks,
                    new[] { "/Query", "/FO", "CSV", "/V" },
                    TimeSpan.FromSeconds(15),
                    2 * 1024 * 1024);
                if (!result.Succeeded || result.OutputTruncated)
                {
                    return entries;
                }

                // Splitting on both CR and LF with empty entries removed makes a CRLF pair a
                // single break, giving one line per row.
                var lines = result.StandardOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 2) return entries;

                // The first line is the header. ParseCsvLine keeps the quote characters, which is
                // why the lookups below include the quotes; a missing column gives index -1.
                var headers = ParseCsvLine(lines[0]);
                var taskNameIdx = Array.IndexOf(headers, "\"TaskName\"");
                var statusIdx = Array.IndexOf(headers, "\"Status\"");
                var triggerIdx = Array.IndexOf(headers, "\"Schedule Type\"");
                var taskToRunIdx = Array.IndexOf(headers, "\"Task To Run\"");

                for (int i = 1; i < lines.Length; i++)
                {
                    try
                    {
                        var fields = ParseCsvLine(lines[i]);
                        // Rows shorter than the highest needed column are skipped.
                        if (fields.Length <= Math.Max(Math.Max(taskNameIdx, statusIdx), taskToRunIdx)) continue;

                        // When no TaskName column was found, the first column is used as the name.
                        var taskName = fields[taskNameIdx >= 0 ? taskNameIdx : 0].Trim('"');
                        var trigger = triggerIdx >= 0 && triggerIdx < fields.Length ? fields[triggerIdx].Trim('"') : "";
                        var taskToRun = taskToRunIdx >= 0 && taskToRunIdx < fields.Length ? fields[taskToRunIdx].Trim('"') : "";

                        // The test is case-insensitive through lowercasing: a value such as "At
                        // logon time" passes, while a daily schedule is skipped.
                        if (!trigger.ToLower().Contains("at logon") && !trigger.ToLower().Contains("at system start up")) continue;

                        var entry = new StartupEntry
                        {
                            Name = taskName,
                            Path = ExtractPathFromCommand(taskToRun),
                            CommandLine = taskToRun,
                            Location = "Scheduled Task",
                            Type = StartupType.ScheduledTask,
                            IsEnabled = true,
                            OriginalLocation = "Scheduled Task"
                        };
                        entries.Add(entry);
                    }
                    catch { }
                }
            }
            catch { }

            return entries;
        }

        /// <summary>
        /// Walks every service key under CurrentControlSet and keeps those whose Start is 2, the
        /// automatic start that EnableService restores with auto. DisplayName falls back to the key
        /// name when absent.
        /// </summary>
        private List<StartupEntry> GetAutoStartServiceEntries()
        {
            var entries = new List<StartupEntry>();

            try
            {
                using var servicesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                if (servicesKey == null) return entries;

                foreach (var serviceName in servicesKey.GetSubKeyNames())
                {
                    try
                    {
                        using var key = servicesKey.OpenSubKey(serviceName);
                        if (key == null) continue;

                        var startValue = key.GetValue("Start");
                        if (startValue == null) continue;

                        // Convert.ToInt32 reads the DWORD data; data that can't be converted
                        // throws, and the inner catch skips only that service.
                        var startType = Convert.ToInt32(startValue);
                        if (startType != 2) continue;

                        var imagePath = key.GetValue("ImagePath")?.ToString() ?? "";
                        var displayName = key.GetValue("DisplayName")?.ToString() ?? serviceName;
                        var serviceType = key.GetValue("Type");
                        var type = serviceType != null ? Convert.ToInt32(serviceType) : 0;

                        // Type 1 becomes DriverService, which DisableEntry and EnableEntry don't
                        // handle, so they return false for it. Types 2, 16, 32 and 256 become
                        // Service, and any other type is ignored.
                        if (type == 1 || type == 2)
                        {
                            // Location ends in the service key name, which ExtractServiceName
                            // later takes back as the last backslash segment.
                            var entry = new StartupEntry
                            {
                                Name = displayName,
                                Path = ExtractPathFromCommand(imagePath),
                                CommandLine = imagePath,
                                Location = $@"HKLM\SYSTEM\CurrentControlSet\Services\{serviceName}",
                                Type = type == 1 ? StartupType.DriverService : StartupType.Service,
                                IsEnabled = true,
                                OriginalLocation = $@"HKLM\SYSTEM\CurrentControlSet\Services\{serviceName}"
                            };
                            entries.Add(entry);
                        }
                        else if (type == 16 || type == 32 || type == 256)
                        {
                            var entry = new StartupEntry
                            {
                                Name = displayName,
                                Path = ExtractPathFromCommand(imagePath),
                                CommandLine = imagePath,
                                Location = $@"HKLM\SYSTEM\CurrentControlSet\Services\{serviceName}",
                                Type = StartupType.Service,
                                IsEnabled = true,
                                OriginalLocation = $@"HKLM\SYSTEM\CurrentControlSet\Services\{serviceName}"
                            };
                            entries.Add(entry);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return entries;
        }

        /// <summary>
        /// Reads the approved shell extension list, whose value names are CLSIDs, and resolves each
        /// one to the DLL named in the default value of its InProcServer32 key under classes root.
        /// The value data becomes the name, with the CLSID as fallback. Location is the plain label
        /// Shell Extension, which ParseRegistryLocation does not accept, so disable and delete
        /// return false for these entries.
        /// </summary>
        private List<StartupEntry> GetShellExtensionEntries()
        {
            var entries = new List<StartupEntry>();

            try
            {
                using var approvedKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved");
                if (approvedKey == null) return entries;

                foreach (var valueName in approvedKey.GetValueNames())
                {
                    try
                    {
                        var value = approvedKey.GetValue(valueName)?.ToString() ?? valueName;

                        using var clsidKey = Registry.ClassesRoot.OpenSubKey(@$"CLSID\{valueName}\InProcServer32");
                        if (clsidKey == null) continue;

                        var dllPath = clsidKey.GetValue("")?.ToString() ?? "";
                        if (string.IsNullOrEmpty(dllPath)) continue;

                        // Only Path is environment-expanded; CommandLine keeps the raw registry
                        // text.
                        var entry = new StartupEntry
                        {
                            Name = value,
                            Path = Environment.ExpandEnvironmentVariables(dllPath),
                            CommandLine = dllPath,
                            Location = "Shell Extension",
                            Type = StartupType.Registry,
                            IsEnabled = true,
                            RegistryValueName = valueName,
                            OriginalLocation = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved"
                        };
                        entries.Add(entry);
                    }
                    catch { }
                }
            }
            catch { }

            return entries;
        }

        /// <summary>
        /// Reads AppInit_DLLs from both the native and the WOW6432Node Windows key and splits the
        /// list on spaces, commas and semicolons. Each DLL is pre-marked suspicious with a fixed
        /// reason. EnrichEntry keeps the flag, but a later matching check, or a missing file,
        /// replaces the reason.
        /// </summary>
        private List<StartupEntry> GetAppInitDllEntries()
        {
            var entries = new List<StartupEntry>();

            var paths = new[]
            {
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Windows"
            };

            foreach (var path in paths)
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(path);
                    if (key == null) continue;

                    var appInitDlls = key.GetValue("AppInit_DLLs")?.ToString();
                    if (string.IsNullOrWhiteSpace(appInitDlls)) continue;

                    var dlls = appInitDlls.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var dll in dlls)
                    {
                        var entry = new StartupEntry
                        {
                            Name = System.IO.Path.GetFileName(dll),
                            Path = dll,
                            CommandLine = dll,
                            Location = "AppInit_DLLs",
                            Type = StartupType.Registry,
                            IsEnabled = true,
                            IsSuspicious = true,
                            SuspiciousReason = "Loaded via AppInit_DLLs - commonly abused by malware",
                            OriginalLocation = $@"HKLM\{path}"
                        };
                        entries.Add(entry);
                    }
                }
                catch { }
            }

            return entries;
        }

        private List<StartupEntry> GetWinlogonEntries()
        {
            var entries = new List<StartupEntry>();

            // One try covers all three values, so an exception drops every item not yet added.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
                if (key == null) return entries;

                var names = new[] { "Shell", "Userinit", "Taskman" };

                foreach (var name in names)
                {
                    var value = key.GetValue(name)?.ToString();
                    if (string.IsNullOrEmpty(value)) continue;

                    var items = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in items)
                    {
                        var trimmed = item.Trim();
                        if (string.IsNullOrEmpty(trimmed)) continue;

                        var entry = new StartupEntry
                        {
                            Name = $"Winlogon {name}: {System.IO.Path.GetFileName(trimmed)}",
                            Path = ExtractPathFromCommand(trimmed),
                            CommandLine = trimmed,
                            Location = "Winlogon",
                            Type = StartupType.Registry,
                            IsEnabled = true,
                            RegistryValueName = name,
                            OriginalLocation = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"
                        };
                        entries.Add(entry);
                    }
                }
            }
            catch { }

            return entries;
        }

        /// <summary>
        /// Fills size, write time and publisher from the file at the expanded path, then derives
        /// the system, suspicious and boot impact results from them. The order matters because
        /// IsSystemComponent, CheckSuspicious and EstimateBootImpact read what was set just before.
        /// An entry whose file is missing is flagged suspicious and is not scored; a null path
        /// throws and leaves the entry as it was.
        /// </summary>
        private void EnrichEntry(StartupEntry entry)
        {
            try
            {
                var expandedPath = Environment.ExpandEnvironmentVariables(entry.Path);

                if (File.Exists(expandedPath))
                {
                    var fileInfo = new FileInfo(expandedPath);
                    entry.FileSize = fileInfo.Length;
                    entry.Modified = fileInfo.LastWriteTime;

                    try
                    {
                        // A failed version read leaves the publisher as it was, which
                        // CheckSuspicious may then report as missing publisher information.
                        var versionInfo = FileVersionInfo.GetVersionInfo(expandedPath);
                        if (!string.IsNullOrEmpty(versionInfo.CompanyName))
                        {
                            entry.Publisher = versionInfo.CompanyName;
                        }
                    }
                    catch { }

                    entry.IsSystemComponent = IsSystemComponent(entry);
                    // OR-ing with the existing flag keeps the AppInit_DLLs pre-marking even when
                    // no check matches.
                    entry.IsSuspicious = CheckSuspicious(entry) || entry.IsSuspicious;
                    entry.BootImpactScore = EstimateBootImpact(entry);
                }
                else
                {
                    entry.IsSuspicious = true;
                    entry.SuspiciousReason = "Target file does not exist";
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the checks in a fixed order and stops at the first match, writing its reason
        /// over any earlier one. For example, C:\Users\x\AppData\Local\Temp\a.exe lowercases to a
        /// path containing \temp\, so the reason reads temp rather than the longer appdata
        /// fragment. Paths are tested without environment expansion.
        /// </summary>
        private bool CheckSuspicious(StartupEntry entry)
        {
            var lowerPath = entry.Path.ToLower();

            foreach (var suspiciousPath in SuspiciousPaths)
            {
                if (lowerPath.Contains(suspiciousPath))
                {
                    entry.SuspiciousReason = $"Located in suspicious directory: {suspiciousPath.Trim('\\')}";
                    return true;
                }
            }

            var ext = System.IO.Path.GetExtension(entry.Path).ToLower();
            if (SuspiciousExtensions.Contains(ext))
            {
                entry.SuspiciousReason = $"Suspicious file type: {ext}";
                return true;
            }

            // Reached only after the path and extension checks pass; a file without a company name
            // is flagged here whatever its age or command line.
            if (string.IsNullOrEmpty(entry.Publisher))
            {
                entry.SuspiciousReason = "No publisher information found";
                return true;
            }

            // Modified comes from LastWriteTime in local time, hence DateTime.Now; a file written
            // within the last seven days counts unless it is a system component.
            if ((DateTime.Now - entry.Modified).TotalDays < 7 && !IsSystemComponent(entry))
            {
                entry.SuspiciousReason = "Recently added to startup";
                return true;
            }

            // These command-line tests are ordinal and case-sensitive, so only the lowercase words
            // match.
            if (entry.CommandLine.Contains("powershell") && entry.CommandLine.Contains("-enc"))
            {
                entry.SuspiciousReason = "Contains encoded PowerShell command";
                return true;
            }

            // All three fragments must appear somewhere in the command line, in any order.
            if (entry.CommandLine.Contains("cmd") && entry.CommandLine.Contains("/c") && entry.CommandLine.Contains("http"))
            {
                entry.SuspiciousReason = "Command line contains URL download";
                return true;
            }

            return false;
        }

        /// <summary>
        /// An entry counts as system when its publisher contains any listed name
        /// case-insensitively, or when its unexpanded path, lowercased, starts with the Windows
        /// folder; for example, C:\Windows\System32\x.exe matches C:\Windows.
        /// </summary>
        private bool IsSystemComponent(StartupEntry entry)
        {
            if (!string.IsNullOrEmpty(entry.Publisher))
            {
                foreach (var publisher in SystemPublishers)
                {
                    if (entry.Publisher.IndexOf(publisher, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower();
            if (entry.Path.ToLower().StartsWith(windowsDir))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds points for size, entry type and extension, halves the total for system components,
        /// and clamps it to 0–100. It reads IsSystemComponent as already stored, which EnrichEntry
        /// sets just before calling it. Example: a 15 MB .exe service scores 25 + 15 + 10 = 50, or
        /// 25 with a listed system publisher; a 200 KB .dll registry entry scores 3 + 5 = 8.
        /// </summary>
        public double EstimateBootImpact(StartupEntry entry)
        {
            double impact = 0;

            if (entry.FileSize > 50 * 1024 * 1024) impact += 40;
            else if (entry.FileSize > 10 * 1024 * 1024) impact += 25;
            else if (entry.FileSize > 1024 * 1024) impact += 10;
            else impact += 3;

            if (entry.Type == StartupType.Service || entry.Type == StartupType.DriverService)
            {
                impact += 15;
            }
            else if (entry.Type == StartupType.ScheduledTask)
            {
                impact += 5;
            }

            var ext = System.IO.Path.GetExtension(entry.Path).ToLower();
            if (ext == ".exe") impact += 10;
            else if (ext == ".dll") impact += 5;
            else if (ext == ".sys") impact += 20;

            if (entry.IsSystemComponent) impact *= 0.5;

            return Math.Min(100, Math.Max(0, impact));
        }

        /// <summary>
        /// Dispatches by entry type. DriverService and any other type return false, as does any
        /// exception thrown by a handler.
        /// </summary>
        public bool DisableEntry(StartupEntry entry)
        {
            try
            {
                switch (entry.Type)
                {
                    case StartupType.Registry:
                        return DisableRegistryEntry(entry);
                    case StartupType.StartupFolder:
                        return DisableStartupFolderEntry(entry);
                    case StartupType.ScheduledTask:
                        return DisableScheduledTask(entry);
                    case StartupType.Service:
                        return DisableService(entry);
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each handler looks for the entry where its disable counterpart put it.
        /// </summary>
        public bool EnableEntry(StartupEntry entry)
        {
            try
            {
                switch (entry.Type)
                {
                    case StartupType.Registry:
                        return EnableRegistryEntry(entry);
                    case StartupType.StartupFolder:
                        return EnableStartupFolderEntry(entry);
                    case StartupType.ScheduledTask:
                        return EnableScheduledTask(entry);
                    case StartupType.Service:
                        return EnableService(entry);
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only registry and startup folder entries can be deleted; every other type returns false.
        /// A folder entry is looked up in Location, so an entry currently moved to the Disabled
        /// subfolder is not found and returns false.
        /// </summary>
        public bool DeleteEntry(StartupEntry entry)
        {
            try
            {
                if (entry.Type == StartupType.Registry)
                {
                    return DeleteRegistryEntry(entry);
                }
                else if (entry.Type == StartupType.StartupFolder)
                {
                    var startupFile = System.IO.Path.Combine(entry.Location, GetStartupFileName(entry));
                    if (File.Exists(startupFile))
                    {
                        File.Delete(startupFile);
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Moves a value from its Run key to a sibling key made by replacing \Run with
        /// \Run-Disabled in the subkey path: ...\CurrentVersion\Run becomes
        /// ...\CurrentVersion\Run-Disabled, and ...\RunOnce becomes ...\Run-DisabledOnce. The value
        /// is written to the disabled key before it is deleted from the Run key, so a failure
        /// between the two leaves it in both keys rather than in neither.
        /// </summary>
        private bool DisableRegistryEntry(StartupEntry entry)
        {
            try
            {
                var locationParts = ParseRegistryLocation(entry.Location);
                if (locationParts == null) return false;

                using var rootKey = RegistryKey.OpenBaseKey(locationParts.Item1, RegistryView.Default);
                using var runKey = rootKey.OpenSubKey(locationParts.Item2, true);
                if (runKey == null) return false;

                var currentValue = runKey.GetValue(entry.RegistryValueName);
                if (currentValue == null) return false;

                var disabledKeyPath = locationParts.Item2.Replace("\\Run", "\\Run-Disabled");
                using (var disabledKey = rootKey.CreateSubKey(disabledKeyPath))
                {
                    // CreateSubKey opens the key if it already exists, so repeated disables share
                    // one Run-Disabled key per Run key.
                    disabledKey!.SetValue(entry.RegistryValueName, currentValue);
                }

                runKey.DeleteValue(entry.RegistryValueName);
                entry.IsEnabled = false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reverses DisableRegistryEntry using OriginalLocation: it reads the value from the
        /// Run-Disabled key, writes it back to the Run key, and only then removes the disabled
        /// copy. It fails if the Run key no longer exists, because that key is opened rather than
        /// created.
        /// </summary>
        private bool EnableRegistryEntry(StartupEntry entry)
        {
            try
            {
                var locationParts = ParseRegistryLocation(entry.OriginalLocation);
                if (locationParts == null) return false;

                var disabledKeyPath = locationParts.Item2.Replace("\\Run", "\\Run-Disabled");
                using var rootKey = RegistryKey.OpenBaseKey(locationParts.Item1, RegistryView.Default);
                using var disabledKey = rootKey.OpenSubKey(disabledKeyPath, true);
                if (disabledKey == null) return false;

                var value = disabledKey.GetValue(entry.RegistryValueName);
                if (value == null) return false;

                using (var runKey = rootKey.OpenSubKey(locationParts.Item2, true))
                {
                    if (runKey == null) return false;
                    runKey.SetValue(entry.RegistryValueName, value);
                }

                disabledKey.DeleteValue(entry.RegistryValueName);
                entry.IsEnabled = true;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the value from the live Run key only; a value already moved to the Run-Disabled
        /// key stays there.
        /// </summary>
        private bool DeleteRegistryEntry(StartupEntry entry)
        {
            try
            {
                var locationParts = ParseRegistryLocation(entry.Location);
                if (locationParts == null) return false;

                using var rootKey = RegistryKey.OpenBaseKey(locationParts.Item1, RegistryView.Default);
                using var runKey = rootKey.OpenSubKey(locationParts.Item2, true);
                if (runKey == null) return false;

                // Passing false makes a missing value a no-op, so this returns true even when
                // nothing was removed.
                runKey.DeleteValue(entry.RegistryValueName, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the file into a Disabled subfolder of the startup folder, created on demand.
        /// File.Move throws when a file of that name is already there, which comes back as false.
        /// Because folder scanning reads the top level only, the moved file drops out of the next
        /// scan.
        /// </summary>
        private bool DisableStartupFolderEntry(StartupEntry entry)
        {
            try
            {
                var sourcePath = System.IO.Path.Combine(entry.Location, GetStartupFileName(entry));
                if (!File.Exists(sourcePath)) return false;

                var disabledPath = System.IO.Path.Combine(entry.Location, "Disabled");
                Directory.CreateDirectory(disabledPath);

                var destPath = System.IO.Path.Combine(disabledPath, GetStartupFileName(entry));
                File.Move(sourcePath, destPath);

                entry.IsEnabled = false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the file back from OriginalLocation\Disabled; a file of the same name already in
        /// the startup folder makes the move throw and return false.
        /// </summary>
        private bool EnableStartupFolderEntry(StartupEntry entry)
        {
            try
            {
                var disabledPath = System.IO.Path.Combine(System.IO.Path.Combine(entry.OriginalLocation, "Disabled"), GetStartupFileName(entry));
                if (!File.Exists(disabledPath)) return false;

                var destPath = System.IO.Path.Combine(entry.OriginalLocation, GetStartupFileName(entry));
                File.Move(disabledPath, destPath);

                entry.IsEnabled = true;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example: a plain file ...\Startup\sync.bat keeps the name sync.bat, while a shortcut
        /// Sync.lnk resolved to C:\Apps\sync.exe gets Sync.lnk back from Name, which was taken from
        /// the shortcut's file name without extension.
        /// </summary>
        private string GetStartupFileName(StartupEntry entry)
        {
            // A resolved shortcut's Path points at its target outside the startup folder, so the
            // shortcut file name is rebuilt from Name.
            if (!string.Equals(System.IO.Path.GetDirectoryName(entry.Path), entry.OriginalLocation, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Name + ".lnk";
            }
            return System.IO.Path.GetFileName(entry.Path);
        }

        /// <summary>
        /// The task is addressed by Name, taken from the TaskName column; the result is only
        /// whether the tool run succeeded.
        /// </summary>
        private bool DisableScheduledTask(StartupEntry entry)
        {
            return RunCommand(TrustedWindowsTool.ScheduledTasks, "/Change", "/TN", entry.Name, "/Disable");
        }

        private bool EnableScheduledTask(StartupEntry entry)
        {
            return RunCommand(TrustedWindowsTool.ScheduledTasks, "/Change", "/TN", entry.Name, "/Enable");
        }

        /// <summary>
        /// Disabling switches the service to demand start rather than removing it, and
        /// EnableService sets it back to auto; the service name is the last segment of Location.
        /// </summary>
        private bool DisableService(StartupEntry entry)
        {
            var serviceName = ExtractServiceName(entry.Location);
            if (string.IsNullOrEmpty(serviceName)) return false;
            return RunCommand(TrustedWindowsTool.ServiceControl, "config", serviceName, "start=", "demand");
        }

        private bool EnableService(StartupEntry entry)
        {
            var serviceName = ExtractServiceName(entry.Location);
            if (string.IsNullOrEmpty(serviceName)) return false;
            return RunCommand(TrustedWindowsTool.ServiceControl, "config", serviceName, "start=", "auto");
        }

        /// <summary>
        /// Each view calls GetAllStartupItems, so it may trigger a full rescan or reuse the
        /// five-minute cache.
        /// </summary>
        public List<StartupEntry> GetSortedByImpact()
        {
            return GetAllStartupItems().OrderByDescending(e => e.BootImpactScore).ToList();
        }

        /// <summary>
        /// Orders by the numeric order of the StartupType values, then by name with the default
        /// string comparer.
        /// </summary>
        public List<StartupEntry> GetSortedByCategory()
        {
            return GetAllStartupItems().OrderBy(e => e.Type).ThenBy(e => e.Name).ToList();
        }

        public List<StartupEntry> GetSuspiciousEntries()
        {
            return GetAllStartupItems().Where(e => e.IsSuspicious).OrderByDescending(e => e.BootImpactScore).ToList();
        }

        /// <summary>
        /// Returns the program part of a command line. A leading quoted section wins without
        /// environment expansion: "C:\Program Files\App\app.exe" -min gives C:\Program
        /// Files\App\app.exe. Otherwise the command is expanded, and the text before the first
        /// space is returned if it, or it plus .exe, exists as a file; C:\Tools\app.exe /s gives
        /// C:\Tools\app.exe. Anything else returns the whole expanded command, arguments included.
        /// Null or empty input comes back unchanged.
        /// </summary>
        private string ExtractPathFromCommand(string command)
        {
            if (string.IsNullOrEmpty(command)) return command;

            command = command.Trim();

            if (command.StartsWith("\""))
            {
                int endQuote = command.IndexOf('"', 1);
                // endQuote > 1 rejects an empty quoted string, which then falls through to the
                // unquoted handling.
                if (endQuote > 1)
                {
                    return command.Substring(1, endQuote - 1);
                }
            }

            var expanded = Environment.ExpandEnvironmentVariables(command);
            var firstSpace = expanded.IndexOf(' ');
            if (firstSpace > 0)
            {
                var potentialPath = expanded.Substring(0, firstSpace);
                if (File.Exists(potentialPath) || File.Exists(potentialPath + ".exe"))
                {
                    return potentialPath;
                }
            }

            return expanded;
        }

        /// <summary>
        /// Reads the shell link bytes directly. It requires at least the 76-byte header and a first
        /// byte of 0x4C, then reads the link flags at offset 0x14. Flag 0x01 adds an ID list that
        /// is skipped. Flag 0x02 adds a link info block whose start index, stored 16 bytes in,
        /// leads to a NUL-terminated path. Returns null for short or non-link files, links without
        /// that block, a path with no terminator, or any read error.
        /// </summary>
        private string? ResolveShortcutTarget(string lnkPath)
        {
            try
            {
                var lnkFileContent = File.ReadAllBytes(lnkPath);
                if (lnkFileContent.Length < 76) return null;

                if (lnkFileContent[0] != 0x4C) return null; // 'L'

                var linkFlags = BitConverter.ToInt32(lnkFileContent, 0x14);
                var offset = 0x4C;

                if ((linkFlags & 0x01) != 0)
                {
                    if (offset + 2 > lnkFileContent.Length) return null;
                    var idListSize = BitConverter.ToUInt16(lnkFileContent, offset);
                    // Skips the two size bytes plus the list they measure.
                    offset += 2 + idListSize;
                }

                if ((linkFlags & 0x02) != 0 && offset + 4 <= lnkFileContent.Length)
                {
                    var linkInfoSize = BitConverter.ToInt32(lnkFileContent, offset);
                    var startIndex = BitConverter.ToInt32(lnkFileContent, offset + 16);
                    // The start index is relative to the beginning of the link info block, so it
                    // is added to offset.
                    var pathOffset = offset + startIndex;

                    if (pathOffset < lnkFileContent.Length)
                    {
                        var pathEnd = Array.IndexOf(lnkFileContent, (byte)0x00, pathOffset);
                        if (pathEnd > pathOffset)
                        {
                            // Encoding.Default decodes the bytes up to, but not including, the
                            // first NUL after the path start.
                            return Encoding.Default.GetString(lnkFileContent, pathOffset, pathEnd - pathOffset);
                        }
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits a location such as LocalMachine\SOFTWARE\...\Run or HKLM\SYSTEM\... into hive and
        /// subkey at the first backslash. Only the LocalMachine and CurrentUser prefixes, long or
        /// short, are recognised, and case-sensitively, so plain labels such as Winlogon or Shell
        /// Extension give null.
        /// </summary>
        private Tuple<RegistryHive, string>? ParseRegistryLocation(string location)
        {
            if (string.IsNullOrEmpty(location)) return null;

            if (location.StartsWith("LocalMachine\\") || location.StartsWith("HKLM\\"))
            {
                var subPath = location.Contains("\\") ? location.Substring(location.IndexOf('\\') + 1) : location;
                return Tuple.Create(RegistryHive.LocalMachine, subPath);
            }
            else if (location.StartsWith("CurrentUser\\") || location.StartsWith("HKCU\\"))
            {
                var subPath = location.Contains("\\") ? location.Substring(location.IndexOf('\\') + 1) : location;
                return Tuple.Create(RegistryHive.CurrentUser, subPath);
            }

            return null;
        }

        /// <summary>
        /// Takes the text after the last backslash: HKLM\SYSTEM\CurrentControlSet\Services\Spooler
        /// gives Spooler, and a location without backslashes is returned whole.
        /// </summary>
        private string? ExtractServiceName(string location)
        {
            if (string.IsNullOrEmpty(location)) return null;

            var parts = location.Split('\\');
            if (parts.Length == 0) return null;

            return parts[parts.Length - 1];
        }

        /// <summary>
        /// Splits on commas outside quotes and keeps the quote characters in each field, so
        /// "a","b,c" becomes "a" and "b,c"; callers trim the quotes. A doubled quote inside a field
        /// toggles the state twice and leaves it unchanged. An empty line gives one empty field.
        /// </summary>
        private string[] ParseCsvLine(string line)
        {
            var fields = new List<string>();
            var inQuotes = false;
            var current = new StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];

                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    current.Append(c);
                }
                else if (c == ',' && !inQuotes)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            fields.Add(current.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Runs a tool with a 15-second limit and a 256 KiB output cap and reports only whether the
        /// run succeeded; the output is ignored and exceptions become false.
        /// </summary>
        private bool RunCommand(TrustedWindowsTool tool, params string[] arguments)
        {
            try
            {
                var result = BoundedProcessRunner.Run(tool, arguments, TimeSpan.FromSeconds(15), 256 * 1024);
                return result.Succeeded;
            }
            catch
            {
                return false;
            }
        }
    }
}
