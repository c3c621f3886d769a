/*
 * Turns a byte buffer, optionally paired with parsed PE metadata, into a fixed-length vector of 80
 * named numeric features, and can z-score normalize such a vector. ExtractFromFile and
 * ExtractFromPeInfo both funnel into ExtractFromBytes, which appends values in one fixed order and
 * calls the private helpers for byte statistics, string scans, header walking and entropy. Many
 * slots come only from the raw bytes, so they still get values when no PeInfo is supplied;
 * PE-dependent slots then fall back to defaults. The instance holds no state: the static mean and
 * deviation tables are matched to features purely by position, so the order of appends in
 * ExtractFromBytes must stay aligned with them and with FeatureNames. NormalizeFeatures is meant
 * to run on a vector produced by extraction.
 */
using Quarivio.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Extracts 80 numeric features from PE files for ML classification.
    /// Features cover: byte histogram, headers, imports, sections, entropy, etc.
    /// </summary>
    public class FeatureExtractor
    {
        // Population statistics used for z-score normalization
        private static readonly double[] FeatureMeans = {
            4.85, 3.22, 5.10, 6.42, 5.95, 4.78, 3.55, 6.88, 5.30, 4.12, 3.90, 5.75,
            4.48, 6.15, 5.62, 3.85, 45.2, 12.5, 0.15, 4.8, 6.2, 7.1, 5.8, 0.35,
            0.28, 3.2, 15.0, 512.0, 4096.0, 0.0, 0.65, 4.5, 0.12, 0.08, 0.72,
            2.3, 14.5, 8.2, 3.0, 0.45, 0.22, 6.1, 5.4, 0.18, 0.08, 3.5, 0.55,
            0.32, 6.8, 4.2, 0.15, 3.8, 5.2, 0.28, 0.12, 2.8, 0.42, 0.25, 7.2,
            3.5, 0.1, 4.1, 5.8, 0.35, 0.18, 3.2, 0.48, 0.3, 6.5, 4.8, 0.2,
            3.5, 5.5, 0.32, 0.15, 2.5, 0.38, 0.22, 7.0, 4.0
        };

        /// <summary>
        /// Paired index by index with FeatureMeans; both tables hold 80 entries and no deviation is
        /// zero, so each per-slot division in z-scoring has a nonzero divisor.
        /// </summary>
        private static readonly double[] FeatureStdDevs = {
            1.85, 1.42, 1.90, 1.28, 1.55, 1.68, 1.32, 0.95, 1.80, 1.52, 1.45, 1.65,
            1.38, 1.75, 1.50, 1.40, 28.5, 8.2, 0.12, 2.5, 1.8, 1.2, 1.5, 0.22,
            0.18, 1.8, 10.5, 256.0, 2048.0, 1.0, 0.25, 2.8, 0.10, 0.08, 0.20,
            1.5, 8.2, 5.5, 2.1, 0.28, 0.15, 1.8, 1.6, 0.12, 0.06, 2.0, 0.28,
            0.18, 1.5, 2.2, 0.10, 2.0, 1.8, 0.18, 0.08, 1.5, 0.25, 0.15, 1.2,
            2.0, 0.08, 2.2, 1.5, 0.22, 0.12, 1.8, 0.28, 0.2, 1.8, 2.5, 0.12,
            1.8, 1.6, 0.20, 0.10, 1.2, 0.22, 0.15, 1.5, 2.2
        };

        /// <summary>
        /// Lists the same 80 names in the same order that ExtractFromBytes builds for its vectors;
        /// within this class it is read only by GetFeatureNames.
        /// </summary>
        private static readonly string[] FeatureNames = {
            "byteHist_0", "byteHist_1", "byteHist_2", "byteHist_3", "byteHist_4", "byteHist_5",
            "byteHist_6", "byteHist_7", "byteHist_8", "byteHist_9", "byteHist_10", "byteHist_11",
            "byteHist_12", "byteHist_13", "byteHist_14", "byteHist_15",
            "totalImports", "suspiciousImportCount", "suspiciousImportRatio", "sectionCount",
            "avgSectionEntropy", "maxSectionEntropy", "minSectionEntropy", "entropyVariance",
            "writableExecSections", "unusualSectionNames", "fileSize_log", "headerToFileRatio",
            "fileAlignment", "overlaySize", "printableRatio", "avgStringLength", "urlCount",
            "ipCount", "hasRegistryPaths", "uniqueDllCount", "entryPoint", "imageBase",
            "numberOfResources", "resourceEntropy", "embeddedPeCount", "shannonEntropy",
            "minChunkEntropy", "maxChunkEntropy", "timestampValid", "subsystem",
            "dllCharacteristics", "hasDebugInfo", "isSigned", "is64Bit", "sectionAlignmentRatio",
            "importDirSize", "exportCount", "relocCount", "tlsCallbackCount", "richHeaderEntropy",
            "dosStubEntropy", "importNameEntropy", "sectionNameEntropy", "sizeOfCode",
            "sizeOfInitData", "sizeOfUninitData", "baseOfCode", "imageSize", "checksum",
            "numberOfSymbols", "pointerToSymbolTable", "sizeOfStackReserve", "sizeOfHeapReserve",
            "loaderFlags", "numberOfRvaAndSizes", "majorLinkerVersion", "minorLinkerVersion",
            "majorOsVersion", "minorOsVersion", "majorImageVersion", "minorImageVersion",
            "majorSubsystemVersion", "minorSubsystemVersion", "win32VersionValue"
        };

        // Suspicious Windows API calls commonly seen in malware
        private static readonly HashSet<string> SuspiciousApiSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CreateRemoteThread", "VirtualAllocEx", "WriteProcessMemory",
            "ReadProcessMemory", "NtCreateThreadEx", "RtlCreateUserThread",
            "QueueUserAPC", "SetWindowsHookExA", "SetWindowsHookExW",
            "GetAsyncKeyState", "GetKeyState", "NtWriteVirtualMemory",
            "NtMapViewOfSection", "VirtualProtectEx", "CreateProcessA",
            "CreateProcessW", "WinExec", "ShellExecuteA", "ShellExecuteW",
            "URLDownloadToFileA", "URLDownloadToFileW", "InternetOpenA",
            "InternetOpenW", "HttpOpenRequestA", "HttpSendRequestA",
            "IsDebuggerPresent", "CheckRemoteDebuggerPresent", "AdjustTokenPrivileges",
            "OpenProcessToken", "RegSetValueExA", "RegSetValueExW",
            "CryptEncrypt", "CryptDecrypt", "CryptGenKey",
            "NtQueryInformationProcess", "NtAllocateVirtualMemory",
            "ZwCreateSection", "ZwMapViewOfSection"
        };

        // Unusual/suspicious section names
        private static readonly HashSet<string> UnusualSectionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".ndata", ".packed", ".crypted", ".upx0", ".upx1", ".vmp0", ".vmp1",
            ".themida", ".enigma1", ".enigma2", ".aspack", ".adata",
            ".MPRESS1", ".MPRESS2", ".perplex", ".shrink", ".pec1", ".pec2",
            ".petite", ".yP", ".sforce", ".boom", ".RLPack", ".rsrc1",
            ".xyz", ".upack", ".charmve"
        };

        /// <summary>
        /// Extracts features from a PE file path.
        /// </summary>
        public FeatureVector ExtractFromFile(string path)
        {
            // The second argument is a byte cap of 16 * 1024 * 1024 = 16,777,216 bytes, handed to
            // the guard that does the actual read.
            var data = FileAnalysisPathGuard.ReadStableRegularFile(path, 16 * 1024 * 1024);
            // No PeInfo is available on this path, so every PE-derived slot takes its default
            // (zero counts, minSectionEntropy of 8, timestampValid 0, subsystem 3).
            return ExtractFromBytes(data, null);
        }

        /// <summary>
        /// Extracts features from a PeInfo object and raw file data.
        /// </summary>
        public FeatureVector ExtractFromPeInfo(PeInfo pe, byte[] fileData)
        {
            // Either argument may be null; the extraction below checks pe and fileData before each
            // use.
            return ExtractFromBytes(fileData, pe);
        }

        /// <summary>
        /// Core feature extraction from byte data and optional PE metadata.
        /// </summary>
        private FeatureVector ExtractFromBytes(byte[] fileData, PeInfo pe)
        {
            // Values and names grow in parallel, and a feature's index is simply the order of its
            // Add call, which must match the positions in FeatureMeans and FeatureStdDevs; the
            // appends below total exactly 80.
            var features = new List<double>();
            var featureNames = new List<string>();

            // ---- Byte histogram features (16 bins out of 256) ----
            var histogram = ComputeByteHistogram(fileData);
            // Sums the 256 per-byte frequencies into 16 buckets of 16 byte values each, so bucket
            // 0 covers 0x00–0x0F; for a 1000-byte file with 250 zero bytes and no other low bytes,
            // bucket 0 is 0.25.
            var compressedHist = CompressHistogram(histogram, 16);
            for (int i = 0; i < 16; i++)
            {
                featureNames.Add($"byteHist_{i}");
                features.Add(compressedHist[i]);
            }

            // ---- Import-based features ----
            var totalImports = pe?.Imports.Count ?? 0;
            var suspiciousImportCount = 0;
            var uniqueDlls = 0;
            // totalImports is taken from the full Imports list, while the two counts here stay 0
            // when no PeInfo is supplied.
            if (pe != null)
            {
                suspiciousImportCount = pe.SuspiciousImports.Count;
                var dlls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var imp in pe.Imports)
                {
                    // Only import entries that end in ".dll" count toward uniqueDllCount, and the
                    // case-insensitive set makes "KERNEL32.dll" and "kernel32.DLL" a single entry.
                    if (imp.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        dlls.Add(imp);
                    }
                }
                uniqueDlls = dlls.Count;
            }

            featureNames.Add("totalImports"); features.Add(totalImports);
            featureNames.Add("suspiciousImportCount"); features.Add(suspiciousImportCount);
            // Guarded against zero imports; for example 3 suspicious out of 60 imports gives 0.05.
            featureNames.Add("suspiciousImportRatio"); features.Add(totalImports > 0 ? (double)suspiciousImportCount / totalImports : 0);

            // ---- Section features ----
            var sectionCount = pe?.Sections.Count ?? 0;
            featureNames.Add("sectionCount"); features.Add(sectionCount);

            // Defaults when no section entropies exist: average and maximum 0, minimum 8 (the
            // highest possible byte entropy), variance 0.
            double avgEntropy = 0, maxEntropy = 0, minEntropy = 8;
            double entropyVariance = 0;
            int writableExec = 0;
            int unusualSections = 0;

            // Every entropy statistic is taken from the values of SectionEntropies, so sections
            // without an entry there don't affect these four features.
            if (pe != null && pe.SectionEntropies.Count > 0)
            {
                var entropies = pe.SectionEntropies.Values.ToList();
                avgEntropy = entropies.Average();
                maxEntropy = entropies.Max();
                minEntropy = entropies.Min();
                // Variance
                var mean = avgEntropy;
                // Population variance, dividing by N rather than N - 1; entropies 6, 7 and 8 give
                // mean 7 and variance (1 + 0 + 1) / 3 ≈ 0.667.
                entropyVariance = entropies.Sum(e => (e - mean) * (e - mean)) / entropies.Count;
            }

            featureNames.Add("avgSectionEntropy"); features.Add(avgEntropy);
            featureNames.Add("maxSectionEntropy"); features.Add(maxEntropy);
            featureNames.Add("minSectionEntropy"); features.Add(minEntropy);
            featureNames.Add("entropyVariance"); features.Add(entropyVariance);

            // Detect unusual sections by name
            if (pe != null)
            {
                foreach (var sec in pe.Sections)
                {
                    // Whole-name lookup, ignoring case: ".UPX0" matches, while "UPX0" without the
                    // dot or ".upx0x" does not.
                    if (UnusualSectionNames.Contains(sec))
                        unusualSections++;
                    // Writable + executable detection requires flags - approximate
                }
            }

            featureNames.Add("writableExecSections"); features.Add(writableExec);
            featureNames.Add("unusualSectionNames"); features.Add(unusualSections);

            // ---- Overall file features ----
            var fileSize = fileData?.Length ?? 0;
            // Natural logarithm of the byte count; a 1,048,576-byte file gives about 13.86, and an
            // empty or missing buffer gives 0.
            var fileSizeLog = fileSize > 0 ? Math.Log(Math.Max(1, fileSize)) : 0;
            // Share of the file taken up by its first 4096 bytes: any file of 4096 bytes or less
            // gives 1.0, and a 16,384-byte file gives 0.25.
            var headerToFileRatio = fileSize > 0 ? (double)Math.Min(4096, fileSize) / fileSize : 0;
            var fileAlignment = 512; // Standard for most PE files

            // Overlay: data after last section
            long overlaySize = 0;
            // Computed only when both the raw bytes and a PeInfo marked valid are present;
            // otherwise overlaySize stays 0.
            if (fileData != null && pe != null && pe.IsValid)
            {
                var estimatedEnd = EstimateLastSectionEnd(fileData);
                // Counts only when the last section ends strictly inside the buffer; for a
                // 100,000-byte file whose furthest section ends at 90,000 the overlay is 10,000,
                // and an end at or past the file length gives 0.
                if (estimatedEnd > 0 && estimatedEnd < fileData.Length)
                    overlaySize = fileData.Length - estimatedEnd;
            }

            featureNames.Add("fileSize_log"); features.Add(fileSizeLog);
            featureNames.Add("headerToFileRatio"); features.Add(headerToFileRatio);
            featureNames.Add("fileAlignment"); features.Add(fileAlignment);
            featureNames.Add("overlaySize"); features.Add(overlaySize);

            // ---- Byte distribution features ----
            var printableRatio = ComputePrintableRatio(fileData);
            var avgStringLength = ComputeAverageStringLength(fileData);
            // Counts every case-sensitive ASCII "http", overlaps included, so "https" URLs count
            // too; UTF-16 text, with a zero byte between characters, does not match.
            var urlCount = CountPatternOccurrences(fileData, Encoding.ASCII.GetBytes("http"));
            // Scans only printable runs of at least 7 characters in the first 1 MiB, and counts
            // any four dot-separated groups of 1 to 3 digits.
            var ipCount = CountIpAddresses(fileData);
            // Reduced to a 0/1 flag, so the number of registry fragments found doesn't matter,
            // only whether any occur.
            var hasRegistryPaths = CountRegistryPaths(fileData) > 0 ? 1 : 0;

            featureNames.Add("printableRatio"); features.Add(printableRatio);
            featureNames.Add("avgStringLength"); features.Add(avgStringLength);
            featureNames.Add("urlCount"); features.Add(urlCount);
            featureNames.Add("ipCount"); features.Add(ipCount);
            featureNames.Add("hasRegistryPaths"); features.Add(hasRegistryPaths);

            // ---- PE structural features ----
            featureNames.Add("uniqueDllCount"); features.Add(uniqueDlls);
            // The raw entry point value, cast to double; 0 when there is no PeInfo.
            featureNames.Add("entryPoint"); features.Add((double)(pe?.EntryPoint ?? 0));
            featureNames.Add("imageBase"); features.Add(0);

            // ---- Resource features (approximations) ----
            featureNames.Add("numberOfResources"); features.Add(0); // Not deep-parsed in this analysis
            featureNames.Add("resourceEntropy"); features.Add(0);

            // ---- Overlay and embedded data ----
            var embeddedPeCount = CountEmbeddedPEs(fileData);
            // Counts MZ headers after offset 0 that lead to a PE signature, so the outer file's
            // own header is never counted.
            featureNames.Add("embeddedPeCount"); features.Add(embeddedPeCount);

            // ---- Entropy-based features on file sections ----
            var shannonEntropy = ComputeShannonEntropy(fileData);
            // Whole-file byte entropy in bits, from 0 (one repeated byte value) to 8 (all 256
            // values equally frequent).
            featureNames.Add("shannonEntropy"); features.Add(shannonEntropy);

            // Sliding window entropy - detect high-entropy regions (packed/encrypted)
            var chunkEntropies = ComputeChunkEntropies(fileData, 1024);
            // When every chunk is skipped as too short (any buffer under 64 bytes), the pair stays
            // at its starting values of min 8 and max 0.
            featureNames.Add("minChunkEntropy"); features.Add(chunkEntropies.Item1);
            featureNames.Add("maxChunkEntropy"); features.Add(chunkEntropies.Item2);

            // ---- Timestamp analysis ----
            var timestampValid = pe != null &&
                pe.CompileTime > new DateTime(2000, 1, 1) &&
                pe.CompileTime < DateTime.UtcNow.AddDays(1);
            // True only with a PeInfo whose CompileTime is after the fixed lower bound and earlier
            // than one day past the current UTC time.
            featureNames.Add("timestampValid"); features.Add(timestampValid ? 1 : 0);

            // ---- Subsystem ----
            featureNames.Add("subsystem"); features.Add(pe != null && pe.IsDll ? 0 : 3);
            featureNames.Add("dllCharacteristics"); features.Add(0);

            // ---- Debug info ----
            featureNames.Add("hasDebugInfo"); features.Add(pe != null && pe.HasDebugInfo ? 1 : 0);

            // ---- Certificate ----
            featureNames.Add("isSigned"); features.Add(pe != null && pe.IsSigned ? 1 : 0);

            // ---- Architecture ----
            featureNames.Add("is64Bit"); features.Add(pe != null && pe.Is64Bit ? 1 : 0);

            // ---- Additional structural ratios ----
            featureNames.Add("sectionAlignmentRatio"); features.Add(0);

            // ---- Import table analysis ----
            featureNames.Add("importDirSize"); features.Add(0); // Not deep-parsed in this analysis

            // ---- Exports ----
            featureNames.Add("exportCount"); features.Add(0);

            // ---- Relocation ----
            featureNames.Add("relocCount"); features.Add(0);

            // ---- TLS callbacks ----
            featureNames.Add("tlsCallbackCount"); features.Add(0);

            // ---- Rich header analysis ----
            var richHeaderEntropy = ComputeRichHeaderEntropy(fileData);
            // Entropy of the bytes from offset 64 up to the "Rich" marker; 0 when no marker is
            // found in the first 512 bytes.
            featureNames.Add("richHeaderEntropy"); features.Add(richHeaderEntropy);

            // ---- DOS stub analysis ----
            var dosStubEntropy = ComputeDosStubEntropy(fileData);
            // Always measures bytes 2 through 59 of any buffer of at least 64 bytes, whether or
            // not it begins with MZ.
            featureNames.Add("dosStubEntropy"); features.Add(dosStubEntropy);

            // ---- Import name entropy ----
            var importHash = ComputeImportNameEntropy(pe);
            // Character entropy of all import names joined together, not a hash, despite the local
            // variable's name.
            featureNames.Add("importNameEntropy"); features.Add(importHash);

            // ---- Section name hash ----
            var sectionNameEntropy = ComputeSectionNameEntropy(pe);
            featureNames.Add("sectionNameEntropy"); features.Add(sectionNameEntropy);

            // ---- PE Optional Header fields ----
            featureNames.Add("sizeOfCode"); features.Add(0);
            featureNames.Add("sizeOfInitData"); features.Add(0);
            featureNames.Add("sizeOfUninitData"); features.Add(0);
            featureNames.Add("baseOfCode"); features.Add(0);
            // Holds the raw buffer length in bytes, so a 16 MiB file contributes 16,777,216 here
            // before normalization.
            featureNames.Add("imageSize"); features.Add(fileData?.Length ?? 0);
            featureNames.Add("checksum"); features.Add(0);
            featureNames.Add("numberOfSymbols"); features.Add(0);
            featureNames.Add("pointerToSymbolTable"); features.Add(0);
            featureNames.Add("sizeOfStackReserve"); features.Add(0);
            featureNames.Add("sizeOfHeapReserve"); features.Add(0);
            featureNames.Add("loaderFlags"); features.Add(0);
            featureNames.Add("numberOfRvaAndSizes"); features.Add(16);

            // ---- Major linker/OS/image versions ----
            featureNames.Add("majorLinkerVersion"); features.Add(0);
            featureNames.Add("minorLinkerVersion"); features.Add(0);
            featureNames.Add("majorOsVersion"); features.Add(0);
            featureNames.Add("minorOsVersion"); features.Add(0);
            featureNames.Add("majorImageVersion"); features.Add(0);
            featureNames.Add("minorImageVersion"); features.Add(0);
            featureNames.Add("majorSubsystemVersion"); features.Add(0);
            featureNames.Add("minorSubsystemVersion"); features.Add(0);
            featureNames.Add("win32VersionValue"); features.Add(0);

            // Ensure we have exactly 80 features
            while (features.Count < 80)
            {
                // Filler slots would be named by their index, e.g. "padding_79"; with the current
                // appends the count is already 80, so this loop and the Take(80) below only come
                // into play if features are added or removed.
                featureNames.Add($"padding_{features.Count}");
                features.Add(0);
            }

            // Capping both arrays at 80 keeps values and names the same length as the
            // normalization tables.
            return new FeatureVector(features.Take(80).ToArray(), featureNames.Take(80).ToArray());
        }

        /// <summary>
        /// Normalizes features using z-score normalization.
        /// </summary>
        public FeatureVector NormalizeFeatures(FeatureVector fv)
        {
            // A null or empty vector is returned as the same instance, without normalization.
            if (fv == null || fv.Length == 0) return fv;

            // Works on cloned arrays, so the caller's vector keeps its raw values.
            var normalized = new FeatureVector((double[])fv.Values.Clone(), (string[])fv.Names.Clone());
            // The static means and deviations are matched to the values by index, which relies on
            // the vector having the order ExtractFromBytes produces.
            normalized.NormalizeZScore(FeatureMeans, FeatureStdDevs);
            return normalized;
        }

        // ---- Private feature computation methods ----

        private double[] ComputeByteHistogram(byte[] data)
        {
            var hist = new double[256];
            // A null or empty buffer yields 256 zeros rather than dividing by zero.
            if (data == null || data.Length == 0) return hist;
            for (int i = 0; i < data.Length; i++)
            {
                // The byte value itself is the index, so every byte lands in one of the 256 slots.
                hist[data[i]]++;
            }
            // Dividing by the byte count turns counts into frequencies that sum to 1.
            var total = (double)data.Length;
            for (int i = 0; i < 256; i++)
            {
                hist[i] /= total;
            }
            return hist;
        }

        private double[] CompressHistogram(double[] histogram, int bins)
        {
            var compressed = new double[bins];
            // Integer division: 16 bins give 16 values each, while a bin count that doesn't divide
            // 256, such as 10 (25 values each), leaves the top byte values (250–255) out of every
            // bin.
            int binSize = 256 / bins;
            for (int i = 0; i < bins; i++)
            {
                double sum = 0;
                // The j < 256 check stops a bin from reading past the 256-entry histogram.
                for (int j = i * binSize; j < (i + 1) * binSize && j < 256; j++)
                {
                    sum += histogram[j];
                }
                compressed[i] = sum;
            }
            return compressed;
        }

        private double ComputeShannonEntropy(byte[] data)
        {
            // Returns 0 for null or empty input rather than dividing by a zero length.
            if (data == null || data.Length == 0) return 0;
            var counts = new int[256];
            for (int i = 0; i < data.Length; i++)
            {
                counts[data[i]]++;
            }
            double entropy = 0;
            double length = data.Length;
            for (int i = 0; i < 256; i++)
            {
                if (counts[i] == 0) continue;
                double freq = counts[i] / length;
                // Subtracting freq * log2(freq) adds a positive term for each present byte value;
                // two values at 50% each give exactly 1.0.
                entropy -= freq * Math.Log(freq, 2);
            }
            return entropy;
        }

        /// <summary>
        /// Returns the lowest and highest entropy over fixed-size consecutive chunks, so a single
        /// packed or encrypted region stands out even when the whole-file entropy is moderate.
        /// </summary>
        private Tuple<double, double> ComputeChunkEntropies(byte[] data, int chunkSize)
        {
            if (data == null || data.Length == 0) return Tuple.Create(0.0, 0.0);

            double min = 8.0, max = 0.0;
            // Ceiling division, so a final partial chunk is included; 2100 bytes with 1024-byte
            // chunks give 3 chunks.
            int chunks = (data.Length + chunkSize - 1) / chunkSize;

            for (int c = 0; c < chunks; c++)
            {
                int start = c * chunkSize;
                int len = Math.Min(chunkSize, data.Length - start);
                // In the 2100-byte example the last chunk holds only 52 bytes and is skipped, so
                // it can't pull the minimum down.
                if (len < 64) continue; // Skip tiny chunks

                var counts = new int[256];
                for (int i = start; i < start + len; i++)
                {
                    counts[data[i]]++;
                }
                double entropy = 0;
                for (int i = 0; i < 256; i++)
                {
                    if (counts[i] == 0) continue;
                    double freq = (double)counts[i] / len;
                    entropy -= freq * Math.Log(freq, 2);
                }
                if (entropy < min) min = entropy;
                if (entropy > max) max = entropy;
            }
            // Item1 is the minimum and Item2 the maximum, which is the order ExtractFromBytes
            // reads them in.
            return Tuple.Create(min, max);
        }

        private double ComputePrintableRatio(byte[] data)
        {
            if (data == null || data.Length == 0) return 0;
            int printable = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // Only bytes 0x20–0x7E count as printable, so tabs, newlines and bytes above 0x7E
                // lower the ratio.
                if (data[i] >= 0x20 && data[i] <= 0x7E) printable++;
            }
            return (double)printable / data.Length;
        }

        private double ComputeAverageStringLength(byte[] data)
        {
            if (data == null || data.Length == 0) return 0;
            // Extract printable ASCII strings
            int totalStringLength = 0;
            int stringCount = 0;
            int currentLen = 0;

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] >= 0x20 && data[i] <= 0x7E)
                {
                    currentLen++;
                }
                else
                {
                    // A run counts only if it reaches 4 printable bytes; shorter runs are dropped
                    // without affecting the average.
                    if (currentLen >= 4)
                    {
                        totalStringLength += currentLen;
                        stringCount++;
                    }
                    currentLen = 0;
                }
            }
            // Closes a run that reaches the end of the buffer, since no non-printable byte follows
            // it to end it inside the loop.
            if (currentLen >= 4)
            {
                totalStringLength += currentLen;
                stringCount++;
            }

            // Mean run length; for bytes "abc", 0x00, "hello", 0x00 only "hello" qualifies, giving
            // 5.0.
            return stringCount > 0 ? (double)totalStringLength / stringCount : 0;
        }

        private int CountPatternOccurrences(byte[] data, byte[] pattern)
        {
            // A null argument or a buffer shorter than the pattern gives 0.
            if (data == null || pattern == null || data.Length < pattern.Length) return 0;
            int count = 0;
            // Naive scan at every offset, so overlapping matches each count; with an empty pattern
            // every offset matches, giving data.Length + 1.
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (data[i + j] != pattern[j]) { match = false; break; }
                }
                if (match) count++;
            }
            return count;
        }

        private int CountIpAddresses(byte[] data)
        {
            if (data == null || data.Length < 7) return 0;
            var text = ExtractAsciiStrings(data, 7);
            // \b keeps digit groups embedded in longer numbers from matching partway through.
            var ipPattern = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
            return ipPattern.Matches(text).Count;
        }

        private int CountRegistryPaths(byte[] data)
        {
            if (data == null) return 0;
            int count = 0;
            var hklm = Encoding.ASCII.GetBytes("HKLM");
            var hkcu = Encoding.ASCII.GetBytes("HKCU");
            var software = Encoding.ASCII.GetBytes("Software\\");
            var currentVersion = Encoding.ASCII.GetBytes("CurrentVersion\\Run");
            // The four counts are summed, so one string such as "Software\...\CurrentVersion\Run"
            // adds to more than one pattern.
            count += CountPatternOccurrences(data, hklm);
            count += CountPatternOccurrences(data, hkcu);
            count += CountPatternOccurrences(data, software);
            count += CountPatternOccurrences(data, currentVersion);
            return count;
        }

        private int CountEmbeddedPEs(byte[] data)
        {
            // Buffers under 64 bytes are too short to hold the e_lfanew field read below.
            if (data == null || data.Length < 64) return 0;
            int count = 0;
            // Look for MZ headers within the data (not at offset 0)
            for (int i = 1; i < data.Length - 1; i++)
            {
                if (data[i] == 0x4D && data[i + 1] == 0x5A)
                {
                    // Check for PE signature
                    if (i + 60 + 4 < data.Length)
                    {
                        // Reads the 32-bit PE header offset stored 60 bytes past the candidate MZ;
                        // the bounds check just above keeps this read inside the buffer.
                        var peOffset = BitConverter.ToUInt32(data, i + 60);
                        // Offsets of 1024 or more are rejected, and the sum is computed as a long
                        // because i is an int and peOffset a uint.
                        if (peOffset < 1024 && i + peOffset + 4 < data.Length)
                        {
                            var sig = BitConverter.ToUInt32(data, (int)(i + peOffset));
                            // 0x00004550 is the "PE\0\0" signature read as a little-endian 32-bit
                            // value.
                            if (sig == 0x00004550) count++;
                        }
                    }
                }
            }
            return count;
        }

        private int EstimateLastSectionEnd(byte[] data)
        {
            // Estimate where the last PE section ends (for overlay detection)
            // Read PE header to find section table
            if (data == null || data.Length < 64) return 0;
            // Without an MZ header at offset 0 there is no header to walk, and 0 means no
            // estimate.
            if (data[0] != 0x4D || data[1] != 0x5A) return 0;

            try
            {
                // e_lfanew, read at offset 60, points to the PE signature; the signature itself is
                // not checked here.
                var e_lfanew = BitConverter.ToUInt32(data, 60);
                // An e_lfanew that points past the end of the buffer gives 0.
                if (e_lfanew + 4 > data.Length) return 0;

                int peHeaderStart = (int)e_lfanew + 4; // After "PE\0\0"
                if (peHeaderStart + 20 > data.Length) return 0;

                // Read SizeOfOptionalHeader at offset 16 of the COFF header
                ushort sizeOfOptionalHeader = BitConverter.ToUInt16(data, peHeaderStart + 16);
                // NumberOfSections sits 2 bytes into the COFF header, whose full size is 20 bytes.
                int sectionCount = BitConverter.ToUInt16(data, peHeaderStart + 2);

                // Section table starts after optional header
                int sectionTableStart = peHeaderStart + 20 + sizeOfOptionalHeader;
                int maxEnd = 0;

                for (int s = 0; s < sectionCount; s++)
                {
                    // Each section header is 40 bytes long, laid out one after another.
                    int secHeader = sectionTableStart + s * 40;
                    // Stops at the first header that doesn't fit in the buffer, keeping the
                    // largest end found so far.
                    if (secHeader + 40 > data.Length) break;
                    // PointerToRawData is at byte 20 of each section header and SizeOfRawData at
                    // byte 16.
                    var rawAddr = BitConverter.ToUInt32(data, secHeader + 20); // PointerToRawData
                    var rawSize = BitConverter.ToUInt32(data, secHeader + 16); // SizeOfRawData
                    // A section at 0x400 with raw size 0x1200 ends at 0x1600 (5632); the largest
                    // such end across sections is the estimate.
                    int end = (int)(rawAddr + rawSize);
                    if (end > maxEnd) maxEnd = end;
                }
                // Returns 0 when there are no sections; any exception thrown while reading is
                // caught and also gives 0.
                return maxEnd;
            }
            catch { return 0; }
        }

        private double ComputeRichHeaderEntropy(byte[] data)
        {
            if (data == null || data.Length < 128) return 0;
            // Look for "Rich" marker
            int richStart = -1;
            // Searches from offset 64, just past the 64-byte DOS header, up to offset 512 or to 4
            // bytes before the end, whichever comes first.
            for (int i = 64; i < Math.Min(512, data.Length - 4); i++)
            {
                if (data[i] == 0x52 && data[i + 1] == 0x69 && data[i + 2] == 0x63 && data[i + 3] == 0x68)
                {
                    richStart = i;
                    break;
                }
            }
            if (richStart < 0) return 0;

            // Compute entropy of the Rich header region
            int richOffset = 64; // Typical location
            // The region runs from offset 64 up to the marker; a marker at 0x80 gives a 64-byte
            // region.
            int richSize = richStart - richOffset;
            // A marker found at offset 64 itself leaves an empty region, which gives 0.
            if (richSize <= 0 || richOffset + richSize > data.Length) return 0;

            return ComputeRegionEntropy(data, richOffset, richSize);
        }

        private double ComputeDosStubEntropy(byte[] data)
        {
            if (data == null || data.Length < 64) return 0;
            // Region following the MZ signature
            int stubOffset = 2; // After MZ
            // With the 64-byte minimum above this is always 58, covering offsets 2 through 59, so
            // the result can't exceed log2(58) ≈ 5.86.
            int stubSize = Math.Min(58, data.Length - 2);
            return ComputeRegionEntropy(data, stubOffset, stubSize);
        }

        private double ComputeRegionEntropy(byte[] data, int offset, int length)
        {
            // Returns 0 when the range runs past the buffer or is empty; a negative offset is not
            // checked.
            if (data == null || offset + length > data.Length || length <= 0) return 0;
            var counts = new int[256];
            for (int i = offset; i < offset + length; i++)
            {
                counts[data[i]]++;
            }
            double entropy = 0;
            for (int i = 0; i < 256; i++)
            {
                if (counts[i] == 0) continue;
                double freq = (double)counts[i] / length;
                entropy -= freq * Math.Log(freq, 2);
            }
            return entropy;
        }

        private double ComputeImportNameEntropy(PeInfo pe)
        {
            if (pe == null || pe.Imports.Count == 0) return 0;
            // Compute entropy of combined import names
            var allImports = string.Join("", pe.Imports);
            // An import list made of empty strings joins to an empty string, which gives 0 rather
            // than dividing by zero.
            if (allImports.Length == 0) return 0;
            var counts = new int[256];
            foreach (char c in allImports)
            {
                // Characters at or above 256 are not counted, but they still add to the length
                // used as the divisor below.
                if (c < 256) counts[c]++;
            }
            double entropy = 0;
            for (int i = 0; i < 256; i++)
            {
                if (counts[i] == 0) continue;
                // Frequencies are taken over the total character count, e.g. "abab" gives two
                // values at 0.5 each and entropy 1.0.
                double freq = (double)counts[i] / allImports.Length;
                entropy -= freq * Math.Log(freq, 2);
            }
            return entropy;
        }

        private double ComputeSectionNameEntropy(PeInfo pe)
        {
            if (pe == null || pe.Sections.Count == 0) return 0;
            // Names are joined with no separator, so the section names' characters are pooled into
            // one frequency count.
            var allSections = string.Join("", pe.Sections);
            if (allSections.Length == 0) return 0;
            var counts = new int[256];
            foreach (char c in allSections)
            {
                // Same 256-slot counting as import names: wider characters are left out of the
                // counts but not out of the length.
                if (c < 256) counts[c]++;
            }
            double entropy = 0;
            for (int i = 0; i < 256; i++)
            {
                if (counts[i] == 0) continue;
                double freq = (double)counts[i] / allSections.Length;
                entropy -= freq * Math.Log(freq, 2);
            }
            return entropy;
        }

        private string ExtractAsciiStrings(byte[] data, int minLength)
        {
            // Null input yields an empty string, which the IP regex finds no matches in.
            if (data == null) return "";
            var sb = new StringBuilder();
            var current = new StringBuilder();
            // Only the first 1,048,576 bytes (1 MiB) are scanned, no matter how large the buffer
            // is.
            for (int i = 0; i < Math.Min(data.Length, 1048576); i++)
            {
                if (data[i] >= 0x20 && data[i] <= 0x7E)
                {
                    current.Append((char)data[i]);
                }
                else
                {
                    if (current.Length >= minLength)
                    {
                        sb.Append(current.ToString());
                        // A space after each kept run gives the IP regex a word boundary between
                        // runs.
                        sb.Append(' ');
                    }
                    current.Clear();
                }
            }
            // A qualifying run that lasts to the end of the scanned window is kept, without a
            // trailing space.
            if (current.Length >= minLength) sb.Append(current.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Returns the pre-trained feature means.
        /// </summary>
        public double[] GetFeatureMeans()
        {
            // Returns a copy, so callers can't alter the shared table used by NormalizeFeatures.
            return (double[])FeatureMeans.Clone();
        }

        /// <summary>
        /// Returns the pre-trained feature standard deviations.
        /// </summary>
        public double[] GetFeatureStdDevs()
        {
            // Returns a copy, so changes by callers don't reach the deviations used for
            // normalization.
            return (double[])FeatureStdDevs.Clone();
        }

        /// <summary>
        /// Returns all feature names.
        /// </summary>
        public string[] GetFeatureNames()
        {
            // Returns a copy of the static names, whose order matches the vectors produced by
            // extraction.
            return (string[])FeatureNames.Clone();
        }
    }
}
