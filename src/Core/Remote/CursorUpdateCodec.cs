/*
 * Serializes cursor state from the capturing side into compact little-endian frames and parses
 * them back on the viewing side. EncodePosition writes the short form, with an optional one-byte
 * standard shape ID. EncodeShape writes the long form, which carries a hot-spot, a draw size and a
 * PNG image. Parse accepts either form by reading the optional sections in a fixed order: the bit2
 * shape ID first, then the bit1 PNG block. ClassifyCursor turns a native cursor handle into the
 * shape ID that EncodePosition takes, using lookup arrays filled on its first call and shared by
 * all later calls.
 */
using System;
using System.IO;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// カーソル更新フレーム (CursorUpdate) のバイナリエンコード／デコード。
    /// Camera → Viewer:
    ///   [0]      ver = 0x01
    ///   [1]      flags (bit0=visible, bit1=PNG shape data present, bit2=shapeIdあり(v3.1))
    ///   [2..3]   X   int16 LE (Camera 画面論理座標)
    ///   [4..5]   Y   int16 LE
    ///   flags bit2 ならその直後に shapeId (uint8)
    ///   flags bit1 ならその直後に hot-spot / draw-size / PNG length / PNG bytes を持つ。
    /// </summary>
    public static class CursorUpdateCodec
    {
        /// <summary>
        /// Each flag bit is tested on its own by Parse, so a frame may carry the shape ID section,
        /// the PNG section, both, or neither.
        /// </summary>
        public const byte FlagVisible  = 0x01;
        public const byte FlagPngShape = 0x02;
        /// <summary>shapeId が付いていることを示す。v3.1 で追加。</summary>
        public const byte FlagShapeId  = 0x04;

        // ── 標準シェイプ ID (v3.1) ────────────────────────────────
        // Camera (Remote プロセス) は LoadCursor(NULL, IDC_xxx) で得た HCURSOR と比較してIDを解決する。
        /// <summary>標準矢印。≒ IDC_ARROW</summary>
        public const byte ShapeArrow    = 0x00;
        /// <summary>テキストI型カーソル。≒ IDC_IBEAM</summary>
        public const byte ShapeIBeam    = 0x01;
        /// <summary>指型。≒ IDC_HAND</summary>
        public const byte ShapeHand     = 0x02;
        /// <summary>全方向移動。≒ IDC_SIZEALL</summary>
        public const byte ShapeSizeAll  = 0x03;
        /// <summary>垂直移動。≒ IDC_SIZENS</summary>
        public const byte ShapeSizeNS   = 0x04;
        /// <summary>水平移動。≒ IDC_SIZEWE</summary>
        public const byte ShapeSizeWE   = 0x05;
        /// <summary>対角左上←→右下移動。≒ IDC_SIZENWSE</summary>
        public const byte ShapeSizeNWSE = 0x06;
        /// <summary>対角左下←→右上移動。≒ IDC_SIZENESW</summary>
        public const byte ShapeSizeNESW = 0x07;
        /// <summary>ウェイト中。≒ IDC_WAIT</summary>
        public const byte ShapeWait     = 0x08;
        /// <summary>十字型。≒ IDC_CROSS</summary>
        public const byte ShapeCross    = 0x09;
        /// <summary>未分類 (PNG方式へフォールバック)。</summary>
        public const byte ShapeUnknown  = 0xFF;

        // Win32 LoadCursor IDC_* リソースID
        private const int IDC_ARROW     = 32512;
        /// <summary>
        /// These values go to LoadCursor as integer resource IDs, which is why the import declares
        /// lpCursorName as int rather than as a string pointer.
        /// </summary>
        private const int IDC_IBEAM     = 32513;
        private const int IDC_WAIT      = 32514;
        private const int IDC_CROSS     = 32515;
        private const int IDC_SIZENWSE  = 32642;
        private const int IDC_SIZENESW  = 32643;
        private const int IDC_SIZEWE    = 32644;
        private const int IDC_SIZENS    = 32645;
        private const int IDC_SIZEALL   = 32646;
        private const int IDC_HAND      = 32649;   // NT5以降

        // HCURSOR → shapeId の逆引きテーブル (初回呼び出し時に構築)
        private static IntPtr[] _stdHandles;
        /// <summary>
        /// _stdIds is index-aligned with _stdHandles: entry i of one is the shape ID for entry i of
        /// the other. Both initializers must list the cursors in the same order, or a handle will
        /// map to the wrong shape.
        /// </summary>
        private static byte[]   _stdIds;

        /// <summary>
        /// SetLastError is off, so a failing LoadCursor leaves no error code to read; the failure
        /// only shows as a zero handle stored in the table.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        /// <summary>
        /// Builds a 6-byte frame, or a 7-byte frame when a known shape ID is appended. Example:
        /// (100, -5, visible, ShapeHand) gives flags 0x05 and the bytes 01 05 64 00 FB FF 02.
        /// </summary>
        public static byte[] EncodePosition(int x, int y, bool visible, byte shapeId)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            byte flags = visible ? FlagVisible : (byte)0;
            // ShapeUnknown is never written. A clear bit2 is how the reader learns that the shape
            // is unclassified, which is why Parse starts ShapeId at ShapeUnknown.
            if (shapeId != ShapeUnknown) flags |= FlagShapeId;
            // ver=1 のまま。shapeId の有無は flags bit2 で判別する。
            bw.Write((byte)0x01);
            bw.Write(flags);
            // Coordinates outside the int16 range saturate instead of wrapping: x = 40000 is sent
            // as 32767, and x = -40000 is sent as -32768.
            bw.Write((short)Clamp(x, short.MinValue, short.MaxValue));
            bw.Write((short)Clamp(y, short.MinValue, short.MaxValue));
            if (shapeId != ShapeUnknown) bw.Write(shapeId);
            return ms.ToArray();
        }

        /// <summary>
        /// Shape 更新: hot-spot (画像内のクリック位置), 描画サイズ, PNG バイト列。
        /// </summary>
        public static byte[] EncodeShape(int x, int y, bool visible,
                                         int hotX, int hotY, int drawW, int drawH, byte[] png)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            // The layout is 18 fixed bytes plus the PNG: the 6-byte header, four uint16 geometry
            // fields and a uint32 length. FlagShapeId is never set here, so Parse reads no shape
            // ID byte from these frames.
            bw.Write((byte)0x01);
            bw.Write((byte)((visible ? FlagVisible : (byte)0) | FlagPngShape));
            bw.Write((short)Clamp(x, short.MinValue, short.MaxValue));
            bw.Write((short)Clamp(y, short.MinValue, short.MaxValue));
            // Hot-spot values are clamped into 0..65535. The draw size is clamped to at least 1,
            // so a zero or negative size is sent as 1.
            bw.Write((ushort)Clamp(hotX, 0, 0xFFFF));
            bw.Write((ushort)Clamp(hotY, 0, 0xFFFF));
            bw.Write((ushort)Clamp(drawW, 1, 0xFFFF));
            bw.Write((ushort)Clamp(drawH, 1, 0xFFFF));
            // A null PNG is encoded as length 0 with no image bytes after it, and Parse reads that
            // back as an empty array.
            bw.Write((uint)(png != null ? png.Length : 0));
            if (png != null) bw.Write(png);
            return ms.ToArray();
        }

        /// <summary>
        /// HCURSOR を LoadCursor 標準ハンドルと比較して shapeId を返す。
        /// 一致しなければ ShapeUnknown (0xFF)。Camera (Remote プロセス) 専用。
        /// </summary>
        public static byte ClassifyCursor(IntPtr hCursor)
        {
            // Any exception during the table build or the scan is swallowed and reported as
            // ShapeUnknown, so this method never throws.
            try
            {
                // The table is built only once, on the first call; after that, each call is a
                // linear scan over the ten entries.
                if (_stdHandles == null)
                {
                    _stdHandles = new IntPtr[]
                    {
                        LoadCursor(IntPtr.Zero, IDC_ARROW),
                        LoadCursor(IntPtr.Zero, IDC_IBEAM),
                        LoadCursor(IntPtr.Zero, IDC_HAND),
                        LoadCursor(IntPtr.Zero, IDC_SIZEALL),
                        LoadCursor(IntPtr.Zero, IDC_SIZENS),
                        LoadCursor(IntPtr.Zero, IDC_SIZEWE),
                        LoadCursor(IntPtr.Zero, IDC_SIZENWSE),
                        LoadCursor(IntPtr.Zero, IDC_SIZENESW),
                        LoadCursor(IntPtr.Zero, IDC_WAIT),
                        LoadCursor(IntPtr.Zero, IDC_CROSS),
                    };
                    _stdIds = new byte[]
                    {
                        ShapeArrow, ShapeIBeam, ShapeHand, ShapeSizeAll,
                        ShapeSizeNS, ShapeSizeWE, ShapeSizeNWSE, ShapeSizeNESW,
                        ShapeWait, ShapeCross
                    };
                }
                // A handle that equals none of the loaded standard handles, such as an
                // application-defined cursor, falls through to ShapeUnknown.
                for (int i = 0; i < _stdHandles.Length; i++)
                    if (_stdHandles[i] == hCursor) return _stdIds[i];
            }
            catch { }
            return ShapeUnknown;
        }

        /// <summary>
        /// Result of Parse. Fields whose flag is clear keep their defaults: zeros, a null Png, and
        /// ShapeId equal to ShapeUnknown.
        /// </summary>
        public sealed class ParsedCursorUpdate
        {
            public bool    Visible;
            public int     X, Y;
            public bool    HasPngShape;
            /// <summary>true のとき ShapeId が有効。</summary>
            public bool    HasShapeId;
            public byte    ShapeId;
            public int     HotX, HotY, DrawW, DrawH;
            public byte[]  Png;
        }

        /// <summary>
        /// Returns null instead of throwing for any frame it cannot read. That covers a null array
        /// or one shorter than 6 bytes, a version other than 1, a truncated optional section, and a
        /// PNG length that is too large or runs past the end.
        /// </summary>
        public static ParsedCursorUpdate Parse(byte[] data)
        {
            if (data == null || data.Length < 6 || data[0] != 0x01) return null;
            using var ms = new MemoryStream(data);
            using var br = new BinaryReader(ms);
            try
            {
                // Skips the version byte already checked in the guard above.
                br.ReadByte();
                byte flags = br.ReadByte();
                var r = new ParsedCursorUpdate
                {
                    Visible  = (flags & FlagVisible)  != 0,
                    X        = br.ReadInt16(),
                    Y        = br.ReadInt16(),
                    ShapeId  = ShapeUnknown,
                };
                // The shape ID byte must be read before the PNG block, because that is the order
                // in which the encoders write them. Reading them the other way round would
                // misalign every later field.
                if ((flags & FlagShapeId) != 0)
                {
                    r.HasShapeId = true;
                    r.ShapeId    = br.ReadByte();
                }
                if ((flags & FlagPngShape) != 0)
                {
                    r.HasPngShape = true;
                    r.HotX  = br.ReadUInt16();
                    r.HotY  = br.ReadUInt16();
                    r.DrawW = br.ReadUInt16();
                    r.DrawH = br.ReadUInt16();
                    // Position is a long, so the bounds sum cannot overflow. Example: a 1000-byte
                    // PNG in a 1018-byte frame leaves Position at 18, and 18 + 1000 <= 1018
                    // passes. Passing both checks also keeps pngLen within int range for the cast
                    // below.
                    uint pngLen = br.ReadUInt32();
                    // 壊れパケット/PNG爆弾対策: 64KB超は拒否。
                    if (pngLen > 64 * 1024 || br.BaseStream.Position + pngLen > br.BaseStream.Length)
                        return null;
                    r.Png = br.ReadBytes((int)pngLen);
                }
                return r;
            }
            catch { return null; }
        }

        /// <summary>
        /// Inclusive saturation into lo..hi; every caller passes lo &lt;= hi.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
