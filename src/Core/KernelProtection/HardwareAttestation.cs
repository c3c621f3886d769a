/*
 * Collects a snapshot of platform security features and grades it. CheckNow fills one report in a
 * fixed order: a firmware variable read for Secure Boot, then WMI queries for the first TPM
 * instance and the first Device Guard instance. PlatformReadiness is then derived from the fields
 * already filled. Each probe catches its own failures and leaves the affected fields at their
 * defaults, so CheckNow returns a report rather than throwing.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace Quarivio.Core.KernelProtection
{
    /// <summary>
    /// Every bool defaults to false, so a probe that fails reads the same as a feature that is off.
    /// </summary>
    public sealed class HardwareAttestationReport
    {
        public bool SecureBoot { get; set; }
        public string SecureBootDetail { get; set; }
        public bool TpmPresent { get; set; }
        public bool TpmReady { get; set; }
        public bool TpmActivated { get; set; }
        public string TpmManufacturer { get; set; }
        public string TpmVersion { get; set; }
        public bool VirtualizationBasedSecurity { get; set; }
        public bool HvciRunning { get; set; }
        public bool CredentialGuardRunning { get; set; }
        public string PlatformReadiness { get; set; }
        public DateTime CheckedAt { get; set; }
    }

    public static class HardwareAttestation
    {
        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error read the failure code after a zero
        /// return.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFirmwareEnvironmentVariableW(
            string lpName, string lpGuid, byte[] pBuffer, uint nSize);

        /// <summary>
        /// CheckedAt is recorded in UTC.
        /// </summary>
        public static HardwareAttestationReport CheckNow()
        {
            var report = new HardwareAttestationReport { CheckedAt = DateTime.UtcNow };
            ProbeSecureBoot(report);
            ProbeTpm(report);
            ProbeDeviceGuard(report);
            report.PlatformReadiness = ComputeReadiness(report);
            return report;
        }

        private static void ProbeSecureBoot(HardwareAttestationReport r)
        {
            try
            {
                // Reading firmware variables needs SeSystemEnvironmentPrivilege enabled, which an
                // administrator token holds but leaves disabled.
                ProcessShield.EnablePrivilege("SeSystemEnvironmentPrivilege");
                byte[] buf = new byte[8];
                // The return value is the number of bytes stored, and zero means the call failed;
                // only the first byte is read as the on/off flag.
                uint needed = GetFirmwareEnvironmentVariableW("SecureBoot", "{8be4df61-93ca-11d2-aa0d-00e098032b8c}", buf, (uint)buf.Length);
                if (needed > 0)
                {
                    r.SecureBoot = buf[0] == 1;
                    r.SecureBootDetail = r.SecureBoot ? "Enabled" : "Disabled";
                    return;
                }
                int err = Marshal.GetLastWin32Error();
                // Two specific error codes get their own detail text, and any other failure is
                // reported with its number; SecureBoot stays false on every failure path.
                if (err == 1314) { r.SecureBootDetail = "Need admin to read SecureBoot variable"; r.SecureBoot = false; return; }
                if (err == 203) { r.SecureBootDetail = "Legacy BIOS (no Secure Boot capability)"; r.SecureBoot = false; return; }
                r.SecureBootDetail = "Unavailable (win32 err " + err + ")";
            }
            catch (Exception ex) { r.SecureBootDetail = "Probe failed: " + ex.Message; }
        }

        /// <summary>
        /// Only the first Win32_Tpm instance is read. Each property has its own try, so a missing
        /// or null value (a null cast to bool throws) leaves just that field at its default. A
        /// failed query sets TpmPresent false, and an empty result leaves every TPM field at its
        /// default.
        /// </summary>
        private static void ProbeTpm(HardwareAttestationReport r)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"\\.\root\CIMV2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm"))
                {
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        r.TpmPresent = true;
                        try { r.TpmReady = (bool)mo["IsEnabled_InitialValue"]; } catch { }
                        try { r.TpmActivated = (bool)mo["IsActivated_InitialValue"]; } catch { }
                        try { r.TpmManufacturer = mo["ManufacturerIdTxt"] as string; } catch { }
                        try { r.TpmVersion = mo["SpecVersion"] as string; } catch { }
                        break;
                    }
                }
            }
            catch
            {
                r.TpmPresent = false;
            }
        }

        /// <summary>
        /// Reads only the first Win32_DeviceGuard instance; any failure leaves VBS, HVCI and
        /// Credential Guard false.
        /// </summary>
        private static void ProbeDeviceGuard(HardwareAttestationReport r)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"\\.\root\Microsoft\Windows\DeviceGuard", "SELECT * FROM Win32_DeviceGuard"))
                {
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        try
                        {
                            object vbsStatus = mo["VirtualizationBasedSecurityStatus"];
                            // Any status of 1 or more counts as virtualization-based security
                            // being on.
                            if (vbsStatus != null) r.VirtualizationBasedSecurity = Convert.ToInt32(vbsStatus) >= 1;
                        }
                        catch { }
                        try
                        {
                            object svcs = mo["SecurityServicesRunning"];
                            // A value that is not a uint array is ignored; in the running-services
                            // list, 1 sets CredentialGuardRunning and 2 sets HvciRunning.
                            uint[] arr = svcs as uint[];
                            if (arr != null)
                            {
                                foreach (uint id in arr)
                                {
                                    if (id == 1) r.CredentialGuardRunning = true;
                                    if (id == 2) r.HvciRunning = true;
                                }
                            }
                        }
                        catch { }
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Scores one point each for Secure Boot, a present and enabled TPM, HVCI and Credential
        /// Guard; TpmActivated and VirtualizationBasedSecurity are not counted. Example: Secure
        /// Boot on and a ready TPM, with neither HVCI nor Credential Guard, scores 2 and gives
        /// "Adequate", while a score of 0 gives "Hardware security disabled".
        /// </summary>
        private static string ComputeReadiness(HardwareAttestationReport r)
        {
            int score = 0;
            if (r.SecureBoot) score++;
            if (r.TpmPresent && r.TpmReady) score++;
            if (r.HvciRunning) score++;
            if (r.CredentialGuardRunning) score++;
            switch (score)
            {
                case 4: return "Excellent";
                case 3: return "Strong";
                case 2: return "Adequate";
                case 1: return "Weak";
                default: return "Hardware security disabled";
            }
        }
    }
}
