using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Watches the supported browsers' credential stores (cookie, login and key files) and, when
    /// one changes, looks for running non-browser processes whose command line names that store or
    /// its profile folder. A match is reported to the event log and to DefenseGraph as cookie-theft
    /// evidence (MITRE T1539). Observe-only: a command-line match is evidence, not proof that the file was opened,
    /// and nothing is blocked.
    /// </summary>
    public sealed class CookieTheftGuard : IDisposable
    {
        private static readonly HashSet<string> CredentialStoreFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Cookies", "Login Data", "Web Data", "Local State",          // Chromium
            "cookies.sqlite", "logins.json", "key4.db", "key3.db",       // Firefox
        };

        private static readonly HashSet<string> BrowserImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "chrome.exe", "msedge.exe", "brave.exe", "opera.exe", "firefox.exe", "msedgewebview2.exe",
        };

        /// <summary>A store that keeps changing is correlated at most once in this window.</summary>
        private static readonly TimeSpan CorrelationCooldown = TimeSpan.FromSeconds(30);

        private readonly object _lock = new object();
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private readonly Dictionary<string, DateTime> _lastCorrelation = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private int _running;

        public bool IsRunning => Volatile.Read(ref _running) == 1;

        public int ActiveWatcherCount
        {
            get { lock (_lock) return _watchers.Count; }
        }

        public string LastRuntimeError { get; private set; }

        public void Start()
        {
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            lock (_lock)
            {
                LastRuntimeError = null;
                var failures = new List<string>();
                foreach (var (browser, root) in ProfileRoots())
                {
                    if (!Directory.Exists(root)) continue;
                    try
                    {
                        var watcher = new FileSystemWatcher(root)
                        {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                        };
                        watcher.Changed += OnStoreChanged;
                        watcher.Created += OnStoreChanged;
                        watcher.Renamed += OnStoreChanged;
                        watcher.Error += (s, e) => LastRuntimeError = browser + " watcher failed: " + e.GetException()?.Message;
                        watcher.EnableRaisingEvents = true;
                        _watchers.Add(watcher);
                    }
                    catch (Exception ex)
                    {
                        failures.Add(browser + ": " + ex.Message);
                    }
                }

                if (failures.Count > 0)
                    LastRuntimeError = "Some browser credential stores could not be watched (" + string.Join("; ", failures) + ")";
                else if (_watchers.Count == 0)
                    LastRuntimeError = "No supported browser profile was found to watch";
            }
            try { EventLogger.Instance.Info("CookieTheftGuard", "Watching " + ActiveWatcherCount + " browser credential-store location(s)"); } catch { }
        }

        public void Stop()
        {
            lock (_lock)
            {
                foreach (var w in _watchers)
                {
                    try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                }
                _watchers.Clear();
                _lastCorrelation.Clear();
            }
            Interlocked.Exchange(ref _running, 0);
        }

        public void Dispose() => Stop();

        private static IEnumerable<(string Browser, string Root)> ProfileRoots()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return ("Chrome", Path.Combine(local, "Google", "Chrome", "User Data"));
            yield return ("Edge", Path.Combine(local, "Microsoft", "Edge", "User Data"));
            yield return ("Brave", Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"));
            yield return ("Opera", Path.Combine(roaming, "Opera Software", "Opera Stable"));
            yield return ("Firefox", Path.Combine(roaming, "Mozilla", "Firefox", "Profiles"));
        }

        private void OnStoreChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (!IsRunning || string.IsNullOrEmpty(e.FullPath)) return;
                string name = Path.GetFileName(e.FullPath);
                if (!CredentialStoreFiles.Contains(name)) return;

                DateTime now = DateTime.UtcNow;
                lock (_lock)
                {
                    if (_lastCorrelation.TryGetValue(e.FullPath, out var last) && now - last < CorrelationCooldown)
                        return;
                    _lastCorrelation[e.FullPath] = now;
                }

                // The process query can take a while, so it runs off the watcher's callback.
                string path = e.FullPath;
                ThreadPool.QueueUserWorkItem(_ => Correlate(path, name));
            }
            catch { }
        }

        private void Correlate(string storePath, string storeName)
        {
            try
            {
                string profileDir = Path.GetDirectoryName(storePath) ?? string.Empty;
                int selfPid = Environment.ProcessId;
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, Name, CommandLine, ExecutablePath FROM Win32_Process"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        using (mo)
                        {
                            string image = mo["Name"] as string;
                            string commandLine = mo["CommandLine"] as string;
                            int pid = Convert.ToInt32(mo["ProcessId"] ?? 0);
                            if (pid == selfPid || string.IsNullOrEmpty(commandLine) || string.IsNullOrEmpty(image)) continue;
                            if (BrowserImages.Contains(image)) continue;

                            bool namesStore = commandLine.IndexOf(storePath, StringComparison.OrdinalIgnoreCase) >= 0
                                || (profileDir.Length > 0 && commandLine.IndexOf(profileDir, StringComparison.OrdinalIgnoreCase) >= 0
                                    && commandLine.IndexOf(storeName, StringComparison.OrdinalIgnoreCase) >= 0);
                            if (!namesStore) continue;

                            Report(storePath, pid, image, mo["ExecutablePath"] as string, commandLine);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LastRuntimeError = "Process correlation failed: " + ex.GetBaseException().Message;
            }
        }

        private static void Report(string storePath, int pid, string image, string executablePath, string commandLine)
        {
            string shownCommand = commandLine.Length > 300 ? commandLine.Substring(0, 300) + "..." : commandLine;
            string detail = image + " (pid " + pid + ") names browser credential store " + storePath +
                            " in its command line (T1539): " + shownCommand;
            try { EventLogger.Instance.Warning("CookieTheftGuard", detail); } catch { }
            try
            {
                DefenseGraph.AddSignal(!string.IsNullOrEmpty(executablePath) ? executablePath : image, pid, null, null, new DefenseSignal
                {
                    Kind = "CookieTheft",
                    Detector = "CookieTheftGuard",
                    Detail = detail,
                    Severity = Quarivio.Models.ThreatSeverity.High,
                    MitreTechniqueId = "T1539"
                });
            }
            catch { }
        }
    }
}
