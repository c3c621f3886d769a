/*
 * Holds one remote input action: its kind, normalized pointer position, button, wheel delta and
 * keyboard key codes.
 */
namespace Quarivio.Core.Remote
{
    public class RemoteInputEvent
    {
        public RemoteInputKind Kind;
        public double XNorm;
        public double YNorm;
        public RemoteMouseButton Button;
        public int WheelDelta;
        public ushort VirtualKey;
        public ushort ScanCode;
        public bool Extended;
    }
}
