using System;
using CoreIoPath = System.IO.Path;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Quarivio.Core
{
    internal sealed class PackageLayoutInspection
    {
        internal PackageLayoutInspection(PackageLayoutDisposition disposition, string reason)
        {
            Disposition = disposition;
            Reason = reason ?? string.Empty;
        }

        internal PackageLayoutDisposition Disposition { get; }
        internal string Reason { get; }
        /// <summary>
        /// Both a verified package and broken evidence block the update. Only a folder with no
        /// evidence at all allows an update of the executable alone.
        /// </summary>
        internal bool BlocksExecutableOnlyUpdate
        {
            get { return Disposition != PackageLayoutDisposition.Unpackaged; }
        }
    }

    internal static class PackageLayoutEvidence
    {
        internal const string LedgerFileName = "Quarivio-Install-Ledger.txt";
        internal const string ManifestFileName = "Quarivio-Release-Manifest.json";
        internal const string SbomFileName = "Quarivio-SBOM.cdx.json";
        internal const string ExecutableFileName = "Quarivio.exe";
        /// <summary>
        /// This size limit, the 4 MiB manifest limit and the file count limit of 4096 are checked
        /// before any parsing takes place, and the count limit applies to both the manifest and the
        /// ledger.
        /// </summary>
        private const int MaximumLedgerBytes = 1024 * 1024;
        private const int MaximumManifestBytes = 4 * 1024 * 1024;
        private const int MaximumManifestFiles = 4096;
        /// <summary>
        /// The encoder emits no BOM. Decoding throws on invalid bytes instead of producing
        /// replacement characters, so a corrupt ledger is rejected and is never parsed loosely.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal static PackageLayoutInspection Inspect(string executablePath)
        {
            string executable;
            string directory;
            try
            {
                if (string.IsNullOrWhiteSpace(executablePath))
                    return Invalid("the running executable path is unavailable");
                executable = CoreIoPath.GetFullPath(executablePath);
                directory = CoreIoPath.GetDirectoryName(executable);
                if (string.IsNullOrWhiteSpace(directory))
                    return Invalid("the running executable directory is unavailable");
            }
            catch
            {
                return Invalid("the running executable path is invalid");
            }

            string ledger = CoreIoPath.Combine(directory, LedgerFileName);
            string manifest = CoreIoPath.Combine(directory, ManifestFileName);
            string sbom = CoreIoPath.Combine(directory, SbomFileName);

            // A directory with an evidence file's name counts as present. It then fails the
            // regular-file check during verification and gives an invalid result, not an
            // unpackaged one.
            bool ledgerExists = EvidencePathExists(ledger);
            bool manifestExists = EvidencePathExists(manifest);
            bool sbomExists = EvidencePathExists(sbom);
            if (!ledgerExists && !manifestExists && !sbomExists)
            {
                // Even a loose folder must still contain the executable file that was reported to
                // be running.
                if (!File.Exists(executable))
                    return Invalid("the running executable is missing");
                return new PackageLayoutInspection(PackageLayoutDisposition.Unpackaged,
                    "no release-package evidence is present");
            }

            if (!ledgerExists || !manifestExists || !sbomExists)
                return Invalid("release-package evidence is incomplete");

            try
            {
                VerifyCompletePackage(executable, directory, ledger, manifest, sbom);
                return new PackageLayoutInspection(PackageLayoutDisposition.VerifiedPackage,
                    "the executable is owned by a verified release package");
            }
            catch
            {
                return Invalid("release-package evidence failed integrity validation");
            }
        }

        private static void VerifyCompletePackage(string executable, string directory, string ledgerPath,
            string manifestPath, string sbomPath)
        {
            // The path returned here is used both for the exact, case-sensitive file name check
            // and later for reading the assembly version.
            string executableName = UpdatePipelineGuard.RequireRegularFile(executable, "package executable");
            if (!string.Equals(CoreIoPath.GetFileName(executableName), ExecutableFileName, StringComparison.Ordinal))
                throw new InvalidDataException("package executable name is invalid");

            UpdatePipelineGuard.RequireRegularFile(ledgerPath, "package install ledger");
            UpdatePipelineGuard.RequireRegularFile(manifestPath, "package release manifest");
            UpdatePipelineGuard.RequireRegularFile(sbomPath, "package SBOM");

            Dictionary<string, string> ledger = ParseLedger(ledgerPath, directory);
            ReleaseManifestDocument manifest = ReadManifest(manifestPath);
            ValidateManifestHeader(manifest, executableName);
            // The minimum of five matches the five names that the inventory check below requires
            // to be present.
            if (manifest.Files == null || manifest.Files.Count < 5 || manifest.Files.Count > MaximumManifestFiles)
                throw new InvalidDataException("package manifest file inventory is invalid");

            Dictionary<string, ReleaseManifestFile> manifestFiles = new Dictionary<string, ReleaseManifestFile>(StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseManifestFile entry in manifest.Files)
            {
                // Every file must be non-empty and carry a 64-character lowercase hex hash.
                // Uppercase hashes are rejected, not normalized.
                if (entry == null || entry.Bytes <= 0 || !IsLowerSha256(entry.Sha256))
                    throw new InvalidDataException("package manifest entry is invalid");
                string normalized = NormalizeRelativePath(entry.Path, directory);
                // A path is accepted only when it is already in the form NormalizeRelativePath
                // returns. The dictionary ignores case, so "Lib/a.dll" and "lib/a.dll" count as
                // duplicates.
                if (!string.Equals(normalized, entry.Path, StringComparison.Ordinal) || manifestFiles.ContainsKey(normalized))
                    throw new InvalidDataException("package manifest paths are invalid or duplicated");
                manifestFiles.Add(normalized, entry);

                string absolute = UpdatePipelineGuard.RequireRegularFile(
                    CoreIoPath.Combine(directory, normalized.Replace('/', CoreIoPath.DirectorySeparatorChar)),
                    "package file");
                FileInfo info = new FileInfo(absolute);
                // Each listed file is read in full and hashed, so the cost of verification grows
                // with the total size of the package.
                string actualHash = ComputeSha256(absolute);
                if (info.Length != entry.Bytes || !FixedEquals(actualHash, entry.Sha256))
                    throw new InvalidDataException("package file differs from the release manifest");
            }

            // The ledger may not list itself or the SBOM (checked in the next loop), and the
            // manifest must list both. A ledger of 10 entries therefore needs exactly 12 manifest
            // entries. Together with the loop, this makes the manifest the ledger's entries plus
            // exactly those two files.
            if (manifestFiles.Count != ledger.Count + 2 ||
                !manifestFiles.ContainsKey(LedgerFileName) ||
                !manifestFiles.ContainsKey(SbomFileName) ||
                !manifestFiles.ContainsKey(ExecutableFileName) ||
                !manifestFiles.ContainsKey("Quarivio.exe.config") ||
                !manifestFiles.ContainsKey("Quarivio.ico"))
            {
                throw new InvalidDataException("package manifest and ledger inventories disagree");
            }

            foreach (KeyValuePair<string, string> entry in ledger)
            {
                if (string.Equals(entry.Key, LedgerFileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Key, SbomFileName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("package ledger contains release metadata recursively");
                }
                ReleaseManifestFile file;
                // Each ledger path must appear in the manifest with the same hash. A missing path
                // or a different hash throws.
                if (!manifestFiles.TryGetValue(entry.Key, out file) || !FixedEquals(entry.Value, file.Sha256))
                    throw new InvalidDataException("package manifest is not bound to the install ledger");
            }

            string expectedExecutableHash;
            // The executable's ledger hash must match the manifest hash that was just checked
            // against the file on disk.
            if (!ledger.TryGetValue(ExecutableFileName, out expectedExecutableHash) ||
                !FixedEquals(expectedExecutableHash, manifestFiles[ExecutableFileName].Sha256))
            {
                throw new InvalidDataException("package executable is not bound to the install ledger");
            }
        }

        /// <summary>
        /// Each line is 64 lowercase hex characters, one '|', then a relative path with forward
        /// slashes, for example "&lt;64 hex&gt;|bin/a.dll". LF and CRLF endings are both accepted.
        /// The decoded bytes are cleared whether or not decoding succeeds.
        /// </summary>
        private static Dictionary<string, string> ParseLedger(string ledgerPath, string directory)
        {
            byte[] raw = ReadBounded(ledgerPath, MaximumLedgerBytes, "package install ledger");
            string text;
            try { text = StrictUtf8.GetString(raw); }
            catch (DecoderFallbackException error) { throw new InvalidDataException("package install ledger is not strict UTF-8", error); }
            finally { Array.Clear(raw, 0, raw.Length); }

            string[] lines = text.Split('\n');
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                if (line.EndsWith("\r", StringComparison.Ordinal))
                    line = line.Substring(0, line.Length - 1);
                if (line.Length == 0)
                {
                    // Splitting text that ends in a newline leaves one empty final element. That
                    // element is the only empty line allowed; a blank line anywhere else throws.
                    if (index != lines.Length - 1)
                        throw new InvalidDataException("package install ledger contains an empty entry");
                    continue;
                }
                int delimiter = line.IndexOf('|');
                // The single '|' must sit at index 64, so a hash of the wrong length, or a path
                // that contains another '|', is rejected.
                if (delimiter != 64 || delimiter != line.LastIndexOf('|'))
                    throw new InvalidDataException("package install ledger entry is malformed");
                string hash = line.Substring(0, delimiter);
                string relative = line.Substring(delimiter + 1);
                if (!IsLowerSha256(hash))
                    throw new InvalidDataException("package install ledger hash is invalid");
                string normalized = NormalizeRelativePath(relative, directory);
                if (!string.Equals(normalized, relative, StringComparison.Ordinal) || result.ContainsKey(normalized))
                    throw new InvalidDataException("package install ledger paths are invalid or duplicated");
                result.Add(normalized, hash);
            }
            // The ledger needs at least three entries, and like the manifest it is capped at the
            // same file count.
            if (result.Count < 3 || result.Count > MaximumManifestFiles)
                throw new InvalidDataException("package install ledger inventory is invalid");
            return result;
        }

        private static ReleaseManifestDocument ReadManifest(string manifestPath)
        {
            byte[] raw = ReadBounded(manifestPath, MaximumManifestBytes, "package release manifest");
            try
            {
                // The object-graph limit of 32768 bounds deserialization work alongside the 4 MiB
                // byte limit.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(
                    typeof(ReleaseManifestDocument),
                    new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 32768 });
                using (MemoryStream stream = new MemoryStream(raw, false))
                    return serializer.ReadObject(stream) as ReleaseManifestDocument
                        ?? throw new InvalidDataException("package release manifest is invalid");
            }
            catch (SerializationException error)
            {
                throw new InvalidDataException("package release manifest is invalid", error);
            }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        private static void ValidateManifestHeader(ReleaseManifestDocument manifest, string executable)
        {
            if (manifest.SchemaVersion != 1 ||
                !string.Equals(manifest.Product, "Quarivio", StringComparison.Ordinal) ||
                !string.Equals(manifest.DigestAlgorithm, "SHA-256", StringComparison.Ordinal))
            {
                throw new InvalidDataException("package release manifest header is invalid");
            }
            // The version is read from the executable's assembly metadata. A file that is not a
            // managed assembly throws here.
            Version productVersion = AssemblyName.GetAssemblyName(executable).Version;
            if (productVersion == null)
                throw new InvalidDataException("package executable version is unavailable");
            string expectedVersion = string.Join(".",
                productVersion.Major.ToString(CultureInfo.InvariantCulture),
                productVersion.Minor.ToString(CultureInfo.InvariantCulture),
                Math.Max(0, productVersion.Build).ToString(CultureInfo.InvariantCulture),
                Math.Max(0, productVersion.Revision).ToString(CultureInfo.InvariantCulture));
            if (!string.Equals(manifest.ProductVersion, expectedVersion, StringComparison.Ordinal))
                throw new InvalidDataException("package manifest and executable versions disagree");
        }

        /// <summary>
        /// Rejects empty paths, paths over 512 characters, backslashes, rooted paths, leading or
        /// trailing '/', empty, "." or ".." segments and invalid file-name characters. It then
        /// resolves the path under the root and returns it relative, with '/' separators. Because
        /// callers require the result to equal the input, any segment that GetFullPath would
        /// rewrite is also rejected.
        /// </summary>
        private static string NormalizeRelativePath(string value, string root)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 512 ||
                value.IndexOf('\\') >= 0 || CoreIoPath.IsPathRooted(value) ||
                value.StartsWith("/", StringComparison.Ordinal) ||
                value.EndsWith("/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("package relative path is invalid");
            }
            foreach (string segment in value.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == ".." ||
                    segment.IndexOfAny(CoreIoPath.GetInvalidFileNameChars()) >= 0)
                {
                    throw new InvalidDataException("package relative path is invalid");
                }
            }
            string fullRoot = CoreIoPath.GetFullPath(root).TrimEnd(
                CoreIoPath.DirectorySeparatorChar, CoreIoPath.AltDirectorySeparatorChar);
            string fullTarget = CoreIoPath.GetFullPath(
                CoreIoPath.Combine(fullRoot, value.Replace('/', CoreIoPath.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as "C:\AppX\f" from passing as inside
            // root "C:\App".
            string prefix = fullRoot + CoreIoPath.DirectorySeparatorChar;
            if (!fullTarget.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("package relative path escapes its root");
            return fullTarget.Substring(prefix.Length).Replace(CoreIoPath.DirectorySeparatorChar, '/');
        }

        /// <summary>
        /// Opens the file only after it passes the regular-file check, and requires a length
        /// between 1 and maximumBytes. The file is then read until the buffer is full.
        /// </summary>
        private static byte[] ReadBounded(string path, int maximumBytes, string purpose)
        {
            using (FileStream stream = new FileStream(
                UpdatePipelineGuard.RequireRegularFile(path, purpose), FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                if (stream.Length < 1 || stream.Length > maximumBytes)
                    throw new InvalidDataException(purpose + " size is invalid");
                // The cast cannot overflow, because the length was just bounded by an int maximum.
                byte[] data = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0) throw new EndOfStreamException(purpose + " ended unexpectedly");
                    offset += read;
                }
                // A byte after the expected length means the file grew after its length was taken.
                if (stream.ReadByte() != -1)
                    throw new InvalidDataException(purpose + " changed while it was read");
                return data;
            }
        }

        private static string ComputeSha256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                byte[] digest = sha256.ComputeHash(stream);
                try
                {
                    // Formatting with "x2" produces lowercase hex, so the result passes
                    // IsLowerSha256 and can be compared by FixedEquals.
                    StringBuilder builder = new StringBuilder(digest.Length * 2);
                    for (int index = 0; index < digest.Length; index++)
                        builder.Append(digest[index].ToString("x2", CultureInfo.InvariantCulture));
                    return builder.ToString();
                }
                finally { Array.Clear(digest, 0, digest.Length); }
            }
        }

        /// <summary>
        /// A directory counts as present as well, so a folder standing in for an evidence file
        /// cannot make the package look unpackaged.
        /// </summary>
        private static bool EvidencePathExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        private static PackageLayoutInspection Invalid(string reason)
        {
            return new PackageLayoutInspection(PackageLayoutDisposition.InvalidPackageEvidence, reason);
        }

        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];
                if ((current < '0' || current > '9') && (current < 'a' || current > 'f'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Both values must be well-formed lowercase hashes, otherwise the result is false.
        /// Differences are accumulated by XOR across all 64 characters without stopping early, so
        /// the time taken does not depend on where the values first differ.
        /// </summary>
        private static bool FixedEquals(string left, string right)
        {
            if (!IsLowerSha256(left) || !IsLowerSha256(right)) return false;
            int difference = 0;
            for (int index = 0; index < left.Length; index++)
                difference |= left[index] ^ right[index];
            return difference == 0;
        }

        /// <summary>
        /// JSON keys map to these members by the DataMember names. A missing key leaves 0 or null,
        /// which then fails the header or inventory checks.
        /// </summary>
        [DataContract]
        private sealed class ReleaseManifestDocument
        {
            [DataMember(Name = "schemaVersion")] internal int SchemaVersion { get; set; }
            [DataMember(Name = "product")] internal string Product { get; set; }
            [DataMember(Name = "productVersion")] internal string ProductVersion { get; set; }
            [DataMember(Name = "digestAlgorithm")] internal string DigestAlgorithm { get; set; }
            [DataMember(Name = "files")] internal List<ReleaseManifestFile> Files { get; set; }
        }

        [DataContract]
        private sealed class ReleaseManifestFile
        {
            [DataMember(Name = "path")] internal string Path { get; set; }
            [DataMember(Name = "bytes")] internal long Bytes { get; set; }
            [DataMember(Name = "sha256")] internal string Sha256 { get; set; }
        }
    }
}
