using System.Runtime.InteropServices;

namespace Quarivio.Core.Remote
{
    /// <summary>Primary-screen size in physical pixels, for capture bounds when screen
    /// enumeration is unavailable.</summary>
    public static class ScreenCaptureService
    {
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        public static int PrimaryScreenWidth => GetSystemMetrics(SM_CXSCREEN);

        public static int PrimaryScreenHeight => GetSystemMetrics(SM_CYSCREEN);
    }
}
