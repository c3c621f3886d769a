/*
 * Classifies a file or a byte buffer by comparing its leading bytes against an ordered table of
 * signatures, then by text heuristics, and then by file extension. Identify(string) reads up to
 * 4096 bytes plus a separate ISO probe deep in the file, and hands the buffer to Identify(byte[]).
 * That overload picks the longest matching signature, looks inside ZIP entry names for Office,
 * JAR, APK and OpenDocument packages, or else tests whether the bytes look like text and guesses a
 * text or script type. Back in Identify(string), unknown results and some text and OLE results may
 * be replaced by an entry from the extension map. The signature list is built once per instance
 * and only read afterwards, and results are returned as copies. The IsExecutable, IsArchive and
 * IsDocument helpers each run a full Identify(string) and compare its Category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quarivio.Core.FileAnalysis
{
    /// <summary>
    /// Identifies file types via magic bytes (file signatures), not just extensions.
    /// Critical for detecting masqueraded files (e.g., .exe renamed as .pdf).
    /// </summary>
    public class FileTypeIdentifier
    {
        /// <summary>
        /// Ordered signature table from BuildSignatureDatabase. Order is significant: when two
        /// entries match with the same length, the one listed first wins. Identify(string) also
        /// requires an entry whose Extension is ".iso" to be present.
        /// </summary>
        private readonly List<FileTypeInfo> _signatures;

        /// <summary>
        /// Each instance builds its own table; nothing here is static or shared between instances.
        /// </summary>
        public FileTypeIdentifier()
        {
            _signatures = BuildSignatureDatabase();
        }

        /// <summary>
        /// Identify file type by reading magic bytes from disk.
        /// </summary>
        public FileTypeInfo Identify(string filePath)
        {
            // A missing path returns at once with Category "Unknown" and skips the extension
            // fallback, so a missing "x.exe" reads as unknown rather than executable, and all
            // three Is* helpers return false for it.
            if (!File.Exists(filePath))
                return new FileTypeInfo { Extension = Path.GetExtension(filePath), Description = "File not found", Category = "Unknown" };

            byte[] buffer;
            // First throws InvalidOperationException if the table has no ".iso" entry, so that
            // entry must stay in BuildSignatureDatabase. Its MagicBytes length sizes isoBytes,
            // which is filled only when the file is long enough to hold the signature.
            FileTypeInfo iso = _signatures.First(s => s.Extension == ".iso");
            byte[] isoBytes = new byte[iso.MagicBytes.Length];
            // FileShare.ReadWrite lets the file be opened even while another process holds it open
            // for writing. The stream is closed before any classification runs.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The first 4096 bytes are examined, plus the ISO 9660 signature bytes at 0x8001 in
                // a file long enough to hold them. An empty file gives a zero-length
                // buffer, which Identify(byte[]) reports as "Empty data" (Unknown), and the
                // extension fallback then applies.
                int readLen = (int)Math.Min(4096, fs.Length);
                buffer = new byte[readLen];
                // The buffer is sized to the smaller of 4096 and the file length, so a 100-byte
                // file gives a 100-byte buffer and a 1 MB file gives 4096 bytes.
                fs.Read(buffer, 0, readLen);
                // The probe needs MagicOffset plus the signature length, 0x8001 + 5 = 32774 bytes
                // for the current entry. A 4096-byte buffer can never reach that offset, which is
                // why this check runs here and not inside Identify(byte[]).
                if (fs.Length >= iso.MagicOffset + isoBytes.Length) { fs.Position = iso.MagicOffset; fs.Read(isoBytes, 0, isoBytes.Length); }
            }

            // The byte overload sees only the first 4096 bytes, so tar at offset 257 and MP4 at
            // offset 4 can still match there, but any signature ending past byte 4096 cannot.
            var result = Identify(buffer);
            // An ISO image's leading system area matches no signature of its own, so the ISO
            // signature decides only when the first 4096 bytes leave the type unknown.
            if (result.Category == "Unknown" && isoBytes.SequenceEqual(iso.MagicBytes)) result = Clone(iso);

            // If magic bytes didn't match, fall back to extension. Text results that are not
            // dangerous also defer to an extension naming a script type, and OLE results to .msi.
            if (result.Category == "Unknown" || (!result.IsDangerous && (result.MagicBytes == null || result.Extension == ".doc")))
            {
                // Path.GetExtension includes the leading dot, as the map keys do. A name without
                // an extension gives an empty string, which is not in the map, so byExt is null
                // and the byte-based result stands.
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                // Worked cases: a plain-text "run.bat" yields Other with no MagicBytes, byExt is
                // Script, and the Batch Script entry is returned. An OLE file named "setup.msi"
                // yields .doc, which gives way to the .msi entry. A JSON-looking "a.exe" keeps
                // JSON, because byExt is Executable, not Script.
                var byExt = IdentifyByExtension(ext);
                // The extension result replaces the byte-based result entirely. When the extension
                // is not in the map, or names no such type for a recognised result, the
                // byte-based result is kept.
                if (byExt != null && (result.Category == "Unknown" || (result.MagicBytes == null ? byExt.Category == "Script" : byExt.Extension == ".msi"))) return byExt;
            }

            // Fill in the extension when none was determined
            if (string.IsNullOrEmpty(result.Extension))
                result.Extension = Path.GetExtension(filePath);

            // A non-null MagicBytes on the result means it came from a signature or ZIP-entry
            // match. Text, unknown and extension-map results all leave it null.
            return result;
        }

        /// <summary>
        /// Identify file type from raw bytes.
        /// </summary>
        public FileTypeInfo Identify(byte[] data)
        {
            // Null and empty input return Unknown before the loop, so IsTextFile never divides by
            // a zero total.
            if (data == null || data.Length == 0)
                return new FileTypeInfo { Category = "Unknown", Description = "Empty data" };

            // bestMatch stays null and bestMatchLength stays 0 until a signature matches. Any
            // match of one or more bytes then beats the starting length.
            FileTypeInfo bestMatch = null;
            int bestMatchLength = 0;

            foreach (var sig in _signatures)
            {
                // Every entry built in BuildSignatureDatabase sets MagicBytes, so this skip only
                // guards entries that lack one.
                if (sig.MagicBytes == null) continue;

                int offset = sig.MagicOffset;
                // A signature that would run past the end of the data is skipped, not partly
                // compared. Through the path overload the data is at most 4096 bytes, so a
                // signature counts only when MagicOffset plus its length is 4096 or less; that
                // overload checks the ISO signature itself. For example, tar needs at least
                // 257 + 5 = 262 bytes.
                if (offset + sig.MagicBytes.Length > data.Length) continue;

                bool match = true;
                for (int i = 0; i < sig.MagicBytes.Length; i++)
                {
                    // Bytes are compared exactly, starting at the signature's offset. The first
                    // differing byte ends the comparison for this signature.
                    if (data[offset + i] != sig.MagicBytes[i])
                    {
                        match = false;
                        break;
                    }
                }

                // The longest matching signature wins. Because the test is strictly greater, a tie
                // keeps the entry listed first. So the Java class entry never beats the Mach-O
                // universal entry with the same four bytes, .msi never beats .doc, and WAV and AVI
                // never beat WebP, which shares their four bytes and is listed earlier. Longer
                // signatures still override shorter ones: the 8-byte WMA beats the 4-byte WMV, the
                // 8-byte .mov beats the 4-byte .mp4, and the 8-byte .ar beats the 7-byte .deb.
                if (match && sig.MagicBytes.Length > bestMatchLength)
                {
                    bestMatch = sig;
                    bestMatchLength = sig.MagicBytes.Length;
                }
            }

            // Text detection runs only when no signature matched. Text that begins with the bytes
            // of the SVG or email entry is therefore reported as SVG or email and never reaches
            // IdentifyTextType.
            if (bestMatch != null)
            {
                // Special handling for ZIP-based formats (DOCX, XLSX, etc.)
                if (bestMatch.Extension == ".zip")
                {
                    // All three ZIP entries, the empty and spanned variants included, reach
                    // DetectNestedType because the test looks at Extension only. A null result
                    // falls back to the generic ZIP entry that matched.
                    var nested = DetectNestedType(data);
                    if (nested != null) return nested;
                }
                // A copy is returned so that later changes to the result, such as Identify(string)
                // filling in Extension, never reach the shared table.
                return Clone(bestMatch);
            }

            // Check for plain text
            if (IsTextFile(data))
                return IdentifyTextType(data);

            // Unknown
            return new FileTypeInfo
            {
                Category = "Unknown",
                Description = "Unknown file type"
            };
        }

        /// <summary>
        /// Check if a file is executable by its magic bytes.
        /// </summary>
        public bool IsExecutable(string filePath)
        {
            // Each helper runs a complete Identify, which opens the file, so checking several
            // categories reads the file once per call. Scripts carry Category Script, so a .bat or
            // .ps1 is not executable here, while JAR, APK, MSI, SWF and WebAssembly results are.
            var info = Identify(filePath);
            return info.Category == "Executable";
        }

        /// <summary>
        /// Check if a file is an archive by its magic bytes.
        /// </summary>
        public bool IsArchive(string filePath)
        {
            // ISO and DMG images and Debian and RPM packages also carry Category Archive, so they
            // count here alongside ZIP, RAR and the compressors.
            var info = Identify(filePath);
            return info.Category == "Archive";
        }

        /// <summary>
        /// Check if a file is a document by its magic bytes.
        /// </summary>
        public bool IsDocument(string filePath)
        {
            // Document covers PDF, RTF, OLE files, the Office and OpenDocument results of
            // DetectNestedType, XML, HTML and JSON text, email, Outlook data, PostScript and CHM
            // files.
            var info = Identify(filePath);
            return info.Category == "Document";
        }

        // ─── Nested Format Detection ───

        private FileTypeInfo DetectNestedType(byte[] data)
        {
            // Classifies a ZIP buffer from the names of its entries, checked in a fixed order. The
            // order is: the OOXML content-types entry together with a word/, xl/ or ppt/ entry,
            // then a JAR manifest, an Android manifest, and finally a mimetype entry. A package
            // with the content-types entry but none of those folders goes on to the later checks.
            // Only headers inside the data passed in are seen; through Identify(string) that is
            // the first 4096 bytes, so a telling entry stored later leaves the generic ZIP result
            // in place. Any exception during the scan is caught and yields null.
            try
            {
                // Check for OOXML content types
                string content = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 4096));

                // Each ContainsZipEntry call rescans the whole buffer from the first byte, so a
                // DOCX costs two full scans before it returns.
                if (ContainsZipEntry(data, "[Content_Types].xml"))
                {
                    // OOXML formats
                    if (ContainsZipEntry(data, "word/"))
                        return new FileTypeInfo { Extension = ".docx", MimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document", Description = "Microsoft Word Document (OOXML)", Category = "Document", MagicBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04 }, IsDangerous = false };
                    if (ContainsZipEntry(data, "xl/"))
                        return new FileTypeInfo { Extension = ".xlsx", MimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Description = "Microsoft Excel Spreadsheet (OOXML)", Category = "Document", MagicBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04 }, IsDangerous = false };
                    if (ContainsZipEntry(data, "ppt/"))
                        return new FileTypeInfo { Extension = ".pptx", MimeType = "application/vnd.openxmlformats-officedocument.presentationml.presentation", Description = "Microsoft PowerPoint Presentation (OOXML)", Category = "Document", MagicBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04 }, IsDangerous = false };
                }

                // Java JAR check
                if (ContainsZipEntry(data, "META-INF/MANIFEST.MF"))
                    return new FileTypeInfo { Extension = ".jar", MimeType = "application/java-archive", Description = "Java Archive (JAR)", Category = "Executable", MagicBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04 }, IsDangerous = true };

                // Android APK check
                if (ContainsZipEntry(data, "AndroidManifest.xml"))
                    return new FileTypeInfo { Extension = ".apk", MimeType = "application/vnd.android.package-archive", Description = "Android Application Package", Category = "Executable", MagicBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04 }, IsDangerous = true };

                // OpenDocument
                if (ContainsZipEntry(data, "mimetype"))
                    return new FileTypeInfo { Extension = ".odt", MimeType = "application/vnd.oasis.opendocument.text", Description = "OpenDocument Text", Category = "Document", MagicBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04 }, IsDangerous = false };
            }
            catch { }

            // Reached when no known entry name was found or an exception was caught; the caller
            // then keeps the generic ZIP entry.
            return null;
        }

        /// <summary>
        /// Scans every byte position for a header signature and compares the stored file name with
        /// entryName as a prefix. The stored name must be at least as long as entryName, and only
        /// its first nameBytes.Length bytes are compared. So "word/" matches an entry named
        /// "word/document.xml", which has 17 bytes whose first five are equal.
        /// </summary>
        private bool ContainsZipEntry(byte[] data, string entryName)
        {
            byte[] nameBytes = Encoding.ASCII.GetBytes(entryName);

            // The bound keeps i + 29 inside the buffer, so reading a two-byte length at i + 26 or
            // i + 28 cannot run past the end. A buffer no longer than entryName plus 30 bytes
            // makes the bound zero or negative, and the method returns false without looping.
            for (int i = 0; i < data.Length - nameBytes.Length - 30; i++)
            {
                if (data[i] == 0x50 && data[i + 1] == 0x4B && (data[i + 2] == 0x03 || data[i + 2] == 0x01) && (data[i + 3] == 0x04 || data[i + 3] == 0x02))
                {
                    // A third byte of 0x03 selects the 30-byte layout of a ZIP local file header,
                    // with the name length at offset 26. Otherwise the 46-byte central directory
                    // layout is used, with the length at offset 28. For a local header at i = 0,
                    // the name starts at byte 30.
                    int nameStart = data[i + 2] == 0x03 ? i + 30 : i + 46;
                    int nameLength = data[i + 2] == 0x03 ? BitConverter.ToUInt16(data, i + 26) : BitConverter.ToUInt16(data, i + 28);

                    // Names that would run past the buffer, or that are shorter than entryName,
                    // are skipped, and scanning continues at the next byte.
                    if (nameStart + nameLength <= data.Length && nameLength >= nameBytes.Length)
                    {
                        bool match = true;
                        for (int j = 0; j < nameBytes.Length; j++)
                        {
                            if (data[nameStart + j] != nameBytes[j]) { match = false; break; }
                        }
                        if (match) return true;
                    }
                }
            }

            return false;
        }

        // ─── Text File Detection ───

        private bool IsTextFile(byte[] data)
        {
            // Returns false at the first zero byte. Otherwise it counts control bytes below 0x20
            // other than tab, line feed and carriage return (the counter is named printable), over
            // at most 8192 bytes. The data is accepted as text when those bytes are under 5%. In
            // 100 bytes, 4 such bytes give 0.04 and pass, while 5 give 0.05 and fail. Bytes of
            // 0x80 and above are never counted against text.
            int printable = 0;
            int total = Math.Min(data.Length, 8192);

            for (int i = 0; i < total; i++)
            {
                byte b = data[i];
                if (b == 0x00) return false; // Null bytes = binary
                if (b < 0x20 && b != 0x09 && b != 0x0A && b != 0x0D)
                    printable++;
            }

            // Less than 5% non-printable = likely text
            return printable / (double)total < 0.05;
        }

        /// <summary>
        /// Applies prefix and substring tests in a fixed order and returns the first that fits.
        /// Structured formats are tested before scripts, so JSON text containing "var " is still
        /// reported as JSON.
        /// </summary>
        private FileTypeInfo IdentifyTextType(byte[] data)
        {
            // ASCII decoding turns each byte of 0x80 or above into '?', so non-ASCII text is
            // matched only on its ASCII characters. Trim removes leading whitespace, so prefix
            // tests still match after blank lines or indentation.
            string content = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 4096)).Trim().ToLowerInvariant();

            if (content.StartsWith("<?xml") || content.StartsWith("<xml"))
                return new FileTypeInfo { Extension = ".xml", MimeType = "text/xml", Description = "XML Document", Category = "Document", IsDangerous = false };
            if (content.StartsWith("<!doctype html") || content.StartsWith("<html"))
                return new FileTypeInfo { Extension = ".html", MimeType = "text/html", Description = "HTML Document", Category = "Document", IsDangerous = false };
            // Only the first character is checked, so any text starting with a brace or bracket is
            // reported as JSON, whether or not the rest parses.
            if (content.StartsWith("{") || content.StartsWith("["))
                return new FileTypeInfo { Extension = ".json", MimeType = "application/json", Description = "JSON Document", Category = "Document", IsDangerous = false };

            // Script detection
            if (content.StartsWith("#!/bin/") || content.StartsWith("#!/usr/"))
                return new FileTypeInfo { Extension = ".sh", MimeType = "application/x-sh", Description = "Shell Script", Category = "Script", IsDangerous = true };
            // These are substring tests on the whole lowercased text, so they match anywhere and
            // not only at line starts. Text containing both "@echo off" and "param(" is reported
            // as Batch because this test comes first.
            if (content.Contains("@echo off") || content.Contains("rem ") || content.StartsWith("::"))
                return new FileTypeInfo { Extension = ".bat", MimeType = "application/x-msdos-program", Description = "Batch Script", Category = "Script", IsDangerous = true };
            // Other content starting with "#!/" is classified here.
            if (content.StartsWith("#!/") || content.Contains("param(") || (content.Contains("function ") && content.Contains("$")))
                return new FileTypeInfo { Extension = ".ps1", MimeType = "application/x-powershell", Description = "PowerShell Script", Category = "Script", IsDangerous = true };
            // Reached only when none of the earlier tests matched. VBScript is tested before
            // JavaScript, so text containing both "dim " and "var " is reported as VBScript.
            if (content.Contains("dim ") || content.Contains("sub ") || content.Contains("wscript."))
                return new FileTypeInfo { Extension = ".vbs", MimeType = "text/vbscript", Description = "VBScript", Category = "Script", IsDangerous = true };
            // Every script result here is marked dangerous and is not Unknown. Identify(string)
            // therefore never replaces it with an extension entry.
            if (content.Contains("var ") || content.Contains("function(") || content.Contains("console.log"))
                return new FileTypeInfo { Extension = ".js", MimeType = "application/javascript", Description = "JavaScript", Category = "Script", IsDangerous = true };

            // The fallback category is "Other", not "Unknown". Plain text therefore triggers the
            // extension fallback in Identify(string) only for extensions naming a script type.
            return new FileTypeInfo { Extension = ".txt", MimeType = "text/plain", Description = "Plain Text File", Category = "Other", IsDangerous = false };
        }

        // ─── Extension Lookup ───

        private FileTypeInfo IdentifyByExtension(string ext)
        {
            // The map is rebuilt on every call and matched case-insensitively, so ".EXE" and
            // ".exe" find the same entry. None of its entries sets MagicBytes, which is how an
            // extension-based result can be told apart from a signature match.
            var extMap = new Dictionary<string, FileTypeInfo>(StringComparer.OrdinalIgnoreCase)
            {
                { ".exe", new FileTypeInfo { Extension = ".exe", MimeType = "application/x-msdownload", Description = "Windows Executable", Category = "Executable", IsDangerous = true } },
                { ".dll", new FileTypeInfo { Extension = ".dll", MimeType = "application/x-msdownload", Description = "Dynamic Link Library", Category = "Executable", IsDangerous = true } },
                { ".scr", new FileTypeInfo { Extension = ".scr", MimeType = "application/x-msdownload", Description = "Windows Screensaver", Category = "Executable", IsDangerous = true } },
                { ".sys", new FileTypeInfo { Extension = ".sys", MimeType = "application/octet-stream", Description = "Windows Driver", Category = "Executable", IsDangerous = true } },
                { ".com", new FileTypeInfo { Extension = ".com", MimeType = "application/x-msdos-program", Description = "DOS Executable", Category = "Executable", IsDangerous = true } },
                { ".bat", new FileTypeInfo { Extension = ".bat", MimeType = "application/x-msdos-program", Description = "Batch Script", Category = "Script", IsDangerous = true } },
                { ".cmd", new FileTypeInfo { Extension = ".cmd", MimeType = "application/x-msdos-program", Description = "Command Script", Category = "Script", IsDangerous = true } },
                { ".ps1", new FileTypeInfo { Extension = ".ps1", MimeType = "application/x-powershell", Description = "PowerShell Script", Category = "Script", IsDangerous = true } },
                { ".vbs", new FileTypeInfo { Extension = ".vbs", MimeType = "text/vbscript", Description = "VBScript", Category = "Script", IsDangerous = true } },
                { ".js", new FileTypeInfo { Extension = ".js", MimeType = "application/javascript", Description = "JavaScript", Category = "Script", IsDangerous = true } },
                { ".hta", new FileTypeInfo { Extension = ".hta", MimeType = "application/hta", Description = "HTML Application", Category = "Script", IsDangerous = true } },
                { ".wsf", new FileTypeInfo { Extension = ".wsf", MimeType = "text/xml", Description = "Windows Script File", Category = "Script", IsDangerous = true } },
                { ".msi", new FileTypeInfo { Extension = ".msi", MimeType = "application/x-msi", Description = "Windows Installer", Category = "Executable", IsDangerous = true } },
                { ".doc", new FileTypeInfo { Extension = ".doc", MimeType = "application/msword", Description = "Microsoft Word Document", Category = "Document", IsDangerous = false } },
                { ".xls", new FileTypeInfo { Extension = ".xls", MimeType = "application/vnd.ms-excel", Description = "Microsoft Excel Spreadsheet", Category = "Document", IsDangerous = false } },
                { ".ppt", new FileTypeInfo { Extension = ".ppt", MimeType = "application/vnd.ms-powerpoint", Description = "Microsoft PowerPoint Presentation", Category = "Document", IsDangerous = false } },
                { ".pdf", new FileTypeInfo { Extension = ".pdf", MimeType = "application/pdf", Description = "PDF Document", Category = "Document", IsDangerous = false } },
                { ".rtf", new FileTypeInfo { Extension = ".rtf", MimeType = "application/rtf", Description = "Rich Text Format", Category = "Document", IsDangerous = false } },
                { ".zip", new FileTypeInfo { Extension = ".zip", MimeType = "application/zip", Description = "ZIP Archive", Category = "Archive", IsDangerous = false } },
                { ".rar", new FileTypeInfo { Extension = ".rar", MimeType = "application/x-rar-compressed", Description = "RAR Archive", Category = "Archive", IsDangerous = false } },
                { ".7z", new FileTypeInfo { Extension = ".7z", MimeType = "application/x-7z-compressed", Description = "7-Zip Archive", Category = "Archive", IsDangerous = false } },
                { ".gz", new FileTypeInfo { Extension = ".gz", MimeType = "application/gzip", Description = "GZIP Archive", Category = "Archive", IsDangerous = false } },
                { ".tar", new FileTypeInfo { Extension = ".tar", MimeType = "application/x-tar", Description = "TAR Archive", Category = "Archive", IsDangerous = false } },
                { ".iso", new FileTypeInfo { Extension = ".iso", MimeType = "application/x-iso9660-image", Description = "ISO Disk Image", Category = "Archive", IsDangerous = true } },
                { ".png", new FileTypeInfo { Extension = ".png", MimeType = "image/png", Description = "PNG Image", Category = "Image", IsDangerous = false } },
                { ".jpg", new FileTypeInfo { Extension = ".jpg", MimeType = "image/jpeg", Description = "JPEG Image", Category = "Image", IsDangerous = false } },
                { ".gif", new FileTypeInfo { Extension = ".gif", MimeType = "image/gif", Description = "GIF Image", Category = "Image", IsDangerous = false } },
                { ".bmp", new FileTypeInfo { Extension = ".bmp", MimeType = "image/bmp", Description = "BMP Image", Category = "Image", IsDangerous = false } },
                { ".mp3", new FileTypeInfo { Extension = ".mp3", MimeType = "audio/mpeg", Description = "MP3 Audio", Category = "Audio", IsDangerous = false } },
                { ".wav", new FileTypeInfo { Extension = ".wav", MimeType = "audio/wav", Description = "WAV Audio", Category = "Audio", IsDangerous = false } },
                { ".mp4", new FileTypeInfo { Extension = ".mp4", MimeType = "video/mp4", Description = "MP4 Video", Category = "Video", IsDangerous = false } },
                { ".avi", new FileTypeInfo { Extension = ".avi", MimeType = "video/x-msvideo", Description = "AVI Video", Category = "Video", IsDangerous = false } },
                { ".lnk", new FileTypeInfo { Extension = ".lnk", MimeType = "application/x-ms-shortcut", Description = "Windows Shortcut", Category = "Executable", IsDangerous = true } },
                { ".reg", new FileTypeInfo { Extension = ".reg", MimeType = "text/plain", Description = "Registry File", Category = "Script", IsDangerous = true } },
                { ".inf", new FileTypeInfo { Extension = ".inf", MimeType = "text/plain", Description = "Setup Information", Category = "Script", IsDangerous = true } },
                { ".cpl", new FileTypeInfo { Extension = ".cpl", MimeType = "application/x-msdownload", Description = "Control Panel Applet", Category = "Executable", IsDangerous = true } },
            };

            // Unmapped extensions, the empty string included, return null, and Identify(string)
            // checks for that before using the result.
            return extMap.TryGetValue(ext, out var info) ? Clone(info) : null;
        }

        // ─── Signature Database ───

        private FileTypeInfo Clone(FileTypeInfo source)
        {
            // Copies every property into a new object. MagicBytes is an array, so the copy holds
            // the same array instance as the table entry rather than a new one.
            return new FileTypeInfo
            {
                Extension = source.Extension,
                MimeType = source.MimeType,
                Description = source.Description,
                Category = source.Category,
                MagicBytes = source.MagicBytes,
                MagicOffset = source.MagicOffset,
                IsDangerous = source.IsDangerous
            };
        }

        /// <summary>
        /// Builds the table used by Identify(byte[]). Placement matters: among matches of equal
        /// length the earlier entry wins, so a new entry that shares bytes with an existing one
        /// must be placed or sized with that in mind. Only the tar, ISO and MP4 entries set
        /// MagicOffset; the rest leave it at its default.
        /// </summary>
        private List<FileTypeInfo> BuildSignatureDatabase()
        {
            var sigs = new List<FileTypeInfo>();

            // ==================== EXECUTABLES ====================
            sigs.Add(new FileTypeInfo { Extension = ".exe", MimeType = "application/x-msdownload", Description = "Windows PE Executable", Category = "Executable", MagicBytes = new byte[] { 0x4D, 0x5A }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".elf", MimeType = "application/x-elf", Description = "ELF Executable", Category = "Executable", MagicBytes = new byte[] { 0x7F, 0x45, 0x4C, 0x46 }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".macho", MimeType = "application/x-mach-binary", Description = "Mach-O Executable (32-bit)", Category = "Executable", MagicBytes = new byte[] { 0xFE, 0xED, 0xFA, 0xCE }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".macho", MimeType = "application/x-mach-binary", Description = "Mach-O Executable (64-bit)", Category = "Executable", MagicBytes = new byte[] { 0xFE, 0xED, 0xFA, 0xCF }, IsDangerous = true });
            // This entry and the next have identical bytes. Moving the Java class entry above this
            // one would change the result for every file that starts with them.
            sigs.Add(new FileTypeInfo { Extension = ".macho", MimeType = "application/x-mach-binary", Description = "Mach-O Universal Binary", Category = "Executable", MagicBytes = new byte[] { 0xCA, 0xFE, 0xBA, 0xBE }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".class", MimeType = "application/java-vm", Description = "Java Class File", Category = "Executable", MagicBytes = new byte[] { 0xCA, 0xFE, 0xBA, 0xBE }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".dex", MimeType = "application/vnd.android.dex", Description = "Android DEX", Category = "Executable", MagicBytes = new byte[] { 0x64, 0x65, 0x78, 0x0A }, IsDangerous = true });

            // ==================== DOCUMENTS ====================
            sigs.Add(new FileTypeInfo { Extension = ".pdf", MimeType = "application/pdf", Description = "PDF Document", Category = "Document", MagicBytes = new byte[] { 0x25, 0x50, 0x44, 0x46 }, IsDangerous = false });
            // Its IsDangerous is false and its Extension is ".doc", which together let
            // Identify(string) consult the file's extension for OLE files.
            sigs.Add(new FileTypeInfo { Extension = ".doc", MimeType = "application/msword", Description = "OLE Compound Document", Category = "Document", MagicBytes = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".rtf", MimeType = "application/rtf", Description = "Rich Text Format", Category = "Document", MagicBytes = new byte[] { 0x7B, 0x5C, 0x72, 0x74, 0x66 }, IsDangerous = false });

            // ==================== ARCHIVES ====================
            sigs.Add(new FileTypeInfo { Extension = ".zip", MimeType = "application/zip", Description = "ZIP Archive", Category = "Archive", MagicBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04 }, IsDangerous = false });
            // This variant and the next also lead to DetectNestedType, although an empty archive
            // holds no entry headers to find.
            sigs.Add(new FileTypeInfo { Extension = ".zip", MimeType = "application/zip", Description = "ZIP Archive (empty)", Category = "Archive", MagicBytes = new byte[] { 0x50, 0x4B, 0x05, 0x06 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".zip", MimeType = "application/zip", Description = "ZIP Archive (spanned)", Category = "Archive", MagicBytes = new byte[] { 0x50, 0x4B, 0x07, 0x08 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".rar", MimeType = "application/x-rar-compressed", Description = "RAR Archive v1.5+", Category = "Archive", MagicBytes = new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".rar", MimeType = "application/x-rar-compressed", Description = "RAR Archive v5.0+", Category = "Archive", MagicBytes = new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".7z", MimeType = "application/x-7z-compressed", Description = "7-Zip Archive", Category = "Archive", MagicBytes = new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".gz", MimeType = "application/gzip", Description = "GZIP Archive", Category = "Archive", MagicBytes = new byte[] { 0x1F, 0x8B }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".bz2", MimeType = "application/x-bzip2", Description = "BZIP2 Archive", Category = "Archive", MagicBytes = new byte[] { 0x42, 0x5A, 0x68 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".xz", MimeType = "application/x-xz", Description = "XZ Archive", Category = "Archive", MagicBytes = new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".tar", MimeType = "application/x-tar", Description = "TAR Archive", Category = "Archive", MagicBytes = new byte[] { 0x75, 0x73, 0x74, 0x61, 0x72 }, MagicOffset = 257, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".cab", MimeType = "application/vnd.ms-cab-compressed", Description = "Microsoft Cabinet", Category = "Archive", MagicBytes = new byte[] { 0x4D, 0x53, 0x43, 0x46 }, IsDangerous = false });
            // Identify(string) looks this entry up by its ".iso" extension and probes the file at
            // its MagicOffset. Through Identify(byte[]) alone, it matches only when the caller
            // passes at least 32774 bytes.
            sigs.Add(new FileTypeInfo { Extension = ".iso", MimeType = "application/x-iso9660-image", Description = "ISO 9660 Disk Image", Category = "Archive", MagicBytes = new byte[] { 0x43, 0x44, 0x30, 0x30, 0x31 }, MagicOffset = 0x8001, IsDangerous = true });

            // ==================== IMAGES ====================
            sigs.Add(new FileTypeInfo { Extension = ".png", MimeType = "image/png", Description = "PNG Image", Category = "Image", MagicBytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".jpg", MimeType = "image/jpeg", Description = "JPEG Image", Category = "Image", MagicBytes = new byte[] { 0xFF, 0xD8, 0xFF }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".gif", MimeType = "image/gif", Description = "GIF Image (87a)", Category = "Image", MagicBytes = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".gif", MimeType = "image/gif", Description = "GIF Image (89a)", Category = "Image", MagicBytes = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".bmp", MimeType = "image/bmp", Description = "BMP Image", Category = "Image", MagicBytes = new byte[] { 0x42, 0x4D }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".tiff", MimeType = "image/tiff", Description = "TIFF Image (LE)", Category = "Image", MagicBytes = new byte[] { 0x49, 0x49, 0x2A, 0x00 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".tiff", MimeType = "image/tiff", Description = "TIFF Image (BE)", Category = "Image", MagicBytes = new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".ico", MimeType = "image/x-icon", Description = "ICO Icon", Category = "Image", MagicBytes = new byte[] { 0x00, 0x00, 0x01, 0x00 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".cur", MimeType = "image/x-icon", Description = "CUR Cursor", Category = "Image", MagicBytes = new byte[] { 0x00, 0x00, 0x02, 0x00 }, IsDangerous = false });
            // WAV and AVI further down carry the same four bytes. Making either of them win would
            // need a longer signature or a place above this entry.
            sigs.Add(new FileTypeInfo { Extension = ".webp", MimeType = "image/webp", Description = "WebP Image", Category = "Image", MagicBytes = new byte[] { 0x52, 0x49, 0x46, 0x46 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".psd", MimeType = "image/vnd.adobe.photoshop", Description = "Photoshop Document", Category = "Image", MagicBytes = new byte[] { 0x38, 0x42, 0x50, 0x53 }, IsDangerous = false });
            // Matched byte for byte against the ASCII of a lowercase literal from the first byte.
            // Upper-case tags or leading whitespace miss it and fall through to the text checks.
            sigs.Add(new FileTypeInfo { Extension = ".svg", MimeType = "image/svg+xml", Description = "SVG Image", Category = "Image", MagicBytes = Encoding.ASCII.GetBytes("<svg"), IsDangerous = false });

            // ==================== AUDIO ====================
            sigs.Add(new FileTypeInfo { Extension = ".mp3", MimeType = "audio/mpeg", Description = "MP3 Audio (ID3v2)", Category = "Audio", MagicBytes = new byte[] { 0x49, 0x44, 0x33 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".mp3", MimeType = "audio/mpeg", Description = "MP3 Audio (sync)", Category = "Audio", MagicBytes = new byte[] { 0xFF, 0xFB }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".wav", MimeType = "audio/wav", Description = "WAV Audio", Category = "Audio", MagicBytes = new byte[] { 0x52, 0x49, 0x46, 0x46 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".flac", MimeType = "audio/flac", Description = "FLAC Audio", Category = "Audio", MagicBytes = new byte[] { 0x66, 0x4C, 0x61, 0x43 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".ogg", MimeType = "audio/ogg", Description = "OGG Audio", Category = "Audio", MagicBytes = new byte[] { 0x4F, 0x67, 0x67, 0x53 }, IsDangerous = false });
            // Its first four bytes equal the WMV entry's. Data matching all eight is reported as
            // WMA, and data matching only the first four is reported as WMV.
            sigs.Add(new FileTypeInfo { Extension = ".wma", MimeType = "audio/x-ms-wma", Description = "WMA Audio", Category = "Audio", MagicBytes = new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".midi", MimeType = "audio/midi", Description = "MIDI Audio", Category = "Audio", MagicBytes = new byte[] { 0x4D, 0x54, 0x68, 0x64 }, IsDangerous = false });

            // ==================== VIDEO ====================
            sigs.Add(new FileTypeInfo { Extension = ".mp4", MimeType = "video/mp4", Description = "MP4 Video", Category = "Video", MagicBytes = new byte[] { 0x66, 0x74, 0x79, 0x70 }, MagicOffset = 4, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".avi", MimeType = "video/x-msvideo", Description = "AVI Video", Category = "Video", MagicBytes = new byte[] { 0x52, 0x49, 0x46, 0x46 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".mkv", MimeType = "video/x-matroska", Description = "Matroska Video", Category = "Video", MagicBytes = new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".flv", MimeType = "video/x-flv", Description = "Flash Video", Category = "Video", MagicBytes = new byte[] { 0x46, 0x4C, 0x56, 0x01 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".wmv", MimeType = "video/x-ms-wmv", Description = "WMV Video", Category = "Video", MagicBytes = new byte[] { 0x30, 0x26, 0xB2, 0x75 }, IsDangerous = false });
            // Bytes 4 to 7 of this entry equal the MP4 entry's bytes at offset 4. A file matching
            // all eight is QuickTime, and one that differs only in the first four is MP4.
            sigs.Add(new FileTypeInfo { Extension = ".mov", MimeType = "video/quicktime", Description = "QuickTime Video", Category = "Video", MagicBytes = new byte[] { 0x00, 0x00, 0x00, 0x14, 0x66, 0x74, 0x79, 0x70 }, IsDangerous = false });
            // Both SWF entries are Category Executable and dangerous, so IsExecutable returns true
            // for them and no extension fallback applies.
            sigs.Add(new FileTypeInfo { Extension = ".swf", MimeType = "application/x-shockwave-flash", Description = "Flash SWF", Category = "Executable", MagicBytes = new byte[] { 0x46, 0x57, 0x53 }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".swf", MimeType = "application/x-shockwave-flash", Description = "Flash SWF (compressed)", Category = "Executable", MagicBytes = new byte[] { 0x43, 0x57, 0x53 }, IsDangerous = true });

            // ==================== DATABASE ====================
            sigs.Add(new FileTypeInfo { Extension = ".sqlite", MimeType = "application/x-sqlite3", Description = "SQLite Database", Category = "Database", MagicBytes = new byte[] { 0x53, 0x51, 0x4C, 0x69, 0x74, 0x65, 0x20, 0x66, 0x6F, 0x72, 0x6D, 0x61, 0x74 }, IsDangerous = false });
            // A signature hit here reports Category Database, while a text file named ".reg" that
            // reaches the extension fallback gets Script from the map.
            sigs.Add(new FileTypeInfo { Extension = ".reg", MimeType = "text/plain", Description = "Windows Registry Hive", Category = "Database", MagicBytes = new byte[] { 0x72, 0x65, 0x67, 0x66 }, IsDangerous = true });

            // ==================== SHORTCUTS ====================
            sigs.Add(new FileTypeInfo { Extension = ".lnk", MimeType = "application/x-ms-shortcut", Description = "Windows Shortcut", Category = "Executable", MagicBytes = new byte[] { 0x4C, 0x00, 0x00, 0x00 }, IsDangerous = true });
            // This has the same eight bytes as the .doc entry listed earlier and no longer
            // signature, so Identify(byte[]) always reports OLE files as .doc.
            sigs.Add(new FileTypeInfo { Extension = ".msi", MimeType = "application/x-msi", Description = "Windows Installer", Category = "Executable", MagicBytes = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, IsDangerous = true });

            // ==================== FONT ====================
            sigs.Add(new FileTypeInfo { Extension = ".ttf", MimeType = "font/ttf", Description = "TrueType Font", Category = "Font", MagicBytes = new byte[] { 0x00, 0x01, 0x00, 0x00, 0x00 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".otf", MimeType = "font/otf", Description = "OpenType Font", Category = "Font", MagicBytes = new byte[] { 0x4F, 0x54, 0x54, 0x4F }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".woff", MimeType = "font/woff", Description = "WOFF Font", Category = "Font", MagicBytes = new byte[] { 0x77, 0x4F, 0x46, 0x46 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".woff2", MimeType = "font/woff2", Description = "WOFF2 Font", Category = "Font", MagicBytes = new byte[] { 0x77, 0x4F, 0x46, 0x32 }, IsDangerous = false });

            // ==================== OTHER ====================
            sigs.Add(new FileTypeInfo { Extension = ".pcap", MimeType = "application/vnd.tcpdump.pcap", Description = "PCAP Capture", Category = "Other", MagicBytes = new byte[] { 0xD4, 0xC3, 0xB2, 0xA1 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".pcap", MimeType = "application/vnd.tcpdump.pcap", Description = "PCAP Capture (BE)", Category = "Other", MagicBytes = new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".pcapng", MimeType = "application/octet-stream", Description = "PCAPNG Capture", Category = "Other", MagicBytes = new byte[] { 0x0A, 0x0D, 0x0D, 0x0A }, IsDangerous = false });
            // Matched against the ASCII of a literal from the first byte, so only data starting
            // with exactly that header text is reported as email. Other mail text goes to the text
            // checks.
            sigs.Add(new FileTypeInfo { Extension = ".eml", MimeType = "message/rfc822", Description = "Email Message", Category = "Document", MagicBytes = Encoding.ASCII.GetBytes("From:"), IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".pst", MimeType = "application/vnd.ms-outlook", Description = "Outlook Data File", Category = "Document", MagicBytes = new byte[] { 0x21, 0x42, 0x44, 0x4E }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".chm", MimeType = "application/vnd.ms-htmlhelp", Description = "Compiled HTML Help", Category = "Document", MagicBytes = new byte[] { 0x49, 0x54, 0x53, 0x46 }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".wasm", MimeType = "application/wasm", Description = "WebAssembly Binary", Category = "Executable", MagicBytes = new byte[] { 0x00, 0x61, 0x73, 0x6D }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".dmg", MimeType = "application/x-apple-diskimage", Description = "Apple Disk Image", Category = "Archive", MagicBytes = new byte[] { 0x78, 0x01, 0x73, 0x0D, 0x62, 0x62, 0x60 }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".deb", MimeType = "application/x-deb", Description = "Debian Package", Category = "Archive", MagicBytes = new byte[] { 0x21, 0x3C, 0x61, 0x72, 0x63, 0x68, 0x3E }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".rpm", MimeType = "application/x-rpm", Description = "RPM Package", Category = "Archive", MagicBytes = new byte[] { 0xED, 0xAB, 0xEE, 0xDB }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".crx", MimeType = "application/x-chrome-extension", Description = "Chrome Extension", Category = "Executable", MagicBytes = new byte[] { 0x43, 0x72, 0x32, 0x34 }, IsDangerous = true });
            sigs.Add(new FileTypeInfo { Extension = ".xar", MimeType = "application/x-xar", Description = "XAR Archive", Category = "Archive", MagicBytes = new byte[] { 0x78, 0x61, 0x72, 0x21 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".lz4", MimeType = "application/x-lz4", Description = "LZ4 Compressed", Category = "Archive", MagicBytes = new byte[] { 0x04, 0x22, 0x4D, 0x18 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".zstd", MimeType = "application/zstd", Description = "Zstandard Compressed", Category = "Archive", MagicBytes = new byte[] { 0x28, 0xB5, 0x2F, 0xFD }, IsDangerous = false });
            // This entry is the .deb bytes plus one more. Data with that extra byte is reported as
            // a Unix archive, and data without it as a Debian package.
            sigs.Add(new FileTypeInfo { Extension = ".ar", MimeType = "application/x-archive", Description = "Unix Archive", Category = "Archive", MagicBytes = new byte[] { 0x21, 0x3C, 0x61, 0x72, 0x63, 0x68, 0x3E, 0x0A }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".cpio", MimeType = "application/x-cpio", Description = "CPIO Archive", Category = "Archive", MagicBytes = new byte[] { 0x30, 0x37, 0x30, 0x37, 0x30, 0x37 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".ps", MimeType = "application/postscript", Description = "PostScript", Category = "Document", MagicBytes = new byte[] { 0x25, 0x21, 0x50, 0x53 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".eps", MimeType = "application/postscript", Description = "Encapsulated PostScript", Category = "Document", MagicBytes = new byte[] { 0xC5, 0xD0, 0xD3, 0xC6 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".fits", MimeType = "application/fits", Description = "FITS Data", Category = "Other", MagicBytes = new byte[] { 0x53, 0x49, 0x4D, 0x50, 0x4C, 0x45 }, IsDangerous = false });
            sigs.Add(new FileTypeInfo { Extension = ".nes", MimeType = "application/x-nes-rom", Description = "NES ROM", Category = "Other", MagicBytes = new byte[] { 0x4E, 0x45, 0x53, 0x1A }, IsDangerous = false });
            // A longer signature outranks shorter matches wherever it is listed, so appending
            // entries at the end affects only ties with entries of the same length.
            sigs.Add(new FileTypeInfo { Extension = ".torrent", MimeType = "application/x-bittorrent", Description = "BitTorrent", Category = "Other", MagicBytes = new byte[] { 0x64, 0x38, 0x3A, 0x61, 0x6E, 0x6E, 0x6F, 0x75, 0x6E, 0x63, 0x65 }, IsDangerous = false });

            // The list is returned as built. The constructor stores it, and nothing in this class
            // adds to or reorders it afterwards.
            return sigs;
        }
    }
}
