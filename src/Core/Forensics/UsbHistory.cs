using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Quarivio.Core.Forensics
{
    /// <summary>
    /// USB device connection history analyzer.
    /// Reconstructs USB device connection timeline by correlating multiple forensic artifacts:
    /// - HKLM\SYSTEM\CurrentControlSet\Enum\USBSTOR (storage device history)
    /// - HKLM\SYSTEM\CurrentControlSet\Enum\USB (all USB device history)
    /// - HKLM\SYSTEM\MountedDevices (volume GUID to drive letter mappings)
    /// - setupapi.dev.log (device installation timestamps)
    /// 
    /// Matching strategy: Serial numbers appear identically in both USBSTOR and USB keys,
    /// enabling reliable correlation of connection timestamps and vendor/product information.
    /// </summary>
    public class UsbHistory
    {
        /// <summary>
        /// One lock guards _devices, so readers never see the list while GetHistory is clearing and
        /// rebuilding it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<UsbDeviceInfo> _devices;

        /// <summary>
        /// Gets the count of tracked USB devices.
        /// </summary>
        public int DeviceCount
        {
            get
            {
                lock (_lock)
                {
                    return _devices.Count;
                }
            }
        }

        /// <summary>
        /// Constructs a new UsbHistory analyzer instance.
        /// </summary>
        public UsbHistory()
        {
            _devices = new List<UsbDeviceInfo>();
        }

        /// <summary>
        /// Retrieves complete USB device history by parsing all relevant registry keys and log files.
        /// Performs correlation across USBSTOR, USB, MountedDevices, and setupapi.log.
        /// </summary>
        /// <returns>List of all discovered USB devices with full metadata</returns>
        public List<UsbDeviceInfo> GetHistory()
        {
            // The whole rebuild runs under the lock. A concurrent DeviceCount or filter call waits
            // until the registry and log reads finish, and so never sees a half-filled list.
            lock (_lock)
            {
                // Each call starts from scratch. Devices whose USBSTOR keys have gone since the
                // last call drop out instead of lingering.
                _devices.Clear();

                // Step 1: Collect USBSTOR subkeys (storage devices)
                List<UsbDeviceInfo> usbStorDevices = CollectUsbStorDevices();

                // Step 2: Collect USB subkeys (all USB devices including VID/PID)
                Dictionary<string, string[]> vidPidMap = CollectUsbVidPidDevices();

                // Step 3: Collect MountedDevices (volume GUID to drive letter mappings)
                Dictionary<string, string> mountedMap = CollectMountedDevices();

                // Step 4: Parse setupapi.log for installation timestamps
                Dictionary<string, DateTime> setupTimestamps = ParseSetupApiLog();

                // Step 5: Enrich device info with VID/PID and mount point data
                foreach (UsbDeviceInfo device in usbStorDevices)
                {
                    // Every merge looks up device.SerialNumber. That is the USBSTOR instance name
                    // cut at its first '&', so "1234&0" becomes "1234". A map keyed by the full
                    // instance name only hits when the two forms agree.
                    MergeVidPidInfo(device, vidPidMap);
                    MergeMountedDeviceInfo(device, mountedMap);
                    // This runs after the Properties timestamps are set. It can only move
                    // LastConnected later and FirstInstalled earlier, never the other way.
                    MergeSetupApiTimestamps(device, setupTimestamps);
                    _devices.Add(device);
                }

                // Sort by most recent connection first
                _devices.Sort((a, b) => b.LastConnected.CompareTo(a.LastConnected));

                // A copy is returned, so callers can sort or filter it without touching _devices
                // outside the lock.
                return new List<UsbDeviceInfo>(_devices);
            }
        }

        /// <summary>
        /// Filters USB device history by serial number (exact match).
        /// </summary>
        public List<UsbDeviceInfo> GetDevicesBySerial(string serialNumber)
        {
            lock (_lock)
            {
                // The comparison ignores case even though the summary says exact match. A null
                // serialNumber matches nothing. A device with a null SerialNumber would throw
                // here, but CollectUsbStorDevices always sets it from the key name.
                return _devices.Where(d => d.SerialNumber.Equals(serialNumber, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        /// <summary>
        /// Filters USB device history by timestamp range.
        /// </summary>
        public List<UsbDeviceInfo> GetDevicesConnectedBetween(DateTime start, DateTime end)
        {
            lock (_lock)
            {
                // Both bounds are inclusive. Devices still at DateTime.MinValue only match when
                // start is MinValue.
                return _devices.Where(d => d.LastConnected >= start && d.LastConnected <= end).ToList();
            }
        }

        /// <summary>
        /// Exports USB device history to CSV format with header row.
        /// </summary>
        public string ExportToCsv()
        {
            lock (_lock)
            {
                StringBuilder csv = new StringBuilder();
                // Column order here must stay in step with the AppendFormat arguments below. The
                // three date columns are written raw and are never escaped.
                csv.AppendLine("DeviceName,SerialNumber,VendorId,ProductId,FriendlyName,FirstInstalled,LastConnected,LastRemoved,LastDriveLetter");

                foreach (var device in _devices)
                {
                    string escapedName = EscapeCsv(device.DeviceName);
                    string escapedSerial = EscapeCsv(device.SerialNumber);
                    string escapedVid = EscapeCsv(device.VendorId);
                    string escapedPid = EscapeCsv(device.ProductId);
                    string escapedFriendly = EscapeCsv(device.FriendlyName);

                    // Dates that were never found print as "0001-01-01 00:00:00", not as empty
                    // cells.
                    csv.AppendFormat("{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                        escapedName,
                        escapedSerial,
                        escapedVid,
                        escapedPid,
                        escapedFriendly,
                        device.FirstInstalled.ToString("yyyy-MM-dd HH:mm:ss"),
                        device.LastConnected.ToString("yyyy-MM-dd HH:mm:ss"),
                        device.LastRemoved.ToString("yyyy-MM-dd HH:mm:ss"),
                        EscapeCsv(device.LastDriveLetter));
                    // AppendLine uses Environment.NewLine, so rows end in CRLF on Windows.
                    csv.AppendLine();
                }

                return csv.ToString();
            }
        }

        /// <summary>
        /// Parses USBSTOR registry key subkeys to collect USB storage device history.
        /// Each USBSTOR subkey contains Properties subkeys with timestamp information.
        /// </summary>
        private List<UsbDeviceInfo> CollectUsbStorDevices()
        {
            List<UsbDeviceInfo> devices = new List<UsbDeviceInfo>();
            string usbStorPath = @"SYSTEM\CurrentControlSet\Enum\USBSTOR";

            try
            {
                using (RegistryKey usbStorKey = Registry.LocalMachine.OpenSubKey(usbStorPath))
                {
                    if (usbStorKey == null)
                        return devices;

                    foreach (string deviceClass in usbStorKey.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey deviceClassKey = usbStorKey.OpenSubKey(deviceClass))
                            {
                                if (deviceClassKey == null)
                                    continue;

                                // The readable name comes from the class key, so every serial
                                // under one class shares the same DeviceName.
                                string deviceName = ParseUsbStorDeviceClass(deviceClass);

                                foreach (string serialKey in deviceClassKey.GetSubKeyNames())
                                {
                                    try
                                    {
                                        using (RegistryKey serialInstanceKey = deviceClassKey.OpenSubKey(serialKey))
                                        {
                                            if (serialInstanceKey == null)
                                                continue;

                                            string friendlyName = serialInstanceKey.GetValue("FriendlyName") as string ?? string.Empty;
                                            string deviceDesc = serialInstanceKey.GetValue("DeviceDesc") as string ?? string.Empty;

                                            // Parse device info from the key structure and FriendlyName/DeviceDesc
                                            if (string.IsNullOrEmpty(friendlyName) && !string.IsNullOrEmpty(deviceDesc))
                                            {
                                                // DeviceDesc may hold a resource reference followed by ';' and the display text
                                                int semicolonIndex = deviceDesc.LastIndexOf(';');
                                                // With no ';', the whole DeviceDesc is used as the
                                                // name. With several, only the text after the last
                                                // one is kept.
                                                friendlyName = semicolonIndex >= 0 ? deviceDesc.Substring(semicolonIndex + 1) : deviceDesc;
                                            }

                                            // The serial is the instance key name up to the first
                                            // '&'. When '&' is at index 0 or missing, the whole
                                            // name is kept.
                                            string serialNumber = serialKey;
                                            int ampIndex = serialNumber.IndexOf('&');
                                            // ampIndex > 0, not >= 0, so a leading '&' never
                                            // leaves an empty serial.
                                            if (ampIndex > 0)
                                                serialNumber = serialNumber.Substring(0, ampIndex);

                                            // Get last modified timestamp (last connection time)
                                            DateTime lastConnected = GetRegistryKeyLastWriteTime(serialInstanceKey);

                                            // FirstInstalled, LastRemoved, VendorId, ProductId and
                                            // LastDriveLetter start at their defaults. The
                                            // Properties block and the merges fill them only when
                                            // data is found.
                                            UsbDeviceInfo device = new UsbDeviceInfo
                                            {
                                                DeviceName = deviceName,
                                                SerialNumber = serialNumber,
                                                FriendlyName = friendlyName,
                                                LastConnected = lastConnected
                                            };

                                            // Parse Properties subkey for additional timestamp information
                                            try
                                            {
                                                using (RegistryKey propsKey = serialInstanceKey.OpenSubKey("Properties"))
                                                {
                                                    if (propsKey != null)
                                                    {
                                                        // Extract useful timestamps from Properties subkeys
                                                        DateTime installDate = ExtractPropertyTimestamp(propsKey, "{83da6326-97a6-4088-9453-a1923f573b29}", "0064");
                                                        // The value read from "0066" is stored into
                                                        // LastConnected, replacing the hive-file time
                                                        // whenever it parses.
                                                        DateTime firstConnected = ExtractPropertyTimestamp(propsKey, "{83da6326-97a6-4088-9453-a1923f573b29}", "0066");
                                                        DateTime lastRemoved = ExtractPropertyTimestamp(propsKey, "{83da6326-97a6-4088-9453-a1923f573b29}", "0067");

                                                        // DateTime.MinValue means "not found". Each field is
                                                        // only overwritten when a real value was decoded.
                                                        if (installDate != DateTime.MinValue)
                                                            device.FirstInstalled = installDate;
                                                        if (firstConnected != DateTime.MinValue)
                                                            device.LastConnected = firstConnected;
                                                        if (lastRemoved != DateTime.MinValue)
                                                            device.LastRemoved = lastRemoved;
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                                // Properties subkey may not be accessible; continue with basic info
                                            }

                                            // A device is added even when its Properties key could
                                            // not be read, as long as the instance key itself
                                            // opened.
                                            devices.Add(device);
                                        }
                                    }
                                    catch
                                    {
                                        // Skip individual serial key if access fails
                                        continue;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Skip device class if access fails
                            continue;
                        }
                    }
                }
            }
            catch
            {
                // Registry access failure or path not found
                return devices;
            }

            // Each level swallows its own failures, so one unreadable class or serial key drops
            // only that entry. An empty list means USBSTOR was absent or unreadable.
            return devices;
        }

        /// <summary>
        /// Builds a readable device name from the USBSTOR device class key name.
        /// USBSTOR keys have format like: Disk&Ven_VendorName&Prod_ProductName&Rev_Revision
        /// </summary>
        private string ParseUsbStorDeviceClass(string deviceClass)
        {
            // Extract vendor and product info from the class key name
            // Format: Disk&Ven_SanDisk&Prod_Cruzer&Rev_1.00
            return deviceClass
                .Replace("Disk&Ven_", "Vendor=")
                .Replace("&Prod_", " Product=")
                .Replace("&Rev_", " Rev=");
        }

        /// <summary>
        /// Extracts timestamp data from registry property binary values.
        /// Windows Properties format: {GUID}\Property ID → REG_DWORD or REG_BINARY
        /// </summary>
        private DateTime ExtractPropertyTimestamp(RegistryKey propsKey, string propertyGuid, string propertyId)
        {
            try
            {
                // Property values sit in a subkey named "{guid}\id", and the timestamp is that
                // subkey's default (unnamed) value.
                string propPath = $@"{propertyGuid}\{propertyId}";
                using (RegistryKey propKey = propsKey.OpenSubKey(propPath))
                {
                    if (propKey == null)
                        return DateTime.MinValue;

                    byte[] binaryData = propKey.GetValue(null) as byte[];
                    // Fewer than 8 bytes, or a value that is not REG_BINARY, cannot hold a
                    // FILETIME and yields MinValue.
                    if (binaryData != null && binaryData.Length >= 8)
                    {
                        // Convert Windows FILETIME (8 bytes, little-endian) to DateTime
                        long fileTime = BitConverter.ToInt64(binaryData, 0);
                        // FromFileTimeUtc throws on values past year 9999. This range check keeps
                        // such values, and zero or negative ones, returning MinValue.
                        if (fileTime > 0 && fileTime < DateTime.MaxValue.ToFileTimeUtc())
                        {
                            // The result has Kind Utc. The hive-file time used as the fallback is
                            // also UTC, so the two can be compared.
                            return DateTime.FromFileTimeUtc(fileTime);
                        }
                    }
                }
            }
            catch
            {
                // Ignore property parsing errors; timestamp will default to DateTime.MinValue
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Parses the USB registry key to collect VID/PID information for USB-exposed devices.
        /// Serial numbers match between USB and USBSTOR, enabling proper correlation.
        /// </summary>
        private Dictionary<string, string[]> CollectUsbVidPidDevices()
        {
            // Keys ignore case, to match the OrdinalIgnoreCase serial lookups in the merge step.
            Dictionary<string, string[]> vidPidMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string usbPath = @"SYSTEM\CurrentControlSet\Enum\USB";

            try
            {
                using (RegistryKey usbKey = Registry.LocalMachine.OpenSubKey(usbPath))
                {
                    if (usbKey == null)
                        return vidPidMap;

                    // USB subkeys follow pattern: VID_XXXX&PID_YYYY
                    foreach (string keyPattern in usbKey.GetSubKeyNames())
                    {
                        string vendorId = string.Empty;
                        string productId = string.Empty;

                        // Extract VID and PID from key name
                        Match vidMatch = Regex.Match(keyPattern, @"VID_([0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
                        // Both are found anywhere in the key name. A key with a VID but no PID is
                        // still kept, with an empty ProductId.
                        Match pidMatch = Regex.Match(keyPattern, @"PID_([0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);

                        if (vidMatch.Success)
                            vendorId = vidMatch.Groups[1].Value;
                        if (pidMatch.Success)
                            productId = pidMatch.Groups[1].Value;

                        // Subkeys without a VID_ part are skipped and add nothing to the map.
                        if (!string.IsNullOrEmpty(vendorId))
                        {
                            try
                            {
                                using (RegistryKey deviceKey = usbKey.OpenSubKey(keyPattern))
                                {
                                    if (deviceKey == null)
                                        continue;

                                    // Collect all serial numbers for this VID/PID combination
                                    foreach (string serialKey in deviceKey.GetSubKeyNames())
                                    {
                                        // The first VID/PID seen for a serial wins. Later USB keys
                                        // with the same instance name are ignored, so the result
                                        // depends on enumeration order.
                                        if (!vidPidMap.ContainsKey(serialKey))
                                        {
                                            // Element 0 is the vendor ID and element 1 is the
                                            // product ID, which is how MergeVidPidInfo reads them.
                                            vidPidMap[serialKey] = new string[] { vendorId, productId };
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // Skip if unable to access device key
                                continue;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Registry access failure
            }

            return vidPidMap;
        }

        /// <summary>
        /// Reads MountedDevices key to map volume GUIDs and serial numbers to drive letters.
        /// MountedDevices values are binary data containing device path information.
        /// </summary>
        private Dictionary<string, string> CollectMountedDevices()
        {
            Dictionary<string, string> mountedMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string mountedPath = @"SYSTEM\MountedDevices";

            try
            {
                using (RegistryKey mountedKey = Registry.LocalMachine.OpenSubKey(mountedPath))
                {
                    if (mountedKey == null)
                        return mountedMap;

                    // Iterate through MountedDevices value names
                    foreach (string valueName in mountedKey.GetValueNames())
                    {
                        // Look for DosDevices references (e.g., \DosDevices\E:)
                        if (valueName.StartsWith(@"\DosDevices\", StringComparison.OrdinalIgnoreCase))
                        {
                            // Values that are not REG_BINARY come back as null here and are
                            // skipped.
                            byte[] binaryData = mountedKey.GetValue(valueName) as byte[];
                            if (binaryData != null && binaryData.Length >= 4)
                            {
                                // Decode UTF-16LE binary data to string
                                string decodedValue = Encoding.Unicode.GetString(binaryData).TrimEnd('\0');

                                // Extract drive letter from DosDevices path
                                string driveLetter = valueName.Substring(12); // Skip "\DosDevices\" prefix

                                // Take the first '#'-delimited segment of the decoded device path
                                Match volumeGuidMatch = Regex.Match(decodedValue, @"#([^#&]+)#", RegexOptions.IgnoreCase);
                                if (volumeGuidMatch.Success)
                                {
                                    string volumeGuid = volumeGuidMatch.Groups[1].Value;
                                    // When a key already exists, the first drive letter seen is
                                    // kept and later ones are ignored.
                                    if (!mountedMap.ContainsKey(volumeGuid))
                                    {
                                        mountedMap[volumeGuid] = driveLetter;
                                    }
                                }

                                // Also check for serial number patterns in the decoded data
                                if (decodedValue.IndexOf("USBSTOR", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // This captures the part after the second '#' up to the next
                                    // '#' or '&', which matches the serial form cut at '&' in
                                    // CollectUsbStorDevices.
                                    Match serialMatch = Regex.Match(decodedValue, @"USBSTOR#[^#]+#([^#&]+)", RegexOptions.IgnoreCase);
                                    if (serialMatch.Success)
                                    {
                                        string serial = serialMatch.Groups[1].Value;
                                        // The serial may already be in the map from the generic
                                        // match above. The first letter stored is kept.
                                        if (!mountedMap.ContainsKey(serial))
                                        {
                                            mountedMap[serial] = driveLetter;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Registry access failure or MountedDevices not found
            }

            return mountedMap;
        }

        /// <summary>
        /// Parses the Windows setupapi.dev.log file to extract device installation timestamps.
        /// Log entries follow format: [YYYY/MM/DD HH:MM:SS.mmm] Device installed
        /// </summary>
        private Dictionary<string, DateTime> ParseSetupApiLog()
        {
            Dictionary<string, DateTime> setupTimestamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // Both locations are tried, and entries from each go into the same map.
            string[] logPaths = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "setupapi.dev.log"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "setupapi.dev.log")
            };

            foreach (string logPath in logPaths)
            {
                if (!File.Exists(logPath))
                    continue;

                try
                {
                    // Encoding.Default is the system ANSI code page.
                    using (StreamReader reader = new StreamReader(logPath, Encoding.Default))
                    {
                        string line;
                        string currentDeviceInstanceId = string.Empty;

                        while ((line = reader.ReadLine()) != null)
                        {
                            // Look for device installation entries
                            // Format: [2024/01/15 14:30:25.123] USBSTOR\Disk&Ven_SanDisk&Prod_Cruzer&Rev_1.00\12345678
                            if (line.StartsWith(">>>"))
                            {
                                // Extract Device Instance ID (starts with USBSTOR\)
                                Match deviceIdMatch = Regex.Match(line, @"USBSTOR\\[^\\]+\\([^\s\\&\]]+)", RegexOptions.IgnoreCase);
                                if (deviceIdMatch.Success)
                                {
                                    // Only the instance part after the last '\' is kept, so these
                                    // keys line up with the serial keys of the registry maps.
                                    currentDeviceInstanceId = deviceIdMatch.Groups[1].Value;
                                }
                                else
                                {
                                    // Also check for USB class devices
                                    deviceIdMatch = Regex.Match(line, @"USB\\VID_[0-9A-Fa-f]+&PID_[0-9A-Fa-f]+\\([^\s\\\]]+)", RegexOptions.IgnoreCase);
                                    if (deviceIdMatch.Success)
                                    {
                                        currentDeviceInstanceId = deviceIdMatch.Groups[1].Value;
                                    }
                                }
                            }

                            // Extract timestamp from [YYYY/MM/DD HH:MM:SS.mmm] format
                            if (!string.IsNullOrEmpty(currentDeviceInstanceId) && line.Contains("Section start"))
                            {
                                Match timeMatch = Regex.Match(line, @"(\d{4}/\d{2}/\d{2}\s+\d{2}:\d{2}:\d{2})");
                                if (timeMatch.Success)
                                {
                                    // Replacing '/' with '-' gives "2024-01-15 14:30:25" for
                                    // TryParse. The local log time is converted to UTC so it
                                    // can be compared against UTC registry times.
                                    if (DateTime.TryParse(timeMatch.Groups[1].Value.Replace('/', '-'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out DateTime timestamp))
                                    {
                                        // Only update if this timestamp is more recent
                                        if (!setupTimestamps.ContainsKey(currentDeviceInstanceId) ||
                                            timestamp > setupTimestamps[currentDeviceInstanceId])
                                        {
                                            setupTimestamps[currentDeviceInstanceId] = timestamp;
                                        }
                                    }
                                }
                            }

                            // Look for "install started" entries to determine first installation time
                            if (!string.IsNullOrEmpty(currentDeviceInstanceId) && line.Contains("install started"))
                            {
                                Match timeMatch = Regex.Match(line, @"(\d{4}/\d{2}/\d{2}\s+\d{2}:\d{2}:\d{2})");
                                if (timeMatch.Success)
                                {
                                    if (DateTime.TryParse(timeMatch.Groups[1].Value.Replace('/', '-'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out DateTime installTime))
                                    {
                                        // The "_first" suffix lets first-install times share one
                                        // dictionary with latest times without clashing, as long
                                        // as no real instance ID ends the same way.
                                        string key = currentDeviceInstanceId + "_first";
                                        // Only the first matching line in read order is kept. An
                                        // earlier entry in the second file does not replace it.
                                        if (!setupTimestamps.ContainsKey(key))
                                        {
                                            setupTimestamps[key] = installTime;
                                        }
                                    }
                                }
                            }

                            // Reset device ID at the end of a section
                            if (line.StartsWith("<<<"))
                            {
                                // This runs after the checks above, so the "<<<" line itself can
                                // still count toward the section being closed.
                                currentDeviceInstanceId = string.Empty;
                            }
                        }
                    }
                }
                catch
                {
                    // Log file access failure
                    continue;
                }
            }

            return setupTimestamps;
        }

        /// <summary>
        /// Merges VID/PID information from USB registry key into USBSTOR device info.
        /// </summary>
        private void MergeVidPidInfo(UsbDeviceInfo device, Dictionary<string, string[]> vidPidMap)
        {
            // Lookup is by the trimmed serial, so a USB instance key that still contains '&' never
            // matches.
            if (vidPidMap.ContainsKey(device.SerialNumber))
            {
                string[] vidPid = vidPidMap[device.SerialNumber];
                device.VendorId = vidPid[0];
                device.ProductId = vidPid[1];
            }
        }

        /// <summary>
        /// Merges drive letter information from MountedDevices into USB device info.
        /// </summary>
        private void MergeMountedDeviceInfo(UsbDeviceInfo device, Dictionary<string, string> mountedMap)
        {
            if (mountedMap.ContainsKey(device.SerialNumber))
            {
                device.LastDriveLetter = mountedMap[device.SerialNumber];
            }
        }

        /// <summary>
        /// Merges setupapi.log timestamp information into device info.
        /// </summary>
        private void MergeSetupApiTimestamps(UsbDeviceInfo device, Dictionary<string, DateTime> setupTimestamps)
        {
            // Check for most recent timestamp
            if (setupTimestamps.ContainsKey(device.SerialNumber))
            {
                DateTime setupTime = setupTimestamps[device.SerialNumber];
                // The log time only replaces LastConnected when it is later.
                if (setupTime > device.LastConnected)
                {
                    device.LastConnected = setupTime;
                }
            }

            // Check for first installation timestamp
            string firstKey = device.SerialNumber + "_first";
            if (setupTimestamps.ContainsKey(firstKey))
            {
                DateTime firstTime = setupTimestamps[firstKey];
                // MinValue means no install time was found yet, so any log time fills it.
                // Otherwise the earlier of the two wins.
                if (device.FirstInstalled == DateTime.MinValue || firstTime < device.FirstInstalled)
                {
                    device.FirstInstalled = firstTime;
                }
            }
        }

        /// <summary>
        /// Approximates the last write time of a registry key.
        /// Since .NET Framework lacks a direct registry key timestamp API, the last write time
        /// of the SYSTEM hive file is used instead.
        /// </summary>
        private DateTime GetRegistryKeyLastWriteTime(RegistryKey key)
        {
            try
            {
                // keyPath is not used. Every device gets the same hive-file time.
                string keyPath = key.Name; // e.g., "HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USBSTOR\SanDisk&Cruzer&Rev_1.00\12345678"
                
                // Use fallback method: take the timestamp of the SYSTEM hive file
                FileInfo regFile = new FileInfo(Path.Combine(Environment.SystemDirectory, "config", "SYSTEM"));
                if (regFile.Exists)
                {
                    // This is the same value for every device, so the sort only orders devices
                    // whose Properties supplied their own time.
                    return regFile.LastWriteTimeUtc;
                }
            }
            catch
            {
                // Fallback failed
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Escapes CSV values containing commas, quotes, or newlines by wrapping in quotes.
        /// </summary>
        private string EscapeCsv(string value)
        {
            // Null and empty both become an empty cell.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // A bare '\r' does not trigger quoting. Embedded quotes are doubled, so a"b becomes
            // "a""b".
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";

            return value;
        }
    }
}
