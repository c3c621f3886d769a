/*
 * Decides whether a file named by a watcher event should go to the scan queue. Inspect first looks
 * the extension up in a fixed case-insensitive set and admits a match without opening the file.
 * Otherwise it opens the file with permissive sharing and reads up to 64 KiB. It tests that prefix
 * with ClassifyMagic for fixed byte signatures and, only if none matched, with LooksLikeScript for
 * text markers. Each outcome comes back from one of BoundedFileAdmissionResult's three factories.
 * Exceptions in the extension or probe step become a Failed result, which still sets ShouldScan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Quarivio.Core
{
    /// <summary>
    /// Conservative admission decision for file-system watcher events.
    ///
    /// Recognized risky extensions are accepted immediately. Every other file is
    /// inspected through a bounded, share-friendly read of at most 64 KiB and is
    /// admitted only when the content has a high-confidence malicious or script
    /// signature. This prevents arbitrary benign files from entering the scan
    /// queue while preserving detection for extension-changed payloads.
    /// </summary>
    internal static class BoundedFileAdmission
    {
        /// <summary>
        /// Cap on bytes read by the probe. ClassifyMagic's deepest signature, at offset 32769,
        /// still fits inside it, but shorter files can never match that signature.
        /// </summary>
        internal const int MaximumProbeBytes = 64 * 1024;
        /// <summary>
        /// LooksLikeScript decodes and searches at most this many bytes of the probe buffer, so
        /// markers past the first 16 KiB are not seen.
        /// </summary>
        private const int MaximumScriptProbeBytes = 16 * 1024;

        /// <summary>
        /// Compared case-insensitively against Path.GetExtension output, so entries carry the
        /// leading dot. Only the last extension counts, so "a.tar.gz" is checked as ".gz".
        /// </summary>
        private static readonly HashSet<string> RiskyExtensions = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".scr", ".com", ".pif", ".cpl", ".ocx", ".drv", ".efi",
            ".bat", ".cmd", ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".js", ".jse", ".wsf",
            ".wsh", ".hta", ".sct", ".reg", ".rgs", ".inf", ".ins", ".isp", ".msi", ".msp",
            ".mst", ".lnk", ".url", ".application", ".appref-ms", ".gadget", ".jar", ".class",
            ".jnlp", ".chm", ".hlp", ".doc", ".docx", ".docm", ".dot", ".dotm", ".xls", ".xlsx",
            ".xlsm", ".xlsb", ".xltm", ".ppt", ".pptx", ".pptm", ".potm", ".ppsm", ".rtf",
            ".pdf", ".one", ".onepkg", ".eml", ".msg", ".zip", ".zipx", ".rar", ".7z", ".cab",
            ".gz", ".gzip", ".tgz", ".bz2", ".xz", ".tar", ".iso", ".img", ".vhd", ".vhdx"
        };

        /// <summary>
        /// Returns NotAdmitted for blank paths, empty files and unmatched content. It returns
        /// Admitted with UsedContentProbe false for a listed extension, or true for a content
        /// match, and Failed when a step throws.
        /// </summary>
        internal static BoundedFileAdmissionResult Inspect(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return BoundedFileAdmissionResult.NotAdmitted("The candidate path is empty.");
            }

            string extension;
            try
            {
                extension = Path.GetExtension(filePath) ?? string.Empty;
            }
            catch (Exception ex)
            {
                return BoundedFileAdmissionResult.Failed(
                    "The candidate extension could not be read: " + Bound(ex.GetBaseException().Message));
            }

            // A name without an extension yields an empty string, which is not in the set, so the
            // file falls through to the content probe.
            if (RiskyExtensions.Contains(extension))
            {
                return BoundedFileAdmissionResult.Admitted("risky extension", false, 0);
            }

            try
            {
                // Sharing read, write and delete lets the probe open a file that another process
                // is still writing or may remove. Any open or read exception lands in the catch
                // below.
                using (FileStream stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    4096,
                    FileOptions.SequentialScan))
                {
                    // Length is sampled once, so a file that grows afterwards is probed only up to
                    // the size computed here.
                    long length = stream.Length;
                    if (length <= 0)
                    {
                        return BoundedFileAdmissionResult.NotAdmitted("The candidate is empty.");
                    }

                    // The cast cannot overflow because the minimum never exceeds 65536. A 10-byte
                    // file gives a 10-byte buffer; a 1,000,000-byte file gives 65536.
                    int desired = (int)Math.Min((long)MaximumProbeBytes, length);
                    byte[] buffer = new byte[desired];
                    int read = 0;
                    // Read may return fewer bytes than requested, so the loop keeps filling until
                    // the buffer is full or a read returns zero, as when the file shrank after
                    // Length was taken.
                    while (read < buffer.Length)
                    {
                        int chunk = stream.Read(buffer, read, buffer.Length - read);
                        if (chunk <= 0)
                        {
                            break;
                        }
                        read += chunk;
                    }

                    // No bytes despite a positive length means the content changed under the
                    // probe. This is reported as Failed, so the file is still scanned.
                    if (read <= 0)
                    {
                        return BoundedFileAdmissionResult.Failed("The bounded content probe returned no bytes.");
                    }
                    // Trimming to the bytes actually read keeps an unfilled tail of zeros out of
                    // the signature checks and out of LooksLikeScript, where a zero byte rejects
                    // the text.
                    if (read != buffer.Length)
                    {
                        Array.Resize(ref buffer, read);
                    }

                    // Binary signatures take precedence. The script heuristic runs only when no
                    // magic matched, so a file with a PE header is reported as PE, not as script.
                    string contentReason = ClassifyMagic(buffer);
                    if (contentReason == null && LooksLikeScript(buffer))
                    {
                        contentReason = "script content";
                    }

                    // BytesInspected records the real byte count on both content outcomes. For
                    // short files this is below 64 KiB.
                    return contentReason == null
                        ? BoundedFileAdmissionResult.NotAdmitted(
                            "No risky extension or bounded content signature matched.",
                            read)
                        : BoundedFileAdmissionResult.Admitted(contentReason, true, read);
                }
            }
            catch (Exception ex)
            {
                return BoundedFileAdmissionResult.Failed(
                    "The bounded content probe failed: " + Bound(ex.GetBaseException().Message));
            }
        }

        /// <summary>
        /// Expects the dotted form that Path.GetExtension yields: ".EXE" returns true, "exe"
        /// returns false, and null or whitespace returns false before any lookup.
        /// </summary>
        internal static bool IsRiskyExtension(string extension)
        {
            return !string.IsNullOrWhiteSpace(extension) && RiskyExtensions.Contains(extension);
        }

        /// <summary>
        /// Tests signatures in the order written and returns the label of the first match, or null.
        /// Most patterns sit at offset 0, while the tar and ISO checks read at 257 and 32769 and so
        /// need a buffer that reaches that far.
        /// </summary>
        private static string ClassifyMagic(byte[] data)
        {
            if (Matches(data, 0, 0x4D, 0x5A))
            {
                return "PE magic";
            }
            if (Matches(data, 0, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1))
            {
                return "OLE compound magic";
            }
            if (Matches(data, 0, 0x50, 0x4B, 0x03, 0x04) ||
                Matches(data, 0, 0x50, 0x4B, 0x05, 0x06) ||
                Matches(data, 0, 0x50, 0x4B, 0x07, 0x08))
            {
                return "ZIP magic";
            }
            if (Matches(data, 0, 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07))
            {
                return "RAR magic";
            }
            if (Matches(data, 0, 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C))
            {
                return "7z magic";
            }
            if (Matches(data, 0, 0x4D, 0x53, 0x43, 0x46))
            {
                return "CAB magic";
            }
            if (Matches(data, 0, 0x1F, 0x8B))
            {
                return "gzip magic";
            }
            if (Matches(data, 0, 0x42, 0x5A, 0x68))
            {
                return "bzip2 magic";
            }
            if (Matches(data, 0, 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00))
            {
                return "xz magic";
            }
            if (Matches(data, 257, 0x75, 0x73, 0x74, 0x61, 0x72))
            {
                return "tar magic";
            }
            if (Matches(data, 32769, 0x43, 0x44, 0x30, 0x30, 0x31))
            {
                return "ISO magic";
            }
            if (Matches(data, 0, 0x25, 0x50, 0x44, 0x46))
            {
                return "PDF magic";
            }
            if (Matches(data, 0, 0x7F, 0x45, 0x4C, 0x46))
            {
                return "ELF magic";
            }
            if (Matches(data, 0, 0xCA, 0xFE, 0xBA, 0xBE))
            {
                return "Java class magic";
            }
            // The shortcut label needs both the four-byte header and the sixteen bytes starting at
            // offset 4 to match.
            if (Matches(data, 0, 0x4C, 0, 0, 0) &&
                Matches(data, 4, 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46))
            {
                return "Windows shortcut magic";
            }
            return null;
        }

        /// <summary>
        /// Decodes the first 16 KiB as UTF-16 when a byte-order mark says so. Otherwise it rejects
        /// binary-looking bytes and decodes as UTF-8. It then looks for a known interpreter shebang
        /// or any fixed lowercase marker.
        /// </summary>
        private static bool LooksLikeScript(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            int length = Math.Min(data.Length, MaximumScriptProbeBytes);
            string text;
            try
            {
                // Both UTF-16 branches bypass the NUL and control-byte test below, since UTF-16
                // text routinely contains zero bytes.
                if (length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                {
                    text = Encoding.Unicode.GetString(data, 2, length - 2);
                }
                else if (length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                {
                    text = Encoding.BigEndianUnicode.GetString(data, 2, length - 2);
                }
                else
                {
                    // Counts bytes below 0x20 other than tab, line feed, vertical tab, form feed
                    // and carriage return. Bytes of 0x20 and above, including non-ASCII ones, are
                    // never counted.
                    int nonTextControl = 0;
                    for (int i = 0; i < length; i++)
                    {
                        byte value = data[i];
                        if (value == 0)
                        {
                            // Textual script formats are not expected to contain NULs in the bounded probe.
                            return false;
                        }
                        if (value < 0x09 || (value > 0x0D && value < 0x20))
                        {
                            nonTextControl++;
                        }
                    }
                    // The tolerance is one sixteenth of the scanned length, with a floor of two. A
                    // 16384-byte prefix allows 1024 control bytes; a 20-byte file allows only 2.
                    if (nonTextControl > Math.Max(2, length / 16))
                    {
                        return false;
                    }

                    // Skips a three-byte UTF-8 byte-order mark when present. The later TrimStart
                    // also strips a decoded U+FEFF from any branch.
                    int skip = length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                    text = Encoding.UTF8.GetString(data, skip, length - skip);
                }
            }
            catch
            {
                return false;
            }

            // Leading whitespace and BOM characters are removed so the shebang test sees the first
            // meaningful characters.
            string trimmed = (text ?? string.Empty).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (trimmed.Length == 0)
            {
                return false;
            }

            string lower = trimmed.ToLowerInvariant();
            // A shebang counts only when an interpreter name appears somewhere in the lowered
            // text, not necessarily on its first line. If none does, the marker search below still
            // runs.
            if (lower.StartsWith("#!"))
            {
                if (lower.Contains("powershell") || lower.Contains("pwsh") || lower.Contains("wscript") ||
                    lower.Contains("cscript") || lower.Contains("/bin/sh") || lower.Contains("/bin/bash") ||
                    lower.Contains("python") || lower.Contains("node"))
                {
                    return true;
                }
            }

            // Markers are lowercase because they are matched against the lowered text. One
            // substring hit anywhere in the decoded prefix is enough.
            string[] markers = new string[]
            {
                "#requires", "[cmdletbinding", "param(", "set-strictmode", "import-module",
                "invoke-expression", "new-object net.webclient", "start-process", "@echo off",
                "setlocal", "cmd.exe /c", "option explicit", "createobject(", "wscript.",
                "activexobject(", "windows registry editor version", "<script", "{\\rtf"
            };

            for (int i = 0; i < markers.Length; i++)
            {
                if (lower.Contains(markers[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The bounds test rejects any pattern that would run past the buffer. With a 3-byte
        /// buffer, a 2-byte pattern at offset 0 is compared (0 ≤ 1), while the tar pattern at 257
        /// returns false at once.
        /// </summary>
        private static bool Matches(byte[] data, int offset, params byte[] expected)
        {
            if (data == null || expected == null || offset < 0 || offset > data.Length - expected.Length)
            {
                return false;
            }
            for (int i = 0; i < expected.Length; i++)
            {
                if (data[offset + i] != expected[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Flattens line breaks to spaces and cuts exception messages to 240 characters, so reasons
        /// stay single-line and bounded in size.
        /// </summary>
        private static string Bound(string value, int maximum = 240)
        {
            string normalized = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            return normalized.Length <= maximum ? normalized : normalized.Substring(0, maximum);
        }
    }

    /// <summary>
    /// Setters are private, so a result's values cannot be changed outside this class once a
    /// factory has built it.
    /// </summary>
    internal sealed class BoundedFileAdmissionResult
    {
        /// <summary>
        /// True for Admitted and Failed results; false only for NotAdmitted.
        /// </summary>
        internal bool ShouldScan { get; private set; }
        internal bool UsedContentProbe { get; private set; }
        internal bool ProbeFailed { get; private set; }
        internal int BytesInspected { get; private set; }
        internal string Reason { get; private set; }

        internal static BoundedFileAdmissionResult Admitted(
            string reason,
            bool usedContentProbe,
            int bytesInspected)
        {
            return new BoundedFileAdmissionResult
            {
                ShouldScan = true,
                UsedContentProbe = usedContentProbe,
                BytesInspected = Math.Max(0, bytesInspected),
                Reason = reason ?? "admitted"
            };
        }

        /// <summary>
        /// Leaves ShouldScan, UsedContentProbe and ProbeFailed false, and clamps a negative byte
        /// count to zero as Admitted does.
        /// </summary>
        internal static BoundedFileAdmissionResult NotAdmitted(string reason, int bytesInspected = 0)
        {
            return new BoundedFileAdmissionResult
            {
                BytesInspected = Math.Max(0, bytesInspected),
                Reason = reason ?? "not admitted"
            };
        }

        /// <summary>
        /// A failed step still requests a scan and reports zero bytes inspected. The reason carries
        /// the bounded exception text.
        /// </summary>
        internal static BoundedFileAdmissionResult Failed(string reason)
        {
            return new BoundedFileAdmissionResult
            {
                ShouldScan = true,
                UsedContentProbe = true,
                ProbeFailed = true,
                Reason = reason ?? "content probe failed"
            };
        }
    }
}
