/*
 * Public Save, LoadCredentials and Clear only forward to internal overloads that take the file
 * path and the hardware-id source as arguments. All three take the same lock, so calls within one
 * process never overlap on the record file. Save seals the JSON record and writes it to a sibling
 * temporary file, then moves it over the real path. Both Save and LoadCredentials zero their byte
 * buffers on every exit.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quarivio.Core
{
    /// <summary>
    /// "Remember me" for the local sign-in: the username and password of one account, protected
    /// with DPAPI for the current Windows user and kept in that user's roaming Quarivio folder.
    /// The record also names the hardware id of the device it was saved on; a record read back on
    /// another device is loaded as untrusted. Nothing is ever written unprotected: when protection
    /// fails, Save fails.
    /// </summary>
    public static class RememberMeStore
    {
        private const int RecordVersion = 1;
        /// <summary>
        /// Limits the sealed bytes on both sides: Save refuses to write more than this, and
        /// LoadCredentials rejects an empty or larger file without reading it.
        /// </summary>
        private const int MaximumRecordBytes = 16 * 1024;
        /// <summary>
        /// Must match between Protect and Unprotect; if this value changes, existing records fail
        /// to unprotect and LoadCredentials returns null for them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quarivio.RememberedSignIn.v1");
        private static readonly object Gate = new object();

        private static string DefaultPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Quarivio",
                    "remembered-signin.dat");
            }
        }

        public static bool Save(string username, string password)
        {
            return Save(DefaultPath, username, password, ReadLocalHardwareId);
        }

        /// <summary>Returns null when nothing is remembered or the record cannot be read.</summary>
        public static RememberedCredentials LoadCredentials()
        {
            return LoadCredentials(DefaultPath, ReadLocalHardwareId);
        }

        /// <summary>True when no remembered sign-in is left afterwards.</summary>
        public static bool Clear()
        {
            return Clear(DefaultPath);
        }

        internal static bool Save(string path, string username, string password, Func<string> currentHwid)
        {
            // A whitespace-only username is refused, matching the check in LoadCredentials, but
            // any non-empty password, even whitespace, is accepted.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) return false;
            byte[] plain = null;
            byte[] sealedBytes = null;
            // The temporary file sits beside the target, so the final move stays in the same
            // folder.
            string temporary = path + ".tmp";
            lock (Gate)
            {
                try
                {
                    plain = JsonSerializer.SerializeToUtf8Bytes(new Record
                    {
                        Version = RecordVersion,
                        Username = username,
                        Password = password,
                        DeviceHwid = currentHwid?.Invoke() ?? string.Empty
                    });
                    sealedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                    // An oversized result is rejected before any file is touched; the finally
                    // block still wipes both buffers.
                    if (sealedBytes.Length > MaximumRecordBytes) return false;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(sealedBytes, 0, sealedBytes.Length);
                        // Flush(true) pushes the bytes to disk before the move makes them the live
                        // record.
                        stream.Flush(true);
                    }
                    // Overwrite is allowed, so a new save replaces an existing record. Failures
                    // before this point leave the existing file unchanged.
                    File.Move(temporary, path, true);
                    return true;
                }
                catch
                {
                    // Removes a partial temporary file; an error here is ignored and the result
                    // stays false.
                    try { File.Delete(temporary); } catch { }
                    return false;
                }
                finally
                {
                    if (plain != null) Array.Clear(plain, 0, plain.Length);
                    if (sealedBytes != null) Array.Clear(sealedBytes, 0, sealedBytes.Length);
                }
            }
        }

        internal static RememberedCredentials LoadCredentials(string path, Func<string> currentHwid)
        {
            byte[] sealedBytes = null;
            byte[] plain = null;
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    var info = new FileInfo(path);
                    // The size is checked before reading, so an empty or oversized file is never
                    // loaded into memory.
                    if (info.Length <= 0 || info.Length > MaximumRecordBytes) return null;
                    sealedBytes = File.ReadAllBytes(path);
                    // Unprotect throws for data sealed for another Windows user or with different
                    // entropy; the catch turns that into null.
                    plain = ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser);
                    var record = JsonSerializer.Deserialize<Record>(plain);
                    // Any other record version yields null rather than a partial result.
                    if (record == null || record.Version != RecordVersion || string.IsNullOrWhiteSpace(record.Username))
                        return null;
                    string localHwid = string.Empty;
                    // A failing id source does not fail the load; the local id stays empty, and
                    // the record can only load as untrusted.
                    try { localHwid = currentHwid?.Invoke() ?? string.Empty; } catch { }
                    return new RememberedCredentials
                    {
                        Username = record.Username,
                        Password = record.Password,
                        IsTrusted = !string.IsNullOrWhiteSpace(record.DeviceHwid) &&
                                    string.Equals(record.DeviceHwid, localHwid, StringComparison.OrdinalIgnoreCase)
                    };
                }
                catch
                {
                    return null;
                }
                finally
                {
                    if (plain != null) Array.Clear(plain, 0, plain.Length);
                    if (sealedBytes != null) Array.Clear(sealedBytes, 0, sealedBytes.Length);
                }
            }
        }

        internal static bool Clear(string path)
        {
            lock (Gate)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    // Also true when no file existed to begin with.
                    return !File.Exists(path);
                }
                catch
                {
                    return false;
                }
            }
        }

        private static string ReadLocalHardwareId()
        {
            // A null identity or null HardwareId gives an empty string, which LoadCredentials
            // treats as no device match.
            return new AdminAuthenticator().GetLocalHardwareIdentity()?.HardwareId ?? string.Empty;
        }

        /// <summary>
        /// The serialized JSON shape. Renaming a property stops existing records from reading that
        /// value; a lost Username makes LoadCredentials return null.
        /// </summary>
        private sealed class Record
        {
            public int Version { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string DeviceHwid { get; set; }
        }
    }
}
