/*
 * Encodes screen frames as a grid of 128-pixel JPEG tiles packed into size-limited datagrams, and
 * parses those datagrams back. Encode scales the native bitmap into a cached bitmap and hashes
 * each tile's pixels. It compares those hashes with per-tile hashes stored by earlier calls, so
 * only changed tiles are JPEG-encoded unless the frame is a keyframe. Encoded tiles are packed
 * greedily in index order into datagrams that each start with the same 17-byte header, and the
 * final datagram is flagged as last. TileFrameParser reads the layout Serialize writes, field for
 * field, and rejects a wrong version, impossible grid or datagram numbering, or a tile running
 * past the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Quarivio.Core.Remote
{
    /// <summary>One encoded 128x128 tile inside a datagram body.</summary>
    public sealed class ParsedTile
    {
        public int Index;        // row * GridCols + col
        public byte[]? Jpeg;
    }

    /// <summary>
    /// A parsed v1 tile datagram. There is deliberately no FrameTimestamp:
    /// a tile datagram is independently decodable.
    /// </summary>
    public sealed class ParsedTileFrame
    {
        public int FrameSeq;
        public bool IsKeyframe;
        public bool IsLastDatagram;
        public int ScaledWidth;
        public int ScaledHeight;
        public int GridCols;
        public int GridRows;
        public int DatagramIndex;
        public int DatagramCount;
        public List<ParsedTile> Tiles = new();
    }

    /// <summary>
    /// Tile-based capture encoding: splits the scaled frame into a grid of
    /// fixed 128x128 tiles, hashes each one, and emits only those whose
    /// hash changed since the last frame.
    /// <para>
    /// Falls back to a full keyframe (every tile, regardless of hash) when
    /// forced — first frame, a scale/size change, or an explicit keyframe
    /// request.
    /// </para>
    /// </summary>
    public sealed class TileEncoder
    {
        /// <summary>
        /// Tiles in the right column and bottom row are cropped to whatever width or height
        /// remains.
        /// </summary>
        public const int TileSize = 128;

        // v1 datagram header.
        public const byte FormatVersion = 1;
        public const byte FlagKeyframe = 0x01;
        public const byte FlagLastDatagram = 0x02;

        // Tile codec registry.
        public const byte TileCodecJpeg = 0x00;

        private Bitmap? _scaled;
        private Graphics? _scaledG;
        private int _scaledW, _scaledH;
        private int _cols, _rows;
        /// <summary>
        /// Holds one hash per tile, indexed row * cols + col, kept across Encode calls;
        /// RebuildScaled replaces it with a zeroed array whenever the size changes.
        /// </summary>
        private ulong[]? _hash;
        private bool[]? _candidate;   // frame-local scratch; reused per frame

        /// <summary>
        /// 64-bit FNV-1a offset basis and prime.
        /// </summary>
        private const ulong FnvOffset = 14695981039346656037UL;
        private const ulong FnvPrime  = 1099511628211UL;

        public int ScaledWidth => _scaledW;
        public int ScaledHeight => _scaledH;

        /// <summary>Invalidates the tile hash cache so the next
        /// <see cref="Encode"/> call re-sends every tile even if the
        /// scaled size doesn't change.</summary>
        public void Reset()
        {
            // Zeroed entries make almost any computed hash compare as changed, so the next Encode
            // sends each tile it hashes; those datagrams carry the keyframe flag only if that call
            // forces one.
            if (_hash != null) Array.Clear(_hash, 0, _hash.Length);
        }

        public List<byte[]> Encode(Bitmap native, EncodeParams ep, int frameSeq, bool forceKeyframe)
            => Encode(native, null, ep, frameSeq, forceKeyframe);

        /// <summary>
        /// Encodes <paramref name="native"/> into one or more wire-ready
        /// datagram payloads. When
        /// <paramref name="nativeDirty"/> is non-null, only tiles that
        /// intersect those NATIVE rects are candidates for the hash
        /// compare — a delta frame with empty dirty rects short-circuits
        /// to an empty list without touching a single pixel.
        /// </summary>
        public unsafe List<byte[]> Encode(Bitmap native, List<Rectangle>? nativeDirty,
            EncodeParams ep, int frameSeq, bool forceKeyframe)
        {
            var result = new List<byte[]>();
            if (native == null || ep == null) return result;

            // For example, 1920x1080 at 50 % gives sw=960 and sh=round(1080*960/1920)=540. A scale
            // below 25 is raised to 25, and each side is at least 16 px.
            int sw = Math.Max(16, native.Width * Math.Max(25, ep.ScalePercent) / 100);
            int sh = Math.Max(16, (int)Math.Round(native.Height * (double)sw / native.Width));

            bool keyframe = forceKeyframe;
            // A first call, or any change in scaled size, rebuilds the grid and forces a keyframe,
            // because the stored hashes belong to the old grid.
            if (_scaled == null || _scaledW != sw || _scaledH != sh)
            {
                RebuildScaled(sw, sh);
                keyframe = true;
            }

            bool[]? candidate = null;
            if (!keyframe && nativeDirty != null)
            {
                if (nativeDirty.Count == 0) return result;
                candidate = BuildCandidateMask(nativeDirty, native.Width, native.Height, sw, sh);
            }

            // The whole frame is redrawn even when a candidate mask is set; the mask only limits
            // which tiles are hashed and compared.
            _scaledG!.DrawImage(native, 0, 0, sw, sh);

            var changed = new List<int>();
            var data = _scaled!.LockBits(new Rectangle(0, 0, sw, sh),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte* basePtr = (byte*)data.Scan0;
                int stride = data.Stride;
                // For 960x540 the grid is 8 columns by 5 rows, with a 64 px wide last column and a
                // 28 px tall last row.
                for (int r = 0; r < _rows; r++)
                {
                    int ty = r * TileSize;
                    int th = Math.Min(TileSize, sh - ty);
                    for (int c = 0; c < _cols; c++)
                    {
                        int idx = r * _cols + c;
                        if (candidate != null && !candidate[idx]) continue;
                        int tx = c * TileSize;
                        int tw = Math.Min(TileSize, sw - tx);
                        ulong h = HashTile(basePtr, stride, tx, ty, tw, th);
                        // On a keyframe the candidate mask is null, so every tile's hash is stored
                        // and every tile is listed.
                        if (keyframe || _hash![idx] != h)
                        {
                            _hash![idx] = h;
                            changed.Add(idx);
                        }
                    }
                }
            }
            finally { _scaled.UnlockBits(data); }

            // A delta frame with no changed tiles produces no datagrams at all.
            if (changed.Count == 0 && !keyframe) return result;

            // The budget is never below 2000 bytes, whatever the params say.
            int budget = Math.Max(2000, ep.MaxDatagramBytes);
            var encoded = new List<KeyValuePair<int, byte[]>>(changed.Count);
            foreach (var idx in changed)
            {
                byte[]? jpeg = EncodeTile(idx, sw, sh, ep.JpegQuality);
                // A tile whose encode fails or yields no bytes is left out of this frame.
                if (jpeg == null || jpeg.Length == 0) continue;
                encoded.Add(new KeyValuePair<int, byte[]>(idx, jpeg));
            }
            if (encoded.Count == 0 && !keyframe) return result;

            // Greedy sequential pack under the budget.
            var groups = new List<List<KeyValuePair<int, byte[]>>>();
            var cur = new List<KeyValuePair<int, byte[]>>();
            int curBytes = HeaderBytes();
            foreach (var kv in encoded)
            {
                int cost = 5 + kv.Value.Length;
                // A new datagram starts when the next tile would push past the budget, or when the
                // group already holds 255 tiles, the most its one-byte count can hold. A single
                // oversized tile still gets a datagram, since an empty group never closes. With a
                // 9000 budget and tiles of 4000, 4000 and 3000 bytes, the group grows 17 → 4022 →
                // 8027, and the third tile would reach 11032, so it opens a second datagram.
                if (cur.Count > 0 && (curBytes + cost > budget || cur.Count >= 255))
                {
                    groups.Add(cur);
                    cur = new List<KeyValuePair<int, byte[]>>();
                    curBytes = HeaderBytes();
                }
                cur.Add(kv);
                curBytes += cost;
            }
            if (cur.Count > 0) groups.Add(cur);
            // A keyframe whose tiles all failed to encode still yields one datagram with zero
            // tiles.
            if (groups.Count == 0) groups.Add(new List<KeyValuePair<int, byte[]>>());

            int dgCount = groups.Count;
            for (int g = 0; g < dgCount; g++)
            {
                bool last = g == dgCount - 1;
                result.Add(Serialize(frameSeq, keyframe, last, sw, sh, g, dgCount, groups[g]));
            }
            return result;
        }

        /// <summary>
        /// Covers version, sequence, flags, width, height, cols, rows, datagram index, datagram
        /// count and tile count.
        /// </summary>
        private static int HeaderBytes() => 1 + 4 + 1 + 2 + 2 + 1 + 1 + 2 + 2 + 1; // 17

        /// <summary>Native dirty rects → candidate tile mask in scaled
        /// space: round left/top down, right/bottom up, and pad each rect
        /// by 2 px before mapping it to tiles.</summary>
        private bool[] BuildCandidateMask(List<Rectangle> nativeDirty, int nativeW, int nativeH,
            int sw, int sh)
        {
            // The mask array is reused across frames and only reallocated when the tile count
            // changes.
            if (_candidate == null || _candidate.Length != _cols * _rows)
                _candidate = new bool[_cols * _rows];
            else
                Array.Clear(_candidate, 0, _candidate.Length);

            const int pad = 2; // 1 px sub-pixel + 1 px bilinear neighbourhood
            double sx = (double)sw / Math.Max(1, nativeW);
            double sy = (double)sh / Math.Max(1, nativeH);
            foreach (var rect in nativeDirty)
            {
                // For example, with sx=0.5, a rect spanning X 300..340 maps to l=148 and r=172,
                // and both fall in column 1.
                int l = Math.Max(0, (int)(rect.X * sx) - pad);
                int t = Math.Max(0, (int)(rect.Y * sy) - pad);
                int r = Math.Min(sw - 1, (int)Math.Ceiling(rect.Right * sx) + pad);
                int b = Math.Min(sh - 1, (int)Math.Ceiling(rect.Bottom * sy) + pad);
                if (r < l || b < t) continue;
                int c0 = l / TileSize;
                // Right and bottom are clamped to the last column or row; left and top were
                // already held at 0 or above.
                int c1 = Math.Min(_cols - 1, r / TileSize);
                int r0 = t / TileSize;
                int r1 = Math.Min(_rows - 1, b / TileSize);
                for (int rr = r0; rr <= r1; rr++)
                    for (int cc = c0; cc <= c1; cc++)
                        _candidate[rr * _cols + cc] = true;
            }
            return _candidate;
        }

        private byte[] Serialize(int frameSeq, bool keyframe, bool last, int sw, int sh,
            int dgIdx, int dgCount, List<KeyValuePair<int, byte[]>> tiles)
        {
            // BinaryWriter writes little-endian, and this field order must match
            // TileFrameParser.Parse exactly.
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            byte flags = 0;
            if (keyframe) flags |= FlagKeyframe;
            if (last) flags |= FlagLastDatagram;
            bw.Write((byte)FormatVersion);
            bw.Write(frameSeq);
            bw.Write(flags);
            bw.Write((ushort)sw);
            bw.Write((ushort)sh);
            bw.Write((byte)_cols);
            bw.Write((byte)_rows);
            bw.Write((ushort)dgIdx);
            bw.Write((ushort)dgCount);
            bw.Write((byte)tiles.Count);
            foreach (var kv in tiles)
            {
                // Each tile adds 5 bytes of header (index, codec, length), which matches the cost
                // used while packing.
                bw.Write((ushort)kv.Key);          // TileIndex
                bw.Write((byte)TileCodecJpeg);     // TileCodec
                bw.Write((ushort)kv.Value.Length); // TileSize
                bw.Write(kv.Value);
            }
            return ms.ToArray();
        }

        private byte[]? EncodeTile(int idx, int sw, int sh, int quality)
        {
            try
            {
                int tx = (idx % _cols);
                int ty = (idx / _cols);
                int px = tx * TileSize, py = ty * TileSize;
                int w = Math.Min(TileSize, sw - px);
                int h = Math.Min(TileSize, sh - py);
                if (w <= 0 || h <= 0) return null;

                // Runs after Encode has unlocked _scaled; the 24-bit copy drops alpha, which JPEG
                // does not store.
                using var tileBmp = _scaled!.Clone(new Rectangle(px, py, w, h), PixelFormat.Format24bppRgb);
                var codec = BufferPools.JpegCodec;
                if (codec == null) return null;
                using var @params = BufferPools.QualityParams(Clamp(quality, 10, 95));
                // The per-thread scratch stream is reset on each call, and ToArray copies the
                // bytes out so the stream can be reused for the next tile.
                var ms = BufferPools.ScratchStream();
                tileBmp.Save(ms, codec, @params);
                return ms.ToArray();
            }
            catch { return null; }
        }

        private void RebuildScaled(int sw, int sh)
        {
            try { _scaledG?.Dispose(); } catch { /* ignored */ }
            try { _scaled?.Dispose(); } catch { /* ignored */ }
            _scaled = new Bitmap(sw, sh, PixelFormat.Format32bppArgb);
            _scaledG = Graphics.FromImage(_scaled);
            _scaledG.InterpolationMode = InterpolationMode.HighQualityBilinear;
            _scaledG.PixelOffsetMode = PixelOffsetMode.Half;
            _scaledW = sw;
            _scaledH = sh;
            // Ceiling division, so a partial tile at the right or bottom edge still gets a grid
            // slot.
            _cols = (sw + TileSize - 1) / TileSize;
            _rows = (sh + TileSize - 1) / TileSize;
            _hash = new ulong[_cols * _rows];
        }

        private static unsafe ulong HashTile(byte* basePtr, int stride, int tx, int ty, int tw, int th)
        {
            ulong h = FnvOffset;
            int rowBytes = tw * 4;
            for (int y = 0; y < th; y++)
            {
                // The row offset is computed in long so a large stride times row count cannot
                // overflow int.
                byte* row = basePtr + (long)(ty + y) * stride + tx * 4;
                int i = 0;
                var rp = (uint*)row;
                int dwords = rowBytes >> 2;
                // Each pixel is mixed in as one 32-bit word, alpha included: xor, then multiply by
                // the prime.
                for (int k = 0; k < dwords; k++) h = (h ^ rp[k]) * FnvPrime;
                i = dwords << 2;
                for (; i < rowBytes; i++) h = (h ^ row[i]) * FnvPrime;
            }
            return h;
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        public void Dispose()
        {
            try { _scaledG?.Dispose(); } catch { /* ignored */ }
            try { _scaled?.Dispose(); } catch { /* ignored */ }
            _scaledG = null;
            _scaled = null;
            // A later Encode finds _scaled null, rebuilds it and treats that frame as a keyframe.
            _hash = null;
        }
    }

    /// <summary>
    /// Parses a v1 tile datagram payload.
    /// </summary>
    public static class TileFrameParser
    {
        /// <summary>
        /// Equals the header size, so a shorter payload cannot hold a complete header.
        /// </summary>
        public const int MinDatagramBytes = 17;

        /// <summary>
        /// Decodes one datagram payload, or null if it is not a well-formed
        /// v1 tile datagram (wrong version, truncated, or structurally
        /// inconsistent). Tiles with an unknown codec are skipped.
        /// </summary>
        public static ParsedTileFrame? Parse(byte[] data)
        {
            if (data == null || data.Length < MinDatagramBytes) return null;
            try
            {
                using var ms = new MemoryStream(data);
                using var br = new BinaryReader(ms);
                byte version = br.ReadByte();
                if (version != TileEncoder.FormatVersion)
                {
                    RemoteDiag.WarnThrottled("RemoteSupport", "tileparse-ver",
                        "tile datagram version mismatch: " + version, 5);
                    return null;
                }
                var p = new ParsedTileFrame();
                p.FrameSeq = br.ReadInt32();
                byte flags = br.ReadByte();
                p.IsKeyframe = (flags & TileEncoder.FlagKeyframe) != 0;
                p.IsLastDatagram = (flags & TileEncoder.FlagLastDatagram) != 0;
                p.ScaledWidth = br.ReadUInt16();
                p.ScaledHeight = br.ReadUInt16();
                p.GridCols = br.ReadByte();
                p.GridRows = br.ReadByte();
                p.DatagramIndex = br.ReadUInt16();
                p.DatagramCount = br.ReadUInt16();
                // Rejects an empty grid, a zero datagram count, or an index that is not below the
                // count.
                if (p.GridCols <= 0 || p.GridRows <= 0 || p.DatagramCount <= 0
                    || p.DatagramIndex >= p.DatagramCount) return null;
                int count = br.ReadByte();
                for (int i = 0; i < count; i++)
                {
                    int idx = br.ReadUInt16();
                    byte codec = br.ReadByte();
                    int len = br.ReadUInt16();
                    // A tile running past the end rejects the whole datagram; tiles already read
                    // are discarded with it.
                    if (len < 0 || ms.Position + len > data.Length) return null;
                    // An unknown codec's bytes are still consumed, so the next tile header stays
                    // aligned.
                    var tile = br.ReadBytes(len);
                    if (codec == TileEncoder.TileCodecJpeg) // unknown codec: dropped
                        p.Tiles.Add(new ParsedTile { Index = idx, Jpeg = tile });
                }
                return p;
            }
            catch (Exception ex)
            {
                // Exceptions, such as a tile header cut off mid-field, end in null after a
                // throttled warning.
                RemoteDiag.WarnThrottled("RemoteSupport", "tileparse",
                    "tile datagram parse failed (len=" + data.Length + "): " + ex.Message, 5);
                return null;
            }
        }
    }
}
