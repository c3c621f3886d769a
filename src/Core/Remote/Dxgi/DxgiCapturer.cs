/*
 * Captures one monitor through DXGI Desktop Duplication into a CPU-side BGRA bitmap, and reports
 * changed regions and cursor state for each frame. Initialize must succeed before TryCapture
 * yields frames. It finds the matching output through FindOutput, creates a D3D11 device on that
 * output's adapter, opens duplication, and allocates a staging texture plus an unmanaged pixel
 * buffer wrapped by a Bitmap. Each TryCapture acquires a frame, gathers cursor data through
 * CollectCursor, copies the GPU image into staging, reads move and dirty rectangles through
 * ReadFrameRects, then copies only the changed rows into the shared buffer. Every Frame outcome
 * hands back the same CapturedFrame, whose pixels the next capture overwrites. Static fields
 * shared by all instances record permanent disablement and a retry cooldown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Quarivio.Core.Remote.Dxgi
{
    /// <summary>
    /// Desktop Duplication API screen source. Captures the active output of the
    /// interactive (user) desktop as BGRA frames with per-frame dirty rectangles and
    /// hardware cursor metadata.
    /// </summary>
    public sealed class DxgiCapturer : IScreenCapturer, IDisposable
    {
        /// <summary>
        /// ReadFrameRects counts each move rect twice (destination and source) plus each dirty
        /// rect, so 100 moves and 57 dirty rects give 257 entries, which exceeds this limit.
        /// </summary>
        private const int MaxDirtyRects = 256;   // above this -> full dirty

        // Permanent disables persist only for hard structural failures;
        // environmental/transient ones use a time cooldown so bad luck doesn't
        // lock the whole process out of DXGI forever.
        private static volatile bool _permanentlyDisabled;
        /// <summary>
        /// Deadline in Environment.TickCount64 milliseconds, read and written through Interlocked
        /// so the 64-bit value is atomic across threads. The initial 0 is below any tick count, so
        /// no cooldown applies until NoteInitFailure runs.
        /// </summary>
        private static long _cooldownUntilMs;

        /// <summary>
        /// COM references held until Dispose; FindOutput sets _adapter and _output, and Initialize
        /// creates the device on that same adapter.
        /// </summary>
        private IDXGIFactory1 _factory;
        private IDXGIAdapter _adapter;
        private IDXGIOutput _output;
        private IDXGIOutput1 _output1;
        private IDXGIOutputDuplication _dup;
        private ID3D11Device _device;
        private ID3D11DeviceContext _context;
        private ID3D11Texture2D _staging;
        /// <summary>
        /// Unmanaged pixel store with a stride of _w*4 bytes. _frameBitmap wraps it directly, so
        /// Dispose releases the bitmap before freeing this memory.
        /// </summary>
        private IntPtr _cpuFrame;
        private Bitmap _frameBitmap;
        private int _w, _h;
        private Rectangle _bounds;
        /// <summary>
        /// False until the buffer holds a full image, from the GDI seed or the first full DXGI
        /// copy. While false, a frame is copied whole and forced resends are refused.
        /// </summary>
        private bool _haveFrame;
        /// <summary>
        /// Counts failures in a row from AcquireNextFrame and Map; a successful acquire resets it.
        /// </summary>
        private int _consecErrors;
        private bool _disposed;

        /// <summary>
        /// Cheap precheck that never touches D3D: permanent flag, Windows 8 or later, and no remote
        /// session. Probe exceptions are swallowed, so it errs toward true, and it ignores the
        /// cooldown.
        /// </summary>
        public static bool IsLikelySupported
        {
            get
            {
                if (_permanentlyDisabled) return false;
                try
                {
                    if (Environment.OSVersion.Version < new Version(6, 2)) return false; // Win8+
                    if (SystemInformation.TerminalServerSession) return false;           // RDP/Parsec
                }
                catch { }
                return true;
            }
        }

        /// <summary>True while the environmental-failure cooldown is in effect.</summary>
        public static bool IsCoolingDown => Environment.TickCount64 < Interlocked.Read(ref _cooldownUntilMs);

        /// <summary>Environmental failure (access denied right now, duplication limit,
        /// transient session issue): GDI for a bounded window, then retry DXGI.</summary>
        public static void NoteInitFailure(string why)
        {
            // Reasons containing "unsupported" or "not-available" get 30 s, and everything else
            // gets 5 s. For example, "access denied (secure desktop)" yields 5000 ms.
            int cooldownMs = why != null && (why.Contains("unsupported") || why.Contains("not-available")) ? 30000 : 5000;
            // Exchange overwrites rather than extends, so the latest failure alone sets the
            // deadline.
            Interlocked.Exchange(ref _cooldownUntilMs, Environment.TickCount64 + cooldownMs);
            RemoteDiag.WarnThrottled("Capture", "dxgi-init", "DXGI unavailable (" + (why ?? "?") + "); GDI fallback, retry in " + (cooldownMs / 1000) + "s", 5);
        }

        /// <summary>Hard structural failure (missing D3D11 DLL / entry point):
        /// permanent — this machine/process can never do DXGI.</summary>
        private static void NotePermanentlyDisabled(string why)
        {
            // Nothing in this class clears the flag, so it lasts for the rest of the process.
            _permanentlyDisabled = true;
            RemoteDiag.Warn("Capture", "DXGI permanently disabled: " + why);
        }

        public string Name => "DXGI";

        public Rectangle MonitorBounds => _bounds;

        public bool ProvidesCursor => true;

        public bool DrawCursor { get; set; }

        /// <summary>
        /// Returns false with a short failReason on any failure. Only a missing DLL or entry point
        /// also disables DXGI permanently. An out-of-range monitorIndex falls back to screen 0.
        /// </summary>
        public bool Initialize(int monitorIndex, out string failReason)
        {
            failReason = null;
            try
            {
                Guid iid = DxgiInterop.IID_IDXGIFactory1;
                int hr = DxgiInterop.CreateDXGIFactory1(ref iid, out object fac);
                if (hr != 0) { failReason = "factory hr=0x" + hr.ToString("X8"); return false; }
                _factory = (IDXGIFactory1)fac;

                // If screen enumeration throws or finds nothing, both stay empty and FindOutput
                // takes the first attached output.
                string wantDevice = null;
                Rectangle wantBounds = Rectangle.Empty;
                try
                {
                    Screen[] s = Screen.AllScreens;
                    if (s != null && s.Length > 0)
                    {
                        if (monitorIndex < 0 || monitorIndex >= s.Length) monitorIndex = 0;
                        wantDevice = s[monitorIndex].DeviceName;
                        Rectangle b = s[monitorIndex].Bounds;
                        wantBounds = new Rectangle(b.X, b.Y, b.Width, b.Height);
                    }
                }
                catch { }

                if (!FindOutput(wantDevice, wantBounds, out DxgiInterop.DXGI_OUTPUT_DESC outDesc))
                { failReason = "output not found"; return false; }
                // The copy loops in TryCapture do no rotation, so only unrotated outputs are
                // accepted.
                if (outDesc.Rotation != DxgiInterop.DXGI_MODE_ROTATION_IDENTITY &&
                    outDesc.Rotation != DxgiInterop.DXGI_MODE_ROTATION_UNSPECIFIED)
                { failReason = "rotated output"; return false; }

                _bounds = new Rectangle(outDesc.DesktopCoordinates.Left, outDesc.DesktopCoordinates.Top,
                    outDesc.DesktopCoordinates.Right - outDesc.DesktopCoordinates.Left,
                    outDesc.DesktopCoordinates.Bottom - outDesc.DesktopCoordinates.Top);
                if (_bounds.Width <= 0 || _bounds.Height <= 0) { failReason = "invalid bounds"; return false; }

                // Device on the same adapter as the duplicated output.
                hr = DxgiInterop.D3D11CreateDevice(_adapter, DxgiInterop.D3D_DRIVER_TYPE_UNKNOWN, IntPtr.Zero,
                    0, IntPtr.Zero, 0,
                    DxgiInterop.D3D11_SDK_VERSION, out _device, out _, out _context);
                if (hr != 0) { failReason = "device hr=0x" + hr.ToString("X8"); return false; }

                _output1 = (IDXGIOutput1)_output;
                hr = _output1.DuplicateOutput(_device, out _dup);
                if (hr != 0) { failReason = MapDuplicateError(hr); return false; }

                _dup.GetDesc(out DxgiInterop.DXGI_OUTDUPL_DESC dupDesc);
                if (dupDesc.ModeDesc.Format != DxgiInterop.DXGI_FORMAT_B8G8R8A8_UNORM)
                { failReason = "unsupported scanout format " + dupDesc.ModeDesc.Format; return false; }

                // Bounds keep the desktop origin but take the duplicated mode's size, so the
                // bitmap, staging texture and MonitorBounds all agree.
                _w = (int)dupDesc.ModeDesc.Width; _h = (int)dupDesc.ModeDesc.Height;
                if (_w != _bounds.Width || _h != _bounds.Height)
                    _bounds = new Rectangle(_bounds.X, _bounds.Y, _w, _h);

                // CPU-readable texture of the same size and format as the duplicated image, so
                // CopyResource and Map can use it.
                var desc = new DxgiInterop.D3D11_TEXTURE2D_DESC
                {
                    Width = (uint)_w, Height = (uint)_h, MipLevels = 1, ArraySize = 1,
                    Format = DxgiInterop.DXGI_FORMAT_B8G8R8A8_UNORM,
                    SampleDesc = new DxgiInterop.DXGI_SAMPLE_DESC { Count = 1, Quality = 0 },
                    Usage = DxgiInterop.D3D11_USAGE_STAGING,
                    BindFlags = 0,
                    CPUAccessFlags = DxgiInterop.D3D11_CPU_ACCESS_READ,
                    MiscFlags = 0,
                };
                hr = _device.CreateTexture2D(ref desc, IntPtr.Zero, out _staging);
                if (hr != 0) { failReason = "staging hr=0x" + hr.ToString("X8"); return false; }

                // For example, 1920x1080 gives 8,294,400 bytes. The stride here matches dstPitch
                // in TryCapture, and Format32bppArgb lays bytes out in B,G,R,A order, matching the
                // scanout format.
                _cpuFrame = Marshal.AllocHGlobal(_w * 4 * _h);
                _frameBitmap = new Bitmap(_w, _h, _w * 4, PixelFormat.Format32bppArgb, _cpuFrame);
                _captured.Frame = _frameBitmap;

                // Seed the frame via GDI so the very first encoded frame has content.
                try
                {
                    // If the GDI copy fails, _haveFrame stays false and the first DXGI frame is
                    // copied in full instead.
                    using (var g = Graphics.FromImage(_frameBitmap))
                        g.CopyFromScreen(_bounds.X, _bounds.Y, 0, 0, new Size(_w, _h), CopyPixelOperation.SourceCopy);
                    _haveFrame = true;
                }
                catch { }

                RemoteDiag.Info("Capture", "DXGI duplication active: " + _w + "x" + _h + " on " + (wantDevice ?? "?"));
                return true;
            }
            catch (DllNotFoundException ex) { NotePermanentlyDisabled(ex.Message); failReason = "d3d11 missing"; return false; }
            catch (EntryPointNotFoundException ex) { NotePermanentlyDisabled(ex.Message); failReason = "d3d11 entrypoint missing"; return false; }
            catch (InvalidCastException ex) { failReason = "unsupported (QI failed: " + ex.Message + ")"; return false; }
            catch (Exception ex) { failReason = ex.Message; return false; }
        }

        /// <summary>
        /// The "unsupported" and "not-available" wording matches the substrings NoteInitFailure
        /// tests for its longer cooldown.
        /// </summary>
        private static string MapDuplicateError(int hr)
        {
            switch (hr)
            {
                case DxgiInterop.E_ACCESSDENIED: return "access denied (secure desktop)";
                case DxgiInterop.DXGI_ERROR_UNSUPPORTED: return "unsupported";
                case DxgiInterop.DXGI_ERROR_NOT_CURRENTLY_AVAILABLE: return "not-available (duplication limit)";
                case DxgiInterop.DXGI_ERROR_SESSION_DISCONNECTED: return "session disconnected";
                default: return "duplicate hr=0x" + hr.ToString("X8");
            }
        }

        /// <summary>
        /// Walks adapters and their outputs in order, skipping outputs not attached to the desktop.
        /// The first match wins: by device name (case-insensitive, trailing NULs trimmed), by exact
        /// bounds, or any attached output when neither is wanted. The matched adapter and output
        /// stay in fields unreleased, while each rejected output and each adapter without a match
        /// is released.
        /// </summary>
        private bool FindOutput(string wantedName, Rectangle wantedBounds, out DxgiInterop.DXGI_OUTPUT_DESC matched)
        {
            matched = default(DxgiInterop.DXGI_OUTPUT_DESC);
            uint iAdapter = 0;
            while (true)
            {
                int hr = _factory.EnumAdapters(iAdapter, out IDXGIAdapter adapter);
                // Any failing HRESULT or null adapter ends the walk, not only
                // DXGI_ERROR_NOT_FOUND.
                if (hr == DxgiInterop.DXGI_ERROR_NOT_FOUND || hr != 0 || adapter == null) break;
                uint iOut = 0;
                while (true)
                {
                    hr = adapter.EnumOutputs(iOut, out IDXGIOutput output);
                    if (hr == DxgiInterop.DXGI_ERROR_NOT_FOUND || hr != 0 || output == null) break;
                    if (output.GetDesc(out DxgiInterop.DXGI_OUTPUT_DESC od) == 0 && od.AttachedToDesktop != 0)
                    {
                        Rectangle ob = new Rectangle(od.DesktopCoordinates.Left, od.DesktopCoordinates.Top,
                            od.DesktopCoordinates.Right - od.DesktopCoordinates.Left,
                            od.DesktopCoordinates.Bottom - od.DesktopCoordinates.Top);
                        // The device name comes from a fixed-length buffer padded with NULs, hence
                        // the trim before comparing.
                        bool nameMatch = wantedName != null && string.Equals(od.DeviceNameString?.TrimEnd('\0'), wantedName, StringComparison.OrdinalIgnoreCase);
                        bool boundsMatch = wantedBounds != Rectangle.Empty && ob == wantedBounds;
                        if (nameMatch || boundsMatch || (wantedName == null && wantedBounds == Rectangle.Empty))
                        {
                            _adapter = adapter; _output = output; matched = od; return true;
                        }
                    }
                    Marshal.ReleaseComObject(output);
                    iOut++;
                }
                Marshal.ReleaseComObject(adapter);
                iAdapter++;
            }
            return false;
        }

        private readonly CapturedFrame _captured = new CapturedFrame();
        /// <summary>
        /// The int.MinValue sentinel guarantees the first mouse update differs and produces a
        /// cursor update.
        /// </summary>
        private int _curX = int.MinValue, _curY = int.MinValue;
        private bool _curVisible = true;
        /// <summary>
        /// Holds only the latest update, so an unread one is replaced by the next.
        /// </summary>
        private CursorUpdate _pendingCursor;
        private int _hotX, _hotY;

        /// <summary>
        /// The timeout is clamped to 0..100 ms, so 500 becomes 100 and -1 becomes 0. Frame means
        /// the buffer is current, NoChange means nothing new, and Reinitialize asks the caller to
        /// rebuild the capturer.
        /// </summary>
        public unsafe CaptureOutcome TryCapture(int timeoutMs, bool forceFrame, out CapturedFrame frame)
        {
            frame = null;
            if (_disposed || _dup == null) return CaptureOutcome.TransientError;  // re-init, not HardFail

            int hr = _dup.AcquireNextFrame((uint)Math.Max(0, Math.Min(timeoutMs, 100)),
                out DxgiInterop.DXGI_OUTDUPL_FRAME_INFO info, out object resObj);
            if (hr == DxgiInterop.DXGI_ERROR_WAIT_TIMEOUT)
            {
                // A forced request re-sends the previous image only when one exists.
                if (forceFrame && _haveFrame)
                {
                    // Reliability re-send: same frame again with no dirty metadata.
                    _captured.DirtyRects = null;
                    frame = _captured;
                    return CaptureOutcome.Frame;
                }
                return CaptureOutcome.NoChange;
            }
            if (hr == DxgiInterop.DXGI_ERROR_ACCESS_LOST) return CaptureOutcome.Reinitialize;
            if (hr != 0)
            {
                // Escalation after three failures in a row: the first two return TransientError,
                // and the third returns Reinitialize.
                if (++_consecErrors >= 3) return CaptureOutcome.Reinitialize;
                return CaptureOutcome.TransientError;
            }
            _consecErrors = 0;

            List<Rectangle> dirty = null;
            // With no prior image, the whole frame must be copied and rectangles are not read.
            bool fullDirty = !_haveFrame;
            // LastPresentTime is zero when only the cursor or metadata changed and there is no new
            // image.
            bool updated = info.LastPresentTime != 0;
            try
            {
                // Cursor data, the resource copy and the rectangle metadata are all read before
                // ReleaseFrame, because they belong to the acquired frame.
                CollectCursor(ref info);
                if (updated)
                {
                    _context.CopyResource(_staging, (ID3D11Texture2D)resObj);
                    if (!fullDirty) dirty = ReadFrameRects(ref info, ref fullDirty);
                }
            }
            finally
            {
                try { if (resObj != null) Marshal.ReleaseComObject(resObj); } catch { }
                try { _dup.ReleaseFrame(); } catch { }   // AcquireNextFrame is balanced on all returns
            }

            if (!updated)
            {
                // TotalMetadataBufferSize can be nonzero on cursor-only moves; there is
                // simply no new pixel content.
                if (forceFrame && _haveFrame)
                {
                    _captured.DirtyRects = null;
                    frame = _captured;
                    return CaptureOutcome.Frame;
                }
                return CaptureOutcome.NoChange;
            }

            // Map reads the staging copy, which remains valid after the duplication frame was
            // released.
            hr = _context.Map(_staging, 0, DxgiInterop.D3D11_MAP_READ, 0, out DxgiInterop.D3D11_MAPPED_SUBRESOURCE map);
            if (hr != 0)
            {
                // Unmap is only ever called after a successful Map below;
                // DEVICE_REMOVED/DEVICE_RESET route to re-init, the rest do not poison.
                if (hr == DxgiInterop.DXGI_ERROR_DEVICE_REMOVED || hr == DxgiInterop.DXGI_ERROR_DEVICE_RESET)
                    return CaptureOutcome.Reinitialize;
                if (++_consecErrors >= 3) return CaptureOutcome.Reinitialize;
                return CaptureOutcome.TransientError;
            }
            try
            {
                byte* src = (byte*)map.pData.ToPointer();
                byte* dst = (byte*)_cpuFrame.ToPointer();
                int srcPitch = (int)map.RowPitch;
                int dstPitch = _w * 4;
                // The full copy goes row by row because the mapped RowPitch can exceed _w*4.
                if (fullDirty || dirty == null)
                {
                    for (int y = 0; y < _h; y++)
                    {
                        System.Buffer.MemoryCopy(src + (long)y * srcPitch, dst + (long)y * dstPitch, dstPitch, dstPitch);
                    }
                    dirty = null;
                }
                else
                {
                    // Each rectangle is clipped to the frame. For example, X 1900 and width 40 on
                    // a 1920-wide frame gives x0 1900, x1 1920, and n = 80 bytes per row.
                    foreach (var r in dirty)
                    {
                        int x0 = Math.Max(0, r.X), y0 = Math.Max(0, r.Y);
                        int x1 = Math.Min(_w, r.Right), y1 = Math.Min(_h, r.Bottom);
                        if (x1 <= x0 || y1 <= y0) continue;
                        int n = (x1 - x0) * 4;
                        for (int y = y0; y < y1; y++)
                            System.Buffer.MemoryCopy(src + (long)y * srcPitch + x0 * 4,
                                dst + (long)y * dstPitch + x0 * 4, n, n);
                    }
                }
            }
            finally
            {
                try { _context.Unmap(_staging, 0); } catch { }
            }

            _haveFrame = true;
            // DirtyRects is null for forced or full copies. Otherwise it lists move destinations,
            // move sources and dirty areas, all of which were copied above.
            _captured.DirtyRects = (forceFrame || fullDirty) ? null : dirty;
            frame = _captured;
            return CaptureOutcome.Frame;
        }

        // Per-frame metadata buffers grow to the observed size and are reused.
        private IntPtr _metaBuf = IntPtr.Zero; private int _metaBufSize;
        private IntPtr _shapeBuf = IntPtr.Zero; private int _shapeBufSize;

        /// <summary>MOVE rects (destination area, then source area) from GetFrameMoveRects,
        /// followed by DIRTY rects from GetFrameDirtyRects. Any failure or too many
        /// rects degrades to full dirty.</summary>
        private List<Rectangle> ReadFrameRects(ref DxgiInterop.DXGI_OUTDUPL_FRAME_INFO info, ref bool fullDirty)
        {
            try
            {
                // The shared buffer receives move rects first, then dirty rects in the space after
                // them. A zero metadata size leaves nothing to read, so the frame is treated as
                // fully changed.
                int total = (int)info.TotalMetadataBufferSize;
                if (total <= 0) { fullDirty = true; return null; }
                EnsureBuffer(ref _metaBuf, ref _metaBufSize, total);
                if (_dup.GetFrameMoveRects((uint)total, _metaBuf, out uint rectBytes) != 0)
                { fullDirty = true; return null; }

                uint dirtyBytesNeeded;
                // Dirty rects are written right after the move-rect bytes, with the remaining
                // capacity as their limit.
                if (_dup.GetFrameDirtyRects((uint)(total - rectBytes), _metaBuf + (int)rectBytes, out dirtyBytesNeeded) != 0)
                { fullDirty = true; return null; }

                // For example, 48 move bytes with a 24-byte move struct gives 2 moves, and 64
                // dirty bytes with a 16-byte RECT gives 4 dirty rects, for 8 list entries.
                int moveCount = (int)(rectBytes / Marshal.SizeOf(typeof(DxgiInterop.DXGI_OUTDUPL_MOVE_RECT)));
                int dirtyCount = (int)(dirtyBytesNeeded / Marshal.SizeOf(typeof(DxgiInterop.RECT)));
                if (moveCount * 2 + dirtyCount > MaxDirtyRects) { fullDirty = true; return null; }

                var list = new List<Rectangle>(moveCount * 2 + dirtyCount);
                int moveSize = Marshal.SizeOf(typeof(DxgiInterop.DXGI_OUTDUPL_MOVE_RECT));
                for (int i = 0; i < moveCount; i++)
                {
                    var mr = Marshal.PtrToStructure<DxgiInterop.DXGI_OUTDUPL_MOVE_RECT>(_metaBuf + i * moveSize);
                    int w = mr.DestinationRect.Right - mr.DestinationRect.Left;
                    int h = mr.DestinationRect.Bottom - mr.DestinationRect.Top;
                    list.Add(new Rectangle(mr.DestinationRect.Left, mr.DestinationRect.Top, w, h));
                    // The source area has the destination's size, placed at SourcePoint.
                    list.Add(new Rectangle(mr.SourcePoint.X, mr.SourcePoint.Y, w, h));
                }
                int rectSize = Marshal.SizeOf(typeof(DxgiInterop.RECT));
                IntPtr dp = _metaBuf + (int)rectBytes;
                for (int i = 0; i < dirtyCount; i++)
                {
                    var r = Marshal.PtrToStructure<DxgiInterop.RECT>(dp + i * rectSize);
                    list.Add(new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top));
                }
                return list;
            }
            catch { fullDirty = true; return null; }
        }

        /// <summary>
        /// The shape is read only when a shape buffer is offered, and the position only when
        /// LastMouseUpdateTime is nonzero. A pending update is produced if either changed.
        /// Exceptions are swallowed so cursor trouble never stops frame capture.
        /// </summary>
        private void CollectCursor(ref DxgiInterop.DXGI_OUTDUPL_FRAME_INFO info)
        {
            try
            {
                bool shapeChanged = false;
                byte[] shapeBgra = null;
                int sw = 0, sh = 0;

                if (info.PointerShapeBufferSize > 0)
                {
                    EnsureBuffer(ref _shapeBuf, ref _shapeBufSize, (int)info.PointerShapeBufferSize);
                    if (_dup.GetFramePointerShape(info.PointerShapeBufferSize, _shapeBuf, out uint req,
                        out DxgiInterop.DXGI_OUTDUPL_POINTER_SHAPE_INFO si) == 0)
                    {
                        var raw = new byte[(int)req];
                        Marshal.Copy(_shapeBuf, raw, 0, (int)req);
                        // Only a successful conversion updates the hotspot and marks a new shape.
                        shapeBgra = DxgiCursorShapeConverter.Convert(si.Type, raw, (int)si.Width, (int)si.Height, (int)si.Pitch, out sw, out sh);
                        if (shapeBgra != null) { _hotX = si.HotSpot.X; _hotY = si.HotSpot.Y; shapeChanged = true; }
                    }
                }

                if (info.LastMouseUpdateTime != 0)
                {
                    bool vis = info.PointerPosition.Visible != 0;
                    // The position is offset by the hotspot. Position (100,50) with hotspot (4,2)
                    // reports (104,52). A shape read earlier in this call already supplies its new
                    // hotspot.
                    int x = info.PointerPosition.Position.X + _hotX;
                    int y = info.PointerPosition.Position.Y + _hotY;
                    // shapeChanged here means anything changed, including position or visibility.
                    if (x != _curX || y != _curY || vis != _curVisible) { _curX = x; _curY = y; _curVisible = vis; shapeChanged = true; }
                }

                // ShapeChanged on the update is true only when a new shape was converted.
                // Position-only updates carry a null ShapeBgra.
                if (shapeChanged)
                    _pendingCursor = new CursorUpdate
                    {
                        Visible = _curVisible,
                        X = _curX, Y = _curY,
                        ShapeChanged = shapeBgra != null,
                        ShapeBgra = shapeBgra, ShapeWidth = sw, ShapeHeight = sh,
                        HotX = _hotX, HotY = _hotY,
                        ShapeId = 255
                    };
            }
            catch { }
        }

        /// <summary>
        /// Returns the update and clears it, so each one is handed out once, and null means nothing
        /// changed since the last call.
        /// </summary>
        public CursorUpdate GetPendingCursorUpdate()
        {
            var u = _pendingCursor;
            _pendingCursor = null;
            return u;
        }

        /// <summary>
        /// The buffer only grows, with a minimum of 4096 bytes. A need of 100 allocates 4096, and a
        /// need of 5000 against 4096 reallocates 5000. Old contents are discarded.
        /// </summary>
        private static void EnsureBuffer(ref IntPtr buf, ref int size, int needed)
        {
            if (needed <= size && buf != IntPtr.Zero) return;
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            size = Math.Max(needed, 4096);
            buf = Marshal.AllocHGlobal(size);
        }

        /// <summary>
        /// Repeated calls do nothing. Afterwards _dup is null, so TryCapture returns
        /// TransientError.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Release(ref _dup); Release(ref _output1); Release(ref _output); Release(ref _adapter); Release(ref _factory);
            Release(ref _staging); Release(ref _context); Release(ref _device);
            try { _frameBitmap?.Dispose(); } catch { }
            _frameBitmap = null;
            if (_cpuFrame != IntPtr.Zero) { Marshal.FreeHGlobal(_cpuFrame); _cpuFrame = IntPtr.Zero; }
            if (_metaBuf != IntPtr.Zero) { Marshal.FreeHGlobal(_metaBuf); _metaBuf = IntPtr.Zero; }
            if (_shapeBuf != IntPtr.Zero) { Marshal.FreeHGlobal(_shapeBuf); _shapeBuf = IntPtr.Zero; }
        }

        /// <summary>
        /// Ignores release errors and always nulls the field, so Dispose can release each reference
        /// unconditionally.
        /// </summary>
        private static void Release<T>(ref T comRef) where T : class
        {
            try { if (comRef != null) Marshal.ReleaseComObject(comRef); } catch { }
            comRef = default(T);
        }
    }
}
