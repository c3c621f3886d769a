using System.Collections.Generic;
using System.Drawing;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// One capture: the capturer's frame bitmap (reused by the next capture) and the changed
    /// areas, or null DirtyRects when the whole frame counts as changed.
    /// </summary>
    public sealed class CapturedFrame
    {
        public Bitmap Frame;
        public List<Rectangle> DirtyRects;
    }
}
