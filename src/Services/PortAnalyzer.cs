/*
 * Lists the machine's local IPv4 TCP and UDP endpoints from the Windows IP helper tables and
 * labels each one with its owning process name, a service name from a fixed port table and a
 * suspicion flag. The constructor fills the lookup tables once, and they are only read after that.
 * GetOpenPorts builds a new list on each call by reading TCP rows and then UDP rows. A
 * process-name cache is shared by both reads and lasts only for that call. Every filter and lookup
 * method calls GetOpenPorts again, so each query reads a fresh snapshot of the OS tables.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Linq;

namespace Quarivio.Core.Vulnerability
{
    public class PortAnalyzer
    {
        /// <summary>
        /// Maps a port number to a display name. It supplies both the Service text and the
        /// IsKnownService flag, for TCP and UDP alike.
        /// </summary>
        private readonly Dictionary<int, string> _serviceMap;
        private readonly HashSet<int> _suspiciousPorts;
        /// <summary>
        /// A port in this set gets IsSuspicious for both protocols. A port can sit in this set and
        /// in _serviceMap at once (5000, for example), and is then both known and suspicious.
        /// </summary>
        private readonly HashSet<int> _backdoorPorts;

        /// <summary>
        /// Called twice per enumeration: first with a null buffer and zero length to learn the
        /// needed size, then with a buffer of that size.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(
            IntPtr pTcpTable,
            ref int dwOutBufLen,
            bool sort,
            int ipVersion,
            int tblClass,
            int reserved);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedUdpTable(
            IntPtr pUdpTable,
            ref int dwOutBufLen,
            bool sort,
            int ipVersion,
            int tblClass,
            int reserved);

        /// <summary>
        /// Address family that picks the IPv4 tables. Both enumerations pass it, so only IPv4
        /// endpoints are returned.
        /// </summary>
        private const int AF_INET = 2;
        private const int AF_INET6 = 23;
        /// <summary>
        /// Table class that returns TCP rows in every state, each with the owning process id.
        /// </summary>
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        /// <summary>
        /// Table class that returns UDP rows with the owning process id.
        /// </summary>
        private const int UDP_TABLE_OWNER_PID = 1;

        /// <summary>
        /// Field order and types must match the native IPv4 TCP row, because rows are read by
        /// stepping a pointer by Marshal.SizeOf of this struct. Port fields hold the port in
        /// network byte order.
        /// </summary>
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
            public uint dwOwningPid;
        }

        /// <summary>
        /// IPv6 row layout. The two 16-byte address arrays are marshalled inline as fixed-length
        /// arrays.
        /// </summary>
        private struct MIB_TCP6ROW_OWNER_PID
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] localAddr;
            public uint dwLocalScopeId;
            public uint dwLocalPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] remoteAddr;
            public uint dwRemoteScopeId;
            public uint dwRemotePort;
            public uint dwState;
            public uint dwOwningPid;
        }

        /// <summary>
        /// Declares only the entry count. Its marshalled size is the offset from the start of the
        /// returned buffer to the first row.
        /// </summary>
        private struct MIB_TCPTABLE_OWNER_PID
        {
            public uint dwNumEntries;
        }

        private struct MIB_TCP6TABLE_OWNER_PID
        {
            public uint dwNumEntries;
        }

        private struct MIB_UDPROW_OWNER_PID
        {
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwOwningPid;
        }

        /// <summary>
        /// UDP table header. As with TCP, its size gives the offset to the first UDP row.
        /// </summary>
        private struct MIB_UDPTABLE_OWNER_PID
        {
            public uint dwNumEntries;
        }

        /// <summary>
        /// The collections must be created before the Initialize calls, which fill them.
        /// </summary>
        public PortAnalyzer()
        {
            _serviceMap = new Dictionary<int, string>();
            _suspiciousPorts = new HashSet<int>();
            _backdoorPorts = new HashSet<int>();

            InitializeServiceMap();
            InitializeSuspiciousPorts();
        }

        /// <summary>
        /// Uses indexer assignment, so a repeated key would overwrite the earlier name rather than
        /// throw. Ports 194 and 6667 are separate keys that share the name "IRC".
        /// </summary>
        private void InitializeServiceMap()
        {
            _serviceMap[7] = "Echo";
            _serviceMap[9] = "Discard";
            _serviceMap[13] = "Daytime";
            _serviceMap[17] = "QOTD";
            _serviceMap[19] = "Chargen";
            _serviceMap[20] = "FTP Data";
            _serviceMap[21] = "FTP Control";
            _serviceMap[22] = "SSH";
            _serviceMap[23] = "Telnet";
            _serviceMap[25] = "SMTP";
            _serviceMap[37] = "Time";
            _serviceMap[42] = "WINS";
            _serviceMap[43] = "WHOIS";
            _serviceMap[49] = "TACACS";
            _serviceMap[53] = "DNS";
            _serviceMap[67] = "DHCP Server";
            _serviceMap[68] = "DHCP Client";
            _serviceMap[69] = "TFTP";
            _serviceMap[70] = "Gopher";
            _serviceMap[79] = "Finger";
            _serviceMap[80] = "HTTP";
            _serviceMap[88] = "Kerberos";
            _serviceMap[102] = "ISO-TSAP";
            _serviceMap[104] = "ACR/NEMA DICOM";
            _serviceMap[110] = "POP3";
            _serviceMap[111] = "RPCBind";
            _serviceMap[113] = "Ident";
            _serviceMap[119] = "NNTP";
            _serviceMap[123] = "NTP";
            _serviceMap[135] = "MSRPC";
            _serviceMap[137] = "NetBIOS Name";
            _serviceMap[138] = "NetBIOS Datagram";
            _serviceMap[139] = "NetBIOS Session";
            _serviceMap[143] = "IMAP";
            _serviceMap[161] = "SNMP";
            _serviceMap[162] = "SNMP Trap";
            _serviceMap[179] = "BGP";
            _serviceMap[194] = "IRC";
            _serviceMap[201] = "AppleTalk";
            _serviceMap[220] = "IMAP3";
            _serviceMap[389] = "LDAP";
            _serviceMap[443] = "HTTPS";
            _serviceMap[445] = "SMB";
            _serviceMap[464] = "Kerberos Change";
            _serviceMap[465] = "SMTPS";
            _serviceMap[500] = "ISAKMP";
            _serviceMap[514] = "Syslog";
            _serviceMap[515] = "LPD";
            _serviceMap[520] = "RIP";
            _serviceMap[521] = "RIPng";
            _serviceMap[530] = "RPC";
            _serviceMap[543] = "Klogin";
            _serviceMap[544] = "Kshell";
            _serviceMap[548] = "AFP";
            _serviceMap[554] = "RTSP";
            _serviceMap[587] = "SMTP Submission";
            _serviceMap[593] = "HTTP RPC";
            _serviceMap[631] = "IPP";
            _serviceMap[636] = "LDAPS";
            _serviceMap[691] = "MS Exchange";
            _serviceMap[749] = "Kerberos Admin";
            _serviceMap[873] = "Rsync";
            _serviceMap[902] = "VMware Auth";
            _serviceMap[993] = "IMAPS";
            _serviceMap[995] = "POP3S";
            _serviceMap[1080] = "SOCKS";
            _serviceMap[1194] = "OpenVPN";
            _serviceMap[1433] = "MSSQL";
            _serviceMap[1434] = "MSSQL Monitor";
            _serviceMap[1443] = "IES License";
            _serviceMap[1521] = "Oracle DB";
            _serviceMap[1723] = "PPTP";
            _serviceMap[1812] = "RADIUS Auth";
            _serviceMap[1813] = "RADIUS Accounting";
            _serviceMap[1883] = "MQTT";
            _serviceMap[1900] = "SSDP";
            _serviceMap[2049] = "NFS";
            _serviceMap[2082] = "cPanel";
            _serviceMap[2083] = "cPanel SSL";
            _serviceMap[2086] = "WHM";
            _serviceMap[2087] = "WHM SSL";
            _serviceMap[2181] = "ZooKeeper";
            _serviceMap[2222] = "DirectAdmin";
            _serviceMap[2375] = "Docker";
            _serviceMap[2376] = "Docker SSL";
            _serviceMap[3268] = "LDAP Global";
            _serviceMap[3269] = "LDAP Global SSL";
            _serviceMap[3306] = "MySQL";
            _serviceMap[3389] = "RDP";
            _serviceMap[3690] = "SVN";
            _serviceMap[4369] = "Erlang Port Mapper";
            _serviceMap[4443] = "Pharos";
            _serviceMap[5000] = "UPnP";
            _serviceMap[5060] = "SIP";
            _serviceMap[5061] = "SIP TLS";
            _serviceMap[5222] = "XMPP Client";
            _serviceMap[5269] = "XMPP Server";
            _serviceMap[5432] = "PostgreSQL";
            _serviceMap[5672] = "AMQP";
            _serviceMap[5900] = "VNC";
            _serviceMap[5938] = "TeamViewer";
            _serviceMap[5984] = "CouchDB";
            _serviceMap[6379] = "Redis";
            _serviceMap[6443] = "Kubernetes API";
            _serviceMap[6667] = "IRC";
            _serviceMap[7001] = "WebLogic";
            _serviceMap[7002] = "WebLogic SSL";
            _serviceMap[8000] = "HTTP Alt";
            _serviceMap[8080] = "HTTP Proxy";
            _serviceMap[8081] = "HTTP Alt 2";
            _serviceMap[8443] = "HTTPS Alt";
            _serviceMap[8888] = "HTTP Alt 3";
            _serviceMap[9000] = "SonarQube";
            _serviceMap[9090] = "Web Admin";
            _serviceMap[9092] = "Kafka";
            _serviceMap[9200] = "Elasticsearch";
            _serviceMap[9300] = "Elasticsearch Transport";
            _serviceMap[9418] = "Git";
            _serviceMap[10000] = "Webmin";
            _serviceMap[11211] = "Memcached";
            _serviceMap[15672] = "RabbitMQ Management";
            _serviceMap[25565] = "Minecraft";
            _serviceMap[27017] = "MongoDB";
            _serviceMap[27018] = "MongoDB Shard";
            _serviceMap[28017] = "MongoDB Web";
            _serviceMap[50000] = "SAP";
        }

        /// <summary>
        /// Fills only _backdoorPorts. HashSet.Add ignores a repeated value.
        /// </summary>
        private void InitializeSuspiciousPorts()
        {
            _backdoorPorts.Add(1);
            _backdoorPorts.Add(2);
            _backdoorPorts.Add(31);
            _backdoorPorts.Add(41);
            _backdoorPorts.Add(58);
            _backdoorPorts.Add(146);
            _backdoorPorts.Add(170);
            _backdoorPorts.Add(456);
            _backdoorPorts.Add(555);
            _backdoorPorts.Add(666);
            _backdoorPorts.Add(1001);
            _backdoorPorts.Add(1011);
            _backdoorPorts.Add(1095);
            _backdoorPorts.Add(1170);
            _backdoorPorts.Add(1234);
            _backdoorPorts.Add(1243);
            _backdoorPorts.Add(1245);
            _backdoorPorts.Add(1492);
            _backdoorPorts.Add(1524);
            _backdoorPorts.Add(1600);
            _backdoorPorts.Add(1807);
            _backdoorPorts.Add(1981);
            _backdoorPorts.Add(1999);
            _backdoorPorts.Add(2001);
            _backdoorPorts.Add(2023);
            _backdoorPorts.Add(2115);
            _backdoorPorts.Add(2140);
            _backdoorPorts.Add(2283);
            _backdoorPorts.Add(2565);
            _backdoorPorts.Add(2583);
            _backdoorPorts.Add(2773);
            _backdoorPorts.Add(2801);
            _backdoorPorts.Add(3024);
            _backdoorPorts.Add(3150);
            _backdoorPorts.Add(3700);
            _backdoorPorts.Add(4000);
            _backdoorPorts.Add(4092);
            _backdoorPorts.Add(4321);
            _backdoorPorts.Add(4444);
            _backdoorPorts.Add(4567);
            _backdoorPorts.Add(4590);
            _backdoorPorts.Add(5000);
            _backdoorPorts.Add(5001);
            _backdoorPorts.Add(5321);
            _backdoorPorts.Add(5400);
            _backdoorPorts.Add(5401);
            _backdoorPorts.Add(5402);
            _backdoorPorts.Add(5555);
            _backdoorPorts.Add(5556);
            _backdoorPorts.Add(5569);
            _backdoorPorts.Add(5742);
            _backdoorPorts.Add(6400);
            _backdoorPorts.Add(6669);
            _backdoorPorts.Add(6670);
            _backdoorPorts.Add(6771);
            _backdoorPorts.Add(6776);
            _backdoorPorts.Add(6939);
            _backdoorPorts.Add(6969);
            _backdoorPorts.Add(7000);
            _backdoorPorts.Add(7215);
            _backdoorPorts.Add(7300);
            _backdoorPorts.Add(7301);
            _backdoorPorts.Add(7306);
            _backdoorPorts.Add(7307);
            _backdoorPorts.Add(7308);
            _backdoorPorts.Add(7789);
            _backdoorPorts.Add(8787);
            _backdoorPorts.Add(9872);
            _backdoorPorts.Add(9873);
            _backdoorPorts.Add(9874);
            _backdoorPorts.Add(9875);
            _backdoorPorts.Add(9876);
            _backdoorPorts.Add(9878);
            _backdoorPorts.Add(9989);
            _backdoorPorts.Add(10067);
            _backdoorPorts.Add(10167);
            _backdoorPorts.Add(10520);
            _backdoorPorts.Add(10607);
            _backdoorPorts.Add(11000);
            _backdoorPorts.Add(11223);
            _backdoorPorts.Add(12076);
            _backdoorPorts.Add(12223);
            _backdoorPorts.Add(12345);
            _backdoorPorts.Add(12346);
            _backdoorPorts.Add(12361);
            _backdoorPorts.Add(12362);
            _backdoorPorts.Add(12631);
            _backdoorPorts.Add(13000);
            _backdoorPorts.Add(16969);
            _backdoorPorts.Add(20000);
            _backdoorPorts.Add(20001);
            _backdoorPorts.Add(20034);
            _backdoorPorts.Add(21544);
            _backdoorPorts.Add(22222);
            _backdoorPorts.Add(23456);
            _backdoorPorts.Add(26274);
            _backdoorPorts.Add(27374);
            _backdoorPorts.Add(27573);
            _backdoorPorts.Add(30100);
            _backdoorPorts.Add(30101);
            _backdoorPorts.Add(30102);
            _backdoorPorts.Add(31337);
            _backdoorPorts.Add(31338);
            _backdoorPorts.Add(33333);
            _backdoorPorts.Add(33911);
            _backdoorPorts.Add(34324);
            _backdoorPorts.Add(40421);
            _backdoorPorts.Add(40422);
            _backdoorPorts.Add(40423);
            _backdoorPorts.Add(40426);
            _backdoorPorts.Add(44444);
            _backdoorPorts.Add(47262);
            _backdoorPorts.Add(49301);
            _backdoorPorts.Add(50505);
            _backdoorPorts.Add(50766);
            _backdoorPorts.Add(53001);
            _backdoorPorts.Add(54320);
            _backdoorPorts.Add(54321);
            _backdoorPorts.Add(57341);
            _backdoorPorts.Add(58339);
            _backdoorPorts.Add(60000);
            _backdoorPorts.Add(61466);
            _backdoorPorts.Add(65000);
        }

        /// <summary>
        /// TCP rows come first, then UDP rows, in the table order the API returns. If an API call
        /// fails, that protocol is left out without any error, so the result can be partial or
        /// empty. Sharing processNames means a pid resolved during the TCP pass is not looked up
        /// again for UDP.
        /// </summary>
        public List<PortInfo> GetOpenPorts()
        {
            var ports = new List<PortInfo>();
            var processNames = new Dictionary<int, string>();

            EnumerateTcpPorts(ports, processNames);
            EnumerateUdpPorts(ports, processNames);

            return ports;
        }

        private void EnumerateTcpPorts(List<PortInfo> ports, Dictionary<int, string> processNames)
        {
            // Size query. Passing a zero length is expected to fail with 122
            // (ERROR_INSUFFICIENT_BUFFER) and write the required size into bufferSize. Any other
            // non-zero code ends the TCP pass.
            int bufferSize = 0;
            uint result = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);

            if (result != 0 && result != 122)
                return;

            // Unmanaged buffer. The finally block frees it on every path, including the early
            // return after a failed second call.
            IntPtr tcpTable = Marshal.AllocHGlobal(bufferSize);

            try
            {
                // The table can grow between the two calls, so this call can still fail. The TCP
                // pass then adds nothing.
                result = GetExtendedTcpTable(tcpTable, ref bufferSize, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);

                if (result != 0)
                    return;

                MIB_TCPTABLE_OWNER_PID tcpTableStruct = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(tcpTable, typeof(MIB_TCPTABLE_OWNER_PID));
                // The first row starts right after the header's entry count.
                IntPtr rowPtr = (IntPtr)((long)tcpTable + Marshal.SizeOf(typeof(MIB_TCPTABLE_OWNER_PID)));

                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));

                for (int i = 0; i < tcpTableStruct.dwNumEntries; i++)
                {
                    MIB_TCPROW_OWNER_PID row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));

                    // Swaps the two low bytes to turn network order into host order. For port 443
                    // (0x01BB) the stored value is 0xBB01: 0xBB01 >> 8 = 0xBB, and (0x01) << 8 =
                    // 0x100, so the OR gives 0x1BB = 443.
                    int port = (int)((row.dwLocalPort >> 8) | ((row.dwLocalPort & 0xFF) << 8));
                    int processId = (int)row.dwOwningPid;
                    string processName = GetProcessName(processId, processNames);
                    string serviceName = GetServiceName(port);
                    bool isKnownService = _serviceMap.ContainsKey(port);
                    bool isSuspicious = _backdoorPorts.Contains(port);
                    // The "ESTABLISHED" text is compared below, so changing TcpStateToString's
                    // strings changes this check.
                    string state = TcpStateToString(row.dwState);

                    // Extra heuristic that applies to TCP only. An established connection on a
                    // local port above 49152 (49152 itself does not count) is flagged unless its
                    // process is exactly "svchost" or "System". The name match is case-sensitive,
                    // and names of the form "Unknown (PID n)" are not excluded. Example: port
                    // 50000, ESTABLISHED, process "app" → suspicious. Port 50000 is also in
                    // _serviceMap, so its Description stays "SAP".
                    if (port > 49152 && state == "ESTABLISHED" && processName != "svchost" && processName != "System")
                    {
                        isSuspicious = true;
                    }

                    // Description priority is the known service name first, then the suspicious
                    // text, then "Unknown service".
                    PortInfo portInfo = new PortInfo
                    {
                        Port = port,
                        Protocol = "TCP",
                        Process = processName,
                        Service = serviceName,
                        State = state,
                        ProcessId = processId,
                        IsKnownService = isKnownService,
                        IsSuspicious = isSuspicious,
                        Description = isKnownService ? serviceName : (isSuspicious ? "Potentially suspicious port" : "Unknown service")
                    };

                    ports.Add(portInfo);
                    // Moves to the next row by the managed row size, which must equal the native
                    // row size.
                    rowPtr = (IntPtr)((long)rowPtr + rowSize);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(tcpTable);
            }
        }

        /// <summary>
        /// Uses the same two-call size-then-fill pattern as the TCP pass. UDP rows carry no state,
        /// and the ephemeral-port heuristic is not applied here.
        /// </summary>
        private void EnumerateUdpPorts(List<PortInfo> ports, Dictionary<int, string> processNames)
        {
            int bufferSize = 0;
            uint result = GetExtendedUdpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, UDP_TABLE_OWNER_PID, 0);

            if (result != 0 && result != 122)
                return;

            IntPtr udpTable = Marshal.AllocHGlobal(bufferSize);

            try
            {
                result = GetExtendedUdpTable(udpTable, ref bufferSize, true, AF_INET, UDP_TABLE_OWNER_PID, 0);

                if (result != 0)
                    return;

                MIB_UDPTABLE_OWNER_PID udpTableStruct = (MIB_UDPTABLE_OWNER_PID)Marshal.PtrToStructure(udpTable, typeof(MIB_UDPTABLE_OWNER_PID));
                IntPtr rowPtr = (IntPtr)((long)udpTable + Marshal.SizeOf(typeof(MIB_UDPTABLE_OWNER_PID)));

                int rowSize = Marshal.SizeOf(typeof(MIB_UDPROW_OWNER_PID));

                for (int i = 0; i < udpTableStruct.dwNumEntries; i++)
                {
                    MIB_UDPROW_OWNER_PID row = (MIB_UDPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_UDPROW_OWNER_PID));

                    // Same byte swap as for TCP. Stored 0x3500 gives 0x35 | 0x0000 = 53.
                    int port = (int)((row.dwLocalPort >> 8) | ((row.dwLocalPort & 0xFF) << 8));
                    int processId = (int)row.dwOwningPid;
                    string processName = GetProcessName(processId, processNames);
                    string serviceName = GetServiceName(port);
                    bool isKnownService = _serviceMap.ContainsKey(port);
                    bool isSuspicious = _backdoorPorts.Contains(port);

                    PortInfo portInfo = new PortInfo
                    {
                        Port = port,
                        Protocol = "UDP",
                        Process = processName,
                        Service = serviceName,
                        State = "LISTENING",
                        ProcessId = processId,
                        IsKnownService = isKnownService,
                        IsSuspicious = isSuspicious,
                        Description = isKnownService ? serviceName : (isSuspicious ? "Potentially suspicious port" : "Unknown service")
                    };

                    ports.Add(portInfo);
                    rowPtr = (IntPtr)((long)rowPtr + rowSize);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(udpTable);
            }
        }

        /// <summary>
        /// Pids 0 and 4 get fixed names without a cache entry or a process lookup. Other pids are
        /// resolved once per GetOpenPorts call through the shared cache.
        /// </summary>
        private string GetProcessName(int pid, Dictionary<int, string> cache)
        {
            if (pid == 0)
                return "System Idle Process";

            if (pid == 4)
                return "System";

            string name;
            if (cache.TryGetValue(pid, out name))
                return name;

            try
            {
                // Process.ProcessName has no ".exe" extension, which is why the svchost comparison
                // in the TCP pass uses the bare name.
                using (Process process = Process.GetProcessById(pid))
                {
                    name = process.ProcessName;
                }
            }
            catch
            {
                name = "Unknown (PID " + pid + ")";
            }

            // Failed lookups are cached too, so a pid that failed once is not retried for the rest
            // of the call.
            cache[pid] = name;
            return name;
        }

        /// <summary>
        /// Returns "Unknown" for an unmapped port. This differs from the Description text "Unknown
        /// service".
        /// </summary>
        private string GetServiceName(int port)
        {
            string service;
            if (_serviceMap.TryGetValue(port, out service))
                return service;

            return "Unknown";
        }

        /// <summary>
        /// Maps the native TCP state codes 1–12 to names. Any other value gives "UNKNOWN". The
        /// "ESTABLISHED" and "LISTENING" strings are compared elsewhere, so they must stay in step
        /// with those checks.
        /// </summary>
        private string TcpStateToString(uint state)
        {
            switch (state)
            {
                case 1: return "CLOSED";
                case 2: return "LISTENING";
                case 3: return "SYN_SENT";
                case 4: return "SYN_RECEIVED";
                case 5: return "ESTABLISHED";
                case 6: return "FIN_WAIT_1";
                case 7: return "FIN_WAIT_2";
                case 8: return "CLOSE_WAIT";
                case 9: return "CLOSING";
                case 10: return "LAST_ACK";
                case 11: return "TIME_WAIT";
                case 12: return "DELETE_TCB";
                default: return "UNKNOWN";
            }
        }

        /// <summary>
        /// Takes a new snapshot and keeps the rows flagged by either the backdoor set or the TCP
        /// ephemeral-port heuristic.
        /// </summary>
        public List<PortInfo> GetSuspiciousPorts()
        {
            List<PortInfo> allPorts = GetOpenPorts();
            List<PortInfo> suspicious = new List<PortInfo>();

            for (int i = 0; i < allPorts.Count; i++)
            {
                if (allPorts[i].IsSuspicious)
                    suspicious.Add(allPorts[i]);
            }

            return suspicious;
        }

        /// <summary>
        /// Takes a new snapshot. The result holds TCP rows in the LISTENING state plus every UDP
        /// row.
        /// </summary>
        public List<PortInfo> GetListeningPorts()
        {
            List<PortInfo> allPorts = GetOpenPorts();
            List<PortInfo> listening = new List<PortInfo>();

            for (int i = 0; i < allPorts.Count; i++)
            {
                if (allPorts[i].State == "LISTENING")
                    listening.Add(allPorts[i]);
            }

            return listening;
        }

        /// <summary>
        /// Several rows can share a port (a listener plus its connections, for example). The first
        /// match in TCP-then-UDP table order wins. The protocol is compared case-insensitively, and
        /// null is returned when nothing matches.
        /// </summary>
        public PortInfo FindPort(int port, string protocol)
        {
            List<PortInfo> allPorts = GetOpenPorts();

            for (int i = 0; i < allPorts.Count; i++)
            {
                if (allPorts[i].Port == port && allPorts[i].Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase))
                    return allPorts[i];
            }

            return null;
        }

        /// <summary>
        /// True if any row of either protocol has this local port, whatever its state. A row in
        /// TIME_WAIT or CLOSE_WAIT counts as open.
        /// </summary>
        public bool IsPortOpen(int port)
        {
            List<PortInfo> allPorts = GetOpenPorts();

            for (int i = 0; i < allPorts.Count; i++)
            {
                if (allPorts[i].Port == port)
                    return true;
            }

            return false;
        }
    }
}
