/*
 * Finds disposable files on Windows, groups them into cleanup categories, and deletes the ones the
 * caller keeps selected. Scan and ScanAll pass each category to ScanCategory. ScanCategory
 * dispatches to a per-category scanner, which either uses one of two shared directory walkers or
 * enumerates files itself, and builds CleanupItem records with size, label and display category.
 * Clean takes such a list, deletes each selected path through SafeDelete with retries, or empties
 * the recycle bin through the shell API, and totals the outcome in an OptimizationResult. The age
 * and size thresholds set at construction are shared by every scanner. Errors are caught at the
 * file, directory and category levels, so scans return partial results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quarivio.Core.Optimization
{
    /// <summary>
    /// Holds thresholds that are set once in a constructor and read by every scan and delete; no
    /// member changes them afterwards, so one instance filters the same way on every call.
    /// </summary>
    public class DiskCleaner
    {
        private readonly object _lockObject = new object();
        /// <summary>
        /// _prefetchAgeDays is compared with a .pf file's last access time and _logFileAgeDays with
        /// a log's last write time; a file qualifies only when that time is not after now minus the
        /// limit.
        /// </summary>
        private readonly int _prefetchAgeDays;
        private readonly int _logFileAgeDays;
        /// <summary>
        /// Files shorter than this many bytes are skipped by the directory walkers and the
        /// thumbcache loop; at 0 every file passes, because a file length is never negative.
        /// </summary>
        private readonly long _minimumFileSize;
        /// <summary>
        /// SafeDelete makes up to _maxRetryCount attempts and sleeps _retryDelayMs between them, so
        /// the defaults of 3 and 100 give at most two 100 ms pauses per path.
        /// </summary>
        private readonly int _maxRetryCount;
        private readonly int _retryDelayMs;

        // Windows API for emptying the recycle bin
        [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = CharSet.Unicode)]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        /// <summary>
        /// These flags are OR-ed together for SHEmptyRecycleBin to suppress the confirmation
        /// dialog, the progress window and the sound, so emptying needs no user interaction.
        /// </summary>
        private const uint SHERB_NOCONFIRMATION = 0x1;
        private const uint SHERB_NOPROGRESSUI = 0x2;
        private const uint SHERB_NOSOUND = 0x4;

        // Category descriptions for user-friendly names
        private static readonly Dictionary<CleanupCategory, string> CategoryDescriptions = new Dictionary<CleanupCategory, string>
        {
            { CleanupCategory.TempFiles, "User temporary files" },
            { CleanupCategory.BrowserCache, "Browser cache files" },
            { CleanupCategory.RecycleBin, "Recycle Bin contents" },
            { CleanupCategory.WindowsTemp, "Windows temporary files" },
            { CleanupCategory.Thumbnails, "Thumbnail cache" },
            { CleanupCategory.LogFiles, "System and application log files" },
            { CleanupCategory.CrashDumps, "Crash dump files" },
            { CleanupCategory.Prefetch, "Old prefetch files" },
            { CleanupCategory.UpdateCache, "Windows Update cache" }
        };

        /// <summary>
        /// Default thresholds: prefetch files older than 30 days, logs older than 14 days, no size
        /// floor, and three delete attempts 100 ms apart.
        /// </summary>
        public DiskCleaner()
        {
            _prefetchAgeDays = 30;
            _logFileAgeDays = 14;
            _minimumFileSize = 0;
            _maxRetryCount = 3;
            _retryDelayMs = 100;
        }

        /// <summary>
        /// The caller sets the age and size thresholds, while the retry count and delay stay at 3
        /// and 100 ms. Values are not range-checked: a negative age puts the cutoff in the future,
        /// so even freshly written logs qualify.
        /// </summary>
        public DiskCleaner(int prefetchAgeDays, int logFileAgeDays, long minimumFileSize)
        {
            _prefetchAgeDays = prefetchAgeDays;
            _logFileAgeDays = logFileAgeDays;
            _minimumFileSize = minimumFileSize;
            _maxRetryCount = 3;
            _retryDelayMs = 100;
        }

        /// <summary>
        /// Scans for cleanable files across specified categories
        /// </summary>
        public List<CleanupItem> Scan(CleanupCategory[] categories, IProgress<int> progress = null)
        {
            // Runs the requested categories in array order and concatenates their results;
            // categories must be non-null because its Length is read first. A category that
            // appears twice is scanned twice, and its items appear twice.
            var discoveredItems = new List<CleanupItem>();
            var totalSteps = categories.Length;
            var currentStep = 0;

            foreach (var category in categories)
            {
                // A category that throws is dropped with no record, so the result can be partial;
                // the scanners catch their own errors, so this mainly covers anything that escapes
                // them.
                try
                {
                    var categoryItems = ScanCategory(category);
                    discoveredItems.AddRange(categoryItems);
                }
                catch
                {
                    // Continue with other categories if one fails
                }

                currentStep++;
                // Progress is the share of categories finished, truncated to an int: with 9
                // categories, the 3rd step reports 3/9*100 = 33.33, shown as 33, and the last step
                // reports 100. An empty array skips the loop, so no division by zero happens and
                // nothing is reported.
                progress?.Report((int)((double)currentStep / totalSteps * 100));
            }

            return discoveredItems;
        }

        /// <summary>
        /// Scans all available cleanup categories
        /// </summary>
        public List<CleanupItem> ScanAll(IProgress<int> progress = null)
        {
            // Enum.GetValues returns every declared value sorted by underlying value, so the scan
            // follows the enum's numeric order; a value with no scanner yields an empty list
            // through ScanCategory's default arm.
            var allCategories = (CleanupCategory[])Enum.GetValues(typeof(CleanupCategory));
            return Scan(allCategories, progress);
        }

        private List<CleanupItem> ScanCategory(CleanupCategory category)
        {
            // Scan, GetTotalCleanableSize and GetSizeByCategory all dispatch through this switch.
            // A new category needs an arm here. ScanDirectory and ScanDirectoryForPattern fall
            // back to the enum name when CategoryDescriptions has no entry for it.
            return category switch
            {
                CleanupCategory.TempFiles => ScanUserTemp(),
                CleanupCategory.WindowsTemp => ScanWindowsTemp(),
                CleanupCategory.BrowserCache => ScanBrowserCaches(),
                CleanupCategory.RecycleBin => ScanRecycleBin(),
                CleanupCategory.UpdateCache => ScanUpdateCache(),
                CleanupCategory.Thumbnails => ScanThumbnailCache(),
                CleanupCategory.LogFiles => ScanLogFiles(),
                CleanupCategory.CrashDumps => ScanCrashDumps(),
                CleanupCategory.Prefetch => ScanPrefetch(),
                _ => new List<CleanupItem>()
            };
        }

        /// <summary>
        /// Scans user temporary directory
        /// </summary>
        private List<CleanupItem> ScanUserTemp()
        {
            var items = new List<CleanupItem>();
            // Path.GetTempPath gives the current user's temp folder; everything under it,
            // subfolders included, is listed with no age filter.
            var tempPath = Path.GetTempPath();

            ScanDirectory(tempPath, "*.*", items, "User Temp", CleanupCategory.TempFiles);

            return items;
        }

        /// <summary>
        /// Scans Windows temporary directory
        /// </summary>
        private List<CleanupItem> ScanWindowsTemp()
        {
            var items = new List<CleanupItem>();
            // The Temp subfolder of the Windows folder is listed in full with no age filter;
            // ScanDirectory skips any part it cannot read.
            var windowsTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");

            ScanDirectory(windowsTemp, "*.*", items, "Windows Temp", CleanupCategory.WindowsTemp);

            return items;
        }

        /// <summary>
        /// Scans browser cache directories
        /// </summary>
        private List<CleanupItem> ScanBrowserCaches()
        {
            var items = new List<CleanupItem>();
            // Each browser path goes straight to ScanDirectory, which returns quietly when the
            // folder is absent, so a browser that is not installed adds nothing. For Chrome, Edge
            // and Brave, only the Default profile's folders are covered.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Google Chrome
            var chromeCachePaths = new[]
            {
                Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache"),
                Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Code Cache"),
                Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "GPUCache"),
                Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Service Worker", "CacheStorage")
            };

            foreach (var cachePath in chromeCachePaths)
            {
                ScanDirectory(cachePath, "*.*", items, "Chrome Cache", CleanupCategory.BrowserCache);
            }

            // Mozilla Firefox
            var firefoxPath = Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles");
            // Firefox keeps one folder per profile, so the cache2 folder of each profile is
            // walked. An error while listing profiles ends the Firefox part but keeps the items
            // already found and lets the remaining browsers run.
            if (Directory.Exists(firefoxPath))
            {
                try
                {
                    var profiles = Directory.GetDirectories(firefoxPath);
                    foreach (var profile in profiles)
                    {
                        var cachePath = Path.Combine(profile, "cache2");
                        ScanDirectory(cachePath, "*.*", items, "Firefox Cache", CleanupCategory.BrowserCache);
                    }
                }
                catch { }
            }

            // Microsoft Edge
            var edgeCachePaths = new[]
            {
                Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache"),
                Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Code Cache"),
                Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "GPUCache")
            };

            foreach (var cachePath in edgeCachePaths)
            {
                ScanDirectory(cachePath, "*.*", items, "Edge Cache", CleanupCategory.BrowserCache);
            }

            // Opera
            var operaPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Opera Software", "Opera Stable", "Cache");
            // Opera's cache is looked up under roaming application data, while the other browsers
            // here use local application data.
            ScanDirectory(operaPath, "*.*", items, "Opera Cache", CleanupCategory.BrowserCache);

            // Brave
            var bravePath = Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data", "Default", "Cache");
            ScanDirectory(bravePath, "*.*", items, "Brave Cache", CleanupCategory.BrowserCache);

            return items;
        }

        /// <summary>
        /// Scans recycle bin contents
        /// </summary>
        private List<CleanupItem> ScanRecycleBin()
        {
            // Produces one aggregate item per drive instead of one item per file, because Clean
            // empties the bin as a whole.
            var items = new List<CleanupItem>();

            try
            {
                // Scan recycle bin on all fixed drives
                var fixedDrives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed);

                foreach (var drive in fixedDrives)
                {
                    var recycleBinPath = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
                    if (Directory.Exists(recycleBinPath))
                    {
                        try
                        {
                            long totalSize = 0;
                            var fileCount = 0;

                            // Get user-specific recycle bin directories
                            var userDirs = Directory.GetDirectories(recycleBinPath);
                            foreach (var userDir in userDirs)
                            {
                                try
                                {
                                    var files = Directory.GetFiles(userDir, "*.*", SearchOption.AllDirectories);
                                    foreach (var file in files)
                                    {
                                        try
                                        {
                                            var info = new FileInfo(file);
                                            totalSize += info.Length;
                                            fileCount++;
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }

                            // A drive whose bin sums to 0 bytes adds no item, even if it holds
                            // empty files. The item's Path is the bin folder, its LastModified is
                            // the scan time, and the minimum size filter does not apply.
                            if (totalSize > 0)
                            {
                                items.Add(new CleanupItem
                                {
                                    Path = recycleBinPath,
                                    Description = $"Recycle Bin on {drive.Name} ({fileCount} files)",
                                    Category = CategoryDescriptions[CleanupCategory.RecycleBin],
                                    Size = totalSize,
                                    IsSelected = true,
                                    LastModified = DateTime.Now
                                });
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // Recycle bin scan failed
            }

            return items;
        }

        /// <summary>
        /// Scans Windows Update cache
        /// </summary>
        private List<CleanupItem> ScanUpdateCache()
        {
            var items = new List<CleanupItem>();
            var updatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download");

            ScanDirectory(updatePath, "*.*", items, "Windows Update Cache", CleanupCategory.UpdateCache);

            return items;
        }

        /// <summary>
        /// Scans thumbnail cache files
        /// </summary>
        private List<CleanupItem> ScanThumbnailCache()
        {
            var items = new List<CleanupItem>();
            // Only the top level of Explorer's cache folder is searched, for files whose names
            // start with thumbcache_ or iconcache_.
            var thumbCachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer");

            if (Directory.Exists(thumbCachePath))
            {
                try
                {
                    // Thumbcache files
                    var thumbFiles = Directory.GetFiles(thumbCachePath, "thumbcache_*");
                    foreach (var file in thumbFiles)
                    {
                        try
                        {
                            var info = new FileInfo(file);
                            // Thumbcache files must meet the minimum size, but the iconcache loop
                            // below adds every match whatever its size.
                            if (info.Length >= _minimumFileSize)
                            {
                                items.Add(new CleanupItem
                                {
                                    Path = file,
                                    Description = $"Thumbnail cache: {info.Name}",
                                    Category = CategoryDescriptions[CleanupCategory.Thumbnails],
                                    Size = info.Length,
                                    IsSelected = true,
                                    LastModified = info.LastWriteTime
                                });
                            }
                        }
                        catch { }
                    }

                    // Icon cache files
                    var iconFiles = Directory.GetFiles(thumbCachePath, "iconcache_*");
                    foreach (var file in iconFiles)
                    {
                        try
                        {
                            var info = new FileInfo(file);
                            items.Add(new CleanupItem
                            {
                                Path = file,
                                Description = $"Icon cache: {info.Name}",
                                Category = CategoryDescriptions[CleanupCategory.Thumbnails],
                                Size = info.Length,
                                IsSelected = true,
                                LastModified = info.LastWriteTime
                            });
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return items;
        }

        /// <summary>
        /// Scans log files based on age
        /// </summary>
        private List<CleanupItem> ScanLogFiles()
        {
            // Collects logs older than _logFileAgeDays from several Windows folders.
            // ScanDirectoryForPattern already returns when a folder is missing, so the Exists
            // checks below only save a call.
            var items = new List<CleanupItem>();
            var windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            // Windows Log directory
            var windowsLogPath = Path.Combine(windowsRoot, "Logs");
            // The Logs folder is searched recursively, so its subfolders are included in these two
            // passes as well.
            ScanDirectoryForPattern(windowsLogPath, "*.log", items, "Windows Log", CleanupCategory.LogFiles, _logFileAgeDays);
            ScanDirectoryForPattern(windowsLogPath, "*.etl", items, "Windows ETL Log", CleanupCategory.LogFiles, _logFileAgeDays);

            // CBS logs
            var eventLogPath = Path.Combine(windowsLogPath, "CBS");
            if (Directory.Exists(eventLogPath))
            {
                ScanDirectoryForPattern(eventLogPath, "*.log", items, "CBS Log", CleanupCategory.LogFiles, _logFileAgeDays);
            }

            var dismLogPath = Path.Combine(windowsLogPath, "DISM");
            if (Directory.Exists(dismLogPath))
            {
                ScanDirectoryForPattern(dismLogPath, "*.log", items, "DISM Log", CleanupCategory.LogFiles, _logFileAgeDays);
            }

            // Windows Error Reporting
            var werPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "WER");
            if (Directory.Exists(werPath))
            {
                // Error reports are taken in full with no age limit, unlike the other log sources
                // here.
                ScanDirectory(werPath, "*.*", items, "Windows Error Reports", CleanupCategory.LogFiles);
            }

            // IIS/System logs (if exists)
            var systemLogPath = Path.Combine(windowsRoot, "System32", "LogFiles");
            if (Directory.Exists(systemLogPath))
            {
                ScanDirectoryForPattern(systemLogPath, "*.log", items, "IIS/System Log", CleanupCategory.LogFiles, _logFileAgeDays);
            }

            return items;
        }

        /// <summary>
        /// Scans crash dump files
        /// </summary>
        private List<CleanupItem> ScanCrashDumps()
        {
            var items = new List<CleanupItem>();
            var windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            // Minidump directory
            var crashDumpPath = Path.Combine(windowsRoot, "Minidump");
            // Only *.dmp files are taken from the Minidump, CrashDumps and LiveKernelReports
            // trees, and none of them has an age limit.
            ScanDirectory(crashDumpPath, "*.dmp", items, "Minidump", CleanupCategory.CrashDumps);

            // User crash dumps
            var userLocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var userCrashPath = Path.Combine(userLocalData, "CrashDumps");
            ScanDirectory(userCrashPath, "*.dmp", items, "Local Crash Dump", CleanupCategory.CrashDumps);

            // Full memory dump
            var perUserDumpPath = Path.Combine(windowsRoot, "MEMORY.DMP");
            // The full memory dump sits directly in the Windows folder and becomes one item
            // without a size filter.
            if (File.Exists(perUserDumpPath))
            {
                try
                {
                    var info = new FileInfo(perUserDumpPath);
                    items.Add(new CleanupItem
                    {
                        Path = perUserDumpPath,
                        Description = "Full memory dump",
                        Category = CategoryDescriptions[CleanupCategory.CrashDumps],
                        Size = info.Length,
                        IsSelected = true,
                        LastModified = info.LastWriteTime
                    });
                }
                catch { }
            }

            // LiveKernelReports
            var liveReportPath = Path.Combine(windowsRoot, "LiveKernelReports");
            ScanDirectory(liveReportPath, "*.dmp", items, "Live Kernel Dump", CleanupCategory.CrashDumps);

            return items;
        }

        /// <summary>
        /// Scans prefetch files older than specified age
        /// </summary>
        private List<CleanupItem> ScanPrefetch()
        {
            var items = new List<CleanupItem>();
            var prefetchPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");

            if (Directory.Exists(prefetchPath))
            {
                try
                {
                    // Prefetch age is judged by last access time, while the item records last
                    // write time. With the default of 30 days, a file last accessed 40 days ago
                    // qualifies and one accessed 10 days ago does not.
                    var cutoffDate = DateTime.Now.AddDays(-_prefetchAgeDays);
                    var pfFiles = Directory.GetFiles(prefetchPath, "*.pf");

                    foreach (var file in pfFiles)
                    {
                        try
                        {
                            var info = new FileInfo(file);
                            if (info.LastAccessTime < cutoffDate)
                            {
                                items.Add(new CleanupItem
                                {
                                    Path = file,
                                    Description = $"Prefetch file: {info.Name}",
                                    Category = CategoryDescriptions[CleanupCategory.Prefetch],
                                    Size = info.Length,
                                    IsSelected = true,
                                    LastModified = info.LastWriteTime
                                });
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Downloaded program files
            var tifPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Downloaded Program Files");
            // These two folders are filed under the Prefetch category and walked in full, with no
            // prefetch age limit and the *.* pattern.
            ScanDirectory(tifPath, "*.*", items, "Downloaded Program File", CleanupCategory.Prefetch);

            // Font cache
            var fontCachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ServiceProfiles", "LocalService", "AppData", "Local", "FontCache");
            ScanDirectory(fontCachePath, "*.*", items, "Font Cache", CleanupCategory.Prefetch);

            return items;
        }

        /// <summary>
        /// Scans a directory and adds found files to the items list
        /// </summary>
        private void ScanDirectory(string directory, string pattern, List<CleanupItem> items, string descriptionPrefix, CleanupCategory category)
        {
            // Shared walker: each file in the folder tree that meets the size floor becomes a
            // selected item labelled with the prefix, a colon and the file name.
            if (!Directory.Exists(directory))
                return;

            try
            {
                // EnumerateFiles yields lazily, so an unreadable subfolder met during the loop
                // throws out of the foreach into the outer catch. Items added before that point
                // stay in the list, and the rest of that tree is not walked.
                var files = Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    try
                    {
                        var info = new FileInfo(file);

                        // Apply minimum size filter
                        if (info.Length < _minimumFileSize)
                            continue;

                        // Category holds the display text from CategoryDescriptions, not the enum
                        // value; Clean compares this text to recognise recycle-bin items.
                        items.Add(new CleanupItem
                        {
                            Path = file,
                            Description = $"{descriptionPrefix}: {info.Name}",
                            Category = CategoryDescriptions.ContainsKey(category) ? CategoryDescriptions[category] : category.ToString(),
                            Size = info.Length,
                            IsSelected = true,
                            LastModified = info.LastWriteTime
                        });
                    }
                    catch
                    {
                        // Skip files that can't be accessed
                    }
                }
            }
            catch
            {
                // Skip directories that can't be accessed
            }
        }

        /// <summary>
        /// Scans a directory for files matching a pattern that are older than specified days
        /// </summary>
        private void ScanDirectoryForPattern(string directory, string pattern, List<CleanupItem> items,
            string descriptionPrefix, CleanupCategory category, int maxAgeDays)
        {
            // Same walk as ScanDirectory, with an added test on last write time.
            if (!Directory.Exists(directory))
                return;

            try
            {
                // The cutoff is computed once per call, and a file written exactly at the cutoff
                // still qualifies because only later times are skipped. With 14 days, a file last
                // written 20 days ago is kept and one written 3 days ago is skipped.
                var cutoffDate = DateTime.Now.AddDays(-maxAgeDays);
                var files = Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    try
                    {
                        var info = new FileInfo(file);

                        // Skip files that are too recent
                        if (info.LastWriteTime > cutoffDate)
                            continue;

                        // Apply minimum size filter
                        if (info.Length < _minimumFileSize)
                            continue;

                        items.Add(new CleanupItem
                        {
                            Path = file,
                            Description = $"{descriptionPrefix}: {info.Name}",
                            Category = CategoryDescriptions.ContainsKey(category) ? CategoryDescriptions[category] : category.ToString(),
                            Size = info.Length,
                            IsSelected = true,
                            LastModified = info.LastWriteTime
                        });
                    }
                    catch
                    {
                        // Skip files that can't be accessed
                    }
                }
            }
            catch
            {
                // Skip directories that can't be accessed
            }
        }

        /// <summary>
        /// Cleans the specified cleanup items
        /// </summary>
        public OptimizationResult Clean(List<CleanupItem> items, IProgress<int> progress = null)
        {
            // Only selected items are processed, and ItemsFound counts those items rather than the
            // whole list.
            var result = new OptimizationResult();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var selectedItems = items.Where(i => i.IsSelected).ToList();
            result.ItemsFound = selectedItems.Count;

            var totalSteps = selectedItems.Count;
            var currentStep = 0;

            foreach (var item in selectedItems)
            {
                try
                {
                    // Recycle-bin items are recognised by their description text.
                    // EmptyRecycleBinSafe passes a null root path, which the shell applies to
                    // every drive, so each recycle-bin item in the list makes that same call.
                    if (item.Category == CategoryDescriptions[CleanupCategory.RecycleBin])
                    {
                        // Special handling for recycle bin
                        EmptyRecycleBinSafe();
                        result.ItemsCleaned++;
                        result.SpaceSaved += item.Size;
                        result.Details.Add($"Emptied Recycle Bin: {FormatSize(item.Size)}");
                    }
                    else
                    {
                        // SpaceSaved adds the size recorded at scan time; the file is not measured
                        // again before deletion.
                        if (SafeDelete(item.Path))
                        {
                            result.ItemsCleaned++;
                            result.SpaceSaved += item.Size;
                            result.Details.Add($"Deleted: {item.Path}");
                        }
                        else
                        {
                            // A failed delete is written back onto the caller's item, so the list
                            // passed in shows which entries remained. This includes paths that no
                            // longer existed, for which SafeDelete also returns false.
                            item.IsLocked = true;
                            item.ErrorMessage = "File is locked or in use";
                            result.ErrorCount++;
                            result.Errors.Add($"Failed to delete: {item.Path}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything thrown while handling one item so that the remaining items
                    // still run; SafeDelete itself returns false instead of throwing.
                    result.ErrorCount++;
                    result.Errors.Add($"Error deleting {item.Path}: {ex.Message}");
                }

                currentStep++;
                // Same truncated percentage as in Scan, over the selected items; an empty
                // selection skips the loop and reports nothing.
                progress?.Report((int)((double)currentStep / totalSteps * 100));
            }

            sw.Stop();
            // The measured time covers both the selection filter and the delete loop.
            result.Duration = sw.Elapsed;

            return result;
        }

        /// <summary>
        /// Gets the total size of all cleanable items
        /// </summary>
        public long GetTotalCleanableSize()
        {
            // Runs a full scan of every category to produce one sum, so each call costs as much as
            // ScanAll; a category that throws adds nothing.
            var totalSize = 0L;

            foreach (var category in (CleanupCategory[])Enum.GetValues(typeof(CleanupCategory)))
            {
                try
                {
                    var items = ScanCategory(category);
                    totalSize += items.Sum(i => i.Size);
                }
                catch { }
            }

            return totalSize;
        }

        /// <summary>
        /// Gets the size breakdown by category
        /// </summary>
        public Dictionary<CleanupCategory, long> GetSizeByCategory()
        {
            // Every enum value gets an entry, set to 0 when its scan throws or finds nothing, so
            // callers can index any category without checking for the key.
            var result = new Dictionary<CleanupCategory, long>();

            foreach (var category in (CleanupCategory[])Enum.GetValues(typeof(CleanupCategory)))
            {
                try
                {
                    var items = ScanCategory(category);
                    result[category] = items.Sum(i => i.Size);
                }
                catch
                {
                    result[category] = 0;
                }
            }

            return result;
        }

        /// <summary>
        /// Safely deletes a file or directory with retry logic
        /// </summary>
        private bool SafeDelete(string filePath)
        {
            // Attempts run from 0 to _maxRetryCount-1. Access-denied and I/O errors sleep and
            // retry until the last attempt, which returns false; with the defaults, a locked file
            // costs three attempts and about 200 ms.
            for (int i = 0; i < _maxRetryCount; i++)
            {
                try
                {
                    // The same routine handles files and folders. A path that exists as neither
                    // returns false on the first attempt, with no retry.
                    if (File.Exists(filePath))
                    {
                        // Remove read-only attribute if present
                        var attributes = File.GetAttributes(filePath);
                        // File.Delete refuses read-only files, so the read-only flag is cleared
                        // first and the other attributes are kept.
                        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                        }

                        File.Delete(filePath);
                        return true;
                    }
                    else if (Directory.Exists(filePath))
                    {
                        // Removes the folder together with everything inside it.
                        Directory.Delete(filePath, recursive: true);
                        return true;
                    }

                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    if (i == _maxRetryCount - 1)
                        return false;

                    Thread.Sleep(_retryDelayMs);
                }
                catch (IOException)
                {
                    if (i == _maxRetryCount - 1)
                        return false;

                    Thread.Sleep(_retryDelayMs);
                }
                catch
                {
                    // Any other exception type ends the attempts at once, with no retry.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Safely empties the recycle bin using Windows API
        /// </summary>
        private void EmptyRecycleBinSafe()
        {
            try
            {
                // Both the window handle and the root path are null. Exceptions from the call are
                // swallowed and its result code is not read, so the caller cannot tell what was
                // emptied.
                SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
            }
            catch
            {
                // API call failed
            }
        }

        /// <summary>
        /// Formats file size into human-readable format
        /// </summary>
        public static string FormatSize(long bytes)
        {
            // Divides by 1024 while the value is at least 1024 and a larger unit remains: 1536
            // becomes 1.5 KB and 1073741824 becomes 1 GB. Past TB the number keeps growing, so
            // 2^50 bytes gives 1024 TB, and a negative input skips the loop and stays in bytes.
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;

            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            // The 0.## format keeps up to two decimals and drops trailing zeros, so 1.50 prints as
            // 1.5 and 2.00 as 2; the current culture's decimal separator is used.
            return $"{size:0.##} {sizes[order]}";
        }
    }
}
