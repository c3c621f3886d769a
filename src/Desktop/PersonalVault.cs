/*
 * Stores a per-user list of password and card entries in one file under local application data.
 * Save takes a per-user named mutex and checks that the file still has the hash the caller last
 * loaded. Encode then serializes the validated entries, Encrypt applies a password-derived AES key
 * and an HMAC, DPAPI wraps the result for the current user, and the bytes go to a temp file that
 * is moved or replaced over the vault. Load reverses these steps and returns the hash that the
 * next Save must pass back. SafePath rejects reparse points along the path before each file
 * access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Quarivio.Desktop
{
    /// <summary>
    /// Each entry gets a fresh Guid when constructed. Decode overwrites it with the stored value,
    /// and Decode rejects duplicates among those stored values.
    /// </summary>
    internal sealed class VaultEntry { public System.Guid Id=System.Guid.NewGuid(); public string Title; public string Kind; public string Account; public string Secret; public string Expiry;
        public override string ToString() => Title + " · " + Kind; }
    internal static class PersonalVault
    {
        /// <summary>
        /// PBKDF2 iteration count used by Derive. Domain is the prefix of the encrypted payload,
        /// and it is also the DPAPI entropy used in Load and SaveCore.
        /// </summary>
        const int Iterations = 600_000; static readonly byte[] Domain = Encoding.UTF8.GetBytes("Quarivio.PersonalVault.v1");
        const int MaximumBytes = 2_097_152;
        internal static string PathName => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "SymeLix", "QuarivioVault", "vault.bin");
        internal static bool Exists => File.Exists(PathName);
        internal static void Validate(VaultEntry entry)
        {
            // Title must have 1–120 chars, Account 0–256, Secret 1–1024 and Expiry 0–16. Kind must
            // be exactly "Password" or "Card", and no field may contain control characters.
            if (entry == null || entry.Id == Guid.Empty || string.IsNullOrWhiteSpace(entry.Title) || entry.Title.Length > 120 || (entry.Kind != "Password" && entry.Kind != "Card") || entry.Account == null || entry.Account.Length > 256 || string.IsNullOrEmpty(entry.Secret) || entry.Secret.Length > 1024 || entry.Expiry == null || entry.Expiry.Length > 16 || new[] { entry.Title, entry.Account, entry.Secret, entry.Expiry }.Any(s => s.Any(char.IsControl)))
                throw new InvalidDataException("Check the entry fields and their lengths.");
            if (entry.Kind == "Card")
            {
                // Spaces and dashes are stripped, so "4111-1111 1111 1111" is checked as 16
                // digits. The result must have 12–19 digits, all of them 0–9.
                string n = entry.Secret.Replace(" ", "").Replace("-", "");
                bool luhn = n.Length >= 12 && n.Length <= 19 && !n.Any(c => c < '0' || c > '9');
                if (!luhn) throw new InvalidDataException("Enter a valid card number.");
                int sum = 0; bool second = false;
                // Luhn sum computed from the rightmost digit: every second digit is doubled, and 9
                // is subtracted when the result exceeds 9. For example, a doubled 7 gives 14,
                // which counts as 5.
                for (int i = n.Length - 1; i >= 0; i--) { int d = n[i] - '0'; if (second) { d *= 2; if (d > 9) d -= 9; } sum += d; second = !second; }
                // Expiry must be exactly MM/YY. For "07/29", the length is 5, index 2 is '/', mm=7
                // and yy=29.
                int mm, yy; if (sum % 10 != 0 || entry.Expiry.Length != 5 || entry.Expiry[2] != '/' || !int.TryParse(entry.Expiry.Substring(0, 2), out mm) || mm < 1 || mm > 12 || !int.TryParse(entry.Expiry.Substring(3), out yy) || yy < 0 || yy > 99) throw new InvalidDataException("Check the card number and expiry (MM/YY).");
            }
        }
        /// <summary>
        /// Layout is an int32 format version 1, an int32 count, and then for each entry 16 Guid
        /// bytes followed by five length-prefixed UTF-8 strings. Every entry is validated during
        /// encoding, so one bad entry aborts the whole save.
        /// </summary>
        internal static byte[] Encode(IReadOnlyList<VaultEntry> entries)
        {
            if (entries.Count > 200) throw new InvalidDataException("The vault supports up to 200 entries.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true)))
            { writer.Write(1); writer.Write(entries.Count);
              foreach (var item in entries) { Validate(item); writer.Write(item.Id.ToByteArray()); writer.Write(item.Title); writer.Write(item.Kind); writer.Write(item.Account); writer.Write(item.Secret); writer.Write(item.Expiry); }
              return stream.ToArray(); }
        }
        internal static List<VaultEntry> Decode(byte[] data)
        {
            if (data == null || data.Length > MaximumBytes) throw new InvalidDataException("Invalid vault size.");
            using (var stream = new MemoryStream(data, false))
            using (var reader = new BinaryReader(stream, new UTF8Encoding(false, true)))
            { if (reader.ReadInt32() != 1) throw new InvalidDataException("Unknown vault format.");
              int count = reader.ReadInt32(); if (count < 0 || count > 200) throw new InvalidDataException("Invalid entry count.");
              var entries = new List<VaultEntry>();
              for (int i = 0; i < count; i++) { var entry = new VaultEntry { Id = new Guid(reader.ReadBytes(16)), Title = reader.ReadString(), Kind = reader.ReadString(), Account = reader.ReadString(), Secret = reader.ReadString(), Expiry = reader.ReadString() }; Validate(entry); if (entries.Any(e => e.Id == entry.Id)) throw new InvalidDataException("Duplicate entry identity."); entries.Add(entry); }
              // Trailing bytes after the last entry are treated as corruption rather than ignored.
              if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected vault data.");
              return entries; }
        }
        internal static byte[] Encrypt(byte[] plaintext, byte[] password)
        {
            // Derive returns 64 bytes. The first 32 become the AES key and the last 32 the HMAC
            // key, and each call draws a new salt and IV.
            byte[] salt = Random(32), iv = Random(16), material = Derive(password, salt);
            try { byte[] ciphertext; using (var aes = Aes.Create()) { aes.Key = material.Take(32).ToArray(); aes.IV = iv; using (var t = aes.CreateEncryptor()) ciphertext = t.TransformFinalBlock(plaintext,0,plaintext.Length); }
              // The output is Domain | salt(32) | IV(16) | ciphertext, followed by a 32-byte HMAC
              // over everything before it.
              byte[] payload = Domain.Concat(salt).Concat(iv).Concat(ciphertext).ToArray();
              using (var mac = new HMACSHA256(material.Skip(32).ToArray())) return payload.Concat(mac.ComputeHash(payload)).ToArray(); }
            finally { System.Array.Clear(material,0,material.Length); }
        }
        internal static byte[] Decrypt(byte[] data, byte[] password)
        {
            // The minimum length is the domain plus 32 salt, 16 IV, 16 for one AES block and 32
            // MAC bytes, which totals d+96.
            int d=Domain.Length; if(data==null||data.Length<d+96||data.Length>MaximumBytes||!data.Take(d).SequenceEqual(Domain)) throw new CryptographicException("Vault could not be unlocked.");
            // The MAC is recomputed over all bytes except the last 32, and the comparison ORs
            // every byte difference so it inspects all 32 bytes. Decryption runs only after the
            // MAC matches, reading ciphertext from offset d+48.
            byte[] material=Derive(password,data.Skip(d).Take(32).ToArray()); try { var payload=data.Take(data.Length-32).ToArray(); byte[] expected; using(var mac=new HMACSHA256(material.Skip(32).ToArray())) expected=mac.ComputeHash(payload); int diff=0; for(int i=0;i<32;i++)diff|=expected[i]^data[payload.Length+i]; if(diff!=0) throw new CryptographicException("Vault could not be unlocked."); using(var aes=Aes.Create()){aes.Key=material.Take(32).ToArray();aes.IV=data.Skip(d+32).Take(16).ToArray();using(var x=aes.CreateDecryptor())return x.TransformFinalBlock(data,d+48,payload.Length-d-48);} }
            finally { Array.Clear(material,0,material.Length); }
        }
        static byte[] Derive(byte[] password,byte[] salt){
            // The length check is on the password byte array, 12–1024 bytes.
            if (password == null || password.Length < 12 || password.Length > 1024) throw new CryptographicException("Use a master password of 12–256 characters.");
            using(var kdf=new Rfc2898DeriveBytes(password,salt,Iterations,HashAlgorithmName.SHA256))return kdf.GetBytes(64);}
        static byte[] Random(int size){byte[] v=new byte[size];using(var r=RandomNumberGenerator.Create())r.GetBytes(v);return v;}
        /// <summary>
        /// Walks from the full path up to the root, throwing if any existing file or directory on
        /// the way is a reparse point.
        /// </summary>
        static void SafePath(string path){for(string full=Path.GetFullPath(path);!string.IsNullOrEmpty(full);full=Path.GetDirectoryName(full))if((File.Exists(full)||Directory.Exists(full))&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new IOException("Vault links are not supported.");}
        internal static List<VaultEntry> Load(byte[] password)
        {
            string hash;
            return Load(password, out hash);
        }

        internal static List<VaultEntry> Load(byte[] password, out string hash)
        {
            hash = null;
            SafePath(PathName);
            byte[] plaintext = null;
            try
            {
                using (var stream = new FileStream(PathName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length > MaximumBytes) throw new InvalidDataException("Invalid vault size.");
                    // Reads in a loop because Stream.Read may return fewer bytes than requested. A
                    // zero-byte read before the buffer is full means the file shrank.
                    byte[] encrypted = new byte[(int)stream.Length]; int offset=0; while(offset<encrypted.Length){int n=stream.Read(encrypted,offset,encrypted.Length-offset); if(n==0)throw new EndOfStreamException();offset+=n;}
                    // The hash covers the DPAPI-protected file bytes, matching what CurrentHash
                    // and SaveCore compute, so it can be passed to Save as expectedHash.
                    using (var sha256 = SHA256.Create()) { hash = Convert.ToBase64String(sha256.ComputeHash(encrypted)); }
                    byte[] stored = ProtectedData.Unprotect(encrypted, Domain, DataProtectionScope.CurrentUser);
                    try { plaintext = Decrypt(stored, password); return Decode(plaintext); }
                    finally { System.Array.Clear(stored,0,stored.Length); }
                }
            }
            finally { if(plaintext!=null)System.Array.Clear(plaintext,0,plaintext.Length); }
        }
        internal static string CurrentHash()
        {
            SafePath(PathName);
            using (var sha = SHA256.Create()) using (var stream = new FileStream(PathName, FileMode.Open, FileAccess.Read, FileShare.Read)) { if(stream.Length>MaximumBytes)throw new IOException("Invalid vault size."); return Convert.ToBase64String(sha.ComputeHash(stream)); }
        }
        internal static string Save(IReadOnlyList<VaultEntry> entries, byte[] password, bool create, string expectedHash = null)
        {
            using (var mutex = new Mutex(false, "Local\\Quarivio.PersonalVault." + WindowsIdentity.GetCurrent().User.Value))
            {
                bool owned = false;
                // An abandoned mutex still grants ownership, so a crashed holder does not block
                // saving. When not creating, a missing or stale expectedHash refuses the save so
                // that a concurrent change is not overwritten.
                try { try { owned = mutex.WaitOne(System.TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { owned = true; } if(!owned) throw new IOException("Vault is busy."); if(!create&&(expectedHash==null||CurrentHash()!=expectedHash)) throw new IOException("Vault changed; reopen it before saving."); return SaveCore(entries,password,create); }
                finally { if(owned)mutex.ReleaseMutex(); }
            }
        }
        static string SaveCore(IReadOnlyList<VaultEntry> entries, byte[] password,bool create)
        {
            // The path is checked both before and after directory creation.
            string directory=Path.GetDirectoryName(PathName); SafePath(PathName); Directory.CreateDirectory(directory); SafePath(PathName);
            SecurityIdentifier owner=WindowsIdentity.GetCurrent().User;
            // Inheritance is disabled and only the current user is granted full control, applied
            // to the directory and inherited by its files.
            var rules=new DirectorySecurity(); rules.SetAccessRuleProtection(true,false); rules.SetOwner(owner); rules.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow)); new DirectoryInfo(directory).SetAccessControl(rules);
            byte[] plaintext=Encode(entries); byte[] encrypted=null;
            string temp=Path.Combine(directory,Guid.NewGuid().ToString("N")+".pending");
            try { encrypted=Encrypt(plaintext,password); byte[] stored=ProtectedData.Protect(encrypted,Domain,DataProtectionScope.CurrentUser);
                // CreateNew fails if the temp name already exists, and Flush(true) forces the
                // bytes to disk before the move or replace.
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(stored,0,stored.Length);stream.Flush(true);}
                // Move fails if the vault already exists, so create cannot overwrite one, while
                // Replace requires an existing vault.
                SafePath(PathName); if(create)File.Move(temp,PathName); else File.Replace(temp,PathName,null);
                // Returns the hash of the written bytes for the caller's next Save.
                using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(stored));
            }
            finally { System.Array.Clear(plaintext,0,plaintext.Length);if(encrypted!=null)System.Array.Clear(encrypted,0,encrypted.Length);if(File.Exists(temp))File.Delete(temp); }
        }
    }
}
