using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Quarivio.Core.Remote
{
    /// <summary>
    /// A drawing the admin puts over the shared screen: a stroke or shape through normalized
    /// points (0..1 of the screen), or Clear. SequenceId orders annotations of one session.
    /// </summary>
    public sealed class AnnotationEvent
    {
        public AnnotationKind Kind;
        public string Color;
        public int SequenceId;
        public List<double> XNorms = new List<double>();
        public List<double> YNorms = new List<double>();
    }

    /// <summary>
    /// Sequence numbers and the wire form of annotations: version (1) | kind (1) | sequence (4)
    /// | colour length (1) | colour ASCII | point count (2) | points as x, y 16-bit fractions of
    /// the screen, integers big-endian.
    /// </summary>
    public static class AnnotationService
    {
        public const byte WireVersion = 1;
        public const int MaxPoints = 2048;
        public const int MaxColorBytes = 32;

        private static int _sequence;

        public static int NextSequence()
        {
            return Interlocked.Increment(ref _sequence);
        }

        public static byte[] Encode(AnnotationEvent ev)
        {
            if (ev == null) throw new ArgumentNullException(nameof(ev));
            byte[] color = Encoding.ASCII.GetBytes(ev.Color ?? string.Empty);
            int n = Math.Min(ev.XNorms.Count, ev.YNorms.Count);
            if (color.Length > MaxColorBytes) throw new ArgumentException("The colour is too long.", nameof(ev));
            if (n > MaxPoints) throw new ArgumentException("Too many annotation points.", nameof(ev));
            byte[] buf = new byte[1 + 1 + 4 + 1 + color.Length + 2 + n * 4];
            buf[0] = WireVersion;
            buf[1] = (byte)ev.Kind;
            MediaWire.WriteU32(buf, 2, (uint)ev.SequenceId);
            buf[6] = (byte)color.Length;
            Buffer.BlockCopy(color, 0, buf, 7, color.Length);
            int p = 7 + color.Length;
            MediaWire.WriteU16(buf, p, (ushort)n);
            p += 2;
            for (int i = 0; i < n; i++, p += 4)
            {
                MediaWire.WriteU16(buf, p, ToFraction(ev.XNorms[i]));
                MediaWire.WriteU16(buf, p + 2, ToFraction(ev.YNorms[i]));
            }
            return buf;
        }

        /// <summary>Reads an annotation made by <see cref="Encode"/>; false for an unknown
        /// version or kind or a length that does not match exactly.</summary>
        public static bool TryDecode(byte[] payload, out AnnotationEvent ev)
        {
            ev = null;
            if (payload == null || payload.Length < 9 || payload[0] != WireVersion) return false;
            var kind = (AnnotationKind)payload[1];
            if (!Enum.IsDefined(typeof(AnnotationKind), kind)) return false;
            int colorLen = payload[6];
            if (colorLen > MaxColorBytes || payload.Length < 9 + colorLen) return false;
            int p = 7 + colorLen;
            int n = MediaWire.ReadU16(payload, p);
            p += 2;
            if (n > MaxPoints || payload.Length != p + n * 4) return false;
            var e = new AnnotationEvent
            {
                Kind = kind,
                SequenceId = (int)MediaWire.ReadU32(payload, 2),
                Color = colorLen == 0 ? null : Encoding.ASCII.GetString(payload, 7, colorLen)
            };
            for (int i = 0; i < n; i++, p += 4)
            {
                e.XNorms.Add(MediaWire.ReadU16(payload, p) / 65535.0);
                e.YNorms.Add(MediaWire.ReadU16(payload, p + 2) / 65535.0);
            }
            ev = e;
            return true;
        }

        private static ushort ToFraction(double v)
        {
            if (double.IsNaN(v) || v < 0) v = 0;
            if (v > 1) v = 1;
            return (ushort)Math.Round(v * 65535.0);
        }
    }
}
