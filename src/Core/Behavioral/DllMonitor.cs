using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Detects DLL sideloading by enumerating loaded DLLs in running processes
    /// and checking for DLLs loaded from non-standard paths (application directory
    /// instead of system directory).
    /// </summary>
    public class DllMonitor
    {
        /// <summary>
        /// Map of well-known DLL names to their expected system paths.
        /// If a DLL is loaded from a path other than these, it's suspicious.
        /// </summary>
        private readonly Dictionary<string, List<string>> _legitimatePaths;

        /// <summary>
        /// System directory path for comparison.
        /// </summary>
        private readonly string _systemDir;
        /// <summary>
        /// All directory fields are lowercase, so later prefix and equality checks work on
        /// lowercase paths.
        /// </summary>
        private readonly string _sysWow64Dir;
        private readonly string _windowsDir;

        // Windows API imports
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(
            uint dwDesiredAccess,
            bool bInheritHandle,
            int dwProcessId);

        /// <summary>
        /// Closes the handle returned by OpenProcess; ScanProcess calls this in a finally block so
        /// every handle is released.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumProcessModulesEx(
            IntPtr hProcess,
            [Out] IntPtr[] lphModule,
            int cb,
            out int lpcbNeeded,
            uint dwFilterFlag);

        [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int GetModuleFileNameExW(
            IntPtr hProcess,
            IntPtr hModule,
            [Out] char[] lpFilename,
            int nSize);

        /// <summary>
        /// Both access rights are needed, because module enumeration and file name lookup read the
        /// target's memory.
        /// </summary>
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint PROCESS_VM_READ = 0x0010;
        public DllMonitor()
        {
            _systemDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLowerInvariant();
            // This is built from the Windows folder, because the System folder from a 32-bit
            // process may already point to SysWOW64.
            _sysWow64Dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "SysWOW64").ToLowerInvariant();
            _windowsDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows).ToLowerInvariant();
            _legitimatePaths = BuildLegitimatePathMap();
        }

        /// <summary>
        /// Builds a dictionary mapping well-known DLL names to their expected system paths.
        /// </summary>
        private Dictionary<string, List<string>> BuildLegitimatePathMap()
        {
            // Lookups ignore case, so the mixed-case names from module paths still match.
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // These DLLs should always be loaded from system directory
            AddLegitimate(map, "dwmapi.dll", _systemDir);
            AddLegitimate(map, "version.dll", _systemDir);
            AddLegitimate(map, "dbghelp.dll", _systemDir);
            AddLegitimate(map, "dbgcore.dll", _systemDir);
            AddLegitimate(map, "winmm.dll", _systemDir);
            AddLegitimate(map, "winhttp.dll", _systemDir);
            AddLegitimate(map, "wininet.dll", _systemDir);
            AddLegitimate(map, "winspool.drv", _systemDir);
            AddLegitimate(map, "cryptsp.dll", _systemDir);
            AddLegitimate(map, "cryptbase.dll", _systemDir);
            AddLegitimate(map, "mswsock.dll", _systemDir);
            AddLegitimate(map, "dwrite.dll", _systemDir);
            AddLegitimate(map, "d3d9.dll", _systemDir);
            AddLegitimate(map, "d3d11.dll", _systemDir);
            AddLegitimate(map, "dxgi.dll", _systemDir);
            AddLegitimate(map, "dsound.dll", _systemDir);
            AddLegitimate(map, "xinput1_3.dll", _systemDir);
            AddLegitimate(map, "xinput1_4.dll", _systemDir);
            AddLegitimate(map, "xinput9_1_0.dll", _systemDir);
            AddLegitimate(map, "msimg32.dll", _systemDir);
            AddLegitimate(map, "oleaut32.dll", _systemDir);
            AddLegitimate(map, "propsys.dll", _systemDir);
            AddLegitimate(map, "profapi.dll", _systemDir);
            AddLegitimate(map, "sspicli.dll", _systemDir);
            AddLegitimate(map, "setupapi.dll", _systemDir);
            AddLegitimate(map, "shcore.dll", _systemDir);
            AddLegitimate(map, "wtsapi32.dll", _systemDir);
            AddLegitimate(map, "iphlpapi.dll", _systemDir);
            AddLegitimate(map, "userenv.dll", _systemDir);
            AddLegitimate(map, "uxtheme.dll", _systemDir);
            AddLegitimate(map, "comctl32.dll", _systemDir);
            AddLegitimate(map, "msvcrt.dll", _systemDir);
            AddLegitimate(map, "crypt32.dll", _systemDir);
            AddLegitimate(map, "wintrust.dll", _systemDir);
            AddLegitimate(map, "imagehlp.dll", _systemDir);
            AddLegitimate(map, "ncrypt.dll", _systemDir);
            AddLegitimate(map, "bcrypt.dll", _systemDir);
            AddLegitimate(map, "bcryptprimitives.dll", _systemDir);
            AddLegitimate(map, "cabinet.dll", _systemDir);
            AddLegitimate(map, "msi.dll", _systemDir);
            AddLegitimate(map, "netapi32.dll", _systemDir);
            AddLegitimate(map, "samcli.dll", _systemDir);
            AddLegitimate(map, "sxs.dll", _systemDir);
            AddLegitimate(map, "fltlib.dll", _systemDir);
            AddLegitimate(map, "ntmarta.dll", _systemDir);
            AddLegitimate(map, "powrprof.dll", _systemDir);
            AddLegitimate(map, "edputil.dll", _systemDir);
            AddLegitimate(map, "amsi.dll", _systemDir);
            AddLegitimate(map, "wldp.dll", _systemDir);
            AddLegitimate(map, "dpapi.dll", _systemDir);
            AddLegitimate(map, "msasn1.dll", _systemDir);
            AddLegitimate(map, "rsaenh.dll", _systemDir);
            AddLegitimate(map, "npmproxy.dll", _systemDir);
            AddLegitimate(map, "nlaapi.dll", _systemDir);
            AddLegitimate(map, "dhcpcsvc.dll", _systemDir);
            AddLegitimate(map, "dhcpcsvc6.dll", _systemDir);
            AddLegitimate(map, "winnsi.dll", _systemDir);
            AddLegitimate(map, "dnsapi.dll", _systemDir);

            // 32-bit versions in SysWOW64
            var sysWow64Entries = map.Keys.ToList();
            foreach (var dll in sysWow64Entries)
            {
                AddLegitimate(map, dll, _sysWow64Dir);
            }

            return map;
        }

        private void AddLegitimate(Dictionary<string, List<string>> map, string dllName, string directory)
        {
            if (!map.ContainsKey(dllName))
            {
                map[dllName] = new List<string>();
            }
            // Full paths are stored in lowercase; comparisons against them also ignore case.
            var path = Path.Combine(directory, dllName).ToLowerInvariant();
            // Guards against adding the same path twice when a name is registered more than once.
            if (!map[dllName].Contains(path))
            {
                map[dllName].Add(path);
            }
        }

        /// <summary>
        /// Scans all loaded DLLs in the specified process for DLL sideloading indicators.
        /// </summary>
        /// <param name="pid">Process ID to scan.</param>
        /// <returns>List of suspicious DLL load events.</returns>
        public List<DllLoadEvent> ScanProcess(int pid)
        {
            var events = new List<DllLoadEvent>();

            // A failed open, such as access denied or a process that has exited, returns an empty
            // list rather than throwing.
            var hProcess = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
            if (hProcess == IntPtr.Zero)
                return events;

            try
            {
                // Get process name and path for context
                string processName = string.Empty;
                string processPath = string.Empty;
                try
                {
                    using (var proc = Process.GetProcessById(pid))
                    {
                        processName = proc.ProcessName;
                        try
                        {
                            processPath = Path.GetDirectoryName(proc.MainModule.FileName)?.ToLowerInvariant() ?? string.Empty;
                        }
                        catch { }
                    }
                }
                catch
                {
                    // If the process can no longer be resolved by its PID, nothing is reported for
                    // it.
                    return events;
                }

                // Enumerate modules
                var modules = new IntPtr[2048];
                int moduleCount;
                // Filter flag 0x03 requests both 32-bit and 64-bit modules. A process with more
                // than 2048 modules has only the first 2048 examined, which the bound on the loop
                // enforces.
                if (!EnumProcessModulesEx(hProcess, modules, modules.Length * IntPtr.Size, out var bytesNeeded, 0x03))
                    return events; // Enumeration failed

                // bytesNeeded can be larger than the buffer; the loop bound below keeps the index
                // in range.
                moduleCount = bytesNeeded / IntPtr.Size;

                // Paths longer than the buffer come back cut short, so they will not match a
                // legitimate path.
                var pathBuffer = new char[1024];
                for (int i = 0; i < moduleCount && i < modules.Length; i++)
                {
                    if (modules[i] == IntPtr.Zero)
                        continue;

                    var len = GetModuleFileNameExW(hProcess, modules[i], pathBuffer, pathBuffer.Length);
                    if (len <= 0)
                        continue;

                    var dllPath = new string(pathBuffer, 0, len);
                    var dllName = Path.GetFileName(dllPath).ToLowerInvariant();
                    var dllDir = string.Empty;

                    try
                    {
                        // A path that Path cannot parse skips this module instead of aborting the
                        // scan.
                        dllDir = Path.GetDirectoryName(dllPath).ToLowerInvariant();
                    }
                    catch
                    {
                        continue;
                    }

                    bool isSuspicious = false;
                    bool isSideLoaded = false;
                    string reason = string.Empty;

                    // Check if this DLL is known and if its loaded from a legitimate path
                    if (_legitimatePaths.TryGetValue(dllName, out var legitimatePaths))
                    {
                        bool isFromLegitimatePath = false;
                        foreach (var legitPath in legitimatePaths)
                        {
                            if (string.Equals(dllPath, legitPath, StringComparison.OrdinalIgnoreCase))
                            {
                                isFromLegitimatePath = true;
                                break;
                            }
                        }

                        if (!isFromLegitimatePath)
                        {
                            // This DLL is known but loaded from a non-standard location
                            if (!string.IsNullOrEmpty(processPath) &&
                                string.Equals(dllDir, processPath, StringComparison.OrdinalIgnoreCase))
                            {
                                // Loaded from the application's directory - classic sideloading!
                                isSideLoaded = true;
                                isSuspicious = true;
                                reason = "DLL loaded from application directory instead of system directory";
                            }
                            else if (!dllDir.StartsWith(_windowsDir))
                            {
                                // Loaded from somewhere else entirely (not system)
                                isSideLoaded = true;
                                isSuspicious = true;
                                reason = "DLL loaded from non-system path: " + dllDir;
                            }
                        }
                    }

                    // Check digital signature
                    var isSigned = CheckSignature(dllPath);

                    if (isSuspicious || !isSigned)
                    {
                        // Only report if it's suspicious or unsigned
                        if (isSuspicious || isSigned || !dllDir.StartsWith(_windowsDir))
                        {
                            if (string.IsNullOrEmpty(reason) && !isSigned)
                            {
                                reason = "DLL is not digitally signed";
                            }

                            events.Add(new DllLoadEvent
                            {
                                DllPath = dllPath,
                                LoaderProcess = processName,
                                ProcessId = pid,
                                Timestamp = DateTime.UtcNow,
                                IsSigned = isSigned,
                                IsSideLoaded = isSideLoaded,
                                IsSuspicious = isSuspicious && !isSigned,
                                Reason = reason
                            });
                        }
                    }
                }
            }
            finally
            {
                CloseHandle(hProcess);
            }

            return events;
        }

        /// <summary>
        /// Scans all running processes for DLL sideloading indicators.
        /// </summary>
        public List<DllLoadEvent> ScanAllProcesses()
        {
            var events = new List<DllLoadEvent>();
            var currentPid = Process.GetCurrentProcess().Id;

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    // PIDs 0 and 4 are the idle and system processes, which cannot be opened for
                    // module enumeration; the scanner's own process is also skipped.
                    if (proc.Id == 0 || proc.Id == 4 || proc.Id == currentPid)
                        continue;

                    var procEvents = ScanProcess(proc.Id);
                    events.AddRange(procEvents);
                }
                catch
                {
                    // Skip processes we can't access
                }
                finally
                {
                    // Every Process object from GetProcesses is disposed, including skipped ones.
                    proc.Dispose();
                }
            }

            return events;
        }

        /// <summary>
        /// Checks if a file has a valid digital signature (not self-signed or expired).
        /// Uses X509Certificate to verify the signature chain.
        /// </summary>
        private bool CheckSignature(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return false;

                if (!WinTrust.IsEmbeddedSignatureTrusted(filePath))
                    return false;

                // Check if the file has a valid Authenticode signature
                using (var cert = X509Certificate.CreateFromSignedFile(filePath))
                {
                    // If we got here without exception, the file has a signed certificate
                    // We can further verify trust chain
                    using (var x509 = new X509Certificate2(cert))
                    {
                        // Build a chain to verify trust
                        var chain = new X509Chain();
                        // Revocation is not checked, so the chain build does not go to the network
                        // and a revoked certificate still passes.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        // Only the certificate chain is validated here; the file's hash was
                        // checked against the signature by WinTrust above.
                        var chainResult = chain.Build(x509);
                        chain.Reset();

                        return chainResult;
                    }
                }
            }
            catch
            {
                // No signature or verification failed
                return false;
            }
        }

        /// <summary>
        /// Identifies specifically known DLL sideloading vectors by checking if well-known
        /// DLLs (that are commonly hijacked) are loaded from non-standard paths.
        /// </summary>
        public List<DllLoadEvent> FindSideLoadedDlls()
        {
            var allScans = ScanAllProcesses();
            // Each call runs a full scan of all processes; results are not cached.
            return allScans.Where(e => e.IsSideLoaded).ToList();
        }

        /// <summary>
        /// Checks for unsigned DLLs loaded by processes.
        /// </summary>
        public List<DllLoadEvent> FindUnsignedDlls()
        {
            var allScans = ScanAllProcesses();
            return allScans.Where(e => !e.IsSigned).ToList();
        }

        /// <summary>
        /// Verifies whether a specific DLL (by name) is a known DLL sideloading target.
        /// </summary>
        public bool IsDllKnownHijackable(string dllName)
        {
            // The name is lowercased, though the map already ignores case; this throws if dllName
            // is null.
            return _legitimatePaths.ContainsKey(dllName.ToLowerInvariant());
        }

        /// <summary>
        /// Gets the legitimate paths for a known DLL.
        /// </summary>
        public List<string> GetLegitimatePathsForDll(string dllName)
        {
            // Unlike IsDllKnownHijackable, this passes a null name straight to the lookup, which
            // throws.
            if (_legitimatePaths.TryGetValue(dllName, out var paths))
            {
                return new List<string>(paths);
            }
            return new List<string>();
        }
    }
}
