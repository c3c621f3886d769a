/*
 * Shows a short expanding, fading ring at a normalized screen position. ShowPulse queues work onto
 * the WPF dispatcher, clamps the coordinates and places a borderless, transparent, topmost window
 * centred on the point. Once the window's native handle exists, it adds Win32 extended styles so
 * the window passes clicks through and never takes focus. The ring animates for 420 ms, and a
 * timer closes the window at 500 ms.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Briefly flashes a ring at a normalized screen position so a remote
    /// helper can see where an injected click landed.
    /// </summary>
    public static class ClickPulseService
    {
        /// <summary>
        /// Win32 index of the extended window style, plus the flags OR'ed into it in the Loaded
        /// handler below.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Fire-and-forget ring at a normalized screen position; the window
        /// is transparent, IsHitTestVisible=false, focusless and flagged click-through + tool-window.
        /// </summary>
        public static void ShowPulse(double xNorm, double yNorm)
        {
            try
            {
                // BeginInvoke queues the work on the UI thread and returns at once, so callers on
                // any thread are not blocked; with no current Application, nothing is shown.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Clamp to the normalized range.
                        if (xNorm < 0) xNorm = 0;
                        if (xNorm > 1) xNorm = 1;
                        if (yNorm < 0) yNorm = 0;
                        if (yNorm > 1) yNorm = 1;

                        // Only the primary screen is used; 0..1 maps across its width and height
                        // in WPF units, the same units as Window.Left and Top.
                        var screenW = SystemParameters.PrimaryScreenWidth;
                        var screenH = SystemParameters.PrimaryScreenHeight;
                        var px = xNorm * screenW;
                        var py = yNorm * screenH;
                        // Example: xNorm 0.25 on a 1920-wide screen gives px 480, so Left is 420
                        // and the 120-unit window is centred on the point.
                        var size = 120.0;

                        var win = new Window
                        {
                            WindowStyle = WindowStyle.None,
                            AllowsTransparency = true,
                            Background = Brushes.Transparent,
                            ShowInTaskbar = false,
                            Topmost = true,
                            ShowActivated = false,
                            IsHitTestVisible = false,
                            Width = size,
                            Height = size,
                            Left = px - size / 2,
                            Top = py - size / 2,
                            ResizeMode = ResizeMode.NoResize,
                        };

                        // Once the native HWND exists, make it fully inert: click-through,
                        // focusless, and kept off the taskbar / Alt-Tab via tool-window.
                        win.Loaded += (s, e) =>
                        {
                            try
                            {
                                var hwnd = new System.Windows.Interop.WindowInteropHelper(win).Handle;
                                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                                // The new flags are OR'ed onto the existing extended style so that
                                // WPF's own flags are kept.
                                SetWindowLong(hwnd, GWL_EXSTYLE,
                                    exStyle | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
                            }
                            catch { /* best effort; the window is cosmetic */ }
                        };

                        // The ring starts at 16 units, centred in the grid, and grows to fill the
                        // window.
                        var ring = new Ellipse
                        {
                            Stroke = new SolidColorBrush(Color.FromArgb(255, 0x4D, 0xD0, 0xE1)),
                            StrokeThickness = 4.0,
                            Fill = Brushes.Transparent,
                            Width = 16,
                            Height = 16,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        };

                        var host = new Grid { Background = Brushes.Transparent };
                        host.Children.Add(ring);
                        win.Content = host;
                        win.Show();

                        // One animation drives both Width and Height, so the ring stays circular
                        // as it grows from 16 to the window size.
                        var grow = new DoubleAnimation
                        {
                            From = 16,
                            To = size,
                            Duration = TimeSpan.FromMilliseconds(420),
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        };
                        var fade = new DoubleAnimation
                        {
                            From = 1.0,
                            To = 0.0,
                            Duration = TimeSpan.FromMilliseconds(420),
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        };
                        ring.BeginAnimation(FrameworkElement.WidthProperty, grow);
                        ring.BeginAnimation(FrameworkElement.HeightProperty, grow);
                        ring.BeginAnimation(UIElement.OpacityProperty, fade);

                        // The timer fires 80 ms after both 420 ms animations end, so the window
                        // closes only after the ring has fully faded.
                        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                        timer.Tick += (s, e) =>
                        {
                            // Stopping first keeps the timer from ticking again and closing a
                            // window that is already closed.
                            try { timer.Stop(); win.Close(); }
                            catch { /* best effort */ }
                        };
                        timer.Start();
                    }
                    catch { /* best effort; this is a cosmetic overlay */ }
                }));
            }
            catch { /* best effort; never propagate */ }
        }
    }
}
