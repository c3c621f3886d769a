/*
 * Lists and deletes .tmp and .log files directly under a folder through Win32 file handles. Scan
 * records size, write time, Volume, High and Low for files passing Eligible. Delete reopens a
 * path, requires every recorded field to match again, and only then marks the file for deletion
 * through that same handle. Both keep handles open on every ancestor folder, from the drive root
 * down, until they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Quarivio.Core.Optimization
{
    internal static class SafeTempCleaner
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)] private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out Info info);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, int kind, ref Disposition info, uint size);
        private struct Info { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Modified; public uint Volume, SizeHigh, SizeLow, Links, High, Low; }
        private struct Disposition { [MarshalAs(UnmanagedType.Bool)] public bool Delete; }
        /// <summary>
        /// Temp folder under the local application data folder; this property does not check that
        /// it exists.
        /// </summary>
        internal static string UserTemp { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"); } }
        /// <summary>
        /// Joins two 32-bit halves into one 64-bit value; casting the low half through uint stops
        /// its sign bit spreading into the high half.
        /// </summary>
        private static long FileTime(System.Runtime.InteropServices.ComTypes.FILETIME time) { return ((long)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime; }
        /// <summary>
        /// Same joining for the size: SizeHigh 1 and SizeLow 0 give 4294967296 bytes.
        /// </summary>
        private static long Size(Info info) { return ((long)info.SizeHigh << 32) | info.SizeLow; }
        /// <summary>
        /// A file qualifies only with no bit of the 0x415 mask set, exactly one link, at most
        /// 1073741824 bytes, and a last write more than seven days before now, compared as UTC file
        /// times.
        /// </summary>
        private static bool Eligible(Info info, DateTime now) { return (info.Attributes & 0x415u) == 0 && info.Links == 1 && Size(info) <= 1073741824 && FileTime(info.Modified) < now.AddDays(-7).ToFileTimeUtc(); }
        /// <summary>
        /// The stack makes the opens run from the root downward. Each handle joins the list before
        /// it is checked, so the catch disposes all of them, the failing one included, before
        /// rethrowing; on success the caller must dispose them.
        /// </summary>
        private static System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> HoldAncestors(string root) { var handles = new System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle>(); try { var parents = new Stack<string>(); for (var item = Path.GetFullPath(root); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item)) parents.Push(item); while (parents.Count > 0) { var handle = CreateFile(parents.Pop(), 0x80, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero); handles.Add(handle); Info info; if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info) || (info.Attributes & 0x0400) != 0) throw new IOException("Temporary folder links or unavailable paths are not supported."); } return handles; } catch { foreach (var item in handles) item.Dispose(); throw; } }
        /// <summary>
        /// Stops after 5000 entries or 500 candidates, skips files that fail to open or qualify,
        /// and releases ancestor handles in finally, even when enumeration throws.
        /// </summary>
        internal static System.Collections.Generic.List<TempCleanupCandidate> Scan(string root, DateTime now) { var list = new System.Collections.Generic.List<TempCleanupCandidate>(); if (!Directory.Exists(root)) return list; var handles = HoldAncestors(root); try { int count = 0; foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly)) { if (++count > 5000 || list.Count >= 500) break; var extension = Path.GetExtension(path); if (!extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".log", StringComparison.OrdinalIgnoreCase)) continue; using (var item = CreateFile(path, 0x80, 3, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero)) { Info info; if (item.IsInvalid || !GetFileInformationByHandle(item, out info) || !Eligible(info, now)) continue; list.Add(new TempCleanupCandidate { Path = Path.GetFullPath(path), Bytes = Size(info), Volume = info.Volume, High = info.High, Low = info.Low, Written = FileTime(info.Modified) }); } } } finally { foreach (var item in handles) item.Dispose(); } return list; }
        /// <summary>
        /// Files whose parent is not root or whose extension differs are refused. A file changed or
        /// replaced since Scan fails the field comparison and is kept; otherwise the Win32 result
        /// of setting the disposition is returned.
        /// </summary>
        internal static bool Delete(string root, TempCleanupCandidate candidate, DateTime now) { if (candidate == null || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(candidate.Path)), Path.GetFullPath(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false; var extension = Path.GetExtension(candidate.Path); if (!extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".log", StringComparison.OrdinalIgnoreCase)) return false; var handles = HoldAncestors(root); try { using (var item = CreateFile(candidate.Path, 0x00010000 | 0x80, 0, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero)) { Info info; if (item.IsInvalid || !GetFileInformationByHandle(item, out info) || !Eligible(info, now) || info.Volume != candidate.Volume || info.High != candidate.High || info.Low != candidate.Low || FileTime(info.Modified) != candidate.Written || Size(info) != candidate.Bytes) return false; var disposition = new Disposition { Delete = true }; return SetFileInformationByHandle(item, 4, ref disposition, (uint)Marshal.SizeOf(typeof(Disposition))); } } finally { foreach (var item in handles) item.Dispose(); } }
    }
}
