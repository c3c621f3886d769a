/*
 * Scans a byte buffer or a file against a fixed in-memory table of signature rules and returns the
 * threat names of the rules that fire. The constructor fills the rule list once through
 * InitializeRules. MatchRules then walks every rule in insertion order. For each rule it first
 * runs a Boyer-Moore-Horspool search for the rule's raw byte patterns, then counts distinct strong
 * and weak string hits over an ASCII decoding of the same bytes. The rule named "UPX_Packed" is
 * handled apart: its byte patterns are skipped and a PE header walk looks for at least two of the
 * section names "UPX0", "UPX1" and "UPX2". The little-endian readers return -1 for out-of-range
 * offsets, and each caller turns that value into a failed check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Quarivio.Models;

namespace Quarivio.Core
{
    /// <summary>
    /// The only state is the rule list built in the constructor. Nothing in the class adds to or
    /// changes _rules after construction, so every MatchRules call reads the same table.
    /// </summary>
    public class YaraEngine
    {
        /// <summary>
        /// Ordered rule table. MatchRules reports threat names in this order. A name can appear
        /// twice in one result only if two rules share a ThreatName.
        /// </summary>
        private readonly List<YaraRule> _rules;

        /// <summary>
        /// The list must exist before InitializeRules runs, because that method only appends to
        /// _rules.
        /// </summary>
        public YaraEngine()
        {
            _rules = new List<YaraRule>();
            // Runs once per engine instance, so each new YaraEngine rebuilds every rule and all of
            // its pattern arrays.
            InitializeRules();
        }

        /// <summary>
        /// Appends every rule to _rules; MatchRules later reads them in this order. Byte patterns
        /// are searched as exact bytes whatever CaseInsensitive says. Patterns built with
        /// Encoding.Unicode are UTF-16LE, so they catch wide text that the ASCII string view
        /// misses, since that view keeps the zero byte between letters. Within one rule,
        /// overlapping strong patterns each count once. For example, the text "wevtutil cl
        /// Security" holds both "wevtutil cl" and "wevtutil cl Security", which gives two strong
        /// hits from one occurrence. Any list a rule leaves unset keeps its empty default.
        /// </summary>
        private void InitializeRules()
        {
            // UPX Packed Rule
            _rules.Add(new YaraRule
            {
                Name = "UPX_Packed",
                BytePatterns = new List<byte[]>
                {
                    Encoding.ASCII.GetBytes("UPX0"),
                    Encoding.ASCII.GetBytes("UPX1"),
                    Encoding.ASCII.GetBytes("UPX!")
                },
                ThreatName = "Packed.UPX",
                Severity = ThreatSeverity.Low,
                CaseInsensitive = false
            });

            // Shellcode NOP Sled (512 bytes of 0x90)
            byte[] nopSled = new byte[512];
            // new byte[] starts zeroed, so this fill is what makes all 512 entries 0x90. The byte
            // search then needs 512 such bytes in a row in the scanned data.
            for (int i = 0; i < nopSled.Length; i++) nopSled[i] = 0x90;
            // Only a byte pattern is given, so StringPatterns keeps its empty default and the
            // string stage scores zero strong hits. This rule can fire only through the byte
            // search.
            _rules.Add(new YaraRule
            {
                Name = "Shellcode_NOP_Sled",
                BytePatterns = new List<byte[]> { nopSled },
                ThreatName = "Shellcode.NOPSled",
                Severity = ThreatSeverity.High,
                CaseInsensitive = false
            });

            // Base64 Encoded PE Header
            _rules.Add(new YaraRule
            {
                Name = "Base64_PE_Header",
                StringPatterns = new List<string>
                {
                    "TVqQAAMAAAA",
                    "TVpQAAIAAAA",
                    "TVoAAAAAAAA"
                },
                ThreatName = "Encoded.Base64PE",
                Severity = ThreatSeverity.High,
                CaseInsensitive = false
            });

            // Powershell Download Cradle (context-specific IEX/New-Object patterns)
            _rules.Add(new YaraRule
            {
                Name = "PowerShell_DownloadCradle",
                StringPatterns = new List<string>
                {
                    "IEX (New-Object Net.WebClient).DownloadString",
                    "IEX(New-Object Net.WebClient).DownloadString",
                    "Invoke-Expression (New-Object Net.WebClient).DownloadString",
                    "Invoke-Expression(New-Object Net.WebClient).DownloadString"
                },
                WeakPatterns = new List<string>
                {
                    "Invoke-Expression",
                    "New-Object Net.WebClient",
                    "DownloadString",
                    "DownloadFile",
                    "Invoke-WebRequest",
                    "Start-BitsTransfer",
                    "Net.ServicePointManager"
                },
                ThreatName = "PowerShell.DownloadCradle",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // Ransomware Contextual Phrases
            _rules.Add(new YaraRule
            {
                Name = "Ransomware_Indicators",
                StringPatterns = new List<string>
                {
                    "Your files have been encrypted",
                    "pay to restore",
                    "All your files",
                    "bitcoin address"
                },
                WeakPatterns = new List<string>
                {
                    "Bitcoin",
                    "decrypt",
                    ".onion",
                    "wallet",
                    "ransom",
                    "recovery key"
                },
                ThreatName = "Ransomware.Generic",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // Keylogger Patterns
            _rules.Add(new YaraRule
            {
                Name = "Keylogger_Patterns",
                StringPatterns = new List<string>
                {
                    "keystroke log",
                    "logged keystrokes",
                    "keypress log"
                },
                WeakPatterns = new List<string>
                {
                    "keylog",
                    "GetAsyncKeyState",
                    "SetWindowsHookEx",
                    "GetKeyboardState",
                    "GetKeyState"
                },
                ThreatName = "Keylogger.Generic",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // C2 Beacon Patterns
            _rules.Add(new YaraRule
            {
                Name = "C2_Beacon_Patterns",
                StringPatterns = new List<string>
                {
                    "/pixel.gif",
                    "/submit.php",
                    "/gate.php",
                    "/panel/gate",
                    "botid"
                },
                WeakPatterns = new List<string>
                {
                    "beacon",
                    "callback",
                    "heartbeat",
                    "checkin",
                    "/command"
                },
                ThreatName = "Backdoor.C2Beacon",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // CryptoMiner Patterns
            _rules.Add(new YaraRule
            {
                Name = "CryptoMiner_Patterns",
                StringPatterns = new List<string>
                {
                    "stratum+tcp://",
                    "xmrig",
                    "minerd",
                    "coinhive",
                    "cryptonight",
                    "hashrate",
                    "mining pool",
                    "stratum+ssl://",
                    "monero",
                    "NiceHash"
                },
                ThreatName = "CryptoMiner.Generic",
                Severity = ThreatSeverity.Medium,
                CaseInsensitive = true
            });

            // Credential Harvesting
            _rules.Add(new YaraRule
            {
                Name = "Credential_Harvesting",
                StringPatterns = new List<string>
                {
                    "mimikatz",
                    "sekurlsa"
                },
                WeakPatterns = new List<string>
                {
                    "SAM database",
                    "lsass",
                    "wdigest",
                    "kerberos ticket",
                    "ntlm hash",
                    "password",
                    "credential",
                    "passwd"
                },
                ThreatName = "CredentialStealer.Generic",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // Privilege Escalation Indicators
            _rules.Add(new YaraRule
            {
                Name = "Privilege_Escalation",
                StringPatterns = new List<string>(),
                WeakPatterns = new List<string>
                {
                    "SeDebugPrivilege",
                    "AdjustTokenPrivileges",
                    "ImpersonateLoggedOnUser",
                    "SeImpersonatePrivilege",
                    "SeTcbPrivilege",
                    "SeAssignPrimaryTokenPrivilege",
                    "SeBackupPrivilege",
                    "SeRestorePrivilege"
                },
                ThreatName = "PrivEsc.Generic",
                Severity = ThreatSeverity.High,
                CaseInsensitive = false
            });

            // Persistence Mechanisms (explicit autorun registry paths only)
            _rules.Add(new YaraRule
            {
                Name = "Persistence_Mechanisms",
                StringPatterns = new List<string>
                {
                    "Winlogon\\Shell",
                    "Winlogon\\Userinit"
                },
                WeakPatterns = new List<string>
                {
                    "CurrentVersion\\Run",
                    "schtasks",
                    "sc create",
                    "HKLM\\SYSTEM\\CurrentControlSet\\Services",
                    "CurrentVersion\\RunOnce",
                    "TaskScheduler",
                    "startup folder"
                },
                ThreatName = "Persistence.Generic",
                Severity = ThreatSeverity.Medium,
                CaseInsensitive = true
            });

            // Anti-Analysis Checks
            _rules.Add(new YaraRule
            {
                Name = "Anti_Analysis",
                StringPatterns = new List<string>
                {
                    "SbieDll",
                    "sbiedll.dll",
                    "wine_get_unix_file_name",
                    "vboxservice",
                    "vmtoolsd"
                },
                WeakPatterns = new List<string>
                {
                    "IsDebuggerPresent",
                    "CheckRemoteDebuggerPresent",
                    "vmware",
                    "virtualbox",
                    "sandbox",
                    "wireshark",
                    "procmon",
                    "ollydbg",
                    "x64dbg"
                },
                ThreatName = "AntiAnalysis.Generic",
                Severity = ThreatSeverity.Medium,
                CaseInsensitive = true
            });

            // Cobalt Strike Beacon Config & Strings
            _rules.Add(new YaraRule
            {
                Name = "CobaltStrike_Beacon_Config",
                BytePatterns = new List<byte[]>
                {
                    // "ihihik" header
                    new byte[] { 0x69, 0x68, 0x69, 0x68, 0x69, 0x6B }
                },
                StringPatterns = new List<string>
                {
                    // Beacon format string, named pipe pattern, beacon module names
                    "%s.4%08x%08x%08x%08x%08x.%08x%08x%08x%08x%08x%08x%08x.%08x%08x%08x%08x%08x%08x%08x.%08x%08x%08x%08x%08x%08x%08x",
                    "\\\\%s\\pipe\\msagent_%x",
                    "beacon.x64.dll",
                    "beacon.dll",
                    "ReflectiveLoader"
                },
                WeakPatterns = new List<string>
                {
                    "could not connect to pipe",
                    "%02d/%02d/%02d %02d:%02d:%02d"
                },
                ThreatName = "CobaltStrike.Beacon",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Cobalt Strike Sleep Mask
            _rules.Add(new YaraRule
            {
                Name = "CobaltStrike_Sleep_Mask",
                BytePatterns = new List<byte[]>
                {
                    new byte[] { 0x4C, 0x8B, 0x53, 0x08, 0x45, 0x8B, 0x0A, 0x45, 0x8B, 0x5A, 0x04 },
                    new byte[] { 0x49, 0x8B, 0x41, 0x08, 0x48, 0x8B, 0x48, 0x08, 0x48, 0x8B, 0x51, 0x40 }
                },
                StringPatterns = new List<string>
                {
                    ".http-get",
                    ".http-post"
                },
                WeakPatterns = new List<string>
                {
                    "sleeptime",
                    "jitter"
                },
                ThreatName = "CobaltStrike.SleepMask",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Meterpreter Staged/Stageless
            _rules.Add(new YaraRule
            {
                Name = "Meterpreter_Staged",
                BytePatterns = new List<byte[]>
                {
                    new byte[] { 0xFC, 0xE8, 0x82, 0x00, 0x00, 0x00, 0x60, 0x89, 0xE5 },
                    new byte[] { 0xFC, 0xE8, 0x8F, 0x00, 0x00, 0x00, 0x60, 0x31, 0xD2 },
                    new byte[] { 0xFC, 0x48, 0x83, 0xE4, 0xF0, 0xE8, 0xC0, 0x00, 0x00, 0x00 }
                },
                StringPatterns = new List<string>
                {
                    "metsrv.dll",
                    "ext_server_",
                    "stdapi_",
                    "core_channel_"
                },
                ThreatName = "Meterpreter.Staged",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Has byte and strong string patterns but no weak ones. Without a byte hit, it fires
            // only when at least two of its five case-sensitive strings appear, because the
            // one-strong-hit path needs weak patterns.
            _rules.Add(new YaraRule
            {
                Name = "Meterpreter_Stageless",
                BytePatterns = new List<byte[]>
                {
                    new byte[] { 0x4D, 0x5A, 0x52, 0x45, 0x56, 0x45, 0x52, 0x53, 0x45 },
                    new byte[] { 0xFC, 0x48, 0x83, 0xE4, 0xF0, 0xE8, 0xCC, 0x00, 0x00, 0x00, 0x41, 0x51 }
                },
                StringPatterns = new List<string>
                {
                    "metsrv",
                    "ReflectiveDLLInject",
                    "reverse_tcp",
                    "reverse_https",
                    "bind_tcp"
                },
                ThreatName = "Meterpreter.Stageless",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Empire PowerShell Stager
            _rules.Add(new YaraRule
            {
                Name = "PowerShell_Empire_Stager",
                StringPatterns = new List<string>
                {
                    "Invoke-Empire",
                    "$wc=New-Object System.Net.WebClient",
                    "powershell -noP -sta -w 1 -enc",
                    "SafetyKatz"
                },
                WeakPatterns = new List<string>
                {
                    "System.Net.WebClient",
                    "-enc",
                    "FromBase64String",
                    "New-Object IO.MemoryStream",
                    "IO.Compression.DeflateStream",
                    "IO.StreamReader"
                },
                ThreatName = "Empire.Stager",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // Sliver C2
            _rules.Add(new YaraRule
            {
                Name = "Sliver_C2_Implant",
                BytePatterns = new List<byte[]>
                {
                    // "sliverpb" protobuf namespace
                    new byte[] { 0x73, 0x6C, 0x69, 0x76, 0x65, 0x72, 0x70, 0x62 }
                },
                StringPatterns = new List<string>
                {
                    "sliverpb",
                    "bishopfox",
                    "sliver-client",
                    "github.com/bishopfox/sliver",
                    "PivotPeerEnvelope",
                    "WGSocksServer",
                    "ScreenshotReq",
                    "IfconfigReq"
                },
                ThreatName = "Sliver.Implant",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Mimikatz packed/in-memory binary
            _rules.Add(new YaraRule
            {
                Name = "Mimikatz_InMemory",
                BytePatterns = new List<byte[]>
                {
                    // Unicode/ASCII header strings on redacted/stripped binaries
                    Encoding.ASCII.GetBytes("gentilkiwi"),
                    Encoding.ASCII.GetBytes("mimikatz"),
                    Encoding.Unicode.GetBytes("sekurlsa"),
                    Encoding.Unicode.GetBytes("logonpasswords")
                },
                StringPatterns = new List<string>
                {
                    "sekurlsa::logonpasswords",
                    "sekurlsa::wdigest",
                    "sekurlsa::kerberos",
                    "lsadump::sam",
                    "lsadump::dcsync",
                    "privilege::debug",
                    "token::elevate",
                    "kerberos::golden",
                    "kerberos::ptt",
                    "crypto::capi",
                    "dpapi::masterkey",
                    "gentilkiwi (Benjamin DELPY)"
                },
                ThreatName = "HackTool.Mimikatz",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // LaZagne credential harvester
            _rules.Add(new YaraRule
            {
                Name = "LaZagne_CredDump",
                StringPatterns = new List<string>
                {
                    "lazagne",
                    "softwares.browsers",
                    "softwares.windows",
                    "softwares.sysadmin",
                    "softwares.wifi",
                    "laZagne.config",
                    "all_credentials",
                    "print_output",
                    "constant.profile"
                },
                ThreatName = "HackTool.LaZagne",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // BloodHound/SharpHound Recon
            _rules.Add(new YaraRule
            {
                Name = "BloodHound_SharpHound",
                StringPatterns = new List<string>
                {
                    "SharpHound",
                    "Invoke-BloodHound",
                    "CollectionMethod",
                    "Get-DomainUser",
                    "Get-DomainGroup",
                    "Get-DomainComputer",
                    "BloodHound.Collectors",
                    "ZipFileName",
                    "SearchForest",
                    "EncryptZip"
                },
                ThreatName = "HackTool.BloodHound",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // Kerberos/Rubeus Abuse
            _rules.Add(new YaraRule
            {
                Name = "Rubeus_Kerberos",
                StringPatterns = new List<string>
                {
                    "Rubeus",
                    "asktgt",
                    "asktgs",
                    "kerberoast",
                    "createnetonly",
                    "tgtdeleg",
                    "Interop.KERB_RETRIEVE_TKT_REQUEST",
                    "Roast.GetDomainSPNs"
                },
                WeakPatterns = new List<string>
                {
                    "s4u",
                    "changepw",
                    "harvest",
                    "renew",
                    "brute"
                },
                ThreatName = "HackTool.Rubeus",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Impacket Framework (Python style)
            _rules.Add(new YaraRule
            {
                Name = "Impacket_Tools",
                StringPatterns = new List<string>
                {
                    "impacket",
                    "secretsdump",
                    "getTGT",
                    "getST",
                    "getKarmaSrv",
                    "smbexec",
                    "wmiexec",
                    "atexec",
                    "dcomexec",
                    "from impacket",
                    "impacket.dcerpc",
                    "impacket.smbconnection"
                },
                ThreatName = "HackTool.Impacket",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // PsExec (Microsoft Sysinternals or Service string)
            _rules.Add(new YaraRule
            {
                Name = "PsExec_Service",
                BytePatterns = new List<byte[]>
                {
                    Encoding.ASCII.GetBytes("PSEXESVC"),
                    Encoding.Unicode.GetBytes("PSEXESVC")
                },
                StringPatterns = new List<string>
                {
                    "psexec",
                    "PSEXESVC",
                    "\\ADMIN$\\",
                    "\\\\%s\\pipe\\",
                    "PAExec",
                    "csexec",
                    "RemCom"
                },
                ThreatName = "HackTool.PsExec",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // Lateral Movement - WMIExec / WMIC
            _rules.Add(new YaraRule
            {
                Name = "WMIExec_Patterns",
                StringPatterns = new List<string>
                {
                    "wmic process call create",
                    "wmic /node:"
                },
                WeakPatterns = new List<string>
                {
                    "Win32_Process",
                    "Win32_ProcessStartup",
                    "Invoke-WmiMethod",
                    "Invoke-CimMethod",
                    "ManagementScope",
                    "Win32_ScheduledJob"
                },
                ThreatName = "LateralMovement.WMIExec",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // Evil-WinRM / WinRS
            _rules.Add(new YaraRule
            {
                Name = "EvilWinRM_WinRS",
                StringPatterns = new List<string>
                {
                    "evil-winrm",
                    "Evil-WinRM",
                    "winrs -r:"
                },
                WeakPatterns = new List<string>
                {
                    "Invoke-Command -ComputerName",
                    "Enter-PSSession",
                    "New-PSSession",
                    "WSManConnectionInfo",
                    "Enable-PSRemoting"
                },
                ThreatName = "LateralMovement.WinRM",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // CrackMapExec / NetExec execution patterns
            _rules.Add(new YaraRule
            {
                Name = "CrackMapExec_Patterns",
                StringPatterns = new List<string>
                {
                    "crackmapexec",
                    "cme smb",
                    "cme winrm",
                    "cme ldap",
                    "cme mssql",
                    "nxc smb",
                    "netexec"
                },
                WeakPatterns = new List<string>
                {
                    "--local-auth",
                    "--sam",
                    "--lsa",
                    "--ntds"
                },
                ThreatName = "HackTool.CrackMapExec",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // LOLBins / Certutil Abuse
            _rules.Add(new YaraRule
            {
                Name = "Certutil_Abuse",
                StringPatterns = new List<string>
                {
                    "certutil -urlcache",
                    "certutil -decode",
                    "certutil -encode",
                    "certutil -decodehex",
                    "certutil -urlcache -split -f",
                    "certutil.exe -urlcache",
                    "certutil.exe -decode",
                    "certutil -verifyctl -f -split"
                },
                ThreatName = "LOLBin.Certutil",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // BITSAdmin / Start-BitsTransfer Abuse
            _rules.Add(new YaraRule
            {
                Name = "BITSAdmin_Abuse",
                StringPatterns = new List<string>
                {
                    "bitsadmin /transfer",
                    "bitsadmin /create",
                    "bitsadmin /addfile",
                    "bitsadmin /setnotifycmdline",
                    "bitsadmin /complete",
                    "bitsadmin /resume",
                    "Start-BitsTransfer -Source",
                    "bitsadmin /SetCustomHeaders"
                },
                ThreatName = "LOLBin.BITSAdmin",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // Rundll32 Abuse
            _rules.Add(new YaraRule
            {
                Name = "Rundll32_Abuse",
                StringPatterns = new List<string>
                {
                    "rundll32.exe javascript:",
                    "rundll32 javascript:",
                    "rundll32.exe advpack.dll,LaunchINFSection",
                    "rundll32.exe ieadvpack.dll,LaunchINFSection",
                    "rundll32.exe syssetup.dll,SetupInfObjectInstallAction",
                    "rundll32.exe zipfldr.dll,RouteTheCall"
                },
                WeakPatterns = new List<string>
                {
                    "rundll32.exe shell32.dll,Control_RunDLL",
                    "rundll32.exe url.dll,OpenURL",
                    "rundll32.exe url.dll,FileProtocolHandler"
                },
                ThreatName = "LOLBin.Rundll32",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // Regsvr32 Abuse (Squiblydoo)
            _rules.Add(new YaraRule
            {
                Name = "Regsvr32_Abuse",
                StringPatterns = new List<string>
                {
                    "regsvr32 /s /n /u /i:",
                    "regsvr32.exe /s /n /u /i:",
                    "scrobj.dll",
                    "regsvr32 /i:http",
                    "regsvr32.exe /i:http",
                    "regsvr32 /s /u /i:http"
                },
                ThreatName = "LOLBin.Regsvr32",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // MSHTA Abuse
            _rules.Add(new YaraRule
            {
                Name = "MSHTA_Abuse",
                StringPatterns = new List<string>
                {
                    "mshta vbscript:",
                    "mshta javascript:",
                    "mshta.exe vbscript:",
                    "mshta.exe javascript:",
                    "mshta http://",
                    "mshta https://",
                    "mshta.exe http://",
                    "GetObject(\"script:"
                },
                ThreatName = "LOLBin.MSHTA",
                Severity = ThreatSeverity.High,
                CaseInsensitive = true
            });

            // Defense Evasion - Defender Tampering / Exclusions
            _rules.Add(new YaraRule
            {
                Name = "Defender_Exclusion_Tampering",
                StringPatterns = new List<string>
                {
                    "Add-MpPreference -ExclusionPath",
                    "Add-MpPreference -ExclusionExtension",
                    "Add-MpPreference -ExclusionProcess",
                    "Set-MpPreference -DisableRealtimeMonitoring",
                    "Set-MpPreference -DisableBehaviorMonitoring",
                    "Set-MpPreference -DisableIOAVProtection",
                    "Set-MpPreference -DisableScriptScanning",
                    "sc stop WinDefend",
                    "sc delete WinDefend",
                    "sc config WinDefend start= disabled"
                },
                ThreatName = "DefenseEvasion.DefenderTampering",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // Event Log Clearing
            _rules.Add(new YaraRule
            {
                Name = "EventLog_Clearing",
                StringPatterns = new List<string>
                {
                    "wevtutil cl",
                    "wevtutil clear-log",
                    "Clear-EventLog",
                    "Remove-EventLog",
                    "wevtutil cl Security",
                    "wevtutil cl System",
                    "wevtutil cl Application",
                    "GlobalSession.ClearLog"
                },
                ThreatName = "DefenseEvasion.EventLogClearing",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // Shadow Copy / Volume Shadow Copy Deletion (Ransomware)
            _rules.Add(new YaraRule
            {
                Name = "Shadow_Copy_Deletion",
                StringPatterns = new List<string>
                {
                    "vssadmin delete shadows",
                    "vssadmin delete shadows /all /quiet",
                    "wmic shadowcopy delete",
                    "bcdedit /set {default} recoveryenabled No",
                    "bcdedit /set {default} bootstatuspolicy ignoreallfailures",
                    "Get-WmiObject Win32_Shadowcopy | ForEach-Object {$_.Delete()}",
                    "vssadmin resize shadowstorage"
                },
                ThreatName = "Ransomware.ShadowCopyDelete",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // SAM Database Dumping
            _rules.Add(new YaraRule
            {
                Name = "SAM_Database_Dump",
                StringPatterns = new List<string>
                {
                    "reg save HKLM\\SAM",
                    "reg save HKLM\\SYSTEM",
                    "reg save HKLM\\SECURITY",
                    "reg.exe save HKLM\\SAM",
                    "HiveNightmare",
                    "SeriousSAM",
                    "\\Windows\\repair\\SAM",
                    "\\Windows\\System32\\config\\SAM"
                },
                ThreatName = "CredentialAccess.SAMDump",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // NTDS.dit Extraction
            _rules.Add(new YaraRule
            {
                Name = "NTDS_Extraction",
                StringPatterns = new List<string>
                {
                    "ntds.dit",
                    "ntdsutil",
                    "activate instance ntds",
                    "ntdsutil.exe",
                    "vssadmin create shadow /for=C:",
                    "copy \\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy",
                    "esentutl /y /vss",
                    "NtdsAudit"
                },
                WeakPatterns = new List<string>
                {
                    "ifm",
                    "create full"
                },
                ThreatName = "CredentialAccess.NTDSExtraction",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // DCSync Attack
            _rules.Add(new YaraRule
            {
                Name = "DCSync_Attack",
                StringPatterns = new List<string>
                {
                    "lsadump::dcsync",
                    "DS-Replication-Get-Changes",
                    "DS-Replication-Get-Changes-All",
                    "1131f6aa-9c07-11d1-f79f-00c04fc2dcd2",
                    "1131f6ad-9c07-11d1-f79f-00c04fc2dcd2",
                    "DsGetNCChanges",
                    "DRSGetNCChanges",
                    "DRSUAPI"
                },
                ThreatName = "CredentialAccess.DCSync",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Kerberoasting PowerShell / Crackmapexec
            _rules.Add(new YaraRule
            {
                Name = "Kerberoasting",
                StringPatterns = new List<string>
                {
                    "Invoke-Kerberoast",
                    "Request-SPNTicket",
                    "Get-DomainSPNTicket",
                    "kerberoast",
                    "GetUserSPNs",
                    "TGSRepHash"
                },
                WeakPatterns = new List<string>
                {
                    "KerberosRequestorSecurityToken",
                    "servicePrincipalName",
                    "Add-Type -AssemblyName System.IdentityModel"
                },
                ThreatName = "CredentialAccess.Kerberoasting",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // LSASS Dump (Procdump, comsvcs.dll)
            _rules.Add(new YaraRule
            {
                Name = "LSASS_Dump",
                BytePatterns = new List<byte[]>
                {
                    // MDMP (MiniDump binary header)
                    new byte[] { 0x4D, 0x44, 0x4D, 0x50, 0x93, 0xA7 }
                },
                StringPatterns = new List<string>
                {
                    "comsvcs.dll,MiniDump",
                    "comsvcs.dll, MiniDump",
                    "comsvcs.dll,#24",
                    "rundll32.exe comsvcs.dll",
                    "procdump -ma lsass",
                    "procdump.exe -ma lsass",
                    "lsass.dmp",
                    "Out-Minidump",
                    "nanodump",
                    "HandleKatz"
                },
                WeakPatterns = new List<string>
                {
                    "MiniDumpWriteDump"
                },
                ThreatName = "CredentialAccess.LSASSDump",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = true
            });

            // Fileless Execution - .NET Reflection / Load In-Memory
            _rules.Add(new YaraRule
            {
                Name = "Fileless_Malware_DotNet",
                StringPatterns = new List<string>
                {
                    "Assembly.Load(Convert.FromBase64String",
                    "[Reflection.Assembly]::Load(",
                    "[System.Reflection.Assembly]::Load("
                },
                WeakPatterns = new List<string>
                {
                    "Assembly.Load(",
                    "Assembly.LoadFrom(",
                    "Reflection.Emit",
                    "DynamicMethod",
                    "DefineDynamicAssembly",
                    "DefineDynamicModule",
                    "DefineType",
                    "Activator.CreateInstance"
                },
                ThreatName = "Fileless.DotNetAssembly",
                Severity = ThreatSeverity.High,
                CaseInsensitive = false
            });

            // Process Hollowing APIs
            _rules.Add(new YaraRule
            {
                Name = "Process_Hollowing",
                StringPatterns = new List<string>(),
                WeakPatterns = new List<string>
                {
                    "NtUnmapViewOfSection",
                    "ZwUnmapViewOfSection",
                    "NtWriteVirtualMemory",
                    "ZwWriteVirtualMemory",
                    "NtSetContextThread",
                    "ZwSetContextThread",
                    "NtResumeThread",
                    "CREATE_SUSPENDED",
                    "SetThreadContext",
                    "ResumeThread",
                    "VirtualAllocEx"
                },
                ThreatName = "Injection.ProcessHollowing",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Heaven's Gate / WOW64 Transition Stubs
            _rules.Add(new YaraRule
            {
                Name = "Heavens_Gate_WoW64",
                BytePatterns = new List<byte[]>
                {
                    // push 33h; call $+5; add [esp], 5; retf
                    new byte[] { 0x6A, 0x33, 0xE8, 0x00, 0x00, 0x00, 0x00, 0x83, 0x04, 0x24, 0x05, 0xCB }
                },
                StringPatterns = new List<string>
                {
                    "Wow64Transition",
                    "Wow64SystemServiceCall",
                    "cs:0033"
                },
                WeakPatterns = new List<string>
                {
                    "wow64cpu.dll",
                    "Heaven"
                },
                ThreatName = "Evasion.HeavensGate",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Syscall Stubs (NtAllocateVirtualMemory, NtProtectVirtualMemory, NtWriteVirtualMemory)
            _rules.Add(new YaraRule
            {
                Name = "Syscall_Stubs_EDR_Evasion",
                BytePatterns = new List<byte[]>
                {
                    // mov r10, rcx; mov eax, 18h; syscall; ret (NtAllocateVirtualMemory x64)
                    new byte[] { 0x4C, 0x8B, 0xD1, 0xB8, 0x18, 0x00, 0x00, 0x00, 0x0F, 0x05, 0xC3 },
                    // mov r10, rcx; mov eax, 26h; syscall; ret (NtProtectVirtualMemory x64)
                    new byte[] { 0x4C, 0x8B, 0xD1, 0xB8, 0x26, 0x00, 0x00, 0x00, 0x0F, 0x05, 0xC3 },
                    // mov r10, rcx; mov eax, 36h; syscall; ret (NtWriteVirtualMemory x64)
                    new byte[] { 0x4C, 0x8B, 0xD1, 0xB8, 0x36, 0x00, 0x00, 0x00, 0x0F, 0x05, 0xC3 },
                    // mov r10, rcx; mov eax, 3Ah; syscall; ret (NtCreateThreadEx x64)
                    new byte[] { 0x4C, 0x8B, 0xD1, 0xB8, 0x3A, 0x00, 0x00, 0x00, 0x0F, 0x05, 0xC3 },
                    // mov r10, rcx; mov eax, 50h; syscall; ret (NtOpenProcess x64)
                    new byte[] { 0x4C, 0x8B, 0xD1, 0xB8, 0x50, 0x00, 0x00, 0x00, 0x0F, 0x05, 0xC3 },
                    // mov eax, 18h; int 2eh; ret (NtAllocateVirtualMemory x86)
                    new byte[] { 0xB8, 0x18, 0x00, 0x00, 0x00, 0xCD, 0x2E, 0xC3 },
                    // mov eax, 26h; int 2eh; ret (NtProtectVirtualMemory x86)
                    new byte[] { 0xB8, 0x26, 0x00, 0x00, 0x00, 0xCD, 0x2E, 0xC3 }
                },
                StringPatterns = new List<string>
                {
                    "SysWhispers",
                    "syscall;ret",
                    "HellsGate",
                    "HalosGate",
                    "TartarusGate"
                },
                WeakPatterns = new List<string>
                {
                    "NtAllocateVirtualMemory",
                    "NtProtectVirtualMemory",
                    "NtWriteVirtualMemory",
                    "NtCreateThreadEx"
                },
                ThreatName = "Evasion.DirectSyscall",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // AMSI Bypass
            _rules.Add(new YaraRule
            {
                Name = "AMSI_Bypass",
                StringPatterns = new List<string>
                {
                    "amsiInitFailed",
                    "[Ref].Assembly.GetType"
                },
                WeakPatterns = new List<string>
                {
                    "AmsiScanBuffer",
                    "amsi.dll",
                    "AmsiInitialize",
                    "AmsiOpenSession",
                    "AmsiUacInitialize",
                    "AmsiScanString",
                    "SetProtection"
                },
                ThreatName = "Evasion.AMSIBypass",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // ETW Bypass
            _rules.Add(new YaraRule
            {
                Name = "ETW_Bypass",
                StringPatterns = new List<string>
                {
                    "ntdll!EtwEventWrite",
                    "Patch ETW"
                },
                WeakPatterns = new List<string>
                {
                    "EtwEventWrite",
                    "NtTraceEvent",
                    "EtwNotificationRegister",
                    "EtwEventRegister"
                },
                ThreatName = "Evasion.ETWBypass",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // In-Memory dLL Unhooking / Mapping KnownDlls
            _rules.Add(new YaraRule
            {
                Name = "DLL_Unhooking",
                StringPatterns = new List<string>
                {
                    "\\KnownDlls\\ntdll.dll",
                    "perunsflaw",
                    "full-dll-unhooking",
                    "RefreshPE"
                },
                WeakPatterns = new List<string>
                {
                    "NtProtectVirtualMemory",
                    "NtWriteVirtualMemory",
                    "ntdll.dll",
                    "KnownDlls",
                    "MapViewOfFile"
                },
                ThreatName = "Evasion.DLLUnhooking",
                Severity = ThreatSeverity.Critical,
                CaseInsensitive = false
            });

            // Parent Process ID (PPID) Spoofing
            _rules.Add(new YaraRule
            {
                Name = "Parent_PID_Spoofing",
                StringPatterns = new List<string>
                {
                    "PROC_THREAD_ATTRIBUTE_PARENT_PROCESS"
                },
                WeakPatterns = new List<string>
                {
                    "UpdateProcThreadAttribute",
                    "InitializeProcThreadAttributeList",
                    "STARTUPINFOEX",
                    "EXTENDED_STARTUPINFO_PRESENT",
                    "lpAttributeList",
                    "STARTUPINFOEXA",
                    "STARTUPINFOEXW"
                },
                ThreatName = "Evasion.PPIDSpoofing",
                Severity = ThreatSeverity.High,
                CaseInsensitive = false
            });

            // Token Manipulation / Impersonation
            _rules.Add(new YaraRule
            {
                Name = "Token_Manipulation",
                StringPatterns = new List<string>(),
                WeakPatterns = new List<string>
                {
                    "ImpersonateLoggedOnUser",
                    "DuplicateTokenEx",
                    "AdjustTokenPrivileges",
                    "SetThreadToken",
                    "CreateProcessWithTokenW",
                    "CreateProcessAsUserA",
                    "CreateProcessAsUserW",
                    "LogonUserA",
                    "LogonUserW",
                    "NtImpersonateThread"
                },
                ThreatName = "PrivEsc.TokenManipulation",
                Severity = ThreatSeverity.High,
                CaseInsensitive = false
            });
        }

        /// <summary>
        /// Returns the ThreatName of each rule that fires, in rule order. A rule fires by one of
        /// three routes. The first is the structural section check (only for "UPX_Packed"). The
        /// second is any byte-pattern hit (all other rules). The third, tried only when neither of
        /// those fired, is the string scoring. The rules decide independently, and one rule's
        /// result never affects another.
        /// </summary>
        public List<string> MatchRules(byte[] data)
        {
            var matchedThreats = new List<string>();
            // Null or empty input returns an empty list before any rule is tried. The string
            // overload below also relies on this when a file read yields nothing.
            if (data == null || data.Length == 0) return matchedThreats;

            string strData = null;
            try
            {
                // Each input byte becomes one char, so string offsets line up with byte offsets.
                // The default ASCII decoder turns bytes above 0x7F into '?'. String patterns
                // therefore match only runs of plain ASCII bytes.
                strData = Encoding.ASCII.GetString(data);
            }
            catch
            {
                // If decoding throws, the string stage searches empty text and finds no hits. Byte
                // patterns and the structural check still run on the raw data.
                strData = string.Empty;
            }

            foreach (var rule in _rules)
            {
                // An exact, ordinal comparison: only a rule whose Name is exactly "UPX_Packed"
                // takes the structural path.
                bool isUpxRule = string.Equals(rule.Name, "UPX_Packed", StringComparison.Ordinal);
                // For the special rule, the PE section walk alone supplies the byte-stage verdict.
                // For all others this is false, because of the && short-circuit.
                bool isMatch = isUpxRule && HasStructuredUpxSections(data);

                // The special rule never searches its own byte patterns, so plain occurrences of
                // those strings anywhere in the data do not count for it.
                if (!isUpxRule)
                {
                    foreach (var bPattern in rule.BytePatterns)
                    {
                        // The search returns every match offset, but only whether the list is
                        // empty matters here. The first pattern with any hit ends the loop, and
                        // later patterns are not searched.
                        var indices = BoyerMooreHorspool(data, bPattern);
                        if (indices.Count > 0)
                        {
                            isMatch = true;
                            break;
                        }
                    }
                }

                // The string stage runs only when the byte stage did not fire, so a rule never
                // adds its name twice.
                if (!isMatch)
                {
                    // For case-insensitive rules the whole text is lowercased here, and
                    // CountPatternHits lowercases each pattern, so both sides compare in lower
                    // case. Case-sensitive rules search the decoded text as it is.
                    var searchContent = rule.CaseInsensitive ? strData.ToLowerInvariant() : strData;
                    // Counts how many distinct strong patterns occur, not how many times they
                    // occur. For example, a pattern found ten times still adds one.
                    int strongHits = CountPatternHits(searchContent, rule.StringPatterns, rule.CaseInsensitive);
                    // A rule fires on two or more strong hits, or on one hit when it has exactly
                    // one strong pattern. For example, a rule with four strong patterns fires on
                    // two hits. A rule whose single strong pattern is found fires on that one hit.
                    // With zero strong hits, no string match is possible, whatever the weak
                    // patterns say.
                    if (strongHits >= 2 || (rule.StringPatterns.Count == 1 && strongHits == 1))
                    {
                        isMatch = true;
                    }
                    else if (strongHits == 1 && rule.WeakPatterns.Count > 0)
                    {
                        // Weak patterns are counted only when exactly one strong hit was found and
                        // the rule has more than one strong pattern. That strong hit plus at least
                        // two weak hits fires the rule, while one weak hit does not. For example,
                        // strong 1 and weak 2 give a match, and strong 1 and weak 1 give none.
                        int weakHits = CountPatternHits(searchContent, rule.WeakPatterns, rule.CaseInsensitive);
                        isMatch = weakHits >= 2;
                    }
                }

                if (isMatch)
                {
                    // Adds the rule's ThreatName, not its Name. Severity is not part of the
                    // result.
                    matchedThreats.Add(rule.ThreatName);
                }
            }

            return matchedThreats;
        }

        /// <summary>
        /// Returns how many entries in patterns occur at least once in searchContent, so the result
        /// ranges from zero to the pattern count. The caller must already have lowercased
        /// searchContent when caseInsensitive is true, because only the patterns are lowercased
        /// here.
        /// </summary>
        private static int CountPatternHits(string searchContent, List<string> patterns, bool caseInsensitive)
        {
            // A null or empty list scores zero. This is what keeps rules without strong patterns
            // from ever passing the string test.
            if (patterns == null || patterns.Count == 0) return 0;

            int hits = 0;
            foreach (var sPattern in patterns)
            {
                // Null or empty pattern entries are skipped rather than counted. An empty string
                // would otherwise match any text at index 0.
                if (string.IsNullOrEmpty(sPattern)) continue;
                // Lowercases each pattern on every call, so patterns written in mixed case still
                // compare against the already-lowercased text.
                var target = caseInsensitive ? sPattern.ToLowerInvariant() : sPattern;
                // Ordinal comparison checks char by char with no culture rules. After lowercasing,
                // this gives case-insensitive matching for ASCII letters.
                if (searchContent.IndexOf(target, StringComparison.Ordinal) >= 0)
                {
                    hits++;
                }
            }

            return hits;
        }

        /// <summary>
        /// Returns true only for data that parses as a PE image far enough to reach its section
        /// table, and only when at least two different section headers are named exactly "UPX0",
        /// "UPX1" or "UPX2". Every read is range-checked first, so short or malformed input returns
        /// false instead of throwing.
        /// </summary>
        internal static bool HasStructuredUpxSections(byte[] data)
        {
            // Needs at least 0x40 bytes so that the 4-byte read at 0x3C fits, and the data must
            // start with the two bytes 'M','Z'.
            if (data == null || data.Length < 0x40 || data[0] != (byte)'M' || data[1] != (byte)'Z')
            {
                return false;
            }

            // Under the PE format, the 32-bit value at 0x3C is the file offset of the "PE\0\0"
            // signature. A read failure or a value above int.MaxValue comes back as -1, which the
            // next check rejects.
            int peOffset = ReadInt32LittleEndian(data, 0x3C);
            // The signature must lie past the 0x40-byte DOS header and leave room for 24 bytes:
            // the 4-byte signature plus the 20-byte COFF file header. This keeps the reads at +6
            // and +20 inside the buffer.
            if (peOffset < 0x40 || peOffset > data.Length - 24)
            {
                return false;
            }

            // The four signature bytes must be exactly 'P','E',0,0.
            if (data[peOffset] != (byte)'P' ||
                data[peOffset + 1] != (byte)'E' ||
                data[peOffset + 2] != 0 ||
                data[peOffset + 3] != 0)
            {
                return false;
            }

            // The COFF field at signature + 6 holds the section count, and the field at signature
            // + 20 holds the size of the optional header.
            int sectionCount = ReadUInt16LittleEndian(data, peOffset + 6);
            int optionalHeaderSize = ReadUInt16LittleEndian(data, peOffset + 20);
            // Allows 1 to 96 sections. The optional header must hold at least the 2-byte magic
            // read below. A -1 from a failed read also fails here.
            if (sectionCount <= 0 || sectionCount > 96 || optionalHeaderSize < 2)
            {
                return false;
            }

            // The optional header starts right after the 24 bytes of signature and file header.
            int optionalHeaderOffset = peOffset + 24;
            // The whole declared optional header must lie inside the data, written as a
            // subtraction so the check itself cannot overflow.
            if (optionalHeaderOffset > data.Length - optionalHeaderSize)
            {
                return false;
            }

            // Only the PE magic values 0x10B (PE32) and 0x20B (PE32+) are accepted.
            int magic = ReadUInt16LittleEndian(data, optionalHeaderOffset);
            if (magic != 0x10B && magic != 0x20B)
            {
                return false;
            }

            // The section table follows the optional header. Each entry is 40 bytes, so the end is
            // offset + count × 40, computed in long. For example, a table at 0x178 with three
            // sections ends at 0x178 + 120 = 0x1F0.
            int sectionTableOffset = optionalHeaderOffset + optionalHeaderSize;
            long sectionTableEnd = sectionTableOffset + ((long)sectionCount * 40);
            if (sectionTableOffset < 0 || sectionTableEnd > data.Length)
            {
                return false;
            }

            // Each of the three names is counted at most once, so the count runs from 0 to 3.
            // Repeated headers with the same name add nothing.
            int upxSectionMatches = 0;
            bool sawUpx0 = false;
            bool sawUpx1 = false;
            bool sawUpx2 = false;
            for (int i = 0; i < sectionCount; i++)
            {
                int sectionHeaderOffset = sectionTableOffset + (i * 40);
                // Per header, the unseen names are tried in the order "UPX0", "UPX1", "UPX2", and
                // at most one counts. For example, a header named "UPX0" after sawUpx0 is set
                // fails the first test, does not equal the other two names, and is ignored.
                if (!sawUpx0 && IsExactSectionName(data, sectionHeaderOffset, "UPX0"))
                {
                    sawUpx0 = true;
                    upxSectionMatches++;
                }
                else if (!sawUpx1 && IsExactSectionName(data, sectionHeaderOffset, "UPX1"))
                {
                    sawUpx1 = true;
                    upxSectionMatches++;
                }
                else if (!sawUpx2 && IsExactSectionName(data, sectionHeaderOffset, "UPX2"))
                {
                    sawUpx2 = true;
                    upxSectionMatches++;
                }
            }

            // Two distinct names are enough. For example, sections "UPX0", "UPX1", ".rsrc" give 2
            // and return true, while two headers both named "UPX0" give 1 and return false.
            return upxSectionMatches >= 2;
        }

        /// <summary>
        /// A PE section name is an 8-byte field. This matches only when the field holds expected
        /// followed by zero bytes up to 8. For example, "UPX0" needs four trailing zeros, and
        /// "UPX0A" in the field fails.
        /// </summary>
        private static bool IsExactSectionName(byte[] data, int offset, string expected)
        {
            // Rejects names longer than the 8-byte field, and offsets where fewer than 8 bytes
            // remain, so both loops stay in range.
            if (data == null || string.IsNullOrEmpty(expected) || expected.Length > 8 || offset < 0 || offset > data.Length - 8)
            {
                return false;
            }

            // Compares each char of expected as a single byte, which fits the ASCII names passed
            // in here.
            for (int i = 0; i < expected.Length; i++)
            {
                if (data[offset + i] != (byte)expected[i])
                {
                    return false;
                }
            }

            // Every byte after the name must be zero, so a longer name that starts with expected
            // does not match.
            for (int i = expected.Length; i < 8; i++)
            {
                if (data[offset + i] != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads two bytes, low byte first, giving a value from 0 to 65535. It returns -1 when the
        /// two bytes do not fit, and callers treat that as an invalid field.
        /// </summary>
        private static int ReadUInt16LittleEndian(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset > data.Length - 2)
            {
                return -1;
            }

            // For example, bytes 0x4C,0x01 give 0x4C | (0x01 << 8) = 0x014C = 332.
            return data[offset] | (data[offset + 1] << 8);
        }

        /// <summary>
        /// Reads four bytes, low byte first, into a uint so the top bit does not make the shifts
        /// negative. It returns -1 when the bytes do not fit.
        /// </summary>
        private static int ReadInt32LittleEndian(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset > data.Length - 4)
            {
                return -1;
            }

            uint value = (uint)data[offset] |
                ((uint)data[offset + 1] << 8) |
                ((uint)data[offset + 2] << 16) |
                ((uint)data[offset + 3] << 24);
            // Values above int.MaxValue, such as bytes 00 00 00 80, also map to -1, so the
            // caller's lower-bound check rejects them like an out-of-range read.
            return value <= int.MaxValue ? (int)value : -1;
        }

        /// <summary>
        /// Reads the file through FileAnalysisPathGuard with a limit of 16 × 1024 × 1024 =
        /// 16,777,216 bytes, then applies the same rules as the byte overload. A null or empty
        /// buffer from the read returns an empty list.
        /// </summary>
        public List<string> MatchRules(string filePath)
        {
            byte[] data = FileAnalysisPathGuard.ReadStableRegularFile(filePath, 16 * 1024 * 1024);
            return MatchRules(data);
        }

        /// <summary>
        /// Returns the start offset of every occurrence of pattern in text, in ascending order,
        /// including overlapping ones. Null inputs, an empty pattern or text shorter than the
        /// pattern give an empty list. Bytes are compared one by one from the right end of the
        /// window. On a mismatch the window jumps by the bad-character shift for the text byte
        /// under the pattern's last position.
        /// </summary>
        public List<int> BoyerMooreHorspool(byte[] text, byte[] pattern)
        {
            var matches = new List<int>();
            if (text == null || pattern == null || pattern.Length == 0 || text.Length < pattern.Length)
                return matches;

            // The shift table has one entry for each of the 256 byte values. Any byte not in the
            // pattern (except as its last byte) shifts the window by the full pattern length m.
            int[] badChar = new int[256];
            int m = pattern.Length;

            for (int i = 0; i < 256; i++)
            {
                badChar[i] = m;
            }

            // The last pattern byte is left out, and a later position overwrites an earlier one,
            // so each byte gets the distance from its last occurrence before the end. For example,
            // for the bytes "abcab" (m = 5): 'a' gets 1, 'b' gets 3, 'c' gets 2, and every other
            // byte gets 5.
            for (int i = 0; i < m - 1; i++)
            {
                badChar[pattern[i]] = m - 1 - i;
            }

            int skip;
            int n = text.Length - m;
            // n is the last offset where a full window still fits, so text[i + j] never reads past
            // the end.
            for (int i = 0; i <= n;)
            {
                int j = m - 1;
                // Compares right to left. When j drops below 0, every byte of the window has
                // matched.
                while (j >= 0 && text[i + j] == pattern[j])
                {
                    j--;
                }

                if (j < 0)
                {
                    matches.Add(i);
                    // After a match the window moves by one, so overlapping occurrences are also
                    // found. For example, "aa" in "aaa" gives offsets 0 and 1.
                    i += 1;
                }
                else
                {
                    // The shift depends only on the text byte aligned with the pattern's last
                    // position, not on where the mismatch happened. It is always at least 1, so
                    // the loop moves forward on every step.
                    skip = badChar[text[i + m - 1]];
                    i += skip;
                }
            }

            return matches;
        }

        /// <summary>
        /// Data holder for one signature. The byte patterns, strong strings and weak strings are
        /// read by MatchRules as described there, and CaseInsensitive affects only the string
        /// stages.
        /// </summary>
        internal class YaraRule
        {
            public string Name { get; set; }
            /// <summary>
            /// Each list defaults to an empty list. MatchRules iterates BytePatterns and reads
            /// StringPatterns.Count and WeakPatterns.Count directly, so rules that never set a list
            /// still scan without a null check.
            /// </summary>
            public List<byte[]> BytePatterns { get; set; } = new List<byte[]>();
            public List<string> StringPatterns { get; set; } = new List<string>();
            public List<string> WeakPatterns { get; set; } = new List<string>();
            /// <summary>
            /// The value MatchRules adds to its result when the rule fires. Name is used only to
            /// pick out the special structural rule.
            /// </summary>
            public string ThreatName { get; set; }
            public ThreatSeverity Severity { get; set; }
            /// <summary>
            /// When true, both the decoded text and this rule's string patterns are lowercased
            /// before the ordinal search. Byte patterns are always compared exactly.
            /// </summary>
            public bool CaseInsensitive { get; set; }
        }
    }
}
