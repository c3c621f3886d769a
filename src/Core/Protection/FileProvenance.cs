/*
 * Keeps a per-path history of verified clean SHA-256 results in a protected state store and flags
 * content that changed while the file's volume, file index and last write time stayed the same.
 * ObserveAndCommitVerifiedClean works on a deep copy of the in-memory history. It updates or adds
 * the path's record and evicts the least recently seen records beyond the cap. It replaces the
 * live history only after the copy has been written, so a failed write leaves the in-memory
 * history unchanged. The history is loaded lazily on first use under the same lock, and a failed
 * load stops all recording until restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Quarivio.Core.Logging;

namespace Quarivio.Core.Protection
{
    /// <summary>
    /// A provenance observation that needs attention. For a substitution, ExpectedHash is the
    /// content last seen at the path and ObservedHash the content found now.
    /// </summary>
    public sealed class ProvenanceAlert : EventArgs
    {
        public ProvenanceAlertKind Kind { get; internal set; }
        public string FilePath { get; internal set; }
        public string ExpectedHash { get; internal set; }
        public string ObservedHash { get; internal set; }
    }

    /// <summary>
    /// Observed file provenance: an authenticated hash history for files that completed the
    /// real-time clean-scan path. Each verified clean result is compared with what was last seen
    /// at that path. Content that changed while the same file object kept its last write time was
    /// not written through the file system as observed, and is raised as a supply-chain
    /// substitution. Coverage is advisory; nothing here blocks a file.
    /// </summary>
    public static class FileProvenance
    {
        /// <summary>
        /// Size limits passed to the store. The plaintext limit is also checked before each write
        /// and serves as the reader's character limit when parsing.
        /// </summary>
        private const int MaximumStoreBytes = 4 * 1024 * 1024;
        private const int MaximumPlaintextBytes = 3 * 1024 * 1024;
        /// <summary>
        /// Cap on stored paths. Eviction enforces it on commit, and a loaded history that exceeds
        /// it is rejected.
        /// </summary>
        private const int MaximumRecords = 8192;

        /// <summary>
        /// Outcome of one observation. A first observation has no expected hash.
        /// </summary>
        public sealed class ProvenanceCheck
        {
            public string FilePath { get; internal set; }
            public string ObservedHash { get; internal set; }
            public string ExpectedHash { get; internal set; }
            /// <summary>
            /// When true, ExpectedHash and PreviousObservedUtc stay null, and HashChanged and
            /// Substitution stay false.
            /// </summary>
            public bool FirstObservation { get; internal set; }
            public bool HashChanged { get; internal set; }
            /// <summary>
            /// Set only together with HashChanged. A hash change with a different file object or
            /// write time is reported only as HashChanged.
            /// </summary>
            public bool Substitution { get; internal set; }
            public DateTime? PreviousObservedUtc { get; internal set; }
        }

        private sealed class Record
        {
            internal string Path;
            internal string Hash;
            /// <summary>
            /// These identity fields are overwritten on every observation, so they describe the
            /// most recent sighting rather than the first.
            /// </summary>
            internal uint VolumeSerialNumber;
            internal ulong FileIndex;
            internal long Length;
            internal long LastWriteFileTimeUtc;
            internal DateTime FirstSeenUtc;
            internal DateTime LastSeenUtc;
            /// <summary>
            /// Starts at 1 and grows by one for each observed hash change, stopping at
            /// int.MaxValue.
            /// </summary>
            internal int Versions;
        }

        private static readonly object _sync = new object();
        private static ProtectedDecisionStateStore _store;
        /// <summary>
        /// Null until a load succeeds and still null after a failed one, which EnsureLoaded reports
        /// as unavailable; keys come from Key.
        /// </summary>
        private static Dictionary<string, Record> _records;
        /// <summary>
        /// Set on the first load attempt whether or not it succeeds, so a failed read is never
        /// retried.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Volatile because StorageHealthy and LastStorageError read these fields without taking
        /// _sync.
        /// </summary>
        private static volatile bool _storageHealthy = true;
        private static volatile string _lastStorageError;

        public static event EventHandler<ProvenanceAlert> AlertRaised;

        /// <summary>
        /// False once the protected history could not be read or written.
        /// </summary>
        public static bool StorageHealthy => _storageHealthy;

        public static string LastStorageError => _lastStorageError;

        /// <summary>
        /// Records a verified clean SHA-256 for the file identity and returns true when the
        /// observation was committed. Nothing is recorded while provenance is switched off.
        /// </summary>
        public static bool ObserveAndCommitVerifiedClean(string path, string sha256, RemediationFileIdentity identity, out ProvenanceCheck check)
        {
            check = null;
            if (!IsEnabled) return false;
            // Rejects a blank path, a hash that fails RemediationSafety.IsSha256, or an identity
            // for another path; like a disabled setting, these return false with check left null.
            if (string.IsNullOrWhiteSpace(path) || !RemediationSafety.IsSha256(sha256) || identity == null ||
                !RemediationSafety.SamePath(identity.FullPath, path))
                return false;

            string fullPath = Path.GetFullPath(path);
            // Trimmed and lowercased so every stored hash has one form.
            string hash = sha256.Trim().ToLowerInvariant();
            ProvenanceAlert alert = null;
            lock (_sync)
            {
                if (!EnsureLoaded()) return false;

                var now = DateTime.UtcNow;
                string key = Key(fullPath);
                // Deep copy with the same comparer. The record changed below may otherwise belong
                // to the live history, and copying keeps _records untouched until TryPersist
                // succeeds.
                var candidate = _records.ToDictionary(pair => pair.Key, pair => Copy(pair.Value), _records.Comparer);
                var result = new ProvenanceCheck { FilePath = fullPath, ObservedHash = hash };
                if (!candidate.TryGetValue(key, out Record record))
                {
                    record = new Record { Path = fullPath, FirstSeenUtc = now, Versions = 1 };
                    candidate[key] = record;
                    result.FirstObservation = true;
                }
                else
                {
                    result.ExpectedHash = record.Hash;
                    result.PreviousObservedUtc = record.LastSeenUtc;
                    // With the same hash, Versions stays as it is and only the identity fields and
                    // LastSeenUtc are refreshed below.
                    if (!string.Equals(record.Hash, hash, StringComparison.OrdinalIgnoreCase))
                    {
                        result.HashChanged = true;
                        // Example: the stored record has volume 7, index 42 and write time T, and
                        // a new hash arrives. An identity of 7, 42 and T is a substitution. Write
                        // time T+1 or index 43 gives only HashChanged. A stored index of 0 never
                        // counts as the same file object.
                        result.Substitution = record.FileIndex != 0
                            && record.VolumeSerialNumber == identity.VolumeSerialNumber
                            && record.FileIndex == identity.FileIndex
                            && record.LastWriteFileTimeUtc == identity.LastWriteFileTimeUtc;
                        record.Versions = record.Versions == int.MaxValue ? int.MaxValue : record.Versions + 1;
                    }
                }
                record.Hash = hash;
                record.VolumeSerialNumber = identity.VolumeSerialNumber;
                record.FileIndex = identity.FileIndex;
                record.Length = identity.Length;
                record.LastWriteFileTimeUtc = identity.LastWriteFileTimeUtc;
                record.LastSeenUtc = now;

                // The least recently seen paths leave first once the history is full.
                if (candidate.Count > MaximumRecords)
                {
                    foreach (var stale in candidate.Values.OrderBy(r => r.LastSeenUtc).Take(candidate.Count - MaximumRecords).ToList())
                        candidate.Remove(Key(stale.Path));
                }

                // If the write fails, check stays null and the live history is unchanged, so the
                // same observation can be submitted again.
                if (!TryPersist(candidate.Values)) return false;
                _records = candidate;
                check = result;
                if (result.Substitution)
                {
                    alert = new ProvenanceAlert
                    {
                        Kind = ProvenanceAlertKind.SupplyChainSubstitution,
                        FilePath = fullPath,
                        ExpectedHash = result.ExpectedHash,
                        ObservedHash = hash
                    };
                }
            }

            // Runs after the lock is released, so logging and slow handlers do not hold up other
            // observations; handler exceptions are swallowed.
            if (alert != null)
            {
                try { EventLogger.Instance.Warning("FileProvenance", "Content of " + alert.FilePath + " changed without a write: expected " + alert.ExpectedHash + " observed " + alert.ObservedHash); } catch { }
                try { AlertRaised?.Invoke(null, alert); } catch { }
            }
            return true;
        }

        private static bool IsEnabled
        {
            // A settings read that throws counts as disabled.
            get { try { return QuarivioSettings.Current.FileProvenanceEnabled; } catch { return false; } }
        }

        private static string Key(string fullPath)
        {
            // On Windows, C:\Tools\A.EXE and c:\tools\a.exe share one key; elsewhere paths stay
            // case-sensitive. Eviction recomputes keys from stored paths, so they must map to the
            // same keys they were filed under.
            return OperatingSystem.IsWindows() ? fullPath.ToUpperInvariant() : fullPath;
        }

        private static Record Copy(Record source)
        {
            return new Record
            {
                Path = source.Path,
                Hash = source.Hash,
                VolumeSerialNumber = source.VolumeSerialNumber,
                FileIndex = source.FileIndex,
                Length = source.Length,
                LastWriteFileTimeUtc = source.LastWriteFileTimeUtc,
                FirstSeenUtc = source.FirstSeenUtc,
                LastSeenUtc = source.LastSeenUtc,
                Versions = source.Versions
            };
        }

        /// <summary>
        /// Loads the history once. A history that cannot be read is never overwritten; the store
        /// stays unavailable until the process restarts.
        /// </summary>
        private static bool EnsureLoaded()
        {
            // Later calls only report whether the first attempt produced a history.
            if (_loaded) return _records != null;
            _loaded = true;
            byte[] plaintext = null;
            try
            {
                _store = ProtectedDecisionStateStore.CreateProduction("file-provenance.state", "FPV1", MaximumPlaintextBytes, MaximumStoreBytes);
                ProtectedStateReadResult read = _store.Read();
                plaintext = read.Plaintext;
                var records = new Dictionary<string, Record>(StringComparer.Ordinal);
                // An absent store yields an empty history, and any other status that is not Loaded
                // is thrown and ends as a storage failure. If two records share a key, the later
                // one wins.
                if (read.Status == ProtectedStateReadStatus.Loaded)
                {
                    foreach (var record in Parse(plaintext))
                        records[Key(record.Path)] = record;
                }
                else if (read.Status != ProtectedStateReadStatus.Absent)
                {
                    throw new InvalidDataException(read.Error ?? "The protected provenance history is unavailable.");
                }
                _records = records;
                _storageHealthy = true;
                _lastStorageError = null;
                return true;
            }
            catch (Exception ex)
            {
                SetStorageFailure("Provenance history read failed: " + ex.GetBaseException().Message);
                return false;
            }
            finally
            {
                // The decrypted buffer is passed to Clear on every path, including a parse
                // failure.
                ProtectedDecisionStateStore.Clear(plaintext);
            }
        }

        private static bool TryPersist(IEnumerable<Record> records)
        {
            byte[] plaintext = null;
            try
            {
                var document = new XDocument(new XElement("FileProvenance",
                    new XAttribute("version", "1"),
                    records.Select(r => new XElement("Record",
                        new XElement("Path", r.Path),
                        new XElement("Hash", r.Hash),
                        new XElement("VolumeSerialNumber", r.VolumeSerialNumber),
                        new XElement("FileIndex", r.FileIndex),
                        new XElement("Length", r.Length),
                        new XElement("LastWriteFileTimeUtc", r.LastWriteFileTimeUtc),
                        new XElement("FirstSeenUtc", r.FirstSeenUtc.ToString("O", CultureInfo.InvariantCulture)),
                        new XElement("LastSeenUtc", r.LastSeenUtc.ToString("O", CultureInfo.InvariantCulture)),
                        new XElement("Versions", r.Versions)))));
                // Serialised without indentation. The size is checked before the write, so an
                // over-limit history never reaches the store.
                plaintext = Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
                if (plaintext.Length > MaximumPlaintextBytes)
                    throw new InvalidDataException("The provenance history exceeds its size budget.");
                _store.Write(plaintext);
                // A successful write clears an earlier write failure. A read failure is never
                // cleared this way, because observation stops at EnsureLoaded.
                _storageHealthy = true;
                _lastStorageError = null;
                return true;
            }
            catch (Exception ex)
            {
                SetStorageFailure("Provenance history commit failed: " + ex.GetBaseException().Message);
                return false;
            }
            finally
            {
                ProtectedDecisionStateStore.Clear(plaintext);
            }
        }

        private static List<Record> Parse(byte[] plaintext)
        {
            // DTDs are prohibited, external resolution is off, and the document length is capped.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumPlaintextBytes
            };
            XDocument document;
            using (var stream = new MemoryStream(plaintext, false))
            using (var reader = XmlReader.Create(stream, settings))
                document = XDocument.Load(reader, LoadOptions.None);
            XElement root = document.Root;
            if (root == null || root.Name != "FileProvenance" || (string)root.Attribute("version") != "1")
                throw new InvalidDataException("The provenance history version is invalid.");
            var records = new List<Record>();
            // Reads at most one record past the cap, enough for the count check below to reject a
            // history that is too large without reading the rest.
            foreach (var element in root.Elements("Record").Take(MaximumRecords + 1))
            {
                // A missing numeric or date element, or a value that cannot be parsed, throws.
                // That fails the whole load rather than skipping the record.
                var record = new Record
                {
                    Path = (string)element.Element("Path"),
                    Hash = (string)element.Element("Hash"),
                    VolumeSerialNumber = (uint)element.Element("VolumeSerialNumber"),
                    FileIndex = (ulong)element.Element("FileIndex"),
                    Length = (long)element.Element("Length"),
                    LastWriteFileTimeUtc = (long)element.Element("LastWriteFileTimeUtc"),
                    FirstSeenUtc = DateTime.Parse((string)element.Element("FirstSeenUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                    LastSeenUtc = DateTime.Parse((string)element.Element("LastSeenUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                    Versions = (int)element.Element("Versions")
                };
                // A missing Path reads as null and is rejected here, along with relative paths and
                // hashes that fail the SHA-256 check.
                if (string.IsNullOrWhiteSpace(record.Path) || !Path.IsPathRooted(record.Path) || !RemediationSafety.IsSha256(record.Hash))
                    throw new InvalidDataException("The provenance history holds an invalid record.");
                records.Add(record);
            }
            if (records.Count > MaximumRecords)
                throw new InvalidDataException("The provenance history holds too many records.");
            return records;
        }

        private static void SetStorageFailure(string error)
        {
            // The flag stays false until a later load or write succeeds.
            _storageHealthy = false;
            _lastStorageError = error;
            try { EventLogger.Instance.Error("FileProvenance", error); } catch { }
        }
    }
}
