/*
 * Discovers IPv4 hosts on the local subnet and builds a NetworkDevice record for each one that
 * answers. ScanNetworkAsync takes a local IPv4 address and mask from GetLocalNetworkInfo, turns
 * the subnet range into unsigned integers, and probes every host address in it, at most 50 at a
 * time. ProbeHostAsync does the work for one host. An ICMP ping decides whether the host counts,
 * then ARP through the Windows IP helper library supplies the MAC, reverse DNS supplies the
 * hostname, and the OUI table maps the MAC prefix to a vendor name.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Models;

namespace Quarivio.Core
{
    public class ArpScanner
    {
        /// <summary>
        /// Windows IP helper call that resolves an IPv4 address to a hardware address. It returns 0
        /// on success, fills pMacAddr, and uses PhyAddrLen as both the buffer size going in and the
        /// number of bytes written coming out.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        private static extern int SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen);

        /// <summary>
        /// Maps the first three octets of a MAC address, written as upper-case hex pairs joined by
        /// colons, to a vendor name. The ignore-case comparer also matches lower-case keys, and
        /// LookupManufacturer returns "Unknown" for any prefix not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> OuiDatabase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "00:50:56", "VMware" },
            { "00:0C:29", "VMware" },
            { "00:05:69", "VMware" },
            { "00:1C:14", "VMware" },
            { "00:15:5D", "Microsoft" },
            { "00:0D:3A", "Microsoft" },
            { "00:12:5A", "Microsoft" },
            { "00:17:FA", "Microsoft" },
            { "00:1D:D8", "Microsoft" },
            { "28:18:78", "Microsoft" },
            { "7C:1E:52", "Microsoft" },
            { "DC:B4:C4", "Microsoft" },
            { "D8:BB:C1", "Apple" },
            { "AC:DE:48", "Apple" },
            { "00:1B:63", "Apple" },
            { "00:25:00", "Apple" },
            { "00:26:BB", "Apple" },
            { "3C:15:C2", "Apple" },
            { "40:33:1A", "Apple" },
            { "48:D7:05", "Apple" },
            { "54:26:96", "Apple" },
            { "58:55:CA", "Apple" },
            { "60:FA:CD", "Apple" },
            { "68:5B:35", "Apple" },
            { "70:56:81", "Apple" },
            { "78:4F:43", "Apple" },
            { "7C:D1:C3", "Apple" },
            { "84:38:35", "Apple" },
            { "88:66:A5", "Apple" },
            { "8C:85:90", "Apple" },
            { "A8:20:66", "Apple" },
            { "A8:5C:2C", "Apple" },
            { "AC:87:A3", "Apple" },
            { "B0:34:95", "Apple" },
            { "B8:09:8A", "Apple" },
            { "B8:E8:56", "Apple" },
            { "C8:2A:14", "Apple" },
            { "D0:25:98", "Apple" },
            { "E0:B5:2D", "Apple" },
            { "F0:B4:79", "Apple" },
            { "F4:5C:89", "Apple" },
            { "8C:A9:82", "Samsung" },
            { "00:21:19", "Samsung" },
            { "00:26:37", "Samsung" },
            { "18:22:7E", "Samsung" },
            { "24:4B:FE", "Samsung" },
            { "30:96:FB", "Samsung" },
            { "34:23:BA", "Samsung" },
            { "40:B8:9A", "Samsung" },
            { "50:01:BB", "Samsung" },
            { "54:40:AD", "Samsung" },
            { "5C:3C:27", "Samsung" },
            { "78:47:1D", "Samsung" },
            { "84:25:DB", "Samsung" },
            { "94:35:0A", "Samsung" },
            { "A0:82:1F", "Samsung" },
            { "BC:72:B1", "Samsung" },
            { "C4:73:1E", "Samsung" },
            { "D0:22:BE", "Samsung" },
            { "E4:12:1D", "Samsung" },
            { "F8:04:2E", "Samsung" },
            { "00:1E:C9", "Dell" },
            { "00:14:22", "Dell" },
            { "00:06:5B", "Dell" },
            { "18:03:73", "Dell" },
            { "24:6E:96", "Dell" },
            { "34:17:EB", "Dell" },
            { "44:A8:42", "Dell" },
            { "54:9F:35", "Dell" },
            { "74:86:7A", "Dell" },
            { "B0:83:FE", "Dell" },
            { "D4:BE:D9", "Dell" },
            { "F8:BC:12", "Dell" },
            { "F8:DB:88", "Dell" },
            { "00:1A:A0", "Dell" },
            { "00:0B:DB", "Dell" },
            { "00:17:A4", "HP" },
            { "00:1E:0B", "HP" },
            { "00:21:5A", "HP" },
            { "10:60:4B", "HP" },
            { "18:A9:05", "HP" },
            { "2C:27:D7", "HP" },
            { "30:8D:99", "HP" },
            { "3C:D9:2B", "HP" },
            { "48:0F:CF", "HP" },
            { "58:20:B1", "HP" },
            { "6C:C2:17", "HP" },
            { "80:CE:62", "HP" },
            { "94:57:A5", "HP" },
            { "B4:99:BA", "HP" },
            { "D8:D3:85", "HP" },
            { "EC:B1:D7", "HP" },
            { "00:02:B3", "Intel" },
            { "00:03:47", "Intel" },
            { "00:13:E8", "Intel" },
            { "00:13:20", "Intel" },
            { "00:15:17", "Intel" },
            { "00:1B:21", "Intel" },
            { "00:1E:64", "Intel" },
            { "00:1E:67", "Intel" },
            { "00:22:FA", "Intel" },
            { "00:24:D7", "Intel" },
            { "3C:97:0E", "Intel" },
            { "48:51:B7", "Intel" },
            { "58:A0:39", "Intel" },
            { "68:05:CA", "Intel" },
            { "8C:EC:4B", "Intel" },
            { "A0:36:9F", "Intel" },
            { "AC:7B:A1", "Intel" },
            { "B4:96:91", "Intel" },
            { "C8:D3:FF", "Intel" },
            { "E8:6A:64", "Intel" },
            { "F4:8E:38", "Intel" },
            { "00:00:0C", "Cisco" },
            { "00:01:42", "Cisco" },
            { "00:01:64", "Cisco" },
            { "00:0A:B7", "Cisco" },
            { "00:0A:B8", "Cisco" },
            { "00:12:44", "Cisco" },
            { "00:13:7F", "Cisco" },
            { "00:16:C7", "Cisco" },
            { "00:17:94", "Cisco" },
            { "00:1A:2F", "Cisco" },
            { "00:1B:D4", "Cisco" },
            { "00:22:55", "Cisco" },
            { "00:24:14", "Cisco" },
            { "00:0F:66", "Cisco" },
            { "20:AA:4B", "Cisco" },
            { "28:6F:7F", "Cisco" },
            { "44:58:29", "Cisco" },
            { "A4:56:30", "Cisco" },
            { "00:14:BF", "Linksys" },
            { "00:1A:70", "Linksys" },
            { "00:1E:E5", "Linksys" },
            { "C0:56:27", "Linksys" },
            { "00:1F:33", "Netgear" },
            { "00:22:3F", "Netgear" },
            { "00:24:B2", "Netgear" },
            { "00:26:F2", "Netgear" },
            { "20:0C:C8", "Netgear" },
            { "2C:B0:5D", "Netgear" },
            { "30:46:9A", "Netgear" },
            { "44:94:FC", "Netgear" },
            { "6C:B0:CE", "Netgear" },
            { "84:1B:5E", "Netgear" },
            { "A4:2B:8C", "Netgear" },
            { "B0:7F:B9", "Netgear" },
            { "C4:3D:C7", "Netgear" },
            { "DC:EF:09", "Netgear" },
            { "E4:F4:C6", "Netgear" },
            { "00:1D:0F", "TP-Link" },
            { "14:CC:20", "TP-Link" },
            { "30:B5:C2", "TP-Link" },
            { "50:C7:BF", "TP-Link" },
            { "54:C8:0F", "TP-Link" },
            { "60:E3:27", "TP-Link" },
            { "64:70:02", "TP-Link" },
            { "78:44:76", "TP-Link" },
            { "84:16:F9", "TP-Link" },
            { "A4:2B:B0", "TP-Link" },
            { "B0:4E:26", "TP-Link" },
            { "C0:25:E9", "TP-Link" },
            { "D8:07:B6", "TP-Link" },
            { "EC:08:6B", "TP-Link" },
            { "F4:F2:6D", "TP-Link" },
            { "F8:1A:67", "TP-Link" },
            { "3C:5A:B4", "Google" },
            { "54:60:09", "Google" },
            { "94:EB:2C", "Google" },
            { "A4:77:33", "Google" },
            { "F4:F5:D8", "Google" },
            { "F4:F5:E8", "Google" },
            { "08:9E:08", "Google" },
            { "14:C1:4E", "Google" },
            { "00:FC:8B", "Amazon" },
            { "10:CE:A9", "Amazon" },
            { "14:91:82", "Amazon" },
            { "18:74:2E", "Amazon" },
            { "34:D2:70", "Amazon" },
            { "40:B4:CD", "Amazon" },
            { "44:65:0D", "Amazon" },
            { "50:DC:E7", "Amazon" },
            { "68:54:FD", "Amazon" },
            { "74:C2:46", "Amazon" },
            { "84:D6:D0", "Amazon" },
            { "A0:02:DC", "Amazon" },
            { "AC:63:BE", "Amazon" },
            { "B4:7C:9C", "Amazon" },
            { "F0:27:2D", "Amazon" },
            { "F0:F0:A4", "Amazon" },
            { "FC:65:DE", "Amazon" },
            { "FC:A1:83", "Amazon" },
            { "2C:AA:8E", "Wyze" },
            { "00:1C:B3", "Apple" },
            { "00:23:12", "Apple" },
            { "28:37:37", "Apple" },
            { "BC:92:6B", "Apple" },
            { "00:E0:4C", "Realtek" },
            { "52:54:00", "QEMU" },
            { "08:00:27", "VirtualBox" },
            { "0A:00:27", "VirtualBox" },
            { "B4:2E:99", "Giga-Byte" },
            { "18:C0:4D", "Giga-Byte" },
            { "00:1A:6B", "Universal Global" },
            { "00:1A:3F", "Nokia" },
            { "00:26:68", "Nokia" },
            { "00:21:AB", "Nokia" },
            { "00:25:47", "Nokia" },
            { "00:BB:3A", "Amazon" },
            { "B0:FC:36", "CyberTAN" },
            { "00:1C:DF", "Belkin" },
            { "00:17:3F", "Belkin" },
            { "08:86:3B", "Belkin" },
            { "94:10:3E", "Belkin" },
            { "C0:56:E3", "Hangzhou Hikvision" },
            { "54:C4:15", "Hangzhou Hikvision" },
            { "00:40:8C", "Axis" },
            { "AC:CC:8E", "Axis" },
            { "B8:A4:4F", "Axis" },
            { "E8:04:62", "Cisco" },
            { "38:2C:4A", "ASUSTek" },
            { "00:1F:C6", "ASUSTek" },
            { "04:D4:C4", "ASUSTek" },
            { "10:BF:48", "ASUSTek" },
            { "1C:87:2C", "ASUSTek" },
            { "2C:56:DC", "ASUSTek" },
            { "30:85:A9", "ASUSTek" },
            { "40:B0:34", "ASUSTek" },
            { "54:04:A6", "ASUSTek" },
            { "60:45:CB", "ASUSTek" },
            { "74:D0:2B", "ASUSTek" },
            { "AC:9E:17", "ASUSTek" },
            { "BC:EE:7B", "ASUSTek" },
            { "D8:50:E6", "ASUSTek" },
            { "E0:3F:49", "ASUSTek" },
            { "F4:6D:04", "ASUSTek" },
            { "00:1E:58", "D-Link" },
            { "00:22:B0", "D-Link" },
            { "00:26:5A", "D-Link" },
            { "14:D6:4D", "D-Link" },
            { "1C:7E:E5", "D-Link" },
            { "28:10:7B", "D-Link" },
            { "34:08:04", "D-Link" },
            { "78:54:2E", "D-Link" },
            { "84:C9:B2", "D-Link" },
            { "9C:D6:43", "D-Link" },
            { "B8:A3:86", "D-Link" },
            { "C4:A8:1D", "D-Link" },
            { "F0:7D:68", "D-Link" },
            { "00:23:69", "Cisco-Linksys" },
            { "00:14:6C", "Netgear" },
            { "00:1B:2F", "Netgear" },
            { "00:09:5B", "Netgear" },
            { "20:E5:2A", "Netgear" },
            { "3C:37:86", "Netgear" }
        };

        /// <summary>
        /// Raised once per device found, but only after every probe in ScanNetworkAsync has
        /// finished, in ascending address order, from ScanNetworkAsync itself rather than from the
        /// probing tasks.
        /// </summary>
        public event EventHandler<NetworkDevice> DeviceDiscovered;

        /// <summary>
        /// Returns an empty list when no usable interface is found. Otherwise the list holds only
        /// hosts that answered the ping, in address order.
        /// </summary>
        public async Task<List<NetworkDevice>> ScanNetworkAsync()
        {
            var devices = new List<NetworkDevice>();
            
            var localInfo = GetLocalNetworkInfo();
            if (localInfo.Item1 == null)
            {
                return devices;
            }

            var localIp = localInfo.Item1;
            var subnetMask = localInfo.Item2;
            
            // For an IPv4 address, GetAddressBytes gives four bytes in network order, so index 0
            // is the first octet.
            byte[] ipBytes = localIp.GetAddressBytes();
            byte[] maskBytes = subnetMask.GetAddressBytes();
            
            byte[] networkAddress = new byte[4];
            byte[] broadcastAddress = new byte[4];
            
            for (int i = 0; i < 4; i++)
            {
                networkAddress[i] = (byte)(ipBytes[i] & maskBytes[i]);
                // The expression is computed as an int: for a mask byte of 255, ~255 is
                // 0xFFFFFF00, so 10 | ~255 is 0xFFFFFF0A. The byte cast keeps 0x0A, so only the
                // host bits end up set.
                broadcastAddress[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
            }

            uint startIp = BytesToUint(networkAddress);
            uint endIp = BytesToUint(broadcastAddress);

            // Caps concurrent probes at 50, but every task is still created up front, one per host
            // address: a /24 creates 254 tasks and a /16 creates 65534.
            SemaphoreSlim semaphore = new SemaphoreSlim(50);
            var tasks = new List<Task<NetworkDevice>>();

            // Starts one above the network address and stops before the broadcast address, so both
            // are skipped; in the /24 example i runs from .1 to .254. With a /31 or /32 mask,
            // startIp + 1 is not below endIp, so nothing is probed.
            for (uint i = startIp + 1; i < endIp; i++)
            {
                // A for-loop variable is shared by all iterations, so each lambda needs this copy;
                // capturing i directly would let tasks read later values.
                uint current = i;
                tasks.Add(Task.Run(async () =>
                {
                    // Tasks start immediately and queue on this wait. The finally returns the slot
                    // even when the probe throws, so a failing host cannot shrink the pool.
                    await semaphore.WaitAsync();
                    try
                    {
                        return await ProbeHostAsync(current);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
            }

            // WhenAll returns results in task order, which keeps address order. Null entries mark
            // hosts that did not answer or whose probe failed.
            var results = await Task.WhenAll(tasks);
            foreach (var device in results)
            {
                if (device != null)
                {
                    devices.Add(device);
                    DeviceDiscovered?.Invoke(this, device);
                }
            }

            return devices;
        }

        /// <summary>
        /// Probes a single address given as dotted text. IPAddress.Parse throws for text it rejects
        /// before ProbeHostAsync's catch is reached, so that exception reaches the caller; a host
        /// that does not answer yields null.
        /// </summary>
        public async Task<NetworkDevice> GetDeviceInfoAsync(string ip)
        {
            uint ipAddr = IpToUint(ip);
            return await ProbeHostAsync(ipAddr);
        }

        /// <summary>
        /// Returns null when the ping fails or times out after 1000 ms, or when anything else
        /// throws. A host that answers the ping always yields a device, with an empty MAC or
        /// hostname if ARP or DNS fail. A host that drops ICMP is treated as absent.
        /// </summary>
        private async Task<NetworkDevice> ProbeHostAsync(uint ipAddr)
        {
            try
            {
                string ipStr = UintToIpString(ipAddr);
                
                // The Ping is disposed as soon as its reply is checked, before the slower ARP and
                // DNS steps.
                using (Ping ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(ipStr, 1000);
                    if (reply.Status != IPStatus.Success)
                    {
                        return null;
                    }
                }

                // Six bytes are allocated and macAddrLen tells SendARP that size; FormatMac later
                // formats the whole buffer, not only the byte count SendARP reports back.
                byte[] macAddr = new byte[6];
                int macAddrLen = macAddr.Length;
                // BitConverter reads the four bytes in machine order, so the integer's memory
                // layout matches the byte order of the address. That differs from the
                // first-octet-high integer form used elsewhere in the class, which is why the
                // address is parsed again from text here.
                uint destIp = BitConverter.ToUInt32(IPAddress.Parse(ipStr).GetAddressBytes(), 0);
                // Passes 0 as the source address, so no source interface is named.
                int result = SendARP(destIp, 0, macAddr, ref macAddrLen);

                // Stays empty when ARP fails, and LookupManufacturer then returns "Unknown".
                string mac = string.Empty;
                if (result == 0)
                {
                    mac = FormatMac(macAddr);
                }

                string hostname = string.Empty;
                try
                {
                    // Dns.GetHostEntry is synchronous, so it runs on the thread pool. Any failure
                    // of the reverse lookup leaves the hostname empty instead of dropping the
                    // device.
                    var hostEntry = await Task.Run(() => Dns.GetHostEntry(ipStr));
                    hostname = hostEntry.HostName;
                }
                catch
                {
                    hostname = string.Empty;
                }

                string manufacturer = LookupManufacturer(mac);

                // Status and HasQuarivio are fixed starting values here; LastSeen is the local
                // time at which this probe finished.
                return new NetworkDevice
                {
                    IpAddress = ipStr,
                    MacAddress = mac,
                    Hostname = hostname,
                    Manufacturer = manufacturer,
                    Status = DeviceProtectionStatus.Unknown,
                    LastSeen = DateTime.Now,
                    HasQuarivio = false
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first IPv4 address and its mask on the first interface that is up and is
        /// neither loopback nor tunnel, in the order the system lists interfaces. Any exception, or
        /// no match, gives a pair of nulls; ScanNetworkAsync checks only the address.
        /// </summary>
        private Tuple<IPAddress, IPAddress> GetLocalNetworkInfo()
        {
            try
            {
                NetworkInterfaceType[] skipTypes = new[] 
                { 
                    NetworkInterfaceType.Loopback, 
                    NetworkInterfaceType.Tunnel 
                };

                foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (iface.OperationalStatus != OperationalStatus.Up) continue;

                    bool skip = false;
                    foreach (var t in skipTypes)
                    {
                        if (iface.NetworkInterfaceType == t) { skip = true; break; }
                    }
                    if (skip) continue;

                    var addresses = iface.GetIPProperties().UnicastAddresses;
                    foreach (var addr in addresses)
                    {
                        // Only IPv4 entries pass, so GetAddressBytes later yields four bytes and
                        // IPv4Mask fits the per-byte arithmetic in ScanNetworkAsync.
                        if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            return Tuple.Create(addr.Address, addr.IPv4Mask);
                        }
                    }
                }
            }
            catch
            {
            }

            return Tuple.Create<IPAddress, IPAddress>(null, null);
        }

        public static uint IpToUint(string ip)
        {
            var address = IPAddress.Parse(ip);
            return BytesToUint(address.GetAddressBytes());
        }

        /// <summary>
        /// Builds a big-endian number from the first four bytes whatever the machine byte order, so
        /// integer order matches address order.
        /// </summary>
        private static uint BytesToUint(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
            {
                // On little-endian machines BitConverter would reverse the octets, so the value is
                // assembled by shifting. For a first octet of 128 or more the int is negative
                // before the cast, and the uint cast keeps the same bits.
                return (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);
            }
            else
            {
                // On a big-endian machine a native read already puts bytes[0] in the high byte.
                return BitConverter.ToUInt32(bytes, 0);
            }
        }

        /// <summary>
        /// Inverse of BytesToUint: the high byte becomes the first octet.
        /// </summary>
        private static string UintToIpString(uint addr)
        {
            byte[] bytes = new byte[]
            {
                (byte)((addr >> 24) & 0xFF),
                (byte)((addr >> 16) & 0xFF),
                (byte)((addr >> 8) & 0xFF),
                (byte)(addr & 0xFF)
            };
            return new IPAddress(bytes).ToString();
        }

        /// <summary>
        /// Formats each byte as two upper-case hex digits joined by colons, the same shape as the
        /// OUI table keys. For example, {0x0A,0x1B,0x2C,0x3D,0x4E,0x5F} gives "0A:1B:2C:3D:4E:5F".
        /// </summary>
        public static string FormatMac(byte[] mac)
        {
            return string.Join(":", System.Linq.Enumerable.Select(mac, b => b.ToString("X2")));
        }

        /// <summary>
        /// The first 8 characters of a formatted MAC are its first three octets with their two
        /// colons. Null, empty (as after a failed ARP) or shorter input gives "Unknown".
        /// </summary>
        private static string LookupManufacturer(string mac)
        {
            if (string.IsNullOrEmpty(mac) || mac.Length < 8)
            {
                return "Unknown";
            }

            string oui = mac.Substring(0, 8).ToUpperInvariant();
            if (OuiDatabase.TryGetValue(oui, out string manufacturer))
            {
                return manufacturer;
            }

            return "Unknown";
        }
    }
}
