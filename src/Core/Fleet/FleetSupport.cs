/*
 * Carries the fleet support channel between this device and its pinned peers: packets opened from
 * the LAN listener or the rendezvous relay are checked for pinning and session authentication,
 * then routed to one handler per message kind. Outgoing support-session and screenshot requests
 * reserve a pending entry under a random correlation id, send a sealed packet, and then wait for a
 * matching response or a timeout. The pending entry is removed in a finally block whatever the
 * outcome. Session request and response frames use a strict version-2 binary layout, and the
 * encoder and decoder apply the same field rules so both ends reject the same inputs. Every send
 * ends in DispatchAsync or DispatchWithAuthorizedWanAsync, which use UDP through one shared static
 * socket on the LAN and the rendezvous relay otherwise. The constructor subscribes to the session
 * manager's state changes, and Dispose unsubscribes and tears down streams and media.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quarivio.Core.Logging;
using Quarivio.Core.Protection;
using Quarivio.Core.Remote;
using Quarivio.Core;

namespace Quarivio.Core.Fleet
{
public partial class FleetSupport : IDisposable
{
    /// <summary>
    /// Raised with the requester's admin label only after HandleSupportSessionRequest has
    /// registered a pending request with the session manager; exceptions thrown by subscribers are
    /// swallowed so they cannot break packet handling.
    /// </summary>
    public event EventHandler<string> InboundSessionRequested;
    // ── Handlers for incoming packets ────────────────────────────────────────────

    /// <summary>
    /// A remote device broadcast "I'm being attacked". Drop malformed
    /// signals, signals whose origin does not match the authenticated
    /// sender, stale signals and our own echoes, then hand the validated
    /// signal to PredictivePropagation with the log-only hardener.
    /// </summary>
    private void HandlePropagationSignal(OpenedFleetPacket packet)
    {
        // Every failure in this handler is turned into a warning log entry, so a hostile or broken
        // signal never throws back into HandleIncoming's dispatch.
        try
        {
            if (packet?.Plaintext == null)
            {
                return;
            }

            // Decode returns null for a payload it cannot parse; that case is logged at debug
            // level and dropped below.
            PropagationSignal signal = FleetPeerMesh.Decode(packet.Plaintext);

            if (signal == null)
            {
                try { EventLogger.Instance.Debug("FleetSupport", "dropped malformed propagation signal from " + packet.SenderDeviceId); } catch { }
                return;
            }

            // The origin claimed inside the signal must equal the authenticated outer sender
            // exactly (ordinal). A device therefore cannot forward a signal under another device's
            // id, and a signal that fails IsFreshTimestamp is discarded even when its sender is
            // valid.
            if (!string.Equals(signal.OriginDeviceId, packet.SenderDeviceId, StringComparison.Ordinal) ||
                !FleetPeerMesh.IsFreshTimestamp(signal.Timestamp))
            {
                try { EventLogger.Instance.Warning("FleetSupport", "dropped propagation signal with mismatched outer identity or stale timestamp"); } catch { }
                return;
            }

            // Drops echoes of this device's own signals, compared case-insensitively. An empty
            // origin, or a missing identity, skips this check rather than matching.
            if (!string.IsNullOrEmpty(signal.OriginDeviceId) &&
                _identity != null &&
                string.Equals(signal.OriginDeviceId, _identity.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                // A null AttackerVector is logged as an empty list, so the log line is built
                // without a null check on the join.
                EventLogger.Instance.Info("FleetSupport",
                    "propagation signal received from " + signal.OriginDeviceId +
                    " (vec: " + string.Join(",", signal.AttackerVector ?? Array.Empty<string>()) + ")");
            }
            catch { }

            // Only signals that passed the decode, identity, freshness and self-echo checks reach
            // the predictor, and the log-only hardener is passed in with them.
            PredictivePropagation.OnPeerSignal(signal, LogOnlyHardener.Instance);
        }
        catch (Exception ex)
        {
            try { EventLogger.Instance.Warning("FleetSupport", "propagation-signal handling failed: " + ex.Message); } catch { }
        }
    }

    /// <summary>
    /// Single entry point for opened packets from both the LAN path and InjectInboundDatagram. A
    /// null packet, an unpinned sender, or a packet that fails session preparation returns before
    /// any handler runs.
    /// </summary>
    public void HandleIncoming(OpenedFleetPacket packet, IPEndPoint source)
    {
        if (packet == null)
        {
            return;
        }

        // The pinned peer itself is discarded; only the yes/no result gates the packet, and
        // handlers that need the peer look it up again.
        if (!TryGetPinnedPeer(packet, out _))
        {
            return;
        }

        // Second gate, applied to every kind before dispatch; a packet rejected here never reaches
        // its handler.
        if (!TryPrepareAuthenticatedSessionPacket(packet))
        {
            return;
        }

        // There is no default branch, so a kind not listed here is ignored silently after passing
        // both gates.
        switch (packet.Kind)
        {
            case FleetMessageKind.DiagnosticRequest:
                HandleDiagnosticRequest(packet, source); break;
            case FleetMessageKind.DiagnosticReport:
                HandleDiagnosticReport(packet); break;
            case FleetMessageKind.CommandRequest:
                HandleCommandRequest(packet, source); break;
            case FleetMessageKind.CommandAck:
                HandleCommandAck(packet); break;
            case FleetMessageKind.LogTailRequest:
                HandleLogTailRequest(packet, source); break;
            case FleetMessageKind.LogTailReport:
                HandleLogTailReport(packet); break;
            case FleetMessageKind.UpdateBundlePush:
                HandleUpdateBundlePush(packet, source); break;
            case FleetMessageKind.LoginEventReport:
                HandleLoginEventReport(packet); break;
            case FleetMessageKind.UserCredentialQuery:
                HandleUserCredentialQuery(packet, source); break;
            case FleetMessageKind.UserCredentialReport:
                HandleUserCredentialReport(packet); break;
            case FleetMessageKind.ResetUserHwidRequest:
                HandleResetUserHwidRequest(packet, source); break;
            case FleetMessageKind.ResetUserHwidAck:
                HandleResetUserHwidAck(packet); break;
            case FleetMessageKind.SupportSessionRequest:
                HandleSupportSessionRequest(packet, source); break;
            case FleetMessageKind.SupportSessionAck:
                HandleSupportSessionAck(packet); break;
            case FleetMessageKind.SupportSessionEnd:
                // The end-of-session message is handled inline. Only a payload of exactly one byte
                // with value 1 ends the session, which matches what SendSupportSessionEndAsync
                // sends; any other payload is ignored, as are exceptions from End.
                try
                {
                    if (packet.Plaintext != null && packet.Plaintext.Length == 1 && packet.Plaintext[0] == 1)
                    {
                        SupportSessionManager.Instance.End("Ended by admin");
                    }
                }
                catch { }
                break;
            case FleetMessageKind.PropagationSignal:
                HandlePropagationSignal(packet); break;
            case FleetMessageKind.RemoteSessionResumeRequest:
                HandleRemoteSessionResumeRequest(packet); break;
            case FleetMessageKind.RemoteSessionResumeAck:
                HandleRemoteSessionResumeAck(packet); break;
            case FleetMessageKind.ScreenshotRequest:
                HandleScreenshotRequest(packet, source); break;
            case FleetMessageKind.ScreenshotResponse:
                HandleScreenshotResponse(packet); break;

            // Remote desktop handlers
            case FleetMessageKind.RemoteTileFrame:
                HandleRemoteTileFrame(packet); break;
            case FleetMessageKind.RemoteKeyframeRequest:
                HandleRemoteKeyframeRequest(packet); break;
            case FleetMessageKind.RemoteLockWorkstation:
                HandleRemoteLockWorkstation(packet); break;
            case FleetMessageKind.RemotePingRequest:
                HandleRemotePingRequest(packet); break;
            case FleetMessageKind.RemotePingResponse:
                HandleRemotePingResponse(packet); break;
            case FleetMessageKind.MediaOffer:
                HandleMediaOffer(packet); break;
            case FleetMessageKind.RemoteCursorUpdate:
                HandleRemoteCursorUpdate(packet); break;
            case FleetMessageKind.RemoteSessionDeny:
                HandleRemoteSessionDeny(packet); break;
            case FleetMessageKind.RemoteInputEvent:
                HandleRemoteInputEvent(packet); break;
            case FleetMessageKind.RemoteClipboardSync:
                HandleRemoteClipboardSync(packet); break;
            case FleetMessageKind.RemoteFileChunk:
                HandleRemoteFileChunk(packet); break;
            case FleetMessageKind.RemoteFileAck:
                HandleRemoteFileAck(packet); break;
            case FleetMessageKind.RemoteChatMessage:
                HandleRemoteChatMessage(packet); break;
            case FleetMessageKind.RemoteMonitorListRequest:
                HandleRemoteMonitorListRequest(packet, source); break;
            case FleetMessageKind.RemoteMonitorListResponse:
                HandleRemoteMonitorListResponse(packet); break;
            case FleetMessageKind.RemoteSystemStats:
                HandleRemoteSystemStats(packet); break;
            case FleetMessageKind.RemoteSessionState:
                HandleRemoteSessionState(packet); break;
            case FleetMessageKind.RemoteAnnotation:
                HandleRemoteAnnotation(packet); break;
            case FleetMessageKind.RemoteShellExec:
                HandleRemoteShellExec(packet, source); break;
            case FleetMessageKind.RemoteShellOutput:
                HandleRemoteShellOutput(packet); break;
            case FleetMessageKind.RemoteProcessList:
                HandleRemoteProcessList(packet); break;
            case FleetMessageKind.RemoteProcessKill:
                HandleRemoteProcessKill(packet); break;
            case FleetMessageKind.RemoteSessionConfig:
                HandleRemoteSessionConfig(packet); break;
            case FleetMessageKind.RemoteClickPulse:
                HandleRemoteClickPulse(packet); break;
        }
    }



    // ── Remote session request / consent / permissions ──────────────────

    internal static bool IsExpectedPeer(string expectedSenderDeviceId, string actualSenderDeviceId)
    {
        // Both ids must pass the manager's device-id validation before the ordinal comparison. A
        // malformed id on either side yields false even if the two strings are equal.
        return SupportSessionManager.IsValidDeviceId(expectedSenderDeviceId)
            && SupportSessionManager.IsValidDeviceId(actualSenderDeviceId)
            && string.Equals(expectedSenderDeviceId, actualSenderDeviceId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Claims a pending request only for the device it was sent to. The sender is checked before
    /// removal, so a reply from the wrong device leaves the entry in place for the right one.
    /// ReferenceEquals confirms that the removed entry is the one that was inspected, in case
    /// another thread swapped it between TryGetValue and TryRemove. Ids of zero or below are
    /// rejected because reservation never issues them.
    /// </summary>
    internal static bool TryTakeExpectedPending<T>(
        ConcurrentDictionary<long, PendingPeerRequest<T>> pending,
        long correlationId,
        string senderDeviceId,
        out PendingPeerRequest<T> request)
    {
        request = null;
        if (pending == null || correlationId <= 0 ||
            !pending.TryGetValue(correlationId, out PendingPeerRequest<T> candidate) ||
            !IsExpectedPeer(candidate.ExpectedSenderDeviceId, senderDeviceId) ||
            !pending.TryRemove(correlationId, out PendingPeerRequest<T> removed) ||
            !ReferenceEquals(candidate, removed))
        {
            return false;
        }

        request = removed;
        return true;
    }

    /// <summary>
    /// Fills 8 bytes from the system cryptographic generator, reads them as an Int64, and masks
    /// with long.MaxValue to clear the sign bit, so results lie in 1..long.MaxValue. For example,
    /// bytes reading as -5 (0xFFFFFFFFFFFFFFFB) become 0x7FFFFFFFFFFFFFFB = 9223372036854775803. A
    /// zero result is redrawn, which keeps zero free as the "no correlation" value that decoders
    /// reject.
    /// </summary>
    private static long CreateCryptographicCorrelationId()
    {
        byte[] raw = new byte[8];
        try
        {
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                long value;
                do
                {
                    random.GetBytes(raw);
                    value = BitConverter.ToInt64(raw, 0) & long.MaxValue;
                }
                while (value == 0);
                return value;
            }
        }
        finally
        {
            // The random bytes are wiped in finally, so the id's raw material does not stay in the
            // buffer after it is returned or if generation throws.
            Array.Clear(raw, 0, raw.Length);
        }
    }

    /// <summary>
    /// Reserves a fresh correlation slot bound to the expected responder. It fails for an invalid
    /// device id or when every attempt collides with an existing key, and on failure both outputs
    /// stay zero and null.
    /// </summary>
    private static bool TryReservePending<T>(
        ConcurrentDictionary<long, PendingPeerRequest<T>> pending,
        string expectedSenderDeviceId,
        out long correlationId,
        out PendingPeerRequest<T> request)
    {
        correlationId = 0;
        request = null;
        if (!SupportSessionManager.IsValidDeviceId(expectedSenderDeviceId))
        {
            return false;
        }

        // The retry count is capped at 64 so a run of collisions ends in a clean false instead of
        // an unbounded loop.
        for (int attempt = 0; attempt < 64; attempt++)
        {
            long candidateId = CreateCryptographicCorrelationId();
            PendingPeerRequest<T> candidate =
                new PendingPeerRequest<T>(expectedSenderDeviceId);
            if (pending.TryAdd(candidateId, candidate))
            {
                correlationId = candidateId;
                request = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Convenience overload that asks for every permission flag listed here and delegates to the
    /// full overload, which applies the same checks.
    /// </summary>
    public Task<SessionRequestResult> RequestSupportSessionAsync(
        FleetPeer peer,
        int durationMinutes,
        TimeSpan timeout)
    {
        return RequestSupportSessionAsync(
            peer,
            durationMinutes,
            RemotePermissions.View |
            RemotePermissions.Control |
            RemotePermissions.Clipboard |
            RemotePermissions.FileTransfer |
            RemotePermissions.Chat |
            RemotePermissions.SystemInfo |
            RemotePermissions.MonitorPick |
            RemotePermissions.Annotate |
            RemotePermissions.Record |
            RemotePermissions.Shell |
            RemotePermissions.ProcessControl,
            timeout);
    }

    /// <summary>
    /// Sends a consent request to a peer and waits for its answer. Addressing, request shape and
    /// the peer key are checked first; a correlation slot is then reserved, the frame is wrapped,
    /// sealed and dispatched, and the call waits for the response handler to complete the entry or
    /// for the timeout. Every path returns a result object with Detail set instead of throwing.
    /// </summary>
    public async Task<SessionRequestResult> RequestSupportSessionAsync(
        FleetPeer peer,
        int durationMinutes,
        RemotePermissions requestedPermissions,
        TimeSpan timeout)
    {
        // DeviceId is filled in up front so every early-return result still names the device it
        // concerns, or null when no peer was given.
        SessionRequestResult result = new SessionRequestResult { DeviceId = peer?.DeviceId };
        if (peer == null ||
            peer.StaticPublicBlob == null ||
            !SupportSessionManager.IsValidDeviceId(peer.DeviceId))
        {
            result.Detail = "Peer not addressable";
            return result;
        }

        // Mirrors the encoder's rules: at least 1 minute, at most the manager's maximum duration
        // in whole minutes, a known permission set, and a positive timeout. Failing here keeps
        // EncodeSessionRequestV2 from throwing later.
        if (durationMinutes < 1 ||
            durationMinutes > (int)SupportSessionManager.MaximumSessionDuration.TotalMinutes ||
            !SupportSessionManager.IsKnownPermissionSet(requestedPermissions, false) ||
            timeout <= TimeSpan.Zero)
        {
            result.Detail = "Invalid session request";
            return result;
        }

        // A peer without a support key is refused before any correlation slot is reserved, so no
        // pending entry is left behind.
        byte[] peerKey = LookupPeerKey(peer);
        if (peerKey == null)
        {
            result.Detail = "No support key for peer";
            return result;
        }

        if (!TryReservePending(
            _pendingSessions,
            peer.DeviceId,
            out long corr,
            out PendingPeerRequest<SessionRequestResult> pending))
        {
            result.Detail = "Could not reserve a secure request";
            return result;
        }

        // The requested duration and permissions are recorded on the pending entry next to the
        // expected sender, so they stay with this correlation id until the entry is removed.
        pending.RequestedDurationMinutes = durationMinutes;
        pending.RequestedPermissions = requestedPermissions;

        try
        {
            // The admin label falls back to the machine name when the identity has no device name.
            // A label that fails IsValidAdminLabel makes the encoder throw, which the catch below
            // reports as "Request failed".
            byte[] body = EncodeSessionRequestV2(
                corr,
                durationMinutes,
                requestedPermissions,
                _identity?.DeviceName ?? Environment.MachineName);
            // Two layers: WrapWithAuth binds the frame to the peer's support key, kind and device
            // id, and Seal then encrypts the result to the peer's static public key together with
            // the shared phrase.
            byte[] wire = WrapWithAuth(peerKey, FleetMessageKind.SupportSessionRequest, peer.DeviceId, body);
            byte[] packet = FleetProtocol.Seal(_identity, peer.StaticPublicBlob, FleetMessageKind.SupportSessionRequest, wire, SharedPhraseBytes());
            // The authorized-WAN variant is used because this is an explicit administrator
            // request: a remote-only peer may be reached by starting the rendezvous relay, which
            // plain DispatchAsync never does.
            bool ok = await DispatchWithAuthorizedWanAsync(peer, packet, CancellationToken.None).ConfigureAwait(false);
            if (!ok)
            {
                result.Detail = "Secure session dispatch failed";
                return result;
            }

            // Whichever finishes first wins. The delay task is not cancelled, and reading Result
            // is safe on the completion branch because that task has already finished.
            var done = await Task.WhenAny(pending.Completion.Task, Task.Delay(timeout)).ConfigureAwait(false);
            if (done == pending.Completion.Task)
            {
                return pending.Completion.Task.Result;
            }

            result.Detail = "Timeout";
            return result;
        }
        catch (Exception ex)
        {
            result.Detail = "Request failed: " + ex.Message;
            return result;
        }
        finally
        {
            // Runs on every path, including success, timeout, dispatch failure and exceptions. If
            // a response handler already took the entry, TryRemove simply finds nothing.
            _pendingSessions.TryRemove(corr, out _);
        }
    }

    /// <summary>
    /// Unlike a session request, this needs a session that is already active with this same peer
    /// and that includes View. The request travels inside the active session's envelope rather than
    /// being sealed directly.
    /// </summary>
    public async Task<ScreenshotResult> RequestScreenshotAsync(FleetPeer peer, TimeSpan timeout)
    {
        ScreenshotResult result = new ScreenshotResult { DeviceId = peer?.DeviceId };
        if (peer == null ||
            peer.StaticPublicBlob == null ||
            !SupportSessionManager.IsValidDeviceId(peer.DeviceId))
        {
            result.Detail = "Peer not addressable";
            return result;
        }

        if (timeout <= TimeSpan.Zero)
        {
            result.Detail = "Invalid timeout";
            return result;
        }

        // Checks against the session manager's current authorized sender, so a screenshot cannot
        // be requested from a device other than the one holding the session.
        if (!SupportSessionManager.Instance.IsAuthorizedSender(peer.DeviceId))
        {
            result.Detail = "No active authorized session";
            return result;
        }

        if ((SupportSessionManager.Instance.Permissions & RemotePermissions.View) == 0)
        {
            result.Detail = "View permission was not granted";
            return result;
        }

        if (!TryReservePending(
            _pendingScreenshots,
            peer.DeviceId,
            out long corr,
            out PendingPeerRequest<ScreenshotResult> pending))
        {
            result.Detail = "Could not reserve a secure request";
            return result;
        }

        try
        {
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // The body is 12 bytes: an Int32 version 2 followed by the Int64 correlation id,
                // both little-endian as BinaryWriter writes them.
                w.Write(2);
                w.Write(corr);
                body = ms.ToArray();
            }

            // SendInnerAsync returns false when no session envelope can be built for this peer,
            // for example if the session ended after the checks above.
            bool sent = await SendInnerAsync(
                peer,
                FleetMessageKind.ScreenshotRequest,
                body).ConfigureAwait(false);
            if (!sent)
            {
                result.Detail = "Secure session send failed";
                return result;
            }

            var done = await Task.WhenAny(pending.Completion.Task, Task.Delay(timeout)).ConfigureAwait(false);
            if (done == pending.Completion.Task)
            {
                return pending.Completion.Task.Result;
            }

            result.Detail = "Timeout";
            return result;
        }
        catch (Exception ex)
        {
            result.Detail = "Screenshot request failed: " + ex.Message;
            return result;
        }
        finally
        {
            // Clears the screenshot slot on every exit, so a late response finds no entry to
            // complete.
            _pendingScreenshots.TryRemove(corr, out _);
        }
    }

    /// <summary>
    /// Frame layout: Int32 version 2, Int64 correlation id, Int32 duration in minutes, Int32
    /// permission bits, then the admin label as bounded UTF-8 of at most 128 bytes. Invalid fields
    /// throw InvalidDataException, so the encoder never produces a frame that
    /// TryDecodeSessionRequestV2 would reject on field rules.
    /// </summary>
    internal static byte[] EncodeSessionRequestV2(
        long correlationId,
        int durationMinutes,
        RemotePermissions requestedPermissions,
        string adminLabel)
    {
        if (correlationId <= 0 ||
            durationMinutes < 1 ||
            durationMinutes > (int)SupportSessionManager.MaximumSessionDuration.TotalMinutes ||
            !SupportSessionManager.IsKnownPermissionSet(requestedPermissions, false) ||
            !SupportSessionManager.IsValidAdminLabel(adminLabel))
        {
            throw new InvalidDataException("Invalid session request fields.");
        }

        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
        {
            w.Write(2);
            w.Write(correlationId);
            w.Write(durationMinutes);
            w.Write((int)requestedPermissions);
            WriteBoundedUtf8(
                w,
                adminLabel,
                128,
                false);
            return ms.ToArray();
        }
    }

    internal static bool TryDecodeSessionRequestV2(byte[] payload, out SessionRequestFrame frame)
    {
        frame = null;
        // The fixed fields take 4+8+4+4 = 20 bytes, and 2 more are required for the label field,
        // giving 22. Shorter payloads are rejected before any read.
        if (payload == null ||
            payload.Length < 4 + 8 + 4 + 4 + 2)
        {
            return false;
        }

        try
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(payload, false), Encoding.UTF8))
            {
                // Only version 2 is accepted; any other leading Int32 rejects the frame.
                if (r.ReadInt32() != 2)
                {
                    return false;
                }

                long correlationId = r.ReadInt64();
                int durationMinutes = r.ReadInt32();
                RemotePermissions requestedPermissions = (RemotePermissions)r.ReadInt32();
                if (!TryReadBoundedUtf8(
                    r,
                    128,
                    false,
                    out string adminLabel))
                {
                    return false;
                }

                // The whole payload must be consumed, so trailing bytes reject the frame. The
                // field checks then repeat the encoder's rules exactly.
                if (r.BaseStream.Position != r.BaseStream.Length ||
                    correlationId <= 0 ||
                    durationMinutes < 1 ||
                    durationMinutes > (int)SupportSessionManager.MaximumSessionDuration.TotalMinutes ||
                    !SupportSessionManager.IsKnownPermissionSet(requestedPermissions, false) ||
                    !SupportSessionManager.IsValidAdminLabel(adminLabel))
                {
                    return false;
                }

                frame = new SessionRequestFrame
                {
                    CorrelationId = correlationId,
                    DurationMinutes = durationMinutes,
                    RequestedPermissions = requestedPermissions,
                    AdminLabel = adminLabel
                };
                return true;
            }
        }
        catch
        {
            // Short reads and other reader exceptions all become a plain false, so callers only
            // ever see accept or reject.
            return false;
        }
    }

    /// <summary>
    /// Handles an admin's request on the receiving side. The sender must match discovery's pinned
    /// record on device id (ordinal), fingerprint (case-insensitive) and static public key before
    /// local policy is consulted and the frame decoded. Every rejection, and any exception, drops
    /// the packet silently with no reply.
    /// </summary>
    private void HandleSupportSessionRequest(OpenedFleetPacket packet, IPEndPoint source)
    {
        try
        {
            FleetPeer pinned = _discovery.GetPeerById(packet.SenderDeviceId);
            if (!FleetDiscovery.ValidatePeerIdentity(pinned) ||
                !string.Equals(pinned.DeviceId, packet.SenderDeviceId, StringComparison.Ordinal) ||
                !string.Equals(
                    pinned.Fingerprint,
                    packet.SenderFingerprint,
                    StringComparison.OrdinalIgnoreCase) ||
                !FleetIdentity.PublicKeysEqual(pinned.StaticPublicBlob, packet.SenderStaticPublicBlob))
            {
                return;
            }

            QuarivioSettings settings = QuarivioSettings.Current;
            // Policy is checked against the pinned fingerprint rather than anything carried in the
            // packet, and before the payload is decoded.
            if (!CanAcceptSupportRequest(settings, pinned.Fingerprint))
            {
                return;
            }

            if (!TryDecodeSessionRequestV2(packet.Plaintext, out SessionRequestFrame frame))
            {
                return;
            }

            // The name shown to the user comes from the pinned record, not from the packet. The
            // label the sender chose is kept separately in AdminLabel, and an invalid pinned name
            // is replaced by a fixed neutral text.
            string verifiedDeviceName = SupportSessionManager.IsValidAdminLabel(pinned.DeviceName)
                ? pinned.DeviceName
                : "Verified fleet device";
            PendingSessionRequest req = new PendingSessionRequest
            {
                AdminDeviceId = packet.SenderDeviceId,
                AdminLabel = frame.AdminLabel,
                AdminDeviceName = verifiedDeviceName,
                AdminFingerprint = pinned.Fingerprint,
                AdminConnectionId = FleetIdentity.DeriveConnectionId(packet.SenderDeviceId),
                IsManagementIdentityEnrolled = IsManagementFingerprintEnrolled(
                    settings,
                    pinned.Fingerprint),
                IsFleetManagementEnabled = settings.AcceptFleetManagement,
                RequestedDuration = TimeSpan.FromMinutes(frame.DurationMinutes),
                ReceivedAtUtc = DateTime.UtcNow,
                CorrelationId = frame.CorrelationId,
                RequestedPermissions = frame.RequestedPermissions
            };

            // If the manager refuses to register the request, nothing is raised and nothing is
            // sent back to the requester.
            if (!SupportSessionManager.Instance.RegisterPending(req))
            {
                return;
            }

            try { InboundSessionRequested?.Invoke(this, frame.AdminLabel); } catch { }
        }
        catch { }
    }

    /// <summary>Called by the UI remote-support consent page.</summary>
    public async Task RespondToPendingSessionAsync(
        PendingSessionRequest req,
        bool accepted,
        RemotePermissions granted,
        TimeSpan duration,
        string denyReason = null)
    {
        // These locals are declared outside the try so the finally block can wipe them on every
        // exit, including early returns.
        byte[] token = null;
        byte[] mediaSalt = null;
        byte[] response = null;
        try
        {
            SupportSessionManager manager = SupportSessionManager.Instance;
            // A request that is no longer the manager's current pending one is ignored without any
            // reply, so a stale consent page cannot answer a newer request.
            if (!manager.IsCurrentPending(req))
            {
                return;
            }

            // When the admin is unknown or has no key, one rendezvous lookup is attempted and then
            // discovery is read again. Lookup errors are swallowed because the null check that
            // follows decides the outcome.
            FleetPeer peer = _discovery.GetPeerById(req.AdminDeviceId);
            if (peer == null || peer.StaticPublicBlob == null)
            {
                try { await EnsureRemoteSenderKnownAsync(req.AdminDeviceId).ConfigureAwait(false); } catch { }
                peer = _discovery.GetPeerById(req.AdminDeviceId);
            }
            if (peer == null || peer.StaticPublicBlob == null)
            {
                return;
            }

            byte[] peerKey = LookupPeerKey(peer);
            if (peerKey == null)
            {
                return;
            }

            // An acceptance is demoted to a denial when the selection is inconsistent. The grant
            // must be a known set and a subset of what was requested: with View|Control requested,
            // View|Shell leaves Shell outside the mask, so the request is denied. The duration
            // must also be positive and no longer than both the requested and the maximum
            // duration.
            if (accepted)
            {
                if (!SupportSessionManager.IsKnownPermissionSet(granted, false) ||
                    (granted & ~req.RequestedPermissions) != RemotePermissions.None ||
                    duration <= TimeSpan.Zero ||
                    duration > req.RequestedDuration ||
                    duration > SupportSessionManager.MaximumSessionDuration)
                {
                    accepted = false;
                    denyReason = "Invalid consent selection";
                }
            }

            bool hasMedia = false;
            ushort mediaPort = 0;
            List<IceCandidate> mediaCandidates = null;
            if (accepted)
            {
                // BeginPending can still refuse if the manager's state moved on; the requester
                // then gets a denial with "Session state changed".
                accepted = manager.BeginPending(req, duration, granted, null);
                if (!accepted)
                {
                    denyReason = "Session state changed";
                }
                else
                {
                    // Only a 32-byte token can be encoded into a granted response, so any other
                    // token ends the just-started session and turns the reply into a denial.
                    token = manager.SessionToken;
                    if (token == null || token.Length != 32)
                    {
                        manager.End("Token creation failed");
                        accepted = false;
                        denyReason = "Session initialization failed";
                    }
                    else
                    {
                        // Media is offered only when View was granted and the host media session
                        // opened. The session streams are started for an accepted session either
                        // way.
                        hasMedia = (granted & RemotePermissions.View) != 0 &&
                            TryOpenHostMediaSession(peer, out mediaPort, out mediaSalt, out mediaCandidates);
                        StartActiveSessionStreams(peer);
                    }
                }
            }

            FleetMessageKind kind = accepted
                ? FleetMessageKind.SupportSessionAck
                : FleetMessageKind.RemoteSessionDeny;
            // The duration goes out in whole minutes rounded up, so 90 seconds becomes 2. Denials
            // carry zero minutes, no permissions, no token and no media, which is exactly what the
            // encoder requires of a denied frame.
            response = EncodeSessionResponseV2(
                req.CorrelationId,
                accepted,
                accepted ? "Session active" : denyReason ?? "Receiver declined",
                accepted ? (int)Math.Ceiling(duration.TotalMinutes) : 0,
                accepted ? granted : RemotePermissions.None,
                accepted ? token : null,
                accepted && hasMedia,
                mediaPort,
                mediaSalt,
                mediaCandidates);

            // The same response is sent 4 times for an acceptance and 2 for a denial, 2 seconds
            // apart. Each attempt wraps and seals the response anew, and a failed attempt is only
            // logged.
            int attempts = accepted ? 4 : 2;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                byte[] wire = null;
                byte[] packet;
                try
                {
                    wire = WrapWithAuth(peerKey, kind, peer.DeviceId, response);
                    packet = FleetProtocol.Seal(
                        _identity,
                        peer.StaticPublicBlob,
                        kind,
                        wire,
                        SharedPhraseBytes());
                }
                finally
                {
                    // The authenticated wire copy is wiped as soon as it has been sealed, whether
                    // or not sealing succeeded.
                    if (wire != null)
                    {
                        Array.Clear(wire, 0, wire.Length);
                    }
                }

                try
                {
                    // DispatchAsync's boolean result is not examined; only an exception counts as
                    // a failed attempt here.
                    await DispatchAsync(peer, packet).ConfigureAwait(false);
                }
                catch (Exception sendEx)
                {
                    try { EventLogger.Instance.Warning("RemoteSupport", $"Session response attempt {attempt + 1} failed: {sendEx.Message}"); } catch { }
                }
                // No delay follows the last attempt, so the method returns as soon as the final
                // send has been made.
                if (attempt + 1 < attempts)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
                }
            }

            // Only a denial clears the pending request here; an acceptance has already been handed
            // to BeginPending.
            if (!accepted)
            {
                manager.ClearPending();
            }
        }
        catch (Exception ex)
        {
            try { EventLogger.Instance.Warning("RemoteSupport", $"Session response failed: {ex.Message}"); } catch { }
        }
        finally
        {
            // The token, media salt and encoded response buffers held by these locals are zeroed
            // on every exit.
            if (token != null) Array.Clear(token, 0, token.Length);
            if (mediaSalt != null) Array.Clear(mediaSalt, 0, mediaSalt.Length);
            if (response != null) Array.Clear(response, 0, response.Length);
        }
    }

    /// <summary>
    /// Overload without a media offer; it forwards hasMedia false, port 0 and no salt or
    /// candidates.
    /// </summary>
    internal static byte[] EncodeSessionResponseV2(
        long correlationId,
        bool granted,
        string detail,
        int durationMinutes,
        RemotePermissions grantedPermissions,
        byte[] token)
    {
        return EncodeSessionResponseV2(
            correlationId,
            granted,
            detail,
            durationMinutes,
            grantedPermissions,
            token,
            false,
            0,
            null,
            null);
    }

    /// <summary>
    /// Layout after the Int32 version 2: Int64 correlation id, granted byte 0 or 1, Int32 minutes,
    /// Int32 permission bits, detail as bounded UTF-8 of at most MaxSessionDetailBytes, a 32-byte
    /// token, and a media byte. When media is present, a marker byte 1, a UInt16 port, a 16-byte
    /// salt and the candidate list follow. A grant needs valid minutes, a known permission set and
    /// a 32-byte token that is not all zero. A denial needs zero minutes, no permissions, no token
    /// and no media.
    /// </summary>
    private static byte[] EncodeSessionResponseV2(
        long correlationId,
        bool granted,
        string detail,
        int durationMinutes,
        RemotePermissions grantedPermissions,
        byte[] token,
        bool hasMedia,
        ushort mediaPort,
        byte[] mediaSalt,
        IReadOnlyList<IceCandidate> mediaCandidates)
    {
        if (correlationId <= 0)
        {
            throw new InvalidDataException("Invalid correlation.");
        }

        if (granted)
        {
            if (durationMinutes < 1 ||
                durationMinutes > (int)SupportSessionManager.MaximumSessionDuration.TotalMinutes ||
                !SupportSessionManager.IsKnownPermissionSet(grantedPermissions, false) ||
                token == null ||
                token.Length != 32 ||
                IsAllZero(token))
            {
                throw new InvalidDataException("Invalid granted session response.");
            }
        }
        else if (durationMinutes != 0 ||
            grantedPermissions != RemotePermissions.None ||
            token != null ||
            hasMedia)
        {
            throw new InvalidDataException("Invalid denied session response.");
        }

        // Media also needs a nonzero port and a salt of exactly 16 bytes; anything else throws
        // before writing starts.
        if (hasMedia &&
            (mediaPort == 0 || mediaSalt == null ||
             mediaSalt.Length != 16))
        {
            throw new InvalidDataException("Invalid media offer.");
        }

        // The token field is always 32 bytes so both outcomes share one layout. It holds a copy of
        // the token for a grant and stays zero-filled for a denial, and the copy is wiped in
        // finally.
        byte[] clearToken = new byte[32];
        try
        {
            if (granted)
            {
                Buffer.BlockCopy(token, 0, clearToken, 0, clearToken.Length);
            }

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(2);
                w.Write(correlationId);
                w.Write((byte)(granted ? 1 : 0));
                w.Write(durationMinutes);
                w.Write((int)grantedPermissions);
                // A null detail is written as empty text.
                WriteBoundedUtf8(w, detail ?? string.Empty, MaxSessionDetailBytes, true);
                w.Write(clearToken);
                w.Write((byte)(hasMedia ? 1 : 0));
                if (hasMedia)
                {
                    w.Write((byte)1);
                    w.Write(mediaPort);
                    w.Write(mediaSalt);
                    WriteCandidateListStrict(w, mediaCandidates);
                }
                return ms.ToArray();
            }
        }
        finally
        {
            Array.Clear(clearToken, 0, clearToken.Length);
        }
    }

    internal static bool TryDecodeSessionResponseV2(
        byte[] payload,
        out SessionResponseFrame frame)
    {
        frame = null;
        byte[] token = null;
        try
        {
            // 4+8+1+4+4+2+32+1 = 56 bytes: the fixed fields of a frame with an empty detail and no
            // media block. Shorter payloads are rejected before any read.
            const int minimumFixedLengthWithEmptyDetail =
                4 + 8 + 1 + 4 + 4 + 2 + 32 + 1;
            if (payload == null || payload.Length < minimumFixedLengthWithEmptyDetail)
            {
                return false;
            }

            using (BinaryReader r = new BinaryReader(new MemoryStream(payload, false), Encoding.UTF8))
            {
                if (r.ReadInt32() != 2)
                {
                    return false;
                }

                long correlationId = r.ReadInt64();
                byte grantedByte = r.ReadByte();
                // Boolean bytes must be exactly 0 or 1; any other value rejects the frame rather
                // than being read as true.
                if (grantedByte > 1)
                {
                    return false;
                }
                bool granted = grantedByte == 1;
                int durationMinutes = r.ReadInt32();
                RemotePermissions grantedPermissions = (RemotePermissions)r.ReadInt32();
                if (!TryReadBoundedUtf8(r, MaxSessionDetailBytes, true, out string detail))
                {
                    return false;
                }

                // ReadExact returns null when fewer than 32 bytes remain, which rejects the frame.
                token = ReadExact(r, 32);
                if (token == null)
                {
                    return false;
                }
                byte mediaByte = r.ReadByte();
                if (mediaByte > 1)
                {
                    return false;
                }
                bool hasMedia = mediaByte == 1;
                ushort mediaPort = 0;
                byte[] mediaSalt = null;
                List<IceCandidate> mediaCandidates = null;
                if (hasMedia)
                {
                    // A media block is accepted only in a granted frame and must begin with the
                    // marker byte 1, matching what the encoder writes.
                    if (!granted || r.ReadByte() != 1)
                    {
                        return false;
                    }
                    mediaPort = r.ReadUInt16();
                    mediaSalt = ReadExact(
                        r,
                        16);
                    if (mediaPort == 0 || mediaSalt == null ||
                        !TryReadCandidateListStrict(r, out mediaCandidates))
                    {
                        return false;
                    }
                }

                // Trailing bytes after the last field, or a nonpositive correlation id, reject the
                // frame.
                if (r.BaseStream.Position != r.BaseStream.Length ||
                    correlationId <= 0)
                {
                    return false;
                }

                // The same grant and denial rules as the encoder are applied. A denial must also
                // carry an all-zero token field, so no secret can travel in a refused response.
                if (granted)
                {
                    if (durationMinutes < 1 ||
                        durationMinutes > (int)SupportSessionManager.MaximumSessionDuration.TotalMinutes ||
                        !SupportSessionManager.IsKnownPermissionSet(grantedPermissions, false) ||
                        IsAllZero(token))
                    {
                        return false;
                    }
                }
                else if (durationMinutes != 0 ||
                         grantedPermissions != RemotePermissions.None ||
                         hasMedia ||
                         !IsAllZero(token))
                {
                    return false;
                }

                frame = new SessionResponseFrame
                {
                    CorrelationId = correlationId,
                    Granted = granted,
                    DurationMinutes = durationMinutes,
                    GrantedPermissions = grantedPermissions,
                    Detail = detail,
                    Token = granted ? token : null,
                    HasMedia = hasMedia,
                    MediaPort = mediaPort,
                    MediaSalt = mediaSalt,
                    MediaCandidates = mediaCandidates
                };
                // On a grant the token array now belongs to the frame, so the local is nulled to
                // keep finally from wiping it. On a denial or any failure the local still holds it
                // and is cleared.
                if (granted)
                {
                    token = null;
                }
                return true;
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            if (token != null)
            {
                Array.Clear(token, 0, token.Length);
            }
        }
    }

    private void HandleSupportSessionAck(OpenedFleetPacket packet)
    {
        // Acks share HandleSessionResponse, and the true flag marks the packet as arriving under
        // the ack kind.
        HandleSessionResponse(packet, true);
    }

    // ── State, transport and lifecycle ───────────────────────────────────────

    /// <summary>Longest detail text a session or screenshot response may carry.</summary>
    internal const int MaxSessionDetailBytes = 512;

    /// <summary>
    /// Set once in the constructor and never null afterwards; its key seals every outgoing packet
    /// and opens incoming relayed datagrams.
    /// </summary>
    private readonly FleetIdentity _identity;
    private readonly FleetDiscovery _discovery;
    /// <summary>
    /// Outstanding session requests keyed by correlation id. Entries are added by TryReservePending
    /// and removed by the requester's finally block or by a response claimed through
    /// TryTakeExpectedPending.
    /// </summary>
    private readonly ConcurrentDictionary<long, PendingPeerRequest<SessionRequestResult>> _pendingSessions =
        new ConcurrentDictionary<long, PendingPeerRequest<SessionRequestResult>>();
    private readonly ConcurrentDictionary<long, PendingPeerRequest<ScreenshotResult>> _pendingScreenshots =
        new ConcurrentDictionary<long, PendingPeerRequest<ScreenshotResult>>();
    /// <summary>Unbound socket every instance sends LAN datagrams from; guarded by _sendClientLock.</summary>
    private static UdpClient _sendClient;
    /// <summary>
    /// 0 while live and 1 once disposed. Dispose sets it with Interlocked.Exchange and
    /// InjectInboundDatagram reads it with Volatile.Read.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Subscribes to the process-wide session manager. The event keeps this instance reachable
    /// until Dispose removes the handler.
    /// </summary>
    public FleetSupport(FleetIdentity identity, FleetDiscovery discovery)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        SupportSessionManager.Instance.StateChanged += OnSupportSessionStateChanged;
    }

    /// <summary>
    /// A datagram that arrived through the rendezvous relay rather than the LAN listener. It
    /// goes through the same open, pinning and replay checks; a sender the relay knows but
    /// discovery does not is looked up first.
    /// </summary>
    public void InjectInboundDatagram(byte[] datagram, IPEndPoint source)
    {
        // Datagrams that arrive after disposal are dropped before any decryption work is done.
        if (datagram == null || Volatile.Read(ref _disposed) != 0) return;
        OpenedFleetPacket packet;
        // A datagram that cannot be opened with this identity and the shared phrase is dropped
        // without logging.
        try { packet = FleetProtocol.Open(_identity, datagram, SharedPhraseBytes()); }
        catch { return; }
        // Kinds that discovery does not route to fleet support are dropped here.
        if (packet == null || !FleetDiscovery.RoutesToFleetSupport(packet.Kind)) return;

        // The remaining work runs on the thread pool because an unknown sender needs an awaited
        // rendezvous lookup; the caller is not blocked, and failures are logged as warnings.
        _ = Task.Run(async () =>
        {
            try
            {
                if (_discovery.GetPeerById(packet.SenderDeviceId) == null)
                    await EnsureRemoteSenderKnownAsync(packet.SenderDeviceId).ConfigureAwait(false);
                // Only a peer pinned under the same key is accepted; the relay itself is not
                // trusted with identities.
                if (!_discovery.ValidatePinnedSender(packet, source?.Address, remoteOnly: true) ||
                    !FleetProtocol.TryAcceptReplay(packet, false))
                    return;
                // A relayed packet reaches HandleIncoming only after it has passed the
                // pinned-sender check with remoteOnly set and the replay check, so it then faces
                // the same gates as a LAN packet.
                HandleIncoming(packet, source);
            }
            catch (Exception ex)
            {
                try { EventLogger.Instance.Warning("FleetSupport", "relayed packet dropped: " + ex.Message); } catch { }
            }
        });
    }

    /// <summary>
    /// Looks a device up on the rendezvous service by its connection id and registers it as a
    /// remote-only peer. Discovery validates that the key matches the id and fingerprint.
    /// </summary>
    private async Task EnsureRemoteSenderKnownAsync(string deviceId)
    {
        // Invalid ids and a relay that is not running both end the lookup quietly; this method
        // never starts the relay.
        if (!SupportSessionManager.IsValidDeviceId(deviceId)) return;
        RendezvousService rendezvous = QuarivioEngine.ExistingRendezvous;
        if (rendezvous == null) return;
        RendezvousPeerInfo info = await rendezvous.LookupWithRetryAsync(
            FleetIdentity.DeriveConnectionId(deviceId), 2, TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        // The relay's answer must name exactly the requested device id, otherwise nothing is
        // registered.
        if (info == null || !string.Equals(info.DeviceId, deviceId, StringComparison.Ordinal)) return;
        // The key prefers the CNG blob the relay returned and otherwise converts the SPKI form.
        // With neither present the key stays null, and later sends to this peer refuse.
        _discovery.RegisterRemotePeer(new FleetPeer
        {
            DeviceId = info.DeviceId,
            DeviceName = info.DeviceName,
            Fingerprint = info.Fingerprint,
            StaticPublicBlob = info.StaticPublicBlob ?? (info.StaticPublicSpki != null ? FleetIdentity.SpkiToCngBlobP256(info.StaticPublicSpki) : null),
            Status = FleetPeerStatus.HasQuarivio,
            IsRemoteOnly = true,
            FirstSeen = DateTime.UtcNow,
            LastSeen = DateTime.UtcNow,
        });
    }

    /// <summary>
    /// Wraps <paramref name="inner"/> in the active session's envelope (session id, sequence,
    /// token-keyed MAC), seals it for the peer and sends it. False when no session with this
    /// peer is active or the send fails.
    /// </summary>
    private async Task<bool> SendInnerAsync(FleetPeer peer, FleetMessageKind kind, byte[] inner)
    {
        // No key or identity means the packet cannot be sealed, so the method returns false before
        // building the envelope.
        if (peer?.StaticPublicBlob == null || _identity == null) return false;
        byte[] envelope = null;
        try
        {
            // EncodeActiveSessionPayload returns null when no envelope can be built for this peer
            // and kind; that case is reported as false and nothing is sent.
            envelope = EncodeActiveSessionPayload(peer.DeviceId, kind, inner ?? Array.Empty<byte>());
            if (envelope == null) return false;
            byte[] packet = FleetProtocol.Seal(_identity, peer.StaticPublicBlob, kind, envelope, SharedPhraseBytes());
            return await DispatchAsync(peer, packet).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Send failures are logged through a per-kind throttle, so a stream of failing sends
            // does not flood the log.
            RemoteDiag.WarnThrottled("RemoteSupport", "send:" + kind, "session send failed: " + ex.Message);
            return false;
        }
        finally
        {
            // The plaintext envelope is wiped after sealing on every path, including failures.
            ClearSecret(envelope);
        }
    }

    /// <summary>
    /// Sends a sealed packet: over UDP to the peer's fleet port on the LAN, or through the
    /// running rendezvous relay for a remote-only peer.
    /// </summary>
    private async Task<bool> DispatchAsync(FleetPeer peer, byte[] packet)
    {
        // Null or empty input fails fast without picking a transport.
        if (peer == null || packet == null || packet.Length == 0) return false;
        // The LAN is used when the peer is not remote-only and has an address. Otherwise only an
        // already running relay is used, so background traffic never starts the relay.
        if (!peer.IsRemoteOnly && peer.IpAddress != null)
            return SendLan(peer.IpAddress, packet);
        RendezvousService rendezvous = QuarivioEngine.ExistingRendezvous;
        if (rendezvous == null) return false;
        return await rendezvous.SendAsync(FleetIdentity.DeriveConnectionId(peer.DeviceId), packet).ConfigureAwait(false);
    }

    /// <summary>
    /// Like DispatchAsync, but for an explicit administrator request: a remote-only peer may be
    /// reached by starting the rendezvous relay.
    /// </summary>
    private async Task<bool> DispatchWithAuthorizedWanAsync(FleetPeer peer, byte[] packet, CancellationToken ct)
    {
        if (peer == null || packet == null || packet.Length == 0) return false;
        if (!peer.IsRemoteOnly && peer.IpAddress != null)
            return SendLan(peer.IpAddress, packet);
        // Unlike DispatchAsync, this may start the relay, and it also passes the caller's
        // cancellation token to the relay send.
        RendezvousService rendezvous = QuarivioEngine.GetOrStartRendezvous();
        if (rendezvous == null) return false;
        return await rendezvous.SendAsync(FleetIdentity.DeriveConnectionId(peer.DeviceId), packet, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Packets larger than the protocol's datagram limit are refused before the socket is touched.
    /// Socket and disposal errors become false, and success requires that every byte was sent.
    /// </summary>
    private static bool SendLan(IPAddress address, byte[] packet)
    {
        if (packet.Length > FleetProtocol.MaxDatagramBytes) return false;
        try
        {
            lock (_sendClientLock)
            {
                // The shared socket is created lazily and replaced when the destination's address
                // family differs, for example an IPv6 peer after an IPv4 one, so a single socket
                // serves all instances.
                if (_sendClient == null) _sendClient = new UdpClient(address.AddressFamily);
                if (_sendClient.Client.AddressFamily != address.AddressFamily)
                {
                    _sendClient.Dispose();
                    _sendClient = new UdpClient(address.AddressFamily);
                }
                return _sendClient.Send(packet, packet.Length, new IPEndPoint(address, FleetDiscovery.FleetPort)) == packet.Length;
            }
        }
        catch (SocketException) { return false; }
        catch (ObjectDisposedException) { return false; }
    }

    /// <summary>Sends an encoded PropagationSignal (see FleetPeerMesh.Encode) to one peer.</summary>
    public async Task<bool> SendPropagationSignalAsync(FleetPeer peer, byte[] payload)
    {
        // A null key, null payload or empty payload yields false with no send.
        if (peer?.StaticPublicBlob == null || payload == null || payload.Length == 0) return false;
        try
        {
            // A propagation signal is sealed directly, with no session envelope, so it does not
            // need an active support session.
            byte[] packet = FleetProtocol.Seal(_identity, peer.StaticPublicBlob, FleetMessageKind.PropagationSignal, payload, SharedPhraseBytes());
            return await DispatchAsync(peer, packet).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            try { EventLogger.Instance.Warning("FleetSupport", "propagation send failed: " + ex.Message); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Sends a message of the active session (chat, clipboard, file chunk...). Refused unless a
    /// session with this peer is active and its grant covers the kind.
    /// </summary>
    public Task<bool> SendSessionBoundPayloadAsync(FleetPeer peer, FleetMessageKind kind, byte[] payload)
    {
        // Only kinds classed as active-session traffic are sent, and only when this peer holds the
        // active session and the granted permissions cover the kind; otherwise the result is false
        // without a send.
        SupportSessionManager manager = SupportSessionManager.Instance;
        if (peer == null || ClassifySessionPacket(kind) != SessionPacketClass.ActiveSession ||
            !manager.IsAuthorizedSender(peer.DeviceId) ||
            !HasSessionPermissionsForMessage(kind, manager.Permissions))
            return Task.FromResult(false);
        // A null payload is sent as an empty body.
        return SendInnerAsync(peer, kind, payload ?? Array.Empty<byte>());
    }

    /// <summary>Asks the host to resume streaming for the session this token belongs to.</summary>
    public async Task SendSessionResumeAsync(FleetPeer peer, byte[] token)
    {
        // A token of any length other than the session token size is ignored and nothing is sent.
        if (token == null || token.Length != SupportSessionManager.SessionTokenSize) return;
        // The token is copied into its own body buffer, and only that copy is wiped afterwards, so
        // the caller's token array is left intact.
        byte[] body = new byte[token.Length];
        Buffer.BlockCopy(token, 0, body, 0, token.Length);
        try { await SendInnerAsync(peer, FleetMessageKind.RemoteSessionResumeRequest, body).ConfigureAwait(false); }
        finally { ClearSecret(body); }
    }

    /// <summary>Tells the peer that this side ended the session (payload: a single 1).</summary>
    public async Task SendSupportSessionEndAsync(FleetPeer peer)
    {
        // The single byte 1 is the exact payload that HandleIncoming requires before it ends the
        // session on the receiving side.
        await SendInnerAsync(peer, FleetMessageKind.SupportSessionEnd, new byte[] { 1 }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on every manager state change; streams are stopped once the session is no longer
    /// active.
    /// </summary>
    private void OnSupportSessionStateChanged(object sender, EventArgs e)
    {
        // Streams and media sessions live only as long as the session they serve.
        if (!SupportSessionManager.Instance.IsActive)
            StopActiveSessionStreams();
    }

    public void Dispose()
    {
        // The exchange makes teardown run only once, even if Dispose is called twice or from
        // several threads at the same time.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Unsubscribing first stops further state changes from restarting or stopping streams
        // while teardown is in progress.
        try { SupportSessionManager.Instance.StateChanged -= OnSupportSessionStateChanged; } catch { }
        StopActiveSessionStreams();
        CloseAllMediaSessions();
    }

}
}
