using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Quarivio.Core.Privacy
{
    /// <summary>
    /// Observes webcam and microphone use through the Windows capability consent store, where
    /// Windows records, per desktop application, when it last started and stopped using each
    /// device (a stop time of zero means it is using it now). Each new use is raised once as a
    /// CameraAccessed event; nothing is blocked.
    /// </summary>
    public sealed class CameraGuard
    {
        private const string ConsentStoreKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";
        private const int PollIntervalMs = 3000;

        private static readonly (string Capability, string DeviceType)[] Capabilities =
        {
            ("webcam", "camera"),
            ("microphone", "microphone"),
        };

        /// <summary>Applications whose device use is expected (conferencing, browsers, capture tools).</summary>
        private static readonly HashSet<string> KnownApplications = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Teams", "ms-teams", "Zoom", "Skype", "Discord", "slack", "webexmta", "CiscoCollabHost",
            "chrome", "msedge", "firefox", "brave", "opera", "obs64", "obs32", "WindowsCamera",
        };

        private readonly object _lock = new object();
        // Device + application path -> the LastUsedTimeStart already reported.
        private readonly Dictionary<string, long> _reported = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private Timer _timer;
        private int _polling;

        public event EventHandler<CameraAccessEvent> CameraAccessed;

        public bool IsMonitoring { get; private set; }

        /// <summary>
        /// An observation names a real process only when it has a non-blank plain image name and a
        /// process id above zero; consent entries whose application is no longer running have none.
        /// </summary>
        public static bool IsValidObservedIdentity(string processName, int processId)
        {
            if (processId <= 0 || string.IsNullOrWhiteSpace(processName)) return false;
            foreach (char c in processName)
            {
                if (char.IsControl(c) || c == '\\' || c == '/') return false;
            }
            return true;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (IsMonitoring) return;
                using (var key = Registry.CurrentUser.OpenSubKey(ConsentStoreKey))
                {
                    if (key == null)
                        throw new InvalidOperationException("The Windows capability consent store is not available on this system.");
                }
                _reported.Clear();
                _timer = new Timer(_ => Poll(), null, 0, PollIntervalMs);
                IsMonitoring = true;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                try { _timer?.Dispose(); } catch { }
                _timer = null;
                IsMonitoring = false;
            }
        }

        private void Poll()
        {
            if (Interlocked.Exchange(ref _polling, 1) == 1) return;
            try
            {
                foreach (var (capability, deviceType) in Capabilities)
                {
                    using (var nonPackaged = Registry.CurrentUser.OpenSubKey(ConsentStoreKey + "\\" + capability + "\\NonPackaged"))
                    {
                        if (nonPackaged == null) continue;
                        foreach (string appKeyName in nonPackaged.GetSubKeyNames())
                        {
                            using (var appKey = nonPackaged.OpenSubKey(appKeyName))
                            {
                                if (appKey == null) continue;
                                long start = ReadQword(appKey, "LastUsedTimeStart");
                                long stop = ReadQword(appKey, "LastUsedTimeStop");
                                string id = capability + "|" + appKeyName;
                                bool inUse = start > 0 && stop == 0;
                                if (!inUse) continue;

                                lock (_lock)
                                {
                                    if (!IsMonitoring) return;
                                    if (_reported.TryGetValue(id, out var seen) && seen == start) continue;
                                    _reported[id] = start;
                                }

                                // The consent store writes the image path with '#' for '\'.
                                string path = appKeyName.Replace('#', '\\');
                                Raise(path, deviceType, start);
                            }
                        }
                    }
                }
            }
            catch { }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        private void Raise(string imagePath, string deviceType, long startFileTime)
        {
            string name = Path.GetFileNameWithoutExtension(imagePath);
            int pid = FindProcessId(name, imagePath);
            var ev = new CameraAccessEvent
            {
                ProcessName = name,
                ProcessId = pid,
                ProcessPath = imagePath,
                DeviceType = deviceType,
                EvidenceKind = "consent_store_in_use",
                IsWhitelisted = KnownApplications.Contains(name),
            };
            try { ev.AccessTime = DateTime.FromFileTimeUtc(startFileTime); } catch { }
            try { CameraAccessed?.Invoke(this, ev); } catch { }
        }

        /// <summary>
        /// Finds the running process for the recorded image: same name and, where the image path
        /// can be read, the same path. Zero when none is running.
        /// </summary>
        private static int FindProcessId(string name, string imagePath)
        {
            int fallback = 0;
            Process[] candidates;
            try { candidates = Process.GetProcessesByName(name); }
            catch { return 0; }
            foreach (var p in candidates)
            {
                try
                {
                    string file = null;
                    try { file = p.MainModule?.FileName; } catch { }
                    if (file != null && string.Equals(file, imagePath, StringComparison.OrdinalIgnoreCase))
                        return p.Id;
                    if (file == null && fallback == 0) fallback = p.Id;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return fallback;
        }

        private static long ReadQword(RegistryKey key, string name)
        {
            try
            {
                object v = key.GetValue(name);
                return v is long l ? l : v is int i ? i : 0;
            }
            catch { return 0; }
        }
    }
}
