namespace Quarivio.Core.Remote
{
    /// <summary>
    /// Cursor change reported by a capturer: position in monitor pixels, visibility, and, when
    /// ShapeChanged, the new shape as BGRA pixels with its hot spot. ShapeId is a standard
    /// CursorUpdateCodec shape or CursorUpdateCodec.ShapeUnknown.
    /// </summary>
    public sealed class CursorUpdate
    {
        public bool Visible;
        public int X;
        public int Y;
        public bool ShapeChanged;
        public byte ShapeId = CursorUpdateCodec.ShapeUnknown;
        public byte[] ShapeBgra;
        public int ShapeWidth;
        public int ShapeHeight;
        public int HotX;
        public int HotY;
    }
}
