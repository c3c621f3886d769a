/*
 * Captures one monitor by copying its screen pixels with GDI+ into a single reusable 32-bit
 * bitmap. Every successful TryCapture returns that bitmap inside the same CapturedFrame object,
 * with no dirty rects. Initialize must succeed first: it resolves the monitor bounds and allocates
 * the bitmap and its Graphics, and those bounds later turn screen cursor coordinates into
 * frame-relative ones. With DrawCursor on, the cursor is painted into the pixels after each copy.
 * With it off, GetPendingCursorUpdate polls the cursor and reports only changes against the last
 * position, handle and visibility it saw.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// GDI+ <c>CopyFromScreen</c> backend. Fallback option and the safety net
    /// when DXGI hits an unsupported session (RDP / fullscreen-exclusive
    /// games). Cursor handling follows the same rule as the DXGI backend:
    /// it is composited when <see cref="DrawCursor"/> is on, and otherwise
    /// reported through <see cref="GetPendingCursorUpdate"/> for the viewer's
    /// local cursor overlay.
    /// </summary>
    public sealed class GdiCapturer : IScreenCapturer
    {
        /// <summary>
        /// One CapturedFrame instance is reused for every capture, so the next TryCapture
        /// overwrites the pixels a consumer was given.
        /// </summary>
        private readonly CapturedFrame _captured = new CapturedFrame();
        private Bitmap? _frame;
        private Graphics? _g;
        private Rectangle _bounds;
        private bool _disposed;

        /// <summary>
        /// These start at int.MinValue so the first cursor poll registers as a position change.
        /// </summary>
        private int _lastCurX = int.MinValue, _lastCurY = int.MinValue;
        private bool _lastCurVisible = true;
        private IntPtr _lastCurHandle = IntPtr.Zero;

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(out CURSORINFO pci);

        [DllImport("user32.dll")]
        private static extern IntPtr CopyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        private static extern bool DrawIconEx(IntPtr hdc, int xLeft, int yTop, IntPtr hIcon,
            int cxWidth, int cyHeight, int istepIfAniCur, IntPtr hbrFlickerFreeDraw, int diFlags);

        private const int CURSOR_SHOWING = 0x00000001;
        private const int DI_NORMAL = 0x0003;

        /// <summary>
        /// Mirrors the Win32 CURSORINFO layout; cbSize must hold its marshalled size before
        /// GetCursorInfo is called.
        /// </summary>
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        public string Name => "GDI";

        /// <summary>Composite the cursor into the frame. Off → the frame never
        /// carries a cursor and the viewer overlays one locally. The host sets
        /// this per session from the remote pointer mode.</summary>
        public bool DrawCursor { get; set; } = true;

        public Rectangle MonitorBounds => _bounds;

        public bool ProvidesCursor => !DrawCursor;

        public bool Initialize(int monitorIndex, out string? failReason)
        {
            failReason = null;
            try
            {
                _bounds = ResolveMonitorBounds(monitorIndex);
                if (_bounds.Width <= 0 || _bounds.Height <= 0)
                {
                    failReason = "invalid bounds";
                    return false;
                }
                // The bitmap and its Graphics are created once here and reused by every capture
                // until Dispose.
                _frame = new Bitmap(_bounds.Width, _bounds.Height, PixelFormat.Format32bppArgb);
                _g = Graphics.FromImage(_frame);
                _captured.Frame = _frame;
                _captured.DirtyRects = null;
                return true;
            }
            catch (Exception ex)
            {
                failReason = ex.Message;
                return false;
            }
        }

        public CaptureOutcome TryCapture(int timeoutMs, bool forceFrame, out CapturedFrame? frame)
        {
            frame = null;
            // Before Initialize succeeds or after Dispose, capture reports a transient error
            // instead of throwing.
            if (_disposed || _frame == null || _g == null) return CaptureOutcome.TransientError;

            try
            {
                // The source is the monitor's position in virtual-screen coordinates, which can be
                // negative for monitors left of or above the primary, and it is copied to the
                // bitmap's origin.
                _g.CopyFromScreen(_bounds.X, _bounds.Y, 0, 0, _bounds.Size, CopyPixelOperation.SourceCopy);
                if (DrawCursor) CompositeCursor(_g, _bounds);
                frame = _captured;
                return CaptureOutcome.Frame;
            }
            catch
            {
                return CaptureOutcome.TransientError;
            }
        }

        public CursorUpdate? GetPendingCursorUpdate()
        {
            if (DrawCursor || _disposed) return null;
            try
            {
                var ci = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
                if (!GetCursorInfo(out ci)) return null;

                bool visible = (ci.flags & CURSOR_SHOWING) != 0;
                int relX = ci.ptScreenPos.X - _bounds.X;
                int relY = ci.ptScreenPos.Y - _bounds.Y;

                // Position, shape handle and visibility are each compared with the last reported
                // state; null means nothing changed.
                bool pos = relX != _lastCurX || relY != _lastCurY;
                bool shape = ci.hCursor != _lastCurHandle;
                bool vis = visible != _lastCurVisible;
                if (!pos && !shape && !vis) return null;

                // State is recorded before the update is built, so each change is reported once.
                _lastCurX = relX;
                _lastCurY = relY;
                _lastCurVisible = visible;
                _lastCurHandle = ci.hCursor;

                // The pointer counts as visible only when it is shown and inside the monitor. For
                // example, a monitor at X=1920 with the pointer at screen X=1900 gives relX=-20
                // and Visible=false, while X still carries -20.
                return new CursorUpdate
                {
                    Visible = visible && relX >= 0 && relY >= 0
                              && relX < _bounds.Width && relY < _bounds.Height,
                    X = relX,
                    Y = relY,
                    ShapeChanged = shape,
                    ShapeId = CursorUpdateCodec.ClassifyCursor(ci.hCursor)
                };
            }
            catch
            {
                return null;
            }
        }

        // ---- Internals ----

        /// <summary>Resolves a monitor index to capture bounds.
        /// Index &lt; 0 or out of range → first screen.</summary>
        private static Rectangle ResolveMonitorBounds(int index)
        {
            try
            {
                var screens = Screen.AllScreens;
                if (screens != null && screens.Length > 0)
                {
                    if (index < 0 || index >= screens.Length) index = 0;
                    var b = screens[index].Bounds;
                    return new Rectangle(b.X, b.Y, b.Width, b.Height);
                }
            }
            catch { /* ignored */ }

            // If screen enumeration throws or finds no screens, the primary screen size at origin
            // 0,0 is used instead.
            return new Rectangle(0, 0,
                ScreenCaptureService.PrimaryScreenWidth,
                ScreenCaptureService.PrimaryScreenHeight);
        }

        private static void CompositeCursor(Graphics g, Rectangle captureBounds)
        {
            try
            {
                var ci = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
                if (!GetCursorInfo(out ci)) return;
                if ((ci.flags & CURSOR_SHOWING) == 0) return;

                // A copy of the cursor handle is drawn, and the finally destroys that copy, not
                // the system cursor.
                IntPtr hIcon = CopyIcon(ci.hCursor);
                if (hIcon == IntPtr.Zero) return;

                try
                {
                    int cx = ci.ptScreenPos.X - captureBounds.X;
                    int cy = ci.ptScreenPos.Y - captureBounds.Y;
                    if (cx < 0 || cy < 0 || cx > captureBounds.Width || cy > captureBounds.Height) return;

                    // GetHdc locks the Graphics for GDI drawing, and ReleaseHdc must run before
                    // the next CopyFromScreen can use it.
                    IntPtr hdc = g.GetHdc();
                    try { DrawIconEx(hdc, cx, cy, hIcon, 0, 0, 0, IntPtr.Zero, DI_NORMAL); }
                    finally { g.ReleaseHdc(hdc); }
                }
                finally { DestroyIcon(hIcon); }
            }
            catch { /* ignore cursor failures */ }
        }

        public void Dispose()
        {
            // Setting the flag first makes TryCapture and GetPendingCursorUpdate return early once
            // disposed.
            _disposed = true;
            try { _g?.Dispose(); } catch { /* ignored */ }
            try { _frame?.Dispose(); } catch { /* ignored */ }
            _g = null;
            _frame = null;
        }
    }
}
