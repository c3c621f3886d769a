using System;

namespace Quarivio.Core.Remote
{
    /// <summary>Encode settings for one frame: scale, JPEG quality, frame
    /// rate and per-datagram byte budget.</summary>
    public sealed class EncodeParams
    {
        public int ScalePercent;
        public int JpegQuality;
        public int TargetFps;
        public int MaxDatagramBytes;

        /// <summary>
        /// 60 fps gives 16 ms. A TargetFps of zero or less is treated as 1 fps, giving 1000 ms.
        /// </summary>
        public int FrameIntervalMs => Math.Max(1, 1000 / Math.Max(1, TargetFps));
    }
}
