/*
 * Reads Windows Registry locations tied to persistence, user activity, user accounts and installed
 * software, and turns each finding into a RegistryArtifact record with hive, key, value name,
 * data, type label and a significance note. The two Find methods share the _artifacts list: each
 * takes the lock, clears the list, runs a fixed sequence of private Collect methods that append to
 * it, and returns a copy, so callers never hold the live list. ExtractUserAccounts and
 * ExtractInstalledSoftware build their own local lists and leave the shared state alone. Most
 * collectors open a key, walk its subkeys or values, and swallow any exception per key or per
 * entry, so missing or unreadable locations yield fewer artifacts rather than an error.
 * EnumerateKeyValues and FormatRegistryValue are the common helpers that dump every value of a key
 * as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace Quarivio.Core.Forensics
{
    /// <summary>
    /// Handles Windows Registry forensic analysis including autorun detection,
    /// user activity tracking, system configuration changes, and persistence mechanisms.
    /// </summary>
    public class RegistryForensics
    {
        /// <summary>
        /// Holds the results of the most recent FindPersistenceMechanisms or FindUserActivity call;
        /// it is cleared at the start of each, and the private Collect methods append to it without
        /// locking, relying on the caller to hold _lock.
        /// </summary>
        private readonly List<RegistryArtifact> _artifacts;
        /// <summary>
        /// Guards _artifacts; taken by both Find methods for a whole collection pass and by
        /// ArtifactCount.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Gets the count of artifacts collected.
        /// </summary>
        public int ArtifactCount
        {
            get
            {
                // Because the Find methods hold the lock for their whole run, this waits for a
                // running collection to finish instead of reporting a partial count.
                lock (_lock)
                {
                    return _artifacts.Count;
                }
            }
        }

        public RegistryForensics()
        {
            _artifacts = new List<RegistryArtifact>();
        }

        /// <summary>
        /// Detects persistence mechanisms by checking autorun locations and startup entries.
        /// </summary>
        public List<RegistryArtifact> FindPersistenceMechanisms()
        {
            // The lock spans clear, collection and copy, so two concurrent Find calls cannot
            // interleave their entries in the shared list.
            lock (_lock)
            {
                // Results of any earlier Find call are discarded here, so ArtifactCount afterwards
                // reports only this pass.
                _artifacts.Clear();
                // The collectors run in this order and each appends in turn, so the returned list
                // is grouped by collector: autorun values first, boot execute entries last.
                CollectAutorunEntries();
                CollectServiceEntries();
                CollectWinlogonEntries();
                CollectImageFileExecutionOptions();
                CollectAppInitDlls();
                CollectShellExtensions();
                CollectScheduledTaskEntries();
                CollectBrowserHelperObjects();
                CollectCOMHijackTargets();
                CollectBootExecute();
                // A copy is returned so that a later Find call clearing _artifacts does not empty
                // the list the caller already holds.
                return new List<RegistryArtifact>(_artifacts);
            }
        }

        /// <summary>
        /// Extracts user activity and recently-used artifacts from the registry.
        /// </summary>
        public List<RegistryArtifact> FindUserActivity()
        {
            lock (_lock)
            {
                // Same clear-collect-copy pattern as FindPersistenceMechanisms; persistence
                // results from an earlier call are dropped here, and in the result RunMRU values
                // come first and search terms last.
                _artifacts.Clear();
                CollectMruLists();
                CollectTypedUrls();
                CollectTypedPaths();
                CollectUserAssist();
                CollectRecentDocs();
                CollectLastVisitedMRU();
                // CollectOpenSaveMRU reads the values directly on OpenSavePidlMRU, while
                // CollectComDlg32 then walks each of its subkeys, so both the top-level and the
                // per-extension values end up in the list.
                CollectOpenSaveMRU();
                CollectComDlg32();
                CollectWordWheelQuery();
                return new List<RegistryArtifact>(_artifacts);
            }
        }

        /// <summary>
        /// Identifies user accounts stored in the registry (SAM database).
        /// </summary>
        public List<RegistryArtifact> ExtractUserAccounts()
        {
            // Uses a local list rather than _artifacts, so this method takes no lock and does not
            // change ArtifactCount.
            var accounts = new List<RegistryArtifact>();

            try
            {
                // Each subkey name under Names is taken as an account name; only subkey names are
                // read, no values.
                using var key = Registry.LocalMachine.OpenSubKey(@"SAM\SAM\Domains\Account\Users\Names");
                if (key != null)
                {
                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        accounts.Add(new RegistryArtifact
                        {
                            HivePath = "SAM",
                            KeyPath = $@"SAM\SAM\Domains\Account\Users\Names\{subKeyName}",
                            ValueName = "(Default)",
                            ValueData = subKeyName,
                            ValueType = "REG_SZ",
                            Significance = "Local user account"
                        });
                    }
                }
            }
            catch (Exception)
            {
                // SAM hive typically requires SYSTEM privileges
            }

            // Also check ProfileList
            try
            {
                // The ProfileList pass runs whether or not the SAM pass found anything, so one
                // account can appear twice: once by name from SAM and once by SID here.
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");

                if (key != null)
                {
                    foreach (string sid in key.GetSubKeyNames())
                    {
                        // The per-SID try lets one unreadable profile be skipped while the
                        // remaining profiles are still listed.
                        try
                        {
                            using var profileKey = key.OpenSubKey(sid);
                            if (profileKey == null) continue;

                            // A missing or non-string ProfileImagePath becomes an empty string, so
                            // the SID is still recorded.
                            string profilePath = profileKey.GetValue("ProfileImagePath") as string ?? string.Empty;

                            accounts.Add(new RegistryArtifact
                            {
                                HivePath = "HKLM",
                                KeyPath = $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}",
                                ValueName = "ProfileImagePath",
                                ValueData = profilePath,
                                ValueType = "REG_EXPAND_SZ",
                                Significance = $"User profile SID={sid}"
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return accounts;
        }

        /// <summary>
        /// Extracts software installation records from the registry.
        /// </summary>
        public List<RegistryArtifact> ExtractInstalledSoftware()
        {
            var software = new List<RegistryArtifact>();

            // Both the native and the WOW6432Node Uninstall keys are read, so a program registered
            // in both appears twice, told apart by the base path in KeyPath.
            string[] uninstallPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (string basePath in uninstallPaths)
            {
                // Outer try per base path: if one base key cannot be read, the other is still
                // scanned.
                try
                {
                    using RegistryKey key = Registry.LocalMachine.OpenSubKey(basePath);
                    if (key == null) continue;

                    // Each subkey is one uninstall entry; the per-entry try keeps one bad entry
                    // from ending the scan.
                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        try
                        {
                            using RegistryKey softwareKey = key.OpenSubKey(subKeyName);
                            if (softwareKey == null) continue;

                            string displayName = softwareKey.GetValue("DisplayName") as string;
                            // Entries without a DisplayName are skipped entirely, while the other
                            // fields below just fall back to empty strings.
                            if (string.IsNullOrEmpty(displayName)) continue;

                            string displayVersion = softwareKey.GetValue("DisplayVersion") as string ?? string.Empty;
                            string publisher = softwareKey.GetValue("Publisher") as string ?? string.Empty;
                            string installDate = softwareKey.GetValue("InstallDate") as string ?? string.Empty;
                            string installLocation = softwareKey.GetValue("InstallLocation") as string ?? string.Empty;

                            // All fields are packed into one ValueData string; with only
                            // DisplayName "Foo" present it reads "Foo v by  (installed: ) at ".
                            software.Add(new RegistryArtifact
                            {
                                HivePath = "HKLM",
                                KeyPath = $@"{basePath}\{subKeyName}",
                                ValueName = "DisplayName",
                                ValueData = $"{displayName} v{displayVersion} by {publisher} (installed: {installDate}) at {installLocation}",
                                ValueType = "REG_SZ",
                                Significance = "Installed software"
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return software;
        }

        #region Autorun / Persistence

        private void CollectAutorunEntries()
        {
            // Pairs of hive label and key path; the label must be exactly "HKLM" or "HKCU" because
            // EnumerateKeyValues recognises only those two.
            string[][] autorunPaths = new[]
            {
                new[] { "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run" },
                new[] { "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce" },
                new[] { "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnceEx" },
                new[] { "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServices" },
                new[] { "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServicesOnce" },
                new[] { "HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run" },
                new[] { "HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce" },
                new[] { "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run" },
                new[] { "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce" },
                new[] { "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServices" },
                new[] { "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServicesOnce" },
            };

            foreach (string[] pathInfo in autorunPaths)
            {
                // Every value under each key becomes one artifact with the same significance note;
                // a missing key adds nothing.
                EnumerateKeyValues(pathInfo[0], pathInfo[1], "Autorun persistence mechanism");
            }

            // Load and Run under the Windows key are values, not subkeys.
            string windowsPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";
            // Load and Run are read by name rather than enumerated, so other values in this key
            // are ignored.
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(windowsPath);
                if (key != null)
                {
                    foreach (string valueName in new[] { "Load", "Run" })
                    {
                        object value = key.GetValue(valueName);
                        // An absent value is skipped rather than recorded as empty.
                        if (value == null) continue;

                        _artifacts.Add(new RegistryArtifact
                        {
                            HivePath = "HKCU",
                            KeyPath = windowsPath,
                            ValueName = valueName,
                            ValueData = FormatRegistryValue(value),
                            ValueType = key.GetValueKind(valueName).ToString(),
                            Significance = "Autorun persistence mechanism"
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records one artifact per service subkey that has an ImagePath, labelling it by its Start
        /// value and flagging image paths that contain "temp" or "appdata".
        /// </summary>
        private void CollectServiceEntries()
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services");

                if (key == null) return;

                foreach (string svcName in key.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey svcKey = key.OpenSubKey(svcName);
                        if (svcKey == null) continue;

                        object startValue = svcKey.GetValue("Start");
                        object imagePath = svcKey.GetValue("ImagePath");
                        object svcType = svcKey.GetValue("Type");

                        // Services without an ImagePath are skipped before any casting happens.
                        if (imagePath == null) continue;

                        // Start and Type are cast straight to int; a value stored as another kind
                        // makes the cast throw, and the per-service catch then skips that service.
                        // A missing Start becomes -1, which matches none of the cases below.
                        int startType = startValue != null ? (int)startValue : -1;
                        string imagePathStr = imagePath.ToString();
                        string serviceType = svcType != null ? ((int)svcType).ToString() : "Unknown";

                        string significance = "Service entry";
                        // Start 2 counts as auto-start and 0 or 1 as boot/system start; any other
                        // value, including 3, 4 and the -1 placeholder, keeps the plain "Service
                        // entry" label.
                        if (startType == 2)
                            significance = "Auto-start service (persistence)";
                        else if (startType == 0 || startType == 1)
                            significance = "Boot/System start service (persistence)";

                        // Check for suspicious paths
                        if (imagePathStr.ToLowerInvariant().Contains("temp") ||
                            imagePathStr.ToLowerInvariant().Contains("appdata"))
                        {
                            // Plain substring test on the lower-cased path, so
                            // C:\Users\x\AppData\Roaming\svc.exe with Start 2 yields "Auto-start
                            // service (persistence) [SUSPICIOUS PATH]".
                            significance += " [SUSPICIOUS PATH]";
                        }

                        // ValueType is labelled REG_EXPAND_SZ here whatever kind ImagePath
                        // actually has.
                        _artifacts.Add(new RegistryArtifact
                        {
                            HivePath = "HKLM",
                            KeyPath = $@"SYSTEM\CurrentControlSet\Services\{svcName}",
                            ValueName = "ImagePath",
                            ValueData = imagePathStr,
                            ValueType = "REG_EXPAND_SZ",
                            Significance = significance
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CollectWinlogonEntries()
        {
            string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
            // Only these five named values are read; each one present becomes an artifact whose
            // data is value.ToString() and whose type label is REG_SZ.
            string[] valuesToCheck = new[] { "Userinit", "Shell", "Taskman", "AppSetup", "GinaDLL" };

            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) return;

                foreach (string valueName in valuesToCheck)
                {
                    object value = key.GetValue(valueName);

                    if (value != null)
                    {
                        _artifacts.Add(new RegistryArtifact
                        {
                            HivePath = "HKLM",
                            KeyPath = path,
                            ValueName = valueName,
                            ValueData = value.ToString(),
                            ValueType = "REG_SZ",
                            Significance = "Winlogon persistence entry"
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks each per-image subkey under Image File Execution Options and checks Debugger and
        /// GlobalFlag separately, so one subkey can add zero, one or two artifacts.
        /// </summary>
        private void CollectImageFileExecutionOptions()
        {
            // IFEO - Image File Execution Options (anti-analysis and persistence)
            string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) return;

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey imageKey = key.OpenSubKey(subKeyName);
                        if (imageKey == null) continue;

                        // Debugger is read with "as string", so a value of another kind is treated
                        // like a missing one.
                        string debuggerValue = imageKey.GetValue("Debugger") as string;
                        if (!string.IsNullOrEmpty(debuggerValue))
                        {
                            _artifacts.Add(new RegistryArtifact
                            {
                                HivePath = "HKLM",
                                KeyPath = $@"{path}\{subKeyName}",
                                ValueName = "Debugger",
                                ValueData = debuggerValue,
                                ValueType = "REG_SZ",
                                Significance = "IFEO Debugger hijack (persistence/evasion)"
                            });
                        }

                        // Also check for silent process exit monitoring
                        string globalFlag = imageKey.GetValue("GlobalFlag")?.ToString();
                        // GlobalFlag is turned into text with ToString, so a DWORD of 512 becomes
                        // "512"; unlike Debugger it is kept whatever its kind.
                        if (!string.IsNullOrEmpty(globalFlag))
                        {
                            _artifacts.Add(new RegistryArtifact
                            {
                                HivePath = "HKLM",
                                KeyPath = $@"{path}\{subKeyName}",
                                ValueName = "GlobalFlag",
                                ValueData = globalFlag,
                                ValueType = "REG_DWORD",
                                Significance = "IFEO GlobalFlag (silent process exit monitoring)"
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CollectAppInitDlls()
        {
            // Both the native and the WOW6432Node Windows keys are checked; each one holding a
            // non-blank AppInit_DLLs adds one artifact.
            string[] appInitPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Windows"
            };

            foreach (string path in appInitPaths)
            {
                try
                {
                    using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
                    if (key == null) continue;

                    string appInitDlls = key.GetValue("AppInit_DLLs") as string;
                    // The Trim check drops values made only of spaces: " " passes IsNullOrEmpty
                    // but has a trimmed length of 0.
                    if (!string.IsNullOrEmpty(appInitDlls) && appInitDlls.Trim().Length > 0)
                    {
                        _artifacts.Add(new RegistryArtifact
                        {
                            HivePath = "HKLM",
                            KeyPath = path,
                            ValueName = "AppInit_DLLs",
                            ValueData = appInitDlls,
                            ValueType = "REG_SZ",
                            Significance = "AppInit_DLLs injection (persistence/code injection)"
                        });
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void CollectShellExtensions()
        {
            // Context menu handlers registered for all file types; each handler subkey is reported
            // by its default value.
            string path = @"SOFTWARE\Classes\*\shellex\ContextMenuHandlers";

            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) return;

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey shellKey = key.OpenSubKey(subKeyName);
                        // GetValue(null) reads the key's default value; if the subkey could not be
                        // opened the null-conditional yields null and the entry is skipped below.
                        string clsid = shellKey?.GetValue(null) as string;

                        if (!string.IsNullOrEmpty(clsid))
                        {
                            _artifacts.Add(new RegistryArtifact
                            {
                                HivePath = "HKLM",
                                KeyPath = $@"{path}\{subKeyName}",
                                ValueName = "(Default)",
                                ValueData = clsid,
                                ValueType = "REG_SZ",
                                Significance = "Shell extension handler"
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CollectScheduledTaskEntries()
        {
            // Each subkey under Tasks is one cached task; its Path value is recorded, empty if
            // absent, so every readable task subkey yields an artifact.
            string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tasks";

            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) return;

                foreach (string taskId in key.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey taskKey = key.OpenSubKey(taskId);
                        if (taskKey == null) continue;

                        string taskPath = taskKey.GetValue("Path") as string ?? string.Empty;
                        byte[] actionsBytes = taskKey.GetValue("Actions") as byte[];
                        string actionsStr = actionsBytes != null
                            ? Encoding.Unicode.GetString(actionsBytes)
                            : string.Empty;

                        _artifacts.Add(new RegistryArtifact
                        {
                            HivePath = "HKLM",
                            KeyPath = $@"{path}\{taskId}",
                            ValueName = "Path",
                            ValueData = taskPath,
                            ValueType = "REG_SZ",
                            Significance = "Scheduled task (persistence)"
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every subkey name under Browser Helper Objects is recorded as is; nothing inside the
        /// subkeys is read.
        /// </summary>
        private void CollectBrowserHelperObjects()
        {
            string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";

            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) return;

                foreach (string clsid in key.GetSubKeyNames())
                {
                    _artifacts.Add(new RegistryArtifact
                    {
                        HivePath = "HKLM",
                        KeyPath = $@"{path}\{clsid}",
                        ValueName = "CLSID",
                        ValueData = clsid,
                        ValueType = "REG_SZ",
                        Significance = "Browser Helper Object (persistence/adware)"
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks a fixed list of machine-wide InprocServer32 paths, then every CLSID under the
        /// current user's Classes that has an InprocServer32 default value.
        /// </summary>
        private void CollectCOMHijackTargets()
        {
            // Common COM hijack targets
            string[] commonClsidPaths = new[]
            {
                @"SOFTWARE\Classes\CLSID\{B5F8350B-0548-48B1-A6EE-88BD00B4A5E7}\InprocServer32",
                @"SOFTWARE\Classes\CLSID\{CEFF45EE-C862-41DE-AE87-2EA707C4B35A}\InprocServer32",
                @"SOFTWARE\Classes\CLSID\{E6EF7B1E-4E5A-4C9A-85F4-306B1A8B5D7F}\InprocServer32",
            };

            // Each fixed path is tried on its own, so a missing CLSID key only skips that entry.
            foreach (string path in commonClsidPaths)
            {
                try
                {
                    using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
                    if (key == null) continue;

                    // The default value of an InprocServer32 key holds the server DLL path, which
                    // is what gets recorded.
                    string dllPath = key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(dllPath))
                    {
                        _artifacts.Add(new RegistryArtifact
                        {
                            HivePath = "HKLM",
                            KeyPath = path,
                            ValueName = "(Default)",
                            ValueData = dllPath,
                            ValueType = "REG_SZ",
                            Significance = "COM object hijack target"
                        });
                    }
                }
                catch (Exception)
                {
                }
            }

            // Check HKCU COM objects (potential user-level hijacking)
            string hkcuClsid = @"SOFTWARE\Classes\CLSID";
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(hkcuClsid);
                if (key != null)
                {
                    // Every CLSID in the user's hive with a non-empty InprocServer32 default is
                    // recorded, not only the ones listed above, so this part can produce many
                    // entries.
                    foreach (string clsid in key.GetSubKeyNames())
                    {
                        try
                        {
                            using RegistryKey clsidKey = key.OpenSubKey(clsid + @"\InprocServer32");
                            if (clsidKey == null) continue;

                            string dllPath = clsidKey.GetValue(null) as string;
                            if (!string.IsNullOrEmpty(dllPath))
                            {
                                _artifacts.Add(new RegistryArtifact
                                {
                                    HivePath = "HKCU",
                                    KeyPath = hkcuClsid + @"\" + clsid + @"\InprocServer32",
                                    ValueName = "(Default)",
                                    ValueData = dllPath,
                                    ValueType = "REG_SZ",
                                    Significance = "HKCU COM object (potential hijack)"
                                });
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// BootExecute is read as a multi-string; each string in it becomes its own artifact under
        /// the same key path.
        /// </summary>
        private void CollectBootExecute()
        {
            string path = @"SYSTEM\CurrentControlSet\Control\Session Manager";

            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) return;

                // A missing value, or one that is not a string array, gives null and adds nothing.
                string[] bootExecute = key.GetValue("BootExecute") as string[];
                if (bootExecute != null)
                {
                    foreach (string entry in bootExecute)
                    {
                        _artifacts.Add(new RegistryArtifact
                        {
                            HivePath = "HKLM",
                            KeyPath = path,
                            ValueName = "BootExecute",
                            ValueData = entry,
                            ValueType = "REG_MULTI_SZ",
                            Significance = "Boot execute entry (early persistence)"
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region User Activity / MRU

        /// <summary>
        /// Dumps every value of RunMRU as is through EnumerateKeyValues.
        /// </summary>
        private void CollectMruLists()
        {
            // RunMRU - recently executed commands
            EnumerateKeyValues(
                @"HKCU",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\RunMRU",
                "RunMRU - recently executed commands");
        }

        private void CollectTypedUrls()
        {
            // The two browsers' keys are read independently; a missing key for either one just
            // adds nothing.
            EnumerateKeyValues(
                @"HKCU",
                @"SOFTWARE\Microsoft\Internet Explorer\TypedURLs",
                "Internet Explorer typed URLs");

            EnumerateKeyValues(
                @"HKCU",
                @"SOFTWARE\Microsoft\Edge\TypedURLs",
                "Edge typed URLs");
        }

        private void CollectTypedPaths()
        {
            EnumerateKeyValues(
                @"HKCU",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths",
                "Explorer typed paths");
        }

        /// <summary>
        /// Reads the Count subkey under each UserAssist GUID subkey and turns every value into an
        /// artifact whose name is ROT13-decoded and whose data is a run count and last run time
        /// taken from the binary value.
        /// </summary>
        private void CollectUserAssist()
        {
            string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";

            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(path);
                if (key == null) return;

                foreach (string guid in key.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey count = key.OpenSubKey(guid + @"\Count");
                        // GUID subkeys without a Count subkey are skipped.
                        if (count == null) continue;

                        foreach (string valueName in count.GetValueNames())
                        {
                            // UserAssist values are ROT13-encoded
                            string decodedName = Rot13Decode(valueName);
                            object rawValue = count.GetValue(valueName);
                            string valueDataStr = string.Empty;

                            // Values shorter than 16 bytes, or not binary, still produce an
                            // artifact but with empty ValueData.
                            if (rawValue is byte[] dataBytes && dataBytes.Length >= 16)
                            {
                                // The run count is the 32-bit integer at byte offset 4, read in
                                // the machine's byte order.
                                int runCount = BitConverter.ToInt32(dataBytes, 4);
                                long lastRunFileTime = 0;

                                // 72-byte entries carry the last run time at offset 60
                                if (dataBytes.Length >= 72)
                                {
                                    // For data of 72 bytes or more the 64-bit FILETIME at offset
                                    // 60 is read; shorter data leaves it 0, so LastRun stays
                                    // empty.
                                    lastRunFileTime = BitConverter.ToInt64(dataBytes, 60);
                                }

                                string lastRun = string.Empty;
                                // Only positive FILETIMEs are converted; zero or negative ones
                                // leave LastRun empty.
                                if (lastRunFileTime > 0)
                                {
                                    try
                                    {
                                        // FromFileTimeUtc throws for values beyond its range; that
                                        // is caught below, so LastRun stays empty while the rest
                                        // of the entry is still recorded.
                                        lastRun = DateTime.FromFileTimeUtc(lastRunFileTime).ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                    catch (ArgumentOutOfRangeException)
                                    {
                                    }
                                }

                                // For example, a run count of 5 with no usable time gives
                                // "RunCount=5, LastRun=".
                                valueDataStr = $"RunCount={runCount}, LastRun={lastRun}";
                            }

                            // ValueType is labelled REG_BINARY whatever kind the value actually
                            // had.
                            _artifacts.Add(new RegistryArtifact
                            {
                                HivePath = "HKCU",
                                KeyPath = $@"{path}\{guid}\Count",
                                ValueName = decodedName,
                                ValueData = valueDataStr,
                                ValueType = "REG_BINARY",
                                Significance = "UserAssist - program execution evidence"
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CollectRecentDocs()
        {
            EnumerateKeyValues(
                @"HKCU",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs",
                "Recently accessed documents");
        }

        private void CollectLastVisitedMRU()
        {
            EnumerateKeyValues(
                @"HKCU",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\LastVisitedPidlMRU",
                "Last visited MRU (file dialog)");
        }

        private void CollectOpenSaveMRU()
        {
            EnumerateKeyValues(
                @"HKCU",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\OpenSavePidlMRU",
                "Open/Save MRU (file dialog)");
        }

        private void CollectComDlg32()
        {
            // Walks the subkeys of OpenSavePidlMRU and dumps each one's values; the top-level
            // values of the same key are handled by CollectOpenSaveMRU.
            string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\OpenSavePidlMRU";

            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(path);
                if (key == null) return;

                foreach (string extension in key.GetSubKeyNames())
                {
                    // The subkey name is used as the extension in the note, so a subkey named docx
                    // gives "Open/Save MRU for .docx files".
                    EnumerateKeyValues(
                        @"HKCU",
                        $@"{path}\{extension}",
                        $"Open/Save MRU for .{extension} files");
                }
            }
            catch (Exception)
            {
            }
        }

        private void CollectWordWheelQuery()
        {
            EnumerateKeyValues(
                @"HKCU",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\WordWheelQuery",
                "Explorer search terms");
        }

        #endregion

        #region Registry Helpers

        /// <summary>
        /// Enumerates all values in a registry key and adds them as forensic artifacts.
        /// </summary>
        private void EnumerateKeyValues(string hive, string keyPath, string significance)
        {
            // Shared helper for the autorun paths and most user-activity collectors; every
            // failure, from opening the hive to reading the key, is swallowed and simply adds
            // nothing.
            try
            {
                RegistryKey baseKey = null;

                // Only the exact labels "HKLM" and "HKCU" are recognised; any other label leaves
                // baseKey null and the method returns without adding anything.
                if (hive == "HKLM")
                {
                    // The base key is opened in the 64-bit view, unlike the collectors that use
                    // Registry.LocalMachine or Registry.CurrentUser directly, so on 64-bit Windows
                    // a 32-bit process reads the native keys here rather than the redirected ones.
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else if (hive == "HKCU")
                {
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                }

                if (baseKey == null) return;

                // The using block disposes the base key on every path out, including the early
                // return when the subkey is missing.
                using (baseKey)
                {
                    using RegistryKey key = baseKey.OpenSubKey(keyPath);
                    if (key == null) return;

                    foreach (string valueName in key.GetValueNames())
                    {
                        // A try per value means one unreadable value is skipped while the rest of
                        // the key is still listed.
                        try
                        {
                            object value = key.GetValue(valueName);
                            string valueData = FormatRegistryValue(value);
                            // The kind is read separately from the value, so ValueType carries the
                            // stored kind's enum name such as String, DWord or Binary.
                            RegistryValueKind valueKind = key.GetValueKind(valueName);

                            _artifacts.Add(new RegistryArtifact
                            {
                                HivePath = hive,
                                KeyPath = keyPath,
                                ValueName = valueName,
                                ValueData = valueData,
                                ValueType = valueKind.ToString(),
                                Significance = significance
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Formats a registry value for display.
        /// </summary>
        private string FormatRegistryValue(object value)
        {
            // Null becomes an empty string, which is what ValueData gets for an absent value.
            if (value == null) return string.Empty;

            if (value is byte[] bytes)
            {
                // Byte arrays become uppercase hex without separators, so bytes 0x01 0xAB give
                // "01AB"; arrays over 256 bytes are cut to their first 256 bytes, 512 hex
                // characters, followed by "...".
                if (bytes.Length <= 256)
                    return BitConverter.ToString(bytes).Replace("-", "");
                return BitConverter.ToString(bytes, 0, 256).Replace("-", "") + "...";
            }

            if (value is string[] strArray)
            {
                // Multi-string values are joined with "; ", so {"a", "b"} becomes "a; b".
                return string.Join("; ", strArray);
            }

            // Everything else uses ToString, so a DWORD of 1 becomes "1" and strings appear as
            // GetValue returned them.
            return value.ToString();
        }

        /// <summary>
        /// ROT13 decoder for UserAssist registry paths.
        /// </summary>
        private string Rot13Decode(string input)
        {
            // Null or empty input is returned as given.
            if (string.IsNullOrEmpty(input))
                return input;

            var result = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                // Each ASCII letter shifts 13 places within its own case, wrapping past z, so
                // "Pnyp" becomes "Calc"; digits, punctuation and non-ASCII characters pass through
                // unchanged, and applying the method twice restores the input.
                if (c >= 'a' && c <= 'z')
                {
                    // The modulo keeps the offset within 0 to 25: 'p' is offset 15, 15 + 13 = 28,
                    // 28 % 26 = 2, which is 'c'.
                    result.Append((char)(((c - 'a' + 13) % 26) + 'a'));
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    result.Append((char)(((c - 'A' + 13) % 26) + 'A'));
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        #endregion
    }
}
