/*
 * Checks three path classifiers in SystemSafelist against fixed Windows and Program Files roots,
 * each theory row giving one path and the verdict it expects. A critical system image must be a
 * listed file under the Windows root, reached by an absolute local path, whatever its case, slash
 * direction or \\?\ prefix. Protected paths cover the Windows tree except some user-writable
 * folders. A developer tool must be an executable inside a recognised install folder under one of
 * the Program Files roots.
 */
using Quarivio.Core;
using Xunit;

namespace Quarivio.Tests.Infra
{
    public class SystemSafelistTests
    {
        /// <summary>
        /// The roots are passed into every call, so each expected verdict is written against
        /// C:\Windows and the two Program Files folders.
        /// </summary>
        private const string Windows = @"C:\Windows";
        private static readonly string[] ProgramFiles = { @"C:\Program Files", @"C:\Program Files (x86)" };

        /// <summary>
        /// The false rows cover an unlisted name in the drivers folder, a listed name in SysWOW64
        /// or a user folder, a .. walk out of the Windows tree, an alternate data stream suffix, a
        /// UNC share and a relative path.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Windows\System32\lsass.exe", true)]
        [InlineData(@"c:/windows/system32/LSASS.EXE", true)]
        [InlineData(@"\\?\C:\Windows\System32\winload.efi", true)]
        [InlineData(@"C:\Windows\System32\drivers\ntfs.sys", true)]
        [InlineData(@"C:\Windows\explorer.exe", true)]
        [InlineData(@"C:\Windows\System32\drivers\evil.sys", false)]
        [InlineData(@"C:\Windows\SysWOW64\lsass.exe", false)]
        [InlineData(@"C:\Users\a\Downloads\lsass.exe", false)]
        [InlineData(@"C:\Windows\System32\..\..\Users\a\lsass.exe", false)]
        [InlineData(@"C:\Windows\System32\lsass.exe:payload", false)]
        [InlineData(@"\\host\share\Windows\System32\lsass.exe", false)]
        [InlineData(@"Windows\System32\lsass.exe", false)]
        public void CriticalImagesAreOnlyTheRealOnes(string path, bool critical)
        {
            Assert.Equal(critical, SystemSafelist.IsCriticalSystemImagePath(path, Windows));
        }

        /// <summary>
        /// C:\WindowsApps begins with the same text as C:\Windows but is expected to fall outside
        /// it, so the root has to match on whole path segments.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Windows\System32\imm32.dll", true)]
        [InlineData(@"C:\Windows\WinSxS\amd64_x\comctl32.dll", true)]
        [InlineData(@"C:\Windows\notepad.exe", true)]
        [InlineData(@"C:\Windows\System32\Tasks\Updater\run.exe", false)]
        [InlineData(@"C:\Windows\System32\spool\drivers\color\x.exe", false)]
        [InlineData(@"C:\Windows\Temp\x.exe", false)]
        [InlineData(@"C:\WindowsApps\x.exe", false)]
        public void ProtectedPathsExcludeUserWritableCorners(string path, bool protectedPath)
        {
            Assert.Equal(protectedPath, SystemSafelist.IsProtectedPath(path, Windows));
        }

        /// <summary>
        /// A matching folder name is not enough on its own: the same folder under Downloads fails,
        /// a text file inside the real folder fails, and a folder whose name only begins with the
        /// same letters fails.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Program Files\Microsoft Visual Studio\2022\Community\Common7\IDE\devenv.exe", true)]
        [InlineData(@"C:\Program Files (x86)\Windows Kits\10\bin\x64\signtool.exe", true)]
        [InlineData(@"C:\Program Files\Git\cmd\git.exe", true)]
        [InlineData(@"C:\Program Files\Git\README.txt", false)]
        [InlineData(@"C:\Users\a\Downloads\Git\git.exe", false)]
        [InlineData(@"C:\Program Files\Gitlab\git.exe", false)]
        public void DeveloperToolsAreRecognisedByInstallFolder(string path, bool tool)
        {
            Assert.Equal(tool, SystemSafelist.IsKnownDeveloperTool(path, ProgramFiles));
        }
    }
}
