/*
 * Takes a snapshot of a live Windows machine and stores it in a new case folder named with a
 * timestamp. The snapshot covers the process list, network endpoints, per-process modules,
 * selected registry keys, listings of a fixed set of folders, recent event log entries and basic
 * machine facts. Collect drives the run: each private Collect* step builds CSV or text in a
 * StringBuilder and hands it to WriteAndTrack, which writes the file and records its SHA-256 in
 * the shared list, hash map and manifest text. Steps catch read errors, so an unreadable item only
 * leaves out a row or section, but failures creating folders or writing files propagate out of
 * Collect. The manifest is written before the package-wide hash is computed over every file in the
 * case folder, so the manifest is covered by that hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Quarivio.Core.Forensics
{
    /// <summary>
    /// Collects volatile and non-volatile evidence from a live Windows system for forensic analysis.
    /// Gathers running processes, network connections, loaded DLLs, registry keys, file system snapshots,
    /// and event logs. All collected evidence is hashed and organized into a case directory with manifest.
    /// </summary>
    public class EvidenceCollector
    {
        /// <summary>
        /// Holds the full paths of files written by WriteAndTrack during the current Collect run.
        /// Its count becomes the manifest total and the FileCount metadata; neither includes
        /// manifest.txt, because that file is written directly.
        /// </summary>
        private readonly List<string> _collectedFiles;
        /// <summary>
        /// Holds SHA-256 hex digests keyed by bare file name, not path. The nine names Collect
        /// produces are all distinct, so no entry overwrites another, but a repeated name would
        /// keep only the last hash.
        /// </summary>
        private readonly Dictionary<string, string> _fileHashes;
        /// <summary>
        /// Accumulates the manifest text across all steps: the header, then one 'Collected:' line
        /// per file in write order, then the footer and hash table that Collect appends at the end.
        /// </summary>
        private readonly StringBuilder _manifestBuilder;

        public EvidenceCollector()
        {
            _collectedFiles = new List<string>();
            _fileHashes = new Dictionary<string, string>();
            _manifestBuilder = new StringBuilder();
        }

        /// <summary>
        /// Performs a full forensic evidence collection from the local system.
        /// Creates an organized case directory with running processes, network connections,
        /// loaded DLLs, registry snapshots, file listings, event logs, and system info.
        /// </summary>
        /// <param name="caseName">Name identifier for the forensic case.</param>
        /// <param name="outputPath">Parent directory where the case folder will be created.</param>
        /// <returns>An EvidencePackage containing all collected evidence and metadata.</returns>
        public EvidencePackage Collect(string caseName, string outputPath)
        {
            // The three fields carry state from one run to the next, so they are reset here to let
            // one instance run Collect again. Two overlapping calls on one instance would mix
            // their files and manifest lines.
            _collectedFiles.Clear();
            _fileHashes.Clear();
            _manifestBuilder.Clear();
            var package = new EvidencePackage
            {
                CaseName = caseName,
                CollectedAt = DateTime.UtcNow,
                Examiner = Environment.UserName
            };

            // Create case directory
            string caseDir = Path.Combine(outputPath, $"{caseName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}");
            // The folder name is caseName plus the UTC time. For example, case 'IR42' gives
            // 'IR42_' followed by an eight-digit date, an underscore and a six-digit time.
            // CreateDirectory does nothing if the folder exists, so two runs of one case in the
            // same second share a folder and overwrite its files.
            Directory.CreateDirectory(caseDir);

            // Write manifest header
            _manifestBuilder.AppendLine($"Evidence Collection Manifest");
            _manifestBuilder.AppendLine($"Case: {caseName}");
            _manifestBuilder.AppendLine($"Examiner: {Environment.UserName}");
            _manifestBuilder.AppendLine($"Machine: {Environment.MachineName}");
            _manifestBuilder.AppendLine($"Collection Started: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}");
            _manifestBuilder.AppendLine($"OS Version: {Environment.OSVersion}");
            _manifestBuilder.AppendLine(new string('-', 80));

            // Collect running processes
            CollectRunningProcesses(caseDir, package);

            // Collect network connections
            CollectNetworkConnections(caseDir, package);

            // Collect loaded DLLs from all processes
            CollectLoadedDlls(caseDir, package);

            // Collect registry snapshots
            CollectRegistrySnapshots(caseDir, package);

            // Collect file system listings of sensitive directories
            CollectSensitiveDirectoryListings(caseDir, package);

            // Collect event logs
            CollectEventLogExports(caseDir, package);

            // Collect system info
            CollectSystemInfo(caseDir, package);

            // Each step has already added its 'Collected:' line, so the footer follows them. The
            // completion time is read again here and therefore differs from CollectedAt and from
            // the start line.
            _manifestBuilder.AppendLine(new string('-', 80));
            _manifestBuilder.AppendLine($"Collection Completed: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}");
            // Counts only files passed through WriteAndTrack: nine when every step completes.
            // manifest.txt is not included.
            _manifestBuilder.AppendLine($"Total Files Collected: {_collectedFiles.Count}");
            _manifestBuilder.AppendLine();
            _manifestBuilder.AppendLine("File Hashes (SHA256):");
            // Repeats the digests already shown in the 'Collected:' lines as digest, two spaces,
            // then bare file name, in whatever order the dictionary enumerates.
            foreach (var kvp in _fileHashes)
            {
                _manifestBuilder.AppendLine($"  {kvp.Value}  {kvp.Key}");
            }

            // Write manifest
            string manifestPath = Path.Combine(caseDir, "manifest.txt");
            // The manifest is added to package.CollectedFiles but is neither hashed individually
            // nor tracked in _collectedFiles. It is written before ComputePackageHash runs, so the
            // package hash, which reads every file under caseDir, includes it.
            File.WriteAllText(manifestPath, _manifestBuilder.ToString(), Encoding.UTF8);
            package.CollectedFiles.Add(manifestPath);

            // Compute overall package hash
            package.Hash = ComputePackageHash(caseDir);
            package.Metadata["OutputDirectory"] = caseDir;
            package.Metadata["FileCount"] = _collectedFiles.Count.ToString();
            package.Metadata["MachineName"] = Environment.MachineName;
            package.Metadata["OSVersion"] = Environment.OSVersion.ToString();

            return package;
        }

        /// <summary>
        /// Writes one CSV row per process in PID order. Path and module name come from MainModule
        /// and start time from StartTime, each read in its own try, so a process whose details
        /// cannot be read still gets a row with those columns empty. A failure reading Id, name,
        /// working set or thread count drops that process's row entirely, because the format
        /// arguments are evaluated before anything is appended.
        /// </summary>
        private void CollectRunningProcesses(string caseDir, EvidencePackage package)
        {
            string processesDir = Path.Combine(caseDir, "processes");
            Directory.CreateDirectory(processesDir);

            var sb = new StringBuilder();
            sb.AppendLine("PID,Name,Path,StartTime,WorkingSet,Threads,ParentModule");

            try
            {
                foreach (var process in Process.GetProcesses().OrderBy(p => p.Id))
                {
                    try
                    {
                        string processPath = string.Empty;
                        string startTime = string.Empty;
                        string parentModule = string.Empty;

                        try { processPath = process.MainModule.FileName; } catch (Exception) { }
                        // Start time is converted to UTC and written without a zone marker,
                        // matching the other timestamps in the case.
                        try { startTime = process.StartTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"); } catch (Exception) { }
                        // The ParentModule column is MainModule's ModuleName, the main
                        // executable's file name; it stays empty whenever MainModule cannot be
                        // read.
                        try { if (process.MainModule != null) parentModule = process.MainModule.ModuleName; } catch (Exception) { }

                        sb.AppendFormat("{0},{1},{2},{3},{4},{5},{6}",
                            process.Id,
                            EscapeCsv(process.ProcessName),
                            EscapeCsv(processPath),
                            startTime,
                            process.WorkingSet64,
                            process.Threads.Count,
                            EscapeCsv(parentModule));
                        sb.AppendLine();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            string filePath = Path.Combine(processesDir, "running_processes.csv");
            WriteAndTrack(filePath, sb.ToString(), package);
        }

        /// <summary>
        /// Lists active TCP connections, then TCP listeners, then UDP listeners, putting '*' in the
        /// remote fields that listeners lack. One try covers all three sections, so an exception
        /// keeps the rows already appended and skips the rest.
        /// </summary>
        private void CollectNetworkConnections(string caseDir, EvidencePackage package)
        {
            string networkDir = Path.Combine(caseDir, "network");
            Directory.CreateDirectory(networkDir);

            var sb = new StringBuilder();
            sb.AppendLine("Protocol,LocalAddress,LocalPort,RemoteAddress,RemotePort,State");

            try
            {
                // The tables are machine-wide, so the rows cover every process. No process ID
                // column is written, so rows cannot be joined to the process file.
                var properties = IPGlobalProperties.GetIPGlobalProperties();

                // TCP connections
                foreach (var conn in properties.GetActiveTcpConnections())
                {
                    sb.AppendFormat("TCP,{0},{1},{2},{3},{4}",
                        conn.LocalEndPoint.Address,
                        conn.LocalEndPoint.Port,
                        conn.RemoteEndPoint.Address,
                        conn.RemoteEndPoint.Port,
                        conn.State);
                    sb.AppendLine();
                }

                // TCP listeners
                foreach (var listener in properties.GetActiveTcpListeners())
                {
                    sb.AppendFormat("TCP,{0},{1},*,*,LISTENING",
                        listener.Address,
                        listener.Port);
                    sb.AppendLine();
                }

                // UDP listeners
                foreach (var udpListener in properties.GetActiveUdpListeners())
                {
                    sb.AppendFormat("UDP,{0},{1},*,*,*",
                        udpListener.Address,
                        udpListener.Port);
                    sb.AppendLine();
                }
            }
            catch (Exception) { }

            string filePath = Path.Combine(networkDir, "network_connections.csv");
            WriteAndTrack(filePath, sb.ToString(), package);
        }

        /// <summary>
        /// Writes one row per module of every process. Exceptions are caught per module, per
        /// process (e.g. when Modules cannot be enumerated) and around the whole enumeration, so an
        /// unreadable process contributes no rows without stopping the others.
        /// </summary>
        private void CollectLoadedDlls(string caseDir, EvidencePackage package)
        {
            string dllsDir = Path.Combine(caseDir, "modules");
            Directory.CreateDirectory(dllsDir);

            var sb = new StringBuilder();
            sb.AppendLine("PID,ProcessName,ModuleName,ModulePath,BaseAddress,Size");

            try
            {
                foreach (var process in Process.GetProcesses().OrderBy(p => p.Id))
                {
                    try
                    {
                        foreach (ProcessModule module in process.Modules)
                        {
                            try
                            {
                                // The base address is written as uppercase hex with no padding,
                                // e.g. 0x1A0000. ModuleMemorySize is written as a decimal byte
                                // count.
                                sb.AppendFormat("{0},{1},{2},{3},0x{4:X},{5}",
                                    process.Id,
                                    EscapeCsv(process.ProcessName),
                                    EscapeCsv(module.ModuleName),
                                    EscapeCsv(module.FileName),
                                    module.BaseAddress.ToInt64(),
                                    module.ModuleMemorySize);
                                sb.AppendLine();
                            }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            string filePath = Path.Combine(dllsDir, "loaded_modules.csv");
            WriteAndTrack(filePath, sb.ToString(), package);
        }

        /// <summary>
        /// Dumps the values, not the subkeys, of fixed HKLM and HKCU keys, one row per value. Both
        /// hives are opened through the 64-bit view. A missing key is skipped, and errors are
        /// caught per value, per key and per hive, so one unreadable item does not stop the rest.
        /// </summary>
        private void CollectRegistrySnapshots(string caseDir, EvidencePackage package)
        {
            string regDir = Path.Combine(caseDir, "registry");
            Directory.CreateDirectory(regDir);

            // Important registry keys for forensics
            var keysToDump = new Dictionary<string, string[]>
            {
                {
                    "HKLM", new[]
                    {
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
                        @"SYSTEM\CurrentControlSet\Services",
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                        @"SYSTEM\CurrentControlSet\Control\Session Manager\KnownDLLs",
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options",
                        @"SYSTEM\CurrentControlSet\Control\SecurityProviders"
                    }
                },
                {
                    "HKCU", new[]
                    {
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs",
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths",
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\RunMRU"
                    }
                }
            };

            var sb = new StringBuilder();
            sb.AppendLine("Hive,KeyPath,ValueName,ValueType,ValueData");

            foreach (var hiveKvp in keysToDump)
            {
                // Declared outside the try so the catch can dispose a hive that opened before an
                // error.
                RegistryKey baseKey = null;
                try
                {
                    // Any hive label other than "HKLM" maps to the current user's hive.
                    if (hiveKvp.Key == "HKLM")
                        baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    else
                        baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

                    foreach (var subKeyPath in hiveKvp.Value)
                    {
                        try
                        {
                            // OpenSubKey with only a path opens the key read-only, and using
                            // disposes each subkey once its values are read.
                            using (var subKey = baseKey.OpenSubKey(subKeyPath))
                            {
                                // OpenSubKey returns null when the key does not exist. continue
                                // leaves the using block and moves to the next path.
                                if (subKey == null) continue;

                                foreach (var valueName in subKey.GetValueNames())
                                {
                                    try
                                    {
                                        object value = subKey.GetValue(valueName);
                                        RegistryValueKind kind = subKey.GetValueKind(valueName);
                                        // Non-binary values are written with ToString; a value
                                        // that reads back as null gives an empty cell.
                                        string valueStr = value != null ? value.ToString() : string.Empty;

                                        // Format byte arrays as hex
                                        if (value is byte[] byteValue)
                                        {
                                            // Binary values become contiguous uppercase hex: bytes
                                            // 0x01 and 0xAB give '01-AB' from BitConverter, then
                                            // '01AB'.
                                            valueStr = BitConverter.ToString(byteValue).Replace("-", "");
                                        }

                                        sb.AppendFormat("{0},{1},{2},{3},{4}",
                                            hiveKvp.Key,
                                            EscapeCsv(subKeyPath),
                                            EscapeCsv(valueName),
                                            kind,
                                            EscapeCsv(valueStr));
                                        sb.AppendLine();
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                        catch (Exception) { }
                    }

                    baseKey.Dispose();
                }
                catch (Exception)
                {
                    if (baseKey != null) baseKey.Dispose();
                }
            }

            string filePath = Path.Combine(regDir, "registry_snapshot.csv");
            WriteAndTrack(filePath, sb.ToString(), package);
        }

        /// <summary>
        /// Lists the files directly inside six fixed folders (two startup folders, Windows Temp and
        /// Prefetch, Recent, and Tasks under the system directory). Each row gives size, UTC times
        /// and attributes. Subfolders are not descended into.
        /// </summary>
        private void CollectSensitiveDirectoryListings(string caseDir, EvidencePackage package)
        {
            string dirListingsDir = Path.Combine(caseDir, "file_listings");
            Directory.CreateDirectory(dirListingsDir);

            var sensitiveDirs = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch"),
                Environment.GetFolderPath(Environment.SpecialFolder.Recent),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup")
            };

            var sb = new StringBuilder();
            sb.AppendLine("Directory,FileName,Size,Created,Modified,Accessed,Attributes");

            foreach (var dir in sensitiveDirs)
            {
                // A folder that does not exist on this machine is skipped and adds no rows.
                if (!Directory.Exists(dir)) continue;

                try
                {
                    var dirInfo = new DirectoryInfo(dir);
                    // GetFiles reads the whole listing first, so a folder that cannot be read
                    // throws here and contributes no rows. A file whose properties fail mid-row is
                    // dropped on its own.
                    foreach (var file in dirInfo.GetFiles("*", SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            sb.AppendFormat("{0},{1},{2},{3},{4},{5},{6}",
                                EscapeCsv(dir),
                                EscapeCsv(file.Name),
                                file.Length,
                                file.CreationTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"),
                                file.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"),
                                file.LastAccessTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"),
                                file.Attributes);
                            sb.AppendLine();
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }

            string filePath = Path.Combine(dirListingsDir, "sensitive_directories.csv");
            WriteAndTrack(filePath, sb.ToString(), package);
        }

        /// <summary>
        /// Exports the newest entries of the Application, System and Security logs to one CSV each.
        /// A log that cannot be opened or read still produces a file holding only the header row,
        /// because the write sits outside the try.
        /// </summary>
        private void CollectEventLogExports(string caseDir, EvidencePackage package)
        {
            string eventLogsDir = Path.Combine(caseDir, "eventlogs");
            Directory.CreateDirectory(eventLogsDir);

            var logNames = new[] { "Application", "System", "Security" };

            foreach (var logName in logNames)
            {
                var sb = new StringBuilder();
                sb.AppendLine("TimeGenerated,Source,EventID,EntryType,Message");

                try
                {
                    using (var eventLog = new EventLog(logName))
                    {
                        int count = 0;
                        int maxEvents = 5000;

                        var entries = eventLog.Entries;
                        // Walks from the last index down to 0, newest entries first, and stops
                        // after 5000 rows. Entries that throw are skipped without counting toward
                        // the cap, so a log of 12000 entries yields its latest 5000 readable ones.
                        for (int i = entries.Count - 1; i >= 0 && count < maxEvents; i--)
                        {
                            try
                            {
                                var entry = entries[i];
                                string message = entry.Message ?? string.Empty;

                                // Flatten line breaks and truncate long messages
                                message = message.Replace("\r\n", " ").Replace("\n", " ");
                                // CRLF and LF become spaces before the cut, so the 500-character
                                // limit counts flattened text. A 700-character message keeps its
                                // first 500 characters.
                                if (message.Length > 500) message = message.Substring(0, 500);

                                // InstanceId & 0xFFFF keeps the low 16 bits, e.g. 0x40001234
                                // becomes 0x1234, written as 4660.
                                sb.AppendFormat("{0},{1},{2},{3},{4}",
                                    entry.TimeGenerated.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                                    EscapeCsv(entry.Source),
                                    entry.InstanceId & 0xFFFF,
                                    entry.EntryType,
                                    EscapeCsv(message));
                                sb.AppendLine();
                                count++;
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { }

                string filePath = Path.Combine(eventLogsDir, $"{logName.ToLowerInvariant()}_log.csv");
                WriteAndTrack(filePath, sb.ToString(), package);
            }
        }

        /// <summary>
        /// Writes plain 'key: value' lines rather than CSV, directly into the case folder rather
        /// than a subfolder.
        /// </summary>
        private void CollectSystemInfo(string caseDir, EvidencePackage package)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"MachineName: {Environment.MachineName}");
            sb.AppendLine($"UserName: {Environment.UserName}");
            sb.AppendLine($"UserDomainName: {Environment.UserDomainName}");
            sb.AppendLine($"OSVersion: {Environment.OSVersion}");
            sb.AppendLine($"Is64BitOS: {Environment.Is64BitOperatingSystem}");
            sb.AppendLine($"ProcessorCount: {Environment.ProcessorCount}");
            sb.AppendLine($"SystemDirectory: {Environment.SystemDirectory}");
            sb.AppendLine($"CurrentDirectory: {Environment.CurrentDirectory}");
            sb.AppendLine($"CLRVersion: {Environment.Version}");
            sb.AppendLine($"SystemPageSize: {Environment.SystemPageSize}");

            // Collect disk info
            var driveInfos = Environment.GetLogicalDrives();
            // Every logical drive is named on this line, but only drives reporting IsReady get a
            // detail line. A drive that throws while its properties are read is skipped.
            sb.AppendLine($"LogicalDrives: {string.Join(", ", driveInfos)}");
            foreach (var drive in driveInfos)
            {
                try
                {
                    var driveInfo = new DriveInfo(drive);
                    if (driveInfo.IsReady)
                    {
                        sb.AppendLine($"  {drive} Type={driveInfo.DriveType} Label={driveInfo.VolumeLabel} Format={driveInfo.DriveFormat} TotalSize={driveInfo.TotalSize} FreeSpace={driveInfo.TotalFreeSpace}");
                    }
                }
                catch (Exception) { }
            }

            string filePath = Path.Combine(caseDir, "system_info.txt");
            WriteAndTrack(filePath, sb.ToString(), package);
        }

        /// <summary>
        /// Every evidence file goes through here. It writes UTF-8 text, records the path in both
        /// lists, then reopens the file so the digest covers the bytes actually on disk, including
        /// any byte-order mark the encoding emits. A write or hash failure is not caught and ends
        /// Collect.
        /// </summary>
        private void WriteAndTrack(string filePath, string content, EvidencePackage package)
        {
            File.WriteAllText(filePath, content, Encoding.UTF8);
            _collectedFiles.Add(filePath);
            package.CollectedFiles.Add(filePath);

            string hash = ComputeFileSha256(filePath);
            // Keyed by file name only, matching the relative names shown in the manifest lines.
            _fileHashes[Path.GetFileName(filePath)] = hash;
            _manifestBuilder.AppendLine($"Collected: {Path.GetFileName(filePath)} (SHA256: {hash})");
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters, two per byte
        /// of the 32-byte digest.
        /// </summary>
        private string ComputeFileSha256(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                var hash = sha256.ComputeHash(stream);
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Hashes the concatenation of each file's lowercase hex SHA-256, taken over every file
        /// under the directory, subfolders included. Paths are sorted with the default string
        /// comparison first, so the result does not depend on the order the file system returns
        /// them. Changing any file's content, or adding or removing a file, changes the result.
        /// </summary>
        private string ComputePackageHash(string directory)
        {
            using (var sha256 = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    sb.Append(ComputeFileSha256(file));
                }
                // With two files, digests 'aa…' and 'bb…' are joined into one 128-character
                // string, and the UTF-8 bytes of that string are hashed once more.
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a double quote or a line feed, doubling
        /// any inner quotes. For example, a"b becomes "a""b" and x,y becomes "x,y". Null and empty
        /// input give an empty field.
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }
    }
}
