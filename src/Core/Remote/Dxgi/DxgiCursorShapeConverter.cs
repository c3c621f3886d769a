/*
 * Converts the raw pointer-shape buffer from desktop duplication into a tightly packed BGRA8 image
 * of w × h × 4 bytes. Convert dispatches on the shape type. Color shapes are copied row by row
 * with the source row padding dropped, and monochrome shapes are expanded from their stacked AND
 * and XOR bit planes. Masked-color shapes keep their color bytes while their alpha byte is
 * remapped. Invalid arguments, unknown types and any exception during conversion all yield null.
 */
using System;
using Quarivio.Core.Remote.Dxgi;

namespace Quarivio.Core.Remote.Dxgi
{
    /// <summary>
    /// DXGI_OUTDUPL_POINTER_SHAPE_INFO.Buffer を BGRA8 ピクセル配列に変換する。
    /// モノクロは AND/XOR マスクの2面構造。
    /// </summary>
    internal static class DxgiCursorShapeConverter
    {
        /// <summary>
        /// type: 1=MONOCHROME, 2=COLOR, 4=MASKED_COLOR
        /// 戻り値は BGRA8 配列、サイズは w / h に返す。失敗時 null。
        /// </summary>
        public static byte[] Convert(uint type, byte[] raw, int width, int height, int pitch,
                                     out int w, out int h)
        {
            // Each branch assigns w and h before its loop, so if the loop then throws, they keep
            // those sizes while the method returns null. Check the return value, not w and h.
            w = 0; h = 0;
            if (raw == null || width <= 0 || height <= 0 || pitch <= 0) return null;
            try
            {
                // Each row copies min(pitch, w*4) bytes. For example, width 32 with pitch 144
                // copies 128 bytes per row and skips 16 bytes of padding; a pitch below w*4 leaves
                // the tail of each output row zero.
                if (type == DxgiInterop.POINTER_SHAPE_COLOR)
                {
                    // そのままBGRA8
                    w = width; h = height;
                    var output = new byte[w * h * 4];
                    for (int y = 0; y < h; y++)
                        System.Buffer.BlockCopy(raw, y * pitch, output, y * w * 4, Math.Min(pitch, w * 4));
                    return output;
                }
                if (type == DxgiInterop.POINTER_SHAPE_MONOCHROME)
                {
                    // MONOCHROME: 上半分=AND マスク, 下半分=XOR マスク
                    w = width; h = height / 2;
                    // height counts both planes, so a 32×64 buffer yields a 32×32 image. A height
                    // of 1 halves to 0 rows and returns null.
                    if (h <= 0) return null;
                    var output = new byte[w * h * 4];
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            // Bits are packed most-significant first, eight pixels per byte: x =
                            // 10 reads byte 1 of the row with mask 0x80 >> 2 = 0x20. The XOR bit
                            // uses the same byte offset and mask, h rows further down.
                            int bitIndex = x & 7;
                            int andByte  = y * pitch + (x >> 3);
                            int andMask  = 0x80 >> bitIndex;
                            bool andBit  = (raw[andByte] & andMask) != 0;
                            int xorByte  = (y + h) * pitch + (x >> 3);
                            bool xorBit  = (raw[xorByte] & andMask) != 0;
                            int dst = (y * w + x) * 4;
                            // Pixels with AND=1 and XOR=0 are never written, so they keep the
                            // array's zero value, which is fully transparent black.
                            if (!andBit)
                            {
                                // AND=0: 不透明（白/黒）
                                byte c = xorBit ? (byte)255 : (byte)0; // XOR=1 → 白, XOR=0 → 黒
                                output[dst    ] = c; // B
                                output[dst + 1] = c; // G
                                output[dst + 2] = c; // R
                                output[dst + 3] = 255; // A
                            }
                            else if (xorBit)
                            {
                                // AND=1 && XOR=1: 背景反転 → 半透明の黒で近似
                                output[dst    ] = 0;
                                output[dst + 1] = 0;
                                output[dst + 2] = 0;
                                output[dst + 3] = 160;
                            }
                        }
                    }
                    return output;
                }
                if (type == DxgiInterop.POINTER_SHAPE_MASKED_COLOR)
                {
                    // MaskedColor: αをモノクロマスクに読み替える (0=不透明, 非0は半透明)
                    w = width; h = height;
                    var output = new byte[w * h * 4];
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            // Source pixels are 4 bytes each and are stepped by pitch per row.
                            // Example: a source alpha of 0xFF becomes 128, and a source alpha of 0
                            // becomes 255.
                            int src = y * pitch + x * 4;
                            int dst = (y * w + x) * 4;
                            byte a = raw[src + 3];
                            output[dst    ] = raw[src    ];
                            output[dst + 1] = raw[src + 1];
                            output[dst + 2] = raw[src + 2];
                            output[dst + 3] = a == 0 ? (byte)255 : (byte)128;
                        }
                    }
                    return output;
                }
            }
            catch { }
            // This return is reached for any type value other than the three handled above, and
            // after any caught exception, such as an index past the end of a raw buffer that is
            // shorter than pitch times the rows read.
            return null;
        }
    }
}
