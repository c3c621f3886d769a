/*
 * Hashes and checks an administrator password with PBKDF2-SHA256. It also derives a shared key
 * from a peer's password and salt, and signs or checks an HMAC proof that binds a nonce to a
 * hardware description. CreateCredential produces a salt, hash and iteration count that
 * VerifyCredential later recomputes with the stored salt, while DerivePeerKey supplies the key for
 * BuildAuthProof and VerifyAuthProof. GetLocalHardwareIdentity reads WMI, network adapters and the
 * registry, then builds a legacy and a v2 fingerprint from those readings. GetChassisStableId
 * reduces the same readings to a hash of board, CPU and disk serials, and the v2 and chassis
 * fingerprints pass readings through CleanSerial so placeholder firmware values count as absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Management;
using System.Net.NetworkInformation;

namespace Quarivio.Core
{
    /// <summary>Verifies a machine's own administrator password (via PBKDF2) and computes stable hardware fingerprints.</summary>
    public class AdminAuthenticator
    {
        /// <summary>PBKDF2 work for new credentials; the verifier also accepts the lower legacy work factor.</summary>
        public const int Pbkdf2Iterations = 310000;
        /// <summary>
        /// Length bounds are counted in string characters, not bytes; VerifyCredential and
        /// DerivePeerKey enforce only the upper bound and the non-empty rule.
        /// </summary>
        public const int MinimumPasswordCharacters = 15;
        public const int MaximumPasswordCharacters = 1024;
        /// <summary>
        /// Size of new salts and the exact salt size VerifyCredential demands; the fingerprint
        /// methods also reuse it as the number of hash bytes turned into hex, giving 32 hex
        /// characters.
        /// </summary>
        public const int SaltLen = 16;
        /// <summary>
        /// Length of every PBKDF2 output here and the exact stored hash length VerifyCredential
        /// requires.
        /// </summary>
        public const int HashLen = 32;
        /// <summary>
        /// Work factor assumed for records whose stored count is zero or negative, and also the
        /// lowest count VerifyCredential accepts.
        /// </summary>
        private const int LegacyPbkdf2Iterations = 80000;
        /// <summary>Cap on persisted iteration counts so a corrupt credential blob cannot weaponize verification cost.</summary>
        private const int MaxAcceptedIterations = 2000000;

        /// <summary>
        /// Rejects null, empty or out-of-range passwords with ArgumentException. It then derives a
        /// 32-byte hash from a fresh 16-byte salt at the current work factor and stores that factor
        /// in the record, so verification reuses the count the hash was made with.
        /// </summary>
        public AdminCredentialBlob CreateCredential(string password)
        {
            if (string.IsNullOrEmpty(password)
                || password.Length < MinimumPasswordCharacters
                || password.Length > MaximumPasswordCharacters)
            {
                throw new ArgumentException(
                    $"Password must be between {MinimumPasswordCharacters} and {MaximumPasswordCharacters} characters.",
                    nameof(password));
            }

            byte[] salt = new byte[SaltLen];
            // The salt comes from the cryptographic generator, so two records for the same
            // password get different hashes.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            byte[] hash;
            using (Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
            {
                hash = pbkdf.GetBytes(HashLen);
            }

            return new AdminCredentialBlob
            {
                Salt = salt,
                Hash = hash,
                Iterations = Pbkdf2Iterations
            };
        }

        /// <summary>
        /// Recomputes the hash with the record's own salt and iteration count and compares it in
        /// constant time; a malformed record or password returns false rather than throwing.
        /// </summary>
        public bool VerifyCredential(AdminCredentialBlob credential, string password)
        {
            // Sizes must match exactly what CreateCredential writes; passwords shorter than the
            // creation minimum are not rejected here.
            if (credential == null || credential.Salt == null || credential.Salt.Length != SaltLen
                || credential.Hash == null || credential.Hash.Length != HashLen
                || string.IsNullOrEmpty(password) || password.Length > MaximumPasswordCharacters)
            {
                return false;
            }

            // Records without an iteration count (serialized as 0) use the legacy work factor.
            int iters = credential.Iterations <= 0 ? LegacyPbkdf2Iterations : credential.Iterations;

            // Reject impossibly low iteration counts (defeats partial-zero records) and absurdly high ones (DoS via CPU).
            if (iters < LegacyPbkdf2Iterations || iters > MaxAcceptedIterations)
            {
                return false;
            }

            byte[] attemptHash;
            // Same hash algorithm and output length as CreateCredential, so a correct password
            // reproduces the stored bytes.
            using (Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(password, credential.Salt, iters, HashAlgorithmName.SHA256))
            {
                attemptHash = pbkdf.GetBytes(HashLen);
            }

            try
            {
                return ConstantEquals(attemptHash, credential.Hash);
            }
            finally
            {
                // The derived attempt is wiped whether or not the comparison matched.
                Array.Clear(attemptHash, 0, attemptHash.Length);
            }
        }

        /// <summary>Derives the long-term HMAC key from the plaintext password and the peer's PBKDF2 salt (uses the current iteration count).</summary>
        public byte[] DerivePeerKey(string peerPassword, byte[] salt)
        {
            if (string.IsNullOrEmpty(peerPassword) || peerPassword.Length > MaximumPasswordCharacters)
            {
                throw new ArgumentException("Invalid password length.", nameof(peerPassword));
            }
            // Salt may be 16 to 64 bytes, wider than the exact 16 VerifyCredential insists on.
            if (salt == null || salt.Length < SaltLen || salt.Length > 64)
            {
                throw new ArgumentException("Salt must be between 16 and 64 bytes.", nameof(salt));
            }

            // Both peers must use the same constant and salt to arrive at the same key.
            using (Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(peerPassword, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
            {
                return pbkdf.GetBytes(HashLen);
            }
        }

        /// <summary>The auth proof intentionally contains no boolean result: it only proves possession of the peer key over a nonce.</summary>
        public byte[] BuildAuthProof(byte[] peerKey, byte[] nonce, HardwareIdentity hwid)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // The nonce is written as raw bytes, then three strings each with BinaryWriter's
                // length prefix; both sides must use this order and these separators or the HMACs
                // differ.
                bw.Write(nonce);
                // A null hardware id is hashed the same as an empty one.
                bw.Write(hwid.HardwareId ?? string.Empty);
                // List order changes the proof; GetLocalHardwareIdentity sorts both lists before
                // returning.
                bw.Write(string.Join(",", hwid.LanIps));
                bw.Write(string.Join(",", hwid.MacAddresses));
                using (HMACSHA256 hmac = new HMACSHA256(peerKey))
                {
                    return hmac.ComputeHash(ms.ToArray());
                }
            }
        }

        /// <summary>Verifies the 32-byte HMAC-SHA256 proof against the peer's HWID bundle and nonce.</summary>
        public bool VerifyAuthProof(byte[] peerKey, byte[] nonce, HardwareIdentity declaredHwid, byte[] proof)
        {
            // Rebuilds the expected proof from the declared bundle; a null proof or one of the
            // wrong length yields false.
            return ConstantEquals(BuildAuthProof(peerKey, nonce, declaredHwid), proof);
        }

        public void InvalidateAdminCache()
        {
        }

        /// <summary>
        /// Collects readings best-effort: a failure in WMI or adapter enumeration is swallowed and
        /// leaves the affected fields as they were.
        /// </summary>
        public HardwareIdentity GetLocalHardwareIdentity()
        {
            var id = new HardwareIdentity();
            var macsUsedForLegacyHwid = new List<string>();
            try
            {
                id.MotherboardSerial = QueryWmi("Win32_BaseBoard", "SerialNumber");
                id.CpuId = QueryWmi("Win32_Processor", "ProcessorId");
                // Only the first disk drive's serial is taken, whereas board and CPU values from
                // several instances are joined with '|'.
                id.DiskSerial = QueryWmi("Win32_DiskDrive", "SerialNumber", 1);
            }
            catch { }

            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // IPv4 addresses come only from adapters that are up, but MACs are collected
                    // from every non-loopback adapter whatever its status.
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (nic.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties ipProps = nic.GetIPProperties();
                        if (ipProps != null)
                        {
                            foreach (var addr in ipProps.UnicastAddresses)
                            {
                                if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    id.LanIps.Add(addr.Address.ToString());
                            }
                        }
                    }
                    PhysicalAddress mac = nic.GetPhysicalAddress();
                    if (mac != null)
                    {
                        byte[] b = mac.GetAddressBytes();
                        if (b.Length > 0)
                        {
                            // Produces hyphen-separated uppercase hex pairs; for example, bytes 0A
                            // 1B become "0A-1B".
                            string macString = BitConverter.ToString(b);
                            id.MacAddresses.Add(macString);
                            // The legacy id counts only MACs of running adapters, so it can shift
                            // when an adapter goes up or down.
                            if (nic.OperationalStatus == OperationalStatus.Up) macsUsedForLegacyHwid.Add(macString);
                        }
                    }
                }
            }
            catch { }

            // Computed before the lists are sorted, so the legacy id sees MACs in enumeration
            // order.
            id.LegacyHardwareId = ComputeLegacyStableHwid(
                id.MotherboardSerial,
                id.CpuId,
                id.DiskSerial,
                macsUsedForLegacyHwid,
                Environment.MachineName);
            // Sorting gives BuildAuthProof a stable order regardless of how adapters were
            // enumerated.
            id.LanIps.Sort(StringComparer.OrdinalIgnoreCase);
            id.MacAddresses.Sort(StringComparer.OrdinalIgnoreCase);
            // The v2 id also uses the system product UUID and the registry machine GUID; the UUID
            // is queried here and not kept on the identity.
            id.HardwareId = ComputeStableAdminHwidV2(
                id.MotherboardSerial,
                id.CpuId,
                id.DiskSerial,
                QueryWmi("Win32_ComputerSystemProduct", "UUID", 1),
                ReadMachineGuid(),
                id.MacAddresses,
                Environment.MachineName);
            return id;
        }

        /// <summary>
        /// Joins the raw, uncleaned readings with '|', hashes them with SHA-256 and keeps the first
        /// 16 bytes as 32 lowercase hex characters; a null reading contributes an empty segment.
        /// </summary>
        private static string ComputeLegacyStableHwid(
            string motherboardSerial,
            string cpuId,
            string diskSerial,
            IEnumerable<string> macAddresses,
            string machineName)
        {
            using (SHA256 sha = SHA256.Create())
            {
                string combined = motherboardSerial + "|" +
                                  cpuId + "|" +
                                  diskSerial + "|" +
                                  machineName + "|" +
                                  string.Join(",", macAddresses ?? Enumerable.Empty<string>());

                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
                StringBuilder sb = new StringBuilder(HashLen);

                // Convert to hex string; limit to first SaltLen bytes = 32 hex chars.
                for (int i = 0; i < SaltLen; i++)
                    sb.Append(hash[i].ToString("x2"));

                return sb.ToString();
            }
        }

        /// <summary>
        /// Canonicalises each reading and hashes the length-prefixed fields, returning "v2:" plus
        /// 64 hex characters, 67 in all. MACs, machine GUID and host name enter the hash only when
        /// board, CPU, disk and UUID are all empty.
        /// </summary>
        internal static string ComputeStableAdminHwidV2(
            string motherboardSerial,
            string cpuId,
            string diskSerial,
            string systemUuid,
            string machineGuid,
            IEnumerable<string> macAddresses,
            string machineName)
        {
            string board = CanonicalIdentityPart(motherboardSerial);
            string cpu = CanonicalIdentityPart(cpuId);
            string disk = CanonicalIdentityPart(diskSerial);
            string systemProductUuid = CanonicalIdentityPart(systemUuid);
            bool physicalIdentityAvailable = board.Length > 0 || cpu.Length > 0 || disk.Length > 0 || systemProductUuid.Length > 0;

            // A changeable adapter must never repair a real physical UUID replacement when
            // WMI is available. Only when all strong WMI identifiers are unavailable may
            // the MAC set itself become the fallback identity. The MachineGuid is also
            // Windows-reinstall state, so it joins the key only in that legacy fallback.
            string[] macs = physicalIdentityAvailable
                ? Array.Empty<string>()
                : (macAddresses ?? Enumerable.Empty<string>())
                    .Select(CanonicalIdentityPart)
                    .Where(value => value.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray();
            string machine = physicalIdentityAvailable ? string.Empty : CanonicalIdentityPart(machineGuid);
            string machineNameIdentity = physicalIdentityAvailable ? string.Empty : CanonicalIdentityPart(machineName);

            // The version label leads the preimage, so changing it yields unrelated hashes for
            // identical hardware.
            string[] fields = new[]
            {
                "Quarivio.AdminHardware.v2",
                board,
                cpu,
                disk,
                systemProductUuid,
                machine,
                string.Join(",", macs),
                machineNameIdentity
            };

            using (SHA256 sha = SHA256.Create())
            using (MemoryStream preimage = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(preimage, Encoding.UTF8, true))
            {
                // Length-prefixed fields avoid delimiter canonicalization and split ambiguity.
                foreach (string field in fields)
                {
                    byte[] encoded = Encoding.UTF8.GetBytes(field ?? string.Empty);
                    // The length goes out as a 4-byte little-endian int; for example, fields "AB"
                    // and "" become 02 00 00 00 41 42 00 00 00 00.
                    writer.Write(encoded.Length);
                    writer.Write(encoded);
                }
                // The writer leaves the stream open and may buffer, so it is flushed before the
                // bytes are read.
                writer.Flush();

                byte[] hash = sha.ComputeHash(preimage.ToArray());
                try
                {
                    StringBuilder sb = new StringBuilder(67);
                    sb.Append("v2:");
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
                finally
                {
                    // The raw digest is cleared once the hex string exists.
                    Array.Clear(hash, 0, hash.Length);
                }
            }
        }

        /// <summary>
        /// Placeholder values become empty; other values are NFKC-normalised, trimmed and
        /// upper-cased, so " abc123 " and "ABC123" give the same part.
        /// </summary>
        private static string CanonicalIdentityPart(string value)
        {
            string cleaned = CleanSerial(value);
            return cleaned.Length == 0
                ? string.Empty
                : cleaned.Normalize(NormalizationForm.FormKC).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Opens the registry view that matches the OS bitness, so a 32-bit process still reads the
        /// 64-bit hive; any failure or missing value yields an empty string.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                int view = Environment.Is64BitOperatingSystem
                    ? (int)Microsoft.Win32.RegistryView.Registry64
                    : (int)Microsoft.Win32.RegistryView.Registry32;
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    (Microsoft.Win32.RegistryView)view))
                using (var cryptography = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                {
                    return cryptography?.GetValue(
                        "MachineGuid",
                        null,
                        Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string
                        ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Chassis-sticky local identity: motherboard serial + CPU id + disk serial only (no MACs, Machine GUID, or hostname).
        /// Falls back to the legacy hardware id when none of these can be read.
        /// </summary>
        public string GetChassisStableId()
        {
            HardwareIdentity id = GetLocalHardwareIdentity();
            if (id == null) return string.Empty;
            return ComputeChassisId(id);
        }

        /// <summary>
        /// Hashes the cleaned board, CPU and disk serials behind a "chassis|" prefix and keeps the
        /// first 16 bytes as hex. When all three are empty, it returns the stored legacy id and
        /// recomputes that id only if the field is null.
        /// </summary>
        private static string ComputeChassisId(HardwareIdentity id)
        {
            string m = CleanSerial(id.MotherboardSerial);
            string c = CleanSerial(id.CpuId);
            string d = CleanSerial(id.DiskSerial);
            if (m.Length == 0 && c.Length == 0 && d.Length == 0)
                return id.LegacyHardwareId ?? ComputeLegacyStableHwid(id.MotherboardSerial, id.CpuId, id.DiskSerial, id.MacAddresses, Environment.MachineName);
            using (SHA256 sha = SHA256.Create())
            {
                string combined = "chassis|" + m + "|" + c + "|" + d;
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
                StringBuilder sb = new StringBuilder(HashLen);
                for (int i = 0; i < SaltLen; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns empty for whitespace, for the listed firmware placeholder strings, for values
        /// made only of '0', and for values made only of 'f' and '-'. Anything else comes back
        /// trimmed with its case kept.
        /// </summary>
        private static string CleanSerial(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            string trimmed = s.Trim();
            string lower = trimmed.ToLowerInvariant();
            if (lower == "to be filled by o.e.m." || lower == "default string" ||
                lower == "none" || lower == "system serial number" ||
                lower == "n/a" || lower == "not specified" || lower == "not available" ||
                lower == "unknown" ||
                lower.Replace("0", "").Length == 0 || // all zeroes
                lower.Replace("f", "").Replace("-", "").Length == 0) // all FFs
            {
                return "";
            }
            return trimmed;
        }

        /// <summary>
        /// Joins each instance's trimmed value with '|' and stops after limit instances when limit
        /// is positive. A failed property read is skipped but still counts toward the limit, and a
        /// failed query yields an empty string.
        /// </summary>
        private static string QueryWmi(string cls, string prop, int limit = 0)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                {
                    var results = searcher.Get();
                    int count = 0;
                    StringBuilder sb = new StringBuilder();
                    foreach (ManagementObject mo in results)
                    {
                        try 
                        {
                            var val = mo[prop];
                            if (val != null) 
                            {
                                if (sb.Length > 0) sb.Append("|");
                                sb.Append(val.ToString().Trim());
                            }
                        } catch { }
                        count++;
                        if (limit > 0 && count >= limit) break;
                    }
                    return sb.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accumulates XOR differences over every byte instead of stopping at the first mismatch,
        /// so timing does not reveal where equal-length arrays differ.
        /// </summary>
        private static bool ConstantEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            int result = 0;
            for (int i = 0; i < a.Length; i++)
                result |= (a[i] ^ b[i]);
            return result == 0;
        }
    }
}
