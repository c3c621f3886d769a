using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Quarivio.Themes;

/// <summary>
/// Keeps a Normal-state Window, including its title bar, inside the working
/// area of its monitor (or the monitor under the cursor when the Window has no
/// handle yet), with a 6 DIP margin on each side. The Window's MaxWidth/MaxHeight
/// and MinWidth/MinHeight are derived from that area and its declared limits.
/// Later monitor, DPI, or work-area changes recompute the fit. Existing sizes
/// are kept when they fit.
/// </summary>
internal static class WindowBounds
{
    /// <summary>
    /// Margin in DIPs kept between the window and each edge of the work area; for a 1920-wide work
    /// area the usable width is 1908.
    /// </summary>
    private const double EdgeMargin = 6;
    /// <summary>
    /// Weak keys, so the state never keeps a Window alive; OnClosed removes the entry earlier than
    /// that.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, AttachmentState> AttachmentStates =
        new ConditionalWeakTable<Window, AttachmentState>();

    private sealed class AttachmentState
    {
        /// <summary>
        /// The limits declared before the first fit, so every refit starts from them rather than
        /// from values clamped for an earlier monitor.
        /// </summary>
        internal readonly double DeclaredMaxWidth;
        internal readonly double DeclaredMaxHeight;
        internal readonly double DeclaredMinWidth;
        internal readonly double DeclaredMinHeight;
        internal bool IsAttached;
        internal bool FitPending;
        internal string MonitorKey;

        internal AttachmentState(Window window)
        {
            DeclaredMaxWidth = window.MaxWidth;
            DeclaredMaxHeight = window.MaxHeight;
            DeclaredMinWidth = window.MinWidth;
            DeclaredMinHeight = window.MinHeight;
        }
    }

    /// <summary>
    /// Attaches the fit sequence once per Window. Source initialization corrects
    /// startup placement, Loaded covers visual-state growth, DpiChanged, a
    /// LocationChanged to a different monitor and a return to Normal state
    /// recompute the fit, and Closed releases the per-instance attachment.
    /// </summary>
    internal static void Attach(Window window)
    {
        if (window == null) return;

        AttachmentState state = AttachmentStates.GetValue(
            window, value => new AttachmentState(value));
        // Repeated Attach calls on the same Window subscribe its handlers only once.
        if (state.IsAttached) return;

        state.IsAttached = true;
        window.SourceInitialized += OnSourceInitialized;
        window.Loaded += OnLoaded;
        window.DpiChanged += OnDpiChanged;
        window.LocationChanged += OnLocationChanged;
        window.StateChanged += OnStateChanged;
        window.Closed += OnClosed;
    }

    /// <summary>
    /// Constrains a Normal-state Window to the logical-DIP work area of its
    /// monitor. MaxWidth and MaxHeight are limited to that area less the
    /// margins; MinWidth and MinHeight are then limited to the new maximums.
    /// When SizeToContent is Manual, the current or declared size is limited to
    /// the available area. The Window is then placed inside the work area.
    /// Maximized and minimized Windows are left alone.
    /// </summary>
    internal static void FitToVisibleWorkArea(Window window)
    {
        if (window == null || window.WindowState != WindowState.Normal) return;

        AttachmentState state = AttachmentStates.GetValue(
            window, value => new AttachmentState(value));
        Forms.Screen screen = ScreenFor(window);
        Rect workArea = GetWorkAreaInDips(window, screen);
        // Without a usable work area the window is left untouched rather than being clamped to
        // nothing.
        if (workArea.IsEmpty || workArea.Width <= 0 || workArea.Height <= 0) return;
        // Stored so that OnLocationChanged does not schedule another fit for the monitor that was
        // just fitted.
        state.MonitorKey = MonitorKey(screen);

        const double MinimumUsableDimension = 1;
        // Floors at 1 DIP so a work area narrower than both margins still gives a positive size.
        double availableWidth = Math.Max(MinimumUsableDimension, workArea.Width - (EdgeMargin * 2));
        double availableHeight = Math.Max(MinimumUsableDimension, workArea.Height - (EdgeMargin * 2));

        window.MaxWidth = ConstrainMaximum(state.DeclaredMaxWidth, availableWidth);
        window.MaxHeight = ConstrainMaximum(state.DeclaredMaxHeight, availableHeight);
        // Minimums are applied after maximums, so a declared MinWidth larger than the monitor
        // cannot exceed MaxWidth.
        window.MinWidth = ConstrainMinimum(state.DeclaredMinWidth, window.MaxWidth);
        window.MinHeight = ConstrainMinimum(state.DeclaredMinHeight, window.MaxHeight);

        // The rendered size is preferred; before layout, the declared Width is used, and the
        // available size when Width is NaN or Auto.
        double fitWidth = PositiveFinite(window.ActualWidth)
            ? Math.Min(window.ActualWidth, availableWidth)
            : Math.Min(PositiveFinite(window.Width) ? window.Width : availableWidth, availableWidth);
        double fitHeight = PositiveFinite(window.ActualHeight)
            ? Math.Min(window.ActualHeight, availableHeight)
            : Math.Min(PositiveFinite(window.Height) ? window.Height : availableHeight, availableHeight);
        // With SizeToContent set, writing Width or Height would switch it to Manual, so only the
        // position is adjusted.
        if (window.SizeToContent == SizeToContent.Manual)
        {
            window.Width = fitWidth;
            window.Height = fitHeight;
        }

        // A NaN Left or Top, meaning no position yet, centers the window in the work area.
        double preferredLeft = Finite(window.Left)
            ? window.Left
            : workArea.Left + ((workArea.Width - fitWidth) / 2);
        double preferredTop = Finite(window.Top)
            ? window.Top
            : workArea.Top + ((workArea.Height - fitHeight) / 2);
        // The Max is applied last, so a window too large for the area is pinned at the left and
        // top margin and the title bar stays reachable.
        window.Left = Math.Max(
            workArea.Left + EdgeMargin,
            Math.Min(preferredLeft, workArea.Right - EdgeMargin - fitWidth)
        );
        window.Top = Math.Max(
            workArea.Top + EdgeMargin,
            Math.Min(preferredTop, workArea.Bottom - EdgeMargin - fitHeight)
        );
    }

    /// <summary>
    /// Converts the monitor working area from device pixels to logical DIPs,
    /// the coordinate space of Window.ActualWidth, Window.ActualHeight,
    /// Window.Top and Window.Left. The transform comes from the Window's
    /// presentation source, else from its DPI; if neither is available the
    /// device-pixel area is returned unchanged.
    /// </summary>
    internal static Rect GetWorkAreaInDips(Window window)
    {
        return GetWorkAreaInDips(window, ScreenFor(window));
    }

    internal static Rect GetWorkAreaInDips(Window window, Forms.Screen screen)
    {
        if (screen == null) return Rect.Empty;

        var area = screen.WorkingArea;
        Matrix transformFromDevice = Matrix.Identity;
        try
        {
            PresentationSource source = window == null
                ? null
                : PresentationSource.FromVisual(window);
            if (source?.CompositionTarget != null)
            {
                // TransformFromDevice maps device pixels to DIPs; at 150% scaling a 1920-pixel
                // width becomes 1280 DIPs.
                transformFromDevice = source.CompositionTarget.TransformFromDevice;
            }
            else if (window != null)
            {
                DpiScale dpi = VisualTreeHelper.GetDpi(window);
                if (dpi.DpiScaleX > 0 && dpi.DpiScaleY > 0)
                {
                    transformFromDevice = new Matrix(
                        1 / dpi.DpiScaleX,
                        0,
                        0,
                        1 / dpi.DpiScaleY,
                        0,
                        0);
                }
            }
        }
        catch
        {
        }

        Point topLeft = transformFromDevice.Transform(new Point(area.Left, area.Top));
        var bottomRight = transformFromDevice.Transform(new Point(area.Right, area.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    internal static double ConstrainMaximum(double declaredMaximum, double usableDimension)
    {
        // A non-positive or non-finite area still gives a maximum of 1 instead of NaN or zero.
        if (!PositiveFinite(usableDimension)) return 1;
        // NaN, infinity (WPF's default MaxWidth) or 0 means no declared limit, so the usable size
        // applies.
        if (!PositiveFinite(declaredMaximum)) return usableDimension;
        return Math.Min(declaredMaximum, usableDimension);
    }

    internal static double ConstrainMinimum(double declaredMinimum, double constrainedMaximum)
    {
        if (!PositiveFinite(constrainedMaximum)) return 0;
        // A missing or non-positive declared minimum becomes 0.
        if (!PositiveFinite(declaredMinimum)) return 0;
        return Math.Min(declaredMinimum, constrainedMaximum);
    }

    private static void OnClosed(object sender, EventArgs e)
    {
        var window = sender as Window;
        if (window == null) return;

        // Detach all handlers and release the per-window state.
        window.SourceInitialized -= OnSourceInitialized;
        window.Loaded -= OnLoaded;
        window.DpiChanged -= OnDpiChanged;
        window.LocationChanged -= OnLocationChanged;
        window.StateChanged -= OnStateChanged;
        window.Closed -= OnClosed;
        AttachmentStates.Remove(window);
    }

    private static void OnSourceInitialized(object sender, EventArgs e)
    {
        FitToVisibleWorkArea(sender as Window);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        FitToVisibleWorkArea(sender as Window);
    }

    private static void OnDpiChanged(object sender, DpiChangedEventArgs e)
    {
        ScheduleFit(sender as Window);
    }

    /// <summary>
    /// WPF reports a location change while a user drags or moves the window,
    /// including onto another display. A refit is scheduled only when the
    /// monitor identity or its work-area geometry changes, so a drag across
    /// one monitor does not refit on every location notification.
    /// </summary>
    private static void OnLocationChanged(object sender, EventArgs e)
    {
        var window = sender as Window;
        if (window == null || window.WindowState != WindowState.Normal) return;

        AttachmentState state;
        if (!AttachmentStates.TryGetValue(window, out state)) return;

        string monitorKey = MonitorKey(ScreenFor(window));
        // An empty key means no screen was resolved; the stored key is left as it was.
        if (string.IsNullOrEmpty(monitorKey)) return;
        if (string.Equals(monitorKey, state.MonitorKey, StringComparison.Ordinal)) return;

        state.MonitorKey = monitorKey;
        ScheduleFit(window);
    }

    private static void OnStateChanged(object sender, EventArgs e)
    {
        var window = sender as Window;
        if (window != null && window.WindowState == WindowState.Normal)
        {
            ScheduleFit(window);
        }
    }

    /// <summary>
    /// Defers the fit to a Loaded-priority dispatcher pass so that layout can
    /// settle first. Only one deferred fit per Window is pending at a time.
    /// </summary>
    private static void ScheduleFit(Window window)
    {
        if (window == null || window.Dispatcher == null || window.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        AttachmentState state = AttachmentStates.GetValue(
            window, value => new AttachmentState(value));
        // Extra DPI, move and state notifications before the queued fit runs are dropped, because
        // that fit will read the latest geometry.
        if (state.FitPending) return;

        state.FitPending = true;
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Reset before the fit runs, so a change the fit causes can schedule a new one.
            state.FitPending = false;
            if (!window.Dispatcher.HasShutdownStarted) FitToVisibleWorkArea(window);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Resolves the monitor for the Window's HWND. `Screen.FromHandle` returns
    /// the nearest display when the window is not on any. A window without a
    /// handle uses `Screen.FromPoint` on the mouse-cursor location.
    /// </summary>
    private static Forms.Screen ScreenFor(Window window)
    {
        IntPtr handle = window == null
            ? IntPtr.Zero
            : new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return Forms.Screen.FromPoint(Forms.Cursor.Position);
        }
        return Forms.Screen.FromHandle(handle);
    }

    private static string MonitorKey(Forms.Screen screen)
    {
        if (screen == null) return string.Empty;
        var area = screen.WorkingArea;
        // Key made of the device name and the work-area rectangle, so a taskbar or resolution
        // change on the same monitor also counts as a change.
        return (screen.DeviceName ?? string.Empty) + "|"
            + area.Left.ToString() + "," + area.Top.ToString() + ","
            + area.Width.ToString() + "," + area.Height.ToString();
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static bool PositiveFinite(double value)
    {
        return Finite(value) && value > 0;
    }
}
