/*
 * Types for remote sessions: annotation, input and mouse-button codes, capture outcomes, media
 * roles and quality presets. It also defines the screen capturer contract, which is initialized
 * for a monitor index and asked for frames and cursor updates.
 */
using System;
using System.Drawing;

namespace Quarivio.Core.Remote;

/// <summary>
/// Byte codes run 1 to 4, plus 9 for Clear. Since 0 is not a member, a default AnnotationKind
/// matches none.
/// </summary>
public enum AnnotationKind : byte
{
    Line = 1,
    Rect = 2,
    Arrow = 3,
    Text = 4,
    Clear = 9,
}

public enum CaptureOutcome
{
    Frame,
    NoChange,
    TransientError,
    Reinitialize,
}

public interface IScreenCapturer : IDisposable
{
    string Name { get; }

    Rectangle MonitorBounds { get; }

    bool ProvidesCursor { get; }

    bool DrawCursor { get; set; }

    bool Initialize(int monitorIndex, out string failReason);

    CaptureOutcome TryCapture(int timeoutMs, bool forceFrame, out CapturedFrame frame);

    CursorUpdate GetPendingCursorUpdate();
}

public enum MediaRole : byte
{
    Host,
    Admin,
}

public enum RemoteInputKind : byte
{
    MouseMove = 1,
    MouseDown = 2,
    MouseUp = 3,
    MouseWheel = 4,
    KeyDown = 5,
    KeyUp = 6,
    ReleaseAll = 7,
}

/// <summary>
/// Each button is a single bit, so several held buttons combine, for example Left | Right = 3.
/// </summary>
[Flags]
public enum RemoteMouseButton : byte
{
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 4,
    X1 = 8,
    X2 = 16,
}

public enum RemoteQualityPreset : byte
{
    Fast,
    Balanced,
    Quality,
    Auto,
}
