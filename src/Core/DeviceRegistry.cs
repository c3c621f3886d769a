/*
 * Keeps a table of known devices in memory, keyed by device ID ignoring case, and writes the whole
 * table to one encrypted file after each change. The public methods check input against UTF-8 byte
 * budgets and update entries under _lock. They then call Save, which serializes a versioned binary
 * format, protects it with machine-scope DPAPI and hands an envelope of magic bytes, length and
 * ciphertext to ProtectedMachineStateStorage.WriteAtomic. The constructor prepares storage and
 * loads the file, and it falls back to an empty, freshly saved table when either step fails.
 * Readers receive deep copies, and Changed fires once a mutation's Save returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core
{
    public class DeviceRegistry
    {
        /// <summary>
        /// Budgets shared by input checks, serialization and loading; string limits count UTF-8
        /// bytes, not characters.
        /// </summary>
        internal const int MaximumEntries = 2048;
        internal const int MaximumUsersPerDevice = 128;
        internal const int MaximumTotalUsers = 8192;
        internal const int MaximumRecentLogins = 20;
        /// <summary>
        /// The stored cap bounds the whole envelope file; the plaintext cap bounds the serialized
        /// table before encryption.
        /// </summary>
        internal const int MaximumStoredBytes = 5 * 1024 * 1024;
        internal const int MaximumPlaintextBytes = 4 * 1024 * 1024;
        internal const int MaximumDeviceIdBytes = 256;
        internal const int MaximumDeviceNameBytes = 256;
        internal const int MaximumFingerprintBytes = 256;
        internal const int MaximumIpAddressBytes = 64;
        internal const int MaximumVersionBytes = 128;
        internal const int MaximumTagBytes = 512;
        internal const int MaximumUsernameBytes = 256;
        internal const int MaximumHwidBytes = 512;
        internal const int MaximumLoginLabelBytes = 1024;

        /// <summary>
        /// Loading rejects any plaintext with a different version, which sends the constructor down
        /// its reset path.
        /// </summary>
        private const int CurrentFormatVersion = 3;
        /// <summary>
        /// EnvelopeMagic starts the file and PlainMagic starts the decrypted plaintext; both must
        /// match exactly on load.
        /// </summary>
        private static readonly byte[] EnvelopeMagic = { 0x44, 0x58, 0x52, 0x45, 0x47, 0x33, 0xD3, 0x7A };
        private static readonly byte[] PlainMagic = { 0x44, 0x58, 0x52, 0x50, 0x4C, 0x33, 0xA6, 0x51 };
        /// <summary>
        /// Extra entropy for DPAPI; the same bytes are needed to unprotect.
        /// </summary>
        private static readonly byte[] RegistryEntropy = Encoding.UTF8.GetBytes("Quarivio.DeviceRegistry.v3.machine.dpapi");
        /// <summary>
        /// Throws on invalid text instead of substituting, so strings with lone surrogates fail the
        /// byte-budget checks.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// _lock guards _entries. _saveLock keeps whole saves from interleaving, and Serialize
        /// takes _lock inside it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly object _saveLock = new object();
        private readonly string _productRoot;
        private readonly string _storageDirectory;
        private readonly string _path;
        /// <summary>
        /// Passed to storage preparation, reads and writes; the public constructor sets it false
        /// and the path-only one sets it true.
        /// </summary>
        private readonly bool _useCurrentUserAcl;
        private readonly Dictionary<string, DeviceRegistryEntry> _entries =
            new Dictionary<string, DeviceRegistryEntry>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler Changed;

        /// <summary>
        /// Stores under the machine-wide CommonApplicationData folder.
        /// </summary>
        public DeviceRegistry()
            : this(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Quarivio"),
                useCurrentUserAcl: false)
        {
        }

        internal DeviceRegistry(string productRoot)
            : this(productRoot, useCurrentUserAcl: true)
        {
        }

        /// <summary>
        /// The file lives at SecureState/registry.v3.dpapi under the full product root path.
        /// </summary>
        private DeviceRegistry(string productRoot, bool useCurrentUserAcl)
        {
            if (string.IsNullOrWhiteSpace(productRoot))
                throw new ArgumentException("Device registry product root is required.", nameof(productRoot));

            _useCurrentUserAcl = useCurrentUserAcl;
            _productRoot = Path.GetFullPath(productRoot);
            _storageDirectory = Path.Combine(_productRoot, "SecureState");
            _path = Path.Combine(_storageDirectory, "registry.v3.dpapi");

            bool secureSetup = ProtectedMachineStateStorage.Prepare(
                _productRoot,
                _storageDirectory,
                _path,
                _useCurrentUserAcl);
            // If storage preparation or loading fails, the table is emptied and saved with
            // permission to replace the existing file, so its contents are discarded. An exception
            // from that Save propagates out of the constructor.
            if (!secureSetup || !TryLoad())
            {
                lock (_lock)
                    _entries.Clear();
                Save(replaceUntrustedExisting: true);
            }
        }

        internal string StoragePath => _path;

        internal string StorageDirectory => _storageDirectory;

        public int Count
        {
            get
            {
                lock (_lock)
                    return _entries.Count;
            }
        }

        /// <summary>
        /// Clones sorted newest LastSeen first, so callers can change them without touching the
        /// table.
        /// </summary>
        public List<DeviceRegistryEntry> All()
        {
            lock (_lock)
                return _entries.Values.Select(Clone).OrderByDescending(entry => entry.LastSeen).ToList();
        }

        /// <summary>
        /// Invalid or oversized IDs return null without taking the lock.
        /// </summary>
        public DeviceRegistryEntry Get(string deviceId)
        {
            if (!IsBoundedText(deviceId, MaximumDeviceIdBytes, required: true))
                return null;

            lock (_lock)
                return _entries.TryGetValue(deviceId, out var entry) ? Clone(entry) : null;
        }

        /// <summary>
        /// Overload without a WAN address; the null it passes leaves any stored WanIpAddress
        /// unchanged.
        /// </summary>
        public void RecordSighting(
            string deviceId,
            string deviceName,
            string fingerprint,
            string ip,
            string version,
            bool seenOnLan) => RecordSighting(deviceId, deviceName, fingerprint, ip, null, version, seenOnLan);

        /// <summary>
        /// A new device is added only while fewer than 2048 entries exist; otherwise the sighting
        /// is dropped with no save or event. Each text field overwrites the stored value only when
        /// non-empty and within budget, so a blank or oversized value keeps the old one, while
        /// LastSeen and LastSeenOnLan are set on every accepted call.
        /// </summary>
        public void RecordSighting(
            string deviceId, string deviceName, string fingerprint, string ip,
            string wanIp, string version, bool seenOnLan)
        {
            if (!IsBoundedText(deviceId, MaximumDeviceIdBytes, required: true))
                return;

            lock (_lock)
            {
                if (!_entries.TryGetValue(deviceId, out var entry))
                {
                    if (_entries.Count >= MaximumEntries)
                        return;

                    entry = new DeviceRegistryEntry
                    {
                        DeviceId = deviceId,
                        FirstSeen = DateTime.UtcNow
                    };
                    _entries[deviceId] = entry;
                }

                if (IsBoundedText(deviceName, MaximumDeviceNameBytes, required: true))
                    entry.DeviceName = deviceName;
                if (IsBoundedText(fingerprint, MaximumFingerprintBytes, required: true))
                    entry.Fingerprint = fingerprint;
                if (IsBoundedText(ip, MaximumIpAddressBytes, required: true))
                    entry.LastIpAddress = ip;
                if (IsBoundedText(wanIp, MaximumIpAddressBytes, required: true))
                    entry.WanIpAddress = wanIp;
                if (IsBoundedText(version, MaximumVersionBytes, required: true))
                    entry.Version = version;
                entry.LastSeen = DateTime.UtcNow;
                entry.LastSeenOnLan = seenOnLan;
            }

            // Save and the event run outside _lock; Save takes it again only while serializing.
            Save(replaceUntrustedExisting: false);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike sightings, this uses the event's own time: atUtc becomes FirstSeen for a new
        /// entry and moves LastSeen only forward.
        /// </summary>
        public void RecordLoginEvent(
            string deviceId,
            string deviceName,
            string ip,
            string username,
            bool successful,
            DateTime atUtc)
        {
            if (!IsBoundedText(deviceId, MaximumDeviceIdBytes, required: true))
                return;

            // Null or empty usernames pass the optional check and are kept; an oversized or
            // unencodable one becomes "(invalid)".
            string safeUsername = IsBoundedText(username, MaximumUsernameBytes)
                ? username
                : "(invalid)";

            lock (_lock)
            {
                if (!_entries.TryGetValue(deviceId, out var entry))
                {
                    if (_entries.Count >= MaximumEntries)
                        return;

                    entry = new DeviceRegistryEntry
                    {
                        DeviceId = deviceId,
                        FirstSeen = atUtc
                    };
                    _entries[deviceId] = entry;
                }

                if (IsBoundedText(deviceName, MaximumDeviceNameBytes, required: true))
                    entry.DeviceName = deviceName;
                if (IsBoundedText(ip, MaximumIpAddressBytes, required: true))
                    entry.LastIpAddress = ip;
                if (atUtc > entry.LastSeen)
                    entry.LastSeen = atUtc;

                // Example: a success at 14:03:07 local time for "admin" gives "14:03:07  OK
                // admin"; a null username shows "(blank)".
                string line =
                    atUtc.ToLocalTime().ToString("HH:mm:ss") +
                    "  " + (successful ? "OK   " : "FAIL ") +
                    (safeUsername ?? "(blank)");
                if (!IsBoundedText(line, MaximumLoginLabelBytes, required: true))
                    line = "invalid login record";

                // Newest first; trimming from the end keeps the 20 most recent lines.
                entry.RecentLogins.Insert(0, line);
                while (entry.RecentLogins.Count > MaximumRecentLogins)
                    entry.RecentLogins.RemoveAt(entry.RecentLogins.Count - 1);
            }

            Save(replaceUntrustedExisting: false);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces a device's user list all or nothing. A null user, a missing or oversized
        /// username, an oversized BoundHwid, more than 128 users, or a table total over 8192
        /// rejects the update silently. Users are cloned before locking so the caller's later
        /// changes don't reach the table.
        /// </summary>
        public void UpdateUsers(string deviceId, List<RegisteredUser> users)
        {
            if (!IsBoundedText(deviceId, MaximumDeviceIdBytes, required: true))
                return;
            if (users == null || users.Count > MaximumUsersPerDevice)
                return;

            var cloned = new List<RegisteredUser>(users.Count);
            foreach (RegisteredUser user in users)
            {
                if (user == null ||
                    !IsBoundedText(user.Username, MaximumUsernameBytes, required: true) ||
                    !IsBoundedText(user.BoundHwid, MaximumHwidBytes))
                {
                    return;
                }
                cloned.Add(Clone(user));
            }

            lock (_lock)
            {
                if (!_entries.TryGetValue(deviceId, out var entry))
                {
                    if (_entries.Count >= MaximumEntries)
                        return;

                    entry = new DeviceRegistryEntry
                    {
                        DeviceId = deviceId,
                        FirstSeen = DateTime.UtcNow
                    };
                    _entries[deviceId] = entry;
                }

                // Example: the table holds 8000 users, 10 of them on this device; replacing them
                // with 200 gives 7990 + 200 = 8190, which fits.
                int otherUsers = checked(_entries.Values.Sum(value => value.Users.Count) - entry.Users.Count);
                if (checked(otherUsers + cloned.Count) > MaximumTotalUsers)
                    return;

                entry.Users.Clear();
                entry.Users.AddRange(cloned);
                entry.LastSeen = DateTime.UtcNow;
            }

            Save(replaceUntrustedExisting: false);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Tag may be null or empty to clear it. Unknown devices are not created and cause no save
        /// or event.
        /// </summary>
        public void SetTag(string deviceId, string tag)
        {
            if (!IsBoundedText(deviceId, MaximumDeviceIdBytes, required: true) ||
                !IsBoundedText(tag, MaximumTagBytes))
            {
                return;
            }

            bool changed = false;
            lock (_lock)
            {
                if (_entries.TryGetValue(deviceId, out var entry))
                {
                    entry.Tag = tag;
                    changed = true;
                }
            }

            if (!changed)
                return;

            Save(replaceUntrustedExisting: false);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns false without saving when the ID is invalid or not present.
        /// </summary>
        public bool Forget(string deviceId)
        {
            if (!IsBoundedText(deviceId, MaximumDeviceIdBytes, required: true))
                return false;

            bool removed;
            lock (_lock)
                removed = _entries.Remove(deviceId);

            if (!removed)
                return false;

            Save(replaceUntrustedExisting: false);
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Saves and raises Changed even when the table was already empty.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
                _entries.Clear();

            Save(replaceUntrustedExisting: false);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Deep copy, including user objects and the login list, so no caller holds references into
        /// _entries.
        /// </summary>
        private static DeviceRegistryEntry Clone(DeviceRegistryEntry entry)
        {
            var clone = new DeviceRegistryEntry
            {
                DeviceId = entry.DeviceId,
                DeviceName = entry.DeviceName,
                Fingerprint = entry.Fingerprint,
                LastIpAddress = entry.LastIpAddress,
                WanIpAddress = entry.WanIpAddress,
                Version = entry.Version,
                FirstSeen = entry.FirstSeen,
                LastSeen = entry.LastSeen,
                LastSeenOnLan = entry.LastSeenOnLan,
                Tag = entry.Tag
            };

            foreach (RegisteredUser user in entry.Users)
                clone.Users.Add(Clone(user));
            foreach (string login in entry.RecentLogins)
                clone.RecentLogins.Add(login);

            return clone;
        }

        private static RegisteredUser Clone(RegisteredUser user)
        {
            return new RegisteredUser
            {
                Username = user.Username,
                Role = user.Role,
                IsLocked = user.IsLocked,
                LastLoginAt = user.LastLoginAt,
                BoundHwid = user.BoundHwid
            };
        }

        /// <summary>
        /// Exceptions propagate to the caller, and each intermediate buffer is passed to Clear in
        /// finally whichever step fails. The payload limit keeps magic plus the 4-byte length plus
        /// the payload within MaximumStoredBytes.
        /// </summary>
        private void Save(bool replaceUntrustedExisting)
        {
            lock (_saveLock)
            {
                byte[] plaintext = null;
                byte[] protectedPayload = null;
                byte[] envelope = null;
                try
                {
                    plaintext = Serialize();
                    protectedPayload = ProtectedData.Protect(
                        plaintext,
                        RegistryEntropy,
                        DataProtectionScope.LocalMachine);
                    if (protectedPayload == null ||
                        protectedPayload.Length == 0 ||
                        protectedPayload.Length > MaximumStoredBytes - EnvelopeMagic.Length - 4)
                    {
                        throw new CryptographicException("DPAPI returned an invalid registry payload.");
                    }

                    envelope = BuildEnvelope(protectedPayload);
                    // replaceUntrustedExisting is true only from the constructor's reset path.
                    ProtectedMachineStateStorage.WriteAtomic(
                        _path,
                        envelope,
                        MaximumStoredBytes,
                        replaceUntrustedExisting,
                        _useCurrentUserAcl);
                }
                finally
                {
                    ProtectedMachineStateStorage.Clear(envelope);
                    ProtectedMachineStateStorage.Clear(protectedPayload);
                    ProtectedMachineStateStorage.Clear(plaintext);
                }
            }
        }

        /// <summary>
        /// Returns false for a malformed, undecryptable or out-of-budget file; only the listed
        /// exception types become false, and any other exception propagates.
        /// </summary>
        private bool TryLoad()
        {
            byte[] envelope = null;
            byte[] protectedPayload = null;
            byte[] plaintext = null;
            try
            {
                envelope = ProtectedMachineStateStorage.ReadExactTrusted(
                    _path,
                    MaximumStoredBytes,
                    _useCurrentUserAcl);
                if (!TryExtractEnvelope(envelope, out protectedPayload))
                    return false;

                plaintext = ProtectedData.Unprotect(
                    protectedPayload,
                    RegistryEntropy,
                    DataProtectionScope.LocalMachine);
                if (plaintext == null || plaintext.Length == 0 || plaintext.Length > MaximumPlaintextBytes)
                    return false;

                // TryDeserialize replaces _entries only when the whole payload parses.
                return TryDeserialize(plaintext);
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(plaintext);
                ProtectedMachineStateStorage.Clear(protectedPayload);
                ProtectedMachineStateStorage.Clear(envelope);
            }
        }

        /// <summary>
        /// Layout: PlainMagic, an int32 version and an int32 entry count, then for each entry its
        /// strings as an int32 length plus UTF-8 bytes, two DateTime.ToBinary values, a 0/1 byte,
        /// the tag, the users and the recent logins. BinaryWriter writes integers little-endian.
        /// </summary>
        private byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true))
            {
                WriteRaw(stream, writer, PlainMagic);
                WriteInt32(stream, writer, CurrentFormatVersion);

                // Sorting by DeviceId, ignoring case, makes the same table serialize to the same
                // bytes whatever the insertion order.
                lock (_lock)
                {
                    if (_entries.Count > MaximumEntries)
                        throw new InvalidDataException("Device registry entry count exceeds its budget.");

                    WriteInt32(stream, writer, _entries.Count);
                    int totalUsers = 0;
                    foreach (DeviceRegistryEntry entry in _entries.Values.OrderBy(value => value.DeviceId, StringComparer.OrdinalIgnoreCase))
                    {
                        // The writer re-applies the reader's budgets, so an invalid entry makes
                        // Save throw InvalidDataException instead of writing a file that loading
                        // would reject.
                        ValidateEntry(entry);

                        totalUsers = checked(totalUsers + entry.Users.Count);
                        if (totalUsers > MaximumTotalUsers)
                            throw new InvalidDataException("Device registry user count exceeds its budget.");

                        WriteString(stream, writer, entry.DeviceId, MaximumDeviceIdBytes, required: true);
                        WriteString(stream, writer, entry.DeviceName, MaximumDeviceNameBytes, required: false);
                        WriteString(stream, writer, entry.Fingerprint, MaximumFingerprintBytes, required: false);
                        WriteString(stream, writer, entry.LastIpAddress, MaximumIpAddressBytes, required: false);
                        WriteString(stream, writer, entry.WanIpAddress, MaximumIpAddressBytes, required: false);
                        WriteString(stream, writer, entry.Version, MaximumVersionBytes, required: false);
                        WriteInt64(stream, writer, entry.FirstSeen.ToBinary());
                        WriteInt64(stream, writer, entry.LastSeen.ToBinary());
                        WriteBoolean(stream, writer, entry.LastSeenOnLan);
                        WriteString(stream, writer, entry.Tag, MaximumTagBytes, required: false);

                        WriteInt32(stream, writer, entry.Users.Count);
                        foreach (RegisteredUser user in entry.Users)
                        {
                            ValidateUser(user);
                            WriteString(stream, writer, user.Username, MaximumUsernameBytes, required: true);
                            WriteByte(stream, writer, user.Role);
                            WriteBoolean(stream, writer, user.IsLocked);
                            WriteInt64(stream, writer, user.LastLoginAt.ToBinary());
                            WriteString(stream, writer, user.BoundHwid, MaximumHwidBytes, required: false);
                        }

                        if (entry.RecentLogins.Count > MaximumRecentLogins)
                            throw new InvalidDataException("Device login history exceeds its budget.");

                        WriteInt32(stream, writer, entry.RecentLogins.Count);
                        foreach (string login in entry.RecentLogins)
                            WriteString(stream, writer, login, MaximumLoginLabelBytes, required: true);
                    }
                }

                writer.Flush();
                // The header alone makes the stream non-empty, so in practice this check enforces
                // the plaintext budget.
                if (stream.Length <= 0 || stream.Length > MaximumPlaintextBytes)
                    throw new InvalidDataException("Device registry plaintext exceeds its budget.");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Parses into a separate dictionary and swaps it in only after the whole payload reads
        /// cleanly, so a bad file leaves the current table untouched. InvalidDataException from the
        /// read helpers is outside this filter and reaches TryLoad, which also returns false.
        /// </summary>
        private bool TryDeserialize(byte[] plaintext)
        {
            var loaded = new Dictionary<string, DeviceRegistryEntry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var stream = new MemoryStream(plaintext, writable: false))
                using (var reader = new BinaryReader(stream, StrictUtf8, leaveOpen: true))
                {
                    if (!ReadAndMatch(stream, reader, PlainMagic))
                        return false;
                    if (ReadInt32(stream, reader) != CurrentFormatVersion)
                        return false;

                    int entryCount = ReadCount(stream, reader, MaximumEntries);
                    int totalUsers = 0;
                    for (int entryIndex = 0; entryIndex < entryCount; entryIndex++)
                    {
                        var entry = new DeviceRegistryEntry
                        {
                            DeviceId = ReadString(stream, reader, MaximumDeviceIdBytes, required: true),
                            DeviceName = ReadString(stream, reader, MaximumDeviceNameBytes, required: false),
                            Fingerprint = ReadString(stream, reader, MaximumFingerprintBytes, required: false),
                            LastIpAddress = ReadString(stream, reader, MaximumIpAddressBytes, required: false),
                            WanIpAddress = ReadString(stream, reader, MaximumIpAddressBytes, required: false),
                            Version = ReadString(stream, reader, MaximumVersionBytes, required: false),
                            FirstSeen = DateTime.FromBinary(ReadInt64(stream, reader)),
                            LastSeen = DateTime.FromBinary(ReadInt64(stream, reader)),
                            LastSeenOnLan = ReadBoolean(stream, reader),
                            Tag = ReadString(stream, reader, MaximumTagBytes, required: false)
                        };

                        int userCount = ReadCount(stream, reader, MaximumUsersPerDevice);
                        totalUsers = checked(totalUsers + userCount);
                        if (totalUsers > MaximumTotalUsers)
                            return false;

                        for (int userIndex = 0; userIndex < userCount; userIndex++)
                        {
                            entry.Users.Add(new RegisteredUser
                            {
                                Username = ReadString(stream, reader, MaximumUsernameBytes, required: true),
                                Role = ReadByte(stream, reader),
                                IsLocked = ReadBoolean(stream, reader),
                                LastLoginAt = DateTime.FromBinary(ReadInt64(stream, reader)),
                                BoundHwid = ReadString(stream, reader, MaximumHwidBytes, required: false)
                            });
                        }

                        int loginCount = ReadCount(stream, reader, MaximumRecentLogins);
                        for (int loginIndex = 0; loginIndex < loginCount; loginIndex++)
                        {
                            entry.RecentLogins.Add(ReadString(
                                stream,
                                reader,
                                MaximumLoginLabelBytes,
                                required: true));
                        }

                        // A duplicate ID, compared ignoring case, rejects the whole file.
                        if (loaded.ContainsKey(entry.DeviceId))
                            return false;
                        loaded.Add(entry.DeviceId, entry);
                    }

                    // Trailing bytes after the last entry also reject the file.
                    if (stream.Position != stream.Length)
                        return false;
                }
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is ArgumentException ||
                exception is ArithmeticException ||
                exception is DecoderFallbackException)
            {
                return false;
            }

            lock (_lock)
            {
                _entries.Clear();
                foreach (KeyValuePair<string, DeviceRegistryEntry> pair in loaded)
                    _entries.Add(pair.Key, pair.Value);
            }
            return true;
        }

        /// <summary>
        /// Example: a 1,000-byte payload gives a 1,012-byte envelope made of 8 magic bytes, a
        /// 4-byte length in the machine's byte order and the payload.
        /// </summary>
        private static byte[] BuildEnvelope(byte[] protectedPayload)
        {
            int total = checked(EnvelopeMagic.Length + 4 + protectedPayload.Length);
            if (total > MaximumStoredBytes)
                throw new InvalidDataException("Protected registry envelope exceeds its budget.");

            var envelope = new byte[total];
            Buffer.BlockCopy(EnvelopeMagic, 0, envelope, 0, EnvelopeMagic.Length);
            Buffer.BlockCopy(
                BitConverter.GetBytes(protectedPayload.Length),
                0,
                envelope,
                EnvelopeMagic.Length,
                4);
            Buffer.BlockCopy(
                protectedPayload,
                0,
                envelope,
                EnvelopeMagic.Length + 4,
                protectedPayload.Length);
            return envelope;
        }

        /// <summary>
        /// Requires at least one payload byte and a stored length equal to the bytes that actually
        /// follow the header, so truncated or padded files fail.
        /// </summary>
        private static bool TryExtractEnvelope(byte[] envelope, out byte[] protectedPayload)
        {
            protectedPayload = null;
            if (envelope == null ||
                envelope.Length < EnvelopeMagic.Length + 5 ||
                envelope.Length > MaximumStoredBytes)
            {
                return false;
            }

            for (int index = 0; index < EnvelopeMagic.Length; index++)
            {
                if (envelope[index] != EnvelopeMagic[index])
                    return false;
            }

            int length = BitConverter.ToInt32(envelope, EnvelopeMagic.Length);
            if (length <= 0 ||
                length > MaximumStoredBytes - EnvelopeMagic.Length - 4 ||
                length != envelope.Length - EnvelopeMagic.Length - 4)
            {
                return false;
            }

            protectedPayload = new byte[length];
            Buffer.BlockCopy(
                envelope,
                EnvelopeMagic.Length + 4,
                protectedPayload,
                0,
                length);
            return true;
        }

        /// <summary>
        /// Same budgets the public methods enforce; unlike them, a failure here throws instead of
        /// skipping.
        /// </summary>
        private static void ValidateEntry(DeviceRegistryEntry entry)
        {
            if (entry == null ||
                !IsBoundedText(entry.DeviceId, MaximumDeviceIdBytes, required: true) ||
                !IsBoundedText(entry.DeviceName, MaximumDeviceNameBytes) ||
                !IsBoundedText(entry.Fingerprint, MaximumFingerprintBytes) ||
                !IsBoundedText(entry.LastIpAddress, MaximumIpAddressBytes) ||
                !IsBoundedText(entry.WanIpAddress, MaximumIpAddressBytes) ||
                !IsBoundedText(entry.Version, MaximumVersionBytes) ||
                !IsBoundedText(entry.Tag, MaximumTagBytes) ||
                entry.Users.Count > MaximumUsersPerDevice ||
                entry.RecentLogins.Count > MaximumRecentLogins)
            {
                throw new InvalidDataException("Device registry entry is invalid or oversized.");
            }
        }

        private static void ValidateUser(RegisteredUser user)
        {
            if (user == null ||
                !IsBoundedText(user.Username, MaximumUsernameBytes, required: true) ||
                !IsBoundedText(user.BoundHwid, MaximumHwidBytes))
            {
                throw new InvalidDataException("Device registry user is invalid or oversized.");
            }
        }

        /// <summary>
        /// Null and "" pass unless required. The character-count check is a cheap early reject
        /// because UTF-8 never takes fewer bytes than UTF-16 code units. Example: "é" is 1 char but
        /// 2 bytes.
        /// </summary>
        private static bool IsBoundedText(
            string value,
            int maximumUtf8Bytes,
            bool required = false)
        {
            if (string.IsNullOrEmpty(value))
                return !required;
            if (value.Length > maximumUtf8Bytes)
                return false;
            try
            {
                return StrictUtf8.GetByteCount(value) <= maximumUtf8Bytes;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
        }

        /// <summary>
        /// Written as a subtraction so length + additional cannot overflow.
        /// </summary>
        private static void EnsureWrite(MemoryStream stream, int additional)
        {
            if (additional < 0 || stream.Length > MaximumPlaintextBytes - additional)
                throw new InvalidDataException("Device registry serialization budget was exhausted.");
        }

        private static void WriteRaw(MemoryStream stream, BinaryWriter writer, byte[] value)
        {
            EnsureWrite(stream, value.Length);
            writer.Write(value);
        }

        private static void WriteInt32(MemoryStream stream, BinaryWriter writer, int value)
        {
            EnsureWrite(stream, 4);
            writer.Write(value);
        }

        private static void WriteInt64(MemoryStream stream, BinaryWriter writer, long value)
        {
            EnsureWrite(stream, 8);
            writer.Write(value);
        }

        private static void WriteByte(MemoryStream stream, BinaryWriter writer, byte value)
        {
            EnsureWrite(stream, 1);
            writer.Write(value);
        }

        private static void WriteBoolean(MemoryStream stream, BinaryWriter writer, bool value)
        {
            EnsureWrite(stream, 1);
            writer.Write(value);
        }

        /// <summary>
        /// Null is written as an empty string, so a null field loads back as "".
        /// </summary>
        private static void WriteString(
            MemoryStream stream,
            BinaryWriter writer,
            string value,
            int maximumUtf8Bytes,
            bool required)
        {
            value = value ?? string.Empty;
            if (!IsBoundedText(value, maximumUtf8Bytes, required))
                throw new InvalidDataException("Device registry string exceeds its budget.");

            byte[] utf8 = StrictUtf8.GetBytes(value);
            try
            {
                EnsureWrite(stream, checked(4 + utf8.Length));
                writer.Write(utf8.Length);
                writer.Write(utf8);
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(utf8);
            }
        }

        /// <summary>
        /// Throws EndOfStreamException when fewer than count bytes remain; the subtraction avoids
        /// overflow.
        /// </summary>
        private static void EnsureRead(MemoryStream stream, int count)
        {
            if (count < 0 || stream.Position > stream.Length - count)
                throw new EndOfStreamException("Device registry payload is truncated.");
        }

        /// <summary>
        /// Compares through ConstantEquals, then passes the read bytes to Clear.
        /// </summary>
        private static bool ReadAndMatch(MemoryStream stream, BinaryReader reader, byte[] expected)
        {
            EnsureRead(stream, expected.Length);
            byte[] actual = reader.ReadBytes(expected.Length);
            try
            {
                return ProtectedMachineStateStorage.ConstantEquals(actual, expected);
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(actual);
            }
        }

        private static int ReadInt32(MemoryStream stream, BinaryReader reader)
        {
            EnsureRead(stream, 4);
            return reader.ReadInt32();
        }

        private static long ReadInt64(MemoryStream stream, BinaryReader reader)
        {
            EnsureRead(stream, 8);
            return reader.ReadInt64();
        }

        private static byte ReadByte(MemoryStream stream, BinaryReader reader)
        {
            EnsureRead(stream, 1);
            return reader.ReadByte();
        }

        /// <summary>
        /// Accepts only 0 or 1; any other byte throws InvalidDataException.
        /// </summary>
        private static bool ReadBoolean(MemoryStream stream, BinaryReader reader)
        {
            byte value = ReadByte(stream, reader);
            if (value > 1)
                throw new InvalidDataException("Device registry boolean is invalid.");
            return value == 1;
        }

        private static int ReadCount(MemoryStream stream, BinaryReader reader, int maximum)
        {
            int count = ReadInt32(stream, reader);
            if (count < 0 || count > maximum)
                throw new InvalidDataException("Device registry count exceeds its budget.");
            return count;
        }

        /// <summary>
        /// The length prefix is checked against the budget before any bytes are read, so a corrupt
        /// prefix cannot force a large allocation. The decoded text is then rechecked, which also
        /// applies the required flag.
        /// </summary>
        private static string ReadString(
            MemoryStream stream,
            BinaryReader reader,
            int maximumUtf8Bytes,
            bool required)
        {
            int length = ReadInt32(stream, reader);
            if (length < 0 || length > maximumUtf8Bytes)
                throw new InvalidDataException("Device registry string length exceeds its budget.");

            EnsureRead(stream, length);
            byte[] utf8 = reader.ReadBytes(length);
            try
            {
                string value = StrictUtf8.GetString(utf8);
                if (!IsBoundedText(value, maximumUtf8Bytes, required))
                    throw new InvalidDataException("Device registry string is invalid.");
                return value;
            }
            finally
            {
                ProtectedMachineStateStorage.Clear(utf8);
            }
        }
    }
}
