/*
 * Paints a remote screen into a WPF Image from tile frames, decoding each tile's JPEG and copying
 * it into one Bgra32 WriteableBitmap at 128-pixel grid steps. Apply builds the bitmap on the first
 * keyframe or when the scaled size changes. A keyframe split across datagrams is tracked per
 * sequence until every datagram index has arrived. Until then delta frames are dropped and
 * HasImage stays false, though tiles from the partial keyframe are already drawn. Reset clears
 * only that keyframe state, so the old pixels stay visible while the next keyframe is awaited.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Quarivio.Core.Remote;

namespace Quarivio.Views
{
    public sealed class WriteableTileSurface
    {
        private readonly System.Windows.Controls.Image _target;
        private WriteableBitmap _wb;
        private int _w, _h, _cols;
        // The surface must not become visibly usable until every datagram of a keyframe
        // showed up once.
        private bool _haveKeyframe;
        /// <summary>
        /// One flag per datagram index of the keyframe being collected; null when none is being
        /// tracked or once one has completed.
        /// </summary>
        private bool[] _kfSeen;
        private int _kfSeenCount;

        public int PixelWidth { get { return _w; } }
        public int PixelHeight { get { return _h; } }
        public bool HasImage { get { return _wb != null && _haveKeyframe; } }

        public WriteableTileSurface(System.Windows.Controls.Image target) { _target = target; }

        /// <summary>
        /// Sequence of the keyframe being collected, or -1 when none is.
        /// </summary>
        private int _kfSeq = -1;

        public void Apply(ParsedTileFrame f)
        {
            if (f == null) return;
            if (f.ScaledWidth <= 0 || f.ScaledHeight <= 0) return;

            // A size change while a surface exists also rebuilds it, even on a delta; the rebuild
            // clears keyframe state, so that delta is then dropped below.
            if (_wb == null || _w != f.ScaledWidth || _h != f.ScaledHeight)
            {
                // Deltas can legitimately arrive before the first keyframe after a viewer
                // restart. Do not create a blank "ready" surface for them.
                if (!f.IsKeyframe && _wb == null) return;
                CreateSurface(f.ScaledWidth, f.ScaledHeight, f.GridCols);
            }

            // Frames without a column count keep the previous one.
            _cols = f.GridCols > 0 ? f.GridCols : _cols;
            if (f.IsKeyframe && !_haveKeyframe) TrackKeyframeCoverage(f);

            // Until a full base frame has been applied, drop delta frames entirely: painting
            // them would show a torn screenshot.
            if (!_haveKeyframe && !f.IsKeyframe) return;

            // Blit each carried tile (a delta frame may carry far fewer than all of them).
            foreach (ParsedTile tile in f.Tiles)
            {
                if (tile == null || tile.Jpeg == null || tile.Jpeg.Length == 0) continue;
                BlitTile(tile.Index, tile.Jpeg);
            }
        }

        private void TrackKeyframeCoverage(ParsedTileFrame f)
        {
            // A frame reporting no datagram count is treated as a one-datagram keyframe and
            // completes on its own.
            int expected = f.DatagramCount > 0 ? f.DatagramCount : 1;
            // A new sequence or a changed count discards earlier coverage and starts counting
            // again.
            if (_kfSeen == null || _kfSeq != f.FrameSeq || _kfSeen.Length != expected)
            {
                _kfSeq = f.FrameSeq;
                _kfSeen = new bool[expected];
                _kfSeenCount = 0;
            }
            int di = f.DatagramIndex;
            // Out-of-range and repeated indexes don't count: for a count of 3, datagrams 0, 2, 2,
            // 1 take the count to 1, 2, 2, 3, completing on the last.
            if (di >= 0 && di < _kfSeen.Length && !_kfSeen[di])
            {
                _kfSeen[di] = true;
                _kfSeenCount++;
            }
            if (_kfSeenCount >= _kfSeen.Length)
            {
                _haveKeyframe = true;
                _kfSeen = null;
            }
        }

        private void CreateSurface(int w, int h, int cols)
        {
            _w = w; _h = h;
            // Without a column count, columns are the width rounded up to 128-pixel tiles: width
            // 1000 gives 1127 / 128 = 8.
            _cols = cols > 0 ? cols : Math.Max(1, (w + 127) / 128);
            _wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            _haveKeyframe = false;
            _kfSeen = null;
            _kfSeq = -1;
            _kfSeenCount = 0;
            _target.Source = _wb;
            RenderOptions.SetBitmapScalingMode(_target, BitmapScalingMode.HighQuality);
        }

        private void BlitTile(int index, byte[] jpeg)
        {
            try
            {
                int cols = _cols > 0 ? _cols : 1;
                // With 8 columns, index 10 lands at x 256, y 128.
                int dstX = (index % cols) * 128;
                int dstY = (index / cols) * 128;
                if (dstX >= _w || dstY >= _h) return;

                using (var ms = new MemoryStream(jpeg))
                using (var bmp = new Bitmap(ms))
                {
                    int tw = bmp.Width, th = bmp.Height;
                    // Edge tiles are clipped to the surface: a 128-wide tile at x 896 on a
                    // 1000-pixel surface keeps 104 columns.
                    if (dstX + tw > _w) tw = _w - dstX;
                    if (dstY + th > _h) th = _h - dstY;
                    if (tw <= 0 || th <= 0) return;

                    var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                    BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    byte[] pixels = null;
                    try
                    {
                        int stride = data.Stride;
                        // The rented buffer may be longer than len, so exactly len bytes are
                        // copied; WritePixels reads the clipped rectangle with the tile's full
                        // stride from the buffer's start.
                        int len = stride * bmp.Height;
                        pixels = BufferPools.Rent(len);
                        Marshal.Copy(data.Scan0, pixels, 0, len);
                        _wb.WritePixels(new System.Windows.Int32Rect(dstX, dstY, tw, th), pixels, stride, 0);
                    }
                    finally
                    {
                        // Unlocking and returning the buffer run even when the copy or write
                        // throws.
                        bmp.UnlockBits(data);
                        if (pixels != null) BufferPools.Return(pixels);
                    }
                }
            }
            catch (Exception ex)
            {
                // A decode or copy failure skips just this tile and is logged at a throttled rate
                // instead of failing the frame.
                RemoteDiag.WarnThrottled("RemoteViewer", "blit", "tile blit failed: " + ex.Message, 5);
            }
        }

        /// <summary>
        /// Makes the surface not ready again without touching the bitmap or its size, so deltas are
        /// dropped and HasImage is false until a complete keyframe arrives, while the last picture
        /// stays on screen.
        /// </summary>
        public void Reset()
        {
            _haveKeyframe = false;
            _kfSeen = null;
            _kfSeq = -1;
            _kfSeenCount = 0;
        }
    }
}
