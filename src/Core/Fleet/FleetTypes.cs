/*
 * Defines byte-coded fleet message kinds and support commands, the cursor structs of a rendezvous
 * exchange, and delegates for committing, applying and rolling back policy changes. Each delegate
 * returns success as a bool and any failure text through an out string.
 */
using System;

namespace Quarivio.Core.Fleet;

/// <summary>
/// Byte-backed, with values in blocks separated by gaps, and many requests paired with replies on
/// consecutive numbers, such as PolicyPush 16 and PolicyAck 17. An unlisted byte such as 3 casts to
/// a value that matches no member.
/// </summary>
public enum FleetMessageKind : byte
{
    DiscoveryProbe = 1,
    DiscoveryResponse = 2,
    PolicyPush = 16,
    PolicyAck = 17,
    ScanRequest = 32,
    ScanReport = 33,
    HealthCheck = 48,
    HealthReport = 49,
    DiagnosticRequest = 64,
    DiagnosticReport = 65,
    CommandRequest = 66,
    CommandAck = 67,
    LogTailRequest = 68,
    LogTailReport = 69,
    UpdateBundlePush = 70,
    UpdateBundleAck = 71,
    LoginEventReport = 80,
    SessionAlive = 81,
    UserAdminPush = 82,
    UserCredentialQuery = 83,
    UserCredentialReport = 84,
    ResetUserHwidRequest = 85,
    ResetUserHwidAck = 86,
    DeviceRegistryAnnounce = 87,
    SupportSessionRequest = 88,
    SupportSessionAck = 89,
    SupportSessionEnd = 90,
    ScreenshotRequest = 91,
    ScreenshotResponse = 92,
    IocBroadcast = 96,
    RemoteSessionDeny = 112,
    RemoteInputEvent = 113,
    RemoteClipboardSync = 114,
    RemoteFileChunk = 115,
    RemoteFileAck = 116,
    RemoteChatMessage = 117,
    RemoteMonitorListRequest = 118,
    RemoteMonitorListResponse = 119,
    RemoteSystemStats = 120,
    RemoteSessionState = 121,
    RemoteScreenshotHQRequest = 122,
    RemoteScreenshotHQResponse = 123,
    RemoteAnnotation = 124,
    RemoteShellExec = 125,
    RemoteShellOutput = 126,
    Goodbye = 127,
    RemoteProcessList = 128,
    RemoteProcessKill = 129,
    RemoteSessionConfig = 130,
    RemoteClickPulse = 131,
    RemoteTileFrame = 132,
    RemoteKeyframeRequest = 133,
    RemoteCursorUpdate = 134,
    RemoteLockWorkstation = 135,
    RemotePingRequest = 136,
    RemotePingResponse = 137,
    RemoteSessionResumeRequest = 138,
    RemoteSessionResumeAck = 139,
    MediaOffer = 140,
    PropagationSignal = 141,
}

public enum FleetPeerStatus
{
    Unknown,
    HasQuarivio,
    NotProtected,
    Unreachable,
    Self,
}

/// <summary>
/// The change arrives as an Action&lt;QuarivioSettings&gt;, so the implementation chooses which
/// settings instance it runs on.
/// </summary>
internal delegate bool PolicySettingsCommit(Action<QuarivioSettings> mutate, out string error);

/// <summary>
/// A mutable struct with public fields, so each assignment copies it. Its default has a null Epoch
/// and zero sequence and version.
/// </summary>
internal struct RendezvousCursorRequest
{
    public string Epoch;
    public long AfterSequence;
    public long Version;
}

internal struct RendezvousCursorResponse
{
    public string Epoch;
    public long ReplayFloor;
    public long Version;
}

/// <summary>
/// The out mutation has the type RuntimePolicyRollback takes, so a mutation produced here can be
/// passed straight to it.
/// </summary>
internal delegate bool RuntimePolicyApply(
    string field,
    object desiredValue,
    object previousSettingValue,
    out RuntimePolicyMutation mutation,
    out string error);

internal delegate bool RuntimePolicyRollback(RuntimePolicyMutation mutation, out string error);

public enum SupportCommandKind : byte
{
    RestartRealTime = 1,
    RestartFirewall = 2,
    RestartHoneypot = 3,
    RunQuickScan = 16,
    RunFullScan = 17,
    RefreshSignatures = 32,
    RotateDeviceKey = 48,
    ClearQuarantine = 64,
    LockDevice = 80,
    SignOutUser = 81,
    SendNotification = 82,
    KillProcess = 83,
    RebootDevice = 96,
    ShutdownDevice = 97,
    AcknowledgeOnly = 127,
}
